// Stand-in for the Unity engine: script messages found by reflection (lifecycle and SendMessage).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The lifecycle methods one script type declares (any access level, base classes included), cached per type.</summary>
    internal sealed class MessageTable
    {
        static readonly Dictionary<Type, MessageTable> s_tables = new Dictionary<Type, MessageTable>();

        public MethodInfo Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnDisable, OnDestroy;

        public static MessageTable For(Type type)
        {
            lock (s_tables)
            {
                if (s_tables.TryGetValue(type, out MessageTable t)) return t;
                t = new MessageTable
                {
                    Awake = Messages.Find(type, "Awake", 0),
                    OnEnable = Messages.Find(type, "OnEnable", 0),
                    Start = Messages.Find(type, "Start", 0),
                    Update = Messages.Find(type, "Update", 0),
                    FixedUpdate = Messages.Find(type, "FixedUpdate", 0),
                    LateUpdate = Messages.Find(type, "LateUpdate", 0),
                    OnDisable = Messages.Find(type, "OnDisable", 0),
                    OnDestroy = Messages.Find(type, "OnDestroy", 0),
                };
                s_tables[type] = t;
                return t;
            }
        }

        public static void Clear()
        {
            lock (s_tables) s_tables.Clear();
            Messages.ClearCache();
        }
    }

    /// <summary>Finding and calling script methods by name, as Unity's messages do.</summary>
    internal static class Messages
    {
        const BindingFlags k_declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static readonly Dictionary<(Type, string), MethodInfo[]> s_byName = new Dictionary<(Type, string), MethodInfo[]>();

        public static void ClearCache()
        {
            lock (s_byName) s_byName.Clear();
        }

        /// <summary>Every method of that name on the type and its bases below MonoBehaviour, most derived first.</summary>
        static MethodInfo[] Candidates(Type type, string name)
        {
            lock (s_byName)
            {
                if (s_byName.TryGetValue((type, name), out MethodInfo[] found)) return found;
                var list = new List<MethodInfo>();
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(k_declared))
                    {
                        if (m.Name != name || m.IsGenericMethodDefinition) continue;
                        // an override found lower down is the same message; keep the most derived one
                        if (m.IsVirtual && list.Exists(x => x.GetBaseDefinition() == m.GetBaseDefinition())) continue;
                        list.Add(m);
                    }
                }
                found = list.ToArray();
                s_byName[(type, name)] = found;
                return found;
            }
        }

        public static MethodInfo Find(Type type, string name, int parameters)
        {
            foreach (MethodInfo m in Candidates(type, name))
            {
                if (m.GetParameters().Length == parameters) return m;
            }
            return null;
        }

        /// <summary>Calls a script method; an exception is logged like Unity does and does not travel further.</summary>
        public static object Call(Object target, MethodInfo method, object[] args)
        {
            if (method == null) return null;
            try
            {
                return method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target);
            }
            catch (Exception e)
            {
                Debug.LogException(e, target);
            }
            return null;
        }

        /// <summary>Calls the named method on one script if it has a fitting one; true when it did.</summary>
        static bool Deliver(MonoBehaviour mb, string name, object value, bool hasValue)
        {
            MethodInfo zero = null;
            foreach (MethodInfo m in Candidates(mb.GetType(), name))
            {
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length == 0)
                {
                    if (zero == null) zero = m;
                }
                else if (ps.Length == 1 && hasValue && Fits(ps[0].ParameterType, value))
                {
                    Call(mb, m, new[] { value });
                    return true;
                }
            }
            if (zero != null)
            {
                Call(mb, zero, null);
                return true;
            }
            return false;
        }

        static bool Fits(Type parameterType, object value)
        {
            if (value == null) return !parameterType.IsValueType;
            return parameterType.IsInstanceOfType(value);
        }

        static bool DeliverToObject(GameObject go, string name, object value, bool hasValue)
        {
            bool received = false;
            foreach (Component c in go.m_components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.m_destroyed && Deliver(mb, name, value, hasValue)) received = true;
            }
            return received;
        }

        static void Require(bool received, string name, SendMessageOptions options)
        {
            if (!received && options == SendMessageOptions.RequireReceiver)
            {
                Debug.LogError("SendMessage " + name + " has no receiver!");
            }
        }

        /// <summary>GameObject.SendMessage: every script on the object, disabled ones included; not to inactive objects.</summary>
        public static void Send(GameObject go, string name, object value, bool hasValue, SendMessageOptions options)
        {
            bool received = go.activeInHierarchy && DeliverToObject(go, name, value, hasValue);
            Require(received, name, options);
        }
    }
}
