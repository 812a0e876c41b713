using System;
using System.Collections.Generic;

namespace ProvisioningCache.Core
{
    public static class Production
    {
        /// <summary>Floating-point slack, so work summed in small steps still completes an item.</summary>
        const double Slack = 0.000001;

        /// <summary>
        /// Brings production up to now. A pause accrues nothing; otherwise work is capped by the free
        /// storage, for example 30 min at 70% fills the 21 units of a new cache.
        /// </summary>
        public static void Advance(CacheState state, double now, bool continuous)
        {
            double elapsed = Math.Max(0, now - state.LastWorldSeconds);
            state.LastWorldSeconds = now;
            double assigned = state.AssignedMultiplier;
            if (!continuous || assigned <= 0) return;
            double work = Math.Min(elapsed / 60 * state.Speed, Math.Max(0, state.Capacity - state.UsedWork) / assigned);
            foreach (Resource resource in Catalog.Resources)
            {
                ResourceState r = state.Resources[resource.Id];
                if (!r.Unlocked || r.Percent <= 0) continue;
                r.Progress += work * r.Percent / 100;
                while (r.Progress >= resource.Work - Slack) { r.Stored++; r.Progress = Math.Max(0, r.Progress - resource.Work); }
            }
        }

        /// <summary>
        /// The request is the whole allocation, so an id it leaves out is set to 0; a refusal leaves
        /// the state unchanged.
        /// </summary>
        public static bool Allocate(CacheState state, IReadOnlyDictionary<string, int> percents, out string message)
        {
            int total = 0, active = 0;
            foreach (KeyValuePair<string, int> item in percents)
            {
                if (item.Value < 0 || item.Value > 100) { message = "Each resource must be from 0% to 100%."; return false; }
                if (item.Value == 0) continue;
                ResourceState r;
                if (!state.Resources.TryGetValue(item.Key, out r) || !r.Unlocked) { message = "License " + (Catalog.Find(item.Key)?.Name ?? item.Key) + " before producing it."; return false; }
                total += item.Value; active++;
            }
            if (total > state.MaxAllocation) { message = "Total allocation cannot exceed " + state.MaxAllocation + "%."; return false; }
            if (!state.AllocationUnlocked && active > 1) { message = "Upgrade Allocation to split your production."; return false; }
            foreach (KeyValuePair<string, ResourceState> r in state.Resources) { int percent; r.Value.Percent = percents.TryGetValue(r.Key, out percent) ? percent : 0; }
            message = "Allocation saved.";
            return true;
        }
    }
}
