/*
 * Lists targets on the given teams from the global bullseye hurt-box list, sorted nearest first,
 * and offers a line-of-sight ray that only world geometry blocks. Collect reuses one static list
 * and one static set, so the list it returns stays valid only until the next Collect call.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2;
using UnityEngine;

namespace Hivekeeper.Modules
{
    // Gathers hurt boxes of the given teams within range from the bullseye list, nearest first,
    // one per health component, reusing shared buffers between calls.
    internal static class TargetSearch
    {
        internal struct Candidate
        {
            public HurtBox hurtBox;
            public Vector3 position;
            public float distanceSqr;
        }

        private static readonly DistanceComparer comparer = new DistanceComparer();
        private static readonly HashSet<int> seen = new HashSet<int>();
        private static readonly List<Candidate> results = new List<Candidate>(256);

        internal static List<Candidate> Collect(Vector3 origin, float range, TeamMask mask)
        {
            results.Clear(); seen.Clear();
            float rangeSqr = range * range;
            ReadOnlyCollection<HurtBox> all = HurtBox.readOnlyBullseyesList;
            for (int i = 0; i < all.Count; i++)
            {
                HurtBox hurtBox = all[i];
                // An empty HurtBox is destroyed native storage, and it is not null either.
                HealthComponent health = hurtBox ? hurtBox.healthComponent : null;
                if (!health) continue;
                int id = health.GetInstanceID();
                // Deduplicating by health component means a body with several hurt boxes yields
                // the first one in list order that is in range, not necessarily its nearest.
                if (seen.Contains(id) || !mask.HasTeam(hurtBox.teamIndex)) continue;
                Vector3 position = hurtBox.transform.position;
                float distanceSqr = (position - origin).sqrMagnitude;
                if (distanceSqr < 0f || distanceSqr > rangeSqr) continue;
                // Marking only after the range check lets a later in-range hurt box of the same
                // body count when an earlier one was out of range.
                seen.Add(id);
                results.Add(new Candidate { hurtBox = hurtBox, position = position, distanceSqr = distanceSqr });
            }
            // Squared distances sort in the same order as true distances.
            results.Sort(comparer);
            seen.Clear();
            Perf.searches++;
            return results;
        }

        private sealed class DistanceComparer : IComparer<Candidate>
        {
            public int Compare(Candidate x, Candidate y) { return x.distanceSqr.CompareTo(y.distanceSqr); }
        }

        // Only the world layer blocks the line.
        internal static bool LineOfSight(Vector3 origin, Vector3 target)
        {
            Perf.losRays++;
            Vector3 delta = target - origin;
            // The ray ends at the target, so geometry beyond it is ignored; true means no world
            // hit in between.
            return !Physics.Raycast(origin, delta, out _, delta.magnitude, LayerIndex.world.mask);
        }
    }
}
