// J23, J24: Royal Jelly summons the Honey Vagrant; her follow, aura, honey shots and pings.
using System;
using System.Collections.Generic;
using System.Linq;
using Hivekeeper.Modules;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

public class QueenTests
{
    /// <summary>
    /// Returns the first Honey Vagrant among the live hive minions, or null when there is none, so
    /// the tests can check both that she was summoned and that she has gone.
    /// </summary>
    static QueenContent.HoneyQueen Queen() => HiveMinion.instances.OfType<QueenContent.HoneyQueen>().FirstOrDefault();
    /// <summary>
    /// The Royal Jelly stack count doubles as the countdown in whole seconds: with a lifetime of 5
    /// it reads 5 at the summon and 3 two seconds later.
    /// </summary>
    static int Jelly(CharacterBody body) => body.GetBuffCount(HiveContent.royalJellyBuff);

    // The player's own inputs: the hive on the ground ahead, then Royal Jelly.
    static HiveController PlaceHiveAndSummon()
    {
        // The hive goes 10 units ahead of the origin, and the one-second step comes before Royal
        // Jelly is pressed.
        HiveController hive = Host.PlaceHive(new Vector3(0f, 0f, 10f));
        Game.StepSeconds(1f);
        // A 0.02 second hold is a single tap of the special.
        Game.Hold(SkillSlot.Special, 0.02f);
        return hive;
    }

    // A monster that the bees cannot kill while the test looks.
    static CharacterBody Monster(Vector3 position)
    {
        CharacterBody body = Game.SpawnMonster(Host.Pest, position).GetBody();
        // The body gets one step to come up before its health is raised.
        Game.Step(1);
        // The raised health keeps the bees' and the queen's hits from killing it before the
        // assertions run.
        body.healthComponent.health = 1e6f;
        return body;
    }

    // Steps until the queen fires; returns the shot and the frames it took.
    static (ProjectileController shot, int frames) NextShot(CharacterBody queen)
    {
        // Projectiles that already exist are recorded so that only a new one owned by the queen
        // counts as her next shot.
        var old = new HashSet<ProjectileController>(UnityEngine.Object.FindObjectsOfType<ProjectileController>());
        // The search gives up after 300 steps and throws, so a queen that never fires fails the
        // test instead of hanging it.
        for (int frames = 1; frames <= 300; frames++)
        {
            Game.Step(1);
            var shot = UnityEngine.Object.FindObjectsOfType<ProjectileController>().FirstOrDefault(p => p.owner == queen.gameObject && !old.Contains(p));
            if (shot) return (shot, frames);
        }
        throw new Exception("no honey shot");
    }

    /// <summary>
    /// A shot counts as aimed when its forward direction is within one degree of the line from the
    /// shot to the target's main hurt box.
    /// </summary>
    static bool AimedAt(ProjectileController shot, CharacterBody target) =>
        Vector3.Angle(shot.transform.forward, target.mainHurtBox.transform.position - shot.transform.position) < 1f;

    [Fact]
    public void RoyalJellySummonsTheHoneyVagrantForHerLifetime()
    {
        Host.Load();
        float lifetime = Settings.queenLifetime.Value;
        // The lifetime is cut to 5 seconds to keep the test short, and the finally block restores
        // the setting.
        Settings.queenLifetime.Value = 5f;
        Game.StartRun("Hivekeeper");
        try
        {
            // The two Syringes let the test check that the queen copies the owner's items.
            Game.player.master.inventory.GiveItem(RoR2Content.Items.Syringe, 2);
            HiveController hive = PlaceHiveAndSummon();
            CharacterBody queen = Queen().body;
            // On the air node nearest the spot above the hive top, on the owner's team, owned by the owner.
            Vector3 spawn = queen.master.transform.position;
            Assert.Contains(spawn, SceneInfo.instance.airNodes.nodes);
            Assert.Equal(QueenContent.FindFreeSpot(hive.topPosition + Vector3.up * 4f), spawn);
            Assert.Same(Game.player.master, MinionStats.GetOwnerMaster(queen));
            Assert.Equal(TeamIndex.Player, queen.teamComponent.teamIndex);
            Assert.Equal(2, queen.inventory.GetItemCount(RoR2Content.Items.Syringe));
            // Her barrier must equal half her full combined health, to two decimal places.
            Assert.Equal(0.5f * queen.healthComponent.fullCombinedHealth, queen.healthComponent.barrier, 2);
            Assert.Equal(5, Jelly(Game.playerBody));
            // The countdown runs and the cooldown is held while she lives.
            GenericSkill special = Game.playerBody.skillLocator.special;
            // After two seconds the countdown has dropped from 5 to 3, the special has no stock
            // and its recharge stopwatch is still at zero, so the cooldown is paused.
            Game.StepSeconds(2f);
            Assert.Equal(3, Jelly(Game.playerBody));
            Assert.Equal(0, special.stock);
            Assert.Equal(0f, special.rechargeStopwatch);
            // At 4.8 seconds she is still alive; 0.3 seconds later, past the 5 second lifetime,
            // she must be dead.
            Game.StepSeconds(2.8f);
            Assert.True(queen.healthComponent.alive);
            Game.StepSeconds(0.3f);
            // The check on queen first covers a body that has already been destroyed, and also one
            // that is only dead.
            Assert.False(queen && queen.healthComponent.alive);
            Assert.Null(Queen());
            // The recharge starts again only one step after her death.
            Game.Step(1);
            Assert.True(special.rechargeStopwatch > 0f);
        }
        finally { Game.EndRun(); Settings.queenLifetime.Value = lifetime; }
    }

