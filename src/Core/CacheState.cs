/*
 * Holds one cache's progress: upgrade ranks, unlock flags, per-resource allocation and stock, and
 * the binding and clock used when production advances. Derived properties turn those ranks into
 * speed, allocation and capacity.
 */
using System;
using System.Collections.Generic;

namespace ProvisioningCache.Core
{
    public sealed class ResourceState { public bool Unlocked; public int Percent; public int Stored; public double Progress; }

    public sealed class CacheState
    {
        public int Tier = 1, SpeedRank, StorageRank, AllocationRank;
        public bool AllocationUnlocked, LockControlUnlocked, Locked, RemoteAccessUnlocked;
        public readonly Dictionary<string, ResourceState> Resources = new Dictionary<string, ResourceState>();
        public double LastWorldSeconds; public long BoundUser; public uint BoundId;

        /// <summary>
        /// Every catalog resource gets an entry. Wood starts unlocked at 70 percent, which is the
        /// allocation ceiling at tier 1 with no allocation ranks.
        /// </summary>
        public CacheState() { foreach (Resource r in Catalog.Resources) Resources.Add(r.Id, new ResourceState()); Resources["Wood"].Unlocked = true; Resources["Wood"].Percent = 70; }
        public double Speed { get { return 1 + .25 * SpeedRank; } }
        /// <summary>
        /// Example: Tier 3 and AllocationRank 2 give 70 + 20 + 10 = 100.
        /// </summary>
        public int MaxAllocation { get { return 70 + 10 * (Tier - 1) + 5 * AllocationRank; } }
        public double AssignedMultiplier { get { int total = 0; foreach (ResourceState r in Resources.Values) if (r.Unlocked) total += r.Percent; return total / 100d; } }
        public double AllocationMultiplier { get { return MaxAllocation / 100d; } }
        public int CapacityMinutes { get { return Catalog.StorageMinutes[StorageRank]; } }
        public double Capacity { get { return CapacityMinutes * Speed * AllocationMultiplier; } }
        /// <summary>
        /// Capacity and UsedWork are in work units, so dividing by work per minute turns stored
        /// work back into minutes.
        /// </summary>
        public double StoredMinutes { get { return UsedWork / (Speed * AllocationMultiplier); } }
        public double RemainingMinutes { get { return Math.Max(0, CapacityMinutes - StoredMinutes); } }
        public double UsedWork { get { double used = 0; foreach (Resource r in Catalog.Resources) { ResourceState state = Resources[r.Id]; used += state.Stored * r.Work + state.Progress; } return used; } }
    }

}
