// Stand-in for Unity's rendering objects (renderers, materials, shaders, textures, cameras): they hold values, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Default = 7
    }

    public enum RenderTextureReadWrite
    {
        Default,
        Linear,
        sRGB
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
        Mirror,
        MirrorOnce
    }

    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();
        // Materials this renderer copied for itself (the engine's per-renderer instances).
        [NonSerialized]
        private HashSet<Material> _instances = new HashSet<Material>();

        public bool enabled { get; set; } = true;

        /// <summary>
        /// A box sized by the lossy scale around the position, as if every mesh were a unit cube;
        /// Unity takes these bounds from the actual mesh.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.position, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
        }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0)
                    _materials = new Material[1];
                _materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        // First read copies the shared material for this renderer alone, as Unity does.
        public Material material
        {
            get => _materials.Length > 0 ? Instance(0) : null;
            set
            {
                sharedMaterial = value;
                if (value != null)
                    _instances.Add(value);
            }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < _materials.Length; i++)
                    Instance(i);
                return (Material[])_materials.Clone();
            }
            set
            {
                sharedMaterials = value;
                foreach (Material m in _materials)
                {
                    if (m != null)
                        _instances.Add(m);
                }
            }
        }

        private Material Instance(int index)
        {
            Material shared = _materials[index];
            if (!shared || _instances.Contains(shared))
                return shared;
            var copy = new Material(shared) { name = shared.name + " (Instance)" };
            _instances.Add(copy);
            _materials[index] = copy;
            return copy;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] _bones = Array.Empty<Transform>();

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public Transform[] bones
        {
            get => (Transform[])_bones.Clone();
            set => _bones = value == null ? Array.Empty<Transform>() : (Transform[])value.Clone();
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        private static readonly Dictionary<PrimitiveType, Mesh> s_primitives = new Dictionary<PrimitiveType, Mesh>();

        internal static Mesh GetPrimitive(PrimitiveType type)
        {
            if (!s_primitives.TryGetValue(type, out Mesh mesh) || !mesh)
                s_primitives[type] = mesh = new Mesh { name = type.ToString() };
            return mesh;
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_propertyIds = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        // Stable for the whole process, like Unity's property ids.
        public static int PropertyToID(string name)
        {
            if (!s_propertyIds.TryGetValue(name, out int id))
                s_propertyIds[name] = id = s_propertyIds.Count + 1;
            return id;
        }

        /// <summary>
        /// Any name yields a shader, created on first request; Unity returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!s_shaders.TryGetValue(name, out Shader shader) || !shader)
                s_shaders[name] = shader = new Shader { name = name };
            return shader;
        }

        internal static void ClearCache() => s_shaders.Clear();
    }

    public class Material : Object
    {
        private static Material s_default;
        // Colours and vectors share one store, as on the GPU side.
        private readonly Dictionary<int, Vector4> _vectors = new Dictionary<int, Vector4>();
        private readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (KeyValuePair<int, Vector4> entry in source._vectors)
                _vectors[entry.Key] = entry.Value;
            foreach (KeyValuePair<int, Texture> entry in source._textures)
                _textures[entry.Key] = entry.Value;
        }

        public Shader shader { get; set; }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        // A property exists once it was set here or copied from another material.
        public bool HasProperty(int nameID) => _vectors.ContainsKey(nameID) || _textures.ContainsKey(nameID);
        /// <summary>
        /// Both overloads answer only from values stored on this material; Unity answers from the
        /// shader's property list, so there a declared but unset property counts.
        /// </summary>
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => _vectors.TryGetValue(nameID, out Vector4 v) ? v : default;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public void SetVector(int nameID, Vector4 value) => _vectors[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => GetVector(nameID);
        public Color GetColor(string name) => GetVector(name);
        public void SetColor(int nameID, Color value) => SetVector(nameID, value);
        public void SetColor(string name, Color value) => SetVector(name, value);
        public Texture GetTexture(int nameID) => _textures.TryGetValue(nameID, out Texture t) ? t : null;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => _textures[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);

        internal static Material GetDefault()
        {
            if (!s_default)
                s_default = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            return s_default;
        }
    }

    public class Texture : Object
    {
        internal int _width, _height;
        internal Color[] _pixels = Array.Empty<Color>();

        public int width => _width;
        public int height => _height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        internal void Allocate(int width, int height)
        {
            _width = Math.Max(0, width);
            _height = Math.Max(0, height);
            _pixels = new Color[_width * _height];
        }

        // Nearest-texel read in normalized coordinates.
        internal Color Sample(float u, float v)
        {
            if (_pixels.Length == 0)
                return default;
            int x = Math.Clamp((int)(u * _width), 0, _width - 1), y = Math.Clamp((int)(v * _height), 0, _height - 1);
            return _pixels[y * _width + x];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            Allocate(width, height);
        }

        /// <summary>
        /// Format, mip chain and linear flag are ignored; pixels are always stored as Color values.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
            : this(width, height)
        {
        }

        public Color[] GetPixels() => (Color[])_pixels.Clone();

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != _pixels.Length)
                throw new ArgumentException("SetPixels needs exactly width * height colours.");
            Array.Copy(colors, _pixels, colors.Length);
        }

        /// <summary>
        /// Empty because pixels are read straight from the array; Unity uploads them to the GPU
        /// here.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        // Copies a block of RenderTexture.active into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture active = RenderTexture.active;
            if (!active)
                throw new InvalidOperationException("ReadPixels needs an active RenderTexture.");
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= active.width || sy >= active.height || dx < 0 || dy < 0 || dx >= width || dy >= height)
                        continue;
                    _pixels[dy * width + dx] = active._pixels[sy * active.width + sx];
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            // Always a new texture, and ReleaseTemporary destroys it; Unity keeps these in a pool
            // and reuses them.
            var texture = new RenderTexture { name = "TempBuffer" };
            texture.Allocate(width, height);
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
    }

    public static class Graphics
    {
        // Copies the source into the target, scaled by nearest texel.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Nearest-texel sampling regardless of filter or wrap mode; Unity's default blit
            // samples by the source's filter mode, such as bilinear.
            if (!source || !dest)
                return;
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                    dest._pixels[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
            }
        }
    }

    public class Camera : Behaviour
    {
        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Camera camera in Object.FindObjectsByType<Camera>(FindObjectsInactive.Exclude))
                {
                    if (camera.isActiveAndEnabled && camera.CompareTag("MainCamera"))
                        return camera;
                }
                return null;
            }
        }
    }

    public class Animation : Behaviour
    {
    }
}
