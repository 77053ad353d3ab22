/*
 * Spawns one-off shard particles along a wall segment from one shared particle system and then
 * sounds a chime at the wall's middle through TrailTinkle. The system is created on the first call
 * and kept across scene loads. EmitAlong calls Ensure first, so callers need no setup. Every shard
 * comes from an explicit Emit with its own random position, velocity, colour, size, spin and
 * lifetime.
 */
using UnityEngine;

// Shatter pieces along a broken trail wall: small shards in the given
// colour, darkened at random, that hop up and out, tumble, bounce off the
// collision planes and fade out.
public static class TrailShatter {
    /// <summary>
    /// Shards per unit of wall length; walls taller than two units multiply this by half their
    /// height.
    /// </summary>
    const float ShardsPerUnit = 2.4f;
    const int MaxPerCall = 72;

    static ParticleSystem ps;

    public static void EmitAlong(Vector3 a, Vector3 b, Color color, float trailHeight) {
        Ensure();
        float span = Vector3.Distance(a, b);
        // Example: a 10-unit wall 1 high gives ceil(10 * 2.4 * 1) = 24 shards, and one 4 high
        // gives 48. Any result above 72 is clamped, and a zero-length wall still gets one shard.
        int count = Mathf.Min(MaxPerCall, Mathf.Max(1, Mathf.CeilToInt(span * ShardsPerUnit * Mathf.Max(1f, trailHeight * 0.5f))));
        // One EmitParams is reused for every shard. Each field set in the loop overrides the
        // main-module value for that particle.
        var ep = new ParticleSystem.EmitParams();
        for (int i = 0; i < count; i++) {
            // Along the whole wall, at any height up to the top.
            Vector3 p = Vector3.Lerp(a, b, UnityEngine.Random.value);
            // Replaces the y of a and b. The top of the range is never below 0.4, so very low
            // trails still scatter shards vertically.
            p.y = UnityEngine.Random.Range(0.1f, Mathf.Max(0.4f, trailHeight));
            ep.position = p;
            // A random hop, upward and out to either side.
            ep.velocity = new Vector3(
                UnityEngine.Random.Range(-2.5f, 2.5f),
                UnityEngine.Random.Range(1f, 4f),
                UnityEngine.Random.Range(-2.5f, 2.5f));
            // The given colour, darkened a little toward black.
            ep.startColor = Color.Lerp(color, Color.black, UnityEngine.Random.Range(0f, 0.45f));
            ep.startSize = UnityEngine.Random.Range(0.05f, 0.16f);
            ep.rotation = UnityEngine.Random.Range(0f, 360f);
            ep.startLifetime = UnityEngine.Random.Range(0.7f, 1.3f);
            ps.Emit(ep, 1);
        }

        // One chime at the middle of the wall, half way up.
        Vector3 shatterCenter = Vector3.Lerp(a, b, 0.5f);
        shatterCenter.y = Mathf.Max(0.4f, trailHeight * 0.5f);
        TrailTinkle.PingAt(shatterCenter);
    }

    static void Ensure() {
        if (ps != null) return;

        GameObject go = new GameObject("TrailShatter");
        Object.DontDestroyOnLoad(go);
        ps = go.AddComponent<ParticleSystem>();
        // The system is stopped and cleared before the main-module settings below are changed.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.simulationSpace = ParticleSystemSimulationSpace.World; // shards keep their world place
        main.loop = false;
        main.playOnAwake = false;
        main.gravityModifier = 2.5f;
        main.maxParticles = 4800; // 72/call * 64 deep, with headroom

        var emission = ps.emission;
        emission.enabled = false; // all explicit emits, whatever the project's module defaults are

        // Shards spin faster the faster they move.
        var rbs = ps.rotationBySpeed;
        rbs.enabled = true;
        rbs.range = new Vector2(0f, 10f);
        // Spin scales with where the shard's speed sits in 0..10, between -12 and +12 at the top.
        // So a shard moving at 5 spins at up to 6 either way, and one at rest does not spin.
        rbs.z = new ParticleSystem.MinMaxCurve(12f, AnimationCurve.Linear(0f, 0f, 1f, -1f),
                                               AnimationCurve.Linear(0f, 0f, 1f, 1f));

        // Bounce off the same planes as the crash burst.
        var collision = ps.collision;
        collision.enabled = true;
        collision.type = ParticleSystemCollisionType.Planes;
        // Each transform CrashBurst returns fills one collision plane slot, in order.
        Transform[] planes = CrashBurst.GetPlanes();
        for (int i = 0; i < planes.Length; i++)
            collision.SetPlane(i, planes[i]);
        // A small rebound plus heavy damping on every hit makes shards settle within a few
        // bounces.
        collision.bounce = 0.2f;
        collision.dampen = 0.65f;

        // Full alpha for the first part of the life, then a fade out.
        var col = ps.colorOverLifetime;
        col.enabled = true;
        Gradient g = new Gradient();
        g.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.45f), new GradientAlphaKey(0f, 1f) });
        col.color = g;
        ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
        Shader unlit = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        // If the shader is missing, this block is skipped and the renderer keeps its default
        // material.
        if (unlit != null) {
            Material mat = new Material(unlit);
            mat.SetColor("_BaseColor", Color.white);
            mat.SetFloat("_Surface", 1f); // transparent
            mat.SetOverrideTag("RenderType", "Transparent");
            mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            // Standard alpha blending, unlike the additive sparks, so darkened shards can appear
            // darker than the scene behind them.
            mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            mat.SetFloat("_ZWrite", 0f);
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            r.material = mat;
        }
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        // Left playing; with emission off it only simulates what EmitAlong emits.
        ps.Play();
    }
}
