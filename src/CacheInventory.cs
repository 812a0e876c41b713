/*
 * Builds one-item copies of item prefabs by ID, used for adding a single item to the local
 * player's inventory and for pickup messages.
 */
namespace ProvisioningCache;

internal static class CacheInventory
{
    internal static ItemDrop.ItemData? CreateItem(string id)
    {
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(id) : null;
        var item = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
        // Null when ObjectDB is not ready or the ID has no ItemDrop prefab.
        if (item is null) return null;
        var clone = item.Clone();
        clone.m_dropPrefab = prefab;
        clone.m_stack = 1;
        clone.m_worldLevel = (byte)Game.m_worldLevel;
        return clone;
    }

    internal static bool TryAddOne(string id)
    {
        var item = CreateItem(id);
        var inventory = Player.m_localPlayer.GetInventory();
        // AddItem runs only after CanAddItem accepts one item.
        return item is not null && inventory.CanAddItem(item, 1) && inventory.AddItem(item);
    }

    internal static void ShowPickups(System.Collections.Generic.Dictionary<string, int> received)
    {
        foreach (var item in received)
            if (CreateItem(item.Key) is { } value) Player.m_localPlayer.ShowPickupMessage(value, item.Value);
    }
}
