/*
 * Swaps a body's utility skill for the smoker skill while the hive-lockout buff is on it, and
 * leaves server-side ground clouds that slow enemy teams. SmokerSwitch checks the buff on every
 * physics step and adds or removes a skill override keyed on itself. It also scales movement for
 * its own body while that body has the smoker speed buff. SmokerCloud objects are created only
 * through Spawn, which sets team, radius and duration. Each cloud then runs its slow pass and
 * visual puffs on fixed schedules until its age reaches its duration.
 */
using System.Collections.ObjectModel;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace Hivekeeper.Modules
{
    // While the hive-lockout buff is on the body, its utility skill is replaced by the smoker skill.
    public class SmokerSwitch : MonoBehaviour
    {
        private CharacterBody body;
        private SkillLocator skillLocator;
        /// <summary>
        /// Slot the override went on; removal uses this field rather than reading the locator
        /// again.
        /// </summary>
        private GenericSkill overriddenSlot;
        private bool overridden;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            skillLocator = GetComponent<SkillLocator>();
            if (body) body.onRecalculateStats += OnRecalculateStats;
        }

        private void OnDestroy()
        {
            if (body) body.onRecalculateStats -= OnRecalculateStats;
            // Removes the override if the component goes away while the buff is still on.
            SetSmoker(false);
        }

        private void FixedUpdate()
        {
            try
            {
                bool want = body && HiveContent.hiveLockoutBuff && body.HasBuff(HiveContent.hiveLockoutBuff);
                // Acting only on a change means each buff gain or loss sets or unsets the override
                // once.
                if (want != overridden) SetSmoker(want);
            }
            catch (System.Exception e) { Guard.Fail(PerfSite.Smoker, e); }
        }

        private void SetSmoker(bool on)
        {
            SkillDef skill = HivekeeperSkills.smokerSkill;
            if (on)
            {
                overriddenSlot = skillLocator ? skillLocator.utility : null;
                // Returning here leaves overridden false, so FixedUpdate retries every step until
                // both the slot and the skill exist.
                if (!overriddenSlot || !skill) return;
                // UnsetSkillOverride below passes the same source, skill and priority as this
                // call.
                overriddenSlot.SetSkillOverride(this, skill, GenericSkill.SkillOverridePriority.Upgrade);
                overridden = true;
            }
            else
            {
                // If enabling never took effect there is nothing to remove, so only the fields are
                // reset.
                if (overridden && overriddenSlot && skill)
                    overriddenSlot.UnsetSkillOverride(this, skill, GenericSkill.SkillOverridePriority.Upgrade);
                overriddenSlot = null; overridden = false;
            }
        }

        private void OnRecalculateStats(CharacterBody statsBody)
        {
            try
            {
                if (!statsBody || !SmokerContent.speedBuff || !statsBody.HasBuff(SmokerContent.speedBuff)) return;
                // Negative settings clamp to no change; a setting of 30 gives 1 + 30/100 = 1.3, so
                // both stats become 130%.
                float gain = 1f + Mathf.Max(0f, Settings.smokerSpeedPercent.Value) / 100f;
                statsBody.moveSpeed *= gain;
                statsBody.acceleration *= gain;
            }
            catch (System.Exception e) { Guard.Fail(PerfSite.Smoker, e); }
        }
    }

    // A short-lived cloud on the ground that slows enemies inside its radius.
    public class SmokerCloud : MonoBehaviour
    {
        /// <summary>
        /// These are static, so every cloud shares them, including clouds already alive.
        /// </summary>
        public static float tickInterval = 0.25f;
        public static float slowTime = 0.5f;
        public static float puffInterval = 1.25f;
        private TeamIndex team;
        /// <summary>
        /// nextTick and nextPuff start at 0, so the first step both slows and puffs.
        /// </summary>
        private float radius, duration, age, nextTick = 0f, nextPuff = 0f;

        internal static void Spawn(Vector3 position, TeamIndex team)
        {
            if (!NetworkServer.active) return;
            SmokerCloud cloud = new GameObject("HivekeeperSmokerCloud") { transform = { position = position } }.AddComponent<SmokerCloud>();
            cloud.team = team;
            cloud.radius = Settings.smokerRadius.Value;
            cloud.duration = Settings.smokerDuration.Value;
        }

        private void FixedUpdate()
        {
            try { Tick(); }
            catch (System.Exception e) { Guard.Fail(PerfSite.Smoker, e); Destroy(gameObject); }
        }

        private void Tick()
        {
            // A duration of zero or less destroys the cloud on its first step, before any puff or
            // slow.
            if (!NetworkServer.active || age >= duration) { Destroy(gameObject); return; }

            if (age >= nextPuff)
            {
                // The first puff always; later ones only while more than half an interval remains.
                if (age <= 0f || duration - age > 0.5f * puffInterval) Puff();
                // Adding the interval, rather than setting it from age, keeps puffs on multiples
                // of 1.25 whatever the step size.
                nextPuff += puffInterval;
            }
            // A slow lasts 0.5 and a new one comes every 0.25, so an enemy stays slowed while
            // inside and for up to 0.5 after leaving.
            if (age >= nextTick) { nextTick += tickInterval; SlowEnemies(); }
            age += Time.fixedDeltaTime;
        }

        private void Puff()
        {
            if (!SmokerContent.cloudEffect) return;
            // A radius of 12 gives scale 1 and a radius of 6 gives 0.5; the final true transmits
            // the effect.
            EffectManager.SpawnEffect(SmokerContent.cloudEffect, new EffectData { origin = transform.position, scale = radius / SmokerContent.effectRadius }, true);
        }

        private void SlowEnemies()
        {
            // Slow50 is a timed buff - it runs out after slowTime on its own, so there is no
            // cleanup for the cloud to do when it goes.
            BuffDef slow = RoR2Content.Buffs.Slow50;
            if (!slow) return;
            TeamMask mask = AIUtil.EnemyTeams(team);
            Vector3 origin = transform.position;
            float radiusSqr = radius * radius;
            // Walks team indices from Neutral up to 5, keeping only those in the enemy mask of the
            // cloud's team.
            for (TeamIndex index = TeamIndex.Neutral; (int)index < 6; index++)
            {
                if (!mask.HasTeam(index)) continue;
                ReadOnlyCollection<TeamComponent> members = TeamComponent.GetTeamMembers(index);
                for (int i = 0; i < members.Count; i++)
                {
                    CharacterBody body = members[i] ? members[i].body : null;
                    if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                    if ((body.corePosition - origin).sqrMagnitude > radiusSqr) continue;
                    body.AddTimedBuff(slow, slowTime);
                }
            }
        }
    }
}
