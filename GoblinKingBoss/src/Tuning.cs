/*
 * Gathers the fight's fixed numbers as constants on one static class, grouped under headings, with
 * three small state enums after it. Nothing here runs logic or holds changeable state. Floats are
 * compile-time consts, while positions are static readonly Vector2 values. Several values come as
 * per-phase triples named P1, P2 and P3. Some positions repeat or add up to other values, so
 * changing one can call for changing its partners.
 */
using UnityEngine;

namespace GoblinKingBoss
{
    /// <summary>
    /// Members are only consts and static readonly fields, so the class is never instantiated and
    /// needs no setup call before use.
    /// </summary>
    internal static class Tuning
    {
        // --- vitals ---

        public const float HealthMax = 45f;
        public const float Resistance = 4f;
        public const float VulnerableMult = 6f;
        public const float MaxDamagePerHit = 5f;
        public const float ThresholdMargin = 0.01f;
        /// <summary>
        /// The three limits fall by one per phase: 8, 7, then 6.
        /// </summary>
        public const float OnFootLimitP1 = 8f;
        public const float OnFootLimitP2 = 7f;
        public const float OnFootLimitP3 = 6f;

        // --- track ---

        public const float LobeD = 80f;
        public const float LobeR = 35f;
        /// <summary>
        /// The value -5 recurs as the y of TowerB, Gallows and RailsCentre; these are separate
        /// fields and do not follow each other.
        /// </summary>
        public const float LobeCY = -5f;
        public const float Lap = 571.1f;

        // --- the cart ---

        public const float WheelBelowTrack = 4f;

        /// <summary>
        /// Cruise rises by 6 per phase: 44, 50, 56. As plain arithmetic, 44 × PanicMult gives 55
        /// and 44 × FetchMult gives 70.4.
        /// </summary>
        public const float CruiseP1 = 44f;
        public const float CruiseP2 = 50f;
        public const float CruiseP3 = 56f;
        public const float PanicMult = 1.25f;
        public const float FetchMult = 1.6f;
        public const float CartAccel = 120f;
        public const float FetchSlowDist = 8f;

        // --- the brake ---

        public const float BrakeSkid = 8f;
        public const float BrakeStand = 1.2f;
        public const float BrakePullAway = 0.5f;
        public const float BrakeBiteDelay = 0.4f;
        public const float BrakeCooldown = 7f;
        public const float CartHalf = 30f;

        // --- combat: the hero's weapons against the cart ---

        public const float RearBack = 19f;

        /// <summary>
        /// RamAhead of 26 is 7 more than RearBack of 19.
        /// </summary>
        public const float RamAhead = 26f;
        public const float RamBoxLong = 16f;
        public const float RamBoxWide = 14f;

        public const float FlankAlong = 30f;
        public const float FlankAcross = 12f;

        public const float FlankAccel = 25f;
        public const float FlankMax = 10f;
        public const float AvoidAhead = 40f;

        // --- the intro ---

        public const float IntroStartS = 405f;
        public const float IntroStopS = 445.4f;
        public const float IntroRoll = 1f;
        public const float IntroHold = 1.2f;

        /// <summary>
        /// HopperBack has the same value as RearBack, but the two are separate constants, so
        /// editing one leaves the other unchanged.
        /// </summary>
        public const float HopperBack = 19f;

        // --- knots and rope ---

        public const float KnotFar = 52f;
        public const float KnotMid = 41f;
        public const float KnotNear = 30f;

        public const float RopeStep = 3f;
        public const float RopeEnd = 56f;

        // --- fuse ---

        public const float SparkSpeedP12 = 11f;
        public const float SparkSpeedP3 = 12.7f;
        public const float SteamTime = 3f;
        public const float FreshTime = 1.5f;
        public const float KnotHitGap = 0.1f;
        public const float KnotFallbackDry = 30f;
        public const float KnotFallbackHits = 8f;

        // --- landing ---

