/*
 * Runs a dragon boss as a state machine that Step advances once per tick. Each tick it reads the
 * hero's position in hoard-local coordinates and hands control to the current St value: hunting, a
 * pending attack, a multi-wave breath, walking to a pool and lying in it, or a phase roar. Every
 * decision reaches the body through its Brain (SetMove, Face, RequestAttack, Stop) or through
 * status, stun and cutscene clips, and most decisions wait until the body is Free. Room events
 * come in through OnPoolFormed, OnWashEvent and QueueBeat. Start must run before Step acts, Die
 * and Gloat stop all choosing, and the Bot methods derive standing points from the same state.
 */
using System;
using System.Collections.Generic;
using BossKit;
using UnityEngine;

namespace DragonBoss
{
    /// <summary>
    /// Ignis's brain. Every movement and attack decision goes through
    /// Brain.SetMove/Face/RequestAttack of the BossKit body.
    /// </summary>
    internal sealed class IgnisMind
    {
        private readonly IgnisBoss m_boss;
        private readonly KitBody m_body;
        private readonly IgnisHoard m_hoard;
        private readonly IgnisFirewash m_wash;
        /// <summary>
        /// Corridor steerer. Step re-syncs it to the hoard each tick before any state calls Steer
        /// or reads Boxes.
        /// </summary>
        private readonly IgnisPath m_path = new IgnisPath();

        /// <summary>
        /// Step ignores this initial Hunt value until Start sets m_started and re-enters Hunt.
        /// </summary>
        private St m_st = St.Hunt;
        /// <summary>
        /// Time the current state was entered, stamped by Enter. Every state timeout is measured as
        /// now minus this.
        /// </summary>
        private float m_t0;
        private bool m_started;
        private bool m_frozen;

        /// <summary>
        /// Absolute times on the Now clock at which the breath, the bite and the tail attack are
        /// next allowed.
        /// </summary>
        private float m_nextWash;
        private float m_nextBite;
        private float m_nextTail;
        /// <summary>
        /// A value of -1 means not sated. Sated tests for a value above zero, so an expiry time
        /// must be stored as a positive time.
        /// </summary>
        private float m_satedUntil = -1f;
        /// <summary>
        /// Time the hero first stood continuously in the tail box, or behind the dragon. Each
        /// resets to -1 as soon as that condition lapses.
        /// </summary>
        private float m_tailSince = -1f;
        private float m_behindSince = -1f;
        private float m_readySoundAt;
        /// <summary>
        /// Records which idle and walk clip set is installed, so UpdateSmoke swaps animations only
        /// when the wanted set changes.
        /// </summary>
        private bool m_smoke;
        /// <summary>
        /// Set when a bite interrupts a greed walk, so the Attack state returns to GreedWalk
        /// instead of Hunt.
        /// </summary>
        private bool m_resumeGreed;

        /// <summary>
        /// m_target is the pool being walked to. m_lying is the pool the dragon is lying in, and it
        /// is kept only through Wallow and Regild.
        /// </summary>
        private IgnisMound m_target;
        private IgnisMound m_lying;
        /// <summary>
        /// Cached wallow spot, and the target it was computed for. m_spotOk is false when no clear
        /// spot was found.
        /// </summary>
        private Vector2 m_spot;
        private IgnisMound m_spotFor;
        private bool m_spotOk;

        /// <summary>
        /// Breath bookkeeping. m_wave indexes the current wave out of m_waves, and m_statusPlayed
        /// and m_released track that wave's firewash clip and its fire release.
        /// </summary>
        private int m_waves;
        private int m_wave;
        private bool m_statusPlayed;
        private bool m_released;
        private bool m_holdDone;
        /// <summary>
        /// m_statusAt is when the firewash clip started. m_deadline is the time to release anyway
        /// if no animation event arrives first.
        /// </summary>
        private float m_statusAt;
        private float m_deadline;
        /// <summary>
        /// Aims are in degrees. m_releasedAim is the aim of the last release and is the base for
        /// the limit on turning between waves.
        /// </summary>
        private float m_aim;
        private float m_releasedAim;
        private int m_tongues;
        /// <summary>
        /// Scheduled release time of each wave, with room for three waves.
        /// </summary>
        private float[] m_releaseAt = new float[3];

        /// <summary>
        /// Only RunBeat changes this, through Max, so the phase never goes down.
        /// </summary>
        public int BeatPhase { get; private set; } = 1;

        /// <summary>
        /// Phase numbers queued by QueueBeat. RunBeat takes one per call.
        /// </summary>
        private readonly Queue<int> m_beats = new Queue<int>();

        private static readonly Color SatedTint = new Color(1f, 0.85f, 0.35f, 0.45f);
        private static readonly Color SeamsTint = new Color(1f, 0.3f, 0.1f, 0.35f);

        private enum St
        {
            Asleep,
            Hunt,
            Attack,
            Inhale,
            Greed,
            GreedWalk,
            Robbed,
            Wallow,
            Regild,
            Beat,
            Dead,
            Gloat
        }

        public IgnisMind(IgnisBoss boss, KitBody body, IgnisHoard hoard, IgnisFirewash wash)
        {
            m_boss = boss; m_body = body; m_hoard = hoard; m_wash = wash;
        }

        private float Now { get { return m_boss.UnpausedTime; } }
        /// <summary>
        /// Turns BeatPhase into a 0 to 2 index into the per-phase Tuning arrays. For example, phase
        /// 1 gives 0 and phase 5 gives 2.
        /// </summary>
        private int P { get { return Mathf.Clamp(BeatPhase, 1, 3) - 1; } }

