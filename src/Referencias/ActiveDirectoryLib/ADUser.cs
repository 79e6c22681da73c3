/*
 * Holds one directory user's account name, mail, display name, name and SID string.
 * AccountInfo.GetUsers fills one instance per matching search result and copies each field into an
 * XML attribute.
 */
using System.DirectoryServices;
using System.Security.Principal;
using System.DirectoryServices.AccountManagement;
using MSXML2;

namespace ActiveDirectoryLib
{
    public class ADUser
    {
        private string _email;
        public string Email
        {
            get { return _email; }
            set { _email = value; }
        }

        private string _userName;
        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        private string _displayName;
        public string DisplayName
        {
            get { return _displayName; }
            set { _displayName = value; }
        }

        private string _name;
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Holds the SID in its string form, as produced by SecurityIdentifier.Value, not the raw
        /// octets the directory returns. It stays null when the entry has no readable SID.
        /// </summary>
        private string _objectSid;
        public string ObjectSid
        {
            get { return _objectSid; }
            set { _objectSid = value; }
        }
    }
}
