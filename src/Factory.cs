/*
 * Resolves OPC UA node ids into node handles for this server's address space, and builds the OPC
 * UA variable states that those handles expose. Each Create...NodeHandle method constructs a
 * handle and then calls Initialize with the system context, the node manager and a parent type.
 * CreateNodeHandleFromNodeId is the entry point for incoming ids: it strips an optional unit
 * prefix from a string identifier and dispatches on a leading marker to the matching handle
 * factory. The state builders choose a PropertyState<T> or a dynamic data state whose T follows
 * the value's .NET type, then set access levels through SetStateSecurity. The three handle classes
 * at the end form the hierarchy branch: the root lists hierarchies, each hierarchy yields its root
 * node, and each node yields its content item's folders and its child nodes.
 */
using System;
using Opc.Ua;
using System.Collections.Generic;
using System.Linq;

namespace Belnelia.BPC.OpcUa.Server
{
   /// <summary>
   /// Holds no fields; every method works only from its arguments and the handles it creates.
   /// </summary>
   internal class Factory
   {
      /// <summary>
      /// Root of the hierarchy branch, built with a null parent type; a null NodeId and the string
      /// "Hierarchies" both resolve to this handle.
      /// </summary>
      static internal HierarchiesNodeHandle CreateHierarchiesNodeHandle(ISystemContext systemContext, MmdmNodeManager nodeManager)
      {
         return CreateBranchNodeHandle<HierarchiesNodeHandle>(systemContext, nodeManager, null);
      }

      /// <summary>
      /// Works for any handle type that has a parameterless constructor. Only the node manager is
      /// checked here; systemContext and parentType go to Initialize unchecked.
      /// </summary>
      static internal T CreateBranchNodeHandle<T>(ISystemContext systemContext, MmdmNodeManager nodeManager, Type parentType)
         where T : MmdmNodeHandle, new()
      {
         if (nodeManager == null)
         {
            throw new ArgumentNullException("nodeManager");
         }

         T result = new T();
         result.Initialize(systemContext, nodeManager, parentType);
         return result;
      }

      /// <summary>
      /// This is the only item factory that passes a parent type, HierarchiesNodeHandle, to
      /// Initialize; the others pass null.
      /// </summary>
      static internal HierarchyItemNodeHandle CreateHierarchyItemNodeHandle(ISystemContext systemContext, MmdmNodeManager nodeManager, Belnelia.BPC.Hierarchy.IHierarchyDefinition item)
      {
         HierarchyItemNodeHandle result = new HierarchyItemNodeHandle(item);
         result.Initialize(systemContext, nodeManager, typeof(HierarchiesNodeHandle));
         return result;
      }
      
      /// <summary>
      /// The factories from here on share one pattern: the extra arguments go to the handle's
      /// constructor, then Initialize runs with a null parent type.
      /// </summary>
      static internal ItemNodeHandle CreateItemNodeHandle(ISystemContext systemContext, MmdmNodeManager nodeManager, Belnelia.Enterprise.Repository.IRepositoryItem item)
      {
         ItemNodeHandle result = new ItemNodeHandle(item);
         result.Initialize(systemContext, nodeManager, null);
         return result;
      }
      
      static internal HierarchyNodeNodeHandle CreateHierarchyNodeNodeHandle(ISystemContext systemContext, MmdmNodeManager nodeManager, Belnelia.BPC.Hierarchy.IHierarchyNodeDefinition hierarchyNode)
      {
         HierarchyNodeNodeHandle result = new HierarchyNodeNodeHandle(hierarchyNode);
         result.Initialize(systemContext, nodeManager, null);
         return result;
      }
      
      static internal ItemPropertiesNodeHandle CreateItemPropertiesNodeHandle(ISystemContext systemContext, MmdmNodeManager nodeManager, Belnelia.Enterprise.Repository.IRepositoryItem item)
      {
         ItemPropertiesNodeHandle result = new ItemPropertiesNodeHandle(item);
         result.Initialize(systemContext, nodeManager, null);
         return result;
      }

      static internal ItemPropertyNodeHandle CreateItemPropertyNodeHandle(ISystemContext systemContext, MmdmNodeManager nodeManager, string propertyName, Belnelia.Enterprise.Repository.IRepositoryItem item)
      {
         ItemPropertyNodeHandle result = new ItemPropertyNodeHandle(propertyName, item);
         result.Initialize(systemContext, nodeManager, null);
         return result;
      }

      static internal ClassesNodeHandle CreateItemClassesNodeHandle(ISystemContext systemContext, MmdmNodeManager nodeManager, Belnelia.BPC.Class.IClassedItem classedItem)
      {
         ClassesNodeHandle result = new ClassesNodeHandle(classedItem);
         result.Initialize(systemContext, nodeManager, null);
         return result;
      }

