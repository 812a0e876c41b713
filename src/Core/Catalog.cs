/*
 * Static tables for the cache: the resource list with work cost, tier and license price, parallel
 * per-tier arrays, and the upgrade price and capacity tables. A resource's price derives from its
 * tier unless it is given outright, and allocation prices interpolate within the speed price
 * table. Duration formats minutes for display, and Find looks up a resource by id.
 */
using System;

namespace ProvisioningCache.Core
{
    /// <summary>
    /// Work is the per-item cost summed in CacheState.UsedWork. A non-licensable resource is
    /// skipped when CacheDebug.Max unlocks resources.
    /// </summary>
    public sealed class Resource
    {
        public readonly string Id, Name; public readonly double Work; public readonly int Tier, Price; public readonly bool Licensable;
        /// <summary>
        /// A negative price, the default, is derived as tier * 8 + priceOffset, so Stone at tier 2
        /// with offset -4 costs 12. An explicit price such as Wood's 0 ignores the offset.
        /// </summary>
        public Resource(string id, string name, double work, int tier, int price = -1, bool licensable = true, int priceOffset = 0)
        { Id = id; Name = name; Work = work; Tier = tier; Price = price < 0 ? tier * Catalog.LicenseCoinsPerTier + priceOffset : price; Licensable = licensable; }
    }