        /// <summary>
        /// Wallowing covers both lying down and regilding, while Soft is true only while lying
        /// down. LyingPool is null outside these two states.
        /// </summary>
        public bool Wallowing { get { return m_st == St.Wallow || m_st == St.Regild; } }
        public bool Soft { get { return m_st == St.Wallow; } }
        public IgnisMound LyingPool { get { return Wallowing ? m_lying : null; } }
        public bool Sated { get { return m_satedUntil > 0f; } }
        public bool Dead { get { return m_st == St.Dead; } }

        /// <summary>
        /// Body position in hoard-local space. All geometry in this class works in that space.
        /// </summary>
        private Vector2 Pivot { get { return m_hoard.Local(m_body.transform.position); } }
        /// <summary>
        /// Reads facing from the sign of the x scale. A scale of exactly zero counts as facing
        /// right.
        /// </summary>
        private int Facing { get { return m_body.transform.localScale.x >= 0f ? 1 : -1; } }

        private static Vector2 FloorMouth(Vector2 pivot, int f)
        {
            // The x offset is mirrored by facing and the y offset is not. For f = -1 the mouth
            // sits FloorMouth.x to the left of the pivot.
            return new Vector2(pivot.x + Layout.FloorMouth.x * f, pivot.y + Layout.FloorMouth.y);
        }

        // Free = Idle or Running, the only states where SetMove/RequestAttack are authority.
        private bool Free
        {
            get
            {
                Player.ePlayerState s = m_body.Player.GetState();
                return s == Player.ePlayerState.Idle || s == Player.ePlayerState.Running;
            }
        }

        // Overlap of the hero's box (8 wide, 18 tall above the feet) against a body box
        // shrunk by 2 on each side.
        private static bool HeroOverlaps(Vector2 heroFeet, Vector2 centre, Vector2 size)
        {
            // Example: feet at (100,50) give x 96 to 104 and y 50 to 68. A body box of size
            // (20,10) centred at the origin shrinks to x -8 to 8 and y -3 to 3. The tests are
            // strict, so boxes that only touch do not overlap.
            float a0 = heroFeet.x - 4f, a1 = heroFeet.x + 4f, a2 = heroFeet.y, a3 = heroFeet.y + 18f;
            float b0 = centre.x - size.x * 0.5f + 2f, b1 = centre.x + size.x * 0.5f - 2f;
            float b2 = centre.y - size.y * 0.5f + 2f, b3 = centre.y + size.y * 0.5f - 2f;
            return a0 < b1 && b0 < a1 && a2 < b3 && b2 < a3;
        }

        private bool BiteCovers(Vector2 pivot, Vector2 hero, int f, out float tilt)
        {
            tilt = 0f;
            // dx is the hero's distance ahead along the facing direction. dy runs from the hero's
            // mid-height (feet plus 9) to the bite effect's height.
            float dx = (hero.x - pivot.x) * f;
            float dy = hero.y + 9f - (pivot.y + Layout.BiteFx.y);
            // A hero 4 or fewer units ahead, or anywhere behind, is never covered, and tilt stays
            // 0.
            if (dx <= 4f) return false;
            const float maxTilt = Tuning.BiteAimMax * Mathf.Deg2Rad;
            // The tilt is clamped, then the effect point is rotated about the pivot at radius
            // BiteFx.x. A tilt of 0 puts it at pivot plus (f times BiteFx.x, BiteFx.y).
            tilt = Mathf.Clamp(Mathf.Atan2(dy, dx), -maxTilt, maxTilt);
            Vector2 fx = new Vector2(
                pivot.x + f * Layout.BiteFx.x * Mathf.Cos(tilt),
                pivot.y + Layout.BiteFx.y + Layout.BiteFx.x * Mathf.Sin(tilt));
            return HeroOverlaps(hero, fx, Layout.BiteBox);
        }

        private bool TailCovers(Vector2 pivot, Vector2 hero, int f)
        {
            Vector2 fx = new Vector2(pivot.x + f * Layout.TailFx.x, pivot.y + Layout.TailFx.y);
            return HeroOverlaps(hero, fx, Layout.TailBox);
        }

        // The first spot at or behind the floor mouth that is outside any cover,
        // walked back in 0.5 steps up to 14 short of the pivot.
        private Vector2 BreathOrigin(Vector2 pivot, int f)
        {
            // Samples step back from the mouth toward the pivot. For example, if FloorMouth.x were
            // 30, the limit is 16, so it samples back by 0, 0.5 and so on up to 15.5.
            Vector2 mouth = FloorMouth(pivot, f);
            float limit = Layout.FloorMouth.x - 14f;
            for (float back = 0f; back < limit; back += 0.5f)
            {
                Vector2 p = new Vector2(mouth.x - f * back, mouth.y);
                if (!m_hoard.InsideCover(p)) return p;
            }
            // If every sample lies inside cover, it returns the point at the limit even though
            // that point is covered.
            return new Vector2(mouth.x - f * limit, mouth.y);
        }

        // True iff the hero lies inside the breath cone: within 160 and 60 degrees of facing.
        private bool InWashCone(Vector2 pivot, Vector2 hero, int f)
        {
            Vector2 origin = BreathOrigin(pivot, f);
            // Measured to the hero's mid-height, the same point the bite aims at.
            Vector2 d = (hero + new Vector2(0f, 9f)) - origin;
            if (d.magnitude > Tuning.WashRange) return false;
            float along = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
            // DeltaAngle wraps around. Facing left, with a nominal 180, a hero at -170 degrees is
            // only 10 degrees off.
            return Mathf.Abs(Mathf.DeltaAngle(f > 0 ? 0f : 180f, along)) <= Tuning.WashCone;
        }

