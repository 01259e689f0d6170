// J8: the Stinger held at a monster; J27: the self-check; J28: the performance summary; and the rules
// they rest on (Guard, Perf).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Hivekeeper.Modules;
using Hivekeeper.SkillStates;
using R2API;
using RoR2;
using UnityEngine;
using Xunit;

public class RunTests
{
    /// <summary>
    /// Skips the entries before the given index and copies the rest to an array while holding the
    /// lock on Host.log. The caller gets a fixed snapshot rather than a view that can change as
    /// more lines are written.
    /// </summary>
    static string[] LogSince(int start) { lock (Host.log) return Host.log.Skip(start).ToArray(); }

    [Fact]
    public void StingerAlternatesHandsDamagesMarksAndFocusesTheHive()
    {
        Host.Load();
        var hits = new List<DamageReport>();
        // Only damage whose attacker is the player's body is recorded, so hits from any other
        // source never enter the counts below.
        Action<DamageReport> record = r => { if (r.attackerBody == Game.playerBody) hits.Add(r); };
        GlobalEventManager.onServerDamageDealt += record;
        Game.StartRun("Hivekeeper");
        try
        {
            CharacterBody player = Game.playerBody, monster = Game.SpawnMonster(Host.Pest, new Vector3(0f, 1f, 12f)).GetBody();
            // No crits, so every hit is the set percent and the monster lives through them.
            player.baseCrit = 0f;
            player.MarkAllStatsDirty();
            // One step lets the stats marked dirty be recalculated before the monster's starting
            // health is read.
            Game.Step(1);
            float health = monster.healthComponent.health;
            Game.AimAt(monster.corePosition);
            EntityStateMachine weapon = EntityStateMachine.FindByCustomName(player.gameObject, "Weapon");
            // The private step field is read by reflection to learn which hand each shot used.
            FieldInfo step = typeof(FireStinger).GetField("step", BindingFlags.NonPublic | BindingFlags.Instance);
            var hands = new List<int>();
            FireStinger last = null;
            // Primary is held for 60 frames. A shot is recorded only when the Weapon machine holds
            // a FireStinger instance different from the last one seen, so each shot counts once
            // however many frames it lasts. The assertions expect exactly three shots in that
            // window, with hands 0, 1, 0.
            for (int i = 0; i < 60; i++)
            {
                player.inputBank.skill1.PushState(true);
                Game.Step(1);
                if (weapon.state is FireStinger shot && shot != last) { hands.Add((int)step.GetValue(shot)); last = shot; }
            }
            // A hold of 0 seconds releases primary before the checks.
            Game.Hold(SkillSlot.Primary, 0f);
            Assert.Equal(new[] { 0, 1, 0 }, hands);
            Assert.Equal(3, hits.Count);
            foreach (DamageReport hit in hits)
            {
                Assert.Equal(monster, hit.victimBody);
                // Each hit must equal the setting's percent of the player's damage, to 3 decimals.
                // For example, 120 percent of 12 damage gives 0.012 × 120 × 12 = 14.4 (the 0.012
                // being 1/100 × 1.2 written out: 120 / 100 = 1.2, and 1.2 × 12 = 14.4).
                Assert.Equal(Settings.stingerDamagePercent.Value / 100f * player.damage, hit.damageInfo.damage, 3);
                Assert.True(hit.damageInfo.HasModdedDamageType(HiveContent.applyMarkDamageType));
            }
            // The monster's health must have dropped by exactly the damage dealt, so nothing else
            // changed it during the volley.
            Assert.Equal(health - hits.Sum(h => h.damageDealt), monster.healthComponent.health, 2);
            Assert.True(monster.HasBuff(HiveContent.markBuff));

            // With a hive placed, the next stinger hit points its focus at the monster.
            Game.AimAt(new Vector3(6f, 0f, 0f));
            Game.Hold(SkillSlot.Utility, 0.1f);
            Game.Step(2);
            HiveController hive = HiveController.FindHive(player);
            Assert.Null(hive.focusTarget);
            Game.AimAt(monster.corePosition);
            Game.Hold(SkillSlot.Primary, 0.1f);
            // The 0.1 s tap yields exactly one more hit.
            Assert.Equal(4, hits.Count);
            Assert.Equal(monster, hive.focusTarget);
        }
        finally
        {
            // Unsubscribing in finally keeps this handler from recording hits in later tests, even
            // when an assertion fails.
            GlobalEventManager.onServerDamageDealt -= record;
            Game.EndRun();
        }
    }

