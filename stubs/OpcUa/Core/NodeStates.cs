// Stand-in for the OPC UA .NET SDK (Opc.Ua): written from the program's callers; not the SDK's code.
// Node states: the system context, NodeState and its instance, type, object, variable and view classes.
using System;
using System.Collections.Generic;

namespace Opc.Ua
{
    public delegate void NodeStateReportEventHandler(ISystemContext context, NodeState node, IFilterTarget e);

    /// <summary>What node states need to know about the caller: identity, namespaces and the type tree.</summary>
    public interface ISystemContext
    {
        IUserIdentity UserIdentity { get; }
        NamespaceTable NamespaceUris { get; }
        TypeTable TypeTable { get; }
    }

    public class SystemContext : ISystemContext
    {
        public IUserIdentity UserIdentity { get; set; }
        public NamespaceTable NamespaceUris { get; set; }
        public TypeTable TypeTable { get; set; }
    }

    /// <summary>
    /// Base of all nodes: attributes, explicit references and child instances. The references of a
    /// node are its explicit ones plus the implied ones: to its children, to its parent (inverse),
    /// to its type definition and modelling rule (instances) and to its supertype (types, inverse HasSubtype).
    /// </summary>
    public abstract class NodeState
    {
        private readonly object m_lock = new object();
        private readonly List<BaseInstanceState> m_children = new List<BaseInstanceState>();
        private readonly List<ReferenceNode> m_references = new List<ReferenceNode>();
        private string m_symbolicName;

        protected NodeState(NodeClass nodeClass)
        {
            NodeClass = nodeClass;
        }

        public NodeId NodeId { get; set; }
        public NodeClass NodeClass { get; }
        public QualifiedName BrowseName { get; set; }
        public LocalizedText DisplayName { get; set; }
        public LocalizedText Description { get; set; }
        public AttributeWriteMask WriteMask { get; set; }
        public AttributeWriteMask UserWriteMask { get; set; }
        public NodeStateReportEventHandler OnReportEvent { get; set; }

        /// <summary>The name used in symbolic paths; the browse name unless set.</summary>
        public string SymbolicName
        {
            get => m_symbolicName ?? BrowseName?.Name;
            set => m_symbolicName = value;
        }

        internal string RawSymbolicName => m_symbolicName;

        /// <summary>
        /// Initialises a new node: Initialize(context), then the id and names, then InitializeOptionalChildren(context).
        /// </summary>
        public void Create(ISystemContext context, NodeId nodeId, QualifiedName browseName, LocalizedText displayName, bool assignNodeIds)
        {
            // The assignNodeIds argument is ignored here and children keep the NodeIds they
            // already have, unlike the SDK, where true has NodeIds assigned to the node's children
            // during Create.
            Initialize(context);
            NodeId = nodeId;
            if (browseName != null) BrowseName = browseName;
            if (displayName != null) DisplayName = displayName;
            else if (DisplayName == null && BrowseName != null) DisplayName = new LocalizedText(BrowseName.Name);
            InitializeOptionalChildren(context);
        }

        /// <summary>Sets the default attribute values of the node class.</summary>
        protected virtual void Initialize(ISystemContext context) { }

        /// <summary>Creates the optional children the node wants.</summary>
        protected virtual void InitializeOptionalChildren(ISystemContext context) { }

        #region Attributes
        /// <summary>Reads one attribute into the DataValue; returns the error (BadAttributeIdInvalid when the node has no such attribute).</summary>
        public ServiceResult ReadAttribute(ISystemContext context, uint attributeId, NumericRange indexRange, QualifiedName dataEncoding, DataValue value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));

            ServiceResult error;
            if (attributeId == Attributes.Value)
            {
                error = ReadValueAttribute(context, indexRange, dataEncoding, value);
            }
            else
            {
                object result = null;
                error = ReadNonValueAttribute(context, attributeId, ref result);
                if (!ServiceResult.IsBad(error))
                {
                    value.Value = result;
                    value.StatusCode = StatusCodes.Good;
                }
            }

