// Stand-in for Unity's meshes, renderers, materials, shaders and textures: they hold their data
// as Unity's do, and nothing draws.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Mesh : Object
    {
        internal Vector3[] verts = new Vector3[0];
        readonly List<int[]> subMeshes = new List<int[]>();
        public Vector2[] uv;
        public Color32[] colors32;
        public Vector3[] normals;
        public IndexFormat indexFormat;
        public Bounds bounds;
        public bool isReadable { get; private set; } = true;

        /// <summary>
        /// The getter still returns the vertices once isReadable is false, where Unity logs an
        /// error and gives none for a mesh that is not readable.
        /// </summary>
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public int subMeshCount => subMeshes.Count;
        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;
        public int[] GetTriangles(int submesh) => (int[])subMeshes[submesh].Clone();
        public uint GetIndexCount(int submesh) => (uint)subMeshes[submesh].Length;
        internal IEnumerable<int> AllTriangles() => subMeshes.SelectMany(s => s);

        /// <summary>
        /// An index past the last submesh adds empty submeshes here, and bounds are never
        /// recalculated. Unity's SetTriangles logs an error for an out-of-range index and
        /// recalculates bounds by default.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh)
        {
            while (subMeshes.Count <= submesh) subMeshes.Add(new int[0]);
            subMeshes[submesh] = triangles.ToArray();
        }

        // Each vertex gets the mean of the normals of the faces that use it.
        public void RecalculateNormals()
        {
            normals = new Vector3[verts.Length];
            var t = AllTriangles().ToArray();
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                var n = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]);
                for (int k = 0; k < 3; k++) normals[t[i + k]] += n;
            }
            for (int i = 0; i < normals.Length; i++) normals[i] = normals[i].normalized;
        }

        public void RecalculateBounds() => bounds = Bounds.Around(verts, Vector3.zero);

        // Physics keeps its copy; the mesh can no longer be read from scripts.
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        Material own;
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }

        // The renderer's own copy of its first material, made on first use.
        public Material material
        {
            get
            {
                if (own == null || sharedMaterial != own)
                    sharedMaterial = own = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
                return own;
            }
        }

        // The world-space box around the mesh.
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var m = transform.localToWorldMatrix;
                return Bounds.Around(Box.Corners(mesh.bounds.center, mesh.bounds.size).Select(m.MultiplyPoint3x4), transform.position);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal int renderQueue;

        // The shaders that the game ships, by name; null for any other.
        public static Shader Find(string name)
        {
            int queue = name == "Standard" || name == "Unlit/Texture" ? 2000 : name == "Sprites/Default" ? 3000 : -1;
            if (queue < 0) return null;
            if (!found.TryGetValue(name, out var s)) found[name] = s = new Shader { name = name, renderQueue = queue };
            return s;
        }
    }

    public class Material : Object
    {
        int? queue;
        public Shader shader;
        public Texture mainTexture;
        public Vector2 mainTextureScale = Vector2.one;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            mainTexture = source.mainTexture;
            mainTextureScale = source.mainTextureScale;
            queue = source.queue;
        }

        // The shader's queue unless set.
        public int renderQueue { get => queue ?? shader.renderQueue; set => queue = value; }
        /// <summary>
        /// Only _MainTex is reported, whatever the shader, where Unity asks the material's shader.
        /// </summary>
        public bool HasProperty(string property) => property == "_MainTex";
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public int anisoLevel;
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;
        public int width { get; }
        public int height { get; }
        public bool isReadable { get; private set; } = true;

        /// <summary>
        /// The format and mip-chain arguments are ignored.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        /// <summary>
        /// Any array length is accepted, where Unity rejects an array that does not hold width
        /// times height pixels.
        /// </summary>
        public void SetPixels32(Color32[] colors) { Readable(); pixels = (Color32[])colors.Clone(); }
        public Color32[] GetPixels32() { Readable(); return (Color32[])pixels.Clone(); }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
        void Readable() { if (!isReadable) throw new InvalidOperationException($"Texture '{name}' is not readable."); }
    }
}
