/*
 * Stores an owner's last maxima, damage, crit and attack-speed multiplier on its master. A minion
 * whose stat pass finds no usable owner body can then still scale from values an earlier pass
 * saved.
 */
using RoR2;
using UnityEngine;

namespace Hivekeeper.Modules
{
	// An owner's stat values, remembered on its master for the next marking pass when
	// the owner's body is not available.
	public class HiveOwnerStats : MonoBehaviour
	{
		internal float maxHealth;
		internal float maxShield;
		internal float damage;
		internal float crit;

		internal static HiveOwnerStats Of(CharacterMaster ownerMaster)
		{
			return ownerMaster ? ownerMaster.GetComponent<HiveOwnerStats>() : null;
		}

		// Capture the owner's current values and return the record.
		internal static HiveOwnerStats Remember(CharacterMaster ownerMaster, CharacterBody owner)
		{
			// Reuses the component already on the master, so this method leaves each master with
			// at most one record.
			var record = ownerMaster.GetComponent<HiveOwnerStats>();
			if (!record)
				record = ownerMaster.gameObject.AddComponent<HiveOwnerStats>();
			record.maxHealth = owner.maxHealth;
			record.maxShield = owner.maxShield;
			record.damage = owner.damage;
			record.crit = owner.crit;
			record.attackSpeedMultiplier = MinionStats.AttackSpeedMultiplier(owner);
			return record;
		}

		// The owner's scaling relative to its live base attack speed.
		internal float attackSpeedMultiplier = 1f;
	}
}
