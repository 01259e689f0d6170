// Working replacement of the MonoMod hooks the mod uses: each On.* event adds a hook that runs as a
// chain around the stand-in's own method (the last one added outermost); each IL.* event rewrites
// the stand-in method's IL (see Cil.cs) and the patched method runs from then on.
using System;
using System.Collections.Generic;

namespace MonoMod
{
    public static class HookChain
    {
        /// <summary>Wraps the method in every hook, in the order they were added.</summary>
        public static TOrig Build<TOrig, THook>(List<THook> hooks, TOrig orig, Func<THook, TOrig, TOrig> wrap)
        {
            foreach (THook hook in hooks.ToArray()) orig = wrap(hook, orig);
            return orig;
        }
    }
}

namespace On.RoR2
{
    using B = global::RoR2;
    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(B.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, B.CharacterBody self);
        internal static readonly List<hook_RecalculateStats> recalculateStats = new List<hook_RecalculateStats>();
        public static event hook_RecalculateStats RecalculateStats { add => recalculateStats.Add(value); remove => recalculateStats.Remove(value); }
    }
    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(B.HealthComponent self, B.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, B.HealthComponent self, B.DamageInfo damageInfo);
        internal static readonly List<hook_TakeDamage> takeDamage = new List<hook_TakeDamage>();
        public static event hook_TakeDamage TakeDamage { add => takeDamage.Add(value); remove => takeDamage.Remove(value); }
    }
    public static class MasterSummon
    {
        public delegate B.CharacterMaster orig_Perform(B.MasterSummon self);
        public delegate B.CharacterMaster hook_Perform(orig_Perform orig, B.MasterSummon self);
        internal static readonly List<hook_Perform> perform = new List<hook_Perform>();
        public static event hook_Perform Perform { add => perform.Add(value); remove => perform.Remove(value); }
    }
    public static class NetworkedBodyAttachment
    {
        public delegate void orig_OnAttachedBodyObjectAssigned(B.NetworkedBodyAttachment self);
        public delegate void hook_OnAttachedBodyObjectAssigned(orig_OnAttachedBodyObjectAssigned orig, B.NetworkedBodyAttachment self);
        internal static readonly List<hook_OnAttachedBodyObjectAssigned> onAttachedBodyObjectAssigned = new List<hook_OnAttachedBodyObjectAssigned>();
        public static event hook_OnAttachedBodyObjectAssigned OnAttachedBodyObjectAssigned { add => onAttachedBodyObjectAssigned.Add(value); remove => onAttachedBodyObjectAssigned.Remove(value); }
    }
    public static class IcicleAuraController
    {
        public delegate void orig_OnIciclesActivated(B.IcicleAuraController self);
        public delegate void hook_OnIciclesActivated(orig_OnIciclesActivated orig, B.IcicleAuraController self);
        public delegate void orig_OnIcicleGained(B.IcicleAuraController self);
        public delegate void hook_OnIcicleGained(orig_OnIcicleGained orig, B.IcicleAuraController self);
        internal static readonly List<hook_OnIciclesActivated> onIciclesActivated = new List<hook_OnIciclesActivated>();
        internal static readonly List<hook_OnIcicleGained> onIcicleGained = new List<hook_OnIcicleGained>();
        public static event hook_OnIciclesActivated OnIciclesActivated { add => onIciclesActivated.Add(value); remove => onIciclesActivated.Remove(value); }
        public static event hook_OnIcicleGained OnIcicleGained { add => onIcicleGained.Add(value); remove => onIcicleGained.Remove(value); }
    }
}

namespace On.RoR2.Items
{
    public static class IcicleBodyBehavior
    {
        public delegate void orig_OnEnable(global::RoR2.Items.IcicleBodyBehavior self);
        public delegate void hook_OnEnable(orig_OnEnable orig, global::RoR2.Items.IcicleBodyBehavior self);
        internal static readonly List<hook_OnEnable> onEnable = new List<hook_OnEnable>();
        public static event hook_OnEnable OnEnable { add => onEnable.Add(value); remove => onEnable.Remove(value); }
    }
}

namespace On.EntityStates.FlyingVermin.Weapon
{
    public static class Spit
    {
        public delegate void orig_FireProjectile(global::EntityStates.FlyingVermin.Weapon.Spit self);
        public delegate void hook_FireProjectile(orig_FireProjectile orig, global::EntityStates.FlyingVermin.Weapon.Spit self);
        internal static readonly List<hook_FireProjectile> fireProjectile = new List<hook_FireProjectile>();
        public static event hook_FireProjectile FireProjectile { add => fireProjectile.Add(value); remove => fireProjectile.Remove(value); }
    }
}

namespace IL.RoR2
{
    public static class CharacterBody
    {
        /// <summary>The stand-in's RecalculateStatsCore after the manipulators ran on its IL; null until one is added.</summary>
        internal static On.RoR2.CharacterBody.orig_RecalculateStats Patched;
        public static event MonoMod.Cil.ILContext.Manipulator RecalculateStats
        {
            add => Patched = MonoMod.Cil.ILPatcher.Patch<On.RoR2.CharacterBody.orig_RecalculateStats>(typeof(global::RoR2.CharacterBody), "RecalculateStatsCore", value);
            // Removing a manipulator does nothing here, so the patched body stays in use.
            // MonoMod's remove accessor undoes that manipulator's edit.
            remove { }
        }
    }
}
