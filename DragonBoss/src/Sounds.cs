/*
 * Defines Ignis's own cue pool as a table of CueSpec rows and maps each named job to a playable
 * AudioCue. Build must run before Get or Play. It asks KitSounds.Build for the pool and looks up
 * every job with built.Need. If the pool loaded and no lookup throws, s_map takes those cues;
 * otherwise every job is filled from a borrowed Crawl clip through Util.Cue. Get, ForEvent, Inhale
 * and Play only read s_map, so before Build they return null or play nothing.
 */
using System;
using System.Collections.Generic;
using BossKit;
using UnityEngine;

namespace DragonBoss
{
    /// <summary>Ignis's own cue pool, handed to the kit when the sounds are built.</summary>
    internal static class Sounds
    {
        /// <summary>The whole pool, in table order.</summary>
        internal static CueSpec[] Cues { get { return Table; } }

        /// <summary>
        /// Each row starts with a cue name, followed by numeric settings, a camera shake level and
        /// the clip names it may draw from; Step, FlameOnGold, Bite, Hurt, Clink and MimicShuffle
        /// list more than one clip. The first-column names must equal the job constants in
        /// IgnisCues, because Build asks the built set for each job by that exact name.
        /// </summary>
        private static readonly CueSpec[] Table = new CueSpec[]
        {
            new CueSpec("IgnisSnore",0.36f,0.97f,1.03f,1f,1f,0f,0f,CameraMain.eShake.None,120,-1f,new string[]{"IgnisSnore"}),
            new CueSpec("IgnisRoar",0.808f,0.98f,1.02f,1f,1f,0f,0f,CameraMain.eShake.Small,64,-1f,new string[]{"IgnisRoar"}),
            new CueSpec("IgnisQuake",0.764f,1f,1f,1f,1f,0f,0.4f,CameraMain.eShake.Small,90,-1f,new string[]{"IgnisQuake"}),
            new CueSpec("IgnisStep",0.341f,0.94f,1.06f,0.85f,1f,0f,0.05f,CameraMain.eShake.None,160,-1f,new string[]{"IgnisStep1","IgnisStep2"}),
            new CueSpec("IgnisReady",0.29f,0.95f,1.05f,1f,1f,0f,0f,CameraMain.eShake.None,110,-1f,new string[]{"IgnisReady"}),
            new CueSpec("IgnisInhale1",0.729f,1f,1f,1f,1f,0f,0f,CameraMain.eShake.None,64,-1f,new string[]{"IgnisInhale1"}),
            new CueSpec("IgnisInhale2",0.763f,1f,1f,1f,1f,0f,0f,CameraMain.eShake.None,64,-1f,new string[]{"IgnisInhale2"}),
            new CueSpec("IgnisInhale3",0.808f,1f,1f,1f,1f,0f,0f,CameraMain.eShake.None,64,-1f,new string[]{"IgnisInhale3"}),
            new CueSpec("IgnisWash",0.64f,0.97f,1.03f,1f,1f,0f,0.3f,CameraMain.eShake.None,60,-1f,new string[]{"IgnisWash"}),
            new CueSpec("IgnisFlameOnGold",0.262f,0.92f,1.08f,0.8f,1f,0f,0f,CameraMain.eShake.None,180,0.33f,new string[]{"IgnisFlameOnGold1","IgnisFlameOnGold2"}),
            new CueSpec("IgnisMoundHeat1",0.498f,1f,1f,1f,1f,0f,0f,CameraMain.eShake.None,110,-1f,new string[]{"IgnisMoundHeat1"}),
            new CueSpec("IgnisMoundHeat2",0.506f,1f,1f,1f,1f,0f,0f,CameraMain.eShake.None,110,-1f,new string[]{"IgnisMoundHeat2"}),
            new CueSpec("IgnisMoundHeat3",0.522f,1f,1f,1f,1f,0f,0f,CameraMain.eShake.None,110,-1f,new string[]{"IgnisMoundHeat3"}),
            new CueSpec("IgnisMoundMelt",0.684f,1f,1f,1f,1f,0f,0f,CameraMain.eShake.None,70,-1f,new string[]{"IgnisMoundMelt"}),
            new CueSpec("IgnisGreed",0.339f,0.97f,1.03f,1f,1f,0f,0f,CameraMain.eShake.None,64,-1f,new string[]{"IgnisGreed"}),
            new CueSpec("IgnisWallow",0.679f,0.95f,1.05f,0.85f,1f,0f,0f,CameraMain.eShake.None,120,-1f,new string[]{"IgnisWallow"}),
            new CueSpec("IgnisRegild",0.885f,1f,1f,1f,1f,0f,0f,CameraMain.eShake.None,90,-1f,new string[]{"IgnisRegild"}),
            new CueSpec("IgnisRobbed",0.366f,1f,1f,1f,1f,0f,0f,CameraMain.eShake.None,64,-1f,new string[]{"IgnisRobbed"}),
            new CueSpec("IgnisBite",0.806f,0.96f,1.04f,1f,1f,0f,0f,CameraMain.eShake.None,90,-1f,new string[]{"IgnisBite1","IgnisBite2"}),
            new CueSpec("IgnisTail",0.624f,0.97f,1.03f,1f,1f,0f,0f,CameraMain.eShake.None,90,-1f,new string[]{"IgnisTail"}),
            new CueSpec("IgnisHurt",0.296f,0.95f,1.05f,0.9f,1f,0f,0f,CameraMain.eShake.None,128,0.25f,new string[]{"IgnisHurt1","IgnisHurt2","IgnisHurt3"}),
            new CueSpec("IgnisClink",0.444f,0.94f,1.06f,0.9f,1f,0f,0f,CameraMain.eShake.None,128,0.1f,new string[]{"IgnisClink1","IgnisClink2"}),
            new CueSpec("IgnisSpill",0.732f,0.96f,1.04f,1f,1f,0f,0f,CameraMain.eShake.None,100,-1f,new string[]{"IgnisSpill"}),
            new CueSpec("IgnisMoundSmash",0.753f,0.96f,1.04f,1f,1f,0f,0.1f,CameraMain.eShake.Small,80,-1f,new string[]{"IgnisMoundSmash"}),
            new CueSpec("IgnisBoulderLaunch",0.653f,0.95f,1.05f,1f,1f,0f,0f,CameraMain.eShake.None,100,-1f,new string[]{"IgnisBoulderLaunch"}),
            new CueSpec("IgnisBoulderRoll",0.337f,0.95f,1.05f,1f,1f,0f,0f,CameraMain.eShake.None,140,-1f,new string[]{"IgnisBoulderRoll"}),
            new CueSpec("IgnisBoulderStop",0.833f,0.95f,1.05f,1f,1f,0f,0.05f,CameraMain.eShake.None,100,-1f,new string[]{"IgnisBoulderStop"}),
            new CueSpec("IgnisMimicWake",0.777f,1f,1f,1f,1f,0f,0f,CameraMain.eShake.None,110,-1f,new string[]{"IgnisMimicWake"}),
            new CueSpec("IgnisMimicShuffle",0.276f,0.92f,1.08f,0.8f,1f,0f,0f,CameraMain.eShake.None,170,-1f,new string[]{"IgnisMimicShuffle1","IgnisMimicShuffle2"}),
            new CueSpec("IgnisMimicSnap",0.544f,0.96f,1.04f,1f,1f,0f,0f,CameraMain.eShake.None,100,-1f,new string[]{"IgnisMimicSnap"}),
            new CueSpec("IgnisMimicGulp",0.569f,1f,1f,1f,1f,0f,0f,CameraMain.eShake.None,90,-1f,new string[]{"IgnisMimicGulp"}),
            new CueSpec("IgnisMimicEject",0.647f,0.95f,1.05f,1f,1f,0f,0f,CameraMain.eShake.None,100,-1f,new string[]{"IgnisMimicEject"}),
            new CueSpec("IgnisDeath",0.512f,1f,1f,1f,1f,0f,0f,CameraMain.eShake.None,32,-1f,new string[]{"IgnisDeath"}),
            new CueSpec("IgnisCollapse",0.943f,1f,1f,1f,1f,0f,0.4f,CameraMain.eShake.Large,32,-1f,new string[]{"IgnisCollapse"}),
        };
    }

