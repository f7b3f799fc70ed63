/*
 * Tests points and segments against the arena polygon from Layout and against rectangles, and
 * combines these into CapsuleFree, which decides whether the dragon's capsule fits at a pivot. The
 * distance functions build on each other: Cross feeds Crosses, SegPoint and Crosses feed SegSeg,
 * and SegSeg feeds SegToEdges and SegRect. Each polygon query reads Layout.Polygon afresh and
 * walks its edges with the last vertex joined back to the first.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DragonBoss
{
    // The arena outline as a polygon and the primitives the path search runs on.
    internal static class Geo
    {
        // Even-odd inside test against the arena outline.
        public static bool Inside(Vector2 p)
        {
            // Casts a ray toward +x: each edge whose y-span straddles p.y and whose crossing lies
            // right of p flips the flag. The strict > tests make a vertex on the ray count for
            // only one of its two edges, and the straddle guarantees a.y != b.y, so the division
            // never divides by zero.
            Vector2[] poly = Layout.Polygon;
            bool inside = false;
            int n = poly.Length, j = n - 1;
            for (int i = 0; i < n; j = i++)
            {
                Vector2 a = poly[i], b = poly[j];
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Distance from p to the closest point of segment ab, where t is p's projection clamped to
        /// [0,1]. For a=(0,0), b=(10,0), p=(15,3), t=1.5 clamps to 1, so the result is |(5,3)| ≈
        /// 5.83. A segment shorter than about 1e-6 is treated as the point a.
        /// </summary>
        public static float SegPoint(Vector2 a, Vector2 b, Vector2 p)
        {
            Vector2 d = b - a;
            float l = d.sqrMagnitude;
            float t = l < 1e-12f ? 0f : Mathf.Clamp01(Vector2.Dot(p - a, d) / l);
            return (p - (a + d * t)).magnitude;
        }

        /// <summary>
        /// Z component of (p-o)×(q-o): positive when q lies left of the direction o→p, zero when
        /// the three points are collinear.
        /// </summary>
        static float Cross(Vector2 o, Vector2 p, Vector2 q) { return (p.x - o.x) * (q.y - o.y) - (p.y - o.y) * (q.x - o.x); }
        /// <summary>
        /// True only for a proper crossing, where each segment's ends fall strictly on opposite
        /// sides of the other. A zero cross product groups with the negative side, so touching or
        /// collinear cases return false and are left to the distance fallback in SegSeg.
        /// </summary>
        static bool Crosses(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            float d1 = Cross(c, d, a), d2 = Cross(c, d, b), d3 = Cross(a, b, c), d4 = Cross(a, b, d);
            return ((d1 > 0) != (d2 > 0)) && ((d3 > 0) != (d4 > 0));
        }

        /// <summary>
        /// When the segments do not cross, their nearest points include an endpoint of one of them,
        /// so the least of the four endpoint-to-segment distances is exact. An endpoint lying on
        /// the other segment yields 0 there.
        /// </summary>
        public static float SegSeg(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            if (Crosses(a, b, c, d)) return 0f;
            return Mathf.Min(Mathf.Min(SegPoint(a, b, c), SegPoint(a, b, d)),
                             Mathf.Min(SegPoint(c, d, a), SegPoint(c, d, b)));
        }

        /// <summary>
        /// Smallest distance from segment ab to any outline edge; float.MaxValue when the polygon
        /// has no vertices.
        /// </summary>
        public static float SegToEdges(Vector2 a, Vector2 b)
        {
            Vector2[] poly = Layout.Polygon;
            float best = float.MaxValue;
            for (int i = 0; i < poly.Length; i++)
                best = Mathf.Min(best, SegSeg(a, b, poly[i], poly[(i + 1) % poly.Length]));
            return best;
        }

        /// <summary>
        /// Same edge walk as SegToEdges, for a single point.
        /// </summary>
        public static float PointToEdges(Vector2 p)
        {
            Vector2[] poly = Layout.Polygon;
            float best = float.MaxValue;
            for (int i = 0; i < poly.Length; i++)
                best = Mathf.Min(best, SegPoint(poly[i], poly[(i + 1) % poly.Length], p));
            return best;
        }

        public static bool InsideInset(Vector2 p, float inset)
        {
            // The && skips the edge walk for points outside the outline.
            return Inside(p) && PointToEdges(p) >= inset;
        }

        // Distance from segment to a rect's filled area (0 when the segment starts
        // inside it or crosses it).
        public static float SegRect(Vector2 a, Vector2 b, Rect r)
        {
            // The Contains check covers a segment lying wholly inside the rect, which crosses no
            // side. A non-negative SegmentBox result is taken as a hit.
            if (r.Contains(a) || IgnisHoard.SegmentBox(a, b, r) >= 0f) return 0f;
            // Otherwise the result is the least distance to the rect's four sides, built corner to
            // corner.
            Vector2 p0 = new Vector2(r.xMin, r.yMin), p1 = new Vector2(r.xMax, r.yMin),
                    p2 = new Vector2(r.xMax, r.yMax), p3 = new Vector2(r.xMin, r.yMax);
            return Mathf.Min(Mathf.Min(SegSeg(a, b, p0, p1), SegSeg(a, b, p1, p2)),
                              Mathf.Min(SegSeg(a, b, p2, p3), SegSeg(a, b, p3, p0)));
        }

        // The capsule's spine for a pivot: a horizontal segment 16 units wide, 7 above
        // the pivot. Rotation is ignored.
        public static void Capsule(Vector2 pivot, out Vector2 a, out Vector2 b)
        {
            float pivY = pivot.y + Layout.CapsuleCentreY;
            a = new Vector2(pivot.x - Layout.CapsuleHalfSeg, pivY);
            b = new Vector2(pivot.x + Layout.CapsuleHalfSeg, pivY);
        }

        public static bool CapsuleFree(Vector2 pivot, List<Rect> boxes)
        {
            Vector2 a, b;
            Capsule(pivot, out a, out b);
            // The cheap containment checks come first: both spine ends and the pivot must lie
            // inside the outline before any distance is measured.
            if (!Inside(a) || !Inside(b) || !Inside(pivot)) return false;
            const float r = Layout.CapsuleRadius;
            // The spine must keep at least the capsule radius plus PolygonInset from every outline
            // edge, and radius plus CoverMargin from each box. An empty box list leaves only the
            // outline tests.
            if (SegToEdges(a, b) < r + Tuning.PolygonInset) return false;
            for (int i = 0; i < boxes.Count; i++)
                if (SegRect(a, b, boxes[i]) < r + Tuning.CoverMargin) return false;
            return true;
        }
    }
}
