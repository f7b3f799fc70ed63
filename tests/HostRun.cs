using System;
using System.IO;
using System.Linq;
using Xunit;

// The game is one process-wide world (engine, Harmony patches), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A game started from the host as a user starts it, in its own folder, with the chosen plugins and cfg lines.
    /// </summary>
    internal sealed class HostRun : IDisposable
    {
        public readonly Host.Launcher Launcher;

        public HostRun(string[] plugins, params string[] cfg) : this(plugins, null, cfg)
        {
        }

        /// <summary>A start in a game folder that already holds a player's save.</summary>
        public HostRun(string[] plugins, string save, string[] cfg)
        {
            string root = Path.Combine(Path.GetTempPath(), "crawl-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            // cfg lines are "GUID|[Section]|Key = Value": written before the start, as a user edits the file.
            foreach (var group in cfg.Select(c => c.Split('|')).GroupBy(p => p[0]))
            {
                File.WriteAllLines(Path.Combine(root, "BepInEx", "config", group.Key + ".cfg"),
                    group.SelectMany(p => new[] { p[1], p[2] }));
            }
            if (save != null)
            {
                File.WriteAllText(Path.Combine(root, "Crawl.sav"), save);
            }
            Launcher = new Host.Launcher(root);
            Launcher.Start(plugins);
        }

        public string Log
        {
            get { return File.ReadAllText(Path.Combine(Launcher.GameRoot, "BepInEx", "LogOutput.log")); }
        }

        /// <summary>Runs frames until the log holds the text, or the simulated time runs out.</summary>
        public bool RunUntil(string text, float seconds)
        {
            for (float t = 0f; t < seconds; t += 1f)
            {
                if (Log.Contains(text))
                {
                    return true;
                }
                Launcher.Run(1f);
            }
            return Log.Contains(text);
        }

        public void Dispose()
        {
            Launcher.Stop();
        }
    }
}
