// Test support: a fresh game host on a temporary game root, with the given mods loaded as the loader would.
using System.Reflection;
using GameHost;
using MelonLoader;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests;

public sealed class TestHost : IDisposable
{
    public Host Host { get; }
    public string Root { get; }
    public List<string> Log { get; } = new();

    /// <summary>Creates a game root with the named stand-in dlls copied into Mods/ and loads the given assemblies.</summary>
    public TestHost(Assembly[] mods, params string[] modFilesPresent)
    {
        Root = Path.Combine(Path.GetTempPath(), "gamehost-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Root, "Mods"));
        foreach (var file in modFilesPresent)
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(Root, "Mods", file));
        MelonLogger.LineWritten += OnLine;
        Host = new Host(Root);
        Host.LoadMods(mods);
    }

    private void OnLine(string level, string section, string text) => Log.Add($"[{section}] {text}");

    public bool Logged(string fragment) => Log.Any(l => l.Contains(fragment));

    public void Dispose()
    {
        Host.Dispose();
        MelonLogger.LineWritten -= OnLine;
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
