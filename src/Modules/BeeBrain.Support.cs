/*
 * The support half of BeeBrain, run each tick for Nurses and Guards instead of the enemy search.
 * supportTimer counts down in fixed time; when it runs out it restarts at the type's interval and
 * the bee pulses once. A Nurse heals the neediest survivor in the hive zone, or the hive's most
 * hurt bee when no survivor needs it; a Guard gives the neediest survivor barrier.
 */
using RoR2;
using UnityEngine;

namespace Hivekeeper.Modules
{
    public partial class BeeBrain
    {
        private void UpdateSupport(BeeType type, CharacterBody body, Vector3 hivePosition, float zoneRadius)
        {
            supportTimer -= Time.fixedDeltaTime;
            if (supportTimer > 0f) return;
            var nurse = type == BeeType.Nurse;
            supportTimer = nurse ? Settings.nurseInterval.Value : Settings.guardInterval.Value;
            // A Guard looks for the survivor missing the most barrier, a Nurse for the one missing
            // the most health.
            var survivor = FindNeediestSurvivor(master.teamIndex, hivePosition, zoneRadius, !nurse);
            if (!nurse) {
                // With 400 maximum health and 10 percent, the barrier given is 40.
                if (survivor) survivor.healthComponent.AddBarrier(survivor.healthComponent.fullHealth * Settings.guardBarrierPercent.Value / 100f);
                return;
            }
            if (survivor) { survivor.healthComponent.HealFraction(Settings.nurseHealPercent.Value / 100f, default); return; }
            // No survivor needs healing: the hive's most hurt bee in the zone is healed instead,
            // unless the bee heal is set to 0.
            var percent = Settings.nurseBeeHealPercent.Value;
            if (percent <= 0f) return;
            var bee = hive.FindHurtBee(zoneRadius);
            if (bee) bee.healthComponent.HealFraction(percent / 100f, default);
        }
    }
}
