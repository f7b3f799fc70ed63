/*
 * Tests the dragon boss Ignis. Two tests start the host process and check the log and the self
 * test's own log. The rest share the IgnisGame fixture: its constructor runs the world until an
 * IgnisBoss is fighting, so each in-process test starts mid-fight in the same world, and anything
 * one test changes (the hero moved, health lost, a mimic worn) stays for the next. Hit builds a
 * magical damage source and Body finds a Health by object name; the tests call Health.Damage
 * directly and read its result and the health left.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BossKit;
using DragonBoss;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The kit and Ignis, Ignis always the final boss and its self test on, up to the fight's start.</summary>
    public sealed class IgnisGame : PluginGame
    {
        public IgnisGame() : base(Plugin.GUID, AlwaysWithSelfTest, typeof(KitPlugin), typeof(Plugin))
        {
            // The outcome is not asserted; if no fight has started within 90 seconds, the later
            // Single and Body lookups fail instead.
            RunUntil(() => UnityEngine.Object.FindObjectsOfType<IgnisBoss>().Any(b => b.Fighting), 90f);
        }
    }

    public class IgnisTests : IClassFixture<IgnisGame>
    {
        private readonly IgnisGame m_game;

        public IgnisTests(IgnisGame game)
        {
            m_game = game;
        }

        [Fact]
        public void IgnisIsBuiltIntoTheRotationFromTheHost()
        {
            // With no cfg lines the plugins run on their default config; the log must hold no line
            // carrying an Error or Warning level tag.
            string log = new HostRun(new[] { "BossKit", "DragonBoss" }).Run(10f).Log;
            Assert.Contains("Registered boss IgnisHoardWyrm", log);
            Assert.Contains("Ignis templates built (own sounds True, mimics on)", log);
            Assert.Contains("IgnisHoardWyrm is built and in the rotation", log);
            Assert.DoesNotContain("[Error", log);
            Assert.DoesNotContain("[Warn", log);
        }

        [Fact]
        public void SelfTestFightsIgnisThroughItsMechanicsToAnEnd()
        {
            var run = new HostRun(new[] { "BossKit", "DragonBoss" }, Plugin.GUID + "|[Debug]|SelfTest = true").Run(120f);
            string log = File.ReadAllText(Path.Combine(run.SelfTestFolder, "selftest.log"));
            Assert.Contains("fight: sounds own, mimics 2", log);
            // The "fires" lines are read from the BepInEx log, while the other steps come from
            // selftest.log.
            Assert.Contains("fires IgnisFissure", run.Log);
            Assert.Contains("fires IgnisChute", run.Log);
            // The breath's tongues are stopped by the hoard's cover.
            Assert.Matches(@"breath: \d wave\(s\), \d+ tongues; stopped on heap \d+, mounds [1-9]", log);
            Assert.Contains("pool formed at", log);
            Assert.Contains("wallow in", log);
            Assert.Contains("boulder stopped by Mound", log);
            Assert.Contains("phase 3", log);
            Assert.True(log.Contains("boss killed") || log.Contains("hero killed"), log);
            Assert.Contains("self-test done", log);
        }

        /// <summary>A magical hit from <paramref name="source"/>, owned by <paramref name="owner"/>.</summary>
        private static DamageInfo Hit(GameObject source, GameObject owner, float amount)
        {
            // No player data is attached to the source; the trailing true makes the hit magical,
            // as the summary says.
            return new DamageInfo { m_source = new DamageSource(source, owner, null, 0, 0, null, true), m_amount = amount };
        }

        private static Health Body(string name)
        {
            // Single throws if no Health, or more than one, has that name.
            return UnityEngine.Object.FindObjectsOfType<Health>().Single(h => h.name == name);
        }

        [Fact]
        public void OnlyHeroHitsHurtIgnisThroughItsArmourWhileMimicsTakeThemWhole()
        {
            GameObject hero = SystemLevel.GetHeroObject();
            Health ignis = Body("Ignis");
            float before = ignis.GetHealthCurrent();

            // A magical hit that is not the hero's is thrown out.
            var ghost = new GameObject("Ghost");
            // Damage returns false when the hit is refused, and the health must stay where it was.
            Assert.False(ignis.Damage(Hit(ghost, ghost, 3f), true));
            Assert.Equal(before, ignis.GetHealthCurrent());

            // The hero's hit lands on the hard hide at 0.35 of its strength.
            Assert.True(ignis.Damage(Hit(hero, hero, 10f), false));
            // Worked: a hero hit of 10 at 0.35 takes 3.5 off.
            Assert.Equal(before - 3.5f, ignis.GetHealthCurrent(), 3);

            // The first live mimic takes the hero's 3 in full, so its loss is exactly 3.
            Health mimic = UnityEngine.Object.FindObjectsOfType<Health>().First(h => h.name.StartsWith("IgnisMimic") && h.IsAlive());
            float whole = mimic.GetHealthCurrent();
            Assert.True(mimic.Damage(Hit(hero, hero, 3f), false));
            Assert.Equal(whole - 3f, mimic.GetHealthCurrent(), 3);
        }

        [Fact]
        public void AMoundShadowsTheHeroFromATongueThatStillBurnsHimInTheOpen()
        {
            IgnisBoss boss = UnityEngine.Object.FindObjectsOfType<IgnisBoss>().Single();
            GameObject hero = SystemLevel.GetHeroObject();
            Health health = hero.GetComponent<Health>();
            GameObject ignis = Body("Ignis").gameObject;
            // Hoard is a non-public field, read by reflection, and the tongue type is looked up by
            // name in the plugin's assembly.
            object hoard = typeof(IgnisBoss).GetField("Hoard", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(boss);
            var flame = new GameObject("TestTongue");
            Component tongue = flame.AddComponent(typeof(Plugin).Assembly.GetType("DragonBoss.IgnisTongue"));
            // A tongue from above the first mound, straight down.
            Vector2 mound = new Vector2(-100f, 2f);
            // The tongue's root is 40 above the mound and it points straight down; the remaining
            // arguments are passed as they stand.
            tongue.GetType().GetMethod("Init").Invoke(tongue, new object[] { hoard, mound + new Vector2(0f, 40f), Vector2.down, 4f, 160f, 99 });

            float hp = health.GetHealthCurrent();
            // At 30 below the mound, the mound lies between the root and the hero, and the hit is
            // refused.
            hero.transform.position = boss.World(mound + new Vector2(0f, -30f));
            Assert.False(health.Damage(Hit(flame, ignis, 0.5f), false));
            Assert.Equal(hp, health.GetHealthCurrent());

            // Between the tongue's root and the mound nothing shadows him.
            hero.transform.position = boss.World(mound + new Vector2(0f, 20f));
            Assert.True(health.Damage(Hit(flame, ignis, 0.5f), false));
            Assert.Equal(hp - 0.5f, health.GetHealthCurrent(), 3);
            UnityEngine.Object.Destroy(flame);
        }

        [Fact]
        public void AHumanGhostWearsAMimicOntoALivePoolThatItGulpsUntilAHeroHitEjectsHimWhileABotIsRefused()
        {
            IgnisMimic mimic = UnityEngine.Object.FindObjectsOfType<IgnisMimic>().First(m => m.Alive && !m.Inhabited);
            // The true flag makes this ghost a bot, and the mimic refuses it.
            Assert.False(mimic.Fodder.OnAction(PluginGame.Ghost("Bot", true)));
            Player human = PluginGame.Ghost("Human", false);
            Assert.True(mimic.Fodder.OnAction(human));
            Assert.Contains(mimic.Name + " worn by a human ghost", m_game.Log);

            // The standing mound nearest the mimic's feet melts into a live pool; the human walks onto it and stands.
            Func<Vector2> feet = () => mimic.Hoard.Local(mimic.transform.position) + new Vector2(0f, 8.5f);
            // Picks the standing, non-inert mound whose centre is nearest the feet.
            IgnisMound pool = mimic.Hoard.Mounds.Where(m => m.State == IgnisMound.S.Standing && !m.Inert)
                .OrderBy(m => (m.Centre - feet()).sqrMagnitude).First();
            for (int i = 0; i < 4; i++)
            {
                // Each heat uses a fresh key from the hoard; after four, the mound must become a
                // live pool within 3 seconds.
                pool.Heat(mimic.Hoard.NextKey());
            }
            Assert.True(m_game.RunUntil(() => pool.IsLivePool, 3f));
            Assert.True(m_game.RunUntil(() =>
            {
                // Each check steers the ghost's stick toward the pool centre, with zero input once
                // within 2 units, until the gulp appears in the log or 20 s pass.
                Vector2 to = pool.Centre - feet();
                human.GetPlayerData().SetInputMove(to.magnitude > 2f ? to.normalized : Vector2.zero);
                return m_game.Log.Contains(mimic.Name + " gulped " + pool.Name);
            }, 20f, 0.05f), m_game.Log);

            GameObject hero = SystemLevel.GetHeroObject();
            // A hero hit of just 1 is enough to eject the human, after which the mimic's Fodder is
            // no longer inhabited.
            mimic.Body.Health.Damage(Hit(hero, hero, 1f), false);
            Assert.Contains(mimic.Name + " ejected by a hero hit", m_game.Log);
            Assert.False(mimic.Fodder.GetInhabited());
        }
    }
}