      static internal ClassValueNodeHandle CreateClassValueNodeHandle(ISystemContext systemContext, MmdmNodeManager nodeManager, Belnelia.BPC.Class.IClassedItem classedItem, Belnelia.BPC.Class.IClassValue classValue)
      {
         ClassValueNodeHandle result = new ClassValueNodeHandle(classedItem, classValue);
         result.Initialize(systemContext, nodeManager, null);
         return result;
      }

      static internal ClassAttributeNodeHandle CreateClassAttributeNodeHandle(ISystemContext systemContext, MmdmNodeManager nodeManager, Belnelia.BPC.Class.IClassedItem classedItem, Belnelia.BPC.Class.IClassAttributeValue classAttrib)
      {
         ClassAttributeNodeHandle result = new ClassAttributeNodeHandle(classedItem, classAttrib);
         result.Initialize(systemContext, nodeManager, null);
         return result;
      }

      /// <summary>
      /// arrayIndex is -1 when the handle stands for the whole attribute value (a "[]" suffix or a
      /// class-valued attribute), and an element index when the node id ends in "[n]".
      /// </summary>
      static internal ClassAttributeClassValueNodeHandle CreateClassAttributeClassValueNodeHandle(ISystemContext systemContext, MmdmNodeManager nodeManager, Belnelia.BPC.Class.IClassedItem classedItem, Belnelia.BPC.Class.IClassAttributeValue classAttrib, int arrayIndex)
      {
         ClassAttributeClassValueNodeHandle result = new ClassAttributeClassValueNodeHandle(classedItem, classAttrib, arrayIndex);
         result.Initialize(systemContext, nodeManager, null);
         return result;
      }

      /// <summary>
      /// uomBase and uomRange are stored on the handle and later read by
      /// CreateUomRangePropertyState to build the Range value.
      /// </summary>
      static internal UomRangeNodeHandle CreateUomRangeNodeHandle(ISystemContext systemContext, 
         MmdmNodeManager nodeManager, Belnelia.BPC.Class.IClassedItem classedItem, 
         Belnelia.BPC.Class.IClassAttributeValue classAttrib, double uomBase, double uomRange)
      {
         UomRangeNodeHandle result = new UomRangeNodeHandle(classedItem, classAttrib, uomBase, uomRange);
         result.Initialize(systemContext, nodeManager, null);
         return result;
      }

      static internal UomNodeHandle CreateUomNodeHandle(ISystemContext systemContext, 
         MmdmNodeManager nodeManager, Belnelia.BPC.Class.IClassedItem classedItem, 
         Belnelia.BPC.Class.IClassAttributeValue classAttrib, string uomText)
      {
         UomNodeHandle result = new UomNodeHandle(classedItem, classAttrib, uomText);
         result.Initialize(systemContext, nodeManager, null);
         return result;
      }
      
      /// <summary>
      /// Validates both arguments, maps a null NodeId to the hierarchy root, and otherwise handles
      /// only string identifiers.
      /// </summary>
      static internal MmdmNodeHandle CreateNodeHandleFromNodeId(ISystemContext systemContext, NodeId nodeId, MmdmNodeManager nodeManager)
      {
         if (nodeManager == null)
         {
            throw new ArgumentNullException("nodeManager");
         }
         if (null == nodeId)
         {
            throw new ArgumentNullException("nodeId");
         }

         if (nodeId.IsNullNodeId) // null indicates root, so return Root node handle
         {
            return CreateHierarchiesNodeHandle(systemContext, nodeManager);
         }
            
         // The branch type is looked up from the namespace index alone and passed on to the string
         // parser together with the node id.
         Type branchTypeInfo = nodeManager.GetBranchTypeByNamespaceIndex(nodeId.NamespaceIndex);

         switch (nodeId.IdType)
         {
            case IdType.String:
               return ConstructNodeHandleFromStringNodeId(systemContext, nodeId, nodeManager, branchTypeInfo);
         }
         // Reaching this line means the identifier was numeric, GUID or opaque, none of which this
         // branch can address.
         throw new ArgumentException(
            $"NodeId not recognized 1 {nodeId}", 
            "nodeId");
      }

