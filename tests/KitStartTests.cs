/*
 * Starts the host process with the kit alone and checks its start lines. It then loads all seven
 * plugins, checks the default rotation and its odds, and sets three bosses to Always to check that
 * the pick comes from those three and that the fight ends.
 */
using Xunit;

namespace Tests
{
    public class KitStartTests
    {
        private static readonly string[] s_allSeven =
            { "BossKit", "KrakenBoss", "DragonBoss", "LabyrinthBoss", "GoblinKingBoss", "WizardBoss", "CthulhuBoss" };

        [Fact]
        public void KitStartsFromTheHostWithItsPatchesAndSharedParts()
        {
            string log = new HostRun(new[] { "BossKit" }).Run(5f).Log;
            Assert.Contains("CrawlBossKit 1.0.0 loaded (kit API 1)", log);
            Assert.Contains("Shared boss parts built (boss bar ready)", log);
            Assert.DoesNotContain("could not apply its patches", log);
        }

        [Fact]
        public void AllSevenStartTogetherAndTheRollPicksOneOfTheAlwaysBossesAndFightsIt()
        {
            // No cfg lines: each boss must report the default mode Rotation with weight 1.
            string log = new HostRun(s_allSeven).Run(30f).Log;
            foreach (string boss in new[] { "HafgufaKraken", "IgnisHoardWyrm", "GrukkGoblinKing", "VaelTowerWizard", "DrownedGod" })
            {
                Assert.Contains(boss + " is built and in the rotation (mode Rotation, weight 1)", log);
            }
            Assert.Contains("Asterion templates built", log);
            // The kit's roll counts Asterion beside its own bosses and the vanilla ones.
            Assert.Contains("(odds vanilla 3/9, ", log);
            Assert.Contains(", LabyrinthAsterion 1/9)", log);

            log = new HostRun(s_allSeven, "com.selsavo.boss.kraken|[Rotation]|Mode = Always",
                "com.selsavo.boss.wizard|[Rotation]|Mode = Always", "com.selsavo.labyrinthboss|[Rotation]|Mode = Always").Run(240f).Log;
            Assert.Contains("(odds Always, 1 of 3 (HafgufaKraken, VaelTowerWizard, LabyrinthAsterion))", log);
            int at = log.IndexOf("Final boss encounter: ");
            Assert.True(at >= 0, log);
            // 22 is the length of "Final boss encounter: "; the name runs to the end of that line,
            // and Trim drops any carriage return.
            string picked = log.Substring(at + 22, log.IndexOf('\n', at) - at - 22).Trim();
            Assert.Contains(picked, new[] { "HafgufaKraken", "VaelTowerWizard", "LabyrinthAsterion" });
            // "Boss fight over" is searched only after the encounter line, so an earlier line
            // cannot satisfy it.
            Assert.True(log.IndexOf("Boss fight over", at) > at, log);
        }
    }
}
