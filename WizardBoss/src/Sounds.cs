/*
 * Holds the fixed list of sound cue settings for the Vael fight and hands it out through Cues.
 * Templates.Build passes that list to KitSounds.Build and then maps the result with VaelCues.Map,
 * before any clip rebuild attaches a cue. A cue's name in the table therefore has to match what
 * VaelCues.Map looks for. An entry may list more than one file: VaelBolt lists two and VaelHurt
 * lists three.
 */
using BossKit;
using static CameraMain;
using UnityEngine;

namespace WizardBoss
{
    /// <summary>
    /// This sealed subclass adds nothing; it only lets the table below use a short local name.
    /// </summary>
    internal sealed class CueSpec : BossKit.CueSpec
    {
        /// <summary>
        /// All twelve arguments are passed to the base constructor in the same order, with no
        /// checks or changes. A table entry therefore means exactly what the same call to
        /// BossKit.CueSpec would mean.
        /// </summary>
        public CueSpec(string name, float volume,
            float pitchMin, float pitchMax, float clipVolumeMin, float clipVolumeMax,
            float startDelay, float shakeTime, eShake shakeType, int priority,
            float noDuplicateTime, string[] files)
            : base(name, volume, pitchMin, pitchMax, clipVolumeMin, clipVolumeMax,
                   startDelay, shakeTime, shakeType, priority, noDuplicateTime, files)
        {
        }
    }

