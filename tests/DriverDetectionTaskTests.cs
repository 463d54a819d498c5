/*
 * Tests the driver detection task through Execute and the files it leaves in a fresh temporary
 * data folder. Before each test, the constructor resets the task's static run counter, empties the
 * IDUU folder, points event log reading at the data folder and puts a source tree folder first on
 * PATH. It also sets the frequency to 7 and captures console output as the log. Dispose restores
 * standard output and deletes the data folder.
 */
using AnalyzerTask;
using Intel.DCA.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace DriverDetection.Tests
{
    // One class, not run in parallel: the tests share the static counter, the environment, the console and the IDUU folder.
    public class DriverDetectionTaskTests : IDisposable
    {
        private static readonly string IduuFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Intel\SUR\IDUU\AppData\";
        /// <summary>
        /// The path lies four directories above the test binaries and is joined with ':', the PATH
        /// separator on Unix-like systems.
        /// </summary>
        private static readonly string StubsOnPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs")) + ":" + Environment.GetEnvironmentVariable("PATH");
        private static readonly TextWriter Stdout = Console.Out;
        private readonly string data = Directory.CreateTempSubdirectory().FullName;
        private readonly StringWriter log = new StringWriter();
        private readonly DriverDetectionTask task = new DriverDetectionTask(new List<string>());

        public DriverDetectionTaskTests()
        {
            // The counter is static, so without this reset it would keep the count from earlier
            // tests and shift every scan pattern.
            typeof(DriverDetectionTask).GetField("driverDetectionCounter", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
            if (Directory.Exists(IduuFolder))
            {
                // Files left by an earlier test would otherwise be moved into this test's upload
                // folder.
                Directory.Delete(IduuFolder, true);
            }
            Directory.CreateDirectory(Upload());
            Environment.SetEnvironmentVariable("EVENT_LOG_DIR", data);
            Environment.SetEnvironmentVariable("PATH", StubsOnPath);
            PolicyManager.Instance.Policy = new Policy { DriverDetectionFrequency = 7 };
            Console.SetOut(log);
        }

        public void Dispose()
        {
            Console.SetOut(Stdout);
            Directory.Delete(data, true);
        }

        private string Upload(string file = "") => Path.Combine(data, "upload", file);

        /// <summary>
        /// With the default LastAnalysisTime of DateTime.MinValue, every logged event up to now
        /// falls in the window.
        /// </summary>
        private void Execute(DateTime lastAnalysisTime = default) => task.Execute(new AnalyzerTaskExecutionOptions
        {
            Logger = new SvcLogger(), LastAnalysisTime = lastAnalysisTime, StartTime = DateTime.Now, CollectorDataLocation = data, DefaultRelativeUploadDataLocation = "upload"
        });

        // Runs the module and tells for each run whether a scan's file was collected (S) or not (-).
        private string ScannedRuns(int runs)
        {
            string scanned = "";
            for (int run = 0; run < runs; run++)
            {
                Execute();
                scanned += File.Exists(Upload("appdata-dca.xml")) ? "S" : "-";
                // Deleting the file after each check ensures the next check sees only the next
                // run's scan.
                File.Delete(Upload("appdata-dca.xml"));
            }
            return scanned;
        }

        /// <summary>
        /// The Data text is inserted unescaped, so "&amp;lt;new/&gt;" is read back as the text
        /// "&lt;new/&gt;", an XML fragment held as the event's property value.
        /// </summary>
        private void WriteApplicationLog(params (string Provider, string Day, string Data)[] events) => File.WriteAllText(Path.Combine(data, "Application.xml"), "<Events>" + string.Concat(events.Select(e =>
            $"<Event><System><Provider Name='{e.Provider}'/><TimeCreated SystemTime='{e.Day}'/></System><EventData><Data>{e.Data}</Data></EventData></Event>")) + "</Events>");

        private string[] SavedDevices() => XElement.Load(Upload("InstallationStatus.xml")).Elements().Select(d => d.Name.LocalName).ToArray();

        [Fact]
        public void InstallationStatusIsSavedFromTheIduuEventsBetweenTheLastAnalysisAndTheStart()
        {
            // The window runs from 2026-01-01 UTC to now. The 2025-12-31 event falls before it,
            // the 2999 event after it, and the "Other" event has the wrong provider, which leaves
            // only "new".
            WriteApplicationLog(("IDUU", "2026-01-02", "&lt;new/>"), ("IDUU", "2025-12-31", "&lt;old/>"),
                ("IDUU", "2999-01-01", "&lt;future/>"), ("Other", "2026-01-02", "&lt;other/>"));
            Execute(new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            Assert.Equal(new[] { "new" }, SavedDevices());
        }

        [Fact]
        public void DeviceScanRunsEveryFrequencyRuns()
        {
            PolicyManager.Instance.Policy.DriverDetectionFrequency = 3;
            // With frequency 3, a scan happens when the counter reaches 3 and again at 6, which
            // gives "--S--S".
            Assert.Equal("--S--S", ScannedRuns(6));
        }

        [Fact]
        public void ScanResultsAreMovedToTheUploadFolder()
        {
            Directory.CreateDirectory(IduuFolder);
            string[] files = { "appdata-iduu.xml", "appdata.xml" };
            foreach (string file in files)
            {
                File.WriteAllText(Path.Combine(IduuFolder, file), file);
            }
            Execute();
            Assert.All(files, file => Assert.Equal(file, File.ReadAllText(Upload(file))));
            // The files are moved rather than copied, so the IDUU folder ends up empty.
            Assert.Empty(Directory.GetFiles(IduuFolder));
        }

        [Fact]
        public void NullOptionsOrLoggerThrows()
        {
            Assert.Throws<ArgumentNullException>(() => task.Execute(null));
            // Options whose Logger is null are rejected in the same way as null options.
            Assert.Throws<ArgumentNullException>(() => task.Execute(new AnalyzerTaskExecutionOptions()));
        }

        [Fact]
        public void EventThatIsNotXmlIsSkippedWhileTheOthersAreSaved()
        {
            WriteApplicationLog(("IDUU", "2026-01-02", "not xml"), ("IDUU", "2026-01-02", "&lt;new/>"));
            Execute();
            Assert.Equal(new[] { "new" }, SavedDevices());
            Assert.Contains("Warning: Error parsing IDUU driver installation status", log.ToString());
        }

        [Fact]
        public void UnsetOrUnreadablePolicyFallsBackToSevenRuns()
        {
            PolicyManager.Instance.Policy.DriverDetectionFrequency = 0;
            // Both a zero frequency and a null policy fall back to 7, so only the seventh run
            // scans.
            Assert.Equal("------S", ScannedRuns(7));
            PolicyManager.Instance.Policy = null;
            Assert.Equal("------S", ScannedRuns(7));
        }

        [Fact]
        public void NoScannerOnThePathLogsAnErrorAndTheRunGoesOn()
        {
            // With PATH reduced to the data folder, "iduu" cannot be found. Frequency 1 forces a
            // scan on this first run, so the error path runs, and EndsWith confirms that the
            // completion message is still logged last.
            Environment.SetEnvironmentVariable("PATH", data);
            PolicyManager.Instance.Policy.DriverDetectionFrequency = 1;
            Execute();
            Assert.Contains("Error: Error while scanning the device information", log.ToString());
            Assert.EndsWith("Driver detection module completed..." + Environment.NewLine, log.ToString());
        }
    }
}
