using System;
using System.Collections.Generic;
using BossKit;
using UnityEngine;

namespace WizardBoss
{
    // the two illusions.
    //
    // motes: a ring of wisps that swings round the boss (pointing the way it will
    //        fly), flares before each pull time of the cast, then bunches up for a
    //        moment and spreads out again.
    // double: a ghost that mirrors the boss through the cast centre. at each swap
    //        time the boss moves to a clear spot on the way from the ghost to the
    //        cast centre, and the ghost blinks in where he stood.
    internal sealed class Spells
    {
        /// <summary>
        /// The alpha of 0.45 keeps the tinted fallback see-through next to the real boss.
        /// </summary>
        static readonly Color DoubleTint = new Color(0.45f, 0.20f, 0.85f, 0.45f);

        readonly VaelBoss m_boss;

        // motes
        readonly List<GameObject> m_motes = new List<GameObject>();
        float m_moteAngle;
        bool m_motesOn;
        readonly bool[] m_flared = new bool[2];
        readonly bool[] m_pulled = new bool[2];
        readonly bool[] m_warned = new bool[2];          // SwapWarn fired for this slot
        readonly bool[] m_swapped = new bool[2];         // this slot's swap has run
        bool m_moteFlareShown;

        // double
        exSprite m_double;
        exSpriteAnimation m_doubleAnim;
        bool m_doubleOn;
        bool m_solid;            // blink the ghost solid at the swap warn (0.5s), not from the start
        Vector2 m_doubleHoldAt;  // after a swap the real one blinks ONTO the ghost leaving it standing for a beat
        /// <summary>
        /// A value of -1 means no hold, because UnpausedTime is never below it.
        /// </summary>
        float m_doubleHoldUntil = -1f;

        public int Swaps;

        public Spells(VaelBoss boss) { m_boss = boss; }

        static exSpriteAnimClip DoubleChannelClip
        {
            // Without its own sheet, the ghost plays the boss's clips. Both getters must match the
            // choice made in BuildDouble.
            get { return Templates.DoubleSheet != null ? Templates.DoubleChannel : Templates.Channel; }
        }
        static exSpriteAnimClip DoubleBlinkClip
        {
            get { return Templates.DoubleSheet != null ? Templates.DoubleBlinkIn : Templates.BlinkIn; }
        }

        // ---------------------------------------------------------------- spawn

        // built hidden, off screen. uses the double's own sheet when there is one,
        // else the boss's own sheet with a violet tint.
        public void BuildDouble(Room room)
        {
            // The sprite starts off screen and disabled, so nothing shows until Draw places and
            // enables it.
            Vector3 hidden = KitRoom.World(room, CircleFx.OffScreen);
            if (Templates.DoubleSheet != null)
            {
                m_double = KitArt.CreateSprite(room.transform, Templates.DoubleSheet, "Channel",
                                               0, hidden, exPlane.Anchor.BotCenter, true, 0f);
                m_doubleAnim = KitArt.Animate(m_double, new[] { Templates.DoubleBlinkIn }, Templates.DoubleChannel, false);
            }
            else
            {
                m_double = KitArt.CreateSprite(room.transform, Templates.Clips.Sheet, "Channel",
                                               0, hidden, exPlane.Anchor.BotCenter, true, 0f);
                m_doubleAnim = KitArt.Animate(m_double, new[] { Templates.BlinkIn }, Templates.Channel, false);
                KitArt.AddTint(m_double.gameObject, DoubleTint);
            }
            m_double.enabled = false;
        }

