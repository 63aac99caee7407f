/*
 * Answers XML for Analysis Discover and Execute requests for stored processes described in a
 * metadata repository. GetOMR opens the repository connection, either from configured metadata
 * files or from request credentials, and stores the login in m_OMRLoginDef, which Execute later
 * passes to the stored process server. BeginSession must run first, because nearly every method
 * reads configuration or reports faults through the controller it stores. Discover picks, by
 * request type, one of three builders: datasource rows, a parameters rowset, or an extended
 * schema-rowsets list. Execute resolves a folder path to one stored process and checks the
 * request's parameters and streams against that process's metadata. It then runs the program while
 * feeding input streams and reading its output on separate threads, and returns the output parsed
 * as XML.
 */
using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Web;
using System.Resources;
using WS;
using SASObjectManager;
using SASOMI;
using SASStoredProcess;
using SASCache;

using System.Security;
using System.Threading;

namespace SASSPSProvider
{
	/// <summary>
	/// Implements the controller's provider contract; one instance keeps the controller and the
	/// last login between calls.
	/// </summary>
	public class Provider : WS.Provider
	{
		public Provider() {}

		/// <summary>
		/// One declared parameter of a stored process, built by GetExpectedParameters. Execute sets
		/// m_boolUsed when the request supplies a value, so a later pass can tell which parameters
		/// still need a default and which required ones are missing.
		/// </summary>
		public class ExpectedParameter
		{
			public string m_strName;
			public bool m_boolRequired;
			public string m_strType;
			public string m_strDescription = "";
			public string m_strDefault = "";
			public bool m_boolUsed = false;
			/// <summary>
			/// Stays true unless the metadata marks the property with "0"; Execute then rejects any
			/// value the client sends for it.
			/// </summary>
			public bool m_boolModifiable = true;
		};
		
		/// <summary>
		/// One input stream a stored process declares, built by GetExpectedStreams; m_boolUsed
		/// marks whether the request supplied its content.
		/// </summary>
		public class ExpectedStream
		{
			public string m_strName;
			public string m_strDescription = "";
			/// <summary>
			/// When set, Execute waits for this stream's writer thread to finish before starting
			/// the next stream or the program.
			/// </summary>
			public bool m_boolMultiPass = false;
			public bool m_boolUsed = false;
		};

		/// <summary>
		/// Set by BeginSession; supplies the configuration document, the server URL and fault
		/// reporting to the rest of the class.
		/// </summary>
		WS.IController m_Controller;
		/// <summary>
		/// Each GetOMR call overwrites this; Execute reads it after its own GetOMR call, so it
		/// always reflects the credentials of the current request path.
		/// </summary>
		private SASObjectManager.LoginDef m_OMRLoginDef = null;

		private System.Resources.ResourceManager m_realRM = null;
		/// <summary>
		/// Sent after every XMLSelect that needs full detail, naming which attributes and
		/// associations the metadata call returns per object type. Execute depends on
		/// SourceCode/File/Directories, ComputeLocations, ClassifierSources streams and the
		/// property sets being present in the result.
		/// </summary>
		private const string strOMRTemplate = "<Templates><ClassifierMap Desc=\"\" Name=\"\" TransformRole=\"\"><Keywords/><ClassifierSources/>" +
			"<ComputeLocations /> <ClassifierTargets /> <SourceCode /> <Trees /><Properties/></ClassifierMap><Keyword Name=\"\"/>" +
			"<Tree Name=\"\"><ParentTree/></Tree>" +
			"<LogicalServer Name=\"\" /><Report ReportType=\"\"><ReportLocation/></Report><Stream Name=\"\" Desc=\"\">" +
			"<Properties/></Stream><Property Name=\"\" PropertyName=\"\" Desc=\"\" IsRequired=\"\" IsUpdateable=\"\" DefaultValue=\"\">" +
			"<Properties/><PrimaryPropertyGroup/><OwningType/>" +
			"</Property>" +
			"<PropertyGroup><PropertySets/><SubpropertyGroups/></PropertyGroup>" +
			"<PropertySet><SetProperties/></PropertySet>" +
			"<PropertyType Name=\"\" SQLType=\"\"/>" +
			"<File FileName=\"\"><Directories /> " +
			"</File>" +
			"<Directory DirectoryName=\"\" /> " +
			"</Templates>";
		public System.Resources.ResourceManager ResMgr
		{ 
			get 
			{
				// Created on first use and cached; without a lock, two simultaneous first calls
				// may each create one, and both work.
				if (m_realRM == null)
				{
					m_realRM = new System.Resources.ResourceManager("CalriVel.Provider",this.GetType().Assembly);
				}
				return m_realRM; 
			}
		}

		private void DoneWithOMR(IOMI obOMR)
		{
		}

		/// <summary>
		/// Checks run in this order: a single COMConnection in the system file gives "Integrated",
		/// then any configured user file gives "Unauthenticated", then a single Login element in
		/// the system file gives "Unauthenticated", else "Authenticated". With no files configured
		/// the empty document matches nothing, so the result is "Authenticated".
		/// </summary>
		private string GetAuthenticationMode()
		{
			XmlNodeList nodelist = m_Controller.GetConfig().GetElementsByTagName("systemMetadataFile");
			string strSystemXML = "";
			// Exactly one element is needed; zero or several leave the path empty and that file is
			// ignored.
			if (nodelist.Count == 1)
			{
				strSystemXML = nodelist[0].InnerText;
			}

			string strUserFile = "";
			nodelist = m_Controller.GetConfig().GetElementsByTagName("userMetadataFile");
			if (nodelist.Count == 1)
			{
				strUserFile = nodelist[0].InnerText;
			}

			XmlDocument systemXMLDoc = new XmlDocument();
			// With no system file the document stays empty, so only the user-file check can change
			// the default.
			if (strSystemXML.Length > 0)
				systemXMLDoc.Load(strSystemXML);
			nodelist = systemXMLDoc.GetElementsByTagName("COMConnection");
			if (nodelist.Count == 1)
				return "Integrated";
			if (strUserFile.Length > 0)
				return "Unauthenticated";
			nodelist = systemXMLDoc.GetElementsByTagName("Login");
			if (nodelist.Count == 1)
				return "Unauthenticated";
			return "Authenticated";
		}

