using System;
using System.Collections.Generic;
using BossKit;
using UnityEngine;

namespace CthulhuBoss
{
    /// <summary>
    /// The ink-rite stations. Four back idols pour the tide-gates (rising with the boss
    /// at 80, redirected at the Elder Signs once it is a little mad); the two front idols wake at
    /// Glass Hunger and are its only ways in, choosing heart or sign with Mad; the traps are the
    /// sluice tiles in the gate niches (merged with the gate code — there is no separate “gate”).
    /// Every entity line is exact world pixels from the room JSON.
    /// </summary>
    internal sealed class DrownedStations
    {
        private readonly DrownedGod m_god;

        public readonly List<KitStation> Idols = new List<KitStation>();
        public readonly List<KitStation> FrontIdols = new List<KitStation>();
        public readonly KitStation[] Sluices = new KitStation[2];   // 0 left, 1 right
        public KitStation Seat;

        private readonly List<PendingFlood> m_floods = new List<PendingFlood>();
        private readonly Dictionary<KitStation, Vector2> m_local = new Dictionary<KitStation, Vector2>();
        private bool m_frontAwake;

        public DrownedStations(DrownedGod god)
        {
            m_god = god;
        }

        public void Spawn()
        {
            SpawnIdol(new Vector2(-121f, 24f), false);   // back door — left
            SpawnIdol(new Vector2(121f, 24f), false);    // back door — right
            SpawnIdol(new Vector2(-116f, -46f), true);   // front door — left (heart)
            SpawnIdol(new Vector2(116f, -46f), true);    // front door — right (sign)

            Sluices[0] = SpawnSluice(new Vector2(-100f, 50f), 0, new[] { 270f, 330f });
            Sluices[1] = SpawnSluice(new Vector2(100f, 50f), 1, new[] { 270f, 210f });

            Seat = m_god.SpawnStation(DrownedTemplates.SeatT, new Vector2(0f, -48f), new StationSpec
            {
                Kind = "Seat",
                HumanOnly = true,                              // the pyre never holds the mad man
                DrawnSeatLocal = new Vector2(0f, 24f),
                ActionCentreLocal = new Vector2(0f, 17f),
                BlockerLocal = new Rect(-12f, 0f, 24f, 8f),
                ExitAfterIdle = 2.5f
            });
            m_local[Seat] = new Vector2(0f, -48f);
        }

        private void SpawnIdol(Vector2 at, bool front)
        {
            var spec = new StationSpec
            {
                Kind = front ? "IdolFront" : "IdolBack",
                WakePhase = front ? 2 : 1,
                WakeByBoss = front,
                DimWhenDormant = !front,                       // back idols stand empty until Rising
                AimInitial = Mathf.Repeat(Mathf.Atan2(-at.y, -at.x) * Mathf.Rad2Deg, 360f),
                DrawnSeatLocal = new Vector2(0f, 26f), ActionCentreLocal = new Vector2(0f, 19f),
                BlockerLocal = new Rect(-10f, 0f, 20f, 8f),
                ExitAfterIdle = 2.5f,
                CanHit = IdolCanHit, ShouldEnter = IdolShouldEnter, BotAim = IdolBotAim
            };
            var st = m_god.SpawnStation(DrownedTemplates.IdolT, at, spec);
            m_local[st] = at;
            st.Fired += s => DrownedCues.Play(DrownedCues.Whisper, s.transform);
            Idols.Add(st);
            if (front) FrontIdols.Add(st);
        }

        private KitStation SpawnSluice(Vector2 at, int side, float[] angles)
        {
            var st = m_god.SpawnStation(DrownedTemplates.SluiceT, at, new StationSpec
            {
                Kind = side == 0 ? "SluiceL" : "SluiceR",
                AimInitial = 270f,
                DrawnSeatLocal = new Vector2(0f, 9f), ActionCentreLocal = new Vector2(0f, 17f),
                ExitAfterIdle = 2.5f,
                CanHit = SluiceCanHit, ShouldEnter = SluiceShouldEnter, BotAim = SluiceBotAim
            });
            Util.Set(st.Trap, "m_attackAnglesList", angles);
            m_local[st] = at;
            st.Fired += s => OnSluice(s, side);
            return st;
        }

        /// <summary>0 = left, 1 = right.</summary>
        private int SideOf(KitStation st) => st == Sluices[1] ? 1 : 0;

        private static bool SluiceReady(KitStation st)
        {
            var trap = st.Trap != null ? st.Trap.GetAttackComponent() : null;
            return trap != null && trap.CanAttack(false);
        }

        private bool FloodPending(KitStation st)
        {
            foreach (var f in m_floods) if (f.Station == st) return true;
            return false;
        }

