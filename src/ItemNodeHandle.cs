using System.Collections.Generic;
using Opc.Ua;
using Belnelia.BPC.Class;
using Belnelia.Enterprise.Repository;

namespace Belnelia.BPC.OpcUa.Server
{
  /// <summary>
  /// Handle of a node that stands for a repository item in the hierarchies namespace; the item's
  /// properties, classes and attributes derive from it and append to its identifier.
  /// </summary>
  public class ItemNodeHandle : MmdmNodeHandle
  {
    public ItemNodeHandle(IRepositoryItem item)
    {
      Item = item;
    }

    public IRepositoryItem Item { get; private set; }

    internal override string Namespace => Namespaces.HierarchiesNamespaceUri;

    internal override ushort NamespaceIndex => Namespaces.HierarchiesIndex;

    public override string SymbolicName => Item != null ? Item.Name : base.SymbolicName;

    public override string ItemIdentifier => Item != null ? Item.CreateIdentifier().ToString() : base.ItemIdentifier;

    /// <summary>
    /// The node is readable; the user may read it when the item's controller grants Read to the
    /// session's user.
    /// </summary>
    internal void GetAccessLevel(ISystemContext context, ref byte userAccessLevel, ref byte accessLevel)
    {
      accessLevel = AccessLevels.CurrentRead;
      userAccessLevel = new UnderlyingSystem(context).CheckReadAccess(Item, true) ? AccessLevels.CurrentRead : (byte)0;
    }

    protected override IEnumerable<INodeHandle> FetchChildren()
    {
      List<INodeHandle> result = new List<INodeHandle>();
      if (Item != null)
      {
        result.Add(Factory.CreateItemPropertiesNodeHandle(SystemContext, NodeManager, Item));
        UnderlyingSystem underlyingSystem = new UnderlyingSystem(SystemContext);
        IRepository classRepository = underlyingSystem.ControlServices.GetRepository(typeof(IClassDefinition));
        if (classRepository != null && Item is IClassedItem classedItem
            && UnderlyingSystem.GetVisibleClasses(classedItem, classRepository).Count > 0)
        {
          result.Add(Factory.CreateItemClassesNodeHandle(SystemContext, NodeManager, classedItem));
        }
      }
      return result;
    }
  }
}