    public static class Catalog
    {
        public const int LicenseCoinsPerTier = 8;
        /// <summary>
        /// Array order sets the iteration order wherever code walks the catalog, such as
        /// reservations. Each Id becomes a dictionary key in CacheState, whose constructor would
        /// throw on a repeated Id and needs a Wood entry.
        /// </summary>
        public static readonly Resource[] Resources = new[] {
            new Resource("Wood", "Wood", 1, 1, 0, true, 0), new Resource("Stone", "Stone", 1.2, 2, priceOffset: -4), new Resource("Resin", "Resin", 1.5, 2, priceOffset: -4),
            new Resource("Flint", "Flint", 2, 2, priceOffset: 3), new Resource("LeatherScraps", "Leather Scraps", 4, 2, priceOffset: -3), new Resource("DeerHide", "Deer Hide", 6, 2, priceOffset: 2),
            new Resource("BjornHide", "Bear Hide", 12, 2, priceOffset: 2), new Resource("Feathers", "Feathers", 3, 2), new Resource("BoneFragments", "Bone Fragments", 4, 2, priceOffset: -3),
            new Resource("NeckTail", "Neck Tail", 20, 3, 100, priceOffset: 0), new Resource("RawMeat", "Boar Meat", 15, 4, 100, priceOffset: 0),
            new Resource("DeerMeat", "Deer Meat", 15, 4, 100, priceOffset: 0), new Resource("TrollHide", "Troll Hide", 6, 3, priceOffset: -2), new Resource("RoundLog", "Core Wood", 4, 3, priceOffset: -4),
            new Resource("FineWood", "Fine Wood", 4, 3, priceOffset: 4), new Resource("CopperOre", "Copper Ore", 6, 2, priceOffset: -1), new Resource("TinOre", "Tin Ore", 6, 2, priceOffset: 4),
            new Resource("SurtlingCore", "Surtling Core", 15, 3), new Resource("Root", "Root", 15, 3, priceOffset: -1), new Resource("IronScrap", "Scrap Iron", 7.5, 3, priceOffset: -3),
            new Resource("Chain", "Chain", 15, 3, priceOffset: 3), new Resource("ElderBark", "Ancient Bark", 4, 3, priceOffset: 1),
            new Resource("SilverOre", "Silver Ore", 10, 4, priceOffset: 3), new Resource("Obsidian", "Obsidian", 12, 4, priceOffset: -3), new Resource("FreezeGland", "Frost Gland", 10, 4, priceOffset: 1),
            new Resource("Chitin", "Chitin", 10, 4, priceOffset: -1), new Resource("SerpentScale", "Serpent Scales", 15, 4, priceOffset: 2), new Resource("SerpentMeat", "Serpent Meat", 30, 6, 100, priceOffset: 0),
            new Resource("WolfPelt", "Wolf Pelt", 20, 4, priceOffset: -4), new Resource("LoxPelt", "Lox Pelt", 30, 5, priceOffset: -3), new Resource("IronOre", "Iron Ore", 7.5, 3, priceOffset: 0, licensable: false),
            new Resource("BlackMetalScrap", "Black Metal Scrap", 12, 5, priceOffset: 3), new Resource("Needle", "Needle", 6, 5, priceOffset: 1), new Resource("Flax", "Flax", 7.5, 5, priceOffset: -2),
            new Resource("Tar", "Tar", 6, 5, priceOffset: 4), new Resource("CopperScrap", "Copper Scrap", 6, 6, priceOffset: 0, licensable: false), new Resource("Carapace", "Carapace", 40.0 / 3.0, 6, priceOffset: 1),
            new Resource("Mandible", "Mandible", 80, 6, priceOffset: -3), new Resource("Sap", "Sap", 30, 6, priceOffset: 3), new Resource("Softtissue", "Soft Tissue", 30, 6, priceOffset: -1),
            new Resource("BlackMarble", "Black Marble", 60.0 / 23.0, 6, priceOffset: -2), new Resource("BlackCore", "Black Core", 80, 6, priceOffset: 4), new Resource("Bilebag", "Bilebag", 40, 6, priceOffset: 2),
            new Resource("JuteBlue", "Blue Jute", 30, 6, priceOffset: -4), new Resource("GiantBloodSack", "Blood Clot", 30, 6, priceOffset: 1), new Resource("Wisp", "Wisp", 30, 6, priceOffset: -2),
            new Resource("MorgenSinew", "Morgen Sinew", 60, 7, priceOffset: -2), new Resource("MorgenHeart", "Morgen Heart", 120, 7, priceOffset: 4), new Resource("BonemawSerpentTooth", "Bonemaw Tooth", 60, 7, priceOffset: 1),
            new Resource("CelestialFeather", "Celestial Feather", 60, 7, priceOffset: -1), new Resource("GemstoneRed", "Bloodstone", 240, 7, priceOffset: 3), new Resource("GemstoneBlue", "Iolite", 240, 7, priceOffset: 2),
            new Resource("GemstoneGreen", "Jade", 240, 7, priceOffset: 4), new Resource("ElakingHairBundle", "Elaking Hair Bundle", 30, 8, priceOffset: -3), new Resource("MooseSinew", "Moose Sinew", 60, 8, priceOffset: 1),
            new Resource("BarkaBranch", "Frozen Branch", 60, 8, priceOffset: -2), new Resource("Ice", "Ice", 6, 8, priceOffset: -4), new Resource("FrostCore", "Frostcore", 120, 8, priceOffset: 4),
            new Resource("BronzeScrap", "Scrap Bronze", 20, 7, priceOffset: 3), new Resource("FlametalOreNew", "Flametal Ore", 30, 7, priceOffset: 1), new Resource("GoldOre", "Petrified Tissue", 40, 8, priceOffset: -1),
            new Resource("YggdrasilWood", "Yggdrasil Wood", 60.0 / 11.0, 6, priceOffset: -3), new Resource("Blackwood", "Ashwood", 20.0 / 3.0, 7, priceOffset: 1), new Resource("Frostwood", "Timberwood", 7.5, 8, priceOffset: 3),
            new Resource("ScaleHide", "Scale Hide", 30, 6, priceOffset: 4), new Resource("AskHide", "Asksvin Hide", 20, 7, priceOffset: -1), new Resource("Grausten", "Grausten", 60.0 / 23.0, 7, priceOffset: -3),
            new Resource("SulfurStone", "Sulfur", 7.5, 7, priceOffset: 2), new Resource("CharredBone", "Charred Bone", 60.0 / 11.0, 7, priceOffset: -1), new Resource("AsksvinMeat", "Asksvin Tail", 20, 7, 100, priceOffset: 0),
            new Resource("MooseHide", "Moose Hide", 30, 8, priceOffset: -1), new Resource("SealHide", "Seal Pelt", 20, 8, priceOffset: 4) };
        /// <summary>
        /// These four arrays each have eight entries, one per tier, matching MaxTier. The boss
        /// arrays leave their first entry empty.
        /// </summary>
        public static readonly int[] TierPrices = { 0, 32, 63, 125, 188, 313, 438, 563 };
        public static readonly string[] TierNames = { "Humble", "Gatherer's", "Forester's", "Delver's", "Plains", "Mistlands", "Ashlands", "Deep North" };
        public static readonly string[] BossKeys = { "", "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };
        public static readonly string[] BossNames = { "", "Eikthyr", "The Elder", "Bonemass", "Moder", "Yagluth", "The Queen", "Fader" };
        /// <summary>
        /// Six entries. CacheDebug.Max sets SpeedRank to this length, which gives Speed 1 + 0.25 *
        /// 6 = 2.5, and AllocationPrice reuses the table.
        /// </summary>
        public static readonly int[] SpeedPrices = { 25, 44, 63, 94, 125, 188 };
        public static readonly int[] StoragePrices = { 19, 29, 38, 57, 75, 100, 125 };
        /// <summary>
        /// Indexed by StorageRank from 0 to 7. StoragePrices holds one entry fewer than there are
        /// ranks.
        /// </summary>
        public static readonly int[] StorageMinutes = { 30, 60, 90, 120, 180, 240, 360, 480 };
        public const int AllocationRanksPerTier = 3;
        public static int MaxTier { get { return TierNames.Length; } }
        /// <summary>
        /// Eight tiers times three ranks gives 24.
        /// </summary>
        public static int MaxAllocationRank { get { return MaxTier * AllocationRanksPerTier; } }
        /// <summary>
        /// Ranks 1 to 3 map to tier 1, ranks 4 to 6 to tier 2, and rank 24 to tier 8.
        /// </summary>
        public static int AllocationTier(int rank) { return (rank - 1) / AllocationRanksPerTier + 1; }
        /// <summary>
        /// Interpolates between the speed prices of the rank's tier and the next tier, at position
        /// 0, 0.5 or 1 within the tier, then takes 67 percent rounded up. Example: rank 5 lies in
        /// tier 2, halfway between 44 and 63, which gives 53.5, then ceiling 54, then (54 * 67 +
        /// 99) / 100 = 37.
        /// </summary>
        public static int AllocationPrice(int rank)
        {
            if (rank < 1 || rank > MaxAllocationRank) throw new ArgumentOutOfRangeException("rank");
            int low = AllocationTier(rank) - 1;
            // Past the table the prices continue in steps of 63 from 188, so low 6 gives 251 and
            // low 7 gives 314. Rank 24 therefore reaches 377 and costs 253.
            int previous = low < SpeedPrices.Length ? SpeedPrices[low] : 188 + 63 * (low - 5);
            int next = low + 1 < SpeedPrices.Length ? SpeedPrices[low + 1] : previous + 63;
            double position = ((rank - 1) % AllocationRanksPerTier) / 2.0;
            // Adding 99 before the integer division rounds the 67 percent share up.
            return ((int)Math.Ceiling(previous + (next - previous) * position) * 67 + 99) / 100;
        }

        public static int MaxStorageRank { get { return StorageMinutes.Length - 1; } }
        public static string Duration(double minutes)
        {
            // The tiny subtraction stops a value such as exactly one minute, which can land just
            // above 60 seconds in floating point, from rounding up to 61. Negative input shows as
            // 0 sec.
            int seconds = (int)Math.Ceiling(Math.Max(0, minutes) * 60d - 0.0000001d);
            if (seconds < 60) return seconds + " sec";
            // Example: 1.25 minutes is 75 seconds, shown as 1 min 15 sec.
            if (seconds < 3600) return seconds / 60 + " min" + (seconds % 60 > 0 ? " " + seconds % 60 + " sec" : "");
            // From one hour on, seconds are dropped: 3659 seconds shows as 1 hr and 5430 as 1 hr
            // 30 min.
            return seconds / 3600 + " hr" + (seconds % 3600 >= 60 ? " " + seconds % 3600 / 60 + " min" : "");
        }

        /// <summary>
        /// Matches the id exactly and case-sensitively, and returns null when nothing matches.
        /// </summary>
        public static Resource Find(string id) { return Array.Find(Resources, r => r.Id == id); }
    }
}
