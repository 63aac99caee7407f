/*
 * Serves XML for Analysis Discover and Execute SOAP calls and hands the work to provider classes
 * loaded at run time from assemblies under the site's bin folder. GARRETRAAnalysis parses the
 * request's Properties into name/value pairs and resolves a provider through a shared
 * SessionManager. For Discover it shapes results from rowset files under Data, filtered by the
 * Restrictions, and for Execute it passes the command straight to the provider. SessionManager
 * reads the BeginSession, Session and EndSession SOAP headers to create, reuse or end
 * SessionWrapper objects, each of which caches its providers and ends itself when its timer fires
 * while it is not engaged. The session layer reaches the current request, configuration and
 * resources only through IController, whose thread-static reference each GARRETRAAnalysis
 * constructor sets, so a service instance must be built on a thread before GetProvider runs there.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Web;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

/// <summary>
/// Declares the two SOAP operations with their action URIs, literal wrapped encoding and nullable
/// parameters. GARRETRAAnalysis in namespace WS overrides both, and since WS does not import xmla,
/// the name there resolves to this global abstract class.
/// </summary>
[WebServiceBinding(Name = "MsXmlAnalysisSoap", Namespace = "urn:schemas-microsoft-com:xml-analysis")]
public abstract class MsXmlAnalysis : System.Web.Services.WebService
{
    [WebMethod]
    [SoapDocumentMethod("urn:schemas-microsoft-com:xml-analysis:Discover", RequestNamespace = "urn:schemas-microsoft-com:xml-analysis", ResponseNamespace = "urn:schemas-microsoft-com:xml-analysis", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
    [return: XmlElement("return")]
    public abstract XmlElement Discover([XmlElement(IsNullable = true)] string RequestType, [XmlElement(IsNullable = true)] XmlElement Restrictions, [XmlElement(IsNullable = true)] XmlElement Properties);

    [WebMethod]
    [SoapDocumentMethod("urn:schemas-microsoft-com:xml-analysis:Execute", RequestNamespace = "urn:schemas-microsoft-com:xml-analysis", ResponseNamespace = "urn:schemas-microsoft-com:xml-analysis", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
    [return: XmlElement("return")]
    public abstract XmlElement Execute([XmlElement(IsNullable = true)] XmlElement Command, [XmlElement(IsNullable = true)] XmlElement Properties);
}

namespace xmla
{

    /// <summary>
    /// Summary description for MsXmlAnalysis.
    /// </summary>
    public class MsXmlAnalysis : System.Web.Services.WebService
    {
        /// <summary>
        /// InitializeComponent is empty, so this stays null and Dispose only passes through to the
        /// base class.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public MsXmlAnalysis()
        {
            InitializeComponent();
        }

        //Required by the Web Services Designer 
        private void InitializeComponent()
        {
        }

        //Clean up any resources being used.
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}

namespace WS
{
    /// <summary>
    /// Empty header whose presence in a request asks SessionManager.GetProvider to register a new
    /// session and return its identifier in the Session header.
    /// </summary>
    [XmlTypeAttribute(Namespace = "urn:schemas-microsoft-com:xml-analysis"), XmlRootAttribute(Namespace = "urn:schemas-microsoft-com:xml-analysis", IsNullable = false)]
    public class BeginSession : SoapHeader
    {
        public BeginSession() { }
    }

    /// <summary>
    /// In/out header: on input its SessionId names an existing session to reuse, and on output
    /// after a BeginSession it carries the newly issued identifier back to the client.
    /// </summary>
    [XmlTypeAttribute(Namespace = "urn:schemas-microsoft-com:xml-analysis"), XmlRootAttribute(Namespace = "urn:schemas-microsoft-com:xml-analysis", IsNullable = false)]
    public class Session : SoapHeader
    {
        public Session() { }

        [XmlAttribute]
        public int SessionId;
    }

    /// <summary>
    /// Header naming a session to end; GetProvider terminates that session before anything else in
    /// the request, and an identifier not in the list is ignored.
    /// </summary>
    [XmlTypeAttribute(Namespace = "urn:schemas-microsoft-com:xml-analysis"), XmlRootAttribute(Namespace = "urn:schemas-microsoft-com:xml-analysis", IsNullable = false)]
    public class EndSession : SoapHeader
    {
        public EndSession() { }

        [XmlAttribute]
        public int SessionId;
    }

    /// <summary>
    /// Contract a loaded provider must meet: CreateProvider instantiates a type named
    /// &lt;name&gt;Provider.Provider from the matching assembly with its parameterless constructor
    /// and casts it to this class.
    /// </summary>
    public abstract class Provider
    {
        public Provider() { }

        /// <summary>
        /// Called by SessionManager.GetProvider on every resolution, new or cached, with the
        /// controller of the current request.
        /// </summary>
        public abstract void BeginSession(IController controller);
        /// <summary>
        /// Called once per cached provider when its SessionWrapper is terminated by timeout or by
        /// an EndSession header.
        /// </summary>
        public abstract void EndSession();

        /// <summary>
        /// Adds rows for the request type to dataDoc, which Discover has usually pre-filled from a
        /// Data file. It is passed by reference so a provider can supply the document itself when
        /// none was prepared, and for DISCOVER_DATASOURCES several providers may fill the same
        /// document in turn.
        /// </summary>
        public abstract void Discover(
            string requestType,
            XmlElement restrictions,
            NameValueCollection properties,
            ref XmlDataDocument dataDoc);

        /// <summary>
        /// Returns the whole Execute result element, which GARRETRAAnalysis passes back unchanged.
        /// </summary>
        public abstract XmlElement Execute(XmlElement command, NameValueCollection properties);
    };


    /// <summary>
    /// One instance is shared by all GARRETRAAnalysis objects through a static field, so its
    /// session list spans every request in the process.
    /// </summary>
    public class SessionManager
    {
        /// <summary>
        /// Thread-static, so each request thread sees the controller of the service instance last
        /// constructed on that thread; GetProvider, CreateProvider and Accessed all read it.
        /// </summary>
        [ThreadStatic]
        public static IController m_Controller;

        public SessionManager()
        {
        }

        public void SetController(IController controller)
        {
            m_Controller = controller;
        }

        ~SessionManager()
        {
            Trace.Write("SessionManager destructed", "sasxmla");
        }

        /// <summary>
        /// Applies the session headers in a fixed order. First an EndSession header is honoured,
        /// then a missing DataSourceInfo returns null, then the session is found or created.
        /// Finally the provider is fetched, told BeginSession, and the session is marked engaged. A
        /// null return tells Discover that no provider was named, while a provider that cannot be
        /// loaded throws instead.
        /// </summary>
        public Provider GetProvider(string strProvider, BeginSession beginSession, EndSession endSession, ref Session session)
        {
            m_Controller.Ctext.Trace.Write("About to call GetProvider on the SessionManager");
            // Ending before the null checks lets a request that carries only EndSession and no
            // DataSourceInfo still close its session.
            if (endSession != null && m_SessionWrapperList[endSession.SessionId] != null)
                ((SessionWrapper)m_SessionWrapperList[endSession.SessionId]).Terminate();
            if (strProvider == null)
                return null;
            SessionWrapper sessionWrapper;
            string strProviderName = ExtractProviderName(strProvider);
            // A DataSourceInfo without a Provider item is treated the same as no DataSourceInfo.
            if (strProviderName == null)
                return null;

            /// check if the session is to be associated with this instance of GetProvider
            if (session != null)
            {
                /// check if session identifier is in the session list, if invalid then throw an exception
                sessionWrapper = (SessionWrapper)m_SessionWrapperList[session.SessionId];
                // A client-sent identifier that expired or was never issued is an error rather
                // than the start of a new session.
                if (sessionWrapper == null)
                {
                    throw new System.Exception(
                        String.Format(m_Controller.ResMgr.GetString("Ex_SessionDoesNotExist"), session.SessionId));
                }
            }
            else
            {
                // Without a Session header a new wrapper is made each time, but only a
                // BeginSession request stores it in the list; otherwise it serves this call alone
                // and the session reference stays null.
                sessionWrapper = new SessionWrapper(this);
                /// if this is part of a BeginSession, then create and return the session object
                if (beginSession != null)
                {
                    /// Add session identifier to session list
                    m_SessionWrapperList.Add(sessionWrapper.m_SessionId, sessionWrapper);
                    /// Create and return session object
                    session = new Session();
                    // Writing to the ref parameter is what sends the new identifier back, since
                    // Discover and Execute pass their InOut m_Session header field here.
                    session.SessionId = sessionWrapper.m_SessionId;
                }
            }

            Provider provider = sessionWrapper.GetProvider(strProviderName);
            if (provider == null)
                throw new System.Exception(
                    String.Format(m_Controller.ResMgr.GetString("Ex_ProviderNotLoaded"), strProviderName));
            // Runs for cached providers too, so a provider kept in a session receives BeginSession
            // once per request.
            provider.BeginSession(m_Controller);

            // Does nothing for a session-less request, whose session reference is still null.
            EngageSession(session);
            return provider;
        }

        /// <summary>
        /// ExtractProviderName will take the string in strProvider which can be a DataSourceInfo (in the form name=value;name=value;..)
        /// The items are scanned for the Provider keyword and its value is returned in upper case.
        /// If there is no Provider keyword null is returned.
        /// </summary>
        public string ExtractProviderName(string strProvider)
        {
            // Example: " Provider=Foo; Data Source=x " is trimmed and split on ';' into
            // "Provider=Foo" and " Data Source=x". The first item's name lowercases to "provider",
            // so "FOO" is returned and later items are not examined. The keyword match ignores
            // case, and the split happens at the first '=' only, so an '=' inside the value is
            // kept.
            string strDSItemString = strProvider.Trim();
            string[] strDSItems, strDSNameValuePair;
            char[] chSplitDS = new char[1];
            chSplitDS[0] = ';';
            strDSItems = strDSItemString.Split(chSplitDS);
            foreach (string strDSItem_ in strDSItems)
            {
                string strDSItem = strDSItem_.Trim();
                // The same one-element array is reused as the separator, now switched to '=' for
                // the name/value split.
                chSplitDS[0] = '=';
                strDSNameValuePair = strDSItem.Split(chSplitDS, 2);
                strDSNameValuePair[0] = strDSNameValuePair[0].ToLower();
                if (strDSNameValuePair[0].CompareTo("provider") == 0)
                {
                    return strDSNameValuePair[1].ToUpper();
                }
            }

            return null;
        }

        /// <summary>
        /// Marks a listed session busy so its timer callback will not terminate it while a request
        /// is using it; a null session is ignored.
        /// </summary>
        public void EngageSession(Session session)
        {
            if (session != null)
            {
                ((SessionWrapper)m_SessionWrapperList[session.SessionId]).m_Engaged = true;
            }
        }

        /// <summary>
        /// Clears the busy flag and restarts the idle countdown through Accessed, so the timeout is
        /// measured from the end of the last request.
        /// </summary>
        public void DisengageSession(Session session)
        {
            if (session != null)
            {
                SessionWrapper sessionWrapper = (SessionWrapper)m_SessionWrapperList[session.SessionId];
                sessionWrapper.m_Engaged = false;
                sessionWrapper.Accessed();
            }
        }

        /// <summary>
        /// One session: its identifier, the providers loaded for it keyed by upper-case provider
        /// name, and a one-shot idle timer. It stays reachable for later requests only while it is
        /// in the manager's list.
        /// </summary>
        public class SessionWrapper : IComparable
        {

            /// <summary>
            /// Timer callback on a thread-pool thread. A session that is engaged when the timer
            /// fires is left alone, and the timer is not rearmed until the next Accessed call.
            /// </summary>
            private static void TimerNotify(object o)
            {
                SessionWrapper thisWrapper = (SessionWrapper)o;
                if (!thisWrapper.m_Engaged)
                {
                    thisWrapper.Terminate();
                }
            }

            /// <summary>
            /// Ends each cached provider's session, stops the timer and removes the entry from the
            /// manager's list. After this, a Session header with this identifier makes GetProvider
            /// throw.
            /// </summary>
            public void Terminate()
            {
                foreach (Provider provider in m_Providers.Values)
                    provider.EndSession();
                m_Timer.Dispose();
                m_SessionManager.m_SessionWrapperList.Remove(m_SessionId);
            }

            /// <summary>
            /// Rearms the timer as one-shot. The delay is 600 seconds unless the configuration
            /// holds exactly one sessionTimeout element, whose text is read as seconds; for example
            /// 30 gives Change(30000, Infinite). With zero or several such elements the default is
            /// kept.
            /// </summary>
            public void Accessed()
            {
                if (m_Timer != null)
                {
                    int timeOut = 600;
                    XmlNodeList timeoutNodes = SessionManager.m_Controller.GetConfig().GetElementsByTagName("sessionTimeout");
                    if (timeoutNodes.Count == 1)
                        timeOut = Convert.ToInt32(timeoutNodes[0].InnerText);
                    m_Timer.Change(timeOut * 1000, System.Threading.Timeout.Infinite);
                }
            }

            #region IComparable Members

            /// <summary>
            /// Orders wrappers by identifier; for example, ids 3 and 5 compare as -2.
            /// </summary>
            public int CompareTo(object obj)
            {
                return m_SessionId - (((SessionWrapper)obj).m_SessionId);
            }

            /// <summary>
            /// Maps provider name FOO to bin/FOOProvider.dll and the type FOOProvider.Provider,
            /// then loads the assembly and creates an instance. It returns null when the resolved
            /// path falls outside the bin folder and when loading or creation fails, and
            /// GetProvider then throws Ex_ProviderNotLoaded. Path mapping errors are traced and
            /// rethrown.
            /// </summary>
            private Provider CreateProvider(string strProvider)
            {
                string strProviderName = strProvider + "Provider";
                string strProviderLibrary = "bin/" + strProviderName + ".dll";
                SessionManager.m_Controller.Ctext.Trace.Write("Mapping: " + strProviderLibrary);
                string s;
                string binDir;
                try
                {
                    s = Path.GetFullPath(SessionManager.m_Controller.Ctext.Server.MapPath(strProviderLibrary));
                    binDir = Path.GetFullPath(SessionManager.m_Controller.Ctext.Server.MapPath("bin"));
                }
                catch (Exception ex1)
                {
                    SessionManager.m_Controller.Ctext.Trace.Write("CalriVel", "ServerMapPath of " + strProviderLibrary, ex1);
                    throw;
                }
                // Appending the separator makes the prefix test match only paths inside bin
                // itself, so a sibling folder whose name merely begins with bin does not pass; the
                // comparison ignores case.
                if (!binDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    binDir += Path.DirectorySeparatorChar;
                if (!s.StartsWith(binDir, StringComparison.OrdinalIgnoreCase))
                {
                    SessionManager.m_Controller.Ctext.Trace.Write("CalriVel", "LoadFrom " + s + " failed: not in " + binDir);
                    return null;
                }
                object objCalriVel;
                try
                {
                    Assembly SPSAssembly = Assembly.LoadFrom(s);
                    // A missing type or a failing constructor ends in the catch below and yields
                    // null, while an object that is not a Provider fails the cast at the return
                    // and throws.
                    System.Type SPSType = SPSAssembly.GetType(strProviderName + ".Provider");
                    objCalriVel = Activator.CreateInstance(SPSType);
                }
                catch (Exception ex2)
                {
                    SessionManager.m_Controller.Ctext.Trace.Write("CalriVel", "LoadFrom " + s + " failed:" + ex2.Message, ex2);
                    objCalriVel = null;
                }
                return (Provider)objCalriVel;
            }

            /// <summary>
            /// Looks the provider up by name in this wrapper's cache and loads it on a miss.
            /// </summary>
            public Provider GetProvider(string strProviderName)
            {
                SessionManager.m_Controller.Ctext.Trace.Write("Getting provider: " + strProviderName);
                Provider provider = (Provider)m_Providers[strProviderName];
                if (provider == null)
                {
                    provider = CreateProvider(strProviderName);
                    if (m_SessionId != 0)
                    {
                        m_Providers[strProviderName] = provider;
                    }
                }
                return provider;
            }
            #endregion

            /// <summary>
            /// Takes the next identifier atomically, so concurrent requests never share one. The
            /// first wrapper gets 1, because the counter starts at 1 and the value before the
            /// increment is used.
            /// </summary>
            public SessionWrapper(SessionManager sm)
            {
                m_SessionManager = sm;
                m_SessionId = Interlocked.Increment(ref m_iLastSessionId) - 1;
                // Runs before the timer exists and so does nothing here; the timer below is
                // created disarmed and first starts counting when DisengageSession calls Accessed.
                Accessed();

                m_Timer = new System.Threading.Timer(new TimerCallback(TimerNotify), this, Timeout.Infinite, Timeout.Infinite);
            }

            private static int m_iLastSessionId = 1;

            public int m_SessionId;

            private SessionManager m_SessionManager;

            private System.Threading.Timer m_Timer;

            private ListDictionary m_Providers = new ListDictionary();

            /// <summary>
            /// Starts true so a new session cannot be timed out before its first request finishes.
            /// </summary>
            public bool m_Engaged = true;
        }


        /// <summary>
        /// Keyed by session id; the synchronized wrapper lets concurrent requests and timer
        /// callbacks add, look up and remove entries.
        /// </summary>
        private SortedList m_SessionWrapperList = SortedList.Synchronized(new SortedList());

    };



    /// <summary>
    /// Concrete web service that implements both SOAP operations over the session layer and acts as
    /// the IController that layer calls back into.
    /// </summary>
    [WebServiceAttribute(Namespace = "urn:schemas-microsoft-com:xml-analysis"),
    WebServiceBindingAttribute(Name = "MsXmlAnalysisSoap", Namespace = "urn:schemas-microsoft-com:xml-analysis")]
    internal class GARRETRAAnalysis : MsXmlAnalysis, IController
    {
        /// <summary>
        /// Filled from the optional SOAP headers declared on Discover and Execute; m_Session is
        /// also written back in the response, where it carries a new session id to the client.
        /// </summary>
        public BeginSession m_BeginSession;
        public Session m_Session;
        public EndSession m_EndSession;

        /// <summary>
        /// Loads Data\xmla.config once per instance under a lock shared by all instances; the
        /// second null check stops two threads that both saw null from loading it twice. It
        /// supplies the provider list and the sessionTimeout setting.
        /// </summary>
        public XmlDocument GetConfig()
        {
            if (m_docConfig == null)
            {
                lock (m_ConfigLoadLock)
                {
                    if (m_docConfig == null)
                    {
                        m_docConfig = new XmlDocument();
                        m_docConfig.Load(Context.Server.MapPath("Data\\xmla.config"));
                    }

                }
            }
            return m_docConfig;
        }

        /// <summary>
        /// Exposes this request's HttpContext to the session layer, which can only reach it through
        /// IController.
        /// </summary>
        public HttpContext Ctext
        {
            get
            {
                return Context;
            }
        }

        /// <summary>
        /// Created on first use for this instance from resources named xmla.xmla in this class's
        /// assembly; supplies the exception message formats.
        /// </summary>
        public System.Resources.ResourceManager ResMgr
        {
            get
            {
                if (m_realRM == null)
                {
                    m_realRM = new System.Resources.ResourceManager("xmla.xmla", GetType().Assembly);
                }
                return m_realRM;
            }
        }

        private XmlDocument m_docConfig = null;
        private System.Resources.ResourceManager m_realRM = null;


        /// <summary>
        /// The first instance creates the shared SessionManager. Every instance then points the
        /// current thread's controller at itself, so the session layer's later calls on this thread
        /// use this request's context.
        /// </summary>
        public GARRETRAAnalysis()
        {
            if (m_SessionManager == null)
            {
                m_SessionManager = new SessionManager();
            }
            m_SessionManager.SetController(this);
        }

        ~GARRETRAAnalysis()
        {
            Trace.Write("GARRETRAAnalysis destructed", "sasxmla");
        }

        public string GetServerURL()
        {
            return Context.Request.Url.AbsoluteUri;
        }

        /// <summary>
        /// Maps a virtual path to a physical one through the request's server utility and traces
        /// both forms.
        /// </summary>
        public string ServerMapPath(string file)
        {
            Context.Trace.Write("Mapping:" + file);
            string mfile = Context.Server.MapPath(file);
            Context.Trace.Write("Mapped:" + mfile);
            return mfile;
        }


        /// <summary>
        /// Never returns: it always throws a SoapException with the client or server fault code and
        /// a detail element holding one Error with ErrorCode 99. The Description is the first
        /// non-empty of the long text, the short text and the inner exception's message, else
        /// empty, while the fault message is always the short text. The shown callers pass empty
        /// strings, not null, for descriptions they lack.
        /// </summary>
        public void ThrowSoapFault(bool isServer, string strShortDescription, string strLongDescription, Exception innerException)
        {
            string SourceOfError = "XML for Analysis Provider";
            XmlQualifiedName rootQualifiedName;
            if (isServer)
                rootQualifiedName = SoapException.ServerFaultCode;
            else
                rootQualifiedName = SoapException.ClientFaultCode;
            XmlDocument myDocument = new XmlDocument();
            XmlNode dtlNode = myDocument.CreateNode(XmlNodeType.Element, "detail", "");

            XmlElement seElement = myDocument.CreateElement("", "Error", "");
            seElement.SetAttribute("ErrorCode", "", "99");
            if (strLongDescription.Length > 0)
                seElement.SetAttribute("Description", "", strLongDescription);
            else if (strShortDescription.Length > 0)
                seElement.SetAttribute("Description", "", strShortDescription);
            else if (innerException != null)
                seElement.SetAttribute("Description", "", innerException.Message);
            else
                seElement.SetAttribute("Description", "", "");
            seElement.SetAttribute("Source", "", SourceOfError);
            seElement.SetAttribute("HelpFile", "", "");

            dtlNode.AppendChild(seElement);

            string trace = "Exception:" + strShortDescription + " " + strLongDescription;
            if (innerException != null)
                trace = trace + " " + innerException.Message;
            Context.Trace.Write(trace);

            throw new SoapException(strShortDescription, rootQualifiedName, SourceOfError, dtlNode, innerException);
        }

        /// <summary>
        /// Maps the Content property to ContentEnums with an exact, case-sensitive match: missing
        /// or empty means SchemaData, and any other unknown text is a client fault.
        /// </summary>
        public ContentEnums GetContent(string strContent)
        {
            if (strContent == null || strContent.Length == 0)
            {
                return ContentEnums.SchemaData;
            }
            else switch (strContent)
                {
                    case "None":
                        return ContentEnums.None;
                    case "Schema":
                        return ContentEnums.Schema;
                    case "Data":
                        return ContentEnums.Data;
                    case "SchemaData":
                        return ContentEnums.SchemaData;
                    default:
                        ThrowSoapFault(false, String.Format(ResMgr.GetString("Ex_InvalidContent"), strContent), "", null);
                        // ThrowSoapFault always throws, so this return is never reached; it only
                        // satisfies the method's return type.
                        return ContentEnums.SchemaData;
                }
        }


        #region "Discover methods"
        /// <summary>
        /// Loads the base rowset for the request type, lets the provider add to it, filters it by
        /// Restrictions and returns it in the shape the Content property asks for. Content is
        /// checked before the provider is resolved, so an invalid value faults before any session
        /// header takes effect.
        /// </summary>
        [WebMethod(Description =
"Obtain information and metadata.  This can include the list of available data sources and data about the provider for a particular data source.  Properties are used to define and shape what data is obtained."),
SoapDocumentMethod("urn:schemas-microsoft-com:xml-analysis:Discover", RequestNamespace = "urn:schemas-microsoft-com:xml-analysis", ResponseNamespace = "urn:schemas-microsoft-com:xml-analysis", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped),
SoapHeader("m_BeginSession", Direction = SoapHeaderDirection.In, Required = false),
SoapHeader("m_Session", Direction = SoapHeaderDirection.InOut, Required = false),
SoapHeader("m_EndSession", Direction = SoapHeaderDirection.In, Required = false)]
        [return: XmlElement("return")]
        public override XmlElement Discover([XmlElement(IsNullable = true)] string RequestType, [XmlElement(IsNullable = true)] XmlElement Restrictions, [XmlElement(IsNullable = true)] XmlElement Properties)
        {
            Context.Trace.Write("Calling Discover " + RequestType);
            DataSet data = new DataSet();
            XmlDataDocument dataDoc = null;
            NameValueCollection propertyDictionary = ParseProperties(Properties);

            // what should we return from this method?
            ContentEnums getContent = GetContent(
                propertyDictionary["Content"]);

            Context.Trace.Write("About to call GetProvider on the SessionManager");
            // A null provider here means no Provider item was given in DataSourceInfo; only some
            // request types make use of that case.
            Provider provider = m_SessionManager.GetProvider(propertyDictionary["DataSourceInfo"], m_BeginSession, m_EndSession, ref m_Session);

            // GetProvider already engaged the session. Engaging here and disengaging in the
            // finally keeps the idle timer from firing mid-request and restarts it afterwards,
            // even if a provider throws.
            m_SessionManager.EngageSession(m_Session);
            try
            {
                switch (RequestType)
                {
                    case "DISCOVER_DATASOURCES":
                        data.ReadXmlSchema(Context.Server.MapPath("Data\\DISCOVER_DATASOURCES.xsd"));
                        dataDoc = new XmlDataDocument(data);
                        // With no provider named, every provider listed in the configuration is
                        // resolved in turn and fills the same document, so the result lists the
                        // data sources of all of them. Each resolution repeats the session
                        // handling for its provider.
                        if (provider == null)
                        {
                            /// get all data source information from all providers 
                            XmlNodeList providerNodes = GetConfig().GetElementsByTagName("provider");
                            foreach (XmlNode providerNode in providerNodes)
                            {
                                Provider nodeProvider = m_SessionManager.GetProvider("provider=" + providerNode.InnerText, m_BeginSession, m_EndSession, ref m_Session);
                                nodeProvider.Discover(RequestType, Restrictions, propertyDictionary, ref dataDoc);
                            }
                        }
                        else
                        {
                            provider.Discover(RequestType, Restrictions, propertyDictionary, ref dataDoc);
                        }
                        break;
                    case "DISCOVER_PROPERTIES":
                        data.ReadXml(Context.Server.MapPath("Data\\DISCOVER_PROPERTIES.xml"));
                        dataDoc = new XmlDataDocument(data);
                        if (provider != null)
                            provider.Discover(RequestType, Restrictions, propertyDictionary, ref dataDoc);
                        // overwrite properties with the ones that are part of the request
                        foreach (DataRow row in data.Tables[0].Rows)
                        {
                            string strAccType = (string)row["PropertyAccessType"];
                            if (strAccType.StartsWith("Read") && strAccType.EndsWith("Write"))
                            {
                                try
                                {
                                    // A property the request did not send gives null here; any
                                    // exception from the assignment is swallowed, and the row
                                    // keeps the value it had.
                                    row["Value"] = propertyDictionary[(string)row["PropertyName"]];
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                        break;
                    case "DISCOVER_SCHEMA_ROWSETS":
                        data.ReadXmlSchema(Context.Server.MapPath("Data\\DISCOVER_SCHEMA_ROWSETS.xsd"));
                        data.ReadXml(Context.Server.MapPath("Data\\DISCOVER_SCHEMA_ROWSETS.xml"));
                        dataDoc = new XmlDataDocument(data);
                        // This type and the three after it return the fixed file contents
                        // unchanged when no provider is named.
                        if (provider == null)
                        {
                            break;
                        }
                        else
                        {
                            provider.Discover(RequestType, Restrictions, propertyDictionary, ref dataDoc);
                        }
                        break;
                    case "DISCOVER_ENUMERATORS":
                        data.ReadXml(Context.Server.MapPath("Data\\DISCOVER_ENUMERATORS.xml"));
                        dataDoc = new XmlDataDocument(data);
                        if (provider == null)
                        {
                            break;
                        }
                        else
                        {
                            provider.Discover(RequestType, Restrictions, propertyDictionary, ref dataDoc);
                        }
                        break;
                    case "DISCOVER_KEYWORDS":
                        data.ReadXml(Context.Server.MapPath("Data\\DISCOVER_KEYWORDS.xml"));
                        dataDoc = new XmlDataDocument(data);
                        if (provider == null)
                        {
                            break;
                        }
                        else
                        {
                            provider.Discover(RequestType, Restrictions, propertyDictionary, ref dataDoc);
                        }
                        break;
                    case "DISCOVER_LITERALS":
                        data.ReadXml(Context.Server.MapPath("Data\\DISCOVER_LITERALS.xml"));
                        dataDoc = new XmlDataDocument(data);
                        if (provider == null)
                        {
                            break;
                        }
                        else
                        {
                            provider.Discover(RequestType, Restrictions, propertyDictionary, ref dataDoc);
                        }
                        break;
                    default:
                        // Unknown request types have no base file, so dataDoc enters as null and
                        // the result is whatever document the provider hands back, or null if
                        // none.
                        if (provider != null)
                            provider.Discover(RequestType, Restrictions, propertyDictionary, ref dataDoc);
                        break;
                }
            }
            finally
            {
                m_SessionManager.DisengageSession(m_Session);
            }

            if (dataDoc != null)
            {
                // Filtering runs after the session is disengaged and acts only on the first table.
                ApplyRestrictions(dataDoc, Restrictions, null);
                MemoryStream memstr = new MemoryStream();
                data = dataDoc.DataSet;

                // None returns an empty root element in the data set's namespace, Schema returns
                // the XSD wrapped in such a root, Data writes rows without a schema, and
                // SchemaData writes rows with an inline schema.
                switch (getContent)
                {
                    case ContentEnums.None:
                        XmlDocument doc1 = new XmlDocument();
                        doc1.LoadXml("<root xmlns=\"" + data.Namespace + "\"/>");
                        return doc1.DocumentElement;
                    case ContentEnums.Schema:
                        XmlDocument doc = new XmlDocument();
                        MemoryStream schemastr = new MemoryStream();
                        data.WriteXmlSchema(schemastr);
                        // Rewinds so Load reads the schema just written rather than starting at
                        // the end of the stream.
                        schemastr.Seek(0,SeekOrigin.Begin);
                        doc.Load(schemastr);
                        XmlElement root = doc.CreateElement("", "root", data.Namespace);
                        root.AppendChild(doc.DocumentElement);
                        return root;
                    default:
                        XmlWriteMode getWriteMode = XmlWriteMode.WriteSchema;
                        if (getContent == ContentEnums.Data)
                            getWriteMode = XmlWriteMode.IgnoreSchema;
                        // write XML data to memory stream
                        data.WriteXml(memstr, getWriteMode);
                        // reset memory stream
                        memstr.Seek(0, SeekOrigin.Begin);
                        // load into a new XmlDataDocument
                        XmlDataDocument xmltemp = new XmlDataDocument();
                        xmltemp.Load(memstr);
                        // return root element
                        return xmltemp.DocumentElement;
                }
            }
            else
                // return empty result set
                return null;
        }
        #endregion

        /// <summary>
        /// Turns each child of the Properties element into an entry keyed by local name with
        /// trimmed text, so prefixes are ignored and a repeated property keeps its last value. A
        /// null element gives an empty collection, and every lookup on it returns null.
        /// </summary>
        public NameValueCollection ParseProperties(XmlElement props)
        {
            NameValueCollection propertyDictionary = new NameValueCollection(10);
            if (props != null)
            {
                foreach (XmlNode node in props.ChildNodes)
                {
                    propertyDictionary[node.LocalName] = node.InnerText.Trim();
                }
            }
            return propertyDictionary;
        }

        #region Execute methods

        /// <summary>
        /// Resolves a provider from DataSourceInfo, passes it the command and all parsed
        /// properties, and returns its element as is. Unlike Discover, a missing provider is a
        /// client fault and a failure to resolve one becomes a server fault.
        /// </summary>
        [WebMethod(Description = "Execute is used to send action requests against a particular XML for Analysis data source."),
        SoapDocumentMethod("urn:schemas-microsoft-com:xml-analysis:Execute", RequestNamespace = "urn:schemas-microsoft-com:xml-analysis", ResponseNamespace = "urn:schemas-microsoft-com:xml-analysis", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped),
        SoapHeader("m_BeginSession", Direction = SoapHeaderDirection.In, Required = false),
        SoapHeader("m_Session", Direction = SoapHeaderDirection.InOut, Required = false),
        SoapHeader("m_EndSession", Direction = SoapHeaderDirection.In, Required = false)]
        [return: XmlElement("return")]
        public override XmlElement Execute([XmlElement(IsNullable = true)] XmlElement Command, [XmlElement(IsNullable = true)] XmlElement Properties)
        {
            NameValueCollection propertyDictionary = ParseProperties(Properties);
            try
            {
                // Runs the same Content check as Discover, but its result and any fault are
                // discarded.
                GetContent(propertyDictionary["Content"]);
            }
            catch
            {
            }

            Provider provider = null;
            try
            {
                provider = m_SessionManager.GetProvider(propertyDictionary["DataSourceInfo"], m_BeginSession, m_EndSession, ref m_Session);
            }
            catch (Exception e)
            {
                ThrowSoapFault(true, e.Message, "", e);
            }
            if (provider == null)
            {
                ThrowSoapFault(false, ResMgr.GetString("Ex_ProviderRequired"), "", null);
            }
            // send command to provider
            XmlElement rootElement = null;
            try
            {
                // The session is marked engaged around the provider call and released in the
                // finally even when the provider throws.
                m_SessionManager.EngageSession(m_Session);
                rootElement = provider.Execute(Command, propertyDictionary);
            }
            finally
            {
                m_SessionManager.DisengageSession(m_Session);
            }
            m_SessionManager.DisengageSession(m_Session);
            return rootElement;
        }
        #endregion

        /// <summary>
        /// Appends one equality term, joined by AND, after trimming the value and doubling single
        /// quotes for DataTable.Select syntax. For example, adding CATALOG_NAME with " a'b " to an
        /// empty filter gives (CATALOG_NAME = 'a''b').
        /// </summary>
        private void AddToFilter(ref string strFilter, string strTagName, string strValue)
        {
            /// add expression
            if (strFilter.Length > 0)
            {
                strFilter = strFilter + " AND ";
            }
            strFilter = strFilter + "(" + strTagName + " = '" + strValue.Trim().Replace("'", "''") + "')";
        }

        /// <summary>
        /// this is a totally generic restriction applier
        /// does not rely on schemaRowset or column info
        /// </summary>
        public void ApplyRestrictions(XmlDataDocument originalData, XmlElement restrictions, XmlElement schemaRowset)
        {
            // Builds one filter from the restriction elements and removes every row of the first
            // table that does not match it. A child with nested elements adds one term per nested
            // element under the child's name, and all terms are ANDed, even several values for one
            // column. An element holding only text adds one term for that text, and an empty
            // element compares with ''. For example, <CATALOG_NAME>Sales</CATALOG_NAME> keeps only
            // rows whose CATALOG_NAME equals Sales.
            string strTagName;
            string strFilter = "";

            // if restrictions = null then return as we have nothing to filter
            if (restrictions == null || !restrictions.HasChildNodes)
                return;

            /// each node in restrictions list is part of the filter
            foreach (XmlNode node in restrictions.ChildNodes)
            {
                // Whitespace nodes between restriction elements would otherwise become terms of
                // their own.
                if (node is XmlWhitespace)
                    continue;
                strTagName = node.Name;
                if (node.HasChildNodes)
                {
                    foreach (XmlNode restrict in node.ChildNodes)
                    {
                        AddToFilter(ref strFilter, strTagName, restrict.InnerText);
                    }
                }
                else
                {
                    AddToFilter(ref strFilter, strTagName, node.InnerText);
                }
            }

            try
            {
                DataRow[] dr = originalData.DataSet.Tables[0].Select(strFilter);
                int count = originalData.DataSet.Tables[0].Rows.Count;
                // When every row matches there is nothing to remove.
                if (count == dr.Length)
                    return;

                /// dataRows will contain the rows to keep. we just need to delete all other rows from the original dataset.
                for (int i = count - 1; i >= 0; i--)
                {
                    // Walking from the last index down means RemoveAt never shifts a row that is
                    // still to be checked; each row is compared by reference with the matches.
                    bool bFound = false;
                    foreach (DataRow d in dr)
                    {
                        if (originalData.DataSet.Tables[0].Rows[i] == d)
                        {
                            bFound = true;
                        }
                    }
                    if (!bFound)
                    {
                        originalData.DataSet.Tables[0].Rows.RemoveAt(i);
                    }
                }
            }
            catch (Exception ex)
            {
                // A filter naming a column the table lacks, or any other Select error, is only
                // traced, and the data goes back unfiltered.
                HttpContext.Current.Trace.Write("Note", "Problem filtering restrictions", ex);
            }
        }

        /// <summary>
        /// Shared by all instances so sessions outlive the single service object that created them.
        /// </summary>
        private static SessionManager m_SessionManager = null;
        /// <summary>
        /// Static lock object for GetConfig; the document it guards is still cached per instance.
        /// </summary>
        private static object m_ConfigLoadLock = new object();


    }

    /// <summary>
    /// Result shapes for Discover's Content property; Discover handles None, Schema and Data
    /// explicitly and treats the rest as SchemaData.
    /// </summary>
    public enum ContentEnums
    {
        None = 0,
        Schema = 1,
        Data = 2,
        SchemaData = 3
    }

    /// <summary>
    /// Callbacks the session layer and providers use to reach the current request: its context,
    /// configuration, resources, path mapping and fault reporting.
    /// </summary>
    public interface IController
    {
        ContentEnums GetContent(string strContent);

        string GetServerURL();

        string ServerMapPath(string strFile);

        System.Resources.ResourceManager ResMgr { get; }

        XmlDocument GetConfig();

        HttpContext Ctext
        {
            get;
        }

        /// <summary>
        /// The GARRETRAAnalysis implementation always throws, so its callers do not continue past
        /// this call.
        /// </summary>
        void ThrowSoapFault(bool isServer, string strShortDescription, string strLongDescription, Exception innerException);

    };
}
