/*
 * Primary attack that fires a stinger from alternating hands, picked by the step that
 * SteppedSkillDef passes in. Every peer plays the animation, sound, recoil and muzzle flash. Only
 * the authority fires the bullet, which spreads up to the current bloom and marks what it hits.
 * Bloom grows after each shot, and the state ends after a duration divided by attack speed. The
 * step is serialized so that other peers use the same hand.
 */
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using R2API;
using EntityStates;
using RoR2.Skills;
using Hivekeeper.Modules;


namespace Hivekeeper.SkillStates
{
    public class FireStinger : BaseSkillState, SteppedSkillDef.IStepSetter
    {
        public static float baseDuration = 0.4f;
        public static float procCoefficient = 1f;
        public static float force = 100f;
        public static float range = 200f;
        public static float bulletRadius = 0.5f;
        public static float recoil = 0.6f;
        public static float spreadBloom = 0.4f;
        public static string shootSound = "Play_huntress_m1_shoot";

        int step;
        float duration;

        void SteppedSkillDef.IStepSetter.SetStep(int i)
        {
            step = i;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            // Even steps use the left hand and odd steps the right: step 0 is left, step 1 is
            // right.
            bool left = step % 2 == 0;
            string muzzle = left ? "MuzzleLeft" : "MuzzleRight";

            var aimRay = GetAimRay();
            StartAimMode(aimRay, 2f, false);
            PlayAnimation(left ? "Gesture Left, Additive" : "Gesture Right, Additive",
                          left ? "FireGauntletLeft" : "FireGauntletRight",
                          "FireGauntlet.playbackRate", duration, 0f);
            // replacing a skill already holds the weapon up, but the base skills still need the hold
            if (!HiveSkillActive()) PlayAnimation("Gesture, Additive", "HoldGauntletsUp", "FireGauntlet.playbackRate", duration, 0f);
            Util.PlayAttackSpeedSound(shootSound, gameObject, attackSpeedStat);
            AddRecoil(-0.5f * recoil, -1f * recoil, -0.25f * recoil, 0.25f * recoil);
            if (HiveContent.muzzleFlash) EffectManager.SimpleMuzzleFlash(HiveContent.muzzleFlash, gameObject, muzzle, false);

            if (isAuthority)
            {
                var attack = new BulletAttack
                {
                    owner = gameObject,
                    weapon = gameObject,
                    origin = aimRay.origin,
                    aimVector = aimRay.direction,
                    minSpread = 0f,
                    maxSpread = characterBody.spreadBloomAngle,
                    damage = Settings.stingerDamagePercent.Value / 100f * damageStat,
                    procCoefficient = procCoefficient,
                    force = force,
                    isCrit = RollCrit(),
                    damageType = DamageType.Generic | DamageSource.Primary,
                    falloffModel = BulletAttack.FalloffModel.DefaultBullet,
                    maxDistance = range,
                    radius = bulletRadius,
                    smartCollision = true,
                    muzzleName = muzzle,
                    tracerEffectPrefab = HiveContent.stingerTracer,
                    hitEffectPrefab = HiveContent.stingerHitEffect
                };
                DamageAPI.AddModdedDamageType(attack, HiveContent.applyMarkDamageType);
                attack.Fire();
            }
            characterBody.AddSpreadBloom(spreadBloom);
        }

        bool HiveSkillActive()
        {
            var stateMachine = EntityStateMachine.FindByCustomName(gameObject, "Hive");
            return stateMachine && !stateMachine.IsInMainState();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The step is sent as a single byte.
            writer.Write((byte)step);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            step = reader.ReadByte();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only states of at least Skill priority can interrupt a shot.
            return InterruptPriority.Skill;
        }
    }
}
