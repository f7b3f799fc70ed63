/*
 * Registers the Hafgufa boss with the kit when BepInEx wakes the plugin, then patches the room
 * pathfinder. Awake fills a BossInfo with the template name, display name, required prefabs and
 * the Templates.Build callback, and stores the context that Kit.Register returns in Ctx, which
 * other classes read for logging. If patching fails, the error is logged and the boss stays
 * registered, with KrakenPatches.Active left false.
 */
using System;
using HarmonyLib;
using BepInEx;
using BossKit;

namespace KrakenBoss
{
    // ---------------------------------------------------------------
    // Plugin. Registers the boss with the kit and patches the
    // pathfinder so the deck hull is used.
    // ---------------------------------------------------------------

    [BepInPlugin(GUID, "Hafgufa", "1.0.0")]
    [BepInDependency("com.selsavo.crawlbosskit")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id.
        /// </summary>
        public const string GUID = "com.selsavo.boss.kraken";
        public const string TemplateName = "HafgufaKraken";
        internal static BossContext Ctx;

        private void Awake()
        {
            var info = new BossInfo();
            info.TemplateName = TemplateName;
            info.DisplayName  = "- Challenge HAFGUFA -";
            info.RequiredPrefabs = new string[]
            {
                "EnemyOctopusHead", "TrapPlunger",
                "TrapSideWallWideSpoutLeft", "TrapSideWallWideSpoutRight",
                "TrapProjectileSingle",
                "DFX_octHead_tentacleAttackTinted", "DFX_InvisibleFootSlam",
                "DFX_tentacleBase", "DFXTrapProjectile3",
                "BossVulnSplash", "DottedLineDot",
            };
            info.Build    = Templates.Build;

            // Assigned before patching, so the patch's warning path can already reach Ctx.Log.
            Ctx = Kit.Register(this, info);

            try
            {
                var harmony = new Harmony(GUID);
                // Applies only the patch attributes declared on KrakenPatches.
                harmony.PatchAll(typeof(KrakenPatches));
                KrakenPatches.Active = true;
            }
            catch (Exception e)
            {
                Logger.LogError("Hafgufa's pathfinder patch failed, the deck hull is not used: " + e);
            }
        }
    }
}
