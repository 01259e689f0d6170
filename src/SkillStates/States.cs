/*
 * Skill states for the character: each is entered by its state machine, runs for a short fixed
 * time on the authority and then returns to main. Work that changes the world runs only where
 * NetworkServer.active holds, while animation and sound play on every peer. That covers spawning
 * the hive, firing the blast, placing the smoke cloud and summoning the queen. Values the server
 * needs from the owning client, such as the chosen spot or the bee to ride, travel through
 * OnSerialize and OnDeserialize, which must write and read the same fields in the same order.
 * RideBee is the long-lived state: it grants flight on entry, drives hover movement each tick,
 * waits for the bee's own machine to confirm the ride, and undoes every change it made when it
 * exits.
 */
using BepInEx.Logging;
using System;
using System.Diagnostics;
using System.Globalization;
using EntityStates;
using R2API;
using Hivekeeper.Modules;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Networking;

namespace Hivekeeper.SkillStates
{
    // Places the hive at the chosen spot.
    public class PlaceHive : BaseSkillState
    {
        /// <summary>
        /// Set by whoever builds this state before it is entered. False means no usable spot was
        /// found, and OnEnter gives the stock back instead of placing anything.
        /// </summary>
        public bool valid;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        /// <summary>
        /// Seconds the state lasts before the authority returns to main, so the state ends on the
        /// first fixed tick at or past this age.
        /// </summary>
        public static float duration = 0.3f;
        public static string placeSound = "Play_item_proc_warbanner";

        public override void OnEnter()
        {
            base.OnEnter();
            if (!valid)
            {
                // Only the authority refunds, since it owns the skill's stock. The early return
                // skips sound, effects and spawning, and FixedUpdate still ends the state after
                // duration.
                if (isAuthority && activatorSkillSlot) activatorSkillSlot.AddOneStock();
                return;
            }
            PlayAnimation("Gesture, Additive", "FireWall");
            Util.PlaySound(placeSound, gameObject);
            if (HiveContent.muzzleFlash)
            {
                EffectManager.SimpleMuzzleFlash(HiveContent.muzzleFlash, gameObject, "MuzzleLeft", false);
                EffectManager.SimpleMuzzleFlash(HiveContent.muzzleFlash, gameObject, "MuzzleRight", false);
            }
            // Other peers only play the cue; the server alone instantiates and spawns the
            // networked hive.
            if (NetworkServer.active) SpawnHive();
        }

