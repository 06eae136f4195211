// Small replacement for the BepInEx mod loader's plugin base, settings and logging; settings live in memory, not in a file.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string guid, string name, string version) : Attribute {
        public string Name { get; } = name;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency(string guid) : Attribute { }

    // A plugin is loaded by adding it to a GameObject, which runs its Awake.
    public abstract class BaseUnityPlugin : MonoBehaviour {
        protected BaseUnityPlugin() => Logger = new(GetType().GetCustomAttribute<BepInPlugin>().Name);

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; } = new();
    }
}

namespace BepInEx.Logging {
    public class ManualLogSource(string sourceName) {
        /// <summary>
        /// In this stub LogInfo writes straight to the console, while BepInEx hands each message to
        /// its registered log listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration {
    public class ConfigFile {
        private readonly Dictionary<(string, string), object> entries = new();

        // Binding the same section and key again returns the entry bound first, with its value.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) {
            if (!entries.TryGetValue((section, key), out object entry))
                entries[(section, key)] = entry = new ConfigEntry<T>(defaultValue, configDescription?.AcceptableValues);
            return (ConfigEntry<T>)entry;
        }
    }

    public class ConfigEntry<T>(T defaultValue, AcceptableValueBase acceptableValues) {
        private T value = defaultValue;

        public event EventHandler SettingChanged;

        public T Value {
            get => value;
            set {
                T accepted = acceptableValues == null ? value : (T)acceptableValues.Clamp(value);
                if (Equals(accepted, this.value)) return;
                this.value = accepted;
                // In this stub only the entry's own event is raised, while BepInEx also raises its
                // ConfigFile's SettingChanged and can save the file.
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues, params object[] tags) {
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable {
        public override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }
}
