// Stand-in for Jotunn, the modding library: prefabs, pieces, console commands, icons and GUI building blocks.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    /// <summary>
    /// Imitates the Jotunn managers as singletons whose Instance the host sets. Prefabs are kept in
    /// two name-keyed tables under an inactive container, pieces are wired into a tool's build list
    /// straight away, console commands are only collected, and the GUI helpers build bare
    /// RectTransform objects with Unity UI components.
    /// </summary>
    public static class Main { public const string ModGuid = "com.jotunn.jotunn"; }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) { }
    }
}

namespace Jotunn.Configs
{
    public sealed class PieceConfig
    {
        internal readonly List<(string Item, int Amount)> Requirements = new List<(string, int)>();
        public string Name, Description, PieceTable, Category, CraftingStation;
        public Sprite Icon;
        public void AddRequirement(string item, int amount, bool recover) => Requirements.Add((item, amount));
    }

    public sealed class ConfigurationManagerAttributes { public bool? IsAdminOnly; }
}

namespace Jotunn.Entities
{
    public sealed class CustomPrefab
    {
        internal readonly GameObject Prefab;
        /// <summary>
        /// fixReference is ignored here; in Jotunn it asks for mock references inside the prefab to
        /// be swapped for the real vanilla objects.
        /// </summary>
        public CustomPrefab(GameObject prefab, bool fixReference) => Prefab = prefab;
    }

    public sealed class CustomPiece
    {
        internal readonly GameObject PiecePrefab;
        internal readonly PieceConfig Config;
        public CustomPiece(GameObject prefab, bool fixReference, PieceConfig config) { PiecePrefab = prefab; Config = config; }
    }

    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public virtual string Help => "";
        public abstract void Run(string[] args);
        public virtual void Run(string[] args, Terminal context) => Run(args);
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; internal set; }
        public static event Action OnVanillaPrefabsAvailable;
        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
        internal static void ClearSubscribers() => OnVanillaPrefabsAvailable = null;
        internal readonly Dictionary<string, GameObject> Vanilla = new Dictionary<string, GameObject>();
        readonly Dictionary<string, GameObject> custom = new Dictionary<string, GameObject>();
        /// <summary>Prefabs live under this inactive object, so they never run.</summary>
        internal readonly Transform Container;

        internal PrefabManager()
        {
            Container = new GameObject("Prefabs").transform;
            Container.gameObject.SetActive(false);
        }

        public GameObject GetPrefab(string name) => custom.TryGetValue(name, out GameObject prefab) || Vanilla.TryGetValue(name, out prefab) ? prefab : null;

        /// <summary>A cube with a collider, a renderer and, when asked, a ZNetView.</summary>
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var prefab = new GameObject(name, typeof(BoxCollider), typeof(MeshRenderer), typeof(MeshFilter));
            prefab.transform.SetParent(Container, false);
            if (addZNetView) prefab.AddComponent<ZNetView>();
            return prefab;
        }

        public GameObject CreateClonedPrefab(string name, GameObject original)
        {
            GameObject prefab = UnityEngine.Object.Instantiate(original, Container);
            prefab.name = name;
            return prefab;
        }

        public void AddPrefab(CustomPrefab prefab) => custom[prefab.Prefab.name] = prefab.Prefab;
    }

    public sealed class PieceManager
    {
        public static PieceManager Instance { get; internal set; }

        /// <summary>Gives the piece its requirements and puts it in the named tool's build list.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            // Jotunn registers the piece and adds it to piece tables later, when the game's object
            // database loads. This stub resolves the table and every requirement at once through
            // ObjectDB.instance, and it ignores Category and CraftingStation.
            PieceTable table = ObjectDB.instance.GetItemPrefab(customPiece.Config.PieceTable)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            Piece piece = customPiece.PiecePrefab.GetComponent<Piece>();
            if (table == null || !piece) return false;
            piece.m_resources = customPiece.Config.Requirements.Select(r => new Piece.Requirement
                { m_resItem = ObjectDB.instance.GetItemPrefab(r.Item).GetComponent<ItemDrop>(), m_amount = r.Amount }).ToArray();
            if (customPiece.Config.Icon) piece.m_icon = customPiece.Config.Icon;
            table.m_pieces.Add(customPiece.PiecePrefab);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customPiece.PiecePrefab, true));
            StandIn.Host.Print("[Info   : Jotunn] Added piece " + piece.m_name + " to " + customPiece.Config.PieceTable);
            return true;
        }
    }

    /// <summary>The renderer is not rebuilt: a render request yields a new, blank sprite.</summary>
    public sealed class RenderManager
    {
        public static RenderManager Instance { get; internal set; }
        public static readonly Quaternion IsometricRotation = Quaternion.identity;
        public sealed class RenderRequest
        {
            internal readonly GameObject Target;
            public RenderRequest(GameObject target) => Target = target;
            public Quaternion Rotation;
            public int Width, Height;
            public bool UseCache;
            public BepInPlugin TargetPlugin;
        }
        public Sprite Render(RenderRequest request) => new Sprite { name = request.Target.name + " icon" };
    }

    public sealed class CommandManager
    {
        public static CommandManager Instance { get; internal set; }
        internal readonly List<ConsoleCommand> Commands = new List<ConsoleCommand>();
        public void AddConsoleCommand(ConsoleCommand command) => Commands.Add(command);
    }

    public sealed class GUIManager
    {
        public static GUIManager Instance { get; internal set; }
        public static GameObject CustomGUIFront { get; internal set; }
        internal static bool InputBlocked;
        public static void BlockInput(bool block) => InputBlocked = block;
        public Font AveriaSerif = new Font { name = "AveriaSerifLibre-Regular" }, AveriaSerifBold = new Font { name = "AveriaSerifLibre-Bold" };

        static GameObject Create(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, params Type[] components)
        {
            var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin; rect.anchorMax = anchorMax; rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }

        static Text Label(string text, Transform parent, float width, float height, int fontSize)
        {
            Text label = Create("Text", parent, Vector2.zero, Vector2.one, Vector2.zero, width, height, typeof(Text)).GetComponent<Text>();
            label.text = text; label.fontSize = fontSize;
            return label;
        }

        /// <summary>
        /// draggable is ignored and the panel gets a bare Image; Jotunn gives it the wood panel
        /// sprite and, when asked, a drag handler.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable) =>
            Create("Woodpanel", parent, anchorMin, anchorMax, position, width, height, typeof(Image));

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color,
            bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            // outline and addContentSizeFitter are ignored here; Jotunn adds an Outline and a
            // ContentSizeFitter when they are set.
            GameObject go = Create("Text", parent, anchorMin, anchorMax, position, width, height, typeof(Text));
            Text label = go.GetComponent<Text>();
            label.text = text; label.font = font; label.fontSize = fontSize; label.color = color;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject go = Create("Button", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(Button));
            go.GetComponent<Button>().targetGraphic = go.GetComponent<Image>();
            Label(text, go.transform, width, height, 16);
            return go;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, InputField.ContentType contentType,
            string placeholderText, int fontSize, float width, float height)
        {
            GameObject go = Create("InputField", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(InputField));
            InputField field = go.GetComponent<InputField>();
            field.contentType = contentType;
            field.textComponent = Label("", go.transform, width, height, fontSize);
            return go;
        }
    }
}
