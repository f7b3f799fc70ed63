/*
 * holds every fixed number for vael in one internal static class with no methods: single values
 * are consts and indexed values are static readonly float arrays. a const is copied into each
 * place that reads it when the assembly builds, so an edit here only takes effect after a rebuild.
 * the array references can't be reassigned, but the arrays are built during type initialisation
 * and their slots stay writable to any code in the assembly. most arrays hold three entries that
 * line up index by index, while the last two tables hold only two.
 */
using UnityEngine;

namespace WizardBoss
{
    // single source of truth for vael's numbers. feel numbers are flagged
    // tuning.
    internal static class Tuning
    {
        // health
        public const float HealthMax = 45f;
        /// <summary>
        /// Resistance, VulnerableMult and MaxDamagePerHit are independent consts; nothing in this
        /// class ties them to HealthMax (45), so any relation between them is kept by the code that
        /// reads them.
        /// </summary>
        public const float Resistance = 4f;            // tuning
        public const float VulnerableMult = 6f;        // tuning
        public const float MaxDamagePerHit = 6f;       // tuning
        public const float ThresholdMargin = 0.25f;    // tuning

        // self / arena

        public const float Mass = 600f;                // tuning
        public const float SpeedMax = 100f;            // tuning
        /// <summary>
        /// Deceleration and Friction both sit at 2000 but are separate consts, so tuning one leaves
        /// the other where it is.
        /// </summary>
        public const float Deceleration = 2000f;
        public const float Friction = 2000f;
        public const float DecayK = 20f;
        public const float WalkRatio = 0.45f;          // tuning
        public const float RootMaxY = 38f;             // tuning

        public const float CapsuleRadius = 5f;         // tuning
        public const float CapsuleHeight = 14f;        // tuning
        public const float CapsuleCentreY = 2.5f;      // tuning
        /// <summary>
        /// HitZoneY is exactly half of HitZoneH (24 of 48); they are separate consts, so changing
        /// the height alone breaks that ratio.
        /// </summary>
        public const float HitZoneW = 22f;             // tuning
        public const float HitZoneH = 48f;             // tuning
        public const float HitZoneY = 24f;             // tuning
        /// <summary>
        /// BoltNodeX and BoltNodeY are parallel: entry i of each makes one pair, so both must keep
        /// the same length (three now); X shrinks 26, 14, 6 as Y drops 39, 22, 7.
        /// </summary>
        public static readonly float[] BoltNodeX = { 26f, 14f, 6f };   // tuning
        public static readonly float[] BoltNodeY = { 39f, 22f, 7f };
        public const float BoltNodeClear = 2f;         // tuning
        /// <summary>
        /// WidthManned, WidthEmpty and EmptyStep hold three entries each; at every index the empty
        /// width is the larger (110 over 90, 110 over 90, 100 over 80), and EmptyStep falls 0.75,
        /// 0.6, 0.5.
        /// </summary>
        public static readonly float[] WidthManned = { 90f, 90f, 80f };
        public static readonly float[] WidthEmpty = { 110f, 110f, 100f };
        public static readonly float[] EmptyStep = { 0.75f, 0.6f, 0.5f };
        public const float BoltChest = 7f;             // tuning
        public const float HurtGap = 0.25f;            // tuning

        /// <summary>
        /// RimRx over RimRy is 32 / 20 = 1.6; the mote, nova and pulse pairs below carry their own
        /// ratios, so none of them follows a change here.
        /// </summary>
        public const float RimRx = 32f;                // tuning
        public const float RimRy = 20f;                // tuning
        /// <summary>
        /// RingOutR, WardR and DangerR all stay below 1 (0.98, 0.95 and DangerR's 0.6666667), with
        /// RingOutR the largest; LandCircleR further down is 1.15, above 1.
        /// </summary>
        public const float RingOutR = 0.98f;           // tuning

        // pulse shove: a stagger, not a halt
        public const float ShoveFirst = 0.5f;          // tuning
        public const float ShoveChainRate = 0.6f;      // tuning
        public const float ShoveChainMin = 0.15f;      // tuning
        public const float ShoveChainMax = 0.6f;       // tuning
        public const float ShoveRunGap = 1.6f;         // tuning
        public const float ShoveDebounce = 0.25f;      // tuning
        public const float DustMult = 0.7f;            // tuning

        public const float WardR = 0.95f;              // tuning
        public const float DangerR = 0.6666667f;       // tuning

        // notch/beat board
        public const int Notches = 12;                 // tuning
        public const float NotchDeg = 30f;             // tuning
        public const float DriftDelay = 1.6f;          // tuning
        public const float DriftRate = 0.25f;          // tuning
        public const float DriftStopR = 0.02f;         // tuning
        public const float PulseGlide = 0.3f;          // tuning
        public const float Beat = 0.5f;
        public const float Glide = 0.12f;
        public const float StickPick = 0.5f;           // tuning
        public const float ChevronOut = 12f;           // tuning
        public const float FirstCastCooldown = 1.5f;   // tuning
        public const float KindleTime = 1f;            // tuning

