// Stand-in for BepInEx's plugin side: the attributes, BaseUnityPlugin, Paths, PluginInfo and the
// Chainloader, which creates each plugin on its own GameObject. Not BepInEx's code.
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
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string guid) { }
    }

    /// <summary>Folders of the game the host names: config is BepInEx/config under it.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
        public static void SetGameRoot(string path) => GameRootPath = Path.GetFullPath(path);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(metadata.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Creates each plugin, in the order given, on a GameObject of its own.</summary>
        public static void Load(params Type[] plugins)
        {
            foreach (var type in plugins)
            {
                var info = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>() };
                PluginInfos[info.Metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)new GameObject(info.Metadata.Name).AddComponent(type);
            }
        }
    }
}