    [Fact]
    public void SelfCheckOkTwoSecondsAfterTheFirstBody()
    {
        // The plugin is loaded in isolation into a fresh game folder. Calls go through the Game
        // type in the isolated plugin's base assembly, not through the Game type this file
        // compiles against.
        var (plugin, log) = Host.LoadIsolated(Host.NewGameFolder());
        Type game = plugin.BaseType.Assembly.GetType("Game");
        void Call(string name, params object[] args) => game.GetMethod(name).Invoke(null, args);
        Call("ContentLoaded");
        Call("StartRun", "Hivekeeper", "golemplains");
        try
        {
            // Stepping 1.9 s and then 0.2 s straddles the two-second mark: no self-check line at
            // 1.9 s, and exactly one at 2.1 s.
            Call("StepSeconds", 1.9f);
            Assert.DoesNotContain(log, l => l.Contains("Self-check"));
            Call("StepSeconds", 0.2f);
            // The regex pins the whole line. Only the number of checks may vary.
            Assert.Matches(@"^\[Info:Hivekeeper\] Self-check OK \(\d+ checks; models: Hivekeeper own, bees own with saddle, hive own; legs on \(1 running\); cape physics off\)$",
                Assert.Single(log, l => l.Contains("Self-check")));
        }
        finally { Call("EndRun"); }
    }

    [Fact]
    public void PerfLinePerStageAfterWarmupWithTheGroups()
    {
        Host.Load();
        // The log index and frame count are taken before the run, so later log reads and frame
        // counts are relative to this point.
        int start = Host.log.Count, first = Time.frameCount;
        Game.StartRun("Hivekeeper", "perfone");
        try
        {
            Assert.Contains("[Info:Hivekeeper] Hivekeeper spawned on perfone (own player; this PC: single player; Hivekeepers alive 1, minions alive 0, item kinds 0)", LogSince(start));
            Game.Step(99);
            // Warmup frames are left out here, because the perf line is expected to report this
            // same count.
            int frames = Time.frameCount - first - PerfReport.warmupFrames;
            // The legs ran; the other sites get known work, 1 ms a frame each unit, to show their groups.
            long unit = Stopwatch.Frequency / 1000 * frames;
            // The units are chosen so the group figures the regex below expects come out as bees
            // 3, hive 4, honey 5 and other at least 10.
            foreach (var (site, units) in new[] { (PerfSite.BeeBrain, 1), (PerfSite.MinionRefresh, 2), (PerfSite.Hive, 4), (PerfSite.QueenAttack, 1),
                (PerfSite.Aura, 1), (PerfSite.FollowOwner, 1), (PerfSite.PingTargeter, 2), (PerfSite.Smoker, 10) })
                Perf.siteTicks[(int)site] += units * unit;
            // Starting the next stage is what writes perfone's summary line.
            Game.StartStage("perftwo");
            string line = Assert.Single(LogSince(start), l => l.Contains("Perf perfone"));
            Assert.Matches(@"^\[Info:Hivekeeper\] Perf perfone \(single player, 2 s, " + frames + @" frames, Hivekeepers 1, minions max 0\): .*" +
                @"\| legs (?!0\.000)\d+\.\d{3}, bees 3\.000, hive 4\.000, honey 5\.000, other 10\.\d+ ms/frame .*\| errors: none$", line);

            // Quitting writes the open stage's line; the run end after it writes none.
            Game.Step(40);
            Game.Quit();
            Game.EndRun();
            Assert.Contains("Hivekeeper spawned on perftwo (own player; this PC: single player; Hivekeepers alive 1,", Assert.Single(LogSince(start), l => l.Contains("spawned on perftwo")));
            Assert.StartsWith("[Info:Hivekeeper] Perf perftwo (single player, 1 s, 11 frames, Hivekeepers 1,", Assert.Single(LogSince(start), l => l.Contains("Perf perftwo")));
        }
        finally { Game.EndRun(); }
    }

