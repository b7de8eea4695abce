// Plain stand-in for BepInEx (plug-in base, attributes, paths, loader): not BepInEx's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID)
        {
            this.IncompatibilityGUID = IncompatibilityGUID;
        }

        public string IncompatibilityGUID { get; }
    }

    public static class Paths
    {
        public static string ConfigPath
        {
            // Rooted at the process's current directory; BepInEx roots it at its own folder, found
            // at start-up.
            get { return Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"); }
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile m_config;
        private ManualLogSource m_logger;

        // Made on first use, so they are ready when Awake runs.
        public ConfigFile Config
        {
            get
            {
                if (m_config == null)
                {
                    BepInPlugin info = Metadata();
                    m_config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
                }
                return m_config;
            }
        }

        protected ManualLogSource Logger
        {
            get
            {
                if (m_logger == null)
                {
                    m_logger = new ManualLogSource(Metadata().Name);
                }
                return m_logger;
            }
        }

        /// <summary>
        /// A missing attribute only throws here, on first use of Config or Logger; BepInEx throws
        /// already when the plug-in object is constructed.
        /// </summary>
        private BepInPlugin Metadata()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            if (info == null)
            {
                throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
            }
            return info;
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static GameObject s_manager;
        private static readonly ManualLogSource s_log = new ManualLogSource("BepInEx");

        /// <summary>
        /// Holds the plug-in objects themselves; BepInEx also keys its table by GUID but stores
        /// plug-in info records.
        /// </summary>
        public static Dictionary<string, BaseUnityPlugin> PluginInfos { get; } = new Dictionary<string, BaseUnityPlugin>();

        /// <summary>
        /// Loads in the order GetTypes gives, with no dependency sort or dependency check; BepInEx
        /// orders plug-ins by their declared dependencies first.
        /// </summary>
        public static List<BaseUnityPlugin> Load(Assembly assembly)
        {
            foreach (KeyValuePair<string, BaseUnityPlugin> pair in new List<KeyValuePair<string, BaseUnityPlugin>>(PluginInfos))
            {
                if (pair.Value == null)
                {
                    PluginInfos.Remove(pair.Key);
                }
            }
            if (s_manager == null)
            {
                s_manager = new GameObject("BepInEx_Manager");
            }
            var loaded = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes())
            {
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                {
                    continue;
                }
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null)
                {
                    continue;
                }
                if (PluginInfos.ContainsKey(info.GUID))
                {
                    s_log.LogWarning($"Skipping {info.Name} {info.Version}: {info.GUID} is already loaded.");
                    continue;
                }
                string clash = null;
                foreach (BepInIncompatibility inc in type.GetCustomAttributes<BepInIncompatibility>())
                {
                    if (PluginInfos.ContainsKey(inc.IncompatibilityGUID))
                    {
                        clash = inc.IncompatibilityGUID;
                        break;
                    }
                }
                if (clash != null)
                {
                    s_log.LogWarning($"Skipping {info.Name} {info.Version}: it is incompatible with {clash}, which is loaded.");
                    continue;
                }
                var plugin = (BaseUnityPlugin)s_manager.AddComponent(type);
                PluginInfos[info.GUID] = plugin;
                loaded.Add(plugin);
            }
            return loaded;
        }
    }
}

namespace HarmonyLib
{
    // Lib.Harmony 2.4.3 has no UnpatchSelf.
    public static class HarmonyUnpatchExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