      /// <summary>
      /// Parses the string identifier by its leading marker: "H{id}" is a hierarchy, "^{id}path" is
      /// a hierarchy node, "{id}" plus an optional suffix is an item or one of its folders,
      /// properties, classes or attributes, and "Hierarchies" is the root. It returns null for
      /// well-formed ids whose target cannot be found, and it throws for any other shape.
      /// </summary>
      static private MmdmNodeHandle ConstructNodeHandleFromStringNodeId(ISystemContext systemContext, NodeId nodeId, MmdmNodeManager nodeManager, Type branchTypeInfo)
      {
         // The identifier object is turned back into its string form; only IdType.String reaches
         // this method.
         string nodeIdStr = nodeId.Identifier.ToString();
         bool isUomProperty = false, isUomRangeProperty = false;
         // A new UnderlyingSystem is created for each call and is used here only to turn
         // identifier text into repository objects.
         UnderlyingSystem underlyingSystem = new UnderlyingSystem(systemContext);

         // Only "U{" qualifies, so after the one-character strip the string always continues into
         // the "{" item branch. The flag changes only what a plain class attribute returns.
         if (nodeIdStr.StartsWith("U{"))
         {
            isUomProperty = true;
            nodeIdStr = nodeIdStr.Substring(1);
         }
         // This test runs after the U test. Because each prefix is removed only when "{" follows
         // it, the two flags are never both set.
         if (nodeIdStr.StartsWith("R{"))
         {
            isUomRangeProperty = true;
            nodeIdStr = nodeIdStr.Substring(1);
         }

         if (nodeIdStr.StartsWith("H{"))  // Hierarchy root
         {
            if (nodeIdStr != "H{")  // Check that item was specified (empty identifier is reserved for root node)
            {
               // Substring(1) drops the H and keeps the braced identifier. A parse result that is
               // not a hierarchy definition yields null rather than an error.
               if (underlyingSystem.ControlServices.ParseIdentifier(nodeIdStr.Substring(1)) is Belnelia.BPC.Hierarchy.IHierarchyDefinition hierarchy)
               {
                  return CreateHierarchyItemNodeHandle(systemContext, nodeManager, hierarchy);
               }
            }
            return null;
         }
         else if (nodeIdStr.StartsWith("^")) // Hierarchy node
         {
            if (nodeIdStr != "^")  // Check that node was specified (empty identifier not currently implemented)
            {
               // For "^{abc}/x", '}' is at index 5, so Substring(1, 5) gives "{abc}" as the
               // hierarchy identifier and Substring(6) gives "/x" as the path handed to GetNode.
               int identEnd = nodeIdStr.IndexOf('}');
               if (underlyingSystem.ControlServices.ParseIdentifier(nodeIdStr.Substring(1, identEnd)) is Belnelia.BPC.Hierarchy.IHierarchyDefinition hierarchy)
               {
                  // A path that the hierarchy cannot resolve to a node definition ends at the
                  // return null below.
                  if (hierarchy.GetNode(nodeIdStr.Substring(identEnd + 1)) is Belnelia.BPC.Hierarchy.IHierarchyNodeDefinition node)
                  {
                     return CreateHierarchyNodeNodeHandle(systemContext, nodeManager, node);
                  }
               }
            }
            return null;
         }
         else if (nodeIdStr.StartsWith("{")) // this node represents an item, so create node handle from the item
         {
            // Splits "{id}rest" at the first '}'. The identifier keeps its braces, and the rest
            // selects the kind of node; for "{abc}#" the rest is "#".
            int identEnd = nodeIdStr.IndexOf('}');
            string identifier = nodeIdStr.Substring(0, identEnd + 1);
            if (underlyingSystem.ControlServices.ParseIdentifier(identifier) is Belnelia.Enterprise.Repository.IRepositoryItem item)
            {
               nodeIdStr = nodeIdStr.Substring(identifier.Length);
               
               // "@!" is tested before "@", so "{id}@!Name" maps to the reflected property Name
               // rather than to a class specifier starting with "!".
               if (nodeIdStr.StartsWith("@!"))
               {
                  return CreateItemPropertyNodeHandle(systemContext, nodeManager, nodeIdStr.Substring(2), item);
               }
               // "#" must be the whole remainder and selects the item's properties folder.
               if (nodeIdStr == "#")
               {
                  return CreateItemPropertiesNodeHandle(systemContext, nodeManager, item);
               }
               // A "@" suffix on an item that is not an IClassedItem fails this test and drops to
               // the else branch, which returns the plain item handle. An empty or unrecognised
               // remainder takes the same path.
               if(nodeIdStr.StartsWith("@") && item is Belnelia.BPC.Class.IClassedItem classedItem)
               {
                  // "{id}@" on its own is the item's classes folder.
                  if (nodeIdStr.Length == 1)
                  {
                     return CreateItemClassesNodeHandle(systemContext, nodeManager, classedItem);
                  }
                  string clsSpecifier = nodeIdStr.Substring(1);
                  // A dot marks an attribute specifier such as "Cls.Attr". Without a dot, the
                  // whole specifier names a class value.
                  if(clsSpecifier.Contains('.'))
                  {
                     // "A.b[]" sets isArrayAll, "A.b[3]" sets isArrayByIdx, and plain "A.b" sets
                     // neither. The Length > 2 guards keep the suffix substrings in range.
                     bool isArrayAll = clsSpecifier.Length > 2 && clsSpecifier.Substring(clsSpecifier.Length - 2) == "[]";
                     bool isArrayByIdx = clsSpecifier.Length > 2 && !isArrayAll && clsSpecifier.Substring(clsSpecifier.Length - 1) == "]";
                     int arrayIndex = -1;
                     // For "A.b[3]", LastIndexOf finds '[' at index 3, so the attribute name is
                     // "A.b" and the index text starts at 4 and runs 6 - 5 = 1 character, giving
                     // "3". With no bracket suffix, identEnd is -1 and the whole specifier is used
                     // as the name.
                     identEnd = (isArrayAll || isArrayByIdx) ? clsSpecifier.LastIndexOf("[") : -1;
                     if (isArrayByIdx)
                     {
                        // The digits between the last "[" and the final "]" are parsed. A bad
                        // index such as "[x]" addresses no element, so no handle is returned.
                        if (!int.TryParse(clsSpecifier.Substring(identEnd + 1, clsSpecifier.Length - (identEnd + 2)), out arrayIndex))
                        {
                           return null;
                        }
                     }
                     Belnelia.BPC.Class.IClassAttributeValue classAttrib = null;
                     // Any exception from the lookup counts as "not found" and ends at the final
                     // return null.
                     try
                     {
                        classAttrib = classedItem.ClassAttributeValueFind((identEnd >= 0) ? clsSpecifier.Substring(0, identEnd) : clsSpecifier);
                     }
                     catch
                     {
                        classAttrib = null;
                     }
                     if(classAttrib != null)
                     {
                        // Both array forms return before the unit check, so a U or R prefix has no
                        // effect on them.
                        if (isArrayAll)
                        {
                           return CreateClassAttributeClassValueNodeHandle(systemContext, nodeManager, classedItem, classAttrib, -1);
                        }
                        if (isArrayByIdx)
                        {
                           return CreateClassAttributeClassValueNodeHandle(systemContext, nodeManager, classedItem, classAttrib, arrayIndex);
                        }
                        // A class-typed attribute written without brackets is exposed as its whole
                        // class value, with index -1.
                        if (typeof(Belnelia.BPC.Class.IClassDefinition).IsAssignableFrom(classAttrib.ClassAttributeDefinition.ValueType))
                        {
                           return CreateClassAttributeClassValueNodeHandle(systemContext, nodeManager, classedItem, classAttrib, -1);
                        }

                        // The attribute handle is built even when a unit node was requested,
                        // because its NodeState supplies UomText, UomBase and UomRange.
                        ClassAttributeNodeHandle nodeHandle = CreateClassAttributeNodeHandle(systemContext, nodeManager, classedItem, classAttrib);
                        if (isUomProperty || isUomRangeProperty)
                        {
                           // If the state is not a dynamic data state, a unit request gets no
                           // handle and reaches the final return null.
                           if (nodeHandle.NodeState is IClassAttributeDynamicDataState classAttribValue)
                           {
                              if (isUomProperty)
                              {
                                 return CreateUomNodeHandle(systemContext, nodeManager, classedItem, classAttrib,
                                    classAttribValue.UomText);
                              }
                              // Only the R prefix reaches this line, because U returned above.
                              return CreateUomRangeNodeHandle(systemContext, nodeManager, classedItem, classAttrib,
                                 classAttribValue.UomBase, classAttribValue.UomRange);
                           }
                        }
                        else
                        {
                           return nodeHandle;
                        }
                     }
                  }
                  else
                  {
                     // The lookup result is cast with "as", so anything that is not an
                     // IClassValue, including an unknown name, gives null.
                     Belnelia.BPC.Class.IClassValue classValue = classedItem.ClassValueFind(clsSpecifier) as Belnelia.BPC.Class.IClassValue;
                     if (classValue != null)
                     {
                        return CreateClassValueNodeHandle(systemContext, nodeManager, classedItem, classValue);
                     }
                  }
               }
               else
               {
                  return CreateItemNodeHandle(systemContext, nodeManager, item);
               }
            }
            return null; // NodeId being addressed appears to be a "deleted" item (i.e. item not found in system)
         }
         else if (nodeIdStr.Equals("Hierarchies", StringComparison.InvariantCultureIgnoreCase))// Node is root of branch
         {
            return CreateHierarchiesNodeHandle(systemContext, nodeManager);
         }
         // Strings matching none of the markers throw. Well-formed ids whose target is missing
         // return null instead.
         throw new ArgumentException($"NodeId not recognized 2 {nodeId}", "nodeId");
      }

