// Stand-in for the host's common library (Intel.DCA.Common): the service logger and the policy, only the members the module uses.
using System;

namespace Intel.DCA.Common
{
    /// <summary>
    /// Writes each entry as one line "Level: message" to standard output.
    /// </summary>
    public class SvcLogger
    {
        public enum LogLevel { Error, Warning, Verbose, Trace }

        public void Log(LogLevel level, string message)
        {
            Console.WriteLine(level + ": " + message);
        }
    }

    public class PolicyManager
    {
        public static PolicyManager Instance { get; } = new PolicyManager();

        public Policy Policy { get; set; }
    }

    public class Policy
    {
        public int DriverDetectionFrequency { get; set; }
    }
}