        public const float LandingRuneAt = 0.3f;       // tuning
        /// <summary>
        /// these timings stay ordered pairwise: BlinkSmokeAt 0.07 &lt; BlinkHalf 0.35, BoltSoundAt
        /// 0.2 &lt; BoltFireAt 0.4 &lt; BoltLength 0.7, ReleaseBurstAt 0.3 &lt; ReleaseLength 0.6;
        /// raising one past its partner flips that order.
        /// </summary>
        public const float BlinkHalf = 0.35f;
        public const float BlinkSmokeAt = 0.07f;
        public const float BoltLength = 0.7f;
        public const float BoltSoundAt = 0.2f;
        public const float BoltFireAt = 0.4f;
        public const float ReleaseLength = 0.6f;
        public const float ReleaseBurstAt = 0.3f;
        public const float BacklashLength = 0.55f;
        public const float RecoverLength = 0.7f;
        public const float ReciteLength = 1.6f;
        public const float ReciteWakeAt = 0.5333f;
        /// <summary>
        /// ReciteInvincible 2.6 outlasts ReciteLength 1.6 by a full second.
        /// </summary>
        public const float ReciteInvincible = 2.6f;
        public const float DeathStaffAt = 0.6786f;
        public const float DeathDarkGap = 0.15f;
        /// <summary>
        /// KiteMin 60 must stay below KiteMax 110 for the pair to bound a span.
        /// </summary>
        public const float KiteMin = 60f;              // tuning
        public const float KiteMax = 110f;             // tuning
        public const float KiteMargin = 14f;           // tuning
        public const float KiteLook = 20f;             // tuning
        public const float KiteProbe = 2f;             // tuning
        public const float KiteRethink = 0.2f;         // tuning

        public const float BoltRange = 180f;           // tuning
        public const float BoltSpread = 15f;
        public const float BoltDamage = 1f;
        public const float BoltKnockback = 0.7f;

        public const float BlinkTrigger = 28f;
        public const float BlinkTriggerTime = 0.4f;
        /// <summary>
        /// LandMin 70 stays below LandMax 110; LandMax matches KiteMax, but as separate consts they
        /// drift apart if only one is tuned.
        /// </summary>
        public const float LandMin = 70f;              // tuning
        public const float LandMax = 110f;             // tuning
        public const float LandCircleR = 1.15f;        // tuning
        public const float LandMaxY = 30f;             // tuning
        public const float LandMargin = 14f;           // tuning
        public const float LandGrid = 6f;              // tuning
        /// <summary>
        /// CircleLandWait 1.5 is six times CircleLandRetry 0.25.
        /// </summary>
        public const float CircleLandRetry = 0.25f;    // tuning
        public const float CircleLandWait = 1.5f;      // tuning

        // the cut-in
        public const float BacklashHp = 2f;            // tuning
        public const float BacklashThrow = 8f;         // tuning
        public const float ShardTime = 0.4f;           // tuning
        public const float ShardDistance = 18f;        // tuning

        // the climax nova and the release bursts
        public const float NovaDamage = 1.5f;
        public const float NovaKnockback = 1.2f;
        public const float NovaScaleX = 1.33f;
        public const float NovaScaleY = 1.1f;
        public const int NovaSparks = 12;
        /// <summary>
        /// the nova radii grow from 10 by 6 to 60 by 38, and the end pair is six times the start
        /// across x but about 6.3 times across y.
        /// </summary>
        public const float NovaStartRx = 10f;
        public const float NovaStartRy = 6f;
        public const float NovaEndRx = 60f;
        public const float NovaEndRy = 38f;
        public const float NovaSpin = 20f;
        /// <summary>
        /// the pulse hits for less than the nova (1 against 1.5) but pushes harder (2 against 1.2).
        /// </summary>
        public const float PulseDamage = 1f;
        public const float PulseKnockback = 2f;
        public const float PulseScaleX = 0.93f;
        public const float PulseScaleY = 0.78f;
        public const float PulseSecondFlash = 0.25f;

        public const float PulseBurstAt = 0.5f;        // tuning
        /// <summary>
        /// PulseQueue and KindleQueue both sit at 0.4 as separate consts.
        /// </summary>
        public const float PulseQueue = 0.4f;          // tuning
        public const float KindleQueue = 0.4f;         // tuning

