// Example client. There is no OPC UA network stack here (the SDK is a stand-in), so this program does
// the client's and the network's part in one process: it starts the server as the server's Program
// does (same App.config and UA configuration file), activates a session with --user/--password, runs
// one command, prints what came back and stops the server.
//
//   Client.exe --user <name> --password <password> <command>
//     browse <nodeId> [--max N]
//     read <nodeId> [--attribute <name or id>]
//     history <nodeId> <start> <end> [--max N] [--bounds]
//     history <nodeId> <start> <end> --aggregate Average|Interpolative --interval <ms>
//     history <nodeId> --at <time>[,<time>...]
//     subscribe <nodeId> <seconds> [--interval <ms>] [--deadband abs|pct <value>]
//
// A NodeId is written in the OPC UA text form (ns=2;s=..., i=85; "Objects" stands for i=85), times in
// ISO 8601 (UTC). Environment: MMDM_WORKSPACES (folder of Default_File.xml), LOGON_ACCOUNTS.
// Exit code: 0 done, 1 a bad status (its name is printed), 2 wrong command line.
using Belnelia.BPC.OpcUa.Server;
using log4net;
using Opc.Ua;
using Opc.Ua.Server;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Belnelia.BPC.OpcUa.Client
{
  /// <summary>
  /// Main returns each command's result as the exit code, and nothing outlives the command: one
  /// server, one session, then both are shut down.
  /// </summary>
  static class Program
  {
    /// <summary>
    /// Arguments are split into named options and positional words. words[0] picks the command and
    /// words[1] is the node, and the remaining words are left to the command handlers. The session
    /// is closed in the inner finally before the server is stopped in the outer one. A
    /// ServiceResultException thrown anywhere becomes exit code 1 and a FormatException becomes
    /// exit code 2.
    /// </summary>
    static int Main(string[] args)
    {
      // Options ("--name value", "--bounds", "--deadband abs|pct value") and positional arguments.
      Dictionary<string, string> options = new Dictionary<string, string>();
      List<string> words = new List<string>();
      for (int i = 0; i < args.Length; i++)
      {
        // Any argument without the leading dashes is positional. So "read ns=2;s=A --attribute 13"
        // gives the words read and ns=2;s=A, and the option attribute=13.
        if (!args[i].StartsWith("--")) { words.Add(args[i]); continue; }
        string name = args[i].Substring(2);
        // --bounds takes no value. The stored "true" is never read back: History only tests
        // whether the key is present.
        if (name == "bounds") options[name] = "true";
        else if (name == "deadband" && i + 2 < args.Length) { options[name] = args[i + 1]; options["deadbandValue"] = args[i + 2]; i += 2; }
        else if (i + 1 < args.Length) options[name] = args[++i];
        else return Usage();
      }
      // A command and a node id are both required, and so is --user. --password may be left out
      // and then defaults to an empty string.
      if (words.Count < 2 || !options.ContainsKey("user"))
        return Usage();

      // Start the server as the server's Program does.
      GlobalContext.Properties["AppName"] = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
      // The configuration file is the entry assembly's path plus ".config". ConfigureAndWatch also
      // reloads it if the file changes while the program runs.
      log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(Assembly.GetEntryAssembly().Location + ".config"));
      MmdmApplicationInstance application = new MmdmApplicationInstance();
      application.ApplicationType = ApplicationType.Server;
      application.ConfigSectionName = "AtOdmOpcUaServer";
      MmdmOpcUaServer server = new MmdmOpcUaServer();
      try
      {
        application.LoadApplicationConfiguration(false);
        application.Start(server);
        // The password defaults to an empty string when --password is not given.
        Session session = server.ActivateSession(new UserNameIdentityToken { UserName = options["user"], DecryptedPassword = Option(options, "password", "") });
        try
        {
          // "Objects" is the only shorthand. Any other text goes to NodeId.Parse, so it must use
          // the ns=..;s=.. or i=.. form.
          NodeId nodeId = words[1] == "Objects" ? ObjectIds.ObjectsFolder : NodeId.Parse(words[1]);
          switch (words[0])
          {
            // Without --max the request asks for 0 references per node, which in OPC UA means no
            // limit.
            case "browse": return Browse(session, nodeId, uint.Parse(Option(options, "max", "0")));
            case "read": return Read(session, nodeId, Option(options, "attribute", "Value"));
            case "history": return History(session, nodeId, words, options);
            case "subscribe":
              if (words.Count < 3) return Usage();
              // The duration is parsed with the invariant culture, so "2.5" means two and a half
              // seconds on any machine.
              return Subscribe(session, nodeId, double.Parse(words[2], CultureInfo.InvariantCulture), options);
            default: return Usage();
          }
        }
        finally
        {
          // The session is closed on every exit from the dispatch, including a usage return or an
          // exception, and this happens before the outer finally stops the server.
          session.Close();
        }
      }
      catch (ServiceResultException e)
      {
        // The status name is printed first, so the caller sees the code as well as the text.
        Console.WriteLine("Error: {0} ({1})", e.Result.StatusCode, e.Message);
        return 1;
      }
      catch (FormatException e)
      {
        // This covers malformed numbers and times, and also an unknown attribute or aggregate
        // name, all of which the handlers turn into FormatException.
        Console.WriteLine("Error: {0}", e.Message);
        return 2;
      }
      finally
      {
        // The server is stopped even when the command fails or only prints the usage text.
        server.Stop();
      }
    }

    static int Browse(Session session, NodeId nodeId, uint max)
    {
      IList<ReferenceDescription> references;
      byte[] continuationPoint;
      // Only forward references of the hierarchical kind are followed, and includeSubtypes is
      // true, so subtypes such as Organizes, HasComponent and HasProperty are included.
      ServiceResult result = session.Browse(nodeId, BrowseDirection.Forward, ReferenceTypeIds.HierarchicalReferences, true, max, out references, out continuationPoint);
      Console.WriteLine("{0,-20} {1,-8} {2,-30} {3,-24} {4}", "Reference", "Class", "BrowseName", "TypeDefinition", "NodeId");
      while (true)
      {
        // This check covers both the first Browse and every BrowseNext that follows, because
        // result is reassigned at the bottom of the loop.
        if (ServiceResult.IsBad(result))
          return Fail(result.StatusCode);
        foreach (ReferenceDescription r in references)
          Console.WriteLine("{0,-20} {1,-8} {2,-30} {3,-24} {4}", Name(r.ReferenceTypeId), r.NodeClass, r.BrowseName, Name(r.TypeDefinition), r.NodeId);
        // A null continuation point means the server has nothing more to return.
        if (continuationPoint == null)
          return 0;
        Console.WriteLine("-- BrowseNext");
        // Passing false for release asks the server for the next batch rather than discarding the
        // continuation point. The new continuation point then drives the next pass through the
        // loop.
        result = session.BrowseNext(continuationPoint, false, out references, out continuationPoint);
      }
    }

    static int Read(Session session, NodeId nodeId, string attribute)
    {
      uint attributeId;
      // A number is taken as a raw attribute id. Otherwise the text must match, case included, the
      // name of a constant in Attributes: "Value" gives 13 and "DisplayName" gives 4.
      if (!uint.TryParse(attribute, out attributeId))
      {
        FieldInfo field = typeof(Attributes).GetField(attribute);
        if (field == null) throw new FormatException("Unknown attribute '" + attribute + "'.");
        // GetRawConstantValue reads the value of the const field.
        attributeId = (uint)field.GetRawConstantValue();
      }

      // Only one node is read, so the only result is at index 0.
      DataValue value = session.Read(new[] { new ReadValueId { NodeId = nodeId, AttributeId = attributeId } })[0];
      Console.WriteLine("Value:           {0}", Format(value.Value));
      Console.WriteLine("StatusCode:      {0}", value.StatusCode);
      Console.WriteLine("SourceTimestamp: {0}", Format(value.SourceTimestamp));
      Console.WriteLine("ServerTimestamp: {0}", Format(value.ServerTimestamp));
      // The read itself succeeded, but a bad status on the value still produces exit code 1.
      return StatusCode.IsBad(value.StatusCode) ? 1 : 0;
    }

    static int History(Session session, NodeId nodeId, List<string> words, Dictionary<string, string> options)
    {
      HistoryReadDetails details;
      // --at is tested first, so it wins over start and end words; those words are needed only for
      // the raw and processed forms.
      if (options.ContainsKey("at"))
      {
        // Each comma-separated time is parsed as UTC, and each one becomes a requested timestamp.
        details = new ReadAtTimeDetails { ReqTimes = options["at"].Split(',').Select(Time).ToList() };
      }
      else if (words.Count < 4)
      {
        return Usage();
      }
      else if (options.ContainsKey("aggregate"))
      {
        // The aggregate name is prefixed with "AggregateFunction_" and looked up as a field of
        // ObjectIds, case-sensitively. So Average resolves, and so does any other aggregate that
        // has such a field.
        FieldInfo field = typeof(ObjectIds).GetField("AggregateFunction_" + options["aggregate"]);
        if (field == null) throw new FormatException("Unknown aggregate '" + options["aggregate"] + "'.");
        ReadProcessedDetails processed = new ReadProcessedDetails { StartTime = Time(words[2]), EndTime = Time(words[3]) };
        // If --interval is left out the interval is 0, which in OPC UA asks for a single interval
        // covering the whole range from start to end.
        processed.ProcessingInterval = double.Parse(Option(options, "interval", "0"), CultureInfo.InvariantCulture);
        processed.AggregateType.Add((NodeId)field.GetValue(null));
        details = processed;
      }
      else
      {
        // A NumValuesPerNode of 0 means no limit. ReturnBounds is set only when --bounds was
        // given.
        details = new ReadRawModifiedDetails
        {
          StartTime = Time(words[2]),
          EndTime = Time(words[3]),
          NumValuesPerNode = uint.Parse(Option(options, "max", "0")),
          ReturnBounds = options.ContainsKey("bounds")
        };
      }

      // This one object is reused on every pass. Setting its ContinuationPoint below makes the
      // next HistoryRead resume where the last one stopped, while the details stay the same.
      HistoryReadValueId nodeToRead = new HistoryReadValueId { NodeId = nodeId };
      Console.WriteLine("{0,-24} {1,-12} {2}", "SourceTimestamp", "Value", "StatusCode");
      while (true)
      {
        HistoryReadResult result = session.HistoryRead(details, TimestampsToReturn.Both, false, new[] { nodeToRead })[0];
        if (StatusCode.IsBad(result.StatusCode))
          return Fail(result.StatusCode);
        // A result that does not decode as HistoryData prints no rows, but its status line is
        // still printed below.
        HistoryData data = ExtensionObject.ToEncodeable(result.HistoryData) as HistoryData;
        if (data != null)
          foreach (DataValue value in data.DataValues)
            Console.WriteLine("{0,-24} {1,-12} {2}", Format(value.SourceTimestamp), Format(value.Value), value.StatusCode);
        // A continuation point that is null or empty both mean the read is complete.
        bool more = result.ContinuationPoint != null && result.ContinuationPoint.Length > 0;
        Console.WriteLine("-- {0}{1}", result.StatusCode, more ? ", continuation point" : "");
        if (!more)
          return 0;
        nodeToRead.ContinuationPoint = result.ContinuationPoint;
      }
    }

    static int Subscribe(Session session, NodeId nodeId, double seconds, Dictionary<string, string> options)
    {
      // The interval, 1000 ms unless given, serves three purposes: it is the sampling interval,
      // the subscription's publishing interval, and the pause between polls.
      double interval = double.Parse(Option(options, "interval", "1000"), CultureInfo.InvariantCulture);
      // Client handle 1 is what the output shows as "handle 1". Up to 10 values per item are
      // queued between publishes.
      MonitoringParameters parameters = new MonitoringParameters { ClientHandle = 1, SamplingInterval = interval, QueueSize = 10 };
      if (options.ContainsKey("deadband"))
      {
        // Only "pct" selects Percent, and any other word selects Absolute. For example, with abs
        // 0.5 a change from 10.0 to 10.3 is not reported, but a change to 10.6 is.
        parameters.Filter = new ExtensionObject(new DataChangeFilter
        {
          DeadbandType = (uint)(options["deadband"] == "pct" ? DeadbandType.Percent : DeadbandType.Absolute),
          DeadbandValue = double.Parse(options["deadbandValue"], CultureInfo.InvariantCulture)
        });
      }

      Subscription subscription = session.CreateSubscription(interval);
      IList<MonitoredItem> items;
      IList<ServiceResult> errors = subscription.CreateMonitoredItems(TimestampsToReturn.Both, new[] { new MonitoredItemCreateRequest { ItemToMonitor = new ReadValueId { NodeId = nodeId }, RequestedParameters = parameters } }, out items);
      // errors[0] belongs to the single create request. A bad status ends the command before any
      // waiting begins.
      if (ServiceResult.IsBad(errors[0]))
        return Fail(errors[0].StatusCode);

      // The sampling interval printed is the one the created item reports, which can differ from
      // the interval requested.
      Console.WriteLine("Monitoring {0} for {1} s (sampling interval {2} ms).", nodeId, seconds, items[0].SamplingInterval);
      // The loop checks the deadline before each pause, so the last pause can run past it by up to
      // one interval. For example, 5 seconds at 1000 ms gives about five polls.
      DateTime end = DateTime.UtcNow.AddSeconds(seconds);
      while (DateTime.UtcNow < end)
      {
        // The cast drops any fraction of a millisecond, so 250.7 sleeps for 250 ms.
        Thread.Sleep((int)interval);
        // Publish returns the queued values grouped by client handle.
        foreach (KeyValuePair<uint, IList<DataValue>> notification in subscription.Publish())
          foreach (DataValue value in notification.Value)
            Console.WriteLine("{0:HH:mm:ss.fff} handle {1}: {2} [{3}] source {4}", DateTime.Now, notification.Key, Format(value.Value), value.StatusCode, Format(value.SourceTimestamp));
      }
      // The subscription is deleted here; the session itself is closed in Main.
      subscription.Delete();
      return 0;
    }

    static int Fail(StatusCode code)
    {
      Console.WriteLine("Error: {0}", code);
      return 1;
    }

    static int Usage()
    {
      Console.WriteLine("Usage: Client.exe --user <name> --password <password> browse <nodeId> [--max N]");
      Console.WriteLine("       | read <nodeId> [--attribute <name or id>]");
      Console.WriteLine("       | history <nodeId> <start> <end> [--max N] [--bounds]");
      Console.WriteLine("       | history <nodeId> <start> <end> --aggregate Average|Interpolative --interval <ms>");
      Console.WriteLine("       | history <nodeId> --at <time>[,<time>...]");
      Console.WriteLine("       | subscribe <nodeId> <seconds> [--interval <ms>] [--deadband abs|pct <value>]");
      return 2;
    }

    static string Option(Dictionary<string, string> options, string name, string otherwise)
    {
      string value;
      // This returns the given default when the option was not on the command line.
      return options.TryGetValue(name, out value) ? value : otherwise;
    }

    static DateTime Time(string text)
    {
      // Text without a zone is taken as UTC, and text with an offset is converted to UTC. For
      // example, 12:00+02:00 becomes 10:00 with Kind Utc.
      return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
    }

    /// <summary>The name of a standard reference or type id, else the id's text.</summary>
    static string Name(ExpandedNodeId id)
    {
      // The fields of the three id classes are scanned in order, and the first whose NodeId equals
      // id is used. A null id matches nothing, and Convert.ToString then gives an empty string.
      FieldInfo field = new[] { typeof(ReferenceTypeIds), typeof(ObjectTypeIds), typeof(VariableTypeIds) }.SelectMany(t => t.GetFields())
        .FirstOrDefault(f => id != null && (ExpandedNodeId)(NodeId)f.GetValue(null) == id);
      return field != null ? field.Name : Convert.ToString(id);
    }

    static string Format(object value)
    {
      if (value is DateTime)
        return (DateTime)value == DateTime.MinValue ? "-" : ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
      if (value is Array && !(value is byte[]))
        return "[" + string.Join(", ", ((Array)value).Cast<object>().Select(Format)) + "]";
      // A null value prints as "(null)". Numbers use the invariant culture, so 1.5 never prints as
      // 1,5.
      return Convert.ToString(value ?? "(null)", CultureInfo.InvariantCulture);
    }
  }
}
