/*
 * Builds the survivor at load: it clones the source body and lobby display prefabs, then sets the
 * stats, state machines, look and skills on the body clone in a fixed order, adds the behaviour
 * components, and registers a monster master and the survivor entry. Create stops early if either
 * source prefab fails to load, leaving bodyPrefab null and nothing registered. SetupLook picks
 * either the custom skinned mesh or a recoloured skin, records the choice in usesCustomModel, and
 * gives the display the same look so the lobby matches the game. The static fields keep the built
 * prefabs and flags for other code to read after Create.
 */
using EntityStates;
using Hivekeeper.SkillStates;
using R2API;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Hivekeeper.Modules {
  internal static class HivekeeperSurvivor {
    internal const string bodyName = "HivekeeperBody";

    internal static GameObject bodyPrefab;
    internal static GameObject displayPrefab;
    internal static GameObject monsterMaster;
    internal static SurvivorDef survivorDef;
    internal static bool usesCustomModel;

    //  whether the cape and tail physics was switched off (decided at load)
    internal static bool capePhysicsOff;

    const string sourceBodyAddress = "RoR2/Base/Mage/MageBody.prefab";
    const string sourceDisplayAddress = "RoR2/Base/Mage/MageDisplay.prefab";
    const string sourceMasterAddress = "RoR2/Base/Mage/MageMonsterMaster.prefab";
    const string crosshairAddress = "RoR2/Base/UI/StandardCrosshair.prefab";
    const string footstepDustAddress = "RoR2/Base/Common/VFX/GenericFootstepDust.prefab";

    //  the clone's model local y that puts the common root at the ground level;
    //  the display prefab sits higher (it's fit to the lobby pedestal)
    const float bodyModelGroundY = -0.216f;
    const float displayModelGroundY = 0.153f;

    internal const string hiveMachineName = "Hive";

    const string hurtboxName = "TemporaryHurtbox";
    /// <summary>
    /// Local y of the hurtbox; it is set only when the custom model is used and grounded legs are
    /// enabled.
    /// </summary>
    const float groundedHurtboxY = 0.92f;

    //  own model files (CustomModel.cs); the mesh and texture files must exist
    const string meshFile = "hivekeeper.hkmesh";
    const string textureFile = "hivekeeper.png";
    const string portraitFile = "portrait.png";
    const string skinName = "skinHivekeeperDefault";
    const string meshPrefix = "HivekeeperMesh";

    /// <summary>
    /// Per-level values are added for each level above the first; for example, health at level 3 is
    /// 130 + 2 × 39 = 208.
    /// </summary>
    const float baseMaxHealth = 130;
    const float levelMaxHealth = 39;
    const float baseRegen = 1;
    const float levelRegen = 0.2f;
    const float baseDamage = 12;
    const float levelDamage = 2.4f;
    const float baseMoveSpeed = 7;
    const float baseArmor = 10;

    internal static void Create() {
      //  build-time switch, read once
      GroundedLegs.groundEnabled = Settings.groundedLegs.Value;
      GameObject sourceBody = Assets.LoadVanilla<GameObject>(sourceBodyAddress);
      GameObject sourceDisplay = Assets.LoadVanilla<GameObject>(sourceDisplayAddress);
      // Both sources are needed, because the body and its lobby display are built together.
      if (!sourceBody || !sourceDisplay) {
        HivekeeperPlugin.Log.LogError("Artificer body not found: the Hivekeeper cannot be created");
        return;
      }

      // The body is cloned as a network-registered prefab; the display is only shown in the lobby
      // and isn't registered.
      bodyPrefab = PrefabAPI.InstantiateClone(sourceBody, bodyName, true);
      displayPrefab = PrefabAPI.InstantiateClone(sourceDisplay, "HivekeeperDisplay", false);

      // Skills are set up after the state machines, so the "Hive" machine that the hive and smoker
      // skills name already exists on the prefab.
      SetupBody();
      SetupStateMachines();
      SetupLook();
      HivekeeperSkills.Setup(bodyPrefab);
      bodyPrefab.AddComponent<SelfCheck>();
      bodyPrefab.AddComponent<BeeCatchTracker>();
      bodyPrefab.AddComponent<SmokerSwitch>();

      // The master needs bodyPrefab already built; the survivor is registered last, once the body
      // is complete.
      CreateMonsterMaster();
      RegisterSurvivor();
    }

    //  the body: own stats and identity; the skin is applied by SetupLook
    static void SetupBody() {
      CharacterBody body = bodyPrefab.GetComponent<CharacterBody>();
      body.baseNameToken = "HIVEKEEPER_BODY_NAME";
      body.subtitleNameToken = "HIVEKEEPER_BODY_SUBTITLE";
      body.bodyColor = HiveContent.hiveColor;
      body.baseMaxHealth = baseMaxHealth;
      body.levelMaxHealth = levelMaxHealth;
      body.baseRegen = baseRegen;
      body.levelRegen = levelRegen;
      body.baseDamage = baseDamage;
      body.levelDamage = levelDamage;
      body.baseMoveSpeed = baseMoveSpeed;
      body.baseArmor = baseArmor;

      //  own portrait (Assets.cs); the recolor is the fallback for a missing file
      Texture2D portrait = Assets.Exists(portraitFile) ? Assets.LoadTexture(portraitFile, false) : null;
      if (portrait) {
        body.portraitIcon = portrait;
      } else if (body.portraitIcon) {
        // The source portrait is recoloured only when the clone has one; otherwise the portrait
        // stays empty.
        body.portraitIcon = Recolor.honey.ShiftTexture(body.portraitIcon);
      }

      GameObject crosshair = Assets.LoadVanilla<GameObject>(crosshairAddress);
      if (crosshair) {
        // If the crosshair fails to load, the clone keeps its inherited crosshair.
        body._defaultCrosshairPrefab = crosshair;
      }

      //  where the bee holds the Hivekeeper astride: an empty object on the model base
      ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
      Transform modelRoot = modelLocator ? modelLocator.modelBaseTransform : null;
      if (modelRoot) {
        // An empty object with no components, parented with worldPositionStays false so it sits at
        // the model base's origin.
        GameObject seat = new GameObject("HivekeeperBeeSeat");
        seat.transform.SetParent(modelRoot, false);
      } else {
        HivekeeperPlugin.Log.LogWarning("The Artificer body has no ModelBase: the Hivekeeper cannot ride bees");
      }
    }

    //  "Body": its main state becomes HivekeeperCharacterMain; "Hive": an added machine, idle by default
    static void SetupStateMachines() {
      ContentAddition.AddEntityState(typeof(HivekeeperCharacterMain), out _);
      EntityStateMachine mainMachine = EntityStateMachine.FindByCustomName(bodyPrefab, "Body");
      if (mainMachine) {
        // The main state is the state the body machine falls back to once other states end.
        mainMachine.mainStateType = new SerializableEntityStateType(typeof(HivekeeperCharacterMain));
      } else {
        HivekeeperPlugin.Log.LogWarning("The Artificer body has no 'Body' state machine: the Hivekeeper keeps her main state");
      }

      ContentAddition.AddEntityState(typeof(RideBee), out _);
      ContentAddition.AddEntityState(typeof(BeeRidden), out _);
      // Both the initial and main states are Idle, so the machine does nothing until a skill
      // activates a state on it.
      EntityStateMachine hiveMachine = bodyPrefab.AddComponent<EntityStateMachine>();
      hiveMachine.customName = hiveMachineName;
      hiveMachine.initialStateType = new SerializableEntityStateType(typeof(EntityStates.Idle));
      hiveMachine.mainStateType = new SerializableEntityStateType(typeof(EntityStates.Idle));

      //  register the state machine with the network state machine so it is synchronized
      NetworkStateMachine networkStateMachine = bodyPrefab.GetComponent<NetworkStateMachine>();
      if (networkStateMachine) {
        // Appended at the end, so the indices of the existing machines in the array don't shift.
        networkStateMachine.stateMachines = Append(networkStateMachine.stateMachines, hiveMachine);
      }

      //  hive states drop to idle on hurt and on death
      SetStateOnHurt setStateOnHurt = bodyPrefab.GetComponent<SetStateOnHurt>();
      if (setStateOnHurt) {
        setStateOnHurt.idleStateMachine = Append(setStateOnHurt.idleStateMachine, hiveMachine);
      }
      CharacterDeathBehavior deathBehavior = bodyPrefab.GetComponent<CharacterDeathBehavior>();
      if (deathBehavior) {
        deathBehavior.idleStateMachine = Append(deathBehavior.idleStateMachine, hiveMachine);
      }
    }

    /// <summary>
    /// Builds a new array from the old one plus the new machine; null counts as empty, so null
    /// gives a one-element array, and duplicates aren't checked.
    /// </summary>
    static EntityStateMachine[] Append(EntityStateMachine[] machines, EntityStateMachine machine) {
      List<EntityStateMachine> list = new List<EntityStateMachine>();
      if (machines != null) {
        list.AddRange(machines);
      }
      list.Add(machine);
      return list.ToArray();
    }

    //  the look: the Hivekeeper's own skin over the Artificer model, recolored fallback otherwise
    static void SetupLook() {
      ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
      // Without a model, SetupLook returns before any skin is built, so the body keeps the source
      // look.
      GameObject model = modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.gameObject : null;
      if (!model) {
        HivekeeperPlugin.Log.LogError("The Artificer body has no model: the Hivekeeper keeps her look");
        return;
      }

      //  the display clone's pending prefab instantiations are cleared
      ModelSkinController displayController = displayPrefab.GetComponentInChildren<ModelSkinController>(true);
      GameObject displayModel = displayController ? displayController.gameObject : null;
      if (displayController) {
        displayController.prefabInstantiationDatas = new ModelSkinController.AsyncPrefabInstantiationData[0];
      }

      // The body skin and the display skin share one name token and one icon.
      const string nameToken = "HIVEKEEPER_SKIN_DEFAULT_NAME";
      //  the skin icon
      Sprite icon = CustomModel.CreateSkinIcon(
          new Color(0.93f, 0.89f, 0.78f),
          new Color(0.95f, 0.66f, 0.11f),
          new Color(0.17f, 0.11f, 0.07f),
          new Color(0.79f, 0.64f, 0.36f));

      //  own model when the files are there; a bad file falls back to a recolored Artificer here
      MeshFile meshFileAsset = null;
      Material[] materials = null;
      // The same mesh file, materials and dictionary are passed to the body call here and to the
      // display call below.
      Dictionary<string, Mesh> sharedMeshes = new Dictionary<string, Mesh>();
      CustomModel.SkinnedResult own = null;
      SkinDef skin = null;
      // The custom path needs the config switch on and both the mesh and texture files present;
      // only then is the mesh loaded.
      if (Settings.useCustomModels.Value && Assets.Exists(meshFile) && Assets.Exists(textureFile)) {
        meshFileAsset = Assets.LoadMesh(meshFile);
        materials = CustomModel.CreateMaterials(CustomModel.TemplateMaterial(), "Hivekeeper", textureFile);
        own = CustomModel.ApplySkinnedMesh(model, meshFileAsset, meshPrefix, materials, sharedMeshes);
        // A null result means the mesh couldn't be applied; the skin then comes from the recolour
        // below.
        if (own != null) {
          skin = CustomModel.CreateSkin(model, skinName, nameToken, icon, own);
        }
      }
      usesCustomModel = own != null;
      if (own == null) {
        //  vanilla body model, wearing the Hivekeeper's recolored skin
        skin = CustomModel.CreateRecoloredSkin(model, skinName, nameToken, icon, Recolor.honey);
        if (!skin) {
          HivekeeperPlugin.Log.LogWarning("Could not build a skin: the Hivekeeper keeps the Artificer's look");
        }
      }

      if (own != null) {
        // Grounded legs and disabled cape physics apply only to the custom model; the body gets
        // footstep dust, but the display call below passes none.
        GroundedLegs.AddTo(model, bodyModelGroundY, true, Assets.LoadVanilla<GameObject>(footstepDustAddress));
        DisableCapePhysics(model);
        //  the hurtbox follows the feet
        if (GroundedLegs.groundEnabled) {
          // Transform.Find with a plain name looks only at the model's direct children.
          Transform hurtbox = model.transform.Find(hurtboxName);
          if (hurtbox) {
            // Only the height changes; x and z keep their inherited values.
            hurtbox.localPosition = new Vector3(hurtbox.localPosition.x,
                groundedHurtboxY, hurtbox.localPosition.z);
          } else {
            HivekeeperPlugin.Log.LogWarning("TemporaryHurtbox not found: the Hivekeeper's hitbox stays at the Artificer's floating height");
          }
        }
      }

      //  the display model gets the same look, detached from the body
      if (displayModel) {
        CharacterModel displayCharacterModel = displayModel.GetComponent<CharacterModel>();
        if (displayCharacterModel) {
          displayCharacterModel.body = null;
        }
        // The display gets the custom mesh only when the body got both the mesh and a skin;
        // otherwise it gets its own recoloured skin under a separate name.
        CustomModel.SkinnedResult ownDisplay = own != null && skin
            ? CustomModel.ApplySkinnedMesh(displayModel, meshFileAsset, meshPrefix, materials, sharedMeshes) : null;
        if (ownDisplay != null) {
          CustomModel.UseSkin(displayModel, skin, ownDisplay);
          //  the display copies the body's leg pose
          GroundedLegs.CopyLegPose(model, displayModel);
          GroundedLegs.AddTo(displayModel, displayModelGroundY, false, null);
          DisableCapePhysics(displayModel);
        } else {
          CustomModel.CreateRecoloredSkin(displayModel, "skinHivekeeperDefaultDisplay", nameToken, icon, Recolor.honey);
        }
      }

      //  the loadout pedestal controller of the display: prefab, skill and skin responses
      CharacterSelectSurvivorPreviewDisplayController previewDisplayController = displayPrefab
          .GetComponentInChildren<CharacterSelectSurvivorPreviewDisplayController>(true);
      if (previewDisplayController) {
        previewDisplayController.bodyPrefab = bodyPrefab;
        // Empty arrays leave the pedestal with no responses to skill or skin changes, so none of
        // the source's responses run.
        previewDisplayController.skillChangeResponses = new CharacterSelectSurvivorPreviewDisplayController.SkillChangeResponse[0];
        previewDisplayController.skinChangeResponses = new CharacterSelectSurvivorPreviewDisplayController.SkinChangeResponse[0];
      }

      ChildLocator childLocator = model.GetComponent<ChildLocator>();
      Transform jetOn = childLocator ? childLocator.FindChild("JetOn") : null;
      if (jetOn) {
        // Only the body model's JetOn child is recoloured here; the display model's copy isn't
        // touched.
        Recolor.honey.ShiftHierarchy(jetOn.gameObject);
      }
    }

    static void DisableCapePhysics(GameObject model) {
      // Only components on the model object itself are found, not on its children; the flag
      // becomes true once any bone is found, and nothing resets it.
      foreach (DynamicBone bone in model.GetComponents<DynamicBone>()) {
        bone.enabled = false;
        capePhysicsOff = true;
      }
    }

    //  the monster master, driving the Hivekeeper's body
    static void CreateMonsterMaster() {
      GameObject sourceMaster = Assets.LoadVanilla<GameObject>(sourceMasterAddress);
      // Without the source master, monsterMaster stays null and the survivor is still registered.
      if (!sourceMaster) {
        return;
      }
      monsterMaster = PrefabAPI.InstantiateClone(sourceMaster, "HivekeeperMonsterMaster", true);
      // The cloned master is expected to carry a CharacterMaster; there is no null check.
      monsterMaster.GetComponent<CharacterMaster>().bodyPrefab = bodyPrefab;
      ContentAddition.AddMaster(monsterMaster);
    }

    //  the survivor entry itself
    static void RegisterSurvivor() {
      survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
      survivorDef.name = "Hivekeeper";
      survivorDef.cachedName = "Hivekeeper";
      survivorDef.bodyPrefab = bodyPrefab;
      survivorDef.displayPrefab = displayPrefab;
      survivorDef.primaryColor = HiveContent.hiveColor;
      survivorDef.displayNameToken = "HIVEKEEPER_BODY_NAME";
      survivorDef.descriptionToken = "HIVEKEEPER_BODY_DESCRIPTION";
      survivorDef.outroFlavorToken = "HIVEKEEPER_BODY_OUTRO_FLAVOR";
      survivorDef.mainEndingEscapeFailureFlavorToken = "HIVEKEEPER_BODY_OUTRO_FAILURE";
      // Sets where the survivor appears in the lobby order.
      survivorDef.desiredSortPosition = 102;

      // The body is added before the survivor entry that refers to it.
      ContentAddition.AddBody(bodyPrefab);
      ContentAddition.AddSurvivorDef(survivorDef);
    }
  }
}
