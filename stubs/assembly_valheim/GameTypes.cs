// Stand-in for the game's own assembly (assembly_valheim.dll): the game's types that the plug-in
// names, as plain data with only the fields some caller reads or writes. Item, attack and effect
// data are [Serializable] classes, so Instantiate copies them with their prefab.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Only Frost is declared in this enum; the game's own HitData.DamageType also names the physical
/// and the other elemental damage types, so nothing compiled against this stub can refer to them.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_blockPower;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_attackStatusEffect;
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_blockEffect = new EffectList();
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
        }
    }
}

[Serializable]
public class Attack
{
    public float m_attackEitr;
    public float m_drawDurationMin;
    public float m_projectileAccuracy;
    public float m_projectileAccuracyMin;
    public GameObject m_attackProjectile;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_trailStartEffect = new EffectList();
}

public class HitData
{
    public enum DamageType { Frost = 64 }

    /// <summary>
    /// The game's own modifier enum has more values than these three, such as Immune and
    /// VeryResistant.
    /// </summary>
    public enum DamageModifier { Normal, Resistant, Weak }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;
    }
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
        public bool m_scale;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
}

public class SE_Stats : StatusEffect
{
    public float m_staminaRegenMultiplier = 1f;
}

public class ZNetView : MonoBehaviour { }
public class Character : MonoBehaviour { }
public class MeleeWeaponTrail : MonoBehaviour { }
public class ItemStyle : MonoBehaviour { }
public class CraftingStation : MonoBehaviour { }

public class Projectile : MonoBehaviour
{
    public GameObject m_visual;
    public EffectList m_hitEffects = new EffectList();
    public GameObject m_spawnOnHit;
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
}
