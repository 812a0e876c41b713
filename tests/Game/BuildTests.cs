/*
 * Builds the cache with the hammer in a running game. Checks its cost, model, icon and scale, the
 * one-cache-per-player rule, the hover text, and when the window opens and closes. Placed filters
 * for the single active cache object, because FindObjectsOfTypeAll also returns inactive objects.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ProvisioningCache.Tests.Game
{
    public class BuildTests
    {
        static GameObject Placed() => Resources.FindObjectsOfTypeAll<CacheInteractable>().Single(c => c.gameObject.activeInHierarchy).gameObject;

        [Fact]
        public void TheCacheIsBuiltFromTheHammerWithItsCrateModelIconAndScale()
        {
            using var play = new Play();
            play.Game.Give("Wood", 19); play.Game.Give("Stone", 10);
            // The recipe needs 20 Wood and 10 Stone, so 19 Wood is one short; on success the whole
            // cost is taken.
            Assert.False(play.Game.Build("Provisioning Cache"));
            play.Game.Give("Wood", 1);
            Assert.True(play.Game.Build("Provisioning Cache"));
            Assert.Equal((0, 0), (play.Count("Wood"), play.Count("Stone")));
            GameObject cache = Placed();
            // The model is a 24-vertex mesh under a child named ProvisionCacheModel.
            Assert.Equal(24, cache.transform.Find("ProvisionCacheModel").GetComponent<MeshFilter>().sharedMesh.vertexCount);
            Assert.Equal("ProvisionCacheModel icon", cache.GetComponent<Piece>().m_icon.name);
            // Without a config file, the scale is 1.5 times the base scale.
            Assert.Equal(cache.GetComponent<CacheModelScale>().BaseScale * 1.5f, cache.transform.localScale);
        }

        [Fact]
        public void TheScaleSettingIsClampedToItsRange()
        {
            // The config file is written before Play starts, so it is read at startup; 5 is above
            // the range and is clamped to 3.
            File.WriteAllText(Plugin.Guid + ".cfg", "[Appearance]\nCacheScale = 5\n");
            // The finally block deletes the file, so later tests run with the default scale.
            try
            {
                using var play = new Play();
                play.OwnCache();
                GameObject cache = Placed();
                Assert.Equal(cache.GetComponent<CacheModelScale>().BaseScale * 3f, cache.transform.localScale);
            }
            finally { File.Delete(Plugin.Guid + ".cfg"); }
        }

        [Fact]
        public void EachPlayerKeepsOneCache()
        {
            using var play = new Play();
            play.Game.Give("Wood", 40); play.Game.Give("Stone", 20);
            Assert.True(play.Game.Build("Provisioning Cache"));
            // A second cache for the same player is refused, and its materials stay in the
            // inventory.
            Assert.False(play.Game.Build("Provisioning Cache"));
            Assert.True(play.Said("You already have a Provisioning Cache. Remove it before building another."));
            Assert.Equal((20, 10), (play.Count("Wood"), play.Count("Stone")));
            play.Game.Join("Bjorn");
            play.Game.Build("Provisioning Cache", "Bjorn");
            play.Game.Wait(3);
            // Bjorn's second build is also refused, so only two caches stand.
            play.Game.Build("Provisioning Cache", "Bjorn");
            play.Game.Wait(3);
            Assert.Equal(2, Resources.FindObjectsOfTypeAll<CacheInteractable>().Count(c => c.gameObject.activeInHierarchy));
            // The materials from Bjorn's refused build show up as drops at one point: 20 Wood and
            // 10 Stone.
            Assert.Equal("Wood x20 at (21.1, 1.2, 2)\nStone x10 at (21.1, 1.2, 2)", play.Game.Drops());
        }

        [Fact]
        public void HoverTextNamesTheOwner()
        {
            using var play = new Play();
            play.Game.Join("Bjorn");
            play.Game.Build("Provisioning Cache", "Bjorn");
            play.Game.Wait(3);
            // Another player's cache names its owner in the hover text.
            Assert.Contains("Owner: Bjorn", play.Game.Look());
            play.OwnCache();
            // The owner's hover text adds the manage prompt.
            Assert.Contains("Owner: Host\n[<color=yellow><b>E</b></color>] Manage cache", play.Game.Look());
        }

        [Fact]
        public void UsingOpensTheWindowAndEscOrWalkingAwayClosesIt()
        {
            using var play = new Play();
            play.OwnCache();
            Assert.Contains("[2] Production\n[3] Upgrades\n[4] Resources", play.Game.Screen());
            play.Game.Press(KeyCode.Escape);
            Assert.False(play.WindowOpen);
            Assert.True(play.Game.Use());
            // The window stays open at 6.9 units and closes at 7.1.
            play.Game.Move(0, 6.9f);
            Assert.True(play.WindowOpen);
            play.Game.Move(0, 7.1f);
            Assert.False(play.WindowOpen);
        }
    }
}
