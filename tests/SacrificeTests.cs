// J20, J21, J22: the sacrifice of the hive, the honey explosion's root and slow, the Smoker.
using System.Linq;
using RoR2.Skills;
using Hivekeeper.Modules;
using Hivekeeper.SkillStates;
using R2API;
using RoR2;
using UnityEngine;
using Xunit;

public class SacrificeTests
{

    /// <summary>The user's hive put down where it stands and sacrificed at once on the "Hive" machine.</summary>
    static void Sacrifice(CharacterMaster user)
    {
        // Places a hive at (0, 0, 8) owned by the user. SacrificeHive is then set straight on the
        // Hive machine, without the utility hold, and two steps let it run.
        Object.Instantiate(HivePrefab.prefab, new Vector3(0f, 0f, 8f), Quaternion.identity).GetComponent<HiveController>().SetOwner(user, user.GetBody());
        EntityStateMachine.FindByCustomName(user.GetBody().gameObject, "Hive").SetNextState(new SacrificeHive());
        Game.Step(2);
    }

    [Fact]
    public void HoldingUtilityWithAHiveSacrificesIt()
    {
        Host.Load();
        Game.StartRun("Hivekeeper");
        try
        {
            // The user plus two players: an ally at x = −3 and one at x = 3 who is killed before
            // the sacrifice.
            CharacterMaster user = Game.player.master, ally = Host.AddPlayer(new Vector3(-3f, 0f, 0f)), fallen = Host.AddPlayer(new Vector3(3f, 0f, 0f));
            Game.Step(1);
            // This player dies first, so the blast can bring them back, which the later check that
            // they are alive confirms.
            fallen.GetBody().healthComponent.Suicide();
            Host.PlaceHive(new Vector3(0f, 0f, 8f));
            // Seven seconds give the hive time to produce bees; the bee bodies are collected first
            // so their deaths can be checked afterwards.
            Game.StepSeconds(7f);
            CharacterBody[] bees = HiveMinion.instances.Select(m => m.body).ToArray();
            Assert.NotEmpty(bees);
            CharacterBody monster = Game.SpawnMonster(Host.Asset<GameObject>("RoR2/Base/Vagrant/VagrantMaster.prefab"), new Vector3(0f, 0f, 14f)).GetBody();
            CharacterBody allyBody = ally.GetBody();
            // The ally gets a 30 s slow and, one step later, health set to 10. The later full
            // health and missing slow then show the blast's effect on allies.
            allyBody.AddTimedBuff(RoR2Content.Buffs.Slow50, 30f);
            Game.Step(1);
            allyBody.healthComponent.health = 10f;

            // Holding utility for 3.2 s with a hive out sacrifices it. The explosion effect must
            // start at the hive's spot.
            Game.Hold(SkillSlot.Utility, 3.2f);
            Assert.Null(HiveController.FindHive(user));
            Assert.DoesNotContain(bees, b => b && b.healthComponent.alive);
            Assert.Contains(Object.FindObjectsOfType<EffectComponent>(),
                e => e.name.StartsWith("HivekeeperHoneyExplosion") && e.effectData.origin == new Vector3(0f, 0f, 8f));
            Assert.True(monster.healthComponent.health < monster.healthComponent.fullHealth);
            Assert.True(monster.HasBuff(HiveContent.markBuff) && monster.HasBuff(RoR2Content.Buffs.Entangle));
            Assert.True(fallen.GetBody().healthComponent.alive);
            // the blast spares its user
            Assert.True(user.GetBody().healthComponent.alive);
            Game.StepSeconds(1f);
            Assert.Equal(allyBody.healthComponent.fullHealth, allyBody.healthComponent.health);
            Assert.False(allyBody.HasBuff(RoR2Content.Buffs.Slow50));

            // The 120 s lockout shows on the user's next body as stacks, one fewer each second,
            // and the hive skill is refused meanwhile.
            Game.StartStage("foggyswamp");
            CharacterBody body = Game.playerBody;
            int stacks = body.GetBuffCount(HiveContent.hiveLockoutBuff);
            Assert.InRange(stacks, 118, 120);
            Game.StepSeconds(1f);
            Assert.Equal(stacks - 1, body.GetBuffCount(HiveContent.hiveLockoutBuff));
            // The hive skill reports not ready while the lockout lasts.
            Assert.False(body.skillLocator.utility.baseSkill.IsReady(body.skillLocator.utility));
        }
        finally { Game.EndRun(); }
    }

