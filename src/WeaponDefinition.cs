using UnityEngine;

namespace WhisperArsenal
{
    /// <summary>Elemento da arma; None é "sem elemento".</summary>
    public enum Element
    {
        None,
        Frost,
        Fire,
        Lightning,
        Poison,
        Spirit
    }

    public enum WeaponKind
    {
        Staff,
        Sword,
        Bow,
        Crossbow,
        Dagger,
        Shield,
        Mace
    }

    /// <summary>Dano por tipo, como no catálogo.</summary>
    public sealed class DamageSpec
    {
        public float Blunt;
        public float Slash;
        public float Pierce;
        public float Fire;
        public float Frost;
        public float Lightning;
        public float Poison;
        public float Spirit;
    }

    /// <summary>Um ingrediente da receita: quantidade e acréscimo por nível.</summary>
    public sealed class Ingredient
    {
        public readonly string Item;
        public readonly int Amount;
        public readonly int AmountPerLevel;

        public Ingredient(string item, int amount, int amountPerLevel)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
        }
    }

    /// <summary>
    /// Uma arma do catálogo. Os campos que o catálogo não define ficam nos valores padrão abaixo.
    /// </summary>
    public sealed class WeaponDefinition
    {
        public string PrefabName;
        public string BasePrefab;
        public WeaponKind Kind;
        public string NameEnglish;
        public string DescriptionEnglish;
        public string NamePortuguese;
        public string DescriptionPortuguese;

        public string CraftingStation;
        public int MinStationLevel = 1;
        /// <summary>Null: a receita do item base.</summary>
        public Ingredient[] Recipe;

        public DamageSpec Damage;
        public DamageSpec DamagePerLevel;
        /// <summary>0: o custo de eitr do item base.</summary>
        public float EitrCost;
        public float DrawDuration;
        public bool StraightProjectiles;

        public float BlockPowerMultiplier = 1f;
        public HitData.DamageType? ResistType;
        public float StaminaRegenBonus;
        public Element? ElementOverride;

        public Color Tint = Color.white;
        public float Glow;
        public float BladeDarkness;
        public string Model;
        public string Palette = "sword_palette";
        public float AccentMinSaturation = 0.4f;

        public float HandAt;
        public float BladeStartAt;
        public float GripBias = 0.5f;
        public string ReachFrom;
        public float ModelLengthScale = 1f;
        public float ModelWidthScale = 1f;
        public float ModelThicknessScale;
        public bool FloatingPieces;
        public bool BowFlip;
        public float ShieldScale = 1f;
        public float ShieldRoll;

        /// <summary>O elemento forçado, senão o tipo elemental presente no dano, senão None.</summary>
        public Element Element
        {
            get
            {
                if (ElementOverride.HasValue) return ElementOverride.Value;
                if (Damage == null) return Element.None;
                if (Damage.Frost > 0f) return Element.Frost;
                if (Damage.Fire > 0f) return Element.Fire;
                if (Damage.Lightning > 0f) return Element.Lightning;
                if (Damage.Poison > 0f) return Element.Poison;
                return Damage.Spirit > 0f ? Element.Spirit : Element.None;
            }
        }

        public string NameToken => "$" + PrefabName.ToLowerInvariant();
        public string DescriptionToken => NameToken + "_desc";
    }
}
