/*
 * Runs the host's lifecycle and its per-frame work. Initialize builds the UI once and subscribes
 * Render and two message handlers to RelicStateService, and Shutdown undoes exactly that. Tick
 * does work at most once per frame: it expires notices, updates drags, handles clicks and keys
 * with debounce timers, redraws on a timer, updates the tooltip and schedules server refreshes.
 * Toggle flips the panel and captures the cursor state on open, and RestoreCursor gives it back.
 * UpdateTooltip chooses between a shop-offer tooltip and a HUD relic tooltip, each shown after a
 * one-second hover, and PositionTooltip keeps that tooltip inside the canvas.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using Grimoire.Models;
using Grimoire.Services;
using Il2CppInterop.Runtime.Attributes;
using TMPro;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Grimoire.UI;

internal sealed partial class GrimoireUiHost : MonoBehaviour
{
    /// <summary>
    /// True when the mouse is over any visible piece of the host UI. The pop-ups are tested first,
    /// the main panel only while _open, and the HUD grip only while the HUD setting is on.
    /// IsPointerInside already returns false for inactive objects, so hidden pop-ups never count.
    /// Any exception thrown during the checks yields false instead of reaching the caller.
    /// </summary>
    internal bool IsPointerOverPanel
    {
        get
        {
            try
            {
                if (!_initialized)
                    return false;
                if (IsPointerInside(_codexPanel))
                    return true;
                if (IsPointerInside(_titlesPanel))
                    return true;
                if (IsPointerInside(_onlineTitlesPanel))
                    return true;
                if (IsPointerInside(_titleAchievementsPanel))
                    return true;
                if (IsPointerInside(_evolutionPanel))
                    return true;
                if (IsPointerInside(_aspectPanel))
                    return true;
                if (IsPointerInside(_synergyCatalogPanel))
                    return true;
                if (IsPointerInside(_legendaryCatalogPanel))
                    return true;
                if (IsPointerInside(_affixCatalogPanel))
                    return true;
                if (IsPointerInside(_confirmationBar))
                    return true;
                if (_open && IsPointerInside(_panel))
                    return true;
                if (Plugin.HudEnabled.Value && IsPointerInside(_hudGrip))
                    return true;
                return IsPointerInside(_controlStrip);
            }
            catch
            {
                return false;
            }
        }
    }
    /// <summary>
    /// The flag is set before Build, so a second call returns at once and never builds a second
    /// canvas or subscribes the handlers twice.
    /// </summary>
    [HideFromIl2Cpp]
    internal void Initialize()
    {
        if (_initialized)
            return;
        _initialized = true;
        Build();
        // The handlers are attached only after Build, so a state change can only call Render once
        // the visual tree exists.
        RelicStateService.Changed += Render;
        RelicStateService.NoticeReceived += OnCombatNotice;
        RelicStateService.ActionMessageReceived += OnActionReply;
        Plugin.LogSource.LogInfo(
            $"Grimoire host started. Press {Plugin.ToggleKey.Value} to open the panel."
        );
    }
    /// <summary>
    /// Mirrors Initialize: it unhooks the same three handlers, gives back any captured cursor
    /// state and destroys the canvas Build made. It is a no-op if the host never started.
    /// </summary>
    [HideFromIl2Cpp]
    internal void Shutdown()
    {
        if (!_initialized)
            return;
        _initialized = false;
        RelicStateService.Changed -= Render;
        RelicStateService.NoticeReceived -= OnCombatNotice;
        RelicStateService.ActionMessageReceived -= OnActionReply;
        // Cursor state is restored only if Toggle captured it, so shutting down while the panel is
        // open returns the cursor to its earlier visibility and lock.
        RestoreCursor();
        if (_canvas != null)
            Destroy(_canvas.gameObject);
    }
    [HideFromIl2Cpp]
    internal void Tick()
    {
        if (!_initialized)
            return;

        // Tick may be called several times in one frame. Only the first call per Time.frameCount
        // does any work, so key edges and timers are not processed twice.
        int frame = Time.frameCount;
        if (_lastTickFrame == frame)
            return;
        _lastTickFrame = frame;

        // The log line is written once, on the first frame that reaches this point.
        if (!_tickConfirmed)
        {
            _tickConfirmed = true;
            Plugin.LogSource.LogInfo("Grimoire input loop is active.");
        }
        // Major notices expire after 14 seconds and the rest after 10, so a minor notice received
        // 11 seconds ago is removed. A redraw happens only when something was actually removed: a
        // full Render while open, otherwise only the HUD.
        if (
            _combatNotices.RemoveAll(x =>
                DateTime.UtcNow - x.ReceivedUtc
                > TimeSpan.FromSeconds(x.Major ? 14.0 : 10.0)
            ) > 0
        )
        {
            if (_open)
                Render();
            else
                RenderHud(RelicStateService.State);
        }
        UpdateToasts();
        UpdateLauncherStrip();
        UpdateHudDrag();
        // The panel is moved while it is dragged by its grip. The drag flag and the last pointer
        // position carry over between frames through the ref arguments, and the two window
        // position settings are passed in.
        WindowDrag.Update(
            _panel,
            _windowGrip,
            ref _draggingWindow,
            ref _lastWindowPointer,
            Plugin.GrimoireWindowX,
            Plugin.GrimoireWindowY
        );
        // A left click outside the open panel closes it, unless the click lands on the launcher
        // strip or on the backdrop, which covers the canvas under an open pop-up or confirmation
        // bar. The early return skips key handling, so the same frame cannot also reopen the
        // panel.
        if (_open && _panel is not null && Input.GetMouseButtonDown(0)
            && !IsPointerInside(_panel) && !IsPointerOverLauncherStrip && !IsPointerInside(_modalBackdrop))
        {
            Toggle();
            return;
        }
        // A value of 0 means no theme preview is running. Once the deadline passes, the preview is
        // cleared and the saved theme is applied again and drawn.
        if (_themePreviewUntil > 0f && Time.unscaledTime >= _themePreviewUntil)
        {
            _themePreviewUntil = 0f;
            _previewTheme = string.Empty;
            ApplyTheme(RelicStateService.State.SelectedTheme);
            Render();
        }
        // A confirmation left unanswered past _confirmationUntil is dropped and its bar hidden.
        if (_pendingAction != null && Time.unscaledTime > _confirmationUntil)
            CancelPendingAction();
        // Cooldown and effect countdowns are shown in whole seconds, so a redraw once a second is
        // enough, while some relic is counting down and once more after the last one ends.
        if (Plugin.HudEnabled.Value && Time.unscaledTime >= _nextCooldownRender)
        {
            _nextCooldownRender = Time.unscaledTime + 1f;
            // As an example, when the last cooldown reaches zero, _countingDown becomes false but
            // wasCountingDown is true, so one more redraw shows the cleared timer. A second later
            // both are false and no redraw happens.
            bool wasCountingDown = _countingDown;
            _countingDown = RelicStateService.State.Relics.Values.Any(x =>
                    HasActiveCooldown(x) || ActiveEffectRemaining(x) > 0 || CooldownRemaining(x, x.SecondaryCooldownSeconds) > 0
                );
            if (_countingDown || wasCountingDown)
            {
                if (_open)
                    Render();
                else
                    RenderHud(RelicStateService.State);
            }
        }
        // GetKey reports whether a key is held. Comparing it with the previous frame turns each
        // press into a single rising edge, so holding a key does not repeat the action.
        bool toggleDown = Input.GetKey(Plugin.ToggleKey.Value);
        bool launcherDown = Input.GetKey(Plugin.LauncherToggleKey.Value);
        bool escapeDown = Input.GetKey(KeyCode.Escape);
        bool toggleChanged = toggleDown && !_toggleWasDown;
        bool launcherChanged = launcherDown && !_launcherToggleWasDown;
        bool escapeChanged = escapeDown && !_escapeWasDown;
        _toggleWasDown = toggleDown;
        _launcherToggleWasDown = launcherDown;
        _escapeWasDown = escapeDown;

        // Escape closes only the first open layer in this chain: the confirmation bar, then each
        // pop-up, then the codex, and the main panel only when none of them is open. Each close
        // sets a short lockout so the same press cannot also close the next layer.
        if (_open && escapeChanged && _confirmationBar?.activeInHierarchy == true
            && Time.unscaledTime >= _nextToggleAllowed)
        {
            _nextToggleAllowed = Time.unscaledTime + 0.2f;
            CancelPendingAction();
        }
        else if (_open && escapeChanged && _evolutionPanel?.activeInHierarchy == true
            && Time.unscaledTime >= _nextToggleAllowed)
        {
            _nextToggleAllowed = Time.unscaledTime + 0.25f;
            CloseEvolutionPaths();
        }
        else if (_open && escapeChanged && _aspectPanel?.activeInHierarchy == true
            && Time.unscaledTime >= _nextToggleAllowed)
        {
            _nextToggleAllowed = Time.unscaledTime + 0.25f;
            CloseAspectWindow();
        }
        else if (_open && escapeChanged && _synergyCatalogPanel?.activeInHierarchy == true
            && Time.unscaledTime >= _nextToggleAllowed)
        {
            _nextToggleAllowed = Time.unscaledTime + 0.25f;
            CloseSynergyCatalog();
        }
        else if (_open && escapeChanged && _legendaryCatalogPanel?.activeInHierarchy == true
            && Time.unscaledTime >= _nextToggleAllowed)
        {
            _nextToggleAllowed = Time.unscaledTime + 0.25f;
            CloseLegendaryCatalog();
        }
        else if (_open && escapeChanged && _affixCatalogPanel?.activeInHierarchy == true
            && Time.unscaledTime >= _nextToggleAllowed)
        {
            _nextToggleAllowed = Time.unscaledTime + 0.25f;
            CloseAffixCatalog();
        }
        else if (_open && escapeChanged && _titlesPanel?.activeInHierarchy == true
            && Time.unscaledTime >= _nextToggleAllowed)
        {
            _nextToggleAllowed = Time.unscaledTime + 0.25f;
            CloseTitles();
        }
        else if (_open && escapeChanged && _onlineTitlesPanel?.activeInHierarchy == true
            && Time.unscaledTime >= _nextToggleAllowed)
        {
            _nextToggleAllowed = Time.unscaledTime + 0.25f;
            CloseOnlineTitles();
        }
        else if (_open && escapeChanged && _titleAchievementsPanel?.activeInHierarchy == true
            && Time.unscaledTime >= _nextToggleAllowed)
        {
            _nextToggleAllowed = Time.unscaledTime + 0.25f;
            CloseTitleAchievements();
        }
        else if (_open && escapeChanged && _codexPanel?.activeInHierarchy == true
            && Time.unscaledTime >= _nextToggleAllowed)
        {
            _nextToggleAllowed = Time.unscaledTime + 0.25f;
            CloseCodex();
        }
        else if (toggleChanged || (_open && escapeChanged))
        {
            if (Time.unscaledTime >= _nextToggleAllowed)
            {
                _nextToggleAllowed = Time.unscaledTime + 0.35f;
                Plugin.LogSource.LogDebug(
                    $"Grimoire toggle key detected; panel will {(_open ? "close" : "open")}."
                );
                Toggle();
            }
        }

        // The launcher flips only when CommandService reports a local entity. Otherwise the press
        // is dropped, because the was-down state has already been updated.
        if (launcherChanged && CommandService.TryGetLocal(out EntityManager _, out Entity _))
        {
            Plugin.LauncherVisible.Value = !Plugin.LauncherVisible.Value;
            UpdateLauncherAppearance();
        }

        // Every 0.45 s, while the HUD is on, the UI is redrawn if an equipped relic has reached
        // 100% energy or a HUD or collection relic is hovered.
        if (Plugin.HudEnabled.Value && Time.unscaledTime >= _nextGlowRender)
        {
            _nextGlowRender = Time.unscaledTime + 0.45f;
            if (RelicStateService.State.Relics.Values.Any(x =>
                    x.Equipped && EnergyPercent(RelicStateService.State, x) >= 100
                ) || !string.IsNullOrWhiteSpace(_hoveredHudRelicId)
                || !string.IsNullOrWhiteSpace(_hoveredCollectionRelicId))
            {
                if (_open)
                    Render();
                else
                    RenderHud(RelicStateService.State);
            }
        }
        UpdateTooltip();
        UpdateModalBackdrop();

        // The refresh interval is at least 1.5 s while open, so an OpenRefreshSeconds of 0.5 gives
        // 1.5 s. If a refresh was scheduled, the manual refresh is used once and then the flag is
        // reset.
        if (
            CommandService.Ready
            && Time.unscaledTime >= _nextRefresh
        )
        {
            _nextRefresh = Time.unscaledTime + (_open
                ? Mathf.Max(1.5f, Plugin.OpenRefreshSeconds.Value)
                : ClosedRefreshInterval());
            if (_refreshScheduled)
                CommandService.RefreshManual();
            else
                CommandService.Refresh();
            _refreshScheduled = false;
        }
    }

    /// <summary>
    /// EnsureVisualTree runs first so that _panel and _canvas exist. The canvas is forced on and
    /// given sortingOrder 32767 so that it draws above other canvases. Opening captures the cursor
    /// before changing it, refreshes at once and pushes back _nextRefresh so Tick does not refresh
    /// again right away. Closing hides every pop-up, schedules the slower refresh and gives the
    /// cursor back.
    /// </summary>
    [HideFromIl2Cpp]
    private void Toggle()
    {
        EnsureVisualTree();
        _open = !_open;
        if (_panel is not null)
            _panel.SetActive(_open);
        if (_canvas is not null)
        {
            _canvas.enabled = true;
            _canvas.overrideSorting = true;
            _canvas.sortingOrder = 32767;
        }
        Plugin.LogSource.LogDebug(
            $"Grimoire render state: canvas={_canvas is not null && _canvas.enabled}, panel={_panel is not null && _panel.activeInHierarchy}, screen={Screen.width}x{Screen.height}."
        );
        if (_open)
        {
            // The visibility and lock are saved before being overwritten, so RestoreCursor can
            // bring back the game's own cursor mode.
            _cursorVisible = Cursor.visible;
            _cursorLock = Cursor.lockState;
            _cursorCaptured = true;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            CommandService.Refresh();
            _nextRefresh = Time.unscaledTime
                + Mathf.Max(1.5f, Plugin.OpenRefreshSeconds.Value);
            Render();
        }
        else
        {
            CloseAllModalPanels();
            _nextRefresh = Time.unscaledTime + ClosedRefreshInterval();
            RestoreCursor();
        }
    }

    /// <summary>
    /// This acts only once per capture, because _cursorCaptured is cleared, so repeated calls from
    /// closing and from Shutdown are harmless.
    /// </summary>
    [HideFromIl2Cpp]
    private void RestoreCursor()
    {
        if (_cursorCaptured)
        {
            Cursor.visible = _cursorVisible;
            Cursor.lockState = _cursorLock;
            _cursorCaptured = false;
        }
    }

    /// <summary>
    /// Flips the HUD setting and redraws the whole UI, whether or not the panel is open.
    /// </summary>
    [HideFromIl2Cpp]
    private void ToggleCombatHud()
    {
        Plugin.HudEnabled.Value = !Plugin.HudEnabled.Value;
        Render();
    }

    /// <summary>
    /// Returns false for a null or inactive object, or for one without a RectTransform. Otherwise
    /// it tests the current mouse position against the object's screen rectangle, passing no
    /// camera.
    /// </summary>
    private static bool IsPointerInside(GameObject? target)
    {
        if (target == null || !target.activeInHierarchy)
        {
            return false;
        }

        RectTransform? rect = target.GetComponent<RectTransform>();
        return rect != null
            && RectTransformUtility.RectangleContainsScreenPoint(
                rect,
                Input.mousePosition
            );
    }

    [HideFromIl2Cpp]
    private void UpdateTooltip()
    {
        if (_tooltipPanel == null || _tooltipText == null || _canvas == null)
        {
            return;
        }

        RelicUiState? hoveredRelic = null;
        bool hoveredHud = false;
        string hoveredCollectionRelicId = string.Empty;
        string hoveredHudRelicId = string.Empty;
        ShopOfferUiState? hoveredShopOffer = null;

        // Collection rows are checked only on tab 0. The id is taken from _collectionRowIds at the
        // same index as the row.
        if (_open && _tab == 0)
        {
            for (int i = 0; i < _collectionRows.Count; i++)
            {
                if (_collectionRows[i].activeInHierarchy && IsPointerInside(_collectionRows[i]))
                {
                    hoveredCollectionRelicId = _collectionRowIds[i];
                    break;
                }
            }
        }

        // On tab 5, the visible row i maps through _visibleShopOfferIndices to an offer. An index
        // outside ShopOffers stops the search with nothing hovered.
        if (_open && _tab == 5)
        {
            PlayerUiState state = RelicStateService.State;
            for (int i = 0; i < _shopRows.Count && i < _visibleShopOfferIndices.Count; i++)
            {
                if (!_shopRows[i].activeInHierarchy || !IsPointerInside(_shopRows[i]))
                    continue;
                int offerIndex = _visibleShopOfferIndices[i];
                if (offerIndex < 0 || offerIndex >= state.ShopOffers.Count)
                    break;
                hoveredShopOffer = state.ShopOffers[offerIndex];
                break;
            }
        }

        // The hover start time is reset whenever the hovered offer id changes, compared
        // case-insensitively, including a change to none. The shop tooltip therefore needs one
        // second of steady hover.
        string hoveredShopId = hoveredShopOffer?.Id ?? string.Empty;
        if (!string.Equals(
                hoveredShopId,
                _hoveredShopOfferId,
                StringComparison.OrdinalIgnoreCase
            ))
        {
            _shopHoverBeganAt = Time.unscaledTime;
        }
        _hoveredShopOfferId = hoveredShopId;

        if (hoveredShopOffer is not null)
        {
            if (Time.unscaledTime - _shopHoverBeganAt < 1.0f)
            {
                _tooltipPanel.SetActive(false);
                return;
            }
            PlayerUiState state = RelicStateService.State;
            // The theme is applied first, and then the tooltip background is overridden with an
            // opaque near-black colour for shop offers.
            ApplyTheme(state.SelectedTheme);
            _tooltipPanel.GetComponent<Image>().color = new Color(
                .008f,
                .006f,
                .014f,
                1f
            );
            // A daily limit takes precedence. DailyLimit 3 with DailyUsed 1 gives "Daily usage:
            // 1/3". DailyLimit 0 with WeeklyLimit 5 shows weekly usage, and a negative DailyUsed
            // shows the per-Relic limit text instead.
            string usage = hoveredShopOffer.DailyLimit <= 0
                ? hoveredShopOffer.WeeklyLimit <= 0
                    ? "No purchase limit"
                    : $"Weekly usage: {hoveredShopOffer.WeeklyUsed}/{hoveredShopOffer.WeeklyLimit}"
                : hoveredShopOffer.DailyUsed >= 0
                    ? $"Daily usage: {hoveredShopOffer.DailyUsed}/{hoveredShopOffer.DailyLimit}"
                    : $"Daily limit: {hoveredShopOffer.DailyLimit} per Relic";
            string selection = hoveredShopOffer.RequiresRelic
                ? "Selected Relic: " + (Selected()?.RelicName ?? "None")
                : "No selected Relic required";
            string availability = hoveredShopOffer.Eligible
                ? "AVAILABLE"
                : string.IsNullOrWhiteSpace(hoveredShopOffer.EligibilityReason)
                    ? "UNAVAILABLE"
                    : hoveredShopOffer.EligibilityReason;
            _tooltipText.text =
                $"<color=#e5c5ff><size=16><b>{Escape(hoveredShopOffer.Name)}</b></size></color>  "
                + $"<color=#ffd966>{hoveredShopOffer.Cost} Essence</color>\n"
                + $"<color=#9f91aa>{Escape(hoveredShopOffer.Category)}</color>\n\n"
                + $"{Escape(hoveredShopOffer.Description)}\n\n"
                + $"<color={(hoveredShopOffer.Eligible ? "#8ee28e" : "#ff8f9b")}>"
                + $"<b>{Escape(availability)}</b></color>\n"
                + $"<color=#9f91aa>{Escape(selection)}  •  {Escape(usage)}</color>";
            ResizeTooltip(new Vector2(450f, 210f), new Vector2(420f, 184f));
            PositionTooltip();
            return;
        }

        // HUD rows are scanned only when no collection row is hovered and the HUD is on, so a
        // collection hover always wins.
        if (string.IsNullOrWhiteSpace(hoveredCollectionRelicId) && Plugin.HudEnabled.Value)
        {
            for (int i = 0; i < _hudHoverRows.Count; i++)
            {
                if (_hudHoverRows[i].activeInHierarchy && IsPointerInside(_hudHoverRows[i]))
                {
                    hoveredHudRelicId = _hudHoverIds[i];
                    hoveredHud = true;
                    break;
                }
            }
        }

        // Any change in either hovered id triggers a full Render, so highlighting follows the
        // mouse. The HUD hover timer restarts only when the HUD id changes.
        bool hoverChanged = !string.Equals(
            hoveredCollectionRelicId,
            _hoveredCollectionRelicId,
            StringComparison.OrdinalIgnoreCase
        ) || !string.Equals(
            hoveredHudRelicId,
            _hoveredHudRelicId,
            StringComparison.OrdinalIgnoreCase
        );
        if (!string.Equals(
                hoveredHudRelicId,
                _hoveredHudRelicId,
                StringComparison.OrdinalIgnoreCase
            ))
        {
            _hudHoverBeganAt = Time.unscaledTime;
        }
        _hoveredCollectionRelicId = hoveredCollectionRelicId;
        _hoveredHudRelicId = hoveredHudRelicId;
        if (hoverChanged)
            Render();

        // Hovering a collection row shows no tooltip here; the row highlight drawn by Render is
        // the only feedback.
        if (!string.IsNullOrWhiteSpace(hoveredCollectionRelicId))
        {
            _tooltipPanel.SetActive(false);
            return;
        }

        if (!string.IsNullOrWhiteSpace(hoveredHudRelicId))
        {
            RelicStateService.State.Relics.TryGetValue(hoveredHudRelicId, out hoveredRelic);
        }
        // The HUD tooltip needs a relic present in the state, a HUD hover and one second of steady
        // hover; otherwise the tooltip is hidden.
        if (hoveredRelic is null || !hoveredHud
            || Time.unscaledTime - _hudHoverBeganAt < 1.0f)
        {
            _tooltipPanel.SetActive(false);
            return;
        }

        PlayerUiState appearance = RelicStateService.State;
        ApplyTheme(appearance.SelectedTheme);
        int effect = ActiveEffectRemaining(hoveredRelic);
        int awakeningCooldown = CooldownRemaining(hoveredRelic, hoveredRelic.MajorCooldownSeconds);
        // Capstone details are requested only for relics at tier 3 or higher, the same point where
        // the status stops reading as locked.
        if (hoveredRelic.Tier >= 3)
            EnsureCapstoneDetails(hoveredRelic);
        string ascendedBuff = AscendedBuffDescription(hoveredRelic);
        // Below tier 3 the status reads locked. With no active effect, it shows ready when the
        // awakening cooldown is 0, otherwise the seconds left. With an active effect, it shows the
        // effect name, or "Major state" when the name is blank, and the seconds left.
        string status = hoveredRelic.Tier < 3
            ? "Locked until Ascended"
            : effect <= 0
                ? awakeningCooldown <= 0
                    ? "Ready — glowing diamond"
                    : $"Recharging — {awakeningCooldown}s"
                : $"{(string.IsNullOrWhiteSpace(hoveredRelic.ActiveEffectName) ? "Major state" : Escape(hoveredRelic.ActiveEffectName))} active — {effect}s";
        // An empty ascended-buff description is shown as a loading line until the details arrive.
        _tooltipText.text =
            $"<color=#e5c5ff><b>{Escape(hoveredRelic.RelicName)}</b></color>  <color=#aaa0b5>{Tier(hoveredRelic.Tier)}</color>\n"
            + $"<color=#ffd966>◆ CAPSTONE</color>  {status}\n"
            + $"<color=#c9a7e8>ENERGY</color>  {EnergyPercent(appearance, hoveredRelic)}%"
            + $"{(EnergyPercent(appearance, hoveredRelic) >= 100 ? " — next proc empowered" : string.Empty)}\n"
            + $"<color=#dab892><b>ASCENDED BUFF</b></color>\n"
            + $"<color=#e2dde6>{Escape(ascendedBuff.Length > 0 ? ascendedBuff : "Loading exact server description...")}</color>\n"
            + $"<color=#9f91aa>{Escape(hoveredRelic.Description)}</color>";
        ResizeTooltip(new Vector2(390f, 260f), new Vector2(364f, 240f));
        PositionTooltip();
    }

    /// <summary>
    /// The text box is set smaller than the panel to leave a margin. For example, a 450x210 panel
    /// with 420x184 text leaves 15 units on each side and 13 above and below.
    /// </summary>
    private void ResizeTooltip(Vector2 panelSize, Vector2 textSize)
    {
        if (_tooltipPanel != null)
            _tooltipPanel.GetComponent<RectTransform>().sizeDelta = panelSize;
        if (_tooltipText != null)
            _tooltipText.GetComponent<RectTransform>().sizeDelta = textSize;
    }

    /// <summary>
    /// The tooltip is activated first so that its rect is usable. The mouse point is converted into
    /// the canvas's local space and moved 22 right and 18 down, then clamped so the tooltip stays
    /// 12 units inside the canvas. For example, with a canvas xMax of 960 and a tooltip 450 wide, x
    /// is capped at 960-225-12 = 723. If the conversion fails, the old position is kept.
    /// </summary>
    private void PositionTooltip()
    {
        if (_tooltipPanel == null || _canvas == null)
            return;
        _tooltipPanel.SetActive(true);
        RectTransform canvas = _canvas.GetComponent<RectTransform>();
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                canvas,
                Input.mousePosition,
                null,
                out Vector2 point))
        {
            point += new Vector2(22f, -18f);
            RectTransform tooltip = _tooltipPanel.GetComponent<RectTransform>();
            float halfWidth = tooltip.rect.width * .5f;
            float halfHeight = tooltip.rect.height * .5f;
            point.x = Mathf.Clamp(point.x, canvas.rect.xMin + halfWidth + 12f,
                canvas.rect.xMax - halfWidth - 12f);
            point.y = Mathf.Clamp(point.y, canvas.rect.yMin + halfHeight + 12f,
                canvas.rect.yMax - halfHeight - 12f);
            tooltip.anchoredPosition = point;
        }
        // Moving the tooltip to the last sibling draws it above every other child of its parent.
        _tooltipPanel.transform.SetAsLastSibling();
    }
}
