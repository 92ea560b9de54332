/*
 * Exposes one class attribute value of a classed item as an OPC UA variable node, built on the
 * first read of NodeState and then cached in Node. The factory builds the node, which takes the
 * attribute definition's description and gets a denied status when the user lacks read access. The
 * value is then filled by the attribute's value type. Primitive and DateTime values come straight
 * from the attribute. Identifier and URI values, and every other type, are resolved through the
 * node manager's LiveValueReader, one call per element for arrays. For other types, the reader's
 * message text sets the status. Values of dynamic-definition types get a separate analog item
 * node, which carries unit data and replaces the property node.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Belnelia.BPC.Class;
using Belnelia.Enterprise;
using Belnelia.Enterprise.Workspace;
using Opc.Ua;
using Opc.Ua.Server;
using DataDefinitionInterface = Belnelia.BPC.DataDefinition;
using Belnelia.BPC.DataDefinition;
using Belnelia.Enterprise.Repository;

namespace Belnelia.BPC.OpcUa.Server
{
    public class ClassAttributeNodeHandle : ItemNodeHandle
    {
        /// <summary>
        /// The attribute value behind this node; its definition supplies the name, description,
        /// value type and array flag used below.
        /// </summary>
        private IClassAttributeValue m_classAttrib;
		public IClassAttributeValue ClassAttribute
		{
			get { return m_classAttrib; }
			set { m_classAttrib = value; }
		}

        public ClassAttributeNodeHandle(IClassedItem classedItem, IClassAttributeValue classAttrib)
            : base(classedItem)
        {
            m_classAttrib = classAttrib;
        }
     
        /// <summary>
        /// A class attribute is a leaf, so the list stays empty and the node has nothing to browse
        /// below it.
        /// </summary>
        protected override IEnumerable<INodeHandle> FetchChildren()
        {
            List<INodeHandle> children = new List<INodeHandle>();
           
            return children;
        }

        /// <summary>
        /// Variable matches the property or analog item state that NodeState builds.
        /// </summary>
        internal override NodeClass GetNodeClass()
        {
            return NodeClass.Variable;
        }

		public override NodeState NodeState
		{ 
			get
			{
			    // Node is built and read only once; later calls return the same state and the
			    // value as first read, unless the factory returned null, in which case the next
			    // call tries again.
			    if (Node == null)
			    {
			        PropertyState state = Factory.CreateClassAttributePropertyState(this, NodeManager);
			        if (state != null)
			        {
				        state.Description = ClassAttribute.ClassAttributeDefinition.Description;
				        Node = state;
                        // Without CurrentRead access the status becomes BadUserAccessDenied, and
                        // the branches below that test for a Good status then skip reading the
                        // value.
                        if ((state.UserAccessLevel & AccessLevels.CurrentRead) != AccessLevels.CurrentRead)
					    {
						    state.StatusCode = Opc.Ua.StatusCodes.BadUserAccessDenied;
					    }

					    if (Item is IClassedItem)
					    {
							string messageText = null;
							// The reader comes from the node manager for this classed item; with
							// no reader nothing is read and the node keeps what the factory gave
							// it.
							LiveValueReader reader = NodeManager.GetValueReader(Item as IClassedItem);
							if (reader != null)
							{
								if (m_classAttrib.ClassAttributeDefinition.IsArray)
								{
                                    if ( state.StatusCode == StatusCodes.Good)
									{
										object value = null;

										try
										{
											// A failure reading the value sets the status, as a
											// failed read of any other value does, and the array
											// branch then sees null and sets nothing.
											value = m_classAttrib.Value;
										}
										catch
										{
											state.StatusCode = StatusCodes.BadCommunicationError;
										}

										Array arr = value as Array;

										// A null or empty array leaves state.Value unset.
										if (arr != null && arr.Length > 0)
										{
											// Arrays of these primitive element types are copied
											// whole from the attribute, without going through the
											// reader.
											if (m_classAttrib.ClassAttributeDefinition.ValueType == typeof(string) ||
												m_classAttrib.ClassAttributeDefinition.ValueType == typeof(int) ||
											    m_classAttrib.ClassAttributeDefinition.ValueType == typeof(short) ||
											    m_classAttrib.ClassAttributeDefinition.ValueType == typeof(long) ||
											    m_classAttrib.ClassAttributeDefinition.ValueType == typeof(double) ||
											    m_classAttrib.ClassAttributeDefinition.ValueType == typeof(float) ||
											    m_classAttrib.ClassAttributeDefinition.ValueType == typeof(bool) ||
											    m_classAttrib.ClassAttributeDefinition.ValueType == typeof(DateTime))
											{
												state.Value = m_classAttrib.Value;
											}
											else if (typeof(IIdentifier).IsAssignableFrom(m_classAttrib.ClassAttributeDefinition.ValueType) ||
													 typeof(IUriValue).IsAssignableFrom(m_classAttrib.ClassAttributeDefinition.ValueType))
											{
												// One slot per element, and a null element stays
												// null; for a three-element array with a null middle
												// entry the result is [r0, null, r2], where r0 and
												// r2 are what the reader returned for indexes 0 and
												// 2.
												object[] values = new object[arr.Length];

												for (int ii = 0; ii < arr.Length; ii++)
												{
													if (arr.GetValue(ii) != null)
													{
														object elementValue;
														// The reader resolves element ii of the attribute
														// into elementValue; messageText is passed along but
														// is not examined in this branch.
														reader.SetValues(Item, m_classAttrib, ii, out elementValue, ref messageText); 

														// Samples are unwrapped to their plain value;
														// anything else is stored as the reader returned it.
														if (elementValue is ISample)
														{
															values[ii] = LiveValueReader.ExtractSampleValue(elementValue);
														}
														else
														{
															values[ii] = elementValue;
														}
													}
												}
	
												state.Value = values;
											}
											else if (typeof(IClassAttributeStatusIndicator).IsAssignableFrom(m_classAttrib.ClassAttributeDefinition.ValueType))
											{
												throw new Exception("Do we support arrays of status indicators?");
											}
										}
									}
								}
								else if (m_classAttrib.ClassAttributeDefinition.ValueType == typeof(string)	||
											m_classAttrib.ClassAttributeDefinition.ValueType == typeof(int) ||
										    m_classAttrib.ClassAttributeDefinition.ValueType == typeof(short) ||
										    m_classAttrib.ClassAttributeDefinition.ValueType == typeof(long) ||
										    m_classAttrib.ClassAttributeDefinition.ValueType == typeof(double) ||
										    m_classAttrib.ClassAttributeDefinition.ValueType == typeof(float) ||
										    m_classAttrib.ClassAttributeDefinition.ValueType == typeof(bool) ||
										    m_classAttrib.ClassAttributeDefinition.ValueType == typeof(DateTime))
								{
									// Non-array primitive values are taken directly from the
									// attribute; this branch does not test the status first.
									state.Value = m_classAttrib.Value;
								}
								else
								{
									object item = null;

                                    if (state.StatusCode == StatusCodes.Good)
									{
										// Index -1 is passed here, where the array branch passes
										// element positions 0 to n-1.
										reader.SetValues(Item, m_classAttrib, -1, out item, ref messageText);

										// The message prefix picks the status: "No " gives
										// BadDataUnavailable, "Failed " BadCommunicationError,
										// "Class " BadInvalidState, and any other nonempty text
										// BadConfigurationError; an empty message leaves the
										// status Good.
										if (!String.IsNullOrEmpty(messageText))
										{
											if (messageText.StartsWith("No "))
											{
												state.StatusCode = StatusCodes.BadDataUnavailable;
											}
											else if (messageText.StartsWith("Failed "))
											{
												state.StatusCode = StatusCodes.BadCommunicationError;
											}
											else if (messageText.StartsWith("Class "))
											{
												state.StatusCode = StatusCodes.BadInvalidState;
											}
											else
											{
												state.StatusCode = StatusCodes.BadConfigurationError;
											}
										}
									}

									// Dynamic-definition values get their own node from the
									// factory, which copies this property's description and
									// status, with the local time as its timestamp.
									if (typeof(IDynamicDefinition).IsAssignableFrom(m_classAttrib.ClassAttributeDefinition.ValueType))
									{
                                    IClassAttributeDynamicDataState dynamicState = Factory.CreateClassAttributeDynamicDataState(this, NodeManager);
						            AnalogItemState astate = dynamicState as AnalogItemState;

						            astate.Description = state.Description;
                                    astate.SetStatusCode(SystemContext, state.StatusCode, DateTime.Now);

						            // Value, unit text, base and range are filled only on a Good
						            // status when the reader returned a sample; otherwise the
						            // analog node carries just the description and status.
						            if (state.StatusCode == StatusCodes.Good)
						            {
							            ISample sample = item as ISample;
							            if (sample != null)
							            {
								            astate.Value	   = item;
								            dynamicState.UomText   = sample.UomText;
								            dynamicState.UomBase   = sample.UomBase;
								            dynamicState.UomRange  = sample.UomRange;
								            // The EURange child was made before the range was known.
								            astate.EURange.Value   = new Range(sample.UomRange, sample.UomBase);
							            }
						            }

						            // The analog node replaces the property state as the cached
						            // Node, so the property state built above is dropped.
						            Node = astate;
									}
									else if (item is ISample)
									{
                                        // Non-dynamic samples are unwrapped; on a bad status the
                                        // value stays unset.
                                        if (state.StatusCode == StatusCodes.Good)
									    state.Value = LiveValueReader.ExtractSampleValue(item);
							}
									else
									{
                                        // Any other result is stored as the reader returned it,
                                        // again only on a Good status.
                                        if (state.StatusCode == StatusCodes.Good)
									    state.Value = item;
								}
								}
							}
						}
					}
				}

				return Node;
			}
		}

		public override string SymbolicName
		{
			get { return ClassAttribute.ClassAttributeDefinition.Name; }
		}

		public override string ItemIdentifier
		{
			get
			{
				// The attribute's full name follows an "@"; an item identifier "P" and full name
				// "F" give "P@F".
				return base.ItemIdentifier + "@" + m_classAttrib.FullName;
			}
		}

		public override NodeId TypeDefinitionId
		{
			// Always reported as an OPC UA PropertyType, even when NodeState returns the analog
			// item node.
			get { return VariableTypeIds.PropertyType; }
		}
    }
}
