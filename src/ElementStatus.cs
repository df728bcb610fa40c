/*
 * Builds one timed status effect per element on demand, with a localized name and tooltip, an
 * icon, a duration and a particle prefab for the body. AddTranslations supplies the text keys that
 * each effect's name and tooltip point to, so it has to be fed into the localization tables for
 * those names to resolve. Get checks the element against Texts and returns the cached instance if
 * there is one. Otherwise it asks ElementFx for its materials, builds an SE_Stats, registers it
 * through Jotunn and caches it. All particle prefabs live under one hidden, persistent parent that
 * every element shares.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WhisperArsenal;

internal static class ElementStatus
{
    /// <summary>
    /// Display name and tooltip of one status, in English (En, TipEn) and Portuguese (Pt, TipPt).
    /// </summary>
    private struct Text
    {
        public string En;
        public string Pt;
        public string TipEn;
        public string TipPt;
    }

    /// <summary>
    /// Only elements keyed here get a status effect: Get returns null for any other, and
    /// AddTranslations writes keys for just these five.
    /// </summary>
    private static readonly Dictionary<Element, Text> Texts = new Dictionary<Element, Text>
    {
        [Element.Frost] = new Text { En = "Chilled", Pt = "Enregelado", TipEn = "Covered in frost.", TipPt = "Coberto de gelo." },
        [Element.Fire] = new Text { En = "Embered", Pt = "Em brasa", TipEn = "Wreathed in embers.", TipPt = "Envolto em brasas." },
        [Element.Lightning] = new Text { En = "Electrified", Pt = "Eletrificado", TipEn = "Crackling with sparks.", TipPt = "Estalando com faíscas." },
        [Element.Poison] = new Text { En = "Corroded", Pt = "Corroído", TipEn = "Dripping with venom.", TipPt = "Pingando veneno." },
        [Element.Spirit] = new Text { En = "Haunted", Pt = "Assombrado", TipEn = "Souls cling to the body.", TipPt = "Almas agarradas ao corpo." },
    };

    /// <summary>
    /// Built effects per element, filled only when Get finishes building one; a failed build leaves
    /// no entry, so the next call tries again.
    /// </summary>
    private static readonly Dictionary<Element, StatusEffect> Effects = new Dictionary<Element, StatusEffect>();

    /// <summary>
    /// Pale blue shared by the frost particles and the frost light.
    /// </summary>
    private static readonly Color Ice = new Color(0.55f, 0.85f, 1f);

    /// <summary>
    /// Parent of every status particle prefab, created on first use; being inactive, the templates
    /// under it do not run in the scene.
    /// </summary>
    private static GameObject _shelf;

    /// <summary>
    /// Localization key for an element, e.g. Element.Fire gives "wa_se_fire"; the tooltip key
    /// appends "_tip" to it.
    /// </summary>
    private static string Token(Element e) => "wa_se_" + e.ToString().ToLowerInvariant();

    /// <summary>
    /// Writes four keys per element, e.g. wa_se_frost and wa_se_frost_tip in each table, so 20 keys
    /// in all; the indexer overwrites a key already present instead of throwing.
    /// </summary>
    public static void AddTranslations(Dictionary<string, string> en, Dictionary<string, string> pt)
    {
        foreach (KeyValuePair<Element, Text> t in Texts)
        {
            string token = Token(t.Key);
            en[token] = t.Value.En;
            pt[token] = t.Value.Pt;
            en[token + "_tip"] = t.Value.TipEn;
            pt[token + "_tip"] = t.Value.TipPt;
        }
    }

    /// <summary>
    /// Returns the shared status effect for an element, or null when the element has no text or the
    /// effect materials cannot be prepared.
    /// </summary>
    public static StatusEffect Get(Element e)
    {
        // Element.None never gets a status effect, even if it were added to Texts.
        if (e == Element.None || !Texts.ContainsKey(e)) return null;

        // The null test also catches a cached instance that Unity has destroyed, since destroyed
        // objects compare equal to null; such an entry is rebuilt and replaced.
        if (Effects.TryGetValue(e, out StatusEffect existing) && existing != null) return existing;
        // Stops before creating anything when the materials are missing, so no half-built effect
        // is registered or cached.
        if (!ElementFx.EnsureMaterials()) return null;

        SE_Stats status = ScriptableObject.CreateInstance<SE_Stats>();
        status.name = "SE_WA_" + e;
        // The leading $ marks the value as a localization token, resolved against the keys
        // AddTranslations writes.
        status.m_name = "$" + Token(e);
        status.m_tooltip = "$" + Token(e) + "_tip";
        status.m_icon = Icon(e);
        // Duration in seconds: Poison lasts 5, Lightning 3, and Frost, Fire and Spirit 4.
        status.m_ttl = e == Element.Poison ? 5f : e == Element.Lightning ? 3f : 4f;

        GameObject bodyFx = BodyFx(e);
        // m_attach parents the spawned body prefab to the target and m_scale scales it with the
        // target.
        status.m_startEffects = new EffectList
        {
            m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = bodyFx, m_enabled = true, m_attach = true, m_scale = true } }
        };

        Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(status, false));
        // Cached only after registration succeeds, so an exception above leaves the element free
        // to be built again.
        Effects[e] = status;
        return status;
    }

    private static List<HitData.DamageModPair> Mods(params HitData.DamageType[] types)
    {
        List<HitData.DamageModPair> list = new List<HitData.DamageModPair>();
        foreach (HitData.DamageType t in types) list.Add(new HitData.DamageModPair { m_type = t, m_modifier = HitData.DamageModifier.Weak });
        return list;
    }

    /// <summary>
    /// Picks the icon texture by element (snowflake for Frost, flash for Fire, glow for the rest)
    /// and wraps the whole texture in a sprite pivoted at its centre. It returns null when the
    /// material's main texture is not a Texture2D. Each call creates a new sprite, which the cache
    /// in Get limits to one per element.
    /// </summary>
    internal static Sprite Icon(Element e)
    {
        Material m = FxTex.Add(e == Element.Frost ? "fx_snowflake" : e == Element.Fire ? "fx_flash" : "fx_glow");
        Texture2D tex = m.mainTexture as Texture2D;
        return tex == null ? null : Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
    }

    /// Particle prefab attached to the target while the status lasts.
    private static GameObject BodyFx(Element e)
    {
        // Inactive so the templates stay dormant, and kept through scene loads so the registered
        // prefabs stay valid.
        if (_shelf == null) { _shelf = new GameObject("WA_StatusFxPrefabs"); _shelf.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(_shelf); }
        GameObject fx = new GameObject("WA_StatusFx_" + e);
        fx.transform.SetParent(_shelf.transform, false);
        fx.AddComponent<ZNetView>();
        Jotunn.Managers.PrefabManager.Instance.AddPrefab(fx);

        // Every particle system and the light hang off this child, not the registered root.
        GameObject corpo = new GameObject("WA_Corpo");
        corpo.transform.SetParent(fx.transform, false);

        // Each branch adds particle systems plus one light in the element's colours; default
        // serves Spirit, the only other element Get lets through.
        switch (e)
        {
            // Frost: mist, snowflakes and sparkles, tinted towards Ice.
            case Element.Frost:
                StaffFx.Sys(corpo, "nevoa", FxTex.Add("fx_frost_puff"), (0.7f, 1f), (0.45f, 0.65f),
                    false, 22f, 0, 0f, 1f,
                    (0.05f, 0.2f), new Color(1f, 1f, 1f, 0.75f), null, 0f, 0f, 0.5f, 0f,
                    false, true, true, false, false, false, 0f, 0.6f, 0f, false, 0f);
                StaffFx.Sys(corpo, "flocos", FxTex.Add("fx_snowflake"), (1f, 1.5f), (0.06f, 0.1f),
                    false, 30f, 0, 0f, 0f,
                    (0.05f, 0.25f), Color.white, Ice, 0.08f, 0f, 0.5f, 0f,
                    false, true, true, false, false, false, 0f, 0.6f, 0f, false, 0f);
                StaffFx.Sys(corpo, "brilhos", FxTex.Add("fx_flash"), (0.2f, 0.35f), (0.12f, 0.2f),
                    false, 15f, 0, 0f, 0f,
                    default, Color.white, Ice, 0f, 0f, 0.5f, 0f,
                    false, true, true, false, false, false, 0f, 0.6f, 0f, false, 0f);
                StaffFx.Light(corpo, Ice, 3f, 0.9f, false, 0f, false);
                break;
            // Fire: flames, embers and dark smoke; the smoke uses FxTex.Alpha while the others use
            // FxTex.Add.
            case Element.Fire:
                StaffFx.Sys(corpo, "chamas", FxTex.Add("fx_fire_puff"), (0.45f, 0.65f), (0.35f, 0.55f),
                    false, 45f, 0, 0f, 1f,
                    (0.3f, 0.7f), null, null, -0.3f, 0f, 0.5f, 0f,
                    false, true, true, false, false, false, 0f, 0.6f, 0f, false, 0f);
                StaffFx.Sys(corpo, "brasas", FxTex.Add("fx_glow"), (0.7f, 1.2f), (0.04f, 0.07f),
                    false, 35f, 0, 0f, 0f,
                    (0.4f, 1.2f), new Color(1f, 0.8f, 0.4f), new Color(1f, 0.35f, 0.05f), -0.25f, 0.6f, 0.5f, 0f,
                    false, false, false, false, false, false, 0f, 0.6f, 0f, false, 0f);
                StaffFx.Sys(corpo, "fumaca", FxTex.Alpha("fx_smoke_puff"), (1f, 1.4f), (0.5f, 0.7f),
                    false, 6f, 0, 0f, 1f,
                    (0.3f, 0.6f), new Color(0.25f, 0.22f, 0.2f, 0.5f), null, -0.1f, 0f, 0.5f, 0f,
                    false, false, true, false, false, false, 1.6f, 0.6f, 0f, false, 0f);
                StaffFx.Light(corpo, new Color(1f, 0.45f, 0.12f), 4f, 1.6f, true, 0f, false);
                break;
            // Lightning: dense, very short-lived sparks and flashes in blue-white.
            case Element.Lightning:
                StaffFx.Sys(corpo, "faiscas", FxTex.Add("fx_glow"), (0.08f, 0.2f), (0.03f, 0.05f),
                    false, 90f, 0, 0f, 0f,
                    (1.5f, 4f), Color.white, new Color(0.55f, 0.75f, 1f), 0f, 0f, 0.5f, 0f,
                    false, true, false, true, false, false, 0f, 0.6f, 0f, false, 0f);
                StaffFx.Sys(corpo, "estalos", FxTex.Add("fx_flash"), (0.05f, 0.09f), (0.45f, 0.75f),
                    false, 14f, 0, 0f, 0f,
                    default, Color.white, new Color(0.55f, 0.75f, 1f), 0f, 0f, 0.5f, 0f,
                    false, true, true, false, false, false, 0f, 0.6f, 0f, false, 0f);
                StaffFx.Light(corpo, new Color(0.6f, 0.75f, 1f), 4f, 1.4f, true, 0f, true);
                break;
            // Poison: green smoke, drops and bubbles.
            case Element.Poison:
                StaffFx.Sys(corpo, "fumaca", FxTex.Alpha("fx_smoke_puff"), (0.9f, 1.3f), (0.5f, 0.8f),
                    false, 18f, 0, 0f, 1f,
                    (0.1f, 0.3f), new Color(0.3f, 0.8f, 0.25f, 0.6f), null, -0.05f, 0f, 0.5f, 0f,
                    false, true, true, false, false, false, 1.6f, 0.6f, 0f, false, 0f);
                StaffFx.Sys(corpo, "gotas", FxTex.Alpha("fx_glow"), (0.5f, 0.8f), (0.04f, 0.06f),
                    false, 18f, 0, 0f, 0f,
                    default, new Color(0.35f, 1f, 0.4f), null, 0.9f, 0f, 0.5f, 0f,
                    false, false, false, false, false, false, 0f, 0.6f, 0f, false, 0f);
                StaffFx.Sys(corpo, "bolhas", FxTex.Add("fx_glow"), (0.6f, 1f), (0.05f, 0.09f),
                    false, 12f, 0, 0f, 0f,
                    (0.2f, 0.5f), new Color(0.4f, 1f, 0.35f), null, -0.15f, 0.4f, 0.5f, 0f,
                    false, false, false, false, false, false, 0f, 0.6f, 0f, false, 0f);
                StaffFx.Light(corpo, new Color(0.35f, 1f, 0.3f), 2.5f, 0.7f, false, 0f, false);
                break;
            // Spirit: cyan soul wisps and small lights.
            default:
                StaffFx.Sys(corpo, "almas", FxTex.Add("fx_smoke_puff"), (0.9f, 1.3f), (0.4f, 0.65f),
                    false, 22f, 0, 0f, 1f,
                    (0.2f, 0.5f), new Color(0.45f, 1f, 0.9f, 0.8f), null, -0.18f, 0.6f, 0.5f, 0f,
                    false, true, true, false, false, false, 1.6f, 0.6f, 0f, false, 0f);
                StaffFx.Sys(corpo, "luzes", FxTex.Add("fx_glow"), (0.7f, 1.1f), (0.05f, 0.09f),
                    false, 25f, 0, 0f, 0f,
                    (0.2f, 0.5f), Color.white, new Color(0.45f, 1f, 0.9f), -0.15f, 0.6f, 0.5f, 0f,
                    false, false, false, false, false, false, 0f, 0.6f, 0f, false, 0f);
                StaffFx.Light(corpo, new Color(0.45f, 1f, 0.9f), 3f, 1f, false, 0f, false);
                break;
        }

        // Returns the prefab root, the object registered with PrefabManager, not the corpo child.
        return fx;
    }
}
