/*
 * Compile-time constants shared by the fight code, so one edit here changes every use at once. In
 * the code shown, the lane flood reads LaneLength, LaneWidth, FloodFront, FloodWet, FloodTileStep
 * and FloodTileAcross, plus the gutter and flood depths. Whisper marks read WhisperFoulR. Because
 * these are const, each value is built into the code that uses it when that code is compiled.
 */
using UnityEngine;

namespace CthulhuBoss;

internal static class Tuning
{
    public const float GodX = 0f;
    public const float GodY = 44f;
    public const float GodClampX = 48f;
    public const float DriftSpeed = 30f;
    public const float DriftDeadZone = 2f;
    public const float SpriteOffsetY = -44f;
    public const float CapsuleRadius = 4f;
    public const float CapsuleHeight = 8f;
    public const float CapsuleCenterY = -6f;
    public const float Mass = 600f;
    public const float HealthMax = 48f;
    public const float Resistance = 3f;
    public const float VulnStare = 4.5f;
    public const float VulnStare3 = 6f;
    public const float VulnDream = 3f;
    public const float MaxDamagePerHit = 4f;
    public const float ChestW = 40f;
    public const float ChestH = 20f;
    public const float ChestY = 36f;
    public const float FaceW = 44f;
    public const float FaceH = 28f;
    public const float FaceY = 34f;
    public const float DreamFaceW = 40f;
    public const float DreamFaceH = 26f;
    public const float DreamFaceY = 33f;
    public const float WingsSpreadTime = 0.4f;
    public const float FaceEyeY = 36f;
    public const float HitZoneZ = -8f;
    public const float PoolX = 72f;
    public const float PoolY0 = 30f;
    public const float PoolY1 = 56f;
    public const float LipY0 = 26f;
    public const float LipY1 = 30f;
    public const float SideX0 = 72f;
    public const float SideX1 = 78f;
    public const float PoolBoxX = 78f;
    public const float PocketX1 = 142f;
    public const float ApproachY0 = 14f;
    public const float ApproachY1 = 26f;
    public const float OverflowX = 80f;
    public const float OverflowY0 = 0f;
    public const float OverflowY1 = 26f;
    public const float BarY = 102f;
    public const float SignR = 26f;
    /// <summary>
    /// Sign0 and Sign1 mirror each other across x = 0, and Sign2 and Sign3 do the same.
    /// </summary>
    public const float Sign0X = -120f, Sign0Y = -2f;
    public const float Sign1X = 120f, Sign1Y = -2f;
    public const float Sign2X = -50f, Sign2Y = -54f;
    public const float Sign3X = 50f, Sign3Y = -54f;
    public const float SignFoulTime = 10f;
    /// <summary>
    /// Lane-free radius: a mark fouls a clean sign when its squared distance is 64 or less.
    /// </summary>
    public const float WhisperFoulR = 8f;
    /// <summary>
    /// Contains accepts 0 to 150 along the lane, and Flood places tile centres no further than 144,
    /// so 6 units are left before the end.
    /// </summary>
    public const float LaneLength = 150f;
    /// <summary>
    /// Half of this, 18, is the limit on either side of the lane axis in Contains.
    /// </summary>
    public const float LaneWidth = 36f;
    /// <summary>
    /// Left and right values mirror each other at ±100.
    /// </summary>
    public const float SluiceLX = -100f;
    public const float SluiceRX = 100f;
    public const float SluiceY = 50f;
    public const float LaneOuterL = 270f;
    public const float LaneInnerL = 330f;
    public const float LaneOuterR = 270f;
    public const float LaneInnerR = 210f;
    /// <summary>
    /// Front speed in units per second: a tile at s = 6 shows after 0.0375 s, and the lane end is
    /// reached after 0.9375 s.
    /// </summary>
    public const float FloodFront = 160f;
    /// <summary>
    /// Each point stays wet for 7 s after the front reaches it; Tick starts each tile's drain clip
    /// at that same moment.
    /// </summary>
    public const float FloodWet = 7f;
    public const float FloodGush = 0.16f;
    /// <summary>
    /// With a step of 12 and the first centre at half a step, the tile stations fall at 6, 18 …
    /// 138.
    /// </summary>
    public const float FloodTileStep = 12f;
    /// <summary>
    /// Tiles sit 6 units either side of the axis, well inside the ±18 channel.
    /// </summary>
    public const float FloodTileAcross = 6f;
    public const float GutterOuterLX = -100.5f;
    public const float GutterOuterRX = 99.5f;
    public const float GutterOuterY = -11f;
    public const float GutterInnerLX = -35f;
    public const float GutterInnerRX = 35f;
    public const float GutterInnerY = 12.5f;
    // Z depths, behind → front.
    public const float ZDreamTint = 9.8f;
    public const float ZBackWall = 9.5f;
    public const float ZPool = 9f;
    /// <summary>
    /// The lane glow decal is placed at 8.49, just in front of the idle gutter.
    /// </summary>
    public const float ZGutter = 8.5f;
    /// <summary>
    /// Flood tiles at 8.4 draw in front of both gutter decals.
    /// </summary>
    public const float ZFlood = 8.4f;
    public const float ZOverflow = 8.45f;
    public const float ZRing = 8.2f;
    public const float ZSign = 8f;
    public const float ZTelegraph = 7.0f;
    public const float ZGazePath = 6.6f;
    public const float ZGaze = 6.5f;
    public const float ZOverlay = -9f;
    public const float IdolBackX = 121f, IdolBackY = 24f;
    public const float IdolFrontX = 116f, IdolFrontY = -46f;
    public const float IdolSeatY = 26f;
    public const float IdolShotY = 4f;
    public const float IdolCooldown = 1.4f;
    public const float IdolBlockerW = 20f, IdolBlockerH = 8f;
    public const float SluiceSeatY = 9f;
    public const float SluiceCooldown = 9f;
    public const float SeatX = 0f, SeatY = -48f;
    public const float SeatSeatY = 24f;
    public const float SeatCooldown = 0.35f;
    public const float SeatBlockerW = 24f, SeatBlockerH = 8f;
    public const float StationExitIdle = 2.5f;
    public const float IdolHeroMin = 55f;
    public const float IdolHeroMax = 79f;
    public const float IdolSignMin = 30f;
    public const float IdolSignNear = 40f;
    public const float IdolHeroAimY = -0.6f;
    public const float IdolHitTolHero = 4f, IdolHitTolSign = 8f;
    public const float IdolAimSnap = 7.5f;
    public const float SluiceBotMin = 40f;
    public const float SluiceBotMax = 79f;
    public const float SluiceBotAimDist = 60f;
    public const float WhisperDamage = 0.5f;
    public const float WhisperKnock = 0.15f;
    public const float WhisperDrawY = 18f;
    public const float WhisperDamageOnAt = 0.1f;
    public const float WhisperBoxW = 9.44f;
    public const float WhisperBoxH = 5.52f;
    public const float WhisperBoxCY = 1.04f;
    public const float ActionGap = 0.4f;
    public const float RakeCooldown = 3.5f;
    public const float RakeRaiseTime = 0.7f;
    public const float RakeStrikeAt = 0.1f;
    public const float RakeSweepTime = 0.4f;
    public const float RakeDamage = 2f;
    public const float RakeKnock = 1.2f;
    public const float RakeW = 140f, RakeH = 50f;
    public const float RakeTopY = 26f;
    public const float HeroHitW = 8f, HeroHitH = 18f;
    public const float HeroHitX = 1f;
    public const float RakeHitW = 130f, RakeHitH = 32f;
    public const float RakeZoneY = -12f;
    public const float RakeZoneDX = 70f, RakeStareMin = 60f;
    public const float AvoidRakeLife = 1f;
    public const float AvoidRippleLife = 1.75f;
    public const float HandCooldown1 = 5f;
    public const float HandCooldown2 = 4f;
    public const float HandCooldown3 = 3.5f;
    public const float HandPlungeTime = 0.5f;
    public const float HandDelay = 0.9f;
    public const float HandGap = 0.45f;
    /// <summary>
    /// HandCount1 and HandCount2 are ints, unlike the other constants, which are floats.
    /// </summary>
    public const int HandCount1 = 1;
    public const int HandCount2 = 3;
    public const float HandDamage = 1.5f;
    public const float HandKnock = 1.0f;
    public const float HandFootprint = 28f;
    public const float HandFootprintH = 14f;
    public const float GazeEvery1 = 11f;
    public const float GazeEvery2 = 9f;
    public const float GazeFlareTime = 0.8f;
    public const float GazeSpeed = 100f;
    public const float GazePause = 0.6f;
    public const float GazeRX = 30f, GazeRY = 18f;
    public const float GazeRate = 40f;
    public const float GazePathStep = 6f;
    public const float GazeSecondLag = 0.5f;
    public const float GazeEdgeMargin = 4f;
    public const float StareAt = 40f;
    public const float StareTime1 = 5f;
    public const float StareTime3 = 4f;
    public const float StareDownTime = 0.6f;
    public const float StareUpTime = 0.5f;
    public const float EyesShutTime = 3f;
    public const float DreamAt = 80f;
    public const float DreamTime1 = 4f;
    public const float DreamTime3 = 3f;
    public const float FaceSlotX = 44f;
    public const float FaceBaseY = 20f;
    public const float FaceSortY = 27f;
    public const float DreamDecalSortY = 26f;
    public const float FaceAppearTime = 0.5f;
    public const float FaceBurstTime = 0.5f;
    public const float FaceFadeTime = 0.4f;
    public const float PupilTick = 0.1f;
    public const float PupilCentreDX = 12f;
    public const float SameSwingTime = 0.1f;
    public const float MadMax = 80f;
    public const float BlowAdd = 4f;
    public const float BlowGap = 0.12f;
    public const float WetRate = 10f;
    public const float WhisperAdd = 14f;
    public const float SignDrain = 30f;
    public const float Decay = 7f;
    public const float DecayGrace = 1.5f;
    public const float GlanceValue = 20f;
    public const float PhaseValue = 20f;
    /// <summary>
    /// The four tint values rise in order from 0.2 to 0.45.
    /// </summary>
    public const float Tint1 = 0.2f, Tint2 = 0.28f, Tint3 = 0.36f, Tint4 = 0.45f;
    public const float PipsOverHead = 6f;
    public const float PipsUnderFeet = 12f;
    public const float PipsLowFromY = -4f;
    public const float LieCooldown1 = 3f;
    public const float LieCooldown3 = 2.5f;
    public const float LieArcLife = 0.7f;
    public const float LieRippleLife = 0.9f;
    public const float LieFirstHold = 0.5f;
    public const float LieBurstTime = 0.3f;
    public const float LieArcClampX = 48f;
    /// <summary>
    /// Three related values share one line; changing one does not change the others.
    /// </summary>
    public const float ReticleAccel = 4000f, ReticleSpeed = 145f, ReticleStartY = -10f;
    public const float RearUpTime = 0.8f;
    public const float RearLoopTime = 1.4f;
    public const float RearDownTime = 0.6f;
    public const float RoarTime = 1.6f;
    public const float RearShakeAt = 0.6f;
    public const float RearShake = 1.4f;
    public const float RoarShakeAt = 0.4f;
    public const float RoarShake = 1.0f;
    public const float PhaseCooldownFrac = 0.5f;
    public const float PhaseGazeDelay = 3f;
    public const float IntroWait = 0.6f;
    public const float AwakenGlanceAt = 0.6f;
    public const float AwakenTime = 0.8f;
    public const float FirstHand = 2f;
    public const float FirstGaze = 4f;
    public const float HurtGap = 0.25f;
}
