/*
 * Builds one overlay canvas holding a draggable window with five tabs, a nine-slot list pane with
 * pager buttons, a detail pane with BUY, and a feedback line, then leaves it hidden until
 * ToggleWindow shows it. Clicks turn into text commands for the services: SelectTab and RequestTab
 * ask for a tab's data, SelectRow asks for an entry's details, and Buy sends a purchase. Every
 * command is the tab's verb followed by the row key. Render redraws the whole window from the
 * services' current values and does nothing while the window is hidden. Initialize must run before
 * anything else, Tick must run every frame for dragging, and after Shutdown every entry point
 * returns early because _window is null.
 */
using Grimoire.Services;
using Il2CppInterop.Runtime.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Grimoire.UI;

/// <summary>
/// The PerkShop window: the stat, pack and buff catalogs, the status snapshot and the perk auras
/// the server reports through PerkShopStateService (.perk) and AuraShopStateService (.perkaura).
/// It keeps no server state of its own and re-renders whenever either service changes.
/// </summary>
internal sealed class PerkShopUiHost : MonoBehaviour
{
    /// <summary>
    /// Reference pixels for the 1920x1080 CanvasScaler. Header controls are placed from the right
    /// edge through Width, for example the close button at 820 - 54 = 766.
    /// </summary>
    private const float Width = 820, Height = 560;
    /// <summary>
    /// Row slots per list page. Every paging calculation (Page, BuffPages and the row clamp in
    /// Render) divides by this count.
    /// </summary>
    private const int Rows = 9;
    private static readonly string[] Tabs = { "STATS", "PACKS", "BUFFS", "STATUS", "AURAS" };
    private Canvas _canvas;
    private GameObject _window, _grip, _left, _right, _buy, _previous, _next;
    private readonly GameObject[] _tabs = new GameObject[Tabs.Length];
    private readonly GameObject[] _rows = new GameObject[Rows];
    private readonly Text[] _rowTexts = new Text[Rows];
    /// <summary>
    /// Key shown in each slot, or empty for a hidden slot. SelectRow reads it, so Render rewrites
    /// it together with the visible rows.
    /// </summary>
    private readonly string[] _rowKeys = new string[Rows];
    private Text _listBody, _detailBody, _pageText, _feedback;
    /// <summary>
    /// _tab indexes Tabs: 0 to 2 are the catalogs with info and buy commands, 3 is status and 4 is
    /// auras. _rowPage is a zero-based local page over the rows held for tabs 0 and 1.
    /// </summary>
    private int _tab, _rowPage;
    /// <summary>
    /// Key picked on the current tab, empty when nothing is picked. SelectTab clears it, so a key
    /// never crosses tabs.
    /// </summary>
    private string _selected = "";
    /// <summary>
    /// Drag state carried between frames; Tick passes both fields to WindowDrag by reference.
    /// </summary>
    private bool _dragging;
    private Vector2 _lastPointer;

    /// <summary>
    /// Il2CppInterop needs this pointer constructor to wrap the native object of an injected
    /// MonoBehaviour.
    /// </summary>
    public PerkShopUiHost(IntPtr ptr) : base(ptr)
    {
    }

    /// <summary>
    /// This is false before Build, after Shutdown and while the window is hidden. A
    /// ScreenSpaceOverlay canvas needs no camera for the screen-point test.
    /// </summary>
    internal bool IsPointerOverPanel => _window != null && _window.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(_window.GetComponent<RectTransform>(), Input.mousePosition);

    internal void Initialize()
    {
        Build();
        // Replies that arrive while the window is hidden only update the services, because Render
        // returns early; opening the window renders them.
        PerkShopStateService.Changed += Render;
        AuraShopStateService.Changed += Render;
    }

    internal void Shutdown()
    {
        PerkShopStateService.Changed -= Render;
        AuraShopStateService.Changed -= Render;
        if (_canvas != null) Destroy(_canvas.gameObject);
        // Nulling _window is what makes ToggleWindow and Render return early from now on; the
        // arrays still reference destroyed objects but are never read again.
        _canvas = null; _window = _grip = _left = _right = _buy = _previous = _next = null;
    }

