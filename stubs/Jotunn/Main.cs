// Stand-in for the Jotunn modding library: its GUID, the attribute that declares network
// compatibility, and the configuration types the plug-in names.
using System;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Extensions
{
    /// <summary>Holds the namespace that the plug-in imports; none of its helpers is called.</summary>
    public static class ObjectExtensions
    {
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Minor }

    /// <summary>Only holds its values: checking versions between client and server is Jotunn's own work.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceMod;
            EnforceSameVersion = enforceVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Configs
{
    /// <summary>Tags a config entry; admin-only entries take the server's value on sync.</summary>
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }

    /// <summary>The game's crafting station prefab names.</summary>
    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
        public const string Forge = "forge";
        public const string BlackForge = "blackforge";
        public const string GaldrTable = "piece_magetable";
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel = 0)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
        }

        public string Item { get; }
        public int Amount { get; }
        public int AmountPerLevel { get; }
    }

    public class ItemConfig
    {
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
}
