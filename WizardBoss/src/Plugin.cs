/*
 * Registers the Vael boss with the boss kit when the plugin loads, then applies the Harmony
 * patches in WizardPatches separately so a patching failure is only logged.
 */
using BossKit;
using HarmonyLib;
using UnityEngine;

namespace WizardBoss
{
    [BepInEx.BepInPlugin(GUID, "WizardBoss", "1.0.0")]
    [BepInEx.BepInDependency("com.selsavo.crawlbosskit", BepInEx.BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BepInEx.BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the plugin id and as the Harmony instance id.
        /// </summary>
        public const string GUID = "com.selsavo.boss.wizard";

        /// <summary>
        /// Keeps the context returned by Kit.Register where other code can reach it statically.
        /// </summary>
        internal static BossContext Ctx;

        void Awake()
        {
            Ctx = Kit.Register(this, new BossInfo
            {
                TemplateName = "VaelTowerWizard",
                DisplayName = "- Challenge VAEL -",
                RequiredPrefabs = Templates.RequiredPrefabs,
                Build = Templates.Build,
                DefaultMode = RotationMode.Rotation,
                DefaultWeight = 1f,
            });

            // Own Harmony instance inside its own try: a failure here does not
            // stop the boss from registering.
            try { new Harmony(GUID).PatchAll(typeof(WizardPatches)); }
            catch (System.Exception e)
            {
                // Logged and swallowed, so the boss stays registered even without the patches.
                Logger.LogError("WizardBoss patch failed, Stone Dust has no immunity window: " + e);
            }
        }
    }
}
