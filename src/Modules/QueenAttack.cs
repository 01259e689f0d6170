/*
 * Adds a slow honey cannon to the Honey Vagrant: QueenAttackContent clones and recolors the stock
 * cannon projectile once, and each QueenAttack component fires it from its body on the server.
 * FixedUpdate counts a timer down and calls Fire, which looks up the owner or its stored stats,
 * picks a target with FindTarget, sets the next interval from attack speed and the minion limit,
 * and scales damage to make up for any capping. Create must run before any shot: with no
 * projectile the component does nothing. The shots and the Vagrant's own skill uses are counted in
 * Perf for the performance line.
 */
using System;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace Hivekeeper.Modules
{
    // The Honey Vagrant's honey shot: the Vagrant's cannon ball, cloned, recolored and without
    // explosion push.
    internal static class QueenAttackContent
    {
        // The cloned projectile; null when the stock one was not found.
        internal static GameObject projectile;

        internal static void Create()
        {
            // WaitForCompletion blocks until the stock prefab has loaded, so the clone is made
            // straight away.
            var stock = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Vagrant/VagrantCannon.prefab")
                .WaitForCompletion();
            if (!stock)
            {
                HivekeeperPlugin.Log.LogWarning("VagrantCannon not found: the Honey Vagrant gets no honey shot");
                return;
            }
            // The projectile clone is registered for networking; the ghost clone below is not, as
            // it is only the visual.
            projectile = PrefabAPI.InstantiateClone(stock, "HivekeeperHoneyCannon", true);
            var net = projectile.GetComponent<ProjectileNetworkTransform>();
            // The projectile's position is sent 15 times per second.
            if (net) net.positionTransmitInterval = 1f / 15f;
            var ghost = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Vagrant/VagrantCannonGhost.prefab")
                .WaitForCompletion();
            if (ghost)
            {
                // If the stock ghost is not found, the clone keeps the stock ghost.
                var recolored = PrefabAPI.InstantiateClone(ghost, "HivekeeperHoneyCannonGhost", false);
                Recolor.honey.ShiftHierarchy(recolored);
                ModelUtil.SetProjectileGhost(projectile.GetComponent<ProjectileController>(), recolored);
            }
            var boom = projectile.GetComponent<ProjectileImpactExplosion>();
            if (boom)
            {
                // Only one effect is replaced: the impact effect if set, otherwise the explosion
                // effect.
                if (boom.impactEffect) boom.impactEffect = Recolor.honey.CloneEffect(
                    boom.impactEffect, "HivekeeperHoneyCannonExplosion");
                else if (boom.explosionEffect) boom.explosionEffect = Recolor.honey.CloneEffect(
                    boom.explosionEffect, "HivekeeperHoneyCannonExplosion");
                // Removes the explosion's push; Fire also fires with force 0.
                boom.bonusBlastForce = Vector3.zero;
            }
            ContentAddition.AddProjectile(projectile);
        }
    }

    // The Honey Vagrant's honey shot, server-side: every baseInterval seconds at its attack speed,
    // capped by the minion attack speed limit. Target: the owner's ping, else the Honey Heart's
    // focus in range, else a marked enemy in sight, else any enemy in sight. Damage is the owner's
    // damage times the settings percentage.
    public class QueenAttack : MonoBehaviour
    {
        // Seconds between shots at attack speed 1, and the search range.
        public static float baseInterval = 1f;
        public static float range = 50f;
        CharacterBody body;
        /// <summary>
        /// Starts at 0, so the first physics step with a living body and a target fires at once.
        /// </summary>
        float timer;
        static float stepProbe;

        void Awake() { body = GetComponent<CharacterBody>(); }

        void FixedUpdate()
        {
            // Shots are fired only on the server; on clients the component does nothing each step.
            if (!NetworkServer.active || !QueenAttackContent.projectile || !body
                || !body.healthComponent || !body.healthComponent.alive) return;
            timer -= Time.fixedDeltaTime;
            if (timer > 0) return;
            var t = Perf.Begin();
            try { Fire(); }
            catch (Exception e)
            {
                Guard.Fail(PerfSite.QueenAttack, e);
                // After a failure the next try waits 1 s rather than repeating the error every
                // physics step.
                timer = 1f;
            }
            // Reached after a caught exception too, so the step's time is always recorded.
            Perf.End(PerfSite.QueenAttack, t);
        }

        void Fire()
        {
            var ownerMaster = MinionStats.GetOwnerMaster(body);
            // With the hive staying after its owner's death, the owner's stored stats stand in
            // for a dead owner's damage.
            var staysOnDeath = Settings.hiveStaysOnDeath.Value;
            // With the hive staying on death only a living owner body counts; otherwise GetOwner
            // is used as it stands.
            var owner = staysOnDeath ? MinionStats.LivingOwnerBody(ownerMaster) : MinionStats.GetOwner(body);
            var frozen = !owner && staysOnDeath
                ? HiveOwnerStats.Of(ownerMaster) : null;
            var target = (owner || frozen) ? FindTarget(ownerMaster) : null;
            // With no owner stats or no target it tries again in 0.25 s instead of waiting a full
            // interval.
            if (!target) { timer = 0.25f; return; }
            // frozen is not null here when owner is missing, since a target is only searched for
            // when one of them is set.
            var ownerDamage = owner ? owner.damage : frozen.damage;
            // The interval follows the attack speed up to the minion attack speed limit.
            var speed = Mathf.Max(body.attackSpeed, 0.1f);
            var limit = MinionStats.AttackSpeedLimit();
            // A limit of 0 or less means no cap. With limit 2, base attack speed 1 and attack
            // speed 4, capped is 2 and the next shot comes in 0.5 s instead of 0.25 s.
            var capped = limit > 0 ? Mathf.Min(speed, limit * Mathf.Max(body.baseAttackSpeed, 0.01f)) : speed;
            timer = baseInterval / capped;
            // While the limit bites, the damage grows by the share of physics steps the longer
            // interval adds.
            var damageScale = 1f;
            if (capped < speed)
            {
                // Whole physics steps are counted because the timer only reaches zero on a step.
                // With 1/64 s steps, 0.5 s takes 32 steps and 0.25 s takes 16, so damageScale is
                // 2.
                damageScale = (float) TimerSteps(baseInterval / capped) / TimerSteps(baseInterval / speed);
                Perf.honeyShotsLimited++;
            }
            Perf.honeyShots++;
            var position = body.corePosition + Vector3.down * 1.5f;
            var direction = target.transform.position - position;
            var work = Perf.WorkStart();
            // The Vagrant is the owner, so hits are credited to it. Damage is owner damage times
            // the percentage times damageScale: 20 at 150 percent with scale 2 gives 60.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = QueenAttackContent.projectile,
                position = position,
                rotation = Util.QuaternionSafeLookRotation(direction),
                owner = gameObject,
                damage = ownerDamage * Settings.queenShotDamagePercent.Value / 100f * damageScale,
                force = 0f,
                crit = body.RollCrit(),
                damageTypeOverride = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic,
                    DamageSource.Special),
            });
            Perf.WorkEnd(work);
        }

        // The physics steps the timer takes to count the interval down to zero or below,
        // at most 100000.
        static int TimerSteps(float interval)
        {
            var dt = Time.fixedDeltaTime;
            // A step length of 0 or less returns 1, so the loop never runs without end and both
            // calls in Fire give a scale of 1.
            if (dt <= 0f) return 1;
            stepProbe = interval;
            var steps = 0;
            do
            {
                stepProbe -= dt;
                steps++;
            } while (stepProbe > 0f && steps < 100000);
            return steps;
        }

        void Start()
        {
            // Counts the Vagrant's own skill uses for the performance line: primary as barrages,
            // secondary as tracking bombs.
            if (NetworkServer.active && body) body.onSkillActivatedServer += CountOwnSkill;
        }

        void OnDestroy()
        {
            // ReferenceEquals with null, not Unity's null check, so the handler is still removed
            // when the body object is already destroyed.
            if (!ReferenceEquals(body, null)) body.onSkillActivatedServer -= CountOwnSkill;
        }

        void CountOwnSkill(GenericSkill skill)
        {
            var locator = body ? body.skillLocator : null;
            if (!locator || ReferenceEquals(skill, null)) return;
            // Skills other than primary and secondary are not counted.
            if (ReferenceEquals(skill, locator.primary)) Perf.queenBarrages++;
            else if (ReferenceEquals(skill, locator.secondary)) Perf.queenTrackingBombs++;
        }

        // The owner's ping if it is a living enemy within twice the range, then the Honey Heart's
        // focus in range, then the first marked enemy in sight, else the first enemy in sight.
        HurtBox FindTarget(CharacterMaster ownerMaster)
        {
            var hive = HiveController.FindHive(ownerMaster);
            var focus = hive ? hive.focusTarget : null;
            var pinger = ownerMaster && ownerMaster.playerCharacterMasterController
                ? ownerMaster.playerCharacterMasterController.pingerController : null;
            var pingObject = pinger ? pinger.currentPing.targetGameObject : null;
            var pinged = pingObject ? pingObject.GetComponent<CharacterBody>() : null;
            // range * range * 4 is the square of twice the range, so with range 50 a ping up to
            // 100 m away is followed.
            if (pinged && pinged.mainHurtBox && pinged.healthComponent && pinged.healthComponent.alive
                && pinged.teamComponent && pinged.teamComponent.teamIndex != body.teamComponent.teamIndex
                && (pinged.corePosition - body.corePosition).sqrMagnitude <= range * range * 4f)
                return pinged.mainHurtBox;
            if (HiveContent.IsFocus(hive, focus) && focus.mainHurtBox
                && (focus.corePosition - body.corePosition).sqrMagnitude <= range * range)
                return focus.mainHurtBox;
            var from = body.corePosition;
            // Only teams that are enemies of the Vagrant's own team are collected, within range.
            var hits = TargetSearch.Collect(from, range, AIUtil.EnemyTeams(body.teamComponent.teamIndex));
            HurtBox anyTarget = null;
            for (var i = 0; i < hits.Count; i++)
            {
                var hurtBox = hits[i].hurtBox;
                var candidate = hurtBox.healthComponent ? hurtBox.healthComponent.body : null;
                // A candidate is skipped unless it is marked or no target in sight has been found
                // yet, so after the first unmarked target only marked ones cost a ray.
                if (!candidate || !(candidate.HasBuff(HiveContent.markBuff) || !anyTarget)) continue;
                // The line-of-sight ray is checked last, as the most costly test.
                if (TargetSearch.LineOfSight(from, hits[i].position))
                {
                    if (candidate.HasBuff(HiveContent.markBuff)) return hurtBox;
                    anyTarget = hurtBox;
                }
            }
            // Null when no enemy in range is in sight; Fire then tries again in 0.25 s.
            return anyTarget;
        }
    }
}
