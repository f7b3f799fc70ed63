using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BossKit
{
    /// <summary>
    /// Boss bodies: a vanilla enemy cloned into a template with a <see cref="BodySpec"/> written
    /// onto it, and spawned into the arena with a <see cref="KitBody"/> and a brain.
    /// </summary>
    public static class KitBodies
    {
        /// <summary>Players a boss keeps in its room (KitBoss.KeepInRoom), by Player instance id.</summary>
        internal static readonly Dictionary<int, KitBoss> KeptInRoom = new Dictionary<int, KitBoss>();

        // The spec each template was cloned with, handed to KitBody.Setup at spawn.
        private static readonly Dictionary<GameObject, BodySpec> s_specs = new Dictionary<GameObject, BodySpec>();

        /// <summary>
        /// Clones <paramref name="vanillaPrefab"/> under the boss's holder and writes the spec onto
        /// it. Only inside the boss's Build: the spec also joins the build's phase-gap check.
        /// </summary>
        public static GameObject CloneBody(BossContext ctx, string vanillaPrefab, string newName, BodySpec spec)
        {
            if (ctx == null) throw new ArgumentNullException("ctx");
            if (spec == null) throw new ArgumentNullException("spec");
            GameObject go = KitTemplates.Clone(vanillaPrefab, newName, ctx.Holder);
            // Collected before anything is swapped in, so the kit's own clips are told apart below.
            HashSet<exSpriteAnimClip> vanilla = KitArt.ClipsUnder(go);

            Player p = go.GetComponent<Player>();
            Health h = go.GetComponent<Health>();
            if (p == null || h == null) throw new InvalidOperationException(vanillaPrefab + " has no Player and Health to clone a body from");

            exSpriteAnimClip idle = Clip(spec, spec.Idle), run = Clip(spec, spec.Run);
            exSpriteAnimClip dead = Clip(spec, spec.Dead), statue = Clip(spec, spec.Statue);
            if (idle != null) Util.Set(p, "m_animationIdle", idle);
            if (run != null) Util.Set(p, "m_animationRun", run);
            if (dead != null) Util.Set(p, "m_animationDead", dead);
            if (statue != null) Util.Set(p, "m_animationStatue", statue);
            Util.Set(p, "m_knockbackSpeed", spec.KnockbackSpeed);
            Util.Set(p, "m_soundDie", spec.DieSound);
            Util.Set(p, "m_attackSpawnNode", spec.AttackSpawnNode);
            // Attack and effect slots are indexed by the clips' AnimAttack events, so the lists
            // replace the vanilla ones whole.
            Util.Set(p, "m_attacks", spec.Attacks ?? new List<AttackData>());
            Util.Set(p, "m_attackDamageEffects", spec.Effects ?? new List<DamageEffectData>());

            Util.Set(h, "m_healthMax", spec.HealthMax);
            Util.Set(h, "m_damageResistance", spec.Resistance);
            Util.Set(h, "m_vulnerableDamageMult", spec.VulnerableMult);
            Util.Set(h, "m_allowedDamageSource", spec.AllowedDamage);

            PlayerMovement pm = go.GetComponent<PlayerMovement>();
            if (pm != null) Util.Set(pm, "m_speedMax", spec.Speed);

            Rigidbody rb = go.GetComponent<Rigidbody>();
            if (rb != null) rb.mass = spec.Mass;

            CapsuleCollider capsule = go.GetComponent<CapsuleCollider>();
            if (capsule != null)
            {
                capsule.direction = spec.CapsuleDirection;
                capsule.radius = spec.CapsuleRadius;
                capsule.height = spec.CapsuleHeight;
                capsule.center = spec.CapsuleCenter;
            }

            if (spec.HitZoneScale.HasValue || spec.HitZonePos.HasValue)
            {
                Transform zone = go.transform.Find("HitZone");
                if (zone == null) throw new InvalidOperationException(vanillaPrefab + " has no HitZone child for the spec to place");
                if (spec.HitZoneScale.HasValue) zone.localScale = spec.HitZoneScale.Value;
                if (spec.HitZonePos.HasValue) zone.localPosition = spec.HitZonePos.Value;
            }

            exSprite sprite = go.GetComponent<exSprite>();
            if (sprite != null)
            {
                if (spec.Anchor.HasValue) sprite.anchor = spec.Anchor.Value;
                if (spec.SpriteOffset.HasValue) sprite.offset = spec.SpriteOffset.Value;
                // The first idle frame is shown at once, so the body never shows vanilla art.
                if (idle != null && idle.frameInfos != null && idle.frameInfos.Count > 0)
                    sprite.SetSprite(idle.frameInfos[0].atlas, idle.frameInfos[0].index, true);
            }

            exSpriteAnimation anim = go.GetComponent<exSpriteAnimation>();
            if (anim != null)
            {
                // The vanilla clips are dropped from the animation; the library's clips and the
                // attacks' clips take their place.
                anim.animations = new List<exSpriteAnimClip>();
                IEnumerable<exSpriteAnimClip> own = spec.Clips != null ? spec.Clips.All : Enumerable.Empty<exSpriteAnimClip>();
                if (spec.Attacks != null) own = own.Concat(spec.Attacks.Where(a => a != null).Select(a => a.m_animationFront));
                foreach (exSpriteAnimClip c in own.Where(c => c != null).Distinct())
                    anim.AddAnimation(c);
                if (idle != null) anim.defaultAnimation = idle;
            }
            // Vanilla clips left elsewhere on the body lose their sound events before a receiver
            // lets the kit's sound events play.
            KitArt.AddReceiversForKitSounds(go, vanilla, newName);

            ctx.BodySpecs.Add(spec);
            s_specs[go] = spec;
            return go;
        }

        /// <summary>
        /// Spawns a body from a <see cref="CloneBody"/> template into the boss's arena at a
        /// room-local point, with a <typeparamref name="TBrain"/> driving it. The boss despawns it
        /// when it goes.
        /// </summary>
        public static KitBody Spawn<TBrain>(KitBoss boss, GameObject template, Vector2 roomLocal, string name) where TBrain : KitBrain
        {
            if (boss == null) throw new ArgumentNullException("boss");
            if (template == null) throw new ArgumentNullException("template");
            if (boss.Arena == null) throw new InvalidOperationException("spawning " + name + ": the boss has no arena");
            BodySpec spec;
            if (!s_specs.TryGetValue(template, out spec))
                throw new InvalidOperationException(template.name + " was not made by KitBodies.CloneBody");

            GameObject go = boss.Arena.SpawnInRoom(template, boss.World(roomLocal));
            if (go == null) throw new InvalidOperationException("spawning body " + template.name + " failed");
            go.name = name;
            boss.TrackRoot(go);
            TBrain brain = go.AddComponent<TBrain>();
            KitBody body = go.AddComponent<KitBody>();
            body.Setup(boss, spec, brain);
            // AfterInit needs the player set up as an AI first.
            go.GetComponent<Player>().InitAsAI(null);
            body.AfterInit();
            return body;
        }

        private static exSpriteAnimClip Clip(BodySpec spec, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (spec.Clips == null) throw new InvalidOperationException("the body spec names clip " + name + " but has no Clips");
            return spec.Clips[name];
        }
    }
}