        // Clamps an angle to within 60 degrees of the facing direction.
        private static float ClampCone(float deg, int f)
        {
            // Example with a cone of 60: f = -1 and deg = 100 give DeltaAngle(180,100) = -80. That
            // clamps to -60, so the result is 120.
            float nominal = f > 0 ? 0f : 180f;
            float d = Mathf.Clamp(Mathf.DeltaAngle(nominal, deg), -Tuning.WashCone, Tuning.WashCone);
            return nominal + d;
        }

        public void Start()
        {
            m_started = true;
            // All three cooldowns start from the moment Start is called. The first wash waits
            // longer, while the bite and tail are ready after half a second.
            m_nextWash = Now + Tuning.FirstWashDelay;
            m_nextBite = Now + 0.5f;
            m_nextTail = Now + 0.5f;
            Enter(St.Hunt);
        }

        public void QueueBeat(int phase)
        {
            m_beats.Enqueue(phase);
        }

        public void SetFrozen(bool frozen)
        {
            // Freezing an inhale aborts it, so the wash cooldown restarts and the body action
            // ends. Any other state simply stops moving and carries on after unfreezing, because
            // Step returns early while frozen.
            m_frozen = frozen;
            if (frozen)
            {
                if (m_st == St.Inhale) AbortWash();
                if (m_body.Brain != null) m_body.Brain.Stop();
            }
        }

        public void Die()
        {
            // Sets the state directly rather than through Enter, so m_t0 and the speed multiplier
            // are left as they were. Step returns at once from then on.
            m_st = St.Dead;
            if (m_wash != null) m_wash.Hide();
            m_beats.Clear();
            m_target = null;
            m_lying = null;
        }

        /// After a kill: the brain stops choosing anything and the roar plays as a cutscene.
        public void Gloat()
        {
            // Has no effect after death. Otherwise it clears pending beats and hands the body over
            // to the roar cutscene.
            if (m_st == St.Dead) return;
            if (m_wash != null) m_wash.Hide();
            m_beats.Clear();
            ResetMove();                    // restores speed multiplier + Brain.Stop
            m_body.HoldVulnerable = false;
            m_st = St.Gloat;
            m_body.PlayCutscene(Templates.Body["IgnisRoar"], false);
        }

        private void Enter(St s)
        {
            // Leaving for Hunt drops any greed-walk speed boost. Every call restamps m_t0, so
            // re-entering a state restarts its timers.
            if (s == St.Hunt && m_body.Movement != null) m_body.Movement.ResetSpeedMultiplier();
            m_st = s;
            m_t0 = Now;
        }

        // A greed walk moves at 1.3x speed.
        private void EnterGreedWalk()
        {
            Enter(St.GreedWalk);
            if (m_body.Movement != null) m_body.Movement.SetSpeedMultiplier(Tuning.GreedSpeedMult);
        }

        private void ResumeGreed()
        {
            // A target that is no longer a live pool is dropped, and GreedWalk then retargets or
            // gives up. Re-entering GreedWalk also restarts its walk time limit.
            if (m_target != null && !m_target.IsLivePool) m_target = null;
            EnterGreedWalk();
        }

        private void ResetMove()
        {
            if (m_body.Brain != null) m_body.Brain.Stop();
            if (m_body.Movement != null) m_body.Movement.ResetSpeedMultiplier();
        }

        // ---- events from the room ------------------------------------------------------------

        public void OnPoolFormed(IgnisMound m)
        {
            // Ignored before Start and after death or gloating.
            if (m_st == St.Dead || m_st == St.Gloat || !m_started) return;
            // Pools that form while sated or wallowing are not taken. Step offers the newest live
            // pool again once sated ends.
            if (Sated || Wallowing) return;
            // A pool born at the same time as the current target or later replaces it, so an older
            // pool never steals the target.
            if (m_target == null || m.PoolBorn >= m_target.PoolBorn)
            {
                m_target = m;
                IgnisFx.OneShot(m_hoard.Room.transform, "IgnisCoinGlint",
                    m_body.transform.position + new Vector3(0f, 74f, 0f), -76f,
                    exPlane.Anchor.MidCenter, m_body.transform);
                IgnisNotes.Note("greed target " + m.Name);
            }
        }

        public void OnWashEvent()
        {
            // The animation event releases fire only after the firewash clip has started and
            // before this wave has released. Any other time it is ignored, and m_deadline covers a
            // missing event.
            if (m_st == St.Inhale && m_statusPlayed && !m_released)
                Release();
        }

        // ---- per-tick update -----------------------------------------------------------------

