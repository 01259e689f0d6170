// Stand-in for the game's entity states (EntityStates): the state base classes the mod's skill
// states derive from, run by the stand-in EntityStateMachine, and the vanilla states it names.
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float age, fixedAge;
        public GameObject gameObject => outer.gameObject;
        public Transform transform => outer.transform;
        public CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        public CharacterMotor characterMotor => outer.GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => outer.GetComponent<CharacterDirection>();
        public InputBankTest inputBank => outer.GetComponent<InputBankTest>();
        public SkillLocator skillLocator => outer.GetComponent<SkillLocator>();
        public HealthComponent healthComponent => outer.GetComponent<HealthComponent>();
        public ModelLocator modelLocator => outer.GetComponent<ModelLocator>();
        public TeamComponent teamComponent => outer.GetComponent<TeamComponent>();
        public bool isAuthority => characterBody ? characterBody.hasEffectiveAuthority : true;
        public bool isGrounded => characterMotor && characterMotor.isGrounded;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void ModifyNextState(EntityState nextState) { }
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }

        public Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;
        public Animator GetModelAnimator() => GetModelTransform() ? GetModelTransform().GetComponent<Animator>() : null;
        public ChildLocator GetModelChildLocator() => GetModelTransform() ? GetModelTransform().GetComponent<ChildLocator>() : null;
        public TeamIndex GetTeam() => teamComponent ? teamComponent.teamIndex : TeamIndex.None;

        public void PlayAnimation(string layerName, string animationStateName) => PlayCrossfade(layerName, animationStateName, 0f);
        public void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration, float transition = 0f) =>
            PlayCrossfade(layerName, animationStateName, playbackRateParam, duration, transition);
        public void PlayCrossfade(string layerName, string animationStateName, float crossfadeDuration)
        {
            Animator animator = GetModelAnimator();
            if (animator) animator.CrossFadeInFixedTime(animationStateName, crossfadeDuration, animator.GetLayerIndex(layerName));
        }
        public void PlayCrossfade(string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration)
        {
            Animator animator = GetModelAnimator();
            if (animator && duration > 0f) animator.SetFloat(playbackRateParam, 1f / duration);
            PlayCrossfade(layerName, animationStateName, crossfadeDuration);
        }
        public static void Destroy(UnityEngine.Object o) => UnityEngine.Object.Destroy(o);
        public static T Instantiate<T>(T original) where T : UnityEngine.Object => UnityEngine.Object.Instantiate(original);
        public T GetComponent<T>() => outer.GetComponent<T>();
        public Transform FindModelChild(string childName) => GetModelChildLocator() ? GetModelChildLocator().FindChild(childName) : null;
    }

    public class BaseState : EntityState
    {
        public float attackSpeedStat = 1f, damageStat, critStat, moveSpeedStat;
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterBody)
            {
                attackSpeedStat = characterBody.attackSpeed;
                damageStat = characterBody.damage;
                critStat = characterBody.crit;
                moveSpeedStat = characterBody.moveSpeed;
            }
        }
        public Ray GetAimRay() => inputBank ? new Ray(inputBank.aimOrigin, inputBank.aimDirection) : new Ray(transform.position, transform.forward);
        public void StartAimMode(float duration = 2f, bool snap = false) { }
        public void StartAimMode(Ray aimRay, float duration = 2f, bool snap = false) { }
        public void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax) { }
        public bool RollCrit() => characterBody && Util.CheckRoll(characterBody.crit, characterBody.master);
    }

    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot;
        public bool IsKeyDownAuthority() => activatorSkillSlot && inputBank && inputBank.IsButtonDown(skillLocator.FindSkillSlot(activatorSkillSlot));
    }

    public class Idle : EntityState { }

    public static class AnimationParameters
    {
        public static readonly int isGrounded = Animator.StringToHash("isGrounded"), isMoving = Animator.StringToHash("isMoving"),
            isSprinting = Animator.StringToHash("isSprinting");
    }

    public class GenericCharacterMain : BaseState
    {
        public struct AnimParamAvailability { public bool isGrounded, isMoving, isSprinting; }
        public Animator modelAnimator;
        public bool hasModelAnimator;
        public AnimParamAvailability characterAnimParamAvailability;
        public Vector3 moveVector;
        public virtual void HandleMovements() { }
        public virtual void UpdateAnimationParameters() { }
        public virtual void ProcessJump() { }
        public virtual bool CanExecuteSkill(GenericSkill skillSlot) => true;
    }
}
namespace EntityStates.Mage { public class MageCharacterMain : GenericCharacterMain { } }
namespace EntityStates.FlyingVermin.Weapon { public class Spit : BaseState { } }
