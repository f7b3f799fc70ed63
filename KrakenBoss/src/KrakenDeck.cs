/*
 * Holds the boss's sound table, loads it into static cue fields, relays station messages to
 * registered delegates, and bends the motion of rolling-wave shots. Sounds.Cues feeds
 * SoundSet.Load. Load fills the static AudioCue fields, either all from the boss's own cues or all
 * from vanilla fallbacks, and Own records which set won. Other code reads those fields directly or
 * through ByName; until Load runs they are null. StationEvents sits on a station object, and
 * station classes assign its delegates, as HelmStation does with HardOver. RollingShot does
 * nothing each frame until its Boss field is set.
 */
using System;
using HarmonyLib;
using UnityEngine;
using BepInEx;
using BepInEx.Logging;
using BossKit;

namespace KrakenBoss
{
    // ---------------------------------------------------------------
    // Sounds. The cue names match the WAV file names.
    // ---------------------------------------------------------------

    internal sealed class CueSpec : BossKit.CueSpec
    {
        /// <summary>
        /// Adds nothing to BossKit.CueSpec; every argument is passed through in the same order.
        /// </summary>
        public CueSpec(string name, float volume, float pitchMin, float pitchMax,
            float clipVolumeMin, float clipVolumeMax, float startDelay, float shakeTime,
            CameraMain.eShake shakeType, int priority, float noDuplicateTime, string[] files)
            : base(name, volume, pitchMin, pitchMax, clipVolumeMin, clipVolumeMax, startDelay,
                shakeTime, shakeType, priority, noDuplicateTime, files) { }
    }

    internal static class Sounds
    {
        /// <summary>
        /// Returns the table array itself, not a copy; because of array covariance, storing a plain
        /// BossKit.CueSpec into it would throw ArrayTypeMismatchException.
        /// </summary>
        internal static BossKit.CueSpec[] Cues { get { return Table; } }

