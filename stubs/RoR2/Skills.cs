// Stand-in for the game's skills and state machines (RoR2, RoR2.Skills): input buttons run
// GenericSkill.ExecuteIfReady, the SkillDef checks stock and readiness and makes the next state,
// and the EntityStateMachine runs states with their interrupt priorities.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    [Serializable]
    public struct SerializableEntityStateType
    {
        public string typeName;
        public SerializableEntityStateType(Type stateType) { typeName = stateType?.AssemblyQualifiedName; }
        public Type stateType => typeName == null ? null : Type.GetType(typeName);
    }
}

namespace RoR2
{
    public static class EntityStateCatalog
    {
        internal static readonly List<Type> stateTypes = new List<Type>();
        public static int GetStateIndex(Type type) => stateTypes.IndexOf(type);
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        [NonSerialized] public EntityState state;
        [NonSerialized] EntityState nextState;
        [NonSerialized] public bool destroying;

        public static EntityStateMachine FindByCustomName(GameObject go, string name) =>
            go ? go.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == name) : null;

        void Awake()
        {
            Type t = initialStateType.stateType ?? mainStateType.stateType ?? typeof(Idle);
            SetState((EntityState)Activator.CreateInstance(t));
        }

        void FixedUpdate()
        {
            if (nextState != null) { EntityState s = nextState; nextState = null; SetState(s); }
            state?.FixedUpdate();
        }

        void Update() => state?.Update();

        void OnDestroy()
        {
            destroying = true;
            state?.OnExit();
            state = null;
        }

