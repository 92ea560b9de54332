using Belnelia.BPC.DataDefinition;

namespace Belnelia.BPC.OpcUa.Server
{
  public partial class LiveValueReader
  {
    /// <summary>
    /// The plain value of a sample; anything else is returned unchanged.
    /// </summary>
    internal static object ExtractSampleValue(object sample)
    {
      return sample is ISample s ? s.Value : sample;
    }
  }
}
