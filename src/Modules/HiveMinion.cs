/*
 * Tags a helper creature and, on a fixed-step timer, marks its stats dirty when the owner's values
 * or the settings stamp differ from those the last stat pass recorded, or on every
 * forcedRefreshEvery-th tick regardless. Enable and disable keep a static list and two object sets
 * of live minions in step, giving constant-time minion and bee tests. MinionStats writes the src*,
 * owner* and vanilla* fields during its pass, and Refresh only reads them.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Hivekeeper.Modules
{
	// Marks a Hivekeeper minion and keeps its stats in step with its owner's. The owner is
	// resolved through MinionOwnership on demand rather than captured at spawn.
	public class HiveMinion : MonoBehaviour
	{
		public static float statsRefreshInterval = 2f; // fail-safe trigger period (seconds)
		public static int forcedRefreshEvery = 10;     // ... at most every Nth tick (20 s)

		/// <summary>
		/// Entries exist only while the component is enabled. IgnoreOtherMinions walks this list.
		/// </summary>
		internal static readonly List<HiveMinion> instances = new List<HiveMinion>();
		private static readonly HashSet<GameObject> minionObjects = new HashSet<GameObject>(ObjectReferenceComparer.instance);
		private static readonly HashSet<GameObject> beeObjects = new HashSet<GameObject>(ObjectReferenceComparer.instance);

		internal CharacterBody body;
		private float refreshTimer;
		private int quietRefreshes;

		// The minion's own health pool state and the game's last uncapped maxima.
		internal bool healthInitialized;
		internal bool hasVanillaStats;
		internal float vanillaMaxHealth;
		internal float vanillaMaxShield;

		// Last stat-marking cycle's owner values; used when the owner is missing.
		internal bool hasOwnerStats;
		internal float ownerMaxHealth;
		internal float ownerMaxShield;
		internal float ownerDamage;
		internal float ownerCrit;
		internal float ownerAttackSpeedMultiplier = 1f;

		// The owner values the last marking cycle read. A fail-safe refresh is skipped
		// while the owner still shows these values.
		internal float srcMaxHealth;
		internal float srcMaxShield;
		internal float srcDamage;
		internal float srcCrit;
		internal float srcAttackSpeedMultiplier;
		internal int srcStamp = -1;

		protected void Awake()
		{
			body = GetComponent<CharacterBody>();
			// The minion's spawn frame, for the profiler.
			Perf.minionSpawnFrame = Time.frameCount;
			// Count the inventory changes on minions.
			if (body)
				body.onInventoryChanged += CountInventoryChange;
		}

		protected void OnDestroy()
		{
			if (body)
				body.onInventoryChanged -= CountInventoryChange;
		}

		protected void OnEnable()
		{
			instances.Add(this);
			minionObjects.Add(gameObject);
			if (this is BeeContent.HiveBee)
				beeObjects.Add(gameObject);

			Perf.sawHivekeeper = true;
		}

		protected void OnDisable()
		{
			instances.Remove(this);
			minionObjects.Remove(gameObject);
			beeObjects.Remove(gameObject);
		}

		// O(1) type checks for generic code paths.
		internal static bool IsMinionObject(GameObject gameObject)
		{
			// The Count check skips hashing while no minion is enabled.
			return minionObjects.Count > 0 && minionObjects.Contains(gameObject);
		}

		internal static bool IsBeeObject(GameObject gameObject)
		{
			return beeObjects.Count > 0 && beeObjects.Contains(gameObject);
		}

		private static void CountInventoryChange()
		{ Perf.minionInventoryChanges++; }

		protected void FixedUpdate()
		{
			// refreshTimer starts at 0, so the first FixedUpdate after spawn runs Refresh at once.
			// The timer is reset before the body check, so a missing body is retried only once per
			// interval.
			refreshTimer -= Time.fixedDeltaTime;
			if (refreshTimer > 0f)
				return;
			refreshTimer = statsRefreshInterval;

			if (!body)
				return;

			var start = Perf.Begin();
			// A failure in Refresh goes to Guard, so one bad minion does not stop the timer, and
			// the Perf sample still closes.
			try { Refresh(); }
			catch (Exception e) { Guard.Fail(PerfSite.MinionRefresh, e); }
			Perf.End(PerfSite.MinionRefresh, start);
		}

		/// <summary>
		/// The pre-increment runs first on every call. With forcedRefreshEvery 10, an unchanged
		/// owner returns early on ticks 1 through 9 and is marked on the 10th. A minion with no
		/// owner stats yet is marked on every tick.
		/// </summary>
		private void Refresh()
		{
			// A changed owner value or settings stamp is marked immediately. Otherwise
			// the fail-safe mark is skipped until the forced refresh is due.
			if (++quietRefreshes < forcedRefreshEvery && hasOwnerStats
				&& srcStamp == Settings.minionStatsStamp && !OwnerChanged())
				return;
			quietRefreshes = 0;
			// Marking only flags the body; the later recalculation goes through MinionStats' hook,
			// which refills the src fields.
			body.MarkAllStatsDirty();
			Perf.minionRefreshMarks++;
		}

		// True when the owner's values differ from the ones the last marking read.
		private bool OwnerChanged()
		{
			CharacterBody source = MinionStats.StatsSource(MinionStats.GetOwnerMaster(body));
			// With no usable owner body there is nothing to compare, so only the forced tick or a
			// stamp change marks.
			if (!source)
				return false;
			return source.maxHealth != srcMaxHealth
				|| source.maxShield != srcMaxShield
				|| source.damage != srcDamage
				|| source.crit != srcCrit
				|| MinionStats.AttackSpeedMultiplier(source) != srcAttackSpeedMultiplier;
		}
	}
}
