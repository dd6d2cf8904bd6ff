/*
 * Builds the shop icons for camera kinds and stores camera placements on disk.
 * MakeShopIconProcedural paints a 128-pixel sprite from signed-distance shapes, layered with
 * Blend. TryRenderModelIcon builds a kind's visual mesh on a rig far below the world and renders
 * it twice, once over black and once over white. It then recovers per-pixel alpha from the
 * difference between the two renders, and its finally block restores render settings and destroys
 * what it created. EnsureCamerasLoaded is polled with a throttle. It picks a host save folder or a
 * per-host client folder, counts the file's lines, calls LoadCameras and records whether the load
 * was clean, and SaveCameras refuses to write an empty snapshot over a file whose load was not
 * clean.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using HarmonyLib;
using MelonLoader;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.PlayerScripts;
using Il2Cpp = Il2CppScheduleOne;

namespace NetEye
{
    public sealed partial class NetEyeMod : MelonMod
    {
        // ---------------------------------------------------------------
        // Procedural fallback icon: a tiny toggle rocker with a red record dot,
        // rendered from signed-distance fields.
        // ---------------------------------------------------------------
        private Sprite MakeShopIconProcedural(string kind)
        {
            // Signed distance from a point to a circle, in UV units: negative inside, zero on the
            // edge, positive outside.
            float DiscD(float px, float py, float cx, float cy, float r) => Mathf.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy)) - r;
            // Signed distance to a rounded rectangle with half-sizes hx, hy and corner radius r.
            // The box is shrunk by r, the distance to that core is taken, and r is subtracted,
            // which rounds the corners.
            float RectD(float px, float py, float cx, float cy, float hx, float hy, float r)
            {
                float dx = Mathf.Abs(px - cx) - (hx - r), dy = Mathf.Abs(py - cy) - (hy - r);
                // The first term is the outside distance to the shrunk core. The Min term is
                // negative only inside it. Example: at the centre, dx = -(hx-r) and dy = -(hy-r),
                // so the result is max(dx,dy) - r, the depth to the nearest edge.
                return Mathf.Sqrt(Mathf.Max(dx, 0f) * Mathf.Max(dx, 0f) + Mathf.Max(dy, 0f) * Mathf.Max(dy, 0f)) + Mathf.Min(Mathf.Max(dx, dy), 0f) - r;
            }
            try
            {
                const int Sz = 128;
                // A is one and a half texels in UV units and sets the width of the anti-aliased
                // edge.
                const float A = 1.5f / Sz;
                // Maps a signed distance to coverage linearly across a band of width 2A: d <= -A
                // gives 1, d >= A gives 0, and d = 0 gives 0.5.
                float Cov(float d) => Mathf.Clamp01((A - d) / (2f * A));
                var tex = new Texture2D(Sz, Sz, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                Color clear = new Color(0, 0, 0, 0);
                // The shell shades come from ColAccent: the lighter one moves 35% of the way
                // toward white, the darker one scales the channels by 0.6.
                Color shell = ColAccent, shellHi = Lighten(shell, 0.35f), shellLo = Darken(shell, 0.40f);
                Color slot  = new Color(0.16f, 0.18f, 0.22f, 1f);
                Color knob  = new Color(0.05f, 0.07f, 0.10f, 1f);
                Color knobHi = new Color(0.65f, 0.80f, 0.95f, 1f);
                Color rec   = new Color(0.95f, 0.28f, 0.24f, 1f);           // red record indicator
                for (int y = 0; y < Sz; y++)
                {
                    // Samples are taken at pixel centres. Texture2D rows start at the bottom, so
                    // uy grows upward, and the highlight at uy 0.625 sits above the body centre at
                    // 0.5.
                    float uy = (y + 0.5f) / Sz;
                    for (int x = 0; x < Sz; x++)
                    {
                        float ux = (x + 0.5f) / Sz;
                        // Each pixel starts transparent. The shapes below are composited back to
                        // front, so reordering the Blend calls changes which shape covers which.
                        Color c = clear;
                        // device slot on the left (dark recessed)
                        Blend(ref c, slot, Cov(RectD(ux, uy, 0.135f, 0.5f, 0.045f, 0.18f, 0.020f)));
                        // A second recessed bar, running horizontally from the first toward the
                        // toggle body.
                        Blend(ref c, slot, Cov(RectD(ux, uy, 0.26f, 0.52f, 0.10f, 0.035f, 0.020f)));
                        // toggle body (rounded rect, vertical gradient)
                        Blend(ref c, Lerp3(shellLo, shell, shellHi, Mathf.InverseLerp(0.36f, 0.64f, uy)),
                              Cov(RectD(ux, uy, 0.52f, 0.5f, 0.26f, 0.135f, 0.105f)));
                        // top-edge highlight
                        Blend(ref c, shellHi, Cov(RectD(ux, uy, 0.55f, 0.625f, 0.235f, 0.045f, 0.030f)));
                        // right toggle paddle
                        Blend(ref c, slot, Cov(DiscD(ux, uy, 0.74f, 0.5f, 0.135f)));
                        // Knob disc, slightly smaller than the paddle disc and offset right, so a
                        // ring of slot colour stays visible around it.
                        Blend(ref c, knob, Cov(DiscD(ux, uy, 0.755f, 0.5f, 0.092f)));
                        // Scaling coverage by 0.6 keeps the specular dot partly see-through even
                        // at its centre.
                        Blend(ref c, knobHi, Cov(DiscD(ux, uy, 0.72f, 0.535f, 0.030f)) * 0.6f);
                        // red record dot
                        Blend(ref c, rec, Cov(DiscD(ux, uy, 0.33f, 0.595f, 0.020f)));
                        // SetPixel only writes the CPU copy; the single Apply after the loop
                        // uploads the whole texture once.
                        tex.SetPixel(x, y, c);
                    }
                }
                tex.Apply();
                // Pivot is centred and the sprite uses 100 pixels per unit over the full 128×128
                // texture.
                return Sprite.Create(tex, new Rect(0, 0, Sz, Sz), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception e) { if (_dbg) MelonLogger.Msg("[NetEye] MakeShopIconProcedural: " + e.Message); return null; }
        }

        /// <summary>
        /// Render a dedicated 3D icon using either the real GLB or the vanilla-assets prefab chain when available.
        /// Returns null when neither asset exists.
        /// </summary>
        private Sprite TryRenderModelIcon(string kind)
        {
            // Only the existence of either source matters here: a vanilla prefab entry, or a GLB
            // load that returns a non-null mesh. When both are missing the method returns null
            // before touching any scene or render state.
            bool hasPrefab = VanillaCamAssets.Get(kind) != null;
            Mesh mesh;
            Texture2D fbxDiff, fbxNorm;
            Vector3 glbPitch, glbYawExtra;
            bool hasGlb = GlbLoader.TryGet(kind, out mesh, out fbxDiff, out fbxNorm, out glbPitch, out glbYawExtra)
                          && mesh != null;
            if (!hasPrefab && !hasGlb) return null;

            // Every created object is declared outside the try so the finally block can destroy
            // whatever exists, whichever step failed.
            GameObject rig = null, camGo = null, keyGo = null, fillGo = null, rimGo = null;
            RenderTexture rt = null;
            Texture2D shadedTex = null, blackTex = null;
            // The active render target and the ambient settings are captured first so that finally
            // can put them back.
            RenderTexture prevActive = RenderTexture.active;
            UnityEngine.Rendering.AmbientMode prevMode = RenderSettings.ambientMode;
            Color prevAmbient = RenderSettings.ambientLight;
            float prevIntensity = RenderSettings.ambientIntensity;
            bool changedEnv = false;
            // materials cloned for the icon render
            var touched = new System.Collections.Generic.List<Material>();
            try
            {
                // Clean flat-lit look: neutral flat ambient
                RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.17f, 0.18f, 0.20f, 1f);
                RenderSettings.ambientIntensity = 1f;
                // Set only after the ambient edits, so finally restores ambient settings only when
                // they were actually changed.
                changedEnv = true;

                const int Sz = 128;
                // Park the rig waaay below the world so nothing in the gameplay scene bleeds into the
                // icon render (camera sees only what's under it).
                rig = new GameObject("NetEyeIconRig");
                // The rig has no rotation, so its local axes equal world axes; the view direction
                // below relies on this.
                rig.transform.position = new Vector3(0f, -9000f, 0f);
                // Build the same visual mesh camera placements use.
                NetEyeCamera.BuildVisualMesh(rig.transform, FindUrpMaterial(), false, kind, false);

                // Bounding sphere of all visible descendants
                var rends = rig.GetComponentsInChildren<Renderer>();
                // The any flag takes the first renderer's bounds as the seed. Encapsulating into
                // the default bounds would drag the box toward the world origin, far above the
                // rig.
                Bounds b = default; bool any = false;
                // Neutralise reflections + specular on every material in the icon; the lighting rig
                // below drives all shading.
                try
                {
                    foreach (var r in rends)
                    {
                        if (r == null) continue;
                        // Renderers whose object name starts with NE_ keep their materials, but
                        // the bounds loop below still includes them.
                        try { if (r.gameObject.name.StartsWith("NE_", StringComparison.Ordinal)) continue; } catch { }
                        // Reading Renderer.material makes a per-renderer copy. Each copy is added
                        // to touched so finally can destroy it.
                        var m = r.material;             // per-renderer clone; safe to mutate
                        if (m == null) continue;
                        touched.Add(m);
                        // Each property is set only where the shader has it, because the rig's
                        // materials may use different shaders; the keywords are enabled on every
                        // material regardless.
                        if (m.HasProperty("_EnvironmentReflections"))    m.SetFloat("_EnvironmentReflections", 0f);
                        if (m.HasProperty("_GlossyReflections"))         m.SetFloat("_GlossyReflections", 0f);
                        if (m.HasProperty("_SpecularHighlights"))        m.SetFloat("_SpecularHighlights", 0f);
                        if (m.HasProperty("_Smoothness"))                m.SetFloat("_Smoothness", 0.12f);
                        if (m.HasProperty("_Glossiness"))                m.SetFloat("_Glossiness", 0.12f);
                        m.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
                        m.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
                        if (m.HasProperty("_BaseColor"))                 m.SetColor("_BaseColor", new Color(0.80f, 0.81f, 0.84f, 1f)); // neutral grey
                    }
                }
                catch { }
                foreach (var r in rends)
                {
                    if (r == null) continue;
                    if (!any) { b = r.bounds; any = true; }
                    else       b.Encapsulate(r.bounds);
                }
                // This return and every other exit inside the try still run the finally cleanup.
                if (!any) return null;
                Vector3 ctr = b.center;
                // Radius is half the box diagonal, so the sphere encloses the whole box; a
                // near-zero size falls back to 0.1 so the distance below is never zero.
                float radius = b.extents.magnitude;
                if (radius < 0.0001f) radius = 0.1f;

                // Viewing direction (rig-local == world, the rig has no rotation): the head's forward,
                // flattened, then lifted up and to the right.
                Vector3 camFwd = Vector3.forward;
                try
                {
                    var pk = VanillaCamAssets.Get(kind);
                    if (pk != null && pk.HasHead)
                    {
                        // For a kind whose prefab has a head, the view starts from the head's
                        // local forward direction.
                        camFwd = pk.HeadLocalRot * Vector3.forward;
                    }
                    camFwd.y = 0f;
                    // A head pointing almost straight up or down flattens to a near-zero vector,
                    // so forward is used instead to keep Normalize and LookRotation well defined.
                    if (camFwd.sqrMagnitude < 1e-4f) camFwd = Vector3.forward;
                    camFwd.Normalize();
                }
                catch { camFwd = Vector3.forward; }
                // Cross(up, fwd) is the right-hand horizontal side: for fwd (0,0,1) it is (1,0,0).
                Vector3 sideDir = Vector3.Cross(Vector3.up, camFwd).normalized;
                // Example: with fwd (0,0,1), the sum (0.45,0.18,1) normalises to about
                // (0.405,0.162,0.900). The camera then sits in front of the model, slightly above
                // it and to its right, and looks back at it.
                Vector3 viewDir = (camFwd + Vector3.up * 0.18f + sideDir * 0.45f).normalized;

                // Fit the bounding sphere within a 30 degree vertical FOV, pulled in slightly.
                float fovRad = (30f * 0.5f) * Mathf.Deg2Rad;
                // Distance at which the sphere just fits a 15 degree half-angle is radius / tan
                // 15°, about 3.73 radius. The factor 0.78 brings it to about 2.91 radius, so
                // radius 0.2 gives dist ≈ 0.58.
                float dist = (radius / Mathf.Tan(fovRad)) * 0.78f;
                Vector3 camPos = ctr + viewDir * dist;

                camGo = new GameObject("NetEyeIconCam");
                var cam = camGo.AddComponent<Camera>();
                cam.enabled = false;       // only fires via cam.Render() below
                cam.transform.position = camPos;
                cam.transform.rotation = Quaternion.LookRotation(ctr - camPos, Vector3.up);
                cam.fieldOfView = 30f;
                cam.orthographic = false;
                // Clip planes bracket the sphere with margin: with dist ≈ 2.91 radius, near ≈ 0.91
                // radius and far ≈ 4.91 radius, with near floored at 0.01.
                cam.nearClipPlane = Mathf.Max(0.01f, dist - radius * 2f);
                cam.farClipPlane = dist + radius * 2f;
                // HDR off keeps channel values within 0..1 so the two passes can be compared. A
                // solid clear colour makes the background a known value for the alpha solve.
                cam.allowHDR = false;
                cam.allowMSAA = false;
                cam.clearFlags = CameraClearFlags.SolidColor;

                // 3-point directional lights
                keyGo = new GameObject("NetEyeIconKey");
                var key = keyGo.AddComponent<Light>();
                key.type = LightType.Directional;
                key.intensity = 1.15f;
                key.color = Color.white;
                // The key light follows the camera's view direction, tilted downward, so the lit
                // side faces the camera whatever the view.
                key.transform.rotation = Quaternion.LookRotation((ctr - camPos).normalized + Vector3.down * 0.35f, Vector3.up);

                fillGo = new GameObject("NetEyeIconFill");
                var fill = fillGo.AddComponent<Light>();
                fill.type = LightType.Directional;
                fill.intensity = 0.45f;
                fill.color = new Color(0.92f, 0.95f, 1f, 1f);
                // Fill and rim lights use fixed world directions, independent of the view.
                fill.transform.rotation = Quaternion.LookRotation(new Vector3(0.7f, -0.2f, -0.7f).normalized, Vector3.up);

                rimGo = new GameObject("NetEyeIconRim");
                var rim = rimGo.AddComponent<Light>();
                rim.type = LightType.Directional;
                rim.intensity = 0.8f;
                rim.color = Color.white;
                rim.transform.rotation = Quaternion.LookRotation(new Vector3(-0.1f, -0.7f, 0.9f).normalized, Vector3.up);

                // ---- Pass 1: shaded render over BLACK -----------------------------------------
                rt = new RenderTexture(Sz, Sz, 16, RenderTextureFormat.ARGB32) { antiAliasing = 1 };
                cam.targetTexture = rt;
                cam.backgroundColor = Color.black;
                cam.Render();
                // ReadPixels copies from RenderTexture.active, so the target must be made active
                // before reading.
                RenderTexture.active = rt;
                shadedTex = new Texture2D(Sz, Sz, TextureFormat.RGB24, false);
                shadedTex.ReadPixels(new Rect(0, 0, Sz, Sz), 0, 0);
                shadedTex.Apply();

                // ---- Pass 2: shaded render over WHITE -----------------------------------------
                cam.backgroundColor = Color.white;
                // Same scene, camera and lights as pass 1; only the clear colour changes, so any
                // pixel difference comes from background showing through.
                cam.Render();
                RenderTexture.active = rt;
                // blackTex holds this white-background pass. RGB24 is enough because alpha is
                // derived rather than read.
                blackTex = new Texture2D(Sz, Sz, TextureFormat.RGB24, false);
                blackTex.ReadPixels(new Rect(0, 0, Sz, Sz), 0, 0);
                blackTex.Apply();

                // ---- Solve c = bg*(1-a) + emit, a = 1 - clamp01((S1-S2)/(3-bg.sum)) -----
                // bg sample: pixel (2,2) is reliably outside the framed sphere
                Color bgS = shadedTex.GetPixel(2, 2);
                Color bgW = blackTex.GetPixel(2, 2);
                // White minus black summed over the three channels at a background pixel, about 3
                // when the background comes through unaltered. Zero would divide by zero below, so
                // it is replaced by 1.
                float bgSum = bgW.r - bgS.r + (bgW.g - bgS.g) + (bgW.b - bgS.b);
                if (Mathf.Abs(bgSum) < 0.0001f) bgSum = 1f;         // degenerate fallback

                var outTex = new Texture2D(Sz, Sz, TextureFormat.RGBA32, false);
                outTex.filterMode = FilterMode.Bilinear;
                outTex.wrapMode = TextureWrapMode.Clamp;
                for (int y = 0; y < Sz; y++)
                {
                    for (int x = 0; x < Sz; x++)
                    {
                        Color s1 = shadedTex.GetPixel(x, y);
                        Color s2 = blackTex.GetPixel(x, y);
                        // A pure background pixel gives delta = bgSum and alpha 0. A fully covered
                        // pixel renders the same in both passes, giving delta 0 and alpha 1.
                        // Example: bgSum 3 and delta 1.5 give a = 0.5.
                        float delta = s2.r - s1.r + (s2.g - s1.g) + (s2.b - s1.b);
                        float a = Mathf.Clamp01(1f - delta / bgSum);
                        Color pixel;
                        if (a <= 0.001f)
                        {
                            // Pixels at or below 0.001 alpha become transparent black instead of
                            // being divided by a tiny alpha.
                            pixel = new Color(0f, 0f, 0f, 0f);
                        }
                        else
                        {
                            // Unpremultiply with the bg pass-1 constant: emit = s1 - bg*(1-a)
                            float inv = 1f - a;
                            // Removes the black pass's background share and divides by alpha.
                            // Example: a = 0.5, bgS.r = 0, s1.r = 0.3 gives 0.6.
                            pixel = new Color(
                                Mathf.Clamp01((s1.r - bgS.r * inv) / a),
                                Mathf.Clamp01((s1.g - bgS.g * inv) / a),
                                Mathf.Clamp01((s1.b - bgS.b * inv) / a),
                                a);
                        }
                        outTex.SetPixel(x, y, pixel);
                    }
                }
                outTex.Apply();

                if (_dbg) MelonLogger.Msg($"{LP}TryRenderModelIcon: rendered {kind} icon (radius={radius:0.000} dist={dist:0.00})");
                // outTex is not destroyed in finally: the returned sprite references it.
                return Sprite.Create(outTex, new Rect(0, 0, Sz, Sz), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception e)
            {
                if (_dbg) MelonLogger.Msg("[NetEye] TryRenderModelIcon: " + e.Message);
                return null;
            }
            finally
            {
                RenderTexture.active = prevActive;
                if (changedEnv)
                {
                    RenderSettings.ambientMode = prevMode;
                    RenderSettings.ambientLight = prevAmbient;
                    RenderSettings.ambientIntensity = prevIntensity;
                }
                // The finally block runs on success, on the early null returns inside the try, and
                // after exceptions.
                if (shadedTex != null) UnityEngine.Object.DestroyImmediate(shadedTex);
                if (blackTex  != null) UnityEngine.Object.DestroyImmediate(blackTex);
                if (rt != null) { rt.Release(); UnityEngine.Object.DestroyImmediate(rt); }
                if (keyGo != null) UnityEngine.Object.DestroyImmediate(keyGo);
                if (fillGo != null) UnityEngine.Object.DestroyImmediate(fillGo);
                if (rimGo != null) UnityEngine.Object.DestroyImmediate(rimGo);
                if (camGo != null) UnityEngine.Object.DestroyImmediate(camGo);
                // Material copies from the neutralising loop are destroyed with Destroy, which
                // defers until the end of the frame, unlike the DestroyImmediate calls around it;
                // each destroy is guarded separately.
                for (int i = 0; i < touched.Count; i++) { try { if (touched[i] != null) UnityEngine.Object.Destroy(touched[i]); } catch { } }
                if (rig != null)
                {
                    // Null the rig's MeshFilter meshes before destroying the rig so the destroy
                    // does not reach meshes that were already released.
                    try
                    {
                        // The true argument includes inactive children, so their filters are
                        // cleared too.
                        var filters = rig.GetComponentsInChildren<MeshFilter>(true);
                        if (filters != null)
                            for (int fi = 0; fi < filters.Length; fi++)
                                if (filters[fi] != null) filters[fi].sharedMesh = null;
                    }
                    catch { }
                    UnityEngine.Object.DestroyImmediate(rig);
                }
                // Free the parsed-GLB cache now that the icon render is done.
                GlbLoader.Invalidate();
            }
        }

        private static void Blend(ref Color dst, Color src, float a)
        {
            if (a <= 0f) return;
            a = Mathf.Clamp01(a);
            float outA = a + dst.a * (1f - a);
            if (outA <= 0.00001f) { dst = new Color(0f, 0f, 0f, 0f); return; }
            float r = (src.r * a + dst.r * dst.a * (1f - a)) / outA;
            float g = (src.g * a + dst.g * dst.a * (1f - a)) / outA;
            float b = (src.b * a + dst.b * dst.a * (1f - a)) / outA;
            dst = new Color(r, g, b, outA);
        }

        private static Color Lighten(Color c, float k) { return new Color(c.r + (1 - c.r) * k, c.g + (1 - c.g) * k, c.b + (1 - c.b) * k, c.a); }
        private static Color Darken (Color c, float k) { return new Color(c.r * (1 - k),      c.g * (1 - k),      c.b * (1 - k),      c.a); }
        private static Color Lerp3(Color a, Color b, Color c, float t) { return t < 0.5f ? Color.Lerp(a, b, t * 2f) : Color.Lerp(b, c, (t - 0.5f) * 2f); }

        private void EnsureCamerasLoaded()
        {
            // Throttled poll: it checks every 0.25 s until cameras are loaded and every 1 s after.
            // It uses unscaled time so a paused timescale does not stall it.
            float now = Time.unscaledTime;
            if (now < _ensureNextCheck) return;
            _ensureNextCheck = now + (_camerasLoaded ? 1f : 0.25f);

            string current;
            // Nothing happens until a save is loaded; current may still be empty, which marks
            // client mode below.
            if (!TryGetLoadedSave(out current)) return;
            HookPreSceneChange();
            string ident = CurrentSaveIdentity();
            if (ident.Length == 0)
            {
                // Give identity a brief window to resolve; never block cameras on permanent identity loss.
                if (_identityWaitSince < 0f) _identityWaitSince = now;
                if (now - _identityWaitSince < IDENTITY_WAIT_SEC) return;
            }

            // ---- Host vs client -------------------------------------------------------------
            // Without a local save path this is a client: its cameras live in a per-host folder
            // (synced from the host) instead of a save folder.
            bool clientMode = string.IsNullOrEmpty(current);

            string folderName, folderPath;
            if (!clientMode)
            {
                folderName = current;
                folderPath = ModSaveDir(current);
            }
            else
            {
                ulong hostId = 0;
                try { hostId = CamSync.HostSteamId(); } catch { }
                // The seed suffix is added only when the seed is non-zero. Example: host id 123
                // and seed 42 give client_123_42; without a host id it is client_local plus any
                // seed suffix.
                string gameSeed = ""; try { int s = Il2CppScheduleOne.DevUtilities.GameManager.Seed; if (s != 0) gameSeed = "_" + s.ToString(INV); } catch { }
                string leaf = "client_" + (hostId != 0 ? hostId.ToString(INV) : "local") + gameSeed;
                // The client: prefix keeps a client folder's key distinct from a host save name in
                // the reload check below.
                folderName = "client:" + leaf;
                folderPath = ModDataRoot(leaf);
            }

            // Already loaded for this exact folder? Only re-load on a real change (host switch / new save).
            if (_camerasLoaded && folderName == _loadedFromFolder) return;

            try
            {
                // A failed claim still sets the path. No file is read, Feat_OnLoad gets an empty
                // folder, and the load is marked not clean, which arms the empty-save guard.
                bool claimOk = ClaimDataFolder(folderPath, ident);
                Directory.CreateDirectory(folderPath);
                _clientMode = clientMode;
                _camerasPath = Path.Combine(folderPath, "cameras.txt");

                // One-time migration from the retired in-save-dir layout (<save>/Mods/NetEye).
                try
                {
                    string oldDir = clientMode ? "" : Path.Combine(current, "Mods", "NetEye");
                    // Migration runs only on the host and only when the claim succeeded, the new
                    // cameras file is absent and the old folder exists. Each file is copied only
                    // when its target does not exist, so nothing is overwritten.
                    if (claimOk && oldDir.Length > 0 && !File.Exists(_camerasPath) && Directory.Exists(oldDir))
                    {
                        foreach (string f in new[] { "cameras.txt", FEAT_FILE })
                        {
                            string so = Path.Combine(oldDir, f), sn = Path.Combine(folderPath, f);
                            if (File.Exists(so) && !File.Exists(sn)) File.Copy(so, sn);
                        }
                    }
                }
                catch (Exception me) { if (_dbg) MelonLogger.Warning("[NetEye] migrate old save data: " + me.Message); }

                // Count camera and name lines in the file BEFORE loading: comparing against the loaded
                // counts detects partial loads, which must not arm an overwrite of a good file.
                bool fileExists = claimOk && File.Exists(_camerasPath);
                // Counted before ResetForReload and LoadCameras, so these reflect the file alone
                // and not any leftover in-memory state.
                int fileCamCount = fileExists ? CountCameraLines(_camerasPath) : 0;
                int fileNameCount = fileExists ? CountNameLines(_camerasPath) : 0;
                // Reset must come before loading; otherwise a previous session's cameras would
                // inflate the loaded count and mask a partial load.
                ResetForReload();                                // clear any prior session's state
                if (fileExists) LoadCameras();                   // empty placement for a fresh save
                try { Feat_OnLoad(claimOk ? folderPath : ""); }  // runs even when nothing was loaded
                    catch (Exception fe) { if (_dbg) MelonLogger.Error("[NetEye] Feat_OnLoad: " + fe.Message); }

                // The load counts as clean when the folder was claimed and either there was no
                // file, or at least as many cameras and names came back as the file holds.
                // Example: three C| lines that all fail to parse leave 0 of 3, so the empty-list
                // save guard stays armed.
                _camerasLoadOk = claimOk && (!fileExists || (_cameras.Count >= fileCamCount
                                                 && VanillaMetaCount() >= fileNameCount));
                _camerasLoaded = true;
                // The freshly loaded world matches disk, so nothing is pending, and the client
                // autosave timer restarts from now.
                _camerasDirty = false;
                _loadedFromFolder = folderName;
                _clientNextAutosave = now + CLIENT_AUTOSAVE_SEC;
                if (_dbg) MelonLogger.Msg($"{LP}Cameras path: {_camerasPath} (client={clientMode} identityOk={claimOk} exists={fileExists} fileCams={fileCamCount} loaded={_cameras.Count} ok={_camerasLoadOk}).");
                // Notify sync once cameras are loaded into the world (host or client).
                try { CamSync.OnCamerasReady(); }
                catch (Exception se) { if (_dbg) MelonLogger.Warning("[NetEye] CamSync.OnCamerasReady: " + se.Message); }
            }
            catch (Exception e) { _camerasLoadOk = false; if (_dbg) MelonLogger.Error("[NetEye] EnsureCamerasLoaded: " + e.Message); }
        }

        private void LoadCameras()
        {
            if (string.IsNullOrEmpty(_camerasPath)) return;
            try
            {
                // Feed size falls back to 640×480 when the preference objects are null.
                int    w = _prefFeedWidth?.Value ?? 640;
                int    h = _prefFeedHeight?.Value ?? 480;
                Material mat = FindUrpMaterial();
                int ok = 0, skipped = 0;
                // The whole file is read up front; a read failure ends in the outer catch before
                // any camera is created.
                foreach (var line in File.ReadAllLines(_camerasPath))
                {
                    // IsNullOrWhiteSpace rules out empty lines, so indexing line[0] is safe.
                    if (string.IsNullOrWhiteSpace(line) || line[0] == '#') continue;
                    if (line[0] == 'O' && line.Length > 1 && line[1] == '|') continue;   // O| lines are ignored
                    // Vanilla meta: N|<posKey>|<name>|<location>[|pan|tilt] - a missing field just leaves it unset.
                    if (line[0] == 'N' && line.Length > 1 && line[1] == '|')
                    {
                        try
                        {
                            var nf = line.Split('|');
                            if (nf.Length >= 2 && nf[1].Length > 0)
                            {
                                // The key field is used raw while name and location are unescaped.
                                // A later line with the same key overwrites an earlier one, and
                                // empty fields leave existing values untouched. Example:
                                // N|k|Front||10|5 sets the name and pan/tilt (10, 5) but no
                                // location.
                                if (nf.Length >= 3 && nf[2].Length > 0) _vanillaCamNames[nf[1]] = Unesc(nf[2]);
                                if (nf.Length >= 4 && nf[3].Length > 0) _vanillaCamLocations[nf[1]] = Unesc(nf[3]);
                                // pan/tilt (fields 5-6, optional).
                                if (nf.Length >= 6 && nf[4].Length > 0 && nf[5].Length > 0)
                                    try { _vanillaCamPanTilt[nf[1]] = (float.Parse(nf[4], INV), float.Parse(nf[5], INV)); } catch { }
                            }
                        }
                        catch { }
                        continue;
                    }
                    try
                    {
                        var f = line.Split('|');
                        // Camera line: C|name|x|y|z|qx|qy|qz|qw|pan|tilt[|location[|kind]]
                        if (f.Length >= 11 && f[0] == "C")
                        {
                            var name  = Unesc(f[1]);
                            float x   = float.Parse(f[2], INV);
                            float y   = float.Parse(f[3], INV);
                            float z   = float.Parse(f[4], INV);
                            float qx  = float.Parse(f[5], INV);
                            float qy  = float.Parse(f[6], INV);
                            float qz  = float.Parse(f[7], INV);
                            float qw  = float.Parse(f[8], INV);
                            float pan = float.Parse(f[9], INV);
                            float tlt = float.Parse(f[10], INV);
                            string loc = f.Length >= 12 ? Unesc(f[11]) : "";
                            // Location and kind are optional trailing fields. An empty location is
                            // resolved from the position later, and a missing kind defaults to
                            // Classic.
                            string kind = f.Length >= 13 ? Unesc(f[12]) : "Classic";
                            var    pos = new Vector3(x, y, z);
                            // The quaternion components are used as read, without normalising.
                            var    rot = new Quaternion(qx, qy, qz, qw);
                            var    c   = NetEyeCamera.Create(name, pos, rot, w, h, mat, kind);
                            CacheCamKeys(c);
                            c.SetPanTilt(pan, tlt);
                            c.Location = string.IsNullOrEmpty(loc) ? ResolveLocationName(pos) : loc;
                            _cameras.Add(c);
                            ok++;
                        }
                        else skipped++;
                    }
                    catch (Exception e)
                    {
                        skipped++;
                        if (_dbg) MelonLogger.Warning($"{LP}LoadCameras: skipped bad line '{line}' -> {e.Message}");
                    }
                }
                // Selection resets to the first camera whenever any are present.
                if (_cameras.Count > 0) _activeCameraIdx = 0;
                // Apply saved meta to vanilla cameras once loaded (by position key).
                if (_vanillaCamNames.Count > 0 || _vanillaCamLocations.Count > 0 || _vanillaCamPanTilt.Count > 0)
                    foreach (var c in _cameras)
                        if (c != null && c.IsVanilla && c.Root != null)
                        {
                            // Vanilla cameras are matched to saved meta by a key built from their
                            // current position. Only non-empty names and locations override, while
                            // pan/tilt applies whenever a key matches.
                            string k = PosKey(c.Root.transform.position);
                            if (_vanillaCamNames.TryGetValue(k, out var nm) && !string.IsNullOrEmpty(nm)) c.Name = nm;
                            if (_vanillaCamLocations.TryGetValue(k, out var loc) && !string.IsNullOrEmpty(loc)) c.Location = loc;
                            if (_vanillaCamPanTilt.TryGetValue(k, out var pt)) c.SetPanTilt(pt.Item1, pt.Item2);
                        }
                if (_dbg) MelonLogger.Msg($"{LP}Loaded {ok} camera(s) from disk ({skipped} skipped, {_vanillaCamNames.Count} vanilla name(s), {_vanillaCamLocations.Count} location override(s)).");
            }
            catch (Exception e) { if (_dbg) MelonLogger.Error("[NetEye] LoadCameras: " + e.Message); }
        }

        private void SaveCameras()
        {
            if (string.IsNullOrEmpty(_camerasPath)) return;

            // DATA-LOSS GUARD: never overwrite saved data with an empty snapshot when the load
            // was not clean.
            if (_cameras.Count == 0 && VanillaMetaCount() == 0 && !_camerasLoadOk && File.Exists(_camerasPath))
            {
                if (CountCameraLines(_camerasPath) > 0 || CountNameLines(_camerasPath) > 0)
                {
                    if (_dbg) MelonLogger.Warning($"{LP}SaveCameras: refusing to overwrite saved data "
                        + $"({CountCameraLines(_camerasPath)} cam + {CountNameLines(_camerasPath)} name line(s)) with an empty list (load was not clean).");
                    return;
                }
            }

            try
            {
                var sb = new StringBuilder();
                // The header starts with #, so LoadCameras skips it.
                sb.Append("# NetEye cameras v1\n");
                foreach (var c in _cameras)
                {
                    // Vanilla cameras are stored as N| meta lines below, not as camera lines.
                    if (c == null || c.Root == null || c.IsVanilla) continue;
                    Vector3 p = c.Root.transform.position;
                    // The saved rotation is the spawn rotation, with live pan and tilt stored as
                    // separate fields. Numbers use INV so the loader's float.Parse(INV) reads them
                    // back whatever the system culture.
                    Quaternion rot = c.SpawnRot;
                    // Name, location and kind go through Esc so a separator inside them cannot
                    // split the line.
                    sb.Append("C|").Append(Esc(c.Name)).Append('|');
                    sb.Append(p.x.ToString(INV)).Append('|').Append(p.y.ToString(INV)).Append('|').Append(p.z.ToString(INV)).Append('|');
                    sb.Append(rot.x.ToString(INV)).Append('|').Append(rot.y.ToString(INV)).Append('|').Append(rot.z.ToString(INV)).Append('|').Append(rot.w.ToString(INV)).Append('|');
                    // live pan/tilt, location and kind
                    sb.Append(c.PanDeg.ToString(INV)).Append('|').Append(c.TiltDeg.ToString(INV)).Append('|');
                    sb.Append(Esc(c.Location ?? "")).Append('|');
                    // Every camera line gets all 13 fields. A null location is written empty and
                    // re-resolved from position on the next load, and a null kind becomes Classic.
                    sb.Append(Esc(c.Kind ?? "Classic")).Append('\n');
                }
                // Vanilla camera meta, keyed by position.
                var allKeys = new System.Collections.Generic.HashSet<string>();
                foreach (var k in _vanillaCamNames.Keys) if (!string.IsNullOrEmpty(k)) allKeys.Add(k);
                foreach (var k in _vanillaCamLocations.Keys) if (!string.IsNullOrEmpty(k)) allKeys.Add(k);
                foreach (var k in _vanillaCamPanTilt.Keys) if (!string.IsNullOrEmpty(k)) allKeys.Add(k);
                foreach (var k in allKeys)
                {
                    _vanillaCamNames.TryGetValue(k, out var nm);
                    _vanillaCamLocations.TryGetValue(k, out var loc);
                    bool hasPt = _vanillaCamPanTilt.TryGetValue(k, out var pt);
                    if (!string.IsNullOrEmpty(nm) || !string.IsNullOrEmpty(loc) || hasPt)
                    {
                        // Name and location fields are always written, possibly empty, which the
                        // loader skips. Pan/tilt is appended only when present, matching the
                        // loader's six-field check.
                        sb.Append("N|").Append(k).Append('|').Append(Esc(nm ?? "")).Append('|').Append(Esc(loc ?? ""));
                        if (hasPt) sb.Append('|').Append(pt.Item1.ToString(INV)).Append('|').Append(pt.Item2.ToString(INV));
                        sb.Append('\n');
                    }
                }

                // The folder is recreated in case it was removed after loading; a failure here is
                // ignored and left to WriteAllText.
                try { var md = Path.GetDirectoryName(_camerasPath); if (!string.IsNullOrEmpty(md)) Directory.CreateDirectory(md); } catch { }
                File.WriteAllText(_camerasPath, sb.ToString());
                _camerasDirty = false;
                // After a successful write the file matches memory, so later saves, including of
                // an empty list, are allowed.
                _camerasLoadOk = true;
                if (_dbg) MelonLogger.Msg($"{LP}Saved {_cameras.Count} camera(s).");
            }
            catch (Exception e) { if (_dbg) MelonLogger.Error("[NetEye] SaveCameras: " + e.Message); }
        }

        // Count the camera (C| ) lines in an existing cameras.txt, which the load/save data-loss
        // guards compare against the count actually loaded.
        private static int CountCameraLines(string path)
        {
            try
            {
                int n = 0;
                string[] lines = File.ReadAllLines(path);
                for (int i = 0; i < lines.Length; i++)
                {
                    string ln = lines[i];
                    // Any line starting with C| is counted even when malformed, so failed parses
                    // show up as loaded fewer than counted; a read error counts as 0.
                    if (!string.IsNullOrEmpty(ln) && ln.Length >= 2 && ln[0] == 'C' && ln[1] == '|') n++;
                }
                return n;
            }
            catch { return 0; }
        }
    }
}