    [Fact]
    public void ExplosionHitsRootThenSlow()
    {
        Host.Load();
        Game.StartRun("Hivekeeper");
        try
        {
            CharacterBody monster = Game.SpawnMonster(Host.Asset<GameObject>("RoR2/Base/Mage/MageMonsterMaster.prefab"), new Vector3(0f, 0f, 10f)).GetBody();
            Game.Step(1);
            float speed = monster.moveSpeed;
            // A plain blast with no modded damage type is the baseline and leaves the monster's
            // speed unchanged.
            var blast = new BlastAttack { attacker = Game.playerBody.gameObject, teamIndex = TeamIndex.Player, position = monster.corePosition, radius = 3f, baseDamage = 1f };
            blast.Fire();
            Game.Step(1);
            Assert.Equal(speed, monster.moveSpeed);

            // Adding the explosion type to the same blast roots the monster (speed 0). After the
            // root duration the Entangle is gone and speed is halved; after the slow duration
            // speed is back to the start.
            DamageAPI.AddModdedDamageType(blast, BombContent.explosionDamageType);
            blast.Fire();
            Game.Step(1);
            Assert.Equal(0f, monster.moveSpeed);
            Game.StepSeconds(Settings.explosionRootDuration.Value);
            Assert.False(monster.HasBuff(RoR2Content.Buffs.Entangle));
            Assert.Equal(speed / 2f, monster.moveSpeed);
            Game.StepSeconds(Settings.explosionSlowDuration.Value);
            Assert.Equal(speed, monster.moveSpeed);
        }
        finally { Game.EndRun(); }
    }

    [Fact]
    public void SmokerTakesTheUtilitySlotDuringTheLockout()
    {
        Host.Load();
        Game.StartRun("Hivekeeper");
        try
        {
            CharacterBody body = Game.playerBody;
            GenericSkill utility = body.skillLocator.utility;
            SkillDef hiveSkill = utility.skillDef;
            GameObject mage = Host.Asset<GameObject>("RoR2/Base/Mage/MageMonsterMaster.prefab");
            // One mage stands 6 units away and one 30 units away. Only the near one should be
            // slowed by the cloud.
            CharacterBody near = Game.SpawnMonster(mage, new Vector3(0f, 0f, 6f)).GetBody(), far = Game.SpawnMonster(mage, new Vector3(0f, 0f, 30f)).GetBody();
            Game.Step(1);
            float speed = body.moveSpeed;
            // 2.5 s left give stacks of 2.5, 1.5 and 0.5 s.
            SacrificeTracker.For(Game.player.master).StartLockout(2.5f);
            Assert.Equal(3, body.GetBuffCount(HiveContent.hiveLockoutBuff));
            // The slot swap is checked only after a step, not right after StartLockout.
            Game.Step(1);
            Assert.Same(HivekeeperSkills.smokerSkill, utility.skillDef);

            Game.Hold(SkillSlot.Utility, 0.1f);
            Assert.Single(Object.FindObjectsOfType<SmokerCloud>());
            Assert.Contains(Object.FindObjectsOfType<EffectComponent>(), e => e.name.StartsWith("HivekeeperSmokerCloud"));
            Assert.True(near.HasBuff(RoR2Content.Buffs.Slow50));
            Assert.False(far.HasBuff(RoR2Content.Buffs.Slow50));
            // The user's speed is raised by the setting's percent; for example, 30 percent turns a
            // speed of 7 into 9.1.
            Assert.Equal(speed * (1f + Settings.smokerSpeedPercent.Value / 100f), body.moveSpeed, 3);
            // The cloud still slows at half a second before its duration ends. Seven tenths of a
            // second past its end, the cloud and the slow are gone, and the slot holds the
            // original hive SkillDef instance again.
            Game.StepSeconds(Settings.smokerDuration.Value - 0.5f);
            Assert.True(near.HasBuff(RoR2Content.Buffs.Slow50));
            Game.StepSeconds(1.2f);
            Assert.Empty(Object.FindObjectsOfType<SmokerCloud>());
            Assert.False(near.HasBuff(RoR2Content.Buffs.Slow50));
            Assert.Same(hiveSkill, utility.skillDef);
        }
        finally { Game.EndRun(); }
    }

