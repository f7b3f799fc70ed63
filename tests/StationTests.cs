using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class StationTests
    {
        private const string SelfTest = "com.selsavo.boss.cthulhu|[Debug]|SelfTest = true";

        [Fact]
        public void GhostBotsTakeAndFireTheSluicesThatFloodTheLanes()
        {
            using (var run = new HostRun(new[] { "BossKit", "CthulhuBoss" }, SelfTest))
            {
                Assert.True(run.RunUntil("flooded", 120f), run.Log);
                string log = run.Log;
                Assert.Contains("enters DrownedSluiceStation", log);
                Assert.Contains("fires DrownedSluiceStation", log);
            }
        }

        [Fact]
        public void AHumanAtTheSeatPlantsALieAndABotMayNotSitThere()
        {
            using (var run = new HostRun(new[] { "BossKit", "CthulhuBoss" }, SelfTest))
            {
                Assert.True(run.RunUntil("fight started", 60f), run.Log);
                PropTrap seat = Object.FindObjectsOfType<PropTrap>().Single(t => t.name.Contains("Seat"));
                Assert.False(seat.GetCanAction(new PlayerData("Bot", 5, true), true));

                var human = new GameObject("Human").AddComponent<Player>();
                human.SetPlayerData(new PlayerData("Human", 4, false));
                Assert.True(seat.Enter(human));
                bool fired = false;
                for (int i = 0; i < 40 && !fired; i++)
                {
                    run.Launcher.Run(0.25f);
                    fired = seat.Action();
                }
                Assert.True(fired);
                Assert.True(run.RunUntil("lie planted", 5f), run.Log);
            }
        }
    }
}
