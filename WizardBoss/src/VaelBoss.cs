/*
 * Drives a boss fight as a state machine: KitUpdate calls Tick each frame, and Tick dispatches on
 * m_state to one Tick method per state. The main loop runs from kiting and bolts, to kindling a
 * dark rune circle, blinking onto it and channelling while the Breach ratchet runs. A channel then
 * ends in a release, or in a backlash that shatters the circle and leads to stun and recovery.
 * Enter resets the state timer m_t and the m_steps bitmask, so each state can fire timed one-shot
 * events through Step. OnPhase only records a pending phase, which Tick applies through a recite,
 * while hits on the boss pass through the Ward via the static Current instance. KitLateUpdate
 * draws the circle effects, and the final methods pick where a target point should be during a
 * channel.
 */
using System;
using System.Collections;
using UnityEngine;
using BossKit;

namespace WizardBoss
{
    /// <summary>
    /// Boss controller. Current points at the live instance so the static hit filter can reach its
    /// Ward and recorded Health.
    /// </summary>
    public sealed class VaelBoss : KitBoss
    {
        /// <summary>
        /// Fight states. Tick handles Dying first, does nothing in Intro or Frozen, and runs Gloat
        /// inline before the switch.
        /// </summary>
        internal enum S
        {
            Intro, Kite, Bolt, Kindled, BlinkToCircle, Channel, Release, Stunned, Recover, DefensiveBlink, Recite, Gloat, Dying, Frozen
        }

        /// <summary>
        /// Set in BuildArena and SpawnBodies. OnCleanup clears it only while it still refers to
        /// this instance.
        /// </summary>
        internal static VaelBoss Current;

        /// <summary>
        /// m_t counts seconds since the last Enter, and m_steps holds the Step bits already fired
        /// in the current state.
        /// </summary>
        private S m_state = S.Intro;
        private float m_t;
        private int m_steps;
        /// <summary>
        /// m_appliedPhase drives tuning through Pi. m_pendingPhase only rises in OnPhase and is
        /// copied across when a phase recite starts.
        /// </summary>
        private int m_appliedPhase = 1;
        private int m_pendingPhase = 1;
        /// <summary>
        /// Starts at MaxValue so KindleWindow stays closed until OnFightStart sets a real time.
        /// </summary>
        private float m_castCooldownUntil = float.MaxValue;
        private float m_boltReady;
        private float m_blinkReady;
        /// <summary>
        /// -1 means the hero is not currently inside defensive-blink range.
        /// </summary>
        private float m_nearSince = -1f;
        /// <summary>
        /// Counts only time spent in Kite, Bolt or DefensiveBlink after the cast cooldown has
        /// passed. When it reaches Tuning.SelfLight, Vael lights a circle himself.
        /// </summary>
        private float m_windowTime;
        /// <summary>
        /// Seconds during which every circle has been broken. Reaching 6 triggers a short recite.
        /// </summary>
        private float m_allBrokenTime;
        private bool m_noLandingLogged;

        /// <summary>
        /// -1 means no cast in progress. CastCommitted, InChannel and CastCentre all depend on it.
        /// </summary>
        private int m_castCircle = -1;
        private KitStation m_kindleStation;
        /// <summary>
        /// Null until a clear landing near the cast circle has been found.
        /// </summary>
        private Vector2? m_landing;
        private float m_castLength;
        /// <summary>
        /// Alternates between +1 and -1 on each channel, so the ratchet direction flips from one
        /// cast to the next.
        /// </summary>
        private int m_nextDir = 1;
        /// <summary>
        /// m_t at which a ward pulse was taken, or -1 if none has been taken this channel.
        /// </summary>
        private float m_pulseAt = -1f;
        private float m_chevronFlashUntil = -1f;
        private bool m_pulseBurst;
        private Vector2 m_lastDir = Vector2.zero;
        private AudioSource m_chant;
        private AudioClip m_chantClip;
        /// <summary>
        /// Rises with every shatter and is stored as BrokenOrder, so a short recite can restore the
        /// oldest broken circle first.
        /// </summary>
        private int m_breakCount;
        /// <summary>
        /// Circle still playing its shatter animation. TickStunned turns it to Broken.
        /// </summary>
        private int m_breakShatterCircle = -1;
        /// <summary>
        /// Caps on how many self-test notes these two events write.
        /// </summary>
        private int m_steps2Log;
        private int m_boltsSkipped;

        private Vector2 m_blinkTarget;
        private bool m_blinkFailed;
        private bool m_reciteChangesPhase;
        private float m_nextSteer;
        private Vector2 m_moveDir;
        private float m_moveRatio;
        /// <summary>
        /// Starts at -10 so the first hit is not throttled by the 0.25 s hurt-cue gap.
        /// </summary>
        private float m_lastHurt = -10f;
        private CircleFx m_fx;
        private Ward m_ward;
        private Spells m_spells;
        private VaelStations m_st;
        internal RuneCircle[] Circles = new RuneCircle[0];
        internal readonly Ratchet Breach = new Ratchet();
        private readonly System.Random m_rng = new System.Random();
        private Health m_filteredHealth;
        /// <summary>
        /// NaN never compares equal, so the first BotWaypoint call always chooses an orbit
        /// direction.
        /// </summary>
        private float m_botSenseNotch = float.NaN;
        private int m_botSense;

        /// <summary>
        /// Maps phase 1..3 to index 0..2 into the Tuning arrays, clamping values out of range.
        /// </summary>
        private int Pi => Mathf.Clamp(m_appliedPhase, 1, 3) - 1;
        private float Now => UnpausedTime;

        /// <summary>
        /// Leaving Kite or Bolt forgets the near-hero timer. Switching between those two keeps it,
        /// so the 0.4 s close-range count carries over.
        /// </summary>
        private void Enter(S s)
        {
            m_state = s;
            m_t = 0f;
            m_steps = 0;
            if (s != S.Kite && s != S.Bolt) m_nearSince = -1f;
        }

        /// <summary>
        /// Returns true only the first time a bit is asked for after Enter. For example, Step(0)
        /// fires once, and later calls return false until the next state change. Bits must stay
        /// within 0..31.
        /// </summary>
        private bool Step(int bit)
        {
            int mask = 1 << bit;
            if ((m_steps & mask) != 0) return false;
            m_steps |= mask;
            return true;
        }

