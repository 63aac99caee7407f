/*
 * Tests the requests that the web service answers from its own Data/ files, with no provider or
 * only a failed one. These cover the echo of properties, the service's schema rowsets,
 * enumerators, keywords and literals, how the Content property shapes the answer, restrictions,
 * and which requests need a DataSourceInfo.
 */
using System.Linq;
using System.Xml;
using Xunit;
using static Tests.Soap;

namespace Tests
{
    // The requests that the web service answers from its own Data/ files.
    public class ServiceTests
    {
        [Fact]
        public void DiscoverPropertiesEchoesTheReadWritePropertiesSent()
        {
            // Only two properties are sent, yet all five rows come back.
            XmlDocument doc = Discover("DISCOVER_PROPERTIES", "", "<DataSourceInfo>Provider=sassps</DataSourceInfo><Password>secret</Password>");
            string[] names = Select(doc, "//r:row/r:PropertyName").Cast<XmlNode>().Select(n => n.InnerText).ToArray();
            // Equal on the unsorted array also fixes the order of the rows.
            Assert.Equal(new[] { "DataSourceInfo", "Content", "UserName", "Password", "Domain" }, names);
            Assert.Equal("Provider=sassps", Text(doc, "//r:row[r:PropertyName='DataSourceInfo']/r:Value"));
            // The password sent ("secret") is not given back: its value is empty.
            Assert.Equal("", Text(doc, "//r:row[r:PropertyName='Password']/r:Value"));
        }

        [Fact]
        public void DiscoverWithoutDataSourceReturnsTheServiceRowsets()
        {
            XmlDocument doc = Discover("DISCOVER_SCHEMA_ROWSETS", "", "");
            // Six rows here against seven with the sassps provider, which adds
            // STOREDPROCESS_PARAMETERS.
            Assert.Equal(6, Select(doc, "//r:row").Count);
            Assert.NotNull(doc.SelectSingleNode("//r:row[r:SchemaName='DISCOVER_LITERALS']/r:Restrictions/r:LiteralName", Ns));
            doc = Discover("DISCOVER_ENUMERATORS", "", "");
            // One row for each value of Content: None, Schema, Data and SchemaData, the four
            // tested below.
            Assert.Equal(4, Select(doc, "//r:row[r:EnumName='Content']").Count);
            foreach (string requestType in new[] { "DISCOVER_KEYWORDS", "DISCOVER_LITERALS" })
            {
                doc = Discover(requestType, "", "");
                // Keywords and literals come back as a schema with no rows.
                Assert.NotNull(doc.SelectSingleNode("//x:return/r:root/xs:schema", Ns));
                Assert.Empty(Select(doc, "//r:row"));
            }
        }

        [Fact]
        public void ContentShapesTheAnswer()
        {
            XmlNode root = Discover("DISCOVER_ENUMERATORS", "", "<Content>None</Content>").SelectSingleNode("//x:return/r:root", Ns);
            // None: the root element is empty.
            Assert.False(root.HasChildNodes);
            root = Discover("DISCOVER_ENUMERATORS", "", "<Content>Schema</Content>").SelectSingleNode("//x:return/r:root", Ns);
            Assert.Equal(new[] { "xs:schema" }, root.ChildNodes.Cast<XmlNode>().Select(n => n.Name).ToArray());
            root = Discover("DISCOVER_ENUMERATORS", "", "<Content>Data</Content>").SelectSingleNode("//x:return/r:root", Ns);
            // Data: the seven rows of the enumerators, with no schema.
            Assert.Equal(7, root.ChildNodes.Count);
            Assert.All(root.ChildNodes.Cast<XmlNode>(), n => Assert.Equal("row", n.LocalName));
            // An absent Content is answered like SchemaData.
            foreach (string content in new[] { "<Content>SchemaData</Content>", "" })
            {
                root = Discover("DISCOVER_ENUMERATORS", "", content).SelectSingleNode("//x:return/r:root", Ns);
                Assert.Equal("xs:schema", root.FirstChild.Name);
                // The schema first, then the same seven rows: 1 + 7 = 8 children.
                Assert.Equal(8, root.ChildNodes.Count);
            }

            XmlDocument doc = Discover("DISCOVER_ENUMERATORS", "", "<Content>Everything</Content>");
            AssertFault(doc, "Client", "The Content property 'Everything' is not valid");
            // The detail's Error element has no namespace; its Description repeats the invalid
            // value.
            Assert.Contains("'Everything'", ((XmlElement)doc.SelectSingleNode("//detail/Error", Ns)).GetAttribute("Description"));
        }

        [Fact]
        public void RestrictionsFilterTheRows()
        {
            XmlDocument doc = Discover("DISCOVER_PROPERTIES", "<PropertyName>Content</PropertyName>", "");
            Assert.Equal("Content", Text(doc, "//r:row/r:PropertyName"));
            Assert.Single(Select(doc, "//r:row"));
            // An empty restriction matches no property name. The result has no rows but still
            // holds a return element.
            doc = Discover("DISCOVER_PROPERTIES", "<PropertyName/>", "");
            Assert.NotNull(doc.SelectSingleNode("//x:return", Ns));
            Assert.Empty(Select(doc, "//r:row"));
        }

        [Fact]
        public void DataSourceInfoMustNameAProviderThatLoads()
        {
            const string command = "<StoredProcess name=\"/Finance/Reports/Sales Report\" />";
            // A missing DataSourceInfo, or one without Provider, faults only for Execute.
            foreach (string properties in new[] { "", "<DataSourceInfo>Location=here</DataSourceInfo>" })
            {
                AssertFault(Execute(command, properties), "Client", "Execute needs a DataSourceInfo that names a provider");
                // DISCOVER_PROPERTIES needs no provider, so it still gives its five rows.
                Assert.Equal(5, Select(Discover("DISCOVER_PROPERTIES", "", properties), "//r:row").Count);
            }
            const string missing = "<DataSourceInfo>Provider=nothing</DataSourceInfo>";
            // The provider's name is upper-cased in the message ('nothing' becomes 'NOTHING'). A
            // provider that fails to load gives a Server fault for both requests.
            AssertFault(Execute(command, missing), "Server", "The provider 'NOTHING' could not be loaded.");
            AssertFault(Discover("DISCOVER_PROPERTIES", "", missing), "Server", "The provider 'NOTHING' could not be loaded.");
        }
    }
}
