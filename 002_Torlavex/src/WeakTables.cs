/*
 * Extension methods over a ConditionalWeakTable whose values are Lazy wrappers. GetOrBuild returns
 * the cached value, building it once per key on first request. TryGetBuilt reads a finished value
 * without starting a build or waiting for one.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Torlavex
{
    // A value that is built on first use and reused after, where the thing it is about can be thrown
    // away. The table is the cache's lifetime: it holds nothing of the key, so the value goes with it
    // when the caller lets go, and a second object at a reused address cannot pick up the first one's
    // result, which a dictionary keyed by the thing itself would not guarantee.
    //
    // The lazy guards against two threads asking at once, each finding nothing and each building:
    // building happens on whichever thread asks first, and the other waits for it.
    public static class WeakTables
    {
        public static TValue GetOrBuild<TKey, TValue>(this ConditionalWeakTable<TKey, Lazy<TValue>> table,
            TKey key, Func<TKey, TValue> build) where TKey : class
        {
            if (table.TryGetValue(key, out var value)) return value.Value;
            // GetValue may run its factory more than once under a race, but it keeps one Lazy per
            // key and returns that one, so build runs once per key. With a factory and
            // ExecutionAndPublication, a Lazy keeps an exception thrown by build, and every later
            // call for that key rethrows it.
            return table.GetValue(key, k => new Lazy<TValue>(() => build(k), LazyThreadSafetyMode.ExecutionAndPublication)).Value;
        }

        // Whether building happened, without building it: for a caller that reports what a visit cost
        // and does not want to charge the visit that built it.
        public static bool TryGetBuilt<TKey, TValue>(this ConditionalWeakTable<TKey, Lazy<TValue>> table,
            TKey key, out TValue value) where TKey : class
        {
            // IsValueCreated is still false while another thread is building, or after the build
            // threw, so this returns false instead of waiting or rethrowing.
            if (table.TryGetValue(key, out var entry) && entry.IsValueCreated)
            { value = entry.Value; return true; }
            value = default;
            return false;
        }
    }
}
