/*
 * Builds, once the game's prefabs are loaded, every template the boss fight clones later, and
 * publishes them in static fields. BuildWhenReady polls for required prefabs and trap kinds, loads
 * the maze layout, then runs Build, which creates an inactive DontDestroyOnLoad Holder and fills
 * it in a fixed order. Sounds come first because clip events and effects capture the cue fields
 * and OwnSounds when they are built; clips come before the body; the arena comes before the wall
 * sheet, which borrows its material. Stations pick, per layout group, the first trap kind in a
 * fallback chain that loads and builds, recording it in GroupKinds. Ready is set only after the
 * whole Build succeeds, otherwise Failure holds the reason.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using BepInEx.Logging;
using UnityEngine;

namespace LabyrinthBoss
{
    /// <summary>Builds every prefab this mod shares between instances.</summary>
    /// <remarks>
    /// Everything here is cloned into <see cref="Holder"/>, which is inactive and
    /// DontDestroyOnLoad, and is cloned again for each new instance.
    /// </remarks>
    static class Templates
    {
        /// <summary>
        /// Parent of every template; because it is inactive, everything cloned under it stays
        /// inactive in the hierarchy, so their Awake and Update do not run even when CloneObject
        /// restores a clone's own active flag.
        /// </summary>
        public static GameObject Holder;
        /// <summary>
        /// Set last by BuildBoss: an empty object carrying a configured LabyrinthBoss component.
        /// </summary>
        public static GameObject BossTemplate;
        /// <summary>
        /// The Room on the cloned colosseum; BuildEnvSheet reads its sprite material, so BuildArena
        /// has to run before it.
        /// </summary>
        public static Room ArenaTemplate;
        public static GameObject BodyTemplate;

        /// <summary>
        /// Keyed by short names: the thirteen Asterion strips plus the four gate clips added by
        /// BuildEnvSheet.
        /// </summary>
        public static readonly Dictionary<string, exSpriteAnimClip> Clips = new Dictionary<string, exSpriteAnimClip>();
        public static Art.Sheet EnvSheet;

        /// <summary>
        /// The first three are clones tuned in BuildEffects; the others are the game's own prefabs
        /// referenced directly, so anything changed on them would change the vanilla game too.
        /// </summary>
        public static GameObject CleaveFx, ChargeFx, SlamFx, TelegraphFx, BotAvoidFx, SmokeFx, DustFx, DebrisFx, DespawnFx;

        /// <summary>
        /// Holds one entry per built layout group under GroupTemplateKey, plus "Lever" and "Horn";
        /// its count is logged once the build succeeds.
        /// </summary>
        public static readonly Dictionary<string, GameObject> Stations = new Dictionary<string, GameObject>();

        /// <summary>
        /// FindSounds fills these with vanilla cues and LoadOwnSounds overwrites most of them;
        /// SndHurt and SndDie are only set by LoadOwnSounds, so they stay null when the boss's own
        /// sounds fail.
        /// </summary>
        public static AudioCue SndRoar, SndChargeRoar, SndSwoosh, SndStep, SndSlide, SndWallHit;
        public static AudioCue SndSlam, SndSlamWindup, SndRumble, SndGateClose, SndGateOpen, SndDeath;
        public static AudioCue SndGloat, SndGrowl, SndHurt, SndDie;

        /// <summary>
        /// Null when BuildBossBar fails.
        /// </summary>
        public static GameObject BossBarTemplate;
        /// <summary>
        /// Taken from the Hydra boss prefab in BuildArena, not cloned.
        /// </summary>
        public static GameObject HeroWinEffect, BossWinEffect, DoorSeal;
        public static float HeroWinEffectDelay, BossWinEffectDelay;
        /// <summary>
        /// Fixed at 4.3 s and 6.25 s in BuildArena rather than read from the Hydra.
        /// </summary>
        public static float HeroWinPause, HeroWinRunAround;

        /// <summary>
        /// BossRoomProps is always set to null by BuildArena; only the entry room props are
        /// borrowed.
        /// </summary>
        public static SpawnGroup EntryRoomProps, BossRoomProps;
        public static Room EntryRoom;
        public static Vector2 PlayerEntryRoomOffset;
        /// <summary>
        /// The layout's AsterionStart, read by BuildBoss.
        /// </summary>
        public static Vector2 BossPositionLocal;

        // Trap kinds that are waited for, together with the required prefabs, before anything is built.
        public static readonly string[] TrapTypes =
        {
            LastResortKind,
            "TrapFlameColumn", "TrapSpikeBlock", "TrapSpearLarge", "TrapProjectileBouncer"
        };

        // The kinds each tile falls back to, in order, after its own.
        private static readonly Dictionary<string, string[]> GroupChains = new Dictionary<string, string[]>
        {
            { "P1A", new[] { LastResortKind, "TrapFlameColumn" } },
            { "P1B", new[] { "TrapFlameColumn", LastResortKind } },
            { "P1C", new[] { "TrapSpearLarge", "TrapSpearSmall", "TrapPlunger" } },
            { "P2A", new[] { "TrapSpikeBlockTiny", "TrapSpikeBlock" } },
            { "P2B", new[] { "TrapBackWallBladeDisc", LastResortKind } },
            { "P2C", new[] { "TrapProjectileBouncer", "TrapProjectileSingle", "TrapFlameColumn" } },
            { "P3A", new[] { "TrapSpikeBlock", "TrapSpikeBlockTiny", "TrapFlameColumn" } },
            { "P3B", new[] { "TrapProjectileSingle", LastResortKind } },
            { "P3C", new[] { "TrapPlunger", "TrapSpearLarge", LastResortKind } },
        };

        /// <summary>The kind every tile falls back to last.</summary>
        private const string LastResortKind = "TrapTwoWaySpoutVert";

        /// <summary>One <see cref="GroupSpec"/> id mapped to the kind it spawns.</summary>
        public static readonly Dictionary<string, string> GroupKinds = new Dictionary<string, string>();

        /// <summary>How long to wait for a kind to load if given one more go.</summary>
        private const float ExtraKindWait = 10f;

        /// <summary>
        /// True only after Build returns without throwing; it stays false while waiting and after
        /// any failure.
        /// </summary>
        public static bool Ready { get; private set; }
        /// <summary>
        /// Null until something fails; then it holds the missing prefab, the layout error or the
        /// build exception's message.
        /// </summary>
        public static string Failure { get; private set; }

        // A copy of the spear wave effect with a short life, shared by every spear tile (CapSpearWaves).
        public static GameObject SpearDropperFx;

        /// <summary>Prefabs the boss body and the room cannot exist without.</summary>
        private static readonly string[] Required =
        {
            "EnemyMinotaur", "RoomBossHydra_Colosseum", "RoomBossHydraEntry", "BossHydra",
            "MinotaurSwipe", "DamageMinotaurCharge", "TrollRockShockwave", "TrapPlunger",
        };

        /// <summary>Every strip of the boss sheet, in the order they are added.</summary>
        private static readonly string[] AsterionStrips =
        {
            "Idle", "Run", "Cleave", "Paw", "Charge", "Impact",
            "Stunned", "Recover", "Slam", "Roar", "Death", "Dead", "Statue",
        };

        /// <summary>
        /// Kept so BuildBody can point the sprite at its atlas and filter clips by it.
        /// </summary>
        public static Art.Sheet AsterionSheet;

        /// <summary>
        /// Frame count and playback speed of one strip, read from clips.json by ParseClipMeta.
        /// </summary>
        private sealed class ClipMeta
        {
            public int Frames;
            public float Fps;
        }

        // Attack slots in the order the clips are given when the body is built (BuildBody).
        public const int AttackCleave = 0, AttackSlam = 1;

        // Damage FX slots in the order they are given (CleaveFx, ChargeFx, SlamFx, BotAvoidFx).
        public const int FxCleave = 0, FxCharge = 1, FxSlam = 2, FxBotAvoid = 3;

        // The plunger states that are reskinned, with their frame counts and speeds.
        private static readonly string[] TrapStates =
        {
            "inactive", "activate", "active", "action", "deactivate", "greyedOut",
        };
        /// <summary>
        /// Parallel to TrapStates by index: for example index 3, "action", gets 6 frames at 10 fps,
        /// so it plays for 0.6 s.
        /// </summary>
        private static readonly int[] TrapStateFrames = { 6, 3, 4, 6, 3, 1 };
        private static readonly float[] TrapStateFps  = { 4f, 8f, 6f, 10f, 8f, 6f };

        /// <summary>
        /// The prefix keeps group entries apart from "Lever" and "Horn" in Stations; for example
        /// "P1A" becomes "Group:P1A".
        /// </summary>
        public static string GroupTemplateKey(string groupId)
        {
            return "Group:" + groupId;
        }

        /// <summary>
        /// The chain is the tile's own kind, then its GroupChains entry, then LastResortKind, with
        /// duplicates removed; for P1A of type TrapFlameColumn, [TrapFlameColumn,
        /// TrapTwoWaySpoutVert, TrapFlameColumn, TrapTwoWaySpoutVert] becomes [TrapFlameColumn,
        /// TrapTwoWaySpoutVert], and index 0 stays the tile's own kind.
        /// </summary>
        private static List<string> ChainFor(GroupSpec g)
        {
            List<string> chain = new List<string> { g.Type };
            string[] extra;
            // An id with no entry adds nothing here.
            if (GroupChains.TryGetValue(g.Id, out extra)) chain.AddRange(extra);
            // Appended even when the id has no entry, so every chain ends with a kind that was
            // waited for in TrapTypes.
            chain.Add(LastResortKind);
            return chain.Distinct().ToList();
        }

        /// <summary>
        /// A coroutine that does the whole build once; every early exit sets Failure and leaves
        /// Ready false.
        /// </summary>
        public static IEnumerator BuildWhenReady()
        {
            // Wait up to 180 s for what the room, the body and the traps need, then give each
            // tile's own kind one extra round to turn up.
            float waited = 0f;
            while (true)
            {
                // Required names are checked before TrapTypes, and only the first one not yet
                // loaded is reported.
                string missing = Required.Concat(TrapTypes).FirstOrDefault(n => Util.Prefab(n) == null);
                if (missing == null) break;
                // The check runs before the counter is raised, so it gives up once waited reaches
                // 181, that is after 181 one-second waits.
                if (waited > 180f)
                {
                    Failure = "prefab " + missing + " never loaded";
                    Util.Warn("Asterion is disabled: " + Failure);
                    yield break;
                }
                // WaitForSeconds counts scaled game time, so the wait stretches if time is slowed.
                yield return new WaitForSeconds(1f);
                waited += 1f;
            }

            // Read the data before anything is built from it: a missing or unreadable
            // layout must take the arena and the boss with it, not leave them standing.
            List<GroupSpec> groups;
            // The layout is loaded again in BuildStations and BuildBoss; failing here stops
            // everything before Holder exists.
            try { groups = Maze.Load().Groups; }
            catch (Exception e)
            {
                Failure = "layout: " + e.Message;
                Plugin.Log.LogError("Asterion is disabled, the layout did not load: " + e);
                yield break;
            }

            // This extra wait never fails: after at most 10 s the build goes on, and groups whose
            // own kind is still absent fall back along their chains in BuildGroup.
            float extra = 0f;
            while (extra < ExtraKindWait && groups.Any(g => Util.Prefab(ChainFor(g)[0]) == null))
            {
                yield return new WaitForSeconds(1f);
                extra += 1f;
            }

            // An exception partway through Build leaves Holder and whatever was built so far in
            // place, with Ready false.
            try
            {
                Build();
                Ready = true;
                Util.Info("Asterion templates built (" + Clips.Count + " clips, " + Stations.Count + " station types)");
            }
            catch (Exception e)
            {
                Failure = e.Message;
                Plugin.Log.LogError("Asterion is disabled, template build failed: " + e);
            }
        }

        /// <summary>
        /// The order of the steps below matters: cues before clips and effects, clips before the
        /// body, the arena before the wall sheet, and the stations before the boss that uses them.
        /// </summary>
        private static void Build()
        {
            Holder = new GameObject("LabyrinthBoss_Templates");
            GameObject.DontDestroyOnLoad(Holder);
            // Deactivated before anything is parented to it, so no clone becomes active in the
            // hierarchy.
            Holder.SetActive(false);

            FindSounds();
            LoadOwnSounds();
            // Runs after LoadOwnSounds, because the sound events capture whichever cues are in the
            // fields at this point and the timings depend on OwnSounds.
            BuildAsterionClips();
            BuildEffects();
            BuildBody();
            BuildArena();
            BuildEnvSheet();
            BuildStations();
            BuildBoss();
        }

        // ------------------------------------------------------------------
        // cloning
        // ------------------------------------------------------------------

        private static GameObject Clone(string prefabName, string newName)
        {
            // Throwing rather than returning null aborts the build, or in BuildGroup moves on to
            // the next kind.
            GameObject src = Util.Prefab(prefabName);
            if (src == null) throw new InvalidOperationException("prefab " + prefabName + " is not loaded");
            return CloneObject(src, newName);
        }

        /// <summary>
        /// Copies a game object under Holder without letting the copy's components wake up.
        /// </summary>
        private static GameObject CloneObject(GameObject src, string newName)
        {
            // Instantiating an *active* object runs its Awake at once.
            bool wasActive = src.activeSelf;
            // With the source inactive the copy is made inactive, so Awake does not run on it; the
            // finally block puts the source's flag back even if Instantiate throws.
            src.SetActive(false);
            GameObject go;
            try { go = GameObject.Instantiate(src); }
            finally { src.SetActive(wasActive); }

            go.name = newName;
            // Passing false keeps the local transform as it was on the source.
            go.transform.SetParent(Holder.transform, false);
            // The clone gets the source's own flag back, but stays inactive in the hierarchy
            // because Holder is inactive.
            go.SetActive(wasActive);
            return go;
        }

        // ------------------------------------------------------------------
        // sounds
        // ------------------------------------------------------------------

        private static void FindSounds()
        {
            // The vanilla cues, kept where the boss's own sounds do not replace them.
            SndRoar = Util.Cue("SoundMinotaurRoar");
            SndChargeRoar = Util.Cue("SoundMinotaurChargeRoar");
            SndSwoosh = Util.Cue("SoundMinotaurChargeSwoosh");
            SndStep = Util.Cue("SoundMinotaurFootstep");
            SndSlide = Util.Cue("SoundMinotaurSlide");
            SndWallHit = Util.Cue("SoundTransitionHitWall");
            SndSlam = Util.Cue("SoundSlamdown");
            SndSlamWindup = Util.Cue("SoundTrollSlamWindup");
            SndRumble = Util.Cue("SoundBossHydraShakeEffectShort");
            SndGateClose = Util.Cue("SoundDoorCloseAnimated");
            SndGateOpen = Util.Cue("SoundDoorOpenAnimated");
            SndDeath = Util.Cue("SoundDeathCrumbleLoud");
            // SndHurt and SndDie have no vanilla cue here; they are only set when the boss's own
            // sounds load.
            SndGloat = Util.Cue("SoundWinRoar");
            SndGrowl = Util.Cue("SoundBossGrowl");
        }

        /// <summary>The boss's own voice.</summary>
        /// <remarks>
        /// Any failure falls back to the vanilla Minotaur cues, and OwnSounds records the
        /// fact so the clips can time their events accordingly.
        /// </remarks>
        private static void LoadOwnSounds()
        {
            try
            {
                // The boss's own cues are built under Holder, so they live as long as the
                // templates.
                Sounds.Build(Holder.transform);

                // Throws on the first missing cue, so one absent cue drops the whole set.
                AudioCue OwnCue(string n)
                {
                    AudioCue c = Sounds.Get(n);
                    if (c == null) throw new InvalidOperationException("no cue " + n);
                    return c;
                }
                AudioCue roar = OwnCue("AsterionRoar");
                AudioCue quake = OwnCue("AsterionQuake");
                AudioCue paw = OwnCue("AsterionPaw");
                AudioCue swing = OwnCue("AsterionSwing");
                AudioCue hoof = OwnCue("AsterionHoof");
                AudioCue crash = OwnCue("AsterionWallCrash");
                AudioCue rise = OwnCue("AsterionSlamWindup");
                AudioCue slam = OwnCue("AsterionSlam");
                AudioCue hurt = OwnCue("AsterionHurt");
                AudioCue die = OwnCue("AsterionDeath");
                AudioCue roarEnd = OwnCue("AsterionCollapse");
                AudioCue huff = OwnCue("AsterionHuff");

                // All twelve lookups have succeeded before any field is overwritten, so a failure
                // leaves every vanilla cue from FindSounds intact.
                SndRoar = roar;
                SndGrowl = quake;
                SndChargeRoar = paw;
                SndSwoosh = swing;
                SndStep = hoof;
                SndWallHit = crash;
                // With his own voice there is no rumble cue.
                SndRumble = null;
                SndSlamWindup = rise;
                SndSlam = slam;
                SndHurt = hurt;
                SndDie = die;
                SndDeath = roarEnd;
                SndGloat = huff;

                OwnSounds = true;
            }
            catch (Exception e)
            {
                // With this false, the clip timings and the cleave effect's sounds stay on their
                // vanilla settings.
                OwnSounds = false;
                Util.Warn("Asterion's own sounds did not load, so he uses the vanilla Minotaur's: " + e.Message);
            }
        }

        /// <summary>
        /// Read by BuildAsterionClips and BuildEffects, so LoadOwnSounds must run before both.
        /// </summary>
        public static bool OwnSounds { get; private set; }

        // ------------------------------------------------------------------
        // Asterion's own body
        // ------------------------------------------------------------------

        /// <summary>
        /// Builds the boss's own sheet, one strip per state, and every clip played from it.
        /// </summary>
        private static void BuildAsterionClips()
        {
            // A strip with no entry in clips.json makes meta[name] throw below, which aborts the
            // whole build.
            Dictionary<string, ClipMeta> meta = ParseClipMeta(Util.ResourceText("clips.json"));

            // The vanilla Minotaur's material.
            Material mat = Util.Prefab("EnemyMinotaur").GetComponent<exSprite>().atlas.material;
            Art.Sheet sheet = new Art.Sheet("AsterionSheet");
            // Each strip's frame count comes from clips.json; its file is "asterion.<strip>.png".
            foreach (string name in AsterionStrips) sheet.AddStrip(name, "asterion." + name + ".png", meta[name].Frames);
            sheet.Build(mat);

            Func<string, float> fps = n => meta[n].Fps;
            Clips["Idle"] = sheet.Clip("AsterionIdle", "Idle", fps("Idle"), WrapMode.Loop);
            // Two footsteps per loop, at 0 s and 0.30 s.
            Clips["Run"] = sheet.Clip("AsterionRun", "Run", fps("Run"), WrapMode.Loop,
                new[] { Art.Sound(0f, SndStep), Art.Sound(0.30f, SndStep) });
            // Input is cut at 0 s; the swoosh plays at 0 s with his own voice or at 0.12 s with
            // the vanilla one; the hit and a shake land together at 0.21 s, and control goes back
            // to running at 0.50 s.
            Clips["Cleave"] = sheet.Clip("AsterionCleave", "Cleave", fps("Cleave"), WrapMode.Once,
                new[]
                {
                    Art.Event(0f, "AnimInputOff"),
                    Art.Sound(OwnSounds ? 0f : 0.12f, SndSwoosh),
                    Art.Event(0.21f, "AnimAttack", Templates.AttackCleave),
                    Art.Event(0.21f, "AnimShake1", 1f),
                    Art.Event(0.50f, "AnimRun")
                });
            // Paw uses a fixed 7 fps instead of its clips.json speed.
            Clips["Paw"] = sheet.Clip("AsterionPaw", "Paw", 7f, WrapMode.Once,
                new[] { Art.Sound(0f, SndChargeRoar) });
            Clips["Charge"] = sheet.Clip("AsterionCharge", "Charge", fps("Charge"), WrapMode.Loop,
                new[] { Art.Sound(0f, SndStep), Art.Sound(0.16f, SndStep) });
            Clips["Impact"] = sheet.Clip("AsterionImpact", "Impact", fps("Impact"), WrapMode.Once);
            Clips["Stunned"] = sheet.Clip("AsterionStunned", "Stunned", fps("Stunned"), WrapMode.Loop);
            Clips["Recover"] = sheet.Clip("AsterionRecover", "Recover", fps("Recover"), WrapMode.Once);
            // The slam has a windup, so its hit comes 0.375 s into the clip.
            Clips["Slam"] = sheet.Clip("AsterionSlam", "Slam", fps("Slam"), WrapMode.Once,
                new[]
                {
                    Art.Event(0f, "AnimInputOff"),
                    Art.Sound(0f, SndSlamWindup),
                    Art.Event(0.375f, "AnimAttack", Templates.FxSlam),
                    Art.Sound(0.375f, SndSlam),
                    Art.Event(0.375f, "AnimShake2", 1f)
                });
            // The roar cue plays at 0.17 s and the screen shakes at 0.34 s.
            Clips["Roar"] = sheet.Clip("AsterionRoar", "Roar", fps("Roar"), WrapMode.Once,
                new[] { Art.Sound(0.17f, SndRoar), Art.Event(0.34f, "AnimShake2", 1f) });
            // With his own voice the collapse cue starts at 0.62 s instead of 0.50 s.
            Clips["Death"] = sheet.Clip("AsterionDeath", "Death", fps("Death"), WrapMode.Once,
                new[] { Art.Sound(OwnSounds ? 0.62f : 0.50f, SndDeath) });
            // Dead and Statue play at a fixed 6 fps, whatever clips.json gives.
            Clips["Dead"] = sheet.Clip("AsterionDead", "Dead", 6f, WrapMode.Once);
            Clips["Statue"] = sheet.Clip("AsterionStatue", "Statue", 6f, WrapMode.Once);

            AsterionSheet = sheet;
        }

        // A dozen numbers is not worth a JSON dependency.
        private static Dictionary<string, ClipMeta> ParseClipMeta(string json)
        {
            // Reads a flat object of named objects, for example {"Idle": {"frames": 8, "fps":
            // 10}}, into Idle = 8 frames at 10 fps.
            Dictionary<string, ClipMeta> all = new Dictionary<string, ClipMeta>();
            int at = 0;
            // Each quoted string found outside a body is taken as a name; the scan then jumps past
            // that name's closing brace, so the field names inside a body are never read as names.
            while ((at = json.IndexOf('"', at)) >= 0)
            {
                int close = json.IndexOf('"', at + 1);
                // A stray quote or missing brace makes IndexOf return -1 and Substring throw,
                // which aborts the build.
                string name = json.Substring(at + 1, close - at - 1);
                int open = json.IndexOf('{', close);
                int shut = json.IndexOf('}', open);
                // The body runs from the opening brace up to, not including, the closing one, so
                // bodies must not nest.
                string body = json.Substring(open, shut - open);
                // A repeated name overwrites the earlier entry; frames is truncated to an int.
                all[name] = new ClipMeta { Frames = (int)Number(body, "frames"), Fps = Number(body, "fps") };
                at = shut + 1;
            }

            return all;
        }

        /// <summary>
        /// Finds the quoted field, then reads the run of digits, dots, spaces and minus signs after
        /// its colon; for the body '"frames": 8, "fps": 12.5' and field fps that is " 12.5", parsed
        /// as 12.5, while frames stops at the comma and gives 8.
        /// </summary>
        private static float Number(string body, string field)
        {
            int key = body.IndexOf("\"" + field + "\"", StringComparison.Ordinal);
            if (key < 0) throw new FormatException("clips.json: missing " + field);
            int colon = body.IndexOf(':', key);
            int end = colon + 1;
            // Written with a dot whatever the host locale, so it is parsed with InvariantCulture.
            while (end < body.Length && Char.IsDigit(body[end]) || (end < body.Length && (body[end] == '.' || body[end] == ' ' || body[end] == '-'))) end++;
            return float.Parse(body.Substring(colon + 1, end - colon - 1).Trim(), System.Globalization.CultureInfo.InvariantCulture);
        }

        private static void BuildEffects()
        {
            // Cleave and slam get knockback 1.6 and no stun; the charge takes its knockback from
            // Tuning and stuns for 0.25 s, and every damage rate is 0.
            CleaveFx = TuneDamage(Clone("MinotaurSwipe", "AsterionCleaveFx"), Tuning.CleaveDamage, 0f, 1.6f, 0f);
            ChargeFx = TuneDamage(Clone("DamageMinotaurCharge", "AsterionChargeFx"), Tuning.ChargeDamage, 0f, Tuning.ChargeKnockback, 0.25f);
            Effect charge = ChargeFx.GetComponent<Effect>();
            // Only when the clone carries an Effect are its timed and end-of-animation destruction
            // fields cleared.
            if (charge != null)
            {
                Util.Set(charge, "m_destroyAfterTime", 0f);
                Util.Set(charge, "m_destroyOnAnimEnd", false);
            }
            SlamFx = TuneDamage(Clone("TrollRockShockwave", "AsterionSlamFx"), Tuning.SlamDamage, 0f, 1.6f, 0f);
            Util.Set(ChargeFx.GetComponent<DamageEffect>(), "m_nullifyable", false);

            // With his own voice, the cleave effect plays no sounds of its own.
            if (OwnSounds)
            {
                // Shared across the whole swap, so a clip used by several slots is copied only
                // once.
                Dictionary<exSpriteAnimClip, exSpriteAnimClip> copies = new Dictionary<exSpriteAnimClip, exSpriteAnimClip>();
                // The mapper returns the original clip whenever there is no sound event to strip.
                Art.SwapClips(CleaveFx, clip => WithoutSoundEvents(clip, copies));
            }

            // These are referenced as they are, not cloned.
            TelegraphFx = Util.Prefab("DottedLineDropper");
            BotAvoidFx = Util.Prefab("DFXBotAvoid-Minotaur");
            SmokeFx = Util.Prefab("SmokePuffMinotaurDashLow");
            DustFx = Util.Prefab("FX_SmashDust");
            DebrisFx = Util.Prefab("FX_StatueSmashedDebris_Medium");
            DespawnFx = Util.Prefab("DespawnSmokePuff");
        }

        /// <summary>
        /// Returns the clip itself if it is null or has no AnimSound event; otherwise a copy,
        /// cached per clip, with those events removed.
        /// </summary>
        private static exSpriteAnimClip WithoutSoundEvents(exSpriteAnimClip clip, Dictionary<exSpriteAnimClip, exSpriteAnimClip> copies)
        {
            if (clip == null || clip.eventInfos == null || !clip.eventInfos.Any(e => e != null && e.methodName == "AnimSound")) return clip;

            exSpriteAnimClip copy;
            if (!copies.TryGetValue(clip, out copy))
            {
                copy = UnityEngine.Object.Instantiate(clip);
                copy.name = "Asterion" + clip.name;
                // This flag keeps the copy from being unloaded as an unused asset, since only the
                // cloned effect refers to it.
                copy.hideFlags = HideFlags.DontUnloadUnusedAsset;
                copy.eventInfos.RemoveAll(e => e != null && e.methodName == "AnimSound");
                copies[clip] = copy;
            }
            return copy;
        }

        /// <summary>Re-reads SystemBalance into the boss's own effects.</summary>
        public static void ApplyBossDamage()
        {
            try
            {
                // Each effect is set from its Tuning base times the multiplier, so repeated calls
                // do not compound: a base of 20 with a multiplier of 1.5 gives 30 every time.
                float m = SystemBalance.BossDamageMultiplier;
                // Run before Build, the null effect fields throw here and end up in the catch,
                // which warns instead of throwing.
                Util.Set(CleaveFx.GetComponent<DamageEffect>(), "m_damage", Tuning.CleaveDamage * m);
                Util.Set(ChargeFx.GetComponent<DamageEffect>(), "m_damage", Tuning.ChargeDamage * m);
                Util.Set(SlamFx.GetComponent<DamageEffect>(), "m_damage", Tuning.SlamDamage * m);
            }
            catch (Exception e) { Util.WarnOnce("boss damage", e); }
        }

        /// <summary>
        /// Set damage, cooldown, knockback and stun on one of the game's own damage FX.
        /// </summary>
        private static GameObject TuneDamage(GameObject go, float damage, float rate, float knockback, float stun)
        {
            // A prefab without DamageEffect throws, which aborts the build.
            DamageEffect d = go.GetComponent<DamageEffect>();
            if (d == null) throw new InvalidOperationException(go.name + " has no DamageEffect");
            Util.Set(d, "m_damage", damage);
            Util.Set(d, "m_damageRate", rate);
            Util.Set(d, "m_knockbackMultiplier", knockback);
            Util.Set(d, "m_stunTime", stun);
            return go;
        }

        /// <summary>
        /// Builds one damage FX slot entry; attach also decides whether the spawned object is
        /// destroyed when the animation ends, and each offset is a single fixed value.
        /// </summary>
        private static DamageEffectData EffectData(GameObject obj, bool attach, float offsetX, float offsetY)
        {
            return new DamageEffectData
            {
                m_object = obj,
                m_attach = attach,
                m_detatchOnAnimEnd = false,
                m_destroyOnAnimEnd = attach,
                m_offsetX = new MinMaxRange(offsetX),
                m_offsetY = new MinMaxRange(offsetY),
                m_rotateOffsetX = true,
                m_spawnPoint = DamageEffectData.eSpawnPoint.Entity,
            };
        }

        /// <summary>
        /// Timing only: everything the bot reads (ranges and cooldown) is carried here.
        /// </summary>
        private static AttackData Attack(exSpriteAnimClip clip, float cooldown, AudioCue sound, float inner, float outer)
        {
            // The move ratios are zero and contact neither pushes nor stops; BuildBody passes a
            // null sound, so the attacks' sounds come from the clip events.
            return new AttackData
            {
                m_animationFront = clip,
                m_sound = sound,
                m_cooldown = cooldown,
                m_moveInputRatioMin = 0f,
                m_moveInputRatioMax = 0f,
                m_pushOnContact = 0f,
                m_stopOnContact = false,
                m_botData = new BotAttackData { m_rangeInner = inner, m_rangeOuter = outer },
            };
        }

        // ------------------------------------------------------------------
        // the body
        // ------------------------------------------------------------------

        /// <summary>
        /// The body, cloned from the vanilla Minotaur and given the boss's own clips and tuning.
        /// </summary>
        private static void BuildBody()
        {
            // Needs the clips and the damage FX already built.
            GameObject go = Clone("EnemyMinotaur", "LabyAsterionBody");

            Player p = go.GetComponent<Player>();
            Util.Set(p, "m_animationIdle", Clips["Idle"]);
            Util.Set(p, "m_animationRun", Clips["Run"]);
            Util.Set(p, "m_animationDead", Clips["Death"]);
            Util.Set(p, "m_animationStatue", Clips["Statue"]);
            // With no knockback or spawn clip set, those states have nothing of their own to play.
            Util.Set(p, "m_animationKnockback", null);
            Util.Set(p, "m_animationSpawn", null);
            Util.Set(p, "m_hasSpecialAttack", false);

            // An empty array, so nothing is spawned when he dies.
            Util.Set(p, "m_spawnOnDeath", new DamageEffectData[0]);
            Util.Set(p, "m_knockbackSpeed", Tuning.KnockbackSpeed);
            Util.Set(p, "m_knockbackCancelsAttack", false);
            Util.Set(p, "m_soundHit", null);

            // Null when his own sounds did not load.
            Util.Set(p, "m_soundDie", SndDie);

            // Attack effects spawn 20 units above the body.
            Util.Set(p, "m_attackSpawnNode", new Vector2(0f, 20f));

            // Cleave first, then the slam (AttackCleave, AttackSlam).
            Util.Set(p, "m_attacks", new List<AttackData>
            {
                Attack(Clips["Cleave"], Tuning.CleaveCooldown, null, 0f, Tuning.CleaveRange),
                Attack(Clips["Slam"], Tuning.SlamCooldown, null, 0f, Tuning.SlamRange),
            });

            // Damage FX slot order the attacks rely on (CleaveFx, ChargeFx, SlamFx, BotAvoidFx).
            Util.Set(p, "m_attackDamageEffects", new List<DamageEffectData>
            {
                EffectData(CleaveFx, true, 14f, -4f),
                EffectData(ChargeFx, true, 10f, -12f),
                EffectData(SlamFx, false, 26f, -18f),
                EffectData(BotAvoidFx, true, 0f, -16f),
            });

            Health h = go.GetComponent<Health>();
            Util.Set(h, "m_healthMax", Tuning.HealthMax);
            Util.Set(h, "m_damageResistance", Tuning.Resistance);
            // Damage taken while stunned is scaled by this multiplier.
            Util.Set(h, "m_vulnerableDamageMult", Tuning.StunnedMult);
            // The body has no stagger clip, so no vulnerable state is entered on hit.
            Util.Set(h, "m_vulnerableState", string.Empty);

            PlayerMovement pm = go.GetComponent<PlayerMovement>();
            Util.Set(pm, "m_speedMax", Tuning.WalkSpeed);

            Rigidbody rb = go.GetComponent<Rigidbody>();
            rb.mass = Tuning.Mass;

            CapsuleCollider coll = go.GetComponent<CapsuleCollider>();
            coll.direction = 0;  // along x
            // Because the capsule lies along x, its height spans his width; the centre is raised
            // by CapsuleCenterY.
            coll.radius = Tuning.CapsuleRadius;
            coll.height = Tuning.CapsuleHeight;
            coll.center = new Vector3(0f, Tuning.CapsuleCenterY, 0f);

            // The hit zone is resized only if the clone has one.
            Transform zone = go.transform.Find("HitZone");
            if (zone != null)
            {
                zone.localScale = Tuning.HitZoneScale;
                zone.localPosition = Tuning.HitZonePos;
            }

            exSprite sprite = go.GetComponent<exSprite>();
            // Anchored at bottom centre and shifted down one unit, showing the first Idle frame
            // until a clip plays.
            sprite.anchor = exPlane.Anchor.BotCenter;
            sprite.offset = new Vector2(0f, -1f);
            sprite.SetSprite(AsterionSheet.Atlas, AsterionSheet.Frames("Idle")[0], true);

            // Only the clips drawn from the boss's own sheet are kept.
            var anim = go.GetComponent<exSpriteAnimation>();
            // The vanilla Minotaur clips are dropped.
            anim.animations = new List<exSpriteAnimClip>();
            // At this point in Build only the thirteen Asterion clips are in Clips, since the gate
            // clips come later; the test also skips any clip with no frames.
            foreach (exSpriteAnimClip c in Clips.Values)
                if (c.frameInfos.Count > 0 && c.frameInfos[0].atlas == AsterionSheet.Atlas) anim.AddAnimation(c);
            anim.defaultAnimation = Clips["Idle"];
            // Nothing plays until the boss code starts a clip.
            anim.playAutomatically = false;

            BodyTemplate = go;
        }

        // ------------------------------------------------------------------
        // the room
        // ------------------------------------------------------------------

        /// <summary>
        /// The vanilla colosseum with its prop groups switched off, and what the boss borrows
        /// from the Hydra.
        /// </summary>
        private static void BuildArena()
        {
            // The four prop groups are switched off only where the clone has them.
            GameObject arena = Clone("RoomBossHydra_Colosseum", "LabyrinthArena");
            foreach (string child in new[] { "PropsF", "PropsL", "PropsR", "PropsB" })
            {
                Transform t = arena.transform.Find(child);
                if (t != null) t.gameObject.SetActive(false);
            }

            ArenaTemplate = arena.GetComponent<Room>();

            // The Hydra prefab itself is not cloned; its win effects, entry room and seal are
            // borrowed by reference.
            Boss donor = Util.Prefab("BossHydra").GetComponent<Boss>();
            HeroWinEffect = donor.GetHeroWinEffect();
            HeroWinEffectDelay = donor.GetHeroWinEffectDelay();
            BossWinEffect = donor.GetBossWinEffect();
            BossWinEffectDelay = donor.GetBossWinEffectDelay();
            HeroWinPause = 4.3f;
            HeroWinRunAround = 6.25f;
            EntryRoomProps = donor.GetEntryRoomProps();
            BossRoomProps = null;
            EntryRoom = donor.GetEntryRoomPrefab();
            PlayerEntryRoomOffset = donor.GetPlayerEntryRoomOffset();
            // Read through Util.Get by field name.
            DoorSeal = Util.Get<GameObject>(donor, "m_roomDoorSealPrefab");
            // A bar failure is only a warning; the build goes on.
            BuildBossBar(donor.gameObject);

            // Checked after the fields are copied, but a null entry room still aborts the build.
            if (EntryRoom == null) throw new InvalidOperationException("BossHydra has no entry room");
        }

        /// <summary>
        /// The Hydra's own boss bar, cloned and detached from any health.
        /// </summary>
        /// <remarks>
        /// A failure leaves <see cref="BossBarTemplate"/> null and the boss with the bar over his head.
        /// </remarks>
        private static void BuildBossBar(GameObject hydra)
        {
            try
            {
                // The bar must be a child named GUIHealthBar carrying that component, or the catch
                // clears the template.
                Transform barTransform = hydra.transform.Find("GUIHealthBar");
                if (barTransform == null || barTransform.GetComponent<GUIHealthBar>() == null)
                    throw new InvalidOperationException("BossHydra has no GUIHealthBar child");

                // Cloned under Holder, so it stays inactive until an instance is made.
                GameObject container = CloneObject(barTransform.gameObject, "AsterionBossBar");
                GUIHealthBar bar = container.GetComponent<GUIHealthBar>();
                // Cleared so the template tracks no health until an instance is given one.
                bar.m_health = null;
                if (bar.m_container != null) bar.m_container.SetActive(false);
                BossBarTemplate = container;
            }
            catch (Exception e)
            {
                BossBarTemplate = null;
                Util.Warn("No boss health bar for Asterion, he keeps the bar over his head: " + e.Message);
            }
        }

        // ------------------------------------------------------------------
        // the gates
        // ------------------------------------------------------------------

        /// <summary>
        /// Wall and gate art, built into one labeled sheet shared by every wall group instance.
        /// </summary>
        private static void BuildEnvSheet()
        {
            // Uses the arena's atlas material, so BuildArena must have set ArenaTemplate first.
            Material mat = ArenaTemplate.GetComponent<exSprite>().atlas.material;

            Art.Sheet env = new Art.Sheet("LabyrinthEnvSheet");
            env.AddGrid("top", "env.walls_top.png", 16, 2);
            env.AddGrid("face", "env.walls_face.png", 4, 2);
            env.AddStrip("gate_h", "env.gate_h.png", 6);
            env.AddStrip("gate_v", "env.gate_v.png", 6);
            env.Build(mat);
            EnvSheet = env;

            // Open plays the close in reverse.
            Clips["GateHClose"] = env.Clip("LabyGateHClose", "gate_h", 14f, WrapMode.Once);
            // Open and close share frames 0 to 5 of the same strip; open lists them as 5 to 0.
            Clips["GateHOpen"] = env.Clip("LabyGateHOpen", "gate_h", 14f, WrapMode.Once, null, new[] { 5, 4, 3, 2, 1, 0 });
            Clips["GateVClose"] = env.Clip("LabyGateVClose", "gate_v", 14f, WrapMode.Once);
            Clips["GateVOpen"] = env.Clip("LabyGateVOpen", "gate_v", 14f, WrapMode.Once, null, new[] { 5, 4, 3, 2, 1, 0 });
        }

        // ------------------------------------------------------------------
        // stations
        // ------------------------------------------------------------------

        private static void BuildStations()
        {
            // One template per group, so two groups of the same kind get independent clones.
            foreach (GroupSpec g in Maze.Load().Groups) BuildGroup(g);

            // The lever and horn are built on the plunger's atlas material; a reskin failure here
            // is not caught and aborts the whole build.
            Material mat = Util.Prefab("TrapPlunger").GetComponent<exSprite>().atlas.material;
            Stations["Lever"] = ReskinPlunger("Lever", "lever", mat, Tuning.LeverCooldown);
            Stations["Horn"] = ReskinPlunger("Horn", "horn", mat, Tuning.HornChargeCooldown);
        }

        /// <summary>
        /// Builds one group's template from the first kind in its chain that is loaded and builds.
        /// </summary>
        private static void BuildGroup(GroupSpec g)
        {
            // Kinds that are not loaded are skipped; one that throws while cloning or tuning has
            // its partial clone destroyed and the next kind is tried.
            foreach (string kind in ChainFor(g))
            {
                if (Util.Prefab(kind) == null) continue;
                GameObject go = null;
                try
                {
                    go = Clone(kind, "Laby" + g.Id);
                    TuneGroupKind(go, kind);
                    // The first kind that builds wins, and the group's template and the kind it
                    // used are recorded together.
                    Stations[GroupTemplateKey(g.Id)] = go;
                    GroupKinds[g.Id] = kind;
                    if (kind != g.Type)
                        Util.Warn("Asterion: " + g.Name + " (" + g.Id + ") use " + kind + " (" + g.Type + " never loaded or could not be built)");
                    return;
                }
                catch (Exception e)
                {
                    Util.Warn("Asterion: " + g.Name + " (" + g.Id + ") could not be built from " + kind + ": " + e.Message);
                    if (go != null) GameObject.Destroy(go);
                }
            }
            // Reached when no kind in the chain built; the group then has no entry in Stations or
            // GroupKinds.
            Util.Warn("Asterion: " + g.Name + " (" + g.Id + ") has no loaded kind and is left out");
        }

        /// <summary>Per-kind tweaks to a group's template.</summary>
        private static void TuneGroupKind(GameObject go, string kind)
        {
            // Every group kind must carry PropTrap, or it is treated as a failed build and the
            // next kind is tried.
            PropTrap p = go.GetComponent<PropTrap>();
            if (p == null) throw new InvalidOperationException(kind + " has no PropTrap");

            switch (kind)
            {
                // The bouncer's projectiles start higher up.
                case "TrapProjectileBouncer":
                    // The spawn point is moved 3 units higher than the vanilla one.
                    Util.Set(p, "m_attackSpawnNode", Util.Get<Vector2>(p, "m_attackSpawnNode") + new Vector2(0f, 3f));
                    break;

                case "TrapProjectileSingle":
                    // Every attack of the single projectile trap gets a 1.5 s cooldown.
                    foreach (AttackData a in Util.Get<List<AttackData>>(p, "m_attacks")) a.m_cooldown = 1.5f;
                    break;

                case "TrapSpearLarge":
                    CapSpearWaves(p);
                    break;
            }
        }

        /// <summary>
        /// Gives the spear trap's wave effect a short life, so its waves cannot stack hits.
        /// </summary>
        private static void CapSpearWaves(PropTrap trap)
        {
            // Effects whose object is named FXSpearLargeDropper are tried first, then the other
            // named ones; the first with an Effect component is capped and the method returns.
            List<DamageEffectData> effects = Util.Get<List<DamageEffectData>>(trap, "m_attackDamageEffects");
            foreach (DamageEffectData d in effects.Where(x => x != null && x.m_object != null && x.m_object.name == "FXSpearLargeDropper")
                                      .Concat(effects.Where(x => x != null && x.m_object != null && x.m_object.name != "FXSpearLargeDropper")))
            {
                if (d.m_object.GetComponent<Effect>() == null) continue;
                // The flag is static, so the clone is made at most once; if that clone fails,
                // later spear tiles keep the vanilla effect without trying again.
                if (!s_spearDropperTried)
                {
                    // Cloned once and shared by every spear tile.
                    s_spearDropperTried = true;
                    try
                    {
                        GameObject capped = CloneObject(d.m_object, "Asterion" + d.m_object.name);
                        // Its life is set to Tuning.SpearWaveLife.
                        Util.Set(capped.GetComponent<Effect>(), "m_destroyAfterTime", Tuning.SpearWaveLife);
                        SpearDropperFx = capped;
                    }
                    catch (Exception e)
                    {
                        Util.Warn("Asterion: the spear waves keep their vanilla life and can stack hits (" + e.Message + ")");
                    }
                }
                if (SpearDropperFx != null) d.m_object = SpearDropperFx;
                return;
            }
            // Reached when no damage effect on the trap has an Effect component.
            Util.Warn("Asterion: the spear totem has no wave effect to shorten; vanilla kept");
        }

        private static bool s_spearDropperTried;

        /// <summary>
        /// Re-skins TrapPlunger with the given art, one strip per trap state.
        /// </summary>
        private static GameObject ReskinPlunger(string name, string art, Material mat, float cooldown)
        {
            // Builds one sheet per reskin, with files named "env.<art>_<state>.png", for example
            // "env.lever_action.png".
            Art.Sheet states = new Art.Sheet("Laby" + name + "Sheet");
            for (int i = 0; i < TrapStates.Length; i++)
                states.AddStrip(TrapStates[i], "env." + art + "_" + TrapStates[i] + ".png", TrapStateFrames[i]);
            states.Build(mat);

            Dictionary<string, exSpriteAnimClip> byState = new Dictionary<string, exSpriteAnimClip>();
            // The "inactive" and "active" states loop, the rest play once.
            for (int i = 0; i < TrapStates.Length; i++)
            {
                // Only inactive and active loop; activate, action, deactivate and greyedOut play
                // once.
                bool loops = TrapStates[i] == "inactive" || TrapStates[i] == "active";
                byState[TrapStates[i]] = states.Clip("Laby" + name + "_" + TrapStates[i], TrapStates[i], TrapStateFps[i],
                    loops ? WrapMode.Loop : WrapMode.Once);
            }

            GameObject go = Clone("TrapPlunger", "Laby" + name);

            // A clip is matched by its name ending in "_" plus a state, or equal to the state,
            // ignoring case; the underscore keeps a name ending "_inactive" from matching
            // "_active".
            int swapped = Art.SwapClips(go, clip =>
            {
                foreach (var kv in byState)
                    if (clip.name.EndsWith("_" + kv.Key, StringComparison.OrdinalIgnoreCase) || clip.name.Equals(kv.Key, StringComparison.OrdinalIgnoreCase))
                        return kv.Value;
                return clip;
            });
            // Every one of the six states must find at least one plunger clip to replace,
            // otherwise the reskin throws.
            if (swapped < 6) throw new InvalidOperationException(name + ": only " + swapped + " plunger clips were reskinned");

            PropTrap trap = go.GetComponent<PropTrap>();

            foreach (AttackData a in Util.Get<List<AttackData>>(trap, "m_attacks"))
            {
                // Every attack gets the given cooldown and loses its sound.
                a.m_cooldown = cooldown;
                a.m_sound = null;
            }

            // With an empty list, his actions spawn no damage effect.
            Util.Set(trap, "m_attackDamageEffects", new List<DamageEffectData>());

            exSprite s = go.GetComponent<exSprite>();
            s.anchor = exPlane.Anchor.BotCenter;
            s.offset = Vector2.zero;
            // Starts on the first inactive frame, anchored at bottom centre.
            s.SetSprite(states.Atlas, states.Frames("inactive")[0], true);

            if (name == "Horn")
            {
                // The horn is taller than the plunger, so its collider, indicator, attack
                // spawn point and exit move up with it.
                CapsuleCollider c = go.GetComponent<CapsuleCollider>();
                if (c != null)
                {
                    // The collider moves to 34 units up with radius 39, the indicator to 60, the
                    // attack spawn point to 56 and the exit to 48.
                    c.center = new Vector3(0f, 34f, 0f);
                    c.radius = 39f;
                }
                Util.Set(trap, "m_actionableIndicatorOffset", 60f);
                Util.Set(trap, "m_attackSpawnNode", new Vector2(0f, 56f));
                Util.Set(trap, "m_exitOffset", new Vector2(0f, 48f));
            }

            return go;
        }

        // ------------------------------------------------------------------
        // the boss
        // ------------------------------------------------------------------

        private static void BuildBoss()
        {
            // Runs last, after the body, arena and stations exist.
            BossPositionLocal = Maze.Load().AsterionStart;
            GameObject go = new GameObject("LabyrinthAsterion");
            go.transform.SetParent(Holder.transform, false);

            // The component is configured on the template, so every instance cloned from it starts
            // from this setup.
            LabyrinthBoss.Configure(go.AddComponent<LabyrinthBoss>());

            BossTemplate = go;
        }
    }
}
