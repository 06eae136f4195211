/*
 * Registers the mod with BepInEx and Jotunn, binds four percentage settings, and wires them to
 * LightScaler. Range and intensity are marked admin-only and synced with the server, while the two
 * flicker reductions stay on each machine. Each setting change calls LightScaler.ApplyAll, which
 * does nothing outside a world, and the first scan runs when Jotunn reports that prefabs are
 * registered. It also adds the status console command and supplies the settings text printed by
 * that command and by the scan log.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace BetterLighting;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(Jotunn.Main.ModGuid)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
[SynchronizationMode(AdminOnlyStrictness.Always)]
public class Plugin : BaseUnityPlugin {
    public const string PluginGuid = "Zenverel.BetterLighting";
    public const string PluginName = "BetterLighting";
    public const string PluginVersion = "1.0.0";

    /// <summary>
    /// Set first in Awake; the log line in ScanPrefabs relies on it.
    /// </summary>
    internal static ManualLogSource Log = null!;

    internal static ConfigEntry<int> PercentLightRangeIncrease = null!;
    internal static ConfigEntry<int> PercentLightIntensityIncrease = null!;
    internal static ConfigEntry<int> PercentFlickerStrengthReduction = null!;
    internal static ConfigEntry<int> PercentFlickerSpeedReduction = null!;

    private void Awake() {
        Log = Logger;

        // Range allows 0 to 200 percent, so its multiplier runs from 1 to 3; the other settings
        // stop at 100.
        PercentLightRangeIncrease = Config.Bind("Lights", "PercentLightRangeIncrease", 50,
            Describe("How much farther placed lights reach. Pieces from the hammer's Crafting tab keep their vanilla glow/brightness. [Synced with Server]",
                new AcceptableValueRange<int>(0, 200), synced: true, order: 4));

        PercentLightIntensityIncrease = Config.Bind("Lights", "PercentLightIntensityIncrease", 10,
            Describe("How much brighter placed lights shine. [Synced with Server]",
                new AcceptableValueRange<int>(0, 100), synced: true, order: 3));

        PercentFlickerStrengthReduction = Config.Bind("Flicker", "PercentFlickerStrengthReduction", 25,
            Describe("How much less placed lights flicker and sway. [Not synced with Server]",
                new AcceptableValueRange<int>(0, 100), synced: false, order: 2));

        PercentFlickerSpeedReduction = Config.Bind("Flicker", "PercentFlickerSpeedReduction", 25,
            Describe("How much slower placed lights flicker. [Not synced with Server]",
                new AcceptableValueRange<int>(0, 100), synced: false, order: 1));

        // Each handler reapplies everything from the stored originals, so changing any one setting
        // updates prefabs and loaded pieces.
        PercentLightRangeIncrease.SettingChanged += (_, _) => LightScaler.ApplyAll();
        PercentLightIntensityIncrease.SettingChanged += (_, _) => LightScaler.ApplyAll();
        PercentFlickerStrengthReduction.SettingChanged += (_, _) => LightScaler.ApplyAll();
        PercentFlickerSpeedReduction.SettingChanged += (_, _) => LightScaler.ApplyAll();

        // ScanPrefabs reads ZNetScene.instance, so it is hooked to prefab registration rather than
        // called from Awake.
        PrefabManager.OnPrefabsRegistered += LightScaler.ScanPrefabs;
        CommandManager.Instance.AddConsoleCommand(new StatusCommand());
    }

    /// <summary>Attaches the admin-only and display-order attributes configuration managers read.</summary>
    private static ConfigDescription Describe(string description, AcceptableValueBase range, bool synced, int order)
    {
        // synced doubles as IsAdminOnly, so only the two server-synced settings are flagged
        // admin-only.
        return new ConfigDescription(description, range,
            new ConfigurationManagerAttributes { IsAdminOnly = synced, Order = order });
    }

    internal static string GetSettingsSummary() =>
        $"range +{PercentLightRangeIncrease.Value}%, intensity +{PercentLightIntensityIncrease.Value}%, " +
        $"flicker strength -{PercentFlickerStrengthReduction.Value}%, flicker speed -{PercentFlickerSpeedReduction.Value}%";

    /// <summary>
    /// With no ZNet instance, local values are in use. A server reports itself, and a client
    /// reports that range and intensity come from the host while flicker stays local.
    /// </summary>
    internal static string GetSettingsSource() {
        ZNet znet = ZNet.instance;
        if (znet == null)
            return "local config";
        return znet.IsServer()
            ? "this machine (host/solo)"
            : "range and intensity synced from host";
    }
}
