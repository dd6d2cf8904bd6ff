using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace TalmeMex;

/// <summary>
/// Props the car shoves aside. Anything with a name from the list is knocked over when the
/// car hits it fast enough. Loose props that carry their own rigidbody just fall, and
/// hydrants spray while they do. Merged city scenery is different: its meshes may have been
/// merged into a shared mesh or a static batch. Those are split back out: the merged mesh
/// is hidden and the prop's own renderers are switched back on, static batched parts are
/// drawn by hand so they follow the falling prop, and the prop gets a rigidbody of its own.
/// </summary>
internal static class Knockables
{
    /// <summary>How a prop falls when it is hit.</summary>
    private sealed class Kind
    {
        public string Name;
        /// <summary>kg given to the falling body. Zero keeps the body's own mass.</summary>
        public float Mass;
        /// <summary>Slowest it's hit that still puts it down, before the settings multiplier.</summary>
        public float MinKmh;
        public float CarKeep; // share of the car's speed left after hitting it
        public float Topple;  // spin about the sideways axis while it falls
        public bool Hydrant;
        /// <summary>The prop already has its own rigidbody and falls as that body. The rest
        /// are scenery without one, found by walking up from the collider that was hit.</summary>
        public bool OwnBody;
    }

    /// <summary>
    /// Match takes the first entry whose name fits, so the order only matters if two names could
    /// fit the same object.
    /// </summary>
    private static readonly Kind[] Kinds =
    {
        new() { Name = "StreetLight", Mass = 160, MinKmh = 15, CarKeep = 0.85f, Topple = 2.2f },
        new() { Name = "Lamp post", Mass = 120, MinKmh = 12, CarKeep = 0.88f, Topple = 2.4f },
        new() { Name = "TrafficLightTower", Mass = 300, MinKmh = 15, CarKeep = 0.78f, Topple = 1.6f },
        new() { Name = "TrafficLightTower_DoubleArm", Mass = 380, MinKmh = 15, CarKeep = 0.75f, Topple = 1.4f },
        new() { Name = "Fire hydrant", Mass = 70, MinKmh = 12, CarKeep = 0.9f, Topple = 4f, Hydrant = true },
        new() { Name = "Mailbox", Mass = 25, MinKmh = 10, CarKeep = 0.97f, Topple = 5f },
        new() { Name = "OutdoorBench", Mass = 60, MinKmh = 10, CarKeep = 0.93f, Topple = 3f },
        new() { Name = "PayPhone", Mass = 90, MinKmh = 12, CarKeep = 0.9f, Topple = 3f },
        new() { Name = "Rubbish bin", Mass = 30, MinKmh = 10, CarKeep = 0.96f, Topple = 4f },
        new() { Name = "WoodPlanter", Mass = 80, MinKmh = 12, CarKeep = 0.9f, Topple = 3f },
        new() { Name = "VMS Board", Mass = 250, MinKmh = 15, CarKeep = 0.8f, Topple = 1.8f },
        new() { Name = "WoodFence", Mass = 40, MinKmh = 10, CarKeep = 0.95f, Topple = 3f },
        new() { Name = "Fence1", Mass = 30, MinKmh = 10, CarKeep = 0.96f, Topple = 3f },
        new() { Name = "Fence2", Mass = 30, MinKmh = 10, CarKeep = 0.96f, Topple = 3f },
        new() { Name = "ChainLinkFence_2m", Mass = 50, MinKmh = 10, CarKeep = 0.93f, Topple = 2.5f },
        new() { Name = "OutdoorFence", Mass = 45, MinKmh = 10, CarKeep = 0.94f, Topple = 3f },
        new() { Name = "ChainLinkFence_4m", Mass = 80, MinKmh = 12, CarKeep = 0.9f, Topple = 2f },
        new() { Name = "Road safety barrier", Mass = 40, MinKmh = 10, CarKeep = 0.95f, Topple = 3f },
        new() { Name = "Outdoor chair", Mass = 10, MinKmh = 10, CarKeep = 0.99f, Topple = 6f },
        new() { Name = "Round Outdoor Table", Mass = 25, MinKmh = 10, CarKeep = 0.97f, Topple = 4f },
        new() { Name = "Shrub", Mass = 20, MinKmh = 10, CarKeep = 0.97f, Topple = 3f },
        new() { Name = "Shrub with base", Mass = 35, MinKmh = 10, CarKeep = 0.95f, Topple = 3f },
        new() { Name = "Dumpster", Mass = 300, MinKmh = 15, CarKeep = 0.78f, Topple = 1f },
        new() { Name = "Bollard_Black", Mass = 60, MinKmh = 12, CarKeep = 0.9f, Topple = 3f },
        new() { Name = "Bollard_Yellow", Mass = 60, MinKmh = 12, CarKeep = 0.9f, Topple = 3f },
        new() { Name = "Bus Stop", Mass = 350, MinKmh = 15, CarKeep = 0.75f, Topple = 1.2f },
        new() { Name = "Mooring Bollard", Mass = 150, MinKmh = 15, CarKeep = 0.85f, Topple = 2f },
        // Loose props that already carry their own rigidbody and keep its mass.
        new() { Name = "Trash Can Prop", OwnBody = true, MinKmh = 10, CarKeep = 0.97f, Topple = 5f },
        new() { Name = "Wood Crate Prop", OwnBody = true, MinKmh = 10, CarKeep = 0.96f, Topple = 4f },
        new() { Name = "Traffic cone Prop", OwnBody = true, MinKmh = 10, CarKeep = 0.99f, Topple = 6f },
        new() { Name = "Post box Prop", OwnBody = true, MinKmh = 10, CarKeep = 0.95f, Topple = 4f },
        new() { Name = "Gas Bottle Prop", OwnBody = true, MinKmh = 10, CarKeep = 0.98f, Topple = 5f },
        new() { Name = "Liquid Drum Prop", OwnBody = true, MinKmh = 10, CarKeep = 0.95f, Topple = 4f },
        new() { Name = "Pallet Prop", OwnBody = true, MinKmh = 10, CarKeep = 0.97f, Topple = 4f },
        new() { Name = "Wheelchair Prop", OwnBody = true, MinKmh = 10, CarKeep = 0.98f, Topple = 5f },
        new() { Name = "Vending Machine", OwnBody = true, MinKmh = 15, CarKeep = 0.85f, Topple = 2f },
        new() { Name = "ATM", OwnBody = true, MinKmh = 15, CarKeep = 0.85f, Topple = 2f },
    };

