/*
 * Holds room-local geometry for the arena as constants and readonly point tables, read by the boss
 * and its helpers. Several tables rely on their order as well as their values: the first
 * FissuresLive fissures and the first ChutesLive chutes spawn lit, and each Mimics entry spawns
 * one mimic labelled by its index.
 */
using UnityEngine;

namespace DragonBoss
{
    internal static class Layout
    {
        public const float MoundW = 26.0f;

        public const float MoundH = 16.0f;

        public const float PoolW = 34.0f;

        public const float PoolH = 14.0f;

        /// <summary>
        /// Subtracted from a mimic seat's y when its body spawns; the inert fallback mound keeps
        /// the seat unshifted.
        /// </summary>
        public const float MoundArtLift = 8.5f;

        /// <summary>
        /// Count of leading Fissures entries spawned lit: 3 of the 5, with the last 2 dormant.
        /// </summary>
        public const int FissuresLive = 3;

        /// <summary>
        /// Count of leading Chutes entries spawned lit: 2 of the 3, with the last one using the
        /// side dormant template.
        /// </summary>
        public const int ChutesLive = 2;

        public const float ChuteMouthOffsetY = -20.0f;

        public const float ChuteSideMouthOffsetY = 6.0f;

        public const float ChuteFxOffsetY = 0.0f;

        public const float ChuteAim = 270.0f;

        public const float ChuteSideAim = 0.0f;

        public const float SpillGap = 14.0f;

        public const float BackWallZ = 70.0f;

        public const float FloorCaveZ = 99f;

        public const float FloorZ = 50.0f;

        public const float CapsuleRadius = 6.0f;

        public const float CapsuleHalfSeg = 8.0f;

        /// <summary>
        /// Raises the centre of BodyRect above the body position.
        /// </summary>
        public const float CapsuleCentreY = 7.0f;

        public const float MimicCapsuleRadius = 6.0f;

        public const float MimicCapsuleHeight = 22.0f;

        public const float MimicHitZoneY = 10.0f;

        public const float MimicClampInset = 2.0f;

        /// <summary>
        /// Sixteen room-local vertices.
        /// </summary>
        public static readonly Vector2[] Polygon = new Vector2[]
        {
            new Vector2(122.41f, -48.53f),
            new Vector2(95.00f, -63.82f),
            new Vector2(70.00f, -67.00f),
            new Vector2(-58.00f, -67.00f),
            new Vector2(-111.90f, -56.38f),
            new Vector2(-133.40f, -32.59f),
            new Vector2(-138.39f, -3.18f),
            new Vector2(-136.80f, 28.21f),
            new Vector2(-114.80f, 44.40f),
            new Vector2(-60.54f, 54.31f),
            new Vector2(5.02f, 56.30f),
            new Vector2(47.58f, 55.30f),
            new Vector2(98.34f, 49.36f),
            new Vector2(133.37f, 35.90f),
            new Vector2(139.24f, 5.83f),
            new Vector2(132.97f, -31.93f)
        };

        /// <summary>
        /// Room-local spawn point of the main body.
        /// </summary>
        public static readonly Vector2 BossStart = new Vector2(8f, 24f);

        /// <summary>
        /// Returned as the bar position by the boss's BarLocal override.
        /// </summary>
        public static readonly Vector2 BarLocal = new Vector2(0f, 82.59f);

        public static readonly Rect Heap = new Rect(-56f, 40f, 112f, 16f);

        public static readonly Vector2 HeapSprite = new Vector2(0f, 40f);

        public static readonly Vector2[] Mounds = new Vector2[]
        {
            new Vector2(-100f, 2f),
            new Vector2(-64f, -34f),
            new Vector2(-34f, 16f),
            new Vector2(6f, -44f),
            new Vector2(40f, 6f),
            new Vector2(70f, -36f),
            new Vector2(106f, 4f)
        };

        /// <summary>
        /// One mimic per entry, named X1 and X2 in this order.
        /// </summary>
        public static readonly Vector2[] Mimics = new Vector2[]
        {
            new Vector2(-14f, -14f),
            new Vector2(110f, -35f)
        };

        /// <summary>
        /// Order matters: the first FissuresLive entries are lit.
        /// </summary>
        public static readonly Vector2[] Fissures = new Vector2[]
        {
            new Vector2(-77f, 18f),
            new Vector2(1f, 6f),
            new Vector2(70f, 12f),
            new Vector2(37f, -30f),
            new Vector2(-29f, -42f)
        };

        /// <summary>
        /// Order matters: the first ChutesLive entries are lit, and the rest are spawned as side
        /// chutes.
        /// </summary>
        public static readonly Vector2[] Chutes = new Vector2[]
        {
            new Vector2(-80f, 60f),
            new Vector2(73f, 60f),
            new Vector2(-136f, -24f)
        };

        public static readonly Vector2 FissureSeat = new Vector2(0f, 0f);

        public static readonly Vector2 ChuteSeat = new Vector2(0f, 0f);

        public static readonly Vector2 ChuteSideSeat = new Vector2(8f, 10f);

        public static readonly Vector2 ChuteRange = new Vector2(200f, 340f);

        public static readonly Vector2 ChuteSideRange = new Vector2(-70f, 70f);

        public static readonly Vector2[] Spills = new Vector2[]
        {
            new Vector2(-98f, 34f),
            new Vector2(-42f, 32f),
            new Vector2(44f, 32f),
            new Vector2(91f, 34f),
            new Vector2(-116f, -21f),
            new Vector2(117f, -5f)
        };

        public static readonly Vector2 BackWall = new Vector2(-140f, 46f);

        /// <summary>
        /// Width and height of the rect built by BodyRect.
        /// </summary>
        public static readonly Vector2 BodyBox = new Vector2(56f, 16f);

        public static readonly Vector2 Mouth = new Vector2(44f, 30f);

        public static readonly Vector2 FloorMouth = new Vector2(38f, 4f);

        public static readonly Vector2 AttackNode = new Vector2(0f, 18f);

        public static readonly Vector2 BiteFx = new Vector2(35f, 4f);

        public static readonly Vector2 BiteBox = new Vector2(42f, 20f);

        public static readonly Vector2 TailFx = new Vector2(-38f, 6f);

        public static readonly Vector2 TailBox = new Vector2(60f, 30f);

        public static readonly Vector2 WallowBelly = new Vector2(0f, 6f);

        /// <summary>
        /// OnBodyDamaged clamps its feedback point to 40% of this on each axis: plus or minus 28.8
        /// in x and plus or minus 16 in y.
        /// </summary>
        public static readonly Vector2 HitZoneSize = new Vector2(72f, 40f);

        /// <summary>
        /// Offset from the body position to the centre that hit feedback is placed from.
        /// </summary>
        public static readonly Vector2 HitZoneCentre = new Vector2(0f, 24f);

        public static readonly Vector2 MimicSnapFx = new Vector2(18f, 8.5f);

        public static readonly Vector2 MimicTrigger = new Vector2(34f, 26f);

        public static readonly Vector2 MimicHitZone = new Vector2(26f, 20f);
    }
}
