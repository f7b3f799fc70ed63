/*
 * Builds a fixed pool of sprites for one rune circle in the constructor, parks them at OffScreen
 * and hides them, and creates no sprites afterwards. Callers set RimOn, CircleLocal, SparksOn and
 * SparkFraction as plain fields, and trigger the timed effects through ShowLanding and Backlash,
 * which only store start or end times. Draw, called once per frame with a steady clock, moves,
 * reskins and shows or hides every sprite from those fields and the Ratchet's window. The landing
 * rune, shards and flash stay visible purely by comparing Draw's `now` with the stored times.
 */
using BossKit;
using UnityEngine;

namespace WizardBoss
{
    // Everything the player reads around one rune circle: the rim segments,
    // the two rotation brackets, the ghost chevron, the sparks, the landing
    // rune and the backlash shards and flash.
    internal sealed class CircleFx
    {
        // Draw order around a circle, back to front.
        public const float RimZ = 98.9f;
        /// <summary>
        /// Lower z draws nearer: RuneCircle decals at 99 sit behind the rim at 98.9, which sits
        /// behind the sparks and landing rune at 98.5 and the flash at 98.4.
        /// </summary>
        public const float SparkZ = 98.5f;
        public const float FrontZ = -6f;            // brackets, chevron

        readonly Room m_room;
        /// <summary>
        /// Twenty-four rim segments, each covering 15 degrees of the circle.
        /// </summary>
        readonly exSprite[] m_rim = new exSprite[24];
        /// <summary>
        /// Caches the atlas frame last given to each segment so Draw calls SetSprite only when the
        /// frame changes.
        /// </summary>
        readonly int[] m_rimShown = new int[24];
        readonly exSprite[] m_brackets = new exSprite[2];
        readonly exSprite m_chevron;
        readonly exSprite[] m_sparks = new exSprite[12];
        readonly exSprite m_landing;
        readonly exSpriteAnimation m_landingAnim;
        readonly exSprite[] m_shards = new exSprite[8];
        readonly exSprite m_flash;
        readonly exSpriteAnimation m_flashAnim;

        public bool RimOn;
        public Vector2 CircleLocal;
        public Vector2 LandingLocal;
        /// <summary>
        /// Negative so the landing rune stays hidden for any non-negative `now` until ShowLanding
        /// runs.
        /// </summary>
        public float LandingUntil = -1f;
        public bool SparksOn;
        public float SparkFraction;

        /// <summary>
        /// Set far in the past so `now - m_shardStart` is already beyond the 0.4 s shard window
        /// when `now` starts from zero.
        /// </summary>
        float m_shardStart = -10f;
        Vector2 m_shardCentre;
        float m_flashUntil = -1f;
        /// <summary>
        /// Accumulated spark rotation in degrees, growing 20 per second and never wrapped.
        /// </summary>
        float m_sparkSpin;

        /// <summary>
        /// Local point far below the room where every sprite waits until Draw first places it.
        /// </summary>
        public static readonly Vector2 OffScreen = new Vector2(0f, -2000f);

        public CircleFx(Room room)
        {
            m_room = room;
            Vector3 off = KitRoom.World(room, OffScreen);

            for (int i = 0; i < 24; i++)
            {
                m_rim[i] = KitArt.CreateSprite(room.transform, EnvArt.Rim,
                    "VaelRim_lit", i, off, exPlane.Anchor.MidCenter, false, 0f);
                RuneCircle.SetZ(m_rim[i], RimZ);
                // -1 matches no real frame index, so the first Draw always calls SetSprite on
                // every segment.
                m_rimShown[i] = -1;
            }
            for (int i = 0; i < 2; i++)
            {
                m_brackets[i] = KitArt.CreateSprite(room.transform, EnvArt.Env,
                    "VaelBracket", 0, off, exPlane.Anchor.BotCenter, false, 0f);
                RuneCircle.SetZ(m_brackets[i], FrontZ);
            }
            m_chevron = KitArt.CreateSprite(room.transform, EnvArt.Env,
                "VaelChevron8", 0, off, exPlane.Anchor.MidCenter, false, 0f);
            RuneCircle.SetZ(m_chevron, FrontZ);

            for (int i = 0; i < m_sparks.Length; i++)
            {
                m_sparks[i] = KitArt.CreateSprite(room.transform, EnvArt.Env,
                    "VaelRuneSpark", 0, off, exPlane.Anchor.MidCenter, false, 0f);
                RuneCircle.SetZ(m_sparks[i], SparkZ);
                KitArt.Animate(m_sparks[i], null, EnvArt.RuneSpark, true);
            }

            m_landing = KitArt.CreateSprite(room.transform, EnvArt.Env,
                "VaelLandingRune", 0, off, exPlane.Anchor.MidCenter, false, 0f);
            RuneCircle.SetZ(m_landing, SparkZ);
            m_landingAnim = KitArt.Animate(m_landing, new exSpriteAnimClip[] { EnvArt.LandingRune });

            for (int i = 0; i < m_shards.Length; i++)
            {
                m_shards[i] = KitArt.CreateSprite(room.transform, EnvArt.Env,
                    "VaelRimShard", i % 4, off, exPlane.Anchor.MidCenter, false, 0f);
                RuneCircle.SetZ(m_shards[i], FrontZ);
                KitArt.Animate(m_shards[i], null, EnvArt.RimShard, true);
            }

            m_flash = KitArt.CreateSprite(room.transform, EnvArt.Env,
                "VaelBacklashFlash", 0, off, exPlane.Anchor.MidCenter, false, 0f);
            // Just in front of the sparks and landing rune, which share SparkZ.
            RuneCircle.SetZ(m_flash, SparkZ - 0.1f);
            m_flashAnim = KitArt.Animate(m_flash, new exSpriteAnimClip[] { EnvArt.BacklashFlash });

            // Keeps everything invisible until a Draw call decides what to show.
            HideAll();
        }

