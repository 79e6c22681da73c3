// Stand-in for the directory search of System.DirectoryServices, which Mono can't serve as AccountInfo
// calls it: like Windows on a machine in a domain, it searches the whole directory of the server that
// LDAPURI names (default ldap://localhost:389), over Novell.Directory.Ldap from Mono's GAC.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    public class DirectorySearcher
    {
        private const string OctetStringSyntax = "1.3.6.1.4.1.1466.115.121.1.40";

        private readonly StringCollection _propertiesToLoad = new StringCollection();
        public StringCollection PropertiesToLoad
        {
            get { return _propertiesToLoad; }
        }

        private string _filter = "(objectClass=*)";
        public string Filter
        {
            get { return _filter; }
            set { _filter = value; }
        }

        public SearchResult FindOne()
        {
            return FindAll().FirstOrDefault();
        }

        public SearchResultCollection FindAll()
        {
            var uri = new Uri(Environment.GetEnvironmentVariable("LDAPURI") ?? "ldap://localhost:389");
            var connection = new LdapConnection();
            connection.Connect(uri.Host, uri.Port);
            try
            {
                var namingContext = connection.Read(string.Empty, new[] { "namingContexts" })
                    .getAttribute("namingContexts").StringValue;
                var schema = connection.FetchSchema(connection.GetSchemaDN());
                var attributes = _propertiesToLoad.Count > 0 ? _propertiesToLoad.Cast<string>().ToArray() : null;
                var entries = connection.Search(namingContext, LdapConnection.SCOPE_SUB, _filter, attributes, false);

                var results = new SearchResultCollection();
                while (entries.hasMore())
                {
                    var entry = entries.next();
                    var result = new SearchResult();
                    // Windows adds the entry's ADsPath to every result.
                    result.Properties.Add("adspath", new ResultPropertyValueCollection { "LDAP://" + uri.Authority + "/" + entry.DN });
                    foreach (LdapAttribute attribute in entry.getAttributeSet())
                    {
                        var values = new ResultPropertyValueCollection();
                        var attributeSchema = schema.getAttributeSchema(attribute.getBaseName());
                        if (attributeSchema != null && attributeSchema.SyntaxString == OctetStringSyntax)
                            values.AddRange(attribute.ByteValueArray.Select(value => (object)Array.ConvertAll(value, b => (byte)b)));
                        else
                            values.AddRange(attribute.StringValueArray);
                        result.Properties.Add(attribute.Name, values);
                    }
                    results.Add(result);
                }
                return results;
            }
            finally
            {
                connection.Disconnect();
            }
        }
    }

    public class SearchResult
    {
        private readonly ResultPropertyCollection _properties = new ResultPropertyCollection();
        public ResultPropertyCollection Properties
        {
            get { return _properties; }
        }
    }

    public class SearchResultCollection : List<SearchResult>
    {
    }

    public class ResultPropertyValueCollection : List<object>
    {
    }

    public class ResultPropertyCollection : Dictionary<string, ResultPropertyValueCollection>
    {
        public ResultPropertyCollection()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        // A property that the entry lacks is an empty collection.
        public new ResultPropertyValueCollection this[string propertyName]
        {
            get
            {
                ResultPropertyValueCollection values;
                return TryGetValue(propertyName, out values) ? values : new ResultPropertyValueCollection();
            }
        }

        public bool Contains(string propertyName)
        {
            return ContainsKey(propertyName);
        }
    }
}
