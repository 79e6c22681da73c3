// Stand-in for System.DirectoryServices.AccountManagement (Mono has none): the machine's local
// accounts are those of /etc/passwd, and a full name is the GECOS field up to its first comma.
using System.IO;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine
    }

    public class PrincipalContext
    {
        /// <summary>
        /// The stub ignores contextType; the real class binds to that store.
        /// </summary>
        public PrincipalContext(ContextType contextType)
        {
        }
    }

    public class UserPrincipal
    {
        private string _displayName;
        public string DisplayName
        {
            get { return _displayName; }
        }

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            foreach (var line in File.ReadAllLines("/etc/passwd"))
            {
                var fields = line.Split(':');
                if (fields.Length > 4 && fields[0] == identityValue)
                    return new UserPrincipal { _displayName = fields[4].Split(',')[0] };
            }
            return null;
        }
    }
}
