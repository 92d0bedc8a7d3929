// Stand-in for BepInEx, the game's plug-in loader: plug-in attributes, the base class and the
// chainloader's start-up, which here loads the plug-in classes that the host hands it.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public Version Version { get; } = new Version(Version);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags = BepInDependency.DependencyFlags.HardDependency) : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public string DependencyGUID { get; } = DependencyGUID;
        public DependencyFlags Flags { get; } = Flags;
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        /// <summary>The plug-in's DLL.</summary>
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>The chainloader has put the plug-in's info in place before it is created.</summary>
        protected BaseUnityPlugin()
        {
            Info = Bootstrap.Chainloader.PluginInfos[GetType().GetCustomAttribute<BepInPlugin>().GUID];
            Info.Instance = this;
            Logger = Logging.Logger.CreateLogSource(Info.Metadata.Name);
        }

        /// <summary>Held in memory: nothing is written to a .cfg file here.</summary>
        public ConfigFile Config { get; } = new();
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>
        /// What BepInEx does at game start, for the plug-in classes given in load order: each gets
        /// its info, then is added to the manager object, so that its Awake runs.
        /// </summary>
        public static void Start(params Type[] pluginTypes)
        {
            PluginInfos.Clear();
            var manager = new GameObject("BepInEx_Manager");
            foreach (var type in pluginTypes)
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = type.Assembly.Location };
                manager.AddComponent(type);
            }
        }
    }
}
