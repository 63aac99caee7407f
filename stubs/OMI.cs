// Stand-in for the metadata server (namespace SASOMI): a small working replacement that keeps its
// repositories in one XML file, named by the setting METADATA_REPOSITORY. Only the calls that the
// provider makes are answered.
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Xml;

namespace SASOMI
{
    public interface IOMI
    {
        void GetRepositories(out string strRepositories, int iFlags, string strOptions);

        void GetMetadataObjects(string strReposId, string strType, out string strObjects, string strNamespaces, int iFlags, string strOptions);
    }

    public class MetadataServer : IOMI
    {
        private XmlDocument m_docRepositories = new XmlDocument();

        public MetadataServer()
        {
            m_docRepositories.Load(Environment.GetEnvironmentVariable("METADATA_REPOSITORY"));
        }

        private XmlElement FindRepository(string strAttribute, string strValue)
        {
            foreach (XmlElement eltRepository in m_docRepositories.SelectNodes("Repositories/Repository"))
            {
                if (eltRepository.GetAttribute(strAttribute) == strValue)
                    return eltRepository;
            }
            return null;
        }

        // With no name, the server's default repository: its first.
        public string RepositoryId(string strName)
        {
            XmlElement eltRepository = strName == null ? (XmlElement)m_docRepositories.SelectSingleNode("Repositories/Repository") : FindRepository("Name", strName);
            return eltRepository == null ? "" : eltRepository.GetAttribute("Id");
        }

        public void GetRepositories(out string strRepositories, int iFlags, string strOptions)
        {
            XmlDocument docResult = new XmlDocument();
            docResult.AppendChild(docResult.CreateElement("Repositories"));
            foreach (XmlNode ndRepository in m_docRepositories.SelectNodes("Repositories/Repository"))
                docResult.DocumentElement.AppendChild(docResult.ImportNode(ndRepository, false));
            strRepositories = docResult.OuterXml;
        }

        // The search of the options' XMLSelect is an XPath from the repository; each object of the type
        // at which one of its matches starts is answered whole.
        public void GetMetadataObjects(string strReposId, string strType, out string strObjects, string strNamespaces, int iFlags, string strOptions)
        {
            XmlElement eltRepository = FindRepository("Id", strReposId);
            if (eltRepository == null)
                throw new COMException("No repository has the id '" + strReposId + "'.");
            XmlDocument docOptions = new XmlDocument();
            docOptions.LoadXml("<Options>" + strOptions + "</Options>");
            string strSearch = ((XmlElement)docOptions.DocumentElement.SelectSingleNode("XMLSelect")).GetAttribute("search");

            XmlDocument docResult = new XmlDocument();
            docResult.AppendChild(docResult.CreateElement("Objects"));
            ArrayList found = new ArrayList();
            foreach (XmlNode ndMatch in eltRepository.SelectNodes(strSearch))
            {
                XmlNode ndObject = ndMatch;
                while (ndObject.ParentNode != eltRepository)
                    ndObject = ndObject.ParentNode;
                if (ndObject.Name == strType && !found.Contains(ndObject))
                {
                    found.Add(ndObject);
                    docResult.DocumentElement.AppendChild(docResult.ImportNode(ndObject, true));
                }
            }
            strObjects = docResult.OuterXml;
        }
    }
}
