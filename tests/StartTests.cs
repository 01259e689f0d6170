// J1: the plug-in's start runs its 16 setup steps, and a step that throws leaves the others running;
// J7: the survivor entry in the game's catalogs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using EntityStates;
using Hivekeeper;
using Hivekeeper.Modules;
using Hivekeeper.SkillStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void AllStepsSucceedAtPluginStart()
    {
        Host.Load();
        // "Setting up '" starts the text of a failed step's error, so no such line may appear.
        Assert.Empty(HivekeeperPlugin.failedSteps);
        lock (Host.log) Assert.DoesNotContain(Host.log, l => l.Contains("Setting up '"));
    }

    [Fact]
    public void ThrowingStepIsLoggedNamedAndLaterStepsRun()
    {
        const string cannon = "RoR2/Base/Vagrant/VagrantCannon.prefab";
        // Before loading, the stubs' Addressables builder delegate is replaced by a compiled
        // expression that returns null for the cannon address and calls the original for every
        // other address. Expressions are used because the delegate's type is known only at run
        // time.
        var (plugin, log) = Host.LoadIsolated(Host.NewGameFolder(), stubs =>
        {
            // The game's content loader, wrapped so that the Vagrant cannon cannot be loaded.
            FieldInfo builder = stubs.GetType("UnityEngine.AddressableAssets.Addressables").GetField("builder");
            var original = (Delegate)builder.GetValue(null);
            var address = Expression.Parameter(typeof(string));
            Type asset = original.Method.ReturnType;
            builder.SetValue(null, Expression.Lambda(original.GetType(), Expression.Condition(Expression.Equal(address, Expression.Constant(cannon)),
                Expression.Constant(null, asset), Expression.Invoke(Expression.Constant(original), address)), address).Compile());
        });
        // Only "honey shot" fails, and its error names the missing address.
        Assert.Equal(new[] { "honey shot" }, (List<string>)plugin.GetField("failedSteps", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        Assert.Contains(log, l => l.StartsWith("[Error:Hivekeeper] Setting up 'honey shot' failed:") && l.Contains(cannon));
        // "survivor" comes later and still built the body.
        Assert.NotNull(plugin.Assembly.GetType("Hivekeeper.Modules.HivekeeperSurvivor").GetField("bodyPrefab", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
    }

    [Fact]
    public void SurvivorEntryInTheCatalogs()
    {
        Host.Load();
        // Single also proves the survivor is registered exactly once.
        SurvivorDef survivor = SurvivorCatalog.survivorDefs.Single(s => s.cachedName == "Hivekeeper");
        GameObject prefab = survivor.bodyPrefab;
        Assert.Contains(prefab, BodyCatalog.bodyPrefabs);
        Assert.Contains(MasterCatalog.masterPrefabs, m => m.name == "HivekeeperMonsterMaster" && m.GetComponent<CharacterMaster>().bodyPrefab == prefab);
        CharacterBody body = prefab.GetComponent<CharacterBody>();
        // Eight base and level stats compared at once as a tuple.
        Assert.Equal((130f, 39f, 1f, 0.2f, 12f, 2.4f, 7f, 10f), (body.baseMaxHealth, body.levelMaxHealth, body.baseRegen, body.levelRegen,
            body.baseDamage, body.levelDamage, body.baseMoveSpeed, body.baseArmor));
        Assert.Equal("HIVEKEEPER_BODY_NAME", body.baseNameToken);

        var machines = prefab.GetComponents<EntityStateMachine>();
        foreach (string name in new[] { "Body", "Weapon", "Hive" }) Assert.Contains(machines, m => m.customName == name);
        Assert.Equal(typeof(HivekeeperCharacterMain), EntityStateMachine.FindByCustomName(prefab, "Body").mainStateType.stateType);
        // The Hive machine must be listed among the NetworkStateMachine's machines.
        Assert.Contains(EntityStateMachine.FindByCustomName(prefab, "Hive"), prefab.GetComponent<NetworkStateMachine>().stateMachines);

        SkillLocator skills = prefab.GetComponent<SkillLocator>();
        Assert.True(skills.passiveSkill.enabled);
        Assert.Equal("HIVEKEEPER_PASSIVE_NAME", skills.passiveSkill.skillNameToken);
        var slots = new[] { skills.primary, skills.secondary, skills.utility, skills.special };
        // Exactly four GenericSkill components, one per slot, so there are no extra slots.
        Assert.Equal(slots.Length, prefab.GetComponents<GenericSkill>().Length);
        Assert.Equal(new[] { "HivekeeperStinger", "HivekeeperHoneyLash", "HivekeeperHive", "HivekeeperRoyalJelly" },
            slots.Select(s => s.skillFamily.variants[0].skillDef.skillName));
        foreach (GenericSkill slot in slots)
        {
            Assert.Contains(slot.skillFamily, SkillCatalog.skillFamilies);
            Assert.Contains(slot.skillFamily.variants[0].skillDef, SkillCatalog.skillDefs);
            // −1 would mean the slot's activation state is missing from EntityStateCatalog.
            Assert.NotEqual(-1, EntityStateCatalog.GetStateIndex(slot.skillFamily.variants[0].skillDef.activationState.stateType));
        }
        // The jump-off and Smoker skills are registered without a slot of their own.
        Assert.Contains(SkillCatalog.skillDefs, s => s.skillName == "HivekeeperJumpOff");
        Assert.Contains(SkillCatalog.skillDefs, s => s.skillName == "HivekeeperSmoker");
        // Unity's conversion of components to bool makes this true only when all three components
        // are present.
        Assert.True(prefab.GetComponent<SelfCheck>() && prefab.GetComponent<BeeCatchTracker>() && prefab.GetComponent<SmokerSwitch>());
    }
}
