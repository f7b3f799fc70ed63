using System;
using System.Collections.Generic;
using UnityEngine;

namespace BossKit
{
    /// <summary>
    /// Per-Health damage filters, keyed by the Health's instance id, and Health setup for objects that were never built
    /// to take hits. "Thrown by the hero" is KitHealth.IsHeroHit(info).
    /// </summary>
    public static class KitHealth
    {
        private static readonly Dictionary<int, HitFilter> s_filters = new Dictionary<int, HitFilter>();

        public static void SetFilter(Health health, HitFilter filter)
        {
            if (health == null)
                return;
            // Passing null removes the filter. Filters are keyed by instance id, so a later Health
            // with the same id would inherit a stale entry unless ClearFilter is called.
            if (filter == null)
                ClearFilter(health);
            else
                s_filters[health.GetInstanceID()] = filter;
        }

        public static void ClearFilter(Health health)
        {
            if (health != null)
                s_filters.Remove(health.GetInstanceID());
        }

        /// <summary>Cheap gate: no per-hit id lookups while no filter is installed.</summary>
        internal static bool HasFilters { get { return s_filters.Count > 0; } }
        internal static HitFilter FilterOf(Health health)
        {
            HitFilter f;
            return health != null && s_filters.TryGetValue(health.GetInstanceID(), out f) ? f : null;
        }

        /// <summary>True if the hit's owner is the local hero.</summary>
        public static bool IsHeroHit(DamageInfo info)
        {
            if (info == null || info.m_source == null || info.m_source.m_sourceOwnerPlayer == null)
                return false;
            PlayerData hero = SystemLevel.GetHeroPlayerData();
            // A hit counts as the hero's only when the source owner is the hero's own GameObject.
            return hero != null && hero.GameObject != null && hero.GameObject == info.m_source.m_sourceOwnerPlayer;
        }

        /// <summary>
        /// Installs a Health with the given maximum, allowed sources, hit flash and spawn invulnerability on an inactive object
        /// (Health.Awake copies m_healthMax at once). A Health already there is reused and retuned.
        /// </summary>
        public static Health AddHealth(GameObject inactiveGo, float max, eAllowedDamageSource allowed, bool flashOnHit = true, float spawnInvulnerable = 0f)
        {
            if (inactiveGo == null) throw new ArgumentNullException("inactiveGo");
            // Health.Awake copies m_healthMax when the object activates, so the fields must be set
            // while it is inactive.
            if (inactiveGo.activeInHierarchy)
                throw new InvalidOperationException("AddHealth needs an inactive object: Health.Awake copies m_healthMax at once");
            Health health = inactiveGo.GetComponent<Health>();
            if (health == null)
                health = inactiveGo.AddComponent<Health>();
            Util.Set(health, "m_healthMax", max);
            Util.Set(health, "m_allowedDamageSource", allowed);
            Util.Set(health, "m_flashOnHit", flashOnHit);
            Util.Set(health, "m_spawnInvulnerableTime", spawnInvulnerable);
            // Resistance is reset to 1 and the vulnerable state emptied, so a reused Health starts
            // with neutral values.
            Util.Set(health, "m_damageResistance", 1f);
            Util.Set(health, "m_vulnerableState", string.Empty);
            return health;
        }
    }

    /// <summary>
    /// A static box collider with a kinematic Rigidbody and a Health that reports each counted hit to its callback.
    /// An immortal one heals back to full after every hit.
    /// </summary>
    public sealed class Hittable : MonoBehaviour
    {
        public Health Health { get; private set; }
        public BoxCollider Collider { get; private set; }
        private Action<Hittable, DamageInfo> m_onHit;
        private bool m_immortal;
        private float m_lastHit = -100f;

        /// <summary>Flash the sprite on a hit.</summary>
        public bool FlashOnHit
        {
            get { return Health != null && Util.Get<bool>(Health, "m_flashOnHit"); }
            set { if (Health != null) Util.Set(Health, "m_flashOnHit", value); }
        }

        /// <summary>Minimum seconds between counted hits (default 0 = every counted hit).</summary>
        public float MinGap;

        public static Hittable Create(Transform parent, string name, Vector3 world, Vector2 size, eAllowedDamageSource allowed,
            Action<Hittable, DamageInfo> onHit, bool immortal = true, int layer = Layers.DamagableProp, float mortalMax = 1f)
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);   // inactive until the Health is set up
            go.layer = layer;
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.position = new Vector3(world.x, world.y, 0f);
            BoxCollider col = go.AddComponent<BoxCollider>();
            col.isTrigger = false;
            // The collider is 50 units deep, so hits at any z in the 2D plane land on it.
            col.size = new Vector3(size.x, size.y, 50f);
            Rigidbody rb = go.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            // An immortal target gets 10000 health and is healed after every hit. A mortal maximum
            // is at least 0.01 so it never starts at zero.
            Health h = KitHealth.AddHealth(go, immortal ? 10000f : Mathf.Max(0.01f, mortalMax), allowed, true, 0f);
            Hittable ht = go.AddComponent<Hittable>();
            ht.m_onHit = onHit;
            ht.m_immortal = immortal;
            ht.Health = h;
            ht.Collider = col;
            // Activation happens only after Health is tuned and the Hittable fields are set, so
            // Awake sees the final values.
            go.SetActive(true);
            return ht;
        }

        public void SetActive(bool on)
        {
            gameObject.SetActive(on);
        }

        /// <summary>
        /// The hit is reported before the heal, so the callback still sees the damaged state.
        /// </summary>
        private void OnDamaged(DamageInfo info) { Count(info); if (m_immortal && Health != null && Health.IsAlive()) Health.Heal(Health.GetHealthMax()); }
        private void OnKilled(DamageInfo info) { Count(info); }
        private void Count(DamageInfo info)
        {
            // Status damage ticks are never counted.
            if (info == null || info.m_isDamageFromStatus || m_onHit == null) return;
            // With the default MinGap of 0 every counted hit passes. With MinGap 0.5, a hit 0.3 s
            // after the last one is dropped and does not reset the timer.
            if (Time.time - m_lastHit < MinGap) return;
            m_lastHit = Time.time;
            try { m_onHit(this, info); }
            catch (Exception e) { Kit.Log.WarnOnce("hittable " + name, e); }
        }
    }
}
