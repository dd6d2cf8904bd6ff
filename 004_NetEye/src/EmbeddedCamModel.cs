/*
 * Makes the two-part camera model, a fixed body and a head that pans and tilts, either from the
 * Classic mesh split by GlbLoader or from boxes built in code. Both paths fill a
 * VanillaCamAssets.Parts with meshes, materials, the head's local position and bounds covering
 * body and head together. Build returns null when GlbLoader has no Classic split; the procedural
 * path always returns a model. Boxes and Shifted make the new meshes both paths use.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NetEye
{
    // The camera model shipped with the mod (NetEye_Models/classic.glb, mount and head split), and
    // the procedural model built in code when no model is available.
    internal static class EmbeddedCamModel
    {
        // Mount becomes the body; the head is re-centred on the joint so it pans and tilts about it.
        public static VanillaCamAssets.Parts Build()
        {
            // Returns null when no Classic split is found, so the caller can fall back to
            // BuildProcedural.
            if (!GlbLoader.TryGetSplit("Classic", out Mesh mount, out Mesh head, out Vector3 joint,
                    out Texture2D tex, out Texture2D nrm, out Vector3 size, out Vector3 center))
                return null;
            var p = new VanillaCamAssets.Parts { Source = "embedded", Body = mount, HasHead = true };
            // Moving the head by -joint puts the joint at its origin; placing it at HeadLocalPos =
            // joint puts every vertex back where the file had it, e.g. a vertex at joint + (0, 0,
            // 0.1) is stored at (0, 0, 0.1).
            p.Head = Shifted(head, -joint);
            p.HeadLocalPos = joint;
            p.BodyMat = NetEyeCamera.MakeLit(null, Color.white, 0.25f, 0f, Color.black, false);
            if (tex != null)
            {
                // The texture goes to whichever of _BaseMap or _MainTex the shader has, so either
                // shader naming works.
                if (p.BodyMat.HasProperty("_BaseMap")) p.BodyMat.SetTexture("_BaseMap", tex);
                if (p.BodyMat.HasProperty("_MainTex")) p.BodyMat.SetTexture("_MainTex", tex);
            }
            // The _NORMALMAP keyword is what makes the shader sample _BumpMap.
            if (nrm != null && p.BodyMat.HasProperty("_BumpMap")) { p.BodyMat.SetTexture("_BumpMap", nrm); p.BodyMat.EnableKeyword("_NORMALMAP"); }
            // Body and head share one material instance.
            p.HeadMat = p.BodyMat;
            // Bounds of the body plus the head placed at the joint, in the model's local space.
            p.CombinedLocalBounds = VanillaCamAssets.Encapsulate(mount.bounds, Matrix4x4.Translate(joint), p.Head.bounds);
            return p;
        }

        // A wall mount (plate and arm) and a boxy head with its lens on +Z, in the proportions of
        // the game's camera, so the game-mesh fixture layout fits it.
        public static VanillaCamAssets.Parts BuildProcedural()
        {
            // The plate is 0.016 deep and centred at z 0.008, so its back lies at z 0; the arm
            // spans z 0.015 to 0.205.
            var body = Boxes("NetEye_ProcBody",
                (new Vector3(0f, 0.07f, 0.008f), new Vector3(0.17f, 0.30f, 0.016f)),
                (new Vector3(0f, 0.10f, 0.11f), new Vector3(0.04f, 0.04f, 0.19f)));
            // The housing spans z -0.11 to 0.15; the lens box, 0.02 deep at z 0.15, sticks out
            // 0.01 past its front.
            var head = Boxes("NetEye_ProcHead",
                (new Vector3(0f, -0.03f, 0.02f), new Vector3(0.11f, 0.10f, 0.26f)),
                (new Vector3(0f, -0.04f, 0.15f), new Vector3(0.07f, 0.07f, 0.02f)));
            var p = new VanillaCamAssets.Parts
            {
                Source = "procedural",
                Body = body,
                Head = head,
                HasHead = true,
                HeadLocalPos = new Vector3(0f, 0.13f, 0.216f),
                BodyMat = NetEyeCamera.MakeLit(null, NetEyeCamera.ColMount, 0.30f, 0.2f, Color.black, false),
                HeadMat = NetEyeCamera.MakeLit(null, NetEyeCamera.ColHousing, 0.35f, 0f, Color.black, false),
            };
            p.ApplyGameMeshLayout();
            // Reads HeadLocalPos after ApplyGameMeshLayout, so the bounds use whatever position
            // the layout leaves.
            p.CombinedLocalBounds = VanillaCamAssets.Encapsulate(body.bounds, Matrix4x4.Translate(p.HeadLocalPos), head.bounds);
            return p;
        }

        private static Mesh Boxes(string name, params (Vector3 c, Vector3 s)[] boxes)
        {
            var v = new List<Vector3>();
            var tri = new List<int>();
            foreach (var (c, s) in boxes)
            {
                // Offset of this box's first corner, so each box's triangles index only its own
                // eight corners.
                int b = v.Count;
                Vector3 h = s * 0.5f;
                for (int i = 0; i < 8; i++)
                    v.Add(c + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
                // Twelve triangles, two for each of the six faces, as indexes into the eight
                // corners.
                int[] faces = { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
                foreach (int f in faces) tri.Add(b + f);
            }
            var m = new Mesh { name = name, vertices = v.ToArray(), triangles = tri.ToArray() };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        private static Mesh Shifted(Mesh src, Vector3 by)
        {
            var v = src.vertices;
            var moved = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++) moved[i] = v[i] + by;
            // Vertices are set before triangles, so the triangle indexes are checked against the
            // full vertex array; normals are copied as they are because a translation does not
            // change them.
            var m = new Mesh { name = src.name, vertices = moved, uv = src.uv, normals = src.normals, triangles = src.triangles };
            m.RecalculateBounds();
            return m;
        }
    }
}
