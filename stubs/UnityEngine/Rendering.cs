// Stand-in for Unity's engine (UnityEngine.dll): renderers, lights, meshes, shaders, materials,
// textures and sprites kept as data. Nothing is drawn; meshes, pixels and PNG decoding are real.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Renderers, meshes, materials and textures keep their values in memory, with no GPU behind
    /// them. These enums hold fewer members than Unity's: ShadowCastingMode, for one, lacks
    /// TwoSided and ShadowsOnly.
    /// </summary>
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum LightType { Point }
    public enum LightShadows { None }
    public enum LineTextureMode { Stretch }
    public enum TextureFormat { RGBA32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get { return _materials.Length > 0 ? _materials[0] : null; }
            set { _materials = new[] { value }; }
        }

        /// <summary>A copy of the array, as the engine hands out.</summary>
        public Material[] sharedMaterials
        {
            get { return (Material[])_materials.Clone(); }
            set { _materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class LineRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        private float[] _weights = new float[0];

        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public float GetBlendShapeWeight(int index) => index < _weights.Length ? _weights[index] : 0f;

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index >= _weights.Length) Array.Resize(ref _weights, index + 1);
            _weights[index] = value;
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public Mesh mesh { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Gradient colorGradient { get; set; }
        public LineTextureMode textureMode { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1;
        public float weight0, weight1;
    }

    public sealed class Mesh : Object
    {
        private sealed class Frame
        {
            public float Weight;
            public Vector3[] Deltas, Normals, Tangents;
        }

        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private Color[] _colors = new Color[0];
        private List<int[]> _subMeshes = new List<int[]> { new int[0] };
        private readonly List<(string name, List<Frame> frames)> _shapes = new List<(string, List<Frame>)>();

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];

        public Vector3[] vertices { get { return (Vector3[])_vertices.Clone(); } set { _vertices = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { return (Vector3[])_normals.Clone(); } set { _normals = (Vector3[])value.Clone(); } }
        public Vector2[] uv { get { return (Vector2[])_uv.Clone(); } set { _uv = (Vector2[])value.Clone(); } }
        public Color[] colors { get { return (Color[])_colors.Clone(); } set { _colors = (Color[])value.Clone(); } }
        public int vertexCount => _vertices.Length;

        /// <summary>The triangles of every sub-mesh in order; setting them leaves one sub-mesh.</summary>
        public int[] triangles
        {
            get { return _subMeshes.SelectMany(t => t).ToArray(); }
            set
            {
                // Unlike SetTriangles below, this setter does not check that indices fall inside
                // the vertex range, while Unity's setter rejects out-of-range indices.
                _subMeshes = new List<int[]> { (int[])value.Clone() };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get { return _subMeshes.Count; }
            set
            {
                while (_subMeshes.Count < value) _subMeshes.Add(new int[0]);
                if (_subMeshes.Count > value) _subMeshes.RemoveRange(value, _subMeshes.Count - value);
            }
        }

        public int[] GetTriangles(int submesh) => (int[])_subMeshes[submesh].Clone();

        public void SetTriangles(List<int> triangles, int submesh)
        {
            if (triangles.Any(i => i < 0 || i >= _vertices.Length))
                throw new ArgumentException("Mesh.SetTriangles: an index is out of the vertex range.");
            _subMeshes[submesh] = triangles.ToArray();
            RecalculateBounds();
        }

        public void SetVertices(List<Vector3> v) => _vertices = v.ToArray();
        public void SetNormals(List<Vector3> v) => _normals = v.ToArray();
        public void SetColors(List<Color> c) => _colors = c.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel != 0) throw new NotSupportedException("This stand-in keeps UV channel 0 only.");
            _uv = uvs.ToArray();
        }

        public void Clear()
        {
            _vertices = new Vector3[0];
            _normals = new Vector3[0];
            _uv = new Vector2[0];
            _colors = new Color[0];
            _subMeshes = new List<int[]> { new int[0] };
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default(Bounds);
                return;
            }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Each vertex takes the area-weighted average of the normals of its triangles.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            int[] tris = triangles;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = _vertices[tris[i]], b = _vertices[tris[i + 1]], c = _vertices[tris[i + 2]];
                Vector3 face = Vector3.Cross(b - a, c - a);
                n[tris[i]] += face;
                n[tris[i + 1]] += face;
                n[tris[i + 2]] += face;
            }
            _normals = n.Select(v => v.normalized).ToArray();
        }

        /// <summary>Tangents only feed the renderer, which this stand-in does not have.</summary>
        public void RecalculateTangents() { }

        /// <summary>A hint for the GPU buffers, which this stand-in does not have.</summary>
        public void MarkDynamic() { }

        public int blendShapeCount => _shapes.Count;

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (deltaVertices == null || deltaVertices.Length != _vertices.Length)
                throw new ArgumentException("Mesh.AddBlendShapeFrame: the delta count must match the vertex count.");
            int index = _shapes.FindIndex(s => s.name == shapeName);
            if (index < 0)
            {
                _shapes.Add((shapeName, new List<Frame>()));
                index = _shapes.Count - 1;
            }
            _shapes[index].frames.Add(new Frame
            {
                Weight = frameWeight,
                Deltas = (Vector3[])deltaVertices.Clone(),
                Normals = (Vector3[])deltaNormals?.Clone(),
                Tangents = (Vector3[])deltaTangents?.Clone()
            });
        }

        public int GetBlendShapeFrameCount(int shapeIndex) => _shapes[shapeIndex].frames.Count;
        public float GetBlendShapeFrameWeight(int shapeIndex, int frameIndex) => _shapes[shapeIndex].frames[frameIndex].Weight;
        public string GetBlendShapeName(int shapeIndex) => _shapes[shapeIndex].name;

        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            Frame f = _shapes[shapeIndex].frames[frameIndex];
            f.Deltas.CopyTo(deltaVertices, 0);
            if (deltaNormals != null) (f.Normals ?? new Vector3[f.Deltas.Length]).CopyTo(deltaNormals, 0);
            if (deltaTangents != null) (f.Tangents ?? new Vector3[f.Deltas.Length]).CopyTo(deltaTangents, 0);
        }
    }

    public sealed class Shader : Object
    {
        // Built-in shaders and their properties; a '*' marks a texture property.
        private static readonly Dictionary<string, string> BuiltIn = new Dictionary<string, string>
        {
            ["Standard"] = "_Color _MainTex* _Metallic _Glossiness _BumpMap* _EmissionColor _EmissionMap*",
            ["Legacy Shaders/Particles/Additive"] = "_TintColor _MainTex*",
            ["Legacy Shaders/Particles/Alpha Blended"] = "_TintColor _MainTex*",
        };
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();
        private static readonly List<string> Ids = new List<string>();

        internal string[] properties;
        internal string[] textures;

        /// <summary>Every built-in shader runs here: there is no GPU to refuse one.</summary>
        public bool isSupported => true;

        public static Shader Find(string name)
        {
            // Only the three names in BuiltIn resolve here; Unity's Find returns any shader
            // included in the build.
            if (!BuiltIn.TryGetValue(name, out string props)) return null;
            if (Loaded.TryGetValue(name, out Shader s) && s != null) return s;
            string[] all = props.Split(' ');
            s = new Shader
            {
                name = name,
                properties = all.Select(p => p.TrimEnd('*')).ToArray(),
                textures = all.Where(p => p.EndsWith("*")).Select(p => p.TrimEnd('*')).ToArray()
            };
            Loaded[name] = s;
            return s;
        }

        public static int PropertyToID(string name)
        {
            int id = Ids.IndexOf(name);
            if (id >= 0) return id;
            Ids.Add(name);
            return Ids.Count - 1;
        }

        internal static string NameOf(int id) => Ids[id];
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Shader shader { get; }

        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
        }

        public Material(Material source) : this(source.shader)
        {
            name = source.name;
            _values = new Dictionary<string, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
        }

        public bool HasProperty(string name) => shader.properties.Contains(name);
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));

        private T Get<T>(string key, T fallback) => _values.TryGetValue(key, out object v) ? (T)v : fallback;

        /// <summary>
        /// A property that was never set reads as Color.clear here, while Unity returns the
        /// shader's default. For example, Standard's _Color is white on a new material in Unity but
        /// clear in this stub.
        /// </summary>
        public Color GetColor(string name) => Get(name, Color.clear);
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
        public void SetColor(string name, Color value) => _values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public void SetFloat(string name, float value) => _values[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public Vector2 GetTextureOffset(string name) => Get(name + "_Offset", Vector2.zero);
        public void SetTextureOffset(string name, Vector2 value) => _values[name + "_Offset"] = value;

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public Vector2 mainTextureOffset
        {
            get { return GetTextureOffset("_MainTex"); }
            set { SetTextureOffset("_MainTex", value); }
        }

        public Vector2 mainTextureScale
        {
            get { return Get("_MainTex_Scale", Vector2.one); }
            set { _values["_MainTex_Scale"] = value; }
        }

        public string[] GetTexturePropertyNames() => (string[])shader.textures.Clone();

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }

    public class Texture : Object
    {
        internal Color[] pixels = new Color[0];

        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;

        public TextureWrapMode wrapMode
        {
            get { return wrapModeU; }
            set { wrapModeU = wrapModeV = value; }
        }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }
    }

    /// <summary>Pixels are kept in rows from the bottom up, as the engine keeps them.</summary>
    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // The format and mipChain arguments are ignored; every texture holds float RGBA
            // colours with no mip levels.
            Resize(width, height);
        }

        /// <summary>
        /// Out-of-range coordinates are always clamped here. Unity clamps or repeats them according
        /// to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) =>
            pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];

        public Color[] GetPixels() => (Color[])pixels.Clone();

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length)
                throw new ArgumentException("Texture2D.SetPixels: the array does not match the texture size.");
            pixels = (Color[])colors.Clone();
        }

        /// <summary>The pixels stay on this side; there is no GPU copy to update.</summary>
        public void Apply(bool updateMipmaps = true) { }

        /// <summary>Copies a region of <see cref="RenderTexture.active"/> into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture src = RenderTexture.active;
            if (src == null) throw new InvalidOperationException("ReadPixels needs an active RenderTexture.");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    // Pixels outside either texture are skipped silently, where Unity reports
                    // reading out of bounds.
                    if (sx < 0 || sy < 0 || sx >= src.width || sy >= src.height || dx >= width || dy >= height) continue;
                    pixels[dy * width + dx] = src.pixels[sy * src.width + sx];
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            // Each call builds a new texture and ignores the depth and format arguments; Unity
            // reuses pooled temporaries.
            var rt = new RenderTexture();
            rt.Resize(width, height);
            return rt;
        }

        /// <summary>
        /// Destroys the texture at once rather than returning it to a pool as Unity does, so a
        /// released texture reads as null afterwards.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels into the target, sampled to the target's size.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // The nearest source pixel is copied by integer scaling, with no material or
            // filtering. A 4x4 source into a 2x2 target maps target (1,1) to source row 1*4/2=2,
            // column 1*4/2=2, index 10. Unlike Unity, RenderTexture.active is left unchanged.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG (or JPG) into the texture, resizing it; false when the data is not an image.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            ImageResult img;
            try
            {
                img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            // markNonReadable is ignored; the pixels always stay readable through GetPixel and
            // GetPixels.
            tex.Resize(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    // Images are stored top row first; textures bottom row first.
                    int s = ((img.Height - 1 - y) * img.Width + x) * 4;
                    tex.pixels[y * img.Width + x] = new Color(img.Data[s] / 255f, img.Data[s + 1] / 255f, img.Data[s + 2] / 255f, img.Data[s + 3] / 255f);
                }
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        /// <summary>In pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        /// <param name="pivot">0..1 across the rect.</param>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite
        {
            texture = texture,
            rect = rect,
            pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            pixelsPerUnit = pixelsPerUnit
        };
    }
}
