using UnityEngine;

namespace GoblinKingBoss
{
    /// <summary>Walk-or-wait, steering, and the shared geometry of the on-foot moves.</summary>
    internal static class Planner
    {
        /// <summary>
        /// A rail point the king can be at when the cart gets there.
        /// The cart is copied and stepped; every 8 units of rail the point behind it is
        /// tried against the king's walk time.
        /// </summary>
        public static bool CatchPoint(
            Vector2 king, CartSim cart, float notBefore, float walkDelay,
            out Vector2 goal, out float arrive)
        {
            // CartSim is stepped here, so it has to be a value copy that leaves the live cart
            // unchanged.
            CartSim sim = cart;                  // a copy — the kart is never touched
            float behind = 0f, t = 0f, nextTry = 0f;

            // Starts with the current seat point, pulled at least 16 units inside the arena, so
            // the out values are set even if the loop never returns.
            goal = ArenaPoly.ClampInside(RailLine.At(sim.Behind(19f)), Tuning.EdgeInset);
            arrive = 0f;
            // Limited to 300 units of rail and 2000 steps, which is 100 s at 0.05 s per step; the
            // 30 s check below usually ends it first.
            for (int n = 0; behind <= Tuning.PlanHorizon && n++ < 2000; )
            {
                if (behind >= nextTry)
                {
                    nextTry += Tuning.PlanSample;
                    goal = ArenaPoly.ClampInside(RailLine.At(sim.Behind(19f)), Tuning.EdgeInset);
                    arrive = t;

                    // His walk at his own speed; he only has to come within the 14&#160;px hitbox.
                    float walk = Mathf.Max(0f, Vector2.Distance(goal, king) - Tuning.StepRadius) / Tuning.WalkSpeed;
                    // A point is accepted only once the cart is no earlier than notBefore and the
                    // king, after his delay, gets there in time.
                    if (t >= notBefore && walk + walkDelay <= t) return true;
                }

                float s0 = sim.S;
                sim.Step(0.05f);
                t += 0.05f;
                float d = RailLine.Ahead(s0, sim.S, sim.Dir);
                // A step that seems to cover more than half a lap is treated as a wrap or a
                // reversal and counts as no progress.
                if (d > RailLine.LapLen * 0.5f) d = 0f;
                behind += d;
                // A stop while braked or fetching is temporary, so only a stop in another mode, or
                // more than 30 s simulated, ends the search.
                if ((!sim.Moving && sim.Mode != CartMode.Braked && sim.Mode != CartMode.Fetch) || t > 30f) break;
            }
            return false;                // the cart stopped for good, or no point was reachable
        }

        private static readonly float[] GuardTurns = { 45, -45, 90, -90 };

        /// <summary>
        /// Head for the goal, stepping round the hero when he stands in the way.
        /// </summary>
        public static Vector2 Steer(Vector2 king, Vector2 goal, Vector2 hero)
        {
            Vector2 fromKing = goal - king;
            float toGoal = fromKing.magnitude;
            // The king is already at the goal, so there is no direction to go.
            if (toGoal < 0.01f) return Vector2.zero;
            Vector2 driving = fromKing / toGoal;

            Vector2 fromHero = hero - king;
            float gap = fromHero.magnitude;
            float guard = Tuning.HeroDisc;
            // When the hero stands on the king there is no side to step to, so he heads straight
            // on.
            if (gap < 0.01f) return driving;
            Vector2 away = fromHero / gap;

            // Compromised: step 90&#176; off the hero's line and let him sort it out.
            if (gap <= guard)
            {
                Vector2 slip = new Vector2(-away.y, away.x);
                // Of the two perpendiculars, picks the one that points more toward the goal.
                return Vector2.Dot(slip, driving) >= 0f ? slip : -slip;
            }

            // The hero stands on the way to the goal: pass him along the side closer to
            // the driving way.
            float ahead = Vector2.Dot(fromHero, driving);
            // The hero lies ahead, no further than the goal plus the guard, and within 14 units of
            // the straight line (the cross product is the perpendicular distance).
            if (ahead > 0f && ahead < toGoal + guard && Mathf.Abs(fromHero.x * driving.y - fromHero.y * driving.x) < guard)
            {
                // Turns away from the hero by asin(guard/gap), which is a tangent to the 14-unit
                // circle around him. For example, gap 28 gives 30°.
                float toward = Mathf.Asin(Mathf.Clamp01(guard / gap));
                Vector2 a = Rotate(away,  toward), b = Rotate(away, -toward);
                return Vector2.Dot(a, driving) >= Vector2.Dot(b, driving) ? a : b;
            }
            return driving;                                  // clear line: direct
        }

