// Stand-in for the data-model platform (Belnelia.*): a workspace file and a historian; not the vendor's code.
// The historian (tags with samples, read from the workspace file whenever it changes) and the data
// definition collections that read live values and history from it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Belnelia.Enterprise;
using Belnelia.BPC.Class;
using Belnelia.BPC.DataDefinition;

namespace Belnelia.MmdmStandIn
{
  /// <summary>Tags with units, base, range and samples, as the workspace file's Historian element holds them.</summary>
  internal sealed class Historian
  {
    private sealed class Tag
    {
      internal string Units;
      internal double Base;
      internal double Range;
      internal List<(DateTime Time, QualityType Quality, string Text)> Samples;
    }

    private readonly WatchedFile m_file;
    private XDocument m_seen;
    private Dictionary<string, Tag> m_tags = new Dictionary<string, Tag>(StringComparer.Ordinal);

    internal Historian(WatchedFile file)
    {
      m_file = file;
    }

    private Dictionary<string, Tag> Tags()
    {
      lock (this)
      {
        XDocument document = m_file.Current;
        if (document != m_seen)
        {
          m_tags = Parse(document);
          m_seen = document;
        }
        return m_tags;
      }
    }

    private static Dictionary<string, Tag> Parse(XDocument document)
    {
      Dictionary<string, Tag> tags = new Dictionary<string, Tag>(StringComparer.Ordinal);
      foreach (XElement t in document.Root.Elements("Historian").Elements("Tag"))
      {
        string name = (string)t.Attribute("name");
        if (string.IsNullOrEmpty(name))
          continue;
        var samples = new List<(DateTime, QualityType, string)>();
        foreach (XElement s in t.Elements("Sample"))
        {
          // A sample without a readable time or quality is left out.
          if (WorkspaceReader.TryTime((string)s.Attribute("time"), out DateTime time)
              && Enum.TryParse((string)s.Attribute("quality") ?? "Good", true, out QualityType quality)
              && Enum.IsDefined(typeof(QualityType), quality))
            samples.Add((time, quality, s.Value.Trim()));
        }
        tags[name] = new Tag
        {
          Units = (string)t.Attribute("units") ?? "",
          Base = WorkspaceReader.Double((string)t.Attribute("base")),
          Range = WorkspaceReader.Double((string)t.Attribute("range")),
          Samples = samples.OrderBy(s => s.Item1).ToList(),
        };
      }
      return tags;
    }

    /// <summary>The tag a definition reads: the query's map, else the definition's Map setting.</summary>
    internal static string TagName(DynDef dynamic, HistoryQuery query)
    {
      return !string.IsNullOrEmpty(query?.Map) ? query.Map : dynamic?.AttributeValue("Map");
    }

    /// <summary>
    /// Without a query: the newest sample not later than now. With one: the samples from start to
    /// end in reading order (at most the query's count), preceded by the nearest one before start
    /// and followed by the nearest one after end when asked. An error entry when there is nothing to give.
    /// </summary>
    internal IDataValue Read(DataDef definition)
    {
      string tagName = TagName(definition.Dynamic, definition.Query);
      if (string.IsNullOrEmpty(tagName))
        return DataVal.Failure("Failed to read value: the dynamic definition names no historian tag (Map).");
      if (!Tags().TryGetValue(tagName, out Tag tag))
        return DataVal.Failure($"Failed to read value: the historian has no tag '{tagName}'.");

      var samples = tag.Samples;
      var picked = new List<(DateTime Time, QualityType Quality, string Text)>();
      HistoryQuery query = definition.Query;
      if (query == null)
      {
        DateTime now = DateTime.UtcNow;
        int last = samples.FindLastIndex(s => s.Time <= now);
        if (last < 0)
          return DataVal.Failure($"No sample of tag '{tagName}' at or before {now:yyyy-MM-dd HH:mm:ss}Z.");
        picked.Add(samples[last]);
      }
      else
      {
        // Read forward from start, or backward (newest first) when the start is open (MinValue) or
        // later than the end, as the program's history readers page; an open end reads on to the
        // last sample. The count limits the samples in the range; the one after the end follows
        // only when the range was read to its end.
        bool backward = query.Start == DateTime.MinValue || (query.End != DateTime.MinValue && query.End < query.Start);
        DateTime from = query.Start == DateTime.MinValue ? query.End : query.Start;
        DateTime to = query.Start == DateTime.MinValue ? DateTime.MinValue : query.End == DateTime.MinValue ? DateTime.MaxValue : query.End;
        Func<DateTime, bool> beforeFrom = t => backward ? t > from : t < from;
        Func<DateTime, bool> pastTo = t => backward ? t < to : t > to;
        var ordered = backward ? Enumerable.Reverse(samples).ToList() : samples;
        int before = ordered.FindLastIndex(s => beforeFrom(s.Time));
        if (query.IncludeBefore && before >= 0)
          picked.Add(ordered[before]);
        var inRange = ordered.Where(s => !beforeFrom(s.Time) && !pastTo(s.Time)).ToList();
        bool cut = query.Count > 0 && inRange.Count > query.Count;
        picked.AddRange(cut ? inRange.Take(query.Count) : inRange);
        int after = ordered.FindIndex(s => pastTo(s.Time));
        if (query.IncludeAfter && !cut && after >= 0)
          picked.Add(ordered[after]);
      }

      ISample[] result = picked.Select(s => (ISample)new Sample(s.Time, s.Quality, Convert(definition.Dynamic, s.Text), s.Time,
        tag.Units, tag.Base, tag.Range)).ToArray();
      return new DataVal(result, new IErrorLogEntry[0]);
    }

