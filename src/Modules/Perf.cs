/*
 * Gathers timings and counters for one stage. Only the outermost Begin returns a timestamp; nested
 * calls only raise depth, and End adds the elapsed time less any excluded spawn work to its site
 * and to the frame total. Spawn work arrives through Started, Hatch or WorkStart and WorkEnd, and
 * while an entry is open it is also subtracted from that entry. ResetStage zeroes the counters and
 * Guard's failure tallies.
 */
using System.Diagnostics;
using RoR2;
using UnityEngine;

namespace Hivekeeper.Modules
{
    /// <summary>
    /// Per-stage timings and counters. Begin and End time only the outermost
    /// entry; spawn work reported while an entry is running is left out of
    /// that entry's time and counted on its own.
    /// </summary>
    internal static class Perf
    {
        /// <summary>
        /// Mirrors the summary setting. While it is false no timestamps are taken, although callers
        /// still bump the counters.
        /// </summary>
        internal static bool on = true;

        /// <summary>
        /// How deeply Begin calls are nested. Only depth 0 starts timing.
        /// </summary>
        internal static int depth;
        /// <summary>
        /// One slot per PerfSite value, indexed by casting the site.
        /// </summary>
        internal static readonly long[] siteTicks = new long[(int)PerfSite.Count];
        internal static long frameTicks;
        /// <summary>
        /// Spawn ticks reported during the current outermost entry.
        /// </summary>
        private static long excluded;

        internal static int hitsAll;
        internal static int minionHits;
        internal static int stormHits;
        internal static int hatches;
        internal static int queenSummons;
        internal static int honeyShots;
        internal static int honeyShotsLimited;
        internal static int spitsLimited;
        internal static int searches;
        internal static int losRays;
        internal static int auraHeals;
        internal static int auraHealsCrowd;
        internal static int sprintSwitches;
        internal static int itemKindsCopied;
        internal static int itemKindsSkipped;
        internal static int stormSlowSwitches;
        internal static int queenBarrages;
        internal static int queenTrackingBombs;
        internal static float stormSlowSeconds;

        internal static long hatchTicks;
        internal static long hatchWorstTicks;
        internal static long startedTicks;

        internal static int statRecalcs;
        internal static int minionRecalcs;
        internal static int minionRefreshMarks;
        internal static int minionInventoryChanges;
        internal static long minionRecalcTicks;
        internal static long minionRecalcWorstTicks;

        internal static float ownerAttackSpeedMax;
        internal static bool sawHivekeeper;

        internal static int minionSpawnFrame = -10;

        internal static long Begin()
        {
            // The post-increment means only a call made at depth 0 reaches the timing. Nested
            // calls return 0, which End treats as untimed.
            if (depth++ != 0)
                return 0;

            // Cleared even while timing is off, so spawn work from an untimed entry is not carried
            // into the next one.
            excluded = 0;
            if (!on)
                return 0;

            return Stopwatch.GetTimestamp();
        }

        internal static void End(PerfSite site, long t0)
        {
            // Never goes below zero, even when End calls outnumber Begin calls.
            if (depth > 0)
                depth--;
            if (t0 == 0)
                return;

            // For example, an entry that lasted 5000 ticks with 1200 ticks of spawn work records
            // 3800.
            long elapsed = Stopwatch.GetTimestamp() - t0 - excluded;
            excluded = 0;
            if (elapsed < 0)
                elapsed = 0;
            siteTicks[(int)site] += elapsed;
            frameTicks += elapsed;
        }

        internal static long WorkStart()
        {
            return on ? Stopwatch.GetTimestamp() : 0;
        }

        internal static void WorkEnd(long t0)
        {
            // Measured work is passed to Started, so it counts as spawn work.
            if (t0 != 0)
                Started(Stopwatch.GetTimestamp() - t0);
        }

        /// <summary>
        /// Counts spawn work; inside a measured entry it is also left out of
        /// that entry's time.
        /// </summary>
        internal static void Started(long ticks)
        {
            startedTicks += ticks;
            if (depth > 0)
                excluded += ticks;
        }

        internal static void Hatch(long ticks)
        {
            hatches++;
            hatchTicks += ticks;
            if (ticks > hatchWorstTicks)
                hatchWorstTicks = ticks;
            // Hatching also counts as spawn work, so it is subtracted from any open entry.
            Started(ticks);
        }

        internal static void MinionRecalc(long ticks)
        {
            minionRecalcs++;
            minionRecalcTicks += ticks;
            if (ticks > minionRecalcWorstTicks)
                minionRecalcWorstTicks = ticks;
        }

        internal static double Ms(long ticks)
        {
            // Converts Stopwatch ticks to milliseconds; with a frequency of 10,000,000, 25,000
            // ticks is 2.5 ms.
            return ticks * 1000.0 / Stopwatch.Frequency;
        }

        internal static void Info(string line)
        {
            if (on)
                HivekeeperPlugin.Log.LogInfo(line);
        }

        internal static void ResetStage()
        {
            hitsAll = minionHits = stormHits = hatches = queenSummons = honeyShots = honeyShotsLimited = spitsLimited = searches = losRays = auraHeals = auraHealsCrowd = sprintSwitches = itemKindsCopied = itemKindsSkipped = stormSlowSwitches = 0;
            queenBarrages = queenTrackingBombs = 0;
            stormSlowSeconds = 0;
            excluded = startedTicks = hatchWorstTicks = hatchTicks = 0;
            minionInventoryChanges = minionRefreshMarks = minionRecalcs = statRecalcs = 0;

            minionRecalcTicks = minionRecalcWorstTicks = 0;
            ownerAttackSpeedMax = 0f;

            System.Array.Clear(siteTicks, 0, siteTicks.Length);
            frameTicks = 0;
            // Reset so that nesting left open by an entry that never ended does not block timing
            // in the next stage.
            depth = 0;
            Guard.ResetStage();
        }

        internal static void Init()
        {
            on = Settings.perfSummary.Value;
            // Subscribed so that toggling the setting takes effect at once.
            Settings.perfSummary.SettingChanged += OnSettingChanged;
        }

        private static void OnSettingChanged(object sender, System.EventArgs args)
        {
            on = Settings.perfSummary.Value;
        }
    }
}
