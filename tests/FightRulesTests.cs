using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class FightRulesTests
    {
        private static DamageInfo Hit(GameObject owner, float amount)
        {
            return new DamageInfo { m_source = new DamageSource(owner, owner, null, 0, 0, null, false), m_amount = amount };
        }

        [Fact]
        public void TheGodsBodyTakesOnlyCappedHeroHitsNoStunsNoStatusesAndFreezesWhileTheHeroIsOut()
        {
            using (var run = new HostRun(new[] { "BossKit", "CthulhuBoss" }, "com.selsavo.boss.cthulhu|[Rotation]|Mode = Always"))
            {
                Assert.True(run.RunUntil("Arena built", 60f), run.Log);
                run.Launcher.Run(6f);
                GameObject hero = SystemLevel.GetHeroObject();
                Player god = Object.FindObjectsOfType<Player>().Single(p => p.name == "DrownedGod");
                Health health = god.GetComponent<Health>();

                // Only the hero hurts it, and no hit takes more than MaxDamagePerHit (4), so no hit skips a phase.
                Assert.False(health.Damage(Hit(god.gameObject, 100f), true));
                float before = health.GetHealthCurrent();
                bool landed = false;
                for (int i = 0; i < 20 && !(landed = health.Damage(Hit(hero, 100f), false)); i++)
                {
                    run.Launcher.Run(0.5f);
                }
                Assert.True(landed);
                Assert.Equal(before - 4f, health.GetHealthCurrent(), 3);

                // The game's stuns do not reach the body (the kit guards them), while the hero is stunned.
                god.Stun(1f, false);
                Assert.NotEqual(Player.ePlayerState.Stunned, god.GetState());

                // The body refuses statuses that the hero still takes.
                var status = new GameObject("TestStatus");
                god.GetComponent<PlayerStatusManager>().AddStatus(status);
                hero.GetComponent<PlayerStatusManager>().AddStatus(status);
                Assert.False(god.GetComponent<PlayerStatusManager>().GetHasStatusWithClass("TestStatus"));
                Assert.True(hero.GetComponent<PlayerStatusManager>().GetHasStatusWithClass("TestStatus"));

                // The boss freezes while the hero is out of its room, and wakes when he is back.
                Boss boss = Object.FindObjectsOfType<Boss>().Single(b => b.GetType().Name == "DrownedGod");
                var frozen = boss.GetType().GetProperty("Frozen");
                Vector3 inRoom = hero.transform.position;
                hero.transform.position = inRoom + new Vector3(2000f, 2000f, 0f);
                run.Launcher.Run(0.2f);
                Assert.True((bool)frozen.GetValue(boss));
                hero.transform.position = inRoom;
                run.Launcher.Run(0.2f);
                Assert.False((bool)frozen.GetValue(boss));
            }
        }
    }
}
