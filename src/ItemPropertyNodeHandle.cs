/*
 * Shows one named property of a repository item as a leaf variable node. The factory builds its
 * state on first access and then caches it. The property name serves as both its symbolic name and
 * the last part of its identifier.
 */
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
    internal class ItemPropertyNodeHandle : ItemNodeHandle
    {
        private string m_propertyName;
		public string PropertyName
		{
			get { return m_propertyName; }
			set { m_propertyName = value; }
		}

        public ItemPropertyNodeHandle(string propertyName, IRepositoryItem item)
            : base(item)
        {
            m_propertyName = propertyName;
        }
     
        /// <summary>
        /// A single property has no children to browse.
        /// </summary>
        protected override IEnumerable<INodeHandle> FetchChildren()
        {
            List<INodeHandle> children = new List<INodeHandle>();
           
            return children;
        }

        internal override NodeClass GetNodeClass()
        {
            return NodeClass.Variable;
        }

		public override NodeState NodeState
		{ 
			get
			{
			    // The factory runs once and its result is cached in Node; if it returns null, the
			    // next access tries again.
			    if (Node == null)
			    {
                    Node = Factory.CreateItemPropertyState(this, NodeManager);
			    }

				return Node;
			}
		}
     
        public override string SymbolicName
        {
			get { return m_propertyName; }
        }

        public override string ItemIdentifier
        {
            get
            {
				// "@!" separates the property name, so item "P" with property "Name" gives
				// "P@!Name", which cannot clash with the "@" class identifiers.
				return base.ItemIdentifier + "@!" + m_propertyName;
            }
        }
    }
}
