/*
 * Produces hue-shifted copies of textures, sprites, materials, lights and particle colours, with
 * one Recolor per palette and separate caches for each. Init must run first: it builds the three
 * palettes and byIndex, whose order is what Tint components store as an index. TintCharacter
 * shifts a body's model ahead of time and adds a Tint. Each frame, Tint swaps in recoloured copies
 * of any default materials not yet shifted, so materials set later are still caught. CloneEffect
 * uses ShiftHierarchy to make recoloured effect prefabs and registers them.
 */
using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Hivekeeper.Modules;

internal class Recolor
{
    /// <summary>
    /// Maps a source colour to its shifted colour. ShiftColor wraps it to keep the original alpha.
    /// </summary>
    private readonly Func<Color, Color> colorRule;

    /// <summary>
    /// Keyed by source, so each texture or material is converted once per palette and later calls
    /// return the same copy.
    /// </summary>
    private readonly Dictionary<Texture, Texture2D> textureCache = new();
    private readonly Dictionary<Material, Material> materialCache = new();
    /// <summary>
    /// Holds the copies this palette made, so passing a copy back in returns it unchanged.
    /// </summary>
    private readonly HashSet<Material> recoloredMaterials = new();

    internal static Recolor honey;
    internal static Recolor nurse;
    internal static Recolor guard;

    /// <summary>
    /// Indexed by Tint.recolorIndex, so this order must match the indices already stored on tinted
    /// models.
    /// </summary>
    internal static Recolor[] byIndex;

    private Recolor(Func<Color, Color> colorRule) => this.colorRule = colorRule;

    internal static void Init()
    {
        honey = new Recolor(color => Colorize(color, 0.12f));
        nurse = new Recolor(color => Colorize(color, 0.33f));
        guard = new Recolor(color => Colorize(color, 0.55f));
        byIndex = new[] { honey, nurse, guard };
    }

    //greys and whites pass unchanged
    private const float minSaturation = 0.15f;
    /// <summary>
    /// Keeps brightness, sets the palette hue and moves saturation 40 percent of the way to full:
    /// saturation 0.5 becomes 0.7. ShiftColor overwrites the alpha this returns.
    /// </summary>
    private static Color Colorize(Color color, float hue)
    {
        Color.RGBToHSV(color, out _, out float saturation, out float value);
        if (saturation < minSaturation)
        {
            return color;
        }
        return Color.HSVToRGB(hue, Mathf.Lerp(saturation, 1f, 0.4f), value);
    }

    /// <summary>
    /// Does nothing if the prefab has no model. A palette missing from byIndex stores -1, which
    /// makes its Tint do nothing.
    /// </summary>
    internal void TintCharacter(GameObject bodyPrefab)
    {
        var locator = bodyPrefab.GetComponent<ModelLocator>();
        var model = locator ? locator.modelTransform : null;
        if (!model)
        {
            return;
        }
        ShiftHierarchy(model.gameObject);
        model.gameObject.AddComponent<Tint>().recolorIndex = Array.IndexOf(byIndex, this);
        PreShiftSkin(model.gameObject);
    }

    //recolors the default skin's materials ahead of time instead of when the model first appears
    private void PreShiftSkin(GameObject model)
    {
        try
        {
            // Only the first skin is handled. A missing controller or an empty skin list ends
            // quietly.
            var controller = model.GetComponent<ModelSkinController>();
            var skin = controller && controller.skins != null && controller.skins.Length > 0
                ? controller.skins[0] : null;
            if (!skin)
            {
                return;
            }
            SkinDefParams skinParams = null;
            // The addressable parameters are preferred, with the directly referenced ones as
            // fallback. Each material is looked up in the same order.
            if (skin.skinDefParamsAddress != null && skin.skinDefParamsAddress.RuntimeKeyIsValid())
            {
                skinParams = Assets.LoadVanilla<SkinDefParams>(skin.skinDefParamsAddress.RuntimeKey);
            }
            if (!skinParams)
            {
                skinParams = skin.skinDefParams;
            }
            if (!skinParams || skinParams.rendererInfos == null)
            {
                return;
            }
            foreach (var rendererInfo in skinParams.rendererInfos)
            {
                Material material = null;
                if (rendererInfo.defaultMaterialAddress != null
                    && rendererInfo.defaultMaterialAddress.RuntimeKeyIsValid())
                {
                    material = Assets.LoadVanilla<Material>(rendererInfo.defaultMaterialAddress.RuntimeKey);
                }
                if (!material)
                {
                    material = rendererInfo.defaultMaterial;
                }
                if (material)
                {
                    // The shifted copy is cached, so Tint later finds this same copy when the
                    // model appears.
                    Assets.Keep(ShiftMaterial(material));
                }
            }
        }
        catch (Exception exception)
        {
            HivekeeperPlugin.Log.LogWarning(
                $"Pre-recoloring {model.name} failed; it is recolored when it first appears: {exception.Message}");
        }
    }

