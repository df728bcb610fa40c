// Stand-in for the Jotunn modding library: the entities a plug-in hands to the managers.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>One plug-in's texts, by language and token.</summary>
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> _texts = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(ref string language, Dictionary<string, string> translations)
        {
            if (!_texts.TryGetValue(language, out Dictionary<string, string> texts)) _texts[language] = texts = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> t in translations) texts[t.Key] = t.Value;
        }

        /// <summary>The text of a token (without '$') in a language, or null.</summary>
        public string GetTranslation(string language, string token) =>
            _texts.TryGetValue(language, out Dictionary<string, string> texts) && texts.TryGetValue(token, out string text) ? text : null;
    }

    public class CustomStatusEffect
    {
        /// <summary>
        /// fixReference is ignored here; in Jotunn, true makes it resolve mock references at
        /// runtime.
        /// </summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }

        public StatusEffect StatusEffect { get; }
    }

    /// <summary>An item prefab and the recipe built from its config.</summary>
    public class CustomItem
    {
        private static readonly ManualLogSource Log = new ManualLogSource("Jotunn");

        /// <summary>
        /// fixReference is ignored here as well.
        /// </summary>
        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab.GetComponent<ItemDrop>();
            Recipe = ScriptableObject.CreateInstance<Recipe>();
            Recipe.name = "Recipe_" + itemPrefab.name;
            Recipe.m_item = ItemDrop;
            Recipe.m_craftingStation = Resources.FindObjectsOfTypeAll<CraftingStation>().FirstOrDefault(s => s.name == itemConfig.CraftingStation);
            Recipe.m_minStationLevel = itemConfig.MinStationLevel;
            var resources = new List<Piece.Requirement>();
            foreach (RequirementConfig r in itemConfig.Requirements)
            {
                ItemDrop res = ObjectDB.instance?.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>();
                if (res == null) Log.LogWarning($"Recipe of {itemPrefab.name}: item '{r.Item}' does not exist.");
                else resources.Add(new Piece.Requirement { m_resItem = res, m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel });
            }
            Recipe.m_resources = resources.ToArray();
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public Recipe Recipe { get; }
    }
}
