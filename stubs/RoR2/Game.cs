// Stand-in for the game's run, stage, catalogs, AI and summoning (RoR2, RoR2.CharacterAI,
// RoR2.Navigation, RoR2.Networking) and the plain components the mod looks up on the game's
// prefabs. The catalogs are filled by R2API's ContentAddition and the stand-in content.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2.CharacterAI;
using RoR2.Navigation;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    public static class RoR2Application
    {
        public static bool isInSinglePlayer = true;
        public static event Action onUpdate, onFixedUpdate;
        static RoR2Application()
        {
            Engine.onUpdate += () => onUpdate?.Invoke();
            Engine.onFixedUpdate += () => onFixedUpdate?.Invoke();
        }
    }

    public class SceneDef : ScriptableObject { public string cachedName; }
    public static class SceneCatalog { public static SceneDef mostRecentSceneDef; }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance;
        public NodeGraph airNodes;
        void Awake() => instance = this;
    }

    public class Run : NetworkBehaviour
    {
        public static Run instance;
        public static event Action<Run> onRunDestroyGlobal;
        [NonSerialized] public float fixedTime;
        void Awake() => instance = this;
        void FixedUpdate() => fixedTime += Time.fixedDeltaTime;
        void OnDestroy() { if (instance == this) instance = null; onRunDestroyGlobal?.Invoke(this); }
    }

    public class Stage : NetworkBehaviour
    {
        public static Stage instance;
        public static event Action<Stage> onStageStartGlobal;
        public SceneDef sceneDef;
        void Awake() => instance = this;
        void Start() => onStageStartGlobal?.Invoke(this);
    }

    public enum HullClassification { Human, Golem, BeetleQueen }

    public class MasterSummon
    {
        public GameObject masterPrefab, summonerBodyObject;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public Action<CharacterMaster> preSpawnSetupCallback;

        public CharacterMaster Perform() => MonoMod.HookChain.Build(On.RoR2.MasterSummon.perform, (On.RoR2.MasterSummon.orig_Perform)PerformCore, (h, o) => s => h(o, s))(this);

        /// <summary>Refuses when the team is at its limit; else a master in the scene, owned by the summoner (with the minion leash item), spawning its body.</summary>
        static CharacterMaster PerformCore(MasterSummon self)
        {
            CharacterBody summoner = self.summonerBodyObject ? self.summonerBodyObject.GetComponent<CharacterBody>() : null;
            TeamIndex team = self.teamIndexOverride ?? (summoner && summoner.teamComponent ? summoner.teamComponent.teamIndex : TeamIndex.Neutral);
            TeamDef def = TeamCatalog.GetTeamDef(team);
            if (!self.ignoreTeamMemberLimit && def != null && TeamComponent.GetTeamMembers(team).Count >= def.softCharacterLimit) return null;
            GameObject go = UnityEngine.Object.Instantiate(self.masterPrefab, self.position, self.rotation);
            CharacterMaster master = go.GetComponent<CharacterMaster>();
            master.teamIndex = team;
            if (summoner && summoner.master)
            {
                (go.GetComponent<MinionOwnership>() ?? go.AddComponent<MinionOwnership>()).SetOwner(summoner.master);
                foreach (BaseAI ai in go.GetComponents<BaseAI>()) ai.leader.gameObject = summoner.gameObject;
                if (master.inventory) master.inventory.GiveItem(RoR2Content.Items.MinionLeash);
            }
            self.preSpawnSetupCallback?.Invoke(master);
            NetworkServer.Spawn(go);
            master.SpawnBody(self.position, self.rotation);
            return master;
        }
    }

    public class MasterSuicideOnTimer : MonoBehaviour
    {
        public float lifeTimer;
        public bool resetTimerOnRevive;
        [NonSerialized] float age;
        void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= lifeTimer) GetComponent<CharacterMaster>()?.TrueKill();
        }
    }

    public class BodyCatalog
    {
        public static readonly List<GameObject> bodyPrefabs = new List<GameObject>();
        public static readonly ResourceAvailability availability = new ResourceAvailability();
        public static BodyIndex FindBodyIndex(GameObject bodyObject)
        {
            CharacterBody body = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;
            return body ? body.bodyIndex : BodyIndex.None;
        }
    }

    /// <summary>Runs callbacks once the content is in; later callbacks run at once.</summary>
    public class ResourceAvailability
    {
        Action pending;
        public bool available { get; private set; }
        public void CallWhenAvailable(Action callback) { if (available) callback(); else pending += callback; }
        public void MakeAvailable() { available = true; pending?.Invoke(); pending = null; }
    }

    public static class SurvivorCatalog { public static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>(); }
    public static class MasterCatalog { public static readonly List<GameObject> masterPrefabs = new List<GameObject>(); }
    public static class SkillCatalog { public static readonly List<SkillDef> skillDefs = new List<SkillDef>(); public static readonly List<SkillFamily> skillFamilies = new List<SkillFamily>(); }
    public static class EffectCatalog { public static readonly List<GameObject> effectPrefabs = new List<GameObject>(); }
    public static class ProjectileCatalog { public static readonly List<GameObject> projectilePrefabs = new List<GameObject>(); }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName, displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public GameObject bodyPrefab, displayPrefab;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public Color buffColor = Color.white;
        public Sprite iconSprite;
        public bool canStack, isDebuff, isCooldown, ignoreGrowthNectar;
    }

    public static class BuffCatalog
    {
        public static readonly List<BuffDef> buffDefs = new List<BuffDef>();
        internal static void Add(BuffDef def) { def.buffIndex = (BuffIndex)buffDefs.Count; buffDefs.Add(def); }
    }

    public enum ItemTag { Any, Damage, Healing, Utility, AIBlacklist, BrotherBlacklist, CannotCopy, OnKillEffect, SprintRelated }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public ItemTag[] tags = new ItemTag[0];
        public bool ContainsTag(ItemTag tag) => Array.IndexOf(tags, tag) >= 0;
    }

    public static class ItemCatalog
    {
        public static readonly List<ItemDef> itemDefs = new List<ItemDef>();
        public static ItemDef GetItemDef(ItemIndex index) => index >= 0 && (int)index < itemDefs.Count ? itemDefs[(int)index] : null;
        public static ItemIndex FindItemIndex(string name) => itemDefs.FirstOrDefault(d => d.name == name)?.itemIndex ?? ItemIndex.None;
        public static ItemDef Add(string name, params ItemTag[] tags)
        {
            var def = ScriptableObject.CreateInstance<ItemDef>();
            def.name = name;
            def.tags = tags;
            def.itemIndex = (ItemIndex)itemDefs.Count;
            itemDefs.Add(def);
            return def;
        }
    }

    /// <summary>The game's own items and buffs that the mod names, registered in the catalogs on first use.</summary>
    public static class RoR2Content
    {
        public static class Items
        {
            public static readonly ItemDef LevelBonus = ItemCatalog.Add("LevelBonus", ItemTag.AIBlacklist);
            public static readonly ItemDef MinionLeash = ItemCatalog.Add("MinionLeash", ItemTag.CannotCopy);
            public static readonly ItemDef Icicle = ItemCatalog.Add("Icicle", ItemTag.Damage);
            public static readonly ItemDef NearbyDamageBonus = ItemCatalog.Add("NearbyDamageBonus", ItemTag.Damage);
            public static readonly ItemDef Hoof = ItemCatalog.Add("Hoof", ItemTag.Utility, ItemTag.SprintRelated);
            public static readonly ItemDef Syringe = ItemCatalog.Add("Syringe", ItemTag.Damage);
            public static readonly ItemDef Infusion = ItemCatalog.Add("Infusion", ItemTag.Utility);
        }
        public static class Buffs
        {
            public static readonly BuffDef Slow50 = Make("bdSlow50", true);
            public static readonly BuffDef Entangle = Make("bdEntangle", true);
        }
        internal static BuffDef Make(string name, bool debuff)
        {
            var def = ScriptableObject.CreateInstance<BuffDef>();
            def.name = name;
            def.isDebuff = debuff;
            BuffCatalog.Add(def);
            return def;
        }
    }

    public static class JunkContent
    {
        public static class Buffs { public static readonly BuffDef IgnoreFallDamage = RoR2Content.Make("bdIgnoreFallDamage", false); }
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            /// <summary>
            /// The folder flag and parent are ignored in this stub, so no node is added under its
            /// parent as in the game's catalog.
            /// </summary>
            public Node(string name, bool isFolder, Node parent = null) { this.name = name; }
        }
    }

    public static class CameraRigController
    {
        /// <summary>
        /// This stub returns the aim ray unchanged with no extra raycast distance, unlike the game,
        /// which can shift the ray to match the camera's view.
        /// </summary>
        public static Ray ModifyAimRayIfApplicable(Ray originalAimRay, GameObject target, out float extraRaycastDistance)
        {
            extraRaycastDistance = 0f;
            return originalAimRay;
        }
    }

    public class SkinDefParams : ScriptableObject
    {
        [Serializable]
        public struct MeshReplacement { public Renderer renderer; public Mesh mesh; }
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
    }

    public class SkinDef : ScriptableObject
    {
        public SkinDef[] baseSkins = new SkinDef[0];
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDefParams skinDefParams;
        public AssetReferenceT<SkinDefParams> skinDefParamsAddress;
        public CharacterModel.RendererInfo[] baseRendererInfos => skinDefParams ? skinDefParams.rendererInfos : new CharacterModel.RendererInfo[0];

        /// <summary>Puts the skin's renderer infos and meshes on its model, each renderer found on the model at its path below rootObject.</summary>
        public void Apply(GameObject model)
        {
            foreach (SkinDef b in baseSkins) if (b) b.Apply(model);
            if (!skinDefParams) return;
            CharacterModel characterModel = model.GetComponent<CharacterModel>();
            if (characterModel) characterModel.baseRendererInfos = skinDefParams.rendererInfos.Select(i => { i.renderer = Twin(i.renderer, model); return i; }).ToArray();
            foreach (SkinDefParams.MeshReplacement r in skinDefParams.meshReplacements)
            {
                Renderer renderer = Twin(r.renderer, model);
                if (renderer is SkinnedMeshRenderer skinned) skinned.sharedMesh = r.mesh;
                else if (renderer && renderer.GetComponent<MeshFilter>()) renderer.GetComponent<MeshFilter>().sharedMesh = r.mesh;
            }
        }

        Renderer Twin(Renderer renderer, GameObject model)
        {
            if (!renderer || !rootObject) return renderer;
            string path = null;
            for (Transform t = renderer.transform; t != rootObject.transform; t = t.parent)
            {
                if (!t) return renderer;
                path = path == null ? t.name : t.name + "/" + path;
            }
            Transform twin = path == null ? model.transform : model.transform.Find(path);
            return twin ? twin.GetComponent<Renderer>() : null;
        }
    }

    /// <summary>Applies its current skin when the model wakes.</summary>
    public class ModelSkinController : MonoBehaviour
    {
        [Serializable] public struct AsyncPrefabInstantiationData { }
        public AsyncPrefabInstantiationData[] prefabInstantiationDatas = new AsyncPrefabInstantiationData[0];
        public SkinDef[] skins = new SkinDef[0];
        public int currentSkinIndex;
        void Awake() { if (currentSkinIndex < skins.Length && skins[currentSkinIndex]) skins[currentSkinIndex].Apply(gameObject); }
    }

    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
    }

    public class SetStateOnHurt : NetworkBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
        public bool canBeStunned = true;
        [NonSerialized] public float stunnedUntil;
        public bool stunned => Time.fixedTime < stunnedUntil;
        /// <summary>A stun stops the body's movement and puts its idle machines back to their main states.</summary>
        public void SetStun(float duration)
        {
            if (!canBeStunned) return;
            stunnedUntil = Time.fixedTime + duration;
            foreach (EntityStateMachine m in idleStateMachine) if (m) m.SetNextStateToMain();
            CharacterMotor motor = GetComponent<CharacterMotor>();
            if (motor) motor.moveDirection = Vector3.zero;
        }
        public void Cleanse() => stunnedUntil = 0f;
    }

    public class DeathRewards : MonoBehaviour { }
    public class RagdollController : MonoBehaviour { public MonoBehaviour[] componentsToDisableOnRagdoll = new MonoBehaviour[0]; }
    public class InteractionDriver : MonoBehaviour { }
    public class CharacterSelectSurvivorPreviewDisplayController : MonoBehaviour
    {
        [Serializable] public struct SkillChangeResponse { }
        [Serializable] public struct SkinChangeResponse { }
        public SkillChangeResponse[] skillChangeResponses = new SkillChangeResponse[0];
        public SkinChangeResponse[] skinChangeResponses = new SkinChangeResponse[0];
        public GameObject bodyPrefab;
    }

    public class PingerController : MonoBehaviour
    {
        public struct PingInfo { public GameObject targetGameObject; }
        public PingInfo currentPing;
    }

    public class NetworkedBodyAttachment : NetworkBehaviour
    {
        [NonSerialized] public CharacterBody attachedBody;
        public void AttachToGameObjectAndSpawn(GameObject newAttachedBodyObject)
        {
            attachedBody = newAttachedBodyObject.GetComponent<CharacterBody>();
            transform.SetParent(newAttachedBodyObject.transform, false);
            NetworkServer.Spawn(gameObject);
            OnAttachedBodyObjectAssigned();
        }
        void OnAttachedBodyObjectAssigned() =>
            MonoMod.HookChain.Build(On.RoR2.NetworkedBodyAttachment.onAttachedBodyObjectAssigned, (On.RoR2.NetworkedBodyAttachment.orig_OnAttachedBodyObjectAssigned)(s => { }), (h, o) => s => h(o, s))(this);
    }

    public class IcicleAuraController : NetworkBehaviour
    {
        public float baseIcicleAttackInterval = 0.25f, icicleDamageCoefficientPerTick = 3f, icicleDamageCoefficientPerTickPerIcicle = 1.5f, icicleBaseRadius = 6f;
        public ParticleSystem[] auraParticles = new ParticleSystem[0];
        [NonSerialized] public GameObject owner;
        [NonSerialized] public int finalIcicleCount;
        [NonSerialized] float attackStopwatch, icicleDuration;

        void OnEnable() => GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
        void OnDisable() => GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeath;

        /// <summary>A kill by the owner adds an icicle for 5 s (server); the first one activates the storm.</summary>
        void OnCharacterDeath(DamageReport report)
        {
            if (!NetworkServer.active || !owner || report.attacker != owner) return;
            finalIcicleCount++;
            icicleDuration = 5f;
            OnIcicleGained();
            if (finalIcicleCount == 1) OnIciclesActivated();
        }

        /// <summary>The look of a new icicle: the storm's particles play.</summary>
        public void OnIcicleGained() =>
            MonoMod.HookChain.Build(On.RoR2.IcicleAuraController.onIcicleGained, (On.RoR2.IcicleAuraController.orig_OnIcicleGained)(s => { foreach (ParticleSystem p in s.auraParticles) if (p) p.Play(); }), (h, o) => s => h(o, s))(this);

        public void OnIciclesActivated() =>
            MonoMod.HookChain.Build(On.RoR2.IcicleAuraController.onIciclesActivated, (On.RoR2.IcicleAuraController.orig_OnIciclesActivated)(s => { foreach (ParticleSystem p in s.auraParticles) if (p) p.Play(); }), (h, o) => s => h(o, s))(this);

        /// <summary>While it has icicles, a blast around the owner every interval.</summary>
        void FixedUpdate()
        {
            if (!NetworkServer.active || finalIcicleCount <= 0 || !owner) return;
            icicleDuration -= Time.fixedDeltaTime;
            if (icicleDuration <= 0f) { finalIcicleCount = 0; return; }
            attackStopwatch += Time.fixedDeltaTime;
            if (attackStopwatch < baseIcicleAttackInterval) return;
            attackStopwatch -= baseIcicleAttackInterval;
            CharacterBody body = owner.GetComponent<CharacterBody>();
            new BlastAttack
            {
                attacker = owner, inflictor = gameObject, position = transform.position, radius = icicleBaseRadius,
                baseDamage = (body ? body.damage : 0f) * (icicleDamageCoefficientPerTick + icicleDamageCoefficientPerTickPerIcicle * (finalIcicleCount - 1)),
                teamIndex = TeamComponent.GetObjectTeam(owner), falloffModel = BlastAttack.FalloffModel.None, procCoefficient = 0.2f
            }.Fire();
        }
    }
}

