// Stand-in for Unity renderers, primitives, animators, material settings and asset loading: values only, nothing is drawn or loaded.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public partial class GameObject
    {
        /// <summary>A primitive: a mesh renderer and a collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            go.AddComponent<Collider>();
            return go;
        }
    }

    public static partial class Resources
    {
        /// <summary>No assets are served.</summary>
        public static Object Load(string path) => null;
    }

    public partial class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material material { get; set; } = new Material((Shader)null);
    }

    public partial class MeshRenderer : Renderer { }

    public partial class Material
    {
        private readonly Dictionary<string, int> _ints = new();
        private readonly HashSet<string> _keywords = new();
        public int renderQueue { get; set; } = 2000;
        public void SetInt(string name, int value) => _ints[name] = value;
        public int GetInt(string name) => _ints.TryGetValue(name, out var v) ? v : 0;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public partial struct AnimatorStateInfo
    {
        public bool IsTag(string tag) => false;
    }

    public partial class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> _bools = new();
        public bool GetBool(string name) => _bools.TryGetValue(name, out var v) && v;
        public void SetBool(string name, bool value) => _bools[name] = value;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
}
