/*
 * Keeps the boss's fixed numbers in one static class. Scalar settings are compile-time constants,
 * and eight three-entry arrays plus one vector are static read-only fields. Of these, only
 * TongueSpeed has its reader shown, in IgnisTongue, where it sets how fast a streak's tip
 * advances. The arrays line up by position, so one index from 0 to 2 reads a valid value from
 * each.
 */
using ColliderPhysics;
using exTween;
using UnityEngine;

namespace DragonBoss
{
    internal static class Tuning
    {
        /// <summary>
        /// Every const here is copied into the code that reads it when that code is compiled, so a
        /// changed value takes effect only in assemblies that are rebuilt.
        /// </summary>
        public const float HealthMax = 48f;
        public const float MaxDamagePerHit = 4f;
        /// <summary>
        /// CrustMult is below 1 and WallowMult above 1, so as factors they shrink or enlarge
        /// whatever they scale: 0.35 turns 4 into 1.4, and 1.6 turns 4 into 6.4.
        /// </summary>
        public const float CrustMult = 0.35f;
        public const float WallowMult = 1.6f;
        public const float WalkSpeed = 50f;
        public const float GreedSpeedMult = 1.3f;
        public const float Acceleration = 900f;
        public const float Mass = 600f;
        public const float FirstWashDelay = 3f;
        public const float WashRange = 160f;
        public const float WashCone = 60f;
        public const float WaveTurnMax = 25f;
        /// <summary>
        /// Rays is one of four int constants, alongside HeatSteps, SpillsPerBeat and RegrowBelow.
        /// The other constants are floats and need an explicit cast wherever an integer is
        /// expected.
        /// </summary>
        public const int Rays = 31;
        public const float Spread = 100f;
        /// <summary>
        /// Streak speed, in units per second; IgnisTongue moves each streak at this rate.
        /// </summary>
        public const float TongueSpeed = 180f;
        /// <summary>
        /// TongueRange matches WashRange at 160, and TongueSpawnOut is 4. These are the same cap
        /// and start used in the distance example inside IgnisTongue.LateUpdate.
        /// </summary>
        public const float TongueRange = 160f;
        public const float TongueSpawnOut = 4f;
        public const float TongueDamage = 1f;
        public const float TongueFireChance = 0.15f;
        public const float TongueKnockback = 0.15f;
        public const float TongueRadius = 3f;
        public const float TongueBackstop = 0.95f;
        public const float GlowRayStart = 26f;
        public const float ReadySoundGap = 1f;
        public const float BiteReach = 40f;
        public const float BiteCone = 50f;
        public const float BiteCooldown = 1.8f;
        public const float BiteDamage = 2f;
        public const float BiteStun = 0.15f;
        public const float BiteKnockback = 0.6f;
        public const float BiteAimMax = 25f;
        public const float TailHold = 0.6f;
        public const float TailDamage = 1.5f;
        public const float TailKnockback = 1.2f;
        public const float TailBehindX = 55f;
        public const float TailBehindY = 30f;
        public const float TurnAfterBehind = 0.8f;
        public const int HeatSteps = 4;
        public const float CoolTime = 10f;
        public const float SlumpTime = 0.4f;
        public const float PoolDamageDelay = 0.4f;
        public const float PoolDullTime = 1f;
        public const float CrustHold = 2f;
        public const float CrustFadeTime = 4f;
        public const float DrainTime = 0.67f;
        public const float SmashTime = 0.4f;
        public const float SpillTime = 0.5f;
        public const int SpillsPerBeat = 2;
        public const float RegrowGap = 20f;
        public const int RegrowBelow = 4;
        public const float GreedTime = 0.3f;
        public const float RegildTime = 0.6f;
        public const float RobbedTime = 0.5f;
        public const float WallowArrive = 3f;
        public const float GreedWalkMax = 8f;
        public const float WallowSoundGap = 0.9f;
        public const float WakeRoarAt = 0.4f;
        public const float IntroLength = 2.4f;
        public const float SnoreGap = 1.6f;
        public const float RoarTime = 2f;
        public const float GridStep = 4f;
        public const float PolygonInset = 2f;
        public const float CoverMargin = 1f;
        public const float ReplanGap = 0.25f;
        public const float ReplanGoalMove = 8f;
        public const float MeleeSpot = 34f;
        public const float FissureCooldown = 5f;
        public const float FissureLaneMin = 6f;
        public const float FissureLaneMax = 60f;
        public const float FissureLaneHalfWidth = 7f;
        public const float ChuteCooldown = 6f;
        public const float BoulderSpeed = 80f;
        public const float BoulderRange = 128f;
        public const float BoulderLife = 1.6f;
        public const float BoulderDamage = 1.5f;
        public const float BoulderKnockback = 1f;
        public const float BoulderStun = 0.2f;
        public const float BoulderRadius = 6f;
        public const float BoulderRollGap = 0.5f;
        public const float ChuteMoundNearHero = 60f;
        public const float ChuteIgnisClear = 20f;
        public const float MimicHealth = 10f;
        public const float MimicSpeed = 30f;
        public const float MimicSnapCooldown = 2.5f;
        public const float MimicSnapDamage = 1.5f;
        public const float MimicSnapStun = 0.25f;
        public const float GulpSit = 0.4f;
        public const float GulpTime = 1f;
        public const float GulpStill = 2f;
        public const float GulpPoolMargin = 4f;
        public const float MimicLock = 6f;
        public const float BotCoverBehind = 12f;
        public const float BotRimOut = 4f;
        public const float BotRimInset = 6f;
        public const float BotCoverReach = 0.75f;
        public const float BotShadowMargin = 3f;
        public const float BotCoverArrive = 2f;
        public const float BotHeroSpeed = 73f;
        public const float HitSoundGap = 0.25f;

        /// <summary>
        /// static readonly fixes only which array the field points to. Any code can still assign to
        /// an element, which changes the value for every later reader, and any index outside 0 to 2
        /// throws IndexOutOfRangeException.
        /// </summary>
        public static readonly float[] WashCooldown = new float[]
        {
            7f,
            6f,
            5f
        };

        /// <summary>
        /// InhaleTime falls by 0.2 per entry, from 1.4 at index 0 to 1.0 at index 2.
        /// </summary>
        public static readonly float[] InhaleTime = new float[]
        {
            1.4f,
            1.2f,
            1f
        };

        /// <summary>
        /// Waves is the only int array, and its entries count up 1, 2, 3, while WaveGap at the same
        /// index gives 0.6 and then 0.5 twice.
        /// </summary>
        public static readonly int[] Waves = new int[]
        {
            1,
            2,
            3
        };

        public static readonly float[] WaveGap = new float[]
        {
            0.6f,
            0.5f,
            0.5f
        };

        public static readonly float[] TailCooldown = new float[]
        {
            3f,
            3f,
            2f
        };

        /// <summary>
        /// Apart from Waves, PoolLife is the only array whose last entry exceeds its first, 12
        /// against 10. Every other array ends lower than it starts.
        /// </summary>
        public static readonly float[] PoolLife = new float[]
        {
            10f,
            10f,
            12f
        };

        public static readonly float[] WallowTime = new float[]
        {
            3.5f,
            3f,
            2.5f
        };

        public static readonly float[] SatedTime = new float[]
        {
            6f,
            6f,
            5f
        };

        /// <summary>
        /// Vector2 is a struct, so reading this readonly field yields a copy. Unlike the array
        /// elements above, its x of 5 and y of -10 cannot be changed through the field.
        /// </summary>
        public static readonly Vector2 BotOffset = new Vector2(5f, -10f);
    }
}
