/*
 * A possessable prop becomes a walking mimic. Setup attaches a damage filter, a velocity clamp and
 * the fodder reference to the body, and the inhabit callbacks switch the worn flag and the
 * animation loops. Tick is called from outside with the current time and a pool to ignore. It
 * clears the eject lock once it has expired, measures speed from the change in position, and runs
 * a timer that starts a gulp after the mimic sits still on a live mound. A hero hit passing
 * through Filter ejects the wearer and locks the prop for Tuning.MimicLock, and Tick does nothing
 * once Freeze has run.
 */
using System;
using BossKit;
using UnityEngine;

namespace DragonBoss
{
    // One hollow mimic: a fodder prop that a ghost can wear and walk around.
    // Worn mimics gulp live pools they sit on; a hero hit ejects the ghost.
    internal sealed class IgnisMimic : MonoBehaviour
    {
        internal HitFilter FilterFn { get; private set; }

        internal PropFodder Fodder => m_fodder;

        public KitBody Body;
        public IgnisHoard Hoard;
        public string Name;

        PropFodder m_fodder;
        /// <summary>
        /// m_locked is set by Eject and cleared by Tick when its now argument reaches m_lockUntil;
        /// while it is set, Worn reads false even if the fodder is still inhabited.
        /// </summary>
        bool m_worn, m_locked, m_gulping, m_frozen;
        IgnisMound m_sitPool;
        /// <summary>
        /// m_sitSince is when the mimic first sat still on m_sitPool; m_gulpEnd is when the running
        /// gulp completes.
        /// </summary>
        float m_sitSince, m_gulpEnd;
        float m_lockUntil = -1f;
        Vector2 m_lastPos;

        public bool Alive => Body != null && Body.Alive;
        public bool IsCover => Alive;
        public bool Inhabited => m_fodder != null && m_fodder.GetInhabited();
        public bool Worn => m_worn && !m_locked && m_fodder != null
                            && m_fodder.GetInhabited();
        public bool Gulping => m_gulping;
        public IgnisMound GulpPool => m_gulping ? m_sitPool : null;

        // The mimic's mound-class footprint around its body.
        public Rect CoverBoxLocal
        {
            get
            {
                Vector2 c = Hoard.Local(transform.position);
                // Uses the same MoundArtLift offset as FootprintInside and Tick's foot point, so
                // the cover box, the clamp and pool detection all agree on where the footprint is.
                return IgnisHoard.MoundBox(new Vector2(c.x, c.y + Layout.MoundArtLift));
            }
        }

        public void Setup(KitBody body, IgnisHoard hoard, string name)
        {
            Body = body; Hoard = hoard; Name = name;
            m_fodder = GetComponent<PropFodder>();
            m_lastPos = hoard.Local(transform.position);
            // The delegate is kept in FilterFn so the exact instance registered on the health can
            // be read back by other code.
            FilterFn = Filter;
            KitHealth.SetFilter(body.Health, FilterFn);
            body.RefuseStatuses = true;
            // Clamp returns null when the current velocity needs no change, and a replacement
            // vector otherwise.
            body.VelocityOverride = Clamp;
            if (m_fodder != null) KitStations.MarkHumanOnly(m_fodder);
        }

        void OnInhabitAI(PlayerData data)
        {
            try
            {
                m_worn = true;
                SetLoop("IgnisMimicWorn", "IgnisMimicShuffle");
                if (Body != null) Body.PlayStatus(Templates.Env["IgnisMimicAwake"]);
                IgnisNotes.Note(Name + " worn by " + (data != null && data.IsBot
                    ? "a bot (refused path)" : "a human ghost"));
            }
            catch (Exception e) { Plugin.Ctx.Log.WarnOnce("mimic inhabit", e); }
        }

        void OnUninhabitAI()
        {
            try
            {
                m_worn = false;
                CancelGulp();
                if (!m_locked) SetLoop("IgnisMimicIdle", "IgnisMimicIdle");
                if (Body != null && Body.Brain != null) Body.Brain.Stop();
            }
            catch (Exception e) { Plugin.Ctx.Log.WarnOnce("mimic uninhabit", e); }
        }