        // A second throw does not stack another hive on the first. The living one is replaced by the
        // new one, its bees moving over.
        private void SpawnHive()
        {
            if (!HivePrefab.prefab) return;
            CharacterMaster owner = characterBody ? characterBody.master : null;
            // Nothing is placed for a body without a master, or while SacrificeTracker reports the
            // owner locked out.
            if (!owner || SacrificeTracker.IsLockedOut(owner)) return;
            // Looked up before the new hive is created and given its owner, so it refers to the
            // earlier hive or to none.
            HiveController existing = HiveController.FindHive(owner);
            var hiveObj = UnityEngine.Object.Instantiate(HivePrefab.prefab, position, rotation);
            var hive = hiveObj.GetComponent<HiveController>();
            hive.SetOwner(owner, characterBody);
            if (existing)
            {
                // Bees are moved before the old hive is destroyed, so they still exist to be
                // handed over; QuickStart runs only when there was no earlier hive.
                existing.MoveBeesTo(hive);
                NetworkServer.Destroy(existing.gameObject);
            }
            else hive.QuickStart(owner, characterBody);
            // Spawned last, after the owner and bees are set, so that state is in place when the
            // object goes out to clients.
            NetworkServer.Spawn(hiveObj);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority moves the machine on; other peers follow the state it sets.
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The order must match OnDeserialize: valid, then position, then rotation.
            writer.Write(valid);
            writer.Write(position);
            writer.Write(rotation);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            valid = reader.ReadBoolean();
            position = reader.ReadVector3();
            rotation = reader.ReadQuaternion();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    // The rider: shrinks onto the bee's back and hovers with it, with flight and anti-gravity
    // granted for the duration of the ride.
    public class RideBee : GenericCharacterMain
    {
        /// <summary>
        /// Raw priority value used both to force the BeeRidden state onto the bee and as this
        /// state's own minimum interrupt priority.
        /// </summary>
        internal const InterruptPriority ridePriority = (InterruptPriority)8;

        /// <summary>
        /// Seconds over which the rider shrinks, the model base settles and the hurtbox moves. At 0
        /// or less the change is instant.
        /// </summary>
        public static float mountTime = 0.3f;
        public static float airControl = 0.75f;
        /// <summary>
        /// Minimum upward speed set on mounting; groundLift is the same floor, applied whenever the
        /// motor finds itself grounded during the ride.
        /// </summary>
        public static float mountLift = 4f;
        public static float groundLift = 3f;
        /// <summary>
        /// Height under the rider below which the ride pushes upward. With 1.8 and ground 0.9
        /// below, move.y is raised to at least 0.5.
        /// </summary>
        public static float clearance = 1.8f;
        // One height check per 0.25 s.
        public static float heightCheckInterval = 0.25f;
        /// <summary>
        /// Downward move component forced while the rider is above the height cap.
        /// </summary>
        public static float maxHeightSink = 0.15f;
        /// <summary>
        /// Seconds the authority waits for the bee's machine to show this rider before giving up
        /// and refunding the skill.
        /// </summary>
        public static float confirmTimeout = 1f;
        public static float throwOffUp = 12f;
        public static float jumpOffUp = 7f;
        /// <summary>
        /// Seconds of fall-damage immunity granted on leaving the ride.
        /// </summary>
        public static float fallProtection = 8f;
        public static float puffScale = 2f;
        // Only the model's base moves.
        public static float bobHeight = 0.04f;
        public static float bobRate = 0.7f;
        public static string mountSound = "Play_item_use_bugWingOpen";
        public static string dismountSound = "Play_item_use_bugWingClose";

        /// <summary>
        /// Set before entry on the authority and sent to peers by network id. On a client it may be
        /// null until the object appears.
        /// </summary>
        public GameObject beeObject;

        /// <summary>
        /// Kept from OnDeserialize so Update can retry the lookup when the bee arrives late.
        /// </summary>
        private NetworkInstanceId beeId;
        private CharacterBody bee;
        private EntityStateMachine beeMachine;
        private BeeMount beeMount;
        private Transform modelBase;
        /// <summary>
        /// The original local position, and the hurtbox's position and scale below, are kept so
        /// EndRide can put them back exactly.
        /// </summary>
        private Vector3 modelBaseLocalPosition;
        private Transform seat;
        private Transform hurtBox;
        private Vector3 hurtBoxLocalPosition;
        private Vector3 hurtBoxLocalScale;
        /// <summary>
        /// Air control from before the ride, restored on exit.
        /// </summary>
        private float airControl0;
        private float heightTimer;
        /// <summary>
        /// Result of the last height-cap probe, reused between probes.
        /// </summary>
        private bool tooHigh;
        /// <summary>
        /// Each flag here records that one change was made, so EndRide undoes only what OnEnter
        /// actually did.
        /// </summary>
        private bool flightGranted;
        private bool equipmentSuspended;
        private bool skillOverridden;
        private bool airControlChanged;
        private bool attached;
        /// <summary>
        /// Set once the bee's machine has been seen holding this rider. After that, losing the hold
        /// ends the ride.
        /// </summary>
        private bool confirmed;
        private bool failed;
        private bool thrownOff;
        /// <summary>
        /// Guards OnExit so EndRide runs at most once, and stops FixedUpdate from acting after
        /// exit.
        /// </summary>
        private bool exited;

        public override void OnEnter()
        {
            base.OnEnter();
            BeeRide.SetRiding(characterBody, true);
            bee = beeObject ? beeObject.GetComponent<CharacterBody>() : null;
            beeMachine = BeeRide.BodyMachine(beeObject);
            if (characterMotor)
            {
                // Gravity zeroed and flight granted, so the lift below holds without bobbing.
                var gravity = characterMotor.gravityParameters;
                // These are counters rather than flags, so other granters stay in effect. EndRide
                // decrements the same two counts.
                gravity.channeledAntiGravityGranterCount++;
                characterMotor.gravityParameters = gravity;
                var flight = characterMotor.flightParameters;
                flight.channeledFlightGranterCount++;
                characterMotor.flightParameters = flight;
                flightGranted = true;
            }
            // Equipment is blocked only when the setting disallows using it while riding.
            if (characterBody && !Settings.rideEquipment.Value)
            {
                characterBody.suspendEquipmentInputCount++;
                equipmentSuspended = true;
            }
            modelBase = modelLocator ? modelLocator.modelBaseTransform : null;
            if (modelBase) modelBaseLocalPosition = modelBase.localPosition;
            // The seat and saddle point are read once here; Update recomputes the seat position
            // from them every frame.
            seat = BeeRide.Seat(characterBody);
            beeMount = BeeRide.Mount(bee);
            HurtBox mainHurtBox = characterBody ? characterBody.mainHurtBox : null;
            hurtBox = mainHurtBox ? mainHurtBox.transform : null;
            if (hurtBox)
            {
                hurtBoxLocalPosition = hurtBox.localPosition;
                hurtBoxLocalScale = hurtBox.localScale;
            }
            Util.PlaySound(mountSound, gameObject);
            Puff();
            // Input-driven changes happen only on the authority: the dismount skill over the
            // secondary slot, the changed air control and the lift off the ground.
            if (isAuthority)
            {
                if (skillLocator && skillLocator.secondary && HivekeeperSkills.dismountSkill)
                {
                    skillLocator.secondary.SetSkillOverride(this, HivekeeperSkills.dismountSkill,
                                                            GenericSkill.SkillOverridePriority.Contextual);
                    skillOverridden = true;
                }
                if (characterMotor)
                {
                    airControl0 = characterMotor.airControl;
                    characterMotor.airControl = airControl;
                    airControlChanged = true;
                    characterMotor.Motor.ForceUnground();
                    // Lift upward only, so the first frame is off the ground.
                    Vector3 velocity = characterMotor.velocity;
                    velocity.y = Mathf.Max(velocity.y, mountLift);
                    characterMotor.velocity = velocity;
                }
                // Returns the body's machine named "Hive" to main, ending whatever it was running
                // when the ride began.
                EntityStateMachine hiveMachine = EntityStateMachine.FindByCustomName(gameObject, "Hive");
                if (hiveMachine) hiveMachine.SetNextStateToMain();
            }
            // The server claims the bee by forcing a BeeRidden state at the ride priority. Only if
            // that interrupt is accepted does the ride count as attached, the bee's weapon machine
            // return to main and the ride countdown start.
            if (NetworkServer.active && BeeRide.CanRide(characterBody, bee))
            {
                var ridden = new BeeRidden { riderObject = gameObject };
                if (beeMachine.SetInterruptState(ridden, ridePriority))
                {
                    attached = true;
                    var weapon = EntityStateMachine.FindByCustomName(beeObject, "Weapon");
                    if (weapon) weapon.SetNextStateToMain();
                    HiveContent.SetCountdown(characterBody, HiveContent.rideBuff, Settings.rideDuration.Value);
                }
            }
        }

        public override void Update()
        {
            base.Update();
            // On a client the bee object can arrive after this state.
            if (!beeObject && !NetworkServer.active && !beeId.IsEmpty()) FindLateBee();
            // Progress eases from 0 to 1 over mountTime. With mountTime 0.3 and age 0.15 the ratio
            // is 0.5 and SmoothStep gives 0.5; past 0.3 s it stays at 1.
            float progress = Mathf.SmoothStep(0f, 1f, mountTime > 0f ? age / mountTime : 1f);
            float full = characterBody ? characterBody.currentScale : 1f;
            // Scale moves from full size to the configured rider size and is floored at 0.05, so
            // the division below stays finite. With riderSize 0.5 at full progress, a body at
            // currentScale 1 gets model scale 0.5.
            float scale = Mathf.Max(0.05f, Mathf.Lerp(1f, Settings.riderSize.Value, progress));
            float modelScale = Mathf.Max(0.01f, full * scale);
            if (modelLocator) modelLocator.desiredModelScale = modelScale;
            if (modelBase)
            {
                // The bob is a small vertical sine added to the stance height, eased in with the
                // same progress as the shrink.
                float bob = bobHeight * Mathf.Sin(age * 2f * Mathf.PI * bobRate) * progress;
                Vector3 target = new Vector3(modelBaseLocalPosition.x,
                                             BeeRide.riderModelBaseY + bob, modelBaseLocalPosition.z);
                modelBase.localPosition = Vector3.Lerp(modelBaseLocalPosition, target, progress);
            }
            // The seat sits at the rider offset scaled with the shrunken model, minus the bee's
            // saddle point scaled with the bee's model.
            if (seat) seat.localPosition = BeeRide.riderSeat * modelScale
                                         - BeeRide.SaddlePoint(beeMount) * BeeRide.BeeModelScale(bee);
            if (hurtBox)
            {
                // Dividing by scale counters the shrink: at scale 0.5 the local scale is doubled.
                hurtBox.localScale = hurtBoxLocalScale / scale;
                Vector3 target = hurtBoxLocalPosition;
                // The target height is the distance from the rider's model base to the hurtbox
                // center, divided by model scale so that distance holds once the model has shrunk.
                target.y = Mathf.Lerp(hurtBoxLocalPosition.y,
                    (BeeRide.hurtboxCenterY - BeeRide.riderModelBaseY) / modelScale, progress);
                hurtBox.localPosition = target;
            }
        }

        public override void UpdateAnimationParameters()
        {
            base.UpdateAnimationParameters();
            Animator modelAnimator = this.modelAnimator;
            if (!hasModelAnimator || !modelAnimator) return;
            // Grounded is forced true and moving and sprinting false, so the rider keeps a still
            // stance while the bee flies.
            if (characterAnimParamAvailability.isGrounded) modelAnimator.SetBool(AnimationParameters.isGrounded, true);
            if (characterAnimParamAvailability.isMoving) modelAnimator.SetBool(AnimationParameters.isMoving, false);
            if (characterAnimParamAvailability.isSprinting) modelAnimator.SetBool(AnimationParameters.isSprinting, false);
        }

        public override void HandleMovements()
        {
            base.HandleMovements();
            if (!isAuthority || !characterMotor) return;
            Vector3 move = moveVector;
            // Jump climbs.
            if (inputBank && inputBank.jump.down) move.y += 1f;
            // Clamped after the climb is added, so climbing while moving diagonally gives no more
            // than unit input.
            move = Vector3.ClampMagnitude(move, 1f);
            Vector3 origin = transform.position;
            // The probe reaches 0.3 past clearance, but only a hit within clearance lifts. The
            // push runs from 0 at clearance to 1 at contact.
            if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, clearance + 0.3f, LayerIndex.world.mask,
                                QueryTriggerInteraction.Ignore) && hit.distance < clearance)
                move.y = Mathf.Max(move.y, 1f - hit.distance / clearance);
            // Counts down in fixed time, so the cap raycast runs once per interval rather than
            // every tick.
            heightTimer -= Time.fixedDeltaTime;
            if (heightTimer <= 0f)
            {
                heightTimer = heightCheckInterval;
                float cap = Settings.rideMaxHeight.Value;
                // Too high means no world surface within the cap plus 1 below. A cap of 0 or less
                // turns the limit off.
                tooHigh = cap > 0f && !Physics.Raycast(origin, Vector3.down, cap + 1f, LayerIndex.world.mask,
                                                       QueryTriggerInteraction.Ignore);
            }
            // The forced sink overrides climbing until a probe finds ground within range again.
            if (tooHigh) move.y = Mathf.Min(move.y, -maxHeightSink);
            // A rideSpeedPercent of 100 keeps the normal move speed; 50 halves it.
            characterMotor.moveDirection = move * (Settings.rideSpeedPercent.Value / 100f);
            if (characterMotor.isGrounded)
            {
                characterMotor.Motor.ForceUnground();
                Vector3 velocity = characterMotor.velocity;
                velocity.y = Mathf.Max(velocity.y, groundLift);
                characterMotor.velocity = velocity;
            }
        }

