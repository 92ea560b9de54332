/*
 * Keeps one shared connection to a repository workspace for all instances and turns the
 * workspace's hierarchy content into an OPC UA model design file, which an external model compiler
 * builds into predefined nodes. Reading ControlServices drives the cycle: CheckWorkspace switches
 * to the published workspace when the user alias configuration asks for it and closes the
 * connection when the workspace version changes, each check running at most once a minute; on
 * reopen it calls RefreshModel. RefreshModel gathers classed items and their classes from all
 * hierarchies, writes the XML, runs the compiler and, after a clean run, records the built version
 * in ModelVersion.dat. The connection, version numbers, paths and check times are static and
 * guarded by one lock, while each instance keeps only its session's SystemContext for read checks
 * under impersonation. GetHistoryActuals turns the process history of dynamic attributes into OPC
 * UA data values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Configuration;
using System.Xml;

using log4net;
using log4net.Core;

using Opc.Ua;
using System.Linq;

using Belnelia.Enterprise;
using Belnelia.Enterprise.Workspace;
using Belnelia.Enterprise.Repository;
using Belnelia.BPC.Windows.Controls;
using Belnelia.BPC.Class;
using Belnelia.BPC.User;
using Belnelia.BPC.Equipment;
using Belnelia.BPC.Location;
using Belnelia.BPC.Hierarchy;
using Belnelia.BPC.Version;
using Belnelia.BPC.DataDefinition;
using Belnelia.BPC.Calculation;


namespace Belnelia.BPC.OpcUa.Server
{
    /// <summary>
    /// Every instance shares the same static workspace connection and settings; constructing one
    /// only records its own system context, so many session-bound instances can exist while a
    /// single model build serves them all.
    /// </summary>
    class UnderlyingSystem
    {

#region Private Member Variables

        /// <summary>
        /// log4net logger for this type; the LogHelper calls take it along with a level, and the
        /// IsInfoEnabled and IsDebugEnabled checks guard the costlier messages.
        /// </summary>
        static readonly ILog diagnosticLog = LogManager.GetLogger(typeof(UnderlyingSystem));

        // A connection to the Default_File Workspace with the latest repositories.
        static private ControlServices m_controlServices = null;

        /// <summary>
        /// Major and minor version of the workspace the model was built from. They start from
        /// ModelVersion.dat, are replaced by the live workspace values whenever OpenWorkspace
        /// connects, and are written back to that file after a clean build.
        /// </summary>
        static private int m_majorVersion = 0;
        static private int m_minorVersion = 0;

        /// <summary>
        /// Earliest times the next alias-configuration check and the next workspace-version check
        /// may run; each is pushed one minute ahead when its check runs, so most reads of
        /// ControlServices skip both.
        /// </summary>
        static private DateTime m_nextWorkspaceCheckTime;
        static private DateTime m_nextVersionCheckTime;

        /// <summary>
        /// Set by the first instance inside the lock, so the configuration and the version file are
        /// read once per process.
        /// </summary>
        static private bool m_areStaticVariablesSet = false;
        /// <summary>
        /// Whether the open workspace has a user repository; refreshed on each OpenWorkspace and
        /// left as it was after a close.
        /// </summary>
        static private bool m_hasUserRepository = false;

        /// <summary>
        /// Becomes true once the alias configuration selects a published mode, and nothing in this
        /// class sets it back, so from then on the alias check is skipped and every reopen uses the
        /// Published workspace.
        /// </summary>
        static private bool m_hasDatabaseWorkspace = false;
        /// <summary>
        /// The connection behind m_controlServices; OpenWorkspace sets it and CloseWorkspace clears
        /// it together with m_controlServices.
        /// </summary>
        static private Belnelia.BPC.Windows.Controls.Connection m_conn = null;

        /// <summary>
        /// Folder the model compiler writes into, made to end with a separator; it holds the design
        /// XML, the generated nodes file and ModelVersion.dat.
        /// </summary>
        static private string m_compilerOutputPath = "";
        /// <summary>
        /// Folder holding Opc.Ua.ModelCompiler.exe; defaults to the folder of the running assembly.
        /// </summary>
        static private string m_compilerPath = "";

        static private object m_lock = new object();    // So many threads call into this that we need to lock important sections.

        internal const string MapCurrentValue = "MAP_CurrentValue";
        internal const string MapCurrentQuality = "MAP_CurrentQuality";
        internal const string MapCurrentTimeStamp = "MAP_CurrentTimeStamp";
        internal const string MapDescription = "MAP_Description";
        internal const string MapEngineeringUnits = "MAP_Units";
        internal const string MapEUGraphMin = "MAP_Base";
        internal const string MapEUGraphMax = "MAP_Range";
        internal const string MapHistoryValue = "MAP_HistoryValue";
        internal const string MapHistoryQuality = "MAP_Quality";
        internal const string MapHistoryTimeStamp = "MAP_TimeStamp";

        /// <summary>
        /// XML namespaces of the generated design file: the model design schema used for every
        /// element, the server's own target namespace, and the UA types schema declared under the
        /// uax prefix.
        /// </summary>
        private const string m_nsOpc = "http://opcfoundation.org/UA/ModelDesign.xsd";
        private const string m_nsAspen = "http://belnelia.com/MMDM/UA/Server";
        private const string m_nsUax = "http://opcfoundation.org/UA/2008/02/Types.xsd";
        /// <summary>
        /// Name and prefix pairs written into the Namespaces table of the design file; the first
        /// name also serves as the xmlns prefix bound to the UA namespace in WriteXmlHeader.
        /// </summary>
        private const string m_namespaceNameUa = "OpcUa";
        private const string m_namespaceNameAspen = "Aspen";
        private const string m_namespacePrefixUa = "Opc.Ua";
        private const string m_namespacePrefixAspen = "Aspen";
        /// <summary>
        /// Prefix bound to the model design schema on the root ModelDesign element.
        /// </summary>
        private const string m_prefixOpc = "opc";

        /// <summary>
        /// appSettings keys read once in InitializeStatics; a missing or empty value makes that
        /// path fall back to its default.
        /// </summary>
        private const string APPCONFIG_UA_COMPILER_PATH = "UaCompilerPath";
        private const string APPCONFIG_UA_COMPILER_OUTPUT_PATH = "UaCompilerOutputPath";
        #endregion

        /// <summary>
        /// The session context this instance answers for; CheckReadAccess takes the user identity
        /// from it.
        /// </summary>
        public ISystemContext SystemContext { get; private set; }
        /// <summary>
        /// Matches the OpcUa xmlns prefix declared in WriteXmlHeader, so a value such as
        /// OpcUa:BaseObjectType names a node in the standard UA namespace.
        /// </summary>
        private string m_prefixUa = "OpcUa:";
        /// <summary>
        /// Put before every symbolic name and type definition the class writes for its own types
        /// and children.
        /// </summary>
        private string m_prefixAspen = "";

        public UnderlyingSystem(ISystemContext systemContext)
        {
            InitializeStatics(systemContext);
        }

        /// <summary>
        /// Runs the one-time static setup under the lock, so two instances created at the same
        /// moment cannot both read the configuration; later calls only store their context.
        /// </summary>
        private void InitializeStatics(ISystemContext systemContext)
        {
            lock (m_lock)
            {
                SystemContext = systemContext;
                if (!m_areStaticVariablesSet)
                {
                    m_areStaticVariablesSet = true;
                    // Both check times start one second in the past, so the first CheckWorkspace
                    // call makes its alias check at once rather than a minute later.
                    m_nextWorkspaceCheckTime = DateTime.Now - new TimeSpan(0, 0, 0, 1);
                    m_nextVersionCheckTime = DateTime.Now - new TimeSpan(0, 0, 0, 1);

                    // Compiler path.
                    m_compilerPath = ConfigurationManager.AppSettings.Get(APPCONFIG_UA_COMPILER_PATH);
                    // With no UaCompilerPath setting, the compiler is looked for beside the
                    // executing assembly.
                    if (string.IsNullOrEmpty(m_compilerPath))
                    {
                        m_compilerPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    }

                    // Compiler output path.
                    m_compilerOutputPath = ConfigurationManager.AppSettings.Get(APPCONFIG_UA_COMPILER_OUTPUT_PATH);
                    // Without a configured folder, a fixed sub folder under the machine-wide
                    // application data folder is used, made absolute by GetFullPath.
                    if (string.IsNullOrEmpty(m_compilerOutputPath))
                    {
                        m_compilerOutputPath = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                                            $"BelneLia\\mMDM\\AtOpcOpcUaServer\\CompilerOutput"));

                    }
                    // A trailing separator is added when missing, so C:\Out becomes C:\Out\ while
                    // text already ending in / or \ is left as it is.
                    if (!string.IsNullOrEmpty(m_compilerOutputPath))
                    {
                        switch (m_compilerOutputPath[m_compilerOutputPath.Length - 1])
                        {
                            case '/':
                            case '\\':
                                break;
                            default:
                                m_compilerOutputPath += "\\";
                                break;
                        }
                    }

                    // Get version of model, if it exists
                    if (File.Exists(Path.Combine(m_compilerOutputPath, "ModelVersion.dat")))
                    {
                        // The file holds major.minor as RefreshModel writes it; 3.7 gives major 3
                        // and minor 7, and a part that does not parse leaves that number at 0
                        // because TryParse writes 0 on failure.
                        string filecontents = File.ReadAllText(Path.Combine(m_compilerOutputPath, "ModelVersion.dat"));
                        if (!string.IsNullOrEmpty(filecontents))
                        {
                            string[] ver = filecontents.Split('.');
                            int.TryParse(ver[0], out m_majorVersion);
                            int.TryParse(ver[1], out m_minorVersion);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The connection to the Default_File Workspace with the latest repositories.
        /// </summary>
        public ControlServices ControlServices
        {
            // Every read runs CheckWorkspace under the shared lock, so a read can open the
            // workspace and rebuild the whole model, blocking other threads meanwhile; it returns
            // null when the connection could not be opened.
            get
            {
                CheckWorkspace();

                return m_controlServices;
            }
        }

        /// <summary>
        /// Path of the nodes file the compiler writes into the output folder, formed from the
        /// second namespace name plus .PredefinedNodes.uanodes; it needs InitializeStatics to have
        /// set the folder first.
        /// </summary>
        public static string PredefinedNodesFilePath
        {
            get
            {
                return Path.Combine(m_compilerOutputPath, $"{m_namespaceNameAspen}.PredefinedNodes.uanodes");
            }
        }

        public bool CheckReadAccess(IRepositoryItem item, bool impersonate)
        {
            // Starts false, so a null item, a closed workspace or a controller without access
            // control all count as no read access.
            bool haveReadAccess = false;
            // Reading ControlServices here may open the workspace and rebuild the model before the
            // check goes on.
            if (item != null && ControlServices != null)
            {
                SwitchUser switchUser = null;
                // With impersonation on, a session with no user identity is refused outright, and
                // so is one that cannot be impersonated (not a user name token, or a failed
                // logon), so the check never runs under the current account in its place.
                if (impersonate)
                {
                    if (SystemContext.UserIdentity != null)
                    {
                        UserNameIdentityToken uniToken = SystemContext.UserIdentity.GetIdentityToken() as UserNameIdentityToken;
                        if (uniToken != null)
                        {
                            // The user name and decrypted password from the session token go to
                            // SwitchUser, which logs on as that user; its Impersonated flag tells
                            // whether that worked.
                            switchUser = new SwitchUser(uniToken.UserName, uniToken.DecryptedPassword);
                        }
                        if (switchUser == null || !switchUser.Impersonated)
                        {
                            // A SwitchUser that was created but did not impersonate still has
                            // Unimpersonate called on it before the refusal.
                            switchUser?.Unimpersonate();
                            return false;
                        }
                    }
                    else
                    {
                        // No identity, we require identity with AtOpcOpcUaServer.
                        return false;
                    }
                }

                try
                {
                    // The check is made on the controller for the item's repository type, passed
                    // as its own target, so the result is the same for every item of that type; it
                    // runs while the session user is impersonated.
                    IAccessControl accessControl = ControlServices.GetController(item.RepositoryItemType) as IAccessControl;
                    if (accessControl != null)
                    {
                        haveReadAccess = accessControl.AccessCheck(accessControl, StandardPermissionEnum.Read, false);
                    }
                }
                finally
                {
                    // Impersonation is undone in finally, so an exception from the controller
                    // lookup or the access check cannot leave the thread running as the session
                    // user.
                    if (switchUser != null)
                    {
                        switchUser.Unimpersonate();
                    }
                }
            }
            return haveReadAccess;
        }

        /// <summary>
        /// Opens the workspace if it is closed or changed.
        /// </summary>
        private void CheckWorkspace()
        {
            // Holding the lock for the whole method keeps opening, closing and rebuilding from
            // overlapping; RefreshModel and GetNonVisibleClassNames take the same lock again,
            // which Monitor allows on the same thread.
            lock (m_lock)
            {
                // Once switched to the published workspace, a reopen after a version change opens
                // it again.
                string workspaceName = m_hasDatabaseWorkspace ? "Published" : "Default_File";

                // One clock reading serves both checks, so they compare against the same instant.
                DateTime now = DateTime.Now;

                // Check the workspace.
                if (!m_hasDatabaseWorkspace && now > m_nextWorkspaceCheckTime)
                {
                    // Pushed a minute ahead before the configuration is read, so a read that
                    // throws is not retried on every access.
                    m_nextWorkspaceCheckTime = now + new TimeSpan(0, 0, 1, 0);
                    // Reads the user alias configuration; only initialised defaults count, so an
                    // unset configuration keeps the Default_File workspace.
                    AliasConfiguration aliasConfiguration = new AliasConfiguration(ConfigurationType.USER);
                    if (aliasConfiguration.AreDefaultsInitialized)
                    {
                        if (aliasConfiguration.DefaultWorkspaceConnectionMode == WorkspaceConnectionType.Published ||
                            aliasConfiguration.DefaultWorkspaceConnectionMode == WorkspaceConnectionType.PublishedServer)
                        {
                            // Either published connection mode switches to the Published
                            // workspace; an open connection is closed so the reopen below connects
                            // to the new one.
                            workspaceName = "Published";
                            m_hasDatabaseWorkspace = true;
                            LogHelper.Info(diagnosticLog, false, "Workspace type is changing from Default_File to Published.");
                            if (m_controlServices != null)
                            {
                                LogHelper.Debug(diagnosticLog, false, "Closing current workspace.");
                                CloseWorkspace();
                            }
                        }
                    }
                }

                // The version is compared only while a connection is open, and at most once a
                // minute.
                if (m_controlServices != null && now > m_nextVersionCheckTime)
                {
                    m_nextVersionCheckTime = now + new TimeSpan(0, 0, 1, 0);
                    // Check the version.
                    if (m_majorVersion != m_controlServices.Workspace.WorkspaceVersionInformation.MajorVersion ||
                        m_minorVersion != m_controlServices.Workspace.WorkspaceVersionInformation.MinorVersion)
                    {
                        LogHelper.Info(diagnosticLog, false, "Workspace version has changed to: {0}, so the model will be refreshed.",
                                                       m_controlServices.Workspace.WorkspaceVersionInformation.VersionName);
                        // The new numbers are stored before closing; the reopen below reads them
                        // again from the workspace, and a clean rebuild writes them to
                        // ModelVersion.dat.
                        m_majorVersion = m_controlServices.Workspace.WorkspaceVersionInformation.MajorVersion;
                        m_minorVersion = m_controlServices.Workspace.WorkspaceVersionInformation.MinorVersion;
                        // Closing makes the block below reopen the workspace and rebuild the model
                        // within the same call.
                        CloseWorkspace();
                    }
                }

                // Runs after a switch, a version change, the first call or an earlier failed open;
                // if OpenWorkspace cannot connect, RefreshModel does nothing and the next read
                // tries again.
                if (IsWorkspaceClosed)
                {
                    OpenWorkspace(workspaceName);
                    RefreshModel();
                }
            }
        }

        /// <summary>
        /// Close the workspace.
        /// </summary>
        private void CloseWorkspace()
        {
            // Takes no lock of its own; both callers here already hold m_lock. Dropping both
            // references makes IsWorkspaceClosed true again.
            if (!IsWorkspaceClosed)
            {
                // CloseConnection is called on the services object; the reference is cleared right
                // after so no later call reuses it.
                m_controlServices.CloseConnection();
                m_controlServices = null;
                m_conn = null;
            }
        }

        /// <summary>
        /// Reflects the last workspace opened; false until OpenWorkspace has connected once.
        /// </summary>
        public bool HasUserRepository
        {
            get { return m_hasUserRepository; }
        }

        /// <summary>
        /// Closed means no ControlServices object; m_conn can still be set after a failed open.
        /// </summary>
        private bool IsWorkspaceClosed { get { return m_controlServices == null; } }

        #region UnderlyingSystem member functions

        /// <summary>
        /// Returns actual historical values from a DataDefinition type item's attribute over a time range.
        /// </summary>
        /// <param name="state"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        internal DataValueCollection GetHistoryActuals(IHistoryItemState state, HistoryConfig config)
        {
            // Filled in the order the values and their samples are returned; the method returns it
            // empty rather than null when nothing applies.
            DataValueCollection dataValues = new DataValueCollection();
            // Only attributes whose value is an IDynamicDefinition have process history. Anything
            // else, or no open workspace, gives an empty collection. The connection is taken once,
            // as another thread may close the workspace meanwhile.
            ControlServices controlServices = m_controlServices;
            if (controlServices != null && state != null && state.NodeHandle != null &&
                state.NodeHandle.ClassAttribute != null && state.NodeHandle.ClassAttribute.Value is IDynamicDefinition)
            {
                // Controller for the item's repository type; with no controller nothing is
                // queried.
                IRepositoryController controller = controlServices.GetController(state.NodeHandle.Item.RepositoryItemType);
                if (controller != null)
                {
                    // Access is granted unless the controller implements access control and
                    // refuses read; unlike CheckReadAccess, no impersonation is done here.
                    bool haveReadAccess = true;
                    IAccessControl repController = controller as IAccessControl;
                    if (repController != null)
                    {
                        haveReadAccess = repController.AccessCheck(controller, StandardPermissionEnum.Read, false);
                    }

                    if (haveReadAccess)
                    {
                        IClassAttributeValue classAttrVal = state.NodeHandle.ClassAttribute;

                        // A new data definition collection is created on each call, so the request
                        // below holds only this attribute's query.
                        IDataDefinitionAdmin dataDefAdmin = controlServices.Workspace.Find(typeof(IDataDefinitionAdmin)) as IDataDefinitionAdmin;
                        if (dataDefAdmin != null)
                        {
                            IDataDefinitionCollection dataDefColl = dataDefAdmin.Create("MmdmOpcUaServer", "Aspen mMDM OPC UA Server data definition collection");
                            IDataDefinitionBuilder dataDefBld = dataDefColl.CreateBuilder();
                            IDataValueQueryFactory dataValueQueryFact = dataDefColl.CreateDataValueQueryFactory();

                            // Construct the query.
                            dataDefBld.Clear();
                            // Checked above to be an IDynamicDefinition, so this cast does not
                            // give null.
                            IDynamicDefinition dynDef = classAttrVal.Value as IDynamicDefinition;
                            // The builder is set up from the dynamic definition and tied to the
                            // attribute key, the item identifier and the controller type before
                            // the query is attached and Resolve is called.
                            dataDefBld.SetupBuilder(dynDef);
                            dataDefBld.ExternalKey = classAttrVal.UniqueKey;
                            dataDefBld.RepositoryItemIdentifier = state.NodeHandle.Item.CreateIdentifier();
                            dataDefBld.ComponentType = controller.GetType();

                            // Map and attribute names come from the dynamic definition; an empty
                            // map is passed as empty text and a missing attribute falls back to
                            // VAL.
                            string map = dynDef.AttributeValue("Map");
                            if (string.IsNullOrEmpty(map))
                            {
                                map = "";
                            }
                            string attribute = dynDef.AttributeValue("Attribute");
                            if (string.IsNullOrEmpty(attribute))
                            {
                                attribute = "VAL";
                            }

                            // Query request for data for startTime to endTime.
                            bool includeAfter = config.OutsidersRequest == OutsidersRequestTypeEnum.Both || config.OutsidersRequest == OutsidersRequestTypeEnum.After;
                            // includeAfter above is true for the After and Both outsider requests.
                            // The count is capped by MaxInternalHistoryDataValues: with the
                            // default 10000, a request of 0 or 20000 asks for 10000 and a request
                            // of 500 asks for 500.
                            int maxInternalHistoryDataValues = MaxInternalHistoryDataValues;
                            int numValuesPerNode = config.NumValuesPerNode > maxInternalHistoryDataValues || config.NumValuesPerNode == 0 ? maxInternalHistoryDataValues : config.NumValuesPerNode;
                            // Start and end come straight from the history config; the other
                            // literal arguments are the same for every request.
                            IDataValueQuery query = dataValueQueryFact.CreateProcessDataHistoryQuery(map, attribute, config.StartTime, config.EndTime, 0, numValuesPerNode,
                                                                                                     0, 3,
                                                                                                     0, 0,
                                                                                                     0, 0, false, false, includeAfter, true);
                            dataDefBld.DataValueQuery = query;
                            // When Resolve fails nothing is requested and the empty collection is
                            // returned.
                            if (dataDefBld.Resolve())
                            {
                                dataDefColl.Add(dataDefBld.Create());
                                // Request runs the single query; a null or empty result leaves the
                                // collection empty.
                                IDataValueCollection dataValueCollection = dataDefColl.Request();
                                if (dataValueCollection != null && dataValueCollection.Count > 0)
                                {
                                    foreach (IDataValue dataValue in dataValueCollection)
                                    {
                                        // Invalid values and values without samples are skipped
                                        // and add nothing.
                                        if (dataValue.IsValid && dataValue.Samples != null)
                                        {
                                            foreach (ISample sample in dataValue.Samples)
                                            {
                                                // Quality maps to a UA status. Bad gives Bad,
                                                // sub-normal gives UncertainSubNormal, out of
                                                // service gives BadOutOfService, and any other
                                                // quality counts as Good.
                                                StatusCode sc = StatusCodes.Good;
                                                if (sample.Quality == QualityType.Bad)
                                                {
                                                    sc = StatusCodes.Bad;
                                                }
                                                else if (sample.Quality == QualityType.UncertainDataSubNormal)
                                                {
                                                    sc = StatusCodes.UncertainSubNormal;
                                                }
                                                else if (sample.Quality == QualityType.BadOutOfService)
                                                {
                                                    sc = StatusCodes.BadOutOfService;
                                                }
                                                // Each sample becomes one DataValue holding its
                                                // value and mapped status, with Time as source
                                                // timestamp and SampleTime as server timestamp.
                                                DataValue value = new DataValue(new Variant(sample.Value), sc, sample.Time, sample.SampleTime);
                                                dataValues.Add(value);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return dataValues;
        }

        /// <summary>
        /// A fixed per-call limit of 5000 values, independent of the configurable internal limit
        /// below.
        /// </summary>
        public int GetMaxHistorySizePerCall()
        {
            return 5000;
        }

        /// <summary>
        /// Read from appSettings on every access. A present key goes through Convert.ToInt32, which
        /// gives 0 for a null value and throws FormatException for text that is not a number; a
        /// missing key gives 10000.
        /// </summary>
        internal static int MaxInternalHistoryDataValues
        {
            get
            {
                if (ConfigurationManager.AppSettings.AllKeys.Contains("MaxInternalHistoryDataValues"))
                {
                    return Convert.ToInt32(ConfigurationManager.AppSettings.Get("MaxInternalHistoryDataValues"));
                }
                return 10000;
            }
        }

        /// <summary>
        /// Opens the workspace.
        /// </summary>
        /// <param name="workspaceName"></param>
        private void OpenWorkspace(string workspaceName)
        {
            // Entering returns a tick count that Exiting uses to log the time spent.
            int startTickCount = LogHelper.Entering(diagnosticLog, Level.Debug, false, workspaceName);
            // Connects only from the closed state; it is reached from CheckWorkspace while the
            // lock is held.
            if (m_controlServices == null)
            {
                // The connection wraps a new workspace connection and names the workspace to open,
                // Default_File or Published.
                m_conn = new Belnelia.BPC.Windows.Controls.Connection(new Belnelia.Enterprise.Workspace.Connection(), workspaceName);
                m_conn.Open();
                // On a failed connect m_controlServices stays null, so the workspace still counts
                // as closed.
                if (m_conn.IsConnected)
                {
                    m_controlServices = new ControlServices(m_conn, DateTime.UtcNow);
                    if (m_controlServices != null)
                    {
                        // Empty-repository checking is turned on before any repository is fetched.
                        m_controlServices.EnableCheckEmptyRepositories = true;
                        // The user repository lookup sets HasUserRepository; the class, equipment,
                        // hierarchy, location and version repositories are fetched as well,
                        // without keeping their results.
                        m_hasUserRepository = m_controlServices.GetRepository(typeof(IUserRepository)) != null;
                        m_controlServices.GetRepository(typeof(IClassRepository));
                        m_controlServices.GetRepository(typeof(IEquipmentRepository));
                        m_controlServices.GetRepository(typeof(IHierarchyRepository));
                        m_controlServices.GetRepository(typeof(ILocationRepository));
                        m_controlServices.GetRepository(typeof(IVersionRepository));

                        // From here the model version follows the live workspace, replacing what
                        // InitializeStatics read from ModelVersion.dat.
                        m_majorVersion = m_controlServices.Workspace.WorkspaceVersionInformation.MajorVersion;
                        m_minorVersion = m_controlServices.Workspace.WorkspaceVersionInformation.MinorVersion;
                    }
                }
            }
            LogHelper.Exiting(diagnosticLog, Level.Debug, false, startTickCount);
        }

        /// <summary>
        /// Refresh Aspen Model.
        /// </summary>
        private void RefreshModel()
        {
            int startTickCount = LogHelper.Entering(diagnosticLog, Level.Debug, false);
            // Taken again even though CheckWorkspace already holds it; Monitor lets the same
            // thread re-enter.
            lock (m_lock)
            {
                if (m_controlServices != null)
                {
                    try
                    {
                        // Get hierarchy collection and sort by name.
                        SortedDictionary<string, IHierarchyDefinition> hierDict = new SortedDictionary<string, IHierarchyDefinition>();
                        // Hierarchies valid at the active date are sorted by name, which fixes the
                        // order items are found in; two hierarchies with one name make Add throw,
                        // and the catch below logs it and skips the build.
                        foreach (IHierarchyDefinition hier in m_controlServices.GetCollectionAt(typeof(IHierarchyCollection), m_controlServices.ActiveDate))
                        {
                            hierDict.Add(hier.Name, hier);
                        }

                        Dictionary<string, IRepositoryItem> itemDict = new Dictionary<string, IRepositoryItem>();
                        Dictionary<int, IClassDefinition> classDict = new Dictionary<int, IClassDefinition>();
                        // Fills itemDict with classed items and classDict with their visible
                        // classes and every class those refer to.
                        ExtractItemsAndClasses(m_controlServices, hierDict, itemDict, classDict);

                        // OmitDuplicates drops repeated namespace declarations on nested elements,
                        // and Indent keeps the file readable.
                        XmlWriterSettings settings = new XmlWriterSettings
                        {
                            Indent = true,
                            NamespaceHandling = NamespaceHandling.OmitDuplicates
                        };

                        // If the output folder is missing and cannot be created, the build is
                        // skipped without any log entry.
                        bool needToBuild = true;
                        if (!Directory.Exists(m_compilerOutputPath))
                        {
                            try
                            {
                                Directory.CreateDirectory(m_compilerOutputPath);
                            }
                            catch
                            {
                                needToBuild = false;
                            }
                        }

                        if (needToBuild)
                        {
                            // A fixed file name, so each rebuild overwrites the previous design
                            // file.
                            string xmlFilePath = Path.Combine(m_compilerOutputPath, "Belnelia.BPC.OpcUa.Model.xml");

                            // The root ModelDesign element takes the namespace declarations, then
                            // the classes, then the two fixed item types; disposing the writer
                            // closes the file before the compiler reads it.
                            using (XmlWriter writer = XmlWriter.Create(xmlFilePath, settings))
                            {
                                writer.WriteStartDocument();
                                writer.WriteStartElement(m_prefixOpc, "ModelDesign", m_nsOpc);
                                WriteXmlHeader(writer);
                                WriteXmlForClasses(writer, classDict);
                                WriteXmlForItemTypes(writer);
                                writer.WriteEndElement();
                                writer.Flush();
                            }

                            // The design file is quoted so paths with spaces survive; the CSV name
                            // carries no folder, and the working directory is set to the output
                            // folder.
                            string arguments = $"-d2 \"{xmlFilePath}\" -cg \"Belnelia.BPC.OpcUa.Model.csv\" -o \"{m_compilerOutputPath}\" -console";

                            // Standard error is redirected, which needs UseShellExecute false; it
                            // is read only after the compiler has exited or been killed.
                            Process process = Process.Start(new ProcessStartInfo(Path.Combine(m_compilerPath, "Opc.Ua.ModelCompiler.exe"), arguments)
                            {
                                WindowStyle = ProcessWindowStyle.Minimized,
                                WorkingDirectory = m_compilerOutputPath,
                                UseShellExecute = false,
                                RedirectStandardError = true
                            });
                            if (diagnosticLog.IsInfoEnabled)
                            {
                                LogHelper.Info(diagnosticLog, false, "Waiting up to five minutes for mMDM class model to be generated.");
                            }
                            // The wait stops after five minutes (300000 ms). A compiler still
                            // running then is stopped, so reading standard error afterwards ends,
                            // and the build counts as failed.
                            bool exited = process.WaitForExit(300000);
                            if (!exited)
                            {
                                process.Kill();
                            }
                            // Any text on standard error counts as a failure, including warnings.
                            string output = process.StandardError.ReadToEnd();
                            process.Dispose();
                            if (!exited)
                            {
                                // The timeout note is put first so it becomes the logged error
                                // line even when the compiler wrote nothing.
                                output = "The model compiler did not finish within five minutes." + Environment.NewLine + output;
                            }
                            string errmsg = "";
                            if (!string.IsNullOrEmpty(output))
                            {
                                // The first line of the text is logged as the error and the rest
                                // at debug level. For E1 followed by a line break and more, eindex
                                // is 2, the error is E1 and the debug entry starts at the break;
                                // text without a break is logged whole.
                                int eindex = output.IndexOf('\r');
                                if (eindex < 0)
                                {
                                    eindex = output.IndexOf('\n');
                                }
                                errmsg = output;
                                if (eindex >= 0)
                                {
                                    errmsg = output.Substring(0, eindex);
                                }
                                if (!string.IsNullOrEmpty(errmsg))
                                {
                                    LogHelper.Error(diagnosticLog, false, errmsg);
                                    if (diagnosticLog.IsDebugEnabled && eindex >= 0)
                                    {
                                        LogHelper.Debug(diagnosticLog, false, output.Substring(eindex));
                                    }
                                }
                            }
                            // ModelVersion.dat is written only after a clean run, so a failed
                            // build leaves the previous version on disk.
                            if (string.IsNullOrEmpty(errmsg))
                            {
                                // Write out the model version
                                File.WriteAllText(Path.Combine(m_compilerOutputPath, "ModelVersion.dat"), $"{m_majorVersion}.{m_minorVersion}");
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        // Any failure while collecting, writing or starting the compiler is logged
                        // by message only; the workspace stays open, so no new build happens until
                        // a version change closes it.
                        LogHelper.Error(diagnosticLog, false, exc.Message);
                    }
                }
            }
            LogHelper.Exiting(diagnosticLog, Level.Debug, false, startTickCount);
        }

        /// <summary>
        /// Traverse all Hierarchy trees and extract all used items and refer
        /// </summary>
        /// <param name="mdmServices"></param>
        /// <param name="hierDict"></param>
        private void ExtractItemsAndClasses(ControlServices mdmServices,
                                            SortedDictionary<string, IHierarchyDefinition> hierDict,
                                            Dictionary<string, IRepositoryItem> itemDict,
                                            Dictionary<int, IClassDefinition> classDict)
        {
            int startTickCount = LogHelper.Entering(diagnosticLog, Level.Debug, false);
            // Without a class repository nothing is collected; class IDs are resolved through it
            // cast to IRepositoryQueryProcessor.
            IRepository classRepo = mdmServices.GetRepository(typeof(IClassDefinition));
            if (classRepo != null)
            {
                foreach (IHierarchyDefinition hierDef in hierDict.Values)
                {
                    // AllNodes yields every node of the tree, so items at any depth are found;
                    // nodes with no content are skipped.
                    foreach (IHierarchyNodeDefinition node in hierDef.AllNodes)
                    {
                        if (node.ContentIdentifier != null)
                        {
                            IClassedItem classedItem = mdmServices.ParseIdentifier(node.ContentIdentifier.ToString()) as IClassedItem;
                            if (classedItem != null)
                            {
                                // The item is taken as of the active date; one with no version
                                // then is skipped.
                                classedItem = classedItem.At(mdmServices.ActiveDate) as IClassedItem;
                                if (classedItem != null)
                                {
                                    // Items are keyed by identifier text, so an item placed under
                                    // several nodes or hierarchies is collected, and its classes
                                    // visited, once.
                                    string id = classedItem.CreateIdentifier().ToString();
                                    if (!itemDict.ContainsKey(id))
                                    {
                                        itemDict.Add(classedItem.CreateIdentifier().ToString(), classedItem);
                                        // Get the non-visible classes.
                                        List<IIdentifier> nonVisibleClasses = GetNonVisibleClassIdentifiers(classedItem);
                                        // Get the visible classes.
                                        foreach (int classID in classedItem.AppliedClasses)
                                        {
                                            // Each applied class ID is resolved and taken at the
                                            // active date, then added only when new and not listed
                                            // in the item's NonVisibleClasses value.
                                            IClassDefinition classDef = (IClassDefinition)((IRepositoryQueryProcessor)classRepo).Find(typeof(IClassDefinition), classID);
                                            if (classDef != null)
                                            {
                                                classDef = classDef.At(mdmServices.ActiveDate) as IClassDefinition;
                                                if (classDef != null)
                                                {
                                                    // Add the classes, if used and visible.
                                                    if (!classDict.ContainsKey(classID) && !nonVisibleClasses.Contains(classDef.CreateIdentifier()))
                                                    {
                                                        classDict.Add(classID, classDef);
                                                        // Referenced classes are collected without the
                                                        // visibility check, so a class reached only through
                                                        // a reference is added even if an item hides it.
                                                        AddReferencedClasses(classDef, classDict);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            LogHelper.Exiting(diagnosticLog, Level.Debug, false, startTickCount);
        }

#region XML writing functions

        private void WriteXmlHeader(XmlWriter writer)
        {
            // Namespace declarations are written as attributes of the ModelDesign element just
            // started, so this must run before any child element; the unprefixed xmlns makes the
            // server namespace the default.
            writer.WriteAttributeString("xmlns", "uax", null, m_nsUax);
            writer.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            writer.WriteAttributeString("xmlns", m_namespaceNameUa, null, "http://opcfoundation.org/UA/");
            writer.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");
            writer.WriteAttributeString("xmlns", m_prefixOpc, null, m_nsOpc);
            writer.WriteAttributeString("TargetNamespace", m_nsAspen);
            writer.WriteAttributeString("xmlns", m_nsAspen);

            // The Namespaces table maps each namespace name to its URI; the UA entry also carries
            // a code prefix, an internal prefix and its XML types namespace.
            writer.WriteStartElement("Namespaces", m_nsOpc);
            writer.WriteStartElement("Namespace", m_nsOpc);
            writer.WriteAttributeString("Name", m_namespaceNameUa);
            writer.WriteAttributeString("Prefix", m_namespacePrefixUa);
            writer.WriteAttributeString("InternalPrefix", "Opc.Ua.Server");
            writer.WriteAttributeString("XmlNamespace", m_nsUax);
            writer.WriteValue("http://opcfoundation.org/UA/");
            writer.WriteEndElement();
            writer.WriteStartElement("Namespace", m_nsOpc);
            writer.WriteAttributeString("Name", m_namespaceNameAspen);
            writer.WriteAttributeString("Prefix", m_namespacePrefixAspen);
            writer.WriteValue(m_nsAspen);
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes one class per pass, picking the first remaining class that no other remaining
        /// class lists in ReferencedClasses. With A referring to B, A is written first and B after
        /// it. A pass that writes nothing means every remaining class is referenced by another, and
        /// the exception ends the build.
        /// </summary>
        private void WriteXmlForClasses(XmlWriter writer, Dictionary<int, IClassDefinition> classDict)
        {
            List<IClassDefinition> classList = new List<IClassDefinition>(classDict.Values);
            while (classList.Count > 0)
            {
                int prevClassCount = classList.Count;
                foreach (IClassDefinition classDef in classList)
                {
                    if (!HasReferences(classDef, classList))
                    {
                        // Removing inside the foreach works only because break leaves the loop at
                        // once; the next pass enumerates the shortened list afresh.
                        WriteXmlForClass(writer, classDef);
                        classList.Remove(classDef);
                        break;
                    }
                }

                if (prevClassCount == classList.Count)
                {
                    throw new Exception("Circular class reference encountered.");
                }
            }
        }

        /// <summary>
        /// Writes the UA Xml model for the defined mMDM class.
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="classDef"></param>
        private void WriteXmlForClass(XmlWriter writer, IClassDefinition classDef)
        {
            // One ObjectType per class, based on the UA base object type and named from the class
            // name with a Type suffix, the same name GetTypeName gives when an attribute refers to
            // this class.
            writer.WriteStartElement("ObjectType", m_nsOpc);
            writer.WriteAttributeString("SymbolicName", $"{m_prefixAspen}{classDef.Name}Type");
            writer.WriteAttributeString("BaseType", $"{m_prefixUa}BaseObjectType");
            // The class description becomes the type's Description element.
            writer.WriteElementString("Description", m_nsOpc, classDef.Description);
            writer.WriteStartElement("Children", m_nsOpc);
            foreach (IClassAttributeDefinition classAttribDef in classDef.ClassAttributeDefinitions)
            {
                // The attribute's value type picks the node kind: a class reference gives a child
                // Object, a calculation or dynamic definition a Variable, anything else a
                // Property.
                bool isObject = typeof(IClassDefinition).IsAssignableFrom(classAttribDef.ValueType);
                bool isCalculated = typeof(ICalculationDefinition).IsAssignableFrom(classAttribDef.ValueType);
                bool isDynamic = typeof(IDynamicDefinition).IsAssignableFrom(classAttribDef.ValueType);
                if (isObject)
                {
                    writer.WriteStartElement("Object", m_nsOpc);
                }
                else if (isCalculated || isDynamic)
                {
                    writer.WriteStartElement("Variable", m_nsOpc);
                }
                else
                {
                    writer.WriteStartElement("Property", m_nsOpc);
                }
                writer.WriteAttributeString("SymbolicName", $"{m_prefixAspen}{classAttribDef.Name}");
                // GetTypeName throws for an unmapped value type, which ends the whole build; a
                // null name, as for a calculation without method metadata, writes no type
                // attribute.
                string typename = GetTypeName(classAttribDef);
                if (!string.IsNullOrEmpty(typename))
                {
                    if (isObject)
                    {
                        // Object children point at the referenced class's ObjectType; every other
                        // kind gets a UA data type.
                        writer.WriteAttributeString("TypeDefinition", m_prefixAspen + typename);
                    }
                    else
                    {
                        writer.WriteAttributeString("DataType", m_prefixUa + typename);
                    }
                }
                // Array attributes get an Array value rank and all others Scalar.
                if (classAttribDef.IsArray)
                {
                    writer.WriteAttributeString("ValueRank", "Array");
                }
                else
                {
                    writer.WriteAttributeString("ValueRank", "Scalar");
                }
                // Dynamic variables also get the UA analog item type as type definition, next to
                // the data type written above.
                if (isDynamic)
                {
                    writer.WriteAttributeString("TypeDefinition", $"{m_prefixUa}AnalogItemType");
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes the UA Xml model for the mMDM Model.
        /// </summary>
        /// <param name="writer"></param>
        private void WriteXmlForItemTypes(XmlWriter writer)
        {
            // Writes two fixed types: a repository item type with ID (Int32) and TimeCreated
            // (String) properties, and an equipment type based on it that adds ItemCategory.
            writer.WriteStartElement("ObjectType", m_nsOpc);
            writer.WriteAttributeString("SymbolicName", $"{m_prefixAspen}RepositoryItemType");
            writer.WriteAttributeString("BaseType", $"{m_prefixUa}BaseObjectType");
            writer.WriteElementString("Description", m_nsOpc, "Repository item type");
            writer.WriteStartElement("Children", m_nsOpc);
            writer.WriteStartElement("Property", m_nsOpc);
            writer.WriteAttributeString("SymbolicName", $"{m_prefixAspen}ID");
            writer.WriteAttributeString("DataType", $"{m_prefixUa}Int32");
            writer.WriteAttributeString("ValueRank", "Scalar");
            writer.WriteEndElement();
            writer.WriteStartElement("Property", m_nsOpc);
            writer.WriteAttributeString("SymbolicName", $"{m_prefixAspen}TimeCreated");
            writer.WriteAttributeString("DataType", $"{m_prefixUa}String");
            writer.WriteAttributeString("ValueRank", "Scalar");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("ObjectType", m_nsOpc);
            writer.WriteAttributeString("SymbolicName", $"{m_prefixAspen}EquipmentType");
            writer.WriteAttributeString("BaseType", $"{m_prefixAspen}RepositoryItemType");
            writer.WriteElementString("Description", m_nsOpc, "Equipment type");
            writer.WriteStartElement("Children", m_nsOpc);
            writer.WriteStartElement("Property", m_nsOpc);
            writer.WriteAttributeString("SymbolicName", $"{m_prefixAspen}ItemCategory");
            writer.WriteAttributeString("DataType", $"{m_prefixUa}String");
            writer.WriteAttributeString("ValueRank", "Scalar");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes the UA Xml model for the top level folder.
        /// </summary>
        /// <param name="writer"></param>
        private void WriteXmlForTopFolder(XmlWriter writer)
        {
            // A Definitions folder of the UA folder type, tied by an inverse Organizes reference
            // so the Objects folder organises it; WriteXmlForItems points each item at this
            // symbolic name.
            writer.WriteStartElement("Object", m_nsOpc);
            writer.WriteAttributeString("SymbolicName", "Definitions");
            writer.WriteAttributeString("TypeDefinition", $"{m_prefixUa}FolderType");
            writer.WriteStartElement("References", m_nsOpc);
            writer.WriteStartElement("Reference", m_nsOpc);
            writer.WriteAttributeString("IsInverse", "true");
            writer.WriteElementString("ReferenceType", m_nsOpc, $"{m_prefixUa}Organizes");
            writer.WriteElementString("TargetId", m_nsOpc, $"{m_prefixUa}ObjectsFolder");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes the UA Xml model for the mMDM items.
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="itemDict"></param>
        /// <param name="mdmServices"></param>
        private void WriteXmlForItems(XmlWriter writer, Dictionary<string, IRepositoryItem> itemDict, ControlServices mdmServices)
        {
            // The foreach casts each stored item to IClassedItem; ExtractItemsAndClasses stores
            // only classed items.
            foreach (IClassedItem classedItem in itemDict.Values)
            {
                writer.WriteStartElement("Object", m_nsOpc);
                // The item name is used unchanged as its symbolic name.
                writer.WriteAttributeString("SymbolicName", classedItem.Name);
                writer.WriteElementString("Description", m_nsOpc, classedItem.Description);
                writer.WriteStartElement("Children", m_nsOpc);

                // Hardcoded system properties.
                // ID and CreatedBy
                writer.WriteStartElement("Object", m_nsOpc);
                writer.WriteAttributeString("SymbolicName", "Properties");
                writer.WriteStartElement("Children", m_nsOpc);
                writer.WriteStartElement("Property", m_nsOpc);
                writer.WriteAttributeString("SymbolicName", "ID");
                writer.WriteStartElement("DefaultValue", m_nsOpc);
                // ID and UserIDCreated are written as text default values inside a Properties
                // child object.
                writer.WriteElementString("Int32", m_nsOpc, classedItem.ID.ToString());
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteStartElement("Property", m_nsOpc);
                writer.WriteAttributeString("SymbolicName", "CreatedBy");
                writer.WriteStartElement("DefaultValue", m_nsOpc);
                writer.WriteElementString("String", m_nsOpc, classedItem.UserIDCreated.ToString());
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                // The inverse Organizes reference targets the Definitions folder that
                // WriteXmlForTopFolder declares.
                writer.WriteStartElement("References", m_nsOpc);
                writer.WriteStartElement("Reference", m_nsOpc);
                writer.WriteAttributeString("IsInverse", "true");
                writer.WriteElementString("ReferenceType", m_nsOpc, $"{m_prefixUa}Organizes");
                writer.WriteElementString("TargetId", m_nsOpc, "Definitions");
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Writes the UA Xml model for the class values definition
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="mdmServices"></param>
        /// <param name="item"></param>
        private void WriteXmlForClassValues(XmlWriter writer, ControlServices mdmServices, IClassedItem item)
        {
            // One Classes object per item with a child object per class value; class-valued
            // attributes are left out.
            writer.WriteStartElement("Object", m_nsOpc);
            writer.WriteAttributeString("SymbolicName", "Classes");
            writer.WriteStartElement("Children", m_nsOpc);
            foreach (IClassValue classValue in item.ClassValues)
            {
                writer.WriteStartElement("Object", m_nsOpc);
                writer.WriteAttributeString("SymbolicName", classValue.ClassDefinition.Name);
                writer.WriteStartElement("Children", m_nsOpc);
                foreach (IClassAttributeValue classAttrVal in classValue.ClassAttributeValues)
                {
                    bool isObject = typeof(IClassDefinition).IsAssignableFrom(classAttrVal.ClassAttributeDefinition.ValueType);
                    if (!isObject)
                    {
                        writer.WriteStartElement("Property", m_nsOpc);
                        writer.WriteAttributeString("SymbolicName", classAttrVal.ClassAttributeDefinition.Name);
                        writer.WriteStartElement("DefaultValue", m_nsOpc);
                        // Only values that are identifiers resolving to repository items get a
                        // default value, written as the item's name under the attribute's UA type
                        // name; any other value leaves DefaultValue empty. An array gives one
                        // element per resolved entry and an empty array none.
                        string id = null;
                        Array arr = classAttrVal.Value as Array;
                        if (arr != null)
                        {
                            if (arr.Length > 0)
                            {
                                foreach (object obj in arr)
                                {
                                    id = GetIdentifierName(obj, mdmServices);
                                    if (!string.IsNullOrEmpty(id))
                                    {
                                        writer.WriteElementString(GetTypeName(classAttrVal.ClassAttributeDefinition), m_nsOpc, id);
                                    }
                                }
                            }
                        }
                        else
                        {
                            id = GetIdentifierName(classAttrVal.Value, mdmServices);
                            if (!string.IsNullOrEmpty(id))
                            {
                                writer.WriteElementString(GetTypeName(classAttrVal.ClassAttributeDefinition), m_nsOpc, id);
                            }
                        }
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                    }
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Helper to return the identifier string, abbreviated.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="mdmServices"></param>
        /// <returns></returns>
        private string GetIdentifierName(object obj, ControlServices mdmServices)
        {
            // Returns null for anything that is not an IIdentifier or does not parse to a
            // repository item; the identifier is parsed from its text form.
            string name = null;
            if (obj is IIdentifier)
            {
                object item = mdmServices.ParseIdentifier(obj.ToString());
                if (item != null && item is IRepositoryItem)
                {
                    name = ((IRepositoryItem)item).Name;
                }
            }
            return name;
        }

        /// <summary>
        /// Helper to return the UA type name for an mMDM property/attribute.
        /// </summary>
        /// <param name="attrib"></param>
        /// <returns></returns>
        private static string GetTypeName(IClassAttributeDefinition attrib)
        {
            // Maps a value type to a UA type name by IsAssignableFrom checks in this order, so for
            // value types only an exact match hits: an int attribute gives Int32, not Int64.
            string typeName = null;
            if (typeof(double).IsAssignableFrom(attrib.ValueType))
            {
                typeName = "Double";
            }
            else if (typeof(short).IsAssignableFrom(attrib.ValueType))
            {
                typeName = "Int16";
            }
            else if (typeof(int).IsAssignableFrom(attrib.ValueType))
            {
                typeName = "Int32";
            }
            else if (typeof(long).IsAssignableFrom(attrib.ValueType))
            {
                typeName = "Int64";
            }
            else if (typeof(string).IsAssignableFrom(attrib.ValueType))
            {
                typeName = "String";
            }
            else if (typeof(DateTime).IsAssignableFrom(attrib.ValueType))
            {
                typeName = "DateTime";
            }
            else if (typeof(bool).IsAssignableFrom(attrib.ValueType))
            {
                typeName = "Boolean";
            }
            else if (typeof(IUriValue).IsAssignableFrom(attrib.ValueType))
            {
                typeName = "String";
            }
            else if (typeof(IClassAttributeStatusIndicator).IsAssignableFrom(attrib.ValueType))
            {
                typeName = "String";
            }
            else if (typeof(IIdentifier).IsAssignableFrom(attrib.ValueType))
            {
                typeName = "String";
            }
            else if (typeof(IDynamicDefinition).IsAssignableFrom(attrib.ValueType))
            {
                // Dynamic definitions default to Double; string and integer kinds give String and
                // Integer.
                typeName = "Double";
                if (typeof(IDynamicDefinitionString).IsAssignableFrom(attrib.ValueType))
                {
                    typeName = "String";
                }
                else if (typeof(IDynamicDefinitionInteger).IsAssignableFrom(attrib.ValueType))
                {
                    typeName = "Integer";
                }
            }
            else if (typeof(ICalculationDefinition).IsAssignableFrom(attrib.ValueType))
            {
                // Calculated attributes need method metadata, or the name stays null. With it, a
                // String return gives String, Int32 gives Integer and any other return type
                // Double.
                CalculationMethodMetaData calcMethodMetaData = attrib.ClassAttributeMetaData as CalculationMethodMetaData;
                if (calcMethodMetaData != null)
                {
                    typeName = "Double";
                    if (calcMethodMetaData.CalculationDefinition != null)
                    {
                        if (calcMethodMetaData.CalculationDefinition.ReturnDataType == System.TypeCode.String)
                        {
                            typeName = "String";
                        }
                        else if (calcMethodMetaData.CalculationDefinition.ReturnDataType == System.TypeCode.Int32)
                        {
                            typeName = "Integer";
                        }
                    }
                }
            }
            else if (typeof(IClassDefinition).IsAssignableFrom(attrib.ValueType))
            {
                // Class references name the referenced class's ObjectType as written by
                // WriteXmlForClass.
                typeName = $"{attrib.ReferencedClass.Name}Type";
            }
            else
            {
                // Any other value type throws, so one unsupported attribute stops the whole model
                // build.
                throw new Exception("Bad type.");
            }
            return typeName;
        }

#endregion

        /// <summary>
        /// Recursively adds any referenced classes.
        /// </summary>
        /// <param name="classDef"></param>
        /// <param name="classDict"></param>
        private void AddReferencedClasses(IClassDefinition classDef, Dictionary<int, IClassDefinition> classDict)
        {
            // References come from two sources: class-valued attributes, keyed by
            // ReferencedClassID, and the class's ReferencedClasses list. Classes added here are
            // stored as given, with no active-date step.
            foreach (IClassAttributeDefinition classAttribDef in classDef.ClassAttributeDefinitions)
            {
                if (typeof(IClassDefinition).IsAssignableFrom(classAttribDef.ValueType))
                {
                    // Self-references are skipped and already collected classes are not revisited.
                    // A class is collected before its own references, so classes that refer to
                    // each other end the recursion too.
                    if (classAttribDef.ReferencedClassID != classDef.ID && !classDict.ContainsKey(classAttribDef.ReferencedClassID))
                    {
                        classDict.Add(classAttribDef.ReferencedClassID, classAttribDef.ReferencedClass);
                        AddReferencedClasses(classAttribDef.ReferencedClass, classDict);
                    }
                }
            }
            foreach (IClassDefinition refClassDef in classDef.ReferencedClasses)
            {
                // The ReferencedClasses list follows the same skip rules as the attributes above.
                if (refClassDef.ID != classDef.ID && !classDict.ContainsKey(refClassDef.ID))
                {
                    classDict.Add(refClassDef.ID, refClassDef);
                    AddReferencedClasses(refClassDef, classDict);
                }
            }
        }

        /// <summary>
        /// Determines if the target class contains any other class in the class list.
        /// </summary>
        /// <param name="targetClassDef"></param>
        /// <param name="classList"></param>
        /// <returns></returns>
        private bool HasReferences(IClassDefinition targetClassDef, List<IClassDefinition> classList)
        {
            // True when any other class in the list names the target by ID in its
            // ReferencedClasses; the target itself is skipped by reference comparison, and break
            // ends only the inner loop.
            bool foundClass = false;
            foreach (IClassDefinition classDef in classList)
            {
                if (classDef != targetClassDef)
                {
                    foreach (IClassDefinition refClassDef in classDef.ReferencedClasses)
                    {
                        if (refClassDef.ID == targetClassDef.ID)
                        {
                            foundClass = true;
                            break;
                        }
                    }
                }
            }
            return foundClass;
        }

        /// <summary>
        /// Names of the classes the item hides, resolved through the open workspace.
        /// </summary>
        private List<string> GetNonVisibleClasses(IClassedItem classedItem)
        {
            List<IIdentifier> nonVisibleClassIdentifiers = GetNonVisibleClassIdentifiers(classedItem);
            return GetNonVisibleClassNames(nonVisibleClassIdentifiers);
        }

        /// <summary>
        /// Unlike ExtractItemsAndClasses, classes are looked up in the repository passed in,
        /// without the active-date step and without the lock; the order follows AppliedClasses.
        /// </summary>
        public static List<IClassDefinition> GetVisibleClasses(IClassedItem classedItem, IRepository classRepo)
        {
            List<IClassDefinition> visibleClasses = new List<IClassDefinition>();
            // Get the non-visible classes.
            List<IIdentifier> nonVisibleClasses = GetNonVisibleClassIdentifiers(classedItem);
            foreach (int classID in classedItem.AppliedClasses)
            {
                IClassDefinition classDef = (IClassDefinition)((IRepositoryQueryProcessor)classRepo).Find(typeof(IClassDefinition), classID);
                if (classDef != null)
                {
                    // Add the classes, if used and visible.
                    if (!nonVisibleClasses.Contains(classDef.CreateIdentifier()))
                    {
                        visibleClasses.Add(classDef);
                    }
                }
            }
            return visibleClasses;
        }

        /// <summary>
        /// Collects the identifiers held by any attribute named NonVisibleClasses whose definition
        /// is an array and whose value is an IIdentifier array. An exception ends the scan and
        /// returns what was found so far, and several class values can add the same identifier
        /// twice.
        /// </summary>
        public static List<IIdentifier> GetNonVisibleClassIdentifiers(IClassedItem classedItem)
        {
            List<IIdentifier> nonVisibleClasses = new List<IIdentifier>();
            try
            {
                foreach (IClassValue classValue in classedItem.ClassValues)
                {
                    foreach (IClassAttributeValue classAttrVal in classValue.ClassAttributeValues)
                    {
                        IClassAttributeDefinition classAttrDef = classAttrVal.ClassAttributeDefinition;
                        // ValueType.IsAssignableFrom(typeof(IIdentifier)) holds when the declared
                        // type is IIdentifier itself or a type IIdentifier converts to, such as
                        // object.
                        if (classAttrDef.IsArray && classAttrDef.ValueType.IsAssignableFrom(typeof(IIdentifier)) &&
                            classAttrVal.Value != null && typeof(IIdentifier[]).IsAssignableFrom(classAttrVal.Value.GetType()) &&
                            classAttrVal.ClassAttributeDefinition.Name == "NonVisibleClasses")
                        {
                            IIdentifier[] visibilityIdentity = classAttrVal.Value as IIdentifier[];
                            nonVisibleClasses.AddRange(visibilityIdentity);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return nonVisibleClasses;
        }

        private List<string> GetNonVisibleClassNames(List<IIdentifier> identifiers)
        {
            List<string> nonVisibleClasses = new List<string>();
            // Resolves names through the shared connection under the lock; while the workspace is
            // closed the list stays empty.
            lock (m_lock)
            {
                if (m_controlServices != null)
                {
                    IRepositoryItem item = null;
                    try
                    {
                        foreach (IIdentifier ident in identifiers)
                        {
                            item = m_controlServices.ParseIdentifier(ident.ToString()) as IRepositoryItem;
                            // Each name is kept once, and an exception stops the loop with the
                            // names found so far.
                            if (item != null && !nonVisibleClasses.Contains(item.Name))
                            {
                                nonVisibleClasses.Add(item.Name);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return nonVisibleClasses;
        }

#endregion
    }
}
