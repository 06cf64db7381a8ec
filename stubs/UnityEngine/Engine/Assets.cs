// Stand-in for Unity's engine API (not the real engine): textures, sprites, fonts, shaders, materials, meshes, text assets.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Texture pixel formats.</summary>
    public enum TextureFormat { RGBA32 = 4 }

    /// <summary>Texture wrap modes.</summary>
    public enum TextureWrapMode { Repeat, Clamp }

    /// <summary>Base of textures (nothing is drawn).</summary>
    public class Texture : Object
    {
        internal int w, h;

        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>A CPU-side texture keeping its pixels.</summary>
    public class Texture2D : Texture
    {
        Color32[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            w = Math.Max(1, width); h = Math.Max(1, height);
            pixels = new Color32[w * h];
        }

        public void SetPixels32(Color32[] colors) { if (colors != null) Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length)); }
        /// <summary>
        /// Apply has an empty body here, so nothing is uploaded; in Unity it sends the pixel
        /// changes to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    /// <summary>A render target (nothing is rendered).</summary>
    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { w = width; h = height; }

        /// <summary>
        /// Release has an empty body in this stub; in Unity it frees the render texture's GPU
        /// memory.
        /// </summary>
        public void Release() { }
    }

    /// <summary>A part of a texture for 2D drawing.</summary>
    public class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        /// <summary>
        /// The rect, pivot and pixelsPerUnit are dropped and only the texture's name is kept,
        /// unlike Unity, whose sprite keeps its rect and pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { name = texture != null ? texture.name : "" };
    }

    /// <summary>A shader; Find never returns null.</summary>
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();

        Shader(string name) { this.name = name; }

        /// <summary>
        /// An unknown name gives a new shader here, unlike Unity, where Find returns null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            lock (byName)
            {
                if (!byName.TryGetValue(name ?? "", out Shader s) || s.destroyed) byName[name ?? ""] = s = new Shader(name ?? "");
                return s;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }

        internal static string NameOf(int id)
        {
            lock (ids) { foreach (var kv in ids) if (kv.Value == id) return kv.Key; }
            return "#" + id;
        }
    }

    /// <summary>Named shader values (colours, floats, textures) stored by property name.</summary>
    internal sealed class PropertyBag
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        internal readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        internal PropertyBag Copy()
        {
            var b = new PropertyBag();
            foreach (var kv in colors) b.colors[kv.Key] = kv.Value;
            foreach (var kv in floats) b.floats[kv.Key] = kv.Value;
            foreach (var kv in textures) b.textures[kv.Key] = kv.Value;
            return b;
        }

        internal bool Has(string n) => colors.ContainsKey(n) || floats.ContainsKey(n) || textures.ContainsKey(n);
    }

    /// <summary>A material: a shader and the values set on it.</summary>
    public class Material : Object
    {
        static readonly HashSet<string> litProperties = new HashSet<string>
        {
            "_BaseColor", "_Color", "_BaseMap", "_MainTex", "_Metallic", "_Smoothness", "_Glossiness", "_EmissionColor",
            "_EmissionMap", "_BumpMap", "_Cutoff", "_Surface", "_Blend", "_Cull", "_SpecColor", "_OcclusionMap"
        };

        internal PropertyBag bag = new PropertyBag();

        public Material(Shader shader)
        {
            // The shader is only checked for null and is not kept, unlike Unity, whose material
            // keeps its shader.
            if (shader == null) throw new ArgumentNullException(nameof(shader), "Material needs a shader");
            name = "";
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            bag = source.bag.Copy();
            name = source.name;
        }

        public Texture mainTexture { get => GetTexture("_MainTex"); set { SetTexture("_MainTex", value); SetTexture("_BaseMap", value); } }

        /// <summary>
        /// True for a fixed list of lit property names whatever the shader, or for any name already
        /// set on this material; in Unity the answer comes from the material's shader.
        /// </summary>
        public bool HasProperty(string n) => litProperties.Contains(n) || bag.Has(n);
        public bool HasProperty(int id) => HasProperty(Shader.NameOf(id));

        public void SetColor(string n, Color c) => bag.colors[n] = c;
        public Color GetColor(string n) => bag.colors.TryGetValue(n, out Color c) ? c : n == "_EmissionColor" ? Color.black : Color.white;
        public Color GetColor(int id) => GetColor(Shader.NameOf(id));
        public void SetFloat(string n, float v) => bag.floats[n] = v;
        public void SetTexture(string n, Texture t) => bag.textures[n] = t;
        public Texture GetTexture(string n) => bag.textures.TryGetValue(n, out Texture t) ? t : null;

        internal override Object CloneObject()
        {
            return new Material(this);
        }
    }

    /// <summary>Per-renderer overrides of material values.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal PropertyBag bag = new PropertyBag();

        public void SetColor(string n, Color c) => bag.colors[n] = c;
        public void SetColor(int id, Color c) => SetColor(Shader.NameOf(id), c);
        public void SetFloat(string n, float v) => bag.floats[n] = v;
        public void SetTexture(string n, Texture t) => bag.textures[n] = t;
        public void SetTexture(int id, Texture t) => SetTexture(Shader.NameOf(id), t);
    }

    /// <summary>Skinning weights of one vertex.</summary>
    [Serializable]
    public struct BoneWeight
    {
        public int boneIndex0;
    }

    /// <summary>Mesh data kept in memory (vertices, normals, tangents, uvs, sub-mesh triangles, skinning).</summary>
    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        Vector3[] normalsArr = new Vector3[0];
        Vector4[] tangentsArr = new Vector4[0];
        readonly Dictionary<int, Vector2[]> uvs = new Dictionary<int, Vector2[]>();
        List<int[]> subMeshes = new List<int[]> { new int[0] };
        BoneWeight[] weights = new BoneWeight[0];
        Matrix4x4[] poses = new Matrix4x4[0];
        Bounds meshBounds;

        public Mesh() { name = ""; }

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])normalsArr.Clone(); set => normalsArr = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector4[] tangents { get => (Vector4[])tangentsArr.Clone(); set => tangentsArr = (Vector4[])(value ?? new Vector4[0]).Clone(); }
        public Vector2[] uv { get => GetUv(0); set => uvs[0] = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = (BoneWeight[])(value ?? new BoneWeight[0]).Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])poses.Clone(); set => poses = (Matrix4x4[])(value ?? new Matrix4x4[0]).Clone(); }
        public Bounds bounds { get => meshBounds; set => meshBounds = value; }
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        /// <summary>
        /// Always true here, unlike Unity, where a mesh imported without read/write access is not
        /// readable.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => verts.Length;
        public int subMeshCount { get => subMeshes.Count; set { while (subMeshes.Count < value) subMeshes.Add(new int[0]); if (value >= 0 && subMeshes.Count > value) subMeshes.RemoveRange(value, subMeshes.Count - value); } }

        Vector2[] GetUv(int ch) => uvs.TryGetValue(ch, out Vector2[] u) ? (Vector2[])u.Clone() : new Vector2[0];

        public void SetVertices(List<Vector3> v) { verts = v.ToArray(); RecalculateBounds(); }
        public void SetNormals(List<Vector3> n) => normalsArr = n.ToArray();
        public void GetNormals(List<Vector3> n) { n.Clear(); n.AddRange(normalsArr); }
        public void SetTangents(List<Vector4> t) => tangentsArr = t.ToArray();
        public void GetTangents(List<Vector4> t) { t.Clear(); t.AddRange(tangentsArr); }
        public void SetUVs(int channel, List<Vector2> v) => uvs[channel] = v.ToArray();
        public void GetUVs(int channel, List<Vector2> v) { v.Clear(); v.AddRange(GetUv(channel)); }
        public int[] GetTriangles(int submesh) => submesh >= 0 && submesh < subMeshes.Count ? (int[])subMeshes[submesh].Clone() : new int[0];
        /// <summary>
        /// A submesh index past the end grows subMeshCount, and the indices are not checked against
        /// the vertex count, unlike Unity, which reports an error for an out-of-range submesh.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); subMeshes[submesh] = t.ToArray(); }
        public void SetTriangles(int[] t, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); subMeshes[submesh] = (int[])t.Clone(); }
        public void Clear() { verts = new Vector3[0]; normalsArr = new Vector3[0]; tangentsArr = new Vector4[0]; uvs.Clear(); subMeshes = new List<int[]> { new int[0] }; weights = new BoneWeight[0]; meshBounds = default; }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { meshBounds = default; return; }
            Vector3 mn = verts[0], mx = verts[0];
            foreach (Vector3 v in verts) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            meshBounds = new Bounds((mn + mx) * 0.5f, mx - mn);
        }

        internal override Object CloneObject()
        {
            var m = new Mesh
            {
                verts = (Vector3[])verts.Clone(), normalsArr = (Vector3[])normalsArr.Clone(), tangentsArr = (Vector4[])tangentsArr.Clone(),
                weights = (BoneWeight[])weights.Clone(), poses = (Matrix4x4[])poses.Clone(), meshBounds = meshBounds, indexFormat = indexFormat,
                name = name
            };
            foreach (var kv in uvs) m.uvs[kv.Key] = (Vector2[])kv.Value.Clone();
            m.subMeshes = subMeshes.ConvertAll(s => (int[])s.Clone());
            return m;
        }
    }

    /// <summary>Text (or bytes) loaded from a resource file.</summary>
    public class TextAsset : Object
    {
        byte[] data;

        public TextAsset() : this("") { }
        public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes, string name) { data = bytes; this.name = name; }

        public string text
        {
            get
            {
                int skip = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(data, skip, data.Length - skip);
            }
        }

        public override string ToString() => text;
    }

    /// <summary>Built-in primitive shapes.</summary>
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4 }
}
