using Jotunn.Entities;

namespace BetterLighting;

/// <summary>Console command: "betterlighting", shows the current values and how many lights were changed.</summary>
internal class StatusCommand : ConsoleCommand {
    public override string Name => "betterlighting";

    public override string Help => "Show BetterLighting values in effect and how many lights it changed";

    public override void Run(string[] args, Terminal context) {
        // Without a terminal there is nowhere to write the output, so nothing is done.
        if (context == null) return;

        context.AddString($"{Plugin.PluginName} {Plugin.PluginVersion}");
        context.AddString($"Settings ({Plugin.GetSettingsSource()}): {Plugin.GetSettingsSummary()}");
        // Reports "Not in a world." when no scene is loaded.
        context.AddString(LightScaler.GetStatus());
    }
}
