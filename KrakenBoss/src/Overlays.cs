using System;
using System.Collections.Generic;
using UnityEngine;
using BossKit;

namespace KrakenBoss
{
    // ---------------------------------------------------------------
    // The deck overlays: rail covers, foam and wave sets on each side,
    // drifting streaks, the lantern, the hawsers and the plank creak.
    // Each follows the deck's list and the band of its low side.
    // ---------------------------------------------------------------

    internal sealed class Overlays
    {
        // Fixed depths of the overlay layers.
        private const float ZHawser = 97.8f;
        private const float ZStreak = 97.6f;
        private const float ZRail   = 97.4f;
        private const float ZFoam   = 97.2f;
        private const float ZWave   = 97.0f;

        private const int StreakCount = 16;

        private readonly HafgufaBoss m_boss;

        private readonly exSprite   m_lantern;
        private readonly int[]      m_lanternFrames;
        private float               m_creakTimer;
        private float               m_time;          // drives the lantern swing

        // Indexed [side * 3 + cover].
        private readonly exSprite[] m_rail = new exSprite[6];
        /// <summary>
        /// Outer index is 0 for starboard and 1 for port; inner index is the row 0..5.
        /// </summary>
        private readonly exSprite[][] m_foam = new exSprite[2][];
        private readonly exSprite[][] m_wave = new exSprite[2][];

        /// <summary>
        /// Set when a clip is started and cleared when it stops; Apply turns these into visibility.
        /// </summary>
        private readonly bool[][] m_foamOn = new bool[2][];
        private readonly bool[][] m_waveOn = new bool[2][];

        // Drifting streaks; how many show depends on the low side's band.
        private readonly exSprite[] m_streaks = new exSprite[StreakCount];
        private readonly Vector2[]  m_streakPos = new Vector2[StreakCount];
        private readonly bool[]     m_streakWant = new bool[StreakCount];

        // Four hawsers; the second pair shows only while the bow is awake.
        // Frame 1 when the capstan has a coiled cleat, frame 0 otherwise.
        private readonly exSprite[] m_hawsers = new exSprite[4];
        private readonly int[][] m_hawserFrames = new int[4][];
        private readonly bool[] m_hawserWant = new bool[] { true, true, false, false };
        /// <summary>
        /// Starts at frame 0 for every hawser, so a frame-0 hawser gets no SetSprite until it
        /// changes.
        /// </summary>
        private readonly int[] m_hawserShown = new int[4];

        private readonly bool[] m_railWant = new bool[6];
        /// <summary>
        /// Index 3 is the upright middle of the seven lantern frames 0..6.
        /// </summary>
        private int m_lanternShown = 3;         // the lantern starts upright

