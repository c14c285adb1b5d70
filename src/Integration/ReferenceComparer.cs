/*
 * Compares and hashes by object identity, so a dictionary key such as a Container matches only
 * that same object, whatever equality the type overrides.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace IxraRio.Integration
{
    /// <summary>Equality by reference identity, ignoring any overridden equality operators.</summary>
    internal sealed class ReferenceComparer<T> : IEqualityComparer<T> where T : class
    {
        public static readonly ReferenceComparer<T> Instance = new ReferenceComparer<T>();

        public bool Equals(T a, T b)
        {
            return (object)a == (object)b;
        }

        public int GetHashCode(T o)
        {
            return RuntimeHelpers.GetHashCode(o);
        }
    }
}
