// Stand-in for the Unity engine: MonoBehaviour (script messages, coroutines) and ScriptableObject.
using System;
using System.Collections;

namespace UnityEngine
{
    /// <summary>A script component. The engine sends it the messages its type declares, at any access level.</summary>
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_awoken;
        [NonSerialized] internal bool m_enabledState;
        [NonSerialized] internal bool m_started;
        [NonSerialized] internal bool m_startQueued;
        [NonSerialized] internal MessageTable m_messages;

        public MonoBehaviour()
        {
            m_messages = MessageTable.For(GetType());
            Engine.RegisterBehaviour(this);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                Debug.LogError("StartCoroutine: the routine is null");
                return null;
            }
            if (m_gameObject == null || !m_gameObject.activeInHierarchy || m_destroyed)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.m_owner == this) Coroutines.Stop(routine);
        }

        public void StopAllCoroutines()
        {
            Coroutines.StopAll(this);
        }
    }

    /// <summary>A data object outside the scene; it gets Awake and OnEnable when created.</summary>
    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            Lifecycle.ScriptableCreated(so);
            return so;
        }

        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }
    }
}
