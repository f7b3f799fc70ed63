using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine;

namespace BossKit
{
    /// <summary>
    /// A boss's named clips, loaded from its embedded <c>&lt;name&gt;.clips.json</c> and one PNG strip
    /// per clip (<c>&lt;name&gt;.&lt;clip&gt;.png</c>, frames left to right), all packed into one
    /// <see cref="KitArt.Sheet"/> whose strip keys are the clip names.
    /// </summary>
    /// <remarks>
    /// The table is one JSON object: clip name → {"frames": N, "fps": F, "w": W, "h": H,
    /// "loop": bool (optional, false), "events": [...] (optional)}. An event is
    /// {"time": T, "method": M} with an optional "int", "float" or "string" parameter, or
    /// {"time": T, "sound": "CueName"}.
    /// </remarks>
    public sealed class ClipLibrary
    {
        private sealed class Entry
        {
            public float Fps;
            public int[] Order;
            public exSpriteAnimClip Clip;
        }

        private readonly string m_name;
        private readonly Dictionary<string, Entry> m_entries = new Dictionary<string, Entry>();
        // Table order, so All lists the clips as the file does.
        private readonly List<string> m_order = new List<string>();

        public KitArt.Sheet Sheet { get; private set; }
        public string Name { get { return m_name; } }

        private ClipLibrary(string name)
        {
            m_name = name;
            Sheet = new KitArt.Sheet(name);
        }

        /// <summary>Loads and builds the library. Sound events name cues through
        /// <paramref name="soundByName"/>; one it cannot give is left out with a warning.</summary>
        public static ClipLibrary Load(BossContext ctx, string name, Material baseMaterial, Func<string, AudioCue> soundByName)
        {
            if (ctx == null) throw new ArgumentNullException("ctx");
            if (ctx.Assets == null) throw new InvalidOperationException("clip library " + name + " needs the boss plugin's assets");
            var lib = new ClipLibrary(name);
            var pending = new List<KeyValuePair<string, Parsed>>();

            using (JsonDocument doc = JsonDocument.Parse(ctx.Assets.Text(name + ".clips.json")))
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    throw new FormatException(name + ".clips.json is not a JSON object");
                foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                {
                    Parsed c = Parse(ctx, name, p.Name, p.Value, soundByName);
                    Texture2D strip = ctx.Assets.Png(name + "." + p.Name + ".png");
                    // The table's frame size must match the strip, or every frame would be cut wrong.
                    if (strip.width != c.Frames * c.W || strip.height != c.H)
                        throw new FormatException(name + "." + p.Name + ".png is " + strip.width + "x" + strip.height
                            + ", the table says " + c.Frames + " frames of " + c.W + "x" + c.H);
                    lib.Sheet.AddStrip(p.Name, strip, c.Frames);
                    pending.Add(new KeyValuePair<string, Parsed>(p.Name, c));
                }
            }
            lib.Sheet.Build(baseMaterial);
            foreach (var kv in pending)
            {
                var e = new Entry { Fps = kv.Value.Fps };
                e.Clip = lib.Sheet.Clip(kv.Key, kv.Key, e.Fps, kv.Value.Wrap, kv.Value.Events);
                lib.m_entries[kv.Key] = e;
                lib.m_order.Add(kv.Key);
            }
            return lib;
        }

        /// <summary>The clip; an unknown name throws.</summary>
        public exSpriteAnimClip this[string clip]
        {
            get { return Get(clip).Clip; }
        }

        public bool Has(string clip)
        {
            return clip != null && m_entries.ContainsKey(clip);
        }

        /// <summary>The clip's length in seconds.</summary>
        public float Length(string clip)
        {
            return this[clip].length;
        }

        public IEnumerable<exSpriteAnimClip> All
        {
            get { return m_order.Select(n => m_entries[n].Clip); }
        }

