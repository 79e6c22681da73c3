#!/bin/bash
# Starts the sample directory (stand-in for Active Directory) on 127.0.0.1 and prints its LDAPURI.
set -e
cd "$(dirname "$0")"
db=/tmp/activedirectorylib-slapd
port=3890
if [ -f $db/slapd.pid ] && kill "$(cat $db/slapd.pid)" 2>/dev/null; then
    while [ -f $db/slapd.pid ]; do sleep 0.1; done
fi
rm -rf $db && mkdir -p $db
slapadd -q -f slapd.conf -l sample.ldif
slapd -f slapd.conf -h "ldap://127.0.0.1:$port/"
echo "ldap://127.0.0.1:$port"
