/*
 * Plays the cache in a running game through the Play harness: locking, visitor collection, the
 * cache command, the key binding and radial entry, and the cache_admin and cache_debug console
 * commands. Each test starts from a fresh Play and disposes of it at the end. OwnCache gives the
 * host a cache with that many coins and the window open. Said, Find, State and Count read back
 * what happened.
 */
using UnityEngine;
using Xunit;

namespace ProvisioningCache.Tests.Game
{
    public class AccessTests
    {
        /// <summary>Buys one upgrade from the Upgrades tab of the open window, then closes it.</summary>
        static void Buy(Play play, string coins, string upgrade)
        {
            play.Click("Upgrades");
            play.Click(coins, upgrade);
            // Escape closes the window, so the next step starts with nothing open.
            play.Game.Press(KeyCode.Escape);
        }

        [Fact]
        public void TheOwnerLocksWithLockControl()
        {
            using var play = new Play();
            play.OwnCache(75);
            // The lock toggle is absent until Lock Control is bought.
            Assert.Null(play.Find("Cache lock toggle"));
            play.Click("Upgrades");
            play.Click("75 Coins", "Lock Control");
            play.Click("Cache lock toggle");
            Assert.True(play.State.Locked);
            Assert.True(play.Said("Cache locked. Only you can collect."));
            // A locked cache shows a shackle part, which is removed again on unlock.
            Assert.NotNull(play.Find("Lock shackle right"));
            play.Click("Cache lock toggle");
            Assert.False(play.State.Locked);
            Assert.Null(play.Find("Lock shackle right"));
        }

        [Fact]
        public void AVisitorCollectsOnlyOnceTheCacheWasOpenedByItsOwnerOrAnAdmin()
        {
            using var play = new Play();
            play.Game.Join("Bjorn");
            play.Game.Build("Provisioning Cache", "Bjorn");
            play.Game.Move(20, 0);
            // After 600 seconds the cache holds 7 Wood, as in the production tests.
            play.Game.Wait(600);
            Assert.True(play.Game.Use());
            play.Click("Collect all");
            // A visitor cannot collect until the cache has been opened by its owner or an admin.
            Assert.True(play.Said("The owner must open this cache before visitors can collect."));
            // Opening the cache through cache_admin counts as that first opening.
            play.Game.Command("cache_admin Bjorn");
            play.Game.Press(KeyCode.Escape);
            play.Game.Use();
            play.Click("Collect all");
            Assert.Equal(7, play.Count("Wood"));
        }

        [Fact]
        public void TheCacheCommandNeedsRemoteAccess()
        {
            using var play = new Play();
            play.OwnCache(100);
            play.Game.Press(KeyCode.Escape);
            play.Game.Command("cache");
            // Without Remote Access, the command only prints a hint.
            Assert.True(play.Said("[console] Buy Remote Access to open your cache from anywhere."));
            Assert.True(play.Game.Use());
            Buy(play, "100 Coins", "Remote Access");
            play.Game.Move(500, 500);
            // Far from the cache, the command now opens it as the owner.
            play.Game.Command("cache");
            Assert.Contains("Owner: Host (You)", play.Game.Screen());
        }

        [Fact]
        public void TheKeyBindingAndTheRadialEntryOpenTheCacheOnceRemoteAccessIsBought()
        {
            using var play = new Play();
            play.OwnCache(100);
            play.Game.Press(KeyCode.Escape);
            play.Game.OpenSettings();
            // The key binding is hidden from settings until Remote Access is bought.
            Assert.DoesNotContain("Cache Access", play.Game.Screen());
            play.Game.Press(KeyCode.Escape);
            play.Game.Use();
            Buy(play, "100 Coins", "Remote Access");
            play.Game.Move(500, 500);
            play.Game.OpenSettings();
            play.Click("Key", "Cache Access");
            play.Game.Press(KeyCode.F7);
            // The settings screen shows the new binding as F7.
            Assert.Contains("Cache Access\n[9] F7", play.Game.Screen());
            play.Game.Press(KeyCode.Escape);
            play.Game.Press(KeyCode.F7);
            Assert.True(play.WindowOpen);
            play.Game.Press(KeyCode.Escape);
            play.Game.OpenRadial();
            // The radial menu entry opens the same window.
            play.Click("Cache Access");
            Assert.True(play.WindowOpen);
        }

        [Fact]
        public void CacheAdminListsOwnersAndOpensTheirCaches()
        {
            using var play = new Play();
            play.Game.Join("Bjorn");
            play.Game.Build("Provisioning Cache", "Bjorn");
            play.Game.Wait(2);
            play.Game.Command("cache_admin");
            // With no argument, the command lists each owner's name and character id.
            Assert.True(play.Said("[console] Bjorn  ·  1002"));
            play.Game.Command("cache_admin Nobody");
            Assert.True(play.Said("[console] No cache account found for that player."));
            // The name match ignores case, and the window opens in admin mode.
            play.Game.Command("cache_admin bjorn");
            Assert.Contains("Owner: Bjorn (Admin)", play.Game.Screen());
        }

        [Fact]
        public void CacheDebugChangesTheCacheAsItSays()
        {
            using var play = new Play();
            play.OwnCache(25);
            play.Game.Command("cache_debug fill");
            // fill tops Wood up to the 21 that a fresh cache holds.
            Assert.Equal(21, play.State.Resources["Wood"].Stored);
            play.Game.Command("cache_debug max");
            // max sets tier 8 and speed rank 6, and unlocks Stone.
            Assert.Equal((8, 6, true), (play.State.Tier, play.State.SpeedRank, play.State.Resources["Stone"].Unlocked));
            play.Game.Command("cache_debug reset");
            Assert.Equal((1, 0), (play.State.Tier, play.State.Resources["Wood"].Stored));
            play.Game.Command("cache_debug free");
            Assert.True(play.Said("Free upgrades ON"));
            play.Click("Upgrades");
            play.Click("Free", "Production Speed");
            // With free on, buying speed raises the rank but leaves all 25 coins.
            Assert.Equal((1, 25), (play.State.SpeedRank, play.Count("Coins")));
            play.Game.Command("cache_debug bogus");
            // An unknown subcommand prints the usage text.
            Assert.True(play.Said("[console] " + CacheDebugCommand.Usage));
        }
    }
}
