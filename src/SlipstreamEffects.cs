/*
 * Drives two boost effects on the bike in LateUpdate: a roll wobble written straight into the
 * transform, and a world-space spark emitter that is moved to whichever side a trail wall runs
 * alongside. Start builds the particle system and then pushes the inspector values into it. That
 * order matters, because ApplySparkSettings and OnValidate both use the system that BuildSparks
 * creates. Each frame reads the shared boost intensity and game state. Only when both say the bike
 * is boosting does it ask FindWallSide, which scans every player's trail corners for a nearby
 * parallel segment.
 */
using UnityEngine;

// Sells the slipstream: a faint roll wobble while boosting, plus a spray of
// orange sparks off the wall on whichever side the bike is sliding along.
public class SlipstreamEffects : MonoBehaviour {
    [Header("Wobble")]
    [Tooltip("Max roll wobble in degrees at full boost")]
    public float wobbleDegrees = 7f;
    /// <summary>
    /// Multiplies Time.time before the Perlin lookup, so it sets how fast the wobble wanders rather
    /// than a frequency in hertz.
    /// </summary>
    public float wobbleFrequency = 18f;

    [Header("Sparks — emission")]
    public float sparksPerSecond = 160f;
    [Tooltip("Cone spread of the spray, degrees")]
    public float sparkConeAngle = 20f;
    [Tooltip("Min/max launch speed")]
    public Vector2 sparkSpeed = new Vector2(4f, 9f);
    [Tooltip("Min/max lifetime, seconds")]
    public Vector2 sparkLifetime = new Vector2(0.15f, 0.4f);
    public float sparkGravity = 1.2f;

    [Header("Sparks — look")]
    [Tooltip("Min/max size at full growth")]
    public Vector2 sparkSize = new Vector2(0.06f, 0.18f);
    [Tooltip("Fraction of the start size a spark is born at")]
    [Range(0.01f, 1f)] public float sparkBirthScale = 0.15f;
    [Tooltip("Fraction of lifetime spent growing; the fade-out begins here")]
    [Range(0.05f, 0.95f)] public float sparkGrowTime = 0.35f;
    [Tooltip("How stretched each streak is along its velocity")]
    public float sparkStretch = 5f;
    public Color sparkColorHot = new Color(1f, 0.95f, 0.7f);
    public Color sparkColorCool = new Color(1f, 0.55f, 0.1f);

    ParticleSystem sparks;
    Transform sparksTransform;

    void Start() {
        BuildSparks();
        ApplySparkSettings();
    }

    void OnValidate() {
        // Play Mode only — edits outside it arrive before Start, and the
        // ParticleSystem doesn't exist yet.
        if (Application.isPlaying && sparks != null) ApplySparkSettings();
    }

    void LateUpdate() {
        float intensity = PlayerMovement.BoostIntensity;
        // The 0.02 floor stops a near-zero trailing intensity from leaving a barely visible wobble
        // and a trickle of sparks; any state other than PLAYING zeroes both effects.
        bool boosting = intensity > 0.02f && NetworkManager.CurrentGameState == "PLAYING";

        // Wobble reads as a turbulent FLOW rather than a sine — two noise
        // bands, scaled by intensity so it settles flat the instant the
        // boost ends.
        float wobble = 0f;
        if (boosting) {
            // Each band maps Perlin's 0..1 into -1..1, and the fixed second coordinates keep the
            // two bands on separate noise rows. Example: coarse 0.5, fine -1, wobbleDegrees 7 and
            // intensity 1 give (0.35 - 0.3) * 7 = 0.35 degrees.
            float coarse = Mathf.PerlinNoise(Time.time * wobbleFrequency, 0.37f) * 2f - 1f;
            float fine = Mathf.PerlinNoise(Time.time * wobbleFrequency * 2.3f, 7.7f) * 2f - 1f;
            wobble = (coarse * 0.7f + fine * 0.3f) * wobbleDegrees * intensity;
        }
        // Pitch is forced to zero and yaw kept, so roll is set absolutely each frame and never
        // accumulates; any pitch or roll set elsewhere on this transform is overwritten here.
        transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, wobble);

