// Stand-in for the Unity engine: materials, shaders, meshes, renderers and the camera (plain data, nothing is drawn).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_byName = new Dictionary<string, Shader>();

        Shader()
        {
        }

        /// <summary>Every name resolves; the same name gives the same shader.</summary>
        public static Shader Find(string name)
        {
            if (s_byName.TryGetValue(name, out Shader s) && s) return s;
            s = new Shader { name = name };
            s_byName[name] = s;
            return s;
        }

        internal static void ClearCache()
        {
            s_byName.Clear();
        }
    }

    public class Material : Object
    {
        public Shader shader;
        public Texture mainTexture;
        public Color color = Color.white;
        public int renderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        /// <summary>A copy of the source's shader, texture, colour and name.</summary>
        public Material(Material source)
        {
            if (source == null) return;
            shader = source.shader;
            mainTexture = source.mainTexture;
            color = source.color;
            renderQueue = source.renderQueue;
            name = source.name;
        }
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds;
        public Vector3[] vertices = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Color[] colors = new Color[0];

        public void Clear()
        {
            vertices = new Vector3[0];
            uv = new Vector2[0];
            triangles = new int[0];
            colors = new Color[0];
            bounds = default(Bounds);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;

        public Mesh mesh
        {
            get
            {
                if (sharedMesh == null) sharedMesh = new Mesh();
                return sharedMesh;
            }
            set { sharedMesh = value; }
        }
    }

    /// <summary>Draws nothing; enabled, materials and a world bounds from the object's mesh.</summary>
    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        public Material sharedMaterial;

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        public Material material
        {
            get { return sharedMaterial; }
            set { sharedMaterial = value; }
        }

        /// <summary>The mesh's bounds carried through the transform (as an axis-aligned box), or a point at the position.</summary>
        public Bounds bounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                if (f == null || f.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
                return Geometry2D.WorldBounds(transform, f.sharedMesh.bounds.center, f.sharedMesh.bounds.size);
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    /// <summary>An orthographic camera; aspect defaults to 16:9.</summary>
    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> s_all = new List<Camera>();

        public float aspect = 16f / 9f;
        public float depth;

        Camera()
        {
            s_all.Add(this);
        }

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                s_all.RemoveAll(c => !c);
                foreach (Camera c in s_all)
                {
                    if (c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera")) return c;
                }
                return null;
            }
        }
    }
}
