// Stand-in for the OPC UA .NET SDK (Opc.Ua): written from the program's callers; not the SDK's code.
// Plain request/result data types of the read, monitoring, history and other services.
using System;
using System.Collections.Generic;

namespace Opc.Ua
{
    /// <summary>Aggregate settings; the defaults are what the server's aggregate manager gives.</summary>
    public class AggregateConfiguration
    {
        public bool UseServerCapabilitiesDefaults { get; set; }
        public bool TreatUncertainAsBad { get; set; }
        public byte PercentDataBad { get; set; }
        public byte PercentDataGood { get; set; }
        public bool UseSlopedExtrapolation { get; set; }

        public object Clone() => MemberwiseClone();
    }

    public class MonitoringFilter { }

    public class MonitoringFilterResult { }

    /// <summary>Reports a data change by status or value change, optionally beyond a deadband.</summary>
    public class DataChangeFilter : MonitoringFilter
    {
        /// <summary>A DeadbandType value.</summary>
        public uint DeadbandType { get; set; }
        /// <summary>
        /// This stub has no Trigger property, while the SDK's DataChangeFilter carries Trigger
        /// alongside the deadband type and value.
        /// </summary>
        public double DeadbandValue { get; set; }
    }

    /// <summary>
    /// This stub has no StartTime or AggregateConfiguration, both of which the SDK's
    /// AggregateFilter carries.
    /// </summary>
    public class AggregateFilter : MonitoringFilter
    {
        public NodeId AggregateType { get; set; }
        public double ProcessingInterval { get; set; }
    }

    public class MonitoringParameters
    {
        public uint ClientHandle { get; set; }
        public double SamplingInterval { get; set; }
        public ExtensionObject Filter { get; set; }
        public uint QueueSize { get; set; }
        public bool DiscardOldest { get; set; } = true;
    }

    public class ReadValueId
    {
        public NodeId NodeId { get; set; }
        public uint AttributeId { get; set; } = Attributes.Value;
        /// <summary>
        /// This property has no setter and nothing here assigns it, so it keeps its default; the
        /// SDK's ReadValueId fills it from an IndexRange string, which this stub lacks, when the
        /// request is validated.
        /// </summary>
        public NumericRange ParsedIndexRange { get; }
        public QualifiedName DataEncoding { get; }

        /// <summary>Set by the node manager that handled the item.</summary>
        public bool Processed { get; set; }
    }

    public class MonitoredItemCreateRequest
    {
        public ReadValueId ItemToMonitor { get; set; }
        public MonitoringMode MonitoringMode { get; set; } = MonitoringMode.Reporting;
        public MonitoringParameters RequestedParameters { get; set; }
        public bool Processed { get; set; }
    }

    public class MonitoredItemModifyRequest
    {
        public uint MonitoredItemId { get; set; }
        public MonitoringParameters RequestedParameters { get; set; }
        public bool Processed { get; set; }
    }

    public class HistoryReadValueId
    {
        public NodeId NodeId { get; set; }
        public NumericRange ParsedIndexRange { get; }
        public QualifiedName DataEncoding { get; }
        public byte[] ContinuationPoint { get; set; }
        public bool Processed { get; set; }
    }

    /// <summary>Base of the kinds of history read.</summary>
    public class HistoryReadDetails
    {
        public virtual object Clone() => MemberwiseClone();
    }

    public class ReadRawModifiedDetails : HistoryReadDetails
    {
        public bool IsReadModified { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public uint NumValuesPerNode { get; set; }
        public bool ReturnBounds { get; set; }
    }

    public class ReadProcessedDetails : HistoryReadDetails
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }

        /// <summary>Milliseconds.</summary>
        public double ProcessingInterval { get; set; }
        public List<NodeId> AggregateType { get; set; } = new List<NodeId>();
        public AggregateConfiguration AggregateConfiguration { get; set; } = new AggregateConfiguration { UseServerCapabilitiesDefaults = true };

        public override object Clone()
        {
            ReadProcessedDetails copy = (ReadProcessedDetails)base.Clone();
            copy.AggregateType = AggregateType == null ? null : new List<NodeId>(AggregateType);
            copy.AggregateConfiguration = (AggregateConfiguration)AggregateConfiguration?.Clone();
            return copy;
        }
    }

    public class ReadAtTimeDetails : HistoryReadDetails
    {
        public List<DateTime> ReqTimes { get; set; } = new List<DateTime>();

        public override object Clone()
        {
            ReadAtTimeDetails copy = (ReadAtTimeDetails)base.Clone();
            copy.ReqTimes = ReqTimes == null ? null : new List<DateTime>(ReqTimes);
            return copy;
        }
    }

    /// <summary>
    /// This is empty here, while the SDK's ReadEventDetails holds start and end times, a value
    /// count and an event filter.
    /// </summary>
    public class ReadEventDetails : HistoryReadDetails { }

    public class HistoryReadResult
    {
        public StatusCode StatusCode { get; set; }
        public byte[] ContinuationPoint { get; set; }

        /// <summary>Wraps a HistoryData.</summary>
        public ExtensionObject HistoryData { get; set; }
    }

    public class HistoryData
    {
        public DataValueCollection DataValues { get; set; } = new DataValueCollection();
    }

    public class HistoryUpdateDetails { }

    public class HistoryUpdateResult { }

    public class CallMethodRequest { }

    public class CallMethodResult { }

    public class WriteValue { }

    public class RelativePathElement { }
}
