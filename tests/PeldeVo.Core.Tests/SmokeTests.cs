using PeldeVo.Core;
using Xunit;

namespace PeldeVo.Core.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Works()
        {
            Assert.Equal("-startgame", GameLauncher.BuildArgs(null, null, null, null, false));
        }
    }
}
