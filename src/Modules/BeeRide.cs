/*
 * Keeps the set of bodies that are riding and answers the questions around boarding. It decides
 * whether a player may start a mount, which of the owner's bees an aim ray picks, and whether the
 * server lets a given rider board a given bee. A bee counts as ridden when its Body state machine
 * is in BeeRidden, while a rider is tracked only through SetRiding. Seat, mount and saddle lookups
 * walk the model transforms of the rider and the bee.
 */
using System.Collections.Generic;
using Hivekeeper.SkillStates;
using RoR2;
using UnityEngine;

namespace Hivekeeper.Modules
{
    /// <summary>
    /// Riding a bee: who is riding, which bee an aim picks, and whether a ride may start.
    /// </summary>
    internal static class BeeRide
    {
        public static float riderBaseY = 1f;

        public static Vector3 thighDir = new Vector3(0.62f, -0.3f, 0.72f);
        public static Vector3 calfDir = new Vector3(0.45f, -0.8f, -0.4f);
        public static float footPitch = 30f, footYaw = 25f;

        public static Vector3 riderSeat = new Vector3(0f, 0.838f, -0.094f);
        /// <summary>
        /// SaddlePoint starts from this point on a bare bee and raises it by saddleThickness when a
        /// saddle is worn.
        /// </summary>
        public static Vector3 beeSaddle = new Vector3(0f, 0.815f, 0.2f);
        public static float saddleThickness = 0.064f;
        public static float riderModelBaseY = -0.05f;
        public static float hurtboxCenterY = -0.1f;

        /// <summary>
        /// Holds body references only. Destroyed bodies stay in the set until the next SetRiding
        /// call, but IsRiding reports them as not riding because its null check fails first.
        /// </summary>
        private static readonly HashSet<CharacterBody> riders = new HashSet<CharacterBody>();

        internal static bool IsRiding(CharacterBody body) => body && riders.Contains(body);

        internal static void SetRiding(CharacterBody body, bool riding)
        {
            // Prunes destroyed riders on every call, before the null check, so even a call with a
            // null body cleans the set.
            riders.RemoveWhere(rider => !rider);
            if (!body) return;
            if (riding) riders.Add(body);
            else riders.Remove(body);
        }

        internal static EntityStateMachine BodyMachine(GameObject body) =>
            body ? EntityStateMachine.FindByCustomName(body, "Body") : null;

        internal static bool IsRidden(CharacterBody bee)
        {
            EntityStateMachine machine = bee ? BodyMachine(bee.gameObject) : null;
            return machine && machine.state is BeeRidden;
        }

        internal static bool IsRidden(EntityStateMachine bodyMachine) => bodyMachine && bodyMachine.state is BeeRidden;

        /// <summary>The rider's seat: the child of its model base named seatName.</summary>
        internal static Transform Seat(CharacterBody rider)
        {
            Transform modelBase = rider && rider.modelLocator ? rider.modelLocator.modelBaseTransform : null;
            // Null when the rider has no model base or no child named seatName, which also makes
            // CanRide refuse.
            return modelBase ? modelBase.Find(seatName) : null;
        }

        internal const string seatName = "HivekeeperBeeSeat";

        /// <summary>The bee model's scale; 0.5 fallback for an unset model.</summary>
        internal static float BeeModelScale(CharacterBody bee)
        {
            Transform model = bee && bee.modelLocator ? bee.modelLocator.modelTransform : null;
            // lossyScale includes every parent's scale. A value under 0.01, including a missing
            // model, falls back to modelScale.
            float scale = model ? model.lossyScale.y : 0f;
            return scale > 0.01f ? scale : BeeContent.modelScale;
        }

        /// <summary>The bee's rig mount; null when the model or its body bone is missing.</summary>
        internal static BeeMount Mount(CharacterBody bee)
        {
            Transform model = bee && bee.modelLocator ? bee.modelLocator.modelTransform : null;
            return model ? model.GetComponent<BeeMount>() : null;
        }

        /// <summary>The saddle point on the bee, raised by the saddle's thickness when the bee wears one.</summary>
        internal static Vector3 SaddlePoint(BeeMount mount) =>
            mount && mount.saddle ? beeSaddle + Vector3.up * saddleThickness : beeSaddle;