        private void OnSluice(KitStation st, int side)
        {
            DrownedCues.Play(DrownedCues.Sluice, st.transform);
            // The sluice swings, the level stays down for its beat, then the gate opens.
            m_floods.Add(new PendingFlood { Station = st, Side = side, At = m_god.Now + 0.16f });
        }

        public void Tick(float now)
        {
            // The loop walks backwards so that RemoveAt does not skip the next pending flood.
            for (int i = m_floods.Count - 1; i >= 0; i--)
            {
                var f = m_floods[i];
                if (now < f.At) continue;
                m_floods.RemoveAt(i);
                // The entry is removed before the null check, so a destroyed station's flood is
                // simply discarded.
                if (f.Station == null) continue;
                // A flood that comes due outside the fight, or while the boss is Rearing or Over,
                // is dropped and its cooldown refunded, so the sluice is not wasted.
                if (!m_god.Fighting || m_god.Current == DrownedGod.Mode.Rearing || m_god.Current == DrownedGod.Mode.Over)
                {
                    f.Station.RefundCooldown();
                    continue;
                }
                m_god.Temple.LaneFor(f.Side, f.Station.AimDegrees).Flood(now);
            }

            // A lit gate signals a pending swing at the hero's own door.
            for (int s = 0; s < 2; s++)
            {
                var st = Sluices[s];
                if (st == null) continue;
                // A gate glows only while someone occupies the sluice during the fight, and the
                // sluice is either ready or already has a flood queued.
                bool light = st.Occupant != null && m_god.Fighting && (SluiceReady(st) || FloodPending(st));
                var door = light ? m_god.Temple.LaneFor(s, st.AimDegrees) : null;
                // Lanes come in pairs per side at indices side*2 and side*2+1. Each pair is reset
                // every tick, so at most the aimed one glows.
                m_god.Temple.Lanes[s * 2].SetGlow(door == m_god.Temple.Lanes[s * 2]);
                m_god.Temple.Lanes[s * 2 + 1].SetGlow(door == m_god.Temple.Lanes[s * 2 + 1]);
            }

            // While the front idols are dormant they sit greyed-out; the boss switches
            // them on in Glass Hunger.
            if (!m_frontAwake)
            {
                foreach (var front in FrontIdols)
                {
                    if (front == null || !front.Dormant) continue;
                    var anim = front.GetComponent<exSpriteAnimation>();
                    var sheet = DrownedTemplates.Env["DrownedIdol_greyedOut"];
                    if (anim != null && !anim.IsPlaying(sheet.name))
                        anim.Play(sheet);
                }
            }
        }

        public void WakeFront()
        {
            // Setting this flag stops Tick from reapplying the greyed-out animation after the
            // idols are switched to the inactive look.
            m_frontAwake = true;
            m_god.WakeStations(2);
            foreach (var st in FrontIdols)
            {
                if (st == null) continue;
                var anim = st.GetComponent<exSpriteAnimation>();
                if (anim != null) anim.Play(DrownedTemplates.Env["DrownedIdol_inactive"]);
            }
            KitSelfTest.Note("front idols awake");
        }

        public void ClearPending()
        {
            // Every queued flood gives its cooldown back before the queue is cleared, matching the
            // refund Tick gives to a flood that comes due outside the fight.
            foreach (var f in m_floods)
                if (f.Station != null) f.Station.RefundCooldown();
            m_floods.Clear();
        }

        // ------------------------------------------------------------ aiming truth

        private Vector2 LocalOf(KitStation st)
        {
            // Stations spawned here are looked up by their recorded room position. Any other
            // station falls back to converting its world position.
            return m_local.TryGetValue(st, out var v) ? v : m_god.RoomLocal(st.transform.position);
        }

        /// <summary>The eye: the Shot bullet spawns at the trap’s basePosition + (0,4) and flies on
        ///  that line until a wall.</summary>
        private Vector2 ShotOrigin(KitStation st) => LocalOf(st) + new Vector2(0f, 4f);

