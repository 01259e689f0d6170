// J9, J10, J12, J13: placing the hive, hatching, Nurses and Guards, the bees' items and leash.
using System.Linq;
using System.Reflection;
using Hivekeeper.Modules;
using Hivekeeper.SkillStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

public class HiveTests
{
    static CharacterBody Player => Game.playerBody;
    static GenericSkill Utility => Player.skillLocator.utility;
    static EntityStateMachine HiveMachine => EntityStateMachine.FindByCustomName(Player.gameObject, "Hive");

    static void Press(bool down, int frames = 1)
    {
        for (int i = 0; i < frames; i++) { Player.inputBank.skill3.PushState(down); Game.Step(1); }
    }

    static CharacterMaster[] Bees() =>
        CharacterMaster.readOnlyInstancesList.Where(m => m.GetComponent<BeeBrain>() && m.GetBody() && m.GetBody().healthComponent.alive).ToArray();

    [Fact]
    public void HoldingAndReleasingUtilityPlacesTheHive()
    {
        Host.Load();
        Game.StartRun("Hivekeeper");
        try
        {
            var at = new Vector3(3f, 0f, 12f);
            Game.AimAt(at);
            Press(true, 120);
            var aiming = (HiveUtility)HiveMachine.state;
            var indicator = (GameObject)typeof(HiveUtility).GetField("indicator", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(aiming);
            Assert.True(indicator.activeSelf);
            Assert.True((indicator.transform.position - at).magnitude < 0.01f);
            Press(false, 2);
            HiveController hive = HiveController.FindHive(Player);
            Assert.True((hive.transform.position - at).magnitude < 0.01f);
            Assert.Same(Game.player.master, hive.ownerMaster);
            Assert.Same(hive.gameObject, Util.FindNetworkObject(hive.GetComponent<NetworkIdentity>().netId));
            Assert.False(indicator);
            // Two seconds were held, but the cooldown only runs once the skill has ended.
            Game.StepSeconds(0.5f);
            Assert.Equal(0, Utility.stock);
            Assert.InRange(Utility.rechargeStopwatch, 0.1f, 0.6f);

            // A second hive takes the bees over and the first one goes.
            Game.StepSeconds(Settings.hiveCooldown.Value);
            CharacterMaster[] bees = Bees();
            Assert.Equal(4, bees.Length);
            HiveController second = Host.PlaceHive(new Vector3(-10f, 0f, 5f));
            Game.Step(1);
            Assert.False(hive);
            Assert.NotSame(hive, second);
            Assert.All(bees, b => Assert.Same(second, b.GetComponent<BeeBrain>().hive));
            Assert.Equal(4, Bees().Length);
        }
        finally { Game.EndRun(); }
    }

    [Fact]
    public void HiveSkillRefusesBadSpotsRidingAndLockout()
    {
        Host.Load();
        Game.StartRun("Hivekeeper");
        try
        {
            // High above the ground no spot is found: the stock comes back and nothing is placed.
            TeleportHelper.TeleportBody(Player, new Vector3(0f, 300f, 0f));
            Assert.Null(Host.PlaceHive(new Vector3(0f, 300f, 20f)));
            Assert.Equal(1, Utility.stock);
            TeleportHelper.TeleportBody(Player, Vector3.zero);
            Game.Step(2);

            Player.AddBuff(HiveContent.hiveLockoutBuff);
            Assert.Null(Host.PlaceHive(new Vector3(0f, 0f, 10f)));
            Player.RemoveBuff(HiveContent.hiveLockoutBuff);
            BeeRide.SetRiding(Player, true);
            try { Assert.Null(Host.PlaceHive(new Vector3(0f, 0f, 10f))); }
            finally { BeeRide.SetRiding(Player, false); }
            Assert.Equal(1, Utility.stock);
            Assert.NotNull(Host.PlaceHive(new Vector3(0f, 0f, 10f)));
        }
        finally { Game.EndRun(); }
    }

    [Fact]
    public void HiveHatchesBeesUpToTheLimitAndGoesWithItsOwner()
    {
        Host.Load();
        Game.StartRun("Hivekeeper");
        bool stays = Settings.hiveStaysOnDeath.Value;
        try
        {
            HiveController hive = Host.PlaceHive(new Vector3(0f, 0f, 10f));
            // The quick start hatches the whole swarm 0.3 s apart, roles by their shares.
            Game.StepSeconds(1f);
            CharacterMaster[] bees = Bees();
            Assert.Equal(new[] { BeeType.Worker, BeeType.Worker, BeeType.Nurse, BeeType.Guard }, bees.Select(b => b.GetComponent<BeeBrain>().type));
            Assert.All(bees, b =>
            {
                Assert.Equal(TeamIndex.Player, b.GetBody().teamComponent.teamIndex);
                Assert.Same(Game.player.master, b.minionOwnership.ownerMaster);
                Assert.Equal(hive.topPosition, b.transform.position);
            });
            // Two levels more allow a fifth bee, which comes after the hatch interval.
            Game.player.master.inventory.GiveItem(RoR2Content.Items.LevelBonus, 2);
            Game.StepSeconds(1f);
            Assert.Equal(4, Bees().Length);
            Game.StepSeconds(1.2f);
            Assert.Equal(5, Bees().Length);
            // A dead bee is dropped and replaced.
            bees[0].GetBody().healthComponent.Suicide();
            Game.Step(1);
            Assert.Equal(4, Bees().Length);
            Game.StepSeconds(Settings.spawnInterval.Value);
            Assert.Equal(5, Bees().Length);

            // With "hive stays" the hive outlives its owner's death and serves the revived body.
            Player.healthComponent.Suicide();
            Game.StepSeconds(1f);
            Assert.True(hive);
            Game.player.master.Respawn(Vector3.zero, Quaternion.identity);
            Game.Step(2);
            Assert.Same(hive, HiveController.FindHive(Player));

            // Without it the hive goes with its owner's body, and its bees die with it.
            Settings.hiveStaysOnDeath.Value = false;
            bees = Bees();
            Player.healthComponent.Suicide();
            Game.Step(2);
            Assert.False(hive);
            Assert.All(bees, b => Assert.False(b.GetBody() && b.GetBody().healthComponent.alive));
        }
        finally
        {
            Settings.hiveStaysOnDeath.Value = stays;
            Game.EndRun();
        }
    }

    [Fact]
    public void MaxBeesFollowsLevelAndCapAndNextTypeTheShares()
    {
        Host.Load();
        Game.StartRun("Hivekeeper");
        int cap = Settings.maxBeesCap.Value;
        float guards = Settings.guardChance.Value;
        try
        {
            CharacterMaster master = Game.player.master;
            Assert.Equal(4, BeeContent.MaxBees(master, Player));
            // Level 6 (five levels past the first, one bee per two levels); without a body the team
            // level and the level items count.
            master.inventory.GiveItem(RoR2Content.Items.LevelBonus, 5);
            Game.Step(1);
            Assert.Equal(6, BeeContent.MaxBees(master, Player));
            Assert.Equal(6, BeeContent.MaxBees(master, null));
            Settings.maxBeesCap.Value = 5;
            Assert.Equal(5, BeeContent.MaxBees(master, Player));

            // The role furthest below its share; an exact tie keeps the earlier role.
            Assert.Equal(BeeType.Worker, BeeContent.NextType(new[] { 1, 0, 0 }, 4));
            Assert.Equal(BeeType.Nurse, BeeContent.NextType(new[] { 2, 0, 0 }, 4));
            Assert.Equal(BeeType.Guard, BeeContent.NextType(new[] { 2, 1, 0 }, 4));
            // A role with no share never hatches.
            Settings.guardChance.Value = 0f;
            Assert.Equal(BeeType.Worker, BeeContent.NextType(new[] { 2, 1, 0 }, 4));
        }
        finally
        {
            Settings.maxBeesCap.Value = cap;
            Settings.guardChance.Value = guards;
            Game.EndRun();
        }
    }

    [Fact]
    public void NursesHealAndGuardsGiveBarrierNearTheHive()
    {
        Host.Load();
        Game.StartRun("Hivekeeper");
        try
        {
            Host.PlaceHive(new Vector3(0f, 0f, 8f));
            Game.StepSeconds(1.5f);
            HealthComponent health = Player.healthComponent;
            // with a shield, the Guard's barrier still follows maximum health alone
            Player.baseMaxShield = 100f;
            Player.RecalculateStats();
            health.health = health.fullHealth / 2f;
            float before = health.health, barrier = health.barrier;
            Host.StepUntil(() => health.health != before);
            Assert.Equal(before + health.fullHealth * Settings.nurseHealPercent.Value / 100f, health.health, 3);
            Host.StepUntil(() => health.barrier != barrier);
            Assert.Equal(barrier + health.fullHealth * Settings.guardBarrierPercent.Value / 100f, health.barrier, 3);

            // With every survivor well, the Nurse heals a hurt bee.
            health.health = health.fullHealth;
            HealthComponent bee = Bees().Single(b => b.GetComponent<BeeBrain>().type == BeeType.Guard).GetBody().healthComponent;
            bee.health = before = bee.fullHealth / 4f;
            Host.StepUntil(() => bee.health != before);
            Assert.Equal(before + bee.fullHealth * Settings.nurseBeeHealPercent.Value / 100f, bee.health, 3);
        }
        finally { Game.EndRun(); }
    }

    [Fact]
    public void BeesCopyTheOwnersItemsButNotExcludedOnesNorTheLeash()
    {
        Host.Load();
        Game.StartRun("Hivekeeper");
        try
        {
            Inventory items = Game.player.master.inventory;
            items.GiveItem(RoR2Content.Items.Syringe, 2);
            items.GiveItem(RoR2Content.Items.Hoof, 3);
            items.GiveItem(RoR2Content.Items.LevelBonus);
            items.GiveItem(RoR2Content.Items.Infusion);
            HiveController hive = Host.PlaceHive(new Vector3(0f, 0f, 8f));
            Game.Step(2);
            Inventory bee = Bees()[0].inventory;
            Assert.Equal(2, bee.GetItemCount(RoR2Content.Items.Syringe));
            Assert.Equal(3, bee.GetItemCount(RoR2Content.Items.Hoof));
            // Kept from AI (tag), named in "Items bees never copy", and the summon's leash.
            Assert.Equal(0, bee.GetItemCount(RoR2Content.Items.LevelBonus));
            Assert.Equal(0, bee.GetItemCount(RoR2Content.Items.Infusion));
            Assert.Equal(0, bee.GetItemCount(RoR2Content.Items.MinionLeash));
            Assert.Equal(Settings.leashRadius.Value + 3 * Settings.leashPerMovementItem.Value, hive.leashRadius);
        }
        finally { Game.EndRun(); }
    }
}
