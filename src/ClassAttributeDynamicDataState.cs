using Opc.Ua;

namespace Belnelia.BPC.OpcUa.Server
{
    /// <summary>
    /// Analog item node for a dynamic-data class attribute. History reads on it are served from the
    /// collected samples.
    /// </summary>
    public class ClassAttributeDynamicDataState<T> : AnalogItemState<T>, IClassAttributeDynamicDataState, IHistoryItemState
    {
        public ClassAttributeNodeHandle NodeHandle { get; private set; }
        public MmdmNodeManager NodeManager { get; private set; }

        public string UomText { get; set; }
        public double UomBase { get; set; }
        public double UomRange { get; set; }

        public ClassAttributeDynamicDataState(ClassAttributeNodeHandle nodeHandle, MmdmNodeManager nodeManager, NodeState parent = null)
            : base(parent)
        {
            this.NodeHandle = nodeHandle;
            this.NodeManager = nodeManager;
        }

        protected override void Initialize(ISystemContext context)
        {
            base.Initialize(context);

            // Set default read/write properties
            this.WriteMask = AttributeWriteMask.None;
            this.UserWriteMask = AttributeWriteMask.None;
            this.AccessLevel = AccessLevels.HistoryReadOrWrite | AccessLevels.CurrentReadOrWrite;
            this.UserAccessLevel = AccessLevels.HistoryReadOrWrite | AccessLevels.CurrentReadOrWrite;
            this.ReferenceTypeId = Opc.Ua.ReferenceTypeIds.HasComponent;
            // 0 sets no lower limit on the sampling rate.
            this.MinimumSamplingInterval = 0.0;
            // Advertises history so clients may issue history reads, which ReadHistory serves.
            this.Historizing = true;
        }

        protected override void InitializeOptionalChildren(ISystemContext context)
        {
            base.InitializeOptionalChildren(context);

            // Specialized units of measure (uom) range node
            UomRangeNodeHandle propertyNodeHandle = Factory.CreateUomRangeNodeHandle(context, NodeManager, this.NodeHandle.Item as Belnelia.BPC.Class.IClassedItem, this.NodeHandle.ClassAttribute, UomBase, UomRange);
            // UomBase and UomRange are read here, so they must be set before the optional children
            // are initialized.
            this.EURange = Factory.CreateUomRangePropertyState(propertyNodeHandle, NodeManager);

            // Multi dimensional decimal manager specific units of measure or Engineering Unit type
            UomNodeHandle uomPropertyNodeHandle = Factory.CreateUomNodeHandle(context, NodeManager, this.NodeHandle.Item as Belnelia.BPC.Class.IClassedItem, this.NodeHandle.ClassAttribute, this.UomText);
            // UomText must likewise be set before this runs.
            this.EngineeringUnits = Factory.CreateUomPropertyState(uomPropertyNodeHandle, NodeManager);

        }

        /// <summary>
        /// Collect history of live values from samples
        /// </summary>
        public Opc.Ua.DataValueCollection ReadHistory(ISystemContext context, HistoryConfig config)
        {
            // Obtain history across samples from dynamic data collections using underlying read strategy
            UnderlyingSystem history = new UnderlyingSystem(context);
            // A new UnderlyingSystem is created for every history read.
            return history.GetHistoryActuals(this, config);
        }

        // For nodes representing a class attribute data type the server does not need to know Stepped, Aggregate Configuration
        // since stepped means step charts and Aggregate Config means trend charts at XIO level
        // which is not the case in MMDM as they are only data coming from MMDM server, Those properties are client specific properties
        public bool Stepped { get { return false; } } // attribute's value changes abruptly between two consecutive samples.
        public AggregateConfiguration AggregateConfiguration { get { return null; } }
    }
}
