using System.Runtime.Serialization;
using System.ServiceModel;
using Opc.Ua;

namespace Belnelia.BPC.OpcUa.Server
{
    /// <summary>
    /// Stores the configuration information of the server.
    /// </summary>
    [DataContract(Namespace="http://opcua-server.example/MMDM/UA/Server")]
    public class MmdmOpcUaConfiguration
    {

        #region Cosntructors
        public MmdmOpcUaConfiguration()
        {
            Initialize();
        }
        #endregion

        #region Serialization
        /// <summary>
        /// Called when the object is being constructed.
        /// </summary>
        [OnDeserializing()]
        private void Initialize(StreamingContext context)
        {
            // The deserializer does not run the constructor, so defaults are set here as well.
            Initialize();
        }
        /// <summary>
        /// Inializes any non serialized members to defualt values.
        /// </summary>
        private void Initialize()
        {
        }
        #endregion
    }
}
