// J11, J14, J15, J16: the bees' AI, the minions' stats, team slots and the damage rules.
using System.Collections.Generic;
using System.Linq;
using EntityStates.FlyingVermin.Weapon;
using Hivekeeper.Modules;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

public class MinionTests
{
    static CharacterBody Player => Game.playerBody;

    /// <summary>The player places a hive at the ground point and waits for the swarm.</summary>
    static HiveController Hive(Vector3 at)
    {
        HiveController hive = Host.PlaceHive(at);
        Game.StepSeconds(1.5f);
        return hive;
    }

    static CharacterMaster[] Bees(BeeType type) =>
        CharacterMaster.readOnlyInstancesList.Where(m => m.GetComponent<BeeBrain>()?.type == type && m.GetBody()).ToArray();

    [Fact]
    public void BeesFollowTheirAnchorAndWorkersSpitAtTheirEnemy()
    {
        Host.Load();
        Game.StartRun("Hivekeeper");
        var hits = new List<DamageReport>();
        // Kept only when the hit came from a projectile.
        System.Action<DamageReport> hit = r => { if (r.damageInfo.inflictor && r.damageInfo.inflictor.GetComponent<ProjectileController>()) hits.Add(r); };
        GlobalEventManager.onServerDamageDealt += hit;
        try
        {
            HiveController hive = Hive(new Vector3(0f, 0f, 8f));
            CharacterMaster worker = Bees(BeeType.Worker)[0];
            BaseAI ai = worker.GetComponent<BaseAI>();
            CharacterBody bee = worker.GetBody();
            Transform anchor = ai.customTarget.gameObject.transform;
            // The owner went far: the anchor stays within the leash of the hive, and the bee sprints back to it.
            TeleportHelper.TeleportBody(Player, new Vector3(0f, 0f, -60f));
            Game.Step(15);
            Vector3 hivePosition = hive.transform.position;
            Vector3 leashed = hivePosition + (Player.corePosition - hivePosition).normalized * hive.leashRadius + Vector3.up * BeeBrain.anchorHeight;
            // Each bee keeps its own small spread around that point.
            Assert.InRange((anchor.position - leashed).magnitude, 0f, BeeBrain.spreadRadiusMax + BeeBrain.spreadHeight);
            Assert.Equal(AIUtil.returnDriverName, ai.skillDriverEvaluation.dominantSkillDriver.customName);
            Host.StepUntil(() => (bee.transform.position - anchor.position).magnitude < 2.5f);

            // A Blind Host.Pest in the hive's zone becomes the Worker's enemy; it spits a projectile at it.
            CharacterBody pest = Game.SpawnMonster(Host.Pest, new Vector3(4f, 3f, -12f)).GetBody();
            Host.StepUntil(() => ai.currentEnemy.characterBody == pest);
            Host.StepUntil(() => hits.Any(r => r.attacker == bee.gameObject && r.victimBody == pest));
            DamageReport spit = hits.First(r => r.attacker == bee.gameObject);
            Assert.Equal(DamageSource.Primary, spit.damageInfo.damageType.damageSource);
        }
        finally
        {
            GlobalEventManager.onServerDamageDealt -= hit;
            Game.EndRun();
        }
    }

    [Fact]
    public void StuckBeesAreTeleportedAndOrphansDie()
    {
        Host.Load();
        Game.StartRun("Hivekeeper");
        try
        {
            HiveController hive = Hive(new Vector3(0f, 0f, 8f));
            CharacterBody bee = Bees(BeeType.Nurse)[0].GetBody();
            // Rooted while its anchor moves away: after three stuck checks it is put on the anchor point.
            bee.AddBuff(RoR2Content.Buffs.Entangle);
            TeleportHelper.TeleportBody(Player, new Vector3(0f, 0f, 30f));
            Game.StepSeconds(2f);
            Vector3 stuckAt = bee.transform.position;
            Vector3 anchorPoint = hive.transform.position + (Player.corePosition - hive.transform.position) + Vector3.up * BeeBrain.anchorHeight;
            Assert.True((stuckAt - anchorPoint).magnitude > BeeBrain.stuckDistance);
            Host.StepUntil(() => bee.transform.position != stuckAt, 3f);
            Assert.InRange((bee.transform.position - anchorPoint).magnitude, 0f, 0.01f);

            // A bee without a hive is killed after two seconds.
            CharacterBody orphan = new MasterSummon { masterPrefab = BeeContent.masters[0], position = Vector3.up * 3f, summonerBodyObject = Player.gameObject }.Perform().GetBody();
            Game.StepSeconds(BeeBrain.orphanSeconds - 0.1f);
            Assert.True(orphan.healthComponent.alive);
            Game.StepSeconds(0.2f);
            Assert.False(orphan);
        }
        finally { Game.EndRun(); }
    }

