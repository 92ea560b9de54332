/*
 * Exposes a class attribute whose value is a class value, or an array of class values, as a
 * browsable node. The constructor resolves the class value once through SetClassValue, and
 * FetchChildren, SymbolicName, ItemIdentifier and TypeDefinitionId all branch on that result and
 * on the array index. With a resolved class value, the children are the attributes of that value.
 * With no resolved value, the children are one node per non-null array element, each built with
 * its own index.
 */
using System;
using System.Collections.Generic;
using Opc.Ua;
using Belnelia.BPC.Class;
using Belnelia.BPC.DataDefinition;
using Belnelia.BPC.Calculation;
using Belnelia.Enterprise;
using Belnelia.Enterprise.Repository;
using Belnelia.BPC.Windows.Controls;

namespace Belnelia.BPC.OpcUa.Server
{
    internal class ClassAttributeClassValueNodeHandle : ItemNodeHandle
    {
        public IClassAttributeValue ClassAttribute { get { return this.m_classAttribute; } set { this.m_classAttribute = value; } }
        public int ArrayIndex { get { return this.m_arrayIndex; } set { this.m_arrayIndex = value; } }

        private IClassValue m_classValue = null;
        private IClassAttributeValue m_classAttribute = null;
        /// <summary>
        /// -1 marks a node that is not a single array element: either a non-array attribute or the
        /// container for a whole array.
        /// </summary>
        private int m_arrayIndex = -1;

        public ClassAttributeClassValueNodeHandle(IClassedItem classedItem, IClassAttributeValue classAttribute, int arrayIndex)
            : base (classedItem)
        {
            this.m_classAttribute = classAttribute;
            this.m_arrayIndex = arrayIndex;

            // Runs once here, so m_classValue reflects the attribute value at construction time.
            SetClassValue();
        }

        private void SetClassValue()
        {
            // An array attribute with index -1 leaves m_classValue null, which makes FetchChildren
            // list the array's elements instead of class attributes.
            if (this.m_classAttribute.ClassAttributeDefinition.IsArray)
            {
                if (this.m_arrayIndex >= 0)
                {
                    object attributeValue = null;
                    // Any exception while reading Value is swallowed, so m_classValue stays null.
                    try
                    {
                        attributeValue = this.m_classAttribute.Value;
                    }
                    catch
                    {
                    }

                    if (attributeValue is System.Array attrArray && attrArray.Length > 0)
                    {
                        // Becomes null when the element is not an IClassValue.
                        m_classValue = attrArray.GetValue(m_arrayIndex) as IClassValue;
                    }
                }
            }
            else
            {
                // Becomes null when the value is missing or is not an IClassValue.
                this.m_classValue = this.m_classAttribute.Value as IClassValue;
            }
        }

        protected override IEnumerable<INodeHandle> FetchChildren()
        {
            List<INodeHandle> children = new List<INodeHandle>();

            // Process class value nodes containing attribute values
            if (this.m_classValue != null)
            {
                foreach (IClassAttributeValue caValue in this.m_classValue.ClassAttributeValues)
                {
                    // Nodes for class types need to remain fixed over any value they contain, e.g. Package has fixed 'Status' class attribute,
                    // this will just be null if an instance is ever created but we need to add the node anyway
                    if (typeof(IClassDefinition).IsAssignableFrom(caValue.ClassAttributeDefinition.ValueType))
                    {
                        // Index -1 lets the child resolve its own value. If the child attribute is
                        // itself an array, the child acts as that array's container node.
                        children.Add(Factory.CreateClassAttributeClassValueNodeHandle(this.SystemContext, this.NodeManager, (IClassedItem)this.Item, caValue, -1));
                    }
                    else
                    {
                        // Attributes that are not class typed become ordinary attribute nodes.
                        children.Add(Factory.CreateClassAttributeNodeHandle(this.SystemContext, this.NodeManager, (IClassedItem)this.Item, caValue));
                    }
                }
            }
            // Class attribute is either a class value or an array of class values
            else if (this.m_classAttribute != null)
            {
                object attributeValue = null;
                try
                {
                    attributeValue = this.m_classAttribute.Value;
                }
                catch
                {
                }
                // This should be an array since we aren't expecting a value class definition!
                if (attributeValue is System.Array attrArray && attrArray.Length > 0)
                {
                    for (int i = 0; i < attrArray.Length; i++)
                    {
                        // Null elements are skipped, but each child keeps its real position. For
                        // example, with three elements where element 1 is null, children are
                        // created for indexes 0 and 2 only.
                        if (attrArray.GetValue(i) != null)
                        {
                            children.Add(Factory.CreateClassAttributeClassValueNodeHandle(SystemContext,
                            NodeManager, (IClassedItem)Item, this.m_classAttribute, i));
                        }
                    }
                }
            }

            return children;
        }

        public override string SymbolicName
        {
            get
            {
                if (this.m_arrayIndex >= 0)
                {
                    // An element node is named after its attribute plus its index; for example,
                    // "Contaminants" at index 2 gives "Contaminants[2]".
                    return this.m_classAttribute.ClassAttributeDefinition.Name + (this.m_arrayIndex < 0 ? "" : "[" + this.m_arrayIndex.ToString() + "]");
                }

                if (this.m_classAttribute.ClassAttributeDefinition.IsArray)
                {
                    // The container for a whole array gets a "[]" suffix, so its name differs from
                    // the names of its element nodes.
                    return this.m_classAttribute.ClassAttributeDefinition.Name + "[]";
                }

                return this.m_classAttribute.ClassAttributeDefinition.Name;
            }
        }

        public override string ItemIdentifier
        {
            get
            {
                if (this.m_arrayIndex >= 0)
                {
                    // Appends "@", the attribute's full name and the element index to the owning
                    // item's identifier. Each element therefore gets a distinct identifier.
                    return base.ItemIdentifier + "@" + this.m_classAttribute.FullName + (this.m_arrayIndex < 0 ? "" : "[" + this.m_arrayIndex.ToString() + "]");
                }

                if (this.m_classAttribute.ClassAttributeDefinition.IsArray)
                {
                    return base.ItemIdentifier + "@" + this.m_classAttribute.FullName + "[]";
                }

                return base.ItemIdentifier + "@" + this.m_classAttribute.FullName;
            }
        }

        public override NodeId TypeDefinitionId
        {
            get 
            {
                // Map class value nodes to the type node of their value class (i.e. arrays and class values i.e Material.Contaminants.K)
                if (this.m_classValue != null)
                {
                    // Looks up a predefined node named after the value's class definition with
                    // "Type" appended. If there is no class value or no such node, the base type
                    // definition is used.
                    NodeState node = this.NodeManager.FindPredefinedNode(this.m_classValue.ClassDefinition.Name + "Type", Namespaces.MmdmIndex);
                    if (node != null)
                    {
                        return node.NodeId;
                    }
                }

                return base.TypeDefinitionId;
            }
        }
    }
}