      /// <summary>
      /// Reads the public property named by the handle, by reflection on the item's runtime type. A
      /// null value returns null. Any failure returns a string state whose status is BadNotReadable
      /// and whose value is the exception message. An unknown name makes GetProperty give null, so
      /// the GetValue call throws and takes that error path.
      /// </summary>
      static internal BaseInstanceState CreateItemPropertyState(ItemPropertyNodeHandle handle, MmdmNodeManager nodeManager)
      {
         if (handle == null)
         {
            throw new ArgumentNullException("handle");
         }

         PropertyState result = null;
         Exception thrownE = null;
         try
         {
            object propertyValue = handle.Item.GetType().GetProperty(handle.PropertyName).GetValue(handle.Item);
            if (propertyValue != null)
            {
               // Values are flattened to text a client can show: a Type becomes its full name, a
               // repository item its Name, and a reflected category "PropertyName (CategoryName)",
               // for example "Unit (General)".
               if(propertyValue is Type)
               {
                  propertyValue = ((Type)propertyValue).FullName;
               }
               else if(typeof(Belnelia.Enterprise.Repository.IRepositoryItem).IsAssignableFrom(propertyValue.GetType()))
               {
                  propertyValue = ((Belnelia.Enterprise.Repository.IRepositoryItem)propertyValue).Name;
               }
               else if (typeof(Belnelia.Enterprise.Repository.IReflectedPropertyCategory).IsAssignableFrom(propertyValue.GetType()))
               {
                  propertyValue = ((Belnelia.Enterprise.Repository.IReflectedPropertyCategory)propertyValue).PropertyName 
                     + " (" + (( Belnelia.Enterprise.Repository.IReflectedPropertyCategory)propertyValue).CategoryName + ")";
               }

               // The state's type follows the runtime type of the converted value, not the
               // declared type of the property.
               result = CreatePropertyState(handle, propertyValue.GetType());
               // Value is set only when the user may read the current value. Otherwise the node
               // exists but carries no value.
               if ((result != null) && ((result.UserAccessLevel & AccessLevels.CurrentRead) == AccessLevels.CurrentRead))
               {
                  result.Value = propertyValue;
               }
            }
         }
         catch(Exception thrownException)
         {
            thrownE = thrownException;
         }
         
         // The error state reuses the handle's node id and names, so the client still sees the
         // node, with the message as its value.
         if (thrownE != null)
         {
            result = new PropertyState<string>(null);
            result.Create(
               handle.SystemContext,
               handle.NodeId,
               handle.BrowseName,
               handle.DisplayName,
               false);

            result.StatusCode = StatusCodes.BadNotReadable;
            result.Value = thrownE.Message;
         }
         return result;
      }
      
