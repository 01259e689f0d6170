// Stand-in for the game's attacks and damage (RoR2, RoR2.Projectile, RoR2.Orbs): bullets hit the
// first hurtbox on their ray, blasts hit hurtboxes in their radius, projectiles fly and explode,
// damage goes through HealthComponent.TakeDamage and raises the server events; effects are copies
// of their prefabs.
using System;
using System.Collections.Generic;
using System.Linq;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>Damage flags; combined with a DamageSource it makes a DamageTypeCombo.</summary>
    [Serializable]
    public struct DamageType
    {
        public uint bits;
        public static readonly DamageType Generic = default, Stun1s = new DamageType { bits = 1 };
        public bool Has(DamageType flag) => (bits & flag.bits) != 0;
        public static DamageType operator |(DamageType a, DamageType b) => new DamageType { bits = a.bits | b.bits };
        public static DamageTypeCombo operator |(DamageType a, DamageSource b) => new DamageTypeCombo(a, DamageTypeExtended.Generic, b);
    }
    [Flags]
    public enum DamageTypeExtended : ulong { Generic = 0 }
    [Flags]
    public enum DamageSource : uint { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8, Equipment = 16 }
    public enum DamageColorIndex : byte { Default, Poison, Sentinel, Heal }

    [Serializable]
    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;
        /// <summary>Modded damage types reserved through DamageAPI that travel with the attack.</summary>
        public ulong modded;
        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        {
            this.damageType = damageType; this.damageTypeExtended = damageTypeExtended; this.damageSource = damageSource; modded = 0;
        }
        public static implicit operator DamageTypeCombo(DamageType t) => new DamageTypeCombo(t, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
            }

    public class DamageInfo
    {
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public GameObject attacker, inflictor;
        public Vector3 position, force;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody, attackerBody;
        public readonly CharacterMaster attackerMaster, victimMaster;
        public readonly GameObject attacker;
        public readonly float damageDealt;
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            victimBody = victim ? victim.body : null;
            victimMaster = victimBody ? victimBody.master : null;
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
        }
    }

    public static class GlobalEventManager
    {
        public static event Action<DamageReport> onServerDamageDealt, onCharacterDeathGlobal;
        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        internal static void CharacterDeath(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);
    }

    public static class LayerIndex
    {
        public struct Layer { public int intVal; public int mask => 1 << intVal; }
        public static readonly Layer world = new Layer { intVal = Physics.groundLayer };
        public static readonly Layer entityPrecise = new Layer { intVal = 22 };
    }

    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }

    /// <summary>Hurtboxes in the scene with their bodies' health, for bullets and blasts.</summary>
    static class Targets
    {
        internal static IEnumerable<HurtBox> Live() => UnityEngine.Object.FindObjectsOfType<HurtBox>()
            .Where(h => h.healthComponent && h.healthComponent.alive && h.gameObject.activeInHierarchy);

        internal static bool CanHit(GameObject attacker, HurtBox hurtBox, AttackerFiltering filtering)
        {
            bool self = hurtBox.healthComponent.gameObject == attacker;
            if (self) return filtering == AttackerFiltering.AlwaysHitSelf || filtering == AttackerFiltering.AlwaysHit;
            return TeamComponent.GetObjectTeam(attacker) != hurtBox.teamIndex || hurtBox.teamIndex == TeamIndex.None;
        }

        internal static Bounds BoundsOf(HurtBox h)
        {
            Collider c = h.GetComponent<Collider>();
            return c ? c.bounds : new Bounds(h.transform.position, Vector3.one);
        }
    }

    public class BulletAttack
    {
        public enum FalloffModel { None, DefaultBullet, Buckshot }
        public struct BulletHit
        {
            public Vector3 direction, point;
            public float distance;
            public Collider collider;
            public HurtBox hitHurtBox;
            public GameObject entityObject;
        }
        public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);

        public GameObject owner, weapon, tracerEffectPrefab, hitEffectPrefab;
        public Vector3 origin, aimVector;
        public float minSpread, maxSpread, damage, procCoefficient = 1f, force, maxDistance = 200f, radius;
        public uint bulletCount = 1;
        public bool isCrit, smartCollision;
        public string muzzleName;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        public LayerMask hitMask, stopperMask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;
        public HitCallback hitCallback = defaultHitCallback;

        public static readonly HitCallback defaultHitCallback = DefaultHitCallback;

        static bool DefaultHitCallback(BulletAttack attack, ref BulletHit hit)
        {
            if (!hit.hitHurtBox) return false;
            // Buckshot gets no falloff in this stub, unlike the game, where buckshot damage drops
            // with distance.
            float falloff = attack.falloffModel == FalloffModel.DefaultBullet ? Mathf.Clamp(1.5f - hit.distance / 60f, 0.5f, 1f) : 1f;
            hit.hitHurtBox.healthComponent.TakeDamage(new DamageInfo
            {
                damage = attack.damage * falloff, crit = attack.isCrit, attacker = attack.owner, inflictor = attack.weapon,
                position = hit.point, force = hit.direction * attack.force, procCoefficient = attack.procCoefficient,
                damageType = attack.damageType, damageColorIndex = attack.damageColorIndex
            });
            if (attack.hitEffectPrefab) EffectManager.SimpleImpactEffect(attack.hitEffectPrefab, hit.point, -hit.direction, true);
            return true;
        }

        /// <summary>One ray per bullet, ended by the world. A hurtbox hit ends it too when the
        /// characters' layer is in stopperMask; else every body along the ray is hit.</summary>
        public void Fire()
        {
            // This stub casts a single ray along aimVector and ignores bulletCount, minSpread and
            // maxSpread, while the game fires bulletCount bullets, each deflected by a random
            // spread between minSpread and maxSpread.
            var ray = new Ray(origin, aimVector);
            Physics.Raycast(ray, out RaycastHit wall, maxDistance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            float limit = wall.collider || wall.distance > 0f ? wall.distance : maxDistance;
            var hits = new List<(float distance, HurtBox box)>();
            foreach (HurtBox h in Targets.Live())
            {
                if (h.healthComponent.gameObject == owner || !Targets.CanHit(owner, h, AttackerFiltering.Default)) continue;
                Bounds b = Targets.BoundsOf(h);
                b.extents += Vector3.one * radius;
                if (b.IntersectRay(ray, out float d, out _) && d < limit) hits.Add((d, h));
            }
            bool stops = (stopperMask & LayerIndex.entityPrecise.mask) != 0;
            var struck = new HashSet<HealthComponent>();
            foreach (var (d, h) in hits.OrderBy(x => x.distance))
            {
                if (!struck.Add(h.healthComponent)) continue;
                var hurt = new BulletHit { direction = ray.direction, distance = d, point = ray.GetPoint(d), hitHurtBox = h, entityObject = h.healthComponent.gameObject };
                hitCallback(this, ref hurt);
                if (stops) { limit = d; break; }
            }
            var hit = new BulletHit { direction = ray.direction, distance = limit, point = ray.GetPoint(limit) };
            if (!(stops && struck.Count > 0) && limit < maxDistance) hitCallback(this, ref hit);
            if (tracerEffectPrefab) EffectManager.SpawnEffect(tracerEffectPrefab, new EffectData { origin = hit.point, start = origin }, true);
        }
    }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }
        public struct Result { public int hitCount; }
        public GameObject attacker, inflictor;
        public Vector3 position, bonusForce;
        public float radius, baseDamage, baseForce, procCoefficient = 1f;
        public bool crit;
        public TeamIndex teamIndex = TeamIndex.None;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public AttackerFiltering attackerFiltering;

        /// <summary>Each body with a hurtbox in the radius is hit once.</summary>
        public Result Fire()
        {
            var hit = new HashSet<HealthComponent>();
            foreach (HurtBox h in Targets.Live().ToList())
            {
                Bounds b = Targets.BoundsOf(h);
                Vector3 closest = Vector3.Max(b.min, Vector3.Min(b.max, position));
                float distance = (closest - position).magnitude;
                if (distance > radius || !hit.Add(h.healthComponent)) continue;
                bool self = h.healthComponent.gameObject == attacker;
                if (self ? attackerFiltering != AttackerFiltering.AlwaysHitSelf && attackerFiltering != AttackerFiltering.AlwaysHit
                         : teamIndex != TeamIndex.None && h.teamIndex == teamIndex) continue;
                // SweetSpot gets no falloff in this stub, unlike the game, where hits outside the
                // sweet spot deal reduced damage.
                float falloff = falloffModel == FalloffModel.Linear ? 1f - Mathf.Clamp01(distance / radius) : 1f;
                if (!h.healthComponent.alive) continue;
                h.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = baseDamage * falloff, crit = crit, position = closest,
                    force = (closest - position).normalized * baseForce + bonusForce, procCoefficient = procCoefficient,
                    damageType = damageType, damageColorIndex = damageColorIndex
                });
            }
            return new Result { hitCount = hit.Count };
        }
    }

    public class EffectData
    {
        public Vector3 origin, start;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public Color32 color = Color.white;
        public GameObject rootObject;
    }

    public class EffectComponent : MonoBehaviour
    {
        public bool applyScale;
        public string soundName;
        [NonSerialized] public EffectData effectData;
    }

    public class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Low, Medium, Always }
        public enum VFXIntensity { Low, Medium, High }
        public VFXPriority vfxPriority;
        public VFXIntensity vfxIntensity;
        public bool DoNotPool;
    }

    public static class VFXBudget { public static int totalCost; }
    public class EffectManagerHelper : MonoBehaviour { }
    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration = 1f;
        [NonSerialized] float age;
        void FixedUpdate() { age += Time.fixedDeltaTime; if (age >= duration) Destroy(gameObject); }
    }
    public class ShakeEmitter : MonoBehaviour { public float radius, duration; public bool shakeOnStart; }
    public class Tracer : MonoBehaviour
    {
        public float length, speed;
        [NonSerialized] public Vector3 startPos, endPos;
        void Start()
        {
            EffectComponent effect = GetComponent<EffectComponent>();
            if (effect && effect.effectData != null) { startPos = effect.effectData.start; endPos = effect.effectData.origin; }
        }
    }

    public static class EffectManager
    {
        /// <summary>A copy of the effect prefab in the scene, with its data.</summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            // The transmit argument is ignored, so the effect exists only in the local scene,
            // unlike the game, which sends the effect to other clients when transmit is true.
            if (!effectPrefab) return;
            GameObject effect = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            EffectComponent component = effect.GetComponent<EffectComponent>();
            if (component)
            {
                component.effectData = effectData;
                if (component.applyScale) effect.transform.localScale = Vector3.one * effectData.scale;
            }
        }

        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit)
        {
            ModelLocator locator = obj ? obj.GetComponent<ModelLocator>() : null;
            ChildLocator children = locator && locator.modelTransform ? locator.modelTransform.GetComponent<ChildLocator>() : null;
            Transform muzzle = children ? children.FindChild(muzzleName) : null;
            if (muzzle) SpawnEffect(effectPrefab, new EffectData { origin = muzzle.position }, transmit);
        }

        public static void SimpleImpactEffect(GameObject effectPrefab, Vector3 hitPos, Vector3 normal, bool transmit) =>
            SpawnEffect(effectPrefab, new EffectData { origin = hitPos, rotation = normal == Vector3.zero ? Quaternion.identity : Quaternion.LookRotation(normal) }, transmit);
    }

    public static class TeleportHelper
    {
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition)
        {
            body.transform.position = targetFootPosition;
            if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
        }
    }

    public static class Trajectory
    {
        public static float CalculateInitialYSpeed(float timeToTarget, float destinationYOffset) =>
            (destinationYOffset - 0.5f * Physics.gravity.y * timeToTarget * timeToTarget) / timeToTarget;
    }

    public static class Util
    {
        /// <summary>
        /// The master argument is ignored, so luck never changes the roll, unlike the game, where a
        /// master's luck adds rerolls.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster master = null) => percentChance > 0f && UnityEngine.Random.value * 100f < percentChance;
        public static uint PlaySound(string soundString, GameObject gameObject) => AkSoundEngine.PostEvent(soundString, gameObject);
        /// <summary>
        /// The attackSpeedStat argument is ignored, unlike the game, which passes the attack speed
        /// to the sound engine along with the event.
        /// </summary>
        public static uint PlayAttackSpeedSound(string soundString, GameObject gameObject, float attackSpeedStat) => PlaySound(soundString, gameObject);
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) =>
            forward.sqrMagnitude > 1e-10f ? Quaternion.LookRotation(forward) : Quaternion.identity;
        /// <summary>
        /// Any non-null object counts as having authority in this stub, while the game checks
        /// network authority over the object.
        /// </summary>
        public static bool HasEffectiveAuthority(GameObject gameObject) => gameObject;
        public static GameObject FindNetworkObject(NetworkInstanceId id) => NetworkServer.FindLocalObject(id);

        public static void CleanseBody(CharacterBody body, bool removeDebuffs, bool removeBuffs, bool removeCooldownBuffs,
            bool removeDots, bool removeStun, bool removeNearbyProjectiles)
        {
            foreach (BuffDef buff in BuffCatalog.buffDefs)
                if (removeDebuffs && buff.isDebuff || removeBuffs && !buff.isDebuff && !buff.isCooldown || removeCooldownBuffs && buff.isCooldown)
                {
                    body.ClearTimedBuffs(buff);
                    while (body.HasBuff(buff)) body.RemoveBuff(buff);
                }
            // The removeDots and removeNearbyProjectiles arguments are ignored here, while the
            // game also clears damage-over-time effects and destroys nearby enemy projectiles when
            // they are set.
            if (removeStun && body.GetComponent<SetStateOnHurt>()) body.GetComponent<SetStateOnHurt>().Cleanse();
        }
    }
}

