using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace NetEye
{
    // Supplies the security-camera meshes and materials: embedded model, the game's own meshes, or a procedural fallback.
    internal static class VanillaCamAssets
    {
        private const string HeadName = "SM_Prop_Security_Camera_Head_01";

        /// <summary>
        /// Every kind maps to the same body mesh name, so all kinds share one cached Parts.
        /// </summary>
        private static string BodyNameFor(string kind)
        { return "SM_Prop_Security_Camera_01"; }

        // -------- lifecycle --------
        // embedded model cache and the time of its next build attempt after a failure
        private static Parts _embedded;
        private static float  _embeddedRetryAt;

        private static Parts _runtime;


        // throttles the runtime lookup after a failed attempt; Invalidate() clears the cached runtime parts
        private static float _runtimeRetryAt;
        private const  float RuntimeRetrySec = 10f;

        /// <summary>
        /// Only the runtime cache is reset. Clearing the timer lets the next Get search at once
        /// instead of waiting out a pending retry.
        /// </summary>
        public static void Invalidate() { _runtime = null; _runtimeRetryAt = 0f; }

        // -------- public API --------

        private static Parts _procedural;   // fallback built locally

        // Load order: embedded model > the game's own meshes (prefab, then mesh-only).
        public static Parts Get(string kind)   // kind ignored
        {
            // 0. embedded model
            if (_embedded != null && !_embedded.Alive()) { _embedded = null; }
            // Both retry timers use realtimeSinceStartup, so pausing or timeScale does not stretch
            // the wait. Embedded failures wait 60 s; runtime failures wait RuntimeRetrySec.
            if (_embedded == null && Time.realtimeSinceStartup >= _embeddedRetryAt)
            {
                try { _embedded = EmbeddedCamModel.Build(); }
                catch (Exception e)
                {
                    if (NetEyeMod.S_Dbg) MelonLogger.Warning("[NetEye] Embedded camera model failed: " + e.Message);
                    _embedded = null;
                }
                // This also runs when Build returns null without throwing.
                if (_embedded == null) _embeddedRetryAt = Time.realtimeSinceStartup + 60f;   // failed: retry in ~1 min
            }
            // While the embedded model is alive, the runtime cache and its timer are never
            // touched.
            if (_embedded != null) return _embedded;

            // 1. the game's own camera meshes. Cached until they are destroyed.
            if (_runtime != null && !_runtime.Alive()) { _runtime = null; }
            if (_runtime != null) return _runtime;
            if (Time.realtimeSinceStartup < _runtimeRetryAt) return null;   // last attempt failed: don't hammer TryFind (FindObjectsOfTypeAll sweeps every Mesh) every frame

            Parts p = null;
            try { p = TryFind(BodyNameFor(kind)); }
            catch (Exception e) { if (NetEyeMod.S_Dbg) MelonLogger.Warning("[NetEye] VanillaCamAssets.Get(" + kind + ") failed: " + e.Message); }
            if (p != null) _runtime = p;   // cache
            else _runtimeRetryAt = Time.realtimeSinceStartup + RuntimeRetrySec;   // scene not loaded / meshes not resident yet — try again soon
            return p;
        }

        // procedural fallback — cached; null ⇒ build failed.
        public static Parts GetProcedural()
        {
            // A failed build leaves _procedural null, so every later call builds again with no
            // delay.
            if (_procedural != null && !_procedural.Alive()) _procedural = null;
            if (_procedural != null) return _procedural;
            try { _procedural = EmbeddedCamModel.BuildProcedural(); }
            catch (Exception e) { if (NetEyeMod.S_Dbg) MelonLogger.Warning("[NetEye] Procedural camera model failed: " + e.Message); }
            return _procedural;
        }

        internal sealed class Parts
        {
            public Mesh     Body;
            public Material BodyMat;
            public Material[] BodyMats;      // per-submaterial materials, or null for single-material variants

            public Mesh     Head;            // null ⇒ body-only
            public Material HeadMat;
            public Material[] HeadMats;
            public bool  HasHead;
            /// <summary>
            /// The identity defaults leave a body-only Parts with a neutral head pose.
            /// </summary>
            public Vector3 HeadLocalPos = Vector3.zero;
            public Quaternion HeadLocalRot = Quaternion.identity;
            public Vector3 HeadLocalScale = Vector3.one;
            public string Source = "?";

            // body + head bounds in body-local space
            public Bounds  CombinedLocalBounds;
            // fixture layout on the camera body
            public Vector3[] ScrewPts;
            public bool   HasLensLayout;
            public Vector3 LensCenter;
            public float  LensDia;
            public Vector3 LedPos;

            // Fixed layout measured on the game's camera mesh.
            public void ApplyGameMeshLayout()
            {
                // Offsets are in the game body mesh's local units and only fit that mesh, which is
                // why both game-mesh paths apply them.
                ScrewPts = new[]
                {
                    new Vector3(-0.068f, -0.060f, 0.016f),
                    new Vector3( 0.068f, -0.060f, 0.016f),
                    new Vector3(-0.068f,  0.198f, 0.016f),
                    new Vector3( 0.068f,  0.198f, 0.016f),
                };
                HasLensLayout = true;
                LensCenter = new Vector3(0f, 0.0405f, 0.2595f);
                LensDia    = 0.064f;
                LedPos     = new Vector3(0.051f, 0.010f, 0.2635f);
            }

            public bool Alive()
            {
                try
                { if (Body == null) return false;                       // mesh destroyed
                  if (HasHead && Head == null) return false;
                  // A Parts with neither BodyMat nor a non-empty BodyMats counts as dead, so Get
                  // drops it and searches again. This covers a body renderer with no materials, or
                  // a mesh-only result whose MakeLit call threw.
                  if (BodyMat == null && (BodyMats == null || BodyMats.Length == 0)) return false; }
                catch { return false; }   // enumerating a destroyed Il2Cpp array throws — not alive
                return true;
            }
        }

        // -------- runtime asset extraction: vanilla camera meshes --------

        // Looks for the body mesh on a placed camera's MeshFilter, then the head mesh under the same root;
        // falls back to a mesh-only lookup when no such renderer is found.
        private static Parts TryFind(string bodyName)
        {
            Il2CppArrayBase<MeshFilter> mfs = Resources.FindObjectsOfTypeAll<MeshFilter>();
            MeshFilter bodyMf = null;
            if (mfs != null)
            {
                for (int i = 0; i < mfs.Length; i++)
                {
                    MeshFilter mf = mfs[i]; if (mf == null) continue;
                    Mesh me = mf.sharedMesh; if (me == null) continue;
                    // The first match wins. FindObjectsOfTypeAll also returns inactive objects and
                    // prefab assets, so this filter need not be in the scene.
                    if (me.name == bodyName) { bodyMf = mf; break; }
                }
            }
            if (bodyMf == null || bodyMf.sharedMesh == null) return TryFindMeshesOnly(bodyName);   // no placed camera renderer: look up the meshes by name

            var p = new Parts();
            p.Body = bodyMf.sharedMesh;
            var bodyMr0 = bodyMf.GetComponent<MeshRenderer>();
            if (bodyMr0 != null) { p.BodyMat = bodyMr0.sharedMaterial; p.BodyMats = CopyMats(bodyMr0); }
            p.Source = "prefab";
            p.ApplyGameMeshLayout();
            // Starts as the body's bounds alone; the head's box is added below only when a head is
            // found.
            p.CombinedLocalBounds = p.Body.bounds;
            // the head under bodyMf's transform root; its transform is taken relative to the body.
            Transform bodyRoot = bodyMf.transform;
            while (bodyRoot.parent != null) bodyRoot = bodyRoot.parent;
            MeshFilter headMf = null;
            if (mfs != null)
            {
                for (int i = 0; i < mfs.Length; i++)
                {
                    MeshFilter mf = mfs[i]; if (mf == null) continue;
                    Mesh m = mf.sharedMesh; if (m == null || m.name != HeadName) continue;
                    // The head must sit in the same hierarchy as the body found above. Otherwise
                    // it could be paired with a head from another camera, giving a meaningless
                    // relative transform.
                    if (!IsUnder(mf.transform, bodyRoot)) continue;
                    headMf = mf; break;
                }
            }
            if (headMf != null && headMf.sharedMesh != null)
            {
                p.Head = headMf.sharedMesh;
                MeshRenderer headMr = headMf.GetComponent<MeshRenderer>();
                if (headMr != null) { p.HeadMat = headMr.sharedMaterial; p.HeadMats = CopyMats(headMr); }
                // Body worldToLocal times head localToWorld maps head-local points into body-local
                // space. Any scale on the body transform therefore ends up in the head's pose.
                Matrix4x4 rel = bodyMf.transform.worldToLocalMatrix * headMf.transform.localToWorldMatrix;   // head-local → body-local
                p.HeadLocalPos   = rel.GetColumn(3);
                p.HeadLocalRot   = QuatFromMatrix(rel);
                // The scale is the length of each basis column, so it is never negative and a
                // mirrored axis comes out positive.
                p.HeadLocalScale = new Vector3(rel.GetColumn(0).magnitude, rel.GetColumn(1).magnitude, rel.GetColumn(2).magnitude);
                p.HasHead = true;
                p.CombinedLocalBounds = Encapsulate(p.CombinedLocalBounds, rel, p.Head.bounds);
            }

            // debug dump (runs once, then the result is cached)
            if (NetEyeMod.S_Dbg)
            {
                Vector3 hr = p.HeadLocalRot.eulerAngles;
                string hb = p.Head != null ? p.Head.bounds.center.ToString("F3") + "/" + p.Head.bounds.size.ToString("F3") : "none";
                MelonLogger.Msg($"[NetEye] Vanilla cam via prefab: body={bodyName} head={p.HasHead} | " +
                                $"bodyB c={p.Body.bounds.center.ToString("F3")} s={p.Body.bounds.size.ToString("F3")} | " +
                                $"combB c={p.CombinedLocalBounds.center.ToString("F3")} s={p.CombinedLocalBounds.size.ToString("F3")} | " +
                                $"headPos={p.HeadLocalPos.ToString("F3")} headRot={hr.ToString("F1")} headScl={p.HeadLocalScale.ToString("F3")} headB={hb}");
            }
            return p;
        }

        // Fallback: meshes found by name only; materials are built locally and the head sits at a known position.
        private static Parts TryFindMeshesOnly(string bodyName)
        {
            FindMeshesByName(bodyName, HeadName, out Mesh ma, out Mesh mb);
            // Returning null makes Get arm the retry timer. A missing head alone is allowed and
            // yields a body-only Parts.
            if (ma == null) { if (NetEyeMod.S_Dbg) MelonLogger.Warning("[NetEye] Vanilla cam mesh '" + bodyName + "' not resident yet -- will retry."); return null; }
            var p = new Parts();
            p.Body = ma;
            p.Source = "mesh-only";
            p.ApplyGameMeshLayout();
            p.CombinedLocalBounds = ma.bounds;
            try { p.BodyMat = NetEyeCamera.MakeLit(null, NetEyeCamera.ColMount, 0.30f, 0.2f, Color.black, false); } catch { }
            if (mb != null)
            {
                p.Head = mb; p.HasHead = true;
                p.HeadLocalPos = KnownHeadPos; p.HeadLocalRot = Quaternion.identity; p.HeadLocalScale = Vector3.one;
                try { p.HeadMat = NetEyeCamera.MakeLit(null, NetEyeCamera.ColHousing, 0.35f, 0f, Color.black, false); } catch { }
                // The same TRS as the head pose above, so the bounds match where the head is
                // drawn.
                p.CombinedLocalBounds = Encapsulate(ma.bounds, Matrix4x4.TRS(KnownHeadPos, Quaternion.identity, Vector3.one), mb.bounds);
            }
            if (NetEyeMod.S_Dbg) MelonLogger.Msg($"[NetEye] Vanilla cam via mesh-only: body={bodyName} head={p.HasHead} headPos={KnownHeadPos.ToString("F3")} (built materials)");
            return p;
        }

        // Copies the renderer's shared materials. Null ⇒ single material or not copyable.
        private static Material[] CopyMats(MeshRenderer mr)
        {
            try
            {
                Il2CppReferenceArray<Material> m = mr.sharedMaterials;
                // Zero or one material returns null, and the caller keeps sharedMaterial in
                // BodyMat. With zero materials both stay null and Alive rejects the Parts.
                if (m == null || m.Length <= 1) return null;       // single-material: the single-material field is used
                var arr = new Material[m.Length];
                for (int i = 0; i < m.Length; i++) arr[i] = m[i];
                return arr;
            }
            catch { return null; }
        }

        private static void FindMeshesByName(string a, string b, out Mesh ma, out Mesh mb)
        {
            ma = null; mb = null;
            try
            {
                Il2CppArrayBase<Mesh> ms = Resources.FindObjectsOfTypeAll<Mesh>();
                if (ms == null) return;
                // The loop stops once both names are found; each takes its first match.
                for (int i = 0; i < ms.Length && (ma == null || mb == null); i++)
                {
                    Mesh m = ms[i]; if (m == null) continue;
                    string n = m.name;
                    if (ma == null && n == a) ma = m;
                    else if (mb == null && n == b) mb = m;
                }
            }
            catch { }
        }

        private static bool IsUnder(Transform t, Transform root)
        {
            for (Transform x = t; x != null; x = x.parent) if (x == root) return true;
            return false;
        }

        // rotation from the matrix columns: third column = +Z (look), second = +Y (up).
        private static Quaternion QuatFromMatrix(Matrix4x4 m)
        {
            Vector3 z = m.GetColumn(2), y = m.GetColumn(1);
            // A collapsed axis, such as zero scale, gives no direction, so identity is returned
            // instead of a LookRotation of a zero vector.
            if (z.sqrMagnitude < 1e-12f || y.sqrMagnitude < 1e-12f) return Quaternion.identity;
            return Quaternion.LookRotation(z.normalized, y.normalized);
        }

        // Folds a child's bounds into the parent's frame by transforming its 8 corners via rel.
        internal static Bounds Encapsulate(Bounds bodyB, Matrix4x4 rel, Bounds childB)
        {
            Bounds n = bodyB;
            Vector3 c = childB.center, e = childB.extents;
            // Three nested ±1 loops give the 2×2×2 = 8 corners. For example, center 0 with extents
            // (1,2,3) gives (±1,±2,±3). Transforming every corner keeps a rotated child fully
            // inside the axis-aligned result, which starts from bodyB and so also holds the body.
            for (int a = -1; a <= 1; a += 2)
                for (int b = -1; b <= 1; b += 2)
                    for (int d = -1; d <= 1; d += 2)
                    {
                        Vector3 corner = new Vector3(c.x + a * e.x, c.y + b * e.y, c.z + d * e.z);
                        // MultiplyPoint3x4 skips the projective row, which is enough for the
                        // affine matrices passed here.
                        n.Encapsulate(rel.MultiplyPoint3x4(corner));
                    }
            return n;
        }

        // Head position relative to the body, used by the mesh-only fallback.
        private static readonly Vector3 KnownHeadPos = new Vector3(0f, 0.13f, 0.216f);
    }
}
