/*
 * Builds two screen-space overlay panels that show damage-per-second readouts from
 * DamageMeterService. The personal panel is toggled by a configured key or its × button. The party
 * panel appears whenever the service reports a non-empty run id. Initialize creates the canvas,
 * panels and buttons and must run before Tick has anything to drive. Each Tick polls the service,
 * handles the toggle key, moves panels being dragged by their grips, and calls Render when 0.4
 * seconds have passed or the service revision has changed. Drag writes finished panel positions
 * back into the plugin's config entries, and Shutdown destroys the whole canvas tree.
 */
using Grimoire.Services;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Grimoire.UI;
internal sealed class DamageMeterUiHost : MonoBehaviour
{
    private Canvas _canvas;
    private GameObject _personal, _party, _personalGrip, _partyGrip;
    private Text _personalBody, _partyBody;
    /// <summary>
    /// _partyDismissed is set by the party panel's × button and cleared when the run id changes, so
    /// each new run reopens the panel.
    /// </summary>
    private bool _showPersonal; private bool _partyDismissed;
    /// <summary>
    /// Starts empty, so an empty RunId at startup does not count as a run change.
    /// </summary>
    private string _seenRun = "";
    private bool _dragPersonal, _dragParty, _keyHeld;
    private Vector2 _personalPointer, _partyPointer;
    /// <summary>
    /// _sourcePage is a zero-based page of four sources; _shownFight holds the fight object last
    /// drawn so the page can reset when a different fight appears.
    /// </summary>
    private int _sourcePage; private DamageMeterService.Fight _shownFight;
    /// <summary>
    /// Setting _renderedRevision to -1 makes Tick's early-return check fail, forcing a render on
    /// the next Tick unless the service revision is itself -1.
    /// </summary>
    private int _renderedRevision = -1; private float _nextRender;

    /// <summary>
    /// True when the mouse lies within the rectangle of either panel while that panel is active in
    /// the hierarchy.
    /// </summary>
    internal bool IsPointerOverPanel => Inside(_personal) || Inside(_party);

    internal void Initialize()
    {
        GameObject root = new("Grimoire.DamageMeter");
        _canvas = root.AddComponent<Canvas>();
        CanvasScaler scaler = root.AddComponent<CanvasScaler>();
        root.AddComponent<GraphicRaycaster>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A sorting order just under the short maximum draws these panels above canvases with
        // lower orders.
        _canvas.overrideSorting = true; _canvas.sortingOrder = short.MaxValue - 3;
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new(1920, 1080); scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
        // Keeps the canvas and both panels alive across scene loads.
        DontDestroyOnLoad(root);
        // Panels are anchored at the top-right corner, so the stored X and Y are offsets from that
        // corner and are normally zero or negative.
        _personal = Panel("PERSONAL DPS", new(350, 245), Plugin.DpsX.Value, Plugin.DpsY.Value, out _personalGrip, out _personalBody);
        Button(_personal.transform, "×", new(-35, -12), new(27, 27), () => TogglePersonal());
        Button(_personal.transform, "RESET", new(-115, -12), new(72, 27), () => { DamageMeterService.ClearFight(); _sourcePage = 0; Render(); });
        Button(_personal.transform, "◀", new(-100, -212), new(30, 25), () => { _sourcePage = Math.Max(0, _sourcePage - 1); Render(); });
        // The page increases without a bound here; Render clamps it to the real page count.
        Button(_personal.transform, "▶", new(-18, -212), new(30, 25), () => { _sourcePage++; Render(); });
        _personal.SetActive(false);
        _party = Panel("ABYSS PARTY DPS", new(390, 258), Plugin.PartyDpsX.Value, Plugin.PartyDpsY.Value, out _partyGrip, out _partyBody);
        // Marking the panel dismissed stops Tick from showing it again until the run id changes.
        Button(_party.transform, "×", new(-35, -12), new(27, 27), () => { _partyDismissed = true; _party?.SetActive(false); });
        _party.SetActive(false);
    }

    internal void Shutdown() { if (_canvas != null) Destroy(_canvas.gameObject); _canvas = null; _personal = _party = _personalGrip = _partyGrip = null; _personalBody = _partyBody = null; }
    /// <summary>
    /// Invalidating the revision makes the next Tick render at once instead of waiting up to 0.4
    /// seconds.
    /// </summary>
    internal void TogglePersonal() { _showPersonal = !_showPersonal; if (_personal != null) _personal.SetActive(_showPersonal); _renderedRevision = -1; }

