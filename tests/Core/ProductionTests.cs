/*
 * Covers Production.Advance, which accrues items from elapsed world seconds up to storage
 * capacity. Also covers Production.Allocate, which either replaces the percent split across
 * resources or refuses and leaves the state unchanged. Advance takes an absolute world time and
 * records it in LastWorldSeconds, so each call accrues from the time of the previous one.
 */
using System.Collections.Generic;
using ProvisioningCache.Core;
using Xunit;

namespace ProvisioningCache.Tests.Core
{
    public class ProductionTests
    {
        [Fact]
        public void AccruesUntilStorageIsFull()
        {
            var state = new CacheState();
            Production.Advance(state, 1800, true);
            // A fresh cache makes 21 Wood in 1800 seconds, which fills it: UsedWork reaches
            // Capacity to six decimals.
            Assert.Equal(21, state.Resources["Wood"].Stored);
            Assert.Equal(state.Capacity, state.UsedWork, 6);
            // Once the cache is full, another 1800 seconds adds nothing, but the clock still moves
            // to 3600.
            Production.Advance(state, 3600, true);
            Assert.Equal(21, state.Resources["Wood"].Stored);
            Assert.Equal(3600, state.LastWorldSeconds);
        }

        [Fact]
        public void SmallStepsAddUpToWholeItems()
        {
            var state = new CacheState();
            // 900 two-second steps must give the same 21 items as one 1800-second step, so
            // fractional progress carries between calls.
            for (int second = 2; second <= 1800; second += 2) Production.Advance(state, second, true);
            Assert.Equal(21, state.Resources["Wood"].Stored);
        }

        [Fact]
        public void PauseAndZeroAllocationAccrueNothing()
        {
            var state = new CacheState();
            // With the running flag false, nothing accrues, but the clock still moves to 1200.
            Production.Advance(state, 1200, false);
            Assert.Equal(0, state.UsedWork);
            Assert.Equal(1200, state.LastWorldSeconds);
            state.Resources["Wood"].Percent = 0;
            // With Wood at 0 and Stone at its default 0, nothing accrues.
            Production.Advance(state, 2400, true);
            Assert.Equal(0, state.UsedWork);
        }

        [Fact]
        public void LockedResourcesAndSplitsAreRefusedWithoutChange()
        {
            var state = new CacheState();
            string message;
            // Percents above 100 or below 0 are refused.
            Assert.False(Production.Allocate(state, new Dictionary<string, int> { ["Wood"] = 101 }, out message));
            Assert.False(Production.Allocate(state, new Dictionary<string, int> { ["Wood"] = -1 }, out message));
            // A resource that is not yet unlocked is refused, with a message naming it.
            Assert.False(Production.Allocate(state, new Dictionary<string, int> { ["Stone"] = 10 }, out message));
            Assert.Contains("Stone", message);
            state.Resources["Stone"].Unlocked = true;
            // Two nonzero shares need AllocationUnlocked.
            Assert.False(Production.Allocate(state, new Dictionary<string, int> { ["Wood"] = 40, ["Stone"] = 30 }, out message));
            Assert.Equal("Upgrade Allocation to split your production.", message);
            state.AllocationUnlocked = true;
            // Even with splitting allowed, 40 + 31 = 71 is refused, and the existing 70/0 split is
            // left as it was.
            Assert.False(Production.Allocate(state, new Dictionary<string, int> { ["Wood"] = 40, ["Stone"] = 31 }, out message));
            Assert.Equal(70, state.Resources["Wood"].Percent);
            Assert.Equal(0, state.Resources["Stone"].Percent);
        }

        [Fact]
        public void AllocationReplacesTheWholeSplit()
        {
            var state = new CacheState { AllocationUnlocked = true };
            state.Resources["Stone"].Unlocked = true;
            // A resource left out of the request drops to 0 rather than keeping its share.
            Assert.True(Production.Allocate(state, new Dictionary<string, int> { ["Stone"] = 70 }, out string message));
            Assert.Equal(0, state.Resources["Wood"].Percent);
            Assert.Equal(70, state.Resources["Stone"].Percent);
        }
    }
}
