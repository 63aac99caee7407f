/*
 * Tests what the sassps provider adds to the service: the listing of stored processes as data
 * sources, their parameters and streams, and its extra schema rowset. It also tests whether the
 * login comes from the connection files or from the request's UserName, and the life of a session.
 * WithConfigWithout edits the site's xmla.config on disk and always writes the original text back.
 * That shared file is one reason Soap.cs turns off parallel test runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;
using static Tests.Soap;

namespace Tests
{
    // Discover through the provider loaded for Provider=sassps, the logins it signs in with, and sessions.
    public class ProviderTests
    {
        const string DataSource = "<DataSourceInfo>Provider=sassps</DataSourceInfo>";
        const string Rowset = "urn:schemas-microsoft-com:xml-analysis:rowset";
        /// <summary>
        /// Rows of STOREDPROCESS_PARAMETERS use this namespace, bound to the prefix "s" in Ns.
        /// </summary>
        const string SasRowset = "urn:schemas-sas-com:xml-analysis:rowset";

        static string[] Texts(XmlNode node, string xpath)
        {
            // Sorting ordinally makes the checks independent of the order of the rows the service
            // returns. For example, "/Finance/Reports/Monthly/Cash Flow" sorts before
            // "/Finance/Reports/Sales Report" because 'M' comes before 'S'.
            return node.SelectNodes(xpath, Ns).Cast<XmlNode>().Select(n => n.InnerText).OrderBy(s => s, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void DataSourcesAreTheStoredProcessesWithTheKeyword()
        {
            // The same three data sources are expected whether or not a DataSourceInfo is sent.
            foreach (string properties in new[] { "", DataSource })
            {
                XmlDocument doc = Discover("DISCOVER_DATASOURCES", "", properties);
                Assert.Equal(new[] { "/Finance/Reports/Monthly/Cash Flow", "/Finance/Reports/Sales Report", "/Operations/Stock Levels" },
                    Texts(doc, "//r:row/r:DataSourceName"));
                XmlNode row = doc.SelectSingleNode("//r:row[r:DataSourceName='/Operations/Stock Levels']", Ns);
                Assert.Equal("Stock of the items given, in one warehouse", row["DataSourceDescription", Rowset].InnerText);
                // The URL row must give back the same address the tests post to.
                Assert.Equal(Environment.GetEnvironmentVariable("XMLA_URL"), row["URL", Rowset].InnerText);
                Assert.Equal("Provider=sassps", row["DataSourceInfo", Rowset].InnerText);
                // No UserName is sent, so the login comes from the connection files.
                Assert.Equal("Unauthenticated", row["AuthenticationMode", Rowset].InnerText);
            }
        }

        [Fact]
        public void StoredProcessParametersDescribeParametersAndStreams()
        {
            XmlDocument doc = Discover("STOREDPROCESS_PARAMETERS", "", DataSource);
            // One row for each of the three stored processes.
            Assert.Equal(3, Select(doc, "//s:row").Count);
            XmlNode sales = doc.SelectSingleNode("//s:row[s:StoredProcessName='/Finance/Reports/Sales Report']", Ns);
            Assert.Equal(new[] { "currency", "format", "year" }, Texts(sales, "s:Parameters/s:Parameter/s:Name"));
            XmlNode year = sales.SelectSingleNode("s:Parameters/s:Parameter[s:Name='year']", Ns);
            // The row's child texts are joined in document order, so this also checks their order.
            // The trailing "|" shows that the fifth child is empty.
            Assert.Equal("year|Year of the report|Integer|true|", string.Join("|", year.ChildNodes.Cast<XmlNode>().Select(n => n.InnerText)));
            XmlNode currency = sales.SelectSingleNode("s:Parameters/s:Parameter[s:Name='currency']", Ns);
            // The "<", ">" and "&" in the metadata must come back as text, not as markup.
            Assert.Equal("Currency of the amounts (<EUR> & the like)|EUR", currency["Description", SasRowset].InnerText + "|" + currency["Default", SasRowset].InnerText);
            Assert.Equal(new[] { "regions", "targets" }, Texts(sales, "s:Streams/s:Stream/s:Name"));
            Assert.Equal("Sales targets & quotas by region", Text(doc, "//s:Stream[s:Name='targets']/s:Description"));

            // The StoredProcessName restriction narrows the rowset to that one stored process.
            doc = Discover("STOREDPROCESS_PARAMETERS", "<StoredProcessName>/Operations/Stock Levels</StoredProcessName>", DataSource);
            Assert.Equal(new[] { "/Operations/Stock Levels" }, Texts(doc, "//s:row/s:StoredProcessName"));
            Assert.Equal(new[] { "unit", "warehouse" }, Texts(doc, "//s:Parameter/s:Name"));
            Assert.Equal(new[] { "items" }, Texts(doc, "//s:Stream/s:Name"));
        }

        [Fact]
        public void SchemaRowsetsOfTheProviderAddStoredProcessParameters()
        {
            XmlDocument doc = Discover("DISCOVER_SCHEMA_ROWSETS", "", DataSource);
            // That is one more row than the six the service gives without a provider; the extra
            // row is checked below.
            Assert.Equal(7, Select(doc, "//r:row").Count);
            XmlNode row = doc.SelectSingleNode("//r:row[r:SchemaName='STOREDPROCESS_PARAMETERS']", Ns);
            Assert.NotNull(row.SelectSingleNode("r:Restrictions/r:StoredProcessName", Ns));
            Assert.Equal("The stored processes offered as data sources, each with its parameters and streams.", row["Description", Rowset].InnerText);
        }

        [Fact]
        public void UserNameIsNeededWhereTheConnectionFilesHoldNoLogin()
        {
            // Here the login is taken from the request's properties. Without them, the Execute
            // test shows the user from the connection files ("xmlaservice").
            XmlDocument doc = Execute("<StoredProcess name=\"/Finance/Reports/Monthly/Cash Flow\" />",
                DataSource + "<UserName>alice</UserName><Password>pw</Password><Domain>corp</Domain>");
            XmlElement result = (XmlElement)doc.SelectSingleNode("//x:return/StoredProcessResult", Ns);
            Assert.Equal("alice", result.GetAttribute("user"));
            Assert.Equal("corp", result.GetAttribute("domain"));

            // Without the user file, the remaining configuration yields no login. Discover then
            // faults unless UserName and Password are sent, and with them the rows are marked
            // Authenticated.
            WithConfigWithout(() =>
            {
                AssertFault(Discover("DISCOVER_DATASOURCES", "", DataSource), "Server", "not configured or holds no login");
                doc = Discover("DISCOVER_DATASOURCES", "", DataSource + "<UserName>alice</UserName><Password>pw</Password>");
                Assert.Equal(3, Select(doc, "//r:row").Count);
                Assert.Equal("Authenticated", Text(doc, "//r:row/r:AuthenticationMode"));
            }, "userMetadataFile");
        }

        [Fact]
        public void TheLoginFileAloneOrNoConnectionFileIsAnswered()
        {
            // With only the user's login file left, the default repository is still listed and the
            // rows are Unauthenticated.
            WithConfigWithout(() =>
            {
                XmlDocument doc = Discover("DISCOVER_DATASOURCES", "", DataSource);
                Assert.Equal(3, Select(doc, "//r:row").Count);
                Assert.Equal("Unauthenticated", Text(doc, "//r:row/r:AuthenticationMode"));
            }, "systemMetadataFile");
            // With neither file configured, the fault's text names the metadata server.
            WithConfigWithout(() => AssertFault(Discover("DISCOVER_DATASOURCES", "", DataSource), "Server", "metadata server"),
                "systemMetadataFile", "userMetadataFile");
        }

        // Runs check with the site's Data/xmla.config less the elements named, then puts the file back.
        static void WithConfigWithout(Action check, params string[] elements)
        {
            string config = Path.Combine(Site, "Data", "xmla.config");
            // The original text is kept so that the finally block can restore the file even when
            // check fails.
            string original = File.ReadAllText(config);
            try
            {
                XmlDocument edited = new XmlDocument();
                edited.LoadXml(original);
                foreach (string element in elements)
                {
                    // "//" finds the first element of that name anywhere in the file. A name that
                    // is not present gives null, and RemoveChild then throws before check runs.
                    XmlNode node = edited.SelectSingleNode("//" + element);
                    node.ParentNode.RemoveChild(node);
                }
                edited.Save(config);
                check();
            }
            finally
            {
                File.WriteAllText(config, original);
            }
        }

        [Fact]
        public void SessionsLiveFromBeginSessionToEndSession()
        {
            const string xmla = "xmlns=\"urn:schemas-microsoft-com:xml-analysis\"";
            // BeginSession makes the service open a session and return its id in the response's
            // Session header.
            XmlDocument doc = Discover("DISCOVER_DATASOURCES", "", DataSource, "<BeginSession " + xmla + " />");
            string id = ((XmlElement)doc.SelectSingleNode("//soap:Header/x:Session", Ns)).GetAttribute("SessionId");
            string session = "<Session " + xmla + " SessionId=\"" + id + "\" />";
            doc = Discover("DISCOVER_DATASOURCES", "", DataSource, session);
            Assert.Equal(3, Select(doc, "//r:row").Count);
            // A request in the session gets the same id back.
            Assert.Equal(id, ((XmlElement)doc.SelectSingleNode("//soap:Header/x:Session", Ns)).GetAttribute("SessionId"));

            string unknown = "<Session " + xmla + " SessionId=\"99999\" />";
            // An id the service never issued is refused for Discover and Execute alike.
            AssertFault(Discover("DISCOVER_DATASOURCES", "", DataSource, unknown), "Server", "Session 99999 does not exist.");
            AssertFault(Execute("<StoredProcess name=\"/Operations/Stock Levels\" />", DataSource, unknown), "Server", "Session 99999 does not exist.");

            // The EndSession request itself is still answered. After it, the same id is refused
            // like an unknown one.
            doc = Discover("DISCOVER_DATASOURCES", "", DataSource, "<EndSession " + xmla + " SessionId=\"" + id + "\" />");
            Assert.Equal(3, Select(doc, "//r:row").Count);
            AssertFault(Discover("DISCOVER_DATASOURCES", "", DataSource, session), "Server", "Session " + id + " does not exist.");
        }
    }
}