		/// <summary>
		/// Takes the domain from the first AuthenticationDomain and the user ID and password from
		/// its first Logins/Login. Absent attributes leave those LoginDef fields unset, and a file
		/// without any AuthenticationDomain returns an empty LoginDef.
		/// </summary>
		private LoginDef ExtractLoginDef(string strUserFile)
		{
			LoginDef loginDef = new LoginDefClass();
			
			XmlNode ndAuthenDomain, ndLogin;
			XmlDocument docMetadataRep = new XmlDocument();
			docMetadataRep.Load(strUserFile);
			XmlNodeList ndlstAuthenDomains = docMetadataRep.GetElementsByTagName("AuthenticationDomain");
			if (ndlstAuthenDomains.Count > 0)
			{
				ndAuthenDomain = ndlstAuthenDomains[0];
				XmlAttribute attrDomainName = ndAuthenDomain.Attributes["Name"];
				if (attrDomainName != null)
					loginDef.DomainName = attrDomainName.Value;
			
				ndLogin = ndAuthenDomain.SelectSingleNode("Logins/Login");

				XmlAttribute attrUserId = ndLogin.Attributes["UserID"];
				if (attrUserId != null)
					loginDef.LoginName = attrUserId.Value;

				XmlAttribute attrPassword = ndLogin.Attributes["Password"];
				if (attrPassword != null)
					loginDef.Password = attrPassword.Value;
			}
			return loginDef;
		}
		/// <summary>
		/// Fills a ServerDef from the first ServerComponent, preferring a TCPIPConnection over a
		/// COMConnection; strRepositoryName receives the connection's Repository property when one
		/// exists, and stays null otherwise.
		/// </summary>
		private ServerDef ExtractServerDef(string strSystemFile,out string strRepositoryName)
		{
			ServerDef serverDef = new ServerDefClass();
			
			XmlNode ndServerComponent,ndTCPIPConnection,ndProperty,ndAuthenDomain,ndCOMConnection;
			XmlDocument docMetadataRep = new XmlDocument();
			docMetadataRep.Load(strSystemFile);
			XmlNodeList ndlstServerComponents = docMetadataRep.GetElementsByTagName("ServerComponent");
			// Null tells GetOMR there is no repository name to look up.
			strRepositoryName = null;
			if (ndlstServerComponents.Count > 0)
			{
				ndServerComponent = ndlstServerComponents[0];
				serverDef.Name = ndServerComponent.Attributes["Name"].Value;
				serverDef.ClassIdentifier = ndServerComponent.Attributes["ClassIdentifier"].Value;
				
				ndTCPIPConnection = ndServerComponent.SelectSingleNode("SourceConnections/TCPIPConnection");
				if (ndTCPIPConnection != null)
				{
					serverDef.Protocol = Protocols.ProtocolBridge;
					XmlAttribute attrPort = ndTCPIPConnection.Attributes["Port"];
					// Port takes precedence; Service is read only when Port is absent, so at most
					// one of the two is set.
					if (attrPort != null)
						serverDef.Port= Convert.ToInt32(attrPort.Value);
					else
					{
						attrPort = ndTCPIPConnection.Attributes["Service"];
						if (attrPort != null)
							serverDef.ServiceName = attrPort.Value;
					}
					serverDef.MachineDNSName = ndTCPIPConnection.Attributes["HostName"].Value;
					ndProperty = ndTCPIPConnection.SelectSingleNode("Properties/Property[@PropertyName='RequiredEncryptionLevel']");
					if (ndProperty != null)
					{
						string strEncrypt = ndProperty.Attributes["DefaultValue"].Value;
						// "none" ends the encryption settings; algorithms are read only for other
						// values, including unrecognized ones, which keep the ServerDef's default
						// level.
						if (strEncrypt == "none")
							serverDef.BridgeEncryptionLevel = EncryptionLevels.ELNoEncryption;
						else
						{
							if (strEncrypt == "everything")
								serverDef.BridgeEncryptionLevel = EncryptionLevels.ELEverything;
							else if (strEncrypt == "credentials")
								serverDef.BridgeEncryptionLevel = EncryptionLevels.ELCredentialsOnly;
							
							ndProperty = ndTCPIPConnection.SelectSingleNode("Properties/Property[@PropertyName='ServerEncryptionAlgorithms']");
							if (ndProperty != null)
							{
								XmlAttribute attrAlgorithms = ndProperty.Attributes["DefaultValue"];
								if (attrAlgorithms != null)
									serverDef.BridgeEncryptionAlgorithm = attrAlgorithms.Value;
							}
						}
					}
					ndProperty = ndTCPIPConnection.SelectSingleNode("Properties/Property[@PropertyName='Repository']");
					if (ndProperty != null)
					{
						XmlAttribute attrRepository = ndProperty.Attributes["DefaultValue"];
						if (attrRepository != null)
							strRepositoryName = attrRepository.Value;
					}
					ndAuthenDomain = ndTCPIPConnection.SelectSingleNode("Domain/AuthenticationDomain");
					if (ndAuthenDomain != null)
					{
						XmlAttribute attrDomainName = ndAuthenDomain.Attributes["Name"];
						if (attrDomainName != null)
							serverDef.DomainName = attrDomainName.Value;
					}
				}
				else
				{
					// Used only when no TCP/IP connection exists; sets the host and the repository
					// name but no port, service or domain.
					ndCOMConnection = ndServerComponent.SelectSingleNode("SourceConnections/COMConnection");
					if (ndCOMConnection != null)
					{
						serverDef.Protocol = Protocols.ProtocolBridge;
						XmlAttribute attrHostname = ndCOMConnection.Attributes["HostName"];
						if (attrHostname != null)
							serverDef.MachineDNSName = attrHostname.Value;
						ndProperty = ndCOMConnection.SelectSingleNode("Properties/Property[@PropertyName='Repository']");
						if (ndProperty != null)
						{
							XmlAttribute attrRepository = ndProperty.Attributes["DefaultValue"];
							if (attrRepository != null)
								strRepositoryName = attrRepository.Value;
						}
					}
				}
			}
			return serverDef;
		}
		/// <summary>
		/// Lists all repositories and returns the Id whose Name matches exactly. A failed call,
		/// unparsable XML or no match all yield an empty string, which GetOMR keeps as the
		/// repository ID.
		/// </summary>
		private string RepositoryStringToID(IOMI pIOMI,string strRepositoryName)
		{
			string strRepositoryId = "";
			try
			{
				string strOutputText;
				pIOMI.GetRepositories(out strOutputText,0,"");

				XmlDocument docRepositories = new XmlDocument();
				docRepositories.LoadXml(strOutputText);
				XmlNode ndRepository = docRepositories.SelectSingleNode("Repositories/Repository[@Name='" + strRepositoryName + "']");
				if (ndRepository != null)
				{
					XmlAttribute attrRepositoryId = ndRepository.Attributes["Id"];
					if (attrRepositoryId != null)
						strRepositoryId = attrRepositoryId.Value;
				}
			}
			catch (Exception)
			{}
			return strRepositoryId;
		}

