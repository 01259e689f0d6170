// J17, J18, J19, J26 (riding half): the Honey Lash, riding a bee, the catch marker, the mount pose.
using System.Linq;
using System.Reflection;
using Hivekeeper.Modules;
using Hivekeeper.SkillStates;
using R2API;
using RoR2;
using UnityEngine;
using Xunit;

public class RideTests
{

    /// <summary>A run whose player has placed a hive ahead, with bees hatched and the lash ready.</summary>
    static CharacterBody StartWithBees()
    {
        Host.Load();
        Game.StartRun("Hivekeeper");
        Host.PlaceHive(new Vector3(0f, 0f, 10f));
        Game.StepSeconds(Settings.whipCooldown.Value + 1f);
        return Game.playerBody;
    }

    static CharacterBody Bee() => HiveMinion.instances.OfType<BeeContent.HiveBee>().First().body;
    /// <summary>
    /// The same lookup returns the state machine that BeeRide uses, for both the player and a bee.
    /// </summary>
    static EntityStateMachine Machine(Component c) => BeeRide.BodyMachine(c.gameObject);

    /// <summary>
    /// Aims at the point, then taps the secondary for 0.02 seconds.
    /// </summary>
    static void Lash(Vector3 at)
    {
        Game.AimAt(at);
        Game.Hold(SkillSlot.Secondary, 0.02f);
    }

    // J17: the lash stuns, marks and pulls a light enemy and draws its line from the muzzle to its end.
    [Fact]
    public void LashAtALightEnemyPullsItCloserAndMarksIt()
    {
        Host.Load();
        var reports = new System.Collections.Generic.List<DamageReport>();
        // Every damage report is collected, so each victim's single lash hit can be found later.
        System.Action<DamageReport> note = reports.Add;
        Game.StartRun("Hivekeeper");
        GlobalEventManager.onServerDamageDealt += note;
        try
        {
            var enemy = Game.SpawnMonster(Host.Asset<GameObject>("RoR2/DLC1/FlyingVermin/FlyingVerminMaster.prefab"), new Vector3(0f, 1f, 12f)).GetBody();
            Game.StepSeconds(Settings.whipCooldown.Value);
            var body = Game.playerBody;
            // The muzzle position is read before the lash so it can be compared with the effect's
            // start point.
            Vector3 muzzle = body.modelLocator.modelTransform.GetComponent<ChildLocator>().FindChild("MuzzleRight").position;
            // a second one behind the first on the lash's line is hit, marked and pulled too
            Vector3 line0 = body.inputBank.aimOrigin, along = (enemy.corePosition - line0).normalized;
            var behind = Game.SpawnMonster(Host.Pest, enemy.transform.position + along * 4f).GetBody();
            float behindZ = behind.corePosition.z;
            Lash(enemy.corePosition);
            Ray aim = body.inputBank.GetAimRay();
            WhipContent.LashEffect effect = null;
            // The test waits up to 20 steps for the lash effect to appear, then 8 more so its line
            // has been drawn.
            for (int i = 0; i < 20 && !effect; i++) { Game.Step(1); effect = Object.FindObjectOfType<WhipContent.LashEffect>(); }
            Assert.True(effect);
            Game.Step(8);
            var data = effect.GetComponent<EffectComponent>().effectData;
            var line = effect.GetComponent<LineRenderer>();
            // The effect runs from the muzzle to the point at full lash range along the aim ray,
            // not to the enemy that was hit.
            Assert.True(Vector3.Distance(muzzle, data.start) < 0.01f && Vector3.Distance(aim.GetPoint(Settings.whipRange.Value), data.origin) < 0.01f);
            // The line's last point must match the effect's end, and its first point must lie
            // within 0.3 units of the start.
            Assert.True(line.enabled && Vector3.Distance(line.GetPosition(line.positionCount - 1), data.origin) < 0.01f && Vector3.Distance(line.GetPosition(0), data.start) < 0.3f);

            foreach (var victim in new[] { enemy, behind })
            {
                // Each victim must take exactly one hit, from the secondary with a one-second
                // stun, and must end up stunned and marked.
                var info = Assert.Single(reports, r => r.victimBody == victim).damageInfo;
                Assert.True(info.damageType.damageSource == DamageSource.Secondary && info.damageType.damageType.Has(DamageType.Stun1s));
                Assert.True(victim.GetComponent<SetStateOnHurt>().stunned && victim.HasBuff(HiveContent.markBuff));
            }
            Game.StepSeconds(0.4f);
            // Both monsters started farther out along z, so a drop in z means they were pulled
            // toward the player.
            Assert.True(enemy.corePosition.z < 11f, "pulled: " + enemy.corePosition);
            Assert.True(behind.corePosition.z < behindZ - 1f, "pulled: " + behind.corePosition);
        }
        finally { GlobalEventManager.onServerDamageDealt -= note; Game.EndRun(); }
    }