        // Jump is read as a climb in HandleMovements, never as a jump.
        public override void ProcessJump() { }

        /// <summary>
        /// Only primary and secondary can fire while riding; on the authority the secondary holds
        /// the dismount override set in OnEnter.
        /// </summary>
        public override bool CanExecuteSkill(GenericSkill skillSlot)
            => skillLocator && skillSlot && (skillSlot == skillLocator.primary || skillSlot == skillLocator.secondary);

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority decides when the ride ends.
            if (!isAuthority || exited) return;
            // The bee must be alive and its machine still hold this rider's state.
            bool driverHolds = bee && bee.healthComponent && bee.healthComponent.alive
                            && beeMachine && beeMachine.state is BeeRidden ridden && ridden.riderObject == gameObject;
            if (driverHolds) confirmed = true;
            // Before confirmation, the ride fails if the bee is gone or confirmTimeout has passed.
            // The failed flag leads EndRide to refund the skill.
            if (!confirmed && (!beeObject || fixedAge > confirmTimeout))
            {
                failed = true;
                outer.SetNextStateToMain();
                return;
            }
            // After confirmation, the bee dying or its machine leaving this rider's BeeRidden
            // state ends the ride without a refund.
            if (confirmed && !driverHolds)
            {
                outer.SetNextStateToMain();
                return;
            }
            // Running past the configured duration throws the rider off, which gives the higher
            // exit lift.
            if (fixedAge >= Settings.rideDuration.Value)
            {
                thrownOff = true;
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            // The catch makes sure base.OnExit still runs if the teardown throws.
            if (!exited)
            {
                exited = true;
                try { EndRide(); }
                catch (Exception e) { HivekeeperPlugin.Log.LogError("Ending a bee ride failed: " + e); }
            }
            base.OnExit();
        }

