// Stand-in for the game's runtime around the plug-in: boots a listen-server world, loads plug-ins as BepInEx does, runs frames and plays the player's actions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;

namespace StandIn
{
    public sealed class Host : IDisposable
    {
        public const float FrameSeconds = 0.1f;
        /// <summary>Every action lets the game run this long, as a player's action takes time.</summary>
        public const float ActionSeconds = 1f;
        const string Items = "Coins Hammer Wood Stone Resin Flint LeatherScraps DeerHide BjornHide Feathers BoneFragments NeckTail RawMeat DeerMeat TrollHide RoundLog " +
            "FineWood CopperOre TinOre SurtlingCore Root IronScrap Chain ElderBark SilverOre Obsidian FreezeGland Chitin SerpentScale SerpentMeat WolfPelt LoxPelt " +
            "IronOre BlackMetalScrap Needle Flax Tar CopperScrap Carapace Mandible Sap Softtissue BlackMarble BlackCore Bilebag JuteBlue GiantBloodSack Wisp " +
            "MorgenSinew MorgenHeart BonemawSerpentTooth CelestialFeather GemstoneRed GemstoneBlue GemstoneGreen ElakingHairBundle MooseSinew BarkaBranch Ice " +
            "FrostCore BronzeScrap FlametalOreNew GoldOre YggdrasilWood Blackwood Frostwood ScaleHide AskHide Grausten SulfurStone CharredBone AsksvinMeat MooseHide SealHide";
        static Action<string> output = _ => { };
        public static void Print(string line) => output(line);
        public Player Player => Player.m_localPlayer;

        Host() { }

        /// <summary>Boots one world whose host is the local player, loads every plug-in in the assembly, then announces the game's prefabs.</summary>
        public static Host Boot(Assembly plugins, Action<string> print)
        {
            output = print; UnityEngine.Debug.Sink = Print;
            Engine.Reset(); ZNetView.Instances.Clear(); PlatformPrefs.Values.Clear(); PrefabManager.ClearSubscribers();
            Time.unscaledTime = 0; ZInput.s_IsRebindActive = GUIManager.InputBlocked = false; Game.m_worldLevel = 0; ZNet.uid = 1;
            var main = new GameObject("_GameMain");
            ZNet.instance = main.AddComponent<ZNet>(); ZNet.instance.worldUid = 7001;
            ZDOMan.instance = new ZDOMan(); ZRoutedRpc.instance = new ZRoutedRpc(); ZInput.instance = new ZInput(); Localization.instance = new Localization();
            ZoneSystem.instance = main.AddComponent<ZoneSystem>(); Hud.instance = main.AddComponent<Hud>(); ObjectDB.instance = main.AddComponent<ObjectDB>();
            Console.instance = main.AddComponent<Console>();
            Console.instance.m_chatWindow = (RectTransform)new GameObject("Chat", typeof(RectTransform)).transform;
            PrefabManager.Instance = new PrefabManager(); PieceManager.Instance = new PieceManager(); RenderManager.Instance = new RenderManager();
            CommandManager.Instance = new CommandManager(); GUIManager.Instance = new GUIManager();
            GUIManager.CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
            ((RectTransform)GUIManager.CustomGUIFront.transform).sizeDelta = new Vector2(1920, 1080);
            Transform prefabs = PrefabManager.Instance.Container;
            foreach (string id in Items.Split(' '))
            {
                var item = new GameObject(id);
                item.transform.SetParent(prefabs, false);
                ItemDrop drop = item.AddComponent<ItemDrop>();
                drop.m_itemData.m_dropPrefab = item;
                drop.m_itemData.m_shared = new ItemDrop.SharedData { m_name = "$item_" + id.ToLowerInvariant(), m_maxStackSize = id == "Coins" ? 999 : id == "Hammer" ? 1 : 50, m_icon = new Sprite { name = id } };
                if (id == "Hammer") drop.m_itemData.m_shared.m_buildPieces = new PieceTable();
                ObjectDB.instance.m_items.Add(item);
            }
            var groupElement = new GameObject("GroupElement", typeof(RectTransform));
            groupElement.transform.SetParent(prefabs, false);
            RadialData.SO = new RadialData { GroupElement = groupElement.AddComponent<GroupElement>() };
            AddVanillaPrefabs(prefabs);
            var playerObject = new GameObject("Player");
            Player.m_localPlayer = playerObject.AddComponent<Player>();
            Player.m_localPlayer.playerId = 1001; Player.m_localPlayer.playerName = "Host";
            Player.m_localPlayer.character = Character(Vector3.zero, 1001);
            // Each plug-in gets its own GameObject named by its GUID and loads in assembly type
            // order, unlike BepInEx, which adds every plug-in to one manager object and orders
            // them by their dependencies.
            foreach (Type type in plugins.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null))
                new GameObject(type.GetCustomAttribute<BepInPlugin>().GUID).AddComponent(type);
            PrefabManager.RaiseVanillaPrefabsAvailable();
            var host = new Host();
            host.Frame();
            return host;
        }

