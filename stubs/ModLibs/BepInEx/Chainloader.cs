// Stand-in for BepInEx.Bootstrap: the chainloader that starts plug-ins on the manager object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Starts plug-ins as BepInEx does: every BaseUnityPlugin with [BepInPlugin] in the given assemblies and
    /// in the stand-in libraries, dependencies first, on one kept object; a plug-in whose hard dependency is
    /// missing is skipped (and logged).
    /// </summary>
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();

        public static GameObject ManagerObject;

        /// <summary>
        /// BepInEx's Chainloader.Start takes no assemblies and scans the plug-in folder. This one
        /// searches only the given assemblies and its own.
        /// </summary>
        public static void Start(params Assembly[] assemblies)
        {
            PluginInfos.Clear();
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            var plugins = assemblies.Append(typeof(Chainloader).Assembly).Distinct()
                .SelectMany(a => a.GetTypes())
                .Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var failed = new HashSet<string>();
            foreach (string guid in plugins.Keys.ToList()) Load(guid, plugins, failed);
        }

        private static bool Load(string guid, Dictionary<string, Type> plugins, HashSet<string> failed)
        {
            if (PluginInfos.ContainsKey(guid)) return true;
            if (failed.Contains(guid) || !plugins.TryGetValue(guid, out Type type)) return false;
            failed.Add(guid);
            foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
            {
                bool hard = (dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0;
                if (!Load(dependency.DependencyGUID, plugins, failed) && hard)
                {
                    Log.LogError($"Could not load [{guid}] because it has a missing dependency: {dependency.DependencyGUID}");
                    return false;
                }
            }
            failed.Remove(guid);
            Log.LogInfo($"Loading [{type.GetCustomAttribute<BepInPlugin>().Name} {type.GetCustomAttribute<BepInPlugin>().Version}]");
            var plugin = (BaseUnityPlugin)typeof(GameObject).GetMethods()
                .First(m => m.Name == nameof(GameObject.AddComponent) && m.IsGenericMethodDefinition)
                .MakeGenericMethod(type).Invoke(ManagerObject, null);
            PluginInfos[guid] = plugin.Info;
            return true;
        }
    }
}
