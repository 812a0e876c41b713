// Stand-in for the game's input, HUD, console, controls screen and radial wheel (assembly_valheim, Valheim.UI, Valheim.SettingsGui).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Jotunn.Entities;
using Jotunn.Managers;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;
using Valheim.UI;

public sealed class ZInput
{
    public static ZInput instance;
    public static bool s_IsRebindActive;
    public sealed class ButtonDef { internal string Key = ""; public void Rebind(string key) => Key = key; }
    static readonly string[] Defaults = { "Use", "E", "Forward", "W", "Left", "A", "Backward", "S", "Right", "D", "Jump", "Space", "Inventory", "Tab", "Map", "M" };
    internal static IEnumerable<string> DefaultNames => Defaults.Where((_, i) => i % 2 == 0);
    readonly Dictionary<string, ButtonDef> buttons = new Dictionary<string, ButtonDef>();

    internal ZInput() => ResetKBMButtons();
    /// <summary>
    /// Only name and path are kept here. The alt-key, hint, rebind and repeat arguments are
    /// ignored, while the game's ZInput stores them on the button definition.
    /// </summary>
    void AddButton(string name, string path, bool altKey, bool showHints, bool rebindable, float repeatDelay, float repeatInterval) => buttons[name] = new ButtonDef { Key = path };
    public ButtonDef GetButtonDef(string name) => buttons.TryGetValue(name, out ButtonDef def) ? def : null;
    /// <summary>True in the frame the button's bound key is pressed.</summary>
    public static bool GetButtonDown(string name) => instance?.GetButtonDef(name) is ButtonDef def && Enum.TryParse(def.Key, out KeyCode key) && Input.GetKeyDown(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetKBMButtons()
    {
        buttons.Clear();
        for (int i = 0; i < Defaults.Length; i += 2) AddButton(Defaults[i], Defaults[i + 1], false, true, true, 0, 0);
    }
}

/// <summary>
/// Values here live only in this in-memory dictionary for the run and are never read from or
/// written to storage, whereas the game's PlatformPrefs keep preferences between sessions.
/// </summary>
public static class PlatformPrefs
{
    internal static readonly Dictionary<string, string> Values = new Dictionary<string, string>();
    public static bool HasKey(string key) => Values.ContainsKey(key);
    public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out string value) ? value : defaultValue;
}

public sealed class Hud : MonoBehaviour
{
    public static Hud instance;
    internal RadialBase radial;
    public static bool InRadial() => instance && instance.radial;
    /// <summary>The build menu is never opened in this world.</summary>
    public static bool IsPieceSelectionVisible() => false;

    /// <summary>Opens the main wheel with the game's own entries and empty slots.</summary>
    internal void OpenRadial()
    {
        if (radial) Destroy(radial.gameObject);
        radial = new GameObject("Radial", typeof(RectTransform)).AddComponent<RadialBase>();
        radial.transform.SetParent(transform, false);
        radial.CurrentConfig = new ValheimRadialConfig("Main");
        var elements = new List<RadialMenuElement>();
        foreach (string entry in new[] { "Emotes", "Hotbar" })
        {
            GroupElement group = Instantiate(RadialData.SO.GroupElement);
            group.Init(new ValheimRadialConfig(entry), null, radial);
            elements.Add(group);
        }
        for (int i = 0; i < 3; i++) elements.Add(new GameObject("Empty", typeof(RectTransform)).AddComponent<EmptyElement>());
        radial.ConstructRadial(elements);
    }
}

public sealed class UITooltip : MonoBehaviour { public GameObject m_tooltipPrefab; public string m_text = ""; }

public class Terminal : MonoBehaviour
{
    public void AddString(string text) => Host.Print("[console] " + text);

    /// <summary>Runs a typed line: help, or a registered command with the words after its name.</summary>
    internal void TryRunCommand(string line)
    {
        string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (words[0] == "help") { foreach (ConsoleCommand c in CommandManager.Instance.Commands) AddString(c.Name + " - " + c.Help); return; }
        ConsoleCommand command = CommandManager.Instance.Commands.FirstOrDefault(c => c.Name == words[0]);
        if (command == null) AddString("Unknown command " + words[0]);
        else command.Run(words.Skip(1).ToArray(), this);
    }
}

public sealed class Console : Terminal
{
    public static Console instance;
    public RectTransform m_chatWindow;
}

namespace Valheim.SettingsGui
{
    public sealed class Settings : MonoBehaviour
    {
        public static Settings instance;
        void Update() { if (Input.GetKeyDown(KeyCode.Escape) && !ZInput.s_IsRebindActive) Destroy(gameObject); }
        void OnDestroy() { if (instance == this) instance = null; }
    }

    public sealed class KeySetting { public string m_keyName; public RectTransform m_keyTransform; public KeyCode[] m_blockedButtons; }

    /// <summary>The controls screen: one row per key setting in a grid, each a label and a button showing the bound key.</summary>
    public sealed class KeyboardMouseSettings : MonoBehaviour
    {
        List<KeySetting> m_keys = new List<KeySetting>();
        int m_keyRows, m_keyCols;
        Button m_bottomLeftKeyButton, m_bottomRightKeyButton;
        string rebinding;

