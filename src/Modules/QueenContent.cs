/*
 * Builds the summoned queen once at load time by cloning a stock flying body and its AI master,
 * renaming, recolouring and stripping them, then registering both as content. HasLivingQueen scans
 * the shared minion list to tell whether an owner already has a live queen. FindFreeSpot snaps a
 * wanted position onto the scene's air node graph. The nested HoneyAura runs only on the server:
 * every interval it refreshes a buff on living team members in range and heals them, switching
 * minions to alternating double heals when too many crowd the aura. The aura's indicator is a
 * recoloured, rescaled clone prepared in Create.
 */
using R2API;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace Hivekeeper.Modules;

internal static class QueenContent
{

    internal const string bodyAddress = "RoR2/Base/Vagrant/VagrantBody.prefab";
    internal const string masterAddress = "RoR2/Base/Vagrant/VagrantMaster.prefab";

    internal static GameObject queenBody;
    internal static GameObject queenMaster;
    /// <summary>
    /// Create sets this field along with the two above. HoneyAura reads it and skips its indicator
    /// while it is null.
    /// </summary>
    internal static GameObject auraIndicator;
    /// <summary>
    /// Create treats this as the cloned indicator's radius at scale 1 and divides the configured
    /// aura radius by it. An aura radius of 26 therefore doubles the indicator's scale.
    /// </summary>
    private const float indicatorSourceRadius = 13f;
    /// <summary>
    /// This is the farthest FindClosestNode may search from the wanted point. If nothing is found
    /// within it, FindFreeSpot returns the point unchanged.
    /// </summary>
    private const float freeSpotSearchRadius = 60f;

    /// <summary>
    /// Must run once before anything spawns a queen. The body is finished first so the master's
    /// bodyPrefab points at the final body, and both are registered only at the end.
    /// </summary>
    internal static void Create()
    {
        var sourceBody = Addressables.LoadAssetAsync<GameObject>(bodyAddress).WaitForCompletion();
        var sourceMaster = Addressables.LoadAssetAsync<GameObject>(masterAddress).WaitForCompletion();
        // If either load fails, setup ends with nothing registered and all three prefab fields
        // stay null.
        if (!sourceBody || !sourceMaster)
        {
            HivekeeperPlugin.Log.LogError("Wandering Vagrant not found: Royal Jelly cannot summon anything");
            return;
        }

        queenBody = PrefabAPI.InstantiateClone(sourceBody, "HivekeeperQueenBody");
        var body = queenBody.GetComponent<CharacterBody>();
        body.baseNameToken = "HIVEKEEPER_QUEEN_NAME";
        body.subtitleNameToken = "HIVEKEEPER_QUEEN_SUBTITLE";

        // The recoloured portrait comes from the honey texture cache, so repeated calls with the
        // same icon reuse one texture.
        if (body.portraitIcon)
        {
            body.portraitIcon = Recolor.honey.ShiftTexture(body.portraitIcon);
        }

        ModelUtil.MakeCompanionBody(queenBody);

        // The search includes inactive children. If the clone has no such child, nothing is
        // removed.
        var standable = FindChild(queenBody.transform, "StandableSurface");
        if (standable)
        {
            // The child is removed immediately, so it is already gone when the body is tinted and
            // registered below.
            Object.DestroyImmediate(standable.gameObject);
        }

        Recolor.honey.TintCharacter(queenBody);

        // These three behaviours travel with every spawned queen body. HasLivingQueen finds queens
        // through the HoneyQueen component.
        queenBody.AddComponent<HoneyQueen>();
        queenBody.AddComponent<HoneyAura>();
        queenBody.AddComponent<QueenAttack>();

        const string focusCrystalIndicatorAddress = "RoR2/Base/NearbyDamageBonus/NearbyDamageBonusIndicator.prefab";
        var focusCrystalIndicator = Addressables.LoadAssetAsync<GameObject>(focusCrystalIndicatorAddress).WaitForCompletion();
        if (focusCrystalIndicator)
        {
            auraIndicator = PrefabAPI.InstantiateClone(focusCrystalIndicator, "HivekeeperHoneyAuraIndicator");
            Recolor.honey.ShiftHierarchy(auraIndicator);

            auraIndicator.transform.localScale *= Settings.auraRadius.Value / indicatorSourceRadius;
        }

        queenMaster = PrefabAPI.InstantiateClone(sourceMaster, "HivekeeperQueenMaster");
        queenMaster.GetComponent<CharacterMaster>().bodyPrefab = queenBody;

        // Every Special-slot AI driver is removed, so the summoned AI never chooses its special
        // skill. The follow drivers are added afterwards.
        foreach (var driver in queenMaster.GetComponents<AISkillDriver>())
        {
            if (driver.skillSlot == SkillSlot.Special)
            { 
                Object.DestroyImmediate(driver);
            }
        }

        AIUtil.SetupFollowDrivers(queenMaster, true, true, false, 25f, 6f);
        queenMaster.AddComponent<FollowAboveOwner>();
        queenMaster.AddComponent<PingTargeter>();

        // Registration comes last so the registered prefabs already carry every change above.
        ContentAddition.AddBody(queenBody);
        ContentAddition.AddMaster(queenMaster);
    }

