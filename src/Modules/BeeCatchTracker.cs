/*
 * Client-side helper on the Hivekeeper's body that points an indicator at the bee the whip would
 * catch. Create clones and recolors the Huntress indicator once. Without that prefab, Awake makes
 * no Indicator and the tracker stays idle. FixedUpdate runs the search at updateFrequency and
 * moves or hides the indicator, hiding it after an exception.
 */
using RoR2;
using UnityEngine;

namespace Hivekeeper.Modules
{
    // Shows the owner's client an indicator on the friendly bee that the whip (secondary skill) would catch, while the
    // whip is ready and a ride may start.
    public class BeeCatchTracker : MonoBehaviour
    {
        public static float updateFrequency = 10f;

        // The Huntress tracking indicator, recolored to honey.
        private const string indicatorAddress = "RoR2/Base/Huntress/HuntressTrackingIndicator.prefab";
        internal static GameObject indicatorPrefab;

        internal static void Create()
        {
            var source = Assets.LoadVanilla<UnityEngine.GameObject>(indicatorAddress);
            if (!source) return;
            // The clone is made with network registration off.
            indicatorPrefab = R2API.PrefabAPI.InstantiateClone(source, "HivekeeperBeeCatchIndicator", false);
            // Inactive children are included so every sprite in the prefab is recolored.
            foreach (var sprite in indicatorPrefab.GetComponentsInChildren<UnityEngine.SpriteRenderer>(true)) sprite.color = Recolor.honey.ShiftColor(sprite.color);
        }

        private CharacterBody body;
        private InputBankTest inputBank;
        private SkillLocator skillLocator;
        private EntityStateMachine bodyMachine, hiveMachine;
        private Indicator indicator;
        private float stopwatch;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            inputBank = GetComponent<InputBankTest>();
            skillLocator = GetComponent<SkillLocator>();
            if (indicatorPrefab) indicator = new Indicator(this.gameObject, indicatorPrefab);
        }

        private void Start()
        {
            bodyMachine = BeeRide.BodyMachine(this.gameObject);
            // Looked up once in Start; if the body has no machine named Hive, it stays null.
            hiveMachine = EntityStateMachine.FindByCustomName(this.gameObject, "Hive");
        }

        private void OnDisable()
        {
            if (indicator != null) indicator.active = false;
        }

        private void FixedUpdate()
        {
            if (indicator == null) return;
            stopwatch -= Time.fixedDeltaTime;
            if (stopwatch > 0f) return;
            // Max keeps the interval at one second or less and avoids dividing by zero. The
            // default of 10 gives a search every 0.1 s.
            stopwatch = 1f / Mathf.Max(1f, updateFrequency);
            var tick = Perf.Begin();
            try {
                var target = Search();
                // The main hurt box is preferred over the core transform as the indicator's
                // anchor.
                var targetTransform = target ? (target.mainHurtBox ? target.mainHurtBox.transform : target.coreTransform) : null;
                indicator.targetTransform = targetTransform;
                indicator.active = targetTransform != null;
            }
            catch (System.Exception exception) {
                // Hide the indicator after a failure.
                Guard.Fail(PerfSite.CatchTracker, exception, null, nameof(FixedUpdate));
                try { indicator.active = false; } catch { /* already gone */ }
            }
            Perf.End(PerfSite.CatchTracker, tick);
        }

        // The bee the whip would catch: only while alive, with the whip equipped and ready, and when a ride may start. The
        // aim ray is cut short by world geometry.
        private CharacterBody Search()
        {
            if (!body ||  !body.hasEffectiveAuthority || !inputBank || !skillLocator) return null;   // Only the owner's own client.
            if (!body.healthComponent || !body.healthComponent.alive) return null;
            var whipSlot = skillLocator.secondary;
            // Only when the secondary slot holds the whip skill itself and it is ready.
            if (!whipSlot || !HivekeeperSkills.whipSkill || whipSlot.skillDef != HivekeeperSkills.whipSkill || !whipSlot.IsReady()) return null;
            if (!BeeRide.MayMount(body, bodyMachine, hiveMachine)) return null;

            var aim = inputBank.GetAimRay();
            var range = Settings.whipRange.Value;
            // The ray stops at the first world hit and ignores triggers. With range 40 and a wall
            // at 12 m, bees are searched only out to 12 m.
            var distance = Physics.Raycast(aim, out var hit, range, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? hit.distance : range;
            return BeeRide.FindBee(body, aim, distance, Settings.whipBeeAngle.Value);
        }
    }
}
