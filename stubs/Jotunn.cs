// Small replacement for the Jötunn modding library: its prefab event and console commands; syncing settings over the game's network is not rebuilt.
using System;
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn {
    public static class Main {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils {
    public enum CompatibilityLevel { EveryoneMustHaveMod }

    public enum VersionStrictness { Minor }

    public enum AdminOnlyStrictness { Always }

    // These carry the plugin's declarations only: nothing here checks versions or admins over a network.
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizationModeAttribute(AdminOnlyStrictness enforceAdminOnly) : Attribute { }
}

namespace Jotunn.Managers {
    public static class PrefabManager {
        public static event Action OnPrefabsRegistered;

        // The host calls this once all the game's prefabs are in ZNetScene.
        public static void RaisePrefabsRegistered() => OnPrefabsRegistered?.Invoke();
    }

    public class CommandManager {
        public static CommandManager Instance { get; } = new();

        // Keyed by name, where the game's Terminal looks a typed command up.
        internal readonly Dictionary<string, ConsoleCommand> Commands = new();

        public void AddConsoleCommand(ConsoleCommand command) => Commands[command.Name] = command;
    }
}

namespace Jotunn.Entities {
    public abstract class ConsoleCommand {
        public abstract string Name { get; }

        public abstract string Help { get; }

        public abstract void Run(string[] args, Terminal context);
    }
}

// Read by configuration managers; Jötunn ships it in the global namespace.
public class ConfigurationManagerAttributes {
    public bool IsAdminOnly;
    public int Order;
}
