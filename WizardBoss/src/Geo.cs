/*
 * Holds the arena's fixed layout in boss-local units and the geometry tests built on it. These
 * cover floor-polygon containment and edge distance, station-blocker overlap, a hit-zone ray exit,
 * and conversions for the 32 by 20 rim ellipse around a circle centre. Circles, CircleNames,
 * Braziers, Gargoyles and the gargoyle facing and range tables are all four-entry arrays that line
 * up by position. The blocker tests walk the four braziers and then the orrery, each with its own
 * offset rect.
 */
using UnityEngine;

namespace WizardBoss
{
    /// <summary>
    /// Boss-local coordinates: arena layout, station blockers, the floor
    /// polygon and the ring ellipse.
    /// </summary>
    internal static class Geo
    {
        public static readonly Vector2 BossStart = new Vector2(0f, 20f);
        public static readonly Vector2 BarLocal = new Vector2(0f, 100f);
        public static readonly Vector2 FloorLocal = new Vector2(0f, -5f);
        public static readonly Vector2 BackWallLocal = new Vector2(0f, 82f);
        public static readonly Vector2[] Circles = { new Vector2(-52f, 16f), new Vector2(52f, 16f), new Vector2(-86f, -24f), new Vector2(86f, -24f) };
        public static readonly string[] CircleNames = { "NW", "NE", "SW", "SE" };
        public static readonly Vector2[] Braziers = { new Vector2(-22f, 48f), new Vector2(22f, 48f), new Vector2(-114f, 8f), new Vector2(114f, 8f) };
        public static readonly Vector2 Orrery = new Vector2(0f, -8f);
        public static readonly Vector2[] Gargoyles = { new Vector2(-125f, 37f), new Vector2(125f, 41f), new Vector2(-133f, -30f), new Vector2(133f, -30f) };
        public static readonly bool[] GargoyleFacesRight = { true, false, true, false };
        public static readonly Vector2[] GargoyleRange = { new Vector2(-75f, 15f), new Vector2(165f, 255f), new Vector2(-30f, 60f), new Vector2(120f, 210f) };
        public static readonly Vector2 MouthRight = new Vector2(13.5f, 22.5f);
        public static readonly Vector2 MouthLeft = new Vector2(-13.5f, 22.5f);
        public static readonly Vector2 BrazierSeat = new Vector2(0f, 12f);
        /// <summary>
        /// Offsets from a station's position. A brazier at (-22, 48) blocks x -29..-15 and y 44..52
        /// before padding.
        /// </summary>
        public static readonly Rect BrazierBlocker = new Rect(-7f, -4f, 14f, 8f);
        public static readonly Vector2 OrrerySeat = new Vector2(0f, 27f);
        public static readonly Rect OrreryBlocker = new Rect(-10f, -4f, 20f, 8f);
        /// <summary>
        /// Sixteen vertices in order around the floor, closed from the last back to the first. No
        /// two neighbours coincide, so EdgeDistance never divides by a zero-length edge.
        /// </summary>
        public static readonly Vector2[] Polygon = {
            new Vector2(122.41f, -48.53f), new Vector2(95f, -63.82f), new Vector2(70f, -67f),
            new Vector2(-58f, -67f), new Vector2(-111.9f, -56.38f), new Vector2(-133.4f, -32.59f),
            new Vector2(-138.39f, -3.18f), new Vector2(-136.8f, 28.21f), new Vector2(-114.8f, 44.4f),
            new Vector2(-60.54f, 54.31f), new Vector2(5.02f, 56.3f), new Vector2(47.58f, 55.3f),
            new Vector2(98.34f, 49.36f), new Vector2(133.37f, 35.9f), new Vector2(139.24f, 5.83f),
            new Vector2(132.97f, -31.93f)
        };

        public const int DormantGargoyle = 3;

        /// <summary>
        /// Projects p onto each edge, clamps the projection to the segment ends, and keeps the
        /// nearest result. The value is the same whether p is inside or outside.
        /// </summary>
        public static float EdgeDistance(Vector2 p)
        {
            float d = float.MaxValue;
            for (int i = 0; i < Polygon.Length; i++)
            {
                Vector2 a = Polygon[i], b = Polygon[(i + 1) % Polygon.Length];
                Vector2 v = b - a;
                d = Mathf.Min(d, (p - (a + v * Mathf.Clamp01(Vector2.Dot(p - a, v) / v.sqrMagnitude))).magnitude);
            }
            return d;
        }