    /// <summary>Ignis's named cues over CrawlBossKit's sound API. Own audio by default, borrowed Crawl
    /// audio only if Ignis's own cannot be built.</summary>
    internal static class IgnisCues
    {
        // The cue names Ignis asks for. These strings are also the names in the table above.
        public const string
            Snore = "IgnisSnore", Roar = "IgnisRoar", Quake = "IgnisQuake",
            Step = "IgnisStep", Ready = "IgnisReady",
            Inhale1 = "IgnisInhale1", Inhale2 = "IgnisInhale2", Inhale3 = "IgnisInhale3",
            Wash = "IgnisWash", FlameOnGold = "IgnisFlameOnGold",
            Heat1 = "IgnisMoundHeat1", Heat2 = "IgnisMoundHeat2", Heat3 = "IgnisMoundHeat3",
            Melt = "IgnisMoundMelt", Greed = "IgnisGreed", Wallow = "IgnisWallow",
            Regild = "IgnisRegild", Robbed = "IgnisRobbed",
            Bite = "IgnisBite", Tail = "IgnisTail", Hurt = "IgnisHurt",
            Clink = "IgnisClink", Spill = "IgnisSpill",
            MoundSmash = "IgnisMoundSmash", BoulderLaunch = "IgnisBoulderLaunch",
            BoulderRoll = "IgnisBoulderRoll", BoulderStop = "IgnisBoulderStop",
            MimicWake = "IgnisMimicWake", MimicShuffle = "IgnisMimicShuffle",
            MimicSnap = "IgnisMimicSnap", MimicGulp = "IgnisMimicGulp",
            MimicEject = "IgnisMimicEject",
            Death = "IgnisDeath", Collapse = "IgnisCollapse";

