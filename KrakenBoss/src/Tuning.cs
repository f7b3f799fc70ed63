/*
 * Holds the fixed numbers the fight is tuned by, together with two enums. Arrays indexed by phase
 * keep 0 at index 0 and their values at 1 to 3; the helm template reads `HelmCooldown[1]`. The
 * station classes and `Templates` read these directly, for example the capstan match tolerance,
 * the shot's flight constants that `GunStation.Miss` simulates with, and the damage and health fed
 * to the cloned prefabs.
 */
using UnityEngine;

namespace KrakenBoss
{
    internal enum ArmPhase { Free, Rise, Wrap, Hold, Taut, Whip }

    internal enum Band { Level, Light, Hard, Under }

    internal static class Tuning
    {
        /// <summary>
        /// `HeadHealth` and `HeadMaxDamagePerHit` feed the head's `BodySpec` in `Templates`.
        /// </summary>
        public const float HeadHealth = 30f;
        public const float HeadMaxDamagePerHit = 4f;
        public const float LiddedDamageDivisor = 3f;
        /// <summary>
        /// Each clenching station adds 0.25 to the hold, toward its cleat's side; the arms,
        /// the capstans and the belay all count coils by it.
        /// </summary>
        public const float CoilWeight = 0.25f;      // what a clenching station adds over the pretension
        public const float HeaveWeight = 0.3f;

        // the cycle
        public static readonly float[] SwellPeriod = { 0, 10, 8, 7 };
        /// <summary>
        /// Like `SwellPeriod` above, index 0 holds 0 and indices 1 to 3 hold the phase values.
        /// </summary>
        public static readonly float[] ChaseRate = { 0, 0.5f, 0.6f, 0.7f };
        public static readonly float[] DriftMax = { 0, 26, 30, 33 };
        public const float SwellAmplitude = 0.2f;
        public const float JumpSize = 0.6f;
        public const float JumpTime = 0.25f;
        public static readonly Vector2 PinHurtbox = new Vector2(10f, 12f);
        /// <summary>
        /// The two thresholds differ, 0.8 and 0.5, so the values for switching on and off are not
        /// the same.
        /// </summary>
        public const float UnderOn = 0.8f;
        public const float UnderOff = 0.5f;
        public static readonly float[] UpMax = { 0, 5, 4.5f, 5 };
        public const float UpMin = 2f;
        /// <summary>
        /// Per-phase bounds on the lash interval; in phase 3 the range is 5 to 6.
        /// </summary>
        public static readonly float[] LashEveryMin = { 0, 6, 5, 5 };
        public static readonly float[] LashEveryMax = { 0, 8, 7, 6 };
        public static readonly float[] LashTelegraph  = { 0, 0.8f, 0.75f, 0.7f };
        public const float HeaveTime = 3f;
        public const float HeaveTelegraph = 0.4f;
        public const float HeaveClip = 0.8f;
        public const float HeaveMin = 9f, HeaveMax = 11f;
        public const float HoldPlanEvery = 2f;

        // deck wrap
        public const float KdtCap = 0.55f;
        public const float LurchPushSpeed = 90f;
        public const float LurchPushTime = 0.3f;
        public const float HardOverPushSpeed = 110f;
        public const float HardOverPushTime = 0.4f;
        public const float HeroHalfDeadZone = 8f;
        public const float ImpulseClampOfAccel = 0.85f;
        public const float PinBlowGap = 0.45f;
        /// <summary>
        /// Three blows is the count these pin values use, spaced by `PinBlowGap`.
        /// </summary>
        public const int PinBlowsOut = 3;
        public const float BotBlowLeak = 2f;

        public const float FootholdDepth = 24f;
        public const float FootholdHalfHeight = 10f;
        public const float CreakAbove = 0.25f;      // c at which the ambient deck creaks begin
        /// <summary>
        /// The creak range runs from 0.25 up to 2.4.
        /// </summary>
        public const float CreakFullAt = 2.4f;
        public const float CreakMinVolume = 0.35f;  // a free-spinning capstan still creaks
        public const float CreakEvery = 0.35f;

