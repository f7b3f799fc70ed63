#nullable disable
using System;
using UnityEngine;
using BossKit;

namespace CthulhuBoss
{
    /// The lie: a fake strike planted by the seat at its reticle.
    internal sealed class Lies
    {
        /// <summary>
        /// Cooldown between lies, in seconds. Phase 3 and up use the shorter gap.
        /// </summary>
        const float WindowLong  = 3.0f;
        const float WindowShort = 2.5f;

        readonly DrownedGod m_god;

        BossKit.KitStation m_seat;
        exSprite m_reticle;
        Vector2 m_vel;
        Vector2 m_pos = new Vector2(0f, -10f);
        bool m_firstDone;
        bool m_live;
        float m_nextLie;

        public void CreateReticle()
        {
            if (m_reticle != null) return;
            m_reticle = Decals.Make(m_god, Env, "DrownedReticle", m_pos, exPlane.Anchor.MidCenter, -9);
            Decals.Play(m_reticle, Env["DrownedReticle"]);
            m_reticle.gameObject.SetActive(false);
        }

        public Lies(DrownedGod god) { m_god = god; }

        ClipLibrary Env { get { return DrownedTemplates.Env; } }

        public void Attach(BossKit.KitStation seat)
        {
            m_seat = seat;
            seat.Fired += OnFired;
        }

        /// One lie alive at a time.
        enum LieKind { Arc, Ripple }
        LieKind m_kind;
        Vector2 m_at;
        exSprite m_tel, m_eye;
        float m_end;
        int m_stage;
        float m_stageEnd;

        /// A fire that may not plant a lie gets its cooldown refunded.
        void OnFired(BossKit.KitStation st)
        {
            if (!m_god.Fighting || m_god.Current == DrownedGod.Mode.Rearing
                || m_god.Current == DrownedGod.Mode.Over || m_live
                || m_god.Now < m_nextLie || !st.HumanOccupied)
            { st.RefundCooldown(); return; }
            Plant(m_god.Now);
        }

        /// The placement rule: ABOVE y -12 he rakes the column under the reticle;
        /// otherwise the ripple sits at the reticle.
        void Plant(float now)
        {
            m_live = true;
            m_stage = 0;
            // The next window starts at planting, not at the end of the burst, so the cooldown
            // partly overlaps the lie's own 1.2 to 1.4+ seconds of life.
            m_nextLie = now + (m_god.Phase >= 3 ? WindowShort : WindowLong);

            Vector2 pt;
            if (m_pos.y > -12f)
            {
                m_kind = LieKind.Arc;
                // The rake column is clamped to ±48, the same range his drift uses. The telegraph
                // hangs from y 26, and the eye sits at y 1 in that column.
                float col = Mathf.Clamp(m_pos.x, -48f, 48f);
                m_at = new Vector2(col, 26f);
                m_tel = Decals.Make(m_god, Env, "DrownedRakeArc", m_at, exPlane.Anchor.TopCenter, 7);
                Decals.Play(m_tel, Env["DrownedRakeArc"]);
                m_end = now + 0.7f;
                pt = new Vector2(col, 1f);
                m_god.Strikes.SpawnRakeAvoid(col, true);
            }
            else
            {
                m_kind = LieKind.Ripple;
                m_at = m_pos;
                m_tel = Decals.Make(m_god, Env, "DrownedRipple", m_at, exPlane.Anchor.MidCenter, 7);
                Decals.Play(m_tel, Env["DrownedRipple"]);
                m_end = now + 0.9f;
                pt = m_at;
                m_god.Strikes.SpawnRippleAvoid(m_at, true);
            }
            if (m_god.Faces.Active) Decals.SortAboveFaces(m_god, m_tel);
            m_eye = Decals.Make(m_god, Env, "DrownedLieEye", pt, exPlane.Anchor.MidCenter, -9);
            Decals.Play(m_eye, Env["DrownedLieEye"]);
            DrownedCues.Play(DrownedCues.Lie, m_tel.transform);
            KitSelfTest.Note($"lie planted ({m_kind})");
        }

        public bool LieLive { get { return m_live; } }

