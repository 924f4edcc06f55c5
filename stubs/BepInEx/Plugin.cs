// Stand-in for the BepInEx loader: the plug-in attributes, BaseUnityPlugin, PluginInfo, Paths and the
// Chainloader that starts plug-ins the way the loader does (one manager GameObject, AddComponent of
// each [BepInPlugin] type, its info registered first).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    /// <summary>
    /// This PluginInfo carries only Instance. The loader's PluginInfo also holds the plug-in's
    /// Metadata and Location.
    /// </summary>
    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("A plug-in class needs a [BepInPlugin] attribute.");
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info)
                ? info
                : new PluginInfo();
            Info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads every [BepInPlugin] type of the given assemblies onto one manager object.</summary>
        public static GameObject Start(string configPath, params string[] pluginAssemblyPaths)
        {
            Paths.ConfigPath = configPath;
            Directory.CreateDirectory(configPath);
            PluginInfos.Clear();
            var types = new List<Type>();
            foreach (string path in pluginAssemblyPaths)
            {
                Assembly assembly = Assembly.LoadFrom(path);
                foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null)
                        continue;
                    PluginInfos[metadata.GUID] = new PluginInfo();
                    types.Add(type);
                }
            }

            ManagerObject = new GameObject("BepInEx_Manager");
            // Plug-ins are added in the order their types were found, with no sorting by
            // [BepInDependency] as the loader does.
            foreach (Type type in types)
            {
                Logger.CreateLogSource("BepInEx").LogInfo("Loading [" + type.GetCustomAttribute<BepInPlugin>().Name + "]");
                ManagerObject.AddComponent(type);
            }

            return ManagerObject;
        }
    }
}
