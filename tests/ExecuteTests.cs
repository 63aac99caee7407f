using System.Xml;
using Xunit;
using static Tests.Soap;

namespace Tests
{
    // Execute runs a stored process of the sample repository on the stored process server stand-in.
    public class ExecuteTests
    {
        const string DataSource = "<DataSourceInfo>Provider=sassps</DataSourceInfo>";
        /// <summary>
        /// Both streams of the sales report, so a test can leave this out or change it to provoke
        /// only the stream errors.
        /// </summary>
        const string Streams = "<Stream name=\"regions\"><Regions><Region>North</Region></Regions></Stream><Stream name=\"targets\"><Targets total=\"12\" /></Stream>";

        static XmlDocument ExecuteSalesReport(string parametersAndStreams, string path = "/Finance/Reports/Sales Report")
        {
            return Execute("<StoredProcess name=\"" + path + "\">" + parametersAndStreams + "</StoredProcess>", DataSource);
        }

        [Fact]
        public void ExecuteRunsTheStoredProcessWithItsParametersAndStreams()
        {
            // "Currency" is sent with a capital letter but checked as "currency" below, and
            // "format" is never sent.
            XmlDocument doc = ExecuteSalesReport("<Parameter name=\"year\">2025</Parameter><Parameter name=\"Currency\">USD</Parameter>" + Streams);
            XmlElement result = (XmlElement)doc.SelectSingleNode("//x:return/StoredProcessResult", Ns);
            Assert.Equal("Stored Process Server", result.GetAttribute("server"));
            // The server name and program path are not in the command, so they come from the sales
            // report's metadata.
            Assert.Equal("/srv/programs/finance/sales.prg", result.GetAttribute("program"));
            Assert.Equal("xmlaservice", result.GetAttribute("user"));
            Assert.Equal("2025", result.SelectSingleNode("Parameter[@name='year']").InnerText);
            // The name arrives lower-cased, so parameter names are matched to the stored process's
            // without regard to case.
            Assert.Equal("USD", result.SelectSingleNode("Parameter[@name='currency']").InnerText);
            // The service supplies this value itself because the command leaves "format" out.
            Assert.Equal("xml", result.SelectSingleNode("Parameter[@name='format']").InnerText);
            // Contains is used because the stream comes back as serialized XML text, not as child
            // elements.
            Assert.Contains("<Region>North</Region>", result.SelectSingleNode("Stream[@name='regions']").InnerText);
            Assert.Contains("total=\"12\"", result.SelectSingleNode("Stream[@name='targets']").InnerText);
        }

        [Fact]
        public void ExecuteRefusesCommandsThatDoNotFitTheStoredProcess()
        {
            const string year = "<Parameter name=\"year\">2025</Parameter>";
            AssertFault(ExecuteSalesReport(year + Streams, "/Finance/Reports/Nothing"), "Client", "There is no stored process at '/Finance/Reports/Nothing'.");
            AssertFault(ExecuteSalesReport(Streams), "Client", "The parameter 'year' is required.");
            AssertFault(ExecuteSalesReport(year + "<Parameter name=\"format\">csv</Parameter>" + Streams), "Client", "The parameter 'format' may not be modified.");
            AssertFault(ExecuteSalesReport(year + "<Parameter name=\"colour\">red</Parameter>" + Streams), "Client", "The stored process has no parameter 'colour'.");
            AssertFault(ExecuteSalesReport(year + "<Stream name=\"extra\" />" + Streams), "Client", "The stored process has no stream 'extra'.");
            // "regions" is given but "targets" is not, so only the missing stream is reported.
            AssertFault(ExecuteSalesReport(year + "<Stream name=\"regions\"><Regions /></Stream>"), "Client", "The stream 'targets' is required.");
        }
    }
}
