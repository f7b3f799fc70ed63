/*
 * Entry point that reads the config and, when the mod is enabled, installs the patches and starts
 * the background setup. Awake stores the logger and plugin folder, binds every config entry, then
 * applies the Harmony patches declared in Patches and starts the template-building coroutine, plus
 * the optional probe and self-test coroutines. Mode and Weight expose the rotation settings to the
 * boss roll at run start.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.IO;

namespace LabyrinthBoss
{
    [BepInPlugin(GUID, "LabyrinthBoss", Version)]
    [BepInDependency("com.modder.crawlmodloader", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "com.selsavo.labyrinthboss";
        public const string Version = "1.0.0";

        internal static ManualLogSource Log;
        internal static string Folder;

        private static ConfigEntry<RotationMode> s_mode;
        private static ConfigEntry<float> s_weight;

        public enum RotationMode
        {
            Rotation = 0,
            Always = 1,
            Off = 2,
        }

        /// <summary>
        /// Falls back to Rotation if read before Awake has bound the entry.
        /// </summary>
        internal static RotationMode Mode
        {
            get { return s_mode == null ? RotationMode.Rotation : s_mode.Value; }
        }

        /// <summary>
        /// RollBoss gives Asterion a chance of w / (n + w), where n is the number of vanilla
        /// bosses; for example, three vanilla bosses with w = 1 give 1/4. Negative values are
        /// clamped to 0 there.
        /// </summary>
        internal static float Weight
        {
            get { return s_weight == null ? 1f : s_weight.Value; }
        }

        private void Awake()
        {
            Log = Logger;
            Folder = Path.GetDirectoryName(Info.Location);

            ConfigEntry<bool> enabled = Config.Bind("General", "Enabled", true,
                "Master switch for the Asterion boss.");
            s_mode = Config.Bind("Rotation", "Mode", RotationMode.Rotation,
                "Rotation: Asterion is one of the possible final bosses of a run. Always: every run ends with Asterion. Off: never.");
            s_weight = Config.Bind("Rotation", "Weight", 1f,
                "In Rotation mode, how likely Asterion is compared with ONE vanilla boss (1 = equally likely, 2 = twice as likely).");
            ConfigEntry<bool> probe = Config.Bind("Debug", "Probe", false,
                "Write probe.txt with prefab collider/layer facts at launch.");
            ConfigEntry<bool> selfTest = Config.Bind("Debug", "SelfTest", false,
                "Unattended test: from the title screen, start an all-bot attract-mode game, start the Asterion fight and save a log and screenshots to the selftest folder. Do not touch the keyboard or controller while it runs.");

            // Returning here applies no patches and starts no coroutines, so runs stay vanilla
            // even though Mode and Weight are already bound.
            if (!enabled.Value)
            {
                Log.LogInfo("LabyrinthBoss is switched off in its config");
                return;
            }

            // Only the patch methods declared in Patches are applied.
            new Harmony(GUID).PatchAll(typeof(Patches));
            StartCoroutine(Templates.BuildWhenReady());
            if (probe.Value)
                StartCoroutine(Probe.Run(Path.Combine(Folder, "probe.txt")));
            if (selfTest.Value)
            {
                SelfTest.Enabled = true;
                StartCoroutine(SelfTest.Run());
            }
            Log.LogInfo("LabyrinthBoss " + Version + " loaded (rotation " + s_mode.Value.ToString() + ")");
        }
    }
}
