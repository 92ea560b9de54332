using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using Opc.Ua;
using Opc.Ua.Server;
using Xunit;

namespace Belnelia.BPC.OpcUa.Server.Tests
{
  /// <summary>
  /// Starts the server once, as Program does, against a copy of the sample workspace and an accounts
  /// file of its own; the program keeps its workspace in statics, so every test shares it.
  /// </summary>
  public sealed class ServerFixture : IDisposable
  {
    public const string User = "operator";
    public const string Password = "operator1";

    public ServerFixture()
    {
      WorkspaceFolder = Path.Combine(Path.GetTempPath(), "AtOdmOpcUaServer.Tests." + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(WorkspaceFolder);
      File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Default_File.xml"), WorkspacePath);
      File.WriteAllText(Path.Combine(WorkspaceFolder, "accounts.txt"), User + ":" + Password + "\n");
      Environment.SetEnvironmentVariable("MMDM_WORKSPACES", WorkspaceFolder);
      Environment.SetEnvironmentVariable("LOGON_ACCOUNTS", Path.Combine(WorkspaceFolder, "accounts.txt"));
      CompilerOutputFolder = ConfigurationManager.AppSettings["UaCompilerOutputPath"];
      if (Directory.Exists(CompilerOutputFolder))
        Directory.Delete(CompilerOutputFolder, true);

      Application = new MmdmApplicationInstance();
      Application.ApplicationType = ApplicationType.Server;
      Application.ConfigSectionName = "AtOdmOpcUaServer";
      Application.LoadApplicationConfiguration(false);
      Server = new MmdmOpcUaServer();
      Application.Start(Server);
      Session = Open(User, Password);
      IList<ReferenceDescription> references;
      byte[] continuationPoint;
      Session.Browse(ObjectIds.ObjectsFolder, BrowseDirection.Forward, ReferenceTypeIds.Organizes, true, 0, out references, out continuationPoint);
      Ns = references.Select(r => r.NodeId.NamespaceIndex).First(i => i != 0);
    }

    public string WorkspaceFolder { get; }
    public string WorkspacePath => Path.Combine(WorkspaceFolder, "Default_File.xml");
    public string CompilerOutputFolder { get; }
    public MmdmApplicationInstance Application { get; }
    public MmdmOpcUaServer Server { get; }

    /// <summary>A session of the listed user.</summary>
    public Session Session { get; }

    public Session Open(string user, string password)
    {
      return Server.ActivateSession(new UserNameIdentityToken { UserName = user, DecryptedPassword = password });
    }

    /// <summary>The hierarchies namespace index and a NodeId in it.</summary>
    public ushort Ns { get; }
    public NodeId Id(string identifier) => new NodeId(identifier, Ns);

    public DataValue Read(NodeId nodeId, uint attributeId = Attributes.Value)
    {
      return Session.Read(new[] { new ReadValueId { NodeId = nodeId, AttributeId = attributeId } })[0];
    }

    /// <summary>
    /// The program looks at the workspace's connection mode and version at most once a minute: this moves
    /// its next look to now instead of waiting.
    /// </summary>
    public void CheckWorkspaceNow()
    {
      Type system = typeof(MmdmNodeManager).Assembly.GetType("Belnelia.BPC.OpcUa.Server.UnderlyingSystem");
      foreach (string field in new[] { "m_nextWorkspaceCheckTime", "m_nextVersionCheckTime" })
        system.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);
    }

    public void Dispose()
    {
      Server.Stop();
      try { Directory.Delete(WorkspaceFolder, true); } catch (IOException) { }
    }
  }

  [CollectionDefinition("Server")]
  public class ServerCollection : ICollectionFixture<ServerFixture>
  {
  }
}
