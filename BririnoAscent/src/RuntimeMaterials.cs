/*
 * Gives runtime renderers tinted, glowing or contact-shadow materials from three Resources
 * templates, each loaded on first use and cached in a static field. Tinting copies a template onto
 * a renderer whose material uses another shader, sets the colour, then picks surface settings from
 * keywords in the object's name. Glow must run after tint because the surface step resets emission
 * to black; it then turns emission on and removes the outline.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    public static class RuntimeMaterials
    {
        private const string TemplatePath = "Materials/AscentMobileTint";
        public const string CharacterTemplatePath = "Materials/AscentEnemyToonPart";
        private const string ContactShadowPath = "Materials/AscentContactShadow";
        /// <summary>
        /// Shader pass that draws outlines; Glow turns it off on glowing materials.
        /// </summary>
        private const string OutlinePass = "SRPDefaultUnlit";

        /// <summary>
        /// IDs are resolved once; every setter checks HasProperty first, so shaders lacking a
        /// property are left untouched.
        /// </summary>
        private static readonly int MetallicId = Shader.PropertyToID("_Metallic");
        private static readonly int SmoothnessId = Shader.PropertyToID("_Smoothness");
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        private static readonly int RimStrengthId = Shader.PropertyToID("_RimStrength");
        private static readonly int SurfaceVariationId = Shader.PropertyToID("_SurfaceVariation");
        private static readonly int SurfaceScaleId = Shader.PropertyToID("_SurfaceScale");
        private static readonly int WearStrengthId = Shader.PropertyToID("_WearStrength");
        private static readonly int SurfaceClassId = Shader.PropertyToID("_SurfaceClass");
        private static readonly int OutlineWidthId = Shader.PropertyToID("_OutlineWidth");

        /// <summary>
        /// A failed load leaves the field null, so the next call tries Resources.Load again.
        /// </summary>
        private static Material template;
        private static Material characterTemplate;
        private static Material contactShadow;

        public static void ApplyTint(Renderer renderer, Color color)
        {
            template ??= Resources.Load<Material>(TemplatePath);
            Tint(renderer, color, template);
        }

        public static void ApplyGlow(Renderer renderer, Color color, float intensity)
        {
            ApplyTint(renderer, color);
            Glow(renderer, color, intensity);
        }

        public static void ApplyCharacterTint(Renderer renderer, Color color)
        {
            // Line and trail renderers stay on the neutral tint template while
            // character parts use their toon surface.
            if (renderer is LineRenderer || renderer is TrailRenderer)
            {
                ApplyTint(renderer, color);
                return;
            }
            characterTemplate ??= Resources.Load<Material>(CharacterTemplatePath);
            // Without the toon template, character parts fall back to the neutral one.
            if (characterTemplate == null) ApplyTint(renderer, color); else Tint(renderer, color, characterTemplate);
        }

        public static void ApplyCharacterGlow(Renderer renderer, Color color, float intensity)
        {
            ApplyCharacterTint(renderer, color);
            Glow(renderer, color, intensity);
        }

        private static void Tint(Renderer renderer, Color color, Material source)
        {
            if (renderer == null) return;
            // A template copy is made only when the material is missing or uses a different
            // shader, so repeat tints keep the current instance; with no template the existing
            // material is tinted as is.
            if (source != null && (renderer.sharedMaterial == null || renderer.sharedMaterial.shader != source.shader))
                renderer.material = new Material(source);
            // renderer.material gives this renderer its own material instance, so the colour does
            // not reach other renderers.
            renderer.material.color = color;
            ApplyPrototypeSurface(renderer.material, renderer.gameObject.name);
        }

        private static void Glow(Renderer renderer, Color color, float intensity)
        {
            if (renderer == null || !renderer.material.HasProperty(EmissionColorId)) return;
            renderer.material.EnableKeyword("_EMISSION");
            // Emission is the tint scaled by intensity clamped at zero: intensity 2 doubles the
            // colour, −1 gives black.
            renderer.material.SetColor(EmissionColorId, color * Mathf.Max(0f, intensity));
            if (renderer.material.HasProperty(SmoothnessId)) renderer.material.SetFloat(SmoothnessId, .72f);
            if (renderer.material.HasProperty(RimStrengthId)) renderer.material.SetFloat(RimStrengthId, .3f);
            // Glow materials are small gameplay affordances; a dark
            // outline otherwise mistakes warm crystal/sword detail for a
            // occluding edge line.
            if (renderer.material.HasProperty(OutlineWidthId))
            {
                renderer.material.SetFloat(OutlineWidthId, 0f);
                renderer.material.SetShaderPassEnabled(OutlinePass, false);
            }
        }

        public static void ApplyContactShadow(Renderer renderer)
        {
            if (renderer == null) return;
            contactShadow ??= Resources.Load<Material>(ContactShadowPath);
            // sharedMaterial assigns the template itself with no per-renderer copy; if loading
            // fails the renderer keeps its material.
            if (contactShadow != null) renderer.sharedMaterial = contactShadow;
        }

        private static void ApplyPrototypeSurface(Material material, string objectName)
        {
            if (material == null) return;
            // Matching is by lowercase substring and the first matching group wins: "Crystal
            // Blade" gets crystal settings, and "arm" also matches names like "Armor".
            string key = objectName.ToLowerInvariant();
            // Defaults for names matching no group: low metal, no variation, scale 1, no wear.
            float metallic = .04f;
            float smoothness = .28f;
            float rim = .1f;
            float surfaceClass = 0f;
            float variation = 0f;
            float scale = 1f;
            float wear = 0f;
            if (ContainsAny(key, "crystal", "shard", "orb", "eye", "rune", "core", "crest", "prism",
                "sigil", "beacon", "spire", "seal", "beam"))
            {
                metallic = .18f; smoothness = .8f; rim = .28f; surfaceClass = 3f;
                // Mobile builds get weaker variation, and in some groups weaker wear.
                variation = UnityEngine.Application.isMobilePlatform ? .035f : .055f;
                scale = 3.8f; wear = .08f;
            }
            else if (ContainsAny(key, "blade", "shield", "guard", "hammer", "visor", "mask", "boss",
                "inlay", "rim segment", "crown", "lid"))
            {
                metallic = .68f; smoothness = .72f; rim = .16f; surfaceClass = 2f;
                variation = UnityEngine.Application.isMobilePlatform ? .045f : .075f;
                scale = 4.6f; wear = UnityEngine.Application.isMobilePlatform ? .1f : .16f;
            }
            else if (ContainsAny(key, "temple", "stone", "foundation", "floor", "deck", "relief", "shrine",
                "pillar", "gate", "arch", "ruin", "step", "dais", "plinth", "obelisk", "throne", "altar", "sanctum"))
            {
                metallic = .025f; smoothness = .2f; rim = .09f; surfaceClass = 1f;
                variation = UnityEngine.Application.isMobilePlatform ? .055f : .09f;
                scale = .72f; wear = UnityEngine.Application.isMobilePlatform ? .045f : .075f;
            }
            else if (ContainsAny(key, "robe", "cloak", "body", "torso", "leg", "arm"))
            {
                // Cloth and body parts keep default class, variation, scale and wear.
                metallic = 0f; smoothness = .2f; rim = .12f;
            }
            if (material.HasProperty(MetallicId)) material.SetFloat(MetallicId, metallic);
            if (material.HasProperty(SmoothnessId)) material.SetFloat(SmoothnessId, smoothness);
            if (material.HasProperty(RimStrengthId)) material.SetFloat(RimStrengthId, rim);
            // Emission is cleared on every tint, so a later tint removes any glow.
            if (material.HasProperty(EmissionColorId)) material.SetColor(EmissionColorId, Color.black);
            if (material.HasProperty(SurfaceVariationId)) material.SetFloat(SurfaceVariationId, variation);
            if (material.HasProperty(SurfaceScaleId)) material.SetFloat(SurfaceScaleId, scale);
            if (material.HasProperty(WearStrengthId)) material.SetFloat(WearStrengthId, wear);
            if (material.HasProperty(SurfaceClassId)) material.SetFloat(SurfaceClassId, surfaceClass);
        }

        private static bool ContainsAny(string value, params string[] terms)
        {
            // Contains is ordinal and case-sensitive, so terms must be lowercase to match the
            // lowered key.
            foreach (string term in terms) if (value.Contains(term)) return true;
            return false;
        }
    }
}
