/*
 * Debug operations on a cache state: Reset rebuilds the defaults while keeping the binding and
 * clock, Max raises every rank and unlock, and Fill runs production forward without moving the
 * stored clock.
 */
using System;

namespace ProvisioningCache.Core
{
    public static class CacheDebug
    {
        public static CacheState Reset(CacheState current)
        {
            return new CacheState { BoundUser = current.BoundUser, BoundId = current.BoundId, LastWorldSeconds = current.LastWorldSeconds };
        }

        public static void Max(CacheState state)
        {
            state.Tier = Catalog.MaxTier; state.SpeedRank = Catalog.SpeedPrices.Length; state.StorageRank = Catalog.MaxStorageRank;
            state.AllocationRank = Catalog.MaxAllocationRank; state.AllocationUnlocked = state.LockControlUnlocked = state.RemoteAccessUnlocked = true;
            foreach (Resource resource in Catalog.Resources) if (resource.Licensable) state.Resources[resource.Id].Unlocked = true;
        }

        public static void Fill(CacheState state)
        {
            // Guards the division below, since with nothing assigned the time span would be
            // infinite.
            if (state.AssignedMultiplier <= 0d) throw new InvalidOperationException("Assign production before filling storage.");
            double pausedAt = state.LastWorldSeconds;
            // Example: 30 capacity minutes, allocation 0.7 and assigned 0.7 give a span of 30 * 60
            // * 0.7 / 0.7 = 1800 seconds.
            Production.Advance(state, pausedAt + state.CapacityMinutes * 60 * state.AllocationMultiplier / state.AssignedMultiplier, true);
            state.LastWorldSeconds = pausedAt;
        }
    }
}