    /// <summary>
    /// Only these texture and colour slots are shifted, and only when the shader has them. All
    /// other slots keep the source values.
    /// </summary>
    private static readonly string[] textureProperties =
    {
        "_MainTex",
        "_EmTex",
        "_RemapTex",
    };

    private static readonly string[] colorProperties =
    {
        "_Color",
        "_EmColor",
        "_TintColor",
    };

    internal Color ShiftColor(Color color)
    {
        var shifted = colorRule(color);
        shifted.a = color.a;
        return shifted;
    }

    internal Texture2D ShiftTexture(Texture source)
    {
        if (!source)
        {
            return null;
        }
        // A cached result returns before any render texture work, so each source is read back only
        // once per palette.
        if (textureCache.TryGetValue(source, out var cached))
        {
            return cached;
        }
        //blit through a render texture so compressed or unreadable sources can be read back
        var previous = RenderTexture.active;
        var scratch = RenderTexture.GetTemporary(
            source.width,
            source.height,
            0,
            RenderTextureFormat.ARGB32,
            RenderTextureReadWrite.sRGB
        );
        Graphics.Blit(source, scratch);
        RenderTexture.active = scratch;
        var shifted = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true);
        shifted.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
        // The previously active render texture is restored before the temporary one is released.
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(scratch);
        var pixels = shifted.GetPixels32();
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = ShiftColor(pixels[i]);
        }
        shifted.SetPixels32(pixels);
        // Apply rebuilds the mipmaps and drops the CPU copy, so this texture cannot be read back
        // again; the cache means later calls never need to.
        shifted.Apply(true, true);
        shifted.name = source.name + "Hivekeeper";
        shifted.wrapMode = source.wrapMode;
        shifted.filterMode = source.filterMode;
        textureCache[source] = shifted;
        return shifted;
    }

    internal Sprite ShiftSprite(Sprite source)
    {
        if (!source)
        {
            return null;
        }
        var texture = ShiftTexture(source.texture);
        // Sprite pivots are stored in pixels, but Sprite.Create takes them normalised: a pivot of
        // 32,32 in a 64 by 64 rect becomes 0.5,0.5.
        var pivot = new Vector2(source.pivot.x / source.rect.width, source.pivot.y / source.rect.height);
        return Sprite.Create(texture, source.textureRect, pivot, source.pixelsPerUnit);
    }

    internal bool IsRecolored(Material material) => recoloredMaterials.Contains(material);

    //the source material stays untouched, a shifted copy is made once and cached
    internal Material ShiftMaterial(Material source)
    {
        // Null passes through, and so does a material this palette already produced, which keeps
        // repeated calls idempotent.
        if (!source || recoloredMaterials.Contains(source))
        {
            return source;
        }
        if (materialCache.TryGetValue(source, out var cached))
        {
            return cached;
        }
        var shifted = new Material(source) { name = source.name + "Hivekeeper" };
        foreach (var textureProperty in textureProperties)
        {
            if (!shifted.HasProperty(textureProperty))
            {
                continue;
            }
            var texture = shifted.GetTexture(textureProperty);
            if (texture)
            {
                shifted.SetTexture(textureProperty, ShiftTexture(texture));
            }
        }
        foreach (var colorProperty in colorProperties)
        {
            if (!shifted.HasProperty(colorProperty))
            {
                continue;
            }
            shifted.SetColor(colorProperty, ShiftColor(shifted.GetColor(colorProperty)));
        }
        materialCache[source] = shifted;
        recoloredMaterials.Add(shifted);
        return shifted;
    }

    //materials, lights and particle colours inside a loaded effect or model
    internal void ShiftHierarchy(GameObject root)
    {
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            // sharedMaterials returns a copy, so the shifted array has to be assigned back.
            var materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                materials[i] = ShiftMaterial(materials[i]);
            }
            renderer.sharedMaterials = materials;
        }
        foreach (var light in root.GetComponentsInChildren<Light>(true))
        {
            light.color = ShiftColor(light.color);
        }
        foreach (var particleSystem in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Setting startColor through main changes the particle system. Start colours in modes
            // other than one or two colours are left unchanged.
            var main = particleSystem.main;
            var gradient = main.startColor;
            if (gradient.mode == ParticleSystemGradientMode.Color)
            {
                main.startColor = new ParticleSystem.MinMaxGradient(ShiftColor(gradient.color));
            }
            else if (gradient.mode == ParticleSystemGradientMode.TwoColors)
            {
                main.startColor = new ParticleSystem.MinMaxGradient(
                    ShiftColor(gradient.colorMin),
                    ShiftColor(gradient.colorMax)
                );
            }
        }
    }

    //reskinned clone of a vanilla effect prefab, registered as an effect
    internal GameObject CloneEffect(GameObject source, string name, Action<GameObject> prepare = null)
    {
        if (!source)
        {
            HivekeeperPlugin.Log.LogWarning($"Effect for {name} not found");
            return null;
        }
        var effect = PrefabAPI.InstantiateClone(source, name, false);
        ShiftHierarchy(effect);
        // Any Tracer in the clone marks the effect as networked. Its EffectManagerHelper
        // components are then removed and pooling is turned off, even on attributes that already
        // existed.
        bool networked = effect.GetComponentInChildren<Tracer>(true);
        if (networked)
        {
            foreach (var helper in effect.GetComponentsInChildren<EffectManagerHelper>(true))
            {
                UnityEngine.Object.DestroyImmediate(helper);
            }
        }
        var attributes = effect.GetComponent<VFXAttributes>();
        // Default attributes are added only when the source has none; existing ones are kept as
        // they are.
        if (!attributes)
        {
            attributes = effect.AddComponent<VFXAttributes>();
            attributes.vfxPriority = VFXAttributes.VFXPriority.Medium;
            attributes.vfxIntensity = VFXAttributes.VFXIntensity.Low;
            attributes.DoNotPool = false;
        }
        if (networked)
        {
            attributes.DoNotPool = true;
        }
        // prepare runs before registration, so its changes are part of the registered prefab.
        prepare?.Invoke(effect);
        ContentAddition.AddEffect(effect);
        return effect;
    }

    //swaps the model's default materials for their recolored copies (idempotent)
    public class Tint : MonoBehaviour
    {
        public int recolorIndex;

        /// <summary>
        /// Static, so a material that threw once is skipped by every Tint of every palette.
        /// </summary>
        private static readonly HashSet<Material> failed = new();
        private CharacterModel characterModel;

        private void Awake() => characterModel = GetComponent<CharacterModel>();

        private void LateUpdate()
        {
            if (!characterModel || Recolor.byIndex is null
                || recolorIndex < 0 || recolorIndex >= Recolor.byIndex.Length)
            {
                return;
            }
            var recolor = Recolor.byIndex[recolorIndex];
            bool changed = false;
            // Runs every frame. Materials that are already recoloured are skipped, so after the
            // first swap each frame only checks.
            for (int i = 0; i < characterModel.baseRendererInfos.Length; i++)
            {
                var material = characterModel.baseRendererInfos[i].defaultMaterial;
                if (!material || recolor.IsRecolored(material))
                {
                    continue;
                }
                if (failed.Count > 0 && failed.Contains(material))
                {
                    continue;
                }
                try
                {
                    characterModel.baseRendererInfos[i].defaultMaterial = recolor.ShiftMaterial(material);
                    changed = true;
                }
                catch (System.Exception exception)
                {
                    failed.Add(material);
                    Guard.Fail(PerfSite.Tint, exception);
                }
            }
            if (changed)
            {
                // Set only when something changed, marking the model's materials as dirty.
                characterModel.materialsDirty = true;
            }
        }
    }
}