        internal static void Open(Transform gui)
        {
            var screen = new GameObject("Settings", typeof(RectTransform));
            screen.transform.SetParent(gui, false);
            Settings.instance = screen.AddComponent<Settings>();
            KeyboardMouseSettings keys = screen.AddComponent<KeyboardMouseSettings>();
            var grid = new GameObject("Keys", typeof(RectTransform), typeof(GridLayoutGroup));
            grid.transform.SetParent(screen.transform, false);
            GridLayoutGroup layout = grid.GetComponent<GridLayoutGroup>();
            layout.cellSize = new Vector2(400, 40); layout.spacing = new Vector2(10, 6); layout.padding.top = layout.padding.left = 10;
            keys.m_keyCols = 2; keys.m_keyRows = (ZInput.DefaultNames.Count() + 1) / 2;
            ((RectTransform)grid.transform).sizeDelta = new Vector2(10 + keys.m_keyCols * 410, 10 + keys.m_keyRows * 46);
            foreach (string name in ZInput.DefaultNames)
            {
                var row = new GameObject(name, typeof(RectTransform));
                row.transform.SetParent(grid.transform, false);
                Label(row.transform, name);
                var button = new GameObject("Key", typeof(RectTransform), typeof(Button));
                button.transform.SetParent(row.transform, false);
                Label(button.transform, "");
                keys.m_keys.Add(new KeySetting { m_keyName = name, m_keyTransform = (RectTransform)row.transform, m_blockedButtons = new KeyCode[0] });
            }
            keys.m_bottomLeftKeyButton = keys.m_keys[keys.m_keyRows - 1].m_keyTransform.GetComponentInChildren<Button>();
            keys.m_bottomRightKeyButton = keys.m_keys.Last().m_keyTransform.GetComponentInChildren<Button>();
            keys.SetupKeys();
        }

        static void Label(Transform parent, string text)
        {
            var label = new GameObject("Label", typeof(RectTransform), typeof(TMP_Text));
            label.transform.SetParent(parent, false);
            label.GetComponent<TMP_Text>().text = text;
        }

        /// <summary>Wires each row's button to rebind its key with the next key pressed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupKeys()
        {
            foreach (KeySetting key in m_keys)
            {
                KeySetting setting = key;
                setting.m_keyTransform.GetComponentInChildren<Button>(true).onClick.AddListener(() =>
                {
                    rebinding = setting.m_keyName; ZInput.s_IsRebindActive = true;
                    ShowKey(setting, "Press a key");
                });
                ShowKey(setting, ZInput.instance.GetButtonDef(setting.m_keyName)?.Key ?? "");
            }
        }

        static void ShowKey(KeySetting setting, string text) =>
            setting.m_keyTransform.GetComponentInChildren<Button>(true).GetComponentInChildren<TMP_Text>(true).text = text;

        void Update()
        {
            if (rebinding == null || Input.Pressed.Count == 0) return;
            KeyCode key = Input.Pressed.First();
            if (key != KeyCode.Escape)
            {
                ZInput.instance.GetButtonDef(rebinding).Rebind(key.ToString());
                PlatformPrefs.Values["kbmBinding_" + rebinding] = key.ToString();
            }
            KeySetting setting = m_keys.First(k => k.m_keyName == rebinding);
            ShowKey(setting, ZInput.instance.GetButtonDef(rebinding).Key);
            rebinding = null; ZInput.s_IsRebindActive = false;
        }
    }
}

namespace Valheim.UI
{
    public interface IRadialConfig { string LocalizedName { get; } Sprite Sprite { get; } void InitRadialConfig(RadialBase radial); }

    public sealed class ValheimRadialConfig : IRadialConfig
    {
        internal ValheimRadialConfig(string name) => LocalizedName = name;
        public string LocalizedName { get; }
        public Sprite Sprite => null;
        public void InitRadialConfig(RadialBase radial) { }
    }

    public class RadialMenuElement : MonoBehaviour
    {
        public Func<bool> Interact, CloseOnInteract;
        internal string Label = "(empty)";
    }
    public sealed class GroupElement : RadialMenuElement
    {
        public void Init(IRadialConfig config, RadialMenuElement back, RadialBase radial) => Label = config.LocalizedName;
    }
    public sealed class EmptyElement : RadialMenuElement { }

    public sealed class RadialData : ScriptableObject
    {
        public static RadialData SO;
        public GroupElement GroupElement;
    }

    /// <summary>The wheel: it holds its elements; a chosen element's Interact runs and may close it.</summary>
    public sealed class RadialBase : MonoBehaviour
    {
        public IRadialConfig CurrentConfig { get; internal set; }
        internal List<RadialMenuElement> Elements = new List<RadialMenuElement>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConstructRadial(List<RadialMenuElement> elements)
        {
            Elements = elements;
            foreach (RadialMenuElement element in elements) element.transform.SetParent(transform, false);
        }

        internal void Choose(int index)
        {
            RadialMenuElement element = Elements[index];
            if (element.Interact?.Invoke() == true && element.CloseOnInteract?.Invoke() == true) Destroy(gameObject);
        }

        void Update() { if (Input.GetKeyDown(KeyCode.Escape)) Destroy(gameObject); }
    }
}
