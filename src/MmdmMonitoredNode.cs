/*
 * Tracks which data-change items and which event items watch one node, so that the node manager
 * can see through HasMonitoredItems when the last of them has been removed. For a data-change
 * item, QueueValue samples the node by running a one-element Read through the owning node manager
 * and queuing the outcome on that item.
 */
using System.Collections.Generic;
using Opc.Ua;
using Opc.Ua.Server;

namespace Belnelia.BPC.OpcUa.Server
{
  /// <summary>
  /// Keeps the data change and event items that monitor one node.
  /// </summary>
  public class MmdmMonitoredNode
  {
    private readonly MmdmNodeManager m_nodeManager;
    /// <summary>
    /// Duplicates are not rejected. Remove takes out only the first matching entry, so an item
    /// added twice still counts after one Remove.
    /// </summary>
    private readonly List<MonitoredItem> m_dataChangeItems = new List<MonitoredItem>();
    private readonly List<IEventMonitoredItem> m_eventItems = new List<IEventMonitoredItem>();

    public MmdmMonitoredNode(MmdmNodeManager nodeManager, NodeState node)
    {
      m_nodeManager = nodeManager;
      Node = node;
    }

    public NodeState Node { get; private set; }

    public bool HasMonitoredItems => m_dataChangeItems.Count > 0 || m_eventItems.Count > 0;

    public void Add(MonitoredItem datachangeItem) => m_dataChangeItems.Add(datachangeItem);

    public void Remove(MonitoredItem datachangeItem) => m_dataChangeItems.Remove(datachangeItem);

    public void Add(IEventMonitoredItem eventItem) => m_eventItems.Add(eventItem);

    public void Remove(IEventMonitoredItem eventItem) => m_eventItems.Remove(eventItem);

    /// <summary>
    /// Reads the node's current value through the node manager and queues it on the item.
    /// </summary>
    public void QueueValue(ServerSystemContext context, NodeState node, MonitoredItem monitoredItem)
    {
      ReadValueId nodeToRead = new ReadValueId();
      nodeToRead.NodeId = node.NodeId;
      nodeToRead.AttributeId = monitoredItem.AttributeId;
      DataValue[] values = new DataValue[1];
      ServiceResult[] errors = new ServiceResult[1];
      // A maxAge of 0 asks for a current value. The attribute comes from the item, and the node is
      // the one passed in, not Node.
      m_nodeManager.Read(context.OperationContext, 0, new[] { nodeToRead }, values, errors);
      // The error is queued together with the value, so a failed read still reaches the client as
      // a bad status.
      monitoredItem.QueueValue(values[0], errors[0]);
    }
  }
}