    internal void Tick()
    {
        DamageMeterService.Tick();
        bool down = Input.GetKey(Plugin.DpsToggleKey.Value);
        // Edge detection: the panel toggles only on the frame the key goes down, not on every
        // frame it is held.
        if (down && !_keyHeld) TogglePersonal();
        _keyHeld = down;
        string run = DamageMeterService.RunId;
        if (run != _seenRun)
        {
            _seenRun = run;
            _partyDismissed = false;
            // A change to a non-empty id shows the party panel, and a change to an empty id hides
            // it.
            if (_party != null) _party.SetActive(run.Length > 0);
            _renderedRevision = -1;
        }
        Drag(_personal, _personalGrip, ref _dragPersonal, ref _personalPointer, Plugin.DpsX, Plugin.DpsY);
        Drag(_party, _partyGrip, ref _dragParty, ref _partyPointer, Plugin.PartyDpsX, Plugin.PartyDpsY);
        // Shows the party panel again if it is inactive while a run is live and the user has not
        // closed it.
        if (_party != null && !_partyDismissed && run.Length > 0 && !_party.activeSelf) _party.SetActive(true);
        // Skips the render only when the 0.4-second interval has not elapsed and the revision has
        // not changed; either condition on its own is enough to redraw.
        if (Time.unscaledTime < _nextRender && _renderedRevision == DamageMeterService.Revision) return;
        _nextRender = Time.unscaledTime + .4f; _renderedRevision = DamageMeterService.Revision;
        Render();
    }

    private void Render()
    {
        if (_personalBody != null && _showPersonal)
        {
            // Shows the live fight if there is one, otherwise the last finished fight.
            var fight = DamageMeterService.Current ?? DamageMeterService.Last;
            if (!ReferenceEquals(fight, _shownFight)) { _shownFight = fight; _sourcePage = 0; }
            if (fight == null) _personalBody.text = "<color=#aaa1af>Waiting for your next hit.\nFamiliars and minions count toward your total.</color>";
            else
            {
                string state = DamageMeterService.Current == null ? "LAST FIGHT" : "LIVE FIGHT";
                // Ceiling division by four with a minimum of one page: 9 sources give (9+3)/4 = 3
                // pages, and 0 sources give 1 page. The clamp undoes overshoot from the ▶ button.
                int pages = Math.Max(1, (fight.Sources.Count + 3) / 4); _sourcePage = Math.Clamp(_sourcePage, 0, pages - 1);
                // Sources are ranked by damage, highest first. Names with EstimatedDamage above
                // zero get a "~" prefix, which matches the legend at the bottom of the panel.
                string sources = string.Join("\n", fight.Sources.OrderByDescending(x => x.Value.Damage).Skip(_sourcePage * 4).Take(4).Select(x => $"<color=#ddd4e5>{(x.Value.EstimatedDamage > 0 ? "~ " : "")}{Esc(x.Key)}</color>  <color=#e6b879>{x.Value.Damage:N0}</color>"));
                _personalBody.text = $"<color=#c99cec>{state}</color>\n"
                    + $"<size=24><b>{fight.Dps(Time.realtimeSinceStartupAsDouble):N0} DPS</b></size>  <color=#aaa1af>{fight.Damage:N0} damage</color>\n"
                    + $"<color=#aaa1af>{fight.Duration(Time.realtimeSinceStartupAsDouble):N1}s  •  {fight.Hits} hits  •  {fight.Crits} crits</color>\n"
                    + sources + $"\n<color=#817b8c><size=11>Sources {_sourcePage + 1}/{pages}  •  ~ recent cast match</size></color>";
            }
        }
        // Builds party text only while that panel is visible.
        if (_partyBody == null || _party == null || !_party.activeSelf) return;
        var party = DamageMeterService.Party;
        // Lists the top four party members by DPS, numbered from 1.
        string lines = string.Join("\n", party.OrderByDescending(x => x.Dps).Take(4).Select((x, i) => $"<color=#ad87c1>#{i + 1}</color>  <b>{Esc(x.Name)}</b>\n" + $"      <color=#e6b879>{x.Dps:N0} DPS</color>  <color=#a9a1af>{x.Damage:N0} total</color>"));
        _partyBody.text = "<color=#ad87c1>LIVE ABYSS RUN</color>\n" + $"<size=22><b>{DamageMeterService.PartyDps:N0} DPS</b></size>  <color=#a9a1af>party</color>\n\n" + (party.Count == 0 ? "<color=#a9a1af>Waiting for party damage reports...</color>" : lines) + "\n<color=#817b8c><size=11>Display only • reported by party clients</size></color>";
    }