    // J17's pull rule: only light, non-champion victims are pulled.
    [Fact]
    public void PullSparesChampionsAndHeavyEnemies()
    {
        Host.Load();
        Game.StartRun("Hivekeeper");
        float limit = Settings.whipPullMassLimit.Value;
        try
        {
            var body = Game.playerBody;
            var vermin = Game.SpawnMonster(Host.Asset<GameObject>("RoR2/DLC1/FlyingVermin/FlyingVerminMaster.prefab"), new Vector3(0f, 1f, 12f)).GetBody();
            var vagrant = Game.SpawnMonster(Host.Asset<GameObject>("RoR2/Base/Vagrant/VagrantMaster.prefab"), new Vector3(0f, 5f, -12f)).GetBody();
            Game.Step(1);
            // Deals a 1-damage hit that carries the pull damage type and returns how much the
            // victim's velocity changed.
            float Pull(CharacterBody victim)
            {
                Vector3 before = victim.characterMotor.velocity;
                var info = new DamageInfo { attacker = body.gameObject, inflictor = body.gameObject, damage = 1f, position = victim.corePosition };
                info.AddModdedDamageType(WhipContent.pullDamageType);
                victim.healthComponent.TakeDamage(info);
                return (victim.characterMotor.velocity - before).magnitude;
            }
            Assert.True(Pull(vermin) > 1f);
            // The Vagrant is not moved at all.
            Assert.Equal(0f, Pull(vagrant));
            // Lowering the mass limit to half the vermin's mass makes the same vermin too heavy to
            // pull.
            Settings.whipPullMassLimit.Value = vermin.characterMotor.mass / 2f;
            Assert.Equal(0f, Pull(vermin));
        }
        finally { Settings.whipPullMassLimit.Value = limit; Game.EndRun(); }
    }

