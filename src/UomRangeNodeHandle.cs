/*
 * Handle for the EURange property of a class attribute, holding base and range numbers as a node
 * in the Hierarchies namespace.
 */
using Belnelia.BPC.Class;
using Opc.Ua;

namespace Belnelia.BPC.OpcUa.Server
{
  class UomRangeNodeHandle : ClassAttributeNodeHandle
  {
    public UomRangeNodeHandle(IClassedItem classedItem, IClassAttributeValue classAttrib, double uomBase, double uomRange) : base(classedItem, classAttrib)
    {
      UomBase = uomBase;
      UomRange = uomRange;
    }

    public override string ToString() { return "EURange"; }
    public double UomBase { get; set; }
    public double UomRange { get; set; }

    public override NodeState NodeState
    {
      get
      {
        // Created by the factory on first read and then cached; unlike the units handle, it passes
        // a null node manager.
        if (Node == null)
          Node = Factory.CreateUomRangePropertyState(this, null);
        return Node;
      }
    }
    public override string SymbolicName => ToString();
    
    internal override string Namespace => Namespaces.HierarchiesNamespaceUri;
    internal override ushort NamespaceIndex => Namespaces.HierarchiesIndex;

    public override string ItemIdentifier
    {
      // The R prefix keeps this id apart from the U-prefixed units node built on the same base id;
      // base X gives RX.
      get { return "R" + base.ItemIdentifier; }
    }
  }
}