		/// <summary>
		/// Builds a new object factory on every call, so no connection state carries over between
		/// requests.
		/// </summary>
		private IOMI GetOMR(NameValueCollection nvc,out string reposid) 
		{
			ObjectFactoryMulti ofm = new ObjectFactoryMultiClass();

			return GetOMR(nvc,ofm,out reposid);
		}

		/// <summary>
		/// reposid comes from the factory's SearchBase after SetMetadataFile, or from a name lookup
		/// on the user-name path. A UserName in the request selects explicit credentials; otherwise
		/// the factory's own connection is used, with the login taken from the user file or the
		/// factory.
		/// </summary>
		private IOMI GetOMR(NameValueCollection nvc,ObjectFactoryMulti obObjectFactory , out string reposid) 
		{
			IOMI obOMR = null;

			reposid="";
			string strSystem = string.Empty;
			string strUserFile = string.Empty;

			// read the connection files that the configuration names; with neither, the default connection is used
			XmlNodeList nodelist = null;
			nodelist = m_Controller.GetConfig().GetElementsByTagName("systemMetadataFile");
			if (nodelist.Count == 1)
			{
				strSystem = nodelist[0].InnerText;
			}

			nodelist = m_Controller.GetConfig().GetElementsByTagName("userMetadataFile");
			if (nodelist.Count == 1)
			{
				strUserFile = nodelist[0].InnerText;
			}
			string strUserName = nvc["UserName"];

			try
			{
				// When neither file is configured SetMetadataFile is skipped and reposid stays
				// empty, leaving the factory's default connection in effect.
				if (strSystem.Length > 0 || strUserFile.Length > 0)
				{
				// SetMetadataFile overrides the default server connection for this provider.
					HttpContext.Current.Trace.Write("SetMetadataFile(" + strSystem + "," + strUserFile + ")");
					obObjectFactory.SetMetadataFile(strSystem, strUserFile,false);
					reposid = obObjectFactory.SearchBase;
				}
			}
			catch (Exception exp)
			{
				// This specific COM error is tolerated when a user name was supplied;
				// the connection is then made with that user name below.
				if (exp is  COMException)
				{
					COMException comExp = (System.Runtime.InteropServices.COMException)exp;
					// Any other COM error, or this one when no user name was sent, is reported as
					// a configuration fault.
					if (comExp.ErrorCode != unchecked((int)0x8004210A) || strUserName == null)
					{
						m_Controller.ThrowSoapFault(true, ResMgr.GetString("Ex_RunItconfig"), "", exp);
					}
				}
				else
				{
					m_Controller.ThrowSoapFault(true, ResMgr.GetString("Ex_RunItconfig"), "", exp);
				}
			}

			// A UserName in the request always takes this branch, even when a user metadata file
			// is configured.
			if (strUserName != null)
			{
				HttpContext.Current.Trace.Write("CreateOMRConnection(" + strUserName + ",password)");

				string strRepositoryName = null;
				ServerDef sd;
				// A configured system file supplies the server definition and repository name;
				// otherwise the factory's default server is used and no repository name is known.
				if (strSystem.Length > 0)
				{	
					 sd = ExtractServerDef(strSystem,out strRepositoryName);
				}
				else
				{
					sd = obObjectFactory.GetOMRServerDef();
				}
				obOMR = (IOMI)obObjectFactory.CreateOMRConnection(sd, strUserName, nvc["Password"]);
				// The name lookup runs only when SearchBase gave no ID; example: SearchBase empty,
				// system file names "Foundation", so the ID of the repository named "Foundation"
				// is used.
				if (reposid.Length == 0 && strRepositoryName != null)
					reposid = RepositoryStringToID(obOMR,strRepositoryName);
				// Kept for Execute, which runs the program under these same request credentials;
				// Domain may be null when the request omits it.
				m_OMRLoginDef = new LoginDefClass();
				m_OMRLoginDef.DomainName = nvc["Domain"];
				m_OMRLoginDef.LoginName = strUserName;
				m_OMRLoginDef.Password = nvc["Password"];
			}
			else
			{
				obOMR = (IOMI)obObjectFactory.OMRInterface;
				if (strUserFile.Length > 0)
				{
					m_OMRLoginDef = ExtractLoginDef(strUserFile);
				}
				else
				{
					m_OMRLoginDef = obObjectFactory.GetOMRLoginDef();
				}
			}
			return obOMR;
		}