        /// <summary>
        /// Rider-side mounting preconditions.
        /// </summary>
        internal static bool MayMount(CharacterBody body, EntityStateMachine bodyMachine, EntityStateMachine hiveMachine)
        {
            // Rejects non-players and anyone already in a vehicle or tracked as riding. A missing
            // hive machine is no obstacle, but a missing body machine is.
            if (!body || !body.isPlayerControlled || body.currentVehicle || IsRiding(body)) return false;
            if (HiveContent.rideRestBuff && body.HasBuff(HiveContent.rideRestBuff)) return false;
            if (hiveMachine && !hiveMachine.IsInMainState()) return false;
            return bodyMachine && bodyMachine.IsInMainState();
        }

        internal static CharacterBody FindBee(CharacterBody owner, Ray aim, float range, float maxAngle)
        {
            CharacterBody pick = null;
            float bestAngle = float.MaxValue, bestDistance = float.MaxValue;
            // Scans every HiveMinion and keeps only living HiveBee minions owned by this owner
            // whose Body machine is in its main state.
            foreach (HiveMinion minion in HiveMinion.instances)
            {
                if (!(minion is BeeContent.HiveBee) || !minion) continue;
                CharacterBody bee = minion.body;
                if (!bee || !bee.healthComponent || !bee.healthComponent.alive) continue;
                if (MinionStats.GetOwner(bee) != owner) continue;
                EntityStateMachine machine = BodyMachine(bee.gameObject);
                if (!machine || !machine.IsInMainState()) continue;
                Vector3 toBee = bee.corePosition - aim.origin;
                float distance = toBee.magnitude;
                // Bees beyond range are skipped, and so are bees practically at the aim origin,
                // whose angle would be undefined.
                if (distance > range || distance < 0.01f) continue;
                float angle = Vector3.Angle(aim.direction, toBee);
                if (angle > maxAngle) continue;
                // Any world geometry between the aim origin and the bee's core hides the bee;
                // triggers are ignored.
                if (Physics.Linecast(aim.origin, bee.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                // The lowest angle wins, but angles within angleTieDegrees of the best go to the
                // nearer bee. E.g. a bee at 10° and 20 m loses to one at 10.3° and 8 m. The first
                // candidate always becomes the pick.
                if (!pick || angle < bestAngle - angleTieDegrees || (angle <= bestAngle + angleTieDegrees && distance < bestDistance))
                {
                    pick = bee; bestAngle = angle; bestDistance = distance;
                }
            }
            return pick;
        }

        /// <summary>
        /// Server-side: may this rider board this bee now.
        /// </summary>
        internal static bool CanRide(CharacterBody rider, CharacterBody bee)
        {
            // Repeats on the server what MayMount and FindBee check, and adds the rider's seat,
            // the HiveBee marker and a distance limit.
            if (!rider || !rider.healthComponent || !rider.healthComponent.alive || rider.currentVehicle) return false;
            if (HiveContent.rideRestBuff && rider.HasBuff(HiveContent.rideRestBuff)) return false;
            if (!Seat(rider)) return false;
            if (!bee || !bee.healthComponent || !bee.healthComponent.alive || !bee.GetComponent<BeeContent.HiveBee>())
                return false;
            if (MinionStats.GetOwner(bee) != rider) return false;
            EntityStateMachine machine = BodyMachine(bee.gameObject);
            if (!machine || !machine.IsInMainState()) return false;
            // Range comes from the whip range setting plus the server's tolerance.
            float limit = Settings.whipRange.Value + serverRangeTolerance;
            // Compares squared distances to avoid a square root. E.g. a whip range of 40 plus the
            // 15 tolerance allows 55 m, a squared distance of up to 3025.
            return (bee.corePosition - rider.corePosition).sqrMagnitude <= limit * limit;
        }

        /// <summary>
        /// How far past the whip range the server still lets a rider board.
        /// </summary>
        public static float serverRangeTolerance = 15f;

        /// <summary>Aim ties (within this many degrees) go to the nearer bee.</summary>
        public static float angleTieDegrees = 0.5f;
    }
}
