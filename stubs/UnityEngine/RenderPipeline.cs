// Stand-in for the render pipeline (UnityEngine.Rendering, .Universal): volumes and their effects, URP assets, renderer data and
// features, camera data, quality/graphics settings; RenderPipelineManager runs the per-camera hook and records which camera each
// active renderer feature ran for. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering.Universal;

namespace UnityEngine
{
    public partial class RenderTexture : Texture { }

    public partial class Camera
    {
        public RenderTexture targetTexture { get; set; }
    }

    public partial class ScriptableObject
    {
        public static ScriptableObject CreateInstance(Il2CppSystem.Type type) => CreateInstance(type.ManagedType);
    }

    public static partial class QualitySettings
    {
        public static string[] names { get; set; } = { "Low", "Medium", "High" };
        public static Rendering.RenderPipelineAsset renderPipeline { get; set; }
        public static Rendering.RenderPipelineAsset GetRenderPipelineAssetAt(int index) => renderPipeline;
    }

    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Vulkan = 21 }

    public static partial class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Direct3D11;
    }
}

namespace UnityEngine.Rendering
{
    public partial struct ScriptableRenderContext { }

    public partial class RenderPipelineAsset : ScriptableObject { }

    public static partial class GraphicsSettings
    {
        public static RenderPipelineAsset renderPipelineAsset { get; set; }
    }

    public static partial class RenderPipelineManager
    {
        public static Il2CppSystem.Action<ScriptableRenderContext, Camera> beginCameraRendering;

        /// <summary>
        /// Host side: one rendered frame. Base cameras in depth order, each followed by the cameras of its stack; for each,
        /// beginCameraRendering is raised, then every active feature of the pipeline's renderers runs for it.
        /// </summary>
        public static void RenderFrame()
        {
            var order = new List<Camera>();
            foreach (var cam in Object.FindObjectsOfType<Camera>().OrderBy(c => c.depth))
            {
                var data = cam.GetComponent<UniversalAdditionalCameraData>();
                if (data != null && data.renderType != CameraRenderType.Base) continue;
                order.Add(cam);
                if (data != null) order.AddRange(data.cameraStack.Where(c => c != null && c.isActiveAndEnabled));
            }
            var renderers = (GraphicsSettings.renderPipelineAsset as UniversalRenderPipelineAsset)?.m_RendererDataList;
            var features = renderers == null ? new List<ScriptableRendererFeature>() : ((ScriptableRendererData[])renderers).Where(r => r != null).SelectMany(r => r.rendererFeatures).ToList();
            foreach (var f in features) f.RanFor.Clear();
            foreach (var cam in order)
            {
                beginCameraRendering?.Invoke(default, cam);
                foreach (var f in features) if (f != null && f.isActive) f.RanFor.Add(cam);
            }
        }
    }

    public partial class Volume : Behaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
        public VolumeProfile profile { get => sharedProfile; set => sharedProfile = value; }
    }

    public partial class VolumeProfile : ScriptableObject
    {
        public Il2CppSystem.Collections.Generic.List<VolumeComponent> components { get; set; } = new();
        public bool isDirty { get; set; }
        public bool TryGet<T>(out T component) where T : VolumeComponent { component = components.OfType<T>().FirstOrDefault(); return component != null; }
    }

    public partial class VolumeComponent : ScriptableObject
    {
        public VolumeComponent() { }
        public VolumeComponent(IntPtr pointer) { }
        public bool active { get; set; } = true;
    }

    public abstract partial class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public partial class VolumeParameter<T> : VolumeParameter
    {
        private T _value;
        public VolumeParameter(T value, bool overrideState = false) { _value = value; this.overrideState = overrideState; }
        public virtual T value { get => _value; set => _value = value; }
    }

    public partial class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }
    public partial class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => base.value; set => base.value = Mathf.Max(value, min); }
    }
    public partial class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => base.value; set => base.value = Mathf.Clamp(value, min, max); }
    }
    public partial class BoolParameter : VolumeParameter<bool> { public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { } }
    public partial class ColorParameter : VolumeParameter<Color> { public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { } }
    public partial class Vector2Parameter : VolumeParameter<Vector2> { public Vector2Parameter(Vector2 value, bool overrideState = false) : base(value, overrideState) { } }
    public partial class TextureParameter : VolumeParameter<Texture> { public TextureParameter(Texture value, bool overrideState = false) : base(value, overrideState) { } }
}

namespace UnityEngine.Rendering.Universal
{
    public enum CameraRenderType { Base, Overlay }

