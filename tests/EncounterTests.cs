/*
 * End-to-end runs of the DrownedGod encounter, with BossKit and CthulhuBoss loaded through
 * HostRun. The first forces this boss and checks that the fight ends and a new run begins. The
 * second turns on the self-test and checks the save backup, the phases in selftest.log and the
 * first screenshot.
 */
using System.IO;
using Xunit;

namespace Tests
{
    public class EncounterTests
    {
        private const string Cfg = "com.selsavo.boss.cthulhu";

        [Fact]
        public void DrownedGodFightRunsToItsEndAndTheGameReturnsToTheTitle()
        {
            string log = new HostRun(new[] { "BossKit", "CthulhuBoss" }, Cfg + "|[Rotation]|Mode = Always").Run(200f).Log;
            Assert.Contains("Final boss encounter: DrownedGod", log);
            Assert.Contains("Arena built (7 stations)", log);
            // The search for a new run starts at the fight's end, so it must follow the fight; a
            // missing end fails with the full log.
            int end = log.IndexOf("Boss fight over");
            Assert.True(end >= 0, log);
            // From the title, the idle timer starts the next all-bot run.
            Assert.Contains("New run: final boss", log.Substring(end));
        }

        [Fact]
        public void SelfTestRunsTheFightThroughItsPhasesAndWritesItsLog()
        {
            // The player's save is copied aside before the test plays.
            var run = new HostRun(new[] { "BossKit", "CthulhuBoss" }, "a player's save", new[] { Cfg + "|[Debug]|SelfTest = true" }).Run(120f);
            string folder = run.SelfTestFolder;
            // The backup must hold the exact text handed to HostRun as the player's save.
            Assert.Equal("a player's save", File.ReadAllText(Path.Combine(folder, "Crawl.sav.backup")));
            string log = File.ReadAllText(Path.Combine(folder, "selftest.log"));
            Assert.Contains("starting attract mode", log);
            Assert.Contains("starting the encounter", log);
            Assert.Contains("fight started", log);
            Assert.Contains("phase 2", log);
            Assert.Contains("front idols awake", log);
            Assert.Contains("phase 3", log);
            Assert.True(log.Contains("boss killed") || log.Contains("hero killed"), log);
            Assert.Contains("self-test done", log);
            // shot_000.png is the first screenshot, so at least one was taken.
            Assert.True(File.Exists(Path.Combine(folder, "shot_000.png")));
        }
    }
}
