/*
 * Reads one binary glTF file from the models folder, parses its JSON chunk with Newtonsoft, and
 * walks the scene's node tree to bake every mesh primitive into world space. While walking, it
 * sorts vertices into a mount bucket and a head bucket by node name. TryParse then joins the
 * buckets into one combined Unity mesh, builds separate mount and head meshes, computes the joint
 * centroid and decodes the embedded base-color and normal PNGs. GetParsed stores the result, or
 * null on any failure, in a static cache, so TryGet and TryGetSplit reuse the same Mesh and
 * Texture2D instances until Invalidate empties the cache. Handedness conversion (X negation,
 * winding swap, V flip) happens only in BuildUnityMesh, so everything upstream works in glTF
 * space.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MelonLoader;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace NetEye
{
    // ===============================================================
    // External GLB model loader + tiny glTF-binary (.glb) parser.
    //
    // Loads classic.glb from the NetEye_Models folder (beside the mod
    // assembly, or Mods/NetEye_Models/) and builds a Unity mesh plus
    // albedo and normal textures. When the file is missing or fails to
    // parse, callers fall back to procedural geometry.
    //
    // Supports: node tree with matrix/TRS transforms, TRIANGLES, the JSON
    // chunk, f32 float vectors, u8/u16/u32 indices, embedded PNG
    // baseColorTexture and normalTexture. Index winding is flipped (CCW
    // glTF -> CW Unity) and vertex X is negated (right-handed ->
    // left-handed).
    // ===============================================================
    internal static class GlbLoader
    {
        /// <summary>
        /// Keyed by model name, and it also holds null for a missing or failed file, so a failure
        /// is not retried on every call until Invalidate clears the entry.
        /// </summary>
        private static readonly Dictionary<string, Parsed> _cache = new Dictionary<string, Parsed>();
        /// <summary>
        /// When true, TryParse runs Decimate with a 120000-triangle budget on the combined arrays
        /// before building the Unity mesh; the mount and head meshes are still built from the
        /// undecimated buckets.
        /// </summary>
        private static bool _decimateModels = false;

        /// <summary>
        /// One parse result shared by every caller; all meshes here use the same Unity-space frame,
        /// so the mount and head meshes line up with the combined Mesh.
        /// </summary>
        private sealed class Parsed
        {
            /// <summary>
            /// Combined mesh: mount vertices first, then head vertices, in one index buffer.
            /// </summary>
            public Mesh Mesh;
            /// <summary>
            /// Base-color texture chosen through the first material, or null.
            /// </summary>
            public Texture2D Tex;
            public Texture2D Nrm;
            /// <summary>
            /// Size and Center come from the combined mesh's recalculated bounds after X negation,
            /// so they are in Unity space.
            /// </summary>
            public Vector3 Size;
            public Vector3 Center;
            // Split geometry: nodes whose name contains "Mount" go to MountMesh,
            // all other geometry (including "Joint" nodes) goes to HeadMesh.
            // HasSplit is false when either of the two meshes is missing.
            public Mesh MountMesh;
            public Mesh HeadMesh;
            public bool HasSplit;
            public Vector3 JointCentroid; // centroid of the joint-node verts, model-mesh (Unity/left-handed) space
        }

        /// <summary>
        /// Makes the next GetParsed call reparse the file from disk; meshes and textures already
        /// handed out are only dropped from the dictionary, so callers holding them keep valid
        /// objects.
        /// </summary>
        public static void Invalidate()
        {
            // Exceptions are swallowed so clearing never throws into the caller.
            try { _cache.Clear(); } catch { }
        }

        /// <summary>
        /// Prefers a NetEye_Models folder next to the mod assembly; otherwise returns
        /// Mods/NetEye_Models under the working directory without checking that it exists, leaving
        /// TryParse to report a missing file.
        /// </summary>
        private static string ModelsDir()
        {
            try
            {
                // Location can be empty for an assembly not loaded from a file; the ?? and the
                // IsNullOrEmpty check send that case to the fallback path.
                string asmDir = Path.GetDirectoryName(typeof(NetEyeMod).Assembly.Location) ?? "";
                if (!string.IsNullOrEmpty(asmDir))
                {
                    string beside = Path.Combine(asmDir, "NetEye_Models");
                    if (Directory.Exists(beside))
                        return beside;
                }
            }
            catch { }

            return Path.Combine(Directory.GetCurrentDirectory(), "Mods", "NetEye_Models");
        }

        private static string FileFor(string kind)
        {
            return Path.Combine(ModelsDir(), "classic.glb");
        }

        /// <summary>
        /// Parses lazily on first use; the constant key means this path only ever creates one cache
        /// entry.
        /// </summary>
        private static Parsed GetParsed()
        {
            var key = "Classic";
            Parsed p;
            if (!_cache.TryGetValue(key, out p))
            {
                p = TryParse(FileFor(key), key);
                // Stored even when TryParse returns null, so later calls return null at once
                // instead of touching the disk again.
                _cache[key] = p;
            }
            return p;
        }

        public static bool TryGet(string kind,
            out Mesh mesh, out Texture2D tex, out Texture2D nrm,
            out Vector3 size, out Vector3 center)
        {
            // Every output is set to a default first because out parameters must be assigned
            // before the early false return.
            mesh = null; tex = null; nrm = null; size = Vector3.zero; center = Vector3.zero;
            Parsed p = GetParsed();
            if (p == null || p.Mesh == null) return false;
            // These are the cached instances themselves, so any change a caller makes to the mesh
            // or textures is seen by every other caller.
            mesh = p.Mesh; tex = p.Tex; nrm = p.Nrm; size = p.Size; center = p.Center;
            return true;
        }

        // Split-aware accessor. Returns false when the .glb did not yield
        // both a mount mesh and a head mesh.
        public static bool TryGetSplit(string kind,
            out Mesh mountMesh, out Mesh headMesh, out Vector3 jointCentroid,
            out Texture2D tex, out Texture2D nrm,
            out Vector3 size, out Vector3 center)
        {
            // Same defaulting as TryGet; the split meshes, the combined mesh's Size and Center,
            // and the textures all come from one cached Parsed.
            mountMesh = null; headMesh = null; jointCentroid = Vector3.zero;
            tex = null; nrm = null; size = Vector3.zero; center = Vector3.zero;
            Parsed p = GetParsed();
            if (p == null || !p.HasSplit || p.MountMesh == null || p.HeadMesh == null) return false;
            mountMesh = p.MountMesh; headMesh = p.HeadMesh; jointCentroid = p.JointCentroid;
            tex = p.Tex; nrm = p.Nrm; size = p.Size; center = p.Center;
            return true;
        }

        // ---------------- geometry bucket ----------------

        private sealed class GeoBucket
        {
            /// <summary>
            /// Flat vertex streams: three floats per vertex in Pos and Nrm, two in Uv. All three
            /// hold the same vertex count so Idx, which is bucket-local and starts at 0, can index
            /// each of them.
            /// </summary>
            public readonly List<float> Pos = new List<float>();
            public readonly List<float> Uv = new List<float>();
            public readonly List<float> Nrm = new List<float>(); // per-vertex normals
            public readonly List<int> Idx = new List<int>();
            /// <summary>
            /// Start true and are cleared the first time any primitive added to this bucket lacks
            /// that attribute; placeholder zeros still keep the streams aligned.
            /// </summary>
            public bool HasUv = true;
            public bool HasNrm = true;
        }

        // Running sum of joint-node vertices, used for the joint centroid.
        private sealed class JointAccum
        {
            /// <summary>
            /// Doubles, so that summing many float positions loses less precision; the sums are of
            /// world-transformed glTF-space positions, taken before X negation.
            /// </summary>
            public double Sx, Sy, Sz;
            public int Count;
        }

        // ---------------- parser ----------------

        private static Parsed TryParse(string path, string label)
        {
            // Any exception, for example an out-of-range read or a cast on a malformed entry, is
            // caught at the bottom and turns into a null result.
            try
            {
                if (!File.Exists(path))
                {
                    // A missing file is an expected case, so it only warns when debug output is
                    // on.
                    if (NetEyeMod.S_Dbg) MelonLogger.Warning("[NetEye] GLB not found, using procedural fallback: " + path);
                    return null;
                }

                byte[] bytes = File.ReadAllBytes(path);
                // A GLB needs at least the 12-byte header plus the 8-byte header of its first
                // chunk.
                if (bytes.Length < 20) return null;

                // header
                if (BitConverter.ToUInt32(bytes, 0) != 0x46546C67u) // "glTF"
                {
                    if (NetEyeMod.S_Dbg) MelonLogger.Warning("[NetEye] " + label + ": not a GLB file.");
                    return null;
                }

                // Bytes 12..15 are the first chunk's length; bytes 16..19 hold its type, which is
                // not checked, and its data starts at byte 20.
                uint jsonLen = BitConverter.ToUInt32(bytes, 12);
                int off = 12 + 8; // first chunk header is the JSON chunk
                // The extra 8 requires room for the BIN chunk's own length and type words after
                // the JSON data.
                if (off + (int)jsonLen + 8 > bytes.Length)
                {
                    if (NetEyeMod.S_Dbg) MelonLogger.Warning("[NetEye] " + label + ": truncated JSON chunk.");
                    return null;
                }

                string json = Encoding.UTF8.GetString(bytes, off, (int)jsonLen);
                // Every bufferView byteOffset is resolved relative to this position, so all views
                // are read from the single BIN chunk. Example: a jsonLen of 1000 gives binStart 20
                // + 1000 + 8 = 1028.
                int binStart = off + (int)jsonLen + 8; // skip BIN chunk type+len words

                // Malformed JSON throws here and is caught below.
                var doc = JObject.Parse(json);
                var accessors = (JArray)doc["accessors"];
                var bufferViews = (JArray)doc["bufferViews"];
                var meshes = (JArray)doc["meshes"];
                // A missing or empty node list sends every mesh down the untransformed branch
                // below.
                var nodes = doc["nodes"] as JArray;

                // Walk the node tree, applying each node's matrix/TRS transform
                // to its positions, to route primitives:
                //   "Mount" in node name -> mount bucket
                //   "Joint" in node name -> head bucket, also summed for the joint centroid
                //   everything else      -> inherits the parent's bucket (head at the root)
                var mount = new GeoBucket();
                var head = new GeoBucket();
                var joint = new JointAccum();
                if (nodes != null && nodes.Count > 0)
                {
                    // Uses the document's default scene index, or 0 when it names none.
                    int sceneIdx = doc["scene"] != null ? (int)doc["scene"] : 0;
                    var scenes = doc["scenes"] as JArray;
                    JArray roots = null;
                    // Only the chosen scene's root nodes are walked, each from the identity
                    // matrix; children are reached through recursion.
                    if (scenes != null && sceneIdx >= 0 && sceneIdx < scenes.Count)
                        roots = scenes[sceneIdx]["nodes"] as JArray;
                    if (roots != null)
                    {
                        for (int r = 0; r < roots.Count; r++)
                            WalkNode(nodes, meshes, accessors, bufferViews, bytes, binStart, (int)roots[r], Mat4Identity(), mount, head, 0, false, joint);
                    }
                    else
                    {
                        // Without a usable scene list, every node index is treated as a root,
                        // starting from identity in the head bucket.
                        for (int nIdx = 0; nIdx < nodes.Count; nIdx++)
                            WalkNode(nodes, meshes, accessors, bufferViews, bytes, binStart, nIdx, Mat4Identity(), mount, head, 0, false, joint);
                    }
                }
                else
                {
                    // no node transforms authored: treat every primitive as head
                    var noXf = Mat4Identity();
                    // Each primitive is added with the identity transform and no joint
                    // accumulator, so the joint centroid falls back to the bounds center.
                    for (int mi = 0; mi < meshes.Count; mi++)
                    {
                        var pPrims = (JArray)meshes[mi]["primitives"];
                        for (int pi = 0; pi < pPrims.Count; pi++)
                            AddPrimitive(accessors, bufferViews, bytes, binStart, (JObject)pPrims[pi], noXf, head, null);
                    }
                }

                // ---- assemble the combined mesh: mount verts first, then head ----
                bool hasUv  = mount.HasUv && head.HasUv;
                // UVs and normals survive in the combined mesh only when both buckets had them for
                // every primitive; otherwise the mesh gets no UVs or has its normals recalculated
                // by Unity.
                bool hasNrm = mount.HasNrm && head.HasNrm;
                // Head indices are shifted past the mount vertices. Example: a mount bucket of 30
                // floats holds 10 vertices, so head index 0 becomes 10 in the combined list.
                int headBase = mount.Pos.Count / 3;
                var posF = new List<float>(mount.Pos.Count + head.Pos.Count);
                var uvF  = new List<float>(mount.Uv.Count + head.Uv.Count);
                var nrmF = new List<float>(mount.Nrm.Count + head.Nrm.Count);
                var idx  = new List<int>(mount.Idx.Count + head.Idx.Count);
                posF.AddRange(mount.Pos);
                posF.AddRange(head.Pos);
                uvF.AddRange(mount.Uv);
                uvF.AddRange(head.Uv);
                nrmF.AddRange(mount.Nrm);
                nrmF.AddRange(head.Nrm);
                idx.AddRange(mount.Idx);
                foreach (var vv in head.Idx) idx.Add(vv + headBase);

                // At least three vertices (9 floats) and one triangle are required across both
                // buckets.
                if (posF.Count < 9 || idx.Count < 3)
                {
                    if (NetEyeMod.S_Dbg) MelonLogger.Warning("[NetEye] " + label + ": no geometry assembled from nodes/meshes.");
                    return null;
                }

                // Dropped UV or normal streams become null arrays, which both Decimate and
                // BuildUnityMesh treat as absent.
                var posArr = posF.ToArray();
                var uvArr  = hasUv ? uvF.ToArray() : null;
                var nrmArr = hasNrm ? nrmF.ToArray() : null;
                int[] idxArr = idx.ToArray();

                // Decimate may replace all four arrays through ref; when it does not finish, they
                // are left as passed.
                if (_decimateModels)
                    Decimate(ref posArr, ref uvArr, ref nrmArr, ref idxArr, 120000, label);

                Mesh unityMesh = BuildUnityMesh(posArr, uvArr, nrmArr, idxArr, "NetEye_" + label);
                // Read after BuildUnityMesh recalculated the bounds, so these reflect the
                // X-negated Unity-space vertices.
                Vector3 sz = unityMesh.bounds.size;
                Vector3 cen = unityMesh.bounds.center;

                // separate mount + head meshes for the split path
                Mesh mountMesh = (mount.Pos.Count >= 9 && mount.Idx.Count >= 3)
                    ? BuildUnityMesh(mount.Pos.ToArray(),
                        mount.HasUv ? mount.Uv.ToArray() : null,
                        mount.HasNrm ? mount.Nrm.ToArray() : null,
                        mount.Idx.ToArray(), "NetEye_" + label + "_Mount")
                    : null;
                // Each part uses its own bucket flags and bucket-local indices, so a part can keep
                // UVs or normals even when the combined mesh drops them; either part is null below
                // three vertices or one triangle.
                Mesh headMesh = (head.Pos.Count >= 9 && head.Idx.Count >= 3)
                    ? BuildUnityMesh(head.Pos.ToArray(),
                        head.HasUv ? head.Uv.ToArray() : null,
                        head.HasNrm ? head.Nrm.ToArray() : null,
                        head.Idx.ToArray(), "NetEye_" + label + "_Head")
                    : null;

                // joint centroid in Unity space (X negated like the vertices)
                Vector3 jointCentroid = cen;
                // Mean of the summed joint vertices, with X negated here because the sums were
                // taken before BuildUnityMesh flips X. Example: two joint vertices at x 1 and x 3
                // give x -2.
                if (joint.Count > 0)
                    jointCentroid = new Vector3(-(float)(joint.Sx / joint.Count), (float)(joint.Sy / joint.Count), (float)(joint.Sz / joint.Count));

                // A file with no node whose name contains Mount leaves mountMesh null, so
                // TryGetSplit then returns false.
                bool hasSplit = mountMesh != null && headMesh != null;
                // A texture failure only yields a null texture; it never makes the parse itself
                // fail.
                Texture2D tex = ReadBaseColorTexture(doc, bufferViews, bytes, binStart, label);
                Texture2D nrm = ReadNormalTexture(doc, bufferViews, bytes, binStart, label);
                if (NetEyeMod.S_Dbg)
                {
                    MelonLogger.Msg($"[NetEye] GLB parsed ({label}): verts={posArr.Length / 3} tris={idxArr.Length / 3} split={hasSplit} (mount {mount.Pos.Count / 3}v, head {head.Pos.Count / 3}v) size=({sz.x:0.00},{sz.y:0.00},{sz.z:0.00}) tex={(tex != null ? tex.width + "x" + tex.height : "none")} nrm={(nrm != null ? nrm.width + "x" + nrm.height : "none")}");
                }

                return new Parsed
                {
                    Mesh = unityMesh, Tex = tex, Nrm = nrm, Size = sz, Center = cen,
                    MountMesh = mountMesh, HeadMesh = headMesh, JointCentroid = jointCentroid, HasSplit = hasSplit
                };
            }
            catch (Exception e)
            {
                // The warning is logged only in debug mode; the null still gets cached by
                // GetParsed.
                if (NetEyeMod.S_Dbg) MelonLogger.Warning("[NetEye] GLB parse failed (" + label + "): " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Converts glTF-space arrays into a Unity mesh: X is negated on positions and normals, V
        /// is flipped, and each triangle's second and third indices are swapped because mirroring X
        /// reverses the winding.
        /// </summary>
        private static Mesh BuildUnityMesh(float[] posF, float[] uvF, float[] nrmF, int[] idx, string name)
        {
            int count = posF.Length / 3;
            var verts = new Il2CppStructArray<Vector3>(count);
            for (int i = 0; i < count; i++)
                verts[i] = new Vector3(-posF[i * 3], posF[i * 3 + 1], posF[i * 3 + 2]);

            Il2CppStructArray<Vector3> normals = null;
            if (nrmF != null)
            {
                normals = new Il2CppStructArray<Vector3>(count);
                for (int i = 0; i < count; i++)
                    normals[i] = new Vector3(-nrmF[i * 3], nrmF[i * 3 + 1], nrmF[i * 3 + 2]);
            }

            Il2CppStructArray<Vector2> uvs = null;
            if (uvF != null)
            {
                uvs = new Il2CppStructArray<Vector2>(count);
                // glTF measures V from the top of the image and Unity from the bottom; example: v
                // 0.25 becomes 0.75.
                for (int i = 0; i < count; i++)
                    uvs[i] = new Vector2(uvF[i * 2], 1f - uvF[i * 2 + 1]);
            }

            int triCount = idx.Length;
            var triangles = new Il2CppStructArray<int>(triCount);
            // Example: triangle (0,1,2) is stored as (0,2,1).
            for (int t = 0; t + 2 < triCount; t += 3)
            {
                triangles[t] = idx[t];
                triangles[t + 1] = idx[t + 2];
                triangles[t + 2] = idx[t + 1];
            }

            var mesh = new Mesh();
            mesh.name = name;
            // Set before triangles are assigned so larger index values are accepted; example:
            // 70000 vertices switch to 32-bit indices.
            mesh.indexFormat = (count > 65535) ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.vertices = verts;
            if (normals != null) mesh.normals = normals;
            if (uvs != null) mesh.uv = uvs;
            mesh.triangles = triangles;
            // Runs after triangles are set because the recalculation needs the faces.
            if (normals == null) mesh.RecalculateNormals();
            // tangents for normal-mapped shading when UVs and normals are present
            if (uvs != null && normals != null) mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        // ---------------- node transform helpers ----------------
        // glTF matrices are column-major; m[row + 4*col].

        private static float[] Mat4Identity()
        {
            // Column-major identity, used as the starting parent transform for every root node.
            return new float[] { 1,0,0,0, 0,1,0,0, 0,0,1,0, 0,0,0,1 };
        }

        /// <summary>
        /// Returns a times b in column-major order, so Mul(parent, local) applies the local
        /// transform first and the parent second; swapping the arguments would compose nodes in the
        /// wrong order.
        /// </summary>
        private static float[] Mul(float[] a, float[] b)
        {
            var r = new float[16];
            for (int col = 0; col < 4; col++)
                for (int row = 0; row < 4; row++)
                {
                    float s = 0f;
                    // Element (row, col) is the dot product of a's row and b's column: a[k*4+row]
                    // steps along a row and b[col*4+k] steps down a column.
                    for (int k = 0; k < 4; k++) s += a[k * 4 + row] * b[col * 4 + k];
                    r[col * 4 + row] = s;
                }
            return r;
        }

        /// <summary>
        /// Transforms a point: the translation column m[12..14] is added, with an implicit w of 1.
        /// </summary>
        private static void Xf(float[] m, float x, float y, float z, out float ox, out float oy, out float oz)
        {
            ox = m[0] * x + m[4] * y + m[8]  * z + m[12];
            oy = m[1] * x + m[5] * y + m[9]  * z + m[13];
            oz = m[2] * x + m[6] * y + m[10] * z + m[14];
        }

        /// <summary>
        /// Transforms a direction with the upper 3x3 only, so translation does not shift normals.
        /// </summary>
        private static void XfDir(float[] m, float x, float y, float z, out float ox, out float oy, out float oz)
        {
            ox = m[0] * x + m[4] * y + m[8]  * z;
            oy = m[1] * x + m[5] * y + m[9]  * z;
            oz = m[2] * x + m[6] * y + m[10] * z;
        }

        /// <summary>
        /// An explicit 16-element matrix wins over TRS; missing TRS parts default to zero
        /// translation, identity rotation and unit scale, and the result is T * R * S.
        /// </summary>
        private static float[] NodeLocalMatrix(JObject n)
        {
            var mtx = n["matrix"] as JArray;
            if (mtx != null && mtx.Count == 16)
            {
                var m = new float[16];
                // glTF stores the matrix column-major, which matches the layout Mul and Xf use, so
                // it is copied as-is.
                for (int i = 0; i < 16; i++) m[i] = (float)mtx[i];
                return m;
            }
            float tx = 0, ty = 0, tz = 0;
            var tr = n["translation"] as JArray;
            if (tr != null && tr.Count == 3) { tx = (float)tr[0]; ty = (float)tr[1]; tz = (float)tr[2]; }
            float qx = 0, qy = 0, qz = 0, qw = 1;
            var rot = n["rotation"] as JArray;
            if (rot != null && rot.Count == 4) { qx = (float)rot[0]; qy = (float)rot[1]; qz = (float)rot[2]; qw = (float)rot[3]; }
            float sx = 1, sy = 1, sz = 1;
            var sc = n["scale"] as JArray;
            if (sc != null && sc.Count == 3) { sx = (float)sc[0]; sy = (float)sc[1]; sz = (float)sc[2]; }
            // quaternion -> rotation matrix (x,y,z,w)
            float[] R = {
                1 - 2*(qy*qy + qz*qz), 2*(qx*qy + qz*qw),     2*(qx*qz - qy*qw),
                2*(qx*qy - qz*qw),     1 - 2*(qx*qx + qz*qz), 2*(qy*qz + qx*qw),
                2*(qx*qz + qy*qw),     2*(qy*qz - qx*qw),     1 - 2*(qx*qx + qy*qy)
            };
            // R is laid out column by column; scaling each column by its axis factor equals R
            // times a diagonal scale matrix, and the translation fills the last column.
            var L = new float[16]; // column-major
            // Example: with no rotation and scale (2,1,1), L[0] is 2, so a local x of 1 maps to 2.
            L[0] = R[0]*sx; L[1] = R[1]*sx; L[2] = R[2]*sx; L[3] = 0;
            L[4] = R[3]*sy; L[5] = R[4]*sy; L[6] = R[5]*sy; L[7] = 0;
            L[8] = R[6]*sz; L[9] = R[7]*sz; L[10] = R[8]*sz; L[11] = 0;
            L[12] = tx; L[13] = ty; L[14] = tz; L[15] = 1;
            return L;
        }

        // Recursive node walk: bakes world transforms and routes each
        // primitive to the mount or head bucket by node-name token
        // (bucket: 0=head, 1=mount):
        //   "Mount" in a node name => mount bucket; checked before "Joint".
        //   "Joint" in a node name => head bucket, vertices also summed
        //     for the joint centroid.
        //   "Body" or "Visor"      => head bucket.
        //   anything else          => inherits the parent's bucket.
        private static void WalkNode(JArray nodes, JArray meshes, JArray accessors, JArray bufferViews, byte[] bytes, int binStart,
            int ni, float[] parentM, GeoBucket mount, GeoBucket head, int bucket, bool inJoint, JointAccum joint)
        {
            // Out-of-range root or child indices are ignored rather than throwing.
            if (ni < 0 || ni >= nodes.Count) return;
            var n = (JObject)nodes[ni];
            // World matrix of this node, passed down so each child composes on top of it.
            float[] m = Mul(parentM, NodeLocalMatrix(n));
            int b = bucket;
            bool j = inJoint;
            // Matching is a case-insensitive substring test; example: a node named LeftJoint_Mount
            // contains both tokens and goes to mount because Mount is tested first.
            string nm = n["name"] != null ? n["name"].ToString() : "";
            if (nm.IndexOf("Mount", StringComparison.OrdinalIgnoreCase) >= 0) { b = 1; j = false; }
            else if (nm.IndexOf("Joint", StringComparison.OrdinalIgnoreCase) >= 0) { b = 0; j = true; }
            else if (nm.IndexOf("Body", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     nm.IndexOf("Visor", StringComparison.OrdinalIgnoreCase) >= 0) { b = 0; j = false; }

            if (n["mesh"] != null)
            {
                int mIdx = (int)n["mesh"];
                // A mesh index outside the array adds no geometry, but the node's children are
                // still walked.
                if (mIdx >= 0 && mIdx < meshes.Count)
                {
                    var prims = (JArray)meshes[mIdx]["primitives"];
                    GeoBucket target = (b == 1) ? mount : head;
                    for (int pi = 0; pi < prims.Count; pi++)
                        AddPrimitive(accessors, bufferViews, bytes, binStart, (JObject)prims[pi], m, target, j ? joint : null);
                }
            }

            var children = n["children"] as JArray;
            if (children != null)
            {
                for (int ci = 0; ci < children.Count; ci++)
                    WalkNode(nodes, meshes, accessors, bufferViews, bytes, binStart, (int)children[ci], m, mount, head, b, j, joint);
            }
        }

        // AddPrimitive bakes a TRIANGLES primitive into the given bucket,
        // applying the world transform to positions and normals.
        private static void AddPrimitive(JArray accessors, JArray bufferViews, byte[] bytes, int binStart,
            JObject prim, float[] wm, GeoBucket b, JointAccum joint)
        {
            var attrs = prim["attributes"] as JObject;
            // Primitives without positions or without an index accessor are skipped, so
            // non-indexed geometry adds nothing.
            if (attrs == null || attrs["POSITION"] == null || prim["indices"] == null) return;

            int posAcc = (int)attrs["POSITION"];
            int? uvAcc  = attrs["TEXCOORD_0"] != null ? (int?)attrs["TEXCOORD_0"] : null;
            int? nrmAcc = attrs["NORMAL"]     != null ? (int?)attrs["NORMAL"]     : null;
            int idxAcc = (int)prim["indices"];

            float[] pos = ReadFloats(accessors, bufferViews, bytes, binStart, posAcc, 3);
            float[] uv  = uvAcc.HasValue  ? ReadFloats(accessors, bufferViews, bytes, binStart, uvAcc.Value,  2) : null;
            float[] nrm = nrmAcc.HasValue ? ReadFloats(accessors, bufferViews, bytes, binStart, nrmAcc.Value, 3) : null;
            int[] srcIdx = ReadIndices(accessors, bufferViews, bytes, binStart, idxAcc);
            // One primitive lacking UVs or normals disables that attribute for the whole bucket.
            if (uv == null) b.HasUv = false;
            if (nrm == null) b.HasNrm = false;

            // transform positions and normals by the world matrix, collect verts
            int vCountThis = pos.Length / 3;
            // Index offset for this primitive. Example: if the bucket already holds 12 vertices,
            // source index 0 is stored as 12.
            int firstNew = b.Pos.Count / 3;
            for (int v = 0; v < vCountThis; v++)
            {
                float px, py, pz;
                Xf(wm, pos[v * 3], pos[v * 3 + 1], pos[v * 3 + 2], out px, out py, out pz);
                b.Pos.Add(px); b.Pos.Add(py); b.Pos.Add(pz);
                // Zero UVs and zero normals are pushed when the attribute is missing, so every
                // stream keeps one entry per vertex.
                if (uv != null) { b.Uv.Add(uv[v * 2]); b.Uv.Add(uv[v * 2 + 1]); }
                else { b.Uv.Add(0f); b.Uv.Add(0f); }
                if (nrm != null)
                {
                    float nx, ny, nz;
                    XfDir(wm, nrm[v * 3], nrm[v * 3 + 1], nrm[v * 3 + 2], out nx, out ny, out nz);
                    // Renormalized because scale in the world matrix changes the length; near-zero
                    // vectors are kept as they are instead of being divided.
                    float nm = Mathf.Sqrt(nx * nx + ny * ny + nz * nz);
                    if (nm > 1e-8f) { nx /= nm; ny /= nm; nz /= nm; }
                    b.Nrm.Add(nx); b.Nrm.Add(ny); b.Nrm.Add(nz);
                }
                else { b.Nrm.Add(0f); b.Nrm.Add(0f); b.Nrm.Add(0f); }
                // Sums the transformed position, so the centroid lies in the same space as the
                // baked vertices.
                if (joint != null) { joint.Sx += px; joint.Sy += py; joint.Sz += pz; joint.Count++; }
            }

            // append indices, offset by this primitive's first new vertex
            for (int t = 0; t < srcIdx.Length; t++)
                b.Idx.Add(srcIdx[t] + firstNew);
        }

        /// <summary>
        /// Looks only at the first material; when its base-color link is absent, out of range or
        /// fails to parse, it falls back to image 0.
        /// </summary>
        private static Texture2D ReadBaseColorTexture(JObject root, JArray bufferViews, byte[] bytes, int binStart, string label)
        {
            try
            {
                var images = (JArray)root["images"];
                if (images == null || images.Count == 0) return null;

                int imgIdx = 0;
                try
                {
                    var materials = (JArray)root["materials"];
                    var textures = (JArray)root["textures"];
                    if (materials != null && materials.Count > 0 && textures != null)
                    {
                        var m0 = materials[0] as JObject;
                        var pbr = m0 != null ? m0["pbrMetallicRoughness"] as JObject : null;
                        var baseTex = pbr != null ? pbr["baseColorTexture"] as JObject : null;
                        if (baseTex != null && baseTex["index"] != null)
                        {
                            int texIdx = (int)baseTex["index"];
                            if (texIdx >= 0 && texIdx < textures.Count)
                            {
                                var t0 = textures[texIdx] as JObject;
                                if (t0 != null && t0["source"] != null) imgIdx = (int)t0["source"];
                            }
                        }
                    }
                }
                catch { imgIdx = 0; }
                if (imgIdx < 0 || imgIdx >= images.Count) imgIdx = 0;

                var img0 = (JObject)images[imgIdx];
                // Images that are not stored in a buffer view are not loaded.
                if (img0["bufferView"] == null) return null;
                int imgView = (int)img0["bufferView"];
                var bv = (JObject)bufferViews[imgView];
                int bvOff = bv["byteOffset"] != null ? (int)bv["byteOffset"] : 0;
                int bvLen = (int)bv["byteLength"];
                // The offset is relative to the BIN chunk start computed in TryParse.
                int start = binStart + bvOff;
                if (start + bvLen > bytes.Length) return null;

                // LoadImage takes an Il2Cpp byte array, so the slice of the managed buffer is
                // copied into one byte by byte.
                var png = new Il2CppStructArray<Byte>(bvLen);
                for (int i = 0; i < bvLen; i++) png[i] = bytes[start + i];

                // The 2x2 size is a placeholder, since LoadImage resizes the texture to the
                // decoded image; mipmaps are requested.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                tex.name = "NetEye_" + label + "_Tex";
                if (!ImageConversion.LoadImage(tex, png))
                {
                    // Destroyed at once so a texture that failed to decode is not left behind.
                    UnityEngine.Object.DestroyImmediate(tex);
                    return null;
                }

                // Clamp stops UVs at 0 or 1 from sampling the opposite edge.
                tex.wrapMode = TextureWrapMode.Clamp;
                return tex;
            }
            catch { return null; }
        }

        /// <summary>
        /// Follows the first material's normalTexture link and returns null at any missing or
        /// out-of-range step, with no fallback image.
        /// </summary>
        private static Texture2D ReadNormalTexture(JObject root, JArray bufferViews, byte[] bytes, int binStart, string label)
        {
            try
            {
                var images = (JArray)root["images"];
                var materials = (JArray)root["materials"];
                var textures = (JArray)root["textures"];
                if (images == null || images.Count == 0 || materials == null || materials.Count == 0 || textures == null) return null;

                var m0 = materials[0] as JObject;
                var normTex = m0 != null ? m0["normalTexture"] as JObject : null;
                if (normTex == null || normTex["index"] == null) return null;

                int texIdx = (int)normTex["index"];
                if (texIdx < 0 || texIdx >= textures.Count) return null;
                var t0 = textures[texIdx] as JObject;
                if (t0 == null || t0["source"] == null) return null;

                int imgIdx = (int)t0["source"];
                if (imgIdx < 0 || imgIdx >= images.Count) return null;

                var img0 = (JObject)images[imgIdx];
                if (img0["bufferView"] == null) return null;
                int imgView = (int)img0["bufferView"];
                var bv = (JObject)bufferViews[imgView];
                int bvOff = bv["byteOffset"] != null ? (int)bv["byteOffset"] : 0;
                int bvLen = (int)bv["byteLength"];
                int start = binStart + bvOff;
                if (start + bvLen > bytes.Length) return null;

                var png = new Il2CppStructArray<Byte>(bvLen);
                for (int i = 0; i < bvLen; i++) png[i] = bytes[start + i];

                // The final true makes the texture linear, so its values are sampled without sRGB
                // conversion, which would distort the encoded vectors.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, true); // linear for normals
                tex.name = "NetEye_" + label + "_Nrm";
                if (!ImageConversion.LoadImage(tex, png))
                {
                    UnityEngine.Object.DestroyImmediate(tex);
                    return null;
                }

                tex.wrapMode = TextureWrapMode.Clamp;
                return tex;
            }
            catch { return null; }
        }

        // ---- runtime triangle decimation (vertex clustering) ----
        // Merges verts into a 3-D grid and averages their positions, UVs and
        // normals; drops triangles that collapse. The grid is coarsened until
        // the triangle count fits the budget (or the grid reaches 8 cells).
        // Operates on the glTF-space arrays before the Unity mesh is built.
        private static void Decimate(ref float[] posF, ref float[] uvF, ref float[] nrmF, ref int[] idx,
            int triBudget, string label)
        {
            // The ref arrays are only reassigned on success, so an exception anywhere leaves the
            // caller's mesh data untouched.
            try
            {
                int triBefore = idx.Length / 3;
                // Meshes already within budget, with no vertices, or collapsed to a point are
                // returned unchanged.
                if (triBefore <= triBudget) return;
                int srcV = posF.Length / 3;
                if (srcV == 0) return;

                float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
                float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
                for (int i = 0; i < srcV; i++)
                {
                    float x = posF[i * 3], y = posF[i * 3 + 1], z = posF[i * 3 + 2];
                    if (x < minX) minX = x; if (y < minY) minY = y; if (z < minZ) minZ = z;
                    if (x > maxX) maxX = x; if (y > maxY) maxY = y; if (z > maxZ) maxZ = z;
                }
                // Cells are cubes sized from the largest axis span; the other axes simply use
                // fewer of the grid's cells.
                float extent = Mathf.Max(maxX - minX, Mathf.Max(maxY - minY, maxZ - minZ));
                if (extent < 1e-5f) return;

                bool hasUv  = uvF != null;
                bool hasNrm = nrmF != null;

                // Cells per axis; each retry multiplies by 0.8 and truncates, giving 192, 153,
                // 122, 97, 77, 61, 48, 38, 30, 24, 19 and 15 over the twelve attempts. If none of
                // them meets the budget, the loop ends without assigning and the full mesh is
                // kept.
                int grid = 192;
                for (int attempt = 0; attempt < 12; attempt++)
                {
                    float cell = extent / grid;
                    var cellToV = new Dictionary<long, int>(Math.Max(16, srcV / 2));
                    int[] remap = new int[srcV];
                    var sumX = new List<float>(); var sumY = new List<float>(); var sumZ = new List<float>();
                    var sumU = hasUv ? new List<float>() : null; var sumV = hasUv ? new List<float>() : null;
                    var sumNx = hasNrm ? new List<float>() : null; var sumNy = hasNrm ? new List<float>() : null; var sumNz = hasNrm ? new List<float>() : null;
                    var count = new List<int>();

                    for (int i = 0; i < srcV; i++)
                    {
                        // Clamping puts a vertex on the maximum face, where the division gives
                        // exactly grid, into the last cell.
                        int ix = (int)((posF[i * 3] - minX) / cell); if (ix >= grid) ix = grid - 1; if (ix < 0) ix = 0;
                        int iy = (int)((posF[i * 3 + 1] - minY) / cell); if (iy >= grid) iy = grid - 1; if (iy < 0) iy = 0;
                        int iz = (int)((posF[i * 3 + 2] - minZ) / cell); if (iz >= grid) iz = grid - 1; if (iz < 0) iz = 0;
                        // Unique per cell because each coordinate is below grid. Example: at grid
                        // 192, cell (1,2,3) gives (1*192+2)*192+3 = 37251.
                        long key = ((long)ix * grid + iy) * grid + iz;

                        int vi;
                        // The first vertex landing in a cell allocates a new output vertex; later
                        // vertices in the same cell reuse it.
                        if (!cellToV.TryGetValue(key, out vi))
                        {
                            vi = count.Count;
                            cellToV[key] = vi;
                            sumX.Add(0f); sumY.Add(0f); sumZ.Add(0f); count.Add(0);
                            if (hasUv) { sumU.Add(0f); sumV.Add(0f); }
                            if (hasNrm) { sumNx.Add(0f); sumNy.Add(0f); sumNz.Add(0f); }
                        }
                        remap[i] = vi;
                        // Sums are divided by count later, so each output vertex sits at the mean
                        // of its cluster.
                        sumX[vi] += posF[i * 3]; sumY[vi] += posF[i * 3 + 1]; sumZ[vi] += posF[i * 3 + 2];
                        count[vi]++;
                        if (hasUv) { sumU[vi] += uvF[i * 2]; sumV[vi] += uvF[i * 2 + 1]; }
                        if (hasNrm) { sumNx[vi] += nrmF[i * 3]; sumNy[vi] += nrmF[i * 3 + 1]; sumNz[vi] += nrmF[i * 3 + 2]; }
                    }

                    // rebuild triangles, dropping ones that collapsed in the merge
                    var outIdx = new List<int>(idx.Length);
                    for (int t = 0; t + 2 < idx.Length; t += 3)
                    {
                        int a = remap[idx[t]], b = remap[idx[t + 1]], c = remap[idx[t + 2]];
                        // A triangle with two corners in the same cluster has zero area after
                        // merging and is dropped.
                        if (a == b || b == c || a == c) continue;
                        outIdx.Add(a); outIdx.Add(b); outIdx.Add(c);
                    }

                    // Stops at the first grid whose surviving triangle count fits the budget.
                    if (outIdx.Count / 3 <= triBudget || grid <= 8)
                    {
                        int outV = count.Count;
                        var outPos = new float[outV * 3];
                        var outUv = hasUv ? new float[outV * 2] : null;
                        var outNrm = hasNrm ? new float[outV * 3] : null;
                        for (int i = 0; i < outV; i++)
                        {
                            // Averaged normals are renormalized because the mean of unit vectors
                            // is usually shorter than one.
                            float invC = 1f / Mathf.Max(1, count[i]);
                            outPos[i * 3] = sumX[i] * invC; outPos[i * 3 + 1] = sumY[i] * invC; outPos[i * 3 + 2] = sumZ[i] * invC;
                            if (hasUv) { outUv[i * 2] = sumU[i] * invC; outUv[i * 2 + 1] = sumV[i] * invC; }
                            if (hasNrm)
                            {
                                float nx2 = sumNx[i] * invC, ny2 = sumNy[i] * invC, nz2 = sumNz[i] * invC;
                                float nlen = Mathf.Sqrt(nx2 * nx2 + ny2 * ny2 + nz2 * nz2);
                                if (nlen > 1e-6f) { nx2 /= nlen; ny2 /= nlen; nz2 /= nlen; }
                                outNrm[i * 3] = nx2; outNrm[i * 3 + 1] = ny2; outNrm[i * 3 + 2] = nz2;
                            }
                        }
                        if (NetEyeMod.S_Dbg) MelonLogger.Msg("[NetEye] Decimated " + label + ": " + triBefore + "->" + (outIdx.Count / 3) +
                            " tris, " + srcV + "->" + outV + " verts (grid " + grid + ").");
                        posF = outPos; uvF = outUv; nrmF = outNrm; idx = outIdx.ToArray();
                        return;
                    }

                    grid = Mathf.Max(8, (int)(grid * 0.8f)); // too many tris survived - coarser grid
                }
            }
            catch (Exception ex)
            {
                if (NetEyeMod.S_Dbg) MelonLogger.Warning("[NetEye] Decimate failed (" + label + "): " + ex.Message + "; using full mesh.");
            }
        }

        /// <summary>
        /// Reads count elements of comps 32-bit floats each. Without byteStride the data is tightly
        /// packed at comps*4 bytes; with a stride, only the first comps*4 bytes of each step are
        /// read. Example: 100 VEC3 positions in a 32-byte interleaved view yield 300 floats taken
        /// from bytes 0..11 of each step.
        /// </summary>
        private static float[] ReadFloats(JArray accessors, JArray bufferViews, byte[] bytes, int binStart,
            int accIdx, int comps)
        {
            var acc = (JObject)accessors[accIdx];
            int count = (int)acc["count"];
            int viewIdx = (int)acc["bufferView"];
            int accOff = acc["byteOffset"] != null ? (int)acc["byteOffset"] : 0;
            var bv = (JObject)bufferViews[viewIdx];
            int viewOff = bv["byteOffset"] != null ? (int)bv["byteOffset"] : 0;
            int stride = bv["byteStride"] != null ? (int)bv["byteStride"] : comps * 4;
            int start = binStart + viewOff + accOff;

            float[] result = new float[count * comps];
            for (int i = 0; i < count; i++)
            {
                int off = start + i * stride;
                for (int c = 0; c < comps; c++)
                    result[i * comps + c] = BitConverter.ToSingle(bytes, off + c * 4);
            }
            return result;
        }

        /// <summary>
        /// Widens index values to int by component type: 5121 is one byte, 5123 two bytes, and
        /// anything else is read as four bytes. Elements are read tightly packed from the
        /// accessor's start; example: the UNSIGNED_SHORT at i = 5 is read from start + 10.
        /// </summary>
        private static int[] ReadIndices(JArray accessors, JArray bufferViews, byte[] bytes, int binStart, int accIdx)
        {
            var acc = (JObject)accessors[accIdx];
            int count = (int)acc["count"];
            int viewIdx = (int)acc["bufferView"];
            int accOff = acc["byteOffset"] != null ? (int)acc["byteOffset"] : 0;
            int ctype = (int)acc["componentType"];
            var bv = (JObject)bufferViews[viewIdx];
            int viewOff = bv["byteOffset"] != null ? (int)bv["byteOffset"] : 0;
            int start = binStart + viewOff + accOff;

            int[] result = new int[count];
            switch (ctype)
            {
                case 5121: // UNSIGNED_BYTE
                    for (int i = 0; i < count; i++) result[i] = bytes[start + i];
                    break;
                case 5123: // UNSIGNED_SHORT
                    for (int i = 0; i < count; i++) result[i] = BitConverter.ToUInt16(bytes, start + i * 2);
                    break;
                default:   // UNSIGNED_INT
                    for (int i = 0; i < count; i++) result[i] = (int)BitConverter.ToUInt32(bytes, start + i * 4);
                    break;
            }
            return result;
        }
    }
}