    private GameObject Panel(string title, Vector2 size, float x, float y, out GameObject grip, out Text body)
    {
        // Each panel's anchor and pivot sit at the top-right corner, matching the clamp range used
        // in Drag.
        GameObject panel = Box(_canvas.transform, "Panel." + title, new(x, y), size, new(.035f, .025f, .053f, .95f), new(1, 1));
        Box(panel.transform, "Accent", new(0, 0), new(size.x, 3), new(.65f, .38f, .78f), new(0, 1));
        Label(panel.transform, title, new(15, -13), new(size.x - 130, 26), 16, new(.83f, .64f, .95f));
        grip = Box(panel.transform, "DragGrip", new(-71, -12), new(28, 27), new(.25f, .17f, .32f), new(1, 1));
        Label(grip.transform, "⋮", Vector2.zero, new(28, 27), 17, Color.white, TextAnchor.MiddleCenter);
        body = Label(panel.transform, "", new(16, -48), new(size.x - 32, size.y - 57), 14, Color.white);
        return panel;
    }
    private static bool Inside(GameObject panel) => panel != null && panel.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(panel.GetComponent<RectTransform>(), Input.mousePosition);
    private static void Drag(GameObject panel, GameObject grip, ref bool dragging, ref Vector2 last, BepInEx.Configuration.ConfigEntry<float> x, BepInEx.Configuration.ConfigEntry<float> y)
    {
        // A hidden or missing panel cancels any drag in progress.
        if (panel == null || grip == null || !panel.activeInHierarchy) { dragging = false; return; }
        Vector2 pointer = Input.mousePosition;
        if (!dragging && Input.GetMouseButtonDown(0) && RectTransformUtility.RectangleContainsScreenPoint(grip.GetComponent<RectTransform>(), pointer)) { dragging = true; last = pointer; }
        if (dragging && Input.GetMouseButton(0))
        {
            // Mouse movement is in screen pixels, so it is divided by the canvas scale to get
            // canvas units: at a scale of 0.5, a 10-pixel move shifts the panel by 20 units. The
            // scale is floored at 0.01 so the division can never be by zero.
            RectTransform t = panel.GetComponent<RectTransform>(); float scale = Mathf.Max(.01f, panel.GetComponentInParent<Canvas>()?.scaleFactor ?? 1); Vector2 p = t.anchoredPosition + (pointer - last) / scale;
            // With a top-right anchor, x between -(screen width / scale) + panel width and 0 keeps
            // the panel's whole width on screen; y is limited the same way.
            p.x = Mathf.Clamp(p.x, -Screen.width / scale + t.rect.width, 0); p.y = Mathf.Clamp(p.y, -Screen.height / scale + t.rect.height, 0);
            t.anchoredPosition = p; last = pointer;
        }
        // On mouse release, saves the final anchored position into the config entries.
        if (dragging && !Input.GetMouseButton(0)) { dragging = false; Vector2 p = panel.GetComponent<RectTransform>().anchoredPosition; x.Value = p.x; y.Value = p.y; }
    }
    /// <summary>
    /// Turns null into an empty string and replaces &amp;, &lt; and &gt; with entity forms before
    /// names are placed inside the color and bold tags.
    /// </summary>
    private static string Esc(string value) => (value ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    /// <summary>
    /// Anchor and pivot share one point, so pos is an offset from that corner of the parent.
    /// </summary>
    private static GameObject Box(Transform parent, string name, Vector2 pos, Vector2 size, Color color, Vector2 anchor)
    { GameObject g = new(name); g.transform.SetParent(parent, false); RectTransform t = g.AddComponent<RectTransform>(); t.pivot = t.anchorMax = t.anchorMin = anchor; t.anchoredPosition = pos; t.sizeDelta = size; g.AddComponent<Image>().color = color; return g; }
    /// <summary>
    /// Anchored at the parent's top-left. raycastTarget is false so the text does not intercept
    /// clicks meant for the buttons under it.
    /// </summary>
    private static Text Label(Transform parent, string value, Vector2 pos, Vector2 size, int fontSize, Color color, TextAnchor alignment = TextAnchor.UpperLeft)
    { GameObject g = new("Text"); g.transform.SetParent(parent, false); RectTransform t = g.AddComponent<RectTransform>(); t.pivot = new(0, 1); t.anchorMin = t.anchorMax = new(0, 1); t.anchoredPosition = pos; t.sizeDelta = size; Text text = g.AddComponent<Text>(); text.font = Resources.GetBuiltinResource<Font>("Arial.ttf"); text.fontSize = fontSize; text.text = value; text.color = color; text.alignment = alignment; text.supportRichText = true; text.raycastTarget = false; return text; }
    /// <summary>
    /// The label's anchors are reset to stretch over the whole button with zero size delta, so it
    /// fills the button regardless of the size passed in.
    /// </summary>
    private static void Button(Transform parent, string value, Vector2 pos, Vector2 size, Action action)
    { GameObject g = Box(parent, "Button." + value, pos, size, new(.15f, .1f, .19f, .98f), new(1, 1)); Button button = g.AddComponent<Button>(); button.targetGraphic = g.GetComponent<Image>(); button.onClick.AddListener((UnityEngine.Events.UnityAction)action); Text label = Label(g.transform, value, Vector2.zero, size, 13, Color.white, TextAnchor.MiddleCenter); label.rectTransform.anchorMin = Vector2.zero; label.rectTransform.anchorMax = Vector2.one; label.rectTransform.pivot = new(.5f, .5f); label.rectTransform.anchoredPosition = Vector2.zero; label.rectTransform.sizeDelta = Vector2.zero;}
}