    /// <summary>
    /// Walks every transform under root, inactive ones included. It returns the first exact name
    /// match in GetComponentsInChildren order, or null.
    /// </summary>
    private static Transform FindChild(Transform root, string name)
    {
        foreach (var transform in root.GetComponentsInChildren<Transform>(true))
        {
            if (transform.name == name)
            {
                return transform;
            }
        }
        return null;
    }

    /// <summary>
    /// Falls back to the wanted point when there is no scene info, no air graph or no node within
    /// the search radius. Callers therefore always get a position back.
    /// </summary>
    internal static Vector3 FindFreeSpot(Vector3 wanted)
    {
        var graph = SceneInfo.instance ? SceneInfo.instance.airNodes : null;
        if (!graph)
        {
            return wanted;
        }
        // Matching on the BeetleQueen hull class limits the search to nodes that hull
        // classification accepts.
        var node = graph.FindClosestNode(wanted, HullClassification.BeetleQueen, freeSpotSearchRadius);
        if (node != RoR2.Navigation.NodeGraph.NodeIndex.invalid && graph.GetNodePosition(node, out var position))
        {
             return position;
        }
        return wanted;
    }

    /// <summary>
    /// Scans HiveMinion.instances linearly. It returns true only when some HoneyQueen there has a
    /// living body whose owner master is this owner's master. A null owner, or one without a
    /// master, gives false.
    /// </summary>
    internal static bool HasLivingQueen(CharacterBody owner)
    {
        var master = owner ? owner.master : null;
        if (!master)
        {
            return false;
        }
        var members = HiveMinion.instances;
        for (int i = 0; i < members.Count; i++)
        {
            var queen = members[i] as HoneyQueen;
            if (!queen)
            {
                continue;
            }
            var body = queen.body;
            if (body && body.healthComponent && body.healthComponent.alive
                && MinionStats.GetOwnerMaster(body) == master)
            {
                return true;
            }
        }
        return false;
    }

    public class HoneyQueen : HiveMinion
    {
        internal float expiresAt;
    }

    //heals every living ally within the aura radius
    public class HoneyAura : MonoBehaviour
    {

        private CharacterBody body;
        private GameObject indicatorInstance;
        /// <summary>
        /// Seconds until the next pulse. Because it starts at zero, the first pulse happens on the
        /// first server tick.
        /// </summary>
        private float timer;
        /// <summary>
        /// Counts pulses. Its parity decides when crowding is recounted and which minions heal on a
        /// crowded pulse.
        /// </summary>
        private int tick;
        /// <summary>
        /// The last crowding result, kept between the even pulses that recompute it.
        /// </summary>
        private bool crowded;

        /// <summary>
        /// Shared by every aura. It also sets the buff length, which is twice this value so the
        /// buff outlasts the gap between pulses.
        /// </summary>
        public static float interval = 0.5f;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        /// <summary>
        /// Only the server creates the indicator, and only if Create produced one. With a
        /// NetworkedBodyAttachment it is attached to this queen; otherwise it is spawned where it
        /// was instantiated.
        /// </summary>
        private void Start()
        {
            if (!(NetworkServer.active && auraIndicator))
            {
                return;
            }
            indicatorInstance = Object.Instantiate(auraIndicator, body.corePosition, Quaternion.identity);
            var attachment = indicatorInstance.GetComponent<NetworkedBodyAttachment>();
            if (attachment)
            {
                attachment.AttachToGameObjectAndSpawn(gameObject);
            }
            else
            {
                NetworkServer.Spawn(indicatorInstance);
            }
        }