		/// <summary>
		/// Appends one DISCOVER_DATASOURCES row describing a stored process as a data source; the
		/// document's first child must already be the root element, which DiscoverDatasources
		/// creates.
		/// </summary>
		private void AddRow(XmlDataDocument dataDoc,string name,string desc,string authenticationMode)
		{
			XmlElement row = dataDoc.CreateElement("row", "urn:schemas-microsoft-com:xml-analysis:rowset");
			XmlElement e = dataDoc.CreateElement("DataSourceName", "urn:schemas-microsoft-com:xml-analysis:rowset");
			e.InnerText = name;
			row.AppendChild(e);
			e = dataDoc.CreateElement("DataSourceDescription", "urn:schemas-microsoft-com:xml-analysis:rowset");
			e.InnerText = desc;
			row.AppendChild(e);
			e = dataDoc.CreateElement("URL", "urn:schemas-microsoft-com:xml-analysis:rowset");
			e.InnerText = m_Controller.GetServerURL();
			row.AppendChild(e);
			e = dataDoc.CreateElement("ProviderName", "urn:schemas-microsoft-com:xml-analysis:rowset");			
			e.InnerText = "SAS XML for Analysis StoredProcess Provider";
			row.AppendChild(e);
			e = dataDoc.CreateElement("DataSourceInfo", "urn:schemas-microsoft-com:xml-analysis:rowset");
			e.InnerText = "Provider=sassps";
			row.AppendChild(e);
		
			e = dataDoc.CreateElement("AuthenticationMode", "urn:schemas-microsoft-com:xml-analysis:rowset");
			e.InnerText = authenticationMode;
			row.AppendChild(e);
			e = dataDoc.CreateElement("ProviderType", "urn:schemas-microsoft-com:xml-analysis:rowset");
			e.InnerXml = "<TDP xmlns=\"urn:schemas-microsoft-com:xml-analysis:rowset\"/>";		
			row.AppendChild(e);
			dataDoc.ChildNodes[0].AppendChild(row);
		}
		
		public override void BeginSession(IController controller)
		{
			m_Controller = controller;
		}
		public override void EndSession() 
		{}

		/// <summary>
		/// Keys are upper-cased names so Execute can match request names regardless of case. Only
		/// streams under the first ClassifierSources element are read, and two names that differ
		/// only in case make Hashtable.Add throw.
		/// </summary>
		private Hashtable GetExpectedStreams(XmlElement elementClassifierMap)
		{
			Hashtable expectedStreamList = new Hashtable(4);
			XmlNodeList nodelist;
			XmlAttribute attrStreamType;
			ExpectedStream es;

			nodelist = elementClassifierMap.GetElementsByTagName("ClassifierSources");
			if (nodelist.Count > 0)
			{
				nodelist = ((XmlElement)nodelist[0]).GetElementsByTagName("Stream");
				XmlNode ndProperty;
				foreach (XmlNode xmlElement in nodelist)
				{
					es = new ExpectedStream();
					es.m_strName = xmlElement.Attributes["Name"].Value;
					es.m_strDescription = "";
					attrStreamType = xmlElement.Attributes["Desc"];
					if (attrStreamType != null)
						es.m_strDescription = attrStreamType.Value;

					ndProperty = xmlElement.SelectSingleNode("Properties/Property[@PropertyName='MultiPass']");
					if (ndProperty != null)
					{
						attrStreamType = ndProperty.Attributes["DefaultValue"];
						// Only a DefaultValue of exactly "1" marks a multi-pass stream; any other
						// value or a missing one leaves it single-pass.
						if (attrStreamType != null && attrStreamType.Value == "1")
							es.m_boolMultiPass = true;
					}
					expectedStreamList.Add(es.m_strName.ToUpper(),es);
				}
			}
			return expectedStreamList;
		}

		/// <summary>
		/// Walks every SetProperties property under the primary property group and returns them
		/// keyed by upper-cased PropertyName. Missing DefaultValue or Desc attributes keep the
		/// empty defaults from ExpectedParameter.
		/// </summary>
		private Hashtable GetExpectedParameters(XmlElement elementClassifierMap)
		{
			Hashtable expectedArguments = new Hashtable(8);
			XmlNodeList nodelist;
			
			string strLoop = "Properties/Property/PrimaryPropertyGroup/*/PropertySets/PropertySet/SetProperties/Property";

			nodelist = elementClassifierMap.SelectNodes(strLoop);
			ExpectedParameter expectedArg;
			XmlAttribute attrPropType;
			
			foreach (XmlNode xmlElement in nodelist)
			{
				expectedArg = new ExpectedParameter();
				attrPropType = xmlElement.Attributes["PropertyName"];
				if (attrPropType != null)
					expectedArg.m_strName = attrPropType.Value;
				attrPropType = xmlElement.Attributes["DefaultValue"];
				if (attrPropType != null)
					expectedArg.m_strDefault = attrPropType.Value;
				attrPropType = xmlElement.Attributes["Desc"];
				if (attrPropType != null)
					expectedArg.m_strDescription = attrPropType.Value;
				// A single nested Modifiable property overrides the IsUpdateable attribute;
				// example: Modifiable DefaultValue "0" with IsUpdateable "1" still gives a
				// non-modifiable parameter.
				XmlNodeList nlModifiable = xmlElement.SelectNodes("Properties/Property[@Name='Modifiable']");
				if (nlModifiable.Count == 1)
					attrPropType = nlModifiable[0].Attributes["DefaultValue"];
				else
					attrPropType = xmlElement.Attributes["IsUpdateable"];
				if (attrPropType != null && attrPropType.Value == "0")
					expectedArg.m_boolModifiable = false;
				
				// The type name comes from the associated PropertyType, which the template
				// requests through OwningType.
				expectedArg.m_strType = xmlElement.SelectSingleNode("OwningType/PropertyType").Attributes["Name"].Value;
	
				expectedArg.m_boolRequired = false;
				attrPropType = xmlElement.Attributes["IsRequired"];
				// Only "1" makes a parameter required; anything else, or no attribute, leaves it
				// optional.
				if (attrPropType != null && attrPropType.Value == "1")
					expectedArg.m_boolRequired = true;
				expectedArguments.Add(expectedArg.m_strName.ToUpper(),expectedArg);
			}
			return expectedArguments;
		}

