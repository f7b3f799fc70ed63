/*
 * Wraps the reflection, asset lookup, audio, FX spawning and embedded-resource reading used by the
 * rest of the code, plus logging through Plugin.Log. The reflection helpers throw
 * MissingFieldException or MissingMethodException when a name is not found. The sound, FX and
 * group paths instead catch exceptions and report each key only once through WarnOnce. Prefab
 * lookups are cached by name, while Asset scans Resources.FindObjectsOfTypeAll on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace LabyrinthBoss {
    /// <summary>
    /// Everything reflective or routed through Resources lives here.
    ///
    /// Prefabs and assets are looked up from <c>Resources.FindObjectsOfTypeAll</c>, which also
    /// finds inactive ones.
    /// </summary>
    internal static class Util {

        /// <summary>
        /// Covers public and non-public instance members; statics are not included.
        /// </summary>
        public const BindingFlags F =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        private static readonly HashSet<string> s_warned = new HashSet<string>();

        public static void Info(string msg) { Plugin.Log.LogInfo(msg); }
        public static void Warn(string msg) { Plugin.Log.LogWarning(msg); }

        public static void WarnOnce(string key, Exception e) {
            // HashSet.Add returns false for a key already present, so only the first exception per
            // key is logged and later ones are dropped, even if they differ.
            if (s_warned.Add(key)) Plugin.Log.LogError("[" + key + "] " + e);
        }

        // ---------------------------------------------------------------
        //  Reflection.
        // ---------------------------------------------------------------

        private static FieldInfo FindField(Type t, string name) {
            // Walks up the base types one level at a time with DeclaredOnly, because a lookup on
            // the derived type does not return private fields declared in base classes.
            for (; t != null; t = t.BaseType) {
                var f = t.GetField(name, F | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            return null;
        }

        public static void Set(object o, string field, object value) {
            var f = FindField(o.GetType(), field);
            if (f == null) throw new MissingFieldException(o.GetType().Name, field);
            f.SetValue(o, value);
        }

        public static T Get<T>(object o, string field) {
            var f = FindField(o.GetType(), field);
            if (f == null) throw new MissingFieldException(o.GetType().Name, field);
            // The cast throws InvalidCastException when the stored value is not a T.
            return (T)f.GetValue(o);
        }

        public static object Call(object o, string method, params object[] args) {
            // Takes the first method whose name and parameter count match, so overloads with the
            // same count are not told apart by type; private methods of base classes are not
            // searched.
            var m = o.GetType().GetMethods(F).FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length);
            if (m == null) throw new MissingMethodException(o.GetType().Name, method);
            return m.Invoke(o, args);
        }

        /// <summary>Copies every writable instance field declared from the concrete type of
        /// 'from' up to and including 'upTo' from one object to another.</summary>
        public static void CopyFields(object from, object to, Type upTo) {
            // The loop stops at upTo's base type, so upTo's own fields are copied too. Example:
            // for C : B : A with upTo = B, fields of C and B are copied and A is skipped. If upTo
            // is not in the chain, the walk goes all the way to object.
            for (var t = from.GetType(); t != null && t != upTo.BaseType; t = t.BaseType) {
                foreach (var f in t.GetFields(F | BindingFlags.DeclaredOnly)) {
                    // Static and readonly fields are skipped; every other field is copied as a
                    // shallow copy of its value.
                    if (f.IsStatic || f.IsInitOnly) continue;
                    f.SetValue(to, f.GetValue(from));
                }
            }
        }

        // ---------------------------------------------------------------
        //  Assets by name.
        // ---------------------------------------------------------------

        private static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>();

        /// <summary>A root prefab by name, including currently-inactive ones.</summary>
        public static GameObject Prefab(string name) {
            GameObject g;
            // The null check uses Unity's equality, so a destroyed cached object triggers a fresh
            // scan instead of being returned.
            if (s_prefabs.TryGetValue(name, out g) && g != null) return g;
            g = Resources.FindObjectsOfTypeAll<GameObject>()
                .FirstOrDefault(x => x != null && x.name == name && x.transform.parent == null);
            // Failed lookups are not cached, so a missing name rescans on every call.
            if (g != null) s_prefabs[name] = g;
            return g;
        }

        public static T Asset<T>(string name) where T : UnityEngine.Object {
            return Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(a => a != null && a.name == name);
        }

        public static AudioCue Cue(string name) {
            var goPrefab = Prefab(name);
            if (goPrefab != null) return goPrefab.GetComponent<AudioCue>();
            // A prefab with this name takes precedence; its AudioCue component is returned even
            // when that component is null.
            return Asset<AudioCue>(name);
        }

        public static void PlaySound(AudioCue cue, Transform emitter) {
            if (cue == null) return;
            try {
                if (emitter != null) SystemAudio.Play(cue, emitter);
                else SystemAudio.Play(cue);
            } catch (Exception e) { WarnOnce("sound " + cue.name, e); }
        }

        /// <summary>Spawns a pooled FX prefab at the given position, rotated by 'angle' degrees.</summary>
        public static GameObject SpawnFx(GameObject prefab, Vector2 pos, float angle = 0f) {
            if (prefab == null) return null;
            try {
                return ExtentionsMethodsPool.Spawn(prefab, new Vector3(pos.x, pos.y, 0f),
                    Quaternion.Euler(0f, 0f, angle));
            } catch (Exception e) { WarnOnce("fx " + prefab.name, e); return null; }
        }

        // ---------------------------------------------------------------
        //  Embedded resources.
        // ---------------------------------------------------------------

        public static byte[] Resource(string name) {
            var asm = Assembly.GetExecutingAssembly();
            // Matches a manifest name ending in "." plus the name, ignoring case, or the exact
            // name; if several match, the first listed wins.
            var full = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("." + name, StringComparison.OrdinalIgnoreCase) || n == name);
            if (full == null) throw new FileNotFoundException("embedded resource not found: " + name);
            using (var s = asm.GetManifestResourceStream(full))
            using (var ms = new MemoryStream()) {
                // Copies the stream in 8192-byte chunks until Read returns 0.
                var buf = new byte[8192];
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
                return ms.ToArray();
            }
        }

        public static string ResourceText(string name) {
            return System.Text.Encoding.UTF8.GetString(Resource(name));
        }

        // ---------------------------------------------------------------

        public static Player Hero() {
            // Returns null when there is no hero data, no GameObject, or no Player component on
            // it.
            var heroData = SystemLevel.GetHeroPlayerData();
            if (heroData == null) return null;
            var go = heroData.GameObject;
            return go != null ? go.GetComponent<Player>() : null;
        }

        /// <summary>
        /// Drops the z component.
        /// </summary>
        public static Vector2 V2(Vector3 v) { return new Vector2(v.x, v.y); }
    }
}
