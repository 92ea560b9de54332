// Stand-in for the data-model platform (Belnelia.*): a workspace file and a historian; not the vendor's code.
// Reads the stand-in's own workspace file format (see Default_File.xml):
//   <Workspace>
//     <Version major= minor= name=/>
//     <Units><Unit name= [id=]/></Units>             <Users><User name= [id=]/></Users>
//     <Access><DenyRead repository="Equipment|Hierarchy|Class|User|Location|Version"/></Access>
//     <Classes><Class name= [id=] [description=]>
//       <Attribute name= type= [array="true"] [unit=] [class=] [returns=] [description=]/></Class></Classes>
//     <Items><Equipment id= name= [guid=] [description=] [category="[Property:]Category"] [location=]
//              [created=] [createdBy=] [changed=] [changedBy=] [version=] [validFrom=] [validTo=]>
//       <ClassValue class=><Value name= [unit=]>text | <Element>…</Element>… | <ClassValue …>… |
//         dynamic settings as attributes (Map=…) | status= raw=</Value></ClassValue></Equipment></Items>
//     <Hierarchies><Hierarchy name= [id=]><Node name= [content="{Kind:ID}"]>…</Node></Hierarchy></Hierarchies>
//     <Historian><Tag name= [units=] [base=] [range=]><Sample time= [quality=]>value</Sample></Tag></Historian>
//   </Workspace>
// Times are ISO 8601, UTC unless they say otherwise; numbers use '.'.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Belnelia.Enterprise;
using Belnelia.BPC.Calculation;
using Belnelia.BPC.Class;
using Belnelia.BPC.DataDefinition;

namespace Belnelia.MmdmStandIn
{
  internal static class WorkspaceReader
  {
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static readonly Dictionary<string, Type> s_valueTypes = new Dictionary<string, Type>
    {
      { "String", typeof(string) }, { "Int16", typeof(short) }, { "Int32", typeof(int) }, { "Int64", typeof(long) },
      { "Double", typeof(double) }, { "Boolean", typeof(bool) }, { "DateTime", typeof(DateTime) },
      { "Identifier", typeof(IIdentifier) }, { "Uri", typeof(IUriValue) },
      { "StatusIndicator", typeof(IClassAttributeStatusIndicator) }, { "Class", typeof(IClassDefinition) },
      { "DynamicDouble", typeof(IDynamicDefinitionDouble) }, { "DynamicInteger", typeof(IDynamicDefinitionInteger) },
      { "DynamicString", typeof(IDynamicDefinitionString) }, { "Calculation", typeof(ICalculationDefinition) },
    };

    internal static WorkspaceModel Load(string path)
    {
      DateTime fileTime = File.GetLastWriteTimeUtc(path);
      WatchedFile file = new WatchedFile(path);
      XElement root = file.Current.Root;
      if (root.Name.LocalName != "Workspace")
        throw new FormatException("The root element is not <Workspace>.");
      WorkspaceModel model = new WorkspaceModel(file);

      int n = 0;
      foreach (XElement e in root.Elements("Units").Elements("Unit"))
      {
        Unit unit = new Unit(Int(e, "id", ++n), Required(e, "name"));
        model.Units[unit.Name] = unit;
      }
      foreach (XElement e in root.Elements("Users").Elements("User"))
        model.Named(RepoKind.User, Required(e, "name"), Int(e, "id", 0));

      // Classes first by name, then their attributes, which may refer to any class.
      List<XElement> classes = root.Elements("Classes").Elements("Class").ToList();
      n = 0;
      foreach (XElement e in classes)
      {
        ClassDef def = new ClassDef { ID = Int(e, "id", ++n), Name = Required(e, "name"), Description = (string)e.Attribute("description") ?? "" };
        model.Repos[RepoKind.Class].Add(def.ID, def);
      }
      foreach (XElement e in classes)
      {
        ClassDef def = model.ClassNamed(Required(e, "name"));
        foreach (XElement a in e.Elements("Attribute"))
          def.Attributes.Add(ReadAttributeDefinition(model, a));
      }

      n = 0;
      EquipmentRepo equipment = (EquipmentRepo)model.Repos[RepoKind.Equipment];
      foreach (XElement e in root.Elements("Items").Elements("Equipment"))
      {
        EquipmentItem item = new EquipmentItem(equipment)
        {
          ID = Int(e, "id", ++n),
          Name = Required(e, "name"),
          Description = (string)e.Attribute("description") ?? "",
          Location = model.Named(RepoKind.Location, (string)e.Attribute("location")),
          TimeCreated = Time(e, "created") ?? fileTime,
          UserCreated = model.Named(RepoKind.User, (string)e.Attribute("createdBy")),
          UserLastChanged = model.Named(RepoKind.User, (string)e.Attribute("changedBy")),
          Version = Int(e, "version", 0),
          ValidFrom = Time(e, "validFrom") ?? DateTime.MinValue,
          ValidTo = Time(e, "validTo") ?? DateTime.MaxValue,
        };
        item.Guid = e.Attribute("guid") != null ? Guid.Parse((string)e.Attribute("guid")) : new Guid(item.ID, 0, 0, new byte[8]);
        item.TimeLastChanged = Time(e, "changed") ?? item.TimeCreated;
        string category = (string)e.Attribute("category");
        if (!string.IsNullOrEmpty(category))
        {
          int colon = category.IndexOf(':');
          item.ItemCategory = colon < 0 ? new Category("Category", category) : new Category(category.Substring(0, colon), category.Substring(colon + 1));
        }
        foreach (XElement c in e.Elements("ClassValue"))
          item.Classes.Add(ReadClassValue(model, item, c, null, null));
        equipment.Add(item.ID, item);
      }

      n = 0;
      foreach (XElement e in root.Elements("Hierarchies").Elements("Hierarchy"))
      {
        HierarchyDef hierarchy = new HierarchyDef { ID = Int(e, "id", ++n), Name = Required(e, "name") };
        XElement top = e.Element("Node");
        if (top != null)
          ReadNode(hierarchy, null, top);
        model.Repos[RepoKind.Hierarchy].Add(hierarchy.ID, hierarchy);
      }
      return model;
    }

