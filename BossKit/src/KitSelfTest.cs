/*
 * Runs a one-time end-to-end test for a single requested boss. Request stores the first context,
 * and StartPending starts Run on the plugin. Run creates a selftest folder, backs up the save, and
 * waits for the templates and the main menu scene. It then starts attract mode and hands the
 * current room to the boss's encounter with the attempt cap raised. Note timestamps each line into
 * a shared log and rewrites the log file. A "boss killed" or "hero killed" note marks the test
 * finished and restores the cap, and Run stops ten seconds later.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BossKit
{
    /// <summary>
    /// Opt-in end-to-end check. It waits for the title screen and the boss's
    /// templates, backs up the save, starts attract mode, starts the boss's
    /// encounter, and writes a log and screenshots into the kit folder until
    /// the boss or the hero is killed.
    /// </summary>
    public static class KitSelfTest
    {
        /// <summary>
        /// The whole log stays in memory, and Flush rewrites the file from it, so the file on disk
        /// always holds every line so far.
        /// </summary>
        private static readonly StringBuilder s_log = new StringBuilder();
        private static BossContext s_ctx;
        /// <summary>
        /// Only the first requesting context is kept, so one boss is tested per launch.
        /// </summary>
        private static BossContext s_requested;
        /// <summary>
        /// Makes StartPending start Run at most once, even when it is reached from several places.
        /// </summary>
        private static bool s_started;
        private static string s_dir;
        /// <summary>
        /// Note prints offsets from this value, right-aligned to seven characters. For example, a
        /// note 12.34 s after Run starts reads "   12.3s  ...".
        /// </summary>
        private static float s_start;
        private static bool s_finished;
        /// <summary>
        /// -1 marks that no cap is saved. RestoreAttempts resets to this value after restoring, so
        /// the cap is put back at most once.
        /// </summary>
        private static int s_prevAttempts = -1;

        /// <summary>
        /// Whether a self-test is in progress.
        /// </summary>
        public static bool Active { get { return s_ctx != null && !s_finished; } }

        internal static void Request(BossContext ctx)
        {
            if (s_requested != null)
            {
                Kit.Log.Warn("SelfTest is on for " + ctx.Info.TemplateName + " too; only " + s_requested.Info.TemplateName + " is tested this launch");
                return;
            }
            s_requested = ctx;
            // When the plugin does not exist yet, the request waits in s_requested for a later
            // StartPending call.
            if (KitPlugin.Instance != null) StartPending();
        }

        /// <summary>
        /// Starts the requested test as a coroutine on the kit's plugin, once
        /// the plugin exists.
        /// </summary>
        internal static void StartPending()
        {
            if (s_requested == null || s_started || KitPlugin.Instance == null) return;
            s_started = true;
            s_ctx = s_requested;
            KitPlugin.Instance.StartCoroutine(Run());
        }

        public static void Note(string what)
        {
            // Notes sent before Run has set the folder are dropped, not buffered.
            if (s_ctx == null || s_dir == null) return;
            string line = string.Format("{0,7:0.0}s  {1}", Time.realtimeSinceStartup - s_start, what);
            s_log.AppendLine(line);
            s_ctx.Log.Info("[selftest] " + what);
            Flush();
            // The comparison is exact and case-sensitive, so only these two strings end the test.
            if (what == "boss killed" || what == "hero killed")
            {
                // The fight is over, so the test is over.
                s_finished = true;
                RestoreAttempts();
            }
        }

        /// <summary>
        /// Puts the boss attempt cap back to what it was before the test.
        /// </summary>
        private static void RestoreAttempts()
        {
            // The -1 marker, or any saved cap of zero or below, is left alone.
            if (s_prevAttempts <= 0) return;
            try { SystemMenu.SetBossAttemptsAllowed(s_prevAttempts); }
            catch (Exception e) { Kit.Log.WarnOnce("selftest restore attempts", e); }
            s_prevAttempts = -1;
        }

        private static void Flush()
        {
            // Write errors are swallowed, so logging never stops the test.
            try { File.WriteAllText(Path.Combine(s_dir, "selftest.log"), s_log.ToString()); }
            catch (Exception) { }
        }

        private static IEnumerator Run()
        {
            BossContext ctx = s_ctx;
            try
            {
                // Falls back to the plugins folder when the context has no folder of its own.
                s_dir = Path.Combine(ctx.Folder ?? BepInEx.Paths.PluginPath, "selftest");
                Directory.CreateDirectory(s_dir);
            }
            catch (Exception e)
            {
                Kit.Log.Error("SelfTest cannot create its folder: " + e.Message);
                // Clearing s_ctx makes Active false and Note silent. s_started stays true, so the
                // test is not started again.
                s_ctx = null;
                yield break;
            }
            s_start = Time.realtimeSinceStartup;
            BackupSave();
            Note("self-test armed for " + ctx.Info.TemplateName + ", waiting for the title screen and the templates");

            // Polls once a second. A template failure ends the test only when Kit.PastShared is
            // also true; otherwise the wait continues.
            while (!ctx.Ready || SceneManager.GetActiveScene().name != "SceneMenuMain")
            {
                if (!ctx.Ready && ctx.Failure != null && Kit.PastShared)
                {
                    Note("templates failed: " + ctx.Failure);
                    yield break;
                }
                yield return new WaitForSeconds(1f);
            }
            yield return new WaitForSeconds(3f);

            Note("starting attract mode");
            SystemMenu.StartAttractMode();

            float shotAt = 0f;
            int shot = 0;
            float bossAt = -1f;
            float endAt = -1f;
            bool bossStarted = false;
            while (true)
            {
                yield return null;
                KeepAttractAlive();
                // Frames outside a game level skip everything below, including screenshots and the
                // end checks.
                if (!SystemMain.GetIsGameLevel()) continue;
                if (!bossStarted && Util.Hero() != null && SystemLevel.GetCurrentRoom() != null)
                {
                    // Let the attract intro finish before the room is handed over.
                    if (bossAt < 0f) bossAt = Time.realtimeSinceStartup + 4f;
                    else if (Time.realtimeSinceStartup >= bossAt && !SystemLevel.GetBossEncounterActive())
                    {
                        // Set before the try, so a failed start is not retried every frame.
                        bossStarted = true;
                        try
                        {
                            // The cap is saved before it is raised to 99, so RestoreAttempts can
                            // put it back.
                            s_prevAttempts = SystemMenu.GetBossAttemptsAllowed();
                            SystemMenu.SetBossAttemptsAllowed(99);
                            Note("starting the encounter");
                            SystemLevel.GetBossEncounter().Start(SystemLevel.GetCurrentRoom(), null, ctx.Template);
                        }
                        catch (Exception e)
                        {
                            Note("starting the encounter failed: " + e);
                            RestoreAttempts();
                            yield break;
                        }
                    }
                }
                // shotAt starts at 0, so the first screenshot is taken on the first frame after
                // the encounter starts, then every four seconds.
                if (bossStarted && Time.realtimeSinceStartup >= shotAt)
                {
                    shotAt = Time.realtimeSinceStartup + 4f;
                    // Files are numbered from zero with three digits: shot_000.png, shot_001.png,
                    // and so on.
                    string path = Path.Combine(s_dir, string.Format("shot_{0:000}.png", shot++));
                    try { Application.CaptureScreenshot(path); }
                    catch (Exception e) { Kit.Log.WarnOnce("selftest screenshot", e); }
                    Note(string.Format("screenshot {0}; boss {1}; hero {2}", Path.GetFileName(path), BossHealth(ctx), HeroHealth()));
                }
                // endAt is set only once, ten seconds after the finish, so a few more screenshots
                // record the aftermath.
                if (s_finished && endAt < 0f) endAt = Time.realtimeSinceStartup + 10f;
                if (endAt > 0f && Time.realtimeSinceStartup > endAt) break;
                // At one shot per four seconds, the 151st shot stops the test after about ten
                // minutes whatever the outcome.
                if (shot > 150) break;
            }

            // Covers a loop that ended on the shot limit. After a kill note has restored the cap,
            // this call does nothing.
            RestoreAttempts();
            Note("self-test done");
            s_finished = true;
        }

        /// <summary>
        /// The tested boss's health and phase, for the log.
        /// </summary>
        private static string BossHealth(BossContext ctx)
        {
            try
            {
                // Returns the first living KitBoss built from this context.
                foreach (KitBoss b in UnityEngine.Object.FindObjectsOfType<KitBoss>())
                    if (b != null && b.Ctx == ctx && b.LifeBody != null && b.LifeBody.Alive)
                        return b.LifeHealth.GetHealthCurrent().ToString("0.0") + " hp (phase " + b.Phase + ")";
            }
            catch (Exception) { }
            // A dash means no living boss was found or reading it failed.
            return "-";
        }

        private static string HeroHealth()
        {
            try
            {
                Player p = Util.Hero();
                return p != null && p.GetHealthComponent() != null ? p.GetHealthComponent().GetHealthCurrent().ToString("0.0") + " hp" : "-";
            }
            catch (Exception) { return "-"; }
        }

        /// <summary>
        /// Holds attract mode's timer at zero so the demo does not move on
        /// while the test runs.
        /// </summary>
        private static void KeepAttractAlive()
        {
            // Resets the menu's m_attractModeTimer to 0 on every frame while attract mode is on.
            try { if (SystemMenu.GetAttractMode()) Util.Set(Singleton<SystemMenu>.Instance, "m_attractModeTimer", 0f); }
            catch (Exception e) { Kit.Log.WarnOnce("attract timer", e); }
        }

        /// <summary>
        /// Copies the game's save into the test folder before the test runs.
        /// </summary>
        private static void BackupSave()
        {
            try
            {
                // The copy overwrites any earlier backup, so only the save from just before the
                // latest test is kept.
                string src = Path.Combine(BepInEx.Paths.GameRootPath, "Crawl.sav");
                if (File.Exists(src)) File.Copy(src, Path.Combine(s_dir, "Crawl.sav.backup"), true);
            }
            catch (Exception e) { Note("save backup failed: " + e.Message); }
        }

    }
}
