/*
 * Entity state on a bee's body while the hero rides it. On entry it turns off the motor,
 * direction, hurt boxes and capsule collider, and on non-authority peers the network transform,
 * remembering each earlier value. TryAttach then reparents the bee's model base onto the rider's
 * seat and glides it into place, while FixedUpdate moves the body along with the model. The
 * authority watches the rider's RideBee state and leaves once that link is gone past a grace time
 * or the ride has run too long. OnExit restores everything exactly once, and the rider object is
 * serialized so that clients can attach on their own.
 */
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using EntityStates;
using KinematicCharacterController;
using RoR2.Networking;
using Hivekeeper.Modules;
using Hivekeeper;


namespace Hivekeeper.SkillStates
{
    public class BeeRidden : BaseState
    {
        /// <summary>
        /// Seconds the model takes to slide into the seat; zero or less snaps it straight in,
        /// because t becomes 1.
        /// </summary>
        public static float glideTime = 0.3f;
        /// <summary>
        /// Seconds the bee may stay in this state before the rider's RideBee state must point back
        /// at this bee.
        /// </summary>
        public static float riderGrace = 1.5f;
        /// <summary>
        /// Seconds allowed beyond Settings.rideDuration; with a duration of 10 the authority ends
        /// the ride at 15 even while it is still linked.
        /// </summary>
        public static float maxExtra = 5f;

        /// <summary>
        /// Rider's game object; it is sent as a network id and looked up again on the receiving
        /// peer.
        /// </summary>
        public GameObject riderObject;

        /// <summary>
        /// Kept so that TryAttach can resolve the rider later if the object could not be found at
        /// deserialization.
        /// </summary>
        NetworkInstanceId riderId;
        Transform seat;
        BeeMount mount;
        Transform modelBase;
        /// <summary>
        /// Original local pose of the model base under the body, put back by ReleaseModel.
        /// </summary>
        Vector3 modelBaseLocalPosition;
        Quaternion modelBaseLocalRotation = Quaternion.identity;
        Vector3 glideStartPosition;
        Quaternion glideStartRotation = Quaternion.identity;
        float glideStartAge;
        /// <summary>
        /// Set once by TryAttach, so the model is reparented only once.
        /// </summary>
        bool attached;

        Collider bodyCollider;
        CharacterNetworkTransform networkTransform;
        /// <summary>
        /// Tells a model that never existed apart from one destroyed during the ride; only the
        /// second case kills the bee.
        /// </summary>
        bool hadModelBase;
        bool motorWasEnabled;
        bool directionWasEnabled;
        bool colliderWasEnabled;
        bool normalizedToFloor;
        /// <summary>
        /// Records the counter increment so that Restore decrements it exactly once.
        /// </summary>
        bool hurtBoxesOff;
        bool killed;
        /// <summary>
        /// Guards OnExit against running its cleanup twice.
        /// </summary>
        bool exited;

        public override void OnEnter()
        {
            base.OnEnter();

            // Each earlier enabled value is saved before disabling, so Restore puts back that
            // value and not simply true.
            if (characterMotor)
            {
                motorWasEnabled = characterMotor.enabled;
                characterMotor.enabled = false;
            }
            if (characterDirection)
            {
                directionWasEnabled = characterDirection.enabled;
                characterDirection.enabled = false;
            }
            if (characterBody && characterBody.hurtBoxGroup)
            {
                // The deactivator is a counter, so other sources that hide hurt boxes keep their
                // own share.
                characterBody.hurtBoxGroup.hurtBoxesDeactivatorCounter++;
                hurtBoxesOff = true;
            }
            bodyCollider = GetComponent<CapsuleCollider>();
            if (bodyCollider)
            {
                colliderWasEnabled = bodyCollider.enabled;
                bodyCollider.enabled = false;
            }
            // Non-authority peers switch the network transform off; the field stays set only when
            // this state disabled it, so Restore re-enables only that one.
            if (!isAuthority)
            {
                networkTransform = GetComponent<CharacterNetworkTransform>();
                if (networkTransform && networkTransform.enabled) networkTransform.enabled = false;
                else networkTransform = null;
            }
            if (modelLocator)
            {
                normalizedToFloor = modelLocator.normalizeToFloor;
                modelLocator.normalizeToFloor = false;
                modelBase = modelLocator.modelBaseTransform;
            }
            if (modelBase)
            {
                hadModelBase = true;
                modelBaseLocalPosition = modelBase.localPosition;
                modelBaseLocalRotation = modelBase.localRotation;
            }

            var animator = GetModelAnimator();
            if (animator) animator.SetBool(AnimationParameters.isGrounded, false);

            mount = BeeRide.Mount(characterBody);

            TryAttach();

            if (isAuthority)
            {
                // If the authority could not attach at once, the ride ends right away; the Weapon
                // machine is sent to main in either case.
                if (!attached) outer.SetNextStateToMain();

                var weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
                if (weapon) weapon.SetNextStateToMain();
            }
        }