        /// <summary>
        /// Order matters here. Dying runs even without a live body, the guards stop everything
        /// else, and a pending phase pre-empts every state except Recite, including Channel. A
        /// station kindle token is then checked before the state's own tick.
        /// </summary>
        private void Tick(float dt)
        {
            m_t += dt;
            KitBody body = LifeBody;
            if (m_state == S.Dying) { TickDying(); return; }
            if (body == null || !body.Alive || m_state == S.Intro || m_state == S.Frozen || Killed) return;
            if (m_state == S.Gloat)
            {
                body.Brain.Stop();
                if (m_t >= 1.6f && Step(0))
                {
                    EndCut();
                }
                return;
            }
            // StartRecite cancels any cast in progress, so a phase change can interrupt a channel.
            if (m_pendingPhase > m_appliedPhase && m_state != S.Recite)
            {
                StartRecite(true);
                return;
            }
            if (m_state == S.Kite || m_state == S.Bolt || m_state == S.DefensiveBlink)
                if (Now >= m_castCooldownUntil) m_windowTime += dt;
            if (m_state == S.Kite || m_state == S.Bolt)
            {
                int take; KitStation tokenStation; string takeWho;
                // A kindle token taken from a station beats the Kite or Bolt tick for this frame.
                if (KindleWindowOpen && m_st != null && m_st.TryTakeKindle(out take, out tokenStation, out takeWho))
                { StartKindle(take, takeWho, tokenStation); return; }
            }
            switch (m_state)
            {
                case S.Kite: TickKite(dt); break;
                case S.Bolt: TickBolt(); break;
                case S.Kindled: TickKindled(); break;
                case S.BlinkToCircle: TickBlinkToCircle(); break;
                case S.Channel: TickChannel(dt); break;
                case S.Release: TickRelease(); break;
                case S.Stunned: TickStunned(); break;
                case S.Recover: TickRecover(); break;
                case S.DefensiveBlink: TickDefensiveBlink(); break;
                case S.Recite: TickRecite(); break;
            }
        }

        /// <summary>
        /// Setting m_nextSteer to 0 forces Steer to plan a new direction on its first call.
        /// </summary>
        private void EnterKite()
        {
            Enter(S.Kite);
            m_nextSteer = 0f;
            KitBody body = LifeBody;
            if (body != null) body.Brain.Stop();
        }

        /// <summary>
        /// Each check returns once it acts: stuck-state cleanup, all-broken recite, defensive
        /// blink, self-kindle, bolt, and only then steering.
        /// </summary>
        private void TickKite(float dt)
        {
            KitBody body = LifeBody;
            Player hero = Util.Hero();
            if (hero == null || hero.GetHealthComponent() == null || !hero.GetHealthComponent().IsAlive())
            { body.Brain.Stop(); return; }
            Player.ePlayerState st = body.Player.GetState();
            // Waits while the body is busy. After a second in Kite it ends a lingering status or
            // animation state so kiting can go on.
            if (st != Player.ePlayerState.Idle && st != Player.ePlayerState.Running)
            {
                if (m_t > 1f && (st == Player.ePlayerState.InflictStatusStart || st == Player.ePlayerState.StateAnimation)) body.EndAction();
                return;
            }
            Vector2 me = VaelLocal;
            Vector2 h = RoomLocal(hero.transform.position);
            float dist = (h - me).magnitude;
            if (AllBroken())
            {
                m_allBrokenTime += dt;
                if (m_allBrokenTime >= 6f) { StartRecite(false); return; }
            }
            else m_allBrokenTime = 0f;
            if (CheckDefensiveBlink(dist, h)) return;
            // The self-kindle picks the Dark circle nearest to Vael. If none is Dark, it falls
            // through to bolt and steering.
            if (KindleWindowOpen && m_windowTime >= Tuning.SelfLight[Pi])
            {
                int pick = -1; float best = float.MaxValue;
                for (int i = 0; i < Circles.Length; i++)
                    if (Circles[i].State == CircleState.Dark)
                    {
                        float d = (Geo.Circles[i] - me).magnitude;
                        if (d < best) { best = d; pick = i; }
                    }
                if (pick >= 0) { StartKindle(pick, "self", null); return; }
            }
            // A bolt needs the hero within 180 units and at least one clear spawn node. The aim
            // point sits 8 units above the hero, on whichever side the hero is.
            if (Now >= m_boltReady && dist <= 180f)
            {
                Vector2 bTarget = h + new Vector2(0f, 8f);
                Vector2? clearStart = BoltSpawn(me, h.x < me.x ? -1f : 1f, bTarget);
                if (clearStart != null) { StartBolt(hero); return; }
            }
            Steer(me, h);
        }

        /// <summary>
        /// Returns false for an empty circle array, so no recite can trigger before circles exist.
        /// </summary>
        private bool AllBroken()
        {
            for (int i = 0; i < Circles.Length; i++) if (!Circles[i].Broken) return false;
            return Circles.Length > 0;
        }

        /// <summary>
        /// Plans a new direction every 0.2 s, and only when the hero is outside the 60..110 band.
        /// It tries 16 headings 22.5 degrees apart and probes 20 units ahead. The score prefers
        /// ending 85 units from the hero and adds 4 times the dot product with the last direction
        /// to avoid jitter. For example, a probe 90 units away in the same direction scores -5 + 4
        /// = -1.
        /// </summary>
        private void Steer(Vector2 me, Vector2 h)
        {
            KitBody body = LifeBody;
            if (Now >= m_nextSteer)
            {
                m_nextSteer = Now + 0.2f;
                float dist = (h - me).magnitude;
                m_moveRatio = 0f;
                if (dist < 60f || dist > 110f)
                {
                    float best = float.MinValue;
                    Vector2 bd = Vector2.zero;
                    for (int i = 0; i < 16; i++)
                    {
                        float ang = i * 22.5f * Mathf.Deg2Rad;
                        Vector2 d = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                        Vector2 p = me + d * 20f;
                        if (!Geo.OnFloor(p, 14f)) continue;
                        // Probes above y 36 are rejected, which keeps the boss out of the upper
                        // part of the room.
                        if (p.y > 36f) continue;
                        if (PathHitsBlocker(me, d)) continue;
                        float score = -Mathf.Abs((p - h).magnitude - 85f) + 4f * Vector2.Dot(d, m_lastDir);
                        if (score > best) { best = score; bd = d; }
                    }
                    if (bd != Vector2.zero) { m_moveDir = bd; m_moveRatio = 0.45f; m_lastDir = bd; }
                }
            }
            // The stored direction is checked again every frame, a few units ahead. If it fails,
            // or no move is planned, the boss stops and faces the hero.
            if (m_moveRatio > 0f && Geo.OnFloor(me + m_moveDir * 4f, 7f) && !Geo.CapsuleInBlocker(me + m_moveDir * 2f, 0f))
            {
                body.Brain.SetMove(m_moveDir, m_moveRatio);
                return;
            }
            m_moveRatio = 0f;
            body.Brain.Face(h - me);
        }

        /// <summary>
        /// Samples every 2 units from 2 to 20, ten points in all, along the candidate direction.
        /// </summary>
        private static bool PathHitsBlocker(Vector2 me, Vector2 dir)
        {
            for (float r = 2f; r <= 20f; r += 2f)
                if (Geo.CapsuleInBlocker(me + dir * r, 0f)) return true;
            return false;
        }

        /// <summary>
        /// A negative x scale means the sprite is flipped, which is read as facing left.
        /// </summary>
        private float FacingSign()
        {
            KitBody body = LifeBody;
            return body != null && body.transform.localScale.x < 0f ? -1f : 1f;
        }

