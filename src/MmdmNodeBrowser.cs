/*
 * Browses a node handle's references for an OPC UA browse request. The base browser's references
 * come first, including any that PopulateBrowser added. After those, unless the browse is
 * internal-only, each child handle is returned in turn as a forward Organizes reference. The child
 * enumerator is created once in the constructor, so each Next call moves further along it. Each
 * child is therefore returned at most once per browser. A browse name restricts results to
 * children with that name.
 */
using System.Collections.Generic;
using Opc.Ua; 
using Opc.Ua.Server; 
using log4net;

namespace Belnelia.BPC.OpcUa.Server
{
    internal class MmdmNodeBrowser : NodeBrowser
    {
        private INodeHandle Source;
        private IEnumerator<INodeHandle> Children;

        #region Constructors
        /// <summary>
        /// Constructs an instance of a node browser.
        /// </summary>
        public MmdmNodeBrowser(
            ISystemContext context,
            ViewDescription view,
            NodeId referenceType,
            bool includeSubtypes,
            BrowseDirection browseDirection,
            QualifiedName browseName,
            IEnumerable<IReference> additionalReferences,
            bool internalOnly,
		    INodeHandle source)
        :
            base(context, view, referenceType, includeSubtypes, browseDirection, browseName, additionalReferences, internalOnly)
        {
		    // The handle gets the browse context before Children is read, because building
		    // children passes SystemContext to the factory.
		    source.SystemContext = context;
            Source = source;
			Children = source.Children.GetEnumerator(); 
        }
        #endregion

        #region BaseComponentState Members

        /// <summary>
        /// Returns the next reference.
        /// </summary>
        public override IReference Next()
        {
            // DataLock keeps the base references and the shared child enumerator consistent when
            // Next is called concurrently.
            lock (DataLock)
            {
                // return unreturned additional references.
                IReference reference = null;

                reference = base.Next();

                if (reference != null)
                {
                    return reference;
                }

                if (InternalOnly)
                {
                    return null;
                }

				// Children are returned only when forward Organizes references are wanted.
				if (IsRequired(ReferenceTypeIds.Organizes, false))
				{
					reference = NextChild();
                    if (reference != null)
                    {
                        return reference;
                    }
				}

                return null;                  
            }
        }

        private IReference NextChild()
        {
            NodeId nodeId = null;
            if (!QualifiedName.IsNull(BrowseName))
            {
				// If the namespaces differ, no child can match, so null is returned without moving
				// the enumerator.
				if (Source.BrowseName.NamespaceIndex != BrowseName.NamespaceIndex)
				{
					return null;
				}

                // The scan skips ahead to the first child whose name matches, comparing only the
                // name. Skipped children are used up, so the next call continues after the match.
                while (Children.MoveNext())
                {
					INodeHandle child = Children.Current;
                    if (child.BrowseName.Name == BrowseName.Name)
                    {
						nodeId = child.NodeId;
						break;
                    }
                }
            }
            else if (Children.MoveNext())
            {
				nodeId = Children.Current.NodeId;
            }

            if (nodeId != null)
            {
				// Forward Organizes reference from the source to the child's NodeId.
				return new NodeStateReference(ReferenceTypeIds.Organizes, false, nodeId);                    
            }

            return null;
        }
        #endregion
    }
}
