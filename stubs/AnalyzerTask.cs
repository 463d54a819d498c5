// Stand-in for the host's analyzer task API (the data collection service): only the members the module uses.
using Intel.DCA.Common;
using System;
using System.Collections.Generic;

namespace AnalyzerTask
{
    /// <summary>
    /// Base of the analyzer tasks that the host creates and runs periodically.
    /// </summary>
    public abstract class AnalyzerTaskBase
    {
        protected AnalyzerTaskBase(string id, List<string> dependencies, string paramString)
        {
        }

        public abstract void Execute(AnalyzerTaskExecutionOptions options);
    }

    /// <summary>
    /// What the host hands to each run of a task.
    /// </summary>
    public class AnalyzerTaskExecutionOptions
    {
        public SvcLogger Logger { get; set; }
        public DateTime LastAnalysisTime { get; set; }
        public DateTime StartTime { get; set; }
        public string CollectorDataLocation { get; set; }
        public string DefaultRelativeUploadDataLocation { get; set; }
    }
}
