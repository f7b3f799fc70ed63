/*
 * Holds the boss's sound cues as one static array of cue specs and hands it out as an array of the
 * BossKit base type. The local CueSpec adds nothing to the base: it only forwards its twelve
 * arguments, so each table row is a base cue spec built with the same values. Sounds builds the
 * array once, when the class is first used, and the Cues getter returns that same array on every
 * call.
 */
using UnityEngine;

namespace GoblinKingBoss
{
    // Grukk's cues.
    internal sealed class CueSpec : BossKit.CueSpec
    {
        /// <summary>
        /// Parameters are forwarded in the same order to the BossKit base, so the table columns
        /// must follow that order.
        /// </summary>
        public CueSpec(string name, float volume, float pitchMin, float pitchMax, float clipVolumeMin,
                       float clipVolumeMax, float startDelay, float shakeTime, CameraMain.eShake shakeType,
                       int priority, float noDuplicateTime, string[] files)
            : base(name, volume, pitchMin, pitchMax, clipVolumeMin, clipVolumeMax, startDelay, shakeTime,
                   shakeType, priority, noDuplicateTime, files)
        { }
    }

    /// <summary>
    /// The table has 30 rows, one per cue name, grouped by blank lines. The start delay is 0 in
    /// every row. Most rows use -1 as the no-duplicate time; only GrukkCackle (0.5), GrukkPanic
    /// (0.3), GrukkStepDenied (0.5) and GrukkHurt (0.25) give a positive one. Pitch ranges stay
    /// near 1, for example 0.92 to 1.08 for GrukkRailClack, while GrukkFuseBurn, GrukkRumble and
    /// GrukkDeath use a fixed pitch of 1. Only GrukkBackfire, GrukkBombBlast and GrukkDeath set a
    /// shake type other than None. Priorities run from 32 to 200.
    /// </summary>
    internal static class Sounds
    {
        /// <summary>
        /// The first field is the name that Sfx.Play is called with, for example "GrukkScepterLand"
        /// and "GrukkHookSnap". Renaming a cue here means changing every call that uses it. Entries
        /// with several files list alternatives for the same cue. Columns are: volume, pitch range,
        /// clip volume range, start delay, shake time, shake type, priority, no-duplicate time,
        /// files.
        /// </summary>
        private static readonly CueSpec[] Table = new CueSpec[]
        {
            new CueSpec("GrukkCackle",       0.764f, 0.97f, 1.04f, 1f, 1f, 0f, 0f,   CameraMain.eShake.None, 64,  0.5f, new string[] { "GrukkCackle1", "GrukkCackle2" }),

            new CueSpec("GrukkFuseLight",    0.911f, 0.96f, 1.04f, 1f, 1f, 0f, 0f,   CameraMain.eShake.None, 64, -1f, new string[] { "GrukkFuseLight" }),
            new CueSpec("GrukkFuseBurn",     0.25f , 1f,    1f,    1f, 1f, 0f, 0f,   CameraMain.eShake.None, 48, -1f, new string[] { "GrukkFuseBurn" }),
            new CueSpec("GrukkPanic",        0.763f, 0.96f, 1.05f, 1f, 1f, 0f, 0f,   CameraMain.eShake.None, 100, 0.3f, new string[] { "GrukkPanic" }),
            new CueSpec("GrukkDouse",        0.727f, 0.97f, 1.03f, 1f, 1f, 0f, 0f,   CameraMain.eShake.None, 64, -1f, new string[] { "GrukkDouse" }),
            new CueSpec("GrukkBackfire",     0.941f, 0.97f, 1.02f, 1f, 1f, 0f, 0.4f, CameraMain.eShake.Medium, 32, -1f, new string[] { "GrukkBackfire" }),

            new CueSpec("GrukkUnthroned",    0.523f, 0.97f, 1.03f, 1f, 1f, 0f, 0f, CameraMain.eShake.None, 64, -1f, new string[] { "GrukkUnthroned" }),
            new CueSpec("GrukkLand",         0.504f, 0.96f, 1.04f, 1f, 1f, 0f, 0.1f, CameraMain.eShake.None, 64, -1f, new string[] { "GrukkLand" }),
            new CueSpec("GrukkStepDenied",   0.489f, 0.96f, 1.04f, 1f, 1f, 0f, 0f,   CameraMain.eShake.None, 100, 0.5f, new string[] { "GrukkStepDenied" }),

            new CueSpec("GrukkRailClack",    0.201f, 0.92f, 1.08f, 0.8f, 1f,   0f, 0f,   CameraMain.eShake.None, 200, -1f, new string[] { "GrukkRailClack1", "GrukkRailClack2" }),
            new CueSpec("GrukkRumble",       0.148f, 1f, 1f, 1f, 1f, 0f, 0f, CameraMain.eShake.None, 180, -1f, new string[] { "GrukkRumble" }),
            new CueSpec("GrukkBrakeBell",    0.396f, 0.98f, 1.02f, 1f, 1f, 0f, 0f,   CameraMain.eShake.None, 64,  -1f, new string[] { "GrukkBrakeBell" }),
            new CueSpec("GrukkBrakeSkid",    0.284f, 0.95f, 1.05f, 1f, 1f, 0f, 0.1f, CameraMain.eShake.None, 100, -1f, new string[] { "GrukkBrakeSkid" }),

            new CueSpec("GrukkHookThrow",    0.71f, 0.95f, 1.05f, 1f, 1f, 0f, 0f,   CameraMain.eShake.None, 100, -1f, new string[] { "GrukkHookThrow" }),
            new CueSpec("GrukkHookCatch",    0.825f, 0.96f, 1.04f, 1f, 1f, 0f, 0f,   CameraMain.eShake.None, 100, -1f, new string[] { "GrukkHookCatch" }),
            new CueSpec("GrukkHookSnap",     0.893f, 0.95f, 1.05f, 1f, 1f, 0f, 0f,   CameraMain.eShake.None, 100, -1f, new string[] { "GrukkHookSnap" }),

            new CueSpec("GrukkDeluge",       0.636f, 0.96f, 1.04f, 1f, 1f, 0f, 0f,   CameraMain.eShake.None, 64,  -1f, new string[] { "GrukkDeluge" }),
            new CueSpec("GrukkLob",          0.583f, 0.97f, 1.03f, 1f, 1f, 0f, 0f,   CameraMain.eShake.None, 100, -1f, new string[] { "GrukkLob" }),
            new CueSpec("GrukkBombLand",     0.656f, 0.95f, 1.05f, 1f, 1f, 0f, 0f,   CameraMain.eShake.None, 128, -1f, new string[] { "GrukkBombLand" }),
            new CueSpec("GrukkBombBlast",    0.822f, 0.95f, 1.05f, 1f, 1f, 0f, 0.2f, CameraMain.eShake.Small, 64, -1f, new string[] { "GrukkBombBlast" }),
            new CueSpec("GrukkSwat",         0.554f, 0.97f, 1.03f, 1f, 1f, 0f, 0f,   CameraMain.eShake.None, 100, -1f, new string[] { "GrukkSwat" }),
            new CueSpec("GrukkSlap",         0.417f, 0.95f, 1.05f, 1f, 1f, 0f, 0f,   CameraMain.eShake.None, 100, -1f, new string[] { "GrukkSlap" }),
            new CueSpec("GrukkTantrum",      0.688f, 0.98f, 1.02f, 1f, 1f, 0f, 0.3f, CameraMain.eShake.None, 64,  -1f, new string[] { "GrukkTantrum" }),

            new CueSpec("GrukkThrowCrown",   0.515f, 0.97f, 1.03f, 1f, 1f, 0f, 0f,   CameraMain.eShake.None, 100, -1f, new string[] { "GrukkThrowCrown" }),
            new CueSpec("GrukkThrowScepter", 0.46f , 0.97f, 1.03f, 1f, 1f, 0f, 0f,   CameraMain.eShake.None, 100, -1f, new string[] { "GrukkThrowScepter" }),
            new CueSpec("GrukkScepterLand",  0.638f, 0.95f, 1.05f, 1f, 1f, 0f, 0f,   CameraMain.eShake.None, 100, -1f, new string[] { "GrukkScepterLand" }),
            new CueSpec("GrukkWhistle",      0.436f, 0.98f, 1.02f, 1f, 1f, 0f, 0f,   CameraMain.eShake.None, 48, -1f, new string[] { "GrukkWhistle" }),

            new CueSpec("GrukkHurt",         0.533f, 0.95f, 1.06f, 0.9f, 1f, 0f, 0f,   CameraMain.eShake.None, 128, 0.25f, new string[] { "GrukkHurt1", "GrukkHurt2", "GrukkHurt3" }),
            new CueSpec("GrukkDeath",        0.647f,  1f,   1f,    1f, 1f, 0f, 0.2f, CameraMain.eShake.Small, 32, -1f, new string[] { "GrukkDeath" }),

            new CueSpec("GrukkStep",         0.095f, 0.94f, 1.06f, 0.85f, 1f, 0f, 0f, CameraMain.eShake.None, 200, -1f, new string[] { "GrukkStep1", "GrukkStep2" })
        };

        /// <summary>
        /// C# arrays are covariant, so the derived-type array is returned as a base-type array
        /// without any copy. Storing a base cue spec that is not a Grukk CueSpec into it throws
        /// ArrayTypeMismatchException at run time. Overwriting a slot with another Grukk CueSpec or
        /// with null is allowed.
        /// </summary>
        internal static BossKit.CueSpec[] Cues
        {
            // Nothing is built here. The rows were created once, when Sounds was initialised, so
            // repeated reads cost nothing and always see the same objects.
            get
            {
                // This returns the shared array itself, not a copy, so a caller that changes it
                // changes the table.
                return Table;
            }
        }
    }
}
