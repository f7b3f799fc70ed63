// Stand-in for the Unity engine: coroutines and the yield instructions they wait on.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    /// <summary>Waits the given seconds of game time.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        // The kit reads this private field by name (its own game-time wait).
        private float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }

        internal float Seconds
        {
            get { return m_Seconds; }
        }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    /// <summary>A wait a script defines by keepWaiting; polled once per frame.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public virtual void Reset()
        {
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;

        public WaitUntil(Func<bool> predicate)
        {
            m_predicate = predicate;
        }

        public override bool keepWaiting
        {
            get { return !m_predicate(); }
        }
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;

        public WaitWhile(Func<bool> predicate)
        {
            m_predicate = predicate;
        }

        public override bool keepWaiting
        {
            get { return m_predicate(); }
        }
    }

    /// <summary>A running coroutine; yield it to wait until it ends.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal bool m_done;
        internal Coroutines.Wait m_wait;
        internal double m_until;
        /// <summary>Bumped at each yield, so one phase never resumes the same coroutine twice.</summary>
        internal int m_step;
        /// <summary>The frame of the last yield: a wait for the next frame never ends in the same one.</summary>
        internal int m_yieldFrame;
        internal readonly List<Coroutine> m_waiters = new List<Coroutine>();

        internal Coroutine()
        {
        }
    }

    /// <summary>The scheduler. Each coroutine runs to its first yield at once, then when its wait is over.</summary>
    internal static class Coroutines
    {
        internal enum Wait { Frame, Seconds, FixedUpdate, EndOfFrame, Child }

        internal static readonly List<Coroutine> s_running = new List<Coroutine>();

        public static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_owner = owner, m_routine = routine };
            s_running.Add(co);
            Resume(co);
            return co;
        }

        static void Resume(Coroutine co)
        {
            while (!co.m_done)
            {
                bool more;
                try
                {
                    more = co.m_routine.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, co.m_owner);
                    more = false;
                }
                if (co.m_done) return;   // stopped from inside its own step
                if (!more)
                {
                    Finish(co);
                    return;
                }
                co.m_step++;
                co.m_yieldFrame = Engine.s_frameCount;
                object y = co.m_routine.Current;
                switch (y)
                {
                    case WaitForSeconds w:
                        co.m_wait = Wait.Seconds;
                        co.m_until = Engine.s_time + w.Seconds;
                        return;
                    case WaitForFixedUpdate _:
                        co.m_wait = Wait.FixedUpdate;
                        return;
                    case WaitForEndOfFrame _:
                        co.m_wait = Wait.EndOfFrame;
                        return;
                    case Coroutine child:
                        if (child.m_done) { co.m_wait = Wait.Frame; return; }
                        co.m_wait = Wait.Child;
                        child.m_waiters.Add(co);
                        return;
                    case IEnumerator nested:
                        // a nested routine runs as its own coroutine; an instant one lets the parent go on now
                        Coroutine inner = Start(co.m_owner, nested);
                        if (co.m_done) return;
                        if (inner.m_done) continue;
                        co.m_wait = Wait.Child;
                        inner.m_waiters.Add(co);
                        return;
                    default:
                        co.m_wait = Wait.Frame;
                        return;
                }
            }
        }

        static void Finish(Coroutine co)
        {
            co.m_done = true;
            s_running.Remove(co);
            Coroutine[] waiters = co.m_waiters.ToArray();
            co.m_waiters.Clear();
            foreach (Coroutine w in waiters)
            {
                if (!w.m_done && w.m_wait == Wait.Child) Resume(w);
            }
        }

        /// <summary>Ends a coroutine where it stands. Whoever waited on it goes on next frame.</summary>
        public static void Stop(Coroutine co)
        {
            if (co.m_done) return;
            co.m_done = true;
            s_running.Remove(co);
            foreach (Coroutine w in co.m_waiters)
            {
                if (!w.m_done && w.m_wait == Wait.Child)
                {
                    w.m_wait = Wait.Frame;
                    w.m_step++;
                    w.m_yieldFrame = Engine.s_frameCount;
                }
            }
            co.m_waiters.Clear();
        }

        public static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_running.ToArray())
            {
                if (ReferenceEquals(co.m_owner, owner)) Stop(co);
            }
        }

        /// <summary>Resumes every coroutine whose wait of these kinds is over.</summary>
        public static void Run(Wait kind, bool alsoSeconds)
        {
            var ready = new List<(Coroutine, int)>();
            foreach (Coroutine co in s_running)
            {
                bool nextFrame = co.m_wait == Wait.Frame || co.m_wait == Wait.Seconds;
                if (nextFrame && co.m_yieldFrame >= Engine.s_frameCount) continue;
                if (co.m_wait == kind || (alsoSeconds && co.m_wait == Wait.Seconds && Engine.s_time >= co.m_until - 1e-6))
                {
                    ready.Add((co, co.m_step));
                }
            }
            foreach ((Coroutine co, int step) in ready)
            {
                if (co.m_done || co.m_step != step) continue;
                MonoBehaviour owner = co.m_owner;
                if (owner.m_destroyed || owner.m_gameObject == null || !owner.m_gameObject.activeInHierarchy)
                {
                    Stop(co);
                    continue;
                }
                Resume(co);
            }
        }

        public static void Clear()
        {
            foreach (Coroutine co in s_running) co.m_done = true;
            s_running.Clear();
        }
    }
}