        /// <summary>
        /// Cuts the clip again from its strip. A null argument keeps the clip's current value; an
        /// empty event list clears its events. The library hands out the new clip from then on,
        /// so clips taken before stay as they were.
        /// </summary>
        public void Rebuild(string clip, float? fps = null, WrapMode? wrap = null,
                            IEnumerable<exSpriteAnimClip.EventInfo> eventInfos = null, int[] order = null)
        {
            Entry e = Get(clip);
            float f = fps ?? e.Fps;
            WrapMode w = wrap ?? e.Clip.wrapMode;
            // The old events are copied, so the new clip's list is its own.
            IEnumerable<exSpriteAnimClip.EventInfo> events = eventInfos
                ?? (e.Clip.eventInfos != null ? e.Clip.eventInfos.ToList() : null);
            int[] o = order ?? e.Order;
            e.Clip = Sheet.Clip(clip, clip, f, w, events, o);
            e.Fps = f;
            e.Order = o;
        }

        private Entry Get(string clip)
        {
            Entry e;
            if (clip == null || !m_entries.TryGetValue(clip, out e))
                throw new KeyNotFoundException("no clip " + clip + " in clip library " + m_name);
            return e;
        }

        // ---- the table ---------------------------------------------------------------------

        private sealed class Parsed
        {
            public int Frames, W, H;
            public float Fps;
            public WrapMode Wrap;
            public List<exSpriteAnimClip.EventInfo> Events = new List<exSpriteAnimClip.EventInfo>();
        }

        private static Parsed Parse(BossContext ctx, string lib, string clip, JsonElement v, Func<string, AudioCue> soundByName)
        {
            string where = lib + ".clips.json " + clip;
            if (v.ValueKind != JsonValueKind.Object) throw new FormatException(where + " is not an object");
            var c = new Parsed
            {
                Frames = Int(v, "frames", where),
                Fps = Float(v, "fps", where),
                W = Int(v, "w", where),
                H = Int(v, "h", where),
            };
            JsonElement x;
            c.Wrap = v.TryGetProperty("loop", out x) && x.GetBoolean() ? WrapMode.Loop : WrapMode.Once;
            if (!v.TryGetProperty("events", out x)) return c;
            foreach (JsonElement ev in x.EnumerateArray())
            {
                float time = Float(ev, "time", where);
                JsonElement s;
                if (ev.TryGetProperty("sound", out s))
                {
                    string cueName = s.GetString();
                    AudioCue cue = soundByName != null ? soundByName(cueName) : null;
                    // A missing cue leaves the clip silent at that point rather than failing the boss.
                    if (cue == null) ctx.Log.Warn(where + ": no cue " + cueName + ", the sound event at " + time + " is left out");
                    else c.Events.Add(KitArt.Sound(time, cue));
                    continue;
                }
                if (!ev.TryGetProperty("method", out s)) throw new FormatException(where + ": an event has neither method nor sound");
                string method = s.GetString();
                if (ev.TryGetProperty("int", out s)) c.Events.Add(KitArt.Event(time, method, s.GetInt32()));
                else if (ev.TryGetProperty("float", out s)) c.Events.Add(KitArt.Event(time, method, s.GetSingle()));
                else if (ev.TryGetProperty("string", out s)) c.Events.Add(KitArt.Event(time, method, s.GetString()));
                else c.Events.Add(KitArt.Event(time, method));
            }
            return c;
        }

        private static int Int(JsonElement v, string key, string where)
        {
            JsonElement x;
            if (!v.TryGetProperty(key, out x) || x.ValueKind != JsonValueKind.Number)
                throw new FormatException(where + " has no number \"" + key + "\"");
            return x.GetInt32();
        }

        private static float Float(JsonElement v, string key, string where)
        {
            JsonElement x;
            if (!v.TryGetProperty(key, out x) || x.ValueKind != JsonValueKind.Number)
                throw new FormatException(where + " has no number \"" + key + "\"");
            return x.GetSingle();
        }
    }
}
