using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BossKit
{
    /// <summary>
    /// Small cached reflection helpers, for game members that are private, plus lookups of
    /// loaded prefabs, assets and sounds.
    /// </summary>
    public static class Util
    {
        public const BindingFlags F =
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        static FieldInfo FindField(Type t, string name)
        {
            // The assembly-qualified name keeps same-named types from different assemblies apart.
            string key = t.AssemblyQualifiedName + "|" + name;
            FieldInfo f;
            if (s_fields.TryGetValue(key, out f)) return f;
            // DeclaredOnly with a walk up the base types is needed because GetField does not
            // return private fields that a base class declares.
            for (Type c = t; c != null; c = c.BaseType)
            {
                f = c.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (f != null) break;
            }
            // Misses are not cached, so a failing name is searched again on every call.
            if (f != null) s_fields[key] = f;     // never cache a miss
            return f;
        }

        public static FieldInfo Field(Type t, string name)
        {
            if (t == null) throw new ArgumentNullException("t");
            FieldInfo f = FindField(t, name);
            if (f == null) throw new MissingFieldException(t.Name, name);
            return f;
        }

        public static void Set(object o, string field, object value)
        {
            if (o == null) throw new ArgumentNullException("o", "Util.Set(" + field + ") on a null object");
            // The field is looked up on the object's runtime type, so a subclass instance also
            // finds its base classes' private fields.
            Field(o.GetType(), field).SetValue(o, value);
        }
        public static T Get<T>(object o, string field)
        {
            if (o == null) throw new ArgumentNullException("o", "Util.Get(" + field + ") on a null object");
            return (T)Field(o.GetType(), field).GetValue(o);
        }

        public static object Call(object o, string method, params object[] args)
        {
            if (o == null) throw new ArgumentNullException("o", "Util.Call(" + method + ") on a null object");
            if (args == null) args = new object[0];
            Type t = o.GetType();
            // Methods are told apart only by name and argument count, so overloads with the same
            // count resolve to whichever is found first, most derived type first.
            string key = t.AssemblyQualifiedName + "|" + method + "|" + args.Length;
            MethodInfo m;
            if (!s_methods.TryGetValue(key, out m))
            {
                for (Type c = t; c != null && m == null; c = c.BaseType)
                    m = c.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly)
                         .FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length);
                if (m == null) throw new MissingMethodException(t.Name, method);
                s_methods[key] = m;               // only a hit is cached
            }
            // Exceptions thrown by the called method come back wrapped in
            // TargetInvocationException.
            return m.Invoke(o, args);
        }
        static readonly Dictionary<string, FieldInfo> s_fields = new Dictionary<string, FieldInfo>();
        static readonly Dictionary<string, MethodInfo> s_methods = new Dictionary<string, MethodInfo>();
        static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>();

        /// <summary>
        /// Copies instance fields from <paramref name="from"/> onto <paramref name="to"/>,
        /// walking <paramref name="from"/>'s type hierarchy up to and including
        /// <paramref name="upTo"/>. Read-only fields are skipped.
        /// </summary>
        public static void CopyFields(object from, object to, Type upTo)
        {
            // The walk stops just after upTo because it halts at upTo's base type. If upTo is not
            // in from's hierarchy, the walk goes all the way to object.
            for (Type t = from.GetType(); t != null && t != upTo.BaseType; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (!f.IsStatic && !f.IsInitOnly) f.SetValue(to, f.GetValue(from));
        }

        /// <summary>
        /// The loaded root-level GameObject with this name, cached once found.
        /// </summary>
        public static GameObject Prefab(string name)
        {
            GameObject g;
            // Only a root-level object is taken, so a child that shares the name is not.
            if (s_prefabs.TryGetValue(name, out g) && g != null) return g;
            // FindObjectsOfTypeAll also returns inactive and unloaded-scene objects, and it is
            // costly, so only a hit is cached.
            g = Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(
                h => h != null && h.name == name && h.transform.parent == null);
            if (g != null) s_prefabs[name] = g;   // only a hit is cached
            return g;
        }

        public static T Asset<T>(string name) where T : UnityEngine.Object
        {
            // This lookup is never cached, and with duplicate names the first match wins.
            return Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(a => a != null && a.name == name);
        }

        /// <summary>
        /// An AudioCue: from a prefab's <c>AudioCue</c> component, or else a loaded asset
        /// of that name.
        /// </summary>
        public static AudioCue Cue(string name)
        {
            GameObject go = Prefab(name);
            // A prefab's component is preferred over a loose asset that has the same name.
            var byPrefab = go != null ? go.GetComponent<AudioCue>() : null;
            if (byPrefab != null) return byPrefab;
            return Asset<AudioCue>(name);
        }

        /// <summary>
        /// Play a cue, positionally when an emitter is given.
        /// </summary>
        public static void PlaySound(AudioCue cue, Transform emitter)
        {
            if (cue == null) return;
            try
            {
                if (emitter != null) SystemAudio.Play(cue, emitter);
                else SystemAudio.Play(cue);
            }
            // A failing sound must not take the boss down with it. Reported once.
            catch (Exception e) { Kit.Log.WarnOnce("sound " + cue.name, e); }
        }

        public static Player Hero()
        {
            var d = SystemLevel.GetHeroPlayerData();
            // The PlayerData can exist while its model is not spawned, and in that case this
            // returns null.
            if (d == null) return null;
            var go = d.GameObject;
            return go != null ? go.GetComponent<Player>() : null;
        }

        /// <summary>The hero's <c>PlayerData</c>, including one whose model is not yet spawned.</summary>
        public static PlayerData HeroData()
        {
            return SystemLevel.GetHeroPlayerData();
        }

        public static Vector2 V2(Vector3 v) { return new Vector2(v.x, v.y); }

        /// <summary>Removes a trailing <c>(Clone)</c> from an object name.</summary>
        public static string StripClone(string name)
        {
            if (name == null) return null;
            // 7 is the length of "(Clone)". For example, "Door (Clone)" becomes "Door".
            if (name.EndsWith("(Clone)", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 7).TrimEnd();
            return name;
        }

        /// <summary>
        /// A ValueModifierStack holding a single BOSS multiplier.
        /// </summary>
        internal static ValueModifierStack BossStack(float multiplier)
        {
            var stack = new ValueModifierStack();
            // The 1 << 7 argument is 128.
            stack.Add(new ValueModifier("BOSS", ValueModifier.eModifierType.MULTIPLY, multiplier, 1 << 7));
            return stack;
        }
    }
}
