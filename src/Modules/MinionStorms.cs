/*
 * Tracks the frost auras of minion bodies on the server and slows them when they hit large crowds.
 * When the aura's behavior is enabled, the aura is recorded together with its original attack
 * interval and damage coefficients. Damage code then reports hits through CountHit, which counts
 * hits and the separate physics steps they fall in. Once per evaluateInterval, Evaluate averages
 * hits per step. When that average reaches the crowd setting, it stretches the interval by
 * slowFactor and raises the per-tick coefficients to match. Entries are keyed by the aura's game
 * object, are removed once the aura is destroyed, and are all cleared when the run is destroyed.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Items;
using UnityEngine;
using UnityEngine.Networking;

namespace Hivekeeper.Modules
{
    internal static class MinionStorms
    {
        /// <summary>
        /// The fields ending in 0 hold the aura's values as recorded, which unslowing restores.
        /// hits and ticks accumulate between evaluations and are zeroed by each one.
        /// </summary>
        private sealed class Storm
        {
            internal IcicleAuraController aura;
            internal float interval0;
            internal float coefficient0;
            internal float coefficientPerIcicle0;
            internal int hits;
            internal int ticks;
            internal bool slow;
            /// <summary>
            /// Starts at -1 so that a first hit at fixed time 0 still counts as a new tick.
            /// </summary>
            internal float lastHitTime = -1f;
        }

        /// <summary>
        /// Keyed by reference, so the entry of an aura whose object was destroyed can still be
        /// found and removed.
        /// </summary>
        private static readonly Dictionary<GameObject, Storm> storms = new Dictionary<GameObject, Storm>(ObjectReferenceComparer.instance);
        /// <summary>
        /// Keys of destroyed auras are collected here during the loop and removed afterwards,
        /// because the dictionary cannot change while it is being enumerated.
        /// </summary>
        private static readonly List<GameObject> gone = new List<GameObject>();
        /// <summary>
        /// The fixed time at which the next evaluation is due.
        /// </summary>
        private static float nextEvaluate;

        /// <summary>
        /// The interval multiplier applied while slowed; for example, a base interval of 0.25 s
        /// becomes 2 s.
        /// </summary>
        public static float slowFactor = 8f;
        public static float evaluateInterval = 1f;

        internal static int Count
        {
            get { return storms.Count; }
        }

        internal static void Init()
        {
            On.RoR2.Items.IcicleBodyBehavior.OnEnable += IcicleBodyBehavior_OnEnable;
            RoR2Application.onFixedUpdate += Evaluate;
            Run.onRunDestroyGlobal += OnRunDestroy;
        }

        private static void OnRunDestroy(Run run)
        {
            storms.Clear();
        }

        private static void IcicleBodyBehavior_OnEnable(On.RoR2.Items.IcicleBodyBehavior.orig_OnEnable orig, RoR2.Items.IcicleBodyBehavior self)
        {
            // The game's own enable runs first, so the values read below are the ones it leaves on
            // the aura.
            orig(self);

            try
            {
                // Only the server tracks auras, so clients never change them.
                if (!NetworkServer.active)
                    return;
                CharacterBody body = self.body;
                if (!body || !MinionStats.indexReady || !MinionStats.IsMinionBody(body.bodyIndex))
                    return;
                IcicleAuraController aura = self.icicleAura;
                if (!aura)
                    return;

                // Enabling again replaces any existing entry, which resets its counts and its
                // slowed state.
                storms[aura.gameObject] = new Storm
                {
                    aura = aura,
                    interval0 = aura.baseIcicleAttackInterval,
                    coefficient0 = aura.icicleDamageCoefficientPerTick,
                    coefficientPerIcicle0 = aura.icicleDamageCoefficientPerTickPerIcicle
                };
            }
            catch (System.Exception e)
            {
                Guard.Fail(PerfSite.Storms, e);
            }
        }

        /// <summary>
        /// Returns true only when the inflictor is a tracked aura. Every hit adds to hits, but all
        /// hits in the same fixed step add one tick. For example, 3 hits in one step and 3 in the
        /// next give hits 6 and ticks 2, which averages to 3 per tick.
        /// </summary>
        internal static bool CountHit(GameObject inflictor)
        {
            Storm storm;
            if (storms.Count == 0 || !storms.TryGetValue(inflictor, out storm))
                return false;

            storm.hits++;
            float now = Time.fixedTime;
            if (now != storm.lastHitTime)
            {
                storm.lastHitTime = now;
                storm.ticks++;
            }

            return true;
        }

        private static void Evaluate()
        {
            if (!NetworkServer.active || storms.Count == 0 || Time.fixedTime < nextEvaluate)
                return;
            // Scheduled from now rather than from the previous due time, so a late call does not
            // make up for missed evaluations.
            nextEvaluate = Time.fixedTime + evaluateInterval;

            try
            {
                int crowd = Settings.minionStormCrowd.Value;
                foreach (KeyValuePair<GameObject, Storm> entry in storms)
                {
                    Storm storm = entry.Value;
                    IcicleAuraController aura = storm.aura;
                    if (!aura)
                    {
                        gone.Add(entry.Key);
                        continue;
                    }

                    int ticks = storm.ticks;
                    // The average number of targets the aura hit per tick in which it hit
                    // anything.
                    float perTick = ticks > 0 ? storm.hits / (float)ticks : 0f;
                    storm.hits = 0;
                    storm.ticks = 0;

                    // The thresholds differ so the aura does not flip back and forth. With crowd
                    // 10, a normal aura slows at an average of 10 or more, and a slowed aura stays
                    // slowed while the average is at least 5. An interval with no hits keeps the
                    // current state. A crowd of 0 or less turns slowing off.
                    bool slow = ticks > 0
                        ? crowd > 0 && perTick >= (storm.slow ? crowd * 0.5f : crowd)
                        : storm.slow && crowd > 0;

                    if (slow != storm.slow)
                    {
                        storm.slow = slow;
                        float interval = slow ? storm.interval0 * slowFactor : storm.interval0;
                        // Ticks land on whole physics steps, so the coefficients scale by the
                        // ratio of steps per tick rather than by slowFactor. With 0.02 s steps, a
                        // 0.25 s interval takes 13 steps and a 2 s interval about 100, which gives
                        // a ratio of about 7.7.
                        float ratio = slow ? (float)StepsPerTick(interval) / StepsPerTick(storm.interval0) : 1f;
                        aura.baseIcicleAttackInterval = interval;
                        aura.icicleDamageCoefficientPerTick = storm.coefficient0 * ratio;
                        aura.icicleDamageCoefficientPerTickPerIcicle = storm.coefficientPerIcicle0 * ratio;
                        if (slow)
                            Perf.stormSlowSwitches++;
                    }

                    // Each evaluation spent slowed adds one whole interval.
                    if (storm.slow)
                        Perf.stormSlowSeconds += evaluateInterval;
                }
            }
            catch (System.Exception e)
            {
                Guard.Fail(PerfSite.Storms, e);
            }

            // Runs even after an exception in the loop, so collected keys are always removed and
            // the list is emptied.
            for (int i = 0; i < gone.Count; i++)
                storms.Remove(gone[i]);
            gone.Clear();
        }

        /// <summary>
        /// Counts the fixed steps whose summed length first reaches the interval, capped at 100000.
        /// The negated comparisons also catch NaN, and an interval or step that is not positive
        /// gives 1.
        /// </summary>
        private static int StepsPerTick(float interval)
        {
            float step = Time.fixedDeltaTime;
            if (!(step > 0f) || !(interval > 0f))
                return 1;
            float accumulated = 0f;
            int steps = 0;
            while (accumulated < interval && steps < 100000)
            {
                accumulated += step;
                steps++;
            }
            return Mathf.Max(1, steps);
        }
    }
}
