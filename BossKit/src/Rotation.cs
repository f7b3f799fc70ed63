using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace BossKit
{
    /// <summary>
    /// The final-boss rotation. A kit's Mode says whether its boss is in that
    /// rotation and how often it comes up. The roll covers the kit bosses in
    /// Always and Rotation, together with LabyrinthBoss's own Rotation boss
    /// when that is installed. Off keeps a boss out of the roll.
    ///
    /// Each vanilla boss counts with a weight of 1, and a boss's Weight is
    /// added to the odds beside them.
    /// </summary>
    internal static class Rotation
    {
        /// <summary>
        /// Whether this run has been rolled; Decide rolls when it has not.
        /// </summary>
        private static bool s_rolled;

        /// <summary>
        /// Which kind of boss won the roll: vanilla, a kit boss in s_pick, or LabyrinthBoss's
        /// Asterion.
        /// </summary>
        private static Kind s_kind;

        /// <summary>
        /// The kit's own choice for the rolled run, or null when another
        /// boss won the roll.
        /// </summary>
        private static BossContext s_pick;

        /// <summary>
        /// The boss LabyrinthBoss's launch patch produced, handed over by
        /// Record.
        /// </summary>
        private static Boss s_recorded;

        /// <summary>
        /// Whether s_recorded is this run's pick rather than a leftover.
        /// </summary>
        private static bool s_recordValid;

        /// <summary>
        /// Whether Asterion was left out of the kit's roll because his
        /// template cannot be read, so LabyrinthBoss's own roll decides him.
        /// </summary>
        private static bool s_asterionDeferred;

        /// <summary>
        /// The largest weight a kit or LabyrinthBoss may give a boss.
        /// </summary>
        internal const float MaxWeight = 10000f;

        /// <summary>
        /// Rolls this run's final boss once and stores the result in s_kind and s_pick; Decide
        /// reads them. It resets both first, so a roll that finds no entries leaves the run to
        /// vanilla.
        /// </summary>
        internal static void Roll()
        {
            s_rolled = true;
            s_kind = Kind.Vanilla;
            s_pick = null;

            List<Entry> entries = new List<Entry>();
            foreach (BossContext ctx in Kit.Bosses)
            {
                // A kit that refused or failed to build is out of the roll.
                if (ctx.Refused || ctx.Mode == null) continue;
                // A kit with no Enabled entry counts as enabled.
                if (ctx.Enabled != null && !ctx.Enabled.Value) continue;
                // A kit that is still building stays in the roll; only a recorded failure takes it
                // out, and Decide falls back to vanilla if it is still not built at launch.
                if (!ctx.Ready && ctx.Failure != null) continue;
                RotationMode mode = ctx.Mode.Value;
                if (mode == RotationMode.Off) continue;
                entries.Add(new Entry
                {
                    Name = ctx.Info.TemplateName,
                    Mode = mode,
                    Weight = CleanWeight(ctx.Weight != null ? ctx.Weight.Value : 1f, ctx.Info.TemplateName),
                    Ctx = ctx
                });
            }

            // LabyrinthBoss's own Rotation boss rolls here too, so the two
            // rotations are one. When Asterion's template cannot be read he
            // is left out, and LabyrinthBoss's own roll decides him at launch.
            s_asterionDeferred = false;
            // Asterion joins only when LabyrinthBoss is installed, switched on, has patched, and
            // has not recorded a failure.
            if (AsterionInterop.Loaded && AsterionInterop.Enabled && AsterionInterop.Started && !AsterionInterop.KnownFailed)
            {
                RotationMode lbMode = AsterionInterop.Mode;
                if (lbMode != RotationMode.Off)
                {
                    // In Always he joins even when his template cannot be read, since Decide can
                    // still take LabyrinthBoss's own result when that is Asterion.
                    if (AsterionInterop.Resolvable || lbMode == RotationMode.Always)
                    {
                        entries.Add(new Entry
                        {
                            Name = AsterionInterop.TemplateName ?? "Asterion",
                            Mode = lbMode,
                            Weight = CleanWeight(AsterionInterop.Weight, "Asterion"),
                            Ctx = null
                        });
                    }
                    else
                    {
                        // Deferred is set only here; Decide then lets an Asterion result from
                        // LabyrinthBoss stand on a vanilla run.
                        s_asterionDeferred = true;
                        Kit.Log.WarnOnce("asterion deferred",
                            "Asterion's template cannot be read by reflection; he is left out of the kit's roll and LabyrinthBoss's own roll decides him on runs the kit leaves to vanilla");
                    }
                }
            }

            // A boss in Always is the boss, and when several are in Always the
            // kit picks among them.
            string label;
            Entry chosen = null;
            // Always beats the weighted roll outright: weights are ignored, and each Always boss
            // has the same chance.
            List<Entry> always = entries.Where(e => e.Mode == RotationMode.Always).ToList();
            if (always.Count > 0)
            {
                chosen = always[UnityEngine.Random.Range(0, always.Count)];
                label = "Always, 1 of " + always.Count + " (" + string.Join(", ", always.Select(e => e.Name).ToArray()) + ")";
            }
            else
            {
                // Vanilla's own bosses are all equal here.
                int vanilla = 3;
                try
                {
                    Boss[] bosses = Singleton<Constants>.Get.m_bosses;
                    if (bosses != null && bosses.Length > 0) vanilla = bosses.Length;
                }
                catch (Exception) { vanilla = 3; }
                float total = vanilla;
                foreach (Entry e in entries) total += e.Weight;
                // Random.value can reach 1, so roll can equal total; Pick then returns its last
                // positive entry instead of running off the end.
                float roll = UnityEngine.Random.value * total;
                // With 3 vanilla bosses and one kit boss of weight 2, total is 5: a roll below 3
                // is vanilla, 3 up to 5 is the kit boss, so 2 in 5.
                chosen = Pick(entries, vanilla, roll);
                label = "vanilla " + vanilla + "/" + total.ToString("0.##") +
                    string.Concat(entries.Select(e => ", " + e.Name + " " + e.Weight.ToString("0.##") + "/" + total.ToString("0.##")).ToArray());
            }

            if (chosen == null) s_kind = Kind.Vanilla;
            else if (chosen.Ctx == null) s_kind = Kind.Asterion;
            else { s_kind = Kind.KitBoss; s_pick = chosen.Ctx; }

            // The log shows the same cleaned weights the roll used.
            Kit.Log.Info("New run: final boss " + (chosen == null
                ? (s_asterionDeferred ? "from the normal rotation or Asterion's own roll" : "from the normal rotation")
                : chosen.Name.ToUpperInvariant()) + " (odds " + label + ")");
        }

        /// <summary>
        /// A weight as it enters a roll: NaN and anything below zero is 0,
        /// and nothing above MaxWeight. Applied where a weight is read, so
        /// the odds name this value too.
        /// </summary>
        internal static float CleanWeight(float w, string who)
        {
            if (float.IsNaN(w))
            {
                Kit.Log.WarnOnce("weight nan " + who, who + "'s Weight is NaN; it counts as 0");
                return 0f;
            }
            // Zero and negative weights give 0 silently, without a warning, and a 0 weight is
            // never picked in Pick.
            if (w <= 0f) return 0f;
            if (w > MaxWeight)
            {
                Kit.Log.WarnOnce("weight big " + who, who + "'s Weight " + w + " is above " + MaxWeight + "; it counts as " + MaxWeight);
                return MaxWeight;
            }
            return w;
        }

        /// <summary>
        /// Maps a roll in [0, total] onto the vanilla band first, then each entry's band in list
        /// order. Returns null for vanilla. Entries with weight 0 are skipped, so they are never
        /// returned, not even as the last one.
        /// </summary>
        private static Entry Pick(List<Entry> entries, int vanilla, float r)
        {
            // The first vanilla-count units of the range belong to the game's own bosses.
            if (r < vanilla) return null;
            float at = vanilla;
            Entry last = null;
            foreach (Entry e in entries)
            {
                float w = e.Weight;
                if (w <= 0f) continue;
                last = e;
                at += w;
                if (r < at) return e;
            }
            // Reached only when r is at or past the end of the range; falls back to the last entry
            // with a positive weight.
            return last;
        }

        /// <summary>
        /// Vanilla leaves the launch's own pick, KitBoss uses s_pick, and Asterion uses
        /// LabyrinthBoss's template.
        /// </summary>
        private enum Kind { Vanilla, KitBoss, Asterion }

        private sealed class Entry
        {
            public string Name;
            public RotationMode Mode;
            public float Weight;
            public BossContext Ctx;
        }

        /// <summary>
        /// The boss LabyrinthBoss's own launch patch just produced. Used by
        /// the next Decide when the roll leaves the run to vanilla.
        /// </summary>
        internal static void Record(Boss result)
        {
            s_recorded = result;
            // Valid for one Decide only; Decide clears the flag whatever it chooses.
            s_recordValid = true;
        }

        /// <summary>
        /// Chooses the boss this run's launch produces: a boss named by the
        /// loader's ForceBoss first, then the run's roll, falling back to the
        /// recorded pick.
        /// </summary>
        internal static void Decide(ref Boss result)
        {
            // Takes the record and clears it before any early return, so a record is never used by
            // a later launch.
            bool recorded = s_recordValid;
            Boss rec = s_recorded;
            s_recordValid = false;

            // Tutorial and challenge launches keep vanilla's pick.
            if (result == null || SystemGame.GetIsTutorialMatch() || SystemMenu.GetChallengeMode()) return;
            // Keeps LabyrinthBoss's result before result is overwritten below; the Asterion
            // fallbacks read this value.
            Boss lbResult = result;

            string forced = (LoaderForceBoss() ?? string.Empty).Trim();
            if (forced.Length > 0)
            {
                BossContext forcedCtx = Kit.Find(forced);
                // A forced boss is used only when built; otherwise the run's roll decides, and the
                // forced name is logged once.
                if (forcedCtx != null && forcedCtx.Ready && forcedCtx.Template != null)
                {
                    result = forcedCtx.Template;
                    Kit.Log.WarnOnce("forced " + forced, "ForceBoss names " + forcedCtx.Info.TemplateName + ": it is the final boss");
                    return;
                }
                if (forcedCtx != null)
                    Kit.Log.WarnOnce("forced not ready " + forced, "ForceBoss names " + forcedCtx.Info.TemplateName + " but it is not built (" + (forcedCtx.Failure ?? "still building") + "); the run's own pick applies");
                else if (AsterionInterop.Loaded && AsterionInterop.TemplateName != null && string.Equals(AsterionInterop.TemplateName, Util.StripClone(forced), StringComparison.OrdinalIgnoreCase))
                {
                    Boss asterion = AsterionTemplate(lbResult);
                    if (asterion != null) { result = asterion; return; }
                    Kit.Log.WarnOnce("forced asterion", "ForceBoss names Asterion but its template is not ready; the run's own pick applies");
                }
                else if (recorded && rec != null && string.Equals(Util.StripClone(rec.name), forced, StringComparison.OrdinalIgnoreCase))
                {
                    result = rec;
                    return;
                }
            }

            // The roll happens at most once and can happen lazily here, when no earlier Roll ran.
            if (!s_rolled) Roll();
            switch (s_kind)
            {
                case Kind.KitBoss:
                    if (s_pick != null && s_pick.Ready && s_pick.Template != null)
                    {
                        result = s_pick.Template;
                        return;
                    }
                    Kit.Log.WarnOnce("pick not ready " + (s_pick != null ? s_pick.Info.TemplateName : "?"),
                        "The run's final boss " + (s_pick != null ? s_pick.Info.TemplateName : "?") + " is not built (" + (s_pick != null ? (s_pick.Failure ?? "still building") : "?") + "); using the vanilla pick");
                    break;
                case Kind.Asterion:
                    Boss asterion = AsterionTemplate(lbResult);
                    if (asterion != null) { result = asterion; return; }
                    Kit.Log.WarnOnce("asterion not ready", "The run's final boss is Asterion but his template is not available; using the vanilla pick");
                    break;
            }
            // When Asterion was deferred, LabyrinthBoss's own roll has the last word on a vanilla
            // run if it gave Asterion.
            if (s_asterionDeferred && AsterionInterop.IsAsterion(lbResult))
            {
                result = lbResult;
                return;
            }
            // On a vanilla run the recorded result replaces result; without a record, result stays
            // as it came in.
            if (recorded && rec != null)
            {
                result = rec;
                return;
            }
            if (AsterionInterop.IsAsterion(result))
                Kit.Log.WarnOnce("no record", "The vanilla pick was not recorded, so LabyrinthBoss's own pick stands this time");
        }

        /// <summary>
        /// Asterion's template when LabyrinthBoss has one and it is ready or
        /// its readiness cannot be read; without a template, LabyrinthBoss's
        /// own result when that is Asterion.
        /// </summary>
        private static Boss AsterionTemplate(Boss lbResult)
        {
            if (!AsterionInterop.Loaded) return null;
            Boss t = AsterionInterop.Template;
            // A template that reports not ready is refused; one whose readiness cannot be read is
            // used.
            if (t != null) return AsterionInterop.ReadyOrUnknown ? t : null;
            // Without a readable template field, an Asterion result from LabyrinthBoss stands in
            // for the template.
            return AsterionInterop.IsAsterion(lbResult) ? lbResult : null;
        }

        /// <summary>
        /// The loader's Testing.ForceBoss name. Null when the loader is not
        /// installed or the key is not there.
        /// </summary>
        private static string LoaderForceBoss()
        {
            PluginInfo info;
            // The loader is found by its plugin GUID; any missing piece or failed read gives null,
            // so no boss is forced.
            if (!Chainloader.PluginInfos.TryGetValue("com.modder.crawlmodloader", out info)
                || info == null || info.Instance == null) return null;
            try
            {
                BepInEx.Configuration.ConfigEntryBase entry =
                    info.Instance.Config[new BepInEx.Configuration.ConfigDefinition("Testing", "ForceBoss")];
                // A ForceBoss entry that does not hold a string counts as unset.
                return entry != null ? entry.BoxedValue as string : null;
            }
            catch (Exception) { return null; }
        }
    }

    /// <summary>
    /// What the kit reads of LabyrinthBoss, and nothing it changes. Found by
    /// the GUID LabyrinthBoss announces and read by reflection, so the kit
    /// builds without it.
    /// </summary>
    internal static class AsterionInterop
    {
        public const string Guid = "com.selsavo.labyrinthboss";

        /// <summary>
        /// Full names of Asterion's boss type and of LabyrinthBoss's
        /// template holder.
        /// </summary>
        public const string BossTypeName = "LabyrinthBoss.LabyrinthBoss";
        public const string TemplatesTypeName = "LabyrinthBoss.Templates";
        /// <summary>
        /// A guess at the template name; TemplateName reads the real name from the template when it
        /// exists.
        /// </summary>
        public static readonly string TemplateNameGuess = "LabyrinthAsterion";

        private static bool s_resolved;
        private static Type s_templates;
        private static System.Reflection.PropertyInfo s_ready;
        private static System.Reflection.PropertyInfo s_failure;
        private static System.Reflection.FieldInfo s_template;
        /// <summary>
        /// Negative until NoteLaunch runs, which keeps the never-built timeout off until then.
        /// </summary>
        private static float s_kitStart = -1f;

        /// <summary>
        /// How long after the kit launches LabyrinthBoss's build can run
        /// without being either built or failed before his build has been
        /// given up on, as a build that never starts.
        /// </summary>
        private const float NeverBuiltAfter = 600f;

        private static BaseUnityPlugin Instance
        {
            get
            {
                PluginInfo info;
                if (!Chainloader.PluginInfos.TryGetValue(Guid, out info) || info == null) return null;
                return info.Instance;
            }
        }

        public static bool Loaded { get { return Instance != null; } }

        /// <summary>
        /// Reflection runs once per session, even when it fails or LabyrinthBoss is absent at the
        /// first call; later calls reuse what was found.
        /// </summary>
        private static void Resolve()
        {
            if (s_resolved) return;
            s_resolved = true;
            BaseUnityPlugin lb = Instance;
            if (lb == null) return;
            try
            {
                s_templates = lb.GetType().Assembly.GetType(TemplatesTypeName);
                if (s_templates == null)
                {
                    Kit.Log.WarnOnce("asterion interop", "LabyrinthBoss has no type " + TemplatesTypeName + "; Asterion is recognised by type name only");
                    return;
                }
                s_ready = s_templates.GetProperty("Ready", System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.FlattenHierarchy);
                s_failure = s_templates.GetProperty("Failure", System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.FlattenHierarchy);
                s_template = s_templates.GetField("BossTemplate", System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.FlattenHierarchy);
                if (s_ready == null || s_template == null)
                    Kit.Log.WarnOnce("asterion interop members", "LabyrinthBoss.Templates lacks Ready or BossTemplate; Asterion is recognised by type name only");
            }
            catch (Exception e)
            {
                Kit.Log.WarnOnce("asterion interop", e);
            }
        }

        /// <summary>
        /// An entry of LabyrinthBoss's in a section the kit knows, or null
        /// when LabyrinthBoss is absent or has no such entry.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntryBase Entry(string section, string key)
        {
            BaseUnityPlugin lb = Instance;
            if (lb == null) return null;
            try
            {
                return lb.Config[new BepInEx.Configuration.ConfigDefinition(section, key)];
            }
            catch (Exception)
            {
                Kit.Log.WarnOnce("asterion config " + section + "." + key,
                    "LabyrinthBoss has no config entry [" + section + "] " + key + "; using the default");
                return null;
            }
        }

        public static RotationMode Mode
        {
            get
            {
                BepInEx.Configuration.ConfigEntryBase e = Entry("Rotation", "Mode");
                // A missing or null Mode entry counts as Rotation, LabyrinthBoss's own default
                // here.
                if (e == null || e.BoxedValue == null) return RotationMode.Rotation;
                try { return (RotationMode)Enum.Parse(typeof(RotationMode), e.BoxedValue.ToString(), true); }
                catch (Exception)
                {
                    Kit.Log.WarnOnce("asterion mode", "LabyrinthBoss's Mode " + e.BoxedValue + " is unknown; treated as Rotation");
                    return RotationMode.Rotation;
                }
            }
        }

        public static float Weight
        {
            get
            {
                BepInEx.Configuration.ConfigEntryBase e = Entry("Rotation", "Weight");
                if (e == null || e.BoxedValue == null) return 1f;
                // An unconvertible Weight counts as 1; CleanWeight still clamps whatever is read.
                try { return Convert.ToSingle(e.BoxedValue, CultureInfo.InvariantCulture); }
                catch (Exception) { return 1f; }
            }
        }

        public static bool Enabled
        {
            get
            {
                BepInEx.Configuration.ConfigEntryBase e = Entry("General", "Enabled");
                // Counts as enabled unless the entry holds the bool false.
                return e == null || !(e.BoxedValue is bool) || (bool)e.BoxedValue;
            }
        }

        /// <summary>
        /// LabyrinthBoss's template's Ready, or null when it is unreadable.
        /// </summary>
        public static bool? ReadyValue
        {
            get
            {
                Resolve();
                if (s_ready == null) return null;
                try { return (bool)s_ready.GetValue(null, null); }
                catch (Exception e) { Kit.Log.WarnOnce("asterion ready", e); return null; }
            }
        }

        /// <summary>
        /// Ready, or unknown when Ready cannot be read.
        /// </summary>
        public static bool ReadyOrUnknown { get { bool? r = ReadyValue; return r == null || r.Value; } }

        /// <summary>
        /// Whether LabyrinthBoss's template field was found by reflection.
        /// </summary>
        public static bool Resolvable { get { Resolve(); return s_template != null; } }

        /// <summary>
        /// Marks the time the kit launched, from which NeverBuiltAfter is
        /// counted.
        /// </summary>
        internal static void NoteLaunch() { s_kitStart = Time.realtimeSinceStartup; }

        /// <summary>
        /// Whether LabyrinthBoss applied its patches and its build has not
        /// been given up on.
        /// </summary>
        public static bool Started
        {
            get
            {
                if (Instance == null) return false;
                try
                {
                    // Failing to query Harmony is logged and does not count against LabyrinthBoss.
                    if (!HarmonyLib.Harmony.HasAnyPatches(Guid))
                    {
                        Kit.Log.WarnOnce("asterion not started", "LabyrinthBoss applied no patches at launch (switched off then, or its Awake failed); Asterion is left out of the rotation");
                        return false;
                    }
                }
                catch (Exception e) { Kit.Log.WarnOnce("asterion patches", e); }
                // No failure from LabyrinthBoss and still not built long
                // after launch: its build never started.
                bool? ready = ReadyValue;
                // All four conditions must hold: Ready readable and false, the launch time noted,
                // 600 s passed, and a readable Failure that is null. Any unreadable piece keeps
                // him in.
                if (ready != null && !ready.Value && s_kitStart >= 0f
                    && Time.realtimeSinceStartup - s_kitStart > NeverBuiltAfter
                    && s_failure != null && FailureValue == null)
                {
                    Kit.Log.WarnOnce("asterion never built", "LabyrinthBoss is neither built nor failed " + NeverBuiltAfter + " s after launch, so its build never started; Asterion is left out of the rotation");
                    return false;
                }
                return true;
            }
        }

        private static object FailureValue
        {
            get
            {
                Resolve();
                if (s_failure == null) return null;
                try { return s_failure.GetValue(null, null); }
                catch (Exception) { return null; }
            }
        }

        /// <summary>
        /// LabyrinthBoss has definitively failed: not Ready, or Ready
        /// unreadable, and a failure recorded.
        /// </summary>
        public static bool KnownFailed
        {
            get
            {
                Resolve();
                if (s_failure == null) return false;
                try
                {
                    bool? r = ReadyValue;
                    // A failure with Ready unreadable still counts as failed; a recorded failure
                    // with Ready true does not.
                    return (r == null || !r.Value) && s_failure.GetValue(null, null) != null;
                }
                catch (Exception) { return false; }
            }
        }

        public static Boss Template
        {
            get
            {
                Resolve();
                if (s_template == null) return null;
                try
                {
                    // The field holds a GameObject; the Boss component on it is the template.
                    GameObject go = s_template.GetValue(null) as GameObject;
                    return go != null ? go.GetComponent<Boss>() : null;
                }
                catch (Exception e)
                {
                    Kit.Log.WarnOnce("asterion template", e);
                    return null;
                }
            }
        }

        public static string TemplateName
        {
            get
            {
                Boss t = Template;
                return t != null ? Util.StripClone(t.name) : null;
            }
        }

        public static bool IsAsterion(Boss b)
        {
            // Matched by full type name, since the type is not referenced at build time.
            return b != null && b.GetType().FullName == BossTypeName;
        }
    }
}