		/// <summary>
		/// Builds one STOREDPROCESS_PARAMETERS row for a stored process, holding its full path, a
		/// Parameters element and a Streams element. Items appear in Hashtable enumeration order,
		/// not in metadata order.
		/// </summary>
		private void AddParameterRow(ref XmlDataDocument dataDoc,XmlNode nodeClassifierMap)
		{
			XmlElement row = dataDoc.CreateElement("row", "urn:schemas-sas-com:xml-analysis:rowset");
			XmlElement e,e1,e2,e3,e4;
			XmlElement eClassifierMap = (XmlElement)nodeClassifierMap;
			string s;
			string strFullName = GetFullName(nodeClassifierMap);
			e = dataDoc.CreateElement("StoredProcessName", "urn:schemas-sas-com:xml-analysis:rowset");
			e.InnerText = strFullName;
			row.AppendChild(e);
			e3 = dataDoc.CreateElement("Parameters", "urn:schemas-sas-com:xml-analysis:rowset");
			row.AppendChild(e3);

			Hashtable expectedArguments= GetExpectedParameters(eClassifierMap);

			foreach (ExpectedParameter ep in expectedArguments.Values)
			{
				string strRequired;
				strRequired = "false";
				if (ep.m_boolRequired)
				{
					strRequired = "true";
				}
				// SecurityElement.Escape replaces &, <, >, quotes and apostrophes, so metadata
				// values stay text once the string is assigned to InnerXml below.
				s = "<Name xmlns=\"urn:schemas-sas-com:xml-analysis:rowset\">" + SecurityElement.Escape(ep.m_strName) + "</Name>" + "<Description xmlns=\"urn:schemas-sas-com:xml-analysis:rowset\">" + SecurityElement.Escape(ep.m_strDescription) + "</Description>"
						+ "<Type xmlns=\"urn:schemas-sas-com:xml-analysis:rowset\">" + SecurityElement.Escape(ep.m_strType) + "</Type><Required xmlns=\"urn:schemas-sas-com:xml-analysis:rowset\">" + strRequired + "</Required>" 
						+ "<Default xmlns=\"urn:schemas-sas-com:xml-analysis:rowset\">" + SecurityElement.Escape(ep.m_strDefault) + "</Default>";

				e1 = dataDoc.CreateElement("Parameter", "urn:schemas-sas-com:xml-analysis:rowset");
				e1.InnerXml = s;
				e3.AppendChild(e1);
			}
			e4 = dataDoc.CreateElement("Streams", "urn:schemas-sas-com:xml-analysis:rowset");
			row.AppendChild(e4);

			Hashtable expectedStreamList = GetExpectedStreams(eClassifierMap);
			
			foreach (ExpectedStream es in expectedStreamList.Values)
			{
				s = "<Name xmlns=\"urn:schemas-sas-com:xml-analysis:rowset\">" + SecurityElement.Escape(es.m_strName) + "</Name>" + "<Description xmlns=\"urn:schemas-sas-com:xml-analysis:rowset\">" + SecurityElement.Escape(es.m_strDescription) + "</Description>" ;

				e2 = dataDoc.CreateElement("Stream", "urn:schemas-sas-com:xml-analysis:rowset");
				e2.InnerXml = s;
				e4.AppendChild(e2);
			}

			dataDoc.ChildNodes[0].AppendChild(row);
		}

		/// <summary>
		/// Replaces the caller's document with a new one shaped by the schema file under the
		/// application's Data folder; any failure is traced and handed to ThrowSoapFault.
		/// </summary>
		public void DiscoverStoredProcessParameters(NameValueCollection nvc,ref XmlDataDocument dataDoc)
		{
			DataSet ds = new DataSet();
			ds.ReadXmlSchema(HttpContext.Current.Server.MapPath("Data\\STOREDPROCESS_PARAMETERS.xsd"));
			dataDoc = new XmlDataDocument(ds);
			XmlElement root = dataDoc.CreateElement("root");
			dataDoc.AppendChild(root);

			try
			{
				string reposid="";
				IOMI obOMR = GetOMR(nvc,out reposid);

				// All StoredProcesses regardless of depth are collapsed to a simple list
				// Note: only StoredProcesses with the keyword "XMLA Web Service" are returned
				string strXMLselect = "<XMLSelect search=\"*[@TransformRole = 'StoredProcess'][Keywords/Keyword[@Name='XMLA Web Service']]\" /> " + Provider.strOMRTemplate;

				string strResultXML;
				obOMR.GetMetadataObjects(reposid, "ClassifierMap",out strResultXML,"SAS",10628, strXMLselect);
				DoneWithOMR(obOMR);

				XmlDocument xmlDocMetadataObjects = new XmlDocument();
				xmlDocMetadataObjects.LoadXml(strResultXML);
				XmlNodeList nodelist = xmlDocMetadataObjects.GetElementsByTagName("ClassifierMap");

				foreach (XmlNode classifierMap in nodelist)
				{
					AddParameterRow(ref dataDoc,classifierMap);
				}

			}
			catch (Exception e)
			{
				HttpContext.Current.Trace.Write("Exception", "DiscoverStoredProcessParameters", e);
				m_Controller.ThrowSoapFault(true,"","",e);
			}
		}
		/// <summary>
		/// Builds the path recursively from folder names; example: map "stp" in folder "b", whose
		/// parent is "a", gives "/a/b/stp". The union query covers both steps, because a map links
		/// to its folder through Trees and a folder to its parent through ParentTree.
		/// </summary>
		private string GetFullName(XmlNode node)
		{			
			XmlNode attrName = node.Attributes.GetNamedItem("Name");
			string strFullName;
			
			string strParentQuery = "Trees/Tree | ParentTree/Tree";
			XmlNode ndParent = node.SelectSingleNode(strParentQuery);
			if (ndParent != null)
			{
				strFullName = GetFullName(ndParent) + "/" + attrName.Value;
			}
			else
			{
				strFullName = "/" + attrName.Value;					
			}
			return strFullName;
		}

