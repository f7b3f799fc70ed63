using System;
using HarmonyLib;
using UnityEngine;

namespace LabyrinthBoss
{
    /// <summary>
    /// One thing a player works in the labyrinth: a trap of a group, a lever that drops a gate,
    /// or the horn on Asterion's back. It registers with the patches, and acts when its trap
    /// enters its Action state: a lever toggles its gate, the horn asks Asterion for a charge, a
    /// group's leader fires the group's followers with it.
    /// </summary>
    internal class Station : MonoBehaviour
    {
        public enum Kind
        {
            Trap,
            Lever,
            Horn,
        }

        private static readonly AccessTools.FieldRef<PropTrap, Quaternion> s_attackRot =
            AccessTools.FieldRefAccess<PropTrap, Quaternion>("m_attackRot");

        /// <summary>The tint a follower flashes when its group fires or changes hands.</summary>
        private static readonly Color FlashTint = new Color(1f, 0.85f, 0.4f, 0.35f);

        public int Cx, Cy;
        /// <summary>The collidable marker shown while the station is hidden.</summary>
        public GameObject StandIn;

        private LabyrinthBoss m_boss;
        private BoxCollider m_blocker;
        private bool m_suspended;
        // Set when a lock pushed an occupant out; action stays off until ClearExitGuard.
        private bool m_exitGuard;
        private float m_readyAt;
        private float m_flashUntil = -1f;

        public Kind StationKind { get; private set; }
        public TrapGroup Group { get; private set; }
        public int GateIndex { get; private set; }
        public int Phase { get; private set; }
        public PropTrap Trap { get; private set; }
        public AnimStateMachine States { get; private set; }
        public bool Locked { get; private set; }

        /// <summary>The trap's first effect offset: x along the aim, y straight up.</summary>
        public Vector2 EffectOffset { get; private set; }

        /// <summary>A human sits in the horn.</summary>
        public bool Ridden
        {
            get
            {
                PlayerData p = Trap != null && !m_suspended && Trap.GetInhabited() ? Trap.GetInhabitingPlayerData() : null;
                return p != null && !p.IsBot;
            }
        }

        public void Init(LabyrinthBoss boss, Kind kind, int phase, int gateIndex, float aim, TrapGroup group)
        {
            m_boss = boss;
            StationKind = kind;
            Phase = phase;
            GateIndex = gateIndex;
            Group = group;
            Trap = GetComponent<PropTrap>();
            States = GetComponent<AnimStateMachine>();
            if (Trap != null)
            {
                if (kind == Kind.Trap)
                {
                    // The layout's aim is where the trap points until someone turns it.
                    Util.Set(Trap, "m_attackAngleInitial", aim);
                    s_attackRot(Trap) = Quaternion.Euler(0f, 0f, Trap.EvaluateAngle(aim));
                }
                var effects = Util.Get<System.Collections.Generic.List<DamageEffectData>>(Trap, "m_attackDamageEffects");
                DamageEffectData d = effects != null && effects.Count > 0 ? effects[0] : null;
                if (d != null)
                    EffectOffset = new Vector2(d.m_offsetX != null ? (d.m_offsetX.Min + d.m_offsetX.Max) * 0.5f : 0f,
                                               d.m_offsetY != null ? (d.m_offsetY.Min + d.m_offsetY.Max) * 0.5f : 0f);
            }
            if (States != null) States.SetDelegateOnEnterState(OnEnterState);
            Patches.RegisterStation(this);
        }

        public void SetBlocker(BoxCollider blocker)
        {
            m_blocker = blocker;
        }

        /// <summary>A locked station cannot be worked; whoever is in it is pushed out.</summary>
        public void SetLocked(bool locked)
        {
            Locked = locked;
            if (!locked || Trap == null) return;
            if (Trap.GetInhabited())
            {
                m_exitGuard = true;
                Trap.DisableAction();
            }
        }

        public void ClearExitGuard()
        {
            if (!m_exitGuard) return;
            m_exitGuard = false;
            if (Trap != null && !m_suspended) Trap.EnableAction();
        }

        /// <summary>Switched off (the fight is over, or the horn while Asterion is open) or back on.</summary>
        public void SetSuspended(bool suspended)
        {
            if (Trap == null || m_suspended == suspended) return;
            m_suspended = suspended;
            try
            {
                if (suspended)
                {
                    Trap.DisableAction();
                    string s = States != null ? States.GetStateName() : null;
                    if (s == "Activate" || s == "Active" || s == "Action") States.SetState("Deactivate");
                }
                else if (!m_exitGuard)
                {
                    Trap.EnableAction();
                }
            }
            catch (Exception e) { Util.WarnOnce("station suspend", e); }
        }

