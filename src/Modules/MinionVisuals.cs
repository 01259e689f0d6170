/*
 * Hides item effects on hive minions: the Focus Crystal range sphere and the Frost Relic storm.
 * The two sets of hooks are installed in separate try blocks, so if one cannot bind, only a
 * warning is logged and the other still works. The sphere is hidden on every minion while the
 * item-visuals setting is off, and on support bees even while it is on. The storm is hidden only
 * while the setting is off, by clearing its particles on activation and skipping the icicle-gained
 * handler.
 */
using RoR2;
using UnityEngine;

namespace Hivekeeper.Modules
{
    internal static class MinionVisuals
    {
        private const string focusCrystalIndicatorName = "NearbyDamageBonusIndicator";

        internal static void Init()
        {
            try
            {
                HookFocusCrystal();
            }
            catch (System.Exception e)
            {
                HivekeeperPlugin.Log.LogWarning("Minion item visuals: the Focus Crystal sphere cannot be hidden (the game changed): " + e.Message);
            }

            try
            {
                HookFrostRelic();
            }
            catch (System.Exception e)
            {
                HivekeeperPlugin.Log.LogWarning("Minion item visuals: the Frost Relic storm cannot be hidden (the game changed): " + e.Message);
            }
        }

        /// <summary>
        /// Kept out of line so that a failure to bind this hook is raised when the method is
        /// called, inside Init's try, rather than when Init itself is compiled.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void HookFocusCrystal()
        {
            On.RoR2.NetworkedBodyAttachment.OnAttachedBodyObjectAssigned += NetworkedBodyAttachment_OnAttachedBodyObjectAssigned;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void HookFrostRelic()
        {
            On.RoR2.IcicleAuraController.OnIciclesActivated += IcicleAuraController_OnIciclesActivated;
            On.RoR2.IcicleAuraController.OnIcicleGained += IcicleAuraController_OnIcicleGained;
        }

        private static void NetworkedBodyAttachment_OnAttachedBodyObjectAssigned(On.RoR2.NetworkedBodyAttachment.orig_OnAttachedBodyObjectAssigned orig, RoR2.NetworkedBodyAttachment self)
        {
            // The original runs first, so that attachedBody has been assigned by the time it is
            // read.
            orig(self);

            try
            {
                CharacterBody body = self ? self.attachedBody : null;
                if (!body || !HiveMinion.IsMinionObject(body.gameObject))
                    return;
                // While the setting is on, only support bees still have their sphere hidden.
                if (Settings.minionItemVisuals.Value && !IsSupportBee(body))
                    return;
                // Matched by prefix because instantiated objects carry a suffix after the prefab
                // name.
                if (!self.name.StartsWith(focusCrystalIndicatorName, System.StringComparison.Ordinal))
                    return;

                // Includes inactive children, so renderers that are switched on later are hidden
                // too.
                Renderer[] renderers = self.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                    renderers[i].enabled = false;
            }
            catch (System.Exception e)
            {
                Guard.Fail(PerfSite.MinionVisuals, e);
            }
        }
        
        /// <summary>
        /// Compares body indices once they are known. Before that it falls back to the bee
        /// component, and every bee type other than Worker counts as support.
        /// </summary>
        private static bool IsSupportBee(CharacterBody body)
        {
            if (MinionStats.indexReady)
                return body.bodyIndex == MinionStats.nurseIndex || body.bodyIndex == MinionStats.guardIndex;

            BeeContent.HiveBee bee = body.GetComponent<BeeContent.HiveBee>();
            return bee && bee.type != BeeType.Worker;
        }

        private static void IcicleAuraController_OnIciclesActivated(On.RoR2.IcicleAuraController.orig_OnIciclesActivated orig, RoR2.IcicleAuraController self)
        {
            orig(self);

            try
            {
                if (!HideStorm(self) || self.auraParticles == null)
                    return;

                for (int i = 0; i < self.auraParticles.Length; i++)
                {
                    if (self.auraParticles[i])
                        self.auraParticles[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }
            catch (System.Exception e)
            {
                Guard.Fail(PerfSite.MinionVisuals, e);
            }
        }

        /// <summary>
        /// For a hidden storm the original handler is skipped entirely. If HideStorm throws, hide
        /// stays false and the original still runs.
        /// </summary>
        private static void IcicleAuraController_OnIcicleGained(On.RoR2.IcicleAuraController.orig_OnIcicleGained orig, RoR2.IcicleAuraController self)
        {
            bool hide = false;
            try
            {
                hide = HideStorm(self);
            }
            catch (System.Exception e)
            {
                Guard.Fail(PerfSite.MinionVisuals, e);
            }
            if (hide)
                return;

            orig(self);
        }

        private static bool HideStorm(IcicleAuraController aura)
        {
            // Requires the setting to be off, an aura that is still alive, and a living owner that
            // is a hive minion.
            return !Settings.minionItemVisuals.Value && aura && aura.owner && HiveMinion.IsMinionObject(aura.owner);
        }
    }
}
