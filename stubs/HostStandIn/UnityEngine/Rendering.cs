// Stands in for the Unity engine's rendering objects as plain data holders (nothing draws): shaders and
// materials (property values by name), property blocks, textures, sprites, render textures, meshes,
// renderers (mesh, skinned, line, trail, particle), lights, LOD groups, particle systems, Graphics/GL,
// ImageConversion, Resources, asset bundles, and UnityEngine.Rendering's enums and GraphicsSettings.
// Shader.Find finds any Shader created so far: the built-in ones below and those an asset bundle hands out.
// AssetBundle.LoadFromMemory reads the stand-in's bundle format: UTF-8 text, one asset per line
// "asset path=shader name|property:Type,property:Type,..." with a ShaderPropertyType name as Type (other
// lines are ignored); LoadAsset<Shader>(path) hands back that shader.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum CompareFunction { LessEqual = 4, Always = 8 }
    public enum CullMode { Off, Front, Back }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
    public enum ShadowCastingMode { Off, On }

    public class RenderPipelineAsset : Object
    {
    }

    public static class GraphicsSettings
    {
        // Null: the built-in render pipeline.
        public static RenderPipelineAsset currentRenderPipeline => null;
    }
}

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Loaded = new();
        private readonly (string Name, ShaderPropertyType Type)[] m_Properties;

        static Shader()
        {
            new Shader("Sprites/Default", ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color));
            new Shader("Unlit/Color", ("_Color", ShaderPropertyType.Color));
            new Shader("Standard", ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture), ("_Glossiness", ShaderPropertyType.Range),
                ("_Metallic", ShaderPropertyType.Range), ("_EmissionColor", ShaderPropertyType.Color));
            new Shader("Shader Graphs/Shader_MasterLit", ("_BaseColor", ShaderPropertyType.Color), ("_MaskMap", ShaderPropertyType.Texture),
                ("_EmissiveColor", ShaderPropertyType.Color));
            new Shader("TextMeshPro/Distance Field", ("_FaceColor", ShaderPropertyType.Color), ("_OutlineColor", ShaderPropertyType.Color),
                ("_OutlineWidth", ShaderPropertyType.Range));
        }

        internal Shader(string name, params (string Name, ShaderPropertyType Type)[] properties)
        {
            this.name = name;
            m_Properties = properties;
            s_Loaded[name] = this;
        }

        /// <summary>
        /// Always true here, whereas Unity reports whether the shader can run on the current
        /// graphics hardware.
        /// </summary>
        public bool isSupported => true;
        public int GetPropertyCount() => m_Properties.Length;
        public string GetPropertyName(int index) => m_Properties[index].Name;
        public ShaderPropertyType GetPropertyType(int index) => m_Properties[index].Type;
        internal bool Declares(string property) => m_Properties.Any(p => p.Name == property);

        public static Shader Find(string name) => s_Loaded.TryGetValue(name, out Shader s) && s != null ? s : null;
    }

    public class Material : Object
    {
        private Dictionary<string, object> m_Values = new();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; }
        /// <summary>
        /// Fixed at one pass here, whereas Unity returns the number of passes in the material's
        /// shader.
        /// </summary>
        public int passCount => 1;
        public int renderQueue { get; set; }
        // Nothing here sets keywords.
        public Il2CppReferenceArray<string> shaderKeywords => new string[0];

        public bool HasProperty(string name) => shader != null && shader.Declares(name);

        public void CopyPropertiesFromMaterial(Material source)
        {
            m_Values = new Dictionary<string, object>(source.m_Values);
        }

        /// <summary>
        /// A property that was never set gives the type's default here (a zero Color, 0f or null),
        /// whereas a Unity material starts from the shader's default values.
        /// </summary>
        private T Get<T>(string name) => m_Values.TryGetValue(name, out object v) && v is T t ? t : default;
        public Color GetColor(string name) => Get<Color>(name);
        public float GetFloat(string name) => Get<float>(name);
        public Texture GetTexture(string name) { Texture t = Get<Texture>(name); return t != null ? t : null; }
        public void SetColor(string name, Color value) => m_Values[name] = value;
        public void SetFloat(string name, float value) => m_Values[name] = value;
        public void SetVector(string name, Vector4 value) => m_Values[name] = value;
        public void SetTexture(string name, Texture value) => m_Values[name] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<string, object> m_Values = new();

        public void SetColor(string name, Color value) => m_Values[name] = value;
        public void SetFloat(string name, float value) => m_Values[name] = value;
    }

    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Linear = 1 }
    public enum SpriteMeshType { FullRect }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D s_White;
        private Color[] m_Pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// textureFormat and mipChain are ignored here, whereas Unity uses them to choose the pixel
        /// format and whether mipmaps are allocated.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White == null)
                {
                    s_White = new Texture2D(4, 4) { name = "UnityWhite" };
                    s_White.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                }
                return s_White;
            }
        }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            m_Pixels = new Color[w * h];
        }

        public void SetPixel(int x, int y, Color color) => m_Pixels[y * width + x] = color;
        public void SetPixels(Il2CppStructArray<Color> colors) => ((Color[])colors).CopyTo(m_Pixels, 0);
        public void SetPixels32(Il2CppStructArray<Color32> colors) { for (int i = 0; i < colors.Length; i++) m_Pixels[i] = colors[i]; }

        // Uploads to the GPU in Unity; here the pixels already are where they stay.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class RenderTexture : Texture
    {
        private bool m_Created;

        /// <summary>
        /// depth, format and readWrite are ignored here, whereas Unity allocates the texture with
        /// them.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool Create() => m_Created = true;
        public bool IsCreated() => m_Created && this != null;
        public void Release() => m_Created = false;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// Every overload here keeps only the texture and ignores rect, pivot, pixelsPerUnit,
        /// extrude, meshType and border, whereas Unity builds the sprite from them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new() { texture = texture };

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            new() { texture = texture };

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new() { texture = texture };
    }

    public static class ImageConversion
    {
        // Reads the PNG header and resizes the texture to the image; the pixels are not decoded.
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            byte[] b = data;
            // Only PNG data passes this check, whereas Unity also loads JPG, and markNonReadable
            // is ignored here.
            if (b == null || b.Length < 24 || b[0] != 0x89 || b[1] != (byte)'P' || b[2] != (byte)'N' || b[3] != (byte)'G') return false;
            static int BigEndian(byte[] a, int i) => a[i] << 24 | a[i + 1] << 16 | a[i + 2] << 8 | a[i + 3];
            tex.Resize(BigEndian(b, 16), BigEndian(b, 20));
            return true;
        }
    }

    public static class Graphics
    {
        // Draws source through the material into dest on the GPU; here it only makes dest exist.
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass)
        {
            if (dest != null && !dest.IsCreated()) dest.Create();
        }
    }

    public static class GL
    {
        public static bool sRGBWrite { get; set; }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> s_Builtin = new();

        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object =>
            new Il2CppReferenceArray<T>(GameObject.FindAll<T>(includeInactive: true).ToArray());

        /// <summary>
        /// Any path gives an empty object of type T named after the file and cached per path,
        /// whereas Unity knows only its own built-in resources.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (s_Builtin.TryGetValue(path, out Object found) && found is T t) return t;
            var created = (T)Activator.CreateInstance(typeof(T), nonPublic: true);
            created.name = System.IO.Path.GetFileNameWithoutExtension(path);
            s_Builtin[path] = created;
            return created;
        }
    }

    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> m_Assets = new(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromMemory(Il2CppStructArray<byte> binary)
        {
            var bundle = new AssetBundle();
            foreach (string line in System.Text.Encoding.UTF8.GetString(binary).Split('\n'))
            {
                int eq = line.IndexOf('='), bar = line.IndexOf('|');
                if (eq <= 0 || bar < eq) continue;
                var properties = line[(bar + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(p => p.Split(':')).Select(p => (p[0], Enum.Parse<ShaderPropertyType>(p[1]))).ToArray();
                bundle.m_Assets[line[..eq].Trim()] = new Shader(line[(eq + 1)..bar].Trim(), properties);
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => m_Assets.TryGetValue(name, out Object asset) && asset is T t ? t : null;

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (Object asset in m_Assets.Values) Destroy(asset);
            m_Assets.Clear();
            Destroy(this);
        }
    }

    public sealed class Mesh : Object
    {
        public Il2CppStructArray<Vector3> vertices { get; set; } = new Vector3[0];
        public Il2CppStructArray<int> triangles { get; set; }
        public int vertexCount => vertices.Length;
        /// <summary>
        /// subMeshCount and blendShapeCount are fixed here, whereas Unity reports them from the
        /// mesh data.
        /// </summary>
        public int subMeshCount => 1;
        public int blendShapeCount => 0;
        /// <summary>
        /// Bounds change here only in RecalculateBounds, whereas Unity also recalculates them when
        /// triangles are assigned.
        /// </summary>
        public Bounds bounds { get; private set; }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Normals only matter to lighting, which nothing here does.
        public void RecalculateNormals() { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Il2CppReferenceArray<Material> m_Materials = new Material[0];
        private MaterialPropertyBlock m_Block;
        private Bounds? m_LocalBounds;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        /// <summary>
        /// Visibility here follows only enabled, forceRenderingOff and the active hierarchy,
        /// whereas Unity's isVisible means some camera renders the renderer.
        /// </summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;
        /// <summary>
        /// lightmapIndex and sortingLayerID are fixed here, whereas Unity returns the values
        /// assigned to the renderer.
        /// </summary>
        public int lightmapIndex => -1;
        public bool receiveShadows { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public int sortingLayerID => 0;
        public int sortingOrder { get; set; }

        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => m_Materials.ToArray();
            set => m_Materials = value == null ? new Material[0] : value.ToArray();
        }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }

        public Material material
        {
            set => sharedMaterial = value;
        }

        protected virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;

        public Bounds localBounds
        {
            get => m_LocalBounds ?? (BoundsMesh is Mesh m && m != null ? m.bounds : default);
            set => m_LocalBounds = value;
        }

        // The world-space box around localBounds.
        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                var world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return world;
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) =>
            properties.m_Values = m_Block == null ? new() : new Dictionary<string, object>(m_Block.m_Values);

        public void SetPropertyBlock(MaterialPropertyBlock properties) =>
            m_Block = properties == null ? null : new MaterialPropertyBlock { m_Values = new Dictionary<string, object>(properties.m_Values) };
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public enum SkinQuality { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> m_BlendShapeWeights = new();

        public Mesh sharedMesh { get; set; }
        public Il2CppReferenceArray<Transform> bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        protected override Mesh BoundsMesh => sharedMesh;

        public float GetBlendShapeWeight(int index) => m_BlendShapeWeights.TryGetValue(index, out float w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => m_BlendShapeWeights[index] = value;
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    public struct Keyframe
    {
        private readonly float m_Time, m_Value;
        public Keyframe(float time, float value) { m_Time = time; m_Value = value; }
    }

    public sealed class AnimationCurve
    {
        private readonly Keyframe[] m_Keys;

        public AnimationCurve(params Keyframe[] keys) { m_Keys = keys; }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = new Vector3[0];

        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, value); }
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; }
        public AnimationCurve widthCurve { get; set; } = new(new Keyframe(0, 1));
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; }

        public Vector3 GetPosition(int index) => m_Positions[index];
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;

        public int GetPositions(Il2CppStructArray<Vector3> positions)
        {
            int n = Math.Min(positions.Length, m_Positions.Length);
            for (int i = 0; i < n; i++) positions[i] = m_Positions[i];
            return n;
        }

        public void SetPositions(Il2CppStructArray<Vector3> positions)
        {
            for (int i = 0; i < Math.Min(positions.Length, m_Positions.Length); i++) m_Positions[i] = positions[i];
        }
    }

    public sealed class TrailRenderer : Renderer
    {
        public bool emitting { get; set; } = true;
        public float time { get; set; }
        public float minVertexDistance { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        private MinMaxGradient m_StartColor;

        public MainModule main => new(this);

        public struct MainModule
        {
            private readonly ParticleSystem m_System;
            internal MainModule(ParticleSystem system) { m_System = system; }

            public MinMaxGradient startColor
            {
                get => m_System.m_StartColor;
                set => m_System.m_StartColor = value;
            }
        }

        public struct MinMaxGradient
        {
            private readonly Color m_Min, m_Max;
            public MinMaxGradient(Color min, Color max) { m_Min = min; m_Max = max; }
        }
    }

    public enum LightType { Point = 2 }
    public enum LightShadows { None }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float intensity { get; set; }
        public float range { get; set; }
        public LightShadows shadows { get; set; }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Il2CppReferenceArray<Renderer> renderers;
    }

    public sealed class LODGroup : Component
    {
        /// <summary>
        /// Always empty here, whereas Unity returns the LODs set on the group.
        /// </summary>
        public Il2CppStructArray<LOD> GetLODs() => new LOD[0];
    }
}
