// Stand-in for Unity's meshes and renderers: Mesh, MeshFilter, Renderer, MeshRenderer, LODGroup, particles, Graphics.DrawMesh (no drawing).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public struct SubMeshDescriptor
    {
        public Bounds bounds { get; set; }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
    }
}

namespace UnityEngine
{
    public partial class Mesh : Object
    {
        private readonly List<SubMeshDescriptor> _subMeshes = new();
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; }
        public Color[] colors { get; set; }
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        public int subMeshCount => System.Math.Max(1, _subMeshes.Count);
        public SubMeshDescriptor GetSubMesh(int index) => index < _subMeshes.Count ? _subMeshes[index] : new SubMeshDescriptor { bounds = bounds };
        public void SetSubMesh(int index, SubMeshDescriptor desc) { while (_subMeshes.Count <= index) _subMeshes.Add(default); _subMeshes[index] = desc; }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Returns the shared mesh itself in this stub, unlike Unity, where reading mesh gives the
        /// filter its own copy of the mesh on first access.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public partial class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = value ?? new Material[0]; }
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }
        /// <summary>
        /// Returns the first shared material in this stub, unlike Unity, where reading material
        /// gives the renderer its own copy, so changes here affect every user of that material.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool isPartOfStaticBatch { get; set; }
        /// <summary>World bounds of the mesh on the same object (empty at the position without one).</summary>
        public virtual Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var b = new Bounds(transform.TransformPoint(mesh.bounds.center), Vector3.zero);
                b.Encapsulate(transform.TransformPoint(mesh.bounds.min)); b.Encapsulate(transform.TransformPoint(mesh.bounds.max));
                return b;
            }
        }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class LOD
    {
        public LOD() { }
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
        public float screenRelativeTransitionHeight { get; set; }
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Renderer> renderers { get; set; }
    }

    public partial class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<LOD> GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = lods;
    }

    public partial class ParticleSystem : Component { }
    public partial class ParticleSystemRenderer : Renderer { }
    public partial class MaterialPropertyBlock { }

    public static partial class Graphics
    {
        /// <summary>Draws nothing: there is no renderer; the call is counted for the frame it was made in.</summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows)
        {
            if (Time.frameCount != _frame) { _frame = Time.frameCount; DrawMeshCalls = 0; }
            DrawMeshCalls++;
        }
        private static int _frame;
        /// <summary>DrawMesh calls in the current frame.</summary>
        public static int DrawMeshCalls { get; private set; }
    }
}