		/// <summary>
		/// Fills the caller's document, using a smaller template that returns only names,
		/// descriptions and folder trees. Exceptions from GetOMR or the metadata call propagate to
		/// the caller.
		/// </summary>
		public void DiscoverDatasources(NameValueCollection nvc,ref XmlDataDocument dataDoc)
		{
			XmlElement root = dataDoc.CreateElement("root");
			dataDoc.AppendChild(root);
			string reposid="";
			IOMI obOMR = GetOMR(nvc,out reposid);
			
			// All StoredProcesses regardless of depth are collapsed to a simple list
			// Note: only StoredProcesses with the keyword "XMLA Web Service" are returned
			string strXMLselect = "<XMLSelect search=\"*[@TransformRole = 'StoredProcess'][Keywords/Keyword[@Name='XMLA Web Service']]\" /> " + "<Templates><ClassifierMap Desc=\"\" Name=\"\"><Trees /></ClassifierMap><Tree Name=\"\"><ParentTree/></Tree></Templates>";

			string strResultXML;
			obOMR.GetMetadataObjects(reposid, "ClassifierMap",out strResultXML,"SAS",10628, strXMLselect);
			DoneWithOMR(obOMR);
			
			XmlDocument xmlDocMetadataObjects = new XmlDocument();
			xmlDocMetadataObjects.LoadXml(strResultXML);
			XmlNodeList nodelist = xmlDocMetadataObjects.GetElementsByTagName("ClassifierMap");

			// Computed once and shared by every row, since it depends only on configuration.
			string strServerType = GetAuthenticationMode();
			string desc;
			string strFullName;
			foreach (XmlNode classifierMap in nodelist)
			{
				XmlNode ndDesc = classifierMap.Attributes.GetNamedItem("Desc");
				if (ndDesc != null)
					desc = ndDesc.Value;
				else
					desc = "";
				strFullName = GetFullName(classifierMap);
				if (strFullName.Length > 0)
					AddRow(dataDoc,strFullName,desc,strServerType);
			}
		}

		/// <summary>
		/// Adds an optional StoredProcessName restriction to the schema of the incoming document's
		/// DataSet, then reloads the existing rows under that schema in a new document. It appends
		/// one row describing the STOREDPROCESS_PARAMETERS rowset and replaces the caller's
		/// reference with the new document.
		/// </summary>
		private void DiscoverSchemaRowsets(ref XmlDataDocument dataDoc)
		{
			// modify current schema to include new row and restrictions; then 
			// reload XmlDataDocument with updated schema
			string strSchema = dataDoc.DataSet.GetXmlSchema();
			XmlDocument schemaDoc = new XmlDocument();
			schemaDoc.LoadXml(strSchema);
			XmlNamespaceManager mgr = new XmlNamespaceManager(new NameTable());
			mgr.AddNamespace("xs", "http://www.w3.org/2001/XMLSchema");
			XmlElement restrictionsElement;
			// Requires the existing schema to define a Restrictions element with a complexType
			// sequence; the new restriction is added last in that sequence.
			restrictionsElement = (XmlElement) schemaDoc.SelectSingleNode("//xs:element[@name='Restrictions']/xs:complexType/xs:sequence",mgr);
			XmlElement restrictionElement=null;
			XmlAttribute attrRestrictionName,attrType,attrMinOccurs;
			restrictionElement = schemaDoc.CreateElement("xs", "element", "http://www.w3.org/2001/XMLSchema");
			attrRestrictionName = schemaDoc.CreateAttribute("name");
			attrRestrictionName.Value = "StoredProcessName";
			restrictionElement.Attributes.Append(attrRestrictionName);
			attrType = schemaDoc.CreateAttribute("type");
			attrType.Value = "xs:string";
			restrictionElement.Attributes.Append(attrType);
			attrMinOccurs = schemaDoc.CreateAttribute("minOccurs");
			attrMinOccurs.Value = "0";
			restrictionElement.Attributes.Append(attrMinOccurs);
			restrictionsElement.AppendChild(restrictionElement);

			MemoryStream mStream = new MemoryStream();
			schemaDoc.Save(mStream);
			// Rewinds after saving, so ReadXmlSchema reads from the start rather than from the end
			// of the stream.
			mStream.Seek(0,System.IO.SeekOrigin.Begin);

			XmlDataDocument newDataDoc = new XmlDataDocument();
			// The schema must be loaded before LoadXml so the existing rows map into DataSet
			// tables that include the new column.
			newDataDoc.DataSet.ReadXmlSchema(mStream);
			newDataDoc.LoadXml(dataDoc.OuterXml);
			
			XmlElement row = newDataDoc.CreateElement("row", "urn:schemas-microsoft-com:xml-analysis:rowset");
			XmlElement e;
			
			e = newDataDoc.CreateElement("SchemaName", "urn:schemas-microsoft-com:xml-analysis:rowset");
			e.InnerText = "STOREDPROCESS_PARAMETERS";
			row.AppendChild(e);
			e = newDataDoc.CreateElement("SchemaGuid", "urn:schemas-microsoft-com:xml-analysis:rowset");
			
			e.InnerText = "{F43A2DE6-1E14-48ee-8CAE-8AAB564BBC56}";
			row.AppendChild(e);

			e = newDataDoc.CreateElement("Restrictions", "urn:schemas-microsoft-com:xml-analysis:rowset");
			XmlElement restriction = newDataDoc.CreateElement("StoredProcessName", "urn:schemas-microsoft-com:xml-analysis:rowset");
			attrType = newDataDoc.CreateAttribute("type");
			attrType.Value = "string";
			restriction.Attributes.Append(attrType);
			e.AppendChild(restriction);
			row.AppendChild(e);
			
			e = newDataDoc.CreateElement("Description", "urn:schemas-microsoft-com:xml-analysis:rowset");
			e.InnerText = ResMgr.GetString("Info_SchemaRowsets");
			row.AppendChild(e);
			newDataDoc.ChildNodes[0].AppendChild(row);
			dataDoc = newDataDoc;
		}
		public override void Discover(String requestType, XmlElement restrictions, NameValueCollection properties, ref XmlDataDocument dataDoc) 
		{
			// Request types not listed here return without changing dataDoc.
			switch(requestType)
			{
				case "DISCOVER_DATASOURCES":
					DiscoverDatasources(properties,ref dataDoc);
					break;
				case "DISCOVER_SCHEMA_ROWSETS":
					DiscoverSchemaRowsets(ref dataDoc);
					break;	
				case "STOREDPROCESS_PARAMETERS":
					DiscoverStoredProcessParameters(properties,ref dataDoc);
					break;

			}
		}

