/*
 * Registers the boss with the kit when the plugin loads, then applies the Harmony patches in
 * IgnisBotPatch. Registration comes first and does not depend on the patch. The returned context
 * is kept in Ctx for other code in this assembly, such as Probe.Note. CueSpec only forwards every
 * argument to the kit's CueSpec base, giving this namespace its own name for it.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using BossKit;
using HarmonyLib;
using UnityEngine;

namespace DragonBoss
{
    [BepInPlugin(GUID, "DragonBoss", "1.0.0")]
    [BepInDependency("com.selsavo.crawlbosskit", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "com.selsavo.boss.dragon";
        internal static BossContext Ctx;

        void Awake()
        {
            // Ctx is null until Register returns; readers such as Probe.Note check for that.
            Ctx = BossKit.Kit.Register(this, new BossInfo
            {
                TemplateName = "IgnisHoardWyrm",
                DisplayName = "- Challenge IGNIS -",
                RequiredPrefabs = new[]
                {
                    "EnemySmallDragon", "TrapFlameColumn", "TrapProjectileSingleCentral",
                    "FlameThrowerProjectile", "DamageDragonBite", "MinotaurSwipe",
                    "DFX_Lava", "DFXTrapProjectile1"
                },
                Build = Templates.Build
            });

            // The bot cover patch is optional: a failure here leaves every other
            // mechanic intact.
            try
            {
                new Harmony(GUID).PatchAll(typeof(IgnisBotPatch));
                // Set only after PatchAll returns without throwing.
                IgnisBotPatch.Active = true;
            }
            catch (Exception e)
            {
                // The exception is logged in full and loading goes on.
                Logger.LogError("Ignis's bot cover patch failed, a bot hero takes the vulnerable path "
                    + "in the inhale: " + e);
            }
        }
    }
}
namespace DragonBoss
{
    internal sealed class CueSpec : BossKit.CueSpec
    {
        public CueSpec(string name, float volume, float pitchMin, float pitchMax,
            float clipVolumeMin, float clipVolumeMax, float startDelay, float shakeTime,
            CameraMain.eShake shakeType, int priority, float noDuplicateTime, string[] files)
            : base(name, volume, pitchMin, pitchMax, clipVolumeMin, clipVolumeMax, startDelay,
                shakeTime, shakeType, priority, noDuplicateTime, files) { }
    }
}
