// Stand-in for the game's player, items, pieces and world objects (assembly_valheim).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using StandIn;
using UnityEngine;
using Valheim.SettingsGui;

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public interface IPlaced { void OnPlaced(); }

public sealed class MessageHud { public enum MessageType { TopLeft = 1, Center = 2 } }
public static class Game { public static int m_worldLevel; }

public class Character : MonoBehaviour
{
    public virtual bool IsDead() => false;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public class Humanoid : Character
{
    internal readonly Inventory inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() => inventory;
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    GameObject m_placementGhost;
    internal long playerId;
    internal string playerName;
    internal ZDO character;

    public long GetPlayerID() => playerId;
    public string GetPlayerName() => playerName;
    public ZDOID GetZDOID() => character.m_uid;
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => Host.Print("[message] " + msg);
    public void ShowPickupMessage(ItemDrop.ItemData item, int amount) => Host.Print("[pickup] " + item.m_shared.m_name + " x" + amount);

    /// <summary>No input reaches the player while a screen is open or input is blocked.</summary>
    bool TakeInput() => !GUIManager.InputBlocked && !Settings.instance && !Hud.InRadial();

    /// <summary>Shows the piece's ghost in front of the player, then places it there.</summary>
    internal bool Place(Piece piece)
    {
        m_placementGhost = Instantiate(piece.gameObject);
        UpdatePlacementGhost(false);
        bool placed = TryPlacePiece(piece);
        Destroy(m_placementGhost);
        m_placementGhost = null;
        return placed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost) m_placementGhost.transform.position = transform.position + Vector3.forward * 2;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool TryPlacePiece(Piece piece)
    {
        foreach (Piece.Requirement r in piece.m_resources)
            if (inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount)
            { Message(MessageHud.MessageType.Center, "Missing requirement: " + r.m_amount + " " + r.m_resItem.name); return false; }
        foreach (Piece.Requirement r in piece.m_resources) inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        GameObject placed = ZNetView.Place(piece.gameObject, m_placementGhost.transform.position, playerId);
        foreach (IPlaced listener in placed.GetComponents<IPlaced>()) listener.OnPlaced();
        return true;
    }
}

/// <summary>Slots of stacks; an item stacks with others of the same name up to its stack size.</summary>
public sealed class Inventory
{
    readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
    readonly int width, height;
    public Inventory(string name, Sprite background, int width, int height) { this.width = width; this.height = height; }
    public List<ItemDrop.ItemData> GetAllItems() => items;
    public int GetWidth() => width;
    public int GetHeight() => height;
    public int CountItems(string name) => items.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    IEnumerable<ItemDrop.ItemData> Stacks(ItemDrop.ItemData item) => items.Where(i => i.m_shared.m_name == item.m_shared.m_name);

    /// <summary>
    /// Slots have no grid positions here, unlike the game's inventory, which puts each item in a
    /// grid cell. Free room is (width × height − number of stacks) full stacks, plus what
    /// same-named stacks can still take. For example, with 8×4 slots, 30 stacks, a stack size of 50
    /// and one same-named stack at 45, room is 2×50 + 5 = 105, so adding 120 fails.
    /// </summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int max = item.m_shared.m_maxStackSize;
        return (width * height - items.Count) * max + Stacks(item).Sum(i => Math.Max(0, max - i.m_stack)) >= (stack < 0 ? item.m_stack : stack);
    }

    /// <summary>Tops up existing stacks first, then fills free slots.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack, max = item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData stack in Stacks(item))
        {
            int moved = Math.Min(left, Math.Max(0, max - stack.m_stack));
            stack.m_stack += moved; left -= moved;
        }
        while (left > 0)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = Math.Min(left, max); left -= copy.m_stack;
            items.Add(copy);
        }
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData stack in items.Where(i => i.m_shared.m_name == name).ToList())
        {
            int taken = Math.Min(amount, stack.m_stack);
            stack.m_stack -= taken; amount -= taken;
            if (stack.m_stack == 0) items.Remove(stack);
            if (amount == 0) return;
        }
    }
}

public sealed class ItemDrop : MonoBehaviour
{
    public sealed class SharedData { public string m_name; public int m_maxStackSize = 1; public Sprite m_icon; public PieceTable m_buildPieces; }
    public sealed class ItemData
    {
        public SharedData m_shared;
        public int m_stack = 1, m_worldLevel;
        public GameObject m_dropPrefab;
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public Sprite GetIcon() => m_shared.m_icon;
    }
    public ItemData m_itemData = new ItemData();

    /// <summary>Leaves a stack lying in the world.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        // The rotation argument is ignored in this stub, whereas the game spawns the drop with the
        // given rotation.
        ItemDrop drop = Instantiate(item.m_dropPrefab).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.transform.position = position;
        return drop;
    }
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public sealed class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    readonly HashSet<string> globalKeys = new HashSet<string>();
    public bool GetGlobalKey(string name) => globalKeys.Contains(name);
    public void SetGlobalKey(string name) => globalKeys.Add(name);
}

public sealed class PieceTable { public List<GameObject> m_pieces = new List<GameObject>(); }

public sealed class Piece : MonoBehaviour
{
    public sealed class Requirement { public ItemDrop m_resItem; public int m_amount; }
    public string m_name = "", m_description = "";
    public bool m_noClipping, m_canBeRemoved = true;
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
}

public sealed class WearNTear : MonoBehaviour
{
    public float m_health = 100;
    public bool m_noRoofWear, m_noSupportWear, m_supports = true, m_autoCreateFragments = true;
    public GameObject m_new, m_worn, m_broken;
}

public sealed class Container : MonoBehaviour { }

/// <summary>Links a world object to its ZDO; the scene side keeps objects and ZDOs together.</summary>
public sealed class ZNetView : MonoBehaviour
{
    internal static readonly List<ZNetView> Instances = new List<ZNetView>();
    public bool m_persistent, m_syncInitialScale;
    public ZDO.ObjectType m_type;
    ZDO zdo;
    public ZDO GetZDO() => zdo;
    public bool IsValid() => zdo != null && ZDOMan.instance.GetZDO(zdo.m_uid) == zdo;

    /// <summary>Puts a copy of the prefab into the world with a new ZDO whose creator is the given player.</summary>
    internal static GameObject Place(GameObject prefab, Vector3 position, long creator)
    {
        GameObject placed = Instantiate(prefab);
        placed.transform.position = position;
        ZNetView view = placed.GetComponent<ZNetView>();
        view.zdo = ZDOMan.instance.CreateNewZDO(position, prefab.name.GetStableHashCode());
        view.zdo.Persistent = view.m_persistent;
        view.zdo.SetType(view.m_type);
        view.zdo.Set("creator", creator);
        Instances.Add(view);
        return placed;
    }

    /// <summary>An object whose ZDO was destroyed leaves the world, as on every peer.</summary>
    internal static void RemoveOrphans()
    {
        foreach (ZNetView view in Instances.ToArray())
            if (!view || !view.IsValid()) { Instances.Remove(view); Destroy(view.gameObject); }
    }
}

public static class PrivateArea
{
    /// <summary>This world has no wards, so access is always granted.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0, bool flash = true, bool wardCheck = false) => true;
}

public sealed class Localization
{
    public static Localization instance;
    /// <summary>Replaces $KEY_Name with the key bound to that button.</summary>
    public string Localize(string text) =>
        System.Text.RegularExpressions.Regex.Replace(text, @"\$KEY_(\w+)", m => ZInput.instance.GetButtonDef(m.Groups[1].Value)?.Key ?? m.Value);
}
