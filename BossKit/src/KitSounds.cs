/*
 * Builds a boss's sound cues from a table of cue specs, turning each named embedded WAV into an
 * AudioClip and each spec into an AudioCue on its own GameObject. Build validates each spec, reads
 * its files through Wav, then creates the GameObject and hands the clips to Configure, which
 * copies the spec's settings onto the cue. Wav parses the RIFF chunks itself and converts 16-bit
 * samples to floats. A failure anywhere destroys the GameObjects already made and returns an empty
 * CueSet carrying the exception's message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace BossKit
{
    /// <summary>
    /// A boss's own sound cues: one AudioCue per <see cref="CueSpec"/>, its clips read from the
    /// embedded WAV files the spec names (file "X" is the resource "X.wav", 16-bit PCM).
    /// </summary>
    public static class KitSounds
    {
        /// <summary>
        /// Builds every cue under <paramref name="parent"/>. Any failure gives an empty set with
        /// the reason, so the boss runs its vanilla fallback instead of a half-own sound set.
        /// </summary>
        public static CueSet Build(BossContext ctx, CueSpec[] cues, Transform parent)
        {
            if (ctx == null) throw new ArgumentNullException("ctx");
            // A null table is reported as a reason rather than thrown, so the caller can fall back
            // the same way as for a bad file.
            if (cues == null) return new CueSet(null, "no cue table");
            if (ctx.Assets == null) return new CueSet(null, "the boss has no embedded assets");
            var built = new Dictionary<string, AudioCue>();
            var made = new List<GameObject>();
            try
            {
                foreach (CueSpec spec in cues)
                {
                    if (spec == null || string.IsNullOrEmpty(spec.Name)) throw new InvalidDataException("a cue without a name");
                    if (built.ContainsKey(spec.Name)) throw new InvalidDataException("cue " + spec.Name + " is listed twice");
                    if (spec.Files == null || spec.Files.Length == 0) throw new InvalidDataException("cue " + spec.Name + " names no file");
                    var clips = new List<AudioClip>();
                    // Every file of a cue is decoded before its GameObject exists, so a bad WAV
                    // throws before anything for that cue is created.
                    foreach (string file in spec.Files)
                        clips.Add(Wav(ctx.Assets, file));
                    var go = new GameObject(spec.Name);
                    // The object is recorded before parenting and configuring, so the catch below
                    // destroys it too if a later step throws.
                    made.Add(go);
                    if (parent != null) go.transform.SetParent(parent, false);
                    AudioCue cue = go.AddComponent<AudioCue>();
                    Configure(cue, spec, clips);
                    built[spec.Name] = cue;
                }
            }
            catch (Exception e)
            {
                // Nothing half-built stays behind.
                foreach (GameObject go in made) UnityEngine.Object.Destroy(go);
                return new CueSet(null, e.Message);
            }
            ctx.Log.Info(built.Count + " own sound cues loaded");
            return new CueSet(built, null);
        }

        private static void Configure(AudioCue cue, CueSpec spec, List<AudioClip> clips)
        {
            cue.m_clips = clips.ToArray();
            cue.m_volume = spec.Volume;
            cue.m_pitchMin = spec.PitchMin;
            cue.m_pitchMax = spec.PitchMax;
            cue.m_clipVolumeMin = spec.ClipVolumeMin;
            cue.m_clipVolumeMax = spec.ClipVolumeMax;
            cue.m_startDelay = spec.StartDelay;
            cue.m_shakeTime = spec.ShakeTime;
            cue.m_shakeType = spec.ShakeType;
            cue.m_priority = spec.Priority;
            cue.m_noDuplicateTime = spec.NoDuplicateTime;
        }

        /// <summary>Reads a RIFF/WAVE 16-bit PCM file into an AudioClip named after it.</summary>
        private static AudioClip Wav(BossAssets assets, string file)
        {
            string res = file + ".wav";
            byte[] b = assets.Bytes(res);
            // The first 12 bytes are the RIFF tag, the overall length (unread here) and the WAVE
            // tag.
            if (b.Length < 12 || Tag(b, 0) != "RIFF" || Tag(b, 8) != "WAVE")
                throw new InvalidDataException(res + " is not a RIFF/WAVE file");
            int channels = 0, rate = 0, bits = 0, dataAt = -1, dataLen = 0;
            // Chunks follow the 12-byte header, each an id, a length and a body padded to even.
            for (int at = 12; at + 8 <= b.Length; )
            {
                string id = Tag(b, at);
                int len = BitConverter.ToInt32(b, at + 4);
                int body = at + 8;
                // A negative length, or one running past the end, is cut to the bytes left, so a
                // truncated file is read up to its end.
                if (len < 0 || body + len > b.Length) len = b.Length - body;
                // A fmt chunk shorter than 16 bytes is skipped, which later surfaces as "no fmt
                // chunk".
                if (id == "fmt " && len >= 16)
                {
                    int format = BitConverter.ToInt16(b, body);
                    // Format 1 is uncompressed PCM; the channel count, sample rate and bits per
                    // sample sit at offsets 2, 4 and 14 of the chunk.
                    if (format != 1) throw new InvalidDataException(res + " is not PCM (format " + format + ")");
                    channels = BitConverter.ToInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToInt16(b, body + 14);
                }
                else if (id == "data")
                {
                    dataAt = body;
                    // With several data chunks, the last one is used.
                    dataLen = len;
                }
                // Odd lengths skip a pad byte: a chunk at 12 with length 17 moves the next one to
                // 12 + 8 + 17 + 1 = 38.
                at = body + len + (len & 1);
            }
            if (channels < 1 || rate < 1) throw new InvalidDataException(res + " has no fmt chunk");
            if (bits != 16) throw new InvalidDataException(res + " is " + bits + "-bit, not 16-bit");
            if (dataAt < 0) throw new InvalidDataException(res + " has no data chunk");
            int samples = dataLen / 2;
            // A trailing partial frame is dropped: 10 data bytes in stereo give 5 samples, 2
            // frames and 4 floats.
            int frames = samples / channels;
            if (frames < 1) throw new InvalidDataException(res + " holds no samples");
            var data = new float[frames * channels];
            for (int i = 0; i < data.Length; i++)
                data[i] = BitConverter.ToInt16(b, dataAt + i * 2) / 32768f;
            AudioClip clip = AudioClip.Create(file, frames, channels, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        private static string Tag(byte[] b, int at)
        {
            // Fewer than four bytes left yields an empty tag, so the comparisons fail instead of
            // reading past the array.
            return at + 4 <= b.Length ? Encoding.ASCII.GetString(b, at, 4) : string.Empty;
        }
    }
}