        public void Step(float dt)
        {
            // While frozen nothing runs, but the Now-based timers keep advancing.
            if (!m_started || m_frozen) return;
            if (m_st == St.Dead || m_st == St.Gloat) return;
            // Body death is noticed here and turned into Die.
            if (!m_body.Alive) { Die(); return; }
            Player hero = Util.Hero();
            if (hero == null) { m_body.Brain.Stop(); return; }

            float now = Now;
            Vector2 heroL = m_hoard.Local(hero.transform.position);
            Vector2 pivot = Pivot;
            int f = Facing;

            m_path.Sync(m_hoard);

            // A pool can vanish under us.
            if (m_target != null && !m_target.IsLivePool && m_st != St.GreedWalk) m_target = null;
            // When sated runs out, the tint is removed and the newest live pool is offered right
            // away through OnPoolFormed.
            if (Sated && now >= m_satedUntil)
            {
                m_satedUntil = -1f;
                KitArt.RemoveTint(m_body.gameObject, SatedTint);
                IgnisMound pool = m_hoard.NewestLivePool();
                if (pool != null) OnPoolFormed(pool);
            }

            UpdateSmoke(now);

            switch (m_st)
            {
                case St.Hunt: Hunt(now, pivot, heroL, f); break;
                case St.Attack:
                    // Done once the request was consumed and the body is free again;
                    // give up on a request that is never taken.
                    bool played = m_body.Brain.RequestedAttack < 0
                        && now - m_t0 > 0.1f && Free;
                    bool timeout = !played && (now - m_t0 > 2.5f
                        || (m_body.Brain.RequestedAttack >= 0 && now - m_t0 > 0.4f));
                    if (played || timeout)
                    {
                        if (timeout) m_body.Brain.RequestedAttack = -1;
                        // The resume flag is consumed here whichever way the attack ended.
                        bool resume = m_resumeGreed;
                        m_resumeGreed = false;
                        if (resume) ResumeGreed();
                        else Enter(St.Hunt);
                    }
                    break;
                case St.Inhale: Breath(now, pivot, heroL); break;
                case St.Greed:
                    // Greed is a standing pause while the greed status clip plays, before the walk
                    // begins.
                    if (now - m_t0 >= Tuning.GreedTime) EnterGreedWalk();
                    break;
                case St.GreedWalk: GreedWalk(now, pivot, heroL, f); break;
                case St.Robbed:
                    if (now - m_t0 >= Tuning.RobbedTime) Enter(St.Hunt);
                    break;
                case St.Wallow:
                    // HoldVulnerable is reasserted every tick of the wallow. Regild clears it.
                    m_body.HoldVulnerable = true;
                    // The wallow ends on the per-phase timer, which matches the stun length
                    // LieDown applied.
                    if (now - m_t0 >= Tuning.WallowTime[P]) Regild();
                    break;
                case St.Regild:
                    if (now - m_t0 >= Tuning.RegildTime)
                    {
                        // After regilding the dragon stays sated for a per-phase time. During that
                        // time new pools are ignored and the golden tint shows.
                        m_satedUntil = now + Tuning.SatedTime[P];
                        KitArt.AddTint(m_body.gameObject, SatedTint);
                        m_lying = null;
                        Enter(St.Hunt);
                    }
                    break;
                case St.Beat:
                    if (now - m_t0 >= Tuning.RoarTime) Enter(St.Hunt);
                    break;
            }
        }

        // ---- Hunt ----------------------------------------------------------------------------

        private void Hunt(float now, Vector2 pivot, Vector2 hero, int f)
        {
            // The tail and behind timers update before the Free check, so time spent busy still
            // counts toward TailHold and TurnAfterBehind.
            bool tail = TailCovers(pivot, hero, f);
            m_tailSince = tail ? (m_tailSince < 0f ? now : m_tailSince) : -1f;
            // Behind means the hero is more than 10 units on the back side of the pivot.
            bool behind = (hero.x - pivot.x) * f < -10f;
            m_behindSince = behind ? (m_behindSince < 0f ? now : m_behindSince) : -1f;

            if (!Free) return;

            // Priority order while Free: greed target, queued beat, breath, bite, tail, turn to
            // face, then approach. A live target therefore delays beats until the dragon is sated.
            if (!Sated)
            {
                if (m_target == null)
                {
                    IgnisMound pending = m_hoard.NewestLivePool();
                    if (pending != null) OnPoolFormed(pending);
                }
                if (m_target != null) { StartGreed(); return; }
            }
            if (m_beats.Count > 0) { RunBeat(); return; }

            float tilt;
            bool bite = BiteCovers(pivot, hero, f, out tilt);
            // The breath is chosen only when the bite would not reach the hero and the hero is
            // inside the cone.
            if (m_wash != null && now >= m_nextWash && !bite && InWashCone(pivot, hero, f))
            { StartInhale(pivot, hero); return; }
            if (bite && now >= m_nextBite) { StartBite(f, tilt, now); return; }
            // The tail needs the hero to have stood continuously in the tail box for TailHold,
            // with its cooldown over.
            if (tail && m_tailSince >= 0f && now - m_tailSince >= Tuning.TailHold && now >= m_nextTail)
            {
                m_body.Brain.Stop();
                m_body.Brain.Face(new Vector2(f, 0f));
                // Attack index 1 is the tail and 0 is the bite. If the request is refused, the
                // state stays Hunt and retries on a later tick.
                if (m_body.Brain.RequestAttack(1))
                { m_nextTail = now + Tuning.TailCooldown[P]; m_tailSince = -1f; Enter(St.Attack); }
                return;
            }
            // Behind: after 0.8s, face the adventurer once while the tail is cooling down.
            if (behind && m_behindSince >= 0f && now - m_behindSince >= Tuning.TurnAfterBehind && now < m_nextTail)
            {
                m_body.Brain.Face(new Vector2(-f, 0f));
                // Resetting the timer means another turn needs a fresh TailHold-length spell
                // behind, measured by TurnAfterBehind.
                m_behindSince = -1f;
                return;
            }
            // The hero is in bite reach but the bite is cooling down, so the dragon holds position
            // instead of walking into the hero.
            if (bite) { m_body.Brain.Stop(); return; }

            // Approach to bite reach on the side the dragon is on. Steered through the corridor.
            int back = pivot.x <= hero.x ? 1 : -1;
            Vector2 target = new Vector2(hero.x - back * Layout.BiteFx.x,
                                         hero.y + 9f - Layout.BiteFx.y);
            // Steers with an arrival radius of 3. A near-zero result means it has arrived or is
            // blocked, and the dragon just faces the hero.
            Vector2 v = m_path.Steer(pivot, target, now, 3f);
            if (v.sqrMagnitude > 0.01f) m_body.Brain.SetMove(v, 1f);
            else m_body.Brain.Face(new Vector2(back, 0f));
        }

