/*
 * KitArt cuts textures into frames, packs them into a new atlas, cuts sprite animation clips from
 * that atlas, and places the frames in the world as sprites. A Sheet goes through two phases.
 * AddStrip and AddGrid fill its frame list, Build packs that list once into an atlas, and only
 * after that can Clip and CreateSprite use it. SwapClips walks every component under a GameObject
 * by reflection and passes each clip reference through a mapping function. The sound helpers use
 * that walk to find clips, to replace clips with silent copies, and to decide where an
 * AudioCueSource receiver has to be added.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BossKit
{
    /// <summary>Cutting and building the art a boss carries: strips sliced into frames, original atlases built for
    /// them, clips cut, props put in the world as depth-sorted sprites.</summary>
    public static class KitArt
    {
        /// <summary>Cuts one strip into <paramref name="frames"/> equal columns. The caller owns the result.</summary>
        public static List<Texture2D> Slice(Texture2D strip, int frames)
        {
            // The frames < 1 test comes before the modulo, so a zero count never reaches the
            // division. For example, a 96 px strip cut into 4 frames gives 24 px columns, while
            // cutting it into 5 frames throws.
            if (frames < 1 || strip.width % frames != 0)
            {
                throw new FormatException(strip.name + " is " + strip.width + " px wide, which does not divide into " + frames + " frames");
            }
            // This is the column width in pixels. Each frame keeps the strip's full height.
            int w = strip.width / frames;
            var cut = new List<Texture2D>(frames);
            for (int i = 0; i < frames; i++)
            {
                // Each frame is a new uncompressed texture without mipmaps. Point filtering and
                // clamping stop neighbouring texels from blending into the frame's edges.
                var frame = new Texture2D(w, strip.height, TextureFormat.ARGB32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                // Column i starts at x = i * w. With w = 24, column 2 reads x 48 to 71 over the
                // whole height.
                frame.SetPixels(strip.GetPixels(i * w, 0, w, strip.height));
                // Apply uploads the pixels that SetPixels wrote. Without it, the GPU copy of the
                // frame would not show them.
                frame.Apply();
                cut.Add(frame);
            }
            return cut;
        }

        /// <summary>The material of a loaded vanilla sprite, the base for a sheet's atlas material.</summary>
        public static Material MaterialOf(string prefabName)
        {
            // A null prefab and a prefab without an atlas material are both reported as errors
            // rather than returned as null.
            var prefab = Util.Prefab(prefabName);
            if (prefab == null)
            {
                throw new InvalidOperationException("prefab " + prefabName + " is not loaded");
            }
            // Only the prefab's root object is searched for the exSprite.
            var sprite = prefab.GetComponent<exSprite>();
            if (sprite == null || sprite.atlas == null || sprite.atlas.material == null)
            {
                throw new InvalidOperationException(prefabName + " has no exSprite atlas material");
            }
            // The atlas's own material object is returned. Build makes its own Material from it,
            // so building a sheet does not change this one.
            return sprite.atlas.material;
        }

        // --------------------------------------------------------------------------------------------------------
        // Cutting a sheet
        // --------------------------------------------------------------------------------------------------------

        /// <summary>One boss sheet: strips cut into frames, built into ONE original atlas, clips cut from the
        /// frames.</summary>
        public sealed class Sheet
        {
            /// <summary>
            /// Atlas stays null until Build runs. CheckOpen, Build, Clip and CreateSprite all use
            /// that null as the "not built yet" test.
            /// </summary>
            public exAtlas Atlas { get; private set; }
            public string Name { get { return m_name; } }

            private readonly string m_name;
            /// <summary>
            /// Every frame is stored here in the order it was added. A frame's index in this list
            /// is also its element index in the built atlas.
            /// </summary>
            private readonly List<Texture2D> m_frames = new List<Texture2D>();
            /// <summary>
            /// Maps each strip key to the indices of its frames in m_frames.
            /// </summary>
            private readonly Dictionary<string, int[]> m_strips = new Dictionary<string, int[]>();

            public Sheet(string name)
            {
                m_name = name;
            }

            /// <summary>
            /// Adding is refused once the sheet is built, because frames added afterwards would
            /// have no element in the packed atlas. A repeated key is also refused, because it
            /// would overwrite the earlier strip's index list.
            /// </summary>
            private void CheckOpen(string key)
            {
                if (Atlas != null)
                {
                    throw new InvalidOperationException("sheet " + m_name + " is already built; cannot add " + key);
                }
                if (m_strips.ContainsKey(key))
                {
                    throw new ArgumentException("sheet " + m_name + " already has a strip " + key);
                }
            }

            /// <summary>Cuts a strip into columns and keeps it as <paramref name="key"/>'s frames.</summary>
            public void AddStrip(string key, Texture2D strip, int frames)
            {
                CheckOpen(key);
                // The strip is sliced before anything is stored, so a width that does not divide
                // leaves the sheet unchanged.
                var cut = KitArt.Slice(strip, frames);
                // New frames are appended after the existing ones. If the sheet already holds 10
                // frames and a 4-frame strip is added, the key gets indices 10, 11, 12 and 13.
                int first = m_frames.Count;
                m_frames.AddRange(cut);
                m_strips[key] = Enumerable.Range(first, frames).ToArray();
            }

            /// <summary>The usual case: the strip is a logical name in the asset pack.</summary>
            public void AddStrip(string key, BossAssets assets, string logicalName, int frames)
            {
                // The strip is loaded through the asset pack, and the same checks as the texture
                // overload apply.
                AddStrip(key, assets.Png(logicalName), frames);
            }

            /// <summary>Cuts a grid of equal tiles (left to right, TOP row first) and keeps it as
            /// <paramref name="key"/>'s frames.</summary>
            public void AddGrid(string key, BossAssets assets, string logicalName, int cols, int rows)
            {
                CheckOpen(key);
                // The image is loaded before its size is checked, so a bad cols or rows value is
                // only reported after the load.
                var image = assets.Png(logicalName);
                if (cols < 1 || rows < 1 || image.width % cols != 0 || image.height % rows != 0)
                {
                    throw new FormatException(logicalName + " (" + image.width + "x" + image.height +
                        ") does not divide into " + cols + "x" + rows + " tiles");
                }
                // Tile size in pixels. Example: a 128x64 image cut into 4x2 tiles gives 32x32
                // tiles.
                int w = image.width / cols, h = image.height / rows;
                int first = m_frames.Count;
                for (int row = 0; row < rows; row++) // row 0 is the TOP row: image rows count from the bottom
                {
                    for (int col = 0; col < cols; col++)
                    {
                        var f = new Texture2D(w, h, TextureFormat.ARGB32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                        // GetPixels counts y from the bottom, so row r starts at y = height - (r +
                        // 1) * h. For a 64 px image with h = 32, row 0 reads from y 32 (the top
                        // half) and row 1 reads from y 0.
                        f.SetPixels(image.GetPixels(col * w, image.height - (row + 1) * h, w, h));
                        f.Apply();
                        m_frames.Add(f);
                    }
                }
                // Tiles are stored row by row from the top, so in a 4x2 grid index 4 is the first
                // tile of the lower row.
                m_strips[key] = Enumerable.Range(first, cols * rows).ToArray();
            }

            /// <summary>
            /// Returns the stored array itself, not a copy, so writing to it changes the strip.
            /// Clip and CreateSprite treat these values as atlas element indices.
            /// </summary>
            public int[] Frames(string key)
            {
                int[] frames;
                if (!m_strips.TryGetValue(key, out frames))
                {
                    throw new KeyNotFoundException("no strip " + key + " in sheet " + m_name);
                }
                return frames;
            }

            public bool Has(string key)
            {
                return m_strips.ContainsKey(key);
            }

            /// <summary>Packs every frame of the sheet into one atlas texture on a copy of
            /// <paramref name="baseMaterial"/>. Frames must keep their sizes; a frame the packer resized is an error.
            /// Padding is two pixels.</summary>
            public void Build(Material baseMaterial)
            {
                if (Atlas != null)
                {
                    throw new InvalidOperationException("sheet " + m_name + " is already built");
                }
                if (baseMaterial == null)
                {
                    throw new ArgumentNullException("baseMaterial", "sheet " + m_name + " needs a base material");
                }
                if (m_frames.Count == 0)
                {
                    throw new InvalidOperationException("sheet " + m_name + " has no frames");
                }

                // The 1x1 texture is only a starting point. PackTextures replaces its size and
                // pixels with the packed atlas. The packing uses 2 px padding, a 4096 px maximum
                // size, and leaves the atlas readable.
                var tex = new Texture2D(1, 1, TextureFormat.ARGB32, false);
                var coords = tex.PackTextures(m_frames.ToArray(), 2, 4096, false);
                // A null result or a rect count that differs from the frame count means some frame
                // has no place in the atlas, so the build stops here.
                if (coords == null || coords.Length != m_frames.Count)
                {
                    throw new InvalidOperationException("PackTextures failed for " + m_name);
                }
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.name = m_name + "_tex";
                // DontUnloadUnusedAsset keeps the texture alive through unused-asset unloads while
                // nothing in a scene references it.
                tex.hideFlags = HideFlags.DontUnloadUnusedAsset;

                for (int i = 0; i < coords.Length; i++)
                {
                    // The coords are normalized UV rects, so multiplying by the atlas size gives
                    // pixels. A 24x32 frame in a 512x256 atlas has a width of 0.046875 and a
                    // height of 0.125. When the frames do not fit in 4096 px, the packer shrinks
                    // them, and this check catches it.
                    float w = coords[i].width * tex.width;
                    float h = coords[i].height * tex.height;
                    if (Mathf.Abs(w - m_frames[i].width) > 0.5f || Mathf.Abs(h - m_frames[i].height) > 0.5f)
                    {
                        throw new InvalidOperationException(m_name + ": frame " + i + " was resized by the packer");
                    }
                }

                // The base material is copied rather than changed, so its main texture stays as it
                // was.
                var material = new Material(baseMaterial) { name = m_name + "_mat", mainTexture = tex, hideFlags = HideFlags.DontUnloadUnusedAsset };
                var atlas = ScriptableObject.CreateInstance<exAtlas>();
                atlas.name = m_name;
                atlas.hideFlags = HideFlags.DontUnloadUnusedAsset;
                atlas.texture = tex;
                atlas.material = material;
                // There is one element per frame, in the same order as m_frames, which is why the
                // strip indices can be passed directly as atlas indices.
                atlas.elements = new exAtlas.Element[m_frames.Count];
                for (int i = 0; i < m_frames.Count; i++)
                {
                    atlas.elements[i] = new exAtlas.Element
                    {
                        name = m_name + "_" + i,
                        originalWidth = m_frames[i].width,
                        originalHeight = m_frames[i].height,
                        trimRect = new Rect(0f, 0f, m_frames[i].width, m_frames[i].height),
                        coords = coords[i],
                        rotated = false
                    };
                }
                Atlas = atlas;
            }

            /// <summary>Cuts a clip out of one of the sheet's strips, optionally in the frame order given by
            /// <paramref name="order"/>. fps is frames per second, not seconds per frame. Events are sorted by time
            /// and must lie within the clip.</summary>
            public exSpriteAnimClip Clip(string clipName, string key, float fps, WrapMode wrap, IEnumerable<exSpriteAnimClip.EventInfo> events = null, int[] order = null)
            {
                // Clip frames point into Atlas, so the sheet has to be built first.
                if (Atlas == null)
                {
                    throw new InvalidOperationException("sheet " + m_name + " must be built before cutting clip " + clipName);
                }
                // A zero or negative fps is refused because both the clip length and the frame
                // length divide by it.
                if (fps <= 0f)
                {
                    throw new ArgumentOutOfRangeException("fps", clipName + ": fps must be positive");
                }
                // An unknown key throws KeyNotFoundException from Frames.
                int[] frames = Frames(key);
                if (order != null)
                {
                    // Every order entry is checked before any remapping, so a bad entry throws
                    // without building a partial clip.
                    foreach (int o in order)
                    {
                        if (o < 0 || o >= frames.Length)
                        {
                            throw new ArgumentOutOfRangeException("order", clipName + ": frame " + o + " is outside strip " + key + " (" + frames.Length + " frames)");
                        }
                    }
                    // Order entries are positions within the strip, not sheet indices, and repeats
                    // are allowed. With strip indices {10,11,12,13} and order {0,2,2,1}, the clip
                    // plays atlas frames 10, 12, 12, 11.
                    frames = order.Select(i => frames[i]).ToArray();
                }

                var clip = ScriptableObject.CreateInstance<exSpriteAnimClip>();
                clip.name = clipName;
                clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                clip.wrapMode = wrap;
                clip.stopAction = exSpriteAnimClip.StopAction.DoNothing;
                clip.speed = 1f;
                // The sample rate is fixed at 60. The timing of each frame comes from its own
                // length below.
                clip.sampleRate = 60f;
                // Example: 4 frames at 8 fps give a 0.5 s clip in which every frame lasts 0.125 s.
                float length = frames.Length / fps;
                clip.length = length;
                clip.frameInfos = frames.Select(i => new exSpriteAnimClip.FrameInfo { atlas = Atlas, index = i, length = 1f / fps }).ToList();
                // Null events are dropped here, which is how a null from Sound is skipped. The
                // rest are sorted by time, ascending.
                clip.eventInfos = (events ?? Enumerable.Empty<exSpriteAnimClip.EventInfo>())
                    .Where(e => e != null)
                    .OrderBy(e => e.time)
                    .ToList();
                foreach (var e in clip.eventInfos)
                {
                    // The 0.0001 s tolerance keeps an event placed exactly at the clip's end from
                    // failing because of float rounding.
                    if (e.time < 0f || e.time > length + 0.0001f)
                    {
                        throw new ArgumentOutOfRangeException(clipName + ": event " + e.methodName + " at " + e.time + " is outside the clip (" + length + " s)");
                    }
                }
                return clip;
            }
        }

        // --------------------------------------------------------------------------------------------------------
        // Events and sounds
        // --------------------------------------------------------------------------------------------------------

        private const string SoundMethod = "AnimSound";

        /// <summary>A clip event calling <paramref name="method"/> without a parameter; a missing receiver is not an
        /// error.</summary>
        public static exSpriteAnimClip.EventInfo Event(float time, string method)
        {
            // Because of DontRequireReceiver, an event that nothing on the object handles is
            // dropped without an error.
            return new exSpriteAnimClip.EventInfo
            {
                time = time,
                methodName = method,
                paramType = exSpriteAnimClip.EventInfo.ParamType.None,
                msgOptions = SendMessageOptions.DontRequireReceiver
            };
        }

        /// <summary>
        /// Starts from the parameterless event and only switches the parameter type and value, so
        /// time, method and receiver options stay the same.
        /// </summary>
        public static exSpriteAnimClip.EventInfo Event(float time, string method, int value)
        {
            var e = Event(time, method);
            e.paramType = exSpriteAnimClip.EventInfo.ParamType.Int;
            e.intParam = value;
            return e;
        }

        public static exSpriteAnimClip.EventInfo Event(float time, string method, float value)
        {
            var e = Event(time, method);
            e.paramType = exSpriteAnimClip.EventInfo.ParamType.Float;
            e.floatParam = value;
            return e;
        }

        public static exSpriteAnimClip.EventInfo Event(float time, string method, string value)
        {
            var e = Event(time, method);
            e.paramType = exSpriteAnimClip.EventInfo.ParamType.String;
            // A null string becomes empty, so the event always carries a non-null string
            // parameter.
            e.stringParam = value ?? string.Empty;
            return e;
        }

        /// <summary>A sound event playing <paramref name="cue"/>; null when there is no cue, which Clip skips.</summary>
        public static exSpriteAnimClip.EventInfo Sound(float time, AudioCue cue)
        {
            // Returning null instead of throwing lets callers pass an optional cue straight into a
            // Clip event list.
            if (cue == null)
            {
                return null;
            }
            var e = Event(time, SoundMethod);
            e.paramType = exSpriteAnimClip.EventInfo.ParamType.Object;
            // The cue is passed as its GameObject. IsSoundEvent recognises these events by method
            // name alone, not by their parameter.
            e.objectParam = cue.gameObject;
            return e;
        }

        /// <summary>Replaces every clip referenced by the components under <paramref name="root"/> (fields, lists and
        /// nested serializable objects) with what <paramref name="map"/> returns. Returns the number of swaps.</summary>
        public static int SwapClips(GameObject root, Func<exSpriteAnimClip, exSpriteAnimClip> map)
        {
            // One seen set is shared across every component, so an object reachable from two
            // components is walked only once.
            int swapped = 0;
            var seen = new HashSet<object>(new RefEq());
            // Inactive children are included. Transforms are skipped because they hold no clip
            // fields to walk.
            foreach (var component in root.GetComponentsInChildren<Component>(true))
            {
                if (component != null && !(component is Transform))
                {
                    swapped += Walk(component, map, seen, 0);
                }
            }
            return swapped;
        }

        private static int Walk(object o, Func<exSpriteAnimClip, exSpriteAnimClip> map, HashSet<object> seen, int depth)
        {
            // The walk stops at null, at nesting deeper than 7 levels, or at an object already
            // visited. That last check is what ends reference cycles.
            if (o == null || depth > 7 || !seen.Add(o))
            {
                return 0;
            }
            int swapped = 0;
            // Each type in the chain is read with DeclaredOnly, which picks up private fields of
            // base classes too. The climb stops before MonoBehaviour, Component and object, so
            // engine base-class fields are never walked.
            for (var type = o.GetType(); type != null && type != typeof(MonoBehaviour) && type != typeof(Component) && type != typeof(object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (field.IsStatic || field.IsLiteral)
                    {
                        continue;
                    }
                    var fieldType = field.FieldType;
                    if (fieldType == typeof(exSpriteAnimClip))
                    {
                        var clip = field.GetValue(o) as exSpriteAnimClip;
                        if (clip != null)
                        {
                            var swap = map(clip);
                            // When map returns null or the same clip, the field is left as it is
                            // and nothing is counted.
                            if (swap != null && swap != clip)
                            {
                                field.SetValue(o, swap);
                                swapped++;
                            }
                        }
                    }
                    else if (typeof(IList).IsAssignableFrom(fieldType))
                    {
                        var list = field.GetValue(o) as IList;
                        if (list == null)
                        {
                            continue;
                        }
                        for (int i = 0; i < list.Count; i++)
                        {
                            object item = list[i];
                            if (item is exSpriteAnimClip)
                            {
                                var swap = map((exSpriteAnimClip)item);
                                if (swap != null && !ReferenceEquals(swap, item))
                                {
                                    list[i] = swap;
                                    swapped++;
                                }
                            }
                            else if (item != null && IsWalkable(item.GetType()))
                            {
                                swapped += Walk(item, map, seen, depth + 1);
                            }
                        }
                    }
                    else if (IsWalkable(fieldType))
                    {
                        swapped += Walk(field.GetValue(o), map, seen, depth + 1);
                    }
                }
            }
            return swapped;
        }

        private static bool IsWalkable(Type t)
        {
            // A type is only walkable if it is a reference type, not a Unity object, not a string,
            // and marked Serializable. Structs are never walked.
            return t.IsClass && !typeof(UnityEngine.Object).IsAssignableFrom(t) && t != typeof(string) && t.IsDefined(typeof(SerializableAttribute), false);
        }

        /// <summary>Swaps every clip with sound events under <paramref name="root"/> for a silent copy named
        /// <paramref name="namePrefix"/> + the clip's name. Returns the number of swaps.</summary>
        public static int StripSoundEvents(GameObject root, string namePrefix)
        {
            // The copies dictionary is shared for the whole call, so a clip referenced from
            // several places maps to one silent copy. Every reference that gets replaced still
            // adds to the count.
            var copies = new Dictionary<exSpriteAnimClip, exSpriteAnimClip>();
            return SwapClips(root, clip => WithoutSoundEvents(clip, namePrefix, copies));
        }

        private static bool IsSoundEvent(exSpriteAnimClip.EventInfo e)
        {
            return e != null && e.methodName == SoundMethod;
        }

        private static exSpriteAnimClip WithoutSoundEvents(exSpriteAnimClip clip, string prefix, Dictionary<exSpriteAnimClip, exSpriteAnimClip> copies)
        {
            // A clip without sound events comes back unchanged, so SwapClips does not count it.
            if (!HasSoundEvents(clip))
            {
                return clip;
            }
            exSpriteAnimClip copy;
            if (!copies.TryGetValue(clip, out copy))
            {
                // The copy is an instance of the original. Sound events are removed only from the
                // copy's event list, and its name gets the prefix.
                copy = UnityEngine.Object.Instantiate(clip);
                copy.name = prefix + clip.name;
                copy.hideFlags = HideFlags.DontUnloadUnusedAsset;
                copy.eventInfos.RemoveAll(IsSoundEvent);
                copies[clip] = copy;
            }
            return copy;
        }

        /// <summary>Clones a vanilla prefab under the boss's holder with the sound events of its clips removed.</summary>
        public static GameObject CloneSilent(BossContext ctx, string prefabName, string newName)
        {
            // newName is both the clone's name and the prefix for its silent clip copies.
            var clone = KitTemplates.Clone(prefabName, newName, ctx.Holder);
            StripSoundEvents(clone, newName);
            return clone;
        }

        public static bool HasSoundEvents(exSpriteAnimClip clip)
        {
            if (clip != null && clip.eventInfos != null)
            {
                // Only events that call AnimSound count. A clip with a null event list has no
                // sound events.
                return clip.eventInfos.Any(IsSoundEvent);
            }
            return false;
        }

        /// <summary>The AudioCueSource that plays a clip's sound events, added silent and empty when missing.</summary>
        public static AudioCueSource EnsureSoundReceiver(GameObject go, out bool added)
        {
            // added is false on every path except the one that creates a new receiver. A null
            // object gives null.
            added = false;
            if (go == null)
            {
                return null;
            }
            var source = go.GetComponent<AudioCueSource>();
            if (source == null)
            {
                // A newly added receiver starts with no cues, plays nothing on spawn, and does not
                // stop its sounds when destroyed.
                source = go.AddComponent<AudioCueSource>();
                source.m_playOnSpawn = null;
                source.m_stopOnDestroy = false;
                source.m_cues = new List<AudioCue>();
                added = true;
            }
            return source;
        }

        public static AudioCueSource EnsureSoundReceiver(GameObject go)
        {
            bool added;
            return EnsureSoundReceiver(go, out added);
        }

        internal static HashSet<exSpriteAnimClip> ClipsUnder(GameObject root)
        {
            var set = new HashSet<exSpriteAnimClip>();
            if (root != null)
            {
                // SwapClips is used here only as a visitor. The mapping returns every clip
                // unchanged, so nothing is replaced, and the set removes duplicates.
                SwapClips(root, c =>
                {
                    set.Add(c);
                    return c;
                });
            }
            return set;
        }

        /// <summary>Adds a sound receiver to every animation under <paramref name="root"/> that carries a non-vanilla
        /// clip with sound events, silencing the vanilla clips first so they do not start playing too. Returns the
        /// number of receivers added.</summary>
        internal static int AddReceiversForKitSounds(GameObject root, HashSet<exSpriteAnimClip> vanillaClips, string namePrefix)
        {
            if (root == null)
            {
                return 0;
            }
            var receivers = new List<GameObject>();
            foreach (var anim in root.GetComponentsInChildren<exSpriteAnimation>(true))
            {
                // Animations that already have a receiver are skipped, because their sound events
                // play already.
                if (anim == null || anim.GetComponent<AudioCueSource>() != null || anim.animations == null)
                {
                    continue;
                }
                // A null vanillaClips set means every clip counts as non-vanilla. One such clip
                // with sound events is enough to mark the object.
                if (anim.animations.Any(c => c != null && (vanillaClips == null || !vanillaClips.Contains(c)) && HasSoundEvents(c)))
                {
                    receivers.Add(anim.gameObject);
                }
            }
            // When nothing needs a receiver, the vanilla clips are not silenced either, and the
            // hierarchy is left untouched.
            if (receivers.Count == 0)
            {
                return 0;
            }
            // Silencing runs before any receiver is added, so that once a receiver exists the
            // vanilla sound events are gone. This covers the whole root, not just the marked
            // objects.
            SilenceVanillaClips(root, vanillaClips, namePrefix);
            foreach (var go in receivers)
            {
                EnsureSoundReceiver(go);
            }
            return receivers.Count;
        }

        internal static int SilenceVanillaClips(GameObject root, HashSet<exSpriteAnimClip> vanillaClips, string namePrefix)
        {
            if (root == null || vanillaClips == null || vanillaClips.Count == 0)
            {
                return 0;
            }
            var copies = new Dictionary<exSpriteAnimClip, exSpriteAnimClip>();
            // Only clips in the vanilla set are replaced. Every other clip is returned unchanged,
            // so it is neither copied nor counted.
            return SwapClips(root, c => vanillaClips.Contains(c) ? WithoutSoundEvents(c, namePrefix, copies) : c);
        }

        // --------------------------------------------------------------------------------------------------------
        // Trap clips and playback
        // --------------------------------------------------------------------------------------------------------

        /// <summary>The six states a trap's clips cover.</summary>
        public static readonly string[] TrapStates = { "inactive", "activate", "active", "action", "deactivate", "greyedOut" };

        // Default rate of each state, in the order of TrapStates.
        private static readonly float[] TrapStateFps = { 4f, 8f, 6f, 10f, 8f, 6f };

        /// <summary>The six trap state clips of one TrapBase, cut from a sheet: '&lt;clipPrefix&gt;_&lt;state&gt;' from
        /// the strip '&lt;clipPrefix&gt;_&lt;state&gt;' when the sheet has it, else from the bare state strip.
        /// inactive and active are WrapMode.Loop and the others are Once. fps defaults to TrapStateFps.</summary>
        public static Dictionary<string, exSpriteAnimClip> TrapStateClips(Sheet sheet, string clipPrefix, float[] fps = null)
        {
            return TrapStateClips(sheet, clipPrefix, fps, null);
        }

        /// <summary>The same six clips, with a trap's action events put onto the action state ONLY. Pass null for a
        /// trap whose action has no events.</summary>
        public static Dictionary<string, exSpriteAnimClip> TrapStateClips(Sheet sheet, string clipPrefix, float[] fps, IEnumerable<exSpriteAnimClip.EventInfo> actionEvents)
        {
            if (sheet == null)
            {
                throw new ArgumentNullException("sheet");
            }
            // A custom fps array must have one entry per state. A null array uses TrapStateFps.
            if (fps != null && fps.Length != TrapStates.Length)
            {
                throw new ArgumentException("TrapStateClips needs " + TrapStates.Length + " fps values");
            }
            var clips = new Dictionary<string, exSpriteAnimClip>();
            for (int i = 0; i < TrapStates.Length; i++)
            {
                string state = TrapStates[i];
                // Example: with prefix "saw", the action clip uses strip "saw_action" when the
                // sheet has it, else "action". Either way the clip is named "saw_action".
                string key = sheet.Has(clipPrefix + "_" + state) ? clipPrefix + "_" + state : state;
                // Only inactive and active loop. The other four states play once.
                bool loops = state == "inactive" || state == "active";
                clips[state] = sheet.Clip(
                    clipPrefix + "_" + state,
                    key,
                    fps != null ? fps[i] : TrapStateFps[i],
                    loops ? WrapMode.Loop : WrapMode.Once,
                    state == "action" ? actionEvents : null);
            }
            return clips;
        }

        /// <summary>A machine's six clips out of a clip library's '&lt;station&gt;_&lt;state&gt;' clips.</summary>
        public static Dictionary<string, exSpriteAnimClip> TrapStateClips(ClipLibrary lib, string station)
        {
            if (lib == null)
            {
                throw new ArgumentNullException("lib");
            }
            var clips = new Dictionary<string, exSpriteAnimClip>();
            foreach (var state in TrapStates)
            {
                // Each clip is looked up with the key "<station>_<state>" through the library's
                // indexer.
                clips[state] = lib[station + "_" + state];
            }
            return clips;
        }

        // --------------------------------------------------------------------------------------------------------
        // Props and animation
        // --------------------------------------------------------------------------------------------------------

        /// <summary>One frame of the sheet as a world-space sprite at a whole-pixel position, matching a parent Room's
        /// hidden state. <paramref name="depthSorted"/> adds a DepthHandler with the given height offset.</summary>
        public static exSprite CreateSprite(Transform parent, Sheet sheet, string key, int frame, Vector3 world, exPlane.Anchor anchor = exPlane.Anchor.BotCenter, bool depthSorted = true, float heightOffset = 0f)
        {
            if (sheet == null || sheet.Atlas == null)
            {
                throw new InvalidOperationException("CreateSprite needs a built sheet");
            }
            // An unknown key throws from Frames. The frame number is a position within the strip
            // and is checked against its length.
            int[] strip = sheet.Frames(key);
            if (frame < 0 || frame >= strip.Length)
            {
                throw new ArgumentOutOfRangeException("frame", key + " has " + strip.Length + " frames");
            }

            var go = new GameObject(sheet.Name + "_" + key);
            if (parent != null)
            {
                // With worldPositionStays false the object keeps a local identity transform, but
                // the line below sets its world position anyway.
                go.transform.SetParent(parent, false);
            }
            // Sprites sit on whole pixels.
            go.transform.position = new Vector3(Mathf.Round(world.x), Mathf.Round(world.y), 0f);
            // The mesh components are added before exSprite so that the sprite has a filter and a
            // renderer to draw through.
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            var sprite = go.AddComponent<exSprite>();
            sprite.anchor = anchor;
            // strip[frame] converts the position within the strip into the sheet-wide atlas
            // element index.
            sprite.SetSprite(sheet.Atlas, strip[frame], false);

            if (depthSorted)
            {
                var depth = go.AddComponent<DepthHandler>();
                // The public offset and the reflected final offset are both set so they match.
                // When that field cannot be found, only the public one changes.
                depth.m_heightOffset = heightOffset;
                if (sFinalHeight != null)
                {
                    sFinalHeight.SetValue(depth, heightOffset);
                }
            }
            // GetComponentInParent starts at the parent itself, so a sprite placed directly under
            // a Room matches that Room.
            var room = parent != null ? parent.GetComponentInParent<Room>() : null;
            if (room != null)
            {
                KitRoom.MatchHidden(room, go);
            }
            return sprite;
        }

        /// <summary>exSpriteAnimation over the given clips with <paramref name="defaultClip"/> as its default clip,
        /// played when <paramref name="play"/> is set.</summary>
        public static exSpriteAnimation Animate(exSprite sprite, IEnumerable<exSpriteAnimClip> clips, exSpriteAnimClip defaultClip = null, bool play = true)
        {
            var anim = sprite.GetComponent<exSpriteAnimation>();
            if (anim == null)
            {
                anim = sprite.gameObject.AddComponent<exSpriteAnimation>();
            }
            var given = new List<exSpriteAnimClip>();
            if (clips != null)
            {
                given.AddRange(clips.Where(c => c != null));
            }
            if (defaultClip != null)
            {
                given.Add(defaultClip);
            }

            // Clips with sound events need an AudioCueSource on the same object. Adding one also makes the sound
            // events of clips already on the animation play, so warn once per sprite when that happens.
            if (sprite.GetComponent<AudioCueSource>() == null && given.Any(HasSoundEvents))
            {
                // Lists the clips already on the animation, outside the given set, whose sound
                // events will start playing once a receiver is added.
                var surprised = anim.animations != null
                    ? anim.animations.Where(c => c != null && !given.Contains(c) && HasSoundEvents(c)).Select(c => c.name).ToList()
                    : new List<string>();
                if (surprised.Count > 0)
                {
                    Kit.Log.WarnOnce("animate receiver " + sprite.name,
                        sprite.name + ": a sound receiver was added for the new clips, so the sound events of " +
                        string.Join(", ", surprised.ToArray()) + " now play too");
                }
                KitArt.EnsureSoundReceiver(sprite.gameObject);
            }

            // The default clip is skipped here even if it was also passed in clips, so it is added
            // only once, after all the others.
            foreach (var clip in given)
            {
                if (clip != defaultClip)
                {
                    anim.AddAnimation(clip);
                }
            }
            if (defaultClip != null)
            {
                anim.AddAnimation(defaultClip);
                // A default clip is added, set as the default and, when play is true, started.
                // Without one, clips are only added and nothing plays.
                anim.defaultAnimation = defaultClip;
                if (play)
                {
                    anim.Play(defaultClip);
                }
            }
            return anim;
        }

        /// <summary>
        /// Looked up once by reflection. The value is null when DepthHandler has no field by that
        /// name, and both callers check for that.
        /// </summary>
        private static readonly FieldInfo sFinalHeight = typeof(DepthHandler).GetField("m_finalHeightOffset", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>Moves an existing depth-sorted part's sort point. No-op when the object carries no
        /// DepthHandler.</summary>
        public static void SetDepthOffset(GameObject go, float heightOffset)
        {
            var depth = go != null ? go.GetComponent<DepthHandler>() : null;
            if (depth == null)
            {
                return;
            }
            // Both offsets are set, just as CreateSprite does, so the sort point moves at once.
            depth.m_heightOffset = heightOffset;
            if (sFinalHeight != null)
            {
                sFinalHeight.SetValue(depth, heightOffset);
            }
        }

        // --------------------------------------------------------------------------------------------------------
        // Tint boxes
        // --------------------------------------------------------------------------------------------------------

        /// <summary>Adds a tint through the object's ColorTinterBase, creating it when missing. Alphas above 0.6 are
        /// refused.</summary>
        public static void AddTint(GameObject go, Color c)
        {
            // An alpha of exactly 0.6 is allowed. Only values above it throw.
            if (c.a > 0.6f)
            {
                throw new ArgumentException("tint alpha " + c.a + " is above 0.6 and would paint a flat silhouette");
            }
            var tinter = go.GetComponent<ColorTinterBase>();
            if (tinter == null)
            {
                // A tinter is created on first use, so later tints on the same object share it.
                tinter = go.AddComponent<ColorTinterBase>();
            }
            tinter.AddTint(c);
        }

        public static void RemoveTint(GameObject go, Color c)
        {
            // A null object, or one without a tinter, is a no-op.
            var tinter = go != null ? go.GetComponent<ColorTinterBase>() : null;
            if (tinter != null)
            {
                tinter.RemoveTint(c);
            }
        }

        /// <summary>
        /// Compares objects by reference only, ignoring any overridden Equals.
        /// RuntimeHelpers.GetHashCode gives the identity hash, so two distinct objects that compare
        /// equal are still tracked as separate entries in the seen set.
        /// </summary>
        private sealed class RefEq : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b)
            {
                return ReferenceEquals(a, b);
            }

            public int GetHashCode(object o)
            {
                return RuntimeHelpers.GetHashCode(o);
            }
        }
    }
}
