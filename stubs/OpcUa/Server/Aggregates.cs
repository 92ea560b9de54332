// Stand-in for the OPC UA .NET SDK (Opc.Ua.Server: aggregates): written from the program's callers; not the SDK's code.
using System;
using System.Collections.Generic;

namespace Opc.Ua.Server
{
    /// <summary>The server's aggregate support: Interpolative and Average.</summary>
    public class AggregateManager
    {
        public AggregateManager()
        {
            MinimumProcessingInterval = 1000;
        }

        /// <summary>The smallest processing interval (ms) the server revises aggregate filters to.</summary>
        public double MinimumProcessingInterval { get; private set; }

        /// <summary>The specification's defaults.</summary>
        public AggregateConfiguration GetDefaultConfiguration(NodeId variableId)
        {
            return new AggregateConfiguration()
            {
                UseServerCapabilitiesDefaults = false,
                TreatUncertainAsBad = true,
                PercentDataBad = 100,
                PercentDataGood = 100,
                UseSlopedExtrapolation = false
            };
        }

        public bool IsSupported(NodeId aggregateId)
        {
            return aggregateId == ObjectIds.AggregateFunction_Interpolative || aggregateId == ObjectIds.AggregateFunction_Average;
        }

        /// <summary>A calculator for the aggregate over [startTime, endTime) in intervals of processingInterval ms (0: one interval), or null when not supported.</summary>
        public IAggregateCalculator CreateCalculator(NodeId aggregateId, DateTime startTime, DateTime endTime, double processingInterval, bool stepped, AggregateConfiguration configuration)
        {
            if (!IsSupported(aggregateId))
            {
                return null;
            }

            return new AggregateCalculator(
                aggregateId == ObjectIds.AggregateFunction_Average,
                startTime,
                endTime,
                processingInterval,
                stepped,
                configuration ?? GetDefaultConfiguration(null));
        }
    }

    /// <summary>
    /// Computes Interpolative (the value at each interval's start, linear between the good bounds
    /// around it, stepped for stepped data or non-numbers, held with Uncertain status past the last
    /// bound) or Average (the mean of the good values in each interval, with the status given by the
    /// PercentDataGood/PercentDataBad shares) from raw values fed in time order. An interval is
    /// returned once a raw value at or past its end has arrived, or when partial results are asked for.
    /// </summary>
    internal sealed class AggregateCalculator : IAggregateCalculator
    {
        private const uint Calculated = 0x01;
        private const uint Interpolated = 0x02;
        private const uint Partial = 0x04;

        private readonly bool m_average;
        private readonly DateTime m_startTime;
        private readonly DateTime m_endTime;
        private readonly bool m_forward;
        private readonly double m_interval;
        private readonly int m_intervalCount;
        private readonly bool m_stepped;
        private readonly AggregateConfiguration m_configuration;
        private readonly List<DataValue> m_values = new List<DataValue>();
        private DateTime m_earliest = DateTime.MaxValue;
        private DateTime m_latest = DateTime.MinValue;
        private int m_next;

        public AggregateCalculator(bool average, DateTime startTime, DateTime endTime, double processingInterval, bool stepped, AggregateConfiguration configuration)
        {
            m_average = average;
            m_startTime = startTime;
            m_endTime = endTime;
            m_forward = endTime >= startTime;
            m_stepped = stepped;
            m_configuration = configuration;

            double span = Math.Abs((endTime - startTime).TotalMilliseconds);
            if (span == 0 || processingInterval <= 0 || processingInterval >= span)
            {
                m_interval = span;
                m_intervalCount = 1;
            }
            else
            {
                m_interval = processingInterval;
                m_intervalCount = (int)Math.Min(Math.Ceiling(span / processingInterval), Int32.MaxValue);
            }
        }

        public void QueueRawValue(DataValue value)
        {
            if (value == null)
            {
                return;
            }

            int index = m_values.Count;
            while (index > 0 && m_values[index - 1].SourceTimestamp > value.SourceTimestamp)
            {
                index--;
            }
            m_values.Insert(index, value);

            // An interval is complete once a usable value lies beyond it: only such a value bounds an interpolation.
            if (!IsUsable(value)) return;
            if (value.SourceTimestamp < m_earliest) m_earliest = value.SourceTimestamp;
            if (value.SourceTimestamp > m_latest) m_latest = value.SourceTimestamp;
        }

