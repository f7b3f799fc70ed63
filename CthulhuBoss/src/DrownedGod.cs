/*
 * Runs a boss fight as a mode machine (Intro, Normal, Stare, Dream, Rearing, Over) advanced once
 * per frame by KitUpdate, which ticks the arena helpers, feeds the madness meter from the gaze and
 * the water, and then lets Think pick one action. Each action is a coroutine wrapped by
 * ActionShell, which catches its exceptions and clears m_acting when it ends. Madness thresholds
 * switch modes: 40 lets Think start the eyes-shut stare, and 80 forces the dream. A phase change
 * runs RearRoutine, which clears the arena, holds invincibility, changes the arena and then
 * resumes Normal. Every cooldown field is an absolute time on the boss's own clock, Now.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using ex2D;
using BossKit;

namespace CthulhuBoss
{
    // The Drowned God: a colossal boss who stands on his ring in a flooding temple. Two rules run the whole fight:
    // looking at him and standing in the water make the hero's madness climb, and a real blow breaks the look off.
    // At 40 madness he closes his eyes and his body opens to the blows; at 80 madness he forces a DREAM in which
    // only the real face among the false ones can be struck. Phase 2 spreads his wings and wakes the front
    // stations; phase 3 makes the water overflow and cracks the temple.
    public sealed class DrownedGod : KitBoss
    {
        /// <summary>
        /// Set in SpawnBodies; OnCleanup clears it only while it still points at this instance, so
        /// an older boss cannot wipe a newer one's entry.
        /// </summary>
        internal static DrownedGod Active;

        /// <summary>
        /// Rearing, Over and Intro stop KitUpdate before any decision; Dream and Stare change which
        /// actions Think allows and what GetVulnerable returns.
        /// </summary>
        internal enum Mode { Intro, Normal, Stare, Dream, Rearing, Over }

        internal Mode Current = Mode.Intro;
        /// <summary>
        /// The boss's own clock, advanced by Time.deltaTime at the top of each KitUpdate; all the
        /// ready, due and until fields below are compared against it.
        /// </summary>
        internal float Now;

        internal readonly Madness Mad = new Madness();
        internal Temple Temple;
        internal Strikes Strikes;
        internal Gaze Gaze;
        internal Dream Faces;
        internal Lies Lies;
        internal DrownedStations Traps;
        MadnessView m_view;

        // Height of the body above the room origin.
        const float BodyY = 44f;
        GodBody m_god;

        /// <summary>
        /// Handle of the running ActionShell; StopCoroutine skips its tail, so AbortAction and
        /// StopRoutines reset m_acting themselves.
        /// </summary>
        Coroutine m_action;
        /// <summary>
        /// True from RunAction until ActionShell ends; while set, Think starts nothing.
        /// </summary>
        bool m_acting;
        Coroutine m_rear;
        Coroutine m_gloat;
        /// <summary>
        /// Highest phase requested while already rearing; RearRoutine starts another rear for it
        /// when it finishes.
        /// </summary>
        int m_pendingPhase;
        /// <summary>
        /// Starts well in the past, so the very first hit plays its sound (Now 0 minus -10 gives
        /// 10, over the 0.25 gap).
        /// </summary>
        float m_lastHurt = -10f;

        /// <summary>
        /// Earliest time a new action may start; ActionShell and the dream set it 0.4 s ahead.
        /// </summary>
        float m_freeAt;
        float m_rakeReady;
        float m_handReady;
        float m_gazeDue;
        float m_eyesShutUntil;
        float m_dreamEnd;
        bool m_fightStarted;

        internal GameObject BodyObject { get { return m_god != null && m_god.Body != null ? m_god.Body.gameObject : null; } }

        // The health bar sits over his head.
        protected override Vector2 BarLocal { get { return new Vector2(0f, 102f); } }

        /// <summary>
        /// Builds every helper first, so each exists before any of them is built or spawned;
        /// Traps.Spawn must precede Lies.Attach because Attach reads Traps.Seat.
        /// </summary>
        protected override void BuildArena(Room room)
        {
            Temple = new Temple(this);
            Strikes = new Strikes(this);
            Gaze = new Gaze(this);
            Faces = new Dream(this);
            Lies = new Lies(this);
            Traps = new DrownedStations(this);
            m_view = new MadnessView(this);

            Temple.Build(room);
            Traps.Spawn();
            Lies.Attach(Traps.Seat);
            Lies.CreateReticle();
            m_view.Create();
        }

        protected override KitBody SpawnBodies(Room room)
        {
            // The god stands centred on his ring.
            var body = KitBodies.Spawn<KitBrain>(this, DrownedTemplates.BodyTemplate, new Vector2(0f, BodyY), "DrownedGod");
            // Passes a null hurt sound; OnGodDamaged picks and plays the hurt cue itself.
            body.SetHurtSound(null, 0.25f);
            body.RefuseStatuses = true;
            body.Damaged += OnGodDamaged;

            m_god = new GodBody(body, DrownedTemplates.Body);
            m_god.SetZone(GodBody.Zone.Chest, 0f, 0f, true);
            // A failure while drawing the wings is logged and swallowed, so the body is still
            // returned and the fight can run.
            try { m_god.AddWings(); }
            catch (Exception e) { Ctx.Log.Error("The wings could not be drawn (the fight goes on without them): " + e); }

            Active = this;
            Mad.Frozen = true; // the glance does not count before he wakes
            Mad.Set(0f, Now);
            return body;
        }

        /// <summary>
        /// The wake-up timeline runs about 3 s of game time. Every Act is guarded by Alive because
        /// the god can die during a wait. Madness unfreezes at 20 about 1.2 s in, and Release hands
        /// the body back at the end.
        /// </summary>
        protected override IEnumerator Intro()
        {
            Current = Mode.Intro;
            yield return WaitGameTime(0.6f);
            if (m_god != null && m_god.Alive) m_god.Act("DrownedAwaken", DrownedCues.Awaken);
            yield return WaitGameTime(0.6f);
            Mad.Frozen = false;
            Mad.Set(20f, Now); // waking up in front of someone is a glance
            m_view.Show(true);
            KitSelfTest.Note("glance: madness " + Mad.Value.ToString());

            yield return WaitGameTime(0.19999999f);
            if (m_god != null && m_god.Alive) m_god.Act("DrownedRoar", DrownedCues.Roar);
            yield return WaitGameTime(1.6f);
            if (m_god != null && m_god.Alive) m_god.Release();
        }

        /// <summary>
        /// Seeds the timers: the rake is ready at once, the hand 2 s later and the gaze 4 s later.
        /// Starting at Now = 3, a hand can come at 5 and a gaze at 7.
        /// </summary>
        protected override void OnFightStart()
        {
            m_fightStarted = true;
            Current = Mode.Normal;
            m_freeAt = Now;
            m_rakeReady = Now;
            m_handReady = Now + 2f;
            m_gazeDue = Now + 4f;
            m_eyesShutUntil = Now;
            m_view.Show(true);
        }

        protected override void KitUpdate()
        {
            float dt = Time.deltaTime;
            Now += dt;
            // Nothing runs until the body has been spawned.
            if (m_god == null) return;
            m_god.TickWings();

            // His facing is locked while the dream runs.
            m_god.LockFlip(Current == Mode.Dream);

            var hero = Util.Hero();
            // heroRoom stays null when the hero is missing or dead, and heroRoom.Value is read
            // only on paths guarded by alive.
            bool alive = hero != null && hero.GetHealthComponent() != null && hero.GetHealthComponent().IsAlive();
            Vector2? heroRoom = alive ? (Vector2?)RoomLocal(hero.transform.position) : null;

            // ---- the world: the temple, the faces, the reticle and the stations tick whatever the god is doing ----
            Temple.Tick(Now);
            Faces.Tick(Now, heroRoom);
            Lies.Tick(Now, dt);
            Traps.Tick(Now);

            // Strikes, the gaze, madness and decisions run only once the fight has started and the
            // god lives.
            if (!Fighting || !m_fightStarted || !m_god.Alive) return;

            Strikes.Tick(Now, heroRoom);

            // ---- the sight rules: looking and the water build the madness, the clean sign bleeds it ----
            bool seen = Gaze.Tick(Now, heroRoom ?? new Vector2(9999f, 9999f));
            m_god.KeepOnTrack(Arena.transform.position);

            if (alive)
            {
                // The rates add up: looking alone passes 40, the water alone 10, and both together
                // 50. Whether the hero stands in the clean sign is passed separately to Mad.Tick.
                float rate = 0f;
                if (seen) rate += 40f;                       // the long look
                if (Temple.InWater(heroRoom.Value, Now)) rate += 10f; // standing in the water
                Mad.Tick(dt, Now, rate, Temple.InCleanSign(heroRoom.Value));
            }

            // ---- decide what the god does next ----
            if (Current == Mode.Rearing || Current == Mode.Over || Current == Mode.Intro) return;

            // Checked before Think so the dream preempts whatever is running; BeginDream aborts
            // the action, including a stare.
            if (Current != Mode.Dream && Mad.Value >= 80f)
            {
                BeginDream();
                return;
            }

            // When the dream ends here, Current is Normal again and Think runs the Normal rules in
            // the same frame.
            if (Current == Mode.Dream)
            {
                if (Now >= m_dreamEnd) EndDream();
            }

            if (!alive) { m_god.Stop(); return; }

            Think(heroRoom.Value);
        }

        protected override void KitLateUpdate()
        {
            if (m_god != null) m_god.PlaceZone();
            if (m_view != null) m_view.Update(Mad, Util.Hero());
        }

        /// <summary>
        /// Starts at most one action per call, in priority order: the stare (madness at least 40
        /// and the eyes-shut cooldown over), the rake (hero in front), the gaze, then the hands.
        /// With madness at 45 and the cooldown over, he shuts his eyes even if a rake is ready.
        /// While not free, he only drifts toward the hero's x.
        /// </summary>
        void Think(Vector2 hero)
        {
            if (m_acting || !m_god.Alive) return;
            float godX = GodX;

            if (Current == Mode.Normal)
            {
                // Free needs both the short delay after the last action and the body itself to be
                // free.
                bool free = Now >= m_freeAt && m_god.Free;
                if (free)
                {
                    if (Mad.Value >= 40f && Now >= m_eyesShutUntil) { RunAction(StareRoutine()); return; }
                    if (Now >= m_rakeReady && InFrontZone(hero, godX)) { RunAction(RakeAction()); return; }
                    if (Now >= m_gazeDue) { RunAction(GazeAction(hero)); return; }
                    if (Now >= m_handReady) { RunAction(HandAction()); return; }
                }
                if (m_god.Free) m_god.Drift(godX, hero.x);
                return;
            }

            if (Current == Mode.Dream)
            {
                bool free = Now >= m_freeAt && m_god.Free;
                if (free)
                {
                    // In the dream he only rakes and plunges his hands; he never gazes or shuts his eyes.
                    if (Now >= m_rakeReady && InFrontZone(hero, godX)) { RunAction(RakeAction()); return; }
                    if (Now >= m_handReady) { RunAction(HandAction()); return; }
                }
                // In the dream he stands still instead of drifting.
                m_god.Stop();
            }
        }

        /// <summary>
        /// The god's x in room space, or 0 before the body exists.
        /// </summary>
        internal float GodX { get { return m_god != null && m_god.Body != null ? RoomLocal(m_god.WorldPos).x : 0f; } }

        static bool InFrontZone(Vector2 hero, float godX)
        {
            // The hero is in front when above y = -12 and within 70 units on x. With the god at x
            // = 0, a hero at (50, 0) is in front, but (80, 0) and (0, -20) are not.
            return hero.y > -12f && Mathf.Abs(hero.x - godX) <= 70f;
        }

        /// <summary>
        /// Hand cooldown is 5 s in phase 1, 4 s in phase 2 and 3.5 s from phase 3; phase 1 plunges
        /// one hand, later phases three; the gaze comes every 11 s in phase 1 and 9 s after.
        /// </summary>
        float HandCooldown { get { return Phase < 3 ? (Phase == 2 ? 4f : 5f) : 3.5f; } }
        int HandCount { get { return Phase < 2 ? 1 : 3; } }
        float GazeEvery { get { return Phase < 2 ? 11f : 9f; } }

        // Waits in game time: the countdown stands still while the system time is paused.
        static IEnumerable Pause(float seconds)
        {
            float left = seconds;
            // Yields a frame, then counts down only when the system time is not paused; zero or
            // negative seconds yield nothing. Callers splice it into their own iterators with
            // foreach.
            while (left > 0f) { yield return null; if (!SystemTime.Paused) left -= Time.deltaTime; }
        }

        // ------------------------------------------------ actions -----

        void RunAction(IEnumerator routine)
        {
            // m_acting is raised before the coroutine starts, so Think cannot start a second
            // action in between.
            m_acting = true;
            m_god.Stop();
            m_action = StartCoroutine(ActionShell(routine));
        }

        /// <summary>
        /// Steps the routine by hand because C# forbids a yield return inside a try that has a
        /// catch. The step is fetched inside the try and yielded outside it. If the routine throws,
        /// SafeRecover undoes its pose and the shell ends as if the action had finished.
        /// </summary>
        IEnumerator ActionShell(IEnumerator routine)
        {
            while (true)
            {
                object step;
                try
                {
                    if (!routine.MoveNext()) break;
                    step = routine.Current;
                }
                catch (Exception e)
                {
                    Ctx.Log.Error("A god action failed, the god returns to idle: " + e);
                    SafeRecover();
                    break;
                }
                yield return step;
            }
            m_acting = false;
            m_action = null;
            // Every finished or failed action leaves a 0.4 s gap before Think may start the next.
            m_freeAt = Now + 0.4f;
        }

        // Stops the running action and clears what it left behind.
        void AbortAction()
        {
            if (m_action != null) { StopCoroutine(m_action); m_action = null; }
            m_acting = false;
            Strikes.ClearArc();
            Gaze.ClearTelegraph();
            if (Current == Mode.Stare) { FaceUpState(); Current = Mode.Normal; }
        }

        void SafeRecover()
        {
            // The same cleanup as AbortAction plus Release, guarded so a failure here only logs
            // once under the key "recover".
            try { Strikes.ClearArc(); Gaze.ClearTelegraph(); if (Current == Mode.Stare) { FaceUpState(); Current = Mode.Normal; } m_god.Release(); }
            catch (Exception e) { Ctx.Log.WarnOnce("recover", e); }
        }

        /// <summary>
        /// An IEnumerable, so both RakeAction and StareRoutine can splice it in; it never releases
        /// the body, so callers must. Timeline: raise with telegraph, 0.7 s, sweep cue, 0.1 s,
        /// strike, 0.3 s, about 1.1 s in all. He turns to the hero only outside the dream, where
        /// his facing is locked.
        /// </summary>
        IEnumerable RakeSteps()
        {
            float godX = GodX;
            var hero = Util.Hero();
            if (hero != null && Current != Mode.Dream) m_god.Face(RoomLocal(hero.transform.position).x - godX);
            m_god.Act("DrownedRakeRaise", DrownedCues.RakeRaise);
            Strikes.RakeTelegraph(godX);
            foreach (var s in Pause(0.7f)) yield return s;

            m_god.Act("DrownedRakeSweep", DrownedCues.Rake);
            foreach (var s in Pause(0.1f)) yield return s;
            Strikes.RakeStrike(godX);
            // The cooldown counts from the strike, so no rake, inside a stare or not, can follow
            // for 3.5 s.
            m_rakeReady = Now + 3.5f;
            foreach (var s in Pause(0.3f)) yield return s;
        }

        IEnumerator RakeAction()
        {
            foreach (var s in RakeSteps()) yield return s;
            m_god.Release();
        }

        IEnumerator HandAction()
        {
            m_god.Act("DrownedHandPlunge", null);
            foreach (var s in Pause(0.5f)) yield return s;
            // The cooldown counts from the end of the 0.5 s plunge; in phase 2 the next hands are
            // due 4 s later, and three are queued.
            m_handReady = Now + HandCooldown;
            Strikes.QueueHands(HandCount, Now);
            m_god.Release();
        }

        IEnumerator GazeAction(Vector2 flarePoint)
        {
            // Set first, so the next gaze is scheduled from the start of this one.
            m_gazeDue = Now + GazeEvery;
            m_god.Act("DrownedGazeFlare", DrownedCues.Gaze);
            // Aims at the hero position taken when Think chose the action; the telegraph's end
            // matches the 0.8 s wait below, and the phase 3 flag is passed on.
            Gaze.Telegraph(flarePoint, Phase >= 3, Now + 0.8f);
            KitSelfTest.Note("gaze at " + flarePoint);
            foreach (var s in Pause(0.8f)) yield return s;
            m_god.Release();
        }

        // -------------------------------------------- the eyes shut -----
        // He shuts his eyes and his body opens to the blows. The pose holds while the madness stays high enough.

        void FaceDownState()
        {
            // Blows on the exposed face are multiplied by 4.5, or 6 from phase 3.
            m_god.SetVulnerableMult(Phase >= 3 ? 6f : 4.5f);
            m_god.SetZone(GodBody.Zone.Face, 0f, 0f, true);
            m_god.Body.HoldVulnerable = true;
        }

        void FaceUpState()
        {
            // Also clears Mad.FaceDown, so every path that ends the stare (its own tail,
            // AbortAction, RearRoutine) resets the madness side too.
            Mad.FaceDown = false;
            m_god.Body.HoldVulnerable = false;
            m_god.SetZone(GodBody.Zone.Chest, 0f, 0f, true);
        }

        /// <summary>
        /// Holds the eyes-shut pose for 5 s, or 4 s from phase 3, and ends early once madness falls
        /// below 40. It runs under RunAction, so m_acting stays raised throughout.
        /// </summary>
        IEnumerator StareRoutine()
        {
            Current = Mode.Stare;
            Mad.FaceDown = true;
            Gaze.FadeAll();
            float left = Phase >= 3 ? 4f : 5f;
            KitSelfTest.Note("stare start (madness " + Mad.Value.ToString("0") + ")");

            DrownedCues.Play(DrownedCues.Seeing, m_god.Transform);
            FaceDownState();
            m_god.Act("DrownedStareDown", DrownedCues.Stare);
            float down = 0.6f; // the loop starts once the stare-down has played
            bool looping = false;

            // Everything is timed with the game clock, so the pose does not run down while the game is paused.
            bool faceUpAlready = false;
            while (true)
            {
                yield return null;
                if (SystemTime.Paused) continue;
                float dt = Time.deltaTime;
                // The clock only drops inside this loop, so a rake spliced in below does not use
                // up stare time.
                left -= dt;
                if (!looping) { down -= dt; if (down <= 0f) { looping = true; m_god.Act("DrownedStareLoop", null); } }
                // Tested every unpaused frame, including during the 0.6 s stare-down.
                if (left <= 0f || Mad.Value < 40f) break;

                var hero = Util.Hero();
                // Without a hero, or before the loop animation starts, only the timers above run.
                if (!looping || hero == null) continue;

                // A rake breaks his pose for its hold; after it the pose comes back if the madness is still high.
                if (Mad.Value >= 60f && Now >= m_rakeReady && InFrontZone(RoomLocal(hero.transform.position), GodX))
                {
                    m_god.Body.HoldVulnerable = false;
                    m_god.SetZone(GodBody.Zone.Chest, 0f, 0f, true);
                    KitSelfTest.Note("stare paused for a rake");
                    foreach (var s in RakeSteps()) yield return s;
                    // If the rake brought madness under 40, he leaves with the chest zone already
                    // set and skips the stare-up animation.
                    if (Mad.Value < 40f) { faceUpAlready = true; break; }
                    FaceDownState();
                    m_god.Act("DrownedStareDown", DrownedCues.Stare);
                    // Re-entering the pose replays the stare-down, so rakes stay blocked for
                    // another 0.6 s.
                    down = 0.6f;
                    looping = false;
                }
            }

            KitSelfTest.Note("stare end (madness " + Mad.Value.ToString("0") + ")");
            FaceUpState();
            if (!faceUpAlready)
            {
                m_god.Act("DrownedStareUp", null);
                foreach (var s in Pause(0.5f)) yield return s;
            }
            m_eyesShutUntil = Now + 3f; // he cannot shut his eyes again back to back
            Current = Mode.Normal;
            m_god.Release();
        }

        // ------------------------------------------------ the dream -----

        void BeginDream()
        {
            // Does nothing in the dream, while rearing or after the fight.
            if (Current == Mode.Dream || Current == Mode.Rearing || Current == Mode.Over) return;
            AbortAction();
            Gaze.FadeAll();
            Current = Mode.Dream;
            // Madness is pinned at 80 and frozen for the dream; a meter that climbed to 83 drops
            // back to 80.
            Mad.Set(80f, Now);
            Mad.Frozen = true;
            Mad.FaceDown = false;
            m_god.Stop();
            m_god.Release(); // the eyes-shut pose ends even if it was mid-flight

            Temple.SetDreamTint(true);
            DrownedCues.Play(DrownedCues.Dream, m_god.Transform);
            DrownedCues.Play(DrownedCues.FacesAppear, m_god.Transform);
            Faces.Begin(Now);

            m_god.SetVulnerableMult(3f);
            m_god.LockFlip(true);
            // In the dream the hit zone sits on the real face.
            m_god.SetZone(GodBody.Zone.DreamFace, Faces.SlotX(Faces.RealSlot), GodX, false);
            m_god.Body.HoldVulnerable = true;

            // What was half-formed is already hunting when the dream lands.
            Strikes.RaiseTelegraphs();
            Lies.RaiseTelegraphs();

            // The dream lasts 4 s, or 3 s from phase 3; KitUpdate ends it once Now passes this
            // time.
            m_dreamEnd = Now + (Phase >= 3 ? 3f : 4f);
            m_freeAt = Now + 0.4f;
        }

        internal void FacesRevealed()
        {
            // Only acts during the dream while the god lives; otherwise the call is ignored.
            if (Current == Mode.Dream && m_god != null && m_god.Alive)
            {
                m_god.SetZoneLive(true);
                KitSelfTest.Note("dream faces revealed");
            }
        }

        void EndDream()
        {
            // Madness restarts at 0, and the eyes-shut cooldown is cleared, so he may stare again
            // as soon as madness reaches 40.
            Faces.End(Now);
            Temple.SetDreamTint(false);
            m_god.Body.HoldVulnerable = false;
            m_god.SetZone(GodBody.Zone.Chest, 0f, 0f, true);
            m_god.LockFlip(false);
            Mad.Frozen = false;
            Mad.Set(0f, Now);
            DrownedCues.Play(DrownedCues.Wake, m_god.Transform);
            Current = Mode.Normal;
            m_eyesShutUntil = Now;
            KitSelfTest.Note("dream end");
        }

        // --------------------------------------- what the god answers with -----

        // A false face that was struck becomes a drowned hand under the hero instead.
        internal void FalseFaceBurst()
        {
            var hero = Util.Hero();
            // Does nothing when no hero is found.
            if (hero != null) Strikes.HandAt(RoomLocal(hero.transform.position), Now);
        }

        void OnGodDamaged(DamageInfo info)
        {
            // Ignores status damage and any hit that is not the hero's.
            if (info == null || info.m_isDamageFromStatus || !KitHealth.IsHeroHit(info)) return;
            if (Faces.Active) Faces.RealStruck(Now);

            // A real blow cut him: the look breaks off at once.
            if (Fighting && Current != Mode.Dream && Current != Mode.Rearing)
                Mad.Blow(Now);

            // The hurt sound plays at most once per beat.
            if (Now - m_lastHurt >= 0.25f)
            {
                m_lastHurt = Now;
                // Plays the hurt cue when his body is open and the veil cue otherwise. Hits at 1.0
                // s and 1.2 s make one sound; a third at 1.3 s plays again because 0.3 s has
                // passed.
                DrownedCues.Play(m_god != null && m_god.Body.HoldVulnerable ? DrownedCues.Hurt : DrownedCues.VeilHit, m_god != null ? m_god.Transform : transform);
            }
        }

        // A whisper reached the hero: the madness climbs.
        internal void WhisperOnHero()
        {
            // Ignored outside the fight and while rearing.
            if (!Fighting || Current == Mode.Rearing) return;
            // A rise of 14 can cross a threshold at once: from 30 to 44 lets Think start a stare
            // once he is free.
            Mad.Add(14f, Now);
            KitSelfTest.Note("whisper on hero (madness " + Mad.Value.ToString("0") + ")");
        }

        internal void SpawnWhisperPop(Vector2 at)
        {
            try
            {
                // The pop sits 18 units above the given point and is destroyed 0.05 s after its
                // clip ends; any failure is logged once under "whisper pop".
                var pop = Decals.Make(this, DrownedTemplates.Env, "DrownedWhisperPop", at + new Vector2(0f, 18f), exPlane.Anchor.MidCenter, -9f, null);
                Decals.Play(pop, DrownedTemplates.Env["DrownedWhisperPop"]);
                Destroy(pop.gameObject, DrownedTemplates.Env["DrownedWhisperPop"].length + 0.05f);
            }
            catch (Exception e) { Ctx.Log.WarnOnce("whisper pop", e); }
        }

        // ---------------------------------------------------- phases -----

        protected override void OnPhase(int phase)
        {
            if (Current == Mode.Over) return;
            // A phase that arrives mid-rear is kept as the highest pending; arriving at 3 during
            // the rear for 2 makes a second rear follow at once.
            if (Current == Mode.Rearing) { m_pendingPhase = Mathf.Max(m_pendingPhase, phase); return; }
            m_rear = StartCoroutine(RearRoutine(phase));
        }

        void ClearFightObjects(bool drainFloods)
        {
            // Passing false keeps the water, as on the hero's death.
            Strikes.ClearAll();
            Gaze.FadeAll();
            Lies.ClearAll();
            Traps.ClearPending();
            WhisperMark.PopAll(this);
            if (drainFloods) Temple.DrainAll(Now);
        }

        /// <summary>
        /// The rear takes 4.4 s of game time (0.8 + 1.4 + 0.6 + 1.6) under the "DrownedPhase"
        /// invincibility, with the stations suspended and madness frozen at 20.
        /// </summary>
        IEnumerator RearRoutine(int phase)
        {
            // Read before Current becomes Rearing, so the dream's faces and tint can still be
            // closed below.
            bool was_dream = Current == Mode.Dream;
            AbortAction();
            Current = Mode.Rearing;
            if (LifeHealth != null) LifeHealth.StartInvincibility("DrownedPhase");
            SetStationsSuspended(true);
            if (was_dream) { Faces.End(Now); Temple.SetDreamTint(false); }
            FaceUpState();

            ClearFightObjects(true);
            Temple.CleanseAll(Now);

            Mad.Frozen = false;
            Mad.Set(20f, Now);
            Mad.Frozen = true;
            KitSelfTest.Note("rear-up " + phase);

            m_god.Act("DrownedRearUp", DrownedCues.Rear);
            foreach (var s in Pause(0.8f)) yield return s;
            m_god.Act("DrownedRearLoop", null);
            // A failed arena change is logged and the rear continues, so the fight always returns
            // to Normal.
            try { ArenaChange(phase); }
            catch (Exception e) { Ctx.Log.Error("Phase " + phase + " arena change failed: " + e); }
            foreach (var s in Pause(1.4f)) yield return s;

            m_god.Act("DrownedRearDown", null);
            foreach (var s in Pause(0.6f)) yield return s;
            m_god.Act("DrownedRoar", DrownedCues.Roar);
            foreach (var s in Pause(1.6f)) yield return s;

            m_god.Release();
            if (LifeHealth != null) LifeHealth.StopInvincibility("DrownedPhase");
            SetStationsSuspended(false);
            Mad.Frozen = false;
            Current = Mode.Normal;
            // Timers restart short: a rake after 1.75 s, hands after half their cooldown, the gaze
            // after 3 s, and the eyes may shut at once.
            m_rakeReady = Now + 1.75f;
            m_handReady = Now + HandCooldown * 0.5f;
            m_gazeDue = Now + 3f;
            m_eyesShutUntil = Now;
            m_freeAt = Now + 0.4f;
            m_rear = null;

            if (m_pendingPhase > phase) { int next = m_pendingPhase; m_pendingPhase = 0; m_rear = StartCoroutine(RearRoutine(next)); }
        }

        void ArenaChange(int phase)
        {
            // Phase 2 spreads the wings and wakes the front stations; phase 3 and above flood and
            // crack both sides; other phases change nothing.
            if (phase == 2)
            {
                m_god.SpreadWings();
                Traps.WakeFront();
            }
            else if (phase >= 3)
            {
                Temple.StartOverflow();
                Temple.Crack(0);
                Temple.Crack(1);
            }
        }

        // ------------------------------------------------ death -----

        void StopRoutines()
        {
            // Stopped coroutines never run their tails, so each handle and m_acting is reset here.
            if (m_action != null) { StopCoroutine(m_action); m_action = null; }
            m_acting = false;
            if (m_rear != null) { StopCoroutine(m_rear); m_rear = null; }
            if (m_gloat != null) { StopCoroutine(m_gloat); m_gloat = null; }
        }

        /// <summary>
        /// Everything after StopRoutines runs in one guarded block, so one failing cleanup step
        /// skips the rest and is logged once under "dying cleanup".
        /// </summary>
        protected override void OnBossDying(DamageInfo info)
        {
            StopRoutines();
            Current = Mode.Over;
            Mad.Frozen = true;
            try
            {
                Faces.Clear();
                Temple.SetDreamTint(false);
                Temple.ClearGlow();
                ClearFightObjects(true);
                Lies.HideReticle();
                if (m_view != null) m_view.Show(false);
                if (m_god != null) { m_god.Body.HoldVulnerable = false; m_god.FoldWings(); }
            }
            catch (Exception e) { Ctx.Log.WarnOnce("dying cleanup", e); }
            KitSelfTest.Note("the god dies");
        }

        /// <summary>
        /// Unlike the boss's death, the floods stay, and he gloats only if he still lives. in_dream
        /// is read before Current becomes Over.
        /// </summary>
        protected override void OnHeroKilledKit(Player hero)
        {
            StopRoutines();
            bool in_dream = Current == Mode.Dream;
            Current = Mode.Over;
            Mad.Frozen = true;
            Mad.FaceDown = false;
            try
            {
                Faces.Clear();
                Temple.SetDreamTint(false);
                Temple.ClearGlow();
                ClearFightObjects(false);
                Lies.HideReticle();
                if (m_view != null) m_view.Show(false);
                // One short gloat while he still stands.
                if (m_god != null && m_god.Alive)
                {
                    m_god.Body.HoldVulnerable = false;
                    m_god.SetZone(GodBody.Zone.Chest, 0f, 0f, true);
                    m_gloat = StartCoroutine(Gloat());
                }
            }
            catch (Exception e) { Ctx.Log.WarnOnce("gloat", e); }
            if (in_dream) KitSelfTest.Note("hero killed in the Dream");
        }

        IEnumerator Gloat()
        {
            m_god.Act("DrownedRoar", DrownedCues.Roar);
            // The roar holds 1.6 s of game time before he settles into the idle pose, if he still
            // lives.
            foreach (var s in Pause(1.6f)) yield return s;
            if (m_god != null && m_god.Alive) m_god.Act("DrownedIdleSeeing", null);
            m_gloat = null;
        }

        protected override void OnFrozen(bool frozen)
        {
            // A freeze aborts the action, ends any dream and hides the meter and reticle; after
            // the fight it does nothing.
            if (frozen)
            {
                if (Current == Mode.Over) return; // nothing to stop after the fight
                bool was_dream = Current == Mode.Dream;
                AbortAction();
                if (was_dream) EndDream(); // a freeze ends the dream
                if (m_god != null) { m_god.Stop(); m_god.Release(); }
                if (m_view != null) m_view.Show(false);
                Lies.HideReticle();
            }
            else if (m_view != null && Current != Mode.Over && m_fightStarted)
            {
                // Unfreezing shows the meter again only while the fight runs; the reticle is not
                // shown again here.
                m_view.Show(true);
            }
        }

        // ------------------------------------------------ lifecycle -----

        protected override void OnCleanup()
        {
            // A failure while tearing down the view or faces is logged once, and Active is still
            // cleared below.
            try { if (m_view != null) m_view.Destroy(); if (Faces != null) Faces.Clear(); }
            catch (Exception e) { Ctx.Log.WarnOnce("cleanup", e); }
            if (Active == this) Active = null;
        }

        // He is open in the dream and while his eyes are shut; a bot hero may also strike him in the normal mode.
        public override bool GetVulnerable()
        {
            if (!Fighting || m_god == null || !m_god.Alive) return false;
            // In a stare, he is open only while HoldVulnerable is set, so a rake's break inside
            // the stare closes him.
            if (Current == Mode.Dream || (Current == Mode.Stare && m_god.Body.HoldVulnerable)) return true;
            var player = SystemLevel.GetHeroPlayerData();
            return Current == Mode.Normal && player != null && player.IsBot;
        }

        protected override Vector2 BotTarget()
        {
            // Returns a point 14 units below his body height at his x, or the face target from the
            // dream helper while dreaming, converted to world space; a dead god gives the boss's
            // own position.
            if (m_god == null || !m_god.Alive) return transform.position;
            float godX = GodX;
            Vector2 local;
            if (Current == Mode.Dream) local = Faces.BotTargetLocal();
            else if (Current == Mode.Stare) local = new Vector2(godX, BodyY - 14f);
            else local = new Vector2(godX, BodyY - 14f);
            return World(local);
        }
    }
}
