/*
 * Serves two groups of OPC UA nodes in this manager's namespaces: predefined nodes read from a
 * binary file and stored by NodeId (reloaded when the file changes), and nodes reached through
 * handles that Factory builds from a NodeId on demand. Read, HistoryRead and the
 * create-monitored-items call skip NodeIds that are predefined and resolve the rest to handles
 * through GetManagerHandle, claiming each request they take by marking it processed while holding
 * the shared m_lock. Data-change items are tracked by id and grouped per node, and the
 * SamplingGroupManager applies the resulting sampling changes after create, modify, delete and
 * mode changes. History reads check the request details, build HistoryReadRequest pages from each
 * node's stored history and keep unfinished pages in the session as continuation points.
 * CreateAddressSpace loads the predefined nodes and links the hierarchies root under the Objects
 * folder; predefined lookups find nothing before it, or the resource-based load, has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Security.Permissions;
using System.Reflection;
using System.Xml.Linq;
using Belnelia.Enterprise;
using Belnelia.Enterprise.Repository;
using Belnelia.BPC.Class;
using Belnelia.BPC.UnitOfMeasure;
using Belnelia.BPC.DataDefinition;
using Opc.Ua;
using Opc.Ua.Server;
using System.Security.Principal;
using Belnelia.BPC.Equipment;
using System.ServiceModel.Security;
using log4net;
using System.Threading;
using System.Collections;

namespace Belnelia.BPC.OpcUa.Server
{
    /// <summary>
    /// Implements the server's node-manager interfaces and is also the NodeIdFactory of its own
    /// system context, so NodeIds requested through that context come from New below.
    /// </summary>
    public class MmdmNodeManager : INodeManager2, INodeIdFactory, IDisposable
    {
        #region Constants
        /// <summary>
        /// Compared in HistoryRead with the version of the assembly that defines StandardServer;
        /// below 1.2 a processed read with a zero processing interval is given one interval
        /// spanning the whole requested range instead.
        /// </summary>
        internal readonly System.Version UA_SDK_VERSION_1_2 = new System.Version(1, 2);
        #endregion

        #region Private Fields
        /// <summary>
        /// The one lock of this manager: service methods hold it while touching predefined nodes,
        /// handle lookups and the monitored-item tables, the file-watcher reload takes it too, and
        /// Lock hands it out to other code.
        /// </summary>
        private object m_lock = new object();
        /// <summary>
        /// Upper limit for the queue size a client may request; the constructor replaces this
        /// initial 1000 with the server's MaxNotificationQueueSize when a server configuration is
        /// present.
        /// </summary>
        private uint m_maxQueueSize = 1000;

        /// <summary>
        /// Stays unconfigured, with an empty Path, until LoadPredefinedNodes first finds the
        /// predefined-nodes file; from then on it watches only that one file.
        /// </summary>
        private FileSystemWatcher m_predefinedNodesFileWatcher = new FileSystemWatcher();
        private IServerInternal m_server;
        /// <summary>
        /// Backing field of SystemContext: a private copy of the server's default context, so
        /// settings made on it stay within this manager.
        /// </summary>
        private ServerSystemContext m_systemContext;
        /// <summary>
        /// Parallel to m_namespaceIndexes: entry i of both arrays describes the same namespace, its
        /// URI here and its server index there.
        /// </summary>
        private string[] m_namespaceUris;
        /// <summary>
        /// The namespace-table indexes that IsNodeIdInNamespace accepts; a NodeId whose
        /// NamespaceIndex is none of these is not handled by this manager.
        /// </summary>
        private ushort[] m_namespaceIndexes;
        /// <summary>
        /// Data-change items keyed by the id taken from the server's global counter when each was
        /// created; DeleteMonitoredItem removes them again.
        /// </summary>
        private Dictionary<uint, IDataChangeMonitoredItem> m_monitoredItems;
        /// <summary>
        /// One MmdmMonitoredNode per NodeId, shared by data-change items and event subscriptions on
        /// that node; an entry is removed as soon as its last item goes away.
        /// </summary>
        private Dictionary<NodeId, MmdmMonitoredNode> m_monitoredNodes;
        /// <summary>
        /// Predefined nodes and all their descendants, each stored under its own NodeId; null until
        /// the first load adds a node, which is why readers check it for null.
        /// </summary>
        private NodeIdDictionary<NodeState> m_predefinedNodes;
        /// <summary>
        /// Nodes carrying an inverse HasNotifier reference to a node that is not predefined;
        /// ConditionRefresh on the Server object collects events from these. Created lazily by
        /// AddRootNotifier.
        /// </summary>
        private List<NodeState> m_rootNotifiers;
        /// <summary>
        /// Reference-counted cache of fetched nodes, created lazily by AddNodeToComponentCache;
        /// keyed by a handle's RootId when it has a component path and by its NodeId otherwise.
        /// </summary>
        private Dictionary<NodeId, CacheEntry> m_componentCache;
        /// <summary>
        /// Owns the sampling of data-change items; creates, modifications, deletions and mode
        /// changes are reported to it, and ApplyChanges makes the reported changes take effect.
        /// </summary>
        private SamplingGroupManager m_samplingGroupManager;
        /// <summary>
        /// Settings read from the application configuration's extension, or a default instance when
        /// the extension is absent.
        /// </summary>
        private MmdmOpcUaConfiguration m_configuration;
        /// <summary>
        /// Reader of each classed item, keyed by the item's ID, so GetValueReader adds an item to
        /// its reader only once.
        /// </summary>
        System.Collections.Generic.Dictionary<int, LiveValueReader> m_liveValueDict = new System.Collections.Generic.Dictionary<int, LiveValueReader>();
        /// <summary>
        /// One LiveValueReader per repository, shared by every classed item that comes from that
        /// repository.
        /// </summary>
        System.Collections.Generic.Dictionary<IRepository, LiveValueReader> m_liveValueRepoDict = new System.Collections.Generic.Dictionary<IRepository, LiveValueReader>();
        /// <summary>
        /// Static, so the branch-to-index map is shared by all instances; keys compare ignoring
        /// case under the current culture, so branches that differ only in case map to one index.
        /// </summary>
        private static Dictionary<string, ushort> m_namespacesMap = new Dictionary<string, ushort>(System.StringComparer.CurrentCultureIgnoreCase);
        #endregion

        #region Private Static Fields
        private static readonly ILog diagnosticLog = LogManager.GetLogger(typeof(MmdmNodeManager));
        #endregion

        #region Constructors, Destructor, Initialization
        /// <summary>
        /// Builds the manager's own context and namespace entries, reads the configuration and sets
        /// up the sampling group manager. The server passed in must already be usable, since its
        /// default context and namespace table are read here.
        /// </summary>
        public MmdmNodeManager(IServerInternal server, ApplicationConfiguration configuration)
        {
            LogHelper.Entering(diagnosticLog, log4net.Core.Level.Debug, false, null);
            this.m_server = server;
            // Copied first, so the NodeIdFactory assignment below changes only this manager's
            // context.
            this.SystemContext = this.m_server.DefaultSystemContext.Copy();
            this.SystemContext.NodeIdFactory = this;
            // Needs m_server assigned, because each URI is looked up in, or appended to, the
            // server's namespace table.
            SetNamespaces(Namespaces.NamespaceUris);
            // ParseExtension yields null when the configuration carries no such extension; the
            // manager then runs with default settings.
            m_configuration = configuration.ParseExtension<MmdmOpcUaConfiguration>();
            if (m_configuration == null)
            {
                m_configuration = new MmdmOpcUaConfiguration();
            }

            m_monitoredItems = new Dictionary<uint, IDataChangeMonitoredItem>();
            m_monitoredNodes = new Dictionary<NodeId, MmdmMonitoredNode>();

            m_maxQueueSize = 1000;

            // Without a server configuration the default of 1000 stays.
            if (configuration != null && configuration.ServerConfiguration != null)
            {
                // The configured int is cast to uint; a configured 500, for example, later caps a
                // request for 2000 entries at 500.
                m_maxQueueSize = (uint)configuration.ServerConfiguration.MaxNotificationQueueSize;
            }
            // create the default sampling group manager.
            m_samplingGroupManager = new SamplingGroupManager(server, this, m_maxQueueSize, configuration.ServerConfiguration.AvailableSamplingRates);
        }

        /// <summary>
        /// Disposes the sampling group manager through Utils.SilentDispose before the watcher and
        /// the predefined nodes are released.
        /// </summary>
        public void Dispose()
        {
            Utils.SilentDispose(m_samplingGroupManager);
            Dispose(true);
        }
        /// <summary>
        /// Only the disposing path frees anything; the watcher is disposed first, which stops its
        /// change events before the predefined nodes are disposed and cleared.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_predefinedNodesFileWatcher.Dispose();
                DeleteAddressSpace();
            }
        }

        /// <summary>
        /// Registers each URI with the server and records its index both in m_namespaceIndexes and
        /// in the static Namespaces.NamespaceIndex at the same position, which therefore needs room
        /// for as many entries as there are URIs. A null array leaves m_namespaceIndexes unset.
        /// </summary>
        private void SetNamespaces(string[] namespaceUrls)
        {
            m_namespaceUris = namespaceUrls;
            if (m_namespaceUris != null)
            {
                m_namespaceIndexes = new ushort[m_namespaceUris.Length];
                for (int ii = 0; ii < m_namespaceUris.Length; ii++)
                {
                    // GetIndexOrAppend returns the existing index of a known URI and appends an
                    // unknown one; in a table holding entries 0 to 2 a new URI becomes index 3.
                    m_namespaceIndexes[ii] = this.m_server.NamespaceUris.GetIndexOrAppend(m_namespaceUris[ii]);
                    Namespaces.NamespaceIndex[ii] = m_namespaceIndexes[ii];
                }
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Resolves a NodeId of this manager to its handle, reusing the handle the caller's cache
        /// already holds; a cache entry that exists but is null is overwritten with a new handle.
        /// Callers create a fresh cache per service call, so handles are shared only within one
        /// call. A null NodeId or one outside the namespaces gives null.
        /// </summary>
        private INodeHandle GetManagerHandle(ServerSystemContext context, NodeId nodeId, IDictionary<NodeId, INodeHandle> cache)
        {
            // not supported if the node id is null
            INodeHandle result = null;
            lock (m_lock)
            {
                // check for existing handle.
                if (!Validate(nodeId))
                    return null;

                bool foundInCache = cache.ContainsKey(nodeId);
                if (foundInCache)
                    result = cache[nodeId];

                if (result == null)
                {
                    // The handle gets its own context copy carrying the caller's session, identity
                    // and tables, so work done through the handle later uses the requesting
                    // session's settings.
                    result = Factory.CreateNodeHandleFromNodeId(SystemContextCopy(context), nodeId, this);
                    if (foundInCache)
                        cache[nodeId] = result;
                    else
                        cache.Add(nodeId, result);
                }
            }
            return result;
        }

        /// <summary>
        /// True only for a non-null NodeId whose namespace index belongs to this manager.
        /// </summary>
        private bool Validate(NodeId nodeId)
        {
            // check for null.
            if (NodeId.IsNull(nodeId))
            {
                return false;
            }

            return IsNodeIdInNamespace(nodeId);
        }

        /// <summary>
        /// Linear scan over the namespace indexes: with namespaces at indexes 3 and 4, a NodeId in
        /// namespace 4 passes and one in namespace 0 fails.
        /// </summary>
        public bool IsNodeIdInNamespace(NodeId nodeId)
        {
            if (NodeId.IsNull(nodeId))
            {
                return false;
            }

            // check that node id is in a valid namespace.
            for (int i = 0; i < m_namespaceUris.Length; i++)
            {
                if (nodeId.NamespaceIndex == m_namespaceIndexes[i])
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Accepts only MmdmNodeHandle instances; any other handle type, including the SDK
        /// NodeHandle used for predefined nodes, yields null. The monitored-item calls use this to
        /// tell their own items from those of other managers.
        /// </summary>
        private INodeHandle IsHandleInNamespace(object managerHandle)
        {
            INodeHandle handle = managerHandle as MmdmNodeHandle;
            if (handle != null)
            {
                // check that node id is in a namespace.
                if (false == IsNodeIdInNamespace(handle.NodeId))
                    handle = null;
            }
            return handle;
        }
        /// <summary>
        /// Predefined-node counterpart of IsHandleInNamespace: passes only an SDK NodeHandle whose
        /// NodeId lies in this manager's namespaces.
        /// </summary>
        private NodeHandle IsPredefinedHandleInNamespace(object managerHandle)
        {

            NodeHandle handle = managerHandle as NodeHandle;
            if (handle != null)
            {
                // check that node id is in a namespace.
                if (false == IsNodeIdInNamespace(handle.NodeId))
                    handle = null;
            }
            return handle;
        }


        /// <summary>
        /// Looks the branch up in the static map and, the first time, registers it as a URI in the
        /// context's namespace table and remembers the index. Later calls for the same branch, in
        /// any letter case, return the stored index without touching the table.
        /// </summary>
        public ushort GetNamespaceIndexByBranch(string branch)
        {
            ushort result = 0;
            if (!m_namespacesMap.TryGetValue(branch, out result))
            {
                result = SystemContext.NamespaceUris.GetIndexOrAppend(branch);
                m_namespacesMap[branch] = result;
            }
            return result;
        }
        /// <summary>
        /// The argument is not consulted: every call resolves the fixed hierarchies branch, the
        /// hierarchies namespace URI followed by "/Hierarchies".
        /// </summary>
        public ushort GetNamespaceIndexByBranchType(Type branchType)
        {
            return GetNamespaceIndexByBranch(Namespaces.HierarchiesNamespace + "/Hierarchies");
        }

        /// <summary>
        /// Inverse mapping for the single supported namespace: only Namespaces.HierarchiesIndex
        /// maps to HierarchiesNodeHandle, and any other index throws BadInvalidArgument naming that
        /// index.
        /// </summary>
        public Type GetBranchTypeByNamespaceIndex(ushort index)
        {
            if (index == Namespaces.HierarchiesIndex)
                return typeof(HierarchiesNodeHandle);
            throw new ServiceResultException(new ServiceResult(StatusCodes.BadInvalidArgument, string.Format("Invalid namespace index {0}", index), Namespaces.HierarchiesNamespace + "/"));
        }


        /// <summary>
        /// Turns one browsed reference into a ReferenceDescription for Browse. Absolute targets
        /// come back without target attributes, or are dropped when a node class mask is set
        /// because their class cannot be checked. A reference that does not carry its target node
        /// comes back marked Unfiltered; otherwise the mask is applied and the target's class,
        /// names and type definition are filled in.
        /// </summary>
        private ReferenceDescription GetReferenceDescription(IReference reference, ContinuationPoint continuationPoint)
        {
            ReferenceDescription description = new ReferenceDescription();
            description.NodeId = reference.TargetId;
            // The forward flag is the negation of IsInverse.
            description.SetReferenceType(continuationPoint.ResultMask, reference.ReferenceTypeId, !reference.IsInverse);

            // return unfiltered results.
            if (reference.TargetId.IsAbsolute)
            {
                // don't support type definition, super type or model hierarchy.
                if (continuationPoint.NodeClassMask != 0)
                {
                    return null;
                }
                return description;
            }

            NodeState target = null;

            NodeStateReference nodeStateReference = reference as NodeStateReference;
            if (nodeStateReference != null)
            {
                target = nodeStateReference.Target;
            }

            // fill in the target node attributes.
            // this prevents the client from needing to read attributes from multiple opc servers.
            if (target == null)
            {
                description.Unfiltered = true;
                return description;
            }

            // apply any node class masks.
            if (continuationPoint.NodeClassMask != 0 && ((continuationPoint.NodeClassMask & (uint)target.NodeClass) == 0))
            {
                // The mask is a bit set of node classes: with mask 3 (Object 1 | Variable 2) a
                // Method target (4) gives 3 & 4 = 0 and is dropped, while a Variable gives 2 and
                // is kept.
                return null;
            }

            NodeId typeDefinition = null;

            // Only instances have a type definition; for a type node the TypeDefinition field
            // stays null.
            BaseInstanceState instance = target as BaseInstanceState;

            if (instance != null)
            {
                typeDefinition = instance.TypeDefinitionId;
            }

            description.SetTargetAttributes(
                continuationPoint.ResultMask,
                target.NodeClass,
                target.BrowseName,
                target.DisplayName,
                typeDefinition);

            return description;
        }
        /// <summary>
        /// Returns the live-value reader of a classed item, creating and caching it on the first
        /// request. The repository comes from the item's QueryProcessor, and a second item of the
        /// same repository gets the reader already stored for that repository. The item is then
        /// added to the reader and remembered by ID, so later calls with the same ID return the
        /// cached reader without calling AddItem again.
        /// </summary>
        public LiveValueReader GetValueReader(Belnelia.BPC.Class.IClassedItem classedItem)
        {
            LiveValueReader reader = null;
            if (classedItem == null)
                throw new ArgumentNullException("classedItem");
            if (!m_liveValueDict.ContainsKey(classedItem.ID))
            {
                ClassedItem cItem = classedItem as ClassedItem;
                if (cItem != null)
                {
                    IClassedItemRepository repo = cItem.QueryProcessor as IClassedItemRepository;
                    if (repo != null)
                    {
                        UnderlyingSystem usys = new UnderlyingSystem(SystemContext);

                        if (m_liveValueRepoDict.ContainsKey(repo))
                        {
                            reader = m_liveValueRepoDict[repo];

                        }
                        else
                        {
                            // A new reader takes the repository and the control services of an
                            // UnderlyingSystem built on this manager's context.
                            reader = new LiveValueReader(repo, usys.ControlServices);
                            m_liveValueRepoDict[repo] = reader;
                        }
                    }
                }
                reader.AddItem(classedItem);
                m_liveValueDict[classedItem.ID] = reader;
            }
            else
            {
                reader = m_liveValueDict[classedItem.ID];
            }
            return reader;

        }

        /// <summary>
        /// Hands out m_lock itself, so code that locks on it is serialized with this manager's
        /// service calls and file-watcher reloads.
        /// </summary>
        public object Lock
        {
            get
            {
                return m_lock;
            }
        }

        /// <summary>
        /// Starts from a copy of this manager's context, which keeps NodeIdFactory pointing here,
        /// and overlays the caller's operation, session, identity, locales, namespace and server
        /// tables, type table and encodeable factory. A null context gives the plain copy.
        /// </summary>
        private ServerSystemContext SystemContextCopy(ServerSystemContext context)
        {
            ServerSystemContext systemContext = SystemContext.Copy();

            if (context != null)
            {
                systemContext.OperationContext = context.OperationContext;
                systemContext.SessionId = context.SessionId;
                systemContext.UserIdentity = context.UserIdentity;
                systemContext.PreferredLocales = context.PreferredLocales;
                systemContext.NamespaceUris = context.NamespaceUris;
                systemContext.ServerUris = context.ServerUris;
                systemContext.TypeTable = context.TypeTable;
                systemContext.EncodeableFactory = context.EncodeableFactory;
            }
            return systemContext;
        }

        /// <summary>
        /// Set once in the constructor to a private copy of the server's default context;
        /// per-operation copies are made from it.
        /// </summary>
        public ServerSystemContext SystemContext
        {
            get
            {
                return m_systemContext;
            }
            set
            {
                m_systemContext = value;
            }
        }


        /// <summary>
        /// Reads the predefined nodes from UnderlyingSystem.PredefinedNodesFilePath; when the file
        /// does not exist the collection comes back empty and no watcher is set up. The first
        /// successful read also points the watcher at that file, so later writes to it trigger a
        /// reload.
        /// </summary>
        private NodeStateCollection LoadPredefinedNodes(ISystemContext context)
        {
            NodeStateCollection predefinedNodes = new NodeStateCollection();

            UnderlyingSystem usys = new UnderlyingSystem(null);
            usys.ControlServices.ToString();
            string fileName = UnderlyingSystem.PredefinedNodesFilePath;
            if (File.Exists(fileName))
            {
                // This FileStream constructor lets other processes share the file only for
                // reading, so opening fails while another process holds it open for writing; the
                // reload handler logs that and waits for the next change event.
                using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    predefinedNodes.LoadFromBinary(context, fs, true);
                }
                // An empty Path marks a watcher not yet set up, so repeated loads neither
                // reconfigure it nor attach the handlers twice.
                if (string.IsNullOrEmpty(m_predefinedNodesFileWatcher.Path))
                {
                    m_predefinedNodesFileWatcher.EnableRaisingEvents = false;
                    // Directory and file name are split out of the full path, so only that one
                    // file raises events; the Created handler covers the file being replaced by a
                    // new one.
                    m_predefinedNodesFileWatcher.Path = Path.GetDirectoryName(fileName);
                    m_predefinedNodesFileWatcher.Filter = Path.GetFileName(fileName);
                    m_predefinedNodesFileWatcher.EnableRaisingEvents = true;
                    m_predefinedNodesFileWatcher.Changed += predefinedNodesFileWatcher_Changed;
                    m_predefinedNodesFileWatcher.Created += predefinedNodesFileWatcher_Changed;
                }
            }

            return predefinedNodes;
        }

        /// <summary>
        /// A reload adds or replaces nodes by NodeId. Nodes that left the file stay in the
        /// dictionary, and external references found during the reload are discarded. It runs on
        /// the watcher's thread under the lock the readers take; a file that cannot be read yet
        /// (still being written) is read again on its next change.
        /// </summary>
        void predefinedNodesFileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            lock (m_lock)
            {
                try
                {
                    LoadPredefinedNodes(SystemContext, new Dictionary<NodeId, IList<IReference>>());
                }
                catch (Exception exc)
                {
                    LogHelper.ErrorException(diagnosticLog, false, "The predefined nodes could not be reloaded.", exc);
                }
            }
        }

        /// <summary>
        /// Null until the first predefined node is added.
        /// </summary>
        private NodeIdDictionary<NodeState> PredefinedNodes
        {
            get
            {
                return m_predefinedNodes;
            }
        }

        /// <summary>
        /// Wraps a known predefined node in a new SDK NodeHandle that is already validated and
        /// carries the node, so ValidateNode returns it at once. NodeIds outside the namespaces or
        /// not among the predefined nodes give null; a new handle is built on each call.
        /// </summary>
        private NodeHandle GetManagerHandleForPredefinedNodes(ServerSystemContext context, NodeId nodeId)
        {
            // not supported if the node id is null

            lock (m_lock)
            {
                NodeHandle handle;

                // check that node id is in a valid namespace.
                if (!IsNodeIdInNamespace(nodeId))
                    return null;

                // check if is a known predefined node.
                NodeState node = FindPredefinedNode(nodeId, null);

                if (node != null)
                {
                    handle = new NodeHandle();

                    handle.NodeId = nodeId;
                    handle.Validated = true;
                    handle.Node = node;

                    return handle;
                }
            }
            return null;
        }

        /// <summary>
        /// A handle already validated returns its node straight away; otherwise the caches are
        /// searched and a hit marks the handle validated. On a miss the handle's current Node is
        /// returned unchanged, which may be null.
        /// </summary>
        private NodeState ValidateNode(ServerSystemContext context, NodeHandle handle, IDictionary<NodeId, NodeState> cache)
        {
            // not valid if no handle.
            if (handle == null)
            {
                return null;
            }

            // quickcheck for already validated if possible.
            if (handle.Validated)
            {
                return handle.Node;
            }

            // find node in cache.
            NodeState node = FindNodeInCache(context, handle, cache);

            if (node != null)
            {
                handle.Node = node;
                handle.Validated = true;
                return handle.Node;
            }

            return handle.Node;
        }

        /// <summary>
        /// Searches in this order: the per-call cache by NodeId, the per-call cache by RootId
        /// followed by a symbolic-name search along the component path, then the permanent
        /// component cache. A null per-call cache skips the first two steps; null from here means
        /// no cache held the node.
        /// </summary>
        protected virtual NodeState FindNodeInCache(ServerSystemContext context, NodeHandle handle, IDictionary<NodeId, NodeState> cache)
        {
            NodeState node = null;

            // not valid if no handle.
            if (handle == null)
            {
                return null;
            }

            // already validated.
            if (handle.Validated)
            {
                return handle.Node;
            }

            NodeId rootId = handle.RootId;

            // check for node in cache.
            if (cache != null)
            {
                // check if this is a root that has already been fetched.
                if (cache.TryGetValue(handle.NodeId, out node))
                {
                    return node;
                }

                // check if the node exists in the cache as a root with the component path.
                if (!string.IsNullOrEmpty(handle.ComponentPath) && cache.TryGetValue(rootId, out node))
                {
                    node = node.FindChildBySymbolicName(context, handle.ComponentPath);

                    if (node != null)
                    {
                        return node;
                    }
                }
            }

            // check permanent cache of fetched components.
            node = LookupNodeInComponentCache(context, handle);

            if (node != null)
            {
                return node;
            }

            // validation will be completed after the attributes are read.
            return null;
        }

        /// <summary>
        /// Marks the handle validated with the given node and, when a per-call cache is supplied,
        /// stores the node under the handle's NodeId so later lookups in the same call hit it.
        /// </summary>
        protected virtual NodeState ValidationComplete(ServerSystemContext context, NodeHandle handle, NodeState node, IDictionary<NodeId, NodeState> cache)
        {
            handle.Node = node;
            handle.Validated = true;

            // update cache.
            if (cache != null)
            {
                // check for root node.
                if (handle != null)
                {
                    cache[handle.NodeId] = node;
                }
            }

            return node;
        }


        /// <summary>
        /// Read-only lookup: a handle with a component path finds its cached root under RootId and
        /// searches for the child by symbolic name, while a handle without one finds its node under
        /// NodeId. Reference counts are not changed.
        /// </summary>
        protected NodeState LookupNodeInComponentCache(ISystemContext context, NodeHandle handle)
        {
            lock (Lock)
            {
                if (m_componentCache == null)
                {
                    return null;
                }

                CacheEntry entry = null;

                if (!string.IsNullOrEmpty(handle.ComponentPath))
                {
                    if (m_componentCache.TryGetValue(handle.RootId, out entry))
                    {
                        return entry.Entry.FindChildBySymbolicName(context, handle.ComponentPath);
                    }
                }
                else
                {
                    if (m_componentCache.TryGetValue(handle.NodeId, out entry))
                    {
                        return entry.Entry;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Undoes one AddNodeToComponentCache: the count of the entry under the same key (RootId
        /// for component paths, NodeId otherwise) drops by one and the entry is removed at zero, so
        /// a node added twice needs two removals. A null handle or an absent cache is ignored.
        /// </summary>
        protected void RemoveNodeFromComponentCache(ISystemContext context, NodeHandle handle)
        {
            lock (Lock)
            {
                if (handle == null)
                {
                    return;
                }

                if (m_componentCache != null)
                {
                    NodeId key = handle.NodeId;
                    if (!string.IsNullOrEmpty(handle.ComponentPath))
                    {
                        key = handle.RootId;
                    }

                    CacheEntry entry = null;
                    if (m_componentCache.TryGetValue(key, out entry))
                    {
                        entry.RefCount--;

                        if (entry.RefCount == 0)
                        {
                            m_componentCache.Remove(key);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One cached node together with the number of AddNodeToComponentCache calls not yet
        /// matched by RemoveNodeFromComponentCache.
        /// </summary>
        private class CacheEntry
        {
            public int RefCount;
            public NodeState Entry;
        }

        /// <summary>
        /// Adds a node to the permanent component cache or counts another user of an entry already
        /// there. For a handle with a component path the whole hierarchy root is kept under RootId,
        /// and an existing root answers with the child found by symbolic name. For other handles an
        /// existing entry's node is returned instead of the argument, so callers must use the
        /// returned node. A null handle caches nothing.
        /// </summary>
        protected NodeState AddNodeToComponentCache(ISystemContext context, NodeHandle handle, NodeState node)
        {
            lock (Lock)
            {
                if (handle == null)
                {
                    return node;
                }

                if (m_componentCache == null)
                {
                    m_componentCache = new Dictionary<NodeId, CacheEntry>();
                }

                if (!string.IsNullOrEmpty(handle.ComponentPath))
                {

                    CacheEntry entry = null;

                    if (m_componentCache.TryGetValue(handle.RootId, out entry))
                    {
                        entry.RefCount++;

                        if (!string.IsNullOrEmpty(handle.ComponentPath))
                        {
                            return entry.Entry.FindChildBySymbolicName(context, handle.ComponentPath);
                        }

                        return entry.Entry;
                    }

                    // When GetHierarchyRoot gives null nothing is cached, but the node is still
                    // returned; a new entry starts at a count of 1.
                    NodeState root = node.GetHierarchyRoot();

                    if (root != null)
                    {
                        entry = new CacheEntry();
                        entry.RefCount = 1;
                        entry.Entry = root;
                        m_componentCache.Add(handle.RootId, entry);
                    }

                    return node;
                }

                CacheEntry existingEntry = null;

                // Adding the same NodeId twice leaves one entry with RefCount 2 and returns the
                // node stored by the first call.
                if (m_componentCache.TryGetValue(handle.NodeId, out existingEntry))
                {
                    existingEntry.RefCount++;
                    return existingEntry.Entry;
                }

                CacheEntry newEntry = new CacheEntry();
                newEntry.RefCount = 1;
                newEntry.Entry = node;

                m_componentCache.Add(handle.NodeId, newEntry);
                return node;
            }
        }
        #endregion
        #region INodeManager Members




        /// <summary>
        /// Adds references that other managers hold toward nodes of this one. Only keys that are
        /// not predefined and resolve to a handle with a NodeState receive them; other keys are
        /// skipped. Each reference keeps its own type, direction and target.
        /// </summary>
        public void AddReferences(IDictionary<NodeId, IList<IReference>> references)
        {
            IDictionary<NodeId, INodeHandle> cache = new Dictionary<NodeId, INodeHandle>();
            lock (m_lock)
            {
                foreach (KeyValuePair<NodeId, IList<IReference>> current in references)
                {
                    INodeHandle handle = null;
                    if (FindPredefinedNode(current.Key, null) == null)
                    {
                        handle = GetManagerHandle(SystemContext, current.Key, cache);
                    }
                    if ((handle == null) || (handle.NodeState == null))
                    {
                        continue;
                    }
                    foreach (IReference reference in current.Value)
                    {
                        handle.NodeState.AddReference(reference.ReferenceTypeId, reference.IsInverse, reference.TargetId);
                    }
                }
            }
        }




        /// <summary>
        /// Handles one browse step for nodes of this manager. The source comes from the
        /// continuation point's node handle, trying an MmdmNodeHandle first and a predefined
        /// NodeHandle second. The browser is stored in continuationPoint.Data so a later call
        /// resumes where this one stopped. When the result limit is reached the pending reference
        /// is pushed back and the continuation point kept; when the browser runs out the
        /// continuation point is disposed and set to null, telling the caller that browsing is
        /// complete.
        /// </summary>
        public void Browse(OperationContext context, ref ContinuationPoint continuationPoint, IList<ReferenceDescription> references)
        {
            // validate parameters.
            if (continuationPoint == null) throw new ArgumentNullException("continuationPoint");
            if (references == null) throw new ArgumentNullException("references");

            // check access to browse/read hierarchy.
            ServerSystemContext systemContext = SystemContext.Copy(context);

            // Throws for unknown views, or views with a timestamp or version, before any node is
            // looked at.
            ValidateViewDescription(systemContext, continuationPoint.View);

            // check if the node is valid.
            INodeBrowser browser = null;
            lock (m_lock)
            {
                NodeState source = null;
                MmdmNodeHandle handle;

                // check for custom handle.
                if (IsHandleInNamespace(continuationPoint.NodeToBrowse) != null)
                {
                    handle = continuationPoint.NodeToBrowse as MmdmNodeHandle;

                    if (handle != null)
                    {
                        // validate the source node.
                        if (Validate(handle.NodeId))
                        {
                            source = handle.NodeState;
                        }
                    }
                }

                // check for predefined node.
                if (source == null)
                {
                    // check if in predefined cache.
                    NodeHandle predefinedHandle = IsPredefinedHandleInNamespace(continuationPoint.NodeToBrowse);

                    if (predefinedHandle != null)
                    {
                        source = ValidateNode(systemContext, predefinedHandle, null);
                    }
                }

                // nothing to do.
                if (source == null)
                {
                    throw new ServiceResultException(StatusCodes.BadNodeIdUnknown);
                }

                if (!IsNodeInView(systemContext, continuationPoint, source))
                {
                    throw new ServiceResultException(StatusCodes.BadNodeNotInView);
                }

                // Data is set only when continuing an earlier call; the first call builds the
                // browser with the requested reference type, subtype flag and direction.
                browser = continuationPoint.Data as INodeBrowser;

                if (browser == null)
                {
                    continuationPoint.Data = browser = source.CreateBrowser(
                        systemContext,
                        continuationPoint.View,
                        continuationPoint.ReferenceTypeId,
                        continuationPoint.IncludeSubtypes,
                        continuationPoint.BrowseDirection,
                        null,
                        null,
                        false);
                }

                // fetch next reference.
                IReference reference = browser.Next();

                // Descriptions that come back null use up no result slot. With MaxResultsToReturn
                // 2 and three matching references, two are added, the third is pushed back and the
                // method returns; the next call adds it from the same browser.
                while (reference != null)
                {
                    // convert to description.
                    ReferenceDescription description = GetReferenceDescription(reference, continuationPoint);

                    if (description != null)
                    {
                        // check for limits.
                        if (continuationPoint.MaxResultsToReturn != 0 && references.Count >= continuationPoint.MaxResultsToReturn)
                        {
                            browser.Push(reference);
                            return;
                        }

                        references.Add(description);
                    }

                    // fetch next reference.
                    reference = browser.Next();
                }

                // done with the continuation point.
                continuationPoint.Dispose();
                // A null continuation point tells the caller that none has to be returned to the
                // client.
                continuationPoint = null;
            }
        }

        #region INodeIdFactory Members

        /// <summary>
        /// Called for nodes created through this manager's context: the NodeId comes from the
        /// handle that Factory builds for the node's present NodeId.
        /// </summary>
        public NodeId New(ISystemContext context, NodeState node)
        {
            return Factory.CreateNodeHandleFromNodeId(context, node.NodeId, this).NodeId;
        }

        #endregion
        /// <summary>
        /// The default view is accepted without checks. Any other view must be a predefined
        /// ViewState, with its timestamp at DateTime.MinValue and its version at 0; otherwise the
        /// matching Bad status is thrown.
        /// </summary>
        protected virtual void ValidateViewDescription(ServerSystemContext context, ViewDescription view)
        {
            // check for valid view.
            if (ViewDescription.IsDefault(view))
            {
                return;
            }

            ViewState viewToCheck = (ViewState)FindPredefinedNode(view.ViewId, typeof(ViewState));

            if (viewToCheck == null)
            {
                throw new ServiceResultException(StatusCodes.BadViewIdUnknown);
            }

            // timestamps views are no longer supported.
            if (view.Timestamp != DateTime.MinValue)
            {
                throw new ServiceResultException(StatusCodes.BadViewTimestampInvalid);
            }

            // versions views are no longer supported.
            if (view.ViewVersion != 0)
            {
                throw new ServiceResultException(StatusCodes.BadViewVersionInvalid);
            }
        }

        /// <summary>
        /// A missing continuation point or the default view puts every node in view; otherwise the
        /// decision goes to the overload taking the view id.
        /// </summary>
        protected virtual bool IsNodeInView(ServerSystemContext context, ContinuationPoint continuationPoint, NodeState node)
        {
            if (continuationPoint == null || ViewDescription.IsDefault(continuationPoint.View))
            {
                return true;
            }

            return IsNodeInView(context, continuationPoint.View.ViewId, node);
        }

        protected virtual bool IsNodeInView(ServerSystemContext context, NodeId viewId, NodeState node)
        {
            ViewState viewToCheck = (ViewState)FindPredefinedNode(viewId, typeof(ViewState));

            if (viewToCheck != null)
            {
                return true;
            }

            return false;
        }

        protected virtual bool IsReferenceInView(ServerSystemContext context, ContinuationPoint continuationPoint, IReference reference)
        {
            return true;
        }

        /// <summary>
        /// Variant of GetReferenceDescription that also applies the view, dropping references and
        /// target nodes outside it. A target the reference does not carry is looked up through
        /// GetManagerHandle and ValidateNode before the attributes are filled in.
        /// </summary>
        protected virtual ReferenceDescription GetReferenceDescription(ServerSystemContext context, Dictionary<NodeId, NodeState> cache, IReference reference, ContinuationPoint continuationPoint)
        {
            m_systemContext.Copy(context);
            ReferenceDescription description = new ReferenceDescription();
            description.NodeId = reference.TargetId;
            description.SetReferenceType(continuationPoint.ResultMask, reference.ReferenceTypeId, !reference.IsInverse);

            // check if reference is in the view.
            if (!IsReferenceInView(context, continuationPoint, reference))
            {
                return null;
            }

            // return unfiltered results.
            if (reference.TargetId.IsAbsolute)
            {
                // don't support type definition, super type or model hierarchy.
                if (continuationPoint.NodeClassMask != 0)
                {
                    return null;
                }

                return description;
            }

            NodeState target = null;

            NodeStateReference nodeStateReference = reference as NodeStateReference;

            if (nodeStateReference != null)
            {
                target = nodeStateReference.Target;
            }

            if (target == null)
            {
                // get the target node.
                NodeHandle handle = GetManagerHandle(context, (NodeId)reference.TargetId, null) as NodeHandle;

                if (handle != null)
                {
                    target = ValidateNode(context, handle, null);
                }
            }

            // fill in the target node attributes.
            // this prevents the client from needing to read attributes from multiple opc servers.
            if (target == null)
            {
                description.Unfiltered = true;
                return description;
            }

            // apply any node class masks.
            if (continuationPoint.NodeClassMask != 0 && ((continuationPoint.NodeClassMask & (uint)target.NodeClass) == 0))
            {
                return null;
            }

            // check if the node is in the view.
            if (!IsNodeInView(context, continuationPoint, target))
            {
                return null;
            }

            NodeId typeDefinition = null;

            BaseInstanceState instance = target as BaseInstanceState;

            if (instance != null)
            {
                typeDefinition = instance.TypeDefinitionId;
            }

            description.SetTargetAttributes(
                continuationPoint.ResultMask,
                target.NodeClass,
                target.BrowseName,
                target.DisplayName,
                typeDefinition);

            return description;
        }

        /// <summary>
        /// Method calls are not served by this manager; every call throws BadNotImplemented.
        /// </summary>
        public void Call(OperationContext context, IList<CallMethodRequest> methodsToCall, IList<CallMethodResult> results, IList<ServiceResult> errors)
        {
            throw new ServiceResultException(StatusCodes.BadNotImplemented);
        }

        /// <summary>
        /// Builds the address space at server start: loads the predefined nodes from the file,
        /// collecting in externalReferences the references other managers must add, then adds a
        /// reference from the Objects folder to the hierarchies root so clients can browse into
        /// this manager from there.
        /// </summary>
        public void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences)
        {
            lock (m_lock)
            {
                int startTickCount = LogHelper.Entering(diagnosticLog, log4net.Core.Level.Debug, false, null);

                // Runs first so the reverse references of the predefined nodes are already in
                // externalReferences before the Objects folder entry is extended.
                this.LoadPredefinedNodes(SystemContext, externalReferences);

                IList<IReference> references = null;

                // The Objects folder's list may already hold entries from the predefined nodes; a
                // new list is created only when none exists.
                if (!externalReferences.TryGetValue(ObjectIds.ObjectsFolder, out references))
                {
                    externalReferences[ObjectIds.ObjectsFolder] = references = new List<IReference>();
                }

                // The hierarchies root is not a predefined node; its handle comes from Factory on
                // this manager's context.
                MmdmNodeHandle hierarchiesHandle = Factory.CreateHierarchiesNodeHandle(SystemContext, this);
                // A forward reference (isInverse false): the Objects folder organizes the
                // hierarchies root.
                references.Add(new NodeStateReference(ReferenceTypeIds.Organizes, false, hierarchiesHandle.NodeId));
                LogHelper.Exiting(diagnosticLog, log4net.Core.Level.Debug, false, startTickCount);
            }

        }

        /// <summary>
        /// Same steps as the file-based load, but the nodes come from an embedded resource of the
        /// given assembly. It does not take m_lock itself.
        /// </summary>
        public void LoadPredefinedNodes(ISystemContext context, Assembly assembly, string resourcePath, IDictionary<NodeId, IList<IReference>> externalReferences)
        {
            if (m_predefinedNodes == null)
            {
                m_predefinedNodes = new NodeIdDictionary<NodeState>();
            }

            NodeStateCollection predefinedNodes = new NodeStateCollection();
            predefinedNodes.LoadFromResource(context, resourcePath, assembly, true);

            for (int ii = 0; ii < predefinedNodes.Count; ii++)
            {
                AddPredefinedNode(context, predefinedNodes[ii]);
            }

            // add reverse references to external nodes.
            AddReverseReferences(externalReferences);
        }
        /// <summary>
        /// Adds every node from the predefined-nodes file, then recomputes reverse references over
        /// all predefined nodes. Called by CreateAddressSpace and by the file-watcher reload, both
        /// holding m_lock.
        /// </summary>
        private void LoadPredefinedNodes(ISystemContext context, IDictionary<NodeId, IList<IReference>> externalReferences)
        {

            NodeStateCollection predefinedNodes = LoadPredefinedNodes(context);

            for (int ii = 0; ii < predefinedNodes.Count; ii++)
            {
                AddPredefinedNode(context, predefinedNodes[ii]);
            }

            // add reverse references to external nodes.
            AddReverseReferences(externalReferences);
        }
        /// <summary>
        /// Returns its argument unchanged, so predefined nodes are stored exactly as loaded.
        /// </summary>
        private NodeState AddBehaviourToPredefinedNode(ISystemContext context, NodeState predefinedNode)
        {
            return predefinedNode;
        }

        /// <summary>
        /// Stores the node under its NodeId, replacing any earlier node with that id, registers
        /// type nodes in the server's type tree and recurses into all children, so every descendant
        /// is reachable by its own NodeId. A root notifier with the same NodeId is replaced by the
        /// new instance.
        /// </summary>
        private void AddPredefinedNode(ISystemContext context, NodeState node)
        {
            if (m_predefinedNodes == null)
            {
                m_predefinedNodes = new NodeIdDictionary<NodeState>();
            }

            node = AddBehaviourToPredefinedNode(context, node);

            // save in dictionary.
            m_predefinedNodes[node.NodeId] = node;

            // add to type tree.
            BaseTypeState type = node as BaseTypeState;

            if (type != null)
            {
                AddTypesToTypeTree(type);
            }

            // update the root notifiers.
            if (m_rootNotifiers != null)
            {
                for (int ii = 0; ii < m_rootNotifiers.Count; ii++)
                {
                    // update collection if the notifier has been redefined.
                    if (m_rootNotifiers[ii].NodeId == node.NodeId)
                    {
                        m_rootNotifiers[ii] = node;

                        // The Server object's entry is replaced, but it gets no event hook and no
                        // HasNotifier reference to itself.
                        if (node.NodeId == Opc.Ua.ObjectIds.Server)
                        {
                            break;
                        }

                        // Events reported by the redefined notifier go to OnReportEvent and on to
                        // the server.
                        node.OnReportEvent = OnReportEvent;

                        if (!node.ReferenceExists(ReferenceTypeIds.HasNotifier, true, Opc.Ua.ObjectIds.Server))
                        {
                            node.AddReference(ReferenceTypeIds.HasNotifier, true, Opc.Ua.ObjectIds.Server);
                        }

                        break;
                    }
                }
            }

            // recusively process children.
            List<BaseInstanceState> children = new List<BaseInstanceState>();
            // Children are collected after the parent is stored, so the parent's entry exists
            // before any child is added.
            node.GetChildren(context, children);

            for (int ii = 0; ii < children.Count; ii++)
            {
                AddPredefinedNode(context, children[ii]);
            }
        }
        /// <summary>
        /// Walks all predefined nodes, not only the ones just loaded. Variables without a value get
        /// the default for their data type and rank. For each local reference it records encodings,
        /// adds the opposite reference to a predefined target once, registers root notifiers and
        /// hands references into other namespaces to externalReferences. Example: predefined A with
        /// a forward Organizes reference to predefined B leaves B with an inverse Organizes
        /// reference to A.
        /// </summary>
        private void AddReverseReferences(IDictionary<NodeId, IList<IReference>> externalReferences)
        {
            if (m_predefinedNodes == null)
            {
                return;
            }

            foreach (NodeState node in m_predefinedNodes.Values)
            {
                // initialize null values.
                BaseVariableState variable = node as BaseVariableState;

                if (variable != null && variable.Value == null)
                {
                    variable.Value = Opc.Ua.TypeInfo.GetDefaultValue(variable.DataType, variable.ValueRank, m_server.TypeTree);
                }

                // add reverse references.
                IList<IReference> references = new List<IReference>();
                node.GetReferences(SystemContext, references);
                for (int ii = 0; ii < references.Count; ii++)
                {
                    IReference reference = references[ii];

                    // Null or absolute targets cannot be resolved locally, and HasSubtype links
                    // are not mirrored here.
                    if (reference.TargetId == null || reference.TargetId.IsAbsolute || reference.ReferenceTypeId == ReferenceTypeIds.HasSubtype)
                    {
                        continue;
                    }

                    // Named as the source of the reverse reference about to be built, which is the
                    // target of this reference.
                    NodeId sourceId = (NodeId)reference.TargetId;

                    // An inverse HasEncoding on an encoding node points at its data type, so the
                    // type tree learns this encoding for that data type.
                    if (reference.IsInverse && reference.ReferenceTypeId == ReferenceTypeIds.HasEncoding)
                    {
                        m_server.TypeTree.AddEncoding(sourceId, node.NodeId);
                    }

                    NodeState target = FindPredefinedNode(sourceId, null);

                    if (target != null)
                    {
                        // The existence check keeps repeated loads from stacking duplicate reverse
                        // references.
                        if (!target.ReferenceExists(reference.ReferenceTypeId, !reference.IsInverse, node.NodeId))
                        {
                            target.AddReference(reference.ReferenceTypeId, !reference.IsInverse, node.NodeId);
                        }

                        continue;
                    }

                    // A node whose notifier is not predefined becomes a root notifier.
                    if (reference.IsInverse && reference.ReferenceTypeId == ReferenceTypeIds.HasNotifier)
                    {
                        AddRootNotifier(node);
                    }

                    // Targets in this manager's own namespaces that are not predefined get no
                    // reverse reference.
                    if (!IsNodeIdInNamespace(sourceId))
                    {
                        AddExternalReference(sourceId, reference.ReferenceTypeId, !reference.IsInverse, node.NodeId, externalReferences);
                    }
                }
            }
        }

        /// <summary>
        /// Adds an external reference to the dictionary.
        /// </summary>
        private void AddExternalReference(NodeId sourceId, NodeId referenceTypeId, bool isInverse, NodeId targetId, IDictionary<NodeId, IList<IReference>> externalReferences)
        {
            // The source's list is created on first use; the new entry points back at targetId
            // with the direction passed in, which the caller has already flipped.
            IList<IReference> references = null;

            if (!externalReferences.TryGetValue(sourceId, out references))
            {
                externalReferences[sourceId] = references = new List<IReference>();
            }

            references.Add(new ReferenceNode() { ReferenceTypeId = referenceTypeId, IsInverse = isInverse, TargetId = targetId });
        }

        /// <summary>
        /// Adds the type and all subtypes to the type tree in the server.
        /// </summary>
        private void AddTypesToTypeTree(BaseTypeState type)
        {
            // check if has required attributes.
            if (!NodeId.IsNull(type.SuperTypeId) && !m_server.TypeTree.IsKnown(type.SuperTypeId))
            {
                // Unknown supertypes are registered first when they are predefined, so a subtype
                // is added after its parent. Example: T derives from S, S from a known base; S is
                // added, then T.
                AddTypesToTypeTree(type.SuperTypeId);
            }

            // Reference types are registered together with their browse name; all other types as
            // plain subtypes.
            if (type.NodeClass != NodeClass.ReferenceType)
            {
                m_server.TypeTree.AddSubtype(type.NodeId, type.SuperTypeId);
            }
            else
            {
                m_server.TypeTree.AddReferenceSubtype(type.NodeId, type.SuperTypeId, type.BrowseName);
            }
        }
        /// <summary>
        /// Adds the type and all subtypes to the type tree in the server.
        /// </summary>
        private void AddTypesToTypeTree(NodeId typeId)
        {
            // Only a predefined node that is a type can be registered; any other id stops the
            // climb up the supertype chain.
            NodeState type = FindPredefinedNode(typeId, null);

            if (type == null)
            {
                return;
            }

            BaseTypeState node = type as BaseTypeState;

            if (node != null)
            {
                AddTypesToTypeTree(node);
            }
        }

        /// <summary>
        /// Linear scan returning the first node, in the dictionary's enumeration order, whose
        /// namespace index and display name both match; null when none matches or nothing is
        /// loaded.
        /// </summary>
        public NodeState FindPredefinedNode(string displayName, uint namespaceIndex)
        {
            NodeState result = null;

            if (PredefinedNodes != null)
            {
                foreach (NodeState state in PredefinedNodes.Values)
                {
                    if (state.NodeId.NamespaceIndex != namespaceIndex)
                        continue;

                    if (state.DisplayName != displayName)
                        continue;

                    result = state;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Dictionary lookup by NodeId; with expectedType set, a node that is not an instance of
        /// that type (subclasses count) is treated as not found. A null NodeId or an empty manager
        /// gives null.
        /// </summary>
        public NodeState FindPredefinedNode(NodeId nodeId, System.Type expectedType)
        {
            if (nodeId == null)
            {
                return null;
            }

            NodeState result = null;

            if (PredefinedNodes != null)
            {
                PredefinedNodes.TryGetValue(nodeId, out result);

                if (result != null && expectedType != null)
                {
                    if (!expectedType.IsInstanceOfType(result))
                    {
                        result = null;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Creates data-change items for nodes of this manager in two passes. The first pass, under
        /// the lock, claims each unprocessed request whose NodeId is not predefined and resolves to
        /// a handle, marks it processed and presets its error. The second pass creates the items
        /// one by one, taking the lock per item. ApplyChanges runs once at the end; when nothing
        /// was claimed the method returns before it.
        /// </summary>
        public void CreateMonitoredItems(OperationContext context, uint subscriptionId, double publishingInterval, TimestampsToReturn timestampsToReturn, IList<MonitoredItemCreateRequest> itemsToCreate, IList<ServiceResult> errors, IList<MonitoringFilterResult> filterResults, IList<IMonitoredItem> monitoredItems, ref long globalIdCounter)
        {
            ServerSystemContext systemContext = SystemContext.Copy(context);
            IDictionary<NodeId, INodeHandle> cache = new Dictionary<NodeId, INodeHandle>();
            // Keyed by the request's position, so errors, filter results and items are written
            // back to the same index.
            IDictionary<int, INodeHandle> nodesToProcess = new Dictionary<int, INodeHandle>();
            List<IMonitoredItem> processedItems = new List<IMonitoredItem>();
            lock (m_lock)
            {
                for (int ii = 0; ii < itemsToCreate.Count; ii++)
                {
                    MonitoredItemCreateRequest itemToCreate = itemsToCreate[ii];

                    // skip items that have already been processed.
                    if (itemToCreate.Processed)
                    {
                        continue;
                    }

                    // check for valid handle.
                    ReadValueId itemToMonitor = itemToCreate.ItemToMonitor;

                    INodeHandle handle = null;

                    // Predefined NodeIds are left unclaimed here, for other node managers.
                    if (FindPredefinedNode(itemToMonitor.NodeId, null) == null)
                    {
                        handle = GetManagerHandle(systemContext, itemToMonitor.NodeId, cache);
                    }

                    // invalid node.
                    if (handle == null)
                    {
                        continue;
                    }

                    // found a node to process.
                    itemToCreate.Processed = true;
                    // The preset stays only for claimed items that the second pass skips because
                    // their handle has no NodeId.
                    errors[ii] = StatusCodes.BadNodeIdUnknown;
                    nodesToProcess.Add(ii, handle);
                }
                // check if something to do.
                if (nodesToProcess.Count == 0)
                {
                    return;
                }
            }

            foreach (int index in nodesToProcess.Keys)
            {
                INodeHandle handle = nodesToProcess[index];
                MonitoringFilterResult filterError = null;
                IMonitoredItem monitoredItem = null;
                // Taken per item rather than for the whole loop, so other calls can run between
                // two items.
                lock (m_lock)
                {
                    if (handle.NodeId == null)
                        continue;
                    MonitoredItemCreateRequest itemToCreate = itemsToCreate[index];

                    // create the monitored item.
                    errors[index] = CreateMonitoredItem(
                        context,
                        handle,
                        subscriptionId,
                        publishingInterval,
                        context.DiagnosticsMask,
                        timestampsToReturn,
                        itemToCreate,
                        ref globalIdCounter,
                        out filterError,
                        out monitoredItem);

                }

                // The filter result is stored even when creation failed; the item itself only when
                // its status is not Bad.
                filterResults[index] = filterError;

                // save the monitored item.
                if (!ServiceResult.IsBad(errors[index]))
                {
                    monitoredItems[index] = monitoredItem;
                    processedItems.Add(monitoredItem);
                }
            }

            OnCreateMonitoredItemsComplete(systemContext, processedItems);
        }

        /// <summary>
        /// ApplyChanges runs once for the whole batch rather than once per item.
        /// </summary>
        private void OnCreateMonitoredItemsComplete(ServerSystemContext context, IList<IMonitoredItem> monitoredItems)
        {
            // check if something to do.
            if (m_samplingGroupManager != null)
            {

                // apply any changes.
                m_samplingGroupManager.ApplyChanges();
            }
        }

        /// <summary>
        /// Creates one data-change item: revises sampling interval and queue size, validates the
        /// filter, takes a new id from the global counter, queues the initial value, registers the
        /// item by id and under its node, and starts sampling. A filter error returns before an id
        /// is taken.
        /// </summary>
        private ServiceResult CreateMonitoredItem(OperationContext context, INodeHandle handle, uint subscriptionId, double publishingInterval, DiagnosticsMasks diagnosticsMasks, TimestampsToReturn timestampsToReturn, MonitoredItemCreateRequest itemToCreate, ref long globalIdCounter, out MonitoringFilterResult filterError, out IMonitoredItem monitoredItem)
        {
            // initialize out parameters.
            filterError = null;
            monitoredItem = null;

            // make a copy of the system context for the node being accessed.
            ServerSystemContext systemContext = SystemContext.Copy(context);

            MonitoringParameters parameters = itemToCreate.RequestedParameters;

            double samplingInterval = itemToCreate.RequestedParameters.SamplingInterval;

            // A negative request falls back to the publishing interval: requested -1 with 500 ms
            // publishing and a MinimumSamplingInterval of 1000 gives 500, then 1000. A value of
            // double.MaxValue becomes one year, 365·24·3 600 000 = 31 536 000 000 ms.
            if (samplingInterval < 0)
            {
                samplingInterval = publishingInterval;
            }

            // need to apply special rules for EU information.
            if (itemToCreate.ItemToMonitor.AttributeId == Attributes.Value)
            {
                // The minimum applies only to the Value attribute of a variable.
                BaseVariableState variable = handle.NodeState as BaseVariableState;

                if (variable != null)
                {
                    if (samplingInterval < variable.MinimumSamplingInterval)
                    {
                        samplingInterval = variable.MinimumSamplingInterval;
                    }
                }
            }

            // check if no live data.
            if (samplingInterval == double.MaxValue)
            {
                // set interval to historical value.
                samplingInterval = 365 * 24 * 3600000.0;
            }

            // assign a queue size.
            uint queueSize = itemToCreate.RequestedParameters.QueueSize;

            // A request for 5000 with a maximum of 1000 gives 1000; smaller requests, including 0,
            // pass unchanged.
            if (queueSize > m_maxQueueSize)
            {
                queueSize = m_maxQueueSize;
            }

            // validate filter.
            Range range = null;
            MonitoringFilter filterToUse = null;
            MonitoringFilterResult filterResult = null;

            // On success filterToUse and range carry the accepted filter and, for percent
            // deadbands, the EURange.
            ServiceResult error = ValidateMonitoringFilter(
                context,
                handle,
                itemToCreate.ItemToMonitor.AttributeId,
                samplingInterval,
                queueSize,
                parameters.Filter,
                out filterToUse,
                out range,
                out filterResult);

            // check for error.
            if (ServiceResult.IsBad(error))
            {
                return error;
            }

            // create a globally unique identifier.
            uint monitoredItemId = Utils.IncrementIdentifier(ref globalIdCounter);

            // create a monitored item.
            MonitoredItem datachangeItem = new MonitoredItem(
                m_server,
                this,
                handle,
                subscriptionId,
                monitoredItemId,
                context.Session,
                itemToCreate.ItemToMonitor,
                diagnosticsMasks,
                timestampsToReturn,
                itemToCreate.MonitoringMode,
                itemToCreate.RequestedParameters.ClientHandle,
                filterToUse,
                filterToUse,
                range,
                samplingInterval,
                queueSize,
                itemToCreate.RequestedParameters.DiscardOldest,
                samplingInterval
                );

            // queue the initial value.
            DataValue value = ReadValue(systemContext, itemToCreate.ItemToMonitor.AttributeId, itemToCreate.ItemToMonitor.ParsedIndexRange, itemToCreate.ItemToMonitor.DataEncoding, handle, error);
            // A read of an invalid attribute queues nothing; any other result, Bad statuses
            // included, is queued as the first notification.
            if (value.StatusCode != StatusCodes.BadAttributeIdInvalid)
                datachangeItem.QueueValue(value, null);

            monitoredItem = datachangeItem;

            // add to the lookup tables.
            m_monitoredItems.Add(monitoredItemId, datachangeItem);

            // add to the monitored nodes.            
            MmdmMonitoredNode monitoredNode = null;
            // One monitored node per NodeId is shared by all items on it; the handle keeps a link
            // to it, which SetMonitoringMode uses later.
            if (!m_monitoredNodes.TryGetValue(handle.NodeId, out monitoredNode))
            {
                m_monitoredNodes[handle.NodeId] = monitoredNode = new MmdmMonitoredNode(this, handle.NodeState);
            }
            handle.MonitoredNode = monitoredNode;
            monitoredNode.Add(datachangeItem);

            // tell the sampling group manager about the new monitored item.
            m_samplingGroupManager.StartMonitoring(context, datachangeItem);

            // return initial condition.
            return error;
        }

        /// <summary>
        /// Reads one attribute through a handle into a new DataValue that starts Good and null,
        /// stamped with the server time now and source time DateTime.MinValue. The Value of unit,
        /// range and class-attribute handles is taken directly from their states; every other case
        /// goes through the node's ReadAttribute. A Bad status other than BadAttributeIdInvalid
        /// ends up in the value's StatusCode. The error parameter is passed by value, so the
        /// caller's variable never changes.
        /// </summary>
        private DataValue ReadValue(ServerSystemContext systemContext, uint attributeId, NumericRange parsedIndexRange, QualifiedName dataEncoding, INodeHandle handle, ServiceResult error)
        {
            DataValue result = new DataValue();
            result.Value = null;
            result.ServerTimestamp = DateTime.UtcNow;
            result.SourceTimestamp = DateTime.MinValue;
            result.StatusCode = StatusCodes.Good;
            // Unit and range handles build a fresh property state on each read and take its Value.
            if (attributeId == Attributes.Value && handle is UomNodeHandle)
            {

                result.Value = Factory.CreateUomPropertyState((UomNodeHandle)handle, null).Value;
            }
            else if (attributeId == Attributes.Value && handle is UomRangeNodeHandle)
            {

                result.Value = Factory.CreateUomRangePropertyState((UomRangeNodeHandle)handle, null).Value;
            }
            else if (attributeId == Attributes.Value && handle is ClassAttributeNodeHandle)
            {
                ClassAttributeNodeHandle attributeHandle = (ClassAttributeNodeHandle)handle;
                // For an analog item holding an ISample, the sample's Time and SampleTime become
                // the server and source timestamps and its Value the value; any other content is
                // returned as it is.
                AnalogItemState targetNode = attributeHandle.NodeState as AnalogItemState;
                if (targetNode != null)
                {
                    Belnelia.BPC.DataDefinition.ISample sample = targetNode.Value as Belnelia.BPC.DataDefinition.ISample;
                    if (sample != null)
                    {
                        result.ServerTimestamp = sample.Time;
                        result.SourceTimestamp = sample.SampleTime;
                        result.Value = sample.Value;
                    }
                    else
                    {
                        result.Value = targetNode.Value;
                    }
                    // The node's own StatusCode replaces the default Good.
                    result.StatusCode = targetNode.StatusCode;
                }
                else if (attributeHandle.NodeState is PropertyState)
                {
                    result.Value = ((PropertyState)attributeHandle.NodeState).Value;
                    result.StatusCode = ((PropertyState)attributeHandle.NodeState).StatusCode;
                }
            }
            else
            {
                // A handle without a NodeState reads as BadNodeIdUnknown.
                NodeState source = handle.NodeState;

                if (source == null)
                {
                    error = StatusCodes.BadNodeIdUnknown;
                }
                else
                    error = source.ReadAttribute(systemContext, attributeId, parsedIndexRange, dataEncoding, result);

                if (ServiceResult.IsBad(error))
                {
                    if (error.StatusCode != StatusCodes.BadAttributeIdInvalid)
                    {
                        result.StatusCode = error.StatusCode;
                        error = ServiceResult.Good;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the attribute the item monitors and queues it; the error passed along is the
        /// Uncertain status set here, since ReadValue cannot change it.
        /// </summary>
        private void ReadInitialValue(ServerSystemContext context, INodeHandle handle, MonitoredItem monitoredItem)
        {
            ServiceResult error = StatusCodes.Uncertain;
            DataValue initialValue = ReadValue(context, monitoredItem.AttributeId, monitoredItem.IndexRange, monitoredItem.DataEncoding, handle, error);
            monitoredItem.QueueValue(initialValue, error);
        }

        private void OnMonitoredItemCreated(ServerSystemContext context, NodeHandle handle, MonitoredItem monitoredItem)
        {
        }

        /// <summary>
        /// Accepts no filter, or a DataChangeFilter on the Value attribute of a variable. Deadband
        /// None is taken as is; Absolute and Percent need a numeric data type, and Percent also
        /// needs an EURange property holding a Range, returned through range. Anything else gives
        /// BadMonitoredItemFilterUnsupported. The result out parameter is null in every case.
        /// </summary>
        private StatusCode ValidateMonitoringFilter(OperationContext context, INodeHandle handle, uint attributeId, double samplingInterval, uint queueSize, ExtensionObject filter, out MonitoringFilter filterToUse, out Range range, out MonitoringFilterResult result)
        {
            // make a copy of the system context for the operation.
            ServerSystemContext systemContext = SystemContext.Copy(context);

            range = null;
            filterToUse = null;
            result = null;

            if (ExtensionObject.IsNull(filter))
            {
                // no filter always valid.
                return StatusCodes.Good;
            }

            // unsupported filter.
            DataChangeFilter datachangeFilter = ExtensionObject.ToEncodeable(filter) as DataChangeFilter;

            if (datachangeFilter == null)
            {
                // type is not supported.
                return StatusCodes.BadMonitoredItemFilterUnsupported;
            }

            // can only support a filter for the value attribute.
            if (attributeId != Attributes.Value)
            {
                return StatusCodes.BadMonitoredItemFilterUnsupported;
            }

            // get the variable.
            BaseVariableState variable = handle.NodeState as BaseVariableState;

            if (variable == null)
            {
                return StatusCodes.BadMonitoredItemFilterUnsupported;
            }

            // simple case.
            if (datachangeFilter.DeadbandType == (uint)DeadbandType.None)
            {
                filterToUse = datachangeFilter;
                return StatusCodes.Good;
            }

            // check if the variable supports filters.
            if (!m_server.TypeTree.IsTypeOf(variable.DataType, Opc.Ua.DataTypeIds.Number))
            {
                return StatusCodes.BadMonitoredItemFilterUnsupported;
            }

            // check if the absolute deadband filter is valid.
            if (datachangeFilter.DeadbandType == (uint)DeadbandType.Absolute)
            {
                filterToUse = datachangeFilter;
                return StatusCodes.Good;
            }

            // check if the percent deadband filter is valid.
            if (datachangeFilter.DeadbandType == (uint)DeadbandType.Percent)
            {
                // A variable with an EURange of 0 to 200 and a 10 percent deadband is accepted,
                // and that Range goes out through range.
                PropertyState euInformation = handle.NodeState.FindChild(systemContext, Opc.Ua.BrowseNames.EURange) as PropertyState;

                if (euInformation == null)
                {
                    return StatusCodes.BadMonitoredItemFilterUnsupported;
                }

                range = euInformation.Value as Range;

                if (range == null)
                {
                    return StatusCodes.BadMonitoredItemFilterUnsupported;
                }

                filterToUse = datachangeFilter;
                return StatusCodes.Good;
            }

            return StatusCodes.BadMonitoredItemFilterUnsupported;
        }

        /// <summary>
        /// Moves an aggregate filter within what the server can serve: the processing interval is
        /// raised to at least the sampling interval and the aggregate manager's minimum, and the
        /// start time moves forward so at most queueSize intervals lie before now. Example:
        /// queueSize 10 with a 1000 ms interval keeps the start no earlier than 9 seconds ago.
        /// </summary>
        private StatusCode ReviseAggregateFilter(ServerSystemContext context, NodeHandle handle, double samplingInterval, uint queueSize, ServerAggregateFilter filterToUse)
        {
            if (filterToUse.ProcessingInterval < samplingInterval)
            {
                filterToUse.ProcessingInterval = samplingInterval;
            }

            if (filterToUse.ProcessingInterval < m_server.AggregateManager.MinimumProcessingInterval)
            {
                filterToUse.ProcessingInterval = m_server.AggregateManager.MinimumProcessingInterval;
            }

            DateTime earlieststartTime = DateTime.UtcNow.AddMilliseconds(-(long)(queueSize - 1) * filterToUse.ProcessingInterval);

            if (earlieststartTime > filterToUse.StartTime)
            {
                filterToUse.StartTime = earlieststartTime;
            }

            // A filter asking for server defaults gets the aggregate manager's default
            // configuration.
            if (filterToUse.AggregateConfiguration.UseServerCapabilitiesDefaults)
            {
                filterToUse.AggregateConfiguration = m_server.AggregateManager.GetDefaultConfiguration(null);
            }

            return StatusCodes.Good;
        }

        /// <summary>
        /// Modifies items created by this manager; only items whose handle is an MmdmNodeHandle in
        /// this manager's namespaces are claimed, leaving other handle types to other managers.
        /// Errors and filter results are written only for claimed items.
        /// </summary>
        public void ModifyMonitoredItems(OperationContext context, TimestampsToReturn timestampsToReturn, IList<IMonitoredItem> monitoredItems, IList<MonitoredItemModifyRequest> itemsToModify, IList<ServiceResult> errors, IList<MonitoringFilterResult> filterResults)
        {
            // make a copy of the system context for the current operation
            ServerSystemContext systemContext = SystemContext.Copy(context);
            List<IMonitoredItem> processedItems = new List<IMonitoredItem>();
            lock (m_lock)
            {
                // The loop runs over monitoredItems and reads itemsToModify at the same index, so
                // both lists must be aligned.
                for (int ii = 0; ii < monitoredItems.Count; ii++)
                {
                    MonitoredItemModifyRequest itemToModify = itemsToModify[ii];

                    // skip items that have already been processed.
                    if (itemToModify.Processed)
                    {
                        continue;
                    }

                    // skip items that are not valid.
                    if (monitoredItems[ii] == null)
                    {
                        continue;
                    }

                    // check if the item is a custom item.
                    INodeHandle handle = IsHandleInNamespace(monitoredItems[ii].ManagerHandle);

                    // process the custom item.
                    if (handle != null)
                    {
                        itemToModify.Processed = true;

                        MonitoringFilterResult filterError = null;

                        errors[ii] = ModifyMonitoredItem(
                            context,
                            context.DiagnosticsMask,
                            timestampsToReturn,
                            monitoredItems[ii],
                            itemToModify,
                            handle,
                            out filterError);

                        filterResults[ii] = filterError;

                        if (ServiceResult.IsGood(errors[ii]))
                        {
                            processedItems.Add(monitoredItems[ii]);
                        }
                    }
                }
            }

            OnModifyMonitoredItemsComplete(systemContext, processedItems);
        }

        private void OnModifyMonitoredItemsComplete(ServerSystemContext context, IList<IMonitoredItem> monitoredItems)
        {
        }

        /// <summary>
        /// Revises interval and queue as CreateMonitoredItem does, except that a negative sampling
        /// interval keeps the item's current one: 1000 ms with -1 requested stays 1000 ms. After
        /// the filter is validated the item's attributes change, the sampling group manager is
        /// told, and on success ApplyChanges runs for this item. The item must be a MonitoredItem,
        /// as those made by CreateMonitoredItem are.
        /// </summary>
        private ServiceResult ModifyMonitoredItem(OperationContext context, DiagnosticsMasks diagnosticsMasks, TimestampsToReturn timestampsToReturn, IMonitoredItem monitoredItem, MonitoredItemModifyRequest itemToModify, INodeHandle handle, out MonitoringFilterResult filterResult)
        {
            // make a copy of the system context for the current operation
            ServerSystemContext systemContext = SystemContext.Copy(context);
            filterResult = null;
            MonitoredItem datachangeItem = monitoredItem as MonitoredItem;

            MonitoringParameters parameters = itemToModify.RequestedParameters;

            double currentSamplingInterval = datachangeItem.SamplingInterval;

            double samplingInterval = itemToModify.RequestedParameters.SamplingInterval;

            if (samplingInterval < 0)
            {
                samplingInterval = currentSamplingInterval;
            }

            // need to apply special rules for EU information.
            if (datachangeItem.AttributeId == Attributes.Value)
            {
                BaseVariableState variable = handle.NodeState as BaseVariableState;

                if (variable != null)
                {
                    if (samplingInterval < variable.MinimumSamplingInterval)
                    {
                        samplingInterval = variable.MinimumSamplingInterval;
                    }
                }
            }

            // check if no live data.
            if (samplingInterval == double.MaxValue)
            {
                // set interval to historical value.
                samplingInterval = 365 * 24 * 3600000.0;
            }

            // assign a queue size.
            uint queueSize = itemToModify.RequestedParameters.QueueSize;

            // Same cap as at creation.
            if (queueSize > m_maxQueueSize)
            {
                queueSize = m_maxQueueSize;
            }

            // validate filter.
            Range range = null;
            MonitoringFilter filterToUse = null;

            ServiceResult error = ValidateMonitoringFilter(
                context,
                handle,
                datachangeItem.AttributeId,
                samplingInterval,
                queueSize,
                parameters.Filter,
                out filterToUse,
                out range,
                out filterResult);

            // check for error.
            if (ServiceResult.IsBad(error))
            {
                return error;
            }

            // modify attributes.
            error = datachangeItem.ModifyAttributes(
                diagnosticsMasks,
                timestampsToReturn,
                itemToModify.RequestedParameters.ClientHandle,
                filterToUse,
                filterToUse,
                range,
                samplingInterval,
                queueSize,
                itemToModify.RequestedParameters.DiscardOldest);

            // tell the sampling group manager about the modified monitored item.
            if (ServiceResult.IsGood(error))
            {
                error = m_samplingGroupManager.ModifyMonitoredItem(
                    context,
                    timestampsToReturn,
                    datachangeItem,
                    itemToModify,
                    range);

                if (ServiceResult.IsGood(error))
                {
                    //call event handler for modifyed items
                    OnMonitoredItemModified(context, handle, datachangeItem);
                }
            }

            return error;
        }

        /// <summary>
        /// Runs ApplyChanges after each modified item, while the create, delete and mode-change
        /// batches run it once at their end.
        /// </summary>
        private void OnMonitoredItemModified(OperationContext context, INodeHandle handle, MonitoredItem monitoredItem)
        {
            if (m_samplingGroupManager != null)
            {
                // apply any changes.
                m_samplingGroupManager.ApplyChanges();
            }
        }

        /// <summary>
        /// Claims only this manager's items, as ModifyMonitoredItems does, deletes each and then
        /// applies the sampling changes once for the batch.
        /// </summary>
        public void DeleteMonitoredItems(OperationContext context, IList<IMonitoredItem> monitoredItems, IList<bool> processedItems, IList<ServiceResult> errors)
        {
            // make a copy of the system context for the current operation
            ServerSystemContext systemContext = SystemContext.Copy(context);
            List<IMonitoredItem> processedItemsLst = new List<IMonitoredItem>();
            lock (m_lock)
            {
                for (int ii = 0; ii < monitoredItems.Count; ii++)
                {
                    // skip items that have already been processed.
                    if (processedItems[ii])
                    {
                        continue;
                    }

                    // skip items that are not valid.
                    if (monitoredItems[ii] == null)
                    {
                        continue;
                    }

                    // check if the item is a custom item.
                    INodeHandle handle = IsHandleInNamespace(monitoredItems[ii].ManagerHandle);

                    // process the custom item.
                    if (handle != null)
                    {
                        processedItems[ii] = true;

                        errors[ii] = DeleteMonitoredItem(systemContext, monitoredItems[ii], handle);

                        if (ServiceResult.IsGood(errors[ii]))
                        {
                            processedItemsLst.Add(monitoredItems[ii]);
                        }
                    }
                }
            }

            OnDeleteMonitoredItemsComplete(systemContext, processedItemsLst);
        }

        private void OnDeleteMonitoredItemsComplete(ServerSystemContext context, IList<IMonitoredItem> monitoredItems)
        {
            // check if something changed.
            if (m_samplingGroupManager != null)
            {
                // apply any changes.
                m_samplingGroupManager.ApplyChanges();
            }
        }

        /// <summary>
        /// Removes the item from its node group, dropping the group once empty, then from the id
        /// table, and finally stops its sampling. It reports Good whether or not the tables held
        /// the item.
        /// </summary>
        private ServiceResult DeleteMonitoredItem(ServerSystemContext context, IMonitoredItem monitoredItem, INodeHandle handle)
        {
            MonitoredItem datachangeItem = monitoredItem as MonitoredItem;

            // update monitored node.
            MmdmMonitoredNode monitoredNode = null;

            if (m_monitoredNodes.TryGetValue(handle.NodeId, out monitoredNode))
            {
                monitoredNode.Remove(datachangeItem);

                if (!monitoredNode.HasMonitoredItems)
                {
                    m_monitoredNodes.Remove(handle.NodeId);
                }
            }

            m_monitoredItems.Remove(monitoredItem.Id);

            //call event handler for deleted items
            OnMonitoredItemDeleted(context, handle, datachangeItem);

            return ServiceResult.Good;
        }

        private void OnMonitoredItemDeleted(ServerSystemContext context, INodeHandle handle, MonitoredItem monitoredItem)
        {
            // tell the sampling group manager to stop monitoring the item.
            m_samplingGroupManager.StopMonitoring(monitoredItem);
        }

        /// <summary>
        /// Same claiming as the delete call; only items whose handle is an MmdmNodeHandle are
        /// changed here.
        /// </summary>
        public void SetMonitoringMode(OperationContext context, MonitoringMode monitoringMode, IList<IMonitoredItem> monitoredItems, IList<bool> processedItems, IList<ServiceResult> errors)
        {
            // make a copy of the system context for the current operation.
            ServerSystemContext systemContext = SystemContext.Copy(context);
            List<IMonitoredItem> processedItemsLst = new List<IMonitoredItem>();
            lock (m_lock)
            {
                for (int ii = 0; ii < monitoredItems.Count; ii++)
                {
                    // skip items that have already been processed.
                    if (processedItems[ii])
                    {
                        continue;
                    }

                    // skip items that are not valid.
                    if (monitoredItems[ii] == null)
                    {
                        continue;
                    }

                    // check if the item is a mmdm item.
                    INodeHandle handle = IsHandleInNamespace(monitoredItems[ii].ManagerHandle);

                    // process the mmdm item.
                    if (handle != null)
                    {
                        processedItems[ii] = true;

                        errors[ii] = SetMonitoringMode(context, monitoredItems[ii], monitoringMode, handle);

                        if (ServiceResult.IsGood(errors[ii]))
                        {
                            processedItemsLst.Add(monitoredItems[ii]);
                        }
                    }
                }
            }

            OnSetMonitoringModeComplete(systemContext, processedItemsLst);
        }

        private void OnSetMonitoringModeComplete(ServerSystemContext context, IList<IMonitoredItem> monitoredItems)
        {
            if (m_samplingGroupManager != null)
            {
                // apply any changes.
                m_samplingGroupManager.ApplyChanges();
            }
        }

        /// <summary>
        /// Sets the new mode and informs the sampling group manager even when the mode did not
        /// change. Going from Disabled to Reporting first queues the node's current value through
        /// the monitored node linked to the handle when the item was created. Returns Good in every
        /// case.
        /// </summary>
        private ServiceResult SetMonitoringMode(OperationContext context, IMonitoredItem monitoredItem, MonitoringMode monitoringMode, INodeHandle handle)
        {
            // get the system context to use.
            ServerSystemContext systemContext = SystemContext.Copy(context);

            // change the monitoring mode.
            MonitoredItem monitoredItemMmdm = monitoredItem as MonitoredItem;
            MonitoringMode previousMode = monitoredItemMmdm.SetMonitoringMode(monitoringMode);

            // check for reporting after disabled mode.
            if (monitoringMode == MonitoringMode.Reporting && previousMode == MonitoringMode.Disabled)
            {
                // force a sample to be collected the next time the sampling manager checks the state of the items.
                handle.MonitoredNode.QueueValue(systemContext, handle.NodeState, monitoredItemMmdm);
            }

            // update the sampling group manager.
            m_samplingGroupManager.ModifyMonitoring(context, monitoredItemMmdm);

            // update monitoring mode if changed.
            if (previousMode != monitoringMode)
            {
                OnMonitoringModeChanged(context, handle, monitoredItemMmdm, previousMode, monitoringMode);
            }

            return ServiceResult.Good;
        }

        private void OnMonitoringModeChanged(OperationContext context, INodeHandle handle, MonitoredItem monitoredItem, MonitoringMode previousMode, MonitoringMode monitoringMode)
        {
        }
        /// <summary>
        /// Disposes and clears the predefined nodes under the lock; root notifiers, monitored nodes
        /// and the component cache are left as they are.
        /// </summary>
        public void DeleteAddressSpace()
        {
            lock (m_lock)
            {
                // free any predefined nodes.
                if (m_predefinedNodes != null)
                {
                    foreach (NodeState node in m_predefinedNodes.Values)
                    {
                        Utils.SilentDispose(node);
                    }

                    m_predefinedNodes.Clear();
                }
            }
        }

        /// <summary>
        /// Returns, rather than throws, BadNotImplemented.
        /// </summary>
        public ServiceResult DeleteReference(object sourceHandle, NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId, bool deleteBidirectional)
        {
            return StatusCodes.BadNotImplemented;
        }

        /// <summary>
        /// Looks up predefined nodes first, so their NodeIds get a validated SDK NodeHandle; other
        /// NodeIds in this manager's namespaces get a Factory handle, and foreign or null NodeIds
        /// give null. The cache is local, so a new handle is built on every call.
        /// </summary>
        public object GetManagerHandle(NodeId nodeId)
        {
            IDictionary<NodeId, INodeHandle> cache = new Dictionary<NodeId, INodeHandle>();
            lock (m_lock)
            {
                // look the predefined node before looking up invalid cached handle.
                object handle = GetManagerHandleForPredefinedNodes(SystemContext, nodeId);

                if (handle == null)
                {
                    handle = GetManagerHandle(SystemContext, nodeId, cache);
                }

                return handle;
            }
        }

        /// <summary>
        /// Handles implementing INodeHandle produce their own metadata; anything else is treated as
        /// a predefined NodeHandle.
        /// </summary>
        public NodeMetadata GetNodeMetadata(OperationContext context, object targetHandle, BrowseResultMask resultMask)
        {
            // make a copy of the system context for the current operation
            ServerSystemContext systemContext = SystemContext.Copy(context);

            lock (m_lock)
            {
                // validate node.
                INodeHandle handle = targetHandle as INodeHandle;

                if (handle == null)
                {
                    return GetNodeMetadataForPredefinedNodes(systemContext, targetHandle, resultMask);
                }

                return handle.GetNodeMetadata(systemContext);
            }
        }

        /// <summary>
        /// Returns null for handles outside this manager or unknown nodes. The ten attributes read
        /// below are used by position, and the effective rights combine each pair: an AccessLevel
        /// of 3 (read and write) with a UserAccessLevel of 1 (read) gives 1. An attribute the node
        /// lacks comes back null and leaves the metadata default.
        /// </summary>
        private NodeMetadata GetNodeMetadataForPredefinedNodes(ServerSystemContext systemContext, object targetHandle, BrowseResultMask resultMask)
        {
            // validate node.
            NodeHandle handle = IsPredefinedHandleInNamespace(targetHandle);

            if (handle == null)
            {
                return null;
            }

            NodeState node = ValidateNode(systemContext, handle, null);

            if (node == null)
            {
                return null;
            }

            // read all node attributes.
            List<object> values = node.ReadAttributes(
                systemContext,
                Attributes.WriteMask,
                Attributes.UserWriteMask,
                Attributes.DataType,
                Attributes.ValueRank,
                Attributes.ArrayDimensions,
                Attributes.AccessLevel,
                Attributes.UserAccessLevel,
                Attributes.EventNotifier,
                Attributes.Executable,
                Attributes.UserExecutable);

            NodeMetadata metadata = new NodeMetadata(node, node.NodeId);

            metadata.NodeClass = node.NodeClass;
            metadata.BrowseName = node.BrowseName;
            metadata.DisplayName = node.DisplayName;

            // set writemask.
            if (values[0] != null && values[1] != null)
            {
                // WriteMask and UserWriteMask are ANDed, so a bit survives only where both allow
                // it.
                metadata.WriteMask = (AttributeWriteMask)(((uint)values[0]) & ((uint)values[1]));
            }

            // set DataType.
            metadata.DataType = (NodeId)values[2];

            if (values[3] != null)
            {
                metadata.ValueRank = (int)values[3];
            }

            metadata.ArrayDimensions = (IList<uint>)values[4];

            // set AccessLevel.
            if (values[5] != null && values[6] != null)
            {
                metadata.AccessLevel = (byte)((byte)values[5] & (byte)values[6]);
            }

            if (values[7] != null)
            {
                metadata.EventNotifier = (byte)values[7];
            }

            // set Executable.
            if (values[8] != null && values[9] != null)
            {
                // Executable and UserExecutable must both be true.
                metadata.Executable = ((bool)values[8]) && ((bool)values[9]);
            }

            BaseInstanceState instance = node as BaseInstanceState;

            if (instance != null)
            {
                metadata.TypeDefinition = instance.TypeDefinitionId;
                metadata.ModellingRule = instance.ModellingRuleId;
            }

            return metadata;
        }

        /// <summary>
        /// Entry point of HistoryRead. Under the lock it claims each unprocessed request whose
        /// NodeId is not predefined and resolves to a handle, gives it a fresh result, and keeps
        /// for processing only handles without a NodeState, variables whose UserAccessLevel has the
        /// history-read bit and objects whose EventNotifier has it. The reading itself runs
        /// afterwards, outside the lock.
        /// </summary>
        public void HistoryRead(OperationContext context, HistoryReadDetails details, TimestampsToReturn timestampsToReturn, bool releaseContinuationPoints, IList<HistoryReadValueId> nodesToRead, IList<HistoryReadResult> results, IList<ServiceResult> errors)
        {
            int startTickCount = LogHelper.Entering(diagnosticLog, log4net.Core.Level.Debug, false, null);
            // make a copy of the system context.
            ServerSystemContext systemContext = SystemContext.Copy(context);

            IDictionary<NodeId, INodeHandle> cache = new Dictionary<NodeId, INodeHandle>();
            IDictionary<int, INodeHandle> nodesToProcess = new Dictionary<int, INodeHandle>();
            lock (Lock)
            {
                for (int ii = 0; ii < nodesToRead.Count; ii++)
                {
                    // skip items that have already been processed.
                    if (nodesToRead[ii].Processed)
                    {
                        continue;
                    }

                    INodeHandle handle = null;

                    if (FindPredefinedNode(nodesToRead[ii].NodeId, null) == null)
                    {
                        handle = GetManagerHandle(systemContext, nodesToRead[ii].NodeId, cache);
                    }

                    // skip items that were not found.
                    if (handle == null)
                    {
                        continue;
                    }

                    // found a node to process.
                    nodesToRead[ii].Processed = true;

                    results[ii] = new HistoryReadResult();
                    results[ii].HistoryData = null;
                    results[ii].ContinuationPoint = null;
                    results[ii].StatusCode = StatusCodes.Good;

                    // A handle without a node is still passed on with BadNodeIdUnknown; the
                    // readers skip it because they test NodeState.
                    if (handle.NodeState == null)
                    {
                        errors[ii] = StatusCodes.BadNodeIdUnknown;
                        nodesToProcess.Add(ii, handle);
                        continue;
                    }

                    // Preset; replaced by the reading code for nodes that pass the checks below.
                    errors[ii] = StatusCodes.BadHistoryOperationUnsupported;

                    // check access level.
                    BaseVariableState variable = handle.NodeState as BaseVariableState;

                    if (variable != null && (variable.UserAccessLevel & AccessLevels.HistoryReadMask) != 0)
                    {
                        nodesToProcess.Add(ii, handle);
                        continue;
                    }

                    // check notifier.
                    BaseObjectState obj = handle.NodeState as BaseObjectState;

                    if (obj != null && (obj.EventNotifier & EventNotifiers.HistoryRead) != 0)
                    {
                        nodesToProcess.Add(ii, handle);
                        continue;
                    }
                }

                // check if something to do.
                if (nodesToProcess.Count == 0)
                {
                    return;
                }
            }
            HistoryRead(systemContext, details, timestampsToReturn, releaseContinuationPoints, nodesToRead, results, errors, nodesToProcess, cache);
            LogHelper.Exiting(diagnosticLog, log4net.Core.Level.Debug, false, startTickCount);
        }

        /// <summary>
        /// Dispatches on the kind of details after shared checks. A release request only releases
        /// continuation points. Raw reads must not ask for modified values and need at least one
        /// bounded end, plus NumValuesPerNode above 0 when one end is open. Processed reads need
        /// one aggregate per requested node and both ends bounded. Event reads throw
        /// BadHistoryOperationUnsupported, and any other kind does nothing.
        /// </summary>
        private void HistoryRead(ServerSystemContext context, HistoryReadDetails details, TimestampsToReturn timestampsToReturn, bool releaseContinuationPoints, IList<HistoryReadValueId> nodesToRead, IList<HistoryReadResult> results, IList<ServiceResult> errors, IDictionary<int, INodeHandle> nodesToProcess, IDictionary<NodeId, INodeHandle> cache)
        {
            // check if the continuation point should be released.
            if (releaseContinuationPoints)
            {
                HistoryReleaseContinuationPoints(context, nodesToRead, errors, nodesToProcess, cache);
                return;
            }

            // TimestampsToReturn runs from Source (0) to Neither (3); values outside that range
            // are rejected.
            if (timestampsToReturn < TimestampsToReturn.Source || timestampsToReturn > TimestampsToReturn.Neither)
            {
                throw new ServiceResultException(StatusCodes.BadTimestampsToReturnInvalid);
            }

            // process the raw data request.
            if (details is ReadRawModifiedDetails)
            {
                ReadRawModifiedDetails rawDetails = details as ReadRawModifiedDetails;
                if (rawDetails.IsReadModified)
                {
                    throw new ServiceResultException(StatusCodes.BadHistoryOperationUnsupported);
                }

                // DateTime.MinValue and DateTime.MaxValue both count as an open end.
                bool endTimeOpen = (rawDetails.EndTime.Equals(DateTime.MinValue) || rawDetails.EndTime.Equals(DateTime.MaxValue));
                bool startTimeOpen = (rawDetails.StartTime.Equals(DateTime.MinValue) || rawDetails.StartTime.Equals(DateTime.MaxValue));

                // check for range.
                if (startTimeOpen && endTimeOpen)
                {
                    throw new ServiceResultException(StatusCodes.BadInvalidTimestampArgument);
                }

                // Start 10:00, end DateTime.MinValue and NumValuesPerNode 0 is rejected, since
                // nothing would limit the read; with NumValuesPerNode 50 the read is paged by
                // count.
                if (startTimeOpen || endTimeOpen)
                {
                    if (rawDetails.NumValuesPerNode == 0)
                    {
                        throw new ServiceResultException(StatusCodes.BadInvalidTimestampArgument);
                    }
                }

                // make a copy to ensure the validation data is preserved for continuation points.
                ReadRawModifiedDetails clone = (ReadRawModifiedDetails)details.Clone();

                // iterate through the nodes to read.
                HistoryReadRaw(context, clone, timestampsToReturn, nodesToRead, results, errors, nodesToProcess, cache);

                return;
            }

            // process the processed data request.
            if (details is ReadProcessedDetails)
            {
                ReadProcessedDetails processedDetails = details as ReadProcessedDetails;
                // The count is compared with all of nodesToRead, not only the requests this
                // manager claimed.
                if (processedDetails.AggregateType == null || processedDetails.AggregateType.Count != nodesToRead.Count)
                {
                    throw new ServiceResultException(StatusCodes.BadAggregateListMismatch);
                }

                // check the time range.
                bool endTimeOpen = (processedDetails.EndTime.Equals(DateTime.MinValue) || processedDetails.EndTime.Equals(DateTime.MaxValue));
                bool startTimeOpen = (processedDetails.StartTime.Equals(DateTime.MinValue) || processedDetails.StartTime.Equals(DateTime.MaxValue));

                if (startTimeOpen || endTimeOpen)
                {
                    throw new ServiceResultException(StatusCodes.BadInvalidTimestampArgument);
                }

                if (processedDetails.ProcessingInterval == 0)
                {
                    System.Version uaVersion = typeof(StandardServer).Assembly.GetName().Version;

                    // 0 ProcessingInterval indicates server should use one interval encompassing entire time range.
                    if (uaVersion.CompareTo(UA_SDK_VERSION_1_2) < 0)
                    {
                        // A start of 10:00 and an end of 11:00 become one interval of 3 600 000
                        // ms; Math.Abs gives a backward range the same length.
                        processedDetails.ProcessingInterval = Math.Abs(processedDetails.EndTime.Subtract(processedDetails.StartTime).TotalMilliseconds);
                        
                        if (diagnosticLog.IsWarnEnabled)
                        {
                            StringBuilder warnSeg = new StringBuilder("OPC UA SDK Version:");

                            warnSeg.Append(uaVersion);
                            warnSeg.AppendLine(" does not support 0ms processing interval for reading processed history data.");
                            warnSeg.Append("The processing interval is reset to one single interval:");
                            warnSeg.Append(processedDetails.ProcessingInterval);
                            warnSeg.Append("ms, starting at ");
                            warnSeg.Append(processedDetails.StartTime);
                            warnSeg.Append(" and ending at ");
                            warnSeg.Append(processedDetails.EndTime);

                            LogHelper.Warn(diagnosticLog, false, warnSeg.ToString());
                        }
                    }
                }

                // make a copy to ensure the validation data is preserved for continuation points.
                ReadProcessedDetails clone = (ReadProcessedDetails)details.Clone();

                // iterate through the nodes to read.
                HistoryReadProcessed(context, clone, timestampsToReturn, nodesToRead, results, errors, nodesToProcess, cache);
                return;
            }

            // process the data at time request.
            if (details is ReadAtTimeDetails)
            {
                // make a copy to ensure the validation data is preserved for continuation points.
                ReadAtTimeDetails clone = (ReadAtTimeDetails)details.Clone();
                HistoryReadAtTime(context, clone, timestampsToReturn, nodesToRead, results, errors, nodesToProcess, cache);
                return;
            }

            // events are not supported.
            if (details is ReadEventDetails)
            {
                throw new ServiceResultException(StatusCodes.BadHistoryOperationUnsupported);
            }
        }

        /// <summary>
        /// Answers each requested time for each claimed node. MinValue and MaxValue times give a
        /// BadNoData entry. Otherwise raw values around the time are read; exactly one Good value
        /// stamped at that time is returned as is, else an interpolating calculator supplies its
        /// first processed value, or BadNoData when it has none. errors[index] ends with the
        /// outcome of the last requested time. A node that does not implement IHistoryItemState
        /// throws, ending the whole call.
        /// </summary>
        private void HistoryReadAtTime(ServerSystemContext context, ReadAtTimeDetails details, TimestampsToReturn timestampsToReturn, IList<HistoryReadValueId> nodesToRead, IList<HistoryReadResult> results, IList<ServiceResult> errors, IDictionary<int, INodeHandle> nodesToProcess, IDictionary<NodeId, INodeHandle> cache)
        {
            foreach (int index in nodesToProcess.Keys)
            {
                INodeHandle handle = nodesToProcess[index];

                HistoryReadResult result = results[index];
                HistoryReadValueId nodeToRead = nodesToRead[index];

                // True when the request asks for an index range or a data encoding, so each
                // processed value is cut or re-encoded.
                bool applyIndexRangeOrEncoding = (nodeToRead.ParsedIndexRange != NumericRange.Empty || !QualifiedName.IsNull(nodeToRead.DataEncoding));

                // check if handle found.
                if (handle.NodeState != null)
                {
                    // create object to return.
                    HistoryData values = new HistoryData();

                    foreach (DateTime reqTime in details.ReqTimes)
                    {
                        if (DateTime.MinValue == reqTime || DateTime.MaxValue == reqTime)
                        {
                            values.DataValues.Add(new DataValue(Variant.Null, StatusCodes.BadNoData, reqTime, reqTime));
                            errors[index] = StatusCodes.BadInvalidTimestamp;
                            continue;
                        }

                        IHistoryItemState stateHistory = handle.NodeState as IHistoryItemState;

                        if (stateHistory == null)
                        {
                            throw new System.Exception(string.Format("Node {0} does not support history calls.", handle.DisplayName));
                        }

                        AggregateConfiguration aggConfig = (stateHistory.AggregateConfiguration == null) ? m_server.AggregateManager.GetDefaultConfiguration(null) : stateHistory.AggregateConfiguration;

                        // Treating uncertain as bad selects LowerAndExceeding for the surrounding
                        // values to read; otherwise LowerAndExceedingIfUncertain.
                        OutsidersRequestTypeEnum ort = (aggConfig.TreatUncertainAsBad) ? OutsidersRequestTypeEnum.LowerAndExceeding : OutsidersRequestTypeEnum.LowerAndExceedingIfUncertain;

                        HistoryConfig hc = new HistoryConfig(reqTime, reqTime, (int)ReadValuesTypeEnum.LowerExact, ort);

                        IEnumerable<DataValue> historyValues = stateHistory.ReadHistory(context, hc);

                        // Two Good values with the same timestamp also fall through to
                        // interpolation, since exactly one is required.
                        var exactValues = historyValues.Where(x => x.SourceTimestamp.Equals(reqTime) && x.StatusCode.Code.Equals(StatusCodes.Good));
                        if (exactValues.Count() == 1)
                        {
                            values.DataValues.Add(exactValues.FirstOrDefault());
                            errors[index] = StatusCodes.Good;
                        }
                        else {

                            // Start and end are both the requested time, so the processing
                            // interval passed, end ticks minus start ticks, is 0.
                            IAggregateCalculator calculator = m_server.AggregateManager.CreateCalculator(
                          Opc.Ua.ObjectIds.AggregateFunction_Interpolative,
                          hc.StartTime,
                          hc.EndTime,
                          hc.EndTime.Ticks - hc.StartTime.Ticks,
                          stateHistory.Stepped,
                          aggConfig);

                            LinkedList<DataValue> processedValues = new LinkedList<DataValue>();

                            foreach (DataValue rawValue in historyValues)
                            {
                                // give the aggregate calculator the next raw value.
                                calculator.QueueRawValue(rawValue);

                                // apply any index range or encoding options.
                                QueueProcessedValues(context, calculator, nodeToRead.ParsedIndexRange, nodeToRead.DataEncoding, applyIndexRangeOrEncoding, false, processedValues);
                            }
                            if (processedValues.Count == 0)
                            {
                                values.DataValues.Add(new DataValue(Variant.Null, StatusCodes.BadNoData, hc.StartTime, hc.StartTime));
                                errors[index] = StatusCodes.BadNoData;
                            }
                            else
                            {
                                values.DataValues.Add(processedValues.ElementAt(0));
                                errors[index] = StatusCodes.Good;
                            }

                        }
                    }

                    // set the result.
                    result.HistoryData = new ExtensionObject(values);
                }
            }
        }

        /// <summary>
        /// Returns processed history page by page. Without a continuation point a new request is
        /// built, which needs a supported aggregate at this node's index. With one, the saved
        /// request is restored and its remaining values are served; once they are used up while its
        /// StartTime is still short of the end, a new request is computed from that StartTime.
        /// Leftover values are saved in the session under a new continuation point.
        /// </summary>
        private void HistoryReadProcessed(ServerSystemContext context, ReadProcessedDetails details, TimestampsToReturn timestampsToReturn, IList<HistoryReadValueId> nodesToRead, IList<HistoryReadResult> results, IList<ServiceResult> errors, IDictionary<int, INodeHandle> nodesToProcess, IDictionary<NodeId, INodeHandle> cache)
        {
            foreach (int index in nodesToProcess.Keys)
            {
                INodeHandle handle = nodesToProcess[index];
                HistoryReadResult result = results[index];
                HistoryReadValueId nodeToRead = nodesToRead[index];

                HistoryReadRequest lastRequest = null;

                // check if handle found.
                if (handle.NodeState != null)
                {
                    // check for a continuation point.
                    if (nodeToRead.ContinuationPoint != null)
                    {
                        // load the previous read results.
                        lastRequest = LoadContinuationPoint(context, nodeToRead.ContinuationPoint);

                        // the previous read results are lost if the session timed out.
                        if (lastRequest == null)
                        {
                            errors[index] = StatusCodes.BadContinuationPointInvalid;
                            continue;
                        }

                        // no more data available so create a new request to start from the where the previous one stopped.
                        if (lastRequest.Values.Count == 0 && (lastRequest.TimeForwardLookUp ? lastRequest.StartTime < details.EndTime : lastRequest.StartTime > details.EndTime))
                        {
                            // Writing StartTime into details is harmless to the caller, because
                            // details is the clone made by the dispatcher.
                            details.StartTime = lastRequest.StartTime;
                            lastRequest = CreateHistoryReadRequest(context, details, handle, nodeToRead, details.AggregateType[index]);
                        }
                    }

                    // need a new request.
                    else
                    {
                        // no aggregate specified.
                        if (details.AggregateType.Count <= index || !m_server.AggregateManager.IsSupported(details.AggregateType[index]))
                        {
                            errors[index] = StatusCodes.BadAggregateNotSupported;
                            continue;
                        }

                        lastRequest = CreateHistoryReadRequest(context, details, handle, nodeToRead, details.AggregateType[index]);
                    }

                    // create object to return.
                    HistoryData values = new HistoryData();

                    // no max values per node - return all values.
                    if (lastRequest.Configuration.NumValuesPerNode == 0)
                    {
                        values.DataValues.AddRange(lastRequest.Values);
                        lastRequest.Values.Clear();
                    }

                    // enough data available to fill the continuation point.
                    else if (lastRequest.Values.Count > lastRequest.Configuration.NumValuesPerNode)
                    {
                        // With 25 stored values and a page size of 10, the first 10 go out and 15
                        // stay for the next call, which returns 10 and keeps 5.
                        var toReturn = lastRequest.Values.Take(lastRequest.Configuration.NumValuesPerNode);
                        values.DataValues.AddRange(toReturn);
                        lastRequest.Values = new LinkedList<DataValue>(lastRequest.Values.Except(toReturn));
                    }

                    // return a partial list.
                    else
                    {
                        values.DataValues.AddRange(lastRequest.Values);
                        lastRequest.Values.Clear();
                    }

                    // save the continuation point
                    if (lastRequest.MoreDataAvailable())
                    {
                        result.ContinuationPoint = SaveContinuationPoint(context, lastRequest);
                        errors[index] = StatusCodes.GoodMoreData;
                    }

                    // no more data to read.
                    else
                    {
                        errors[index] = StatusCodes.GoodNoData;
                    }

                    result.HistoryData = new ExtensionObject(values);
                }
            }
        }

        /// <summary>
        /// Fills in the aggregate settings the client left to the server: when the request asks for
        /// server defaults, the node's own configuration is used, or the server default when the
        /// node has none or also defers. The flag is cleared afterwards so the calculator sees
        /// explicit values, and stepped data never uses sloped extrapolation.
        /// </summary>
        private void ReviseAggregateConfiguration(ServerSystemContext context, IHistoryItemState item, AggregateConfiguration configurationToUse)
        {
            // revise the configuration values with the node data.
            if (configurationToUse.UseServerCapabilitiesDefaults)
            {
                AggregateConfiguration clientConfiguration = item.AggregateConfiguration;

                if (clientConfiguration == null || clientConfiguration.UseServerCapabilitiesDefaults)
                {
                    clientConfiguration = m_server.AggregateManager.GetDefaultConfiguration(null);
                }

                // fill in the values with the node specific defaults (zero values were replaced by the server capabilities above).
                configurationToUse.UseSlopedExtrapolation = clientConfiguration.UseSlopedExtrapolation;
                configurationToUse.TreatUncertainAsBad = clientConfiguration.TreatUncertainAsBad;
                configurationToUse.PercentDataBad = clientConfiguration.PercentDataBad;
                configurationToUse.PercentDataGood = clientConfiguration.PercentDataGood;
            }

            configurationToUse.UseServerCapabilitiesDefaults = false;

            // can't use sloped extrapolation with stepped data
            if (item.Stepped)
            {
                configurationToUse.UseSlopedExtrapolation = false;
            }
        }

        /// <summary>
        /// Builds a processed-history request for one node: reads the raw values between start and
        /// end without bounding values, feeds each to the aggregate calculator and collects
        /// finished intervals, then flushes the last partial interval. When the result reaches the
        /// per-call maximum, the request's window moves past the last processed value so the next
        /// page continues from there.
        /// </summary>
        private HistoryReadRequest CreateHistoryReadRequest(ServerSystemContext context, ReadProcessedDetails details, INodeHandle handle, HistoryReadValueId nodeToRead, NodeId aggregateId)
        {
            bool applyIndexRangeOrEncoding = (nodeToRead.ParsedIndexRange != NumericRange.Empty || !QualifiedName.IsNull(nodeToRead.DataEncoding));
            // A range whose end is earlier than its start is read backward.
            bool timeForward = (details.EndTime >= details.StartTime);
            IHistoryItemState item = handle.NodeState as IHistoryItemState;

            if (item == null)
            {
                throw new System.Exception(string.Format("Node {0} does not support history calls.", handle.DisplayName));
            }

            // only need to override configuration values with values from the node once.
            AggregateConfiguration configurationToUse = (AggregateConfiguration)details.AggregateConfiguration.Clone();
            // The configuration is cloned first, so revising it leaves the details shared by all
            // nodes of the call unchanged.
            ReviseAggregateConfiguration(context, item, configurationToUse);
            OutsidersRequestTypeEnum ort = (configurationToUse.TreatUncertainAsBad) ? OutsidersRequestTypeEnum.LowerAndExceeding : OutsidersRequestTypeEnum.LowerAndExceedingIfUncertain;
            HistoryConfig hc = new HistoryConfig(details.StartTime, details.EndTime, (int)ReadValuesTypeEnum.NoBoundaries, ort);
            // retrieve all of the raw values in the range.
            IEnumerable<DataValue> values = item.ReadHistory(context, hc);

            // initialize the collection that will hold the processed values.
            LinkedList<DataValue> processedValues = new LinkedList<DataValue>();

            // create the aggregate calculator to use.
            IAggregateCalculator calculator = m_server.AggregateManager.CreateCalculator(
                aggregateId,
                details.StartTime,
                details.EndTime,
                details.ProcessingInterval,
                item.Stepped,
                configurationToUse);



            // process the raw data values.
            foreach (DataValue rawValue in values)
            {
                // give the aggregate calculator the next raw value.
                calculator.QueueRawValue(rawValue);

                // apply any index range or encoding options.
                QueueProcessedValues(context, calculator, nodeToRead.ParsedIndexRange, nodeToRead.DataEncoding, applyIndexRangeOrEncoding, false, processedValues);
            }

            // returnPartial true lets the calculator release the interval still open at the end of
            // the data.
            QueueProcessedValues(context, calculator, nodeToRead.ParsedIndexRange, nodeToRead.DataEncoding, applyIndexRangeOrEncoding, true, processedValues);

            // check if there are more values to read.
            HistoryReadRequest request = new HistoryReadRequest(hc, processedValues, null, values.Count(), 0);
            UnderlyingSystem usys = new UnderlyingSystem(SystemContext);
            // tweak the original time to skip over any values already returned.
            DataValue lastVal = processedValues.LastOrDefault();
            // Going forward with the maximum reached, a last processed value at 10:05:00.000 and
            // an end at 11:00 set StartTime to 10:05:00.001 for the next page.
            if (lastVal != null && processedValues.Count() >= usys.GetMaxHistorySizePerCall())
            {
                if (timeForward)
                {
                    if (lastVal.SourceTimestamp < details.EndTime || DateTime.MinValue == details.EndTime)
                    {
                        request.StartTime = lastVal.SourceTimestamp.AddMilliseconds(1);
                    }
                }
                else if (DateTime.MinValue != details.StartTime)
                {
                    // source timestamp != starttime (another way to avoid time collision)
                    if (lastVal.SourceTimestamp > details.EndTime)
                    {
                        // Backward with a set start, the window steps 1 ms below the last value so
                        // it is not returned again.
                        request.StartTime = lastVal.SourceTimestamp.AddMilliseconds(-1);
                    }
                }
                else if (lastVal.SourceTimestamp < details.EndTime)
                {
                    // Backward with an open start, the end moves instead of the start.
                    request.EndTime = lastVal.SourceTimestamp.AddMilliseconds(-1);
                }
            }

            return request;
        }

        /// <summary>
        /// Queues the processed values of the aggregate calculator.
        /// </summary> 
        private void QueueProcessedValues(ServerSystemContext context, IAggregateCalculator calculator, NumericRange indexRange, QualifiedName dataEncoding, bool applyIndexRangeOrEncoding, bool returnPartial, LinkedList<DataValue> values)
        {
            // calculate and process the available values.
            for (DataValue value = calculator.GetProcessedValue(returnPartial); value != null; value = calculator.GetProcessedValue(returnPartial))
            {
                // apply any index range or encoding options.
                if (applyIndexRangeOrEncoding)
                {
                    // The loop drains every value the calculator has ready; a value whose index
                    // range or encoding cannot be applied is still queued, with a null value and
                    // the failing status.
                    object item = value.Value;

                    ServiceResult error = BaseVariableState.ApplyIndexRangeAndDataEncoding(
                        context,
                        indexRange,
                        dataEncoding,
                        ref item);

                    if (ServiceResult.IsGood(error))
                    {
                        value.Value = item;
                    }
                    else
                    {
                        value.Value = null;
                        value.StatusCode = error.StatusCode;
                    }
                }

                // queue the next value.
                values.AddLast(value);
            }
        }

        /// <summary>
        /// Reads a raw data change history from the node
        /// </summary>
        private void HistoryReadRaw(ServerSystemContext context, ReadRawModifiedDetails details, TimestampsToReturn timestampsToReturn, IList<HistoryReadValueId> nodesToRead, IList<HistoryReadResult> results, IList<ServiceResult> errors, IDictionary<int, INodeHandle> nodesToProcess, IDictionary<NodeId, INodeHandle> cache)
        {
            // iterate through the nodes to read.
            foreach (int index in nodesToProcess.Keys)
            {
                // get the parsed read value id.
                INodeHandle handle = nodesToProcess[index];
                // With a continuation point the saved request only says where to continue; a fresh
                // read is made from its StartTime, or its EndTime for open backward reads.
                HistoryReadValueId nodeToRead = nodesToRead[index];
                HistoryReadResult result = results[index];

                HistoryReadRequest lastRequest = null;

                // check if handle found.
                if (handle.NodeState != null)
                {
                    // check for a continuation point.
                    if (nodeToRead.ContinuationPoint != null)
                    {
                        // the previous read results are lost if the session timed out.
                        lastRequest = LoadContinuationPoint(context, nodeToRead.ContinuationPoint);

                        if (lastRequest == null)
                        {
                            errors[index] = StatusCodes.BadContinuationPointInvalid;
                            continue;
                        }

                        lastRequest = CreateHistoryReadRequest(context, details, handle, nodeToRead, lastRequest);
                    }

                    // need a new request.
                    else
                    {
                        lastRequest = CreateHistoryReadRequest(context, details, handle, nodeToRead, null);
                    }

                    // no max values per node - return all values.
                    HistoryData values = new HistoryData();
                    // NumValuesPerNode 0 returns everything read; above 0 only the first
                    // NumValuesPerNode values go out.
                    if (details.NumValuesPerNode == 0)
                    {
                        values.DataValues.AddRange(lastRequest.Values);
                    }

                    // enough data available to fill the continuation point.
                    else if (lastRequest.Values.Count > details.NumValuesPerNode)
                    {
                        var toReturn = lastRequest.Values.Take((int)details.NumValuesPerNode);
                        values.DataValues.AddRange(toReturn);
                    }

                    // return a partial list.
                    else
                    {
                        values.DataValues.AddRange(lastRequest.Values);
                    }

                    // Values beyond the page are dropped; the next page reads them again, because
                    // the request builder already moved the window just past the last value
                    // returned.
                    lastRequest.Values.Clear();

                    // save the continuation point
                    if (lastRequest.MoreDataAvailable())
                    {
                        result.ContinuationPoint = SaveContinuationPoint(context, lastRequest);
                        errors[index] = StatusCodes.GoodMoreData;
                    }

                    // no more data to read.
                    else
                    {
                        errors[index] = StatusCodes.GoodNoData;
                    }

                    result.HistoryData = new ExtensionObject(values);
                }
            }
        }

        /// <summary>
        /// Cuts or re-encodes the value in place when asked; on failure the value becomes null with
        /// the failing status. The same DataValue instance is returned.
        /// </summary>
        private DataValue ApplyIndexRangeOrEncoding(ServerSystemContext context, HistoryReadValueId nodeToRead, DataValue value, bool applyIndexRangeOrEncoding)
        {
            if (applyIndexRangeOrEncoding)
            {
                object item = value.Value;

                ServiceResult error = BaseVariableState.ApplyIndexRangeAndDataEncoding(
                    context,
                    nodeToRead.ParsedIndexRange,
                    nodeToRead.DataEncoding,
                    ref item);

                if (ServiceResult.IsGood(error))
                {
                    value.Value = item;
                }
                else
                {
                    value.Value = null;
                    value.StatusCode = error.StatusCode;
                }
            }

            return value;
        }
        /// <summary>
        /// Picks one of four raw-read builders; an end counts as open here only when it is
        /// DateTime.MinValue. Examples: 10:00 to 11:00 is closed and forward, 11:00 to 10:00 closed
        /// and backward, 10:00 to MinValue open and forward (paged by count), MinValue to 10:00
        /// open and backward.
        /// </summary>
        private HistoryReadRequest CreateHistoryReadRequest(ServerSystemContext context, ReadRawModifiedDetails details, INodeHandle handle, HistoryReadValueId nodeToRead, HistoryReadRequest lastRequest)
        {
            bool timeBoundOpen = details.StartTime == DateTime.MinValue || details.EndTime == DateTime.MinValue;
            bool timeForwardLookup = !(details.StartTime == DateTime.MinValue || (details.EndTime != DateTime.MinValue && details.EndTime < details.StartTime));

            if (timeBoundOpen)
            {
                return (timeForwardLookup) ? CreateHistoryReadRequestSizeLimitedForward(context, details, handle, nodeToRead, lastRequest) : CreateHistoryReadRequestSizeLimitedBackward(context, details, handle, nodeToRead, lastRequest);
            }

            return (timeForwardLookup) ? CreateHistoryReadRequestForward(context, details, handle, nodeToRead, lastRequest) : CreateHistoryReadRequestBackward(context, details, handle, nodeToRead, lastRequest);
        }

        /// <summary>
        /// Reads a closed time range forward. The first page also asks for outside values, later
        /// pages start at the saved StartTime and read inner and lower values. Values before the
        /// start are held as the begin bound, and the first value at or past the end stops the loop
        /// as the end bound. With bounds requested, the first page opens with the begin bound or a
        /// BadBoundNotFound placeholder and closes with the end bound or a placeholder. Finally
        /// StartTime moves 1 ms past the last value going out.
        /// </summary>
        private HistoryReadRequest CreateHistoryReadRequestForward(ServerSystemContext context, ReadRawModifiedDetails details, INodeHandle handle, HistoryReadValueId nodeToRead, HistoryReadRequest lastRequest)
        {
            UnderlyingSystem usys = new UnderlyingSystem(SystemContext);
            bool applyIndexRangeOrEncoding = (nodeToRead.ParsedIndexRange != NumericRange.Empty || !QualifiedName.IsNull(nodeToRead.DataEncoding));

            // determine if the bounding values should be returned.
            bool returnBounds = !details.IsReadModified && details.ReturnBounds;
            // Bounds are returned only for raw, not modified, reads that ask for them.
            bool firstBoundReturned = lastRequest != null;
            // With NumValuesPerNode 0, the per-call maximum of the underlying system limits each
            // read.
            int numValuesPerNode = (details.NumValuesPerNode > 0) ? (int)details.NumValuesPerNode : usys.GetMaxHistorySizePerCall();
            OutsidersRequestTypeEnum readValuesType = (firstBoundReturned) ? OutsidersRequestTypeEnum.InnerAndLower : OutsidersRequestTypeEnum.LowerAndExceedingIfUncertain;

            // update the time range and max to return based on the previous request.
            DateTime startTime = (firstBoundReturned) ? lastRequest.StartTime : details.StartTime;
            DateTime endTime = details.EndTime;

            // read the raw history data using the time range and numValuesPerNode as maximum per request.
            HistoryConfig hc = new HistoryConfig(startTime, endTime, numValuesPerNode, readValuesType);
            IHistoryItemState item = handle.NodeState as IHistoryItemState;

            if (item == null)
            {
                throw new System.Exception(string.Format("Node {0} does not support history calls.", handle.DisplayName));
            }

            IEnumerable<DataValue> rawValues = item.ReadHistory(context, hc);

            // initialize the values to be returned.
            LinkedList<DataValue> values = new LinkedList<DataValue>();
            DataValue beginVal = null;    // holds the latest previous boundary value
            DataValue endVal = null; // holds the first exceeding boundary value
            foreach (DataValue next in rawValues)
            {
                DateTime sourceTimeStamp = next.SourceTimestamp;

                // save the first value before the start time.
                if (values.Count == 0 && sourceTimeStamp < startTime)
                {
                    // Each value before the start replaces the previous one, so the last of them
                    // seen is kept.
                    beginVal = next;
                    continue;
                }

                // check if bound was hit.
                if (sourceTimeStamp >= details.EndTime)
                {
                    // A value at exactly EndTime also ends the loop and counts as the end bound.
                    endVal = next;
                    break;
                }

                // always add the start value.
                if (!firstBoundReturned && returnBounds && values.Count == 0)
                {
                    if (beginVal == null)
                    {
                        values.AddLast(new DataValue(Variant.Null, StatusCodes.BadBoundNotFound, details.StartTime, details.StartTime));
                    }
                    else
                    {
                        values.AddLast(ApplyIndexRangeOrEncoding(context, nodeToRead, beginVal, applyIndexRangeOrEncoding));
                    }
                }

                values.AddLast(ApplyIndexRangeOrEncoding(context, nodeToRead, next, applyIndexRangeOrEncoding));
            }

            // always add the end value.
            if (returnBounds)
            {
                // no data available.
                if (values.Count == 0)
                {
                    if (beginVal == null)
                    {
                        if (!firstBoundReturned)
                        {
                            values.AddLast(new DataValue(Variant.Null, StatusCodes.BadBoundNotFound, details.StartTime, details.StartTime));
                        }
                    }
                    else if (!firstBoundReturned)
                    {
                        values.AddLast(ApplyIndexRangeOrEncoding(context, nodeToRead, beginVal, applyIndexRangeOrEncoding));
                    }
                }

                // data available.
                if (endVal == null)
                {
                    if (!firstBoundReturned)
                    {
                        // The BadBoundNotFound end placeholder is added only when the page limit
                        // is below the per-call maximum.
                        if (numValuesPerNode < usys.GetMaxHistorySizePerCall())
                        {    // keep the missing bound if number of readings exceed maximum_history_size_per_call index.
                            values.AddLast(new DataValue(Variant.Null, StatusCodes.BadBoundNotFound, details.EndTime, details.EndTime));
                        }
                    }
                }
                else
                {
                    values.AddLast(ApplyIndexRangeOrEncoding(context, nodeToRead, endVal, applyIndexRangeOrEncoding));
                }
            }

            // save information for the continuation point.
            HistoryReadRequest request = new HistoryReadRequest(hc, values, null, rawValues.Count(), 0);

            // enough data available to fit in maximum results
            if (!returnBounds && endVal != null && endVal.SourceTimestamp >= details.EndTime)
            {
                // Without bounds, a value at or past the end means the range is complete, and
                // StartTime keeps its initial value.
                return request;
            }

            // tweak the original time to skip over any values already returned.
            DataValue val;
            // Picks the value marking the page end: the last one without a limit, the
            // NumValuesPerNode-th when more were read, otherwise the last. With NumValuesPerNode 2
            // and values at 10:01, 10:02 and 10:03, 10:02 is picked and StartTime becomes
            // 10:02:00.001.
            if (details.NumValuesPerNode == 0)
            {
                val = values.LastOrDefault();
            }
            else if (values.Count > details.NumValuesPerNode)
            {
                val = values.ElementAtOrDefault((int)details.NumValuesPerNode - 1);
            }
            else
            {
                val = values.LastOrDefault();
            }

            // the values to return may be larger than the max value per node.
            // update start time only if the last value is less than the end time.
            if (val != null)
            {
                // A page ending before EndTime, or at it when bounds are returned, continues after
                // it.
                if (val.SourceTimestamp < details.EndTime || (returnBounds && val.SourceTimestamp == details.EndTime))
                {
                    request.StartTime = val.SourceTimestamp.AddMilliseconds(1);
                }
            }

            return request;
        }

        /// <summary>
        /// Mirror of the forward read for a range whose end lies before its start: values later
        /// than the start are held as the begin bound, the first value at or before the end stops
        /// the loop, and StartTime moves 1 ms below the last value going out.
        /// </summary>
        private HistoryReadRequest CreateHistoryReadRequestBackward(ServerSystemContext context, ReadRawModifiedDetails details, INodeHandle handle, HistoryReadValueId nodeToRead, HistoryReadRequest lastRequest)
        {
            UnderlyingSystem usys = new UnderlyingSystem(SystemContext);
            bool applyIndexRangeOrEncoding = (nodeToRead.ParsedIndexRange != NumericRange.Empty || !QualifiedName.IsNull(nodeToRead.DataEncoding));

            // determine if the bounding values should be returned.
            bool returnBounds = !details.IsReadModified && details.ReturnBounds;
            bool firstBoundReturned = lastRequest != null;
            int numValuesPerNode = (details.NumValuesPerNode > 0) ? (int)details.NumValuesPerNode : usys.GetMaxHistorySizePerCall();
            OutsidersRequestTypeEnum readValuesType = (firstBoundReturned) ? OutsidersRequestTypeEnum.InnerAndLower : OutsidersRequestTypeEnum.LowerAndExceedingIfUncertain;

            // update the time range and max to return based on the previous request.
            DateTime startTime = (firstBoundReturned) ? lastRequest.StartTime : details.StartTime;
            DateTime endTime = details.EndTime;

            // read the raw history data using the time range and numValuesPerNode as maximum per request.
            HistoryConfig hc = new HistoryConfig(startTime, endTime, numValuesPerNode, readValuesType);
            IHistoryItemState item = handle.NodeState as IHistoryItemState;

            if (item == null)
            {
                throw new System.Exception(string.Format("Node {0} does not support history calls.", handle.DisplayName));
            }

            IEnumerable<DataValue> rawValues = item.ReadHistory(context, hc);

            // initialize the values to be returned.
            LinkedList<DataValue> values = new LinkedList<DataValue>();
            DataValue beginVal = null;    // holds the latest previous boundary value
            DataValue endVal = null; // holds the first exceeding boundary value
            foreach (DataValue next in rawValues)
            {
                DateTime sourceTimeStamp = next.SourceTimestamp;

                // save the first value after the start time.
                if (values.Count == 0 && sourceTimeStamp > startTime)
                {
                    // For a backward read the begin-bound candidates are values later than the
                    // start; the last of them seen is kept.
                    beginVal = next;
                    continue;
                }

                // check if bound was hit.
                if (sourceTimeStamp <= details.EndTime)
                {
                    endVal = next;
                    break;
                }

                // always add the start value.
                if (!firstBoundReturned && returnBounds && values.Count == 0)
                {
                    if (beginVal == null)
                    {
                        values.AddLast(new DataValue(Variant.Null, StatusCodes.BadBoundNotFound, details.StartTime, details.StartTime));
                    }
                    else
                    {
                        values.AddLast(ApplyIndexRangeOrEncoding(context, nodeToRead, beginVal, applyIndexRangeOrEncoding));
                    }
                }
                values.AddLast(ApplyIndexRangeOrEncoding(context, nodeToRead, next, applyIndexRangeOrEncoding));
            }

            // always add the end value.
            if (returnBounds)
            {
                // no data available.
                if (values.Count == 0)
                {
                    if (beginVal == null)
                    {
                        if (!firstBoundReturned)
                        {
                            values.AddLast(new DataValue(Variant.Null, StatusCodes.BadBoundNotFound, details.StartTime, details.StartTime));
                        }
                    }
                    else if (!firstBoundReturned)
                    {
                        values.AddLast(ApplyIndexRangeOrEncoding(context, nodeToRead, beginVal, applyIndexRangeOrEncoding));
                    }
                }

                // data available.
                if (endVal == null)
                {
                    if (!firstBoundReturned)
                    {
                        if (numValuesPerNode < usys.GetMaxHistorySizePerCall())
                        {    // keep the missing bound if number of readings exceed maximum_history_size_per_call index.
                            values.AddLast(new DataValue(Variant.Null, StatusCodes.BadBoundNotFound, details.EndTime, details.EndTime));
                        }
                    }
                }
                else
                {
                    values.AddLast(ApplyIndexRangeOrEncoding(context, nodeToRead, endVal, applyIndexRangeOrEncoding));
                }
            }

            // save information for the continuation point.
            HistoryReadRequest request = new HistoryReadRequest(hc, values, null, rawValues.Count(), 0);

            // enough data available to fit in maximum results
            if (!returnBounds && endVal != null && endVal.SourceTimestamp <= details.EndTime)
            {
                // Without bounds, a value at or before the end means the range has been covered.
                return request;
            }

            // tweak the original time to skip over any values already returned.
            DataValue val;
            if (details.NumValuesPerNode == 0)
            {
                val = values.LastOrDefault();
            }
            else if (values.Count > details.NumValuesPerNode)
            {
                val = values.ElementAtOrDefault((int)details.NumValuesPerNode - 1);
            }
            else
            {
                val = values.LastOrDefault();
            }

            // the values to return may be larger than the max value per node.
            // update start time only if the last value is greater than the end time.
            if (val != null)
            {
                // Continues only while the page ended later than EndTime, or at it with bounds.
                if (val.SourceTimestamp > details.EndTime || (returnBounds && val.SourceTimestamp == details.EndTime))
                {
                    request.StartTime = val.SourceTimestamp.AddMilliseconds(-1);
                }
            }

            return request;
        }

        /// <summary>
        /// Reads forward from a start with an open end, paging by count instead of time. The first
        /// page asks for NumValuesPerNode values, which the dispatcher requires to be above 0 here;
        /// later pages ask only for what remains and read Upper values from the saved StartTime.
        /// With no end, only a begin bound or its placeholder can be added. The remaining count
        /// decides whether more pages follow.
        /// </summary>
        private HistoryReadRequest CreateHistoryReadRequestSizeLimitedForward(ServerSystemContext context, ReadRawModifiedDetails details, INodeHandle handle, HistoryReadValueId nodeToRead, HistoryReadRequest lastRequest)
        {
            UnderlyingSystem usys = new UnderlyingSystem(SystemContext);
            bool applyIndexRangeOrEncoding = (nodeToRead.ParsedIndexRange != NumericRange.Empty || !QualifiedName.IsNull(nodeToRead.DataEncoding));

            // determine if the bounding values should be returned.
            bool returnBounds = !details.IsReadModified && details.ReturnBounds;
            bool firstBoundReturned = lastRequest != null;
            int numValuesPerNode = 0;
            if (firstBoundReturned)
            {
                numValuesPerNode = lastRequest.RemainingNumValuesPerNode;
            }
            else
            {
                numValuesPerNode = (details.NumValuesPerNode > 0) ? (int)details.NumValuesPerNode : usys.GetMaxHistorySizePerCall();
            }
            OutsidersRequestTypeEnum readValuesType = (firstBoundReturned) ? OutsidersRequestTypeEnum.Upper : OutsidersRequestTypeEnum.LowerAndExceedingIfUncertain;

            // update the time range and max to return based on the previous request.
            DateTime startTime = (firstBoundReturned) ? lastRequest.StartTime : details.StartTime;
            DateTime endTime = details.EndTime;

            // read the raw history data using the time range and numValuesPerNode as maximum per request.
            HistoryConfig hc = new HistoryConfig(startTime, endTime, numValuesPerNode, readValuesType);
            IHistoryItemState item = handle.NodeState as IHistoryItemState;

            if (item == null)
            {
                throw new System.Exception(string.Format("Node {0} does not support history calls.", handle.DisplayName));
            }

            IEnumerable<DataValue> rawValues = item.ReadHistory(context, hc);

            // initialize the values to be returned.
            LinkedList<DataValue> values = new LinkedList<DataValue>();
            DataValue beginVal = null;    // holds the latest previous boundary value

            foreach (DataValue next in rawValues)
            {
                DateTime sourceTimeStamp = next.SourceTimestamp;

                // save the first value before the start time.
                if (values.Count == 0 && sourceTimeStamp < startTime)
                {
                    beginVal = next;
                    continue;
                }

                // always add the start value.
                if (!firstBoundReturned && returnBounds && values.Count == 0)
                {
                    if (beginVal == null)
                    {
                        values.AddLast(new DataValue(Variant.Null, StatusCodes.BadBoundNotFound, details.StartTime, details.StartTime));
                    }
                    else
                    {
                        values.AddLast(ApplyIndexRangeOrEncoding(context, nodeToRead, beginVal, applyIndexRangeOrEncoding));
                    }
                }

                values.AddLast(ApplyIndexRangeOrEncoding(context, nodeToRead, next, applyIndexRangeOrEncoding));
            }

            // always add the end value.
            if (returnBounds)
            {
                // no data available.
                if (values.Count == 0)
                {
                    if (beginVal == null)
                    {
                        if (!firstBoundReturned)
                        {
                            values.AddLast(new DataValue(Variant.Null, StatusCodes.BadBoundNotFound, details.StartTime, details.StartTime));
                        }
                    }
                    else if (!firstBoundReturned)
                    {
                        values.AddLast(ApplyIndexRangeOrEncoding(context, nodeToRead, beginVal, applyIndexRangeOrEncoding));
                    }
                }
            }

            // save information for the continuation point.
            int remainingNumValuesPerNode = 0;
            // NumValuesPerNode 100 with 40 values on the first page leaves 60; the next page asks
            // for 60, and if it brings 60 the count reaches 0 and paging ends. A continuation page
            // that brings nothing also leaves 0.
            if (firstBoundReturned)
            {
                if (values.Count > 0)
                {
                    remainingNumValuesPerNode = lastRequest.RemainingNumValuesPerNode - values.Count;
                }
            }
            else
            {
                // A begin bound added on the first page counts against NumValuesPerNode like any
                // other value.
                remainingNumValuesPerNode = (int)details.NumValuesPerNode - values.Count;
            }

            HistoryReadRequest request = new HistoryReadRequest(hc, values, null, rawValues.Count(), remainingNumValuesPerNode);

            // enough data available to fit in maximum results
            if (remainingNumValuesPerNode == 0)
            {
                // Zero remaining ends paging; MoreDataAvailable tests the same count for open
                // ranges.
                return request;
            }

            // tweak the original time to skip over any values already returned.
            DataValue val;

            if (values.Count > details.NumValuesPerNode)
            {
                val = values.ElementAtOrDefault((int)details.NumValuesPerNode - 1);
            }
            else
            {
                val = values.LastOrDefault();
            }

            // the values to return may be larger than the max value per node.
            if (val != null)
            {
                // StartTime moves 1 ms past the last value returned, so the next page does not
                // repeat it.
                if (remainingNumValuesPerNode > 0 || (returnBounds && remainingNumValuesPerNode == 0))    // remainingNumValuesPerNode == 0 results if a return bounds is set to true
                {
                    request.StartTime = val.SourceTimestamp.AddMilliseconds(1);
                }
            }

            return request;
        }

        /// <summary>
        /// Backward counterpart with an open start: the start stays fixed and EndTime moves 1 ms
        /// below the oldest value returned, while the page size shrinks by the values already sent.
        /// Values later than the end are held as the begin bound, and the BadBoundNotFound
        /// placeholder is stamped at EndTime.
        /// </summary>
        private HistoryReadRequest CreateHistoryReadRequestSizeLimitedBackward(ServerSystemContext context, ReadRawModifiedDetails details, INodeHandle handle, HistoryReadValueId nodeToRead, HistoryReadRequest lastRequest)
        {
            UnderlyingSystem usys = new UnderlyingSystem(SystemContext);
            bool applyIndexRangeOrEncoding = (nodeToRead.ParsedIndexRange != NumericRange.Empty || !QualifiedName.IsNull(nodeToRead.DataEncoding));

            // determine if the bounding values should be returned.
            bool returnBounds = !details.IsReadModified && details.ReturnBounds;
            bool boundReturned = lastRequest != null;
            int numValuesPerNode = 0;
            if (boundReturned)
            {
                numValuesPerNode = lastRequest.RemainingNumValuesPerNode;
            }
            else
            {
                numValuesPerNode = (details.NumValuesPerNode > 0) ? (int)details.NumValuesPerNode : usys.GetMaxHistorySizePerCall();
            }
            OutsidersRequestTypeEnum readValuesType = (boundReturned) ? OutsidersRequestTypeEnum.Upper : OutsidersRequestTypeEnum.LowerAndExceedingIfUncertain;

            // update the time range and max to return based on the previous request.
            DateTime startTime = details.StartTime;
            // Later pages continue from the EndTime saved in the restored request.
            DateTime endTime = (boundReturned) ? lastRequest.EndTime : details.EndTime;

            // read the raw history data using the time range and numValuesPerNode as maximum per request.
            HistoryConfig hc = new HistoryConfig(startTime, endTime, numValuesPerNode, readValuesType);
            IHistoryItemState item = handle.NodeState as IHistoryItemState;

            if (item == null)
            {
                throw new System.Exception(string.Format("Node {0} does not support history calls.", handle.DisplayName));
            }

            IEnumerable<DataValue> rawValues = item.ReadHistory(context, hc);

            // initialize the values to be returned.
            LinkedList<DataValue> values = new LinkedList<DataValue>();
            DataValue beginVal = null;    // holds the latest previous boundary value

            foreach (DataValue next in rawValues)
            {
                DateTime sourceTimeStamp = next.SourceTimestamp;

                // save the first value after the end time.
                if (values.Count == 0 && sourceTimeStamp > endTime)
                {
                    beginVal = next;
                    continue;
                }

                // always add the start value.
                if (!boundReturned && returnBounds && values.Count == 0)
                {
                    if (beginVal == null)
                    {
                        values.AddLast(new DataValue(Variant.Null, StatusCodes.BadBoundNotFound, details.EndTime, details.EndTime));
                    }
                    else
                    {
                        values.AddLast(ApplyIndexRangeOrEncoding(context, nodeToRead, beginVal, applyIndexRangeOrEncoding));
                    }
                }

                values.AddLast(ApplyIndexRangeOrEncoding(context, nodeToRead, next, applyIndexRangeOrEncoding));
            }

            // always add the end value.
            if (returnBounds)
            {
                // no data available.
                if (values.Count == 0)
                {
                    if (beginVal == null)
                    {
                        if (!boundReturned)
                        {
                            values.AddLast(new DataValue(Variant.Null, StatusCodes.BadBoundNotFound, details.EndTime, details.EndTime));
                        }
                    }
                    else if (!boundReturned)
                    {
                        values.AddLast(ApplyIndexRangeOrEncoding(context, nodeToRead, beginVal, applyIndexRangeOrEncoding));
                    }
                }
            }
            // save information for the continuation point.
            int remainingNumValuesPerNode = 0;
            if (boundReturned)
            {
                if (values.Count > 0)
                { // decrement num values per node number by just count number of returned values discarding boundaries values
                    remainingNumValuesPerNode = lastRequest.RemainingNumValuesPerNode - values.Count;
                }
            }
            else
            {
                remainingNumValuesPerNode = (int)details.NumValuesPerNode - values.Count;
            }
            HistoryReadRequest request = new HistoryReadRequest(hc, values, null, rawValues.Count(), remainingNumValuesPerNode);

            // enough data available to fit in maximum results
            if (remainingNumValuesPerNode == 0)
            {
                return request;
            }

            // tweak the original time to skip over any values already returned.
            DataValue val;

            if (values.Count > details.NumValuesPerNode)
            {
                val = values.ElementAtOrDefault((int)details.NumValuesPerNode - 1);
            }
            else
            {
                val = values.LastOrDefault();
            }

            // the values to return may be larger than the max value per node.
            if (val != null)
            {
                if (remainingNumValuesPerNode > 0 || (returnBounds && remainingNumValuesPerNode == 0))    // remainingNumValuesPerNode == 0 results if a return bounds is set to true
                {
                    // A page whose last value is stamped 09:40:00.000 gives the next page an
                    // EndTime of 09:39:59.999.
                    request.EndTime = val.SourceTimestamp.AddMilliseconds(-1);
                }
            }

            return request;
        }

        /// <summary>
        /// Restores the request saved under the given bytes in the current session; no session, no
        /// saved point, or an object of another type gives null.
        /// </summary>
        private HistoryReadRequest LoadContinuationPoint(ServerSystemContext context, byte[] continuationPoint)
        {
            // get the session.
            Session session = context.OperationContext.Session;

            if (session == null)
            {
                return null;
            }

            // retrieve the continuation point from the session.
            HistoryReadRequest request = session.RestoreHistoryContinuationPoint(continuationPoint) as HistoryReadRequest;

            if (request == null)
            {
                return null;
            }

            return request;
        }

        /// <summary>
        /// Saves the request in the session under a new GUID and returns the GUID's 16 bytes as the
        /// continuation point, also kept on the request. Without a session nothing is saved and
        /// null is returned.
        /// </summary>
        private byte[] SaveContinuationPoint(ServerSystemContext context, HistoryReadRequest request)
        {
            // get the session.
            Session session = context.OperationContext.Session;

            if (session == null)
            {
                return null;
            }

            // save the continuation point in the session.
            Guid id = Guid.NewGuid();
            session.SaveHistoryContinuationPoint(id, request);

            request.ContinuationPoint = id.ToByteArray();
            return request.ContinuationPoint;
        }

        /// <summary>
        /// Releases each point by restoring it from the session and discarding the result: Good
        /// when the session still held it, otherwise BadContinuationPointInvalid.
        /// </summary>
        private void HistoryReleaseContinuationPoints(ServerSystemContext context, IList<HistoryReadValueId> nodesToRead, IList<ServiceResult> errors, IDictionary<int, INodeHandle> nodesToProcess, IDictionary<NodeId, INodeHandle> cache)
        {
            // iterate through the nodes to read.
            foreach (int index in nodesToProcess.Keys)
            {
                HistoryReadRequest lastRequest = LoadContinuationPoint(context, nodesToRead[index].ContinuationPoint);

                if (lastRequest != null)
                    errors[index] = StatusCodes.Good;
                else
                    errors[index] = StatusCodes.BadContinuationPointInvalid;
            }
        }

        public void HistoryUpdate(OperationContext context, Type detailsType, IList<HistoryUpdateDetails> nodesToUpdate, IList<HistoryUpdateResult> results, IList<ServiceResult> errors)
        {
            throw new ServiceResultException(StatusCodes.BadNotImplemented);
        }

        public bool IsNodeInView(OperationContext context, NodeId viewId, object nodeHandle)
        {
            throw new ServiceResultException(StatusCodes.BadNotImplemented);
        }

        /// <summary>
        /// The URIs given to SetNamespaces in the constructor.
        /// </summary>
        public IEnumerable<string> NamespaceUris
        {
            get { return m_namespaceUris; }
        }

        /// <summary>
        /// Reads attributes for unprocessed requests. NodeIds that are not predefined and resolve
        /// to a handle are read through ReadValue; predefined ones are read straight from the
        /// stored node into a new DataValue, with the status put in errors. Predefined handles
        /// whose Node is still missing are queued with their index for the protected Read.
        /// </summary>
        public void Read(OperationContext context, double maxAge, IList<ReadValueId> nodesToRead, IList<DataValue> values, IList<ServiceResult> errors)
        {
            // make a copy of the system context for the current thread.
            ServerSystemContext systemContext = SystemContext.Copy(context);

            // nodes to process.
            IDictionary<NodeId, INodeHandle> cache = new Dictionary<NodeId, INodeHandle>();
            IDictionary<NodeId, NodeState> nodeCache = new NodeIdDictionary<NodeState>();

            List<NodeHandle> nodesToValidate = new List<NodeHandle>();

            lock (m_lock)
            {
                for (int index = 0; index < nodesToRead.Count; index++)
                {
                    // skip items that have already been processed.
                    if (nodesToRead[index].Processed)
                    {
                        continue;
                    }

                    // check if the node is a managed node.
                    INodeHandle handle = null;

                    if (FindPredefinedNode(nodesToRead[index].NodeId, null) == null)
                    {
                        handle = GetManagerHandle(systemContext, nodesToRead[index].NodeId, cache);
                    }

                    // read the managed node.
                    if (handle != null)
                    {
                        // found a node to process.
                        nodesToRead[index].Processed = true;

                        ServiceResult error = StatusCodes.Uncertain;
                        values[index] = ReadValue(
                            systemContext,
                            nodesToRead[index].AttributeId,
                            nodesToRead[index].ParsedIndexRange,
                            nodesToRead[index].DataEncoding,
                            handle,
                            error);

                        continue;
                    }

                    // check if the node exists in the predefined cache.
                    NodeHandle predefinedHandle = GetManagerHandleForPredefinedNodes(systemContext, nodesToRead[index].NodeId);

                    if (predefinedHandle != null)
                    {
                        // found a node to process.
                        nodesToRead[index].Processed = true;

                        // Same defaults as ReadValue: Good, null value, server time now, no source
                        // time.
                        DataValue value = values[index] = new DataValue();
                        value.Value = null;
                        value.ServerTimestamp = DateTime.UtcNow;
                        value.SourceTimestamp = DateTime.MinValue;
                        value.StatusCode = StatusCodes.Good;

                        if (predefinedHandle.Node == null)
                        {
                            errors[index] = StatusCodes.BadNodeIdUnknown;
                            predefinedHandle.Index = index;
                            nodesToValidate.Add(predefinedHandle);
                            continue;
                        }

                        // read the node attributes.
                        errors[index] = predefinedHandle.Node.ReadAttribute(
                            systemContext,
                            nodesToRead[index].AttributeId,
                            nodesToRead[index].ParsedIndexRange,
                            nodesToRead[index].DataEncoding,
                            value);
                    }
                }
            }

            if (nodesToValidate.Count == 0)
            {
                Read(systemContext, nodesToRead, values, errors, nodesToValidate, nodeCache);
            }
        }

        /// <summary>
        /// Finishes queued handles one at a time, each under the lock: a handle that still cannot
        /// be validated keeps the BadNodeIdUnknown set earlier, and a found node is read into the
        /// DataValue already placed at the handle's Index.
        /// </summary>
        protected virtual void Read(
            ServerSystemContext context,
            IList<ReadValueId> nodesToRead,
            IList<DataValue> values,
            IList<ServiceResult> errors,
            List<NodeHandle> nodesToValidate,
            IDictionary<NodeId, NodeState> cache)
        {
            for (int ii = 0; ii < nodesToValidate.Count; ii++)
            {
                NodeHandle handle = nodesToValidate[ii];

                lock (Lock)
                {
                    // look up the node in the cache.
                    NodeState node = ValidateNode(context, handle, cache);

                    if (node == null)
                    {
                        continue;
                    }

                    // found a node to process.
                    ReadValueId nodeToRead = nodesToRead[handle.Index];
                    DataValue value = values[handle.Index];

                    // read the node attributes.
                    errors[handle.Index] = node.ReadAttribute(
                        context,
                        nodeToRead.AttributeId,
                        nodeToRead.ParsedIndexRange,
                        nodeToRead.DataEncoding,
                        value);
                }
            }
        }

        public void SessionClosing(OperationContext context, NodeId sessionId, bool deleteSubscriptions)
        {
            // do nothing.              
        }

        public ServiceResult SubscribeToAllEvents(OperationContext context, uint subscriptionId, IEventMonitoredItem monitoredItem, bool unsubscribe)
        {
            throw new ServiceResultException(StatusCodes.BadNotImplemented);
        }

        /// <summary>
        /// Event subscriptions on nodes of this manager: only MmdmNodeHandle sources are accepted,
        /// otherwise BadNodeIdInvalid, and the handle must have a NodeState, otherwise
        /// BadNodeIdUnknown.
        /// </summary>
        public ServiceResult SubscribeToEvents(OperationContext context, object sourceId, uint subscriptionId, IEventMonitoredItem monitoredItem, bool unsubscribe)
        {
            // make a copy of the system context for the current operation
            ServerSystemContext systemContext = SystemContext.Copy(context);

            lock (Lock)
            {
                INodeHandle handle = IsHandleInNamespace(sourceId);

                if (handle == null)
                {
                    return StatusCodes.BadNodeIdInvalid;
                }

                NodeState source = handle.NodeState;

                if (source == null)
                {
                    return StatusCodes.BadNodeIdUnknown;
                }

                return SubscribeToEvents(systemContext, source, monitoredItem, unsubscribe);

            }
        }

        /// <summary>
        /// Records a node as a root notifier: the same instance is ignored, a node with the same
        /// NodeId replaces the stored one, otherwise it is appended. Notifiers other than the
        /// Server object route their events to OnReportEvent and get an inverse HasNotifier
        /// reference to the Server object, added once. Finally the server's monitored items that
        /// watch all events are passed to SubscribeToEvents together with this notifier.
        /// </summary>
        private void AddRootNotifier(NodeState notifier)
        {
            if (m_rootNotifiers == null)
            {
                m_rootNotifiers = new List<NodeState>();
            }

            bool found = false;

            for (int ii = 0; ii < m_rootNotifiers.Count; ii++)
            {
                // check if the notifier has alrady been added.
                if (Object.ReferenceEquals(notifier, m_rootNotifiers[ii]))
                {
                    return;
                }

                // update collection if the notifier has been redefined.
                if (m_rootNotifiers[ii].NodeId == notifier.NodeId)
                {
                    m_rootNotifiers[ii] = notifier;
                    found = true;
                    break;
                }
            }

            // add a new entry.
            if (!found)
            {
                m_rootNotifiers.Add(notifier);
            }

            // hook up events.
            if (notifier.NodeId != Opc.Ua.ObjectIds.Server)
            {
                notifier.OnReportEvent = OnReportEvent;

                if (!notifier.ReferenceExists(ReferenceTypeIds.HasNotifier, true, Opc.Ua.ObjectIds.Server))
                {
                    notifier.AddReference(ReferenceTypeIds.HasNotifier, true, Opc.Ua.ObjectIds.Server);
                }
            }

            // check if any monitored items already exist. 
            if (m_server.EventManager != null)
            {
                IList<IEventMonitoredItem> monitoredItems = m_server.EventManager.GetMonitoredItems();

                for (int ii = 0; ii < monitoredItems.Count; ii++)
                {
                    if (monitoredItems[ii].MonitoringAllEvents)
                    {
                        SubscribeToEvents(SystemContext, notifier, monitoredItems[ii], true);
                    }
                }
            }
        }

        /// <summary>
        /// Matches by instance, not by NodeId; the match loses its event hook and its HasNotifier
        /// reference to the Server object and leaves the list.
        /// </summary>
        private void RemoveRootNotifier(NodeState notifier)
        {
            // update collection if the notifier has been redefined.
            if (m_rootNotifiers != null)
            {
                for (int ii = 0; ii < m_rootNotifiers.Count; ii++)
                {
                    if (Object.ReferenceEquals(notifier, m_rootNotifiers[ii]))
                    {
                        notifier.OnReportEvent = null;
                        notifier.RemoveReference(ReferenceTypeIds.HasNotifier, true, Opc.Ua.ObjectIds.Server);
                        m_rootNotifiers.RemoveAt(ii);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Forwards events raised by root notifiers to m_server.ReportEvent.
        /// </summary>
        private void OnReportEvent(ISystemContext context, NodeState node, IFilterTarget e)
        {
            m_server.ReportEvent(context, e);
        }

        /// <summary>
        /// Adds or removes an event item on a node's monitored-node group, the same groups
        /// data-change items use. Unsubscribing needs an existing group, drops it once empty and
        /// switches event monitoring off on the node. Subscribing needs the SubscribeToEvents bit
        /// in the EventNotifier of an object or a view, else BadNotSupported; it creates the group
        /// when missing and switches monitoring on.
        /// </summary>
        private ServiceResult SubscribeToEvents(ServerSystemContext context, NodeState source, IEventMonitoredItem monitoredItem, bool unsubscribe)
        {
            MmdmMonitoredNode monitoredNode = null;

            if (unsubscribe)
            {
                if (!m_monitoredNodes.TryGetValue(source.NodeId, out monitoredNode))
                {
                    return StatusCodes.BadNodeIdUnknown;
                }

                monitoredNode.Remove(monitoredItem);

                if (!monitoredNode.HasMonitoredItems)
                {
                    m_monitoredNodes.Remove(source.NodeId);
                }

                source.SetAreEventsMonitored(context, false, true);
                OnSubscribeToEvents(context, monitoredNode, unsubscribe);
                return ServiceResult.Good;
            }

            // check notifier attribute.
            BaseObjectState notifier = source as BaseObjectState;

            if (notifier == null || (notifier.EventNotifier & EventNotifiers.SubscribeToEvents) == 0)
            {
                ViewState view = source as ViewState;

                if (view == null || (view.EventNotifier & EventNotifiers.SubscribeToEvents) == 0)
                {
                    return StatusCodes.BadNotSupported;
                }
            }

            if (!m_monitoredNodes.TryGetValue(source.NodeId, out monitoredNode))
            {
                m_monitoredNodes[source.NodeId] = monitoredNode = new MmdmMonitoredNode(this, source);
            }

            monitoredNode.Add(monitoredItem);
            source.SetAreEventsMonitored(context, true, true);
            OnSubscribeToEvents(context, monitoredNode, unsubscribe);
            return ServiceResult.Good;
        }
        private void OnSubscribeToEvents(ServerSystemContext context, MmdmMonitoredNode monitoredNode, bool unsubscribe)
        {
        }

        /// <summary>
        /// Refreshes conditions for event items. An item on the Server object collects from all
        /// root notifiers, any other item from the node of its monitored-node group; items with
        /// neither are skipped. Sources are gathered under the lock, while ConditionRefresh and
        /// queuing run outside it. Items that are not MonitoredItem instances are skipped, and the
        /// result is Good in every case.
        /// </summary>
        public ServiceResult ConditionRefresh(OperationContext context, IList<IEventMonitoredItem> monitoredItems)
        {
            // make a copy of the system context for the current operation
            ServerSystemContext systemContext = SystemContext.Copy(context);

            for (int ii = 0; ii < monitoredItems.Count; ii++)
            {
                MonitoredItem monitoredItem = monitoredItems[ii] as MonitoredItem;

                if (monitoredItem == null)
                {
                    continue;
                }

                // collect the target events.
                List<IFilterTarget> events = new List<IFilterTarget>();
                List<NodeState> sources = new List<NodeState>();

                lock (Lock)
                {
                    // server only gets the events from root nodes.
                    if (monitoredItem.NodeId == Opc.Ua.ObjectIds.Server)
                    {
                        // ignore invalid condition refresh request.
                        if (m_rootNotifiers == null)
                        {
                            continue;
                        }

                        sources.AddRange(m_rootNotifiers);
                    }
                    else
                    {
                        MmdmMonitoredNode monitoredNode = null;

                        if (!m_monitoredNodes.TryGetValue(monitoredItem.NodeId, out monitoredNode))
                        {
                            continue;
                        }

                        sources.Add(monitoredNode.Node);
                    }
                }

                for (int jj = 0; jj < sources.Count; jj++)
                {
                    sources[jj].ConditionRefresh(systemContext, events, true);
                }

                for (int jj = 0; jj < events.Count; jj++)
                {
                    monitoredItem.QueueEvent(events[jj]);
                }
            }

            return ServiceResult.Good;
        }

        public void TranslateBrowsePath(OperationContext context, object sourceHandle, RelativePathElement relativePath, IList<ExpandedNodeId> targetIds, IList<NodeId> unresolvedTargetIds)
        {
            throw new ServiceResultException(StatusCodes.BadNotImplemented);
        }

        public void Write(OperationContext context, IList<WriteValue> nodesToWrite, IList<ServiceResult> errors)
        {
            throw new ServiceResultException(StatusCodes.BadNotImplemented);
        }
        #endregion

        /// <summary>
        /// State of one paged history read, kept in the session between calls. StartTime and
        /// EndTime begin as the configuration's range and are moved by the builders as pages are
        /// served; Values holds the current page or, for processed reads, the values not yet
        /// returned.
        /// </summary>
        internal class HistoryReadRequest
        {
            public HistoryReadRequest(HistoryConfig config, LinkedList<DataValue> values, AggregateFilter filter, int actualsCount, int remainingNumValuesPerNode)
            {
                Configuration = config;
                Values = values;
                Filter = filter;
                StartTime = config.StartTime;
                EndTime = config.EndTime;
                ActualsCount = actualsCount;
                RemainingNumValuesPerNode = remainingNumValuesPerNode;
            }

            /// <summary>
            /// Decides whether a continuation point is saved. Ranges with an open end go by the
            /// remaining count. Otherwise a StartTime still equal to the configuration's original
            /// start gives false, and a moved start continues while it is short of the original end
            /// in the read's direction. Example: an original range of 10:00 to 11:00 with StartTime
            /// moved to 10:30:00.001 has more data.
            /// </summary>
            internal bool MoreDataAvailable()
            {
                // an open time bound is paged by the remaining number of values.
                if (DateTime.MinValue == Configuration.OriginalStartTime || DateTime.MinValue == Configuration.OriginalEndTime)
                {
                    return RemainingNumValuesPerNode > 0;
                }

                if (StartTime == Configuration.OriginalStartTime)
                {
                    return false;
                }

                if (TimeForwardLookUp)
                {
                    return StartTime < Configuration.OriginalEndTime;
                }

                return StartTime > Configuration.OriginalEndTime;
            }

            /// <summary>
            /// True when the configuration's original start is not later than its original end.
            /// </summary>
            internal bool TimeForwardLookUp
            {
                get
                {
                    return Configuration.OriginalStartTime <= Configuration.OriginalEndTime;
                }
            }

            internal HistoryConfig Configuration { get; private set; }

            internal byte[] ContinuationPoint { get; set; }

            internal LinkedList<DataValue> Values { get; set; }

            internal AggregateFilter Filter { get; set; }

            internal DateTime StartTime { get; set; }

            internal DateTime EndTime { get; set; }

            /// <summary>
            /// Number of raw values read for this page.
            /// </summary>
            internal int ActualsCount { get; set; }

            /// <summary>
            /// Values still owed by a count-limited open-range read; the time-bounded builders pass
            /// 0.
            /// </summary>
            internal int RemainingNumValuesPerNode { get; set; }
        }
    }
}
