// Stand-in for BepInEx's plug-in base, metadata, paths and the chainloader that starts plug-ins.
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
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version parsed) ? parsed : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        public PluginInfo(BepInPlugin metadata) => Metadata = metadata;
        public BepInPlugin Metadata { get; }
    }

    public static class Paths
    {
        // Stand-in: settable so tests and the example can point it at their own folder.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().Name + " has no [BepInPlugin].");
            Info = new PluginInfo(metadata);
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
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
        // Starts every [BepInPlugin] type of the assemblies on its own persistent GameObject; one that fails is logged and skipped.
        public static IReadOnlyList<BaseUnityPlugin> LoadPlugins(params Assembly[] assemblies)
        {
            var log = new ManualLogSource("BepInEx");
            var plugins = new List<BaseUnityPlugin>();
            // Plug-ins are taken straight from the given assemblies in type order. BepInEx instead
            // scans its plug-in folder, orders plug-ins by their declared dependencies, and adds
            // them all to one shared manager object.
            foreach (Type type in assemblies.SelectMany(LoadableTypes))
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null || !type.IsClass || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                    continue;
                log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                GameObject go = null;
                try
                {
                    go = new GameObject(metadata.GUID);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    plugins.Add((BaseUnityPlugin)go.AddComponent(type));
                }
                catch (Exception e)
                {
                    log.LogError($"Error loading [{metadata.Name} {metadata.Version}]: {(e as TargetInvocationException)?.InnerException ?? e}");
                    if (go != null)
                        UnityEngine.Object.Destroy(go);
                }
            }
            return plugins;
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }
    }
}
