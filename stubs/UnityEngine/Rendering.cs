// Stand-in for the Unity engine, not Unity's own code: shaders, materials, textures, meshes,
// renderers and the camera hold the values the game's scripts set; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> propertyIds = new Dictionary<string, int>();

        // The build's "Always Included Shaders" list; the host fills it. Find only returns these.
        public static readonly HashSet<string> AlwaysIncluded = new HashSet<string>();

        Shader(string name) { this.name = name; }

        /// <summary>
        /// Each successful call builds a new Shader, so two finds of one name are not == to each
        /// other. Unity returns the same shader object each time.
        /// </summary>
        public static Shader Find(string name) => AlwaysIncluded.Contains(name) ? new Shader(name) : null;

        public static int PropertyToID(string name)
        {
            if (!propertyIds.TryGetValue(name, out int id))
                propertyIds[name] = id = propertyIds.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly Dictionary<int, Texture2D> textures = new Dictionary<int, Texture2D>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        readonly HashSet<string> keywords = new HashSet<string>();
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        public Shader shader { get; }
        public int renderQueue { get; set; } = -1;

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
            colors = new Dictionary<int, Color>(source.colors);
            floats = new Dictionary<int, float>(source.floats);
            textures = new Dictionary<int, Texture2D>(source.textures);
            tags = new Dictionary<string, string>(source.tags);
            keywords = new HashSet<string>(source.keywords);
        }

        /// <summary>
        /// The stub always uses _BaseColor for any shader. Unity uses the shader's main color
        /// property, which is _Color unless the shader marks another one.
        /// </summary>
        public Color color { get => GetColor(BaseColorId); set => SetColor(BaseColorId, value); }

        public void SetColor(string property, Color value) => SetColor(Shader.PropertyToID(property), value);
        public void SetColor(int id, Color value) => colors[id] = value;
        public Color GetColor(string property) => GetColor(Shader.PropertyToID(property));
        public Color GetColor(int id) => colors.TryGetValue(id, out Color c) ? c : Color.white;
        public void SetFloat(string property, float value) => floats[Shader.PropertyToID(property)] = value;
        public float GetFloat(string property) => floats.TryGetValue(Shader.PropertyToID(property), out float f) ? f : 0f;
        public void SetTexture(string property, Texture2D value) => textures[Shader.PropertyToID(property)] = value;
        public Texture2D GetTexture(string property) => textures.TryGetValue(Shader.PropertyToID(property), out Texture2D t) ? t : null;
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
        /// <summary>
        /// Only override tags set on this material are seen here, and searchFallbacks is ignored.
        /// Unity also reads the shader's own tags and, when asked, its fallbacks.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks) => tags.TryGetValue(tag, out string v) ? v : "";
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Texture2D : Object
    {
        Color32[] pixels;
        public int width { get; }
        public int height { get; }
        public TextureWrapMode wrapMode { get; set; }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void Apply() { }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Collider : Component { }

    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        bool instanced;

        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set { shared = (Material[])value.Clone(); instanced = false; }
        }

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set => sharedMaterials = new[] { value };
        }

        // Reading the materials gives this renderer its own copies, made once.
        public Material[] materials
        {
            get
            {
                if (!instanced)
                {
                    instanced = true;
                    for (int i = 0; i < shared.Length; i++)
                        if (shared[i] != null)
                            shared[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
                }
                return (Material[])shared.Clone();
            }
            set => sharedMaterials = value;
        }

        public Material material
        {
            get => materials.Length > 0 ? materials[0] : null;
            set => sharedMaterial = value;
        }

        internal override Component CloneFor(GameObject owner)
        {
            Renderer copy = (Renderer)base.CloneFor(owner);
            copy.shared = (Material[])shared.Clone();
            return copy;
        }
    }

    public class MeshRenderer : Renderer { }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Transparent = 3000 }
    public enum ShadowCastingMode { Off, On }
}