    internal void Tick()
    {
        // This must run every frame. The two settings are the saved window offsets that WindowDrag
        // updates as the window is dragged.
        WindowDrag.Update(_window, _grip, ref _dragging, ref _lastPointer, Plugin.PerkShopWindowX, Plugin.PerkShopWindowY);
    }

    /// <summary>
    /// Opening asks the server for the selected tab's state; the replies arrive through the
    /// services' Changed events.
    /// </summary>
    internal void ToggleWindow()
    {
        // Returns before Initialize or after Shutdown.
        if (_window == null) return;
        bool open = !_window.activeSelf;
        _window.SetActive(open);
        // Opening runs SelectTab on the remembered tab, so the earlier selection and row page are
        // dropped and the tab's data is requested again.
        if (open) { _window.transform.SetAsLastSibling(); SelectTab(_tab); }
        Plugin.LogSource.LogInfo($"PerkShop window {(open ? "opened" : "closed")}.");
    }

    private void Build()
    {
        GameObject root = new("Grimoire.PerkShop");
        _canvas = root.AddComponent<Canvas>();
        CanvasScaler scaler = root.AddComponent<CanvasScaler>();
        root.AddComponent<GraphicRaycaster>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // overrideSorting with an order near the top of the short range draws this canvas above
        // overlay canvases that have a lower order.
        _canvas.overrideSorting = true; _canvas.sortingOrder = short.MaxValue - 2;
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new(1920, 1080); scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
        // The canvas survives scene loads, so only Shutdown destroys it.
        DontDestroyOnLoad(root);
        // Centre anchor and pivot: WindowDrag keeps the saved offsets from the screen centre.
        _window = Box(_canvas.transform, "PerkShop.Window", Vector2.zero, new(Width, Height), GrimoireSkin.Shell, new(.5f, .5f));
        GrimoireSkin.Window(_window, Width, Height, GrimoireSkin.PerkShop);
        GrimoireSkin.PerkShopTexture(_window);
        // Applied after Box has centred the window, so the saved offsets take the place of that
        // centring.
        WindowDrag.Restore(_window, Plugin.PerkShopWindowX, Plugin.PerkShopWindowY);
        Label(_window.transform, "PERKSHOP", new(32, -18), new(400, 30), 20, GrimoireSkin.PerkShop);
        // Passing true forces a new pack catalog request and passes refresh on to the buff catalog
        // request.
        Button(_window.transform, "REFRESH", new(Width - 204, -18), new(104, 30), () => RequestTab(true));
        _grip = Box(_window.transform, "DragGrip", new(Width - 92, -18), new(30, 30), new(.25f, .19f, .12f, .9f), new(0, 1));
        Label(_grip.transform, "⋮", Vector2.zero, new(30, 30), 19, Color.white, TextAnchor.MiddleCenter);
        Button(_window.transform, "×", new(Width - 54, -18), new(30, 30), ToggleWindow);
        for (int i = 0; i < Tabs.Length; i++)
        {
            // Copies the loop variable for the lambda. Without the copy, every button would
            // capture the shared i, which ends at 5 and would select a tab that does not exist.
            int tab = i;
            // Tabs sit 156 apart: the last one starts at 20 + 4*156 = 644 and ends at 792, inside
            // the 820-wide window.
            _tabs[i] = Button(_window.transform, Tabs[i], new(20 + i * 156, -72), new(148, 34), () => SelectTab(tab));
        }
        _left = Box(_window.transform, "PerkShop.List", new(20, -118), new(384, 392), Color.black, new(0, 1));
        GrimoireSkin.LedgerPanel(_left);
        for (int i = 0; i < Rows; i++)
        {
            // Same copy as for the tabs; without it every row would call SelectRow(9), which is
            // outside _rowKeys.
            int row = i;
            // Rows are 36 apart: row 8 spans -308 to -340, just above the pager at -352.
            _rows[i] = Button(_left.transform, "Row" + i, new(18, -20 - i * 36), new(348, 32), () => SelectRow(row));
            // Finds the label that Button created, so Render can rewrite the row text.
            _rowTexts[i] = _rows[i].GetComponentInChildren<Text>();
            // The label stretches across the button, so offsetMin gives a 12-pixel left inset for
            // the left-aligned text.
            _rowTexts[i].alignment = TextAnchor.MiddleLeft; _rowTexts[i].rectTransform.offsetMin = new(12, 0);
        }
        // Occupies the same area as the rows. It carries the waiting or empty messages, and the
        // status text on tab 3, at times when no row is shown.
        _listBody = Label(_left.transform, "", new(20, -20), new(344, 322), 13, GrimoireSkin.Text);
        _previous = Button(_left.transform, "◀", new(18, -352), new(40, 28), () => Page(-1));
        _pageText = Label(_left.transform, "", new(62, -352), new(260, 28), 13, GrimoireSkin.Muted, TextAnchor.MiddleCenter);
        _next = Button(_left.transform, "▶", new(326, -352), new(40, 28), () => Page(1));
        _right = Box(_window.transform, "PerkShop.Detail", new(416, -118), new(384, 392), Color.black, new(0, 1));
        GrimoireSkin.LedgerPanel(_right);
        _detailBody = Label(_right.transform, "", new(20, -20), new(344, 322), 13, GrimoireSkin.Text);
        _buy = Button(_right.transform, "BUY", new(20, -352), new(140, 28), Buy);
        // Sits below both panes, which end at -118 - 392 = -510.
        _feedback = Label(_window.transform, "", new(24, -516), new(Width - 48, 34), 13, GrimoireSkin.PerkShop);
        _window.SetActive(false);
    }

