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
    }
}