    [Fact]
    public void LockoutGrowsOnlyWhenTheSacrificeRevived()
    {
        Host.Load();
        Game.StartRun("Hivekeeper");
        // These settings are shared static entries, so they are saved here and restored in
        // finally.
        float lockout = Settings.sacrificeLockout.Value, factor = Settings.sacrificeReviveLockoutFactor.Value, damage = Settings.explosionDamagePercent.Value;
        int revives = Settings.revivesPerPlayer.Value;
        try
        {
            // A 10 s lockout and a factor of 2 make a revive show as 20 s. Zero explosion damage
            // is set, and only one revive is allowed per player.
            Settings.sacrificeLockout.Value = 10f;
            Settings.sacrificeReviveLockoutFactor.Value = 2f;
            Settings.explosionDamagePercent.Value = 0f;
            Settings.revivesPerPlayer.Value = 1;
            CharacterMaster user = Game.player.master, fallen = Host.AddPlayer(new Vector3(3f, 0f, 0f));
            Game.Step(1);
            SacrificeTracker tracker = SacrificeTracker.For(user);
            Sacrifice(user);
            // The range allows for the time run after the sacrifice.
            Assert.InRange(tracker.lockoutRemaining, 9.9f, 10f);
            fallen.GetBody().healthComponent.Suicide();
            Game.Step(1);
            // The fallen player is dead and may be revived, so the lockout doubles: 10 × 2 = 20.
            Sacrifice(user);
            Assert.True(fallen.GetBody());
            Assert.InRange(tracker.lockoutRemaining, 19.9f, 20f);
            // The one revive of this stage is spent: the fallen player stays dead, the lockout plain.
            fallen.GetBody().healthComponent.Suicide();
            Game.Step(1);
            // The single revive is spent, so this sacrifice leaves the player dead and the lockout
            // at the plain 10 s.
            Sacrifice(user);
            Assert.False(fallen.GetBody());
            Assert.InRange(tracker.lockoutRemaining, 9.9f, 10f);
        }
        finally
        {
            Game.EndRun();
            Settings.sacrificeLockout.Value = lockout;
            Settings.sacrificeReviveLockoutFactor.Value = factor;
            Settings.explosionDamagePercent.Value = damage;
            Settings.revivesPerPlayer.Value = revives;
        }
    }

    [Fact]
    public void RevivesAreLimitedPerPlayerAndStage()
    {
        Host.Load();
        Game.StartRun("Hivekeeper");
        int revives = Settings.revivesPerPlayer.Value;
        try
        {
            CharacterMaster user = Game.player.master, other = Host.AddPlayer(new Vector3(3f, 0f, 0f));
            SacrificeTracker tracker = SacrificeTracker.For(user);
            Settings.revivesPerPlayer.Value = 2;
            // Revives are counted per revived player. Two counts reach a limit of 2 for that
            // player, while the user's own count stays free.
            tracker.CountRevive(other);
            Assert.True(tracker.MayRevive(other));
            tracker.CountRevive(other);
            Assert.False(tracker.MayRevive(other));
            Assert.True(tracker.MayRevive(user));
            // The limit is read live: 99 permits another revive, and 0 forbids one even with none
            // counted.
            Settings.revivesPerPlayer.Value = 99;
            Assert.True(tracker.MayRevive(other));
            Settings.revivesPerPlayer.Value = 0;
            Assert.False(tracker.MayRevive(user));
            Settings.revivesPerPlayer.Value = 2;
            // A new stage clears the counts.
            Game.StartStage("foggyswamp");
            Assert.True(tracker.MayRevive(other));
        }
        finally
        {
            Game.EndRun();
            Settings.revivesPerPlayer.Value = revives;
        }
    }
}
