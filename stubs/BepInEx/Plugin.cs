// Stand-in for BepInEx 5's plug-in side: the [BepInPlugin] attribute, the BaseUnityPlugin base class that hands a
// plug-in its log source and config file, and the game paths. It does not find, order or load plug-ins (the host
// creates the plug-in component itself), and has no chainloader, PluginInfo or dependency attributes.
// Also carries HarmonyX's Harmony.UnpatchSelf, which the plain Lib.Harmony package lacks.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace BepInEx
{
    // Identifies a plug-in; BaseUnityPlugin reads it to name the log source and the config file.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // Read from the subclass, as BepInEx does, so Logger and Config exist before Awake runs.
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        // The host sets this from its --game option; without one the working directory stands in for the game folder.
        public static string GameRootPath { get; set; } = Environment.CurrentDirectory;

        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // HarmonyX's UnpatchSelf removes only the patches made under this instance's id; UnpatchAll()
        // with no id would strip every mod's patches.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