        public Overlays(HafgufaBoss boss, Room room)
        {
            m_boss = boss;
            var sheet = Templates.EnvSheet;

            // Per side: three rail covers, and six rows of foam and wave.
            var railNames = new string[] { "HafgufaRailLap", "HafgufaRailSpray", "HafgufaRailAwash" };
            for (int side = 0; side < 2; side++)
            {
                string suffix = side == 0 ? "_Starboard" : "_Port";
                var anchor    = side == 0 ? Layout.RailOverlayStarboard : Layout.RailOverlayPort;

                for (int c = 0; c < 3; c++)
                    m_rail[side * 3 + c] = Floor(room, railNames[c] + suffix, anchor, ZRail, true);

                m_foam[side] = new exSprite[Layout.WaveTiles];
                m_wave[side] = new exSprite[Layout.WaveTiles];
                m_foamOn[side] = new bool[Layout.WaveTiles];
                m_waveOn[side] = new bool[Layout.WaveTiles];
                for (int i = 0; i < Layout.WaveTiles; i++)
                {
                    // Rows sit 73 units out from the middle on each side, from y -67 up in steps
                    // of 16, so the last row is at y 13.
                    Vector2 local = new Vector2((side == 0 ? 1f : -1f) * Layout.WaveTileX, Layout.WaveTileY0 + Layout.WaveTileStep * i);
                    m_foam[side][i] = Floor(room, "HafgufaWaveFoam" + suffix, local, ZFoam, false);

                    m_wave[side][i] = Floor(room, "HafgufaWave34" + suffix, local, ZWave, false);
                    // Each wave sprite carries both the deep and the shallow clip so PlayWave can
                    // pick either.
                    m_wave[side][i].GetComponent<exSpriteAnimation>()
                        .AddAnimation(Templates.Env["HafgufaWave20" + suffix]);
                }
            }

            // Streaks start at random places and carry both direction clips.
            var streakNames = new string[] { "HafgufaStreak_Right", "HafgufaStreak_Left" };
            for (int i = 0; i < StreakCount; i++)
            {
                m_streakPos[i] = new Vector2(UnityEngine.Random.Range(-80f, 80f),
                    UnityEngine.Random.Range(-62f, 18f));
                // Every streak starts with the right clip and also holds the left one, so
                // TickStreaks can play either.
                m_streaks[i] = Floor(room, streakNames[0], m_streakPos[i], ZStreak, false);
                m_streaks[i].GetComponent<exSpriteAnimation>()
                    .AddAnimation(Templates.Env["HafgufaStreak_Left"]);
            }

            // Lantern
            var lamp = EnvLayout.HafgufaLantern;
            m_lantern = KitArt.CreateSprite(room.transform, sheet, lamp.Name, 3,
                boss.World(Layout.Lantern), lamp.Anchor, true, Layout.LanternHeight);
            m_lantern.offset = lamp.Offset;
            m_lantern.name = "HafgufaLantern";
            m_lanternFrames = sheet.Frames(lamp.Name);

            var hawserNames = new string[] { "HafgufaHawserMain_Starboard", "HafgufaHawserMain_Port",
                "HafgufaHawserFore_Starboard", "HafgufaHawserFore_Port" };
            for (int i = 0; i < 4; i++)
            {
                var h = KitArt.CreateSprite(room.transform, sheet, hawserNames[i], 0,
                    boss.World(Layout.Hawsers[i]), exPlane.Anchor.BotCenter, false, 0f);
                h.name = hawserNames[i];
                SetZ(h.transform, ZHawser);
                m_hawsers[i] = h;
                m_hawserFrames[i] = sheet.Frames(hawserNames[i]);
            }
        }

        private exSprite Floor(Room room, string strip, Vector2 local, float z, bool play)
        {
            var s = KitArt.CreateSprite(room.transform, Templates.EnvSheet, strip, 0,
                m_boss.World(local), StripAnchor(strip), false, 0f);
            s.name = strip;
            s.offset = StripOffset(strip);
            KitArt.Animate(s, null, Templates.Env[strip], play);
            SetZ(s.transform, z);
            return s;
        }

        private static exPlane.Anchor StripAnchor(string strip)
        {
            foreach (var st in EnvLayout.All)
                if (st.Name == strip) return st.Anchor;
            // A strip missing from EnvLayout.All falls back to a bottom-center anchor.
            return exPlane.Anchor.BotCenter;
        }

        private static Vector2 StripOffset(string strip)
        {
            foreach (var st in EnvLayout.All)
                if (st.Name == strip) return st.Offset;
            // A strip missing from EnvLayout.All gets no offset.
            return Vector2.zero;
        }

        private static void SetZ(Transform t, float z)
        {
            var p = t.position;
            t.position = new Vector3(p.x, p.y, z);
        }

        // ---- overlays ----------------------------------------------

        private static string Suffix(int side) { return side > 0 ? "_Starboard" : "_Port"; }

        public void PlayFoam(int side, bool[] spare)
        {
            // side > 0 is the starboard rail, anything else the port one
            int s = side > 0 ? 0 : 1;
            for (int i = 0; i < Layout.WaveTiles; i++)
            {
                // spare must hold at least six entries; a spared row is switched off and left
                // without a clip.
                m_foamOn[s][i] = !spare[i];
                if (!spare[i])
                    m_foam[s][i].GetComponent<exSpriteAnimation>()
                        .Play(Templates.Env["HafgufaWaveFoam" + Suffix(side)]);
            }
        }

