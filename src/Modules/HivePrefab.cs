/*
 * Builds the networked hive prefab at load. An empty root with a NetworkIdentity gets a "Model"
 * child holding either the custom static mesh or visuals copied from a vanilla model, plus a
 * capsule collider sized from the configured height and the fitted footprint. Cloning turns the
 * root into a registered network prefab; the temporary root is then destroyed, and ownership and
 * hive components are added to the clone. A recoloured placement indicator is built separately,
 * and the height, radius and prefabs stay in static fields for other code.
 */
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Hivekeeper.Modules {
  internal static class HivePrefab {
    //  own hive model (CustomModel.cs); falls back to a copy of the vanilla one
    const string meshFile = "hive.hkmesh";
    const string textureFile = "hive.png";
    const string fallbackModelAddress = "RoR2/DLC2/habitat/Assets/BHHive.prefab";
    const string indicatorAddress = "RoR2/Base/Huntress/HuntressArrowRainIndicator.prefab";
    /// <summary>
    /// Share of the height by which the custom model is lowered; for example, a height of 2 sinks
    /// it by 0.06.
    /// </summary>
    const float sinkFraction = 0.03f;

    internal static GameObject prefab;
    internal static GameObject indicatorPrefab;
    internal static float height;
    internal static float radius;
    internal static bool usesCustomModel;

    internal static void Create() {
      // Read once here; later config changes don't resize the built prefab.
      height = Settings.hiveHeight.Value;

      //  the collider and network identity sit on the root
      GameObject root = new GameObject("HivekeeperHive");
      root.AddComponent<NetworkIdentity>();

      //  a model child
      GameObject model = new GameObject("Model");
      model.transform.SetParent(root.transform, false);
      usesCustomModel = AddCustomModel(model.transform);
      if (!usesCustomModel) {
        AddVanillaModel(model.transform);
      }
      //  the footprint: 80% of the fitted size, between 0.5 and half the height
      radius = Mathf.Clamp(ModelUtil.FitToHeight(model.transform, height) * 0.8f, 0.5f, height * 0.5f);
      if (usesCustomModel) {
        //  the bottom of the solid geometry may not be at y = 0: the model settles on the floor
        model.transform.localPosition += Vector3.down * (sinkFraction * height);
      }

      AddCollider(root);

      // Cloning registers the prefab for the network; the temporary root is then destroyed, and
      // the components added afterwards exist only on the prefab.
      prefab = PrefabAPI.InstantiateClone(root, "HivekeeperHive", true);
      Object.DestroyImmediate(root);
      prefab.AddComponent<GenericOwnership>();
      prefab.AddComponent<HiveController>();
      CreateIndicator();
    }

    static bool AddCustomModel(Transform parent) {
      if (!Settings.useCustomModels.Value || !Assets.Exists(meshFile) || !Assets.Exists(textureFile)) {
        return false;
      }
      MeshFile mesh = Assets.LoadMesh(meshFile);
      Material[] materials = CustomModel.CreateMaterials(CustomModel.TemplateMaterial(), "HivekeeperHive", textureFile);
      // A false result makes Create fall back to the vanilla model.
      return CustomModel.AddStaticMesh(parent, mesh, "HivekeeperHive", materials);
    }

    static void AddVanillaModel(Transform parent) {
      GameObject source = Assets.LoadVanilla<GameObject>(fallbackModelAddress);
      // A missing source or zero copied visuals leaves the model empty; the prefab is still built
      // with its collider.
      if (!source || ModelUtil.CopyVisuals(source.transform, parent) == 0) {
        HivekeeperPlugin.Log.LogWarning("No hive model available: the hive will be invisible (but still works)");
      }
    }

    static void AddCollider(GameObject root) {
      // Placed on the world layer, so the hive collides as world geometry.
      root.layer = LayerIndex.world.intVal;
      CapsuleCollider capsule = root.AddComponent<CapsuleCollider>();
      capsule.direction = 1;  //  Y
      capsule.height = height;
      capsule.radius = radius;
      // With the centre at half the height, the capsule spans y = 0 to the full height, so its
      // base sits at the root's origin.
      capsule.center = new Vector3(0, height * 0.5f, 0);
    }

    //  the placement indicator, cloned from the Huntress's arrow rain indicator
    static void CreateIndicator() {
      GameObject source = Assets.LoadVanilla<GameObject>(indicatorAddress);
      if (!source) {
        return;
      }
      indicatorPrefab = PrefabAPI.InstantiateClone(source, "HivekeeperHiveIndicator", false);
      //  the clone's effect manager helpers are removed
      foreach (EffectManagerHelper helper in indicatorPrefab.GetComponentsInChildren<EffectManagerHelper>(true)) {
        // Removed from the clone at once, before the recolour walks its hierarchy.
        Object.DestroyImmediate(helper);
      }
      Recolor.honey.ShiftHierarchy(indicatorPrefab);
    }
  }
}
