/*
 * Records failures by PerfSite, and a site that fails on every tick still writes only a few
 * errors. Each failure raises that site's count for the stage. A failure is logged only if its
 * member, line and exception type are new for the site and the site has fewer than three kinds
 * recorded. ResetStage clears only the counts, so a kind that has been logged is never logged
 * again, and a site with three kinds logs nothing more for the rest of the session.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;

namespace Hivekeeper.Modules
{
    /// <summary>
    /// One message per distinct failure kind, at most three per site: a broken
    /// hook can fail every tick, and the log cannot hold that. Every failure is
    /// counted per stage, and the tally is printed with the summary.
    /// </summary>
    internal static class Guard
    {
        private static readonly int[] stageFailures = new int[(int)PerfSite.Count];
        private static readonly int[] kindsLogged = new int[(int)PerfSite.Count];
        /// <summary>
        /// Flat arrays with slot s * kindsPerSite + k for the k-th kind recorded at site s.
        /// </summary>
        private static readonly string[] kindMember = new string[(int)PerfSite.Count * kindsPerSite];
        private static readonly int[] kindLine = new int[(int)PerfSite.Count * kindsPerSite];
        private static readonly Type[] kindType = new Type[(int)PerfSite.Count * kindsPerSite];

        private const int kindsPerSite = 3;

        internal static void Fail(PerfSite site, Exception exception, string what = null,
            [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            // Wrapped so that a failure while recording never reaches the hook that called Fail.
            try
            {
                int s = (int)site;
                // Sites outside the array range are ignored and not even counted.
                if (s < 0 || s >= stageFailures.Length)
                    return;

                stageFailures[s]++;

                int logged = kindsLogged[s];
                if (logged >= kindsPerSite)
                    return;

                Type type = exception != null ? exception.GetType() : null;
                int baseIndex = s * kindsPerSite;
                for (int i = baseIndex; i < baseIndex + logged; i++)
                {
                    // Types are compared by reference, so a null exception matches only another
                    // null.
                    if (kindLine[i] == line && (object)kindType[i] == (object)type && string.Equals(kindMember[i], member))
                        return;
                }

                kindMember[baseIndex + logged] = member;
                kindLine[baseIndex + logged] = line;
                kindType[baseIndex + logged] = type;
                kindsLogged[s] = logged + 1;
                // The text in what, if given, replaces the default "<site> failed" prefix.
                HivekeeperPlugin.Log.LogError((what ?? site.ToString() + " failed") + "; repeats of this error are only counted (listed per stage in the log): " + exception);
            }
            catch
            {
            }
        }

        internal static bool AnyThisStage()
        {
            for (int i = 0; i < stageFailures.Length; i++)
            {
                if (stageFailures[i] != 0)
                    return true;
            }
            return false;
        }

        internal static string StageSummary()
        {
            StringBuilder sb = null;
            for (int i = 0; i < stageFailures.Length; i++)
            {
                if (stageFailures[i] == 0)
                    continue;
                if (sb == null)
                    sb = new StringBuilder();
                else
                    sb.Append(", ");
                sb.Append(((PerfSite)i).ToString()).Append(' ').Append(stageFailures[i]);
            }
            // Lists sites with their counts in PerfSite order, for example "Storms 3,
            // MinionVisuals 1", or "none".
            return sb != null ? sb.ToString() : "none";
        }

        internal static void ResetStage()
        {
            Array.Clear(stageFailures, 0, stageFailures.Length);
        }
    }
}
