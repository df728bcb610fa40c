/*
 * Turns each catalogue definition into a craftable item by cloning the named base prefab and
 * rewriting the clone's shared item data through GameFields: name and description tokens, damage,
 * eitr cost, block power, draw time, projectile accuracy, a resistance and status effects. It then
 * dresses the clone with a model, effects and an icon and hands it to Jotunn's ItemManager with a
 * recipe. Each registered weapon keeps the base values it was read with in a Registered record,
 * and ReapplyAll rewrites stats from those values under the current multipliers, so it can run any
 * number of times. A base prefab that cannot be found skips only that weapon.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace WhisperArsenal
{
    /// <summary>
    /// Registra as armas do catálogo a partir dos itens do jogo: clone, textos, atributos, modelo,
    /// efeitos, ícone e receita. ReapplyAll refaz os atributos quando os multiplicadores mudam.
    /// </summary>
    internal static class WeaponFactory
    {
        /// <summary>
        /// What ReapplyAll needs of a registered weapon: its definition, the clone's shared data and
        /// the base item's values, so restatting never compounds.
        /// </summary>
        private sealed class Registered
        {
            /// <summary>
            /// The catalogue entry whose fields ApplyStats reads on every pass.
            /// </summary>
            public WeaponDefinition Def;
            /// <summary>
            /// The clone's shared item data; every stat write lands on this object.
            /// </summary>
            public object Shared;
            /// <summary>
            /// Read at registration, before ApplyStats first writes, and restored by SetDamage at
            /// the start of every pass.
            /// </summary>
            public object Damages;
            public object DamagesPerLevel;
            /// <summary>
            /// Base eitr cost before the multiplier; 0 for anything but a staff.
            /// </summary>
            public float Eitr;
            /// <summary>
            /// Base block power before the definition's multiplier; 0 for anything but a shield.
            /// </summary>
            public float BlockPower;
        }

        /// <summary>
        /// Holds only weapons that were fully registered, in catalogue order; ReapplyAll walks it.
        /// </summary>
        private static readonly List<Registered> Weapons = new List<Registered>();

        public static void RegisterAll()
        {
            foreach (WeaponDefinition def in WeaponCatalog.All) Register(def);
        }

        /// <summary>Before RegisterAll there is nothing to restat.</summary>
        public static void ReapplyAll()
        {
            // Only damage, eitr cost and block power are redone; clones, models, icons, effects
            // and recipes stay as first built.
            foreach (Registered w in Weapons) ApplyStats(w);
        }

        internal static void Register(WeaponDefinition def)
        {
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(def.BasePrefab);
            // A missing base leaves the weapon out of Weapons and out of the game, with a warning
            // only.
            if (basePrefab == null)
            {
                Plugin.Log.LogWarning($"{def.PrefabName}: item base '{def.BasePrefab}' não encontrado; arma ignorada.");
                return;
            }
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(def.PrefabName, basePrefab);
            // ItemDrop's m_itemData.m_shared, reached by reflection; all later edits go through
            // this object or its m_attack.
            object shared = GameFields.Get(GameFields.Get(prefab.GetComponent<ItemDrop>(), "m_itemData"), "m_shared");
            object attack = GameFields.Get(shared, "m_attack");
            GameFields.Set(shared, "m_name", def.NameToken);
            GameFields.Set(shared, "m_description", def.DescriptionToken);

            // For a staff with EitrCost 0 whose base attack costs 35 eitr, Eitr becomes 35; the
            // multiplier is applied later in ApplyStats, never stored here.
            var w = new Registered
            {
                Def = def,
                Shared = shared,
                Damages = GameFields.Get(shared, "m_damages"),
                DamagesPerLevel = GameFields.Get(shared, "m_damagesPerLevel"),
                // An unset EitrCost keeps the base staff's cost.
                Eitr = def.Kind != WeaponKind.Staff ? 0f : def.EitrCost > 0f ? def.EitrCost : System.Convert.ToSingle(GameFields.Get(attack, "m_attackEitr") ?? 0f),
                BlockPower = def.Kind != WeaponKind.Shield ? 0f : System.Convert.ToSingle(GameFields.Get(shared, "m_blockPower") ?? 0f)
            };
            // Runs here and again on every ReapplyAll, always from the values just stored in w.
            ApplyStats(w);
            // A DrawDuration of 0 or less keeps the base item's minimum draw time.
            if (def.DrawDuration > 0f) GameFields.Set(attack, "m_drawDurationMin", def.DrawDuration);
            if (def.StraightProjectiles)
            {
                GameFields.Set(attack, "m_projectileAccuracy", 0f);
                GameFields.Set(attack, "m_projectileAccuracyMin", 0f);
            }
            // The resistance is appended to the base item's list, so its own modifiers remain; if
            // the field is not such a list, nothing is added.
            if (def.ResistType.HasValue && GameFields.Get(shared, "m_damageModifiers") is List<HitData.DamageModPair> mods)
                mods.Add(new HitData.DamageModPair { m_type = def.ResistType.Value, m_modifier = HitData.DamageModifier.Resistant });
            // A bonus of 0.25 gives a stamina regen multiplier of 1.25 while equipped; a bonus of
            // 0 or less creates no effect at all.
            if (def.StaminaRegenBonus > 0f)
            {
                SE_Stats equip = ScriptableObject.CreateInstance<SE_Stats>();
                equip.name = "SE_" + def.PrefabName;
                equip.m_name = def.NameToken;
                equip.m_staminaRegenMultiplier = 1f + def.StaminaRegenBonus;
                // Registered with the ItemManager before the item refers to it.
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(equip, false));
                GameFields.Set(shared, "m_equipStatusEffect", equip);
            }
            // With Element.None the base item's on-hit status effect is left as it was.
            if (def.Element != Element.None) GameFields.Set(shared, "m_attackStatusEffect", ElementStatus.Get(def.Element));

            // The result only feeds the log line below.
            bool own = ApplyModel(prefab, shared, def);
            ApplyIcon(shared, def);

            var config = new ItemConfig
            {
                CraftingStation = def.CraftingStation,
                MinStationLevel = def.MinStationLevel,
                Requirements = def.Recipe != null
                    ? def.Recipe.Select(i => new RequirementConfig(i.Item, i.Amount, i.AmountPerLevel)).ToArray()
                    : BaseRequirements(def.BasePrefab)
            };
            ItemManager.Instance.AddItem(new CustomItem(prefab, true, config));
            // Added only once the item has been handed to Jotunn, so ReapplyAll never sees a
            // half-built weapon.
            Weapons.Add(w);
            Plugin.Log.LogInfo($"{def.PrefabName} registrada ({def.Kind}, elemento {def.Element}, modelo {(own ? "próprio" : "vanilla")}).");
        }

        /// <summary>
        /// Own model and effects by kind. StaffFx.Apply and ApplyBow hide every renderer that is not
        /// ours, so they run only where the own model took the vanilla one's place.
        /// </summary>
        private static bool ApplyModel(GameObject prefab, object shared, WeaponDefinition def)
        {
            // Read once, so a single setting decides every effect attached below.
            bool fx = Plugin.EnableElementFx.Value;
            FxAnchor anchor;
            CrossbowLimbs limbs = null;
            bool own;
            switch (def.Kind)
            {
                // Each builder reports whether it replaced the vanilla model and gives the point
                // effects are anchored to.
                case WeaponKind.Staff: own = CustomModels.ApplyStaff(prefab, def, out anchor); break;
                case WeaponKind.Bow: own = CustomModels.ApplyBow(prefab, def, out anchor); break;
                case WeaponKind.Crossbow: own = CustomModels.ApplyCrossbow(prefab, def, out anchor, out limbs); break;
                case WeaponKind.Shield: own = CustomModels.ApplyShield(prefab, def, out anchor); break;
                default: own = CustomModels.ApplyBlade(prefab, def, out anchor); break;
            }
            // Without an own model the effects sit on the vanilla model, and the colour tint is
            // applied only in this case.
            if (!own)
            {
                anchor = CustomModels.VanillaAnchor(prefab, def.Kind);
                if (Plugin.EnableTint.Value) VisualTint.TintModel(prefab, def.Tint, def.Glow);
            }

            switch (def.Kind)
            {
                case WeaponKind.Staff:
                    if (own && fx) StaffFx.Apply(def, prefab, shared);
                    break;
                case WeaponKind.Bow:
                    // Unlike the staff, a bow with its own model gets ApplyBow even when element
                    // effects are off.
                    if (own) StaffFx.ApplyBow(def, prefab, shared);
                    break;
                case WeaponKind.Crossbow:
                    // Limbs are set only by ApplyCrossbow, the only builder that returns them.
                    if (fx) CrossbowFx.Attach(limbs, def.Element, def.Tint);
                    break;
                case WeaponKind.Shield:
                    if (fx) StaffFx.ApplyShield(def, shared);
                    break;
                default:
                    // Blades and any other kind lose the vanilla swing trail only when ours
                    // replaces it.
                    if (fx)
                    {
                        SwingFx.RemoveVanillaTrail(prefab, shared, def.PrefabName);
                        SwingFx.Attach(anchor, def.Element, def.Tint);
                    }
                    break;
            }
            // Added for every kind, anchored to the own model or to the vanilla one.
            if (fx) ElementFx.Attach(anchor, def.Element, def.Tint, Plugin.EnableElementLight.Value);
            return own;
        }

        /// <summary>The embedded PNG recoloured, else the base icon, tinted when colours are on.</summary>
        private static void ApplyIcon(object shared, WeaponDefinition def)
        {
            bool tint = Plugin.EnableTint.Value;
            // Null when the base item has no icons.
            Sprite baseIcon = (GameFields.Get(shared, "m_icons") as Sprite[])?.FirstOrDefault();
            // A minimum saturation above 1 leaves every pixel's colour as drawn.
            Sprite icon = TextureTools.Icon(def.Model, def.Tint, tint ? def.AccentMinSaturation : 2f, tint && def.Glow > 0f);
            // Falls back from the embedded PNG to the tinted base icon, then to the untinted base
            // icon.
            if (icon == null) icon = tint ? VisualTint.TintIcon(baseIcon, def.Tint) ?? baseIcon : baseIcon;
            // When every source is null, the base item's icon array is left untouched.
            if (icon != null) GameFields.Set(shared, "m_icons", new[] { icon });
        }

        private static void ApplyStats(Registered w)
        {
            WeaponDefinition def = w.Def;
            // Read on every call, so a pass after a config change uses the new multiplier.
            float k = Plugin.DamageMultiplier.Value;
            // A null spec keeps the base item's damage.
            if (def.Damage != null) SetDamage(w.Shared, "m_damages", w.Damages, def.Damage, k);
            if (def.DamagePerLevel != null) SetDamage(w.Shared, "m_damagesPerLevel", w.DamagesPerLevel, def.DamagePerLevel, k);
            if (def.Kind == WeaponKind.Staff)
                GameFields.Set(GameFields.Get(w.Shared, "m_attack"), "m_attackEitr", w.Eitr * Plugin.EitrCostMultiplier.Value);
            // Uses the definition's multiplier, not a config value: a base of 50 with
            // BlockPowerMultiplier 1.2 gives 60.
            if (def.Kind == WeaponKind.Shield) GameFields.Set(w.Shared, "m_blockPower", w.BlockPower * def.BlockPowerMultiplier);
        }

        /// <summary>Starts from the base item's damage, then writes the catalogue's types × k.</summary>
        private static void SetDamage(object shared, string field, object baseDamage, DamageSpec spec, float k)
        {
            // Restoring the base first means any fields the spec doesn't cover come from the base
            // item each time, not from an earlier pass.
            GameFields.Set(shared, field, baseDamage);
            GameFields.EditStruct(shared, field, d =>
            {
                // All eight types are overwritten, so a type the spec leaves at 0 ends at 0 even
                // if the base had it; Slash 40 with k 1.5 writes 60.
                GameFields.Set(d, "m_blunt", spec.Blunt * k);
                GameFields.Set(d, "m_slash", spec.Slash * k);
                GameFields.Set(d, "m_pierce", spec.Pierce * k);
                GameFields.Set(d, "m_fire", spec.Fire * k);
                GameFields.Set(d, "m_frost", spec.Frost * k);
                GameFields.Set(d, "m_lightning", spec.Lightning * k);
                GameFields.Set(d, "m_poison", spec.Poison * k);
                GameFields.Set(d, "m_spirit", spec.Spirit * k);
            });
        }

        /// <summary>The base item's own recipe ingredients, from the game's ObjectDB.</summary>
        private static RequirementConfig[] BaseRequirements(string basePrefab)
        {
            // With no ObjectDB, or no recipe for the base item, the first match is null; when
            // several match, the first is used.
            Recipe recipe = ObjectDB.instance != null
                ? ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.name == basePrefab)
                : null;
            if (recipe == null)
            {
                Plugin.Log.LogWarning($"Receita de '{basePrefab}' não encontrada; arma sem ingredientes.");
                // The weapon is still registered, just with no ingredients.
                return new RequirementConfig[0];
            }
            // Ingredients whose item is missing are skipped.
            return recipe.m_resources.Where(r => r.m_resItem != null)
                .Select(r => new RequirementConfig(r.m_resItem.name, r.m_amount, r.m_amountPerLevel)).ToArray();
        }
    }
}
