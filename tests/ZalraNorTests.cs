/*
 * Tests the ZalraNor plugin, which reads the board's product from Win32_BaseBoard and drives bays
 * through the BMC's bay command rather than the drive map. Each theory row says which bay a
 * board's bus selects and which pattern a state writes. Another test points Mono's event log at a
 * fresh directory to check what Blink and the plugin's timer log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using IAStorEnclosurePlugin;
using Xunit;

namespace Tests
{
    public class ZalraNorTests
    {
        [Fact]
        public void NameIsSampleLedPlugin()
        {
            Assert.Equal("Sample LED plugin", new ZalraNor.ZalraNor().Name);
        }

        /// <summary>
        /// For example, on X10DRU-i+ bus 5 selects bay 1 and SesHotSpare writes 0x21, while on
        /// X10DDW-iN bus 0x82 selects bay 2.
        /// </summary>
        [Theory]
        [InlineData("X10DRU-i+", BlinkState.SesHotSpare, 5, "bay 1 pattern 0x21")]
        [InlineData("X10DRU-i+", BlinkState.Off, 2, "bay 0 pattern 0x00")]
        [InlineData("X10DDW-iN", BlinkState.SesRebuild, 0x82, "bay 2 pattern 0x03")]
        [InlineData("X10DRW-N", BlinkState.On, 2, "bay 1 pattern 0x01")]
        [InlineData("X11SPL-F", BlinkState.SesDoNotRemoveFail, 6, "bay 2 pattern 0x23")]
        public void BlinkMapsTheBoardsBusToABayAndTheStateToAPattern(string board, BlinkState state, byte bus, string change)
        {
            Machine.Use("Win32_BaseBoard Product=" + board, Machine.Bmc);
            var plugin = new ZalraNor.ZalraNor();
            bool result = false;

            Assert.Equal("BMC 0x20: " + change, Machine.Output(() => result = plugin.Blink(state, bus, 0, 0)).Trim());
            Assert.True(result);
        }

        [Fact]
        public void BlinkOnABusWithoutBayFails()
        {
            Machine.Use("Win32_BaseBoard Product=X11SPL-F", Machine.Bmc);
            var plugin = new ZalraNor.ZalraNor();
            bool result = true;

            // On X11SPL-F bus 0 has no bay, so no bay command reaches the BMC and nothing is
            // printed.
            Assert.Equal("", Machine.Output(() => result = plugin.Blink(BlinkState.On, 0, 0, 0)));
            Assert.False(result);
        }

        [Fact]
        public void BlinkLogsTheBoardAndTheBaysStatus()
        {
            string log = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // The "local:" form stores Mono's event logs under the given directory, and a new GUID
            // makes that log start empty.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + log);
            try
            {
                Machine.Use("Win32_BaseBoard Product=X10DRU-i+", Machine.Bmc);
                // In an empty log the plugin's timer and its constructor race to register the
                // source, and the one that loses throws; so it is registered here first.
                EventLog.CreateEventSource("JordanP", "RobinK");
                var plugin = new ZalraNor.ZalraNor();

                // On this board bus 9 selects bay 5.
                Assert.Equal("BMC 0x20: bay 5 pattern 0x21", Machine.Output(() => plugin.Blink(BlinkState.SesHotSpare, 9, 0, 0)).Trim());
                plugin.Blink(BlinkState.On, 5, 0, 0);
                // The wait gives the plugin's timer time to write before the entries are read.
                Thread.Sleep(2500);
                var messages = EventLog.GetEventLogs().SelectMany(l => l.Entries.Cast<EventLogEntry>()).Select(e => e.Message).ToList();

                // 33 is decimal for 0x21, the pattern the first Blink set.
                Assert.Contains("X10DRU-i+ Blink state: On Bus: 5 Device: 0 Function: 0BayStatus 33", messages);
                // The plugin's timer writes once, and leaves the message that Blink logs alone.
                Assert.Single(messages, m => m == "timer test~");
            }
            finally
            {
                // Clearing the variable keeps later tests in this process on the default event
                // log.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }
        }
    }
}
