/*
 * Groups a classed item's class values under a node named "Classes", with one class value handle
 * per entry in the item's ClassValues, each built by the factory.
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
    internal class ClassesNodeHandle : ItemNodeHandle
    {
        public ClassesNodeHandle(IClassedItem item)
            : base(item)
        {
        }

        protected override IEnumerable<INodeHandle> FetchChildren()
        {
            List<INodeHandle> children = new List<INodeHandle>();

            // Without a node manager, or when the item is not a classed item, the node has no
            // children.
            if (NodeManager != null && Item != null && Item as IClassedItem != null)
            {
                IClassedItem classedItem = Item as IClassedItem;
                foreach (IClassValue cv in classedItem.ClassValues)
                {
                    children.Add(Factory.CreateClassValueNodeHandle(SystemContext, NodeManager, classedItem, cv));
                }
            }

            return children;
        }

        public override string SymbolicName  
        {
            get { return "Classes"; }
        }

        public override string ItemIdentifier
        {
            // The identifier ends with "@", and each child class value appends its class name
            // after it.
            get { return base.ItemIdentifier + "@"; }
        }
    }
}
