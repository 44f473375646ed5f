// Stand-in for the BepInEx mod loader: plugin attributes, BaseUnityPlugin, Paths and the
// Chainloader that finds, orders and starts the plugins on one manager object.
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
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public BepInPlugin Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(Info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        public static GameObject ManagerObject { get; private set; }

        /// <summary>The started plugins, in load order.</summary>
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();

        /// <summary>
        /// Loads every assembly in the folder, orders the plugins found by GUID and then by their
        /// dependencies, and adds each to the manager object; one whose hard dependency is missing
        /// is logged and skipped.
        /// </summary>
        public static void Start(string pluginFolder)
        {
            var types = new SortedDictionary<string, Type>(StringComparer.Ordinal);
            foreach (var file in Directory.GetFiles(pluginFolder, "*.dll"))
            {
                foreach (var type in PluginTypes(file))
                {
                    var guid = type.GetCustomAttribute<BepInPlugin>().GUID;
                    // When a GUID is seen twice, the type from the first file found is kept.
                    // BepInEx instead keeps the newest version and logs the others as skipped.
                    if (!types.ContainsKey(guid)) types[guid] = type;
                }
            }
            var ordered = new List<Type>();
            foreach (var type in types.Values) Visit(type, types, ordered, new HashSet<Type>());

            if (!ManagerObject)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            foreach (var type in ordered)
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                // Only the GUID is checked here. BepInEx also checks a dependency's minimum
                // version when one is given, which this stub's attribute cannot carry.
                var missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && Plugins.All(p => p.Info.GUID != d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    log.LogError($"Could not load [{info.Name} {info.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                log.LogInfo($"Loading [{info.Name} {info.Version}]");
                Plugins.Add((BaseUnityPlugin)ManagerObject.AddComponent(type));
            }
        }

        internal static void Reset()
        {
            ManagerObject = null;
            Plugins.Clear();
        }

        private static IEnumerable<Type> PluginTypes(string file)
        {
            Type[] types;
            try
            {
                types = Assembly.Load(AssemblyName.GetAssemblyName(file)).GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                types = exception.Types.Where(t => t != null).ToArray();
            }
            catch (Exception)
            {
                return Enumerable.Empty<Type>();
            }
            return types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null);
        }

        private static void Visit(Type type, SortedDictionary<string, Type> types, List<Type> ordered, HashSet<Type> visiting)
        {
            if (ordered.Contains(type) || !visiting.Add(type)) return;
            foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
            {
                if (types.TryGetValue(dependency.DependencyGUID, out var dependencyType)) Visit(dependencyType, types, ordered, visiting);
            }
            ordered.Add(type);
        }
    }
}