    /// <summary>Strips the trailing ".1", "(2)" and plain "2" Unity and the scene tools
    /// give copies, so "WoodFence" can be found again from "WoodFence (1)".</summary>
    private static readonly Regex CopySuffix = new(@"(\s*\(\d+\)|\.\d+|\d+)$", RegexOptions.Compiled);

    /// <summary>Collider to root, answered once per collider so the hot path during a
    /// knock is a dictionary read and never a string. Most entries are misses: roads and
    /// buildings.</summary>
    private static readonly Dictionary<int, Transform> RootOf = new();
    private static readonly Dictionary<int, Kind> KindOf = new();
    /// <summary>
    /// A root goes in when it is knocked and leaves only on Reset, so each prop falls at most once
    /// and later hits on it are ignored.
    /// </summary>
    private static readonly HashSet<int> KnockedRoots = new();
    /// <summary>Whether a root can fall, worked out once per root.</summary>
    private static readonly Dictionary<int, bool> FallCache = new();

    /// <summary>Knocked props whose static batched parts are drawn by hand each frame.</summary>
    private static readonly List<Knocked> Drawn = new();
    private static bool _drawFailed;

    /// <summary>A static batched part of a knocked prop and where it was when it was hit.</summary>
    private sealed class Piece
    {
        public Transform T;
        public Mesh Mesh; // imported geometry, shared, never cloned
        public int FirstSubMesh; // the part's first submesh in the shared mesh
        public Material[] Materials;
        /// <summary>
        /// Static batched vertices are already in world space, so multiplying by this and then by
        /// the current localToWorld moves them by exactly how far the transform has moved since the
        /// knock.
        /// </summary>
        public Matrix4x4 WorldToLocalAtKnock;
        public int Layer;
        public ShadowCastingMode Shadows;
    }

    private sealed class Knocked
    {
        public Transform Root;
        public readonly List<Piece> Pieces = new();
    }

    /// <summary>
    /// Every cache here is keyed by instance id or holds scene objects, so they are all emptied
    /// together.
    /// </summary>
    public static void Reset()
    {
        RootOf.Clear();
        KindOf.Clear();
        KnockedRoots.Clear();
        FallCache.Clear();
        Drawn.Clear();
    }

