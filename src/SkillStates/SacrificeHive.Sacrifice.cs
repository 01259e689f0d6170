/*
 * The sacrifice itself, run on the server from SacrificeHive.OnEnter. The user's hive bursts in
 * the honey explosion and is destroyed, which kills the bees it holds. Every living player is
 * cleansed and healed by a heal orb flying from the hive; dead players are revived at the user
 * while the user's SacrificeTracker allows it, and the lockout starts, longer when someone was
 * revived.
 */
using Hivekeeper.Modules;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Networking;

namespace Hivekeeper.SkillStates
{
    public partial class SacrificeHive
    {
        private void Sacrifice()
        {
            CharacterMaster owner = characterBody ? characterBody.master : null;
            HiveController hive = HiveController.FindHive(owner);
            // Without a hive there is nothing to sacrifice; a found hive also means a master.
            if (!hive) return;
            Vector3 center = hive.transform.position;
            Explode(center);
            NetworkServer.Destroy(hive.gameObject);

            SacrificeTracker tracker = SacrificeTracker.For(owner);
            float healPercent = Settings.sacrificeHealPercent.Value;
            bool revived = false;
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                CharacterMaster master = player ? player.master : null;
                if (!master) continue;
                CharacterBody body = master.GetBody();
                if (body && body.healthComponent && body.healthComponent.alive)
                {
                    // Removes debuffs, damage over time and stuns; buffs, cooldown buffs and
                    // nearby projectiles stay.
                    Util.CleanseBody(body, true, false, false, true, true, false);
                    // At 100 percent the orb restores the body's full health.
                    if (healPercent > 0f && body.mainHurtBox)
                        OrbManager.instance.AddOrb(new HealOrb
                        {
                            origin = center, target = body.mainHurtBox,
                            healValue = body.healthComponent.fullHealth * healPercent / 100f,
                            overrideDuration = healOrbDuration
                        });
                }
                else if (master.IsDeadAndOutOfLivesServer() && tracker.MayRevive(master))
                {
                    master.Respawn(characterBody.footPosition, Quaternion.identity);
                    tracker.CountRevive(master);
                    revived = true;
                }
            }
            // With a 120 second lockout and factor 2, a sacrifice that revived someone locks the
            // hive for 240 seconds.
            float lockout = Settings.sacrificeLockout.Value;
            tracker.StartLockout(revived ? lockout * Settings.sacrificeReviveLockoutFactor.Value : lockout);
        }
    }
}