        private void EndRide()
        {
            // When the machine is being destroyed, the release, sound, puff, exit lift, bee state
            // change and new buffs are skipped, but counters, overrides and the ride buff are
            // still undone.
            bool destroying = outer.destroying;
            if (flightGranted && characterMotor)
            {
                var flight = characterMotor.flightParameters;
                flight.channeledFlightGranterCount--;
                characterMotor.flightParameters = flight;
                var gravity = characterMotor.gravityParameters;
                gravity.channeledAntiGravityGranterCount--;
                characterMotor.gravityParameters = gravity;
            }
            flightGranted = false;
            if (equipmentSuspended && characterBody) characterBody.suspendEquipmentInputCount--;
            equipmentSuspended = false;
            BeeRide.SetRiding(characterBody, false);
            if (modelLocator) modelLocator.desiredModelScale = characterBody ? characterBody.currentScale : 1f;
            if (modelBase) modelBase.localPosition = modelBaseLocalPosition;
            // The model base and the hurtbox are restored before the model comes off the bee's back.
            if (hurtBox)
            {
                hurtBox.localPosition = hurtBoxLocalPosition;
                hurtBox.localScale = hurtBoxLocalScale;
            }
            // The bee is released only if its machine still holds this rider, so a newer ride on
            // the same bee is left alone.
            if (!destroying && beeMachine && beeMachine.state is BeeRidden ownRide && ownRide.riderObject == gameObject)
                ownRide.ReleaseModel();
            if (!destroying)
            {
                Util.PlaySound(dismountSound, gameObject);
                Puff();
            }
            if (isAuthority)
            {
                if (skillOverridden && skillLocator && skillLocator.secondary)
                    skillLocator.secondary.UnsetSkillOverride(this, HivekeeperSkills.dismountSkill,
                                                              GenericSkill.SkillOverridePriority.Contextual);
                if (airControlChanged && characterMotor) characterMotor.airControl = airControl0;
                // Being thrown off lifts higher than jumping off.
                if (!destroying && characterMotor && healthComponent && healthComponent.alive)
                {
                    Vector3 velocity = characterMotor.velocity;
                    velocity.y = Mathf.Max(velocity.y, thrownOff ? throwOffUp : jumpOffUp);
                    characterMotor.velocity = velocity;
                    characterMotor.Motor.ForceUnground();
                }
                // A ride that never took hold refunds the skill.
                if (failed || !confirmed)
                    if (skillLocator && skillLocator.secondary) RefundLash(skillLocator.secondary);
            }
            skillOverridden = false;
            airControlChanged = false;
            if (NetworkServer.active)
            {
                // Ends the bee's ridden state on the server, unless its machine already has a
                // state queued.
                if (!destroying && beeMachine && beeMachine.state is BeeRidden ridden
                    && ridden.riderObject == gameObject && !beeMachine.HasPendingState())
                    beeMachine.SetNextStateToMain();
                if (characterBody)
                {
                    if (HiveContent.rideBuff) characterBody.ClearTimedBuffs(HiveContent.rideBuff);
                    if (!destroying)
                    {
                        // Rest grows with the time ridden: with rideRestPerSecond 2 and a 5 s
                        // ride, the rest buff counts down 10 s. A ride that never attached gives
                        // none.
                        float rest = attached ? Settings.rideRestPerSecond.Value * fixedAge : 0f;
                        if (rest > 0f) HiveContent.SetCountdown(characterBody, HiveContent.rideRestBuff, rest);
                        if (JunkContent.Buffs.IgnoreFallDamage)
                            characterBody.AddTimedBuff(JunkContent.Buffs.IgnoreFallDamage, fallProtection);
                    }
                }
            }
        }