    public static bool TryKnock(Collider col, Vector3 carVel, Vector3 point, float kmh, out float carKeep)
    {
        // 1 means the car keeps all its speed when nothing falls.
        carKeep = 1f;
        Transform root = Classify(col, out Kind kind);
        if (root == null || KnockedRoots.Contains(root.GetInstanceID()))
        {
            return false;
        }
        // Example: MinKmh 15 with a multiplier of 1.5 needs at least 22.5 km/h.
        if (kmh < kind.MinKmh * DriftMod.Cfg.KnockSpeedMultiplier.Value)
        {
            return false;
        }
        // Scenery without its own body only falls when its meshes can be split back out.
        if (!kind.OwnBody && !CanFall(root))
        {
            return false;
        }

        // Marked before Knock runs, so the prop is not tried again even if Knock throws partway.
        KnockedRoots.Add(root.GetInstanceID());
        Vector3 origin = root.position; // where the prop stood before it starts to fall
        Knock(root, kind, carVel, point);
        if (kind.Hydrant)
        {
            Hydrant.Spray(origin, DriftMod.Cfg.HydrantSeconds.Value);
        }

        DriftMod.Log.Msg($"Knocked over {root.name} at {kmh:0} km/h.");
        carKeep = kind.CarKeep;
        return true;
    }

    private static Transform Classify(Collider col, out Kind kind)
    {
        int id = col.GetInstanceID();
        if (RootOf.TryGetValue(id, out Transform root))
        {
            // A cached miss is stored as null, so the caller's null check on the root also covers
            // a null kind.
            kind = root != null ? KindOf[root.GetInstanceID()] : null;
            return root;
        }

        kind = null;
        Transform r = null;
        Rigidbody rb = col.attachedRigidbody;
        // Trigger colliders never count. A collider on a rigidbody counts only when that body's
        // own name is an OwnBody kind, and scenery kinds are looked for only on colliders without
        // a body.
        if (rb != null && !col.isTrigger)
        {
            // Loose props carry their own rigidbody, named after the prop.
            Kind k = Match(rb.name);
            if (k != null && k.OwnBody)
            {
                kind = k;
                r = rb.transform;
            }
        }
        else if (rb == null && !col.isTrigger)
        {
            Transform t = col.transform;
            // Checks the collider's own object and up to five ancestors; the nearest scenery name
            // wins.
            for (int i = 0; t != null && i < 6; i++, t = t.parent)
            {
                kind = Match(t.name);
                if (kind != null && !kind.OwnBody)
                {
                    r = t;
                    break;
                }
                // Cleared so an OwnBody match on this level isn't returned if the walk ends
                // without a scenery hit.
                kind = null;
            }
        }

        // Misses are cached too, so each collider's names are matched only once.
        RootOf[id] = r;
        if (r != null)
        {
            KindOf[r.GetInstanceID()] = kind;
        }
        return r;
    }