        public const float BandLight = 0.2f;
        public const float BandHard = 0.5f;
        public const float BiteNearRange = 60f;
        public const float BiteEvery = 1.2f;

        // the ride
        public const float RideSpeed = 30f;
        public const float RideMinUp = 1f;
        public const float RideMinDown = 0.6f;

        /// <summary>
        /// Applied at zero offset as the beak's single trigger box.
        /// </summary>
        public static readonly Vector2 BiteBox = new Vector2(40f, 24f);
        public const float HeadYMin = -56f;
        public const float HeadYMax = 14f;

        public const float BiteDamage = 2f;
        public const float BiteKnockback = 0.8f;
        public const float BiteInboard = 23f;
        public const float BiteUp = 23f;
        public const float RestTime = 6f;
        /// <summary>
        /// A `const false`, so any branch on it is fixed at compile time.
        /// </summary>
        public const bool HelmLockWhileLiddedRide = false;
        /// <summary>
        /// Templates seeds the helm with entry 1.
        /// </summary>
        public static readonly float[] HelmCooldown = { 0, 10, 8, 7 };

        // tentacles
        public const float LashReachLevel = 55f;
        public const float LashReachPerList = 45f;
        public const float LashSegmentSpacing = 14f;
        public const float LashDotSpacing = 9f;
        public const float LashLaySpeed = 300f;
        public const float LashSoundLead = 0.12f;
        /// <summary>
        /// Lash damage, knockback and stun go to the cloned lash segment.
        /// </summary>
        public const float LashDamage = 1.5f;
        public const float LashKnockback = 1f;
        public const float LashStun = 0.2f;

        // green water
        public const float GreenWaterEvery = 2f;
        public const float GreenWaterTelegraph = 0.6f;
        /// <summary>
        /// Both wave clones, 34 and 20 deep, share this damage and knockback.
        /// </summary>
        public const float GreenWaterDamage = 1f;
        public const float GreenWaterKnockback = 0.6f;
        public const float GreenWaterHeadSpare = 24f;

        // stations
        public const float CapstanCooldown = 4f;
        /// <summary>
        /// `CapstanStation.Tick` adds seconds while its bot has no job, and `BotShouldExit` turns
        /// true once the total passes 4.
        /// </summary>
        public const float CapstanIdleExit = 4f;
        /// <summary>
        /// `GunTemplate` applies this to all three guns.
        /// </summary>
        public const float GunCooldown = 2.6f;
        public const float GunIdleExit = 2.5f;
        /// <summary>
        /// The 1 degree bearing tolerance within which a capstan's barrel matches a cleat.
        /// </summary>
        public const float BearingMatch = 1f;

        // the cannonball
        public const float ShotSpeed = 220f;
        /// <summary>
        /// Written into the shot's `ParticleMotion` by reflection.
        /// </summary>
        public const float ShotBounce = 0.5f;
        /// <summary>
        /// `Templates` sets this as the shot prefab's lifetime.
        /// </summary>
        public const float ShotLife = 4.5f;
        /// <summary>
        /// In `GunStation.Miss`, each 1/30 s step scales velocity by exp(−1.1/30), about 0.964.
        /// </summary>
        public const float ShotDrag = 1.1f;
        /// <summary>
        /// Each step adds 110 × list × 1/30 to the x velocity, so the shot drifts with the deck's
        /// list.
        /// </summary>
        public const float ShotRoll = 110f;
        /// <summary>
        /// `Miss` stops simulating once the shot's speed falls below this.
        /// </summary>
        public const float ShotHarmlessBelow = 25f;
        public const float ShotDamage = 1f;
        public const float ShotKnockback = 2.2f;

        public const float Phase2Beat = 2.4f;
        public const float IntroArmStagger = 0.25f;
        public const float HeroDeathEase = 1.2f;
    }
}
