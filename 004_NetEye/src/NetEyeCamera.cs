/*
 * Builds and drives wall-mounted security-camera rigs. Each instance owns a visual model, a
 * pan/tilt HeadPivot, a box hitbox, a disabled Unity Camera that renders into its own
 * RenderTexture, and in vanilla or procedural split rigs a blinking LED. Create and Attach run the
 * build steps in a fixed order: the visual build sets HeadPivot and the LED and returns the eye
 * offset, then come the hitbox, the feed camera and LED registration. Models are built from
 * vanilla game parts first, then from a GLB mesh, then from procedural parts. CaptureSnapshot and
 * SavePhotoPng render the feed on demand and restore camera state afterwards. Static state is
 * shared by every camera: cached meshes, shaders and materials, the one blink material recoloured
 * by TickLeds, and the set of feed-camera pointers that the render-pipeline hooks check around
 * each render.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelonLoader;
using Il2CppScheduleOne.Building;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace NetEye
{
    internal sealed partial class NetEyeCamera
    {
        /// <summary>
        /// Display name; it also goes into the root object name "NetEye_&lt;name&gt;" and the
        /// render texture name.
        /// </summary>
        public string Name;
        /// <summary>
        /// Top of the rig hierarchy. Its local +Z is the direction the builders push the model away
        /// from the wall, and Destroy removes everything under it.
        /// </summary>
        public GameObject Root;
        /// <summary>
        /// Object that ApplyRotation turns; the feed camera and, in split rigs, the head mesh hang
        /// under it.
        /// </summary>
        public GameObject HeadPivot;
        public Camera UnityCam;
        /// <summary>
        /// Render target of the feed camera, sized by the width and height passed to Create or
        /// Attach; Destroy releases it.
        /// </summary>
        public RenderTexture RT;
        /// <summary>
        /// CPU-readable copy of the last CaptureSnapshot, created lazily at RT's size.
        /// </summary>
        public Texture2D Snapshot;
        /// <summary>
        /// Time.unscaledTime of the last CaptureSnapshot that reached the end of its render and
        /// readback.
        /// </summary>
        public float LastSnapshotTime;
        /// <summary>
        /// Pan angle in degrees. Pan wraps it with % 360; SetPanTilt stores it as given.
        /// </summary>
        public float PanDeg;
        /// <summary>
        /// Tilt in degrees. Tilt clamps it to -80..80; SetPanTilt does not.
        /// </summary>
        public float TiltDeg;
        /// <summary>
        /// True for rigs made by Attach on a host object, false for Create.
        /// </summary>
        public bool IsVanilla;
        /// <summary>
        /// GetInstanceID of the host object for Attach rigs; stays 0 for Create.
        /// </summary>
        public int HostGoId;

        // Largest dimension (m) every camera model is scaled to, whatever its source mesh size.
        public const float ModelTargetSize = 0.51f;
        // Default feed-camera eye offset along the lens axis (root space).
        private const float FeedCamFrontZ = 0.57f;
        // How far the feed camera's eye sits in front of the lens face.
        private const float EyeAheadOfLens = 0.04f;
        /// <summary>
        /// Near plane 0.05 m from the eye, which itself sits EyeAheadOfLens (0.04 m) in front of
        /// the lens face.
        /// </summary>
        private const float FeedNearClip = 0.05f;
        /// <summary>
        /// Field of view at ZoomFactor 1; ApplyZoom divides it by the zoom factor.
        /// </summary>
        private const float FeedCamFov = 70f;
        // Minimum air gap (root Z, local m) between the model's back and the wall it hangs on.
        private const float WallClearance = 0.005f;

        // Detail-extra dimensions (plate, screws, cable, lens, LED).
        private const float PlateT = 0.006f;
        /// <summary>
        /// The plate is 7% wider and 4.5% taller than the body bounds. These values are in
        /// body-local units, before the rig scale is applied.
        /// </summary>
        private const float PlateWMul = 1.07f;
        private const float PlateHMul = 1.045f;
        private const float PlateYOff = 0f;
        /// <summary>
        /// Screw and cable diameters are body-local units too, so they grow and shrink with the rig
        /// scale, like the plate.
        /// </summary>
        private const float ScrewDia = 0.016f;
        private const float ScrewInset = 0.024f;
        private const float CableDia = 0.010f;
        /// <summary>
        /// Lens glass and ring diameters as fractions of the smaller side of the head face, used
        /// when the parts carry no lens layout of their own.
        /// </summary>
        private const float GlassDiaMul = 0.5f;
        private const float RingDiaMul = 0.62f;
        private const float LedDia = 0.013f;

        // Shared primitive meshes for the detail extras (read once per Cube/Cylinder/Sphere).
        private static Mesh _primCube, _primCyl, _primSphere;
        // Last material template passed to a vanilla build.
        internal static Material LastTemplate;
        /// <summary>
        /// Cached only once a URP Lit shader is found; fallback shaders are looked up again on each
        /// call.
        /// </summary>
        private static Shader _litShader;
        // Live LED renderer of this camera (blinks while online).
        internal MeshRenderer LedRenderer;
        /// <summary>
        /// Blink phase last written to the shared blink material (true = lit).
        /// </summary>
        private static bool _ledBlinkOn;
        /// <summary>
        /// False until TickLeds has coloured the current blink material. ExtraMat resets it when it
        /// builds a new one, so the next tick recolours the material whatever the phase.
        /// </summary>
        private static bool _ledBlinkInit;
        /// <summary>
        /// Generation counter, bumped whenever a new blink material is created. Each camera
        /// compares its _ledStateGen against it to learn that its renderer may still hold an older
        /// material.
        /// </summary>
        private static int _ledGen;

        // Feed cameras: while one of them renders, the local avatar is moved off the Invisible
        // layer and put back afterwards. Hooked on the render pipeline's begin/end camera
        // rendering events.
        private static bool _rpHooked;
        /// <summary>
        /// Converted Il2Cpp delegates that RegisterFeedCam subscribes to the RenderPipelineManager
        /// begin/end camera rendering events.
        /// </summary>
        private static Il2CppSystem.Action<ScriptableRenderContext, Camera> _rpBegin;
        private static Il2CppSystem.Action<ScriptableRenderContext, Camera> _rpEnd;
        private static GameObject[] _avatarGos;
        private static IntPtr _avatarGosOwner;
        private static bool _swapLogged;
        private static float _avatarGosTime = -100f;
        /// <summary>
        /// -2 means not looked up yet. After the lookup these hold the layer index, or -1 when no
        /// layer has that name.
        /// </summary>
        private static int _layerInvisible = -2, _layerOverlay = -2;
        /// <summary>
        /// Native pointers of every registered feed camera; the render hooks compare the rendering
        /// camera's Pointer against this set.
        /// </summary>
        private static readonly HashSet<IntPtr> _feedCamPtrs = new HashSet<IntPtr>();
        /// <summary>
        /// Avatar objects currently moved off the Invisible layer; RestoreLocalAvatar empties it.
        /// </summary>
        private static readonly List<GameObject> _avatarSwapped = new List<GameObject>();
        /// <summary>
        /// Last LED state applied (1 online, 0 offline, -1 never) and the _ledGen it was applied
        /// under. Together they let ApplyLedState skip redundant material writes.
        /// </summary>
        private int _ledState = -1;
        private int _ledStateGen = -1;
        public float ZoomFactor = 1f;  // 1..4, narrows the feed FOV (digital zoom)
        // Online state drives the LED (blinking when online, dark when offline).
        public bool Online = true;
        public string Kind = "Classic"; // camera model kind (see NormalizeKind)
        public string Group = "";
        public int NightMode = 2;
        public float PatrolRange = 60f;
        public float PatrolSpeed = 12f;
        public float LastAlertTime = -999f;
        public float LastMotionAlertTime = -999f, LastPoliceAlertTime = -999f;
        internal string MetaPosKey = "";
        public bool Favorite;
        public bool MotionAlert, PoliceAlert;
        public bool Patrol;
        public bool AlertActive;
        public float PatrolCenter;
        /// <summary>
        /// World rotation of the root at build time. Create takes the rotation it was given; Attach
        /// reads the host-derived rotation after parenting.
        /// </summary>
        public Quaternion SpawnRot = Quaternion.identity;
        internal bool FeatPatrolWasOn;
        internal float FeatPatrolPhase;
        internal bool FeatPrevMotion, FeatPrevPolice, FeatApplied;
        internal string FeatKey = "";
        internal float FeatPatrolLastPan = float.NaN;
        public string Location = "";

        /// <summary>
        /// Private, so instances come only from Create or Attach, which build the full rig.
        /// </summary>
        private NetEyeCamera(string name)
        {
            Name = name;
        }

        // Normalizes a cam model kind: empty and legacy "Dome" map to "Classic".
        internal static string NormalizeKind(string kind) =>
            string.IsNullOrEmpty(kind) || string.Equals(kind, "Dome", StringComparison.OrdinalIgnoreCase)
                ? "Classic"
                : kind;

        // Builds a standalone camera rig at pos/rot with its own feed camera and render texture.
        public static NetEyeCamera Create(string name, Vector3 pos, Quaternion rot,
            int width, int height, Material urpTemplate, string kind = "Classic")
        {
            // Build order matters. BuildSplitVisual creates HeadPivot, may set LedRenderer and
            // returns the eye offset. AddHitbox then measures the meshes it created,
            // SetupFeedCamera parents the camera to HeadPivot, and RegisterLed needs LedRenderer
            // to be set.
            NetEyeCamera c = new NetEyeCamera(name);
            // NormalizeKind example: null, empty or "dome" in any case becomes "Classic"; any
            // other value is kept exactly as given.
            c.Kind = NormalizeKind(kind);
            c.Root = new GameObject("NetEye_" + name);
            c.Root.transform.position = pos;
            c.Root.transform.rotation = rot;
            c.SpawnRot = rot;
            Vector3 camLocal = BuildSplitVisual(c, c.Root.transform, urpTemplate);
            AddHitbox(c);
            SetupFeedCamera(c, camLocal, width, height);
            RegisterLed(c);
            return c;
        }

        // Attaches a camera rig under an existing host object, inheriting its position/rotation.
        public static NetEyeCamera Attach(GameObject host, string name,
            int width, int height, Material urpTemplate, string kind = "Classic")
        {
            NetEyeCamera c = new NetEyeCamera(name)
            {
                Kind = NormalizeKind(kind), IsVanilla = true, HostGoId = host.GetInstanceID(),
                Root = new GameObject("NetEye_" + name)
            };
            // Parented with worldPositionStays false and a zeroed local pose, so the rig takes the
            // host's position and rotation and moves with the host.
            c.Root.transform.SetParent(host.transform, false);
            c.Root.transform.localPosition = Vector3.zero;
            c.Root.transform.localRotation = Quaternion.identity;
            // Read after parenting, so SpawnRot holds the host's world rotation at attach time.
            c.SpawnRot = c.Root.transform.rotation;
            // From here on, the same build sequence as Create.
            Vector3 camLocal = BuildSplitVisual(c, c.Root.transform, urpTemplate);
            AddHitbox(c);
            SetupFeedCamera(c, camLocal, width, height);
            RegisterLed(c);
            return c;
        }

        private static void SetupFeedCamera(NetEyeCamera c, Vector3 camLocal, int width, int height)
        {
            // The feed camera sits on the head pivot at the eye offset returned by the rig build.
            GameObject camGo = new GameObject("UnityCam");
            // Parented to HeadPivot so pan and tilt move the view together with the head mesh;
            // camLocal is expressed in HeadPivot space.
            camGo.transform.SetParent(c.HeadPivot.transform, false);
            camGo.transform.localPosition = camLocal;
            camGo.transform.localRotation = Quaternion.identity;
            c.UnityCam = camGo.AddComponent<Camera>();
            c.UnityCam.fieldOfView = FeedCamFov;
            c.UnityCam.nearClipPlane = FeedNearClip;
            // Nothing beyond 80 m is drawn in the feed.
            c.UnityCam.farClipPlane = 80f;
            // Solid near-black background (0.02, 0.03, 0.05) wherever nothing is drawn, instead of
            // the skybox.
            c.UnityCam.clearFlags = CameraClearFlags.SolidColor;
            c.UnityCam.backgroundColor = new Color(0.020f, 0.030f, 0.050f, 1f);
            // MSAA, HDR and the depth texture are all turned off for the feed render.
            c.UnityCam.allowMSAA = false;
            c.UnityCam.allowHDR = false;
            c.UnityCam.depthTextureMode = DepthTextureMode.None;
            // Drop the UI, Invisible and Overlay layers from the feed.
            c.UnityCam.cullingMask = FeedCullingMask(c.UnityCam.cullingMask);
            // Disabled at creation. CaptureSnapshot and SavePhotoPng enable it only for a manual
            // Render, and SetEnabled switches it on for continuous rendering.
            c.UnityCam.enabled = false;
            // Registering the camera's pointer lets the render-pipeline hooks recognise this
            // camera's renders.
            RegisterFeedCam(c.UnityCam);

            // ARGB32 colour with a 16-bit depth buffer, at the size passed to Create or Attach.
            c.RT = new RenderTexture(width, height, 16, RenderTextureFormat.ARGB32);
            c.RT.name = "NetEye_RT_" + c.Name;
            c.RT.Create();
            c.UnityCam.targetTexture = c.RT;
        }

        // Box collider around the built rig's meshes (cable excluded), in root-local space.
        // Non-trigger so raycasts can hit it.
        private static void AddHitbox(NetEyeCamera c)
        {
            // Any exception is caught and only logged in debug mode; the rig then simply has no
            // hitbox.
            try
            {
                if (c.Root == null)
                {
                    return;
                }

                Transform rootTf = c.Root.transform;
                // Bounds are built from mesh geometry through the local matrix chain, not from
                // renderer bounds.
                Il2CppArrayBase<MeshFilter> filters = c.Root.GetComponentsInChildren<MeshFilter>(true);
                if (filters == null)
                {
                    return;
                }
                // Each mesh's local bounds are mapped into root space by composing the mesh's
                // localToWorld with the root's worldToLocal. The box is therefore exact in root
                // space wherever the root stands in the world.
                Matrix4x4 toLocal = rootTf.worldToLocalMatrix;
                Bounds local = new Bounds();
                // any records whether a corner has been seen. Growing a default Bounds instead
                // would pull (0,0,0) into the box.
                bool any = false;
                for (int mi = 0; mi < filters.Length; mi++)
                {
                    MeshFilter mf = filters[mi];
                    if (mf == null)
                    {
                        continue;
                    }
                    Mesh m = mf.sharedMesh;
                    if (m == null)
                    {
                        continue;
                    }
                    string gn = mf.gameObject.name;
                    // The prefix also matches the "NE_CableJ" joint spheres, so the whole cable,
                    // joints included, hangs outside the box.
                    if (gn != null && gn.StartsWith("NE_Cable", StringComparison.Ordinal))
                    {
                        continue; // the cable is left out of the box
                    }
                    Matrix4x4 toRoot = toLocal * mf.transform.localToWorldMatrix;
                    Bounds mb = m.bounds;
                    Vector3 mc = mb.center, e = mb.extents;
                    // All 8 corners of each mesh's local box are transformed, because the extent
                    // of a rotated box can't be taken from its centre and extents alone.
                    for (int sx = -1; sx <= 1; sx += 2)
                    for (int sy = -1; sy <= 1; sy += 2)
                    for (int sz = -1; sz <= 1; sz += 2)
                    {
                        Vector3 p = toRoot.MultiplyPoint3x4(
                            new Vector3(mc.x + sx * e.x, mc.y + sy * e.y, mc.z + sz * e.z));
                        if (!any) { local = new Bounds(p, Vector3.zero); any = true; }
                        else local.Encapsulate(p);
                    }
                }

                // No usable mesh at all: no hitbox is added.
                if (!any)
                {
                    return;
                }
                // Layer 0 is Unity's Default layer, whatever layer the rig meshes use.
                GameObject hbGo = new GameObject("NetEyeHitbox") { layer = 0 };
                // Child of the root, not of HeadPivot, so the box stays fixed when the head pans
                // or tilts. It was measured with every pivot still at zero rotation.
                hbGo.transform.SetParent(rootTf, false);
                hbGo.transform.localPosition = local.center;
                hbGo.transform.localRotation = Quaternion.identity;
                hbGo.transform.localScale = Vector3.one;
                BoxCollider box = hbGo.AddComponent<BoxCollider>();
                box.isTrigger = false;
                box.center = Vector3.zero; // offset carried by hbGo's localPosition
                // Each side is at least 2 cm; for example, a flat 0.3 x 0.2 x 0.0 result becomes
                // 0.3 x 0.2 x 0.02.
                box.size = Vector3.Max(local.size, new Vector3(0.02f, 0.02f, 0.02f));
                if (NetEyeMod.S_Dbg)
                {
                    MelonLogger.Msg($"[NetEye] Hitbox '{c.Name}': center={local.center.ToString("F3")} size={local.size.ToString("F3")}");
                }
            }
            catch (Exception ex)
            {
                if (NetEyeMod.S_Dbg)
                {
                    MelonLogger.Warning("[NetEye] AddHitbox failed: " + ex.Message);
                }
            }
        }

        // Static, non-camera copy of a model under host; every renderer gets an
        // OverrideGhostMaterial component.
        public static GameObject AttachVisualOnly(GameObject host, string kind, Material urpTemplate,
            bool ghost, bool straightHead = false)
        {
            // Zeroed under host, so the preview follows the host object.
            GameObject previewGo = new GameObject("NetEye_Preview");
            previewGo.transform.SetParent(host.transform, false);
            previewGo.transform.localPosition = Vector3.zero;
            previewGo.transform.localRotation = Quaternion.identity;
            // Only an empty kind falls back to "Classic" here; any other value goes to the
            // builders as given.
            BuildVisualMesh(previewGo.transform, urpTemplate, ghost, string.IsNullOrEmpty(kind) ? "Classic" : kind,
                straightHead);
            try
            {
                // The component is added by its Il2Cpp Type object. Renderers whose object already
                // carries one are skipped, and any failure is swallowed so the preview is still
                // returned.
                Il2CppSystem.Type overrideGhostMaterialType = Il2CppType.Of<OverrideGhostMaterial>();
                Il2CppArrayBase<MeshRenderer> renderers = previewGo.GetComponentsInChildren<MeshRenderer>(true);
                if (renderers != null)
                {
                    for (int i = 0; i < renderers.Length; i++)
                    {
                        if (renderers[i] == null)
                        {
                            continue;
                        }
                        GameObject go = renderers[i].gameObject;
                        if (go.GetComponent<OverrideGhostMaterial>() == null)
                        {
                            go.AddComponent(overrideGhostMaterialType);
                        }
                    }
                }
            }
            catch { }
            return previewGo;
        }

        public static void BuildVisualMesh(Transform parent, Material urpTemplate, bool ghost,
            string kind = "Classic", bool straightHead = false)
        {
            // Preferred = vanilla rigs; then the GLB model; the procedural parts are the last fallback.
            if (TryBuildVanillaCombined(parent, kind, ghost, urpTemplate, straightHead))
            {
                return;
            }
            if (TryBuildGlbVisual(parent, kind, ghost, urpTemplate))
            {
                return;
            }
            // Reached only when neither the vanilla parts for this kind nor the GLB could be
            // built. If no procedural parts exist either, nothing is added under parent.
            VanillaCamAssets.Parts vp = VanillaCamAssets.GetProcedural();
            if (vp != null)
            {
                TryBuildCombinedFrom(vp, parent, kind, ghost, urpTemplate, straightHead);
            }
        }

        // Opaque textured model material; ghost switches it to a 50% transparent surface.
        private static Material BuildModelMaterial(Material urpTemplate, Texture2D tex, Texture2D nrm, bool ghost)
        {
            // Creates a new material on every call, never cached; the GLB split rig builds one and
            // shares it between body and head.
            Material m = new Material(LitShader(urpTemplate)); // opaque
            if (tex != null)
            {
                // The texture is written under both the URP (_BaseMap) and built-in (_MainTex)
                // property names. The HasProperty guards fit whichever shader LitShader returned.
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            }
            // Ghost gives alpha 0.5 in the base colour, which works with the blend setup further
            // down.
            Color baseCol = ghost ? new Color(1f, 1f, 1f, 0.5f) : Color.white;
            m.color = baseCol;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", baseCol);
            // Emission is forced to black and marked as black for global illumination, so the
            // model does not glow.
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
            if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", Color.black);
            m.DisableKeyword("_EMISSION");
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
            // The normal map is used only when a texture is given and the shader has a _BumpMap
            // slot; enabling _NORMALMAP makes the shader sample it.
            if (nrm != null && m.HasProperty("_BumpMap"))
            {
                m.SetTexture("_BumpMap", nrm);
                if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", 1f);
                m.EnableKeyword("_NORMALMAP");
            }
            // Non-metallic satin surface.
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.25f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.25f);
            if (m.HasProperty("_SpecularHighlights")) m.SetFloat("_SpecularHighlights", 0f);
            if (ghost)
            {
                // _Surface 1 selects URP's transparent surface. Alpha blending with depth writes
                // off, in the Transparent render queue, lets objects behind show through.
                if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);
                if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
                m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            }
            return m;
        }

        // Split rig: a fixed mount plus a HeadPivot that pans/tilts the head and the feed camera.
        // Returns the feed camera's local position on the HeadPivot.
        private static Vector3 BuildSplitVisual(NetEyeCamera c, Transform root, Material urpTemplate)
        {
            // Tries in order: vanilla split rig, GLB split rig, procedural split rig, then a
            // combined model on a single pivot. Each path that returns sets c.HeadPivot first.
            if (TryBuildVanillaSplit(c, root, urpTemplate, out Vector3 eyeLocal))
            {
                return eyeLocal;
            }

            // GLB split model: normalized to ModelTargetSize, turned to face out of the wall and
            // pushed clear of it; the head hangs on its own pivot at the face centre.
            if (GlbLoader.TryGetSplit(c.Kind, out Mesh glbBody, out Mesh glbHead, out Vector3 glbFaceCenter,
                out Texture2D glbTex, out Texture2D glbNrm, out Vector3 glbSize, out Vector3 glbPivot))
            {
                if (glbBody != null && glbHead != null)
                {
                    // Scale fits the largest GLB dimension to ModelTargetSize; a degenerate size
                    // under 0.1 mm falls back to 1 to avoid dividing by zero. Example: size (0.6,
                    // 0.3, 0.4) gives dim 0.6 and s = 0.85.
                    float dim = Mathf.Max(glbSize.x, Mathf.Max(glbSize.y, glbSize.z));
                    if (dim < 0.0001f)
                    {
                        dim = 1f;
                    }

                    float s = ModelTargetSize / dim;
                    Quaternion q = Quaternion.Euler(0f, -90f, 0f);
                    Vector3 wallHalf = glbSize * s * 0.5f;
                    // nep is how far the scaled, rotated box reaches along root Z: each
                    // half-extent weighted by how much its rotated axis points along Z. After -90
                    // degrees about Y, right maps to +Z and the other axes to zero, so nep is half
                    // the scaled X size. In the example, 0.6 x 0.85 x 0.5 = 0.255, and the mesh is
                    // pushed out to Z 0.26.
                    float nep = Mathf.Abs((q * Vector3.right).z) * wallHalf.x
                        + Mathf.Abs((q * Vector3.up).z) * wallHalf.y
                        + Mathf.Abs((q * Vector3.forward).z) * wallHalf.z;
                    Vector3 mesh = new Vector3(0f, 0f, nep + WallClearance);
                    // camPos moves the GLB pivot point onto the root origin before the wall push.
                    // headPos is the face centre, placed the same way; it is where the HeadPivot
                    // goes.
                    Vector3 camPos = -(q * (glbPivot * s)) + mesh;
                    Vector3 headPos = q * ((glbFaceCenter - glbPivot) * s) + mesh;
                    Material glbMat = BuildModelMaterial(urpTemplate, glbTex, glbNrm, false);
                    GameObject gmGo = new GameObject("CamMount");
                    gmGo.transform.SetParent(root, false);
                    gmGo.transform.localRotation = q;
                    gmGo.transform.localScale = Vector3.one * s;
                    gmGo.transform.localPosition = camPos;
                    gmGo.AddComponent<MeshFilter>().sharedMesh = glbBody;
                    MeshRenderer gmR = gmGo.AddComponent<MeshRenderer>();
                    gmR.material = glbMat;
                    gmR.shadowCastingMode = ShadowCastingMode.Off;
                    gmR.receiveShadows = false;
                    GameObject gpGo = new GameObject("HeadPivot");
                    gpGo.transform.SetParent(root, false);
                    gpGo.transform.localPosition = headPos;
                    gpGo.transform.localRotation = Quaternion.identity;
                    c.HeadPivot = gpGo;
                    GameObject ghGo = new GameObject("CamHead");
                    ghGo.transform.SetParent(gpGo.transform, false);
                    ghGo.transform.localRotation = q;
                    ghGo.transform.localScale = Vector3.one * s;
                    // camPos - headPos cancels the pivot offset, so at zero pan/tilt the head
                    // lines up with the body as authored, and rotations turn it about the face
                    // centre.
                    ghGo.transform.localPosition = camPos - headPos;
                    ghGo.AddComponent<MeshFilter>().sharedMesh = glbHead;
                    MeshRenderer ghR = ghGo.AddComponent<MeshRenderer>();
                    ghR.material = glbMat;
                    ghR.shadowCastingMode = ShadowCastingMode.Off;
                    ghR.receiveShadows = false;
                    if (NetEyeMod.S_Dbg)
                    {
                        MelonLogger.Msg($"[NetEye] Split visual built ({c.Kind}): scale={s:0.000} "
                            + $"jLocal=({headPos.x:0.00},{headPos.y:0.00},{headPos.z:0.00}) "
                            + $"clearance={WallClearance:0.000}");
                    }
                    // The eye sits at root (0, 0, FeedCamFrontZ), rewritten relative to the head
                    // pivot. Example: headPos (0, 0.05, 0.3) gives (0, -0.05, 0.27) in pivot
                    // space. This path sets no LedRenderer, so RegisterLed later skips the camera.
                    return new Vector3(0f, 0f, FeedCamFrontZ) - headPos;
                }
            }

            // Procedural parts go through the same split builder as vanilla ones.
            VanillaCamAssets.Parts p = VanillaCamAssets.GetProcedural();
            if (p != null && TryBuildSplitFrom(p, c, root, urpTemplate, out Vector3 split))
            {
                return split;
            }

            // No split rig: the whole model lives on a single HeadPivot.
            GameObject deadHead = new GameObject("HeadPivot");
            deadHead.transform.SetParent(root, false);
            deadHead.transform.localPosition = Vector3.zero;
            deadHead.transform.localRotation = Quaternion.identity;
            c.HeadPivot = deadHead;
            BuildVisualMesh(deadHead.transform, urpTemplate, false, c.Kind, true);
            if (NetEyeMod.S_Dbg)
            {
                MelonLogger.Msg("[NetEye] Split unavailable (" + c.Kind + ") -> combined model on single pivot.");
            }

            // The eye sits FeedCamFrontZ out along the pivot's Z axis.
            return new Vector3(0f, 0f, FeedCamFrontZ);
        }

        // Single-mesh GLB model, normalized to ModelTargetSize and pushed clear of the wall.
        // Returns false when the GLB couldn't be loaded.
        public static bool TryBuildGlbVisual(Transform parent, string kind, bool ghost, Material urpTemplate)
        {
            try
            {
                // A failed load and a null mesh both return false, letting BuildVisualMesh fall
                // through to procedural parts. Exceptions are caught and also return false.
                if (!GlbLoader.TryGet(kind, out Mesh mesh, out Texture2D tex, out Texture2D nrm, out Vector3 size, out Vector3 pivot)
                    || mesh == null)
                {
                    return false;
                }

                GameObject go = new GameObject("GlbModel");
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer r = go.AddComponent<MeshRenderer>();
                Material mat = BuildModelMaterial(urpTemplate, tex, nrm, ghost);
                r.material = mat;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                // Same fitting as the GLB split rig: the largest dimension is scaled to
                // ModelTargetSize, the model is turned -90 degrees about Y, its pivot is moved to
                // the origin, and it is pushed out by its Z reach plus WallClearance.
                float dim = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                if (dim < 0.0001f)
                {
                    dim = 1f;
                }

                float s = ModelTargetSize / dim;
                Quaternion q = Quaternion.Euler(0f, -90f, 0f);
                Vector3 halfGlb = size * s * 0.5f;
                float nepGlb = Mathf.Abs((q * Vector3.right).z) * halfGlb.x + Mathf.Abs((q * Vector3.up).z) * halfGlb.y
                    + Mathf.Abs((q * Vector3.forward).z) * halfGlb.z;
                Vector3 meshFlat = new Vector3(0f, 0f, nepGlb + WallClearance);
                go.transform.localRotation = q;
                go.transform.localScale = Vector3.one * s;
                go.transform.localPosition = -(q * (pivot * s)) + meshFlat;
                if (NetEyeMod.S_Dbg)
                {
                    MelonLogger.Msg($"[NetEye] GLB visual built ({kind}): scale={s:0.000} "
                        + $"size=({size.x:0.00},{size.y:0.00},{size.z:0.00}) "
                        + $"tex={tex != null} nrm={nrm != null} pushZ={nepGlb:0.000} ghost={ghost}");
                }
                return true;
            }
            catch (Exception ex)
            {
                if (NetEyeMod.S_Dbg)
                {
                    MelonLogger.Warning("[NetEye] TryBuildGlbVisual failed (" + kind + "): " + ex.Message);
                }
                return false;
            }
        }

        // Combined (non-moving) vanilla model: body, optional head and the detail extras.
        public static bool TryBuildVanillaCombined(Transform parent, string kind, bool ghost, Material urpTemplate,
            bool straightHead = false)
        {
            // Stores the last non-null template in LastTemplate; a null argument keeps the
            // previous value.
            if (urpTemplate != null)
            {
                LastTemplate = urpTemplate;
            }
            // No parts, or parts without a body mesh, means no vanilla model for this kind;
            // BuildVisualMesh then tries the GLB.
            VanillaCamAssets.Parts parts = VanillaCamAssets.Get(kind);
            if (parts == null || parts.Body == null)
            {
                return false;
            }
            return TryBuildCombinedFrom(parts, parent, kind, ghost, urpTemplate, straightHead);
        }

        private static bool TryBuildCombinedFrom(VanillaCamAssets.Parts p, Transform parent, string kind, bool ghost,
            Material urpTemplate, bool straightHead)
        {
            try
            {
                if (p == null || p.Body == null)
                {
                    return false;
                }
                // The whole model lives in one VanillaCam group that carries the placement's
                // rotation, uniform scale and wall offset; parts inside it stay in model units.
                ComputeVanillaPlacement(p, out float scale, out Quaternion rot, out Vector3 groupPos);
                GameObject groupGo = new GameObject("VanillaCam");
                groupGo.transform.SetParent(parent, false);
                groupGo.transform.localRotation = rot;
                groupGo.transform.localScale = Vector3.one * scale;
                groupGo.transform.localPosition = groupPos;
                AddPart(groupGo.transform, "VBody", p.Body, ResolveMats(p.BodyMats, p.BodyMat, urpTemplate, ghost),
                    Vector3.zero, Quaternion.identity, Vector3.one);
                GameObject headGo = null;
                if (p.HasHead && p.Head != null)
                {
                    // The head uses its own materials when it has a primary head material,
                    // otherwise the body's.
                    Material[] headMats = p.HeadMat != null
                        ? ResolveMats(p.HeadMats, p.HeadMat, urpTemplate, ghost)
                        : ResolveMats(p.BodyMats, p.BodyMat, urpTemplate, ghost);
                    // straightHead drops the head's authored rotation, so the head faces straight
                    // out. The single-pivot fallback passes true.
                    Quaternion headRot = straightHead ? Quaternion.identity : p.HeadLocalRot;
                    headGo = AddPart(groupGo.transform, "VHead", p.Head, headMats, p.HeadLocalPos, headRot, p.HeadLocalScale);
                }
                // In Static or Ghost mode the LED gets the steady "ledon" material and the
                // returned renderer is discarded, so these models never blink.
                AddExtras(groupGo.transform, headGo != null ? headGo.transform : null, p, scale,
                    ghost ? ExtraMode.Ghost : ExtraMode.Static, urpTemplate);
                if (NetEyeMod.S_Dbg)
                {
                    MelonLogger.Msg($"[NetEye] Camera model built ({kind}, {p.Source}): scale={scale:0.000} ghost={ghost} head={p.HasHead}");
                }
                return true;
            }
            catch (Exception ex)
            {
                if (NetEyeMod.S_Dbg)
                {
                    MelonLogger.Warning("[NetEye] TryBuildVanillaCombined failed (" + kind + "): " + ex.Message);
                }
                return false;
            }
        }

        public static bool TryBuildVanillaSplit(NetEyeCamera c, Transform root, Material urpTemplate, out Vector3 eyeLocal)
        {
            if (urpTemplate != null)
            {
                LastTemplate = urpTemplate;
            }
            // Default eye offset, already set for callers that move on to other builders after a
            // false return.
            eyeLocal = new Vector3(0f, 0f, FeedCamFrontZ);
            VanillaCamAssets.Parts parts = VanillaCamAssets.Get(c.Kind);
            if (parts == null || parts.Body == null)
            {
                return false;
            }
            return TryBuildSplitFrom(parts, c, root, urpTemplate, out eyeLocal);
        }

        private static bool TryBuildSplitFrom(VanillaCamAssets.Parts p, NetEyeCamera c, Transform root, Material urpTemplate,
            out Vector3 eyeLocal)
        {
            eyeLocal = new Vector3(0f, 0f, FeedCamFrontZ);
            // mountGo and pivotGo record what has been created, so the catch block can remove it
            // if a later step throws.
            GameObject mountGo = null;
            GameObject pivotGo = null;
            try
            {
                if (p == null || p.Body == null)
                {
                    return false;
                }
                // The body goes directly under root as CamMount, with the placement's rotation,
                // scale and wall offset set on its own transform.
                ComputeVanillaPlacement(p, out float scale, out Quaternion rot, out Vector3 groupPos);
                Material[] bodyMats = ResolveMats(p.BodyMats, p.BodyMat, urpTemplate, false);
                GameObject bodyGo = AddPart(root, "CamMount", p.Body, bodyMats, groupPos, rot, Vector3.one * scale);
                mountGo = bodyGo;
                if (p.HasHead && p.Head != null)
                {
                    // Head on its own pivot at the head's mount point; the feed camera looks out
                    // from just in front of the lens face.
                    Vector3 pivotPos = rot * (p.HeadLocalPos * scale) + groupPos;
                    GameObject headPivot = new GameObject("HeadPivot");
                    headPivot.transform.SetParent(root, false);
                    headPivot.transform.localPosition = pivotPos;
                    headPivot.transform.localRotation = Quaternion.identity;
                    pivotGo = headPivot;
                    c.HeadPivot = headPivot;
                    Material[] headMats = p.HeadMat != null ? ResolveMats(p.HeadMats, p.HeadMat, urpTemplate, false) : bodyMats;
                    Vector3 headScale = scale * p.HeadLocalScale;
                    // The head sits at the pivot origin with only the placement rotation;
                    // HeadLocalRot is not applied here, so at zero pan/tilt the head faces
                    // straight out.
                    GameObject headGo = AddPart(headPivot.transform, "CamHead", p.Head, headMats, Vector3.zero, rot, headScale);
                    // Live mode: the plate, screws and cable attach to the fixed body, the lens
                    // and LED to the moving head, and the LED renderer becomes this camera's blink
                    // target.
                    c.LedRenderer = AddExtras(bodyGo.transform, headGo.transform, p, scale, ExtraMode.Live, urpTemplate);
                    Bounds hb = p.Head.bounds;
                    // The lens face is the centre of the head bounds in X/Y, at their front (max
                    // Z). Scaled by headScale and rotated, it becomes a point relative to the
                    // pivot, and the eye goes EyeAheadOfLens further along the rotated Z. Example
                    // with identity rotation, head bounds max z 0.1 and headScale 2: eye z = 0.2 +
                    // 0.04 = 0.24.
                    Vector3 lensFace = new Vector3(hb.center.x, hb.center.y, hb.max.z);
                    Vector3 lensLocal = rot * Vector3.Scale(lensFace, headScale);
                    eyeLocal = lensLocal + rot * new Vector3(0f, 0f, EyeAheadOfLens);
                    if (NetEyeMod.S_Dbg)
                    {
                        MelonLogger.Msg($"[NetEye] Camera rig built ({c.Kind}, {p.Source}): scale={scale:0.000} "
                            + $"jLocal={pivotPos.ToString("F3")} eye(pivot)={eyeLocal.ToString("F3")} "
                            + $"eye(root)={(pivotPos + eyeLocal).ToString("F3")}");
                    }
                    return true;
                }

                // Headless model: the whole body moves on a single pivot at the root.
                GameObject singlePivot = new GameObject("HeadPivot");
                singlePivot.transform.SetParent(root, false);
                singlePivot.transform.localPosition = Vector3.zero;
                singlePivot.transform.localRotation = Quaternion.identity;
                pivotGo = singlePivot;
                c.HeadPivot = singlePivot;
                try
                {
                    bodyGo.transform.SetParent(singlePivot.transform, false);
                    bodyGo.name = "CamBody";
                }
                catch { }
                // With no head transform, only the body extras are built and no LED is made.
                // LedRenderer ends up null and RegisterLed skips this camera.
                c.LedRenderer = AddExtras(bodyGo.transform, null, p, scale, ExtraMode.Live, urpTemplate);
                Bounds bb = p.Body.bounds;
                // Eye Z is the body's front in root space (groupPos.z plus the rotated, scaled
                // bounds max) plus EyeAheadOfLens. X and Y stay 0, on the pivot axis.
                eyeLocal = new Vector3(0f, 0f, groupPos.z + (rot * (bb.max * scale)).z + EyeAheadOfLens);
                if (NetEyeMod.S_Dbg)
                {
                    MelonLogger.Msg("[NetEye] Vanilla split (headless) (" + c.Kind + "): whole body on single pivot.");
                }
                return true;
            }
            catch (Exception ex)
            {
                if (NetEyeMod.S_Dbg)
                {
                    MelonLogger.Warning($"[NetEye] TryBuildVanillaSplit failed ({c.Kind}, {(p != null ? p.Source : "?")}): {ex.Message}");
                }
                // Destroying the pivot also removes everything parented under it: the head, or the
                // re-parented body. The mount is destroyed too, and the references are cleared so
                // the next builder starts from nothing.
                try { if (pivotGo != null) Object.Destroy(pivotGo); } catch { }
                try { if (mountGo != null) Object.Destroy(mountGo); } catch { }
                c.HeadPivot = null;
                c.LedRenderer = null;
                return false;
            }
        }

        // Scale to ModelTargetSize, rotation, and a group offset that centres the body in X/Y and
        // puts its back face WallClearance + plate thickness in front of the wall.
        private static void ComputeVanillaPlacement(VanillaCamAssets.Parts p, out float scale, out Quaternion rot,
            out Vector3 groupPos)
        {
            // Scale is fitted to the body plus the unrotated head, so the camera's largest side
            // equals ModelTargetSize. The centring and depth below use the body bounds only.
            Bounds straight = StraightLocalBounds(p);
            Vector3 size = straight.size;
            float maxDim = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            if (maxDim < 0.0001f)
            {
                maxDim = 1f;
            }
            scale = ModelTargetSize / maxDim;
            rot = VanillaRot(p);
            Vector3 axisX = rot * Vector3.right;
            Vector3 axisY = rot * Vector3.up;
            Vector3 axisZ = rot * Vector3.forward;
            Bounds body = p.Body != null ? p.Body.bounds : straight;
            Vector3 centred = -(rot * (body.center * scale));
            Vector3 half = body.size * scale * 0.5f;
            // depth is the body's half-reach along root Z: each scaled half-extent weighted by how
            // much its rotated axis points along Z. With VanillaRot's identity, this is just
            // half.z.
            float depth = Mathf.Abs(axisX.z) * half.x + Mathf.Abs(axisY.z) * half.y + Mathf.Abs(axisZ.z) * half.z;
            float centreZ = (rot * (body.center * scale)).z;
            // z puts the body's back face at WallClearance + PlateT*scale. Example: body centre z
            // 0.1, size z 0.2, scale 2 gives centreZ 0.2, depth 0.2 and z = 0.005 + 0.012 - 0.2 +
            // 0.2 = 0.017. The back face is then at (0.1 - 0.1) * 2 + 0.017 = 0.017, and the
            // plate, PlateT deep behind it in model units, ends at WallClearance.
            float z = WallClearance + PlateT * scale - centreZ + depth;
            groupPos = new Vector3(centred.x, centred.y, z);
        }

        // Body bounds plus the unrotated head's bounds, in model space.
        private static Bounds StraightLocalBounds(VanillaCamAssets.Parts p)
        {
            // Without a body mesh, the parts' precomputed combined bounds are used as they are.
            if (p.Body == null)
            {
                return p.CombinedLocalBounds;
            }
            Bounds result = p.Body.bounds;
            if (p.HasHead && p.Head != null)
            {
                // The head's 8 corners go through its position and scale with identity rotation,
                // that is, in its straight pose.
                Matrix4x4 headMatrix = Matrix4x4.TRS(p.HeadLocalPos, Quaternion.identity, p.HeadLocalScale);
                Bounds hb = p.Head.bounds;
                Vector3 hc = hb.center, he = hb.extents;
                for (int sx = -1; sx <= 1; sx += 2)
                for (int sy = -1; sy <= 1; sy += 2)
                for (int sz = -1; sz <= 1; sz += 2)
                {
                    result.Encapsulate(headMatrix.MultiplyPoint3x4(
                        new Vector3(hc.x + sx * he.x, hc.y + sy * he.y, hc.z + sz * he.z)));
                }
            }
            return result;
        }

        private static Quaternion VanillaRot(VanillaCamAssets.Parts p)
        {
            // Every model gets identity rotation; the axis math in ComputeVanillaPlacement works
            // for any rotation returned here.
            return Quaternion.identity;
        }

        // Live: the native material (or a plain lit one). Ghost: a cached translucent copy.
        private static Material ResolveMat(Material native, Material urpTemplate, bool ghost)
        {
            // Non-ghost returns the native material itself, shared with the game's own renderers;
            // only a missing native builds a fresh lit material.
            if (!ghost)
            {
                if (native != null)
                {
                    return native;
                }
                return BuildModelMaterial(urpTemplate, null, null, false);
            }
            // Ghost copies are cached by the native material's instance id. A null native, or one
            // whose id can't be read, uses key 0, so all such materials share one ghost copy.
            int key = 0;
            try { key = native != null ? native.GetInstanceID() : 0; } catch { }
            // The null test also fails for a cached material that Unity has since destroyed, and
            // that entry is then rebuilt.
            if (_ghostMats.TryGetValue(key, out Material cached) && cached != null)
            {
                return cached;
            }
            Material m = native != null ? new Material(native) : BuildModelMaterial(urpTemplate, null, null, false);
            // DontUnloadUnusedAsset keeps Resources.UnloadUnusedAssets from unloading the cached
            // copy while nothing renders with it.
            try { m.hideFlags = HideFlags.DontUnloadUnusedAsset; } catch { }
            Color ghostCol = new Color(1f, 1f, 1f, 0.5f);
            m.color = ghostCol;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", ghostCol);
            NoEmission(m);
            MakeTranslucent(m);
            _ghostMats[key] = m;
            return m;
        }

        internal static void NoEmission(Material m)
        {
            // Each call is guarded by HasProperty, and errors are swallowed; for a shader without
            // these properties, only the keyword and the GI flag change.
            try
            {
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", (Texture)null);
                m.DisableKeyword("_EMISSION");
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
            }
            catch { }
        }

        private static void MakeTranslucent(Material m)
        {
            try
            {
                if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);
                // URP's _Blend 0 selects alpha blending. The keyword, the RenderType tag and the
                // Transparent queue make the material draw as transparent, after opaque geometry.
                if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 0f);
                if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                m.SetOverrideTag("RenderType", "Transparent");
                m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            }
            catch { }
        }

        private static Material[] ResolveMats(Material[] natives, Material single, Material urpTemplate, bool ghost)
        {
            // With several native materials, each slot is resolved on its own and a null slot
            // takes single: [A, null, C] becomes resolved [A, single, C]. With zero or one native
            // material, the result is single alone, resolved.
            if (natives != null && natives.Length > 1)
            {
                Material[] mats = new Material[natives.Length];
                for (int i = 0; i < natives.Length; i++)
                {
                    mats[i] = ResolveMat(natives[i] != null ? natives[i] : single, urpTemplate, ghost);
                }
                return mats;
            }
            return new[] { ResolveMat(single, urpTemplate, ghost) };
        }

        private static GameObject AddPart(Transform parent, string name, Mesh mesh, Material[] mats,
            Vector3 localPos, Quaternion localRot, Vector3 localScale)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = localRot;
            go.transform.localScale = localScale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            // subMeshCount is read defensively; a failed read or 0 counts as one sub-mesh.
            int subMeshes = 1;
            try { subMeshes = Mathf.Max(1, mesh.subMeshCount); } catch { }
            // One sub-mesh, or no materials: the first material is used, or none when mats is
            // empty.
            if (subMeshes <= 1 || mats.Length == 0)
            {
                r.sharedMaterial = mats.Length != 0 ? mats[0] : null;
            }
            else
            {
                // One slot per sub-mesh; extra sub-meshes reuse the last material.
                Il2CppReferenceArray<Material> slots = new Il2CppReferenceArray<Material>(subMeshes);
                // Example: 3 sub-meshes and 2 materials give slots [m0, m1, m1].
                for (int i = 0; i < subMeshes; i++)
                {
                    slots[i] = mats[Mathf.Min(i, mats.Length - 1)];
                }
                r.sharedMaterials = slots;
            }
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go;
        }

        private static Mesh PrimMesh(PrimitiveType t)
        {
            // Unity's built-in primitive mesh is borrowed by creating a throwaway primitive,
            // keeping its shared mesh and destroying the object immediately.
            Mesh mesh = t == PrimitiveType.Cube ? _primCube : t == PrimitiveType.Cylinder ? _primCyl : _primSphere;
            if (mesh != null)
            {
                return mesh;
            }
            try
            {
                GameObject tmp = GameObject.CreatePrimitive(t);
                MeshFilter mf = tmp.GetComponent<MeshFilter>();
                if (mf != null)
                {
                    mesh = mf.sharedMesh;
                }
                Object.DestroyImmediate(tmp);
            }
            catch
            {
                mesh = null;
            }
            // A failed lookup stores null, so the next call tries again.
            if (t == PrimitiveType.Cube) _primCube = mesh;
            else if (t == PrimitiveType.Cylinder) _primCyl = mesh;
            else _primSphere = mesh;
            return mesh;
        }

        // URP Lit if available (by name or from the template), else the template's shader, else Standard.
        private static Shader LitShader(Material urpTemplate)
        {
            if (_litShader != null)
            {
                return _litShader;
            }
            Shader shader = null;
            // Search order: URP Lit by name, then the template's shader if it is URP Lit; only
            // this result is cached. Otherwise the template's shader as it is, then Standard,
            // looked up anew on each call, or null if none exists.
            try { shader = Shader.Find("Universal Render Pipeline/Lit"); } catch { }
            if (shader == null && urpTemplate != null)
            {
                try
                {
                    Shader templateShader = urpTemplate.shader;
                    if (templateShader != null && templateShader.name == "Universal Render Pipeline/Lit")
                    {
                        shader = templateShader;
                    }
                }
                catch { }
            }
            if (shader != null)
            {
                _litShader = shader;
                return shader;
            }
            if (urpTemplate != null)
            {
                try { shader = urpTemplate.shader; } catch { }
            }
            if (shader == null)
            {
                try { shader = Shader.Find("Standard"); } catch { }
            }
            return shader;
        }

        internal static Material MakeLit(Material urpTemplate, Color col, float smooth, float metal, Color emission, bool ghost)
        {
            // With no shader at all the result is null, and AddPrim then skips the part.
            Shader shader = LitShader(urpTemplate);
            if (shader == null)
            {
                return null;
            }
            Material m = new Material(shader);
            try { m.hideFlags = HideFlags.DontUnloadUnusedAsset; } catch { }
            if (ghost)
            {
                // Ghost forces alpha 0.5 and, further down, skips emission whatever colour was
                // passed.
                col.a = 0.5f;
            }
            m.color = col;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", col);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smooth);
            // Emission is switched on only for a non-black colour on a non-ghost material; GI
            // flags None let that emission reach global illumination.
            if (!ghost && (emission.r > 0f || emission.g > 0f || emission.b > 0f))
            {
                m.EnableKeyword("_EMISSION");
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", emission);
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            }
            else
            {
                NoEmission(m);
            }
            if (ghost)
            {
                MakeTranslucent(m);
            }
            return m;
        }

        // Cached material per detail role (ghost variants keyed with "#g").
        private static Material ExtraMat(string role, bool ghost, Material urpTemplate)
        {
            // Example: "screw" and "screw#g" are two separately cached materials. An unknown role
            // yields null, and nothing is cached.
            string key = ghost ? role + "#g" : role;
            if (_extraMats.TryGetValue(key, out Material cached) && cached != null)
            {
                return cached;
            }
            Material m = null;
            switch (role)
            {
                case "plate":
                    m = MakeLit(urpTemplate, ColPlate, 0.3f, 0.15f, Color.black, ghost);
                    break;
                case "screw":
                    m = MakeLit(urpTemplate, ColScrew, 0.55f, 0.7f, Color.black, ghost);
                    break;
                case "cable":
                    m = MakeLit(urpTemplate, ColCable, 0.25f, 0f, Color.black, ghost);
                    break;
                case "glass":
                    m = MakeLit(urpTemplate, ColGlass, 0.95f, 0f, Color.black, ghost);
                    break;
                case "ring":
                    m = MakeLit(urpTemplate, ColRing, 0.6f, 0.3f, EmiRing, ghost);
                    break;
                case "ledon":
                    m = MakeLit(urpTemplate, ColLedOn, 0.8f, 0f, EmiLedOn, ghost);
                    break;
                case "ledoff":
                    m = MakeLit(urpTemplate, ColLedOff, 0.8f, 0f, Color.black, ghost);
                    break;
                case "ledblink":
                    // Always built non-ghost, whatever the ghost argument. It is the single
                    // material TickLeds recolours for every online LED.
                    m = MakeLit(urpTemplate, ColLedOn, 0.8f, 0f, EmiLedOn, false);
                    break;
                case "housing":
                    m = MakeLit(urpTemplate, ColHousing, 0.35f, 0f, Color.black, ghost);
                    break;
                case "mount":
                    m = MakeLit(urpTemplate, ColMount, 0.3f, 0.2f, Color.black, ghost);
                    break;
            }
            if (m != null)
            {
                _extraMats[key] = m;
                if (role == "ledblink")
                {
                    // A new blink material: every LED must re-apply its state.
                    _ledGen++;
                    _ledBlinkInit = false;
                }
            }
            return m;
        }

        private static MeshRenderer AddPrim(Transform parent, string name, PrimitiveType t, Material mat,
            Vector3 localPos, Quaternion localRot, Vector3 localScale)
        {
            // Returns null and adds nothing when the primitive mesh or the material is missing.
            Mesh mesh = PrimMesh(t);
            if (mesh == null || mat == null)
            {
                return null;
            }
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = localRot;
            go.transform.localScale = localScale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }

        // Cylinder from a to b (Unity's cylinder is 2 units tall, hence the half length).
        private static void AddSegment(Transform parent, string name, Vector3 a, Vector3 b, float dia, Material mat)
        {
            // Example: a = (0,0,0) and b = (0,-0.2,0) give length 0.2, centre (0,-0.1,0) and
            // Y-scale 0.1, with the cylinder's up axis turned to point from a to b. Segments
            // shorter than 0.01 mm are skipped.
            Vector3 dir = b - a;
            float len = dir.magnitude;
            if (len < 1e-05f)
            {
                return;
            }
            AddPrim(parent, name, PrimitiveType.Cylinder, mat, (a + b) * 0.5f,
                Quaternion.FromToRotation(Vector3.up, dir / len), new Vector3(dia, len * 0.5f, dia));
        }

        // Detail extras: wall plate, screws, cable below the body, lens ring/glass and LED on the
        // head. Returns the LED renderer in Live mode, otherwise null.
        internal static MeshRenderer AddExtras(Transform body, Transform head, VanillaCamAssets.Parts p, float scale,
            ExtraMode mode, Material urpTemplate)
        {
            MeshRenderer led = null;
            bool ghost = mode == ExtraMode.Ghost;
            try
            {
                if (p.Body != null)
                {
                    // All extras are placed in the body's or head's mesh space, so they inherit
                    // the rig scale of the transform they hang on.
                    Bounds bb = p.Body.bounds;
                    // The plate is a cube PlateT deep whose front touches the body's back
                    // (bb.min.z); plateBack is its rear face.
                    float plateBack = bb.min.z - PlateT;
                    float plateW = bb.size.x * PlateWMul;
                    float plateH = bb.size.y * PlateHMul;
                    Vector3 platePos = new Vector3(bb.center.x, bb.center.y + PlateYOff, bb.min.z - PlateT * 0.5f);
                    AddPrim(body, "NE_Plate", PrimitiveType.Cube, ExtraMat("plate", ghost, urpTemplate), platePos,
                        Quaternion.identity, new Vector3(plateW, plateH, PlateT));
                    if (p.ScrewPts != null)
                    {
                        Material screwMat = ExtraMat("screw", ghost, urpTemplate);
                        for (int i = 0; i < p.ScrewPts.Length; i++)
                        {
                            // Screws are spheres flattened to 0.0072 deep, one at each given
                            // point; with no points, none are added.
                            AddPrim(body, "NE_Screw", PrimitiveType.Sphere, screwMat, p.ScrewPts[i], Quaternion.identity,
                                new Vector3(ScrewDia, ScrewDia, 0.0072f));
                        }
                    }
                    Material cableMat = ExtraMat("cable", ghost, urpTemplate);
                    float clearance = WallClearance;
                    float clearanceLocal = scale > 0.0001f ? WallClearance / scale : 0f;
                    // The cable hangs 28% of the body width right of centre. It starts just above
                    // the body's bottom and ends 0.26 below it, moving from slightly forward back
                    // to cableZ.
                    float cableX = bb.center.x + bb.size.x * 0.28f;
                    // cableZ example with scale 2 and plateBack -0.006: clearanceLocal is 0.0025,
                    // so cableZ = -0.006 - 0.0025 + 0.005 + 0.001 = -0.0025.
                    float cableZ = plateBack - clearanceLocal + clearance + 0.001f;
                    Vector3[] pts =
                    {
                        new Vector3(cableX, bb.min.y + CableDia, cableZ + 0.008f),
                        new Vector3(cableX, bb.min.y - 0.014f, cableZ + 0.004f),
                        new Vector3(cableX, bb.min.y - 0.034f, cableZ),
                        new Vector3(cableX, bb.min.y - 0.26f, cableZ)
                    };
                    // Three segments join the four points, and spheres at the two inner points
                    // cover the bends.
                    for (int i = 0; i < pts.Length - 1; i++)
                    {
                        AddSegment(body, "NE_Cable", pts[i], pts[i + 1], CableDia, cableMat);
                    }
                    for (int i = 1; i < pts.Length - 1; i++)
                    {
                        AddPrim(body, "NE_CableJ", PrimitiveType.Sphere, cableMat, pts[i], Quaternion.identity,
                            new Vector3(CableDia, CableDia, CableDia));
                    }
                }
                if (head != null && p.Head != null)
                {
                    Bounds hb = p.Head.bounds;
                    // Euler(90, 0, 0) turns the cylinder's up axis to +Z, so ring and glass become
                    // thin discs facing out of the lens face.
                    Quaternion faceOut = Quaternion.Euler(90f, 0f, 0f);
                    Vector3 lensCenter;
                    float glassDia, ringDia;
                    Vector3 ledPos;
                    // Parts with their own lens layout supply the centre, the diameter and the LED
                    // position; the ring is 16% wider than the glass.
                    if (p.HasLensLayout)
                    {
                        lensCenter = p.LensCenter;
                        glassDia = p.LensDia;
                        ringDia = p.LensDia * 1.16f;
                        ledPos = p.LedPos;
                    }
                    else
                    {
                        // Otherwise sizes come from the smaller side of the head face: faceMin 0.1
                        // gives glass 0.05 and ring 0.062, centred on the front face. The LED goes
                        // low and to the right, 2 mm proud of the face.
                        float faceMin = Mathf.Min(hb.size.x, hb.size.y);
                        lensCenter = new Vector3(hb.center.x, hb.center.y, hb.max.z);
                        glassDia = faceMin * GlassDiaMul;
                        ringDia = faceMin * RingDiaMul;
                        ledPos = new Vector3(hb.center.x + hb.size.x * 0.36f, hb.center.y - hb.size.y * 0.32f, hb.max.z + 0.002f);
                    }
                    // The ring sits 1 mm in front of the face and the glass 2.2 mm, so the glass
                    // lies over the ring. Each disc is 0.003 deep (0.0015 times the cylinder's
                    // 2-unit height).
                    AddPrim(head, "NE_LensRing", PrimitiveType.Cylinder, ExtraMat("ring", ghost, urpTemplate),
                        lensCenter + new Vector3(0f, 0f, 0.001f), faceOut, new Vector3(ringDia, 0.0015f, ringDia));
                    AddPrim(head, "NE_LensGlass", PrimitiveType.Cylinder, ExtraMat("glass", ghost, urpTemplate),
                        lensCenter + new Vector3(0f, 0f, 0.0022f), faceOut, new Vector3(glassDia, 0.0015f, glassDia));
                    // Live LEDs get the shared blink material; Static and Ghost models get the
                    // steady "ledon" material.
                    string ledRole = mode == ExtraMode.Live ? "ledblink" : "ledon";
                    led = AddPrim(head, "NE_Led", PrimitiveType.Sphere, ExtraMat(ledRole, ghost, urpTemplate), ledPos,
                        Quaternion.identity, new Vector3(LedDia, LedDia, 0.0078f));
                }
            }
            catch (Exception ex)
            {
                if (NetEyeMod.S_Dbg)
                {
                    MelonLogger.Warning("[NetEye] AddExtras failed: " + ex.Message);
                }
            }
            // Only Live mode hands back the LED; it is null if the head was missing or the build
            // threw.
            return mode == ExtraMode.Live ? led : null;
        }

        private static void RegisterLed(NetEyeCamera c)
        {
            try
            {
                if (c.LedRenderer == null)
                {
                    return;
                }
                // The camera is listed once, and its LED material is set to match Online right
                // away rather than at the next blink flip.
                if (!_ledCams.Contains(c))
                {
                    _ledCams.Add(c);
                }
                ApplyLedState(c);
            }
            catch { }
        }

        // Online -> shared blinking material, offline -> dark LED; skipped when nothing changed.
        private static void ApplyLedState(NetEyeCamera c)
        {
            MeshRenderer r = c.LedRenderer;
            if (r == null)
            {
                return;
            }
            // Nothing to do when both state and generation match. A new blink material bumps
            // _ledGen, which makes every camera take it.
            int state = c.Online ? 1 : 0;
            if (state == c._ledState && c._ledStateGen == _ledGen)
            {
                return;
            }
            // All online cameras share one "ledblink" material, so blinking is a single material
            // change in TickLeds; offline cameras get the steady dark "ledoff" material.
            Material m = ExtraMat(state == 1 ? "ledblink" : "ledoff", false, null);
            if (m == null)
            {
                return;
            }
            r.sharedMaterial = m;
            c._ledState = state;
            c._ledStateGen = _ledGen;
        }

        public void EnsureSnapshotTexture()
        {
            if (Snapshot != null || RT == null)
            {
                return;
            }
            // RGB24 without mipmaps, at RT's size; created once and reused by later snapshots.
            Snapshot = new Texture2D(RT.width, RT.height, TextureFormat.RGB24, false)
            {
                filterMode = FilterMode.Bilinear
            };
        }

        // Renders the feed once and copies it into Snapshot.
        public void CaptureSnapshot()
        {
            try
            {
                EnsureSnapshotTexture();
                if (UnityCam == null || RT == null || Snapshot == null)
                {
                    return;
                }
                // Focus point for the pre-render NetEyeMod calls: the rig root, or else the camera
                // itself.
                Vector3 focus = Root != null ? Root.transform.position
                    : UnityCam != null ? UnityCam.transform.position : Vector3.zero;
                NetEyeMod.UncullPropertiesNear(focus);
                NetEyeMod.RevealNpcsForSnapshot(focus);
                // The camera is enabled just for the manual Render call and set back afterwards.
                bool wasEnabled = UnityCam.enabled;
                UnityCam.enabled = true;
                UnityCam.Render();
                // ReadPixels copies from RenderTexture.active, so RT is made active, and the
                // previous active texture is restored in finally even if reading throws.
                RenderTexture prevActive = RenderTexture.active;
                RenderTexture.active = RT;
                try
                {
                    Snapshot.ReadPixels(new Rect(0f, 0f, RT.width, RT.height), 0, 0);
                    Snapshot.Apply();
                }
                finally
                {
                    RenderTexture.active = prevActive;
                }
                UnityCam.enabled = wasEnabled;
                LastSnapshotTime = Time.unscaledTime;
            }
            catch { }
            finally
            {
                // Runs on every exit, including early returns and swallowed exceptions, pairing
                // with the reveal calls above.
                try { NetEyeMod.RestoreSnapshotReveal(); } catch { }
            }
        }

        public void Pan(float deg)
        {
            // C# % keeps the sign: 350 + 20 gives 10, and -10 - 355 gives -5, so PanDeg stays
            // within (-360, 360).
            PanDeg = (PanDeg + deg) % 360f;
            ApplyRotation();
        }

        public void Tilt(float deg)
        {
            TiltDeg = Mathf.Clamp(TiltDeg + deg, -80f, 80f);
            ApplyRotation();
        }

        public void ResetRotation()
        {
            PanDeg = 0f;
            TiltDeg = 0f;
            ApplyRotation();
        }

        public void SetPanTilt(float pan, float tilt)
        {
            // The values are stored without wrapping or clamping.
            PanDeg = pan;
            TiltDeg = tilt;
            ApplyRotation();
        }

        public void ZoomBy(float delta)
        {
            ZoomFactor = Mathf.Clamp(ZoomFactor + delta, 1f, 4f);
            ApplyZoom();
        }

        public void ResetZoom()
        {
            ZoomFactor = 1f;
            ApplyZoom();
        }

        private void ApplyZoom()
        {
            if (UnityCam != null)
            {
                // Example: zoom 2 gives 35 degrees and zoom 4 gives 17.5. Max guards against a
                // factor below 1 written straight to the public field.
                UnityCam.fieldOfView = FeedCamFov / Mathf.Max(1f, ZoomFactor);
            }
        }

        // Renders the feed at scale x the RT size (capped at 3840x2160) and writes it as PNG.
        public bool SavePhotoPng(string fullPath, int scale)
        {
            if (UnityCam == null || RT == null)
            {
                return false;
            }
            RenderTexture photoRt = null;
            Texture2D photoTex = null;
            RenderTexture prevTarget = UnityCam.targetTexture;
            RenderTexture prevActive = RenderTexture.active;
            bool wasEnabled = UnityCam.enabled;
            try
            {
                // Each axis is clamped on its own, so the aspect ratio can change: 640x360 at
                // scale 4 gives 2560x1440, but 1024x768 at scale 4 gives 3840x2160. A scale below
                // 1 counts as 1.
                int w = Mathf.Clamp(RT.width * Mathf.Max(1, scale), 64, 3840);
                int h = Mathf.Clamp(RT.height * Mathf.Max(1, scale), 64, 2160);
                Vector3 focus = Root != null ? Root.transform.position : UnityCam.transform.position;
                NetEyeMod.UncullPropertiesNear(focus);
                NetEyeMod.RevealNpcsForSnapshot(focus);
                photoRt = new RenderTexture(w, h, 16, RenderTextureFormat.ARGB32) { name = "NetEye_PhotoRT" };
                photoRt.Create();
                // The feed camera renders into a temporary texture at photo size; its usual target
                // and enabled state come back in finally.
                UnityCam.targetTexture = photoRt;
                UnityCam.enabled = true;
                UnityCam.Render();
                RenderTexture.active = photoRt;
                photoTex = new Texture2D(w, h, TextureFormat.RGB24, false);
                photoTex.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
                photoTex.Apply();
                Il2CppStructArray<byte> png = ImageConversion.EncodeToPNG(photoTex);
                if (png == null || png.Length == 0)
                {
                    return false;
                }
                // The Il2Cpp byte array is copied element by element into a managed array for
                // File.WriteAllBytes.
                byte[] bytes = new byte[png.Length];
                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = png[i];
                }
                // Any exception, such as an unwritable path, returns false.
                File.WriteAllBytes(fullPath, bytes);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // These restores run on every exit, including the early false for an empty PNG;
                // the temporary texture and render texture are destroyed immediately.
                UnityCam.targetTexture = prevTarget;
                UnityCam.enabled = wasEnabled;
                RenderTexture.active = prevActive;
                if (photoTex != null)
                {
                    Object.DestroyImmediate(photoTex);
                }
                if (photoRt != null)
                {
                    photoRt.Release();
                    Object.DestroyImmediate(photoRt);
                }
                try { NetEyeMod.RestoreSnapshotReveal(); } catch { }
            }
        }

        private void ApplyRotation()
        {
            if (HeadPivot == null)
            {
                return;
            }
            // Euler(tilt, pan, 0) relative to the root: pan turns about the root's up axis and
            // tilt about the pivot's own X axis. Positive tilt points the lens downward.
            HeadPivot.transform.localRotation = Quaternion.Euler(TiltDeg, PanDeg, 0f);
        }

        public void SetEnabled(bool enabled)
        {
            // Writes only when the state differs.
            if (UnityCam != null && UnityCam.enabled != enabled)
            {
                UnityCam.enabled = enabled;
            }
        }

        // 1 Hz LED blink: flips the shared blink material every half second and drops dead cams.
        internal static void TickLeds()
        {
            try
            {
                if (_ledCams.Count == 0)
                {
                    return;
                }
                float t = Time.unscaledTime;
                // The phase comes from the fractional second: t = 12.3 is on and 12.7 is off. Work
                // is done only when the phase differs from the last one applied, so at most twice
                // a second, or sooner after ExtraMat resets _ledBlinkInit.
                bool on = t - Mathf.Floor(t) < 0.5f;
                if (_ledBlinkInit && on == _ledBlinkOn)
                {
                    return;
                }
                _ledBlinkOn = on;
                _ledBlinkInit = true;
                // If this call creates the material, ExtraMat resets _ledBlinkInit just after it
                // was set above, so the next tick recolours the material again.
                Material blink = ExtraMat("ledblink", false, null);
                if (blink != null)
                {
                    Color col = on ? ColLedOn : ColLedOff;
                    blink.color = col;
                    if (blink.HasProperty("_BaseColor")) blink.SetColor("_BaseColor", col);
                    if (blink.HasProperty("_EmissionColor")) blink.SetColor("_EmissionColor", on ? EmiLedOn : Color.black);
                }
                // Iterates backwards so RemoveAt skips no entries. Cameras whose root or LED
                // renderer is gone are dropped; the rest pick up Online changes here, so a change
                // shows at the next phase flip.
                for (int i = _ledCams.Count - 1; i >= 0; i--)
                {
                    NetEyeCamera cam = _ledCams[i];
                    if (cam == null || cam.Root == null || cam.LedRenderer == null)
                    {
                        _ledCams.RemoveAt(i);
                    }
                    else
                    {
                        ApplyLedState(cam);
                    }
                }
            }
            catch { }
        }

        // Translucent material copies for ghost builds, keyed by the native material's instance id.
        private static readonly Dictionary<int, Material> _ghostMats = new Dictionary<int, Material>();
        // Detail-extra colours.
        private static readonly Color ColPlate = new Color(0.22f, 0.23f, 0.25f, 1f);
        private static readonly Color ColScrew = new Color(0.58f, 0.59f, 0.61f, 1f);
        private static readonly Color ColCable = new Color(0.035f, 0.035f, 0.040f, 1f);
        private static readonly Color ColGlass = new Color(0.015f, 0.020f, 0.030f, 1f);
        private static readonly Color ColRing = new Color(0.07f, 0.08f, 0.10f, 1f);
        private static readonly Color EmiRing = new Color(0.025f, 0.075f, 0.13f, 1f);
        private static readonly Color ColLedOn = new Color(1f, 0.10f, 0.06f, 1f);
        private static readonly Color EmiLedOn = new Color(4f, 0.25f, 0.12f, 1f);
        private static readonly Color ColLedOff = new Color(0.16f, 0.03f, 0.03f, 1f);
        internal static readonly Color ColHousing = new Color(0.86f, 0.86f, 0.83f, 1f);
        internal static readonly Color ColMount = new Color(0.3f, 0.31f, 0.33f, 1f);
        /// <summary>
        /// Materials for detail roles, keyed by role name, with "#g" appended for ghost variants.
        /// </summary>
        private static readonly Dictionary<string, Material> _extraMats = new Dictionary<string, Material>();

        // Cameras with a live LED, ticked by TickLeds.
        private static readonly List<NetEyeCamera> _ledCams = new List<NetEyeCamera>();
        /// <summary>
        /// Live: moving rig whose LED renderer is returned. Static: fixed model. Ghost: translucent
        /// preview materials.
        /// </summary>
        internal enum ExtraMode { Live, Static, Ghost }

        private static int LayerInvisible
        {
            get
            {
                if (_layerInvisible == -2)
                {
                    // NameToLayer gives -1 when no layer has that name; that -1 is cached too, so
                    // the lookup runs once.
                    _layerInvisible = LayerMask.NameToLayer("Invisible");
                }
                return _layerInvisible;
            }
        }

        private static int LayerOverlay
        {
            get
            {
                if (_layerOverlay == -2)
                {
                    _layerOverlay = LayerMask.NameToLayer("Overlay");
                }
                return _layerOverlay;
            }
        }

        internal static int FeedCullingMask(int baseMask)
        {
            // Bit 5 is Unity's built-in UI layer. Example: base -1 with Invisible at layer 9 and
            // no Overlay layer leaves every bit set except 5 and 9.
            int mask = baseMask & ~(1 << 5);
            int inv = LayerInvisible;
            int overlay = LayerOverlay;
            if (inv >= 0)
            {
                mask &= ~(1 << inv);
            }
            if (overlay >= 0)
            {
                mask &= ~(1 << overlay);
            }
            // Without an Invisible layer, the mask is narrowed to what the main camera draws, so
            // the feed leaves out whatever the player's view leaves out.
            if (inv < 0)
            {
                try
                {
                    Camera main = Camera.main;
                    if (main != null)
                    {
                        mask &= main.cullingMask;
                    }
                }
                catch { }
            }
            return mask;
        }

        /// <summary>
        /// Registers a feed camera and, once, hooks the render pipeline's begin/end camera
        /// rendering events so the avatar reveal only happens around feed renders.
        /// </summary>
        private static void RegisterFeedCam(Camera cam)
        {
            // Cameras are matched by their native Pointer, not by wrapper reference.
            try { if (cam != null) _feedCamPtrs.Add(cam.Pointer); } catch { }
            if (_rpHooked)
            {
                return;
            }
            // Set before subscribing, so a failed subscription is not retried when later cameras
            // register.
            _rpHooked = true;
            try
            {
                // The managed callbacks are converted to Il2Cpp delegates so they can subscribe to
                // the Il2Cpp RenderPipelineManager events.
                _rpBegin = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<ScriptableRenderContext, Camera>>(
                    new Action<ScriptableRenderContext, Camera>(OnBeginCameraRendering));
                _rpEnd = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<ScriptableRenderContext, Camera>>(
                    new Action<ScriptableRenderContext, Camera>(OnEndCameraRendering));
                RenderPipelineManager.beginCameraRendering += _rpBegin;
                RenderPipelineManager.endCameraRendering += _rpEnd;
                if (NetEyeMod.S_Dbg)
                {
                    MelonLogger.Msg("[NetEye] Feed render hooks on (Invisible=" + LayerInvisible
                        + " Overlay=" + LayerOverlay + ").");
                }
            }
            catch (Exception ex)
            {
                if (NetEyeMod.S_Dbg)
                {
                    MelonLogger.Warning("[NetEye] Feed render hooks: " + ex.Message);
                }
            }
        }

        private static void UnregisterFeedCam(Camera cam)
        {
            // Only the pointer is removed; the pipeline hooks stay subscribed.
            try { if (cam != null) _feedCamPtrs.Remove(cam.Pointer); } catch { }
        }

        private static void OnBeginCameraRendering(ScriptableRenderContext ctx, Camera cam)
        {
            try
            {
                if (cam == null)
                {
                    return;
                }
                IntPtr cp = cam.Pointer;
                if (!_feedCamPtrs.Contains(cp))
                {
                    // Another camera is rendering while a reveal is pending: restore first.
                    if (_avatarSwapped.Count > 0)
                    {
                        RestoreLocalAvatar();
                    }
                    return;
                }
                ShowLocalAvatarFor(cam);
            }
            catch { }
        }

        private static void OnEndCameraRendering(ScriptableRenderContext ctx, Camera cam)
        {
            try
            {
                // Runs after every camera, feed or not, and does nothing when no objects were
                // swapped.
                if (_avatarSwapped.Count > 0)
                {
                    RestoreLocalAvatar();
                }
            }
            catch { }
        }

        private static void RestoreLocalAvatar()
        {
            int inv = LayerInvisible;
            for (int i = 0; i < _avatarSwapped.Count; i++)
            {
                GameObject go = _avatarSwapped[i];
                try
                {
                    // Back to the Invisible layer, but only objects still on layer 0.
                    if (go != null && go.layer == 0)
                    {
                        go.layer = inv;
                    }
                }
                catch { }
            }
            // Cleared even when objects were left untouched, so each reveal is undone at most
            // once.
            _avatarSwapped.Clear();
        }

        public void Destroy()
        {
            // Each step has its own try, so one failure does not stop the rest. The pointer is
            // unregistered while UnityCam still exists, and the LED leaves the blink list.
            try { UnregisterFeedCam(UnityCam); } catch { }
            try { _ledCams.Remove(this); } catch { }
            // The camera's target is cleared before RT is released and destroyed.
            try { if (UnityCam != null) UnityCam.targetTexture = null; } catch { }
            try
            {
                if (RT != null)
                {
                    RT.Release();
                    Object.Destroy(RT);
                }
            }
            catch { }
            RT = null;
            try { if (Snapshot != null) Object.DestroyImmediate(Snapshot); } catch { }
            try
            {
                if (Root != null)
                {
                    // Destroying the root takes the whole hierarchy with it: pivot, meshes, hitbox
                    // and the feed camera.
                    Object.DestroyImmediate(Root);
                }
            }
            catch { }
        }
    }
}