        void TryAttach()
        {
            // Attaching needs a model base and happens only once.
            if (attached || !modelBase) return;
            if (!riderObject && !riderId.IsEmpty()) riderObject = Util.FindNetworkObject(riderId);
            var bodyMachine = BeeRide.BodyMachine(riderObject);
            // The rider's body machine must be in RideBee, with beeObject either unset or pointing
            // at this bee.
            if (!(bodyMachine && bodyMachine.state is RideBee ride) || (ride.beeObject && ride.beeObject != gameObject)) return;
            seat = BeeRide.Seat(riderObject.GetComponent<CharacterBody>());
            if (!seat) return;

            attached = true;
            // Keeping the world pose means the glide starts from where the model already is,
            // expressed in seat space.
            modelBase.SetParent(seat, true);
            glideStartPosition = modelBase.localPosition;
            glideStartRotation = modelBase.localRotation;
            glideStartAge = age;
            if (mount) mount.mounted = true;
        }

        public override void Update()
        {
            base.Update();
            // Clients retry every frame until the rider resolves and enters RideBee.
            if (!attached && !isAuthority) TryAttach();

            if (modelBase && seat && modelBase.parent == seat)
            {
                // With glideTime 0.3, 0.15 s after attaching t is 0.5 and SmoothStep gives 0.5, so
                // the model is halfway; SmoothStep clamps t, so later frames hold the seat pose.
                var t = glideTime > 0 ? (age - glideStartAge) / glideTime : 1;
                var blend = Mathf.SmoothStep(0, 1, t);
                modelBase.localPosition = Vector3.Lerp(glideStartPosition, Vector3.zero, blend);
                modelBase.localRotation = Quaternion.Slerp(glideStartRotation, Quaternion.identity, blend);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The body's own transform follows the seated model on every peer.
            if (modelBase && seat && modelBase.parent == seat) transform.position = modelBase.position;
            if (!isAuthority) return;

            // If the model base was destroyed while ridden, the authority kills the bee's master
            // once and skips the link checks.
            if (hadModelBase && !modelBase)
            {
                if (!killed && characterBody && characterBody.master)
                {
                    killed = true;
                    characterBody.master.TrueKill();
                }
                return;
            }

            var bodyMachine = BeeRide.BodyMachine(riderObject);
            var linked = bodyMachine && bodyMachine.state is RideBee ride && ride.beeObject == gameObject;
            // Example: if the link drops at 0.5 s the state still lasts until 1.5 s; while the
            // link holds, the ride ends at rideDuration plus maxExtra.
            if ((!linked && fixedAge > riderGrace) || fixedAge > Settings.rideDuration.Value + maxExtra) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Reparents the model back with its saved local pose, then shifts the body by the
        /// difference so that the model stays where it was in the world; the yaw carries over to
        /// the facing.
        /// </summary>
        internal void ReleaseModel()
        {
            if (!modelBase || modelBase.parent == transform) return;
            var pos = modelBase.position;
            var yaw = modelBase.eulerAngles.y;
            modelBase.SetParent(transform, false);
            modelBase.localPosition = modelBaseLocalPosition;
            modelBase.localRotation = modelBaseLocalRotation;
            transform.position += pos - modelBase.position;
            if (characterDirection) characterDirection.yaw = yaw;
        }

        public override void OnExit()
        {
            if (!exited)
            {
                exited = true;
                try
                {
                    if (mount) mount.mounted = false;
                    // While the machine is being destroyed, a model still parented elsewhere is
                    // destroyed here; otherwise the full Restore runs. Errors are logged so that
                    // base.OnExit still runs.
                    if (outer.destroying)
                    {
                        if (modelBase && modelBase.parent != transform) Destroy(modelBase.gameObject);
                    }
                    else Restore();
                }
                catch (System.Exception e) { HivekeeperPlugin.Log.LogError("Ending the ride of a bee failed: " + e); }
            }
            base.OnExit();
        }

        void Restore()
        {
            ReleaseModel();
            if (bodyCollider)
            {
                bodyCollider.enabled = colliderWasEnabled;
                MinionStats.IgnoreOtherMinions(GetComponent<HiveMinion>());
            }
            if (characterMotor)
            {
                characterMotor.enabled = motorWasEnabled;
                // The motor is moved to where ReleaseModel left the transform and starts from
                // rest.
                characterMotor.Motor.SetPosition(transform.position, true);
                characterMotor.velocity = Vector3.zero;
            }
            if (characterDirection) characterDirection.enabled = directionWasEnabled;
            if (hurtBoxesOff && characterBody && characterBody.hurtBoxGroup) characterBody.hurtBoxGroup.hurtBoxesDeactivatorCounter--;
            hurtBoxesOff = false;
            if (networkTransform) networkTransform.enabled = true;
            networkTransform = null;
            if (modelLocator) modelLocator.normalizeToFloor = normalizedToFloor;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The rider is written as a network object reference; OnDeserialize reads it back as
            // an id.
            writer.Write(riderObject);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            riderId = reader.ReadNetworkId();
            riderObject = riderId.IsEmpty() ? null : Util.FindNetworkObject(riderId);
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return RideBee.ridePriority;
        }
    }
}