        // A wave replaces the foam on its side; spared rows stay dry.
        public void PlayWave(int side, bool deep, bool[] spare)
        {
            int s = side > 0 ? 0 : 1;
            var clip = Templates.Env[(deep ? "HafgufaWave34" : "HafgufaWave20") + Suffix(side)];
            for (int i = 0; i < Layout.WaveTiles; i++)
            {
                // Every row's foam is hidden on a wave, spared rows included.
                m_foamOn[s][i] = false;

                m_waveOn[s][i] = !spare[i];
                if (!spare[i])
                    m_wave[s][i].GetComponent<exSpriteAnimation>().Play(clip);
            }
        }

        // ---- per-frame ---------------------------------------------

        public void Tick(float dt, DeckList deck, bool fighting, IList<CapstanStation> capstans)
        {
            m_time += dt;
            int lowSide = deck.LowSide;

            // Rail covers: a side that is not level shows a cover when it is
            // the low side or under water; its band picks one of the three.
            for (int s = 0; s < 2; s++)
            {
                int side = s == 0 ? 1 : -1;
                var band = deck.BandOf(side);
                // The band enum is taken to run Level, then three covers, so (int)band - 1 picks
                // cover 0..2.
                bool used = band != Band.Level && (side == lowSide || band == Band.Under);
                for (int c = 0; c < 3; c++)
                    m_railWant[s * 3 + c] = used && (int)band - 1 == c;
            }

            // Foam and wave are released once their animation has stopped.
            for (int s = 0; s < 2; s++)
                for (int i = 0; i < Layout.WaveTiles; i++)
                {
                    // IsPlaying("") checks whatever clip is playing; once it has ended the row is
                    // hidden.
                    if (m_foamOn[s][i] && !m_foam[s][i].GetComponent<exSpriteAnimation>().IsPlaying(""))
                        m_foamOn[s][i] = false;
                    if (m_waveOn[s][i] && !m_wave[s][i].GetComponent<exSpriteAnimation>().IsPlaying(""))
                        m_waveOn[s][i] = false;
                }

            TickStreaks(dt, deck, lowSide);
            TickLantern(deck, lowSide);

            // The second pair of hawsers shows only while the bow is awake.
            for (int i = 0; i < 4; i++)
            {
                m_hawserWant[i] = i < 2 || m_boss.BowAwake;
                // capstans may be shorter than four; a missing capstan shows the hawser as not
                // attached.
                bool attached = i < capstans.Count && capstans[i] != null
                    && capstans[i].CoilCleat >= 0;
                int f = attached ? 1 : 0;
                if (m_hawserShown[i] != f)
                {
                    m_hawserShown[i] = f;
                    m_hawsers[i].SetSprite(Templates.EnvSheet.Atlas, m_hawserFrames[i][f], false);
                }
            }

            TickCreak(dt, deck);
            Apply();
        }

        // Pushes every want flag to its sprite.
        public void Apply()
        {
            for (int i = 0; i < 6; i++)
                Fx.Show(m_rail[i], m_railWant[i]);

            for (int side = 0; side < 2; side++)
                for (int i = 0; i < Layout.WaveTiles; i++)
                {
                    Fx.Show(m_foam[side][i], m_foamOn[side][i]);
                    Fx.Show(m_wave[side][i], m_waveOn[side][i]);
                }

            for (int i = 0; i < StreakCount; i++)
                Fx.Show(m_streaks[i], m_streakWant[i]);

            for (int i = 0; i < m_hawsers.Length; i++)
                Fx.Show(m_hawsers[i], m_hawserWant[i]);

            Fx.Show(m_lantern, true);
        }

