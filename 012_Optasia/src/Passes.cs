using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2Cpp;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Optasia;

// Packs can bring their own screen-space shaders. A pack ships an AssetBundle holding
// the shader, and packs.json names the shader, its bundle and where it runs:
//
//   { "shader": "shaders/outline.optasia", "event": "beforePostProcess" }
//
// For each such shader Optasia adds a full-screen pass to every URP renderer of the game,
// reading the screen and writing it back through the shader. The slider multiplies the
// effect: it is handed to the shader as _OptasiaStrength.
//
// Shaders only come from bundles inside the pack's folder.
internal static class Passes
{
    private static MelonLogger.Instance _log;

    internal static int Count => _live.Count;

    internal static void Init(MelonLogger.Instance log)
    {
        _log = log;
    }

    /// <summary>
    /// Held in a field so the same delegate instance can be taken off again when the hook fails.
    /// </summary>
    static Il2CppSystem.Action<ScriptableRenderContext, Camera> _hook;
    static bool _hooked;
    static bool _hookBroken;
    static int _hookFailures;
    static nint _target;
    static float _now;

    /// <summary>
    /// Cache expiry is measured against the last value given here. Without calls, _now stays 0 and
    /// cached camera facts never expire.
    /// </summary>
    internal static void Tick(float now) { _now = now; }

    internal static void Apply(Pack pack, float strength, Func<Pack.Option, float> optionValue)
    {
        Clear();
        Summary = "";
        // Set before Start so Attach gives new materials the current strength.
        _strength = strength;
        if (pack == null || pack.Passes.Count == 0) return;
        // Only problems added from here on are logged, not those the pack gathered while loading.
        int from = pack.Problems.Count;
        try { Start(pack, optionValue); }
        finally
        {
            // What Start could not do, in the log - Start does not know the log.
            for (int i = from; i < pack.Problems.Count; i++)
                _log.Warning("  " + pack.Name + " - " + pack.Problems[i]);
            // In the finally, so a throw from Start still produces this warning.
            if (_live.Count == 0)
                _log.Warning($"Optasia pack '{pack.Name}': none of its {pack.Passes.Count} shader pass(es) started - the reasons are above.");
        }
    }

    static void Start(Pack pack, Func<Pack.Option, float> optionValue)
    {
        List<ScriptableRendererData> renderers;
        try { renderers = Renderers(); }
        catch (Exception e) { pack.Problems.Add("shader passes: the game's renderers could not be read (" + e.Message + ")"); return; }
        if (renderers.Count == 0) { pack.Problems.Add("shader passes: no URP renderer found"); return; }
        foreach (Pack.Pass p in pack.Passes)
        {
            string err;
            Live live = null;
            try { live = Make(pack, p, renderers, out err); }
            catch (Exception e) { err = (e.InnerException ?? e).Message; }
            if (live == null) { pack.Problems.Add("pass " + p.Name + ": " + err); continue; }   // named, so the log says which did not start
            _live.Add(live);
            foreach (var set in p.Properties)
            {
                err = SetProperty(live, set.Item1, set.Item2, pack.Folder);
                if (err != null) pack.Problems.Add("pass " + p.Name + "." + set.Item1 + ": " + err);
            }
        }
        // Options can name a pass: "SSAO._OptasiaStrength".
        foreach (Pack.Option o in pack.Options)
            foreach (string target in o.Targets)
            {
                if (!Grading.IsPassTarget(pack, target)) continue;
                string err = SetTarget(target, PackLoader.Json(o, optionValue(o)), pack.Folder);
                if (err != null) pack.Problems.Add("option " + o.Key + " -> " + target + ": " + err);
            }
        if (_live.Count > 0)
        {
            Hook();
            Summary = _live.Count + " shader pass(es) on " + renderers.Count + " renderer(s)";
            _log.Msg("Optasia pack '" + pack.Name + "': " + Summary + (_hookBroken ? " (on every camera - the camera hook is off)." : ", final camera only."));
        }
    }