        /// <summary>(POS_TARGET heart, ±4 tol) at Happy, a random open Sign at Lovely, ±8 tol at Angry;
        ///  Mad ≥ 80 close. Static and non-targeted shots cannot fire.</summary>
        internal bool IdolTarget(Vector2 heroFeet, out Vector2 target, out bool isHero)
        {
            target = Vector2.zero;
            isHero = false;
            if (!m_god.Fighting || m_god.Current == DrownedGod.Mode.Dream || m_god.Current == DrownedGod.Mode.Rearing ||
                m_god.Current == DrownedGod.Mode.Over)
                return false;
            float mad = m_god.Mad.Value;
            // At 80 and above the idols never fire. Note that a value strictly between 79 and 80
            // falls through the Happy test to the Lovely branch.
            if (mad >= 80f) return false;                                  // the door is dead
            // Mad from 55 to 79 aims at the hero's feet, nudged slightly down, with the tight 4
            // tolerance.
            if (mad >= 55f && mad <= 79f)                                  // HAPPY
            {
                target = heroFeet + new Vector2(0f, -0.6f);
                isHero = true;
                return true;
            }
            if (mad >= 30f)                                                // LOVELY
            {
                float best = float.MaxValue;
                bool found = false;
                foreach (var sign in m_god.Temple.Signs)
                {
                    if (sign == null || sign.State != ElderSign.Kind.Clean) continue;
                    float d = (sign.Centre - heroFeet).magnitude;
                    // Only open signs within 40 units of the hero count, and the nearest one wins.
                    // Ties keep the first sign found, because equal distance is skipped.
                    if (d > 40f || d >= best) continue;
                    best = d; target = sign.Centre; found = true;
                }
                // With no open sign in range, Lovely gives no target, and the idols are neither
                // entered nor fired.
                return found;                                              // nothing open → no door
            }
            return false;                                                  // ANGRY pours; bots hunt with the boss
        }

        /// <summary>Shot maths: ray vs point perpendicular distance ≤ tol, shot uses cos/sin.</summary>
        internal static bool ShotHits(Vector2 origin, float angleDeg, Vector2 target, float tol)
        {
            float r = angleDeg * Mathf.Deg2Rad;
            var dir = new Vector2(Mathf.Cos(r), Mathf.Sin(r));
            Vector2 d = target - origin;
            // A target at or behind the origin along the aim never counts, even when its
            // perpendicular distance is inside tolerance.
            if (Vector2.Dot(d, dir) <= 0f) return false;                  // behind the eye: no bullet
            // Perpendicular distance from the target to the shot line is the 2D cross product of
            // the offset with the unit direction. Example: origin (0,0), angle 0°, target (10,3)
            // gives 3, a hit at tol 4 and a miss for a tighter tolerance.
            return Mathf.Abs(d.x * dir.y - d.y * dir.x) <= tol;
        }

        /// <summary>What the kit AI does to a commanded aim: AimAt snaps to 7.5°, and the Idol’s aim
        ///  property sets initial + currentAngle, which updates the angles list and only then Aims.</summary>
        internal static float SnappedAngle(float exactDeg, float initialDeg)
        {
            // Snapping is measured from the station's initial aim, not from zero. Example: initial
            // 20°, exact 31° rounds (11/7.5 ≈ 1.47) to 1 step, giving 27.5°.
            return Mathf.Round((exactDeg - initialDeg) / 7.5f) * 7.5f + initialDeg;
        }

        private float InitialAim(KitStation st) => st.Spec.AimInitial ?? 0f;

        /// <summary>Four-angle doors: the snapped angle is the one that fires. Eight-angle doors may
        ///  snap off a grazing heart, so the prompt also demands the exact aim hold up (conservative).</summary>
        private bool IdolCanHit(KitStation st, Player hero)
        {
            if (!IdolTarget(m_god.RoomLocal(hero.transform.position), out Vector2 t, out bool isHero)) return false;
            Vector2 o = ShotOrigin(st);
            if (!KitGeom.LineClear(m_god.World(o), m_god.World(t), Layers.WallsMask)) return false;
            return ShotHits(o, st.AimDegrees, t, isHero ? 4f : 8f) && ShotClear(st, o, st.AimDegrees, t);
        }

        private bool IdolShouldEnter(KitStation st, Player hero)
        {
            if (!IdolTarget(m_god.RoomLocal(hero.transform.position), out Vector2 t, out bool isHero)) return false;
            Vector2 o = ShotOrigin(st);
            if (!KitGeom.LineClear(m_god.World(o), m_god.World(t), Layers.WallsMask)) return false;
            // ShouldEnter tests the angle a bot would actually get after snapping, while CanHit
            // tests the current aim, so an occupied idol is judged by where it points now.
            float snapped = SnappedAngle(Mathf.Atan2(t.y - o.y, t.x - o.x) * Mathf.Rad2Deg, InitialAim(st));
            if (!ShotHits(o, snapped, t, isHero ? 4f : 8f)) return false;
            return ShotClear(st, o, snapped, t);
        }

