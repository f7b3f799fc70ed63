/*
 * Builds one hidden health-bar template per run by cloning the GUIHealthBar child of the
 * "BossHydra" prefab, then gives each kit boss its own instance. BuildTemplate must run first,
 * because Spawn returns null while Template is null. Spawn places the copy relative to the arena,
 * binds it to the boss Health, adds this component and hides the body's own bar. KeepLit, Hide and
 * BottomWorld then work on that one bar.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace BossKit
{
    /// <summary>A top boss health bar cloned from Hydra's own GUIHealthBar and bound to a kit boss's Health.</summary>
    public sealed class BossBar : MonoBehaviour
    {
        /// <summary>
        /// Fixed world depth for every spawned bar, applied whatever the z of the arena or owner
        /// is.
        /// </summary>
        public const float Z = -100f;
        /// <summary>
        /// Subtracted from the bar's centre in BottomWorld, so a bar at y = 20 has its bottom edge
        /// at 16.5.
        /// </summary>
        public const float HalfHeight = 3.5f;

        /// <summary>
        /// Reflection handle to the bar's private show timer, looked up once; if the field is not
        /// found it is null and KeepLit does nothing.
        /// </summary>
        private static readonly FieldInfo s_showTimer = typeof(GUIHealthBar).GetField("m_showTimer", BindingFlags.Instance | BindingFlags.NonPublic);

        public static GameObject Template { get; private set; }
        public GUIHealthBar Gui { get; private set; }

        internal static void BuildTemplate(Transform holder)
        {
            try
            {
                GameObject hydra = Util.Prefab("BossHydra");
                Transform bar = hydra != null ? hydra.transform.Find("GUIHealthBar") : null;
                if (bar == null || bar.GetComponent<GUIHealthBar>() == null)
                    throw new InvalidOperationException("BossHydra has no GUIHealthBar child");
                GameObject clone = KitTemplates.CloneObject(bar.gameObject, "KitBossBar", holder);
                GUIHealthBar gui = clone.GetComponent<GUIHealthBar>();
                // The clone is unbound and its container hidden, so the template shows nothing
                // until Spawn binds a Health to a copy.
                gui.m_health = null;
                if (gui.m_container != null)
                    gui.m_container.SetActive(false);
                Template = clone;
            }
            catch (Exception e)
            {
                // Any failure leaves Template null, so every later Spawn returns null and bosses
                // go without a top bar.
                Template = null;
                Kit.Log.Warn("No top boss bar for kit bosses, they keep the bar over their heads: " + e.Message);
            }
        }

        /// <summary>Spawns a bar at <paramref name="roomLocal"/> from the arena (or the owner) and hides the body's own bar.</summary>
        public static BossBar Spawn(KitBoss owner, Health health, Vector2 roomLocal)
        {
            if (Template == null || owner == null || health == null)
                return null;
            try
            {
                GameObject go = UnityEngine.Object.Instantiate(Template);
                go.name = owner.Ctx != null ? owner.Ctx.Info.TemplateName + "Bar" : "KitBossBar";
                go.transform.SetParent(owner.transform, false);
                // The offset is added to the arena position when there is an arena, else to the
                // owner's; arena at (100, 50) with roomLocal (0, 12) gives (100, 62, -100).
                Vector3 origin = owner.Arena != null ? owner.Arena.transform.position : owner.transform.position;
                go.transform.position = new Vector3(origin.x + roomLocal.x, origin.y + roomLocal.y, Z);
                GUIHealthBar gui = go.GetComponent<GUIHealthBar>();
                gui.SetHealthComponent(health);
                BossBar bar = go.AddComponent<BossBar>();
                bar.Gui = gui;
                // Only a Health whose object also has a Player has its own bar hidden.
                Player player = health.GetComponent<Player>();
                GUIHealthBar own = player != null ? player.GetGUIHealthBar() : null;
                if (own != null)
                    own.SetForceHidden(true);
                return bar;
            }
            catch (Exception e)
            {
                Kit.Log.WarnOnce("boss bar", e);
                return null;
            }
        }

        public void KeepLit()
        {
            if (Gui == null || s_showTimer == null)
                return;
            // Writes the private timer 0.1 past m_showTime, for example 2.1 for a show time of 2.
            s_showTimer.SetValue(Gui, Gui.m_showTime + 0.1f);
        }

        public void Hide()
        {
            if (Gui != null)
                Gui.SetForceHidden(true);
        }

        /// <summary>
        /// Lower edge of the bar in world y, from its current position minus HalfHeight.
        /// </summary>
        public float BottomWorld { get { return transform.position.y - HalfHeight; } }
    }
}
