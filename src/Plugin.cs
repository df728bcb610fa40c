/*
 * Entry point loaded by BepInEx: Awake stores the logger and config in statics, binds settings,
 * registers translations and hooks Jotunn events. Weapons are built once, when vanilla prefabs
 * become available. The admin-only balance multipliers rebuild stats when they change or when the
 * server's config arrives. The three shield settings refit every shield kit at once.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;

namespace WhisperArsenal;

/// <summary>
/// Jotunn must load first, and peers must run this mod with matching major and minor versions.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(Jotunn.Main.ModGuid)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.telrodex.whisperarsenal";
    public const string PluginName = "WhisperArsenal";
    public const string PluginVersion = "1.22.0";

    /// <summary>
    /// Static so components and other classes can reach the logger and settings; they stay null
    /// until Awake runs, which is why WAShieldFit checks them.
    /// </summary>
    internal static ManualLogSource Log;
    internal static ConfigFile Cfg;

    internal static ConfigEntry<float> DamageMultiplier;
    internal static ConfigEntry<float> EitrCostMultiplier;
    internal static ConfigEntry<bool> EnableTint;
    internal static ConfigEntry<bool> EnableElementFx;
    internal static ConfigEntry<bool> EnableElementLight;
    internal static ConfigEntry<float> ShieldOffset;
    internal static ConfigEntry<bool> ShieldFlip;
    internal static ConfigEntry<float> ShieldSize;

    private void Awake()
    {
        Log = Logger;
        Cfg = Config;

        BindConfig();
        Translations.Register();

        // Custom prefabs must wait until vanilla ones load before being cloned.
        PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;

        // Reapply stats when the server's config is synchronized.
        SynchronizationManager.OnConfigurationSynchronized += (s, args) => WeaponFactory.ReapplyAll();

        Log.LogInfo($"{PluginName} {PluginVersion} carregado.");
    }

    private void BindConfig()
    {
        // One attribute object marks both balance settings as admin-only, so Jotunn syncs them
        // from the server and only admins may change them; values are clamped to 0.1–5.
        ConfigurationManagerAttributes adminOnly = new ConfigurationManagerAttributes { IsAdminOnly = true };
        DamageMultiplier = Config.Bind("Balanceamento", "MultiplicadorDeDano", 1f,
            new ConfigDescription("Multiplica o dano de todas as armas do Whisper Arsenal.", new AcceptableValueRange<float>(0.1f, 5f), adminOnly));
        EitrCostMultiplier = Config.Bind("Balanceamento", "MultiplicadorDeCustoEitr", 1f,
            new ConfigDescription("Multiplica o custo de eitr dos cajados.", new AcceptableValueRange<float>(0.1f, 5f), adminOnly));
        // The three visual toggles get no change handler, so a new value only matters where it is
        // next read.
        EnableTint = Config.Bind("Visual", "CoresPersonalizadas", true,
            new ConfigDescription("Recolore modelos e ícones das armas para diferenciá-las das vanilla. Requer reiniciar o jogo."));
        EnableElementFx = Config.Bind("Visual", "EfeitosElementais", true,
            new ConfigDescription("Partículas de acordo com o elemento da arma (gelo, raio, espírito, veneno, fogo). Requer reiniciar o jogo."));
        EnableElementLight = Config.Bind("Visual", "LuzElemental", true,
            new ConfigDescription("Luz fraca na cor do elemento em volta da arma. Requer reiniciar o jogo."));

        // Added to BackOffset in WAShieldFit.Apply: with BackOffset 0.02, offset 0.1, half
        // thickness 0.05 and scale 1, the shield sits 0.17 m along the face direction.
        ShieldOffset = Config.Bind("Visual", "EscudoAfastamento", 0f,
            new ConfigDescription("Empurra os escudos do mod para a frente (+) ou para o braço (−), em metros. Vale na hora.",
                new AcceptableValueRange<float>(-0.3f, 0.3f)));
        ShieldFlip = Config.Bind("Visual", "EscudoVirar", false,
            new ConfigDescription("Vira os escudos do mod ao contrário (use se a parte de trás aparecer para fora). Vale na hora."));
        ShieldSize = Config.Bind("Visual", "EscudoTamanho", 1f,
            new ConfigDescription("Tamanho dos escudos do mod (1 = mesmo diâmetro do escudo vanilla de base). Vale na hora.",
                new AcceptableValueRange<float>(0.5f, 1.5f)));
        // ApplyAll finds kits on prefabs as well as live objects, so a change shows at once on
        // worn shields and on later spawns.
        ShieldSize.SettingChanged += (s, e) => WAShieldFit.ApplyAll();
        ShieldOffset.SettingChanged += (s, e) => WAShieldFit.ApplyAll();
        ShieldFlip.SettingChanged += (s, e) => WAShieldFit.ApplyAll();

        DamageMultiplier.SettingChanged += (s, e) => WeaponFactory.ReapplyAll();
        EitrCostMultiplier.SettingChanged += (s, e) => WeaponFactory.ReapplyAll();
    }

    private void OnVanillaPrefabsAvailable()
    {
        WeaponFactory.RegisterAll();
        // Unsubscribing here keeps RegisterAll to a single run even if the event is raised again.
        PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
    }
}