    /// <summary>The sample's text as the definition's type; empty or unreadable text gives no value.</summary>
    private static object Convert(DynDef dynamic, string text)
    {
      if (string.IsNullOrEmpty(text))
        return null;
      try
      {
        return dynamic != null ? dynamic.Convert(text) : text;
      }
      catch (FormatException)
      {
        return null;
      }
      catch (OverflowException)
      {
        return null;
      }
    }
  }

  internal sealed class ErrorEntry : IErrorLogEntry
  {
    internal ErrorEntry(string message) { ErrorMessage = message; }
    public string ErrorMessage { get; }
  }

  internal sealed class DataVal : IDataValue
  {
    internal DataVal(ISample[] samples, IErrorLogEntry[] errors)
    {
      Samples = samples;
      ErrorLog = errors;
    }

    internal static DataVal Failure(string message) => new DataVal(new ISample[0], new IErrorLogEntry[] { new ErrorEntry(message) });

    public bool IsValid => ErrorLog.Length == 0;
    public ISample[] Samples { get; }
    public IErrorLogEntry[] ErrorLog { get; }
  }

  internal sealed class DataValues : IDataValueCollection
  {
    private readonly List<IDataValue> m_values;
    internal DataValues(List<IDataValue> values) { m_values = values; }
    public int Count => m_values.Count;
    public IEnumerator<IDataValue> GetEnumerator() => m_values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => m_values.GetEnumerator();
  }

  internal sealed class HistoryQuery : IDataValueQuery
  {
    internal string Map;
    internal DateTime Start;
    internal DateTime End;
    internal int Count;
    internal bool IncludeAfter;
    internal bool IncludeBefore;
  }

  internal sealed class QueryFactory : IDataValueQueryFactory
  {
    public IDataValueQuery CreateProcessDataHistoryQuery(string map, string attribute, DateTime startTime, DateTime endTime,
      int option1, int maxValues, int option2, int option3, int option4, int option5, int option6, int option7,
      bool flag1, bool flag2, bool includeAfterEnd, bool includeBeforeStart)
    {
      return new HistoryQuery
      {
        Map = map, Start = startTime, End = endTime, Count = maxValues,
        IncludeAfter = includeAfterEnd, IncludeBefore = includeBeforeStart,
      };
    }
  }

  /// <summary>One data definition: a dynamic definition, with a history query or (without) a live read.</summary>
  internal sealed class DataDef
  {
    internal DataDef(DynDef dynamic, HistoryQuery query)
    {
      Dynamic = dynamic;
      Query = query;
    }

    internal DynDef Dynamic { get; }
    internal HistoryQuery Query { get; }
  }

  internal sealed class DataDefBuilder : IDataDefinitionBuilder
  {
    private DynDef m_dynamic;
    private HistoryQuery m_query;

    public object ExternalKey { set { } }
    public IIdentifier RepositoryItemIdentifier { set { } }
    public Type ComponentType { set { } }
    public IDataValueQuery DataValueQuery { set { m_query = value as HistoryQuery; } }

    public void Clear()
    {
      m_dynamic = null;
      m_query = null;
    }

    public void SetupBuilder(IDynamicDefinition dynamicDefinition)
    {
      m_dynamic = dynamicDefinition as DynDef;
    }

