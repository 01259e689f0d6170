/*
 * A component on each bee model that, while the bee is ridden, pulls the animated body bone toward
 * the rest pose captured at setup. The pull blends in and out over blendTime seconds, and the
 * saddle stays visible while the blend is above zero. Setting mounted to true wakes the component,
 * and it turns itself off again once fully blended out.
 */
using UnityEngine;

namespace Hivekeeper.Modules
{
    /// <summary>
    /// Holds a ridden bee's body bone at its rest pose, blended in and out, and shows the saddle while it is mounted.
    /// </summary>
    public class BeeMount : MonoBehaviour
    {
        internal const string bodyBonePath = "FlyingVerminArmature/ROOT/Body";

        public static float blendTime = 0.3f;

        public Vector3 bindPosition;
        public Quaternion bindRotation = Quaternion.identity;
        public GameObject saddle;

        private bool isMounted;
        private Transform bodyBone;
        private Animator animator;
        private float weight;

        internal bool mounted
        {
            get => isMounted;
            set
            {
                // Only switching on enables the component; clearing it lets LateUpdate blend out
                // before disabling.
                isMounted = value;
                if (value) enabled = true;
            }
        }

        private void Awake()
        {
            bodyBone = transform.Find(bodyBonePath);
            animator = GetComponent<Animator>();
        }

        /// <summary>
        /// This runs in LateUpdate, so the pose is written after the Animator has posed the bone
        /// for the frame.
        /// </summary>
        private void LateUpdate()
        {
            try
            {
                // The weight moves by deltaTime / blendTime each frame, so with 0.3 s a full blend
                // takes 0.3 s. A blendTime of zero or less jumps in one step.
                weight = Mathf.MoveTowards(weight, isMounted ? 1f : 0f, blendTime > 0f ? Time.deltaTime / blendTime : 1f);
                bool showSaddle = weight > 0f;
                if (saddle && saddle.activeSelf != showSaddle) saddle.SetActive(showSaddle);
                if (weight <= 0f && !isMounted)
                {
                    enabled = false;
                    return;
                }
                if (weight <= 0f || !bodyBone || !animator || !animator.isActiveAndEnabled) return;
                // Lerps from the animated pose by weight, so at 0.5 the bone sits halfway between
                // its animation and the rest pose.
                bodyBone.localPosition = Vector3.Lerp(bodyBone.localPosition, bindPosition, weight);
                bodyBone.localRotation = Quaternion.Slerp(bodyBone.localRotation, bindRotation, weight);
            }
            catch (System.Exception exception)
            {
                Guard.Fail(PerfSite.Mount, exception);
            }
        }

        /// <summary>Adds (or reuses) the mount on a bee model and records the body bone's rest pose; null without that bone.</summary>
        internal static BeeMount AddTo(GameObject model)
        {
            Transform bone = model ? model.transform.Find(bodyBonePath) : null;
            if (!bone)
            {
                HivekeeperPlugin.Log.LogWarning("The Blind Pest model has no '" + bodyBonePath + "' bone: a ridden bee keeps its flying bob");
                return null;
            }
            BeeMount mount = model.GetComponent<BeeMount>();
            if (!mount) mount = model.AddComponent<BeeMount>();
            mount.bindPosition = bone.localPosition;
            mount.bindRotation = bone.localRotation;
            // Starts disabled. The rest pose is recorded now, after scaling, and reused for every
            // ride.
            mount.enabled = false;
            return mount;
        }
    }
}