        public const float LandAcross = 34f;
        public const float LandAlong = 10f;
        public const float LandInset = 16f;
        public const float LandTieBand = 6f;

        // --- marks ---

        public const float MarkFastBelow = 0.8f;
        public const float MarkFps = 6f;
        public const float MarkFastFps = 14f;

        // --- thrown arcs ---

        public const float ArcTime = 0.7f;
        public const float ArcHeight = 12f;

        public const float DazeTime = 1f;

        // --- walking and planning ---

        public const float WalkSpeed = 40f;
        public const float StepRadius = 14f;
        public const float BlockRadius = 12f;
        public const float HeroDisc = 14f;
        public const float DeniedMemory = 1.5f;
        public const float PlanEvery = 0.25f;
        public const float PlanSample = 8f;
        public const float PlanHorizon = 300f;
        public const float EdgeInset = 16f;
        public const float ClimbTime = 0.5f;
        public const float FailsafeSearch = 60f;
        public const float FailsafeStep = 4f;
        public const float FailsafeReach = 4f;
        public const float DeniedHold = 0.6f;
        public const float BargeReach = 6f;
        public const float BargeTimeout = 6f;

        // --- combat: the boss's attacks against the hero ---

        public const float LobMin = 40f;
        public const float LobMax = 180f;
        public const float LobCooldown = 2.8f;
        public const float LobPairCooldownP2 = 3f;
        public const float LobPairCooldownP3 = 2.4f;
        public const float LobPairSpread = 15f;
        public const float LobFlight = 0.9f;
        public const float LobBlink = 0.3f;
        public const float LobLeadTime = 0.5f;
        public const float LobLeadCap = 30f;
        public const float LobInset = 8f;
        public const float LobHandY = 60f;
        public const float BombDamage = 1.5f;
        public const float BombKnockback = 1f;
        public const float BombStun = 0.4f;
        public const float BombRadius = 22f;
        public const float SwatAcross = 26f;
        public const float SwatAlong = 24f;
        public const float SwatCooldown = 1.6f;
        public const float SwatDamage = 1.5f;
        public const float SwatKnockback = 1f;
        public const float SwatScale = 1.6f;
        public const float SlapRange = 24f;
        public const float SlapCooldown = 1.4f;
        public const float SlapDamage = 1.2f;
        public const float SlapKnockback = 0.7f;
        public const float SlapScale = 1.2f;
        public const float ThrowSpeed = 200f;
        public const float ThrowRange = 90f;
        public const float ThrowSpin = 0.2f;
        public const float ThrowDamage = 0.75f;
        public const float ThrowKnockback = 1.2f;
        public const float ThrowInset = 8f;
        public const float ScepterLandDelay = 0.45f;
        public const float TantrumHoldMax = 2.25f;
        public const float RamDamage = 1.5f;
        public const float RamRate = 1.4f;
        public const float RamKnockback = 0.6f;
        public const float BackfireDamage = 1f;
        public const float BackfireKnockback = 1f;
        public const float BackfireRadius = 20f;
        public const float AttackArmDelay = 1f;
        public const float SwatOffset = 26f;
        public const float SlapOffset = 14f;
        public const float AttackNodeY = 20f;

        // --- towers and gallows ---

        public const float TowerSpriteDrop = 8f;
        public const float TowerADepth = 10f;
        public const float TowerBDepth = 62f;
        /// <summary>
        /// TowerBPourDepth is negative while TowerADepth and TowerBDepth are positive, so its sign
        /// matters when it is edited.
        /// </summary>
        public const float TowerBPourDepth = -12f;
        public const float TowerRefill = 8f;
        public const float GallowsCooldown = 5f;
        public const float PatchW = 32f;
        public const float PatchH = 16f;
        /// <summary>
        /// DouseFrom and DouseTo bound a window 0.8 long.
        /// </summary>
        public const float DouseFrom = 0.5f;
        public const float DouseTo = 1.3f;
        public const float DelugeSoundLead = 0.03f;
        public const float DelugeDamage = 0.5f;
        public const float DelugeKnockback = 0.2f;
        public const float DelugeStun = 0.5f;

