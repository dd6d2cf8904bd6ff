// Stand-in for the Unity rendering and asset bits the police mod reaches: integer material properties, blend and queue
// values, shadow receiving, animator flags and asset loading (values only; nothing is drawn or loaded).
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Resources
    {
        /// <summary>No assets are served.</summary>
        public static Object Load(string path) => null;
    }

    public partial class Renderer
    {
        public bool receiveShadows { get; set; } = true;
    }

    public partial class Material
    {
        public void SetInt(string name, int value) => SetFloat(name, value);
        public int GetInt(string name) => (int)GetFloat(name);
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
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
}
