// Stand-in for the OPC UA .NET SDK (Opc.Ua.Server: monitored items and sampling): written from the program's callers; not the SDK's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Opc.Ua.Server
{
    /// <summary>
    /// A data-change monitored item: QueueValue applies the data-change filter (status or value change,
    /// absolute or percent deadband against the Range) against the last value queued, and the queue size
    /// (discarding the oldest or the newest value). Values are queued unless the item is Disabled;
    /// Subscription.Publish drains the queue of items in Reporting mode.
    /// </summary>
    public class MonitoredItem : IDataChangeMonitoredItem, IEventMonitoredItem
    {
        /// <summary>InfoType DataValue with the Overflow bit.</summary>
        private const uint OverflowBits = 0x00000480;

        private readonly object m_lock = new object();
        private readonly LinkedList<DataValue> m_queue = new LinkedList<DataValue>();
        private readonly ReadValueId m_itemToMonitor;
        private DataValue m_lastValue;
        private MonitoringMode m_monitoringMode;
        private bool m_deleted;

        public MonitoredItem(
            IServerInternal server,
            INodeManager nodeManager,
            object mangerHandle,
            uint subscriptionId,
            uint id,
            Session session,
            ReadValueId itemToMonitor,
            DiagnosticsMasks diagnosticsMasks,
            TimestampsToReturn timestampsToReturn,
            MonitoringMode monitoringMode,
            uint clientHandle,
            MonitoringFilter originalFilter,
            MonitoringFilter filterToUse,
            Range range,
            double samplingInterval,
            uint queueSize,
            bool discardOldest,
            double sourceSamplingInterval)
        {
            if (itemToMonitor == null) throw new ArgumentNullException(nameof(itemToMonitor));
            NodeManager = nodeManager;
            ManagerHandle = mangerHandle;
            Id = id;
            m_itemToMonitor = itemToMonitor;
            m_monitoringMode = monitoringMode;
            // ModifyAttributes ignores the diagnosticsMasks and originalFilter passed here, and
            // the subscriptionId, session and sourceSamplingInterval arguments are not kept at
            // all. The SDK's MonitoredItem stores these.
            ModifyAttributes(diagnosticsMasks, timestampsToReturn, clientHandle, originalFilter, filterToUse, range, samplingInterval, queueSize, discardOldest);
        }

        public INodeManager NodeManager { get; private set; }
        public object ManagerHandle { get; private set; }
        public uint Id { get; private set; }
        public NodeId NodeId { get { return m_itemToMonitor.NodeId; } }
        public uint AttributeId { get { return m_itemToMonitor.AttributeId; } }
        public NumericRange IndexRange { get { return m_itemToMonitor.ParsedIndexRange; } }
        public QualifiedName DataEncoding { get { return m_itemToMonitor.DataEncoding; } }
        public TimestampsToReturn TimestampsToReturn { get; private set; }
        public uint ClientHandle { get; private set; }
        public MonitoringFilter Filter { get; private set; }
        public Range Range { get; private set; }
        public double SamplingInterval { get; private set; }
        public uint QueueSize { get; private set; }
        public bool DiscardOldest { get; private set; }

        public MonitoringMode MonitoringMode
        {
            get { lock (m_lock) return m_monitoringMode; }
        }

        /// <summary>True for an item on the Server object's EventNotifier (all events).</summary>
        public bool MonitoringAllEvents
        {
            get { return AttributeId == Attributes.EventNotifier && NodeId == ObjectIds.Server; }
        }

        /// <summary>What the sampler reads.</summary>
        internal ReadValueId ItemToMonitor { get { return m_itemToMonitor; } }

        /// <summary>Queues a sampled value (or the error in its place) when it passes the filter.</summary>
        public void QueueValue(DataValue value, ServiceResult error)
        {
            DataValue copy = new DataValue(value);
            if (value == null || ServiceResult.IsBad(error))
            {
                copy.Value = null;
                copy.StatusCode = error != null ? error.StatusCode : new StatusCode(StatusCodes.BadNoData);
            }

            if (copy.ServerTimestamp == DateTime.MinValue)
            {
                copy.ServerTimestamp = DateTime.UtcNow;
            }

            lock (m_lock)
            {
                if (m_deleted || m_monitoringMode == MonitoringMode.Disabled)
                {
                    return;
                }

                if (m_lastValue != null && !HasChanged(m_lastValue, copy))
                {
                    return;
                }

                m_lastValue = copy;
                Enqueue(ApplyTimestamps(new DataValue(copy)));
            }
        }

        /// <summary>Events are not published through Subscription.Publish, so none is kept.</summary>
        public void QueueEvent(IFilterTarget instance)
        {
        }

        /// <summary>Changes the item's parameters; a smaller queue is trimmed as the discard policy says.</summary>
        public ServiceResult ModifyAttributes(DiagnosticsMasks diagnosticsMasks, TimestampsToReturn timestampsToReturn, uint clientHandle, MonitoringFilter originalFilter, MonitoringFilter filterToUse, Range range, double samplingInterval, uint queueSize, bool discardOldest)
        {
            lock (m_lock)
            {
                TimestampsToReturn = timestampsToReturn;
                ClientHandle = clientHandle;
                Filter = filterToUse;
                Range = range;
                SamplingInterval = samplingInterval;
                QueueSize = queueSize;
                DiscardOldest = discardOldest;

                while (m_queue.Count > Math.Max(1, QueueSize))
                {
                    if (DiscardOldest) m_queue.RemoveFirst(); else m_queue.RemoveLast();
                }
            }

            return ServiceResult.Good;
        }

        /// <summary>Sets the mode and returns the previous one; Disabled empties the queue.</summary>
        public MonitoringMode SetMonitoringMode(MonitoringMode monitoringMode)
        {
            lock (m_lock)
            {
                MonitoringMode previous = m_monitoringMode;
                m_monitoringMode = monitoringMode;
                if (monitoringMode == MonitoringMode.Disabled)
                {
                    m_queue.Clear();
                    m_lastValue = null;
                }
                return previous;
            }
        }

        /// <summary>The values queued since the last call.</summary>
        internal IList<DataValue> Publish()
        {
            lock (m_lock)
            {
                List<DataValue> values = m_queue.ToList();
                m_queue.Clear();
                return values;
            }
        }

        /// <summary>Called once the node manager has deleted the item.</summary>
        internal void Deleted()
        {
            lock (m_lock)
            {
                m_deleted = true;
                m_queue.Clear();
            }
        }

        private void Enqueue(DataValue value)
        {
            uint size = Math.Max(1, QueueSize);
            bool overflow = false;
            while (m_queue.Count >= size)
            {
                if (DiscardOldest) m_queue.RemoveFirst(); else m_queue.RemoveLast();
                overflow = true;
            }

            m_queue.AddLast(value);

            if (overflow && size > 1)
            {
                DataValue marked = DiscardOldest ? m_queue.First.Value : value;
                marked.StatusCode = new StatusCode(marked.StatusCode.Code | OverflowBits);
            }
        }

        private DataValue ApplyTimestamps(DataValue value)
        {
            if (TimestampsToReturn == TimestampsToReturn.Source || TimestampsToReturn == TimestampsToReturn.Neither)
            {
                value.ServerTimestamp = DateTime.MinValue;
            }

            if (TimestampsToReturn == TimestampsToReturn.Server || TimestampsToReturn == TimestampsToReturn.Neither)
            {
                value.SourceTimestamp = DateTime.MinValue;
            }

            return value;
        }

        /// <summary>Whether the new value passes the data-change filter against the last one queued.</summary>
        private bool HasChanged(DataValue last, DataValue value)
        {
            DataChangeFilter filter = Filter as DataChangeFilter;

            if (last.StatusCode.Code != value.StatusCode.Code)
            {
                return true;
            }

            double deadband = -1;
            if (filter != null && filter.DeadbandType == (uint)DeadbandType.Absolute)
            {
                deadband = filter.DeadbandValue;
            }
            else if (filter != null && filter.DeadbandType == (uint)DeadbandType.Percent && Range != null)
            {
                deadband = filter.DeadbandValue / 100.0 * Math.Abs(Range.High - Range.Low);
            }

            return ValueChanged(last.Value, value.Value, deadband);
        }

        /// <summary>Unequal values; with a deadband (≥ 0) numbers must differ by more than it (arrays element by element).</summary>
        private static bool ValueChanged(object last, object value, double deadband)
        {
            if (last == null || value == null)
            {
                return !(last == null && value == null);
            }

            if (deadband >= 0 && IsNumber(last) && IsNumber(value))
            {
                return Math.Abs(Convert.ToDouble(last) - Convert.ToDouble(value)) > deadband;
            }

            Array lastArray = last as Array;
            Array valueArray = value as Array;
            if (lastArray != null && valueArray != null)
            {
                if (lastArray.Length != valueArray.Length)
                {
                    return true;
                }

                for (int ii = 0; ii < lastArray.Length; ii++)
                {
                    if (ValueChanged(lastArray.GetValue(ii), valueArray.GetValue(ii), deadband))
                    {
                        return true;
                    }
                }

                return false;
            }

            return !last.Equals(value);
        }

        internal static bool IsNumber(object value)
        {
            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.SByte: case TypeCode.Byte: case TypeCode.Int16: case TypeCode.UInt16:
                case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64:
                case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Samples the started items of a node manager: each at its sampling interval (revised to the
    /// configured rates) on a System.Threading.Timer, by calling the node manager's Read and queueing
    /// the result. Start, stop and modify requests take effect at ApplyChanges.
    /// </summary>
    public class SamplingGroupManager : IDisposable
    {
        private readonly object m_lock = new object();
        private readonly INodeManager m_nodeManager;
        private readonly SamplingRates m_samplingRates;
        private readonly Dictionary<MonitoredItem, Sampler> m_samplers = new Dictionary<MonitoredItem, Sampler>();
        private readonly Dictionary<MonitoredItem, OperationContext> m_toStart = new Dictionary<MonitoredItem, OperationContext>();
        private readonly HashSet<MonitoredItem> m_toStop = new HashSet<MonitoredItem>();
        private readonly HashSet<MonitoredItem> m_toModify = new HashSet<MonitoredItem>();
        private bool m_stopped;

        public SamplingGroupManager(IServerInternal server, INodeManager nodeManager, uint maxQueueSize, SamplingRates samplingRates)
        {
            // The server and maxQueueSize arguments are ignored in this stub. The SDK keeps
            // maxQueueSize and uses it to cap the queue size it revises for each item.
            m_nodeManager = nodeManager;
            m_samplingRates = samplingRates ?? new SamplingRates();
        }

        public void StartMonitoring(OperationContext context, MonitoredItem monitoredItem)
        {
            lock (m_lock)
            {
                m_toStop.Remove(monitoredItem);
                m_toStart[monitoredItem] = context;
            }
        }

        public void StopMonitoring(MonitoredItem monitoredItem)
        {
            lock (m_lock)
            {
                m_toStart.Remove(monitoredItem);
                m_toStop.Add(monitoredItem);
            }
        }

        public void ModifyMonitoring(OperationContext context, MonitoredItem monitoredItem)
        {
            lock (m_lock)
            {
                m_toModify.Add(monitoredItem);
            }
        }

        public ServiceResult ModifyMonitoredItem(OperationContext context, TimestampsToReturn timestampsToReturn, MonitoredItem monitoredItem, MonitoredItemModifyRequest itemToModify, Range range)
        {
            if (monitoredItem == null)
            {
                return StatusCodes.BadMonitoredItemIdInvalid;
            }

            // This only marks the item for rescheduling at ApplyChanges. It ignores
            // timestampsToReturn, itemToModify and range, so the item's sampling interval, queue
            // size and filter stay as they were. In the SDK, this method revises those values and
            // applies them to the item before scheduling the change.
            ModifyMonitoring(context, monitoredItem);
            return ServiceResult.Good;
        }

        /// <summary>Starts, stops and reschedules the samplers as requested since the last call.</summary>
        public void ApplyChanges()
        {
            lock (m_lock)
            {
                if (!m_stopped)
                {
                    foreach (MonitoredItem item in m_toStop)
                    {
                        Sampler sampler;
                        if (m_samplers.TryGetValue(item, out sampler))
                        {
                            sampler.Dispose();
                            m_samplers.Remove(item);
                        }
                    }

                    foreach (KeyValuePair<MonitoredItem, OperationContext> entry in m_toStart)
                    {
                        if (!m_samplers.ContainsKey(entry.Key))
                        {
                            // Here each item gets its own timer. The SDK's SamplingGroupManager
                            // instead gathers items that share a sampling interval into sampling
                            // groups and samples them together.
                            m_samplers[entry.Key] = new Sampler(this, entry.Key, entry.Value);
                        }
                    }

                    foreach (MonitoredItem item in m_toModify)
                    {
                        Sampler sampler;
                        if (m_samplers.TryGetValue(item, out sampler))
                        {
                            sampler.Reschedule();
                        }
                    }
                }

                m_toStop.Clear();
                m_toStart.Clear();
                m_toModify.Clear();
            }
        }

        /// <summary>Stops all sampling.</summary>
        public void Shutdown()
        {
            lock (m_lock)
            {
                m_stopped = true;
                foreach (Sampler sampler in m_samplers.Values)
                {
                    sampler.Dispose();
                }
                m_samplers.Clear();
            }
        }

        public void Dispose()
        {
            Shutdown();
        }

        /// <summary>The timer period for an item: its interval revised to the configured rates, within the timer's limits.</summary>
        private long Period(MonitoredItem item)
        {
            double interval = m_samplingRates.Revise(item.SamplingInterval);
            if (interval <= 0)
            {
                interval = m_samplingRates.Rates.Count > 0 ? m_samplingRates.Rates[0] : 100;
            }
            return (long)Math.Min(Math.Max(interval, 1), 0xFFFFFFFEL);
        }

        private void Sample(MonitoredItem item, OperationContext context)
        {
            if (item.MonitoringMode == MonitoringMode.Disabled)
            {
                return;
            }

            ReadValueId nodeToRead = item.ItemToMonitor;
            DataValue[] values = new DataValue[1];
            ServiceResult[] errors = new ServiceResult[1];
            lock (nodeToRead)
            {
                nodeToRead.Processed = false;
                m_nodeManager.Read(context, 0, new List<ReadValueId>() { nodeToRead }, values, errors);
                if (!nodeToRead.Processed)
                {
                    errors[0] = StatusCodes.BadNodeIdUnknown;
                }
            }

            item.QueueValue(values[0], errors[0]);
        }

        private sealed class Sampler : IDisposable
        {
            private readonly SamplingGroupManager m_manager;
            private readonly MonitoredItem m_item;
            private readonly OperationContext m_context;
            private readonly Timer m_timer;
            private long m_period;
            private int m_busy;

            public Sampler(SamplingGroupManager manager, MonitoredItem item, OperationContext context)
            {
                m_manager = manager;
                m_item = item;
                m_context = context;
                m_period = manager.Period(item);
                m_timer = new Timer(OnTimer, null, m_period, m_period);
            }

            public void Reschedule()
            {
                long period = m_manager.Period(m_item);
                if (period != m_period)
                {
                    m_period = period;
                    m_timer.Change(period, period);
                }
            }

            private void OnTimer(object state)
            {
                if (Interlocked.Exchange(ref m_busy, 1) == 1)
                {
                    return;
                }

                try
                {
                    m_manager.Sample(m_item, m_context);
                }
                catch (Exception e)
                {
                    Utils.Trace("Sampling {0} failed: {1}", m_item.NodeId, e.Message);
                }
                finally
                {
                    Interlocked.Exchange(ref m_busy, 0);
                }
            }

            public void Dispose()
            {
                m_timer.Dispose();
            }
        }
    }
}
