/*
 * Launches the host with the self test on and checks that ghost bots enter the sluice station,
 * fire it and flood a lane.
 */
using Xunit;

namespace Tests
{
    public class StationTests
    {
        [Fact]
        public void GhostBotsTakeAndFireTheSluicesThatFloodTheLanes()
        {
            string log = new HostRun(new[] { "BossKit", "CthulhuBoss" }, "com.selsavo.boss.cthulhu|[Debug]|SelfTest = true").Run(60f).Log;
            Assert.Contains("enters DrownedSluiceStation", log);
            Assert.Contains("fires DrownedSluiceStation", log);
            Assert.Contains("flooded", log);
        }
    }
}