    [Fact]
    public void RoyalJellyRefusesWithoutHiveWhileRidingOrWithAQueenAndHerCountdownFollowsHer()
    {
        Host.Load();
        bool inherit = Settings.queenInheritsItems.Value;
        Settings.queenInheritsItems.Value = false;
        Game.StartRun("Hivekeeper");
        try
        {
            Game.player.master.inventory.GiveItem(RoR2Content.Items.Syringe, 2);
            GenericSkill special = Game.playerBody.skillLocator.special;
            // With no hive placed, the tap summons nothing and does not spend the charge.
            Game.Hold(SkillSlot.Special, 0.02f);
            Assert.Null(Queen());
            Assert.Equal(1, special.stock);
            Host.PlaceHive(new Vector3(0f, 0f, 10f));
            Game.StepSeconds(1f);
            // The riding flag is cleared in a finally block so that a failed tap cannot leave the
            // player mounted for the rest of the test.
            BeeRide.SetRiding(Game.playerBody, true);
            try { Game.Hold(SkillSlot.Special, 0.02f); }
            finally { BeeRide.SetRiding(Game.playerBody, false); }
            Assert.Null(Queen());
            Assert.Equal(1, special.stock);
            Game.Hold(SkillSlot.Special, 0.02f);
            CharacterBody queen = Queen().body;
            // with "Honey Vagrant inherits items" off she holds none of the owner's
            Assert.Equal(0, queen.inventory.GetItemCount(RoR2Content.Items.Syringe));
            // Even with its stock forced to 1, the special is not ready while the queen lives.
            special.stock = 1;
            Assert.False(special.IsReady());
            // A body that starts under the owner's master while she lives gets her remaining time.
            Game.StepSeconds(10f);
            Game.playerBody.healthComponent.Suicide();
            Game.Step(1);
            CharacterBody body = Game.player.master.Respawn(Vector3.zero, Quaternion.identity);
            Game.Step(1);
            Assert.Equal(Mathf.CeilToInt(Settings.queenLifetime.Value - 10f), Jelly(body), 1f);
            // Her death clears it at once.
            queen.healthComponent.Suicide();
            Assert.Equal(0, Jelly(body));
            Assert.True(body.skillLocator.special.IsReady());
        }
        finally { Game.EndRun(); Settings.queenInheritsItems.Value = inherit; }
    }