        /// <summary>
        /// Tries the tuned node offsets in order, mirrored by sx, and returns the first node with
        /// no wall within radius 2 and clear lines from an anchor 7 units above the root and to the
        /// target. Returns null when none fits or a call throws.
        /// </summary>
        private Vector2? BoltSpawn(Vector2 rootLocal, float sx, Vector2 targetLocal)
        {
            try
            {
                Vector3 anchor = World(rootLocal + new Vector2(0f, 7f));
                Vector3 tgt = World(targetLocal);
                int count = Mathf.Min(Tuning.BoltNodeX.Length, Tuning.BoltNodeY.Length);
                for (int i = 0; i < count; i++)
                {
                    Vector2 nodeRoom = rootLocal + new Vector2(Tuning.BoltNodeX[i] * sx, Tuning.BoltNodeY[i]);
                    Vector3 nodeWorld = World(nodeRoom);
                    if (Physics.CheckSphere(new Vector3(nodeWorld.x, nodeWorld.y, 0f), 2f, Layers.WallsMask, QueryTriggerInteraction.Ignore)) continue;
                    if (!KitGeom.LineClear(anchor, nodeWorld, Layers.WallsMask)) continue;
                    if (!KitGeom.LineClear(nodeWorld, tgt, Layers.WallsMask)) continue;
                    return nodeRoom;
                }
            }
            catch (Exception e) { Kit.Log.WarnOnce("vael bolt spawn", e); }
            return null;
        }

        /// <summary>
        /// The bolt cooldown starts when the wind-up begins, not when the projectiles fire.
        /// </summary>
        private void StartBolt(Player hero)
        {
            KitBody body = LifeBody;
            body.Brain.Stop();
            body.Brain.Face(RoomLocal(hero.transform.position) - VaelLocal);
            body.PlayStatus(Templates.Bolt);
            m_boltReady = Now + Tuning.BoltCooldown[Pi];
            Enter(S.Bolt);
        }

        /// <summary>
        /// The defensive blink can still interrupt the wind-up. At 0.4 s the spawn is recomputed
        /// against the hero's current position and three projectiles fan out at -15, 0 and +15
        /// degrees. The state ends at 0.7 s or as soon as the animation stops.
        /// </summary>
        private void TickBolt()
        {
            KitBody body = LifeBody;
            Player hero = Util.Hero();
            if (hero != null)
            {
                Vector2 hl = RoomLocal(hero.transform.position);
                if (CheckDefensiveBlink((hl - VaelLocal).magnitude, hl)) return;
            }
            if (m_t >= 0.4f && Step(0) && hero != null)
            {
                Vector2 targetLocal = RoomLocal(hero.transform.position) + new Vector2(0f, 8f);
                // Here the side comes from FacingSign, set when StartBolt faced the hero, not from
                // the hero's side as in TickKite.
                Vector2? start = BoltSpawn(VaelLocal, FacingSign(), targetLocal);
                if (start != null)
                {
                    Vector3 anchorWorld = World(start.Value);
                    Vector2 d = targetLocal - start.Value;
                    float baseAngle = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
                    for (int i = -1; i <= 1; i++)
                        KitFx.SpawnOwned(Templates.BoltFx, anchorWorld, baseAngle + i * 15f, body.gameObject);
                }
                else
                {
                    if (++m_boltsSkipped <= 5) KitSelfTest.Note("bolt fan skipped (no clear start)");
                }
            }
            if (m_t >= 0.7f || body.Player.GetState() != Player.ePlayerState.StateAnimation)
            {
                if (body.Player.GetState() == Player.ePlayerState.StateAnimation) body.EndAction();
                EnterKite();
            }
        }

        /// <summary>
        /// Blinks only after the hero has stayed within 28 units for 0.4 s and the blink cooldown
        /// has passed. If no landing exists, it waits 1 s before searching again, and the warning
        /// is logged only once.
        /// </summary>
        private bool CheckDefensiveBlink(float dist, Vector2 heroLocal)
        {
            if (dist > 28f) { m_nearSince = -1f; return false; }
            if (m_nearSince < 0f) m_nearSince = Now;
            if (Now - m_nearSince < 0.4f || Now < m_blinkReady) return false;
            Vector2? dest = Blink.DefensiveLanding(this, heroLocal, m_rng);
            if (dest == null)
            {
                if (!m_noLandingLogged) { m_noLandingLogged = true; Ctx.Log.Warn("Vael: no defensive blink landing from hero " + heroLocal + " (logged once)"); }
                m_blinkReady = Now + 1f;
                return false;
            }
            KitBody body = LifeBody;
            if (body.Player.GetState() == Player.ePlayerState.StateAnimation) body.EndAction();
            body.Brain.Stop();
            m_blinkTarget = dest.Value;
            m_blinkReady = Now + Tuning.BlinkCooldown[Pi];
            m_nearSince = -1f;
            // The landing marker shows for 0.7 s, matching how long BlinkTimeline runs.
            m_fx.ShowLanding(m_blinkTarget, Now, 0.7f);
            Enter(S.DefensiveBlink);
            KitSelfTest.Note("blink (defensive)");
            return true;
        }

        /// <summary>
        /// Shared teleport timeline using Step bits 10..13, which stay clear of the callers' own
        /// bits. It vanishes at 0, puffs smoke at 0.07 s and asks landingAt for a spot at 0.35 s.
        /// It returns true once, at 0.7 s. A null or failed teleport sets m_blinkFailed but still
        /// plays the arrival clip.
        /// </summary>
        private bool BlinkTimeline(Func<Vector2?> landingAt)
        {
            KitBody body = LifeBody;
            if (Step(10))
            {
                body.Brain.Stop();
                Cut(Templates.BlinkOut, true);
            }
            if (m_t >= 0.07f && Step(11)) Blink.Smoke(this, VaelLocal);
            if (m_t >= 0.35f && Step(12))
            {
                Vector2? land = landingAt();
                if (land != null && Blink.Teleport(this, land.Value)) Blink.Smoke(this, land.Value);
                else m_blinkFailed = true;
                Cut(Templates.BlinkIn, false);
            }
            if (m_t >= 0.7f && Step(13)) return true;
            return false;
        }

        private void TickDefensiveBlink()
        {
            // Clears the failure flag at the start of each defensive blink so a stale failure is
            // not carried over.
            if (m_t <= 0f || m_steps == 0) m_blinkFailed = false;
            if (BlinkTimeline(() => Blink.Clear(this, m_blinkTarget) ? (Vector2?)m_blinkTarget : null))
            { EndCut(); EnterKite(); }
        }

        /// <summary>
        /// Rejects a closed window, an index out of range or a circle that is not Dark. A rejected
        /// station request gets its cooldown refunded.
        /// </summary>
        internal void StartKindle(int circle, string who, KitStation station)
        {
            if (!KindleWindowOpen || circle < 0 || circle >= Circles.Length || Circles[circle].State != CircleState.Dark)
            { if (station != null) station.RefundCooldown(); return; }
            KitBody body = LifeBody;
            if (body.Player.GetState() == Player.ePlayerState.StateAnimation) body.EndAction();
            body.Brain.Stop();
            m_castCircle = circle;
            m_kindleStation = station;
            m_landing = null;
            // Kindling consumes the accumulated window time, so the self-light timer starts over.
            m_windowTime = 0f;
            m_st.ResetCast();
            Circles[circle].SetState(CircleState.Kindling);
            VaelCues.Play(VaelCues.Kindle, m_st.Braziers[circle] != null ? m_st.Braziers[circle].transform : transform);
            Enter(S.Kindled);
            KitSelfTest.Note("kindle " + Geo.CircleNames[circle] + " (" + who + ")");
        }

