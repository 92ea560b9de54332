// Stand-in for the data-model platform (Belnelia.*): a workspace file and a historian; not the vendor's code.
// The in-memory workspace: repositories, items, classes, attribute values and hierarchies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Belnelia.Enterprise;
using Belnelia.Enterprise.Repository;
using Belnelia.Enterprise.Workspace;
using Belnelia.BPC.Calculation;
using Belnelia.BPC.Class;
using Belnelia.BPC.DataDefinition;
using Belnelia.BPC.Equipment;
using Belnelia.BPC.Hierarchy;
using Belnelia.BPC.Location;
using Belnelia.BPC.UnitOfMeasure;
using Belnelia.BPC.User;
using Belnelia.BPC.Version;

namespace Belnelia.MmdmStandIn
{
  internal static class WorkspaceFolder
  {
    /// <summary>The folder MMDM_WORKSPACES names, else the application's base folder.</summary>
    internal static string Path
    {
      get
      {
        string folder = Environment.GetEnvironmentVariable("MMDM_WORKSPACES");
        return string.IsNullOrEmpty(folder) ? AppDomain.CurrentDomain.BaseDirectory : folder;
      }
    }
  }

  /// <summary>The workspace file as it is now: re-read whenever its write time or length changes.</summary>
  internal sealed class WatchedFile
  {
    private readonly string m_path;
    private XDocument m_document;
    private DateTime m_writeTime;
    private long m_length;

    /// <summary>Reads the file now (it is looked at before it is read, so no later change is missed).</summary>
    internal WatchedFile(string path)
    {
      m_path = path;
      FileInfo info = new FileInfo(path);
      m_writeTime = info.LastWriteTimeUtc;
      m_length = info.Exists ? info.Length : 0;
      m_document = XDocument.Load(path);
    }

    /// <summary>The latest readable content; a file being rewritten or removed keeps the last one.</summary>
    internal XDocument Current
    {
      get
      {
        lock (this)
        {
          try
          {
            FileInfo info = new FileInfo(m_path);
            if (info.Exists && (info.LastWriteTimeUtc != m_writeTime || info.Length != m_length))
            {
              XDocument document = XDocument.Load(m_path);
              m_document = document;
              m_writeTime = info.LastWriteTimeUtc;
              m_length = info.Length;
            }
          }
          catch (Exception)
          {
            // Half-written or unreadable: try again on the next call.
          }
          return m_document;
        }
      }
    }
  }

  internal enum RepoKind { Equipment, Hierarchy, Class, User, Location, Version }

  /// <summary>Identifier text <c>{Kind:ID}</c>, e.g. <c>{Equipment:1}</c>; equal when kind and ID are.</summary>
  internal sealed class Identifier : IIdentifier
  {
    internal Identifier(RepoKind kind, int id)
    {
      Kind = kind;
      Id = id;
    }

    internal RepoKind Kind { get; }
    internal int Id { get; }

    public override string ToString() => "{" + Kind + ":" + Id.ToString(CultureInfo.InvariantCulture) + "}";

    public override bool Equals(object obj) => obj is Identifier other && other.Kind == Kind && other.Id == Id;

    public override int GetHashCode() => ((int)Kind << 24) ^ Id;

