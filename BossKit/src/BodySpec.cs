using System.Collections.Generic;
using UnityEngine;

namespace BossKit
{
    /// <summary>
    /// What <see cref="KitBodies.CloneBody"/> writes onto a cloned vanilla body: its clips, health,
    /// movement, attacks and collision. The kit itself reads HealthMax and MaxDamagePerHit for the
    /// phase-gap rule.
    /// </summary>
    public sealed class BodySpec
    {
        /// <summary>The library the four state clips below are named in.</summary>
        public ClipLibrary Clips;
        public string Idle;
        public string Run;
        public string Dead;
        public string Statue;

        public float HealthMax;
        public float Resistance = 1f;
        /// <summary>Damage taken while vulnerable is multiplied by this; 1 when a body leaves it out.</summary>
        public float VulnerableMult = 1f;
        /// <summary>Per-hit cap; 0 or below sets none. Must stay under the smallest phase gap.</summary>
        public float MaxDamagePerHit;
        public eAllowedDamageSource AllowedDamage;

        public float Speed;
        public float Mass;
        public float KnockbackSpeed;
        public AudioCue DieSound;

        /// <summary>The body's attacks; an AnimAttack event's int parameter indexes this list and
        /// <see cref="Effects"/>.</summary>
        public List<AttackData> Attacks;
        public List<DamageEffectData> Effects;
        public Vector2 AttackSpawnNode;

        public int CapsuleDirection;
        public float CapsuleRadius;
        public float CapsuleHeight;
        public Vector3 CapsuleCenter;

        // Left null, these keep the vanilla prefab's values.
        /// <summary>localScale of the body's HitZone child.</summary>
        public Vector3? HitZoneScale;
        /// <summary>localPosition of the body's HitZone child.</summary>
        public Vector3? HitZonePos;
        public Vector2? SpriteOffset;
        public exPlane.Anchor? Anchor;
    }
}
