// The start: does the hosts' part and no more. The game loads its items, BepInEx's chainloader adds
// the plug-in (config in ./BepInEx/config), Jotunn announces the vanilla prefabs; then it prints each
// registered weapon, applies a server sync, and runs a few frames of one spawned weapon.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using WhisperArsenal;

// Loads the game's items, lets the chainloader load the plug-in and has the vanilla prefabs
// announced, then checks the outcome only through tables the game and Jotunn keep: ObjectDB
// recipes, the prefab manager and the localization. Only each weapon's element comes from the
// plug-in's own catalogue. A missing piece, such as an item with no catalogue entry or a sword
// without a flicker light, ends the run with an exception from First or Single.
GameData.LoadItems();
// Single throws unless the assembly yields exactly one plug-in.
BaseUnityPlugin plugin = Chainloader.LoadPlugins(typeof(WeaponCatalog).Assembly).Single();
PrefabManager.AnnounceVanillaPrefabs();

CustomLocalization texts = LocalizationManager.Instance.GetLocalization();
// Lists only the non-zero types in a fixed order, with at most two decimals: slash 42 and fire
// 12.5 with all else zero print as "slash 42 fire 12.5", and an all-zero value prints nothing.
static string Damage(HitData.DamageTypes d) =>
    string.Join(" ", new[] { ("blunt", d.m_blunt), ("slash", d.m_slash), ("pierce", d.m_pierce), ("fire", d.m_fire), ("frost", d.m_frost),
        ("lightning", d.m_lightning), ("poison", d.m_poison), ("spirit", d.m_spirit) }.Where(t => t.Item2 != 0f).Select(t => $"{t.Item1} {t.Item2:0.##}"));

// A weapon is recognised by the WA_ prefix on its recipe's item, so an item registered without a
// recipe is not listed.
List<Recipe> weapons = ObjectDB.instance.m_recipes.Where(r => r.m_item.name.StartsWith("WA_")).ToList();
Console.WriteLine($"\n{weapons.Count} weapons registered:");
foreach (Recipe recipe in weapons)
{
    ItemDrop item = recipe.m_item;
    ItemDrop.ItemData.SharedData s = item.m_itemData.m_shared;
    // Names are tokens with a leading '$'; the localization is keyed without it, and a token with
    // no text prints as empty quotes.
    string token = s.m_name.TrimStart('$');
    // A child named WA_Model or a mesh named WA_..., inactive parts included, counts as an own
    // model.
    bool own = item.GetComponentsInChildren<Transform>(true).Any(t => t.name == "WA_Model")
        || item.GetComponentsInChildren<MeshFilter>(true).Any(f => f.sharedMesh != null && f.sharedMesh.name.StartsWith("WA_"));
    Console.WriteLine($"{item.name}: \"{texts.GetTranslation("English", token)}\" / \"{texts.GetTranslation("Portuguese_Brazilian", token)}\"");
    // First throws when a WA_ item has no catalogue entry with the same prefab name.
    Console.WriteLine($"  element {WeaponCatalog.All.First(d => d.PrefabName == item.name).Element}; damage {Damage(s.m_damages)}; per level {Damage(s.m_damagesPerLevel)}");
    Console.WriteLine($"  recipe at {recipe.m_craftingStation.name} {recipe.m_minStationLevel}: " +
        string.Join(", ", recipe.m_resources.Select(r => $"{r.m_resItem.name} {r.m_amount} (+{r.m_amountPerLevel}/level)")));
    Console.WriteLine($"  status on hit: {(s.m_attackStatusEffect != null ? s.m_attackStatusEffect.name : "none")}; own model: {(own ? "yes" : "no")}");
}

// Read once, so printing it after each sync shows whether the weapon was restatted in place.
ItemDrop.ItemData.SharedData northwind = PrefabManager.Instance.GetPrefab("WA_SwordNorthwind").GetComponent<ItemDrop>().m_itemData.m_shared;
// Kept boxed so the second sync writes back the exact value the file held.
object local = plugin.Config.First(e => e.Key.Key == "MultiplicadorDeDano").Value.BoxedValue;
SynchronizationManager.ApplyServerConfig(plugin.Config, new Dictionary<string, object> { ["MultiplicadorDeDano"] = 2f });
Console.WriteLine($"\nServer sync MultiplicadorDeDano 2: WA_SwordNorthwind {Damage(northwind.m_damages)}");
SynchronizationManager.ApplyServerConfig(plugin.Config, new Dictionary<string, object> { ["MultiplicadorDeDano"] = local });
Console.WriteLine($"Back to {local}: WA_SwordNorthwind {Damage(northwind.m_damages)}");

// A player swings a spawned fire sword; the engine runs its behaviours frame by frame.
var player = new GameObject("Player");
player.AddComponent<Character>();
GameObject sword = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("WA_SwordForgeheart"), player.transform);
Light light = sword.GetComponentsInChildren<WAFlicker>().First().GetComponent<Light>();
ParticleSystem[] systems = sword.GetComponentsInChildren<ParticleSystem>();
WASwingTrail swing = sword.GetComponentsInChildren<WASwingTrail>().First();
Console.WriteLine($"\nSpawned {sword.name} in {player.name}'s hand:");
// Frames 1 to 3 turn the sword to -40, -80 and -120 degrees about z, and frames 4 to 6 leave it at
// -120; each frame advances the engine by 1/30 s.
for (int frame = 1; frame <= 6; frame++)
{
    // Three frames of a swing, then the sword rests.
    if (frame <= 3) sword.transform.localRotation = Quaternion.Euler(0f, 0f, -40f * frame);
    Engine.RunFrame(1f / 30f);
    // Looked up each frame by name over every loaded renderer, inactive ones too; a missing or
    // disabled trail prints as hidden.
    MeshRenderer trail = Resources.FindObjectsOfTypeAll<MeshRenderer>().FirstOrDefault(r => r.name == "WA_SwingTrailMesh");
    // Only the first emitter's constant rate is shown.
    Console.WriteLine($"  frame {frame}: light {light.intensity:F2}, particles playing {systems.Count(p => p.isPlaying)}/{systems.Length}, " +
        $"swing trail {(trail != null && trail.enabled ? "shown" : "hidden")}, swing emission {swing.Emitters[0].emission.rateOverTime.constant:F0}/s");
}