        /// <summary>
        /// Adds one stock up to maxStock and leaves a full slot as it is. When the refund fills the
        /// slot, the recharge stopwatch restarts at 0.
        /// </summary>
        private static void RefundLash(GenericSkill lash)
        {
            if (lash.stock >= lash.maxStock) return;
            lash.stock++;
            if (lash.stock >= lash.maxStock) lash.rechargeStopwatch = 0f;
        }

        /// <summary>
        /// Spawns the puff at the body's core, or at the transform without a body; it is skipped
        /// when the effect is not loaded.
        /// </summary>
        private void Puff()
        {
            if (!BombContent.puffEffect) return;
            Vector3 at = characterBody ? characterBody.corePosition : transform.position;
            EffectManager.SpawnEffect(BombContent.puffEffect, new EffectData { origin = at, scale = puffScale }, false);
        }

        /// <summary>
        /// Repeats OnEnter's bee lookups for a bee found after entry. The seat and hurtbox belong
        /// to the rider and need no refresh.
        /// </summary>
        private void FindLateBee()
        {
            beeObject = Util.FindNetworkObject(beeId);
            if (!beeObject) return;
            bee = beeObject.GetComponent<CharacterBody>();
            beeMachine = BeeRide.BodyMachine(beeObject);
            beeMount = BeeRide.Mount(bee);
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Writing the GameObject sends its network id, which OnDeserialize reads back with
            // ReadNetworkId.
            writer.Write(beeObject);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            beeId = reader.ReadNetworkId();
            // May be null if the bee has not spawned on this client yet; beeId is kept for
            // FindLateBee.
            beeObject = beeId.IsEmpty() ? null : Util.FindNetworkObject(beeId);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => ridePriority;
    }

