using UnityEngine;

namespace GoblinKingBoss
{
    /// <summary>
    /// The dodgeball bot's judgement, as pure rules.
    /// <para>
    /// The fuse spark is predicted in the cart's own frame: at time t from now the kart is
    /// where <see cref="CartSim.AfterBraking"/> puts it, and the spark sits behind it by
    /// what is left of the fuse.
    /// </para>
    /// </summary>
    internal static class BotRules
    {
        /// <summary>The fuse spark's predicted position t seconds from now, or null.</summary>
        public static Vector2? SparkAt(
            CartSim cart, FuseSim fuse, float t, float brakeIn)
        {
            // Only a lit fuse has a spark to predict; an unlit, doused or spent fuse gives null.
            if (fuse.State != FuseState.Lit) return null;
            // The spark closes on the cart at SparkSpeed, so the gap left after t seconds is the
            // current gap minus the distance burned.
            float back = fuse.SparkBack - fuse.SparkSpeed * t;
            // At 19 units or less behind the cart the spark counts as having reached it, and
            // nothing is predicted past that point.
            if (back <= 19f) return null;
            return RailLine.At(cart.AfterBraking(t, Tuning.BotPredictStep, brakeIn).Behind(back));
        }

        /// <summary>
        /// Should the tower in <paramref name="tower"/>'s bay fire now?
        /// </summary>
        /// <param name="hero">The hero's position in the bay's own frame, for the panic.</param>
        public static bool TowerShouldPour(
            TowerView tower, CartSim cart, FuseSim fuse, Vector2 hero, float brakeIn)
        {
            if (!tower.Full || !tower.Awake) return false;
            if (fuse.State == FuseState.Lit)
            {
                int inPatch = 0;
                bool inside = false;
                // Samples the spark every 0.05 s from 0.5 s to 1.3 s ahead; the 0.3001 limit keeps
                // float drift from dropping the last sample.
                for (float t = 0.5f; t <= 1.3001f; t += 0.05f)
                {
                    Vector2? at = SparkAt(cart, fuse, t, brakeIn);
                    // inside holds only the last sample, which tells whether the spark is still in
                    // the patch at the end of the window.
                    inside = at.HasValue && tower.InPatch(at.Value, 0f);
                    if (inside) ++inPatch;
                }
                // Fire when the spark stays in the patch for at least 0.2 s (four samples), or
                // when it passes through and is out again by the end. For example, 3 samples give
                // 0.15 s, and that fires only if the spark has already left.
                return inPatch > 0 && (inPatch * 0.05f >= 0.1999f || !inside);
            }

            // With no lit fuse, a tower fires only as a panic when the hero is near its patch,
            // within a 4-unit margin.
            if (!tower.InPatch(hero, 4f)) return false;

            // Fire only if the cart stays out of the patch for as long as the tower needs
            // to clear it.
            CartSim cart2 = cart;
            // Steps a copy of the cart in 0.1 s ticks up to CartClear, and tests its front (30
            // ahead), its seat, and its back (30 behind) against the patch.
            for (float w = 0f; w <= tower.CartClear + 0.001f; w += 0.1f)
            {
                if (tower.InPatch(RailLine.At(cart2.AheadOf(Tuning.CartHalf)), 0f) ||
                    tower.InPatch(RailLine.At(cart2.S), 0f) ||
                    tower.InPatch(RailLine.At(cart2.Behind(Tuning.CartHalf)), 0f))
                    return false;
                cart2 = cart2.After(0.1f, Tuning.BotPredictStep);
            }
            return true;
        }

        /// <summary>Should the king ring the bell at the kart's brake?</summary>
        public static bool BrakeShouldRing(
            System.Collections.Generic.IList<TowerView> towers, CartSim cart,
            FuseSim fuse, bool kingOnFoot, Vector2 king)
        {
            // A cart that is not riding has no ride for the bell to stop.
            if (cart.Mode != CartMode.Cruise) return false;   // the bell stops a ride and nothing else
            if (fuse.State == FuseState.Lit)
            {
                // One tower's full tank must hold the spark in its patch long enough.
                foreach (TowerView tower in towers)
                {
                    if (!tower.Full || !tower.Awake) continue;
                    int inPatch = 0;
                    // Assumes the brake takes hold 0.4 s from now and samples 0.4 to 1.2 s ahead.
                    // The odd limit absorbs float drift.
                    for (float t = Tuning.BrakeBiteDelay; t <= 1.2001001f; t += 0.05f)
                    {
                        Vector2? at = SparkAt(cart, fuse, t, Tuning.BrakeBiteDelay);
                        // When the spark reaches the cart, any later sample also returns null, so
                        // the loop stops early.
                        if (!at.HasValue) break;
                        if (tower.InPatch(at.Value, 0f)) ++inPatch;
                    }
                    // 0.2 s of overlap at 0.05 s per sample is four samples, the same test a tower
                    // uses before it fires.
                    if (inPatch * 0.05f >= 0.1999f) return true;
                }
                return false;
            }

            // On foot, quiet: ring when the kart's seat comes close enough for him to
            // walk to it.
            if (kingOnFoot)
            {
                CartSim cart2 = cart;
                for (float t = 0f; t <= 0.9001f; t += 0.05f)
                {
                    // Behind(19) is the seat. Ring if it comes within 20 units of the king in the
                    // next 0.9 s.
                    if (Vector2.Distance(RailLine.At(cart2.Behind(19f)), king) <= Tuning.BotBrakeStepDist) return true;
                    cart2 = cart2.After(0.05f, Tuning.BotPredictStep);
                }
            }

            return false;
        }
    }
}