		/// <summary>
		/// Writes one stream's content on a worker thread and then closes the writer. Any exception
		/// is stored in m_Exception so Execute can report it after Join, since an exception thrown
		/// inside the thread would not reach Execute.
		/// </summary>
		private class WriteStreamInThread
		{
			private string m_xmlToWrite;
			private CacheWriter m_cacheWriter = null;
			public Exception m_Exception = null;
			public WriteStreamInThread(CacheWriter cw,string xmlToWrite)
			{
				m_cacheWriter = cw;
				m_xmlToWrite = xmlToWrite;
			}
			public void Write()
			{
				try
				{
					m_cacheWriter.Write(m_xmlToWrite);
					m_cacheWriter.Close();
				}
				catch (Exception e)
				{
					m_Exception = e;
				}
			}
		}
		/// <summary>
		/// Collects the program's output chunks until Read returns null. The builder is created at
		/// the start of Read, so after an exception it holds only partial text, and Execute checks
		/// m_Exception before using it.
		/// </summary>
		private class ReadStreamInThread
		{
			private CacheReader m_cacheReader = null;
			public StringBuilder m_stringData = null;
			public Exception m_Exception = null;
			public ReadStreamInThread(CacheReader cr)
			{
				m_cacheReader = cr;
			}
			public void Read()
			{
				try
				{
					m_stringData = new StringBuilder();
					string strData;
					while ((strData = m_cacheReader.Read()) != null)
						m_stringData.Append(strData);
				}
				catch (Exception e)
				{
					m_Exception = e;
				}
			}
		}

		/// <summary>
		/// The resource string is a format whose {0} receives the parameter, stream or path name.
		/// </summary>
		private void ThrowClientFault(string strResource, string strName)
		{
			m_Controller.ThrowSoapFault(false, String.Format(ResMgr.GetString(strResource), strName), "", null);
		}

