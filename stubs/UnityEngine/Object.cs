// Stand-in for the Unity engine: Object, the base of every engine object (fake null, Destroy, Instantiate, finds).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Base of every engine object. A destroyed object compares equal to null, like Unity's fake null.</summary>
    public class Object
    {
        /// <summary>
        /// Each object takes its id from a running counter and registers with Engine; equality,
        /// hashing and the bool test all go through IsNull, so an object reads as null only once
        /// m_destroyed is set. Destroy, Instantiate and the finds hand their work to Engine, Cloner
        /// and the scene manager.
        /// </summary>
        static int s_nextId;

        int m_instanceId;
        string m_name = "";
        internal bool m_destroyed;
        internal bool m_pendingDestroy;
        internal LinkedListNode<Object> m_node;

        public HideFlags hideFlags;

        public Object()
        {
            m_instanceId = ++s_nextId;
            Engine.Register(this);
        }

        /// <summary>Components share their GameObject's name, as in Unity.</summary>
        public string name
        {
            get { return this is Component c && c.m_gameObject != null ? c.m_gameObject.name : m_name; }
            set
            {
                if (this is Component c && c.m_gameObject != null) c.m_gameObject.name = value;
                else m_name = value ?? "";
            }
        }

        public int GetInstanceID()
        {
            return m_instanceId;
        }

        public override int GetHashCode()
        {
            return m_instanceId;
        }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (o == null && other != null) return false;
            return this == o;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.m_destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !IsNull(o);
        }

        // ---- destruction ---------------------------------------------------------------------

        /// <summary>Destroys the object at the end of the frame (or after <paramref name="t"/> seconds).</summary>
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            Engine.ScheduleDestroy(obj, t);
        }

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            Engine.DestroyNow(obj);
        }

        /// <summary>Keeps the object's root out of the scene so LoadScene does not destroy it.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.m_scene = SceneManagement.SceneManager.DontDestroyScene;
        }

        // ---- copies --------------------------------------------------------------------------

        public static Object Instantiate(Object original)
        {
            return Cloner.Clone(original, null, false, null, null);
        }

        public static Object Instantiate(Object original, Transform parent)
        {
            return Cloner.Clone(original, parent, false, null, null);
        }

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            return Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return Cloner.Clone(original, null, false, position, rotation);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            return Cloner.Clone(original, parent, false, position, rotation);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Clone(original, null, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Cloner.Clone(original, parent, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Clone(original, null, false, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Cloner.Clone(original, parent, false, position, rotation);
        }

        // ---- finds ---------------------------------------------------------------------------

        /// <summary>Live objects of the type; components only on active objects, as in Unity.</summary>
        public static Object[] FindObjectsOfType(Type type)
        {
            var found = new List<Object>();
            foreach (Object o in Engine.AllObjects())
            {
                if (!type.IsInstanceOfType(o)) continue;
                if (o is Component c && !c.gameObject.activeInHierarchy) continue;
                if (o is GameObject g && !g.activeInHierarchy) continue;
                found.Add(o);
            }
            return found.ToArray();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Array.ConvertAll(FindObjectsOfType(typeof(T)), o => (T)o);
        }

        public static Object FindObjectOfType(Type type)
        {
            Object[] all = FindObjectsOfType(type);
            return all.Length > 0 ? all[0] : null;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return (T)FindObjectOfType(typeof(T));
        }
    }
}
