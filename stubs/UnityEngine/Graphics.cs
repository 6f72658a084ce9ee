// Stand-in for the Unity engine's rendering, audio, animation and physics components
// (UnityEngine, UnityEngine.Rendering): they hold their data; nothing is drawn or played.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }
    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
        public VertexAttributeDescriptor(VertexAttribute attribute, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        { this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream; }
    }
    public struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
        public MeshTopology topology { get; set; }
    }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum LightType { Spot, Directional, Point }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    /// <summary>A GPU buffer's bytes, held in memory.</summary>
    public class GraphicsBuffer : IDisposable
    {
        readonly byte[] _data;
        public GraphicsBuffer(byte[] data) { _data = data; }
        /// <summary>
        /// The stub's GetData copies only the bytes that fit, from the start of the buffer; it does
        /// not take the element start and count that Unity's overloads accept.
        /// </summary>
        public void GetData(Array dst) => Buffer.BlockCopy(_data, 0, dst, 0, Math.Min(_data.Length, Buffer.ByteLength(dst)));
        public void Dispose() { }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> _shaders = new Dictionary<string, Shader>();
        static readonly string[] _known = { "Standard", "Unlit/Color", "Unlit/Texture", "Sprites/Default", "UI/Default", "TextMeshPro/Distance Field", "TextMeshPro/Mobile/Distance Field", "Hidden/Internal-Colored" };
        /// <summary>The engine's built-in shaders by name; null for any other.</summary>
        public static Shader Find(string name)
        {
            if (Array.IndexOf(_known, name) < 0) return null;
            if (!_shaders.TryGetValue(name, out var s)) _shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; SetColor("_Color", Color.white); _props["_MainTex"] = null; }
        public Material(Material source) { shader = source.shader; renderQueue = source.renderQueue; name = source.name; foreach (var kv in source._props) _props[kv.Key] = kv.Value; }
        internal override Object CopyAsset() => new Material(this);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string n) => _props.ContainsKey(n);
        public void SetColor(string n, Color c) => _props[n] = c;
        public Color GetColor(string n) => _props.TryGetValue(n, out var v) && v is Color c ? c : default;
        public void SetFloat(string n, float f) => _props[n] = f;
        public float GetFloat(string n) => _props.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public void SetTexture(string n, Texture t) => _props[n] = t;
        public Texture GetTexture(string n) => _props.TryGetValue(n, out var v) ? v as Texture : null;
        public string[] GetTexturePropertyNames() => _props.Where(kv => kv.Value == null || kv.Value is Texture).Select(kv => kv.Key).ToArray();
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        internal Color[] _pixels;
        public TextureFormat format { get; private set; }
        public bool isReadable => true;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        { this.width = width; this.height = height; this.format = format; _pixels = new Color[width * height]; }
        static Texture2D _white, _black;
        public static Texture2D whiteTexture => _white ??= Solid(Color.white, "UnityWhite");
        public static Texture2D blackTexture => _black ??= Solid(Color.black, "UnityBlack");
        static Texture2D Solid(Color c, string n) { var t = new Texture2D(4, 4) { name = n }; t.SetPixels(Enumerable.Repeat(c, 16).ToArray()); return t; }
        public Color[] GetPixels() => (Color[])_pixels.Clone();
        /// <summary>
        /// The stub always clamps coordinates that fall outside the texture, whatever wrapMode
        /// holds; Unity clamps or repeats them according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] px) { if (px.Length != width * height) throw new ArgumentException("pixel count"); _pixels = (Color[])px.Clone(); }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        /// <summary>
        /// The Apply overloads do nothing, and isReadable stays true even after
        /// makeNoLongerReadable; in Unity, Apply uploads the pixels to the GPU and can leave the
        /// texture unreadable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Reinitialize(int w, int h) { width = w; height = h; _pixels = new Color[w * h]; return true; }
        /// <summary>Copies pixels from the active render texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var src = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int dx = destX + x, dy = destY + y;
                    if (dx >= width || dy >= height) continue;
                    // With no active render texture the stub writes opaque black, whereas Unity
                    // reads from the screen.
                    _pixels[dy * width + dx] = src != null ? src.Pixel((int)source.x + x, (int)source.y + y) : Color.black;
                }
        }
    }

    public struct RenderTextureDescriptor
    {
        public int width, height, depthBufferBits;
        public RenderTextureFormat colorFormat;
    }

    public class RenderTexture : Texture
    {
        internal Color[] _pixels;
        bool _created;
        public RenderTextureFormat format { get; set; }
        public int depth { get; set; }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.ARGB32) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        { this.width = width; this.height = height; this.depth = depth; this.format = format; _pixels = new Color[width * height]; }
        public RenderTexture(RenderTextureDescriptor d) : this(d.width, d.height, d.depthBufferBits, d.colorFormat) { }
        public RenderTextureDescriptor descriptor => new RenderTextureDescriptor { width = width, height = height, depthBufferBits = depth, colorFormat = format };
        public static RenderTexture active { get; set; }
        public bool Create() { _created = true; return true; }
        public bool IsCreated() => _created;
        /// <summary>
        /// GetTemporary always makes a new texture and ReleaseTemporary does nothing, while Unity
        /// reuses textures from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int w, int h, int depth = 0, RenderTextureFormat format = RenderTextureFormat.Default) { var t = new RenderTexture(w, h, depth, format); t.Create(); return t; }
        public static void ReleaseTemporary(RenderTexture t) { }
        internal Color Pixel(int x, int y) => _pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        internal void Fill(Func<int, int, Color> f) { for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) _pixels[y * width + x] = f(x, y); _created = true; }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color background)
        {
            if (clearColor && RenderTexture.active != null) RenderTexture.active.Fill((x, y) => background);
        }
    }

    public static class Graphics
    {
        /// <summary>Scales the source's pixels into the destination (nearest pixel).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) return;
            Func<int, int, Color> px = source is RenderTexture rt ? rt.Pixel : source is Texture2D t2 ? t2.GetPixel : (Func<int, int, Color>)((x, y) => Color.black);
            // The stub ignores the source's filterMode and always takes the nearest pixel; a null
            // destination simply returns.
            dest.Fill((x, y) => px(x * source.width / Math.Max(1, dest.width), y * source.height / Math.Max(1, dest.height)));
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, name = texture != null ? texture.name : "" };
    }

    public class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        Vector4[] _tangents = new Vector4[0];
        Color[] _colors = new Color[0];
        readonly Dictionary<int, List<Vector4>> _uvs = new Dictionary<int, List<Vector4>>();
        List<int[]> _submeshes = new List<int[]> { new int[0] };
        public Bounds bounds { get; set; }
        /// <summary>
        /// The stub always reports that the mesh is readable, even though Unity meshes can be
        /// non-readable.
        /// </summary>
        public bool isReadable => true;
        public IndexFormat indexFormat { get; set; }
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public int vertexCount => _vertices.Length;
        public int subMeshCount
        {
            get => _submeshes.Count;
            set { while (_submeshes.Count < value) _submeshes.Add(new int[0]); if (_submeshes.Count > value) _submeshes.RemoveRange(value, _submeshes.Count - value); }
        }
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set { _vertices = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])value.Clone(); }
        public Color[] colors { get => (Color[])_colors.Clone(); set => _colors = (Color[])value.Clone(); }
        /// <summary>
        /// Setting triangles leaves bounds as they were; in Unity, assigning this array
        /// recalculates the bounding volume.
        /// </summary>
        public int[] triangles { get => _submeshes.SelectMany(s => s).ToArray(); set { _submeshes = new List<int[]> { (int[])value.Clone() }; } }

        internal override Object CopyAsset()
        {
            var m = new Mesh { bounds = bounds, indexFormat = indexFormat, bindposes = bindposes, boneWeights = boneWeights, _vertices = _vertices, _normals = _normals, _tangents = _tangents, _colors = _colors };
            foreach (var kv in _uvs) m._uvs[kv.Key] = new List<Vector4>(kv.Value);
            m._submeshes = _submeshes.Select(s => (int[])s.Clone()).ToList();
            return m;
        }

        public void Clear() { _vertices = new Vector3[0]; _normals = new Vector3[0]; _tangents = new Vector4[0]; _colors = new Color[0]; _uvs.Clear(); _submeshes = new List<int[]> { new int[0] }; }
        public void SetVertices(Vector3[] v) => _vertices = (Vector3[])v.Clone();
        public void SetVertices(List<Vector3> v) => _vertices = v.ToArray();
        public void SetNormals(Vector3[] v) => _normals = (Vector3[])v.Clone();
        public void SetNormals(List<Vector3> v) => _normals = v.ToArray();
        public void SetTangents(Vector4[] v) => _tangents = (Vector4[])v.Clone();
        public void SetColors(Color[] v) => _colors = (Color[])v.Clone();
        public void SetUVs(int channel, List<Vector4> uvs) => _uvs[channel] = new List<Vector4>(uvs);
        public void SetUVs(int channel, List<Vector2> uvs) => _uvs[channel] = uvs.Select(v => new Vector4(v.x, v.y, 0, 0)).ToList();
        public void SetUVs(int channel, Vector2[] uvs) => SetUVs(channel, uvs.ToList());
        public void SetTriangles(int[] t, int submesh) => SetTriangles(t, submesh, true);
        public void SetTriangles(int[] t, int submesh, bool calculateBounds) { subMeshCount = Math.Max(subMeshCount, submesh + 1); _submeshes[submesh] = (int[])t.Clone(); if (calculateBounds) RecalculateBounds(); }
        public void SetTriangles(List<int> t, int submesh) => SetTriangles(t.ToArray(), submesh, true);
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds) => SetTriangles(t.ToArray(), submesh, calculateBounds);
        /// <summary>
        /// The stub drops the topology and stores the indices like triangles, and GetSubMesh always
        /// reports Triangles; Unity keeps the topology it was given.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true) => SetTriangles(indices, submesh, calculateBounds);
        public int[] GetTriangles(int submesh) => (int[])_submeshes[submesh].Clone();
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var s in _submeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    var f = Vector3.Cross(_vertices[s[i + 1]] - _vertices[s[i]], _vertices[s[i + 2]] - _vertices[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            _normals = n.Select(v => v.normalized).ToArray();
        }

        // The GPU side: one stream of Float32 positions, then normals; indices in the mesh's index format.
        public VertexAttributeDescriptor[] GetVertexAttributes() => new[] { new VertexAttributeDescriptor(VertexAttribute.Position), new VertexAttributeDescriptor(VertexAttribute.Normal) };
        /// <summary>
        /// The stride is fixed at 24 bytes, and tangents, colours and UV channels never appear in
        /// the buffer; a Unity mesh's layout includes every attribute that has been set on it.
        /// </summary>
        public int GetVertexBufferStride(int stream) => 24;
        public int GetVertexAttributeOffset(VertexAttribute a) => a == VertexAttribute.Position ? 0 : a == VertexAttribute.Normal ? 12 : -1;
        public GraphicsBuffer GetVertexBuffer(int stream)
        {
            var data = new byte[_vertices.Length * 24];
            for (int i = 0; i < _vertices.Length; i++)
            {
                var n = i < _normals.Length ? _normals[i] : Vector3.zero;
                var f = new[] { _vertices[i].x, _vertices[i].y, _vertices[i].z, n.x, n.y, n.z };
                Buffer.BlockCopy(f, 0, data, i * 24, 24);
            }
            return new GraphicsBuffer(data);
        }
        public SubMeshDescriptor GetSubMesh(int i)
        {
            int start = _submeshes.Take(i).Sum(s => s.Length);
            return new SubMeshDescriptor { indexStart = start, indexCount = _submeshes[i].Length, topology = MeshTopology.Triangles };
        }
        public GraphicsBuffer GetIndexBuffer()
        {
            var all = _submeshes.SelectMany(s => s);
            return new GraphicsBuffer((indexFormat == IndexFormat.UInt16 ? all.SelectMany(i => BitConverter.GetBytes((ushort)i)) : all.SelectMany(i => BitConverter.GetBytes(i))).ToArray());
        }

        /// <summary>A unit box standing in for each primitive shape.</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
            if (type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder) v = v.Select(p => new Vector3(p.x, p.y * 2f, p.z)).ToList();
            m.SetVertices(v);
            m.SetTriangles(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
            m.RecalculateNormals();
            return m;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = value == null ? new Material[0] : new[] { value }.Concat(_materials.Skip(1)).ToArray(); }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
        public Material material
        {
            get { if (_materials.Length > 0 && _materials[0] != null && !_materials[0].name.EndsWith(" (Instance)")) _materials[0] = new Material(_materials[0]) { name = _materials[0].name + " (Instance)" }; return sharedMaterial; }
            set => sharedMaterial = value;
        }
        /// <summary>
        /// Unlike Unity, whose materials getter clones every shared material into an instance, this
        /// getter returns copies of the shared array and makes no instances.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        /// <summary>The world box around the mesh's local bounds.</summary>
        public virtual Bounds bounds
        {
            get
            {
                var local = LocalMeshBounds();
                var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) * 2 - 1, ((i >> 1) & 1) * 2 - 1, ((i >> 2) & 1) * 2 - 1))));
                return b;
            }
        }
        internal virtual Bounds LocalMeshBounds() { var f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : default; }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public bool updateWhenOffscreen { get; set; }
        internal override Bounds LocalMeshBounds() => sharedMesh != null ? sharedMesh.bounds : default;
    }
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        internal override Bounds LocalMeshBounds() => sprite != null ? new Bounds(Vector3.zero, new Vector3(sprite.rect.width / 100f, sprite.rect.height / 100f, 0)) : default;
    }
    public class ParticleSystemRenderer : Renderer { }

    public class ParticleSystem : Component
    {
        bool _playOnAwake = true, _emission = true, _playing;
        public bool isPlaying => _playing;
        public bool isEmitting => _playing && _emission;
        public void Play() => Play(true);
        public void Play(bool withChildren) { _playing = true; if (withChildren) foreach (var c in GetComponentsInChildren<ParticleSystem>(true)) c._playing = true; }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        /// <summary>
        /// The behavior argument is ignored, and Clear does nothing, so StopEmittingAndClear does
        /// no more here than StopEmitting.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) { _playing = false; if (withChildren) foreach (var c in GetComponentsInChildren<ParticleSystem>(true)) c._playing = false; }
        public void Clear() { }
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public struct MainModule
        {
            readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public bool playOnAwake { get => _ps._playOnAwake; set => _ps._playOnAwake = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps._emission; set => _ps._emission = value; }
        }
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightType type { get; set; } = LightType.Point;
        public int cullingMask { get; set; } = -1;
    }

    public class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
        public int cullingMask { get; set; } = -1;
        public float fieldOfView { get; set; } = 60f;
        public float depth { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float aspect => targetTexture != null ? (float)targetTexture.width / Math.Max(1, targetTexture.height) : (float)Screen.width / Screen.height;
        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
        /// <summary>
        /// Render does nothing, so targetTexture keeps whatever pixels it held, whereas Unity draws
        /// the scene into it.
        /// </summary>
        public void Render() { }
        Matrix4x4 View => transform.worldToLocalMatrix;
        /// <summary>Viewport x and y from 0 to 1 across the view, z the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var v = View.MultiplyPoint3x4(p);
            if (orthographic) return new Vector3(v.x / (2f * orthographicSize * aspect) + 0.5f, v.y / (2f * orthographicSize) + 0.5f, v.z);
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(v.x / (v.z * t * aspect) * 0.5f + 0.5f, v.y / (v.z * t) * 0.5f + 0.5f, v.z);
        }
        /// <summary>
        /// The stub builds a perspective ray even when orthographic is set; Unity gives parallel
        /// rays for an orthographic camera.
        /// </summary>
        public Ray ViewportPointToRay(Vector3 vp)
        {
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var dir = new Vector3((vp.x - 0.5f) * 2f * t * aspect, (vp.y - 0.5f) * 2f * t, 1f);
            return new Ray(transform.position, transform.rotation * dir);
        }
    }

    public class Animator : Behaviour
    {
        readonly HashSet<string> _triggers = new HashSet<string>();
        /// <summary>
        /// SetTrigger only records the name and SetFloat and Play do nothing; a Unity Animator
        /// drives its state machine from these calls.
        /// </summary>
        public void SetTrigger(string n) => _triggers.Add(n);
        public void SetFloat(string n, float v) { }
        public void Play(string state) { }
    }

    public class AudioClip : Object
    {
        public float length { get; set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name, length = (float)lengthSamples / frequency };
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Nothing in the stub advances time, so isPlaying stays true until Stop is called; Unity
        /// clears it once the clip has finished playing.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1f);
        public void PlayOneShot(AudioClip c, float volumeScale) { if (c != null) isPlaying = true; }
    }

    public class PhysicsMaterial : Object { }
    public class Collider : Component
    {
        public PhysicsMaterial sharedMaterial { get; set; }
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// Collider bounds are taken from a Renderer on the same object, or otherwise collapse to
        /// an empty box at the object's position; Unity computes them from the collider's own
        /// shape, ignoring any renderer.
        /// </summary>
        public Bounds bounds => GetComponent<Renderer>()?.bounds ?? new Bounds(transform.position, Vector3.zero);
    }
    public class BoxCollider : Collider { public Vector3 center { get; set; } public Vector3 size { get; set; } = Vector3.one; }
    public class SphereCollider : Collider { public Vector3 center { get; set; } public float radius { get; set; } = 0.5f; }
    public class CapsuleCollider : Collider { public Vector3 center { get; set; } public float radius { get; set; } = 0.5f; public float height { get; set; } = 2f; public int direction { get; set; } = 1; }
    public class MeshCollider : Collider { public Mesh sharedMesh { get; set; } public bool convex { get; set; } }
    public class Rigidbody : Component { }
}