        /// <summary>
        /// Arguments follow the constructor: name, volume, pitch min and max, clip volume min and
        /// max, start delay, shake time, shake type, priority, no-duplicate time, files. Only Creak
        /// and Hurt list several files and set a positive no-duplicate time; every other cue passes
        /// -1. The names here must match the strings used in Load and ByName.
        /// </summary>
        private static readonly CueSpec[] Table = new CueSpec[]
        {
            new CueSpec("HafgufaRoar", 0.774f, 0.98f, 1.02f, 1f, 1f, 0f, 0f,
                CameraMain.eShake.None, 64, -1f, new string[] { "HafgufaRoar" }),
            new CueSpec("HafgufaRailUnder", 0.740f, 1f, 1f, 1f, 1f, 0f, 0f,
                CameraMain.eShake.None, 64, -1f, new string[] { "HafgufaRailUnder" }),
            new CueSpec("HafgufaSurface", 0.855f, 0.97f, 1.03f, 1f, 1f, 0f, 0f,
                CameraMain.eShake.None, 64, -1f, new string[] { "HafgufaSurface" }),
            new CueSpec("HafgufaDive", 0.495f, 0.97f, 1.03f, 1f, 1f, 0f, 0f,
                CameraMain.eShake.None, 100, -1f, new string[] { "HafgufaDive" }),
            new CueSpec("HafgufaBeakSnap", 0.761f, 0.96f, 1.04f, 0.9f, 1f, 0f, 0f,
                CameraMain.eShake.None, 64, -1f, new string[] { "HafgufaBeakSnap" }),
            new CueSpec("HafgufaArmWrap", 0.424f, 0.95f, 1.05f, 0.9f, 1f, 0f, 0f,
                CameraMain.eShake.None, 110, -1f, new string[] { "HafgufaArmWrap" }),
            new CueSpec("HafgufaPinKnock1", 0.603f, 0.98f, 1.02f, 1f, 1f, 0f, 0f,
                CameraMain.eShake.None, 90, -1f, new string[] { "HafgufaPinKnock1" }),
            new CueSpec("HafgufaPinKnock2", 0.595f, 0.98f, 1.02f, 1f, 1f, 0f, 0f,
                CameraMain.eShake.None, 90, -1f, new string[] { "HafgufaPinKnock2" }),
            new CueSpec("HafgufaPinKnock3", 0.635f, 0.98f, 1.02f, 1f, 1f, 0f, 0f,
                CameraMain.eShake.None, 90, -1f, new string[] { "HafgufaPinKnock3" }),
            new CueSpec("HafgufaPinOut", 0.854f, 0.98f, 1.02f, 1f, 1f, 0f, 0.3f,
                CameraMain.eShake.Medium, 48, -1f, new string[] { "HafgufaPinOut" }),
            new CueSpec("HafgufaBelay", 0.359f, 0.96f, 1.04f, 1f, 1f, 0f, 0f,
                CameraMain.eShake.None, 110, -1f, new string[] { "HafgufaBelay" }),
            new CueSpec("HafgufaHardOver", 0.643f, 0.98f, 1.02f, 1f, 1f, 0f, 0.2f,
                CameraMain.eShake.Small, 80, -1f, new string[] { "HafgufaHardOver" }),
            new CueSpec("HafgufaLash", 0.512f, 0.96f, 1.04f, 0.9f, 1f, 0f, 0f,
                CameraMain.eShake.None, 64, -1f, new string[] { "HafgufaLash" }),
            new CueSpec("HafgufaGreenWater", 0.477f, 0.94f, 1.06f, 0.9f, 1f, 0f, 0.1f,
                CameraMain.eShake.None, 100, -1f, new string[] { "HafgufaGreenWater" }),
            new CueSpec("HafgufaCreak", 0.343f, 0.90f, 1.05f, 0.8f, 1f, 0f, 0f,
                CameraMain.eShake.None, 180, 0.30f,
                new string[] { "HafgufaCreak1", "HafgufaCreak2", "HafgufaCreak3",
                               "HafgufaCreak4", "HafgufaCreak5" }),
            new CueSpec("HafgufaSwivelShot", 0.892f, 0.95f, 1.05f, 0.9f, 1f, 0f, 0f,
                CameraMain.eShake.None, 90, -1f, new string[] { "HafgufaSwivelShot" }),
            new CueSpec("HafgufaHurt", 0.388f, 0.95f, 1.05f, 0.9f, 1f, 0f, 0f,
                CameraMain.eShake.None, 100, 0.25f,
                new string[] { "HafgufaHurt1", "HafgufaHurt2", "HafgufaHurt3" }),
            new CueSpec("HafgufaDeath", 0.787f, 1f, 1f, 1f, 1f, 0f, 0.3f,
                CameraMain.eShake.Small, 32, -1f, new string[] { "HafgufaDeath" }),
        };
    }

    // Every cue goes through KitSounds.Build. If any cue is missing, the whole
    // set falls back to the closest vanilla cues rather than going silent.
    internal static class SoundSet
    {
        public static AudioCue Roar, RailUnder, Surface, Dive;
        public static AudioCue BeakSnap, ArmWrap, PinKnock1, PinKnock2, PinKnock3, PinOut;
        public static AudioCue Belay, HardOver, Lash, GreenWater, Creak, SwivelShot, Hurt, Death;
        public static bool Own;