    private void SelectTab(int tab)
    {
        // Reset before the request so that the Render inside RequestTab draws no stale selection
        // or row page.
        _tab = tab; _selected = ""; _rowPage = 0;
        RequestTab(false);
    }

    /// <summary>
    /// A finished pack or buff catalog is shown as kept when its tab opens; REFRESH asks again.
    /// </summary>
    private void RequestTab(bool refresh)
    {
        switch (_tab)
        {
            // Asks for the page the service already holds, so a reopened stats tab stays on its
            // server page.
            case 0: PerkShopStateService.Request("statlist " + PerkShopStateService.StatPage, "stats"); break;
            // A complete pack catalog is not asked for again unless refresh is true.
            case 1: if (refresh || !PerkShopStateService.PacksComplete) PerkShopStateService.RequestPackCatalog(); break;
            case 2: PerkShopStateService.RequestBuffCatalog(refresh); break;
            case 3: PerkShopStateService.RequestStatusSnapshot(); break;
            case 4: AuraShopStateService.Refresh(); break;
        }
        // Draws at once with whatever the services hold, including the waiting texts, before any
        // reply arrives.
        Render();
    }

    /// <summary>
    /// Stats are paged by the server; packs (p2_, p10_, then the rest), buffs and status replies
    /// are paged here over what the service already holds. A stat page or pack group longer than
    /// Rows is paged through by Rows first, as the buffs are.
    /// </summary>
    private void Page(int step)
    {
        // Only tabs 0 and 1 have local row pages. With a count of 0, the first branch never fires
        // for the other tabs.
        int count = _tab == 0 ? PerkShopStateService.Stats.Count : _tab == 1 ? PerkShopStateService.Packs.Count(x => PackGroup(x.Key) == PerkShopStateService.PackPage) : 0;
        // Example with 20 stats: _rowPage moves through 0, 1 and 2, since 2*9 = 18 is below 20.
        // Step 1 from 2 fails the test because 27 is not below 20, so control falls through to the
        // server page.
        if (_rowPage + step >= 0 && (_rowPage + step) * Rows < count) { _rowPage += step; Render(); return; }
        switch (_tab)
        {
            case 0:
                int page = PerkShopStateService.StatPage + step;
                // Paging back from row page 0 also lands on row page 0 of the previous server
                // page. No Render happens here; the reply's Changed event redraws.
                if (page >= 1 && page <= PerkShopStateService.StatPages) { _rowPage = 0; PerkShopStateService.Request("statlist " + page, "stats"); }
                return;
            case 1:
                int group = PerkShopStateService.PackPage + step;
                // Pack groups are switched locally over the held catalog, with no request.
                if (group >= 1 && group <= PerkShopStateService.PackPages) { _rowPage = 0; PerkShopStateService.PackPage = group; }
                break;
            // BuffPages is at least 1, so the clamp bounds stay ordered even with no buffs.
            case 2: PerkShopStateService.RelicPage = Math.Clamp(PerkShopStateService.RelicPage + step, 1, BuffPages()); break;
            case 3: PerkShopStateService.StatusPage = Math.Clamp(PerkShopStateService.StatusPage + step, 1, PerkShopStateService.StatusPages); break;
            // Tab 4 has no paging; its pager buttons are hidden by Render.
            default: return;
        }
        Render();
    }