		// command: <StoredProcess name="/Folder/Name"> holding <Parameter name="P">value</Parameter>
		// and <Stream name="S">xml</Stream> elements
		public override XmlElement Execute(XmlElement command, NameValueCollection properties)
		{
			// The name attribute is a folder path such as "/Folder/Name", which MakeXMLSelect
			// turns into a metadata search.
			string strPath = command.GetAttribute("name");
			string reposid="";
			IOMI obOMR = GetOMR(properties,out reposid);
			string strXMLselect = "<XMLSelect search=\"" + MakeXMLSelect(strPath) + "\" /> " + Provider.strOMRTemplate;
			string strResultXML;
			obOMR.GetMetadataObjects(reposid, "ClassifierMap",out strResultXML,"SAS",10628, strXMLselect);
			DoneWithOMR(obOMR);

			XmlDocument xmlDocMetadataObjects = new XmlDocument();
			xmlDocMetadataObjects.LoadXml(strResultXML);
			// Only the first matching stored process is used; with no match the indexer returns
			// null.
			XmlElement elementClassifierMap = (XmlElement)xmlDocMetadataObjects.GetElementsByTagName("ClassifierMap")[0];
			if (elementClassifierMap == null)
				ThrowClientFault("Ex_StoredProcessNotFound", strPath);

			Hashtable expectedArguments = GetExpectedParameters(elementClassifierMap);
			Hashtable expectedStreamList = GetExpectedStreams(elementClassifierMap);
			NameValueCollection parameters = new NameValueCollection();
			Hashtable streams = new Hashtable();
			// Whitespace and other non-element children are skipped, and elements other than
			// Parameter and Stream are ignored. Names match case-insensitively, and a repeated
			// Parameter keeps its last value.
			foreach (XmlNode node in command.ChildNodes)
			{
				if (!(node is XmlElement))
					continue;
				string strName = ((XmlElement)node).GetAttribute("name");
				if (node.LocalName == "Parameter")
				{
					ExpectedParameter ep = (ExpectedParameter)expectedArguments[strName.ToUpper()];
					if (ep == null)
						ThrowClientFault("Ex_ParameterUnknown", strName);
					if (!ep.m_boolModifiable)
						ThrowClientFault("Ex_ParameterNotModifiable", strName);
					ep.m_boolUsed = true;
					// Stored under the metadata's spelling, not the request's; example: request
					// "region" matched to metadata "Region" is set as "Region".
					parameters[ep.m_strName] = node.InnerText;
				}
				else if (node.LocalName == "Stream")
				{
					ExpectedStream es = (ExpectedStream)expectedStreamList[strName.ToUpper()];
					if (es == null)
						ThrowClientFault("Ex_StreamUnknown", strName);
					es.m_boolUsed = true;
					streams[es.m_strName] = node.InnerXml;
				}
			}
			// Unused required parameters are reported; unused optional ones get their metadata
			// default, which is "" when none is declared.
			foreach (ExpectedParameter ep in expectedArguments.Values)
			{
				if (ep.m_boolUsed)
					continue;
				if (ep.m_boolRequired)
					ThrowClientFault("Ex_ParameterRequired", ep.m_strName);
				parameters[ep.m_strName] = ep.m_strDefault;
			}
			// Every declared stream must be supplied, because none are treated as optional.
			foreach (ExpectedStream es in expectedStreamList.Values)
			{
				if (!es.m_boolUsed)
					ThrowClientFault("Ex_StreamRequired", es.m_strName);
			}

			// the program runs on the server that its metadata names, with the login that GetOMR kept
			XmlElement elementFile = (XmlElement)elementClassifierMap.SelectSingleNode("SourceCode/File");
			// The program path is the first directory's DirectoryName, a slash, and the FileName;
			// example: "/progs" and "run.sas" give "/progs/run.sas".
			string strProgram = ((XmlElement)elementFile.SelectSingleNode("Directories/Directory")).GetAttribute("DirectoryName") + "/" + elementFile.GetAttribute("FileName");
			// The server name is taken from the first ComputeLocations entry.
			string strServer = ((XmlElement)elementClassifierMap.SelectSingleNode("ComputeLocations/*")).GetAttribute("Name");
			StoredProcessServer sps = new StoredProcessServer(strServer, m_OMRLoginDef);
			foreach (string strName in parameters)
				sps.SetParameter(strName, parameters[strName]);

			ArrayList writers = new ArrayList();
			ArrayList threads = new ArrayList();
			// Writer threads are started before the program runs. Single-pass streams keep writing
			// while the program reads them, while a multi-pass stream is joined at once and so is
			// fully written first.
			foreach (ExpectedStream es in expectedStreamList.Values)
			{
				WriteStreamInThread writer = new WriteStreamInThread(sps.CreateInputStream(es.m_strName), (string)streams[es.m_strName]);
				Thread thread = new Thread(new ThreadStart(writer.Write));
				thread.Start();
				// a multi-pass stream is cached whole before the program runs
				if (es.m_boolMultiPass)
					thread.Join();
				writers.Add(writer);
				threads.Add(thread);
			}
			// Output is read on its own thread so the program can produce output while input is
			// still being written.
			ReadStreamInThread reader = new ReadStreamInThread(sps.Execute(strProgram));
			Thread readThread = new Thread(new ThreadStart(reader.Read));
			readThread.Start();
			threads.Add(readThread);
			// All threads are joined before any error is checked; writer errors are reported
			// before a reader error.
			foreach (Thread thread in threads)
				thread.Join();
			foreach (WriteStreamInThread writer in writers)
			{
				if (writer.m_Exception != null)
					m_Controller.ThrowSoapFault(true,"","",writer.m_Exception);
			}
			if (reader.m_Exception != null)
				m_Controller.ThrowSoapFault(true,"","",reader.m_Exception);

			XmlDocument docResult = new XmlDocument();
			// The program's output must be one well-formed XML document; its root element becomes
			// the result.
			docResult.LoadXml(reader.m_stringData.ToString());
			return docResult.DocumentElement;
		}

		private string MakeXMLSelect(string storedProcessPath)
		{
			// given "/folder1/folder2/stpname1" return
			// ClassifierMap[@TransformRole='StoredProcess' and @Name='stpname1']/Trees/Tree[@Name='folder2']/ParentTree/Tree[@Name='folder1']
			string xmlselect;

			string []paths;
			int i;
			char [] seps = new char[]{'/'};

			// A leading slash yields an empty first element; example: "/f1/f2/stp" splits into "",
			// "f1", "f2", "stp", and the loop stops before index 0, so the empty entry is never
			// used.
			paths = storedProcessPath.Split(seps);

			// The last segment is the stored process name; the next one back is its folder,
			// reached through Trees.
			xmlselect = "ClassifierMap[@TransformRole='StoredProcess' and @Name='" + paths[paths.GetUpperBound(0)] + "']";
			if (paths.Length > 1)
			{
				xmlselect = xmlselect + "/Trees/Tree[@Name='" + paths[paths.GetUpperBound(0) - 1] + "']";
				// The remaining folders are chained outward through ParentTree; for "/f1/f2/stp"
				// the loop runs once with i = 1, adding folder "f1".
				for (i = paths.GetUpperBound(0) - 2; i > 0; i--)
				{
					xmlselect = xmlselect + "/ParentTree/Tree[@Name='" + paths[i] + "']";
				}
			}
			return xmlselect;
		}
		
	};
}
