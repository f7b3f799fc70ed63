/*
 * Fight-rule tests against a shared DrownedGodGame fixture. xUnit builds a new test class for each
 * test, so each test first runs the game until "fight started". Hit makes a DamageInfo whose
 * source is a given object. The tests then check damage, stuns, statuses, freezing and the throne
 * seat directly on live components.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class FightRulesTests : IClassFixture<DrownedGodGame>
    {
        private readonly DrownedGodGame m_game;

        public FightRulesTests(DrownedGodGame game)
        {
            m_game = game;
            Assert.True(m_game.RunUntil("fight started", 60f), m_game.Log);
        }

        private static DamageInfo Hit(GameObject owner, float amount)
        {
            // The owner is passed as both of the first two DamageSource arguments; the rest are
            // null, zero or false.
            return new DamageInfo { m_source = new DamageSource(owner, owner, null, 0, 0, null, false), m_amount = amount };
        }

        [Fact]
        public void TheGodsBodyTakesOnlyCappedHeroHitsNoStunsNoStatusesAndFreezesWhileTheHeroIsOut()
        {
            GameObject hero = SystemLevel.GetHeroObject();
            Player god = Object.FindObjectsOfType<Player>().Single(p => p.name == "DrownedGod");
            Health health = god.GetComponent<Health>();

            // Only the hero hurts it, and no hit takes more than MaxDamagePerHit (4), so no hit skips a phase.
            Assert.False(health.Damage(Hit(god.gameObject, 100f), true));
            float before = health.GetHealthCurrent();
            bool landed = false;
            // The loop tries up to 20 hits. After each refused hit it runs half a unit of time and
            // re-reads health. A hit that lands ends the loop before that re-read, so before holds
            // the health just ahead of it.
            for (int i = 0; i < 20 && !(landed = health.Damage(Hit(hero, 100f), false)); i++)
            {
                Engine.Run(0.5f);
                before = health.GetHealthCurrent();
            }
            Assert.True(landed);
            // The hit asked for 100, but only 4 may be taken, compared to three decimal places.
            Assert.Equal(before - 4f, health.GetHealthCurrent(), 3);

            // The game's stuns do not reach the body (the kit guards them).
            god.Stun(1f, false);
            Assert.NotEqual(Player.ePlayerState.Stunned, god.GetState());

            // The body refuses statuses that the hero still takes.
            var status = new GameObject("TestStatus").AddComponent<Status>();
            god.GetComponent<PlayerStatusManager>().AddStatus(status);
            hero.GetComponent<PlayerStatusManager>().AddStatus(status);
            Assert.False(god.GetComponent<PlayerStatusManager>().GetHasStatusWithClass("TestStatus"));
            Assert.True(hero.GetComponent<PlayerStatusManager>().GetHasStatusWithClass("TestStatus"));

            // The boss freezes while the hero is out of its room, and wakes when he is back.
            BossKit.KitBoss boss = Object.FindObjectsOfType<BossKit.KitBoss>().Single();
            Vector3 inRoom = hero.transform.position;
            // The hero is moved 2000 units along x and y, out of the room, and 0.2 units of time
            // run so the boss can react.
            hero.transform.position = inRoom + new Vector3(2000f, 2000f, 0f);
            Engine.Run(0.2f);
            Assert.True(boss.Frozen);
            hero.transform.position = inRoom;
            Engine.Run(0.2f);
            Assert.False(boss.Frozen);
        }

        [Fact]
        public void AHumanAtTheSeatPlantsALieAndABotMayNotSitThere()
        {
            PropTrap seat = Object.FindObjectsOfType<PropTrap>().Single(t => t.name.Contains("Seat"));
            // A seat that a bot cannot act on must refuse this PlayerData("Bot", 5, true).
            Assert.False(seat.GetCanAction(new PlayerData("Bot", 5, true), true));

            var human = new GameObject("Human").AddComponent<Player>();
            human.SetPlayerData(new PlayerData("Human", 4, false));
            Assert.True(seat.Enter(human));
            bool fired = false;
            // The loop runs up to 40 steps of 0.25, at most 10 units of time, and calls Action
            // after each step until it fires.
            for (int i = 0; i < 40 && !fired; i++)
            {
                Engine.Run(0.25f);
                fired = seat.Action();
            }
            Assert.True(fired);
            // Planting the lie may lag behind the seat's action, so up to 5 more units are run for
            // it.
            Assert.True(m_game.RunUntil("lie planted", 5f), m_game.Log);
        }
    }
}