        // Swaps the idle/run loop clips and restarts the current one if the
        // player is idling or running.
        void SetLoop(string idle, string run)
        {
            if (Body == null || Body.Player == null) return;
            ClipLibrary lib = Templates.Env;
            Util.Set(Body.Player, "m_animationIdle", lib[idle]);
            Util.Set(Body.Player, "m_animationRun", lib[run]);
            Player.ePlayerState st = Body.Player.GetState();
            if (st == Player.ePlayerState.Idle && Body.Anim != null)
                Body.Anim.Play(lib[idle]);
            else if (st == Player.ePlayerState.Running && Body.Anim != null)
                Body.Anim.Play(lib[run]);
        }

        HitVerdict Filter(Health health, DamageInfo info, bool hitFriendly)
        {
            try
            {
                // The filter never blocks damage: it always returns Allow, even when an exception
                // is logged, and its only effect is ejecting the wearer.
                if (KitHealth.IsHeroHit(info) && Worn) Eject();
            }
            catch (Exception e) { Plugin.Ctx.Log.WarnOnce("mimic filter", e); }
            return HitVerdict.Allow;
        }

        // A hero hit the shambler: punch the ghost out, then 6 dazed seconds.
        void Eject()
        {
            CancelGulp();
            m_locked = true;
            m_lockUntil = Hoard.Now + Tuning.MimicLock;
            if (m_fodder != null) m_fodder.DisableAction();
            // Worn drops at once, so further hero hits during the lock do not eject again or
            // restart the lock.
            m_worn = false;
            SetLoop("IgnisMimicDazed", "IgnisMimicDazed");
            if (Body != null)
                Body.Stun(Tuning.MimicLock, Templates.Env["IgnisMimicDazed"]);
            IgnisCues.Play("IgnisMimicEject", transform);
            IgnisNotes.Note(Name + " ejected by a hero hit");
        }

        void CancelGulp()
        {
            // Ending the action and re-enabling the "IgnisGulp" input only happens if a gulp
            // actually started; the sit pool is cleared either way, so the sit timer restarts.
            if (m_gulping && Body != null)
            {
                Body.EndAction();
                if (Body.Movement != null) Body.Movement.InputOn("IgnisGulp");
            }
            m_gulping = false; m_sitPool = null;
        }

        // Keeps the mound-size footprint inside the walkable area: the full
        // velocity if it stays inside, else only its horizontal or vertical part.
        Vector3? Clamp()
        {
            if (Body == null || Body.Body == null) return null;
            Vector3 v = Body.Body.velocity;
            // A speed under 0.1 (squared under 0.01) is left alone.
            if (v.sqrMagnitude < 0.01f) return null;

            Vector2 pos = Hoard.Local(transform.position);
            float dt = Time.fixedDeltaTime;
            // Predicts one fixed step ahead. With v=(3,2,0), if the full step leaves the area but
            // (3,0,0) stays inside, the horizontal part is returned; if neither axis alone fits,
            // planar motion stops. Each fallback keeps z.
            if (FootprintInside(pos + (Vector2)v * dt)) return null;
            Vector3 h = new Vector3(v.x, 0f, v.z);
            if (FootprintInside(pos + (Vector2)h * dt)) return h;
            Vector3 vert = new Vector3(0f, v.y, v.z);
            if (FootprintInside(pos + (Vector2)vert * dt)) return vert;
            return new Vector3(0f, 0f, v.z);
        }

        internal static bool FootprintInside(Vector2 pivot)
        {
            Rect mb = IgnisHoard.MoundBox(new Vector2(pivot.x, pivot.y + Layout.MoundArtLift));
            float InsetPx = Layout.MimicClampInset;
            // All four corners of the mound box must pass the inset test, so the whole footprint
            // stays inside, not just its pivot.
            return Geo.InsideInset(new Vector2(mb.xMin, mb.yMin), InsetPx)
                && Geo.InsideInset(new Vector2(mb.xMax, mb.yMin), InsetPx)
                && Geo.InsideInset(new Vector2(mb.xMin, mb.yMax), InsetPx)
                && Geo.InsideInset(new Vector2(mb.xMax, mb.yMax), InsetPx);
        }