      /// <summary>
      /// Types the attribute's property state by its definition. A calculation is typed by its
      /// declared return type; every other attribute is typed by the definition's ValueType through
      /// CreatePropertyState. Failures give the same BadNotReadable string state as
      /// CreateItemPropertyState.
      /// </summary>
      static internal PropertyState CreateClassAttributePropertyState(ClassAttributeNodeHandle handle, MmdmNodeManager nodeManager)
      {
         if (handle == null)
         {
            throw new ArgumentNullException("handle");
         }

         PropertyState result = null;
         Exception thrownE = null;
         try
         {
            if (typeof(Belnelia.BPC.Calculation.ICalculationDefinition).IsAssignableFrom(handle.ClassAttribute.ClassAttributeDefinition.ValueType))
            {
               if (handle.ClassAttribute.ClassAttributeDefinition != null)
               {
                  if (handle.ClassAttribute.ClassAttributeDefinition.ClassAttributeMetaData is Belnelia.BPC.Class.CalculationMethodMetaData)
                  {
                     Belnelia.BPC.Class.CalculationMethodMetaData calcAttrib = (Belnelia.BPC.Class.CalculationMethodMetaData)handle.ClassAttribute.ClassAttributeDefinition.ClassAttributeMetaData;
                     if (calcAttrib.CalculationDefinition != null)
                     {
                        // Only the Double and Int32 return types get numeric states. Any other
                        // TypeCode, or missing calculation metadata, falls back to the string
                        // state just below.
                        if (calcAttrib.CalculationDefinition.ReturnDataType == TypeCode.Double)
                        {
                           result = CreatePropertyState(handle, typeof(double));
                        }
                        else if (calcAttrib.CalculationDefinition.ReturnDataType == TypeCode.Int32)
                        {
                           result = CreatePropertyState(handle, typeof(int));
                        }
                     }
                  }
               }
               if(result == null)
               {
                  result = CreatePropertyState(handle, typeof(string));
               }
               SetStateSecurity(handle, result);
            }
            // Reached for attributes that are not calculations; their ValueType picks the state
            // through CreatePropertyState's mapping.
            if (result == null)
            {
               result = CreatePropertyState(handle, handle.ClassAttribute.ClassAttributeDefinition.ValueType);
            }
         }
         catch(Exception thrownException)
         {
            thrownE = thrownException;
         }
         
         if (thrownE != null)
         {
            result = new PropertyState<string>(null);
            result.Create(
               handle.SystemContext,
               handle.NodeId,
               handle.BrowseName,
               handle.DisplayName,
               false);

            result.StatusCode = StatusCodes.BadNotReadable;
            result.Value = thrownE.Message;
         }
         return result;
      }