        public void Begin(int phase)
        {
            // Ending first clears any motes from an earlier cast, so calling Begin twice does not
            // stack rings.
            End();
            for (int i = 0; i < 2; i++)
                m_flared[i] = m_pulled[i] = m_warned[i] = m_swapped[i] = false;
            m_moteFlareShown = false;
            m_solid = false;
            m_doubleHoldUntil = -1f;

            KitBody body = m_boss.LifeBody;
            if (body == null) return;

            if (phase >= 2 && Templates.MoteFx != null)
            {
                m_motesOn = true;
                m_moteAngle = UnityEngine.Random.Range(0f, 360f);
                // The ring centre sits 18 units above the body's origin. PlaceMotes uses the same
                // offset.
                Vector2 at = (Vector2)body.transform.position + new Vector2(0, 18f);
                for (int i = 0; i < 6; i++)
                {
                    GameObject m = KitFx.SpawnOwned(Templates.MoteFx, at, 0f, body.gameObject, true);
                    if (m == null) continue;
                    var pm = m.GetComponent<ParticleMotion>();
                    if (pm != null) pm.enabled = false;      // it must travel in a ring, not along its aim
                    m_motes.Add(m);
                }
                // Motes are placed at once so none shows a frame at the spawn point before the
                // first tick.
                PlaceMotes(24f, 16f);
                VaelCues.Play(VaelCues.MotesAppear, body.transform);
            }

            if (phase >= 3 && m_double != null)
            {
                m_doubleOn = true;
                m_doubleAnim.Play(DoubleChannelClip);
                VaelCues.Play(VaelCues.DoubleAppear, body.transform);
            }
        }

        public void End()
        {
            foreach (var m in m_motes)
            {
                // Inactive motes are skipped. A despawn failure is logged once and the loop goes
                // on, so the list is still cleared.
                try { if (m != null && m.activeInHierarchy) ExtentionsMethodsPool.Despawn(m); }
                catch (Exception e) { Kit.Log.WarnOnce("vael mote despawn", e); }
            }
            m_motes.Clear();
            m_motesOn = false;
            m_doubleOn = false;
            if (m_double != null) m_double.enabled = false;
        }

        // ---------------------------------------------------------------- tick

        public void Tick(float dt, float elapsed, float cast)
        {
            KitBody body = m_boss.LifeBody;
            if (body == null) return;
            if (m_motesOn) TickMotes(dt, elapsed, cast, body);
            if (m_doubleOn) TickDouble(elapsed, cast, body);
        }

        void TickMotes(float dt, float elapsed, float cast, KitBody body)
        {
            // The ring turns at 200° per second, so a full circle takes 1.8s.
            m_moteAngle += 200f * dt;

            // spread out while it flies, bunch up while it flares
            float rx = 24f, ry = 16f;
            bool flaring = false;
            for (int k = 0; k < Tuning.MotePulls.Length; k++)
            {
                float pullAt = Tuning.MotePulls[k] * cast;
                // Each slot fires once per cast. The flag arrays hold two entries, so
                // Tuning.MotePulls must not have more than two.
                if (!m_flared[k] && elapsed >= pullAt - 0.4f) { m_flared[k] = true; VaelCues.Play(VaelCues.MotesFlare, body.transform); }
                if (!m_pulled[k] && elapsed >= pullAt)        { m_pulled[k] = true; VaelCues.Play(VaelCues.MotesPull, body.transform); }

                float into = elapsed - pullAt;
                // The flare look runs from 0.4s before each pull to 0.35s after it, 0.75s in all.
                // The ring only shrinks in the part after the pull.
                if (elapsed >= pullAt - 0.4f && into < 0.35f) flaring = true;
                if (into >= 0f && into < 0.35f)
                {
                    // k2 rises from 0 to 1 over the first 0.1s after the pull, holds at 1, then
                    // falls back to 0 over the last 0.1s of the 0.35s window. At into = 0.05 or
                    // 0.30, k2 = 0.5, giving rx = 17 and ry = 11.5.
                    float k2 = Mathf.Min(1f, Mathf.Min(into, 0.35f - into) / 0.1f);
                    rx = Mathf.Lerp(24f, 10f, k2);
                    ry = Mathf.Lerp(16f, 7f, k2);
                }
            }

            if (flaring != m_moteFlareShown)
            {
                m_moteFlareShown = flaring;
                foreach (var m in m_motes)
                {
                    var anim = m != null ? m.GetComponent<exSpriteAnimation>() : null;
                    if (anim != null) anim.Play(flaring ? Templates.MoteFlareClip : Templates.MoteClip);
                }
            }

            PlaceMotes(rx, ry);
        }

