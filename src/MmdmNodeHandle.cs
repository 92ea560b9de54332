/*
 * Base node handle that builds an OPC UA node's identity and state from a few overridable members.
 * Initialize stores the context and manager, then derives NodeId from ItemIdentifier or, if that
 * is empty, SymbolicName. It must therefore run before BrowseName or NodeState are read. NodeState
 * creates the node on first access and caches it. GetNodeMetadata reads the node's attributes back
 * and merges the general and user masks for the server. Subclasses override ToString, the
 * identifiers, the namespace index and the Fetch methods to shape each node.
 */
using System;
using System.Collections.Generic;
using Opc.Ua;
using Opc.Ua.Server;

namespace Belnelia.BPC.OpcUa.Server
{
  public abstract class MmdmNodeHandle : INodeHandle
  {
    public MmdmMonitoredNode MonitoredNode { get; set; }

    /// <summary>
    /// Default namespace values; CreateNodeId puts NamespaceIndex into the NodeId it builds, so
    /// subclasses override these to choose their namespace.
    /// </summary>
    internal virtual string Namespace => "ABSTRACT";
    internal virtual ushort NamespaceIndex => 0;

    internal MmdmNodeManager NodeManager { get; set; }

    internal Type ParentType
    {
      get { return _ParentType; }

      set
      {
        // types are shared so don't try to update value unless we have to
        if (_ParentType != value)
        {
          _ParentType = value;
        }
      }
    }

    public MmdmNodeHandle()
    {
    }

    #region INodeHandle Members

    /// <summary>
    /// Returns the identifier text, or an empty string when NodeId or its identifier is null, as it
    /// is before Initialize; SymbolicName, ItemIdentifier and Description all fall back to this.
    /// </summary>
    public override string ToString()
    {
      if (NodeId != null && NodeId.Identifier != null)
        return NodeId.Identifier.ToString();
      else
        return "";

    }

    /// <summary>
    /// The base handle has no children or siblings; each call returns a new empty list.
    /// </summary>
    protected virtual IEnumerable<INodeHandle> FetchChildren()
    {
      return new List<INodeHandle>();
    }

    protected virtual IEnumerable<INodeHandle> FetchSiblings()
    {
      return new List<INodeHandle>();
    }

    internal virtual NodeId CreateNodeId()
    {
      // A null or empty ItemIdentifier falls back to SymbolicName; e.g. ItemIdentifier "" with
      // SymbolicName "EURange" gives the string id "EURange" in NamespaceIndex.
      return new NodeId(
          string.IsNullOrEmpty(ItemIdentifier)
          ? SymbolicName
          : ItemIdentifier,
          NamespaceIndex);
    }

    internal virtual void Initialize(ISystemContext systemContext, MmdmNodeManager nodeManager, Type parentType)
    {
      // NodeId is set last, after the manager, parent type and context; BrowseName and NodeState
      // both read it, so call this before using either.
      NodeManager = nodeManager;
      ParentType = parentType;
      SystemContext = systemContext;
      NodeId = CreateNodeId();
    }

    /// <summary>
    /// Resolves an identifier to its repository item; null when it does not resolve.
    /// </summary>
    protected Belnelia.Enterprise.Repository.IRepositoryItem GetRepositoryItem(ISystemContext systemContext, Belnelia.Enterprise.IIdentifier identifier)
    {
      // Builds a new UnderlyingSystem on each call and parses the identifier's string form; the
      // as-cast yields null for results that are not repository items, and a null identifier
      // throws on ToString.
      return new UnderlyingSystem(systemContext).ControlServices.ParseIdentifier(identifier.ToString()) as Belnelia.Enterprise.Repository.IRepositoryItem;
    }

    internal virtual NodeClass GetNodeClass()
    {
      return NodeClass.Object;
    }

