// Stand-in for the OPC UA .NET SDK (Opc.Ua): written from the program's callers; not the SDK's code.
// Enumerations, attribute/access-level constants and the standard node ids (numbers from the OPC UA specification).
using System;

namespace Opc.Ua
{
    /// <summary>
    /// This lacks the Guid (2) and Opaque (3) identifier types of the SDK's IdType.
    /// </summary>
    public enum IdType { Numeric = 0, String = 1 }

    /// <summary>Node classes with the specification's bit values (used in node-class masks).</summary>
    public enum NodeClass
    {
        /// <summary>
        /// This lacks Method (4), VariableType (16) and DataType (64), which the SDK's NodeClass
        /// defines.
        /// </summary>
        Unspecified = 0, Object = 1, Variable = 2, ObjectType = 8,
        ReferenceType = 32, View = 128
    }

    [Flags]
    public enum AttributeWriteMask : uint
    {
        /// <summary>
        /// There is only None here, while the SDK defines one flag per writable attribute.
        /// </summary>
        None = 0
    }

    /// <summary>
    /// This lacks Both (2), so a browse in both directions cannot be asked for as it can with the
    /// SDK.
    /// </summary>
    public enum BrowseDirection { Forward = 0, Inverse = 1 }

    [Flags]
    public enum BrowseResultMask : uint
    {
        ReferenceTypeId = 1, IsForward = 2, NodeClass = 4, BrowseName = 8, DisplayName = 16,
        TypeDefinition = 32, All = 63
    }

    public enum DeadbandType { None = 0, Absolute = 1, Percent = 2 }

    [Flags]
    public enum DiagnosticsMasks
    {
        None = 0
    }

    /// <summary>
    /// This lacks Sampling (1) of the SDK's MonitoringMode.
    /// </summary>
    public enum MonitoringMode { Disabled = 0, Reporting = 2 }

    /// <summary>Source is the lowest and Neither the highest value (the program range-checks it).</summary>
    public enum TimestampsToReturn { Source = 0, Server = 1, Both = 2, Neither = 3 }

    public static class Attributes
    {
        public const uint NodeId = 1;
        public const uint NodeClass = 2;
        public const uint BrowseName = 3;
        public const uint DisplayName = 4;
        public const uint Description = 5;
        public const uint WriteMask = 6;
        public const uint UserWriteMask = 7;
        public const uint IsAbstract = 8;
        public const uint Symmetric = 9;
        public const uint InverseName = 10;
        public const uint ContainsNoLoops = 11;
        public const uint EventNotifier = 12;
        public const uint Value = 13;
        public const uint DataType = 14;
        public const uint ValueRank = 15;
        public const uint ArrayDimensions = 16;
        public const uint AccessLevel = 17;
        public const uint UserAccessLevel = 18;
        public const uint MinimumSamplingInterval = 19;
        public const uint Historizing = 20;
        public const uint Executable = 21;
        public const uint UserExecutable = 22;
    }

    public static class AccessLevels
    {
        public const byte CurrentRead = 1;
        public const byte CurrentReadOrWrite = 3;
        public const byte HistoryRead = 4;
        public const byte HistoryReadOrWrite = 12;
        public const byte HistoryReadMask = 4;
    }

    public static class EventNotifiers
    {
        public const byte SubscribeToEvents = 1;
        public const byte HistoryRead = 4;
    }

    /// <summary>
    /// This class is internal, while the SDK's ValueRanks is public, and it lacks the SDK's
    /// OneOrMoreDimensions (0).
    /// </summary>
    internal static class ValueRanks
    {
        public const int Any = -2;
        public const int Scalar = -1;
        public const int OneDimension = 1;
    }

    public static class BrowseNames
    {
        public const string EURange = "EURange";
    }

    public static class ObjectIds
    {
        public static readonly NodeId ModellingRule_Mandatory = new NodeId(78);
        public static readonly NodeId RootFolder = new NodeId(84);
        public static readonly NodeId ObjectsFolder = new NodeId(85);
        public static readonly NodeId Server = new NodeId(2253);
        public static readonly NodeId AggregateFunction_Interpolative = new NodeId(2341);
        public static readonly NodeId AggregateFunction_Average = new NodeId(2342);
        public static readonly NodeId AggregateFunction_Minimum = new NodeId(2346);
    }

    public static class ObjectTypeIds
    {
        public static readonly NodeId BaseObjectType = new NodeId(58);
        public static readonly NodeId FolderType = new NodeId(61);
    }

    public static class VariableTypeIds
    {
        public static readonly NodeId BaseDataVariableType = new NodeId(63);
        public static readonly NodeId PropertyType = new NodeId(68);
        public static readonly NodeId AnalogItemType = new NodeId(2368);
    }

    public static class DataTypeIds
    {
        public static readonly NodeId Boolean = new NodeId(1);
        public static readonly NodeId Int16 = new NodeId(4);
        public static readonly NodeId Int32 = new NodeId(6);
        public static readonly NodeId Int64 = new NodeId(8);
        public static readonly NodeId Double = new NodeId(11);
        public static readonly NodeId String = new NodeId(12);
        public static readonly NodeId DateTime = new NodeId(13);
        public static readonly NodeId BaseDataType = new NodeId(24);
        public static readonly NodeId Number = new NodeId(26);
        public static readonly NodeId Integer = new NodeId(27);
        public static readonly NodeId Range = new NodeId(884);
        public static readonly NodeId EUInformation = new NodeId(887);
    }

    public static class ReferenceTypeIds
    {
        public static readonly NodeId References = new NodeId(31);
        public static readonly NodeId NonHierarchicalReferences = new NodeId(32);
        public static readonly NodeId HierarchicalReferences = new NodeId(33);
        public static readonly NodeId HasChild = new NodeId(34);
        public static readonly NodeId Organizes = new NodeId(35);
        public static readonly NodeId HasEventSource = new NodeId(36);
        public static readonly NodeId HasModellingRule = new NodeId(37);
        public static readonly NodeId HasEncoding = new NodeId(38);
        public static readonly NodeId HasTypeDefinition = new NodeId(40);
        public static readonly NodeId Aggregates = new NodeId(44);
        public static readonly NodeId HasSubtype = new NodeId(45);
        public static readonly NodeId HasProperty = new NodeId(46);
        public static readonly NodeId HasComponent = new NodeId(47);
        public static readonly NodeId HasNotifier = new NodeId(48);
    }
}