        // Sparks on the wall side — only while boosting.
        float side = boosting ? FindWallSide() : 0f;
        ParticleSystem.EmissionModule emission = sparks.emission;
        if (side != 0f) {
            // The rate never drops below 30 percent of the maximum while a wall is found. At
            // intensity 0.1 it is 160 * 0.37 = 59.2 per second, and at full boost it is 160.
            emission.rateOverTime = sparksPerSecond * (0.3f + 0.7f * intensity);
            // Moving the emitter never drags sparks already in flight, because the system
            // simulates in world space.
            sparksTransform.localPosition = new Vector3(side * 0.45f, -0.1f, -0.35f);
            sparksTransform.localRotation = Quaternion.LookRotation(
                new Vector3(side * 0.3f, 0.5f, -1f).normalized);
        } else {
            emission.rateOverTime = 0f;
        }
    }

    // +1 if the nearest wall is to the bike's right, -1 to its left, 0 if no
    // wall is close on either side. Walls come from every player's trail:
    // the segments between their corners, and from the last corner to the
    // head. Only segments parallel to our travel line, alongside us and
    // within range count.
    float FindWallSide() {
        ServerPlayer[] players = NetworkManager.ServerPlayers;
        if (players == null) return 0f;
        // Travel is taken as axis-aligned: a forward X component above 0.5 in size means heading
        // along X, and anything else means along Z.
        bool forwardIsX = Mathf.Abs(transform.forward.x) > 0.5f;
        float along = forwardIsX ? transform.position.x : transform.position.z; // coordinate the wall runs along
        float myLine = forwardIsX ? transform.position.z : transform.position.x; // our travel line
        float best = float.MaxValue;
        float side = 0f;
        foreach (ServerPlayer p in players) {
            if (p.corners == null || p.corners.Length == 0) continue;
            // The trail runs from corners[0], through each corner, to the head —
            // so every adjacent pair (corners plus head) is one segment to test.
            for (int i = 0; i < p.corners.Length; i++) {
                float sx = p.corners[i].x, sz = p.corners[i].y;
                float ex = (i < p.corners.Length - 1) ? p.corners[i + 1].x : p.pos.x;
                float ez = (i < p.corners.Length - 1) ? p.corners[i + 1].y : p.pos.y;
                // Parallel to our travel line: same Z for an X heading, same X for Z.
                bool parallelToMe = (Mathf.Abs(sz - ez) < 0.001f) == forwardIsX;
                if (!parallelToMe)
                    continue;
                // Coordinates of this segment: what line it sits on, and its span along us.
                float wallLine = forwardIsX ? sz : sx;
                float spanStart = forwardIsX ? sx : sz;
                float spanEnd = forwardIsX ? ex : ez;
                // The wall only counts for as far as it actually extends.
                if (along < Mathf.Min(spanStart, spanEnd) - 0.5f || along > Mathf.Max(spanStart, spanEnd) + 0.5f)
                    continue;
                float dist = Mathf.Abs(myLine - wallLine);
                // Example: at z 3.0 with a wall at z 3.6, dist is 0.6 and the world side is +1; a
                // wall at exactly 3.0 is ignored.
                if (dist <= 0.01f || dist > 0.9f)
                    continue; // the trail we're standing on, or too far away
                if (dist < best) {
                    best = dist;
                    side = Mathf.Sign(wallLine - myLine);
                }
            }
        }
        if (side == 0f)
            return 0f;
        // Project that direction onto the bike's own right — so a wall on my
        // left gives a left spark (-1) whether I'm heading north or south.
        Vector3 towardsWall = forwardIsX ? Vector3.forward : Vector3.right;
        // Flips the world-axis side into the bike's own frame. Heading +X, transform.right is -Z,
        // so the dot is -1 and a wall at higher Z returns -1.
        return side * Mathf.Sign(Vector3.Dot(transform.right, towardsWall));
    }

    void BuildSparks() {
        GameObject go = new GameObject("SlipstreamSparks");
        go.transform.SetParent(transform, false);
        sparksTransform = go.transform;
        sparks = go.AddComponent<ParticleSystem>();

        ParticleSystem.MainModule main = sparks.main;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // At the default 160 per second and a 0.4 s maximum life, about 64 sparks are alive at
        // once, so 300 leaves room for higher inspector rates.
        main.maxParticles = 300;

        ParticleSystem.EmissionModule emission = sparks.emission;
        emission.rateOverTime = 0f;

        ParticleSystem.ShapeModule shape = sparks.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.radius = 0.03f;

        // Streaks stretched along their velocity, unlit, additive.
        ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
        r.renderMode = ParticleSystemRenderMode.Stretch;
        // Streak length grows with speed through velocityScale, on top of the fixed lengthScale
        // set in ApplySparkSettings.
        r.velocityScale = 0.08f;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        Shader unlit = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        // Without the shader the method returns before any material is assigned; the system itself
        // already exists, so ApplySparkSettings and LateUpdate still work on it.
        if (unlit == null) {
            Debug.LogError("SlipstreamEffects: URP Particles/Unlit shader missing from build — " +
                           "add it to Always Included Shaders.");
            return;
        }

        Material mat = new Material(unlit);
        mat.SetTexture("_BaseMap", BuildSoftSparkTexture());
        // White doubled pushes the texture above 1 so the sparks glow under the blend below.
        mat.SetColor("_BaseColor", Color.white * 2f);

        mat.SetFloat("_Surface", 1f); // transparent
        mat.SetOverrideTag("RenderType", "Transparent");
        mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
        // SrcAlpha with One is additive: sparks only brighten what lies behind them, and
        // overlapping streaks build toward white.
        mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
        mat.SetFloat("_ZWrite", 0f);
        mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        r.material = mat;
    }

    void ApplySparkSettings() {
        ParticleSystem.MainModule main = sparks.main;
        // Each MinMaxCurve draws a random value between the vector's two components per spark.
        main.startLifetime = new ParticleSystem.MinMaxCurve(sparkLifetime.x, sparkLifetime.y);
        main.startSpeed = new ParticleSystem.MinMaxCurve(sparkSpeed.x, sparkSpeed.y);
        main.startSize = new ParticleSystem.MinMaxCurve(sparkSize.x, sparkSize.y);
        main.startColor = new ParticleSystem.MinMaxGradient(sparkColorHot, sparkColorCool);
        main.gravityModifier = sparkGravity;

        ParticleSystem.ShapeModule shape = sparks.shape;
        shape.angle = sparkConeAngle;

        // Grow from the birth scale to full size over the grow time, then
        // hold; alpha holds full until the grow time and fades out to the end.
        ParticleSystem.SizeOverLifetimeModule size = sparks.sizeOverLifetime;
        size.enabled = true;
        // With the defaults the scale runs from 0.15 to 1 by 35 percent of life. A 0.18 spark is
        // therefore born at 0.027.
        AnimationCurve sizeCurve = new AnimationCurve(
            new Keyframe(0f, sparkBirthScale),
            new Keyframe(sparkGrowTime, 1f),
            new Keyframe(1f, 1f));
        size.size = new ParticleSystem.MinMaxCurve(1f, sizeCurve);

        ParticleSystem.ColorOverLifetimeModule color = sparks.colorOverLifetime;
        color.enabled = true;
        Gradient fade = new Gradient();
        fade.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, sparkGrowTime), new GradientAlphaKey(0f, 1f) });
        color.color = fade;

        sparks.GetComponent<ParticleSystemRenderer>().lengthScale = sparkStretch;
    }

    // Soft round dot: alpha falls off from the centre to the edge.
    Texture2D BuildSoftSparkTexture() {
        Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        Color32[] px = new Color32[64 * 64];
        // The centre lies between pixels 31 and 32, so the dot is symmetric. Corner pixels fall
        // past distance 1 and clamp to alpha 0, while a centre pixel reaches about 0.96 after
        // squaring.
        const float mid = 31.5f;
        for (int y = 0; y < 64; y++) {
            for (int x = 0; x < 64; x++) {
                float dx = (x - mid) / mid;
                float dy = (y - mid) / mid;
                float v = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                v *= v; // soft falloff to the edge
                px[y * 64 + x] = new Color(1f, 1f, 1f, v);
            }
        }
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }
}