            if (ServiceResult.IsBad(error))
            {
                value.Value = null;
                value.StatusCode = error.StatusCode;
                return error;
            }

            if (value.ServerTimestamp == DateTime.MinValue) value.ServerTimestamp = DateTime.UtcNow;
            return ServiceResult.Good;
        }

        /// <summary>Reads several attributes: the values in request order, null where an attribute cannot be read.</summary>
        public List<object> ReadAttributes(ISystemContext context, params uint[] attributeIds)
        {
            List<object> values = new List<object>();
            foreach (uint attributeId in attributeIds ?? new uint[0])
            {
                DataValue value = new DataValue();
                ServiceResult error = ReadAttribute(context, attributeId, NumericRange.Empty, null, value);
                values.Add(ServiceResult.IsBad(error) ? null : value.Value);
            }
            return values;
        }

        protected virtual ServiceResult ReadNonValueAttribute(ISystemContext context, uint attributeId, ref object value)
        {
            switch (attributeId)
            {
                case Attributes.NodeId: value = NodeId; break;
                case Attributes.NodeClass: value = NodeClass; break;
                case Attributes.BrowseName: value = BrowseName; break;
                case Attributes.DisplayName: value = DisplayName; break;
                case Attributes.Description: value = Description; break;
                case Attributes.WriteMask: value = (uint)WriteMask; break;
                case Attributes.UserWriteMask: value = (uint)UserWriteMask; break;
                default: return StatusCodes.BadAttributeIdInvalid;
            }
            return ServiceResult.Good;
        }

        /// <summary>Fills value, status and source timestamp of the Value attribute.</summary>
        protected virtual ServiceResult ReadValueAttribute(ISystemContext context, NumericRange indexRange, QualifiedName dataEncoding, DataValue value)
        {
            return StatusCodes.BadAttributeIdInvalid;
        }
        #endregion

        #region References
        public void AddReference(NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId)
        {
            if (NodeId.IsNull(referenceTypeId)) throw new ArgumentNullException(nameof(referenceTypeId));
            if (targetId is null) throw new ArgumentNullException(nameof(targetId));
            lock (m_lock)
            {
                if (FindExplicitReference(referenceTypeId, isInverse, targetId) < 0)
                    m_references.Add(new ReferenceNode(referenceTypeId, isInverse, targetId));
            }
        }

        /// <summary>Removes an explicit reference; false when there was none.</summary>
        public bool RemoveReference(NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId)
        {
            lock (m_lock)
            {
                int index = FindExplicitReference(referenceTypeId, isInverse, targetId);
                if (index < 0) return false;
                m_references.RemoveAt(index);
                return true;
            }
        }

        /// <summary>Whether the node has that reference, explicit or implied.</summary>
        public bool ReferenceExists(NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId)
        {
            foreach (IReference reference in GetAllReferences())
            {
                if (reference.IsInverse == isInverse && reference.ReferenceTypeId == referenceTypeId && reference.TargetId == targetId)
                    return true;
            }
            return false;
        }

        /// <summary>Appends all references of the node (explicit and implied).</summary>
        public void GetReferences(ISystemContext context, IList<IReference> references)
        {
            foreach (IReference reference in GetAllReferences()) references.Add(reference);
        }

        private int FindExplicitReference(NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId)
        {
            for (int ii = 0; ii < m_references.Count; ii++)
            {
                ReferenceNode reference = m_references[ii];
                if (reference.IsInverse == isInverse && reference.ReferenceTypeId == referenceTypeId && reference.TargetId == targetId)
                    return ii;
            }
            return -1;
        }

        internal List<ReferenceNode> GetExplicitReferences()
        {
            lock (m_lock) return new List<ReferenceNode>(m_references);
        }

        /// <summary>The implied references; those to children and the parent carry the target node.</summary>
        private List<NodeStateReference> GetImpliedReferences()
        {
            List<NodeStateReference> references = new List<NodeStateReference>();

            if (this is BaseInstanceState instance)
            {
                NodeState parent = instance.Parent;
                if (parent != null && !NodeId.IsNull(parent.NodeId))
                    references.Add(new NodeStateReference(instance.ReferenceTypeId ?? ReferenceTypeIds.HasComponent, true, parent));
                if (!NodeId.IsNull(instance.TypeDefinitionId))
                    references.Add(new NodeStateReference(ReferenceTypeIds.HasTypeDefinition, false, instance.TypeDefinitionId));
                if (!NodeId.IsNull(instance.ModellingRuleId))
                    references.Add(new NodeStateReference(ReferenceTypeIds.HasModellingRule, false, instance.ModellingRuleId));
            }

            if (this is BaseTypeState type && !NodeId.IsNull(type.SuperTypeId))
                references.Add(new NodeStateReference(ReferenceTypeIds.HasSubtype, true, type.SuperTypeId));

            lock (m_lock)
            {
                foreach (BaseInstanceState child in m_children)
                {
                    if (!NodeId.IsNull(child.NodeId))
                        references.Add(new NodeStateReference(child.ReferenceTypeId ?? ReferenceTypeIds.HasComponent, false, child));
                }
            }
            return references;
        }

        private List<IReference> GetAllReferences()
        {
            List<IReference> references = new List<IReference>(GetImpliedReferences());
            references.AddRange(GetExplicitReferences());
            return references;
        }
        #endregion

        #region Children
        public void AddChild(BaseInstanceState child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            lock (m_lock)
            {
                if (!m_children.Contains(child)) m_children.Add(child);
            }
            child.Parent = this;
            if (NodeId.IsNull(child.ReferenceTypeId))
                child.ReferenceTypeId = child is PropertyState ? ReferenceTypeIds.HasProperty : ReferenceTypeIds.HasComponent;
        }

        public void RemoveChild(BaseInstanceState child)
        {
            if (child == null) return;
            lock (m_lock) m_children.Remove(child);
            if (child.Parent == this) child.Parent = null;
        }

        /// <summary>Appends the child instances.</summary>
        public void GetChildren(ISystemContext context, IList<BaseInstanceState> children)
        {
            lock (m_lock)
            {
                foreach (BaseInstanceState child in m_children) children.Add(child);
            }
        }

        /// <summary>The child whose browse name has that name (any namespace), or null.</summary>
        public BaseInstanceState FindChild(ISystemContext context, string browseName)
        {
            lock (m_lock)
            {
                foreach (BaseInstanceState child in m_children)
                    if (child.BrowseName != null && child.BrowseName.Name == browseName) return child;
            }
            return null;
        }

        /// <summary>The descendant at a path of symbolic names joined with '_', or null.</summary>
        public NodeState FindChildBySymbolicName(ISystemContext context, string symbolicPath)
        {
            if (string.IsNullOrEmpty(symbolicPath)) return null;
            List<BaseInstanceState> children = new List<BaseInstanceState>();
            GetChildren(context, children);

            foreach (BaseInstanceState child in children)
            {
                string name = child.SymbolicName;
                if (string.IsNullOrEmpty(name)) continue;
                if (symbolicPath == name) return child;
                if (symbolicPath.StartsWith(name + "_", StringComparison.Ordinal))
                {
                    NodeState found = child.FindChildBySymbolicName(context, symbolicPath.Substring(name.Length + 1));
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>The topmost parent of this node (the node itself when it has none).</summary>
        public NodeState GetHierarchyRoot()
        {
            NodeState node = this;
            while (node is BaseInstanceState instance && instance.Parent != null) node = instance.Parent;
            return node;
        }
        #endregion

        #region Browsing
        public virtual INodeBrowser CreateBrowser(
            ISystemContext context,
            ViewDescription view,
            NodeId referenceType,
            bool includeSubtypes,
            BrowseDirection browseDirection,
            QualifiedName browseName,
            IEnumerable<IReference> additionalReferences,
            bool internalOnly)
        {
            NodeBrowser browser = new NodeBrowser(context, view, referenceType, includeSubtypes, browseDirection, browseName, additionalReferences, internalOnly);
            PopulateBrowser(context, browser);
            return browser;
        }

        /// <summary>Adds the node's references that the browser requires.</summary>
        protected virtual void PopulateBrowser(ISystemContext context, NodeBrowser browser)
        {
            foreach (NodeStateReference reference in GetImpliedReferences())
            {
                if (!browser.IsRequired(reference.ReferenceTypeId, reference.IsInverse)) continue;
                if (reference.Target != null) browser.Add(reference.ReferenceTypeId, reference.IsInverse, reference.Target);
                else browser.Add(reference);
            }

            foreach (ReferenceNode reference in GetExplicitReferences())
            {
                if (browser.IsRequired(reference.ReferenceTypeId, reference.IsInverse))
                    browser.Add(reference.ReferenceTypeId, reference.IsInverse, reference.TargetId);
            }
        }
        #endregion

        #region Events
        /// <summary>Event subscriptions on the node (and its children) start or stop; nothing reads that, so it is not counted.</summary>
        public void SetAreEventsMonitored(ISystemContext context, bool areEventsMonitored, bool includeChildren) { }

        /// <summary>Appends the current condition events of the node; the stand-in has no condition nodes, so none are added.</summary>
        public void ConditionRefresh(ISystemContext context, List<IFilterTarget> events, bool includeChildren)
        {
            if (!includeChildren) return;
            List<BaseInstanceState> children = new List<BaseInstanceState>();
            GetChildren(context, children);
            foreach (BaseInstanceState child in children) child.ConditionRefresh(context, events, true);
        }
        #endregion
    }

    /// <summary>A node with a type definition, placed under a parent by a reference type.</summary>
    public abstract class BaseInstanceState : NodeState
    {
        protected BaseInstanceState(NodeClass nodeClass, NodeState parent) : base(nodeClass)
        {
            Parent = parent;
        }

        public NodeState Parent { get; set; }

        /// <summary>The type of the reference from the parent to this node.</summary>
        public NodeId ReferenceTypeId { get; set; }
        public NodeId TypeDefinitionId { get; set; }
        public NodeId ModellingRuleId { get; set; }

        protected virtual NodeId GetDefaultTypeDefinitionId(NamespaceTable namespaceUris) => null;

        protected virtual NodeId GetDefaultReferenceTypeId() => ReferenceTypeIds.HasComponent;

        protected override void Initialize(ISystemContext context)
        {
            base.Initialize(context);
            TypeDefinitionId = GetDefaultTypeDefinitionId(context?.NamespaceUris);
            if (NodeId.IsNull(ReferenceTypeId)) ReferenceTypeId = GetDefaultReferenceTypeId();
        }
    }

    /// <summary>A type node (ObjectType, VariableType, DataType, ReferenceType).</summary>
    public abstract class BaseTypeState : NodeState
    {
        protected BaseTypeState(NodeClass nodeClass) : base(nodeClass) { }

        public NodeId SuperTypeId { get; set; }
        public bool IsAbstract { get; set; }

        protected override ServiceResult ReadNonValueAttribute(ISystemContext context, uint attributeId, ref object value)
        {
            if (attributeId == Attributes.IsAbstract)
            {
                value = IsAbstract;
                return ServiceResult.Good;
            }
            return base.ReadNonValueAttribute(context, attributeId, ref value);
        }
    }

    public class BaseObjectTypeState : BaseTypeState
    {
        public BaseObjectTypeState() : base(NodeClass.ObjectType) { }

        protected override void Initialize(ISystemContext context)
        {
            base.Initialize(context);
            if (NodeId.IsNull(SuperTypeId)) SuperTypeId = ObjectTypeIds.BaseObjectType;
        }
    }

    public class BaseObjectState : BaseInstanceState
    {
        public BaseObjectState(NodeState parent) : base(NodeClass.Object, parent) { }

        public byte EventNotifier { get; set; }

        protected override NodeId GetDefaultTypeDefinitionId(NamespaceTable namespaceUris) => ObjectTypeIds.BaseObjectType;

        protected override ServiceResult ReadNonValueAttribute(ISystemContext context, uint attributeId, ref object value)
        {
            if (attributeId == Attributes.EventNotifier)
            {
                value = EventNotifier;
                return ServiceResult.Good;
            }
            return base.ReadNonValueAttribute(context, attributeId, ref value);
        }
    }

    public class FolderState : BaseObjectState
    {
        public FolderState(NodeState parent) : base(parent) { }

        protected override NodeId GetDefaultTypeDefinitionId(NamespaceTable namespaceUris) => ObjectTypeIds.FolderType;

        protected override NodeId GetDefaultReferenceTypeId() => ReferenceTypeIds.Organizes;
    }

    /// <summary>A variable: its Value is stored exactly as given.</summary>
    public class BaseVariableState : BaseInstanceState
    {
        private object m_value;

        protected BaseVariableState(NodeState parent) : base(NodeClass.Variable, parent)
        {
            ValueRank = ValueRanks.Any;
            AccessLevel = AccessLevels.CurrentRead;
            UserAccessLevel = AccessLevels.CurrentRead;
        }

        /// <summary>The value as given; setting it stamps Timestamp with the current time.</summary>
        public object Value
        {
            get => m_value;
            set
            {
                m_value = value;
                Timestamp = DateTime.UtcNow;
            }
        }

        public StatusCode StatusCode { get; set; }

        /// <summary>The source timestamp of the value.</summary>
        public DateTime Timestamp { get; set; }
        public NodeId DataType { get; set; }
        public int ValueRank { get; set; }
        public IList<uint> ArrayDimensions { get; set; }
        public byte AccessLevel { get; set; }
        public byte UserAccessLevel { get; set; }
        public double MinimumSamplingInterval { get; set; }
        public bool Historizing { get; set; }

        public void SetStatusCode(ISystemContext context, StatusCode statusCode, DateTime timestamp)
        {
            StatusCode = statusCode;
            Timestamp = timestamp;
        }

        /// <summary>Applies an index range and a data encoding: no caller sends either, so the value stays as it is.</summary>
        public static ServiceResult ApplyIndexRangeAndDataEncoding(ISystemContext context, NumericRange indexRange, QualifiedName dataEncoding, ref object value)
        {
            // This always returns Good and leaves value untouched, whatever the range. The SDK
            // applies a non-empty index range to the value and returns a bad status, such as
            // BadIndexRangeNoData, when the range does not fit.
            return ServiceResult.Good;
        }

        protected override NodeId GetDefaultTypeDefinitionId(NamespaceTable namespaceUris) => VariableTypeIds.BaseDataVariableType;

        protected virtual NodeId GetDefaultDataTypeId(NamespaceTable namespaceUris) => DataTypeIds.BaseDataType;

        protected virtual int GetDefaultValueRank() => ValueRanks.Any;

        protected override void Initialize(ISystemContext context)
        {
            base.Initialize(context);
            DataType = GetDefaultDataTypeId(context?.NamespaceUris);
            ValueRank = GetDefaultValueRank();
            AccessLevel = AccessLevels.CurrentRead;
            UserAccessLevel = AccessLevels.CurrentRead;
            MinimumSamplingInterval = 0;
            Historizing = false;
        }

        protected override ServiceResult ReadNonValueAttribute(ISystemContext context, uint attributeId, ref object value)
        {
            switch (attributeId)
            {
                case Attributes.DataType: value = DataType; break;
                case Attributes.ValueRank: value = ValueRank; break;
                case Attributes.ArrayDimensions: value = ArrayDimensions; break;
                case Attributes.AccessLevel: value = AccessLevel; break;
                case Attributes.UserAccessLevel: value = UserAccessLevel; break;
                case Attributes.MinimumSamplingInterval: value = MinimumSamplingInterval; break;
                case Attributes.Historizing: value = Historizing; break;
                default: return base.ReadNonValueAttribute(context, attributeId, ref value);
            }
            return ServiceResult.Good;
        }

        /// <summary>Needs CurrentRead in AccessLevel (else BadNotReadable) and UserAccessLevel (else BadUserAccessDenied).</summary>
        protected override ServiceResult ReadValueAttribute(ISystemContext context, NumericRange indexRange, QualifiedName dataEncoding, DataValue value)
        {
            if ((AccessLevel & AccessLevels.CurrentRead) == 0) return StatusCodes.BadNotReadable;
            if ((UserAccessLevel & AccessLevels.CurrentRead) == 0) return StatusCodes.BadUserAccessDenied;

            object result = Value;
            ServiceResult error = ApplyIndexRangeAndDataEncoding(context, indexRange, dataEncoding, ref result);
            if (ServiceResult.IsBad(error)) return error;

            value.Value = result;
            value.StatusCode = StatusCode;
            value.SourceTimestamp = Timestamp;
            return ServiceResult.Good;
        }
    }

    public class BaseDataVariableState : BaseVariableState
    {
        public BaseDataVariableState(NodeState parent) : base(parent) { }
    }

    public class PropertyState : BaseVariableState
    {
        public PropertyState(NodeState parent) : base(parent) { }

        protected override NodeId GetDefaultTypeDefinitionId(NamespaceTable namespaceUris) => VariableTypeIds.PropertyType;

        protected override NodeId GetDefaultReferenceTypeId() => ReferenceTypeIds.HasProperty;
    }

    /// <summary>A property whose data type and value rank follow T.</summary>
    public class PropertyState<T> : PropertyState
    {
        public PropertyState(NodeState parent) : base(parent) { }

        protected override NodeId GetDefaultDataTypeId(NamespaceTable namespaceUris) => TypeInfo.GetDataTypeId(typeof(T));

        protected override int GetDefaultValueRank() => TypeInfo.GetValueRank(typeof(T));
    }

    /// <summary>An analog item with optional EURange and EngineeringUnits property children.</summary>
    public class AnalogItemState : BaseDataVariableState
    {
        private PropertyState<Range> m_euRange;
        private PropertyState<EUInformation> m_engineeringUnits;

        public AnalogItemState(NodeState parent) : base(parent) { }

        /// <summary>Setting it replaces the EURange child.</summary>
        public PropertyState<Range> EURange
        {
            get => m_euRange;
            set => ReplaceChild(ref m_euRange, value);
        }

        /// <summary>Setting it replaces the EngineeringUnits child.</summary>
        public PropertyState<EUInformation> EngineeringUnits
        {
            get => m_engineeringUnits;
            set => ReplaceChild(ref m_engineeringUnits, value);
        }

        private void ReplaceChild<TChild>(ref TChild field, TChild value) where TChild : BaseInstanceState
        {
            if (field != null && !ReferenceEquals(field, value)) RemoveChild(field);
            field = value;
            if (value != null) AddChild(value);
        }

        protected override NodeId GetDefaultTypeDefinitionId(NamespaceTable namespaceUris) => VariableTypeIds.AnalogItemType;
    }

    /// <summary>An analog item whose data type and value rank follow T.</summary>
    public class AnalogItemState<T> : AnalogItemState
    {
        public AnalogItemState(NodeState parent) : base(parent) { }

        protected override NodeId GetDefaultDataTypeId(NamespaceTable namespaceUris) => TypeInfo.GetDataTypeId(typeof(T));

        protected override int GetDefaultValueRank() => TypeInfo.GetValueRank(typeof(T));
    }

    public class ViewState : NodeState
    {
        public ViewState() : base(NodeClass.View) { }

        /// <summary>
        /// This is read-only and always 0 in this stub. ViewState has no ReadNonValueAttribute
        /// override, so reading its EventNotifier attribute gives BadAttributeIdInvalid. In the SDK
        /// the property can be set and that attribute is readable.
        /// </summary>
        public byte EventNotifier { get; }
    }
}
