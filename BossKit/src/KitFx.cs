/*
 * Helpers for setting up and spawning stock boss effects. The clone helpers build template objects
 * and check that each has a DamageEffect. TuneDamage, SetLifetime and SetNullifyable write private
 * fields by name, and they throw when the needed component is missing, so a bad setup fails at
 * once. EffectData and Attack fill in data records with fixed defaults. SpawnOwned and SpawnFx
 * draw from the pool at runtime; both return null instead of throwing, after logging the failure.
 */
using System;
using UnityEngine;

namespace BossKit
{
    /// <summary>Stock boss effect setup: clone, damage/lifetime fields, Nullifyable, and owned spawns through
    /// SpawnBegin/SetSpawner/SpawnFinalize.</summary>
    public static class KitFx
    {
        /// <summary>Clone of a boss damaging effect, silenced by default.</summary>
        public static GameObject CloneDamage(BossContext ctx, string prefabName, string newName, bool stripSounds = true)
        {
            // Chooses a silent clone when sounds are stripped, otherwise a plain clone under the
            // context holder.
            GameObject fx = stripSounds ? KitArt.CloneSilent(ctx, prefabName, newName)
                : KitTemplates.Clone(prefabName, newName, ctx.Holder);
            // Throws so that a prefab without a DamageEffect fails while templates are built, not
            // when the effect is spawned.
            if (fx.GetComponent<DamageEffect>() == null)
                throw new InvalidOperationException(prefabName + " has no DamageEffect");
            return fx;
        }

        /// <summary>Tunes a clone's DamageEffect.</summary>
        public static GameObject TuneDamage(GameObject fx, float damage, float rate, float knockback, float stun)
        {
            DamageEffect d = fx != null ? fx.GetComponent<DamageEffect>() : null;
            if (d == null)
                throw new InvalidOperationException((fx != null ? fx.name : "null") + " has no DamageEffect");
            // The four values are written by field name straight into the DamageEffect, without
            // any range check.
            Util.Set(d, "m_damage", damage);
            Util.Set(d, "m_damageRate", rate);
            Util.Set(d, "m_knockbackMultiplier", knockback);
            Util.Set(d, "m_stunTime", stun);
            return fx;
        }

        public static void SetLifetime(GameObject fx, float destroyAfter, bool destroyOnAnimEnd = false)
        {
            Effect e = fx != null ? fx.GetComponent<Effect>() : null;
            if (e == null)
                throw new InvalidOperationException((fx != null ? fx.name : "null") + " has no Effect");
            // Both lifetime fields are set together, so a call also resets the anim-end flag to
            // its argument.
            Util.Set(e, "m_destroyAfterTime", destroyAfter);
            Util.Set(e, "m_destroyOnAnimEnd", destroyOnAnimEnd);
        }

        public static void SetNullifyable(GameObject fx, bool on)
        {
            DamageEffect d = fx != null ? fx.GetComponent<DamageEffect>() : null;
            if (d == null)
                throw new InvalidOperationException((fx != null ? fx.name : "null") + " has no DamageEffect");
            Util.Set(d, "m_nullifyable", on);
        }

        /// <summary>A DamageEffectData over a stock effect object.</summary>
        public static DamageEffectData EffectData(GameObject obj, bool attach, float offsetX, float offsetY)
        {
            // An attached effect is also destroyed when its animation ends; each offset is a range
            // with a single value.
            return new DamageEffectData
            {
                m_object = obj,
                m_attach = attach,
                m_detatchOnAnimEnd = false,
                m_destroyOnAnimEnd = attach,
                m_offsetX = new MinMaxRange(offsetX),
                m_offsetY = new MinMaxRange(offsetY),
                m_rotateOffsetX = true,
                m_spawnPoint = DamageEffectData.eSpawnPoint.Auto,
            };
        }

        /// <summary>A composed attack: one animation with its cooldown and bot ranges, no movement input.</summary>
        public static AttackData Attack(exSpriteAnimClip clip, float cooldown, float botInner, float botOuter)
        {
            // A move ratio of 0 for both bounds means no movement input during the attack, and it
            // plays no sound.
            return new AttackData
            {
                m_animationFront = clip,
                m_sound = null,
                m_cooldown = cooldown,
                m_moveInputRatioMin = 0f,
                m_moveInputRatioMax = 0f,
                m_pushOnContact = 0f,
                m_stopOnContact = false,
                m_botData = new BotAttackData { m_rangeInner = botInner, m_rangeOuter = botOuter },
            };
        }

        /// <summary>Spawns a pooled effect with a DamageSource owned by <paramref name="owner"/>, optionally carrying the
        /// boss damage multiplier.</summary>
        public static GameObject SpawnOwned(this GameObject fxPrefab, Vector2 world, float angleDeg, GameObject owner, bool bossDamage = true)
        {
            if (fxPrefab == null)
                return null;
            try
            {
                // Spawns at z = 0 and turns only about z; SpawnBegin leaves the object open for
                // setup before it is finalized.
                GameObject fx = ExtentionsMethodsPool.SpawnBegin(fxPrefab, new Vector3(world.x, world.y, 0f), Quaternion.Euler(0f, 0f, angleDeg));
                if (fx == null)
                    return null;
                ValueModifierStack mods = null;
                // Without boss damage the modifier stack stays null.
                if (bossDamage)
                    mods = Util.BossStack(SystemBalance.BossDamageMultiplier);
                // The spawner message goes out before SpawnFinalize, so the effect has its owner
                // when the pool completes it; the option means no error if nothing handles it.
                fx.SendMessage(Constants.MSG_SETSPAWNER, new DamageSource(fx, owner, (PlayerData)null, -1, -1, mods, false), SendMessageOptions.DontRequireReceiver);
                ExtentionsMethodsPool.SpawnFinalize(fx);
                return fx;
            }
            catch (Exception e)
            {
                // Logged once per prefab name, and the caller gets null.
                Kit.Log.WarnOnce("spawn owned " + fxPrefab.name, e);
                return null;
            }
        }

        /// <summary>A plain pooled visual effect.</summary>
        public static GameObject SpawnFx(GameObject prefab, Vector2 world, float angleDeg = 0f)
        {
            if (prefab == null)
                return null;
            // No damage source is attached here, unlike SpawnOwned.
            try { return ExtentionsMethodsPool.Spawn(prefab, new Vector3(world.x, world.y, 0f), Quaternion.Euler(0f, 0f, angleDeg)); }
            catch (Exception e) { Kit.Log.WarnOnce("fx " + prefab.name, e); return null; }
        }
    }
}
