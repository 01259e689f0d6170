/*
 * Runs a one-time health check on the mod's setup a few seconds after the first Hivekeeper body
 * starts, and logs the result as one line. Start reports every instance to PerfReport, but the
 * static done flag lets only the first instance schedule Check. Check asks Run to test each
 * expected piece, collecting a description of every failure and counting every test made. It then
 * builds a short model summary from static flags on other classes and the body's GroundedLegs. It
 * logs an info line when nothing failed and a warning otherwise.
 */
using System;
using System.Collections.Generic;
using Hivekeeper.SkillStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace Hivekeeper.Modules
{
    // A couple of seconds after the first Hivekeeper is spawned, this checks that what the mod
    // set up is actually there: the state machines, the bee prefabs, the grounded legs, the
    // skin, the animation layout. Every failure goes to the log.
    public class SelfCheck : MonoBehaviour
    {
        /// <summary>
        /// Delay in seconds before Check runs; it is passed to Invoke once and never repeated.
        /// </summary>
        const float firstCheckTime = 2f;

        // The animation layers and states the model is expected to have, as layer name,
        // state name.
        static readonly string[] layers = { "Gesture, Additive", "Gesture Left, Additive", "Gesture Right, Additive" };
        /// <summary>
        /// Each row is tested by resolving the layer by name and then looking for the state on that
        /// layer only, so a state found on a different layer still counts as missing; "Empty" is
        /// therefore checked once per side layer.
        /// </summary>
        static readonly string[,] states =
        {
            { "Gesture Left, Additive", "FireGauntletLeft" },
            { "Gesture Right, Additive", "FireGauntletRight" },
            { "Gesture, Additive", "HoldGauntletsUp" },
            { "Gesture, Additive", "FireNovaBomb" },
            { "Gesture, Additive", "PrepWall" },
            { "Gesture, Additive", "FireWall" },
            { "Gesture, Additive", "ChargeNovaBomb" },
            { "Gesture, Additive", "BufferEmpty" },
            { "Gesture, Additive", "Cast1Right" },
            { "Gesture Left, Additive", "Empty" },
            { "Gesture Right, Additive", "Empty" },
        };
        /// <summary>
        /// Matched by exact string against the names of the animator's parameters.
        /// </summary>
        static readonly string[] parameters =
        {
            "FireGauntlet.playbackRate", "FireNovaBomb.playbackRate", "PrepWall.playbackRate",
            "ChargeNovaBomb.playbackRate",
        };
        /// <summary>
        /// Looked up by name through the model's ChildLocator, one check per name.
        /// </summary>
        static readonly string[] children = { "MuzzleLeft", "MuzzleRight", "JetOn", "FootL", "FootR" };
        /// <summary>
        /// Custom names that FindByCustomName must find on the body's own game object.
        /// </summary>
        static readonly string[] machines = { "Body", "Weapon", "Jet", "Hive" };

        /// <summary>
        /// Static, so it is shared by every instance and never reset: after the first Start sets
        /// it, no later body schedules a check.
        /// </summary>
        static bool done;

        // Number of enabled instances of this component.
        internal static int alive;

        void OnEnable() { alive++; }
        void OnDisable() { alive--; }

        /// <summary>
        /// PerfReport runs for every instance before the done gate, and its exception is handed to
        /// Guard.Fail so a failure there cannot stop the check from being scheduled.
        /// </summary>
        void Start()
        {
            try { PerfReport.OnHivekeeperStart(GetComponent<CharacterBody>()); }
            catch (Exception e) { Guard.Fail(PerfSite.Report, e); }

            if (done) return;
            done = true;
            // Invoke calls Check on this same component, so Run inspects this body's components
            // and model.
            Invoke(nameof(Check), firstCheckTime);
        }

        void Check()
        {
            try
            {
                // Run fills missing and returns the number of tests made, giving a warning such as
                // "2 of 40 checks failed".
                List<string> missing = new List<string>();
                int checks = Run(missing);
                int mounted;
                int saddles;
                // Only the second count is used here: any value above zero adds " with saddle" to
                // the summary.
                BeeContent.CountMounts(out mounted, out saddles);
                // Example: own models everywhere, saddles present, and legs on with one running
                // give "models: Hivekeeper own, bees own with saddle, hive own; legs on (1
                // running)".
                string config = "models: Hivekeeper " + Look(HivekeeperSurvivor.usesCustomModel)
                    + ", bees " + Look(BeeContent.usesCustomModel) + (saddles > 0 ? " with saddle" : "")
                    + ", hive " + Look(HivePrefab.usesCustomModel)
                    + "; legs " + LegsState()
                    + (HivekeeperSurvivor.capePhysicsOff ? "; cape physics off" : "");
                if (missing.Count == 0)
                    HivekeeperPlugin.Log.LogInfo("Self-check OK (" + checks + " checks; " + config + ")");
                else
                    HivekeeperPlugin.Log.LogWarning("Self-check: " + missing.Count + " of " + checks
                        + " checks failed: " + string.Join("; ", missing.ToArray()) + " (" + config + ")");
            }
            catch (Exception e)
            {
                // Any exception thrown by Run or while building the summary ends up here, so a
                // failing check only produces a warning.
                HivekeeperPlugin.Log.LogWarning("Self-check could not run: " + e);
            }
        }

        static string Look(bool custom)
        {
            return custom ? "own" : "recolored";
        }

        /// <summary>
        /// Returns "none" or "broken" for this body's legs first; otherwise it reports the static
        /// on/off flag and running count shared by all GroundedLegs.
        /// </summary>
        string LegsState()
        {
            ModelLocator locator = GetComponent<ModelLocator>();
            GroundedLegs legs = locator && locator.modelTransform ? locator.modelTransform.GetComponent<GroundedLegs>() : null;
            if (!legs) return "none";
            if (legs.broken) return "broken";
            return (GroundedLegs.groundEnabled ? "on" : "off") + " (" + GroundedLegs.activeCount + " running)";
        }

        /// <summary>
        /// Every test increments checks before testing, so passing and failing tests count alike
        /// and the total varies with which branches run.
        /// </summary>
        int Run(List<string> missing)
        {
            int checks = 0;
            checks++;
            if (HivekeeperPlugin.failedSteps.Count > 0)
                missing.Add("setup of " + string.Join(", ", HivekeeperPlugin.failedSteps.ToArray()) + " (see the error above in the log)");

            checks++;
            // Exactly three masters are expected at indexes 0 to 2; Unity's bool conversion also
            // treats destroyed objects as missing.
            if (!BeeContent.masters[0] || !BeeContent.masters[1] || !BeeContent.masters[2])
                missing.Add("bee prefabs");

            checks++;
            if (!QueenContent.queenMaster)
                missing.Add("Honey Vagrant prefab");
            checks++;
            if (!QueenAttackContent.projectile)
                missing.Add("honey shot prefab");
            checks++;
            if (!HivePrefab.prefab)
                missing.Add("hive prefab");

            checks++;
            if (!WhipContent.lashEffect)
                missing.Add("honey lash effect");
            checks++;
            if (!BombContent.explosionEffect || !BombContent.puffEffect)
                missing.Add("honey explosion / puff effect");

            checks++;
            if (!HivekeeperSkills.dismountSkill)
                missing.Add("Jump Off skill");
            checks++;
            if (!HiveContent.rideBuff || !HiveContent.rideRestBuff)
                missing.Add("ride buffs");
            checks++;
            // GetStateIndex returns -1 for a type the catalog does not hold, so either ride state
            // missing fails this one check.
            if (EntityStateCatalog.GetStateIndex(typeof(RideBee)) == -1
                || EntityStateCatalog.GetStateIndex(typeof(BeeRidden)) == -1)
                missing.Add("ride states (not registered)");
            checks++;
            if (!BeeRide.Seat(GetComponent<CharacterBody>()))
                missing.Add("bee seat under the ModelBase");
            int mounted;
            int saddles;
            BeeContent.CountMounts(out mounted, out saddles);
            checks++;
            // Every bee body must carry a mount; for example 2 mounts for 3 bodies fails.
            if (mounted < BeeContent.bodies.Length)
                missing.Add("ride mount on the bee models");
            // The saddle test exists only for the custom bee model with its saddle files present,
            // so in other setups it is neither run nor counted.
            if (BeeContent.usesCustomModel && BeeContent.SaddleFilesExist)
            {
                checks++;
                if (saddles < BeeContent.bodies.Length)
                    missing.Add("bee saddle");
            }
            checks++;
            if (!BeeCatchTracker.indicatorPrefab || !GetComponent<BeeCatchTracker>())
                missing.Add("bee catch marker");

            checks++;
            if (!HivekeeperSkills.smokerSkill || EntityStateCatalog.GetStateIndex(typeof(Smoker)) == -1)
                missing.Add("Smoker skill or state");
            checks++;
            if (!SmokerContent.cloudEffect || !SmokerContent.speedBuff)
                missing.Add("Smoker cloud effect / speed buff");
            checks++;
            if (!GetComponent<SmokerSwitch>())
                missing.Add("Smoker switch on the body");

            // One test per skill, each needing its own icon.
            foreach (SkillDef skill in HivekeeperSkills.skills)
            {
                checks++;
                if (!HivekeeperSkills.HasOwnIcon(skill))
                    missing.Add("icon of the skill '" + skill.skillName + "'");
            }

            foreach (string machine in machines)
            {
                checks++;
                if (!EntityStateMachine.FindByCustomName(gameObject, machine))
                    missing.Add("state machine '" + machine + "'");
            }

            // If "Body" was not found, the loop above already reported it and this test passes
            // because body is null.
            EntityStateMachine body = EntityStateMachine.FindByCustomName(gameObject, "Body");
            checks++;
            if (body && body.mainStateType.stateType != typeof(HivekeeperCharacterMain))
                missing.Add("main state of the 'Body' state machine");

            ModelLocator locator = GetComponent<ModelLocator>();
            Transform model = locator ? locator.modelTransform : null;
            checks++;
            // Without a model, Run returns here, so the legs, child, animation and skin tests are
            // neither run nor counted.
            if (!model)
            {
                missing.Add("model");
                return checks;
            }

            // Only the own model has grounded legs to check: the recolored fallback keeps
            // the game's own.
            if (HivekeeperSurvivor.usesCustomModel)
            {
                GroundedLegs legs = model.GetComponent<GroundedLegs>();
                checks++;
                if (!legs)
                    missing.Add("grounded legs");
                else if (legs.broken)
                    missing.Add("grounded legs (switched off after an error, see above in the log)");
            }

            // With no ChildLocator, each expected child is reported separately.
            ChildLocator children = model.GetComponent<ChildLocator>();
            foreach (string child in SelfCheck.children)
            {
                checks++;
                if (!children || !children.FindChild(child))
                    missing.Add("model child '" + child + "'");
            }

            Animator animator = model.GetComponent<Animator>();
            checks++;
            // Without a controller, none of the layer, state or parameter tests run or count.
            if (!animator || !animator.runtimeAnimatorController)
            {
                missing.Add("animator controller (animations not checked)");
            }
            else
            {
                foreach (string layer in SelfCheck.layers)
                {
                    checks++;
                    if (animator.GetLayerIndex(layer) < 0)
                        missing.Add("animation layer '" + layer + "'");
                }
                for (int i = 0; i < states.GetLength(0); i++)
                {
                    checks++;
                    int layer = animator.GetLayerIndex(states[i, 0]);
                    // A missing layer also reports each of its states as missing animations,
                    // adding to the layer's own failure.
                    if (layer < 0 || !animator.HasState(layer, Animator.StringToHash(states[i, 1])))
                        missing.Add("animation '" + states[i, 1] + "'");
                }
                HashSet<string> have = new HashSet<string>();
                // A set of the existing parameter names makes each lookup below a simple Contains.
                foreach (AnimatorControllerParameter parameter in animator.parameters) have.Add(parameter.name);
                foreach (string parameter in SelfCheck.parameters)
                {
                    checks++;
                    if (!have.Contains(parameter))
                        missing.Add("animation parameter '" + parameter + "'");
                }
            }

            CharacterModel skin = model.GetComponent<CharacterModel>();
            checks++;
            // An empty renderer list is one failure, and the per-renderer tests are skipped.
            if (!skin || skin.baseRendererInfos == null || skin.baseRendererInfos.Length == 0)
            {
                missing.Add("skin (the model shows no renderers)");
            }
            else
            {
                foreach (CharacterModel.RendererInfo info in skin.baseRendererInfos)
                {
                    checks++;
                    // Each renderer reports at most its first problem, in the order renderer,
                    // material, mesh; only skinned renderers get the mesh test.
                    SkinnedMeshRenderer skinned = info.renderer as SkinnedMeshRenderer;
                    if (!info.renderer)
                        missing.Add("a renderer of the skin");
                    else if (!info.defaultMaterial)
                        missing.Add("material of '" + info.renderer.name + "'");
                    else if (skinned && !skinned.sharedMesh)
                        missing.Add("mesh of '" + info.renderer.name + "'");
                }
            }
            return checks;
        }
    }
}
