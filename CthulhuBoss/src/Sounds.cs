/*
 * Defines the boss's sound cues and turns them into static AudioCue fields that the rest of the
 * boss plays through. Sounds holds one spec per cue, built on the kit's CueSpec, and exposes them
 * through Cues. DrownedCues.Map then fills every field from the kit's loaded cue set. If that set
 * is absent or unloaded, or fetching a cue throws, it fills them instead from the vanilla cue that
 * Names.CueFallbacks pairs with each name. Own records which source won. The fields stay null
 * until Map has run, because Map is the only caller of Assign.
 */
using System;
using UnityEngine;

namespace CthulhuBoss
{
    // The boss's own cue spec for the kit's cue sheet.
    internal sealed class CueSpec : BossKit.CueSpec
    {
        /// <summary>
        /// Passes every argument unchanged to the kit's CueSpec constructor, in the same order, so
        /// each row in Table reads in that parameter order.
        /// </summary>
        public CueSpec(string name, float volume, float pitchMin, float pitchMax, float clipVolumeMin, float clipVolumeMax,
                       float startDelay, float shakeTime, CameraMain.eShake shakeType, int priority, float noDuplicateTime,
                       params string[] files)
            : base(name, volume, pitchMin, pitchMax, clipVolumeMin, clipVolumeMax, startDelay, shakeTime, shakeType,
                   priority, noDuplicateTime, files)
        {
        }
    }

    // The Drowned God's cues, one spec per cue, each bound to its own bundle clips.
    internal static class Sounds
    {
        /// <summary>
        /// Returns the same array instance on every call, not a copy.
        /// </summary>
        internal static BossKit.CueSpec[] Cues { get { return Table; } }

