using System;
using System.Collections.Generic;
using BossKit;
using UnityEngine;

namespace GoblinKingBoss
{
    /// <summary>
    /// Grukk's own sounds: the names, the pack that holds their clips, and
    /// the quiet fallback when that pack is absent. Kept apart from the moves, so a move
    /// reads its cue by NAME and never holds a path.
    /// </summary>
    internal static class Sfx
    {
        /// <summary>Every cue Grukk's moves read by name.</summary>
        public static readonly string[] Names =
        {
            "GrukkCackle",   "GrukkFuseLight",    "GrukkFuseBurn", "GrukkPanic",
            "GrukkDouse",    "GrukkBackfire",     "GrukkUnthroned", "GrukkLand",
            "GrukkStepDenied", "GrukkRailClack",  "GrukkRumble",   "GrukkBrakeBell",
            "GrukkBrakeSkid",  "GrukkHookThrow",  "GrukkHookCatch", "GrukkHookSnap",
            "GrukkDeluge",     "GrukkLob",        "GrukkBombLand", "GrukkBombBlast",
            "GrukkSwat",       "GrukkSlap",       "GrukkTantrum",  "GrukkThrowCrown",
            "GrukkThrowScepter", "GrukkScepterLand", "GrukkWhistle", "GrukkHurt",
            "GrukkDeath",      "GrukkStep"
        };

        /// <summary>
        /// The vanilla clip each Grukk cue falls back to when the pack is absent.
        /// </summary>
        private static readonly Dictionary<string, string> Fallback = new Dictionary<string, string>
        {
            { "GrukkCackle",     "SoundBossBIntro3" },       { "GrukkFuseLight",   "SoundGoblinBombDrop" },
            { "GrukkFuseBurn",   "SoundGoblinBombFuse" },    { "GrukkPanic",       "SoundBossBTakeDamage" },
            { "GrukkDouse",      "SoundGoblinBombEnd" },     { "GrukkBackfire",    "SoundExplosion" },
            { "GrukkUnthroned",  "SoundBossBTakeDamage" },   { "GrukkLand",        "SoundBossBTakeDamage" },
            { "GrukkStepDenied", "SoundPropAction" },        { "GrukkBrakeBell",   "SoundDoorCloseAnimated" },
            { "GrukkHookThrow",  "SoundTrollRockThrow" },    { "GrukkDeluge",      "SoundSplashEffect1" },
            { "GrukkLob",        "SoundTrollRockThrow" },    { "GrukkBombLand",    "SoundGoblinBombLand" },
            { "GrukkBombBlast",  "SoundGoblinBombEnd" },     { "GrukkSwat",        "SoundTrollSlamWindup" },
            { "GrukkSlap",       "SoundTrollSlamWindup" },   { "GrukkTantrum",     "SoundBossGrowl" },
            { "GrukkThrowCrown", "SoundSkelGiantShieldThrowSpin" },
            { "GrukkThrowScepter", "SoundSkelGiantShieldThrowSpin" },
            { "GrukkDeath",      "SoundBossGrowl" },         { "GrukkStep",        "SoundFootfall" },
            { "GrukkHurt",       "SoundBossBTakeDamage" },   { "GrukkWhistle",     "SoundBossGrowl" },
            { "GrukkHookCatch", "SoundTrollRockThrow" },
            { "GrukkHookSnap", "SoundTrollRockThrow" },
            { "GrukkScepterLand", "SoundPropAction" }
        };

        private static readonly Dictionary<string, AudioCue> s_cues = new Dictionary<string, AudioCue>();

        /// <summary>True when his own pack loaded; false on the fallback binding.</summary>
        public static bool Own { get; private set; }

        /// <summary>
        /// Bind Grukk's sounds from the pack — or, if the pack is absent, bind the quiet
        /// vanilla fallback. One log line either way.
        /// </summary>
        public static void Bind(BossContext ctx, CueSet set)
        {
            // Clears any earlier binding first, so binding again never leaves stale cues or a
            // stale Own.
            s_cues.Clear();
            Own = false;
            try
            {
                // A missing or failed set goes down the same catch path as a missing cue, which
                // gives one fallback route and one log line.
                if (set == null || !set.Loaded)
                    throw new InvalidOperationException(
                        set == null ? "no cue set" : set.Failure);

                // Gathers every cue before touching s_cues, so a Need that throws partway leaves
                // none of the pack bound.
                var found = new Dictionary<string, AudioCue>();
                foreach (string name in Names)
                    found[name] = set.Need(name);

                foreach (KeyValuePair<string, AudioCue> kv in found)
                    s_cues[kv.Key] = kv.Value;
                Own = true;
                ctx.Log.Info("Grukk's own sounds loaded (" + found.Count + " cues)");
            }
            catch (Exception e)
            {
                // The fallback only ever holds the cues its clip table names; every other
                // cue is bound to nothing, and Get/Play/Loop/Keep treat that as no sound.
                s_cues.Clear();
                foreach (string name in Names)
                {
                    string clip;
                    // Names with no fallback entry (such as GrukkRailClack) are bound to null, so
                    // they play nothing.
                    s_cues[name] = Fallback.TryGetValue(name, out clip) ? BossKit.Util.Cue(clip) : null;
                }
                ctx.Log.Warn("Grukk uses the vanilla fallback sounds: " + e.Message);
            }
        }

