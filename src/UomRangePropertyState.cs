/*
 * Read-only Range property node for an EURange handle, created with no parent.
 */
using Opc.Ua;

namespace Belnelia.BPC.OpcUa.Server
{
  class UomRangePropertyState : PropertyState<Range>
  {
    internal UomRangeNodeHandle NodeHandle { get; private set; }

    public UomRangePropertyState(UomRangeNodeHandle handle, MmdmNodeManager nodeManager) : base(null)
    {
      NodeHandle = handle;
    }

    protected override void Initialize(ISystemContext context)
    {
      // Same setup as the units property except that the data type is Range: no writes, current
      // reads only, not historized.
      base.Initialize(context);
      WriteMask = AttributeWriteMask.None;
      UserWriteMask = AttributeWriteMask.None;
      AccessLevel = AccessLevels.CurrentRead;
      UserAccessLevel = AccessLevels.CurrentRead;
      DataType = DataTypeIds.Range;
      MinimumSamplingInterval = 0;
      Historizing = false;
    }
  }
}