    /// <summary>True when there is a dynamic definition that names a tag.</summary>
    public bool Resolve() => m_dynamic != null && !string.IsNullOrEmpty(Historian.TagName(m_dynamic, m_query));

    public object Create()
    {
      if (!Resolve())
        throw new InvalidOperationException("The data definition names no historian tag.");
      return new DataDef(m_dynamic, m_query);
    }
  }

  internal sealed class DataDefCollection : IDataDefinitionCollection
  {
    private static int s_lastId;
    private readonly Historian m_historian;
    private readonly List<DataDef> m_definitions = new List<DataDef>();
    private bool m_updating = true;

    internal DataDefCollection(Historian historian, string name, string description)
    {
      m_historian = historian;
      Name = name;
      ID = Interlocked.Increment(ref s_lastId);
    }

    internal string Name { get; }
    public int ID { get; }
    public int Count { get { lock (m_definitions) return m_definitions.Count; } }

    public void StopUpdate() { m_updating = false; }
    public void ClearDataCache() { }
    public void Clear() { lock (m_definitions) m_definitions.Clear(); }
    public IDataDefinitionBuilder CreateBuilder() => new DataDefBuilder();
    public IDataValueQueryFactory CreateDataValueQueryFactory() => new QueryFactory();

    public void Add(object dataDefinition)
    {
      if (!(dataDefinition is DataDef definition))
        throw new ArgumentException("Not a data definition of this workspace.", nameof(dataDefinition));
      lock (m_definitions)
        m_definitions.Add(definition);
    }

    /// <summary>Reads every definition from the historian now: one data value each.</summary>
    public IDataValueCollection Request()
    {
      List<DataDef> definitions;
      lock (m_definitions)
        definitions = m_definitions.ToList();
      return new DataValues(definitions.Select(d => m_historian.Read(d)).ToList());
    }

    /// <summary>A repository's request for fresh data: only while updates have not been stopped.</summary>
    internal void Refresh()
    {
      if (m_updating)
        Request();
    }
  }

  internal sealed class DataDefAdmin : IDataDefinitionAdmin
  {
    private readonly Historian m_historian;

    internal DataDefAdmin(Historian historian) { m_historian = historian; }

    public IDataDefinitionCollection Create(string name, string description) => new DataDefCollection(m_historian, name, description);
  }

  /// <summary>The equipment items, with the data definition collections registered for their dynamic attributes.</summary>
  internal sealed class EquipmentRepo : Repo, IClassedItemRepository
  {
    private readonly List<DataDefCollection> m_collections = new List<DataDefCollection>();

    internal EquipmentRepo(WorkspaceModel model) : base(model, RepoKind.Equipment) { }

    public IDataDefinitionCollection[] DataDefinitionCollections
    {
      get { lock (m_collections) return m_collections.ToArray(); }
    }

    public IDataDefinitionCollection[] FindDataDefinitionCollections(string name)
    {
      lock (m_collections) return m_collections.Where(c => c.Name == name).ToArray();
    }

    public IDataDefinitionCollection FindDataDefinitionCollection(int id)
    {
      lock (m_collections) return m_collections.FirstOrDefault(c => c.ID == id);
    }

    /// <summary>A collection holding one live definition per dynamic attribute of the identified item.</summary>
    public IDataDefinitionCollection CreateDataDefinitionCollection(string name, string description, IIdentifier identifier)
    {
      DataDefCollection collection = new DataDefCollection(Model.Historian, name, description);
      if (Model.Resolve(identifier as Identifier) is EquipmentItem item)
      {
        foreach (AttrVal value in item.ByFullName.Values)
        {
          if (value.Error == null && value.Stored is DynDef dynamic)
            collection.Add(new DataDef(dynamic, null));
        }
      }
      return collection;
    }

    public void AddDataDefinitionCollection(IDataDefinitionCollection collection)
    {
      lock (m_collections)
      {
        if (collection is DataDefCollection c && !m_collections.Contains(c))
          m_collections.Add(c);
      }
    }

    public void RemoveDataDefinitionCollection(IDataDefinitionCollection collection)
    {
      lock (m_collections) m_collections.Remove(collection as DataDefCollection);
    }

    public void RequestDataDefinitionCollectionData(bool wait)
    {
      foreach (DataDefCollection collection in DataDefinitionCollections)
        collection.Refresh();
    }
  }
}