    /// <summary>
    /// The table is built once, when the class is first used, and Cues returns that same instance
    /// on every call. In the current values every start delay is 0. Priorities run from 32
    /// (VaelDeath) to 128 (VaelHurt, VaelDustOff). Only VaelShove (0.10), VaelHurt (0.25) and
    /// VaelWardHold (0.30) give a no-duplicate time; every other entry passes -1. Clip volume
    /// minimums below 1 (0.9) appear only on the bolt, shove, ward hold, hurt and gargoyle spit
    /// cues.
    /// </summary>
    internal static class Sounds
    {
        /// <summary>
        /// Argument order is name, volume, pitch min/max, clip volume min/max, start delay, shake
        /// time, shake type, priority, no-duplicate time, files. It must match the base
        /// constructor, because every value is a positional float or int that the compiler will not
        /// catch if swapped.
        /// </summary>
        static readonly CueSpec[] Table =
        {
            new CueSpec("VaelBlinkOut", 0.339f, 0.97f, 1.03f, 1f, 1f, 0, 0, eShake.None, 100, -1, new[] { "VaelBlinkOut" }),
            new CueSpec("VaelBlinkIn", 0.468f, 0.97f, 1.03f, 1f, 1f, 0, 0, eShake.None, 100, -1, new[] { "VaelBlinkIn" }),
            new CueSpec("VaelKindle", 0.476f, 0.98f, 1.02f, 1f, 1f, 0, 0, eShake.None, 96, -1, new[] { "VaelKindle" }),

            new CueSpec("VaelChant1", 0.356f, 1f, 1f, 1f, 1f, 0, 0, eShake.None, 80, -1, new[] { "VaelChant1" }),
            new CueSpec("VaelChant2", 0.300f, 1f, 1f, 1f, 1f, 0, 0, eShake.None, 80, -1, new[] { "VaelChant2" }),
            new CueSpec("VaelChant3", 0.366f, 1f, 1f, 1f, 1f, 0, 0, eShake.None, 80, -1, new[] { "VaelChant3" }),

            new CueSpec("VaelRelease", 0.477f, 0.98f, 1.02f, 1f, 1f, 0, 0.25f, eShake.SmallShort, 64, -1, new[] { "VaelRelease" }),
            new CueSpec("VaelBolt", 0.233f, 0.95f, 1.05f, 0.9f, 1f, 0, 0, eShake.None, 110, -1, new[] { "VaelBolt1", "VaelBolt2" }),
            new CueSpec("VaelWardPulse", 0.878f, 1f, 1f, 1f, 1f, 0, 0.2f, eShake.Small, 64, -1, new[] { "VaelWardPulse" }),

            new CueSpec("VaelTick", 0.956f, 0.98f, 1.02f, 1f, 1f, 0, 0, eShake.None, 90, -1, new[] { "VaelTick" }),
            new CueSpec("VaelStep", 0.930f, 0.96f, 1.04f, 1f, 1f, 0, 0, eShake.None, 90, -1, new[] { "VaelStep" }),

            new CueSpec("VaelShove", 0.340f, 0.94f, 1.06f, 0.9f, 1f, 0, 0, eShake.None, 110, 0.10f, new[] { "VaelShove" }),
            new CueSpec("VaelWardHold", 0.423f, 0.95f, 1.05f, 0.9f, 1f, 0, 0, eShake.None, 110, 0.30f, new[] { "VaelWardHold" }),
            new CueSpec("VaelMotesAppear", 0.336f, 1f, 1f, 1f, 1f, 0, 0, eShake.None, 100, -1, new[] { "VaelMotesAppear" }),
            new CueSpec("VaelMotesFlare", 0.290f, 1f, 1f, 1f, 1f, 0, 0, eShake.None, 100, -1, new[] { "VaelMotesFlare" }),
            new CueSpec("VaelMotesPull", 0.325f, 0.97f, 1.03f, 1f, 1f, 0, 0, eShake.None, 100, -1, new[] { "VaelMotesPull" }),

            new CueSpec("VaelDoubleAppear", 0.366f, 1f, 1f, 1f, 1f, 0, 0, eShake.None, 100, -1, new[] { "VaelDoubleAppear" }),
            new CueSpec("VaelSwapWarn", 0.294f, 1f, 1f, 1f, 1f, 0, 0, eShake.None, 100, -1, new[] { "VaelSwapWarn" }),
            new CueSpec("VaelSwap", 0.408f, 0.98f, 1.02f, 1f, 1f, 0, 0, eShake.None, 90, -1, new[] { "VaelSwap" }),
            new CueSpec("VaelSwapBurst", 0.547f, 0.97f, 1.03f, 1f, 1f, 0, 0.1f, eShake.None, 90, -1, new[] { "VaelSwapBurst" }),
            new CueSpec("VaelBacklash", 0.956f, 1f, 1f, 1f, 1f, 0, 0.2f, eShake.SmallShort, 48, -1, new[] { "VaelBacklash" }),

            new CueSpec("VaelHurt", 0.332f, 0.95f, 1.05f, 0.9f, 1f, 0, 0, eShake.None, 128, 0.25f, new[] { "VaelHurt1", "VaelHurt2", "VaelHurt3" }),
            new CueSpec("VaelRecite", 0.943f, 1f, 1f, 1f, 1f, 0, 0, eShake.Small, 64, -1, new[] { "VaelRecite" }),
            new CueSpec("VaelDeath", 0.764f, 1f, 1f, 1f, 1f, 0, 0, eShake.Small, 32, -1, new[] { "VaelDeath" }),
            new CueSpec("VaelStaffFall", 0.758f, 0.97f, 1.03f, 1f, 1f, 0, 0, eShake.None, 64, -1, new[] { "VaelStaffFall" }),

            new CueSpec("VaelGargoyleSpit", 0.429f, 0.94f, 1.06f, 0.9f, 1f, 0, 0, eShake.None, 110, -1, new[] { "VaelGargoyleSpit" }),
            new CueSpec("VaelGargoyleWake", 0.767f, 1f, 1f, 1f, 1f, 0, 0.3f, eShake.Small, 64, -1, new[] { "VaelGargoyleWake" }),
            new CueSpec("VaelDustOn", 0.354f, 0.95f, 1.05f, 1f, 1f, 0, 0, eShake.None, 110, -1, new[] { "VaelDustOn" }),
            new CueSpec("VaelDustOff", 0.840f, 0.95f, 1.05f, 1f, 1f, 0, 0, eShake.None, 128, -1, new[] { "VaelDustOff" }),
        };

        /// <summary>
        /// The array is returned as is, not copied, so callers share and can modify the table.
        /// </summary>
        internal static BossKit.CueSpec[] Cues { get { return Table; } }
    }
}
