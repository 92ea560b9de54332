/*
 * Checks, through the shared fixture's session, that the started server links the hierarchies node
 * under the Objects folder and reports its build information. It also checks that the /install
 * command echoes the account it was given. The install test starts the executable as a separate
 * process and looks only at its standard output.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Opc.Ua;
using Xunit;

namespace Belnelia.BPC.OpcUa.Server.Tests
{
  [Collection("Server")]
  public class StartTests
  {
    private readonly ServerFixture m_fixture;

    public StartTests(ServerFixture fixture)
    {
      m_fixture = fixture;
    }

    [Fact]
    public void StartedServerLinksHierarchiesUnderObjects()
    {
      IList<ReferenceDescription> references;
      byte[] continuationPoint;
      // Browses forward along hierarchical references, subtypes included, with 0 as the result
      // limit, so the Organizes link to the hierarchies node is among the results.
      ServiceResult result = m_fixture.Session.Browse(ObjectIds.ObjectsFolder, BrowseDirection.Forward, ReferenceTypeIds.HierarchicalReferences, true, 0, out references, out continuationPoint);

      Assert.True(ServiceResult.IsGood(result));
      // Single fails the test if the hierarchies node is missing or listed twice.
      ReferenceDescription hierarchies = references.Single(r => r.BrowseName.Name == Namespaces.HierarchiesNodeName);
      Assert.Equal(new NodeId("Hierarchies", m_fixture.Ns), (NodeId)hierarchies.NodeId);
      // The build information the program loads is what the server reports (Server/ServerStatus/BuildInfo/ProductName).
      Assert.Equal("mMDM OPC UA Server", m_fixture.Read(new NodeId(2261)).Value);
    }

    [Theory]
    [InlineData("/username:svc", "/password:secret", "'svc' (password given)")]
    // "/password:" has no value, so it is kept whole as a key of its own and sets no password.
    [InlineData("/UserName:svc", "/password:", "'svc' (no password)")]
    public void InstallTakesTheAccountFromTheCommandLine(string userArgument, string passwordArgument, string expected)
    {
      string exe = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "AtOdmOpcUaServer.exe");
      ProcessStartInfo start = new ProcessStartInfo(exe, $"/install {userArgument} {passwordArgument}")
      {
        UseShellExecute = false,
        RedirectStandardOutput = true
      };
      using (Process process = Process.Start(start))
      {
        // The output is read to its end before WaitForExit, so a full output pipe cannot leave the
        // child process blocked while the test waits for it.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Contains(expected, output);
      }
    }
  }
}
