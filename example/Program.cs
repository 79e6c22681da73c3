/*
 * Calls each lookup of AccountInfo once on the command-line arguments and prints every result,
 * plus any LastError the call left. Print clears LastError after each call, so an error shown
 * belongs to that call alone.
 */
using System;
using ActiveDirectoryLib;
using MSXML2;

namespace AccountInfoExample
{
    // Does a COM client's part: holds AccountInfo as IInterface01 and prints what each call gives.
    // Arguments: user name, property name, surname filter, SID.
    public static class Program
    {
        public static void Main(string[] args)
        {
            var accountInfo = new AccountInfo();
            IInterface01 account = accountInfo;
            DOMDocument users;
            DOMDocument servers;

            // At least four arguments are needed, because args[3] is read by the third call; with
            // fewer, the first missing one throws an IndexOutOfRangeException.
            Print("GetDisplayName", account, account.GetDisplayName(args[0]));
            Print("GetUserPropertyValue", account, account.GetUserPropertyValue(args[0], args[1]));
            Print("GetUserName", account, account.GetUserName(args[3]));
            account.GetUsers(args[2], out users);
            Print("GetUsers", account, users.xml);
            account.GetServers(out servers);
            Print("GetServers", account, servers.xml);
            // GetUserGroups goes through the concrete class, not through the IInterface01
            // reference.
            Print("GetUserGroups", account, accountInfo.GetUserGroups(args[0]));
        }

        private static void Print(string call, IInterface01 account, string result)
        {
            Console.WriteLine(call + ": " + result);
            if (!string.IsNullOrEmpty(account.LastError))
                Console.WriteLine(call + " LastError: " + account.LastError);
            account.LastError = string.Empty;
        }
    }
}
