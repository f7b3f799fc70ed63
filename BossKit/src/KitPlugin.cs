/*
 * Runs as a BepInEx plugin that patches the game with Harmony and then, in a coroutine, waits for
 * the three shared prefabs, with a limit of 180 passed to KitTemplates.WaitForPrefabs. It then
 * builds the shared parts under a hidden holder that persists across scenes and releases the
 * pending bosses. Each boss gets its own coroutine that waits for its RequiredPrefabs before
 * Kit.BuildOne. If patching or the shared build fails, PastShared is still set and every unbuilt
 * boss is failed. Later registrations then fail through BuildBoss.
 */
using System;
using System.Collections;
using UnityEngine;
using BepInEx;
using HarmonyLib;

namespace BossKit
{
    /// <summary>
    /// The kit's own plugin: applies the kit's patches, builds the shared boss parts once their prefabs are
    /// loaded, then builds every registered boss.
    /// </summary>
    [BepInPlugin(GUID, "CrawlBossKit", Version)]
    [BepInDependency("com.modder.crawlmodloader", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.selsavo.labyrinthboss", BepInDependency.DependencyFlags.SoftDependency)]
    public class KitPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.selsavo.crawlbosskit";
        public const string Version = "1.0.0";

        // All three must be loaded before the shared parts are built.
        private static readonly string[] SharedPrefabs =
        {
            "BossHydra", "RoomBossHydra_Colosseum", "RoomBossHydraEntry"
        };

        internal static KitPlugin Instance;
        internal static Transform SharedHolder;

        private void Awake()
        {
            // Instance is set before anything can fail, so Register always finds it once Awake has
            // run.
            Instance = this;
            Kit.SetLog(new KitLog(Logger));
            AsterionInterop.NoteLaunch();
            try
            {
                // On failure, PastShared is set and the queue is emptied without starting Builder.
                // A later Register then goes straight to StartBuild, where BuildBoss sees
                // SharedFailure.
                new Harmony(GUID).PatchAll(typeof(KitPatches));
            }
            catch (Exception e)
            {
                Kit.Log.Error("CrawlBossKit could not apply its patches, no kit boss will run: " + e);
                Kit.SharedFailure = "patches failed: " + e.Message;
                Kit.PastShared = true;
                Kit.FailAll("shared build failed: " + Kit.SharedFailure);
                Kit.TakePending();
                return;
            }
            StartCoroutine(Builder());
            KitSelfTest.StartPending();
            Kit.Log.Info("CrawlBossKit " + Version + " loaded (kit API " + Kit.ApiVersion + ")");
        }

        internal void StartBuild(BossContext ctx)
        {
            StartCoroutine(BuildBoss(ctx));
        }

        private IEnumerator Builder()
        {
            string missing = null;
            // The callback stores the name of a prefab that did not load; missing stays null when
            // all of them arrived.
            yield return StartCoroutine(KitTemplates.WaitForPrefabs(SharedPrefabs, 180f, n => missing = n));
            if (missing != null)
            {
                Kit.SharedFailure = "prefab " + missing + " never loaded";
            }
            else
            {
                try
                {
                    var holder = new GameObject("CrawlBossKit_Shared");
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                    holder.SetActive(false);
                    KitPlugin.SharedHolder = holder.transform;
                    HydraConfig.Build();
                    BossBar.BuildTemplate(KitPlugin.SharedHolder);
                    // SharedReady is set only when both shared builds return without throwing.
                    Kit.SharedReady = true;
                    Kit.Log.Info("Shared boss parts built (boss bar " +
                        (BossBar.Template != null ? "ready" : "missing") + ")");
                }
                catch (Exception e)
                {
                    Kit.SharedFailure = e.Message;
                    Kit.Log.Error("CrawlBossKit shared build failed, no kit boss will run: " + e);
                }
            }
            // PastShared is set on both outcomes, before the queue is drained, so a boss
            // registered from now on is built directly instead of waiting in a list nobody drains
            // again.
            Kit.PastShared = true;
            if (Kit.SharedFailure != null)
            {
                Kit.FailAll("shared build failed: " + Kit.SharedFailure);
                Kit.TakePending();
                yield break;
            }
            // Each pending boss gets its own coroutine, so one boss's slow prefab wait does not
            // hold up the others.
            foreach (var ctx in Kit.TakePending())
            {
                StartBuild(ctx);
            }
        }

        private IEnumerator BuildBoss(BossContext ctx)
        {
            if (Kit.SharedFailure != null)
            {
                Kit.Fail(ctx, "shared build failed: " + Kit.SharedFailure);
                yield break;
            }
            // A switched-off boss gets Failure set without calling Kit.Fail, so it logs at Info
            // level rather than as a warning.
            if (ctx.Enabled != null && !ctx.Enabled.Value)
            {
                ctx.Failure = "switched off";
                Kit.Log.Info(ctx.Info.TemplateName + " is switched off in its config");
                yield break;
            }
            string missing = null;
            yield return StartCoroutine(KitTemplates.WaitForPrefabs(ctx.Info.RequiredPrefabs, 180f, n => missing = n));
            if (missing != null)
            {
                Kit.Fail(ctx, "prefab " + missing + " never loaded");
                yield break;
            }
            Kit.BuildOne(ctx);
        }
    }
}
