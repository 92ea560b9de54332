/*
 * Tests browsing of the server's address space through the in-process session held by a shared
 * ServerFixture. Every check goes through Browse, which follows HierarchicalReferences and their
 * subtypes and fails on any continuation point, and Child, which picks one named child and checks
 * its id, class and type definition. Tests that need other data use EditWorkspace, which rewrites
 * the workspace file, makes the fixture reload it, runs the test and then restores and reloads the
 * original. Because the workspace is shared and edited in place, the tests rely on the "Server"
 * collection to keep them from running alongside other tests that use it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Opc.Ua;
using Xunit;

namespace Belnelia.BPC.OpcUa.Server.Tests
{
  /// <summary>
  /// xUnit runs classes of one collection one at a time and hands them the same fixture, so a
  /// workspace edit here cannot overlap another test's browse.
  /// </summary>
  [Collection("Server")]
  public class BrowseTests
  {
    private readonly ServerFixture m_fixture;

    public BrowseTests(ServerFixture fixture)
    {
      m_fixture = fixture;
    }

    /// <summary>
    /// A maxReferences of 0 asks Session.Browse for all references. The null check on the
    /// continuation point makes any browse that would page fail here, so paging tests must call the
    /// session directly.
    /// </summary>
    private ServiceResult Browse(NodeId nodeId, out IList<ReferenceDescription> references, uint maxReferences = 0, BrowseDirection direction = BrowseDirection.Forward)
    {
      byte[] continuationPoint;
      ServiceResult result = m_fixture.Session.Browse(nodeId, direction, ReferenceTypeIds.HierarchicalReferences, true, maxReferences, out references, out continuationPoint);
      Assert.Null(continuationPoint);
      return result;
    }

    /// <summary>The forward child of that browse name: its NodeId must be the given identifier (type definition: null, not checked).</summary>
    private ReferenceDescription Child(NodeId parent, string browseName, string identifier, NodeClass nodeClass, NodeId typeDefinition)
    {
      // BrowseName can be null, so it is checked before comparing names. Single throws on zero or
      // several matches, so a missing or duplicated child fails the test.
      IList<ReferenceDescription> references;
      Assert.True(ServiceResult.IsGood(Browse(parent, out references)));
      ReferenceDescription child = references.Single(r => r.BrowseName != null && r.BrowseName.Name == browseName);
      // The expected id is built by the fixture from the identifier string, and the display name
      // must equal the browse name.
      Assert.Equal(m_fixture.Id(identifier), (NodeId)child.NodeId);
      Assert.Equal(browseName, child.DisplayName.Text);
      Assert.Equal(nodeClass, child.NodeClass);
      if (typeDefinition != null)
        Assert.Equal(typeDefinition, (NodeId)child.TypeDefinition);
      return child;
    }

    [Fact]
    public void WalkFromObjectsDownToTheAttributes()
    {
      NodeId folder = ObjectTypeIds.FolderType;
      // Each step browses the node found by the step before, from the Objects folder down to the
      // EURange and EngineeringUnits properties of Flow.
      Child(ObjectIds.ObjectsFolder, "Hierarchies", "Hierarchies", NodeClass.Object, folder);
      Child(m_fixture.Id("Hierarchies"), "Plant", "H{Hierarchy:1}", NodeClass.Object, folder);
      Child(m_fixture.Id("H{Hierarchy:1}"), "Site", "^{Hierarchy:1}Site", NodeClass.Object, folder);
      Child(m_fixture.Id("^{Hierarchy:1}Site"), "Feed", "^{Hierarchy:1}Site/Feed", NodeClass.Object, folder);
      Child(m_fixture.Id("^{Hierarchy:1}Site/Feed"), "P-101", "^{Hierarchy:1}Site/Feed/P-101", NodeClass.Object, folder);
      // Properties and class nodes pass a null type definition, so only their id, name and class
      // are checked.
      Child(m_fixture.Id("^{Hierarchy:1}Site/Feed/P-101"), "Properties", "{Equipment:1}#", NodeClass.Object, null);
      Child(m_fixture.Id("{Equipment:1}#"), "Name", "{Equipment:1}@!Name", NodeClass.Variable, VariableTypeIds.PropertyType);
      Child(m_fixture.Id("^{Hierarchy:1}Site/Feed/P-101"), "Classes", "{Equipment:1}@", NodeClass.Object, folder);
      Child(m_fixture.Id("{Equipment:1}@"), "Pump", "{Equipment:1}@Pump", NodeClass.Object, null);
      Child(m_fixture.Id("{Equipment:1}@Pump"), "Model", "{Equipment:1}@Pump.Model", NodeClass.Variable, VariableTypeIds.PropertyType);
      Child(m_fixture.Id("{Equipment:1}@Pump"), "Drive", "{Equipment:1}@Pump.Drive", NodeClass.Object, null);
      Child(m_fixture.Id("{Equipment:1}@Pump.Drive"), "Power", "{Equipment:1}@Pump.Drive.Power", NodeClass.Variable, VariableTypeIds.PropertyType);
      Child(m_fixture.Id("{Equipment:1}@Pump"), "Flow", "{Equipment:1}@Pump.Flow", NodeClass.Variable, VariableTypeIds.AnalogItemType);
      Child(m_fixture.Id("{Equipment:1}@Pump.Flow"), "EURange", "R{Equipment:1}@Pump.Flow", NodeClass.Variable, VariableTypeIds.PropertyType);
      Child(m_fixture.Id("{Equipment:1}@Pump.Flow"), "EngineeringUnits", "U{Equipment:1}@Pump.Flow", NodeClass.Variable, VariableTypeIds.PropertyType);

      // A hierarchy node names its parent with an inverse Organizes reference.
      IList<ReferenceDescription> references;
      // An inverse browse of Feed must return exactly one reference: a non-forward Organizes
      // reference back to Site.
      Assert.True(ServiceResult.IsGood(Browse(m_fixture.Id("^{Hierarchy:1}Site/Feed"), out references, 0, BrowseDirection.Inverse)));
      ReferenceDescription parent = references.Single();
      Assert.Equal(ReferenceTypeIds.Organizes, parent.ReferenceTypeId);
      Assert.False(parent.IsForward);
      Assert.Equal(m_fixture.Id("^{Hierarchy:1}Site"), (NodeId)parent.NodeId);
      Assert.Equal("Site", parent.BrowseName.Name);
    }

    /// <summary>
    /// User… properties are exposed as the user repository is readable, but a property without a value
    /// (P-102 was never changed) has no node, so it is not listed either.
    /// </summary>
    [Fact]
    public void PropertiesListOnlyPropertiesThatHaveANode()
    {
      IList<ReferenceDescription> references;
      Assert.True(ServiceResult.IsGood(Browse(m_fixture.Id("{Equipment:2}#"), out references)));

      Assert.All(references, r => Assert.Equal(NodeClass.Variable, r.NodeClass));
      // Every property's id is "{Equipment:2}@!" followed by its browse name, e.g. UserCreated
      // maps to "{Equipment:2}@!UserCreated".
      Assert.All(references, r => Assert.Equal(m_fixture.Id("{Equipment:2}@!" + r.BrowseName.Name), (NodeId)r.NodeId));
      Assert.Contains(references, r => r.BrowseName.Name == "UserCreated");
      Assert.DoesNotContain(references, r => r.BrowseName.Name == "UserLastChanged");
      // Browsing the missing property's own id fails as well, which shows the node does not exist
      // at all rather than being left out of the list.
      Assert.Equal(StatusCodes.BadNodeIdUnknown, Browse(m_fixture.Id("{Equipment:2}@!UserLastChanged"), out references).StatusCode);
    }

    /// <summary>An unknown item is BadNodeIdUnknown; ids the handle factory rejects fail that browse alone.</summary>
    [Theory]
    [InlineData("s={Equipment:99}")]
    [InlineData("i=5")]
    [InlineData("s=^{Hierarchy:1")]
    [InlineData("s=NoSuchBranch")]
    public void UnknownOrRejectedNodeIdFailsThatBrowseOnly(string identifier)
    {
      IList<ReferenceDescription> references;
      // The identifier already carries its "s=" or "i=" prefix, so the test only adds the
      // namespace index in front of it.
      ServiceResult result = Browse(NodeId.Parse("ns=" + m_fixture.Ns + ";" + identifier), out references);

      Assert.True(ServiceResult.IsBad(result));
      // Only the "s={" cases must give exactly BadNodeIdUnknown; the other ids only need to come
      // back bad.
      if (identifier.StartsWith("s={"))
        Assert.Equal(StatusCodes.BadNodeIdUnknown, result.StatusCode);
      Assert.Empty(references);
      // A good browse right after the failure shows the error stayed with that one operation and
      // left the session usable.
      Assert.True(ServiceResult.IsGood(Browse(m_fixture.Id("Hierarchies"), out references)));
      Assert.NotEmpty(references);
    }

    [Fact]
    public void MaxReferencesPagesWithAContinuationPoint()
    {
      IList<ReferenceDescription> all;
      Assert.True(ServiceResult.IsGood(Browse(m_fixture.Id("{Equipment:1}#"), out all)));

      IList<ReferenceDescription> page;
      byte[] continuationPoint;
      // A limit of 4 per page. The unpaged list above is the reference the pages are compared
      // with.
      Assert.True(ServiceResult.IsGood(m_fixture.Session.Browse(m_fixture.Id("{Equipment:1}#"), BrowseDirection.Forward, ReferenceTypeIds.HierarchicalReferences, true, 4, out page, out continuationPoint)));
      List<ReferenceDescription> paged = new List<ReferenceDescription>(page);
      int pages = 1;
      while (continuationPoint != null)
      {
        // This checks the page from the previous call, so every page except the last must be full.
        // The last page, returned with a null point, may hold 1 to 4 references.
        Assert.Equal(4, page.Count);
        Assert.True(ServiceResult.IsGood(m_fixture.Session.BrowseNext(continuationPoint, false, out page, out continuationPoint)));
        paged.AddRange(page);
        pages++;
      }

      // At least 3 pages with 4 per page means the node has more than 8 references, e.g. 3 pages
      // hold 9 to 12.
      Assert.True(pages >= 3);
      // The pages joined in order must give the same names, in the same order, as the single
      // unpaged browse.
      Assert.Equal(all.Select(r => r.BrowseName.Name), paged.Select(r => r.BrowseName.Name));
    }

    [Fact]
    public void ItemWhoseClassesAreAllHiddenHasNoClassesNode()
    {
      // P-102's only class (Pump) is listed in its NonVisibleClasses identifier array.
      EditWorkspace(
        x => x.Replace("<Attribute name=\"State\" type=\"StatusIndicator\"/>", "<Attribute name=\"State\" type=\"StatusIndicator\"/><Attribute name=\"NonVisibleClasses\" type=\"Identifier\" array=\"true\"/>")
              .Replace("<Value name=\"State\" status=\"Stopped\" raw=\"0\"/>", "<Value name=\"State\" status=\"Stopped\" raw=\"0\"/><Value name=\"NonVisibleClasses\"><Element>{Class:2}</Element></Value>"),
        () =>
        {
          // After the edit, both the hierarchy item and its equipment node list Properties and
          // nothing else.
          foreach (string node in new[] { "^{Hierarchy:1}Site/Feed/P-102", "{Equipment:2}" })
          {
            IList<ReferenceDescription> references;
            Assert.True(ServiceResult.IsGood(Browse(m_fixture.Id(node), out references)));
            Assert.Equal(new[] { "Properties" }, references.Select(r => r.BrowseName.Name));
          }
          // The item whose state value was not edited keeps its Classes folder.
          Child(m_fixture.Id("^{Hierarchy:1}Site/Feed/P-101"), "Classes", "{Equipment:1}@", NodeClass.Object, ObjectTypeIds.FolderType);
        });
    }

    [Fact]
    public void ClassArrayAttributeListsItsElements()
    {
      EditWorkspace(
        x => x.Replace("<Attribute name=\"State\" type=\"StatusIndicator\"/>", "<Attribute name=\"State\" type=\"StatusIndicator\"/><Attribute name=\"Spares\" type=\"Class\" class=\"Motor\" array=\"true\"/>")
              .Replace("<Value name=\"State\" status=\"Running\" raw=\"1\"/>", "<Value name=\"State\" status=\"Running\" raw=\"1\"/><Value name=\"Spares\"><ClassValue><Value name=\"Power\">11</Value></ClassValue><ClassValue><Value name=\"Power\">22</Value></ClassValue></Value>"),
        () =>
        {
          // An array attribute of class type appears as a "Spares[]" folder holding one object per
          // element, indexed from 0.
          Child(m_fixture.Id("{Equipment:1}@Pump"), "Spares[]", "{Equipment:1}@Pump.Spares[]", NodeClass.Object, ObjectTypeIds.FolderType);
          Child(m_fixture.Id("{Equipment:1}@Pump.Spares[]"), "Spares[0]", "{Equipment:1}@Pump.Spares[0]", NodeClass.Object, null);
          ReferenceDescription element = Child(m_fixture.Id("{Equipment:1}@Pump.Spares[]"), "Spares[1]", "{Equipment:1}@Pump.Spares[1]", NodeClass.Object, null);
          // The element's type definition is read back by BrowseName, which must be MotorType, the
          // class named in the attribute.
          Assert.Equal("MotorType", ((QualifiedName)m_fixture.Read((NodeId)element.TypeDefinition, Attributes.BrowseName).Value).Name);
          Child(m_fixture.Id("{Equipment:1}@Pump.Spares[1]"), "Power", "{Equipment:1}@Pump.Spares[1].Power", NodeClass.Variable, VariableTypeIds.PropertyType);
          // The second ClassValue set Power to 22, so the Power of the element at index 1 reads as
          // the double 22.0.
          Assert.Equal(22.0, m_fixture.Read(m_fixture.Id("{Equipment:1}@Pump.Spares[1].Power")).Value);
        });
    }

    /// <summary>
    /// Edits the workspace copy with a new version, so the server reopens it (and rebuilds the model) on its
    /// next look, then restores it the same way.
    /// </summary>
    private void EditWorkspace(Func<string, string> edit, Action test)
    {
      string original = File.ReadAllText(m_fixture.WorkspacePath);
      try
      {
        // Raising the version from 1.0 to 1.9 is what makes the server reopen the file. NotEqual
        // fails the test if neither the version nor the edit found its text.
        string edited = edit(original.Replace("<Version major=\"1\" minor=\"0\"", "<Version major=\"1\" minor=\"9\""));
        Assert.NotEqual(original, edited);
        File.WriteAllText(m_fixture.WorkspacePath, edited);
        // Forces the reload now, so the test sees the rebuilt model.
        m_fixture.CheckWorkspaceNow();
        test();
      }
      finally
      {
        // The finally block restores the original text and reloads it even when the test's
        // assertions throw, so later tests see the unedited model.
        File.WriteAllText(m_fixture.WorkspacePath, original);
        m_fixture.CheckWorkspaceNow();
        IList<ReferenceDescription> references;
        // Browses once after the restore; its result is not asserted.
        Browse(m_fixture.Id("Hierarchies"), out references);
      }
    }
  }
}
