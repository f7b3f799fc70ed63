/*
 * Builds sprite animation data at runtime and patches it into existing objects. LoadPng decodes an
 * embedded PNG, and Slice or the Sheet grid reader cut it into equal cells. A Sheet appends those
 * cells to one frame list and remembers, for each key, which frame indices belong to it.
 * Sheet.Build packs the whole list into one texture and exAtlas, after which Sheet.Clip turns a
 * key's indices into an exSpriteAnimClip, with optional events made by Event or Sound. SwapClips
 * then uses reflection to walk the components under a GameObject and replace clip references with
 * whatever a caller-supplied map returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LabyrinthBoss
{
    // Sprite-sheet plumbing: PNG resources are loaded, cut into frames, packed into ex2D atlases
    // and turned into animation clips at runtime.
    internal static class Art
    {
        // ---- PNG → Texture2D ------------------------------------------------------------------
        public static Texture2D LoadPng(string resource) {
            // The 2x2 size is a placeholder; LoadImage replaces it with the decoded image's own
            // dimensions.
            var t = new Texture2D(2, 2, TextureFormat.ARGB32, false);
            // A false return from LoadImage means the bytes could not be decoded, and that becomes
            // an exception naming the resource rather than a leftover placeholder texture.
            if (!t.LoadImage(Util.Resource(resource))) {
                throw new FormatException("could not decode " + resource);
            }
            t.filterMode = FilterMode.Point;   // pixel art — never bilinear
            t.wrapMode = TextureWrapMode.Clamp;
            t.name = resource;
            // Keeps the texture from being freed when unused assets are unloaded.
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return t;
        }

        // Splits a horizontal strip into `frames` equal cells, left to right.
        public static List<Texture2D> Slice(Texture2D strip, int frames) {
            // The width must split evenly: 96 px into 4 frames gives 24 px cells, while 100 px
            // into 3 frames, or a frame count of 0, throws instead of dropping leftover columns.
            if (frames < 1 || strip.width % frames != 0) {
                throw new FormatException(strip.name + " is " + strip.width + " px wide, which does not divide into " + frames + " frames");
            }
            int w = strip.width / frames;
            var result = new List<Texture2D>(frames);
            for (int i = 0; i < frames; i++) {
                var cell = new Texture2D(w, strip.height, TextureFormat.ARGB32, false) {
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                };
                // Cell i copies the full-height block starting at x = i * w, so with 24 px cells
                // frame 2 begins at x = 48.
                cell.SetPixels(strip.GetPixels(i * w, 0, w, strip.height));
                // Apply uploads the copied pixels; without it the cell would not show the copied
                // content when rendered.
                cell.Apply();
                result.Add(cell);
            }
            return result;
        }

        // ---- animation events -----------------------------------------------------------------
        // Fires methodName on the sprite owner when the clip reaches `time`.
        public static exSpriteAnimClip.EventInfo Event(float time, string method) => new exSpriteAnimClip.EventInfo {
            time = time, methodName = method,
            paramType = exSpriteAnimClip.EventInfo.ParamType.None,
            msgOptions = SendMessageOptions.DontRequireReceiver,
        };
        /// <summary>
        /// Each overload starts from the parameterless event and switches paramType, so the
        /// receiver gets the matching value field.
        /// </summary>
        public static exSpriteAnimClip.EventInfo Event(float time, string method, int value) {
            var e = Event(time, method); e.paramType = exSpriteAnimClip.EventInfo.ParamType.Int; e.intParam = value; return e;
        }
        public static exSpriteAnimClip.EventInfo Event(float time, string method, float value) {
            var e = Event(time, method); e.paramType = exSpriteAnimClip.EventInfo.ParamType.Float; e.floatParam = value; return e;
        }
        /// <summary>
        /// Sends AnimSound with the cue's GameObject as the object parameter; a null cue yields an
        /// event whose object parameter is null.
        /// </summary>
        public static exSpriteAnimClip.EventInfo Sound(float time, AudioCue cue) {
            var e = Event(time, "AnimSound");
            e.paramType = exSpriteAnimClip.EventInfo.ParamType.Object;
            e.objectParam = cue != null ? cue.gameObject : null;
            return e;
        }

        /// <summary>
        /// Collects frames from several strips or grids into one list and packs them into one
        /// atlas. Build must run after every AddStrip and AddGrid and before Clip, because Clip
        /// stores the Atlas property, which stays null until Build.
        /// </summary>
        public class Sheet
        {
            readonly string m_name;
            readonly List<Texture2D> m_frames = new List<Texture2D>();
            /// <summary>
            /// Maps each key to the indices of its frames within m_frames, in playback order.
            /// </summary>
            readonly Dictionary<string, int[]> m_strips = new Dictionary<string, int[]>();
            public exAtlas Atlas { get; private set; }

            public Sheet(string name) { m_name = name; }

            public void AddStrip(string key, string resource, int frames) {
                var cells = Slice(LoadPng(resource), frames);
                // New cells are appended, so their indices continue from the current count: with 6
                // frames already present, a 4-frame strip gets 6, 7, 8 and 9.
                int firstFrame = m_frames.Count;
                m_frames.AddRange(cells);
                // Reusing a key replaces its index list, but the earlier cells stay in m_frames
                // and are still packed by Build.
                m_strips[key] = Enumerable.Range(firstFrame, frames).ToArray();
            }

            // Row-major `cols` x `rows` grid, first frame top-left.
            public void AddGrid(string key, string resource, int cols, int rows) {
                var tex = LoadPng(resource);
                if (tex.width % cols != 0 || tex.height % rows != 0) {
                    throw new FormatException(resource + " (" + tex.width + "x" + tex.height + ") does not divide into " + cols + "x" + rows + " tiles");
                }
                // For example, a 64x64 sheet read as 2x2 tiles gives 32 px cells.
                int cw = tex.width / cols, ch = tex.height / rows;
                int firstFrame = m_frames.Count;
                // Grid cells read top-left, texture rows read bottom-up.
                for (int row = 0; row < rows; row++) {
                    for (int col = 0; col < cols; col++) {
                        var cell = new Texture2D(cw, ch, TextureFormat.ARGB32, false) {
                            filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                        };
                        // Texture y starts at the bottom, so row 0 reads from y = height - ch; in
                        // the 64 px, 2-row example that is y = 32, the top half.
                        cell.SetPixels(tex.GetPixels(col * cw, tex.height - (row + 1) * ch, cw, ch));
                        cell.Apply();
                        m_frames.Add(cell);
                    }
                }
                m_strips[key] = Enumerable.Range(firstFrame, cols * rows).ToArray();
            }

            /// <summary>
            /// Returns the stored array itself, so callers must not modify it; an unknown key
            /// throws, naming both the key and the sheet.
            /// </summary>
            public int[] Frames(string key) {
                int[] f;
                if (!m_strips.TryGetValue(key, out f)) {
                    throw new KeyNotFoundException("no strip " + key + " in sheet " + m_name);
                }
                return f;
            }

            // Packs every cell into one texture and builds the exAtlas + material, both kept from
            // being unloaded as unused assets.
            public void Build(Material baseMaterial) {
                var tex = new Texture2D(1, 1, TextureFormat.ARGB32, false);
                // 2 px of padding between packed cells.
                var coords = tex.PackTextures(m_frames.ToArray(), 2, 4096, false);
                if (coords == null || coords.Length != m_frames.Count) {
                    throw new InvalidOperationException("PackTextures failed for " + m_name);
                }
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.name = m_name + "_tex";
                tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // UV rects become pixels by multiplying through the texture size; if the packer
                // resized anything the animation would sample neighbours, so verify before trusting it.
                for (int i = 0; i < coords.Length; i++) {
                    // UV width times atlas width gives pixels: a 0.125 UV width on a 256 px atlas
                    // is 32 px, which must match a 32 px frame to within half a pixel.
                    float pw = coords[i].width * tex.width, ph = coords[i].height * tex.height;
                    if (Mathf.Abs(pw - m_frames[i].width) > 0.5f || Mathf.Abs(ph - m_frames[i].height) > 0.5f) {
                        throw new InvalidOperationException(m_name + ": frame " + i + " was resized by the packer");
                    }
                }
                // A copy of the base material, so the original is never touched.
                var mat = new Material(baseMaterial) { name = m_name + "_mat", mainTexture = tex };
                mat.hideFlags = HideFlags.DontUnloadUnusedAsset;

                var atlas = ScriptableObject.CreateInstance<exAtlas>();
                atlas.name = m_name;
                atlas.hideFlags = HideFlags.DontUnloadUnusedAsset;
                atlas.texture = tex;
                atlas.material = mat;
                // Element i corresponds to frame i, so the indices stored in m_strips also serve
                // as atlas element indices.
                atlas.elements = new exAtlas.Element[m_frames.Count];
                for (int i = 0; i < m_frames.Count; i++) {
                    atlas.elements[i] = new exAtlas.Element {
                        name = m_name + "_" + i,
                        originalWidth = m_frames[i].width,
                        originalHeight = m_frames[i].height,
                        trimRect = new Rect(0, 0, m_frames[i].width, m_frames[i].height),
                        coords = coords[i],
                        rotated = false,
                    };
                }
                Atlas = atlas;
            }

            public exSpriteAnimClip Clip(string name, string key, float fps, WrapMode wrap,
                IEnumerable<exSpriteAnimClip.EventInfo> events = null, int[] order = null) {
                // When order is given, it remaps by position in the key's list: frames [10, 11,
                // 12] with order [0, 1, 2, 1] play 10, 11, 12, 11, and an order value past the end
                // of the strip throws.
                int[] frames = Frames(key);
                if (order != null) {
                    frames = order.Select(i => frames[i]).ToArray();
                }
                var clip = ScriptableObject.CreateInstance<exSpriteAnimClip>();
                clip.name = name;
                clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                clip.wrapMode = wrap;
                clip.stopAction = exSpriteAnimClip.StopAction.DoNothing;
                clip.speed = 1f;
                clip.sampleRate = 60f;
                // Every frame lasts 1/fps seconds, so 8 frames at 12 fps make a clip of about
                // 0.667 s.
                float length = frames.Length / fps;
                clip.length = length;
                clip.frameInfos = frames.Select(i => new exSpriteAnimClip.FrameInfo { atlas = Atlas, index = i, length = 1f / fps }).ToList();
                // Events are sorted by time, and each must then lie between 0 and length
                // inclusive, so an event exactly at the end is accepted.
                clip.eventInfos = (events ?? Enumerable.Empty<exSpriteAnimClip.EventInfo>()).OrderBy(e => e.time).ToList();
                foreach (var e in clip.eventInfos) {
                    if (e.time < 0 || e.time > length) {
                        throw new ArgumentOutOfRangeException(name + ": event " + e.methodName + " at " + e.time + " is outside the clip (" + length + " s)");
                    }
                }
                return clip;
            }
        }

        // ---- swapping clips the data files brought ---------------------------------------------
        // Reference identity for the set of already visited objects.
        class RefEq : IEqualityComparer<object> {
            /// <summary>
            /// Both parameters are typed object, so == compares references, which matches
            /// RuntimeHelpers.GetHashCode ignoring any overridden GetHashCode.
            /// </summary>
            public new bool Equals(object a, object b) => a == b;
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }

        // Replaces every exSpriteAnimClip field reachable from the components under root with
        // map(clip) unless map returns null or the same clip, transitively. Walks lists and
        // [Serializable] classes only, never into other Unity objects.
        public static int SwapClips(GameObject root, Func<exSpriteAnimClip, exSpriteAnimClip> map) {
            int n = 0;
            // One seen set is shared across all components, so an object reachable from several
            // components is visited only once.
            var seen = new HashSet<object>(new RefEq());
            foreach (var c in root.GetComponentsInChildren<Component>(true)) {
                if (c == null || c is Transform) {
                    continue;
                }
                // The total counts replaced references; a clip held in two places is counted
                // twice, and map is called for each of them.
                n += Walk(c, map, seen, 0);
            }
            return n;
        }

        static int Walk(object o, Func<exSpriteAnimClip, exSpriteAnimClip> map, HashSet<object> seen, int depth) {
            // Stops on null, past a nesting depth of 7, or on an object already visited, which
            // also breaks reference cycles.
            if (o == null || depth > 7 || !seen.Add(o)) {
                return 0;
            }
            int n = 0;
            // Climbs the type hierarchy one level at a time with DeclaredOnly, so each field is
            // read once, and stops before MonoBehaviour, Component and object, so fields declared
            // on those base types are not inspected.
            for (Type t = o.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Component) && t != typeof(object); t = t.BaseType) {
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)) {
                    if (f.IsStatic || f.IsLiteral) {
                        continue;
                    }
                    var ft = f.FieldType;
                    // Direct clip fields are written back with SetValue on o; o is a class
                    // instance here, so the write reaches the object itself.
                    if (ft == typeof(exSpriteAnimClip)) {
                        var clip = f.GetValue(o) as exSpriteAnimClip;
                        if (clip != null) {
                            var repl = map(clip);
                            if (repl != null && repl != clip) {
                                f.SetValue(o, repl);
                                ++n;
                            }
                        }
                    } else if (typeof(IList).IsAssignableFrom(ft)) {
                        // Arrays and lists both implement IList, and elements are replaced in
                        // place through the indexer, so the field itself needs no write-back.
                        var list = f.GetValue(o) as IList;
                        if (list != null) {
                            for (int i = 0; i < list.Count; ++i) {
                                var el = list[i];
                                if (el is exSpriteAnimClip) {
                                    var clip = (exSpriteAnimClip)el;
                                    var repl = map(clip);
                                    if (repl != null && repl != el) {
                                        list[i] = repl;
                                        ++n;
                                    }
                                } else if (el != null && IsWalkable(el.GetType())) {
                                    n += Walk(el, map, seen, depth + 1);
                                }
                            }
                        }
                    } else if (IsWalkable(ft)) {
                        n += Walk(f.GetValue(o), map, seen, depth + 1);
                    }
                }
            }
            return n;
        }

        // Descend into plain [Serializable] classes only — never into Unity objects or strings.
        static bool IsWalkable(Type t) {
            // IsDefined with inherit false means a subclass is walked only if it carries
            // [Serializable] itself, and IsClass excludes structs.
            return t.IsClass && !typeof(UnityEngine.Object).IsAssignableFrom(t) && t != typeof(string)
                && t.IsDefined(typeof(SerializableAttribute), false);
        }
    }
}
