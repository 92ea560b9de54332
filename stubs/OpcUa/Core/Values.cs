// Stand-in for the OPC UA .NET SDK (Opc.Ua): written from the program's callers; not the SDK's code.
// Values: Variant, DataValue, DataValueCollection, NumericRange, ExtensionObject, Range, EUInformation, TypeInfo.
using System;
using System.Collections.Generic;

namespace Opc.Ua
{
    /// <summary>Wraps any value; the stand-in keeps the object as given.</summary>
    public struct Variant
    {
        public static readonly Variant Null = new Variant(null);

        public Variant(object value) { Value = value is Variant v ? v.Value : value; }

        public object Value { get; }
    }

    /// <summary>A value with its status and source/server timestamps.</summary>
    public class DataValue
    {
        public DataValue() { }

        public DataValue(Variant value) { Value = value.Value; }

        public DataValue(Variant value, StatusCode statusCode) : this(value) { StatusCode = statusCode; }

        public DataValue(Variant value, StatusCode statusCode, DateTime sourceTimestamp)
            : this(value, statusCode) { SourceTimestamp = sourceTimestamp; }

        public DataValue(Variant value, StatusCode statusCode, DateTime sourceTimestamp, DateTime serverTimestamp)
            : this(value, statusCode, sourceTimestamp) { ServerTimestamp = serverTimestamp; }

        public DataValue(DataValue value)
        {
            if (value == null) return;
            Value = value.Value;
            StatusCode = value.StatusCode;
            SourceTimestamp = value.SourceTimestamp;
            ServerTimestamp = value.ServerTimestamp;
        }

        public object Value { get; set; }
        public StatusCode StatusCode { get; set; }
        public DateTime SourceTimestamp { get; set; }
        public DateTime ServerTimestamp { get; set; }
    }

    public class DataValueCollection : List<DataValue>
    {
        public DataValueCollection() { }
    }

    /// <summary>An index range. No caller sends one, so the only value is Empty (no range).</summary>
    public struct NumericRange : IEquatable<NumericRange>
    {
        public static readonly NumericRange Empty = default(NumericRange);

        public bool Equals(NumericRange other) => true;
        public override bool Equals(object obj) => obj is NumericRange;
        public override int GetHashCode() => 0;
        public static bool operator ==(NumericRange a, NumericRange b) => a.Equals(b);
        public static bool operator !=(NumericRange a, NumericRange b) => !a.Equals(b);
    }

    /// <summary>Wraps an encodeable body (a filter, history data …); the stand-in keeps the object itself.</summary>
    public class ExtensionObject
    {
        public ExtensionObject(object body) { Body = body; }

        public object Body { get; set; }

        public static bool IsNull(ExtensionObject extension) => extension == null || extension.Body == null;
        public static object ToEncodeable(ExtensionObject extension) => extension?.Body;
    }

    /// <summary>An engineering range (EURange).</summary>
    public class Range
    {
        /// <summary>High limit first.</summary>
        public Range(double high, double low)
        {
            High = high;
            Low = low;
        }

        public double High { get; set; }
        public double Low { get; set; }

        public override string ToString() => string.Format("[{0}, {1}]", Low, High);
    }

    /// <summary>Engineering units.</summary>
    public class EUInformation
    {
        public EUInformation(string displayName, string namespaceUri)
        {
            DisplayName = displayName;
        }

        public LocalizedText DisplayName { get; set; }

        public override string ToString() => DisplayName?.Text ?? string.Empty;
    }

    public static class TypeInfo
    {
        private static readonly Dictionary<Type, NodeId> s_dataTypes = new Dictionary<Type, NodeId>
        {
            { typeof(bool), DataTypeIds.Boolean }, { typeof(short), DataTypeIds.Int16 }, { typeof(int), DataTypeIds.Int32 },
            { typeof(long), DataTypeIds.Int64 }, { typeof(double), DataTypeIds.Double }, { typeof(string), DataTypeIds.String },
            { typeof(DateTime), DataTypeIds.DateTime }, { typeof(Range), DataTypeIds.Range }, { typeof(EUInformation), DataTypeIds.EUInformation },
        };

        /// <summary>The built-in data type id of a CLR type (arrays give their element's), BaseDataType when unknown.</summary>
        internal static NodeId GetDataTypeId(Type type)
        {
            if (type != typeof(byte[]) && type.IsArray) type = type.GetElementType();
            return s_dataTypes.TryGetValue(type, out NodeId id) ? id : DataTypeIds.BaseDataType;
        }

        internal static int GetValueRank(Type type) =>
            type != typeof(byte[]) && type.IsArray ? ValueRanks.OneDimension : ValueRanks.Scalar;

        /// <summary>
        /// Default value of a data type: the zero value of its built-in type for scalars, an empty array
        /// for one dimension, null otherwise (and for abstract or structured types).
        /// </summary>
        public static object GetDefaultValue(NodeId dataType, int valueRank, TypeTable typeTree)
        {
            Type type = null;
            for (NodeId id = dataType; !NodeId.IsNull(id) && type == null; id = typeTree?.FindSuperType(id))
            {
                foreach (KeyValuePair<Type, NodeId> entry in s_dataTypes)
                    if (entry.Value == id) { type = entry.Key; break; }
                if (typeTree == null) break;
            }
            if (type == null) return null;
            if (valueRank == ValueRanks.OneDimension) return Array.CreateInstance(type, 0);
            if (valueRank != ValueRanks.Scalar) return null;
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }
}
