/*
 * Builds the four see-through arena walls once, at Start. It picks the wall colour, using the
 * background colour of a GridTextureGenerator on the same object when there is one. It then finds
 * a URP shader and sets up a single alpha-blended material whose base map is a one-column alpha
 * gradient. A single quad mesh is then placed four times, each copy turned to face the centre. All
 * four walls share that mesh and material, so editing either at runtime changes every wall at
 * once.
 */
using UnityEngine;

// Translucent boundary walls for the 300 x 300 arena. Each wall is opaque
// along the floor for the lower part of its height and fades to fully
// transparent toward the top. Built procedurally as flat quads.
public class ArenaWalls : MonoBehaviour
{
    /// <summary>
    /// Distance from the centre to each wall. The quad is built twice this wide so neighbouring
    /// walls meet at the corners: 150 gives 300-unit walls standing at ±150.
    /// </summary>
    public float arenaHalfSize = 150f;
    public float wallHeight = 120f;

    [Tooltip("Fallback only — the floor's GridTextureGenerator colour wins when present")]
    public Color wallColor = new Color(0f, 0f, 0.067f);

    [Tooltip("Fraction of the height that stays fully opaque before the fade begins")]
    [Range(0f, 1f)]
    public float solidFraction = 0.4f;

    [Tooltip("Shape of the fade above the solid section (higher = drops off sooner)")]
    public float fadeExponent = 1.5f;

    private void Start()
    {
        GridTextureGenerator gridTextureGenerator = GetComponent<GridTextureGenerator>();
        if (gridTextureGenerator != null)
        {
            // The colour is taken before the material is built so that it flows into _BaseColor
            // below. The gradient's alpha is then multiplied by this colour.
            wallColor = gridTextureGenerator.backgroundColor;
        }

        // In a build, the URP Unlit shader must stay in the graphics-settings
        // "Always Included Shaders" list or Shader.Find returns null.
        Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null)
        {
            Debug.LogError("ArenaWalls: URP Unlit shader missing from build — add it to Always Included Shaders. Falling back to Lit.");
            shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null)
            {
                // With neither shader present, no walls are created at all; only the error above
                // is logged.
                return;
            }
        }

        // Unlit rather than Lit — the walls are a pure visual effect, with
        // no collider of their own and no shadow pass.
        Material material = new Material(shader);
        material.SetTexture("_BaseMap", BuildGradientTexture());
        material.SetColor("_BaseColor", wallColor);
        material.SetFloat("_Surface", 1f);
        material.SetOverrideTag("RenderType", "Transparent");
        material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
        material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        material.SetFloat("_ZWrite", 0f);
        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        // 2950 is just below URP's Transparent queue of 3000, so the walls draw before materials
        // left at the default transparent queue.
        material.renderQueue = 2950;

        Mesh mesh = BuildWallMesh(arenaHalfSize * 2f, wallHeight);

        // Flat quads rather than cubes, so only the face toward the centre
        // exists — no back faces buried in the transparency queue.
        CreateWall(mesh, material, new Vector3(0f, 0f, arenaHalfSize), 180f);
        CreateWall(mesh, material, new Vector3(0f, 0f, -arenaHalfSize), 0f);
        CreateWall(mesh, material, new Vector3(arenaHalfSize, 0f, 0f), -90f);
        CreateWall(mesh, material, new Vector3(-arenaHalfSize, 0f, 0f), 90f);
    }

    // One column: opaque until solidFraction, then the alpha falls away to
    // zero at the top. The shader samples V along the wall's height, so the
    // whole vertical profile lives in a 1-texel-wide texture.
    private Texture2D BuildGradientTexture()
    {
        const int resolution = 256;
        Texture2D texture = new Texture2D(1, resolution, TextureFormat.RGBA32, false);
        // Clamp keeps samples near V = 1 from wrapping around and blending in the opaque bottom
        // texel.
        texture.wrapMode = TextureWrapMode.Clamp;
        Color32[] pixels = new Color32[resolution];
        for (int i = 0; i < resolution; i++)
        {
            // Maps texel 0 to height 0 and texel 255 to exactly 1, so the top row is fully
            // transparent.
            float height = i / (float)(resolution - 1);
            // InverseLerp clamps, so every height below solidFraction gives fade 0 and alpha 1.
            // For example, with solidFraction 0.4 and exponent 1.5, height 0.7 gives fade 0.5 and
            // alpha 0.5^1.5 ≈ 0.35.
            float fade = Mathf.InverseLerp(solidFraction, 1f, height);
            float alpha = Mathf.Pow(1f - fade, fadeExponent);
            pixels[i] = new Color(1f, 1f, 1f, alpha);
        }
        texture.SetPixels32(pixels);
        texture.Apply();
        return texture;
    }

    // A width-by-height quad standing on the floor plane, centred on X and
    // facing +Z. Rotated per wall at spawn.
    private Mesh BuildWallMesh(float width, float height)
    {
        Mesh mesh = new Mesh();
        float half = width * 0.5f;
        mesh.vertices = new Vector3[]
        {
            new Vector3(-half, 0f, 0f),
            new Vector3(half, 0f, 0f),
            new Vector3(half, height, 0f),
            new Vector3(-half, height, 0f)
        };
        mesh.triangles = new int[] { 0, 1, 2, 0, 2, 3 };
        // V runs from 0 at the floor to 1 at the top edge, matching the texture, whose pixel row 0
        // is its bottom.
        mesh.uv = new Vector2[]
        {
            new Vector2(0f, 0f),
            new Vector2(1f, 0f),
            new Vector2(1f, 1f),
            new Vector2(0f, 1f)
        };
        mesh.normals = new Vector3[]
        {
            Vector3.forward,
            Vector3.forward,
            Vector3.forward,
            Vector3.forward
        };
        return mesh;
    }

    private void CreateWall(Mesh mesh, Material material, Vector3 position, float yaw)
    {
        GameObject wall = new GameObject("ArenaWall");
        // Position and rotation are set after parenting and are world values, so the walls stay
        // centred on the world origin wherever the parent sits.
        wall.transform.SetParent(transform);
        wall.transform.position = position;
        wall.transform.rotation = Quaternion.Euler(0f, yaw, 0f);

        MeshFilter meshFilter = wall.AddComponent<MeshFilter>();
        meshFilter.sharedMesh = mesh;

        MeshRenderer renderer = wall.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }
}
