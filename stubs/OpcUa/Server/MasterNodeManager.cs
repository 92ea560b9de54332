// Stand-in for the OPC UA .NET SDK (Opc.Ua.Server: master and core node managers): written from the program's callers; not the SDK's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Opc.Ua.Server
{
    /// <summary>
    /// Routes the services to the node managers: a node goes to the manager whose GetManagerHandle
    /// claims it (Browse, node metadata, external references); batch calls go to every manager in turn,
    /// each claiming its operations (Processed), as the node managers expect. An exception from a
    /// manager becomes the status of the operations it had claimed; unclaimed operations get
    /// BadNodeIdUnknown (BadMonitoredItemIdInvalid for monitored items).
    /// </summary>
    public class MasterNodeManager
    {
        /// <summary>
        /// Routes server services to a list of node managers with the core manager first. It finds
        /// a node's owner by asking each manager for a handle, and it lets each manager in turn
        /// claim operations in a batch. Exceptions and unclaimed operations become status codes.
        /// Startup must run before any service call, because the core manager's nodes exist only
        /// after CreateAddressSpace; Shutdown releases the managers in reverse order. The
        /// configuration and dynamic namespace URI passed to the constructor are ignored here,
        /// whereas the SDK's master node manager uses them. The core manager also builds only a
        /// handful of standard nodes by hand, unlike the SDK, whose server exposes the full
        /// standard address space.
        /// </summary>
        private readonly IServerInternal m_server;
        private readonly List<INodeManager> m_nodeManagers = new List<INodeManager>();
        private long m_lastMonitoredItemId;

        public MasterNodeManager(IServerInternal server, ApplicationConfiguration configuration, string dynamicNamespaceUri, params INodeManager[] additionalManagers)
        {
            if (server == null) throw new ArgumentNullException(nameof(server));
            m_server = server;

            m_nodeManagers.Add(new CoreNodeManager(server));
            if (additionalManagers != null)
            {
                m_nodeManagers.AddRange(additionalManagers.Where(m => m != null));
            }
        }

        /// <summary>Creates the address spaces and hands each external reference to the owner of its source node.</summary>
        internal void Startup()
        {
            Dictionary<NodeId, IList<IReference>> externalReferences = new Dictionary<NodeId, IList<IReference>>();
            foreach (INodeManager manager in m_nodeManagers)
            {
                manager.CreateAddressSpace(externalReferences);
            }

            foreach (KeyValuePair<NodeId, IList<IReference>> entry in externalReferences)
            {
                object handle;
                INodeManager owner = FindOwner(entry.Key, out handle);
                if (owner != null)
                {
                    owner.AddReferences(new Dictionary<NodeId, IList<IReference>>() { { entry.Key, entry.Value } });
                }
            }
        }

        /// <summary>Disposes the node managers (those that are not disposable delete their address space).</summary>
        internal void Shutdown()
        {
            for (int ii = m_nodeManagers.Count - 1; ii >= 0; ii--)
            {
                try
                {
                    IDisposable disposable = m_nodeManagers[ii] as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                    else
                    {
                        m_nodeManagers[ii].DeleteAddressSpace();
                    }
                }
                catch (Exception e)
                {
                    Utils.Trace(Utils.TraceMasks.Error, "Error stopping a node manager: {0}", e.Message);
                }
            }
        }

        /// <summary>The manager whose GetManagerHandle claims the node, with its handle.</summary>
        internal INodeManager FindOwner(NodeId nodeId, out object handle)
        {
            handle = null;
            if (NodeId.IsNull(nodeId))
            {
                return null;
            }

            foreach (INodeManager manager in m_nodeManagers)
            {
                try
                {
                    handle = manager.GetManagerHandle(nodeId);
                }
                catch (Exception e)
                {
                    Utils.Trace("GetManagerHandle({0}) failed: {1}", nodeId, e.Message);
                    handle = null;
                }

                if (handle != null)
                {
                    return manager;
                }
            }

            return null;
        }

        internal ServiceResult Browse(OperationContext context, NodeId nodeToBrowse, BrowseDirection browseDirection, NodeId referenceTypeId, bool includeSubtypes, uint maxReferences, IList<ReferenceDescription> references, out ContinuationPoint continuationPoint)
        {
            continuationPoint = null;
            object handle;
            INodeManager owner = FindOwner(nodeToBrowse, out handle);
            if (owner == null)
            {
                return StatusCodes.BadNodeIdUnknown;
            }

            continuationPoint = new ContinuationPoint()
            {
                Manager = owner,
                NodeToBrowse = handle,
                View = null,
                ReferenceTypeId = referenceTypeId,
                IncludeSubtypes = includeSubtypes,
                BrowseDirection = browseDirection,
                ResultMask = BrowseResultMask.All,
                NodeClassMask = 0,
                MaxResultsToReturn = maxReferences
            };

            return BrowseNext(context, ref continuationPoint, references);
        }

        /// <summary>Continues a browse with its owner; the point is null afterwards when the browse is complete.</summary>
        internal ServiceResult BrowseNext(OperationContext context, ref ContinuationPoint continuationPoint, IList<ReferenceDescription> references)
        {
            try
            {
                continuationPoint.Manager.Browse(context, ref continuationPoint, references);
            }
            catch (Exception e)
            {
                if (continuationPoint != null)
                {
                    continuationPoint.Dispose();
                    continuationPoint = null;
                }
                references.Clear();
                return ToResult(e);
            }

            for (int ii = references.Count - 1; ii >= 0; ii--)
            {
                if (references[ii].Unfiltered && !FillTargetAttributes(context, references[ii]))
                {
                    references.RemoveAt(ii);
                }
            }

            return ServiceResult.Good;
        }

        /// <summary>
        /// Fills an unfiltered reference with the metadata of its target from the target's owner; false when
        /// the owner claims the target but has no metadata for it (the node does not exist: the reference is dropped).
        /// </summary>
        private bool FillTargetAttributes(OperationContext context, ReferenceDescription reference)
        {
            if (reference.NodeId == null || reference.NodeId.IsAbsolute)
            {
                return true;
            }

            object handle;
            INodeManager owner = FindOwner((NodeId)reference.NodeId, out handle);
            if (owner == null)
            {
                return true;
            }

            NodeMetadata metadata = null;
            try
            {
                metadata = owner.GetNodeMetadata(context, handle, BrowseResultMask.All);
            }
            catch (Exception e)
            {
                Utils.Trace("GetNodeMetadata({0}) failed: {1}", reference.NodeId, e.Message);
                return true;
            }

            if (metadata == null)
            {
                return false;
            }

            reference.SetTargetAttributes(BrowseResultMask.All, metadata.NodeClass, metadata.BrowseName, metadata.DisplayName, metadata.TypeDefinition);
            reference.Unfiltered = false;
            return true;
        }

        internal IList<DataValue> Read(OperationContext context, double maxAge, IList<ReadValueId> nodesToRead)
        {
            int count = nodesToRead.Count;
            DataValue[] values = new DataValue[count];
            ServiceResult[] errors = new ServiceResult[count];
            foreach (ReadValueId nodeToRead in nodesToRead)
            {
                nodeToRead.Processed = false;
            }

            Dispatch(m_nodeManagers, count, ii => nodesToRead[ii].Processed, m => m.Read(context, maxAge, nodesToRead, values, errors), errors);

            DataValue[] results = new DataValue[count];
            for (int ii = 0; ii < count; ii++)
            {
                if (!nodesToRead[ii].Processed)
                {
                    results[ii] = ErrorValue(StatusCodes.BadNodeIdUnknown);
                }
                else if (ServiceResult.IsBad(errors[ii]))
                {
                    results[ii] = ErrorValue(errors[ii].StatusCode);
                }
                else
                {
                    results[ii] = values[ii] ?? ErrorValue(StatusCodes.BadInternalError);
                }
            }

            return results;
        }

        internal IList<HistoryReadResult> HistoryRead(OperationContext context, HistoryReadDetails details, TimestampsToReturn timestampsToReturn, bool releaseContinuationPoints, IList<HistoryReadValueId> nodesToRead)
        {
            int count = nodesToRead.Count;
            HistoryReadResult[] results = new HistoryReadResult[count];
            ServiceResult[] errors = new ServiceResult[count];
            foreach (HistoryReadValueId nodeToRead in nodesToRead)
            {
                nodeToRead.Processed = false;
            }

            if (details != null)
            {
                Dispatch(m_nodeManagers, count, ii => nodesToRead[ii].Processed, m => m.HistoryRead(context, details, timestampsToReturn, releaseContinuationPoints, nodesToRead, results, errors), errors);
            }

            for (int ii = 0; ii < count; ii++)
            {
                HistoryReadResult result = results[ii] = results[ii] ?? new HistoryReadResult();
                if (details == null)
                {
                    result.StatusCode = StatusCodes.BadHistoryOperationInvalid;
                }
                else if (!nodesToRead[ii].Processed)
                {
                    result.StatusCode = StatusCodes.BadNodeIdUnknown;
                }
                else if (errors[ii] != null)
                {
                    result.StatusCode = errors[ii].StatusCode;
                }
            }

            return results;
        }

        internal IList<ServiceResult> CreateMonitoredItems(OperationContext context, uint subscriptionId, double publishingInterval, TimestampsToReturn timestampsToReturn, IList<MonitoredItemCreateRequest> itemsToCreate, out IList<IMonitoredItem> monitoredItems)
        {
            int count = itemsToCreate.Count;
            ServiceResult[] errors = new ServiceResult[count];
            MonitoringFilterResult[] filterResults = new MonitoringFilterResult[count];
            IMonitoredItem[] items = new IMonitoredItem[count];
            foreach (MonitoredItemCreateRequest itemToCreate in itemsToCreate)
            {
                itemToCreate.Processed = false;
            }

            // An event item (the EventNotifier attribute) is subscribed through the owner's SubscribeToEvents.
            for (int ii = 0; ii < count; ii++)
            {
                MonitoredItemCreateRequest itemToCreate = itemsToCreate[ii];
                object handle = null;
                INodeManager owner = itemToCreate.ItemToMonitor != null && itemToCreate.ItemToMonitor.AttributeId == Attributes.EventNotifier ? FindOwner(itemToCreate.ItemToMonitor.NodeId, out handle) : null;
                if (owner == null)
                {
                    continue;
                }

                itemToCreate.Processed = true;
                MonitoringParameters parameters = itemToCreate.RequestedParameters;
                MonitoredItem item = new MonitoredItem(m_server, owner, handle, subscriptionId, Utils.IncrementIdentifier(ref m_lastMonitoredItemId), context.Session, itemToCreate.ItemToMonitor, context.DiagnosticsMask, timestampsToReturn, itemToCreate.MonitoringMode, parameters.ClientHandle, null, null, null, 0, parameters.QueueSize, parameters.DiscardOldest, 0);
                errors[ii] = owner.SubscribeToEvents(context, handle, subscriptionId, item, false);
                items[ii] = item;
            }

            Dispatch(m_nodeManagers, count, ii => itemsToCreate[ii].Processed, m => m.CreateMonitoredItems(context, subscriptionId, publishingInterval, timestampsToReturn, itemsToCreate, errors, filterResults, items, ref m_lastMonitoredItemId), errors);

            for (int ii = 0; ii < count; ii++)
            {
                if (!itemsToCreate[ii].Processed)
                {
                    errors[ii] = StatusCodes.BadNodeIdUnknown;
                }
                else if (ServiceResult.IsBad(errors[ii]))
                {
                    items[ii] = null;
                }
                else if (items[ii] == null)
                {
                    errors[ii] = StatusCodes.BadInternalError;
                }
            }

            monitoredItems = items;
            return errors;
        }

        internal IList<ServiceResult> ModifyMonitoredItems(OperationContext context, TimestampsToReturn timestampsToReturn, IList<IMonitoredItem> monitoredItems, IList<MonitoredItemModifyRequest> itemsToModify)
        {
            int count = monitoredItems.Count;
            ServiceResult[] errors = new ServiceResult[count];
            MonitoringFilterResult[] filterResults = new MonitoringFilterResult[count];
            foreach (MonitoredItemModifyRequest itemToModify in itemsToModify)
            {
                itemToModify.Processed = false;
            }

            Dispatch(Owners(monitoredItems), count, ii => itemsToModify[ii].Processed, m => m.ModifyMonitoredItems(context, timestampsToReturn, monitoredItems, itemsToModify, errors, filterResults), errors);
            return Unclaimed(errors, ii => itemsToModify[ii].Processed);
        }

        internal IList<ServiceResult> SetMonitoringMode(OperationContext context, MonitoringMode monitoringMode, IList<IMonitoredItem> monitoredItems)
        {
            int count = monitoredItems.Count;
            ServiceResult[] errors = new ServiceResult[count];
            bool[] processed = new bool[count];

            Dispatch(Owners(monitoredItems), count, ii => processed[ii], m => m.SetMonitoringMode(context, monitoringMode, monitoredItems, processed, errors), errors);
            return Unclaimed(errors, ii => processed[ii]);
        }

        internal IList<ServiceResult> DeleteMonitoredItems(OperationContext context, IList<IMonitoredItem> monitoredItems)
        {
            int count = monitoredItems.Count;
            ServiceResult[] errors = new ServiceResult[count];
            bool[] processed = new bool[count];

            Dispatch(Owners(monitoredItems), count, ii => processed[ii], m => m.DeleteMonitoredItems(context, monitoredItems, processed, errors), errors);

            for (int ii = 0; ii < count; ii++)
            {
                MonitoredItem item = monitoredItems[ii] as MonitoredItem;
                if (item != null && processed[ii] && ServiceResult.IsGood(errors[ii]))
                {
                    item.Deleted();
                }
            }

            return Unclaimed(errors, ii => processed[ii]);
        }

        internal void SessionClosing(OperationContext context, NodeId sessionId)
        {
            foreach (INodeManager manager in m_nodeManagers)
            {
                try
                {
                    manager.SessionClosing(context, sessionId, true);
                }
                catch (Exception e)
                {
                    Utils.Trace("SessionClosing failed: {0}", e.Message);
                }
            }
        }

        private static IEnumerable<INodeManager> Owners(IList<IMonitoredItem> monitoredItems)
        {
            return monitoredItems.Where(m => m != null && m.NodeManager != null).Select(m => m.NodeManager).Distinct().ToList();
        }

        private static IList<ServiceResult> Unclaimed(ServiceResult[] errors, Func<int, bool> processed)
        {
            for (int ii = 0; ii < errors.Length; ii++)
            {
                if (!processed(ii))
                {
                    errors[ii] = StatusCodes.BadMonitoredItemIdInvalid;
                }
            }
            return errors;
        }

        /// <summary>Calls each manager in turn until every operation is claimed; an exception becomes the status of what that call claimed.</summary>
        private static void Dispatch(IEnumerable<INodeManager> managers, int count, Func<int, bool> processed, Action<INodeManager> call, IList<ServiceResult> errors)
        {
            foreach (INodeManager manager in managers)
            {
                bool[] before = new bool[count];
                bool pending = false;
                for (int ii = 0; ii < count; ii++)
                {
                    before[ii] = processed(ii);
                    pending |= !before[ii];
                }

                if (!pending)
                {
                    return;
                }

                try
                {
                    call(manager);
                }
                catch (Exception e)
                {
                    ServiceResult error = ToResult(e);
                    Utils.Trace("{0} failed: {1}", manager.GetType().Name, error);
                    for (int ii = 0; ii < count; ii++)
                    {
                        if (!before[ii] && processed(ii))
                        {
                            errors[ii] = error;
                        }
                    }
                }
            }
        }

        private static ServiceResult ToResult(Exception e)
        {
            ServiceResultException sre = e as ServiceResultException;
            if (sre != null)
            {
                return sre.Result;
            }
            return new ServiceResult(e, StatusCodes.BadUnexpectedError, null, null, new LocalizedText(e.Message));
        }

        private static DataValue ErrorValue(StatusCode code)
        {
            DataValue value = new DataValue();
            value.StatusCode = code;
            value.ServerTimestamp = DateTime.UtcNow;
            return value;
        }
    }

    /// <summary>Holds the standard nodes a browse from the Objects folder needs: the Root and Objects folders and FolderType.</summary>
    internal sealed class CoreNodeManager : INodeManager
    {
        private readonly IServerInternal m_server;
        private readonly NodeIdDictionary<NodeState> m_nodes = new NodeIdDictionary<NodeState>();
        private readonly object m_lock = new object();

        public CoreNodeManager(IServerInternal server)
        {
            m_server = server;
        }

        public IEnumerable<string> NamespaceUris { get { return new string[] { NamespaceTable.OpcUaNamespaceUri }; } }

        public void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences)
        {
            lock (m_lock)
            {
                FolderState root = AddFolder(ObjectIds.RootFolder, "Root");
                FolderState objects = AddFolder(ObjectIds.ObjectsFolder, "Objects");
                root.AddReference(ReferenceTypeIds.Organizes, false, objects.NodeId);
                objects.AddReference(ReferenceTypeIds.Organizes, true, root.NodeId);

                // The server's build information (StandardServer.LoadServerProperties) under Server/ServerStatus/BuildInfo.
                BaseObjectState server = new BaseObjectState(null);
                server.Create(m_server.DefaultSystemContext, ObjectIds.Server, new QualifiedName("Server", 0), new LocalizedText("Server"), false);
                m_nodes[server.NodeId] = server;
                objects.AddReference(ReferenceTypeIds.Organizes, false, server.NodeId);
                server.AddReference(ReferenceTypeIds.Organizes, true, objects.NodeId);
                ServerProperties properties = ((ServerInternal)m_server).ServerProperties;
                BaseInstanceState buildInfo = AddVariable(AddVariable(server, 2256, "ServerStatus", null), 2260, "BuildInfo", null);
                AddVariable(buildInfo, 2261, "ProductName", properties.ProductName);
                AddVariable(buildInfo, 2262, "ProductUri", properties.ProductUri);
                AddVariable(buildInfo, 2263, "ManufacturerName", properties.ManufacturerName);
                AddVariable(buildInfo, 2264, "SoftwareVersion", properties.SoftwareVersion);
                AddVariable(buildInfo, 2265, "BuildNumber", properties.BuildNumber);
                AddVariable(buildInfo, 2266, "BuildDate", properties.BuildDate);

                BaseObjectTypeState folderType = new BaseObjectTypeState();
                folderType.Create(m_server.DefaultSystemContext, ObjectTypeIds.FolderType, new QualifiedName("FolderType", 0), new LocalizedText("FolderType"), false);
                m_nodes[folderType.NodeId] = folderType;
            }
        }

        private BaseInstanceState AddVariable(NodeState parent, uint id, string name, object value)
        {
            BaseDataVariableState variable = new BaseDataVariableState(parent);
            variable.Create(m_server.DefaultSystemContext, new NodeId(id), new QualifiedName(name, 0), new LocalizedText(name), false);
            variable.Value = value;
            parent.AddChild(variable);
            m_nodes[variable.NodeId] = variable;
            return variable;
        }

        private FolderState AddFolder(NodeId nodeId, string name)
        {
            FolderState folder = new FolderState(null);
            folder.Create(m_server.DefaultSystemContext, nodeId, new QualifiedName(name, 0), new LocalizedText(name), false);
            m_nodes[nodeId] = folder;
            return folder;
        }

        public void DeleteAddressSpace()
        {
            lock (m_lock)
            {
                m_nodes.Clear();
            }
        }

        public object GetManagerHandle(NodeId nodeId)
        {
            return Find(nodeId);
        }

        private NodeState Find(NodeId nodeId)
        {
            if (NodeId.IsNull(nodeId))
            {
                return null;
            }

            lock (m_lock)
            {
                NodeState node;
                m_nodes.TryGetValue(nodeId, out node);
                return node;
            }
        }

        public void AddReferences(IDictionary<NodeId, IList<IReference>> references)
        {
            lock (m_lock)
            {
                foreach (KeyValuePair<NodeId, IList<IReference>> entry in references)
                {
                    NodeState source;
                    if (!m_nodes.TryGetValue(entry.Key, out source))
                    {
                        continue;
                    }

                    foreach (IReference reference in entry.Value)
                    {
                        if (!source.ReferenceExists(reference.ReferenceTypeId, reference.IsInverse, reference.TargetId))
                        {
                            source.AddReference(reference.ReferenceTypeId, reference.IsInverse, reference.TargetId);
                        }
                    }
                }
            }
        }

        public ServiceResult DeleteReference(object sourceHandle, NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId, bool deleteBidirectional)
        {
            return StatusCodes.BadNotSupported;
        }

        public NodeMetadata GetNodeMetadata(OperationContext context, object targetHandle, BrowseResultMask resultMask)
        {
            NodeState node = targetHandle as NodeState;
            if (node == null)
            {
                return null;
            }

            BaseInstanceState instance = node as BaseInstanceState;
            return new NodeMetadata(node, node.NodeId)
            {
                NodeClass = node.NodeClass,
                BrowseName = node.BrowseName,
                DisplayName = node.DisplayName,
                TypeDefinition = instance != null ? instance.TypeDefinitionId : null
            };
        }

        public void Browse(OperationContext context, ref ContinuationPoint continuationPoint, IList<ReferenceDescription> references)
        {
            NodeState source = continuationPoint.NodeToBrowse as NodeState;
            if (source == null)
            {
                throw new ServiceResultException(StatusCodes.BadNodeIdUnknown);
            }

            lock (m_lock)
            {
                INodeBrowser browser = continuationPoint.Data as INodeBrowser;
                if (browser == null)
                {
                    continuationPoint.Data = browser = source.CreateBrowser(
                        m_server.DefaultSystemContext.Copy(context),
                        continuationPoint.View,
                        continuationPoint.ReferenceTypeId,
                        continuationPoint.IncludeSubtypes,
                        continuationPoint.BrowseDirection,
                        null,
                        null,
                        false);
                }

                for (IReference reference = browser.Next(); reference != null; reference = browser.Next())
                {
                    ReferenceDescription description = Describe(reference, continuationPoint);
                    if (continuationPoint.MaxResultsToReturn != 0 && references.Count >= continuationPoint.MaxResultsToReturn)
                    {
                        browser.Push(reference);
                        return;
                    }

                    references.Add(description);
                }
            }

            continuationPoint.Dispose();
            continuationPoint = null;
        }

        private ReferenceDescription Describe(IReference reference, ContinuationPoint continuationPoint)
        {
            ReferenceDescription description = new ReferenceDescription();
            description.NodeId = reference.TargetId;
            description.SetReferenceType(continuationPoint.ResultMask, reference.ReferenceTypeId, !reference.IsInverse);

            NodeState target = null;
            if (reference.TargetId != null && !reference.TargetId.IsAbsolute)
            {
                m_nodes.TryGetValue((NodeId)reference.TargetId, out target);
            }

            if (target == null)
            {
                description.Unfiltered = true;
                return description;
            }

            BaseInstanceState instance = target as BaseInstanceState;
            description.SetTargetAttributes(continuationPoint.ResultMask, target.NodeClass, target.BrowseName, target.DisplayName, instance != null ? instance.TypeDefinitionId : null);
            return description;
        }

        /// <summary>
        /// Empty here, so no browse path is resolved from these nodes, whereas the SDK's core
        /// manager follows the references of the nodes it holds to resolve targets.
        /// </summary>
        public void TranslateBrowsePath(OperationContext context, object sourceHandle, RelativePathElement relativePath, IList<ExpandedNodeId> targetIds, IList<NodeId> unresolvedTargetIds)
        {
        }

        public void Read(OperationContext context, double maxAge, IList<ReadValueId> nodesToRead, IList<DataValue> values, IList<ServiceResult> errors)
        {
            ServerSystemContext systemContext = m_server.DefaultSystemContext.Copy(context);
            lock (m_lock)
            {
                for (int ii = 0; ii < nodesToRead.Count; ii++)
                {
                    ReadValueId nodeToRead = nodesToRead[ii];
                    NodeState node;
                    if (nodeToRead.Processed || NodeId.IsNull(nodeToRead.NodeId) || !m_nodes.TryGetValue(nodeToRead.NodeId, out node))
                    {
                        continue;
                    }

                    nodeToRead.Processed = true;
                    DataValue value = values[ii] = new DataValue();
                    value.ServerTimestamp = DateTime.UtcNow;
                    errors[ii] = node.ReadAttribute(systemContext, nodeToRead.AttributeId, nodeToRead.ParsedIndexRange, nodeToRead.DataEncoding, value);
                }
            }
        }

        public void HistoryRead(OperationContext context, HistoryReadDetails details, TimestampsToReturn timestampsToReturn, bool releaseContinuationPoints, IList<HistoryReadValueId> nodesToRead, IList<HistoryReadResult> results, IList<ServiceResult> errors)
        {
            for (int ii = 0; ii < nodesToRead.Count; ii++)
            {
                if (!nodesToRead[ii].Processed && Find(nodesToRead[ii].NodeId) != null)
                {
                    nodesToRead[ii].Processed = true;
                    errors[ii] = StatusCodes.BadHistoryOperationUnsupported;
                }
            }
        }

        /// <summary>
        /// Claims nothing here, so a write to these nodes is never handled by this manager, whereas
        /// the SDK's core manager writes the attributes of the nodes it holds.
        /// </summary>
        public void Write(OperationContext context, IList<WriteValue> nodesToWrite, IList<ServiceResult> errors)
        {
        }

        public void HistoryUpdate(OperationContext context, Type detailsType, IList<HistoryUpdateDetails> nodesToUpdate, IList<HistoryUpdateResult> results, IList<ServiceResult> errors)
        {
        }

        public void Call(OperationContext context, IList<CallMethodRequest> methodsToCall, IList<CallMethodResult> results, IList<ServiceResult> errors)
        {
        }

        public ServiceResult SubscribeToEvents(OperationContext context, object sourceId, uint subscriptionId, IEventMonitoredItem monitoredItem, bool unsubscribe)
        {
            return StatusCodes.BadNotSupported;
        }

        public ServiceResult SubscribeToAllEvents(OperationContext context, uint subscriptionId, IEventMonitoredItem monitoredItem, bool unsubscribe)
        {
            return StatusCodes.BadNotSupported;
        }

        public ServiceResult ConditionRefresh(OperationContext context, IList<IEventMonitoredItem> monitoredItems)
        {
            return ServiceResult.Good;
        }

        public void SessionClosing(OperationContext context, NodeId sessionId, bool deleteSubscriptions)
        {
        }

        public bool IsNodeInView(OperationContext context, NodeId viewId, object nodeHandle)
        {
            return nodeHandle is NodeState;
        }

        /// <summary>The folders do not change: monitoring them is not supported.</summary>
        public void CreateMonitoredItems(OperationContext context, uint subscriptionId, double publishingInterval, TimestampsToReturn timestampsToReturn, IList<MonitoredItemCreateRequest> itemsToCreate, IList<ServiceResult> errors, IList<MonitoringFilterResult> filterResults, IList<IMonitoredItem> monitoredItems, ref long globalIdCounter)
        {
            // Every item on these nodes is claimed with BadNotSupported, including the BuildInfo
            // variables, whereas the SDK lets clients monitor the values of its standard
            // variables.
            for (int ii = 0; ii < itemsToCreate.Count; ii++)
            {
                if (!itemsToCreate[ii].Processed && itemsToCreate[ii].ItemToMonitor != null && Find(itemsToCreate[ii].ItemToMonitor.NodeId) != null)
                {
                    itemsToCreate[ii].Processed = true;
                    errors[ii] = StatusCodes.BadNotSupported;
                }
            }
        }

        public void ModifyMonitoredItems(OperationContext context, TimestampsToReturn timestampsToReturn, IList<IMonitoredItem> monitoredItems, IList<MonitoredItemModifyRequest> itemsToModify, IList<ServiceResult> errors, IList<MonitoringFilterResult> filterResults)
        {
        }

        public void DeleteMonitoredItems(OperationContext context, IList<IMonitoredItem> monitoredItems, IList<bool> processedItems, IList<ServiceResult> errors)
        {
        }

        public void SetMonitoringMode(OperationContext context, MonitoringMode monitoringMode, IList<IMonitoredItem> monitoredItems, IList<bool> processedItems, IList<ServiceResult> errors)
        {
        }
    }
}
