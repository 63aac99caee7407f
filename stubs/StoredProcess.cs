// Plain stand-in for the stored process server and its client library (namespace SASStoredProcess): a whole
// program runner that can't be had here. It runs no program. Execute writes to the result stream an XML
// document of what it received: the server, the program and the login it was asked for, each parameter's
// name and value, and the content of each input stream.
using System.Collections.Specialized;
using System.Xml;
using SASCache;
using SASObjectManager;

namespace SASStoredProcess
{
    public class StoredProcessServer
    {
        private string m_strServer;
        private LoginDef m_Login;
        private NameValueCollection m_Parameters = new NameValueCollection();
        private ListDictionary m_InputStreams = new ListDictionary();

        public StoredProcessServer(string strServer, LoginDef login)
        {
            m_strServer = strServer;
            m_Login = login;
        }

        public void SetParameter(string strName, string strValue)
        {
            m_Parameters[strName] = strValue;
        }

        public CacheWriter CreateInputStream(string strName)
        {
            CacheWriter cw = new CacheWriter();
            m_InputStreams[strName] = cw.m_Reader;
            return cw;
        }

        public CacheReader Execute(string strProgram)
        {
            XmlDocument docResult = new XmlDocument();
            XmlElement eltResult = docResult.CreateElement("StoredProcessResult");
            docResult.AppendChild(eltResult);
            eltResult.SetAttribute("server", m_strServer);
            eltResult.SetAttribute("program", strProgram);
            eltResult.SetAttribute("user", m_Login.LoginName);
            eltResult.SetAttribute("domain", m_Login.DomainName);
            foreach (string strName in m_Parameters)
                AddItem(eltResult, "Parameter", strName, m_Parameters[strName]);
            foreach (string strName in m_InputStreams.Keys)
            {
                CacheReader cr = (CacheReader)m_InputStreams[strName];
                string strContent = "", strPart;
                while ((strPart = cr.Read()) != null)
                    strContent += strPart;
                AddItem(eltResult, "Stream", strName, strContent);
            }

            CacheWriter cwResult = new CacheWriter();
            cwResult.Write(docResult.OuterXml);
            cwResult.Close();
            return cwResult.m_Reader;
        }

        private void AddItem(XmlElement eltResult, string strKind, string strName, string strValue)
        {
            XmlElement elt = eltResult.OwnerDocument.CreateElement(strKind);
            elt.SetAttribute("name", strName);
            elt.InnerText = strValue;
            eltResult.AppendChild(elt);
        }
    }
}