        /// <summary>The game's Personal Chest and wood pole, which mods clone and borrow from.</summary>
        static void AddVanillaPrefabs(Transform prefabs)
        {
            var chest = new GameObject("piece_chest_private", typeof(Piece), typeof(WearNTear), typeof(ZNetView), typeof(Container), typeof(BoxCollider), typeof(MeshFilter), typeof(MeshRenderer));
            chest.transform.SetParent(prefabs, false);
            chest.GetComponent<Piece>().m_name = "$piece_chestprivate";
            chest.GetComponent<Piece>().m_icon = new Sprite { name = "piece_chest_private" };
            chest.GetComponent<ZNetView>().m_persistent = true;
            BoxCollider box = chest.GetComponent<BoxCollider>();
            box.center = new Vector3(0, 0.4f, 0); box.size = new Vector3(1.5f, 0.8f, 0.8f);
            chest.GetComponent<MeshRenderer>().sharedMaterial = new Material("chest");
            var pole = new GameObject("wood_pole", typeof(Piece), typeof(WearNTear), typeof(ZNetView));
            pole.transform.SetParent(prefabs, false);
            var model = new GameObject("new", typeof(MeshFilter), typeof(MeshRenderer));
            model.transform.SetParent(pole.transform, false);
            model.GetComponent<MeshRenderer>().sharedMaterial = new Material("wood");
            pole.GetComponent<WearNTear>().m_new = model;
            foreach (GameObject prefab in new[] { chest, pole }) PrefabManager.Instance.Vanilla.Add(prefab.name, prefab);
        }

        static ZDO Character(Vector3 position, long playerId)
        {
            ZDO character = ZDOMan.instance.CreateNewZDO(position, "Player".GetStableHashCode());
            character.Set(ZDOVars.s_playerID, playerId);
            return character;
        }

        /// <summary>Unloads the plug-ins and ends the world.</summary>
        public void Dispose()
        {
            Engine.Reset();
            Player.m_localPlayer = null; ZNet.instance = null; ZDOMan.instance = null; ZRoutedRpc.instance = null; ZInput.instance = null;
            ObjectDB.instance = null; ZoneSystem.instance = null; Hud.instance = null; Console.instance = null; GUIManager.CustomGUIFront = null;
        }

        /// <summary>One frame: the clocks advance, every live behaviour updates, objects whose ZDO is gone leave the world.</summary>
        public void Frame()
        {
            Time.unscaledTime += FrameSeconds;
            ZNet.instance.time += FrameSeconds;
            Engine.Frame();
            ZNetView.RemoveOrphans();
            Input.Pressed.Clear();
        }

        public void Wait(double seconds)
        {
            // Time moves only in fixed 0.1 s frames, and the request is rounded to whole frames:
            // wait 0.04 runs no frame and wait 0.26 runs three. In the game, by contrast, frame
            // lengths vary.
            for (int frame = (int)Math.Round(seconds / FrameSeconds); frame > 0; frame--) Frame();
        }

        bool Act(bool result = true) { Wait(ActionSeconds); return result; }

