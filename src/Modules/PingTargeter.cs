/*
 * Makes a minion's AI attack whatever enemy its player owner has pinged. On each fixed tick on the
 * server it reads the owner's current ping. If the pinged object is a living body on another team,
 * it becomes the AI's current enemy and the AI's attention is refreshed. A newly pinged target
 * also makes the skill drivers re-evaluate at once.
 */
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace Hivekeeper.Modules;

public class PingTargeter : MonoBehaviour
{

    private CharacterMaster master;
    private BaseAI ai;

    private GameObject lastPingTarget;
    private float retryAt;

    private void Awake()
    {
        master = GetComponent<CharacterMaster>();
        ai = GetComponent<BaseAI>();
    }

    private void FixedUpdate()
    {
        if (!NetworkServer.active || !ai || !master.minionOwnership || Time.fixedTime < retryAt)
        {
            return;
        }
        var start = Perf.Begin();
        try {
            Tick();
        } catch (System.Exception exception) {
            Guard.Fail(PerfSite.PingTargeter, exception);
            // After an exception the component waits one second before trying again.
            retryAt = Time.fixedTime + 1f;
        }
        Perf.End(PerfSite.PingTargeter, start);
    }

    private void Tick()
    {
        var owner = master.minionOwnership.ownerMaster;
        var controller = owner && owner.playerCharacterMasterController
            ? owner.playerCharacterMasterController.pingerController : null;
        if (!controller)
        {
            return;
        }
        var pingTarget = controller.currentPing.targetGameObject;
        var body = pingTarget ? pingTarget.GetComponent<CharacterBody>() : null;
        bool usable = body && body.healthComponent && body.healthComponent.alive
            && body.teamComponent && body.teamComponent.teamIndex != master.teamIndex;
        if (!usable)
        {
            // Cleared so that pinging the same target again later counts as a new target.
            lastPingTarget = null;
            return;
        }
        if (ai.currentEnemy.gameObject != pingTarget)
        {
            ai.currentEnemy.gameObject = pingTarget;
            ai.currentEnemy.bestHurtBox = body.mainHurtBox;
        }
        // Refreshed every tick, so the AI keeps attending to the pinged target for as long as the
        // ping stays valid.
        ai.enemyAttention = ai.enemyAttentionDuration;
        if (pingTarget != lastPingTarget)
        {
            lastPingTarget = pingTarget;
             ai.skillDriverUpdateTimer = 0f;
        }
    }
}
