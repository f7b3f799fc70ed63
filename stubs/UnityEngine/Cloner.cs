// Stand-in for the Unity engine: Instantiate as a copy by Unity's serialization rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Copies an object the way Unity's serializer would: public and [SerializeField] instance fields
    /// (not [NonSerialized], static, readonly or const), references into the copied hierarchy remapped to
    /// the copies, other engine objects kept, arrays and lists of serializable values copied, [Serializable]
    /// plain classes and structs copied deeply. Fields of any other type keep the new instance's initializers.
    /// </summary>
    internal static class Cloner
    {
        const BindingFlags k_declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        public static void ClearCache()
        {
            lock (s_fields) s_fields.Clear();
        }

        public static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            switch (original)
            {
                case GameObject go:
                    return CloneHierarchy(go, parent, worldSpace, position, rotation);
                case Component c:
                    GameObject copy = CloneHierarchy(c.gameObject, parent, worldSpace, position, rotation, c, out Component found);
                    return found;
                default:
                    return CloneAsset(original);
            }
        }

        static GameObject CloneHierarchy(GameObject go, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            return CloneHierarchy(go, parent, worldSpace, position, rotation, null, out Component unused);
        }

        static GameObject CloneHierarchy(GameObject original, Transform parent, bool worldSpace, Vector3? position,
            Quaternion? rotation, Component wanted, out Component wantedCopy)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component from, Component to)>();
            GameObject root = CopyObjects(original.transform, null, map, pairs);
            foreach ((Component from, Component to) in pairs) CopyFields(from, to, map);

            root.name = original.name + "(Clone)";
            Transform rt = root.transform;
            if (parent != null)
            {
                rt.m_parent = parent;
                parent.m_children.Add(rt);
                if (worldSpace)
                {
                    rt.position = original.transform.position;
                    rt.rotation = original.transform.rotation;
                }
            }
            if (position.HasValue) rt.position = position.Value;
            if (rotation.HasValue) rt.rotation = rotation.Value;

            wantedCopy = wanted != null && map.TryGetValue(wanted, out Object w) ? (Component)w : null;
            // Awake and OnEnable run once the whole copy is in place, as in Unity.
            if (root.activeInHierarchy) Lifecycle.HierarchyActiveChanged(root, true);
            return root;
        }

        /// <summary>Makes the objects and components of the copy (no messages yet) and records the mapping.</summary>
        static GameObject CopyObjects(Transform from, Transform parent, Dictionary<Object, Object> map,
            List<(Component, Component)> pairs)
        {
            GameObject src = from.gameObject;
            var go = new GameObject(src.name, true);
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            go.m_activeSelf = src.m_activeSelf;
            map[src] = go;
            foreach (Component c in src.m_components)
            {
                Component copy = go.AttachComponent(c.GetType());
                if (copy is Transform t) go.m_transform = t;
                copy.hideFlags = c.hideFlags;
                map[c] = copy;
                pairs.Add((c, copy));
            }
            if (parent != null)
            {
                go.m_transform.m_parent = parent;
                parent.m_children.Add(go.m_transform);
            }
            foreach (Transform child in from.m_children) CopyObjects(child, go.m_transform, map, pairs);
            return go;
        }

        static Object CloneAsset(Object original)
        {
            Object copy;
            switch (original)
            {
                case Material m:
                    copy = new Material(m);
                    break;
                case Texture2D t:
                    copy = new Texture2D(t.width, t.height, t.format, t.mipmapCount > 1);
                    break;
                default:
                    copy = (Object)Activator.CreateInstance(original.GetType(), true);
                    break;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance) { [original] = copy };
            CopyFields(original, copy, map);
            copy.name = original.name + "(Clone)";
            copy.hideFlags = original.hideFlags;
            if (copy is ScriptableObject so) Lifecycle.ScriptableCreated(so);
            return copy;
        }

        // ---- fields --------------------------------------------------------------------------

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in SerializedFields(from.GetType()))
            {
                object value = f.GetValue(from);
                if (TryCopy(value, f.FieldType, map, 0, out object copied)) f.SetValue(to, copied);
            }
        }

        /// <summary>The serialized fields of a type and its bases, up to Object.</summary>
        static FieldInfo[] SerializedFields(Type type)
        {
            lock (s_fields)
            {
                if (s_fields.TryGetValue(type, out FieldInfo[] cached)) return cached;
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(Object) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(k_declared))
                    {
                        if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                        if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                        if (!IsSerializable(f.FieldType, true)) continue;
                        list.Add(f);
                    }
                }
                cached = list.ToArray();
                s_fields[type] = cached;
                return cached;
            }
        }

        /// <summary>Whether Unity would serialize a field of this type (one level of array or List).</summary>
        static bool IsSerializable(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray)
            {
                return allowCollection && t.GetArrayRank() == 1 && IsSerializable(t.GetElementType(), false);
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                return allowCollection && IsSerializable(t.GetGenericArguments()[0], false);
            }
            if (t.IsValueType && t.Assembly == typeof(Object).Assembly) return true;   // Vector3, Color, Rect...
            if (t.IsAbstract || t.IsInterface || t.IsGenericType || t.IsPointer) return false;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        static bool TryCopy(object value, Type fieldType, Dictionary<Object, Object> map, int depth, out object copied)
        {
            copied = value;
            // A null is copied as null, even in a field whose type is a [Serializable] plain
            // class. Unity's serializer has no null for such classes, so in Unity the copy gets a
            // fresh default instance there.
            if (value == null) return true;
            // The copy follows the value's runtime type, so a derived instance in a field declared
            // as its base class stays derived. Unity serializes a plain-class field by its
            // declared type, so the derived part is dropped from the copy.
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string) return true;
            if (value is Object o)
            {
                copied = map.TryGetValue(o, out Object mapped) ? mapped : o;
                return true;
            }
            if (depth > 10) return false;   // Unity stops nesting plain classes at this depth too
            if (value is Array array)
            {
                Type e = t.GetElementType();
                Array fresh = Array.CreateInstance(e, array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    if (TryCopy(array.GetValue(i), e, map, depth + 1, out object item)) fresh.SetValue(item, i);
                }
                copied = fresh;
                return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)value;
                var fresh = (IList)Activator.CreateInstance(t, list.Count);
                Type e = t.GetGenericArguments()[0];
                foreach (object item in list)
                {
                    fresh.Add(TryCopy(item, e, map, depth + 1, out object c) ? c : null);
                }
                copied = fresh;
                return true;
            }
            if (t.IsValueType && t.Assembly == typeof(Object).Assembly) return true;
            if (!IsSerializable(t, false)) return false;
            // a [Serializable] plain class or struct: a fresh instance with its serialized fields copied
            object instance = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true)
                : RuntimeHelpers.GetUninitializedObject(t);
            foreach (FieldInfo f in SerializedFields(t))
            {
                if (TryCopy(f.GetValue(value), f.FieldType, map, depth + 1, out object c)) f.SetValue(instance, c);
            }
            copied = instance;
            return true;
        }
    }
}
