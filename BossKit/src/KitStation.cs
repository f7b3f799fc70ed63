/*
 * Wraps the PropTrap on the same object as one boss station and tracks whether it may work. Init
 * stores the boss and spec, registers the station, applies the spec's overrides and logs once
 * about reach problems; Start then hooks the state machine so OnEnterState can raise Fired. State
 * lives in separate flags (dormant, lock, arena suspension, retired, shut down), and each setter
 * returns early on no change, calls the trap, and, when this station leads its group, repeats the
 * change on the followers. PlacePrompt and FollowWorld set a drawn seat that moves the indicator,
 * spawn node and exit offset, and for non-HumanOnly stations a child holding copied triggers.
 * Geometry helpers reduce enter triggers to 2D boxes or capsules to test the ghost band and the
 * bot press radius.
 */
namespace BossKit
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using HarmonyLib;
    using UnityEngine;

    /// <summary>
    /// A boss's station: one per thing a player works. It can be made
    /// dormant, suspended by a lock or by its arena, retired, or shut down,
    /// and it raises <see cref="Fired"/> when the trap enters its Action
    /// state while working.
    /// </summary>
    public sealed class KitStation : MonoBehaviour
    {
        /// <summary>
        /// Set only by ShutDown and never cleared; the setters and Occupant test it, so a shut-down
        /// station ignores later state changes.
        /// </summary>
        private bool m_shutDown;
        /// <summary>
        /// Start runs once per component, and this flag keeps the enter-state delegate from being
        /// set twice.
        /// </summary>
        private bool m_hooked;
        /// <summary>
        /// The lock and the arena suspension are separate flags; Suspended is their OR, so clearing
        /// one leaves the station suspended while the other is still set.
        /// </summary>
        private bool m_locked;
        private bool m_arenaSuspended;
        /// <summary>
        /// Created by AddBlocker; LateUpdate turns its collider back on whenever it is found
        /// disabled.
        /// </summary>
        private GameObject m_blocker;
        /// <summary>
        /// Created lazily by PlaceSeatZone, and stays null until a non-zero seat is placed and at
        /// least one trigger is copied.
        /// </summary>
        private GameObject m_seatZone;
        // Each root trigger paired with its copy under the seat zone.
        private readonly List<KeyValuePair<Collider, Collider>> m_seatTriggers =
            new List<KeyValuePair<Collider, Collider>>();
        /// <summary>
        /// The drawn seat in local coordinates; it stays null until PlacePrompt or FollowWorld
        /// runs, and PlaceIndicator does nothing while it is null.
        /// </summary>
        private Vector2? m_seat;
        /// <summary>
        /// FollowWorld sets these two and nothing here clears them; the MaxValue ceiling means the
        /// indicator is not clamped before the first follow.
        /// </summary>
        private bool m_following;
        private float m_followCeiling = float.MaxValue;
        // Whether the current Action state raised Fired.
        private bool m_firedThisAction;

        /// <summary>
        /// Added on dormancy only when Spec.DimWhenDormant is set; it is removed on waking and on
        /// Retire.
        /// </summary>
        public static readonly Color DormantTint = new Color(0.25f, 0.22f, 0.2f, 0.55f);
        private static readonly Color RetiredTint = new Color(0.2f, 0.2f, 0.2f, 0.5f);
        /// <summary>
        /// A bot press counts as reaching only if an enter trigger, grown by GhostReach, holds the
        /// whole circle of this radius around the transform; the band check uses the same radius as
        /// slack.
        /// </summary>
        public const float BotPressRadius = 10f;
        /// <summary>
        /// Slack added to each trigger's extent in Footprint2D.Covers.
        /// </summary>
        private const float GhostReach = 0.8f;
        /// <summary>
        /// Looked up by reflection once per type; if the field is missing this is null, and both
        /// PlaceIndicator and HideIndicators skip the indicator.
        /// </summary>
        private static readonly FieldInfo s_indicator =
            typeof(PropTrap).GetField("m_actionableIndicator",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        // ===== contract =====

        /// <summary>The boss this station was built for.</summary>
        public KitBoss Boss { get; private set; }

        /// <summary>The spec this station was armed from.</summary>
        public StationSpec Spec { get; private set; }

        /// <summary>
        /// Both are read from this GameObject in Init; States may be null, and every use of it
        /// checks for that.
        /// </summary>
        public PropTrap Trap { get; private set; }
        public AnimStateMachine States { get; private set; }

        public bool Dormant { get; private set; }
        public bool Suspended { get { return m_locked || m_arenaSuspended; } }

        public bool Locked { get { return m_locked; } }

        public bool Retired { get; private set; }

        public StationGroup Group { get; internal set; }

        public bool VanillaCanHit { get; internal set; }

        public Vector2? BotAimPoint { get; internal set; }
        /// <summary>
        /// Null whenever the station is not working or nobody is inside, which makes HumanOccupied
        /// false and Stick zero.
        /// </summary>
        public PlayerData Occupant { get {
            if (Trap == null || Dormant || Suspended || Retired || m_shutDown ||
                !Trap.GetInhabited()) return null;
            return Trap.GetInhabitingPlayerData();
        } }
        public bool HumanOccupied { get { var p = Occupant; return p != null && !p.IsBot; } }
        public Vector2 Stick { get { var p = Occupant; return p != null ? p.GetInputMove() : Vector2.zero; } }

        /// <summary>
        /// The z Euler angle of the trap's face rotation, in degrees; with no trap it is 0, so
        /// AimDirection is (1, 0).
        /// </summary>
        public float AimDegrees { get {
            return Trap != null ? Trap.GetFaceRotation(-1).eulerAngles.z : 0f;
        } }

        /// <summary>
        /// For example, 90 degrees gives (0, 1) and 180 gives (-1, 0), up to float rounding.
        /// </summary>
        public Vector2 AimDirection { get {
            float r = AimDegrees * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(r), Mathf.Sin(r));
        } }

        /// <summary>
        /// The held stick's angle as the trap evaluates it; with no stick
        /// held, the attack direction itself.
        /// </summary>
        public float LiveAimDegrees { get {
            if (Trap == null) return 0f;
            var s = Stick;
            // A stick magnitude of 0.1 or less is treated as released, and the current attack
            // angle is returned instead.
            if (s.magnitude <= 0.1f) return AimDegrees;
            // Atan2 yields -180 to 180, and Repeat maps it onto 0 to 360 before the trap evaluates
            // it; a stick of (0, -1) gives -90, which becomes 270.
            return Trap.EvaluateAngle(Mathf.Repeat(
                Mathf.Atan2(s.y, s.x) * Mathf.Rad2Deg, 360f));
        } }

        public Vector2 LiveAimDirection { get {
            float r = LiveAimDegrees * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(r), Mathf.Sin(r));
        } }

        /// <summary>Raised when the station enters its Action state while
        /// it is working.</summary>
        public event Action<KitStation> Fired;
        #region Setup and state changes

        /// <summary>
        /// Must run before this component's Start, which hooks the enter-state delegate only when
        /// States is already set; if Start runs first, Fired is never raised.
        /// </summary>
        internal void Init(KitBoss boss, StationSpec spec)
        {
            Boss = boss;
            // A null spec is replaced by a default one, so later Spec reads never see null.
            Spec = spec ?? new StationSpec();
            Trap = GetComponent<PropTrap>();
            States = GetComponent<AnimStateMachine>();
            // Throws after Boss and Spec are set but before registration, so a station without a
            // PropTrap is never registered.
            if (Trap == null) throw new InvalidOperationException(name + " has no PropTrap");
            // Paired with Unregister in OnDestroy.
            KitStations.Register(this);
            if (Spec.AimInitial != null)
                Util.Set(Trap, "m_attackAngleInitial", Spec.AimInitial.Value);
            if (Spec.ApplyBossDamage)
            {
                float mult = 1f;
                // If the balance read throws, the multiplier stays at 1 and the boss stack is
                // still applied.
                try { mult = SystemBalance.BossDamageMultiplier; }
                catch (Exception e) { Kit.Log.WarnOnce("station boss damage", e); }
                Trap.SetDamageModifierStackOverride(Util.BossStack(mult));
            }
            if (Spec.BlockerLocal != null) AddBlocker(Spec.BlockerLocal.Value);
            if (Spec.DrawnSeatLocal != null) PlacePrompt(Spec.DrawnSeatLocal.Value);

            // Each diagnostic below is caught and logged once by key, and none of them stops Init
            // or changes the station.
            string idle = null;
            try { idle = StationTemplates.AttackEventProblem(gameObject); }
            catch (Exception e) { Kit.Log.WarnOnce("station attack events " + name, e); }
            if (idle != null)
                Kit.Log.WarnOnce("station never fires " + name,
                    "Station " + name + " (" + Spec.Kind + "): " + idle);
            if (!InGhostBand())
                Kit.Log.WarnOnce("ghost band " + name + transform.position,
                    "Station " + name + " (" + Spec.Kind + ") has its enter zone outside the band a free ghost "
                    + "can reach (gaps.md R2)");
            string reach = null;
            try { reach = BotReachProblem(); }
            catch (Exception e) { Kit.Log.WarnOnce("station bot reach " + name, e); }
            if (reach != null)
                Kit.Log.WarnOnce("bot reach " + name + transform.position,
                    "Station " + name + " (" + Spec.Kind + "): " + reach);
        }

        /// <summary>
        /// Builds a wall-layer box in world space from a rect local to the station; with the
        /// station at (100, 20) and a rect centred at (0, 5) sized 4 by 10, the collider sits at
        /// (100, 25), and the arena gets the rect from (98, 20) sized 4 by 10.
        /// </summary>
        private void AddBlocker(Rect local)
        {
            var go = new GameObject(name + "_Blocker");
            go.layer = Layers.Wall;
            go.transform.SetParent(transform, false);
            var p = transform.position;
            go.transform.position = new Vector3(p.x + local.center.x, p.y + local.center.y, 0f);
            var col = go.AddComponent<BoxCollider>();
            // The box is 50 deep along z.
            col.size = new Vector3(local.width, local.height, 50f);
            m_blocker = go;
            if (Boss != null && Boss.Arena != null)
                Boss.Arena.AddPropRect(new Rect(p.x + local.xMin, p.y + local.yMin, local.width, local.height));
        }

        private void Start()
        {
            if (States != null && !m_hooked)
            {
                States.SetDelegateOnEnterState(OnEnterState);
                m_hooked = true;
            }
        }

        // Re-enables the blocker's collider every frame and keeps the
        // indicator on the drawn seat.
        private void LateUpdate()
        {
            // Checks every frame and re-enables the blocker's collider when something has turned
            // it off.
            if (m_blocker != null)
            {
                var c = m_blocker.GetComponent<Collider>();
                if (c != null && !c.enabled) c.enabled = true;
            }
            if (m_seat != null) PlaceIndicator();
        }

        // Retired keeps its slot and refuses Action.
        public void SetDormant(bool dormant)
        {
            // A retired or shut-down station cannot change dormancy, and a repeat call with the
            // same value does nothing, including no follower propagation.
            if (Trap == null || Retired || m_shutDown || Dormant == dormant) return;
            Dormant = dormant;
            try
            {
                if (dormant)
                {
                    Trap.DisableAction();
                    if (Spec.DimWhenDormant) KitArt.AddTint(gameObject, DormantTint);
                }
                else
                {
                    KitArt.RemoveTint(gameObject, DormantTint);
                    // Waking does not re-enable Action while the station is still suspended or is
                    // a follower; ApplySuspended re-enables it later, once the suspension clears.
                    if (!Suspended && !IsFollower) Trap.EnableAction();
                    KitFx.SpawnFx(Util.Prefab("DespawnSmokePuff"), transform.position, 0f);
                }
            }
            catch (Exception e) { Kit.Log.WarnOnce("station dormant " + name, e); }
            // Runs even if the trap calls above threw, so the pathfinder still sees the change.
            if (Boss != null) KitRoom.MarkPathfinderDirty(Boss.Arena);
            // Going dormant always reaches every follower; waking wakes a follower only when there
            // is no boss, or when the boss's phase has reached its WakePhase and it is not
            // WakeByBoss.
            FollowersDo(f => { if (dormant || Boss == null || (f.Spec.WakePhase <= Boss.Phase && !f.Spec.WakeByBoss)) f.SetDormant(dormant); });
        }

        public void SetSuspended(bool suspended)
        {
            // Only the lock is compared and changed here; followers get the same lock before this
            // station applies its own.
            if (Trap == null || m_locked == suspended || m_shutDown) return;
            bool was = Suspended;
            m_locked = suspended;
            FollowersDo(f => f.SetSuspended(suspended));
            ApplySuspended(was);
        }

        /// <summary>The arena's own suspension, kept apart from the lock so
        /// that either one keeps the station suspended.</summary>
        internal void SetArenaSuspended(bool suspended)
        {
            // Unlike the lock, the arena suspension is not passed on to followers.
            if (Trap == null || m_arenaSuspended == suspended || m_shutDown) return;
            bool was = Suspended;
            m_arenaSuspended = suspended;
            ApplySuspended(was);
        }

        /// <summary>
        /// Acts only when the combined Suspended value changes; an inactive, dormant or retired
        /// station keeps the new flag but gets no trap calls, which is why waking rechecks
        /// Suspended.
        /// </summary>
        private void ApplySuspended(bool before)
        {
            bool now = Suspended;
            if (now == before) return;
            if (!gameObject.activeInHierarchy || Dormant || Retired) return;
            try
            {
                if (now)
                {
                    // Refund the cooldown only for a press that has not fired yet.
                    bool unfired = States != null && States.GetStateName() == "Action"
                        && (IsLever() ? !m_firedThisAction : ShotUnfired(Trap.GetAttackComponent()));
                    Trap.DisableActionLeavePlayer();
                    if (States != null) States.SetState("Deactivate");
                    if (unfired) RefundCooldown();
                }
                else
                {
                    // On resume, a station with someone inside returns to Activate, an empty one
                    // to Inactive.
                    if (!IsFollower) Trap.EnableAction();
                    if (States != null)
                        States.SetState(Trap.GetInhabited() ? "Activate" : "Inactive");
                }
            }
            catch (Exception e) { Kit.Log.WarnOnce("station suspend " + name, e); }
        }

        /// <summary>
        /// One-way: nothing here clears Retired, and later SetDormant, SetSuspended and Retire
        /// calls return early or skip the trap.
        /// </summary>
        public void Retire()
        {
            if (Trap == null || Retired || m_shutDown) return;
            Retired = true;
            try
            {
                // Stops players entering the trap while it is disabled.
                Util.Set(Trap, "m_allowEnterWhileDisabled", false);
                Trap.DisableAction();
                HideIndicators();
                KitArt.RemoveTint(gameObject, DormantTint);
                KitArt.AddTint(gameObject, RetiredTint);
                // Play the prefab's own greyed-out clip, if it has one.
                var anim = GetComponent<exSpriteAnimation>();
                exSpriteAnimClip clip = null;
                if (anim != null && anim.animations != null)
                    foreach (var c in anim.animations)
                        if (c != null && (c.name.EndsWith("_greyedOut", StringComparison.OrdinalIgnoreCase)
                                          || c.name.Equals("greyedOut", StringComparison.OrdinalIgnoreCase)))
                            { clip = c; break; }
                if (clip != null)
                {
                    // The state machine is turned off only when a greyed clip is found; otherwise
                    // it keeps running.
                    if (States != null) States.enabled = false;
                    anim.Play(clip);
                }
            }
            catch (Exception e) { Kit.Log.WarnOnce("station retire " + name, e); }
            if (Boss != null) KitRoom.MarkPathfinderDirty(Boss.Arena);
            FollowersDo(f => f.Retire());
        }
        #endregion
        #region Firing, shutdown and cooldown refund

        /// <summary>
        /// The flag is reset on every state entry, so ApplySuspended reads a value that belongs to
        /// the current Action.
        /// </summary>
        private void OnEnterState(int oldStateId, string oldStateName)
        {
            m_firedThisAction = false;
            if (States == null || States.GetStateName() != "Action" || Dormant || Suspended || Retired || m_shutDown) return;
            var act = Fired;
            // With no subscribers the flag stays false, so suspending a lever during Action
            // refunds its cooldown.
            if (act == null) return;
            // Set before the handlers run, so a handler that suspends the station sees the press
            // as fired and does not get a refund.
            m_firedThisAction = true;
            try { act(this); }
            catch (Exception e) { Kit.Log.WarnOnce("station fired " + name, e); }
        }

        private void HideIndicators()
        {
            // Only if it was showing.
            var a = Trap.GetDirectionIndicator();
            if (a != null && a.activeSelf) a.SetActive(false);
            var b = s_indicator != null ? s_indicator.GetValue(Trap) as GameObject : null;
            if (b != null && b.activeSelf) b.SetActive(false);
        }

        /// <summary>
        /// The flag is set even if DisableAction throws; unlike Retire, no tint is added and
        /// followers are not shut down.
        /// </summary>
        public void ShutDown()
        {
            if (Trap == null || m_shutDown) return;
            try { Trap.DisableAction(); }
            catch (Exception e) { Kit.Log.WarnOnce("station shutdown " + name, e); }
            m_shutDown = true;
        }

        public void RefundCooldown()
        {
            // Clears the attack component's cooldown override; any failure is logged and ignored.
            try { if (Trap != null) Trap.GetAttackComponent().SetAttackCooldownOverride(false); }
            catch (Exception e) { Kit.Log.WarnOnce("station refund " + name, e); }
        }
        #endregion
        #region Press checks and followers

        /// <summary>Reads the attack's effect delay to tell whether the
        /// current swing's effect is still unspawned.</summary>
        private static bool ShotUnfired(Attacks attacks)
        {
            // An effect that has already spawned counts as fired; otherwise the swing counts as
            // unfired when no delay id is set or the delay timer is not positive, and a reflection
            // failure counts as fired, so no refund is given.
            if (attacks == null || attacks.GetHasCurrAttackSpawnedEffect()) return false;
            try
            {
                int id = Util.Get<int>(attacks, "m_attackEffectDelayId");
                float timer = Util.Get<float>(attacks, "m_attackEffectDelayTimer");
                return id < 0 || !(timer > 0f);
            }
            catch (Exception e) { Kit.Log.WarnOnce("station shot pending", e); return false; }
        }

        /// <summary>
        /// A lever is a trap whose attack carries no damage effects.
        /// </summary>
        private bool IsLever()
        {
            try
            {
                // A null or empty effect list makes a lever; a reflection failure returns false,
                // which sends ApplySuspended to ShotUnfired instead.
                var effects = Util.Get<List<DamageEffectData>>(Trap, "m_attackDamageEffects");
                return effects == null || effects.Count == 0;
            }
            catch (Exception e) { Kit.Log.WarnOnce("station lever test " + name, e); return false; }
        }

        // Set by the boss's arrangement, never derived here.
        public bool IsFollower { get; internal set; }

        /// <summary>
        /// Does nothing unless this station is its group's seat, and skips null entries and this
        /// station itself.
        /// </summary>
        private void FollowersDo(Action<KitStation> a)
        {
            // Only the lead leads.
            if (Group == null || Group.Seat != this) return;
            foreach (var f in Group.Followers)
                if (f != null && f != this) a(f);
        }
        #endregion
        #region Drawn seat prompt

        public void PlacePrompt(Vector2 drawnSeatLocal)
        {
            if (Trap == null) return;
            // The previous seat, or zero on the first call, is kept so HumanOnly triggers can
            // shift by the change; moving from (0, 4) to (2, 10) moves each root trigger centre by
            // (2, 6).
            Vector2 from = m_seat ?? Vector2.zero;
            m_seat = drawnSeatLocal;
            // 12 above the drawn seat
            Util.Set(Trap, "m_actionableIndicatorOffset", drawnSeatLocal.y + 12f);
            Util.Set(Trap, "m_attackSpawnNode", drawnSeatLocal);
            Util.Set(Trap, "m_exitOffset", drawnSeatLocal);
            // A HumanOnly trap moves its own triggers with the seat; any
            // other station gets trigger copies drawn at the seat.
            if (Spec != null && Spec.HumanOnly)
            {
                var off = new Vector3(drawnSeatLocal.x - from.x, drawnSeatLocal.y - from.y, 0f);
                foreach (var c in GetComponents<Collider>())
                {
                    if (c == null || !c.isTrigger) continue;
                    SetTriggerCentre(c, TriggerCentre(c) + off);
                }
            }
            else PlaceSeatZone(drawnSeatLocal);
            PlaceIndicator();
        }
        #endregion
        #region Seat zone, indicator and following

        // A child on a ghost layer holding copies of the root triggers,
        // moved on top of the drawn seat.
        private void PlaceSeatZone(Vector2 seat)
        {
            // A zero seat creates nothing; once the zone exists, a zero seat only hides it.
            if (m_seatZone == null)
            {
                if (seat == Vector2.zero) return;
                // Reuses the root's layer when it is already one of the two zone layers, otherwise
                // Layers.Zone.
                var l = gameObject.layer == Layers.Zone || gameObject.layer == Layers.Zones
                    ? gameObject.layer : Layers.Zone;
                var go = new GameObject(name + "_SeatZone");
                go.layer = l;
                go.transform.SetParent(transform, false);
                // Only root triggers are copied; children are not searched.
                m_seatTriggers.Clear();
                foreach (var c in GetComponents<Collider>())
                {
                    if (c == null || !c.isTrigger) continue;
                    var copy = CopyTrigger(c, go);
                    if (copy == null)
                    {
                        Kit.Log.WarnOnce("seat zone type " + name,
                            "Station " + name + ": its " + c.GetType().Name
                            + " trigger cannot be copied to the drawn seat");
                        continue;
                    }
                    m_seatTriggers.Add(new KeyValuePair<Collider, Collider>(c, copy));
                }
                // With nothing copied, the empty child is destroyed and m_seatZone stays null, so
                // the next call tries again.
                if (m_seatTriggers.Count == 0)
                {
                    Destroy(go);
                    Kit.Log.WarnOnce("seat zone none " + name,
                        "Station " + name + " has no root trigger to copy to its drawn seat; "
                        + "ghosts enter it only where the trap's own zone is");
                    return;
                }
                m_seatZone = go;
            }
            // Each copy keeps its source's centre, offset by the seat.
            var pos = new Vector3(seat.x, seat.y, 0f);
            // The child sits at the root's local origin, so a source centre of (0, 1, 0) with a
            // seat at (3, 5) gives a copy centre of (3, 6, 0).
            foreach (var kv in m_seatTriggers)
                if (kv.Key != null && kv.Value != null)
                    SetTriggerCentre(kv.Value, TriggerCentre(kv.Key) + pos);
            m_seatZone.SetActive(seat != Vector2.zero);
        }

        /// <summary>
        /// Handles capsule, box and sphere colliders only; any other type returns null, and the
        /// caller logs it and skips it.
        /// </summary>
        private static Collider CopyTrigger(Collider src, GameObject go)
        {
            Collider copy = null;
            var cap = src as CapsuleCollider;
            if (cap != null)
            {
                var d = go.AddComponent<CapsuleCollider>();
                d.radius = cap.radius; d.height = cap.height;
                d.direction = cap.direction; d.center = cap.center;
                copy = d;
            }
            else
            {
                var box = src as BoxCollider;
                if (box != null)
                {
                    var d = go.AddComponent<BoxCollider>();
                    d.size = box.size; d.center = box.center;
                    copy = d;
                }
                else
                {
                    var sph = src as SphereCollider;
                    if (sph != null)
                    {
                        var d = go.AddComponent<SphereCollider>();
                        d.radius = sph.radius; d.center = sph.center;
                        copy = d;
                    }
                }
            }
            if (copy != null)
            {
                copy.isTrigger = true;
                copy.sharedMaterial = src.sharedMaterial;
                // The copy starts enabled or disabled to match its source, but is not kept in step
                // with it afterwards.
                copy.enabled = src.enabled;
            }
            return copy;
        }

        /// <summary>
        /// Any type other than capsule, box or sphere reads as a zero centre, and SetTriggerCentre
        /// leaves it unchanged.
        /// </summary>
        private static Vector3 TriggerCentre(Collider c)
        {
            var cap = c as CapsuleCollider; if (cap != null) return cap.center;
            var box = c as BoxCollider; if (box != null) return box.center;
            var sph = c as SphereCollider; if (sph != null) return sph.center;
            return Vector3.zero;
        }

        private static void SetTriggerCentre(Collider c, Vector3 centre)
        {
            var cap = c as CapsuleCollider; if (cap != null) { cap.center = centre; return; }
            var box = c as BoxCollider; if (box != null) { box.center = centre; return; }
            var sph = c as SphereCollider; if (sph != null) sph.center = centre;
        }

        private void PlaceIndicator()
        {
            // Does nothing until a seat exists or when the indicator field was not found.
            if (m_seat == null || s_indicator == null || Trap == null) return;
            var go = s_indicator.GetValue(Trap) as GameObject;
            if (go == null) return;
            var p = transform.position;
            // World y is the transform plus the seat plus 12; with the transform at 40 and the
            // seat at 6 that is 58, and a following ceiling of 55 lowers it to 55. The indicator's
            // own z is kept.
            float y = p.y + m_seat.Value.y + 12f;
            // A following station never draws its prompt above its ceiling.
            if (m_following) y = Mathf.Min(y, m_followCeiling);
            go.transform.position = new Vector3(p.x + m_seat.Value.x, y, go.transform.position.z);
        }

        /// <summary>
        /// Moves the station onto a moving feet point, re-aiming the seat,
        /// the sprite offset, the spawn node and the indicator, and keeping
        /// the prompt below the given ceiling.
        /// </summary>
        public void FollowWorld(Vector3 feetWorld, Vector2 drawnSeatLocal, float ceilingWorld)
        {
            // The transform's z is kept; the exit and indicator offsets are rewritten only when
            // the seat changes, while the sprite offset, spawn node and indicator are updated on
            // every call.
            if (Trap == null) return;
            try
            {
                transform.position = new Vector3(feetWorld.x, feetWorld.y, transform.position.z);
                m_following = true;
                m_followCeiling = ceilingWorld;
                if (m_seat == null || m_seat.Value != drawnSeatLocal)
                {
                    m_seat = drawnSeatLocal;
                    Util.Set(Trap, "m_exitOffset", drawnSeatLocal);
                    // 12 above the seat, as PlacePrompt draws it.
                    Util.Set(Trap, "m_actionableIndicatorOffset", drawnSeatLocal.y + 12f);
                }
                var sp = GetComponent<exSprite>();
                if (sp != null && sp.offset != drawnSeatLocal) sp.offset = drawnSeatLocal;
                // Spawn 8 above the seat, but at least 4 under the ceiling.
                Util.Set(Trap, "m_attackSpawnNode", new Vector2(
                    drawnSeatLocal.x,
                    Mathf.Min(drawnSeatLocal.y + 8f, ceilingWorld - feetWorld.y - 4f)));
                PlaceIndicator();
            }
            catch (Exception e) { Kit.Log.WarnOnce("station follow " + name, e); }
        }
        #endregion
        #region Ghost and bot reach checks

        public bool InGhostBand()
        {
            // Uses the boss's arena, or else the nearest Room above in the hierarchy.
            var arena = Boss != null ? Boss.Arena : GetComponentInParent<Room>();
            if (arena == null) return true; // no arena to measure against
            var band = KitRoom.GhostBand(arena);
            float basePy = arena.transform.position.y;
            float low = basePy + band.x, high = basePy + band.y;
            var ghost = EnterTriggers();
            foreach (var c in ghost)
            {
                var f = Footprint(c);
                // Passes when any enter trigger's vertical extent overlaps the band; with the base
                // at 0 and a band of (10, 60), a trigger spanning y 5 to 12 passes.
                if (f.MaxY >= low && f.MinY <= high) return true;
            }
            if (ghost.Count != 0) return false;
            // No ghost trigger at all: the trap's transform must sit in the band.
            var p = transform.position;
            return p.y >= low && p.y <= high;
        }

        /// <summary>
        /// Why a bot ghost pressing Action at the station's transform could
        /// not work it, or null when it can (or the station takes no bots).
        /// </summary>
        public string BotReachProblem()
        {
            // Human-only stations, followers and traps without a BotTrap component are not
            // checked.
            if (Trap == null || Spec == null || Spec.HumanOnly || IsFollower
                || GetComponent<BotTrap>() == null)
                return null; // no bot read of this station
            var t = (Vector2)transform.position;
            var ghostly = EnterTriggers();
            if (ghostly.Count == 0)
                return "no ghost trigger (layer 11 or 20, on the root or a direct "
                    + "child, gaps.md R4), so a bot ghost that picks it presses Action at "
                    + "its transform forever without entering";
            float best = float.MaxValue;
            bool covered = false;
            foreach (var c in ghostly)
            {
                var f = Footprint(c);
                // The whole press circle must fit inside the grown trigger; a box with half-size
                // 12 centred on the transform passes (0 + 10 <= 12.8), while half-size 9 fails (10
                // > 9.8).
                if (f.Covers(t, BotPressRadius, GhostReach)) { covered = true; break; }
                // best is reported only when no trigger covers, and in that case the loop has
                // visited every trigger.
                best = Mathf.Min(best, f.Distance(t));
            }
            if (!covered)
                return "no enter trigger holds every point within " + BotPressRadius.ToString() + " units of its "
                    + "transform, where a bot ghost presses Action (BotGhost.cs:166-176, 259-264); the nearest "
                    + "trigger edge is " + best.ToString("0.#") + " units from the transform, so a "
                    + "bot ghost can hover there pressing without entering";
            var arena = Boss != null ? Boss.Arena : GetComponentInParent<Room>();
            if (arena != null)
            {
                var band = KitRoom.GhostBand(arena);
                float basePy = arena.transform.position.y;
                // Fails only when the whole press circle lies outside the band; with the base at 0
                // and a band of (10, 60), a transform at y -1 fails because -1 + 10 < 10.
                if (t.y + BotPressRadius < basePy + band.x || t.y - BotPressRadius > basePy + band.y)
                    return "its transform, where a bot ghost flies to press Action, is more "
                        + "than " + BotPressRadius.ToString() + " units outside the band a free ghost "
                        + "can reach (gaps.md R2)";
            }
            return null;
        }

        /// <summary>
        /// This station's active ghost enter triggers - layer 11 or 20 - on
        /// its own root or a direct child only.
        /// </summary>
        private List<Collider> EnterTriggers()
        {
            var list = new List<Collider>();
            // Searches inactive objects too, then keeps only triggers on the root or a direct
            // child whose own GameObject is active and on a zone layer; the collider's enabled
            // flag is not checked.
            foreach (var c in GetComponentsInChildren<Collider>(true))
            {
                if (c == null || !c.isTrigger) continue;
                var t = c.transform;
                if (t != transform && t.parent != transform) continue;
                if (!c.gameObject.activeSelf) continue;
                int l = c.gameObject.layer;
                if (l != Layers.Zone && l != Layers.Zones) continue;
                list.Add(c);
            }
            return list;
        }

        private static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            float len2 = ab.sqrMagnitude;
            // Projects p onto the segment and clamps to its ends; a near-zero segment measures to
            // a, so p (3, 4) with a = b = (0, 0) gives 5.
            float u = len2 > 1e-6f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2) : 0f;
            return (p - (a + ab * u)).magnitude;
        }

        /// <summary>One enter trigger's footprint in world space: a box's
        /// centre and half-size, or a capsule's two inner sphere centres and
        /// radius - a sphere is the degenerate A == B capsule.</summary>
        private struct Footprint2D
        {
            /// <summary>
            /// For a box, A is the centre and Half the half-size; for a capsule or sphere, A and B
            /// are the inner segment ends and R the radius.
            /// </summary>
            public bool IsBox;
            public Vector2 A, B, Half;
            public float R;
            public float MinY { get { return IsBox ? A.y - Half.y : Mathf.Min(A.y, B.y) - R; } }
            public float MaxY { get { return IsBox ? A.y + Half.y : Mathf.Max(A.y, B.y) + R; } }

            /// <summary>
            /// The box test is per axis, so the press circle is treated as its bounding square.
            /// </summary>
            public bool Covers(Vector2 p, float radius, float reach)
            {
                if (IsBox)
                {
                    return Mathf.Abs(p.x - A.x) + radius <= Half.x + reach
                        && Mathf.Abs(p.y - A.y) + radius <= Half.y + reach;
                }
                return SegmentDistance(p, A, B) + radius <= R + reach;
            }

            /// <summary>
            /// Returns zero when p is inside the footprint, otherwise the gap to its edge.
            /// </summary>
            public float Distance(Vector2 p)
            {
                if (IsBox)
                {
                    float dx = Mathf.Max(0f, Mathf.Abs(p.x - A.x) - Half.x);
                    float dy = Mathf.Max(0f, Mathf.Abs(p.y - A.y) - Half.y);
                    return Mathf.Sqrt(dx * dx + dy * dy);
                }
                return Mathf.Max(0f, SegmentDistance(p, A, B) - R);
            }
        }

        private static Footprint2D Footprint(Collider c)
        {
            var tr = c.transform;
            Vector3 ls = tr.lossyScale;
            // Uses the absolute lossy scale; a box's half-size is its size times the x and y
            // scale, treated as axis-aligned.
            float sx = Mathf.Abs(ls.x), sy = Mathf.Abs(ls.y), sz = Mathf.Abs(ls.z);
            var f = new Footprint2D();
            var cap = c as CapsuleCollider;
            if (cap != null)
            {
                Vector2 centre = (Vector2)tr.TransformPoint(cap.center);
                Vector2 seg;
                float radiusScale, heightScale;
                if (cap.direction == 0) { /* x */
                    radiusScale = Mathf.Max(sy, sz);
                    heightScale = sx;
                    seg = ((Vector2)tr.right).normalized;
                }
                else if (cap.direction == 1) { /* y */
                    radiusScale = Mathf.Max(sx, sz);
                    heightScale = sy;
                    seg = ((Vector2)tr.up).normalized;
                }
                else { /* z */
                    radiusScale = Mathf.Max(sx, sy);
                    // A capsule along z is seen end-on and reduces to a circle at its centre.
                    heightScale = 0f;
                    seg = Vector2.zero;
                }
                f.R = cap.radius * radiusScale;
                // The inner half-length is half the scaled height minus the radius, floored at
                // zero; radius 2 and height 10 along y at unit scale give R 2 and ends 3 either
                // side of the centre.
                float inner = Mathf.Max(0f, cap.height * 0.5f * heightScale - f.R);
                f.A = centre - seg * inner;
                f.B = centre + seg * inner;
            }
            else
            {
                var sph = c as SphereCollider;
                if (sph != null)
                {
                    var sc = (Vector2)tr.TransformPoint(sph.center);
                    f.A = f.B = sc;
                    f.R = sph.radius * Mathf.Max(sx, Mathf.Max(sy, sz));
                }
                else
                {
                    var box = c as BoxCollider;
                    if (box != null)
                    {
                        f.IsBox = true;
                        f.A = (Vector2)tr.TransformPoint(box.center);
                        f.Half = new Vector2(box.size.x * 0.5f * sx, box.size.y * 0.5f * sy);
                    }
                    else
                    {
                        // Other collider types use the collider's world bounds as a box.
                        var b = c.bounds; // exotic trigger type: over-estimate
                        f.IsBox = true; f.A = b.center;
                        f.Half = b.extents;
                    }
                }
            }
            return f;
        }
        #endregion
        #region MonoBehaviour

        private void OnDestroy()
        {
            // Removes the station added by KitStations.Register in Init.
            KitStations.Unregister(this);
        }
        #endregion
    }
}