        // job -> fallback clip from Crawl's own bank, used only if Ignis's own pool does not build.
        private static readonly string[][] Jobs =
        {
            new string[]{Snore, "SoundBossGrowl3"},
            new string[]{Roar, "SoundBossBIntro3"},
            new string[]{Quake, "SoundDeathDebrisLandLarge"},
            new string[]{Step, "SoundFootfallMonsterHeavyHydra"},
            new string[]{Ready, "SoundBossGrowl3"},
            new string[]{Inhale1, "SoundBossGrowl3"},
            new string[]{Inhale2, "SoundBossGrowl3"},
            new string[]{Inhale3, "SoundBossGrowl3"},
            new string[]{Wash, "SoundSmallDragonFlame"},
            new string[]{FlameOnGold, "SoundHydraFlameHitWall"},
            new string[]{Heat1, "SoundBubbleHit"},
            new string[]{Heat2, "SoundBubbleHit"},
            new string[]{Heat3, "SoundBubbleHit"},
            new string[]{Melt, "SoundBubbleHit"},
            new string[]{Greed, "SoundBossGrowl"},
            new string[]{Wallow, "SoundBubbleHit"},
            new string[]{Regild, "SoundDeathDebrisLandLarge"},
            new string[]{Robbed, "SoundBossGrowl"},
            new string[]{Bite, "SoundGiantBlobfishChompRoar"},
            new string[]{Tail, "SoundTrollSlamSwipedown"},
            new string[]{Hurt, "SoundBossBTakeDamage"},
            new string[]{Clink, "SoundSkelGiantShieldBlockHit"},
            new string[]{Spill, "SoundCoinSlotSfx"},
            new string[]{MoundSmash, "SoundDeathDebrisLandLarge"},
            new string[]{BoulderLaunch, "SoundTrollRockThrow"},
            new string[]{BoulderRoll, "SoundFootfallMonsterHeavyHydra"},
            new string[]{BoulderStop, "SoundDeathDebrisLandLarge"},
            new string[]{MimicWake, "SoundMimicChompStart"},
            new string[]{MimicShuffle, "SoundGoldspawn"},
            new string[]{MimicSnap, "SoundMimicChompHit"},
            new string[]{MimicGulp, "SoundTentacleGluttonChomp"},
            new string[]{MimicEject, "SoundCoinSlotSfx"},
            new string[]{Death, "SoundBossBKillAHead"},
            new string[]{Collapse, "SoundBossHydraBodyDeathland"},
        };

        /// <summary>
        /// Job name to cue, written only by Build; in the fallback path a job may map to null when
        /// its Crawl clip was not found.
        /// </summary>
        private static readonly Dictionary<string, AudioCue> s_map = new Dictionary<string, AudioCue>();
        /// <summary>
        /// True only when every job was taken from the own pool; Build resets it to false before
        /// trying.
        /// </summary>
        public static bool Own { get; private set; }

        /// <summary>Every job Ignis asks for.</summary>
        public static IEnumerable<string> JobNames { get { foreach (string[] z in Jobs) yield return z[0]; } }

