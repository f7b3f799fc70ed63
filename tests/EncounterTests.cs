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
            using (var run = new HostRun(new[] { "BossKit", "CthulhuBoss" }, Cfg + "|[Rotation]|Mode = Always"))
            {
                Assert.True(run.RunUntil("Boss fight over", 300f), run.Log);
                string log = run.Log;
                Assert.Contains("Final boss encounter: DrownedGod", log);
                Assert.Contains("Arena built (7 stations)", log);
                // From the title, the idle timer starts the next all-bot run.
                int end = log.IndexOf("Boss fight over");
                run.Launcher.Run(60f);
                Assert.Contains("New run: final boss", run.Log.Substring(end));
            }
        }

        [Fact]
        public void SelfTestRunsTheFightThroughItsPhasesAndWritesItsLog()
        {
            // The player's save is copied aside before the test plays.
            using (var run = new HostRun(new[] { "BossKit", "CthulhuBoss" }, "a player's save", new[] { Cfg + "|[Debug]|SelfTest = true" }))
            {
                run.RunUntil("self-test done", 300f);
                string folder = Path.Combine(run.Launcher.GameRoot, "BepInEx", "plugins", "selftest");
                Assert.Equal("a player's save", File.ReadAllText(Path.Combine(folder, "Crawl.sav.backup")));
                string log = File.ReadAllText(Path.Combine(folder, "selftest.log"));
                Assert.Contains("starting attract mode", log);
                Assert.Contains("starting the encounter", log);
                Assert.Contains("fight started", log);
                Assert.Contains("phase 2", log);
                Assert.Contains("phase 3", log);
                Assert.True(log.Contains("boss killed") || log.Contains("hero killed"), log);
                Assert.Contains("self-test done", log);
                Assert.True(File.Exists(Path.Combine(folder, "shot_000.png")));
            }
        }
    }
}
