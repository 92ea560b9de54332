/*
 * Lists chosen public properties of a repository item as child property nodes under a node named
 * "Properties". The item's runtime type is read by reflection, and only names on the allow list
 * pass. Names starting with "User" also need a user repository controller, read permission and a
 * user repository. "Version" needs a timespan element with a nonzero version ID. The type
 * definition depends on whether the item is an equipment definition.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Collections.Generic;
using Belnelia.BPC.Class;
using Belnelia.BPC.Equipment;
using Belnelia.Enterprise;
using Belnelia.Enterprise.Workspace;
using Opc.Ua;
using Opc.Ua.Server;
using DataDefinitionInterface = Belnelia.BPC.DataDefinition;
using Belnelia.BPC.DataDefinition;
using Belnelia.Enterprise.Repository;

namespace Belnelia.BPC.OpcUa.Server
{
    internal class ItemPropertiesNodeHandle : ItemNodeHandle
    {
        /// <summary>
        /// Allow list of property names, matched exactly and case-sensitively; listed names the
        /// runtime type lacks are never seen, and unlisted properties are never shown.
        /// </summary>
        StringCollection m_validProperties = new StringCollection() 
        { "Name", "ID", "Guid", "IsCategorized", "ItemCategory", "RepositoryItemType", "Description", "TimeCreated", 
            "UserCreated", "TimeBegin", "TimeEnd", "Version", "TimeLastChanged", "UserLastChanged", "EquipmentType","Location"};

        public ItemPropertiesNodeHandle(IRepositoryItem item)
            : base(item)
        {
        }

        protected override IEnumerable<INodeHandle> FetchChildren()
        {
            List<INodeHandle> children = new List<INodeHandle>();

            if (Item != null)
            {
                // Reflection lists the public instance properties of the item's runtime type, so
                // the children differ by item type.
                foreach (System.Reflection.PropertyInfo prop in Item.GetType().GetProperties())
                {
                    bool include = true;

                    if (m_validProperties.Contains(prop.Name))
                    {
                        //dependencies
                        if (prop.Name.StartsWith("User"))
                        {
                            include = false;
                            // A new UnderlyingSystem is built from the current SystemContext for
                            // each such property.
                            UnderlyingSystem underlyingSystem = new UnderlyingSystem(SystemContext);
                            IRepositoryController userController = underlyingSystem.ControlServices.GetController(typeof(Belnelia.BPC.User.IUserRepository));
                            if (userController != null)
                            {
                                bool enabled = true;
                                IAccessControl userAccessControl = userController as IAccessControl;
                                if (userAccessControl != null)
                                {
                                    // A controller that does no access control counts as readable;
                                    // one that does must grant Read to the caller.
                                    enabled = userAccessControl.AccessCheck(userController, StandardPermissionEnum.Read, false);
                                }
                                
                                if (enabled)
                                {
                                    // Even with access, the property is shown only if a user
                                    // repository can be obtained.
                                    include = underlyingSystem.ControlServices.GetRepository(typeof(Belnelia.BPC.User.IUserRepository)) != null;
                                }
                            }
                        }
                        else if (prop.Name.StartsWith("Version"))
                        {
                            ITimespanElement version = Item as ITimespanElement;
                            // An item that is not a timespan element, or has VersionID 0, gets no
                            // Version child.
                            include = (version != null && version.VersionID != 0);
                        }

                        if (include)
                        {
                            children.Add(Factory.CreateItemPropertyNodeHandle(SystemContext, NodeManager, prop.Name, Item));
                        }
                    }
                }
            }

            return children;
        }

        public override NodeId TypeDefinitionId
        {
            get
            {
                // Equipment definitions use the MMDM EquipmentType and other items use
                // RepositoryItemType. If the needed predefined node is not found, both fall back
                // to a plain folder type.
                if (Item != null && typeof(IEquipmentDefinition).IsAssignableFrom(Item.RepositoryItemType))
                {
                    NodeState node = NodeManager.FindPredefinedNode("EquipmentType", Namespaces.MmdmIndex);
                    if (node != null)
                    {
                        return node.NodeId;
                    }
                }
                else
                {
                    NodeState node = NodeManager.FindPredefinedNode("RepositoryItemType", Namespaces.MmdmIndex);
                    if (node != null)
                    {
                        return node.NodeId;
                    }
                }
                return ObjectTypeIds.FolderType;
            }
        }

        public override string SymbolicName
        {
            get { return "Properties"; }
        }

        public override string ItemIdentifier
        {
            get
            {
                // "#" marks the properties node, so "P" becomes "P#", distinct from the "@" used
                // for classes.
                return base.ItemIdentifier + "#";
            }
        }
        
    }
}
