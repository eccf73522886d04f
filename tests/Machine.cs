using System;
using System.IO;
using Xunit;

// The tests set process-wide state (WMI_MACHINE, the console), so none runs in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The machine that the WMI stand-in serves, and what its BMC prints.
    /// </summary>
    internal static class Machine
    {
        public const string Bmc = "Microsoft_IPMI BMCAddress=32";

        /// <summary>Serves a machine file of these lines; with none, no machine at all.</summary>
        public static void Use(params string[] lines)
        {
            string path = null;
            if (lines.Length > 0)
            {
                path = Path.GetTempFileName();
                File.WriteAllLines(path, lines);
            }
            Environment.SetEnvironmentVariable("WMI_MACHINE", path);
        }

        /// <summary>Runs the action and returns what it wrote on the console.</summary>
        public static string Output(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }
}