    public virtual NodeMetadata GetNodeMetadata(ISystemContext systemContext)
    {
      // The context is stored even when null is returned, so a later lazy NodeState creation uses
      // it.
      SystemContext = systemContext;

      if (NodeState == null) return null;
      // Reads ten attributes in one call; the result list follows this array's order, so the
      // indexes 0 to 9 below must match it.
      List<object> attributes = NodeState.ReadAttributes(systemContext, new uint[]
                                                                                {
                                                                                    Attributes.WriteMask,
                                                                                    Attributes.UserWriteMask,
                                                                                    Attributes.DataType,
                                                                                    Attributes.ValueRank,
                                                                                    Attributes.ArrayDimensions,
                                                                                    Attributes.AccessLevel,
                                                                                    Attributes.UserAccessLevel,
                                                                                    Attributes.EventNotifier,
                                                                                    Attributes.Executable,
                                                                                    Attributes.UserExecutable
                                                                                });
      NodeMetadata metadata = new NodeMetadata(NodeState, NodeState.NodeId);
      metadata.NodeClass = NodeClass;
      metadata.BrowseName = BrowseName;
      metadata.DisplayName = DisplayName;
      // The effective write mask is the bitwise AND of WriteMask and UserWriteMask, set only when
      // both are present; e.g. 0x3 & 0x1 gives 0x1.
      if (attributes[0] != null && attributes[1] != null)
        metadata.WriteMask = (AttributeWriteMask)((uint)attributes[0] & (uint)attributes[1]);

      metadata.DataType = (NodeId)attributes[2];

      if (attributes[3] != null)
        metadata.ValueRank = (int)attributes[3];

      metadata.ArrayDimensions = (IList<uint>)attributes[4];

      // Same rule for access: AccessLevel 3 (read and write) with UserAccessLevel 1 gives 1, read
      // only.
      if (attributes[5] != null && attributes[6] != null)
        metadata.AccessLevel = (byte)((byte)attributes[5] & (byte)attributes[6]);

      if (attributes[7] != null)
        metadata.EventNotifier = (byte)attributes[7];

      // Executable only when both the general and the user flag are true.
      if (attributes[8] != null && attributes[9] != null)
        metadata.Executable = (bool)attributes[8] && (bool)attributes[9];

      // Type definition and modelling rule exist only on instance nodes; for other node states
      // these metadata fields are left unset.
      BaseInstanceState instance = NodeState as BaseInstanceState;

      if (instance != null)
      {
        metadata.TypeDefinition = instance.TypeDefinitionId;
        metadata.ModellingRule = instance.ModellingRuleId;
      }

      return metadata;
    }

    #endregion

    #region Private Members

    /// <summary>
    /// Cached node state, filled on the first NodeState read and reused after that.
    /// </summary>
    protected BaseInstanceState Node;

    private Type _ParentType;

    #endregion

    #region INodeHandle Members

    public NodeId NodeId { get; internal set; }

    #endregion

    #region INodeHandle Members

    public virtual string SymbolicName => ToString();

    #endregion

    #region INodeHandle Members

    public virtual string ItemIdentifier => ToString();
    #endregion

    #region INodeHandle Members

    public virtual string Description => ToString();

    public virtual NodeId ParentNodeId => null;

    #endregion

    #region INodeHandle Members

    /// <summary>
    /// Recomputed on each read through FetchSiblings; nothing is cached.
    /// </summary>
    public IEnumerable<INodeHandle> Siblings => FetchSiblings();

    #endregion

    #region INodeHandle Members

    public IEnumerable<INodeHandle> Children => FetchChildren();

    #endregion

    #region INodeHandle Members

    /// <summary>
    /// Reads NodeId.NamespaceIndex, so NodeId must already be set by Initialize.
    /// </summary>
    public QualifiedName BrowseName => new QualifiedName(SymbolicName, NodeId.NamespaceIndex);

    #endregion

    #region INodeHandle Members

    public LocalizedText DisplayName => new LocalizedText(SymbolicName);

    public virtual NodeId TypeDefinitionId => ObjectTypeIds.FolderType;

    #endregion

    #region INodeHandle Members

    public NodeClass NodeClass => GetNodeClass();

    #endregion

    #region INodeHandle Members

    public virtual NodeState NodeState
    {
      get
      {
        // Created once from SystemContext, NodeId, BrowseName and DisplayName as they are at that
        // moment; later changes to them do not reach the cached node.
        if (Node == null)
        {
          Node = new MmdmNodeState(this, null);
          Node.Create(SystemContext, NodeId, BrowseName, DisplayName, false);
        }

        return Node;
      }
    }

    #endregion

    #region INodeHandle Members

    public ISystemContext SystemContext { get; set; }

    #endregion
  }
}