        /// <summary>
        /// Searches for a landing at 0.3 s and commits after 1 s. A missing or blocked landing is
        /// searched again every 0.25 s using Step bits 20..30. For example, m_t 1.6 gives bit 22.
        /// If no landing exists by 2.5 s, the kindle is dropped.
        /// </summary>
        private void TickKindled()
        {
            KitBody body = LifeBody;
            body.Brain.Stop();
            Player hero = Util.Hero();
            if (hero != null) body.Brain.Face(RoomLocal(hero.transform.position) - VaelLocal);
            if (m_t >= 0.3f && Step(0))
            {
                m_landing = Blink.CircleLanding(this, CastCentre);
                if (m_landing != null) m_fx.ShowLanding(m_landing.Value, Now, 1.4f);
            }
            if (m_t < 1f) return;
            if (m_landing == null || !Blink.Clear(this, m_landing.Value))
            {
                int retry = 20 + (int)((m_t - 1f) / 0.25f);
                if (retry < 31 && Step(retry))
                {
                    m_landing = Blink.CircleLanding(this, CastCentre);
                    if (m_landing != null) m_fx.ShowLanding(m_landing.Value, Now, 0.7f);
                }
                if (m_landing == null) { if (m_t >= 2.5f) DropKindle("no clear landing"); return; }
            }
            m_blinkFailed = false;
            Enter(S.BlinkToCircle);
        }

        /// <summary>
        /// Refunds the station that asked for the kindle, if any, and cancels with refund before
        /// going back to kiting.
        /// </summary>
        private void DropKindle(string why)
        {
            if (m_kindleStation != null) m_kindleStation.RefundCooldown();
            CancelCast(true);
            Ctx.Log.Info("Vael: kindle dropped (" + why + ")");
            EnterKite();
        }

        /// <summary>
        /// At teleport time the stored landing is used if it is still clear. Otherwise a new one is
        /// searched. After a failed teleport it waits out the 0.7 s timeline, then drops the
        /// kindle.
        /// </summary>
        private void TickBlinkToCircle()
        {
            bool cast = BlinkTimeline(() =>
            {
                if (m_landing != null && Blink.Clear(this, m_landing.Value)) return m_landing;
                m_landing = Blink.CircleLanding(this, CastCentre);
                return m_landing;
            });
            if (m_blinkFailed && m_t >= 0.35f)
            {
                if (cast || m_t >= 0.7f) { EndCut(); DropKindle("landing blocked at the teleport"); }
                return;
            }
            if (cast) StartChannel();
        }

        /// <summary>
        /// Starts the vulnerable channel. Invincibility is lifted, and the ward, pulse and
        /// bot-sense state are reset. Breach starts on a random notch from 0 to 11 in the
        /// alternating direction, with manned set when an orrery rider exists. The circle is lit
        /// and the chant clip is recorded so StopChant can check it.
        /// </summary>
        private void StartChannel()
        {
            KitBody body = LifeBody;
            int circle = m_castCircle;
            body.Player.StartCutscene(Templates.Channel, false, 0f);
            body.Health.StopInvincibility("cut");
            body.Brain.Stop();
            Enter(S.Channel);
            m_ward.ResetCast();
            m_pulseAt = -1f;
            m_pulseBurst = false;
            m_botSense = 0;
            m_botSenseNotch = float.NaN;
            PlayerData rider = m_st.OrreryRider;
            int dir = m_nextDir; m_nextDir = -m_nextDir;
            Breach.Start(m_rng.Next(12), dir, rider != null, Pi);
            Circles[circle].SetState(CircleState.Lit);
            m_fx.RimOn = true;
            m_fx.CircleLocal = Geo.Circles[circle];
            m_fx.SparksOn = true;
            m_fx.SparkFraction = 0f;
            m_fx.LandingUntil = -1f;
            m_castLength = Tuning.CastTime[Pi];
            m_chant = VaelCues.Play(VaelCues.Chant(m_appliedPhase), body.transform);
            m_chantClip = m_chant != null ? m_chant.clip : null;
            m_spells.Begin(m_appliedPhase);
            KitSelfTest.Note("channel " + Geo.CircleNames[circle] + (rider != null ? " (manned)" : " (empty)"));
        }

        /// <summary>
        /// A ring-out from the Ward turns into a backlash before anything else. Rider input steers
        /// Breach. Spark fraction is elapsed over cast length, so m_t 1 of a 4 s cast gives 0.25.
        /// </summary>
        private void TickChannel(float dt)
        {
            KitBody body = LifeBody;
            if (m_ward.RingOut) { StartBacklash(); return; }
            PlayerData rider = m_st.OrreryRider;
            Vector2 move = rider != null ? rider.GetInputMove() : Vector2.zero;
            Breach.Tick(dt, rider != null, move.x, move.y);
            if (Breach.BeatThisTick)
            {
                m_chevronFlashUntil = Now + 0.1f;
                VaelCues.Play(VaelCues.Tick, m_st.Orrery != null ? m_st.Orrery.transform : body.transform);
            }
            if (Breach.StepThisTick)
            {
                VaelCues.Play(VaelCues.Step, m_st.Orrery != null ? m_st.Orrery.transform : body.transform);
                if (++m_steps2Log <= 60) KitSelfTest.Note("ratchet step");
            }
            m_fx.SparkFraction = m_castLength > 0f ? m_t / m_castLength : 1f;
            m_spells.Tick(dt, m_t, m_castLength);
            // A pulse can only be taken while at least 0.5 s of the cast remains, and only once
            // per channel. Its burst follows 0.5 s later.
            if (m_pulseAt < 0f && (m_castLength - m_t) >= 0.5f && m_st.TryTakePulse(m_castCircle))
            { m_pulseAt = m_t; VaelCues.Play(VaelCues.WardPulse, body.transform); KitSelfTest.Note("pulse"); }
            if (m_pulseAt >= 0f && !m_pulseBurst && m_t - m_pulseAt >= 0.5f)
            {
                m_pulseBurst = true;
                KitFx.SpawnOwned(Templates.PulseFx, World(CastCentre), 0f, body.gameObject);
                m_ward.GlideLeft = 0.3f;
            }
            if (m_t >= m_castLength) StartRelease();
        }

        /// <summary>
        /// Release keeps the circle lit until TickRelease reaches 0.3 s.
        /// </summary>
        private void StartRelease()
        {
            m_spells.End();
            Cut(Templates.Release);
            Enter(S.Release);
        }

        /// <summary>
        /// At 0.3 s a nova spawns, the channel visuals and ratchet stop, and the circle goes back
        /// to Dark, not Broken. At 0.6 s the cast cooldown starts and kiting resumes.
        /// </summary>
        private void TickRelease()
        {
            KitBody body = LifeBody;
            if (m_t >= 0.3f && Step(0))
            {
                Vector2 spot = CastCentre;
                KitFx.SpawnOwned(Templates.NovaFx, World(spot), 0f, body.gameObject);
                m_spells.End();
                m_fx.SparksOn = false;
                m_fx.RimOn = false;
                Breach.Stop();
                if (m_castCircle >= 0) Circles[m_castCircle].SetState(CircleState.Dark);
                m_castCircle = -1;
                m_st.ResetCast();
                KitSelfTest.Note("release");
            }
            if (m_t >= 0.6f)
            {
                EndCut();
                m_castCooldownUntil = Now + Tuning.CastCooldown[Pi];
                EnterKite();
            }
        }