        private void StartBite(int f, float tilt, float now)
        {
            // Faces along the tilted bite direction. The cooldown and the Attack state apply only
            // if the request is accepted.
            m_body.Brain.Face(new Vector2(f * Mathf.Cos(tilt), Mathf.Sin(tilt)));
            if (m_body.Brain.RequestAttack(0))
            { m_nextBite = now + Tuning.BiteCooldown; Enter(St.Attack); }
        }

        // ---- Smoke ---------------------------------------------------------------------------

        private void UpdateSmoke(float now)
        {
            // Smoke shows whenever the breath is off cooldown, except during the inhale itself.
            bool want = m_started && m_wash != null && now >= m_nextWash
                && m_st != St.Inhale;
            // The ready sound plays only in Hunt, at most once every ReadySoundGap.
            if (want && m_st == St.Hunt && now >= m_readySoundAt)
            { m_readySoundAt = now + Tuning.ReadySoundGap; IgnisCues.Play("IgnisReady", m_body.transform); }
            if (want == m_smoke) return;
            m_smoke = want;
            ClipLibrary cl = Templates.Body;
            exSpriteAnimClip idle = cl[want ? "IgnisIdleSmoke" : "IgnisIdle"];
            exSpriteAnimClip walk = cl[want ? "IgnisWalkSmoke" : "IgnisWalk"];
            // Replaces the player's idle and run animation fields by name, so later state changes
            // use the matching set. The clip also switches at once if the player is already idle
            // or running.
            Util.Set(m_body.Player, "m_animationIdle", idle);
            Util.Set(m_body.Player, "m_animationRun", walk);
            Player.ePlayerState ps = m_body.Player.GetState();
            if (ps == Player.ePlayerState.Idle) m_body.Anim.Play(idle);
            else if (ps == Player.ePlayerState.Running) m_body.Anim.Play(walk);
        }

        // ---- Inhale --------------------------------------------------------------------------

        private void StartInhale(Vector2 pivot, Vector2 hero)
        {
            // Enter comes first so m_t0 is the inhale start that the release schedule counts from.
            Enter(St.Inhale);
            m_body.Brain.Stop();
            // m_facing is fixed toward the hero for the whole breath and may differ from the
            // current Facing. BreathOrigin and BotCover read it.
            m_facing = hero.x >= pivot.x ? 1 : -1;
            m_body.Brain.Face(new Vector2(m_facing, 0f));
            Vector2 origin = BreathOrigin(pivot, m_facing);
            Vector2 d = (hero + new Vector2(0f, 9f)) - origin;
            m_aim = ClampCone(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, m_facing);
            m_waves = Tuning.Waves[P];
            m_wave = 0;
            // Release time of each wave, counted from the start of the inhale.
            for (int i = 0; i < m_waves; i++) m_releaseAt[i] = m_t0 + Tuning.InhaleTime[P] + i * Tuning.WaveGap[P];
            m_statusPlayed = false; m_released = false; m_holdDone = false;
            m_tongues = 0;
            m_body.PlayStatus(Templates.Body["IgnisRear"]);
            AudioCue inhale = IgnisCues.Inhale(BeatPhase);
            if (inhale != null) Util.PlaySound(inhale, m_body.transform);
            // Shows the aim preview before any release.
            if (m_wash != null) m_wash.Refresh(origin, m_aim);
        }

        private void Breath(float now, Vector2 pivot, Vector2 hero)
        {
            // A queued beat cancels the breath and runs at once.
            if (m_beats.Count > 0) { AbortWash(); RunBeat(); return; }
            if (m_wash == null) { AbortWash(); return; }

            // The origin is recomputed every tick from the current pivot and the fixed breath
            // facing.
            Vector2 origin = BreathOrigin(pivot, m_facing);
            float washLength = Templates.Body.Length("IgnisFirewash");
            // Just before the rear clip ends, a hold stun fills the time until 0.09 before the
            // first release.
            if (!m_holdDone && now >= m_t0 + Templates.Body.Length("IgnisRear") - 0.03f)
            {
                m_holdDone = true;
                Hold(m_releaseAt[0] - 0.09f - now);
            }
            // rearSwap is true after a release when more waves follow, which lets the aim track
            // the hero again for the next wave.
            bool rearSwap = m_released && m_wave + 1 < m_waves;
            // Aim follows the hero until the status clip starts; later waves may turn at
            // most 25 degrees from the previous release.
            if (!m_statusPlayed | rearSwap)
            {
                Vector2 d = (hero + new Vector2(0f, 9f)) - origin;
                float ang = ClampCone(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, m_facing);
                // Wave 0 aims freely. Later waves turn from the last release by at most
                // WaveTurnMax. Example with a limit of 25: released at 10 and hero at 50 gives 35.
                if (m_wave == 0 && !rearSwap) m_aim = ang;
                else
                {
                    float delta = Mathf.Clamp(Mathf.DeltaAngle(m_releasedAim, ang), -Tuning.WaveTurnMax, Tuning.WaveTurnMax);
                    m_aim = ClampCone(m_releasedAim + delta, m_facing);
                }
            }
            if (!m_statusPlayed)
            {
                // The firewash clip starts 0.09 before the scheduled release.
                if (now >= m_releaseAt[m_wave] - 0.09f)
                    {
                        m_statusPlayed = true;
                        m_released = false;
                        m_statusAt = now;
                        // If no wash event has arrived 0.34 after the clip starts, Release is
                        // called directly.
                        m_deadline = now + 0.09f + 0.25f;
                        m_body.PlayStatus(Templates.Body["IgnisFirewash"]);
                    }
            }
            else if (!m_released && now >= m_deadline)
                Release();
            // The preview is refreshed up to the release, and afterwards only while more waves
            // remain. The last wave's Release hides it.
            if (!m_released || m_wave + 1 < m_waves) m_wash.Refresh(origin, m_aim);

            // Clip completion: next wave, or the end of the wash.
            if (m_released && now >= m_statusAt + washLength - 0.03f)
            {
                if (m_wave + 1 < m_waves)
                {
                    m_wave++;
                    m_statusPlayed = false; m_released = false;
                    // Holds until 0.09 before the next wave's scheduled release, when its clip
                    // will start.
                    Hold(m_releaseAt[m_wave] - 0.09f - now);
                    return;
                }
                EndWash();
            }
        }

