// Stand-in for the Unity engine: scenes by name (SceneManager, Scene).
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }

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

        public bool isLoaded
        {
            get { return IsValid(); }
        }

        public bool IsValid()
        {
            return m_Handle != 0 && SceneManager.NameOf(m_Handle) != null;
        }

        public GameObject[] GetRootGameObjects()
        {
            var roots = new List<GameObject>();
            foreach (Object o in Engine.AllObjects())
            {
                if (o is GameObject g && g.transform.parent == null && g.m_scene == m_Handle) roots.Add(g);
            }
            return roots.ToArray();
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
        internal static double s_loadTime;

        static SceneManager()
        {
            ResetScenes();
        }

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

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
            s_loadTime = 0;
            sceneLoaded = null;
        }

        public static int sceneCount
        {
            get { return s_names.Count - 1; }
        }

        public static Scene GetActiveScene()
        {
            return new Scene(s_active);
        }

        public static Scene GetSceneByName(string name)
        {
            foreach (KeyValuePair<int, string> kv in s_names)
            {
                if (kv.Key != DontDestroyScene && kv.Value == name) return new Scene(kv.Key);
            }
            return new Scene(0);
        }

        public static void LoadScene(string sceneName)
        {
            LoadScene(sceneName, LoadSceneMode.Single);
        }

        /// <summary>
        /// Loads at once (the real engine waits a frame): with Single, every root outside DontDestroyOnLoad
        /// is destroyed and the new scene becomes the active one, so objects made next belong to it.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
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
            }
            int handle = s_nextHandle++;
            s_names[handle] = sceneName;
            if (mode == LoadSceneMode.Single)
            {
                s_active = handle;
                s_loadTime = Engine.s_time;
            }
            Action<Scene, LoadSceneMode> handler = sceneLoaded;
            if (handler != null)
            {
                try
                {
                    handler(new Scene(handle), mode);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
