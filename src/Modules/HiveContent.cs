/*
 * Registers the mod's buffs, honey-tinted effect clones and a reserved damage type, then hooks
 * global game events to drive them. On the server, a hit carrying the reserved damage type marks a
 * living victim for a set time, and the attacker's own primary hit also points its hive at that
 * victim. A TakeDamage hook scales each hit by a factor built from the mark bonus for bee hits and
 * the aura reduction, then puts the original number back. Royal Jelly time is copied onto any body
 * starting under a living Queen's owner master and is cleared from the owner when the Queen dies.
 * Init must run once before any of this works.
 */
using R2API;
using RoR2;
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace Hivekeeper.Modules {
    internal static class HiveContent {
        internal static readonly Color hiveColor = new Color(1f, 0.78f, 0.1f);
        private static readonly Color lockoutColor = new Color(0.78f, 0.45f, 0.22f);

        internal static BuffDef markBuff;
        internal static BuffDef honeyAuraBuff;
        internal static BuffDef hiveLockoutBuff;
        internal static BuffDef royalJellyBuff;
        internal static BuffDef rideBuff;
        internal static BuffDef rideRestBuff;
        internal static R2API.DamageAPI.ModdedDamageType applyMarkDamageType;

        internal static GameObject stingerTracer;
        internal static GameObject stingerHitEffect;
        internal static GameObject muzzleFlash;

        internal static void Init() {
            // Only the mark is flagged as a debuff; each buff names a vanilla buff whose icon is
            // borrowed when its own icon file is missing.
            markBuff = CreateBuff("bdHivekeeperMarked", hiveColor, true,
                "buff_marked.png", "RoR2/Base/DeathMark/bdDeathMark.asset");
            honeyAuraBuff = CreateBuff("bdHivekeeperHoneyAura", hiveColor, false,
                "buff_honeyaura.png", "RoR2/Base/WardOnLevel/bdWarbanner.asset");
            hiveLockoutBuff = CreateBuff("bdHivekeeperHiveLockout", lockoutColor, false,
                "buff_lockout.png", "RoR2/Base/DeathMark/bdDeathMark.asset");
            // CreateBuff always starts with canStack false, so stacking has to be switched on
            // here, after creation.
            hiveLockoutBuff.canStack = true;
            hiveLockoutBuff.ignoreGrowthNectar = true;
            royalJellyBuff = CreateBuff("bdHivekeeperRoyalJelly", hiveColor, false,
                "buff_royaljelly.png", "RoR2/Base/TeamWarCry/bdTeamWarCry.asset");
            royalJellyBuff.canStack = true;
            royalJellyBuff.ignoreGrowthNectar = true;
            rideBuff = CreateBuff("bdHivekeeperRiding", hiveColor, false,
                "buff_riding.png", "RoR2/Base/SprintOutOfCombat/bdWhipBoost.asset");
            rideBuff.canStack = true;
            rideBuff.ignoreGrowthNectar = true;
            rideRestBuff = CreateBuff("bdHivekeeperRideRest", lockoutColor, false,
                "buff_riding.png", "RoR2/Base/SprintOutOfCombat/bdWhipBoost.asset");
            rideRestBuff.canStack = true;
            rideRestBuff.ignoreGrowthNectar = true;

            // These are plain event subscriptions, so a second Init call would run every handler
            // twice per event.
            GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
            CharacterBody.onBodyStartGlobal += OnBodyStart;

            // The type must be reserved before OnServerDamageDealt can test hits for it.
            applyMarkDamageType = R2API.DamageAPI.ReserveDamageType();
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;

            // Honey-tinted copies of vanilla effects.
            stingerTracer = Recolor.honey.CloneEffect(
                Assets.LoadVanilla<GameObject>("RoR2/Base/Commando/TracerCommandoDefault.prefab"),
                "HivekeeperStingerTracer");
            stingerHitEffect = Recolor.honey.CloneEffect(
                Assets.LoadVanilla<GameObject>("RoR2/Base/Commando/HitsparkCommando.prefab"),
                "HivekeeperStingerHit");
            muzzleFlash = Recolor.honey.CloneEffect(
                Assets.LoadVanilla<GameObject>("RoR2/Base/Mage/MuzzleflashMageFire.prefab"),
                "HivekeeperMuzzleflash");
        }

        /// <summary>
        /// The icon comes from the mod's own file first, then from the fallback vanilla buff; if
        /// both fail, iconSprite stays unset. The returned instance is the one registered with
        /// ContentAddition.
        /// </summary>
        internal static BuffDef CreateBuff(string name, Color color, bool isDebuff, string iconFile, string fallbackBuffAddress) {
            BuffDef buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.buffColor = color;
            buff.canStack = false;
            buff.isDebuff = isDebuff;

            if (iconFile != null && Assets.Exists(iconFile)) {
                buff.iconSprite = Assets.LoadSprite(iconFile);
            }
            // Unity's truthiness covers every way the first lookup can fail: a null name, an
            // absent file or an empty load.
            if (!buff.iconSprite) {
                BuffDef fallback = Assets.LoadVanilla<BuffDef>(fallbackBuffAddress);
                if (fallback) buff.iconSprite = fallback.iconSprite;
            }

            ContentAddition.AddBuffDef(buff);
            return buff;
        }

        /// <summary>
        /// Any attacker's hit can apply the mark, as long as the damage info carries the reserved
        /// type.
        /// </summary>
        private static void OnServerDamageDealt(DamageReport report) {
            try {
                if (!report.victimBody || report.damageInfo == null) return;
                if (!R2API.DamageAPI.HasModdedDamageType(report.damageInfo, applyMarkDamageType)) return;
                // A killing blow never marks a dead victim.
                if (!report.victimBody.healthComponent || !report.victimBody.healthComponent.alive) return;

                report.victimBody.AddTimedBuff(markBuff, Settings.markDuration.Value);

                // A direct primary hit doubles as the hive's target announcement — only the
                // attacker's own hits count, so projectiles can't wander its focus.
                if ((report.damageInfo.damageType.damageSource & DamageSource.Primary) != 0
                    && report.attacker && report.damageInfo.inflictor == report.attacker) {
                    // Resolves the hive through the attacker body's master; if that master has no
                    // hive, the focus stays unchanged.
                    HiveController hive = HiveController.FindHive(report.attackerBody);
                    if (hive) hive.focusTarget = report.victimBody;
                }
            } catch (Exception e) {
                // A fault is reported and never escapes into the game's damage event.
                Guard.Fail(PerfSite.DamageDealt, e);
            }
        }

        // Replaces the body's timed stacks of the buff with one stack per remaining second,
        // so the stack count reads as a countdown.
        internal static void SetCountdown(CharacterBody body, BuffDef buff, float seconds) {
            // Example: seconds 3.5 adds stacks lasting 3.5, 2.5, 1.5 and 0.5, so the count reads 4
            // and drops one each second. Zero or negative seconds only clear the buff.
            if (!body || !buff) return;
            body.ClearTimedBuffs(buff);
            for (float t = seconds; t > 0f; t--) body.AddTimedBuff(buff, t);
        }

        // When a Queen dies, pull the Royal Jelly buffs from her owner.
        private static void OnCharacterDeath(DamageReport report) {
            try {
                if (!report.victimBody) return;
                // The body index is a cheap early filter once it is ready; before that, only the
                // component check decides.
                if (MinionStats.indexReady && report.victimBody.bodyIndex != MinionStats.queenIndex) return;
                if (!report.victimBody.GetComponent<QueenContent.HoneyQueen>()) return;

                CharacterBody owner = MinionStats.GetOwner(report.victimBody);
                // Clears every timed Royal Jelly stack on the owner; with no owner body, nothing
                // happens.
                if (owner) owner.ClearTimedBuffs(royalJellyBuff);
            } catch (Exception e) {
                Guard.Fail(PerfSite.Death, e);
            }
        }

        // A body appears: if the owner has a living Queen, carry her remaining aura time onto it.
        private static void OnBodyStart(CharacterBody body) {
            try {
                // Only the server copies the buff.
                if (!NetworkServer.active || !body) return;
                if (!royalJellyBuff || !Run.instance) return;
                CharacterMaster master = body.master;
                if (!master) return;
                foreach (HiveMinion minion in HiveMinion.instances) {
                    QueenContent.HoneyQueen queen = minion as QueenContent.HoneyQueen;
                    // A Queen whose expiresAt is zero or below has no running aura to pass on.
                    if (!queen || queen.expiresAt <= 0f) continue;
                    CharacterBody queenBody = queen.body;
                    if (!queenBody || !queenBody.healthComponent || !queenBody.healthComponent.alive) continue;
                    if (MinionStats.GetOwnerMaster(queenBody) != master) continue;
                    // Example: expiresAt 40 with fixedTime 32.5 gives 7.5 seconds, which is 8
                    // countdown stacks. Only the first matching Queen is used.
                    SetCountdown(body, royalJellyBuff, queen.expiresAt - Run.instance.fixedTime);
                    break;
                }
            } catch (Exception e) {
                Guard.Fail(PerfSite.BodyStart, e);
            }
        }

        // Does this hive still have a live, marked target assigned to it?
        internal static bool IsFocus(HiveController hive, CharacterBody enemy) {
            // Focus ends as soon as the mark expires or the enemy dies, even while focusTarget
            // still points at it.
            return hive && enemy && hive.focusTarget == enemy && enemy.HasBuff(markBuff)
                && enemy.healthComponent && enemy.healthComponent.alive;
        }

        // Marked targets take more damage from bees; bodies under the honey aura take less.
        private static void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo) {
            // Any hook fault skips only the multiplier — the hit itself must always resolve.
            float k;
            // Besides the factor, DamageFactor may recolor the hit and bump performance counters.
            try { k = DamageFactor(self, damageInfo); }
            catch (Exception e) {
                Guard.Fail(PerfSite.DamageHook, e);
                k = 1f;
            }
            // A factor of exactly 1 leaves the damage info untouched.
            if (k == 1f) {
                orig(self, damageInfo);
                return;
            }

            // Example: 100 damage with k 1.25 sends 125 to the game; if it still reads 125
            // afterward, it is set back to 100.
            float baseDamage = damageInfo.damage;
            float adjusted = baseDamage * k;
            damageInfo.damage = adjusted;
            orig(self, damageInfo);
            // Unless something else changed the number, hand back the untouched one.
            if (damageInfo.damage == adjusted) damageInfo.damage = baseDamage;
        }

        /// <summary>
        /// Factors multiply. Example: a 25% mark bonus and a 40% aura reduction give 1.25 × 0.6 =
        /// 0.75, so a marked bee hit on an aura-covered body still deals less.
        /// </summary>
        private static float DamageFactor(HealthComponent self, DamageInfo damageInfo) {
            CharacterBody body = self ? self.body : null;
            if (!body || damageInfo == null) return 1f;
            Perf.hitsAll++;

            GameObject attacker = damageInfo.attacker;
            // Minion and storm counters tally every minion hit, whether or not a bonus applies.
            bool fromMinion = attacker && HiveMinion.IsMinionObject(attacker);
            if (fromMinion) {
                Perf.minionHits++;
                GameObject inflictor = damageInfo.inflictor;
                if (inflictor && MinionStorms.CountHit(inflictor)) Perf.stormHits++;
            }

            float k = 1f;
            // The bonus needs a skill damage source, a non-Sentinel color, a marked victim and a
            // bee attacker, not just any minion.
            if (fromMinion && (damageInfo.damageType.damageSource & (DamageSource.Primary | DamageSource.Secondary | DamageSource.Utility | DamageSource.Special)) != 0
                           && damageInfo.damageColorIndex != DamageColorIndex.Sentinel
                           && body.HasBuff(markBuff)
                           && HiveMinion.IsBeeObject(attacker)) {
                k *= 1f + (Settings.markBonusPercent.Value / 100f);
                // Recoloring marks this hit's number as bonus damage.
                damageInfo.damageColorIndex = DamageColorIndex.Poison;
            }
            if (body.HasBuff(honeyAuraBuff)) {
                // Clamp01 keeps the reduction between 0% and 100%, so a setting of 150 yields a
                // factor of 0, never a negative one.
                k *= 1f - Mathf.Clamp01(Settings.auraDamageReductionPercent.Value / 100f);
            }
            return k;
        }
    }
}
