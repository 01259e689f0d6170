/*
 * Server-side helpers for minion AI. SetupFollowDrivers rebuilds a master's skill drivers so it
 * follows a custom anchor object, optionally keeping its attack and chase drivers.
 * IsFollowingAnchor tells whether one of the two anchor drivers is in control. EnemyTeams builds
 * the team mask used for enemy searches.
 */
using RoR2;
using RoR2.CharacterAI;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Hivekeeper.Modules
{
    internal static class AIUtil
    {
        /// <summary>
        /// Both names are matched against the dominant driver in IsFollowingAnchor, so renaming one
        /// here changes which drivers count as following.
        /// </summary>
        internal const string returnDriverName = "ReturnToAnchor";
        internal const string hoverDriverName = "HoverNearAnchor";

        // Replaces the master's skill drivers with drivers that follow a custom anchor target, optionally keeping the
        // attack (and chase) drivers. The kept drivers' public fields are copied and restored onto new components.
        internal static void SetupFollowDrivers(GameObject master, bool keepAttacks, bool keepChase, bool aimAtEnemy,
            float returnDistance, float hoverDistance)
        {
            var attacks = new List<Dictionary<FieldInfo, object>>();
            var fields = typeof(AISkillDriver).GetFields(BindingFlags.Public | BindingFlags.Instance);
            foreach (var driver in master.GetComponents<AISkillDriver>()) {
                // keepChase only takes effect together with keepAttacks, and it also keeps
                // non-skill drivers that move toward the current enemy.
                if (keepAttacks && (driver.skillSlot != SkillSlot.None || (keepChase && driver.moveTargetType == AISkillDriver.TargetType.CurrentEnemy))) {
                    var values = new Dictionary<FieldInfo, object>();
                    // Every public instance field is snapshotted by reflection so the driver can
                    // be rebuilt after the original is destroyed.
                    foreach (var field in fields) values[field] = field.GetValue(driver);
                    attacks.Add(values);
                }
                // DestroyImmediate is used instead of Destroy so the old drivers are gone before
                // the new ones are added in the same call.
                Object.DestroyImmediate(driver);
            }

            // Drivers are added in the order return, kept attacks, hover, idle. Return sprints
            // toward the anchor once it is farther than returnDistance.
            AddAnchorDriver(master, returnDriverName, returnDistance, AISkillDriver.MovementType.ChaseMoveTarget, true, AISkillDriver.AimType.MoveDirection);
            foreach (var values in attacks) {
                var driver = master.AddComponent<AISkillDriver>();
                foreach (var entry in values) entry.Key.SetValue(driver, entry.Value);
                // The copied override still points at a destroyed original driver, so it is
                // cleared.
                driver.nextHighPriorityOverride = null;
            }
            var hoverAim = aimAtEnemy ? AISkillDriver.AimType.AtCurrentEnemy : AISkillDriver.AimType.MoveDirection;
            AddAnchorDriver(master, hoverDriverName, hoverDistance, AISkillDriver.MovementType.ChaseMoveTarget, false, hoverAim);
            // Idle has minDistance 0, so it matches at any distance and stops the body when
            // nothing earlier applies. With hoverDistance 5 and returnDistance 20 and no attack to
            // use, a body 3 m from the anchor stops, at 10 m it hovers toward the anchor, and
            // beyond 20 m it sprints back.
            AddAnchorDriver(master, "Idle", 0f, AISkillDriver.MovementType.Stop, false, hoverAim);
        }

        private static void AddAnchorDriver(GameObject master, string name, float minDistance, AISkillDriver.MovementType movement, bool sprint, AISkillDriver.AimType aim)
        {
            var driver = master.AddComponent<AISkillDriver>();
            driver.customName = name;
            driver.skillSlot = SkillSlot.None;
            driver.moveTargetType = AISkillDriver.TargetType.Custom;
            driver.minDistance = minDistance;
            driver.movementType = movement;
            driver.aimType = aim;
            driver.ignoreNodeGraph = true;
            driver.shouldSprint = sprint;
        }

        internal static bool IsFollowingAnchor(BaseAI ai)
        {
            var driver = ai.skillDriverEvaluation.dominantSkillDriver;
            // No dominant driver counts as following, so an AI with nothing selected is still
            // treated as on its anchor.
            return !driver || driver.customName == returnDriverName || driver.customName == hoverDriverName;
        }

        internal static TeamMask EnemyTeams(TeamIndex team)
        {
            // Every team except neutral and the given one.
            var mask = TeamMask.allButNeutral;
            mask.RemoveTeam(team);
            return mask;
        }
    }
}