        public void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            newState.OnEnter();
        }

        public void SetNextState(EntityState newState)
        {
            newState.outer = this;
            nextState = newState;
        }
        public void SetNextStateToMain() => SetNextState((EntityState)Activator.CreateInstance(mainStateType.stateType ?? typeof(Idle)));
        public bool HasPendingState() => nextState != null;
        public bool IsInMainState() => state != null && state.GetType() == mainStateType.stateType;
        public bool CanInterruptState(InterruptPriority priority) => (nextState ?? state).GetMinimumInterruptPriority() <= priority;

        public bool SetInterruptState(EntityState newState, InterruptPriority priority)
        {
            if (!CanInterruptState(priority)) return false;
            SetNextState(newState);
            return true;
        }
    }

    /// <summary>
    /// This class only holds the list of machines and, unlike the game's, sends no state changes
    /// over the network.
    /// </summary>
    public class NetworkStateMachine : NetworkBehaviour
    {
        public EntityStateMachine[] stateMachines = new EntityStateMachine[0];
    }

    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Default, Loadout, Upgrade, Replacement, Contextual, Network }
        public string skillName;
        public SkillFamily _skillFamily;
        [NonSerialized] public float rechargeStopwatch;
        [NonSerialized] public int stock;
        [NonSerialized] SkillDef baseDef;
        [NonSerialized] readonly List<(object source, SkillDef def, SkillOverridePriority priority)> overrides = new List<(object, SkillDef, SkillOverridePriority)>();
        [NonSerialized] public EntityStateMachine stateMachine;
        [NonSerialized] readonly Dictionary<SkillDef, (int stock, float stopwatch)> kept = new Dictionary<SkillDef, (int, float)>();

        public SkillFamily skillFamily => _skillFamily;
        public SkillDef baseSkill => baseDef ? baseDef : _skillFamily && _skillFamily.variants.Length > 0 ? _skillFamily.variants[0].skillDef : null;
        public SkillDef skillDef => overrides.Count > 0 ? overrides.OrderBy(o => o.priority).Last().def : baseSkill;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        /// <summary>
        /// Max stock here is only the skill's base count, while the game also adds bonus stock that
        /// the body gets from items.
        /// </summary>
        public int maxStock => skillDef ? skillDef.baseMaxStock : 0;
        public float baseRechargeInterval => skillDef ? skillDef.baseRechargeInterval : 0f;

        /// <summary>A body starts with every skill's full stock.</summary>
        void Awake() { baseDef = baseSkill; AssignSkill(); stock = maxStock; }

        /// <summary>A skill restocks on assignment if it asks to; else one that an override set aside comes back with the stock it had.</summary>
        void AssignSkill(SkillDef previous = null)
        {
            if (previous && previous != skillDef) kept[previous] = (stock, rechargeStopwatch);
            if (!skillDef) return;
            stateMachine = EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName);
            if (!skillDef.fullRestockOnAssign && previous != skillDef && kept.Remove(skillDef, out var k)) (stock, rechargeStopwatch) = k;
            else if (skillDef.fullRestockOnAssign || stock > maxStock) stock = maxStock;
        }

        void FixedUpdate() { if (skillDef) skillDef.OnFixedUpdate(this, Time.fixedDeltaTime); }

        /// <summary>
        /// Recharge runs on the skill's base interval alone, while the game shortens it by the
        /// body's cooldown reductions.
        /// </summary>
        public void RunRecharge(float dt)
        {
            if (stock >= maxStock) return;
            rechargeStopwatch += dt;
            if (rechargeStopwatch >= baseRechargeInterval) { rechargeStopwatch -= baseRechargeInterval; stock = Math.Min(maxStock, stock + skillDef.rechargeStock); }
        }

        public void AddOneStock() => stock = Math.Min(stock + 1, maxStock);
        public bool IsReady() => skillDef && skillDef.IsReady(this);

        /// <summary>Runs the skill when it is ready and its state may interrupt its machine's current (or pending) state.</summary>
        public bool ExecuteIfReady()
        {
            if (!IsReady() || !stateMachine || !stateMachine.CanInterruptState(skillDef.interruptPriority)) return false;
            skillDef.OnExecute(this);
            characterBody?.OnSkillActivated(this);
            return true;
        }

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            if (overrides.Any(o => o.source == source && o.def == skillDef)) return;
            SkillDef previous = this.skillDef;
            overrides.Add((source, skillDef, priority));
            AssignSkill(previous);
        }
        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            SkillDef previous = this.skillDef;
            overrides.RemoveAll(o => o.source == source && o.def == skillDef);
            AssignSkill(previous);
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken;
        public string[] keywordTokens = new string[0];
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName = "Weapon";
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool beginSkillCooldownOnSkillEnd, canceledFromSprinting, cancelSprintingOnActivation = true, dontAllowPastMaxStocks,
            forceSprintDuringState, fullRestockOnAssign = true, isCombatSkill = true, mustKeyPress, resetCooldownTimerOnUse;

        /// <summary>Stock and cooldown: enough stock for a use.</summary>
        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

        protected virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var state = (EntityState)Activator.CreateInstance(activationState.stateType);
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = skillSlot;
            return state;
        }

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            skillSlot.stateMachine.SetInterruptState(InstantiateNextState(skillSlot), interruptPriority);
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
            if (cancelSprintingOnActivation && skillSlot.characterBody) skillSlot.characterBody.isSprinting = false;
        }

        /// <summary>Recharges stock; a skill that cools down on skill end waits while its state runs.</summary>
        public virtual void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            if (beginSkillCooldownOnSkillEnd && skillSlot.stateMachine && skillSlot.stateMachine.state?.GetType() == activationState.stateType) return;
            skillSlot.RunRecharge(deltaTime);
        }
    }

    public class SteppedSkillDef : SkillDef
    {
        public interface IStepSetter { void SetStep(int i); }
        public int stepCount = 2;
        public float stepGraceDuration = 0.1f;
        /// <summary>Per slot: the next step and how long the slot's machine has been back in its main state since the last use.</summary>
        [NonSerialized] readonly Dictionary<GenericSkill, (int step, float idle)> steps = new Dictionary<GenericSkill, (int, float)>();

        protected override EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            EntityState state = base.InstantiateNextState(skillSlot);
            steps.TryGetValue(skillSlot, out var s);
            if (state is IStepSetter setter) setter.SetStep(s.step);
            return state;
        }

        public override void OnExecute(GenericSkill skillSlot)
        {
            base.OnExecute(skillSlot);
            steps.TryGetValue(skillSlot, out var s);
            steps[skillSlot] = ((s.step + 1) % stepCount, 0f);
        }

        /// <summary>Not used again within the grace time after its state ended: the next use starts from step 0.</summary>
        public override void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            base.OnFixedUpdate(skillSlot, deltaTime);
            if (!steps.TryGetValue(skillSlot, out var s) || !skillSlot.stateMachine || !skillSlot.stateMachine.IsInMainState() || skillSlot.stateMachine.HasPendingState()) return;
            s.idle += deltaTime;
            steps[skillSlot] = (s.idle > stepGraceDuration ? 0 : s.step, s.idle);
        }
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant { public SkillDef skillDef; public ViewablesCatalog.Node viewableNode; }
        public Variant[] variants = new Variant[0];
    }
}