    [Fact]
    public void WorkersTargetFocusThenMarkedThenCurrentThenNearestVisible()
    {
        Host.Load();
        Game.StartRun("Hivekeeper");
        float damage = Settings.beeDamagePercent.Value;
        var wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
        try
        {
            Settings.beeDamagePercent.Value = 1f;
            HiveController hive = Hive(new Vector3(0f, 0f, 8f));
            BaseAI ai = Bees(BeeType.Worker)[0].GetComponent<BaseAI>();
            // A wall hides the Host.Pest nearest to the hive; the Worker takes the visible one.
            BoxCollider box = wall.AddComponent<BoxCollider>();
            box.center = new Vector3(5f, 5f, 8f);
            box.size = new Vector3(0.5f, 10f, 40f);
            CharacterBody hidden = Game.SpawnMonster(Host.Pest, new Vector3(8f, 3f, 8f)).GetBody();
            CharacterBody far = Game.SpawnMonster(Host.Pest, new Vector3(-14f, 3f, 8f)).GetBody();
            Host.StepUntil(() => ai.currentEnemy.characterBody == far);
            // A nearer visible one does not take over from the current enemy.
            CharacterBody near = Game.SpawnMonster(Host.Pest, new Vector3(-6f, 3f, 8f)).GetBody();
            Game.StepSeconds(1f);
            Assert.Same(far, ai.currentEnemy.characterBody);
            // A marked enemy does, if the Worker sees it.
            hidden.AddTimedBuff(HiveContent.markBuff, 60f);
            Game.StepSeconds(1f);
            Assert.Same(far, ai.currentEnemy.characterBody);
            near.AddTimedBuff(HiveContent.markBuff, 60f);
            Host.StepUntil(() => ai.currentEnemy.characterBody == near);
            // The hive's marked focus beats every other.
            far.AddTimedBuff(HiveContent.markBuff, 60f);
            hive.focusTarget = far;
            Host.StepUntil(() => ai.currentEnemy.characterBody == far);
        }
        finally
        {
            Settings.beeDamagePercent.Value = damage;
            Object.DestroyImmediate(wall);
            Game.EndRun();
        }
    }

    static float Pool(CharacterBody body) => body.maxHealth + body.maxShield;

    [Fact]
    public void BeeStatsFollowTheOwnerAndTheSettings()
    {
        Host.Load();
        Game.StartRun("Hivekeeper");
        float health = Settings.beeHealthPercent.Value, limit = Settings.minionAttackSpeedLimit.Value;
        try
        {
            Inventory items = Game.player.master.inventory;
            items.GiveItem(RoR2Content.Items.Syringe, 2);
            Hive(new Vector3(0f, 0f, 8f));
            CharacterBody worker = Bees(BeeType.Worker)[0].GetBody();
            Assert.Equal(Pool(Player) * Settings.beeHealthPercent.Value / 100f, Pool(worker), 3);
            Assert.Equal(Player.damage * Settings.beeDamagePercent.Value / 200f, worker.damage, 3);
            Assert.Equal(worker.baseArmor + Settings.beeArmor.Value, worker.armor, 3);
            Assert.Equal(worker.baseAttackSpeed * 1.3f, worker.attackSpeed, 3);

            // The owner levels up: the bees follow at their next refresh; so they do when a setting changes.
            items.GiveItem(RoR2Content.Items.LevelBonus);
            Game.StepSeconds(HiveMinion.statsRefreshInterval + 0.1f);
            Assert.Equal(Pool(Player) * Settings.beeHealthPercent.Value / 100f, Pool(worker), 3);
            Settings.beeHealthPercent.Value = 80f;
            Game.StepSeconds(HiveMinion.statsRefreshInterval + 0.1f);
            Assert.Equal(Pool(Player) * 0.8f, Pool(worker), 3);

            // Above the attack speed limit a Worker spits at the limit, with its damage scaled up.
            Settings.minionAttackSpeedLimit.Value = 1f;
            Game.StepSeconds(HiveMinion.statsRefreshInterval + 0.1f);
            Assert.Equal(worker.baseAttackSpeed, worker.attackSpeed, 3);
            float factor = BeeContent.SpitCycle(worker.baseAttackSpeed) / BeeContent.SpitCycle(worker.baseAttackSpeed * 1.3f);
            EntityStateMachine.FindByCustomName(worker.gameObject, "Weapon").SetNextState(new Spit());
            Game.Step(1);
            ProjectileDamage spit = Object.FindObjectsOfType<ProjectileDamage>().Single(p => p.GetComponent<ProjectileController>().owner == worker.gameObject);
            Assert.Equal(worker.damage * Spit.damageCoefficient * factor, spit.damage, 3);

            // A bee hatched while the owner has no body scales from the owner's last values.
            float last = Pool(Player);
            CharacterMaster[] earlier = Bees(BeeType.Worker);
            Player.healthComponent.Suicide();
            Game.Step(1);
            worker.healthComponent.Suicide();
            Game.StepSeconds(Settings.spawnInterval.Value + 0.1f);
            CharacterBody late = Bees(BeeType.Worker).Except(earlier).Single().GetBody();
            Assert.False(Game.playerBody);
            Assert.Equal(last * 0.8f, Pool(late), 3);
        }
        finally
        {
            Settings.beeHealthPercent.Value = health;
            Settings.minionAttackSpeedLimit.Value = limit;
            Game.EndRun();
        }
    }

