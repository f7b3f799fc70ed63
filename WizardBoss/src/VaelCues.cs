/*
 * Fills one static field per fight sound from the cue set; when any named cue cannot be had, it
 * fills them from stock game sounds instead. It also offers a guarded way to play any of them.
 * Until Map runs the fields are null, and Play returns null for a null cue. Own records which
 * source won, and the two sources never mix, because Fallback reassigns all 29 fields.
 */
using System;
using BossKit;
using UnityEngine;

namespace WizardBoss
{
    /// <summary>
    /// Every cue in the fight: our own when the cue set holds them all,
    /// else the nearest stock sounds.
    /// </summary>
    internal static class VaelCues
    {
        public static AudioCue BlinkOut, BlinkIn, Kindle,
                               Chant1, Chant2, Chant3, Release,
                               Bolt, WardPulse, Tick, Step, Shove, WardHold,
                               MotesAppear, MotesFlare, MotesPull, DoubleAppear,
                               SwapWarn, Swap, SwapBurst, Backlash,
                               Hurt, Recite, Death, StaffFall,
                               GargoyleSpit, GargoyleWake, DustOn, DustOff;

        /// <summary>
        /// True only when all 29 Need calls returned.
        /// </summary>
        public static bool Own { get; private set; }

        public static void Map(CueSet cues, KitLog log)
        {
            try
            {
                // The first Need that throws ends this block, and Fallback then replaces any
                // fields already set.
                BlinkOut       = cues.Need("VaelBlinkOut");
                BlinkIn        = cues.Need("VaelBlinkIn");
                Kindle         = cues.Need("VaelKindle");
                Chant1         = cues.Need("VaelChant1");
                Chant2         = cues.Need("VaelChant2");
                Chant3         = cues.Need("VaelChant3");
                Release        = cues.Need("VaelRelease");
                Bolt           = cues.Need("VaelBolt");
                WardPulse      = cues.Need("VaelWardPulse");
                Tick           = cues.Need("VaelTick");
                Step           = cues.Need("VaelStep");
                Shove          = cues.Need("VaelShove");
                WardHold       = cues.Need("VaelWardHold");
                MotesAppear    = cues.Need("VaelMotesAppear");
                MotesFlare     = cues.Need("VaelMotesFlare");
                MotesPull      = cues.Need("VaelMotesPull");
                DoubleAppear   = cues.Need("VaelDoubleAppear");
                SwapWarn       = cues.Need("VaelSwapWarn");
                Swap           = cues.Need("VaelSwap");
                SwapBurst      = cues.Need("VaelSwapBurst");
                Backlash       = cues.Need("VaelBacklash");
                Hurt           = cues.Need("VaelHurt");
                Recite         = cues.Need("VaelRecite");
                Death          = cues.Need("VaelDeath");
                StaffFall      = cues.Need("VaelStaffFall");
                GargoyleSpit   = cues.Need("VaelGargoyleSpit");
                GargoyleWake   = cues.Need("VaelGargoyleWake");
                DustOn         = cues.Need("VaelDustOn");
                DustOff        = cues.Need("VaelDustOff");
                Own = true;
            }
            catch (Exception e)
            {
                Own = false;
                // A null log only skips the warning; the fallback still runs.
                if (log != null) log.Warn("Vael's own sounds are not complete (" + e.Message + "); every job uses its vanilla fallback");
                Fallback();
            }
        }

        static void Fallback()
        {
            // Several jobs share one stock cue, so in fallback they sound alike. The swap and
            // double cues all use the teleport sound, and the three chants and the release share
            // the conjure sound.
            AudioCue teleport = Util.Cue("SoundPriestessTeleport1");
            AudioCue conjure  = Util.Cue("SoundBossWizardConjure1");
            AudioCue crystal  = Util.Cue("SoundCrystalHit");
            AudioCue door     = Util.Cue("SoundDoorCreakAnimated");
            AudioCue bells    = Util.Cue("SoundTutBells3");
            AudioCue stone    = Util.Cue("SoundGargoyleTurnToStone");
            AudioCue land     = Util.Cue("SoundGargoyleStoneLand");
            BlinkIn = BlinkOut = teleport;
            Kindle  = Util.Cue("SoundFlameOn");
            Chant1 = Chant2 = Chant3 = Release = conjure;
            Bolt      = Util.Cue("SoundSkelMageProjectile");
            WardPulse = Util.Cue("SoundChallengeSpawnShockwave");
            Tick = Step = door;
            Shove = WardHold = crystal;
            MotesAppear = MotesFlare = MotesPull = bells;
            SwapBurst = Swap = SwapWarn = DoubleAppear = teleport;
            Backlash  = Util.Cue("SoundDeathExplosionSmall");
            Hurt      = Util.Cue("SoundBossBTakeDamage");
            Recite    = Util.Cue("SoundBossBIntro3");
            Death     = Util.Cue("SoundBossHydraBodyDeathStart");
            StaffFall = Util.Cue("SoundSkelBoneLand");
            GargoyleSpit = GargoyleWake = stone;
            DustOn = DustOff = land;
        }

        /// <summary>One chant per phase.</summary>
        public static AudioCue Chant(int phase) { return phase >= 3 ? Chant3 : phase == 2 ? Chant2 : Chant1; }

        /// <summary>
        /// Plays at the transform when one is given, otherwise with no position. It returns null
        /// for a null cue or when playing throws, and the throw is logged once per cue name, so
        /// callers must allow a null source.
        /// </summary>
        public static AudioSource Play(AudioCue cue, Transform at)
        {
            if (cue == null) return null;
            try { return at != null ? SystemAudio.Play(cue, at) : SystemAudio.Play(cue); }
            catch (Exception e) { Kit.Log.WarnOnce("vael sound " + cue.name, e); return null; }
        }
    }
}
