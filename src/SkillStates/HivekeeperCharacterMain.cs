/*
 * Main state for the hero, built on the mage's main state. While grounded and sprinting, it turns
 * the sprint animation flag back off whenever the model's GroundedLegs component is working and
 * ground placement is enabled.
 */
using EntityStates;
using Hivekeeper.Modules;
using UnityEngine;
using RoR2;

namespace Hivekeeper.SkillStates
{
    public class HivekeeperCharacterMain : EntityStates.Mage.MageCharacterMain
    {
        GroundedLegs legs;

        public override void OnEnter()
        {
            base.OnEnter();
            var model = GetModelTransform();
            legs = model ? model.GetComponent<GroundedLegs>() : null;
        }

        public override void UpdateAnimationParameters()
        {
            base.UpdateAnimationParameters();
            // Only grounded sprinting is affected, and only when the animator has a sprint
            // parameter.
            if (!hasModelAnimator || !characterAnimParamAvailability.isSprinting || !isGrounded) return;
            if (!GroundedLegs.groundEnabled || !legs || !legs.working) return;
            var animator = modelAnimator;
            if (animator) animator.SetBool(AnimationParameters.isSprinting, false);
        }
    }
}
