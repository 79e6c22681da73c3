using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.DirectoryServices;
using System.Security.Principal;
using System.DirectoryServices.AccountManagement;
using MSXML2;
using System.Runtime.InteropServices;


namespace ActiveDirectoryLib
{
    /// <summary>
    /// With ClassInterfaceType.None no class interface is generated, so COM clients reach these
    /// members only through IInterface01; the fixed GUID keeps the COM class identity the same
    /// across builds.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("633113FA-72E0-4264-BB81-DD55FFF2C48B")]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [ComVisible(true)]
    public class AccountInfo : IInterface01
    {
        /// <summary>
        /// Message of the most recent caught exception from any method on this instance; it keeps
        /// that value through later successful calls.
        /// </summary>
        private string _lastError;
        public string LastError
        {
            get { return _lastError; }
            set { _lastError = value; }
        }

        #region IInterface01 Members

        /// <summary>
        /// Returns the first value of one attribute for an account, or an empty string when the
        /// input is empty, the account or attribute is missing, or the search fails.
        /// </summary>
        public string GetUserPropertyValue(string userName, string propertyName)
        {
            if (string.IsNullOrEmpty(userName) ||
                    string.IsNullOrEmpty(propertyName))
                return string.Empty;

            string propertyValue = string.Empty;

            // Example: "MYPC\bob" splits into "MYPC" and "bob". If the machine is MYPC, only
            // "displayName" is answered, from the local store; any other property yields an empty
            // string.
            string[] nameSplit = userName.Split('\\');
            if (nameSplit.Length > 1)
            {
                userName = nameSplit[1];

                // Both sides are lowercased, so the machine-name match ignores case.
                if (Environment.MachineName.ToLower().Equals(nameSplit[0].ToLower()))
                {
                    if (propertyName.Equals("displayName"))
                        return GetLocalDisplayName(userName);
                    else
                        return string.Empty;
                }
            }

            var directorySearcher = new DirectorySearcher();
            // Wildcards are escaped here, so the filter matches the account name exactly.
            directorySearcher.Filter = "(SAMAccountName=" + EscapeLdapValue(userName, false) + ")";
            // Only the requested attribute is loaded, which keeps the result small.
            directorySearcher.PropertiesToLoad.Add(propertyName);
            try
            {
                SearchResult result = directorySearcher.FindOne();
                if (result != null)
                {
                    if (result.Properties.Count > 0)
                    {
                        if (result.Properties[propertyName].Count > 0)
                        {
                            object propertyVal = result.Properties[propertyName][0];

                            // The attribute name is compared case-insensitively. A SID arrives as
                            // binary octets and is turned into its "S-1-…" text; a non-binary
                            // value leaves the result empty.
                            if (propertyName.ToLower().Equals("objectsid"))
                            {
                                var sidBytes = propertyVal as byte[];
                                if (sidBytes != null)
                                {
                                    //Intepret the raw SID octets
                                    var accountSid = new SecurityIdentifier(sidBytes, 0);
                                    if (accountSid != null)
                                    {
                                        //Convert the SID to a string structure
                                        propertyValue = accountSid.Value;
                                    }
                                }
                            }
                            else
                                propertyValue = propertyVal.ToString();

                            // ToString on an array gives its type name, such as "System.Byte[]",
                            // rather than its contents. Byte arrays are therefore decoded with the
                            // system default encoding, and any other type keeps its type-name
                            // text.
                            if (propertyValue.StartsWith("System"))
                            {
                                Type propertyType = propertyVal.GetType();
                                switch (propertyType.Name)
                                {
                                    case "Byte[]":
                                        var byteArr = propertyVal as byte[];
                                        if (byteArr != null)
                                            propertyValue = Encoding.Default.GetString(byteArr);
                                        break;
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Any failure discards partial work and returns an empty string.
                propertyValue = string.Empty;
                LastError = e.Message;
            }


            return propertyValue;            
        }

        /// <summary>
        /// Resolves a display name, returning the input name unchanged, domain included, when the
        /// account is found without a displayName or not found at all, and an empty string when the
        /// lookup throws.
        /// </summary>
        public string GetDisplayName(string userName)
        {
            if (string.IsNullOrEmpty(userName))
                return string.Empty;

            string displayName = userName;
            string domain = string.Empty;
            string[] nameSplit = userName.Split('\\');
            // Unlike GetUserPropertyValue, which accepts more than one backslash, this requires
            // exactly one. A name like "A\B\C" is searched as-is.
            if (nameSplit.Length == 2)
            {
                domain = nameSplit[0];
                userName = nameSplit[1];

                if (!string.IsNullOrEmpty(domain) &&
                    Environment.MachineName.ToLower().Equals(domain.ToLower()))
                {
                    displayName = GetLocalDisplayName(userName);
                    return displayName;
                }
            }

                       
            var directorySearcher = new DirectorySearcher();
            directorySearcher.Filter = "(SAMAccountName=" + EscapeLdapValue(userName, false) + ")";
            directorySearcher.PropertiesToLoad.Add("displayName");
            try
            {
                SearchResult result = directorySearcher.FindOne();
                if (result != null)
                {
                    // Without a displayName value, the fallback set above, the full input name, is
                    // returned.
                    if (result.Properties["displayName"].Count > 0)
                    {
                        displayName = result.Properties["displayName"][0].ToString();
                    }
                }

            }
            catch (Exception e)
            {
                displayName = string.Empty;
                LastError = e.Message;
            }


            return displayName;
        }

        /// <summary>
        /// Translates a SID string such as "S-1-5-…" into its "DOMAIN\name" account form. A
        /// malformed or untranslatable SID gives an empty string and sets LastError.
        /// </summary>
        public string GetUserName(string loginSID)
        {
            if (string.IsNullOrEmpty(loginSID))
                return string.Empty;

            string userName = string.Empty;
            try
            {
                var objAccount = new SecurityIdentifier(loginSID);
                if (objAccount != null)
                    userName = objAccount.Translate(typeof(NTAccount)).ToString();
            }
            catch (Exception e)
            {
                LastError = e.Message;
            }
            return userName;
        }

        /// <summary>
        /// Builds a &lt;Users&gt; document with one &lt;User&gt; element per person account. The
        /// document always exists with its root, even when the search fails.
        /// </summary>
        public void GetUsers(string nameFilter, out DOMDocument xmlDoc)
        {
            xmlDoc = new DOMDocumentClass();
            var root = xmlDoc.createElement("Users");            
            xmlDoc.appendChild(root);

            var users = new List<ADUser>();

            if (nameFilter == null)
                nameFilter = string.Empty;

            // The filter matches surnames and keeps '*' as a wildcard. For example, "Sm*" produces
            // "(&(objectClass=user)(objectCategory=person)(sn=Sm*))", and a null or empty filter
            // lists every person.
            if (!string.IsNullOrEmpty(nameFilter))
                nameFilter = "(sn=" + EscapeLdapValue(nameFilter, true) + ")";
                        
            var directorySearcher = new DirectorySearcher();
            directorySearcher.Filter = "(&(objectClass=user)" +
                "(objectCategory=person)" + nameFilter + ")";
            directorySearcher.PropertiesToLoad.Add("samaccountname");
            directorySearcher.PropertiesToLoad.Add("mail");
            directorySearcher.PropertiesToLoad.Add("displayname");
            directorySearcher.PropertiesToLoad.Add("name");
            directorySearcher.PropertiesToLoad.Add("objectSid");
            // A non-zero PageSize turns on paged searching, so results beyond the server's
            // per-query limit are still returned.
            directorySearcher.PageSize = 1000;

            SearchResultCollection results = null;
            try
            {
                results = directorySearcher.FindAll();
                if (results != null)
                {
                    for (int i = 0; i < results.Count; ++i)
                    {
                        SearchResult item = results[i];
                        // Entries missing an account name, mail or display name are skipped. Name
                        // and SID are optional.
                        if (item.Properties.Contains("samaccountname") &&
                                item.Properties.Contains("mail") &&
                                item.Properties.Contains("displayname"))
                        {
                            var ADUser = new ADUser();
                            if (item.Properties["mail"].Count > 0)
                                ADUser.Email = (string)item.Properties["mail"][0];

                            if (item.Properties["samaccountname"].Count > 0)
                                ADUser.UserName = (string)item.Properties["samaccountname"][0];

                            if (item.Properties["displayname"].Count > 0)
                                ADUser.DisplayName = (string)item.Properties["displayname"][0];

                            if (item.Properties["name"].Count > 0)
                                ADUser.Name = (string)item.Properties["name"][0];

                            if (item.Properties["objectSid"].Count > 0)
                            {
                                var sidBytes = item.Properties["objectSid"][0] as byte[];
                                if (sidBytes != null)
                                {                                    
                                    //Intepret the raw SID octets
                                    var accountSid = new SecurityIdentifier(sidBytes, 0);
                                    if (accountSid != null)
                                    {
                                        //Convert the SID to a string structure
                                        ADUser.ObjectSid = accountSid.Value;
                                    }
                                }
                            }
                            // A user is added only after all its fields are read. An exception
                            // midway stops the loop, but users already collected are still written
                            // below.
                            users.Add(ADUser);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LastError = e.Message;
            }
            finally
            {
                // Both the result collection and the searcher hold unmanaged directory handles, so
                // they are disposed even when the search throws.
                if (results != null)
                    results.Dispose();
                directorySearcher.Dispose();
            }

            IXMLDOMElement eUser;
            // The XML is built after the search has finished, so a failed search yields the users
            // gathered before the failure.
            foreach (var item in users)
            {   
                eUser = xmlDoc.createElement("User");
                eUser.setAttribute("Name", item.Name);
                eUser.setAttribute("UserName", item.UserName);
                eUser.setAttribute("DisplayName", item.DisplayName);
                eUser.setAttribute("Email", item.Email);
                eUser.setAttribute("ObjectSid", item.ObjectSid);
                root.appendChild(eUser);

            }
        }

        /// <summary>
        /// Returns the user's group names, sorted and comma-joined, such as "Admins,Sales", or an
        /// empty string when the user has no memberOf values or is not found.
        /// </summary>
        public string GetUserGroups(string userName)
        {
            // Any "DOMAIN\" prefix is dropped, because the filter matches only the bare account
            // name.
            userName = GetUserNameWithoutDomain(userName);

            if (string.IsNullOrEmpty(userName))
                return string.Empty;

            string userGroups = string.Empty;
            var directorySearcher = new DirectorySearcher();
            directorySearcher.Filter = "(&" +
                "(SAMAccountName=" + EscapeLdapValue(userName, false) + ")" +
                "(objectClass=user)" +
                "(objectCategory=person))";
            directorySearcher.PropertiesToLoad.Add("samaccountname");
            directorySearcher.PropertiesToLoad.Add("memberOf");
            try
            {
                SearchResult result = directorySearcher.FindOne();                
                if (result != null)
                {
                    if (result.Properties["memberOf"].Count > 0)
                    {
                        int propItems = result.Properties["memberOf"].Count;
                        var groupsList = new List<string>();
                        for (int i = 0; i < propItems; ++i)
                        {
                            string groupName = (string)(result.Properties["memberOf"][i]);
                            
                            // Takes the value of the first relative name in the group's
                            // distinguished name. Example: "CN=Sales,OU=Groups,DC=corp,DC=local"
                            // gives "Sales".
                            groupName = groupName.Split(',')[0].Split('=')[1];

                            // Groups whose names begin with "UserGroup" or "ReportingGroup" are
                            // left out of the result.
                            if (!groupName.StartsWith("UserGroup") &&
                                !groupName.StartsWith("ReportingGroup"))
                                groupsList.Add(groupName);
                        }

                        // Sorting uses the default string comparer.
                        groupsList = groupsList.OrderBy(i => i).ToList();
                        foreach (var groupName in groupsList)
                        {
                            // The comma is added before every name except the first, so there is
                            // no leading or trailing separator.
                            if (!string.IsNullOrEmpty(userGroups))
                                userGroups += ",";                            
                            userGroups += groupName;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LastError = e.Message;
            }
            
            
            return userGroups;
        }

        /// <summary>
        /// Lists every computer object, not only servers, as &lt;Server Name="…"/&gt; under a
        /// &lt;Servers&gt; root. On failure the document keeps the entries already appended; it
        /// stays null if it could not be created.
        /// </summary>
        public void GetServers(out DOMDocument xmlDoc)
        {
            xmlDoc = null;
            var directorySearch = new DirectorySearcher();
            SearchResultCollection results = null;
            try
            {

                xmlDoc = new DOMDocumentClass();
                var root = xmlDoc.createElement("Servers");
                xmlDoc.appendChild(root);                

                directorySearch.Filter = "(&(objectClass=Computer))";
                directorySearch.PropertiesToLoad.Add("name");
                directorySearch.PageSize = 1000;

                results = directorySearch.FindAll();
                foreach (SearchResult result in results)
                {
                    var propertyCollection = result.Properties["name"];
                    var eSrv = xmlDoc.createElement("Server");
                    // Only the first value of the name attribute is written.
                    eSrv.setAttribute("Name", propertyCollection[0]);
                    root.appendChild(eSrv);
                }
            }
            catch (Exception e)
            {
                LastError = e.Message;
            }
            finally
            {
                if (results != null)
                    results.Dispose();
                directorySearch.Dispose();
            }
        }

        #endregion

        /// <summary>
        /// Looks the user up in the local machine's account store. It returns the input name when
        /// no such user exists, and an empty string when the lookup throws.
        /// </summary>
        private string GetLocalDisplayName(string userName)
        {
            string displayName = userName;


            try
            {
                var ctx = new PrincipalContext(ContextType.Machine);
                if (ctx != null)
                {
                    UserPrincipal user = UserPrincipal.
                        FindByIdentity(ctx, userName);

                    if (user != null)
                        displayName = user.DisplayName;
                }

            }
            catch (Exception e)
            {
                displayName = string.Empty;
                LastError = e.Message;
            }

            return displayName;
        }

        /// <summary>
        /// Returns true only when the Guid constructor accepts the text.
        /// </summary>
        private bool IsGuid(string value)
        {
            try
            {
                var temp = new Guid(value);
                return true;
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Strips a single "DOMAIN\" prefix: "CORP\bob" becomes "bob". A name with no backslash, or
        /// with more than one, comes back unchanged, and null becomes empty.
        /// </summary>
        private string GetUserNameWithoutDomain(string userName)
        {
            if (string.IsNullOrEmpty(userName))
                return string.Empty;

            string[] nameSplit = userName.Split('\\');
            if (nameSplit.Length == 2)            
                return nameSplit[1];
            return userName;
        }

        /// <summary>
        /// Escapes characters that carry meaning in an LDAP filter as a backslash plus two hex
        /// digits. Example: "a(b)*" becomes "a\28b\29\2a", or "a\28b\29*" when wildcards are
        /// allowed. Null or empty input is returned as is.
        /// </summary>
        private static string EscapeLdapValue(string value, bool allowWildcards)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            var escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    // Each character is handled once, so the backslash added by an escape is never
                    // escaped again.
                    case '\\':
                        escaped.Append("\\5c");
                        break;
                    case '(':
                        escaped.Append("\\28");
                        break;
                    case ')':
                        escaped.Append("\\29");
                        break;
                    case '\0':
                        escaped.Append("\\00");
                        break;
                    case '*':
                        escaped.Append(allowWildcards ? "*" : "\\2a");
                        break;
                    default:
                        escaped.Append(c);
                        break;
                }
            }
            return escaped.ToString();
        }
    }
}
