/*
 * Clones the Blind Pest body and master three times at load, once per bee role, and gives each
 * clone a name token, a speed, a marker component and follow AI. Each clone then gets either the
 * custom mesh with its saddle or a recolor, and is registered with R2API, so that bodies and
 * masters hold one prefab per role index. At run time the rest of the class serves the swarm:
 * MaxBees sets the cap from the owner's level, NextType picks which role hatches next, LeashRadius
 * widens the follow distance by movement items, and GiveOwnerItems copies the owner's inventory
 * through the CanCopyItem filter. The leash item list and the exclusion set are built on their
 * first call and then kept.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;

namespace Hivekeeper.Modules
{
    /// <summary>
    /// The hive's stock: Blind Pest bodies, recolored, in three roles (worker, nurse, guard) dealt out by configured odds.
    /// </summary>
    internal static class BeeContent
    {
        private const string bodyAddress = "RoR2/DLC1/FlyingVermin/FlyingVerminBody.prefab";
        private const string masterAddress = "RoR2/DLC1/FlyingVermin/FlyingVerminMaster.prefab";
        private const string meshFile = "bee.hkmesh";
        private const string saddleMeshFile = "bee_saddle.hkmesh";
        private const string saddleTextureFile = "bee_saddle.png";

        internal const float modelScale = 0.5f;

        internal const float flightSpeed = 9f;

        internal const float spitDamageCoefficient = 2f;
        internal const float spitBaseDuration = 2f;
        internal const float spitRechargeInterval = 0.3f;

        /// <summary>A bee's spit period at a given attack speed.</summary>
        internal static float SpitCycle(float attackSpeed)
        {
            // Two seconds scaled down by attack speed, plus the recharge interval and one physics
            // step. Attack speed is floored at 0.01, so zero or a negative value cannot divide by
            // zero. At attack speed 2 the cycle is 1 + 0.3 s plus one fixed step.
            return spitBaseDuration / Mathf.Max(attackSpeed, 0.01f) + spitRechargeInterval + Time.fixedDeltaTime;
        }

        /// <summary>
        /// A model-local point for the spit muzzle, turned into a world position through the
        /// model's transform after scaling, so it follows the half-size model.
        /// </summary>
        private static readonly Vector3 spitMuzzlePosition = new Vector3(0f, -0.42f, 1.4f);

        /// <summary>
        /// Indexed by (int)BeeType, so the role values must stay 0 to 2. The slots stay null if
        /// Create stopped early because the Blind Pest prefabs were missing.
        /// </summary>
        internal static readonly GameObject[] bodies = new GameObject[3];
        internal static readonly GameObject[] masters = new GameObject[3];

        /// <summary>True when the bees wear the hive's own .hkmesh (bee.hkmesh); false: the recolored Blind Pest model.</summary>
        internal static bool usesCustomModel = true;

        /// <summary>
        /// Handed to every ApplySkinnedMesh call, so the three variants share one cache.
        /// </summary>
        private static readonly Dictionary<string, Mesh> meshCache = new Dictionary<string, Mesh>();

        /// <summary>Items whose stacks on the hive widen the swarm's leash (LeashRadius).</summary>
        private static readonly string[] movementItemNames =
        {
            "Hoof", "SprintBonus", "Feather", "JumpBoost", "SprintOutOfCombat",
            "AttackSpeedAndMoveSpeed", "MoveSpeedOnKill", "SpeedBoostPickup", "SpeedOnPickup"
        };

        /// <summary>Marks a bee body: its role and its spit damage factor.</summary>
        public class HiveBee : HiveMinion
        {
            public BeeType type;
            internal float spitDamageFactor = 1f;
        }

        /// <summary>
        /// Runs once at load. It reads the custom mesh only when the setting allows it and the file
        /// exists, then builds the worker, nurse and guard from the same sources and mesh. If
        /// either vanilla prefab is missing it logs and returns, and no bee prefabs are made.
        /// </summary>
        internal static void Create()
        {
            GameObject sourceBody = Assets.LoadVanilla<GameObject>(bodyAddress);
            GameObject sourceMaster = Assets.LoadVanilla<GameObject>(masterAddress);
            if (!sourceBody || !sourceMaster)
            {
                HivekeeperPlugin.Log.LogError("Blind Pest not found: the hive cannot hatch bees");
                return;
            }
            MeshFile mesh = Settings.useCustomModels.Value && Assets.Exists(meshFile) ? Assets.LoadMesh(meshFile) : null;
            CreateVariant(BeeType.Worker, "Worker", Recolor.honey, mesh, sourceBody, sourceMaster);
            CreateVariant(BeeType.Nurse, "Nurse", Recolor.nurse, mesh, sourceBody, sourceMaster);
            CreateVariant(BeeType.Guard, "Guard", Recolor.guard, mesh, sourceBody, sourceMaster);
        }

        /// <summary>Copies the owner's items onto a bee, filtered by CanCopyItem.</summary>
        internal static void GiveOwnerItems(CharacterMaster minion, Inventory source, bool enabled)
        {
            // Does nothing when copying is switched off or when the bee, its inventory or the
            // source is missing. Each item index then passes through CanCopyItem.
            if (!enabled) return;
            if (minion && minion.inventory && source)
                minion.inventory.AddItemsFrom(source, CanCopyItem);
        }

        private static void CreateVariant(BeeType type, string name, Recolor recolor, MeshFile mesh, GameObject sourceBody, GameObject sourceMaster)
        {
            // A new prefab named per role, e.g. Worker gives HivekeeperWorkerBeeBody; the source
            // body is not modified.
            GameObject body = PrefabAPI.InstantiateClone(sourceBody, "Hivekeeper" + name + "BeeBody");

            // Every expansion requirement component the source carries is removed from the clone.
            foreach (RoR2.ExpansionManagement.ExpansionRequirementComponent requirement in body.GetComponents<RoR2.ExpansionManagement.ExpansionRequirementComponent>())
                UnityEngine.Object.DestroyImmediate(requirement);

            InteractionDriver vanillaDriver = body.GetComponent<InteractionDriver>();
            if (vanillaDriver) UnityEngine.Object.DestroyImmediate(vanillaDriver);
            RoR2.Networking.CharacterNetworkTransform net = body.GetComponent<RoR2.Networking.CharacterNetworkTransform>();
            if (net)
            {
                net.positionTransmitInterval = 0.15f;
                net.interpolationFactor = 2f;
            }

            CharacterBody characterBody = body.GetComponent<CharacterBody>();
            characterBody.baseMoveSpeed = flightSpeed;
            // The name token is built per role in upper case, e.g. Nurse gives
            // HIVEKEEPER_BEE_NURSE_NAME.
            characterBody.baseNameToken = "HIVEKEEPER_BEE_" + name.ToUpperInvariant() + "_NAME";
            // The portrait is swapped for a recolored texture only when the source has one.
            if (characterBody.portraitIcon) characterBody.portraitIcon = recolor.ShiftTexture(characterBody.portraitIcon);

            // FindBee and CanRide look for this HiveBee marker to tell bees from other minions.
            body.AddComponent<HiveBee>().type = type;

            ModelUtil.MakeCompanionBody(body);

            // The model shrinks BEFORE BeeMount records its rest pose.
            ModelLocator locator = body.GetComponent<ModelLocator>();
            Transform modelTransform = locator ? locator.modelTransform : null;
            // Halves the model (modelScale 0.5); BeeRide.BeeModelScale reads the result back from
            // lossyScale.
            if (modelTransform) modelTransform.localScale *= modelScale;
            // AddTo returns null when the model lacks the body bone; such a bee still spawns but
            // never gets a saddle.
            BeeMount mount = modelTransform ? BeeMount.AddTo(modelTransform.gameObject) : null;

            // Falls back to tinting the stock model when there is no model, no mesh, or the custom
            // look fails. One failing role is enough to clear usesCustomModel for the whole swarm,
            // since nothing sets it back to true.
            if (modelTransform == null || mesh == null
                || !ApplyCustomLook(modelTransform.gameObject, mesh, name, mount))
            {
                recolor.TintCharacter(body);
                usesCustomModel = false;
            }

            GameObject master = PrefabAPI.InstantiateClone(sourceMaster, "Hivekeeper" + name + "BeeMaster");
            CharacterMaster characterMaster = master.GetComponent<CharacterMaster>();
            characterMaster.bodyPrefab = body;
            characterMaster.hideAllyCard = !Settings.showBeeCards.Value;

            bool worker = type == BeeType.Worker;
            // Only the worker passes true in the second and fourth arguments; the distances 16 and
            // 2.5 are the same for every role.
            AIUtil.SetupFollowDrivers(master, worker, false, worker, 16f, 2.5f);

            // BeeBrain on the master carries the same role as HiveBee on the body.
            master.AddComponent<BeeBrain>().type = type;

            BaseAI baseAi = master.GetComponent<BaseAI>();
            if (baseAi) baseAi.shouldMissFirstOffScreenShot = false;

            // Both prefabs are registered through R2API's ContentAddition before they are stored
            // by role.
            ContentAddition.AddBody(body);
            ContentAddition.AddMaster(master);

            bodies[(int)type] = body;
            masters[(int)type] = master;
        }

        /// <summary>
        /// Puts the custom mesh and the role's texture on the bee model, with a skin, the muzzle and the saddle.
        /// False when the texture is missing or the mesh does not fit.
        /// </summary>
        private static bool ApplyCustomLook(GameObject model, MeshFile mesh, string name, BeeMount mount)
        {
            // The texture is chosen per role, e.g. Guard gives bee_guard.png. A missing texture
            // returns false, so the caller tints the stock model instead.
            string textureFile = "bee_" + name.ToLowerInvariant() + ".png";
            if (!Assets.Exists(textureFile)) return false;
            Material[] materials = CustomModel.CreateMaterials(CustomModel.TemplateMaterial(), "HivekeeperBee" + name, textureFile);
            CustomModel.SkinnedResult result = CustomModel.ApplySkinnedMesh(model, mesh, "HivekeeperBee", materials, meshCache);
            // A null result from ApplySkinnedMesh also sends the caller to the recolor fallback.
            if (result == null) return false;
            CustomModel.CreateSkin(model, "skinHivekeeperBee" + name, "DEFAULT_SKIN", null, result);

            // The spit leaves from the custom model's front: the muzzle moves there.
            ChildLocator childLocator = model.GetComponent<ChildLocator>();
            Transform muzzle = childLocator ? childLocator.FindChild("MuzzleMouth") : null;
            if (muzzle) muzzle.position = model.transform.TransformPoint(spitMuzzlePosition);

            // Only a bee with a mount gets a saddle, because BeeMount is what shows it.
            if (mount) mount.saddle = AddSaddle(model);
            return true;
        }

        /// <summary>
        /// The saddle on the bee's body bone, hidden until BeeMount shows it. Returns null when the files or the bone
        /// are missing or the mesh is not a static model.
        /// </summary>
        private static GameObject AddSaddle(GameObject model)
        {
            // Missing files give no saddle and no warning; only a mesh that is not static is
            // logged.
            if (!SaddleFilesExist) return null;
            Transform bone = model.transform.Find(BeeMount.bodyBonePath);
            MeshFile saddle = Assets.LoadMesh(saddleMeshFile);
            // The saddle materials are built on the first call and shared by all three variants.
            if (saddleMaterials == null)
                saddleMaterials = CustomModel.CreateMaterials(CustomModel.TemplateMaterial(), "HivekeeperSaddle", saddleTextureFile);
            if (!bone || saddle == null || saddleMaterials == null) return null;
            GameObject root = new GameObject("HivekeeperSaddle");
            // The saddle is first attached with worldPositionStays false, so it sits at the
            // model's origin. It is then reparented to the bone keeping that world pose, so its
            // offset from the bone comes from the model's rest position.
            root.transform.SetParent(model.transform, false);
            root.transform.SetParent(bone, true);
            if (!CustomModel.AddStaticMesh(root.transform, saddle, "HivekeeperSaddle", saddleMaterials))
            {
                // A failed mesh leaves no empty object behind on the prefab.
                UnityEngine.Object.DestroyImmediate(root);
                HivekeeperPlugin.Log.LogWarning("bee_saddle.hkmesh is not a static model: the bees get no saddle");
                return null;
            }
            root.SetActive(false); // shown only by mount
            return root;
        }

        private static Material[] saddleMaterials;

        internal static bool SaddleFilesExist => Assets.Exists(saddleMeshFile) && Assets.Exists(saddleTextureFile);

        /// <summary>How many bee prefabs carry a mount and a saddle.</summary>
        internal static void CountMounts(out int mounts, out int saddles)
        {
            // Counts only non-null prefabs whose model carries a BeeMount; saddles are counted
            // only on those prefabs.
            mounts = 0;
            saddles = 0;
            foreach (GameObject prefab in bodies)
            {
                ModelLocator locator = prefab ? prefab.GetComponent<ModelLocator>() : null;
                BeeMount mount = locator && locator.modelTransform ? locator.modelTransform.GetComponent<BeeMount>() : null;
                if (!mount) continue;
                mounts++;
                if (mount.saddle) saddles++;
            }
        }

        /// <summary>The swarm cap grows with the hive's level.</summary>
        internal static int MaxBees(CharacterMaster ownerMaster, CharacterBody ownerBody)
        {
            float level;
            if (ownerBody)
            {
                level = ownerBody.level;
            }
            else
            {
                // Without a body, the level comes from the team level plus LevelBonus stacks, so
                // ownerMaster must then be non-null. With no TeamManager the level starts at 1.
                level = TeamManager.instance ? TeamManager.instance.GetTeamLevel(ownerMaster.teamIndex) : 1f;
                ItemDef levelBonus = RoR2Content.Items.LevelBonus;
                if (ownerMaster.inventory && levelBonus) level += ownerMaster.inventory.GetItemCountEffective(levelBonus.itemIndex);
            }
            // Every levelsPerExtraBee levels past the first adds one bee. E.g. level 7 with 3 per
            // bee gives (7 − 1) / 3 = 2, so a base of 2 yields 4, which is then clamped between 0
            // and maxBeesCap. A level below 1 or a setting below 1 counts as 1.
            int levels = (Mathf.Max(1, Mathf.FloorToInt(level)) - 1) / Mathf.Max(1, Settings.levelsPerExtraBee.Value);
            return Mathf.Clamp(Settings.baseMaxBees.Value + levels, 0, Settings.maxBeesCap.Value);
        }

        /// <summary>
        /// The movement items widen the swarm's leash. Resolved once.
        /// </summary>
        private static ItemIndex[] movementItems;

        internal static float LeashRadius(Inventory inventory)
        {
            // Built on the first call; names the catalog does not know are dropped without a
            // warning.
            if (movementItems == null)
            {
                List<ItemIndex> found = new List<ItemIndex>();
                foreach (string name in movementItemNames)
                {
                    ItemIndex index = ItemCatalog.FindItemIndex(name);
                    if (index != ItemIndex.None) found.Add(index);
                }
                movementItems = found.ToArray();
            }
            int count = 0;
            if (inventory) foreach (ItemIndex index in movementItems) count += inventory.GetItemCount(index);
            // Counts raw stacks of every movement item; e.g. a base of 30 with 2 per item and 3
            // stacks gives 36. A null inventory gives the base radius.
            return Settings.leashRadius.Value + count * Settings.leashPerMovementItem.Value;
        }

        /// <summary>
        /// Items named in the config that bees never copy; resolved on first use.
        /// </summary>
        private static HashSet<ItemIndex> excludedItems;

        internal static bool CanCopyItem(ItemIndex index)
        {
            // Every outcome adds to one of the two Perf counters, so each call counts as one kind
            // either skipped or copied.
            ItemDef item = ItemCatalog.GetItemDef(index);
            if (!item)
            {
                Perf.itemKindsSkipped++;
                return false;
            }
            // The tag checks run before the config list, so tagged items are rejected without it
            // ever being parsed.
            if (item.ContainsTag(ItemTag.CannotCopy) || item.ContainsTag(ItemTag.OnKillEffect)
                || item.ContainsTag(ItemTag.BrotherBlacklist)
                || (item.ContainsTag(ItemTag.AIBlacklist)))
            {
                Perf.itemKindsSkipped++;
                return false;
            }
            if (excludedItems == null)
            {
                excludedItems = new HashSet<ItemIndex>();
                // The setting is a comma list, and a null setting counts as empty. Blank entries
                // are skipped, and unknown names are logged once, when the set is built. Later
                // changes to the setting are not read again.
                foreach (string name in (Settings.beeExcludedItems.Value ?? "").Split(','))
                {
                    string trimmed = name.Trim();
                    if (trimmed.Length == 0) continue;
                    ItemIndex named = ItemCatalog.FindItemIndex(trimmed);
                    if (named != ItemIndex.None) excludedItems.Add(named);
                    else HivekeeperPlugin.Log.LogWarning("Config 'Items bees never copy': no item named '" + trimmed + "'");
                }
            }
            if (excludedItems.Contains(index))
            {
                Perf.itemKindsSkipped++;
                return false;
            }
            Perf.itemKindsCopied++;
            return true;
        }

        /// <summary>Picked per spawn: the role furthest below its configured share of the swarm.</summary>
        internal static BeeType NextType(int[] living, int swarmSize)
        {
            float[] weights =
            {
                Mathf.Max(0f, Settings.workerChance.Value),
                Mathf.Max(0f, Settings.nurseChance.Value),
                Mathf.Max(0f, Settings.guardChance.Value)
            };
            float totalWeight = weights[0] + weights[1] + weights[2];
            // If every weight is zero or negative, the pick falls back to Worker.
            if (totalWeight <= 0f) return BeeType.Worker;
            BeeType pick = BeeType.Worker;
            float deficit = float.MinValue;
            for (int i = 0; i < weights.Length; i++)
            {
                // A role with weight zero is never picked, however short of it the swarm is.
                if (weights[i] <= 0f) continue;
                // This role's share of swarmSize minus the living count. E.g. weights 2, 1, 1 with
                // swarm 8 and living 3, 2, 2 give 1, 0, 0, so a worker hatches.
                float wanted = weights[i] / totalWeight * swarmSize - living[i];
                // The 0.0001 margin means an exact tie keeps the earlier role.
                if (wanted > deficit + 0.0001f) { deficit = wanted; pick = (BeeType)i; }
            }
            return pick;
        }
    }
}
