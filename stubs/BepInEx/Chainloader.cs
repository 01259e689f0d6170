// Working replacement of BepInEx's loader (the chainloader): it points the paths at the game folder
// and the plug-in's DLL, loads the DLL, then creates a persistent GameObject with the plug-in's
// component in the scene, so that the engine runs the plug-in's Awake.
using System;
using System.Linq;
using System.Reflection;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static BaseUnityPlugin LoadPlugin(string pluginLocation, string gameRootPath)
        {
            // Loaded by name in the loader's own load context, where an already loaded copy is reused.
            Assembly assembly;
            try { assembly = Assembly.Load(AssemblyName.GetAssemblyName(pluginLocation)); }
            catch (System.IO.FileNotFoundException) { assembly = Assembly.LoadFrom(pluginLocation); }
            Type pluginType = assembly.GetTypes()
                .First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin)));
            Paths.GameRootPath = gameRootPath;
            Paths.PluginLocation = pluginLocation;
            var manager = new UnityEngine.GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return (BaseUnityPlugin)manager.AddComponent(pluginType);
        }
    }
}
