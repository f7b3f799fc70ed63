using System;
using System.IO;
using BepInEx;
using BossKit;
using HarmonyLib;
using UnityEngine;

namespace Tests
{
    /// <summary>
    /// The kit started in this process beside the game, so a test's own boss plugin can register and build
    /// through it. Dispose undoes the kit's patches and clears the world.
    /// </summary>
    internal sealed class KitGame : IDisposable
    {
        private readonly GameObject m_manager;

        public KitGame()
        {
            Engine.Reset();
            Paths.SetGameRoot(Path.Combine(Path.GetTempPath(), "crawl-kit-" + Guid.NewGuid().ToString("N")));
            m_manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(m_manager);
            m_manager.AddComponent<KitPlugin>();
            GameBoot.Start();
        }

        /// <summary>Registers the plugin's boss and runs frames until its build is done or has failed.</summary>
        public BossContext Build<TPlugin>(BossInfo info) where TPlugin : BaseUnityPlugin
        {
            BossContext ctx = Kit.Register(m_manager.AddComponent<TPlugin>(), info);
            for (int i = 0; i < 30 && !ctx.Ready && ctx.Failure == null; i++)
            {
                Engine.Run(1f);
            }
            return ctx;
        }

        public void Dispose()
        {
            new Harmony("tests").UnpatchAll();
            Engine.Reset();
        }
    }
}