        /// <summary>Look a bound cue up by its contract name. Null if unknown.</summary>
        public static AudioCue Get(string name)
        {
            AudioCue cue;
            // A null name is checked here because Dictionary lookup throws on a null key.
            return name != null && s_cues.TryGetValue(name, out cue) ? cue : null;
        }

        /// <summary>Play a bound cue on an optional emitter.</summary>
        public static void Play(string name, Transform emitter)
        {
            BossKit.Util.PlaySound(Get(name), emitter);
        }

        /// <summary>Start a fire-and-forget cue and keep a handle to cut it before its sound runs out.</summary>
        public static HeldCue Keep(string name, Transform emitter)
        {
            AudioCue cue = Get(name);
            if (cue == null) return null;
            try
            {
                AudioSource src = emitter != null
                    ? SystemAudio.Play(cue, emitter) : SystemAudio.Play(cue);
                // A source with no clip cannot give a length for HeldCue's deadline, so no handle
                // is returned.
                return src != null && src.clip != null ? new HeldCue(src) : null;
            }
            catch (Exception e)
            {
                Plugin.Ctx.Log.WarnOnce("sound " + name, e);
                return null;
            }
        }

        /// <summary>Take a kept cue down (the pack sounds are one-shots; stopping is the handle's).</summary>
        public static void Cut(ref HeldCue held)
        {
            // The caller's reference is cleared before cutting, so a throw or a second call never
            // cuts twice.
            HeldCue h = held;
            held = null;
            if (h != null) h.Cut();
        }

        /// <summary>Start a bound cue looping on the given emitter. Returns the source, or null if unbound/failed.</summary>
        public static AudioSource Loop(string name, Transform emitter)
        {
            AudioCue cue = Get(name);
            if (cue == null) return null;
            try
            {
                AudioSource src = SystemAudio.Play(cue, emitter);
                if (src != null) src.loop = true;
                return src;
            }
            catch (Exception e)
            {
                Plugin.Ctx.Log.WarnOnce("loop " + name, e);
                return null;
            }
        }

        /// <summary>Take a looping source down and drop the reference.</summary>
        public static void Stop(ref AudioSource src)
        {
            if (src == null) return;
            // Loop is turned off first, so the sound ends even if the fading stop does not finish.
            try { src.loop = false; SystemAudio.Stop(src, 0.05f); }
            catch (Exception e) { Plugin.Ctx.Log.WarnOnce("stop loop", e); }
            // Cleared even after a failure, so the caller never keeps a dead source.
            src = null;
        }
    }

    /// <summary>
    /// One played sound we may yet cut: an <see cref="AudioSource"/> we keep a pointer to,
    /// so it can be taken DOWN before its clip has run out.
    /// </summary>
    internal sealed class HeldCue
    {
        private readonly AudioSource m_src;
        private readonly AudioClip m_clip;
        private readonly float m_until;

        public HeldCue(AudioSource src)
        {
            m_src = src;
            m_clip = src.clip;
            // A hair past the clip's own end at its pitch; after that the source may be
            // playing something else and is left alone.
            m_until = Time.unscaledTime
                      + m_clip.length / Mathf.Max(0.05f, Mathf.Abs(src.pitch)) + 0.1f;
        }

        public void Cut()
        {
            try
            {
                // Stops only while the source still plays this same clip and the deadline has not
                // passed, so a reused source is never cut.
                if (m_src != null && m_src.clip == m_clip
                    && m_src.isPlaying && Time.unscaledTime < m_until)
                    SystemAudio.Stop(m_src, 0.05f);
            }
            catch (Exception e) { Plugin.Ctx.Log.WarnOnce("cut cue", e); }
        }
    }
}
