// Stand-in for Unity render targets, lights and render settings (RenderTexture, RenderPipelineManager, RenderSettings): values only, nothing is drawn.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public partial class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; this.depth = depth; this.format = format; }
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool IsCreated() => _created;
        public bool Create() => _created = true;
        public void Release() => _created = false;
        private bool _created;
    }

    public partial class Camera
    {
        public bool allowMSAA { get; set; } = true;
        public bool allowHDR { get; set; } = true;
        public DepthTextureMode depthTextureMode { get; set; }
    }

    public partial class Texture2D
    {
        /// <summary>Reads from the active render target: nothing is rendered, so the pixels are left as they are.</summary>
        public void ReadPixels(Rect source, int destX, int destY) { }
    }

    public static partial class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = Color.black;
        public static float ambientIntensity { get; set; } = 1f;
    }

    public static partial class ColorUtility
    {
        /// <summary>#RGB, #RRGGBB or #RRGGBBAA.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = Color.black;
            var h = htmlString?.TrimStart('#') ?? "";
            if (h.Length == 3) h = string.Concat(h[0], h[0], h[1], h[1], h[2], h[2]);
            if ((h.Length != 6 && h.Length != 8) || !uint.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out var v)) return false;
            if (h.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }

    public partial class Material
    {
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        private readonly System.Collections.Generic.Dictionary<string, string> _tags = new();
        public void SetOverrideTag(string tag, string val) => _tags[tag] = val;
        public string GetTag(string tag, bool searchFallbacks) => _tags.TryGetValue(tag, out var v) ? v : "";
    }

    public partial class Mesh
    {
        public IndexFormat indexFormat { get; set; }
        public Vector4[] tangents { get; set; }
        /// <summary>Tangents along +X in the mesh plane; nothing is shaded with them.</summary>
        public void RecalculateTangents() => tangents = Array.ConvertAll(vertices, _ => new Vector4(1f, 0f, 0f, 1f));
    }

    public partial class Renderer
    {
        public bool forceRenderingOff { get; set; }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public static partial class Resources
    {
        /// <summary>The built-in font; other built-in resources are not served.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
            => typeof(T) == typeof(Font) ? (T)(Object)new Font { name = System.IO.Path.GetFileNameWithoutExtension(path) } : null;
    }

    public static partial class Physics
    {
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }

    /// <summary>The end-of-camera callback; RenderCamera raises begin and end for one camera (as a feed render would).</summary>
    public static partial class RenderPipelineManager
    {
        public static Il2CppSystem.Action<ScriptableRenderContext, Camera> endCameraRendering;

        public static void RenderCamera(Camera camera)
        {
            beginCameraRendering?.Invoke(default, camera);
            endCameraRendering?.Invoke(default, camera);
        }
    }
}
