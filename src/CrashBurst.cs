/*
 * Spawn builds a one-shot particle system at a crash point, set up entirely in code. Ninety shards
 * burst once from a small sphere in world space, fall under gravity and spin faster the faster
 * they move. They collide with five shared plane transforms, fade out, and the object is destroyed
 * after 4 seconds. GetPlanes creates those planes on first use, under a root that survives scene
 * loads, and later bursts reuse them. They are built again if the first plane has been destroyed.
 * Spawn then calls CrashSound.PlayAt at the clamped position.
 */
using UnityEngine;

// The crash explosion: a burst of small particle shards that bounce off
// five invisible one-sided planes — the arena floor and the four walls
// (each facing the arena centre) — so they stay inside the arena, and
// fade out over the last part of their lifetime.
public static class CrashBurst
{
    /// <summary>
    /// Matches ArenaWalls' default half-size of 150, so the shards bounce at the visible walls.
    /// </summary>
    public const float ArenaHalfSize = 150f;

    private static Transform[] planes;

    public static Transform[] GetPlanes()
    {
        // A destroyed Unity object compares equal to null, so a destroyed floor plane triggers a
        // rebuild. Only plane 0 is checked.
        if (planes != null && planes[0] != null)
        {
            return planes;
        }

        GameObject root = new GameObject("CrashBurstPlanes");
        Object.DontDestroyOnLoad(root);

        planes = new Transform[5];
        // Floor: Unity's collision normal is the plane's up (+Y).
        planes[0] = MakePlane(root, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f));
        // Walls: each plane is rotated so its up points at the arena centre.
        planes[1] = MakePlane(root, new Vector3(0f, 0f, -ArenaHalfSize), new Vector3(90f, 0f, 0f));
        planes[2] = MakePlane(root, new Vector3(0f, 0f, ArenaHalfSize), new Vector3(-90f, 0f, 0f));
        planes[3] = MakePlane(root, new Vector3(-ArenaHalfSize, 0f, 0f), new Vector3(0f, 0f, -90f));
        planes[4] = MakePlane(root, new Vector3(ArenaHalfSize, 0f, 0f), new Vector3(0f, 0f, 90f));

