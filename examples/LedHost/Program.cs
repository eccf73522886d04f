/*
 * Loads the plugin assembly named by the first argument and creates one instance of its first
 * exported concrete LedEnclosurePlugin subclass. Each following group of four arguments becomes
 * one Blink call on that instance, and the host prints the result. It returns 2 on a bad argument
 * count and 0 after the last group.
 */
using System;
using System.Linq;
using System.Reflection;
using IAStorEnclosurePlugin;

namespace LedHost
{
    /// <summary>
    /// Does the enclosure service's part: loads a plugin assembly, creates its LedEnclosurePlugin
    /// and calls Blink on that one instance for each STATE BUS DEVICE FUNCTION group.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The count must be the path plus whole groups of four: 5 or 9 arguments pass, while 6
            // fails because (6 - 1) % 4 is 1.
            if (args.Length < 5 || (args.Length - 1) % 4 != 0)
            {
                Console.WriteLine("Usage: LedHost PLUGIN.dll STATE BUS DEVICE FUNCTION [STATE BUS DEVICE FUNCTION]...");
                return 2;
            }

            Type pluginType = Assembly.LoadFrom(args[0]).GetExportedTypes()
                .First(t => t.IsSubclassOf(typeof(LedEnclosurePlugin)) && !t.IsAbstract);
            LedEnclosurePlugin plugin = (LedEnclosurePlugin)Activator.CreateInstance(pluginType);
            Console.WriteLine("Plugin: " + plugin.Name);

            for (int i = 1; i < args.Length; i += 4)
            {
                // Enum.Parse takes a member name such as SesFault, matched case-sensitively, or a
                // numeric string such as 3.
                BlinkState state = (BlinkState)Enum.Parse(typeof(BlinkState), args[i]);
                byte bus = Number(args[i + 1]), device = Number(args[i + 2]), function = Number(args[i + 3]);
                bool result = plugin.Blink(state, bus, device, function);
                Console.WriteLine("Blink({0}, {1}, {2}, {3}) = {4}", state, bus, device, function, result);
            }
            return 0;
        }

        private static byte Number(string text)
        {
            // Convert.ToByte with base 16 accepts the 0x prefix, so "0x1C" and "28" both give 28;
            // a value above 255 throws.
            return text.StartsWith("0x") ? Convert.ToByte(text, 16) : byte.Parse(text);
        }
    }
}
