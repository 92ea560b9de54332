/*
 * Handle for the EngineeringUnits property of a class attribute, holding the unit text as a node
 * in the Hierarchies namespace.
 */
using Belnelia.BPC.Class;
using Opc.Ua;

namespace Belnelia.BPC.OpcUa.Server
{
  class UomNodeHandle : ClassAttributeNodeHandle
  {
    public UomNodeHandle(IClassedItem classedItem, IClassAttributeValue classAttrib, string uomText) : base(classedItem, classAttrib)
    {
      UomText = uomText;
    }

    public string UomText { get; set; }

    public override string ToString() { return "EngineeringUnits"; }

    public override NodeState NodeState
    {
      get
      {
        // Built by the factory with this handle and the node manager on first read, then cached.
        if (Node == null)
          Node = Factory.CreateUomPropertyState(this, NodeManager);
        return Node;
      }
    }
    public override string SymbolicName => ToString();        
    internal override string Namespace => Namespaces.HierarchiesNamespaceUri;
    internal override ushort NamespaceIndex => Namespaces.HierarchiesIndex;

    public override string ItemIdentifier
    {
      // The U prefix keeps this id apart from the R-prefixed range node built on the same base id;
      // base X gives UX.
      get { return "U" + base.ItemIdentifier; }
    }
  }
}
