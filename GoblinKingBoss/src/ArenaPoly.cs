/*
 * Holds the arena outline as a fixed 16-point polygon and answers geometry questions about it.
 * Inside uses an even-odd ray crossing count, EdgeDist signs the nearest-edge distance using
 * Inside, and ClampToward walks a point in a straight line until EdgeDist reports enough
 * clearance.
 */
using UnityEngine;

namespace GoblinKingBoss
{
    // The arena's walkable outline in room-local coordinates.
    internal static class ArenaPoly
    {
        /// <summary>
        /// Vertices in order around the outline; each consecutive pair, plus the last back to the
        /// first, forms an edge.
        /// </summary>
        public static readonly Vector2[] Poly = new Vector2[]
        {
            new Vector2(122.41f,-48.53f), new Vector2(95f,-63.82f), new Vector2(70f,-67f),
            new Vector2(-58f,-67f), new Vector2(-111.9f,-56.38f), new Vector2(-133.4f,-32.59f),
            new Vector2(-138.39f,-3.18f), new Vector2(-136.8f,28.21f), new Vector2(-114.8f,44.4f),
            new Vector2(-60.54f,54.31f), new Vector2(5.02f,56.3f), new Vector2(47.58f,55.3f),
            new Vector2(98.34f,49.36f), new Vector2(133.37f,35.9f), new Vector2(139.24f,5.83f),
            new Vector2(132.97f,-31.93f)
        };

        public static bool Inside(Vector2 p)
        {
            bool inside = false;
            int j = Poly.Length - 1;
            for (int i = 0; i < Poly.Length; i++)
            {
                Vector2 a = Poly[i], b = Poly[j];
                // Counts the edges crossed by a ray running right from p; the first test also
                // guarantees b.y - a.y is nonzero before the division.
                if ((a.y > p.y) != (b.y > p.y) &&
                    p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
                j = i;
            }
            return inside;
        }

        // Distance from p to the nearest point of the boundary, positive
        // inside and negative outside.
        public static float EdgeDist(Vector2 p)
        {
            float best = float.MaxValue;
            int j = Poly.Length - 1;
            for (int i = 0; i < Poly.Length; i++)
            {
                best = Mathf.Min(best, SegDist(p, Poly[j], Poly[i]));
                j = i;
            }
            return Inside(p) ? best : -best;
        }

        public static float SegDist(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float f = ab.sqrMagnitude;
            // t is where p projects onto the segment, clamped to its ends, and a zero-length
            // segment uses a. Example: a (0,0), b (10,0), p (5,3) gives t 0.5 and distance 3.
            float t = f > 1e-6f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / f) : 0f;
            return (p - (a + ab * t)).magnitude;
        }

        // Walks from p toward the anchor in 1 px steps to the first point at
        // least `margin` inside the boundary; falls back to the anchor.
        public static Vector2 ClampToward(Vector2 p, Vector2 anchor, float margin)
        {
            if (EdgeDist(p) >= margin) return p;
            Vector2 d = anchor - p;
            float len = d.magnitude;
            if (len < 0.001f) return p;
            d /= len;
            // Tries whole-pixel steps 1 to floor(len), so a 10.5 px gap tests 10 points; the
            // anchor is returned without any margin check.
            for (float k = 1f; k <= len; k += 1f)
            {
                Vector2 q = p + d * k;
                if (EdgeDist(q) >= margin) return q;
            }
            return anchor;
        }

        public static Vector2 ClampInside(Vector2 p, float margin)
        {
            return ClampToward(p, new Vector2(0f, -5f), margin);
        }
    }
}
