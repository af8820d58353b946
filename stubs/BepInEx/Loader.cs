// Stand-in for the BepInEx loader: BaseUnityPlugin and its [BepInPlugin] metadata, the list of
// started plug-ins (Chainloader.PluginInfos) and logging (ManualLogSource). Chainloader.Start
// does what the loader does for one plug-in: gives it a Logger and a ConfigFile under
// Paths.ConfigPath, lists it, and creates its behaviour (which runs Awake).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version v) ? v : null;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>Where the plug-ins' .cfg files go; a run chooses it.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Path.GetTempPath(), "bepinex-config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
            Bootstrap.Chainloader.PluginInfos[meta.GUID] = Info;
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Starts one plug-in as the loader does, once; later calls give the same instance.</summary>
        public static T Start<T>() where T : BaseUnityPlugin => (T)Start(typeof(T));

        public static BaseUnityPlugin Start(Type plugin)
        {
            BepInPlugin meta = plugin.GetCustomAttribute<BepInPlugin>();
            if (PluginInfos.TryGetValue(meta.GUID, out PluginInfo known) && known.Instance != null) return known.Instance;
            GameObject manager = new GameObject("BepInEx_Manager");
            return (BaseUnityPlugin)manager.AddComponent(plugin);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        /// <summary>Every line any source wrote, in order, for a run to read.</summary>
        public static readonly List<string> Kept = new List<string>();

        /// <summary>Whether lines are also written to the console.</summary>
        public static bool Echo = true;

        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data;
            lock (Kept) Kept.Add(line);
            if (Echo) System.Console.WriteLine(line);
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
