/*
 * Holds the server's three namespace URIs and node names, and pairs each URI with a namespace
 * index by array position: slot 0 is MMDM, 1 is Hierarchies and 2 is Components.
 */
namespace Belnelia.BPC.OpcUa.Server
{
  public static class Namespaces
  {
    public const string MmdmNamespaceUri = "http://belnelia.com/MMDM/UA/Server";
    public const string HierarchiesNamespaceUri = "http://belnelia.com/MMDM/UA/Server/Hierarchies";
    public const string ComponentsNamespaceUri = "http://belnelia.com/MMDM/UA/Server/Components";

    public const string HierarchiesNodeName = "Hierarchies";
    public const string ComponentsNodeName = "Components";

    /// <summary>
    /// The indexes start at zero and are writable internally; the Index properties below only read
    /// these slots, so they return whatever was stored last.
    /// </summary>
    internal static ushort[] NamespaceIndex = new ushort[3];
    internal static string[] NamespaceUris = new string[3] { MmdmNamespaceUri, HierarchiesNamespaceUri, ComponentsNamespaceUri };

    internal static string MmdmNamespace => NamespaceUris[0];
    internal static string HierarchiesNamespace => NamespaceUris[1];
    internal static string ComponentsNamespace => NamespaceUris[2];

    internal static ushort MmdmIndex => NamespaceIndex[0];
    internal static ushort HierarchiesIndex => NamespaceIndex[1];
    internal static ushort ComponentsIndex => NamespaceIndex[2];

  }
}