        /// <summary>
        /// Each row gives, in order: the cue name, the volume, the pitch min and max, the clip
        /// volume min and max, the start delay, the shake time and type, the priority, the
        /// no-duplicate time and then the clip files. Rows with a cooldown set the no-duplicate
        /// time, for example 0.25 for the hurt cue, while the others pass -1. The cue names here
        /// are the same strings that Assign requests.
        /// </summary>
        static readonly CueSpec[] Table = new CueSpec[]
        {
            // the awakening roar that opens the encounter
            new CueSpec("DrownedAwaken",   0.775f, 1f, 1f, 1f, 1f, 0f, 0f, CameraMain.eShake.None, 64, -1f,
                        "DrownedAwaken"),
            new CueSpec("DrownedRoar",     0.871f, 0.98f, 1.02f, 1f, 1f, 0f, 0f, CameraMain.eShake.None, 64, -1f,
                        "DrownedRoar"),
            // the death roar that closes the encounter
            new CueSpec("DrownedDeath",    0.79f, 1f, 1f, 1f, 1f, 0f, 0f, CameraMain.eShake.None, 32, -1f,
                        "DrownedDeath"),
            new CueSpec("DrownedRear",     0.684f, 1f, 1f, 1f, 1f, 0f, 0f, CameraMain.eShake.None, 64, -1f,
                        "DrownedRear"),
            new CueSpec("DrownedSluice",   0.505f, 0.96f, 1.04f, 0.9f, 1f, 0f, 0f, CameraMain.eShake.None, 110, -1f,
                        "DrownedSluice"),
            new CueSpec("DrownedFlood",    0.639f, 0.95f, 1.05f, 0.9f, 1f, 0f, 0f, CameraMain.eShake.None, 120, -1f,
                        "DrownedFlood"),
            // the rake's telegraph
            new CueSpec("DrownedRakeRaise", 0.396f, 0.97f, 1.03f, 1f, 1f, 0f, 0f, CameraMain.eShake.None, 90, -1f,
                        "DrownedRakeRaise"),
            // the rake's strike
            new CueSpec("DrownedRake",     0.568f, 0.96f, 1.04f, 0.9f, 1f, 0f, 0f, CameraMain.eShake.None, 90, -1f,
                        "DrownedRake"),
            // a ripple's warning
            new CueSpec("DrownedRipple",   0.566f, 0.95f, 1.05f, 0.9f, 1f, 0f, 0f, CameraMain.eShake.None, 100, -1f,
                        "DrownedRipple"),
            // the hand bursting up out of a ripple
            new CueSpec("DrownedHand",     0.694f, 0.95f, 1.05f, 0.9f, 1f, 0f, 0f, CameraMain.eShake.None, 100, -1f,
                        "DrownedHand"),
            new CueSpec("DrownedGaze",     0.795f, 1f, 1f, 1f, 1f, 0f, 0f, CameraMain.eShake.None, 90, -1f,
                        "DrownedGaze"),
            new CueSpec("DrownedSeeing",   0.773f, 1f, 1f, 1f, 1f, 0f, 0f, CameraMain.eShake.None, 48, -1f,
                        "DrownedSeeing"),
            new CueSpec("DrownedStare",    0.468f, 0.98f, 1.02f, 1f, 1f, 0f, 0f, CameraMain.eShake.None, 64, -1f,
                        "DrownedStare"),
            // the hero hurt: three clips rotated at random, cooldown 0.25
            new CueSpec("DrownedHurt",     0.318f, 0.95f, 1.05f, 0.9f, 1f, 0f, 0f, CameraMain.eShake.None, 128, 0.25f,
                        "DrownedHurt1", "DrownedHurt2", "DrownedHurt3"),
            // a veil taking a hit, cooldown 0.15
            new CueSpec("DrownedVeilHit",  0.333f, 0.94f, 1.06f, 0.9f, 1f, 0f, 0f, CameraMain.eShake.None, 140, 0.15f,
                        "DrownedVeilHit"),
            new CueSpec("DrownedLie",      0.13f, 0.95f, 1.05f, 1f, 1f, 0f, 0f, CameraMain.eShake.None, 150, -1f,
                        "DrownedLie"),
            new CueSpec("DrownedLieBurst", 0.435f, 0.95f, 1.05f, 0.9f, 1f, 0f, 0f, CameraMain.eShake.None, 120, -1f,
                        "DrownedLieBurst"),
            // the first lie's burst: the same clip at a louder level
            new CueSpec("DrownedLieBurstFirst", 0.762f, 1f, 1f, 1f, 1f, 0f, 0f, CameraMain.eShake.None, 64,
                        -1f, "DrownedLieBurst"),
            new CueSpec("DrownedWhisper",  0.514f, 0.94f, 1.06f, 0.85f, 1f, 0f, 0f, CameraMain.eShake.None, 120, 0.1f,
                        "DrownedWhisper"),
            // an elder sign being fouled
            new CueSpec("DrownedFoul",     0.545f, 0.97f, 1.03f, 1f, 1f, 0f, 0f, CameraMain.eShake.None, 110, -1f,
                        "DrownedFoul"),
            new CueSpec("DrownedDream",    0.562f, 1f, 1f, 1f, 1f, 0f, 0f, CameraMain.eShake.None, 48, -1f,
                        "DrownedDream"),
            new CueSpec("DrownedWake",     0.878f, 1f, 1f, 1f, 1f, 0f, 0f, CameraMain.eShake.None, 64, -1f,
                        "DrownedWake"),
            new CueSpec("DrownedFacesAppear", 0.512f, 1f, 1f, 1f, 1f, 0f, 0f, CameraMain.eShake.None, 64,
                        -1f, "DrownedFacesAppear"),
            new CueSpec("DrownedFalseBurst", 0.585f, 0.96f, 1.04f, 1f, 1f, 0f, 0f, CameraMain.eShake.None, 90,
                        -1f, "DrownedFalseBurst"),
        };
    }

