/*
 * Tests the kraken boss Hafgufa. Two tests start the host process and read its logs. DeckList is
 * checked on its own, created and driven by reflection. The rest share the KrakenGame fixture's
 * running world, reach into private state through Get and Call, and begin from FightingBoss, which
 * runs the world until some KitBoss is fighting. State left by one test, such as the hero's
 * BotHero flag, is what the next one finds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BossKit;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The kit and Hafgufa, always the final boss, self test on.</summary>
    public sealed class KrakenGame : PluginGame
    {
        public KrakenGame() : base(KrakenBoss.Plugin.GUID, AlwaysWithSelfTest, typeof(KitPlugin), typeof(KrakenBoss.Plugin))
        {
        }
    }

    public class KrakenTests : IClassFixture<KrakenGame>
    {
        private const string Cfg = KrakenBoss.Plugin.GUID;
        private static readonly string[] Plugins = { "BossKit", "KrakenBoss" };
        private readonly KrakenGame m_game;

        // The fixture starts the game that the in-process tests fight in.
        public KrakenTests(KrakenGame game)
        {
            m_game = game;
        }

        /// <summary>
        /// Tries a field of that name first, then a property, public or not; a member that is
        /// neither makes GetProperty return null, and the call throws.
        /// </summary>
        private static object Get(object o, string member)
        {
            Type t = o.GetType();
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            FieldInfo f = t.GetField(member, all);
            return f != null ? f.GetValue(o) : t.GetProperty(member, all).GetValue(o);
        }

        private static object Call(object o, string method, params object[] args)
        {
            // GetMethod looks up public methods by name only.
            return o.GetType().GetMethod(method).Invoke(o, args);
        }

        [Fact]
        public void HafgufaIsBuiltWithItsOwnArtAndSoundsAndIsTheRunsFinalBoss()
        {
            string log = new HostRun(Plugins, Cfg + "|[Rotation]|Mode = Always").Run(40f).Log;
            Assert.Contains("Hafgufa built: own sounds, 61 env strips", log);
            Assert.Contains("HafgufaKraken is built and in the rotation", log);
            Assert.Contains("Final boss encounter: HafgufaKraken", log);
            Assert.Contains("Arena built (9 stations)", log);
        }

        [Fact]
        public void SelfTestFightsTheKrakenToItsEndWithArmsWaterLashPinsAndGhostStations()
        {
            var run = new HostRun(Plugins, Cfg + "|[Debug]|SelfTest = true").Run(200f);
            string log = File.ReadAllText(Path.Combine(run.SelfTestFolder, "selftest.log"));
            foreach (string step in new[] { "fight started", "coil fast on cleat", "rail under", "head heaves", "green water",
                                            "lash from", "pin out on cleat", "helm locked", "belayed cleat", "phase 2 beat over", "phase 3" })
            {
                Assert.Contains(step, log);
            }
            Assert.True(log.Contains("boss killed") || log.Contains("hero killed"), log);
            Assert.Contains("fires HafgufaGun", run.Log);
        }

        [Fact]
        public void TheDeckListsIntoBandsItsRailsGoUnderAt08AndUpBelow05AndAPinJumpAddsOnTop()
        {
            // The true argument lets Activator use a non-public constructor.
            object deck = Activator.CreateInstance(typeof(KrakenBoss.Plugin).Assembly.GetType("KrakenBoss.DeckList"), true);
            var unders = new List<int>();
            // Each rail that goes under adds its side to unders, so the list records entries under
            // water and not states.
            deck.GetType().GetEvent("RailUnder").AddEventHandler(deck, new Action<int>(unders.Add));
            // Sets L, steps 0.001 s toward the same value and returns the band on that side; 0.3
            // is Light on side 1 but Level on side -1, so the band depends on the sign.
            Func<float, int, string> at = (l, side) =>
            {
                deck.GetType().GetField("L").SetValue(deck, l);
                Call(deck, "Step", 0.001f, l);
                return Call(deck, "BandOf", side).ToString();
            };
            Assert.Equal("Level", at(0.1f, 1));
            Assert.Equal("Light", at(0.3f, 1));
            Assert.Equal("Level", at(0.3f, -1));
            Assert.Equal("Hard", at(0.7f, 1));
            Assert.Empty(unders);
            // Worked: 0.85 puts rail 1 under, 0.6 keeps it under, and only 0.45, below 0.5, brings
            // it back up as Light.
            Assert.Equal("Under", at(0.85f, 1));
            Assert.Equal("Under", at(0.6f, 1));
            Assert.Equal("Light", at(0.45f, 1));
            Assert.Equal("Under", at(-0.9f, -1));
            Assert.Equal(new[] { 1, -1 }, unders);

            // A lurch pushes 0.6 on top of the chase, handed over at its own rate.
            at(0.3f, 1);
            Call(deck, "Jump", 1);
            for (int i = 0; i < 5; i++)
            {
                Call(deck, "Step", 0.05f, 0.3f);
            }
            Assert.Equal(0.9f, (float)Get(deck, "L"), 1);
            Assert.Equal(new[] { 1, -1, 1 }, unders);
        }

        /// <summary>The boss of the running fight; an ended fight is followed by the next run's.</summary>
        private KitBoss FightingBoss()
        {
            // RunUntil's result is ignored; Single throws if no fight is running.
            m_game.RunUntil(() => UnityEngine.Object.FindObjectsOfType<KitBoss>().Any(b => b.Fighting), 120f);
            return UnityEngine.Object.FindObjectsOfType<KitBoss>().Single(b => b.Fighting);
        }

        [Fact]
        public void TheHeadBitesWhileItIsUpInTheFight()
        {
            KitBoss boss = FightingBoss();
            // The bot hero is switched on so the fight goes on while the test waits for the head
            // to be Up.
            SystemLevel.GetHeroObject().GetComponent<BotHero>().enabled = true;
            m_game.RunUntil(() => boss.Fighting && Get(Get(boss, "Head"), "State").ToString() == "Up", 120f, 0.05f);
            Assert.Equal("Up", Get(Get(boss, "Head"), "State").ToString());
            m_game.RunUntil(() => boss.LifeBody.Player.GetState() == Player.ePlayerState.Attacking, 1.5f, 0.02f);
            Assert.Equal(Player.ePlayerState.Attacking, boss.LifeBody.Player.GetState());
        }

        [Fact]
        public void TheArenasPathfinderKeepsToTheDeckHullThroughTheGamesRebuilds()
        {
            KitBoss boss = FightingBoss();
            Room room = boss.Arena;
            // The game drops its outline and rebuilds: the patch puts the deck hull back.
            room.OverridePathfinderPoints(null);
            KitRoom.MarkPathfinderDirty(room);
            room.InitPathfinder();
            Assert.True(room.GetPathfinder().IsWalkable(boss.World(new Vector2(0f, 0f))));
            // Beyond the bow rail, though inside the room's bounds.
            Assert.False(room.GetPathfinder().IsWalkable(boss.World(new Vector2(-80f, 45f))));
        }

        [Fact]
        public void AHumanAtTheHelmSteersToPortAndPressesAndTheShipTurnsHardOver()
        {
            FightingBoss();
            KitStation helm = UnityEngine.Object.FindObjectsOfType<KitStation>().Single(s => s.Spec.Kind == "Helm");
            Player human = PluginGame.Ghost("Human", false);
            // The helm takes a player only once it is neither suspended nor dormant.
            Assert.True(m_game.RunUntil(() => !helm.Suspended && !helm.Dormant, 60f, 0.1f));
            Assert.True(helm.Trap.OnAction(human));
            human.GetPlayerData().SetInputMove(Vector2.left);
            // Only log text written after this point is checked.
            int from = m_game.Log.Length;
            Assert.True(PluginGame.Press(helm.Trap, 300, 0.1f));
            m_game.RunUntil(() => m_game.Log.IndexOf("hard over", from) >= 0, 5f, 0.1f);
            string after = m_game.Log.Substring(from);
            // The player is released and the ghost destroyed before the asserts, so a failing
            // assert does not leave them in the shared world.
            helm.Trap.ReleasePlayer();
            UnityEngine.Object.Destroy(human.gameObject);
            Assert.Contains("helm turned port", after);
            Assert.Contains("hard over port", after);
        }

        [Fact]
        public void ThreeHeroBlowsKnockAHeldPinOutAndAPartOutPinLocksTheHelm()
        {
            KitBoss boss = FightingBoss();
            GameObject hero = SystemLevel.GetHeroObject();
            // The bot hero is switched off so only the test's blows reach the pin.
            hero.GetComponent<BotHero>().enabled = false;
            KitStation helm = UnityEngine.Object.FindObjectsOfType<KitStation>().Single(s => s.Spec.Kind == "Helm");
            object deck = Get(boss, "Deck");
            object pin = null;
            // Polls up to 30 s in 0.25 s steps for a pin that is held, awake and has its hit
            // object, while the helm is unlocked.
            for (float t = 0f; t < 30f && pin == null; t += 0.25f)
            {
                Engine.Run(0.25f);
                pin = helm.Locked ? null : ((Array)Get(boss, "Board")).Cast<object>().FirstOrDefault(c => (bool)Get(c, "Held")
                    && (bool)Get(c, "Awake") && GameObject.Find("HafgufaPinHit_" + Get(c, "Index")) != null);
            }
            Assert.NotNull(pin);
            int index = (int)Get(pin, "Index"), side = (int)Get(pin, "Side");
            Health target = GameObject.Find("HafgufaPinHit_" + index).GetComponent<Health>();
            // Each blow is a non-magical hit of 3 carrying the owner's player data.
            Func<GameObject, bool> blow = owner => target.Damage(new DamageInfo
            {
                m_source = new DamageSource(owner, owner, owner.GetComponent<Player>().GetPlayerData(), 0, 0, null, false),
                m_amount = 3f,
            }, false);

            // A ghost's hits and a blow inside the pin's gap do not count.
            blow(GameObject.Find("Ghost1"));
            Assert.Equal(0, (int)Get(pin, "Blows"));
            blow(hero);
            blow(hero);
            // The second hero blow falls inside the pin's gap, so only the first counts.
            Assert.Equal(1, (int)Get(pin, "Blows"));
            Engine.Run(0.1f);
            // After 0.1 s, the one-blow part-out pin has locked and suspended the helm.
            Assert.True(helm.Locked && helm.Suspended);

            Engine.Run(0.4f);
            // 0.5 s after the counted blow, the next one counts, and the third blow knocks the pin
            // out and resets Blows to 0.
            blow(hero);
            Assert.Equal(2, (int)Get(pin, "Blows"));
            Engine.Run(0.5f);
            float before = (float)Get(deck, "L");
            blow(hero);
            Assert.False((bool)Get(pin, "Held"));
            Assert.Equal(0, (int)Get(pin, "Blows"));
            // The deck lurches away from the loose pin.
            Engine.Run(0.2f);
            // Multiplied by the pin's side, the change in L must be below -0.2, so the deck moves
            // more than 0.2 toward the other side.
            Assert.True(((float)Get(deck, "L") - before) * side < -0.2f);
        }
    }
}
