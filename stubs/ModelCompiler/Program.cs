// Stands in for the UA model compiler program (Opc.Ua.ModelCompiler.exe); it is not that program's code.
// It reads the model design that UnderlyingSystem.RefreshModel writes and writes <prefix>.PredefinedNodes.uanodes
// with the OPC UA SDK stand-in's NodeStateCollection.SaveAsBinary. Problems go to standard error (first line a
// one-line message) with a non-zero exit code, and then no output file is written.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace Opc.Ua.ModelCompiler
{
    internal class DesignException : Exception
    {
        public DesignException(string message) : base(message) { }
    }

    internal static class Program
    {
        private const string UsageText = "Usage: Opc.Ua.ModelCompiler.exe -d2 <design.xml> [-cg <ids.csv>] -o <output folder> [-console]";

        private static int Main(string[] args)
        {
            string designPath = null, outputFolder = null;
            for (int ii = 0; ii < args.Length; ii++)
            {
                string arg = args[ii];
                bool hasValue = ii + 1 < args.Length;
                switch (arg.ToLowerInvariant())
                {
                    case "-d2" when hasValue: designPath = args[++ii]; break;
                    case "-o" when hasValue: outputFolder = args[++ii]; break;
                    // The identifier CSV named by -cg is skipped unread. The real model compiler
                    // reads that file to give each node a numeric id, and writes ids for new nodes
                    // back to it. Here, node ids are strings built from symbolic names (see
                    // NewNodeId).
                    case "-cg" when hasValue: ++ii; break; // identifier CSV: only named here, not written
                    case "-console": break;
                    default: return Usage($"Bad argument '{arg}' (unknown, or its value is missing).");
                }
            }
            if (string.IsNullOrEmpty(designPath)) return Usage("No model design given (-d2).");
            if (string.IsNullOrEmpty(outputFolder)) return Usage("No output folder given (-o).");

            try
            {
                ModelDesignCompiler compiler = new ModelDesignCompiler();
                NodeStateCollection nodes = compiler.Compile(XDocument.Load(Path.GetFullPath(designPath)));

                MemoryStream buffer = new MemoryStream();
                nodes.SaveAsBinary(compiler.Context, buffer);
                byte[] bytes = buffer.ToArray();

                // Overwrite in place with one write, then cut off any older tail: a running server that
                // watches the file never sees it empty (the format ignores bytes after its last node).
                Directory.CreateDirectory(outputFolder);
                string outputPath = Path.Combine(Path.GetFullPath(outputFolder), compiler.FilePrefix + ".PredefinedNodes.uanodes");
                using (FileStream stream = new FileStream(outputPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite, bytes.Length + 1))
                {
                    // Only the .uanodes file is written. The real model compiler also generates C#
                    // sources, a NodeSet2 XML file and the identifier CSV from the same design.
                    stream.Write(bytes, 0, bytes.Length);
                    stream.SetLength(bytes.Length);
                }
                Console.WriteLine($"Wrote {nodes.Count} types to {outputPath}.");
                return 0;
            }
            catch (Exception e) when (e is DesignException || e is IOException || e is UnauthorizedAccessException || e is System.Xml.XmlException)
            {
                Console.Error.WriteLine($"Model design '{designPath}': {OneLine(e.Message)}");
                return 1;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Model design '{designPath}': {OneLine(e.Message)}");
                Console.Error.WriteLine(e);
                return 1;
            }
        }

        private static int Usage(string message)
        {
            Console.Error.WriteLine(message);
            Console.Error.WriteLine(UsageText);
            return 2;
        }

        private static string OneLine(string text) => text.Replace('\r', ' ').Replace('\n', ' ');
    }

    /// <summary>Turns the ObjectTypes of a model design into type nodes (with their children as instance declarations).</summary>
    internal class ModelDesignCompiler
    {
        private static readonly XNamespace Opc = "http://opcfoundation.org/UA/ModelDesign.xsd";
        private const string UaNamespace = "http://opcfoundation.org/UA/";

        private static readonly Dictionary<string, int> s_valueRanks = new Dictionary<string, int>
        {
            { "Scalar", -1 }, { "Array", 1 }, { "ScalarOrArray", -3 }, { "OneOrMoreDimensions", 0 }, { "Any", -2 },
        };

        private readonly Dictionary<string, BaseObjectTypeState> m_types = new Dictionary<string, BaseObjectTypeState>();
        private readonly HashSet<NodeId> m_nodeIds = new HashSet<NodeId>();
        private string m_targetNamespace;
        private ushort m_targetIndex;

        public SystemContext Context { get; } = new SystemContext { NamespaceUris = new NamespaceTable(), TypeTable = new TypeTable() };

        /// <summary>The file name prefix: the Name of the target namespace in the design's Namespaces list.</summary>
        public string FilePrefix { get; private set; }

        public NodeStateCollection Compile(XDocument design)
        {
            XElement root = design.Root;
            if (root == null || root.Name != Opc + "ModelDesign") throw new DesignException("The root element is not opc:ModelDesign.");

            m_targetNamespace = (string)root.Attribute("TargetNamespace");
            if (string.IsNullOrEmpty(m_targetNamespace)) throw new DesignException("The model design has no TargetNamespace.");

            foreach (XElement ns in root.Elements(Opc + "Namespaces").Elements(Opc + "Namespace"))
            {
                string uri = ns.Value.Trim();
                if (uri.Length == 0) throw new DesignException("A Namespace entry has no URI.");
                if (uri != UaNamespace) Context.NamespaceUris.GetIndexOrAppend(uri);
                if (uri == m_targetNamespace) FilePrefix = (string)ns.Attribute("Name");
            }
            m_targetIndex = Context.NamespaceUris.GetIndexOrAppend(m_targetNamespace);
            if (string.IsNullOrEmpty(FilePrefix)) throw new DesignException($"The Namespaces list has no named entry for the target namespace '{m_targetNamespace}'.");

            // First pass: every ObjectType gets its node, so base types and child type definitions may come later in the file.
            List<XElement> typeElements = new List<XElement>();
            foreach (XElement element in root.Elements())
            {
                if (element.Name == Opc + "Namespaces") continue;
                // Besides Namespaces, only ObjectType elements are accepted, and any other element
                // ends the run. The real compiler also compiles VariableType, DataType,
                // ReferenceType, Method and Object elements of a design.
                if (element.Name != Opc + "ObjectType") throw new DesignException($"Unsupported element '{element.Name.LocalName}' in the model design.");
                string symbolicName = SymbolicName(element, "An ObjectType");
                BaseObjectTypeState type = new BaseObjectTypeState();
                type.Create(Context, NewNodeId(symbolicName), new QualifiedName(symbolicName, m_targetIndex), new LocalizedText(symbolicName), true);
                type.SymbolicName = symbolicName;
                type.Description = Description(element);
                m_types.Add(symbolicName, type);
                typeElements.Add(element);
            }

            // Second pass: supertypes and children.
            NodeStateCollection nodes = new NodeStateCollection();
            foreach (XElement element in typeElements)
            {
                BaseObjectTypeState type = m_types[SymbolicName(element, "An ObjectType")];
                string where = $"ObjectType '{type.SymbolicName}'";
                string baseType = (string)element.Attribute("BaseType");
                type.SuperTypeId = baseType == null ? ObjectTypeIds.BaseObjectType : ResolveObjectType(element, baseType, where + ": unknown BaseType");
                if (type.SuperTypeId == type.NodeId) throw new DesignException(where + " is its own BaseType.");

                foreach (XElement child in element.Elements(Opc + "Children").Elements())
                    type.AddChild(CreateChild(type, child, where));
                nodes.Add(type);
            }
            return nodes;
        }

        private BaseInstanceState CreateChild(BaseObjectTypeState type, XElement element, string where)
        {
            string kind = element.Name.LocalName;
            string symbolicName = SymbolicName(element, $"A {kind} child of {where}");
            where = $"{kind} '{symbolicName}' of {where}";
            NodeId nodeId = NewNodeId(type.SymbolicName + "_" + symbolicName);
            string typeDefinition = (string)element.Attribute("TypeDefinition");

            BaseInstanceState child;
            // A child's own Children are never read, so nested instance declarations are dropped.
            // Only Object, Property and Variable children are accepted, where the real compiler
            // also takes Method children and nested children.
            if (element.Name == Opc + "Object")
            {
                child = new BaseObjectState(type);
                Initialize(child, nodeId, symbolicName);
                child.TypeDefinitionId = typeDefinition == null ? ObjectTypeIds.BaseObjectType : ResolveObjectType(element, typeDefinition, where + ": unknown TypeDefinition");
            }
            else if (element.Name == Opc + "Property" || element.Name == Opc + "Variable")
            {
                bool isProperty = element.Name == Opc + "Property";
                NodeId typeDefinitionId = isProperty ? VariableTypeIds.PropertyType : VariableTypeIds.BaseDataVariableType;
                if (typeDefinition != null)
                {
                    XName name = Resolve(element, typeDefinition);
                    typeDefinitionId = name.NamespaceName == UaNamespace ? StandardId(typeof(VariableTypeIds), name.LocalName) : null;
                    if (typeDefinitionId == null || isProperty != (typeDefinitionId == VariableTypeIds.PropertyType))
                        throw new DesignException($"{where}: unknown TypeDefinition '{typeDefinition}'.");
                }
                BaseVariableState variable = isProperty ? new PropertyState(type)
                    : typeDefinitionId == VariableTypeIds.AnalogItemType ? new AnalogItemState(type)
                    : (BaseVariableState)new BaseDataVariableState(type);
                Initialize(variable, nodeId, symbolicName);
                variable.TypeDefinitionId = typeDefinitionId;

                string dataType = (string)element.Attribute("DataType");
                if (dataType != null)
                {
                    XName name = Resolve(element, dataType);
                    // Only standard DataTypes resolve. A DataType defined in the design itself is
                    // refused here, unlike in the real compiler.
                    variable.DataType = name.NamespaceName == UaNamespace ? StandardId(typeof(DataTypeIds), name.LocalName) : null;
                    if (variable.DataType == null) throw new DesignException($"{where}: unknown DataType '{dataType}'.");
                }
                string valueRank = (string)element.Attribute("ValueRank") ?? "Scalar";
                if (!s_valueRanks.TryGetValue(valueRank, out int rank)) throw new DesignException($"{where}: unknown ValueRank '{valueRank}'.");
                variable.ValueRank = rank;
                child = variable;
            }
            else
            {
                throw new DesignException($"Unsupported child element '{kind}' in {where}.");
            }
            // Every child gets Mandatory, and the design's ModellingRule attribute is never read.
            // The real compiler applies the rule the design gives, such as Optional.
            child.ModellingRuleId = ObjectIds.ModellingRule_Mandatory;
            return child;
        }

        private void Initialize(BaseInstanceState child, NodeId nodeId, string symbolicName)
        {
            child.Create(Context, nodeId, new QualifiedName(symbolicName, m_targetIndex), new LocalizedText(symbolicName), true);
            child.SymbolicName = symbolicName;
        }

        private NodeId NewNodeId(string id)
        {
            NodeId nodeId = new NodeId(id, m_targetIndex);
            if (!m_nodeIds.Add(nodeId)) throw new DesignException($"Duplicate symbolic name: the node id '{id}' is used twice.");
            return nodeId;
        }

        /// <summary>An ObjectType named by a QName: a standard one (OpcUa:...) or one of the design.</summary>
        private NodeId ResolveObjectType(XElement scope, string qname, string error)
        {
            XName name = Resolve(scope, qname);
            NodeId id = null;
            if (name.NamespaceName == UaNamespace) id = StandardId(typeof(ObjectTypeIds), name.LocalName);
            else if (name.NamespaceName == m_targetNamespace && m_types.TryGetValue(name.LocalName, out BaseObjectTypeState type)) id = type.NodeId;
            if (id == null) throw new DesignException($"{error} '{qname}'.");
            return id;
        }

        /// <summary>Resolves 'prefix:Name' through the xmlns declarations in scope; no prefix means the default (else the target) namespace.</summary>
        private XName Resolve(XElement scope, string qname)
        {
            int colon = qname.IndexOf(':');
            if (colon < 0)
            {
                XNamespace defaultNamespace = scope.GetDefaultNamespace();
                return XName.Get(qname, defaultNamespace == XNamespace.None ? m_targetNamespace : defaultNamespace.NamespaceName);
            }
            XNamespace ns = scope.GetNamespaceOfPrefix(qname.Substring(0, colon));
            if (ns == null) throw new DesignException($"Undeclared namespace prefix in '{qname}'.");
            return ns + qname.Substring(colon + 1);
        }

        /// <summary>The standard id of that name in ObjectTypeIds, VariableTypeIds or DataTypeIds, or null.</summary>
        private static NodeId StandardId(Type ids, string name) =>
            ids.GetField(name, BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as NodeId;

        private static string SymbolicName(XElement element, string what)
        {
            string value = (string)element.Attribute("SymbolicName");
            if (string.IsNullOrWhiteSpace(value)) throw new DesignException($"{what} has no SymbolicName.");
            int colon = value.IndexOf(':');
            return colon < 0 ? value : value.Substring(colon + 1);
        }

        private static LocalizedText Description(XElement element)
        {
            string text = (string)element.Element(Opc + "Description");
            return string.IsNullOrEmpty(text) ? null : new LocalizedText(text);
        }
    }
}
