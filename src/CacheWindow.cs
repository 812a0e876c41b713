/*
 * Builds and runs a modal Unity UI window for a provisioning cache, reading and changing it
 * through the plugin's current session. Open creates the fixed frame: header, owner line, lock
 * toggle, summary strip and tab buttons. BuildContent rebuilds the tab-specific area: production
 * rows with allocation controls, or upgrade and licence purchase rows. Refresh then rewrites their
 * text and enabled states from session state. Update is polled to close the window when its
 * conditions fail, to refresh about four times a second and to advance the progress bars every
 * call. Unsaved allocation edits live in a draft map, seeded from the saved state on opening and
 * on network resets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using ProvisioningCache.Core;
using UnityEngine;
using UnityEngine.UI;

namespace ProvisioningCache;

/// <summary>
/// Widgets are placed by top-left pixel coordinates with y growing downward; the static helpers
/// turn these into Unity's upward anchored positions. Dictionaries of live widgets are refilled on
/// every rebuild so Refresh never touches destroyed objects.
/// </summary>
internal sealed class CacheWindow
{
    private const float Width = 900;
    private const float Height = 740;
    /// <summary>
    /// Production rows are 70 tall, so a 76 step leaves a 6 px gap; CreateList subtracts that gap
    /// once for the last row.
    /// </summary>
    private const float ProductionRowStep = 76;
    /// <summary>
    /// Purchase rows are 80 tall, leaving the same 6 px gap.
    /// </summary>
    private const float PurchaseRowStep = 86;
    private const float TierHeadingStep = 34;
    private static readonly Vector2 TopLeft = new(0, 1);
    private static readonly Color Ink = new(0.95f, 0.92f, 0.83f);
    private static readonly Color Muted = new(0.77f, 0.75f, 0.69f);
    private static readonly Color Gold = new(0.94f, 0.73f, 0.36f);
    private static readonly Color Green = new(0.66f, 0.81f, 0.6f);
    private static readonly Color Inset = new(0.075f, 0.085f, 0.075f, 0.94f);
    /// <summary>
    /// Enum order must match the tabs and tabUnderlines arrays, which are indexed by casting the
    /// enum to int.
    /// </summary>
    private enum Tab { Production, Upgrades, Licenses }

    private GameObject panel;
    private GameObject content;
    private CacheInteractable target;
    private Text subtitle;
    private Text ownerLabel;
    private Text wallet;
    private Text speed;
    private Text storage;
    private Text status;
    private Text total;
    private Text draftHint;
    private Button apply;
    private Button collect;
    private Button lockToggle;
    /// <summary>
    /// Holds the body and the three shackle pieces; element 3 is the right shackle, hidden while
    /// unlocked so the lock looks open.
    /// </summary>
    private Image[] lockIcon;
    private UITooltip lockTooltip;
    private Text tierCostLabel;
    private Image storageBar;
    private readonly Button[] tabs = new Button[3];
    private readonly Image[] tabUnderlines = new Image[3];
    private Tab currentTab;
    private bool inputBlocked;
    /// <summary>
    /// Resource id to allocation percent as typed; an unparseable entry is stored as -1, so it
    /// fails validation in UpdateTotal.
    /// </summary>
    private readonly Dictionary<string, int> draft = new();
    /// <summary>
    /// Keys are a resource id, id + "_stock", an offer id, or offer id + "_detail", depending on
    /// the tab that built the row.
    /// </summary>
    private readonly Dictionary<string, Text> liveRows = new();
    private readonly Dictionary<string, Image> progressBars = new();
    private readonly Dictionary<string, Image> activityMarks = new();
    private readonly Dictionary<string, Button> increaseButtons = new();
    private readonly List<Tuple<Button, Offer>> purchaseButtons = new();
    private ScrollRect listScroll;
    /// <summary>
    /// Records which tab the current listScroll was built for, so its offset is saved under that
    /// tab before a rebuild replaces it.
    /// </summary>
    private Tab scrollTab;
    /// <summary>
    /// Remembers the scroll position per tab while the window stays open; Close clears it.
    /// </summary>
    private readonly Dictionary<Tab, float> scrollOffsets = new();
    private float nextRefresh;
    private CacheSession Session => Plugin.Instance.Session;
    private CacheState State => Session.State;
    /// <summary>
    /// True when any draft value differs from the saved percent, including -1 entries left by an
    /// unparseable field.
    /// </summary>
    private bool HasDraft => State is not null && draft.Any(p => p.Value != State.Resources[p.Key].Percent);
    /// <summary>
    /// Relies on Unity's object truth test, so this is false after the panel is destroyed, not only
    /// after it is set to null.
    /// </summary>
    internal bool IsOpen => panel;

    /// <summary>
    /// Always closes first, so reopening rebuilds from scratch and input is not blocked twice. The
    /// draft is seeded before BuildContent because production rows read draft values to fill their
    /// fields.
    /// </summary>
    internal void Open(CacheInteractable cache = null)
    {
        Close();
        if (!GUIManager.CustomGUIFront)
        {
            return;
        }

        target = cache;
        panel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Width, Height, false);
        // Inset by 12 px on each side: 900 - 24 = 876 wide, 740 - 24 = 716 tall.
        Surface(panel.transform, "Tint", 12, 12, 876, 716, new Color(0.1f, 0.09f, 0.07f, 0.87f));
        Label(panel.transform, "Provisioning Cache", 28, 23, 650, 36, 28, Ink, true);
        subtitle = Label(panel.transform, "", 30, 62, 430, 24, 17, Gold);
        ownerLabel = Label(panel.transform, "", 474, 66, 396, 24, 17, Ink, false, TextAnchor.MiddleRight);
        ownerLabel.supportRichText = false;
        ownerLabel.horizontalOverflow = HorizontalWrapMode.Overflow;
        ownerLabel.resizeTextForBestFit = true;
        ownerLabel.resizeTextMinSize = 12;
        ownerLabel.resizeTextMaxSize = 17;
        Button(panel.transform, "Close", 786, 27, 86, Close);
        // Sends the opposite of the current lock state, then refreshes so the icon and tooltip
        // follow.
        lockToggle = Button(panel.transform, "", 734, 27, 40, () =>
        {
            Notify(Session.SetLocked(!State.Locked));
            Refresh();
        });
        lockToggle.gameObject.name = "Cache lock toggle";
        lockTooltip = lockToggle.gameObject.AddComponent<UITooltip>();
        // Reuse the prefab of an existing tooltip; without one the tooltip stays disabled.
        var template = Resources.FindObjectsOfTypeAll<UITooltip>().FirstOrDefault(t => t.m_tooltipPrefab);
        if (template)
        {
            lockTooltip.m_tooltipPrefab = template.m_tooltipPrefab;
        }
        else
        {
            lockTooltip.enabled = false;
        }
        // The keyhole is left out of this array so it keeps the Inset colour when Refresh
        // recolours the lock.
        lockIcon =
        [
            Surface(lockToggle.transform, "Lock body", 10, 19, 20, 16, Muted),
            Surface(lockToggle.transform, "Lock shackle top", 14, 8, 12, 4, Muted),
            Surface(lockToggle.transform, "Lock shackle left", 11, 11, 4, 11, Muted),
            Surface(lockToggle.transform, "Lock shackle right", 25, 11, 4, 11, Muted)
        ];
        Surface(lockToggle.transform, "Lock keyhole", 18, 24, 4, 7, Inset);
        Surface(panel.transform, "Summary", 24, 98, 852, 60, Inset);
        Label(panel.transform, "COINS", 40, 103, 165, 18, 13, Muted);
        wallet = Label(panel.transform, "", 40, 123, 165, 29, 23, Gold);
        Surface(panel.transform, "Divider", 220, 110, 1, 36, new Color(1, 1, 1, 0.12f));
        Label(panel.transform, "PRODUCTION SPEED", 242, 103, 210, 18, 13, Muted);
        speed = Label(panel.transform, "", 242, 123, 210, 29, 23);
        Surface(panel.transform, "Divider", 470, 110, 1, 36, new Color(1, 1, 1, 0.12f));
        Label(panel.transform, "STORAGE", 492, 102, 350, 18, 13, Muted);
        storage = Label(panel.transform, "", 492, 121, 362, 24, 17);
        storageBar = ProgressBar(panel.transform, 492, 148, 360, 4);
        for (var i = 0; i < tabs.Length; ++i)
        {
            var tab = (Tab)i;
            // Tabs start at 28 px and step by 177, giving x = 28, 205 and 382; each is 165 wide,
            // leaving 12 px between them.
            var x = 28 + (i * 177);
            tabs[i] = Button(panel.transform, tab == Tab.Licenses ? "Resources" : tab.ToString(), x, 171, 165, () => SwitchTab(tab));
            tabUnderlines[i] = Surface(panel.transform, "Active " + tab + " tab", x, 212, 165, 3, Gold);
        }

        status = Label(panel.transform, "Esc to close", 30, 706, 840, 24, 14, Muted);
        draft.Clear();
        foreach (var resource in State.Resources)
        {
            draft[resource.Key] = resource.Value.Percent;
        }

        currentTab = Tab.Production;
        BuildContent();
        Refresh();
        ScaleToScreen();
        // The flag lets Close undo the input block only when this window set it.
        GUIManager.BlockInput(true);
        inputBlocked = true;
    }

    /// <summary>
    /// With resetDraft, unsaved edits are discarded and the content rebuilt so the input fields
    /// show the new saved percents. Without it, only the labels refresh and the user's draft stays.
    /// </summary>
    internal void NetworkChanged(string message, bool resetDraft)
    {
        if (!panel || State is null)
        {
            return;
        }

        if (resetDraft)
        {
            draft.Clear();
            foreach (var resource in State.Resources)
            {
                draft[resource.Key] = resource.Value.Percent;
            }

            BuildContent();
        }

        Refresh();
        Notify(message);
    }

    /// <summary>
    /// Safe to call repeatedly. Destroys the panel and drops every cached widget reference and map
    /// entry, then releases the input block only if Open set it.
    /// </summary>
    internal void Close()
    {
        if (panel)
        {
            UnityEngine.Object.Destroy(panel);
        }
        panel = null;
        content = null;
        target = null;
        listScroll = null;
        scrollOffsets.Clear();
        tierCostLabel = null;
        lockToggle = null;
        lockIcon = null;
        lockTooltip = null;
        liveRows.Clear();
        progressBars.Clear();
        activityMarks.Clear();
        increaseButtons.Clear();
        purchaseButtons.Clear();
        if (inputBlocked)
        {
            GUIManager.BlockInput(false);
        }

        inputBlocked = false;
    }

    internal void Update()
    {
        // If the panel vanished without Close, for example because its parent was destroyed, input
        // would stay blocked, so Close is run to release it.
        if (!panel)
        {
            if (inputBlocked)
            {
                Close();
            }

            return;
        }

        var remote = Plugin.Instance.Network.Remote;
        // In every mode this needs a living local player, session support, state and the GUI root.
        // For a non-remote session it also needs the cache object to exist, the player to be
        // within 5 units and private-area access at the cache.
        if ((!remote && !target) || !Player.m_localPlayer || Player.m_localPlayer.IsDead() || !CacheSession.Supported || State is null || !GUIManager.CustomGUIFront ||
            (!remote && (Vector3.Distance(Player.m_localPlayer.transform.position, target.transform.position) > 5 ||
             !PrivateArea.CheckAccess(target.transform.position, flash: false))))
        {
            Close();
            return;
        }

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Close();
            return;
        }

        ScaleToScreen();
        // Uses unscaled time, so refreshes go on while the game's time scale is zero. The 0.25 s
        // step limits the full text rebuild to about four times a second, while RefreshProgress
        // below runs on every call for smooth bars.
        if (Time.unscaledTime >= nextRefresh)
        {
            nextRefresh = Time.unscaledTime + 0.25f;
            Refresh();
        }

        RefreshProgress();
    }

    /// <summary>
    /// Shrinks the panel to fit the canvas plus a 12 px margin per side, never enlarging. Example:
    /// a 1280×720 canvas gives min(1, 1280/924, 720/764) ≈ 0.942.
    /// </summary>
    private void ScaleToScreen()
    {
        var rect = GUIManager.CustomGUIFront.GetComponent<RectTransform>().rect;
        panel.transform.localScale = Vector3.one * Mathf.Min(1, Mathf.Min(rect.width / (Width + 24), rect.height / (Height + 24)));
    }

    private void SwitchTab(Tab tab)
    {
        currentTab = tab;
        // The rebuilt widgets start empty, so Refresh must follow to fill them.
        BuildContent();
        Refresh();
    }

    private void BuildContent()
    {
        // Saves the outgoing list's offset under the tab it was built for before the list is
        // destroyed.
        if (listScroll)
        {
            scrollOffsets[scrollTab] = listScroll.content.anchoredPosition.y;
        }

        listScroll = null;
        if (content)
        {
            // Destroy is deferred to the end of the frame, so deactivating first hides the old
            // content at once.
            content.SetActive(false);
            UnityEngine.Object.Destroy(content);
        }

        content = new GameObject("CacheContent", typeof(RectTransform));
        var rect = content.GetComponent<RectTransform>();
        rect.SetParent(panel.transform, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        // These maps and fields point into the old content; clearing them lets UpdateTotal and
        // Refresh detect which widgets the new tab actually has.
        liveRows.Clear();
        progressBars.Clear();
        activityMarks.Clear();
        increaseButtons.Clear();
        purchaseButtons.Clear();
        total = null;
        draftHint = null;
        apply = null;
        collect = null;
        tierCostLabel = null;
        for (var i = 0; i < tabs.Length; ++i)
        {
            var activeTab = (int)currentTab == i;
            tabUnderlines[i].gameObject.SetActive(activeTab);
            TintButton(tabs[i], activeTab);
        }

        if (currentTab == Tab.Production)
        {
            BuildProduction();
        }
        else
        {
            BuildPurchases();
        }

        if (listScroll)
        {
            // Forces a layout pass so content and viewport heights are current, then clamps the
            // saved offset into [0, content − viewport]. Example: content 600, viewport 394, saved
            // 300 → 206. StopMovement cancels leftover scroll inertia.
            Canvas.ForceUpdateCanvases();
            var max = Mathf.Max(0, listScroll.content.rect.height - listScroll.viewport.rect.height);
            listScroll.content.anchoredPosition = new Vector2(0, Mathf.Clamp(scrollOffsets.TryGetValue(currentTab, out var saved) ? saved : 0, 0, max));
            listScroll.StopMovement();
        }
    }

    private void BuildProduction()
    {
        // Shows only unlocked resources: active ones first, then by hourly output 60 × Speed ×
        // Percent / (100 × Work), highest first.
        var visible = Catalog.Resources.Where(r => State.Resources[r.Id].Unlocked).OrderByDescending(r => State.Resources[r.Id].Percent > 0)
            .ThenByDescending(r => 60 * State.Speed * State.Resources[r.Id].Percent / (100 * r.Work)).ToList();
        Label(content.transform, "RESOURCE / NEXT ITEM", 102, 222, 330, 20, 13, Muted);
        Label(content.transform, "ALLOCATION", 504, 222, 170, 20, 13, Muted, false, TextAnchor.MiddleCenter);
        Label(content.transform, "READY", 753, 222, 76, 20, 13, Muted, false, TextAnchor.MiddleCenter);
        var list = CreateList(246, 394, visible.Count, ProductionRowStep);

        var rowIndex = 0;
        foreach (var resource in visible)
        {
            var y = rowIndex++ * ProductionRowStep;
            Surface(list, resource.Name + " row", 0, y, CacheScrollList.RowWidth, 70, Inset);
            activityMarks[resource.Id] = Surface(list, "Activity", 0, y + 8, 3, 54, Gold);
            ItemIcon(list, resource.Id, 14, y + 14, 42);
            Label(list, resource.Name, 72, y + 5, 345, 25, 20, Ink, true);
            liveRows[resource.Id] = Label(list, "", 72, y + 31, 340, 23, 16, Muted);
            progressBars[resource.Id] = ProgressBar(list, 72, y + 62, 325, 4);
            if (State.AllocationUnlocked)
            {
                // IntegerNumber content with a three-character limit still allows a minus sign or
                // an empty field; both end up outside 0–100 and make the draft invalid.
                var field = GUIManager.Instance.CreateInputField(list, TopLeft, TopLeft, new Vector2(546, -y - 35), InputField.ContentType.IntegerNumber, "0", 19, 70, 38).GetComponent<InputField>();
                field.characterLimit = 3;
                field.textComponent.alignment = TextAnchor.MiddleCenter;
                // Sets the text without firing onValueChanged, so building the row does not
                // rewrite the draft or recompute the total.
                field.SetTextWithoutNotify(draft[resource.Id].ToString());
                field.onValueChanged.AddListener(value =>
                {
                    draft[resource.Id] = int.TryParse(value, out var number) ? number : -1;
                    UpdateTotal();
                });
                // Setting field.text fires the listener, which updates the draft and total. Steps
                // are 5, clamped to 0–100: 97 + 5 → 100, and -1 − 5 → 0.
                Button(list, "−", 460, y + 15, 42, () => field.text = Math.Max(0, draft[resource.Id] - 5).ToString());
                increaseButtons[resource.Id] = Button(list, "+", 602, y + 15, 42, () => field.text = Math.Min(100, draft[resource.Id] + 5).ToString());
                Label(list, "%", 655, y + 20, 25, 27, 17, Muted);
            }
            else
            {
                // Without split allocation, this zeroes every draft entry except the chosen
                // resource, sets it to min(100, MaxAllocation) and applies at once, with no
                // separate Apply step.
                Button(list, "Produce only", 460, y + 15, 205, () =>
                {
                    foreach (var id in draft.Keys.ToList())
                    {
                        draft[id] = id == resource.Id ? Math.Min(100, State.MaxAllocation) : 0;
                    }
                    Notify(Session.Allocate(draft));
                    BuildContent();
                    Refresh();
                });
            }

            // A bold count of stored items in the READY column, filled by Refresh.
            liveRows[resource.Id + "_stock"] = Label(list, "", 723, y + 15, 76, 40, 26, Ink, true, TextAnchor.MiddleCenter);
        }

        ListFooter(visible.Count, "resources");
        Surface(content.transform, "Allocation footer", 24, 658, 852, 40, Inset);
        total = Label(content.transform, "", 40, 662, 378, 20, 16);
        draftHint = Label(content.transform, "", 40, 680, 378, 18, 12, Muted);
        if (State.AllocationUnlocked)
        {
            // Only created with split allocation, which is why UpdateTotal checks apply before
            // using it.
            apply = Button(content.transform, "Apply changes", 468, 658, 202, () =>
            {
                Notify(Session.Allocate(draft));
                BuildContent();
                Refresh();
            });
        }

        collect = Button(content.transform, "Collect all", 690, 658, 170, () =>
        {
            Notify(Session.Collect());
            Refresh();
        });
        TintButton(collect, true);
        UpdateTotal();
    }

    private void BuildPurchases()
    {
        var licenses = currentTab == Tab.Licenses;
        // Offers whose id resolves to a catalog resource are licences and the rest are upgrades.
        // Both are sorted by tier, then offers with no blocking reason first.
        var offers = Upgrades.Offers(State).Where(o => (Catalog.Find(o.Id) is not null) == licenses).OrderBy(o => o.Tier).ThenBy(o => Session.Reason(o).Length > 0 ? 1 : 0).ToList();
        // On the upgrades tab an offer with id "tier" is lifted out of the list and shown as a
        // prominent row; the list below then starts at 338 and is 302 tall, not 246 and 394.
        var nextTier = licenses ? null : offers.Find(o => o.Id == "tier");
        if (nextTier is not null)
        {
            offers.Remove(nextTier);
        }

        Label(content.transform, licenses ? "RESOURCE LICENSES" : nextTier is not null ? "NEXT CACHE TIER" : "CACHE UPGRADES", 30, 222, 810, 20, 13, nextTier is not null ? Gold : Muted);
        if (nextTier is not null)
        {
            PurchaseRow(content.transform, nextTier, 246, prominent: true);
        }

        var listHeight = nextTier is not null ? 302 : 394;
        // Because offers are sorted by tier, each distinct tier gets exactly one heading in the
        // loop below, matching this count passed to CreateList.
        var tierHeadings = licenses ? offers.Select(o => o.Tier).Distinct().Count() : 0;
        var list = CreateList(nextTier is not null ? 338 : 246, listHeight, offers.Count, PurchaseRowStep, tierHeadings);
        var listOffset = 0f;
        // Starts at -1 so the first licence always opens with a tier heading.
        var currentTier = -1;
        foreach (var offer in offers)
        {
            if (licenses && offer.Tier != currentTier)
            {
                Label(list, "TIER " + offer.Tier, 14, listOffset + 4, 110, 23, 15, Muted, true);
                Surface(list, "Tier divider", 124, listOffset + 16, 682, 1, new Color(Muted.r, Muted.g, Muted.b, 0.22f));
                listOffset += TierHeadingStep;
                currentTier = offer.Tier;
            }

            PurchaseRow(list, offer, listOffset);
            listOffset += PurchaseRowStep;
        }

        if (offers.Count == 0)
        {
            Label(list, licenses ? "All resource licenses purchased." : "All available rank upgrades purchased.", 16, 24, 790, 60, 22, Gold);
        }

        ListFooter(offers.Count, licenses ? "licenses" : "rank upgrades");
        Label(content.transform, licenses ? "Unlock resources with Coins and five samples from your inventory." : "Upgrades use Coins from your inventory.", 30, 669, 835, 27, 15, Muted);
    }

    /// <summary>
    /// Prominent rows sit directly in the content area, so they get the 24 px panel margin; list
    /// rows start at 0 within the scroll content.
    /// </summary>
    private void PurchaseRow(Transform parent, Offer offer, float y, bool prominent = false)
    {
        var left = prominent ? 24 : 0f;
        if (prominent)
        {
            Surface(parent, "Cache tier border", left, y, 852, 80, new Color(Gold.r, Gold.g, Gold.b, 0.70f));
            Surface(parent, "Cache tier inset", left + 2, y + 2, 848, 76, new Color(0.14f, 0.12f, 0.075f, 0.98f));
            Surface(parent, "Cache tier accent", left, y, 4, 80, Gold);
        }
        else
        {
            Surface(parent, offer.Name + " row", left, y, CacheScrollList.RowWidth, 80, Inset);
        }

        // Only prominent rows look for a build-piece icon, taken from the open cache or else from
        // the registered cache prefab; other rows, and prominent rows without one, fall back to an
        // item icon.
        var piece = prominent ? target ? target.GetComponent<Piece>() : PrefabManager.Instance.GetPrefab(Plugin.PrefabName)?.GetComponent<Piece>() : null;
        if (piece && piece.m_icon)
        {
            var icon = Surface(parent, "Cache tier icon", left + 14, y + 19, 42, 42, Color.white);
            icon.sprite = piece.m_icon;
            icon.preserveAspect = true;
        }
        else
        {
            // Uses the offer's sample item, or "Wood" for the storage upgrade and "Hammer" for
            // anything else.
            var itemPrefab = offer.Sample.Length > 0 ? offer.Sample : offer.Id == "storage" ? "Wood" : "Hammer";
            ItemIcon(parent, itemPrefab, left + 14, y + 19, 42);
        }
        Label(parent, offer.Name, left + 72, y + 4, 550, 25, 19, prominent ? Gold : Ink, true);
        liveRows[offer.Id + "_detail"] = Label(parent, "", left + 72, y + 32, 550, 22, 16, Muted);
        // Keyed by offer id, so two offers sharing an id would overwrite each other's status line.
        liveRows[offer.Id] = Label(parent, "", left + 72, y + 56, 550, 21, 15);
        System.Action purchase = () =>
        {
            Notify(Session.Purchase(offer.Id));
            // A purchase can change which offers exist, so the whole tab is rebuilt instead of
            // only refreshed.
            BuildContent();
            Refresh();
        };
        var button = prominent ? TierButton(parent, offer, y, purchase) : Button(parent, offer.Coins + " Coins", 648, y + 20, 158, purchase);
        purchaseButtons.Add(Tuple.Create(button, offer));
    }

    private Button TierButton(Transform parent, Offer offer, float y, System.Action purchase)
    {
        // Keeps the cost label so Refresh can switch it between a Coins price and "Free".
        tierCostLabel = Label(parent, offer.Coins + " Coins", 702, y + 6, 158, 22, 16, Gold, true, TextAnchor.MiddleCenter);
        return Button(parent, "Upgrade Tier", 702, y + 32, 158, purchase);
    }

    private Transform CreateList(float y, float height, int count, float rowStep, int headings = 0)
    {
        // Row steps plus heading heights, minus one trailing 6 px gap. Example: 5 licences in 2
        // tiers → 5 × 86 + 2 × 34 − 6 = 492.
        var contentHeight = Mathf.Max(0, count * rowStep + (headings * TierHeadingStep) - 6);
        listScroll = CacheScrollList.Create(content.transform, y, height, contentHeight);
        scrollTab = currentTab;
        return listScroll.content;
    }

    private void ListFooter(int count, string noun)
    {
        // The scroll hint appears only when the list is taller than its viewport.
        if (listScroll.content.rect.height > listScroll.viewport.rect.height)
        {
            Label(content.transform, "Mouse wheel to scroll", 30, 641, 460, 16, 13, Muted);
        }

        Label(content.transform, count + " " + noun, 664, 641, 200, 16, 13, Muted, false, TextAnchor.MiddleRight);
    }

    /// <summary>
    /// The message stays in the status line in gold until the next Notify.
    /// </summary>
    private void Notify(string message)
    {
        status.text = message;
        status.color = Gold;
    }

    private void UpdateTotal()
    {
        // Only the production tab creates total, so this does nothing on the purchase tabs.
        if (!total)
        {
            return;
        }

        foreach (var button in increaseButtons)
        {
            // Plus is disabled at 100 or more; minus stays enabled and clamps at 0.
            button.Value.interactable = draft[button.Key] < 100;
            TintButton(button.Value, false);
        }

        var sum = draft.Values.Sum();
        // Valid means every entry is within 0–100 and the sum is at most MaxAllocation. Example:
        // with a maximum of 60, drafts of 40 and 30 sum to 70 and are invalid.
        var valid = sum <= State.MaxAllocation && draft.Values.All(v => v is >= 0 and <= 100);
        total.text = State.AllocationUnlocked ? "Allocated " + sum + "% / " + State.MaxAllocation + "%" : sum + "% / " + State.MaxAllocation + "% · Single resource";
        total.color = valid ? Ink : new Color(0.97f, 0.64f, 0.46f);
        // Hint priority: locked allocation, then invalid input, then unsaved changes, else the
        // saved state with unassigned percent.
        draftHint.text = !State.AllocationUnlocked ? "Upgrade Allocation to split your production." :
            !valid ? "Each resource ≤100%; total ≤" + State.MaxAllocation + "%." :
            HasDraft ? "Unsaved changes · apply when ready" : "Saved · " + (State.MaxAllocation - sum) + "% unassigned";
        draftHint.color = valid && !HasDraft ? Green : Muted;
        if (apply)
        {
            // Apply needs manage rights, an idle session, and a draft that is both valid and
            // changed.
            apply.interactable = Session.CanManage && !Session.Busy && valid && HasDraft;
            TintButton(apply, valid && HasDraft);
        }
    }

    private void Refresh()
    {
        if (!panel || State is null)
        {
            return;
        }

        // Tier is 1-based here, so it indexes TierNames at Tier − 1.
        subtitle.text = Catalog.TierNames[State.Tier - 1] + " Cache  ·  Tier " + State.Tier;
        ownerLabel.text = "Owner: " + Session.OwnerName + (Session.AdminOverride ? " (Admin)" : Session.IsOwner ? " (You)" : "");
        lockToggle.gameObject.SetActive(State.LockControlUnlocked);
        // Only the owner can flip the lock, and never while the session is busy.
        lockToggle.interactable = Session.IsOwner && !Session.Busy;
        TintButton(lockToggle, State.Locked);
        foreach (var segment in lockIcon)
        {
            segment.color = State.Locked ? Gold : Muted;
        }
        // The right shackle piece is shown only while locked, so the unlocked icon looks open.
        lockIcon[3].gameObject.SetActive(State.Locked);
        lockTooltip.m_text = State.Locked
            ? "Locked — only the owner can collect. Visitors can still look inside."
            : "Unlocked — visitors can collect.";
        if (Session.IsOwner)
        {
            lockTooltip.m_text += State.Locked ? " Click to unlock." : " Click to lock.";
        }
        wallet.text = Session.Coins.ToString("N0");
        speed.text = State.Speed.ToString("0.##") + "×";
        // The small tolerance treats storage as full when floating-point rounding leaves it just
        // below capacity.
        var full = State.UsedWork >= State.Capacity - 0.0001;
        // Example: UsedWork 450 of Capacity 600 shows "75% full", and the bar below fills to 0.75.
        storage.text = Mathf.Clamp((float)(State.UsedWork / State.Capacity * 100), 0, 100).ToString("0.#") + "% full" + (full ? " · FULL" : "");
        storage.color = full ? Gold : Ink;
        storageBar.rectTransform.anchorMax = new Vector2(Mathf.Clamp01((float)(State.UsedWork / State.Capacity)), 1);
        storageBar.color = Gold;
        if (currentTab != Tab.Production)
        {
            foreach (var entry in purchaseButtons)
            {
                var offer = entry.Item2;
                var reason = Session.Reason(offer);
                var label = entry.Item1.GetComponentInChildren<Text>();
                label.text = offer.Id == "tier" ? "Upgrade Tier" : Session.FreeUpgrades ? "Free" : offer.Coins + " Coins";
                // An empty reason string means the offer can be bought now; otherwise the reason
                // is shown in gold.
                var affordable = reason.Length == 0;
                // TintButton reads interactable, so it is called after this assignment to colour
                // the label from the new state.
                entry.Item1.interactable = affordable;
                if (offer.Id == "tier")
                {
                    TintButton(entry.Item1, affordable);
                    tierCostLabel.text = Session.FreeUpgrades ? "Free" : offer.Coins + " Coins";
                    tierCostLabel.color = affordable ? Gold : Muted;
                }
                else
                {
                    TintButton(entry.Item1, affordable);
                }

                var stateLine = liveRows[offer.Id];
                stateLine.text = reason.Length == 0 ? "Ready to purchase" : reason;
                stateLine.color = reason.Length == 0 ? Green : Gold;
                var sample = Catalog.Find(offer.Sample);
                // For a licence the detail line shows the sample resource's hourly output at full
                // allocation, 60 × Speed / Work, plus samples held or the free-mode note. The
                // "tier" and "max_allocation" offers get fixed texts, and other offers their
                // description.
                liveRows[offer.Id + "_detail"].text = sample is not null
                    ? (60 * State.Speed / sample.Work).ToString("0.##") + "/hr at 100%" + (Session.FreeUpgrades ? " · Free upgrade mode" : " · Samples " + Session.Count(offer.Sample) + "/" + offer.SampleCount)
                    : offer.Id == "tier" ? "Unlock the next resource tier · +10% total allocation." :
                    offer.Id == "max_allocation" ? State.MaxAllocation + "% → " + (State.MaxAllocation + 5) + "% total allocation" : offer.Description;
            }
        }
        else
        {
            foreach (var resource in Catalog.Resources)
            {
                // Resources without a row (locked or not shown) are skipped.
                if (!liveRows.TryGetValue(resource.Id, out var label))
                {
                    continue;
                }

                var allocation = State.Resources[resource.Id];
                var perSecond = State.Speed * allocation.Percent / 100;
                // Hourly rate is 60 × Speed × Percent / 100 / Work. Example: Speed 1.5, Percent
                // 40, Work 3 → 60 × 0.6 / 3 = 12, shown as "12/hr · 40% active".
                label.text = perSecond <= 0 ? "Idle" : (60 * perSecond / resource.Work).ToString("0.##") + "/hr · " + allocation.Percent + "% active" + (full ? " · Full" : "");
                label.color = perSecond > 0 ? Muted : new Color(0.6f, 0.61f, 0.57f);
                var stock = liveRows[resource.Id + "_stock"];
                stock.text = allocation.Stored.ToString("N0");
                stock.color = allocation.Stored > 0 ? Gold : Muted;
                activityMarks[resource.Id].color = perSecond > 0 ? Gold : Color.clear;
            }

            if (collect)
            {
                // Collecting needs permission, an idle session and at least one resource with
                // stored items.
                collect.interactable = Session.CanCollect && !Session.Busy && State.Resources.Values.Any(r => r.Stored > 0);
                collect.GetComponentInChildren<Text>().text = Session.CanCollect ? "Collect all" : "Locked by owner";
                TintButton(collect, collect.interactable);
            }

            UpdateTotal();
        }

        RefreshProgress();
    }

    /// <summary>
    /// Projects progress since the last synced snapshot, so bars move between server updates. Runs
    /// only on the production tab and needs the network instance for world time.
    /// </summary>
    private void RefreshProgress()
    {
        if (State is null || currentTab != Tab.Production || !ZNet.instance)
        {
            return;
        }

        var elapsed = Math.Max(0, ZNet.instance.GetTimeSeconds() - State.LastWorldSeconds);
        // Work done is elapsed minutes × Speed, capped by remaining capacity divided by the
        // assigned multiplier; a zero multiplier means nothing is projected.
        var capacityWork = State.AssignedMultiplier == 0 ? 0 : Math.Min(elapsed / 60 * State.Speed, Math.Max(0, State.Capacity - State.UsedWork) / State.AssignedMultiplier);
        foreach (var entry in progressBars)
        {
            var state = State.Resources[entry.Key];
            // Example: Progress 1, projected work 4, Percent 50, Work 5 → (1 + 4 × 0.5) / 5 = 0.6.
            var fraction = Mathf.Clamp01((float)((state.Progress + (capacityWork * state.Percent / 100)) / Catalog.Find(entry.Key).Work));
            entry.Value.rectTransform.anchorMax = new Vector2(fraction, 1);
            entry.Value.color = state.Percent > 0 ? Gold : new Color(0.39f, 0.41f, 0.37f);
        }
    }

    /// <summary>
    /// Anchors and pivots at top-left and negates y, so callers give y downward. raycastTarget is
    /// off so these images never catch clicks meant for buttons behind them.
    /// </summary>
    private static Image Surface(Transform parent, string name, float x, float y, float width, float height, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        var rect = go.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = rect.pivot = TopLeft;
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
        var image = go.GetComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        return image;
    }

    /// <summary>
    /// Returns the fill, not the track; its width is set only through anchorMax.x as a 0–1 fraction
    /// of the track.
    /// </summary>
    private static Image ProgressBar(Transform parent, float x, float y, float width, float height)
    {
        var track = Surface(parent, "Progress track", x, y, width, height, new Color(0.25f, 0.26f, 0.23f));
        var fill = Surface(track.transform, "Progress", 0, 0, 0, 0, Gold);
        fill.rectTransform.anchorMin = Vector2.zero;
        fill.rectTransform.anchorMax = new Vector2(0, 1);
        fill.rectTransform.offsetMin = fill.rectTransform.offsetMax = Vector2.zero;
        return fill;
    }

    /// <summary>
    /// Creates nothing when the object database is missing or the prefab has no item or icon,
    /// leaving that spot empty.
    /// </summary>
    private static void ItemIcon(Transform parent, string prefab, float x, float y, float size)
    {
        var item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
        var sprite = item ? item.m_itemData.GetIcon() : null;
        if (!sprite)
        {
            return;
        }

        var image = Surface(parent, prefab + " icon", x, y, size, size, Color.white);
        image.sprite = sprite;
        image.preserveAspect = true;
    }

    private static Text Label(Transform parent, string text, float x, float y, float width, float height, int size, Color? color = null, bool bold = false, TextAnchor alignment = TextAnchor.MiddleLeft)
    {
        // CreateText positions by centre, so the top-left x, y becomes (x + width / 2, −y − height
        // / 2).
        var label = GUIManager.Instance.CreateText(text, parent, TopLeft, TopLeft, new Vector2(x + width / 2, -y - height / 2), bold ? GUIManager.Instance.AveriaSerifBold : GUIManager.Instance.AveriaSerif,
            size, color ?? Ink, false, Color.black, width, height, false).GetComponent<Text>();
        label.alignment = alignment;
        label.raycastTarget = false;
        label.horizontalOverflow = HorizontalWrapMode.Wrap;
        return label;
    }

    /// <summary>
    /// Buttons are a fixed 40 tall, so the centre sits at −y − 20.
    /// </summary>
    private static Button Button(Transform parent, string label, float x, float y, float width, System.Action action)
    {
        var button = GUIManager.Instance.CreateButton(label, parent, TopLeft, TopLeft, new Vector2(x + width / 2, -y - 20), width, 40).GetComponent<Button>();
        button.onClick.AddListener(() => action());
        TintButton(button, false);
        return button;
    }

    /// <summary>
    /// Label colour depends on interactable at the time of the call, so callers re-tint after
    /// changing interactable. Muted marks disabled buttons and gold marks prominent enabled ones.
    /// </summary>
    private static void TintButton(Button button, bool prominent)
    {
        var text = button.GetComponentInChildren<Text>();
        if (text)
        {
            text.color = button.interactable ? prominent ? Gold : Ink : Muted;
            text.fontSize = 17;
        }

        var colors = button.colors;
        colors.normalColor = prominent ? new Color(1f, 0.94f, 0.80f) : new Color(0.78f, 0.80f, 0.76f);
        colors.highlightedColor = Color.white;
        colors.disabledColor = new Color(0.52f, 0.54f, 0.50f, 0.80f);
        button.colors = colors;
    }
}