        /// <summary>
        /// The ring-out direction is read before RingOut is cleared. The cast circle shatters and
        /// takes the next BrokenOrder. Stun lasts 0.55 + StunTime + 0.2 s, so a StunTime of 2 gives
        /// 2.75 s. A shove follows along dir for whatever distance SafeThrow allows, up to 8.
        /// </summary>
        private void StartBacklash()
        {
            KitBody body = LifeBody;
            int circle = m_castCircle;
            Vector2 centre = CastCentre;
            Vector2 dir = m_ward.RingOutDir;
            m_ward.RingOut = false;
            ApplyBacklashDamage();
            StopChant();
            m_spells.End();
            m_fx.SparksOn = false;
            m_fx.RimOn = false;
            Breach.Stop();
            if (circle >= 0)
            {
                Circles[circle].SetState(CircleState.Shatter);
                Circles[circle].BrokenOrder = m_breakCount++;
            }
            m_fx.Backlash(centre, Now);
            m_st.SetOrreryDark(true);
            m_st.ResetCast();
            m_castCircle = -1;
            m_breakShatterCircle = circle;
            float impulseDist = SafeThrow(VaelLocal, dir, 8f);
            float stunTime = 0.55f + Tuning.StunTime[Pi] + 0.2f;
            body.Stun(stunTime, Templates.Backlash);
            body.HoldVulnerable = true;
            if (impulseDist > 0.01f)
                body.Movement.AddImpulse(dir * Ward.ImpulseFor(impulseDist, Ward.DecayK(body.Movement), Time.fixedDeltaTime));
            Enter(S.Stunned);
            KitSelfTest.Note("Backlash");
        }

        /// <summary>
        /// Deals at most 2 damage and never pushes health below 0.25 above the highest phase
        /// threshold under current health. For example, max 100, current 51 and a 0.5 threshold
        /// give a threshold of 50 and damage min(2, 0.75) = 0.75. The amount is multiplied by the
        /// health's m_damageResistanceFinal field, floored at 0.0001.
        /// </summary>
        private void ApplyBacklashDamage()
        {
            try
            {
                Health h = LifeHealth;
                if (h == null) return;
                float current = h.GetHealthCurrent();
                float max = h.GetHealthMax();
                float threshold = 0f;
                foreach (float tp in PhaseThresholds)
                {
                    float tpHp = tp * max;
                    if (tpHp < current && tpHp > threshold) threshold = tpHp;
                }
                float damage = Mathf.Min(2f, current - (threshold + 0.25f));
                if (damage <= 0.001f) return;
                h.AnimVulnerableOff();
                float rawMult = Util.Get<float>(h, "m_damageResistanceFinal");
                h.DamageNoSource(damage * Mathf.Max(0.0001f, rawMult));
            }
            catch (Exception e) { Kit.Log.WarnOnce("vael backlash damage", e); }
        }

        /// <summary>
        /// Walks 1 unit at a time up to max and returns the last distance that stayed at or below y
        /// 38, on the floor and clear. If the third step fails, for example, the result is 2. It
        /// returns 0 when even one step is blocked.
        /// </summary>
        private float SafeThrow(Vector2 from, Vector2 dir, float max)
        {
            float best = 0f;
            for (float step = 1f; step <= max + 0.01f; step += 1f)
            {
                Vector2 p = from + dir * step;
                if (p.y > 38f) break;
                if (!Blink.OnFloor(this, p, 6f)) break;
                if (!Blink.Clear(this, p)) break;
                best = step;
            }
            return best;
        }

        /// <summary>
        /// The shattering circle becomes Broken once its shatter clip has played. The stunned
        /// animation starts at 0.55 s. When the stun ends, a shatter that is still running is
        /// finished, vulnerability is released and the orrery lights again.
        /// </summary>
        private void TickStunned()
        {
            KitBody body = LifeBody;
            if (m_breakShatterCircle >= 0 && m_t >= EnvArt.CircleShatter.length && Step(0))
            { Circles[m_breakShatterCircle].SetState(CircleState.Broken); m_breakShatterCircle = -1; }
            if (m_t >= 0.55f && Step(1) && body.Anim != null) body.Anim.Play(Templates.Stunned);
            if (m_t >= 0.55f + Tuning.StunTime[Pi])
            {
                if (m_breakShatterCircle >= 0) { Circles[m_breakShatterCircle].SetState(CircleState.Broken); m_breakShatterCircle = -1; }
                body.HoldVulnerable = false;
                m_st.SetOrreryDark(false);
                Cut(Templates.Recover);
                Enter(S.Recover);
            }
        }

        /// <summary>
        /// After 0.7 s of recovery the cast cooldown starts and kiting resumes.
        /// </summary>
        private void TickRecover()
        {
            if (m_t >= 0.7f) { EndCut(); m_castCooldownUntil = Now + Tuning.CastCooldown[Pi]; EnterKite(); }
        }

        /// <summary>
        /// Grants 2.6 s of invincibility, which covers the roughly 2.3 s recite. A phase recite
        /// applies the pending phase and restores every broken circle to Dark. A short recite
        /// restores only the one with the lowest BrokenOrder. Either way, Vael blinks to the boss
        /// start point.
        /// </summary>
        private void StartRecite(bool phaseChange)
        {
            KitBody body = LifeBody;
            body.Health.StartInvincibility("recite", 2.6f);
            CancelCast(true);
            body.HoldVulnerable = false;
            if (m_breakShatterCircle >= 0) m_breakShatterCircle = -1;
            m_reciteChangesPhase = phaseChange;
            if (phaseChange)
            {
                m_appliedPhase = Mathf.Clamp(m_pendingPhase, 1, 3);
                foreach (var c in Circles) if (c.Broken) { c.SetState(CircleState.Dark); c.BrokenOrder = -1; }
            }
            else
            {
                RuneCircle oldest = null;
                foreach (var c in Circles) if (c.Broken && (oldest == null || c.BrokenOrder < oldest.BrokenOrder)) oldest = c;
                if (oldest != null) { oldest.SetState(CircleState.Dark); oldest.BrokenOrder = -1; }
            }
            m_st.SetOrreryDark(true);
            m_blinkTarget = Geo.BossStart;
            m_blinkFailed = false;
            m_allBrokenTime = 0f;
            Enter(S.Recite);
            KitSelfTest.Note(phaseChange ? "phase " + m_appliedPhase + " recite" : "short recite");
        }

        /// <summary>
        /// Runs BlinkTimeline until its final bit 13 is set, then times the recite from 0.7 s. If
        /// the start point is blocked, the landing falls back to a circle landing around it.
        /// </summary>
        private void TickRecite()
        {
            if (!((m_steps & (1 << 13)) != 0 ? true : BlinkTimeline(() => Blink.Clear(this, m_blinkTarget) ? (Vector2?)m_blinkTarget : Blink.CircleLanding(this, m_blinkTarget)))) return;
            float rt = m_t - 0.7f;
            if (Step(1)) Cut(Templates.Recite);
            // Waking G4 happens only in a phase recite into phase 2 or later.
            if (rt >= 0.5333f && Step(2) && m_reciteChangesPhase && m_appliedPhase >= 2) m_st.WakeG4();
            // The recite ends 0.7 + 1.6 = 2.3 s after entering. It resets the window time so
            // self-lighting waits a full SelfLight again.
            if (rt >= 1.6f)
            {
                EndCut();
                m_st.SetOrreryDark(false);
                m_castCooldownUntil = Now + Tuning.CastCooldown[Pi];
                m_windowTime = 0f;
                EnterKite();
            }
        }

