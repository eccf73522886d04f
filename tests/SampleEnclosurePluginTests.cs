using IAStorEnclosurePlugin;
using Xunit;

namespace Tests
{
    public class SampleEnclosurePluginTests
    {
        [Fact]
        public void NameIsSampleLedPlugin()
        {
            Assert.Equal("Sample LED plugin", new SampleEnclosurePlugin.SampleEnclosurePlugin().Name);
        }

        [Fact]
        public void DriveMapRequestPacksBusDeviceAndFunction()
        {
            var plugin = new SampleEnclosurePlugin.SampleEnclosurePlugin();

            // Bus 0x05 goes to byte 6, and byte 7 packs device << 3 | function: 0x1C << 3 is 0xE0,
            // plus function 2 gives 0xE2.
            Assert.Equal(new byte[] { 0x01, 0x07, 0x06, 0, 0, 0, 0x05, 0xE2 }, plugin.BuildDrvMapCmdBuffer(0x05, 0x1C, 2));
            // Device 0x3C and function 0x0A give the same 0xE2 as 0x1C and 2, so only the low five
            // device bits and three function bits reach the byte.
            Assert.Equal(0xE2, plugin.BuildDrvMapCmdBuffer(0x05, 0x3C, 0x0A)[7]);
        }

        [Fact]
        public void WithoutBmcLoadFailsAndBlinkReturnsFalse()
        {
            Machine.Use();
            SampleEnclosurePlugin.SampleEnclosurePlugin plugin = null;
            bool result = true;

            // The plugin is built inside the lambda so that the constructor's failure message is
            // captured.
            Assert.Contains("Plugin load failed.", Machine.Output(() => plugin = new SampleEnclosurePlugin.SampleEnclosurePlugin()));
            string output = Machine.Output(() => result = plugin.Blink(BlinkState.On, 5, 0, 0));
            Assert.False(result);
            Assert.Contains("No led BMC device.", output);
            Assert.DoesNotContain("LEDs", output);
        }

        [Fact]
        public void BlinkSetsTheMappedSlotsLedsAndKeepsLocateAndStatusApart()
        {
            // Maps PCI address 5:0.0 to drive 0 in slot 1.
            Machine.Use(Machine.Bmc, "Drive Bus=5 Device=0 Function=0 DriveIndex=0 SlotIndex=1");
            var plugin = new SampleEnclosurePlugin.SampleEnclosurePlugin();

            // The masks are for these four calls in this order on one plugin. SesFault's 0x2A is
            // On's 0x0A plus 0x20, Off's 0x22 drops 0x08 but keeps 0x20, and SesDoNotRemoveFail's
            // 0x402 swaps 0x20 for 0x400.
            Assert.Equal("BMC 0x20: drive 0 slot 1 LEDs 0x000A", Blink(plugin, BlinkState.On, 5));
            Assert.Equal("BMC 0x20: drive 0 slot 1 LEDs 0x002A", Blink(plugin, BlinkState.SesFault, 5));
            Assert.Equal("BMC 0x20: drive 0 slot 1 LEDs 0x0022", Blink(plugin, BlinkState.Off, 5));
            Assert.Equal("BMC 0x20: drive 0 slot 1 LEDs 0x0402", Blink(plugin, BlinkState.SesDoNotRemoveFail, 5));
        }

        [Fact]
        public void BlinkOnAnUnmappedAddressFails()
        {
            Machine.Use(Machine.Bmc, "Drive Bus=5 Device=0 Function=0 DriveIndex=0 SlotIndex=1");
            var plugin = new SampleEnclosurePlugin.SampleEnclosurePlugin();
            bool result = true;

            // Bus 9 has no Drive line, so the drive map answers 0xFF for both drive and slot.
            string output = Machine.Output(() => result = plugin.Blink(BlinkState.On, 9, 0, 0));
            Assert.False(result);
            Assert.Contains("Failed to build blink cmd.", output);
            Assert.DoesNotContain("LEDs", output);
        }

        /// <summary>Blinks, asserts that the call succeeded, and returns the BMC's LED line.</summary>
        private static string Blink(SampleEnclosurePlugin.SampleEnclosurePlugin plugin, BlinkState state, byte bus)
        {
            bool result = false;
            string output = Machine.Output(() => result = plugin.Blink(state, bus, 0, 0));
            Assert.True(result);
            // The LED line is the second output line, and Trim removes a trailing carriage return.
            return output.Split('\n')[1].Trim();
        }
    }
}