    // J18 and the riding half of J26: a lash at nothing near an own idle bee mounts it; JumpOff ends the ride.
    [Fact]
    public void LashAtNothingNearAnOwnBeeMountsItAndJumpOffEndsTheRide()
    {
        var body = StartWithBees();
        try
        {
            var bee = Bee();
            var mount = BeeRide.Mount(bee);
            var beeBase = bee.modelLocator.modelBaseTransform;
            var model = body.modelLocator.modelTransform;
            var thigh = model.Find("MageArmature/ROOT/base/pelvis/thigh.r");
            // The direction from the right thigh to its calf, in model space, shows whether the
            // legs are in the riding pose.
            Vector3 Thigh() => (model.InverseTransformPoint(thigh.Find("calf.r").position) - model.InverseTransformPoint(thigh.position)).normalized;
            // Before the ride, the legs are not already close to the riding pose.
            Assert.True(Vector3.Dot(Thigh(), BeeRide.thighDir.normalized) < 0.9f);

            Lash(bee.corePosition);
            Game.Step(10);
            Assert.IsType<RideBee>(Machine(body).state);
            Assert.Same(body.gameObject, Assert.IsType<BeeRidden>(Machine(bee).state).riderObject);
            Game.StepSeconds(0.5f);
            var motor = body.characterMotor;
            Assert.True(motor.isFlying && motor.gravityParameters.channeledAntiGravityGranterCount > 0);
            // The bee's model base is moved under the rider's seat at its local origin, and the
            // bee's body transform is kept on it.
            Assert.True(beeBase.parent == BeeRide.Seat(body) && beeBase.localPosition.magnitude < 0.01f && Vector3.Distance(bee.transform.position, beeBase.position) < 0.01f);
            Assert.True(mount.enabled && mount.saddle.activeSelf);
            // The ride buff counts down in seconds from the ride duration, so after half a second
            // it lies between duration minus 1 and duration.
            Assert.InRange(body.GetBuffCount(HiveContent.rideBuff), Settings.rideDuration.Value - 1f, Settings.rideDuration.Value);
            Assert.Same(HivekeeperSkills.dismountSkill, body.skillLocator.secondary.skillDef);
            // the bee's body bone is held at its rest pose, the rider's legs take the riding pose
            var bone = bee.modelLocator.modelTransform.Find(BeeMount.bodyBonePath);
            // The bone is pushed up by one unit; one step later it is back at the mount's bind
            // position.
            bone.localPosition += Vector3.up;
            Game.Step(1);
            Assert.True(Vector3.Distance(mount.bindPosition, bone.localPosition) < 0.001f);
            Assert.True(Vector3.Dot(Thigh(), BeeRide.thighDir.normalized) > 0.999f);

            // While riding, the secondary is the dismount skill, so tapping it ends the ride.
            Game.Hold(SkillSlot.Secondary, 0.02f);
            Game.Step(1);
            Assert.IsType<HivekeeperCharacterMain>(Machine(body).state);
            Assert.True(Machine(bee).IsInMainState() && beeBase.parent == bee.transform && !motor.isFlying);
            Assert.True(body.HasBuff(HiveContent.rideRestBuff) && body.HasBuff(JunkContent.Buffs.IgnoreFallDamage) && !body.HasBuff(HiveContent.rideBuff));
            Assert.Same(HivekeeperSkills.whipSkill, body.skillLocator.secondary.skillDef);
            // The lash comes back with no charge: the confirmed ride used it up.
            Assert.Equal(0, body.skillLocator.secondary.stock);
            Game.StepSeconds(0.5f);
            Assert.False(mount.enabled || mount.saddle.activeSelf);
        }
        finally { Game.EndRun(); }
    }

    // J18's ends: a bee lost before it confirmed refunds the lash, a bee lost during the ride ends it
    // without one, and the ride times out.
    [Fact]
    public void RideEndsOnLostBeeOrTimeOutAndRefundsOnlyAnUnconfirmedOne()
    {
        var body = StartWithBees();
        float duration = Settings.rideDuration.Value;
        var lash = body.skillLocator.secondary;
        try
        {
            var bee = Bee();
            Lash(bee.corePosition);
            // The test steps until the player's machine has the ride queued but not yet entered,
            // then kills the bee, so the charge comes back.
            for (int i = 0; i < 20 && !Machine(body).HasPendingState(); i++) Game.Step(1);
            bee.healthComponent.Suicide();
            Game.Step(3);
            Assert.IsType<HivekeeperCharacterMain>(Machine(body).state);
            Assert.Equal(1, lash.stock);

            bee = Bee();
            Lash(bee.corePosition);
            // After 10 steps the bee is in BeeRidden, so the ride is confirmed, and losing the bee
            // now refunds nothing.
            Game.Step(10);
            Assert.IsType<BeeRidden>(Machine(bee).state);
            bee.healthComponent.Suicide();
            Game.Step(3);
            Assert.IsType<HivekeeperCharacterMain>(Machine(body).state);
            Assert.Equal(0, lash.stock);

            Settings.rideDuration.Value = 5f;
            // The lash cooldown passes before the third attempt, since the second one left no
            // charge.
            Game.StepSeconds(Settings.whipCooldown.Value);
            bee = Bee();
            Lash(bee.corePosition);
            Game.Step(10);
            Assert.IsType<RideBee>(Machine(body).state);
            // With a 5 second duration the ride ends by itself, and the rest buff follows.
            Game.StepSeconds(5f);
            Assert.IsType<HivekeeperCharacterMain>(Machine(body).state);
            Assert.True(Machine(bee).IsInMainState() && body.GetBuffCount(HiveContent.rideRestBuff) >= 1);
        }
        finally { Settings.rideDuration.Value = duration; Game.EndRun(); }
    }