    [Fact]
    public void HoneyVagrantFollowsHealsAndShootsThePing()
    {
        Host.Load();
        // no Nurses, so only the aura heals
        float nurses = Settings.nurseChance.Value;
        Settings.nurseChance.Value = 0f;
        Game.StartRun("Hivekeeper");
        var hits = new List<DamageReport>();
        // Only hits whose inflictor is named like the honey cannon are collected, so the test can
        // tell her shots apart from bee damage.
        Action<DamageReport> onHit = report => { if (report.damageInfo.inflictor && report.damageInfo.inflictor.name.StartsWith("HivekeeperHoneyCannon")) hits.Add(report); };
        GlobalEventManager.onServerDamageDealt += onHit;
        try
        {
            HiveController hive = PlaceHiveAndSummon();
            CharacterBody queen = Queen().body;
            BaseAI ai = queen.master.GetComponent<BaseAI>();
            HealthComponent health = Game.playerBody.healthComponent;
            // Half health leaves room for the aura's heal to show.
            health.health = health.fullHealth / 2f;
            // A second player 40 units along x and 20 back stands outside the aura and serves as
            // the control.
            HealthComponent far = Host.AddPlayer(new Vector3(40f, 0f, -20f)).GetBody().healthComponent;
            Game.Step(1);
            far.health = far.fullHealth / 2f;
            // This nearer, unpinged monster is a decoy: a shot at the farther pinged one shows
            // that the ping wins.
            Monster(new Vector3(10f, 0f, 10f));
            CharacterBody pinged = Monster(new Vector3(-25f, 0f, 30f));
            Game.player.pingerController.currentPing.targetGameObject = pinged.gameObject;
            var (shot, _) = NextShot(queen);
            Assert.Same(pinged.gameObject, ai.currentEnemy.gameObject);
            Assert.True(AimedAt(shot, pinged));
            // Shot damage is the owner's damage times the percent setting over 100. For example,
            // an owner damage of 12 at 50 percent gives 6.
            Assert.Equal(Game.playerBody.damage * Settings.queenShotDamagePercent.Value / 100f, shot.GetComponent<ProjectileDamage>().damage, 3);
            while (shot) Game.Step(1);
            Assert.Contains(hits, h => h.victimBody == pinged && h.attacker == queen.gameObject);
            // The aura: the buff on allies in range and healing each pulse, neither beyond its radius.
            Assert.True(Game.playerBody.HasBuff(HiveContent.honeyAuraBuff));
            Assert.True(health.health > health.fullHealth / 2f);
            Assert.False(far.body.HasBuff(HiveContent.honeyAuraBuff));
            Assert.True(far.health <= far.fullHealth / 2f);
            // Far from her anchor above the owner she is teleported to it; with the owner dead the anchor is above the hive.
            TeleportHelper.TeleportBody(Game.playerBody, new Vector3(300f, 0f, 0f));
            Game.Step(2);
            Assert.True((queen.transform.position - (Game.playerBody.corePosition + Vector3.up * 8f)).magnitude < 2f);
            health.Suicide();
            Game.Step(2);
            // With the owner dead, the AI's custom target sits 8 units above the hive top, and she
            // must stay within 20 units of that top.
            Assert.Equal(hive.topPosition + Vector3.up * 8f, ai.customTarget.gameObject.transform.position);
            Assert.True((queen.transform.position - hive.topPosition).magnitude < 20f);
            // She fights on with the owner's stored damage.
            Assert.Equal(HiveOwnerStats.Of(Game.player.master).damage * Settings.queenShotDamagePercent.Value / 100f, NextShot(queen).shot.GetComponent<ProjectileDamage>().damage, 3);
        }
        finally { GlobalEventManager.onServerDamageDealt -= onHit; Game.EndRun(); Settings.nurseChance.Value = nurses; }
    }

    [Fact]
    public void HoneyShotsPreferPingThenFocusThenMarkedThenNearest()
    {
        Host.Load();
        Game.StartRun("Hivekeeper");
        try
        {
            HiveController hive = PlaceHiveAndSummon();
            CharacterBody queen = Queen().body;
            // Her AI is switched off, so the choice of target shows only in where each shot is
            // aimed.
            queen.master.GetComponent<BaseAI>().enabled = false;
            // The preferred ones lie farther away than the others.
            CharacterBody nearest = Monster(queen.footPosition + new Vector3(8f, 0f, 0f) - Vector3.up * queen.footPosition.y);
            CharacterBody marked = Monster(new Vector3(20f, 0f, 0f));
            CharacterBody focus = Monster(new Vector3(-25f, 0f, 0f));
            CharacterBody pinged = Monster(new Vector3(-30f, 0f, 30f));
            // The focus target is marked as well. Its shot beating the nearer marked monster
            // therefore shows that focus outranks a mark.
            marked.AddTimedBuff(HiveContent.markBuff, 60f);
            focus.AddTimedBuff(HiveContent.markBuff, 60f);
            hive.focusTarget = focus;
            Game.player.pingerController.currentPing.targetGameObject = pinged.gameObject;
            Assert.True(AimedAt(NextShot(queen).shot, pinged));
            Game.player.pingerController.currentPing.targetGameObject = null;
            Assert.True(AimedAt(NextShot(queen).shot, focus));
            hive.focusTarget = null;
            // Clearing both the focus and its mark leaves marked as the only preferred target.
            focus.ClearTimedBuffs(HiveContent.markBuff);
            Assert.True(AimedAt(NextShot(queen).shot, marked));
            marked.ClearTimedBuffs(HiveContent.markBuff);
            Assert.True(AimedAt(NextShot(queen).shot, nearest));
        }
        finally { Game.EndRun(); }
    }

