// Stand-in for Unity material properties and keywords: named textures, colours, vectors and floats kept per material.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Material
    {
        private readonly Dictionary<string, object> _props = new();
        private readonly HashSet<string> _keywords = new();

        /// <summary>Names the shader's properties (the stand-in has no shader source to read them from).</summary>
        public void DeclareProperties(params string[] names) { foreach (var n in names) _props.TryAdd(n, null); }
        private void CopyProperties(Material source)
        {
            if (source == null) return;
            foreach (var p in source._props) _props[p.Key] = p.Value;
            _keywords.UnionWith(source._keywords);
        }

        /// <summary>
        /// A name counts as a property once it has been declared or given any Set call. Unity
        /// decides this from the shader alone.
        /// </summary>
        public bool HasProperty(string name) => _props.ContainsKey(name);
        public void SetTexture(string name, Texture value) => _props[name] = value;
        public Texture GetTexture(string name) => _props.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetColor(string name, Color value) => _props[name] = value;
        public Color GetColor(string name) => _props.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetVector(string name, Vector4 value) => _props[name] = value;
        public Vector4 GetVector(string name) => _props.TryGetValue(name, out var v) && v is Vector4 c ? c : default;
        public void SetFloat(string name, float value) => _props[name] = value;
        public float GetFloat(string name) => _props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
        public string[] shaderKeywords { get => _keywords.ToArray(); set { _keywords.Clear(); _keywords.UnionWith(value); } }
    }
}
