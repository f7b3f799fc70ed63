/*
 * Tests the goblin-king boss at two levels. Whole-game runs go through HostRun and assert on log
 * text. Simulation types (FuseSim, CartSim, HealthRules, BotRules) are stepped directly with fixed
 * time steps and checked against traced numbers. GrukkGallowsTests shares one in-process
 * GrukkGame, so its test continues a world the fixture already started, and drives it with
 * RunUntil and a ghost Player at a station. HealthRules.OnFoot is static shared state that the
 * health test sets and clears again in finally.
 */
using System.IO;
using System.Linq;
using BossKit;
using GoblinKingBoss;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class GrukkTests
    {
        /// <summary>
        /// The plugin's config GUID; prefixed to "|[Section]|Key = Value" it forms a HostRun cfg
        /// line, which HostRun writes into the .cfg file named by that GUID.
        /// </summary>
        private const string Cfg = "com.selsavo.boss.goblinking";
        /// <summary>
        /// Passed to the host's --plugins argument, joined with commas.
        /// </summary>
        private static readonly string[] Plugins = { "BossKit", "GoblinKingBoss" };

        [Fact]
        public void GrukkIsBuiltPutInTheRotationAndFoughtInAPlainRun()
        {
            // With rotation mode Always, the log of this 100-simulated-second run must show Grukk
            // both picked and his fight ending.
            string log = new HostRun(Plugins, Cfg + "|[Rotation]|Mode = Always").Run(100f).Log;
            Assert.Contains("Grukk built: body, 20 body clips, 38 arena clips, sounds own", log);
            Assert.Contains("GrukkGoblinKing is built and in the rotation (mode Always, weight 1)", log);
            Assert.Contains("Final boss encounter: GrukkGoblinKing", log);
            Assert.Contains("Arena built (4 stations)", log);
            Assert.Contains("Boss fight over", log);
        }

        [Fact]
        public void SelfTestFightsGrukkOffHisCartThroughHisPhasesToTheEnd()
        {
            // The self test writes its steps to its own selftest.log under the plugins folder, so
            // the steps are read there rather than from the BepInEx log.
            var run = new HostRun(Plugins, Cfg + "|[Debug]|SelfTest = true").Run(90f);
            string log = File.ReadAllText(Path.Combine(run.SelfTestFolder, "selftest.log"));
            Assert.Contains("fight started", log);
            Assert.Contains("lit knot", log);
            Assert.Contains("blast in phase 1", log);
            Assert.Contains("phase 2 beat: tantrum", log);
            Assert.Contains("remounted in phase 2", log);
            Assert.Contains("phase 3 beat: tantrum", log);
            Assert.Contains("brake bit", log);
            // Which side wins is not fixed, so either ending passes; the whole log is the failure
            // message.
            Assert.True(log.Contains("boss killed") || log.Contains("hero killed"), log);
            Assert.Contains("self-test done", log);
        }

        [Fact]
        public void TheFuseBurnsToItsBlastADousedOneComesBackFreshAndASpentOneStays()
        {
            var fuse = new FuseSim { State = FuseState.Lit, SparkBack = FuseSim.KnotBack(2), SparkSpeed = 11f };
            // From the near knot the spark reaches the cart's end in 1 s, on the step predicted.
            Assert.Equal(1f, fuse.TimeToBlast, 3);
            // steps starts at 1 because the call that returns true is counted too; 1 s at 0.02 s a
            // step is 50 steps, and the range allows a 51st for float drift in the summed time.
            int predicted = fuse.StepsToBlast(0.02f), steps = 1;
            while (!fuse.Step(0.02f) && steps < 1000) steps++;
            Assert.Equal(predicted, steps);
            Assert.InRange(steps, 50, 51);
            Assert.Equal(19f, fuse.SparkBack);

            // A douse steams for 3 s, then the fuse can be lit again.
            var doused = new FuseSim { State = FuseState.Steaming, Timer = 3f };
            // 149 steps of 0.02 s make 2.98 s, just short of the 3 s timer, so the fuse still
            // steams; one 0.04 s step then takes it to 3.02 s and past the timer.
            for (int i = 0; i < 149; i++) doused.Step(0.02f);
            Assert.Equal(FuseState.Steaming, doused.State);
            doused.Step(0.04f);
            Assert.Equal(FuseState.Fresh, doused.State);

            // A blast's spent fuse dries; one held spent (a king dead or a hero killed) stays so.
            var spent = new FuseSim { State = FuseState.Spent, Timer = 0f };
            // A Timer of 0 lets the spent fuse dry on its first step.
            spent.Step(0.02f);
            Assert.Equal(FuseState.Dry, spent.State);
            var held = new FuseSim { State = FuseState.Spent, Timer = 999f };
            // 500 steps of 0.02 s are 10 s, far short of a 999 s timer, so this fuse stays Spent.
            for (int i = 0; i < 500; i++) held.Step(0.02f);
            Assert.Equal(FuseState.Spent, held.State);
        }

        [Fact]
        public void TheSeatedKingIsHeldAboveEachRungAndOnFootHeFallsPastIt()
        {
            var go = new GameObject("Grukk");
            // The object is inactive while the Health is added, so Unity runs that component's
            // Awake only at SetActive(true), not inside AddHealth.
            go.SetActive(false);
            Health h = KitHealth.AddHealth(go, 45f, eAllowedDamageSource.Any);
            go.SetActive(true);
            bool onFoot = false;
            // The lambda captures the local onFoot, so setting it to true later changes the rule
            // mid-test; finally clears the static hook, because other tests share it.
            HealthRules.OnFoot = () => onFoot;
            try
            {
                // Worked numbers: on 45 health, a 100 blow on the seated king stops at 30.01, just
                // above the rung at 30 (two thirds of 45); on foot the next one stops at 29.99,
                // just past it.
                Assert.Equal(HitVerdict.Allow, Strike(h));
                Assert.Equal(30.01f, h.GetHealthCurrent(), 3);
                // Held there: further hits on the seated king are refused.
                Assert.Equal(HitVerdict.Cancel, HealthRules.Filter(h, new DamageInfo { m_amount = 5f }, false));
                onFoot = true;
                Assert.Equal(HitVerdict.Allow, Strike(h));
                Assert.Equal(29.99f, h.GetHealthCurrent(), 3);
                Strike(h);
                // The third blow passes the second rung at 15 (one third of 45) and also stops
                // just under it, at 14.99.
                Assert.Equal(14.99f, h.GetHealthCurrent(), 3);
                // No rung left: the blow lands whole.
                Strike(h);
                // Below the last rung nothing holds the king, so 100 against 14.99 kills him.
                Assert.False(h.IsAlive());
            }
            finally
            {
                HealthRules.OnFoot = null;
                Object.Destroy(go);
            }
        }

        /// <summary>
        /// Filters first and applies damage only on Allow, returning the verdict so callers can
        /// assert it; 100 exceeds the full 45, so any health that remains is due to the filter.
        /// </summary>
        private static HitVerdict Strike(Health h)
        {
            var hit = new DamageInfo { m_amount = 100f };
            HitVerdict v = HealthRules.Filter(h, hit, false);
            if (v == HitVerdict.Allow) h.Damage(hit, false);
            return v;
        }

        [Fact]
        public void TheCartHaltsOnItsMarkAndBrakesOnlyFromARide()
        {
            // One second of cruise at 0.02 s steps brings the speed V up to the cruise of 44.
            var cart = new CartSim { Dir = 1, Mode = CartMode.Cruise, Cruise = 44f }.After(1f, 0.02f);
            Assert.Equal(44f, cart.V, 3);

            // The bell stops a ride: skid, stand 1.2 s, pull back to the cruise.
            CartSim braked = cart;
            Assert.True(braked.StartBrake());
            braked = braked.After(1f, 0.02f);
            Assert.Equal(BrakePhase.Stand, braked.Brake);
            // The 1 s skid ends in Stand; another 1.3 s covers the 1.2 s stand, and the cart is
            // back in Cruise mode.
            Assert.Equal(CartMode.Cruise, braked.After(1.3f, 0.02f).Mode);

            // Fetched to a mark, the cart stops exactly on it and refuses the brake on the way.
            CartSim fetch = cart;
            // The fetched cart is given a mark 60 ahead of the cruising cart's position.
            fetch.HaltAt(cart.AheadOf(60f), 70f);
            Assert.False(fetch.StartBrake());
            var towers = new[] { new TowerView { Full = true, Awake = true } };
            // The seat is the rail point 19 behind the cart; with one full, awake tower the bell
            // rings for the riding cart but not for the fetched one.
            Vector2 seat = RailLine.At(fetch.Behind(19f));
            Assert.False(BotRules.BrakeShouldRing(towers, fetch, new FuseSim(), true, seat));
            Assert.True(BotRules.BrakeShouldRing(towers, cart, new FuseSim(), true, RailLine.At(cart.Behind(19f))));
            fetch = fetch.After(5f, 0.02f);
            Assert.Equal(CartMode.Halted, fetch.Mode);
            // Exact equality, with no tolerance: the halt lands on the mark itself.
            Assert.Equal(cart.AheadOf(60f), fetch.S);
        }
    }

    /// <summary>Grukk's fight in this process, the kit's self test on.</summary>
    public sealed class GrukkGame : PluginGame
    {
        public GrukkGame() : base("com.selsavo.boss.goblinking", AlwaysWithSelfTest, typeof(KitPlugin), typeof(GoblinKingBoss.Plugin))
        {
            m_step = 0.05f;
        }
    }

    /// <summary>
    /// xUnit builds one GrukkGame for this class, and its tests share that running world.
    /// </summary>
    public class GrukkGallowsTests : IClassFixture<GrukkGame>
    {
        private readonly GrukkGame m_game;

        public GrukkGallowsTests(GrukkGame game) { m_game = game; }

        [Fact]
        public void AHumanAtTheGallowsAimsAtTheKingOnFootAndTheHookTowsHim()
        {
            // The self test's hero lights a knot, and the blast throws the king off his cart.
            Assert.True(m_game.RunUntil("blast in phase 1", 120f), m_game.Log);
            // Single throws unless exactly one GrukkBoss is fighting.
            GrukkBoss boss = Object.FindObjectsOfType<GrukkBoss>().Single(b => b.Fighting);
            Assert.True(m_game.RunUntil(() => boss.CanBeHooked, 5f));
            PropTrap trap = Object.FindObjectsOfType<KitStation>().Single(s => s.Spec.Kind == "Gallows").Trap;
            Player human = PluginGame.Ghost("Human", false);
            // The false flag marks the ghost as a human rather than a bot; OnAction returns true
            // when the gallows takes him.
            Assert.True(trap.OnAction(human));
            // The hook leaves from the pulley: the stick points from there to the king.
            human.GetPlayerData().SetInputMove(boss.KingLocal - Tuning.Pulley);
            Assert.True(PluginGame.Press(trap, 20, 0.05f));
            // The log holds no gallows line yet, so the tow line awaited next comes from the run
            // after the press.
            Assert.DoesNotContain("gallows:", m_game.Log);
            Assert.True(m_game.RunUntil("gallows: Grukk hooked and towed", 2f), m_game.Log);
        }
    }
}