        // the orb motes + quick swap
        public const int Motes = 6;                    // tuning
        public const float MoteRx = 24f;               // tuning
        public const float MoteRy = 16f;               // tuning
        public const float MoteSpin = 200f;            // tuning
        public const float MoteDamage = 1f;            // tuning
        public const float MoteRate = 0.6f;            // tuning
        public const float MoteKnockback = 0.6f;       // tuning
        public const float MoteHeight = 18f;           // tuning
        public const float MotePullRx = 10f;           // tuning
        public const float MotePullRy = 7f;            // tuning
        public const float MotePullIn = 0.1f;          // tuning
        public const float MotePullHold = 0.35f;       // tuning
        public const float MoteFlareLead = 0.4f;       // tuning
        public const float MoteLife = 3.5f;            // tuning
        public const float SwapWarn = 0.5f;            // tuning
        public const float SwapDamage = 1f;            // tuning
        public const float SwapKnockback = 1f;         // tuning
        public const float SwapScaleX = 0.4f;
        public const float SwapScaleY = 0.35f;
        /// <summary>
        /// DoubleMaxR 0.85 sits between DangerR and WardR.
        /// </summary>
        public const float DoubleMaxR = 0.85f;         // tuning
        public const float SwapSlideMax = 8f;          // tuning
        public const int DoubleBlinkFrames = 6;
        public const float BrazierCooldown = 1.2f;     // tuning
        public const float KindleClaim = 4f;           // tuning
        public const float BrazierBotRange = 1000f;    // tuning
        /// <summary>
        /// the three hero distances keep BrazierHeroTooNear 35 &lt; BrazierHeroNear 60 &lt;
        /// BrazierHeroFar 120.
        /// </summary>
        public const float BrazierHeroNear = 60f;      // tuning
        public const float BrazierHeroFar = 120f;      // tuning
        public const float BrazierHeroTooNear = 35f;   // tuning
        public const float BrazierScoreBand = 25f;     // tuning
        /// <summary>
        /// BrazierScoreNear is the only negative score weight (-50) against the positive band,
        /// cover and random weights of 25, 15 and 8.
        /// </summary>
        public const float BrazierScoreNear = -50f;    // tuning
        public const float BrazierScoreCover = 15f;    // tuning
        public const float BrazierScoreRandom = 8f;    // tuning
        public const float PulseBotR = 0.6f;           // tuning
        public const float PulseBotAngle = 30f;        // tuning
        public const float PulseBotHero = 40f;         // tuning
        public const float GargoyleCooldown = 1.6f;    // tuning
        /// <summary>
        /// GargoyleEnter 170 is a little under twice GargoyleReach 87, and only the enter distance
        /// is flagged tuning.
        /// </summary>
        public const float GargoyleReach = 87f;
        public const float GargoyleEnter = 170f;       // tuning
        public const float GargoyleChannelHero = 70f;  // tuning
        public const float GargoyleIdleExit = 2.5f;    // tuning
        public const float GargoyleWake = 0.75f;
        public const float DustDuration = 1.5f;        // tuning
        public const float DustSpeed = 0.85f;          // tuning
        public const float DustImmunity = 2.5f;        // tuning
        public const float StoneBoltDamage = 1f;
        public const float StoneBoltKnockback = 0.3f;
        public const float AllBrokenWait = 6f;         // tuning

        public const float IntroKindleGap = 0.25f;     // tuning
        /// <summary>
        /// IntroTotal is a fixed 1.9 and does not follow IntroKindleGap; raising the gap leaves the
        /// total as is.
        /// </summary>
        public const float IntroTotal = 1.9f;

        // chevron FSM
        public const float BotWaypoint = 26f;          // tuning
        public const float BotWaypointAngle = 50f;
        public const float BotClamp = 10f;             // tuning
        public const float BotBlockerPad = 6f;         // tuning
        public const float BotOrbitStep = 60f;         // tuning
        public const float BotOrbitScan = 15f;         // tuning
        public const float BotOrbitEven = 40f;         // tuning
        public const float BotHitPad = 12f;            // tuning
        public const float BotOffsetX = 5f;
        /// <summary>
        /// BotOffsetY is negative (-10) while BotOffsetX is positive (5), so a sign flip on either
        /// changes direction, not just size.
        /// </summary>
        public const float BotOffsetY = -10f;

        // per-phase tables
        public static readonly float[] CastTime = { 3f, 2.6f, 2.5f };
        public static readonly float[] CastCooldown = { 4f, 3.5f, 3f };
        public static readonly float[] SelfLight = { 6f, 5f, 5f };
        public static readonly float[] BoltCooldown = { 2.4f, 2.1f, 1.8f };
        public static readonly float[] BlinkCooldown = { 5f, 5f, 4f };
        public static readonly float[] StunTime = { 3.5f, 3.2f, 3f };
        /// <summary>
        /// MotePulls and Swaps hold two entries each, so only indexes 0 and 1 exist, unlike the
        /// three-entry tables above.
        /// </summary>
        public static readonly float[] MotePulls = { 0.5f, 0.85f };
        public static readonly float[] Swaps = { 0.4f, 0.8f };
    }
}
