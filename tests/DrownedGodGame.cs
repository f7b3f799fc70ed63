using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BossKit;
using HarmonyLib;
using UnityEngine;

namespace Tests
{
    /// <summary>
    /// The kit and the Drowned God started in this process as the loader starts them, with the boss always the
    /// final one and its self test on, for tests that work the live fight by hand. Harmony tells copies of one
    /// plugin DLL apart by module id alone, so a process loads the plugins once: one such game serves a class.
    /// </summary>
    public sealed class DrownedGodGame : IDisposable
    {
        public DrownedGodGame()
        {
            Engine.Reset();
            Paths.SetGameRoot(Path.Combine(Path.GetTempPath(), "crawl-fight-" + Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllLines(Path.Combine(Paths.ConfigPath, "com.selsavo.boss.cthulhu.cfg"),
                new[] { "[Rotation]", "Mode = Always", "[Debug]", "SelfTest = true" });
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            foreach (Type plugin in new[] { typeof(KitPlugin), typeof(CthulhuBoss.Plugin) })
            {
                BepInPlugin metadata = plugin.GetCustomAttribute<BepInPlugin>();
                Chainloader.PluginInfos[metadata.GUID] = new PluginInfo
                {
                    Metadata = metadata,
                    Location = Path.Combine(Paths.PluginPath, plugin.Assembly.GetName().Name + ".dll"),
                };
                manager.AddComponent(plugin);
            }
            GameBoot.Start();
        }

        public string Log
        {
            get { return File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")); }
        }

        /// <summary>Runs frames until the log holds the text, or the simulated time runs out.</summary>
        public bool RunUntil(string text, float seconds)
        {
            for (float t = 0f; t < seconds && !Log.Contains(text); t += 0.25f)
            {
                Engine.Run(0.25f);
            }
            return Log.Contains(text);
        }

        public void Dispose()
        {
            new Harmony("tests").UnpatchAll();
            Engine.Reset();
        }
    }
}
