/*
 * Controls the boss enemy on a Player-based body by steering it through AsterionBrain. Setup
 * caches the sibling components and registers with Patches. AfterInit sets the hit cap, the
 * resistance multiplier, the death callback and the health bar placement, then leaves her frozen
 * until StartFight. Each Update keeps the bar timer topped up and, while she fights unfrozen and
 * the hero lives, runs Think, which chooses between melee requests, horn-driven movement, charges
 * in the open and maze pathing. Charges, phase roars and the gloat run as coroutines guarded by
 * m_busy, which makes Think return early until they finish. A charge that ends against a wall
 * leads into Stunned, the only code that sets her vulnerable.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace LabyrinthBoss
{
    /// <summary>
    /// Asterion - the boss enemy. Movement is driven through <see cref="AsterionBrain"/>
    /// (AI input), and melee attacks are requested through the brain as well.
    ///
    /// Damage per hit is capped and a flat resistance multiplier is applied. Phase milestones
    /// (2/3 and 1/3 of max health) roar and escalate. When she runs into a wall during a
    /// charge she is stunned and vulnerable for a short while.
    /// </summary>
    public class Asterion : MonoBehaviour
    {
        /// <summary>
        /// Filled by Setup, mostly from components on the same GameObject, so Setup must run before
        /// AfterInit or any update logic.
        /// </summary>
        private LabyrinthBoss m_boss;
        private Maze m_maze;
        private Room m_room;
        private Player m_player;
        private PlayerMovement m_move;
        private Health m_health;
        private AsterionBrain m_brain;
        private exSpriteAnimation m_anim;
        private Rigidbody m_body;

        /// <summary>
        /// Starts far in the past so the first qualifying hit plays the hurt sound at once.
        /// </summary>
        private float m_lastHurtSound = -10f;
        private const float HurtSoundGap = 0.25f;

        /// <summary>
        /// Phase runs from 1 to 3 and only rises. m_pendingPhase is nonzero while OnDamaged has
        /// raised the phase and Think has not yet started that phase's roar.
        /// </summary>
        private int m_phase = 1;
        private int m_pendingPhase;

        private GUIHealthBar m_bossBar;
        /// <summary>
        /// m_fighting is set by StartFight. m_frozen is set by AfterInit, SetFrozen and
        /// OnHeroKilled. m_busy is set while a charge or a roar coroutine runs.
        /// </summary>
        private bool m_fighting;
        private bool m_frozen;
        private bool m_busy;
        private bool m_dead;
        private bool m_vulnerable;
        private bool m_heroDead;
        /// <summary>
        /// True only for the duration of the m_player.Stun call in Stunned.
        /// </summary>
        internal bool AllowStun;
        /// <summary>
        /// Time.time values before which a charge, a cleave, a slam or a scheduled repath may not
        /// start.
        /// </summary>
        private float m_nextCharge;
        private float m_nextCleave;
        private float m_nextSlam;
        private float m_nextPath;
        /// <summary>
        /// Pathing target in room-local coordinates, converted with WorldFromLocal when she moves
        /// toward it.
        /// </summary>
        private Vector2 m_waypoint;

        // A charge requested from the horn.
        private bool m_hornCharge;
        private Vector2 m_hornDir;
        /// <summary>
        /// m_lastPath is the time of the last repath. m_lastGood is the last room-local position
        /// whose maze cell Fits, and it is the fallback waypoint.
        /// </summary>
        private float m_lastPath;
        private Vector2 m_lastGood;
        /// <summary>
        /// m_hornQueuedBusy records whether she was busy when the request came in. If so, Think
        /// measures the horn window from m_freeSince instead of from m_hornRequestTime.
        /// </summary>
        private float m_hornRequestTime;
        private bool m_hornQueuedBusy;
        /// <summary>
        /// Set on a busy frame so the first free frame of Think can stamp m_freeSince.
        /// </summary>
        private bool m_wasBusy;
        private float m_freeSince;
        /// <summary>
        /// Makes the next charge cooldown use the horn cooldown; it is reset after each charge.
        /// </summary>
        private bool m_hornChargeUsed;

        /// <summary>
        /// Reflected handle on the bar's non-public show timer; it is null if the field is absent,
        /// and KeepBarVisible checks for that.
        /// </summary>
        private static readonly FieldInfo s_barTimer = typeof(GUIHealthBar).GetField("m_showTimer",
            BindingFlags.Instance | BindingFlags.NonPublic);

        internal bool Alive
        {
            // False once OnDie has run, even if the Health component still reports alive, and
            // false before Setup has found a Health.
            get { return !m_dead && m_health != null && m_health.IsAlive(); }
        }

        internal bool Vulnerable
        {
            get { return m_vulnerable; }
        }

        internal float HornHeight
        {
            get { return Tuning.HornHeight; }
        }

        /// <summary>
        /// Must be called before AfterInit, which uses the components found here.
        /// </summary>
        internal void Setup(LabyrinthBoss boss, Maze maze, Room room)
        {
            m_boss = boss;
            m_maze = maze;
            m_room = room;
            m_player = GetComponent<Player>();
            m_move = GetComponent<PlayerMovement>();
            m_health = GetComponent<Health>();
            m_brain = GetComponent<AsterionBrain>();
            m_anim = GetComponent<exSpriteAnimation>();
            m_body = GetComponent<Rigidbody>();
            Patches.RegisterAsterion(this);
        }

        internal void AfterInit()
        {
            // A hit cap, and a flat multiplier on the damage resistance.
            m_health.SetMaxDamagePerHit(Tuning.MaxDamagePerHit);
            ValueModifierStack stack = new ValueModifierStack();
            stack.Add(new ValueModifier("BOSS", ValueModifier.eModifierType.MULTIPLY,
                SystemBalance.BossResistanceMultiplier, 128));
            m_health.ModifyDamageResistance(stack);

            // OnDie is the only handler that sets m_dead.
            m_player.CallbackOnDie += OnDie;

            // The health bar rides above her head.
            try
            {
                // Writes the offset field by name, and places the bar at the same offset right
                // away so it starts in position.
                Util.Set(m_player, "m_healthBarOffset", new Vector3(0f, HornHeight + 26f, -20f));
                GUIHealthBar bar = m_player.GetGUIHealthBar();
                if (bar != null)
                {
                    bar.SetHealthComponent(m_health);
                    bar.transform.position = transform.position + new Vector3(0f, HornHeight + 26f, -20f);
                }
            }
            catch (Exception e) { Util.WarnOnce("health bar", e); }

            // Faces her right with zero speed. m_lastGood is seeded so pathing has a fallback
            // before any cell check passes.
            m_brain.SetMove(Vector2.right, 0f);
            m_frozen = true;
            m_lastGood = Local(transform.position);
        }

        /// <summary>Give her her own bar, and hide the generic one once the boss bar
        /// is set.</summary>
        internal void SetBossBar(GUIHealthBar bar)
        {
            // Once a boss bar is set, ShownBar prefers it and LateUpdate stops positioning the
            // generic bar.
            m_bossBar = bar;
            GUIHealthBar generic = m_player.GetGUIHealthBar();
            if (bar != null && generic != null)
            {
                generic.SetForceHidden(true);
            }
        }

        private GUIHealthBar ShownBar
        {
            get { return m_bossBar != null ? m_bossBar : m_player.GetGUIHealthBar(); }
        }

        /// <summary>The encounter opener: the opening roar.</summary>
        internal void PlayIntroRoar()
        {
            if (!Alive)
            {
                return;
            }
            m_player.StartCutscene(Templates.Clips["Roar"], false, 0f);
            // The cutscene is ended after the clip length, but only if she is still in the
            // cutscene state, so a state entered in between is left alone.
            StartCoroutine(EndCutsceneAfter(Templates.Clips["Roar"].length));
        }

        private IEnumerator EndCutsceneAfter(float t)
        {
            yield return new WaitForSeconds(t);
            if (Alive && m_player.GetState() == Player.ePlayerState.StateCutscene)
            {
                m_player.EndCutscene();
            }
        }

        internal void StartFight()
        {
            // With Time.time at 100, a cleave may start at once, a charge at 102.5 and a slam at
            // 104, though the slam also needs phase 2.
            m_fighting = true;
            m_frozen = false;
            GUIHealthBar bar = ShownBar;
            if (bar != null)
            {
                bar.Show(false);
            }
            float now = Time.time;
            m_nextCharge = now + 2.5f;
            m_nextCleave = now;
            m_nextSlam = now + 4f;
        }

        internal void SetFrozen(bool frozen)
        {
            // Unfreezing restores nothing here; Think resumes on the next Update.
            m_frozen = frozen;
            if (frozen)
            {
                m_brain.SetMove(Vector2.zero, 0f);
                m_brain.RequestedAttack = -1;
                m_hornCharge = false;
            }
        }

        internal void OnHeroKilled()
        {
            // m_heroDead stops Think for good. Invincibility is tagged WON so it stays separate
            // from the roar tag.
            m_heroDead = true;
            m_frozen = true;
            m_brain.SetMove(Vector2.zero, 0f);
            m_brain.RequestedAttack = -1;
            m_hornCharge = false;
            if (Alive)
            {
                m_health.StartInvincibility("WON");
                StartCoroutine(Gloat());
            }
        }

        private IEnumerator Gloat()
        {
            // Waits for any charge or roar to finish, then pauses 0.8 s before the roar.
            while (m_busy)
            {
                yield return null;
            }
            yield return new WaitForSeconds(0.8f);
            if (Alive)
            {
                m_player.StartCutscene(Templates.Clips["Roar"], false, 0f);
                Util.PlaySound(Templates.SndGloat, transform);
            }
        }

        private Vector2 Local(Vector3 world)
        {
            // Drops z. For example, with the room at (100, 50, 5), the world point (130, 60, 2)
            // maps to (30, 10), and WorldFromLocal maps it back to (130, 60, 0).
            Vector3 o = m_room.transform.position;
            return new Vector2(world.x - o.x, world.y - o.y);
        }

        private Vector3 WorldFromLocal(Vector2 local)
        {
            Vector3 o = m_room.transform.position;
            return new Vector3(o.x + local.x, o.y + local.y, 0f);
        }

        private void Update()
        {
            if (m_player == null)
            {
                return;
            }
            KeepBarVisible();
            // The bar is still refreshed while she is frozen or the hero is dead; only the AI
            // stops.
            if (!Alive || !m_fighting || m_frozen || m_heroDead)
            {
                return;
            }
            try
            {
                // Exceptions are passed to Util.WarnOnce and swallowed, so Update keeps running on
                // later frames.
                Think();
            }
            catch (Exception e) { Util.WarnOnce("asterion think", e); }
        }

        // The bar hides on a timer, so the timer is kept topped up while she fights.
        private void KeepBarVisible()
        {
            if (!Alive || !m_fighting)
            {
                return;
            }
            GUIHealthBar bar = ShownBar;
            if (bar != null && s_barTimer != null)
            {
                // Sets the timer just past m_showTime every frame.
                s_barTimer.SetValue(bar, bar.m_showTime + 0.1f);
            }
        }

        // Keep her bar above her head, clamped below the top of the room's camera bounds.
        private void LateUpdate()
        {
            // Runs only for the generic bar; with a boss bar set, positioning is left to that bar.
            if (!Alive || m_room == null || m_bossBar != null)
            {
                return;
            }
            GUIHealthBar bar = m_player.GetGUIHealthBar();
            if (bar == null)
            {
                return;
            }
            // With the room at y 200, yMax 120 and HornHeight 20, the ceiling is 314. A boss at y
            // 300 would put the bar at 346, so it is clamped to 314.
            float ceil = m_room.transform.position.y + m_room.m_cameraBounds.yMax - 6f;
            Vector3 pos = transform.position;
            float y = Mathf.Min(pos.y + HornHeight + 26f, ceil);
            bar.transform.position = new Vector3(pos.x, y, bar.transform.position.z);
        }

        // Chase the hero through the maze: melee when close, charge when the hero is in the
        // open and in sight, otherwise follow the maze path.
        private void Think()
        {
            Player hero = Util.Hero();
            if (hero == null || hero.GetHealthComponent() == null || !hero.GetHealthComponent().IsAlive())
            {
                m_brain.SetMove(Vector2.zero, 0f);
                return;
            }
            // Busy frames are remembered so that the first free frame can mark when she became
            // free.
            if (m_busy)
            {
                m_wasBusy = true;
                return;
            }
            // A pending phase roar comes before everything else, and it starts here so it waits
            // for a free frame.
            if (m_pendingPhase > 0)
            {
                StartCoroutine(PhaseRoar(m_pendingPhase));
                m_pendingPhase = 0;
                return;
            }

            // A horn request is honored if she is free within 2.5 s of the request (or of
            // the end of whatever kept her busy when it came in) and the horn is still ridden.
            if (m_wasBusy)
            {
                m_wasBusy = false;
                m_freeSince = Time.time;
            }
            if (m_hornCharge)
            {
                m_hornCharge = false;
                // A request made while free at t=10 is honored until t=12.5. A request made while
                // busy, with her first free at t=14, is honored until t=16.5. The request is
                // consumed either way.
                float start = m_hornQueuedBusy ? m_freeSince : m_hornRequestTime;
                m_hornQueuedBusy = false;
                Station h = m_boss.Horn;
                if (Time.time - start < 2.5f && h != null && h.Ridden)
                {
                    // The direction comes from the horn trap's facing rotation around z, turned
                    // into a unit vector.
                    float ang = h.Trap.GetFaceRotation(-1).eulerAngles.z * Mathf.Deg2Rad;
                    m_hornChargeUsed = true;
                    StartCoroutine(Charge(new Vector2(Mathf.Cos(ang), Mathf.Sin(ang))));
                    return;
                }
            }

            int ci, cj;
            Vector2 here = Local(transform.position);
            m_maze.CellOf(here, out ci, out cj);
            // Only positions whose maze cell Fits become the fallback waypoint.
            if (m_maze.Fits(ci, cj))
            {
                m_lastGood = here;
            }

            Player.ePlayerState state = m_player.GetState();
            // Attacks and movement are skipped unless she is Idle or Running.
            bool controllable = state == Player.ePlayerState.Idle || state == Player.ePlayerState.Running;
            // Distances use points raised 10 and 8 units above the two positions. hpos keeps the
            // hero's feet for the line checks.
            Vector2 self = (Vector2)transform.position + new Vector2(0f, 10f);
            Vector2 tgt = (Vector2)hero.transform.position + new Vector2(0f, 8f);
            Vector2 diff = tgt - self;
            float dist = diff.magnitude;

            Station horn = m_boss.Horn;
            bool ridden = horn != null && horn.Ridden;
            Vector2 hpos = hero.transform.position;

            // RequestedAttack below zero means no attack is pending. The slam is tried before the
            // cleave and also pushes the next cleave 0.8 s later.
            if (controllable && m_brain.RequestedAttack < 0)
            {
                if (m_phase >= 2 && Time.time >= m_nextSlam && dist < Tuning.SlamRange && InReach(hpos))
                {
                    Face(diff);
                    m_brain.RequestedAttack = 1;
                    m_nextSlam = Time.time + Tuning.SlamCooldown;
                    m_nextCleave = Time.time + 0.8f;
                    SelfTest.Note("slam");
                    return;
                }
                if (Time.time >= m_nextCleave && dist < Tuning.CleaveRange && InReach(hpos))
                {
                    Face(diff);
                    m_brain.RequestedAttack = 0;
                    m_nextCleave = Time.time + Tuning.CleaveCooldown;
                    return;
                }
            }

            if (!controllable)
            {
                return;
            }

            // While the horn is ridden, its rider stick replaces charging and pathing, at a speed
            // equal to the stick's magnitude.
            if (ridden)
            {
                // The horn's rider input drives her movement.
                Vector2 rs = horn.RiderStick();
                m_brain.SetMove(rs, rs.magnitude);
                return;
            }

            // A charge needs the cooldown passed, a distance strictly between the two ranges, the
            // hero's cell FitsNear and a clear capsule path.
            if (Time.time >= m_nextCharge && dist > Tuning.ChargeRangeMin && dist < Tuning.ChargeRangeMax
                && HeroInOpen(hpos) && Clear(hpos))
            {
                StartCoroutine(Charge(diff.normalized));
                return;
            }

            Vector2 toWay = (Vector2)WorldFromLocal(m_waypoint) - (Vector2)transform.position;
            bool arrived = toWay.magnitude <= 1.5f;
            // arrived means within 1.5 units of the waypoint. inReach means the hero is within 18
            // units with a clear line.
            bool inReach = dist <= 18f && InReach(hpos);
            // She repaths every 0.25 s, or sooner once she has arrived and cannot reach the hero,
            // but no more often than every 0.05 s.
            if (Time.time >= m_nextPath
                || (arrived && !inReach && Time.time >= m_lastPath + 0.05f))
            {
                m_lastPath = Time.time;
                m_nextPath = Time.time + 0.25f;
                // With a clear path she heads straight for the hero. Otherwise she takes the
                // maze's next step, or falls back to m_lastGood if NextStep fails.
                if (Clear(hpos))
                {
                    m_waypoint = Local(hero.transform.position);
                }
                else
                {
                    Vector2 wp;
                    bool adjusted;
                    if (m_maze.NextStep(Local(transform.position), Local(hero.transform.position),
                        out wp, out adjusted))
                    {
                        m_waypoint = wp;
                    }
                    else
                    {
                        m_waypoint = m_lastGood;
                    }
                }
                // Recomputed so that the move below uses the new waypoint in the same frame.
                toWay = (Vector2)WorldFromLocal(m_waypoint) - (Vector2)transform.position;
            }
            // She walks at full speed toward a distant waypoint unless she can already reach the
            // hero; otherwise she stands still and faces the hero.
            if (toWay.magnitude > 1.5f && !inReach)
            {
                m_brain.SetMove(toWay, 1f);
            }
            else
            {
                Face(diff);
            }
        }

        private void Face(Vector2 dir)
        {
            // Zero speed, so she turns without moving.
            m_brain.SetMove(dir, 0f);
            m_move.SetDirection(dir.normalized);
        }

        private bool Clear(Vector2 targetFeet)
        {
            // A capsule swept from 2.5 units above her feet, 10 units wide across x with radius
            // 3.5. It returns true when nothing on layer mask 512 is hit, and when the target is
            // under 0.5 units away.
            Vector3 from = transform.position + new Vector3(0f, 2.5f, 0f);
            from.z = 0f;
            Vector3 to = new Vector3(targetFeet.x, targetFeet.y + 2.5f, 0f);
            Vector3 d = to - from;
            float len = d.magnitude;
            if (len < 0.5f)
            {
                return true;
            }
            float off = 5f;
            Vector3 a = from - new Vector3(off, 0f, 0f);
            Vector3 b = from + new Vector3(off, 0f, 0f);
            return !Physics.CapsuleCast(a, b, 3.5f, d / len, len, 512,
                QueryTriggerInteraction.Ignore);
        }

        private bool InReach(Vector2 heroFeet)
        {
            // A thin line, narrower than Clear's capsule, from 2.5 units above her feet to 0.5
            // units above the hero's.
            Vector3 from = new Vector3(transform.position.x, transform.position.y + 2.5f, 0f);
            Vector3 to = new Vector3(heroFeet.x, heroFeet.y + 0.5f, 0f);
            return !Physics.Linecast(from, to, 512, QueryTriggerInteraction.Ignore);
        }

        private bool HeroInOpen(Vector2 heroFeet)
        {
            int i, j;
            m_maze.CellOf(Local(new Vector3(heroFeet.x, heroFeet.y, 0f)), out i, out j);
            // Uses FitsNear on the hero's cell, which is a separate check from the Fits used for
            // her own position.
            return m_maze.FitsNear(i, j);
        }

        /// <summary>
        /// Ask for a horn charge; it is only queued when fromHorn is set.
        /// </summary>
        internal void RequestCharge(Vector2 dir, bool fromHorn)
        {
            // Ignored while dead, frozen or not fighting, and for directions shorter than 0.1
            // units.
            if (!Alive || m_frozen || !m_fighting || dir.sqrMagnitude < 0.01f)
            {
                return;
            }
            m_hornDir = dir.normalized;
            // A request with fromHorn false also cancels any pending horn charge.
            m_hornCharge = fromHorn;
            m_hornRequestTime = Time.time;
            m_hornQueuedBusy = m_busy;
        }

        /// <summary>Forget a pending horn request and clear the horn's attack cooldown
        /// override.</summary>
        private void DropHornRequest()
        {
            // Called from Stunned when she becomes vulnerable, so a queued horn charge cannot fire
            // after the stun.
            m_hornCharge = false;
            m_hornQueuedBusy = false;
            Station h = m_boss != null ? m_boss.Horn : null;
            if (h != null && h.Trap != null)
            {
                try { h.Trap.GetAttackComponent().SetAttackCooldownOverride(false); }
                catch (Exception e) { Util.WarnOnce("horn refund", e); }
            }
        }

        private IEnumerator Charge(Vector2 dir)
        {
            // Every exit path goes through EndCharge, which clears m_busy. The only exception is
            // OnDie, which stops all coroutines.
            m_busy = true;
            m_brain.RequestedAttack = -1;
            m_brain.SetMove(dir, 0f);
            m_move.SetDirection(dir);
            SelfTest.Note("charge windup");

            m_player.StartStatusAnimation(Templates.Clips["Paw"]);
            float ang = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            Util.SpawnFx(Templates.TelegraphFx, (Vector2)transform.position + new Vector2(0f, 4f) + dir * 10f, ang);
            float windup = Templates.Clips["Paw"].length;
            float t0 = Time.time;
            // The windup lasts one Paw clip and is checked every frame for death.
            while (Time.time - t0 < windup)
            {
                if (!Alive)
                {
                    EndCharge();
                    yield break;
                }
                yield return null;
            }

            // Phase three charges twice, re-aiming at the hero before the second dash.
            int charges = m_phase >= 3 ? 2 : 1;
            for (int n = 0; n < charges && Alive; n++)
            {
                if (n > 0)
                {
                    Player h = Util.Hero();
                    if (h == null)
                    {
                        break;
                    }
                    Vector2 d = (Vector2)h.transform.position - (Vector2)transform.position;
                    // The second dash is skipped if the hero is gone or within 1 unit.
                    if (d.sqrMagnitude < 1f)
                    {
                        break;
                    }
                    dir = d.normalized;
                    Face(dir);
                    m_player.StartStatusAnimation(Templates.Clips["Paw"]);
                    yield return new WaitForSeconds(0.45f);
                }

                bool wall = false;
                // A coroutine cannot return a value, so Dash reports a wall hit through this
                // callback.
                yield return StartCoroutine(Dash(dir, delegate (bool r) { wall = r; }));
                if (!Alive)
                {
                    EndCharge();
                    yield break;
                }
                // A wall hit leads into the stun and ends the charge, so no second dash follows.
                if (wall)
                {
                    Vector2 hit = (Vector2)transform.position + dir * 10f;
                    yield return StartCoroutine(Stunned(hit));
                    break;
                }
            }

            EndCharge();
            // The cooldown counts from the end of the charge, stun included.
            m_nextCharge = Time.time + (m_hornChargeUsed ? Tuning.HornChargeCooldown : Tuning.ChargeCooldown);
            m_hornChargeUsed = false;
        }

        private IEnumerator Dash(Vector2 dir, Action<bool> result)
        {
            m_player.StartStatusAnimation(Templates.Clips["Charge"]);
            // Collision animation is switched off for the dash and back on at its end.
            m_player.AnimCollideOff();
            // Phase three charges faster.
            float speed = Tuning.ChargeSpeedMult * (m_phase >= 3 ? Tuning.EnragedSpeedMult : 1f);
            m_move.SetSpeedMultiplier(speed);
            m_move.SetInputOverride(dir);

            // Reads the non-public m_attackDamageEffects list by name and spawns its entries at
            // index 1 and 3, so the list needs at least four entries.
            m_player.SpawnEffect(Util.Get<System.Collections.Generic.List<DamageEffectData>>(
                m_player, "m_attackDamageEffects")[1]);
            m_player.SpawnEffect(Util.Get<System.Collections.Generic.List<DamageEffectData>>(
                m_player, "m_attackDamageEffects")[3]);

            SelfTest.Note("charge");
            // Expected forward speed, used both for the look-ahead and for stall detection.
            float expected = Tuning.WalkSpeed * speed;
            float t = 0f;
            float nextPuff = 0f;
            int slowFrames = 0;
            bool hitWall = false;
            // Steps once per physics update, up to Tuning.ChargeMaxTime seconds.
            while (t < Tuning.ChargeMaxTime)
            {
                yield return new WaitForFixedUpdate();
                if (!Alive)
                {
                    break;
                }
                t += Time.fixedDeltaTime;
                if (t >= nextPuff)
                {
                    nextPuff = t + 0.1f;
                    Util.SpawnFx(Templates.SmokeFx, (Vector2)transform.position - dir * 8f, 0f);
                }
                Vector3 from = transform.position + new Vector3(0f, 2.5f, 0f);
                from.z = 0f;
                // Looks ahead 9 units plus one step of travel plus 2. For example, at an expected
                // speed of 100 with fixedDeltaTime 0.02, that is 13 units.
                float look = 9f + expected * Time.fixedDeltaTime + 2f;
                if (Physics.Raycast(from, new Vector3(dir.x, dir.y, 0f), look, 16777728,
                    QueryTriggerInteraction.Ignore))
                {
                    hitWall = true;
                    break;
                }
                Vector2 vel = m_body != null ? (Vector2)m_body.velocity : m_move.GetVelocity();
                // After 0.2 s, three consecutive steps with forward speed under 30% of expected
                // end the dash; at an expected speed of 100 the threshold is 30. A short capsule
                // cast, 4 units ahead, then decides whether the stall counts as a wall.
                if (t > 0.2f && Vector2.Dot(vel, dir) < expected * 0.3f)
                {
                    if (++slowFrames >= 3)
                    {
                        float r = 5f;
                        Vector3 c = transform.position + new Vector3(0f, 2.5f, 0f);
                        c.z = 0f;
                        hitWall = Physics.CapsuleCast(c - new Vector3(r, 0f, 0f), c + new Vector3(r, 0f, 0f),
                            3.6f, new Vector3(dir.x, dir.y, 0f), 4f, 16777728,
                            QueryTriggerInteraction.Ignore);
                        break;
                    }
                }
                else
                {
                    slowFrames = 0;
                }
            }

            // Overrides are reset here, and EndCharge resets them again later in Charge.
            m_move.ResetInputOverride();
            m_move.ResetSpeedMultiplier();
            m_move.Stop();
            m_player.AnimCollideOn();
            result(hitWall);
        }

        /// <summary>Wall impact: the impact animation, then stunned and vulnerable until
        /// she recovers.</summary>
        private IEnumerator Stunned(Vector2 hitPoint)
        {
            SelfTest.Note("wall impact -> stunned");
            Util.PlaySound(Templates.SndWallHit, transform);
            Util.PlaySound(Templates.SndRumble, transform);
            Util.SpawnFx(Templates.DustFx, hitPoint, 0f);
            Util.SpawnFx(Templates.DebrisFx, hitPoint, 0f);
            m_player.AnimShake3(0.4f);
            m_player.StartStatusAnimation(Templates.Clips["Impact"]);
            // She waits out the Impact clip before the stun, and no stun is applied if she died
            // meanwhile.
            yield return new WaitForSeconds(Templates.Clips["Impact"].length);
            if (!Alive)
            {
                yield break;
            }
            // The flag brackets only the Stun call.
            AllowStun = true;
            m_player.Stun(Tuning.StunTime, false);
            AllowStun = false;
            m_anim.Play(Templates.Clips["Stunned"]);

            m_health.AnimVulnerableOn();
            m_vulnerable = true;
            DropHornRequest();
            m_boss.OnAsterionVulnerable(true);
            // The vulnerable window ends on death, on leaving the Stunned state, or after 4.6 s.
            float t0 = Time.time;
            // She stays vulnerable until she leaves the Stunned state or 4.6 s pass, whichever
            // comes first. She is also released at once if she dies.
            while (Alive && m_player.GetState() == Player.ePlayerState.Stunned
                && Time.time - t0 < 4.6f)
            {
                yield return null;
            }
            // Vulnerability and the boss notification are cleared before the death check, so a
            // death during the stun still turns them off.
            m_vulnerable = false;
            m_health.AnimVulnerableOff();
            m_boss.OnAsterionVulnerable(false);
            if (!Alive)
            {
                yield break;
            }
            m_player.StartStatusAnimation(Templates.Clips["Recover"]);
            yield return new WaitForSeconds(Templates.Clips["Recover"].length);
        }

        private void EndCharge()
        {
            m_move.ResetInputOverride();
            m_move.ResetSpeedMultiplier();
            // The animation fixes only apply while she is alive. Only StateAnimation is ended
            // here, so a cutscene state is left in place.
            if (m_player != null && Alive)
            {
                m_player.AnimCollideOn();
                if (m_player.GetState() == Player.ePlayerState.StateAnimation)
                {
                    m_player.EndCutscene();
                }
            }
            m_vulnerable = false;
            m_busy = false;
        }

        private void OnDamaged(DamageInfo info)
        {
            if (m_dead || m_health == null)
            {
                return;
            }
            // Hurt sound, rate-limited so a burst of hits counts as one.
            if (Templates.SndHurt != null && info != null && info.m_source != null && info.m_source.m_sourcePlayer != null
                && (info.m_amount != 0f || info.m_status != null || info.m_stunTime > 0f)
                && Time.time - m_lastHurtSound >= HurtSoundGap)
            {
                m_lastHurtSound = Time.time;
                Util.PlaySound(Templates.SndHurt, transform);
            }

            // PhaseFloor is max health times (3 minus phase) thirds, plus the margin. With max 900
            // and margin 10, that is 610 in phase 1 and 310 in phase 2. While the boss settles a
            // phase, health below the floor is restored to it.
            float r = m_health.GetHealthRatio();
            // Phases change at 2/3 and 1/3 of max health. While the boss settles a phase,
            // her health is held at the current phase's floor.
            if (HoldingPhaseFloor && m_health.GetHealthCurrent() < PhaseFloor)
            {
                m_health.ChangeHealth(PhaseFloor);
                r = PhaseFloor / m_health.GetHealthMax();
            }
            // A ratio of 0.5 gives phase 2 and 0.3 gives phase 3. Exactly 2/3 counts as phase 2,
            // because the bounds are inclusive.
            int want = r <= 1f / 3f ? 3 : (r <= 2f / 3f ? 2 : 1);
            if (want > m_phase)
            {
                m_phase = want;
                m_pendingPhase = want;
                m_boss.OnPhase(want);
            }
            if (HoldingPhaseFloor)
            {
                // Caps each hit at the health left above the floor. For example, health 650 with
                // floor 610 gives a cap of 40, kept within 0.001 and the normal cap.
                m_health.SetMaxDamagePerHit(Mathf.Clamp(m_health.GetHealthCurrent() - PhaseFloor, 0.001f, Tuning.MaxDamagePerHit));
            }
        }

        private bool HoldingPhaseFloor
        {
            // Never holds in phase 3, which has no later floor.
            get { return m_boss != null && m_boss.PhaseSettling && m_phase < 3 && m_health != null; }
        }

        private float PhaseFloor
        {
            get { return m_health.GetHealthMax() * (3 - m_phase) / 3f + Tuning.PhaseFloorMargin; }
        }

        /// <summary>
        /// Restores the normal hit cap that OnDamaged lowers while a floor is held.
        /// </summary>
        internal void ReleasePhaseFloor()
        {
            if (m_health != null)
            {
                m_health.SetMaxDamagePerHit(Tuning.MaxDamagePerHit);
            }
        }

        private IEnumerator PhaseRoar(int phase)
        {
            m_busy = true;
            m_brain.SetMove(Vector2.zero, 0f);
            // She is invincible for the whole roar, under its own tag, so the WON invincibility is
            // untouched.
            m_health.StartInvincibility("roar");
            m_player.StartCutscene(Templates.Clips["Roar"], false, 0f);
            Util.PlaySound(Templates.SndGrowl, transform);
            yield return new WaitForSeconds(Templates.Clips["Roar"].length);
            m_health.StopInvincibility("roar");
            if (Alive && m_player.GetState() == Player.ePlayerState.StateCutscene)
            {
                m_player.EndCutscene();
            }
            if (phase >= 3)
            {
                // Phase 3 adds a red tint, and adds a tinter component if she has none.
                ColorTinterBase tint = GetComponent<ColorTinterBase>();
                if (tint == null)
                {
                    tint = gameObject.AddComponent<ColorTinterBase>();
                }
                tint.AddTint(new Color(0.9f, 0.15f, 0.1f, 0.28f));
            }
            // After a roar, a charge may start within 0.5 s.
            m_nextCharge = Mathf.Min(m_nextCharge, Time.time + 0.5f);
            m_busy = false;
        }

        private void OnDie(Player p, DamageInfo info)
        {
            // Guards against repeated death callbacks.
            if (m_dead)
            {
                return;
            }
            m_dead = true;
            m_vulnerable = false;
            // Stopping all coroutines skips EndCharge, so the movement overrides are reset here
            // directly.
            StopAllCoroutines();
            m_move.ResetInputOverride();
            m_move.ResetSpeedMultiplier();
            if (m_boss != null)
            {
                m_boss.OnAsterionKilled();
            }
        }

        // Scale her attack effects to her size as they spawn.
        private void MsgOnObjectSpawn(GameObject obj)
        {
            if (obj == null)
            {
                return;
            }
            float breadth = 0f;
            string name = obj.name;
            // Effects are matched by name prefix, compared ordinally.
            if (name.StartsWith(Templates.CleaveFx.name, StringComparison.Ordinal))
            {
                breadth = Tuning.CleaveScale;
            }
            else if (name.StartsWith(Templates.ChargeFx.name, StringComparison.Ordinal))
            {
                breadth = Tuning.ChargeScale;
            }
            else if (name.StartsWith(Templates.SlamFx.name, StringComparison.Ordinal))
            {
                breadth = Tuning.SlamScale;
            }
            if (breadth > 0f)
            {
                Vector3 s = obj.transform.localScale;
                // Keeps the sign of x, so facing is preserved, and treats zero as positive. For
                // example, (-1, 1, 1) with a breadth of 2 becomes (-2, 2, 1).
                obj.transform.localScale = new Vector3(
                    Mathf.Sign(s.x == 0f ? 1f : s.x) * breadth, breadth, 1f);
            }
        }

        private void OnDestroy()
        {
            // Pairs with the RegisterAsterion call in Setup.
            Patches.UnregisterAsterion(this);
        }
    }
}
