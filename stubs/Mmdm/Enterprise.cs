// Stand-in for the data-model platform (Belnelia.*): a workspace file and a historian; not the vendor's code.
// Belnelia.Enterprise, .Repository and .Workspace: identifiers, repositories, access control, the
// alias configuration and the workspace's version.
using System;
using System.Collections;
using System.IO;
using System.Xml.Linq;
using Belnelia.MmdmStandIn;

namespace Belnelia.Enterprise
{
  public enum StandardPermissionEnum { Read }

  /// <summary>Implemented by repository controllers: is the permission granted?</summary>
  public interface IAccessControl
  {
    bool AccessCheck(object securedObject, StandardPermissionEnum permission, bool throwOnDenied);
  }

  /// <summary>Identifies a repository item; its text is <c>{Kind:ID}</c>.</summary>
  public interface IIdentifier { }

  /// <summary>Value type of URI attributes.</summary>
  public interface IUriValue { }
}

namespace Belnelia.Enterprise.Repository
{
  public interface IRepository { }

  public interface IRepositoryController { }

  public interface IRepositoryItem
  {
    string Name { get; }
    Type RepositoryItemType { get; }
    IIdentifier CreateIdentifier();
  }

  public interface IRepositoryItemCollectionAt : IEnumerable { }

  public interface IRepositoryQueryProcessor
  {
    object Find(Type itemType, int id);
  }

  public interface ITimespanElement
  {
    int VersionID { get; }
    IRepositoryItem At(DateTime date);
  }

  public interface IAuditedTimespanElement
  {
    DateTime TimeLastChanged { get; }
  }

  public interface IReflectedPropertyCategory
  {
    string PropertyName { get; }
    string CategoryName { get; }
  }
}

namespace Belnelia.Enterprise.Workspace
{
  public enum ConfigurationType { USER }

  /// <summary>How a workspace is reached; File is the stand-in's plain workspace file.</summary>
  public enum WorkspaceConnectionType { File, Published, PublishedServer }

  public class Connection
  {
    public Connection() { }
  }

  /// <summary>
  /// Reads <c>Aliases.xml</c> in the workspace folder: <c>&lt;Aliases&gt;&lt;Defaults connectionMode="Published"/&gt;&lt;/Aliases&gt;</c>.
  /// Without the file (or a readable mode) the defaults are not initialised.
  /// </summary>
  public class AliasConfiguration
  {
    public AliasConfiguration(ConfigurationType configurationType)
    {
      string path = Path.Combine(WorkspaceFolder.Path, "Aliases.xml");
      if (!File.Exists(path))
        return;
      try
      {
        string mode = (string)XDocument.Load(path).Root?.Element("Defaults")?.Attribute("connectionMode");
        if (mode != null && Enum.IsDefined(typeof(WorkspaceConnectionType), mode))
        {
          DefaultWorkspaceConnectionMode = (WorkspaceConnectionType)Enum.Parse(typeof(WorkspaceConnectionType), mode);
          AreDefaultsInitialized = true;
        }
      }
      catch (Exception)
      {
        // An unreadable file leaves the defaults uninitialised.
      }
    }

    public bool AreDefaultsInitialized { get; }

    public WorkspaceConnectionType DefaultWorkspaceConnectionMode { get; }
  }

  /// <summary>The open workspace: its version (as the file states it now) and its services.</summary>
  public class WorkspaceInstance
  {
    private readonly WorkspaceModel m_model;

    internal WorkspaceInstance(WorkspaceModel model)
    {
      m_model = model;
    }

    public WorkspaceVersionInformation WorkspaceVersionInformation => m_model.ReadVersion();

    /// <summary>A service of the workspace by its type (IDataDefinitionAdmin), or null.</summary>
    public object Find(Type serviceType)
    {
      return serviceType != null && serviceType.IsInstanceOfType(m_model.Admin) ? m_model.Admin : null;
    }
  }

  public class WorkspaceVersionInformation
  {
    internal WorkspaceVersionInformation(int major, int minor, string name)
    {
      MajorVersion = major;
      MinorVersion = minor;
      VersionName = name;
    }

    public int MajorVersion { get; }
    public int MinorVersion { get; }
    public string VersionName { get; }
  }
}
