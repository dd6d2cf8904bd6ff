/*
 * Gives police officers a short series of smoke clouds thrown toward the most wanted player, for
 * visual cover only. Arm starts one coroutine per officer. After a 3–6 second delay, that
 * coroutine checks every 18–28 seconds and throws at most three clouds while the officer stays
 * usable in the pool. Each throw builds a cluster of semi-transparent spheres with no colliders. A
 * second coroutine grows and fades that cluster over 11 seconds, then destroys it.
 */
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PoliceResponseOverhaul.Response;

/// <summary>
/// Periodic tactical smoke for cooperating officers (visual cover, not damage).
/// </summary>
internal static class SmokeTactics
{
    public static void Arm(Il2CppScheduleOne.Police.PoliceOfficer officer)
    {
        if (officer == null) return;
        MelonCoroutines.Start(ThrowLoop(officer));
    }

    private static System.Collections.IEnumerator ThrowLoop(Il2CppScheduleOne.Police.PoliceOfficer officer)
    {
        // The random first delay keeps officers armed in the same frame from throwing in step.
        yield return new WaitForSeconds(UnityEngine.Random.Range(3f, 6f));
        int throws = 0;
        // The loop ends when the officer is destroyed, stops being usable in the pool, or has
        // thrown three times. A check with no valid target still waits the full interval.
        while (officer != null && Pooling.OfficerPool.IsUsable(officer) && throws < 3)
        {
            var target = Helpers.PlayerQuery.MostWanted(officer.transform.position);
            if (target != null)
            {
                float dist = Vector3.Distance(officer.transform.position, target.transform.position);
                // Clouds are thrown only at targets between 7 and 26 units away. The cloud lands
                // 60% of the way toward the target: at 20 units it sits 12 units from the officer,
                // raised 0.35.
                if (dist > 7f && dist < 26f)
                {
                    Vector3 dest = Vector3.Lerp(officer.transform.position, target.transform.position, 0.6f);
                    dest.y += 0.35f;
                    SpawnCloud(dest);
                    throws++;
                }
            }
            yield return new WaitForSeconds(UnityEngine.Random.Range(18f, 28f));
        }
    }

    private static void SpawnCloud(Vector3 pos)
    {
        var root = new GameObject("PRO_Smoke");
        root.transform.position = pos;
        var tint = new Color(0.62f, 0.62f, 0.66f, 0.42f);

        int segments = 6;
        for (int s = 0; s < segments; s++)
        {
            var puff = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // With the collider removed, the puffs have no physical presence and only render.
            Object.Destroy(puff.GetComponent<Collider>());
            puff.name = "puff";
            puff.transform.SetParent(root.transform, false);
            puff.transform.localPosition = UnityEngine.Random.insideUnitSphere * 1.4f;
            puff.transform.localScale = Vector3.one * UnityEngine.Random.Range(1.8f, 3.2f);
            var rend = puff.GetComponent<MeshRenderer>();
            // When no shader is found, MakeSmokeMaterial returns null and the puff keeps its
            // default material.
            if (rend == null) continue;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            var mat = MakeSmokeMaterial(tint);
            if (mat != null) rend.material = mat;
        }

        MelonCoroutines.Start(AnimateCloud(root));
    }

    private static System.Collections.IEnumerator AnimateCloud(GameObject root)
    {
        if (root == null) yield break;
        float life = 11f;
        float t = 0f;
        Vector3 start = root.transform.localScale;
        while (root != null && t < life)
        {
            t += Time.deltaTime;
            // u runs from 0 to 1 over the 11 second life, so the root's scale ends at 2.8 times
            // its start.
            float u = t / life;
            root.transform.localScale = start * (1f + u * 1.8f);

            // Alpha rises from 0 to 0.45 over the first 20% of life, then falls linearly to 0.
            // Both u = 0.1 and u = 0.6 give 0.225. This replaces the tint's 0.42 alpha from the
            // first frame.
            float alpha = u < 0.2f ? (u / 0.2f) * 0.45f : Mathf.Lerp(0.45f, 0f, (u - 0.2f) / 0.8f);
            var renderers = root.GetComponentsInChildren<MeshRenderer>();
            foreach (var r in renderers)
            {
                if (r == null || r.material == null) continue;
                var c = r.material.color;
                c.a = alpha;
                r.material.color = c;
            }
            yield return null;
        }
        // Destroying the root also removes every child puff.
        if (root != null) Object.Destroy(root);
    }

    private static Material MakeSmokeMaterial(Color tint)
    {
        // Shaders are tried in order and the first one found is used.
        var shader =
            Shader.Find("Sprites/Default") ??
            Shader.Find("Universal Render Pipeline/Unlit") ??
            Shader.Find("Unlit/Color") ??
            Shader.Find("Standard");
        if (shader == null) return null;
        var m = new Material(shader) { color = tint };
        // Alpha blending, no depth writes and the transparent render queue let overlapping puffs
        // show through each other.
        m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        m.SetInt("_ZWrite", 0);
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        return m;
    }
}
