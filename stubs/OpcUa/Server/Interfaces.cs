// Stand-in for the OPC UA .NET SDK (Opc.Ua.Server: node-manager contracts and small server types): written from the program's callers; not the SDK's code.
using System;
using System.Collections.Generic;

namespace Opc.Ua.Server
{
    /// <summary>The contract between the master node manager and a node manager.</summary>
    public interface INodeManager
    {
        IEnumerable<string> NamespaceUris { get; }
        void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences);
        void DeleteAddressSpace();
        object GetManagerHandle(NodeId nodeId);
        void AddReferences(IDictionary<NodeId, IList<IReference>> references);
        ServiceResult DeleteReference(object sourceHandle, NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId, bool deleteBidirectional);
        NodeMetadata GetNodeMetadata(OperationContext context, object targetHandle, BrowseResultMask resultMask);
        void Browse(OperationContext context, ref ContinuationPoint continuationPoint, IList<ReferenceDescription> references);
        void TranslateBrowsePath(OperationContext context, object sourceHandle, RelativePathElement relativePath, IList<ExpandedNodeId> targetIds, IList<NodeId> unresolvedTargetIds);
        void Read(OperationContext context, double maxAge, IList<ReadValueId> nodesToRead, IList<DataValue> values, IList<ServiceResult> errors);
        void HistoryRead(OperationContext context, HistoryReadDetails details, TimestampsToReturn timestampsToReturn, bool releaseContinuationPoints, IList<HistoryReadValueId> nodesToRead, IList<HistoryReadResult> results, IList<ServiceResult> errors);
        void Write(OperationContext context, IList<WriteValue> nodesToWrite, IList<ServiceResult> errors);
        void HistoryUpdate(OperationContext context, Type detailsType, IList<HistoryUpdateDetails> nodesToUpdate, IList<HistoryUpdateResult> results, IList<ServiceResult> errors);
        void Call(OperationContext context, IList<CallMethodRequest> methodsToCall, IList<CallMethodResult> results, IList<ServiceResult> errors);
        ServiceResult SubscribeToEvents(OperationContext context, object sourceId, uint subscriptionId, IEventMonitoredItem monitoredItem, bool unsubscribe);
        ServiceResult SubscribeToAllEvents(OperationContext context, uint subscriptionId, IEventMonitoredItem monitoredItem, bool unsubscribe);
        ServiceResult ConditionRefresh(OperationContext context, IList<IEventMonitoredItem> monitoredItems);
        void SessionClosing(OperationContext context, NodeId sessionId, bool deleteSubscriptions);
        bool IsNodeInView(OperationContext context, NodeId viewId, object nodeHandle);
        void CreateMonitoredItems(OperationContext context, uint subscriptionId, double publishingInterval, TimestampsToReturn timestampsToReturn, IList<MonitoredItemCreateRequest> itemsToCreate, IList<ServiceResult> errors, IList<MonitoringFilterResult> filterResults, IList<IMonitoredItem> monitoredItems, ref long globalIdCounter);
        void ModifyMonitoredItems(OperationContext context, TimestampsToReturn timestampsToReturn, IList<IMonitoredItem> monitoredItems, IList<MonitoredItemModifyRequest> itemsToModify, IList<ServiceResult> errors, IList<MonitoringFilterResult> filterResults);
        void DeleteMonitoredItems(OperationContext context, IList<IMonitoredItem> monitoredItems, IList<bool> processedItems, IList<ServiceResult> errors);
        void SetMonitoringMode(OperationContext context, MonitoringMode monitoringMode, IList<IMonitoredItem> monitoredItems, IList<bool> processedItems, IList<ServiceResult> errors);
    }

    /// <summary>A node manager of the later contract (here: the same members).</summary>
    public interface INodeManager2 : INodeManager
    {
    }

    /// <summary>Gives new nodes their ids.</summary>
    public interface INodeIdFactory
    {
        NodeId New(ISystemContext context, NodeState node);
    }

    /// <summary>A monitored item as node managers see it.</summary>
    public interface IMonitoredItem
    {
        object ManagerHandle { get; }
        uint Id { get; }
        INodeManager NodeManager { get; }
    }

    /// <summary>A monitored item that reports data changes.</summary>
    public interface IDataChangeMonitoredItem : IMonitoredItem
    {
    }

    /// <summary>A monitored item that reports events.</summary>
    public interface IEventMonitoredItem : IMonitoredItem
    {
        bool MonitoringAllEvents { get; }
    }

    /// <summary>Computes an aggregate from raw values fed in time order.</summary>
    public interface IAggregateCalculator
    {
        void QueueRawValue(DataValue value);

        /// <summary>The next processed value, or null; returnPartial also gives the intervals not yet closed by later data.</summary>
        DataValue GetProcessedValue(bool returnPartial);
    }

    /// <summary>The internals of a running server, handed to node managers.</summary>
    public interface IServerInternal
    {
        ServerSystemContext DefaultSystemContext { get; }
        NamespaceTable NamespaceUris { get; }
        TypeTable TypeTree { get; }
        AggregateManager AggregateManager { get; }
        EventManager EventManager { get; }
        SessionManager SessionManager { get; }
        void ReportEvent(ISystemContext context, IFilterTarget e);
    }

    public delegate void ImpersonateEventHandler(Session session, ImpersonateEventArgs args);

    /// <summary>Raised when a session presents an identity token; the handler sets Identity or throws ServiceResultException.</summary>
    public class ImpersonateEventArgs : EventArgs
    {
        public ImpersonateEventArgs(UserIdentityToken newIdentity)
        {
            NewIdentity = newIdentity;
        }

        public object NewIdentity { get; private set; }
        public UserIdentity Identity { get; set; }
    }

    /// <summary>The state of a browse between calls.</summary>
    public class ContinuationPoint : IDisposable
    {
        public ContinuationPoint()
        {
            Id = Guid.NewGuid();
        }

        internal Guid Id { get; private set; }
        internal INodeManager Manager { get; set; }
        public object NodeToBrowse { get; internal set; }
        public ViewDescription View { get; internal set; }
        public NodeId ReferenceTypeId { get; internal set; }
        public bool IncludeSubtypes { get; internal set; }
        public BrowseDirection BrowseDirection { get; internal set; }
        public BrowseResultMask ResultMask { get; internal set; }
        public uint NodeClassMask { get; internal set; }
        public uint MaxResultsToReturn { get; internal set; }
        public object Data { get; set; }

        /// <summary>Releases the point (and its browser, if disposable).</summary>
        public void Dispose()
        {
            IDisposable data = Data as IDisposable;
            Data = null;
            if (data != null)
            {
                data.Dispose();
            }
        }
    }

    /// <summary>The handle of a predefined node (or of a component below one).</summary>
    public class NodeHandle
    {
        public NodeHandle()
        {
        }

        public NodeId NodeId { get; set; }
        public bool Validated { get; set; }
        public NodeState Node { get; set; }
        public NodeId RootId { get; internal set; }
        public string ComponentPath { get; internal set; }
        public int Index { get; set; }
    }

    /// <summary>A dictionary keyed by NodeId.</summary>
    public class NodeIdDictionary<T> : Dictionary<NodeId, T>
    {
    }

    /// <summary>What the master node manager needs to describe a node it does not own.</summary>
    public class NodeMetadata
    {
        public NodeMetadata(object handle, NodeId nodeId)
        {
        }

        public NodeClass NodeClass { get; set; }
        public QualifiedName BrowseName { get; set; }
        public LocalizedText DisplayName { get; set; }
        public AttributeWriteMask WriteMask { get; set; }
        public NodeId DataType { get; set; }
        public int ValueRank { get; set; }
        public IList<uint> ArrayDimensions { get; set; }
        public byte AccessLevel { get; set; }
        public byte EventNotifier { get; set; }
        public bool Executable { get; set; }
        public NodeId TypeDefinition { get; set; }
        public NodeId ModellingRule { get; set; }
    }

    /// <summary>The context of one service call: the session and so its user identity.</summary>
    public class OperationContext
    {
        internal OperationContext(Session session)
        {
            Session = session;
        }

        public Session Session { get; private set; }
        public IUserIdentity UserIdentity { get { return Session != null ? Session.Identity : null; } }
        public DiagnosticsMasks DiagnosticsMask { get; internal set; }
    }

    /// <summary>An aggregate filter as revised by the server.</summary>
    public class ServerAggregateFilter
    {
        public double ProcessingInterval { get; set; }
        public DateTime StartTime { get; set; }
        public AggregateConfiguration AggregateConfiguration { get; set; }
    }

    /// <summary>The server's event monitored items: none here (event items go to the node manager that owns the notifier).</summary>
    public class EventManager
    {
        public IList<IEventMonitoredItem> GetMonitoredItems()
        {
            return new List<IEventMonitoredItem>();
        }
    }
}
