/*
 * Exposes an attribute node handle with engineering-unit text plus base and range numbers.
 */
using Opc.Ua;

namespace Belnelia.BPC.OpcUa.Server
{
  public interface IClassAttributeDynamicDataState
  {
    ClassAttributeNodeHandle NodeHandle { get; }
    string UomText { get; set; }
    double UomBase { get; set; }
    double UomRange { get; set; }
  }
}
