/*
 * Checks that type nodes made by the OPC UA model compiler are served, and that recompiling a
 * changed design while the server runs makes a new type appear. The path of the nodes file is
 * found by reflection and its bytes are saved. The compiler then rewrites the file, and the test
 * polls through the fixture until the new type reads Good. Finally the saved bytes are written
 * back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Opc.Ua;
using Xunit;

namespace Belnelia.BPC.OpcUa.Server.Tests
{
  [Collection("Server")]
  public class ModelCompilerTests
  {
    /// <summary>
    /// Reflection reaches a static property on a type this code does not reference directly; if the
    /// type or the property is not found, the chained call throws NullReferenceException.
    /// </summary>
    private static string PredefinedNodesFile => (string)typeof(MmdmNodeManager).Assembly.GetType("Belnelia.BPC.OpcUa.Server.UnderlyingSystem")
      .GetProperty("PredefinedNodesFilePath").GetValue(null);
    private readonly ServerFixture m_fixture;

    public ModelCompilerTests(ServerFixture fixture)
    {
      m_fixture = fixture;
    }

    private NodeId TypeDefinitionOf(string parent, string browseName)
    {
      IList<ReferenceDescription> references;
      byte[] continuationPoint;
      // Browses hierarchical references and their subtypes from the parent; Single fails unless
      // exactly one child has the browse name.
      Assert.True(ServiceResult.IsGood(m_fixture.Session.Browse(m_fixture.Id(parent), BrowseDirection.Forward, ReferenceTypeIds.HierarchicalReferences, true, 0, out references, out continuationPoint)));
      return (NodeId)references.Single(r => r.BrowseName.Name == browseName).TypeDefinition;
    }

    [Fact]
    public void CompiledTypeNodesAreLoadedAndReloadedWhenTheFileChanges()
    {
      string folder = m_fixture.CompilerOutputFolder;
      Assert.True(File.Exists(Path.Combine(folder, "Belnelia.BPC.OpcUa.Model.xml")));
      Assert.True(File.Exists(PredefinedNodesFile));
      Assert.True(File.Exists(Path.Combine(folder, "ModelVersion.dat")));

      NodeId pumpType = TypeDefinitionOf("{Equipment:1}@", "Pump");
      Assert.Equal(new QualifiedName("PumpType", pumpType.NamespaceIndex), m_fixture.Read(pumpType, Attributes.BrowseName).Value);
      Assert.Equal(NodeClass.ObjectType, m_fixture.Read(pumpType, Attributes.NodeClass).Value);
      // The Properties child of a hierarchy node is typed EquipmentType, in the same namespace as
      // PumpType.
      NodeId equipmentType = TypeDefinitionOf("^{Hierarchy:1}Site/Feed/P-101", "Properties");
      Assert.Equal(new QualifiedName("EquipmentType", pumpType.NamespaceIndex), m_fixture.Read(equipmentType, Attributes.BrowseName).Value);

      // The compiler rewrites the file from a design with one more type; the running server loads it.
      NodeId probeType = new NodeId("ProbeType", pumpType.NamespaceIndex);
      Assert.Equal(StatusCodes.BadNodeIdUnknown, m_fixture.Read(probeType, Attributes.BrowseName).StatusCode);
      string design = Path.Combine(m_fixture.WorkspaceFolder, "ProbeDesign.xml");
      // The design is the compiler's own model file with one extra object type inserted before the
      // closing element.
      File.WriteAllText(design, File.ReadAllText(Path.Combine(folder, "Belnelia.BPC.OpcUa.Model.xml"))
        .Replace("</opc:ModelDesign>", "<opc:ObjectType SymbolicName=\"ProbeType\" BaseType=\"OpcUa:BaseObjectType\"/></opc:ModelDesign>"));
      // The original bytes are written back in finally, so later tests see the types without
      // ProbeType.
      byte[] original = File.ReadAllBytes(PredefinedNodesFile);
      try
      {
        ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Opc.Ua.ModelCompiler.exe"), $"-d2 \"{design}\" -cg \"x.csv\" -o \"{folder}\" -console")
        {
          UseShellExecute = false,
          RedirectStandardError = true
        };
        using (Process process = Process.Start(start))
        {
          // Any compiler error text fails the test. Reading it before WaitForExit keeps the pipe
          // from filling.
          Assert.Equal("", process.StandardError.ReadToEnd());
          process.WaitForExit();
        }

        DataValue value = null;
        // Polls every 100 ms for up to 10 s while the server picks up the file. On timeout, value
        // holds the last failed read and the next assertion fails.
        for (Stopwatch watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < 10000; Thread.Sleep(100))
        {
          value = m_fixture.Read(probeType, Attributes.BrowseName);
          if (StatusCode.IsGood(value.StatusCode))
            break;
        }
        Assert.Equal(new QualifiedName("ProbeType", pumpType.NamespaceIndex), value.Value);
      }
      finally
      {
        File.WriteAllBytes(PredefinedNodesFile, original);
      }
    }
  }
}
