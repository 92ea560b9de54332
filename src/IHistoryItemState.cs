/*
 * Lets a history node read values for a given config, and report its stepping, aggregate settings
 * and attribute handle.
 */
using Opc.Ua;

namespace Belnelia.BPC.OpcUa.Server
{
  public interface IHistoryItemState
  {
    DataValueCollection ReadHistory(ISystemContext context, HistoryConfig config);

    bool Stepped { get; }

    AggregateConfiguration AggregateConfiguration { get; }

    ClassAttributeNodeHandle NodeHandle { get; }
  }
}
