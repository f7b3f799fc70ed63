/*
 * Builds the specs for the fissure and chute stations and works out where each would fire at a
 * hero. Each spec's CanHit, ShouldExit and BotAim delegates recompute the shot through FissureShot
 * or ChuteShot. CanHit and ShouldExit also stamp a per-station memo with the last time a shot was
 * possible, and ShouldExit reads that stamp to decide when the station has been idle too long.
 * ChuteShot caches its result per frame in the same memo, and Forget drops every memo. Shots are
 * room-local points, and BotAim converts them to world space.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using BossKit;

namespace DragonBoss
{
    /// The station brains: specs and aiming for the fissure and chute stations.
    internal static class IgnisStations
    {
        /// <summary>
        /// Per-station state shared by the exit timer and the chute frame cache.
        /// </summary>
        private sealed class Memo
        {
            public Vector2? Shot;
            /// <summary>
            /// Starting far in the past means a station that has never had a shot already reads as
            /// idle for over 100 seconds.
            /// </summary>
            public float LastTrue = -100f;
            /// <summary>
            /// -1 matches no real frame count, so the first ChuteShot call always computes.
            /// </summary>
            public int Frame = -1;
        }

        /// <summary>
        /// Keyed by Unity instance id; entries are removed only by Forget, so stations that are
        /// gone keep their memo until then.
        /// </summary>
        private static readonly Dictionary<int, Memo> s_memo = new Dictionary<int, Memo>();

        private static Memo MemoOf(KitStation st)
        {
            int id = st.GetInstanceID();
            Memo m;
            if (!s_memo.TryGetValue(id, out m))
            {
                m = new Memo();
                s_memo[id] = m;
            }
            return m;
        }

        public static void Forget() { s_memo.Clear(); }

        private static IgnisBoss BossOf(KitStation st) { return st != null ? st.Boss as IgnisBoss : null; }

        /// <summary>
        /// A boss counts as running only while it is fighting and has a hoard, because both shot
        /// functions query the hoard for cover.
        /// </summary>
        private static bool Running(IgnisBoss b)
        {
            return b != null && b.Fighting && b.Hoard != null;
        }

        private static readonly Vector2 BotTargetOffset = new Vector2(0f, 5f);

        public static StationSpec FissureSpec(int wakePhase)
        {
            var spec = new StationSpec();
            spec.Kind = "Fissure";
            spec.WakePhase = wakePhase;
            // Only stations that wake after phase 1 are woken by the boss.
            spec.WakeByBoss = wakePhase > 1;
            spec.DimWhenDormant = false;
            spec.AimInitial = 0f;
            spec.DrawnSeatLocal = Layout.FissureSeat;
            // FissureShot feeds both CanHit and ShouldExit.
            spec.CanHit = delegate(KitStation st, Player hero)
                { return Remember(st, FissureShot(st, hero).HasValue); };
            spec.ShouldExit = delegate(KitStation st, Player hero)
                { return ExitRule(st, FissureShot(st, hero).HasValue); };
            spec.BotAim = delegate(KitStation st, Player hero)
            {
                Vector2? shot = FissureShot(st, hero);
                IgnisBoss b = BossOf(st);
                // Null when there is no shot or no boss; otherwise the world point is lowered by
                // BotTargetOffset.
                return shot.HasValue && b != null ? (Vector2?)((Vector2)b.World(shot.Value) - BotTargetOffset) : null;
            };
            return spec;
        }

        /// The point the fissure lands on: the hero's offset from the station,
        /// snapped to the nearer axis when it lies inside the band, or null.
        public static Vector2? FissureShot(KitStation st, Player hero)
        {
            IgnisBoss b = BossOf(st);
            if (!Running(b) || hero == null || st.Dormant)
                return null;

            Vector2 node = b.RoomLocal(st.transform.position);
            // The hero point is raised 6 units before it is made relative to the station, the same
            // raise ChuteShot uses.
            Vector2 rel = b.RoomLocal(hero.transform.position) + new Vector2(0f, 6f) - node;
            float ax = Mathf.Abs(rel.x);
            float ay = Mathf.Abs(rel.y);
            // A lane along x needs the hero within the half-width of that axis and at an x
            // distance inside the min–max band; the y lane mirrors this.
            bool axHits = ay <= Tuning.FissureLaneHalfWidth && ax >= Tuning.FissureLaneMin && ax <= Tuning.FissureLaneMax;
            bool ayHits = ax <= Tuning.FissureLaneHalfWidth && ay >= Tuning.FissureLaneMin && ay <= Tuning.FissureLaneMax;
            Vector2 mound;
            // When both lanes qualify, the larger offset wins and a tie goes to x. For rel (4, 1)
            // on the x lane, the mound lands at node + (4, 0), dropping the y part.
            if (axHits && (!ayHits || ax >= ay))
                mound = node + new Vector2(rel.x > 0f ? ax : -ax, 0f);
            else if (ayHits)
                mound = node + new Vector2(0f, rel.y > 0f ? ay : -ay);
            else
                return null;

            // Any cover between the station and the landing point blocks the shot.
            float along;
            if (b.Hoard.FirstCover(node, mound, out along) != null)
                return null;
            return mound;
        }

        /// Chute bearings: the main chute facing south, and its side adit.
        public static StationSpec ChuteSpec(bool side, int wakePhase)
        {
            var spec = new StationSpec();
            spec.Kind = side ? "ChuteSide" : "Chute";
            spec.WakePhase = wakePhase;
            spec.WakeByBoss = wakePhase > 1;
            spec.DimWhenDormant = false;
            spec.AimInitial = side ? Layout.ChuteSideAim : Layout.ChuteAim;
            spec.DrawnSeatLocal = side ? Layout.ChuteSideSeat : Layout.ChuteSeat;
            spec.CanHit = delegate(KitStation st, Player hero)
                { return Remember(st, ChuteShot(st, hero).HasValue); };
            spec.ShouldExit = delegate(KitStation st, Player hero)
                { return ExitRule(st, ChuteShot(st, hero).HasValue); };
            spec.BotAim = delegate(KitStation st, Player hero)
            {
                Vector2? shot = ChuteShot(st, hero);
                IgnisBoss b = BossOf(st);
                return shot.HasValue && b != null ? (Vector2?)((Vector2)b.World(shot.Value) - BotTargetOffset) : null;
            };
            return spec;
        }

        /// Authored seat + this side's local spawn node offset.
        public static Vector2 SpawnNodeLocal(bool side)
        {
            return (side ? Layout.ChuteSideSeat : Layout.ChuteSeat)
                + new Vector2(0f, side ? Layout.ChuteSideMouthOffsetY : Layout.ChuteMouthOffsetY);
        }

        public static void SetSpawnNode(KitStation st)
        {
            if (st == null || st.Trap == null)
                return;
            // Kind strings are the only way this code tells the side chute from the main one, so
            // they must match the names set in ChuteSpec.
            Util.Set(st.Trap, "m_attackSpawnNode", SpawnNodeLocal(st.Spec.Kind == "ChuteSide"));
        }

        public static Vector2 ChuteNode(IgnisBoss b, KitStation st)
        {
            // The chute's firing origin in room space is the station position plus the side's seat
            // and mouth offset.
            return b.RoomLocal(st.transform.position) + SpawnNodeLocal(st.Spec.Kind == "ChuteSide");
        }

        private static bool InRange(KitStation st, float deg)
        {
            Vector2 r = st.Spec.Kind == "ChuteSide" ? Layout.ChuteSideRange : Layout.ChuteRange;
            // The arc is stored as a start and end angle. DeltaAngle handles wrap-around: for a
            // range of (150, 210), mid is 180 and half is 30, and -170° is 10° off, so it counts
            // as inside.
            float mid = (r.x + r.y) * 0.5f;
            float half = (r.y - r.x) * 0.5f;
            return Mathf.Abs(Mathf.DeltaAngle(mid, deg)) <= half + 0.01f;
        }

        /// The live chute cast, cached per frame: the aimed point near the hero when
        /// its lane is clear, else a standing, heated mound near the hero that is the
        /// first cover on its own lane, or null.
        public static Vector2? ChuteShot(KitStation st, Player hero)
        {
            IgnisBoss b = BossOf(st);
            if (!Running(b) || hero == null || st.Dormant)
                return null;
            Memo m = MemoOf(st);
            // CanHit, ShouldExit and BotAim may all call this in one frame; the dormant and
            // running checks still run before the cache.
            if (m.Frame == Time.frameCount)
                return m.Shot;
            m.Frame = Time.frameCount;
            // A null left here is also cached, so later calls this frame return null without
            // searching.
            m.Shot = null;

            Vector2 node = ChuteNode(b, st);
            Vector2 point = b.RoomLocal(hero.transform.position) + new Vector2(0f, 6f);
            // The direct shot at the hero is used only when the lane passes and no cover lies on
            // it.
            if (Lane(b, st, node, point))
            {
                float blocked;
                if (b.Hoard.FirstCover(node, point, out blocked) == null)
                {
                    m.Shot = point;
                    return m.Shot;
                }
            }
            // Fallback: the first mound in hoard order that qualifies wins.
            foreach (IgnisMound mound in b.Hoard.Mounds)
            {
                if (mound.State != IgnisMound.S.Standing || mound.Inert
                    || mound.HeatStep < 2)
                    continue;
                if (Vector2.Distance(mound.Centre, point) > Tuning.ChuteMoundNearHero || !Lane(b, st, node, mound.Centre))
                    continue;
                float along;
                Cover cover = b.Hoard.FirstCover(node, mound.Centre, out along);
                // The mound must be the first cover on its own lane, so nothing else stands in
                // front of it.
                if (cover != null && cover.Kind == CoverKind.Mound && cover.Mound == mound)
                {
                    m.Shot = mound.Centre;
                    return m.Shot;
                }
            }
            return null;
        }

        /// One lane, three tests: inside the cast radius, inside this station's
        /// facing arc, and with enough capsule clearance.
        private static bool Lane(IgnisBoss b, KitStation st, Vector2 node, Vector2 target)
        {
            Vector2 d = target - node;
            // Targets beyond range, or closer than 1 unit (squared length under 1), fail.
            if (d.magnitude > Tuning.BoulderRange || d.sqrMagnitude < 1f)
                return false;
            // Atan2 gives degrees in (-180, 180], which InRange compares with wrap-around.
            if (!InRange(st, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg))
                return false;
            return b.CapsuleDistance(node, target) >= Tuning.ChuteIgnisClear;
        }

        /// <summary>
        /// A true result refreshes the idle stamp, so CanHit alone keeps the station from timing
        /// out.
        /// </summary>
        private static bool Remember(KitStation st, bool can)
        {
            if (can)
                MemoOf(st).LastTrue = Time.time;
            return can;
        }

        /// <summary>
        /// Returns true when the station should be left. A possible shot refreshes the stamp and
        /// keeps it; a dormant or retired station exits at once; otherwise it exits once
        /// ExitAfterIdle seconds have passed since the last possible shot.
        /// </summary>
        private static bool ExitRule(KitStation st, bool can)
        {
            Memo m = MemoOf(st);
            if (can)
            {
                m.LastTrue = Time.time;
                return false;
            }
            if (st.Dormant || st.Retired)
                return true;
            return Time.time - m.LastTrue > st.Spec.ExitAfterIdle;
        }
    }
}
