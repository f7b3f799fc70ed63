/*
 * Reads each named embedded WAV, walks its RIFF chunks for the format and sample data, and turns
 * the 16-bit samples into an AudioClip held by an AudioCue child of the given parent. Build fills
 * the shared map that Get reads, so Get returns null until Build has run. A bad file stops Build
 * partway, leaving the cues made before it in the map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace LabyrinthBoss
{
    /// <summary>
    /// Asterion's own voice: one AudioCue per name, its clip read from the embedded WAV of the
    /// same name (16-bit PCM).
    /// </summary>
    internal static class Sounds
    {
        private static readonly string[] Names =
        {
            "AsterionRoar", "AsterionQuake", "AsterionPaw", "AsterionSwing", "AsterionHoof", "AsterionWallCrash",
            "AsterionSlamWindup", "AsterionSlam", "AsterionHurt", "AsterionDeath", "AsterionCollapse", "AsterionHuff",
        };

        private static readonly Dictionary<string, AudioCue> s_cues = new Dictionary<string, AudioCue>();

        /// <summary>Builds every cue under <paramref name="parent"/>; a bad file throws.</summary>
        public static void Build(Transform parent)
        {
            s_cues.Clear();
            foreach (string name in Names)
            {
                AudioClip clip = Wav(name);
                GameObject go = new GameObject(name);
                go.transform.SetParent(parent, false);
                AudioCue cue = go.AddComponent<AudioCue>();
                cue.m_clips = new[] { clip };
                s_cues[name] = cue;
            }
        }

        /// <summary>The cue of that name, or null.</summary>
        public static AudioCue Get(string name)
        {
            AudioCue c;
            return s_cues.TryGetValue(name, out c) ? c : null;
        }

        private static AudioClip Wav(string name)
        {
            byte[] b = Util.Resource(name + ".wav");
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
                throw new InvalidDataException(name + ".wav is not a RIFF/WAVE file");
            int channels = 0, rate = 0, bits = 0, dataAt = -1, dataLen = 0;
            // Chunks follow the 12-byte header: an id, a length, and a body padded to even.
            for (int at = 12; at + 8 <= b.Length;)
            {
                string id = Encoding.ASCII.GetString(b, at, 4);
                // The declared length is clamped to the bytes left, so a truncated chunk never
                // reads past the end; 1000 declared with 600 left gives 600.
                int len = Math.Min(BitConverter.ToInt32(b, at + 4), b.Length - at - 8);
                if (id == "fmt " && len >= 16)
                {
                    // Body offsets 2, 4 and 14 hold the channel count, sample rate and bits per
                    // sample of a standard fmt chunk.
                    channels = BitConverter.ToInt16(b, at + 10);
                    rate = BitConverter.ToInt32(b, at + 12);
                    bits = BitConverter.ToInt16(b, at + 22);
                }
                else if (id == "data")
                {
                    dataAt = at + 8;
                    dataLen = len;
                }
                // An odd body is followed by one pad byte, so a length of 5 advances 14 bytes.
                at += 8 + len + (len & 1);
            }
            // At least one full frame of samples is required.
            if (channels < 1 || rate < 1 || bits != 16 || dataAt < 0 || dataLen < 2 * channels)
                throw new InvalidDataException(name + ".wav is not 16-bit PCM with samples");
            float[] data = new float[dataLen / 2];
            // Dividing by 32768 maps -32768..32767 into -1 up to just under 1; samples stay
            // interleaved by channel.
            for (int i = 0; i < data.Length; i++) data[i] = BitConverter.ToInt16(b, dataAt + i * 2) / 32768f;
            // The clip length is in frames, so 1000 stereo samples give 500.
            AudioClip clip = AudioClip.Create(name, data.Length / channels, channels, rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