        void PlaceMotes(float rx, float ry)
        {
            KitBody body = m_boss.LifeBody;
            if (body == null) return;
            Vector2 at = (Vector2)body.transform.position + new Vector2(0, 18f);
            for (int i = 0; i < m_motes.Count; i++)
            {
                GameObject m = m_motes[i];
                if (m == null || !m.activeInHierarchy) continue;
                // The six motes are 60° apart. The index i still counts skipped or dead entries,
                // so the gaps stay in place instead of the others closing up.
                float a = (m_moteAngle + i * 360f / 6f) * Mathf.Deg2Rad;
                Transform t = m.transform;
                t.position = new Vector3(at.x + rx * Mathf.Cos(a),
                                         at.y + ry * Mathf.Sin(a),
                                         t.position.z);
                // tangent to the ring, so it points the way it is about to move
                Vector2 tan = new Vector2(-rx * Mathf.Sin(a), ry * Mathf.Cos(a));
                // This is the derivative of the ellipse point with respect to the angle. The
                // sprite turns along the direction of travel as the angle grows.
                t.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(tan.y, tan.x) * Mathf.Rad2Deg);
                // keep the scale positive so the sprite stays the way it was drawn
                Vector3 s = t.localScale;
                t.localScale = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), s.z);
            }
        }

        // ---- the ghost

        /// the same point seen from him: point-reflected through the cast centre,
        /// kept inside the circle.
        Vector2 MirrorPoint(Vector2 vaelLocal)
        {
            Vector2 c = m_boss.CastCentre;
            Vector2 r = -Geo.ToCircle(vaelLocal, c);
            // The reflected offset is capped at 0.85 in Geo.ToCircle's units. The landing test
            // then accepts points below 0.95, so a mirror point near the cap can still pass.
            if (r.magnitude > 0.85f) r = r.normalized * 0.85f;
            return Geo.FromCircle(r, c);
        }

        void TickDouble(float elapsed, float cast, KitBody body)
        {
            float now = m_boss.UnpausedTime;
            // m_warned and m_swapped hold two entries, so Tuning.Swaps must not have more than
            // two.
            for (int i = 0; i < Tuning.Swaps.Length; i++)
            {
                float swapAt = Tuning.Swaps[i] * cast;
                // Both checks can pass in the same tick when a frame jumps past the swap time. The
                // warn then still runs before the swap.
                if (!m_warned[i] && elapsed >= swapAt - 0.5f)
                {
                    // the warning comes half a second before the swap
                    m_warned[i] = true;
                    m_solid = true;
                    VaelCues.Play(VaelCues.SwapWarn, body.transform);
                    // the mark between where the ghost stands now and where he stands now
                    DottedLine(DoublePoint(body), m_boss.RoomLocal(body.transform.position));
                }
                if (!m_swapped[i] && elapsed >= swapAt)
                {
                    m_swapped[i] = true;
                    DoSwap(body);
                    m_solid = false;                // after a swap the ghost is the slow fade again
                }
            }
        }

        /// where the ghost stands right now: the mirror, but holding still for a
        /// beat after a swap so who he is is never a guess. real time, so a pause
        /// does not move it.
        Vector2 DoublePoint(KitBody body)
        {
            // While the hold runs, the ghost stays where the boss stood instead of tracking the
            // mirror. UnpausedTime keeps a pause from eating the hold.
            if (m_boss.UnpausedTime < m_doubleHoldUntil) return m_doubleHoldAt;
            return MirrorPoint(m_boss.RoomLocal(body.transform.position));
        }

        void DoSwap(KitBody body)
        {
            Vector2 vaelFrom = m_boss.RoomLocal(body.transform.position);
            Vector2 ghostFrom = DoublePoint(body);

            // where HE lands: step from the ghost's point towards the cast centre and
            // take the first point that is inside the circle, clear and on the floor.
            Vector2 cast = m_boss.CastCentre;
            Vector2 dir = cast - ghostFrom;
            float span = dir.magnitude;
            Vector2? appear = null;
            // This makes nine tries at 0, 1, …, 8 units along the way to the centre. Min(s, span)
            // stops at the centre, so once s passes span every later try tests the same point.
            for (float s = 0f; s <= 8.01f; s += 1f)
            {
                // If the ghost sits on the centre, the direction is undefined and every try uses
                // ghostFrom itself.
                Vector2 ghost = span > 0.001f ? ghostFrom + dir / span * Mathf.Min(s, span) : ghostFrom;
                if (Geo.ToCircle(ghost, cast).magnitude >= 0.95f) continue;
                if (!Blink.Clear(m_boss, ghost)) continue;
                // and he has to be standing on real floor
                if (!Blink.OnFloor(m_boss, ghost, 6f)) continue;
                appear = ghost;
                break;
            }
            if (!appear.HasValue)
            {
                // no legal landing this time: the wizard keeps his place and only the
                // ghost reappears, so the warning that was just shown was not a lie
                KitFx.SpawnOwned(Templates.SwapFx, (Vector2)m_boss.World(ghostFrom), 0f, body.gameObject, true);
                VaelCues.Play(VaelCues.SwapBurst, body.transform);
                KitSelfTest.Note("swap skipped (landing blocked)");
                return;
            }

            // move first. a blocked move must not fire the swap sound, or the player
            // is warned of a reappearance that never happened.
            if (!Blink.Teleport(m_boss, appear.Value)) return;

            KitFx.SpawnOwned(Templates.SwapFx, (Vector2)m_boss.World(vaelFrom), 0f, body.gameObject, true);
            VaelCues.Play(VaelCues.Swap, body.transform);
            VaelCues.Play(VaelCues.SwapBurst, body.transform);

            // the ghost is not moved here: it holds where he stood and blinks in
            // there, drawn in Draw.
            m_doubleHoldUntil = m_boss.UnpausedTime + DoubleBlinkClip.length;
            m_doubleHoldAt = vaelFrom;
            m_doubleAnim.Play(DoubleBlinkClip);
            Swaps++;
            KitSelfTest.Note("swap");
        }

        // the dotted line from one point to another. it is destroyed after a time
        // that grows with its length.
        void DottedLine(Vector2 fromLocal, Vector2 toLocal)
        {
            if (Templates.DottedLine == null) return;
            try
            {
                Vector2 d = toLocal - fromLocal;
                float len = d.magnitude;
                // Lines shorter than 4 units are not drawn.
                if (len < 4f) return;
                float ang = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
                var go = KitFx.SpawnFx(Templates.DottedLine, (Vector2)m_boss.World(fromLocal), ang);
                var fx = go != null ? go.GetComponent<Effect>() : null;
                // The lifetime grows with the length. A line 120 units long lasts 0.1s, and very
                // short ones last at least 0.005s.
                if (fx != null) Util.Set(fx, "m_destroyAfterTime", Mathf.Max(0.005f, len / 1200f));
            }
            catch (Exception e) { Kit.Log.WarnOnce("vael dotted line", e); }
        }

        // ---------------------------------------------------------------- draw

        public void Draw()
        {
            if (m_double == null) return;
            KitBody body = m_boss.LifeBody;
            // The ghost shows only during a channel with a live body.
            if (!m_doubleOn || body == null || !m_boss.InChannel)
            {
                if (m_double.enabled) m_double.enabled = false;
                return;
            }
            // re-kick the animator whenever it has nothing playing, so the ghost
            // never stays frozen after a one-shot.
            if (m_doubleAnim != null && !m_doubleAnim.IsPlaying(""))
                m_doubleAnim.Play(DoubleChannelClip);
            Vector2 local = DoublePoint(body);
            Vector3 to = m_boss.World(local);
            Transform t = m_double.transform;
            // The position is rounded to whole units.
            t.position = new Vector3(Mathf.Round(to.x), Mathf.Round(to.y), t.position.z);
            // The ghost faces the same way as the boss. A zero x scale counts as facing positive.
            float dir = Mathf.Sign(body.transform.localScale.x == 0 ? 1f : body.transform.localScale.x);
            t.localScale = new Vector3(dir, 1f, 1f);
            // ghost: solid when about to swap, otherwise it flickers off every sixth frame
            bool opaque = m_solid || Time.frameCount % 6 != 0;
            if (m_double.enabled != opaque) m_double.enabled = opaque;
        }
    }
}