    private void SelectRow(int row)
    {
        string key = _rowKeys[row];
        // An empty key belongs to a hidden slot. Tabs 3 and 4 have no info command, since the
        // command arrays below have only three entries.
        if (string.IsNullOrEmpty(key) || _tab > 2) return;
        _selected = key;
        // This placeholder is shown in the pane until the service's Detail is replaced.
        PerkShopStateService.Detail = "Waiting for the server's details...";
        // The tab picks both the verb and the reply kind. For example, tab 1 with key p2_a sends
        // "packinfo p2_a" under "packdetail".
        PerkShopStateService.Request(new[] { "statinfo ", "packinfo ", "buffinfo " }[_tab] + key, new[] { "statdetail", "packdetail", "buffdetail" }[_tab]);
        Render();
    }

    private void Buy()
    {
        if (_selected.Length == 0 || _tab > 2) return;
        // All three purchase commands share the reply kind "action"; their outcome is shown
        // through Feedback.
        PerkShopStateService.Request(new[] { "statbuy ", "packbuy ", "buffbuy " }[_tab] + _selected, "action");
    }

    private void Render()
    {
        // Hidden windows skip drawing; opening the window triggers a full Render through
        // SelectTab.
        if (_window == null || !_window.activeSelf) return;
        for (int i = 0; i < Tabs.Length; i++) GrimoireSkin.Navigation(_tabs[i], i == _tab, GrimoireSkin.PerkShop);
        var rows = new List<(string Key, string Text, bool Selected)>();
        string page = "", list = "";
        switch (_tab)
        {
            case 0:
                rows.AddRange(PerkShopStateService.Stats.Select(x => (x.Key, Entry(x.Key, x.Label), x.Key == _selected)));
                page = $"Page {PerkShopStateService.StatPage}/{PerkShopStateService.StatPages}";
                break;
            case 1:
                // Clamped on every draw, so PackPage stays within 1..PackPages whatever count the
                // service reports.
                PerkShopStateService.PackPage = Math.Clamp(PerkShopStateService.PackPage, 1, PerkShopStateService.PackPages);
                rows.AddRange(PerkShopStateService.Packs.Where(x => PackGroup(x.Key) == PerkShopStateService.PackPage).Select(x => (x.Key, Entry(x.Key, x.Label), x.Key == _selected)));
                page = $"Page {PerkShopStateService.PackPage}/{PerkShopStateService.PackPages}" + (PerkShopStateService.PacksComplete ? "" : "  loading");
                break;
            case 2:
                PerkShopStateService.RelicPage = Math.Clamp(PerkShopStateService.RelicPage, 1, BuffPages());
                // Buffs are cut to one page here. With 20 buffs and RelicPage 3: skip 18, take 2.
                rows.AddRange(PerkShopStateService.Buffs.Skip((PerkShopStateService.RelicPage - 1) * Rows).Take(Rows).Select(x => (x.Key, Entry(x.Key, x.Label), x.Key == _selected)));
                page = $"Page {PerkShopStateService.RelicPage}/{BuffPages()}" + (PerkShopStateService.BuffsComplete ? "" : "  loading");
                break;
            case 3:
                PerkShopStateService.StatusPage = Math.Clamp(PerkShopStateService.StatusPage, 1, PerkShopStateService.StatusPages);
                // Shows the reply held for this page when there is one, otherwise the single
                // Status text.
                list = Esc(PerkShopStateService.StatusReplies.TryGetValue(PerkShopStateService.StatusPage, out string reply) ? reply : PerkShopStateService.Status);
                page = $"Reply {PerkShopStateService.StatusPage}/{PerkShopStateService.StatusPages}" + (PerkShopStateService.StatusComplete ? "" : "  loading");
                break;
            case 4:
                // For auras, the Selected flag carries Active, so active auras are the highlighted
                // rows.
                rows.AddRange(AuraShopStateService.Auras.Select(x => (x.Key, $"<b>{Esc(x.Key.ToUpperInvariant())} AURA</b>  <color=#a69e94>{(x.Value.Owned ? "Owned" : "Locked")} · {(x.Value.Active ? "On" : "Off")} · Lv {x.Value.Level}</color>", x.Value.Active)));
                if (rows.Count == 0) list = AuraShopStateService.Available ? "No perk auras reported." : "Waiting for the perk aura status...";
                break;
        }
        if (_tab < 2)
        {
            // Pulls _rowPage back when the list shrinks: 20 rows give at most (20-1)/9 = 2, and 0
            // rows give 0.
            _rowPage = Math.Min(_rowPage, Math.Max(0, rows.Count - 1) / Rows);
            // Example: 20 rows on row page 1 add "10-18 of 20".
            if (rows.Count > Rows) page += $"  ·  {_rowPage * Rows + 1}-{Math.Min(rows.Count, _rowPage * Rows + Rows)} of {rows.Count}";
            // Drops the earlier pages so the slot loop starts at this page's first row; anything
            // beyond Rows is left unshown.
            rows.RemoveRange(0, _rowPage * Rows);
        }
        // Tabs 3 and 4 have set their own text above.
        if (_tab != 3 && _tab != 4 && rows.Count == 0) list = PerkShopStateService.SeenServer ? "Nothing listed." : "Waiting for the server's PerkShop reply...";
        for (int i = 0; i < Rows; i++)
        {
            bool shown = i < rows.Count;
            _rows[i].SetActive(shown);
            // Hidden slots get an empty key so SelectRow ignores them.
            _rowKeys[i] = shown ? rows[i].Key : "";
            if (!shown) continue;
            _rowTexts[i].text = rows[i].Text;
            // Aura rows only report status: SelectRow has nothing to do for them, so they take no
            // clicks.
            _rows[i].GetComponent<Button>().enabled = _tab <= 2;
            GrimoireSkin.LedgerEntry(_rows[i], rows[i].Selected);
        }
        _listBody.text = list;
        _pageText.text = page;
        _previous.SetActive(_tab != 4); _next.SetActive(_tab != 4);
        _right.SetActive(_tab != 4);
        _buy.SetActive(_tab < 3);
        // BUY stays disabled until a row is picked on this tab.
        _buy.GetComponent<Button>().interactable = _selected.Length > 0;
        // The service keeps one Detail for all three catalogs, so it is shown only for a row picked
        // on this tab; otherwise another tab's entry would stay in the pane.
        _detailBody.text = _tab == 3 ? Snapshot() : _selected.Length > 0 ? Esc(PerkShopStateService.Detail) : "Select an entry to see its live details.";
        // Feedback is drawn on every tab, including status and auras.
        _feedback.text = Esc(PerkShopStateService.Feedback);
    }

