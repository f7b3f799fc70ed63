/*
 * Holds the string keys the boss's code shares: template and library names, the stock enemies and
 * prefabs it builds on, clip names, suffixes and sound cue names. It also holds two tables, one
 * listing the held clips and one pairing each cue with a stock fallback sound. Lookups such as
 * m_lib[Names.WingsSpread] use these values directly as keys.
 */
namespace CthulhuBoss;

/// Every literal the files share, in one place.
internal static class Names
{
    public const string TemplateName = "DrownedGod";
    public const string DisplayName  = "- Challenge CTHULHU -";

    public const string BodyLib = "Drowned";
    public const string EnvLib  = "DrownedEnv";

    /// The stock enemy the body is built on.
    public const string BaseEnemy  = "EnemyDarkGuardian";

    /// The rake's strike and the hand.
    public const string RakePrefab = "GuardianSwipe1";
    public const string HandPrefab = "DFXHandBase";

    /// The avoid telegraph and the enemy that owns it.
    public const string AvoidPrefab     = "DFXBotAvoid-Minotaur";
    public const string AvoidOwnerEnemy = "EnemyMinotaur";

    /// The stock traps and projectile the idol, the sluice and the whisper are built from.
    public const string IdolBase      = "TrapProjectileSingle";
    public const string SluiceBase    = "TrapBackWallSpout";
    public const string WhisperPrefab = "DFXTrapProjectile1";

    /// The idles.
    public const string IdleVeiled  = "DrownedIdleVeiled";
    public const string IdleSeeing  = "DrownedIdleSeeing";

    /// The attacks.
    public const string RakeRaise   = "DrownedRakeRaise";
    public const string RakeSweep   = "DrownedRakeSweep";
    public const string HandPlunge  = "DrownedHandPlunge";
    public const string GazeFlare   = "DrownedGazeFlare";
    public const string StareDown   = "DrownedStareDown";
    public const string StareLoop   = "DrownedStareLoop";
    public const string StareUp     = "DrownedStareUp";

    /// The phase transition and the opening.
    public const string Awaken      = "DrownedAwaken";
    public const string RearUp      = "DrownedRearUp";
    /// <summary>
    /// HeldClips further down includes RearUp and RearDown but not RearLoop, and StareDown and
    /// StareUp but not StareLoop. RakeSweep, Death, the idles and Run are also left out.
    /// </summary>
    public const string RearLoop    = "DrownedRearLoop";
    public const string RearDown    = "DrownedRearDown";
    public const string Roar        = "DrownedRoar";
    public const string Death       = "DrownedDeath";

    /// The gait.
    public const string Run         = "DrownedRun";

    public const string Dead = "DrownedDead";

    public const string Statue = "DrownedStatue";

    /// The spirit wings.
    public const string WingsFolded = "DrownedWingsFolded";
    /// <summary>
    /// GodBody uses WingsFolded as both the wing sprite's first frame and its default clip, and
    /// plays spread, loop and fold from these names. TickWings restarts the loop whenever no clip
    /// is playing.
    /// </summary>
    public const string WingsSpread = "DrownedWingsSpread";
    public const string WingsLoop   = "DrownedWingsLoop";
    public const string WingsFold   = "DrownedWingsFold";

    /// The faces and their pupils.
    public const string FaceAppear = "DrownedFaceAppear";
    public const string FaceLoop   = "DrownedFaceLoop";
    public const string FaceBurst  = "DrownedFaceBurst";
    public const string FaceFade   = "DrownedFaceFade";
    public const string PupilsReal  = "DrownedPupilsReal";
    public const string PupilsFalse = "DrownedPupilsFalse";

    /// The tide and its looks.
    public const string FloodIn    = "DrownedFloodIn";
    public const string BackWall   = "DrownedBackWall";
    public const string OverflowIn = "DrownedOverflowIn";
    public const string OverflowLoop   = "DrownedOverflowLoop";
    public const string Pool       = "DrownedPool";
    public const string FloodLoop  = "DrownedFloodLoop";
    public const string FloodDrain = "DrownedFloodDrain";
    public const string GutterOuterL = "DrownedGutterOuterL";
    public const string GutterInnerL = "DrownedGutterInnerL";
    public const string GutterOuterR = "DrownedGutterOuterR";
    public const string GutterInnerR = "DrownedGutterInnerR";

    /// Every gutter light's standing presentations.
    public const string GutterIdle = "_idle";
    /// <summary>
    /// Unlike the clip names, these two values, like GreyedOut and Inactive, have no Drowned prefix
    /// and begin with an underscore.
    /// </summary>
    public const string GutterGlow = "_glow";

    /// The floor's sign.
    public const string SignClean   = "DrownedSignClean";
    public const string SignFoul    = "DrownedSignFoul";
    public const string SignFouled  = "DrownedSignFouled";
    public const string SignCleanse = "DrownedSignCleanse";
    public const string SignCracked = "DrownedSignCracked";
    public const string SignRing    = "DrownedSignRing";
    /// <summary>
    /// Since it has no underscore, SignRing followed by this value reads DrownedSignRingFouled.
    /// </summary>
    public const string SignRingFouled = "Fouled";          /// appended to the name