namespace RoR2.Items
{
    /// <summary>On the server, a body with the Frost Relic gets an icicle aura when the behaviour is enabled.</summary>
    public class IcicleBodyBehavior : MonoBehaviour
    {
        [NonSerialized] public CharacterBody body;
        [NonSerialized] public IcicleAuraController icicleAura;
        public static GameObject icicleAuraPrefab;
        void OnEnable() => MonoMod.HookChain.Build(On.RoR2.Items.IcicleBodyBehavior.onEnable, (On.RoR2.Items.IcicleBodyBehavior.orig_OnEnable)OnEnableCore, (h, o) => s => h(o, s))(this);
        void OnDisable() { if (icicleAura) Destroy(icicleAura.gameObject); }
        static void OnEnableCore(IcicleBodyBehavior self)
        {
            if (!icicleAuraPrefab) icicleAuraPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Icicle/IcicleAura.prefab").WaitForCompletion();
            if (!NetworkServer.active || !icicleAuraPrefab) return;
            if (!self.body) self.body = self.GetComponent<CharacterBody>();
            GameObject aura = UnityEngine.Object.Instantiate(icicleAuraPrefab, self.transform.position, Quaternion.identity);
            self.icicleAura = aura.GetComponent<IcicleAuraController>();
            self.icicleAura.owner = self.gameObject;
            aura.transform.SetParent(self.transform, true);
        }
    }
}