    internal static void SetStrength(float strength)
    {
        _strength = strength;
        // One failing material does not stop the rest from getting the new strength.
        foreach (Live l in _live) try { l.Material.SetFloat("_OptasiaStrength", strength); } catch { }
    }

    // "Pass._Property" - a number, bool, color, vector or texture, Grading's JSON.
    internal static string SetTarget(string target, JsonElement value, string folder)
    {
        int dot = target.IndexOf('.');
        // Rejects ".x" and "x.". The split is at the first dot, so "A.b.c" targets property "b.c"
        // on pass A.
        if (dot <= 0 || dot == target.Length - 1) return "expected Pass._Property";
        string name = target.Substring(0, dot);
        // Names match ignoring case. With duplicate pass names, only the first running one is set.
        foreach (Live l in _live)
            if (l.Pass.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                return SetProperty(l, target.Substring(dot + 1), value, folder);
        return "no pass called " + name + " is running";           // its pack did not start, or named another
    }

    internal static string Summary { get; private set; } = "";

    internal static void Clear(bool unloadBundles = false)
    {
        foreach (Live l in _live)
        {
            foreach (var made in l.Features)
            {
                var data = made.Item1;
                var f = made.Item2;
                try
                {
                    // Take the feature out of the renderer's list by hand, together with
                    // its entry in the feature map.
                    var features = data.rendererFeatures;
                    // Walking backwards keeps the indices still to visit valid after RemoveAt.
                    for (int i = features.Count - 1; i >= 0; i--)
                        if (features[i] != null && features[i].Pointer == f.Pointer)
                        {
                            features.RemoveAt(i);
                            var map = data.m_RendererFeatureMap;
                            // The map is index-aligned with the feature list (see Attach), so the
                            // same index comes out of both.
                            if (map != null && i < map.Count) map.RemoveAt(i);
                        }
                    data.SetDirty();
                }
                catch (Exception e) { _log.Warning("Could not take pass " + l.Pass.Name + " out of a renderer: " + e.Message); }
                try { UnityEngine.Object.Destroy(f); } catch { }
            }
            try { UnityEngine.Object.Destroy(l.Material); } catch { }
        }
        _live.Clear();
        // Bundles are unloaded only on request. A plain Clear leaves them cached for the next
        // Apply.
        if (!unloadBundles) return;        // same bundle can still name another pass in this pack
        foreach (var b in _bundles.Values) try { b.Unload(true); } catch { }
        _bundles.Clear();
    }

    /// <summary>
    /// With no inlining, a type that fails to load while this method is compiled throws at the call
    /// in Start, inside its try, not while Start itself is compiled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static List<ScriptableRendererData> Renderers()
    {
        var assets = new List<UniversalRenderPipelineAsset>();
        void add(RenderPipelineAsset a)
        {
            // Quality levels often share one asset. Each read gives a new wrapper, so identity is
            // compared by Pointer.
            var u = a != null ? a.TryCast<UniversalRenderPipelineAsset>() : null;
            if (u != null && !assets.Exists(x => x.Pointer == u.Pointer)) assets.Add(u);
        }
        add(GraphicsSettings.renderPipelineAsset);
        add(QualitySettings.renderPipeline);
        for (int i = 0; i < QualitySettings.names.Length; i++) add(QualitySettings.GetRenderPipelineAssetAt(i));
        var renderers = new List<ScriptableRendererData>();
        foreach (var asset in assets)
        {
            var list = asset.m_RendererDataList;   // the game's settings, read through its own reference
            if (list == null) continue;
            for (int i = 0; i < list.Length; i++)
            {
                var d = list[i];
                // Only UniversalRendererData is kept, and renderer data shared by several assets
                // is listed once.
                if (d != null && d.TryCast<UniversalRendererData>() != null && !renderers.Exists(x => x.Pointer == d.Pointer)) renderers.Add(d);
            }
        }
        return renderers;
    }

    /// <summary>
    /// Kept out of line for the same reason as Renderers: load failures surface at the call inside
    /// Start's try.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static Live Make(Pack pack, Pack.Pass pass, List<ScriptableRendererData> renderers, out string err)
    {
        err = null;
        string step = "loading the bundle";
        try
        {
            Shader shader = LoadShader(pack, pass, out err);
            if (shader == null) return null;
            step = "checking the shader";
            if (!shader.isSupported)
            {
                err = "shader '" + pass.Shader + "' does not run on this graphics card / API (" + SystemInfo.graphicsDeviceType + ")";
                return null;
            }
            step = "making the material";
            var live = new Live { Pass = pass, Material = new Material(shader) };
            step = "adding the pass to the renderers";
            return Attach(pack, pass, live, renderers);
        }
        catch (Exception e)
        {
            err = step + " failed: " + (e.InnerException ?? e).GetType().Name + ": " + (e.InnerException ?? e).Message;
            return null;
        }
    }

    // One full-screen feature per renderer, all sharing the pass' material.
    static Live Attach(Pack pack, Pack.Pass pass, Live live, List<ScriptableRendererData> renderers)
    {
        live.Material.name = "Optasia " + pass.Name;
        live.Material.hideFlags = HideFlags.DontUnloadUnusedAsset;
        live.Material.SetFloat("_OptasiaStrength", _strength);
        // Any other event, including a misspelt one, falls back to after post-processing.
        FullScreenPassRendererFeature.InjectionPoint point =
            pass.Event.ToLowerInvariant() switch
            {
                "beforetransparents" or "beforerenderingtransparents" => FullScreenPassRendererFeature.InjectionPoint.BeforeRenderingTransparents,
                "beforepostprocess" or "beforerenderingpostprocessing" => FullScreenPassRendererFeature.InjectionPoint.BeforeRenderingPostProcessing,
                _ => FullScreenPassRendererFeature.InjectionPoint.AfterRenderingPostProcessing,
            };
        ScriptableRenderPassInput needs = 0;
        // An unknown name is reported, but the pass is still attached with the flags that did
        // parse.
        foreach (string n in pass.Needs)
            if (Enum.TryParse<ScriptableRenderPassInput>(n, true, out var flag)) needs |= flag;
            else pack.Problems.Add("pass " + pass.Name + ": \"needs\" knows Depth, Normal, Color, Motion - not " + n);
        foreach (var data in renderers)
        {
            var feature = ScriptableObject.CreateInstance(Il2CppType.Of<FullScreenPassRendererFeature>()).Cast<FullScreenPassRendererFeature>();
            feature.name = "Optasia " + pass.Name;
            feature.hideFlags = HideFlags.DontUnloadUnusedAsset;
            feature.injectionPoint = point;
            feature.requirements = needs;
            feature.passMaterial = live.Material;
            feature.passIndex = 0;
            // Makes the screen color available to the shader, which reads the screen and writes it
            // back.
            feature.fetchColorBuffer = true;
            feature.bindDepthStencilAttachment = false;
            ((ScriptableRendererFeature)feature).Create();
            ((ScriptableRendererFeature)feature).SetActive(true);
            data.rendererFeatures.Add(feature);
            // Keep the renderer's feature map as long as its feature list.
            try { data.m_RendererFeatureMap?.Add(0L); } catch { }
            // Marks the renderer data changed so the renderer picks up the new feature.
            data.SetDirty();
            live.Features.Add((data, feature));
        }
        return live;
    }

    static readonly Dictionary<string, AssetBundle>
        _bundles = new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);

