/*
 * Builds localization tables for the mod's weapons and gives game models and icons an element
 * colour. `Register` gathers English and Portuguese strings from every `WeaponCatalog` entry, lets
 * `ElementStatus` add its own, then hands both tables to Jotunn under three language names.
 * `TintModel` swaps each renderer's materials for tinted copies. `TintIcon` reads a sprite's
 * pixels back through a temporary render target and returns a new recoloured sprite, or null if it
 * fails.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace WhisperArsenal
{
    internal static class Translations
    {
        public static void Register()
        {
            var english = new Dictionary<string, string>();
            var portuguese = new Dictionary<string, string>();
            foreach (var d in WeaponCatalog.All)
            {
                // The key is the token without its leading '$'; if two entries share a token, the
                // later entry overwrites the earlier one.
                var nameKey = d.NameToken.TrimStart('$');
                var descKey = d.DescriptionToken.TrimStart('$');
                english[nameKey] = d.NameEnglish;
                english[descKey] = d.DescriptionEnglish;
                portuguese[nameKey] = d.NamePortuguese;
                portuguese[descKey] = d.DescriptionPortuguese;
            }

            // Status strings go into the same two dictionaries, so they are registered together
            // with the weapon strings below.
            ElementStatus.AddTranslations(english, portuguese); // tempos das tooltips de status

            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            string lang = "English";
            // `AddTranslation` takes the language by ref, so `lang` is reassigned before each
            // call.
            localization.AddTranslation(ref lang, english);
            lang = "Portuguese_Brazilian";
            localization.AddTranslation(ref lang, portuguese);
            // Both Portuguese variants share one dictionary.
            lang = "Portuguese_European";
            localization.AddTranslation(ref lang, portuguese);
        }
    }

    /// <summary>Tinge um ítem herdado do jogo usando o elemento como perspectiva de cor.</summary>
    internal static class VisualTint
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        public static void TintModel(GameObject prefab, Color tint, float glow)
        {
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Particle, trail and line renderers keep their own materials.
                if (renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer) continue;
                var mats = renderer.sharedMaterials;
                // Null material slots stay null in `copies`.
                var copies = new Material[mats.Length];
                for (var i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    var copy = new Material(mats[i]) { name = mats[i].name + "_WA" };
                    if (copy.HasProperty(ColorId))
                    {
                        var current = copy.GetColor(ColorId);
                        // Example: current (1,1,1) with tint (0.5,0.5,0.5) gives a target of 0.7;
                        // lerping by 0.75 yields 0.775 per channel.
                        copy.SetColor(ColorId, Color.Lerp(current, current * tint * 1.4f, 0.75f));
                    }
                    if (glow > 0f && copy.HasProperty(EmissionId))
                    {
                        copy.EnableKeyword("_EMISSION");
                        // Emission scales with glow: glow 2 gives tint × 0.7.
                        copy.SetColor(EmissionId, tint * (glow * 0.35f));
                    }
                    copies[i] = copy;
                }
                renderer.sharedMaterials = copies;
            }
        }

        public static Sprite TintIcon(Sprite source, Color tint)
        {
            if (source == null) return null;
            var previous = RenderTexture.active;
            RenderTexture temporary = null;
            try
            {
                var tex = source.texture;
                var rect = source.textureRect;
                var width = Mathf.RoundToInt(rect.width);
                var height = Mathf.RoundToInt(rect.height);
                if (width <= 0 || height <= 0) return null;

                // The whole texture is blitted to a GPU target so the sprite's region can be read
                // back even from an atlas.
                temporary = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(tex, temporary);
                RenderTexture.active = temporary;

                var regiao = new Texture2D(width, height, TextureFormat.RGBA32, false);
                // `ReadPixels` reads from `RenderTexture.active`, so the assignment above must
                // come first.
                regiao.ReadPixels(new Rect(rect.x, rect.y, width, height), 0, 0);
                var pixels = regiao.GetPixels();
                for (var i = 0; i < pixels.Length; i++)
                {
                    var p = pixels[i];
                    if (p.a <= 0.01f) continue;
                    // Rec. 601 luma weights. Example: pure red gives luma 0.299; with a white tint
                    // each channel becomes 0.478, and the 0.6 lerp gives r = 0.687, g = b = 0.287.
                    var luma = p.r * 0.299f + p.g * 0.587f + p.b * 0.114f;
                    var tingido = new Color(luma * tint.r * 1.6f, luma * tint.g * 1.6f, luma * tint.b * 1.6f, p.a);
                    var mix = Color.Lerp(p, tingido, 0.6f);
                    mix.a = p.a;
                    pixels[i] = mix;
                }
                regiao.SetPixels(pixels);
                regiao.Apply();
                regiao.name = source.name + "_WA";
                // `Sprite.Create` expects a pivot normalized to 0–1, so the pixel pivot is divided
                // by the rect size.
                var pivo = new Vector2(source.pivot.x / source.rect.width, source.pivot.y / source.rect.height);
                var sprite = Sprite.Create(regiao, new Rect(0f, 0f, width, height), pivo, source.pixelsPerUnit);
                sprite.name = regiao.name;
                return sprite;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Não foi possível recolorir o ícone '{source.name}', usando o original: {ex.Message}");
                // Failure returns null, the same result as a null source or an empty rect.
                return null;
            }
            finally
            {
                // Runs on every exit path, including the early returns, so the previous render
                // target is always restored and the temporary one is released.
                RenderTexture.active = previous;
                if (temporary != null) RenderTexture.ReleaseTemporary(temporary);
            }
        }
    }
}
