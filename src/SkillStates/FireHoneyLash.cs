/*
 * Secondary attack: a honey lash that strikes once, part way through an attack-speed-scaled swing.
 * Every peer plays the strike sound. Only the authority fires a zero-spread bullet along the aim
 * ray, cut short at the first wall, which stuns, marks and pulls. If no enemy was hit, the same
 * line may mount a gathered bee. The lash effect is then drawn from the right muzzle to the end
 * point, and after the strike the state can be interrupted by anything.
 */
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using R2API;
using EntityStates;
using Hivekeeper.Modules;


namespace Hivekeeper.SkillStates
{
    public class FireHoneyLash : BaseSkillState
    {
        /// <summary>
        /// Divided by attack speed; at speed 2 the swing lasts 0.25 s and the strike lands at
        /// 0.0625 s.
        /// </summary>
        public static float baseDuration = 0.5f;
        public static float strikeFraction = 0.25f; // where in the animation the damage appears
        public static float procCoefficient = 1f;
        public static string lashSound = "Play_item_proc_whip";
        public static string mountPullSound = "Play_item_proc_bounceChainPull";

        float duration;
        bool struck;
        bool cutByStinger;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            StartAimMode(GetAimRay(), 2f, false);
            // While the Hive machine is out of its main state, only the right-hand gesture plays;
            // otherwise a cast gesture plays and both side layers are cleared.
            if (HiveSkillActive()) PlayAnimation("Gesture Right, Additive", "FireGauntletRight", "FireGauntlet.playbackRate", duration, 0f);
            else
            {
                PlayCrossfade("Gesture, Additive", "Cast1Right", "FireGauntlet.playbackRate", duration, 0.05f);
                PlayAnimation("Gesture Left, Additive", "Empty");
                PlayAnimation("Gesture Right, Additive", "Empty");
            }
        }

        bool HiveSkillActive()
        {
            var stateMachine = EntityStateMachine.FindByCustomName(gameObject, "Hive");
            return stateMachine && !stateMachine.IsInMainState();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The struck flag makes Strike run once; it runs on every peer, so everyone hears the
            // lash.
            if (!struck && fixedAge >= duration * strikeFraction)
            {
                struck = true;
                Strike();
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        void Strike()
        {
            Util.PlaySound(lashSound, gameObject);
            if (!isAuthority) return;

            var aimRay = GetAimRay();
            var range = Settings.whipRange.Value;

            // the lash starts at the ring, its end stops at the first wall
            var muzzle = FindModelChild("MuzzleRight");
            var start = muzzle ? muzzle.position : aimRay.origin;
            float wallDistance;
            // Only world geometry counts; with a range of 30 and a wall at 12, the lash and its
            // bullet reach 12.
            var wall = Physics.Raycast(aimRay, out var wallHit, range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            wallDistance = wall ? wallHit.distance : range;
            var end = aimRay.GetPoint(wallDistance);

            var team = GetTeam();
            var hitEnemy = false;
            var attack = new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = aimRay.origin,
                aimVector = aimRay.direction,
                minSpread = 0f,
                maxSpread = 0f,
                bulletCount = 1u,
                damage = Settings.whipDamagePercent.Value / 100f * damageStat,
                procCoefficient = procCoefficient,
                force = 0f,
                isCrit = RollCrit(),
                damageType = DamageType.Stun1s | DamageSource.Secondary,
                falloffModel = BulletAttack.FalloffModel.None,
                maxDistance = wallDistance,
                radius = Settings.whipWidth.Value,
                smartCollision = false,
                hitMask = LayerIndex.entityPrecise.mask,
                stopperMask = LayerIndex.world.mask,
                muzzleName = "MuzzleRight",
                hitEffectPrefab = HiveContent.stingerHitEffect,
                tracerEffectPrefab = null
            };
            DamageAPI.AddModdedDamageType(attack, HiveContent.applyMarkDamageType);
            DamageAPI.AddModdedDamageType(attack, WhipContent.pullDamageType);
            // Notes any hurt box of another team, then defers to the default callback so that
            // damage is applied as usual.
            attack.hitCallback = (BulletAttack atk, ref BulletAttack.BulletHit hit) =>
            {
                if (hit.hitHurtBox && hit.hitHurtBox.teamIndex != team) hitEnemy = true;
                return BulletAttack.defaultHitCallback(atk, ref hit);
            };
            attack.Fire();

            // Only a lash that hit no enemy may mount a bee, and a mount moves end to the bee's
            // core.
            if (!hitEnemy) TryMountBee(aimRay, wallDistance, ref end);

            if (WhipContent.lashEffect) EffectManager.SpawnEffect(WhipContent.lashEffect, new EffectData
            {
                origin = end,
                start = start
            }, true);
        }

        // a lash that caught nothing but a gathered bee climbs it along the same line
        bool TryMountBee(Ray aimRay, float wallDistance, ref Vector3 end)
        {
            var body = characterBody;
            var bodyMachine = BeeRide.BodyMachine(gameObject);
            var hive = EntityStateMachine.FindByCustomName(gameObject, "Hive");
            // BeeRide.MayMount decides whether mounting is allowed for this body, its body machine
            // and the Hive machine.
            if (!BeeRide.MayMount(body, bodyMachine, hive)) return false;
            var bee = BeeRide.FindBee(body, aimRay, wallDistance, Settings.whipBeeAngle.Value);
            // The mount happens only if a bee is found and the body machine accepts RideBee as an
            // interrupt; otherwise end is left unchanged.
            if (!bee || !bodyMachine.SetInterruptState(new RideBee { beeObject = bee.gameObject }, RideBee.ridePriority)) return false;
            end = bee.corePosition;
            if (HiveContent.stingerHitEffect) EffectManager.SpawnEffect(HiveContent.stingerHitEffect, new EffectData
            {
                origin = end
            }, true);
            Util.PlaySound(mountPullSound, gameObject);
            return true;
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Before the strike only PrioritySkill can cut the swing; afterwards anything can.
            return struck ? InterruptPriority.Any : InterruptPriority.PrioritySkill;
        }

        public override void ModifyNextState(EntityState nextState)
        {
            base.ModifyNextState(nextState);
            // Remembered so that OnExit can play the lash sound on peers where a stinger replaced
            // the swing before the strike.
            cutByStinger = nextState is FireStinger;
        }

        public override void OnExit()
        {
            // a stinger rolled out of the swing animation, so the strike sound of the lash would never play
            if (!struck && !isAuthority && cutByStinger) Util.PlaySound(lashSound, gameObject);
            base.OnExit();
        }
    }
}