    internal static Identifier Parse(string text)
    {
      text = text?.Trim();
      if (string.IsNullOrEmpty(text) || text[0] != '{' || text[text.Length - 1] != '}')
        return null;
      int colon = text.IndexOf(':');
      if (colon < 0)
        return null;
      string kind = text.Substring(1, colon - 1);
      if (!Enum.GetNames(typeof(RepoKind)).Contains(kind)
          || !int.TryParse(text.Substring(colon + 1, text.Length - colon - 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
        return null;
      return new Identifier((RepoKind)Enum.Parse(typeof(RepoKind), kind), id);
    }
  }

  /// <summary>A user or a location: a named item and nothing more.</summary>
  internal sealed class NamedItem : IRepositoryItem
  {
    private readonly RepoKind m_kind;

    internal NamedItem(RepoKind kind, int id, string name, Type itemType)
    {
      m_kind = kind;
      ID = id;
      Name = name;
      RepositoryItemType = itemType;
    }

    public int ID { get; }
    public string Name { get; }
    public Type RepositoryItemType { get; }
    public IIdentifier CreateIdentifier() => new Identifier(m_kind, ID);
  }

  internal sealed class Unit : IUnitOfMeasureDefinition
  {
    internal Unit(int id, string name)
    {
      ID = id;
      Name = name;
    }

    internal int ID { get; }
    public string Name { get; }
  }

  internal sealed class Category : IReflectedPropertyCategory
  {
    internal Category(string propertyName, string categoryName)
    {
      PropertyName = propertyName;
      CategoryName = categoryName;
    }

    public string PropertyName { get; }
    public string CategoryName { get; }
  }

  internal sealed class ItemCollectionAt : IRepositoryItemCollectionAt
  {
    private readonly List<IRepositoryItem> m_items;
    internal ItemCollectionAt(List<IRepositoryItem> items) { m_items = items; }
    public IEnumerator GetEnumerator() => m_items.GetEnumerator();
  }

  /// <summary>A repository of one kind of item; finds them by ID.</summary>
  internal class Repo : IRepository, IRepositoryQueryProcessor
  {
    private readonly Dictionary<int, IRepositoryItem> m_byId = new Dictionary<int, IRepositoryItem>();

    internal Repo(WorkspaceModel model, RepoKind kind)
    {
      Model = model;
      Kind = kind;
      Controller = new Controller(this);
    }

    internal static Repo Create(WorkspaceModel model, RepoKind kind)
    {
      switch (kind)
      {
        case RepoKind.Equipment: return new EquipmentRepo(model);
        default: return new Repo(model, kind);
      }
    }

    internal WorkspaceModel Model { get; }
    internal RepoKind Kind { get; }
    internal Controller Controller { get; }
    internal List<IRepositoryItem> Items { get; } = new List<IRepositoryItem>();
    internal virtual int Count => Items.Count;

    internal void Add(int id, IRepositoryItem item)
    {
      if (m_byId.ContainsKey(id))
        throw new FormatException($"Two {Kind} items have the ID {id}.");
      m_byId.Add(id, item);
      Items.Add(item);
    }

    internal IRepositoryItem Get(int id) => m_byId.TryGetValue(id, out IRepositoryItem item) ? item : null;

    internal NamedItem Named(string name) => Items.OfType<NamedItem>().FirstOrDefault(item => item.Name == name);

    public object Find(Type itemType, int id)
    {
      IRepositoryItem item = Get(id);
      return item != null && (itemType == null || itemType.IsInstanceOfType(item)) ? item : null;
    }
  }

  /// <summary>The controller of a repository: grants Read unless the workspace file denies it.</summary>
  internal class Controller : IRepositoryController, IAccessControl
  {
    internal Controller(Repo repo) { Repo = repo; }

    internal Repo Repo { get; }

    public bool AccessCheck(object securedObject, StandardPermissionEnum permission, bool throwOnDenied)
    {
      bool granted = permission != StandardPermissionEnum.Read || !Repo.Model.DeniesRead(Repo.Kind);
      if (!granted && throwOnDenied)
        throw new UnauthorizedAccessException($"{permission} on the {Repo.Kind} repository is denied.");
      return granted;
    }
  }

  /// <summary>An equipment item; its public properties are what the item's Properties folder shows.</summary>
  internal sealed class EquipmentItem : ClassedItem, IClassedItem, ITimespanElement, IAuditedTimespanElement
  {
    internal EquipmentItem(EquipmentRepo repo) : base(repo)
    {
      Repo = repo;
    }

    internal EquipmentRepo Repo { get; }
    internal DateTime ValidFrom { get; set; } = DateTime.MinValue;
    internal DateTime ValidTo { get; set; } = DateTime.MaxValue;
    internal List<ClassVal> Classes { get; } = new List<ClassVal>();
    /// <summary>Every attribute value, nested ones too, by full name.</summary>
    internal Dictionary<string, AttrVal> ByFullName { get; } = new Dictionary<string, AttrVal>(StringComparer.Ordinal);

    public string Name { get; internal set; }
    public int ID { get; internal set; }
    public Guid Guid { get; internal set; }
    public string Description { get; internal set; }
    public Type RepositoryItemType => typeof(IEquipmentDefinition);
    public IReflectedPropertyCategory ItemCategory { get; internal set; }
    public IRepositoryItem Location { get; internal set; }
    public DateTime TimeCreated { get; internal set; }
    public IRepositoryItem UserCreated { get; internal set; }
    public DateTime TimeLastChanged { get; internal set; }
    public IRepositoryItem UserLastChanged { get; internal set; }
    public int Version { get; internal set; }

    public IIdentifier CreateIdentifier() => new Identifier(RepoKind.Equipment, ID);

    /// <summary>This item if it is valid at the date, else null.</summary>
    public IRepositoryItem At(DateTime date) => date >= ValidFrom && date < ValidTo ? this : null;

    /// <summary>By full name: <c>Class.Attribute</c>, nested <c>Class.Attribute.Attribute</c> or <c>Class.Attribute[i].Attribute</c>.</summary>
    public IClassAttributeValue ClassAttributeValueFind(string name)
    {
      return name != null && ByFullName.TryGetValue(name, out AttrVal value) ? value : null;
    }

    public object ClassValueFind(string name) => Classes.FirstOrDefault(value => value.Def.Name == name);

    object IClassedItem.UserIDCreated => (UserCreated as NamedItem)?.ID;
    IEnumerable<IClassValue> IClassedItem.ClassValues => Classes;
    IEnumerable<int> IClassedItem.AppliedClasses => Classes.Select(value => value.Def.ID);
    int ITimespanElement.VersionID => Version;
  }

  internal sealed class ClassDef : IClassDefinition
  {
    public int ID { get; internal set; }
    public string Name { get; internal set; }
    public string Description { get; internal set; }
    internal List<AttrDef> Attributes { get; } = new List<AttrDef>();
    public IEnumerable<IClassAttributeDefinition> ClassAttributeDefinitions => Attributes;
    public IEnumerable<IClassDefinition> ReferencedClasses => Attributes.Where(a => a.Referenced != null).Select(a => a.Referenced).Distinct();
    public Type RepositoryItemType => typeof(IClassDefinition);
    public IIdentifier CreateIdentifier() => new Identifier(RepoKind.Class, ID);
    public IRepositoryItem At(DateTime date) => this;
  }

  internal sealed class AttrDef : IClassAttributeDefinition
  {
    public string Name { get; internal set; }
    public string Description { get; internal set; }
    public bool IsArray { get; internal set; }
    public Type ValueType { get; internal set; }
    /// <summary>The type named in the file (String, Int32, Class, DynamicDouble, Calculation, …).</summary>
    internal string Kind { get; set; }
    public object ClassAttributeMetaData { get; internal set; }
    internal Unit Unit { get; set; }
    public int DefaultUOMID => Unit?.ID ?? 0;
    public IUnitOfMeasureDefinition DefaultUOM => Unit;
    internal ClassDef Referenced { get; set; }
    public int ReferencedClassID => Referenced?.ID ?? 0;
    public IClassDefinition ReferencedClass => Referenced;
  }

  internal sealed class ClassVal : IClassValue
  {
    internal ClassVal(ClassDef def) { Def = def; }
    internal ClassDef Def { get; }
    internal List<AttrVal> Values { get; } = new List<AttrVal>();
    public IClassDefinition ClassDefinition => Def;
    public IEnumerable<IClassAttributeValue> ClassAttributeValues => Values;
  }

  internal sealed class AttrVal : IClassAttributeValue
  {
    internal AttrDef Def { get; set; }
    internal EquipmentItem Item { get; set; }
    internal object Stored { get; set; }
    /// <summary>Why the file's value could not be read; Value then throws it.</summary>
    internal Exception Error { get; set; }
    internal Unit Unit { get; set; }

    public IClassAttributeDefinition ClassAttributeDefinition => Def;
    public string FullName { get; internal set; }
    public int UnitOfMeasureID => Unit?.ID ?? 0;
    public IUnitOfMeasureDefinition UnitOfMeasure => Unit;
    public object UniqueKey => Item.CreateIdentifier() + "@" + FullName;

    public object Value
    {
      get
      {
        if (Error != null)
          throw new InvalidOperationException(Error.Message, Error);
        return Stored;
      }
    }

    /// <summary>Dynamic: the tag's data value now; status indicator: its status; otherwise the value.</summary>
    public object LiveValue
    {
      get
      {
        object value = Value;
        if (value is DynDef dynamic)
          return Item.Repo.Model.Historian.Read(new DataDef(dynamic, null));
        if (value is StatusEvaluator status)
          return status.Current;
        return value;
      }
    }
  }

  internal sealed class StatusEvaluator : IStatusIndicatorEvaluator
  {
    internal StatusEvaluator(IStatusIndicatorValue current) { Current = current; }
    internal IStatusIndicatorValue Current { get; }
  }

  internal sealed class StatusValue : IStatusIndicatorValue
  {
    internal StatusValue(string name, object rawValue)
    {
      Name = name;
      RawValue = rawValue;
    }

    public string Name { get; }
    public object RawValue { get; }
  }

  internal sealed class CalcDef : ICalculationDefinition
  {
    internal CalcDef(TypeCode returnDataType) { ReturnDataType = returnDataType; }
    public TypeCode ReturnDataType { get; }
  }

  /// <summary>A dynamic definition: named settings (Map = the historian tag, Attribute, …).</summary>
  internal abstract class DynDef : IDynamicDefinition
  {
    internal Dictionary<string, string> Settings { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public string AttributeValue(string name) => name != null && Settings.TryGetValue(name, out string value) ? value : null;

    /// <summary>A sample's text as this definition's value type.</summary>
    internal abstract object Convert(string text);

    internal static DynDef Create(string kind)
    {
      switch (kind)
      {
        case "DynamicDouble": return new DynDouble();
        case "DynamicInteger": return new DynInteger();
        default: return new DynString();
      }
    }
  }

  internal sealed class DynDouble : DynDef, IDynamicDefinitionDouble
  {
    internal override object Convert(string text) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
  }

  internal sealed class DynInteger : DynDef, IDynamicDefinitionInteger
  {
    internal override object Convert(string text) => (int)Math.Round(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture));
  }

  internal sealed class DynString : DynDef, IDynamicDefinitionString
  {
    internal override object Convert(string text) => text;
  }

  internal sealed class HierarchyDef : IHierarchyDefinition
  {
    internal int ID { get; set; }
    public string Name { get; internal set; }
    internal List<HierNode> Nodes { get; } = new List<HierNode>();
    public IHierarchyNodeDefinition RootNode => Nodes.FirstOrDefault();
    public IEnumerable<IHierarchyNodeDefinition> AllNodes => Nodes;
    public Type RepositoryItemType => typeof(IHierarchyDefinition);
    public IIdentifier CreateIdentifier() => new Identifier(RepoKind.Hierarchy, ID);

    public object GetNode(string path)
    {
      path = path?.Trim('/');
      return Nodes.FirstOrDefault(node => node.Path == path);
    }
  }

  internal sealed class HierNode : IHierarchyNodeDefinition
  {
    public string Name { get; internal set; }
    public string Path { get; internal set; }
    internal HierarchyDef Owner { get; set; }
    internal HierNode Parent { get; set; }
    internal List<HierNode> Children { get; } = new List<HierNode>();
    public IHierarchyDefinition Hierarchy => Owner;
    public IHierarchyNodeDefinition ParentNode => Parent;
    public IEnumerable<IHierarchyNodeDefinition> ChildNodes => Children;
    public IIdentifier ContentIdentifier { get; internal set; }
  }

  /// <summary>An open workspace: its repositories, units, historian and file.</summary>
  internal sealed class WorkspaceModel
  {
    private static readonly Dictionary<Type, RepoKind> s_kinds = new Dictionary<Type, RepoKind>
    {
      { typeof(IEquipmentDefinition), RepoKind.Equipment }, { typeof(IEquipmentRepository), RepoKind.Equipment },
      { typeof(IHierarchyDefinition), RepoKind.Hierarchy }, { typeof(IHierarchyRepository), RepoKind.Hierarchy },
      { typeof(IHierarchyCollection), RepoKind.Hierarchy }, { typeof(IHierarchyController), RepoKind.Hierarchy },
      { typeof(IClassDefinition), RepoKind.Class }, { typeof(IClassRepository), RepoKind.Class },
      { typeof(IUserRepository), RepoKind.User },
      { typeof(ILocationRepository), RepoKind.Location },
      { typeof(IVersionRepository), RepoKind.Version },
    };

    internal WorkspaceModel(WatchedFile file)
    {
      File = file;
      Historian = new Historian(File);
      Admin = new DataDefAdmin(Historian);
      foreach (RepoKind kind in Enum.GetValues(typeof(RepoKind)))
        Repos[kind] = Repo.Create(this, kind);
    }

    internal WatchedFile File { get; }
    internal Historian Historian { get; }
    internal DataDefAdmin Admin { get; }
    internal Dictionary<RepoKind, Repo> Repos { get; } = new Dictionary<RepoKind, Repo>();
    internal Dictionary<string, Unit> Units { get; } = new Dictionary<string, Unit>(StringComparer.Ordinal);

    internal Repo RepositoryFor(Type type) => type != null && s_kinds.TryGetValue(type, out RepoKind kind) ? Repos[kind] : null;

    internal object Resolve(Identifier identifier) => identifier == null ? null : Repos[identifier.Kind].Get(identifier.Id);

    internal ClassDef ClassNamed(string name) => Repos[RepoKind.Class].Items.Cast<ClassDef>().FirstOrDefault(c => c.Name == name);

    /// <summary>The user or location of that name; one not listed yet is added.</summary>
    internal NamedItem Named(RepoKind kind, string name, int id = 0)
    {
      if (string.IsNullOrEmpty(name))
        return null;
      Repo repo = Repos[kind];
      NamedItem item = repo.Named(name);
      if (item == null)
      {
        if (id <= 0)
          id = repo.Items.OfType<NamedItem>().Select(i => i.ID).DefaultIfEmpty(0).Max() + 1;
        item = new NamedItem(kind, id, name, kind == RepoKind.User ? typeof(IUserRepository) : typeof(ILocationRepository));
        repo.Add(id, item);
      }
      return item;
    }

    /// <summary>Whether the file, as it is now, denies Read on that repository.</summary>
    internal bool DeniesRead(RepoKind kind)
    {
      XElement root = File.Current.Root;
      return root.Elements("Access").Elements("DenyRead")
        .Any(e => string.Equals((string)e.Attribute("repository"), kind.ToString(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The version as the file states it now.</summary>
    internal WorkspaceVersionInformation ReadVersion()
    {
      XElement version = File.Current.Root.Element("Version");
      return new WorkspaceVersionInformation(Number(version, "major"), Number(version, "minor"), (string)version?.Attribute("name") ?? "");
    }

    private static int Number(XElement element, string name)
    {
      return int.TryParse((string)element?.Attribute(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;
    }
  }
}
