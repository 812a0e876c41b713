/*
 * Adds a cache-access input action that opens the remote cache window from a key binding, a radial
 * menu entry or a row added to the keyboard settings screen. Harmony patches register the action
 * when ZInput resets its keyboard buttons, insert a radial element when a radial is built, and add
 * the settings row and its navigation around SetupKeys. Update acts on either a key press or a
 * flag that the radial entry sets, so a radial choice is opened once input is accepted again,
 * provided that happens within three seconds. Every entry point checks Enabled, which requires the
 * local remote access to be unlocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;
using Valheim.UI;
using static UnityEngine.Object;
using JotPrefabManager = Jotunn.Managers.PrefabManager;

namespace ProvisioningCache {
    /// <summary>
    /// Marker on the cloned settings row that keeps the bottom-left and bottom-right buttons as
    /// they were before AddRow replaced the bottom-left reference, so the Navigation postfix can
    /// link the new button to them.
    /// </summary>
    sealed class CacheBindingRow : MonoBehaviour {
        internal Button PreviousLeft, PreviousRight;
    }

    [HarmonyPatch]
    static class CacheRemoteControls {
        internal const string ActionName = "PC_CacheAccess";
        /// <summary>
        /// Radial caption giving the entry its label and the cache piece's icon; the icon is null
        /// if the prefab or its Piece component can't be found.
        /// </summary>
        sealed class CacheCaption : IRadialConfig {
            public string LocalizedName => "Cache Access";
            public Sprite Sprite => JotPrefabManager.Instance.GetPrefab(Plugin.PrefabName)?.GetComponent<Piece>()?.m_icon;
            public void InitRadialConfig(RadialBase radial) {}
        }
        /// <summary>
        /// Set by the radial entry and consumed by Update; queuedAt stamps unscaled time so a
        /// request that is never consumed expires.
        /// </summary>
        static bool queued;
        static float queuedAt;
        /// <summary>
        /// Delegate bound once, by reflection, to the ZInput.AddButton overload with exactly this
        /// parameter list.
        /// </summary>
        static readonly Action<ZInput, string, string, bool, bool, bool, float, float> AddButton = AccessTools.MethodDelegate<Action<ZInput, string, string, bool, bool, bool, float, float>>(
            AccessTools.Method(typeof(ZInput), "AddButton", new[] { typeof(string), typeof(string), typeof(bool), typeof(bool), typeof(bool), typeof(float), typeof(float) }));
        /// <summary>
        /// Reflection delegate to Player.TakeInput, used to tell whether the player can currently
        /// act on input.
        /// </summary>
        static readonly Func<Player, bool> TakeInput = AccessTools.MethodDelegate<Func<Player, bool>>(
            AccessTools.Method(typeof(Player), "TakeInput"));

        internal static bool Enabled {
            get {
                return Plugin.Instance?.Network?.OwnRemoteUnlocked == true;
            }
        }

        /// <summary>
        /// Returns early if the action already exists, so a saved binding is restored only on the
        /// call that first adds it. The button starts with an empty path; the ResetKBMButtons
        /// postfix passes false and AddRow passes true, which reads the binding stored under the
        /// "kbmBinding_" prefix.
        /// </summary>
        internal static void Register(ZInput input, bool restoreSaved) {
            if (input == null || input.GetButtonDef(ActionName) != null) return;
            AddButton(input, ActionName, "", false, true, true, 0f, 0f);
            if (restoreSaved && PlatformPrefs.HasKey("kbmBinding_" + ActionName)) input.GetButtonDef(ActionName).Rebind(PlatformPrefs.GetString("kbmBinding_" + ActionName, ""));
        }

        internal static void Update() {
            Player p = Player.m_localPlayer;
            // Clears any queued request when access is off or there is no living local player, so
            // an old radial choice can't fire later.
            if (!Enabled || !p || p.IsDead()) { queued = false; return; }
            if (queued && Time.unscaledTime - queuedAt > 3f) queued = false;
            // Opens only when no settings, key rebinding, radial or build menu is showing, the
            // player takes input and the window isn't already open; a queued radial request stands
            // in for the key press.
            if (Hud.instance && !Settings.instance && !ZInput.s_IsRebindActive && !Hud.InRadial() && !Hud.IsPieceSelectionVisible() && TakeInput(p) && !Plugin.Instance.Window.IsOpen && (queued || ZInput.GetButtonDown(ActionName))) {
                queued = false;
                // A non-empty result from OpenRemote is treated as an error message and shown in
                // the centre of the screen.
                string error = Plugin.Instance.Network.OpenRemote(false, "", null);
                if (error.Length > 0) p.Message(MessageHud.MessageType.Center, error, 0, null);
            }
        }

        /// <summary>
        /// Re-adds the action after ZInput rebuilds its keyboard buttons, leaving it unbound until
        /// AddRow restores the saved binding.
        /// </summary>
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.ResetKBMButtons)), HarmonyPostfix]
        static void RegisterInput(ZInput __instance) => Register(__instance, false);

        [HarmonyPatch(typeof(RadialBase), nameof(RadialBase.ConstructRadial)), HarmonyPrefix]
        static void Radial(RadialBase __instance, List<RadialMenuElement> elements) {
            // Only radials using ValheimRadialConfig get the entry, and only when the shared
            // radial data asset is available to clone.
            if (!Enabled || __instance.CurrentConfig is not ValheimRadialConfig || elements == null || !RadialData.SO) return;
            GroupElement cache = Instantiate(RadialData.SO.GroupElement);
            cache.name = "Provisioning Cache Access";
            cache.Init(new CacheCaption(), null, __instance);
            // Interact does not open the window itself: it queues the request for Update, and
            // CloseOnInteract closes the radial.
            cache.Interact = () => {
                if (!Enabled) return false;
                queued = true;
                queuedAt = Time.unscaledTime;
                return true;
            };
            cache.CloseOnInteract = () => true;
            // Takes the last empty slot so the radial keeps its element count, destroying the
            // empty element's object; with no empty slot the entry is appended.
            int i = elements.FindLastIndex(element => element is EmptyElement);
            if (i >= 0) {
                Destroy(elements[i].gameObject);
                elements[i] = cache;
            } else {
                elements.Add(cache);
            }
        }

        /// <summary>
        /// Prefix ordered after the listed mods' patches. It clones the first key row into a new
        /// row placed below every existing one, including rows other mods laid out by hand, and
        /// adds it to m_keys before the original SetupKeys runs.
        /// </summary>
        [HarmonyPatch(typeof(KeyboardMouseSettings), nameof(KeyboardMouseSettings.SetupKeys)), HarmonyPrefix, HarmonyAfter("lormelor.birdup", "lormelor.hearthbird", "lormelor.hearthsort", "ModdedWolf.ShieldSledding", "ShieldSurfer")]
        static void AddRow(List<KeySetting> ___m_keys, int ___m_keyRows, int ___m_keyCols, ref Button ___m_bottomLeftKeyButton, ref Button ___m_bottomRightKeyButton) {
            if (!Enabled) return;
            Register(ZInput.instance, true);
            List<KeySetting> bindings = ___m_keys;
            // The check for an existing entry stops repeated SetupKeys calls from adding a second
            // row.
            if (bindings == null || bindings.Count == 0 || bindings.Any(k => k.m_keyName == ActionName)) return;
            RectTransform template = bindings[0].m_keyTransform;
            GridLayoutGroup grid = template ? template.parent.GetComponent<GridLayoutGroup>() : null;
            // Every row must share the template's grid parent, because the position maths below
            // measures only that grid.
            if (!grid || ___m_keyRows < 1 || ___m_keyCols < 1 || bindings.Any(k => !k.m_keyTransform || k.m_keyTransform.parent != template.parent)) {
                Plugin.Instance.ReportError("Cache Access control row unavailable: keyboard grid changed.");
                return;
            }
            // Offset below the last grid row: padding.top + rows × (cell height + spacing); with
            // padding 10, 8 rows, 40 cells and 5 spacing that is 10 + 8 × 45 = 370.
            float bottom = grid.padding.top + ___m_keyRows * (grid.cellSize.y + grid.spacing.y);
            foreach (KeySetting binding in bindings) {
                LayoutElement ignored = binding.m_keyTransform.GetComponent<LayoutElement>();
                // Rows that ignore layout are measured by their own lower edge plus spacing; a row
                // at y -400 with height 40 gives 400 + 20 + 5 = 425, which replaces 370.
                if (ignored && ignored.ignoreLayout) bottom = Mathf.Max(bottom, -binding.m_keyTransform.anchoredPosition.y + binding.m_keyTransform.rect.height * 0.5f + grid.spacing.y);
            }
            RectTransform row = Instantiate(template, template.parent);
            row.name = "Cache Access Binding";
            Button button = row.GetComponentInChildren<Button>(true);
            // The label is the first text that is not inside the button; without both, the clone
            // is destroyed and nothing is added.
            var text = row.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => button && !t.transform.IsChildOf(button.transform));
            if (!button || !text) { Destroy(row.gameObject); return; }
            text.text = "Cache Access";
            // A fresh event drops the click listeners copied from the template.
            button.onClick = new Button.ButtonClickedEvent();
            row.SetSiblingIndex(bindings.Last().m_keyTransform.GetSiblingIndex() + 1);
            // The current bottom buttons are saved here because the bottom-left reference is
            // overwritten at the end.
            var bindingRow = row.gameObject.AddComponent<CacheBindingRow>();
            bindingRow.PreviousLeft = ___m_bottomLeftKeyButton;
            bindingRow.PreviousRight = ___m_bottomRightKeyButton;
            bindings.Add(new KeySetting { m_keyName = ActionName, m_keyTransform = row, m_blockedButtons = Array.Empty<KeyCode>() });
            (row.GetComponent<LayoutElement>() ?? row.gameObject.AddComponent<LayoutElement>()).ignoreLayout = true;
            grid.constraint = GridLayoutGroup.Constraint.FixedRowCount;
            grid.constraintCount = ___m_keyRows;
            row.anchorMin = row.anchorMax = Vector2.up;
            row.pivot = new Vector2(0.5f, 0.5f);
            row.sizeDelta = grid.cellSize;
            // Top-left anchors with a centred pivot put the row in the first column, half a cell
            // below bottom: with bottom 370 and 40-high cells, y is -390.
            row.anchoredPosition = new Vector2(grid.padding.left + grid.cellSize.x * 0.5f, -bottom - grid.cellSize.y * 0.5f);
            RectTransform viewport = (RectTransform)grid.transform;
            // Grows the container to fit the new row and never shrinks it: 370 + 40 + a bottom
            // padding of 10 gives at least 420.
            viewport.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(viewport.rect.height, bottom + grid.cellSize.y + grid.padding.bottom));
            // Writing through the ref stores the new button as the settings' bottom-left button.
            ___m_bottomLeftKeyButton = button;
        }

        /// <summary>
        /// Postfix that runs only when AddRow's marked row exists: up leads to the old bottom-left,
        /// right to the old bottom-right, and the old bottom-left's down now leads to the new
        /// button.
        /// </summary>
        [HarmonyPatch(typeof(KeyboardMouseSettings), nameof(KeyboardMouseSettings.SetupKeys)), HarmonyPostfix, HarmonyAfter("lormelor.birdup", "lormelor.hearthbird", "lormelor.hearthsort", "ModdedWolf.ShieldSledding", "ShieldSurfer")]
        static void Navigation(List<KeySetting> ___m_keys) {
            KeySetting binding = ___m_keys?.FirstOrDefault(k => k.m_keyName == ActionName);
            CacheBindingRow bindingRow = binding == null ? null : binding.m_keyTransform.GetComponent<CacheBindingRow>();
            if (!bindingRow) return;
            Button button = binding.m_keyTransform.GetComponentInChildren<Button>(true);
            // Navigation is a struct, so it is copied, edited and assigned back; editing the copy
            // alone has no effect.
            Navigation navigation = button.navigation;
            navigation.mode = UnityEngine.UI.Navigation.Mode.Explicit;
            navigation.selectOnUp = bindingRow.PreviousLeft;
            navigation.selectOnRight = bindingRow.PreviousRight;
            navigation.selectOnDown = null;
            navigation.selectOnLeft = null;
            button.navigation = navigation;
            if (bindingRow.PreviousLeft) {
                navigation = bindingRow.PreviousLeft.navigation;
                navigation.selectOnDown = button;
                bindingRow.PreviousLeft.navigation = navigation;
            }
        }
    }
}
