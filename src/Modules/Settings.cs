/*
 * Declares every configuration entry of the mod as a static field and binds them all in one pass
 * through Bind, which must run before any field is read because the fields stay null until then.
 * Float entries go through a small helper that attaches a min–max range, while int entries get
 * their range inline. After binding, UpdateOldDefaults compares a stored version number with
 * configVersion and rewrites values that still equal a former default. Afterwards a handful of
 * entries that affect living minions are wired to increment minionStatsStamp. SameNames,
 * SplitNames, Move and ReplaceOldReviveEntry are used only from UpdateOldDefaults.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Hivekeeper.Modules
{
    // All config entries of the mod.
    internal static class Settings
    {
        /// <summary>
        /// Every field below stays null until Bind has run. Each one holds the live entry, so
        /// reading its Value gives the entry's current value, not a copy taken at startup.
        /// </summary>
        internal static ConfigEntry<bool> useCustomModels;
        internal static ConfigEntry<float> hiveHeight;
        internal static ConfigEntry<bool> showBeeCards;
        internal static ConfigEntry<bool> groundedLegs;
        internal static ConfigEntry<bool> minionItemVisuals;

        internal static ConfigEntry<float> stingerDamagePercent;
        internal static ConfigEntry<float> markDuration;
        internal static ConfigEntry<float> markBonusPercent;

        internal static ConfigEntry<float> whipDamagePercent;
        internal static ConfigEntry<float> whipRange;
        internal static ConfigEntry<float> whipWidth;
        internal static ConfigEntry<float> whipCooldown;
        internal static ConfigEntry<int> whipCharges;
        internal static ConfigEntry<float> whipPullMassLimit;
        internal static ConfigEntry<float> whipBeeAngle;
        internal static ConfigEntry<float> rideDuration;
        internal static ConfigEntry<float> rideSpeedPercent;
        internal static ConfigEntry<float> riderSize;
        internal static ConfigEntry<float> rideRestPerSecond;
        internal static ConfigEntry<float> rideMaxHeight;
        internal static ConfigEntry<bool> rideEquipment;
        internal static ConfigEntry<float> hiveCooldown;
        internal static ConfigEntry<float> hivePlaceRange;
        internal static ConfigEntry<bool> hiveStaysOnDeath;

        internal static ConfigEntry<float> sacrificeHoldTime;
        internal static ConfigEntry<float> sacrificeLockout;
        internal static ConfigEntry<float> sacrificeHealPercent;
        internal static ConfigEntry<int> revivesPerPlayer;
        internal static ConfigEntry<float> sacrificeReviveLockoutFactor;
        internal static ConfigEntry<float> explosionDamagePercent;
        internal static ConfigEntry<float> explosionRadius;
        internal static ConfigEntry<float> explosionRootDuration;
        internal static ConfigEntry<float> explosionSlowDuration;

        internal static ConfigEntry<bool> beesInheritItems;
        internal static ConfigEntry<string> beeExcludedItems;
        internal static ConfigEntry<bool> quickFirstHatch;
        internal static ConfigEntry<bool> beesReemerge;
        internal static ConfigEntry<float> workerChance;
        internal static ConfigEntry<float> nurseChance;
        internal static ConfigEntry<float> guardChance;
        internal static ConfigEntry<int> baseMaxBees;
        internal static ConfigEntry<int> levelsPerExtraBee;
        internal static ConfigEntry<int> maxBeesCap;
        internal static ConfigEntry<float> spawnInterval;
        internal static ConfigEntry<float> leashRadius;
        internal static ConfigEntry<float> leashPerMovementItem;
        internal static ConfigEntry<float> beeDamagePercent;
        internal static ConfigEntry<float> beeHealthPercent;
        internal static ConfigEntry<float> nurseHealPercent;
        internal static ConfigEntry<float> nurseInterval;
        internal static ConfigEntry<float> guardBarrierPercent;
        internal static ConfigEntry<float> guardInterval;
        internal static ConfigEntry<float> beeArmor;
        internal static ConfigEntry<float> nurseBeeHealPercent;

        internal static ConfigEntry<bool> queenInheritsItems;
        internal static ConfigEntry<float> queenHealthPercent;
        internal static ConfigEntry<float> queenBarrierPercent;
        internal static ConfigEntry<float> queenLifetime;
        internal static ConfigEntry<float> queenCooldown;
        internal static ConfigEntry<float> queenShotDamagePercent;
        internal static ConfigEntry<float> auraRadius;
        internal static ConfigEntry<float> auraDamageReductionPercent;
        internal static ConfigEntry<float> auraHealPercentPerSecond;

        internal static ConfigEntry<float> smokerCooldown;
        internal static ConfigEntry<float> smokerRadius;
        internal static ConfigEntry<float> smokerDuration;
        internal static ConfigEntry<float> smokerSpeedPercent;
        internal static ConfigEntry<float> smokerSpeedDuration;

        internal static ConfigEntry<bool> perfSummary;
        internal static ConfigEntry<float> minionAttackSpeedLimit;
        internal static ConfigEntry<int> minionStormCrowd;
        internal static ConfigEntry<int> honeyFieldCrowd;

        // Bumped whenever a bee or Honey Vagrant setting changes live, so the
        // derived stats are recalculated at once.
        internal static int minionStatsStamp;

        /// <summary>
        /// Shared by every Hive entry and by the old revive entry in ReplaceOldReviveEntry, so the
        /// removed key is looked up in the same section it was written to.
        /// </summary>
        private const string hiveSection = "4 - Hive (utility)";
        /// <summary>
        /// Used both as the new entry's key and inside the description left on the replaced entry,
        /// so the two texts cannot drift apart.
        /// </summary>
        private const string revivesPerPlayerKey = "Revives per player per stage";

        // Versions of the default lists: entries no user set stay on the current default,
        // old default lists are replaced by the new one.
        private const string OldExcludedDefault = "ExtraLife, ExtraLifeVoid, LunarSun, NovaOnLowHealth, " +
            "RandomDamageZone, ShockDamageAura, MinorConstructOnKill";
        /// <summary>
        /// Bound as the default of beeExcludedItems, and written over a stored OldExcludedDefault
        /// during the version 4 step. It is the old list with three names appended.
        /// </summary>
        private const string ExcludedDefault = "ExtraLife, ExtraLifeVoid, LunarSun, NovaOnLowHealth, " +
            "RandomDamageZone, ShockDamageAura, MinorConstructOnKill, Infusion, " +
            "AttackSpeedPerNearbyAllyOrEnemy, MoveSpeedOnKill";

        // Version of the default values: entries a user has never touched (or which still
        // show an older default) are moved to the current defaults (UpdateOldDefaults).
        private const int configVersion = 5;

        /// <summary>
        /// Call once per config file before anything reads the fields. BepInEx returns the stored
        /// value for keys already in the file and writes the given default for new keys. An
        /// AcceptableValueRange makes it clamp out-of-range values, so a hand-edited Hive height of
        /// 20 reads back as 12.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // --- 1 - Visuals ---
            useCustomModels = config.Bind(
                "1 - Visuals",
                "Use custom models",
                true,
                "Use the mod's own models for the Hivekeeper, the hive and the bees. Off = recolored " +
                "vanilla models (also used automatically when a model file is missing).");
            // First use of the float helper at the end of this class: default 5, allowed 2 to 12.
            hiveHeight = Bind(config, "1 - Visuals", "Hive height", 5f, 2f, 12f,
                "Height of the hive in meters (the Hivekeeper is about 1.8 m tall).");
            showBeeCards = config.Bind(
                "1 - Visuals",
                "Show bees in the ally list",
                false,
                "Show a card for every bee in the ally list on the left of the screen (up to 10 per " +
                "Hivekeeper with the default bee cap; the Honey Vagrant always has one).");
            groundedLegs = config.Bind(
                "1 - Visuals",
                "Grounded legs",
                true,
                "The Hivekeeper stands and walks on the ground with his own legs (procedural steps; " +
                "needs the mod's own model). Off = the Artificer's floating poses. Riding a bee looks " +
                "the same either way.");
            minionItemVisuals = config.Bind(
                "1 - Visuals",
                "Minion item visuals",
                true,
                "Off = on this PC, bees and the Honey Vagrant do not draw the Focus Crystal sphere " +
                "and the Frost Relic storm of their copied items (the items still work). Saves " +
                "graphics time late in a run, most of all with several Hivekeepers. Nurses and Guards " +
                "never draw the Focus Crystal sphere: they never attack, so the item does nothing for them.");

            // --- 2 - Stinger (primary) ---
            stingerDamagePercent = Bind(config, "2 - Stinger (primary)", "Damage percent", 140f, 10f, 1000f,
                "Damage of one stinger in percent of your damage.");
            markDuration = Bind(config, "2 - Stinger (primary)", "Mark duration", 8f, 1f, 60f,
                "Seconds an enemy stays Marked after Stinger, Honey Lash or the Hive's explosion hit it.");
            markBonusPercent = Bind(config, "2 - Stinger (primary)", "Bee bonus damage against marked enemies", 100f,
                0f, 500f,
                "Extra damage in percent that the attacks of bees deal to Marked enemies (not their " +
                "item effects, damage over time or Frost Relic storms).");

            // --- 3 - Honey Lash (secondary) ---
            whipDamagePercent = Bind(config, "3 - Honey Lash (secondary)", "Damage percent", 450f, 10f, 2000f,
                "Damage of the lash in percent of your damage. Every enemy along the lash is hit.");
            whipRange = Bind(config, "3 - Honey Lash (secondary)", "Range", 25f, 5f, 60f,
                "Length of the lash in meters (also how far away one of your bees can be caught).");
            whipWidth = Bind(config, "3 - Honey Lash (secondary)", "Width", 1f, 0.2f, 5f,
                "How far beside the line of the crosshair (meters) the lash still hits.");
            whipCooldown = Bind(config, "3 - Honey Lash (secondary)", "Cooldown", 4f, 0.5f, 60f,
                "Seconds to recharge one lash.");
            // Int entries are bound inline because the helper only handles floats. The range of 1
            // to 10 keeps at least one storable lash.
            whipCharges = config.Bind(
                "3 - Honey Lash (secondary)",
                "Charges",
                1,
                new ConfigDescription("How many lashes can be stored.",
                    new AcceptableValueRange<int>(1, 10)));
            whipPullMassLimit = Bind(config, "3 - Honey Lash (secondary)", "Pull mass limit", 250f, 0f, 5000f,
                "Enemies up to this mass are pulled to you (Beetle, Lemurian, Imp 100; Golem, " +
                "Elder Lemurian 300; the Loader's hook pulls up to 250). Bosses and players are never " +
                "pulled. 0 = no pull.");
            whipBeeAngle = Bind(config, "3 - Honey Lash (secondary)", "Bee catch angle", 10f, 1f, 45f,
                "How far (degrees) the crosshair may be off one of your bees for the lash to catch " +
                "it. A lash that hits an enemy never catches a bee.");
            rideDuration = Bind(config, "3 - Honey Lash (secondary)", "Ride duration", 20f, 5f, 600f,
                "Seconds until the bee throws you off.");
            rideSpeedPercent = Bind(config, "3 - Honey Lash (secondary)", "Ride speed percent", 150f, 50f, 500f,
                "Flying speed while riding, in percent of your movement speed (sprinting and movement " +
                "items count).");
            riderSize = Bind(config, "3 - Honey Lash (secondary)", "Rider size", 0.5f, 0.3f, 1f,
                "Your size while riding (1 = normal size).");
            rideRestPerSecond = Bind(config, "3 - Honey Lash (secondary)", "Rest after riding", 0.25f, 0f, 2f,
                "Seconds you cannot mount a bee again per second you rode (0.25 = 5 seconds after a " +
                "full 20-second ride; the lash itself stays usable).");
            rideMaxHeight = Bind(config, "3 - Honey Lash (secondary)", "Ride max height", 40f, 0f, 500f,
                "While riding you cannot climb higher than this many meters above the ground (0 = no limit).");
            rideEquipment = config.Bind(
                "3 - Honey Lash (secondary)",
                "Equipment while riding",
                false,
                "Allow your equipment while riding. Off = only Stinger, as the skill says.");

            // --- 4 - Hive (utility) ---
            hiveCooldown = Bind(config, hiveSection, "Cooldown", 6f, 0.5f, 60f,
                "Seconds between placing or relocating the hive.");
            hivePlaceRange = Bind(config, hiveSection, "Place range", 40f, 5f, 100f,
                "How far away (meters) the hive can be placed.");
            // Also subscribed to BumpMinionStats further down, so switching it while minions are
            // alive increments the stamp.
            hiveStaysOnDeath = config.Bind(
                hiveSection,
                "Hive stays when you die",
                true,
                "When you die, your hive stays: it keeps hatching bees, they guard it and fight on, " +
                "and a living Honey Vagrant keeps fighting until its time is up. Once you are revived, " +
                "the hive is yours again at once. Off = the hive and its bees go when you die.");
            sacrificeHoldTime = Bind(config, hiveSection, "Sacrifice hold time", 3f, 0.5f, 10f,
                "Seconds the skill must be held to sacrifice the hive.");
            sacrificeLockout = Bind(config, hiveSection, "Sacrifice lockout", 120f, 10f, 600f,
                "Seconds without a hive after sacrificing it.");
            sacrificeHealPercent = Bind(config, hiveSection, "Sacrifice heal percent", 100f, 0f, 100f,
                "How much of their maximum health the sacrifice restores to every living survivor (percent).");
            // Int range 0 to 99. ReplaceOldReviveEntry can force this to 0 when an older config
            // had revives switched off under the former key.
            revivesPerPlayer = config.Bind(
                hiveSection,
                revivesPerPlayerKey,
                2,
                new ConfigDescription(
                    "How often your sacrifices may revive each player per stage. Every sacrifice " +
                    "revives all dead players your sacrifices have revived fewer times than this in " +
                    "the stage (0 = the sacrifice never revives, 99 = no limit).",
                    new AcceptableValueRange<int>(0, 99)));
            sacrificeReviveLockoutFactor = Bind(config, hiveSection, "Lockout factor after a revive", 1f, 1f, 5f,
                "The lockout is multiplied by this when the sacrifice revived at least one " +
                "survivor (1 = no difference).");
            explosionDamagePercent = Bind(config, hiveSection, "Explosion damage percent", 3000f, 0f, 10000f,
                "Damage of the honey explosion of a sacrificed hive, in percent of your damage " +
                "(0 = the hive still bursts visibly, but deals no damage and roots, slows and Marks " +
                "nothing).");
            explosionRadius = Bind(config, hiveSection, "Explosion radius", 25f, 1f, 60f,
                "Radius of the honey explosion in meters.");
            explosionRootDuration = Bind(config, hiveSection, "Explosion root duration", 3f, 0f, 10f,
                "Seconds enemies hit by the honey explosion cannot move.");
            explosionSlowDuration = Bind(config, hiveSection, "Explosion slow duration", 4f, 0f, 30f,
                "Seconds enemies hit by the honey explosion are slowed after the root ends.");

            // --- 5 - Bees ---
            beesInheritItems = config.Bind(
                "5 - Bees",
                "Bees inherit items",
                true,
                "Bees get a copy of most of your items when they hatch: never your equipment, and " +
                "none of the items the game keeps away from copies, from computer-controlled " +
                "characters (Bustling Fungus, Unstable Tesla Coil ...), from sprinting or from " +
                "equipment. Off = no items; their damage, attack speed, critical chance and health " +
                "still follow yours.");
            // The only string entry, with no range check, so any text including an empty string is
            // accepted. UpdateOldDefaults may overwrite a stored value that still matches
            // OldExcludedDefault.
            beeExcludedItems = config.Bind(
                "5 - Bees",
                "Items bees never copy",
                ExcludedDefault,
                "Internal item names, separated by commas, that bees and the Honey Vagrant never copy " +
                "in addition to the rule above (default: Dio's Best Friend, Pluripotent Larva, " +
                "Egocentrism, Genesis Loop, Mercurial Rachis, the drones' shock aura, Defense " +
                "Nucleus, and three that do little or nothing on them but cost the game work for " +
                "every copy: Infusion, Bolstering Lantern, Hunter's Harpoon). Add items of other " +
                "mods here if a swarm of copies is too much.");
            quickFirstHatch = config.Bind(
                "5 - Bees",
                "Quick first hatch",
                true,
                "A hive placed while you have none (start of a stage, after a sacrifice; after a " +
                "death only with 'Hive stays when you die' off) releases your whole swarm in quick " +
                "succession (0.3 seconds apart) instead of one bee per hatch interval.");
            beesReemerge = config.Bind(
                "5 - Bees",
                "Far bees re-emerge at a moved hive",
                true,
                "When you move the hive, bees farther away than twice the leash radius appear at the " +
                "new hive at once instead of flying there.");
            // The three shares are separate entries, each limited to 0–100. Nothing here makes
            // them add up to 100; the defaults 55, 30 and 15 happen to.
            workerChance = Bind(config, "5 - Bees", "Worker share", 55f, 0f, 100f,
                "Share of attacking bees in the swarm. The hive always hatches the type that is " +
                "furthest below its share (the three shares are weighed against each other).");
            nurseChance = Bind(config, "5 - Bees", "Nurse share", 30f, 0f, 100f,
                "Share of bees that heal survivors.");
            guardChance = Bind(config, "5 - Bees", "Guard share", 15f, 0f, 100f,
                "Share of bees that give survivors barrier.");
            // Bees at level 1, Levels per extra bee and Bee cap are bound independently, so
            // nothing here stops Bees at level 1 from being set above Bee cap.
            baseMaxBees = config.Bind(
                "5 - Bees",
                "Bees at level 1",
                4,
                new ConfigDescription("How many bees can be alive at once at the start of a run.",
                    new AcceptableValueRange<int>(0, 30)));
            levelsPerExtraBee = config.Bind(
                "5 - Bees",
                "Levels per extra bee",
                2,
                new ConfigDescription("One more bee every this many levels.",
                    new AcceptableValueRange<int>(1, 50)));
            maxBeesCap = config.Bind(
                "5 - Bees",
                "Bee cap",
                10,
                new ConfigDescription("Never more bees than this, whatever the level.",
                    new AcceptableValueRange<int>(0, 30)));
            spawnInterval = Bind(config, "5 - Bees", "Hatch interval", 2f, 0.25f, 60f,
                "Seconds between two new bees.");
            leashRadius = Bind(config, "5 - Bees", "Leash radius", 30f, 5f, 200f,
                "How far (meters) bees may move away from the hive.");
            leashPerMovementItem = Bind(config, "5 - Bees", "Leash per movement item", 5f, 0f, 50f,
                "Extra meters per movement item you hold (Goat Hoof, Energy Drink, Hopoo Feather ...).");
            beeDamagePercent = Bind(config, "5 - Bees", "Worker damage percent", 150f, 1f, 2000f,
                "Damage of one Worker attack in percent of your damage (a Worker attacks about every " +
                "2.3 seconds, faster with your attack speed up to the 'Minion attack speed limit' " +
                "in 8 - Performance; beyond it each attack hits harder).");
            beeHealthPercent = Bind(config, "5 - Bees", "Health percent", 50f, 1f, 1000f,
                "Maximum health of a bee in percent of your maximum health (shields included).");
            beeArmor = Bind(config, "5 - Bees", "Armor", 20f, 0f, 500f,
                "Armor of every bee (the game's armor: 20 = 17% less damage taken). Armor from copied " +
                "items adds to it.");
            nurseHealPercent = Bind(config, "5 - Bees", "Nurse heal percent", 3f, 0f, 100f,
                "Healing per pulse in percent of the target's maximum health.");
            nurseInterval = Bind(config, "5 - Bees", "Nurse interval", 2f, 0.25f, 60f,
                "Seconds between two heals of one Nurse.");
            nurseBeeHealPercent = Bind(config, "5 - Bees", "Nurse heal percent for bees", 25f, 0f, 100f,
                "When no survivor in the hive's territory needs healing, a Nurse heals the most hurt " +
                "bee of its hive instead, by this much of the bee's maximum health per pulse " +
                "(0 = Nurses never heal bees).");
            guardBarrierPercent = Bind(config, "5 - Bees", "Guard barrier percent", 10f, 0f, 100f,
                "Barrier per pulse in percent of the target's maximum health.");
            guardInterval = Bind(config, "5 - Bees", "Guard interval", 3f, 0.25f, 60f,
                "Seconds between two barrier pulses of one Guard.");

            // --- 6 - Royal Jelly (special) ---
            queenInheritsItems = config.Bind(
                "6 - Royal Jelly (special)",
                "Honey Vagrant inherits items",
                true,
                "The Honey Vagrant gets a copy of your items when it hatches, with the same rules as " +
                "the bees (never your equipment). Off = no items; its health, attack speed and " +
                "critical chance still follow yours.");
            queenHealthPercent = Bind(config, "6 - Royal Jelly (special)", "Health percent", 300f, 10f, 5000f,
                "Maximum health of the Honey Vagrant in percent of your maximum health (shields included).");
            queenBarrierPercent = Bind(config, "6 - Royal Jelly (special)", "Barrier percent", 50f, 0f, 100f,
                "Barrier the Honey Vagrant hatches with, in percent of its maximum health.");
            queenLifetime = Bind(config, "6 - Royal Jelly (special)", "Lifetime", 45f, 5f, 600f,
                "Seconds until the Honey Vagrant expires.");
            queenCooldown = Bind(config, "6 - Royal Jelly (special)", "Cooldown", 45f, 1f, 600f,
                "Cooldown in seconds. It only runs while no Honey Vagrant is alive.");
            queenShotDamagePercent = Bind(config, "6 - Royal Jelly (special)", "Honey shot damage percent", 220f,
                10f, 2000f,
                "Damage of the Honey Vagrant's honey shot (one per second, faster with your attack speed " +
                "up to the 'Minion attack speed limit' in 8 - Performance; beyond it each shot hits harder) " +
                "in percent of your damage.");
            auraRadius = Bind(config, "6 - Royal Jelly (special)", "Aura radius", 20f, 5f, 100f,
                "Radius in meters of the Honey Vagrant's protective field.");
            auraDamageReductionPercent = Bind(config, "6 - Royal Jelly (special)", "Aura damage reduction", 15f,
                0f, 90f,
                "Allies inside the field take this much less damage (percent).");
            auraHealPercentPerSecond = Bind(config, "6 - Royal Jelly (special)", "Aura healing per second", 1f,
                0f, 20f,
                "Allies inside the field heal this much of their maximum health per second (percent).");

            // --- 7 - Smoker (utility during the hive lockout) ---
            smokerCooldown = Bind(config, "7 - Smoker (utility during the hive lockout)", "Cooldown", 8f,
                0.5f, 60f,
                "Seconds to recharge the Smoker, the skill that replaces Hive while no new hive can " +
                "be placed after a sacrifice.");
            smokerRadius = Bind(config, "7 - Smoker (utility during the hive lockout)", "Cloud radius", 10f,
                2f, 30f,
                "Radius of the smoke cloud in meters. Enemies inside are slowed by 50% (the game's own " +
                "slow: its strength cannot be changed).");
            smokerDuration = Bind(config, "7 - Smoker (utility during the hive lockout)", "Cloud duration", 4f,
                0.5f, 20f,
                "Seconds the cloud stays where it was puffed.");
            smokerSpeedPercent = Bind(config, "7 - Smoker (utility during the hive lockout)", "Speed bonus percent",
                30f, 0f, 200f,
                "How much faster you move after a puff, in percent (0 = none).");
            smokerSpeedDuration = Bind(config, "7 - Smoker (utility during the hive lockout)",
                "Speed bonus duration", 3f, 0f, 20f,
                "Seconds the speed bonus lasts (0 = none).");

            // --- 8 - Performance ---
            perfSummary = config.Bind(
                "8 - Performance",
                "Performance summary in the log",
                true,
                "Every PC writes one line per stage into the BepInEx log (LogOutput.log): the mod's own " +
                "time per frame, the game's frame times and counters (bees hatched, stat recalculations, " +
                "honey shots, limited attacks ...), plus a line when a Hivekeeper spawns and, on the " +
                "host, when a Honey Vagrant hatches. After a freeze of over a second (at most once a " +
                "minute) and every 10 minutes the line is also written 'so far', so a game that has to " +
                "be ended in the Task Manager still leaves its numbers. Send that log with a lag report. " +
                "Costs far less than 0.1 ms per frame.");
            // Float range 0 to 100. The version 5 step moves a stored 4 to the current default of
            // 3.
            minionAttackSpeedLimit = Bind(config, "8 - Performance", "Minion attack speed limit", 3f, 0f, 100f,
                "Above this attack speed multiplier (3 = +200%, beyond a normal run) Worker bees and the " +
                "Honey Vagrant's honey shot stop attacking faster; each attack deals that much more damage " +
                "instead, so their damage per second stays about the same (the honey shot exactly, Worker " +
                "bees within a few percent) with fewer shots, item procs and network messages. 0 = no limit " +
                "(values between 0 and 1 count as 1).");
            // The version 5 step turns a stored 15 into 8. Values above 100 in the file are
            // clamped to 100.
            minionStormCrowd = config.Bind(
                "8 - Performance",
                "Minion Frost Relic crowd size",
                8,
                new ConfigDescription(
                    "When the Frost Relic storm of a bee or the Honey Vagrant hits at least this many " +
                    "enemies per tick, it ticks every 2 seconds with 8 times the damage instead of " +
                    "4 times per second (same damage per second, an eighth of the hits and item " +
                    "procs); below half of it, it ticks normally again. Your own storm is never " +
                    "changed. 0 = never.",
                    new AcceptableValueRange<int>(0, 100)));
            // Not touched by UpdateOldDefaults, so an older config keeps whatever value it holds
            // here.
            honeyFieldCrowd = config.Bind(
                "8 - Performance",
                "Honey field crowd size",
                16,
                new ConfigDescription(
                    "With more bees and Honey Vagrants than this in a Honey Vagrant's field (with the " +
                    "default bee cap: the full swarms of two or more Hivekeepers together), they are " +
                    "healed once per second with twice the amount instead of twice per second (same " +
                    "healing per second, half the heal events). Players, drones and turrets are not " +
                    "counted and are always healed twice per second. 0 = never.",
                    new AcceptableValueRange<int>(0, 100)));

            // Must run after every entry is bound, because the migration writes to fields such as
            // revivesPerPlayer and beeExcludedItems that are null before that. It also runs before
            // the SettingChanged subscriptions below, so values it rewrites never increment
            // minionStatsStamp.
            UpdateOldDefaults(config);

            // Settings that change stats of living bees and Honey Vagrants update them at once.
            beeHealthPercent.SettingChanged += BumpMinionStats;
            beeArmor.SettingChanged += BumpMinionStats;
            queenHealthPercent.SettingChanged += BumpMinionStats;
            beeDamagePercent.SettingChanged += BumpMinionStats;
            beesInheritItems.SettingChanged += BumpMinionStats;
            queenInheritsItems.SettingChanged += BumpMinionStats;
            hiveStaysOnDeath.SettingChanged += BumpMinionStats;
            minionAttackSpeedLimit.SettingChanged += BumpMinionStats;

            // Called last, once every entry, perfSummary included, has been bound.
            Perf.Init();
        }

        /// <summary>
        /// Matches the EventHandler signature of SettingChanged, so one method serves every
        /// subscribed entry. Sender and arguments are ignored.
        /// </summary>
        private static void BumpMinionStats(object sender, EventArgs args)
        {
            // Only ever incremented, so the value carries no meaning beyond having changed. C#
            // arithmetic is unchecked by default, so past int.MaxValue it wraps to int.MinValue
            // instead of throwing.
            minionStatsStamp++;
        }

        // Entries a user never touched are moved to a newer default; user values stay as they are.
        // A config that never got a version entry counts as oldest version.
        private static void UpdateOldDefaults(ConfigFile config)
        {
            // Bound with default 1, so a file without this key, including a brand-new one, counts
            // as version 1 and runs every step below. On a fresh file the steps find only current
            // defaults and change nothing, except that the old revive key is created and removed
            // again.
            var version = config.Bind(
                "0 - Config",
                "Config version",
                1,
                "Used by the mod to update the default values of older versions. Do not change.");
            // A version of 5 or more returns at once. Below that, each step tests its own bound,
            // so a version 3 config runs only the version 4 and version 5 steps, in that order.
            if (version.Value >= configVersion)
            {
                return;
            }
            // version 2: ride duration 60 -> 20
            if (version.Value < 2 && Mathf.Abs(rideDuration.Value - 60f) < 0.01f)
            {
                rideDuration.Value = 20f;
            }
            // version 3: old revive entry -> one entry per player
            if (version.Value < 3)
            {
                // Runs for every config below version 3, whether or not the file still has the old
                // key; ReplaceOldReviveEntry handles both cases.
                ReplaceOldReviveEntry(config);
            }
            // version 4: Items bees never copy defaults got new entries
            if (version.Value < 4 && SameNames(beeExcludedItems.Value, OldExcludedDefault))
            {
                beeExcludedItems.Value = ExcludedDefault;
            }
            // version 5: gameplay values changed by a balance pass
            if (version.Value < 5)
            {
                // Each Move rewrites a value only if it still equals the old default, so a fresh
                // config, which already holds the new defaults, is unchanged. A value equal to an
                // old default moves even if it was set by hand: a Bee cap of 6 becomes 10.
                Move(stingerDamagePercent, 120f, 140f);
                Move(markBonusPercent, 50f, 100f);
                Move(whipDamagePercent, 350f, 450f);
                Move(baseMaxBees, 3, 4);
                Move(levelsPerExtraBee, 3, 2);
                Move(maxBeesCap, 6, 10);
                Move(spawnInterval, 3f, 2f);
                Move(beeHealthPercent, 40f, 50f);
                Move(nurseHealPercent, 2f, 3f);
                Move(guardBarrierPercent, 6f, 10f);
                Move(queenCooldown, 55f, 45f);
                Move(queenShotDamagePercent, 180f, 220f);
                Move(minionAttackSpeedLimit, 4f, 3f);
                Move(minionStormCrowd, 15, 8);
            }
            // Stored last, so the next start returns at the version check and no step runs a
            // second time.
            version.Value = configVersion;
        }

        /// <summary>
        /// Floats are compared with a 0.01 tolerance rather than for equality. With old default
        /// 120, a stored 120.004 moves to 140 while 121 stays. The new value still passes through
        /// the entry's range clamp.
        /// </summary>
        private static void Move(ConfigEntry<float> entry, float oldDefault, float newDefault)
        {
            if (Mathf.Abs(entry.Value - oldDefault) < 0.01f)
            {
                entry.Value = newDefault;
            }
        }

        /// <summary>
        /// Exact comparison for ints: with old default 3, a stored 3 becomes 4 and any other value
        /// stays.
        /// </summary>
        private static void Move(ConfigEntry<int> entry, int oldDefault, int newDefault)
        {
            if (entry.Value == oldDefault)
            {
                entry.Value = newDefault;
            }
        }

        // Same list of item names, compared ignoring case and spacing.
        private static bool SameNames(string a, string b)
        {
            // Both sides are normalised the same way first, so "A,b" and " a , B " match. "B, A"
            // and "A, B" do not, because names are compared by position.
            List<string> na = SplitNames(a);
            List<string> nb = SplitNames(b);
            // Different counts after empty parts are dropped mean different lists. The check also
            // keeps the index loop below inside both lists.
            if (na.Count != nb.Count)
            {
                return false;
            }
            for (int i = 0; i < na.Count; i++)
            {
                // Ordinal comparison ignoring case, so names match letter for letter regardless of
                // the current culture.
                if (!string.Equals(na[i], nb[i], StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }

        private static List<string> SplitNames(string list)
        {
            var result = new List<string>();
            // Null is treated as an empty string. Splitting "" yields one empty part, which the
            // length check drops, so null and "" both give an empty list. Empty parts from ",," or
            // a trailing comma are dropped the same way.
            foreach (string part in (list ?? "").Split(','))
            {
                string trimmed = part.Trim();
                if (trimmed.Length > 0)
                {
                    result.Add(trimmed);
                }
            }
            return result;
        }

        // The old revive entry is read and removed; a user who set it to 0 keeps revives
        // disabled, everyone else gets the new per-player default.
        private static void ReplaceOldReviveEntry(ConfigFile config)
        {
            const string oldKey = "Sacrifice revives per stage";
            var oldDefinition = new ConfigDefinition(hiveSection, oldKey);
            // Binding the old key with default -1 reads its stored value if the file still has it.
            // A file without the key yields -1, which is not 0, so a missing entry never switches
            // revives off. Binding also makes the key a live entry that Remove can take out.
            var oldValue = config.Bind(
                oldDefinition,
                -1,
                new ConfigDescription("Replaced by '" + revivesPerPlayerKey + "'."));
            // Only an explicit 0 is carried over. Any other old value, such as 3, leaves
            // revivesPerPlayer at the value it already holds.
            if (oldValue.Value == 0)
            {
                revivesPerPlayer.Value = 0;
            }
            // Remove drops the entry from the config, and Save writes the file at once, so the old
            // key no longer appears in it.
            config.Remove(oldDefinition);
            config.Save();
        }

        private static ConfigEntry<float> Bind(
            ConfigFile config, string section, string key, float value, float min, float max, string description)
        {
            // Attaches an AcceptableValueRange from min to max, which BepInEx uses to clamp both
            // stored and newly set values into range.
            return config.Bind(
                section,
                key,
                value,
                new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
        }
    }
}