        /// <summary>Builds a piece from the Hammer's list: the local player through the game's placement, or a joined player's client.</summary>
        public bool Build(string pieceName, string playerName = null)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces
                .FirstOrDefault(p => p.GetComponent<Piece>().m_name == pieceName);
            if (!prefab) { Print("[host] The Hammer has no piece named " + pieceName + "."); return false; }
            if (playerName == null) return Act(Player.Place(prefab.GetComponent<Piece>()));
            ZNetPeer peer = ZNet.instance.peers.FirstOrDefault(p => p.m_playerName == playerName);
            if (peer == null) { Print("[host] No player named " + playerName + " has joined."); return false; }
            ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
            ZNetView.Place(prefab, character.GetPosition() + Vector3.forward * 2, character.GetLong(ZDOVars.s_playerID));
            return Act();
        }

        ZNetView Nearest(float range) => ZNetView.Instances.Where(v => v && v.GetComponent<Piece>() && Vector3.Distance(v.transform.position, Player.transform.position) <= range)
            .OrderBy(v => Vector3.Distance(v.transform.position, Player.transform.position)).FirstOrDefault();

        /// <summary>Removes the nearest piece with the hammer: its ZDO is destroyed and the object follows.</summary>
        public bool Remove()
        {
            ZNetView view = Nearest(float.MaxValue);
            if (view) ZDOMan.instance.DestroyZDO(view.GetZDO());
            return Act((bool)view);
        }

        public string Look() => Nearest(float.MaxValue)?.GetComponent<Hoverable>()?.GetHoverText() ?? "Nothing to look at.";

        /// <summary>Presses the use key on the nearest piece within 5 m.</summary>
        public bool Use()
        {
            Interactable target = Nearest(5)?.GetComponent<Interactable>();
            return Act(target != null && target.Interact(Player, false, false));
        }

        public void Move(float x, float z)
        {
            Player.transform.position = new Vector3(x, 0, z);
            Player.character.SetPosition(Player.transform.position);
            Act();
        }

        /// <summary>Holds the key down for one frame.</summary>
        public void Press(KeyCode key)
        {
            Input.Pressed.Add(key);
            Act();
        }

        /// <summary>The open screens' buttons, input fields and wheel entries, numbered as Screen prints them.</summary>
        List<Component> Controls(List<string> lines = null)
        {
            var controls = new List<Component>();
            void Walk(Transform t)
            {
                if (!t.gameObject.activeInHierarchy) return;
                Component control = t.GetComponent<Button>() ?? t.GetComponent<InputField>() ?? (Component)t.GetComponent<RadialMenuElement>();
                if (control)
                {
                    controls.Add(control);
                    if (control is Button b) lines?.Add("[" + controls.Count + "] " + Caption(b) + (b.interactable ? "" : " (disabled)"));
                    else if (control is InputField f) lines?.Add("<" + controls.Count + "> " + f.text);
                    else lines?.Add("[" + controls.Count + "] " + ((RadialMenuElement)control).Label);
                    return;
                }
                string text = t.GetComponent<Text>()?.text ?? t.GetComponent<TMP_Text>()?.text;
                if (!string.IsNullOrEmpty(text)) lines?.Add(text);
                for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i));
            }
            Walk(GUIManager.CustomGUIFront.transform);
            if (Hud.instance.radial) Walk(Hud.instance.radial.transform);
            return controls;
        }

        static string Caption(Button button)
        {
            string text = button.GetComponentInChildren<Text>()?.text ?? button.GetComponentInChildren<TMP_Text>()?.text;
            return string.IsNullOrEmpty(text) ? button.name : text;
        }

        /// <summary>What is open: labels, [N] buttons (marked when disabled), &lt;N&gt; fields and wheel entries.</summary>
        public string Screen()
        {
            var lines = new List<string>();
            Controls(lines);
            return lines.Count == 0 ? "Nothing is open." : string.Join("\n", lines);
        }

        public bool Click(int number)
        {
            Component control = Controls().ElementAtOrDefault(number - 1);
            if (control is Button button && button.interactable) button.onClick.Invoke();
            else if (control is RadialMenuElement element) Hud.instance.radial.Choose(Hud.instance.radial.Elements.IndexOf(element));
            else { Print("[host] Nothing to click at " + number + "."); return false; }
            return Act();
        }

        /// <summary>Types into a field as a player does: up to its character limit.</summary>
        public bool Type(int number, string text)
        {
            if (!(Controls().ElementAtOrDefault(number - 1) is InputField field)) { Print("[host] No field at " + number + "."); return false; }
            field.text = field.characterLimit > 0 && text.Length > field.characterLimit ? text.Substring(0, field.characterLimit) : text;
            return Act();
        }

        public void OpenSettings()
        {
            Valheim.SettingsGui.KeyboardMouseSettings.Open(GUIManager.CustomGUIFront.transform);
            Act();
        }

        public void OpenRadial()
        {
            Hud.instance.OpenRadial();
            Act();
        }

        /// <summary>Types a line into the game console.</summary>
        public void Command(string line)
        {
            Console.instance.m_chatWindow.gameObject.SetActive(true);
            Console.instance.TryRunCommand(line);
            Act();
        }

        public bool Give(string item, int count)
        {
            ItemDrop.ItemData data = ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>().m_itemData.Clone();
            if (data == null) { Print("[host] No item named " + item + "."); return false; }
            data.m_stack = count;
            return Player.GetInventory().AddItem(data);
        }

        public void SetKey(string key) => ZoneSystem.instance.SetGlobalKey(key);

        /// <summary>Another player joins: a peer with a character in the world, listed by name, not an admin.</summary>
        public void Join(string name)
        {
            int index = ZNet.instance.peers.Count + 1;
            ZDO character = Character(new Vector3(20 * index, 0, 0), 1001 + index);
            // Only a peer record and a character ZDO are added; this peer has no socket or RPC
            // connection behind it, unlike a real joined client.
            ZNet.instance.peers.Add(new ZNetPeer { m_uid = ZNet.uid + index, m_characterID = character.m_uid, m_playerName = name });
            Act();
        }

        public string Drops() => string.Join("\n", Resources.FindObjectsOfTypeAll<ItemDrop>().Where(d => d.gameObject.activeInHierarchy)
            .Select(d => d.name.Replace("(Clone)", "") + " x" + d.m_itemData.m_stack + " at " + d.transform.position));

        public string Inventory() => string.Join("\n", Player.GetInventory().GetAllItems().GroupBy(i => i.m_shared.m_name).Select(g => g.Key + " x" + g.Sum(i => i.m_stack)));
    }
}