    // How the boss's cues map onto the cue sheets, on the kit's Own and Fallback maps.
    internal static class DrownedCues
    {
        /// <summary>
        /// Assign sets these fields in declaration order. A throw partway through leaves the later
        /// fields holding whatever they had before.
        /// </summary>
        public static AudioCue Awaken;
        public static AudioCue Roar;
        public static AudioCue Death;
        public static AudioCue Rear;
        public static AudioCue Sluice;
        public static AudioCue Flood;
        public static AudioCue RakeRaise;
        public static AudioCue Rake;
        public static AudioCue Ripple;
        public static AudioCue Hand;
        public static AudioCue Gaze;
        public static AudioCue Seeing;
        public static AudioCue Stare;
        public static AudioCue Hurt;
        public static AudioCue VeilHit;
        public static AudioCue Lie;
        public static AudioCue LieBurst;
        public static AudioCue LieBurstFirst;
        public static AudioCue Whisper;
        public static AudioCue Foul;
        public static AudioCue Dream;
        public static AudioCue Wake;
        public static AudioCue FacesAppear;
        public static AudioCue FalseBurst;

        /// <summary>
        /// True only after every field has been assigned from the kit's own cue set without an
        /// exception.
        /// </summary>
        public static bool Own { get; private set; }

        // Builds the cue map, Own cues first. When the bundle is missing or broken,
        // the boss still sounds: each cue falls back to its vanilla clip.
        public static void Map(BossKit.CueSet set, BossKit.KitLog log)
        {
            // Both the missing-set check and any failure inside Assign fall into the same catch,
            // so there is a single fallback path.
            try
            {
                // A null set reports "no cue set" as the reason. A set that is present but not
                // loaded reports its own Failure text.
                if (set == null || !set.Loaded)
                    throw new InvalidOperationException(set != null ? set.Failure : "no cue set");
                // Any exception from Need, on any of the cue names, aborts the own pass and moves
                // on to the vanilla mapping.
                Assign(name => set.Need(name));
                Own = true;
                log.Info("Own sounds loaded (" + set.Count + " cues)");
            }
            catch (Exception e)
            {
                // Own is cleared before the fallback runs, so it stays false even if the fallback
                // also fails.
                Own = false;
                log.Warn("Own sounds not used, the vanilla fallbacks play instead: " + e.Message);
                // Each name is first translated through Fallback. A name with no row in the table
                // is passed on to Util.Cue as null.
                try { Assign(name => BossKit.Util.Cue(Fallback(name))); }
                catch (Exception e2)
                { log.Warn("Vanilla fallback sounds failed too, the boss is silent: " + e2.Message); }
            }
        }

        /// <summary>
        /// Scans the two-column table linearly, with the cue name in column 0 and the vanilla name
        /// in column 1. The first matching row wins, so any later duplicate row is ignored.
        /// </summary>
        static string Fallback(string cue)
        {
            for (int i = 0; i < Names.CueFallbacks.GetLength(0); i++)
            {
                if (Names.CueFallbacks[i, 0] == cue) return Names.CueFallbacks[i, 1];
            }
            return null;
        }

        /// <summary>
        /// The lookup is passed in, so the same field list serves both the own cue set and the
        /// vanilla fallback. DrownedLieBurstFirst is a separate cue name even though it shares the
        /// LieBurst clip file.
        /// </summary>
        static void Assign(Func<string, AudioCue> get)
        {
            Awaken = get("DrownedAwaken");
            Roar = get("DrownedRoar");
            Death = get("DrownedDeath");
            Rear = get("DrownedRear");
            Sluice = get("DrownedSluice");
            Flood = get("DrownedFlood");
            RakeRaise = get("DrownedRakeRaise");
            Rake = get("DrownedRake");
            Ripple = get("DrownedRipple");
            Hand = get("DrownedHand");
            Gaze = get("DrownedGaze");
            Seeing = get("DrownedSeeing");
            Stare = get("DrownedStare");
            Hurt = get("DrownedHurt");
            VeilHit = get("DrownedVeilHit");
            Lie = get("DrownedLie");
            LieBurst = get("DrownedLieBurst");
            LieBurstFirst = get("DrownedLieBurstFirst");
            Whisper = get("DrownedWhisper");
            Foul = get("DrownedFoul");
            Dream = get("DrownedDream");
            Wake = get("DrownedWake");
            FacesAppear = get("DrownedFacesAppear");
            FalseBurst = get("DrownedFalseBurst");
        }

        // Plays a cue at the given transform.
        public static void Play(AudioCue cue, Transform at) => BossKit.Util.PlaySound(cue, at);
    }
}