    [Fact]
    public void GuardLogsEachKindOnceAndCountsPerStage()
    {
        Host.Load();
        int start = Host.log.Count;
        // Every failure in this test is reported against the Storms site.
        Action<Exception> fail = e => Guard.Fail(PerfSite.Storms, e);
        // Counts only the logged first occurrences; repeats are counted but not logged.
        int Logged() => LogSince(start).Count(l => l.StartsWith("[Error:Hivekeeper] Storms failed; repeats of this error are only counted"));
        Game.StartRun("Hivekeeper", "guardone");
        try
        {
            fail(new InvalidOperationException());
            fail(new InvalidOperationException());
            // Two failures of the same exception type give one line.
            Assert.Equal(1, Logged());
            // At most three kinds per site are logged.
            foreach (Exception e in new Exception[] { new ArgumentException(), new FormatException(), new TimeoutException() }) fail(e);
            // Four kinds have failed by now but only three lines were written: the fourth kind is
            // only counted. The summary still counts all five failures.
            Assert.Equal(3, Logged());
            Assert.Equal("Storms 5", Guard.StageSummary());
            // Forty steps make the stage long enough for its perf line, whose tail carries the
            // error count.
            Game.Step(40);
            Game.StartStage("guardtwo");
            Assert.EndsWith("| errors: Storms 5", Assert.Single(LogSince(start), l => l.Contains("Perf guardone")));

            // A new stage counts afresh; a kind once logged is only counted, and a stage too short
            // for the summary still reports its errors.
            Assert.Equal("none", Guard.StageSummary());
            // This kind was logged on the earlier stage, so it adds no line here.
            fail(new InvalidOperationException());
            Game.EndRun();
            Assert.Equal(3, Logged());
            // Ending the run right away still warns with the short stage's error count.
            Assert.Contains("[Warning:Hivekeeper] Hivekeeper errors on guardtwo: Storms 1", LogSince(start));
        }
        finally { Game.EndRun(); }
    }

    [Fact]
    public void PerfTimesOnlyTheOutermostEntryLessSpawnWork()
    {
        Host.Load();
        // A busy wait is used, so real time passes inside the timed span.
        static void Spin(double ms) { var watch = Stopwatch.StartNew(); while (watch.Elapsed.TotalMilliseconds < ms) { } }
        // A ref alias into siteTicks, so every later read sees the current total for the Hive
        // site.
        ref long hive = ref Perf.siteTicks[(int)PerfSite.Hive];
        Perf.ResetStage();
        try
        {
            // A nested Begin returns 0. Ending with 0 adds nothing, as the hive total still being
            // 0 afterwards shows.
            long outer = Perf.Begin(), inner = Perf.Begin();
            Assert.Equal(0, inner);
            Spin(2);
            Perf.End(PerfSite.Hive, inner);
            Assert.Equal(0, hive);
            Perf.End(PerfSite.Hive, outer);
            // Only the outer End adds time, covering the whole 2 ms spin. Since it is the only
            // span after the reset, the frame total equals it.
            Assert.True(Perf.Ms(hive) >= 2);
            Assert.Equal(hive, Perf.frameTicks);

            long timed = hive, before = Stopwatch.GetTimestamp();
            outer = Perf.Begin();
            // Time between WorkStart and WorkEnd is gathered into startedTicks.
            long work = Perf.WorkStart();
            Spin(5);
            Perf.WorkEnd(work);
            Perf.End(PerfSite.Hive, outer);
            long whole = Stopwatch.GetTimestamp() - before;
            Assert.True(Perf.Ms(Perf.startedTicks) >= 5);
            // The site's new ticks can be at most the whole elapsed time minus startedTicks, so
            // the work span is subtracted from the site.
            Assert.InRange(hive - timed, 0, whole - Perf.startedTicks);
        }
        finally { Perf.ResetStage(); }
    }
}
