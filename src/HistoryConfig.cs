using System;
using Opc.Ua;

namespace Belnelia.BPC.OpcUa.Server
{
    /// <summary>
    /// Stores all arguments needed to read raw or aggregated data
    /// </summary>
    public class HistoryConfig
    {
        /// <summary>
        /// StartTime and OriginalStartTime both read this field, and EndTime and OriginalEndTime
        /// both read m_endTime.
        /// </summary>
        private DateTime m_startTime;
        private DateTime m_endTime;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="startTime">From when to read History</param>
        /// <param name="endTime">To when to read History</param>
        /// <param name="numValuesPerNode">Maximum Number of values to retrieve</param>
        /// <param name="outsidersRequest">specifies whether bounding values are requested with the results or not</param>
        public HistoryConfig(DateTime startTime, DateTime endTime, int numValuesPerNode, OutsidersRequestTypeEnum outsidersRequest)
        {
            // The values are stored as given; start and end are not reordered or checked here.
            StartTime = startTime;
            EndTime = endTime;
            NumValuesPerNode = numValuesPerNode;
            OutsidersRequest = outsidersRequest;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="config"></param>
        public HistoryConfig(HistoryConfig config)
        {
            // A copy lets OutsidersRequest be changed without affecting the source config.
            StartTime = config.StartTime;
            EndTime = config.EndTime;
            NumValuesPerNode = config.NumValuesPerNode;
            OutsidersRequest = config.OutsidersRequest;
        }

        // we need these two properties for cases in which EndTime is max or minimum date
        internal DateTime OriginalStartTime { get { return m_startTime; } }
        internal DateTime OriginalEndTime { get { return m_endTime; } }

        internal DateTime StartTime { get { return m_startTime; } private set { m_startTime = value; } }

        internal DateTime EndTime { get { return m_endTime; } private set { m_endTime = value; } }

        internal int NumValuesPerNode { get; private set; }

        /// <summary>
        /// This is the only member that can be changed after construction.
        /// </summary>
        internal OutsidersRequestTypeEnum OutsidersRequest { get; set; }
    }
}
