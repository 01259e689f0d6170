// Stand-in (working replacement) for BepInEx's plug-in base class and the loader's paths.
// The loader sets Paths before it adds the plug-in component; the constructor then gives the
// plug-in its Logger, its Config (<game folder>/BepInEx/config/<GUID>.cfg, read at once) and its
// Info, so all three are ready when Awake runs.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public static class Paths
    {
        // The game's folder; the running program's folder unless the loader sets another.
        public static string GameRootPath { get; set; } = AppContext.BaseDirectory;
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
        // Info.Location of the plug-ins created from now on; null = the file of the plug-in's assembly.
        public static string PluginLocation { get; set; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        // Path of the plug-in's DLL.
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute");
            Info = new PluginInfo { Metadata = metadata, Location = Paths.PluginLocation ?? GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }
    }
}
