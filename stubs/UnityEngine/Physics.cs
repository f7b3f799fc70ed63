// Stand-in for the Unity engine: Physics queries by layer mask on the x/y shapes, RaycastHit, LayerMask.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>What a cast hit. A sweep that starts inside reports distance 0, point zero and the normal against the sweep.</summary>
    public struct RaycastHit
    {
        /// <summary>
        /// Physics queries are answered on shapes projected to x/y. Candidates filters the live
        /// colliders by layer and trigger rules, overlaps compare signed distances between 2D
        /// shapes, rays clip exactly against boxes and march against other shapes, sweeps advance
        /// by the remaining gap, and hits come back sorted by distance.
        /// </summary>
        internal Collider m_Collider;
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;

        public Collider collider { get { return m_Collider; } }
        public Transform transform { get { return m_Collider != null ? m_Collider.transform : null; } }
        public Rigidbody rigidbody { get { return m_Collider != null ? m_Collider.attachedRigidbody : null; } }
        public Vector3 point { get { return m_Point; } set { m_Point = value; } }
        public Vector3 normal { get { return m_Normal; } set { m_Normal = value; } }
        public float distance { get { return m_Distance; } set { m_Distance = value; } }
    }

    /// <summary>
    /// Queries on the live colliders in x/y (z ignored), honouring the layer mask and trigger setting.
    /// Touching is not overlapping. Single casts and rays skip colliders they start inside, as Unity's do.
    /// </summary>
    public static class Physics
    {
        const float k_overlap = 1e-4f;
        const float k_contact = 1e-4f;

        static readonly bool[,] s_ignore = new bool[32, 32];

        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers = true;

        internal static void ResetState()
        {
            Array.Clear(s_ignore, 0, s_ignore.Length);
            gravity = new Vector3(0f, -9.81f, 0f);
            queriesHitTriggers = true;
            Collider.s_all.Clear();
            Rigidbody.s_all.Clear();
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2)
        {
            return s_ignore[layer1, layer2];
        }

        /// <summary>The physics step: bodies move by their velocity.</summary>
        internal static void Simulate(float dt)
        {
            Rigidbody.s_all.RemoveAll(r => r.m_destroyed);
            Collider.s_all.RemoveAll(c => c.m_destroyed);
            foreach (Rigidbody rb in Rigidbody.s_all.ToArray())
            {
                if (rb.m_destroyed || !rb.gameObject.activeInHierarchy) continue;
                rb.Step(dt);
            }
        }

        // ---- candidates ----------------------------------------------------------------------

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (Collider c in Collider.s_all.ToArray())
            {
                if (!c.Live) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && !triggers) continue;
                yield return c;
            }
        }

        /// <summary>
        /// Unity tests an oriented box, but here the rotated corners are wrapped in an axis-aligned
        /// rectangle, so a rotated query covers more area: half-extents of 1 by 1 turned 45 degrees
        /// about z give a rectangle with a half-width of about 1.41.
        /// </summary>
        static Shape2D BoxShape(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            var b = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 4; i++)
            {
                var corner = new Vector3((i & 1) != 0 ? halfExtents.x : -halfExtents.x, (i & 2) != 0 ? halfExtents.y : -halfExtents.y, 0f);
                b.Encapsulate(center + orientation * corner);
            }
            return Shape2D.Box(b);
        }

        static Collider[] Overlap(Shape2D shape, int layerMask, QueryTriggerInteraction q)
        {
            var found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, q))
            {
                if (Shape2D.Distance(shape, c.Shape()) < -k_overlap) found.Add(c);
            }
            return found.ToArray();
        }

        static int Fill(Collider[] found, Collider[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        // ---- overlaps ------------------------------------------------------------------------

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Overlap(BoxShape(center, halfExtents, orientation), layerMask, queryTriggerInteraction);
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Fill(OverlapBox(center, halfExtents, orientation, mask, queryTriggerInteraction), results);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Overlap(Shape2D.Capsule(position, position, radius), layerMask, queryTriggerInteraction);
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Overlap(Shape2D.Capsule(point0, point1, radius), layerMask, queryTriggerInteraction);
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return OverlapBox(center, halfExtents, orientation, layermask, queryTriggerInteraction).Length > 0;
        }

        // ---- rays ----------------------------------------------------------------------------

        /// <summary>Every hit of the ray, nearest first; colliders holding the origin are not hit.</summary>
        static List<RaycastHit> Ray(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector2 dir = new Vector2(direction.x, direction.y);
            float len3 = direction.magnitude;
            if (len3 < 1e-12f) return hits;
            // z is ignored: a ray with a z part moves less in x/y per unit of its length
            Vector2 step = dir / len3;
            Vector2 o = origin;
            foreach (Collider c in Candidates(layerMask, q))
            {
                Shape2D s = c.Shape();
                if (!TryRay(o, step, maxDistance, s, out float t)) continue;
                Vector2 p = o + step * t;
                hits.Add(new RaycastHit
                {
                    m_Collider = c,
                    m_Distance = t,
                    m_Point = new Vector3(p.x, p.y, origin.z + direction.z / len3 * t),
                    m_Normal = Normal(Shape2D.Capsule(p, p, 0f), s, step),
                });
            }
            hits.Sort((a, b) => a.m_Distance.CompareTo(b.m_Distance));
            return hits;
        }

        static bool TryRay(Vector2 o, Vector2 step, float maxDistance, Shape2D s, out float t)
        {
            t = 0f;
            if (Shape2D.Distance(Shape2D.Capsule(o, o, 0f), s) < -k_overlap) return false;
            if (s.IsBox)
            {
                // exact: clip the ray's segment to the box
                float far = float.IsInfinity(maxDistance) ? 1e7f : maxDistance;
                if (step.sqrMagnitude * far * far < 1e-12f) return false;
                if (!Geometry2D.Clip(o, o + step * far, s.Min, s.Max, out float t0, out float t1)) return false;
                if (t1 - t0 < 1e-9f && Geometry2D.SegmentBox(o, o + step * far, s.Min, s.Max) > -k_overlap) return false;
                t = t0 * far;
                return true;
            }
            return Sweep(Shape2D.Capsule(o, o, 0f), step, maxDistance, s, out t);
        }

        /// <summary>Conservative advancement: step by the gap, which can never jump past a contact.</summary>
        static bool Sweep(Shape2D moving, Vector2 step, float maxDistance, Shape2D target, out float t)
        {
            t = 0f;
            float speed = step.magnitude;
            if (speed < 1e-9f) return false;
            float limit = float.IsInfinity(maxDistance) ? 1e7f : maxDistance;
            const float nudge = 1e-3f;
            // Unity's casts report a collider whenever the shape reaches it within maxDistance,
            // but this march gives up as a miss after 2000 steps, and each step at a glancing
            // contact advances only 0.001.
            for (int i = 0; i < 2000; i++)
            {
                float d = Shape2D.Distance(moving.Moved(step * t), target);
                if (d <= k_contact)
                {
                    // touching counts only when the sweep goes on into the shape, not when it slides or leaves
                    float ahead = Shape2D.Distance(moving.Moved(step * (t + nudge)), target);
                    if (ahead < d - nudge * speed * 0.01f) return t <= limit;
                    t += nudge;
                }
                else
                {
                    t += d / speed;
                }
                if (t > limit) return false;
            }
            return false;
        }

        /// <summary>The target's surface normal towards the moving shape, by the gradient of the gap.</summary>
        static Vector3 Normal(Shape2D moving, Shape2D target, Vector2 step)
        {
            // Unity reports the surface normal of the feature it hit, but here the normal is
            // estimated from differences in the gap 0.001 units apart, measured after backing
            // 0.004 units along the path.
            const float h = 1e-3f;
            Shape2D back = moving.Moved(-step.normalized * (h * 4f));
            float dx = Shape2D.Distance(back.Moved(new Vector2(h, 0f)), target) - Shape2D.Distance(back.Moved(new Vector2(-h, 0f)), target);
            float dy = Shape2D.Distance(back.Moved(new Vector2(0f, h)), target) - Shape2D.Distance(back.Moved(new Vector2(0f, -h)), target);
            var n = new Vector2(dx, dy);
            if (n.sqrMagnitude < 1e-12f) n = -step;
            n.Normalize();
            return new Vector3(n.x, n.y, 0f);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Ray(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = Ray(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default(RaycastHit);
            return hits.Count > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Ray(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Linecast(start, end, out RaycastHit unused, layerMask, queryTriggerInteraction);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        // ---- sweeps --------------------------------------------------------------------------

        /// <summary>Hits of a shape swept along direction, nearest first; with <paramref name="withStartOverlaps"/> the ones it starts in come first at distance 0.</summary>
        static List<RaycastHit> Cast(Shape2D shape, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, bool withStartOverlaps)
        {
            var hits = new List<RaycastHit>();
            float len3 = direction.magnitude;
            if (len3 < 1e-12f) return hits;
            Vector2 step = new Vector2(direction.x, direction.y) / len3;
            foreach (Collider c in Candidates(layerMask, q))
            {
                Shape2D s = c.Shape();
                if (Shape2D.Distance(shape, s) < -k_overlap)
                {
                    if (withStartOverlaps)
                    {
                        hits.Add(new RaycastHit { m_Collider = c, m_Distance = 0f, m_Point = Vector3.zero, m_Normal = -direction / len3 });
                    }
                    continue;
                }
                if (!Sweep(shape, step, maxDistance, s, out float t)) continue;
                Shape2D at = shape.Moved(step * t);
                // Unity gives the 3D contact point, but this hit point is the collider's closest
                // point to the moved shape's centre, with z always 0.
                Vector2 p = s.Closest(at.Centre);
                hits.Add(new RaycastHit { m_Collider = c, m_Distance = t, m_Point = new Vector3(p.x, p.y, 0f), m_Normal = Normal(at, s, step) });
            }
            hits.Sort((a, b) => a.m_Distance.CompareTo(b.m_Distance));
            return hits;
        }

        static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(Shape2D.Capsule(point1, point2, radius), direction, maxDistance, layerMask, queryTriggerInteraction, false).Count > 0;
        }

        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Fill(Cast(BoxShape(center, halfExtents, orientation), direction, maxDistance, layerMask, queryTriggerInteraction, true), results);
        }
    }

    /// <summary>A set of layers as bits; layer names are Unity's built-in ones.</summary>
    [Serializable]
    public struct LayerMask
    {
        int m_Mask;

        static readonly string[] s_builtIn = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        public int value
        {
            get { return m_Mask; }
            set { m_Mask = value; }
        }

        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
        public static implicit operator LayerMask(int intVal) { return new LayerMask { m_Mask = intVal }; }

        /// <summary>
        /// Layers 0 to 5 give Unity's built-in names, and every other layer gives "" in this stub,
        /// while Unity returns whatever name the project's tag and layer settings assign.
        /// </summary>
        public static string LayerToName(int layer)
        {
            return layer >= 0 && layer < s_builtIn.Length ? s_builtIn[layer] : "";
        }

        public override string ToString()
        {
            return m_Mask.ToString();
        }
    }
}
