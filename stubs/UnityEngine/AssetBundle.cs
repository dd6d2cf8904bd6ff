// Stand-in for Unity's AssetBundle: reads the stand-in bundle file (JSON: {"standInBundle": 1, "assets": [...]}, see
// stubs/README.md) and gives its assets back; any other file is not a bundle (null).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        private readonly List<Object> _loaded = new();

        /// <summary>Null when the file is missing or is not a stand-in bundle.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("standInBundle", out _)) return null;
                var bundle = new AssetBundle { name = Path.GetFileName(path) };
                if (root.TryGetProperty("assets", out var assets))
                    foreach (var a in assets.EnumerateArray())
                    {
                        var asset = Read(a);
                        if (asset != null) bundle._loaded.Add(asset);
                    }
                return bundle;
            }
            catch (Exception) { return null; }
        }

        private static Object Read(JsonElement a)
        {
            string type = a.TryGetProperty("type", out var t) ? t.GetString() : null;
            string name = a.TryGetProperty("name", out var n) ? n.GetString() : "";
            switch (type)
            {
                case "Shader":
                    return new Shader
                    {
                        name = name,
                        PropertyNames = a.TryGetProperty("properties", out var p) ? p.EnumerateArray().Select(x => x.GetString()).ToArray() : new string[0],
                        isSupported = !a.TryGetProperty("supported", out var s) || s.GetBoolean(),
                    };
                default: return null;
            }
        }

        public Il2CppReferenceArray<Object> LoadAllAssets(Il2CppSystem.Type type) => _loaded.Where(o => type.ManagedType.IsInstanceOfType(o)).ToArray();
        public T[] LoadAllAssets<T>() where T : Object => _loaded.OfType<T>().ToArray();
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var o in _loaded) Destroy(o);
            Destroy(this);
        }
    }

    public partial class Shader
    {
        /// <summary>The material properties the shader declares (a bundle lists them).</summary>
        public string[] PropertyNames = new string[0];
        public bool isSupported { get; set; } = true;
    }
}
