/*
 * Describes boss sound cues. CueSpec holds one cue's playback settings and file list as readonly
 * fields. CueSet looks up built AudioCue objects by name and carries an optional load failure. Get
 * answers null for unknown names, while Need throws with a message that tells a missing name apart
 * from a set that failed to load.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BossKit
{
    /// <summary>
    /// One boss sound cue: how it plays and the files it draws from.
    /// </summary>
    public class CueSpec
    {
        public readonly string Name;
        public readonly float Volume;
        public readonly float PitchMin;
        public readonly float PitchMax;
        public readonly float ClipVolumeMin;
        public readonly float ClipVolumeMax;
        public readonly float StartDelay;
        public readonly float ShakeTime;
        public readonly CameraMain.eShake ShakeType;
        public readonly int Priority;
        public readonly float NoDuplicateTime;
        /// <summary>
        /// The array is kept by reference, so changes to its elements by the caller show through
        /// here.
        /// </summary>
        public readonly string[] Files;

        public CueSpec(string name, float volume, float pitchMin, float pitchMax,
            float clipVolumeMin, float clipVolumeMax, float startDelay,
            float shakeTime, CameraMain.eShake shakeType, int priority,
            float noDuplicateTime, string[] files)
        {
            Name = name;
            Volume = volume;
            PitchMin = pitchMin;
            PitchMax = pitchMax;
            ClipVolumeMin = clipVolumeMin;
            ClipVolumeMax = clipVolumeMax;
            StartDelay = startDelay;
            ShakeTime = shakeTime;
            ShakeType = shakeType;
            Priority = priority;
            NoDuplicateTime = noDuplicateTime;
            Files = files;
        }
    }

    public sealed class CueSet
    {
        private readonly Dictionary<string, AudioCue> m_cues;

        internal CueSet(Dictionary<string, AudioCue> cues, string failure)
        {
            // A null dictionary becomes an empty one, so Get and Count still work on a set that
            // failed to load.
            m_cues = cues ?? new Dictionary<string, AudioCue>();
            Failure = failure;
        }

        /// <summary>
        /// Loaded depends only on Failure, so a set can be loaded and still hold no cues.
        /// </summary>
        public bool Loaded { get { return Failure == null; } }
        public string Failure { get; private set; }

        /// <summary>
        /// Null when the name is unknown or when the cues did not load.
        /// </summary>
        public AudioCue Get(string name)
        {
            AudioCue cue;
            // A null name returns null rather than reaching TryGetValue, which throws on a null
            // key.
            return name != null && m_cues.TryGetValue(name, out cue) ? cue : null;
        }

        /// <summary>
        /// The cue, or an exception that names what is missing and why.
        /// </summary>
        public AudioCue Need(string name)
        {
            AudioCue cue = Get(name);
            if (cue == null)
                throw new InvalidOperationException(Loaded ? "no cue " + name : "the boss's sounds did not load: " + Failure);
            return cue;
        }

        public int Count { get { return m_cues.Count; } }
    }
}
