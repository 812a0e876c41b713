/*
 * Offers lists what a CacheState still lacks, and BlockReason tests one offer against the boss
 * key, the tier, the coins and the samples. Apply records a bought offer on the state. Apply makes
 * no checks itself, and none of these methods takes coins or samples, so a caller runs BlockReason
 * first. Offer ids name the upgrade kind, and every other id is a resource id.
 */
using System;
using System.Collections.Generic;

namespace ProvisioningCache.Core
{
    /// <summary>One thing the owner can buy; Tier is the cache tier needed to buy it.</summary>
    public sealed class Offer { public string Id, Name, Description = "", Sample = ""; public int Tier, Coins, SampleCount; }

    public static class Upgrades
    {
        /// <summary>
        /// Prices of the three one-time unlocks, and the samples a resource license needs.
        /// </summary>
        public const int AllocationCoins = 50, LockControlCoins = 75, RemoteAccessCoins = 100, LicenseSamples = 5;

        /// <summary>
        /// Everything not yet owned. Ids and prices follow from the tier and ranks alone, so a quote
        /// can be rebuilt from them for a refund.
        /// </summary>
        public static List<Offer> Offers(CacheState state)
        {
            var offers = new List<Offer>();
            // The tier offer's Tier is the current tier, so the tier rule in BlockReason never
            // blocks it; the boss key gates it instead.
            if (state.Tier < Catalog.MaxTier)
                offers.Add(new Offer { Id = "tier", Name = Catalog.TierNames[state.Tier] + " Cache", Tier = state.Tier, Coins = Catalog.TierPrices[state.Tier] });
            // Speed rank n needs a Tier n+1 cache, and the text only adds 0.25 to the current
            // speed, e.g. Speed 1.5 gives "1.5× → 1.75×".
            if (state.SpeedRank < Catalog.SpeedPrices.Length)
                offers.Add(new Offer { Id = "speed", Name = "Production Speed", Tier = state.SpeedRank + 1, Coins = Catalog.SpeedPrices[state.SpeedRank],
                    Description = state.Speed.ToString("0.##") + "× → " + (state.Speed + .25).ToString("0.##") + "× production speed" });
            // Storage follows the same rank-plus-one tier rule, and it compares the current
            // capacity with the minutes of the next rank.
            if (state.StorageRank < Catalog.MaxStorageRank)
                offers.Add(new Offer { Id = "storage", Name = "Storage", Tier = state.StorageRank + 1, Coins = Catalog.StoragePrices[state.StorageRank],
                    Description = Catalog.Duration(state.CapacityMinutes) + " → " + Catalog.Duration(Catalog.StorageMinutes[state.StorageRank + 1]) + " of storage" });
            // Both the tier needed and the price come from Catalog for the next rank.
            if (state.AllocationRank < Catalog.MaxAllocationRank)
                offers.Add(new Offer { Id = "max_allocation", Name = "Max Allocation", Tier = Catalog.AllocationTier(state.AllocationRank + 1), Coins = Catalog.AllocationPrice(state.AllocationRank + 1) });
            if (!state.AllocationUnlocked)
                offers.Add(new Offer { Id = "allocation", Name = "Allocation", Tier = 1, Coins = AllocationCoins, Description = "Split production between several resources." });
            if (!state.LockControlUnlocked)
                offers.Add(new Offer { Id = "lock_control", Name = "Lock Control", Tier = 1, Coins = LockControlCoins, Description = "Lock the cache so only you can collect." });
            if (!state.RemoteAccessUnlocked)
                offers.Add(new Offer { Id = "remote_access", Name = "Remote Access", Tier = 1, Coins = RemoteAccessCoins, Description = "Open your cache from anywhere: command, key or radial menu." });
            // Only resources that are licensable and still locked are offered; the sample needed
            // is the resource's own item id.
            foreach (Resource resource in Catalog.Resources)
                if (resource.Licensable && !state.Resources[resource.Id].Unlocked)
                    offers.Add(new Offer { Id = resource.Id, Name = resource.Name, Sample = resource.Id, Tier = resource.Tier, Coins = resource.Price, SampleCount = LicenseSamples });
            return offers;
        }

        /// <summary>"" when the offer can be bought, else the first rule that blocks it.</summary>
        public static string BlockReason(CacheState state, Offer offer, int coins, Func<string, bool> hasGlobalKey, Func<string, int> count)
        {
            // The boss rule comes first, so a locked tier reports its boss even when coins are
            // also short; BossKeys and BossNames are indexed by the current tier.
            if (offer.Id == "tier" && !hasGlobalKey(Catalog.BossKeys[state.Tier])) return "Defeat " + Catalog.BossNames[state.Tier] + " to unlock this tier.";
            if (offer.Tier > state.Tier) return "Requires a Tier " + offer.Tier + " cache.";
            if (coins < offer.Coins) return "Needs " + offer.Coins + " Coins.";
            // The count callback runs only for offers that need samples, which here are the
            // license offers.
            if (offer.SampleCount > 0 && count(offer.Sample) < offer.SampleCount) return "Needs " + offer.SampleCount + " " + offer.Name + " samples.";
            return "";
        }

        public static void Apply(CacheState state, Offer offer)
        {
            switch (offer.Id)
            {
                case "tier": state.Tier++; break;
                case "speed": state.SpeedRank++; break;
                case "storage": state.StorageRank++; break;
                case "max_allocation": state.AllocationRank++; break;
                case "allocation": state.AllocationUnlocked = true; break;
                case "lock_control": state.LockControlUnlocked = true; break;
                case "remote_access": state.RemoteAccessUnlocked = true; break;
                // Any id not listed above is taken as a resource id; an id not in Resources throws
                // KeyNotFoundException.
                default: state.Resources[offer.Id].Unlocked = true; break;
            }
        }
    }
}