        /// <summary>
        /// Even-odd ray cast towards +x: each edge that straddles p.y and crosses to the right of p
        /// flips the result. The division runs only for straddling edges, so it never divides by
        /// zero. A point exactly on an edge may fall either way.
        /// </summary>
        public static bool InPolygon(Vector2 p)
        {
            bool inside = false;
            for (int i = 0, j = Polygon.Length - 1; i < Polygon.Length; j = i++)
            {
                Vector2 a = Polygon[i], b = Polygon[j];
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            return inside;
        }

        public static bool InBlocker(Vector2 p, float pad)
        {
            // The loop runs one step past the brazier count, and that last step tests the orrery
            // with its own rect. The pad widens each side equally.
            for (int i = 0; i <= Braziers.Length; i++)
            {
                Vector2 c = i < Braziers.Length ? Braziers[i] : Orrery;
                Rect r = i < Braziers.Length ? BrazierBlocker : OrreryBlocker;
                if (p.x >= c.x + r.xMin - pad && p.x <= c.x + r.xMax + pad &&
                    p.y >= c.y + r.yMin - pad && p.y <= c.y + r.yMax + pad) return true;
            }
            return false;
        }

        /// <summary>Capsule against the station blocker rects, padded by
        /// the given amount.</summary>
        public static bool CapsuleInBlocker(Vector2 root, float pad)
        {
            // Two probe centres sit 2 units either side of root and 2.5 up. The capsule hits when
            // either centre lies closer than 5 + pad to any rect; dx and dy are zero on an axis
            // where the centre already lies within the rect.
            const float r = 2f, h = 2.5f, reach = 5f;
            for (int side = -1; side <= 1; side += 2)
            {
                Vector2 c = new Vector2(root.x + side * r, root.y + h);
                for (int i = 0; i <= Braziers.Length; i++)
                {
                    Vector2 o = i < Braziers.Length ? Braziers[i] : Orrery;
                    Rect b = i < Braziers.Length ? BrazierBlocker : OrreryBlocker;
                    float dx = Mathf.Max(Mathf.Max(o.x + b.xMin - c.x, 0f), c.x - (o.x + b.xMax));
                    float dy = Mathf.Max(Mathf.Max(o.y + b.yMin - c.y, 0f), c.y - (o.y + b.yMax));
                    if (dx * dx + dy * dy < (reach + pad) * (reach + pad)) return true;
                }
            }
            return false;
        }

        /// <summary>Inside the floor polygon and at least the margin away
        /// from its edge.</summary>
        public static bool OnFloor(Vector2 p, float margin)
        {
            // InPolygon runs first and short-circuits, so EdgeDistance is computed only for inside
            // points.
            return InPolygon(p) && EdgeDistance(p) >= margin;
        }

        public static Vector2 Rotate(Vector2 v, float deg)
        {
            float r = deg * Mathf.Deg2Rad, c = Mathf.Cos(r), s = Mathf.Sin(r);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }

        public static float HitZoneExit(Vector2 d, float pad)
        {
            // Gives the distance along d, in multiples of d, from the origin to the nearer wall of
            // the box x -11-pad..11+pad, y -pad..48+pad. With pad 2 and d (0.6, 0.8): 13/0.6 =
            // 21.7 beats 50/0.8 = 62.5, so the result is 21.7. A zero d returns 1e9.
            float l = -11f - pad, rr = 11f + pad, b = -pad, t = 48f + pad, best = 1e9f;
            if (d.x > 1e-6f) best = Mathf.Min(best, rr / d.x); else if (d.x < -1e-6f) best = Mathf.Min(best, l / d.x);
            if (d.y > 1e-6f) best = Mathf.Min(best, t / d.y); else if (d.y < -1e-6f) best = Mathf.Min(best, b / d.y);
            return best;
        }

        // ---- rim ellipse ----
        public static Vector2 ToCircle(Vector2 local, Vector2 centre)
        {
            // Divides by the rim's half-sizes so the rim becomes the unit circle; FromCircle
            // undoes this.
            return new Vector2((local.x - centre.x) / 32f, (local.y - centre.y) / 20f);
        }
        public static Vector2 FromCircle(Vector2 p, Vector2 centre)
        {
            return new Vector2(centre.x + p.x * 32f, centre.y + p.y * 20f);
        }
        public static float Angle(Vector2 p)
        {
            float a = Mathf.Atan2(p.y, p.x) * Mathf.Rad2Deg;
            return a < 0f ? a + 360f : a;
        }
        public static float RimUnit(Vector2 u)
        {
            // Gives the length from the centre to the ellipse along direction u: 32 along x and 20
            // along y. A zero vector returns 32.
            float m = u.magnitude;
            if (m < 1e-6f) return 32f;
            u /= m;
            return 1f / Mathf.Sqrt(u.x / 32f * (u.x / 32f) + u.y / 20f * (u.y / 20f));
        }
        public static Vector2 RimPoint(Vector2 centre, float aDeg, float r = 1f)
        {
            // aDeg is the ellipse's parameter angle, not the point's polar angle. At 45 the point
            // lies (22.6, 14.1) from the centre, which is about 32 degrees.
            float a = aDeg * Mathf.Deg2Rad;
            return new Vector2(centre.x + r * 32f * Mathf.Cos(a), centre.y + r * 20f * Mathf.Sin(a));
        }
        /// <summary>Unit normal of the rim ellipse at an angle.</summary>
        public static Vector2 RimNormal(float aDeg)
        {
            float a = aDeg * Mathf.Deg2Rad;
            // The gradient of the ellipse equation at RimPoint's parameter angle, normalised: (1,
            // 0) at 0 and (0, 1) at 90.
            Vector2 n = new Vector2(Mathf.Cos(a) / 32f, Mathf.Sin(a) / 20f);
            return n.normalized;
        }
        public static float AngDiff(float a, float b)
        {
            // Signed a - b wrapped into (-180, 180]: a = 10, b = 350 gives 20, and an exact half
            // turn returns +180.
            float d = Mathf.Repeat(a - b + 180f, 360f) - 180f;
            return d <= -180f ? d + 360f : d;
        }
    }
}
