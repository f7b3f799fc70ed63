/*
 * Registers the Drowned God with the boss kit when BepInEx wakes the plugin. It fills a BossInfo
 * and hands it to Kit.Register, then keeps the returned context in Ctx.
 */
using BepInEx;

namespace CthulhuBoss
{
    [BepInPlugin("com.selsavo.boss.cthulhu", "CthulhuBoss", "1.0.0")]
    [BepInDependency("com.selsavo.crawlbosskit", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Null until Awake has registered the boss.
        /// </summary>
        internal static BossKit.BossContext Ctx;

        void Awake()
        {
            var info = new BossKit.BossInfo();
            info.TemplateName = "DrownedGod";
            info.DisplayName = "- Challenge CTHULHU -";
            // Game prefabs the boss's templates clone.
            info.RequiredPrefabs = new[]
            {
                "EnemyDarkGuardian", "GuardianSwipe1", "DFXHandBase", "EnemyMinotaur",
                "DFXBotAvoid-Minotaur", "TrapProjectileSingle", "TrapBackWallSpout",
                "DFXTrapProjectile1",
            };
            // The kit is handed the template builder here; this plugin does not call it.
            info.Build = DrownedTemplates.Build;
            Ctx = BossKit.Kit.Register(this, info);
        }
    }
}
