// Stand-in for the directory search of System.DirectoryServices, which Mono can't serve as AccountInfo
// calls it: like Windows on a machine in a domain, it searches the whole directory of the server that
// LDAPURI names (default ldap://localhost:389), over Novell.Directory.Ldap from Mono's GAC.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Novell.Directory.Ldap;
using Novell.Directory.Ldap.Asn1;

namespace System.DirectoryServices
{
    public class DirectorySearcher : IDisposable
    {
        private const string OctetStringSyntax = "1.3.6.1.4.1.1466.115.121.1.40";
        private const string PagedResultsControl = "1.2.840.113556.1.4.319";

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

        private int _pageSize;
        public int PageSize
        {
            get { return _pageSize; }
            set { _pageSize = value; }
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
                // This searches from the first namingContexts value of the root DSE, where
                // System.DirectoryServices on Windows starts by default from the domain's default
                // naming context.
                var namingContext = connection.Read(string.Empty, new[] { "namingContexts" })
                    .getAttribute("namingContexts").StringValue;
                var schema = connection.FetchSchema(connection.GetSchemaDN());
                var attributes = _propertiesToLoad.Count > 0 ? _propertiesToLoad.Cast<string>().ToArray() : null;
                var results = new SearchResultCollection();
                var cookie = new sbyte[0];
                do
                {
                    // As on Windows, the server's size limit holds unless PageSize asks for pages.
                    var constraints = new LdapSearchConstraints { MaxResults = 0 };
                    if (_pageSize > 0)
                        constraints.setControls(new LdapControl(PagedResultsControl, false, new Asn1Sequence(
                            new Asn1Object[] { new Asn1Integer(_pageSize), new Asn1OctetString(cookie) }, 2).getEncoding(new LBEREncoder())));
                    var entries = connection.Search(namingContext, LdapConnection.SCOPE_SUB, _filter, attributes, false, constraints);
                    ReadEntries(entries, uri, schema, results);
                    var paged = (entries.ResponseControls ?? new LdapControl[0]).FirstOrDefault(control => control.ID == PagedResultsControl);
                    cookie = paged == null ? new sbyte[0]
                        : ((Asn1OctetString)((Asn1Sequence)new LBERDecoder().decode(paged.getValue())).get_Renamed(1)).byteValue();
                }
                while (cookie.Length > 0);
                return results;
            }
            finally
            {
                connection.Disconnect();
            }
        }

        // FindAll disconnects before it returns: nothing stays open to release.
        public void Dispose()
        {
        }

        private static void ReadEntries(LdapSearchResults entries, Uri uri, LdapSchema schema, SearchResultCollection results)
        {
            while (entries.hasMore())
            {
                LdapEntry entry;
                try
                {
                    entry = entries.next();
                }
                catch (LdapException e) when (e.ResultCode == LdapException.SIZE_LIMIT_EXCEEDED)
                {
                    // Windows ends the results there, with no error.
                    return;
                }
                var result = new SearchResult();
                // Windows adds the entry's ADsPath to every result.
                result.Properties.Add("adspath", new ResultPropertyValueCollection { "LDAP://" + uri.Authority + "/" + entry.DN });
                foreach (LdapAttribute attribute in entry.getAttributeSet())
                {
                    var values = new ResultPropertyValueCollection();
                    var attributeSchema = schema.getAttributeSchema(attribute.getBaseName());
                    if (attributeSchema != null && attributeSchema.SyntaxString == OctetStringSyntax)
                        values.AddRange(attribute.ByteValueArray.Select(value => Array.ConvertAll(value, b => (byte)b)));
                    else
                        values.AddRange(attribute.StringValueArray);
                    // The key keeps the attribute name's case, while System.DirectoryServices
                    // stores property names lower-cased; lookups ignore case in both.
                    result.Properties.Add(attribute.Name, values);
                }
                results.Add(result);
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

    public class SearchResultCollection : List<SearchResult>, IDisposable
    {
        // The results are read in full: nothing stays open to release.
        public void Dispose()
        {
        }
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
