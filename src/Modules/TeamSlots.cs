/*
 * Keeps hive minions outside the team limit in two places. A hook around MasterSummon.Perform
 * lifts the team member limit for one summon when the team is full only because of minions. An IL
 * patch in CharacterBody.RecalculateStats passes the team count read there through MembersCounted,
 * which subtracts that team's minions. Both count minions by scanning HiveMinion.instances, and on
 * any exception they keep the unchanged behaviour.
 */
using System.Reflection;
using MonoMod.Cil;
using Mono.Cecil;
using Mono.Cecil.Cil;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Hivekeeper.Modules
{
    // Hive minions take up no team slots: a summon that is blocked only because of them goes
    // through anyway, and they are left out of the team count read in RecalculateStats.
    public static class TeamSlots
    {
        internal static void Init()
        {
            On.RoR2.MasterSummon.Perform += MasterSummon_Perform;
            IL.RoR2.CharacterBody.RecalculateStats += CharacterBody_RecalculateStats;
        }

        private static CharacterMaster MasterSummon_Perform(On.RoR2.MasterSummon.orig_Perform orig, MasterSummon self)
        {
            bool blocked = false;
            // An exception leaves blocked false, so the summon runs unchanged.
            try { blocked = OnlyMinionsBlock(self); }
            catch (System.Exception e) { Guard.Fail(PerfSite.Hive, e); }
            if (!blocked) return orig(self);

            // The limit is lifted for this one request only.
            self.ignoreTeamMemberLimit = true;
            // The finally resets the flag even if orig throws; OnlyMinionsBlock already ensured it
            // was false on entry.
            try { return orig(self); }
            finally { self.ignoreTeamMemberLimit = false; }
        }

        private static bool OnlyMinionsBlock(MasterSummon summon)
        {
            if (summon == null || summon.ignoreTeamMemberLimit || HiveMinion.instances.Count == 0) return false;
            TeamIndex team;
            // The team comes from the override first, then from the summoner's body; with neither,
            // the normal limit check decides.
            if (summon.teamIndexOverride.HasValue) team = summon.teamIndexOverride.Value;
            else if (summon.summonerBodyObject) team = TeamComponent.GetObjectTeam(summon.summonerBodyObject);
            else return false;
            TeamDef def = TeamCatalog.GetTeamDef(team);
            if (def == null) return false;
            if (TeamComponent.GetTeamMembers(team).Count < def.softCharacterLimit) return false;
            // With a limit of 40, 42 members and 5 minions gives 37, below 40, so the summon goes
            // through; with 2 minions it gives 40, so the normal block stands.
            return TeamComponent.GetTeamMembers(team).Count - MinionsOn(team) < def.softCharacterLimit;
        }

        private static int MinionsOn(TeamIndex team)
        {
            int count = 0;
            foreach (HiveMinion minion in HiveMinion.instances)
                if (minion && minion.body && minion.body.teamComponent && minion.body.teamComponent.teamIndex == team) count++;
            return count;
        }

        private static void CharacterBody_RecalculateStats(ILContext il)
        {
            try
            {
                MethodInfo membersCounted = typeof(TeamSlots).GetMethod("MembersCounted", BindingFlags.Public | BindingFlags.Static);
                ILCursor cursor = new ILCursor(il);
                // Only the first GetTeamMembers(...).Count in the method is patched; the lookup
                // uses public static flags, so MembersCounted must stay public.
                if (membersCounted == null || !cursor.TryGotoNext(MoveType.After,
                        x => x.MatchCall(typeof(TeamComponent), "GetTeamMembers"),
                        x => x.MatchCallvirt(out MethodReference get) && get.Name == "get_Count"))
                {
                    HivekeeperPlugin.Log.LogWarning("Empathy Cores: the team count was not found in CharacterBody.RecalculateStats; bees and Honey Vagrants count as allies for their damage bonus.");
                    // On failure the method is left unpatched.
                    return;
                }
                MethodReference hook = il.Import(membersCounted);
                // The count is already on the stack; pushing the body makes it the second
                // argument, and the returned int takes the count's place.
                cursor.Emit(OpCodes.Ldarg_0);
                cursor.Emit(OpCodes.Call, hook);
            }
            catch (System.Exception e) { Guard.Fail(PerfSite.StatsHook, e); }
        }

        // Leaves hive minions out of the team member count of the body's team.
        public static int MembersCounted(int count, CharacterBody body)
        {
            try
            {
                if (HiveMinion.instances.Count == 0 || !body || !body.teamComponent) return count;
                // Clamped so the result is never negative: 3 members with 5 minions gives 0.
                return System.Math.Max(count - MinionsOn(body.teamComponent.teamIndex), 0);
            }
            catch (System.Exception e) { Guard.Fail(PerfSite.StatsHook, e); return count; }
        }
    }
}
