// Stand-in for Unity's AssetBundle: a bundle file on disk opens with the assets the host registered for its path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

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

        /// <summary>Null when the file is missing or is not a bundle the host knows.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path) || !Registered.TryGetValue(Path.GetFullPath(path), out var assets)) return null;
            return new AssetBundle { name = Path.GetFileName(path), _assets = assets };
        }

        public string[] GetAllAssetNames() => _assets.Keys.Select(k => k.ToLowerInvariant()).ToArray();
        public bool Contains(string name) => _assets.ContainsKey(name);
        public T LoadAsset<T>(string name) where T : Object => _assets.TryGetValue(name, out var a) ? a as T : null;
        public Object LoadAsset(string name) => _assets.TryGetValue(name, out var a) ? a : null;
        public void Unload(bool unloadAllLoadedObjects) => Destroy(this);
    }
}
