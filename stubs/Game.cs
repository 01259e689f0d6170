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
        // Every run starts from the same seed, so a run plays the same whatever came before it.
        Random.InitState(1);
        runObject = new GameObject("Run");
        runObject.AddComponent<Run>();
        runObject.AddComponent<TeamManager>();
        runObject.AddComponent<ProjectileManager>();
        runObject.AddComponent<OrbManager>();
        SurvivorDef survivor = SurvivorCatalog.survivorDefs.First(s => s.cachedName == survivorName);
        player = AddPlayer(survivor.bodyPrefab);
        StartStage(sceneName);
    }

    /// <summary>A player's master on the player team, for the body prefab; its body spawns on Respawn.</summary>
    public static PlayerCharacterMasterController AddPlayer(GameObject bodyPrefab)
    {
        var playerObject = new GameObject("PlayerMaster");
        playerObject.AddComponent<Inventory>();
        CharacterMaster master = playerObject.AddComponent<CharacterMaster>();
        master.bodyPrefab = bodyPrefab;
        master.teamIndex = TeamIndex.Player;
        playerObject.AddComponent<PingerController>();
        PlayerCharacterMasterController controller = playerObject.AddComponent<PlayerCharacterMasterController>();
        NetworkServer.Spawn(playerObject);
        return controller;
    }

    /// <summary>A new stage: the scene's objects but the run's are gone, the player's body respawns.</summary>
    public static void StartStage(string sceneName)
    {
        if (stageObject)
        {
            // The old scene unloads: all but the run and the players' masters goes.
            var kept = PlayerCharacterMasterController.instances.Select(p => p.gameObject).Append(runObject).Where(g => !g.persistent).ToList();
            kept.ForEach(g => g.persistent = true);
            Engine.Clear();
            kept.ForEach(g => g.persistent = false);
        }
        SceneManager.activeSceneName = sceneName;
        SceneDef scene = ScriptableObject.CreateInstance<SceneDef>();
        scene.cachedName = sceneName;
        SceneCatalog.mostRecentSceneDef = scene;
        stageObject = new GameObject("Stage");
        var ground = new GameObject("Ground") { layer = LayerIndex.world.intVal };
        ground.transform.SetParent(stageObject.transform, false);
        BoxCollider box = ground.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, -0.5f, 0f);
        box.size = new Vector3(2000f, 1f, 2000f);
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

    /// <summary>The local player's aim: from the body's core toward the point.</summary>
    public static void AimAt(Vector3 point)
    {
        InputBankTest input = playerBody.inputBank;
        input.aimOrigin = playerBody.corePosition;
        input.aimDirection = point - input.aimOrigin;
    }

    /// <summary>Holds the skill's button for the seconds (one button state a frame), then releases it.</summary>
    public static void Hold(SkillSlot slot, float seconds)
    {
        for (int i = Mathf.CeilToInt(seconds * 60f); i > 0; i--) { Press(slot, true); Step(1); }
        Press(slot, false);
        Step(1);
    }

    static void Press(SkillSlot slot, bool down)
    {
        InputBankTest input = playerBody ? playerBody.inputBank : null;
        if (!input) return;
        if (slot == SkillSlot.Primary) input.skill1.PushState(down);
        else if (slot == SkillSlot.Secondary) input.skill2.PushState(down);
        else if (slot == SkillSlot.Utility) input.skill3.PushState(down);
        else input.skill4.PushState(down);
    }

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
