/*
 * Drives the driver detection task from the command line. It reads the data folder, the run count
 * and the detection frequency from the arguments, stores the frequency in the shared policy,
 * creates the upload folder, and then executes one task instance repeatedly. Each run's StartTime
 * becomes the next run's LastAnalysisTime, so the runs cover adjoining time windows, and the first
 * window begins at DateTime.MinValue.
 */
using AnalyzerTask;
using DriverDetection;
using Intel.DCA.Common;
using System;
using System.Collections.Generic;
using System.IO;

namespace Example
{
    /// <summary>
    /// Does the host's part: creates the driver detection module and runs it RUNS times, as the host does periodically.
    /// Usage: example DATA_FOLDER RUNS FREQUENCY
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The arguments are not checked: fewer than three throw IndexOutOfRangeException, and
            // a non-numeric count or frequency throws FormatException.
            string dataFolder = args[0];
            int runs = int.Parse(args[1]);
            PolicyManager.Instance.Policy = new Policy { DriverDetectionFrequency = int.Parse(args[2]) };
            Directory.CreateDirectory(Path.Combine(dataFolder, "upload"));

            DriverDetectionTask task = new DriverDetectionTask(new List<string>());
            DateTime lastAnalysisTime = DateTime.MinValue;
            for (int run = 0; run < runs; run++)
            {
                AnalyzerTaskExecutionOptions options = new AnalyzerTaskExecutionOptions
                {
                    Logger = new SvcLogger(),
                    LastAnalysisTime = lastAnalysisTime,
                    StartTime = DateTime.Now,
                    CollectorDataLocation = dataFolder,
                    DefaultRelativeUploadDataLocation = "upload"
                };
                task.Execute(options);
                lastAnalysisTime = options.StartTime;
            }
        }
    }
}