        /// <summary>Own cues first; if any job is missing from them, every job uses the borrowed Crawl cue.</summary>
        public static void Build(BossContext ctx)
        {
            // Clearing first means a second Build replaces the previous map instead of mixing old
            // and new cues.
            s_map.Clear();
            // The own pool is built from the whole table before any job is looked up.
            CueSet built = KitSounds.Build(ctx, Sounds.Cues, ctx.Holder);
            // Own stays false unless the try block below completes, so every early failure lands
            // in the fallback branch.
            Own = false;
            // If the pool did not load, no lookups are attempted and control goes straight to the
            // fallback.
            if (built.Loaded)
            {
                try
                {
                    // Lookups go into a separate dictionary so that a throw partway through leaves
                    // s_map as Build cleared it; only a complete set is copied across.
                    Dictionary<string, AudioCue> take = new Dictionary<string, AudioCue>();
                    foreach (string[] j in Jobs)
                    {
                        // Indexer assignment, not Add, so a repeated job name would overwrite its
                        // earlier entry instead of throwing.
                        take[j[0]] = built.Need(j[0]);
                    }
                    foreach (KeyValuePair<string, AudioCue> kv in take)
                    {
                        // Copying happens only after every Need call has returned, which keeps
                        // s_map from holding a partial own set.
                        s_map[kv.Key] = kv.Value;
                    }
                    // Set last, after the copy, so Own is true only when all jobs came from the
                    // own pool.
                    Own = true;
                }
                catch (Exception e)
                {
                    // Only the exception message is logged; the whole own set is abandoned, not
                    // just the job that failed.
                    ctx.Log.Warn("Ignis's own sound table is incomplete, every sound uses the vanilla fallback: " + e.Message);
                    // Clearing here guarantees the fallback loop starts from an empty map whatever
                    // point the try block reached.
                    s_map.Clear();
                }
            }

            // Reached when the pool did not load or a lookup threw.
            if (!Own)
            {
                // The own pool did not build. Each job falls back to a cue from Crawl's bank.
                List<string> missing = new List<string>();
                // Each job is filled from the Crawl clip named in its second column.
                foreach (string[] j in Jobs)
                {
                    AudioCue c = null;
                    // Any exception from the lookup is treated like a missing clip, so one bad
                    // name cannot stop the remaining jobs from being filled.
                    try { c = Util.Cue(j[1]); } catch (Exception) { c = null; }
                    // The list records Crawl clip names, not job names, once per job; a clip
                    // shared by several jobs appears several times.
                    if (c == null) missing.Add(j[1]);
                    // The job is stored even when c is null, so Get returns null for it and Play
                    // skips it silently.
                    s_map[j[0]] = c;
                }
                // Example: if only SoundBubbleHit cannot be found, the warning lists it five
                // times, for Heat1, Heat2, Heat3, Melt and Wallow. With nothing missing, the
                // suffix is empty.
                ctx.Log.Warn("Ignis plays the vanilla fallback sounds"
                             + (missing.Count > 0 ? " (not found: " + string.Join(", ", missing.ToArray()) + ")" : ""));
                // Returning here keeps the success message below for the own pool only.
                return;
            }
            // Count comes from the built set, not from how many jobs were mapped.
            ctx.Log.Info("Ignis's own sounds loaded (" + built.Count + " cues)");
        }

        /// <summary>The cue for a job, or null if even the fallback is gone.</summary>
        public static AudioCue Get(string job)
        {
            // Dictionary.TryGetValue throws on a null key, so the job is checked for null before
            // the lookup.
            AudioCue c;
            // An unknown job and a job stored with a null cue both come back as null.
            return (job != null && s_map.TryGetValue(job, out c)) ? c : null;
        }

        /// <summary>Same as Get, by job name.</summary>
        public static AudioCue ForEvent(string job) { return Get(job); }

        /// <summary>The breath cue for a phase.</summary>
        public static AudioCue Inhale(int phase) { return Get(phase >= 3 ? Inhale3 : phase == 2 ? Inhale2 : Inhale1); }

        /// <summary>One shot at a transform, nothing if the cue or the transform is gone.</summary>
        public static void Play(string job, Transform at)
        {
            // Get may return null before Build has run or when a fallback clip was missing.
            AudioCue c = Get(job);
            // Skipping on a null cue or a destroyed transform lets callers play a cue without
            // checking either first.
            if (c != null && at != null) Util.PlaySound(c, at);
        }
    }
}
