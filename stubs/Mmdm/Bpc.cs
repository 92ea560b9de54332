// Stand-in for the data-model platform (Belnelia.*): a workspace file and a historian; not the vendor's code.
// Belnelia.BPC.*: classes, hierarchies, data definitions, calculations, units and the repository
// marker types the program asks for.
using System;
using System.Collections.Generic;
using Belnelia.Enterprise;
using Belnelia.Enterprise.Repository;
using Belnelia.BPC.Calculation;
using Belnelia.BPC.DataDefinition;
using Belnelia.BPC.UnitOfMeasure;

namespace Belnelia.BPC.Class
{
  public interface IClassRepository { }

  public interface IClassDefinition : IRepositoryItem
  {
    int ID { get; }
    string Description { get; }
    IEnumerable<IClassAttributeDefinition> ClassAttributeDefinitions { get; }
    IEnumerable<IClassDefinition> ReferencedClasses { get; }
    IRepositoryItem At(DateTime date);
  }

  public interface IClassAttributeDefinition
  {
    string Name { get; }
    string Description { get; }
    bool IsArray { get; }
    Type ValueType { get; }
    object ClassAttributeMetaData { get; }
    int DefaultUOMID { get; }
    IUnitOfMeasureDefinition DefaultUOM { get; }
    int ReferencedClassID { get; }
    IClassDefinition ReferencedClass { get; }
  }

  /// <summary>Value type of status-indicator attributes.</summary>
  public interface IClassAttributeStatusIndicator { }

  public interface IClassAttributeValue
  {
    IClassAttributeDefinition ClassAttributeDefinition { get; }
    object Value { get; }
    object LiveValue { get; }
    string FullName { get; }
    int UnitOfMeasureID { get; }
    IUnitOfMeasureDefinition UnitOfMeasure { get; }
    object UniqueKey { get; }
  }

  public interface IClassValue
  {
    IClassDefinition ClassDefinition { get; }
    IEnumerable<IClassAttributeValue> ClassAttributeValues { get; }
  }

  public interface IClassedItem : IRepositoryItem
  {
    int ID { get; }
    string Description { get; }
    object UserIDCreated { get; }
    IEnumerable<IClassValue> ClassValues { get; }
    IEnumerable<int> AppliedClasses { get; }
    IClassAttributeValue ClassAttributeValueFind(string name);
    object ClassValueFind(string name);
    IRepositoryItem At(DateTime date);
  }

  public interface IClassedItemRepository : IRepository
  {
    IDataDefinitionCollection[] DataDefinitionCollections { get; }
    IDataDefinitionCollection[] FindDataDefinitionCollections(string name);
    IDataDefinitionCollection FindDataDefinitionCollection(int id);
    IDataDefinitionCollection CreateDataDefinitionCollection(string name, string description, IIdentifier identifier);
    void AddDataDefinitionCollection(IDataDefinitionCollection collection);
    void RemoveDataDefinitionCollection(IDataDefinitionCollection collection);
    void RequestDataDefinitionCollectionData(bool wait);
  }

  /// <summary>The stored value of a status-indicator attribute.</summary>
  public interface IStatusIndicatorEvaluator { }

  /// <summary>The live value of a status-indicator attribute.</summary>
  public interface IStatusIndicatorValue
  {
    string Name { get; }
    object RawValue { get; }
  }

  /// <summary>Metadata of a calculation attribute.</summary>
  public class CalculationMethodMetaData
  {
    internal CalculationMethodMetaData(ICalculationDefinition calculationDefinition)
    {
      CalculationDefinition = calculationDefinition;
    }

    public ICalculationDefinition CalculationDefinition { get; }
  }

  /// <summary>An item carrying class values; its QueryProcessor is the repository that holds it.</summary>
  public abstract class ClassedItem
  {
    internal ClassedItem(object queryProcessor)
    {
      QueryProcessor = queryProcessor;
    }

    public object QueryProcessor { get; }
  }
}

namespace Belnelia.BPC.Hierarchy
{
  public interface IHierarchyCollection { }

  public interface IHierarchyController { }

  public interface IHierarchyRepository { }

  public interface IHierarchyDefinition : IRepositoryItem
  {
    IHierarchyNodeDefinition RootNode { get; }
    IEnumerable<IHierarchyNodeDefinition> AllNodes { get; }
    /// <summary>The node at a <c>/</c>-joined path of node names, or null.</summary>
    object GetNode(string path);
  }

