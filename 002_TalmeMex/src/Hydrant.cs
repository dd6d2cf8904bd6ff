/*
 * Simulates fire hydrant water jets that lift loose physics bodies and draw rising droplets. Spray
 * adds a timed jet, and FixedTick steps every jet on a fixed timestep: while a jet is running it
 * emits droplets and pushes bodies upward, and after it ends its droplets keep falling until they
 * expire. Draw renders the current droplets as camera-facing quads, using a material copied once
 * from a car's tire smoke. FixedTick and Draw share one _failed flag, so an error logged by either
 * one is not logged again until one of them completes.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace TalmeMex;

/// Fire hydrant jets: while a jet runs, loose bodies standing in it are pushed
/// up, and the water is drawn as droplets thrown up from the hydrant.
internal static class Hydrant
{
    const float JetSpeed = 14f;
    const float JetHeight = 7f;
    const float JetRadius = 1f;
    /// <summary>
    /// Applied as acceleration times (1.2 - h), so a body at the hydrant gets 26.4 and one at
    /// MaxRise gets 4.4. It beats gravity only up to about 5.3 m, which is where bodies settle and
    /// hover.
    /// </summary>
    const float Lift = 22f;
    /// Height over which the lift fades out; anything already rising faster
    /// than this is left alone.
    const float MaxRise = 7f;
    /// <summary>
    /// Droplets per second for each running jet. At a 0.02 s physics step that is 2.4 per step, and
    /// the fraction is kept in Carry.
    /// </summary>
    const float Rate = 120f;
    const float Gravity = 9.81f;

    static Material _material;
    static Mesh _quad;

    /// <summary>
    /// A struct, so Step must write each changed copy back into the list.
    /// </summary>
    struct Drop
    {
        public Vector3 Pos, Vel;
        public float Age, Life, Size;
    }

    sealed class Jet
    {
        public Vector3 Base;
        public float EndTime;
        public readonly List<Drop> Drops = new();
        public float Carry;
    }

    static readonly List<Jet> Jets = new();
    /// <summary>
    /// Records a failed material search so it does not run again every frame. Reset clears it so a
    /// later attempt can succeed.
    /// </summary>
    static bool _materialMissing;

    /// <summary>
    /// The quad mesh is kept, since it depends on nothing in the scene.
    /// </summary>
    public static void Reset()
    {
        Jets.Clear();
        _material = null;
        _materialMissing = false;
    }

    /// <summary>
    /// Each call adds its own jet, even at the same position, and overlapping jets each push on
    /// their own.
    /// </summary>
    public static void Spray(Vector3 basePos, float seconds)
    {
        if (seconds <= 0f) return;
        Jets.Add(new Jet { Base = basePos, EndTime = Time.time + seconds });
    }

    public static void FixedTick()
    {
        if (Jets.Count == 0) return;
        try
        {
            float dt = Time.fixedDeltaTime;
            // Iterates backward so RemoveAt does not skip a jet. A jet is dropped only after it
            // has stopped and all its droplets are gone, so the water finishes falling.
            for (int j = Jets.Count - 1; j >= 0; j--)
            {
                var jet = Jets[j];
                bool on = Time.time < jet.EndTime;
                Step(jet, dt, on);
                if (on) PushUp(jet.Base);
                else if (jet.Drops.Count == 0) Jets.RemoveAt(j);
            }
            _failed = false;
        }
        catch (System.Exception e)
        {
            if (!_failed) DriftMod.Log.Error("Hydrant tick failed (logged once until it works again): " + e);
            _failed = true;
        }
    }

    static void Step(Jet j, float dt, bool emit)
    {
        for (int i = j.Drops.Count - 1; i >= 0; i--)
        {
            var d = j.Drops[i];
            d.Age += dt;
            // A droplet dies at the end of its life or once it falls 0.2 m below the hydrant base.
            if (d.Age >= d.Life || d.Pos.y < j.Base.y - 0.2f) { j.Drops.RemoveAt(i); continue; }
            d.Vel.y -= Gravity * dt;
            // Rough drag that removes about 15% of the velocity per second.
            d.Vel *= 1f - 0.15f * dt;
            d.Pos += d.Vel * dt;
            j.Drops[i] = d;
        }
        if (!emit) return;

        j.Carry += Rate * dt;
        // Whole droplets are emitted and the remainder carries over. Example: Carry 0.4 + 2.4 =
        // 2.8 emits 2 and leaves 0.8.
        int n = (int)j.Carry;
        j.Carry -= n;
        Vector3 origin = j.Base + Vector3.up * 0.6f;
        for (int i = 0; i < n; i++)
        {
            // A disc of radius 0.1 tilts each droplet at most about 5.7 degrees off vertical. Its
            // speed is 11.2 to 14.
            Vector2 disc = Random.insideUnitCircle * 0.1f;
            var up = new Vector3(disc.x, 1f, disc.y).normalized;
            j.Drops.Add(new Drop
            {
                Pos = origin,
                Vel = up * (JetSpeed * Random.Range(0.8f, 1f)),
                Life = Random.Range(1.6f, 2.2f),
                Size = Random.Range(0.35f, 0.7f),
            });
        }
    }

    /// Lifts every loose rigid body found in three stacked spheres above the
    /// hydrant, each once per call, weaker the higher it already sits.
    static void PushUp(Vector3 basePos)
    {
        // Ensures a body with several colliders, or one inside overlapping spheres, is pushed only
        // once per call.
        var seen = new HashSet<int>();
        for (int i = 0; i < 3; i++)
        {
            // The sphere centres sit 1, 4 and 7 m above the base, with radii 1, 1.3 and 1.6. All
            // layers are checked and triggers are skipped.
            var hits = Physics.OverlapSphere(
                basePos + Vector3.up * (1f + i * 6f / 2f), 1f + i * 0.3f,
                -1, QueryTriggerInteraction.Ignore);
            for (int k = 0; k < hits.Length; k++)
            {
                var rb = hits[k] != null ? hits[k].attachedRigidbody : null;
                if (rb == null || rb.isKinematic || !seen.Add(rb.GetInstanceID())) continue;

                // h is the body's height above the base as a fraction of MaxRise, clamped to 0..1.
                float h = Mathf.Clamp01((rb.worldCenterOfMass.y - basePos.y) / MaxRise);
                if (rb.velocity.y >= MaxRise) continue;

                rb.AddForce(Vector3.up * (Lift * (1.2f - h)), ForceMode.Acceleration);
            }
        }
    }

    // water

    static Mesh Quad()
    {
        if (_quad != null) return _quad;
        var pale = new Color(0.8f, 0.9f, 1f, 0.8f);
        // Both windings are listed, so the quad shows from either side.
        _quad = new Mesh
        {
            vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
                new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0),
            },
            uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) },
            colors = new[] { pale, pale, pale, pale },
            triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 },
        };
        _quad.RecalculateBounds();
        return _quad;
    }

    static Texture2D DropTexture()
    {
        var t = new Texture2D(64, 64, TextureFormat.RGBA32, mipChain: false)
        {
            name = "TalmeMex Water Drop", wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
        };
        var px = new Color32[64 * 64];
        // The centre falls between pixels 31 and 32, so alpha is symmetric and drops to zero at
        // the edge of the inscribed circle. A smoothstep softens the falloff.
        float c = 31.5f;
        for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
        {
            float dx = (x - c) / c, dy = (y - c) / c;
            float d = Mathf.Sqrt(dx * dx + dy * dy);
            float a = Mathf.Clamp01(1f - d);
            a = a * a * (3f - 2f * a);
            px[y * 64 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
        }
        t.SetPixels32(px);
        t.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        return t;
    }

    /// Maps a copied tire smoke material may still point at; they're cleared
    /// so they don't show through, and the matching keywords are turned off.
    static readonly string[] ExtraMaps =
    {
        "_BumpMap", "_NormalMap", "_EmissionMap", "_MetallicGlossMap", "_SpecGlossMap",
        "_OcclusionMap", "_DetailAlbedoMap", "_DetailNormalMap", "_DistortionMap",
    };

    static readonly string[] ExtraKeywords =
    {
        "_NORMALMAP", "_FLIPBOOKBLENDING_ON", "_EMISSION", "_DISTORTION_ON",
        "_SPECGLOSSMAP", "_SPECULAR_COLOR", "_METALLICSPECGLOSSMAP", "_DETAIL_MULX2",
        "_DETAIL_SCALED",
    };

    static Material WaterMaterial()
    {
        if (_material != null || _materialMissing) return _material;
        Material src = null;
        // Takes the first drift particle material found on any wheel of any vehicle in the scene.
        var cars = UnityEngine.Object.FindObjectsOfType<LandVehicle>();
        for (int c = 0; c < cars.Length && src == null; c++)
        {
            var wheels = cars[c].wheels;
            if (wheels == null) continue;
            for (int i = 0; i < wheels.Count && src == null; i++)
            {
                var p = wheels[i] != null ? wheels[i].DriftParticles : null;
                var sr = p != null ? p.GetComponent<ParticleSystemRenderer>() : null;
                if (sr != null && sr.sharedMaterial != null) src = sr.sharedMaterial;
            }
        }
        if (src == null)
        {
            _materialMissing = true;
            DriftMod.Log.Warning("No tire smoke material found, hydrant water won't be drawn (the jet still lifts things).");
            return null;
        }

        // Edits are made on a copy so the real tire smoke is left unchanged.
        var m = new Material(src) { name = "TalmeMex Hydrant Water" };
        _material = m;

        var removedMaps = new List<string>();
        foreach (var p in ExtraMaps)
            if (m.HasProperty(p))
            {
                // Every listed map is cleared, but only the ones that actually held a texture are
                // reported in the log.
                if (m.GetTexture(p) != null) removedMaps.Add(p);
                m.SetTexture(p, null);
            }
        foreach (var k in ExtraKeywords) m.DisableKeyword(k);

        var tex = DropTexture();
        foreach (var p in new[] { "_BaseMap", "_MainTex" })
            if (m.HasProperty(p))
            {
                m.SetTexture(p, tex);
                // Resets tiling to 1,1 and offset to 0,0 so the whole drop texture covers the
                // quad.
                if (m.HasProperty(p + "_ST")) m.SetVector(p + "_ST", new Vector4(1f, 1f, 0f, 0f));
            }
        var pale = new Color(0.75f, 0.88f, 1f, 0.6f);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", pale);
        if (m.HasProperty("_Color")) m.SetColor("_Color", pale);

        string keywords = string.Join(" ", m.shaderKeywords);
        DriftMod.Log.Msg($"Hydrant water uses a copy of '{src.name}' ({(src.shader != null ? src.shader.name : "no shader")}); " +
                         $"removed maps: {(removedMaps.Count > 0 ? string.Join(", ", removedMaps) : "none")}; " +
                         $"keywords left: {(keywords.Length > 0 ? keywords : "none")}.");
        return m;
    }

    /// Draws every drop as a quad facing the camera, growing as it ages.
    public static void Draw()
    {
        if (Jets.Count == 0) return;
        try
        {
            var cam = Camera.main;
            var m = WaterMaterial();
            // Without a camera or material nothing is drawn, but FixedTick keeps simulating and
            // lifting.
            if (cam == null || m == null) return;

            var q = Quad();
            var facing = cam.transform.rotation;
            for (int i = 0; i < Jets.Count; i++)
                foreach (var d in Jets[i].Drops)
                {
                    float t = d.Age / d.Life;
                    // Droplets grow from 0.6x to 2x their size over their life. Example: Size 0.5
                    // at half life gives 0.5 * 1.3 = 0.65.
                    float s = d.Size * Mathf.Lerp(0.6f, 2f, t);
                    var mtx = Matrix4x4.TRS(d.Pos, facing, new Vector3(s, s, s));
                    // Submitted for this frame only, on layer 0, with no shadow casting or
                    // receiving.
                    Graphics.DrawMesh(q, mtx, m, 0, null, 0, null, UnityEngine.Rendering.ShadowCastingMode.Off, false);
                }
        }
        catch (System.Exception e)
        {
            if (!_failed) DriftMod.Log.Error("Drawing hydrant water failed (logged once until it works again): " + e);
            _failed = true;
        }
    }

    static bool _failed;
}