        /// <summary>The actual Shot bullet, not the straight segment, must lawfully fire: its first solid
        ///  contact may be only the aimed target. Overlaps are checked at the shot-center height and the
        ///  distance is advanced forward only so the exactly adjacent target is not rejected as already
        ///  overlapping; thin wall line-of-sight cannot penetrate a box cast in the far direction.</summary>
        private bool ShotClear(KitStation st, Vector2 o, float angleDeg, Vector2 target)
        {
            var trapNow = st.Trap != null ? st.Trap.transform : st.transform;
            float r = angleDeg * Mathf.Deg2Rad;
            var dir = new Vector2(Mathf.Cos(r), Mathf.Sin(r));
            // The cast only runs as far as the target's projection on the shot line, so colliders
            // beyond the target never block. A target behind the origin clamps to zero, and then
            // only the overlap test applies.
            float maxDistance = Mathf.Max(0f, Vector2.Dot(target - o, dir));
            Vector3 center = m_god.World(o + new Vector2(0f, 1.04f));
            // The origin's depth is dropped to zero so the box sits in the same plane the cast
            // runs in.
            center.z = 0f;
            var halfExtents = new Vector3(4.72f, 2.76f, 1f);
            int overlaps = Physics.OverlapBoxNonAlloc(center, halfExtents, s_overlap, Quaternion.identity,
                Layers.WallsMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < overlaps; i++)
            {
                var col = s_overlap[i];
                // Anything overlapping the box at the origin that is not part of this trap means
                // the shot would hit it first, so the aim is refused.
                if (col != null && !col.transform.IsChildOf(trapNow)) return false;
            }
            // With no distance to travel, the overlap test alone decides; a zero-length box cast
            // is skipped.
            if (maxDistance < 0.01f) return true;
            int hits = Physics.BoxCastNonAlloc(center, halfExtents, new Vector3(dir.x, dir.y, 0f), s_hits,
                Quaternion.identity, maxDistance, Layers.WallsMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                var col = s_hits[i].collider;
                // Any hit along the way that is not the trap itself blocks the shot. The target's
                // own collider is not exempted, so a solid target that is hit also refuses the
                // shot.
                if (col != null && !col.transform.IsChildOf(trapNow)) return false;
            }
            return true;
        }

        /// <summary>
        /// These shared buffers hold at most 16 results per query; further colliders in a crowded
        /// box are not seen. Being static, they are shared by every instance.
        /// </summary>
        private static readonly Collider[] s_overlap = new Collider[16];
        private static readonly RaycastHit[] s_hits = new RaycastHit[16];

        private Vector2? IdolBotAim(KitStation st, Player hero)
        {
            if (!IdolTarget(m_god.RoomLocal(hero.transform.position), out Vector2 t, out _)) return null;
            // BotLogiq aims the trap; the kit AI aims the pivot — aim a little high, same direction.
            return m_god.World(t + new Vector2(0f, 22f));
        }

        private bool SluiceWants()
        {
            if (!m_god.Fighting || m_god.Current == DrownedGod.Mode.Dream || m_god.Current == DrownedGod.Mode.Rearing ||
                m_god.Current == DrownedGod.Mode.Over)
                return false;
            float mad = m_god.Mad.Value;
            // Sluices are wanted only for Mad from 40 to 79 and outside the Dream, Rearing and
            // Over modes.
            return mad >= 40f && mad <= 79f;
        }

        /// <summary>The gate the hero is in or nearly in.</summary>
        internal Lane SluiceLane(int side, Vector2 heroFeet)
        {
            var outer = m_god.Temple.Lanes[side * 2];
            var inner = m_god.Temple.Lanes[side * 2 + 1];
            float now = m_god.Now;
            // The inner lane is checked before the outer, so if the hero stands in both, the inner
            // wins. A lane already wet at the hero's feet is skipped.
            if (inner.Contains(heroFeet) && !inner.WetAt(heroFeet, now)) return inner;
            if (outer.Contains(heroFeet) && !outer.WetAt(heroFeet, now)) return outer;
            return null;
        }

        private bool SluiceShouldEnter(KitStation st, Player hero)
        {
            return SluiceWants() && SluiceLane(SideOf(st), m_god.RoomLocal(hero.transform.position)) != null;
        }

        private bool SluiceCanHit(KitStation st, Player hero)
        {
            if (!SluiceWants()) return false;
            var heroFeet = m_god.RoomLocal(hero.transform.position);
            var lane = m_god.Temple.LaneFor(SideOf(st), st.AimDegrees);
            return lane.Contains(heroFeet) && !lane.WetAt(heroFeet, m_god.Now);
        }

        private Vector2? SluiceBotAim(KitStation st, Player hero)
        {
            if (!SluiceWants()) return null;
            var lane = SluiceLane(SideOf(st), m_god.RoomLocal(hero.transform.position));
            if (lane == null) return null;
            Vector2 pivot = LocalOf(st) + new Vector2(0f, 9f);           // the lane centre at gate height
            // The bot aim point is 60 units along the chosen lane's direction from the pivot.
            return m_god.World(pivot + lane.Dir * 60f);
        }

        private sealed class PendingFlood { public KitStation Station; public int Side; public float At; }
    }
}
