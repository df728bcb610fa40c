using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

// The plug-in keeps static state, so the tests share one start and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WhisperArsenal.Tests
{
    /// <summary>Starts the plug-in once, as its hosts do: the game's items, the chainloader, then Jotunn's announcement.</summary>
    internal static class Host
    {
        private static readonly Lazy<(BaseUnityPlugin plugin, string log)> Started = new Lazy<(BaseUnityPlugin, string)>(() =>
        {
            // Each run starts from the defaults.
            string config = Path.Combine(Paths.ConfigPath, WhisperArsenal.Plugin.PluginGuid + ".cfg");
            if (File.Exists(config)) File.Delete(config);
            BaseUnityPlugin plugin = null;
            string log = Log(() =>
            {
                GameData.LoadItems();
                plugin = Chainloader.LoadPlugins(typeof(WhisperArsenal.Plugin).Assembly).Single();
                PrefabManager.AnnounceVanillaPrefabs();
            });
            return (plugin, log);
        });

        public static BaseUnityPlugin Plugin => Started.Value.plugin;
        public static string StartLog => Started.Value.log;

        public static GameObject Prefab(string name)
        {
            _ = Started.Value;
            return PrefabManager.Instance.GetPrefab(name);
        }

        public static ItemDrop.ItemData.SharedData Shared(string name) => Prefab(name).GetComponent<ItemDrop>().m_itemData.m_shared;

        public static GameObject Spawn(string name, Transform parent = null) => UnityEngine.Object.Instantiate(Prefab(name), parent);

        /// <summary>What the action writes to the console, where the plug-in's log goes.</summary>
        public static string Log(Action action)
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }

        public static void Destroy(GameObject go)
        {
            UnityEngine.Object.Destroy(go);
            Engine.RunFrame(0f);
        }
    }
}