    static Shader LoadShader(Pack pack, Pack.Pass pass, out string err)
    {
        err = null;
        string path = Path.GetFullPath(Path.Combine(pack.Folder, pass.Bundle));
        // The trailing separator keeps a sibling folder from passing the prefix test: for pack
        // folder C:\p\A, the bundle path "..\AB\x" resolves to C:\p\AB\x, which starts with
        // "C:\p\A" but not with "C:\p\A\".
        string root = Path.GetFullPath(pack.Folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        { err = "the bundle must be inside the pack's folder"; return null; }
        if (!File.Exists(path)) { err = "no file " + pass.Bundle + " (build it with the Optasia SDK)"; return null; }
        // Bundles are cached by full path, so several passes from one bundle share a single load.
        // A null entry is loaded again.
        if (!_bundles.TryGetValue(path, out var bundle) || bundle == null)
        {
            bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null) { err = pass.Bundle + " is not an AssetBundle for Unity 2022.3 / Windows"; return null; }
            _bundles[path] = bundle;
        }
        Il2CppReferenceArray<UnityEngine.Object> shader = bundle.LoadAllAssets(Il2CppType.Of<Shader>());
        var names = new List<string>();
        for (int i = 0; i < shader.Length; i++)
        {
            var s = shader[i]?.TryCast<Shader>();
            if (s == null) continue;
            if (s.name.Equals(pass.Shader, StringComparison.OrdinalIgnoreCase)) return s;
            names.Add(s.name);
        }
        err = "no shader '" + pass.Shader + "' in " + pass.Bundle + (names.Count > 0 ? " (it has: " + string.Join(", ", names) + ")" : "");
        return null;
    }