        /// <summary>
        /// KitSounds.Build sits outside the try, so an exception from it leaves Load without
        /// setting any field. Inside the try, the first failing Need sends control to the catch,
        /// which overwrites every field, including those already assigned. This gives one
        /// consistent set rather than a mix of the two.
        /// </summary>
        public static void Load(BossContext ctx)
        {
            CueSet set = KitSounds.Build(ctx, Sounds.Cues, ctx.Holder);
            try
            {
                Roar      = set.Need("HafgufaRoar");
                RailUnder = set.Need("HafgufaRailUnder");
                Surface   = set.Need("HafgufaSurface");
                Dive      = set.Need("HafgufaDive");

                BeakSnap  = set.Need("HafgufaBeakSnap");
                ArmWrap   = set.Need("HafgufaArmWrap");
                PinKnock1 = set.Need("HafgufaPinKnock1");
                PinKnock2 = set.Need("HafgufaPinKnock2");
                PinKnock3 = set.Need("HafgufaPinKnock3");
                PinOut    = set.Need("HafgufaPinOut");

                Belay      = set.Need("HafgufaBelay");
                HardOver   = set.Need("HafgufaHardOver");
                Lash       = set.Need("HafgufaLash");
                GreenWater = set.Need("HafgufaGreenWater");
                Creak      = set.Need("HafgufaCreak");
                SwivelShot = set.Need("HafgufaSwivelShot");

                Hurt  = set.Need("HafgufaHurt");
                Death = set.Need("HafgufaDeath");
                // Set only after all eighteen Need calls have returned.
                Own = true;
            }
            catch (Exception e)
            {
                Own = false;
                ctx.Log.Warn("Hafgufa uses the vanilla fallback sounds: " + e.Message);

                // Several jobs share one vanilla cue. RailUnder, Surface and GreenWater use the
                // same one, Dive and ArmWrap use another, Belay and HardOver a third, and the
                // three pin knocks get one shared instance.
                Roar      = Fallback(ctx, "SoundBossHydraScream");
                RailUnder = Fallback(ctx, "SoundBossGibWater");
                Surface   = Fallback(ctx, "SoundBossGibWater");
                Dive      = Fallback(ctx, "SoundBlobsSloshing");

                BeakSnap  = Fallback(ctx, "SoundBeholderChompHit");
                ArmWrap   = Fallback(ctx, "SoundBlobsSloshing");
                PinKnock1 = PinKnock2 = PinKnock3 = Fallback(ctx, "SoundSkelPirateBlockHit");
                PinOut    = Fallback(ctx, "SoundGiantBlobChomp");

                Belay      = Fallback(ctx, "SoundPropAction");
                HardOver   = Fallback(ctx, "SoundPropAction");
                Lash       = Fallback(ctx, "SoundBossHydraShakeEffectShort");
                GreenWater = Fallback(ctx, "SoundBossGibWater");
                Creak      = Fallback(ctx, "SoundDoorCreakAnimated");
                SwivelShot = Fallback(ctx, "SoundExplosion");

                Hurt  = Fallback(ctx, "SoundBossBTakeDamage");
                Death = Fallback(ctx, "SoundBossHydraBodyDeathStart");
            }
        }

        /// <summary>
        /// Returns null when Util.Cue finds nothing, so a field can stay null even after the
        /// fallback. Readers such as the creak in Overlays check for null before playing. The
        /// warn-once key includes the vanilla name, so each missing name is reported separately.
        /// </summary>
        private static AudioCue Fallback(BossContext ctx, string vanilla)
        {
            AudioCue c = Util.Cue(vanilla);
            if (c == null)
                ctx.Log.WarnOnce("nofallback " + vanilla,
                    "vanilla cue " + vanilla + " is not loaded; that job is silent");
            return c;
        }

        // Maps a cue name to the cue the set decided on; unknown names give null.
        public static AudioCue ByName(string name)
        {
            // Returns whatever the field holds at call time: the own cue, the fallback cue, or
            // null before Load or when a fallback is missing.
            switch (name)
            {
                case "HafgufaRoar":      return Roar;
                case "HafgufaRailUnder": return RailUnder;
                case "HafgufaSurface":   return Surface;
                case "HafgufaDive":      return Dive;
                case "HafgufaBeakSnap":  return BeakSnap;
                case "HafgufaArmWrap":   return ArmWrap;
                case "HafgufaPinKnock1": return PinKnock1;
                case "HafgufaPinKnock2": return PinKnock2;
                case "HafgufaPinKnock3": return PinKnock3;
                case "HafgufaPinOut":    return PinOut;
                case "HafgufaBelay":     return Belay;
                case "HafgufaHardOver":  return HardOver;
                case "HafgufaLash":      return Lash;
                case "HafgufaGreenWater": return GreenWater;
                case "HafgufaCreak":     return Creak;
                case "HafgufaSwivelShot": return SwivelShot;
                case "HafgufaHurt":      return Hurt;
                case "HafgufaDeath":     return Death;
            }
            return null;
        }
    }