        return planes;
    }

    // Identity rotation = facing straight up, which is the collision
    // default the floor plane relies on.
    private static Transform MakePlane(GameObject root, Vector3 position, Vector3 euler)
    {
        GameObject plane = new GameObject("Plane");
        plane.transform.SetParent(root.transform, false);
        plane.transform.position = position;
        plane.transform.rotation = Quaternion.Euler(euler);
        return plane.transform;
    }

    public static void Spawn(Vector3 position, Color color)
    {
        // Keeps the start point 0.5 inside every wall, so the 0.4-radius emission sphere starts on
        // the inner side of each plane. For example, x = 152 becomes 149.5.
        position.x = Mathf.Clamp(position.x, -ArenaHalfSize + 0.5f, ArenaHalfSize - 0.5f);
        position.z = Mathf.Clamp(position.z, -ArenaHalfSize + 0.5f, ArenaHalfSize - 0.5f);

        GameObject burstObj = new GameObject("CrashBurst");
        burstObj.transform.position = position;

        ParticleSystem burst = burstObj.AddComponent<ParticleSystem>();
        // A newly added system can start playing at once, and its duration can't be changed while
        // it plays, so it is stopped and cleared before setup.
        burst.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = burst.main;
        // World space: the burst leaves the bike behind like debris rather
        // than riding it, and the plane colliders work in world space too.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // Tiny duration so a non-looping system stops emitting almost
        // instantly; the single burst supplies all the shards.
        main.duration = 0.1f;
        main.loop = false;
        // Combined with the fade keys below, a 2 s shard stays solid until 1.1 s, while a 3 s
        // shard stays solid until 1.65 s.
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 3.0f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(6f, 16f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.22f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        // Modest gravity keeps an arcing toss before the shards land.
        main.gravityModifier = 2.5f;
        // The cap sits above the 90-shard burst, so no shard in the burst is dropped.
        main.maxParticles = 120;
        // Per-shard mix between the colour and a darker shade of it.
        main.startColor = new ParticleSystem.MinMaxGradient(
            color, Color.Lerp(color, Color.black, 0.45f));

        ParticleSystem.EmissionModule emission = burst.emission;
        emission.rateOverTime = 0f;
        emission.SetBursts(new[]
        {
            new ParticleSystem.Burst(0f, 90)
        });

        ParticleSystem.ShapeModule shape = burst.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.4f;

        // Spin while in flight, faster for faster shards. The range is the
        // speed range over which the curves are sampled.
        ParticleSystem.RotationBySpeedModule spin = burst.rotationBySpeed;
        spin.enabled = true;
        // Each shard picks a spin between the two curves. It has no spin at rest, and up to ±12 at
        // speeds of 10 or more.
        spin.range = new Vector2(0f, 10f);
        spin.z = new ParticleSystem.MinMaxCurve(12f,
            AnimationCurve.Linear(0f, 0f, 1f, -1f),
            AnimationCurve.Linear(0f, 0f, 1f, 1f));

        // Plane collisions against the floor and the four arena walls.
        ParticleSystem.CollisionModule collision = burst.collision;
        collision.enabled = true;
        collision.type = ParticleSystemCollisionType.Planes;

        // A low bounce with heavy dampening, so the shards settle quickly
        // after hitting a surface.
        Transform[] boundaries = GetPlanes();
        for (int i = 0; i < boundaries.Length; i++)
        {
            // Plane slots 0–4 match the array order: the floor first, then the four walls.
            collision.SetPlane(i, boundaries[i]);
        }
        // On each hit, bounce keeps a quarter of the normal speed and dampen removes 60% of the
        // speed. A lifetimeLoss of 0 means hits never shorten a shard's life.
        collision.bounce = new ParticleSystem.MinMaxCurve(0.25f);
        collision.dampen = new ParticleSystem.MinMaxCurve(0.6f);
        collision.lifetimeLoss = new ParticleSystem.MinMaxCurve(0f);

        // Solid until just past halfway through the lifetime, then fades out
        // to nothing. Colour is white multiplied by the start colour, so only
        // the alpha changes.
        ParticleSystem.ColorOverLifetimeModule fade = burst.colorOverLifetime;
        fade.enabled = true;
        Gradient sparkle = new Gradient();
        sparkle.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[]
            {
                new GradientAlphaKey(1f, 0f),
                new GradientAlphaKey(1f, 0.55f),
                new GradientAlphaKey(0f, 1f)
            });
        fade.color = sparkle;

        ParticleSystemRenderer shardRenderer = burstObj.GetComponent<ParticleSystemRenderer>();
        Shader unlit = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        // If the shader is missing, the renderer keeps its default material and the fade may not
        // show; shadows are switched off either way.
        if (unlit != null)
        {
            Material shardMaterial = new Material(unlit);
            shardMaterial.SetColor("_BaseColor", Color.white);
            // Vertex alpha drives the fade-out, so the material goes
            // transparent with alpha blending.
            shardMaterial.SetFloat("_Surface", 1f);
            shardMaterial.SetOverrideTag("RenderType", "Transparent");
            shardMaterial.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            shardMaterial.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            shardMaterial.SetFloat("_ZWrite", 0f);
            shardMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            shardMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            shardRenderer.material = shardMaterial;
            // Goes with the burst object, so no material is left behind per crash.
            Object.Destroy(shardMaterial, 4f);
        }
        shardRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        burst.Play();

        CrashSound.PlayAt(position);

        // 4 s outlasts the 0.1 s duration plus the longest 3 s lifetime, so every shard has faded
        // before the object goes.
        Object.Destroy(burstObj, 4f);
    }
}