    /// The floor's steps and the seat.
    public const string Idol     = "DrownedIdol";
    public const string Sluice   = "DrownedSluice";
    public const string Seat     = "DrownedSeat";
    public const string GreyedOut = "_greyedOut";
    public const string Inactive  = "_inactive";
    public const string Whisper   = "DrownedWhisper";
    public const string WhisperPop= "DrownedWhisperPop";

    /// The lies.
    public const string LieEye      = "DrownedLieEye";
    /// <summary>
    /// Lies picks LieBurstArc for a rake-column lie and LieBurstRipple for a ripple lie, then
    /// clears the lie once the chosen clip's length has passed.
    /// </summary>
    public const string LieBurstArc = "DrownedLieBurstArc";
    public const string LieBurstRipple = "DrownedLieBurstRipple";
    /// <summary>
    /// Lies reaches the reticle, ripple, rake arc and lie eye clips partly through these constants
    /// and partly through identical string literals, such as "DrownedReticle", so both spellings
    /// are in use.
    /// </summary>
    public const string Reticle     = "DrownedReticle";
    public const string Ripple       = "DrownedRipple";
    public const string RakeArc      = "DrownedRakeArc";

    /// The gaze.
    public const string GazeDisc    = "DrownedGazeDisc";
    public const string GazeOutline = "DrownedGazeOutline";
    public const string GazeFind = "DrownedGazeFind";
    public const string GazePath = "DrownedGazePath";

    /// The madness pips above the hero.
    public const string Pips        = "DrownedPips";

    public const string DreamTint = "DrownedDreamTint";

    /// The fight's sounds.
    public const string CueAwaken     = "DrownedAwaken";
    /// <summary>
    /// Several cue names hold the same string as a clip name. CueAwaken and Awaken are both
    /// "DrownedAwaken", and the same goes for Roar, Death, RakeRaise, Ripple, Sluice and Whisper.
    /// Even so, each constant changes independently.
    /// </summary>
    public const string CueRoar       = "DrownedRoar";
    public const string CueDeath      = "DrownedDeath";
    public const string CueRear       = "DrownedRear";
    public const string CueSluice     = "DrownedSluice";
    public const string CueFlood      = "DrownedFlood";
    public const string CueRakeRaise  = "DrownedRakeRaise";
    public const string CueRake       = "DrownedRake";
    public const string CueRipple     = "DrownedRipple";
    public const string CueHand       = "DrownedHand";
    public const string CueGaze       = "DrownedGaze";
    public const string CueSeeing     = "DrownedSeeing";
    public const string CueStare      = "DrownedStare";
    public const string CueHurt       = "DrownedHurt";
    public const string CueVeilHit    = "DrownedVeilHit";
    public const string CueLie        = "DrownedLie";
    public const string CueLieBurst   = "DrownedLieBurst";
    public const string CueLieBurstFirst = "DrownedLieBurstFirst";
    public const string CueWhisper    = "DrownedWhisper";
    public const string CueFoul       = "DrownedFoul";
    public const string CueDream      = "DrownedDream";
    public const string CueWake       = "DrownedWake";
    public const string CueFacesAppear= "DrownedFacesAppear";
    /// <summary>
    /// This is the last of 24 cue names. CueFallbacks below has one row for each of them, with the
    /// cue in column 0 and its stock sound in column 1, and several cues share the same stock
    /// sound.
    /// </summary>
    public const string CueFalseBurst = "DrownedFalseBurst";

    /// The held clips.
    public static readonly string[] HeldClips =
    {
        RakeRaise,
        HandPlunge,
        GazeFlare,
        StareDown,
        StareUp,
        Awaken,
        RearUp,
        RearDown,
        Roar,
    };

    /// Each cue with the stock sound it falls back on.
    public static readonly string[,] CueFallbacks =
    {
        {CueAwaken,      "SoundBossBIntro3"},
        {CueRoar,        "SoundBossBIntro3"},
        {CueDeath,       "SoundBossHydraBodyDeathStart"},
        {CueRear,        "SoundBossHydraDoorOpen1"},
        {CueSluice,      "SoundBossHydraDoorOpen1"},
        {CueFlood,       "SoundBossGibWater"},
        {CueRakeRaise,   "SoundBossGrowl"},
        {CueRake,        "SoundDemonLordChargeSwoosh"},
        {CueRipple,      "SoundDarkGuardianHandMagicStart"},
        {CueHand,        "SoundDarkGuardianHandMagicStart"},
        {CueGaze,        "SoundBeamLong"},
        {CueSeeing,      "SoundMouthOpen"},
        {CueStare,       "SoundMouthOpen"},
        {CueHurt,        "SoundBossBTakeDamage"},
        {CueVeilHit,     "SoundBossBTakeDamage"},
        {CueLie,         "SoundBubbleHit"},
        {CueLieBurst,    "SoundCrystalHit"},
        {CueLieBurstFirst,"SoundCrystalHit"},
        {CueWhisper,     "SoundFishWizardTurretBlowBubble"},
        {CueFoul,        "SoundBubbleHit"},
        {CueDream,       "SoundAscendGlitch"},
        {CueWake,        "SoundAscendGlitch"},
        {CueFacesAppear, "SoundAscendGlitch"},
        {CueFalseBurst,  "SoundBubbleHit"},
    };
}
