// Stand-in for the OPC UA .NET SDK (Opc.Ua): written from the program's callers; not the SDK's code.
// NodeStateCollection with the stand-in's own binary node format (read by LoadFromBinary, written by SaveAsBinary).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace Opc.Ua
{
    /// <summary>
    /// A list of nodes. The binary format (the stand-in's own) is: a header, the namespace URI table the
    /// node ids' indexes refer to, then the top-level nodes, each with its attributes, explicit
    /// references and children (recursively). Loading maps the file's namespace indexes to the
    /// context's table (appending missing URIs when updateTables is true).
    /// </summary>
    public class NodeStateCollection : List<NodeState>
    {
        private const string Magic = "Opc.Ua.StandIn.Nodes";
        private const int FormatVersion = 1;

        public NodeStateCollection() { }

        public void LoadFromBinary(ISystemContext context, Stream istrm, bool updateTables)
        {
            if (istrm == null) throw new ArgumentNullException(nameof(istrm));
            using (BinaryReader reader = new BinaryReader(istrm, Encoding.UTF8, true))
            {
                if (reader.ReadString() != Magic || reader.ReadInt32() != FormatVersion)
                    throw new ServiceResultException(StatusCodes.BadDecodingError, "Not a node file of this format.");

                int namespaceCount = reader.ReadInt32();
                ushort[] map = new ushort[namespaceCount];
                NamespaceTable table = context?.NamespaceUris;
                for (int ii = 0; ii < namespaceCount; ii++)
                {
                    string uri = reader.ReadString();
                    map[ii] = (ushort)ii;
                    if (ii == 0 || table == null) continue;
                    if (updateTables) map[ii] = table.GetIndexOrAppend(uri);
                    else if (table.GetIndex(uri) >= 0) map[ii] = (ushort)table.GetIndex(uri);
                }

                NodeDecoder decoder = new NodeDecoder(reader, map);
                int count = reader.ReadInt32();
                for (int ii = 0; ii < count; ii++) Add(decoder.ReadNode(null));
            }
        }

        /// <summary>Writes the nodes in the format LoadFromBinary reads (indexes refer to context.NamespaceUris).</summary>
        public void SaveAsBinary(ISystemContext context, Stream ostrm)
        {
            if (ostrm == null) throw new ArgumentNullException(nameof(ostrm));
            using (BinaryWriter writer = new BinaryWriter(ostrm, Encoding.UTF8, true))
            {
                writer.Write(Magic);
                writer.Write(FormatVersion);
                string[] uris = context?.NamespaceUris?.ToArray() ?? new[] { NamespaceTable.OpcUaNamespaceUri };
                writer.Write(uris.Length);
                foreach (string uri in uris) writer.Write(uri);

                NodeEncoder encoder = new NodeEncoder(writer);
                writer.Write(Count);
                foreach (NodeState node in this) encoder.WriteNode(node);
            }
        }

        /// <summary>Loads a binary node file embedded in an assembly (resource name exact or as a suffix).</summary>
        public void LoadFromResource(ISystemContext context, string resourcePath, Assembly assembly, bool updateTables)
        {
            if (resourcePath == null) throw new ArgumentNullException(nameof(resourcePath));
            if (assembly == null) assembly = Assembly.GetCallingAssembly();

            Stream istrm = assembly.GetManifestResourceStream(resourcePath);
            if (istrm == null)
            {
                foreach (string name in assembly.GetManifestResourceNames())
                {
                    if (name.EndsWith(resourcePath, StringComparison.OrdinalIgnoreCase))
                    {
                        istrm = assembly.GetManifestResourceStream(name);
                        break;
                    }
                }
            }
            if (istrm == null)
                throw new ServiceResultException(StatusCodes.BadNotFound, "No resource '" + resourcePath + "' in " + assembly.GetName().Name + ".");

            // The resource is parsed as this stub's binary format, while the SDK's
            // LoadFromResource reads the XML node format and leaves binary files to
            // LoadFromBinaryResource.
            using (istrm) LoadFromBinary(context, istrm, updateTables);
        }

        private class NodeEncoder
        {
            private readonly BinaryWriter m_writer;

            public NodeEncoder(BinaryWriter writer) { m_writer = writer; }

            public void WriteNode(NodeState node)
            {
                BinaryWriter w = m_writer;
                w.Write((int)node.NodeClass);
                WriteNodeId(node.NodeId);
                WriteQualifiedName(node.BrowseName);
                WriteLocalizedText(node.DisplayName);
                WriteLocalizedText(node.Description);
                WriteString(node.RawSymbolicName);
                w.Write((uint)node.WriteMask);
                w.Write((uint)node.UserWriteMask);

                if (node is BaseInstanceState instance)
                {
                    WriteNodeId(instance.ReferenceTypeId);
                    WriteNodeId(instance.TypeDefinitionId);
                    WriteNodeId(instance.ModellingRuleId);
                }
                if (node is BaseTypeState type)
                {
                    WriteNodeId(type.SuperTypeId);
                    w.Write(type.IsAbstract);
                }

                switch (node)
                {
                    case BaseObjectState obj:
                        w.Write(obj.EventNotifier);
                        break;
                    case BaseVariableState variable:
                        WriteNodeId(variable.DataType);
                        w.Write(variable.ValueRank);
                        w.Write(variable.ArrayDimensions?.Count ?? -1);
                        if (variable.ArrayDimensions != null) foreach (uint d in variable.ArrayDimensions) w.Write(d);
                        w.Write(variable.AccessLevel);
                        w.Write(variable.UserAccessLevel);
                        w.Write(variable.MinimumSamplingInterval);
                        w.Write(variable.Historizing);
                        WriteValue(variable.Value);
                        break;
                }

                List<ReferenceNode> references = node.GetExplicitReferences();
                w.Write(references.Count);
                foreach (ReferenceNode reference in references)
                {
                    WriteNodeId(reference.ReferenceTypeId);
                    w.Write(reference.IsInverse);
                    WriteNodeId(reference.TargetId?.InnerNodeId);
                    WriteString(reference.TargetId?.NamespaceUri);
                    w.Write(reference.TargetId?.ServerIndex ?? 0u);
                }

                List<BaseInstanceState> children = new List<BaseInstanceState>();
                node.GetChildren(null, children);
                w.Write(children.Count);
                foreach (BaseInstanceState child in children) WriteNode(child);
            }

            private void WriteString(string value)
            {
                m_writer.Write(value != null);
                if (value != null) m_writer.Write(value);
            }

            private void WriteNodeId(NodeId id)
            {
                m_writer.Write(!(id is null));
                if (id is null) return;
                m_writer.Write((byte)id.IdType);
                m_writer.Write(id.NamespaceIndex);
                object identifier = id.RawIdentifier;
                switch (id.IdType)
                {
                    case IdType.Numeric: m_writer.Write((uint)identifier); break;
                    case IdType.String: m_writer.Write((string)identifier); break;
                }
            }

            private void WriteQualifiedName(QualifiedName name)
            {
                m_writer.Write(name != null);
                if (name == null) return;
                m_writer.Write(name.NamespaceIndex);
                WriteString(name.Name);
            }

            private void WriteLocalizedText(LocalizedText text)
            {
                m_writer.Write(text != null);
                if (text == null) return;
                WriteString(text.Locale);
                WriteString(text.Text);
            }

            private void WriteValue(object value)
            {
                if (value == null)
                {
                    m_writer.Write((byte)0);
                    return;
                }
                // Any non-null value throws here, so only variables without a value can be saved,
                // while the SDK encodes a variable's value as a Variant of any built-in type.
                throw new NotSupportedException("The node format cannot hold a value of type " + value.GetType() + ".");
            }
        }

        private class NodeDecoder
        {
            private readonly BinaryReader m_reader;
            private readonly ushort[] m_namespaceMap;

            public NodeDecoder(BinaryReader reader, ushort[] namespaceMap)
            {
                m_reader = reader;
                m_namespaceMap = namespaceMap;
            }

            public NodeState ReadNode(NodeState parent)
            {
                BinaryReader r = m_reader;
                NodeClass nodeClass = (NodeClass)r.ReadInt32();
                NodeId nodeId = ReadNodeId();
                QualifiedName browseName = ReadQualifiedName();
                LocalizedText displayName = ReadLocalizedText();
                LocalizedText description = ReadLocalizedText();
                string symbolicName = ReadString();
                uint writeMask = r.ReadUInt32();
                uint userWriteMask = r.ReadUInt32();

                NodeId referenceTypeId = null, typeDefinitionId = null, modellingRuleId = null;
                if (nodeClass == NodeClass.Object || nodeClass == NodeClass.Variable)
                {
                    referenceTypeId = ReadNodeId();
                    typeDefinitionId = ReadNodeId();
                    modellingRuleId = ReadNodeId();
                }

                NodeState node;
                switch (nodeClass)
                {
                    case NodeClass.Object:
                        BaseObjectState obj = typeDefinitionId == ObjectTypeIds.FolderType ? new FolderState(parent) : new BaseObjectState(parent);
                        obj.EventNotifier = r.ReadByte();
                        node = obj;
                        break;
                    case NodeClass.Variable:
                        BaseVariableState variable =
                            typeDefinitionId == VariableTypeIds.PropertyType ? new PropertyState(parent) :
                            typeDefinitionId == VariableTypeIds.AnalogItemType ? new AnalogItemState(parent) :
                            new BaseDataVariableState(parent);
                        ReadVariable(variable);
                        node = variable;
                        break;
                    case NodeClass.ObjectType: node = ReadType(new BaseObjectTypeState()); break;
                    // Only objects, variables and object types can be read back, while the SDK's
                    // decoder also rebuilds methods, variable types, data types, reference types
                    // and views, which throw BadDecodingError here.
                    default:
                        throw new ServiceResultException(StatusCodes.BadDecodingError, "Unsupported node class " + nodeClass + " in node file.");
                }

                node.NodeId = nodeId;
                node.BrowseName = browseName;
                node.DisplayName = displayName;
                node.Description = description;
                node.SymbolicName = symbolicName;
                node.WriteMask = (AttributeWriteMask)writeMask;
                node.UserWriteMask = (AttributeWriteMask)userWriteMask;
                if (node is BaseInstanceState instance)
                {
                    instance.ReferenceTypeId = referenceTypeId;
                    instance.TypeDefinitionId = typeDefinitionId;
                    instance.ModellingRuleId = modellingRuleId;
                }

                int referenceCount = r.ReadInt32();
                for (int ii = 0; ii < referenceCount; ii++)
                {
                    NodeId referenceType = ReadNodeId();
                    bool isInverse = r.ReadBoolean();
                    NodeId target = ReadNodeId();
                    string namespaceUri = ReadString();
                    uint serverIndex = r.ReadUInt32();
                    node.AddReference(referenceType, isInverse, new ExpandedNodeId(target, namespaceUri, serverIndex));
                }

                int childCount = r.ReadInt32();
                for (int ii = 0; ii < childCount; ii++)
                {
                    BaseInstanceState child = ReadNode(node) as BaseInstanceState;
                    if (child == null) throw new ServiceResultException(StatusCodes.BadDecodingError, "A child node must be an object or a variable.");
                    node.AddChild(child);
                }
                return node;
            }

            private T ReadType<T>(T type) where T : BaseTypeState
            {
                type.SuperTypeId = ReadNodeId();
                type.IsAbstract = m_reader.ReadBoolean();
                return type;
            }

            private void ReadVariable(BaseVariableState variable)
            {
                BinaryReader r = m_reader;
                variable.DataType = ReadNodeId();
                variable.ValueRank = r.ReadInt32();
                int dimensions = r.ReadInt32();
                if (dimensions >= 0)
                {
                    uint[] arrayDimensions = new uint[dimensions];
                    for (int ii = 0; ii < dimensions; ii++) arrayDimensions[ii] = r.ReadUInt32();
                    variable.ArrayDimensions = arrayDimensions;
                }
                variable.AccessLevel = r.ReadByte();
                variable.UserAccessLevel = r.ReadByte();
                variable.MinimumSamplingInterval = r.ReadDouble();
                variable.Historizing = r.ReadBoolean();
                variable.Value = ReadValue();
            }

            private ushort MapNamespace(ushort index) => index < m_namespaceMap.Length ? m_namespaceMap[index] : index;

            private string ReadString() => m_reader.ReadBoolean() ? m_reader.ReadString() : null;

            private NodeId ReadNodeId()
            {
                if (!m_reader.ReadBoolean()) return null;
                IdType idType = (IdType)m_reader.ReadByte();
                ushort ns = MapNamespace(m_reader.ReadUInt16());
                switch (idType)
                {
                    case IdType.Numeric: return new NodeId(m_reader.ReadUInt32(), ns);
                    default: return new NodeId(m_reader.ReadString(), ns);
                }
            }

            private QualifiedName ReadQualifiedName()
            {
                if (!m_reader.ReadBoolean()) return null;
                ushort ns = MapNamespace(m_reader.ReadUInt16());
                return new QualifiedName(ReadString(), ns);
            }

            private LocalizedText ReadLocalizedText()
            {
                if (!m_reader.ReadBoolean()) return null;
                string locale = ReadString();
                return new LocalizedText(locale, ReadString());
            }

            private object ReadValue()
            {
                int tag = m_reader.ReadByte();
                if (tag == 0) return null;
                throw new ServiceResultException(StatusCodes.BadDecodingError, "Unknown value tag in node file.");
            }
        }
    }
}
