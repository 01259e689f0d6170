/*
 * Reserves a modded damage type for the hive's bomb and hooks server damage reports. Every living
 * victim hit with that type gets a root followed by a slow. It also clones the Treebot explosion
 * effect twice in honey colors: one full blast and one silenced puff.
 */
using RoR2;
using R2API;
using UnityEngine;

namespace Hivekeeper.Modules
{
    /// <summary>
    /// The hive's bomb: the blast roots and slows the enemies it hits.
    /// </summary>
    internal static class BombContent
    {
        internal static GameObject explosionEffect;
        internal static GameObject puffEffect;
        /// <summary>Only this one blast sticks: every other explosion in the game goes untouched.</summary>
        internal static R2API.DamageAPI.ModdedDamageType explosionDamageType;

        internal static void Create()
        {
            // The type only exists after this call, so Create must run before any blast is tagged
            // with explosionDamageType.
            explosionDamageType = R2API.DamageAPI.ReserveDamageType();
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;

            // Cloned, not referenced: the vanilla effect stays as it is.
            GameObject source = Assets.LoadVanilla<GameObject>("RoR2/Base/Treebot/OmniExplosionVFXTreebot.prefab");
            explosionEffect = Recolor.honey.CloneEffect(source, "HivekeeperHoneyExplosion");
            // Only the puff's copy runs through Silence; the full explosion keeps its sound and
            // shake.
            puffEffect = Recolor.honey.CloneEffect(source, "HivekeeperHoneyPuff", Silence);
        }

        /// <summary>Strips the sound and the camera shake from the puff's copy of the effect.</summary>
        private static void Silence(GameObject effect)
        {
            EffectComponent component = effect.GetComponent<EffectComponent>();
            if (component) component.soundName = "";
            // Inactive children are searched too, so no shake survives in a disabled part of the
            // effect.
            foreach (ShakeEmitter shake in effect.GetComponentsInChildren<ShakeEmitter>(true))
                UnityEngine.Object.DestroyImmediate(shake);
        }

        private static void OnServerDamageDealt(DamageReport report)
        {
            try
            {
                CharacterBody victim = report.victimBody;
                if (!victim || report.damageInfo == null) return;
                // Hits without the reserved type return here, so other damage never roots or
                // slows.
                if (!R2API.DamageAPI.HasModdedDamageType(report.damageInfo, explosionDamageType)) return;
                Stick(victim, Settings.explosionRootDuration.Value, Settings.explosionSlowDuration.Value);
            }
            catch (System.Exception exception)
            {
                Guard.Fail(PerfSite.DamageDealt, exception);
            }
        }

        private static void Stick(CharacterBody victim, float root, float slow)
        {
            if (!victim.healthComponent || !victim.healthComponent.alive) return;
            // Entangle is the vanilla root; the slow outlasts it by the slow duration.
            if (root > 0f) victim.AddTimedBuff(RoR2Content.Buffs.Entangle, root);
            // The slow covers the root and then its own duration; e.g. a 2 s root and a 3 s slow
            // give Entangle for 2 s and Slow50 for 5 s. With no root, the slow lasts just its own
            // duration.
            if (slow > 0f) victim.AddTimedBuff(RoR2Content.Buffs.Slow50, Mathf.Max(0f, root) + slow);
        }
    }
}
