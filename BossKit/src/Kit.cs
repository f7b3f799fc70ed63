/*
 * Collects boss registrations from other plugins, checks them, binds each boss's config entries in
 * the registering plugin's own cfg, and hands accepted bosses to KitPlugin to build. A boss
 * registered before the shared parts are built waits in s_pending until KitPlugin drains it with
 * TakePending. Once PastShared is set, Register starts the build at once instead. BuildOne runs
 * the boss's Build delegate under a hidden holder, checks the returned template, then indexes it
 * by KitBoss type and template instance id for ContextOf and ContextOfTemplate. A failure sets
 * Failure and leaves Ready false rather than throwing to the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace BossKit
{
    /// <summary>
    /// The shared boss kit. Every plugin that adds a boss calls Register from its own Awake with a BossInfo;
    /// the kit builds the template once the shared parts are ready and follows each boss's own rotation
    /// config.
    /// </summary>
    public static class Kit
    {
        /// <summary>
        /// Validate refuses any BossInfo whose KitApi differs from this value.
        /// </summary>
        public const int ApiVersion = 1;

        private static KitLog s_log;
        /// <summary>
        /// If a registration reaches Log before KitPlugin.Awake, the getter makes its own log
        /// source, and SetLog then keeps that one.
        /// </summary>
        public static KitLog Log
        {
            get
            {
                if (s_log == null)
                {
                    s_log = new KitLog(BepInEx.Logging.Logger.CreateLogSource("CrawlBossKit"));
                }
                return s_log;
            }
        }

        /// <summary>
        /// Takes effect only while no log exists, so whichever log comes first stays for the whole
        /// session.
        /// </summary>
        internal static void SetLog(KitLog log)
        {
            if (s_log == null)
            {
                s_log = log;
            }
        }

        /// <summary>
        /// A null SharedFailure means the shared build has not failed. PastShared is set once the
        /// shared build attempt ends, whether it failed or not, and decides whether Register builds
        /// at once or queues.
        /// </summary>
        internal static string SharedFailure;
        internal static bool PastShared;

        /// <summary>
        /// Holds every accepted registration, including bosses whose build later fails. Refused
        /// ones never enter it.
        /// </summary>
        private static readonly List<BossContext> s_bosses = new List<BossContext>();
        /// <summary>
        /// This map and s_byTemplate are filled only by a BuildOne that passes every check.
        /// </summary>
        private static readonly Dictionary<Type, BossContext> s_byType = new Dictionary<Type, BossContext>();
        private static readonly Dictionary<int, BossContext> s_byTemplate = new Dictionary<int, BossContext>();
        private static readonly List<BossContext> s_pending = new List<BossContext>();

        public static IList<BossContext> Bosses { get { return s_bosses.AsReadOnly(); } }
        public static bool SharedReady { get; internal set; }

        /// <summary>
        /// Always returns a context, even on refusal. A refused context has Refused and Failure
        /// set, is not in Bosses, gets no build and has no config entries bound.
        /// </summary>
        public static BossContext Register(BaseUnityPlugin plugin, BossInfo info)
        {
            // The empty BossInfo only keeps the returned context usable when info is null;
            // Validate still refuses that case.
            var ctx = new BossContext(plugin, info ?? new BossInfo());
            string refusal = Validate(plugin, info);
            if (refusal == null)
            {
                // A throw from any Bind becomes a refusal instead of escaping into the calling
                // plugin's Awake. Entries bound before the throw stay in that cfg.
                try
                {
                    string name = ctx.ShortName;
                    ctx.Enabled = plugin.Config.Bind("General", "Enabled", true,
                        "Master switch for the " + name + " boss.");
                    ctx.Mode = plugin.Config.Bind("Rotation", "Mode", info.DefaultMode,
                        "Rotation: " + name + " is one of the possible final bosses of a run." +
                        " Always: every run ends with " + name + " (several bosses on Always: one of them at random)." +
                        " Off: never.");
                    ctx.Weight = plugin.Config.Bind("Rotation", "Weight", info.DefaultWeight,
                        "In Rotation mode, how likely " + name + " is compared with ONE vanilla boss" +
                        " (1 = equally likely, 2 = twice as likely).");
                    ctx.SelfTest = plugin.Config.Bind("Debug", "SelfTest", false,
                        "Unattended test: from the title screen, start an all-bot attract-mode game," +
                        " start the " + name + " fight and save a log and screenshots to the" +
                        " selftest folder next to the plugin." +
                        " Do not touch the keyboard or controller while it runs.");
                }
                catch (Exception e)
                {
                    refusal = refusal ?? "config binding failed: " + e.Message;
                }
            }
            if (refusal != null)
            {
                ctx.Refused = true;
                ctx.Failure = refusal;
                Log.Error("Boss registration refused (" + (info != null ? info.TemplateName : "no info") + "): " + refusal);
                return ctx;
            }
            s_bosses.Add(ctx);
            Log.Info("Registered boss " + info.TemplateName + " (mode " + ctx.Mode.Value + ", weight " + ctx.Weight.Value + ")");
            // After the shared build, the boss's build coroutine starts right away. If the shared
            // build failed, BuildBoss then fails it at once.
            if (PastShared && KitPlugin.Instance != null)
            {
                KitPlugin.Instance.StartBuild(ctx);
            }
            else
            {
                s_pending.Add(ctx);   // registered while the kit plugin has not built the shared parts yet
            }
            // A self test is requested only for a boss that is switched on.
            if (ctx.SelfTest != null && ctx.SelfTest.Value)
            {
                if (ctx.Enabled != null && !ctx.Enabled.Value)
                {
                    Log.Warn("SelfTest is on for " + info.TemplateName + " but the boss is switched off in its config; its self test is ignored");
                }
                else
                {
                    KitSelfTest.Request(ctx);
                }
            }
            return ctx;
        }

        /// <summary>The first refusal's reason, or null when the registration may go ahead.</summary>
        private static string Validate(BaseUnityPlugin plugin, BossInfo info)
        {
            if (plugin == null)
            {
                return "no plugin";
            }
            if (info == null)
            {
                return "no BossInfo";
            }
            if (info.KitApi != ApiVersion)
            {
                return "built for kit API " + info.KitApi + ", this kit is API " + ApiVersion;
            }
            // The Trim comparison catches whitespace at either end. For example, "Golem " is
            // refused, while "Stone Golem" passes.
            if (string.IsNullOrEmpty(info.TemplateName) || info.TemplateName.Trim() != info.TemplateName)
            {
                return "TemplateName is empty or has spaces at an end";
            }
            // Instances carry this suffix, and Find strips it before matching, so a template name
            // ending in it could never be found.
            if (info.TemplateName.EndsWith("(Clone)", StringComparison.Ordinal))
            {
                return "TemplateName must not end in (Clone)";
            }
            if (string.IsNullOrEmpty(info.DisplayName))
            {
                return "DisplayName is empty";
            }
            if (info.Build == null)
            {
                return "Build is null";
            }
            var byPlugin = s_bosses.FirstOrDefault(b => b.Plugin == plugin);
            if (byPlugin != null)
            {
                return "its plugin already registered " + byPlugin.Info.TemplateName +
                    " (one boss per plugin: each boss's Enabled, Mode and Weight live in its plugin's own cfg)";
            }
            // TemplateName clashes ignore case, but DisplayName clashes must match exactly. So
            // "golem" clashes with a registered "Golem" as a template name, but not as a display
            // name.
            if (s_bosses.Any(b => string.Equals(b.Info.TemplateName, info.TemplateName, StringComparison.OrdinalIgnoreCase)))
            {
                return "TemplateName " + info.TemplateName + " is already registered";
            }
            if (s_bosses.Any(b => string.Equals(b.Info.DisplayName, info.DisplayName, StringComparison.Ordinal)))
            {
                return "DisplayName " + info.DisplayName + " is already registered";
            }
            // Checked only when the Asterion interop has a guess at that boss's template name.
            if (AsterionInterop.TemplateNameGuess != null &&
                string.Equals(info.TemplateName, AsterionInterop.TemplateNameGuess, StringComparison.OrdinalIgnoreCase))
            {
                return "TemplateName " + info.TemplateName + " is Asterion's";
            }
            return null;
        }

        /// <summary>
        /// Trims the name and passes it through Util.StripClone, then matches case-insensitively
        /// against every registered boss, built or not. A null or blank name returns null.
        /// </summary>
        public static BossContext Find(string templateName)
        {
            string n = Util.StripClone((templateName ?? string.Empty).Trim());
            if (n.Length == 0)
            {
                return null;
            }
            return s_bosses.FirstOrDefault(b => string.Equals(b.Info.TemplateName, n, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The boss whose KitBoss subclass this is (walks up the base types).</summary>
        public static BossContext ContextOf(Type kitBossType)
        {
            // Walks from the given type through its base types and stops before KitBoss, so a
            // subclass of a built boss's type resolves to that boss. Null, KitBoss itself or an
            // unbuilt type yields null.
            for (Type t = kitBossType; t != null && t != typeof(KitBoss); t = t.BaseType)
            {
                BossContext ctx;
                if (s_byType.TryGetValue(t, out ctx))
                {
                    return ctx;
                }
            }
            return null;
        }

        /// <summary>
        /// The key is the template GameObject's instance id, so only the template itself matches,
        /// never a copy made from it.
        /// </summary>
        internal static BossContext ContextOfTemplate(GameObject prefab)
        {
            BossContext ctx;
            return prefab != null && s_byTemplate.TryGetValue(prefab.GetInstanceID(), out ctx) ? ctx : null;
        }

        /// <summary>
        /// Returns a copy and clears the list, so each pending boss is handed out only once.
        /// </summary>
        internal static List<BossContext> TakePending()
        {
            var list = new List<BossContext>(s_pending);
            s_pending.Clear();
            return list;
        }

        /// <summary>
        /// Leaves Template and Holder untouched, unlike BuildOne's failure path.
        /// </summary>
        internal static void Fail(BossContext ctx, string why)
        {
            ctx.Failure = why;
            ctx.Ready = false;
            Log.Warn(ctx.Info.TemplateName + " is left out of the rotation: " + why);
        }

        /// <summary>
        /// Build is expected to create the template under ctx.Holder, set ArenaTemplate and fill
        /// BodySpecs through ctx. These are cleared first, so a leftover from an earlier attempt
        /// cannot pass the checks.
        /// </summary>
        internal static void BuildOne(BossContext ctx)
        {
            GameObject holder = new GameObject(ctx.Info.TemplateName + "_Templates");
            UnityEngine.Object.DontDestroyOnLoad(holder);
            // An inactive holder keeps the template inactive in the hierarchy, so its components
            // do not start running while it is only a template. DontDestroyOnLoad keeps it across
            // scene loads.
            holder.SetActive(false);
            ctx.Holder = holder.transform;
            ctx.ArenaTemplate = null;
            ctx.BossDamage.Clear();
            ctx.BodySpecs.Clear();
            try
            {
                GameObject boss = ctx.Info.Build(ctx);
                if (boss == null)
                {
                    throw new InvalidOperationException("Build returned null");
                }
                if (boss.name != ctx.Info.TemplateName)
                {
                    throw new InvalidOperationException("the template is named " + boss.name +
                        ", not " + ctx.Info.TemplateName);
                }
                if (!boss.transform.IsChildOf(holder.transform))
                {
                    throw new InvalidOperationException("the template is not under the boss's holder" +
                        " (use KitTemplates.CreateBossTemplate)");
                }
                var kitBosses = boss.GetComponents<KitBoss>();
                if (kitBosses.Length != 1)
                {
                    throw new InvalidOperationException("the template carries " + kitBosses.Length +
                        " KitBoss components, it needs exactly one");
                }
                // Any count of Boss components other than one fails the build.
                if (boss.GetComponents<Boss>().Length != 1)
                {
                    throw new InvalidOperationException("the template carries another Boss component");
                }
                var kb = kitBosses[0];
                Type type = kb.GetType();
                // A type is a duplicate when it is already indexed or recorded as another
                // context's BossType.
                if (s_byType.ContainsKey(type) ||
                    s_bosses.Any(b => b != ctx && b.BossType == type))
                {
                    throw new InvalidOperationException("the boss type " + type.FullName +
                        " is already registered by another boss");
                }
                if (ctx.ArenaTemplate == null)
                {
                    throw new InvalidOperationException("no arena: build the template with" +
                        " KitTemplates.CreateBossTemplate");
                }
                // The vanilla name check and Configure come before CheckPhaseGap, which reads the
                // configured thresholds. The indexes and Ready are written only after every check
                // has passed.
                CheckDisplayNameAgainstVanilla(ctx);
                KitBoss.Configure(kb, ctx);
                CheckPhaseGap(ctx, kb);
                ctx.Template = kb;
                ctx.BossType = type;
                s_byType[type] = ctx;
                s_byTemplate[boss.GetInstanceID()] = ctx;
                ctx.Failure = null;
                ctx.Ready = true;
                Log.Info(ctx.Info.TemplateName + " is built and in the rotation (mode " +
                    ctx.Mode.Value + ", weight " + ctx.Weight.Value + ")");
            }
            catch (Exception e)
            {
                // Clears Template and ArenaTemplate and destroys the holder with everything Build
                // put under it. A failed boss keeps no template and no index entry.
                ctx.Failure = e.Message;
                ctx.Ready = false;
                ctx.Template = null;
                ctx.ArenaTemplate = null;
                Log.Error(ctx.Info.TemplateName + " is left out of the rotation, its build failed: " + e);
                ctx.Log.Error("Build failed: " + e.Message);
                ctx.Holder = null;
                UnityEngine.Object.Destroy(holder);
            }
        }

        /// <summary>
        /// Refuses a DisplayName or TemplateName that a vanilla boss already uses.
        /// </summary>
        private static void CheckDisplayNameAgainstVanilla(BossContext ctx)
        {
            // Throws into BuildOne's catch on a clash. When the game's Constants are not
            // available, there is nothing to compare against and the check passes.
            Boss[] vanilla = null;
            try
            {
                vanilla = Singleton<Constants>.Get.m_bosses;
            }
            catch (Exception)
            {
                vanilla = null;     // the config is not loaded yet; no conflict to report
            }
            if (vanilla == null)
            {
                return;
            }
            foreach (var b in vanilla)
            {
                if (b != null && string.Equals(b.GetDisplayName(), ctx.Info.DisplayName, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("DisplayName " + ctx.Info.DisplayName +
                        " is a vanilla boss's");
                }
                // The vanilla prefab name goes through Util.StripClone and is compared ignoring
                // case, like Validate's checks between kit bosses.
                if (b != null && string.Equals(Util.StripClone(b.name), ctx.Info.TemplateName, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("TemplateName " + ctx.Info.TemplateName +
                        " is a vanilla boss's");
                }
            }
        }

        /// <summary>
        /// One hit at least as large as the smallest phase gap could skip a phase: every body that sets
        /// MaxDamagePerHit must keep it below that gap, and at least one body must set it.
        /// </summary>
        private static void CheckPhaseGap(BossContext ctx, KitBoss kb)
        {
            // gapHealth is the smallest gap scaled by a body's HealthMax. For example, a gap of
            // 0.25 with HealthMax 400 gives 100: MaxDamagePerHit 99 passes, 100 throws, and 0
            // counts as unset and is skipped. Bodies with HealthMax of 0 or less are ignored. No
            // thresholds or no body specs means nothing is checked.
            float[] ths = kb.ThresholdsSorted();
            if (ths.Length == 0 || ctx.BodySpecs.Count == 0)
            {
                return;
            }
            float gap = KitBoss.SmallestGap(ths);
            bool any = false;
            foreach (var s in ctx.BodySpecs)
            {
                if (s.HealthMax <= 0f)
                {
                    continue;
                }
                float gapHealth = gap * s.HealthMax;
                if (s.MaxDamagePerHit > 0f)
                {
                    if (s.MaxDamagePerHit >= gapHealth)
                    {
                        throw new InvalidOperationException("a body has MaxDamagePerHit " + s.MaxDamagePerHit +
                            ", not below the smallest phase gap " + gapHealth + " (HealthMax " + s.HealthMax +
                            "): one hit could skip a phase");
                    }
                    any = true;
                }
            }
            if (!any)
            {
                throw new InvalidOperationException("no body sets MaxDamagePerHit below the smallest" +
                    " phase gap: one hit could skip a phase");
            }
        }

        /// <summary>
        /// Only bosses not yet Ready are failed; bosses already built stay in the rotation.
        /// </summary>
        internal static void FailAll(string why)
        {
            foreach (var ctx in s_bosses)
            {
                if (!ctx.Ready)
                {
                    Fail(ctx, why);
                }
            }
        }
    }
}