    // The same JSON a shader property could be set from a pack:
    // a float, a bool (0/1), a color "#RRGGBB", [r,g,b], [r,g,b,a], or a texture by path.
    // Colors, vectors and textures go through Grading.Convert; folder says where relative paths live.
    static string SetProperty(Live l, string name, JsonElement value, string folder)
    {
        var m = l.Material;
        if (!m.HasProperty(name)) return "the shader has no property " + name;
        try
        {
            switch (value.ValueKind)
            {
                // JSON numbers are read as double and narrowed to float.
                case JsonValueKind.Number: m.SetFloat(name, (float)value.GetDouble()); break;
                case JsonValueKind.True: m.SetFloat(name, 1f); break;
                case JsonValueKind.False: m.SetFloat(name, 0f); break;
                case JsonValueKind.Array:
                    {
                        // Shorter arrays are padded: [r,g,b] -> [r,g,b,1], [x] -> [x,0,0,1], [] ->
                        // [0,0,0,1]. Longer ones go through as they are.
                        JsonElement v = value.GetArrayLength() >= 4 ? value : Pad(value);
                        var c = (Vector4)Grading.Convert(v, typeof(Vector4), folder, out var ce); if (ce != null) return ce;
                        m.SetVector(name, c);
                    }
                    break;
                case JsonValueKind.String:
                    // Strings beginning with "#" are colors; every other string is taken as a
                    // texture path.
                    if (value.GetString().StartsWith("#"))
                    {
                        var c = (Color)Grading.Convert(value, typeof(Color), folder, out var ce); if (ce != null) return ce;
                        m.SetColor(name, c);
                    }
                    else
                    {
                        var t = (Texture)Grading.Convert(value, typeof(Texture), folder, out var pe); if (pe != null) return pe;
                        m.SetTexture(name, t);
                    }
                    break;
                default: return "values like " + value.GetRawText() + " are not supported";
            }
            return null;
        }
        catch (Exception e) { return (e.InnerException ?? e).Message; }
    }

    // [r,g,b] -> [r,g,b,1] etc, so vector props can still be set from the 3-number style.
    static JsonElement Pad(JsonElement arr)
    {
        var vals = new List<string>();
        foreach (var e in arr.EnumerateArray()) vals.Add(e.GetRawText());
        while (vals.Count < 4) vals.Add(vals.Count == 3 ? "1" : "0");
        using var doc = JsonDocument.Parse("[" + string.Join(",", vals) + "]");
        // Cloned because the document is disposed when this method returns.
        return doc.RootElement.Clone();
    }

    // beginCameraRendering fires for each camera; the passes are switched on only for the
    // camera that draws last to the screen. If the hook cannot be registered, the passes
    // run on every camera.
    static void Hook()
    {
        // Hooked at most once per session. After a failure it is never retried.
        if (_hooked || _hookBroken) return;
        try
        {
            _hook = (Action<ScriptableRenderContext, Camera>)BeforeCamera;
            RenderPipelineManager.beginCameraRendering += _hook;
            _hooked = true;
        }
        catch (Exception e)
        {
            _hookBroken = true;
            _log.Warning("Optasia: camera hook not available (" + e.Message + ") - passes run on every camera.");
        }
    }

