// Stand-in for the Unity engine: when Awake, OnEnable, Start, OnDisable and OnDestroy are sent.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Awake and OnEnable run when a script is (or first becomes) active in the hierarchy; Start is queued
    /// for the next frame; OnDisable runs when it stops being active and enabled; OnDestroy only if it woke.
    /// </summary>
    internal static class Lifecycle
    {
        public static void ComponentAdded(Component c)
        {
            if (c is MonoBehaviour mb && c.m_gameObject.activeInHierarchy) Activate(mb);
        }

        /// <summary>Awake once, then OnEnable when enabled, then queue Start.</summary>
        static void Activate(MonoBehaviour mb)
        {
            if (mb.m_destroyed) return;
            if (!mb.m_awoken)
            {
                mb.m_awoken = true;
                Messages.Call(mb, mb.m_messages.Awake, null);
            }
            if (mb.m_destroyed || !mb.EnabledRaw || mb.m_enabledState) return;
            // Awake may have switched the object off again
            if (!mb.m_gameObject.activeInHierarchy) return;
            mb.m_enabledState = true;
            Messages.Call(mb, mb.m_messages.OnEnable, null);
            QueueStart(mb);
        }

        static void Deactivate(MonoBehaviour mb, bool objectGoingInactive)
        {
            if (objectGoingInactive) Coroutines.StopAll(mb);
            if (!mb.m_enabledState) return;
            mb.m_enabledState = false;
            Messages.Call(mb, mb.m_messages.OnDisable, null);
        }

        static void QueueStart(MonoBehaviour mb)
        {
            if (mb.m_started || mb.m_startQueued) return;
            mb.m_startQueued = true;
            Engine.s_startQueue.Add(mb);
        }

        public static void EnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || mb.m_gameObject == null || !mb.m_gameObject.activeInHierarchy) return;
            if (mb.EnabledRaw) Activate(mb);
            else Deactivate(mb, false);
        }

        /// <summary>The object's activeInHierarchy flipped: walk the part of the subtree that follows it.</summary>
        public static void HierarchyActiveChanged(GameObject go, bool active)
        {
            var objects = new List<GameObject>();
            Collect(go.transform, objects);
            foreach (GameObject g in objects)
            {
                if (g.m_destroyed || g.activeInHierarchy != active) continue;
                foreach (Component c in g.m_components.ToArray())
                {
                    if (!(c is MonoBehaviour mb) || mb.m_destroyed) continue;
                    if (active) Activate(mb);
                    else Deactivate(mb, true);
                }
            }
        }

        /// <summary>This object and the children whose own flag is on (the others do not change state).</summary>
        static void Collect(Transform t, List<GameObject> into)
        {
            into.Add(t.m_gameObject);
            foreach (Transform c in t.m_children)
            {
                if (c.m_gameObject.m_activeSelf) Collect(c, into);
            }
        }

        /// <summary>Runs the queued Starts, including those queued by a Start.</summary>
        public static void RunStarts()
        {
            List<MonoBehaviour> queue = Engine.s_startQueue;
            for (int i = 0; i < queue.Count; i++)
            {
                MonoBehaviour mb = queue[i];
                mb.m_startQueued = false;
                if (mb.m_destroyed || mb.m_started || !mb.isActiveAndEnabled) continue;
                mb.m_started = true;
                object result = Messages.Call(mb, mb.m_messages.Start, null);
                if (result is System.Collections.IEnumerator routine && mb.isActiveAndEnabled) mb.StartCoroutine(routine);
            }
            queue.Clear();
        }

        public static void ScriptableCreated(ScriptableObject so)
        {
            MessageTable m = MessageTable.For(so.GetType());
            Messages.Call(so, m.Awake, null);
            Messages.Call(so, m.OnEnable, null);
        }

        /// <summary>OnDisable then OnDestroy for the scripts of a whole subtree, children last.</summary>
        public static void SendDestroyMessages(GameObject go)
        {
            var objects = new List<GameObject>();
            CollectAll(go.transform, objects);
            foreach (GameObject g in objects)
            {
                foreach (Component c in g.m_components.ToArray()) SendDestroyMessages(c);
            }
        }

        public static void SendDestroyMessages(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            Coroutines.StopAll(mb);
            Deactivate(mb, false);
            if (mb.m_awoken)
            {
                mb.m_awoken = false;
                Messages.Call(mb, mb.m_messages.OnDestroy, null);
            }
        }

        public static void SendDestroyMessages(ScriptableObject so)
        {
            MessageTable m = MessageTable.For(so.GetType());
            Messages.Call(so, m.OnDisable, null);
            Messages.Call(so, m.OnDestroy, null);
        }

        static void CollectAll(Transform t, List<GameObject> into)
        {
            into.Add(t.m_gameObject);
            foreach (Transform c in t.m_children) CollectAll(c, into);
        }
    }
}