        /// <summary>
        /// Darkens circle i once m_t reaches 0.15 * i s. For example, at m_t 0.31 the first three
        /// circles have gone dark.
        /// </summary>
        private void TickDying()
        { for (int i = 0, n = Mathf.Min(Circles.Length, (int)(m_t / 0.15f) + 1); i < n; i++) if (Step(i)) Circles[i].SetState(CircleState.Dark); }

        /// <summary>
        /// Only a Kindling or Lit circle returns to Dark, so Broken and Shatter circles keep their
        /// state. With refund the station cast is fully reset. Without it, only PulseUsed is
        /// cleared. A failure is logged once and the caller carries on.
        /// </summary>
        private void CancelCast(bool refund)
        {
            try
            {
                StopChant();
                if (m_spells != null) m_spells.End();
                Breach.Stop();
                if (m_fx != null) { m_fx.RimOn = false; m_fx.SparksOn = false; m_fx.LandingUntil = -1f; }
                if (m_castCircle >= 0 && m_castCircle < Circles.Length)
                {
                    RuneCircle rc = Circles[m_castCircle];
                    if (rc.State == CircleState.Kindling || rc.State == CircleState.Lit) rc.SetState(CircleState.Dark);
                }
                m_castCircle = -1;
                if (m_st != null)
                {
                    if (refund) m_st.ResetCast(); else m_st.PulseUsed = false;
                    m_st.ClearClaim();
                }
                if (m_ward != null) m_ward.ResetCast();
                m_pulseAt = -1f;
                m_pulseBurst = false;
            }
            catch (Exception e) { Kit.Log.WarnOnce("vael cancel cast", e); }
        }

        /// <summary>
        /// Fades the source over 0.08 s only while it is still playing the clip captured when the
        /// chant started. Both references are cleared either way.
        /// </summary>
        private void StopChant()
        {
            try
            {
                if (m_chant != null && m_chantClip != null && m_chant.clip == m_chantClip && m_chant.isPlaying)
                    SystemAudio.Stop(m_chant, 0.08f);
            }
            catch (Exception e) { Kit.Log.WarnOnce("vael chant stop", e); }
            m_chant = null;
            m_chantClip = null;
        }

        protected override Vector2 BarLocal => Geo.BarLocal;
        internal bool InChannel => m_state == S.Channel && m_castCircle >= 0;
        internal int CastCircle => m_castCircle;
        internal float ChannelTimeLeft => InChannel ? Mathf.Max(0f, m_castLength - m_t) : 0f;
        /// <summary>
        /// True from kindle through channel, the stretch in which a circle is claimed for the cast.
        /// </summary>
        internal bool CastCommitted => m_castCircle >= 0 && (m_state == S.Kindled || m_state == S.BlinkToCircle || m_state == S.Channel);
        /// <summary>
        /// With no cast circle it falls back to the boss start point, which TickRecite also uses as
        /// a blink target.
        /// </summary>
        internal Vector2 CastCentre => m_castCircle >= 0 ? Geo.Circles[m_castCircle] : Geo.BossStart;
        internal bool HeroDusted() => m_st != null && m_st.HeroDusted;

        internal bool KindleWindowOpen => KindleWindow(false);
        internal bool KindleWindowHeld => KindleWindow(true);
        internal bool DefensiveBlinking => m_state == S.DefensiveBlink;
        /// <summary>
        /// Open only while fighting with a live body in Kite or Bolt, or also DefensiveBlink when
        /// held. The cast cooldown must have passed, no phase change may be pending, and no cast
        /// may be in progress.
        /// </summary>
        private bool KindleWindow(bool heldThroughBlink) { KitBody body = LifeBody; bool stateOk = m_state == S.Kite || m_state == S.Bolt || (heldThroughBlink && m_state == S.DefensiveBlink); return Fighting && body != null && body.Alive && stateOk && UnpausedTime >= m_castCooldownUntil && m_pendingPhase <= m_appliedPhase && m_castCircle < 0; }

        /// <summary>
        /// Creates the helpers, the floor and back-wall sprites and four rune circles. KitUpdate
        /// does nothing until m_fx exists and the circle count matches Geo.Circles.
        /// </summary>
        protected override void BuildArena(Room room)
        {
            Current = this;
            m_ward = new Ward(this);
            m_spells = new Spells(this);
            m_st = new VaelStations(this);
            RuneCircle.SetZ(KitArt.CreateSprite(room.transform, EnvArt.Env, "VaelFloor", 0, World(Geo.FloorLocal), exPlane.Anchor.MidCenter), 99.5f);
            RuneCircle.SetZ(KitArt.CreateSprite(room.transform, EnvArt.Env, "VaelBackWall", 0, World(Geo.BackWallLocal), exPlane.Anchor.MidCenter), 99.5f);
            Circles = new RuneCircle[4];
            for (int i = 0; i < 4; i++)
                Circles[i] = new RuneCircle(i, room, Geo.Circles[i]);
            m_fx = new CircleFx(room);
            m_spells.BuildDouble(room);
            m_st.Spawn(room);
        }

        /// <summary>
        /// Creates any helper still missing, in case this runs before BuildArena. It then spawns
        /// the body and installs the static hit filter on its Health with a guard component. The
        /// Ward gets control of the body's velocity.
        /// </summary>
        protected override KitBody SpawnBodies(Room room)
        {
            if (m_ward == null) m_ward = new Ward(this);
            if (m_spells == null) m_spells = new Spells(this);
            if (m_st == null) m_st = new VaelStations(this);
            Current = this;
            KitBody b = KitBodies.Spawn<VaelBrain>(this, Templates.Body, Geo.BossStart, "Vael");
            KitHealth.SetFilter(b.Health, StaticFilter);
            m_filteredHealth = b.Health;
            if (b.Health != null)
            {
                var guard = b.Health.gameObject.GetComponent<VaelFilterGuard>();
                if (guard == null) guard = b.Health.gameObject.AddComponent<VaelFilterGuard>();
                guard.Health = b.Health;
            }
            b.VelocityOverride = m_ward.OnFixedStep;
            b.Damaged += OnVaelDamaged;
            b.KeepInRoom = true;
            b.GuardStuns = true;
            b.RefuseStatuses = true;
            if (b.Body != null && b.Body.drag != 0f)
            {
                Ctx.Log.Info("Vael: Rigidbody drag was " + b.Body.drag + ", set to 0 (the shove formula assumes none)");
                b.Body.drag = 0f;
            }
            return b;
        }

        /// <summary>
        /// Plays the hurt cue only for positive, non-status hero hits outside a channel, at most
        /// once every 0.25 s.
        /// </summary>
        private void OnVaelDamaged(DamageInfo info)
        {
            try
            {
                if (m_state == S.Channel || info == null || info.m_amount <= 0f || info.m_isDamageFromStatus) return;
                if (!KitHealth.IsHeroHit(info)) return;
                if (UnpausedTime - m_lastHurt < 0.25f) return;
                m_lastHurt = UnpausedTime;
                VaelCues.Play(VaelCues.Hurt, LifeBody != null ? LifeBody.transform : null);
            }
            catch (Exception e) { Kit.Log.WarnOnce("vael hurt", e); }
        }

