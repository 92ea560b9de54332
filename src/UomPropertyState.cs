/*
 * Read-only EUInformation property node for an engineering-units handle, created with no parent.
 */
using Opc.Ua;

namespace Belnelia.BPC.OpcUa.Server
{
  class UomPropertyState : PropertyState<EUInformation>
  {
    internal UomNodeHandle NodeHandle { get; private set; }

    public UomPropertyState(UomNodeHandle handle, MmdmNodeManager nodeManager) : base(null)
    {
      NodeHandle = handle;
    }

    protected override void Initialize(ISystemContext context)
    {
      // After the base setup, writes are disabled, only current reads are allowed, the value is
      // not historized, and the minimum sampling interval is 0.
      base.Initialize(context);
      WriteMask = AttributeWriteMask.None;
      UserWriteMask = AttributeWriteMask.None;
      AccessLevel = AccessLevels.CurrentRead;
      UserAccessLevel = AccessLevels.CurrentRead;
      DataType = DataTypeIds.EUInformation;
      MinimumSamplingInterval = 0;
      Historizing = false;
    }
  }
}