    static CharacterMaster SummonPest() =>
        new MasterSummon { masterPrefab = Host.Pest, position = new Vector3(-3f, 3f, 0f), summonerBodyObject = Player.gameObject }.Perform();

    [Fact]
    public void HiveMinionsTakeNoTeamSlots()
    {
        Host.Load();
        Game.StartRun("Hivekeeper");
        TeamDef team = TeamCatalog.GetTeamDef(TeamIndex.Player);
        int limit = team.softCharacterLimit;
        try
        {
            Hive(new Vector3(0f, 0f, 8f));
            // The ally bonus that RecalculateStats reads from the team count leaves the four bees out.
            Player.MarkAllStatsDirty();
            Game.Step(1);
            float plain = Player.baseDamage + Player.levelDamage * (Player.level - 1f);
            Assert.Equal(plain, Player.damage, 4);
            // A summon that only the bees would block goes through: 5 members but 1 counted, limit 2.
            team.softCharacterLimit = 2;
            Assert.NotNull(SummonPest());
            // Now 6 members, 2 counted: blocked.
            Assert.Null(SummonPest());
            Player.MarkAllStatsDirty();
            Game.Step(1);
            Assert.Equal(plain * 1.01f, Player.damage, 4);
            // The count never goes below zero.
            Assert.Equal(0, TeamSlots.MembersCounted(3, Player));
        }
        finally
        {
            team.softCharacterLimit = limit;
            Game.EndRun();
        }
    }

    [Fact]
    public void BeeHitsOnMarkedEnemiesGainTheBonusAndTheAuraCutsDamage()
    {
        Host.Load();
        Game.StartRun("Hivekeeper");
        float damage = Settings.beeDamagePercent.Value;
        var hits = new List<(DamageInfo info, float damage, DamageColorIndex color)>();
        System.Action<DamageReport> hit = r => hits.Add((r.damageInfo, r.damageInfo.damage, r.damageInfo.damageColorIndex));
        GlobalEventManager.onServerDamageDealt += hit;
        try
        {
            Settings.beeDamagePercent.Value = 1f;
            Hive(new Vector3(0f, 0f, 8f));
            CharacterBody pest = Game.SpawnMonster(Host.Pest, new Vector3(4f, 3f, 8f)).GetBody();
            pest.AddTimedBuff(HiveContent.markBuff, 60f);
            int minionHits = Perf.minionHits;
            Host.StepUntil(() => hits.Count > 0);
            // The spit counted with the mark bonus; the damage figure is its own again afterwards.
            var (info, dealt, color) = hits[0];
            Assert.Equal(info.damage * (1f + Settings.markBonusPercent.Value / 100f), dealt, 4);
            Assert.Equal(DamageColorIndex.Poison, color);
            Assert.Equal(minionHits + hits.Count, Perf.minionHits);
            // A bee's hit without a skill source gets no bonus.
            GameObject bee = info.attacker;
            hits.Clear();
            pest.healthComponent.TakeDamage(new DamageInfo { damage = 1f, attacker = bee });
            Assert.Equal(1f, hits[0].damage);

            // Under the honey aura a survivor takes the configured share less.
            Player.AddBuff(HiveContent.honeyAuraBuff);
            HealthComponent health = Player.healthComponent;
            float before = health.combinedHealth;
            var blow = new DamageInfo { damage = 100f, attacker = pest.gameObject };
            health.TakeDamage(blow);
            Assert.Equal(100f * (1f - Settings.auraDamageReductionPercent.Value / 100f) * 100f / (100f + Player.armor), before - health.combinedHealth, 3);
            Assert.Equal(100f, blow.damage);
        }
        finally
        {
            GlobalEventManager.onServerDamageDealt -= hit;
            Settings.beeDamagePercent.Value = damage;
            Game.EndRun();
        }
    }
}