        /// <summary>Turn the driving way until it points into the arena.</summary>
        public static Vector2 Guard(Vector2 king, Vector2 dir)
        {
            // A direction is kept as long as a point 8 units along it stays at least 16 units from
            // the arena edge.
            if (dir.sqrMagnitude < 1e-6f || ArenaPoly.EdgeDist(king + dir * 8f) >= Tuning.EdgeInset)
                return dir;

            // Tries turns in order, 45° first and then 90°, trying each side in turn.
            foreach (float d in GuardTurns)
            {
                Vector2 turned = Rotate(dir, d * Mathf.Deg2Rad);
                if (ArenaPoly.EdgeDist(king + turned * 8f) >= Tuning.EdgeInset) return turned;
            }
            // If no turn clears the edge, the original direction is kept only when it does not
            // bring him closer to the edge; otherwise he stands still.
            return ArenaPoly.EdgeDist(king + dir * 8f) >= ArenaPoly.EdgeDist(king) ? dir : Vector2.zero;
        }

        public static Vector2 Rotate(Vector2 v, float rad)
        {
            float c = Mathf.Cos(rad), s = Mathf.Sin(rad);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }

        /// <summary>Is a living hero standing close, on the side of the step toward <paramref name="rear"/>?</summary>
        public static bool StepBlocked(Vector2 king, Vector2 rear, Vector2 hero, bool heroAlive)
        {
            if (!heroAlive) return false;
            Vector2 toHero = hero - king;
            // Blocked only when the hero is within 12 units and on the same side as the step
            // (positive dot product).
            return toHero.magnitude <= Tuning.BlockRadius && Vector2.Dot(toHero, rear - king) > 0f;
        }

        /// <summary>
        /// The rail point in reach where a standing king and the fetched cart meet soonest;
        /// the nearest rail point when none is in reach.
        /// </summary>
        public static float RemountPoint(Vector2 king, CartSim cart, float fetchSpeed)
        {
            float best = cart.S, bestArrive = float.MaxValue;

            // Probes the lap roughly every 4 units of rail.
            int probes = Mathf.CeilToInt(RailLine.LapLen / Tuning.FailsafeStep);
            for (int i = 0; i < probes; i++)
            {
                float s = RailLine.LapLen * i / probes;
                float near = Vector2.Distance(RailLine.Seat(s), king);
                // Only seats within 60 units, which is 1.5 s of walking, count as in reach.
                if (near > Tuning.FailsafeSearch) continue;

                float walk = near / Tuning.WalkSpeed;
                // The cart's travel time in its own direction; the fetch speed is clamped to at
                // least 1 so it never divides by zero or a tiny value.
                float kart = RailLine.Ahead(cart.S, s, cart.Dir) / Mathf.Max(1f, fetchSpeed);

                // They meet when the slower of the two arrives.
                float arrive = Mathf.Max(walk, kart);
                if (arrive < bestArrive) { bestArrive = arrive; best = s; }
            }

            // No probe was in reach, so fall back to the rail point nearest the king.
            if (bestArrive == float.MaxValue)
            {
                float other;
                best = RailLine.Nearest(king, out other);
            }
            return best;
        }
    }
}
