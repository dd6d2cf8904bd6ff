using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Optasia;

/// <summary>
/// Turns a pack's numbers into components on one global Volume that
/// sits above the game's own.
///
/// Every parameter on every effect is set on its own: a name that does
/// not exist on the effect, a value the parameter cannot take, or a
/// texture that is not a readable file becomes a problem line that
/// says which, instead of stopping the whole pack.
/// </summary>
internal static class Grading
{
    private const string UrpNamespace = "UnityEngine.Rendering.Universal.";

    /// <summary>
    /// Everything built for the current pack (profile, components, textures) is kept here so
    /// Release can destroy all of it at once.
    /// </summary>
    private static readonly List<UnityEngine.Object> _owned = new();
    /// <summary>
    /// Case-insensitive, so "bloom" and "Bloom" in one pack share a single component; later values
    /// overwrite earlier ones.
    /// </summary>
    private static readonly Dictionary<string, (VolumeComponent Comp, Type Type)> _effects =
        new(StringComparer.OrdinalIgnoreCase);

    private static MelonLogger.Instance _log = null!;
    private static UnityEngine.Rendering.Volume? _volume;
    private static VolumeProfile? _profile;
    private static string _folder = "";

    internal static string Summary { get; private set; } = "off";

    internal static void Init(MelonLogger.Instance log) => _log = log;

    internal static void Apply(Pack? pack, float strength, Func<Pack.Option, float> optionValue)
    {
        if (pack == null)
        {
            // The volume drops the profile before Release destroys it, so it is never left
            // pointing at a destroyed profile.
            if (Alive(_volume)) { _volume!.enabled = false; _volume.sharedProfile = null; }
            Release();
            Summary = "off";
            _log.Msg("Optasia off - the game's own look.");
            return;
        }

        // Each pack builds its own profile, so nothing of the previous
        // pack stays on.

        Release();

        _profile = ScriptableObject.CreateInstance(Il2CppType.Of<VolumeProfile>()).Cast<VolumeProfile>();
        _profile.name = "Optasia " + pack.Name;
        // Keeps Unity's unused-asset sweep from unloading a profile referenced only from here.
        _profile.hideFlags = HideFlags.DontUnloadUnusedAsset;
        _owned.Add(_profile);
        // Texture paths are resolved against this folder, so it must be set before any parameter
        // is set.
        _folder = pack.Folder;

        // Problems are collected here, after the pack's own read
        // problems, and stored on the pack when grading is done.

        var problems = new List<string>(pack.ReadProblems);
        var attached = 0;
        var went = 0;

        foreach (var e in pack.Effects)
        {
            var bad = Effect(e.Type, out var comp, out var new_);
            if (bad != null) { problems.Add(e.Type + ": " + bad); continue; }
            attached++;

            foreach (var (pn, pv) in e.Parameters)
            {
                bad = SetSafe(comp!, new_!, pn, pv);
                // Counts parameters set, not effects; an effect that failed to attach adds one
                // problem and none of its parameters.
                if (bad == null) went++; else problems.Add(e.Type + "." + pn + ": " + bad);
            }
        }

        // Options set their dotted targets; a target that names a pass
        // is not a URP parameter and is skipped here.

        foreach (var op in pack.Options)
            foreach (var target in op.Targets)
            {
                if (IsPassTarget(pack, target)) continue;
                var bad = SetTarget(target, PackLoader.Json(op, optionValue(op)));
                if (bad != null) problems.Add("option " + op.Key + " -> " + target + ": " + bad);
            }

        // A failure here is ignored; grading goes on without the dirty flag.
        try { _profile.isDirty = true; } catch { /* version differences */ }
        // The volume must exist before the profile and weight are put on it.
        Ensure();
        _volume!.sharedProfile = _profile;
        _volume.weight = strength;
        _volume.enabled = true;

        // Replaced, not appended, so a regrade never repeats an earlier grading's problems.
        pack.Problems.Clear();
        pack.Problems.AddRange(problems);
        Summary = $"{attached} effect(s), {went} parameter(s)";

        _log.Msg($"Optasia pack '{pack.Name}' graded: {Summary}"
            + (problems.Count > 0 ? $", {problems.Count} problem(s)." : "."));
        foreach (var b in problems)
            _log.Warning("  " + pack.Name + " - " + b);
    }

