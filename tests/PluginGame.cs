using System;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BossKit;
using HarmonyLib;
using UnityEngine;

namespace Tests
{
    /// <summary>
    /// Plugins started in this process as the loader starts them, with a cfg a user wrote, for tests that work the
    /// live fight by hand. Harmony tells copies of one plugin DLL apart by module id alone, so a process loads the
    /// plugins once: one such game serves a class. Dispose undoes the patches and clears the world.
    /// </summary>
    public abstract class PluginGame : IDisposable
    {
        /// <summary>A boss always the final one, with its self test on.</summary>
        protected static readonly string[] AlwaysWithSelfTest = { "[Rotation]", "Mode = Always", "[Debug]", "SelfTest = true" };

        private readonly Type[] m_plugins;
        /// <summary>The frame length that RunUntil plays by default.</summary>
        protected float m_step = 0.25f;

        protected PluginGame(string guid, string[] cfg, params Type[] plugins)
        {
            m_plugins = plugins;
            NewLaunch();
            Engine.Reset();
            Paths.SetGameRoot(Path.Combine(Path.GetTempPath(), "crawl-fight-" + Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            File.WriteAllLines(Path.Combine(Paths.ConfigPath, guid + ".cfg"), cfg);
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            foreach (Type plugin in plugins)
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

        /// <summary>
        /// The kit runs one self test a launch and keeps that in its statics, which outlive a game in this
        /// process: each game starts them afresh, as a new launch of the game does.
        /// </summary>
        private static void NewLaunch()
        {
            foreach (FieldInfo f in typeof(KitSelfTest).GetFields(BindingFlags.NonPublic | BindingFlags.Static))
            {
                if (f.FieldType == typeof(StringBuilder))
                {
                    ((StringBuilder)f.GetValue(null)).Clear();
                }
                else
                {
                    f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
                }
            }
            AccessTools.Field(typeof(KitSelfTest), "s_prevAttempts").SetValue(null, -1);
        }

        public string Log
        {
            get { return File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")); }
        }

        /// <summary>Runs frames until <paramref name="done"/> holds, or the simulated time runs out.</summary>
        public bool RunUntil(Func<bool> done, float seconds, float step = 0f)
        {
            step = step > 0f ? step : m_step;
            for (float t = 0f; t < seconds && !done(); t += step)
            {
                Engine.Run(step);
            }
            return done();
        }

        /// <summary>Runs frames until the log holds the text, or the simulated time runs out.</summary>
        public bool RunUntil(string text, float seconds)
        {
            return RunUntil(() => Log.Contains(text), seconds);
        }

        /// <summary>A player with no body of its own, a person or a bot, who works a station or a fodder by hand.</summary>
        public static Player Ghost(string name, bool bot)
        {
            Player ghost = new GameObject(name).AddComponent<Player>();
            ghost.SetPlayerData(new PlayerData(name, bot ? 5 : 4, bot));
            return ghost;
        }

        /// <summary>Presses the trap's attack, a frame of <paramref name="step"/> between tries, until it fires; true when it did.</summary>
        public static bool Press(PropTrap trap, int tries, float step)
        {
            for (int i = 0; i < tries; i++)
            {
                if (trap.Action())
                {
                    return true;
                }
                Engine.Run(step);
            }
            return false;
        }

        public void Dispose()
        {
            foreach (Type plugin in m_plugins)
            {
                Chainloader.PluginInfos.Remove(plugin.GetCustomAttribute<BepInPlugin>().GUID);
            }
            new Harmony("tests").UnpatchAll();
            Engine.Reset();
        }
    }

    /// <summary>The kit and the Drowned God, the boss always the final one and its self test on.</summary>
    public sealed class DrownedGodGame : PluginGame
    {
        public DrownedGodGame() : base("com.selsavo.boss.cthulhu", AlwaysWithSelfTest, typeof(KitPlugin), typeof(CthulhuBoss.Plugin))
        {
        }
    }
}
