// Stand-in for the OPC UA .NET SDK (Opc.Ua): written from the program's callers; not the SDK's code.
// Identifiers and names: NodeId, ExpandedNodeId, QualifiedName, LocalizedText, NamespaceTable.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Opc.Ua
{
    /// <summary>Immutable node identifier with value equality. Text form: "i=85", "ns=2;s=abc".</summary>
    public sealed class NodeId : IEquatable<NodeId>
    {
        private readonly ushort m_namespaceIndex;
        private readonly IdType m_idType;
        private readonly object m_identifier;

        public static readonly NodeId Null = new NodeId(0u);

        /// <summary>
        /// Only numeric and string identifiers can be built here, while the SDK's NodeId also takes
        /// a Guid or a byte array.
        /// </summary>
        public NodeId(uint value) : this(value, 0) { }

        public NodeId(uint value, ushort namespaceIndex)
        {
            m_idType = IdType.Numeric;
            m_identifier = value;
            m_namespaceIndex = namespaceIndex;
        }

        public NodeId(string identifier, ushort namespaceIndex)
        {
            m_idType = IdType.String;
            m_identifier = identifier ?? string.Empty;
            m_namespaceIndex = namespaceIndex;
        }

        public object Identifier => m_identifier;
        public ushort NamespaceIndex => m_namespaceIndex;
        public IdType IdType => m_idType;

        /// <summary>True for the null id: namespace 0 and the identifier type's null value.</summary>
        public bool IsNullNodeId => m_namespaceIndex == 0 && IsNullIdentifier;

        private bool IsNullIdentifier
        {
            get
            {
                switch (m_idType)
                {
                    case IdType.Numeric: return (uint)m_identifier == 0;
                    default: return ((string)m_identifier).Length == 0;
                }
            }
        }

        public static bool IsNull(NodeId nodeId) => nodeId is null || nodeId.IsNullNodeId;

        /// <summary>Copy of this id in another namespace (used when loading remaps namespace indexes).</summary>
        internal NodeId WithNamespace(ushort namespaceIndex)
        {
            if (namespaceIndex == m_namespaceIndex) return this;
            switch (m_idType)
            {
                case IdType.Numeric: return new NodeId((uint)m_identifier, namespaceIndex);
                default: return new NodeId((string)m_identifier, namespaceIndex);
            }
        }

        internal object RawIdentifier => m_identifier;

        public bool Equals(NodeId other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            if (m_namespaceIndex != other.m_namespaceIndex || m_idType != other.m_idType) return false;
            return m_identifier.Equals(other.m_identifier);
        }

        public override bool Equals(object obj) => Equals(obj as NodeId);

        public override int GetHashCode()
        {
            int hash = m_namespaceIndex * 397 ^ (int)m_idType;
            return hash * 31 + m_identifier.GetHashCode();
        }

        public static bool operator ==(NodeId a, NodeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(NodeId a, NodeId b) => !(a == b);

        public override string ToString()
        {
            StringBuilder text = new StringBuilder();
            if (m_namespaceIndex != 0) text.Append("ns=").Append(m_namespaceIndex).Append(';');
            switch (m_idType)
            {
                case IdType.Numeric: text.Append("i=").Append(((uint)m_identifier).ToString(CultureInfo.InvariantCulture)); break;
                case IdType.String: text.Append("s=").Append((string)m_identifier); break;
            }
            return text.ToString();
        }

        /// <summary>Parses the text form written by ToString; a string identifier takes the rest of the text.</summary>
        public static NodeId Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return Null;
            try
            {
                ushort ns = 0;
                string rest = text;
                if (rest.StartsWith("ns=", StringComparison.Ordinal))
                {
                    int semicolon = rest.IndexOf(';');
                    if (semicolon < 0) throw new FormatException();
                    ns = ushort.Parse(rest.Substring(3, semicolon - 3), CultureInfo.InvariantCulture);
                    rest = rest.Substring(semicolon + 1);
                }
                if (rest.Length < 2 || rest[1] != '=') throw new FormatException();
                string value = rest.Substring(2);
                // Only the i= and s= forms are read, so g= (Guid) and b= (opaque) text, which the
                // SDK's Parse accepts, ends in BadNodeIdInvalid here.
                switch (rest[0])
                {
                    case 'i': return new NodeId(uint.Parse(value, CultureInfo.InvariantCulture), ns);
                    case 's': return new NodeId(value, ns);
                }
                throw new FormatException();
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
            {
                throw new ServiceResultException(StatusCodes.BadNodeIdInvalid, "Cannot parse node id '" + text + "'.");
            }
        }
    }

    /// <summary>A NodeId that may name its namespace by URI and live on another server.</summary>
    public sealed class ExpandedNodeId : IEquatable<ExpandedNodeId>
    {
        private readonly NodeId m_nodeId;

        public ExpandedNodeId(NodeId nodeId, string namespaceUri = null, uint serverIndex = 0)
        {
            m_nodeId = nodeId ?? NodeId.Null;
            NamespaceUri = string.IsNullOrEmpty(namespaceUri) ? null : namespaceUri;
            ServerIndex = serverIndex;
        }

        public string NamespaceUri { get; }
        public uint ServerIndex { get; }
        public ushort NamespaceIndex => m_nodeId.NamespaceIndex;
        internal NodeId InnerNodeId => m_nodeId;

        /// <summary>True when the target is named by namespace URI or lives on another server.</summary>
        public bool IsAbsolute => NamespaceUri != null || ServerIndex > 0;

        public static implicit operator ExpandedNodeId(NodeId nodeId) => nodeId is null ? null : new ExpandedNodeId(nodeId);

        public static explicit operator NodeId(ExpandedNodeId nodeId) => nodeId?.m_nodeId;

        public bool Equals(ExpandedNodeId other) =>
            !(other is null) && m_nodeId == other.m_nodeId && NamespaceUri == other.NamespaceUri && ServerIndex == other.ServerIndex;

        public override bool Equals(object obj) => Equals(obj as ExpandedNodeId);
        public override int GetHashCode() => m_nodeId.GetHashCode() ^ (NamespaceUri?.GetHashCode() ?? 0) ^ (int)ServerIndex;
        public static bool operator ==(ExpandedNodeId a, ExpandedNodeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ExpandedNodeId a, ExpandedNodeId b) => !(a == b);

        public override string ToString()
        {
            string prefix = ServerIndex > 0 ? "svr=" + ServerIndex + ";" : string.Empty;
            if (NamespaceUri == null) return prefix + m_nodeId;
            string inner = m_nodeId.WithNamespace(0).ToString();
            return prefix + "nsu=" + NamespaceUri + ";" + inner;
        }
    }

    /// <summary>A name qualified by a namespace index.</summary>
    public sealed class QualifiedName : IEquatable<QualifiedName>
    {
        public QualifiedName(string name, ushort namespaceIndex = 0)
        {
            Name = name;
            NamespaceIndex = namespaceIndex;
        }

        public string Name { get; }
        public ushort NamespaceIndex { get; }

        public static bool IsNull(QualifiedName value) => value is null || string.IsNullOrEmpty(value.Name);

        public bool Equals(QualifiedName other) => !(other is null) && NamespaceIndex == other.NamespaceIndex && Name == other.Name;
        public override bool Equals(object obj) => Equals(obj as QualifiedName);
        public override int GetHashCode() => (Name?.GetHashCode() ?? 0) ^ NamespaceIndex;
        public static bool operator ==(QualifiedName a, QualifiedName b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(QualifiedName a, QualifiedName b) => !(a == b);

        public override string ToString() => NamespaceIndex == 0 ? Name ?? string.Empty : NamespaceIndex + ":" + Name;
    }

    /// <summary>Text with an optional locale; equal when text and locale are equal (null locale = "").</summary>
    public sealed class LocalizedText : IEquatable<LocalizedText>
    {
        public LocalizedText(string text) : this(null, text) { }

        public LocalizedText(string locale, string text)
        {
            Locale = locale;
            Text = text;
        }

        /// <summary>
        /// This keeps only the text, dropping the info's locale, and a null info gives null text;
        /// the SDK's constructor also takes the locale from the info.
        /// </summary>
        public LocalizedText(TranslationInfo translationInfo) : this(null, translationInfo?.Text) { }

        public string Locale { get; }
        public string Text { get; }

        public static implicit operator LocalizedText(string text) => text == null ? null : new LocalizedText(text);

        public bool Equals(LocalizedText other) =>
            !(other is null) && Text == other.Text && (Locale ?? string.Empty) == (other.Locale ?? string.Empty);

        public override bool Equals(object obj) => Equals(obj as LocalizedText);
        public override int GetHashCode() => (Text?.GetHashCode() ?? 0) ^ (Locale ?? string.Empty).GetHashCode();
        public static bool operator ==(LocalizedText a, LocalizedText b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(LocalizedText a, LocalizedText b) => !(a == b);

        public override string ToString() => Text ?? string.Empty;
    }

    /// <summary>Namespace URIs by index; index 0 is always the OPC UA namespace.</summary>
    public class NamespaceTable
    {
        public const string OpcUaNamespaceUri = "http://opcfoundation.org/UA/";

        private readonly List<string> m_uris = new List<string> { OpcUaNamespaceUri };

        /// <summary>Index of the URI, or -1.</summary>
        public int GetIndex(string value)
        {
            lock (m_uris) return m_uris.IndexOf(value);
        }

        public ushort GetIndexOrAppend(string value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            lock (m_uris)
            {
                int index = m_uris.IndexOf(value);
                if (index < 0)
                {
                    m_uris.Add(value);
                    index = m_uris.Count - 1;
                }
                return (ushort)index;
            }
        }

        public string[] ToArray()
        {
            lock (m_uris) return m_uris.ToArray();
        }
    }
}
