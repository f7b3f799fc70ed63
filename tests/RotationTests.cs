/*
 * Launches the host with BossKit and CthulhuBoss and two overrides of the Drowned God's cfg, its
 * rotation Mode and its Weight, each given as the cfg name, then the section and the line, split
 * by '|'. It then checks the first final boss pick the log shows.
 */
using Xunit;

namespace Tests
{
    public class RotationTests
    {
        private const string Cfg = "com.selsavo.boss.cthulhu";

        private static string FirstFinalBoss(string mode, string weight)
        {
            // 40 simulated seconds is long enough for the run to reach its first final boss.
            string log = new HostRun(new[] { "BossKit", "CthulhuBoss" },
                Cfg + "|[Rotation]|Mode = " + mode, Cfg + "|[Rotation]|Weight = " + weight).Run(40f).Log;
            int at = log.IndexOf("Final boss encounter:");
            Assert.True(at >= 0, log);
            // The cut runs from the last pick line before the first encounter up to the end of
            // that encounter line, so the odds and the result are checked together.
            int from = log.LastIndexOf("New run: final boss", at);
            return log.Substring(from, log.IndexOf('\n', at) - from);
        }

        [Fact]
        public void RotationFollowsEachBossesModeAndWeight()
        {
            string always = FirstFinalBoss("Always", "0");
            Assert.Contains("final boss DROWNEDGOD (odds Always, 1 of 1 (DrownedGod))", always);
            Assert.Contains("Final boss encounter: DrownedGod", always);

            string off = FirstFinalBoss("Off", "10");
            Assert.True(off.Contains("(odds vanilla 3/3)"), off);
            Assert.DoesNotContain("encounter: DrownedGod", off);

            // A weight of 0 never wins; one above the largest counts as the largest.
            string none = FirstFinalBoss("Rotation", "0");
            Assert.Contains("(odds vanilla 3/3, DrownedGod 0/3)", none);
            Assert.DoesNotContain("encounter: DrownedGod", none);
            string most = FirstFinalBoss("Rotation", "50000");
            // 50000 is counted as 10000, so the total is 3 + 10000 = 10003.
            Assert.Contains("final boss DROWNEDGOD (odds vanilla 3/10003, DrownedGod 10000/10003)", most);
            Assert.Contains("Final boss encounter: DrownedGod", most);
        }
    }
}
