// Stand-in for the game's characters (RoR2): bodies with stats recalculated from base, level, items
// and buffs, masters that spawn bodies, health and damage, teams, motors, models and the plain
// components the mod finds on them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using EntityStates;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum BodyIndex { None = -1 }
    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Void, Count }
    public enum ItemIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    public class CharacterBody : NetworkBehaviour
    {
        public static event Action<CharacterBody> onBodyStartGlobal;
        public event Action onInventoryChanged;
        public event Action<CharacterBody> onRecalculateStats;
        public event Action<GenericSkill> onSkillActivatedServer;

        public string baseNameToken, subtitleNameToken;
        public Color bodyColor = Color.white;
        public Texture portraitIcon;
        public GameObject _defaultCrosshairPrefab;
        public BodyIndex bodyIndex = BodyIndex.None;
        public float baseMaxHealth = 100f, baseRegen, baseMaxShield, baseMoveSpeed = 7f, baseAcceleration = 80f, baseJumpPower = 15f,
            baseDamage = 12f, baseAttackSpeed = 1f, baseCrit = 1f, baseArmor;
        public float levelMaxHealth = 30f, levelRegen, levelDamage = 2.4f, levelMoveSpeed, levelArmor, levelAttackSpeed;
        public bool isChampion, isPlayerControlled, isSprinting, isRemoteOp;
        public Transform coreTransform;
        public HurtBox mainHurtBox;
        public HurtBoxGroup hurtBoxGroup;
        public int fakeActorCounter, suspendEquipmentInputCount;
        public float spreadBloomAngle;
        public GameObject currentVehicle;

        [NonSerialized] public float maxHull, maxHealth, regen, maxShield, moveSpeed, acceleration, jumpPower, damage, attackSpeed = 1f, crit, armor, maxBarrier, level = 1f;
        [NonSerialized] public bool hasStarted;
        /// <summary>Timed buffs: buff and the time each stack ends.</summary>
        [NonSerialized] readonly List<(BuffDef buff, float end)> timedBuffs = new List<(BuffDef, float)>();
        [NonSerialized] readonly Dictionary<BuffDef, int> buffs = new Dictionary<BuffDef, int>();
        [NonSerialized] bool statsDirty = true;
        [NonSerialized] CharacterMaster masterCache;

        public CharacterMaster master { get => masterCache; set => masterCache = value; }
        public Inventory inventory => master ? master.inventory : null;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public Rigidbody rigidbody => GetComponent<Rigidbody>();
        /// <summary>
        /// Always true here. In the game it is true only where this instance has authority over the
        /// body.
        /// </summary>
        public bool hasEffectiveAuthority => true;
        /// <summary>
        /// Always false here, while the game takes it from the body's master.
        /// </summary>
        public bool isBoss => false;
                /// <summary>
                /// A fixed value here, where the game takes the radius from the body's collider.
                /// </summary>
                public float radius => 0.5f;
        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;
        public Vector3 footPosition => transform.position;
        public float currentScale => transform.localScale.y;

        void Start()
        {
            hasStarted = true;
            RecalculateStats();
            UpdateItemBehaviours();
            if (healthComponent) { healthComponent.health = maxHealth; healthComponent.shield = maxShield; }
            onBodyStartGlobal?.Invoke(this);
            if (master) master.OnBodyStart(this);
        }

        void FixedUpdate()
        {
            float now = Run.instance ? Run.instance.fixedTime : Time.fixedTime;
            int before = timedBuffs.Count;
            foreach (var t in timedBuffs.Where(t => t.end <= now).ToList()) { timedBuffs.Remove(t); RemoveBuff(t.buff); }
            if (statsDirty || before != timedBuffs.Count) RecalculateStats();
        }

        public void AddBuff(BuffDef buff)
        {
            if (!buff) return;
            buffs.TryGetValue(buff, out int n);
            buffs[buff] = buff.canStack ? n + 1 : 1;
            statsDirty = true;
        }
        public void RemoveBuff(BuffDef buff)
        {
            if (!buff || !buffs.TryGetValue(buff, out int n)) return;
            if (n <= 1) buffs.Remove(buff); else buffs[buff] = n - 1;
            statsDirty = true;
        }
        public int GetBuffCount(BuffDef buff) => buff && buffs.TryGetValue(buff, out int n) ? n : 0;
        public bool HasBuff(BuffDef buff) => GetBuffCount(buff) > 0;

        public void AddTimedBuff(BuffDef buff, float duration)
        {
            if (!buff) return;
            float end = (Run.instance ? Run.instance.fixedTime : Time.fixedTime) + duration;
            if (!buff.canStack)
            {
                int i = timedBuffs.FindIndex(t => t.buff == buff);
                if (i >= 0) { timedBuffs[i] = (buff, Math.Max(end, timedBuffs[i].end)); return; }
            }
            timedBuffs.Add((buff, end));
            AddBuff(buff);
        }
        public void ClearTimedBuffs(BuffDef buff)
        {
            foreach (var t in timedBuffs.Where(t => t.buff == buff).ToList()) { timedBuffs.Remove(t); RemoveBuff(buff); }
        }

        public void MarkAllStatsDirty() => statsDirty = true;
        public void AddSpreadBloom(float value) => spreadBloomAngle = Mathf.Min(spreadBloomAngle + value, 1f);
        public bool RollCrit() => Util.CheckRoll(crit, master);
        internal void OnInventoryChanged() { statsDirty = true; if (hasStarted) UpdateItemBehaviours(); onInventoryChanged?.Invoke(); }

        [NonSerialized] GameObject focusCrystalIndicator;
        /// <summary>On the server, while the inventory holds them: the Frost Relic's icicle behaviour and the Focus Crystal's range sphere attached to the body.</summary>
        void UpdateItemBehaviours()
        {
            if (!NetworkServer.active) return;
            bool icicle = inventory && inventory.GetItemCount(RoR2Content.Items.Icicle) > 0, focus = inventory && inventory.GetItemCount(RoR2Content.Items.NearbyDamageBonus) > 0;
            var icicleBehavior = GetComponent<Items.IcicleBodyBehavior>();
            if (icicle && !icicleBehavior) gameObject.AddComponent<Items.IcicleBodyBehavior>();
            else if (!icicle && icicleBehavior) Destroy(icicleBehavior);
            if (focus && !focusCrystalIndicator)
            {
                focusCrystalIndicator = Instantiate(UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("RoR2/Base/NearbyDamageBonus/NearbyDamageBonusIndicator.prefab").WaitForCompletion());
                focusCrystalIndicator.GetComponent<NetworkedBodyAttachment>().AttachToGameObjectAndSpawn(gameObject);
            }
            else if (!focus && focusCrystalIndicator) Destroy(focusCrystalIndicator);
        }
        internal void OnSkillActivated(GenericSkill skill) => onSkillActivatedServer?.Invoke(skill);

        public void RecalculateStats() =>
            MonoMod.HookChain.Build(On.RoR2.CharacterBody.recalculateStats, IL.RoR2.CharacterBody.Patched ?? (On.RoR2.CharacterBody.orig_RecalculateStats)RecalculateStatsCore, (h, o) => b => h(o, b))(this);

        /// <summary>
        /// Stats from base and level values, the level items, Syringes (+15 % attack speed each), buffs (Slow50 halves movement,
        /// Entangle stops it) and a plain ally bonus: +1 % damage for each other member of the team.
        /// </summary>
        static void RecalculateStatsCore(CharacterBody self)
        {
            self.statsDirty = false;
            TeamIndex team = self.teamComponent ? self.teamComponent.teamIndex : TeamIndex.None;
            self.level = TeamManager.instance ? TeamManager.instance.GetTeamLevel(team) : 1f;
            if (self.inventory) self.level += self.inventory.GetItemCount(RoR2Content.Items.LevelBonus);
            float levels = self.level - 1f;
            self.maxHealth = self.maxHull = self.baseMaxHealth + self.levelMaxHealth * levels;
            self.regen = self.baseRegen + self.levelRegen * levels;
            self.maxShield = self.baseMaxShield;
            self.moveSpeed = self.baseMoveSpeed + self.levelMoveSpeed * levels;
            self.acceleration = self.baseAcceleration;
            self.jumpPower = self.baseJumpPower;
            // The team-size damage bonus exists only in this stub. The game's own recalculation
            // has no such bonus and applies its full list of items and buffs.
            int allies = team == TeamIndex.None ? 0 : Math.Max(0, TeamComponent.GetTeamMembers(team).Count - 1);
            self.damage = (self.baseDamage + self.levelDamage * levels) * (1f + 0.01f * allies);
            self.attackSpeed = (self.baseAttackSpeed + self.levelAttackSpeed * levels) * (1f + 0.15f * (self.inventory ? self.inventory.GetItemCount(RoR2Content.Items.Syringe) : 0));
            self.crit = self.baseCrit;
            self.armor = self.baseArmor + self.levelArmor * levels;
            if (self.HasBuff(RoR2Content.Buffs.Slow50)) self.moveSpeed *= 0.5f;
            if (self.HasBuff(RoR2Content.Buffs.Entangle)) self.moveSpeed = 0f;
            self.onRecalculateStats?.Invoke(self);
            self.maxBarrier = self.maxHealth + self.maxShield;
            if (self.healthComponent) self.healthComponent.barrier = Math.Min(self.healthComponent.barrier, self.maxBarrier);
            // A spawned body that has not started yet is at full health from its first stats on.
            if (self.healthComponent && !self.hasStarted && self.healthComponent.health <= 0f) { self.healthComponent.health = self.maxHealth; self.healthComponent.shield = self.maxShield; }
        }
    }

    public class CharacterMaster : NetworkBehaviour
    {
        public static readonly List<CharacterMaster> readOnlyInstancesList = new List<CharacterMaster>();
        public event Action<CharacterBody> onBodyStart;
        public GameObject bodyPrefab;
        public bool hideAllyCard, destroyOnBodyDeath = true;
        public TeamIndex teamIndex;
        [NonSerialized] public bool lostBodyToDeath;
        [NonSerialized] CharacterBody body;

        public Inventory inventory => GetComponent<Inventory>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public CharacterBody GetBody() => body;
        public GameObject GetBodyObject() => body ? body.gameObject : null;
        public bool IsDeadAndOutOfLivesServer() => lostBodyToDeath && !body;

        void Awake() => readOnlyInstancesList.Add(this);
        void OnDestroy() => readOnlyInstancesList.Remove(this);

        internal void OnBodyStart(CharacterBody b) => onBodyStart?.Invoke(b);

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            GameObject go = UnityEngine.Object.Instantiate(bodyPrefab, position, rotation);
            body = go.GetComponent<CharacterBody>();
            body.master = this;
            body.isPlayerControlled = playerCharacterMasterController;
            if (body.teamComponent) body.teamComponent.teamIndex = teamIndex;
            lostBodyToDeath = false;
            foreach (BaseAI ai in GetComponents<BaseAI>()) ai.body = body;
            NetworkServer.Spawn(go);
            return body;
        }

        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation) => SpawnBody(footPosition, rotation);

        internal void OnBodyDeath()
        {
            lostBodyToDeath = true;
            if (destroyOnBodyDeath && !playerCharacterMasterController) Destroy(gameObject, 1f);
        }

        public void TrueKill()
        {
            if (body && body.healthComponent) body.healthComponent.Suicide();
            lostBodyToDeath = true;
        }
    }

    public class MinionOwnership : NetworkBehaviour
    {
        public CharacterMaster ownerMaster { get; private set; }
        public void SetOwner(CharacterMaster owner) => ownerMaster = owner;
    }

    public class PlayerCharacterMasterController : NetworkBehaviour
    {
        public static readonly List<PlayerCharacterMasterController> instancesList = new List<PlayerCharacterMasterController>();
        public static ReadOnlyCollection<PlayerCharacterMasterController> instances => instancesList.AsReadOnly();
        public CharacterMaster master => GetComponent<CharacterMaster>();
        public CharacterBody body => master ? master.GetBody() : null;
        public bool isConnected = true;
        public PingerController pingerController => GetComponent<PingerController>();
        void Awake() => instancesList.Add(this);
        void OnDestroy() => instancesList.Remove(this);
    }

    public class HealthComponent : NetworkBehaviour
    {
        public float health, shield, barrier;
        [NonSerialized] bool dead;
        public CharacterBody body => GetComponent<CharacterBody>();
        public bool alive => !dead && health > 0f;
        public float fullHealth => body ? body.maxHealth : 100f;
        public float fullShield => body ? body.maxShield : 0f;
        public float fullBarrier => body ? body.maxBarrier : 0f;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealth => health + shield + barrier;
        public float combinedHealthFraction => (health + shield) / fullCombinedHealth;
        public float Networkhealth { get => health; set => health = value; }
        public float Networkshield { get => shield; set => shield = value; }

        /// <summary>
        /// procChainMask and nonRegen are unused here, and no healing items change the amount. The
        /// game's Heal applies healing modifiers such as Rejuvenation Rack.
        /// </summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            health = Math.Min(health + amount, fullHealth);
            return health - before;
        }
        public float HealFraction(float fraction, ProcChainMask procChainMask) => Heal(fraction * fullHealth, procChainMask);
        public void AddBarrier(float value)
        {
            if (alive) barrier = Math.Min(barrier + value, fullBarrier);
        }

        public void TakeDamage(DamageInfo damageInfo) =>
            MonoMod.HookChain.Build(On.RoR2.HealthComponent.takeDamage, (On.RoR2.HealthComponent.orig_TakeDamage)TakeDamageCore, (h, o) => (s, d) => h(o, s, d))(this, damageInfo);

        /// <summary>Armor reduces the damage, barrier, then shield, then health take it; the server events follow.</summary>
        static void TakeDamageCore(HealthComponent self, DamageInfo damageInfo)
        {
            if (!self.alive || damageInfo.rejected) return;
            CharacterBody body = self.body;
            float armor = body ? body.armor : 0f;
            float damage = damageInfo.damage * (armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor));
            if (damageInfo.crit) damage *= 2f;
            float left = damage;
            float fromBarrier = Math.Min(self.barrier, left); self.barrier -= fromBarrier; left -= fromBarrier;
            float fromShield = Math.Min(self.shield, left); self.shield -= fromShield; left -= fromShield;
            self.health -= left;
            if (damageInfo.force != Vector3.zero) self.TakeDamageForce(damageInfo.force);
            if (damageInfo.damageType.damageType.Has(DamageType.Stun1s) && self.GetComponent<SetStateOnHurt>())
                self.GetComponent<SetStateOnHurt>().SetStun(1f);
            var report = new DamageReport(damageInfo, self, damage);
            GlobalEventManager.ServerDamageDealt(report);
            if (self.health <= 0f) self.Die(report);
        }

        void Die(DamageReport report)
        {
            if (dead) return;
            dead = true;
            health = 0f;
            GlobalEventManager.CharacterDeath(report);
            if (body && body.master) body.master.OnBodyDeath();
            // The body object is destroyed at once here. In the game the body first goes through
            // its death state.
            Destroy(gameObject);
        }

        public void Suicide(GameObject killer = null) => Die(new DamageReport(new DamageInfo { attacker = killer }, this, health));

        /// <summary>Moves the body by the force over its mass.</summary>
        public void TakeDamageForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            CharacterMotor motor = body ? body.characterMotor : null;
            float mass = motor ? motor.mass : GetComponent<Rigidbody>() ? GetComponent<Rigidbody>().mass : 1f;
            if (motor) motor.velocity += force / mass;
            else transform.position += force / mass * Time.fixedDeltaTime;
        }
        public void TakeDamageForce(DamageInfo damageInfo, bool alwaysApply = false, bool disableAirControlUntilCollision = false) =>
            TakeDamageForce(damageInfo.force, alwaysApply, disableAirControlUntilCollision);
    }

    public struct ProcChainMask { }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public bool isBullseye;
        public bool isIgnoredByFriendlyProjectiles;
        public TeamIndex teamIndex => healthComponent && healthComponent.body && healthComponent.body.teamComponent ? healthComponent.body.teamComponent.teamIndex : TeamIndex.None;
        static readonly List<HurtBox> bullseyes = new List<HurtBox>();
        public static ReadOnlyCollection<HurtBox> readOnlyBullseyesList => bullseyes.AsReadOnly();
        void OnEnable() { if (isBullseye) bullseyes.Add(this); }
        void OnDisable() => bullseyes.Remove(this);
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
        public int hurtBoxesDeactivatorCounter;
    }

    public class TeamComponent : NetworkBehaviour
    {
        static readonly List<TeamComponent>[] members = Enumerable.Range(0, (int)TeamIndex.Count).Select(_ => new List<TeamComponent>()).ToArray();
        [SerializeField] TeamIndex team = TeamIndex.None;
        [NonSerialized] bool listed;
        public CharacterBody body => GetComponent<CharacterBody>();
        public TeamIndex teamIndex
        {
            get => team;
            set { if (listed) Unlist(); team = value; if (isActiveAndEnabled && gameObject.scene.isLoaded) List(); }
        }
        void List() { if (team >= 0 && team < TeamIndex.Count) { members[(int)team].Add(this); listed = true; } }
        void Unlist() { if (team >= 0 && team < TeamIndex.Count) members[(int)team].Remove(this); listed = false; }
        void OnEnable() { if (!listed) List(); }
        void OnDisable() { if (listed) Unlist(); }
        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex) =>
            teamIndex >= 0 && teamIndex < TeamIndex.Count ? members[(int)teamIndex].AsReadOnly() : new List<TeamComponent>().AsReadOnly();
        public static TeamIndex GetObjectTeam(GameObject go)
        {
            TeamComponent t = go ? go.GetComponent<TeamComponent>() : null;
            return t ? t.teamIndex : TeamIndex.None;
        }
    }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.AddressableAssets.AssetReferenceT<Material> defaultMaterialAddress;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays, hideOnDeath;
        }
        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public bool materialsDirty;

        /// <summary>Each frame the renderers show their infos' default materials.</summary>
        void LateUpdate()
        {
            foreach (RendererInfo info in baseRendererInfos)
                if (info.renderer && info.defaultMaterial) info.renderer.sharedMaterial = info.defaultMaterial;
            materialsDirty = false;
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform, modelBaseTransform;
        public bool normalizeToFloor;
        public float desiredModelScale = 1f;
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair { public string name; public Transform transform; }
        public NameTransformPair[] transformPairs = new NameTransformPair[0];
        public Transform FindChild(string childName) => transformPairs.FirstOrDefault(p => p.name == childName).transform;
    }

    public class CharacterDirection : MonoBehaviour
    {
        public float yaw;
        public Vector3 moveVector;
        public Vector3 forward => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
        void Update() { if (moveVector.sqrMagnitude > 0.01f) yaw = Mathf.Atan2(moveVector.x, moveVector.z) * Mathf.Rad2Deg; }
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down, wasDown;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState) { wasDown = down; down = newState; }
        }
        public Vector3 aimOrigin, moveVector;
        Vector3 aim = Vector3.forward;
        public ButtonState skill1, skill2, skill3, skill4, jump;
        public Vector3 aimDirection { get => aim; set => aim = value.normalized; }
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
        public bool IsButtonDown(SkillSlot slot) => Button(slot).down;
        internal ButtonState Button(SkillSlot slot) =>
            slot == SkillSlot.Primary ? skill1 : slot == SkillSlot.Secondary ? skill2 : slot == SkillSlot.Utility ? skill3 : slot == SkillSlot.Special ? skill4 : default;
    }

    /// <summary>Moves the body by its velocity each fixed step, with gravity unless flying; the ground is at y = 0.</summary>
    public class CharacterMotor : MonoBehaviour
    {
        public struct FlightParameters { public int channeledFlightGranterCount; }
        public struct GravityParameters { public int channeledAntiGravityGranterCount; }
        public float mass = 100f, airControl = 0.25f;
        public Vector3 velocity, moveDirection, rootMotion;
        public bool isGrounded = true;
        public Rigidbody[] ignoredRigidbodies = new Rigidbody[0];
        public FlightParameters flightParameters;
        public GravityParameters gravityParameters;
        public bool isFlying => flightParameters.channeledFlightGranterCount > 0;
        public KinematicCharacterController.KinematicCharacterMotor Motor => GetComponent<KinematicCharacterController.KinematicCharacterMotor>();

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            CharacterBody body = GetComponent<CharacterBody>();
            Vector3 wish = moveDirection * (body ? body.moveSpeed : 7f);
            // Steered toward the wished velocity at the body's acceleration, so knock-back lasts a moment.
            if (isGrounded || isFlying) velocity = Vector3.MoveTowards(velocity, new Vector3(wish.x, isFlying ? wish.y : velocity.y, wish.z), (body ? body.acceleration : 80f) * dt);
            if (!isGrounded && !isFlying && gravityParameters.channeledAntiGravityGranterCount <= 0) velocity += Physics.gravity * dt;
            Vector3 p = transform.position + velocity * dt + rootMotion;
            rootMotion = Vector3.zero;
            if (p.y <= 0f && !isFlying) { p.y = 0f; if (velocity.y < 0f) velocity.y = 0f; isGrounded = true; }
            else isGrounded = p.y <= 0.01f && velocity.y <= 0f && !isFlying;
            transform.position = p;
        }

        public void ForceUnground() { isGrounded = false; transform.position += Vector3.up * 0.05f; }
    }

    public class FootstepHandler : MonoBehaviour
    {
        public string baseFootstepString;
        public bool enableFootstepDust;
        public GameObject footstepDustPrefab;
        [NonSerialized] public int footsteps;
        /// <summary>
        /// childName and footstepEffect are ignored here. The game also spawns the footstep effect
        /// at the named child.
        /// </summary>
        public void Footstep(string childName, GameObject footstepEffect)
        {
            footsteps++;
            Util.PlaySound(baseFootstepString, gameObject);
        }
    }

    public class GenericOwnership : NetworkBehaviour { public GameObject ownerObject; }

    public class Inventory : NetworkBehaviour
    {
        [SerializeField] List<int> counts = new List<int>();
        public event Action onInventoryChanged;

        public int GetItemCount(ItemIndex index) => index >= 0 && (int)index < counts.Count ? counts[(int)index] : 0;
        public int GetItemCount(ItemDef def) => def ? GetItemCount(def.itemIndex) : 0;
        public int GetItemCountPermanent(ItemIndex index) => GetItemCount(index);
        public int GetItemCountEffective(ItemIndex index) => GetItemCount(index);
        public int GetItemCountPermanent(ItemDef def) => GetItemCount(def);
        public void GiveItem(ItemIndex index, int count = 1)
        {
            if (index < 0) return;
            while (counts.Count <= (int)index) counts.Add(0);
            counts[(int)index] = Math.Max(0, counts[(int)index] + count);
            Changed();
        }
        public void GiveItem(ItemDef def, int count = 1) => GiveItem(def.itemIndex, count);
        public void RemoveItemPermanent(ItemIndex index, int count = 1) => GiveItem(index, -count);
        public void RemoveItemPermanent(ItemDef def, int count = 1) => GiveItem(def.itemIndex, -count);
        public void AddItemsFrom(Inventory other, Func<ItemIndex, bool> filter)
        {
            for (int i = 0; i < other.counts.Count; i++)
                if (other.counts[i] > 0 && filter((ItemIndex)i)) GiveItem((ItemIndex)i, other.counts[i]);
        }
        /// <summary>
        /// Lists held items by index order here. The game keeps the order in which items were first
        /// gained.
        /// </summary>
        public List<ItemIndex> itemAcquisitionOrder => Enumerable.Range(0, counts.Count).Where(i => counts[i] > 0).Select(i => (ItemIndex)i).ToList();

        void Changed()
        {
            onInventoryChanged?.Invoke();
            CharacterMaster master = GetComponent<CharacterMaster>();
            if (master && master.GetBody()) master.GetBody().OnInventoryChanged();
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill { public bool enabled; public string skillNameToken, skillDescriptionToken, keywordToken; public Sprite icon; }
        public GenericSkill primary, secondary, utility, special;
        public GenericSkill[] allSkills => GetComponents<GenericSkill>();
        public PassiveSkill passiveSkill;
        public SkillSlot FindSkillSlot(GenericSkill skill) =>
            !skill ? SkillSlot.None : skill == primary ? SkillSlot.Primary : skill == secondary ? SkillSlot.Secondary
            : skill == utility ? SkillSlot.Utility : skill == special ? SkillSlot.Special : SkillSlot.None;
        public GenericSkill GetSkill(SkillSlot slot) =>
            slot == SkillSlot.Primary ? primary : slot == SkillSlot.Secondary ? secondary : slot == SkillSlot.Utility ? utility : slot == SkillSlot.Special ? special : null;
    }

    public class Indicator
    {
        public GameObject visualizerPrefab, visualizerInstance;
        public Transform targetTransform;
        readonly GameObject owner;
        bool shown;
        public Indicator(GameObject owner, GameObject visualizerPrefab) { this.owner = owner; this.visualizerPrefab = visualizerPrefab; }
        /// <summary>Shown: a copy of the visualizer stands on the target each frame it is read.</summary>
        public bool active
        {
            get => shown;
            set
            {
                shown = value;
                if (value && !visualizerInstance && visualizerPrefab) visualizerInstance = UnityEngine.Object.Instantiate(visualizerPrefab);
                if (!value && visualizerInstance) { UnityEngine.Object.Destroy(visualizerInstance); visualizerInstance = null; }
                if (value && visualizerInstance && targetTransform) visualizerInstance.transform.position = targetTransform.position;
            }
        }
    }

    [Serializable]
    public struct TeamMask
    {
        public byte a;
        public static TeamMask allButNeutral => new TeamMask { a = (byte)(0xFF & ~(1 << (int)TeamIndex.Neutral)) };
        public static TeamMask all => new TeamMask { a = 0xFF };
        public bool HasTeam(TeamIndex team) => team >= 0 && (a & (1 << (int)team)) != 0;
        public void RemoveTeam(TeamIndex team) => a &= (byte)~(1 << (int)team);
    }

    public class TeamDef { public int softCharacterLimit = 40; }

    public static class TeamCatalog
    {
        static readonly TeamDef[] defs = Enumerable.Range(0, (int)TeamIndex.Count).Select(_ => new TeamDef()).ToArray();
        public static TeamDef GetTeamDef(TeamIndex team) => team >= 0 && team < TeamIndex.Count ? defs[(int)team] : null;
    }

    public class TeamManager : NetworkBehaviour
    {
        public static TeamManager instance;
        public float[] teamLevels = { 1f, 1f, 1f, 1f, 1f };
        void Awake() => instance = this;
        public float GetTeamLevel(TeamIndex team) => team >= 0 && team < TeamIndex.Count ? teamLevels[(int)team] : 1f;
    }
}
