// Stand-in for UnityEngine's rendering data (Mesh, MeshFilter, Renderer, MeshRenderer, Material, Shader,
// Texture, Texture2D, Sprite, ImageConversion, LODGroup, UnityEngine.Rendering enums): plain holders of
// what is read back; nothing is drawn. Mesh and renderer bounds are computed; LoadImage reads a PNG's size only.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt32 = 1
    }

    public enum ShadowCastingMode
    {
        On = 1
    }
}

namespace UnityEngine
{
    public enum FilterMode
    {
        Bilinear = 1
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat
    }

    public sealed class Mesh : Object
    {
        private List<Vector3> m_vertices = new List<Vector3>();
        private Bounds m_bounds;

        public IndexFormat indexFormat { get; set; }
        public int vertexCount { get { return m_vertices.Count; } }
        public Bounds bounds { get { return m_bounds; } }

        public void Clear()
        {
            m_vertices = new List<Vector3>();
        }

        public void MarkDynamic() { }
        public void SetVertices(List<Vector3> inVertices) { m_vertices = new List<Vector3>(inVertices); }
        /// <summary>
        /// Normals, UVs and triangles are dropped here, while Unity stores them on the mesh; only
        /// the vertices are kept.
        /// </summary>
        public void SetNormals(List<Vector3> inNormals) { }
        public void SetUVs(int channel, List<Vector2> uvs) { }
        public void SetTriangles(List<int> triangles, int submesh) { }

        public void RecalculateBounds()
        {
            m_bounds = new Bounds(m_vertices.Count > 0 ? m_vertices[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 v in m_vertices)
            {
                m_bounds.Encapsulate(v);
            }
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        internal virtual Mesh Mesh { get { return null; } }

        // The local mesh bounds, scaled and oriented, as a world box.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = Mesh;
                Bounds b = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                return new Obb(transform.TransformPoint(b.center), transform.rotation, Vector3.Scale(b.extents, transform.lossyScale)).Aabb();
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh Mesh
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                return filter != null ? filter.sharedMesh : null;
            }
        }
    }

    public class LODGroup : Component
    {
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_known = new Dictionary<string, Shader>
        {
            { "Standard", new Shader("Standard") }, { "Custom/Piece", new Shader("Custom/Piece") }
        };

        internal static readonly string[] s_properties =
        {
            "_Color", "_MainTex", "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_OcclusionMap", "_DetailAlbedoMap",
            "_DetailNormalMap", "_SpecGlossMap", "_EmissionColor"
        };

        private Shader(string name) { this.name = name; }

        /// <summary>
        /// Only the two names in the table are found, while Unity finds any shader included in the
        /// build.
        /// </summary>
        public static Shader Find(string name)
        {
            Shader s;
            return s_known.TryGetValue(name, out s) ? s : null;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_props = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            m_props = new Dictionary<string, object>(source.m_props);
            mainTextureOffset = source.mainTextureOffset;
            mainTextureScale = source.mainTextureScale;
        }

        public Shader shader { get; set; }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;

        public bool HasProperty(string name)
        {
            // Checks one fixed list whatever the shader, while Unity asks the material's own
            // shader for the property.
            return shader != null && Array.IndexOf(Shader.s_properties, name) >= 0;
        }

        public void SetColor(string name, Color value) { m_props[name] = value; }
        public Color GetColor(string name) { object v; return m_props.TryGetValue(name, out v) ? (Color)v : Color.white; }
        public void SetTexture(string name, Texture value) { m_props[name] = value; }
        public Texture GetTexture(string name) { object v; return m_props.TryGetValue(name, out v) ? v as Texture : null; }
        public void DisableKeyword(string keyword) { }
    }

    public class Texture : Object
    {
        internal int m_width;
        internal int m_height;

        public int width { get { return m_width; } }
        public int height { get { return m_height; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_width = width;
            m_height = height;
        }

        /// <summary>
        /// The pixels are counted but not stored, while Unity keeps them on the texture for Apply
        /// to upload.
        /// </summary>
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != m_width * m_height)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
        }

        public void Apply(bool updateMipmaps) { }
    }

    public class Sprite : Object
    {
        /// <summary>
        /// The arguments are ignored, while Unity's sprite keeps the texture, rect and pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite();
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] s_png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52 };

        // Reads only the size from a PNG's IHDR chunk; nothing is decoded, since nothing is drawn here.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24)
            {
                return false;
            }
            // Data that doesn't match this header gives false, while Unity's LoadImage also
            // decodes JPG.
            for (int i = 0; i < s_png.Length; i++)
            {
                if (data[i] != s_png[i])
                {
                    return false;
                }
            }
            tex.m_width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.m_height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }
}