    private static AttrDef ReadAttributeDefinition(WorkspaceModel model, XElement a)
    {
      string kind = (string)a.Attribute("type") ?? "String";
      AttrDef def = new AttrDef
      {
        Name = Required(a, "name"),
        Description = (string)a.Attribute("description") ?? "",
        IsArray = (string)a.Attribute("array") == "true",
        Kind = kind,
        Unit = UnitNamed(model, (string)a.Attribute("unit")),
      };
      if (!s_valueTypes.TryGetValue(kind, out Type valueType))
        throw new FormatException($"Attribute '{def.Name}' has the unknown type '{kind}'.");
      def.ValueType = valueType;
      if (kind == "Class")
      {
        string name = Required(a, "class");
        def.Referenced = model.ClassNamed(name) ?? throw new FormatException($"Attribute '{def.Name}' refers to the unknown class '{name}'.");
      }
      else if (kind == "Calculation")
      {
        TypeCode returns = (TypeCode)Enum.Parse(typeof(TypeCode), (string)a.Attribute("returns") ?? "Double");
        def.ClassAttributeMetaData = new CalculationMethodMetaData(new CalcDef(returns));
      }
      return def;
    }

    /// <summary>
    /// A class value of an item; <paramref name="path"/> is the full name of the attribute holding it
    /// (null at the top, where the class name starts the full names).
    /// </summary>
    private static ClassVal ReadClassValue(WorkspaceModel model, EquipmentItem item, XElement e, ClassDef declared, string path)
    {
      string className = (string)e.Attribute("class");
      ClassDef def = className == null ? declared : model.ClassNamed(className);
      if (def == null)
        throw new FormatException($"Item '{item.Name}' has a class value of the unknown class '{className}'.");
      ClassVal classValue = new ClassVal(def);
      foreach (AttrDef attribute in def.Attributes)
      {
        XElement v = e.Elements("Value").FirstOrDefault(x => (string)x.Attribute("name") == attribute.Name);
        AttrVal value = new AttrVal
        {
          Def = attribute,
          Item = item,
          FullName = (path ?? def.Name) + "." + attribute.Name,
          Unit = v == null ? null : UnitNamed(model, (string)v.Attribute("unit")),
        };
        item.ByFullName[value.FullName] = value;
        if (v != null)
        {
          try
          {
            value.Stored = ReadValue(model, item, attribute, v, value.FullName);
          }
          catch (Exception x) when (x is FormatException || x is OverflowException || x is ArgumentException || x is InvalidCastException)
          {
            value.Error = new FormatException($"{item.Name} {value.FullName}: {x.Message}", x);
          }
        }
        classValue.Values.Add(value);
      }
      return classValue;
    }

