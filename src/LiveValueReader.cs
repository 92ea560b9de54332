using System;
using System.Collections.Generic;
using log4net;
using Belnelia.BPC.Class;
using Belnelia.BPC.Calculation;
using Belnelia.BPC.DataDefinition;
using Belnelia.BPC.UnitOfMeasure;
using Belnelia.Enterprise;
using Belnelia.Enterprise.Repository;
using Belnelia.BPC.Windows.Controls;

namespace Belnelia.BPC.OpcUa.Server
{
    /// <summary>
    /// Aggregates live value requests for dynamic data collections associated with class item value definitions
    /// </summary>
    public partial class LiveValueReader : IDisposable
    {
        /// <summary>
        /// Only Dispose stops and removes the collections whose IDs are in ddcIdList; collections
        /// that already existed in the repository are left running.
        /// </summary>
        static readonly ILog diagnosticLog = LogManager.GetLogger(typeof(LiveValueReader));

        private IClassedItemRepository classedRepo;
        private ControlServices controlServices;

        /// <summary>
        /// Sum of the Count of the collections created here, minus the Count of any removed by
        /// RemoveItem.
        /// </summary>
        private int ddcCount = 0;
        List<int> ddcIdList = new List<int>();

        private bool liveValuesRequested = false;
        public bool LiveValuesRequested
        {
            get { return this.liveValuesRequested; }
            set { this.liveValuesRequested = value; }
        }

        public IRepository Repository
        {
            get { return this.classedRepo; }
        }

        public int DynamicDefinitionCount
        {
            get { return this.ddcCount; }
        }

        /// <summary>
        /// controlServices may be null; SetValues then returns only the "Bad state" status message.
        /// </summary>
        public LiveValueReader(IClassedItemRepository repo, ControlServices controlServices)
        {
            this.classedRepo = repo;
            this.controlServices = controlServices;
        }

        /// <summary>
        /// Creates a dynamic data collection for the classed item if none exists yet
        /// </summary>
        /// <param name="repositoryItem"></param>
        public void AddItem(IClassedItem repositoryItem)
        {
            IDataDefinitionCollection ddc = null;
            // Collections are found by item name, so items with the same name share one collection
            // and only the first AddItem creates it.
            if (this.classedRepo.FindDataDefinitionCollections(repositoryItem.Name).Length == 0)
            {
                ddc = this.classedRepo.CreateDataDefinitionCollection(repositoryItem.Name, "", repositoryItem.CreateIdentifier());
                // The ID is recorded so StopDynamicDataCollections can find this collection again
                // by ID.
                this.ddcIdList.Add(ddc.ID);
                this.classedRepo.AddDataDefinitionCollection(ddc);
                this.ddcCount += ddc.Count;
            }
            else if (this.ddcCount <= 0)
            {
                // An existing collection adds nothing to ddcCount. The count is only raised to 1,
                // and only when nothing has been counted yet.
                this.ddcCount++;
            }

            // Cleared after every add, whether or not a collection was created.
            this.liveValuesRequested = false;
        }

        /// <summary>
        /// Finds dynamic data collection associated with the given class item and removes it
        /// </summary>
        /// <param name="repositoryItem"></param>
        public void RemoveItem(IRepositoryItem repositoryItem)
        {
            if (repositoryItem != null)
            {
                // Only the first match is removed. Its ID stays in ddcIdList, and disposal skips
                // any ID the repository no longer finds.
                IDataDefinitionCollection[] ddcs = this.classedRepo.FindDataDefinitionCollections(repositoryItem.Name);
                if (ddcs.Length > 0)
                {
                    this.ddcCount -= ddcs[0].Count;
                    this.classedRepo.RemoveDataDefinitionCollection(ddcs[0]);
                }
            }
        }

