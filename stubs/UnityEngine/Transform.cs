// Stand-in for the Unity engine: Transform, the position/rotation/scale hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Local translation, rotation and scale under a parent; world values compose up the chain.</summary>
    public class Transform : Component, IEnumerable
    {
        [SerializeField] internal Vector3 m_LocalPosition;
        [SerializeField] internal Quaternion m_LocalRotation = Quaternion.identity;
        [SerializeField] internal Vector3 m_LocalScale = Vector3.one;
        [NonSerialized] internal Transform m_parent;
        [NonSerialized] internal readonly List<Transform> m_children = new List<Transform>();

        protected Transform()
        {
        }

        public Vector3 localPosition
        {
            get { return m_LocalPosition; }
            set { m_LocalPosition = value; }
        }

        public Vector3 localScale
        {
            get { return m_LocalScale; }
            set { m_LocalScale = value; }
        }

        public Vector3 position
        {
            get { return m_parent == null ? m_LocalPosition : m_parent.TransformPoint(m_LocalPosition); }
            set { m_LocalPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return m_parent == null ? m_LocalRotation : m_parent.rotation * m_LocalRotation; }
            set { m_LocalRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        /// <summary>World scale as the product of the local scales (rotation shear ignored, as Unity approximates).</summary>
        public Vector3 lossyScale
        {
            get { return m_parent == null ? m_LocalScale : Vector3.Scale(m_parent.lossyScale, m_LocalScale); }
        }

        public Vector3 right
        {
            get { return rotation * Vector3.right; }
        }

        public Vector3 up
        {
            get { return rotation * Vector3.up; }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, position);
            return m_parent == null ? p : m_parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_parent == null ? position : m_parent.InverseTransformPoint(position);
            p = Quaternion.Inverse(m_LocalRotation) * (p - m_LocalPosition);
            return new Vector3(Div(p.x, m_LocalScale.x), Div(p.y, m_LocalScale.y), Div(p.z, m_LocalScale.z));
        }

        static float Div(float a, float b)
        {
            return b == 0f ? 0f : a / b;
        }

        // ---- hierarchy -----------------------------------------------------------------------

        public Transform parent
        {
            get { return m_parent; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_parent != null) t = t.m_parent;
                return t;
            }
        }

        public void SetParent(Transform parent)
        {
            SetParent(parent, true);
        }

        /// <summary>Moves the object under a new parent; with worldPositionStays the world pose is kept.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_parent) return;
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("SetParent: a transform cannot become a child of its own descendant");
                return;
            }
            bool wasActive = m_gameObject.activeInHierarchy;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            int scene = root.m_gameObject.m_scene;
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = ReferenceEquals(parent, null) || parent.m_destroyed ? null : parent;
            if (m_parent != null) m_parent.m_children.Add(this);
            else m_gameObject.m_scene = scene;
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = m_parent == null ? Vector3.one : m_parent.lossyScale;
                m_LocalScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            bool nowActive = m_gameObject.activeInHierarchy;
            if (wasActive != nowActive) Lifecycle.HierarchyActiveChanged(m_gameObject, nowActive);
        }

        /// <summary>Direct child by name, or a path "a/b/c" of children.</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in t.m_children)
                {
                    if (c.m_gameObject.name == part) { next = c; break; }
                }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_parent)
            {
                if (ReferenceEquals(t, parent)) return true;
            }
            return false;
        }

        public IEnumerator GetEnumerator()
        {
            return m_children.ToArray().GetEnumerator();
        }
    }
}