    // Sacrifices the hive for a blast.
    public partial class SacrificeHive : BaseSkillState
    {
        public static float duration = 0.5f;
        public static float effectScale = 15f;
        public static float healOrbDuration = 0.6f;
        public static string sacrificeSound = "Play_item_proc_extraLife";

        public override void OnEnter()
        {
            base.OnEnter();
            PlayAnimation("Gesture, Additive", "FireNovaBomb", "FireNovaBomb.playbackRate", duration);
            Util.PlaySound(sacrificeSound, gameObject);
            if (NetworkServer.active) Sacrifice();
        }

        private void Explode(Vector3 center)
        {
            // The effect scale is at least effectScale, so a small radius still shows an effect of
            // that size.
            float radius = Settings.explosionRadius.Value;
            if (BombContent.explosionEffect)
                EffectManager.SpawnEffect(BombContent.explosionEffect,
                                          new EffectData { origin = center, scale = Mathf.Max(effectScale, radius) }, true);
            // Damage is a percentage of the body's damage: with damage 12 and 300 percent,
            // baseDamage is 36. At 0 percent or less the effect shows but no attack fires.
            float percent = Settings.explosionDamagePercent.Value;
            if (percent <= 0f || !characterBody) return;
            // No falloff means full damage anywhere in the radius, and NeverHitSelf spares the
            // blast's user.
            var attack = new BlastAttack
            {
                attacker = gameObject, inflictor = gameObject, teamIndex = GetTeam(), position = center,
                radius = radius, baseDamage = characterBody.damage * percent / 100f, baseForce = 0f,
                procCoefficient = 1f, crit = characterBody.RollCrit(),
                falloffModel = BlastAttack.FalloffModel.None, damageColorIndex = DamageColorIndex.Default,
                damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Utility),
                attackerFiltering = AttackerFiltering.NeverHitSelf
            };
            // Both modded damage types travel on every hit of the blast, where DamageAPI handlers
            // can detect them.
            DamageAPI.AddModdedDamageType(attack, BombContent.explosionDamageType);
            DamageAPI.AddModdedDamageType(attack, HiveContent.applyMarkDamageType);
            attack.Fire();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    // Leaves a smoke cloud at the body and grants a speed buff.
    public class Smoker : BaseSkillState
    {
        public static float duration = 0.3f;
        public static string puffSound = "Play_item_proc_interstellarDeskPlant_bloom";

