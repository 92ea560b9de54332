/*
 * Exercises monitored items on the shared server. The tests cover creating items with and without
 * deadband filters, the filters and attributes the server refuses, modifying parameters, switching
 * monitoring mode and deleting. Each test makes its own subscription on the fixture's session and
 * deletes it in finally. The change test appends historian samples to the fixture's workspace file
 * and writes the original text back afterwards, because every test in the collection reads that
 * file. Values are gathered by Publish, which polls the subscription until a predicate over the
 * values grouped by client handle holds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Opc.Ua;
using Opc.Ua.Server;
using Xunit;

namespace Belnelia.BPC.OpcUa.Server.Tests
{
  [Collection("Server")]
  public class SubscriptionTests
  {
    /// <summary>
    /// The pump's flow node, resolved in the hierarchies namespace by Request; the tests expect
    /// 123.1 as its value in the sample workspace.
    /// </summary>
    private const string Flow = "{Equipment:1}@Pump.Flow";
    private readonly ServerFixture m_fixture;

    public SubscriptionTests(ServerFixture fixture)
    {
      m_fixture = fixture;
    }

    [Fact]
    public void SubscriptionSeesTheInitialValueThenLaterChanges()
    {
      Subscription subscription = m_fixture.Session.CreateSubscription(100);
      // The text is kept so that finally can restore it even when an assertion fails, leaving the
      // other tests the original samples.
      string original = File.ReadAllText(m_fixture.WorkspacePath);
      try
      {
        // 5 % of the tag's range 0-300: 125.0 stays within the deadband of item 2.
        IList<MonitoredItem> items;
        IList<ServiceResult> errors = subscription.CreateMonitoredItems(TimestampsToReturn.Both, new[]
        {
          Request(1, Flow, Attributes.Value, null, 100, 5000),
          Request(2, Flow, Attributes.Value, new DataChangeFilter { DeadbandType = (uint)DeadbandType.Percent, DeadbandValue = 5 }, 100, 10)
        }, out items);
        Assert.All(errors, e => Assert.True(ServiceResult.IsGood(e), e?.ToString()));
        // Item 1 asked for a queue of 5000 and gets 100 back.
        Assert.Equal(100u, items[0].QueueSize); // the server's MaxNotificationQueueSize

        // Waits until both client handles have reported; each should report once, with the current
        // value.
        IDictionary<uint, List<DataValue>> initial = Publish(subscription, v => v.Count == 2);
        Assert.Equal(123.1, initial[1].Single().Value);
        Assert.Equal(123.1, initial[2].Single().Value);

        XDocument workspace = XDocument.Parse(original);
        // The samples go to historian tag FI-101, and the assertions below expect them to show up
        // on the Flow node.
        XElement tag = workspace.Root.Element("Historian").Elements("Tag").Single(t => (string)t.Attribute("name") == "FI-101");
        DateTime now = DateTime.UtcNow;
        // Timestamps 1 and 2 seconds ahead, in the round-trip "o" format, make both samples newer
        // than the current value.
        tag.Add(new XElement("Sample", new XAttribute("time", now.AddSeconds(1).ToString("o")), "125.0"),
          new XElement("Sample", new XAttribute("time", now.AddSeconds(2).ToString("o")), "150.5"));
        workspace.Save(m_fixture.WorkspacePath);

        // Worked deadband: 5 % of 0-300 is 15. The change 123.1 to 125.0 is 1.9, so item 2 drops
        // it. The change to 150.5 is 27.4, so item 2 reports it. Item 1 has no filter and gets
        // both samples.
        IDictionary<uint, List<DataValue>> changes = Publish(subscription, v => v.ContainsKey(1) && v[1].Count == 2 && v.ContainsKey(2));
        Assert.Equal(new object[] { 125.0, 150.5 }, changes[1].Select(v => v.Value));
        Assert.Equal(150.5, changes[2].Single().Value);
      }
      finally
      {
        // Writes the original text back so the appended samples do not reach later tests.
        File.WriteAllText(m_fixture.WorkspacePath, original);
        subscription.Delete();
      }
    }

    /// <summary>filter: -1 none, else a DataChangeFilter of that DeadbandType; 9 an AggregateFilter. (Percent on Flow: see above.)</summary>
    [Theory]
    [InlineData(Flow, Attributes.Value, 0, StatusCodes.Good)]
    [InlineData(Flow, Attributes.Value, 1, StatusCodes.Good)]
    [InlineData("{Equipment:1}@Pump.RatedFlow", Attributes.Value, 2, StatusCodes.BadMonitoredItemFilterUnsupported)]
    [InlineData("{Equipment:1}@Pump.Model", Attributes.Value, 1, StatusCodes.BadMonitoredItemFilterUnsupported)]
    [InlineData(Flow, Attributes.DisplayName, 0, StatusCodes.BadMonitoredItemFilterUnsupported)]
    [InlineData(Flow, Attributes.Value, 9, StatusCodes.BadMonitoredItemFilterUnsupported)]
    [InlineData("^{Hierarchy:1}Site/Feed", Attributes.EventNotifier, -1, StatusCodes.BadNotSupported)]
    public void CreateChecksTheFilter(string node, uint attributeId, int filter, uint expected)
    {
      Subscription subscription = m_fixture.Session.CreateSubscription(100);
      try
      {
        // Maps the case number to a filter. -1 gives none, 9 gives an AggregateFilter, and 0, 1
        // and 2 give a DataChangeFilter of deadband type None, Absolute or Percent, each with a
        // deadband of 1.
        MonitoringFilter monitoringFilter = filter < 0 ? null
          : filter == 9 ? (MonitoringFilter)new AggregateFilter { AggregateType = ObjectIds.AggregateFunction_Average, ProcessingInterval = 1000 }
          : new DataChangeFilter { DeadbandType = (uint)filter, DeadbandValue = 1 };
        IList<MonitoredItem> items;
        IList<ServiceResult> errors = subscription.CreateMonitoredItems(TimestampsToReturn.Both, new[] { Request(1, node, attributeId, monitoringFilter, 100, 10) }, out items);

        // A null error entry is compared as Good, so success and failure cases share one form.
        Assert.Equal(expected, errors[0] == null ? StatusCodes.Good : errors[0].StatusCode.Code);
        // An item is expected back exactly when creation succeeded.
        Assert.Equal(expected == StatusCodes.Good, items[0] != null);
      }
      finally
      {
        subscription.Delete();
      }
    }

    [Fact]
    public void ModifyDisableReenableAndDelete()
    {
      Subscription subscription = m_fixture.Session.CreateSubscription(100);
      try
      {
        // Sampling every 100 ms with a queue of 1 and no filter.
        MonitoredItem item = Create(subscription, 1, Flow, null, 100, 1);
        // Assert.Single shows the first publish brings exactly one value for handle 1, the current
        // one.
        Assert.Single(Publish(subscription, v => v.Count > 0)[1]);

        DataChangeFilter filter = new DataChangeFilter { DeadbandType = (uint)DeadbandType.Absolute, DeadbandValue = 2 };
        // Asks for sampling every 500 ms, a queue of 5000 and an absolute deadband of 2.
        IList<ServiceResult> errors = subscription.ModifyMonitoredItems(TimestampsToReturn.Both, new[] { new MonitoredItemModifyRequest
        {
          MonitoredItemId = item.Id,
          RequestedParameters = new MonitoringParameters { ClientHandle = 1, SamplingInterval = 500, QueueSize = 5000, Filter = new ExtensionObject(filter) }
        } });
        Assert.True(ServiceResult.IsGood(errors[0]));
        Assert.Equal(500, item.SamplingInterval);
        // The queue is capped at 100 again, as it is at creation.
        Assert.Equal(100u, item.QueueSize);
        // Assert.Same checks that the item holds the very filter instance that was passed, not a
        // copy.
        Assert.Same(filter, item.Filter);

        Assert.True(ServiceResult.IsGood(subscription.SetMonitoringMode(MonitoringMode.Disabled, new[] { item.Id })[0]));
        // While the item is disabled, a publish returns nothing for it.
        Assert.Empty(subscription.Publish());

        // Reporting again queues a sample at once, though the value has not changed.
        Assert.True(ServiceResult.IsGood(subscription.SetMonitoringMode(MonitoringMode.Reporting, new[] { item.Id })[0]));
        Assert.Equal(123.1, Assert.Single(subscription.Publish()[1]).Value);

        Assert.True(ServiceResult.IsGood(subscription.DeleteMonitoredItems(new[] { item.Id })[0]));
        // Once deleted, the item's id is unknown, so setting its mode fails with
        // BadMonitoredItemIdInvalid, and the next publish is empty.
        Assert.Equal(StatusCodes.BadMonitoredItemIdInvalid, subscription.SetMonitoringMode(MonitoringMode.Reporting, new[] { item.Id })[0].StatusCode.Code);
        Assert.Empty(subscription.Publish());
      }
      finally
      {
        subscription.Delete();
      }
    }

    /// <summary>
    /// Builds a create request in Reporting mode for a node in the hierarchies namespace. The
    /// filter is wrapped in an ExtensionObject only when one is given.
    /// </summary>
    private MonitoredItemCreateRequest Request(uint clientHandle, string node, uint attributeId, MonitoringFilter filter, double samplingInterval, uint queueSize)
    {
      return new MonitoredItemCreateRequest
      {
        ItemToMonitor = new ReadValueId { NodeId = m_fixture.Id(node), AttributeId = attributeId },
        MonitoringMode = MonitoringMode.Reporting,
        RequestedParameters = new MonitoringParameters { ClientHandle = clientHandle, SamplingInterval = samplingInterval, QueueSize = queueSize, Filter = filter == null ? null : new ExtensionObject(filter) }
      };
    }

    /// <summary>
    /// Creates one Value item, fails the test with the error text if the server refuses it, and
    /// returns the item.
    /// </summary>
    private MonitoredItem Create(Subscription subscription, uint clientHandle, string node, MonitoringFilter filter, double samplingInterval, uint queueSize)
    {
      IList<MonitoredItem> items;
      IList<ServiceResult> errors = subscription.CreateMonitoredItems(TimestampsToReturn.Both, new[] { Request(clientHandle, node, Attributes.Value, filter, samplingInterval, queueSize) }, out items);
      Assert.True(ServiceResult.IsGood(errors[0]), errors[0]?.ToString());
      return items[0];
    }

    /// <summary>The values published by client handle, polled until done says so or the deadline (ms) passes.</summary>
    private static IDictionary<uint, List<DataValue>> Publish(Subscription subscription, Func<IDictionary<uint, List<DataValue>>, bool> done, int deadline = 10000)
    {
      Dictionary<uint, List<DataValue>> values = new Dictionary<uint, List<DataValue>>();
      Stopwatch watch = Stopwatch.StartNew();
      while (true)
      {
        // Appends each publish's values to the list of their client handle, keeping the order in
        // which they arrived.
        foreach (KeyValuePair<uint, IList<DataValue>> published in subscription.Publish())
        {
          if (!values.ContainsKey(published.Key))
            values[published.Key] = new List<DataValue>();
          values[published.Key].AddRange(published.Value);
        }
        // When the deadline passes, the values gathered so far are returned, and the caller's
        // assertions then fail on what did arrive.
        if (done(values) || watch.ElapsedMilliseconds >= deadline)
          return values;
        // Waits 50 ms between polls.
        Thread.Sleep(50);
      }
    }
  }
}
