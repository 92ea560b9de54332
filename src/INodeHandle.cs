using System.Collections.Generic;
using Opc.Ua;

namespace Belnelia.BPC.OpcUa.Server
{
  /// <summary>
  /// Node surface used by the node manager.
  /// </summary>
  public interface INodeHandle
  {
    IEnumerable<INodeHandle> Siblings { get; }
    IEnumerable<INodeHandle> Children { get; }
    NodeId NodeId { get; }
    NodeClass NodeClass { get; }
    QualifiedName BrowseName { get; }
    LocalizedText DisplayName { get; }
    string SymbolicName { get; }
    string Description { get; }
    NodeId TypeDefinitionId { get; }
    NodeState NodeState { get; }
    NodeId ParentNodeId { get; }
    MmdmMonitoredNode MonitoredNode { get; set; }
    Opc.Ua.Server.NodeMetadata GetNodeMetadata(ISystemContext systemContext);
    ISystemContext SystemContext { get; set; }
  }

  /// <summary>
  /// The enum used to indicate how to pass outsiders back to OPC UA
  /// </summary>
  public enum OutsidersRequestTypeEnum
  {
    None = 0,
    Before = 1,
    After = 2,
    Both = 3,
    Interpolate = 4,
    GoodBefore = 8,
    GoodAfter = 16,
    GoodBoth = 24,
    SuspectBefore = 32,
    SuspectAfter = 64,
    SuspectBoth = 96,
    InnerAndLower = Before,
    Upper = After,
    LowerAndExceeding = Both,
    LowerAndExceedingIfUncertain = Both
  }

  /// <summary>
  /// How many values a history read asks for: the value is passed on as the count (0 is no limit).
  /// </summary>
  public enum ReadValuesTypeEnum
  {
    NoBoundaries = 0,
    LowerExact = 2
  }
}
