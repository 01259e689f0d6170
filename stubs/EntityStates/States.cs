// Stand-in for the game's entity states (EntityStates): the state base classes the mod's skill
// states derive from, run by the stand-in EntityStateMachine, and the vanilla states it names.
using System;
using System.Linq;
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
            // The rate is set to 1/duration, as if every clip lasted one second, so a 0.5 second
            // duration gives rate 2 for any clip. The game's version sets it to the clip's length
            // divided by the duration.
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
        /// <summary>
        /// Both StartAimMode overloads do nothing in this stub. In the game they turn the character
        /// to face the aim for the duration.
        /// </summary>
        public void StartAimMode(float duration = 2f, bool snap = false) { }
        public void StartAimMode(Ray aimRay, float duration = 2f, bool snap = false) { }
        /// <summary>
        /// AddRecoil does nothing here, while the game's version kicks the camera by amounts within
        /// the given ranges.
        /// </summary>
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

    /// <summary>
    /// The body's main state: movement from the input bank, jumps, the animator's movement
    /// parameters, and the skills whose buttons are held.
    /// </summary>
    public class GenericCharacterMain : BaseState
    {
        public struct AnimParamAvailability { public bool isGrounded, isMoving, isSprinting; }
        public Animator modelAnimator;
        public bool hasModelAnimator;
        public AnimParamAvailability characterAnimParamAvailability;
        public Vector3 moveVector;

        public override void OnEnter()
        {
            base.OnEnter();
            modelAnimator = GetModelAnimator();
            hasModelAnimator = modelAnimator;
            if (hasModelAnimator)
                characterAnimParamAvailability = new AnimParamAvailability
                {
                    isGrounded = modelAnimator.parameters.Any(p => p.name == "isGrounded"),
                    isMoving = modelAnimator.parameters.Any(p => p.name == "isMoving"),
                    isSprinting = modelAnimator.parameters.Any(p => p.name == "isSprinting")
                };
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            moveVector = inputBank ? inputBank.moveVector : Vector3.zero;
            HandleMovements();
            ProcessJump();
            PerformInputs();
        }

        public override void Update()
        {
            base.Update();
            UpdateAnimationParameters();
        }

        public virtual void HandleMovements()
        {
            if (characterMotor) characterMotor.moveDirection = moveVector;
            if (characterDirection) characterDirection.moveVector = moveVector;
        }

        public virtual void ProcessJump()
        {
            // Only a grounded body jumps in this stub, straight up at its jumpPower. The game's
            // ProcessJump also allows air jumps up to the body's maximum jump count.
            if (inputBank && inputBank.jump.justPressed && characterMotor && characterMotor.isGrounded)
            {
                characterMotor.velocity.y = characterBody ? characterBody.jumpPower : 15f;
                characterMotor.isGrounded = false;
            }
        }

        public virtual void UpdateAnimationParameters()
        {
            if (!hasModelAnimator) return;
            if (characterAnimParamAvailability.isGrounded) modelAnimator.SetBool(AnimationParameters.isGrounded, isGrounded);
            if (characterAnimParamAvailability.isMoving) modelAnimator.SetBool(AnimationParameters.isMoving, moveVector.sqrMagnitude > 0.01f);
            if (characterAnimParamAvailability.isSprinting) modelAnimator.SetBool(AnimationParameters.isSprinting, characterBody && characterBody.isSprinting);
        }

        public virtual bool CanExecuteSkill(GenericSkill skillSlot) => true;

        void PerformInputs()
        {
            if (!inputBank || !skillLocator) return;
            Use(skillLocator.primary, inputBank.skill1);
            Use(skillLocator.secondary, inputBank.skill2);
            Use(skillLocator.utility, inputBank.skill3);
            Use(skillLocator.special, inputBank.skill4);
        }

        void Use(GenericSkill skill, InputBankTest.ButtonState button)
        {
            if (!skill || !skill.skillDef || !(skill.skillDef.mustKeyPress ? button.justPressed : button.down)) return;
            if (CanExecuteSkill(skill)) skill.ExecuteIfReady();
        }
    }
}
namespace EntityStates.Mage { public class MageCharacterMain : GenericCharacterMain { } }
namespace EntityStates.FlyingVermin.Weapon
{
    /// <summary>The Blind Pest's spit: one projectile from the mouth along the aim, then back to main after the duration.</summary>
    public class Spit : BaseState
    {
        public static GameObject projectilePrefab;
        public static float damageCoefficient = 2f, baseDuration = 2f;

        public override void OnEnter()
        {
            base.OnEnter();
            FireProjectile();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= baseDuration / attackSpeedStat && isAuthority) outer.SetNextStateToMain();
        }

        public void FireProjectile() =>
            MonoMod.HookChain.Build(On.EntityStates.FlyingVermin.Weapon.Spit.fireProjectile, (On.EntityStates.FlyingVermin.Weapon.Spit.orig_FireProjectile)FireProjectileCore, (h, o) => s => h(o, s))(this);

        static void FireProjectileCore(Spit self)
        {
            if (!self.isAuthority || !projectilePrefab || !RoR2.Projectile.ProjectileManager.instance) return;
            Ray aim = self.GetAimRay();
            Transform muzzle = self.FindModelChild("MuzzleMouth");
            RoR2.Projectile.ProjectileManager.instance.FireProjectile(new RoR2.Projectile.FireProjectileInfo
            {
                projectilePrefab = projectilePrefab, owner = self.gameObject, position = muzzle ? muzzle.position : aim.origin,
                rotation = Util.QuaternionSafeLookRotation(aim.direction), damage = self.damageStat * damageCoefficient, crit = self.RollCrit(),
                damageTypeOverride = DamageType.Generic | DamageSource.Primary
            });
        }
    }
}
