using AnalyzerTask;
using Intel.DCA.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace DriverDetection
{
    /// <summary>
    /// Driver detection analyzer module.
    /// This module collects the IDUU driver installation status from the event log,
    /// periodically scans the device information and collects the scan result files.
    /// </summary>
    public partial class DriverDetectionTask : AnalyzerTaskBase
    {
        public const string ID = "DriverDetectionTask";
        private static int driverDetectionCounter = 0;
        private const int DefaultDriverDetectionFrequency = 7;

        // List of IDUU data files
        private string[] xmlFiles = new[] { "appdata-iduu.xml", "appdata-dca.xml", "appdata.xml" };

        /// <summary>
        /// The constructor.
        /// </summary>
        /// <param name="dependencies">The dependencies that for use by this AnalyzerTask</param>
        /// <param name="paramString">Optinal parameter for this module. null if not used</param>
        public DriverDetectionTask(List<string> dependencies, string paramString = null) : base(ID, dependencies, paramString)
        {

        }

        private bool PerformScanDeviceInformation(AnalyzerTaskExecutionOptions options)
        {
            // The counter is static, so every instance in the process shares one schedule. With a
            // frequency of 7 and a starting value of 0, the first call drops it to -1 and resets
            // it to 7, which does not scan. Calls 2 to 7 bring it down to 1, and only the 7th call
            // scans. The cycle then repeats every 7 calls.
            driverDetectionCounter--;

            if (driverDetectionCounter <= 0)
            {
                try
                {
                    int driverDetectionFreq = PolicyManager.Instance.Policy.DriverDetectionFrequency;
                    // A zero or negative policy value falls back to the default instead of
                    // stopping scans.
                    driverDetectionCounter = (driverDetectionFreq > 0) ? driverDetectionFreq : DefaultDriverDetectionFrequency;
                }
                catch (Exception exception)
                {
                    options.Logger.Log(SvcLogger.LogLevel.Warning, "Error while setting driverDetectionCounter from policy.  Setting it to the default value: " + DefaultDriverDetectionFrequency + "\nDetails: " + exception.ToString());
                    driverDetectionCounter = DefaultDriverDetectionFrequency;
                }
            }

            // A scan happens only on the call where the countdown reaches 1. With a frequency of
            // 1, the counter resets to 1 on every call, so every call scans.
            return (driverDetectionCounter == 1);
        }

        /// <summary>
        /// Execution method of analyzer module.
        /// </summary>
        /// <param name="options">contains various fields that may be used by analyzer module.</param>
        /// <exception cref="System.ArgumentNullException">if options is set to null</exception>
        public override void Execute(AnalyzerTaskExecutionOptions options)
        {
            // This check comes before any logging because every later step writes through
            // options.Logger.
            if (options == null || options.Logger == null)
            {
                throw new ArgumentNullException("options", "analyzer task execution options are not set up correctly.");
            }

            options.Logger.Log(SvcLogger.LogLevel.Trace, "Driver detection module started...");

            // retrieve the installation status of last IDUU driver checking
            GetIDUUDriverInstallationStatus(options);

            // scan the device information
            if (PerformScanDeviceInformation(options))
            {
                // scan the device information
                ScanDeviceInformation(options);
            }
            else
            {
                options.Logger.Log(SvcLogger.LogLevel.Verbose, "Skipping device scan this time. DriverDectionCount: " + driverDetectionCounter);
            }

            // Retrieve the scan results
            GetDriverScanResults(options);

            options.Logger.Log(SvcLogger.LogLevel.Trace, "Driver detection module completed...");
        }

        /// <summary>
        /// Gets the driver scan results.
        /// </summary>
        /// <param name="options">The options.</param>
        protected void GetDriverScanResults(AnalyzerTaskExecutionOptions options)
        {
            string xmlFileName;
            string iduuProcessedFile;

            // Go through IDUU data files
            for (int i = 0; i < xmlFiles.Length; i++)
            {
                xmlFileName = xmlFiles[i];
                iduuProcessedFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Intel\SUR\IDUU\AppData\", xmlFileName);
                options.Logger.Log(SvcLogger.LogLevel.Trace, "looking for the file: " + iduuProcessedFile);
                if (File.Exists(iduuProcessedFile))
                {
                    try
                    {
                        // copy the file to the upload data location and delete the original
                        options.Logger.Log(SvcLogger.LogLevel.Trace, "copying the file: " + iduuProcessedFile);
                        string iduuFileDestination = Path.Combine(options.CollectorDataLocation, options.DefaultRelativeUploadDataLocation, xmlFileName);
                        // The copy overwrites any earlier upload copy and runs before the delete.
                        // If the copy fails, the source stays and is tried again next run. If only
                        // the delete fails, the next run copies the same file again.
                        File.Copy(iduuProcessedFile, iduuFileDestination, true);
                        File.Delete(iduuProcessedFile);
                    }
                    catch (Exception ex)
                    {
                        options.Logger.Log(SvcLogger.LogLevel.Error, "error while processing a file: " + iduuProcessedFile + " " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the log of IDUU driver checking per device from Event Log and saves it.
        /// </summary>
        /// <param name="options">The options.</param>
        protected void GetIDUUDriverInstallationStatus(AnalyzerTaskExecutionOptions options)
        {
            var logger = options.Logger;
            try
            {
                logger.Log(SvcLogger.LogLevel.Trace, "Querying Event Log starts");

                var eventRecords = GetEventRecords(options.LastAnalysisTime, options.StartTime, "Application", "IDUU", logger);
                logger.Log(SvcLogger.LogLevel.Trace, "installation status count: " + eventRecords.Count());
                List<XElement> rawDevicesRetrieved = new List<XElement>();
                foreach (var iduuInstallationStatusRecord in eventRecords)
                {
                    string rawRecord = null;
                    try
                    {
                        // Only the first event property is read, and a value that is not a string
                        // becomes null and is skipped.
                        rawRecord = iduuInstallationStatusRecord.Properties.FirstOrDefault().Value as string;
                        if (!string.IsNullOrWhiteSpace(rawRecord))
                        {
                            rawDevicesRetrieved.Add(XElement.Parse(rawRecord));
                        }
                    }
                    catch (System.Xml.XmlException xmlEx)
                    {
                        // A malformed record is logged and skipped, and the remaining records are
                        // still collected.
                        logger.Log(SvcLogger.LogLevel.Warning, "Error parsing IDUU driver installation status. Details: " + xmlEx + "\nRecords: " + rawRecord);
                    }
                }

                // When no record parses, no InstallationStatus.xml is written on this run.
                if (rawDevicesRetrieved.Count != 0)
                {
                    logger.Log(SvcLogger.LogLevel.Trace, "Saving installation status");
                    XElement deviceInstallationStatus = new XElement("InstallationDevices", rawDevicesRetrieved);
                    // Each parsed record becomes a child of one InstallationDevices root element.
                    deviceInstallationStatus.Save(Path.Combine(options.CollectorDataLocation, options.DefaultRelativeUploadDataLocation, "InstallationStatus.xml"));
                }
            }
            catch (Exception ex)
            {
                // Any failure here is logged without rethrowing, so the scan and result collection
                // in Execute still run.
                logger.Log(SvcLogger.LogLevel.Error, "Error while getting driver installation status. Details: " + ex.ToString());
            }
        }

        /// <summary>
        /// Queries the windows event log reader to get event records.
        /// </summary>
        /// <param name="afterTimestamp">The after timestamp.</param>
        /// <param name="beforeTimestamp">The before timestamp.</param>
        /// <param name="logName">Name of the log.</param>
        /// <param name="providerName">Name of the provider.</param>
        /// <param name="logger">The logger.</param>
        /// <returns>A list of event record.</returns>
        protected List<EventRecord> GetEventRecords(DateTime afterTimestamp, DateTime beforeTimestamp, string logName, string providerName, SvcLogger logger)
        {
            List<EventRecord> eventRecordList = new List<EventRecord>();
            // Both bounds are converted to UTC in round-trip format because the event SystemTime
            // is in UTC. Both comparisons are inclusive, so an event stamped exactly on a boundary
            // matches.
            string querystring = String.Format("*[System[ Provider[@Name = '{0}'] and TimeCreated[@SystemTime >= '{1}'] and TimeCreated[@SystemTime <= '{2}']]]", providerName, afterTimestamp.ToUniversalTime().ToString("o"), beforeTimestamp.ToUniversalTime().ToString("o"));
            logger.Log(SvcLogger.LogLevel.Trace, "every query string: " + querystring);
            EventLogQuery eventLogQuery = new EventLogQuery(logName, PathType.LogName, querystring);

            EventLogReader logReader = new EventLogReader(eventLogQuery);
            EventRecord eventInstance;
            // ReadEvent returns null once the query results are exhausted.
            while ((eventInstance = logReader.ReadEvent()) != null)
            {
                eventRecordList.Add(eventInstance);
            }

            return eventRecordList;
        }

    }
}
