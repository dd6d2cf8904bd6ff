/*
 * Builds an arcade room under a caller-supplied root from a binary package of FBX-derived meshes
 * and their texture files, then adds generated walls, a double door, floor, ceiling, trim,
 * screens, lights and spawn and exit markers. TryPopulate runs everything in a fixed order: the
 * optional layout file, then the package meshes, then the generated pieces that need the loaded
 * environment material and the chamfer door position. MapPointToRealArcadeFootprint bends the room
 * shell into a five-sided footprint, and generated pieces use the same FX/FZ scale factors so they
 * line up with it. The meshes, materials and textures it creates are kept in its collections so
 * Dispose can destroy them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using ScheduleIArcade.Core;
using ScheduleIArcade.Utils;
using UnityEngine;

namespace ScheduleIArcade.Services
{
    /// <summary>
    /// Loads the authored Blender FBX geometry and original source texture files.
    /// No material is baked into the mesh and no PNG is embedded in code.
    /// </summary>
    internal sealed class RawArcadeSceneService : IDisposable
    {
        /// <summary>
        /// Each Mesh built here, from the package or generated for the floor and ceiling, is added
        /// so Dispose can destroy it; Unity does not free meshes created with new Mesh() when their
        /// GameObjects are destroyed.
        /// </summary>
        private readonly List<Mesh> _meshes = new List<Mesh>();
        /// <summary>
        /// Every helper that creates a Material appends it here, including the copies made by
        /// CreateWallFillMaterial. Entries stay until Dispose destroys them.
        /// </summary>
        private readonly List<Material> _materials = new List<Material>();
        /// <summary>
        /// Serves two roles. It is a case-insensitive cache of decoded texture files keyed by file
        /// name, so a file shared by several models is decoded once. It also registers generated
        /// textures under their own keys so Dispose can destroy them.
        /// </summary>
        private readonly Dictionary<string, Texture2D> _textures = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps each package model name to the material built for it, and a repeated model name
        /// overwrites the earlier entry. CreateWallFillMaterial reads the environment model's entry
        /// to clone its look.
        /// </summary>
        private readonly Dictionary<string, Material> _materialByModel = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Eight-byte tag that must open the package. ValidateHeader compares it byte by byte
        /// before any other field is read.
        /// </summary>
        private static readonly byte[] ExpectedMagic = { (byte)'S', (byte)'1', (byte)'A', (byte)'R', (byte)'A', (byte)'W', (byte)'0', (byte)'1' };

        // Reshape ONLY the already-authored room shell to fit the real parking
        // bay. The arcade machines themselves remain rigid FBX objects and are
        // never squashed, stretched, or distorted.
        private const float FootprintScaleX = 1.22f;
        /// <summary>
        /// With the source half-extents below, the shell grows from about 5.22 by 5.99 to 6.37 by
        /// 8.03 units: 2.611 × 1.22 ≈ 3.185 and 2.997 × 1.34 ≈ 4.016 per side. FX/FZ apply the same
        /// factors to hand-placed coordinates so generated pieces follow the bent shell.
        /// </summary>
        private const float FootprintScaleZ = 1.34f;
        /// <summary>
        /// SourceWest and SourceEast bound the authored shell along X.
        /// MapPointToRealArcadeFootprint uses them as the 0..1 range for a point's position across
        /// the room.
        /// </summary>
        private const float SourceWest = -2.611f;
        private const float SourceEast = 2.611f;
        private const float SourceSouth = -2.997f;
        /// <summary>
        /// Far end of the chamfer ramp: a point at or beyond this Z gets the full north-west pull
        /// to NorthWestX.
        /// </summary>
        private const float SourceNorth = 2.997f;
        /// <summary>
        /// Points at or south of this Z keep their X unchanged before scaling. Only points strictly
        /// north of it are pulled in on the west side.
        /// </summary>
        private const float ChamferStartZ = 1.55f;
        /// <summary>
        /// Source-space X where the diagonal meets the north edge. The west limit slides from
        /// SourceWest at ChamferStartZ to this value at SourceNorth.
        /// </summary>
        private const float NorthWestX = -0.8f;

        // Fallback layout for package v1: pinball machine, arcade cabinet and
        // Pac-Man table positions, plus the chamfer door placement.
        private static readonly Vector3 RequestedPinballCenter = new Vector3(-2.67f, 0.745f, 0.05f);
        /// <summary>
        /// CreatePinballTableScreens also reuses this as the 180-degree turn applied to the screens
        /// of machines 3 and 4.
        /// </summary>
        private const float RequestedPinballYaw = 180f;
        /// <summary>
        /// These fallback centres are final room-local positions. ReadAndCreateMesh assigns them
        /// directly, without passing them through MapPointToRealArcadeFootprint or FX/FZ.
        /// </summary>
        private static readonly Vector3 RequestedArcadeCabinetCenter = new Vector3(-2f, 0.779f, -3.58f);
        private const float RequestedArcadeCabinetYaw = 90f;
        private static readonly Vector3 RequestedPacmanCenter = new Vector3(0f, 0.317f, 0f);
        private const float RequestedPacmanYaw = 90f;
        /// <summary>
        /// Default fraction along the chamfer wall for the door centre. LoadOptionalBlenderLayout
        /// may replace it with a door_t value clamped to 0.36..0.64.
        /// </summary>
        private const float RequestedChamferDoorT = 0.53f;
        /// <summary>
        /// Full door width passed to CreateDoubleDoorOnChamfer. It equals twice the 0.95
        /// half-opening used to split the chamfer wall, so the leaves' outer edges meet the wall
        /// pieces.
        /// </summary>
        private const float RequestedDoorWidth = 1.9f;
        /// <summary>
        /// Door leaf height. The chamfer lintel's lower edge sits at this same 2.18 (2.47 − 0.58 /
        /// 2), so the door top meets the lintel.
        /// </summary>
        private const float RequestedDoorHeight = 2.18f;

        /// <summary>
        /// Current door position along the chamfer, from 0 at the west end to 1 at the north end.
        /// CreateMissingWalls, CreateInteriorPolish and CreateActualDoorMarkers all read it, so it
        /// must be set before they run.
        /// </summary>
        private float _doorT = RequestedChamferDoorT;

        /// <summary>
        /// Checks only the mesh package file. The layout file and the textures are optional, and
        /// their absence does not make this false.
        /// </summary>
        public bool IsAvailable => File.Exists(ModPaths.RawSceneMeshPath);

        /// <summary>
        /// Returns false without building anything if the package is missing. Otherwise it parses
        /// the package, builds the room under root and returns true once both markers exist. Any
        /// exception from parsing or from the builders is logged, the tracked assets are destroyed
        /// and false is returned; the only exception is the screen step, which has its own guard.
        /// </summary>
        public bool TryPopulate(GameObject root, out Transform spawnMarker, out Transform exitMarker)
        {
            // The out parameters are nulled first, so the missing-package return leaves them null.
            spawnMarker = null;
            exitMarker = null;

            if (!IsAvailable)
            {
                return false;
            }

            try
            {
                // Runs before the package is parsed, so _doorT is settled before any chamfer wall,
                // trim, door or marker is placed.
                LoadOptionalBlenderLayout();
                using (var stream = File.OpenRead(ModPaths.RawSceneMeshPath))
                using (var reader = new BinaryReader(stream))
                {
                    // Header first, then an Int32 version and an Int32 mesh count, all in
                    // BinaryReader's little-endian layout.
                    ValidateHeader(reader);
                    int packageVersion = reader.ReadInt32();
                    // Version 2 adds a position and a yaw after each mesh's strings. Version 1 has
                    // neither and falls back to the hard-coded layout.
                    if (packageVersion != 1 && packageVersion != 2)
                    {
                        throw new InvalidDataException("Unsupported raw arcade mesh version " + packageVersion + ".");
                    }

                    int meshCount = reader.ReadInt32();
                    // Counts outside 1..64 abort the load before any mesh record is read.
                    if (meshCount <= 0 || meshCount > 64)
                    {
                        throw new InvalidDataException("Invalid raw arcade mesh count " + meshCount + ".");
                    }

                    // Meshes are read strictly in sequence because each record has a variable
                    // length. One bad record throws and stops the whole load.
                    for (int i = 0; i < meshCount; i++)
                    {
                        ReadAndCreateMesh(reader, root.transform, packageVersion);
                    }

                    MelonLogger.Msg(
                        "Reshaped ONLY the room shell to the real five-sided Arcade footprint " +
                        "(north-west chamfer, x=" + FootprintScaleX.ToString("0.00") +
                        ", z=" + FootprintScaleZ.ToString("0.00") +
                        "); arcade machines remain rigid and undistorted.");
                    if (packageVersion >= 2)
                    {
                        MelonLogger.Msg("Loaded Blender-authored arcade prop transforms from raw scene package v2.");
                    }
                    else
                    {
                        MelonLogger.Msg(
                            "Applied corrected M2.37 fallback layout: pinballs=green long-wall row, " +
                            "upright cabinet=orange pixel-art wall, Pac-Man=blue lane, double door=red chamfer wall.");
                    }

                    // Adds the invisible ceiling, south and east boxes. The visible walls built in
                    // CreateMissingWalls close the west, chamfer and north sides.
                    CreateEnvironmentCollisionShell(root.transform);

                    // Leftover bytes only produce a warning, and the room is still built from the
                    // meshes already read.
                    if (stream.Position != stream.Length)
                    {
                        MelonLogger.Warning("Raw arcade mesh package has " + (stream.Length - stream.Position) + " unread byte(s).");
                    }

                    // Must follow mesh loading: its wall material is cloned from the environment
                    // model's material, which exists only after ReadAndCreateMesh has run.
                    CreateMissingWalls(root.transform);
                    CreateStreetFighterDoorInfill(root.transform);
                    CreateStreetFighterBackExitMarker(root.transform);
                    // The checkerboard mesh at y 0.043 is the drawn, collidable floor.
                    // CreateSafetyFloor then adds an invisible slab whose top is at y 0 beneath
                    // it.
                    CreateCheckerboardOverlayFloor(root.transform);
                    CreateSafetyFloor(root.transform);
                    // Builds the sealed ceiling plus baseboards, crown, neon bands and corner
                    // columns. It reads _doorT to split the chamfer baseboard around the door.
                    CreateInteriorPolish(root.transform);
                    CreateInteractiveArcadeTv(root.transform);
                    CreatePacmanTableScreen(root.transform);
                    // Places the spawn and exit markers and a door light from the chamfer geometry
                    // and _doorT. Both markers are assigned here unconditionally.
                    CreateActualDoorMarkers(root.transform, out spawnMarker, out exitMarker);
                    // Screen setup is isolated: a failure here is logged as a warning, and the
                    // room, markers and lights still load.
                    try
                    {
                        CreateCabinetScreens(root.transform);
                        CreatePinballTableScreens(root.transform);
                    }
                    catch (Exception screenException)
                    {
                        MelonLogger.Warning("Real arcade room loaded, but cabinet screen setup failed: " + screenException.Message);
                    }
                    // An exception while adding lights is not caught here. It reaches the outer
                    // catch and fails the whole load.
                    CreateInteriorLights(root.transform);
                    // Pushes all transform changes made above to the physics scene now. Raycasts
                    // and overlap checks against the new colliders then work before the next
                    // simulation step.
                    Physics.SyncTransforms();

                    MelonLogger.Msg("Loaded real arcade FBX geometry/textures from runtime asset package (" + meshCount + " meshes).");
                    // CreateActualDoorMarkers always assigns both markers, so reaching this line
                    // returns true.
                    return spawnMarker != null && exitMarker != null;
                }
            }
            catch (Exception exception)
            {
                MelonLogger.Error("Failed to load raw arcade scene assets: " + exception);
                // Destroys only the meshes, materials and textures this service tracks.
                // GameObjects already created under root stay in place for the caller to handle.
                Dispose();
                return false;
            }
        }

        /// <summary>
        /// Reads an optional key=value text file in which only door_t is recognised. It skips blank
        /// lines, lines starting with '#', lines with no '=' or with '=' first, unknown keys and
        /// unparsable numbers, and the last valid door_t wins. Example: door_t=0.9 is clamped to
        /// 0.64, while door_t=0,5 fails invariant parsing and leaves the previous value.
        /// </summary>
        private void LoadOptionalBlenderLayout()
        {
            // Resets to the default first, so a later TryPopulate call after the file is removed
            // or edited does not keep a stale value.
            _doorT = RequestedChamferDoorT;

            if (!File.Exists(ModPaths.RawSceneLayoutPath))
            {
                return;
            }

            try
            {
                foreach (string rawLine in File.ReadAllLines(ModPaths.RawSceneLayoutPath))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    int equals = line.IndexOf('=');
                    if (equals <= 0)
                    {
                        continue;
                    }

                    string key = line.Substring(0, equals).Trim();
                    string value = line.Substring(equals + 1).Trim();
                    float parsed;
                    if (key.Equals("door_t", StringComparison.OrdinalIgnoreCase) &&
                        float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                    {
                        // The clamp keeps the 1.9-wide opening on the chamfer. The scaled chamfer
                        // is about 3.004 long, so at t = 0.36 the door centre is 1.081 from the
                        // west end and the door edge 0.95 closer leaves about 0.13 of wall; 0.64
                        // gives the same margin at the north end.
                        _doorT = Mathf.Clamp(parsed, 0.36f, 0.64f);
                    }
                }

                MelonLogger.Msg("Blender layout settings loaded: chamfer door t=" + _doorT.ToString("0.000") + ".");
            }
            catch (Exception exception)
            {
                MelonLogger.Warning("Could not read optional Blender layout file '" + ModPaths.RawSceneLayoutPath + "': " + exception.Message);
                // Any read failure reverts to the default rather than keeping a value parsed from
                // earlier lines.
                _doorT = RequestedChamferDoorT;
            }
        }

        /// <summary>
        /// Throws EndOfStreamException if fewer than eight bytes remain, and InvalidDataException
        /// on the first byte that differs. On success the reader sits at the version field.
        /// </summary>
        private static void ValidateHeader(BinaryReader reader)
        {
            byte[] actual = reader.ReadBytes(ExpectedMagic.Length);
            if (actual.Length != ExpectedMagic.Length)
            {
                throw new EndOfStreamException("Raw arcade mesh package ended before its header.");
            }

            for (int i = 0; i < ExpectedMagic.Length; i++)
            {
                if (actual[i] != ExpectedMagic[i])
                {
                    throw new InvalidDataException("Raw arcade mesh package has an invalid header.");
                }
            }
        }

        /// <summary>
        /// Reads one mesh record and turns it into a child GameObject of parent. The record holds
        /// four length-prefixed strings (model name, diffuse, normal and emission file names), then
        /// in version 2 a float position and a float yaw. Then come an Int32 vertex count; all
        /// positions, all normals and all UVs as separate blocks; an Int32 index count; and the
        /// indices. The environment model is bent into the footprint and left at the origin, and
        /// other models become rigid props.
        /// </summary>
        private void ReadAndCreateMesh(BinaryReader reader, Transform parent, int packageVersion)
        {
            string modelName = ReadString(reader);
            string diffuseFile = ReadString(reader);
            string normalFile = ReadString(reader);
            string emissionFile = ReadString(reader);
            // The environment model is recognised only by this exact name, compared without regard
            // to case. It alone is reshaped, and it gets no collider of its own.
            bool isEnvironment = modelName.Equals("Enviorment", StringComparison.OrdinalIgnoreCase);

            Vector3 package2Position = Vector3.zero;
            float package2YawDegrees = 0f;
            // The transform fields are read here, before the vertex count, because that is where
            // they sit in a version 2 record. Reading them later would misalign every field after
            // them.
            if (packageVersion >= 2)
            {
                package2Position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                package2YawDegrees = reader.ReadSingle();
            }

            // The three texture names from the package are replaced for this model, so whatever
            // the record stored for them is ignored.
            if (modelName.Equals("Air Hockey", StringComparison.OrdinalIgnoreCase))
            {
                // Use the source files' correct texture names.
                diffuseFile = "air_hockey_base_texture.jpg";
                normalFile = "air_hockey_base_texture_NRM.jpg";
                emissionFile = "air_hockey_base_texture_emission.jpg";
            }

            int vertexCount = reader.ReadInt32();
            // Bounds the arrays allocated next to at most 200000 entries each, before any vertex
            // data is read.
            if (vertexCount <= 0 || vertexCount > 200000)
            {
                throw new InvalidDataException("Invalid vertex count " + vertexCount + " for '" + modelName + "'.");
            }

            var vertices = new Vector3[vertexCount];
            var normals = new Vector3[vertexCount];
            var uvs = new Vector2[vertexCount];
            // Positions, normals and UVs are stored as three consecutive blocks rather than
            // interleaved per vertex, so the three loops must stay in this order.
            for (int i = 0; i < vertexCount; i++)
            {
                vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }

            for (int i = 0; i < vertexCount; i++)
            {
                normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }

            for (int i = 0; i < vertexCount; i++)
            {
                uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            }

            // Measured before any change, as the midpoint of the axis-aligned minimum and maximum.
            // Version 1 props use it to recentre their vertices. Through the footprint mapping, it
            // also places them when no named fallback applies.
            Vector3 originalCenter = CalculateVertexBoundsCenter(vertices);
            if (isEnvironment)
            {
                // Bend the authored four-wall export into the real five-sided
                // arcade footprint. This is not a box scale: every wall vertex is
                // remapped through the north-west diagonal. Rigid prop machines
                // are deliberately excluded.
                for (int i = 0; i < vertices.Length; i++)
                {
                    // Example: the source north-west corner (-2.611, y, 2.997) maps to (-0.976, y,
                    // 4.016), and the north-east corner (2.611, y, 2.997) maps to (3.185, y,
                    // 4.016). A south-west point (-2.611, y, -2.997) is only scaled, to (-3.185,
                    // y, -4.016).
                    vertices[i] = MapPointToRealArcadeFootprint(vertices[i]);
                }
            }
            else if (packageVersion == 1)
            {
                // Version 1 props are recentred so their pivot lies at the bounds centre, and the
                // GameObject position then carries the placement. Version 2 vertices stay as
                // authored because the package transform already matches them.
                for (int i = 0; i < vertices.Length; i++)
                {
                    vertices[i] -= originalCenter;
                }
            }

            int triangleCount = reader.ReadInt32();
            // The count is of indices, not triangles. It must be positive, at most 600000 and a
            // multiple of three; for example, 36 indices form 12 triangles.
            if (triangleCount <= 0 || triangleCount > 600000 || (triangleCount % 3) != 0)
            {
                throw new InvalidDataException("Invalid index count " + triangleCount + " for '" + modelName + "'.");
            }

            var triangles = new int[triangleCount];
            for (int i = 0; i < triangleCount; i++)
            {
                // Each index is checked against this mesh's vertex count, so a corrupt record
                // cannot build a mesh that points at missing vertices.
                int index = reader.ReadInt32();
                if (index < 0 || index >= vertexCount)
                {
                    throw new InvalidDataException("Mesh '" + modelName + "' contains out-of-range index " + index + ".");
                }

                triangles[i] = index;
            }

            // Keep every validated FBX triangle intact.

            var mesh = new Mesh();
            // Vertices are assigned before triangles because Unity checks triangle indices against
            // the current vertex array when triangles is set.
            mesh.name = "ScheduleIArcade_" + modelName;
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uvs;
            mesh.triangles = triangles;

            if (isEnvironment)
            {
                // Recompute normals from the deformed wall triangles so the
                // floor and walls remain correctly lit after the footprint bend.
                mesh.RecalculateNormals();
            }

            // Bounds are recomputed after any vertex change. The collider sizing, the pinball
            // capsules and the Pac-Man and pinball screens read these bounds.
            mesh.RecalculateBounds();
            _meshes.Add(mesh);

            // Names starting with 'Arcade Machine' become numbered cabinets, and 'Table Top'
            // becomes the Pac-Man cabinet. Everything else, pinballs included, keeps its model
            // name, which CreatePinballTableScreens later looks up.
            bool isNumberedArcadeMachine = modelName.StartsWith("Arcade Machine", StringComparison.OrdinalIgnoreCase);
            bool isPinball = modelName.StartsWith("Pinball Machine", StringComparison.OrdinalIgnoreCase);
            bool isPacmanTable = modelName.Equals("Table Top", StringComparison.OrdinalIgnoreCase);
            string objectName = modelName;
            if (isNumberedArcadeMachine)
            {
                int cabinetIndex;
                // The text after the prefix is parsed as the cabinet number. Example: 'Arcade
                // Machine 2' gives ARCADE_CABINET_02, while plain 'Arcade Machine' or a zero or
                // negative suffix falls back to 1 and gives ARCADE_CABINET_01. Two records that
                // resolve to the same number make two objects with one name, and FindDeepChild
                // returns the first.
                if (!int.TryParse(modelName.Substring("Arcade Machine".Length).Trim(), out cabinetIndex) || cabinetIndex <= 0)
                {
                    cabinetIndex = 1;
                }

                objectName = "ARCADE_CABINET_" + cabinetIndex.ToString("00");
            }
            else if (isPacmanTable)
            {
                objectName = "ARCADE_CABINET_PACMAN";
            }

            var meshObject = new GameObject(objectName);
            // With worldPositionStays false, a new object sits at root's origin with identity
            // rotation. The environment mesh relies on this, since it gets no transform of its
            // own.
            meshObject.transform.SetParent(parent, false);
            if (!isEnvironment)
            {
                if (packageVersion >= 2)
                {
                    // Use the exact prop transforms captured in Blender.
                    meshObject.transform.localPosition = package2Position;
                    meshObject.transform.localRotation = Quaternion.Euler(0f, package2YawDegrees, 0f);
                }
                else
                {
                    // Default for version 1 props with no named fallback: the recentred mesh goes
                    // where its original centre lands after the footprint mapping, with zero yaw.
                    Vector3 prefabCenter = MapPointToRealArcadeFootprint(originalCenter);
                    float yaw = 0f;

                    // Only exact names match here. 'Pinball Machine 01' or 'Arcade Machine 2' do
                    // not, so those props keep the mapped centre and zero yaw.
                    if (modelName.Equals("Pinball Machine", StringComparison.OrdinalIgnoreCase))
                    {
                        // Compatibility fallback for the old package v1. A
                        // current Blender export uses the authored package-v2
                        // transform above and ignores these legacy values.
                        prefabCenter = RequestedPinballCenter;
                        yaw = RequestedPinballYaw;
                    }
                    else if (modelName.Equals("Arcade Machine", StringComparison.OrdinalIgnoreCase))
                    {
                        // The arcade cabinet is rotated 90 degrees so its front
                        // faces the open floor rather than the wall.
                        prefabCenter = RequestedArcadeCabinetCenter;
                        yaw = RequestedArcadeCabinetYaw;
                    }
                    else if (modelName.Equals("Table Top", StringComparison.OrdinalIgnoreCase))
                    {
                        // The Pac-Man cocktail table.
                        prefabCenter = RequestedPacmanCenter;
                        yaw = RequestedPacmanYaw;
                    }

                    meshObject.transform.localPosition = prefabCenter;
                    meshObject.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
                }
            }

            var meshFilter = meshObject.AddComponent<MeshFilter>();
            meshFilter.sharedMesh = mesh;
            var meshRenderer = meshObject.AddComponent<MeshRenderer>();

            // Each record gets its own material even when texture files repeat. The decoded
            // textures themselves are shared through the _textures cache.
            Material material = CreateMaterial(modelName, diffuseFile, normalFile, emissionFile);
            meshRenderer.sharedMaterial = material;
            _materialByModel[modelName] = material;

            // These two props still get a mesh, a material and an object. With the renderer
            // disabled and no collider added, they are neither visible nor solid.
            bool hideUnsupportedPickupProp =
                modelName.Equals("Vendind Machine", StringComparison.OrdinalIgnoreCase) ||
                modelName.Equals("Crane Game", StringComparison.OrdinalIgnoreCase);
            if (hideUnsupportedPickupProp)
            {
                // The vending machine and crane game have no interaction, so
                // they are not displayed in this room.
                meshRenderer.enabled = false;
            }
            else if (!isEnvironment)
            {
                Bounds bounds = mesh.bounds;
                if (isPinball)
                {
                    // Keep the pinball's authored look, but replace the box
                    // collider with soft capsules so the machine does not form
                    // one broad wall.
                    CreatePinballSmoothColliders(meshObject.transform, bounds);
                }
                else
                {
                    // Box colliders are trimmed by 0.2 in X and Z, never below 0.18, and keep full
                    // height. Example: bounds of 1.0 by 0.8 give a collider of 0.8 by 0.6, and a
                    // 0.3-wide side becomes 0.18 rather than 0.1.
                    var collider = meshObject.AddComponent<BoxCollider>();
                    Vector3 size = bounds.size;
                    size.x = Mathf.Max(0.18f, size.x - 0.2f);
                    size.z = Mathf.Max(0.18f, size.z - 0.2f);
                    // Centre and size come from the mesh's local bounds, which already include
                    // version 1 recentring, so the box lines up with the rendered mesh.
                    collider.center = bounds.center;
                    collider.size = size;
                }
            }

        }

        /// <summary>
        /// Sizes the capsules from the mesh bounds. Example: bounds of 0.75 × 1.8 × 1.45 (x, y, z)
        /// give radius clamp(0.2325, 0.14, 0.22) = 0.22, height clamp(1.116, 0.72, 1.02) = 1.02 and
        /// half-span 0.725 − 0.22 − 0.07 = 0.435. Because 0.435 &gt; 0.08, two upright capsules sit
        /// 0.435 either side of centre along Z, their bottoms level with the mesh's lowest point.
        /// </summary>
        private static void CreatePinballSmoothColliders(Transform parent, Bounds bounds)
        {
            // Leave the visible art untouched, but give gameplay a rounded and
            // lower body: one or two capsules spanning the machine's long axis.
            Vector3 size = bounds.size;
            float width = Mathf.Min(size.x, size.z);
            float length = Mathf.Max(size.x, size.z);
            float radius = Mathf.Clamp(width * 0.31f, 0.14f, 0.22f);
            float topHeight = Mathf.Clamp(size.y * 0.62f, 0.72f, 1.02f);
            // A capsule can never be shorter than its diameter.
            topHeight = Mathf.Max(topHeight, radius * 2f);
            float halfSpan = Mathf.Max(0f, length * 0.5f - radius - 0.07f);
            Vector3 direction = size.x >= size.z ? Vector3.right : Vector3.forward;
            // A half-span of 0.08 or less yields a single capsule at the bounds centre.
            int count = halfSpan > 0.08f ? 2 : 1;

            for (int i = 0; i < count; i++)
            {
                float offset = count == 1 ? 0f : (i == 0 ? -halfSpan : halfSpan);
                // Collider children are parented under the prop so they move with it. Their
                // positions are in the prop's local mesh space, the same space as the bounds.
                GameObject colliderObject = new GameObject("ARCADE_PINBALL_SMOOTH_COLLIDER_" + (i + 1));
                colliderObject.transform.SetParent(parent, false);
                colliderObject.transform.localPosition = new Vector3(
                    bounds.center.x,
                    bounds.min.y + topHeight * 0.5f,
                    bounds.center.z) + direction * offset;
                CapsuleCollider capsule = colliderObject.AddComponent<CapsuleCollider>();
                capsule.direction = 1; // Unity Y axis.
                capsule.center = Vector3.zero;
                capsule.radius = radius;
                capsule.height = topHeight;
            }
        }

        /// <summary>
        /// Returns the midpoint of the axis-aligned bounds, not the average of the vertices, and an
        /// empty array yields the origin. Example: vertices spanning x -1..3 give centre x 1,
        /// however many vertices sit at either end.
        /// </summary>
        private static Vector3 CalculateVertexBoundsCenter(Vector3[] vertices)
        {
            if (vertices.Length == 0)
            {
                return Vector3.zero;
            }

            Vector3 min = vertices[0];
            Vector3 max = vertices[0];
            for (int i = 1; i < vertices.Length; i++)
            {
                min = Vector3.Min(min, vertices[i]);
                max = Vector3.Max(max, vertices[i]);
            }

            return (min + max) * 0.5f;
        }

        private static int[] RemoveLegacyFbxDoorTriangles(Vector3[] vertices, int[] triangles)
        {
            // Remove only triangles that physically occupy the old FBX opening.
            var kept = new List<int>(triangles.Length);
            int removed = 0;

            float xMin = FX(2.02f);
            float zMin = FZ(1.20f);
            float zMax = FZ(3.10f);

            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]];
                Vector3 b = vertices[triangles[i + 1]];
                Vector3 c = vertices[triangles[i + 2]];
                Vector3 center = (a + b + c) / 3f;
                bool insideOldOpening = center.x >= xMin &&
                                        center.z >= zMin &&
                                        center.z <= zMax &&
                                        center.y >= -0.05f &&
                                        center.y <= 2.65f;

                if (insideOldOpening)
                {
                    removed += 3;
                    continue;
                }

                kept.Add(triangles[i]);
                kept.Add(triangles[i + 1]);
                kept.Add(triangles[i + 2]);
            }

            if (removed > 0)
            {
                MelonLogger.Msg("Disabled baked FBX single-door geometry (" + (removed / 3) + " triangle(s) removed from the environment mesh).");
            }

            return kept.ToArray();
        }

        /// <summary>
        /// Bends a source-space point into the five-sided footprint, then scales X by 1.22 and Z by
        /// 1.34, leaving Y untouched. North of ChamferStartZ, X is re-spread between a moving west
        /// limit and the fixed east edge. Mathf.InverseLerp clamps to 0..1, so points beyond
        /// SourceNorth get the full pull and points outside SourceWest..SourceEast collapse onto
        /// the nearer limit.
        /// </summary>
        private static Vector3 MapPointToRealArcadeFootprint(Vector3 point)
        {
            float finalX = point.x;

            if (point.z > ChamferStartZ)
            {
                // North of the chamfer start, pull the west side in along the
                // diagonal while keeping the east side pinned.
                float diagonalT = Mathf.InverseLerp(ChamferStartZ, SourceNorth, point.z);
                float diagonalLimitX = Mathf.Lerp(SourceWest, NorthWestX, diagonalT);
                float crossT = Mathf.InverseLerp(SourceWest, SourceEast, point.x);
                finalX = Mathf.Lerp(diagonalLimitX, SourceEast, crossT);
            }

            return new Vector3(finalX * FootprintScaleX, point.y, point.z * FootprintScaleZ);
        }

        private static Vector3 CalculateRigidPropOffset(Vector3 sourceCenter)
        {
            Vector3 targetCenter = MapPointToRealArcadeFootprint(sourceCenter);
            return new Vector3(targetCenter.x - sourceCenter.x, 0f, targetCenter.z - sourceCenter.z);
        }

        /// <summary>
        /// FX and FZ convert a source coordinate to its scaled position without the chamfer bend,
        /// e.g. FX(2.52) = 3.0744 and FZ(3.06) = 4.1004. FSX and FSZ scale sizes by the same
        /// factors, so generated pieces follow any change to FootprintScaleX or FootprintScaleZ.
        /// </summary>
        private static float FX(float sourceX) { return sourceX * FootprintScaleX; }
        private static float FZ(float sourceZ) { return sourceZ * FootprintScaleZ; }
        private static float FSX(float sourceWidth) { return sourceWidth * FootprintScaleX; }
        private static float FSZ(float sourceDepth) { return sourceDepth * FootprintScaleZ; }

        private void CreateEnvironmentCollisionShell(Transform parent)
        {
            // Invisible gameplay boundary for the remapped footprint. It has no
            // render material and never alters the rigid FBX machines.
            CreateInvisibleSolid(
                "RawArcade_Collision_Ceiling",
                parent,
                new Vector3(FX(-0.06f), 2.8f, FZ(0.08f)),
                new Vector3(FSX(6.2f), 0.24f, FSZ(7.05f)));
            // The ceiling box spans y 2.68 to 2.92, above the visible ceiling at 2.625. The south
            // slab is centred at FZ(-3.02) ≈ -4.047 and the east slab at FX(2.64) ≈ 3.221, so each
            // straddles the bent shell's edge at -4.016 and 3.185 respectively.
            CreateInvisibleSolid(
                "RawArcade_Collision_South",
                parent,
                new Vector3(0f, 1.36f, FZ(-3.02f)),
                new Vector3(FSX(5.34f), 2.76f, FSZ(0.16f)));
            CreateInvisibleSolid(
                "RawArcade_Collision_East",
                parent,
                new Vector3(FX(2.64f), 1.36f, 0f),
                new Vector3(FSX(0.16f), 2.76f, FSZ(6.12f)));
        }

        /// <summary>
        /// A primitive cube keeps the BoxCollider Unity gives it; only its renderer is disabled, so
        /// the piece blocks movement but draws nothing. Its scale sets the solid's dimensions.
        /// </summary>
        private static void CreateInvisibleSolid(string name, Transform parent, Vector3 localPosition, Vector3 localScale)
        {
            GameObject solid = GameObject.CreatePrimitive(PrimitiveType.Cube);
            solid.name = name;
            solid.transform.SetParent(parent, false);
            solid.transform.localPosition = localPosition;
            solid.transform.localScale = localScale;
            Renderer renderer = solid.GetComponent<Renderer>();
            if (renderer != null) renderer.enabled = false;
        }

        /// <summary>
        /// Uses the first shader found among URP Lit, Standard and Unlit/Texture, and throws only
        /// if none exists. Each texture is applied only when its file decodes and the shader has
        /// the matching property, so one path serves URP (_BaseMap) and built-in shaders
        /// (_MainTex). A missing texture leaves that slot at the shader default instead of failing.
        /// </summary>
        private Material CreateMaterial(string modelName, string albedoName, string normalName, string emissionName)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Lit") ??
                            Shader.Find("Standard") ??
                            Shader.Find("Unlit/Texture");
            if (shader == null)
            {
                throw new InvalidOperationException("Could not find a usable shader for the raw arcade scene.");
            }

            var material = new Material(shader);
            material.name = "ScheduleIArcade_M_" + modelName;
            _materials.Add(material);

            Texture2D albedo = LoadTexture(albedoName);
            if (albedo != null)
            {
                if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", albedo);
                if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", albedo);
            }

            Texture2D normal = LoadTexture(normalName);
            if (normal != null && material.HasProperty("_BumpMap"))
            {
                material.SetTexture("_BumpMap", normal);
                material.EnableKeyword("_NORMALMAP");
            }

            Texture2D emission = LoadTexture(emissionName);
            if (emission != null && material.HasProperty("_EmissionMap"))
            {
                material.SetTexture("_EmissionMap", emission);
                // The emission colour multiplies the emission map, so at 0.45 grey a white texel
                // emits at 45% intensity.
                if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", new Color(0.45f, 0.45f, 0.45f, 1f));
                material.EnableKeyword("_EMISSION");
            }

            // A _Cull value of 0 is CullMode.Off, which draws both faces, and _Surface 0 (URP) and
            // _Mode 0 (Standard) select opaque rendering. Each is set only where the shader
            // defines it.
            if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0f);
            if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 0f);
            if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 0f);
            return material;
        }

        /// <summary>
        /// Returns null for blank names, missing files and data ImageConversion cannot decode,
        /// logging a warning for the last two. A successful decode is cached under its file name
        /// without regard to case, and later materials reuse it. Failures are not cached, so each
        /// later request for the same name checks the disk and warns again.
        /// </summary>
        private Texture2D LoadTexture(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }

            // The null test also catches an entry whose texture has been destroyed, since
            // destroyed Unity objects compare equal to null; such an entry is reloaded.
            if (_textures.TryGetValue(fileName, out Texture2D cached) && cached != null)
            {
                return cached;
            }

            string filePath = Path.Combine(ModPaths.RawSceneTexturesRoot, fileName);
            if (!File.Exists(filePath))
            {
                MelonLogger.Warning("Raw arcade texture is missing: " + filePath);
                return null;
            }

            byte[] bytes = File.ReadAllBytes(filePath);
            // The 2×2 size is a placeholder that LoadImage resizes to the decoded image. Passing
            // false keeps the pixel data readable on the CPU.
            var texture = new Texture2D(2, 2);
            texture.name = "ScheduleIArcade_" + Path.GetFileNameWithoutExtension(fileName);
            if (!ImageConversion.LoadImage(texture, bytes, false))
            {
                UnityEngine.Object.Destroy(texture);
                MelonLogger.Warning("Unity could not decode raw arcade texture: " + filePath);
                return null;
            }

            // Repeat wrap makes mesh UVs outside 0..1 tile the image. Trilinear filtering with
            // anisotropy 16 blends mip levels and keeps detail at grazing angles.
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 16;
            _textures[fileName] = texture;
            return texture;
        }

        /// <summary>
        /// Reads an Int32 byte length in 0..4096 followed by that many UTF-8 bytes. A zero length
        /// returns an empty string without reading further, and a short read throws. Example: a
        /// length of 3 followed by the bytes of "abc" yields "abc".
        /// </summary>
        private static string ReadString(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length < 0 || length > 4096)
            {
                throw new InvalidDataException("Invalid raw arcade string length " + length + ".");
            }

            if (length == 0)
            {
                return string.Empty;
            }

            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length)
            {
                throw new EndOfStreamException("Raw arcade mesh package ended inside a string.");
            }

            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Builds the visible west, chamfer and north walls plus the door lintel and double door,
        /// using a copy of the environment material. If no environment model was loaded, the walls
        /// still get geometry and colliders but keep the primitive's default material.
        /// </summary>
        private void CreateMissingWalls(Transform parent)
        {
            Material wallFillMaterial = CreateWallFillMaterial();

            // Surround the already-reshaped exterior shell with real collidable
            // side walls so the player cannot step off the footprint.

            // West wall, south of the chamfer.
            CreateMissingWall("RawArcade_Wall_West_Lower", parent,
                new Vector3(FX(-2.67f), 1.36f, FZ(-0.72f)),
                new Vector3(FSX(0.18f), 2.76f, FSZ(4.72f)), wallFillMaterial);

            // The chamfer wall holds the door. Split it around the opening and
            // keep a matching lintel above it.
            Vector3 chamferStart = new Vector3(FX(-2.67f), 0f, FZ(1.56f));
            // Chamfer endpoints in scaled units are (-3.257, 2.090) and (-1.025, 4.100), about
            // 3.004 apart. With _doorT at 0.53 the door centre is (-2.074, 3.156), and the opening
            // runs 0.95 either side of it along the wall.
            Vector3 chamferEnd = new Vector3(FX(-0.84f), 0f, FZ(3.06f));
            Vector3 chamferDelta = chamferEnd - chamferStart;
            float chamferLength = Mathf.Sqrt(chamferDelta.x * chamferDelta.x + chamferDelta.z * chamferDelta.z);
            Vector3 chamferDirection = chamferDelta / chamferLength;
            Vector3 doorCenter = Vector3.Lerp(chamferStart, chamferEnd, _doorT);
            float doorOpeningWidth = 0.95f;
            Vector3 doorEdgeA = doorCenter - chamferDirection * doorOpeningWidth;
            Vector3 doorEdgeB = doorCenter + chamferDirection * doorOpeningWidth;

            // The two wall pieces stop at the door edges, and the lintel fills 2.18 to 2.76 above
            // the opening (centre 2.47, height 0.58). This leaves a 1.9 by 2.18 gap for the door
            // leaves. Each wall piece is lengthened by 0.12 in CreateWallSegment, so it laps 0.06
            // past each end.
            CreateWallSegment("RawArcade_Wall_Chamfer_BeforeDoor", parent,
                chamferStart, doorEdgeA, 2.76f, FSX(0.18f), wallFillMaterial);
            CreateWallSegment("RawArcade_Wall_Chamfer_AfterDoor", parent,
                doorEdgeB, chamferEnd, 2.76f, FSX(0.18f), wallFillMaterial);
            CreateWallSegmentAtY("RawArcade_Wall_Chamfer_DoorLintel", parent,
                doorEdgeA, doorEdgeB, 2.47f, 0.5799999f, FSX(0.18f), wallFillMaterial);

            // Two door leaves fill the opening.
            CreateDoubleDoorOnChamfer(parent, doorCenter, chamferDirection, RequestedDoorWidth, RequestedDoorHeight);

            // North wall
            float northWallZ = FZ(3.06f);
            float northWallMinX = FX(-0.84f);
            float northWallMaxX = FX(2.67f); // reaches the remapped east wall
            // The north wall runs from the chamfer's north end at FX(-0.84) ≈ -1.025 to FX(2.67) ≈
            // 3.257 at z ≈ 4.100. That makes it about 4.282 wide with its centre at x ≈ 1.116.
            CreateMissingWall("RawArcade_Wall_North_Full", parent,
                new Vector3((northWallMinX + northWallMaxX) * 0.5f, 1.36f, northWallZ),
                new Vector3(northWallMaxX - northWallMinX, 2.76f, FSZ(0.18f)), wallFillMaterial);
        }

        /// <summary>
        /// Covers a section of the east wall with a slab in the environment material and outlines
        /// it with four thin bars on its room-facing side. The slab is about 0.146 thick, 1.394
        /// deep along Z and 1.93 tall, centred at x ≈ 3.019 and z ≈ 3.125, so it spans y 0.025 to
        /// 1.955. Every piece goes through CreateDecorativeCuboid, so none of them collides.
        /// </summary>
        private void CreateStreetFighterDoorInfill(Transform parent)
        {
            Material fill = CreateWallFillMaterial();
            // Unlike CreateMissingWalls, this returns early when there is no environment material,
            // so neither infill nor frame is built.
            if (fill == null)
            {
                return;
            }

            Vector3 infillCenter = new Vector3(FX(2.52f) - 0.055f, 0.99f, FZ(2.332f));
            Vector3 scale = new Vector3(FSX(0.12f), 1.93f, FSZ(1.04f));
            CreateDecorativeCuboid("RawArcade_StreetFighter_OldDoorInfill", parent, infillCenter, scale,
                Quaternion.identity, fill);

            Material frame = CreateSolidMaterial("ScheduleIArcade_M_StreetFighterInfillFrame",
                new Color(0.025f, 0.035f, 0.065f, 1f), 0.18f, 0.38f);

            float depth = scale.z, height = scale.y;
            // Frame bars sit 0.006 in front of the slab's west face: 3.019 − 0.073 − 0.006 ≈
            // 2.940. Horizontal bars are 0.11 longer than the slab is deep and vertical bars 0.14
            // taller than it, so the corners overlap.
            float frameX = infillCenter.x - scale.x * 0.5f - 0.006f;
            CreateDecorativeCuboid("RawArcade_StreetFighter_OldDoorFrameTop", parent,
                new Vector3(frameX, infillCenter.y + height * 0.5f, infillCenter.z),
                new Vector3(0.045f, 0.075f, depth + 0.11f), Quaternion.identity, frame);
            CreateDecorativeCuboid("RawArcade_StreetFighter_OldDoorFrameBottom", parent,
                new Vector3(frameX, infillCenter.y - height * 0.5f, infillCenter.z),
                new Vector3(0.045f, 0.075f, depth + 0.11f), Quaternion.identity, frame);
            CreateDecorativeCuboid("RawArcade_StreetFighter_OldDoorFrameNorth", parent,
                new Vector3(frameX, infillCenter.y, infillCenter.z + depth * 0.5f),
                new Vector3(0.045f, height + 0.14f, 0.075f), Quaternion.identity, frame);
            CreateDecorativeCuboid("RawArcade_StreetFighter_OldDoorFrameSouth", parent,
                new Vector3(frameX, infillCenter.y, infillCenter.z - depth * 0.5f),
                new Vector3(0.045f, height + 0.14f, 0.075f), Quaternion.identity, frame);
        }

        /// <summary>
        /// Creates only a named, rotated transform with no collider or renderer. Its -90 degree yaw
        /// turns its forward axis toward -X, away from the east wall. It sits at about x 2.794, z
        /// -3.082 and 1.45 up, and TryPopulate does not return it, unlike the spawn and exit
        /// markers.
        /// </summary>
        private static void CreateStreetFighterBackExitMarker(Transform parent)
        {
            GameObject back = new GameObject("ARCADE_BACK_EXIT");
            back.transform.SetParent(parent, false);
            back.transform.localPosition = new Vector3(FX(2.52f) - 0.28f, 1.45f, FZ(-2.3f));
            back.transform.localRotation = Quaternion.Euler(0f, -90f, 0f);
        }

        /// <summary>
        /// Builds a cube from floor level to height between two XZ points. Atan2(dx, dz) turns the
        /// cube's local Z onto the segment, leaving X as the thickness, and the length gains 0.12
        /// so adjoining pieces overlap at the joints. Example: a segment from (0, 0, 0) to (1, 0,
        /// 1) is rotated 45 degrees and is about 1.534 long.
        /// </summary>
        private void CreateWallSegment(string name, Transform parent, Vector3 localA, Vector3 localB, float height, float thickness, Material material)
        {
            Vector3 delta = localB - localA;
            float length = Mathf.Sqrt(delta.x * delta.x + delta.z * delta.z);
            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.name = name;
            wall.transform.SetParent(parent, false);
            wall.transform.localPosition = (localA + localB) * 0.5f + Vector3.up * (height * 0.5f);
            wall.transform.localRotation = Quaternion.Euler(0f, Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg, 0f);
            wall.transform.localScale = new Vector3(thickness, height, length + 0.12f);
            Renderer renderer = wall.GetComponent<Renderer>();
            if (renderer != null && material != null) renderer.sharedMaterial = material;
        }

        /// <summary>
        /// Same alignment as CreateWallSegment, but centred at yCenter with the given height, and
        /// lengthened by only 0.04, so the lintel laps 0.02 past each door edge.
        /// </summary>
        private void CreateWallSegmentAtY(string name, Transform parent, Vector3 localA, Vector3 localB, float yCenter, float height, float thickness, Material material)
        {
            Vector3 delta = localB - localA;
            float length = Mathf.Sqrt(delta.x * delta.x + delta.z * delta.z);
            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.name = name;
            wall.transform.SetParent(parent, false);
            wall.transform.localPosition = (localA + localB) * 0.5f + Vector3.up * yCenter;
            wall.transform.localRotation = Quaternion.Euler(0f, Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg, 0f);
            wall.transform.localScale = new Vector3(thickness, height, length + 0.04f);
            Renderer renderer = wall.GetComponent<Renderer>();
            if (renderer != null && material != null) renderer.sharedMaterial = material;
        }

        /// <summary>
        /// Axis-aligned cube that keeps its collider. The material is applied only when it is
        /// non-null; otherwise the primitive's default material remains.
        /// </summary>
        private void CreateMissingWall(string name, Transform parent, Vector3 localPosition, Vector3 localScale, Material material)
        {
            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.name = name;
            wall.transform.SetParent(parent, false);
            wall.transform.localPosition = localPosition;
            wall.transform.localScale = localScale;

            Renderer renderer = wall.GetComponent<Renderer>();
            if (renderer != null && material != null)
            {
                renderer.sharedMaterial = material;
            }
        }

        private void CreateFloorEdgeExtensions(Transform parent, Material material)
        {
            // West side: extend the room footprint so the player cannot fall
            // off the left edge.
            CreateFloorEdge("RawArcade_Floor_West_Extension", parent,
                new Vector3(-2.78f, -0.015f, 0f),
                new Vector3(0.44f, 0.06f, 6.56f), material);

            // North side: close the same edge along the north wall.
            CreateFloorEdge("RawArcade_Floor_North_Extension", parent,
                new Vector3(0f, -0.015f, 3.17f),
                new Vector3(5.96f, 0.06f, 0.44f), material);
        }

        private void CreateFloorEdge(string name, Transform parent, Vector3 localPosition, Vector3 localScale, Material material)
        {
            GameObject edge = GameObject.CreatePrimitive(PrimitiveType.Cube);
            edge.name = name;
            edge.transform.SetParent(parent, false);
            edge.transform.localPosition = localPosition;
            edge.transform.localScale = localScale;

            Renderer renderer = edge.GetComponent<Renderer>();
            if (renderer != null && material != null)
            {
                renderer.sharedMaterial = material;
            }
        }

        private void CreateCheckerboardOverlayFloor(Transform parent)
        {
            // Draw the visible checkerboard as a five-sided UV mesh matching the
            // real footprint, with a generated checker texture and a mesh collider.
            var floor = new GameObject("RawArcade_CheckerboardFloor");
            floor.transform.SetParent(parent, false);

            // The floor outline reaches past the wall lines, e.g. FX(-2.86) ≈ -3.489 against the
            // west wall at FX(-2.67) ≈ -3.257, so its edges run under the walls. It sits at y
            // 0.043, just above the safety slab whose top is at 0.
            var vertices = new[]
            {
                // South-west, west chamfer start, north chamfer end,
                // north-east and south-east corners.
                new Vector3(FX(-2.86f), 0.043f, FZ(-3.25f)),
                new Vector3(FX(-2.86f), 0.043f, FZ(1.67f)),
                new Vector3(FX(-0.88f), 0.043f, FZ(3.25f)),
                new Vector3(FX(2.86f), 0.043f, FZ(3.25f)),
                new Vector3(FX(2.86f), 0.043f, FZ(-3.25f))
            };

            float xMin = FX(-2.86f), xMax = FX(2.86f);
            float zMin = FZ(-3.25f), zMax = FZ(3.25f);
            // U is the normalised X times 1.55 and V the normalised Z times 2, so the 128-pixel
            // texture repeats 1.55 times across and twice along. With 8 cells per repeat, that is
            // about 12.4 by 16 squares.
            var uvs = new Vector2[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                uvs[i] = new Vector2(
                    (vertices[i].x - xMin) / (xMax - xMin) * ChamferStartZ,
                    (vertices[i].z - zMin) / (zMax - zMin) * 2f);
            }

            // Triangulate as a fan from the south-west corner.
            var triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 3, 4 };

            var mesh = new Mesh { name = "ScheduleIArcade_CheckerboardFootprint" };
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            _meshes.Add(mesh);

            floor.AddComponent<MeshFilter>().sharedMesh = mesh;
            floor.AddComponent<MeshRenderer>().sharedMaterial = CreateCheckerboardFloorMaterial();
            // The MeshCollider uses the same five-vertex mesh, so the walkable surface matches the
            // drawn outline.
            var collider = floor.AddComponent<MeshCollider>();
            collider.sharedMesh = mesh;
        }

        /// <summary>
        /// Builds the floor material with a generated 128×128 mipmapped texture in which 16-pixel
        /// cells alternate dark and light. In each cell the first two rows and columns take the
        /// seam colour, the third is lightened 5.5% toward white and the last two darkened 10%
        /// toward black, checked in that order. Example: pixel (18, 3) is in cell (1, 0), so it is
        /// light; cellX is 2, so it gets the lightened rim.
        /// </summary>
        private Material CreateCheckerboardFloorMaterial()
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Lit") ??
                            Shader.Find("Standard") ??
                            Shader.Find("Unlit/Texture");
            if (shader == null)
            {
                throw new InvalidOperationException("Could not find a shader for checkerboard floor material.");
            }

            var material = new Material(shader) { name = "ScheduleIArcade_M_CheckerboardFloor" };
            _materials.Add(material);

            const int cellPixels = 16;
            var texture = new Texture2D(128, 128, TextureFormat.RGBA32, true)
            {
                name = "ScheduleIArcade_T_CheckerboardFloor",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                anisoLevel = 8
            };

            // Matte charcoal checkers with thin dark seams and a faint bright rim.
            var darkTile = new Color(0.018f, 0.024f, 0.038f, 1f);
            var lightTile = new Color(0.12f, 0.145f, 0.18f, 1f);
            var seam = new Color(0.008f, 0.01f, 0.016f, 1f);

            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    bool dark = ((x / cellPixels + y / cellPixels) & 1) == 0;
                    int cellX = x % cellPixels;
                    int cellY = y % cellPixels;
                    Color c = dark ? darkTile : lightTile;
                    if (cellX <= 1 || cellY <= 1)
                    {
                        c = seam;
                    }
                    else if (cellX == 2 || cellY == 2)
                    {
                        c = Color.Lerp(c, Color.white, 0.055f); // shining-white rim
                    }
                    else if (cellX >= cellPixels - 2 || cellY >= cellPixels - 2)
                    {
                        c = Color.Lerp(c, Color.black, 0.1f);
                    }
                    texture.SetPixel(x, y, c);
                }
            }

            // Apply(true, false) uploads the pixels and rebuilds the mipmaps while keeping a CPU
            // copy. Without it the SetPixel changes never reach the GPU.
            texture.Apply(true, false);
            // Registered only so Dispose destroys it, under the texture's own name as the key.
            _textures[texture.name] = texture;

            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0.04f);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.3f);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.3f);
            // Texture scale stays 1 because the repeat count is already built into the mesh UVs.
            Vector2 tiling = Vector2.one;
            if (material.HasProperty("_BaseMap")) material.SetTextureScale("_BaseMap", tiling);
            if (material.HasProperty("_MainTex")) material.SetTextureScale("_MainTex", tiling);
            return material;
        }

        /// <summary>
        /// Builds a five-sided mesh at y 2.625 over the wall-line corners, not the wider floor
        /// outline, with a MeshCollider on the same mesh. Its UVs repeat the tile texture 2.7 times
        /// across X and 3.4 times along Z.
        /// </summary>
        private void CreateSealedCeiling(Transform parent)
        {
            var ceiling = new GameObject("RawArcade_SealedInteriorCeiling");
            ceiling.transform.SetParent(parent, false);

            var vertices = new[]
            {
                new Vector3(FX(-2.67f), 2.625f, FZ(-3.02f)), // south-west
                new Vector3(FX(-2.67f), 2.625f, FZ(1.56f)),  // west chamfer end
                new Vector3(FX(-0.84f), 2.625f, FZ(3.06f)),  // north chamfer end
                new Vector3(FX(2.64f), 2.625f, FZ(3.06f)),   // north-east
                new Vector3(FX(2.64f), 2.625f, FZ(-3.02f))   // south-east
            };

            float xMin = FX(-2.67f), xMax = FX(2.64f), zMin = FZ(-3.02f), zMax = FZ(3.06f);
            var uvs = new[]
            {
                new Vector2((vertices[0].x - xMin) / (xMax - xMin) * 2.7f, (vertices[0].z - zMin) / (zMax - zMin) * 3.4f),
                new Vector2((vertices[1].x - xMin) / (xMax - xMin) * 2.7f, (vertices[1].z - zMin) / (zMax - zMin) * 3.4f),
                new Vector2((vertices[2].x - xMin) / (xMax - xMin) * 2.7f, (vertices[2].z - zMin) / (zMax - zMin) * 3.4f),
                new Vector2((vertices[3].x - xMin) / (xMax - xMin) * 2.7f, (vertices[3].z - zMin) / (zMax - zMin) * 3.4f),
                new Vector2((vertices[4].x - xMin) / (xMax - xMin) * 2.7f, (vertices[4].z - zMin) / (zMax - zMin) * 3.4f)
            };
            // Wound downward so the inside surface faces the playing area.
            var triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 4, 3 };

            var mesh = new Mesh { name = "ScheduleIArcade_SealedInteriorCeiling" };
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            _meshes.Add(mesh);

            ceiling.AddComponent<MeshFilter>().sharedMesh = mesh;
            ceiling.AddComponent<MeshRenderer>().sharedMaterial = CreateAcousticCeilingMaterial();
            var collider = ceiling.AddComponent<MeshCollider>();
            collider.sharedMesh = mesh;
        }

        /// <summary>
        /// Generates a 128×128 texture of 32-pixel tiles, 4 by 4 per repeat, each with a two-pixel
        /// dark recess along its low edges. An integer hash of x and y scatters grain: only pixels
        /// at tile offset 4 or more whose hash has its low six bits all zero get the grain colour.
        /// The pattern is therefore the same on every run.
        /// </summary>
        private Material CreateAcousticCeilingMaterial()
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Lit") ??
                            Shader.Find("Standard") ??
                            Shader.Find("Unlit/Texture");
            if (shader == null)
            {
                throw new InvalidOperationException("Could not find a shader for the sealed arcade ceiling.");
            }

            var material = new Material(shader) { name = "ScheduleIArcade_M_AcousticCeiling" };
            _materials.Add(material);

            const int tilePixels = 32;
            var texture = new Texture2D(128, 128, TextureFormat.RGBA32, true)
            {
                name = "ScheduleIArcade_T_AcousticCeiling",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 8
            };

            var tile = new Color(0.72f, 0.72f, 0.69f, 1f);
            var recess = new Color(0.16f, 0.17f, 0.18f, 1f);
            var grain = new Color(0.4f, 0.41f, 0.4f, 1f);
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    int tileX = x % tilePixels, tileY = y % tilePixels;
                    Color c = (tileX <= 1 || tileY <= 1) ? recess : tile;
                    int noise = x * 73856093 ^ y * 19349663 ^ (x + y) * 83492791;
                    if (tileX > 3 && tileY > 3 && (noise & 63) == 0) c = grain;
                    texture.SetPixel(x, y, c);
                }
            }
            texture.Apply(true, false);
            _textures[texture.name] = texture;

            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.18f);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.18f);
            if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0f);
            return material;
        }

        private void CreateInteriorPolish(Transform parent)
        {
            // Seal the room with a dropped interior ceiling before adding
            // architectural detail.
            CreateSealedCeiling(parent);

            // Four flat-colour materials: two plain trims and two neon ones whose emission drives
            // the glow. The red neon's emission has a red component of 2.0, above the 0..1 range
            // of the base colours.
            Material baseboard = CreateSolidMaterial("ScheduleIArcade_M_Baseboard",
                new Color(0.022f, 0.032f, 0.052f, 1f), 0.24f, 0.42f);
            Material crown = CreateSolidMaterial("ScheduleIArcade_M_CrownTrim",
                new Color(0.075f, 0.09f, 0.13f, 1f), 0.12f, 0.34f);
            Material coolNeon = CreateSolidMaterial("ScheduleIArcade_M_NeonWhite",
                new Color(0.62f, 0.62f, 0.6f, 1f), 0.05f, 0.48f,
                new Color(0.5f, 0.5f, 0.5f, 1f));
            Material warmNeon = CreateSolidMaterial("ScheduleIArcade_M_NeonRed",
                new Color(0.52f, 0.045f, 0.055f, 1f), 0.05f, 0.48f,
                new Color(2.0f, 0.255f, 0.255f, 1f));

            // Corner vertices of the remapped five-sided footprint: south-west,
            // south-east, north-east, north chamfer end and west chamfer start.
            var sw = new Vector3(FX(-2.67f), 0f, FZ(-3.02f));
            // Scaled corners are sw (-3.257, -4.047), se (3.221, -4.047), ne (3.221, 4.100),
            // nwStart (-3.257, 2.090) and nwEnd (-1.025, 4.100).
            var se = new Vector3(FX(2.64f), 0f, FZ(-3.02f));
            var ne = new Vector3(FX(2.64f), 0f, FZ(3.06f));
            var nwStart = new Vector3(FX(-2.67f), 0f, FZ(1.56f));
            var nwEnd = new Vector3(FX(-0.84f), 0f, FZ(3.06f));

            // Continue the baseboard along the chamfer on both sides of the door.
            Vector3 chamferDirection = (nwEnd - nwStart).normalized;
            // These repeat CreateMissingWalls' chamfer and door-edge arithmetic with the same
            // endpoints, _doorT and 0.95 half-width. If either copy changes alone, the baseboard
            // gap and the door opening no longer line up.
            Vector3 doorCenter = Vector3.Lerp(nwStart, nwEnd, _doorT);
            Vector3 doorEdgeA = doorCenter - chamferDirection * 0.95f;
            Vector3 doorEdgeB = doorCenter + chamferDirection * 0.95f;

            // Baseboards are 0.19 tall, centred at 0.095 so they run from y 0 to 0.19, and 0.075
            // deep, centred on the wall line. The west baseboard runs from sw to nwStart, and the
            // chamfer baseboard is split into two pieces that stop at the door edges.
            CreateTrimSegment("Arcade_Baseboard_South", parent, sw, se, 0.095f, 0.19f, 0.075f, baseboard);
            CreateTrimSegment("Arcade_Baseboard_East", parent, se, ne, 0.095f, 0.19f, 0.075f, baseboard);
            CreateTrimSegment("Arcade_Baseboard_North", parent, nwEnd, ne, 0.095f, 0.19f, 0.075f, baseboard);
            CreateTrimSegment("Arcade_Baseboard_West", parent, sw, nwStart, 0.095f, 0.19f, 0.075f, baseboard);
            CreateTrimSegment("Arcade_Baseboard_Chamfer_A", parent, nwStart, doorEdgeA, 0.095f, 0.19f, 0.075f, baseboard);
            CreateTrimSegment("Arcade_Baseboard_Chamfer_B", parent, doorEdgeB, nwEnd, 0.095f, 0.19f, 0.075f, baseboard);

            // Upper dark crown and neon guard lines run around the whole
            // perimeter, including the chamfer.
            CreatePerimeterBand("Arcade_Crown", parent, sw, se, ne, nwEnd, nwStart, 2.57f, 0.12f,
                0.085f, crown, crown);
            CreatePerimeterBand("Arcade_Neon", parent, sw, se, ne, nwEnd, nwStart, 2.43f, 0.03f,
                0.065f, warmNeon, coolNeon);

            // One corner column at each of the five corners.
            Vector3[] cornerPosts = { sw, se, ne, nwEnd, nwStart };
            // Columns are centred 1.30 up and 2.56 tall, so each runs from 0.02 to 2.58 and
            // reaches into the crown band. As decorative cuboids they have no colliders.
            for (int index = 0; index < cornerPosts.Length; index++)
            {
                CreateDecorativeCuboid($"Arcade_CornerColumn_{index + 1}", parent,
                    cornerPosts[index] + Vector3.up * 1.30f,
                    new Vector3(0.105f, 2.56f, 0.105f), Quaternion.identity, crown);
            }
        }

        /// <summary>
        /// Draws five trim segments around the footprint at one height. warmSide is used for the
        /// south and east runs and coolSide for the north, west and chamfer runs. The chamfer run
        /// is one piece that crosses the door opening, and callers here pass heights above the door
        /// frame.
        /// </summary>
        private void CreatePerimeterBand(
            string prefix, Transform parent, Vector3 southWest, Vector3 southEast,
            Vector3 northEast, Vector3 northWest, Vector3 chamferWest,
            float yCenter, float height, float depth, Material warmSide, Material coolSide)
        {
            CreateTrimSegment(prefix + "_South", parent, southWest, southEast, yCenter, height, depth, warmSide);
            CreateTrimSegment(prefix + "_East", parent, southEast, northEast, yCenter, height, depth, warmSide);
            CreateTrimSegment(prefix + "_North", parent, northWest, northEast, yCenter, height, depth, coolSide);
            CreateTrimSegment(prefix + "_West", parent, southWest, chamferWest, yCenter, height, depth, coolSide);
            CreateTrimSegment(prefix + "_Chamfer", parent, chamferWest, northWest, yCenter, height, depth, coolSide);
        }

        /// <summary>
        /// Aligns a decorative cuboid between two floor points at height yCenter, with the same
        /// Atan2 rotation as the wall segments. Segments of 0.02 or shorter are skipped. The length
        /// gains 0.035 so neighbouring trims overlap at the corners.
        /// </summary>
        private static void CreateTrimSegment(string name, Transform parent, Vector3 localA, Vector3 localB, float yCenter, float height, float depth, Material material)
        {
            Vector3 delta = localB - localA;
            float length = Mathf.Sqrt(delta.x * delta.x + delta.z * delta.z);
            if (length <= 0.02f) return;
            Quaternion rotation = Quaternion.Euler(0f, Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg, 0f);
            CreateDecorativeCuboid(name, parent, (localA + localB) * 0.5f + Vector3.up * yCenter,
                new Vector3(depth, height, length + 0.035f), rotation, material);
        }

        /// <summary>
        /// Like the wall builders, but it removes the cube's collider, so trim, frames and columns
        /// are visual only. Object.Destroy is deferred until the end of the current frame, so these
        /// colliders still exist for the rest of the frame in which the room is built.
        /// </summary>
        private static void CreateDecorativeCuboid(string name, Transform parent, Vector3 localPosition, Vector3 localScale, Quaternion localRotation, Material material)
        {
            GameObject trim = GameObject.CreatePrimitive(PrimitiveType.Cube);
            trim.name = name;
            trim.transform.SetParent(parent, false);
            trim.transform.localPosition = localPosition;
            trim.transform.localRotation = localRotation;
            trim.transform.localScale = localScale;
            Renderer renderer = trim.GetComponent<Renderer>();
            if (renderer != null) renderer.sharedMaterial = material;
            UnityEngine.Collider collider = trim.GetComponent<UnityEngine.Collider>();
            if (collider != null) UnityEngine.Object.Destroy(collider);
        }

        /// <summary>
        /// Flat-colour material with the same shader fallback order as the others, except that
        /// Unlit/Color is the last resort. Colour, metallic and smoothness go to both URP and
        /// built-in property names. Emission is set only when a colour is passed and the shader has
        /// _EmissionColor.
        /// </summary>
        private Material CreateSolidMaterial(string name, Color color, float metallic, float smoothness, Color? emission = null)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Lit") ??
                            Shader.Find("Standard") ??
                            Shader.Find("Unlit/Color");
            if (shader == null)
            {
                throw new InvalidOperationException("Could not find a shader for decorative material '" + name + "'.");
            }

            var material = new Material(shader) { name = name };
            _materials.Add(material);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smoothness);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", smoothness);
            if (emission.HasValue && material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", emission.Value);
                material.EnableKeyword("_EMISSION");
            }
            return material;
        }

        /// <summary>
        /// Returns a new material copied from the environment model's material, or null if no
        /// environment model was loaded. The copy shares the source's texture references. Each call
        /// makes a separate copy, so CreateMissingWalls and CreateStreetFighterDoorInfill each own
        /// one. The 0.45 by 0.3 tiling goes to the base, main and normal maps together, so the
        /// normal detail stays aligned with the colour.
        /// </summary>
        private Material CreateWallFillMaterial()
        {
            if (!_materialByModel.TryGetValue("Enviorment", out Material sourceMaterial) || sourceMaterial == null)
            {
                return null;
            }

            var material = new Material(sourceMaterial);
            material.name = "ScheduleIArcade_M_MissingWallFill";
            _materials.Add(material);

            var tiling = new Vector2(0.45f, 0.3f);
            var offset = new Vector2(0f, 0f);
            if (material.HasProperty("_BaseMap"))
            {
                material.SetTextureScale("_BaseMap", tiling);
                material.SetTextureOffset("_BaseMap", offset);
            }
            if (material.HasProperty("_MainTex"))
            {
                material.SetTextureScale("_MainTex", tiling);
                material.SetTextureOffset("_MainTex", offset);
            }
            if (material.HasProperty("_BumpMap"))
            {
                material.SetTextureScale("_BumpMap", tiling);
                material.SetTextureOffset("_BumpMap", offset);
            }
            return material;
        }

        /// <summary>
        /// A unit-high slab centred at y -0.5, so its top is exactly at y 0. It is sized 7.076 by
        /// 8.844, which covers the footprint's X range of -3.257..3.221 and Z range of
        /// -4.047..4.100. Its collider stays active while the renderer is hidden.
        /// </summary>
        private void CreateSafetyFloor(Transform parent)
        {
            GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.name = "RawArcade_SafetyFloor";
            floor.transform.SetParent(parent, false);
            // Invisible structural slab below the visible checkerboard floor.
            floor.transform.localPosition = new Vector3(0f, -0.5f, 0f);
            floor.transform.localScale = new Vector3(FSX(5.8f), 1f, FSZ(6.6f));
            Renderer renderer = floor.GetComponent<Renderer>();
            if (renderer != null)
            {
                // It remains only as a collider object.
                renderer.enabled = false;
            }
        }

        /// <summary>
        /// Recomputes the chamfer from the same endpoints as CreateMissingWalls, so both must
        /// change together. The inward side is the chamfer direction turned 90 degrees clockwise
        /// seen from above: direction (0.743, 0, 0.669) gives side (0.669, 0, -0.743), pointing
        /// south-east into the room. With _doorT at 0.53 the spawn sits at about (-1.439, 0.08,
        /// 2.450), yawed about 138 degrees to face inward.
        /// </summary>
        private void CreateActualDoorMarkers(Transform parent, out Transform spawnMarker, out Transform exitMarker)
        {
            // The spawn point sits just inside the chamfer door, facing into
            // the room.
            Vector3 doorEdgeA = new Vector3(FX(-2.67f), 0f, FZ(1.56f));
            Vector3 doorEdgeB = new Vector3(FX(-0.84f), 0f, FZ(3.06f));
            Vector3 doorAxis = doorEdgeB - doorEdgeA;
            Vector3 doorDirection = doorAxis.normalized;
            Vector3 doorSide = new Vector3(doorDirection.z, 0f, -doorDirection.x);
            Vector3 doorCenter = Vector3.Lerp(doorEdgeA, doorEdgeB, _doorT);
            Vector3 innerSide = doorSide;
            var spawn = new GameObject("ARCADE_SPAWN");
            spawn.transform.SetParent(parent, false);
            spawn.transform.localPosition = doorCenter + innerSide * 0.95f + Vector3.up * 0.08f;
            spawn.transform.localRotation = Quaternion.Euler(0f, Mathf.Atan2(innerSide.x, innerSide.z) * Mathf.Rad2Deg, 0f);
            spawnMarker = spawn.transform;

            // Exit marker just inside the same door.
            var exit = new GameObject("ARCADE_EXIT");
            exit.transform.SetParent(parent, false);
            // The exit marker is 0.48 in from the door, closer than the spawn, at a height of
            // 1.45. It keeps identity rotation.
            exit.transform.localPosition = doorCenter + innerSide * 0.48f + Vector3.up * 1.45f;
            exitMarker = exit.transform;

            // Door light stays inside beyond the doorway.
            CreatePointLight(parent, doorCenter + innerSide * 0.80f + Vector3.up * 1.75f, 3.6f, 0.8f);
        }

        /// <summary>
        /// Builds the door under one parent rotated so its local Z lies along the chamfer and its
        /// local X points across it, then places every piece in that local frame. Only the two
        /// leaves keep colliders, so they alone block the opening. Seal, windows, kick plates, push
        /// bars, glow and frame are visual only.
        /// </summary>
        private void CreateDoubleDoorOnChamfer(Transform parent, Vector3 center, Vector3 tangent, float totalWidth, float height)
        {
            Material leaf = CreateDoorMaterial(new Color(0.075f, 0.095f, 0.13f, 1f), "ScheduleIArcade_M_DoubleDoor");
            Material frame = CreateDoorMaterial(new Color(0.16f, 0.18f, 0.22f, 1f), "ScheduleIArcade_M_DoubleDoorFrame");
            Material glass = CreateDoorMaterial(new Color(0.08f, 0.19f, 0.27f, 1f), "ScheduleIArcade_M_DoubleDoorGlass");
            Material exitLight = CreateSolidMaterial("ScheduleIArcade_M_DoorExitGlow",
                new Color(0.42f, 0.015f, 0.025f, 1f), 0.04f, 0.40f,
                new Color(1.8f, 0.025f, 0.035f, 1f));

            var door = new GameObject("ARCADE_DOUBLE_DOOR_CHAMFER");
            door.transform.SetParent(parent, false);
            door.transform.localPosition = center;
            door.transform.localRotation = Quaternion.Euler(0f, Mathf.Atan2(tangent.x, tangent.z) * Mathf.Rad2Deg, 0f);

            // The door is aligned with the diagonal chamfer; its local Z runs
            // along the wall.
            float hingeLine = -0.014f;
            // The negative hingeLine makes the leaves overlap at the centre. With width 1.9, each
            // leaf is (1.9 + 0.014) / 2 = 0.957 wide and centred at ±0.4715, so one spans -0.95 to
            // 0.007 and the other -0.007 to 0.95. Their outer edges fall exactly on the 0.95
            // half-opening.
            float leafWidth = (totalWidth - hingeLine) * 0.5f;
            float leafHeight = height;
            float lineLeaf = -(leafWidth + hingeLine) * 0.5f;
            float lineRight = (leafWidth + hingeLine) * 0.5f;

            CreateDoorPiece("Arcade_DoubleDoor_Chamfer_A", door.transform, new Vector3(0f, leafHeight * 0.5f, lineLeaf), new Vector3(0.09f, leafHeight, leafWidth), leaf, true);
            CreateDoorPiece("Arcade_DoubleDoor_Chamfer_B", door.transform, new Vector3(0f, leafHeight * 0.5f, lineRight), new Vector3(0.09f, leafHeight, leafWidth), leaf, true);
            CreateDoorPiece("Arcade_DoubleDoor_Chamfer_CenterSeal", door.transform, new Vector3(0.058f, leafHeight * 0.5f, 0f), new Vector3(0.024f, leafHeight - 0.03f, 0.038f), frame, false);
            CreateDoorPiece("Arcade_DoubleDoor_Chamfer_A_Window", door.transform, new Vector3(0.052f, 1.47f, lineLeaf), new Vector3(0.018f, 0.72f, leafWidth * 0.62f), glass, false);
            CreateDoorPiece("Arcade_DoubleDoor_Chamfer_B_Window", door.transform, new Vector3(0.052f, 1.47f, lineRight), new Vector3(0.018f, 0.72f, leafWidth * 0.62f), glass, false);

            // Visible utility details: kick plates, push bars and an exit glow.
            CreateDoorPiece("Arcade_DoubleDoor_Chamfer_A_KickPlate", door.transform, new Vector3(0.056f, 0.27f, lineLeaf), new Vector3(0.022f, 0.36f, leafWidth * 0.72f), frame, false);
            CreateDoorPiece("Arcade_DoubleDoor_Chamfer_B_KickPlate", door.transform, new Vector3(0.056f, 0.27f, lineRight), new Vector3(0.022f, 0.36f, leafWidth * 0.72f), frame, false);
            CreateDoorPiece("Arcade_DoubleDoor_Chamfer_A_PushBar", door.transform, new Vector3(0.08f, 0.95f, lineLeaf), new Vector3(0.055f, 0.07f, leafWidth * 0.58f), frame, false);
            CreateDoorPiece("Arcade_DoubleDoor_Chamfer_B_PushBar", door.transform, new Vector3(0.08f, 0.95f, lineRight), new Vector3(0.055f, 0.07f, leafWidth * 0.58f), frame, false);
            // The exit glow is centred at height + 0.3, a band from about 2.415 to 2.545, above
            // the frame top.
            CreateDoorPiece("Arcade_DoubleDoor_Chamfer_ExitGlow", door.transform, new Vector3(0.075f, height + 0.3f, 0f), new Vector3(0.032f, 0.13f, 0.44f), exitLight, false);

            // Header and jambs around the opening, square to the diagonal.
            float headerThickness = 0.105f;
            // Jambs sit just outside the opening, centred at ±(0.95 + 0.0525). The header spans y
            // 2.18 to 2.33 and is totalWidth + 0.21 = 2.11 long, exactly the distance between the
            // jambs' outer faces.
            CreateDoorPiece("Arcade_DoubleDoor_Chamfer_Frame_A", door.transform, new Vector3(0.005f, leafHeight * 0.5f, -totalWidth * 0.5f - headerThickness * 0.5f),
                new Vector3(0.14f, leafHeight + 0.15f, headerThickness), frame, false);
            CreateDoorPiece("Arcade_DoubleDoor_Chamfer_Frame_B", door.transform, new Vector3(0.005f, leafHeight * 0.5f, totalWidth * 0.5f + headerThickness * 0.5f),
                new Vector3(0.14f, leafHeight + 0.15f, headerThickness), frame, false);
            CreateDoorPiece("Arcade_DoubleDoor_Chamfer_Frame_Top", door.transform, new Vector3(0.005f, leafHeight + 0.075f, 0f),
                new Vector3(0.14f, 0.15f, totalWidth + 0.21f), frame, false);
        }

        private void CreateDoubleDoorOnWestWall(Transform parent, float wallX, float centerZ, float totalWidth, float height)
        {
            Material leaf = CreateDoorMaterial(new Color(0.075f, 0.095f, 0.13f, 1f), "ScheduleIArcade_M_DoubleDoor");
            Material frame = CreateDoorMaterial(new Color(0.16f, 0.18f, 0.22f, 1f), "ScheduleIArcade_M_DoubleDoorFrame");
            Material glass = CreateDoorMaterial(new Color(0.08f, 0.19f, 0.27f, 1f), "ScheduleIArcade_M_DoubleDoorGlass");

            // Two push leaves separated by a narrow center seal.
            float centerSeal = 0.035f;
            float leafWidth = (totalWidth - centerSeal) * 0.5f;
            float leafHeight = height;
            float southLeafZ = centerZ - (leafWidth + centerSeal) * 0.5f;
            float northLeafZ = centerZ + (leafWidth + centerSeal) * 0.5f;

            CreateDoorPiece("Arcade_DoubleDoor_West_South", parent, new Vector3(wallX, leafHeight * 0.5f, southLeafZ), new Vector3(0.09f, leafHeight, leafWidth), leaf, true);
            CreateDoorPiece("Arcade_DoubleDoor_West_North", parent, new Vector3(wallX, leafHeight * 0.5f, northLeafZ), new Vector3(0.09f, leafHeight, leafWidth), leaf, true);
            CreateDoorPiece("Arcade_DoubleDoor_West_South_Window", parent, new Vector3(wallX + 0.052f, 1.47f, southLeafZ), new Vector3(0.018f, 0.72f, leafWidth * 0.62f), glass, false);
            CreateDoorPiece("Arcade_DoubleDoor_West_North_Window", parent, new Vector3(wallX + 0.052f, 1.47f, northLeafZ), new Vector3(0.018f, 0.72f, leafWidth * 0.62f), glass, false);

            // Rectangular frame/header around the complete double door.
            CreateDoorPiece("Arcade_DoubleDoor_West_Frame_South", parent, new Vector3(wallX + 0.005f, leafHeight * 0.5f, centerZ - totalWidth * 0.5f - 0.0525f),
                new Vector3(0.14f, leafHeight + 0.15f, 0.105f), frame, false);
            CreateDoorPiece("Arcade_DoubleDoor_West_Frame_North", parent, new Vector3(wallX + 0.005f, leafHeight * 0.5f, centerZ + totalWidth * 0.5f + 0.0525f),
                new Vector3(0.14f, leafHeight + 0.15f, 0.105f), frame, false);
            CreateDoorPiece("Arcade_DoubleDoor_West_Frame_Top", parent, new Vector3(wallX + 0.005f, leafHeight + 0.075f, centerZ),
                new Vector3(0.14f, 0.15f, totalWidth + 0.21f), frame, false);
        }

        private void CreateDoubleDoor(Transform parent, float centerX, float wallZ, float totalWidth, float height)
        {
            Material leaf = CreateDoorMaterial(new Color(0.075f, 0.095f, 0.13f, 1f), "ScheduleIArcade_M_DoubleDoor");
            Material frame = CreateDoorMaterial(new Color(0.16f, 0.18f, 0.22f, 1f), "ScheduleIArcade_M_DoubleDoorFrame");
            Material glass = CreateDoorMaterial(new Color(0.08f, 0.19f, 0.27f, 1f), "ScheduleIArcade_M_DoubleDoorGlass");

            float centerSeal = 0.035f;
            float leafWidth = (totalWidth - centerSeal) * 0.5f;
            float leafHeight = height;
            float leafLeftX = centerX - (leafWidth + centerSeal) * 0.5f;
            float leafRightX = centerX + (leafWidth + centerSeal) * 0.5f;

            CreateDoorPiece("Arcade_DoubleDoor_Left", parent, new Vector3(leafLeftX, leafHeight * 0.5f, wallZ), new Vector3(leafWidth, leafHeight, 0.09f), leaf, true);
            CreateDoorPiece("Arcade_DoubleDoor_Right", parent, new Vector3(leafRightX, leafHeight * 0.5f, wallZ), new Vector3(leafWidth, leafHeight, 0.09f), leaf, true);
            CreateDoorPiece("Arcade_DoubleDoor_Left_Window", parent, new Vector3(leafLeftX, 1.47f, wallZ - 0.052f), new Vector3(leafWidth * 0.62f, 0.72f, 0.018f), glass, false);
            CreateDoorPiece("Arcade_DoubleDoor_Right_Window", parent, new Vector3(leafRightX, 1.47f, wallZ - 0.052f), new Vector3(leafWidth * 0.62f, 0.72f, 0.018f), glass, false);

            // Simple horizontal frame/header around the complete double door.
            CreateDoorPiece("Arcade_DoubleDoor_Frame_Left", parent, new Vector3(centerX - totalWidth * 0.5f - 0.0525f, leafHeight * 0.5f, wallZ - 0.005f),
                new Vector3(0.105f, leafHeight + 0.15f, 0.14f), frame, false);
            CreateDoorPiece("Arcade_DoubleDoor_Frame_Right", parent, new Vector3(centerX + totalWidth * 0.5f + 0.0525f, leafHeight * 0.5f, wallZ - 0.005f),
                new Vector3(0.105f, leafHeight + 0.15f, 0.14f), frame, false);
            CreateDoorPiece("Arcade_DoubleDoor_Frame_Top", parent, new Vector3(centerX, leafHeight + 0.075f, wallZ - 0.005f),
                new Vector3(totalWidth + 0.21f, 0.15f, 0.14f), frame, false);
        }

        /// <summary>
        /// Places a cube primitive in parent's local frame with the given material. When
        /// keepCollider is false, the BoxCollider is destroyed at the end of the frame.
        /// </summary>
        private static void CreateDoorPiece(string name, Transform parent, Vector3 localPosition, Vector3 localScale, Material material, bool keepCollider)
        {
            GameObject piece = GameObject.CreatePrimitive(PrimitiveType.Cube);
            piece.name = name;
            piece.transform.SetParent(parent, false);
            piece.transform.localPosition = localPosition;
            piece.transform.localScale = localScale;

            Renderer renderer = piece.GetComponent<Renderer>();
            if (renderer != null)
            {
                renderer.sharedMaterial = material;
            }

            if (!keepCollider)
            {
                Collider collider = piece.GetComponent<Collider>();
                if (collider != null)
                {
                    UnityEngine.Object.Destroy(collider);
                }
            }
        }

        /// <summary>
        /// Uses the same shader fallback as CreateSolidMaterial, with fixed metallic 0.15 and
        /// smoothness 0.32. _Glossiness is not set, so a built-in Standard fallback keeps its
        /// default gloss. The TV cabinet parts use it too.
        /// </summary>
        private Material CreateDoorMaterial(Color color, string name)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Lit") ??
                            Shader.Find("Standard") ??
                            Shader.Find("Unlit/Color");
            if (shader == null)
            {
                throw new InvalidOperationException("Could not find a shader for the arcade double door.");
            }

            var material = new Material(shader);
            material.name = name;
            _materials.Add(material);

            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0.15f);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.32f);
            return material;
        }

        private void CreateInteractiveArcadeTv(Transform parent)
        {
            // Pre-place the TV cabinet against the north wall. The console,
            // bezel and accents reuse the room's interior paint language.
            var root = new GameObject("ARCADE_CABINET_TV");
            root.transform.SetParent(parent, false);
            // This position is room-local and does not go through FX/FZ, so changing the footprint
            // scales moves the walls but not the TV. For reference, the north wall's inner face is
            // at about 4.100 − 0.121 = 3.980.
            root.transform.localPosition = new Vector3(1.32f, 0.044f, 3.70f);

            Material body = CreateDoorMaterial(new Color(0.025f, 0.035f, 0.065f, 1f), "ScheduleIArcade_M_TvBody");
            Material bezel = CreateDoorMaterial(new Color(0.075f, 0.09f, 0.14f, 1f), "ScheduleIArcade_M_TvBezel");
            Material cyan = CreateDoorMaterial(new Color(0.05f, 0.55f, 0.85f, 1f), "ScheduleIArcade_M_TvAccent");
            Material red = CreateDoorMaterial(new Color(0.75f, 0.08f, 0.22f, 1f), "ScheduleIArcade_M_TvControl");

            // The screen faces the cabinet's local -Z, toward the room interior.
            CreateTvPiece("ArcadeTv_Base", root.transform, new Vector3(0f, 0.10f, 0.01f), new Vector3(1.46f, 0.20f, 0.62f), body, true);
            CreateTvPiece("ArcadeTv_Console", root.transform, new Vector3(0f, 0.47f, 0.04f), new Vector3(1.34f, 0.64f, 0.50f), body, true);
            CreateTvPiece("ArcadeTv_ControlShelf", root.transform, new Vector3(0f, 0.80f, -0.19f), new Vector3(1.28f, 0.11f, 0.38f), bezel, true);
            CreateTvPiece("ArcadeTv_ScreenBezel", root.transform, new Vector3(0f, 1.32f, 0.01f), new Vector3(1.58f, 0.96f, 0.22f), bezel, true);
            CreateTvPiece("ArcadeTv_TopAccent", root.transform, new Vector3(0f, 1.84f, 0.01f), new Vector3(1.44f, 0.055f, 0.24f), cyan, false);
            CreateTvPiece("ArcadeTv_ControlLeft", root.transform, new Vector3(-0.24f, 0.87f, -0.39f), new Vector3(0.16f, 0.06f, 0.16f), red, false);
            CreateTvPiece("ArcadeTv_ControlRight", root.transform, new Vector3(0.24f, 0.87f, -0.39f), new Vector3(0.16f, 0.06f, 0.16f), red, false);

            GameObject screen = GameObject.CreatePrimitive(PrimitiveType.Quad);
            screen.name = "ARCADE_SCREEN_TV";
            screen.transform.SetParent(root.transform, false);
            // The bezel's front face is at z 0.01 − 0.11 = −0.10, so the screen quad at −0.1055
            // sits 0.0055 in front of it. At 1.35 by 0.73 it fits inside the 1.58 by 0.96 bezel.
            screen.transform.localPosition = new Vector3(0f, 1.32f, -0.1055f);
            screen.transform.localRotation = Quaternion.identity;
            screen.transform.localScale = new Vector3(1.35f, 0.73f, 1f);
            Renderer renderer = screen.GetComponent<Renderer>();
            if (renderer != null)
            {
                renderer.sharedMaterial = CreateTvStandbyMaterial();
            }

            MelonLogger.Msg("Pre-placed interactive Arcade TV flush against north wall: Pong + Snake, E to interact.");
        }

        /// <summary>
        /// Behaves the same as CreateDoorPiece: a cube placed in parent space, with its collider
        /// removed unless keepCollider is true.
        /// </summary>
        private static void CreateTvPiece(string name, Transform parent, Vector3 localPosition, Vector3 localScale, Material material, bool keepCollider)
        {
            GameObject piece = GameObject.CreatePrimitive(PrimitiveType.Cube);
            piece.name = name;
            piece.transform.SetParent(parent, false);
            piece.transform.localPosition = localPosition;
            piece.transform.localScale = localScale;
            Renderer renderer = piece.GetComponent<Renderer>();
            if (renderer != null) renderer.sharedMaterial = material;
            if (!keepCollider)
            {
                Collider collider = piece.GetComponent<Collider>();
                if (collider != null) UnityEngine.Object.Destroy(collider);
            }
        }

        /// <summary>
        /// Builds the TV's idle screen through CreateAttractScreenMaterial, under its own texture
        /// key in _textures.
        /// </summary>
        private Material CreateTvStandbyMaterial()
        {
            return CreateAttractScreenMaterial("ScheduleIArcade_M_TvStandby", "__arcade_tv_standby", "ARCADE TV",
                "$10 PLAY", new UnityEngine.Color32(22, 230, 255, 255), new UnityEngine.Color32(255, 55, 155, 255));
        }

        /// <summary>
        /// Looks up ARCADE_CABINET_01 and 02 by name, replaces each body material with a generated
        /// DOOM cabinet texture, and adds an angled screen quad; a missing cabinet is skipped. The
        /// FBX material built earlier for the cabinet stays in _materials and _materialByModel, so
        /// Dispose still destroys it.
        /// </summary>
        private void CreateCabinetScreens(Transform root)
        {
            // Fit a screen onto each of the two upright cabinets and apply the
            // DOOM cabinet artwork to their bodies.
            for (int cabinetIndex = 1; cabinetIndex <= 2; cabinetIndex++)
            {
                string suffix = cabinetIndex.ToString("00");
                Transform machine = FindDeepChild(root, "ARCADE_CABINET_" + suffix);
                if (machine == null) continue;

                Renderer machineRenderer = machine.GetComponent<Renderer>();
                if (machineRenderer != null)
                {
                    machineRenderer.sharedMaterial = CreateDoomCabinetMaterial(cabinetIndex);
                }

                GameObject screen = GameObject.CreatePrimitive(PrimitiveType.Quad);
                screen.name = "ARCADE_SCREEN_" + suffix;
                screen.transform.SetParent(machine, false);

                // Cabinet 02 gets its screen on the right side, cabinet 01 on
                // the left side.
                bool rightSide = (cabinetIndex == 2);
                // The normal (±0.937, 0.348, 0) is about unit length and leans about 20 degrees up
                // from horizontal. The quad is moved 0.009 along it from the panel centre (±0.075,
                // 0.277, 0) in the cabinet's local space, so it sits just off the surface.
                var machine2Normal = rightSide ? new Vector3(0.937f, 0.348f, 0f) : new Vector3(-0.937f, 0.348f, 0f);
                var machine2Center = new Vector3(rightSide ? 0.075f : -0.075f, 0.277f, 0f);
                screen.transform.localPosition = machine2Center + machine2Normal * 0.009f;
                screen.transform.localRotation = Quaternion.LookRotation(machine2Normal, Vector3.up);
                // Negative X scale cancels the horizontal mirroring of the quad.
                screen.transform.localScale = new Vector3(-0.35f, 0.245f, 1f);
                Renderer screenRenderer = screen.GetComponent<Renderer>();
                if (screenRenderer != null)
                {
                    // The label depends on DoomCabinetModBridge.IsReady for the matching edition:
                    // cabinet 1 checks DoomI and cabinet 2 checks DoomII. When ready, the screen
                    // shows the edition title and '$10 PLAY' in red and orange tones. Otherwise it
                    // shows 'TEST MODE' and '$10 TEST' in blue.
                    bool ready = DoomCabinetModBridge.IsReady(cabinetIndex == 1 ? DoomCabinetEdition.DoomI : DoomCabinetEdition.DoomII, out string reason);
                    screenRenderer.sharedMaterial = CreateAttractScreenMaterial(
                        "ScheduleIArcade_M_CabinetScreen" + suffix,
                        "__arcade_cabinet_standby_" + suffix,
                        ready ? (cabinetIndex == 1 ? "DOOM I" : "DOOM II") : "TEST MODE",
                        ready ? "$10 PLAY" : "$10 TEST",
                        ready
                            ? (cabinetIndex == 1 ? new Color32(255, 79, 28, 255) : new Color32(255, 58, 58, 255))
                            : new Color32(60, 190, 255, 255),
                        ready
                            ? (cabinetIndex == 1 ? new Color32(255, 200, 86, 255) : new Color32(255, 185, 185, 255))
                            : new Color32(155, 230, 255, 255));
                }
            }
        }

        /// <summary>
        /// Any index other than 2 maps to DoomI. The material starts untextured because
        /// CreateUnlitTextureMaterial gets an empty name. It then receives the generated texture,
        /// stored under a per-index key so Dispose destroys it.
        /// </summary>
        private Material CreateDoomCabinetMaterial(int index)
        {
            var edition = index == 2 ? DoomCabinetEdition.DoomII : DoomCabinetEdition.DoomI;
            string textureKey = "__arcade_doom_cabinet_" + index.ToString();
            var material = CreateUnlitTextureMaterial(string.Empty, "ScheduleIArcade_M_DoomCabinet" + index.ToString());
            var texture = DoomCabinetTextureFactory.Create("ScheduleIArcade_DoomCabinet" + index.ToString(), edition == DoomCabinetEdition.DoomII);
            _textures[textureKey] = texture;
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            return material;
        }

        /// <summary>
        /// Lays a quad flat on top of the ARCADE_CABINET_PACMAN mesh, 0.004 above its highest
        /// point, and returns quietly if the table or its mesh is missing. The -90 degree X
        /// rotation turns the quad's height onto the table's Z axis, so width follows bounds X and
        /// height follows bounds Z.
        /// </summary>
        private void CreatePacmanTableScreen(Transform root)
        {
            Transform table = FindDeepChild(root, "ARCADE_CABINET_PACMAN");
            if (table == null)
            {
                return;
            }

            MeshFilter meshFilter = table.GetComponent<MeshFilter>();
            if (meshFilter == null || meshFilter.sharedMesh == null)
            {
                return;
            }

            Bounds localBounds = meshFilter.sharedMesh.bounds;
            var screen = GameObject.CreatePrimitive(PrimitiveType.Quad);
            screen.name = "ARCADE_SCREEN_PACMAN";
            screen.transform.SetParent(table, false);
            screen.transform.localPosition = new Vector3(localBounds.center.x, localBounds.max.y + 0.004f, localBounds.center.z);
            screen.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            // Width is 46% of the table's X size capped at 1.1, and height is 48% of its Z size
            // capped at 0.48, with X negated. Example: bounds of 1.8 by 0.9 give 0.828 by 0.432.
            screen.transform.localScale = new Vector3(
                -Mathf.Min(1.1f, localBounds.size.x * 0.46f),
                Mathf.Min(0.48f, localBounds.size.z * 0.48f), 1f);
            Renderer renderer = screen.GetComponent<Renderer>();
            if (renderer != null)
            {
                renderer.sharedMaterial = CreateAttractScreenMaterial(
                    "ScheduleIArcade_M_PacmanCocktailScreen", "__arcade_pacman_standby",
                    "PAC-MAN", "$10 PLAY",
                    new Color32(255, 224, 42, 255), new Color32(52, 110, 255, 255));
            }

            MelonLogger.Msg("Pre-placed Pac-Man cocktail table is interactive: aim at its top and press E to play.");
        }

        /// <summary>
        /// Looks up objects named 'Pinball Machine 01' to '04', skipping any that are missing or
        /// have no mesh. Each screen is a quad lying on the machine's playfield, sized from its
        /// local bounds.
        /// </summary>
        private void CreatePinballTableScreens(Transform root)
        {
            for (int i = 1; i <= 4; i++)
            {
                string objectName = "Pinball Machine " + i.ToString("00");
                Transform table = FindDeepChild(root, objectName);
                MeshFilter meshFilter = table?.GetComponent<MeshFilter>();
                if (table == null || meshFilter == null || meshFilter.sharedMesh == null)
                {
                    continue;
                }

                Bounds localBounds = meshFilter.sharedMesh.bounds;
                string suffix = "PINBALL" + i.ToString("00");
                var screen = GameObject.CreatePrimitive(PrimitiveType.Quad);
                screen.name = "ARCADE_SCREEN_" + suffix;
                screen.transform.SetParent(table, false);
                // The screen lies on the pinball's sloped playfield glass,
                // tilted toward +X for machines 3-4 and toward -X for 1-2.
                bool longWallMachine = i >= 3;
                // The normal (±0.148, 0.989, 0) leans about 8.5 degrees from vertical.
                // LookRotation with +X as the up hint points the quad's Z along that normal, and
                // the quad is lifted 0.007 along it from (±0.1, 0.012, bounds centre z).
                var normal = longWallMachine ? new Vector3(0.148f, 0.989f, 0f) : new Vector3(-0.148f, 0.989f, 0f);
                var offset = new Vector3(longWallMachine ? 0.1f : -0.1f, 0.012f, localBounds.center.z);
                screen.transform.localPosition = offset + normal * 0.007f;
                var screenRotation = Quaternion.LookRotation(normal, Vector3.right);
                if (longWallMachine)
                {
                    // Machines 3-4 face the other way, so their screens are
                    // turned 180 degrees around the quad's normal.
                    screenRotation *= Quaternion.AngleAxis(RequestedPinballYaw, Vector3.forward);
                }
                screen.transform.localRotation = screenRotation;
                // Medium displays on machines 1-2 and larger ones on 3-4, all
                // kept inside their own footprint. Negative X scale keeps the
                // image unmirrored.
                var screenScale = i <= 2
                    ? new Vector3(
                        -Mathf.Min(localBounds.size.z * 0.75f, 0.44f),
                        Mathf.Min(localBounds.size.x * 0.72f, 0.67f), 1f)
                    : new Vector3(
                        -Mathf.Min(localBounds.size.z * 0.89f, 0.54f),
                        Mathf.Min(localBounds.size.x * 0.79f, 0.74f), 1f);
                // The quad's width follows bounds Z and its height follows bounds X. Example for
                // machine 1 with bounds of 1.5 (x) by 0.7 (z): width −min(0.525, 0.44) = −0.44 and
                // height min(1.08, 0.67) = 0.67.
                screen.transform.localScale = screenScale;
                Renderer renderer = screen.GetComponent<Renderer>();
                if (renderer != null)
                {
                    renderer.sharedMaterial = CreateAttractScreenMaterial(
                        "ScheduleIArcade_M_PinballScreen" + i.ToString(),
                        "__arcade_pinball_standby_" + i.ToString(),
                        "SPACE CADET", "$10 PLAY",
                        new Color32(82, 207, 255, 255), new Color32(255, 218, 96, 255));
                }
            }

            MelonLogger.Msg("Four Space Cadet pinball displays were fitted and unmirrored on their sloped playfield glass.");
        }

        /// <summary>
        /// Tries Unlit/Texture first, then URP Unlit, URP Lit and Standard. An empty texture name
        /// makes LoadTexture return null, so callers pass string.Empty to get a bare material and
        /// then assign a generated texture themselves.
        /// </summary>
        private Material CreateUnlitTextureMaterial(string textureName, string materialName)
        {
            Shader shader = Shader.Find("Unlit/Texture") ??
                            Shader.Find("Universal Render Pipeline/Unlit") ??
                            Shader.Find("Universal Render Pipeline/Lit") ??
                            Shader.Find("Standard");
            if (shader == null)
            {
                throw new InvalidOperationException("Could not find a shader for arcade helper material.");
            }

            var material = new Material(shader) { name = materialName };
            _materials.Add(material);
            Texture2D texture = LoadTexture(textureName);
            if (texture != null)
            {
                if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
                if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            }
            if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0f);
            return material;
        }

        /// <summary>
        /// Generates a 128×72 attract texture with the given title, subtitle and accent colours. It
        /// uses that texture as the base map and, where the shader has one, as the emission map
        /// with white emission. The texture name drops the key's leading underscores, so
        /// '__arcade_tv_standby' becomes 'ScheduleIArcade_arcade_tv_standby'. Storing it under
        /// textureKey registers it for Dispose, and reusing a key overwrites the earlier entry.
        /// </summary>
        private Material CreateAttractScreenMaterial(string materialName, string textureKey, string title,
            string subtitle, UnityEngine.Color32 accent, UnityEngine.Color32 accent2)
        {
            var material = CreateUnlitTextureMaterial(string.Empty, materialName);
            var texture = ArcadeAttractScreenFactory.Create("ScheduleIArcade_" + textureKey.TrimStart('_'),
                128, 72, title, subtitle, accent, accent2);
            _textures[textureKey] = texture;
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            if (material.HasProperty("_EmissionMap"))
            {
                material.SetTexture("_EmissionMap", texture);
                if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", UnityEngine.Color.white);
                material.EnableKeyword("_EMISSION");
            }
            return material;
        }

        /// <summary>
        /// Adds four ceiling lights at a height of 2.35 (range 5.2, intensity 2.0): warm over the
        /// south half and cool over the north. Two lower coloured lights at 1.45 follow, blue near
        /// the west wall and pink near the east. Positions go through FX/FZ, so the first light
        /// sits at (−2.196, 2.35, −2.479). None of them casts shadows.
        /// </summary>
        private static void CreateInteriorLights(Transform parent)
        {
            var warm = new Color(1f, 0.88f, 0.72f, 1f);
            var cool = new Color(0.83f, 0.9f, 1f, 1f);
            var neonBlue = new Color(0.08f, 0.82f, 1f, 1f);
            var neonPink = new Color(1f, 0.12f, 0.48f, 1f);
            CreatePointLight(parent, new Vector3(FX(-1.80f), 2.35f, FZ(-1.85f)), 5.2f, 2.0f, warm);
            CreatePointLight(parent, new Vector3(FX(1.45f), 2.35f, FZ(-1.65f)), 5.2f, 2.0f, warm);
            CreatePointLight(parent, new Vector3(FX(-1.55f), 2.35f, FZ(1.85f)), 5.2f, 2.0f, cool);
            CreatePointLight(parent, new Vector3(FX(1.50f), 2.35f, FZ(1.85f)), 5.2f, 2.0f, cool);
            CreatePointLight(parent, new Vector3(FX(-2.34f), 1.45f, FZ(-0.20f)), 3.2f, 1.1f, neonBlue);
            CreatePointLight(parent, new Vector3(FX(2.20f), 1.45f, FZ(0.90f)), 3.2f, 1.1f, neonPink);
        }

        /// <summary>
        /// White overload, used for the light inside the door.
        /// </summary>
        private static void CreatePointLight(Transform parent, Vector3 localPosition, float range, float intensity)
        {
            CreatePointLight(parent, localPosition, range, intensity, Color.white);
        }

        /// <summary>
        /// Adds a shadowless point light on its own child object. Every light made here is named
        /// ArcadeInteriorLight.
        /// </summary>
        private static void CreatePointLight(Transform parent, Vector3 localPosition, float range, float intensity, Color color)
        {
            var lightObject = new GameObject("ArcadeInteriorLight");
            lightObject.transform.SetParent(parent, false);
            lightObject.transform.localPosition = localPosition;
            var light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = range;
            light.intensity = intensity;
            light.color = color;
            light.shadows = LightShadows.None;
        }

        /// <summary>
        /// Depth-first, pre-order search that checks root itself first and compares names without
        /// regard to case. The first match in child order wins, and recursion goes as deep as the
        /// hierarchy.
        /// </summary>
        private static Transform FindDeepChild(Transform root, string name)
        {
            if (root.name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return root;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindDeepChild(root.GetChild(i), name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Destroys every tracked material, texture and mesh and empties the collections, so a
        /// second call finds nothing to do. Object.Destroy takes effect at the end of the frame.
        /// GameObjects under the room root are not touched, and any renderer or filter still
        /// pointing at these assets loses them once they are destroyed.
        /// </summary>
        public void Dispose()
        {
            foreach (Material material in _materials)
            {
                if (material != null)
                {
                    UnityEngine.Object.Destroy(material);
                }
            }
            _materials.Clear();
            // _materialByModel holds only materials that are also in _materials, so clearing it
            // needs no separate Destroy.
            _materialByModel.Clear();

            foreach (Texture2D texture in _textures.Values)
            {
                if (texture != null)
                {
                    UnityEngine.Object.Destroy(texture);
                }
            }
            _textures.Clear();

            foreach (Mesh mesh in _meshes)
            {
                if (mesh != null)
                {
                    UnityEngine.Object.Destroy(mesh);
                }
            }
            _meshes.Clear();
        }
    }
}
