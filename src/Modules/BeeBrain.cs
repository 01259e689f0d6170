/*
 * Server-side controller for each bee clone's CharacterAI, ticked in FixedUpdate. Each tick it
 * resolves the clone's body and kills the clone once its hive has been missing for a while. It
 * keeps the AI's leader on the living owner and skips everything else while the bee is ridden.
 * Otherwise it moves the clone's anchor between hive and owner, teleports the bee when stuck, and
 * either hands off to UpdateSupport for non-Worker types or runs the throttled enemy search. The
 * static fields are tuning values shared by all bees, and spreadCounter gives each new clone its
 * own offset slot.
 */
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace Hivekeeper.Modules
{
    // Drives a bee clone's CharacterAI: keeps it on an anchor between the hive and its owner with a small spread so the
    // clones do not stack on one spot, picks its targets inside the hive zone, recovers it when stuck, and kills it once
    // its hive is gone.
    public partial class BeeBrain : MonoBehaviour
    {
        public static float anchorHeight = 3f;
        public static float targetZoneMargin = 10f;                     // Targets slightly beyond the hive radius are still engaged.
        public static float targetSearchInterval = 0.25f;
        public static float spreadRadiusMin = 2f, spreadRadiusMax = 3.5f, spreadHeight = 0.8f;
        /// <summary>
        /// Caps the line-of-sight raycasts per enemy search. When the cap is reached, the scan
        /// stops with what it has found so far.
        /// </summary>
        public static int maxSightChecks = 8;
        /// <summary>
        /// Stuck recovery measures these in metres and in whole one-second checks.
        /// </summary>
        public static float stuckDistance = 10f, stuckMoveThreshold = 1.5f, stuckSecondsToTeleport = 3f;
        public static float orphanSeconds = 2f;

        /// <summary>
        /// Only ever incremented, so slot numbers keep growing across all bees while the class is
        /// loaded.
        /// </summary>
        private static int spreadCounter;

        public HiveController hive;
        public BeeType type;

        private CharacterMaster master;
        private BaseAI ai;
        private GameObject anchor;
        private Vector3 spread;
        private float targetTimer, supportTimer;
        private float stuckCheckTimer, stuckSeconds;
        private Vector3 lastCheckPosition;
        private float orphanTimer;
        // Set while the bee is ridden, so that once the ride ends it is sent back to the hive if it got too far.
        private bool wasRidden;

        // The body's state machine checked for a ride, rebound only when the body object changes.
        private GameObject cachedBodyObject;
        private EntityStateMachine bodyMachine;
        private bool lastSprinting;
        private float retryAt;

        private void Awake()
        {
            master = GetComponent<CharacterMaster>();
            ai = GetComponent<BaseAI>();
        }

        private void Start()
        {
            if (!NetworkServer.active || !ai) return;
            anchor = new GameObject("HivekeeperBeeAnchor");
            ai.SetCustomTargetGameObject(anchor);
            var index = spreadCounter++;
            var angle = index * 2.39996f;                             // Golden-angle spiral so every clone gets a distinct slot.
            // index % 4 picks one of four rings: with the default range, 0 gives 2, 1 gives 2.5, 2
            // gives 3 and 3 gives 3.5. The height cycles through -0.8, 0 and +0.8. Index 5
            // therefore sits 2.5 out at about 12 radians and 0.8 up.
            var radius = Mathf.Lerp(spreadRadiusMin, spreadRadiusMax, (index % 4) / 3f);
            spread = new Vector3(Mathf.Cos(angle) * radius, (index % 3 - 1) * spreadHeight, Mathf.Sin(angle) * radius);
        }

        private void OnDestroy()
        {
            if (anchor) Destroy(anchor);
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !ai) return;
            ai.targetRefreshTimer = 1f;                               // The AI's own target acquisition (nearby-enemy scan) stays off.
            // After an exception, retryAt is pushed one second ahead and pauses Tick. The refresh
            // timer above is still held every tick.
            if (!anchor || Time.fixedTime < retryAt) return;
            var tick = Perf.Begin();
            try { Tick(); }
            catch (System.Exception exception) { Guard.Fail(PerfSite.BeeBrain, exception, null, nameof(FixedUpdate)); retryAt = Time.fixedTime + 1f; }
            Perf.End(PerfSite.BeeBrain, tick);
        }

        // Returns the clone's body, rebinding the cached body and state machine only when the body object itself changes.
        // Sprint switches are counted for the performance stats.
        private CharacterBody CurrentBody()
        {
            var bodyObject = master.GetBodyObject();
            if (!ReferenceEquals(bodyObject, cachedBodyObject)) {
                cachedBodyObject = bodyObject;
                cachedBody = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;
                bodyMachine = BeeRide.BodyMachine(bodyObject);
                lastSprinting = cachedBody && cachedBody.isSprinting;
            }
            if (!cachedBody) return null;
            var sprinting = cachedBody.isSprinting;
            if (sprinting != lastSprinting) { lastSprinting = sprinting; Perf.sprintSwitches++; }
            return cachedBody;
        }

        private CharacterBody cachedBody; // The clone's body, if it exists.

        private void Tick()
        {
            var body = CurrentBody();
            if (!body) return;
            if (!hive) {
                orphanTimer += Time.fixedDeltaTime;                   // Hive gone (killed or unloaded): clean up rather than standing around.
                // TrueKill fires after orphanSeconds of accumulated fixed time. The timer goes
                // back to zero as soon as the hive is present again.
                if (orphanTimer >= orphanSeconds) master.TrueKill();
                return;
            }
            orphanTimer = 0f;

            // Keep the AI's leader on the living owner.
            var ownerBody = MinionStats.LivingOwnerBody(master.minionOwnership ? master.minionOwnership.ownerMaster : null);
            // Compared by reference so the leader field is written only when the owner's body
            // changes.
            if (ownerBody && !ReferenceEquals(ai.leader.gameObject, ownerBody.gameObject)) ai.leader.gameObject = ownerBody.gameObject;

            // While ridden (BeeRide.cs), the anchor, stuck recovery and targeting below are skipped.
            if (BeeRide.IsRidden(bodyMachine)) { wasRidden = true; stuckSeconds = 0f; return; }

            var hivePosition = hive.transform.position;
            var leash = hive.leashRadius;
            // wasRidden is cleared before the check, so the return teleport runs once, on the
            // first tick after the ride ends.
            if (wasRidden) { wasRidden = false; ReturnAfterRide(body, hivePosition, leash); }

            UpdateAnchor(ownerBody, hivePosition, leash);
            CheckStuck(body);

            // Non-Worker bees never run the enemy search. Their zone is the leash plus
            // targetZoneMargin, for example 15 + 10 = 25 m.
            if (type != BeeType.Worker) { UpdateSupport(type, body, hivePosition, leash + targetZoneMargin); return; }

            targetTimer -= Time.fixedDeltaTime;
            // The search runs every targetSearchInterval seconds rather than every tick.
            if (targetTimer <= 0f) {
                targetTimer = targetSearchInterval;
                UpdateTarget(body, hivePosition, leash + targetZoneMargin);
            }
        }

        private void UpdateAnchor(CharacterBody owner, Vector3 hivePosition, float radius)
        {
            // Without a living owner, the anchor rests on the hive's top position plus this bee's
            // spread.
            if (!owner) { anchor.transform.position = hive.topPosition + spread; return; }
            // The anchor follows the owner but stays within the leash radius of the hive.
            var offset = owner.corePosition - hivePosition;
            // With the hive at the origin, leash 15 and the owner at (30, 0, 0), the offset is
            // clamped to (15, 0, 0) and the anchor lands at (15, 3, 0) plus spread.
            if (offset.magnitude > radius) offset = offset.normalized * radius;
            anchor.transform.position = hivePosition + offset + Vector3.up * anchorHeight + spread;
        }

        // After a ride, a bee more than twice the leash radius from the hive is teleported back to the top of the hive.
        private void ReturnAfterRide(CharacterBody body, Vector3 hivePosition, float radius)
        {
            var maxRadius = 2f * radius;
            // Compared squared. With leash 15 the limit is 30 m, so 900.
            if ((body.corePosition - hivePosition).sqrMagnitude <= maxRadius * maxRadius) return;
            var offset = Random.insideUnitSphere * 2f;
            // The random offset within 2 m is flipped upward so the bee never lands below the
            // hive's top.
            offset.y = Mathf.Abs(offset.y);
            TeleportHelper.TeleportBody(body, hive.topPosition + offset);
        }

        private void CheckStuck(CharacterBody body)
        {
            stuckCheckTimer -= Time.fixedDeltaTime;
            if (stuckCheckTimer > 0f) return;
            // Checks run once per second, so stuckSeconds counts checks rather than measured time.
            stuckCheckTimer = 1f;
            // A bee is stuck when it is following the anchor, is more than 10 m from it, and has
            // moved less than 1.5 m since the previous check. The single & evaluates every part.
            var stuck = AIUtil.IsFollowingAnchor(ai) & (body.corePosition - anchor.transform.position).sqrMagnitude > stuckDistance * stuckDistance & (body.corePosition - lastCheckPosition).sqrMagnitude < stuckMoveThreshold * stuckMoveThreshold;
            // Stored on every check, stuck or not, so movement is always measured over the last
            // second.
            lastCheckPosition = body.corePosition;
            // Any check that is not stuck resets the count, so three stuck checks in a row are
            // needed.
            stuckSeconds = stuck ? stuckSeconds + 1f : 0f;
            if (stuckSeconds < stuckSecondsToTeleport) return;
            stuckSeconds = 0f;
            // Subtracting spread lands the bee on the shared anchor point rather than on its own
            // offset slot.
            TeleportHelper.TeleportBody(body, anchor.transform.position - spread);
        }

        // Picks the enemy: the hive's focus target when it is in the zone and in sight, then a visible marked enemy, then
        // the current enemy while it stays visible, then any visible enemy, then the current enemy while it stays in the
        // zone, and finally the first enemy found.
        private void UpdateTarget(CharacterBody body, Vector3 hivePosition, float zoneRadius)
        {
            var position = body.corePosition;
            var zoneSqr = zoneRadius * zoneRadius;
            var current = ai.currentEnemy.characterBody;
            // The current enemy stays valid while it is alive and within the zone, whether or not
            // it is visible.
            var currentValid = current && current.healthComponent && current.healthComponent.alive && (current.corePosition - hivePosition).sqrMagnitude <= zoneSqr;

            var focus = hive.focusTarget;
            var focusInZone = false;
            if (HiveContent.IsFocus(hive, focus) && focus.mainHurtBox && (focus.corePosition - hivePosition).sqrMagnitude <= zoneSqr) {
                focusInZone = true;
                // A focus in sight wins outright, and the method returns whether or not it
                // switched.
                if (TargetSearch.LineOfSight(position, focus.mainHurtBox.transform.position)) {
                    // An attack already under way on a valid enemy is finished first.
                    if (current != focus && (!currentValid || !IsAttacking(body))) SetEnemy(focus, focus.mainHurtBox);
                    return;
                }
            }

            var currentHasHurtBox = currentValid && current.mainHurtBox;
            // A current enemy that is the in-zone focus counts as not visible here, because the
            // focus was just found out of sight.
            var currentVisible = currentHasHurtBox && (!focusInZone || current != focus) && TargetSearch.LineOfSight(position, current.mainHurtBox.transform.position);
            // A visible marked current enemy is kept without scanning.
            if (currentVisible && current.HasBuff(HiveContent.markBuff)) return;

            var candidates = TargetSearch.Collect(hivePosition, zoneRadius, AIUtil.EnemyTeams(master.teamIndex));
            HurtBox first = null, visible = null;
            var sightChecks = 0;
            for (var index = 0; index < candidates.Count; index++) {
                var hurtBox = candidates[index].hurtBox;
                var enemy = hurtBox.healthComponent ? hurtBox.healthComponent.body : null;
                if (!enemy) continue;
                // first records the first candidate with a body, in the order Collect returned
                // them, whether or not it is in sight.
                if (!first) first = hurtBox;
                var marked = enemy.HasBuff(HiveContent.markBuff);
                if (!marked && visible) continue;                     // Once a visible enemy is found, only marked ones still matter.
                bool inSight;
                // The focus already failed its sight test above, so it is not tested again.
                if (focusInZone && ReferenceEquals(enemy, focus)) inSight = false;
                else if (currentHasHurtBox && ReferenceEquals(enemy, current)) inSight = currentVisible;
                else {
                    // Only fresh raycasts count toward maxSightChecks. Reaching the cap ends the
                    // scan, and the fallbacks below use what was found.
                    if (sightChecks++ >= maxSightChecks) break;
                    inSight = TargetSearch.LineOfSight(position, candidates[index].position);
                }
                if (!inSight) continue;
                // A visible marked enemy is taken at once and ends the search.
                if (marked) { SetEnemy(enemy, hurtBox); return; }
                visible = hurtBox;
            }

            // From here on, no visible marked enemy was found. A visible current enemy is kept,
            // then any visible one is chosen, then a valid but hidden current enemy is kept, then
            // the first candidate is taken. With no candidates at all, the enemy is cleared.
            if (currentVisible) return;
            if (visible) { SetEnemy(visible.healthComponent.body, visible); return; }
            if (currentValid) return;
            if (first) { SetEnemy(first.healthComponent.body, first); return; }
            ai.currentEnemy.Reset();
        }

        private readonly System.Collections.Generic.List<EntityStateMachine> machines = new System.Collections.Generic.List<EntityStateMachine>();
        private CharacterBody machinesOf;                             // The body `machines` was built from; rebuilt only when the clone's body changes.

        // Whether any of the body's skill state machines is out of its main state. The machines are cached per body so the
        // check allocates nothing.
        private bool IsAttacking(CharacterBody body)
        {
            // Rebuilt only for a new body. Contains skips a state machine shared by several
            // skills.
            if (body != machinesOf) {
                machinesOf = body;
                machines.Clear();
                var locator = body.skillLocator;
                if (locator) foreach (var skill in locator.allSkills)
                        if (skill && skill.stateMachine && !machines.Contains(skill.stateMachine)) machines.Add(skill.stateMachine);
            }
            // A destroyed machine is skipped rather than counted as attacking.
            foreach (var machine in machines) if (machine && !machine.IsInMainState()) return true;
            return false;
        }

        private void SetEnemy(CharacterBody enemy, HurtBox hurtBox)
        {
            // Selecting the same enemy again returns early, so the attention timer is not
            // refreshed on every search.
            if (ai.currentEnemy.gameObject == enemy.gameObject) return;
            ai.currentEnemy.gameObject = enemy.gameObject;
            ai.currentEnemy.bestHurtBox = hurtBox;
            // Attention is reset to its full duration on every switch.
            ai.enemyAttention = ai.enemyAttentionDuration;
            ai.skillDriverUpdateTimer = 0f;                           // Re-evaluate skill drivers against the new target this tick.
        }

        // The living player in the zone who is missing health (or barrier) with the lowest health fraction (the combined
        // fraction when looking at barrier).
        private static CharacterBody FindNeediestSurvivor(TeamIndex team, Vector3 hivePosition, float zoneRadius, bool forBarrier)
        {
            CharacterBody neediest = null;
            var lowestFraction = float.MaxValue;
            var members = TeamComponent.GetTeamMembers(team);
            for (var index = 0; index < members.Count; index++) {
                var member = members[index];
                var body = member ? member.body : null;
                if (!body || !body.isPlayerControlled || !body.mainHurtBox) continue;
                var health = body.healthComponent;
                if (!health || !health.alive) continue;
                if ((body.corePosition - hivePosition).sqrMagnitude > zoneRadius * zoneRadius) continue;
                // Bodies at full health, or at full barrier when forBarrier is set, are skipped,
                // so a chosen body always has something to gain.
                if (forBarrier ? health.barrier >= health.fullBarrier : health.health >= health.fullHealth) continue;
                // With health 50/100 and 80/200, the fractions are 0.5 and 0.4, so the second body
                // is chosen. The barrier case compares combinedHealthFraction instead.
                var fraction = forBarrier ? health.combinedHealthFraction : health.health / health.fullHealth;
                // Ties keep the body found first.
                if (fraction >= lowestFraction) continue;
                lowestFraction = fraction;
                neediest = body;
            }
            // Null when no player in the zone qualifies.
            return neediest;
        }
    }
}