        public void Tick(float dt, float now, IgnisMound ignisPool)
        {
            if (!Alive || m_frozen) return;
            if (m_locked && now >= m_lockUntil)
            {
                m_locked = false;
                if (m_fodder != null) m_fodder.EnableAction();
                SetLoop("IgnisMimicIdle", "IgnisMimicIdle");
                if (Body != null) Body.EndAction();
            }
            Vector2 pos = Hoard.Local(transform.position);
            // Speed is derived from the change in position rather than from the body's velocity.
            // Moving 0.5 in dt=0.1 gives 5; a dt of zero gives 0.
            float speed = dt > 0f ? (pos - m_lastPos).magnitude / dt : 0f;
            m_lastPos = pos;

            // Mid-gulp: absorb only the pool we started on.
            if (m_gulping)
            {
                // A gulp is dropped if its pool is gone, is no longer live, or has become the pool
                // this tick ignores.
                if (m_sitPool == null || !m_sitPool.IsLivePool
                    || m_sitPool == ignisPool)
                { CancelGulp(); return; }
                if (now >= m_gulpEnd)
                {
                    IgnisMound pool = m_sitPool;
                    // The gulp state is cleared before Take, so a new gulp needs a fresh sit.
                    m_gulping = false; m_sitPool = null;
                    pool.Take();
                    IgnisNotes.Note(Name + " gulped " + pool.Name);
                }
                return;
            }
            if (!Worn)
            { m_sitPool = null; return; }

            Vector2 foot = new Vector2(pos.x, pos.y + Layout.MoundArtLift);
            IgnisMound sitHit = null;
            foreach (IgnisMound m in Hoard.Mounds)
            {
                if (!m.IsLivePool || m == ignisPool) continue;
                Rect pb = m.PoolBox;
                const float slop = Tuning.GulpPoolMargin;
                // The foot point must fall in the pool box grown by GulpPoolMargin on every side;
                // the first match in Hoard.Mounds order wins.
                if (foot.x >= pb.xMin - slop && foot.x <= pb.xMax + slop
                    && foot.y >= pb.yMin - slop && foot.y <= pb.yMax + slop)
                { sitHit = m; break; }
            }
            // Moving faster than GulpStill or leaving every pool resets the sit.
            if (sitHit == null || speed > Tuning.GulpStill)
            { m_sitPool = null; return; }
            // The first tick on a new pool only records it and the start time, so reaching a
            // different pool restarts the count.
            if (m_sitPool != sitHit) { m_sitPool = sitHit; m_sitSince = now; return; }

            // If GulpSit were 1 and the sit began at now=10, the gulp would start on the first
            // tick with now at least 11 and would complete at that now plus GulpTime.
            if (now - m_sitSince >= Tuning.GulpSit)
            {
                m_gulping = true; m_gulpEnd = now + Tuning.GulpTime;
                if (Body != null)
                {
                    Body.PlayStatus(Templates.Env["IgnisMimicGulp"]);
                    // Movement input is blocked for GulpTime; CancelGulp turns it back on early if
                    // the gulp is interrupted.
                    if (Body.Movement != null) Body.Movement.InputOff("IgnisGulp", Tuning.GulpTime);
                }
            }
        }

        public void Freeze()
        {
            m_frozen = true;
            CancelGulp();
            // Nothing shown re-enables the action after Freeze, because Tick returns before its
            // lock-expiry step while frozen.
            if (m_fodder != null) m_fodder.DisableAction();
            if (Body != null && Body.Brain != null) Body.Brain.Stop();
        }

        internal void ClearFilter()
        {
            if (Body != null && Body.Health != null) KitHealth.ClearFilter(Body.Health);
        }

        void OnDestroy()
        {
            // Reverses the MarkHumanOnly and SetFilter calls made in Setup.
            if (m_fodder != null) KitStations.Unmark(m_fodder);
            ClearFilter();
        }
    }
}
