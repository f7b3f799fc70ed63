/*
 * Registers the boss with BossKit when BepInEx loads the plugin, handing over its template name,
 * display name, the prefabs it needs and the Templates.Build callback.
 */
using BossKit;
using UnityEngine;

namespace GoblinKingBoss
{
    [BepInEx.BepInPlugin("com.selsavo.boss.goblinking", "GoblinKingBoss", "1.0.0")]
    [BepInEx.BepInDependency("com.selsavo.crawlbosskit", BepInEx.BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BepInEx.BaseUnityPlugin
    {
        /// <summary>
        /// Context returned by Kit.Register. The other classes log through it, so it is null until
        /// Awake has run.
        /// </summary>
        internal static BossContext Ctx;
        private void Awake()
        {
            BossInfo info = new BossInfo();
            info.TemplateName = "GrukkGoblinKing";
            info.DisplayName = "- Challenge GRUKK -";
            info.RequiredPrefabs = new string[]
            {
                "EnemyGoblin", "TrapFloorSpikes_BelowMedium", "TrapFloorSawSmall", "TrapGenericYellow",
                "DFX_InvisibleFloorSpikes", "DFX_MineCart1Roll", "Effect_BombExplosion",
                "OrcSwipe", "GoblinDaggerProjectile"
            };
            info.Build = Templates.Build;
            info.DefaultMode = RotationMode.Rotation;
            info.DefaultWeight = 1f;
            Ctx = Kit.Register(this, info);
        }
    }
}
