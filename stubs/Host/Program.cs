// Stand-in for the game executable: the program a user runs to play the game with the plugins.
using System;
using System.IO;

namespace Host
{
    public static class Program
    {
        /// <summary>
        /// Options: --game DIR (default ./game), --seconds N of simulated time
        /// (default 60), --plugins A,B (DLL names to lay out; default all).
        /// </summary>
        public static int Main(string[] args)
        {
            string game = Path.Combine(Directory.GetCurrentDirectory(), "game");
            float seconds = 60f;
            string[] plugins = null;
            for (int i = 0; i < args.Length; i += 2)
            {
                switch (i + 1 < args.Length ? args[i] : "")
                {
                    case "--game": game = args[i + 1]; break;
                    case "--seconds": seconds = float.Parse(args[i + 1], System.Globalization.CultureInfo.InvariantCulture); break;
                    case "--plugins": plugins = args[i + 1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries); break;
                    default:
                        Console.Error.WriteLine("Usage: Host [--game DIR] [--seconds N] [--plugins A,B]");
                        return 2;
                }
            }

            Launcher launcher = new Launcher(game);
            Console.WriteLine("Game folder: " + launcher.GameRoot);
            Console.WriteLine("Log:         " + Path.Combine(launcher.GameRoot, "BepInEx", "LogOutput.log"));
            Console.WriteLine("Configs:     " + Path.Combine(launcher.GameRoot, "BepInEx", "config"));
            launcher.Start(plugins);
            launcher.Run(seconds);
            launcher.Stop();
            return 0;
        }
    }
}
