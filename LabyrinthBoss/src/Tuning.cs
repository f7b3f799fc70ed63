/*
 * Holds the boss's tuning values, grouped by the boss itself, its attacks, the gate, trap groups,
 * the orb and the boss bar; the class contains no logic. The const members are copied into calling
 * code at compile time, so a change needs a rebuild of whatever reads them. The three vectors are
 * static readonly instead, because Vector2 and Vector3 cannot be const.
 */
using UnityEngine;

namespace LabyrinthBoss {
    /// <summary>
    /// Single place for every knob of the Labyrinth's visible boss: durations, ranges and
    /// damages.
    /// </summary>
    internal static class Tuning {

        // ------------------------------------------------ Asterion itself -----

        public const float HealthMax = 45f;
        public const float Resistance = 4f;
        public const float StunnedMult = 6f;
        public const float MaxDamagePerHit = 6f;

        public const float WalkSpeed = 60f;
        public const float EnragedSpeedMult = 1.2f;

        public const float Mass = 600f;

        public const float KnockbackSpeed = 25f;

        // ---- Body / attacking -----------------------------------------------

        public const float CapsuleRadius = 4f;
        public const float CapsuleHeight = 18f;
        public const float CapsuleCenterY = 2.5f;

        public const float CleaveRange = 30f;
        public const float CleaveCooldown = 1.8f;
        public const float CleaveDamage = 2f;
        public const float CleaveScale = 2.2f;

        /// <summary>
        /// ChargeRangeMin (34) is above CleaveRange (30), so distances between 30 and 34 fall in
        /// neither range; SlamRange (44) lies inside the charge band 34..190.
        /// </summary>
        public const float ChargeRangeMin = 34f;
        public const float ChargeRangeMax = 190f;
        public const float ChargeCooldown = 5.5f;
        public const float ChargeSpeedMult = 3.6f;
        public const float ChargeMaxTime = 1.7f;
        public const float ChargeDamage = 2.5f;
        public const float ChargeKnockback = 2.6f;
        public const float ChargeScale = 2.2f;

        public const float StunTime = 3.6f;

        // ---- Horn -----------------------------------------------------------

        public const float HornChargeCooldown = 6.5f;
        public const float HornHeight = 48f;

        // ---- Surprise slam ------------------------------------------------

        public const float SlamRange = 44f;
        public const float SlamCooldown = 6f;
        public const float SlamDamage = 1.6f;
        public const float SlamScale = 1.6f;

        // ---- The gate ------------------------------------------------------

        public const float GateClosedTime = 6f;

        public const float LeverCooldown = 2.2f;

        // ---- Trap groups ----------------------------------------------------

        public const float GroupRetirePuffGap = 0.08f;
        public const float GroupRetireHide = 0.3f;
        public const float GroupWakeStart = 0.6f;
        public const float GroupWakeGroupGap = 0.3f;
        public const float GroupWakeMemberGap = 0.08f;
        public const float GroupLive = 1.5f;
        public const float PhaseFloorMargin = 0.05f;
        public const float PhaseSettleMax = 3f;
        public const float FollowerReadyTime = 0.15f;
        public const float BotGroupVolleyGap = 0.35f;

        // ---- Orb -------------------------------------------------------------

        public const float OrbCooldown = 1.5f;

        // ---- Horn volley spear ----------------------------------------------

        public const float SpearWaveLife = 0.35f;

        // ---- The boss bar -----------------------------------------------------

        public const float BossBarZ = -100f;
        public const float BossBarHalfHeight = 3.5f;

        public const string DisplayName = "- Challenge ASTERION -";
        public const string TemplateName = "LabyrinthAsterion";

        /// <summary>
        /// These fields cannot be reassigned, but callers receive copies of the struct values.
        /// </summary>
        public static readonly Vector3 HitZoneScale = new Vector3(26f, 50f, 64f);
        public static readonly Vector3 HitZonePos = new Vector3(0f, 25f, -8f);

        public static readonly Vector2 BossBarLocal = new Vector2(0f, 98f);
    }
}
