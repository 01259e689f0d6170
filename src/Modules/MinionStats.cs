/*
 * Hooks the game's stat recalculation so that, for Hivekeeper bodies only, the ordinary pass runs
 * first and its results are then replaced from the owner's recorded stats and the settings. Body
 * indices resolved from the catalog let every other character skip the work after one compare;
 * until they resolve, bodies are tested by component. A second hook on the worker Spit attack
 * scales damage by the factor the stat pass stored on each capped bee. Body-start handling counts
 * bees as fake actors and makes bees and queens ignore each other's colliders.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using EntityStates.FlyingVermin.Weapon;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Hivekeeper.Modules
{
	// Hivekeeper's stat handling.
	//
	// After the game's ordinary CharacterBody.RecalculateStats, a minion's maxima, attack
	// speed, damage, armour and crit are replaced with values derived from its owner and
	// the settings. On the server the minion keeps its own health and shield: the first
	// pass fills the pool, later passes grant only increases of the maxima.
	internal static class MinionStats
	{
		// Body indices of the minion kinds, resolved once the body catalog is available.
		internal static BodyIndex workerIndex = BodyIndex.None;
		internal static BodyIndex nurseIndex = BodyIndex.None;
		internal static BodyIndex guardIndex = BodyIndex.None;
		internal static BodyIndex queenIndex = BodyIndex.None;
		internal static bool indexReady;

		// Worker attack-speed limiting: the spit damage is scaled so the capped cadence
		// keeps the owner's damage output.
		private static bool spitHookActive;

		internal static void Init()
		{
			// The recalculation hook and the body hooks: needed on every machine, host
			// or client.
			On.RoR2.CharacterBody.RecalculateStats += CharacterBody_RecalculateStats;
			CharacterBody.onBodyStartGlobal += OnBodyStart;
			// Body indices exist once the body catalog initialises; until then bodies are
			// examined the slow way.
			BodyCatalog.availability.CallWhenAvailable(BuildBodyIndices);

			try
			{
				// Guarded separately, so a failed Spit hook leaves spitHookActive false.
				// ApplyOwnerStats then skips the cap and keeps spitDamageFactor at 1.
				HookSpit();
				spitHookActive = true;
			}
			catch (Exception e)
			{
				HivekeeperPlugin.Log.LogWarning(
					"Worker spit limit unavailable (the game changed): Workers attack at full speed. "
					+ e.Message);
			}

			// The Frost Relic rule for minions. Independently guarded.
			try { MinionStorms.Init(); }
			catch (Exception e)
			{
				HivekeeperPlugin.Log.LogWarning(
					"Frost Relic crowd rule unavailable: minion storms tick as usual. " + e.Message);
			}
		}

		/// <summary>
		/// Keeping the hook in its own non-inlined method means a failure to bind the Spit type is
		/// raised when HookSpit is compiled and called, inside Init's try, rather than when Init
		/// itself is compiled.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static void HookSpit()
		{
			On.EntityStates.FlyingVermin.Weapon.Spit.FireProjectile += Spit_FireProjectile;
		}

		private static void BuildBodyIndices()
		{
			try
			{
				workerIndex = IndexOf(BeeContent.bodies[0]);
				nurseIndex = IndexOf(BeeContent.bodies[1]);
				guardIndex = IndexOf(BeeContent.bodies[2]);
				queenIndex = IndexOf(QueenContent.queenBody);
				// Indexed counts an absent prefab as ready, so missing content does not force the
				// slow path, but a present prefab without an index does.
				indexReady = Indexed(BeeContent.bodies[0], workerIndex)
						  && Indexed(BeeContent.bodies[1], nurseIndex)
						  && Indexed(BeeContent.bodies[2], guardIndex)
						  && Indexed(QueenContent.queenBody, queenIndex);
				if (!indexReady)
					HivekeeperPlugin.Log.LogWarning(
						"Minion body indices unavailable; minions are found the slow way");
			}
			catch (Exception e)
			{
				// Callers fall back to component lookups while indexReady is false.
				HivekeeperPlugin.Log.LogWarning(
					"Minion body indices unavailable; minions are found the slow way: " + e.Message);
			}
		}

		private static BodyIndex IndexOf(GameObject bodyPrefab)
		{
			return bodyPrefab ? BodyCatalog.FindBodyIndex(bodyPrefab) : BodyIndex.None;
		}

		private static bool Indexed(GameObject bodyPrefab, BodyIndex index)
		{
			return !bodyPrefab || index != BodyIndex.None;
		}

		internal static bool IsMinionBody(BodyIndex index)
		{
			// The -1 test stops unresolved slots, which also hold -1, from matching a body whose
			// index is -1.
			return index != BodyIndex.None && (index == workerIndex || index == nurseIndex || index == guardIndex || index == queenIndex);
		}

		internal static bool IsBeeBody(BodyIndex index)
		{
			return index != BodyIndex.None && (index == workerIndex || index == nurseIndex || index == guardIndex);
		}

		// The owner's attack-speed scaling relative to its live base cadence. Dividing by
		// baseAttackSpeed records item and buff scaling without copying the owner's base
		// speed onto a minion, and it tracks changes after spawn.
		internal static float AttackSpeedMultiplier(CharacterBody owner)
		{
			// Example: attackSpeed 2.4 with baseAttackSpeed 1.2 gives 2. The base is floored at
			// 0.01 to avoid dividing by zero, and the result is floored at 0.1.
			return Mathf.Max(0.1f, owner.attackSpeed / Mathf.Max(owner.baseAttackSpeed, 0.01f));
		}

		// The configured worker cap; 0 means no cap.
		internal static float AttackSpeedLimit()
		{
			float limit = Settings.minionAttackSpeedLimit.Value;
			// Example: a setting of 0.5 becomes 1, 3 stays 3, and 0 or any negative value disables
			// the cap.
			return limit > 0f ? Mathf.Max(1f, limit) : 0f;
		}

		// Count bees as fake actors and keep newly started minions from colliding with
		// the minions of the other kind.
		private static void OnBodyStart(CharacterBody body)
		{
			try
			{
				// Before indices resolve, every starting body falls through to the component
				// lookup.
				if (!body || (indexReady && !IsMinionBody(body.bodyIndex)))
					return;

				var minion = body.GetComponent<HiveMinion>();
				if (!minion)
					return;

				if (minion is BeeContent.HiveBee)
					body.fakeActorCounter += 1;

				IgnoreOtherMinions(minion);
			}
			catch (Exception e) { Guard.Fail(PerfSite.BodyStart, e); }
		}

		// Collider and rigidbody ignores between a spawned minion and every live minion
		// of the other kind (bee against queen).
		internal static void IgnoreOtherMinions(HiveMinion minion)
		{
			if (!minion)
				return;
			bool bee = minion is BeeContent.HiveBee;
			foreach (var other in HiveMinion.instances)
			{
				// Same-kind pairs are skipped, so bees never ignore bees and queens never ignore
				// queens.
				if (!other || other == minion || (other is BeeContent.HiveBee) == bee)
					continue;
				// IgnoreCollisions always takes the bee first, whichever side just spawned.
				if (bee)
					IgnoreCollisions(minion, other);
				else
					IgnoreCollisions(other, minion);
			}
		}

		private static void IgnoreCollisions(HiveMinion bee, HiveMinion queen)
		{
			// Only the bee's first Collider is used, against every Collider on the queen. A pair
			// is skipped while either collider is disabled.
			var beeCollider = bee.GetComponent<Collider>();
			if (beeCollider)
				foreach (var other in queen.GetComponents<Collider>())
					if (other.enabled && beeCollider.enabled)
						Physics.IgnoreCollision(beeCollider, other);

			var motor = bee.GetComponent<CharacterMotor>();
			var rb = queen.GetComponent<Rigidbody>();
			// The early return keeps the queen's rigidbody from being added twice.
			if (!motor || !rb || Array.IndexOf(motor.ignoredRigidbodies, rb) >= 0)
				return;
			// The array is rebuilt rather than appended, so destroyed entries are dropped at the
			// same time.
			var ignored = new List<Rigidbody>();
			foreach (var ig in motor.ignoredRigidbodies)
				if (ig)
					ignored.Add(ig);
			ignored.Add(rb);
			motor.ignoredRigidbodies = ignored.ToArray();
		}

		// Replace the temporary body maxima while the ordinary recalculation computes inventory,
		// class and buff stats, then finalise minion health/shield from those same stats once.
		private static void CharacterBody_RecalculateStats(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
		{
			// Body-index compare: this hook fires across every runtime character,
			// so the common case must not pay a component lookup.
			if (indexReady && !IsMinionBody(self.bodyIndex))
			{
				Perf.statRecalcs++;
				orig(self);
				return;
			}
			// Timing for the profiler: capture the health values, replace maxima while
			// the game computes its ordinary recalculation, then apply the owner stats.
			long t0 = Perf.on ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
			HiveMinion minion = null;
			bool server = false;
			float healthBefore = 0f, shieldBefore = 0f;
			float maxHealthBefore = 0f, maxShieldBefore = 0f;

			try
			{
				minion = self.GetComponent<HiveMinion>();
				// Outside a run the minion is treated as an ordinary body.
				if (minion && RoR2.Run.instance)
				{
						HealthComponent healthComponent = self.healthComponent;
						// Own health and shield are tracked only when this machine is the server
						// and the body has a HealthComponent; clients keep the values the server
						// sends.
						server = NetworkServer.active && healthComponent;
						healthBefore = server ? healthComponent.health : 0f;
						shieldBefore = server ? healthComponent.shield : 0f;
						// The maxima from before this pass are kept on every machine; the server
						// uses them later to grant only increases.
						maxHealthBefore = self.maxHealth;
						maxShieldBefore = self.maxShield;

						// Before the recalculation, substitute the last uncapped maxima
						// (or a sentinel before the first pass).
						if (server)
						{
							// These replace the owner-derived maxima written by the previous pass.
							// After orig, ApplyOwnerStats records the game's results as the new
							// uncapped maxima.
							self.maxHealth = minion.hasVanillaStats ? minion.vanillaMaxHealth : float.MaxValue;
							self.maxShield = minion.hasVanillaStats ? minion.vanillaMaxShield : float.MaxValue;
						}
				}
				else
				{
					// Resetting to null routes the body through the plain path below.
					minion = null;
				}
			}
			catch (Exception e) { Guard.Fail(PerfSite.StatsHook, e); minion = null; }

			// Every path calls orig exactly once, so a failure in the capture above still lets the
			// game recalculate the body normally.
			if (!minion)
			{
				Perf.statRecalcs++;
				orig(self);
				return;
			}

			orig(self);

			// A failure here leaves the game's stats from orig in place, plus whatever fields
			// ApplyOwnerStats had already written.
			try { ApplyOwnerStats(self, minion, server, healthBefore, shieldBefore, maxHealthBefore, maxShieldBefore); }
			catch (Exception e) { Guard.Fail(PerfSite.StatsHook, e); }

			if (t0 != 0)
				Perf.MinionRecalc(System.Diagnostics.Stopwatch.GetTimestamp() - t0);
			else
				Perf.minionRecalcs++;
		}

		private static void ApplyOwnerStats(CharacterBody self, HiveMinion minion, bool server,
			float healthBefore, float shieldBefore, float maxHealthBefore, float maxShieldBefore)
		{
			HealthComponent healthComponent = self.healthComponent;
			// The game's maxima, uncapped.
			float vanillaMaxHealth = self.maxHealth;
			float vanillaMaxShield = self.maxShield;
			if (server)
			{
				minion.hasVanillaStats = true;
				minion.vanillaMaxHealth = vanillaMaxHealth;
				minion.vanillaMaxShield = vanillaMaxShield;
			}

			var bee = minion as BeeContent.HiveBee;
			var ownerMaster = GetOwnerMaster(self);
			var source = StatsSource(ownerMaster);
			// A usable owner body refreshes and returns the master's record. Without one, a minion
			// that has never scaled falls back to a record saved earlier on the master. A minion
			// that has scaled gets null and reuses its cached owner* values.
			var record = source ? HiveOwnerStats.Remember(ownerMaster, source)
				: !minion.hasOwnerStats ? HiveOwnerStats.Of(ownerMaster) : null;
			if (record)
			{
				// The owner's health and shield both count toward the minion's pool.
					float percent = bee ? Settings.beeHealthPercent.Value : Settings.queenHealthPercent.Value;
					// Example: an owner with 400 health and 100 shield at 50 percent gives a pool
					// of 250. The pool never drops below 1.
					float pool = Mathf.Max(1f, (record.maxHealth + record.maxShield) * percent / 100f);
					// Keep the minion's own shield share of the game's maxima.
					minion.hasOwnerStats = true;
					float ownerTotal = vanillaMaxHealth + vanillaMaxShield;
					float shieldFraction = ownerTotal > 0f ? Mathf.Clamp01(vanillaMaxShield / ownerTotal) : 0f;
					// Example: game maxima of 300 health and 100 shield give a shield fraction of
					// 0.25, so a 250 pool splits into 62.5 shield and 187.5 health. The pool - 1
					// cap always leaves at least 1 health.
					minion.ownerMaxShield = Mathf.Min(pool * shieldFraction, pool - 1f);
					minion.ownerMaxHealth = pool - minion.ownerMaxShield;
				minion.ownerAttackSpeedMultiplier = record.attackSpeedMultiplier;
				// Owner crit, applied below unless the minion inherits items.
				minion.ownerCrit = record.crit;
				// Only bees take owner damage; the queen keeps the damage the game computed.
				// Example: owner damage 20 at 50 percent gives 20 * 50 / 100 / 2 = 5.
				if (bee)
					minion.ownerDamage = record.damage * Settings.beeDamagePercent.Value / 100f / 2f;

				// Remember the owner values used, for the refresh's change check.
					minion.srcMaxHealth = record.maxHealth;
					minion.srcMaxShield = record.maxShield;
					minion.srcDamage = record.damage;
					minion.srcCrit = record.crit;
					minion.srcAttackSpeedMultiplier = record.attackSpeedMultiplier;
				// The stamp lets HiveMinion.Refresh notice a settings change even when the owner
				// is unchanged.
				minion.srcStamp = Settings.minionStatsStamp;
			}
			else if (!minion.hasOwnerStats)
			{
				// No owner values yet: keep the game's own stats.
				return;
			}

			if (minion.ownerAttackSpeedMultiplier > Perf.ownerAttackSpeedMax)
				Perf.ownerAttackSpeedMax = minion.ownerAttackSpeedMultiplier;

			// Reached with a fresh record or with owner* values cached by an earlier pass.
			self.maxHealth = minion.ownerMaxHealth;
			self.maxShield = minion.ownerMaxShield;

			// Worker spit limiting: above the configured cap a bee attacks at the cap, and
			// the FireProjectile hook below scales its spit damage by the lost cadence.
			float minionAttackSpeed = minion.ownerAttackSpeedMultiplier;
			if (bee)
			{
				float limit = AttackSpeedLimit();
				float factor = 1f;
				// Without the Spit hook the cap is not applied, because nothing could make up the
				// lost damage.
				if (spitHookActive && limit > 0f && minionAttackSpeed > limit)
				{
					float nominal = self.baseAttackSpeed * limit;
					float actual = self.baseAttackSpeed * minionAttackSpeed;
					// The factor is SpitCycle at the capped cadence divided by SpitCycle at the
					// uncapped one. The Spit hook multiplies damage by it only when it exceeds 1.
					factor = BeeContent.SpitCycle(nominal) / BeeContent.SpitCycle(actual);
					minionAttackSpeed = limit;
				}
				// Reset to 1 on every bee pass, so lowering the owner's speed or the cap removes
				// an earlier bonus.
				bee.spitDamageFactor = factor;
			}
			// The owner's multiplier is applied to the minion's own base speed, not copied as an
			// absolute speed.
			self.attackSpeed = self.baseAttackSpeed * minionAttackSpeed;
			if (bee)
				self.damage = minion.ownerDamage;
			// Bees get the configured bonus armour.
			if (bee)
				self.armor += Settings.beeArmor.Value;
			// Crit follows the owner unless the minion inherits items.
			if (!(bee ? Settings.beesInheritItems.Value : Settings.queenInheritsItems.Value))
				self.crit = minion.ownerCrit;

			// Barrier and hull follow the new maxima.
			self.maxBarrier = self.maxHealth + self.maxShield;
			self.maxHull = self.maxHealth + self.maxShield;

			// Owned health and shield are meaningful only on the server.
			if (!server || !healthComponent.alive)
				return;

			// Initialise the minion's own pool once.
			// After that, owner/item maximum changes are relative grants, capped at the new
			// maxima; damage and downward maxima changes do not override the minion's health.
			if (!minion.healthInitialized)
			{
				minion.healthInitialized = true;
				healthBefore = self.maxHealth;
				shieldBefore = self.maxShield;
			}
			else
			{
				// Example: health 80 with the maximum going from 100 to 150 gives 130. If the
				// maximum instead falls to 60, health becomes min(80, 60) = 60. Damage taken since
				// the last pass is kept because only the rise in the maximum is added.
				healthBefore = Mathf.Min(healthBefore + Mathf.Max(0f, self.maxHealth - maxHealthBefore), self.maxHealth);
				shieldBefore = Mathf.Min(shieldBefore + Mathf.Max(0f, self.maxShield - maxShieldBefore), self.maxShield);
			}
			// Set through the networked properties so clients receive the values.
			if (!Mathf.Approximately(healthComponent.health, healthBefore)) healthComponent.Networkhealth = healthBefore;
			if (!Mathf.Approximately(healthComponent.shield, shieldBefore)) healthComponent.Networkshield = shieldBefore;
		}

		// Scale a capped bee's Spit damage by the factor its last stat pass computed.
		// Every other spit in the game pays one lookup and a float compare.
		private static void Spit_FireProjectile(On.EntityStates.FlyingVermin.Weapon.Spit.orig_FireProjectile orig, Spit self)
		{
			float factor = 1f;
			try
			{
				CharacterBody body = self.characterBody;
				// Before indices resolve, every Spit does the component lookup; afterwards only
				// bee bodies do.
				if (body && (!indexReady || IsBeeBody(body.bodyIndex)))
				{
					var bee = body.GetComponent<BeeContent.HiveBee>();
					if (bee)
						factor = bee.spitDamageFactor;
				}
			}
			catch (Exception e) { Guard.Fail(PerfSite.Spit, e); }

			// Written as !(factor > 1f) so a NaN factor also takes the unscaled path.
			if (!(factor > 1f))
			{
				orig(self);
				return;
			}

			float damageStat = self.damageStat;
			// The damage stat is raised only for this call and restored in finally, even if orig
			// throws, so the state keeps its own value for later shots.
			self.damageStat = damageStat * factor;
			// Count limited spits once, on the authority.
			if (self.isAuthority)
				Perf.spitsLimited++;
			try { orig(self); }
			finally { self.damageStat = damageStat; }
		}

		// The owner body minions scale from, or null when it is missing, has not started,
		// or is a remote-op body while the hive stays on death.
		internal static CharacterBody StatsSource(CharacterMaster ownerMaster)
		{
			CharacterBody ownerBody = ownerMaster ? ownerMaster.GetBody() : null;
			if (!ownerBody || !ownerBody.hasStarted)
				return null;
			// With hiveStaysOnDeath set, a remote-op owner body yields null, so minions keep their
			// cached owner values.
			return ownerBody.isRemoteOp && Settings.hiveStaysOnDeath.Value ? null : ownerBody;
		}

		// The owner body when it is present, not remote-op and alive, else null.
		internal static CharacterBody LivingOwnerBody(CharacterMaster ownerMaster)
		{
			CharacterBody ownerBody = ownerMaster ? ownerMaster.GetBody() : null;
			return ownerBody && !ownerBody.isRemoteOp && ownerBody.healthComponent
				   && ownerBody.healthComponent.alive ? ownerBody : null;
		}

		// Owner body via MinionOwnership, or null.
		internal static CharacterBody GetOwner(CharacterBody minion)
		{
			CharacterMaster ownerMaster = GetOwnerMaster(minion);
			return ownerMaster ? ownerMaster.GetBody() : null;
		}

		// Owner master via MinionOwnership. The master outlives its body between
		// respawns, so callers can hold an owner that is briefly bodyless.
		internal static CharacterMaster GetOwnerMaster(CharacterBody minion)
		{
			CharacterMaster master = minion ? minion.master : null;
			CharacterMaster ownerMaster = master && master.minionOwnership ? master.minionOwnership.ownerMaster : null;
			// The conditional turns a destroyed Unity master, which compares false, into a real
			// null for callers.
			return ownerMaster ? ownerMaster : null;
		}
	}
}