        public Vector3 position;

        public override void OnEnter()
        {
            base.OnEnter();
            // The authority records the spot, and OnSerialize sends it so the server places the
            // cloud where the owner stood.
            if (isAuthority) position = characterBody ? characterBody.corePosition : transform.position;
            PlayAnimation("Gesture, Additive", "FireWall");
            Util.PlaySound(puffSound, gameObject);
            if (NetworkServer.active) Puff();
        }

        private void Puff()
        {
            SmokerCloud.Spawn(position, GetTeam());
            float duration = Settings.smokerSpeedDuration.Value;
            // The speed buff is skipped when its duration or its percent setting is 0 or less; the
            // cloud is placed either way.
            if (characterBody && SmokerContent.speedBuff && duration > 0f && Settings.smokerSpeedPercent.Value > 0f)
                characterBody.AddTimedBuff(SmokerContent.speedBuff, duration);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(position);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            position = reader.ReadVector3();
        }
    }

    // Summons the Honey Vagrant above the hive, carrying the owner's items.
    public class SummonQueen : BaseSkillState
    {
        public static float duration = 0.5f;
        public static float spawnHeightAboveHive = 4f;
        public static string summonSound = "Play_vagrant_R_charge";

        public override void OnEnter()
        {
            base.OnEnter();
            PlayAnimation("Gesture, Additive", "FireNovaBomb", "FireNovaBomb.playbackRate", duration);
            Util.PlaySound(summonSound, gameObject);
            if (HiveContent.muzzleFlash)
            {
                EffectManager.SimpleMuzzleFlash(HiveContent.muzzleFlash, gameObject, "MuzzleLeft", false);
                EffectManager.SimpleMuzzleFlash(HiveContent.muzzleFlash, gameObject, "MuzzleRight", false);
            }
            if (NetworkServer.active) Summon();
        }

