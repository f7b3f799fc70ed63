// Stand-in for the BepInEx loader: the plugin base class, the plugin attributes and what the loader knows of each plugin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Marks a plugin class with its GUID, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = new Version(version);
        }

        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
    }

    /// <summary>Another plugin that must (hard) or may (soft) load before this one.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            /// <summary>The plugin is not loaded without it.</summary>
            HardDependency = 1,
            /// <summary>Only the load order is affected.</summary>
            SoftDependency = 2
        }

        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency)
        {
            DependencyGUID = guid;
            Flags = flags;
        }

        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
    }

    /// <summary>What the loader knows of a loaded plugin.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public IEnumerable<BepInDependency> Dependencies { get; set; }
        /// <summary>Path of the plugin's DLL.</summary>
        public string Location { get; set; }
        public BaseUnityPlugin Instance { get; set; }

        public override string ToString()
        {
            return Metadata.Name + " " + Metadata.Version;
        }
    }

    /// <summary>
    /// Base class of every plugin: a component on the loader's manager object
    /// with its own log source and config file.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (metadata == null)
            {
                throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute");
            }
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out info))
            {
                // Made outside the loader (a test adding the component itself): describe it from its own type.
                info = new PluginInfo
                {
                    Metadata = metadata,
                    Dependencies = GetType().GetCustomAttributes<BepInDependency>(),
                    Location = GetType().Assembly.Location,
                    Instance = this
                };
            }
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; private set; }
        protected ManualLogSource Logger { get; private set; }
        public ConfigFile Config { get; private set; }
    }
}
