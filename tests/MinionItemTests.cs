// J25: minion item effects: crowded minion Frost Relic storms slowed and restored; Focus Crystal
// spheres and frost storms hidden on minions per the item-visuals setting.
using System.Collections.Generic;
using System.Linq;
using Hivekeeper.Modules;
using RoR2;
using RoR2.Items;
using UnityEngine;
using Xunit;

public class MinionItemTests
{
    /// <summary>The player, holding the Frost Relic and the Focus Crystal, places a hive ahead and waits for its bees.</summary>
    static BeeContent.HiveBee[] HatchBees()
    {
        Game.player.master.inventory.GiveItem(RoR2Content.Items.Icicle);
        Game.player.master.inventory.GiveItem(RoR2Content.Items.NearbyDamageBonus);
        Host.PlaceHive(new Vector3(0f, 0f, 10f));
        Game.StepSeconds(4f);
        return HiveMinion.instances.OfType<BeeContent.HiveBee>().ToArray();
    }

    /// <summary>Vagrants in a ring around the bee, sturdy enough to outlast its storm.</summary>
    static List<CharacterBody> Crowd(BeeContent.HiveBee bee, int count)
    {
        GameObject master = Host.Asset<GameObject>("RoR2/Base/Vagrant/VagrantMaster.prefab");
        var crowd = Enumerable.Range(0, count).Select(i => Game.SpawnMonster(master, bee.transform.position + Quaternion.Euler(0f, i * 360f / count, 0f) * Vector3.forward * 2f).GetBody()).ToList();
        Game.Step(1);
        foreach (CharacterBody body in crowd) body.healthComponent.health = 1e6f;
        return crowd;
    }

    /// <summary>The bee kills the first n of the crowd, each kill giving its storm an icicle.</summary>
    static void Kill(BeeContent.HiveBee bee, List<CharacterBody> crowd, int n)
    {
        foreach (CharacterBody body in crowd.Take(n)) body.healthComponent.TakeDamage(new DamageInfo { attacker = bee.gameObject, damage = 1e7f });
        crowd.RemoveRange(0, n);
    }

    [Fact]
    public void CrowdSlowsMinionStormAndThinnedCrowdRestoresIt()
    {
        Host.Load();
        Game.StartRun("Hivekeeper");
        try
        {
            BeeContent.HiveBee[] bees = HatchBees();
            // Every bee's storm is tracked, the player's own is not.
            Assert.Equal(bees.Length, MinionStorms.Count);
            BeeContent.HiveBee bee = bees.First(b => b.type == BeeType.Worker);
            IcicleAuraController aura = bee.GetComponent<IcicleBodyBehavior>().icicleAura;
            float interval = aura.baseIcicleAttackInterval, coefficient = aura.icicleDamageCoefficientPerTick, perIcicle = aura.icicleDamageCoefficientPerTickPerIcicle;
            int size = Settings.minionStormCrowd.Value;
            List<CharacterBody> crowd = Crowd(bee, size + 1);

            // The first kill starts the storm; a full crowd slows it, with the coefficients raised to match.
            Kill(bee, crowd, 1);
            Game.StepSeconds(1.5f);
            Assert.Equal(interval * MinionStorms.slowFactor, aura.baseIcicleAttackInterval);
            float ratio = aura.icicleDamageCoefficientPerTick / coefficient;
            Assert.InRange(ratio, 7f, MinionStorms.slowFactor + 0.5f);
            Assert.Equal(perIcicle * ratio, aura.icicleDamageCoefficientPerTickPerIcicle, 3);

            // Half the crowd keeps it slowed; fewer restore it.
            Kill(bee, crowd, size / 2);
            Game.StepSeconds(3f);
            Assert.Equal(interval * MinionStorms.slowFactor, aura.baseIcicleAttackInterval);
            Kill(bee, crowd, crowd.Count - 1);
            Game.StepSeconds(3f);
            Assert.Equal((interval, coefficient, perIcicle), (aura.baseIcicleAttackInterval, aura.icicleDamageCoefficientPerTick, aura.icicleDamageCoefficientPerTickPerIcicle));

            // A dead bee's entry goes with its storm.
            bee.body.healthComponent.Suicide();
            Game.StepSeconds(1.2f);
            Assert.Equal(HiveMinion.instances.OfType<BeeContent.HiveBee>().Count(), MinionStorms.Count);
        }
        finally { Game.EndRun(); }
        Assert.Equal(0, MinionStorms.Count);
    }

    [Fact]
    public void ItemVisualsSettingHidesSpheresAndStormsOnMinions()
    {
        Host.Load();
        bool saved = Settings.minionItemVisuals.Value;
        try
        {
            foreach (bool visuals in new[] { true, false })
            {
                Settings.minionItemVisuals.Value = visuals;
                Game.StartRun("Hivekeeper");
                try
                {
                    BeeContent.HiveBee[] bees = HatchBees();
                    Assert.Contains(bees, b => b.type != BeeType.Worker);
                    // Support bees never show the sphere; Workers only with the setting on; the player always.
                    foreach (BeeContent.HiveBee bee in bees)
                        Assert.Equal(visuals && bee.type == BeeType.Worker, Shown(bee.body));
                    Assert.True(Shown(Game.playerBody));

                    BeeContent.HiveBee worker = bees.First(b => b.type == BeeType.Worker);
                    IcicleAuraController aura = worker.GetComponent<IcicleBodyBehavior>().icicleAura;
                    Kill(worker, Crowd(worker, 2), 2);
                    Game.Step(1);
                    Assert.Equal(visuals, aura.auraParticles[0].isPlaying);
                }
                finally { Game.EndRun(); }
            }
        }
        finally { Settings.minionItemVisuals.Value = saved; }
    }

    /// <summary>Whether the body's Focus Crystal sphere draws.</summary>
    static bool Shown(CharacterBody body) =>
        body.GetComponentInChildren<NetworkedBodyAttachment>().GetComponentsInChildren<Renderer>(true).All(r => r.enabled);
}
