// Stand-in for the data-model platform (Belnelia.*): a workspace file and a historian; not the vendor's code.
// Belnelia.BPC.Windows.Controls: opening a named workspace and the services over it.
using System;
using System.IO;
using System.Linq;
using Belnelia.Enterprise.Repository;
using Belnelia.Enterprise.Workspace;
using Belnelia.MmdmStandIn;

namespace Belnelia.BPC.Windows.Controls
{
  /// <summary>
  /// A connection to the workspace <c>&lt;workspaceName&gt;.xml</c> in the folder MMDM_WORKSPACES names
  /// (else the application's base folder).
  /// </summary>
  public class Connection
  {
    private readonly string m_workspaceName;

    public Connection(Belnelia.Enterprise.Workspace.Connection connection, string workspaceName)
    {
      m_workspaceName = workspaceName;
    }

    /// <summary>Reads the workspace file; throws when it is missing or malformed.</summary>
    public void Open()
    {
      string path = Path.Combine(WorkspaceFolder.Path, m_workspaceName + ".xml");
      IsConnected = false;
      try
      {
        Model = WorkspaceReader.Load(path);
      }
      catch (Exception x)
      {
        throw new InvalidOperationException($"Workspace '{m_workspaceName}' could not be opened from {path}: {x.Message}", x);
      }
      IsConnected = true;
    }

    public bool IsConnected { get; private set; }

    internal WorkspaceModel Model { get; private set; }

    internal void Close()
    {
      IsConnected = false;
    }
  }

  /// <summary>Repositories, controllers, identifier parsing and the active date of an open workspace.</summary>
  public class ControlServices
  {
    private readonly Connection m_connection;
    private readonly WorkspaceModel m_model;

    public ControlServices(Connection connection, DateTime activeDate)
    {
      if (connection == null || !connection.IsConnected)
        throw new InvalidOperationException("The workspace connection is not open.");
      m_connection = connection;
      m_model = connection.Model;
      ActiveDate = activeDate;
      Workspace = new WorkspaceInstance(m_model);
    }

    public DateTime ActiveDate { get; }

    public WorkspaceInstance Workspace { get; }

    /// <summary>When set, GetRepository gives null for a repository without items.</summary>
    public bool EnableCheckEmptyRepositories { get; set; }

    public IRepositoryController GetController(Type itemType)
    {
      return m_model.RepositoryFor(itemType)?.Controller;
    }

    public IRepository GetRepository(Type itemType)
    {
      Repo repo = m_model.RepositoryFor(itemType);
      return repo == null || (EnableCheckEmptyRepositories && repo.Count == 0) ? null : repo;
    }

    /// <summary>The items of the repository for that type as they are at the date (e.g. the hierarchies).</summary>
    public IRepositoryItemCollectionAt GetCollectionAt(Type collectionType, DateTime date)
    {
      Repo repo = m_model.RepositoryFor(collectionType);
      if (repo == null)
        return null;
      return new ItemCollectionAt(repo.Items
        .Select(item => item is ITimespanElement spanned ? spanned.At(date) : item)
        .Where(item => item != null).ToList());
    }

    /// <summary>The item, hierarchy, class, user or location that a <c>{Kind:ID}</c> text names, or null.</summary>
    public object ParseIdentifier(string identifier)
    {
      return m_model.Resolve(Identifier.Parse(identifier));
    }

    public void CloseConnection()
    {
      m_connection.Close();
    }
  }
}
