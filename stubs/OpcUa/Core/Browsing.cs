// Stand-in for the OPC UA .NET SDK (Opc.Ua): written from the program's callers; not the SDK's code.
// Browsing: references, the node browser, reference descriptions and views.
using System;
using System.Collections.Generic;

namespace Opc.Ua
{
    public interface IReference
    {
        NodeId ReferenceTypeId { get; }
        bool IsInverse { get; }
        ExpandedNodeId TargetId { get; }
    }

    /// <summary>An event instance (only passed through by the program).</summary>
    public interface IFilterTarget { }

    /// <summary>Enumerates the references of a browsed node.</summary>
    public interface INodeBrowser
    {
        /// <summary>The next reference, or null when there are no more.</summary>
        IReference Next();

        /// <summary>Pushes back a reference so that the next call to Next returns it first.</summary>
        void Push(IReference reference);
    }

    /// <summary>A reference that may carry its target node.</summary>
    public class NodeStateReference : IReference
    {
        public NodeStateReference(NodeId referenceTypeId, bool isInverse, NodeId targetId)
            : this(referenceTypeId, isInverse, (ExpandedNodeId)targetId) { }

        public NodeStateReference(NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId)
        {
            ReferenceTypeId = referenceTypeId;
            IsInverse = isInverse;
            TargetId = targetId;
        }

        public NodeStateReference(NodeId referenceTypeId, bool isInverse, NodeState target)
            : this(referenceTypeId, isInverse, (ExpandedNodeId)target?.NodeId)
        {
            Target = target;
        }

        public NodeId ReferenceTypeId { get; }
        public bool IsInverse { get; }
        public ExpandedNodeId TargetId { get; }
        public NodeState Target { get; }
    }

    /// <summary>A settable reference.</summary>
    public class ReferenceNode : IReference
    {
        public ReferenceNode() { }

        public ReferenceNode(NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId)
        {
            ReferenceTypeId = referenceTypeId;
            IsInverse = isInverse;
            TargetId = targetId;
        }

        public NodeId ReferenceTypeId { get; set; }
        public bool IsInverse { get; set; }
        public ExpandedNodeId TargetId { get; set; }
    }

    /// <summary>
    /// Returns the references a node adds with Add (filtered by reference type, direction and, when the
    /// target node is known, browse name), then the additional references that pass the same filter.
    /// </summary>
    public class NodeBrowser : INodeBrowser
    {
        private readonly ISystemContext m_context;
        private readonly NodeId m_referenceType;
        private readonly bool m_includeSubtypes;
        private readonly BrowseDirection m_browseDirection;
        private readonly List<IReference> m_references = new List<IReference>();
        private readonly Stack<IReference> m_pushedBack = new Stack<IReference>();
        private IEnumerator<IReference> m_additionalReferences;
        private int m_index;

        public NodeBrowser(
            ISystemContext context,
            ViewDescription view,
            NodeId referenceType,
            bool includeSubtypes,
            BrowseDirection browseDirection,
            QualifiedName browseName,
            IEnumerable<IReference> additionalReferences,
            bool internalOnly)
        {
            m_context = context;
            m_referenceType = NodeId.IsNull(referenceType) ? null : referenceType;
            m_includeSubtypes = includeSubtypes;
            m_browseDirection = browseDirection;
            BrowseName = QualifiedName.IsNull(browseName) ? null : browseName;
            m_additionalReferences = additionalReferences?.GetEnumerator();
            InternalOnly = internalOnly;
        }

        protected object DataLock { get; } = new object();
        public QualifiedName BrowseName { get; }
        public bool InternalOnly { get; }

        /// <summary>Whether references of that type and direction pass the browse filter.</summary>
        public bool IsRequired(NodeId referenceType, bool isInverse)
        {
            if (m_browseDirection == BrowseDirection.Forward && isInverse) return false;
            if (m_browseDirection == BrowseDirection.Inverse && !isInverse) return false;
            if (m_referenceType == null) return true;
            if (referenceType == m_referenceType) return true;
            if (!m_includeSubtypes) return false;
            TypeTable types = m_context.TypeTable;
            return types.IsTypeOf(referenceType, m_referenceType);
        }

        /// <summary>Adds a reference to return (the caller has checked IsRequired).</summary>
        public void Add(NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId)
        {
            Add(new NodeStateReference(referenceTypeId, isInverse, targetId));
        }

        /// <summary>Adds a reference to a known node; skipped when a browse name is given and the target's differs.</summary>
        public void Add(NodeId referenceTypeId, bool isInverse, NodeState target)
        {
            if (target == null) return;
            if (BrowseName != null && target.BrowseName != BrowseName) return;
            Add(new NodeStateReference(referenceTypeId, isInverse, target));
        }

        public void Add(IReference reference)
        {
            if (reference == null) return;
            lock (DataLock) m_references.Add(reference);
        }

        public virtual IReference Next()
        {
            lock (DataLock)
            {
                if (m_pushedBack.Count > 0) return m_pushedBack.Pop();
                if (m_index < m_references.Count) return m_references[m_index++];
                while (m_additionalReferences != null)
                {
                    if (!m_additionalReferences.MoveNext())
                    {
                        m_additionalReferences.Dispose();
                        m_additionalReferences = null;
                        break;
                    }
                    IReference reference = m_additionalReferences.Current;
                    if (reference != null && IsRequired(reference.ReferenceTypeId, reference.IsInverse)) return reference;
                }
                return null;
            }
        }

        public void Push(IReference reference)
        {
            if (reference == null) return;
            lock (DataLock) m_pushedBack.Push(reference);
        }
    }

    /// <summary>One browse result entry.</summary>
    public class ReferenceDescription
    {
        public NodeId ReferenceTypeId { get; set; }
        public bool IsForward { get; set; }
        public ExpandedNodeId NodeId { get; set; }
        public QualifiedName BrowseName { get; set; }
        public LocalizedText DisplayName { get; set; }
        public NodeClass NodeClass { get; set; }
        public ExpandedNodeId TypeDefinition { get; set; }

        /// <summary>True when the target's attributes have not been filled in.</summary>
        public bool Unfiltered { get; set; }

        public void SetReferenceType(BrowseResultMask resultMask, NodeId referenceTypeId, bool isForward)
        {
            ReferenceTypeId = (resultMask & BrowseResultMask.ReferenceTypeId) != 0 ? referenceTypeId : null;
            IsForward = (resultMask & BrowseResultMask.IsForward) != 0 && isForward;
        }

        public void SetTargetAttributes(BrowseResultMask resultMask, NodeClass nodeClass, QualifiedName browseName, LocalizedText displayName, NodeId typeDefinition)
        {
            NodeClass = (resultMask & BrowseResultMask.NodeClass) != 0 ? nodeClass : NodeClass.Unspecified;
            BrowseName = (resultMask & BrowseResultMask.BrowseName) != 0 ? browseName : null;
            DisplayName = (resultMask & BrowseResultMask.DisplayName) != 0 ? displayName : null;
            TypeDefinition = (resultMask & BrowseResultMask.TypeDefinition) != 0 ? typeDefinition : null;
            Unfiltered = false;
        }
    }

    /// <summary>The view a browse is restricted to; the default view means the whole address space.</summary>
    public class ViewDescription
    {
        public NodeId ViewId { get; set; }
        public DateTime Timestamp { get; set; }
        public uint ViewVersion { get; set; }

        public static bool IsDefault(ViewDescription view) =>
            view == null || (NodeId.IsNull(view.ViewId) && view.Timestamp == DateTime.MinValue && view.ViewVersion == 0);
    }
}