    private static string Snapshot()
    {
        // Each server value is escaped. Section prints "none" for an empty list, so every heading
        // always shows.
        return $"<color=#edad5c>BUFF SLOTS</color>  {Esc(PerkShopStateService.BuffSlots)}\n<color=#edad5c>STAT SLOTS</color>  {Esc(PerkShopStateService.StatSlots)}\n"
            + Section("ACTIVE PACKS", PerkShopStateService.ActivePacks) + Section("PURCHASED STATS", PerkShopStateService.PurchasedStats)
            + Section("PACK STATS", PerkShopStateService.PackStats) + Section("ADMIN STATS", PerkShopStateService.AdminStats)
            + Section("COMBINED TOTALS", PerkShopStateService.CombinedStats);
    }

    /// <summary>
    /// Kept out of IL2CPP type registration, which cannot map an IEnumerable&lt;string&gt;
    /// parameter.
    /// </summary>
    [HideFromIl2Cpp]
    private static string Section(string title, IEnumerable<string> lines)
    { string body = string.Join("\n", lines.Select(Esc)); return $"<color=#edad5c>{title}</color>\n{(body.Length == 0 ? "<color=#a69e94>none</color>" : body)}\n"; }
    /// <summary>
    /// The service counts two pack pages, or three when some key is neither p2_ nor p10_: page 1
    /// holds the p2_ packs, page 2 the p10_ packs and page 3 the rest.
    /// </summary>
    private static int PackGroup(string key) => key.StartsWith("p2_", StringComparison.OrdinalIgnoreCase) ? 1 : key.StartsWith("p10_", StringComparison.OrdinalIgnoreCase) ? 2 : 3;
    /// <summary>
    /// Ceiling division with a floor of 1: 20 buffs give (20+8)/9 = 3 pages, and 0 buffs give 1.
    /// </summary>
    private static int BuffPages() => Math.Max(1, (PerkShopStateService.Buffs.Count + Rows - 1) / Rows);
    private static string Entry(string key, string label) => $"<b>{Esc(key)}</b>  <color=#a69e94>{Esc(label)}</color>";
    /// <summary>
    /// Server text is shown with rich text enabled, so angle brackets are escaped to keep them from
    /// forming tags.
    /// </summary>
    private static string Esc(string value) => (value ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    /// <summary>
    /// Pivot and anchors share one point, so pos offsets that point of the box from the same point
    /// of the parent. With (0,1) this is the top-left corner, and negative y runs downward.
    /// </summary>
    private static GameObject Box(Transform parent, string name, Vector2 pos, Vector2 size, Color color, Vector2 anchor)
    { GameObject g = new(name); g.transform.SetParent(parent, false); RectTransform t = g.AddComponent<RectTransform>(); t.pivot = t.anchorMax = t.anchorMin = anchor; t.anchoredPosition = pos; t.sizeDelta = size; g.AddComponent<Image>().color = color; return g; }
    /// <summary>
    /// raycastTarget is off so labels never take clicks meant for the buttons and rows beneath
    /// them.
    /// </summary>
    private static Text Label(Transform parent, string value, Vector2 pos, Vector2 size, int fontSize, Color color, TextAnchor alignment = TextAnchor.UpperLeft)
    { GameObject g = new("Text"); g.transform.SetParent(parent, false); RectTransform t = g.AddComponent<RectTransform>(); t.pivot = new(0, 1); t.anchorMin = t.anchorMax = new(0, 1); t.anchoredPosition = pos; t.sizeDelta = size; Text text = g.AddComponent<Text>(); text.font = Resources.GetBuiltinResource<Font>("Arial.ttf"); text.fontSize = fontSize; text.text = value; text.color = color; text.alignment = alignment; text.supportRichText = true; text.raycastTarget = false; return text; }
    /// <summary>
    /// Also kept out of IL2CPP registration, because of its Action parameter.
    /// </summary>
    [HideFromIl2Cpp]
    private static GameObject Button(Transform parent, string value, Vector2 pos, Vector2 size, Action action)
    {
        // The box's own Image is the target graphic, so the button's tint states act on it.
        GameObject g = Box(parent, "Button." + value, pos, size, GrimoireSkin.Inactive, new(0, 1)); Button button = g.AddComponent<Button>(); button.targetGraphic = g.GetComponent<Image>(); button.onClick.AddListener(action);
        // The label is stretched to fill the button, which overrides the size passed to Label.
        Text label = Label(g.transform, value, Vector2.zero, size, 13, GrimoireSkin.Text, TextAnchor.MiddleCenter); label.rectTransform.anchorMin = Vector2.zero; label.rectTransform.anchorMax = Vector2.one; label.rectTransform.pivot = new(.5f, .5f); label.rectTransform.anchoredPosition = Vector2.zero; label.rectTransform.sizeDelta = Vector2.zero;
        GrimoireSkin.Action(g, GrimoireSkin.PerkShop);
        return g;
    }
}
