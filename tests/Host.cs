// Test helper: the stand-in game with the plug-in loaded as the loader loads it, once per test run,
// and a fresh, isolated game for tests that need their own start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Hivekeeper;
using Hivekeeper.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Host
{
    public static readonly List<string> log = new List<string>();
    public static HivekeeperPlugin plugin;
    public static string gameFolder;
    static string PluginPath => typeof(HivekeeperPlugin).Assembly.Location;

    /// <summary>Boots the game and loads the plug-in from Hivekeeper.dll on the first call.</summary>
    public static HivekeeperPlugin Load()
    {
        if (plugin) return plugin;
        ManualLogSource.LineWritten += line => { lock (log) log.Add(line); };
        gameFolder = NewGameFolder();
        Game.Boot();
        plugin = (HivekeeperPlugin)Chainloader.LoadPlugin(PluginPath, gameFolder);
        Game.ContentLoaded();
        return plugin;
    }

    /// <summary>A game asset by its address.</summary>
    public static T Asset<T>(string address) where T : UnityEngine.Object => Addressables.LoadAssetAsync<T>(address).WaitForCompletion();
    public static GameObject Pest => Asset<GameObject>("RoR2/DLC1/FlyingVermin/FlyingVerminMaster.prefab");

    /// <summary>The player aims at the ground point and holds then releases utility: the hive it placed.</summary>
    public static HiveController PlaceHive(Vector3 at)
    {
        Game.AimAt(at);
        Game.Hold(SkillSlot.Utility, 0.2f);
        Game.Step(1);
        return HiveController.FindHive(Game.playerBody);
    }

    /// <summary>Another player in the run, made by Game.AddPlayer as the local one is, with a body at the spot.</summary>
    public static CharacterMaster AddPlayer(Vector3 at)
    {
        CharacterMaster master = Game.AddPlayer(Game.player.master.bodyPrefab).master;
        master.Respawn(at, Quaternion.identity);
        return master;
    }

    /// <summary>Steps until the condition holds, at most the seconds, and asserts it.</summary>
    public static void StepUntil(Func<bool> done, float seconds = 10f)
    {
        for (int i = 0; i < seconds * 60f && !done(); i++) Game.Step(1);
        Assert.True(done());
    }

    public static string NewGameFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "hivekeeper-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// A second game in its own load context, with its own copy of every static: boots, lets the
    /// test change the game before the load, loads the plug-in and returns that context's
    /// HivekeeperPlugin type and the log it wrote.
    /// </summary>
    public static (Type plugin, List<string> log) LoadIsolated(string gameFolder, Action<Assembly> beforeLoad = null)
    {
        var context = new Isolated(Path.GetDirectoryName(PluginPath));
        Assembly stubs = context.LoadFromAssemblyName(new AssemblyName("Stubs"));
        Assembly mod = context.LoadFromAssemblyName(new AssemblyName("Hivekeeper"));
        var lines = new List<string>();
        stubs.GetType("BepInEx.Logging.ManualLogSource").GetEvent("LineWritten").AddEventHandler(null, new Action<string>(lines.Add));
        stubs.GetType("Game").GetMethod("Boot").Invoke(null, null);
        beforeLoad?.Invoke(stubs);
        stubs.GetType("BepInEx.Bootstrap.Chainloader").GetMethod("LoadPlugin").Invoke(null, new object[] { mod.Location, gameFolder });
        return (mod.GetType("Hivekeeper.HivekeeperPlugin"), lines);
    }

    class Isolated : AssemblyLoadContext
    {
        readonly string folder;
        public Isolated(string folder) : base(true) { this.folder = folder; }
        protected override Assembly Load(AssemblyName name) =>
            name.Name == "Stubs" || name.Name == "Hivekeeper" ? LoadFromAssemblyPath(Path.Combine(folder, name.Name + ".dll")) : null;
    }
}
