/*
 * Binds a cache state to a nonzero user and id pair, or clears the binding, and advances
 * production to the given time before each change.
 */
using System;

namespace ProvisioningCache.Core
{
    public static class CacheBinding
    {
        public static void Attach(CacheState state, long user, uint id, double now)
        {
            // Zero is the unbound marker that Pause writes.
            if (user == 0 || id == 0) throw new ArgumentException("Invalid cache binding.");
            bool sameObject = state.BoundUser == user && state.BoundId == id;
            Production.Advance(state, now, sameObject);
            state.BoundUser = user; state.BoundId = id;
        }

        public static void Pause(CacheState state, double now)
        {
            Production.Advance(state, now, false);
            state.BoundUser = 0; state.BoundId = 0;
        }
    }
}