    /// <summary>Only the amount the parameters blend.</summary>
    internal static void SetStrength(float strength)
    {
        // Only the blend weight changes; nothing is regraded. With no volume yet this does
        // nothing.
        if (Alive(_volume)) _volume!.weight = strength;
    }

    /// <summary>A dotted target's effect names a pass - a routing for a
    /// renderer layer, never a URP parameter; tried as one it would log
    /// a problem on every pack that uses passes.</summary>
    internal static bool IsPassTarget(Pack pack, string target)
    {
        var dot = target.IndexOf('.');
        // No dot, or a leading dot, cannot name a pass.
        if (dot <= 0) return false;
        var first = target[..dot];
        foreach (var pass in pack.Passes)
            if (pass.Name.Equals(first, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Set one parameter on the live profile: "Effect.parameter" in
    /// URP's own names. Returns a reason or null.
    /// </summary>
    internal static string? SetTarget(string target, JsonElement value)
    {
        // Null after "off" or before the first pack.
        if (_profile == null) return "no pack in force";

        var dot = target.IndexOf('.');
        // Rejects "Bloom", ".x" and "Bloom.". Everything after the first dot is the parameter, so
        // "Bloom.a.b" looks for a parameter named "a.b".
        if (dot <= 0 || dot == target.Length - 1) return "expected Effect.parameter";

        var bad = Effect(target[..dot], out var comp, out var new_);
        if (bad != null) return bad;

        bad = SetSafe(comp!, new_!, target[(dot + 1)..], value);
        if (bad == null)
            try { _profile.isDirty = true; } catch { /* version differences */ }
        return bad;
    }

    /// <summary>The effect for a component name - attached once on first
    /// use, cached until the next grading (pack switch).</summary>
    private static string? Effect(string name, out VolumeComponent? comp, out Type? type)
    {
        comp = null;

        if (_effects.TryGetValue(name, out var cached))
        {
            comp = cached.Comp;
            type = cached.Type;
            return null;
        }

        type = EffectType(name);
        if (type == null) return "not a URP effect";

        try { comp = Make(type); }
        catch (Exception e) { return "could not be created (" + e.Message + ")"; }

        // Only a created component is cached; a name that failed is tried again on its next use.
        _effects[name] = (comp, type);
        return null;
    }

    /// <summary>Set, and turn the cause into a readable line: a
    /// reflection failure wraps the exception that actually ran.</summary>
    private static string? SetSafe(VolumeComponent comp, Type type, string name, JsonElement value)
    {
        // Reflection wraps a setter's exception in TargetInvocationException; the inner one
        // carries the useful message.
        try { return Set(comp, type, name, value, _folder); }
        catch (Exception e) { return (e.InnerException ?? e).Message; }
    }

    /// <summary>
    /// Put the volume above the game's highest global one and on that
    /// volume's layer.
    /// </summary>
    internal static void Retarget()
    {
        if (!Alive(_volume)) return;

        UnityEngine.Rendering.Volume? theirs = null; var best = 0f; var n = 0;
        foreach (var v in UnityEngine.Object.FindObjectsOfType<UnityEngine.Rendering.Volume>(true))
        {
            // Own volume is recognised by native pointer, not by the managed wrapper's identity.
            if (v == null || v.Pointer == _volume!.Pointer || !v.isGlobal) continue;
            n++;
            // The first global volume is taken whatever its priority, even a negative one.
            // Priorities 0, 5 and -2 give best 5 and ours 105.
            if (theirs == null || v.priority > best) { theirs = v; best = v.priority; }
        }

        // With no game volume, best stays 0: priority 100 on layer 0.
        var priority = best + 100;
        var layer = theirs != null ? theirs.gameObject.layer : 0;
        // Unchanged placement returns early, so repeated calls do not log again.
        if (_volume!.priority == priority && _volume.gameObject.layer == layer) return;

        _volume.priority = priority;
        _volume.gameObject.layer = layer;
        _log.Msg(theirs != null
            ? $"Optasia volume over the game's '{theirs.name}' ({n} global volume(s)): layer {layer}, priority {priority:0}."
            : "No global volume of the game's in this scene - the Optasia volume stays on layer 0.");
    }

    private static void Ensure()
    {
        if (Alive(_volume)) return;
        var host = new GameObject("Optasia_Volume");
        // The host survives scene loads; its placement is only as current as the last Retarget.
        UnityEngine.Object.DontDestroyOnLoad(host);
        _volume = host.AddComponent<UnityEngine.Rendering.Volume>();
        _volume.isGlobal = true;
        // A starting value only; Retarget replaces it next.
        _volume.priority = 100f;
        Retarget();
    }

    private static void Release()
    {
        foreach (var o in _owned)
            try { if (o != null) UnityEngine.Object.Destroy(o); }
            catch { /* version differences */ }
        _owned.Clear();
        _effects.Clear();
        // The volume itself is kept; only the pack's objects go.
        _profile = null;
    }

    private static bool Alive(UnityEngine.Object? o) => o != null;

    /// <summary>
    /// The effect class behind a URP component name ("ColorAdjustments"
    /// -> UnityEngine.Rendering.Universal.ColorAdjustments). A name that
    /// is not a URP volume component reports "not a URP effect".
    /// </summary>
    private static Type? EffectType(string name)
    {
        // Case-insensitive lookup in URP's assembly, found through Bloom; false means a miss
        // returns null instead of throwing.
        var type = typeof(Bloom).Assembly.GetType(UrpNamespace + name, false, true);
        // A URP class that is not a VolumeComponent is rejected like an unknown name.
        return type != null && type.IsSubclassOf(typeof(VolumeComponent)) ? type : null;
    }

    /// <summary>
    /// Creates the Il2Cpp object for a runtime effect type, wraps it in
    /// its managed proxy and adds it to the profile.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static VolumeComponent Make(Type type)
    {
        // The native object is made first; the managed proxy is then built on its pointer.
        var instance = ScriptableObject.CreateInstance(Il2CppType.From(type));
        if (instance == null) throw new InvalidOperationException("CreateInstance gave null");
        var comp = (VolumeComponent)Activator.CreateInstance(type, new object[] { instance.Pointer })!;

        comp.name = type.Name;
        comp.hideFlags = HideFlags.DontUnloadUnusedAsset;
        comp.active = true;
        // Added to the profile and to _owned, so Release destroys it with the profile.
        _profile!.components.Add(comp);
        _owned.Add(comp);
        return comp;
    }

    /// <summary>
    /// Sets one parameter on a VolumeComponent. Returns a reason or
    /// null. Every parameter is an overridable state, so overrideState
    /// is always turned on after its value.
    /// </summary>
    private static string? Set(VolumeComponent comp, Type type, string name,
        JsonElement json, string folder)
    {
        PropertyInfo? prop = null;
        // The first public VolumeParameter property whose name matches case-insensitively is used.
        foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                && typeof(VolumeParameter).IsAssignableFrom(p.PropertyType)) { prop = p; break; }
        if (prop == null) return "no such parameter";

        if (prop.GetValue(comp) is not VolumeParameter parameter) return "the parameter is missing on the effect";

        var valueProp = ValueProperty(prop.PropertyType);
        if (valueProp == null) return "this kind of parameter (" + prop.PropertyType.Name + ") cannot be set from a pack";

        var value = Convert(json, valueProp.PropertyType, folder, out var err);
        if (err != null) return err;
        valueProp.SetValue(parameter, value);
        // Without overrideState the volume system ignores the value, so it is set every time.
        parameter.overrideState = true;
        return null;
    }

    /// <summary>
    /// A parameter's typed value is its most-derived public writable
    /// "value" property.
    /// </summary>
    private static PropertyInfo? ValueProperty(Type paramType)
    {
        PropertyInfo? best = null;
        var depth = -1;
        foreach (var p in paramType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (p.Name != "value" || !p.CanWrite) continue;
            var d = 0;
            // Counts the declaring type's base chain; a "value" redeclared on a subclass counts
            // more than its base's, so it wins. Ties keep the first found.
            for (var t = p.DeclaringType; t != null; t = t.BaseType) d++;
            if (d > depth) { best = p; depth = d; }
        }
        return best;
    }

    /// <summary>
    /// JSON to the typed value a VolumeParameter takes. Booleans coerce
    /// to 0/1 for non-boolean types. A failure comes back as a text line.
    /// </summary>
    internal static object? Convert(JsonElement j, Type t, string folder, out string? err)
    {
        err = null;
        try
        {
            // true for a float parameter becomes 1, false becomes 0.
            if (j.ValueKind is JsonValueKind.True or JsonValueKind.False && t != typeof(bool))
                j = PackLoader.Json(new Pack.Option(), j.ValueKind == JsonValueKind.True ? 1f : 0f);

            if (t == typeof(float)) return (float)j.GetDouble();
            // Math.Round rounds halves to even: 2.5 gives 2, 3.5 gives 4.
            if (t == typeof(int)) return (int)Math.Round(j.GetDouble());
            if (t == typeof(bool)) return j.GetBoolean();
            if (t.IsEnum)
                return j.ValueKind == JsonValueKind.Number ? Enum.ToObject(t, j.GetInt32()) : Enum.Parse(t, j.GetString()!, true);
            if (t == typeof(Color)) return ColorOf(j);
            if (t == typeof(Vector2)) { var v = Floats(j, 2); return new Vector2(v[0], v[1]); }
            if (t == typeof(Vector3)) { var v = Floats(j, 3); return new Vector3(v[0], v[1], v[2]); }
            if (t == typeof(Vector4)) { var v = Floats(j, 4); return new Vector4(v[0], v[1], v[2], v[3]); }
            if (typeof(Texture).IsAssignableFrom(t)) return TextureOf(j.GetString()!, folder);
        }
        catch (Exception e) { err = "bad value " + j.GetRawText() + " (" + e.Message + ")"; return null; }
        err = "values of type " + t.Name + " are not supported";
        return null;
    }

    private static float[] Floats(JsonElement j, int n)
    {
        // Extra elements beyond n are ignored.
        if (j.ValueKind != JsonValueKind.Array || j.GetArrayLength() < n) throw new FormatException("expected an array of " + n + " numbers");
        var o = new float[n];
        for (var i = 0; i < n; i++) o[i] = (float)j[i].GetDouble();
        return o;
    }

    /// <summary>#RRGGBB, #RRGGBBAA, [r, g, b] or [r, g, b, a], components 0-1.</summary>
    private static Color ColorOf(JsonElement j)
    {
        if (j.ValueKind == JsonValueKind.Array)
        {
            var n = j.GetArrayLength();
            if (n < 3) throw new FormatException("expected [r, g, b] or [r, g, b, a]");
            return new Color((float)j[0].GetDouble(), (float)j[1].GetDouble(), (float)j[2].GetDouble(),
                n > 3 ? (float)j[3].GetDouble() : 1);
        }
        // A leading '#' is optional. "#FF8000" gives (1, 0.502, 0, 1), since 0x80 is 128 and
        // 128/255 is 0.502.
        var s = j.GetString()!.Trim().TrimStart('#');
        static float Hex(string h, int i) => int.Parse(h.Substring(i, 2), NumberStyles.HexNumber) / 255f;
        if (s.Length != 6 && s.Length != 8) throw new FormatException("expected #RRGGBB or #RRGGBBAA");
        return new Color(Hex(s, 0), Hex(s, 2), Hex(s, 4), s.Length == 8 ? Hex(s, 6) : 1f);
    }

    /// <summary>A color map inside the pack's own folder - never a path
    /// that reaches outside it.</summary>
    private static Texture TextureOf(string file, string folder)
    {
        var path = Path.GetFullPath(Path.Combine(folder, file));
        // The trailing separator keeps a sibling such as "packs/ab" from passing as inside
        // "packs/a".
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new FormatException("the texture must be inside the pack's folder");
        if (!File.Exists(path)) throw new FileNotFoundException("no file " + file);

        // The 2x2 size is a placeholder; LoadImage resizes the texture to the image. No mipmaps.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!ImageConversion.LoadImage(tex, new Il2CppStructArray<byte>(File.ReadAllBytes(path))))
            throw new FormatException(file + " is not a readable PNG/JPG");
        tex.name = Path.GetFileNameWithoutExtension(file);
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        try { tex.wrapMode = TextureWrapMode.Clamp; } catch { /* version differences */ }
        // Each texture value loads a new texture, freed on the next Release.
        _owned.Add(tex);
        return tex;
    }
}
