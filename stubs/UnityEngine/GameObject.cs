// Stand-in for the Unity engine: GameObject (components, active flags, messages).
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>An object in the scene: a Transform plus the components added to it.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        /// <summary>Only meaningful on a root; children report their root's scene.</summary>
        internal int m_scene;

        /// <summary>
        /// A plain field in this stub that takes any value, unlike Unity, where setting a layer
        /// outside 0 to 31 is rejected with an error.
        /// </summary>
        public int layer;
        /// <summary>
        /// A plain field in this stub, so any string is accepted, unlike Unity, where assigning a
        /// tag not defined in the Tag Manager throws.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, null)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_scene = SceneManager.ActiveHandle;
            m_transform = (Transform)AttachComponent(typeof(Transform));
            if (components != null)
            {
                foreach (Type t in components) AddComponent(t);
            }
        }

        /// <summary>Used by Instantiate: a bare object whose components the cloner fills in.</summary>
        internal GameObject(string name, bool bare)
        {
            this.name = name;
            m_scene = SceneManager.ActiveHandle;
        }

        public Transform transform
        {
            get { return m_transform; }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        public Scene scene
        {
            get { return SceneManager.ByHandle(m_transform.root.gameObject.m_scene); }
        }

        public bool activeSelf
        {
            get { return m_activeSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.m_parent)
                {
                    if (!t.m_gameObject.m_activeSelf) return false;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            // Calls on a destroyed object return silently in this stub, whereas Unity throws
            // MissingReferenceException when a destroyed GameObject is used.
            if (m_activeSelf == value || m_destroyed) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            bool now = activeInHierarchy;
            if (was != now) Lifecycle.HierarchyActiveChanged(this, now);
        }

        public bool CompareTag(string tag)
        {
            // Plain string comparison here; Unity also logs an error when the tag is not defined
            // in the Tag Manager.
            return this.tag == tag;
        }

        // ---- components ----------------------------------------------------------------------

        /// <summary>Creates the component and hooks it to this object without any message.</summary>
        internal Component AttachComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is Transform t) t.m_gameObject = this;
            return c;
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return m_transform;
            if (componentType.IsAbstract)
            {
                Debug.LogError("Cannot add component of abstract type " + componentType.Name);
                return null;
            }
            Component c = AttachComponent(componentType);
            Lifecycle.ComponentAdded(c);
            return c;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
            {
                if (type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T t) return t;
            }
            return default(T);
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in m_components)
            {
                if (c.GetType().Name == type) return c;
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public Component[] GetComponents(Type type)
        {
            var list = new List<Component>();
            foreach (Component c in m_components)
            {
                if (type.IsInstanceOfType(c)) list.Add(c);
            }
            return list.ToArray();
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_components)
            {
                if (c is T t) results.Add(t);
            }
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            Component[] all = GetComponentsInChildren(type, includeInactive);
            return all.Length > 0 ? all[0] : null;
        }

        public Component GetComponentInChildren(Type type)
        {
            return GetComponentInChildren(type, false);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(m_transform, includeInactive, results);
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            CollectInChildren(m_transform, includeInactive, list);
            return list.FindAll(c => type.IsInstanceOfType(c)).ToArray();
        }

        public Component[] GetComponentsInChildren(Type type)
        {
            return GetComponentsInChildren(type, false);
        }

        static void CollectInChildren<T>(Transform t, bool includeInactive, List<T> results)
        {
            if (!includeInactive && !t.m_gameObject.activeInHierarchy) return;
            foreach (Component c in t.m_gameObject.m_components)
            {
                if (c is T x) results.Add(x);
            }
            foreach (Transform child in t.m_children.ToArray())
            {
                CollectInChildren(child, includeInactive, results);
            }
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_gameObject.activeInHierarchy) continue;
                T c = t.m_gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        public Component GetComponentInParent(Type type)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                if (!t.m_gameObject.activeInHierarchy) continue;
                Component c = t.m_gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        public T[] GetComponentsInParent<T>()
        {
            return GetComponentsInParent<T>(false);
        }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_gameObject.activeInHierarchy) continue;
                foreach (Component c in t.m_gameObject.m_components)
                {
                    if (c is T x) list.Add(x);
                }
            }
            return list.ToArray();
        }

        // ---- messages ------------------------------------------------------------------------

        public void SendMessage(string methodName)
        {
            Messages.Send(this, methodName, null, false, SendMessageOptions.RequireReceiver);
        }

        public void SendMessage(string methodName, object value)
        {
            Messages.Send(this, methodName, value, true, SendMessageOptions.RequireReceiver);
        }

        public void SendMessage(string methodName, SendMessageOptions options)
        {
            Messages.Send(this, methodName, null, false, options);
        }

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            Messages.Send(this, methodName, value, true, options);
        }

        // ---- finds ---------------------------------------------------------------------------

        /// <summary>The first active object with this name, or a path "a/b" from a root.</summary>
        public static GameObject Find(string name)
        {
            foreach (Object o in Engine.AllObjects())
            {
                if (!(o is GameObject g) || !g.activeInHierarchy) continue;
                if (name.IndexOf('/') < 0)
                {
                    if (g.name == name) return g;
                }
                else if (g.transform.parent == null)
                {
                    string head = name.TrimStart('/');
                    int cut = head.IndexOf('/');
                    if (head.Substring(0, cut) != g.name) continue;
                    Transform t = g.transform.Find(head.Substring(cut + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
            }
            return null;
        }
    }
}
