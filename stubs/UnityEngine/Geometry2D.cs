// Stand-in for the Unity engine: the flat (x/y) geometry behind the physics queries.
using System;

namespace UnityEngine
{
    /// <summary>
    /// A query or collider shape in x/y: an axis-aligned box, or a segment with a radius (a capsule;
    /// a circle when both ends meet; a point or line when the radius is zero).
    /// </summary>
    internal struct Shape2D
    {
        public bool IsBox;
        public Vector2 Min, Max;    // box
        public Vector2 A, B;        // capsule core
        public float R;

        public static Shape2D Box(Vector2 min, Vector2 max)
        {
            return new Shape2D { IsBox = true, Min = min, Max = max };
        }

        public static Shape2D Box(Bounds b)
        {
            return Box(b.min, b.max);
        }

        public static Shape2D Capsule(Vector2 a, Vector2 b, float r)
        {
            return new Shape2D { A = a, B = b, R = r };
        }

        public Shape2D Moved(Vector2 d)
        {
            Shape2D s = this;
            s.Min += d;
            s.Max += d;
            s.A += d;
            s.B += d;
            return s;
        }

        public Vector2 Centre
        {
            get { return IsBox ? (Min + Max) * 0.5f : (A + B) * 0.5f; }
        }

        /// <summary>Closest point of this shape to p (p itself when inside).</summary>
        public Vector2 Closest(Vector2 p)
        {
            if (IsBox) return new Vector2(Mathf.Clamp(p.x, Min.x, Max.x), Mathf.Clamp(p.y, Min.y, Max.y));
            Vector2 q = Geometry2D.ClosestOnSegment(p, A, B);
            Vector2 d = p - q;
            float m = d.magnitude;
            return m <= R ? p : q + d / m * R;
        }

        /// <summary>Signed distance between two shapes: positive apart, zero touching, negative overlapping.</summary>
        public static float Distance(Shape2D s, Shape2D t)
        {
            if (s.IsBox && t.IsBox) return Geometry2D.BoxBox(s.Min, s.Max, t.Min, t.Max);
            if (s.IsBox) return Geometry2D.SegmentBox(t.A, t.B, s.Min, s.Max) - t.R;
            if (t.IsBox) return Geometry2D.SegmentBox(s.A, s.B, t.Min, t.Max) - s.R;
            return Geometry2D.SegmentSegment(s.A, s.B, t.A, t.B) - s.R - t.R;
        }
    }

    internal static class Geometry2D
    {
        /// <summary>World axis-aligned box around a local box (centre, size) carried through the transform.</summary>
        public static Bounds WorldBounds(Transform t, Vector3 center, Vector3 size)
        {
            Vector3 h = size * 0.5f;
            var b = new Bounds(t.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) != 0 ? h.x : -h.x, (i & 2) != 0 ? h.y : -h.y, (i & 4) != 0 ? h.z : -h.z);
                b.Encapsulate(t.TransformPoint(center + corner));
            }
            return b;
        }

        public static Vector2 ClosestOnSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float len = ab.sqrMagnitude;
            if (len < 1e-12f) return a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / len);
            return a + ab * t;
        }

        public static float PointSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            return (p - ClosestOnSegment(p, a, b)).magnitude;
        }

        /// <summary>Signed: inside the box it is minus the depth to the nearest edge.</summary>
        public static float PointBox(Vector2 p, Vector2 min, Vector2 max)
        {
            float dx = Math.Max(min.x - p.x, p.x - max.x);
            float dy = Math.Max(min.y - p.y, p.y - max.y);
            if (dx <= 0f && dy <= 0f) return Math.Max(dx, dy);
            return new Vector2(Math.Max(dx, 0f), Math.Max(dy, 0f)).magnitude;
        }

        public static float BoxBox(Vector2 amin, Vector2 amax, Vector2 bmin, Vector2 bmax)
        {
            float dx = Math.Max(amin.x - bmax.x, bmin.x - amax.x);
            float dy = Math.Max(amin.y - bmax.y, bmin.y - amax.y);
            if (dx <= 0f && dy <= 0f) return Math.Max(dx, dy);
            return new Vector2(Math.Max(dx, 0f), Math.Max(dy, 0f)).magnitude;
        }

        /// <summary>Clips the segment to the box (Liang-Barsky); false when it misses.</summary>
        public static bool Clip(Vector2 a, Vector2 b, Vector2 min, Vector2 max, out float t0, out float t1)
        {
            t0 = 0f;
            t1 = 1f;
            Vector2 d = b - a;
            float[] p = { -d.x, d.x, -d.y, d.y };
            float[] q = { a.x - min.x, max.x - a.x, a.y - min.y, max.y - a.y };
            for (int i = 0; i < 4; i++)
            {
                if (p[i] == 0f)
                {
                    if (q[i] < 0f) return false;
                    continue;
                }
                float r = q[i] / p[i];
                if (p[i] < 0f) t0 = Math.Max(t0, r);
                else t1 = Math.Min(t1, r);
                if (t0 > t1) return false;
            }
            return true;
        }

        /// <summary>Signed distance between a segment and a box; inside, minus the depth at the middle of the part inside.</summary>
        public static float SegmentBox(Vector2 a, Vector2 b, Vector2 min, Vector2 max)
        {
            if (Clip(a, b, min, max, out float t0, out float t1))
            {
                Vector2 mid = a + (b - a) * ((t0 + t1) * 0.5f);
                return Math.Min(0f, PointBox(mid, min, max));
            }
            float best = Math.Min(PointBox(a, min, max), PointBox(b, min, max));
            best = Math.Min(best, PointSegment(new Vector2(min.x, min.y), a, b));
            best = Math.Min(best, PointSegment(new Vector2(min.x, max.y), a, b));
            best = Math.Min(best, PointSegment(new Vector2(max.x, min.y), a, b));
            best = Math.Min(best, PointSegment(new Vector2(max.x, max.y), a, b));
            return best;
        }

        static float Cross(Vector2 a, Vector2 b)
        {
            return a.x * b.y - a.y * b.x;
        }

        public static bool SegmentsCross(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            float d1 = Cross(d - c, a - c), d2 = Cross(d - c, b - c);
            float d3 = Cross(b - a, c - a), d4 = Cross(b - a, d - a);
            return ((d1 > 0f && d2 < 0f) || (d1 < 0f && d2 > 0f)) && ((d3 > 0f && d4 < 0f) || (d3 < 0f && d4 > 0f));
        }

        public static float SegmentSegment(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            if (SegmentsCross(a, b, c, d)) return 0f;
            return Math.Min(Math.Min(PointSegment(a, c, d), PointSegment(b, c, d)),
                Math.Min(PointSegment(c, a, b), PointSegment(d, a, b)));
        }
    }
}
