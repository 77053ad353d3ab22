/*
 * Static helpers for bike materials. They find the translucent highlight material on a renderer
 * and turn a packed 0xRRGGBB integer into an opaque colour. They also tint a material's base and
 * emission colour while keeping its alpha, and switch a URP material between alpha-blended and
 * opaque rendering. Apart from one cached shader property id, the class holds no state.
 */
using UnityEngine;

// Shared vehicle-colour plumbing, so every caller agrees on what "apply
// this colour" and the opaque/translucent switch mean.
public static class BikeColor
{
    public const float GlowIntensity = 4f;

    // The translucent exterior shell — the highlight material, found by name
    // rather than slot order so appending new materials can't silently
    // return the wrong one. Falls back to the last slot.
    public static Material HighlightMaterial(Renderer renderer)
    {
        // Reading renderer.materials gives this renderer its own material instances, so changes to
        // the result affect only this bike. The loop runs from the end, so if several slots match,
        // the last one wins.
        Material[] materials = renderer.materials;
        for (int i = materials.Length - 1; i >= 0; i--)
        {
            if (materials[i] != null && materials[i].name.StartsWith("BikeHighlight"))
            {
                return materials[i];
            }
        }
        return materials[materials.Length - 1];
    }

    public static Color FromInt(int value)
    {
        // Unpacks the low three bytes and ignores the top byte. For example, 0x33CCFF gives red
        // 0x33, green 0xCC and blue 0xFF, with alpha fixed at 255.
        return new Color32((byte)((value >> 16) & 0xFF), (byte)((value >> 8) & 0xFF), (byte)(value & 0xFF), 255);
    }

    public static void Tint(Material material, Color color, float glow = GlowIntensity)
    {
        // Keeps the material's existing alpha so a translucent shell stays translucent. Emission
        // is the colour times glow, so pure red at the default of 4 becomes (4, 0, 0), an HDR
        // value above 1.
        color.a = material.color.a;
        material.color = color;
        material.SetColor(EmissionColorId, color * glow);
    }

    public static void SetTranslucent(Material material, float alpha)
    {
        material.SetFloat("_Surface", 1f);
        material.SetOverrideTag("RenderType", "Transparent");
        material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
        material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        material.SetFloat("_ZWrite", 0f);
        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        Color color = material.color;
        color.a = alpha;
        material.color = color;
    }

    public static void SetOpaque(Material material)
    {
        material.SetFloat("_Surface", 0f);
        material.SetOverrideTag("RenderType", "Opaque");
        material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
        material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.Zero);
        material.SetFloat("_ZWrite", 1f);
        material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
        // -1 hands the queue back to the shader's own default, undoing the Transparent queue set
        // by SetTranslucent.
        material.renderQueue = -1;
        Color color = material.color;
        color.a = 1f;
        material.color = color;
    }

    /// <summary>
    /// Looked up once, so Tint doesn't look up the property by string on every call.
    /// </summary>
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
}