    [Fact]
    public void HoneyShotsSlowDownAtTheAttackSpeedLimitAndHitHarder()
    {
        Host.Load();
        float limit = Settings.minionAttackSpeedLimit.Value;
        Game.StartRun("Hivekeeper");
        try
        {
            PlaceHiveAndSummon();
            CharacterBody queen = Queen().body;
            Monster(new Vector3(10f, 0f, 10f));
            // The owner attacks four times as fast; the queen follows at her next stats refresh.
            Game.playerBody.levelAttackSpeed = 3f * Game.playerBody.baseAttackSpeed;
            TeamManager.instance.teamLevels[(int)TeamIndex.Player] = 2f;
            Game.playerBody.MarkAllStatsDirty();
            // The 2.5 seconds give her stats time to refresh before the shots are timed.
            Game.StepSeconds(2.5f);
            // A limit of 0 leaves her shots uncapped.
            Settings.minionAttackSpeedLimit.Value = 0f;
            // The first shot after each settings change is thrown away, because its wait may have
            // started under the previous setting.
            NextShot(queen);
            var (free, freeFrames) = NextShot(queen);
            float freeDamage = free.GetComponent<ProjectileDamage>().damage;
            Settings.minionAttackSpeedLimit.Value = 2f;
            NextShot(queen);
            // The counter must rise by exactly one for the one capped shot timed here.
            int limited = Perf.honeyShotsLimited;
            var (capped, cappedFrames) = NextShot(queen);
            Assert.Equal(limited + 1, Perf.honeyShotsLimited);
            // A shot every quarter second uncapped, every half second at the limit, in whole steps.
            Assert.Equal(0.25f / queen.baseAttackSpeed * 60f, freeFrames, 1f);
            Assert.Equal(0.5f / queen.baseAttackSpeed * 60f, cappedFrames, 1f);
            Assert.Equal((float)cappedFrames / freeFrames * freeDamage, capped.GetComponent<ProjectileDamage>().damage, 3);
        }
        finally { Game.EndRun(); Settings.minionAttackSpeedLimit.Value = limit; }
    }

    [Fact]
    public void CrowdedAuraHealsMinionsDoubleOnAlternatePulses()
    {
        Host.Load();
        int crowd = Settings.honeyFieldCrowd.Value;
        Game.StartRun("Hivekeeper");
        try
        {
            PlaceHiveAndSummon();
            Game.StepSeconds(2f);
            HealthComponent queen = Queen().body.healthComponent;
            // The heals the queen gets over two seconds, with and without a crowd of minions around her.
            List<float> Heals(int threshold)
            {
                Settings.honeyFieldCrowd.Value = threshold;
                queen.health = queen.fullHealth / 2f;
                Game.StepSeconds(0.6f);
                var heals = new List<float>();
                for (int i = 0; i < 120; i++)
                {
                    float before = queen.health;
                    Game.Step(1);
                    if (queen.health > before) heals.Add(queen.health - before);
                }
                return heals;
            }
            // One pulse heals the percent per second over 100, times the aura interval, times full
            // health. For example, 10 percent, a 0.5 second interval and 1000 health give 50.
            float beat = Settings.auraHealPercentPerSecond.Value / 100f * QueenContent.HoneyAura.interval * queen.fullHealth;
            // A threshold of 100 is never reached, so the aura stays calm; a threshold of 1 makes
            // it crowded at once.
            List<float> calm = Heals(100), crowded = Heals(1);
            // Calm gives four equal pulses. Crowded gives two pulses of double size, so the total
            // healing is the same.
            Assert.Equal(4, calm.Count);
            Assert.All(calm, h => Assert.Equal(beat, h, 3));
            Assert.Equal(2, crowded.Count);
            Assert.All(crowded, h => Assert.Equal(2f * beat, h, 3));
        }
        finally { Game.EndRun(); Settings.honeyFieldCrowd.Value = crowd; }
    }
}