        // --- bot ---

        public const float BotPressDelayMax = 0.35f;
        public const float BotTowerCartClear = 6f;
        public const float BotTowerBCartClear = 2.3f;
        public const float BotBrakeTowerWindow = 0.8f;
        public const float BotBrakeStepWindow = 0.9f;
        public const float BotBrakeStepDist = 20f;
        public const float BotBrakeIdleExit = 3f;
        public const float BotPredictStep = 0.05f;
        public const float BotPourOverlap = 0.2f;

        // --- hook and tow ---

        public const float HookSpeed = 220f;
        public const float HookRange = 140f;
        public const float HookCatch = 12f;
        public const float HookSnap = 8f;
        public const float HookDelay = 0.2f;
        public const float HookWallInset = 3f;
        public const float TowDist = 30f;
        public const float TowSpeed = 60f;
        public const float TowStepClimb = 14f;
        public const float BotKnotLead = 0.5f;
        public const float BotKnotSide = 10f;
        public const float BotShadowSide = 20f;
        public const float BotStepSide = 10f;

        // --- draw depths ---

        public const float ZRails = 5.9f;
        public const float ZStraw = 5.8f;
        public const float ZRope = 5.7f;
        public const float ZMark = 5.6f;
        public const float ZShadow = 5.6f;
        public const float FrontOfCart = 0.05f;
        public const float PhaseTintAlpha = 0.35f;

        // --- positions ---

        public static readonly Vector2 KnotSize = new Vector2(7f, 6f);
        public static readonly Vector2 TowerA = new Vector2(80f, 30f);
        /// <summary>
        /// TowerB holds the same point as RailsCentre, (0, -5).
        /// </summary>
        public static readonly Vector2 TowerB = new Vector2(0f, -5f);
        public static readonly Vector2 Brake = new Vector2(40f, 44f);
        public static readonly Vector2 Gallows = new Vector2(-80f, -5f);
        public static readonly Vector2 TowerASeat = new Vector2(0f, 30f);
        public static readonly Vector2 TowerBSeat = new Vector2(0f, 61f);
        public static readonly Vector2 BrakeSeat = new Vector2(0f, 14f);
        public static readonly Vector2 GallowsSeat = new Vector2(10.5f, 33.5f);
        public static readonly Vector2 TowerAGauge = new Vector2(13f, 26f);
        public static readonly Vector2 TowerBGauge = new Vector2(10f, 62f);
        /// <summary>
        /// Pulley equals Gallows plus GallowsSeat: (-80 + 10.5, -5 + 33.5) = (-69.5, 28.5). Moving
        /// either of those without this point breaks the match.
        /// </summary>
        public static readonly Vector2 Pulley = new Vector2(-69.5f, 28.5f);
        public static readonly Vector2 BotWeakpointOffset = new Vector2(5f, -10f);
        /// <summary>
        /// StrawTop and StrawBottom share x = 0 and lie 87 apart in y.
        /// </summary>
        public static readonly Vector2 StrawTop = new Vector2(0f, 38f);
        public static readonly Vector2 StrawBottom = new Vector2(0f, -49f);
        public static readonly Vector2 RailsCentre = new Vector2(0f, -5f);
    }

    /// <summary>
    /// An unassigned field of this enum holds None, its zero-valued first member.
    /// </summary>
    internal enum BrakePhase { None, Skid, Stand, Pull }

    /// <summary>
    /// An unassigned CartMode field holds Cruise, its first member.
    /// </summary>
    internal enum CartMode { Cruise, Fetch, Halted, Braked }

    /// <summary>
    /// An unassigned FuseState field holds Dry, its first member, out of five states.
    /// </summary>
    internal enum FuseState { Dry, Lit, Steaming, Fresh, Spent }
}
