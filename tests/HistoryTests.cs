/*
 * Exercises the server's history reads against the six FI-101 samples held in the workspace: raw
 * reads in both directions with paging, bounds and open ends, release of continuation points,
 * processed averages and interpolation, read-at-time, the refused requests, and the internal value
 * cap. Each test goes through Read, which sends one HistoryReadValueId and returns its single
 * result. Values and Describe then turn the returned DataValues into a compact string of minutes
 * and status marks. Two tests rewrite the workspace file through WithFi102Samples to give FI-102
 * samples and write the original back afterwards, so tests sharing the fixture see it unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Opc.Ua;
using Xunit;

namespace Belnelia.BPC.OpcUa.Server.Tests
{
  /// <summary>History reads of P-101's Flow (tag FI-101: samples at 00:00…00:50, 00:20 Bad, 00:30 sub-normal).</summary>
  [Collection("Server")]
  public class HistoryTests
  {
    /// <summary>
    /// Expected value of each FI-101 sample, keyed by its minute past T(0). Describe looks up every
    /// returned value that is not a bound here, so a timestamp off these six minutes throws
    /// KeyNotFoundException and fails the test. Minute 20 is the Bad sample, stored as 0.
    /// </summary>
    private static readonly Dictionary<int, double> Samples = new Dictionary<int, double>
    {
      { 0, 118.2 }, { 10, 121.7 }, { 20, 0 }, { 30, 119.4 }, { 40, 124.9 }, { 50, 123.1 }
    };

    private readonly ServerFixture m_fixture;

    public HistoryTests(ServerFixture fixture)
    {
      m_fixture = fixture;
    }

    /// <summary>
    /// The node the history reads target when Read is given no node.
    /// </summary>
    private NodeId Flow => m_fixture.Id("{Equipment:1}@Pump.Flow");

    /// <summary>2024-01-01 00:00 UTC plus the minutes; NaN is an open bound.</summary>
    private static DateTime T(double minutes) => double.IsNaN(minutes) ? DateTime.MinValue : new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMinutes(minutes);

    private HistoryReadResult Read(HistoryReadDetails details, NodeId node = null, byte[] continuationPoint = null, bool release = false)
    {
      // Only one node is sent, so index 0 is its result, and a null node falls back to Flow. With
      // release true the continuation point is given up rather than read from, which
      // ReleasedContinuationPointCannotBeUsedAgain relies on.
      return m_fixture.Session.HistoryRead(details, TimestampsToReturn.Both, release, new[] { new HistoryReadValueId { NodeId = node ?? Flow, ContinuationPoint = continuationPoint } })[0];
    }

    /// <summary>
    /// Raw, processed and at-time reads all answer with a HistoryData body; any other body makes
    /// this cast throw.
    /// </summary>
    private static IList<DataValue> Values(HistoryReadResult result) => ((HistoryData)result.HistoryData.Body).DataValues;

    /// <summary>Each value as its minute: "20B" Bad, "30U" UncertainSubNormal, "!70" BadBoundNotFound; a sample's value is checked.</summary>
    private static string Describe(IEnumerable<DataValue> values)
    {
      return string.Join(" ", values.Select(v =>
      {
        // Minutes are measured from T(0) and truncated, so a bound before the range gives a
        // negative minute: T(-10) yields -10, written as "!-10".
        int minute = (int)(v.SourceTimestamp - T(0)).TotalMinutes;
        uint code = v.StatusCode.Code;
        // A bound that was not found carries no sample, so its value is not checked.
        if (code == StatusCodes.BadBoundNotFound)
          return "!" + minute;
        Assert.Equal(Samples[minute], Convert.ToDouble(v.Value));
        // Codes are compared whole, so a status with extra info bits falls to the "?" branch and
        // prints in hex, and the expected string then fails to match.
        return minute + (code == StatusCodes.Bad ? "B" : code == StatusCodes.UncertainSubNormal ? "U" : code == StatusCodes.Good ? "" : "?" + code.ToString("X8"));
      }));
    }

    /// <summary>
    /// Each page is described, and the pages are joined by " | ", so a trailing " | " means the
    /// last call returned an empty GoodNoData page. Forward 0–60 by 2 gives three full pages and
    /// then an empty one. Backward 60–0 leaves out 00:00 and ends with a one-value page. A NaN
    /// start with end 45 reads backward from 00:45, and start 5 with an open end and bounds begins
    /// at the bound 00:00.
    /// </summary>
    [Theory]
    [InlineData(0, 60, 2u, false, "0 10 | 20B 30U | 40 50 | ")]
    [InlineData(60, 0, 2u, false, "50 40 | 30U 20B | 10")]
    [InlineData(double.NaN, 45, 10u, false, "40 30U 20B 10 0 | ")]
    [InlineData(5, double.NaN, 10u, true, "0 10 20B 30U 40 50 | ")]
    public void RawReadPagesWithContinuationPointsUntilGoodNoData(double start, double end, uint perPage, bool bounds, string pages)
    {
      ReadRawModifiedDetails details = new ReadRawModifiedDetails { StartTime = T(start), EndTime = T(end), NumValuesPerNode = perPage, ReturnBounds = bounds };
      List<string> seen = new List<string>();
      HistoryReadResult result = Read(details);
      // Every page that still carries a continuation point must be GoodMoreData. The ten-page cap
      // stops the loop if paging never ends.
      while (result.ContinuationPoint != null && seen.Count < 10)
      {
        Assert.Equal(StatusCodes.GoodMoreData, result.StatusCode.Code);
        seen.Add(Describe(Values(result)));
        // The same details are sent again with the returned point to get the next page.
        result = Read(details, null, result.ContinuationPoint);
      }
      Assert.Equal(StatusCodes.GoodNoData, result.StatusCode.Code);
      seen.Add(Describe(Values(result)));

      Assert.Equal(pages, string.Join(" | ", seen));
    }

    /// <summary>
    /// NumValuesPerNode 0 asks for every value, so one call returns them all with GoodNoData and no
    /// continuation point. ReturnBounds adds the samples just outside the range, 0 and 50 for 5–45,
    /// in the read's direction. For -10–70 there is no sample outside, so both bounds come back as
    /// BadBoundNotFound at the requested times. With an open bound, the count of 3 is taken from
    /// the given bound.
    /// </summary>
    [Theory]
    [InlineData(5, 45, 0u, false, "10 20B 30U 40")]
    [InlineData(45, 5, 0u, false, "40 30U 20B 10")]
    [InlineData(5, 45, 0u, true, "0 10 20B 30U 40 50")]
    [InlineData(45, 5, 0u, true, "50 40 30U 20B 10 0")]
    [InlineData(-10, 70, 10u, true, "!-10 0 10 20B 30U 40 50 !70")]
    [InlineData(5, double.NaN, 3u, false, "10 20B 30U")]
    [InlineData(double.NaN, 45, 3u, false, "40 30U 20B")]
    public void RawReadReturnsTheRangeInItsDirectionWithBounds(double start, double end, uint count, bool bounds, string expected)
    {
      HistoryReadResult result = Read(new ReadRawModifiedDetails { StartTime = T(start), EndTime = T(end), NumValuesPerNode = count, ReturnBounds = bounds });

      Assert.Equal(StatusCodes.GoodNoData, result.StatusCode.Code);
      Assert.Null(result.ContinuationPoint);
      Assert.Equal(expected, Describe(Values(result)));
    }

    [Fact]
    public void ReleasedContinuationPointCannotBeUsedAgain()
    {
      // Two values per page over six samples, so the first call leaves a continuation point.
      ReadRawModifiedDetails details = new ReadRawModifiedDetails { StartTime = T(0), EndTime = T(60), NumValuesPerNode = 2 };
      byte[] continuationPoint = Read(details).ContinuationPoint;

      // Releasing answers Good, and afterwards the same point is refused.
      Assert.Equal(StatusCodes.Good, Read(details, null, continuationPoint, true).StatusCode.Code);
      Assert.Equal(StatusCodes.BadContinuationPointInvalid, Read(details, null, continuationPoint).StatusCode.Code);
    }

    [Fact]
    public void ProcessedAverageIsComputedPerInterval()
    {
      // Twenty-minute intervals give three results, at 00:00, 00:20 and 00:40. Worked: (118.2 +
      // 121.7) / 2 = 119.95 and (124.9 + 123.1) / 2 = 124.0.
      ReadProcessedDetails details = new ReadProcessedDetails { StartTime = T(0), EndTime = T(60), ProcessingInterval = 20 * 60000 };
      details.AggregateType.Add(ObjectIds.AggregateFunction_Average);
      IList<DataValue> values = Values(Read(details));

      // 00:20–00:40 holds only the Bad and the uncertain sample, which the defaults treat as bad.
      Assert.Equal(new[] { T(0), T(20), T(40) }, values.Select(v => v.SourceTimestamp));
      // The mask keeps only the severity and subcode bits, dropping the info bits that aggregate
      // results carry.
      Assert.Equal(new uint[] { StatusCodes.Good, StatusCodes.BadNoData, StatusCodes.Good }, values.Select(v => v.StatusCode.Code & 0xFFFF0000));
      Assert.Equal(119.95, Convert.ToDouble(values[0].Value), 6);
      Assert.Equal(124.0, Convert.ToDouble(values[2].Value), 6);

      // A zero interval is revised to one interval over the whole range: 4 good samples of 6.
      details.ProcessingInterval = 0;
      HistoryReadResult whole = Read(details);
      // The assertion expects the revised interval, 60 minutes in milliseconds, to be written back
      // into the details object that was sent.
      Assert.Equal(3600000.0, details.ProcessingInterval);
      Assert.Equal(StatusCodes.GoodNoData, whole.StatusCode.Code);
      DataValue average = Values(whole).Single();
      Assert.Equal(StatusCodes.UncertainDataSubNormal, average.StatusCode.Code & 0xFFFF0000);
      // Worked: (118.2 + 121.7 + 124.9 + 123.1) / 4 = 487.9 / 4 = 121.975, with the Bad 00:20 and
      // uncertain 00:30 samples left out.
      Assert.Equal((118.2 + 121.7 + 124.9 + 123.1) / 4, Convert.ToDouble(average.Value), 6);
    }

    [Fact]
    public void ReadAtTimeGivesTheSampleTheInterpolatedValueOrBadNoData()
    {
      // Request times are left unsorted, and the results keep that order. 00:10 falls on a sample;
      // 00:05 gives (118.2 + 121.7) / 2 = 119.95 and 00:45 gives (124.9 + 123.1) / 2 = 124.0, each
      // halfway between its neighbours.
      ReadAtTimeDetails details = new ReadAtTimeDetails { ReqTimes = { T(10), T(5), T(45) } };
      IList<HistoryReadResult> results = m_fixture.Session.HistoryRead(details, TimestampsToReturn.Both, false, new[]
      {
        new HistoryReadValueId { NodeId = Flow },
        new HistoryReadValueId { NodeId = m_fixture.Id("{Equipment:2}@Pump.Flow") },  // FI-102: no samples
        new HistoryReadValueId { NodeId = Flow }
      });

      IList<DataValue> values = Values(results[0]);
      Assert.Equal(new[] { T(10), T(5), T(45) }, values.Select(v => v.SourceTimestamp));
      Assert.Equal(121.7, Convert.ToDouble(values[0].Value), 6);
      Assert.Equal(StatusCodes.Good, values[0].StatusCode.Code);
      Assert.Equal(119.95, Convert.ToDouble(values[1].Value), 6);
      Assert.Equal(124.0, Convert.ToDouble(values[2].Value), 6);
      Assert.Equal(StatusCodes.BadNoData, results[1].StatusCode.Code);
      // An empty list passes Assert.All, so this holds whether FI-102 returns BadNoData values or
      // none at all.
      Assert.All(Values(results[1]), v => Assert.Equal(StatusCodes.BadNoData, v.StatusCode.Code));
      // The same node named twice is read for each.
      Assert.Equal(values.Select(v => v.Value), Values(results[2]).Select(v => v.Value));
    }

    [Fact]
    public void BackwardProcessedReadPastThePerCallMaximumContinuesLikeAForwardOne()
    {
      // 00:50 back to 00:00 in half seconds: 6000 intervals, more than the 5000 of one call.
      ReadProcessedDetails details = new ReadProcessedDetails { StartTime = T(50), EndTime = T(0), ProcessingInterval = 500 };
      details.AggregateType.Add(ObjectIds.AggregateFunction_Interpolative);
      List<DataValue> values = new List<DataValue>();
      // The first call must stop at the per-call maximum and hand back a continuation point.
      HistoryReadResult result = Read(details);
      Assert.Equal(StatusCodes.GoodMoreData, result.StatusCode.Code);
      // Pages are gathered until no continuation point comes back; the page cap ends the loop if
      // that never happens.
      for (int page = 0; result.ContinuationPoint != null && page < 10; page++)
      {
        values.AddRange(Values(result));
        result = Read(details, null, result.ContinuationPoint);
      }
      Assert.Equal(StatusCodes.GoodNoData, result.StatusCode.Code);
      values.AddRange(Values(result));

      // Values run backwards from the start, 00:50, so the last one must lie within half a second
      // of the end, 00:00.
      Assert.True(values.Count > 6000);
      Assert.Equal(T(50), values.First().SourceTimestamp);
      Assert.True(values.Last().SourceTimestamp < T(0).AddMilliseconds(500));
    }

    [Theory]
    [InlineData("both bounds open", StatusCodes.BadInvalidTimestampArgument)]
    [InlineData("open bound without count", StatusCodes.BadInvalidTimestampArgument)]
    [InlineData("processed open bound", StatusCodes.BadInvalidTimestampArgument)]
    [InlineData("two aggregates for one node", StatusCodes.BadAggregateListMismatch)]
    [InlineData("unsupported aggregate", StatusCodes.BadAggregateNotSupported)]
    [InlineData("read modified", StatusCodes.BadHistoryOperationUnsupported)]
    [InlineData("events", StatusCodes.BadHistoryOperationUnsupported)]
    [InlineData("plain property", StatusCodes.BadHistoryOperationUnsupported)]
    [InlineData("unknown continuation point", StatusCodes.BadContinuationPointInvalid)]
    public void HistoryReadErrors(string request, uint expected)
    {
      NodeId node = null;
      byte[] continuationPoint = null;
      // Every case starts from a valid processed request and a valid raw 0–60 request on Flow and
      // changes one thing, so the expected status comes from that change alone.
      ReadProcessedDetails processed = new ReadProcessedDetails { StartTime = T(0), EndTime = T(60), ProcessingInterval = 60000 };
      processed.AggregateType.Add(ObjectIds.AggregateFunction_Average);
      HistoryReadDetails details = new ReadRawModifiedDetails { StartTime = T(0), EndTime = T(60) };
      switch (request)
      {
        // DateTime.MinValue is the unset bound; leaving both unset is refused even with a count.
        case "both bounds open": details = new ReadRawModifiedDetails { StartTime = DateTime.MinValue, EndTime = DateTime.MinValue, NumValuesPerNode = 5 }; break;
        // With one bound open, NumValuesPerNode must limit the read; here it is 0.
        case "open bound without count": details = new ReadRawModifiedDetails { StartTime = T(0), EndTime = DateTime.MinValue }; break;
        case "processed open bound": processed.StartTime = DateTime.MinValue; details = processed; break;
        // Two aggregates cannot pair with the single node being read.
        case "two aggregates for one node": processed.AggregateType.Add(ObjectIds.AggregateFunction_Interpolative); details = processed; break;
        case "unsupported aggregate": processed.AggregateType[0] = ObjectIds.AggregateFunction_Minimum; details = processed; break;
        case "read modified": details = new ReadRawModifiedDetails { StartTime = T(0), EndTime = T(60), IsReadModified = true }; break;
        case "events": details = new ReadEventDetails(); break;
        // Reads an item property node instead of the tag-backed Flow, and a history read on it is
        // answered as unsupported.
        case "plain property": node = m_fixture.Id("{Equipment:1}@!Name"); break;
        // Sixteen random bytes that the server never handed out as a continuation point.
        case "unknown continuation point": continuationPoint = Guid.NewGuid().ToByteArray(); break;
      }

      Assert.Equal(expected, Read(details, node, continuationPoint).StatusCode.Code);
    }

    /// <summary>Gives FI-102 (P-102's Flow) these samples while the read runs, then restores the workspace.</summary>
    private void WithFi102Samples(string samples, Action read)
    {
      // The tag text stops before its closing, so the same string finds the self-closing element
      // and then opens it to hold the samples. The Contains check makes a changed workspace fail
      // here instead of leaving FI-102 without samples.
      const string tag = "<Tag name=\"FI-102\" units=\"m3/h\" base=\"0\" range=\"300\"";
      string original = File.ReadAllText(m_fixture.WorkspacePath);
      Assert.Contains(tag + "/>", original);
      try
      {
        File.WriteAllText(m_fixture.WorkspacePath, original.Replace(tag + "/>", tag + ">" + samples + "</Tag>"));
        read();
      }
      finally
      {
        // Written back even when the read throws, so later tests see FI-102 with no samples again.
        File.WriteAllText(m_fixture.WorkspacePath, original);
      }
    }

    [Fact]
    public void OutOfServiceSampleReadsAsBadOutOfService()
    {
      WithFi102Samples("<Sample time=\"2024-01-01T00:10:00Z\" quality=\"BadOutOfService\">5</Sample>", () =>
      {
        HistoryReadResult result = Read(new ReadRawModifiedDetails { StartTime = T(0), EndTime = T(60) }, m_fixture.Id("{Equipment:2}@Pump.Flow"));
        // Single also checks that exactly one sample comes back.
        Assert.Equal(StatusCodes.BadOutOfService, Values(result).Single().StatusCode.Code);
      });
    }

    [Fact]
    public void OneQueryAsksForAtMostMaxInternalHistoryDataValues()
    {
      // App.config sets MaxInternalHistoryDataValues to 10000: a page of 20000 gets 10000 of 10001 samples.
      string samples = string.Concat(Enumerable.Range(0, 10001).Select(i => $"<Sample time=\"{T(0).AddSeconds(i):yyyy-MM-dd'T'HH:mm:ss'Z'}\">{i}</Sample>"));
      WithFi102Samples(samples, () =>
      {
        // The range spans a day and the page size is above the cap, so only the internal limit can
        // cut the result to 10000 and leave more to read.
        HistoryReadResult result = Read(new ReadRawModifiedDetails { StartTime = T(0), EndTime = T(24 * 60), NumValuesPerNode = 20000 }, m_fixture.Id("{Equipment:2}@Pump.Flow"));
        Assert.Equal(StatusCodes.GoodMoreData, result.StatusCode.Code);
        Assert.Equal(10000, Values(result).Count);
      });
    }
  }
}