        public void HideAll()
        {
            for (int i = 0; i < m_rim.Length; i++) Show(m_rim[i], false);
            for (int i = 0; i < m_brackets.Length; i++) Show(m_brackets[i], false);
            Show(m_chevron, false);
            for (int i = 0; i < m_sparks.Length; i++) Show(m_sparks[i], false);
            Show(m_landing, false);
            for (int i = 0; i < m_shards.Length; i++) Show(m_shards[i], false);
            Show(m_flash, false);
        }

        static void Show(exSprite s, bool on)
        {
            // Toggles `enabled` only on a real change, and quietly ignores a null sprite.
            if (s != null && s.enabled != on) s.enabled = on;
        }

        void Place(exSprite s, Vector2 local, float z)
        {
            Vector3 p = KitRoom.World(m_room, local);
            // Snaps x and y to whole world units; z always comes from the caller, never from the
            // room conversion.
            s.transform.position = new Vector3(Mathf.Round(p.x), Mathf.Round(p.y), z);
        }

        public void ShowLanding(Vector2 local, float now, float duration)
        {
            LandingLocal = local;
            // For example now 10 and duration 1.5 keep the rune visible until Draw's `now` reaches
            // 11.5.
            LandingUntil = now + duration;
            Place(m_landing, local, SparkZ);
            m_landingAnim.Play(EnvArt.LandingRune);
        }

        // Shards fly out from the rim and the circle flashes.
        public void Backlash(Vector2 circleLocal, float now)
        {
            // Draw shows the shards while `now` lies within 0.4 s after this moment.
            m_shardStart = now;
            m_shardCentre = circleLocal;
            // The flash stays shown for exactly the length of its clip.
            m_flashUntil = now + EnvArt.BacklashFlash.length;
            Place(m_flash, circleLocal, SparkZ - 0.1f);
            m_flashAnim.Play(EnvArt.BacklashFlash);
        }

