/*
 * Runs the external program "iduu", found through PATH, passing the scan result file under the
 * common application data folder as its only argument. It waits for the program to exit and logs
 * the exit code. Any exception, such as the program not being found, is logged as an error and not
 * rethrown, so the caller's run carries on.
 */
using AnalyzerTask;
using Intel.DCA.Common;
using System;
using System.Diagnostics;
using System.IO;

namespace DriverDetection
{
    public partial class DriverDetectionTask
    {
        /// <summary>
        /// Scans the device information with the IDUU scanner, which writes the scan result file to the IDUU data folder.
        /// </summary>
        /// <param name="options">The options.</param>
        protected void ScanDeviceInformation(AnalyzerTaskExecutionOptions options)
        {
            try
            {
                string iduuScanFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Intel\SUR\IDUU\AppData\", "appdata-dca.xml");
                options.Logger.Log(SvcLogger.LogLevel.Trace, "scanning the device information into the file: " + iduuScanFile);
                using (Process scanner = Process.Start("iduu", new[] { iduuScanFile }))
                {
                    // There is no timeout, so the run does not continue until the scanner process
                    // has ended.
                    scanner.WaitForExit();
                    options.Logger.Log(SvcLogger.LogLevel.Trace, "IDUU scanner exit code: " + scanner.ExitCode);
                }
            }
            catch (Exception ex)
            {
                options.Logger.Log(SvcLogger.LogLevel.Error, "Error while scanning the device information. Details: " + ex.ToString());
            }
        }
    }
}
