/*
 * Helpers for building and placing hive models. CopyVisuals flattens a model's top-detail meshes
 * into new children of another transform. TryGetBounds measures a model in its own space, and
 * FitToHeight uses it to scale the model to a height with its bottom centre on its origin.
 * FindHiveSpot turns the aim ray into a ground point away from the owner, while every raycast
 * ignores colliders of existing hives. The rest are small setup helpers for projectile ghosts,
 * companion bodies and a level facing rotation.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Hivekeeper.Modules
{
    internal static class ModelUtil
    {
        /// <summary>
        /// Shared by every raycast here, so any hits past 32 are dropped and the raycasts must not
        /// overlap.
        /// </summary>
        private static readonly RaycastHit[] hitBuffer = new RaycastHit[32];

        /// <summary>
        /// Returns the number of pieces made. Renderers without a mesh are skipped. Renderers that
        /// belong to no LOD group are kept.
        /// </summary>
        internal static int CopyVisuals(Transform source, Transform target)
        {
            HashSet<Renderer> skip = new HashSet<Renderer>();
            LODGroup[] groups = source.GetComponentsInChildren<LODGroup>(true);
            for (int i = 0; i < groups.Length; i++)
            {
                LOD[] levels = groups[i].GetLODs();
                // Starts at level 1, so every lower-detail renderer is skipped and only level 0 is
                // copied.
                for (int l = 1; l < levels.Length; l++)
                {
                    for (int k = 0; k < levels[l].renderers.Length; k++)
                        skip.Add(levels[l].renderers[k]);
                }
            }

            MeshRenderer[] renderers = source.GetComponentsInChildren<MeshRenderer>(true);
            int copied = 0;
            for (int i = 0; i < renderers.Length; i++)
            {
                MeshRenderer renderer = renderers[i];
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (skip.Contains(renderer) || !filter || !filter.sharedMesh)
                    continue;

                GameObject piece = new GameObject(renderer.name);
                piece.transform.SetParent(target, false);
                // Maps the renderer's space into source's space; column 3 of the result is the
                // translation. The scale is only approximate when the transforms are sheared.
                Matrix4x4 relative = source.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                piece.transform.localPosition = relative.GetColumn(3);
                piece.transform.localRotation = relative.rotation;
                piece.transform.localScale = relative.lossyScale;
                piece.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                // The mesh and materials are shared with the source, not duplicated.
                piece.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
                copied++;
            }
            return copied;
        }

        /// <summary>
        /// In the model's own space.
        /// </summary>
        internal static bool TryGetBounds(Transform model, out Bounds bounds)
        {
            bool any = false;
            bounds = new Bounds();
            // Active filters only, and skinned meshes are not measured.
            MeshFilter[] filters = model.GetComponentsInChildren<MeshFilter>();
            for (int i = 0; i < filters.Length; i++)
            {
                Mesh mesh = filters[i].sharedMesh;
                if (!mesh)
                    continue;
                Bounds local = mesh.bounds;
                Matrix4x4 relative = model.worldToLocalMatrix * filters[i].transform.localToWorldMatrix;
                // Corner bits 1, 2 and 4 choose the minus or plus side on x, y and z. Transforming
                // all eight corners makes the box enclose rotated parts.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = local.center
                        + Vector3.Scale(local.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    point = relative.MultiplyPoint3x4(point);
                    // The first point seeds the box; growing from the default box would always
                    // take in the origin.
                    if (!any)
                    {
                        bounds = new Bounds(point, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        bounds.Encapsulate(point);
                    }
                }
            }
            return any;
        }

        /// <returns>
        /// Half of the fitted model's horizontal size, on the ground.
        /// </returns>
        internal static float FitToHeight(Transform model, float height)
        {
            Bounds bounds;
            // With no mesh or a flat one, the model is left unchanged and the returned half-size
            // is 0.3 times the height.
            if (!TryGetBounds(model, out bounds) || bounds.size.y <= 0.01f)
                return height * 0.3f;

            // For example, a model 2 units tall fitted to 4 gets a scale of 2.
            return Fit(model, bounds, height / bounds.size.y);
        }

        // Bottom centred at the model origin.
        private static float Fit(Transform model, Bounds bounds, float scale)
        {
            model.localScale = Vector3.one * scale;
            // With center x 1, min y -0.5 and scale 2, x becomes -2 and y becomes 1, which lifts
            // the lowest point onto the parent origin.
            model.localPosition = new Vector3(-bounds.center.x * scale, -bounds.min.y * scale, -bounds.center.z * scale);
            // The larger of the two horizontal half-extents, in scaled units.
            return Mathf.Max(bounds.extents.x, bounds.extents.z) * scale;
        }

        /// <summary>
        /// The camera's point, moved out of the hive and dropped to the ground.
        /// </summary>
        internal static bool FindHiveSpot(Ray aimRay, GameObject owner, float range, out Vector3 spot)
        {
            float extraDistance;
            // The game's helper adjusts the ray for the owner's camera and reports an extra
            // distance, which is added to the range.
            aimRay = CameraRigController.ModifyAimRayIfApplicable(aimRay, owner, out extraDistance);
            float distance = range + extraDistance;

            RaycastHit hit;
            // A hit is pushed 0.5 out along the surface normal, so the drop starts in front of
            // walls. A miss uses the point at full reach.
            Vector3 point = RaycastWorld(aimRay, distance, out hit) ? hit.point + hit.normal * 0.5f : aimRay.GetPoint(distance);
            if (!DropToGround(point, range + 20f, out spot))
                return false;

            Vector3 ownerPos = owner.transform.position;
            Vector3 away = spot - ownerPos;
            away.y = 0f;
            // A spot within the hive radius plus 1 of the owner, measured horizontally, is moved
            // out.
            float minDistance = HivePrefab.radius + 1f;
            if (away.sqrMagnitude < minDistance * minDistance)
            {
                Vector3 direction = aimRay.direction;
                direction.y = 0f;
                // The level aim direction is used, or the owner's forward when looking almost
                // straight up or down.
                direction = direction.sqrMagnitude > 0.001f ? direction.normalized : owner.transform.forward;
                // Starts at the first spot's height and 2 higher, so the ray clears small steps
                // near the owner.
                if (!DropToGround(new Vector3(ownerPos.x, spot.y, ownerPos.z) + direction * minDistance + Vector3.up * 2f, range + 20f, out spot))
                    return false;
            }

            return true;
        }

        private static bool DropToGround(Vector3 point, float maxDrop, out Vector3 ground)
        {
            RaycastHit hit;
            // Casts from 1 above the point, so a point already on the ground still hits it.
            if (RaycastWorld(new Ray(point + Vector3.up, Vector3.down), maxDrop, out hit))
            {
                ground = hit.point;
                return true;
            }

            // Falls back to the point itself, but the result is still reported as a miss.
            ground = point;
            return false;
        }

        // The nearest world hit that is not part of a hive.
        private static bool RaycastWorld(Ray ray, float distance, out RaycastHit nearest)
        {
            int count = Physics.RaycastNonAlloc(ray, hitBuffer, distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            nearest = new RaycastHit();
            float nearestDistance = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hitBuffer[i];
                // The buffer is not sorted by distance, so each hit is compared with the nearest
                // kept so far. Hits on a hive's colliders are skipped.
                if (hit.distance >= nearestDistance || !hit.collider || hit.collider.GetComponentInParent<HiveController>())
                    continue;

                nearestDistance = hit.distance;
                nearest = hit;
            }
            return nearestDistance < float.MaxValue;
        }

        
        /// <summary>
        /// Sets a projectile's ghost prefab directly and clears its ghost address.
        /// </summary>
        internal static void SetProjectileGhost(RoR2.Projectile.ProjectileController controller, GameObject ghost)
        {
            // Does nothing if either argument is missing.
            if (!controller || !ghost)
                return;

            controller.ghostPrefab = ghost;
            controller.ghostPrefabAddress = new AssetReferenceT<GameObject>("");
        }

        /// <summary>
        /// Removes the body's kill rewards and lets friendly projectiles pass its hurt boxes.
        /// </summary>
        internal static void MakeCompanionBody(GameObject body)
        {
            DeathRewards rewards = body.GetComponent<DeathRewards>();
            if (rewards)
                Object.DestroyImmediate(rewards);

            HurtBox[] hurtBoxes = body.GetComponentsInChildren<HurtBox>(true);
            for (int i = 0; i < hurtBoxes.Length; i++)
            {
                // Only hurt boxes linked to a health component are changed.
                if (hurtBoxes[i].healthComponent)
                    hurtBoxes[i].isIgnoredByFriendlyProjectiles = true;
            }
        }

        /// <returns>
        /// Identity when the direction has no horizontal part.
        /// </returns>
        internal static Quaternion FlatRotation(Vector3 direction)
        {
            direction.y = 0f;
            // Faces opposite the level direction. For example, (0, 5, 1) flattens to (0, 0, 1) and
            // faces -z.
            return direction.sqrMagnitude > 0.001f ? Quaternion.LookRotation(-direction) : Quaternion.identity;
        }
    }
}
