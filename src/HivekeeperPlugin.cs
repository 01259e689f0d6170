/*
 * Registers the mod with BepInEx and builds all of its content in Awake. Settings and assets are
 * loaded directly, so an exception there ends Awake before any step runs. Each later setup step
 * runs in the listed order through Step. A step that throws is named in failedSteps and logged,
 * and the steps after it still run.
 */
using BepInEx;
using R2API;
using R2API.Utils;
using System;
using System.Security.Permissions;
using System.Collections.Generic;

namespace Hivekeeper
{
    [BepInDependency(R2API.R2API.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(PrefabAPI.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(LanguageAPI.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(DamageAPI.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInPlugin(GUID, NAME, VERSION)]
    public class HivekeeperPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.Quillmoth.Hivekeeper";
        public const string NAME = "Hivekeeper";
        public const string VERSION = "1.0.4";

        /// <summary>
        /// Names of the steps that threw, in the order they failed; entries are only ever added.
        /// </summary>
        internal static readonly List<string> failedSteps = new List<string>();

        /// <summary>
        /// Set at the start of Awake, before any step, so Step can already log through it.
        /// </summary>
        internal static HivekeeperPlugin instance;
        internal static BepInEx.Logging.ManualLogSource Log;

        void Awake()
        {
            instance = this;
            Log = Logger;

            Modules.Settings.Bind(Config);
            Modules.Assets.Init(Info.Location);

            Step("recolor", Modules.Recolor.Init);
            Step("texts", Modules.Tokens.Init);
            Step("minion stats", Modules.MinionStats.Init);
            Step("team slots", Modules.TeamSlots.Init);
            Step("buffs and effects", Modules.HiveContent.Init);
            Step("bees", Modules.BeeContent.Create);
            Step("honey shot", Modules.QueenAttackContent.Create);
            Step("Honey Vagrant", Modules.QueenContent.Create);
            Step("hive", Modules.HivePrefab.Create);
            Step("honey explosion", Modules.BombContent.Create);
            Step("honey lash", Modules.WhipContent.Create);
            Step("bee catch marker", Modules.BeeCatchTracker.Create);
            Step("smoker", Modules.SmokerContent.Create);
            Step("survivor", Modules.HivekeeperSurvivor.Create);
            Step("performance summary", Modules.PerfReport.Init);
            Step("minion item visuals", Modules.MinionVisuals.Init);
        }

        /// <summary>
        /// Runs one setup action and catches every exception from it, so a single broken step
        /// cannot stop the ones that follow.
        /// </summary>
        static void Step(string name, Action action)
        {
            try { action(); }
            catch (Exception e)
            {
                failedSteps.Add(name);
                Log.LogError("Setting up '" + name + "' failed: " + e);
            }
        }
    }
}
