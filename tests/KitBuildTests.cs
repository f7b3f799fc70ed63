/*
 * Tests the kit's build step in-process with KitGame. Each in-process test hands the kit a
 * BossInfo whose Build delegate runs inside the kit's build and stores what it made in test
 * locals; the asserts come after game.Build returns. The three empty plugin classes give each
 * registration its own BepInPlugin identity, and GapBoss is a KitBoss with no arena and no bodies.
 * One test instead starts the host process with the DrownedGod plugin. Each KitGame is disposed at
 * the end of its using block.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BossKit;
using UnityEngine;
using Xunit;

namespace Tests
{
    [BepInPlugin("test.build.clips", "BuildClips", "1.0.0")]
    public class ClipsPlugin : BaseUnityPlugin
    {
    }

    [BepInPlugin("test.build.gap", "BuildGap", "1.0.0")]
    public class GapPlugin : BaseUnityPlugin
    {
    }

    [BepInPlugin("test.build.station", "BuildStation", "1.0.0")]
    public class StationPlugin : BaseUnityPlugin
    {
    }

    /// <summary>A boss with one body and no arena of its own, enough for the kit's build checks.</summary>
    public class GapBoss : KitBoss
    {
        /// <summary>
        /// Empty on purpose: the gap check under test needs no arena of the boss's own.
        /// </summary>
        protected override void BuildArena(Room room)
        {
        }

        protected override KitBody SpawnBodies(Room room)
        {
            return null;
        }
    }

    public class KitBuildTests
    {
        [Fact]
        public void DrownedGodIsBuiltIntoTheRotationFromTheHost()
        {
            string log = new HostRun(new[] { "BossKit", "CthulhuBoss" }).Run(10f).Log;
            Assert.Contains("Registered boss DrownedGod", log);
            Assert.Contains("DrownedGod is built and in the rotation", log);
            Assert.DoesNotContain("[Error", log);
        }

        [Fact]
        public void ClipLibraryRefusesUnknownClipsAndHandsOutRebuiltOnes()
        {
            using (var game = new KitGame())
            {
                ClipLibrary lib = null;
                CueSet sounds = null;
                var info = new BossInfo
                {
                    TemplateName = "ClipsBoss", DisplayName = "Clips Boss", RequiredPrefabs = new[] { "EnemyDarkGuardian" },
                    Build = ctx =>
                    {
                        // The library is loaded inside the build, where the context is valid, and
                        // kept in a local for the asserts.
                        lib = ClipLibrary.Load(ctx, "Test", KitArt.MaterialOf("EnemyDarkGuardian"), _ => null);
                        // The one cue names a WAV that is not embedded, so building the set has to
                        // fail.
                        sounds = KitSounds.Build(ctx, new[] { new CueSpec("Missing", 1f, 1f, 1f, 1f, 1f, 0f, 0f,
                            CameraMain.eShake.None, 64, -1f, new[] { "NoSuchSound" }) }, ctx.Holder);
                        // Returning null builds no template; the test only looks at the captured
                        // library and sounds.
                        return null;
                    },
                };
                game.Build<ClipsPlugin>(info);

                Assert.NotNull(lib);
                Assert.Throws<KeyNotFoundException>(() => lib["Missing"]);
                // The old clip is kept so the test can show that Rebuild hands out a new clip
                // rather than changing this one.
                exSpriteAnimClip before = lib["Swing"];
                Assert.Equal(0.5f, lib.Length("Swing"), 3);
                Assert.Single(before.eventInfos, e => e.methodName == "AnimAttack");
                lib.Rebuild("Swing", 4f, WrapMode.Loop, new exSpriteAnimClip.EventInfo[0], null);
                Assert.NotSame(before, lib["Swing"]);
                Assert.Equal(1f, lib.Length("Swing"), 3);
                Assert.Equal(WrapMode.Loop, lib["Swing"].wrapMode);
                Assert.Empty(lib["Swing"].eventInfos);
                // The earlier clip still has its one AnimAttack event, so the rebuild leaves clips
                // handed out before it as they were.
                Assert.Single(before.eventInfos);

                // A cue whose WAV is not embedded fails the whole set, so the boss's vanilla fallbacks run.
                Assert.False(sounds.Loaded);
                Assert.Contains("NoSuchSound", sounds.Failure);
                Assert.Null(sounds.Get("Missing"));
            }
        }
    
        [Fact]
        public void BuildRefusesABodyWhoseOneHitCouldSkipAPhase()
        {
            using (var game = new KitGame())
            {
                // Thresholds 2/3 and 1/3 leave a gap of 30 on 90 health: a cap of 30 is not below it.
                var info = new BossInfo
                {
                    TemplateName = "GapBoss", DisplayName = "Gap Boss", RequiredPrefabs = new[] { "EnemyDarkGuardian" },
                    Build = ctx =>
                    {
                        // Worked: with thresholds at 2/3 and 1/3 of 90, phases change at 60 and
                        // 30, 30 apart; a cap of 30 is not strictly below that gap, so the build
                        // must refuse the body.
                        KitBodies.CloneBody(ctx, "EnemyDarkGuardian", "GapBody",
                            new BodySpec { HealthMax = 90f, MaxDamagePerHit = 30f, Resistance = 1f, VulnerableMult = 1f });
                        Room arena = KitArena.CloneColosseum(ctx, "GapArena");
                        return KitTemplates.CreateBossTemplate<GapBoss>(ctx, arena, new Vector2(0f, 44f)).gameObject;
                    },
                };
                BossContext built = game.Build<GapPlugin>(info);

                // The build ends unready, and Failure carries the reason.
                Assert.False(built.Ready);
                Assert.StartsWith("a body has MaxDamagePerHit 30, not below the smallest phase gap", built.Failure);
                Assert.EndsWith("one hit could skip a phase", built.Failure);
            }
        }

        [Fact]
        public void AttackEventProblemNamesAStationWhoseActionNeverFires()
        {
            using (var game = new KitGame())
            {
                // The "unset" value makes the Null assert fail if Build never ran.
                string sound = "unset", silent = "unset";
                var info = new BossInfo
                {
                    TemplateName = "StationBoss", DisplayName = "Station Boss", RequiredPrefabs = new[] { "TrapProjectileSingle" },
                    Build = ctx =>
                    {
                        GameObject trap = StationTemplates.CloneTrap(ctx, "TrapProjectileSingle", "TestTrap");
                        sound = StationTemplates.AttackEventProblem(trap);
                        // m_attacks is read through Util.Get, and the AnimAttack events are
                        // stripped from each attack's front animation.
                        foreach (AttackData attack in Util.Get<List<AttackData>>(trap.GetComponent<PropTrap>(), "m_attacks"))
                        {
                            attack.m_animationFront.eventInfos.RemoveAll(e => e.methodName == "AnimAttack");
                        }
                        // Asked again after the removal, the check now reports the missing event.
                        silent = StationTemplates.AttackEventProblem(trap);
                        return null;
                    },
                };
                game.Build<StationPlugin>(info);

                Assert.Null(sound);
                Assert.Contains("has no AnimAttack event", silent);
            }
        }
    }
}