    // Receives the animation and spawn messages sent to a station and
    // forwards them to whoever registered for them.
    public sealed class StationEvents : MonoBehaviour
    {
        /// <summary>
        /// Each is a single delegate that is assigned, not added to, so a second assignment
        /// replaces the first listener.
        /// </summary>
        internal Action Belay;
        internal Action HardOver;
        internal Action<GameObject> Spawned;

        /// <summary>
        /// Unity reaches this private method by its name as a message, so renaming it, or
        /// KrakenHardOver below, cuts the link to the animation events. The delegate is copied to a
        /// local before the null check and call.
        /// </summary>
        private void KrakenBelay()
        {
            Action a = Belay;
            if (a != null) a();
        }

        private void KrakenHardOver()
        {
            Action a = HardOver;
            if (a != null) a();
        }

        private void MsgOnObjectSpawn(GameObject obj)
        {
            Action<GameObject> a = Spawned;
            // A null spawned object is dropped, so listeners never receive null.
            if (a != null && obj != null) a(obj);
        }
    }

    // ---------------------------------------------------------------
    // Rolling-wave shots. The ParticleMotion velocity decays with drag
    // and is pushed along the deck by its list.
    // ---------------------------------------------------------------

    public sealed class RollingShot : MonoBehaviour
    {
        /// <summary>
        /// Set by the spawning code after the component is added; Update returns early while it is
        /// null.
        /// </summary>
        internal HafgufaBoss Boss;

        private ParticleMotion m_motion;
        private DamageEffect m_damage;
        private bool m_harmless;

        /// <summary>
        /// Gives by-reference read and write access to ParticleMotion's private m_velocity field.
        /// It is static, so the field is resolved once for the type.
        /// </summary>
        private static readonly AccessTools.FieldRef<ParticleMotion, Vector2> s_velocity =
            AccessTools.FieldRefAccess<ParticleMotion, Vector2>("m_velocity");

        /// <summary>
        /// Components are looked up once. Without ParticleMotion, Update does nothing; without
        /// DamageEffect, the velocity still changes but damage is never toggled.
        /// </summary>
        private void Start()
        {
            m_motion = GetComponent<ParticleMotion>();
            m_damage = GetComponent<DamageEffect>();
        }

        private void Update()
        {
            if (Boss == null || m_motion == null || Boss.Deck == null) return;
            float dt = Time.deltaTime;
            // A paused or zero-length frame changes nothing.
            if (dt <= 0f) return;

            Vector2 v = s_velocity(m_motion);
            // Exponential decay keeps drag independent of frame rate. If ShotDrag were 2, one 0.5
            // s frame scales by e^-1 ≈ 0.368, and two 0.25 s frames give the same product.
            v *= Mathf.Exp(-Tuning.ShotDrag * dt);
            // The deck's list L sets the push. Its sign picks the direction along x, and a level
            // deck (L = 0) adds nothing.
            v.x += Tuning.ShotRoll * Boss.Deck.L * dt;
            s_velocity(m_motion) = v;

            // Below a speed of 25 the shot does no damage.
            bool harmless = v.magnitude < Tuning.ShotHarmlessBelow;
            // Calls go out only on a change of state. m_harmless starts false, so a shot that
            // stays fast makes no call, and the first slow frame turns damage off. While m_damage
            // is null, m_harmless is never updated.
            if (harmless != m_harmless && m_damage != null)
            {
                m_harmless = harmless;
                if (harmless) m_damage.AnimDamageOff();
                else          m_damage.AnimDamageOn();
            }
        }
    }
}
