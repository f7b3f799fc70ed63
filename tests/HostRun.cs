using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Tests that start the game in this process share one world (engine, Harmony patches), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The game started from the host as a user starts it: the host program in its own process and game folder,
    /// with the chosen plugins, cfg lines and save.
    /// </summary>
    internal sealed class HostRun
    {
        public readonly string GameRoot = Path.Combine(Path.GetTempPath(), "crawl-test-" + Guid.NewGuid().ToString("N"));
        private readonly string[] m_plugins;

        /// <param name="cfg">Lines "GUID|[Section]|Key = Value", written before the start as a user edits the file.</param>
        public HostRun(string[] plugins, params string[] cfg) : this(plugins, null, cfg)
        {
        }

        /// <summary>A start in a game folder that already holds a player's save.</summary>
        public HostRun(string[] plugins, string save, string[] cfg)
        {
            m_plugins = plugins;
            Directory.CreateDirectory(Path.Combine(GameRoot, "BepInEx", "config"));
            foreach (var group in cfg.Select(c => c.Split('|')).GroupBy(p => p[0]))
            {
                File.WriteAllLines(Path.Combine(GameRoot, "BepInEx", "config", group.Key + ".cfg"),
                    group.SelectMany(p => new[] { p[1], p[2] }));
            }
            if (save != null)
            {
                File.WriteAllText(Path.Combine(GameRoot, "Crawl.sav"), save);
            }
        }

        public string Log
        {
            get { return File.ReadAllText(Path.Combine(GameRoot, "BepInEx", "LogOutput.log")); }
        }

        public string SelfTestFolder
        {
            get { return Path.Combine(GameRoot, "BepInEx", "plugins", "selftest"); }
        }

        /// <summary>Plays the game for that many simulated seconds, then it quits.</summary>
        public HostRun Run(float seconds)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--game", GameRoot,
                         "--seconds", seconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
                         "--plugins", string.Join(",", m_plugins) })
            {
                start.ArgumentList.Add(arg);
            }
            using (Process host = Process.Start(start))
            {
                host.StandardError.ReadToEndAsync();
                host.StandardOutput.ReadToEnd();
                host.WaitForExit();
                Assert.Equal(0, host.ExitCode);
            }
            return this;
        }
    }
}
