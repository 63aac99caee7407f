/*
 * Test helpers that wrap each XMLA Discover or Execute in a SOAP 1.1 envelope and post it to
 * XMLA_URL. They load the response as XML, fault responses included, and offer XPath helpers that
 * use one shared set of namespace prefixes. Parallel test runs are turned off for the whole
 * assembly, because the tests share the running service, its sessions and a configuration file
 * they rewrite.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // SOAP 1.1 over HTTP to the service that scripts/test started (XMLA_URL; its site folder is XMLA_SITE).
    public static class Soap
    {
        /// <summary>
        /// This is null when XMLA_SITE is not set, and Path.Combine then throws.
        /// </summary>
        public static readonly string Site = Environment.GetEnvironmentVariable("XMLA_SITE");

        /// <summary>
        /// XPath steps without a prefix match only elements in no namespace, such as SOAP 1.1
        /// faultcode and faultstring.
        /// </summary>
        public static XmlNamespaceManager Ns = MakeNamespaces();

        static XmlNamespaceManager MakeNamespaces()
        {
            XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
            ns.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
            ns.AddNamespace("x", "urn:schemas-microsoft-com:xml-analysis");
            ns.AddNamespace("r", "urn:schemas-microsoft-com:xml-analysis:rowset");
            ns.AddNamespace("s", "urn:schemas-sas-com:xml-analysis:rowset");
            ns.AddNamespace("xs", "http://www.w3.org/2001/XMLSchema");
            return ns;
        }

        public static XmlDocument Call(string action, string body, string headers = "")
        {
            WebRequest request = WebRequest.Create(Environment.GetEnvironmentVariable("XMLA_URL"));
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            // The SOAPAction header carries the quoted XMLA namespace followed by the method name.
            request.Headers.Add("SOAPAction", "\"urn:schemas-microsoft-com:xml-analysis:" + action + "\"");
            // Headers and body are inserted as raw text, so callers must pass well-formed XML
            // fragments.
            using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                writer.Write("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Header>" + headers
                    + "</soap:Header><soap:Body>" + body + "</soap:Body></soap:Envelope>");
            WebResponse response;
            try
            {
                response = request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = e.Response;
            }
            XmlDocument doc = new XmlDocument();
            using (response)
                doc.Load(response.GetResponseStream());
            return doc;
        }

        public static XmlDocument Discover(string requestType, string restrictions, string properties, string headers = "")
        {
            // The restrictions and properties become the contents of RestrictionList and
            // PropertyList; an empty string gives an empty list.
            return Call("Discover", "<Discover xmlns=\"urn:schemas-microsoft-com:xml-analysis\"><RequestType>" + requestType
                + "</RequestType><Restrictions><RestrictionList>" + restrictions + "</RestrictionList></Restrictions><Properties><PropertyList>"
                + properties + "</PropertyList></Properties></Discover>", headers);
        }

        public static XmlDocument Execute(string command, string properties, string headers = "")
        {
            return Call("Execute", "<Execute xmlns=\"urn:schemas-microsoft-com:xml-analysis\"><Command>" + command
                + "</Command><Properties><PropertyList>" + properties + "</PropertyList></Properties></Execute>", headers);
        }

        public static XmlNodeList Select(XmlDocument doc, string xpath)
        {
            return doc.SelectNodes(xpath, Ns);
        }

        public static string Text(XmlDocument doc, string xpath)
        {
            XmlNode node = doc.SelectSingleNode(xpath, Ns);
            // Returns null when nothing matches, which makes the Equal and Contains checks on it
            // fail.
            return node == null ? null : node.InnerText;
        }

        // Asserts a SOAP fault of the given code ("Client" or "Server") whose text holds the given words.
        public static void AssertFault(XmlDocument doc, string code, string words)
        {
            // The service must use the prefix "soap" for the fault code, since the expected text
            // includes it literally.
            Assert.Equal("soap:" + code, Text(doc, "//soap:Fault/faultcode"));
            Assert.Contains(words, Text(doc, "//soap:Fault/faultstring"));
        }
    }
}
