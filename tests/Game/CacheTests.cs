/*
 * Runs production, collection, allocation, upgrades, refunds and licences in a running game, all
 * on the host's own cache. The numbers follow the core rules: a fresh cache makes 7 Wood in 600
 * seconds and is full at 21.
 */
using Xunit;

namespace ProvisioningCache.Tests.Game
{
    public class CacheTests
    {
        [Fact]
        public void ProductionFillsStoragePausesWhileRemovedAndResumesTheAccount()
        {
            using var play = new Play();
            play.OwnCache();
            play.Game.Wait(600);
            Assert.Equal(7, play.State.Resources["Wood"].Stored);
            Assert.True(play.Game.Remove());
            // While the cache is removed, 1200 seconds pass with no production, and the rebuilt
            // cache resumes the same account at 7.
            play.Game.Wait(1200);
            play.OwnCache();
            Assert.Equal(7, play.State.Resources["Wood"].Stored);
            play.Game.Wait(1800);
            // Another 1800 seconds fills it to 21, and the screen shows FULL.
            Assert.Equal(21, play.State.Resources["Wood"].Stored);
            Assert.Contains("100% full · FULL", play.Game.Screen());
        }

        [Fact]
        public void CollectMovesWhatFitsAndLeavesTheRest()
        {
            using var play = new Play();
            play.OwnCache();
            play.Game.Wait(1800);
            // Filling the inventory leaves room for only ten more Wood.
            play.Game.Give("Wood", 40); play.Game.Give("Stone", 31 * 50);
            play.Click("Collect all");
            Assert.Equal(50, play.Count("Wood"));
            // Of the 21 stored, 10 move and 11 stay.
            Assert.Equal(11, play.State.Resources["Wood"].Stored);
            Assert.True(play.Said("Collected 10 items."));
        }

        [Fact]
        public void AllocationIsTypedAndAppliedWithinTheMaximum()
        {
            using var play = new Play();
            play.OwnCache(50);
            play.Click("Upgrades");
            play.Click("50 Coins", "Allocation");
            play.Click("Production");
            int wood = play.Number(null, "Wood");
            play.Game.Type(wood, "80");
            // 80 is above the maximum, so the apply button three numbers after the Wood field is
            // disabled.
            Assert.Contains("[" + (wood + 3) + "] Apply changes (disabled)", play.Game.Screen());
            play.Game.Type(wood, "30");
            play.Click("Apply changes");
            Assert.Equal(30, play.State.Resources["Wood"].Percent);
        }

        [Fact]
        public void UpgradesTakeCoinsAndTheTierWaitsForItsBoss()
        {
            using var play = new Play();
            play.OwnCache(100);
            play.Click("Upgrades");
            play.Click("25 Coins", "Production Speed");
            // Speed costs 25 and raises the rate from 1× to 1.25×.
            Assert.Equal((75, 1.25), (play.Count("Coins"), play.State.Speed));
            Assert.Contains("Defeat Eikthyr to unlock this tier.", play.Game.Screen());
            Assert.Contains("[" + play.Number("Upgrade Tier (disabled)") + "]", play.Game.Screen());
            play.Game.SetKey("defeated_eikthyr");
            play.Game.Wait(1);
            play.Click("Upgrade Tier");
            // The tier costs 32, so 75 − 32 = 43 coins remain.
            Assert.Equal((43, 2), (play.Count("Coins"), play.State.Tier));
        }

        [Fact]
        public void ARefusedPurchaseGivesItsCoinsBack()
        {
            using var play = new Play();
            play.OwnCache(100);
            // A purchase started directly through the session takes the 19-coin storage price at
            // once.
            Plugin.Instance.Session.Purchase("storage");
            Assert.Equal(81, play.Count("Coins"));
            // Removing the cache before the purchase completes refuses it and brings the coins
            // back to 100.
            play.Game.Remove();
            play.Game.Wait(2);
            Assert.True(play.Said("Cache was removed; progress is preserved. Pending payments will be returned."));
            Assert.Equal(100, play.Count("Coins"));
        }

        [Fact]
        public void ALicenceTakesCoinsAndSamplesAndTheResourceCanBeProduced()
        {
            using var play = new Play();
            // 44 coins pay for the tier (32) and the Stone licence (12).
            play.OwnCache(44);
            play.Game.Give("Stone", 7);
            play.Game.SetKey("defeated_eikthyr");
            play.Click("Upgrades");
            play.Click("Upgrade Tier");
            play.Click("Resources");
            play.Click("12 Coins", "Stone");
            // The licence takes 5 of the 7 Stone as samples.
            Assert.Equal((0, 2), (play.Count("Coins"), play.Count("Stone")));
            play.Click("Production");
            play.Click("Produce only", "Stone");
            // Produce only sets Stone to 80 and Wood to 0.
            Assert.Equal((0, 80), (play.State.Resources["Wood"].Percent, play.State.Resources["Stone"].Percent));
        }
    }
}
