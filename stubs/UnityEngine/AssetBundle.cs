// Stand-in for Unity's AssetBundle: a bundle file opens with the assets the host registered for its path, or else with the
// assets a stand-in bundle file lists (JSON {"standInBundle": 1, "assets": [...]}, see stubs/README.md); any other file is not a bundle.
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
        private static readonly Dictionary<string, Dictionary<string, Object>> Registered = new(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Object> _assets = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Host side: the assets a bundle file holds (a real bundle's contents cannot be read here). A GameObject
        /// becomes a prefab: it leaves the scene and is only reached through the bundle.
        /// </summary>
        public static void RegisterStandIn(string path, string assetName, Object asset)
        {
            var key = Path.GetFullPath(path);
            if (!Registered.TryGetValue(key, out var assets)) Registered[key] = assets = new(StringComparer.OrdinalIgnoreCase);
            assets[assetName] = asset;
            if (asset is GameObject go) StandInEngine.MakeAsset(go);
        }

        public static void ClearStandIn() => Registered.Clear();

        /// <summary>Null when the file is missing or is neither a bundle the host knows nor a stand-in bundle file.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            if (Registered.TryGetValue(Path.GetFullPath(path), out var assets)) return new AssetBundle { name = Path.GetFileName(path), _assets = assets };
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("standInBundle", out _)) return null;
                var bundle = new AssetBundle { name = Path.GetFileName(path) };
                if (root.TryGetProperty("assets", out var list))
                    foreach (var a in list.EnumerateArray())
                        if (Read(a) is Object asset) bundle._assets[asset.name] = asset;
                return bundle;
            }
            catch (Exception) { return null; }
        }

        private static Object Read(JsonElement a)
        {
            string type = a.TryGetProperty("type", out var t) ? t.GetString() : null;
            string name = a.TryGetProperty("name", out var n) ? n.GetString() : "";
            return type switch
            {
                "Shader" => new Shader
                {
                    name = name,
                    PropertyNames = a.TryGetProperty("properties", out var p) ? p.EnumerateArray().Select(x => x.GetString()).ToArray() : new string[0],
                    isSupported = !a.TryGetProperty("supported", out var s) || s.GetBoolean(),
                },
                _ => null,
            };
        }

        public string[] GetAllAssetNames() => _assets.Keys.Select(k => k.ToLowerInvariant()).ToArray();
        public bool Contains(string name) => _assets.ContainsKey(name);
        public T LoadAsset<T>(string name) where T : Object => _assets.TryGetValue(name, out var a) ? a as T : null;
        public Object LoadAsset(string name) => _assets.TryGetValue(name, out var a) ? a : null;
        public Il2CppReferenceArray<Object> LoadAllAssets(Il2CppSystem.Type type) => _assets.Values.Where(o => type.ManagedType.IsInstanceOfType(o)).ToArray();
        public void Unload(bool unloadAllLoadedObjects) => Destroy(this);
    }

    public partial class Shader
    {
        /// <summary>The material properties a shader from a stand-in bundle declares.</summary>
        public string[] PropertyNames;
        public bool isSupported { get; set; } = true;
    }
}
