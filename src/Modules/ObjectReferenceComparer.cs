/*
 * Equality and hashing by object identity for GameObject dictionary keys, so a destroyed object,
 * which Unity's own equality treats as null, still matches its entry.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Hivekeeper.Modules
{
    /// <summary>
    /// Compares game objects by reference, bypassing Unity's overridden
    /// equality, so destroyed objects stay distinct keys.
    /// </summary>
    internal sealed class ObjectReferenceComparer : IEqualityComparer<GameObject>
    {
        internal static readonly ObjectReferenceComparer instance = new ObjectReferenceComparer();

        public bool Equals(GameObject a, GameObject b)
        {
            return (object)a == (object)b;
        }

        public int GetHashCode(GameObject gameObject)
        {
            // The identity hash, which ignores any override, stays consistent with Equals.
            return RuntimeHelpers.GetHashCode(gameObject);
        }
    }
}