        /// <summary>
        /// Kindles the circles one by one, 0.25 s apart, then waits out the rest of 1.6 s. With
        /// four circles that is 1.0 + 0.6 s. After that it darkens them all and pauses 0.3 s.
        /// </summary>
        protected override IEnumerator Intro()
        {
            KitBody body = LifeBody;
            if (body != null && body.Alive)
            {
                body.Brain.Face(Vector2.down);
                Cut(Templates.Recite);
            }
            for (int i = 0; i < Circles.Length; i++)
            {
                Circles[i].SetState(CircleState.Kindling);
                yield return new WaitForSeconds(0.25f);
            }
            yield return new WaitForSeconds(Mathf.Max(0f, 1.6f - Circles.Length * 0.25f));
            EndCut();
            foreach (var c in Circles) c.SetState(CircleState.Dark);
            yield return new WaitForSeconds(Mathf.Max(0f, 0.3f));
        }

        /// <summary>
        /// The first cast can come after 1.5 s, the first bolt after 0.8 s, and a blink at once.
        /// The first ratchet direction is random.
        /// </summary>
        protected override void OnFightStart()
        {
            KitBody body = LifeBody;
            m_appliedPhase = 1;
            m_castCooldownUntil = UnpausedTime + 1.5f;
            m_boltReady = UnpausedTime + 0.8f;
            m_blinkReady = UnpausedTime;
            m_nextDir = m_rng.Next(2) == 0 ? 1 : -1;
            EnterKite();
            if (body != null)
            {
                string ratios = Ward.Ratios(body.Movement);
                Ctx.Log.Info("Vael: fight start, " + ratios + " (expected 20 and 20), drag " + (body.Body != null ? body.Body.drag : -1f));
                KitSelfTest.Note("k ratios " + ratios);
            }
        }

        /// <summary>
        /// Max keeps the pending phase from dropping. Tick starts the recite that applies it.
        /// </summary>
        protected override void OnPhase(int phase)
        {
            m_pendingPhase = Mathf.Max(m_pendingPhase, phase);
        }

        /// <summary>
        /// Freezing cancels the cast, finishes any pending shatter and lights the orrery again. If
        /// it interrupts a phase recite into phase 2 or later, it still wakes G4. Dying and Gloat
        /// are left alone. Unfreezing enters Kite directly, without EnterKite's steering reset.
        /// </summary>
        protected override void OnFrozen(bool frozen)
        {
            KitBody body = LifeBody;
            if (frozen)
            {
                if (m_state == S.Dying || m_state == S.Gloat) return;
                CancelCast(true);
                if (body != null)
                {
                    body.HoldVulnerable = false;
                    body.Freeze(true);
                }
                if (m_breakShatterCircle >= 0 && m_breakShatterCircle < Circles.Length)
                    Circles[m_breakShatterCircle].SetState(CircleState.Broken);
                m_breakShatterCircle = -1;
                if (m_st != null)
                {
                    m_st.SetOrreryDark(false);
                    if (m_state == S.Recite && m_reciteChangesPhase && m_appliedPhase >= 2) m_st.WakeG4();
                }
                Enter(S.Frozen);
            }
            else if (m_state == S.Frozen)
            {
                EndCut();
                Enter(S.Kite);
            }
        }

        /// <summary>
        /// Gloat holds still, and Tick ends the cut after 1.6 s.
        /// </summary>
        protected override void OnHeroKilledKit(Player hero)
        {
            ClearHitFilter();
            if (m_state == S.Dying) return;
            CancelCast(true);
            KitBody body = LifeBody;
            if (body != null) { body.HoldVulnerable = false; body.Brain.Stop(); }
            m_st.SetOrreryDark(false);
            Enter(S.Gloat);
            Cut(Templates.Recite);
        }

        /// <summary>
        /// The finally block ends the spells, hides the effects and enters Dying even if CancelCast
        /// throws.
        /// </summary>
        protected override void OnBossDying(DamageInfo info)
        {
            ClearHitFilter();
            try { CancelCast(false); }
            finally
            {
                m_spells.End();
                if (m_fx != null) m_fx.HideAll();
                if (m_st != null) m_st.SetOrreryDark(false);
                Enter(S.Dying);
                KitSelfTest.Note("win");
            }
        }

        /// <summary>
        /// Clears Current only when it is still this instance, so a newer boss is not disturbed.
        /// </summary>
        protected override void OnCleanup()
        {
            ClearHitFilter();
            if (ReferenceEquals(Current, this)) Current = null;
            VaelStations.ImmuneUntil = -1f;
        }

        /// <summary>
        /// Lets every hit through unless it lands on the Health recorded for the current instance.
        /// Those hits are judged by its Ward.
        /// </summary>
        private static HitVerdict StaticFilter(Health health, DamageInfo info, bool hitFriendly)
        {
            var self = Current;
            if (self == null || self.m_ward == null || self.m_filteredHealth == null || !ReferenceEquals(health, self.m_filteredHealth)) return HitVerdict.Allow;
            return self.m_ward.Filter(health, info, hitFriendly);
        }

        /// <summary>
        /// Clears the filter on the recorded Health and also on LifeHealth when that is a different
        /// object.
        /// </summary>
        private void ClearHitFilter()
        {
            try
            {
                if (m_filteredHealth != null) KitHealth.ClearFilter(m_filteredHealth);
                if (LifeHealth != null && !ReferenceEquals(LifeHealth, m_filteredHealth)) KitHealth.ClearFilter(LifeHealth);
                m_filteredHealth = null;
            }
            catch (Exception e) { Kit.Log.WarnOnce("vael clear filter", e); }
        }

        /// <summary>
        /// Stations and ward sounds update every frame, even before the arena is ready. Without
        /// effects or circles the body is only held still.
        /// </summary>
        protected override void KitUpdate()
        {
            float dt = Time.deltaTime;
            if (m_st != null) m_st.Update(dt);
            if (m_ward != null && LifeBody != null) m_ward.UpdateSounds(LifeBody.transform);
            if (m_fx == null || Circles.Length < Geo.Circles.Length)
            {
                if (LifeBody != null && LifeBody.Alive) LifeBody.Brain.Stop();
                return;
            }
            Tick(dt);
        }

        /// <summary>
        /// The circle's position relative to the cast centre feeds the effects. The ward lens
        /// flashes for 0.12 s after a ward flash, and the pulse lens flashes at 0 and 0.25 s after
        /// a pulse. The last step plays the stunned animation again if something replaced it.
        /// </summary>
        protected override void KitLateUpdate()
        {
            if (m_fx == null) return;
            if (Arena != null && Arena.gameObject.layer == 12) return;
            float now = UnpausedTime;
            KitBody body = LifeBody;
            Vector2 vaelNorm = Vector2.zero;
            if (body != null && m_castCircle >= 0)
                vaelNorm = Geo.ToCircle(RoomLocal(body.transform.position), CastCentre);
            bool wardLens = m_ward != null && now - m_ward.FlashAt < 0.12f;
            bool pulseLens = m_pulseAt >= 0f && InChannel && (InWindow(m_t - m_pulseAt, 0f, 0.12f) || InWindow(m_t - m_pulseAt, 0.25f, 0.12f));
            m_fx.Draw(now, Time.deltaTime, Breach, vaelNorm, m_ward != null ? m_ward.FlashSeg : -1, wardLens, pulseLens, now < m_chevronFlashUntil);
            m_spells.Draw();
            m_st.Draw(Breach, InChannel);
            if (m_state == S.Stunned && body != null && body.Alive && m_t >= 0.55f && body.Anim != null && !body.Anim.IsPlaying(Templates.Stunned.name))
                body.Anim.Play(Templates.Stunned);
        }

