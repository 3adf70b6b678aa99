// Stand-in for BepInEx's plugin side: BaseUnityPlugin (Config, Logger), the plugin attributes, PluginInfo,
// Paths, UnityInput (the engine's shared key state), ManualLogSource (console + Lines) and the
// Chainloader that the host uses to load a plugin.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Like BepInEx: the [BepInPlugin] names the log source and the config file <GUID>.cfg.
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            System.Version.TryParse(Version, out System.Version v);
            this.Version = v;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public class PluginInfo
    {
        public PluginInfo(BaseUnityPlugin instance, BepInPlugin metadata)
        {
            Instance = instance;
            Metadata = metadata;
        }

        public BaseUnityPlugin Instance { get; internal set; }
        public BepInPlugin Metadata { get; }
    }

    public static class Paths
    {
        // The folder of <GUID>.cfg files; the host sets it.
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public interface IInputSystem
    {
        bool GetKey(KeyCode key);
    }

    public static class UnityInput
    {
        public static IInputSystem Current { get; } = new KeyState();

        private sealed class KeyState : IInputSystem
        {
            public bool GetKey(KeyCode key) => Keys.IsHeld(key);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // As BepInEx does: listed under its GUID, then added to a GameObject (Awake now, Start next frame).
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
            PluginInfo info = new PluginInfo(null, meta);
            PluginInfos[meta.GUID] = info;
            info.Instance = new GameObject(meta.Name, pluginType).GetComponent<BaseUnityPlugin>();
            return info.Instance;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        // Every line logged, for the host and tests to read (and clear).
        public static readonly List<string> Lines = new List<string>();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }
        public void LogDebug(object data) => Write("Debug  ", data);
        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);

        private void Write(string level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}
