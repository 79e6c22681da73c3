/*
 * Declares the dual COM interface that AccountInfo implements. Late-bound clients call members by
 * their DispIds, so changing or reusing an ID breaks callers that are already compiled against it.
 */
using System;
using MSXML2;
using System.Runtime.InteropServices;

namespace ActiveDirectoryLib
{    
    [Guid("7D92AC34-AC3C-485F-B064-9BF205FB5B97")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IInterface01
    {
        [DispId(1)]
        string GetDisplayName(string userName);
        [DispId(2)]
        string GetUserName(string loginSID);
        [DispId(3)]
        string GetUserPropertyValue(string userName, string propertyName);
        [DispId(4)]
        void GetUsers(string nameFilter, out DOMDocument xmlDoc);
        [DispId(5)]
        void GetServers(out DOMDocument xmlDoc);
        [DispId(6)]
        string LastError { get; set; }
    }

    
}
