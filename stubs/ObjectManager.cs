// Stand-in for the client library (namespace SASObjectManager) that connects to the metadata server:
// only the members that the provider calls. It reads the same connection files as the provider and
// connects to the metadata server stand-in (SASOMI.MetadataServer). Signing in is a plain stand-in:
// any user name is let in.
using System;
using System.Runtime.InteropServices;
using System.Xml;
using SASOMI;

namespace SASObjectManager
{
    public enum Protocols { ProtocolBridge }

    public enum EncryptionLevels { ELNoEncryption, ELCredentialsOnly, ELEverything }

    public class ServerDef
    {
        public string Name, ClassIdentifier, ServiceName, MachineDNSName, BridgeEncryptionAlgorithm, DomainName;
        public Protocols Protocol;
        public int Port;
        public EncryptionLevels BridgeEncryptionLevel;
    }

    public class ServerDefClass : ServerDef { }

    public class LoginDef
    {
        public string DomainName, LoginName, Password;
    }

    public class LoginDefClass : LoginDef { }

    public class ObjectFactoryMulti
    {
        // The error that SetMetadataFile raises when the connection files hold no login.
        private const int E_NOLOGIN = unchecked((int)0x8004210A);

        private MetadataServer m_Server = new MetadataServer();
        private ServerDef m_ServerDef = new ServerDefClass();
        private LoginDef m_LoginDef;

        public string SearchBase = "";

        public object OMRInterface
        {
            get
            {
                // This machine has no default connection: only SetMetadataFile sets one up.
                if (m_LoginDef == null)
                    throw new COMException("No connection to the metadata server is set up.");
                return CreateOMRConnection(m_ServerDef, m_LoginDef.LoginName, m_LoginDef.Password);
            }
        }

        public void SetMetadataFile(string strSystemFile, string strUserFile, bool bShared)
        {
            XmlDocument docSystem = new XmlDocument();
            XmlElement eltServer = null;
            if (strSystemFile.Length > 0)
            {
                docSystem.Load(strSystemFile);
                eltServer = (XmlElement)docSystem.SelectSingleNode("//ServerComponent");
            }
            XmlElement eltConnection = null;
            if (eltServer != null)
            {
                m_ServerDef.Name = eltServer.GetAttribute("Name");
                eltConnection = (XmlElement)eltServer.SelectSingleNode("SourceConnections/*");
                m_ServerDef.MachineDNSName = eltConnection.GetAttribute("HostName");
                string strPort = eltConnection.GetAttribute("Port");
                if (strPort.Length > 0)
                    m_ServerDef.Port = Convert.ToInt32(strPort);
            }

            XmlNode ndLogin = null;
            if (strUserFile.Length > 0)
            {
                XmlDocument docUser = new XmlDocument();
                docUser.Load(strUserFile);
                ndLogin = docUser.SelectSingleNode("//Login");
            }
            if (ndLogin == null)
                ndLogin = docSystem.SelectSingleNode("//Login");
            m_LoginDef = new LoginDefClass();
            if (ndLogin != null)
            {
                m_LoginDef.LoginName = ((XmlElement)ndLogin).GetAttribute("UserID");
                m_LoginDef.Password = ((XmlElement)ndLogin).GetAttribute("Password");
            }
            else if (eltConnection != null && eltConnection.Name == "COMConnection")
                m_LoginDef.LoginName = Environment.UserName;
            else
                throw new COMException("The connection files hold no login.", E_NOLOGIN);

            XmlNode ndRepository = eltConnection == null ? null : eltConnection.SelectSingleNode("Properties/Property[@PropertyName='Repository']/@DefaultValue");
            SearchBase = m_Server.RepositoryId(ndRepository == null ? null : ndRepository.Value);
        }

        public ServerDef GetOMRServerDef()
        {
            return m_ServerDef;
        }

        public LoginDef GetOMRLoginDef()
        {
            return m_LoginDef;
        }

        public object CreateOMRConnection(ServerDef serverDef, string strUserName, string strPassword)
        {
            return m_Server;
        }
    }

    public class ObjectFactoryMultiClass : ObjectFactoryMulti { }
}