        // `flashSeg` is the segment drawn flashing while `flashOn`;
        // `chevronFlash` selects the chevron's flashing frames.
        public void Draw(float now, float dt, Ratchet ratchet, Vector2 vaelP,
            int flashSeg, bool flashOn, bool flashAll, bool chevronFlash)
        {
            // The rim, brackets and chevron need all three conditions; otherwise the else branch
            // hides them.
            if (RimOn && ratchet != null && ratchet.Active)
            {
                float r = vaelP.magnitude;
                float a = Geo.Angle(vaelP);
                // Beyond radius 0.15 Vael owns the segment under his angle, for example 100
                // degrees gives segment 6; nearer the centre he owns none.
                int vaelSeg = r > 0.15f
                    ? Mathf.Clamp((int)(a / 15f), 0, 23)
                    : -1;
                // Tested at Vael's own angle rather than the segment midpoint, so his segment
                // shows whether he himself is inside the window.
                bool vaelOn = ratchet.Inside(a);

                // `frame` cycles 0, 1, 2 at eight steps a second; `flash` toggles between 0 and 1
                // six times a second.
                int frame = (int)(now * 8f) % 3;
                int flash = (int)(now * 6f) % 2;
                Vector2 p = CircleLocal;

                for (int s = 0; s < 24; s++)
                {
                    // Midpoint angle of segment s, for example segment 3 is tested at 52.5
                    // degrees.
                    float seg = 15f * s + 15f * 0.5f;
                    bool on = s == vaelSeg ? vaelOn : ratchet.Inside(seg);

                    string state; int fr = 0;
                    // Flashing outranks every other state; flashAll flashes only the segments
                    // outside the window.
                    if ((flashOn && s == flashSeg) || (flashAll && !on)) state = "VaelRim_flash";
                    else if (s == vaelSeg)
                    {
                        if (on)
                        {
                            // Inside the window at radius 2/3 or more, Vael's segment blinks as
                            // danger instead of animating as open.
                            if (r >= 0.6666667f) { state = "VaelRim_danger"; fr = flash; }
                            else { state = "VaelRim_open"; fr = frame; }
                        }
                        else state = "VaelRim_bright";
                    }
                    else if (on) { state = "VaelRim_open"; fr = frame; }
                    else state = "VaelRim_lit";

                    int frIdx = EnvArt.RimFrame(state, s, fr);
                    // SetSprite only when the frame index changes.
                    if (m_rimShown[s] != frIdx)
                    {
                        m_rim[s].SetSprite(EnvArt.Rim.Atlas, frIdx);
                        m_rimShown[s] = frIdx;
                    }

                    // Vael's segment and the flashing segment are raised to FrontZ so they draw
                    // over the others.
                    bool above = s == vaelSeg || (flashOn && s == flashSeg);
                    // Every segment sprite is placed at the same point, the circle centre.
                    Place(m_rim[s], p, above ? FrontZ : RimZ);
                    Show(m_rim[s], true);
                }

                // The brackets straddle the window; while gliding they use
                // their second frame.
                float half = ratchet.Width * 0.5f;
                // Bracket frame 1 while the window glides between notches, frame 0 otherwise.
                int cap = ratchet.Gliding ? 1 : 0;
                for (int i = 0; i < 2; i++)
                {
                    // Brackets sit on the rim at Centre minus and plus half the Width, for example
                    // Centre 90 and Width 30 give 75 and 105.
                    float ang = ratchet.Centre + (i == 0 ? -half : half);
                    Vector2 o = Geo.RimPoint(p, ang, 1f);
                    Place(m_brackets[i], o, FrontZ);
                    m_brackets[i].SetSprite(EnvArt.Env.Atlas,
                        EnvArt.EnvFrame("VaelBracket", cap));
                    Show(m_brackets[i], true);
                }

                // Ghost chevron on the next notch.
                if (ratchet.Next != ratchet.Cur)
                {
                    // Notch n lies at n times 30 degrees.
                    float ang = ratchet.Next * 30f;
                    Vector2 n = Geo.RimNormal(ang);
                    // Pushed 12 units outward along the rim normal, past the rim point.
                    Place(m_chevron, Geo.RimPoint(p, ang, 1f) + n * 12f, FrontZ);
                    // Quantises the direction back toward the rim into eight 45-degree steps; a
                    // normal of (1, 0) points back at 180 degrees, giving 4, and % 8 turns a
                    // rounded 8 back into 0.
                    int di = Mathf.RoundToInt(
                        Mathf.Repeat(Mathf.Atan2(-n.y, -n.x) * Mathf.Rad2Deg, 360f) / 45f) % 8;
                    m_chevron.SetSprite(EnvArt.Env.Atlas,
                        EnvArt.EnvFrame("VaelChevron8", di + (chevronFlash ? 8 : 0)));
                    Show(m_chevron, true);
                }
                else
                {
                    Show(m_chevron, false);
                }
            }
            else
            {
                // Only the rim, brackets and chevron hide here; sparks, landing rune, shards and
                // flash follow their own checks below.
                for (int i = 0; i < m_rim.Length; i++) Show(m_rim[i], false);
                for (int i = 0; i < m_brackets.Length; i++) Show(m_brackets[i], false);
                Show(m_chevron, false);
            }

            // A small spinning ring of sparks whose radius tracks SparkFraction.
            if (SparksOn)
            {
                // Spins the ring at 20 degrees per second of dt.
                m_sparkSpin += 20f * dt;
                float f = Mathf.Clamp01(SparkFraction);
                // The ring is an ellipse from 10 by 6 at fraction 0 to 60 by 38 at fraction 1; 0.5
                // gives 35 by 22.
                float rx = Mathf.Lerp(10f, 60f, f);
                float ry = Mathf.Lerp(6f, 38f, f);
                for (int i = 0; i < m_sparks.Length; i++)
                {
                    // Spreads the twelve sparks 30 degrees apart around the spinning offset.
                    float ang = (m_sparkSpin + 360f * i / m_sparks.Length) * Mathf.Deg2Rad;
                    Place(m_sparks[i], CircleLocal + new Vector2(rx * Mathf.Cos(ang), ry * Mathf.Sin(ang)), SparkZ);
                    Show(m_sparks[i], true);
                }
            }
            else
            {
                for (int i = 0; i < m_sparks.Length; i++) Show(m_sparks[i], false);
            }

            // Hidden from the moment `now` reaches LandingUntil.
            Show(m_landing, now < LandingUntil);

            float su = now - m_shardStart;
            // The window is half-open: visible for su from 0 up to but not including 0.4.
            bool shardsOn = su >= 0f && su < 0.4f;
            for (int i = 0; i < m_shards.Length; i++)
            {
                // Each shard flies outward from the rim on its own 45-degree
                // diagonal for 0.4 s, drawn in front.
                if (shardsOn)
                {
                    // Shard i flies along 45 i + 22.5 degrees, that is 22.5, 67.5 and so on.
                    float d = 45f * i + 22.5f;
                    // Distance grows from rim radius 1 to 1.5625 over 0.4 s; at su 0.2 it is
                    // 1.28125.
                    float dist = 1f + 0.5625f * (su / 0.4f);
                    Place(m_shards[i], Geo.RimPoint(m_shardCentre, d, dist), FrontZ);
                }
                Show(m_shards[i], shardsOn);
            }
            // The flash hides once `now` reaches the end time set by Backlash.
            Show(m_flash, now < m_flashUntil);
        }
    }
}
