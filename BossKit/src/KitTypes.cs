/*
 * Carries a boss plugin's registration (BossInfo) and the per-boss context the kit builds from it.
 * The context resolves the plugin's logger, asset loader and install folder when it is
 * constructed. The kit fills in the config entries, template, holder and readiness state. Damage
 * effect templates registered by the plugin keep their base damage, and ApplyBossDamage rescales
 * them by the game's boss damage multiplier.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using DungeonLogic;
using UnityEngine;

namespace BossKit
{
    /// The host's ask. RequiredPrefabs names the prefabs the boss needs, and Build creates
    /// the boss from a context.
    public sealed class BossInfo
    {
        public string TemplateName;
        public string DisplayName;
        public string[] RequiredPrefabs;
        public Func<BossContext, GameObject> Build;
        public RotationMode DefaultMode;
        public float DefaultWeight = 1f;
        public int KitApi = 1;
    }

    /// Everything a boss plugin needs.
    public sealed class BossContext
    {
        internal Room ArenaTemplate;
        internal Vector2 BossPositionLocal;
        internal bool Refused;
        /// <summary>
        /// A list of pairs, not a dictionary; RegisterBossDamage keeps it at one entry per template
        /// by removing the old pair first.
        /// </summary>
        internal readonly List<KeyValuePair<GameObject, float>> BossDamage = new List<KeyValuePair<GameObject, float>>();
        internal readonly List<BodySpec> BodySpecs = new List<BodySpec>();

        /// <summary>
        /// A null plugin leaves Assets and Folder null, and gives a logger built on a null source.
        /// </summary>
        internal BossContext(BepInEx.BaseUnityPlugin plugin, BossInfo info)
        {
            Plugin = plugin;
            Info = info;
            Log = new KitLog(PluginLogger(plugin, info));
            Assets = plugin != null ? new BossAssets(plugin.GetType().Assembly) : null;
            try
            {
                // Reading the plugin's location may fail or give nothing. In that case the folder
                // of the plugin's assembly is used instead.
                Folder = plugin != null && plugin.Info != null ? Path.GetDirectoryName(plugin.Info.Location) : null;
            }
            catch (Exception)
            {
                Folder = null;
            }
            if (string.IsNullOrEmpty(Folder) && plugin != null)
            {
                Folder = Path.GetDirectoryName(plugin.GetType().Assembly.Location);
            }
        }

        // The plugin's own logger when it can be read, otherwise a new source named after it.
        private static ManualLogSource PluginLogger(BepInEx.BaseUnityPlugin plugin, BossInfo info)
        {
            if (plugin == null)
            {
                return null;
            }
            try
            {
                // BaseUnityPlugin's Logger property is read by reflection, including non-public
                // members. Any failure here falls through to creating a new source.
                PropertyInfo prop = typeof(BepInEx.BaseUnityPlugin).GetProperty("Logger",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                ManualLogSource source = prop != null ? prop.GetValue(plugin, null) as ManualLogSource : null;
                if (source != null)
                {
                    return source;
                }
            }
            catch (Exception)
            {
            }
            // The source name is the plugin metadata's name, else the boss template name, else
            // "Boss".
            return BepInEx.Logging.Logger.CreateLogSource(plugin.Info != null ? plugin.Info.Metadata.Name
                                                          : info != null ? info.TemplateName : "Boss");
        }

        public BepInEx.BaseUnityPlugin Plugin { get; private set; }
        public BossInfo Info { get; private set; }
        public KitLog Log { get; private set; }
        public BossAssets Assets { get; private set; }
        public string Folder { get; private set; }
        /// A parent for the transforms the boss creates.
        public Transform Holder { get; internal set; }
        public ConfigEntry<bool> Enabled { get; internal set; }
        public ConfigEntry<RotationMode> Mode { get; internal set; }
        public ConfigEntry<float> Weight { get; internal set; }
        public ConfigEntry<bool> SelfTest { get; internal set; }
        public Boss Template { get; internal set; }
        public Type BossType { get; internal set; }
        public bool Ready { get; internal set; }
        public string Failure { get; internal set; }

        // A name for log/HUD lines and boss titles: the host's tag stripped of its leading
        // dash and of a "Challenge " prefix. The template name is the fallback only when no
        // tag exists.
        internal string ShortName
        {
            get
            {
                string name = Info != null ? Info.DisplayName : null;
                if (!string.IsNullOrEmpty(name))
                {
                    // For example, " - Challenge Warden - " trims to "Challenge Warden", and
                    // removing the 10-character prefix then gives "Warden".
                    string s = name.Trim().Trim('-').Trim();
                    if (s.StartsWith("Challenge ", StringComparison.OrdinalIgnoreCase))
                    {
                        s = s.Substring(10).Trim();
                    }
                    if (s.Length > 0)
                    {
                        return s;
                    }
                }
                // Reached when the tag is missing or strips to nothing, as "-" would.
                return Info != null ? Info.TemplateName : "?";
            }
        }

        public void RegisterBossDamage(GameObject fxTemplate, float baseDamage)
        {
            if (fxTemplate == null || fxTemplate.GetComponent<DamageEffect>() == null)
            {
                throw new ArgumentException("RegisterBossDamage needs an effect template with a DamageEffect");
            }
            // Registering a template again replaces its entry: registering 40 and then 60 keeps
            // only 60.
            BossDamage.RemoveAll(kv => kv.Key == fxTemplate);
            BossDamage.Add(new KeyValuePair<GameObject, float>(fxTemplate, baseDamage));
        }

        internal void ApplyBossDamage()
        {
            // Stays 1 if the game's multiplier cannot be read, so effects then get their base
            // damage.
            float multiplier = 1f;
            try
            {
                multiplier = SystemBalance.BossDamageMultiplier;
            }
            catch (Exception e) { Log.WarnOnce("boss damage multiplier", e); }
            foreach (KeyValuePair<GameObject, float> entry in BossDamage)
            {
                try
                {
                    if (entry.Key != null)
                    {
                        // Always computed from the stored base value, so repeated calls do not
                        // compound. A base of 20 with a multiplier of 1.5 sets 30 every time.
                        Util.Set(entry.Key.GetComponent<DamageEffect>(), "m_damage", entry.Value * multiplier);
                    }
                }
                catch (Exception e)
                {
                    Log.WarnOnce("boss damage " + (entry.Key != null ? entry.Key.name : "?"), e);
                }
            }
        }
    }
}
