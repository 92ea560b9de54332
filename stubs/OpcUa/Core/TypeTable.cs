// Stand-in for the OPC UA .NET SDK (Opc.Ua): written from the program's callers; not the SDK's code.
// TypeTable: the server's type tree (IServerInternal.TypeTree), preloaded with the standard types the program asks about.
using System.Collections.Generic;

namespace Opc.Ua
{
    /// <summary>
    /// Subtype relations of data types, reference types, object types and variable types. A new table
    /// knows the standard types; the server adds others (e.g. the loaded ObjectTypes) with AddSubtype.
    /// </summary>
    public class TypeTable
    {
        private class TypeEntry
        {
            public NodeId SuperTypeId;
        }

        private readonly Dictionary<NodeId, TypeEntry> m_types = new Dictionary<NodeId, TypeEntry>();
        private readonly object m_lock = new object();

        public TypeTable()
        {
            // data types: the numbers among the variables' data types (the program asks which are a Number)
            Add(DataTypeIds.Integer, DataTypeIds.Number);
            Add(DataTypeIds.Double, DataTypeIds.Number);
            foreach (NodeId id in new[] { DataTypeIds.Int16, DataTypeIds.Int32, DataTypeIds.Int64 })
                Add(id, DataTypeIds.Integer);

            // reference types
            AddReferenceSubtype(ReferenceTypeIds.References, null, new QualifiedName("References"));
            AddReferenceSubtype(ReferenceTypeIds.HierarchicalReferences, ReferenceTypeIds.References, new QualifiedName("HierarchicalReferences"));
            AddReferenceSubtype(ReferenceTypeIds.NonHierarchicalReferences, ReferenceTypeIds.References, new QualifiedName("NonHierarchicalReferences"));
            AddReferenceSubtype(ReferenceTypeIds.HasChild, ReferenceTypeIds.HierarchicalReferences, new QualifiedName("HasChild"));
            AddReferenceSubtype(ReferenceTypeIds.Organizes, ReferenceTypeIds.HierarchicalReferences, new QualifiedName("Organizes"));
            AddReferenceSubtype(ReferenceTypeIds.HasEventSource, ReferenceTypeIds.HierarchicalReferences, new QualifiedName("HasEventSource"));
            AddReferenceSubtype(ReferenceTypeIds.HasNotifier, ReferenceTypeIds.HasEventSource, new QualifiedName("HasNotifier"));
            AddReferenceSubtype(ReferenceTypeIds.Aggregates, ReferenceTypeIds.HasChild, new QualifiedName("Aggregates"));
            AddReferenceSubtype(ReferenceTypeIds.HasSubtype, ReferenceTypeIds.HasChild, new QualifiedName("HasSubtype"));
            AddReferenceSubtype(ReferenceTypeIds.HasComponent, ReferenceTypeIds.Aggregates, new QualifiedName("HasComponent"));
            AddReferenceSubtype(ReferenceTypeIds.HasProperty, ReferenceTypeIds.Aggregates, new QualifiedName("HasProperty"));
            AddReferenceSubtype(ReferenceTypeIds.HasModellingRule, ReferenceTypeIds.NonHierarchicalReferences, new QualifiedName("HasModellingRule"));
            AddReferenceSubtype(ReferenceTypeIds.HasEncoding, ReferenceTypeIds.NonHierarchicalReferences, new QualifiedName("HasEncoding"));
            AddReferenceSubtype(ReferenceTypeIds.HasTypeDefinition, ReferenceTypeIds.NonHierarchicalReferences, new QualifiedName("HasTypeDefinition"));

            // object types: the base of the loaded ObjectTypes
            Add(ObjectTypeIds.BaseObjectType, null);
        }

        private void Add(NodeId typeId, NodeId superTypeId) => AddSubtype(typeId, superTypeId);

        public bool IsKnown(NodeId typeId)
        {
            if (typeId is null) return false;
            lock (m_lock) return m_types.ContainsKey(typeId);
        }

        /// <summary>Registers (or re-registers) a type with its supertype (null for a root type).</summary>
        public void AddSubtype(NodeId subTypeId, NodeId superTypeId)
        {
            if (NodeId.IsNull(subTypeId)) return;
            lock (m_lock)
            {
                if (!m_types.TryGetValue(subTypeId, out TypeEntry entry)) m_types[subTypeId] = entry = new TypeEntry();
                entry.SuperTypeId = NodeId.IsNull(superTypeId) ? null : superTypeId;
            }
        }

        /// <summary>Registers a reference type with its supertype (nothing asks for its browse name).</summary>
        public void AddReferenceSubtype(NodeId subTypeId, NodeId superTypeId, QualifiedName browseName)
        {
            if (NodeId.IsNull(subTypeId)) return;
            AddSubtype(subTypeId, superTypeId);
        }

        /// <summary>Registers a data type that has an encoding node (nothing asks for the encodings, so they are not kept).</summary>
        public void AddEncoding(NodeId dataTypeId, NodeId encodingId)
        {
            if (NodeId.IsNull(dataTypeId) || NodeId.IsNull(encodingId)) return;
            lock (m_lock)
            {
                if (!m_types.TryGetValue(dataTypeId, out TypeEntry entry)) m_types[dataTypeId] = entry = new TypeEntry();
            }
        }

        /// <summary>The supertype, or null for a root or unknown type.</summary>
        public NodeId FindSuperType(NodeId typeId)
        {
            if (typeId is null) return null;
            lock (m_lock) return m_types.TryGetValue(typeId, out TypeEntry entry) ? entry.SuperTypeId : null;
        }

        /// <summary>True when subTypeId is superTypeId or derives from it.</summary>
        public bool IsTypeOf(NodeId subTypeId, NodeId superTypeId)
        {
            if (NodeId.IsNull(subTypeId) || NodeId.IsNull(superTypeId)) return false;
            lock (m_lock)
            {
                NodeId current = subTypeId;
                for (int depth = 0; current != null && depth < 64; depth++)
                {
                    if (current == superTypeId) return true;
                    current = m_types.TryGetValue(current, out TypeEntry entry) ? entry.SuperTypeId : null;
                }
            }
            return false;
        }
    }
}