namespace RoR2.ExpansionManagement { public class ExpansionRequirementComponent : MonoBehaviour { } }

namespace RoR2.Networking
{
    public class CharacterNetworkTransform : NetworkBehaviour { public float positionTransmitInterval = 0.05f, interpolationFactor = 2f; }
    public static class NetworkManagerSystem { public static bool isLoadingScene; }
}

namespace RoR2.Navigation
{
    /// <summary>A set of node positions; the closest free node is searched plainly.</summary>
    public class NodeGraph : ScriptableObject
    {
        public struct NodeIndex
        {
            public int nodeIndex;
            public static readonly NodeIndex invalid = new NodeIndex { nodeIndex = -1 };
            public static bool operator ==(NodeIndex a, NodeIndex b) => a.nodeIndex == b.nodeIndex;
            public static bool operator !=(NodeIndex a, NodeIndex b) => a.nodeIndex != b.nodeIndex;
            public override bool Equals(object o) => o is NodeIndex n && n == this;
            public override int GetHashCode() => nodeIndex;
        }
        public List<Vector3> nodes = new List<Vector3>();

        /// <summary>
        /// The hull class is ignored in this stub, so the nearest node within maxDistance is
        /// returned whether or not that hull fits there; the game's graph filters nodes by hull. On
        /// a tie the later node wins because of the &lt;= test.
        /// </summary>
        public NodeIndex FindClosestNode(Vector3 position, HullClassification hullClassification, float maxDistance = float.PositiveInfinity)
        {
            int best = -1;
            float bestDistance = maxDistance;
            for (int i = 0; i < nodes.Count; i++)
            {
                float d = (nodes[i] - position).magnitude;
                if (d <= bestDistance) { best = i; bestDistance = d; }
            }
            return new NodeIndex { nodeIndex = best };
        }