        public DataValue GetProcessedValue(bool returnPartial)
        {
            if (m_next >= m_intervalCount)
            {
                return null;
            }

            DateTime start, end;
            GetInterval(m_next, out start, out end);

            bool complete = m_forward ? m_latest >= end : m_earliest <= start;
            if (!complete && !returnPartial)
            {
                return null;
            }

            m_next++;
            DateTime timestamp = m_forward ? start : end;
            bool partial = Math.Abs((end - start).TotalMilliseconds) < m_interval;
            return m_average ? Average(start, end, timestamp, partial) : Interpolate(timestamp);
        }

        /// <summary>Interval k as [start, end] with start ≤ end, counted from the request's start time in its direction.</summary>
        private void GetInterval(int k, out DateTime start, out DateTime end)
        {
            if (m_forward)
            {
                start = m_startTime.AddMilliseconds(k * m_interval);
                end = k == m_intervalCount - 1 ? m_endTime : start.AddMilliseconds(m_interval);
                if (end > m_endTime) end = m_endTime;
            }
            else
            {
                end = m_startTime.AddMilliseconds(-k * m_interval);
                start = k == m_intervalCount - 1 ? m_endTime : end.AddMilliseconds(-m_interval);
                if (start < m_endTime) start = m_endTime;
            }
        }

        private bool IsUsable(DataValue value)
        {
            if (StatusCode.IsBad(value.StatusCode))
            {
                return false;
            }
            return !(StatusCode.IsUncertain(value.StatusCode) && m_configuration.TreatUncertainAsBad);
        }

        private DataValue Interpolate(DateTime time)
        {
            DataValue before = null;
            DataValue after = null;
            foreach (DataValue value in m_values)
            {
                if (!IsUsable(value))
                {
                    continue;
                }

                if (value.SourceTimestamp == time)
                {
                    return Result(value.Value, value.StatusCode.Code & 0xFFFF0000, time);
                }

                if (value.SourceTimestamp < time)
                {
                    before = value;
                }
                else if (after == null)
                {
                    after = value;
                }
            }

            if (before == null)
            {
                return Result(null, StatusCodes.BadNoData, time);
            }

            if (after == null)
            {
                // no later bound: the value is held (sloped extrapolation would need two earlier values).
                return Result(before.Value, StatusCodes.UncertainDataSubNormal | Interpolated, time);
            }

            if (m_stepped || !MonitoredItem.IsNumber(before.Value) || !MonitoredItem.IsNumber(after.Value))
            {
                return Result(before.Value, StatusCodes.Good | Interpolated, time);
            }

            double b = Convert.ToDouble(before.Value);
            double a = Convert.ToDouble(after.Value);
            double fraction = (time - before.SourceTimestamp).TotalMilliseconds / (after.SourceTimestamp - before.SourceTimestamp).TotalMilliseconds;
            return Result(b + (a - b) * fraction, StatusCodes.Good | Interpolated, time);
        }

        private DataValue Average(DateTime start, DateTime end, DateTime timestamp, bool partial)
        {
            int good = 0;
            int total = 0;
            double sum = 0;
            foreach (DataValue value in m_values)
            {
                DateTime time = value.SourceTimestamp;
                bool inside = start == end ? time == start : (m_forward ? time >= start && time < end : time > start && time <= end);
                if (!inside)
                {
                    continue;
                }

                total++;
                if (IsUsable(value) && value.Value != null && MonitoredItem.IsNumber(value.Value))
                {
                    good++;
                    sum += Convert.ToDouble(value.Value);
                }
            }

            if (good == 0)
            {
                return Result(null, StatusCodes.BadNoData, timestamp);
            }

            double percentGood = 100.0 * good / total;
            uint status = StatusCodes.UncertainDataSubNormal;
            if (percentGood >= Convert.ToDouble(m_configuration.PercentDataGood))
            {
                status = StatusCodes.Good;
            }
            else if (100.0 - percentGood >= Convert.ToDouble(m_configuration.PercentDataBad))
            {
                status = StatusCodes.Bad;
            }

            return Result(sum / good, status | Calculated | (partial ? Partial : 0), timestamp);
        }

        private static DataValue Result(object value, uint status, DateTime timestamp)
        {
            return new DataValue(new Variant(value), new StatusCode(status), timestamp, timestamp);
        }
    }
}
