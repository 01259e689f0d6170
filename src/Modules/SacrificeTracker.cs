/*
 * Gates the hive summoning skill and tracks sacrifice lockouts and revives per master.
 * HiveRequiredSkillDef lets the skill fire only when its holder is not riding, has a hive and has
 * no living queen, and it holds the cooldown while a queen lives. SacrificeTracker sits on a
 * CharacterMaster and is created on demand by For. It keeps a lockout end time in run time and
 * mirrors the remaining time onto the body as a stack of timed buffs. It also counts revives per
 * player, clearing the counts whenever the stage changes.
 */
using System;
using System.Collections.Generic;
using Hivekeeper.Modules;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace Hivekeeper.Modules;

public class HiveRequiredSkillDef : SkillDef
{

    public override bool IsReady(GenericSkill skillSlot)
    {
        // Any exception in the checks counts as not ready, so a fault blocks the skill instead of
        // letting it fire.
        if (!base.IsReady(skillSlot))
        {
            return false;
        }
        try
        {
            return !BeeRide.IsRiding(skillSlot.characterBody)
                && HiveController.FindHive(skillSlot.characterBody)
                && !QueenContent.HasLivingQueen(skillSlot.characterBody);
        }
        catch (System.Exception exception)
        {
            Guard.Fail(PerfSite.SkillDef, exception);
            return false;
        }
    }

    public override void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
    {
        bool queenAlive;
        try
        {
            queenAlive = QueenContent.HasLivingQueen(skillSlot.characterBody);
        }
        catch (System.Exception exception)
        {
            Guard.Fail(PerfSite.SkillDef, exception);
            queenAlive = false;
        }
        // Skipping the base update while a queen lives freezes recharge, so the cooldown only runs
        // once she is gone. An exception in the check lets it run.
        if (queenAlive)
        {
            return;
        }
        base.OnFixedUpdate(skillSlot, deltaTime);
    }
}

public class SacrificeTracker : MonoBehaviour
{

    private CharacterMaster master;
    private Stage reviveStage;
    /// <summary>
    /// Negative infinity means no lockout has started, which makes lockoutRemaining zero.
    /// </summary>
    private float lockoutEnd = float.NegativeInfinity;

    //revivesInStage counts a player's revives within the current stage (reset whenever the stage changes)
    private readonly Dictionary<CharacterMaster, int> revivesInStage = new();

    /// <summary>
    /// Returns the existing tracker or adds one, and a null master gives null. IsLockedOut, by
    /// contrast, never adds a component.
    /// </summary>
    internal static SacrificeTracker For(CharacterMaster master)
    {
        if (!master)
        {
            return null;
        }
        var tracker = master.GetComponent<SacrificeTracker>();
        return tracker ? tracker : master.gameObject.AddComponent<SacrificeTracker>();
    }

    //true while the master's sacrifice lockout is still running
    internal static bool IsLockedOut(CharacterMaster master)
    {
        var tracker = master ? master.GetComponent<SacrificeTracker>() : null;
        return tracker && tracker.lockoutRemaining > 0f;
    }

    private void Awake()
    {
        master = GetComponent<CharacterMaster>();
        master.onBodyStart += OnBodyStart;
    }

    private void OnDestroy()
    {
        if (master)
        {
            master.onBodyStart -= OnBodyStart;
        }
    }

    /// <summary>
    /// Zero when there is no run or once the end time has passed.
    /// </summary>
    internal float lockoutRemaining =>
        Run.instance ? Mathf.Max(0f, lockoutEnd - Run.instance.fixedTime) : 0f;

    internal void StartLockout(float seconds)
    {
        if (!Run.instance)
        {
            return;
        }
        lockoutEnd = Run.instance.fixedTime + seconds;
        ApplyBuff(master.GetBody());
    }

    /// <summary>
    /// A limit of zero or less forbids revives, and 99 or more allows them without counting.
    /// Otherwise, with a limit of 2, a player may revive while their count for this stage is 0 or
    /// 1.
    /// </summary>
    internal bool MayRevive(CharacterMaster player)
    {
        int limit = Settings.revivesPerPlayer.Value;
        if (limit <= 0 || !player || !Run.instance)
        {
            return false;
        }
        if (limit >= 99)
        {
            return true;
        }
        StartStage();
        return !revivesInStage.TryGetValue(player, out int revived) || revived < limit;
    }

    internal void CountRevive(CharacterMaster player)
    {
        if (!player || !Run.instance)
        {
            return;
        }
        StartStage();
        revivesInStage.TryGetValue(player, out int revived);
        revivesInStage[player] = revived + 1;
    }

    /// <summary>
    /// Compares against Stage.instance, so the first call after a stage change empties the counts.
    /// </summary>
    private void StartStage()
    {
        var stage = Stage.instance;
        if (stage == reviveStage)
        {
            return;
        }
        reviveStage = stage;
        revivesInStage.Clear();
    }

    /// <summary>
    /// Reapplies the remaining lockout to each new body of this master, so a respawned body still
    /// shows it.
    /// </summary>
    private void OnBodyStart(CharacterBody body)
    {
        try
        {
            ApplyBuff(body);
        }
        catch (System.Exception exception)
        {
            Guard.Fail(PerfSite.BodyStart, exception);
        }
    }

    private void ApplyBuff(CharacterBody body)
    {
        if (!(NetworkServer.active && body && HiveContent.hiveLockoutBuff))
        {
            return;
        }
        float remaining = lockoutRemaining;
        body.ClearTimedBuffs(HiveContent.hiveLockoutBuff);
        // Adds one buff per started second, each lasting a second less than the last. With 3.5
        // seconds left the stacks last 3.5, 2.5, 1.5 and 0.5, so the stack count drops by one each
        // second.
        for (float stack = remaining; stack > 0f; stack--)
        {
            body.AddTimedBuff(HiveContent.hiveLockoutBuff, stack);
        }
    }
}
