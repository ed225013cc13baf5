// Stand-in for the Unity engine: textures, shaders, materials, meshes, renderers, cameras and the
// animator. No renderer: each keeps the values the code reads and writes.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public enum FilterMode { Bilinear = 1 }

    public enum TextureWrapMode { Repeat, Clamp }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }

        public virtual int height { get; set; }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; }
    }

    public partial class Texture2D : Texture
    {
        private static Texture2D white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
        }

        public TextureFormat format { get; private set; }

        /// <summary>The engine's 4x4 white texture.</summary>
        public static Texture2D whiteTexture => white ? white : (white = new Texture2D(4, 4) { name = "UnityWhite" });
    }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        /// <summary>Shader names the game ships; a host may add more.</summary>
        public static readonly HashSet<string> Available = new HashSet<string>
        {
            "Standard", "Sprites/Default", "Unlit/Color", "Unlit/Texture", "Hidden/Internal-Colored", "UI/Default", "Legacy Shaders/Particles/Additive"
        };

        /// <summary>
        /// Each call makes a new Shader, so two finds of one name are not ==; Unity returns the
        /// same shader object each time.
        /// </summary>
        public static Shader Find(string name) => Available.Contains(name) ? new Shader { name = name } : null;

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id))
            {
                id = ids.Count + 1;
                ids[name] = id;
            }
            return id;
        }
    }

    public partial class Material : Object
    {
        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (KeyValuePair<string, object> p in source.properties)
            {
                properties[p.Key] = p.Value;
            }
            keywords.UnionWith(source.keywords);
        }

        public Shader shader { get; set; }

        public int renderQueue { get; set; } = 2000;

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        /// <summary>
        /// "_Color" and "_MainTex" always count, and so does any name that was set, whatever the
        /// shader; Unity answers from the shader's own property list.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name) || name == "_Color" || name == "_MainTex";

        public void SetFloat(string name, float value) => properties[name] = value;

        public void SetInt(string name, int value) => properties[name] = (float)value;

        public void SetColor(string name, Color value) => properties[name] = value;

        public Color GetColor(string name) => properties.TryGetValue(name, out object v) && v is Color c ? c : Color.white;

        public void SetTexture(string name, Texture value) => properties[name] = value;

        public Texture GetTexture(string name) => properties.TryGetValue(name, out object v) ? v as Texture : null;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);

        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public partial class Mesh : Object
    {
        private readonly List<int[]> submeshes = new List<int[]> { new int[0] };

        /// <summary>
        /// These arrays are stored and returned by reference, so editing a returned array changes
        /// the mesh; Unity's getters and setters copy the arrays.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];

        public Vector3[] normals { get; set; } = new Vector3[0];

        public Vector2[] uv { get; set; } = new Vector2[0];

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                while (submeshes.Count < value) submeshes.Add(new int[0]);
                while (submeshes.Count > value && submeshes.Count > 1) submeshes.RemoveAt(submeshes.Count - 1);
            }
        }

        public int[] triangles
        {
            get => submeshes.SelectMany(s => s).ToArray();
            set
            {
                submeshes.Clear();
                submeshes.Add(value ?? new int[0]);
            }
        }

        public int[] GetTriangles(int submesh) => (int[])submeshes[submesh].Clone();

        public void SetTriangles(int[] triangles, int submesh)
        {
            // A submesh index past the end grows the count here, and bounds are left as they were;
            // Unity reports an out-of-bounds submesh and by default recalculates bounds after
            // SetTriangles.
            subMeshCount = Mathf.Max(subMeshCount, submesh + 1);
            submeshes[submesh] = (int[])triangles.Clone();
        }

        public Bounds bounds { get; private set; }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 min = vertices[0];
            Vector3 max = vertices[0];
            foreach (Vector3 v in vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) / 2f, max - min);
        }

        public void RecalculateNormals()
        {
            var result = new Vector3[vertices.Length];
            foreach (int[] tris in submeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 n = Vector3.Cross(vertices[tris[i + 1]] - vertices[tris[i]], vertices[tris[i + 2]] - vertices[tris[i]]);
                    result[tris[i]] += n;
                    result[tris[i + 1]] += n;
                    result[tris[i + 2]] += n;
                }
            }
            normals = result.Select(n => n.normalized).ToArray();
        }

        internal Mesh Copy()
        {
            var copy = new Mesh { name = name, vertices = (Vector3[])vertices.Clone(), normals = (Vector3[])normals.Clone(), uv = (Vector2[])uv.Clone() };
            copy.submeshes.Clear();
            copy.submeshes.AddRange(submeshes.Select(s => (int[])s.Clone()));
            copy.bounds = bounds;
            return copy;
        }
    }

    public partial struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; set; }

        public Vector3 size { get; set; }

        public Vector3 extents => size / 2f;

        public Vector3 min => center - extents;

        public Vector3 max => center + extents;
    }

    public partial class Renderer : Component
    {
        private Material[] shared = new Material[0];
        private bool instanced;

        public bool enabled { get; set; } = true;

        public int sortingOrder { get; set; }

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set
            {
                shared = (Material[])(value ?? new Material[0]).Clone();
                instanced = false;
            }
        }

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set => sharedMaterials = new[] { value };
        }

        /// <summary>As in the engine, reading materials gives this renderer its own copies once.</summary>
        public Material[] materials
        {
            get
            {
                if (!instanced)
                {
                    shared = shared.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                    instanced = true;
                }
                return (Material[])shared.Clone();
            }
            set
            {
                shared = (Material[])(value ?? new Material[0]).Clone();
                instanced = true;
            }
        }
    }

    public partial class MeshRenderer : Renderer
    {
    }

    public partial class MeshFilter : Component
    {
        private Mesh meshValue;
        private bool instanced;

        public Mesh sharedMesh
        {
            get => meshValue;
            set
            {
                meshValue = value;
                instanced = false;
            }
        }

        /// <summary>As in the engine, reading mesh gives this filter its own copy once.</summary>
        public Mesh mesh
        {
            get
            {
                if (!instanced && meshValue != null)
                {
                    // The copy keeps the shared mesh's name; Unity adds an " Instance" suffix to
                    // the instance's name.
                    meshValue = meshValue.Copy();
                    instanced = true;
                }
                else if (meshValue == null)
                {
                    meshValue = new Mesh();
                    instanced = true;
                }
                return meshValue;
            }
            set
            {
                meshValue = value;
                instanced = true;
            }
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>Bakes the current pose: the stand-in has no skinning, so the shared mesh's data.</summary>
        public void BakeMesh(Mesh mesh)
        {
            Mesh source = sharedMesh ?? new Mesh();
            mesh.vertices = (Vector3[])source.vertices.Clone();
            mesh.normals = (Vector3[])source.normals.Clone();
            mesh.uv = (Vector2[])source.uv.Clone();
            mesh.subMeshCount = source.subMeshCount;
            for (int i = 0; i < source.subMeshCount; i++)
            {
                mesh.SetTriangles(source.GetTriangles(i), i);
            }
        }
    }

    public enum CameraClearFlags { Skybox = 1, Nothing = 4 }

    public partial class Camera : Behaviour
    {
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));

        public float fieldOfView { get; set; } = 60f;

        public int cullingMask { get; set; } = -1;

        public float depth { get; set; }

        public float nearClipPlane { get; set; } = 0.3f;

        public float farClipPlane { get; set; } = 1000f;

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);

        public bool orthographic { get; set; }

        public float orthographicSize { get; set; } = 5f;

        /// <summary>
        /// Fixed at 16:9 unless set; Unity derives the default aspect from the screen or target
        /// size.
        /// </summary>
        public float aspect { get; set; } = 16f / 9f;

        public bool allowHDR { get; set; } = true;

        public bool useOcclusionCulling { get; set; } = true;

        /// <summary>Copies the camera's settings (not its transform or enabled state), as the engine does.</summary>
        public void CopyFrom(Camera other)
        {
            // Only these settings are copied; Unity's CopyFrom also sets this camera's transform
            // and layer to match the other camera.
            fieldOfView = other.fieldOfView;
            cullingMask = other.cullingMask;
            depth = other.depth;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            orthographic = other.orthographic;
            orthographicSize = other.orthographicSize;
            aspect = other.aspect;
            allowHDR = other.allowHDR;
            useOcclusionCulling = other.useOcclusionCulling;
        }
    }

    public partial class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }

    public struct LayerMask
    {
        public int value { get; set; }
    }
}
