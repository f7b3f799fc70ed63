/*
 * Tests for the LabyrinthBoss plugin, run in three ways. A full HostRun is configured to always
 * rotate in this boss, with SelfTest and Probe on, and is checked through its log, selftest.log
 * and probe.txt. Maze data is loaded directly to check parsing, gates and path-finding. A shared
 * LabyrinthGame fixture is paused at fight start, and its station tests drive the game by hand
 * with Engine.Run. Tests that share the fixture also share its maze and gates, so a test that
 * closes a gate opens it again.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using LabyrinthBoss;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class AsterionTests
    {
        private const string Cfg = "com.selsavo.labyrinthboss";

        [Fact]
        public void AsterionIsPickedBuiltFoughtToItsEndAndProbed()
        {
            // Each config string names the plugin's config id, a section and a setting, joined by
            // "|"; Run gets a limit of 70f.
            var run = new HostRun(new[] { "LabyrinthBoss" }, Cfg + "|[Rotation]|Mode = Always",
                Cfg + "|[Debug]|SelfTest = true", Cfg + "|[Debug]|Probe = true").Run(70f);
            Assert.Contains("Asterion templates built (17 clips, 8 station types)", run.Log);
            Assert.Contains("New game; final boss LabyrinthAsterion", run.Log);
            Assert.Contains("Labyrinth built: 29 wall colliders, 2 gates, 17 stations", run.Log);
            string self = File.ReadAllText(Path.Combine(run.SelfTestFolder, "selftest.log"));
            Assert.Contains("fight started", self);
            Assert.Contains(") led by a bot", self);
            // A bot-led fight can end either way, so either death passes; the self-test log is the
            // failure message.
            Assert.True(self.Contains("asterion killed") || self.Contains("hero killed"), self);
            // probe.txt is read from the parent of the self-test folder, not from the folder
            // itself.
            Assert.Contains("== ROOM RoomBossHydra_Colosseum", File.ReadAllText(Path.Combine(run.SelfTestFolder, "..", "probe.txt")));
        }

        [Fact]
        public void TheMazeAndItsStationsParseAndAClosedGateBarsThePath()
        {
            Maze maze = Maze.Load();
            Assert.Equal(new Vector2(4f, 60f), maze.AsterionStart);
            Assert.Equal(17, maze.Stations.Count);
            Assert.Equal(new[] { "P1A", "P1B", "P2A", "P2B", "P3A", "P3B" }, maze.Groups.Select(g => g.Id));
            Assert.All(maze.Groups.Single(g => g.Id == "P2A").Members, s => Assert.Equal("TrapSpikeBlock", s.Type));
            var gates = maze.Gates();
            // Gate 0 lies horizontally with Cx 15 and Length 5; gate 1 is vertical.
            Assert.True(gates[0].Horizontal && gates[0].Cx == 15 && gates[0].Length == 5 && !gates[1].Horizontal);

            // Cell (17, 10) is free only while gate 0 is open, so closing gate 0 must make Fits
            // false there.
            Assert.True(maze.Fits(17, 10));
            maze.SetGateClosed(0, true);
            Assert.False(maze.Fits(17, 10));
            Vector2 step, below = maze.CellCenter(17, 5), above = maze.CellCenter(17, 15);
            bool reaches;
            // The start is below the closed gate and the goal is above it, yet the goal must still
            // be reachable.
            Assert.True(maze.NextStep(below, above, out step, out reaches) && reaches);
            // The first step must leave column 17, so the route goes around the gate. The column
            // comes from world x by subtracting X0, dividing by Cell and flooring.
            Assert.NotEqual(17, Mathf.FloorToInt((step.x - Maze.X0) / Maze.Cell));
        }
    }

    /// <summary>Asterion's fight in this process, held paused while a test works its stations by hand.</summary>
    public sealed class LabyrinthGame : PluginGame
    {
        public LabyrinthGame() : base(LabyrinthBoss.Plugin.GUID, new[] { "[Debug]", "SelfTest = true" }, typeof(LabyrinthBoss.Plugin))
        {
            // The test fails with the whole log as its message if the fight has not started within
            // the 60f limit.
            Assert.True(RunUntil("fight started", 60f), Log);
            // Time stays frozen at fight start, so only the tests' own Engine.Run calls move the
            // game on.
            SystemTime.Paused = true;
        }

        /// <summary>A human enters the first free station that matches and presses once it is up; true when it fired.</summary>
        internal static bool HumanPresses(Func<Station, bool> which)
        {
            // First throws if no free station matches, so a test asks only for stations it knows
            // exist.
            PropTrap trap = UnityEngine.Object.FindObjectsOfType<Station>().First(s => which(s) && !s.Trap.GetInhabited()).Trap;
            // Entering must succeed before Press is tried; Press's result is returned as whether
            // the station fired.
            Assert.True(trap.OnAction(Ghost("Human", false)));
            return Press(trap, 20, 0.1f);
        }
    }

    public class AsterionStationTests : IClassFixture<LabyrinthGame>
    {
        private readonly LabyrinthGame m_game;

        public AsterionStationTests(LabyrinthGame game) { m_game = game; }

        [Fact]
        public void ALeverDropsItsGateAndTheGateOpensAgain()
        {
            Gate gate = LabyrinthBoss.LabyrinthBoss.Current.GateAt(1);
            Assert.False(gate.Closed);
            Assert.True(LabyrinthGame.HumanPresses(s => s.StationKind == Station.Kind.Lever && s.GateIndex == 1));
            // The gate closes only after the lever fires, so half a unit of game time is run
            // before checking.
            Engine.Run(0.5f);
            Assert.True(gate.Closed);
            // Cell (24, 12) lies under gate 1 and is blocked only while that gate is closed.
            Assert.False(LabyrinthBoss.LabyrinthBoss.Current.MazeData.Fits(24, 12));
            // Opening the gate again restores the maze, so tests run later on the shared fixture
            // find it open.
            gate.Toggle();
            Assert.False(gate.Closed);
            Assert.True(LabyrinthBoss.LabyrinthBoss.Current.MazeData.Fits(24, 12));
        }

        [Fact]
        public void AHumanLeadsATrapGroupAndItsFollowersFireWithHim()
        {
            Assert.True(LabyrinthGame.HumanPresses(s => s.Group != null && s.Group.Id == "P1A"));
            Assert.Contains("group P1A (Ceiling Spouts) led by a human", m_game.Log);
            // Pressing as leader of P1A must make the group fire together, logged as a volley of
            // 3.
            Assert.Contains("volley P1A x3", m_game.Log);
        }

        [Fact]
        public void AHumanRidesTheHornAndBlowsACharge()
        {
            Assert.True(LabyrinthGame.HumanPresses(s => s.StationKind == Station.Kind.Horn));
            Assert.True(LabyrinthBoss.LabyrinthBoss.Current.Horn.Ridden);
            Engine.Run(0.5f);
            Assert.Contains("horn blown", m_game.Log);
            // The search starts at the last "horn blown", so the windup must come after the blow.
            // The line before guarantees that the text exists, so LastIndexOf does not return -1
            // here.
            Assert.Contains("charge windup", m_game.Log.Substring(m_game.Log.LastIndexOf("horn blown")));
        }
    }
}
