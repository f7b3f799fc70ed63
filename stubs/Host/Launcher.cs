// Stand-in for the game executable and the BepInEx loader's start: lays out a game folder, loads the plugins, runs frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// One launch of the game with its plugins. Start lays out the game folder
    /// and loads the plugins the way the loader does; Run plays simulated
    /// seconds; Stop undoes the patches and clears the engine. Like the game,
    /// a process launches once: Harmony tells two copies of one plugin DLL
    /// apart by module id alone.
    /// </summary>
    public sealed class Launcher
    {
        private readonly List<Assembly> m_plugins = new List<Assembly>();
        private readonly ManualLogSource m_log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        public Launcher(string gameRoot)
        {
            GameRoot = Path.GetFullPath(gameRoot);
        }

        public string GameRoot { get; private set; }

        /// <summary>The plugin assemblies loaded by the last Start.</summary>
        public IReadOnlyList<Assembly> Plugins { get { return m_plugins; } }

        /// <summary>
        /// Launches the game: all built plugins, or only those whose DLL names
        /// (without .dll) are in `only`.
        /// </summary>
        public void Start(IEnumerable<string> only = null)
        {
            Engine.Reset();
            Paths.SetGameRoot(GameRoot);
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            LayOutPlugins(only);
            LoadPlugins();
            GameBoot.Start();
        }

        public void Run(float seconds)
        {
            Engine.Run(seconds);
        }

        public void Stop()
        {
            // No id: every instance's patches go, whichever plugin made them.
            new Harmony("host").UnpatchAll();
            Engine.Reset();
            BepInEx.Logging.Logger.CloseLogFile();
        }

        /// <summary>
        /// Copies the chosen plugin DLLs (with their .pdb) into the plugins
        /// folder and removes any other DLL there, so the folder holds exactly
        /// the chosen plugins.
        /// </summary>
        private void LayOutPlugins(IEnumerable<string> only)
        {
            string built = Path.Combine(AppContext.BaseDirectory, "plugins");
            List<string> chosen = Directory.GetFiles(built, "*.dll").Select(Path.GetFileNameWithoutExtension).ToList();
            if (only != null)
            {
                List<string> wanted = only.ToList();
                foreach (string name in wanted.Where(n => !chosen.Contains(n)))
                {
                    m_log.LogWarning("No built plugin " + name + ".dll in " + built);
                }
                chosen = chosen.Where(wanted.Contains).ToList();
            }
            foreach (string file in Directory.GetFiles(Paths.PluginPath))
            {
                string ext = Path.GetExtension(file);
                if ((ext == ".dll" || ext == ".pdb") && !chosen.Contains(Path.GetFileNameWithoutExtension(file)))
                {
                    File.Delete(file);
                }
            }
            foreach (string name in chosen)
            {
                foreach (string ext in new[] { ".dll", ".pdb" })
                {
                    string from = Path.Combine(built, name + ext);
                    string to = Path.Combine(Paths.PluginPath, name + ext);
                    if (File.Exists(from))
                    {
                        // Deleted rather than overwritten: a DLL loaded by an earlier Start in this
                        // process is still mapped from that file.
                        File.Delete(to);
                        File.Copy(from, to);
                    }
                }
            }
        }

        /// <summary>
        /// Loads every DLL in the plugins folder, in name order, and
        /// adds each plugin, dependencies first, to the manager object.
        /// </summary>
        private void LoadPlugins()
        {
            m_plugins.Clear();
            Chainloader.PluginInfos.Clear();
            Dictionary<string, Type> types = new Dictionary<string, Type>();
            List<PluginInfo> found = new List<PluginInfo>();
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                Assembly assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(dll);
                m_plugins.Add(assembly);
                foreach (Type type in LoadableTypes(assembly))
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                    {
                        continue;
                    }
                    if (types.ContainsKey(metadata.GUID))
                    {
                        m_log.LogWarning("Skipping [" + metadata.Name + " " + metadata.Version + "]: GUID " + metadata.GUID + " is already taken");
                        continue;
                    }
                    types[metadata.GUID] = type;
                    found.Add(new PluginInfo
                    {
                        Metadata = metadata,
                        Dependencies = type.GetCustomAttributes<BepInDependency>().ToList(),
                        Location = dll
                    });
                }
            }

            GameObject manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            foreach (PluginInfo info in SortByDependencies(found))
            {
                // Dependencies come first in the order, so a hard one that is not loaded by now is
                // missing or failed.
                string missing = string.Join(", ", info.Dependencies
                    .Where(d => d.Flags == BepInDependency.DependencyFlags.HardDependency
                                && !Chainloader.PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID));
                if (missing.Length > 0)
                {
                    m_log.LogError("Could not load [" + info + "] because it has missing dependencies: " + missing);
                    continue;
                }
                m_log.LogInfo("Loading [" + info + "]");
                // Filled before the component exists: the plugin's constructor reads its Info from here.
                Chainloader.PluginInfos[info.Metadata.GUID] = info;
                try
                {
                    info.Instance = (BaseUnityPlugin)manager.AddComponent(types[info.Metadata.GUID]);
                }
                catch (Exception e)
                {
                    Chainloader.PluginInfos.Remove(info.Metadata.GUID);
                    m_log.LogError("Error loading [" + info + "]: " + (e.InnerException ?? e));
                }
            }
            m_log.LogMessage("Chainloader startup complete");
        }

        /// <summary>
        /// The types that load; a plugin whose dependency DLL is absent still
        /// shows its plugin class, so it can be refused for the missing dependency.
        /// </summary>
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        /// <summary>
        /// The plugins with each one after the plugins it depends on (hard or
        /// soft) that are present; otherwise in the order found.
        /// </summary>
        private static List<PluginInfo> SortByDependencies(List<PluginInfo> plugins)
        {
            Dictionary<string, PluginInfo> byGuid = plugins.ToDictionary(p => p.Metadata.GUID);
            List<PluginInfo> sorted = new List<PluginInfo>();
            HashSet<string> visited = new HashSet<string>();
            foreach (PluginInfo plugin in plugins)
            {
                Visit(plugin, byGuid, visited, sorted);
            }
            return sorted;
        }

        private static void Visit(PluginInfo plugin, Dictionary<string, PluginInfo> byGuid, HashSet<string> visited, List<PluginInfo> sorted)
        {
            // Marked before the dependencies are visited, so a cycle ends instead of recursing forever.
            if (!visited.Add(plugin.Metadata.GUID))
            {
                return;
            }
            foreach (BepInDependency dependency in plugin.Dependencies)
            {
                PluginInfo other;
                if (byGuid.TryGetValue(dependency.DependencyGUID, out other))
                {
                    Visit(other, byGuid, visited, sorted);
                }
            }
            sorted.Add(plugin);
        }
    }
}