        private void Hold(float t)
        {
            // Durations of 0.02 or less are skipped. Otherwise the stun runs 0.05 longer than
            // asked so it overlaps the next clip.
            if (t > 0.02f) m_body.Stun(t + 0.05f, Templates.Body["IgnisInhaleHold"]);
        }

        private void Release()
        {
            m_released = true;
            // The released aim becomes the base that limits how far the next wave may turn.
            m_releasedAim = m_aim;
            Vector2 origin = BreathOrigin(Pivot, m_facing);
            int key = m_hoard.NextKey();
            if (m_wash == null) return;
            // m_tongues accumulates across waves and is reported by EndWash.
            m_tongues += m_wash.Release(origin, m_aim, key, m_body.gameObject);
            // Keeps the last fire origin and aim for 0.95, so BotCover can still find cover after
            // the inhale ends.
            m_fireOrigin = origin; m_fireAim = m_aim;
            m_fireUntil = Now + 0.95f;
            if (m_wave + 1 >= m_waves) m_wash.Hide();
        }

        private void EndWash()
        {
            if (m_wash != null) m_wash.Hide();
            // The cooldown runs from the end of the breath. AbortWash also restarts it and
            // additionally ends the body's action.
            m_nextWash = Now + Tuning.WashCooldown[P];
            IgnisNotes.Breath(m_waves, m_tongues);
            Enter(St.Hunt);
        }

        private void AbortWash()
        {
            if (m_wash != null) m_wash.Hide();
            m_nextWash = Now + Tuning.WashCooldown[P];
            m_body.EndAction();
            Enter(St.Hunt);
        }

        // ---- Greed ---------------------------------------------------------------------------

        private void StartGreed()
        {
            ResetMove();
            Enter(St.Greed);
            m_body.PlayStatus(Templates.Body["IgnisGreed"]);
            IgnisNotes.Note("greed walk to " + (m_target != null ? m_target.Name : "?"));
        }

        // Nearest spot to the pool's wallow position whose body capsule is clear,
        // searched in square rings of 4px steps, at most 6 rings out.
        public static bool WallowSpot(Vector2 pool, List<Rect> boxes, out Vector2 spot)
        {
            // The search starts at the pivot position that puts the belly on the pool. Ring r
            // checks the 8r cells on the border of a square of half-side r, so the farthest ring
            // tried is 24 px out.
            Vector2 pivot = pool - Layout.WallowBelly;
            spot = pivot;
            if (Geo.CapsuleFree(pivot, boxes)) return true;
            const float step = 4f;
            for (int ring = 1; ring <= 6; ring++)
            {
                bool any = false;
                float best = float.MaxValue;
                for (int dx = -ring; dx <= ring; dx++)
                    for (int dy = -ring; dy <= ring; dy++)
                    {
                        if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != ring) continue;
                        Vector2 p = new Vector2(pivot.x + dx * step, pivot.y + dy * step);
                        if (!Geo.CapsuleFree(p, boxes)) continue;
                        float dist = Mathf.Sqrt(dx * step * dx * step + dy * step * dy * step);
                        // Within a ring the nearest cell wins, so edge midpoints beat corners.
                        // Ties go to the first cell found in dx-then-dy order because the
                        // comparison is strict.
                        if (dist < best) { best = dist; spot = p; any = true; }
                    }
                if (any) return true;
            }
            // No clear spot within six rings. GreedWalk treats this as being robbed.
            return false;
        }

        private void GreedWalk(float now, Vector2 pivot, Vector2 hero, int f)
        {
            if (m_target == null || !m_target.IsLivePool)
            {
                // Retarget to the newest other pool if one exists.
                IgnisMound alt = m_hoard.NewestLivePool();
                if (alt != null) m_target = alt; else { Robbed(); return; }
            }
            // The time limit counts from entering GreedWalk, and ResumeGreed restarts it after
            // each bite.
            if (now - m_t0 > Tuning.GreedWalkMax) { Robbed(); return; }   // target unreachable in 8s
            // Compared by reference, so the spot is recomputed against the current path boxes only
            // when the target changes.
            if (!ReferenceEquals(m_spotFor, m_target))
            { m_spotFor = m_target; m_spotOk = WallowSpot(m_target.Centre, m_path.Boxes, out m_spot); }
            if (!m_spotOk) { Robbed(); return; }
            // Target and spot checks run before the Free check, so a busy body can still be
            // robbed.
            if (!Free) return;

            float tilt;
            if (now >= m_nextBite && BiteCovers(pivot, hero, f, out tilt))
            {
                // The bite interrupts the walk, and the Attack state resumes the walk through
                // m_resumeGreed.
                m_resumeGreed = true;
                StartBite(f, tilt, now);
                return;
            }
            if ((m_spot - pivot).magnitude <= Tuning.WallowArrive) { LieDown(hero, pivot); return; }
            Vector2 v = m_path.Steer(pivot, m_spot, now, Tuning.WallowArrive);
            if (v.sqrMagnitude > 0.01f) m_body.Brain.SetMove(v, 1f);
            else if ((m_spot - pivot).magnitude <= 9f) { LieDown(hero, pivot); }
        }