        private void Summon()
        {
            // Spawned over the hive rather than the body.
            HiveController hive = HiveController.FindHive(characterBody);
            // Nothing is summoned without a hive or a loaded queen master.
            if (!hive || !QueenContent.queenMaster) return;
            // Only one Vagrant alive per player.
            if (QueenContent.HasLivingQueen(characterBody)) return;
            Inventory ownerInventory = characterBody.inventory;
            // These counters are read before the summon so the log can report only this summon's
            // item copies.
            int copiedBefore = Perf.itemKindsCopied;
            int skippedBefore = Perf.itemKindsSkipped;
            // Timestamps around Perform measure how long the spawn took, including the item
            // copying.
            long hatchTicks = Stopwatch.GetTimestamp();
            // The owner's items are copied in the pre-spawn callback, before the new master is
            // spawned.
            CharacterMaster master = new MasterSummon
            {
                masterPrefab = QueenContent.queenMaster,
                position = QueenContent.FindFreeSpot(hive.topPosition + Vector3.up * spawnHeightAboveHive),
                rotation = Quaternion.identity,
                summonerBodyObject = gameObject,
                ignoreTeamMemberLimit = true,
                teamIndexOverride = GetTeam(),
                preSpawnSetupCallback = clone => BeeContent.GiveOwnerItems(clone, ownerInventory,
                                                     Settings.queenInheritsItems.Value)
            }.Perform();
            long hatchedTicks = Stopwatch.GetTimestamp() - hatchTicks;
            if (!master) return;
            // The summon lives on a countdown, not on hits.
            MasterSuicideOnTimer timer = master.gameObject.AddComponent<MasterSuicideOnTimer>();
            timer.lifeTimer = Settings.queenLifetime.Value;
            // resetTimerOnRevive restarts the lifetime if the queen is revived.
            timer.resetTimerOnRevive = true;
            // A countdown in the owner's buff list.
            HiveContent.SetCountdown(characterBody, HiveContent.royalJellyBuff, Settings.queenLifetime.Value);
            CharacterBody hatchling = master.GetBody();
            if (!hatchling || !hatchling.healthComponent)
            {
                // The summon is logged on both paths once a master exists.
                LogSummon(copiedBefore, skippedBefore, hatchedTicks);
                return;
            }
            QueenContent.HoneyQueen queen = hatchling.GetComponent<QueenContent.HoneyQueen>();
            if (queen && Run.instance) queen.expiresAt = Run.instance.fixedTime + Settings.queenLifetime.Value;
            // Stats are recalculated first, so fullCombinedHealth reflects the copied items before
            // the barrier is sized. At 1000 combined health and 40 percent the barrier is 400; the
            // clamp keeps it between none and full health.
            hatchling.RecalculateStats();
            HealthComponent health = hatchling.healthComponent;
            health.AddBarrier(health.fullCombinedHealth
                              * Mathf.Clamp01(Settings.queenBarrierPercent.Value / 100f));
            LogSummon(copiedBefore, skippedBefore, hatchedTicks);
        }

        // One summon's record when performance logging is on.
        private void LogSummon(int copiedBefore, int skippedBefore, long hatchTicks)
        {
            // The summon count rises even when logging is off.
            Perf.queenSummons++;
            if (!Perf.on) return;
            try
            {
                CultureInfo invariant = CultureInfo.InvariantCulture;
                SceneDef scene = SceneCatalog.mostRecentSceneDef;
                Perf.Info("Honey Vagrant hatched on " + (scene ? scene.cachedName : "?") + " (" +
                    (RoR2Application.isInSinglePlayer ? "single player" : "host") + "): " +
                    (Perf.itemKindsCopied - copiedBefore) + " item kinds copied, " +
                    (Perf.itemKindsSkipped - skippedBefore) + " skipped by the copy rules, owner attack speed x" +
                    MinionStats.AttackSpeedMultiplier(characterBody).ToString("0.0", invariant) +
                    ", hatching took " + Perf.Ms(hatchTicks).ToString("0.0", invariant) + " ms");
            }
            catch (Exception e) { Guard.Fail(PerfSite.Hive, e, null, "LogSummon"); }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        /// <summary>
        /// PrioritySkill keeps lower-priority interrupts from cutting the cast short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
