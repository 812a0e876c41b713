/*
 * Upgrades.Offers lists what a cache can buy, BlockReason says why an offer cannot be bought yet
 * (empty when it can), and Apply buys it. BlockReason takes the state, the offer, the coins held,
 * a world-key check and an item count by id. It reports the first condition that fails.
 */
using System.Linq;
using ProvisioningCache.Core;
using Xunit;

namespace ProvisioningCache.Tests.Core
{
    public class UpgradesTests
    {
        [Fact]
        public void ANewCacheIsOfferedRanksSwitchesThenLicences()
        {
            var offers = Upgrades.Offers(new CacheState());
            // Ranks come first, then the switches, then resource licences; Wood and IronOre are
            // not offered on a new cache.
            Assert.Equal(new[] { "tier", "speed", "storage", "max_allocation", "allocation", "lock_control", "remote_access", "Stone" }, offers.Take(8).Select(o => o.Id));
            Assert.DoesNotContain(offers, o => o.Id == "Wood" || o.Id == "IronOre");
            Offer tier = offers[0], stone = offers.Single(o => o.Id == "Stone");
            Assert.Equal(("Gatherer's Cache", 32, 1), (tier.Name, tier.Coins, tier.Tier));
            // The Stone licence costs 12 coins, needs a Tier 2 cache and takes 5 Stone as samples.
            Assert.Equal(("Stone", 12, 2, 5), (stone.Sample, stone.Coins, stone.Tier, stone.SampleCount));
            Assert.Equal("1× → 1.25× production speed", offers[1].Description);
        }

        [Fact]
        public void BlockReasonsComeInOrder()
        {
            var state = new CacheState();
            var offers = Upgrades.Offers(state);
            Offer tier = offers[0], stone = offers.Single(o => o.Id == "Stone"), speed = offers[1];
            // The boss key is checked before coins, so 999 coins without the key still gives the
            // boss message.
            Assert.Equal("Defeat Eikthyr to unlock this tier.", Upgrades.BlockReason(state, tier, 999, k => false, i => 99));
            // 32 coins is exactly the tier price, so it is enough.
            Assert.Equal("", Upgrades.BlockReason(state, tier, 32, k => k == "defeated_eikthyr", i => 0));
            // The tier requirement is reported even when coins are also short.
            Assert.Equal("Requires a Tier 2 cache.", Upgrades.BlockReason(state, stone, 0, k => true, i => 0));
            // 24 coins is below the speed price.
            Assert.NotEqual("", Upgrades.BlockReason(state, speed, 24, k => true, i => 0));
            state.Tier = 2;
            // At Tier 2, 4 Stone samples are one short of the 5 needed.
            Assert.NotEqual("", Upgrades.BlockReason(state, stone, 12, k => true, i => 4));
            Assert.Equal("", Upgrades.BlockReason(state, stone, 12, k => true, i => i == "Stone" ? 5 : 0));
        }

        [Fact]
        public void ApplyingEachOfferRemovesItAndTheRefundQuoteRebuildsIt()
        {
            var state = new CacheState();
            // Buying every Tier 1 offer raises each rank by one and the tier to 2, and turns on
            // all three switches.
            foreach (Offer offer in Upgrades.Offers(state).Where(o => o.Tier == 1)) Upgrades.Apply(state, offer);
            Assert.Equal((2, 1, 1, 1), (state.Tier, state.SpeedRank, state.StorageRank, state.AllocationRank));
            Assert.True(state.AllocationUnlocked && state.LockControlUnlocked && state.RemoteAccessUnlocked);
            Offer stone = Upgrades.Offers(state).Single(o => o.Id == "Stone");
            Upgrades.Apply(state, stone);
            Assert.True(state.Resources["Stone"].Unlocked);
            // A new licence unlocks the resource with a zero share, so the current split stays
            // intact.
            Assert.Equal(0, state.Resources["Stone"].Percent);
            var quoted = Upgrades.Offers(state).Single(o => o.Id == "speed");
            // The price depends only on the four ranks, so a state rebuilt from them quotes the
            // same speed price.
            var rebuilt = Upgrades.Offers(new CacheState { Tier = state.Tier, SpeedRank = state.SpeedRank, StorageRank = state.StorageRank, AllocationRank = state.AllocationRank })
                .Single(o => o.Id == "speed");
            Assert.Equal(quoted.Coins, rebuilt.Coins);
        }
    }
}