        /// <summary>
        /// On return, a null or empty statusMessage with a non-null attributeValue means success.
        /// attributeValue is then an ISample, a string or a resolved item name. The incoming
        /// statusMessage is always discarded.
        /// </summary>
        public void SetValues(IRepositoryItem item, IClassAttributeValue caValue, int arrayIndex, out object attributeValue, ref string statusMessage)
        {
            attributeValue = null;
            statusMessage = null;

            if (this.controlServices != null)
            {
                bool isDynamicData = false;
                object value = null;

                if (caValue != null)
                {
                    // The type checks are exclusive and run in order: dynamic data, then
                    // calculation, then status indicator. The first match wins.
                    isDynamicData = typeof(IDynamicDefinition).IsAssignableFrom(caValue.ClassAttributeDefinition.ValueType);
                    bool isCalculation = false;
                    bool isStatus = false;
                    if (!isDynamicData)
                    {
                        isCalculation = typeof(ICalculationDefinition).IsAssignableFrom(caValue.ClassAttributeDefinition.ValueType);
                        if (!isCalculation)
                        {
                            isStatus = typeof(IClassAttributeStatusIndicator).IsAssignableFrom(caValue.ClassAttributeDefinition.ValueType);
                        }
                    }

                    if (isDynamicData || isCalculation || isStatus)
                    {
                        // Only these three kinds request collection data before reading. Plain
                        // attributes are read directly from Value.
                        RequestLiveValues();

                        try
                        {
                            if (isDynamicData)
                            {
                                // Dynamic data is read from LiveValue; calculations and status
                                // indicators are read from Value.
                                value = caValue.LiveValue;
                            }
                            else
                            {
                                value = caValue.Value;
                            }
                        }
                        catch (Exception x)
                        {
                            // The live value property may just be unavailable at this time
                            // This may be expected if the repo item was just added or this is a new request
                            statusMessage = "Failed to read value: " + x.Message;
                        }

                        // Check value available
                        if (string.IsNullOrEmpty(statusMessage) && value != null)
                        {
                            // Check for and collect all error messages related to the value
                            if (value is IDataValue)
                            {
                                IDataValue dataValue = value as IDataValue;
                                // Every logged error is joined into statusMessage and no sample is
                                // taken. A message ending in '.' is followed by a space, any other
                                // by ", ". For example, "Timeout." then "No data" gives "Timeout.
                                // No data".
                                if (dataValue.ErrorLog.Length > 0)
                                {
                                    foreach (IErrorLogEntry error in dataValue.ErrorLog)
                                    {
                                        int startSubString = 0;
                                        if (!string.IsNullOrEmpty(statusMessage))
                                        {
                                            statusMessage = statusMessage + (statusMessage[statusMessage.Length - 1] == '.' ? " " : ", ");

                                            // Remove redundant error message
                                            if (error.ErrorMessage.StartsWith("Failed to read value: "))
                                            {
                                                // 22 is the length of "Failed to read value: ". The
                                                // prefix is stripped only from the second and later
                                                // entries.
                                                startSubString = 22;
                                            }
                                        }
                                        statusMessage = statusMessage + error.ErrorMessage.Substring(startSubString);
                                    }
                                }
                                else
                                {
                                    // Take the last sample and assign it to the OPC UA node if it holds a value
                                    ISample sample = dataValue.Samples.Length > 0 ? dataValue.Samples[dataValue.Samples.Length - 1] : null;
                                    // The whole sample is returned rather than its value, so its
                                    // timestamp and quality reach the node.
                                    if (sample != null && sample.Value != null)
                                    {
                                        attributeValue = sample;
                                    }
                                }

                                // This is reached after logged errors as well as when there is no
                                // last sample or it holds no value.
                                if (attributeValue == null)
                                {
                                    // Backwards compatibility for MMDM CDO live value reads
                                    // Initial write available from LiveValue doesn't include an initial sample with string definitions
                                    // This would result in a bad status when we subscribe to it from the OPC UA client
                                    if (attributeValue == null && typeof(IDynamicDefinitionString).IsAssignableFrom(caValue.ClassAttributeDefinition.ValueType))
                                    {
                                        // The empty string is returned even when errors were
                                        // collected above; statusMessage still carries them.
                                        attributeValue = "";
                                    }
                                    else if (string.IsNullOrEmpty(statusMessage))
                                    {
                                        // Nothing to read and no error returned
                                        statusMessage = "No live sample value found";
                                    }
                                }
                            }
                            else if (value is IStatusIndicatorEvaluator)
                            {
                                // For a status indicator, Value holds the evaluator, and the
                                // status itself is read again from LiveValue.
                                try
                                {
                                    value = caValue.LiveValue;
                                }
                                catch (Exception x)
                                {
                                    // The live value property may just be unavailable at this time
                                    // This may be expected if the repo item was just added or this is a new request
                                    statusMessage = "Failed to read value: " + x.Message;
                                }

                                if (value != null)
                                {
                                    if (value is IStatusIndicatorValue)
                                    {
                                        IStatusIndicatorValue status = value as IStatusIndicatorValue;
                                        // Rendered as "Name (RawValue)", for example "Running
                                        // (1)". Any other non-null value leaves attributeValue
                                        // null, and the value is then wrapped as a sample below.
                                        attributeValue = string.Format("{0} ({1})", status.Name, status.RawValue);
                                    }
                                }
                                else
                                {
                                    // Nothing to read and no error returned
                                    statusMessage = "No value found";
                                }
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            // Plain attributes do not request live values.
                            value = caValue.Value;
                        }
                        catch (Exception x)
                        {
                            // The value property may just be unavailable at this time
                            // This may be expected if the repo item was just added or this is a new request
                            statusMessage = "Failed to read value: " + x.Message;
                        }
                    }
                }
                else
                {
                    statusMessage = "Class value is undefined";
                }

                // Every value not already converted above is wrapped here as a Good-quality
                // sample.
                if (string.IsNullOrEmpty(statusMessage) && attributeValue == null)
                {
                    if (value != null)
                    {
                        // Extract any array items we need
                        Array arrayValue = value as Array;
                        // An index outside the array keeps the whole array as the value.
                        if (arrayValue != null && arrayValue.Length > 0 && arrayIndex < arrayValue.Length)
                        {
                            value = arrayValue.GetValue(arrayIndex);
                        }

                        if (value != null)
                        {
                            // Parse and assign all id type attributes
                            if (value is IIdentifier && this.controlServices != null)
                            {
                                // Identifiers become the referenced item's name. If the parse
                                // fails or gives no repository item, the raw identifier is wrapped
                                // as a sample.
                                object foundItem = this.controlServices.ParseIdentifier(value.ToString());
                                if (foundItem != null && foundItem is IRepositoryItem)
                                {
                                    // We have only names at the moment
                                    attributeValue = (foundItem as IRepositoryItem).Name;
                                }
                            }

                            if (attributeValue == null)
                            {
                                // Units of Measure can be specific to an attribute or defined in the attribute definition, check both
                                string uomName = null;
                                IUnitOfMeasureDefinition uomDef = null;
                                // A unit set on the attribute wins over the definition's default.
                                // An ID of 0 or less means no unit is set.
                                if (caValue.UnitOfMeasureID > 0)
                                {
                                    uomDef = caValue.UnitOfMeasure;
                                }
                                else if (caValue.ClassAttributeDefinition.DefaultUOMID > 0)
                                {
                                    uomDef = caValue.ClassAttributeDefinition.DefaultUOM;
                                }
                                if (uomDef != null)
                                {
                                    uomName = uomDef.Name;
                                }

                                // Compose the typed attribute value. The time stamps of all attribute value are only accurate up to the second since
                                // they are 'Date' fields, meaning time isn't recorded. Because we only want one read value per second, take the last
                                // modified time of the attribute values as its timestamp.
                                IAuditedTimespanElement auditedItem = item as IAuditedTimespanElement;
                                ISample attributeValueSample = null;
                                if (auditedItem != null)
                                {
                                    // The item's last change time is used so that repeated reads
                                    // of an unchanged value keep one timestamp.
                                    attributeValueSample = new Sample(auditedItem.TimeLastChanged, QualityType.Good, value, DateTime.Now, uomName, 0, 0);
                                }
                                else
                                {
                                    // Without audit times, every read carries the current time.
                                    attributeValueSample = new Sample(DateTime.Now, QualityType.Good, value, uomName, 0, 0);
                                }
                                attributeValue = attributeValueSample;
                            }
                        }
                    }
                    else
                    {
                        // Nothing to read and no error returned
                        statusMessage = isDynamicData ? "No live value found" : "";
                    }
                }

                // Failures are logged at Debug, and successes only at Trace.
                if (!string.IsNullOrEmpty(statusMessage) && diagnosticLog.IsDebugEnabled)
                {
                    if (caValue != null)
                    {
                        LogHelper.Debug(diagnosticLog, false, "Error reading class attribute value {0}. {1}", caValue.FullName, statusMessage);
                    }
                    else
                    {
                        LogHelper.Debug(diagnosticLog, false, "Error reading class attribute value. {0}", statusMessage);
                    }
                }
                else
                {
                    if (diagnosticLog.Logger.IsEnabledFor(log4net.Core.Level.Trace) && attributeValue != null)
                    {
                        object loggedValue = attributeValue;
                        if (value is ISample)
                        {
                            loggedValue = ExtractSampleValue(attributeValue);
                        }

                        LogHelper.Log(diagnosticLog, log4net.Core.Level.Trace, false, "Success reading class attribute value {0}. Value: {1}", caValue.FullName, loggedValue != null ? loggedValue.ToString() : attributeValue.ToString());
                    }
                }
            }
            else
            {
                statusMessage = "Bad state. Control services not available.";
            }
        }

        /// <summary>
        /// Stop and remove dynamic data collections
        /// </summary>
        private void StopDynamicDataCollections()
        {
            // Only collections created by this reader are touched. Updates are stopped before the
            // cache and contents are cleared, and removal comes last.
            if (this.classedRepo != null && this.classedRepo.DataDefinitionCollections.Length > 0)
            {
                if (this.ddcIdList.Count > 0)
                {
                    // Remove all samples collected for the ddcs that live value reader requested
                    foreach (int ddcId in this.ddcIdList)
                    {
                        IDataDefinitionCollection ddc = this.classedRepo.FindDataDefinitionCollection(ddcId);
                        if (ddc != null)
                        {
                            ddc.StopUpdate();
                            ddc.ClearDataCache();
                            ddc.Clear();
                            this.classedRepo.RemoveDataDefinitionCollection(ddc);
                        }
                    }
                    this.ddcIdList.Clear();
                }
            }

            this.liveValuesRequested = false;
        }

        /// <summary>
        /// Requests the data of the repository's dynamic data collections so that live values can be read.
        /// </summary>
        private void RequestLiveValues()
        {
            if (this.DynamicDefinitionCount >= 0)
            {
                // Requests data for the repository's collections, not only those created here.
                // This runs on every SetValues call for dynamic, calculation or status attributes.
                this.classedRepo.RequestDataDefinitionCollectionData(false);
            }
        }

        #region Disposal
        private bool disposedValue = false;
        /// <summary>
        /// There is no finalizer, so cleanup runs only through Dispose. Later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    StopDynamicDataCollections();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
