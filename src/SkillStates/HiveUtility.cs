/*
 * Utility skill: press to aim and release to place a hive. While aiming, the authority shows an
 * indicator on the spot found along the aim ray. If the hero already had a hive on entry, holding
 * past aimWindow starts a charge on every peer. Releasing during the charge refunds the stock, and
 * holding until sacrificeTime switches to SacrificeHive.
 */
using Hivekeeper.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;



namespace Hivekeeper.SkillStates
{
    public class HiveUtility : BaseSkillState
    {
        // how long the hive may be aimed before the charge commits
        public static float aimWindow = 1f;
        /// <summary>
        /// Shortest possible charge: sacrificeTime is at least aimWindow plus this, so a hold
        /// setting of 0.8 still becomes 1.5.
        /// </summary>
        public static float minChargeTime = 0.5f;
        public static float indicatorScale = 1.3f;
        public static string chargeSound = "Play_vagrant_R_charge";

        bool hadHive;
        float sacrificeTime;
        bool charging;
        uint chargeSoundId;
        GameObject indicator;
        Vector3 spot;
        bool validSpot;

        public override void OnEnter()
        {
            base.OnEnter();
            // Sampled once on entry, so a hive gained or lost while aiming does not change the
            // branch.
            hadHive = HiveController.FindHive(characterBody);
            sacrificeTime = Mathf.Max(Settings.sacrificeHoldTime.Value, aimWindow + minChargeTime);
            PlayAnimation("Gesture, Additive", "PrepWall", "PrepWall.playbackRate", 0.4f, 0f);
            if (isAuthority)
            {
                if (HivePrefab.indicatorPrefab)
                {
                    indicator = Instantiate(HivePrefab.indicatorPrefab);
                    indicator.transform.localScale = Vector3.one * (HivePrefab.radius * indicatorScale);
                }
                UpdateAim();
            }
        }

        void UpdateAim()
        {
            // Sets validSpot and spot together; the indicator is hidden while no spot is valid.
            validSpot = ModelUtil.FindHiveSpot(GetAimRay(), gameObject, Settings.hivePlaceRange.Value, out spot);
            if (!indicator) return;
            indicator.SetActive(validSpot);
            if (validSpot)
            {
                indicator.transform.position = spot;
                indicator.transform.up = Vector3.up;
            }
        }

        public override void Update()
        {
            base.Update();
            if (isAuthority && !charging) UpdateAim();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // This runs on every peer, so the charge sound and animation play everywhere; with a
            // sacrificeTime of 1.5 the animation lasts 0.5 s.
            if (hadHive && !charging && fixedAge >= aimWindow)
            {
                charging = true;
                chargeSoundId = Util.PlaySound(chargeSound, gameObject);
                PlayAnimation("Gesture, Additive", "ChargeNovaBomb", "ChargeNovaBomb.playbackRate", sacrificeTime - aimWindow, 0f);
                if (indicator) indicator.SetActive(false);
            }
            if (!isAuthority) return;
            var skillKey = IsKeyDownAuthority();

            if (charging)
            {
                if (!skillKey)
                {
                    // released before committing, so the cooldown gets refunded
                    if (activatorSkillSlot) activatorSkillSlot.AddOneStock();
                    outer.SetNextStateToMain();
                }
                else if (fixedAge >= sacrificeTime) outer.SetNextState(new SacrificeHive
                {
                    activatorSkillSlot = activatorSkillSlot
                });
                return;
            }

            // On release the aim is refreshed once more, and PlaceHive receives the spot and its
            // validity even when no valid spot was found.
            if (!skillKey)
            {
                UpdateAim();
                outer.SetNextState(new PlaceHive
                {
                    activatorSkillSlot = activatorSkillSlot,
                    valid = validSpot,
                    position = spot,
                    rotation = ModelUtil.FlatRotation(GetAimRay().direction)
                });
            }
        }

        public override void OnExit()
        {
            if (chargeSoundId != 0) AkSoundEngine.StopPlayingID(chargeSoundId);
            if (indicator) Destroy(indicator);
            // The gesture layer is faded out only when the machine is not being destroyed.
            if (!outer.destroying) PlayCrossfade("Gesture, Additive", "BufferEmpty", 0.2f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