  public interface IHierarchyNodeDefinition
  {
    string Name { get; }
    string Path { get; }
    IHierarchyDefinition Hierarchy { get; }
    IHierarchyNodeDefinition ParentNode { get; }
    IEnumerable<IHierarchyNodeDefinition> ChildNodes { get; }
    IIdentifier ContentIdentifier { get; }
  }
}

namespace Belnelia.BPC.DataDefinition
{
  public enum QualityType { Good, Bad, UncertainDataSubNormal, BadOutOfService }

  public interface ISample
  {
    object Value { get; }
    DateTime Time { get; }
    DateTime SampleTime { get; }
    QualityType Quality { get; }
    string UomText { get; }
    double UomBase { get; }
    double UomRange { get; }
  }

  public class Sample : ISample
  {
    public Sample(DateTime time, QualityType quality, object value, DateTime sampleTime, string uomText, double uomBase, double uomRange)
    {
      Time = time;
      Quality = quality;
      Value = value;
      SampleTime = sampleTime;
      UomText = uomText;
      UomBase = uomBase;
      UomRange = uomRange;
    }

    public Sample(DateTime time, QualityType quality, object value, string uomText, double uomBase, double uomRange)
      : this(time, quality, value, time, uomText, uomBase, uomRange)
    {
    }

    public object Value { get; }
    public DateTime Time { get; }
    public DateTime SampleTime { get; }
    public QualityType Quality { get; }
    public string UomText { get; }
    public double UomBase { get; }
    public double UomRange { get; }

    public override string ToString() => $"{Value} ({Quality} at {Time:o})";
  }

  public interface IErrorLogEntry
  {
    string ErrorMessage { get; }
  }

  public interface IDataValue
  {
    bool IsValid { get; }
    ISample[] Samples { get; }
    IErrorLogEntry[] ErrorLog { get; }
  }

  public interface IDataValueCollection : IEnumerable<IDataValue>
  {
    int Count { get; }
  }

  /// <summary>A dynamic (process-data) definition; its settings name the historian tag ("Map").</summary>
  public interface IDynamicDefinition
  {
    string AttributeValue(string name);
  }

  public interface IDynamicDefinitionDouble : IDynamicDefinition { }

  public interface IDynamicDefinitionInteger : IDynamicDefinition { }

  public interface IDynamicDefinitionString : IDynamicDefinition { }

  public interface IDataValueQuery { }

  public interface IDataValueQueryFactory
  {
    IDataValueQuery CreateProcessDataHistoryQuery(string map, string attribute, DateTime startTime, DateTime endTime,
      int option1, int maxValues, int option2, int option3, int option4, int option5, int option6, int option7,
      bool flag1, bool flag2, bool includeAfterEnd, bool includeBeforeStart);
  }

  public interface IDataDefinitionBuilder
  {
    object ExternalKey { set; }
    IIdentifier RepositoryItemIdentifier { set; }
    Type ComponentType { set; }
    IDataValueQuery DataValueQuery { set; }
    void Clear();
    void SetupBuilder(IDynamicDefinition dynamicDefinition);
    bool Resolve();
    object Create();
  }

  public interface IDataDefinitionCollection
  {
    int ID { get; }
    int Count { get; }
    void StopUpdate();
    void ClearDataCache();
    void Clear();
    IDataDefinitionBuilder CreateBuilder();
    IDataValueQueryFactory CreateDataValueQueryFactory();
    void Add(object dataDefinition);
    IDataValueCollection Request();
  }

  public interface IDataDefinitionAdmin
  {
    IDataDefinitionCollection Create(string name, string description);
  }
}

namespace Belnelia.BPC.Calculation
{
  public interface ICalculationDefinition
  {
    TypeCode ReturnDataType { get; }
  }
}

namespace Belnelia.BPC.UnitOfMeasure
{
  public interface IUnitOfMeasureDefinition
  {
    string Name { get; }
  }
}

namespace Belnelia.BPC.Equipment
{
  public interface IEquipmentDefinition { }

  public interface IEquipmentRepository { }
}

namespace Belnelia.BPC.User
{
  public interface IUserRepository { }
}

namespace Belnelia.BPC.Location
{
  public interface ILocationRepository { }
}

namespace Belnelia.BPC.Version
{
  public interface IVersionRepository { }
}
