/*
 * Keeps one owner's bees on the server: each fixed step it resolves the owner's living body, drops
 * dead bees, and, when under the limit and the spawn timer has run out, summons a bee on the
 * owner's team above the hive. A static registry kept by OnEnable and OnDisable lets other code
 * find an owner's hive through FindHive. SetOwner must be called before ticking, and QuickStart
 * arms a burst of short-interval hatches. MoveBeesTo hands bees, timer and focus to a replacement
 * hive and retires this one. Destroying a hive kills the bees it still holds.
 */
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Hivekeeper.Modules {
    // One owner, one hive: it maintains the owner's living bees up to Bee Limit,
    // leashes them together, and despawns them when it goes.
    public class HiveController : MonoBehaviour {
        /// <summary>
        /// Only enabled hives are listed, so a retired hive drops out of FindHive.
        /// </summary>
        public static readonly List<HiveController> instances = new List<HiveController>();

        /// <summary>
        /// Masters rather than bodies are held; each tick removes entries whose body is gone or
        /// dead.
        /// </summary>
        private readonly List<CharacterMaster> bees = new List<CharacterMaster>();
        private GenericOwnership ownership;
        /// <summary>
        /// Counts down in fixed steps, and a bee may hatch once it reaches zero or below. It starts
        /// at zero, so the first eligible tick can hatch.
        /// </summary>
        private float spawnTimer;
        // Spawn delay between the quick hatches that fill the hive right after it is placed.
        public static float quickHatchInterval = 0.3f;
        private int quickHatches;
        public float leashRadius { get; private set; } = 30f;
        private GameObject ownerObjectSeen;
        private CharacterMaster ownerMasterSeen;
        /// <summary>
        /// After a tick fault, ticking pauses until this time.
        /// </summary>
        private float retryAt;
        // The owner's body this hive serves; replaced by a living one after a revive.
        private CharacterBody servedBody;
        // Set once the served body has died; cleared when a living body is found again.
        private bool ownerDied;

        // Caches the owner's master, re-fetched only when the owner object changes.
        public CharacterMaster ownerMaster {
            get {
                GameObject owner = ownership ? ownership.ownerObject : null;
                // The reference comparison skips Unity's overloaded equality, so the master is
                // fetched again only when the owner field points at a different object.
                if ((object)owner != (object)ownerObjectSeen) {
                    ownerObjectSeen = owner;
                    ownerMasterSeen = owner ? owner.GetComponent<CharacterMaster>() : null;
                }
                // Unity's check turns a destroyed master into a real null for callers.
                return ownerMasterSeen ? ownerMasterSeen : null;
            }
        }
        /// <summary>
        /// The spawn point for new bees, one unit above the hive's height.
        /// </summary>
        public Vector3 topPosition => transform.position + Vector3.up * (HivePrefab.height + 1f);
        public Vector3 centerPosition => transform.position + Vector3.up * (HivePrefab.height * 0.5f);
        // The enemy the owner last struck with a marking primary hit; bees prefer it.
        internal CharacterBody focusTarget;

        /// <summary>
        /// Linear scan of enabled hives; if two hives share a master, the first listed wins.
        /// </summary>
        public static HiveController FindHive(CharacterMaster ownerMaster) {
            if (!ownerMaster) return null;
            foreach (HiveController hive in instances) {
                if (hive && hive.ownerMaster == ownerMaster) return hive;
            }
            return null;
        }

        public static HiveController FindHive(CharacterBody ownerBody) {
            if (!ownerBody) return null;
            return FindHive(ownerBody.master);
        }

        internal void SetOwner(CharacterMaster master, CharacterBody body) {
            // ownership is fetched in Awake, so this must not run before Awake.
            ownership.ownerObject = master ? master.gameObject : null;
            servedBody = body;
        }

        private void Awake() {
            ownership = GetComponent<GenericOwnership>();
        }

        private void OnEnable() {
            instances.Add(this);
        }

        private void OnDisable() {
            instances.Remove(this);
        }

        private void OnDestroy() {
            // Clients and scenes that are no longer loaded skip the cleanup.
            if (!NetworkServer.active || !gameObject.scene.isLoaded) return;
            foreach (CharacterMaster bee in bees) {
                if (bee && bee.GetBody()) bee.TrueKill();
            }
            bees.Clear();
        }

        // Stops this hive from ticking.
        internal void Retire() {
            // Disabling stops FixedUpdate and, through OnDisable, removes the hive from the
            // registry; its bee list stays as it is.
            enabled = false;
        }

        // Arms a burst of fast hatches, one per bee the owner may keep.
        internal void QuickStart(CharacterMaster master, CharacterBody body) {
            if (Settings.quickFirstHatch.Value && master) {
                // Example: an allowance of 5 arms 5 quick hatches, and a negative allowance
                // becomes 0. With the setting off, the count is left unchanged.
                quickHatches = Mathf.Max(0, BeeContent.MaxBees(master, body));
            }
        }

        // The Queen's Heal order: the most wounded living bee, within her post zone.
        internal CharacterBody FindHurtBee(float zoneRadius) {
            CharacterBody best = null;
            // Starting at 1 means only bees below full health qualify; on ties the earlier bee
            // stays chosen.
            float bestFrac = 1f;
            Vector3 post = transform.position;
            for (int i = 0; i < bees.Count; i++) {
                CharacterBody body = bees[i] ? bees[i].GetBody() : null;
                if (!body || !body.mainHurtBox) continue;
                if (BeeRide.IsRidden(body)) continue;
                HealthComponent health = body.healthComponent;
                if (!health || !health.alive || health.health >= health.fullHealth) continue;
                // Squared distances avoid a square root: a radius of 10 compares against 100.
                if ((body.corePosition - post).sqrMagnitude > zoneRadius * zoneRadius) continue;
                float frac = health.health / health.fullHealth;
                if (frac < bestFrac) { bestFrac = frac; best = body; }
            }
            return best;
        }

        // Hands every bee over to a new hive and retires this one.
        internal void MoveBeesTo(HiveController newHive) {
            CharacterMaster ownerMaster = newHive.ownerMaster;
            // Twice the new owner's leash radius, falling back to this hive's last radius.
            // Example: a radius of 30 sends bees farther than 60 from the new hive back to its
            // top.
            float maxDistance = 2f * (ownerMaster ? BeeContent.LeashRadius(ownerMaster.inventory) : leashRadius);
            foreach (CharacterMaster bee in bees) {
                if (!bee) continue;
                BeeBrain brain = bee.GetComponent<BeeBrain>();
                if (brain) brain.hive = newHive;
                newHive.bees.Add(bee);
                CharacterBody body = bee.GetBody();
                if (Settings.beesReemerge.Value && body && !BeeRide.IsRidden(body)
                    && (body.corePosition - newHive.transform.position).sqrMagnitude > maxDistance * maxDistance) {
                    // Far-off bees re-emerge from the new hive's top.
                    Vector3 spot = UnityEngine.Random.insideUnitSphere * 2f;
                    // Flipping y keeps the offset in the upper half-sphere, so a bee never lands
                    // below the top point.
                    spot.y = Mathf.Abs(spot.y);
                    TeleportHelper.TeleportBody(body, newHive.topPosition + spot);
                }
            }
            // Emptying the list keeps this hive's OnDestroy from killing the bees it handed over.
            bees.Clear();
            // A negative timer is carried as zero, so the new hive can hatch on its next tick
            // without overdue credit; the quick-hatch count is not carried.
            newHive.spawnTimer = Mathf.Max(spawnTimer, 0f);
            newHive.focusTarget = focusTarget;
            Retire();
        }

        private void FixedUpdate() {
            if (!NetworkServer.active) return;
            if (Time.fixedTime < retryAt) return;
            long t0 = Perf.Begin();
            try { Tick(); }
            catch (Exception e) {
                Guard.Fail(PerfSite.Hive, e);
                retryAt = Time.fixedTime + 1f; // stay alive; next beat retries clean, never re-spams
            }
            Perf.End(PerfSite.Hive, t0);
        }

        private void Tick() {
            CharacterMaster ownerMaster = this.ownerMaster;
            CharacterBody ownerBody = ownerMaster ? ServedBody(ownerMaster) : null;
            // Without a living body the hive is destroyed, unless the owner has died and may keep
            // the hive while connected.
            if (!ownerBody && !(ownerDied && StaysWithoutOwner(ownerMaster))) {
                Retire();
                NetworkServer.Destroy(gameObject);
                return;
            }

            // ownerMaster is non-null here, since StaysWithoutOwner returns false for a null
            // master.
            leashRadius = BeeContent.LeashRadius(ownerMaster.inventory);

            // Walking backward keeps RemoveAt from skipping the entry that follows.
            for (int i = bees.Count - 1; i >= 0; i--) {
                CharacterMaster bee = bees[i];
                CharacterBody body = bee ? bee.GetBody() : null;
                if (!body || !body.healthComponent || !body.healthComponent.alive) bees.RemoveAt(i);
            }

            // The timer runs even while the hive is full, so a slot freed after a long full
            // stretch is filled on the next tick.
            spawnTimer -= Time.fixedDeltaTime;
            int maxBees = BeeContent.MaxBees(ownerMaster, ownerBody);
            if (bees.Count >= maxBees) return;
            if (spawnTimer > 0f) return;
            // Example: 3 quick hatches left gives gaps of 0.3 and 0.3, then the normal spawn
            // interval after the last one.
            if (quickHatches > 0) {
                quickHatches--;
                spawnTimer = quickHatches > 0 ? quickHatchInterval : Settings.spawnInterval.Value;
            } else {
                spawnTimer = Settings.spawnInterval.Value;
            }
            SpawnBee(ownerMaster, ownerBody, maxBees);
        }

        private CharacterBody ServedBody(CharacterMaster master) {
            // A living cached body is returned at once. Otherwise the owner counts as dead if a
            // body was cached or the master lost one to death, and with the stay-on-death setting
            // a fresh living body is adopted and the death flag cleared.
            if (servedBody && servedBody.healthComponent && servedBody.healthComponent.alive) return servedBody;
            if (servedBody || master.lostBodyToDeath) ownerDied = true;
            if (!ownerDied || !Settings.hiveStaysOnDeath.Value) return null;
            CharacterBody fresh = MinionStats.LivingOwnerBody(master);
            if (fresh) { servedBody = fresh; ownerDied = false; }
            return fresh;
        }

        // A hive outlives its dead owner only while they stay connected;
        // owners without a player controller always count as connected.
        private static bool StaysWithoutOwner(CharacterMaster master) {
            if (!master || !Settings.hiveStaysOnDeath.Value) return false;
            PlayerCharacterMasterController pcmc = master.playerCharacterMasterController;
            return !pcmc || pcmc.isConnected;
        }

        private void SpawnBee(CharacterMaster ownerMaster, CharacterBody ownerBody, int maxBees) {
            // Counts the held bees per type index 0 to 2, so NextType can choose the next kind
            // from the current mix.
            int[] kinds = new int[3];
            foreach (CharacterMaster bee in bees) {
                BeeBrain brain = bee ? bee.GetComponent<BeeBrain>() : null;
                if (brain) kinds[(int)brain.type]++;
            }
            GameObject prefab = BeeContent.masters[(int)BeeContent.NextType(kinds, maxBees)];
            // The timer was already reset, so a missing prefab delays the next attempt by a full
            // interval.
            if (!prefab) return;

            Inventory ownerInventory = ownerMaster.inventory;
            // The timestamps measure how long Perform took, for the performance counters.
            long summonStart = System.Diagnostics.Stopwatch.GetTimestamp();
            MasterSummon summon = new MasterSummon {
                masterPrefab = prefab,
                position = topPosition,
                rotation = Quaternion.identity,
                summonerBodyObject = ownerBody ? ownerBody.gameObject : null,
                ignoreTeamMemberLimit = true,
                // Bees join the owner's team.
                teamIndexOverride = ownerBody ? ownerBody.teamComponent.teamIndex : ownerMaster.teamIndex,
                preSpawnSetupCallback = (CharacterMaster master) => {
                    // Without a summoner body the owner isn't set by MasterSummon, so set it here.
                    if (!ownerBody && master.minionOwnership) master.minionOwnership.SetOwner(ownerMaster);
                    // Items are given and the leash stripped before the bee spawns, so its body
                    // starts with the final inventory.
                    BeeContent.GiveOwnerItems(master, ownerInventory, Settings.beesInheritItems.Value);
                    RemoveMinionLeash(master);
                },
            };
            CharacterMaster spawned = summon.Perform();

            long summonTicks = System.Diagnostics.Stopwatch.GetTimestamp() - summonStart;
            // A failed summon adds nothing to the list, and its spawn time is still spent.
            if (!spawned) { Perf.Started(summonTicks); return; }
            Perf.Hatch(summonTicks);

            bees.Add(spawned);
            BeeBrain spawnedBrain = spawned.GetComponent<BeeBrain>();
            // Linking the brain back to this hive lets MoveBeesTo later redirect it.
            if (spawnedBrain) spawnedBrain.hive = this;
        }

        /// <summary>
        /// Strips every permanent copy of the vanilla MinionLeash item from a bee's inventory.
        /// </summary>
        private static void RemoveMinionLeash(CharacterMaster master) {
            Inventory inventory = master ? master.inventory : null;
            ItemDef leash = RoR2Content.Items.MinionLeash;
            if (!inventory || !leash) return;
            int count = inventory.GetItemCountPermanent(leash.itemIndex);
            if (count > 0) inventory.RemoveItemPermanent(leash.itemIndex, count);
        }
    }
}