namespace RoR2.Orbs
{
    public abstract class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public float duration;
        public abstract void OnArrival();
    }

    public class HealOrb : Orb
    {
        public float healValue, overrideDuration = 0.3f;
        public override void OnArrival()
        {
            if (target && target.healthComponent) target.healthComponent.Heal(healValue, default);
        }
    }

    /// <summary>Orbs travel for their duration and arrive on a later fixed step.</summary>
    public class OrbManager : MonoBehaviour
    {
        public static OrbManager instance;
        readonly List<(Orb orb, float arrival)> orbs = new List<(Orb, float)>();
        void Awake() => instance = this;
        public void AddOrb(Orb orb)
        {
            float duration = orb is HealOrb heal ? heal.overrideDuration : orb.duration;
            orbs.Add((orb, Time.fixedTime + duration));
        }
        void FixedUpdate()
        {
            foreach (var o in orbs.Where(o => o.arrival <= Time.fixedTime).ToList()) { orbs.Remove(o); o.orb.OnArrival(); }
        }
    }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab, owner, target;
        public Vector3 position;
        public Quaternion rotation;
        public float damage, force, speedOverride;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo? damageTypeOverride;
        public ProcChainMask procChainMask;
    }

    public class ProjectileController : MonoBehaviour
    {
        public GameObject ghostPrefab;
        public UnityEngine.AddressableAssets.AssetReferenceT<GameObject> ghostPrefabAddress;
        public float procCoefficient = 1f;
        [NonSerialized] public GameObject owner;
        [NonSerialized] public ProjectileDamage damage;
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage, force;
        public bool crit;
        public DamageTypeCombo damageType;
    }

    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed = 30f, lifetime = 5f;
        [NonSerialized] float age;
        void FixedUpdate()
        {
            transform.position += transform.forward * (desiredForwardSpeed * Time.fixedDeltaTime);
            age += Time.fixedDeltaTime;
            ProjectileImpactExplosion explosion = GetComponent<ProjectileImpactExplosion>();
            if (explosion && explosion.Touching()) explosion.Detonate();
            else if (age >= lifetime) { if (explosion) explosion.Detonate(); else Destroy(gameObject); }
        }
    }

    public class ProjectileNetworkTransform : MonoBehaviour { public float positionTransmitInterval = 0.03f, interpolationFactor = 1f; }

    /// <summary>Explodes on touching the ground or a body of another team: a blast of its damage.</summary>
    public class ProjectileImpactExplosion : MonoBehaviour
    {
        public float blastRadius = 3f, blastDamageCoefficient = 1f, blastProcCoefficient = 1f, lifetime = 5f;
        public Vector3 bonusBlastForce;
        public GameObject impactEffect, explosionEffect;
        public BlastAttack.FalloffModel falloffModel = BlastAttack.FalloffModel.None;
        [NonSerialized] bool done;

        internal bool Touching()
        {
            if (transform.position.y <= 0f) return true;
            ProjectileController controller = GetComponent<ProjectileController>();
            TeamIndex team = controller ? TeamComponent.GetObjectTeam(controller.owner) : TeamIndex.None;
            return Targets.Live().Any(h => h.teamIndex != team && Targets.BoundsOf(h).Contains(transform.position));
        }

        internal void Detonate()
        {
            if (done) return;
            done = true;
            ProjectileController controller = GetComponent<ProjectileController>();
            ProjectileDamage damage = GetComponent<ProjectileDamage>();
            GameObject effect = explosionEffect ? explosionEffect : impactEffect;
            if (effect) EffectManager.SpawnEffect(effect, new EffectData { origin = transform.position, scale = blastRadius }, true);
            new BlastAttack
            {
                attacker = controller ? controller.owner : null, inflictor = gameObject, position = transform.position, radius = blastRadius,
                baseDamage = damage ? damage.damage * blastDamageCoefficient : 0f, bonusForce = bonusBlastForce, crit = damage && damage.crit, baseForce = damage ? damage.force : 0f,
                damageType = damage ? damage.damageType : default, procCoefficient = blastProcCoefficient, falloffModel = falloffModel,
                teamIndex = controller ? TeamComponent.GetObjectTeam(controller.owner) : TeamIndex.None
            }.Fire();
            Destroy(gameObject);
        }
    }

    public class ProjectileManager : MonoBehaviour
    {
        public static ProjectileManager instance;
        void Awake() => instance = this;

        /// <summary>A copy of the projectile prefab in the scene, owned, aimed and carrying the damage.</summary>
        public void FireProjectile(FireProjectileInfo info)
        {
            GameObject projectile = Instantiate(info.projectilePrefab, info.position, info.rotation);
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            if (controller) controller.owner = info.owner;
            ProjectileDamage damage = projectile.GetComponent<ProjectileDamage>() ?? projectile.AddComponent<ProjectileDamage>();
            damage.damage = info.damage;
            damage.force = info.force;
            damage.crit = info.crit;
            if (info.damageTypeOverride.HasValue) damage.damageType = info.damageTypeOverride.Value;
            if (info.speedOverride > 0f && projectile.GetComponent<ProjectileSimple>()) projectile.GetComponent<ProjectileSimple>().desiredForwardSpeed = info.speedOverride;
            NetworkServer.Spawn(projectile);
        }
    }
}
