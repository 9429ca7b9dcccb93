// Stand-in for UnityEngine's rendering types (Mesh, MeshFilter, Renderer, Material, Shader, Texture2D,
// ImageConversion). Nothing is drawn: meshes, materials and textures keep what the mod writes so it can
// be read back. PNG decoding is handed on to the StbImageSharp package.
using System.Collections.Generic;
using StbImageSharp;

namespace UnityEngine
{
    public struct Bounds
    {
        public Vector3 center;
        public Vector3 size;

        public Vector3 min => center - size * 0.5f;
        public Vector3 max => center + size * 0.5f;
    }

    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set => _vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;
        public bool isDynamic { get; private set; }

        public void Clear()
        {
            _vertices = new Vector3[0];
            normals = new Vector3[0];
            uv = new Vector2[0];
            triangles = new int[0];
            bounds = default;
        }

        public void MarkDynamic() => isDynamic = true;

        public void SetVertices(List<Vector3> list) => _vertices = list.ToArray();

        public void SetNormals(List<Vector3> list) => normals = list.ToArray();

        public void SetUVs(int channel, List<Vector2> list)
        {
            // Only channel 0 is kept and other channels are dropped, while Unity stores each
            // channel's UVs.
            if (channel == 0) uv = list.ToArray();
        }

        /// <summary>
        /// The submesh argument is ignored and the triangles replace the whole list, while Unity
        /// sets them for that submesh only.
        /// </summary>
        public void SetTriangles(List<int> list, int submesh, bool calculateBounds)
        {
            triangles = list.ToArray();
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            Vector3 lo = _vertices[0], hi = _vertices[0];
            foreach (Vector3 v in _vertices)
            {
                lo = new Vector3(Mathf.Min(lo.x, v.x), Mathf.Min(lo.y, v.y), Mathf.Min(lo.z, v.z));
                hi = new Vector3(Mathf.Max(hi.x, v.x), Mathf.Max(hi.y, v.y), Mathf.Max(hi.z, v.z));
            }
            bounds = new Bounds { center = (lo + hi) * 0.5f, size = hi - lo };
        }

        public void RecalculateNormals()
        {
            var acc = new Vector3[_vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                Vector3 n = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                acc[a] += n;
                acc[b] += n;
                acc[c] += n;
            }
            for (int i = 0; i < acc.Length; i++) acc[i] = acc[i].normalized;
            normals = acc;
        }

        /// <summary>
        /// Empty body: tangents are never computed here, unlike Unity.
        /// </summary>
        public void RecalculateTangents() { }

        internal Mesh Copy() => new Mesh
        {
            name = name + " Instance", _vertices = (Vector3[])_vertices.Clone(), normals = (Vector3[])normals.Clone(),
            uv = (Vector2[])uv.Clone(), triangles = (int[])triangles.Clone(), bounds = bounds,
        };
    }

    public class MeshFilter : Component
    {
        private Mesh _mesh;
        private bool _own;

        public Mesh sharedMesh
        {
            get => _mesh;
            set
            {
                _mesh = value;
                _own = false;
            }
        }

        /// <summary>The filter's own copy of its mesh, made the first time it is read.</summary>
        public Mesh mesh
        {
            get
            {
                if (!_own)
                {
                    _mesh = _mesh != null ? _mesh.Copy() : new Mesh();
                    _own = true;
                }
                return _mesh;
            }
            set
            {
                _mesh = value;
                _own = true;
            }
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }

        /// <summary>
        /// Returns the shared material itself, while Unity's Renderer.material makes and returns an
        /// instance of it for this renderer.
        /// </summary>
        public Material material
        {
            get => sharedMaterial;
            set => sharedMaterial = value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();

        /// <summary>The stand-in renderer has every shader: any name answers one shader of that name.</summary>
        public static Shader Find(string shaderName)
        {
            // Any non-empty name gives a shader, while Unity's Shader.Find returns null when no
            // shader of that name is found.
            if (string.IsNullOrEmpty(shaderName)) return null;
            if (!Known.TryGetValue(shaderName, out Shader s) || s == null)
                Known[shaderName] = s = new Shader { name = shaderName };
            return s;
        }
    }

    /// <summary>Keeps its shader, texture and the properties written to it (a copy keeps the source's).</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "Material";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            mainTexture = source.mainTexture;
            foreach (var kv in source._colors) _colors[kv.Key] = kv.Value;
            foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }

        /// <summary>
        /// True only for properties written through SetColor or SetFloat. Unity answers from the
        /// shader's properties instead.
        /// </summary>
        public bool HasProperty(string property) => _colors.ContainsKey(property) || _floats.ContainsKey(property);

        public Color GetColor(string property) => _colors.TryGetValue(property, out Color c) ? c : default;

        public void SetColor(string property, Color value) => _colors[property] = value;

        public float GetFloat(string property) => _floats.TryGetValue(property, out float f) ? f : 0f;

        public void SetFloat(string property, float value) => _floats[property] = value;
    }

    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5, DXT5 = 12 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    /// <summary>Keeps its pixels, bottom row first, until Apply is told to make it unreadable.</summary>
    public class Texture2D : Texture
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            this.format = format;
            this.mipChain = mipChain;
            _pixels = new Color32[width * height];
        }

        public TextureFormat format { get; private set; }
        public bool mipChain { get; }
        public bool isReadable { get; private set; } = true;
        public int applied { get; private set; }

        internal void Resize(int w, int h, Color32[] pixels)
        {
            width = w;
            height = h;
            _pixels = pixels;
        }

        public Color32[] GetPixels32()
        {
            if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable.");
            return (Color32[])_pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable.");
            _pixels = (Color32[])colors.Clone();
        }

        /// <summary>
        /// No readability check or wrap handling: out-of-range coordinates index the array
        /// directly. Unity throws on an unreadable texture and clamps or repeats coordinates by
        /// wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[y * width + x];

        public void SetPixel(int x, int y, Color color)
        {
            if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable.");
            _pixels[y * width + x] = color;
        }

        public void Apply() => Apply(true, false);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            applied++;
            if (makeNoLongerReadable) isReadable = false;
        }

        public void Compress(bool highQuality)
        {
            if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable.");
            format = TextureFormat.DXT5;
        }
    }

    public class UnityException : System.Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG (or JPEG) data into the texture, resizing it to the image.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult img;
            try
            {
                img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (System.Exception)
            {
                return false;
            }
            var px = new Color32[img.Width * img.Height];
            for (int y = 0; y < img.Height; y++)
            {
                // Image rows run top first; Unity's pixels run bottom first.
                int src = (img.Height - 1 - y) * img.Width * 4;
                for (int x = 0; x < img.Width; x++, src += 4)
                    px[y * img.Width + x] = new Color32(img.Data[src], img.Data[src + 1], img.Data[src + 2], img.Data[src + 3]);
            }
            tex.Resize(img.Width, img.Height, px);
            tex.Apply(false, markNonReadable);
            return true;
        }
    }
}