        public void Tick(float now, float dt)
        {
            TickReticle(dt);
            if (!m_live) return;
            switch (m_stage)
            {
                case 0:
                    if (now >= m_end)
                    {
                        string burstClip = m_kind == LieKind.Arc ? Names.LieBurstArc : Names.LieBurstRipple;
                        // Only the first lie of this object's life gets the frozen frame and the
                        // special cue. Stage 1 waits 0.5 s, then bursts as usual.
                        if (!m_firstDone)
                        {
                            /// The first lie holds on the burst's first frame for half a second.
                            m_firstDone = true;
                            Decals.Frame(m_tel, Env.Sheet, burstClip, 0);
                            Decals.Frame(m_eye, Env.Sheet, Names.LieEye, 0);
                            DrownedCues.Play(DrownedCues.LieBurstFirst, m_tel.transform);
                            m_stage = 1;
                            m_stageEnd = now + 0.5f;
                            break;
                        }
                        BeginBurst(now, burstClip);
                        DrownedCues.Play(DrownedCues.LieBurst, m_tel.transform);
                    }
                    break;
                case 1:
                    if (now >= m_stageEnd) BeginBurst(now, m_kind == LieKind.Arc ? Names.LieBurstArc : Names.LieBurstRipple);
                    break;
                case 2:
                    if (now >= m_stageEnd) ClearLie();
                    break;
            }
        }

        void BeginBurst(float now, string burst)
        {
            /// Its own burst hides the mark.
            Decals.Kill(ref m_eye);
            Decals.Play(m_tel, Env[burst]);
            m_stage = 2;
            // The lie clears once the burst clip's length has elapsed, not on an animation-end
            // event.
            m_stageEnd = now + Env[burst].length;
        }

        /// The reticle rides the seat's stick while a human holds the seat and the fight is live.
        void TickReticle(float dt)
        {
            if (m_reticle == null) return;
            bool drive = m_seat != null && m_god.Fighting
                && m_god.Current != DrownedGod.Mode.Over && m_seat.HumanOccupied;
            if (m_reticle.gameObject.activeSelf != drive)
            {
                m_reticle.gameObject.SetActive(drive);
                if (drive) Decals.Play(m_reticle, Env[Names.Reticle]);
            }
            if (!drive)
            {
                m_vel = Vector2.zero;
                return;
            }
            Vector2 stick = m_seat.Stick;
            // Only overlong sticks are normalised, so gentle tilts still give slow movement. The
            // speed is at most 145 per second, and the acceleration is 4000 per second squared,
            // about 0.036 s to full speed.
            if (stick.sqrMagnitude > 1f) stick.Normalize();
            m_vel = Vector2.MoveTowards(m_vel, stick * 145f, 4000f * dt);

            /// The reticle goes where Temple says there is ground, axis by axis, and a push
            /// along the wall slides along it instead of freezing.
            Vector2 p = m_pos + m_vel * dt;
            // X is tried before y, each against the position already accepted. A blocked axis
            // loses its velocity while the other keeps moving, so a diagonal push into a wall
            // slides along it.
            Vector2 qx = new Vector2(p.x, m_pos.y);
            if (Valid(qx)) m_pos = qx; else m_vel.x = 0f;
            Vector2 qy = new Vector2(m_pos.x, p.y);
            if (Valid(qy)) m_pos = qy; else m_vel.y = 0f;
            Decals.SetLocal(m_god, m_reticle, m_pos);
        }

        bool Valid(Vector2 p)
        {
            return !Temple.Walled(p) && KitRoom.Inside(m_god.Arena, m_god.World(p));
        }

        void ClearLie()
        {
            Decals.Kill(ref m_tel);
            Decals.Kill(ref m_eye);
            m_live = false;
            m_stage = 0;
        }

        /// Raise the lie's telegraph above the faces.
        public void RaiseTelegraphs()
        {
            Decals.SortAboveFaces(m_god, m_tel);
        }

        /// <summary>
        /// This ends only the lie. The reticle and the cooldown are left as they are.
        /// </summary>
        public void ClearAll() { ClearLie(); }

        public void HideReticle()
        {
            if (m_reticle != null) m_reticle.gameObject.SetActive(false);
        }
    }

}
