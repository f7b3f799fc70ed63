using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LabyrinthBoss
{
    // =====================================================================
    // SELF-TEST
    //
    // Automates the user path and logs what the mod does:
    // title -> attract mode -> a game level -> [the mod starts Asterion]
    // -> screenshots every few seconds until the fight ends or the run
    // times out. The save is backed up before anything starts.
    //
    // Attract mode is the game's own demo (the CPU level, the CPU hero), so
    // nothing is clicked through the menus. The only setting touched is the
    // boss attempt counter, which is put back afterwards.
    //
    // Off unless Enabled is set.
    // =====================================================================
    internal static class SelfTest
    {
        public static bool Enabled;
        static readonly StringBuilder s_log = new StringBuilder();
        static string s_dir;
        static float s_start;
        static bool s_bossStarted;
        static bool s_finished;

        /// <summary>
        /// -1 means nothing to restore. Only positive values are written back, so a saved count of
        /// 0 is left at 99.
        /// </summary>
        static int s_prevAttempts = -1;

        /// <summary>
        /// Clears the stored value after restoring it, so calling this again from Run's exit after
        /// a kill does nothing.
        /// </summary>
        static void RestoreAttempts()
        {
            if (s_prevAttempts > 0)
            {
                SystemMenu.SetBossAttemptsAllowed(s_prevAttempts);
                s_prevAttempts = -1;
            }
        }

        public static void Note(string what)
        {
            if (!Enabled) return;
            // Time is measured from s_start, in seconds, right-aligned in 7 characters; 12.34 s
            // prints as "   12.3s".
            var line = string.Format("{0,7:0.0}s  {1}", Time.realtimeSinceStartup - s_start, what);
            s_log.AppendLine(line);
            Plugin.Log.LogInfo("[selftest] " + what);
            // The whole log is rewritten on every note, so the file stays current if the game
            // crashes part-way through.
            Flush();

            // The captured run is done: put the save's attempt counter back
            // now rather than at the end of the run.
            if (what == "asterion killed" || what == "hero killed")
            {
                s_finished = true;
                RestoreAttempts();
            }
        }

        static void Flush()
        {
            // Write failures are swallowed so that logging never stops the test; before Run sets
            // s_dir the call throws and is ignored.
            try { File.WriteAllText(Path.Combine(s_dir, "selftest.log"), s_log.ToString()); }
            catch (System.Exception) {}
        }

        public static IEnumerator Run()
        {
            s_dir = Path.Combine(Plugin.Folder, "selftest");
            Directory.CreateDirectory(s_dir);
            s_start = Time.realtimeSinceStartup;

            // The save is copied before attract mode or the attempt change can write to it.
            BackupSave();
            Note("self-test armed, waiting for the title screen and the templates");

            // Needs both the title scene and templates that are ready, because the encounter is
            // started later with Templates.BossTemplate.
            while (!Templates.Ready || SceneManager.GetActiveScene().name != "SceneMenuMain")
            {
                if (Templates.Failure != null)
                {
                    Note("templates failed: " + Templates.Failure);
                    yield break;
                }
                yield return new WaitForSeconds(1f);
            }

            yield return new WaitForSeconds(3f);

            // Demo mode: the CPU level and the CPU hero play themselves, and
            // the hero-select screen is skipped.
            Note("starting attract mode");
            SystemMenu.StartAttractMode();

            float shotAt = 0f;
            int shot = 0;
            float bossAt = -1f;   // when we decided to station the boss (settle time)
            float endAt = -1f;

            while (true)
            {
                // Checked once per frame, so the screenshot and settle timers react within one
                // frame of their deadlines.
                yield return null;

                // Keep the demo from timing out back to the title.
                KeepAttractAlive();

                if (SystemMain.GetIsGameLevel())
                {
                    if (!s_bossStarted && Util.Hero() != null && SystemLevel.GetCurrentRoom() != null)
                    {
                        if (bossAt < 0f)
                        {
                            // The first frame with a hero and a room only arms a 4 s settle delay;
                            // the encounter starts on a later frame.
                            bossAt = Time.realtimeSinceStartup + 4f;
                        }
                        else if (Time.realtimeSinceStartup >= bossAt &&
                                 !SystemLevel.GetBossEncounterActive())
                        {
                            s_bossStarted = true;
                            // The value is read before it is raised to 99, so the player's count
                            // can be restored.
                            s_prevAttempts = SystemMenu.GetBossAttemptsAllowed();
                            SystemMenu.SetBossAttemptsAllowed(99);
                            Note("starting the encounter");
                            SystemLevel.GetBossEncounter().Start(
                                SystemLevel.GetCurrentRoom(), null,
                                Templates.BossTemplate.GetComponent<Boss>());
                        }
                    }

                    if (s_bossStarted && Time.realtimeSinceStartup >= shotAt)
                    {
                        // The first shot is taken on the frame the boss starts, because shotAt
                        // begins at 0, and one follows every 4 s after that.
                        shotAt = Time.realtimeSinceStartup + 4f;
                        string path = Path.Combine(s_dir, string.Format("shot_{0:000}.png", shot++));
                        Application.CaptureScreenshot(path);

                        var a = LabyrinthBoss.Current != null ? LabyrinthBoss.Current.Body : null;
                        var hero = Util.Hero();
                        Note(string.Format("screenshot {0}; asterion {1}; hero {2}",
                            Path.GetFileName(path),
                            a != null && a.Alive ? a.GetComponent<Health>().GetHealthCurrent().ToString("0.0") + " hp" : "-",
                            hero != null ? hero.GetHealthComponent().GetHealthCurrent().ToString("0.0") + " hp" : "-"));
                    }

                    // Keeps recording for 10 s after a death so the aftermath is captured.
                    if (s_finished && endAt < 0f) endAt = Time.realtimeSinceStartup + 10f;
                    if (endAt > 0f && Time.realtimeSinceStartup > endAt) break;

                    // Unattended hang guard: if nothing has ended the run by
                    // screenshot #150 (~10 minutes), stop and put the attempt
                    // counter back.
                    if (shot > 150) break;
                }
            }

            RestoreAttempts();
            Note("self-test done");
        }

        static void KeepAttractAlive()
        {
            // m_attractModeTimer sends the demo back to the title when it
            // runs out, so it is held at zero while attract mode is on.
            try
            {
                if (SystemMenu.GetAttractMode())
                {
                    // Any failure is reported once, not every frame, because this runs each frame.
                    Util.Set(Singleton<SystemMenu>.Instance, "m_attractModeTimer", 0f);
                }
            }
            catch (System.Exception e) { Util.WarnOnce("attract timer", e); }
        }

        static void BackupSave()
        {
            try
            {
                // The profile lives with the GAME, not the plugin: the plugin
                // sits at game/BepInEx/plugins/<mod>, so the profile is three
                // levels up.
                string path = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(
                    Path.GetDirectoryName(Plugin.Folder))), "Crawl.sav");
                // A missing save is skipped without logging.
                if (!File.Exists(path)) return;
                // Overwrites the previous backup, so only the save from the latest run is kept.
                File.Copy(path, Path.Combine(s_dir, "Crawl.sav.backup"), true);
            }
            catch (System.Exception e) { Note("save backup failed: " + e.Message); }
        }
    }
}