    private static object ReadValue(WorkspaceModel model, EquipmentItem item, AttrDef def, XElement v, string fullName)
    {
      switch (def.Kind)
      {
        case "Class":
          IClassValue[] values = v.Elements("ClassValue")
            .Select((c, i) => (IClassValue)ReadClassValue(model, item, c, def.Referenced, def.IsArray ? fullName + "[" + i + "]" : fullName))
            .ToArray();
          return def.IsArray ? values : values.FirstOrDefault();
        case "DynamicDouble":
        case "DynamicInteger":
        case "DynamicString":
          DynDef dynamic = DynDef.Create(def.Kind);
          foreach (XAttribute setting in v.Attributes().Where(x => x.Name != "name" && x.Name != "unit"))
            dynamic.Settings[setting.Name.LocalName] = setting.Value;
          return dynamic;
        case "StatusIndicator":
          string status = (string)v.Attribute("status");
          return new StatusEvaluator(status == null ? null : new StatusValue(status, Raw((string)v.Attribute("raw"))));
        case "Calculation":
          TypeCode returns = ((CalculationMethodMetaData)def.ClassAttributeMetaData).CalculationDefinition.ReturnDataType;
          return v.Value.Trim().Length == 0 ? null : System.Convert.ChangeType(v.Value.Trim(), returns, Inv);
      }
      if (!def.IsArray)
        return Scalar(def, v.Value);
      List<XElement> elements = v.Elements("Element").ToList();
      Type elementType = def.Kind == "Uri" ? typeof(string) : def.ValueType;
      Array array = Array.CreateInstance(elementType, elements.Count);
      for (int i = 0; i < elements.Count; i++)
        array.SetValue(Scalar(def, elements[i].Value), i);
      return array;
    }

    private static object Scalar(AttrDef def, string text)
    {
      string trimmed = text.Trim();
      switch (def.Kind)
      {
        case "String": return text;
        case "Uri": return trimmed;
        case "Int16": return short.Parse(trimmed, NumberStyles.Integer, Inv);
        case "Int32": return int.Parse(trimmed, NumberStyles.Integer, Inv);
        case "Int64": return long.Parse(trimmed, NumberStyles.Integer, Inv);
        case "Double": return double.Parse(trimmed, NumberStyles.Float, Inv);
        case "Boolean": return trimmed == "1" || (trimmed != "0" && bool.Parse(trimmed));
        case "DateTime":
          return TryTime(trimmed, out DateTime time) ? time : throw new FormatException($"'{trimmed}' is not a time.");
        default:
          return Identifier.Parse(trimmed) ?? throw new FormatException($"'{trimmed}' is not an identifier {{Kind:ID}}.");
      }
    }

    private static void ReadNode(HierarchyDef hierarchy, HierNode parent, XElement e)
    {
      HierNode node = new HierNode { Owner = hierarchy, Parent = parent, Name = Required(e, "name") };
      node.Path = parent == null ? node.Name : parent.Path + "/" + node.Name;
      string content = (string)e.Attribute("content");
      if (content != null)
        node.ContentIdentifier = Identifier.Parse(content) ?? throw new FormatException($"Node '{node.Path}' has content '{content}', not an identifier {{Kind:ID}}.");
      hierarchy.Nodes.Add(node);
      parent?.Children.Add(node);
      foreach (XElement child in e.Elements("Node"))
        ReadNode(hierarchy, node, child);
    }

    private static object Raw(string text)
    {
      if (text == null)
        return null;
      if (int.TryParse(text, NumberStyles.Integer, Inv, out int i))
        return i;
      if (double.TryParse(text, NumberStyles.Float, Inv, out double d))
        return d;
      return text;
    }

    private static Unit UnitNamed(WorkspaceModel model, string name)
    {
      if (string.IsNullOrEmpty(name))
        return null;
      return model.Units.TryGetValue(name, out Unit unit) ? unit : throw new FormatException($"Unknown unit of measure '{name}'.");
    }

    private static string Required(XElement e, string name)
    {
      string value = (string)e.Attribute(name);
      return !string.IsNullOrEmpty(value) ? value : throw new FormatException($"<{e.Name}> has no {name}.");
    }

    private static int Int(XElement e, string name, int otherwise)
    {
      string text = (string)e.Attribute(name);
      return text == null ? otherwise : int.Parse(text, NumberStyles.Integer, Inv);
    }

    private static DateTime? Time(XElement e, string name)
    {
      string text = (string)e.Attribute(name);
      if (text == null)
        return null;
      return TryTime(text, out DateTime time) ? time : throw new FormatException($"<{e.Name}> {name}='{text}' is not a time.");
    }

    internal static bool TryTime(string text, out DateTime time)
    {
      return DateTime.TryParse(text, Inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time);
    }

    internal static double Double(string text)
    {
      return double.TryParse(text, NumberStyles.Float, Inv, out double value) ? value : 0;
    }
  }
}