    [Flags]
    public enum ScriptableRenderPassInput { None = 0, Depth = 1, Normal = 2, Color = 4, Motion = 8 }

    public partial class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public Il2CppReferenceArray<ScriptableRendererData> m_RendererDataList { get; set; }
    }

    public partial class ScriptableRendererData : ScriptableObject
    {
        public Il2CppSystem.Collections.Generic.List<ScriptableRendererFeature> rendererFeatures { get; set; } = new();
        public Il2CppSystem.Collections.Generic.List<long> m_RendererFeatureMap { get; set; } = new();
        /// <summary>Set by SetDirty: the renderer is rebuilt with its features.</summary>
        public bool Invalidated;
        public void SetDirty() => Invalidated = true;
    }

    public partial class UniversalRendererData : ScriptableRendererData { }

    public abstract partial class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;
        /// <summary>The cameras this feature ran for in the last rendered frame.</summary>
        public readonly List<Camera> RanFor = new();
        public virtual void Create() { }
        public void SetActive(bool active) => isActive = active;
    }

    public partial class FullScreenPassRendererFeature : ScriptableRendererFeature
    {
        public enum InjectionPoint { BeforeRenderingTransparents = 450, BeforeRenderingPostProcessing = 550, AfterRenderingPostProcessing = 600 }
        public InjectionPoint injectionPoint { get; set; } = InjectionPoint.AfterRenderingPostProcessing;
        public ScriptableRenderPassInput requirements { get; set; }
        public Material passMaterial { get; set; }
        public int passIndex { get; set; }
        public bool fetchColorBuffer { get; set; } = true;
        public bool bindDepthStencilAttachment { get; set; }
    }

    public partial class UniversalAdditionalCameraData : MonoBehaviour
    {
        public CameraRenderType renderType { get; set; }
        public Il2CppSystem.Collections.Generic.List<Camera> cameraStack { get; set; } = new();
    }

    public enum TonemappingMode { None, Neutral, ACES }
    public partial class TonemappingModeParameter : VolumeParameter<TonemappingMode> { public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState) { } }

    public partial class Bloom : VolumeComponent
    {
        public Bloom() { }
        public Bloom(IntPtr pointer) : base(pointer) { }
        public MinFloatParameter threshold { get; set; } = new(0.9f, 0f);
        public MinFloatParameter intensity { get; set; } = new(0f, 0f);
        public ClampedFloatParameter scatter { get; set; } = new(0.7f, 0f, 1f);
        public ColorParameter tint { get; set; } = new(Color.white);
    }

    public partial class ColorAdjustments : VolumeComponent
    {
        public ColorAdjustments() { }
        public ColorAdjustments(IntPtr pointer) : base(pointer) { }
        public FloatParameter postExposure { get; set; } = new(0f);
        public ClampedFloatParameter contrast { get; set; } = new(0f, -100f, 100f);
        public ColorParameter colorFilter { get; set; } = new(Color.white);
        public ClampedFloatParameter hueShift { get; set; } = new(0f, -180f, 180f);
        public ClampedFloatParameter saturation { get; set; } = new(0f, -100f, 100f);
    }

    public partial class Vignette : VolumeComponent
    {
        public Vignette() { }
        public Vignette(IntPtr pointer) : base(pointer) { }
        public ColorParameter color { get; set; } = new(Color.black);
        public Vector2Parameter center { get; set; } = new(new Vector2(0.5f, 0.5f));
        public ClampedFloatParameter intensity { get; set; } = new(0f, 0f, 1f);
        public ClampedFloatParameter smoothness { get; set; } = new(0.2f, 0.01f, 1f);
        public BoolParameter rounded { get; set; } = new(false);
    }

    public partial class Tonemapping : VolumeComponent
    {
        public Tonemapping() { }
        public Tonemapping(IntPtr pointer) : base(pointer) { }
        public TonemappingModeParameter mode { get; set; } = new(TonemappingMode.None);
    }

    public partial class WhiteBalance : VolumeComponent
    {
        public WhiteBalance() { }
        public WhiteBalance(IntPtr pointer) : base(pointer) { }
        public ClampedFloatParameter temperature { get; set; } = new(0f, -100f, 100f);
        public ClampedFloatParameter tint { get; set; } = new(0f, -100f, 100f);
    }

    public partial class ColorLookup : VolumeComponent
    {
        public ColorLookup() { }
        public ColorLookup(IntPtr pointer) : base(pointer) { }
        public TextureParameter texture { get; set; } = new(null);
        public ClampedFloatParameter contribution { get; set; } = new(0f, 0f, 1f);
    }
}