        private void LieDown(Vector2 hero, Vector2 pivot)
        {
            ResetMove();
            m_lying = m_target;
            m_target = null;
            m_spotFor = null;
            m_body.Brain.Face(new Vector2(hero.x >= pivot.x ? 1f : -1f, 0f));
            Enter(St.Wallow);
            // The stun length matches the Wallow timeout in Step, which calls Regild.
            m_body.Stun(Tuning.WallowTime[P], Templates.Body["IgnisWallow"]);
            m_body.HoldVulnerable = true;
            IgnisNotes.Note("wallow in " + m_lying.Name);
        }

        private void Regild()
        {
            m_body.HoldVulnerable = false;
            Enter(St.Regild);
            m_body.PlayStatus(Templates.Body["IgnisRegild"]);
            // Taking consumes the pool that was lain in.
            if (m_lying != null) m_lying.Take();
            IgnisNotes.Note("regild");
        }

        private void Robbed()
        {
            ResetMove();
            m_target = null;
            m_spotFor = null;
            Enter(St.Robbed);
            m_body.PlayStatus(Templates.RoarShort);
            IgnisNotes.Note("robbed");
        }

        // ---- Beats ---------------------------------------------------------------------------

        private void RunBeat()
        {
            // One beat per call. Further queued beats run on later ticks once Hunt is reached
            // again.
            int to = m_beats.Dequeue();
            ResetMove();
            // Max means a lower or repeated beat still roars without lowering the phase.
            BeatPhase = Mathf.Max(BeatPhase, to);
            Enter(St.Beat);
            m_body.PlayCutscene(Templates.Body["IgnisRoar"], false);
            IgnisCues.Play("IgnisQuake", m_body.transform);
            m_hoard.Rattle();
            // Beat 2 heats the room, spills, and wakes looks and stations. Beat 3 or higher adds
            // the seam tint and spills. A beat of 1 only roars and rattles.
            if (to == 2) { m_hoard.PhaseHeat(); m_hoard.Spill(Tuning.SpillsPerBeat); m_boss.WakeDormantLooks(); m_boss.WakeStations(2); }
            else if (to >= 3) { KitArt.AddTint(m_body.gameObject, SeamsTint); m_hoard.Spill(Tuning.SpillsPerBeat); }
            IgnisNotes.Note("phase beat " + to);
        }

        // ---- bot hook ------------------------------------------------------------------------

        /// A point to stand at while this state can be exploited.
        public bool BotWindow(Vector2 hero, float heroSpeed, out Vector2 target)
        {
            // The rim takes priority, and cover is tried only when there is no rim target.
            return BotRim(hero, out target) || BotCover(hero, heroSpeed, out target);
        }

        /// Rim: a point just outside the wallow or greed pool's box.
        public bool BotRim(Vector2 hero, out Vector2 target)
        {
            target = Vector2.zero;
            // The rim applies only while lying in a pool, not while regilding, or while heading to
            // a greed target.
            IgnisMound m = Soft ? m_lying : (m_st == St.GreedWalk || m_st == St.Greed) ? m_target : null;
            if (m == null) return false;
            target = RimPoint(m.PoolBox, hero);
            return true;
        }

        /// Nearest point on the rim 4px outside the pool box. Each edge is scanned in 1px
        /// steps outward from the hero's projection for a point inside the room inset;
        /// if none is found the nearest projection is used.
        internal static Vector2 RimPoint(Rect r, Vector2 hero)
        {
            const float s = Tuning.BotRimOut;
            // The pool box is expanded by BotRimOut on every side. Edges 0 to 3 are the bottom,
            // top, left and right.
            float x0 = r.xMin - s, x1 = r.xMax + s, y0 = r.yMin - s, y1 = r.yMax + s;
            Vector2 inside = Vector2.zero;
            Vector2 best = Vector2.zero;
            float inD = float.MaxValue, bestD = float.MaxValue;
            for (int i = 0; i < 4; i++)
            {
                Vector2 a, b;
                switch (i)
                {
                    case 0: a = new Vector2(x0, y0); b = new Vector2(x1, y0); break;
                    case 1: a = new Vector2(x0, y1); b = new Vector2(x1, y1); break;
                    case 2: a = new Vector2(x0, y0); b = new Vector2(x0, y1); break;
                    default: a = new Vector2(x1, y0); b = new Vector2(x1, y1); break;
                }
                Vector2 ab = b - a;
                float L = ab.magnitude;
                Vector2 u = ab / L;
                // t is the hero's projection onto the edge, clamped to the edge's ends. The
                // nearest projection over all four edges is the fallback.
                float t = Mathf.Clamp(Vector2.Dot(hero - a, u), 0f, L);
                Vector2 projP = a + u * t;
                float projD = (projP - hero).sqrMagnitude;
                if (projD < bestD) { bestD = projD; best = projP; }
                for (float f = 0f; f <= L; f += 1f)
                {
                    bool reachable = false;
                    for (int sg = -1; sg <= 1; sg += 2)
                    {
                        // Offset 0 is checked only once. Larger offsets check both sides of the
                        // projection.
                        if (f == 0f && sg > 0) continue;
                        float shift = t + sg * f;
                        if (shift < 0f || shift > L) continue;
                        reachable = true;
                        Vector2 c = a + u * shift;
                        if (Geo.InsideInset(c, Tuning.BotRimInset)) { float cd = (c - hero).sqrMagnitude; if (cd < inD) { inD = cd; inside = c; } }
                    }
                    // The scan stops when both sides run off the edge, or when the best inside
                    // point so far, shared across all edges, is no farther from the hero than the
                    // current offset.
                    if (!reachable || inD <= f * f) break;
                }
            }
            return (inD < float.MaxValue) ? inside : best;
        }

