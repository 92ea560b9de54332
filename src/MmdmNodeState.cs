/*
 * A folder node backed by a node handle, from which it takes its description and type definition.
 * Browsing goes through MmdmNodeBrowser, which adds the handle's children. PopulateBrowser adds an
 * inverse Organizes reference to the handle's parent.
 */
using System.Collections.Generic;
using Opc.Ua; 
using Opc.Ua.Server; 
using Belnelia.BPC.Class;

namespace Belnelia.BPC.OpcUa.Server
{
    public class MmdmNodeState : FolderState
    {
        private INodeHandle m_nodeHandle;

        public MmdmNodeState(INodeHandle nodeHandle, NodeState parent)
            : base(parent)
        {
            m_nodeHandle = nodeHandle;
			Description = nodeHandle.Description;
		}

        
        public override INodeBrowser CreateBrowser(ISystemContext context, ViewDescription view, NodeId referenceType, bool includeSubtypes, BrowseDirection browseDirection, QualifiedName browseName, IEnumerable<IReference> additionalReferences, bool internalOnly)
        {
            NodeBrowser browser = new MmdmNodeBrowser(context, view, referenceType, includeSubtypes, browseDirection, browseName, additionalReferences, internalOnly, m_nodeHandle);
            // The browser is filled before it is returned, so these references come out of Next
            // ahead of any children.
            PopulateBrowser(context, browser);
            return browser;
        }

		protected override void PopulateBrowser(ISystemContext context, NodeBrowser browser)
		{
			base.PopulateBrowser(context, browser); 
			if (browser.IsRequired(ReferenceTypeIds.Organizes, true))
			{
				// A handle without a parent NodeId gets no inverse reference, which makes it a
				// browse root.
				if (m_nodeHandle.ParentNodeId != null)
				{
					browser.Add(ReferenceTypeIds.Organizes, true, m_nodeHandle.ParentNodeId); 
				}
			}
		}

		protected override NodeId GetDefaultTypeDefinitionId(NamespaceTable namespaceUris)
        {
			// The type comes from the handle, for example the MMDM class type of a class value
			// node, not the fixed folder type.
			return m_nodeHandle.TypeDefinitionId; 
        }


    }
}
