/*
 * Client-side front for the plugin's MultiplayerCache used by the cache window, exposing the
 * synced state and permission flags. It turns purchases, allocation, collection and locking into
 * network requests after local checks. Every action returns a message string, and the local checks
 * return user-facing text before anything is sent. Items are resolved from prefab ids and counted
 * by their shared name in the local player's inventory.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Core = ProvisioningCache.Core;

namespace ProvisioningCache {
    sealed class CacheSession {
        MultiplayerCache Network => Plugin.Instance.Network;
        Player LocalPlayer => Player.m_localPlayer;
        internal Core.CacheState State => Network.Snapshot;
        internal bool CanManage => Network.IsOwner || Network.AdminOverride;
        internal bool IsOwner => Network.IsOwner;
        /// <summary>
        /// A locked cache can be collected only by its owner; admin override does not count here.
        /// </summary>
        internal bool CanCollect => State != null && (!State.Locked || IsOwner);
        internal bool AdminOverride => Network.AdminOverride;
        internal string OwnerName => Network.OwnerName;
        internal bool Busy => Network.Busy;
        internal bool FreeUpgrades => Network.DebugFreeUpgrades;
        internal static bool Supported => ZNet.instance && ZDOMan.instance != null;
        internal int Coins => Count("Coins");

        internal bool Bind(ZDO cache, out string error) => Network.Select(cache, out error);
        internal void Tick() => Network.Refresh();
        static GameObject Item(string id) => ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(id) : null;
        static string SharedName(string id) => Item(id)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name;
        /// <summary>
        /// Returns 0 when ObjectDB, the prefab or the local player is missing.
        /// </summary>
        internal int Count(string id) {
            string name = SharedName(id);
            return LocalPlayer && name != null ? LocalPlayer.GetInventory().CountItems(name) : 0;
        }
        /// <summary>
        /// Checks run in order: permission, pending request, then BlockReason with coins, boss
        /// global keys and item counts. Free upgrades replace the counts with int.MaxValue, and an
        /// empty result means the purchase is allowed.
        /// </summary>
        internal string Reason(Core.Offer offer) {
            if (!CanManage) return "Only the owner can upgrade.";
            if (Busy) return "Waiting for the server…";
            return Core.Upgrades.BlockReason(State, offer, FreeUpgrades ? int.MaxValue : Coins,
                boss => ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(boss),
                id => FreeUpgrades ? int.MaxValue : Count(id));
        }

        internal string Purchase(string id) {
            if (!Supported || State == null || !LocalPlayer) return "Cache unavailable.";
            // Refreshes first so the offer is looked up in the latest snapshot; an id that is no
            // longer offered counts as already purchased.
            Tick();
            Core.Offer offer = Core.Upgrades.Offers(State).Find(o => o.Id == id);
            if (offer == null) return "Upgrade already purchased.";
            string reason = Reason(offer);
            if (reason.Length > 0) return reason;
            bool free = FreeUpgrades;
            string result = Network.Send(free ? "purchase_free" : "purchase", id, null);
            // Coins and sample items leave the local inventory only when the send leaves a request
            // pending, and free purchases remove nothing.
            if (Network.Busy) {
                if (free) return result;
                Inventory inventory = LocalPlayer.GetInventory();
                inventory.RemoveItem(SharedName("Coins"), offer.Coins);
                if (offer.SampleCount > 0) inventory.RemoveItem(SharedName(offer.Sample), offer.SampleCount);
            }
            return result;
        }

        internal string Allocate(IReadOnlyDictionary<string, int> draft) {
            if (!Supported || State == null) return "Cache unavailable.";
            if (!CanManage) return "Only the owner can change allocation.";
            // The draft is copied so later edits to it do not change the request.
            return Network.Send("allocate", "", new Dictionary<string, int>(draft));
        }

        internal string Collect() {
            if (!Supported || State == null || !LocalPlayer) return "Cache unavailable.";
            if (!CanCollect) return "This cache is locked. Only its owner can collect.";
            if (Busy) return "Waiting for the server…";
            Tick();
            Inventory real = LocalPlayer.GetInventory();
            // Simulates on a cloned inventory of the same size, adding one unit at a time until it
            // no longer fits, capped at 100000 per resource; with 250 stored and room for 120, it
            // requests 120.
            var preview = new Inventory("Cache collection preview", null, real.GetWidth(), real.GetHeight());
            foreach (ItemDrop.ItemData item in real.GetAllItems()) preview.GetAllItems().Add(item.Clone());
            var amounts = new Dictionary<string, int>();
            foreach (Core.Resource resource in Core.Catalog.Resources) {
                ItemDrop.ItemData template = CacheInventory.CreateItem(resource.Id);
                // Resources whose item can't be created are skipped.
                if (template == null) continue;
                int available = State.Resources[resource.Id].Stored;
                int accepted = 0;
                for (; accepted < available && accepted < 100000; accepted++) {
                    ItemDrop.ItemData stack = template.Clone();
                    if (!preview.CanAddItem(stack, 1) || !preview.AddItem(stack)) break;
                }
                if (accepted > 0) amounts.Add(resource.Id, accepted);
            }
            // Only the amounts are sent; nothing is added to the real inventory here.
            return amounts.Count > 0 ? Network.Send("collect", "", amounts)
                                     : "No items fit in your inventory, or the cache is empty.";
        }
        internal string SetLocked(bool locked) {
            if (!Supported || State == null) return "Cache unavailable.";
            // Needs both ownership and the Lock Control upgrade; admin override is not enough.
            if (!(IsOwner && State.LockControlUnlocked)) return "Only the owner with Lock Control can change the lock.";
            return Network.Send("lock", locked ? "1" : "0", null);
        }
    }
}
