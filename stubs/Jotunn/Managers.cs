// Stand-in for the Jotunn modding library: the managers a plug-in registers with, and the two host
// calls that raise Jotunn's events (vanilla prefabs available, configuration synchronized).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private GameObject _container;

        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Host call: the game's prefabs are loaded.</summary>
        public static void AnnounceVanillaPrefabs() => OnVanillaPrefabsAvailable?.Invoke();

        public void AddPrefab(GameObject prefab) => _prefabs[prefab.name] = prefab;

        /// <summary>A copy of the base under an inactive container, so it never runs, named <paramref name="name"/>.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (_container == null)
            {
                _container = new GameObject("_JotunnPrefabContainer");
                _container.SetActive(false);
                Object.DontDestroyOnLoad(_container);
            }
            GameObject clone = Object.Instantiate(baseObject, _container.transform);
            clone.name = name;
            return clone;
        }

        /// <summary>A registered prefab, else the game's.</summary>
        public GameObject GetPrefab(string name) =>
            _prefabs.TryGetValue(name, out GameObject prefab) && prefab != null ? prefab : ObjectDB.instance?.GetItemPrefab(name);
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>Puts the item and its recipe into the game's ObjectDB.</summary>
        public bool AddItem(CustomItem customItem)
        {
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            ObjectDB.instance.m_recipes.Add(customItem.Recipe);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            ObjectDB.instance.m_StatusEffects.Add(customStatusEffect.StatusEffect);
            return true;
        }
    }

    public class LocalizationManager
    {
        private readonly CustomLocalization _localization = new CustomLocalization();

        public static LocalizationManager Instance { get; } = new LocalizationManager();

        public CustomLocalization GetLocalization() => _localization;
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
    }

    public class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>
        /// Host call, as the server's values arrive: sets the admin-only entries of the file that
        /// <paramref name="serverValues"/> names by key, then raises OnConfigurationSynchronized.
        /// </summary>
        public static void ApplyServerConfig(ConfigFile config, IDictionary<string, object> serverValues)
        {
            foreach (ConfigEntryBase entry in config.Select(pair => pair.Value))
            {
                bool adminOnly = entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly == true);
                if (adminOnly && serverValues.TryGetValue(entry.Definition.Key, out object value))
                    entry.BoxedValue = Convert.ChangeType(value, entry.SettingType, CultureInfo.InvariantCulture);
            }
            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs());
        }
    }
}
