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

            Assert.Equal(new byte[] { 0x01, 0x07, 0x06, 0, 0, 0, 0x05, 0xE2 }, plugin.BuildDrvMapCmdBuffer(0x05, 0x1C, 2));
            Assert.Equal(0xE2, plugin.BuildDrvMapCmdBuffer(0x05, 0x3C, 0x0A)[7]);
        }
    }
}