        /// <summary>
        /// Half-open window: t = start counts, t = start + length does not.
        /// </summary>
        private static bool InWindow(float t, float start, float length)
        { return t >= start && t < start + length; }

        /// <summary>
        /// Ignored when the body is missing or dead, or the clip is null.
        /// </summary>
        private void Cut(exSpriteAnimClip clip, bool collisionOff = false)
        {
            KitBody body = LifeBody;
            if (body != null && body.Alive && clip != null) body.Player.StartCutscene(clip, collisionOff, 0f);
        }

        private void EndCut()
        {
            KitBody body = LifeBody;
            if (body != null && body.Alive) body.EndAction();
        }

        /// <summary>
        /// Falls back to the boss start point when there is no body.
        /// </summary>
        private Vector2 VaelLocal { get { KitBody b = LifeBody; return b != null ? RoomLocal(b.transform.position) : Geo.BossStart; } }

        /// <summary>
        /// Vulnerable only while channelling or stunned.
        /// </summary>
        public override bool GetVulnerable()
            => GetAttackable() && (m_state == S.Channel || m_state == S.Stunned);

        /// <summary>
        /// The returned point is offset by (-5, +10) from its base. During an active channel the
        /// base is the bot waypoint rather than the body.
        /// </summary>
        public override Vector2 GetVulnerableTargetPosition()
        {
            Vector2 off = new Vector2(5f, -10f);
            KitBody body = LifeBody;
            if (body == null) return (Vector2)transform.position - off;
            Vector2 live = body.transform.position;
            if (m_state == S.Channel && m_castCircle >= 0 && Breach.Active)
            {
                Vector2 me = RoomLocal(live);
                Player hero = Util.Hero();
                Vector2 heroL = hero != null ? RoomLocal(hero.transform.position) : me;
                Vector2 waypoint = BotWaypoint(me, heroL);
                return (Vector2)World(waypoint) - off;
            }
            return live - off;
        }

        /// <summary>
        /// The aim notch is the next notch times 30 degrees while the ratchet is moving, else
        /// Breach.Centre. bn points from that rim point back toward the centre. A hero within 50
        /// degrees of bn keeps Vael in place. Between 50 and 60 degrees, Vael steps 26 units along
        /// bn. Beyond that, Vael orbits in a remembered direction that is chosen again when the
        /// notch changes.
        /// </summary>
        internal Vector2 BotWaypoint(Vector2 vaelLocal, Vector2 heroLocal)
        {
            float targetNotch = Breach.Next != Breach.Cur ? Breach.Next * 30f : Breach.Centre;
            Vector2 dot = CastCentre;
            Vector2 bn = -(Geo.RimPoint(dot, targetNotch, 1f) - dot).normalized;
            Vector2 toHero = heroLocal - vaelLocal;
            if (toHero.sqrMagnitude <= 0.0001f) { m_botSense = 0; return BotClampPoint(vaelLocal, bn, 26f, out _); }
            float phi = Vector2.Angle(toHero, bn);
            if (phi <= 50f) { m_botSense = 0; return vaelLocal; }
            if (phi <= 60f) { m_botSense = 0; return BotClampPoint(vaelLocal, bn, 26f, out _); }
            Vector2 side = toHero.normalized;
            if (m_botSense == 0 || m_botSenseNotch != targetNotch)
            { m_botSense = ChooseBotWay(vaelLocal, side, bn, phi); m_botSenseNotch = targetNotch; }
            return BotOrbitPoint(vaelLocal, side, m_botSense, out _);
        }

        /// <summary>
        /// s is the sign of the 2D cross product of side and bn. Each way samples every 15 degrees
        /// until less than 60 degrees of its arc remains. For phi 100, the short way samples at 15
        /// and 30, and the long 260-degree way samples 13 points. The way with fewer clamped
        /// samples wins, then a short arc more than 40 degrees shorter, then the lower y at 60
        /// degrees.
        /// </summary>
        private static int ChooseBotWay(Vector2 vaelLocal, Vector2 side, Vector2 bn, float phi)
        {
            int s = (side.x * bn.y - side.y * bn.x) > 0f ? 1 : -1;
            int[] signs = { s, -s };
            float[] arc = { phi, 360f - phi };
            int[] waysBlocked = new int[2];
            float[] planeY = new float[2];
            for (int way = 0; way < 2; way++)
            {
                for (int k = 1; arc[way] - k * 15f > 60f; k++)
                {
                    Vector2 d = Geo.Rotate(side, signs[way] * k * 15f);
                    Vector2 p = BotClampPoint(vaelLocal, d, Mathf.Max(26f, Geo.HitZoneExit(d, 12f)), out bool shortCut);
                    if (shortCut) waysBlocked[way]++;
                }
                Vector2 side60 = Geo.Rotate(side, signs[way] * 60f);
                planeY[way] = side60.y;
            }
            if (waysBlocked[0] != waysBlocked[1])
                return waysBlocked[0] < waysBlocked[1] ? signs[0] : signs[1];
            if (arc[1] - arc[0] > 40f)
                return signs[0];
            return planeY[0] <= planeY[1] ? signs[0] : signs[1];
        }

        /// <summary>
        /// Rotates 60 degrees toward the chosen direction and reaches at least 26 units, or the
        /// hit-zone exit if that is farther.
        /// </summary>
        private static Vector2 BotOrbitPoint(Vector2 vaelLocal, Vector2 side, int sense, out bool shortCut)
        {
            Vector2 d = Geo.Rotate(side, sense * 60f);
            return BotClampPoint(vaelLocal, d, Mathf.Max(26f, Geo.HitZoneExit(d, 12f)), out shortCut);
        }

        /// <summary>
        /// Pulls the point back toward Vael 1 unit at a time, for at most ceil(radius) steps, while
        /// it is off the floor or inside a blocker. shortCut reports whether any pull happened.
        /// </summary>
        private static Vector2 BotClampPoint(Vector2 vaelLocal, Vector2 d, float radius, out bool shortCut)
        {
            Vector2 p = vaelLocal + d * radius;
            shortCut = false;
            int steps = Mathf.CeilToInt(radius);
            for (int i = 0; i < steps && (!Geo.OnFloor(p, 10f) || Geo.InBlocker(p, 6f)); i++)
            {
                p = Vector2.MoveTowards(p, vaelLocal, 1f);
                shortCut = true;
            }
            return p;
        }

        /// <summary>
        /// Outside vulnerability, the target point comes from the base class's BotTarget.
        /// </summary>
        public override Vector2 GetNonVulnerableTargetPosition()
            => BotTarget();
    }
}
