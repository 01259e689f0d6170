// Stand-in for the game's session (the host program): boots the game's content, starts a
// single-player run with a local player who chose a survivor, stages with a scene name and an air
// node graph, spawns monsters, steps frames and ends the run. Used by the example and the tests.
using System.Linq;
using RoR2;
using RoR2.Navigation;
using RoR2.Orbs;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

public static class Game
{
    static bool booted;
    static GameObject runObject, stageObject;

    /// <summary>The game's start-up, before the loader runs the plug-ins: content by address.</summary>
    public static void Boot()
    {
        if (booted) return;
        booted = true;
        Addressables.builder = Vanilla.Build;
    }

    /// <summary>Once the plug-ins are in, the catalogs are complete.</summary>
    public static void ContentLoaded() => BodyCatalog.availability.MakeAvailable();

    public static PlayerCharacterMasterController player { get; private set; }
    public static CharacterBody playerBody => player ? player.master.GetBody() : null;

    /// <summary>A single-player run: the server is active, the local player's master spawns the survivor's body.</summary>
    public static void StartRun(string survivorName, string sceneName = "golemplains")
    {
        NetworkServer.active = true;
        runObject = new GameObject("Run");
        runObject.AddComponent<Run>();
        runObject.AddComponent<TeamManager>();
        runObject.AddComponent<ProjectileManager>();
        runObject.AddComponent<OrbManager>();
        SurvivorDef survivor = SurvivorCatalog.survivorDefs.First(s => s.cachedName == survivorName);
        var playerObject = new GameObject("PlayerMaster");
        playerObject.AddComponent<Inventory>();
        CharacterMaster master = playerObject.AddComponent<CharacterMaster>();
        master.bodyPrefab = survivor.bodyPrefab;
        master.teamIndex = TeamIndex.Player;
        playerObject.AddComponent<PingerController>();
        player = playerObject.AddComponent<PlayerCharacterMasterController>();
        NetworkServer.Spawn(playerObject);
        StartStage(sceneName);
    }

    /// <summary>A new stage: the scene's objects but the run's are gone, the player's body respawns.</summary>
    public static void StartStage(string sceneName)
    {
        if (stageObject) Object.DestroyImmediate(stageObject);
        SceneManager.activeSceneName = sceneName;
        SceneDef scene = ScriptableObject.CreateInstance<SceneDef>();
        scene.cachedName = sceneName;
        SceneCatalog.mostRecentSceneDef = scene;
        stageObject = new GameObject("Stage");
        NodeGraph air = ScriptableObject.CreateInstance<NodeGraph>();
        for (int x = -40; x <= 40; x += 8)
            for (int z = -40; z <= 40; z += 8)
                air.nodes.Add(new Vector3(x, 12f, z));
        stageObject.AddComponent<SceneInfo>().airNodes = air;
        stageObject.AddComponent<Stage>().sceneDef = scene;
        player.master.Respawn(Vector3.zero, Quaternion.identity);
        Step(1);
    }

    /// <summary>A monster of the master prefab on the monster team at the position.</summary>
    public static CharacterMaster SpawnMonster(GameObject masterPrefab, Vector3 position) =>
        new MasterSummon { masterPrefab = masterPrefab, position = position, teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true }.Perform();

    /// <summary>Steps the given number of frames of 1/60 s.</summary>
    public static void Step(int frames)
    {
        for (int i = 0; i < frames; i++) Engine.Frame(1f / 60f);
    }

    public static void StepSeconds(float seconds) => Step(Mathf.CeilToInt(seconds * 60f));

    /// <summary>Ends the run: everything in the scene goes, the server stops.</summary>
    public static void EndRun()
    {
        Object.DestroyImmediate(runObject);
        Engine.Clear();
        NetworkServer.active = false;
        player = null;
    }

    /// <summary>The game quits.</summary>
    public static void Quit() => Application.Quit();
}
