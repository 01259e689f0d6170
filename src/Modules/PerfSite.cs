/*
 * Lists the callback sites a failure is reported under; Count comes last, so it equals the number
 * of sites.
 */
namespace Hivekeeper.Modules {
    // The callback sites that failures are reported under.
    internal enum PerfSite {
        BeeBrain, Hive, QueenAttack, Aura, FollowOwner, PingTargeter, MinionRefresh, Smoker,
        StatsHook, DamageHook, DamageDealt, Death, BodyStart, SkillDef, Storms, Spit, Legs,
        Mount, Tint, CatchTracker, MinionVisuals, Report, Count
    }
}