      /// <summary>
      /// Builds the live value node for a class attribute. A ValueType implementing
      /// IDynamicDefinitionDouble gives a double state, IDynamicDefinitionInteger gives an int
      /// state, and anything else gives a string state.
      /// </summary>
      static internal IClassAttributeDynamicDataState CreateClassAttributeDynamicDataState(ClassAttributeNodeHandle handle, MmdmNodeManager nodeManager)
      {
         if (handle == null)
         {
            throw new ArgumentNullException("handle");
         }
         // Unlike the property builders, missing attribute data here throws instead of producing
         // an error state.
         if (handle.ClassAttribute == null)
         {
            throw new ArgumentNullException("handle.ClassAttribute");
         }
         if (handle.ClassAttribute.ClassAttributeDefinition == null)
         {
            throw new ArgumentNullException("handle.ClassAttribute.ClassAttributeDefinition");
         }

         IClassAttributeDynamicDataState result = null;
         if(typeof(Belnelia.BPC.DataDefinition.IDynamicDefinitionDouble).IsAssignableFrom(handle.ClassAttribute.ClassAttributeDefinition.ValueType))
         {
            result = new ClassAttributeDynamicDataState<double>(handle, nodeManager);
         }
         else if(typeof(Belnelia.BPC.DataDefinition.IDynamicDefinitionInteger).IsAssignableFrom(handle.ClassAttribute.ClassAttributeDefinition.ValueType))
         {
            result = new ClassAttributeDynamicDataState<int>(handle, nodeManager);
         }
         else
         {
            result = new ClassAttributeDynamicDataState<string>(handle, nodeManager);
         }
         if (result != null)
         {
            // Create and the access levels are applied through the AnalogItemState view of the
            // result.
            AnalogItemState state = result as AnalogItemState;
            state.Create(
               handle.SystemContext,
               handle.NodeId,
               handle.BrowseName,
               handle.DisplayName,
               false);

            SetStateSecurity(handle, state);
            // HistoryRead is added only after SetStateSecurity, because that call overwrites both
            // access levels. It is granted wherever current reading is, so CurrentRead becomes
            // CurrentRead | HistoryRead while 0 stays 0. The two levels are handled separately.
            if ((state.AccessLevel & AccessLevels.CurrentRead) == AccessLevels.CurrentRead)
            {
               state.AccessLevel |= AccessLevels.HistoryRead;
            }
            if ((state.UserAccessLevel & AccessLevels.CurrentRead) == AccessLevels.CurrentRead)
            {
               state.UserAccessLevel |= AccessLevels.HistoryRead;
            }
         }
         return result;
      }

      /// <summary>
      /// Exposes the unit range held by the handle. Range's constructor takes the high limit first,
      /// so UomRange becomes High and UomBase becomes Low.
      /// </summary>
      static internal UomRangePropertyState CreateUomRangePropertyState(UomRangeNodeHandle handle, MmdmNodeManager nodeManager)
      {
         if (handle == null)
         {
            throw new ArgumentNullException("handle");
         }

         UomRangePropertyState result = new UomRangePropertyState(handle, nodeManager);
         result.Create(
            handle.SystemContext,
            handle.NodeId,
            handle.BrowseName,
            handle.DisplayName,
            false);
         result.Value = new Range(handle.UomRange, handle.UomBase);
         return result;
      }

      /// <summary>
      /// Exposes the unit text as an EUInformation value, built from the unit text and the handle's
      /// namespace.
      /// </summary>
      static internal UomPropertyState CreateUomPropertyState(UomNodeHandle handle, MmdmNodeManager nodeManager)
      {
         if (handle == null)
         {
            throw new ArgumentNullException("handle");
         }

         UomPropertyState result = new UomPropertyState(handle, nodeManager);
         result.Create(
            handle.SystemContext,
            handle.NodeId,
            handle.BrowseName,
            handle.DisplayName,
            false);
         result.Value = new EUInformation(handle.UomText, handle.Namespace);
         return result;
      }
      
