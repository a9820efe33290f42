// Stand-in for BepInEx: the plug-in base class, its attributes, plug-in info and paths.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>The base of every plug-in: its logger, its config file (named after the GUID) and its info.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ManualLogSource _logger;
        private ConfigFile _config;
        private PluginInfo _info;

        public ManualLogSource Logger => _logger ??= new ManualLogSource(Info.Metadata?.Name ?? GetType().Name);

        public ConfigFile Config => _config ??= new ConfigFile(
            Path.Combine(Paths.ConfigPath, (Info.Metadata?.GUID ?? GetType().FullName) + ".cfg"), false, Info.Metadata);

        public PluginInfo Info => _info ??= new PluginInfo
        {
            Metadata = GetType().GetCustomAttribute<BepInPlugin>(),
            Location = GetType().Assembly.Location,
            Instance = this,
        };
    }

    /// <summary>What BepInEx knows of a loaded plug-in.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public string Location;
        public BaseUnityPlugin Instance;
    }

    /// <summary>The plug-in's GUID, name and dotted numeric version.</summary>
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
            this.Version = System.Version.Parse(Version);
        }
    }

    /// <summary>Another plug-in this one needs (hard) or loads after when present (soft).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    /// <summary>The game executable the plug-in is meant for.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }

        public BepInProcess(string ProcessName) => this.ProcessName = ProcessName;
    }

    /// <summary>BepInEx's folders: the root (default: BepInEx under the current directory) and its config folder.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}
