/*
 * Builds the survivor's skill definitions and puts them on the cloned body prefab. Setup first
 * removes the GenericSkill components the clone inherited, fills in the passive skill, then gives
 * each of the four slots its own single-variant SkillFamily through CreateSlot. Every SkillDef is
 * made by NewSkill, which registers the activation state and sets shared defaults that each Create
 * method then overrides, and goes through Register, which adds it to the content system and to the
 * shared skills list. The dismount and smoker skills are registered but put in no slot; they are
 * kept only in static fields. HiveSkillDef adds riding and lockout-buff checks to the readiness
 * test of the utility skill.
 */
using EntityStates;
using Hivekeeper.SkillStates;
using R2API;
using RoR2;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Hivekeeper.Modules {
  internal static class HivekeeperSkills {
    /// <summary>
    /// State machine that most skills run on; the hive and smoker skills use "Hive" instead, the
    /// machine HivekeeperSurvivor.SetupStateMachines adds to the body.
    /// </summary>
    const string weaponMachine = "Weapon";

    /// <summary>
    /// Built lazily the first time an icon file is missing, then reused for every later miss, so
    /// HasOwnIcon can tell it apart by reference.
    /// </summary>
    static Sprite fallbackIcon;

    /// <summary>
    /// Every SkillDef passed through Register, in creation order: primary, secondary, utility,
    /// special, dismount, smoker.
    /// </summary>
    internal static readonly List<SkillDef> skills = new List<SkillDef>();

    internal static SkillDef dismountSkill;

    internal static SkillDef whipSkill;

    internal static SkillDef smokerSkill;

    //  replaces the Artificer's skills, which came with the cloned prefab
    internal static void Setup(GameObject bodyPrefab) {
      //  the clone carries over the Artificer's GenericSkill components
      foreach (GenericSkill generic in bodyPrefab.GetComponents<GenericSkill>()) {
        // DestroyImmediate removes the components at once, so the old slots are already gone when
        // CreateSlot adds new GenericSkill components later in this same call.
        UnityEngine.Object.DestroyImmediate(generic);
      }

      // The cloned body is expected to carry a SkillLocator; there is no null check before its
      // fields are written.
      SkillLocator skills = bodyPrefab.GetComponent<SkillLocator>();

      skills.passiveSkill.enabled = true;
      skills.passiveSkill.skillNameToken = "HIVEKEEPER_PASSIVE_NAME";
      skills.passiveSkill.skillDescriptionToken = "HIVEKEEPER_PASSIVE_DESCRIPTION";
      skills.passiveSkill.keywordToken = "HIVEKEEPER_KEYWORD_BEES";
      skills.passiveSkill.icon = Icon("skill_passive.png");

      // Each call adds a new GenericSkill to the prefab, and the locator's slot fields are pointed
      // at those new components.
      skills.primary = CreateSlot(bodyPrefab, "Primary", CreateStingerSkill());
      skills.secondary = CreateSlot(bodyPrefab, "Secondary", CreateWhipSkill());
      skills.utility = CreateSlot(bodyPrefab, "Utility", CreateHiveSkill());
      skills.special = CreateSlot(bodyPrefab, "Special", CreateQueenSkill());

      // Built last; registered with the content system but placed in no family, so no loadout slot
      // offers them.
      dismountSkill = CreateDismountSkill();
      smokerSkill = CreateSmokerSkill();
    }

    //  Primary ------------------

    static SkillDef CreateStingerSkill() {
      // Two steps, so the state alternates between step 0 and step 1; if the skill isn't used
      // again within the 0.5 s grace time, the next use starts from step 0.
      SteppedSkillDef skillDef = NewSkill<SteppedSkillDef>("Stinger", "PRIMARY_STING",
          "skill_stinger.png", typeof(FireStinger), weaponMachine);
      skillDef.stepCount = 2;
      skillDef.stepGraceDuration = 0.5f;
      skillDef.keywordTokens = new[] { "HIVEKEEPER_KEYWORD_MARKED" };
      skillDef.interruptPriority = InterruptPriority.Any;
      // No cooldown and no stock needed or used, and with mustKeyPress false, holding the button
      // keeps firing.
      skillDef.baseRechargeInterval = 0;
      skillDef.requiredStock = 0;
      skillDef.stockToConsume = 0;
      skillDef.mustKeyPress = false;
      skillDef.cancelSprintingOnActivation = true;
      return Register(skillDef);
    }

    //  Secondary ----------------------

    static SkillDef CreateWhipSkill() {
      SkillDef skillDef = NewSkill<SkillDef>("HoneyLash", "SECONDARY_WHIP", "skill_whip.png",
          typeof(FireHoneyLash), weaponMachine);
      skillDef.keywordTokens = new[] {
        "KEYWORD_STUNNING", "KEYWORD_AGILE", "HIVEKEEPER_KEYWORD_MARKED", "HIVEKEEPER_KEYWORD_RIDE"
      };
      // Stock count and cooldown come from config, read once while the skill is built;
      // fullRestockOnAssign false means assigning the skill doesn't refill its stock to the
      // maximum.
      skillDef.baseMaxStock = Settings.whipCharges.Value;
      skillDef.baseRechargeInterval = Settings.whipCooldown.Value;
      skillDef.cancelSprintingOnActivation = false;
      skillDef.canceledFromSprinting = false;
      skillDef.fullRestockOnAssign = false;
      whipSkill = Register(skillDef);
      return whipSkill;
    }

    //  Utility ------------------

    static SkillDef CreateHiveSkill() {
      // These two states are the activation state of no skill, and NewSkill registers only
      // activation states, so they are added here.
      ContentAddition.AddEntityState(typeof(PlaceHive), out _);
      ContentAddition.AddEntityState(typeof(SacrificeHive), out _);
      HiveSkillDef skillDef = NewSkill<HiveSkillDef>("Hive", "UTILITY_HIVE", "skill_hive.png",
          typeof(HiveUtility), "Hive");
      skillDef.keywordTokens = new[] { "HIVEKEEPER_KEYWORD_SACRIFICE" };
      skillDef.baseRechargeInterval = Settings.hiveCooldown.Value;
      // The cooldown begins only when the placing state ends, so time spent placing doesn't count
      // towards it.
      skillDef.beginSkillCooldownOnSkillEnd = true;
      skillDef.isCombatSkill = false;
      return Register(skillDef);
    }

    //  Special ---------------------

    static SkillDef CreateQueenSkill() {
      HiveRequiredSkillDef skillDef = NewSkill<HiveRequiredSkillDef>("RoyalJelly", "SPECIAL_QUEEN",
          "skill_queen.png", typeof(SummonQueen), weaponMachine);
      skillDef.keywordTokens = new[] { "HIVEKEEPER_KEYWORD_MARKED" };
      skillDef.baseRechargeInterval = Settings.queenCooldown.Value;
      skillDef.interruptPriority = InterruptPriority.PrioritySkill;
      return Register(skillDef);
    }

    //  Dismount ---------------------

    static SkillDef CreateDismountSkill() {
      SkillDef skillDef = NewSkill<SkillDef>("JumpOff", "SECONDARY_DISMOUNT",
          "skill_jumpoff.png", typeof(DismountBee), weaponMachine);
      // Zero stock needed or used and no cooldown make it usable at any time, and mustKeyPress
      // requires a fresh press each time.
      skillDef.requiredStock = 0;
      skillDef.stockToConsume = 0;
      skillDef.baseRechargeInterval = 0;
      skillDef.dontAllowPastMaxStocks = true;
      skillDef.interruptPriority = InterruptPriority.PrioritySkill;
      skillDef.isCombatSkill = false;
      skillDef.mustKeyPress = true;
      return Register(skillDef);
    }

    //  Smoker ---------------------

    static SkillDef CreateSmokerSkill() {
      // Runs on the "Hive" machine like the hive skill, so it doesn't take over the weapon
      // machine.
      SkillDef skillDef = NewSkill<SkillDef>("Smoker", "UTILITY_SMOKER",
          "skill_smoker.png", typeof(Smoker), "Hive");
      skillDef.keywordTokens = new[] { "KEYWORD_AGILE" };
      skillDef.baseRechargeInterval = Settings.smokerCooldown.Value;
      skillDef.isCombatSkill = false;
      return Register(skillDef);
    }

    //  helpers -------------------------------

    static T NewSkill<T>(string name, string tokenBase, string iconFile, Type stateType,
        string stateMachine) where T : SkillDef {
      // Registering the activation state here means every skill's state is known to the content
      // system before the skill can be used.
      ContentAddition.AddEntityState(stateType, out _);
      T skillDef = ScriptableObject.CreateInstance<T>();
      // Tokens follow HIVEKEEPER_<tokenBase>_NAME and _DESCRIPTION; for example, "PRIMARY_STING"
      // gives HIVEKEEPER_PRIMARY_STING_NAME.
      skillDef.name = "Hivekeeper" + name;
      skillDef.skillName = "Hivekeeper" + name;
      skillDef.skillNameToken = "HIVEKEEPER_" + tokenBase + "_NAME";
      skillDef.skillDescriptionToken = "HIVEKEEPER_" + tokenBase + "_DESCRIPTION";
      skillDef.icon = Icon(iconFile);
      skillDef.activationState = new SerializableEntityStateType(stateType);
      skillDef.activationStateMachineName = stateMachine;
      // Defaults: one stock, recharged and used one at a time, on a key press; the callers set
      // only the fields that differ.
      skillDef.interruptPriority = InterruptPriority.Skill;
      skillDef.baseMaxStock = 1;
      skillDef.rechargeStock = 1;
      skillDef.requiredStock = 1;
      skillDef.stockToConsume = 1;
      skillDef.isCombatSkill = true;
      skillDef.mustKeyPress = true;
      skillDef.canceledFromSprinting = false;
      skillDef.cancelSprintingOnActivation = false;
      skillDef.forceSprintDuringState = false;
      skillDef.resetCooldownTimerOnUse = false;
      skillDef.fullRestockOnAssign = true;
      skillDef.beginSkillCooldownOnSkillEnd = false;
      return skillDef;
    }

    static Sprite Icon(string file) {
      // The file is checked before loading, so a missing file gives null rather than a load
      // attempt.
      Sprite icon = Assets.Exists(file) ? Assets.LoadSprite(file) : null;
      if (icon) {
        return icon;
      }
      //  last resort, so a pack without skill art doesn't crash
      if (!fallbackIcon) {
        // The fallback icon is drawn in the hive colour and three shades of it, scaled to 80%, 60%
        // and 80%.
        Color color = HiveContent.hiveColor;
        fallbackIcon = CustomModel.CreateSkinIcon(color, color * 0.8f, color * 0.6f, color * 0.8f);
      }
      return fallbackIcon;
    }

    static T Register<T>(T skillDef) where T : SkillDef {
      // Registered with the content system and kept in the local list, which is what HasOwnIcon
      // and other code can iterate over.
      ContentAddition.AddSkillDef(skillDef);
      skills.Add(skillDef);
      return skillDef;
    }

    //  true when the skill has its own icon, false for the fallback
    internal static bool HasOwnIcon(SkillDef skillDef) =>
        skillDef && skillDef.icon && skillDef.icon != fallbackIcon;

    //  each slot: one SkillFamily with its variants
    static GenericSkill CreateSlot(GameObject bodyPrefab, string slotName,
        params SkillDef[] variants) {
      SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
      family.name = "HivekeeperBody" + slotName + "Family";
      family.variants = new SkillFamily.Variant[variants.Length];
      // One Variant for each SkillDef, each with a viewables node keyed by the skill's name token.
      for (int i = 0; i < variants.Length; i++) {
        family.variants[i] = new SkillFamily.Variant {
          skillDef = variants[i],
          viewableNode = new ViewablesCatalog.Node(variants[i].skillNameToken, false)
        };
      }

      ContentAddition.AddSkillFamily(family);

      // The family is set on the prefab's component, so every body spawned from the prefab starts
      // with it; skillName is the slot name, such as "Primary".
      GenericSkill generic = bodyPrefab.AddComponent<GenericSkill>();
      generic._skillFamily = family;
      generic.skillName = slotName;
      return generic;
    }
  }

  //  hive placement: blocked while the body is riding or under the hive lockout buff
  public class HiveSkillDef : SkillDef {
    /// <summary>
    /// Checks run in order: base readiness (stock and cooldown) first, then riding, then the
    /// lockout buff.
    /// </summary>
    public override bool IsReady(GenericSkill skillSlot) {
      if (!base.IsReady(skillSlot)) {
        return false;
      }
      CharacterBody characterBody = skillSlot.characterBody;
      if (BeeRide.IsRiding(characterBody)) {
        return false;
      }
      // Ready when there is no body, when the lockout buff wasn't created, or when the body
      // doesn't have it.
      return !characterBody || !HiveContent.hiveLockoutBuff || !characterBody.HasBuff(HiveContent.hiveLockoutBuff);
    }
  }
}