        /// <summary>The horn rides on Asterion's back; its prompt stays below the boss bar.</summary>
        public void FollowAsterion(Asterion a)
        {
            Vector3 p = a.transform.position;
            transform.position = new Vector3(p.x, p.y, transform.position.z);
            GameObject prompt = Trap != null ? Util.Get<GameObject>(Trap, "m_actionableIndicator") : null;
            if (prompt == null) return;
            float y = Mathf.Min(p.y + Util.Get<float>(Trap, "m_actionableIndicatorOffset"), m_boss.PromptCeiling);
            prompt.transform.position = new Vector3(p.x, y, prompt.transform.position.z);
        }

        /// <summary>The rider's move input.</summary>
        public Vector2 RiderStick()
        {
            return Ridden ? Trap.GetInhabitingPlayerData().GetInputMove() : Vector2.zero;
        }

        /// <summary>A new leader took the group: an empty follower gets ready to fire with it.</summary>
        public void WakeAsFollower(PropTrap leaderTrap)
        {
            if (Trap == null || Trap.GetInhabited()) return;
            m_readyAt = Time.time + Tuning.FollowerReadyTime;
            AimWith(leaderTrap);
            // It stands up with its leader, so both are ready for the first volley together.
            if (!Locked && !m_suspended && States != null && States.GetStateName() == "Inactive") States.SetState("Activate");
        }

        /// <summary>Runs in place of the trap's own state update while another member leads.</summary>
        public void MirrorLeader(Station leader, int stateId, string stateName)
        {
            AimWith(leader.Trap);
            if (Locked || m_suspended || States == null || Time.time < m_readyAt) return;
            string lead = leader.States != null ? leader.States.GetStateName() : null;
            if ((lead == "Active" || lead == "Action") && stateName == "Inactive") States.SetState("Activate");
        }

        /// <summary>Fires this empty follower with its leader; true when it fired.</summary>
        public bool TryFireAsFollower(PropTrap leaderTrap)
        {
            if (Trap == null || Locked || m_suspended || Trap.GetInhabited() || States == null
                || States.GetStateName() != "Active") return false;
            AimWith(leaderTrap);
            Attacks attacks = Trap.GetAttackComponent();
            if (attacks == null || !attacks.StartAttack(0)) return false;
            States.SetState("Action");
            return true;
        }

        public void Flash(PlayerData leaderData)
        {
            ColorTinterBase tint = GetComponent<ColorTinterBase>();
            if (tint == null) tint = gameObject.AddComponent<ColorTinterBase>();
            if (m_flashUntil < 0f) tint.AddTint(FlashTint);
            m_flashUntil = Time.time + 0.2f;
        }

        private void AimWith(PropTrap leaderTrap)
        {
            if (Trap == null || leaderTrap == null) return;
            s_attackRot(Trap) = Quaternion.Euler(0f, 0f, Trap.EvaluateAngle(leaderTrap.GetFaceRotation(-1).eulerAngles.z));
        }

        private void OnEnterState(int oldStateId, string oldStateName)
        {
            if (States == null || States.GetStateName() != "Action" || m_suspended || m_boss == null) return;
            try
            {
                switch (StationKind)
                {
                    case Kind.Lever:
                        Gate g = m_boss.GateAt(GateIndex);
                        if (g != null) g.Toggle();
                        SelfTest.Note("lever " + GateIndex + " pulled");
                        break;
                    case Kind.Horn:
                        if (m_boss.Body != null)
                        {
                            float r = Trap.GetFaceRotation(-1).eulerAngles.z * Mathf.Deg2Rad;
                            m_boss.Body.RequestCharge(new Vector2(Mathf.Cos(r), Mathf.Sin(r)), true);
                            SelfTest.Note("horn blown");
                        }
                        break;
                    default:
                        if (Group != null && Group.Leader == Trap) Group.FireFollowers(this);
                        break;
                }
            }
            catch (Exception e) { Util.WarnOnce("station action", e); }
        }

        private void Update()
        {
            if (m_flashUntil >= 0f && Time.time >= m_flashUntil)
            {
                m_flashUntil = -1f;
                ColorTinterBase tint = GetComponent<ColorTinterBase>();
                if (tint != null) tint.RemoveTint(FlashTint);
            }
            // An empty follower left standing ready goes back down once its group has no leader.
            if (Group != null && Trap != null && States != null && !Trap.GetInhabited()
                && States.GetStateName() == "Active" && Group.Leader == null)
                States.SetState("Deactivate");
        }

        private void OnDestroy()
        {
            Patches.UnregisterStation(this);
        }
    }
}
