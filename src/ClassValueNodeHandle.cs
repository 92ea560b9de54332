/*
 * Shows one class value of a classed item as a browsable node whose children are that class's
 * attribute values. Attributes whose value type is a class definition become class-valued
 * attribute handles, created with index -1. All other attributes become plain attribute handles,
 * and the factory creates both kinds. The type definition is a predefined node found by the class
 * name with "Type" appended, with the base type as a fallback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Belnelia.BPC.Class;
using Belnelia.Enterprise;
using Belnelia.Enterprise.Workspace;
using Opc.Ua;
using Opc.Ua.Server;
using DataDefinitionInterface = Belnelia.BPC.DataDefinition;
using Belnelia.BPC.DataDefinition;
using Belnelia.Enterprise.Repository;

namespace Belnelia.BPC.OpcUa.Server
{
    internal class ClassValueNodeHandle : ItemNodeHandle
    {
        private IClassValue m_classValue;

        public ClassValueNodeHandle(IClassedItem classedItem, IClassValue classValue)
            : base(classedItem)
        {
            m_classValue = classValue;
        }

        protected override IEnumerable<INodeHandle> FetchChildren()
        {
            List<INodeHandle> children = new List<INodeHandle>();

            // A null class value yields no children; SymbolicName and ItemIdentifier still read it
            // directly.
            if (m_classValue != null)
            {
                foreach (IClassAttributeValue av in m_classValue.ClassAttributeValues)
                {
                   // The attribute's value type decides the handle kind: anything assignable to a
                   // class definition nests a further class value.
                   if (typeof(IClassDefinition).IsAssignableFrom(av.ClassAttributeDefinition.ValueType))
                    {
                        children.Add(Factory.CreateClassAttributeClassValueNodeHandle(SystemContext, NodeManager, Item as IClassedItem, av, -1));
                    }
                    else
                    {
                        children.Add(Factory.CreateClassAttributeNodeHandle(SystemContext, NodeManager, Item as IClassedItem, av));
                    }
                }
            }

            return children;
        }

        public override string SymbolicName  
        {
            get { return m_classValue.ClassDefinition.Name; }
        }

        public override string ItemIdentifier
        {
            // The class name follows the "@" that ClassesNodeHandle leaves at the end of its
            // identifier: "P@" becomes "P@C" for class "C".
            get { return base.ItemIdentifier + "@" + m_classValue.ClassDefinition.Name; }
        }

        public override NodeId TypeDefinitionId
        {
            get
            {
                if (m_classValue != null)
                {
                    // A class named "C" looks up the predefined node "CType" in the MMDM
                    // namespace; if it is not found, the base type is used.
                    NodeState node = NodeManager.FindPredefinedNode(m_classValue.ClassDefinition.Name+"Type", Namespaces.MmdmIndex);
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