    // Camera facts cost a couple of getter calls each frame on each camera - cache them
    // for two seconds; the last camera of a base camera's stack is cached the same way.
    static readonly Dictionary<nint, (bool Base, bool Shot, float Until)> _cameras = new Dictionary<nint, (bool, bool, float)>();
    static readonly Dictionary<nint, (nint Target, float Until)> _stacks = new Dictionary<nint, (nint, float)>();

    static void BeforeCamera(ScriptableRenderContext ctx, Camera cam)
    {
        // Also returns if a failure has already turned the hook off.
        if (_live.Count == 0 || _hookBroken) return;
        try
        {
            var ptr = cam.Pointer;
            if (!_cameras.TryGetValue(ptr, out var c) || _now > c.Until)
            {
                // A camera without URP data counts as a base camera; one that draws
                // into a texture does not draw to the screen.
                var data = cam.GetComponent<UniversalAdditionalCameraData>();
                c = (data == null || data.renderType == CameraRenderType.Base, cam.targetTexture != null, _now + 2f);
                _cameras[ptr] = c;
                // The whole cache is dropped past 64 entries, so cameras that come and go do not
                // pile up.
                if (_cameras.Count > 64) _cameras.Clear();
            }
            // Only base cameras move the target. Overlays that follow use the target their base
            // set. A base drawing into a texture sets no target, so neither it nor its stack gets
            // the effect.
            if (c.Base) _target = c.Shot ? IntPtr.Zero : LastOfStack(cam, ptr);
            // Strength 0 switches the features off instead of running a pass that changes nothing.
            bool on = _strength > 0f && ptr == _target;
            foreach (Live l in _live)
                foreach (var made in l.Features) made.Item2.SetActive(on);
        }
        catch (Exception e)
        {
            // A failure now and then is let go; the third one turns the hook off and
            // leaves the passes on for every camera.
            if (++_hookFailures < 3) return;
            _hookBroken = true;
            try { RenderPipelineManager.beginCameraRendering -= _hook; } catch { }
            foreach (Live l in _live)
                foreach (var made in l.Features)
                    try { made.Item2.SetActive(true); } catch { }
            _log.Warning("Optasia: camera hook failed 3 times (" + e.Message + ") - passes now run on every camera.");
        }
    }

    // Cameras stacked on a base camera render after it, so the last active camera of
    // the stack is where the effect should run.
    static nint LastOfStack(Camera baseCam, nint ptr)
    {
        // A camera enabled or disabled in the stack is noticed within two seconds.
        if (_stacks.TryGetValue(ptr, out var s) && _now <= s.Until) return s.Target;
        nint last = ptr;
        var data = baseCam.GetComponent<UniversalAdditionalCameraData>();
        var stack = data != null ? data.cameraStack : null;
        if (stack != null)
            for (int i = 0; i < stack.Count; i++)
            {
                Camera c = stack[i];
                // Inactive and null entries are skipped. If none are active, the base camera is
                // the target.
                if (c != null && c.isActiveAndEnabled) last = c.Pointer;
            }
        _stacks[ptr] = (last, _now + 2f);
        // The whole cache is dropped past 32 entries.
        if (_stacks.Count > 32) _stacks.Clear();
        return last;
    }

    /// <summary>
    /// One material per pass, shared by every renderer's feature. Features pairs each feature with
    /// its renderer so Clear can remove it there.
    /// </summary>
    sealed class Live
    {
        public Pack.Pass Pass;
        public Material Material;
        public readonly List<(ScriptableRendererData, FullScreenPassRendererFeature)> Features =
            new List<(ScriptableRendererData, FullScreenPassRendererFeature)>();
    }

    static readonly List<Live> _live = new List<Live>();
    /// <summary>
    /// 1 until Apply or SetStrength sets it.
    /// </summary>
    static float _strength = 1f;
}
