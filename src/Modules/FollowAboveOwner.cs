/*
 * Keeps the Queen's anchor object a fixed height above its owner, or above the owner's hive when
 * the owner is dead and the hive-stays setting is on. When the Queen drifts too far from that
 * anchor, it is teleported near it. The anchor is created only on the server in Start, so
 * FixedUpdate does nothing on clients. After an exception, retryAt pauses ticking for one second
 * of fixed time.
 */
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace Hivekeeper.Modules
{
    // Keeps a Hivekeeper Queen's CharacterAI pointed at an anchor a fixed height above its owner, or above the hive while
    // the owner is dead, and teleports the Queen near the anchor when it falls too far behind.
    public class FollowAboveOwner : MonoBehaviour
    {
        public static float heightAboveOwner = 8f;
        public static float teleportDistance = 80f;

        private CharacterMaster master;
        private BaseAI ai;
        private GameObject anchor;
        private float retryAt;

        private void Awake()
        {
            master = GetComponent<CharacterMaster>();
            ai = GetComponent<BaseAI>();
        }

        private void Start()
        {
            if (!NetworkServer.active || !ai) return;
            anchor = new GameObject("HivekeeperQueenAnchor");
            ai.SetCustomTargetGameObject(anchor);
        }

        private void OnDestroy()
        {
            if (anchor) Destroy(anchor);
        }

        private void FixedUpdate()
        {
            if (!anchor || !master || Time.fixedTime < retryAt) return;
            var tick = Perf.Begin();
            try { Tick(); }
            catch (System.Exception exception) { Guard.Fail(PerfSite.FollowOwner, exception, null, nameof(FixedUpdate)); retryAt = Time.fixedTime + 1f; }
            Perf.End(PerfSite.FollowOwner, tick);
        }

        private void Tick()
        {
            var body = master.GetBody();
            var owner = body ? MinionStats.GetOwnerMaster(body) : null;
            var ownerBody = owner ? owner.GetBody() : null;
            var livingOwner = MinionStats.LivingOwnerBody(owner);
            // The hive is looked up only when the owner has no living body and the setting keeps
            // the hive after death.
            var hive = !livingOwner && Settings.hiveStaysOnDeath.Value ? HiveController.FindHive(owner) : null;
            if (hive) {
                anchor.transform.position = hive.topPosition + Vector3.up * heightAboveOwner;
            } else if (ownerBody) {
                anchor.transform.position = ownerBody.corePosition + Vector3.up * heightAboveOwner;
                // The leader is written only when it differs, and only with a living owner. A dead
                // owner's body still moves the anchor but does not become leader.
                if (livingOwner && ai && !ReferenceEquals(ai.leader.gameObject, livingOwner.gameObject)) ai.leader.gameObject = livingOwner.gameObject;
            } else {
                return;   // Keep the anchor where it last was instead of sending the Queen to the origin.
            }

            // Distances are compared squared, so with 80 the limit is 6400. A Queen 81 m away is
            // moved to a free spot near the anchor.
            if ((body.corePosition - anchor.transform.position).sqrMagnitude > teleportDistance * teleportDistance) {
                TeleportHelper.TeleportBody(body, QueenContent.FindFreeSpot(anchor.transform.position));
            }
        }
    }
}