    /// <summary>Finds the kind whose name is the given one, with or without its copy suffix.</summary>
    private static Kind Match(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }
        string stripped = CopySuffix.Replace(name, "");
        for (int i = 0; i < Kinds.Length; i++)
        {
            // The unstripped name is compared as well because the suffix rule also eats digits
            // that belong to a kind's name: "Fence1" strips to "Fence".
            if (Kinds[i].Name == name || Kinds[i].Name == stripped)
            {
                return Kinds[i];
            }
        }
        return null;
    }

    private static void Knock(Transform root, Kind kind, Vector3 carVel, Vector3 point)
    {
        var knocked = new Knocked { Root = root };
        // Already fallen children are moved out before the body is added, or they would fall with
        // this one.
        DetachKnockedChildren(root);
        Unmerge(root);
        TakeOverStaticBatched(root, knocked);
        if (knocked.Pieces.Count > 0)
        {
            Drawn.Add(knocked);
        }

        // Inactive children are included, and trigger mesh colliders are left non-convex.
        foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
        {
            // A non-kinematic body needs convex mesh colliders.
            MeshCollider mc = c.TryCast<MeshCollider>();
            if (mc != null && !mc.convex && !mc.isTrigger)
            {
                mc.convex = true;
            }
        }

        // Loose props reuse their own body, scenery gets a new one.
        Rigidbody rb = kind.OwnBody ? root.GetComponent<Rigidbody>() : null;
        if (rb == null)
        {
            rb = root.gameObject.AddComponent<Rigidbody>();
        }
        rb.isKinematic = false;
        // Loose props keep their own mass, scenery gets the one from its kind.
        if (kind.Mass > 0)
        {
            rb.mass = kind.Mass;
        }
        rb.interpolation = RigidbodyInterpolation.Interpolate;
        rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        // Caps how fast the body is pushed out when its new convex colliders start overlapping the
        // ground or neighbours.
        rb.maxDepenetrationVelocity = 3f;

        Vector3 push = Vector3.ProjectOnPlane(carVel, Vector3.up);
        // Speeds of 0.1 or less give no usable direction, so the prop's forward is used instead.
        Vector3 toward = push.sqrMagnitude > 0.01f ? push.normalized : root.forward;
        // Light props (under 60 kg) are thrown harder and higher than heavy ones.
        bool light = rb.mass < 60f;
        // Example: push of 20, light prop: 23 along the push and min(5, 3.6) = 3.6 up; heavy prop:
        // 15 along and min(3, 1.6) = 1.6 up.
        rb.velocity = push * (light ? 1.15f : 0.75f)
            + Vector3.up * Mathf.Min(light ? 5f : 3f, push.magnitude * (light ? 0.18f : 0.08f));
        // Spins about the horizontal axis across the push direction, so the prop tips over instead
        // of sliding.
        rb.angularVelocity = Vector3.Cross(Vector3.up, toward) * kind.Topple
            + UnityEngine.Random.insideUnitSphere * 0.5f; // so it doesn't tumble on one axis
    }

    /// <summary>Props under this root that were already knocked over are moved out from
    /// under it first, keeping their world position, so they don't fall along with it.</summary>
    private static void DetachKnockedChildren(Transform root)
    {
        // Includes inactive children; the root's own body is skipped below.
        Il2CppArrayBase<Rigidbody> others = root.GetComponentsInChildren<Rigidbody>(true);
        for (int i = 0; i < others.Length; i++)
        {
            Rigidbody b = others[i];
            if (b == null || b.transform == root)
            {
                continue;
            }
            if (KnockedRoots.Contains(b.transform.GetInstanceID()))
            {
                // world position is kept so it stays where it was, not where the parent goes
                b.transform.SetParent(root.parent, true);
            }
        }
    }

    /// <summary>Hides the merged "(EMC Merge)" mesh this prop was baked into and switches the
    /// hidden renderers of the knockable props beside it back on.</summary>
    private static void Unmerge(Transform root)
    {
        MeshRenderer merge = FindOwnMerge(root);
        if (merge == null || !merge.enabled)
        {
            return; // never had a merged mesh to split back, or already split
        }
        // FindOwnMerge only returns a renderer when the root has a parent, so parent is set here.
        Transform parent = root.parent;
        // The merged mesh drew every prop baked into it, so once it is hidden all knockable props
        // under this parent must show their own renderers, not only the one hit.
        merge.enabled = false;
        int restored = 0;
        foreach (MeshRenderer sibling in parent.GetComponentsInChildren<MeshRenderer>(true))
        {
            // Static batched renderers are skipped here because TakeOverStaticBatched handles
            // them.
            if (sibling == null || sibling == merge || sibling.enabled ||
                sibling.isPartOfStaticBatch || !sibling.gameObject.activeInHierarchy ||
                !UnderKnockable(sibling.transform))
            {
                continue;
            }
            sibling.enabled = true;
            restored++;
        }
        DriftMod.Log.Msg($"Split merged mesh '{merge.name}' back into {restored} separate part(s).");
    }

    private static bool FullyMergedAway(Transform root)
    {
        // True only when the root has at least one active renderer and every one is switched off.
        int real = 0;
        foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (mr == null || !mr.gameObject.activeInHierarchy)
            {
                continue;
            }
            // A renderer that is on, or a merged mesh under the root itself, means the prop still
            // shows its own geometry.
            if (mr.enabled || mr.name.EndsWith("(EMC Merge)"))
            {
                return false;
            }
            real++;
        }
        return real > 0;
    }

    /// <summary>Finds the merged mesh beside a prop whose own renderers are all switched off:
    /// a sibling "(EMC Merge)" whose name holds the prop's and whose bounds hold its position.</summary>
    private static MeshRenderer FindOwnMerge(Transform root)
    {
        if (!FullyMergedAway(root))
        {
            return null;
        }
        Transform parent = root.parent;
        Kind kind = Match(root.name);
        // The first word of the kind's name, lower case: "TrafficLightTower_DoubleArm" gives
        // "trafficlighttower", "Fire hydrant" gives "fire".
        string key = kind != null ? kind.Name.Split('_', ' ')[0].ToLowerInvariant() : null;
        if (parent == null || string.IsNullOrEmpty(key))
        {
            return null;
        }

        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (!child.name.EndsWith("(EMC Merge)") || !child.name.ToLowerInvariant().Contains(key))
            {
                continue;
            }
            MeshRenderer mr = child.GetComponent<MeshRenderer>();
            if (mr == null)
            {
                continue;
            }
            // The merge mesh for this prop should sit around the empty prop's own position.
            Bounds b = mr.bounds;
            // Grows the size by 0.5, which is 0.25 on each side.
            b.Expand(0.5f);
            if (b.Contains(root.position))
            {
                return mr;
            }
        }
        return null;
    }

    /// <summary>A prop can fall when it still shows its own meshes or when its merged mesh
    /// can be found. Decided once per prop.</summary>
    private static bool CanFall(Transform root)
    {
        int id = root.GetInstanceID();
        if (FallCache.TryGetValue(id, out bool v))
        {
            return v;
        }
        // A prop that still shows its meshes, or has no active renderer at all, can always fall.
        // The answer is kept until Reset.
        v = !FullyMergedAway(root) || FindOwnMerge(root) != null;
        FallCache[id] = v;
        return v;
    }

    private static bool UnderKnockable(Transform t)
    {
        // The prop itself and up to three ancestors.
        for (int i = 0; t != null && i < 4; i++, t = t.parent)
        {
            Kind k = Match(t.name);
            if (k != null && !k.OwnBody)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Static batched renderers draw their part of a combined world-space mesh, so they
    /// can't follow a falling prop. They are switched off, and the parts that were showing
    /// are drawn by hand each frame, moved along with their transform.
    /// </summary>
    private static void TakeOverStaticBatched(Transform root, Knocked k)
    {
        // Every renderer in any LOD level, and separately those in LOD0.
        var fromLods = new HashSet<int>();
        var inLods = new HashSet<int>();
        foreach (LODGroup lod in root.GetComponentsInChildren<LODGroup>(true))
        {
            Il2CppReferenceArray<LOD> lods = lod.GetLODs();
            for (int l = 0; l < lods.Length; l++)
            {
                Il2CppReferenceArray<Renderer> rs = lods[l].renderers;
                if (rs == null)
                {
                    continue;
                }
                for (int i = 0; i < rs.Length; i++)
                {
                    if (rs[i] == null)
                    {
                        continue;
                    }
                    inLods.Add(rs[i].GetInstanceID());
                    if (l == 0)
                    {
                        fromLods.Add(rs[i].GetInstanceID());
                    }
                }
            }
        }
        int skipped = 0;
        foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (mr == null || !mr.isPartOfStaticBatch)
            {
                continue;
            }
            bool standing = mr.enabled && mr.gameObject.activeInHierarchy;
            int id = mr.GetInstanceID();
            // Only showing parts outside any LOD group or in LOD0 are drawn again,
            // the lower LODs are just switched off.
            if (standing && (!inLods.Contains(id) || fromLods.Contains(id)))
            {
                Piece p = MakePiece(mr);
                if (p != null)
                {
                    k.Pieces.Add(p);
                }
                else
                {
                    skipped++; // left visible where it was
                    continue;
                }
            }
            // Hidden and lower LOD parts are switched off too, so only the unmatched parts are
            // still drawn from the old batch.
            mr.enabled = false;
        }
        if (skipped > 0)
        {
            DriftMod.Log.Warning($"{root.name}: {skipped} merged mesh part(s) couldn't be matched, they stay where they were.");
        }
    }

    /// <summary>Which part of the shared mesh belongs to this renderer, and where it's been.</summary>
    private static Piece MakePiece(MeshRenderer mr)
    {
        MeshFilter f = mr.GetComponent<MeshFilter>();
        Mesh m = f != null ? f.sharedMesh : null;
        Il2CppReferenceArray<Material> mats = mr.sharedMaterials;
        // With no mesh or no materials there is nothing to match, and the renderer is left showing
        // where it was.
        if (m == null || mats == null || mats.Length == 0)
        {
            return null;
        }
        // One submesh per material, starting at the returned index.
        int first = FindSubMeshes(m, mats.Length, mr.bounds);
        if (first < 0)
        {
            return null;
        }
        Material[] arr = new Material[mats.Length];
        for (int i = 0; i < mats.Length; i++)
        {
            arr[i] = mats[i];
        }
        return new Piece
        {
            T = mr.transform,
            Mesh = m,
            FirstSubMesh = first,
            Materials = arr,
            WorldToLocalAtKnock = mr.transform.worldToLocalMatrix,
            Layer = mr.gameObject.layer,
            Shadows = mr.shadowCastingMode,
        };
    }

    /// <summary>
    /// Renderers expose one mesh object and a submesh count, never which part a renderer
    /// is allowed to draw. A static batch is exactly those parts in order, so find the
    /// run of submeshes whose bounds add up to this renderer's.
    /// </summary>
    private static int FindSubMeshes(Mesh mesh, int count, Bounds target)
    {
        int n = mesh.subMeshCount;
        // Returns -1 at once when the renderer has more materials than the mesh has submeshes.
        for (int i = 0; i + count <= n; i++)
        {
            Bounds b = mesh.GetSubMesh(i).bounds;
            if (Inside(b, target, 0.02f))
            {
                for (int j = 1; j < count; j++)
                {
                    b.Encapsulate(mesh.GetSubMesh(i + j).bounds);
                }
                // Centres and extents must both match.
                if ((b.center - target.center).sqrMagnitude < 0.0004f &&
                    (b.extents - target.extents).sqrMagnitude < 0.0004f)
                {
                    // 0.0004 is 0.02 squared, the same tolerance that Inside uses.
                    return i;
                }
            }
        }
        return -1;
    }

    private static bool Inside(Bounds inner, Bounds outer, float tol)
    {
        // Each face of inner may lie at most tol outside the matching face of outer.
        Vector3 lo = inner.min - outer.min;
        Vector3 hi = outer.max - inner.max;
        return lo.x > -tol && lo.y > -tol && lo.z > -tol &&
               hi.x > -tol && hi.y > -tol && hi.z > -tol;
    }

    /// <summary>
    /// Draws the hand-drawn parts of knocked props, moved along with their transforms.
    /// Entries are dropped once the prop's root has been destroyed.
    /// </summary>
    public static void Draw()
    {
        if (Drawn.Count == 0)
        {
            return;
        }
        try
        {
            Camera cam = Camera.main;
            // Without a main camera every knocked prop is drawn, however far away it is.
            Vector3 from = cam != null ? cam.transform.position : Vector3.zero;
            // Walks backwards so RemoveAt doesn't skip the next entry.
            for (int k = Drawn.Count - 1; k >= 0; k--)
            {
                Knocked kn = Drawn[k];
                if (kn.Root == null)
                {
                    Drawn.RemoveAt(k);
                    continue;
                }
                // Props more than 250 m from the camera aren't drawn.
                if (cam != null && (kn.Root.position - from).sqrMagnitude > 250f * 250f)
                {
                    continue;
                }
                foreach (Piece p in kn.Pieces)
                {
                    // A destroyed part is skipped, but the prop stays in the list while its root
                    // exists.
                    if (p.T == null)
                    {
                        continue;
                    }
                    // At the moment of the knock this is the identity, so the part is drawn
                    // exactly where the batch had it.
                    Matrix4x4 m = p.T.localToWorldMatrix * p.WorldToLocalAtKnock;
                    for (int si = 0; si < p.Materials.Length; si++)
                    {
                        // Graphics.DrawMesh draws for the current frame only, so Draw has to run
                        // every frame.
                        Graphics.DrawMesh(p.Mesh, m, p.Materials[si], p.Layer, null, p.FirstSubMesh + si,
                            null, p.Shadows, true);
                    }
                }
            }
            _drawFailed = false;
        }
        catch (Exception e)
        {
            // One failure stops the rest of this frame's drawing and the list is kept. A frame
            // that succeeds clears the flag, so the next failure is logged again.
            if (!_drawFailed)
            {
                DriftMod.Log.Error("Drawing knocked props failed (logged once until it works again): " + e);
            }
            _drawFailed = true;
        }
    }
}
