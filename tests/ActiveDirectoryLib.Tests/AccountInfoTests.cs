/*
 * Checks AccountInfo with xUnit against a sample LDAP directory. DirectoryUri's initializer runs
 * the stubs/slapd start script and exports the URI it prints as LDAPURI, which the
 * DirectorySearcher stub reads on every search; local-account cases go through /etc/passwd
 * instead. LDAPURI is process-wide, so the test that repoints it relies on xUnit running one
 * class's tests one after another, as it does by default.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using MSXML2;
using Xunit;

namespace ActiveDirectoryLib.Tests
{
    // Runs against the sample directory of stubs/slapd. The local account is the one that
    // Debian's slapd package adds: openldap, "OpenLDAP Server Account,,,".
    public class AccountInfoTests
    {
        private const string LocalAccount = "openldap";
        private const string LocalFullName = "OpenLDAP Server Account";
        private static readonly string DirectoryUri = StartSampleDirectory();

        private static string StartSampleDirectory()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the base directory until the script is found. When BaseDirectory ends
            // in a separator, the first step only drops it, for example /repo/bin/Debug/ becomes
            // /repo/bin/Debug. A search that passes the root throws once GetDirectoryName gives
            // null.
            while (!File.Exists(Path.Combine(dir, "stubs/slapd/start.sh")))
                dir = Path.GetDirectoryName(dir);
            var start = Process.Start(new ProcessStartInfo("bash", Path.Combine(dir, "stubs/slapd/start.sh"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Output is read to the end before WaitForExit so that a full pipe cannot stall the
            // script; the trimmed text is the URI.
            var uri = start.StandardOutput.ReadToEnd().Trim();
            start.WaitForExit();
            Environment.SetEnvironmentVariable("LDAPURI", uri);
            return uri;
        }

        private static XmlDocument Load(DOMDocument document)
        {
            var xml = new XmlDocument();
            // The DOMDocument stub offers only its xml string, so it is reparsed here to query it
            // with XPath.
            xml.LoadXml(document.xml);
            return xml;
        }

        [Fact]
        public void GetDisplayName_FromDirectoryOrLocalAccount()
        {
            var info = new AccountInfo();
            Assert.Equal("John Doe", info.GetDisplayName("jdoe"));
            Assert.Equal("John Doe", info.GetDisplayName("EXAMPLE\\jdoe"));
            // A computer account has no displayName.
            Assert.Equal("SRV01$", info.GetDisplayName("SRV01$"));
            // The machine-name prefix leads to the local account, and the stub cuts its GECOS
            // field at the first comma, giving LocalFullName.
            Assert.Equal(LocalFullName, info.GetDisplayName(Environment.MachineName + "\\" + LocalAccount));
        }

        [Fact]
        public void GetUserName_NamesWellKnownSidAndSetsLastErrorForBadSid()
        {
            var info = new AccountInfo();
            Assert.Equal("BUILTIN\\Administrators", info.GetUserName("S-1-5-32-544"));
            // A malformed SID gives an empty name and leaves its error in LastError.
            Assert.Equal(string.Empty, info.GetUserName("S-1-X"));
            Assert.False(string.IsNullOrEmpty(info.LastError));
        }

        [Fact]
        public void GetUserPropertyValue_ReadsTextSidAndBinaryValues()
        {
            var info = new AccountInfo();
            Assert.Equal("john.doe@example.local", info.GetUserPropertyValue("EXAMPLE\\jdoe", "mail"));
            Assert.Equal("S-1-5-21-1111-2222-3333-1104", info.GetUserPropertyValue("jdoe", "objectSid"));
            // The stub hands this octet-string attribute over as bytes, so this checks that binary
            // values come back as text.
            Assert.Equal("Sample-Password-1", info.GetUserPropertyValue("jdoe", "userPassword"));
            // An attribute the entry lacks gives an empty string, not an error.
            Assert.Equal(string.Empty, info.GetUserPropertyValue("jdoe", "telephoneNumber"));
        }

        [Fact]
        public void GetUserPropertyValue_AnswersDisplayNameOfLocalAccount()
        {
            Assert.Equal(LocalFullName, new AccountInfo().GetUserPropertyValue(
                Environment.MachineName + "\\" + LocalAccount, "displayName"));
        }

        [Fact]
        public void GetUsers_ListsPeopleWithMailMatchingSurname()
        {
            var info = new AccountInfo();
            DOMDocument document;
            // A null filter lists every matching person of the sample, two here.
            info.GetUsers(null, out document);
            var users = Load(document).SelectNodes("/Users/User");
            Assert.Equal(2, users.Count);

            info.GetUsers("Do*", out document);
            var user = (XmlElement)Assert.Single(Load(document).SelectNodes("/Users/User").Cast<XmlNode>());
            Assert.Equal("John Doe", user.GetAttribute("Name"));
            Assert.Equal("jdoe", user.GetAttribute("UserName"));
            Assert.Equal("John Doe", user.GetAttribute("DisplayName"));
            Assert.Equal("john.doe@example.local", user.GetAttribute("Email"));
            Assert.Equal("S-1-5-21-1111-2222-3333-1104", user.GetAttribute("ObjectSid"));
            Assert.Null(info.LastError);
        }

        [Fact]
        public void GetServers_ListsComputers()
        {
            DOMDocument document;
            new AccountInfo().GetServers(out document);
            // The whole string is compared, so both the order of the servers and System.Xml's "
            // />" form of empty elements count.
            Assert.Equal("<Servers><Server Name=\"SRV01\" /><Server Name=\"SRV02\" /></Servers>", document.xml);
        }

        [Fact]
        public void GetUserGroups_SortsAndLeavesOutUserGroups()
        {
            var info = new AccountInfo();
            // Groups come back sorted and joined by commas with no spaces.
            Assert.Equal("Accounting,Sales", info.GetUserGroups("EXAMPLE\\jdoe"));
            Assert.Equal(string.Empty, info.GetUserGroups("pnomail"));
        }

        [Fact]
        public void EmptyArgumentsGiveEmptyValues()
        {
            var info = new AccountInfo();
            Assert.Equal(string.Empty, info.GetDisplayName(string.Empty));
            Assert.Equal(string.Empty, info.GetUserName(null));
            Assert.Equal(string.Empty, info.GetUserPropertyValue("jdoe", string.Empty));
            Assert.Equal(string.Empty, info.GetUserGroups(null));
        }

        [Fact]
        public void UnknownAndSpecialNamesMatchNobody()
        {
            var info = new AccountInfo();
            Assert.Equal("nosuchuser", info.GetDisplayName("nosuchuser"));
            // j* is matched literally and echoed like an unknown name. The fragment below cannot
            // add a clause to the filter, and none of these calls sets LastError.
            Assert.Equal("j*", info.GetDisplayName("j*"));
            Assert.Equal(string.Empty, info.GetUserGroups("*"));
            Assert.Equal(string.Empty, info.GetUserPropertyValue("jdoe)(sn=Doe", "mail"));
            Assert.Null(info.LastError);
        }

        [Fact]
        public void UnreachableDirectorySetsLastError()
        {
            var info = new AccountInfo();
            // Points searches, for this test only, at a port where connecting is expected to fail.
            Environment.SetEnvironmentVariable("LDAPURI", "ldap://127.0.0.1:1");
            try
            {
                Assert.Equal(string.Empty, info.GetDisplayName("jdoe"));
                Assert.False(string.IsNullOrEmpty(info.LastError));
                // Cleared so that the next assertion concerns GetUsers alone.
                info.LastError = null;
                DOMDocument document;
                info.GetUsers("Doe", out document);
                // A failed search still hands back a document, holding just an empty Users root.
                Assert.Equal("<Users />", document.xml);
                Assert.False(string.IsNullOrEmpty(info.LastError));
            }
            finally
            {
                // Restored in finally so that later tests reach the sample directory even when an
                // assertion here fails.
                Environment.SetEnvironmentVariable("LDAPURI", DirectoryUri);
            }
        }
    }
}
