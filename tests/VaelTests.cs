using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BossKit;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class VaelHostTests
    {
        private const string Cfg = "com.selsavo.boss.wizard";
        private static readonly string[] Plugins = { "BossKit", "WizardBoss" };

        [Fact]
        public void VaelIsBuiltWithItsOwnAssetsAndJoinsTheRotation()
        {
            string log = new HostRun(Plugins).Run(5f).Log;
            Assert.Contains("Vael built: own sounds, double drawn", log);
            Assert.Contains("VaelTowerWizard is built and in the rotation", log);
        }

        [Fact]
        public void SelfTestFightsVaelToItsEnd()
        {
            var run = new HostRun(Plugins, Cfg + "|[Debug]|SelfTest = true").Run(90f);
            string log = File.ReadAllText(Path.Combine(run.SelfTestFolder, "selftest.log"));
            foreach (string step in new[] { "arena built", "fight started", "blink (defensive)", "kindle ", "channel ",
                                            "ratchet step", "shove ", "dust on", "dust off", "phase 2 recite", "G4 awake" })
            {
                Assert.Contains(step, log);
            }
            Assert.True(log.Contains("boss killed") || log.Contains("hero killed"), log);
        }
    }

    /// <summary>The kit and Vael, Vael always the final boss, self test on, played in short frames.</summary>
    public sealed class VaelGame : PluginGame
    {
        public VaelGame() : base("com.selsavo.boss.wizard", AlwaysWithSelfTest, typeof(KitPlugin), typeof(WizardBoss.Plugin))
        {
            m_step = 0.05f;
        }

        /// <summary>How many self-test notes so far begin with <paramref name="note"/>.</summary>
        public int Count(string note) => Regex.Matches(Log, Regex.Escape("[selftest] " + note)).Count;
    }

    public class VaelRulesTests : IClassFixture<VaelGame>
    {
        private readonly VaelGame m_game;
        private readonly GameObject m_hero;

        public VaelRulesTests(VaelGame game)
        {
            m_game = game;
            Assert.True(m_game.RunUntil(() => m_game.Log.Contains("fight started"), 60f), m_game.Log);
            m_hero = SystemLevel.GetHeroObject();
        }

        [Fact]
        public void StoneDustWearsOffIntoAnImmunityWindowThatRefusesIt()
        {
            PlayerStatusManager statuses = m_hero.GetComponent<PlayerStatusManager>();
            Status dust = Resources.FindObjectsOfTypeAll<Status>().Single(s => s.name == "StatusVaelStoneDust");
            Func<bool> dusted = () => statuses.GetHasStatusWithClass("VaelStone");

            // Dust lands outside a window (the gargoyles' dust may have opened one already).
            Assert.True(m_game.RunUntil(() => { statuses.AddStatus(dust); return dusted(); }, 10f));
            // The dust lasts 1.5 s; as it wears off, 2.5 s of immunity start and the patch refuses new dust.
            Assert.True(m_game.RunUntil(() => !dusted(), 10f));
            m_game.RunUntil(() => false, 0.1f);
            statuses.AddStatus(dust);
            Assert.False(dusted());
            // Other statuses still land in the window.
            statuses.AddStatus(Resources.FindObjectsOfTypeAll<Status>().Single(s => s.name == "StatusGhoulGooSlowed"));
            Assert.True(statuses.GetHasStatusWithClass("GhoulGoo"));
            m_game.RunUntil(() => false, 2.6f);
            statuses.AddStatus(dust);
            Assert.True(dusted());
        }

        [Fact]
        public void HeroHitsOnTheWardLandAndShoveVaelOncePerVolley()
        {
            // The hero stands still, so only the test's hits reach Vael.
            m_hero.GetComponent<BotHero>().enabled = false;
            Health vael = UnityEngine.Object.FindObjectsOfType<Player>().Single(p => p.name == "Vael").GetComponent<Health>();
            Func<float, DamageInfo> hit = amount => new DamageInfo
                { m_source = new DamageSource(m_hero, m_hero, null, 0, 0, null, false), m_amount = amount };

            int channels = m_game.Count("channel ");
            Assert.True(m_game.RunUntil(() => m_game.Count("channel ") > channels, 40f), m_game.Log);
            int shoves = m_game.Count("shove ");
            float before = vael.GetHealthCurrent();
            Assert.True(vael.Damage(hit(1f), false));
            Assert.Equal(shoves + 1, m_game.Count("shove "));
            // A second hit of the same volley still lands but does not shove again.
            Assert.True(vael.Damage(hit(1f), false));
            Assert.Equal(shoves + 1, m_game.Count("shove "));
            Assert.True(vael.GetHealthCurrent() < before);

            // Once the cast is over, a hit lands without a shove.
            Func<int> ends = () => m_game.Count("release") + m_game.Count("Backlash");
            int ended = ends();
            Assert.True(m_game.RunUntil(() => ends() > ended, 20f), m_game.Log);
            m_game.RunUntil(() => false, 0.3f);
            Assert.True(vael.Damage(hit(1f), false));
            Assert.Equal(shoves + 1, m_game.Count("shove "));
        }

        [Fact]
        public void AHumanOnTheOrreryStepsTheRatchetToTheNextNotchAndItHolds()
        {
            // The orrery seats humans only, so all-bot runs never show it.
            PropTrap trap = UnityEngine.Object.FindObjectsOfType<KitStation>().Single(s => s.Spec.Kind == "Orrery").Trap;
            Player human = PluginGame.Ghost("Human", false);
            Assert.True(trap.OnAction(human));
            Traverse breach = Traverse.Create(typeof(WizardBoss.VaelBoss)).Field("Current").Field("Breach");
            Func<int> notch = () => breach.Property<int>("Cur").Value;

            int channels = m_game.Count("channel ");
            Assert.True(m_game.RunUntil(() => m_game.Count("channel ") > channels, 40f), m_game.Log);
            Assert.True(breach.Property<bool>("Manned").Value);
            // A manned ratchet beats every 0.5 s: one beat takes the stick's notch as its next, the beat after steps there.
            // The stick points where the next notch sits on the 32 x 20 circle's rim.
            int start = notch();
            int next = (start + 1) % 12;
            float a = next * 30f * Mathf.Deg2Rad;
            human.GetPlayerData().SetInputMove(new Vector2(32f * Mathf.Cos(a), 20f * Mathf.Sin(a)).normalized);
            Assert.True(m_game.RunUntil(() => notch() != start, 2f));
            Assert.Equal(next, notch());
            // With the stick let go, the beats left in the cast (2.5 s at the least) keep the notch.
            human.GetPlayerData().SetInputMove(Vector2.zero);
            m_game.RunUntil(() => false, 1.4f);
            Assert.Equal(next, notch());
            Assert.True(breach.Property<bool>("Active").Value);
            trap.ReleasePlayer();
        }
    }
}
