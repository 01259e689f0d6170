/*
 * Builds the Smoker skill's assets once: a speed buff made from a vanilla buff asset and a
 * honey-coloured copy of a vanilla smoke effect. Both are kept in static fields, which other code
 * may read only after Create has run. Prepare strips the shake, lights and sparks from the effect
 * it receives and makes it scale with the size it is spawned at.
 */
using R2API;
using RoR2;
using UnityEngine;

namespace Hivekeeper.Modules
{
    // The Smoker skill's cloud effect and the speed buff of the puffing player.
    internal static class SmokerContent
    {
        internal static GameObject cloudEffect;
        internal static BuffDef speedBuff;

        // Radius of the effect itself, for scaling the addressable prefab.
        internal const float effectRadius = 12f;

        internal static void Create()
        {
            speedBuff = HiveContent.CreateBuff(
                "bdHivekeeperSmokerSpeed", HiveContent.hiveColor, false, null,
                "RoR2/Base/Bandit2/bdCloakSpeed.asset");

            // Bandit's smoke bomb, recolored to honey.
            var prefab = Assets.LoadVanilla<GameObject>("RoR2/Base/Bandit2/Bandit2SmokeBomb.prefab");
            cloudEffect = Recolor.honey.CloneEffect(prefab, "HivekeeperSmokerCloud", Prepare);
        }

        private static void Prepare(GameObject effect)
        {
            // No camera shake, no lights and no spark flash on the cloud.
            foreach (var shake in effect.GetComponentsInChildren<ShakeEmitter>(true))
            {
                // DestroyImmediate removes components now rather than at the end of the frame, so
                // later lookups in this method no longer see them.
                Object.DestroyImmediate(shake);
            }
            foreach (var light in effect.GetComponentsInChildren<Light>(true))
            {
                // The light array is taken before the loop, so destroying one child object can
                // also destroy lights below it; the Unity null check skips those.
                if (light)
                {
                    if (light.gameObject != effect)
                    {
                        Object.DestroyImmediate(light.gameObject);
                    }
                    else
                    {
                        // A light on the root only loses its component, because destroying the
                        // root object would destroy the effect itself.
                        Object.DestroyImmediate(light);
                    }
                }
            }
            var sparks = effect.transform.Find("Core/Sparks");
            if (sparks)
            {
                Object.DestroyImmediate(sparks.gameObject);
            }
            // The effect takes the scale given by the caller.
            var effectComponent = effect.GetComponent<EffectComponent>();
            if (effectComponent)
            {
                effectComponent.applyScale = true;
                effectComponent.soundName = ""; // silent
            }
            foreach (var ps in effect.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                // With Hierarchy scaling the particles follow the transform scale set through
                // applyScale, so the whole cloud grows or shrinks together.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy; // effect scale scales the particles
            }
        }
    }
}