    // BeeRide's mount rules: not while riding or resting, only own idle bees within the angle and range.
    [Fact]
    public void MountRules()
    {
        var body = StartWithBees();
        try
        {
            var bee = Bee();
            var hive = EntityStateMachine.FindByCustomName(body.gameObject, "Hive");
            // Mounting is allowed at first, refused while riding, and refused while the rest buff
            // is on.
            Assert.True(BeeRide.MayMount(body, Machine(body), hive));
            BeeRide.SetRiding(body, true);
            Assert.False(BeeRide.MayMount(body, Machine(body), hive));
            BeeRide.SetRiding(body, false);
            body.AddTimedBuff(HiveContent.rideRestBuff, 1f);
            Assert.False(BeeRide.MayMount(body, Machine(body), hive));

            // only this bee may answer the rays below
            foreach (var other in HiveMinion.instances.OfType<BeeContent.HiveBee>().Where(m => m.body != bee).ToList()) other.body.healthComponent.Suicide();
            Vector3 origin = body.corePosition, to = bee.corePosition - origin;
            float range = Settings.whipRange.Value, angle = Settings.whipBeeAngle.Value;
            // Turns the ray toward the bee by the given degrees around an axis at right angles to
            // that direction and to up, then searches with the given reach and the lash's bee
            // angle.
            CharacterBody Find(float degrees, float reach) =>
                BeeRide.FindBee(body, new Ray(origin, Quaternion.AngleAxis(degrees, Vector3.Cross(to, Vector3.up)) * to), reach, angle);
            // Two degrees inside the angle finds the bee; two degrees outside does not.
            Assert.Same(bee, Find(angle - 2f, range));
            Assert.NotSame(bee, Find(angle + 2f, range));
            // A reach 0.2 units short of the bee misses it.
            Assert.NotSame(bee, Find(0f, to.magnitude - 0.2f));
            // Without an owner the bee is refused, and it is refused again once its machine is set
            // to EntityStates.Idle.
            bee.master.minionOwnership.SetOwner(null);
            Assert.NotSame(bee, Find(0f, range));
            bee.master.minionOwnership.SetOwner(body.master);
            Machine(bee).SetState(new EntityStates.Idle());
            Assert.NotSame(bee, Find(0f, range));
        }
        finally { Game.EndRun(); }
    }

    // J19: the catch marker stands on the bee the lash would catch and hides otherwise.
    [Fact]
    public void CatchMarkerFollowsTheCatchableBee()
    {
        var body = StartWithBees();
        try
        {
            var bee = Bee();
            // Reflection reads the tracker's private indicator so its target and visual can be
            // checked.
            var indicator = (Indicator)typeof(BeeCatchTracker).GetField("indicator", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(body.GetComponent<BeeCatchTracker>());
            Game.AimAt(bee.corePosition);
            // The test allows 7 steps for the tracker to update after each change of aim.
            Game.Step(7);
            Assert.True(indicator.active && indicator.targetTransform == bee.mainHurtBox.transform);
            Assert.Equal(bee.mainHurtBox.transform.position, indicator.visualizerInstance.transform.position);
            // Aiming almost straight down, just ahead of the player, puts no bee in reach, so the
            // marker must turn off and its visual be gone.
            Game.AimAt(body.corePosition + new Vector3(0f, -1f, 0.2f));
            Game.Step(7);
            Assert.False(indicator.active || indicator.visualizerInstance);
        }
        finally { Game.EndRun(); }
    }
}