        /// <summary>
        /// Removes the spawned indicator together with the queen.
        /// </summary>
        private void OnDestroy()
        {
            if (indicatorInstance && NetworkServer.active)
            {
                NetworkServer.Destroy(indicatorInstance);
            }
        }

        /// <summary>
        /// Timed with Perf. An exception from a whole pulse goes to Guard.Fail instead of stopping
        /// later pulses.
        /// </summary>
        private void FixedUpdate()
        {
            if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive)
            {
                return;
            }
            timer -= Time.fixedDeltaTime;
            if (timer > 0f)
            {
                return;
            }
            // Resetting to interval, rather than adding it, means a late tick pushes later pulses
            // back instead of catching up.
            timer = interval;
            var start = Perf.Begin();
            try {
                Pulse();
            } catch (System.Exception exception) {
                Guard.Fail(PerfSite.Aura, exception);
            }
            Perf.End(PerfSite.Aura, start);
        }

        private void Pulse()
        {
            float range = Settings.auraRadius.Value;
            // Converts the per-second percentage into a fraction per pulse: 10 percent per second
            // at 0.5 seconds gives 0.05 per pulse.
            float healPerBeat = Settings.auraHealPercentPerSecond.Value / 100f * interval;
            var members = TeamComponent.GetTeamMembers(body.teamComponent.teamIndex);
            int threshold = Settings.honeyFieldCrowd.Value;
            // Crowding is recounted only on even pulses. A zero heal, or a threshold of zero or
            // less, leaves crowded false.
            if ((tick & 1) == 0)
            {
                crowded = false;
                if (healPerBeat > 0f && threshold > 0)
                {
                    int nearby = 0;
                    for (int i = 0; i < members.Count; i++)
                    {
                        var teamMember = members[i];
                        var member = teamMember ? teamMember.body : null;
                        if (!member || !MinionStats.IsMinionBody(member.bodyIndex)
                            || !member.healthComponent || !member.healthComponent.alive
                            || (member.corePosition - body.corePosition).sqrMagnitude > range * range)
                        {
                            continue;
                        }
                        nearby++;
                    }
                    // Only minion bodies count: with a threshold of 4, five living minions in
                    // range make the aura crowded.
                    crowded = nearby > threshold;
                }
            }
            // Incremented before the heal loop, so the parity test below uses the new value.
            tick++;
            for (int i = 0; i < members.Count; i++)
            {
                // Each ally has its own try, so one failing ally does not end the rest of the
                // pulse.
                try {
                    var teamMember = members[i];
                    var ally = teamMember ? teamMember.body : null;
                    if (!ally || !ally.healthComponent || !ally.healthComponent.alive)
                    {
                        continue;
                    }
                    if ((ally.corePosition - body.corePosition).sqrMagnitude > range * range)
                    {
                        continue;
                    }
                    long work = Perf.WorkStart();
                    // The buff is refreshed for every living ally in range, even when healing is
                    // switched off.
                    ally.AddTimedBuff(HiveContent.honeyAuraBuff, interval * 2f);
                    if (healPerBeat > 0f)
                    {
                        if (crowded && MinionStats.IsMinionBody(ally.bodyIndex))
                        {
                            // When crowded, minions heal only on alternate pulses, chosen by the
                            // parity of instance ID plus tick, and get double the amount. This
                            // keeps the same average: at 0.05 per pulse, a minion gets 0.1 every
                            // other pulse.
                            if ((ally.GetInstanceID() + tick & 1) == 0)
                            {
                                ally.healthComponent.HealFraction(healPerBeat * 2f, default);
                                Perf.auraHealsCrowd++;
                                Perf.auraHeals++;
                            }
                        }
                        else
                        {
                            ally.healthComponent.HealFraction(healPerBeat, default);
                            Perf.auraHeals++;
                        }
                    }
                    Perf.WorkEnd(work);
                } catch (System.Exception exception) {
                    Guard.Fail(PerfSite.Aura, exception);
                }
            }
        }
    }
}
