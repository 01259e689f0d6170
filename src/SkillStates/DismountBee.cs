/*
 * Skill state that ends a ride. On the authority it sends the hero's RideBee state to main, then
 * ends at once; any priority may interrupt it.
 */
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using EntityStates;
using RoR2.Skills;


namespace Hivekeeper.SkillStates
{
    public class DismountBee : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (!isAuthority) return;
            var bodyMachine = Modules.BeeRide.BodyMachine(gameObject);
            if (bodyMachine && bodyMachine.state is RideBee) bodyMachine.SetNextStateToMain();
            outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Any;
        }
    }
}
