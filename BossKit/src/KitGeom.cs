using UnityEngine;

namespace BossKit
{
    /// <summary>
    /// Physics queries over world space: clear lines, capsules and boxes.
    /// </summary>
    public static class KitGeom
    {
        /// <summary>
        /// True when nothing on the mask blocks the straight line between two world points. Triggers are ignored.
        /// </summary>
        public static bool LineClear(Vector2 a, Vector2 b, int mask = Layers.WallsMask)
        {
            // The points are lifted to z = 0, so colliders must span z = 0 to block the line.
            return !Physics.Linecast(new Vector3(a.x, a.y, 0f), new Vector3(b.x, b.y, 0f),
                mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// True when a capsule along x around the centre neither overlaps anything nor hits anything on its
        /// way to the target point.
        /// </summary>
        public static bool CapsuleClear(Vector2 centre, float halfLength, float radius, Vector2 to, int mask = Layers.WallsMask)
        {
            Vector3 c = new Vector3(centre.x, centre.y, 0f);
            Vector3 a = c - new Vector3(halfLength, 0f, 0f), b = c + new Vector3(halfLength, 0f, 0f);
            // Already touching something counts as blocked, because CapsuleCast does not report
            // colliders it starts inside.
            if (Physics.CheckCapsule(a, b, radius, mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            Vector3 dir = new Vector3(to.x, to.y, 0f) - c;
            float dist = dir.magnitude;
            // Below 0.01 there is no usable direction to cast along, so the overlap test alone
            // decides.
            if (dist < 0.01f)
            {
                return true;
            }
            return !Physics.CapsuleCast(a, b, radius, dir / dist, dist, mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// True when the line from the weapon to a point just above the target's feet is clear.
        /// </summary>
        public static bool ReachClear(Vector2 weaponWorld, Vector2 targetFeet)
        {
            // The 0.5 lift keeps the line off the floor collider the target stands on.
            return LineClear(weaponWorld, targetFeet + new Vector2(0f, 0.5f), Layers.WallsMask);
        }

        /// <summary>True when nothing on the mask overlaps the world rect. Triggers are ignored.</summary>
        public static bool BoxFree(Rect worldRect, int mask = Layers.BodiesMask)
        {
            Vector3 center = new Vector3(worldRect.center.x, worldRect.center.y, 0f);
            // A half-depth of 30 spans z from -30 to 30, so walls as deep as AddWall's 50 are
            // caught.
            Vector3 half = new Vector3(worldRect.width * 0.5f, worldRect.height * 0.5f, 30f);
            return Physics.OverlapBox(center, half, Quaternion.identity, mask, QueryTriggerInteraction.Ignore).Length == 0;
        }
    }
}
