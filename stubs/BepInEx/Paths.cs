// Stand-in for the BepInEx loader: the folders of a game install that the loader and its plugins use.
using System.IO;

namespace BepInEx
{
    /// <summary>
    /// Where the game, the loader's folder, the plugins and their configs live.
    /// Empty until the host calls SetGameRoot.
    /// </summary>
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string ConfigPath { get; private set; }

        /// <summary>
        /// Stand-in only: points every path at a game folder and starts a fresh
        /// LogOutput.log there, as a new launch of the game would.
        /// </summary>
        public static void SetGameRoot(string root)
        {
            GameRootPath = Path.GetFullPath(root);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            Logging.Logger.OpenLogFile(Path.Combine(BepInExRootPath, "LogOutput.log"));
        }
    }
}