        /// Cover: the hero already shadowed from the fire, or a mound inside the live
        /// fire cone to stand behind.
        public bool BotCover(Vector2 hero, float heroSpeed, out Vector2 target)
        {
            target = Vector2.zero;
            // During an inhale the current aim is used. Afterwards the stored release is used
            // while fire is still live.
            bool inhaling = m_st == St.Inhale && m_wash != null;
            if (!inhaling && !FireLive) return false;
            Vector2 o = inhaling ? BreathOrigin(Pivot, m_facing) : m_fireOrigin;
            float aim = inhaling ? m_aim : m_fireAim;
            // A hero already shadowed should stay where they are.
            if (ShadowedFrom(o, hero)) { target = hero; return true; }
            // Distance the hero can cover before the next release, with a 0.75 margin.
            float reach = inhaling ? Mathf.Max(0f, heroSpeed) * TimeToNextRelease() * Tuning.BotCoverReach : 0f;
            IgnisMound best = null;
            Vector2 bestPos = Vector2.zero;
            // Reachable spots win, by heat step; distance breaks ties.
            float bestScore = float.MinValue;
            foreach (IgnisMound m in m_hoard.Mounds)
            {
                // Candidates are mounds that stop fire and are not inert, within wash range and
                // within 50 degrees of the aim.
                if (!m.StopsFire || m.Inert) continue;
                Vector2 d = m.Centre - o;
                if (d.magnitude > Tuning.WashRange) continue;
                if (Mathf.Abs(Mathf.DeltaAngle(aim, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg)) > 50f) continue;
                Vector2 p = CoverSpot(o, m.Centre);
                float dist = (p - hero).magnitude;
                // Example: a reachable mound with HeatStep 2 at 20 scores 1001980, while an
                // unreachable one at 5 scores -5. Among unreachable mounds the nearest wins.
                float need = dist <= reach ? 1e6f + m.HeatStep * 1000f : 0f;
                float score = need - dist;
                if (score > bestScore) { bestScore = score; best = m; bestPos = p; }
            }
            if (best == null) return false;
            target = bestPos;
            return true;
        }

        /// <summary>
        /// Fire counts as live only inside the 0.95 window after a release and while any tongue
        /// exists.
        /// </summary>
        private bool FireLive { get { return Now < m_fireUntil && IgnisTongue.Live.Count > 0; }
        }

        // 12px past the mound's edge on the far side from the fire origin.
        private static Vector2 CoverSpot(Vector2 o, Vector2 centre)
        {
            Vector2 d = (centre - o).normalized;
            // r is the distance from the centre to the edge of a 26 by 16 box along d. Example: d
            // = (1,0) gives 13, and d = (0.6,0.8) gives min(21.7, 10) = 10.
            float r = Mathf.Abs(d.x) > 0.001f
                ? Mathf.Min(13f / Mathf.Abs(d.x), Mathf.Abs(d.y) > 0.001f ? 8f / Mathf.Abs(d.y) : float.MaxValue)
                : 8f;
            // The spot lies BotCoverBehind beyond that edge, then is pulled back inside the room.
            return PullInside(centre + d * (r + Tuning.BotCoverBehind), centre);
        }

        private float m_fireUntil = -1f;
        private Vector2 m_fireOrigin;
        private float m_fireAim;
        /// <summary>
        /// Set by StartInhale and read through the breath and by BotCover.
        /// </summary>
        private int m_facing = 1;

        private bool ShadowedFrom(Vector2 o, Vector2 feet)
        {
            for (int sx = -1; sx <= 1; sx++)
            {
                // The hero counts as shadowed only if cover lies between the origin and all three
                // points: the feet, and the feet shifted by plus and minus the margin, each raised
                // by 1.
                if (m_hoard.FirstCover(o, feet + new Vector2(sx * Tuning.BotShadowMargin, 1f), true, out _) == null) return false;
            }
            return true;
        }

        private float TimeToNextRelease()
        {
            // The next wave to release. Once every wave has released this returns 0.
            int next = m_released ? m_wave + 1 : m_wave;
            if (next >= m_waves) return 0f;
            return Mathf.Max(0f, m_releaseAt[next] - Now);
        }

        // Moves the point toward the anchor until it is inside the room inset, 12 steps at most.
        private static Vector2 PullInside(Vector2 p, Vector2 anchor)
        {
            // Each step moves the point 25% of the remaining way to the anchor. For example, 40
            // away becomes 30, then 22.5.
            for (int i = 0; i < 12 && !Geo.InsideInset(p, 6f); i++)
                p = Vector2.Lerp(p, anchor, 0.25f);
            return p;
        }
    }
}
