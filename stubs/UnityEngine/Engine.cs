// Stand-in for the Unity engine: the frame loop on simulated time (stand-in only), and Time.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Drives frames in place of the real engine. Stand-in only: the host calls Step/Run, tests call Reset.
    /// </summary>
    public static class Engine
    {
        public const float FrameTime = 1f / 60f;

        static readonly LinkedList<Object> s_objects = new LinkedList<Object>();
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<MonoBehaviour> s_startQueue = new List<MonoBehaviour>();
        static readonly List<(Object obj, double at)> s_destroyQueue = new List<(Object, double)>();

        internal static double s_time;
        internal static int s_frameCount;

        internal static void Register(Object o)
        {
            o.m_node = s_objects.AddLast(o);
        }

        internal static void RegisterBehaviour(MonoBehaviour mb)
        {
            s_behaviours.Add(mb);
        }

        /// <summary>Live objects in creation order (a snapshot, so callers may create or destroy while walking).</summary>
        internal static Object[] AllObjects()
        {
            var all = new Object[s_objects.Count];
            s_objects.CopyTo(all, 0);
            return all;
        }

        /// <summary>One frame: Starts, Update, coroutines, FixedUpdate and physics, LateUpdate, end of frame, destroys.</summary>
        public static void Step()
        {
            s_frameCount++;
            s_time += FrameTime;

            Lifecycle.RunStarts();
            RunMessage(m => m.Update);
            Coroutines.Run(Coroutines.Wait.Frame, true);

            Lifecycle.RunStarts();
            // Update runs before FixedUpdate in this stub, and each frame has exactly one
            // FixedUpdate and physics step; Unity runs FixedUpdate and physics before Update, zero
            // or several times a frame as real time requires.
            RunMessage(m => m.FixedUpdate);
            Physics.Simulate(Time.fixedDeltaTime);
            Coroutines.Run(Coroutines.Wait.FixedUpdate, false);

            Lifecycle.RunStarts();
            RunMessage(m => m.LateUpdate);
            Coroutines.Run(Coroutines.Wait.EndOfFrame, false);

            RunDestroys();
        }

        /// <summary>Steps until at least that much simulated time has passed.</summary>
        public static void Run(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Ceiling(seconds / FrameTime - 1e-4));
            for (int i = 0; i < frames; i++) Step();
        }

        /// <summary>Destroys every object and clears scenes, caches and time, for a fresh start in the same process.</summary>
        public static void Reset()
        {
            Coroutines.Clear();
            s_startQueue.Clear();
            s_destroyQueue.Clear();
            foreach (Object o in AllObjects())
            {
                if (o is GameObject g && !g.m_destroyed && g.transform.parent == null) DestroyNow(g);
            }
            foreach (Object o in AllObjects())
            {
                if (!o.m_destroyed) DestroyNow(o);
            }
            s_objects.Clear();
            s_behaviours.Clear();
            Coroutines.Clear();
            s_startQueue.Clear();
            s_destroyQueue.Clear();
            MessageTable.Clear();
            Cloner.ClearCache();
            Physics.ResetState();
            SceneManagement.SceneManager.ResetScenes();
            Shader.ClearCache();
            s_time = 0;
            s_frameCount = 0;
            Random.InitState(0);
        }

        static void RunMessage(Func<MessageTable, System.Reflection.MethodInfo> pick)
        {
            MonoBehaviour[] all = s_behaviours.ToArray();
            foreach (MonoBehaviour mb in all)
            {
                if (mb.m_destroyed || !mb.m_started || !mb.m_enabledState) continue;
                System.Reflection.MethodInfo m = pick(mb.m_messages);
                if (m == null || !mb.isActiveAndEnabled) continue;
                Messages.Call(mb, m, null);
            }
        }

        // ---- destruction ---------------------------------------------------------------------

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (delay <= 0f)
            {
                if (obj.m_pendingDestroy) return;
                obj.m_pendingDestroy = true;
            }
            s_destroyQueue.Add((obj, s_time + delay));
        }

        static void RunDestroys()
        {
            if (s_destroyQueue.Count == 0) return;
            var due = new List<Object>();
            for (int i = 0; i < s_destroyQueue.Count; i++)
            {
                if (s_destroyQueue[i].at <= s_time + 1e-9)
                {
                    due.Add(s_destroyQueue[i].obj);
                    s_destroyQueue.RemoveAt(i);
                    i--;
                }
            }
            foreach (Object o in due)
            {
                if (!o.m_destroyed) DestroyNow(o);
            }
        }

        /// <summary>Destroys at once: messages first (OnDisable, OnDestroy), then the object leaves the world.</summary>
        internal static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    Lifecycle.SendDestroyMessages(go);
                    if (go.transform.m_parent != null) go.transform.m_parent.m_children.Remove(go.transform);
                    go.transform.m_parent = null;
                    MarkTree(go.transform);
                    break;
                case Component c:
                    Lifecycle.SendDestroyMessages(c);
                    if (c.m_gameObject != null) c.m_gameObject.m_components.Remove(c);
                    Forget(c);
                    break;
                case ScriptableObject so:
                    Lifecycle.SendDestroyMessages(so);
                    Forget(so);
                    break;
                default:
                    Forget(obj);
                    break;
            }
        }

        static void MarkTree(Transform t)
        {
            foreach (Transform c in t.m_children.ToArray()) MarkTree(c);
            GameObject go = t.m_gameObject;
            foreach (Component c in go.m_components) Forget(c);
            Forget(go);
        }

        static void Forget(Object o)
        {
            if (o.m_destroyed) return;
            o.m_destroyed = true;
            if (o.m_node != null && o.m_node.List != null) s_objects.Remove(o.m_node);
            o.m_node = null;
            if (o is MonoBehaviour mb)
            {
                s_behaviours.Remove(mb);
                Coroutines.StopAll(mb);
            }
        }
    }

    /// <summary>Game time: simulated, one FrameTime per frame.</summary>
    public static class Time
    {
        public static float time
        {
            get { return (float)Engine.s_time; }
        }

        public static float deltaTime
        {
            // Always 1/60 here, unlike Unity, where deltaTime is the measured length of the last
            // frame scaled by timeScale.
            get { return Engine.FrameTime; }
        }

        public static float fixedDeltaTime
        {
            // Fixed at 1/60 and read-only in this stub; in Unity it defaults to 0.02 and can be
            // set.
            get { return Engine.FrameTime; }
        }

        public static float unscaledTime
        {
            get { return (float)Engine.s_time; }
        }

        public static float realtimeSinceStartup
        {
            // Simulated time in this stub, advancing only by 1/60 per Step, unlike Unity, which
            // reports real seconds elapsed since startup.
            get { return (float)Engine.s_time; }
        }

        public static int frameCount
        {
            get { return Engine.s_frameCount; }
        }
    }
}
