/*
 * Measures the mod's own cost and the game's frame times for each stage and writes them as one log
 * line. Init attaches the handlers: a stage start closes the previous window in Flush and opens a
 * new one in Begin, OnFrame feeds Frame once per update, and a run end or quit closes the window
 * without opening another. All state is static and shared between these handlers and BuildLine,
 * which reads both its own counters and those kept in Perf, Guard and GroundedLegs. An exception
 * in a frame or stage-start handler sets broken, which keeps the summary off for the rest of the
 * process.
 */
using System;
using System.Globalization;
using System.Text;
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Hivekeeper.Modules
{
    // The numbers Perf writes down, printed when a stage's work is over: one line to BepInEx's
    // log when the stage ends, the run ends or the game quits. While the stage runs, a " so far"
    // line is also written after a long stall or when the periodic line is due.
    // Server-only counters are printed only on the host; a client's line points to the host's log.
    // Warmup frames after the stage start and frames while a scene loads are not counted.
    internal static class PerfReport
    {
        /// <summary>
        /// Nothing is counted until the first stage start calls Begin, because active starts false.
        /// Calling Init twice would subscribe every handler twice and count each frame twice.
        /// </summary>
        internal static void Init()
        {
            RoR2Application.onUpdate += OnFrame;
            Stage.onStageStartGlobal += OnStageStart;
            Run.onRunDestroyGlobal += OnRunDestroy;
            // On quit this writes the open stage's line; Flush clears active, so a run end that
            // follows writes nothing more.
            Application.quitting += Flush;
        }

        // Marks the stage as having seen a Hivekeeper; while profiling is on it also logs where
        // the body spawned, who controls it and this PC's role.
        internal static void OnHivekeeperStart(CharacterBody body)
        {
            // Set before the early return, so the stage counts as having seen a Hivekeeper even
            // with profiling off or a null body.
            Perf.sawHivekeeper = true;
            if (!Perf.on || !body) return;
            // A player body this PC has authority over reads "own player", another player's "other
            // player", and any other body "AI".
            var player = body.isPlayerControlled
                ? (Util.HasEffectiveAuthority(body.gameObject) ? "own player" : "other player")
                : "AI";
            var master = body.master;
            // Worked out the same way as role in Begin, but at spawn time rather than at stage
            // start.
            var thisPc = NetworkServer.active
                ? (RoR2Application.isInSinglePlayer ? "single player" : "host") : "client";
            // The body's own inventory, else its master's.
            var inventory = body.inventory ? body.inventory
                : master ? master.inventory : null;
            var items = inventory ? inventory.itemAcquisitionOrder.Count : 0;
            var sceneDef = SceneCatalog.mostRecentSceneDef;
            Perf.Info("Hivekeeper spawned on "
                + (sceneDef ? sceneDef.cachedName : SceneManager.GetActiveScene().name)
                + " (" + player + "; this PC: " + thisPc
                + "; Hivekeepers alive " + SelfCheck.alive
                + ", minions alive " + HiveMinion.instances.Count + ", item kinds " + items + ")");
        }

        // Frames after the stage start that are not counted.
        public static int warmupFrames = 30;

        // The slow-frame and stall thresholds, and the gaps between the lines written while a
        // stage runs.
        public static float slowFrameMs = 50f;
        public static float stallMs = 1000f;
        public static float firstStallLineAfterSeconds = 30f;
        public static float stallLineGapSeconds = 60f;
        public static float periodicLineSeconds = 600f;

        /// <summary>
        /// broken and loadingCheckFailed only ever go from false to true, so each switch-off lasts
        /// for the rest of the process.
        /// </summary>
        static bool broken, loadingCheckFailed,
            // The stage's counting window.
            active, server;
        static Stage stage;
        static string scene, role;
        static float startTime, nextStallLineAt, nextPeriodicLineAt;
        /// <summary>
        /// All of these are reset in Begin; the ticks are in Perf's units and are turned into ms
        /// only by Perf.Ms in BuildLine.
        /// </summary>
        static int warmup, frames, slowFrames, stalls, spawnFrames, gcStart,
            maxMinions, maxHivekeepers, vfxPeak;
        static double gameMsSum;
        static float gameWorstMs, gameWorstAt, spawnWorstMs;
        static long ownTicks, ownWorstTicks, ownInWorstTicks, previousTicks, vfxSum;

        static void OnFrame()
        {
            if (broken) return;
            try { Frame(); }
            catch (Exception e)
            {
                broken = true; active = false;
                Guard.Fail(PerfSite.Report, e, "Performance summary switched off after an error", "OnFrame");
            }
        }

        // Counts one frame of the current stage after the warmup frames, and writes a " so far"
        // line after a long stall or when the periodic line is due.
        static void Frame()
        {
            // Perf's per-frame ticks are taken and zeroed on every update, counted or not, so work
            // from an uncounted frame never spills into the next counted one.
            var inFrame = Perf.frameTicks;
            Perf.frameTicks = 0;
            Perf.depth = 0;
            // Comparing with the Stage stored in Begin keeps frames of a newer stage out of the
            // old window until OnStageStart has flushed it.
            if (!active || !Perf.on || !ReferenceEquals(Stage.instance, stage) || Loading()) return;
            if (warmup > 0)
            {
                // previousTicks is still kept during warmup, so the first counted frame can be
                // credited with its predecessor's ticks if it turns out to be the worst.
                warmup--; previousTicks = inFrame; return;
            }
            // Unscaled time, so time-scale changes do not alter the measured frame length.
            var ms = Time.unscaledDeltaTime * 1000f;
            frames++; gameMsSum += ms;
            if (ms > gameWorstMs)
            {
                gameWorstMs = ms; gameWorstAt = Time.unscaledTime - startTime;
                // With 2 ms of plugin ticks in this frame and 3 ms in the one before, the worst
                // frame is shown with 5 ms of Hivekeeper work in it.
                ownInWorstTicks = inFrame + previousTicks;
            }
            // With the default thresholds, a 1200 ms frame raises both slowFrames and stalls.
            if (ms > slowFrameMs) slowFrames++;
            if (ms > stallMs) stalls++;
            ownTicks += inFrame;
            if (inFrame > ownWorstTicks) ownWorstTicks = inFrame;
            // Only the frame right after the recorded minion spawn frame is counted as a spawn
            // frame.
            if (Perf.minionSpawnFrame == Time.frameCount - 1)
            {
                spawnFrames++;
                if (ms > spawnWorstMs) spawnWorstMs = ms;
            }
            var minions = HiveMinion.instances.Count;
            if (minions > maxMinions) maxMinions = minions;
            if (SelfCheck.alive > maxHivekeepers) maxHivekeepers = SelfCheck.alive;
            // The game's VFX budget load on this PC: the stage's average and peak.
            var vfx = VFXBudget.totalCost;
            vfxSum += vfx;
            if (vfx > vfxPeak) vfxPeak = vfx;
            // Added to the next frame's ticks when that one is the worst.
            previousTicks = inFrame;
            var now = Time.unscaledTime;
            if (ms > stallMs && now >= nextStallLineAt
                || now >= nextPeriodicLineAt)
            {
                nextStallLineAt = now + stallLineGapSeconds;
                nextPeriodicLineAt = now + periodicLineSeconds;
                // The times move on even when no line is written because no Hivekeeper has been
                // seen.
                if (Perf.sawHivekeeper) HivekeeperPlugin.Log.LogInfo(BuildLine(" so far"));
            }
        }

        // Whether the game is loading a scene. When that cannot be read, the check is switched
        // off and scene-load frames are counted too.
        static bool Loading()
        {
            // After one failure the check always answers false, so the warning is written only
            // once.
            if (loadingCheckFailed) return false;
            try { return IsLoadingScene(); }
            catch (Exception e)
            {
                loadingCheckFailed = true;
                HivekeeperPlugin.Log.LogWarning("Performance summary: scene loads cannot be told "
                    + "apart (" + e.Message + "); their frames are counted too");
                return false;
            }
        }

        // Kept apart so that a failure to load the type is caught in Loading.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool IsLoadingScene()
        {
            return RoR2.Networking.NetworkManagerSystem.isLoadingScene;
        }

        // Writes the ended stage's line before the new stage's counts start.
        static void OnStageStart(Stage newStage)
        {
            if (broken) return;
            // Flush runs first so the ended stage's line is built from its own counters before
            // Begin resets them.
            try { Flush(); Begin(newStage); }
            catch (Exception e)
            {
                broken = true; active = false;
                Guard.Fail(PerfSite.Report, e, "Performance summary switched off after an error", "OnStageStart");
            }
        }

        static void OnRunDestroy(Run run)
        {
            // A run end closes the window without opening a new one, so counting waits for the
            // next stage start.
            Flush();
        }

        static void Begin(Stage newStage)
        {
            // Perf's and GroundedLegs' stage counters are cleared here because BuildLine reads
            // them as totals for this stage.
            Perf.ResetStage();
            GroundedLegs.ticks = 0;
            GroundedLegs.nonFiniteCount = 0;
            stage = newStage;
            var sceneDef = newStage ? newStage.sceneDef : null;
            // With no Stage or no sceneDef, the active Unity scene's name is used.
            scene = sceneDef ? sceneDef.cachedName : SceneManager.GetActiveScene().name;
            server = NetworkServer.active;
            role = server ? (RoR2Application.isInSinglePlayer ? "single player" : "host") : "client";
            startTime = Time.unscaledTime;
            nextStallLineAt = startTime + firstStallLineAfterSeconds;
            nextPeriodicLineAt = startTime + periodicLineSeconds;
            warmup = warmupFrames;
            // Chained assignments, each set to 0.
            vfxPeak = maxHivekeepers = maxMinions = spawnFrames = stalls = slowFrames = frames = 0;
            gameMsSum = 0; spawnWorstMs = gameWorstAt = gameWorstMs = 0;
            vfxSum = previousTicks = ownInWorstTicks = ownWorstTicks = ownTicks = 0;
            // The GC count is a baseline; BuildLine prints the gen-0 collections since this point.
            gcStart = GC.CollectionCount(0);
            // A stage entered while Hivekeepers or minions are already alive counts as having seen
            // one without waiting for OnHivekeeperStart.
            Perf.sawHivekeeper = SelfCheck.alive > 0 || HiveMinion.instances.Count > 0;
            // Set last, so an exception in the steps above leaves the window closed.
            active = true;
        }

        // The summary line, once per stage: written while profiling is on and a Hivekeeper was
        // seen; otherwise only the stage's errors are written, if there were any.
        static void Flush()
        {
            if (!active) return;
            // Cleared before anything is written, so the stage start, run end and quit handlers
            // produce at most one line per stage, even when building the line throws.
            active = false;
            try
            {
                // frames > 0 also keeps BuildLine from dividing by zero frames. If the full line
                // is not written, a warning is written only when Guard or GroundedLegs recorded
                // errors.
                if (Perf.on && Perf.sawHivekeeper && frames > 0)
                    HivekeeperPlugin.Log.LogInfo(BuildLine(""));
                else if (Guard.AnyThisStage() || GroundedLegs.nonFiniteCount > 0)
                    HivekeeperPlugin.Log.LogWarning("Hivekeeper errors on " + scene + ": "
                        + Guard.StageSummary()
                        + (GroundedLegs.nonFiniteCount > 0
                            ? "; legs non-finite " + GroundedLegs.nonFiniteCount : ""));
            }
            catch (Exception e) { Guard.Fail(PerfSite.Report, e); }
        }

        // One line: the stage's frame times, the plugin's own cost split into legs, bees, hive,
        // honey and other sites, and the stage's counters; the server counters only on the host.
        // label is " so far" for the lines written while the stage runs.
        static string BuildLine(string label)
        {
            var c = CultureInfo.InvariantCulture;
            // siteTicks is indexed by PerfSite values; the sites not grouped here are summed into
            // rest.
            var t = Perf.siteTicks;
            var legs = t[(int)PerfSite.Legs];
            var bees = t[(int)PerfSite.BeeBrain] + t[(int)PerfSite.MinionRefresh];
            var hive = t[(int)PerfSite.Hive];
            var honey = t[(int)PerfSite.QueenAttack] + t[(int)PerfSite.Aura]
                + t[(int)PerfSite.FollowOwner] + t[(int)PerfSite.PingTargeter];
            var whole = 0L;
            for (var i = 0; i < t.Length; i++) whole += t[i];
            // The remaining sites, clamped at 0.
            var rest = Math.Max(0L, whole - legs - bees - hive - honey);
            // Totals times perFrame give per-frame averages: 300 ms of ticks over 600 frames
            // prints 0.500 ms/frame.
            var perFrame = 1.0 / frames;
            var sb = new StringBuilder(1024);
            sb.Append("Perf ").Append(scene).Append(label).Append(" (").Append(role).Append(", ")
                .Append((Time.unscaledTime - startTime).ToString("0", c)).Append(" s, ")
                .Append(frames).Append(" frames, Hivekeepers ").Append(maxHivekeepers)
                .Append(", minions max ").Append(maxMinions).Append("): ");
            sb.Append("Hivekeeper ").Append((Perf.Ms(ownTicks) * perFrame).ToString("0.000", c))
                .Append(" ms/frame avg, ").Append(Perf.Ms(ownWorstTicks).ToString("0.00", c))
                .Append(" ms worst");
            // The worst frame's time since stage start is printed as mm:ss, so 125.7 s prints
            // 02:05; past 99 minutes the minutes take more digits.
            var worstAt = (int)gameWorstAt;
            sb.Append(" | game ").Append((gameMsSum * perFrame).ToString("0.0", c))
                .Append(" ms avg, ").Append(gameWorstMs.ToString("0", c)).Append(" ms worst at ")
                .Append((worstAt / 60).ToString("00", c)).Append(':')
                .Append((worstAt % 60).ToString("00", c)).Append(" (Hivekeeper ")
                .Append(Perf.Ms(ownInWorstTicks).ToString("0.00", c))
                .Append(" ms in it), ").Append(slowFrames).Append(" frames > ")
                .Append(slowFrameMs.ToString("0", c))
                .Append(" ms, ").Append(stalls).Append(" stalls > ")
                .Append((stallMs / 1000f).ToString("0.#", c)).Append(" s, ")
                .Append(GC.CollectionCount(0) - gcStart).Append(" GC");
            sb.Append(" | legs ").Append(MsPerFrame(legs, perFrame, c))
                .Append(", bees ").Append(MsPerFrame(bees, perFrame, c))
                .Append(", hive ").Append(MsPerFrame(hive, perFrame, c))
                .Append(", honey ").Append(MsPerFrame(honey, perFrame, c))
                .Append(", other ").Append(MsPerFrame(rest, perFrame, c)).Append(" ms/frame (legs ")
                .Append(GroundedLegs.ticks).Append(" model-frames)");
            sb.Append(" | spawn frames ").Append(spawnFrames);
            if (spawnFrames > 0) sb.Append(" (worst ").Append(spawnWorstMs
                .ToString("0", c)).Append(" ms)");
            sb.Append(" | stat recalcs ").Append(Perf.statRecalcs).Append(", minion ")
                .Append(Perf.minionRecalcs);
            // Both counts are checked so the average is not divided by zero and is not printed as
            // 0 when no time was measured.
            if (Perf.minionRecalcs > 0 && Perf.minionRecalcTicks > 0)
                sb.Append(" (avg ").Append((Perf.Ms(Perf.minionRecalcTicks) / Perf.minionRecalcs)
                    .ToString("0.00", c)).Append(" ms, worst ")
                    .Append(Perf.Ms(Perf.minionRecalcWorstTicks).ToString("0.0", c)).Append(" ms)");
            sb.Append(", refreshes ").Append(Perf.minionRefreshMarks)
                .Append(", minion inventory changes ").Append(Perf.minionInventoryChanges)
                .Append(", owner attack speed max x").Append(Perf.ownerAttackSpeedMax.ToString("0.0", c));
            sb.Append(" | vfx load avg ").Append((vfxSum * perFrame).ToString("0", c))
                .Append(", peak ").Append(vfxPeak);
            sb.Append(" | legs non-finite ").Append(GroundedLegs.nonFiniteCount);
            // server is the value taken in Begin, so the role printed and the counters shown match
            // the stage start even if it changed since.
            if (server)
            {
                sb.Append(" | game work it started ").Append(MsPerFrame(Perf.startedTicks, perFrame, c))
                    .Append(" ms/frame (hatches, honey shots, field heals)");
                sb.Append(" | hatches ").Append(Perf.hatches);
                if (Perf.hatches > 0)
                    sb.Append(" (avg ").Append((Perf.Ms(Perf.hatchTicks) / Perf.hatches)
                        .ToString("0.0", c)).Append(" ms, worst ")
                        .Append(Perf.Ms(Perf.hatchWorstTicks).ToString("0.0", c)).Append(" ms)");
                if (Perf.queenSummons > 0) sb.Append(", Honey Vagrants ").Append(Perf.queenSummons);
                sb.Append(" | hits ").Append(Perf.hitsAll).Append(", by minions ")
                    .Append(Perf.minionHits).Append(" (Frost Relic ")
                    .Append(Perf.stormHits).Append("; storms slowed ")
                    .Append(Perf.stormSlowSwitches).Append("x, ")
                    .Append(Perf.stormSlowSeconds.ToString("0", c)).Append(" s)");
                sb.Append(" | honey shots ").Append(Perf.honeyShots).Append(" (limited ")
                    .Append(Perf.honeyShotsLimited).Append("), Vagrant barrages ")
                    .Append(Perf.queenBarrages).Append(", tracking bombs ")
                    .Append(Perf.queenTrackingBombs).Append(", spits limited ")
                    .Append(Perf.spitsLimited);
                sb.Append(" | searches ").Append(Perf.searches).Append(", rays ").Append(Perf.losRays);
                sb.Append(" | field heals ").Append(Perf.auraHeals).Append(" (crowd ")
                    .Append(Perf.auraHealsCrowd).Append(')');
                sb.Append(" | sprint switches ").Append(Perf.sprintSwitches);
                sb.Append(" | item kinds copied ").Append(Perf.itemKindsCopied).Append(", skipped ")
                    .Append(Perf.itemKindsSkipped);
            }
            else sb.Append(" | server counters: see the host's log");
            // Guard's error summary closes every line, host or client, full or " so far".
            sb.Append(" | errors: ").Append(Guard.StageSummary());
            return sb.ToString();
        }

        // One part's cost as ms/frame, in the invariant culture: a comma decimal separator
        // would split or merge the summary line's comma-separated parts.
        static string MsPerFrame(long ticks, double perFrame, CultureInfo c)
        {
            return (Perf.Ms(ticks) * perFrame).ToString("0.000", c);
        }
    }
}
