/*
 * Checks how the server follows edits to the shared workspace. Raising the model version should
 * rewrite ModelVersion.dat and give equipment 2 a Valve child of type ValveType. A Published
 * connection mode in Aliases.xml should switch the server to Published.xml, which it reopens when
 * that file's version changes. Both tests restore the original workspace text in finally.
 * CheckWorkspaceNow clears the wait between the server's looks at the workspace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Opc.Ua;
using Xunit;

namespace Belnelia.BPC.OpcUa.Server.Tests
{
  [Collection("Server")]
  public class WorkspaceChangeTests
  {
    private readonly ServerFixture m_fixture;

    public WorkspaceChangeTests(ServerFixture fixture)
    {
      m_fixture = fixture;
    }

    [Fact]
    public void RaisedVersionReopensTheWorkspaceAndRebuildsTheModel()
    {
      string original = File.ReadAllText(m_fixture.WorkspacePath);
      // After the major version is raised, this file is expected to read "2.0".
      string versionFile = Path.Combine(m_fixture.CompilerOutputFolder, "ModelVersion.dat");
      try
      {
        XDocument workspace = XDocument.Parse(original);
        // Raises major to 2, adds class Valve (id 3) with an Int32 attribute Size, and gives
        // equipment 2 a Valve value of Size 80.
        workspace.Root.Element("Version").SetAttributeValue("major", "2");
        workspace.Root.Element("Classes").Add(new XElement("Class", new XAttribute("id", "3"), new XAttribute("name", "Valve"),
          new XElement("Attribute", new XAttribute("name", "Size"), new XAttribute("type", "Int32"))));
        workspace.Root.Element("Items").Elements("Equipment").Single(e => (string)e.Attribute("id") == "2")
          .Add(new XElement("ClassValue", new XAttribute("class", "Valve"), new XElement("Value", new XAttribute("name", "Size"), "80")));
        workspace.Save(m_fixture.WorkspacePath);

        // The program checks the version at most once a minute, on the next use of the workspace.
        DateTime deadline = DateTime.UtcNow.AddSeconds(90);
        // Polls every 2 s for up to 90 s; each read of equipment 2's name is a use of the
        // workspace, which lets the version check run.
        while (File.ReadAllText(versionFile) != "2.0" && DateTime.UtcNow < deadline)
        {
          Thread.Sleep(2000);
          m_fixture.Read(m_fixture.Id("{Equipment:2}@!Name"));
        }
        Assert.Equal("2.0", File.ReadAllText(versionFile));

        // The compiled type nodes are reloaded when the server sees the new file.
        NodeId typeDefinition = ValveTypeDefinition();
        // Tries up to 20 times, 500 ms apart, until Valve's type definition has a string
        // identifier, which the test takes as the reloaded type node.
        for (int i = 0; i < 20 && typeDefinition.IdType != IdType.String; i++)
        {
          Thread.Sleep(500);
          typeDefinition = ValveTypeDefinition();
        }
        // Reading ValveType as the display name confirms that the new class became a type node.
        Assert.Equal("ValveType", m_fixture.Read(typeDefinition, Attributes.DisplayName).Value.ToString());
      }
      finally
      {
        File.WriteAllText(m_fixture.WorkspacePath, original);
      }
    }

    [Fact]
    public void PublishedWorkspaceIsReopenedAfterItsVersionChanges()
    {
      string original = File.ReadAllText(m_fixture.WorkspacePath);
      string published = Path.Combine(m_fixture.WorkspaceFolder, "Published.xml");
      NodeId description = m_fixture.Id("{Equipment:2}@!Description");
      try
      {
        // The default connection mode switches the server to Published.xml.
        File.WriteAllText(published, original.Replace("Spare feed pump", "Published spare"));
        File.WriteAllText(Path.Combine(m_fixture.WorkspaceFolder, "Aliases.xml"), "<Aliases><Defaults connectionMode=\"Published\"/></Aliases>");
        m_fixture.CheckWorkspaceNow();
        Assert.Equal("Published spare", m_fixture.Read(description).Value);

        // Raises this file's major version to 4 and changes the text again; the read after
        // CheckWorkspaceNow should show the new text only once the file is reopened.
        File.WriteAllText(published, original.Replace("Spare feed pump", "Published spare 4.0").Replace("<Version major=\"1\"", "<Version major=\"4\""));
        m_fixture.CheckWorkspaceNow();
        Assert.Equal("Published spare 4.0", m_fixture.Read(description).Value);
      }
      finally
      {
        // The server stays with Published.xml: from here on it names the shared workspace copy (a hard
        // link, as Mono's FileInfo does not follow a symbolic one).
        File.Delete(published);
        // Links Published.xml to the fixture's Default_File.xml, so later tests read the shared
        // workspace through the file the server now uses.
        using (Process link = Process.Start(new ProcessStartInfo("ln", $"\"{m_fixture.WorkspacePath}\" \"{published}\"") { UseShellExecute = false }))
          link.WaitForExit();
        m_fixture.CheckWorkspaceNow();
        // Makes the server take up the linked file before the next test runs.
        m_fixture.Read(description);
      }
    }

    /// <summary>
    /// Browses equipment 2's children and returns the type definition of the one named Valve;
    /// Single fails the test unless exactly one such child exists.
    /// </summary>
    private NodeId ValveTypeDefinition()
    {
      IList<ReferenceDescription> references;
      byte[] continuationPoint;
      m_fixture.Session.Browse(m_fixture.Id("{Equipment:2}@"), BrowseDirection.Forward, ReferenceTypeIds.HierarchicalReferences, true, 0, out references, out continuationPoint);
      return (NodeId)references.Single(r => r.BrowseName.Name == "Valve").TypeDefinition;
    }
  }
}
