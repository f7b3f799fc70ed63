using System;
using System.Collections.Generic;
using BossKit;
using UnityEngine;

namespace WizardBoss
{
    /// <summary>
    /// Vael's blink. A blink must keep her feet on a standing spot, in the arena, with the
    /// space beside the landing spot clear of terrain and other bodies. The landing picks decide
    /// where Vael stands, `Blink.Teleport` then decides whether she actually moves to it.
    /// </summary>
    internal static class Blink
    {
        private const int Mask = 21070336;

        private const float ColumnWidth = 2f;
        private const float ColumnRise = 2.5f;
        private const float ColumnRadius = 5f;

        private const float BodyMargin = 6f;
        private const float InnerMul = 0.3f;
        private const float OuterMul = 0.5f;
        private const int Directions = 8;
        private const float FloorY = 38f;

        private const float GridLowX = -138f;
        private const float GridHighX = 140f;
        private const float GridLowY = -66f;
        private const float GridHighY = 30f;
        private const float GridStep = 6f;
        private const float DefensiveMinRange = 70f;
        private const float DefensiveMaxRange = 110f;
        private const float CircleClearance = 1.15f;
        private const float FloorClearance = 14f;

        private const float SmokeRise = 10f;

        /// <summary>
        /// True when no collider on the tested layers, other than Vael's own body, overlaps
        /// the spheres to either side of her feet if they stood on `local`.
        /// </summary>
        public static bool Clear(VaelBoss boss, Vector2 local)
        {
            var me = boss.LifeBody;
            Vector3 feet = boss.World(local);
            for (int side = -1; side <= 1; side += 2)
            {
                // Two spheres of radius 5, centred 2 units left and right of the feet and 2.5 up,
                // at z 0 regardless of the feet's z.
                foreach (var hit in Physics.OverlapSphere(new Vector3(feet.x + side * ColumnWidth, feet.y + ColumnRise, 0f), ColumnRadius, Mask, QueryTriggerInteraction.Ignore))
                {
                    // Null entries are skipped instead of counted as blocking.
                    if (hit == null)
                    {
                        continue;
                    }
                    // Vael's own colliders would always overlap her current spot, so both her root
                    // and her rigidbody are excluded.
                    if (me != null && (hit.transform.root == me.transform || hit.attachedRigidbody == me.Body))
                    {
                        continue;
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A standing spot: on the floor with the given margin and inside the arena.
        /// </summary>
        public static bool OnFloor(VaelBoss boss, Vector2 local, float margin) =>
            Geo.OnFloor(local, margin) && KitRoom.Inside(boss.Arena, boss.World(local));

        /// <summary>
        /// On `centre` if the spot is clear there, otherwise on the first clear clock
        /// direction at the inner then the outer rim.
        /// </summary>
        public static Vector2? CircleLanding(VaelBoss boss, Vector2 centre)
        {
            // The centre itself is preferred. Rim points are tried only when it fails either test.
            if (Clear(boss, centre) && OnFloor(boss, centre, BodyMargin))
            {
                return centre;
            }
            foreach (float multiplier in new[] { InnerMul, OuterMul })
            {
                for (int step = 0; step < Directions; step++)
                {
                    // Eight directions 45 degrees apart, starting at 0, tried in order. The inner
                    // rim is exhausted before the outer rim.
                    Vector2 candidate = Geo.RimPoint(centre, step * 360f / Directions, multiplier);
                    // Candidates with y above FloorY are dropped before the more costly overlap
                    // query.
                    if (candidate.y > FloorY)
                    {
                        continue;
                    }
                    if (Clear(boss, candidate) && OnFloor(boss, candidate, BodyMargin))
                    {
                        return candidate;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The defensive blink: grid floor points 14 units clear of the floor edge that are
        /// 70..110 units from the exposed hero and outside every circle, sorted farthest from
        /// the edge; of the farther third, those inside the arena and clear are kept and one is
        /// picked at random. Null if none is left.
        /// </summary>
        public static Vector2? DefensiveLanding(VaelBoss boss, Vector2 heroLocal, System.Random rng)
        {
            var candidates = new List<KeyValuePair<float, Vector2>>();
            // Inclusive grid: x runs -138..138 (47 columns) and y runs -66..30 (17 rows), 799
            // points before any filtering.
            for (float x = GridLowX; x <= GridHighX; x += GridStep)
            {
                for (float y = GridLowY; y <= GridHighY; y += GridStep)
                {
                    Vector2 point = new Vector2(x, y);
                    // The range is measured in local coordinates, so the 70..110 band is
                    // independent of where the arena sits in the world.
                    float range = (point - heroLocal).magnitude;
                    if (range < DefensiveMinRange || range > DefensiveMaxRange)
                    {
                        continue;
                    }
                    bool covered = false;
                    foreach (var circle in Geo.Circles)
                    {
                        if (Geo.ToCircle(point, circle).magnitude <= CircleClearance)
                        {
                            covered = true;
                            break;
                        }
                    }
                    // The circle test comes first; `covered` skips the floor test for points
                    // already rejected.
                    if (covered || !Geo.OnFloor(point, FloorClearance))
                    {
                        continue;
                    }
                    candidates.Add(new KeyValuePair<float, Vector2>(Geo.EdgeDistance(point), point));
                }
            }
            // Sorted descending by edge distance, so the spots deepest inside the floor come
            // first.
            candidates.Sort((a, b) => b.Key.CompareTo(a.Key));
            // A third of the candidates, but at least one. For example, 10 candidates allow 3
            // landings and 2 allow 1. With no candidates the loop below never runs and the result
            // is null.
            int farther = Mathf.Max(1, candidates.Count / 3);
            var landings = new List<Vector2>();
            foreach (var candidate in candidates)
            {
                if (landings.Count >= farther)
                {
                    break;
                }
                // The arena and overlap tests run only here, in sorted order, and stop once
                // `farther` spots pass. A failing spot is skipped, so picks can come from beyond
                // the first third.
                if (KitRoom.Inside(boss.Arena, boss.World(candidate.Value)) && Clear(boss, candidate.Value))
                {
                    landings.Add(candidate.Value);
                }
            }
            return landings.Count == 0 ? (Vector2?)null : landings[rng.Next(landings.Count)];
        }

        /// <summary>Moves Vael's body onto the landing spot. False when the spot is not in the
        /// room or she is not alive to move.</summary>
        public static bool Teleport(VaelBoss boss, Vector2 local)
        {
            var me = boss.LifeBody;
            if (me == null || !me.Alive)
            {
                return false;
            }
            Vector3 target = boss.World(local);
            // World position is tested, not local, since the arena check works in world space.
            if (!KitRoom.Inside(boss.Arena, target))
            {
                // Logged once under this key, so repeated misses do not flood the log.
                Kit.Log.WarnOnce("vael teleport outside", "Vael: a teleport target " + local + " is outside the room; skipped");
                return false;
            }
            var t = me.transform;
            // Only x and y move. The transform keeps its current z.
            var pos = new Vector3(target.x, target.y, t.position.z);
            t.position = pos;
            if (me.Body != null)
            {
                // The rigidbody is moved too and its velocity cleared, so physics starts from the
                // new spot with no momentum carried over.
                me.Body.position = pos;
                me.Body.velocity = Vector3.zero;
            }
            me.Movement.Stop();
            return true;
        }

        /// <summary>The smoke shown at a blink spot.</summary>
        public static void Smoke(VaelBoss boss, Vector2 local)
        {
            if (Templates.Smoke != null)
            {
                // The smoke is raised 10 units above the feet, and the effect is spawned only when
                // a smoke template exists.
                KitFx.SpawnFx(Templates.Smoke, (Vector2)(boss.World(local) + new Vector3(0f, SmokeRise, 0f)), 0f);
            }
        }
    }
}
