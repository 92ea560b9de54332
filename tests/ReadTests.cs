/*
 * Reads attributes of nodes built from the workspace and checks the values, conversions and error
 * statuses the server returns. The Read helper sends one ReadValueId per pair in a single call,
 * and single reads go through the fixture. The error theory edits the workspace file by find and
 * replace for one read, then writes the original back before asserting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Opc.Ua;
using Xunit;

namespace Belnelia.BPC.OpcUa.Server.Tests
{
  [Collection("Server")]
  public class ReadTests
  {
    private readonly ServerFixture m_fixture;

    public ReadTests(ServerFixture fixture)
    {
      m_fixture = fixture;
    }

    private IList<DataValue> Read(params (NodeId NodeId, uint AttributeId)[] nodes)
    {
      // Order is kept, so values[i] answers nodes[i].
      return m_fixture.Session.Read(nodes.Select(n => new ReadValueId { NodeId = n.NodeId, AttributeId = n.AttributeId }).ToList());
    }

    [Fact]
    public void ReadGivesTheValuesTheWorkspaceHolds()
    {
      // The U- and R-prefixed ids of Flow read as EUInformation and as Range rather than as the
      // sample value.
      IList<DataValue> values = Read(
        (m_fixture.Id("{Equipment:1}@Pump.Model"), Attributes.Value),
        (m_fixture.Id("{Equipment:1}@Pump.Connected"), Attributes.Value),
        (m_fixture.Id("{Equipment:1}@Pump.Flow"), Attributes.Value),
        (m_fixture.Id("U{Equipment:1}@Pump.Flow"), Attributes.Value),
        (m_fixture.Id("R{Equipment:1}@Pump.Flow"), Attributes.Value),
        (m_fixture.Id("{Equipment:1}@!ItemCategory"), Attributes.Value));

      Assert.All(values, v => Assert.Equal(StatusCodes.Good, v.StatusCode.Code));
      Assert.Equal("CP-200", values[0].Value);
      // Connected holds several names and reads as an object array.
      Assert.Equal(new object[] { "P-102", "M-201" }, (object[])values[1].Value);

      // The newest sample of FI-101, with its time as both timestamps.
      DateTime newest = new DateTime(2024, 1, 1, 0, 50, 0, DateTimeKind.Utc);
      Assert.Equal(123.1, values[2].Value);
      Assert.Equal(newest, values[2].SourceTimestamp);
      Assert.Equal(newest, values[2].ServerTimestamp);
      Assert.Equal("m3/h", ((EUInformation)values[3].Value).DisplayName.Text);
      Range range = (Range)values[4].Value;
      Assert.Equal((0.0, 300.0), (range.Low, range.High));

      Assert.Equal("PumpType (Centrifugal)", values[5].Value);
    }

    /// <summary>The other conversions: type and item properties to names, URIs, calculations and status indicators.</summary>
    [Theory]
    [InlineData("{Equipment:1}@!RepositoryItemType", "Belnelia.BPC.Equipment.IEquipmentDefinition")]
    [InlineData("{Equipment:1}@!Location", "North plant")]
    [InlineData("{Equipment:1}@Pump.Datasheet", "http://docs.example/pumps/cp-200.pdf")]
    [InlineData("{Equipment:1}@Pump.Efficiency", 0.82)]
    [InlineData("{Equipment:1}@Pump.State", "Running (1)")]
    public void ReadConvertsEachKindOfValue(string nodeId, object expected)
    {
      DataValue value = m_fixture.Read(m_fixture.Id(nodeId));

      Assert.Equal(StatusCodes.Good, value.StatusCode.Code);
      Assert.Equal(expected, value.Value);
    }

    [Fact]
    public void ReadGivesTheOtherAttributesOfAttributeAndTypeNodes()
    {
      IList<ReferenceDescription> references;
      byte[] continuationPoint;
      // Browsing HasTypeDefinition without subtypes gives exactly one reference, which Single
      // enforces.
      m_fixture.Session.Browse(m_fixture.Id("{Equipment:1}@Pump"), BrowseDirection.Forward, ReferenceTypeIds.HasTypeDefinition, false, 0, out references, out continuationPoint);
      NodeId pumpType = (NodeId)references.Single().NodeId;
      Assert.Equal(new NodeId("PumpType", pumpType.NamespaceIndex), pumpType);

      NodeId flow = m_fixture.Id("{Equipment:1}@Pump.Flow");
      NodeId efficiency = m_fixture.Id("{Equipment:1}@Pump.Efficiency");
      // A node in the type's namespace. It reads as a String with CurrentRead only, unlike the
      // instance Flow, which adds HistoryRead.
      NodeId model = new NodeId("PumpType_Model", pumpType.NamespaceIndex);
      IList<DataValue> values = Read(
        (flow, Attributes.BrowseName), (flow, Attributes.DisplayName), (flow, Attributes.NodeClass),
        (flow, Attributes.DataType), (flow, Attributes.AccessLevel), (efficiency, Attributes.DataType),
        (pumpType, Attributes.BrowseName), (pumpType, Attributes.NodeClass), (model, Attributes.DataType), (model, Attributes.AccessLevel));

      Assert.All(values, v => Assert.Equal(StatusCodes.Good, v.StatusCode.Code));
      // Instance nodes use the fixture's namespace, while type nodes use the one found by
      // browsing.
      Assert.Equal(new QualifiedName("Flow", m_fixture.Ns), values[0].Value);
      Assert.Equal("Flow", ((LocalizedText)values[1].Value).Text);
      Assert.Equal(NodeClass.Variable, values[2].Value);
      Assert.Equal(DataTypeIds.Double, values[3].Value);
      Assert.Equal((byte)(AccessLevels.CurrentRead | AccessLevels.HistoryRead), values[4].Value);
      Assert.Equal(DataTypeIds.Double, values[5].Value);
      Assert.Equal(new QualifiedName("PumpType", pumpType.NamespaceIndex), values[6].Value);
      Assert.Equal(NodeClass.ObjectType, values[7].Value);
      Assert.Equal(DataTypeIds.String, values[8].Value);
      Assert.Equal(AccessLevels.CurrentRead, values[9].Value);
    }

    /// <summary>
    /// Each error path, with the workspace file edited (find → replace) for the read and restored after.
    /// </summary>
    [Theory]
    // FI-102 has no sample: "No sample …".
    [InlineData(null, null, "{Equipment:2}@Pump.Flow", Attributes.Value, 0x809E0000u)]
    // The historian has no such tag: "Failed to read value: …".
    [InlineData("<Tag name=\"FI-102\"", "<Tag name=\"FI-102-gone\"", "{Equipment:2}@Pump.Flow", Attributes.Value, StatusCodes.BadCommunicationError)]
    [InlineData(null, null, "{Equipment:1}@!NoSuchProperty", Attributes.Value, StatusCodes.BadNotReadable)]
    // P-102 was never changed by anyone: the property has no value, so no node state.
    [InlineData(null, null, "{Equipment:2}@!UserLastChanged", Attributes.Value, StatusCodes.BadNodeIdUnknown)]
    [InlineData("<!-- <DenyRead repository=\"Equipment\"/> -->", "<DenyRead repository=\"Equipment\"/>", "{Equipment:1}@Pump.Model", Attributes.Value, StatusCodes.BadUserAccessDenied)]
    [InlineData("<!-- <DenyRead repository=\"Equipment\"/> -->", "<DenyRead repository=\"Equipment\"/>", "{Equipment:1}@Pump.Flow", Attributes.Value, StatusCodes.BadUserAccessDenied)]
    [InlineData(null, null, "{Equipment:1}@Pump.Model", 99u, StatusCodes.BadAttributeIdInvalid)]
    public void ReadReportsEachErrorInTheStatus(string find, string replace, string nodeId, uint attributeId, uint status)
    {
      // The whole text is kept, so finally can write back exactly what was there, whatever the
      // read does.
      string original = File.ReadAllText(m_fixture.WorkspacePath);
      DataValue value;
      try
      {
        // A null find leaves the file alone. Otherwise Contains makes sure the replace changes
        // something, such as uncommenting the DenyRead element for the Equipment repository.
        if (find != null)
        {
          Assert.Contains(find, original);
          File.WriteAllText(m_fixture.WorkspacePath, original.Replace(find, replace));
        }
        value = m_fixture.Read(m_fixture.Id(nodeId), attributeId);
      }
      finally
      {
        // Written back before the status is asserted, so a failing assertion cannot leave the file
        // edited.
        File.WriteAllText(m_fixture.WorkspacePath, original);
      }

      // The full code is compared with no masking, so info bits would make it fail. The first case
      // gives its expected code as a raw number.
      Assert.Equal(status, value.StatusCode.Code);
      if (status == StatusCodes.BadNotReadable)
      {
        // A string node carrying the exception's message.
        Assert.False(string.IsNullOrEmpty(Assert.IsType<string>(value.Value)));
      }
    }
  }
}