      /// <summary>
      /// Maps a .NET type to a PropertyState&lt;T&gt;. bool, short, int, long, double and DateTime
      /// map one to one, as do the arrays of all of them except bool. Dynamic double and integer
      /// definitions map to double and int. IsAssignableFrom on a value type matches only that
      /// exact type, so float, int? or a null type all fall back to string. The state is then
      /// created under the handle's node id and names, and its access rights are set.
      /// </summary>
      static internal PropertyState CreatePropertyState(ItemNodeHandle handle, Type propertyType)
      {
         PropertyState result = null;
         if (typeof(bool).IsAssignableFrom(propertyType))
         {
            result = new PropertyState<bool>(null);
         }
         else if (typeof(short).IsAssignableFrom(propertyType))
         {
            result = new PropertyState<short>(null);
         }
         else if (typeof(short[]).IsAssignableFrom(propertyType))
         {
            result = new PropertyState<short[]>(null);
         }
         else if (typeof(int).IsAssignableFrom(propertyType))
         {
            result = new PropertyState<int>(null);
         }
         else if (typeof(int[]).IsAssignableFrom(propertyType))
         {
            result = new PropertyState<int[]>(null);
         }
         else if (typeof(long).IsAssignableFrom(propertyType))
         {
            result = new PropertyState<long>(null);
         }
         else if (typeof(long[]).IsAssignableFrom(propertyType))
         {
            result = new PropertyState<long[]>(null);
         }
         else if (typeof(double).IsAssignableFrom(propertyType))
         {
            result = new PropertyState<double>(null);
         }
         else if (typeof(double[]).IsAssignableFrom(propertyType))
         {
            result = new PropertyState<double[]>(null);
         }
         else if (typeof(DateTime).IsAssignableFrom(propertyType))
         {
            result = new PropertyState<DateTime>(null);
         }
         else if (typeof(DateTime[]).IsAssignableFrom(propertyType))
         {
            result = new PropertyState<DateTime[]>(null);
         }
         else if (typeof(Belnelia.BPC.DataDefinition.IDynamicDefinitionDouble).IsAssignableFrom(propertyType))
         {
            result = new PropertyState<double>(null);
         }
         else if (typeof(Belnelia.BPC.DataDefinition.IDynamicDefinitionInteger).IsAssignableFrom(propertyType))
         {
            result = new PropertyState<int>(null);
         }
         else
         {
            result = new PropertyState<string>(null);
         }

         if (result != null)
         {
            result.Create(
               handle.SystemContext,
               handle.NodeId,
               handle.BrowseName,
               handle.DisplayName,
               false);
            SetStateSecurity(handle, result);
         }
         return result;
      }

      /// <summary>
      /// Blocks writes to every attribute through both write masks, then copies the access levels
      /// that the handle computes for its context. GetAccessLevel takes the user level first. A
      /// null state is ignored.
      /// </summary>
      static internal void SetStateSecurity(ItemNodeHandle handle, BaseVariableState state)
      {
         if (state != null)
         {
            state.WriteMask = AttributeWriteMask.None;
            state.UserWriteMask = AttributeWriteMask.None;
            byte accessLevel = 0;
            byte userAccessLevel = 0;
            handle.GetAccessLevel(handle.SystemContext, ref userAccessLevel, ref accessLevel);
            state.AccessLevel = accessLevel;
            state.UserAccessLevel = userAccessLevel;
         }
      }
   }

   /// <summary>
   /// Root of the hierarchy branch, with a fixed name, description and namespace, and one child for
   /// each hierarchy.
   /// </summary>
   internal class HierarchiesNodeHandle : MmdmNodeHandle
   {
      public HierarchiesNodeHandle()
         : base()
      {
      }
      
      internal override string Namespace
      {
         get
         {
            return Namespaces.HierarchiesNamespaceUri;
         }
      }

      internal override ushort NamespaceIndex
      {
         get { return Namespaces.HierarchiesIndex; }
      }

      public override string SymbolicName
      {
         get { return "Hierarchies"; }
      }

      public override string Description
      {
         get { return "mMDM Hierarchy Definitions"; }
      }

      /// <summary>
      /// Because this is an iterator, the hierarchy collection at the active date is queried only
      /// when the children are enumerated. No collection means no children.
      /// </summary>
      protected override IEnumerable<INodeHandle> FetchChildren()
      {
         UnderlyingSystem underlyingSystem = new UnderlyingSystem(SystemContext);
         Belnelia.Enterprise.Repository.IRepositoryItemCollectionAt existingHierarchies = underlyingSystem.ControlServices.GetCollectionAt(typeof(Belnelia.BPC.Hierarchy.IHierarchyCollection), underlyingSystem.ControlServices.ActiveDate);
         if (existingHierarchies != null)
         {
            foreach (Belnelia.BPC.Hierarchy.IHierarchyDefinition hierarchy in existingHierarchies)
            {
               yield return Factory.CreateHierarchyItemNodeHandle(SystemContext, NodeManager, hierarchy);
            }
         }
      }
   }

   /// <summary>
   /// Handle for one hierarchy definition; its only child is the hierarchy's root node.
   /// </summary>
   internal class HierarchyItemNodeHandle : ItemNodeHandle
   {
      public HierarchyItemNodeHandle(Belnelia.BPC.Hierarchy.IHierarchyDefinition item)
         : base(item)
      {
      }
      
      public override string ItemIdentifier
      {
         // "H" plus the item's identifier is the form that the "H{" branch of
         // ConstructNodeHandleFromStringNodeId parses back. Without an item it is "H{", which that
         // branch reserves and resolves to null.
         get { return "H" + (Item != null ? Item.CreateIdentifier().ToString() : "{"); }
      }

