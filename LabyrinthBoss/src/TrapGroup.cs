/*
 * Keeps a set of trap stations under one leader and works out shots at the hero. Leadership is
 * recomputed at most once per frame when LeaderStation, Leader or LastLeaderData is read, and is
 * also set directly by OnMemberEntered. Any extra inhabited station is released through
 * PropTrap.ReleasePlayer. A leader change wakes and flashes the other active members as followers,
 * and FireFollowers makes them fire alongside the leader. GetSolution, also cached per frame,
 * tests every member and aim against the kind's reach, width and speed from KindInfo, then
 * raycasts for obstacles.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace LabyrinthBoss {
    /// <summary>
    /// A group of trap stations that fire together: one inhabited station leads and the
    /// others follow it.  A human player takes the lead over a bot.
    /// </summary>
    internal class TrapGroup {

        public readonly string Id;
        public readonly int Phase;
        public readonly string Name;
        /// <summary>
        /// When null, GetSolution derives one aim per gunner from the direction to the hero instead
        /// of using a fixed list.
        /// </summary>
        public readonly float[] Aims;
        public string Kind;
        public bool Live;

        private Station m_leader;
        private PlayerData m_lastLeaderData;
        private Solution m_solution;

        public readonly List<Station> Members = new List<Station>();
        /// <summary>
        /// Set to Time.time on every FireFollowers call; the starting -100 is earlier than any
        /// Time.time value.
        /// </summary>
        public float LastVolley = -100f;

        /// <summary>
        /// -1 never matches a frame count, so the first Refresh, and the first Refresh after
        /// Invalidate, always recomputes.
        /// </summary>
        private int m_frame = -1;
        private int m_solutionFrame = -1;

        /// <summary>
        /// Looked up once by name with Util.F; if the method is absent this stays null and Release
        /// does nothing.
        /// </summary>
        private static readonly MethodInfo s_release = typeof(PropTrap).GetMethod("ReleasePlayer", Util.F);

        public TrapGroup(GroupSpec spec, string kind) {
            Id = spec.Id;
            Phase = spec.Phase;
            Name = spec.Name;
            Aims = spec.Aims;
            Kind = kind;
        }

        public Station LeaderStation {
            get {
                Refresh();
                return m_leader;
            }
        }

        public PropTrap Leader {
            get {
                var station = LeaderStation;
                return station != null ? station.Trap : null;
            }
        }

        public PlayerData LastLeaderData {
            get {
                Refresh();
                return m_lastLeaderData;
            }
        }

        /// <summary>
        /// Calls Refresh through Leader; returns false when there is no leader, so a lone trap
        /// never counts as a follower.
        /// </summary>
        public bool IsFollower(PropTrap trap) {
            var leader = Leader;
            return leader != null && leader != trap;
        }

        public void Invalidate() {
            m_frame = -1;
        }

        /// <summary>Recomputes the leader at most once per frame.</summary>
        public void Refresh() {
            if (m_frame == Time.frameCount) return;
            m_frame = Time.frameCount;
            Recompute();
        }

        /// <summary>
        /// A station counts only if it is active in the hierarchy, its trap reports inhabited, and
        /// the trap has an actioner.
        /// </summary>
        private static bool Inhabited(Station s) {
            return s != null && s.Trap != null && s.gameObject.activeInHierarchy
                && s.Trap.GetInhabited() && s.Trap.GetActioner() != null;
        }

        /// <summary>
        /// The only swap allowed is a bot leader giving way to a human; humans never yield, bots
        /// never yield to bots, and null data on either side means no swap.
        /// </summary>
        private static bool BotYieldsToHuman(PlayerData current, PlayerData candidate) {
            return current != null && current.IsBot && candidate != null && !candidate.IsBot;
        }

        /// <summary>
        /// Keeps the current leader while it is still inhabited. Then each other inhabited member
        /// either takes over, if a human replaces a bot, or is released. Example: with no prior
        /// leader and members A (bot), B (human), C (human), A leads, B displaces and releases A,
        /// and C is released.
        /// </summary>
        private void Recompute() {
            var previous = m_leader;
            if (!Inhabited(m_leader)) m_leader = null;

            for (int i = 0; i < Members.Count; i++) {
                var member = Members[i];
                if (member == m_leader || !Inhabited(member)) continue;

                if (m_leader == null) {
                    m_leader = member;
                    continue;
                }

                var leaderData = m_leader.Trap.GetInhabitingPlayerData();
                var memberData = member.Trap.GetInhabitingPlayerData();
                if (BotYieldsToHuman(leaderData, memberData)) {
                    var displaced = m_leader;
                    m_leader = member;
                    Release(displaced);
                } else {
                    Release(member);
                }
            }

            // Followers are notified only when the leader reference actually changed.
            if (m_leader != previous) OnLeaderChanged();
        }

        public void OnMemberEntered(Station s) {
            // Stamping the frame stops a Refresh later in this frame from recomputing and
            // overriding the choice made here.
            m_frame = Time.frameCount;
            var current = m_leader;
            if (current != null && current != s && Inhabited(current)) {
                var leaderData = current.Trap.GetInhabitingPlayerData();
                var enteredData = s.Trap.GetInhabitingPlayerData();
                if (BotYieldsToHuman(leaderData, enteredData)) {
                    m_leader = s;
                    Release(current);
                } else {
                    // The entering station loses to the current leader, so it is released and
                    // nothing else changes.
                    Release(s);
                    return;
                }
            } else {
                // Reached when there is no inhabited leader or s already leads; OnLeaderChanged
                // then runs even if the leader did not change.
                m_leader = Inhabited(s) ? s : null;
            }
            OnLeaderChanged();
        }

        private void OnLeaderChanged() {
            // With no leader, m_lastLeaderData keeps its last value, so LastLeaderData still
            // describes the previous leader.
            if (m_leader == null) return;

            var leaderData = m_leader.Trap.GetInhabitingPlayerData();
            if (leaderData != null) m_lastLeaderData = leaderData;

            for (int i = 0; i < Members.Count; i++) {
                var member = Members[i];
                if (member == m_leader || member == null || !member.gameObject.activeInHierarchy) continue;
                member.WakeAsFollower(m_leader.Trap);
                member.Flash(leaderData);
            }

            SelfTest.Note("group " + Id + " (" + Name + ") led by "
                + (leaderData == null ? "?" : leaderData.IsBot ? "a bot" : "a human"));
        }

        /// <summary>
        /// Exceptions from the reflected call are logged once under a single key and otherwise
        /// swallowed.
        /// </summary>
        private static void Release(Station s) {
            try {
                if (s != null && s.Trap != null && s_release != null)
                    s_release.Invoke(s.Trap, null);
            } catch (Exception e) { Util.WarnOnce("group release", e); }
        }

        public void FireFollowers(Station leader) {
            LastVolley = Time.time;
            var leaderData = leader.Trap.GetInhabitingPlayerData();
            // Starts at 1 so the count includes the leader. Followers add one only when
            // TryFireAsFollower succeeds, but every active follower flashes whether or not it
            // fired.
            int fired = 1;
            for (int i = 0; i < Members.Count; i++) {
                var member = Members[i];
                if (member == leader || member == null || !member.gameObject.activeInHierarchy) continue;
                if (member.TryFireAsFollower(leader.Trap)) fired++;
                member.Flash(leaderData);
            }
            SelfTest.Note("volley " + Id + " x" + fired);
        }

        /// <summary>
        /// The member and aim that would reach the hero soonest along an unobstructed line,
        /// or null.  Computed at most once per frame.
        /// </summary>
        public Solution GetSolution() {
            // Repeated calls in the same frame return the cached result, including a null from a
            // failure or from Live being false.
            if (m_solutionFrame == Time.frameCount) return m_solution;
            m_solutionFrame = Time.frameCount;
            m_solution = null;

            try {
                var hero = Util.Hero();
                if (hero == null || !Live) return null;

                // The target is the hero's position offset by (1, 9), not the position itself.
                var target = (Vector2)hero.transform.position + new Vector2(1f, 9f);
                var info = KindInfo.Get(Kind);

                for (int i = 0; i < Members.Count; i++) {
                    var gunner = Members[i];
                    if (gunner == null || gunner.Trap == null || !gunner.gameObject.activeInHierarchy) continue;

                    var trap = gunner.Trap;
                    var spawn = (Vector2)trap.transform.position + trap.GetAttackSpawnNode(-1);

                    var aims = Aims;
                    if (aims == null) {
                        var toTarget = target - spawn;
                        aims = new[] { trap.EvaluateAngle(Mathf.Atan2(toTarget.y, toTarget.x) * Mathf.Rad2Deg) };
                    }

                    for (int j = 0; j < aims.Length; j++) {
                        float aim = aims[j];
                        float rad = aim * Mathf.Deg2Rad;
                        var dir = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
                        // The nozzle is the spawn point moved EffectOffset.x along the aim, plus
                        // EffectOffset.y straight up.
                        var nozzle = spawn + dir * gunner.EffectOffset.x + new Vector2(0f, gunner.EffectOffset.y);
                        var offset = target - nozzle;

                        // Because dir is a unit vector, 'along' is the distance to the target
                        // along the aim, and the cross product below is its sideways distance. The
                        // target must lie ahead and within Reach, and within HalfWidth + 4 of the
                        // line.
                        float along = Vector2.Dot(offset, dir);
                        if (along < 0f || along > info.Reach) continue;
                        if (Mathf.Abs(offset.x * dir.y - offset.y * dir.x) > info.HalfWidth + 4f) continue;
                        float achievable = trap.EvaluateAngle(Mathf.Atan2(offset.y, offset.x) * Mathf.Rad2Deg);
                        // The angle the trap would use toward the target must match this aim
                        // within 0.5 degrees.
                        if (Mathf.Abs(Mathf.DeltaAngle(achievable, aim)) > 0.5f) continue;

                        // Example for TrapSpearLarge (reach 46, half-width 4, speed 130): a target
                        // 26 along and 3 sideways passes both tests and gives a time of 26 / 130 =
                        // 0.2.
                        float time = along / info.Speed;
                        // Only strictly faster candidates replace the best one, so on a tie the
                        // earlier member and aim are kept; the raycast runs only for candidates
                        // that would win.
                        if (m_solution != null && time >= m_solution.Time) continue;
                        if (Blocked(gunner, nozzle, target)) continue;

                        m_solution = new Solution { Gunner = gunner, Aim = aim, Nozzle = nozzle, Time = time };
                    }
                }
            } catch (Exception e) {
                Util.WarnOnce("group solution", e);
                m_solution = null;
            }
            return m_solution;
        }

        private static bool Blocked(Station gunner, Vector2 from, Vector2 to) {
            var origin = new Vector3(from.x, from.y, 0f);
            var delta = new Vector3(to.x - from.x, to.y - from.y, 0f);
            float distance = delta.magnitude;
            // Coincident points count as unobstructed.
            if (distance < 0.001f) return false;

            // Casts in 3D physics at z = 0 with layer mask 512, ignoring trigger colliders.
            var hits = Physics.RaycastAll(origin, delta / distance, distance, 512, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++) {
                var collider = hits[i].collider;
                // Colliders belonging to the gunner's own hierarchy are skipped; any other hit
                // blocks the shot.
                if (collider != null && !collider.transform.IsChildOf(gunner.transform)) return true;
            }
            return false;
        }

        internal class Solution {
            public Station Gunner;
            public float Aim;
            public Vector2 Nozzle;
            public float Time;
        }
    }

    /// <summary>Reach, half-width and projectile speed of each trap kind.</summary>
    internal struct KindInfo {

        public float Reach;
        public float HalfWidth;
        public float Speed;

        /// <summary>
        /// Keys are matched exactly, using the dictionary's default case-sensitive comparison.
        /// </summary>
        private static readonly Dictionary<string, KindInfo> s_kinds = new Dictionary<string, KindInfo> {
            { "TrapTwoWaySpoutVert", new KindInfo(350f, 2f, 520f) },
            { "TrapTwoWaySpoutHoriz", new KindInfo(350f, 2f, 520f) },
            { "TrapFlameColumn", new KindInfo(57f, 5f, 95f) },
            { "TrapSpearLarge", new KindInfo(46f, 4f, 130f) },
            { "TrapSpearSmall", new KindInfo(51f, 3f, 145f) },
            { "TrapSpikeBlock", new KindInfo(400f, 7f, 550f) },
            { "TrapSpikeBlockTiny", new KindInfo(240f, 5f, 380f) },
            { "TrapProjectileBouncer", new KindInfo(540f, 4f, 180f) },
            { "TrapProjectileSingle", new KindInfo(475f, 4f, 48f) },
            { "TrapBackWallBladeDisc", new KindInfo(213f, 5f, 220f) },
            { "TrapPlunger", new KindInfo(108f, 6f, 600f) },
        };

        private KindInfo(float reach, float halfWidth, float speed) {
            Reach = reach;
            HalfWidth = halfWidth;
            Speed = speed;
        }

        public static KindInfo Get(string kind) {
            KindInfo info;
            if (kind != null && s_kinds.TryGetValue(kind, out info)) return info;
            // A null or unlisted kind falls back to reach 120, half-width 4 and speed 200; for
            // example, Get("TrapPlunger") returns 108, 6, 600.
            return new KindInfo(120f, 4f, 200f);
        }
    }
}