        public bool GetNodePosition(NodeIndex nodeIndex, out Vector3 position)
        {
            bool ok = nodeIndex.nodeIndex >= 0 && nodeIndex.nodeIndex < nodes.Count;
            position = ok ? nodes[nodeIndex.nodeIndex] : Vector3.zero;
            return ok;
        }
    }
}

namespace RoR2.CharacterAI
{
    public class AISkillDriver : MonoBehaviour
    {
        public enum AimType { None, MoveDirection, AtMoveTarget, AtCurrentEnemy, AtCurrentLeader }
        public enum MovementType { Stop, ChaseMoveTarget, StrafeMovetarget, FleeMoveTarget }
        public enum TargetType { CurrentEnemy, NearestFriendlyInSkillRange, CurrentLeader, Custom }
        public string customName;
        public SkillSlot skillSlot = SkillSlot.None;
        public TargetType moveTargetType;
        public MovementType movementType;
        public AimType aimType;
        public float minDistance, maxDistance = float.PositiveInfinity;
        public bool shouldSprint, ignoreNodeGraph, requireSkillReady;
        public AISkillDriver nextHighPriorityOverride;
    }

    /// <summary>
    /// Picks the first driver whose target lies in its distance band, moves the body toward its
    /// target and aims, and presses the driver's skill.
    /// </summary>
    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            GameObject target;
            public HurtBox bestHurtBox;
            public GameObject gameObject { get => target; set { target = value; bestHurtBox = value && value.GetComponent<CharacterBody>() ? value.GetComponent<CharacterBody>().mainHurtBox : null; } }
            public CharacterBody characterBody => target ? target.GetComponent<CharacterBody>() : null;
            public HealthComponent healthComponent => characterBody ? characterBody.healthComponent : null;
            public void Reset() { target = null; bestHurtBox = null; }
        }
        public struct SkillDriverEvaluation { public AISkillDriver dominantSkillDriver; public Target target, aimTarget; }

        public float enemyAttentionDuration = 5f;
        public bool shouldMissFirstOffScreenShot;
        [NonSerialized] public CharacterBody body;
        [NonSerialized] public float enemyAttention, skillDriverUpdateTimer, targetRefreshTimer;
        [NonSerialized] public Target currentEnemy = new Target(), leader = new Target(), customTarget = new Target();
        [NonSerialized] public SkillDriverEvaluation skillDriverEvaluation;

        public void SetCustomTargetGameObject(GameObject go) => customTarget.gameObject = go;

        Target TargetOf(AISkillDriver d) =>
            d.moveTargetType == AISkillDriver.TargetType.Custom ? customTarget
            : d.moveTargetType == AISkillDriver.TargetType.CurrentLeader ? leader : currentEnemy;

        /// <summary>
        /// This stub never searches for enemies or follows the node graph: targets change only when
        /// set from outside, and movement is a straight line toward or away from the target.
        /// targetRefreshTimer counts down but starts nothing, unlike the game's AI, which refreshes
        /// its enemy target on a timer and paths along nodes.
        /// </summary>
        void FixedUpdate()
        {
            if (!body || !body.healthComponent || !body.healthComponent.alive) return;
            float dt = Time.fixedDeltaTime;
            enemyAttention -= dt;
            skillDriverUpdateTimer -= dt;
            targetRefreshTimer -= dt;
            if (enemyAttention <= 0f && currentEnemy.characterBody && !currentEnemy.healthComponent.alive) currentEnemy.Reset();
            if (skillDriverUpdateTimer <= 0f)
            {
                skillDriverUpdateTimer = 0.2f;
                skillDriverEvaluation = default;
                foreach (AISkillDriver d in GetComponents<AISkillDriver>())
                {
                    Target t = TargetOf(d);
                    if (!t.gameObject) continue;
                    float distance = (t.gameObject.transform.position - body.transform.position).magnitude;
                    if (distance < d.minDistance || distance > d.maxDistance) continue;
                    if (d.skillSlot != SkillSlot.None && d.requireSkillReady && !(body.skillLocator?.GetSkill(d.skillSlot)?.IsReady() ?? false)) continue;
                    skillDriverEvaluation = new SkillDriverEvaluation { dominantSkillDriver = d, target = t, aimTarget = d.aimType == AISkillDriver.AimType.AtCurrentEnemy ? currentEnemy : t };
                    break;
                }
            }
            AISkillDriver driver = skillDriverEvaluation.dominantSkillDriver;
            CharacterMotor motor = body.characterMotor;
            InputBankTest input = body.inputBank;
            if (!driver || skillDriverEvaluation.target?.gameObject == null)
            {
                if (motor) motor.moveDirection = Vector3.zero;
                return;
            }
            Vector3 toTarget = skillDriverEvaluation.target.gameObject.transform.position - body.transform.position;
            Vector3 move = driver.movementType == AISkillDriver.MovementType.ChaseMoveTarget ? toTarget.normalized
                : driver.movementType == AISkillDriver.MovementType.FleeMoveTarget ? -toTarget.normalized : Vector3.zero;
            if (motor) motor.moveDirection = move;
            body.isSprinting = driver.shouldSprint;
            if (!input) return;
            input.aimOrigin = body.corePosition;
            GameObject aim = driver.aimType == AISkillDriver.AimType.AtCurrentEnemy ? currentEnemy.gameObject
                : driver.aimType == AISkillDriver.AimType.AtMoveTarget ? skillDriverEvaluation.target.gameObject : null;
            if (aim) input.aimDirection = (aim.GetComponent<CharacterBody>() ? aim.GetComponent<CharacterBody>().corePosition : aim.transform.position) - input.aimOrigin;
            else if (move != Vector3.zero) input.aimDirection = move;
            input.skill1.PushState(driver.skillSlot == SkillSlot.Primary && aim);
            input.skill2.PushState(driver.skillSlot == SkillSlot.Secondary && aim);
            input.skill3.PushState(driver.skillSlot == SkillSlot.Utility && aim);
            input.skill4.PushState(driver.skillSlot == SkillSlot.Special && aim);
        }
    }
}

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        /// <summary>
        /// The time argument is ignored here, unlike the kinematic motor, which keeps the character
        /// unable to ground for that long.
        /// </summary>
        public void ForceUnground(float time = 0.1f) => GetComponent<RoR2.CharacterMotor>()?.ForceUnground();
        /// <summary>
        /// Only the transform is moved in this stub; the kinematic motor sets its transient
        /// position and rigidbody instead, and bypassInterpolation is ignored here.
        /// </summary>
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;
    }
}

/// <summary>Stand-in for the game's cape physics component; the mod only switches it off.</summary>
public class DynamicBone : MonoBehaviour { }

/// <summary>Stand-in for the game's sound engine: events are counted, nothing plays.</summary>
public static class AkSoundEngine
{
    static uint nextId;
    public static uint PostEvent(string eventName, GameObject gameObject) => string.IsNullOrEmpty(eventName) ? 0 : ++nextId;
    /// <summary>
    /// An empty body: no sound stops, while Wwise stops the sound playing under that ID.
    /// </summary>
    public static void StopPlayingID(uint playingId) { }
}
