/*
 * Finds packs under Mods/Optasia, one subfolder each with a pack.json, and turns them into plain
 * Pack objects of effects, passes and options. Before loading, MoveOldFolder renames the old
 * folder, and InstallBuiltins copies the "pack:" resources embedded in the assembly into Root. It
 * skips files the user changed by comparing their SHA-256 hashes with hashes kept in preferences
 * and with a fixed set. LoadAll reads each folder with Read, which records unusable entries in
 * ReadProblems instead of failing, then sorts the packs by name. Json turns an option's float into
 * the JSON value handed to the appliers.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace Optasia;

/// <summary>One pack, as read from <c>pack.json</c>. Plain data: WHICH effects
/// and <b>passes</b> and with WHAT numbers -- every kind of pack is just a different
/// file of these.</summary>
internal sealed class Pack
{
  /// <summary>
  /// Id is the folder name and also the key OptasiaMod stores preferences under; Name falls back to
  /// it when pack.json has none.
  /// </summary>
  public string Id, Folder, Name, Author, Version, Description;
  public readonly List<Effect> Effects = [];
  public readonly List<Pass> Passes = [];
  public readonly List<Option> Options = [];
  public readonly List<string> ReadProblems = [];   // things the file said, that we couldn't act on exactly
  public readonly List<string> Problems = [];       // things that went wrong applying it

  internal sealed class Effect
  {
    public string Type;
    /// <summary>
    /// Values are JsonElement clones so they outlive the disposed JsonDocument; they keep the order
    /// they have in the file.
    /// </summary>
    public readonly List<(string Name, JsonElement Value)> Parameters = [];
  }

  /// <summary>Something drawn <i>by the pack</i> rather than set on one of the
  /// game's effects.</summary>
  internal sealed class Pass
  {
    public string Name, Bundle, Shader;
    /// <summary>
    /// Read sets the same default when "event" is missing or is not a string.
    /// </summary>
    public string Event = "AfterPostProcess";
    public readonly List<string> Needs = [];
    public readonly List<(string Name, JsonElement Value)> Properties = [];
  }

  internal sealed class Option
  {
    public string Key, Label, Type = "slider";    // slider | toggle
    /// <summary>
    /// Min defaults to 0 and Max to 1; Read falls back to Min when "default" is missing or
    /// unusable.
    /// </summary>
    public float Min, Max = 1f, Default;
    public bool Whole;
    public readonly List<string> Targets = [];    // what it sets when moved
  }
}

/// <summary>Finds packs in <c>Mods/Optasia/&lt;pack&gt;/pack.json</c> and reads them.
/// A pack is data, not code it runs -- reading it never executes anything.</summary>
internal static class PackLoader
{
  internal static string Root => Path.Combine(MelonEnvironment.ModsDirectory, "Optasia");

  private static string OldRoot => Path.Combine(MelonEnvironment.ModsDirectory, "ShaderPacks");

  /// <summary>Renames Mods/ShaderPacks to Mods/Optasia,
  /// if the new folder isn't there already.</summary>
  internal static void MoveOldFolder(MelonLoader.MelonLogger.Instance log)
  {
    try
    {
      // Nothing happens when the old folder is absent or the new one already exists, so two
      // folders are never merged.
      if (!Directory.Exists(OldRoot) || Directory.Exists(Root)) return;
      Directory.Move(OldRoot, Root);
      log.Msg("Moved Mods/ShaderPacks to Mods/Optasia (the mod's new name).");
    }
    catch (Exception e) { log.Warning("Could not move Mods/ShaderPacks to Mods/Optasia: " + e.Message); }
  }

  /// <summary>The packs shipped inside the DLL, written to <c>Mods/Optasia/</c> once
  /// per version. Each file is recorded by content hash; a file whose hash is
  /// neither recorded nor a known shipped one has been edited by the user and
  /// is left alone.</summary>
  internal static void InstallBuiltins(MelonPreferences_Entry<string> writtenFor,
                                       MelonPreferences_Entry<string> hashes,
                                       MelonLoader.MelonLogger.Instance log)
  {
    Directory.CreateDirectory(Root);
    // Root is created before this check, so it exists even when the install is skipped.
    if (writtenFor.Value == OptasiaMod.Version) return;        // already done for this build
    // Hashes from earlier installs, split on ';' and compared without case; an empty entry gives
    // an empty set.
    var recorded = new HashSet<string>(
      hashes.Value.Split(';', StringSplitOptions.RemoveEmptyEntries),
      StringComparer.OrdinalIgnoreCase);
    var now = new List<string>();
    int written = 0, kept = 0;
    var asm = Assembly.GetExecutingAssembly();
    foreach (string name in asm.GetManifestResourceNames())
    {
      if (!name.StartsWith("pack:", StringComparison.Ordinal)) continue;
      // Five characters strip "pack:", e.g. "pack:Warm\pack.json" becomes Root/Warm/pack.json with
      // the platform's separator.
      string rel = name[5..].Replace('\\', Path.DirectorySeparatorChar);
      string dest = Path.Combine(Root, rel);
      // A file is overwritten only when its hash is one this mod recorded or one in Shipped01; a
      // missing file is always written.
      if (File.Exists(dest))
      {
        string h = Sha(File.ReadAllBytes(dest));
        if (!recorded.Contains(h) && !Shipped01.Contains(h))
        {
          kept++;
          continue;
        }
      }
      try
      {
        Directory.CreateDirectory(Path.GetDirectoryName(dest));
        using var s = asm.GetManifestResourceStream(name);
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        File.WriteAllBytes(dest, ms.ToArray());
        // The hash of exactly the bytes written is recorded, so an unedited file matches next
        // time.
        now.Add(Sha(ms.ToArray()));
        written++;
      }
      catch (Exception e) { log.Warning("Could not write '" + rel + "': " + e.Message); }
    }
    // Older hashes are kept too, so a file left as an earlier install wrote it still counts as
    // replaceable.
    foreach (string h in recorded) if (!now.Contains(h)) now.Add(h);
    hashes.Value = string.Join(";", now);
    // Set even if some writes failed, so those files are tried again only when Version changes.
    writtenFor.Value = OptasiaMod.Version;
    MelonPreferences.Save();
    if (written > 0 || kept > 0)
      log.Msg($"Shipped packs: {written} file(s) written to {Root}" +
              (kept > 0 ? $", {kept} left alone (edited by you)." : "."));
  }

  private static string Sha(byte[] data)
    => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

  /// <summary>
  /// Folders without pack.json are skipped, and a pack that throws is logged and skipped so the
  /// others still load. Sorting by Name without case is what makes Packs[0] the first pack
  /// alphabetically.
  /// </summary>
  internal static List<Pack> LoadAll(MelonLoader.MelonLogger.Instance log)
  {
    var list = new List<Pack>();
    if (!Directory.Exists(Root)) return list;
    foreach (string packDir in Directory.GetDirectories(Root))
    {
      string manifest = Path.Combine(packDir, "pack.json");
      if (!File.Exists(manifest)) continue;      // not a pack -- leave it alone
      try { list.Add(Read(packDir, manifest)); }
      catch (Exception e) { log.Warning("Pack '" + Path.GetFileName(packDir) + "' could not be read: " + e.Message); }
    }
    list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
    return list;
  }

  /// <summary>
  /// Lets hand-written pack.json files carry comments and trailing commas.
  /// </summary>
  private static readonly JsonDocumentOptions Options =
    new() { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

  private static Pack Read(string dir, string file)
  {
    // Malformed JSON throws here and LoadAll catches it; the document is disposed on return, hence
    // the Clone calls below.
    using var doc = JsonDocument.Parse(File.ReadAllText(file), Options);
    var r = doc.RootElement;
    var p = new Pack
    {
      Id = Path.GetFileName(dir),
      Folder = dir,
      Name = Str(r, "name") ?? Path.GetFileName(dir),
      Author = Str(r, "author") ?? "",
      Version = Str(r, "version") ?? "",
      Description = Str(r, "description") ?? "",
    };
    // A missing or non-object "effects" is ignored; an entry that is not an object is recorded and
    // skipped.
    if (r.TryGetProperty("effects", out var effects) && effects.ValueKind == JsonValueKind.Object)
      foreach (var e in effects.EnumerateObject())
      {
        if (e.Value.ValueKind != JsonValueKind.Object)
        { p.ReadProblems.Add(e.Name + ": expected { parameter: value, ... }"); continue; }
        var ef = new Pack.Effect { Type = e.Name };
        foreach (var q in e.Value.EnumerateObject()) ef.Parameters.Add((q.Name, q.Value.Clone()));
        p.Effects.Add(ef);
      }
    if (r.TryGetProperty("passes", out var passes) && passes.ValueKind == JsonValueKind.Array)
      foreach (var pe in passes.EnumerateArray())
      {
        var ps = new Pack.Pass
        {
          Name = Str(pe, "name"),
          Bundle = Str(pe, "bundle"),
          Shader = Str(pe, "shader"),
          Event = Str(pe, "event") ?? "AfterPostProcess"
        };
        // A pass missing any of the three strings is dropped with one problem recorded.
        if (ps.Name == null || ps.Bundle == null || ps.Shader == null)
        { p.ReadProblems.Add("a pass needs \"name\", \"bundle\" and \"shader\""); continue; }
        if (pe.TryGetProperty("needs", out var needs) && needs.ValueKind == JsonValueKind.Array)
          foreach (var n in needs.EnumerateArray()) if (n.ValueKind == JsonValueKind.String) ps.Needs.Add(n.GetString());
        if (pe.TryGetProperty("properties", out var props) && props.ValueKind == JsonValueKind.Object)
          foreach (var q in props.EnumerateObject()) ps.Properties.Add((q.Name, q.Value.Clone()));
        p.Passes.Add(ps);
      }
    if (r.TryGetProperty("options", out var options) && options.ValueKind == JsonValueKind.Object)
      foreach (var kv in options.EnumerateObject())
      {
        var o = new Pack.Option { Key = kv.Name, Label = Str(kv.Value, "label") ?? kv.Name };
        // Lowercased, so "Toggle" is accepted.
        o.Type = (Str(kv.Value, "type") ?? "slider").ToLowerInvariant();
        o.Min = Num(kv.Value, "min", 0f); o.Max = Num(kv.Value, "max", 1f);
        // true gives 1, false gives 0, and a number is used as is. Anything else falls back to
        // Min: with min 0.2 and "default": "high" the default is 0.2.
        o.Default = kv.Value.TryGetProperty("default", out var d)
          ? d.ValueKind == JsonValueKind.True ? 1f : d.ValueKind == JsonValueKind.False ? 0f
            : d.ValueKind == JsonValueKind.Number ? (float)d.GetDouble() : o.Min : o.Min;
        o.Whole = kv.Value.TryGetProperty("whole", out var wh) && wh.ValueKind == JsonValueKind.True;
        if (kv.Value.TryGetProperty("set", out var st))
        {
          // "set" may be one string or an array; non-string array items are dropped.
          if (st.ValueKind == JsonValueKind.String) o.Targets.Add(st.GetString());
          else if (st.ValueKind == JsonValueKind.Array)
            foreach (var t in st.EnumerateArray())
              if (t.ValueKind == JsonValueKind.String) o.Targets.Add(t.GetString());
        }
        // Targets are checked before type, so an option with both faults reports only the missing
        // target; either way it is dropped.
        if (o.Targets.Count == 0) { p.ReadProblems.Add("option " + kv.Name + ": no \"set\" target"); continue; }
        if (o.Type != "slider" && o.Type != "toggle")
        { p.ReadProblems.Add("option " + kv.Name + ": type must be \"slider\" or \"toggle\""); continue; }
        p.Options.Add(o);
      }
    // Such a pack is still returned and listed, carrying this problem.
    if (p.Effects.Count == 0 && p.Passes.Count == 0)
      p.ReadProblems.Add("no \"effects\" and no \"passes\" in pack.json");
    return p;
  }

  private static string Str(JsonElement e, string name)
      => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

  private static float Num(JsonElement e, string name, float fallback)
      => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? (float)v.GetDouble() : fallback;

  /// <summary>A slider/toggle's value as the JSON the grading applier takes.</summary>
  internal static JsonElement Json(Pack.Option o, float value)
  {
    // A toggle is true from 0.5 up (0.5 gives true, 0.49 false). A slider is written round-trip in
    // invariant culture, so a locale with decimal commas still produces valid JSON like 0.5.
    using var d = JsonDocument.Parse(o.Type == "toggle"
      ? (value >= 0.5f ? "true" : "false")
      : value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
    // Cloned because the document is disposed when the method returns.
    return d.RootElement.Clone();
  }

  /// <summary>Content hashes of files shipped by earlier versions; a file
  /// with one of these counts as untouched and may be replaced.</summary>
  private static readonly HashSet<string> Shipped01 = new(StringComparer.OrdinalIgnoreCase)
  {
    "73d2be6ffd0b2f6ad4882f277cbe6cf971074bce27b6f625fa087b3954511954",
    "0c8acefeafea5b5ab5b983406563f966ccadd1edd2ce257800765f8aa0d04cdb",
    "abdd49bdd8afde8c6f0d200f3d5a40a865bb9ade6dfe9cff102084411d800580",
    "d3c06566c746cd53be9ffc9d06a8de6749b624757a25cae7557b8a32cec1cc39",
  };
}
