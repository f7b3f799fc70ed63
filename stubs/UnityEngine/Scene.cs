// Stand-in for the Unity engine: scenes by name (SceneManager, Scene).
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    /// <summary>A handle on a loaded scene.</summary>
    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;

        internal Scene(int handle)
        {
            m_Handle = handle;
        }

        public string name
        {
            get { return SceneManager.NameOf(m_Handle); }
        }

        public int handle
        {
            get { return m_Handle; }
        }

        public static bool operator ==(Scene a, Scene b) { return a.m_Handle == b.m_Handle; }
        public static bool operator !=(Scene a, Scene b) { return a.m_Handle != b.m_Handle; }
        public bool Equals(Scene other) { return m_Handle == other.m_Handle; }
        public override bool Equals(object other) { return other is Scene s && s.m_Handle == m_Handle; }
        public override int GetHashCode() { return m_Handle; }
    }

    /// <summary>One active scene at a time; loading one destroys the roots not kept by DontDestroyOnLoad.</summary>
    public static class SceneManager
    {
        /// <summary>The handle of the scene DontDestroyOnLoad moves roots to.</summary>
        internal const int DontDestroyScene = -1;

        static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();
        static int s_nextHandle;
        static int s_active;

        static SceneManager()
        {
            ResetScenes();
        }

        internal static int ActiveHandle
        {
            get { return s_active; }
        }

        internal static string NameOf(int handle)
        {
            return s_names.TryGetValue(handle, out string n) ? n : null;
        }

        internal static Scene ByHandle(int handle)
        {
            return new Scene(handle);
        }

        /// <summary>Back to one empty untitled scene, as at start-up.</summary>
        internal static void ResetScenes()
        {
            s_names.Clear();
            s_names[DontDestroyScene] = "DontDestroyOnLoad";
            s_nextHandle = 1;
            s_active = s_nextHandle++;
            s_names[s_active] = "";
        }

        public static Scene GetActiveScene()
        {
            return new Scene(s_active);
        }

        /// <summary>
        /// Loads at once (the real engine waits a frame): every root outside DontDestroyOnLoad is destroyed
        /// and the new scene becomes the active one, so objects made next belong to it.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            foreach (Object o in Engine.AllObjects())
            {
                if (o is GameObject g && !g.m_destroyed && g.transform.parent == null && g.m_scene != DontDestroyScene)
                {
                    Engine.DestroyNow(g);
                }
            }
            foreach (int h in new List<int>(s_names.Keys))
            {
                if (h != DontDestroyScene) s_names.Remove(h);
            }
            int handle = s_nextHandle++;
            s_names[handle] = sceneName;
            s_active = handle;
        }
    }
}
