// Working replacement of the R2API library: content registration into the stand-in's catalogs,
// prefab clones, language tokens with the game's language lookup, and modded damage types that
// travel with attacks.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;

namespace R2API
{
    public static class R2API { public const string PluginGUID = "com.bepis.r2api"; }

    public static class PrefabAPI
    {
        public const string PluginGUID = "com.bepis.r2api.prefab";
        /// <summary>A prefab copy outside the scene: no lifecycle runs on it.</summary>
        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool registerNetwork = true)
        {
            bool was = Engine.creatingPrefab;
            Engine.creatingPrefab = true;
            try
            {
                GameObject clone = (GameObject)Copier.CopyPrefab(g);
                clone.name = nameToSet;
                return clone;
            }
            finally { Engine.creatingPrefab = was; }
        }
    }

    public static class LanguageAPI
    {
        public const string PluginGUID = "com.bepis.r2api.language";
        /// <summary>
        /// The text goes to "en" only here. R2API's two-argument Add stores it under its generic
        /// language, which every language falls back to.
        /// </summary>
        public static void Add(string key, string value) => Language.Add("en", key, value);
        public static void Add(string key, string value, string language) => Language.Add(language, key, value);
    }

    public static class DamageAPI
    {
        public const string PluginGUID = "com.bepis.r2api.damagetype";
        public enum ModdedDamageType { }
        static int reserved;

        public static ModdedDamageType ReserveDamageType()
        {
            if (reserved >= 64) throw new InvalidOperationException("No modded damage types left");
            return (ModdedDamageType)reserved++;
        }
        static ulong Bit(ModdedDamageType t) => 1UL << (int)t;
        public static void AddModdedDamageType(this BulletAttack attack, ModdedDamageType t) => attack.damageType.modded |= Bit(t);
        public static void AddModdedDamageType(this BlastAttack attack, ModdedDamageType t) => attack.damageType.modded |= Bit(t);
        public static void AddModdedDamageType(this DamageInfo info, ModdedDamageType t) => info.damageType.modded |= Bit(t);
        public static void AddModdedDamageType(this ref DamageTypeCombo combo, ModdedDamageType t) => combo.modded |= Bit(t);
        public static bool HasModdedDamageType(this DamageInfo info, ModdedDamageType t) => (info.damageType.modded & Bit(t)) != 0;
        public static bool HasModdedDamageType(this DamageTypeCombo combo, ModdedDamageType t) => (combo.modded & Bit(t)) != 0;
    }

    /// <summary>Registers content in the stand-in's catalogs, giving each its index.</summary>
    public static class ContentAddition
    {
        public static bool AddBody(GameObject bodyPrefab)
        {
            CharacterBody body = bodyPrefab.GetComponent<CharacterBody>();
            if (!body || BodyCatalog.bodyPrefabs.Contains(bodyPrefab)) return false;
            body.bodyIndex = (BodyIndex)BodyCatalog.bodyPrefabs.Count;
            BodyCatalog.bodyPrefabs.Add(bodyPrefab);
            return true;
        }
        public static bool AddMaster(GameObject masterPrefab) => Add(MasterCatalog.masterPrefabs, masterPrefab);
        public static bool AddSurvivorDef(SurvivorDef survivorDef) => Add(SurvivorCatalog.survivorDefs, survivorDef);
        public static bool AddSkillDef(SkillDef skillDef) => Add(SkillCatalog.skillDefs, skillDef);
        public static bool AddSkillFamily(SkillFamily skillFamily) => Add(SkillCatalog.skillFamilies, skillFamily);
        public static bool AddEffect(GameObject effect) => Add(EffectCatalog.effectPrefabs, effect);
        public static bool AddProjectile(GameObject projectile) => Add(ProjectileCatalog.projectilePrefabs, projectile);
        public static bool AddBuffDef(BuffDef buffDef)
        {
            if (BuffCatalog.buffDefs.Contains(buffDef)) return false;
            BuffCatalog.Add(buffDef);
            return true;
        }
        public static bool AddEntityState(Type entityStateType, out bool wasAdded)
        {
            wasAdded = typeof(EntityState).IsAssignableFrom(entityStateType) && Add(EntityStateCatalog.stateTypes, entityStateType);
            return wasAdded;
        }
        public static bool AddEntityState<T>(out bool wasAdded) where T : EntityState => AddEntityState(typeof(T), out wasAdded);

        static bool Add<T>(List<T> list, T item)
        {
            if (item == null || list.Contains(item)) return false;
            list.Add(item);
            return true;
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute
    {
        /// <summary>
        /// Both arguments are dropped here, while R2API's attribute keeps them for its network
        /// compatibility check.
        /// </summary>
        public NetworkCompatibility(CompatibilityLevel compatibility, VersionStrictness versionStrictness) { }
    }
}