      /// <summary>
      /// A hierarchy without a root node has no children.
      /// </summary>
      protected override IEnumerable<INodeHandle> FetchChildren()
      {
         if (Item != null)
         {
            Belnelia.BPC.Hierarchy.IHierarchyDefinition hierarchy = (Belnelia.BPC.Hierarchy.IHierarchyDefinition)Item;
            if (hierarchy.RootNode != null)
            {
               yield return Factory.CreateHierarchyNodeNodeHandle(SystemContext, NodeManager, hierarchy.RootNode);
            }
         }
      }
   }

   /// <summary>
   /// Handle for one node inside a hierarchy. Its children are its content item's folders, followed
   /// by its child nodes.
   /// </summary>
   internal class HierarchyNodeNodeHandle : MmdmNodeHandle
   {
      Belnelia.BPC.Hierarchy.IHierarchyNodeDefinition m_hierarchyNode = null;

      public HierarchyNodeNodeHandle(Belnelia.BPC.Hierarchy.IHierarchyNodeDefinition hierarchyNode)
      {
         m_hierarchyNode = hierarchyNode;
      }
      
      internal override void Initialize(ISystemContext systemContext, MmdmNodeManager nodeManager, Type parentType)
      {
         base.Initialize(systemContext, nodeManager, parentType);
      }

      internal override string Namespace
      {
         get
         {
            return Namespaces.HierarchiesNamespaceUri;
         }
      }
      
      internal override ushort NamespaceIndex
      {
         get { return Namespaces.HierarchiesIndex; }
      }

      public override string SymbolicName
      {
         get { return m_hierarchyNode.Name; }
      }

      /// <summary>
      /// The parent is the parent hierarchy node, or the hierarchy itself for a root node. A
      /// temporary handle is built only to read its NodeId.
      /// </summary>
      public override NodeId ParentNodeId
      {
         get
         {
            if (m_hierarchyNode.ParentNode != null)
            {
               return Factory.CreateHierarchyNodeNodeHandle(SystemContext, NodeManager, m_hierarchyNode.ParentNode).NodeId;
            }
            return Factory.CreateHierarchyItemNodeHandle(SystemContext, NodeManager, m_hierarchyNode.Hierarchy).NodeId;
         }
      }

      public override string ItemIdentifier
      {
         // "^" plus the hierarchy identifier plus the node path, which the "^" branch of the
         // parser splits at the first '}'.
         get { return "^" + m_hierarchyNode.Hierarchy.CreateIdentifier().ToString() + m_hierarchyNode.Path; }
      }

      /// <summary>
      /// Item folders come first, then the child nodes in ChildNodes order. The list is built in
      /// full before it is returned.
      /// </summary>
      protected override IEnumerable<INodeHandle> FetchChildren()
      {
         List<INodeHandle> result = new List<INodeHandle>();
         result.AddRange(FetchItemChildren());
         foreach (Belnelia.BPC.Hierarchy.IHierarchyNodeDefinition childNode in m_hierarchyNode.ChildNodes)
         {
            result.Add(Factory.CreateHierarchyNodeNodeHandle(SystemContext, NodeManager, childNode));
         }
         return result;
      }

      /// <summary>
      /// Resolves the node's content to a repository item. A time-spanned element is narrowed to
      /// its version at the active date, and a null at either step yields no folders.
      /// </summary>
      private IEnumerable<INodeHandle> FetchItemChildren()
      {
         List<INodeHandle> result = new List<INodeHandle>();
         if (m_hierarchyNode.ContentIdentifier != null)
         {
            Belnelia.Enterprise.Repository.IRepositoryItem item = GetRepositoryItem(SystemContext, m_hierarchyNode.ContentIdentifier);
            if (item != null)
            {
               UnderlyingSystem underlyingSystem = new UnderlyingSystem(SystemContext);
               if (item is Belnelia.Enterprise.Repository.ITimespanElement)
               {
                  item = ((Belnelia.Enterprise.Repository.ITimespanElement)item).At(underlyingSystem.ControlServices.ActiveDate);
               }
               if(item != null)
               {
                  ItemPropertiesNodeHandle propsNode = Factory.CreateItemPropertiesNodeHandle(SystemContext, NodeManager, item);
                  result.Add(propsNode);

                  // The classes folder is added only when a class repository exists, the item is
                  // classed and at least one of its classes is visible; otherwise only the
                  // properties folder is listed.
                  Belnelia.Enterprise.Repository.IRepository classRepository = underlyingSystem.ControlServices.GetRepository(typeof (Belnelia.BPC.Class.IClassDefinition));
                  if (classRepository != null
                     && item is Belnelia.BPC.Class.IClassedItem
                     && UnderlyingSystem.GetVisibleClasses((Belnelia.BPC.Class.IClassedItem)item, classRepository).Count > 0)
                  {
                     result.Add(Factory.CreateItemClassesNodeHandle(SystemContext, NodeManager, (Belnelia.BPC.Class.IClassedItem)item));
                  }
               }
            }
         }

         return result;
      }
   }
}