        // Streaks drift along the deck with the list. Five show on a light
        // list, ten on a hard one, all of them when the low side is under.
        private void TickStreaks(float dt, DeckList deck, int lowSide)
        {
            int want = 0;
            // A level deck (low side 0) shows no streaks.
            if (lowSide != 0)
                switch (deck.BandOf(lowSide))
                {
                    case Band.Light: want = 5; break;
                    case Band.Hard:  want = 10;  break;
                    case Band.Under: want = StreakCount; break;
                }

            // Phase is clamped to 1..3 before indexing DriftMax.
            float driftX = deck.L * Tuning.DriftMax[Mathf.Clamp(m_boss.Phase, 1, 3)];
            for (int i = 0; i < StreakCount; i++)
            {
                bool on = i < want;
                var s = m_streaks[i];
                if (on)
                {
                    m_streakPos[i].x += driftX * dt;

                    bool reseed = false;
                    // Off either end: a fresh streak at the far end with a
                    // new height.
                    if (m_streakPos[i].x > 80f)
                    {
                        m_streakPos[i] = new Vector2(-80f,
                            UnityEngine.Random.Range(-62f, 18f));
                        reseed = true;
                    }
                    else if (m_streakPos[i].x < -80f)
                    {
                        m_streakPos[i] = new Vector2(80f,
                            UnityEngine.Random.Range(-62f, 18f));
                        reseed = true;
                    }
                    var wp = m_boss.World(m_streakPos[i]);
                    s.transform.position = new Vector3(wp.x, wp.y, ZStreak);

                    // The clip follows the low side; it restarts on a reseed
                    // or when it has ended.
                    var anim = s.GetComponent<exSpriteAnimation>();
                    if (reseed || !anim.IsPlaying(""))
                        anim.Play(Templates.Env[lowSide > 0 ? "HafgufaStreak_Right"
                                                            : "HafgufaStreak_Left"]);
                }
                m_streakWant[i] = on;
            }
        }

        // The lantern leans toward the low side, further the harder the
        // list; when the low side is under it swings between two frames.
        private void TickLantern(DeckList deck, int lowSide)
        {
            int frame = 3;
            if (lowSide != 0)
            {
                var band = deck.BandOf(lowSide);

                int lean;
                switch (band)
                {
                    case Band.Hard:  lean = 2;  break;
                    case Band.Light: lean = 1; break;
                    // Under starts at 3 and is replaced by the swing below.
                    default:         lean = 3; break;
                }

                if (band == Band.Under)
                    lean = (Mathf.FloorToInt(m_time * 4f) & 1) == 0 ? 3 : 2;

                // Port leans down from 3 and starboard up, e.g. Hard on port gives 3 - 2 = 1.
                frame = 3 + lean * lowSide;
            }
            frame = Mathf.Clamp(frame, 0, 6);

            if (frame != m_lanternShown)
            {
                m_lanternShown = frame;
                m_lantern.SetSprite(Templates.EnvSheet.Atlas, m_lanternFrames[frame], false);
            }
        }

        // Plank creaks while the deck is rolling, throttled, with the volume
        // scaled by the roll rate.
        private void TickCreak(float dt, DeckList deck)
        {
            m_creakTimer -= dt;
            float rate = Mathf.Abs(deck.DLdt);
            // Below a roll rate of 0.25 there is no creak; otherwise at most one every 0.35
            // seconds.
            if (rate <= Tuning.CreakAbove || m_creakTimer > 0f || SoundSet.Creak == null)
                return;

            m_creakTimer = Tuning.CreakEvery;
            try
            {
                var src = SystemAudio.Play(SoundSet.Creak, m_boss.transform);
                if (src != null)
                {
                    // Volume scales with the rate up to 2.4 and is never below 35%, e.g. a rate of
                    // 1.2 plays at half the clip volume.
                    float frac = Mathf.Clamp(rate / Tuning.CreakFullAt, Tuning.CreakMinVolume, 1f);
                    SystemAudio.SetClipVolume(src, SystemAudio.GetClipVolume(src) * frac);
                }
            }
            catch (Exception e) { Plugin.Ctx.Log.WarnOnce("creak", e); }
        }
    }
}
