/*
 * Runs a boss fight in which a king rides a rail cart. The hero lights a knot on the cart's fuse,
 * the blast throws the king off, he lands dazed, walks back and climbs aboard again. A King state
 * chosen in KitUpdate picks a per-state update, while SeatDrive, set as the body's velocity
 * override, moves the body each physics step toward where that state wants it. Cart events,
 * animation events (OnEvLob, OnEvThrow and the rest), the gallows hook and four stations feed into
 * the same state, and bot rules read it back. Phase changes set cart speed and tint and start an
 * invincible beat that ends when the king remounts. The health delegates installed in SpawnBodies
 * are cleared in OnCleanup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using UnityEngine;
using BossKit;
using GoblinKingBoss;

namespace GoblinKingBoss {

// ---- the boss -------------------------------------------------------------

public sealed class GrukkBoss : KitBoss {
    /// <summary>
    /// SetKing resets m_kingTime, so daze, denial and tantrum timers count from entry to the state.
    /// Intro and Seated count as seated. Dazed, Walking, Denied, Towed and Failsafe are open to
    /// blows. Arc, Climb, Intro and Dead refuse hits.
    /// </summary>
    internal enum King { Intro, Seated, Arc, Dazed, Walking, Denied, Towed, Climb, Failsafe, Beat, Dead }

    /// <summary>
    /// Null when the cart was never built; KitUpdate and SeatDrive then return early, so nothing
    /// here moves the king.
    /// </summary>
    private RailCart m_cart;
    /// <summary>
    /// Starts in Intro; OnFightStart moves to Seated once the fight begins.
    /// </summary>
    private King m_king = King.Intro;
    /// <summary>
    /// Seconds since the last SetKing, advanced by Time.deltaTime in KitUpdate.
    /// </summary>
    private float m_kingTime;
    /// <summary>
    /// Seated attacks start only once UnpausedTime passes this, which is set at fight start and
    /// again 0.5 s after each remount.
    /// </summary>
    private float m_armedAt;
    /// <summary>
    /// UnpausedTime values before which the lob, swat and slap may not start again.
    /// </summary>
    private float m_nextLob, m_nextSwat, m_nextSlap;
    /// <summary>
    /// The seat clip last applied by SyncSeatClip; it is nulled at the blast so the next sync
    /// always reapplies a clip.
    /// </summary>
    private exSpriteAnimClip m_seatClip;
    /// <summary>
    /// Keeps the phase-3 tint to a single application.
    /// </summary>
    private bool m_tinted;
    /// <summary>
    /// Largest seat error seen by Toward, reported to the self-test when the king dies.
    /// </summary>
    private float m_maxSeatErr;
    /// <summary>
    /// Count of seat-drive teleports, also reported at death.
    /// </summary>
    private int m_snaps;
    /// <summary>
    /// Last time a snap was logged; starting at -10 lets the first snap log at once.
    /// </summary>
    private float m_seatErrLogged = -10f;

    // Crown Mark.
    private UnityEngine.Vector2 m_lastMark;
    /// <summary>
    /// True only while m_lastMark holds a prediction from the current lit fuse; OnBlast reports the
    /// error and clears it.
    /// </summary>
    private bool m_markValid;
    /// <summary>
    /// Makes CheckPoly run once per boss instance even if the arena is built again.
    /// </summary>
    private bool m_polyChecked;

    // Windup cues, cut short when an attack is interrupted.
    private bool m_lobPending;
    /// <summary>
    /// Windup sounds held while an attack winds up. Each animation event nulls its cue, so
    /// CutWindups later stops only cues still winding up.
    /// </summary>
    private HeldCue m_lobCue, m_swatCue, m_slapCue;

    // Knot contact evidence.
    internal bool KnotsProven;
    /// <summary>
    /// Seconds the king has sat on a fresh fuse while knots were lightable. It is one of the two
    /// thresholds for the knot fallback.
    /// </summary>
    private float m_dryClock;
    // After enough dry fuse time and blows with no knot proof, blows on the seated king
    // light the nearest knot instead.
    private int m_fallbackHits;
    /// <summary>
    /// Once set, it stays open until BuildArena runs again, and every counted blow lights a knot.
    /// </summary>
    private bool m_fallbackOpen;

    // Aftermath.
    private bool m_dark;

    // Arc animation.
    private float m_arcClock;
    /// <summary>
    /// Start point and predicted landing of the blast arc, which SeatDrive lerps between.
    /// </summary>
    private UnityEngine.Vector2 m_arcFrom, m_arcTo;

    // Climb.
    private float m_climbClock;
    /// <summary>
    /// Where the climb began; SeatDrive lerps from here to the cart's current seat.
    /// </summary>
    private UnityEngine.Vector2 m_climbFrom;

    // Beat (terminal phase).
    private bool m_beat, m_pendingBeat, m_beatWhistled, m_beatFetched;
    /// <summary>
    /// m_beatStep is 0 during the tantrum and 1 once the king walks to the cart. m_beatPhase is the
    /// phase that started the beat; from phase 3 it also reverses the cart.
    /// </summary>
    private int m_beatStep, m_beatPhase;
    /// <summary>
    /// Items thrown in the tantrum. ThrowsOut scans them to hold the cutscene while any is still
    /// flying.
    /// </summary>
    private readonly List<GrukkThrown> m_throws = new List<GrukkThrown>();

    // Onfoot limit failsafe.
    private float m_onFootClock, m_onFootLimit = Tuning.OnFootLimitP1;

    // Walking pass check.
    private float m_nextPlan;
    /// <summary>
    /// While UnpausedTime is before this, RefreshGoal passes the remaining seconds of the denial to
    /// the planner.
    /// </summary>
    private float m_deniedUntil;
    /// <summary>
    /// After a denial the king does not try the step again onto a moving cart until he is more than
    /// 16 units from its rear.
    /// </summary>
    private bool m_passDenied;
    /// <summary>
    /// Catch point written by RefreshGoal; WalkTo heads here and bots aim along it.
    /// </summary>
    private UnityEngine.Vector2 m_goal;

    // Remount.
    private float m_remountS, m_remountStart, m_whistleUntil;

    // The tow.
    private UnityEngine.Vector2 m_towDir;
    /// <summary>
    /// Tow distance still to cover. TowStep lowers it each physics step, and zero ends the tow.
    /// </summary>
    private float m_towLeft;
    /// <summary>
    /// The hook now holding the king, released by EndTow and StartFailsafe.
    /// </summary>
    private GrukkHook m_hook;
    /// <summary>
    /// Rounded and compared approximately, so the sprite offset is written only when it changes.
    /// </summary>
    private float m_arcOffset;          // the blast's hop, drawn on the king's sprite rather than his body
    /// <summary>
    /// SetBarging returns early when the value is unchanged, so calling it every frame does not
    /// touch the collider.
    /// </summary>
    private bool m_barging;             // collider off while barging to the seat

    // Stations.
    private KitStation m_towerA, m_towerB, m_brake, m_gallows;
    /// <summary>
    /// Cooldown gauges parented to the two towers, refreshed in late update.
    /// </summary>
    private exSprite m_gaugeA, m_gaugeB;
    /// <summary>
    /// True once tower B shows its grey clip, so DormantLook(false) restores the state machine only
    /// after grey was applied.
    /// </summary>
    private bool m_towerBGrey;
    /// <summary>
    /// Asks UpdateDormantLook to grey tower B after m_lateFrames reaches 2.
    /// </summary>
    private bool m_wantGrey;
    /// <summary>
    /// Late updates counted toward the delayed grey.
    /// </summary>
    private int m_lateFrames;

    /// <summary>
    /// A red tint whose alpha comes from Tuning, used on both the king and the cart from phase 3.
    /// </summary>
    private static readonly Color Phase3Tint = new Color(0.85f, 0.1f, 0.05f, Tuning.PhaseTintAlpha);
    /// <summary>
    /// Reflection handle for PropTrap's private indicator field. StationsDark checks it for null
    /// before reading, in case the field is absent.
    /// </summary>
    private static readonly FieldInfo s_actionableIndicator =
        typeof(PropTrap).GetField("m_actionableIndicator", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Intro counts as seated, so a hero death during the intro takes the seated branch in
    /// OnHeroKilledKit.
    /// </summary>
    internal bool Seated { get { return m_king == King.Seated || m_king == King.Intro; } }
    /// <summary>
    /// Gates OnKnotHit, the dry clock and the knot fallback: knots light only for a seated king in
    /// the fight and outside the beat.
    /// </summary>
    internal bool KnotsLightable {
        get { return m_king == King.Seated && Fighting && !m_beat; }
    }
    /// <summary>
    /// Z of the king's body, or 0 with no body.
    /// </summary>
    internal float BodyZ { get { return LifeBody != null ? LifeBody.transform.position.z : 0f; } }
    /// <summary>
    /// All planning here works in room-local coordinates; World converts them back.
    /// </summary>
    internal UnityEngine.Vector2 KingLocal {
        get { return LifeBody != null ? RoomLocal(LifeBody.transform.position) : UnityEngine.Vector2.zero; }
    }

    /// <summary>
    /// Gives false and a zero point when the hero is missing, has no health component or is dead.
    /// Callers skip hero-based steps or use another point.
    /// </summary>
    internal bool HeroLocal(out UnityEngine.Vector2 p) {
        Player hero = Util.Hero();
        if (hero == null || hero.GetHealthComponent() == null || !hero.GetHealthComponent().IsAlive()) {
            p = UnityEngine.Vector2.zero;
            return false;
        }
        p = RoomLocal(hero.transform.position);
        return true;
    }

    /// <summary>
    /// Phase 1 (or below) gives CruiseP1, phase 2 gives CruiseP2, and any phase of 3 or more gives
    /// CruiseP3.
    /// </summary>
    private static float CruiseFor(int phase) { return phase >= 3 ? Tuning.CruiseP3 : (phase == 2 ? Tuning.CruiseP2 : Tuning.CruiseP1); }
    /// <summary>
    /// Phases 1 and 2 share one spark speed; phase 3 and up use the faster set.
    /// </summary>
    private static float SparkFor(int phase) { return phase >= 3 ? Tuning.SparkSpeedP3 : Tuning.SparkSpeedP12; }
    /// <summary>
    /// The on-foot time budget per phase, read when the king lands in UpdateArc.
    /// </summary>
    private static float OnFootLimitFor(int phase) { return phase >= 3 ? Tuning.OnFootLimitP3 : (phase == 2 ? Tuning.OnFootLimitP2 : Tuning.OnFootLimitP1); }

    // ---- room -------------------------------------------------------------

    protected override void BuildArena(Room room) {
        // Knot evidence and the fallback reset with each build of the arena.
        KnotsProven = false;
        m_dryClock = 0f;
        m_fallbackHits = 0;
        m_fallbackOpen = false;
        KitArt.Sheet env = Templates.Env.Sheet;

        // Decals: the rails, the straw and the loot, drawn at fixed depths.
        Decal(room, env, "GrukkRails", 0, Tuning.RailsCentre, exPlane.Anchor.MidCenter, Tuning.ZRails);
        Decal(room, env, "GrukkStraw", 0, Tuning.StrawTop, exPlane.Anchor.MidCenter, Tuning.ZStraw);
        Decal(room, env, "GrukkStraw", 1, Tuning.StrawBottom, exPlane.Anchor.MidCenter, Tuning.ZStraw);
        Decal(room, env, "GrukkLoot", 2, new UnityEngine.Vector2(70f, -22f), exPlane.Anchor.BotCenter, 5.8f);
        Decal(room, env, "GrukkLoot", 2, new UnityEngine.Vector2(-66f, -20f), exPlane.Anchor.BotCenter, 5.8f);
        // These three loot props keep the depth CreateSprite gives them; only the Decal calls
        // force a z.
        KitArt.CreateSprite(room.transform, env, "GrukkLoot", 0, World(new UnityEngine.Vector2(80f, -9f)), exPlane.Anchor.BotCenter, true, 0f);
        KitArt.CreateSprite(room.transform, env, "GrukkLoot", 1, World(new UnityEngine.Vector2(94f, -20f)), exPlane.Anchor.BotCenter, true, 0f);
        KitArt.CreateSprite(room.transform, env, "GrukkLoot", 1, World(new UnityEngine.Vector2(-98f, -18f)), exPlane.Anchor.BotCenter, true, 0f);

        // The cart.
        m_cart = RailCart.Create(this, room, Tuning.IntroStartS, 1, Tuning.CruiseP1);
        // Blasts, halts and douses from the cart drive the king's state through these handlers.
        m_cart.Blasted += OnBlast;
        m_cart.Halted += OnCartHalted;
        m_cart.Doused += OnDoused;

        // CheckPoly runs after stations and decals and only once per instance.
        BuildStations(room);
        CheckPoly(room);
    }

    private void Decal(Room room, KitArt.Sheet sheet, string key, int frame, UnityEngine.Vector2 local,
        exPlane.Anchor anchor, float z) {
        // x and y come from World(local); only z is replaced.
        exSprite sprite = KitArt.CreateSprite(room.transform, sheet, key, frame, World(local), anchor, false, 0f);
        UnityEngine.Vector3 p = sprite.transform.position;
        sprite.transform.position = new UnityEngine.Vector3(p.x, p.y, z);
    }

    // Samples the arena on a grid and warns when the arena polygon and the room disagree.
    private void CheckPoly(Room room) {
        if (m_polyChecked) return;
        m_polyChecked = true;
        int bad = 0, total = 0;
        // The grid covers x from -136 to 136 and y from -64 to 48 in steps of 8, up to 35 × 15 =
        // 525 points. Points within 3 units of the polygon edge are skipped, since either answer
        // is plausible there.
        for (float x = -136f; x <= 136f; x += 8f) {
            for (float y = -64f; y <= 54f; y += 8f) {
                UnityEngine.Vector2 l = new UnityEngine.Vector2(x, y);
                if (Mathf.Abs(ArenaPoly.EdgeDist(l)) < 3f) continue;
                total++;
                if (ArenaPoly.Inside(l) != room.IsPointInRoom(World(l))) bad++;
            }
        }
        // The warning appears only on disagreement, but the self-test note is written either way.
        if (bad > 0) Ctx.Log.Warn("Grukk's arena polygon disagrees with the room at " + bad + " of " + total + " sample points");
        KitSelfTest.Note("arena polygon check: " + bad + " of " + total + " disagree");
    }

    // ---- body -------------------------------------------------------------

    protected override KitBody SpawnBodies(Room room) {
        // Spawned at the seat for the cart's current position, or at IntroStartS when there is no
        // cart.
        KitBody body = KitBodies.Spawn<GrukkBrain>(this, Templates.BodyTemplate,
            RailLine.Seat(m_cart != null ? m_cart.Sim.S : Tuning.IntroStartS), "Grukk");
        // Links the body's event component back to this boss so animation events reach the OnEv
        // methods.
        body.gameObject.AddComponent<GrukkBodyEvents>().Boss = this;
        body.SetHurtSound(Sfx.Get("GrukkHurt"), 0.25f);
        body.KeepInRoom = true;
        body.GuardStuns = true;
        body.RefuseStatuses = true;
        body.ScaleEffect(Templates.SwatFx, Tuning.SwatScale);
        body.ScaleEffect(Templates.SlapFx, Tuning.SlapScale);
        // With no cart the king spawns on foot in Walking. SeatDrive and the health delegates are
        // never installed, and KitUpdate returns early, so he stays put.
        if (m_cart == null) {
            Ctx.Log.Error("Grukk's cart was not built: he stands still and can be beaten where he stands");
            KitSelfTest.Note("no cart: Grukk stands open to blows");
            Forms.OnFoot(body);
            m_king = King.Walking;
            return body;
        }
        // These delegates are given to HealthRules and are cleared again in OnCleanup.
        HealthRules.Refuse = RefuseHits;
        HealthRules.OnFoot = OpenToBlows;
        HealthRules.Observe = ObserveHit;
        KitHealth.SetFilter(body.Health, HealthRules.Filter);
        // From here on SeatDrive, not only the brain, decides the body's velocity each physics
        // step.
        body.VelocityOverride = SeatDrive;
        Forms.Seated(body);
        m_seatClip = Templates.Body["GrukkSeatRoll"];
        m_king = King.Intro;
        m_cart.ArmRam(body.gameObject);
        return body;
    }

    /// <summary>
    /// Hits are refused in the arc, the climb, the intro, death and the whole beat.
    /// </summary>
    private bool RefuseHits() {
        return m_king == King.Arc || m_king == King.Climb || m_beat || m_king == King.Intro || m_king == King.Dead;
    }

    /// <summary>
    /// The on-foot states. The same set decides whether OnPhase starts the beat at once.
    /// </summary>
    private bool OpenToBlows() {
        return m_king == King.Dazed || m_king == King.Walking || m_king == King.Denied
            || m_king == King.Towed || m_king == King.Failsafe;
    }

    // ---- intro ------------------------------------------------------------

    protected override IEnumerator Intro() {
        // Without a cart the intro is a one-second wait.
        if (m_cart == null) {
            yield return WaitGameTime(1f);
            yield break;
        }
        // The cart rolls to its starting halt; the king settles in.
        m_cart.Sim.HaltAt(Tuning.IntroStopS, 44f);
        for (float t = 0f; m_cart.Sim.Mode == CartMode.Fetch && t < 3f; t += Time.deltaTime) yield return null;
        if (LifeBody != null && LifeBody.Alive) LifeBody.PlayStatus(Templates.Body["GrukkLurch"]);
        Sfx.Play("GrukkBrakeSkid", m_cart.transform);
        Sfx.Play("GrukkCackle", LifeBody != null ? LifeBody.transform : transform);
        yield return WaitGameTime(Tuning.IntroHold);
    }

    /// <summary>
    /// Starts the cart cruising at the phase speed on a fresh fuse and delays the first lob and
    /// swat by AttackArmDelay.
    /// </summary>
    protected override void OnFightStart() {
        if (m_cart == null || LifeBody == null) return;
        m_cart.Sim.Cruise = CruiseFor(Phase);
        m_cart.Sim.Mode = CartMode.Cruise;
        m_cart.Snuff(FuseState.Fresh, Tuning.FreshTime);
        m_armedAt = UnpausedTime + Tuning.AttackArmDelay;
        m_nextLob = m_armedAt;
        m_nextSwat = m_armedAt;
        SetKing(King.Seated);
    }

    /// <summary>
    /// Every state change goes through here except SpawnBodies and OnBossDying, which set m_king
    /// directly.
    /// </summary>
    private void SetKing(King k) {
        m_king = k;
        m_kingTime = 0f;
    }

    // ---- per-update: the body's place and the sprite follow ----------------

    protected override void KitUpdate() {
        // Station locks, deluge sounds and the state clock run on every frame with a cart and
        // body, even outside the fight.
        KitBody body = LifeBody;
        if (m_cart == null || body == null) return;
        float dt = Time.deltaTime;
        m_kingTime += dt;
        UpdateStationLocks();
        UpdateDelugeSounds();

        // The seat clip is kept in sync during the intro too, before Fighting is true.
        if (body.Alive && (m_king == King.Intro || m_king == King.Seated)) SyncSeatClip(body);

        // Everything below runs only while fighting with a living king.
        if (!Fighting || !body.Alive || m_king == King.Dead) return;

        Vector2 hero;
        bool heroAlive = HeroLocal(out hero);
        Vector2 king = KingLocal;
        // Timed brake and hook presses resolve before the state update, so a hook launched here
        // sees this frame's state.
        UpdateTimedPresses(king);

        // Failsafe and Beat share UpdateRemount, which branches on m_king itself.
        switch (m_king) {
        case King.Seated:   UpdateSeated(body, king, hero, heroAlive); break;
        case King.Arc:      UpdateArc(body); break;
        case King.Dazed:    UpdateDazed(body, dt); break;
        case King.Walking:  UpdateWalking(body, king, hero, heroAlive, dt); break;
        case King.Denied:   UpdateDenied(body, king, hero, heroAlive, dt); break;
        case King.Towed:    UpdateTowed(body, king, hero, heroAlive, dt); break;
        case King.Climb:    UpdateClimb(body); break;
        case King.Failsafe:
        case King.Beat:     UpdateRemount(body, king, hero, heroAlive); break;
        }
        // The mark and the brake idle clock update after the state update, every fighting frame.
        UpdateMark(hero);
        UpdateBrakeIdle();
    }

    /// <summary>
    /// Late update only adjusts looks: tower B grey, its depth, the gauges and the arc hop.
    /// </summary>
    protected override void KitLateUpdate() {
        UpdateDormantLook();
        UpdateTowerBDepth();
        UpdateGauges();
        UpdateArcSprite();
    }

    // The body's velocity is overridden so it arrives where it should be that frame.
    private UnityEngine.Vector3? SeatDrive() {
        // Uses fixedDeltaTime because the result is a physics velocity. The cases that return null
        // (Walking, Failsafe, the beat's walk) are those where WalkTo steers through the brain.
        KitBody body = LifeBody;
        if (body == null || m_cart == null || Arena == null) return null;
        float dt = Time.fixedDeltaTime;
        Vector2 king = KingLocal;
        switch (m_king) {
        case King.Intro:
        case King.Seated:
            return Toward(body, king, RailLine.Seat(m_cart.Sim.S), dt, true);
        case King.Arc:
            // The arc clock is advanced here in physics steps, not in KitUpdate; UpdateArc only
            // reads it to end the arc.
            m_arcClock += dt;
            float t = Mathf.Clamp01(m_arcClock / Tuning.ArcTime);
            return Toward(body, king, Vector2.Lerp(m_arcFrom, m_arcTo, t), dt, false);
        case King.Climb:
            m_climbClock += dt;
            // The climb target is the seat at the cart's current position, so the climb follows a
            // cart that is still rolling.
            float u = Mathf.Clamp01(m_climbClock / Tuning.ClimbTime);
            return Toward(body, king, Vector2.Lerp(m_climbFrom, RailLine.Seat(m_cart.Sim.S), u), dt, false);
        case King.Towed:
            return TowStep(king, dt);
        case King.Dazed:
        case King.Denied:
            // Dazed and denied kings are pinned in place.
            return Vector3.zero;
        case King.Beat:
            // During the tantrum the king is held still; once he starts walking to the cart the
            // brain moves him.
            if (m_beatStep != 0) return null;
            return Vector3.zero;
        case King.Dead:
            return Vector3.zero;
        }
        return null;
    }

    /// <summary>
    /// Returns the velocity that covers the gap in one step. For example, a gap of (2, 0) with dt
    /// 0.02 gives (100, 0). For the seat, a gap over 4 units teleports the body instead and returns
    /// zero, logging at most once a second.
    /// </summary>
    private UnityEngine.Vector3 Toward(KitBody body, Vector2 pos, Vector2 target, float dt, bool seat) {
        Vector2 delta = target - pos;
        float err = delta.magnitude;
        // Only seat driving feeds the maximum error reported at death.
        if (seat) m_maxSeatErr = Mathf.Max(m_maxSeatErr, err);
        if (err > 4f && seat) {
            Vector3 w = World(target);
            // The teleport keeps the body's own z.
            body.Body.position = new Vector3(w.x, w.y, body.transform.position.z);
            m_snaps++;
            if (UnpausedTime - m_seatErrLogged > 1f) {
                m_seatErrLogged = UnpausedTime;
                Ctx.Log.Info("Grukk's seat drive snapped (error " + err.ToString("0.0") + ", " + m_snaps + " snaps so far)");
            }
            return Vector3.zero;
        }
        return new Vector3(delta.x / dt, delta.y / dt, 0f);
    }

    private void UpdateSeated(KitBody body, Vector2 king, Vector2 hero, bool heroAlive) {
        // A spent fuse under a seated king is renewed with a one-time warning so he can be hurt
        // again.
        if (m_cart.Fuse.State == FuseState.Spent) {
            Ctx.Log.WarnOnce("grukk spent seated", "Grukk sat on a spent fuse; it was renewed");
            m_cart.Snuff(FuseState.Fresh, Tuning.FreshTime);
        }
        // A halted cart starts cruising again as soon as the king is seated.
        if (m_cart.Sim.Mode == CartMode.Halted) m_cart.Sim.Mode = CartMode.Cruise;

        // Dry-knot evidence: time on a fresh fuse the hero could have lit.
        if (m_cart.Fuse.State == FuseState.Fresh && KnotsLightable) m_dryClock += Time.deltaTime;

        bool lit = m_cart.Fuse.State == FuseState.Lit;
        if (!heroAlive) return;
        body.Brain.Face(hero - king);
        // The king still faces the hero, but no attack starts while the fuse is lit, before
        // arming, or while the cart fetches or is halted.
        if (lit || UnpausedTime < m_armedAt || m_cart.Sim.Mode == CartMode.Fetch || m_cart.Sim.Mode == CartMode.Halted) return;
        Player.ePlayerState st = body.Player.GetState();
        // Attacks start only from running or idle, never over another action.
        if (st != Player.ePlayerState.Running && st != Player.ePlayerState.Idle) return;

        // Splits the hero's offset from the cart's rail point into distance along the rail (lon)
        // and across it (lat). For example, with tangent (1, 0), a hero 10 ahead and 5 aside gives
        // lon 10 and lat 5.
        Vector2 tan, road = RailLine.At(m_cart.Sim.S, out tan);
        Vector2 side = new Vector2(-tan.y, tan.x);
        Vector2 d = hero - road;
        float lon = Mathf.Abs(Vector2.Dot(d, tan)), lat = Mathf.Abs(Vector2.Dot(d, side));

        // Inside the swat box the method returns even when the attack was refused, so a lob is
        // never tried on the same frame. The avoid marker goes 18 units out on the hero's side of
        // the rail.
        if (UnpausedTime >= m_nextSwat && lat <= Tuning.SwatAcross && lon <= Tuning.SwatAlong) {
            if (body.Brain.RequestAttack(0)) {
                m_nextSwat = UnpausedTime + Tuning.SwatCooldown;
                m_swatCue = Sfx.Keep("GrukkSwat", body.transform);
                Fx.Avoid(Arena, road + side * (Mathf.Sign(Vector2.Dot(d, side)) * 18f), 0.6f, body.gameObject);
            }
            return;
        }
        float dist = (hero - king).magnitude;
        // The lob only winds up here; OnEvLob releases it on the animation's release frame if
        // m_lobPending still holds.
        if (UnpausedTime >= m_nextLob && dist >= Tuning.LobMin && dist <= Tuning.LobMax) {
            body.PlayStatus(Templates.Body["GrukkLob"]);
            m_lobCue = Sfx.Keep("GrukkLob", body.transform);
            m_lobPending = true;
            // The cooldown depends on the phase: LobCooldown in phase 1 and the pair cooldowns
            // from phase 2.
            m_nextLob = UnpausedTime + (Phase >= 3 ? Tuning.LobPairCooldownP3 : Phase == 2 ? Tuning.LobPairCooldownP2 : Tuning.LobCooldown);
        }
    }

    private void SyncSeatClip(KitBody body) {
        // Panic while lit; the roll clip while the cart moves or when there is no SeatStop clip;
        // otherwise SeatStop. It is applied only when it differs from the last one.
        exSpriteAnimClip want = m_cart.Fuse.State == FuseState.Lit ? Templates.Body["GrukkPanic"]
            : (m_cart.Sim.Moving || Templates.SeatStop == null ? Templates.Body["GrukkSeatRoll"] : Templates.SeatStop);
        if (want != m_seatClip) {
            m_seatClip = want;
            Forms.SetIdleRun(body, want, want);
        }
    }

    /// <summary>
    /// Stops every windup cue still held; cues already released by their events are null by now.
    /// </summary>
    private void CutWindups() {
        Sfx.Cut(ref m_lobCue);
        Sfx.Cut(ref m_swatCue);
        Sfx.Cut(ref m_slapCue);
    }

    // The lob's release frame: aimed where the hero is heading, split in two from phase 2.
    internal void OnEvLob() {
        // The state is checked again at release: the lob is dropped if since the windup the king
        // left the seat, the fuse was lit or the fight ended. Errors are logged once instead of
        // passing to the animation event.
        try {
            if (!m_lobPending || m_king != King.Seated || m_cart.Fuse.State == FuseState.Lit || !Fighting) { Sfx.Cut(ref m_lobCue); return; }
            m_lobPending = false;
            Vector2 hero;
            if (!HeroLocal(out hero)) { Sfx.Cut(ref m_lobCue); return; }
            // The cue is let go rather than cut, so it plays out over the release.
            m_lobCue = null;
            Player player = Util.Hero();
            Vector2 vel = Vector2.zero;
            Rigidbody rb = (player != null) ? player.GetComponent<Rigidbody>() : null;
            if (rb != null) vel = (Vector2)rb.velocity;
            // Aims ahead of the hero by velocity times LobLeadTime, capped in length at
            // LobLeadCap. For example, velocity (100, 0), a lead time of 0.5 and a cap of 30 give
            // (30, 0).
            Vector2 lead = vel * Tuning.LobLeadTime;
            if (lead.magnitude > Tuning.LobLeadCap) lead = lead.normalized * Tuning.LobLeadCap;
            Vector2 king = KingLocal;
            // Lobs start from the king's hand height, LobHandY above his position.
            Vector2 origin = king + new Vector2(0f, Tuning.LobHandY);
            Vector2 target = ArenaPoly.ClampInside(hero + lead, Tuning.LobInset);
            if (Phase >= 2) {
                // Two lobs, splayed to either side of the aim.
                Vector2 axis = target - king;
                // The pair splays along the perpendicular to the king-to-target line, falling back
                // to the right vector when the target sits on the king.
                Vector2 perp = axis.sqrMagnitude > 0.01f ? new Vector2(-axis.y, axis.x).normalized : UnityEngine.Vector2.right;
                GrukkLobFlight.Launch(Arena, origin, ArenaPoly.ClampInside(target + perp * Tuning.LobPairSpread, Tuning.LobInset), LifeBody.gameObject);
                GrukkLobFlight.Launch(Arena, origin, ArenaPoly.ClampInside(target - perp * Tuning.LobPairSpread, Tuning.LobInset), LifeBody.gameObject);
            } else {
                GrukkLobFlight.Launch(Arena, origin, target, LifeBody.gameObject);
            }
        } catch (Exception ex) { Ctx.Log.WarnOnce("grukk lob event", ex); }
    }

    /// <summary>
    /// The swat and slap have landed, so their cues must no longer be cut.
    /// </summary>
    internal void OnEvSwat() { m_swatCue = null; }
    internal void OnEvSlap() { m_slapCue = null; }

    // A hit on a knot of the seated king's fresh fuse: the fuse catches and his attacks stop.
    internal void OnKnotHit(int i) {
        // Only a fresh fuse catches; hits on a lit or spent fuse, or outside KnotsLightable, do
        // nothing.
        if (!KnotsLightable || m_cart.Fuse.State != FuseState.Fresh) return;
        m_cart.Light(i, SparkFor(Phase));
        Sfx.Play("GrukkFuseLight", m_cart.transform);
        Sfx.Play("GrukkPanic", LifeBody != null ? LifeBody.transform : transform);
        m_lobPending = false;
        CutWindups();
        // A status animation in progress ends through EndAction. An attack in progress ends by
        // starting and then ending an empty cutscene.
        if (LifeBody != null) {
            Player.ePlayerState st = LifeBody.Player.GetState();
            LifeBody.Brain.Stop();
            if (st == Player.ePlayerState.StateAnimation) LifeBody.EndAction();
            else if (st == Player.ePlayerState.Attacking) { LifeBody.Player.StartCutscene(null, false); LifeBody.Player.EndCutscene(); }
        }
        // Index 0 is logged as far, 1 as middle, and any other as near.
        KitSelfTest.Note("lit knot " + (i == 0 ? "far" : i == 1 ? "middle" : "near") + " in phase " + Phase);
    }

    // Counts hero blows on the seated king while the fuse is fresh and no knot contact is
    // proven; once the fallback opens, each blow lights the knot nearest the hero.
    private void ObserveHit(DamageInfo info) {
        // Only positive, direct hero hits on a lightable seated king with a fresh fuse count, and
        // only while knots are unproven.
        if (KnotsProven || info == null || info.m_amount <= 0f || info.m_isDamageFromStatus || !KitHealth.IsHeroHit(info)
            || m_cart == null || !KnotsLightable || m_cart.Fuse.State != FuseState.Fresh) return;
        m_fallbackHits++;
        // Both thresholds must be met before the fallback opens: at least KnotFallbackHits blows
        // and KnotFallbackDry seconds of dry time. The blow that opens it also lights a knot.
        if (!m_fallbackOpen && (m_fallbackHits < Tuning.KnotFallbackHits || m_dryClock < Tuning.KnotFallbackDry)) return;
        if (!m_fallbackOpen) {
            m_fallbackOpen = true;
            Ctx.Log.Warn("No hero blow has reached a fuse knot after " + m_dryClock.ToString("0") + " s on a dry fuse and " + m_fallbackHits + " blows on the seated king: the knots' contact does not work here, so blows on the seated king light the nearest knot");
            KitSelfTest.Note("knot fallback opened (no hero blow reached a knot)");
        }
        Vector2 hero;
        if (!HeroLocal(out hero)) return;
        int nearest = 0;
        float best = float.MaxValue;
        // Picks the nearest of the three knots by squared distance; on a tie the lower index wins.
        for (int i = 0; i < 3; i++) {
            float d = (m_cart.KnotPoint(i) - hero).sqrMagnitude;
            if (d < best) { best = d; nearest = i; }
        }
        OnKnotHit(nearest);
    }

    private void OnDoused(int tower) {
        KitSelfTest.Note("doused by tower " + (tower == 0 ? "A" : "B"));
    }

    // ---- Crown Mark: the preview over the landing --------------------------

    private void UpdateMark(Vector2 hero) {
        // The mark is hidden whenever the fuse is not lit.
        if (m_cart.Fuse.State != FuseState.Lit) { m_cart.SetMark(false, Vector2.zero, false); return; }
        float dt = Time.fixedDeltaTime;
        float ttb = m_cart.Fuse.TimeToBlast;
        // Steps a copy of the cart forward by the fuse's remaining steps at the fixed step, then
        // predicts the landing from there. Under MarkFastBelow seconds the mark is drawn in its
        // fast form.
        CartSim at = m_cart.Sim.Steps(m_cart.Fuse.StepsToBlast(dt), dt);
        Vector2 mark = Landing.Predict(at.S, at.Dir, hero);
        m_lastMark = mark;
        m_markValid = true;
        m_cart.SetMark(true, mark, ttb < Tuning.MarkFastBelow);
    }

    // ---- phase effects ----------------------------------------------------

    private void OnCartHalted() {
        // A halt after death, a kill or a win stops the cart for good.
        if (m_king == King.Dead || Killed || Won) m_cart.Stop();
    }

    internal bool RamLive { get { return m_king != King.Dead && !Killed; } }

    /// <summary>
    /// On each phase: tower B loses its grey, the cruise speed updates, the tint is added once from
    /// phase 3, and the beat starts or waits.
    /// </summary>
    protected override void OnPhase(int phase) {
        if (m_towerB != null && !m_towerB.Dormant) DormantLook(m_towerB, false);
        if (m_cart != null) m_cart.Sim.Cruise = CruiseFor(phase);
        if (phase >= 3 && !m_tinted && LifeBody != null) {
            m_tinted = true;
            try {
                KitArt.AddTint(LifeBody.gameObject, Phase3Tint);
                if (m_cart != null) m_cart.Tint(Phase3Tint);
            } catch (Exception ex) { Ctx.Log.WarnOnce("grukk tint", ex); }
        }
        // The beat starts now if the king is on foot, otherwise once he is.
        if (m_cart == null || LifeBody == null) return;
        // If the king is seated, in the arc or in the climb, the beat waits in m_pendingBeat until
        // CommonFoot runs on foot.
        if (OpenToBlows()) StartBeat(phase);
        else m_pendingBeat = true;
    }

    protected override void OnBossDying(DamageInfo info) {
        // The previous state is kept only for the self-test note.
        King was = m_king;
        m_king = King.Dead;
        m_beat = false;
        CutWindups();
        EndTow();
        if (m_cart != null) {
            // A spent fuse with 999 s keeps knots from being lit again after death.
            m_cart.Snuff(FuseState.Spent, 999f);
            m_cart.SetMark(false, Vector2.zero, false);
            m_cart.SmokeHopper(1.2f);
            // A moving cart is asked to halt 8 units ahead at no less than speed 10; a still one
            // is stopped.
            if (m_cart.Sim.Moving) m_cart.Sim.HaltAt(m_cart.Sim.AheadOf(8f), Mathf.Max(10f, m_cart.Sim.V));
            else m_cart.Stop();
            m_cart.ShowEmpty = true;
        }
        Sfx.Play("GrukkDeath", LifeBody != null ? LifeBody.transform : transform);
        StationsDark();
        KitSelfTest.Note("killed while " + was + "; max seat error " + m_maxSeatErr.ToString("0.00") + ", snaps " + m_snaps);
    }

    /// <summary>
    /// Each station is greyed in its own try, so one failure leaves the others dark: its state
    /// animator is disabled, the grey clip is added if missing and played, and its indicators are
    /// hidden.
    /// </summary>
    private void StationsDark() {
        KitStation[] all = { m_towerA, m_towerB, m_brake, m_gallows };
        string[] names = { "GrukkTowerA", "GrukkTowerB", "GrukkBrake", "GrukkGallows" };
        for (int i = 0; i < all.Length; i++) {
            KitStation st = all[i];
            if (st == null) continue;
            try {
                if (st.States != null) st.States.enabled = false;
                exSpriteAnimation anim = st.GetComponent<exSpriteAnimation>();
                // names runs parallel to all, so the grey clip key is the station's name plus
                // "_greyedOut".
                exSpriteAnimClip dark = Templates.Env[names[i] + "_greyedOut"];
                if (anim != null && dark != null) {
                    if (anim.GetAnimation(dark.name) == null) { anim.AddAnimation(dark); }
                    anim.Play(dark);
                }
                if (st.Trap != null) {
                    UnityEngine.GameObject d = st.Trap.GetDirectionIndicator();
                    if (d != null) d.SetActive(false);
                    UnityEngine.GameObject a = s_actionableIndicator != null ? s_actionableIndicator.GetValue(st.Trap) as UnityEngine.GameObject : null;
                    if (a != null) a.SetActive(false);
                }
            } catch (Exception ex) { Ctx.Log.WarnOnce("grukk stations dark", ex); }
        }
        if (m_gaugeA != null) m_gaugeA.gameObject.SetActive(false);
        if (m_gaugeB != null) m_gaugeB.gameObject.SetActive(false);
        m_dark = true;
    }

    // ---- the hero falls ------------------------------------------------------

    protected override void OnHeroKilledKit(Player hero) {
        // When the hero dies, the tow ends, barging stops, the fuse is spent and the cart halts,
        // all as at the boss's death.
        EndTow();
        SetBarging(LifeBody, false);
        if (m_cart != null) {
            m_cart.Snuff(FuseState.Spent, 999f);
            m_cart.SetMark(false, Vector2.zero, false);
            if (m_cart.Sim.Moving) m_cart.Sim.HaltAt(m_cart.Sim.AheadOf(8f), Mathf.Max(10f, m_cart.Sim.V));
            else m_cart.Stop();
        }
        // A climb in progress ends with the king seated.
        if (m_king == King.Climb && m_cart != null && LifeBody != null && LifeBody.Alive) {
            Forms.Seated(LifeBody);
            LifeBody.EndAction();
            m_cart.ShowEmpty = false;
            m_seatClip = Templates.Body["GrukkSeatRoll"];
            if (m_beat) { m_beat = false; if (LifeHealth != null) LifeHealth.StopInvincibility("Beat"); }
            SetKing(King.Seated);
        }
        if (LifeBody != null && LifeBody.Alive) {
            LifeBody.Brain.Stop();
            // A seated king lurches and cackles; on foot, only a looping status is ended.
            if (Seated) {
                Sfx.Cut(ref m_lobCue);
                Sfx.Cut(ref m_swatCue);
                LifeBody.PlayStatus(Templates.Body["GrukkLurch"]);
            } else EndLoopingStatus(LifeBody);
            Sfx.Play("GrukkCackle", LifeBody.transform);
        }
    }

    // Ends an action whose current animation loops, since it would never end by itself.
    private static void EndLoopingStatus(KitBody body) {
        // Only a looping animation in the status state is ended; a finite one is left to run out.
        if (body.Player.GetState() != Player.ePlayerState.StateAnimation || body.Anim == null) return;
        exSpriteAnimState a = body.Anim.GetCurrentAnimation();
        if (a != null && a.wrapMode == WrapMode.Loop) body.EndAction();
    }

    /// <summary>
    /// Clears the delegates given to HealthRules in SpawnBodies, removes the health filter, and
    /// releases any hook.
    /// </summary>
    protected override void OnCleanup() {
        HealthRules.Refuse = null;
        HealthRules.OnFoot = null;
        HealthRules.Observe = null;
        if (LifeHealth != null) KitHealth.ClearFilter(LifeHealth);
        EndTow();
    }

    // ---- the gallows hook ----------------------------------------------------

    internal bool TowActive { get { return m_king == King.Towed; } }

    // The hook may catch the king only while he is on foot and no beat runs.
    internal bool CanBeHooked {
        // Towed is excluded, so a king already on the line cannot be hooked a second time.
        get { return Fighting && !m_beat && (m_king == King.Dazed || m_king == King.Walking || m_king == King.Denied); }
    }

    // ---- the blast -------------------------------------------------------------

    private void OnBlast(float sBlast) {
        // Blasts are ignored unless a living seated king is in the fight.
        KitBody body = LifeBody;
        if (body == null || !body.Alive || m_king != King.Seated || !Fighting) return;
        try {
            // The backfire appears 19 units behind the cart's current position on the rail.
            Vector2 backfireAt = RailLine.At(m_cart.Sim.Behind(19f));
            Fx.SpawnOwned(Templates.BackfireFx, World(backfireAt), 0f, body.gameObject, Templates.BackfireScale, null);
            Sfx.Play("GrukkBackfire", m_cart.transform);
            m_cart.SmokeHopper(2f);
            // The Crown Mark's error against the predicted landing goes to the self-test.
            Vector2 hero;
            Vector2 kingNow = KingLocal;
            // Without a hero, the landing is predicted from the king's own position.
            if (!HeroLocal(out hero)) hero = kingNow;
            Vector2 predicted = Landing.Predict(sBlast, m_cart.Sim.Dir, hero);
            // Reports how far the last Crown Mark lay from the landing used for the arc, or "none"
            // if no mark was shown.
            KitSelfTest.Note("blast in phase " + Phase + ": Crown Mark " + (m_markValid ? (m_lastMark - predicted).magnitude.ToString("0.0") : "none") + " from the landing");
            m_markValid = false;
            m_arcFrom = kingNow;
            m_arcTo = predicted;
            m_arcClock = 0f;
            m_lobPending = false;
            CutWindups();
            // The empty cart is drawn flipped to match the king's facing.
            m_cart.EmptyFlipped = body.transform.localScale.x < 0f;
            body.EndAction();
            body.Brain.Stop();
            Forms.OnFoot(body);
            m_seatClip = null;
            // From here SeatDrive carries the body from m_arcFrom to m_arcTo while the Unthroned
            // cutscene plays.
            body.PlayCutscene(Templates.Body["GrukkUnthroned"], true);
            Sfx.Play("GrukkUnthroned", body.transform);
            m_cart.ShowEmpty = true;
            SetKing(King.Arc);
        } catch (Exception ex) {
            // If the blast fails partway, a king still seated gets a fresh fuse.
            Ctx.Log.WarnOnce("grukk blast", ex);
            // A still-seated king gets a fresh fuse so he can be hurt again.
            if (m_king == King.Seated && m_cart != null) m_cart.Snuff(FuseState.Fresh, Tuning.FreshTime);
        }
    }

    // The arc lasts 0.7 s; then the king lands dazed.
    private void UpdateArc(KitBody body) {
        // m_arcClock advances in SeatDrive's physics steps. When it reaches ArcTime, the king is
        // stunned for DazeTime and the on-foot budget, denial memory and plan all restart.
        if (m_arcClock < Tuning.ArcTime) return;
        body.Stun(Tuning.DazeTime, Templates.Body["GrukkDazed"]);
        Sfx.Play("GrukkLand", body.transform);
        m_onFootClock = 0f;
        m_onFootLimit = OnFootLimitFor(Phase);
        m_deniedUntil = 0f;
        m_passDenied = false;
        m_nextPlan = 0f;
        // The planner is told the king cannot walk for DazeTime. Zeroing m_nextPlan just before
        // makes this replan run.
        RefreshGoal(KingLocal, Tuning.DazeTime);
        SetKing(King.Dazed);
    }

    // Replans the point where the walking king catches the cart, at most four times a second.
    private void RefreshGoal(Vector2 king, float walkDelay) {
        // Throttled by PlanEvery; callers zero m_nextPlan to force a fresh plan. The issued S is
        // discarded.
        if (m_cart == null || UnpausedTime < m_nextPlan) return;
        m_nextPlan = UnpausedTime + Tuning.PlanEvery;
        float sIssued;
        Planner.CatchPoint(king, m_cart.Sim, Mathf.Max(0f, m_deniedUntil - UnpausedTime), Mathf.Max(0f, walkDelay), out m_goal, out sIssued);
    }

    // The hop, drawn as an offset on the king's sprite alone.
    private void UpdateArcSprite() {
        KitBody body = LifeBody;
        if (body == null) return;
        exSprite sprite = body.GetComponent<exSprite>();
        if (sprite == null) return;
        float off = 0f;
        if (m_king == King.Arc) {
            float u = Mathf.Clamp01(m_arcClock / Tuning.ArcTime);
            // The height is 48·u·(1−u), rounded: 9 at u = 0.25 and a peak of 12 at u = 0.5.
            off = Mathf.Round(48f * u * (1f - u));
        }
        if (!Mathf.Approximately(off, m_arcOffset)) {
            m_arcOffset = off;
            sprite.offset = new Vector2(0f, off);
        }
    }

    // A pending beat and the onfoot limit are checked in every on-foot state.
    private bool CommonFoot(float dt) {
        // A pending beat comes before the on-foot limit. The clock runs through dazed, walking,
        // denied and towed and is reset only when the king lands from an arc.
        if (m_pendingBeat) { StartBeat(Phase); return true; }
        m_onFootClock += dt;
        if (m_onFootClock >= m_onFootLimit) { StartFailsafe(); return true; }
        return false;
    }

    private void UpdateDazed(KitBody body, float dt) {
        if (CommonFoot(dt)) return;
        // The walk delay shrinks as the daze runs: with DazeTime 2 and 0.5 s gone, the planner
        // gets 1.5.
        RefreshGoal(KingLocal, Tuning.DazeTime - m_kingTime);
        if (m_kingTime >= Tuning.DazeTime) { m_nextPlan = 0f; SetKing(King.Walking); }
    }

    private void UpdateWalking(KitBody body, Vector2 king, Vector2 hero, bool heroAlive, float dt) {
        if (CommonFoot(dt)) return;
        // The climb starts from the cart's rear point, within StepRadius.
        Vector2 rear = m_cart.RearPoint();
        float rd = (rear - king).magnitude;
        // At the cart's rear the king climbs aboard unless the step is blocked.
        if (rd <= Tuning.StepRadius) {
            // After a denial the step is retried only once the cart stops, or after the king has
            // moved more than 16 units away.
            if (!m_passDenied || !m_cart.Sim.Moving) {
                if (Planner.StepBlocked(king, rear, hero, heroAlive)) { Deny(body); return; }
                StartClimb(false);
                return;
            }
        } else if (rd > 16f) m_passDenied = false;
        Player.ePlayerState st = body.Player.GetState();
        if (st != Player.ePlayerState.Running && st != Player.ePlayerState.Idle) return;
        // A slap within range takes the frame instead of walking.
        if (TrySlap(body, king, hero, heroAlive)) return;
        RefreshGoal(king, 0f);
        WalkTo(body, king, m_goal, hero, heroAlive, rear);
    }

    private bool TrySlap(KitBody body, Vector2 king, Vector2 hero, bool heroAlive) {
        // The slap is attack 1 and needs a living hero within SlapRange and the cooldown passed.
        if (!heroAlive || UnpausedTime < m_nextSlap || (hero - king).magnitude > Tuning.SlapRange) return false;
        body.Brain.Face(hero - king);
        if (body.Brain.RequestAttack(1)) {
            m_nextSlap = UnpausedTime + Tuning.SlapCooldown;
            m_slapCue = Sfx.Keep("GrukkSlap", body.transform);
            return true;
        }
        return false;
    }

    private void WalkTo(KitBody body, Vector2 king, Vector2 goal, Vector2 hero, bool heroAlive, Vector2 faceWhenThere) {
        // Within 2 units of the goal the king stops and faces the given point, such as the cart's
        // rear.
        if ((goal - king).magnitude < 2f) { body.Brain.Stop(); body.Brain.Face(faceWhenThere - king); return; }
        // Steering around the hero applies only while the hero is alive. A near-zero result from
        // Guard stops the king.
        Vector2 intent = heroAlive ? Planner.Steer(king, goal, hero) : (goal - king).normalized;
        Vector2 dir = Planner.Guard(king, intent);
        if (dir.sqrMagnitude < 0.0001f) { body.Brain.Stop(); return; }
        body.Brain.SetMove(dir, 1f);
    }

    // ---- pass denied -----------------------------------------------------------

    private void Deny(KitBody body) {
        // A denial is remembered for DeniedMemory so plans account for it, and a shake plays if
        // that clip exists.
        Sfx.Play("GrukkStepDenied", body.transform);
        m_passDenied = true;
        m_deniedUntil = UnpausedTime + Tuning.DeniedMemory;
        body.Brain.Stop();
        if (Templates.DenyShake != null) {
            CutWindups();
            body.PlayStatus(Templates.DenyShake);
        }
        SetKing(King.Denied);
        KitSelfTest.Note("pass denied in phase " + Phase);
    }

    private void UpdateDenied(KitBody body, Vector2 king, Vector2 hero, bool heroAlive, float dt) {
        if (CommonFoot(dt)) return;
        if (heroAlive) body.Brain.Face(hero - king);
        // After DeniedHold the shake is ended, a replan is forced and the king walks again.
        if (m_kingTime >= Tuning.DeniedHold) {
            EndDenyShake(body);
            m_nextPlan = 0f;
            SetKing(King.Walking);
        }
    }

    /// <summary>
    /// Ends the action only if the shake is still the playing status animation.
    /// </summary>
    private static void EndDenyShake(KitBody body) {
        if (Templates.DenyShake != null && body.Player.GetState() == Player.ePlayerState.StateAnimation
            && body.Anim != null && body.Anim.IsPlaying(Templates.DenyShake.name)) body.EndAction();
    }

    // ---- the tow ------------------------------------------------------------------

    internal void OnHookCatch(GrukkHook hook) {
        KitBody body = LifeBody;
        // A hook arriving when the king cannot be hooked is released at once.
        if (!CanBeHooked || body == null || !body.Alive) {
            if (hook != null) hook.Release();
            return;
        }
        m_hook = hook;
        m_towLeft = Tuning.TowDist;
        Vector2 king = KingLocal;
        // The tow pulls toward the gallows, or to the left if the king stands on it.
        Vector2 away = Tuning.Gallows - king;
        m_towDir = away.sqrMagnitude > 0.01f ? away.normalized : UnityEngine.Vector2.left;
        body.Brain.Stop();
        CutWindups();
        body.PlayStatus(Templates.Body["GrukkTowed"]);
        body.Brain.Face(m_towDir);
        m_nextPlan = 0f;
        // Plans from where the tow should end, using the tow's remaining time as the walk delay.
        RefreshGoal(TowEnd(king), m_towLeft / Tuning.TowSpeed);
        SetKing(King.Towed);
        KitSelfTest.Note("gallows: Grukk hooked and towed in phase " + Phase);
    }

    // Pulls the king toward the gallows until the tow runs out, he nears the hero or the arena edge.
    private UnityEngine.Vector3 TowStep(Vector2 pos, float dt) {
        // Each physics step the king moves at TowSpeed along the tow direction and m_towLeft drops
        // by the distance covered. The tow ends early when the next point comes within 14 of the
        // hero while closing on him, or within 16 of the arena edge.
        if (m_towLeft <= 0f) return Vector3.zero;
        float dist = Tuning.TowSpeed * dt;
        Vector2 next = pos + m_towDir * dist;
        bool endedAtHero; Vector2 ph;
        // Approaching only counts if the step also brings the king closer, so a king already near
        // the hero can still be pulled away.
        endedAtHero = HeroLocal(out ph) && (next - ph).magnitude < 14f && (next - ph).magnitude < (pos - ph).magnitude;
        if (endedAtHero || ArenaPoly.EdgeDist(next) < 16f) { m_towLeft = 0f; return Vector3.zero; }
        m_towLeft -= dist;
        return new UnityEngine.Vector3(m_towDir.x * Tuning.TowSpeed, m_towDir.y * Tuning.TowSpeed, 0f);
    }

    private void UpdateTowed(KitBody body, Vector2 king, Vector2 hero, bool heroAlive, float dt) {
        if (CommonFoot(dt)) return;
        // The line snaps when the hero stands across it.
        if (heroAlive && ArenaPoly.SegDist(hero + new Vector2(0f, 8f), Tuning.Pulley, king + new Vector2(0f, 10f))
            <= Tuning.HookSnap) {
            Sfx.Play("GrukkHookSnap", body.transform);
            KitSelfTest.Note("gallows: the line snapped on the hero during the tow");
            EndTow();
            return;
        }
        // A used-up tow returns the king to walking through EndTow.
        if (m_towLeft <= 0f) { EndTow(); return; }
        RefreshGoal(TowEnd(king), m_towLeft / Tuning.TowSpeed);
    }

    // The end of the remaining tow, cut short before the hero and clamped inside the arena.
    private Vector2 TowEnd(Vector2 king) {
        // The tow end is cut to the room before the hero and pulled 16 units back inside the arena
        // toward the king.
        float left = Mathf.Max(0f, m_towLeft);
        Vector2 hero;
        if (HeroLocal(out hero)) left = Mathf.Min(left, TowRoomBeforeHero(king, hero));
        return ArenaPoly.ClampToward(king + m_towDir * left, king, 16f);
    }

    // How far the king can be pulled before coming within 14 units of the hero.
    private float TowRoomBeforeHero(Vector2 king, Vector2 hero) {
        // ahead is the hero's distance along the tow; clear is his squared distance off its line;
        // r = 196 = 14². For example, hero 20 ahead and 6 aside gives clear 36 and room 20 − √160
        // ≈ 7.35.
        Vector2 d = hero - king;
        float ahead = Vector2.Dot(d, m_towDir);
        // A hero behind the tow, or far off its line, never limits it.
        if (ahead <= 0f) return float.MaxValue;
        float clear = d.sqrMagnitude - ahead * ahead;
        float r = 196f;
        if (clear >= r) return float.MaxValue;
        return Mathf.Max(0f, ahead - Mathf.Sqrt(r - clear));
    }

    /// <summary>
    /// Only a towed king goes back to walking; any hook is released in every case.
    /// </summary>
    private void EndTow() {
        if (m_king == King.Towed) {
            if (LifeBody != null && LifeBody.Alive) LifeBody.EndAction();
            m_nextPlan = 0f;
            SetKing(King.Walking);
        }
        if (m_hook != null) { m_hook.Release(); m_hook = null; }
    }

    // ---- the climb aboard ----------------------------------------------------------

    private void StartClimb(bool barge) {
        // The climb starts from wherever the king stands; barge only changes the self-test note.
        KitBody body = LifeBody;
        SetBarging(body, false);
        body.Brain.Stop();
        CutWindups();
        body.PlayCutscene(Templates.Body["GrukkClimb"], true);
        m_climbFrom = KingLocal;
        m_climbClock = 0f;
        SetKing(King.Climb);
        if (barge) KitSelfTest.Note("barged aboard (" + (m_beat ? "beat" : "failsafe") + ")");
    }

    // While barging, the king's collider is off so he can pass through to the seat.
    private void SetBarging(KitBody body, bool on) {
        // Turning barging on disables the collider; off enables it again.
        if (m_barging == on || body == null) return;
        m_barging = on;
        Collider c = body.GetComponent<Collider>();
        if (c != null) c.enabled = !on;
    }

    /// <summary>
    /// At ClimbTime the king is seated on a fresh fuse, attacks arm after 0.5 s, and any beat ends
    /// with its invincibility.
    /// </summary>
    private void UpdateClimb(KitBody body) {
        if (m_climbClock < Tuning.ClimbTime) return;
        Forms.Seated(body);
        body.EndAction();
        m_cart.ShowEmpty = false;
        m_cart.Snuff(FuseState.Fresh, Tuning.FreshTime);
        m_seatClip = Templates.Body["GrukkSeatRoll"];
        Sfx.Play("GrukkCackle", body.transform);
        m_armedAt = UnpausedTime + 0.5f;
        // Max keeps any later cooldown already set, so a remount never shortens it.
        m_nextLob = Mathf.Max(m_nextLob, m_armedAt);
        m_nextSwat = Mathf.Max(m_nextSwat, m_armedAt);
        if (m_beat) {
            m_beat = false;
            if (LifeHealth != null) LifeHealth.StopInvincibility("Beat");
            KitSelfTest.Note("phase " + Phase + " begins seated");
        }
        // A cart left halted or fetching resumes cruising.
        if (m_cart.Sim.Mode == CartMode.Halted || m_cart.Sim.Mode == CartMode.Fetch)
            m_cart.Sim.Mode = CartMode.Cruise;
        SetKing(King.Seated);
        KitSelfTest.Note("remounted in phase " + Phase);
    }

    // ---- onfoot limit failsafe ---------------------------------------------------

    private void StartFailsafe() {
        // The limit ran out: any hook is dropped, an animation in progress is ended, and the king
        // whistles while the cart is fetched.
        KitBody body = LifeBody;
        if (m_hook != null) { m_hook.Release(); m_hook = null; }
        if (body.Player.GetState() == Player.ePlayerState.StateAnimation) body.EndAction();
        Sfx.Play("GrukkWhistle", body.transform);
        body.Brain.Stop();
        CutWindups();
        body.PlayStatus(Templates.Body["GrukkWhistle"]);
        // UpdateRemount holds the king still until the whistle clip has played.
        m_whistleUntil = UnpausedTime + Templates.Body.Length("GrukkWhistle");
        BeginFetch();
        SetKing(King.Failsafe);
        KitSelfTest.Note("on-foot limit ran out in phase " + Phase + ": failsafe");
    }

    // The cart is called to a remount point near the king.
    private void BeginFetch() {
        // The fetch runs at cruise speed times FetchMult, to a remount point the planner chooses
        // near the king.
        float speed = CruiseFor(Phase) * Tuning.FetchMult;
        m_remountS = Planner.RemountPoint(KingLocal, m_cart.Sim, speed);
        m_cart.Sim.HaltAt(m_remountS, speed);
        m_remountStart = UnpausedTime;
    }

    // ---- terminal beat -------------------------------------------------------------

    private void StartBeat(int phase) {
        // The beat makes the king invincible, ends any tow and barging, and holds the tantrum
        // cutscene for at most TantrumHoldMax.
        KitBody body = LifeBody;
        m_pendingBeat = false;
        m_beat = true;
        m_beatPhase = phase;
        if (LifeHealth != null) LifeHealth.StartInvincibility("Beat");
        EndTow();
        SetBarging(body, false);
        body.Brain.Stop();
        CutWindups();
        body.HoldCutscene(Templates.Body["GrukkTantrum"], Tuning.TantrumHoldMax, false);
        Sfx.Play("GrukkTantrum", body.transform);
        m_beatStep = 0;
        m_beatWhistled = false;
        m_beatFetched = false;
        m_throws.Clear();
        SetKing(King.Beat);
        KitSelfTest.Note("phase " + phase + " beat: tantrum");
    }

    // The remount: after the beat's tantrum, or in the failsafe after the whistle, the king
    // walks to the fetched cart and climbs aboard.
    private void UpdateRemount(KitBody body, Vector2 king, Vector2 hero, bool heroAlive) {
        // The whistle sounds when the tantrum's last frame begins: release = length −
        // length/frames. For example, 1.2 s over 6 frames gives 1.0 s. Max(1, …) guards an empty
        // frame list.
        if (m_king == King.Beat && m_beatStep == 0) {
            exSpriteAnimClip tantrum = Templates.Body["GrukkTantrum"];
            float release = tantrum.length - tantrum.length / Mathf.Max(1, tantrum.frameInfos.Count);
            if (!m_beatWhistled && m_kingTime >= release) {
                m_beatWhistled = true;
                Sfx.Play("GrukkWhistle", body.transform);
            }
            if (m_kingTime >= tantrum.length) {
                // The cart is fetched once, when the tantrum clip ends.
                if (!m_beatFetched) { m_beatFetched = true; BeginFetch(); }
                // The cutscene is held while thrown items are still in flight.
                if (ThrowsOut() && m_kingTime < Tuning.TantrumHoldMax && body.Player.GetState() == Player.ePlayerState.StateCutscene) return;
                body.EndAction();
                m_beatStep = 1;
            }
            return;
        }
        // In the failsafe the king stands still until the whistle ends, then drops any status
        // animation.
        if (m_king == King.Failsafe) {
            if (UnpausedTime < m_whistleUntil) { body.Brain.Stop(); return; }
            if (body.Player.GetState() == Player.ePlayerState.StateAnimation) body.EndAction();
        }
        // From phase 3 the beat sends the halted cart in direction -1.
        if (m_cart.Sim.Mode == CartMode.Halted && m_beat && m_beatPhase >= 3 && m_cart.Sim.Dir != -1)
            m_cart.Sim.Dir = -1;
        Vector2 seat = RailLine.Seat(m_remountS);
        bool cartStopped = m_cart.Sim.Mode == CartMode.Halted;
        // Once the cart has halted, the king barges aboard when within BargeReach of the seat, or
        // after BargeTimeout since the fetch began.
        if (cartStopped && ((seat - king).magnitude <= Tuning.BargeReach
            || UnpausedTime - m_remountStart > Tuning.BargeTimeout)) {
            SetBarging(body, false);
            StartClimb(true);
            return;
        }
        // The collider is off while walking to a halted cart, so the king can pass through to the
        // seat.
        SetBarging(body, cartStopped);
        // A cart neither fetching nor halted is fetched again.
        if (m_cart.Sim.Mode != CartMode.Fetch && m_cart.Sim.Mode != CartMode.Halted) BeginFetch();
        Player.ePlayerState st = body.Player.GetState();
        if (st != Player.ePlayerState.Running && st != Player.ePlayerState.Idle) return;
        // Failsafe slaps happen only while the cart is still coming.
        if (m_king == King.Failsafe && !cartStopped && TrySlap(body, king, hero, heroAlive)) return;
        // Steering around the hero stops once the cart has halted; on arrival the king faces the
        // cart's current rail point.
        WalkTo(body, king, seat, hero, heroAlive && !cartStopped, RailLine.At(m_cart.Sim.S));
    }

    // The beat's throws, crown or scepter, aimed at the hero.
    internal void OnEvThrow(bool crown) {
        try {
            // Throws land only during the tantrum step of a beat.
            if (m_king != King.Beat || m_beatStep != 0 || LifeBody == null) return;
            Vector2 hero;
            if (!HeroLocal(out hero)) return;
            Vector2 origin = KingLocal + new Vector2(0f, 12f);
            GameObject fx = Fx.SpawnOwned(crown ? Templates.CrownFx : Templates.ScepterFx, World(origin), 0f,
                LifeBody.gameObject, 1f, null);
            // Aimed 8 above the hero. The callback gives a point 34 above the king's position at
            // the time it is called.
            GrukkThrown thrown = GrukkThrown.Launch(Arena, fx, origin, hero + new UnityEngine.Vector2(0f, 8f), crown,
                delegate {
                    return KingLocal + new Vector2(0f, 34f);
                });
            if (thrown != null) m_throws.Add(thrown);
            Sfx.Play(crown ? "GrukkThrowCrown" : "GrukkThrowScepter", LifeBody.transform);
        } catch (Exception ex) { Ctx.Log.WarnOnce("grukk throw event", ex); }
    }

    // The throws that have not landed or been blocked yet.
    private bool ThrowsOut() {
        // Null, finished or inactive throws do not count as out.
        for (int i = 0; i < m_throws.Count; i++) {
            GrukkThrown g = m_throws[i];
            if (g != null && !g.Done && g.gameObject.activeInHierarchy) return true;
        }
        return false;
    }

    // ---- stations -------------------------------------------------------------

    private void BuildStations(Room room) {
        // Towers ask the bot rules whether to pour; bots enter when the trap is ready and leave on
        // cooldown.
        m_towerA = SpawnStation(Templates.TowerA, Tuning.TowerA, new StationSpec {
            Kind = "TowerA", DrawnSeatLocal = Tuning.TowerASeat, LineOfSight = false,
            CanHit = (st, hero) => TowerCanHit(0), ShouldEnter = TowerShouldEnter, ShouldExit = TowerShouldExit
        });
        m_towerA.Fired += st => OnTowerFired(0);

        // Tower B wakes at phase 2 and is not dimmed while dormant; its grey look is handled here
        // instead.
        m_towerB = SpawnStation(Templates.TowerB, Tuning.TowerB, new StationSpec {
            Kind = "TowerB", WakePhase = 2, DimWhenDormant = false, DrawnSeatLocal = Tuning.TowerBSeat, LineOfSight = false,
            CanHit = (st, hero) => TowerCanHit(1), ShouldEnter = TowerShouldEnter, ShouldExit = TowerShouldExit
        });
        m_towerB.Fired += st => OnTowerFired(1);

        m_brake = SpawnStation(Templates.Brake, Tuning.Brake, new StationSpec {
            Kind = "Brake", DrawnSeatLocal = Tuning.BrakeSeat, LineOfSight = false,
            CanHit = (st, hero) => BrakeCanHit(), ShouldEnter = BrakeShouldEnter, ShouldExit = BrakeShouldExit
        });
        m_brake.Fired += st => OnBrakeFired();

        // The gallows is only for human players and gets no bot rules.
        m_gallows = SpawnStation(Templates.Gallows, Tuning.Gallows, new StationSpec {
            Kind = "Gallows", HumanOnly = true, DrawnSeatLocal = Tuning.GallowsSeat, AimInitial = 0f
        });
        m_gallows.Fired += st => OnGallowsFired();

        // Tower B's greyed-out look is applied a couple of frames later, if it is still dormant.
        m_wantGrey = true;

        m_gaugeA = Gauge(m_towerA, Tuning.TowerA + Tuning.TowerAGauge);
        m_gaugeB = Gauge(m_towerB, Tuning.TowerB + Tuning.TowerBGauge);

        // Both start suspended; UpdateStationLocks sets them each frame after this.
        m_brake.SetSuspended(true);
        m_gallows.SetSuspended(true);
    }

    private void UpdateDormantLook() {
        // Tower B greys on the second late update, and only if it is still dormant then.
        if (m_wantGrey && ++m_lateFrames >= 2) {
            m_wantGrey = false;
            if (m_towerB != null && m_towerB.Dormant) DormantLook(m_towerB, true);
        }
    }

    private void DormantLook(KitStation st, bool grey) {
        // Stations without a state machine are left alone.
        if (st == null || st.States == null) return;
        try {
            exSpriteAnimation anim = st.GetComponent<exSpriteAnimation>();
            if (grey) {
                st.States.enabled = false;
                if (anim != null) anim.Play(Templates.Env["GrukkTowerB_greyedOut"]);
                m_towerBGrey = true;
            } else if (m_towerBGrey) {
                m_towerBGrey = false;
                st.States.enabled = true;
                st.States.SetState("Inactive");
            }
        } catch (Exception ex) { Ctx.Log.WarnOnce("tower B dormant look", ex); }
    }

    /// <summary>
    /// The gauge starts on frame index 4 and is parented to its tower.
    /// </summary>
    private exSprite Gauge(KitStation st, Vector2 local) {
        if (st == null) return null;
        return KitArt.CreateSprite(st.transform, Templates.Env.Sheet, "GrukkTowerGauge", 4, World(local),
            exPlane.Anchor.BotCenter, false, 0f);
    }

    // ---- bot reads -------------------------------------------------------------

    private TowerView ViewOf(int i) {
        // Full and Awake keep their defaults when the station or its trap is missing.
        KitStation st = i == 0 ? m_towerA : m_towerB;
        TowerView v = new TowerView {
            Pour = i == 0 ? Tuning.TowerA : Tuning.TowerB,
            PourAge = UnpausedTime - m_pourStart[i],
            CartClear = i == 0 ? Tuning.BotTowerCartClear : Tuning.BotTowerBCartClear
        };
        if (st != null && st.Trap != null) {
            v.Full = st.Trap.GetCooldown() <= 0f;
            v.Awake = !st.Dormant && !st.Suspended && !st.Retired;
        }
        return v;
    }

    // The awake tower whose pour covers the spark position, or -1.
    internal int TowerDousingAt(Vector2 sparkLocal) {
        // Tower A is checked first, so it wins when both pours cover the spark.
        for (int i = 0; i < 2; i++) {
            KitStation st = i == 0 ? m_towerA : m_towerB;
            if (st == null || st.Dormant || st.Retired) continue;
            TowerView v = ViewOf(i);
            if (v.Dousing && v.InPatch(sparkLocal, 0f)) return i;
        }
        return -1;
    }

    /// <summary>
    /// Towed and Failsafe are left out of the bots' on-foot view.
    /// </summary>
    private bool KingOnFootForBots {
        get { return m_king == King.Dazed || m_king == King.Walking || m_king == King.Denied; }
    }

    private bool TowerCanHit(int i) {
        try {
            Vector2 hero;
            if (m_cart == null || !Fighting || !HeroLocal(out hero)) return false;
            // Seconds until a pending brake bite, or -1 when no bite is pending.
            float halt = m_brakeBiteAt > 0f ? Mathf.Max(0f, m_brakeBiteAt - UnpausedTime) : -1f;
            return BotRules.TowerShouldPour(ViewOf(i), m_cart.Sim, m_cart.Fuse, hero, halt);
        } catch (Exception ex) { Ctx.Log.WarnOnce("tower can hit", ex); return false; }
    }

    private bool TowerShouldEnter(KitStation st, Player hero) {
        // Bots enter a tower only when its trap is ready, awake and unsuspended, during the fight.
        return st.Trap != null && st.Trap.GetCooldown() <= 0f && !st.Suspended && !st.Dormant && Fighting;
    }

    private bool TowerShouldExit(KitStation st, Player hero) {
        return st.Trap == null || st.Trap.GetCooldown() > 0f;
    }

    /// <summary>
    /// Starting at -100 makes the first pour age large.
    /// </summary>
    private readonly float[] m_pourStart = { -100f, -100f };
    /// <summary>
    /// -1 means no deluge sound is scheduled.
    /// </summary>
    private readonly float[] m_delugeSoundAt = { -1f, -1f };
    private bool m_towerBDeep;

    private void OnTowerFired(int i) {
        // The pour time sets the pour age the bot views read.
        m_pourStart[i] = UnpausedTime;
        KitStation st = i == 0 ? m_towerA : m_towerB;
        // The deluge sound is scheduled to match the pour animation.
        m_delugeSoundAt[i] = UnpausedTime + Tuning.DouseFrom - Tuning.DelugeSoundLead;
        // Marks tower B so its depth is reset after the pour.
        if (i == 1) m_towerBDeep = true;
        PlayerData who = st != null ? st.Occupant : null;
        KitSelfTest.Note("tower " + (i == 0 ? "A" : "B") + " poured (" + (who == null ? "?" : who.IsBot ? "bot" : "human") + ", fuse " + (m_cart != null ? m_cart.Fuse.State.ToString() : "?") + ")");
    }

    private void UpdateDelugeSounds() {
        for (int i = 0; i < 2; i++) {
            // Each scheduled sound fires once and is cleared, and only if the tower is still in
            // its Action state.
            if (m_delugeSoundAt[i] > 0f && UnpausedTime >= m_delugeSoundAt[i]) {
                m_delugeSoundAt[i] = -1f;
                KitStation st = i == 0 ? m_towerA : m_towerB;
                // Only if the pour is still showing.
                if (st != null && st.States != null && st.States.enabled && st.States.GetStateName() == "Action")
                    Sfx.Play("GrukkDeluge", st.transform);
            }
        }
    }

    // ---- the brake and the gallows ----------------------------------------------

    private bool BrakeCanHit() {
        try {
            if (m_cart == null || !Fighting || m_brake == null || m_brake.Suspended) return false;
            // A static two-slot buffer is refilled on each call.
            s_towers[0] = ViewOf(0);
            s_towers[1] = ViewOf(1);
            bool wanted = BotRules.BrakeShouldRing(s_towers, m_cart.Sim, m_cart.Fuse, KingOnFootForBots, KingLocal);
            // Records when the brake was last wanted, for BrakeShouldExit.
            if (wanted) m_brakeLastWanted = UnpausedTime;
            return wanted;
        } catch (Exception ex) { Ctx.Log.WarnOnce("brake can hit", ex); return false; }
    }

    // Whether the brake is worth manning: the king is on foot, or seated on a usable fuse
    // with a full, awake tower.
    private float m_brakeLastWanted;
    /// <summary>
    /// False during the beat or while the brake is suspended.
    /// </summary>
    private bool BrakeProspect() {
        if (m_cart == null || !Fighting || m_brake == null || m_brake.Suspended || m_beat) return false;
        if (KingOnFootForBots) return true;
        // A seated king qualifies only on a fresh or lit fuse with a full, awake tower.
        if (m_king != King.Seated || m_cart.Fuse.State == FuseState.Spent) return false;
        TowerView a = ViewOf(0), b = ViewOf(1);
        return (a.Full && a.Awake) || (b.Full && b.Awake);
    }

    private bool BrakeShouldEnter(KitStation st, Player hero) {
        return !st.Suspended && BrakeProspect();
    }

    private bool BrakeShouldExit(KitStation st, Player hero) {
        // Bots leave when the brake is cooling down or has gone unwanted for BotBrakeIdleExit.
        return st.Trap == null || st.Trap.GetCooldown() > 0f || UnpausedTime - m_brakeLastWanted > Tuning.BotBrakeIdleExit;
    }

    private void UpdateBrakeIdle() {
        // The idle clock refreshes while the brake is empty or still promising, so only an
        // occupied, pointless brake times out.
        if (m_brake != null && (m_brake.Occupant == null || BrakeProspect())) m_brakeLastWanted = UnpausedTime;
    }

    private void OnBrakeFired() {
        // The press takes effect after BrakeBiteDelay, in UpdateTimedPresses.
        Sfx.Play("GrukkBrakeBell", m_brake.transform);
        m_brakeBiteAt = UnpausedTime + Tuning.BrakeBiteDelay;
    }

    private void OnGallowsFired() {
        // The hook launches after HookDelay, in UpdateTimedPresses.
        m_gallowsFireAt = UnpausedTime + Tuning.HookDelay;
    }

    /// <summary>
    /// -1 means nothing is pending.
    /// </summary>
    private float m_brakeBiteAt = -1f, m_gallowsFireAt = -1f;
    private static readonly TowerView[] s_towers = new TowerView[2];

    private void UpdateTimedPresses(Vector2 king) {
        // Each timed press is consumed once, when its time arrives.
        if (m_brakeBiteAt > 0f && UnpausedTime >= m_brakeBiteAt) {
            m_brakeBiteAt = -1f;
            // A brake the cart refuses refunds the press.
            if (m_cart.Sim.StartBrake()) {
                Sfx.Play("GrukkBrakeSkid", m_cart.transform);
                // A seated king lurches only from running or idle.
                if (m_king == King.Seated && LifeBody != null) {
                    Player.ePlayerState st = LifeBody.Player.GetState();
                    if (st == Player.ePlayerState.Running || st == Player.ePlayerState.Idle)
                        LifeBody.PlayStatus(Templates.Body["GrukkLurch"]);
                }
                KitSelfTest.Note("brake bit (fuse " + m_cart.Fuse.State + ", king " + m_king + ")");
            } else if (m_brake != null) m_brake.RefundCooldown();
        }
        if (m_gallowsFireAt > 0f && UnpausedTime >= m_gallowsFireAt) {
            m_gallowsFireAt = -1f;
            // The hook launches only if the king can be hooked and no hook is out; otherwise the
            // cooldown is refunded.
            if (CanBeHooked && m_gallows != null && m_hook == null)
                GrukkHook.Launch(this, Arena, Tuning.Pulley, m_gallows.AimDirection);
            else if (m_gallows != null) m_gallows.RefundCooldown();
        }
    }

    // ---- station locks ---------------------------------------------------------------

    private void UpdateStationLocks() {
        // Locks are not changed while a station is mid-action.
        if (m_brake != null && !InAction(m_brake)) {
            // The brake is locked outside the fight, during the beat, intro or death, and while
            // the cart fetches or is halted.
            bool lock_ = !Fighting || m_beat || m_king == King.Intro || m_king == King.Dead || m_cart == null
                || m_cart.Sim.Mode == CartMode.Fetch || m_cart.Sim.Mode == CartMode.Halted;
            m_brake.SetSuspended(lock_);
        }
        // The gallows is usable exactly while the king can be hooked.
        if (m_gallows != null && !InAction(m_gallows)) m_gallows.SetSuspended(!CanBeHooked);
    }

    private static bool InAction(KitStation st) {
        return st.States != null && st.States.GetStateName() == "Action";
    }

    // Once tower B's pour has finished, its animation depth is reset.
    private void UpdateTowerBDepth() {
        // Once tower B has left its Action state, "AnimDepthReset" is sent with no receiver
        // required.
        if (!m_towerBDeep || m_towerB == null || m_towerB.States == null) return;
        bool poured = m_towerB.States.enabled && m_towerB.States.GetStateName() == "Action";
        if (poured) return;
        m_towerBDeep = false;
        m_towerB.gameObject.SendMessage("AnimDepthReset", SendMessageOptions.DontRequireReceiver);
    }

    // The gauge frame tracks the towers' cooldowns.
    private void UpdateGauges() {
        // No gauge updates after the stations go dark.
        if (m_dark) return;
        Gauge(m_towerA, m_gaugeA);
        Gauge(m_towerB, m_gaugeB);
    }

    private void Gauge(KitStation st, exSprite g) {
        if (st == null || g == null || st.Trap == null) return;
        bool vis = !st.Dormant && !st.Retired;
        if (g.gameObject.activeSelf != vis) g.gameObject.SetActive(vis);
        if (!vis) return;
        float cd = st.Trap.GetCooldown();
        // A ready trap shows frame 4; while cooling, the step is floor(4·(refill − cd)/refill)
        // clamped to 0–3. For example, refill 10 and cd 6 give 1.
        int step = cd <= 0f ? 4 : Mathf.Clamp(Mathf.FloorToInt(4f * (Tuning.TowerRefill - cd) / Tuning.TowerRefill), 0, 3);
        int[] frames = Templates.Env.Sheet.Frames("GrukkTowerGauge");
        if (g.index != frames[step]) g.SetSprite(g.atlas, frames[step], false);
        UnityEngine.Vector3 p = g.transform.position;
        // The gauge sits 0.01 in front of its station in z.
        float z = st.transform.position.z - 0.01f;
        if (!Mathf.Approximately(p.z, z)) g.transform.position = new UnityEngine.Vector3(p.x, p.y, z);
    }

    // ---- hurtable states ------------------------------------------------------

    public override bool GetVulnerable() {
        // Never vulnerable outside the fight, without a cart or living body, or during the beat.
        if (!Fighting || m_cart == null || LifeBody == null || !LifeBody.Alive || m_beat) return false;
        // A seated king is hurtable only on a fresh or lit fuse.
        if (m_king == King.Seated) return m_cart.Fuse.State == FuseState.Fresh || m_cart.Fuse.State == FuseState.Lit;
        return m_king == King.Dazed || m_king == King.Walking || m_king == King.Denied || m_king == King.Towed || m_king == King.Failsafe;
    }

    // ---- bot targeting -----------------------------------------------------------

    protected override Vector2 BotTarget() { return BotPoint(true); }
    public override Vector2 GetNonVulnerableTargetPosition() { return BotPoint(false); }

    /// <summary>
    /// The bot point is kept 8 units inside the arena. The weakpoint version is shifted back by
    /// BotWeakpointOffset.
    /// </summary>
    private Vector2 BotPoint(bool weakpoint) {
        try {
            Vector2 t = ArenaPoly.ClampInside(BotTargetLocal(), 8f);
            return (Vector2)World(weakpoint ? t - Tuning.BotWeakpointOffset : t);
        } catch (Exception ex) {
            Ctx.Log.WarnOnce("grukk bot target", ex);
            // On error the bot aims at the body, or at the boss object when there is no body.
            return LifeBody != null ? (Vector2)LifeBody.transform.position : (Vector2)transform.position;
        }
    }

    private Vector2 BotTargetLocal() {
        Vector2 king = KingLocal, hero;
        bool alive = HeroLocal(out hero);
        if (m_cart == null) return king;
        // On a fresh fuse, bots aim beside the far knot where the cart will be after BotKnotLead,
        // on the hero's side of the rail.
        if (m_king == King.Seated && m_cart.Fuse.State == FuseState.Fresh) {
            CartSim after = m_cart.Sim.After(Tuning.BotKnotLead, Tuning.BotPredictStep);
            Vector2 side;
            Vector2 tan;
            Vector2 road = RailLine.At(after.Behind(Tuning.KnotFar), out tan);
            side = new Vector2(-tan.y, tan.x);
            float sign = alive && Vector2.Dot(hero - road, side) < 0f ? -1f : 1f;
            return road + side * (sign * Tuning.BotKnotSide);
        }
        if (m_king == King.Seated && m_cart.Fuse.State == FuseState.Lit) {
            // The side of the rail whose predicted landing lies nearest the straw.
            CartSim lit = m_cart.Sim.After(m_cart.Fuse.TimeToBlast, Tuning.BotPredictStep);
            // Tries both sides of the rail at blast time and keeps the side whose predicted
            // landing comes nearest either straw patch.
            Vector2 t, side, road = RailLine.At(lit.S, out t);
            Vector2 sideAxis = new Vector2(-t.y, t.x);
            float best = float.MaxValue, sign = 1f;
            for (int i = 0; i < 2; i++) {
                float sgn = i == 0 ? 1f : -1f;
                Vector2 land = Landing.Predict(lit.S, lit.Dir, road + sideAxis * (sgn * Tuning.BotShadowSide));
                float margin = Mathf.Min((land - Tuning.StrawTop).magnitude, (land - Tuning.StrawBottom).magnitude);
                if (margin < best) { best = margin; sign = sgn; }
            }
            Vector2 tNow, roadNow = RailLine.At(m_cart.Sim.S, out tNow);
            side = new Vector2(-tNow.y, tNow.x);
            // The chosen side is applied at the cart's current position, not at the blast point.
            return roadNow + side * (sign * Tuning.BotShadowSide);
        }
        // Otherwise the bot aims 10 units from the king toward his goal: the remount seat in the
        // failsafe, or the catch point otherwise.
        Vector2 goal = m_king == King.Failsafe ? RailLine.Seat(m_remountS) : m_goal;
        Vector2 d = goal - king;
        if (d.sqrMagnitude > 0.01f) return king + d.normalized * 10f;
        return king;
    }
}
}
