// Stand-in for the Unity engine: colliders and Rigidbody, as plain shapes in the x/y plane.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Colliders here are flat x/y shapes, and each one adds itself to a shared list when built.
    /// Each reports a world box through bounds and gives the physics queries a Shape2D that drops
    /// z, while Live decides whether it counts. Rigidbody also lists itself, and in Step it applies
    /// a pending move, then gravity, drag and frozen axes, before moving its transform by velocity.
    /// </summary>
    public class PhysicMaterial : Object
    {
        public PhysicMaterial()
        {
        }
    }

    /// <summary>
    /// A shape for the queries in Physics. Everything lives in x/y (z is ignored): boxes are axis-aligned
    /// boxes around their transformed corners, capsules and spheres are a segment with a radius.
    /// </summary>
    public abstract class Collider : Component
    {
        internal static readonly List<Collider> s_all = new List<Collider>();

        [SerializeField] bool m_Enabled = true;
        [SerializeField] bool m_IsTrigger;
        [SerializeField] PhysicMaterial m_Material;

        protected Collider()
        {
            s_all.Add(this);
        }

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        public bool isTrigger
        {
            get { return m_IsTrigger; }
            set { m_IsTrigger = value; }
        }

        public PhysicMaterial sharedMaterial
        {
            get { return m_Material; }
            set { m_Material = value; }
        }

        /// <summary>
        /// In this stub this returns the same shared material as sharedMaterial; Unity's material
        /// getter instead gives the collider its own copy of a shared material on first access.
        /// </summary>
        public PhysicMaterial material
        {
            get { return m_Material; }
            set { m_Material = value; }
        }

        /// <summary>The Rigidbody on this object or the nearest parent with one.</summary>
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.m_parent)
                {
                    Rigidbody rb = t.m_gameObject.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }

        /// <summary>World-space box around the collider.</summary>
        public abstract Bounds bounds { get; }

        internal abstract Shape2D Shape();

        /// <summary>Takes part in queries: enabled, alive and on an active object.</summary>
        internal bool Live
        {
            get { return m_Enabled && !m_destroyed && m_gameObject != null && m_gameObject.activeInHierarchy; }
        }
    }

    public sealed class BoxCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] Vector3 m_Size = Vector3.one;

        public Vector3 center { get { return m_Center; } set { m_Center = value; } }
        public Vector3 size { get { return m_Size; } set { m_Size = value; } }

        public override Bounds bounds
        {
            get { return Geometry2D.WorldBounds(transform, m_Center, m_Size); }
        }

        /// <summary>
        /// Its world box; a box turned off the axes is taken as the capsule along its longer side
        /// (the ends rounded), so a slanted wall does not block the whole box around it.
        /// </summary>
        internal override Shape2D Shape()
        {
            // Unity keeps the oriented box in 3D, but here only a z turn within 0.01 degrees of a
            // multiple of 90 keeps the box. For example, z = 45 with size 4 by 2 gives a capsule
            // of radius 1 whose core reaches 1 either side of the centre.
            float z = transform.rotation.eulerAngles.z;
            if (Math.Abs(Mathf.DeltaAngle(z, Mathf.Round(z / 90f) * 90f)) < 0.01f) return Shape2D.Box(bounds);
            Vector3 s = transform.lossyScale;
            float w = Math.Abs(m_Size.x * s.x), h = Math.Abs(m_Size.y * s.y);
            float r = Math.Min(w, h) * 0.5f, half = Math.Max(w, h) * 0.5f - r;
            Vector3 c = transform.TransformPoint(m_Center);
            Vector3 dir = (transform.rotation * (w >= h ? Vector3.right : Vector3.up)).normalized;
            return Shape2D.Capsule(c + dir * half, c - dir * half, r);
        }
    }

    public sealed class SphereCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] float m_Radius = 0.5f;

        public Vector3 center { get { return m_Center; } set { m_Center = value; } }
        public float radius { get { return m_Radius; } set { m_Radius = value; } }

        float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return m_Radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        public override Bounds bounds
        {
            get
            {
                float r = WorldRadius;
                return new Bounds(transform.TransformPoint(m_Center), new Vector3(r, r, r) * 2f);
            }
        }

        internal override Shape2D Shape()
        {
            Vector3 c = transform.TransformPoint(m_Center);
            return Shape2D.Capsule(c, c, WorldRadius);
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] float m_Radius = 0.5f;
        [SerializeField] float m_Height = 2f;
        [SerializeField] int m_Direction = 1;

        public Vector3 center { get { return m_Center; } set { m_Center = value; } }
        public float radius { get { return m_Radius; } set { m_Radius = value; } }
        public float height { get { return m_Height; } set { m_Height = value; } }
        /// <summary>The axis the capsule runs along: 0 x, 1 y, 2 z.</summary>
        public int direction { get { return m_Direction; } set { m_Direction = value; } }

        /// <summary>World end points of the core segment and the world radius.</summary>
        void World(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            float sx = Math.Abs(s.x), sy = Math.Abs(s.y), sz = Math.Abs(s.z);
            Vector3 axis;
            float along;
            switch (m_Direction)
            {
                case 0: axis = Vector3.right; along = sx; r = m_Radius * Math.Max(sy, sz); break;
                case 2: axis = Vector3.forward; along = sz; r = m_Radius * Math.Max(sx, sy); break;
                default: axis = Vector3.up; along = sy; r = m_Radius * Math.Max(sx, sz); break;
            }
            float half = Math.Max(0f, Math.Max(r, m_Height * along * 0.5f) - r);
            Vector3 c = transform.TransformPoint(m_Center);
            Vector3 dir = (transform.rotation * axis).normalized;
            a = c + dir * half;
            b = c - dir * half;
        }

        public override Bounds bounds
        {
            get
            {
                World(out Vector3 a, out Vector3 b, out float r);
                var box = new Bounds(a, Vector3.zero);
                box.Encapsulate(b);
                box.Expand(r * 2f);
                return box;
            }
        }

        internal override Shape2D Shape()
        {
            World(out Vector3 a, out Vector3 b, out float r);
            return Shape2D.Capsule(a, b, r);
        }
    }

    /// <summary>Treated as the box of its mesh's bounds.</summary>
    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        /// <summary>
        /// This stub ignores convex; in Unity it makes the collider use the mesh's convex hull
        /// rather than its triangles.
        /// </summary>
        public bool convex;

        public override Bounds bounds
        {
            get
            {
                if (sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
                return Geometry2D.WorldBounds(transform, sharedMesh.bounds.center, sharedMesh.bounds.size);
            }
        }

        internal override Shape2D Shape()
        {
            return Shape2D.Box(bounds);
        }
    }

    /// <summary>
    /// A body without a physics engine: a non-kinematic body's velocity moves its transform each
    /// FixedUpdate (gravity and drag applied, frozen axes held). Nothing collides.
    /// </summary>
    public sealed class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> s_all = new List<Rigidbody>();

        [NonSerialized] public Vector3 velocity;
        public bool isKinematic;
        public bool useGravity = true;
        public float mass = 1f;
        public float drag;
        public RigidbodyConstraints constraints;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        [NonSerialized] internal Vector3? m_moveTo;

        Rigidbody()
        {
            s_all.Add(this);
        }

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        internal void Step(float dt)
        {
            if (m_moveTo.HasValue)
            {
                transform.position = m_moveTo.Value;
                m_moveTo = null;
            }
            if (isKinematic) return;
            if (useGravity) velocity += Physics.gravity * dt;
            if (drag > 0f) velocity *= Math.Max(0f, 1f - drag * dt);
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) velocity.x = 0f;
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) velocity.y = 0f;
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) velocity.z = 0f;
            if (velocity.x != 0f || velocity.y != 0f || velocity.z != 0f) transform.position += velocity * dt;
        }
    }
}
