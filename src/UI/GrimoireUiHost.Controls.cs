/*
 * Handles the grimoire window's controls and per-frame dragging. The collection can be paged and
 * its sort order cycled. Loadout and theme actions go out as quoted ".relic" chat commands. Button
 * groups are built for the endgame, journal and HUD option views, and a theme is applied as a
 * recoloring pass. The launcher strip and HUD panel can be dragged with the mouse. Most handlers
 * change a host field or a Plugin config value and then call Render. Server-side actions call
 * CommandService.Send and then ScheduleRefresh. Both drag methods keep a dragging flag and the
 * last pointer position in fields, so they rely on being called on successive frames.
 */
using System;
using Il2CppInterop.Runtime.Attributes;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;
using Grimoire.Models;
using Grimoire.Services;
using Object = UnityEngine.Object;

namespace Grimoire.UI
{
    internal sealed partial class GrimoireUiHost : MonoBehaviour
    {
        [HideFromIl2Cpp]
        private void ChangeCollectionPage(int delta)
        {
            // Only the lower bound is enforced here: page 0 with delta -1 stays at 0.
            _collectionPage = Math.Max(0, _collectionPage + delta);
            Render();
        }

        [HideFromIl2Cpp]
        private void CycleCollectionSort()
        {
            string[] sorts = { "NAME", "TIER", "MASTERY", "EQUIPPED" };
            // IndexOf returns -1 for an unrecognised sort, so (−1+1)%4 gives index 0, "NAME". The
            // last entry also wraps: EQUIPPED at index 3 gives 4%4 = 0. The page resets because
            // the ordering changed.
            _collectionSort = sorts[(Array.IndexOf(sorts, _collectionSort) + 1) % sorts.Length];
            _collectionPage = 0;
            Render();
        }

        [HideFromIl2Cpp]
        private void LoadoutCommand(string command)
        {
            // Surrounding whitespace is trimmed, then quotes and line breaks are stripped, because
            // the name is sent inside quotes on a single command line. For example, ` My "Set" `
            // becomes `My Set`.
            string name = (_loadoutName?.text ?? string.Empty).Trim().Replace("\"", string.Empty)
                .Replace("\r", string.Empty).Replace("\n", string.Empty);
            // A name that is empty after stripping sends nothing, including one made only of quote
            // characters.
            if (string.IsNullOrWhiteSpace(name)) return;
            CommandService.Send($".relic {command} \"{name}\"");
            ScheduleRefresh();
        }

        [HideFromIl2Cpp]
        private void BuildEndgameControls(Transform parent)
        {
            // Buttons sit in two rows at y -36 and -78. Each x is the previous x plus the previous
            // width plus an 8-unit gap: 16+145+8 = 169, 169+120+8 = 297, and 297+120+8 = 425.
            _endgameControls.Add(Button(parent, "Evolution Paths", new Vector2(16, -36), 145, OpenEvolutionPaths));
            _endgameControls.Add(Button(parent, "Hunt Details", new Vector2(169, -36), 120, ShowHuntDetails));
            _endgameControls.Add(Button(parent, "Trial Details", new Vector2(297, -36), 120, ShowTrialDetails));
            _endgameControls.Add(Button(parent, "Imprint", new Vector2(425, -36), 110, OpenAspectWindow));
            _endgameControls.Add(Button(parent, "Hunt Difficulty +", new Vector2(16, -78), 135, () =>
            {
                // Difficulty cycles 1→2→3(→4)→1. Four levels are offered only when the protocol
                // version is at least 35. For example, with four levels, 4%4+1 = 1. If the version
                // drops below 35 while difficulty is 4, the next press gives 4%3+1 = 2.
                _huntDifficulty = (_huntDifficulty % (RelicStateService.State.ProtocolVersion >= 35 ? 4 : 3)) + 1;
                Render();
            }));
            // The lambda reads _huntDifficulty when clicked, so it starts the currently selected
            // level.
            _endgameControls.Add(Button(parent, "Start Hunt", new Vector2(159, -78), 110, () => Hunt(_huntDifficulty)));
            _endgameControls.Add(Button(parent, "Start Trial", new Vector2(277, -78), 120, () => RelicCommand("trial")));
            // Every group is created hidden, so it stays invisible until something activates its
            // controls.
            foreach (GameObject control in _endgameControls) control.SetActive(false);
        }

        [HideFromIl2Cpp]
        private void BuildJournalControls(Transform parent)
        {
            _journalControls.Add(Button(parent, "Clear History", new Vector2(16, -42), 125, () =>
            {
                // Only the local notification list is cleared; no command is sent.
                _notificationHistory.Clear();
                Render();
            }));
            _journalControls.Add(Button(parent, "Refresh State", new Vector2(149, -42), 125, () => CommandService.RefreshManual()));
            _journalControls.Add(Button(parent, "My Titles", new Vector2(282, -42), 115, OpenTitles));
            _journalControls.Add(Button(parent, "My Themes", new Vector2(405, -42), 115, OpenThemes));
            _journalControls.Add(Button(parent, "Online Titles", new Vector2(528, -42), 130, OpenOnlineTitles));
            _journalControls.Add(Button(parent, "Title Achievements", new Vector2(16, -82), 165, OpenTitleAchievements));
            _journalControls.Add(Button(parent, "Display Settings", new Vector2(190, -82), 145, () =>
            {
                _journalSettingsOpen = true;
                Render();
            }));
            // References to these two buttons are kept so their labels can be rewritten in place.
            // They are still added to the list, so they show and hide with the rest of the journal
            // group.
            _localOverheadButton = Button(parent, LocalOverheadLabel(), new Vector2(666, -42), 155, ToggleLocalOverhead);
            _journalControls.Add(_localOverheadButton);
            _localNameColorButton = Button(parent, NameplateTitleService.LocalNameColorLabel(), new Vector2(666, -82), 155, CycleOverheadNameColor);
            _journalControls.Add(_localNameColorButton);
            foreach (GameObject control in _journalControls) control.SetActive(false);
        }

        [HideFromIl2Cpp]
        private void ToggleLocalOverhead()
        {
            // The toggled value is a persistent config entry. Visible nameplates are invalidated
            // so the new setting takes effect on them, and the button label is then rewritten to
            // match.
            Plugin.ShowLocalNameplateTitle.Value = !Plugin.ShowLocalNameplateTitle.Value;
            NameplateTitleService.InvalidateVisible();
            UpdateLocalOverheadButton();
            Render();
        }

        [HideFromIl2Cpp]
        private void CycleOverheadNameColor()
        {
            NameplateTitleService.CycleLocalNameColor();
            NameplateTitleService.InvalidateVisible();
            // The color has already been cycled before this check, so a missing button only skips
            // the label update. The label is set directly instead of through Render.
            if (_localNameColorButton == null) return;
            Text label = _localNameColorButton.GetComponentInChildren<Text>(true);
            if (label != null) label.text = NameplateTitleService.LocalNameColorLabel();
        }

        [HideFromIl2Cpp]
        private string LocalOverheadLabel() => Plugin.ShowLocalNameplateTitle.Value ? "MY OVERHEAD: ON" : "MY OVERHEAD: OFF";

        [HideFromIl2Cpp]
        private void UpdateLocalOverheadButton()
        {
            // Passing true to GetComponentInChildren includes inactive children, so the label
            // updates even while the journal controls are hidden.
            if (_localOverheadButton == null) return;
            Text label = _localOverheadButton.GetComponentInChildren<Text>(true);
            if (label != null) label.text = LocalOverheadLabel();
        }

        [HideFromIl2Cpp]
        private void BuildOptionControls(Transform parent)
        {
            // Each arrow nudges the saved HUD position by 20 canvas units; up is +y. No clamping
            // happens here, unlike dragging.
            _optionControls.Add(Button(parent, "←", new Vector2(16, -36), 45, () => AdjustHud(-20, 0)));
            _optionControls.Add(Button(parent, "→", new Vector2(69, -36), 45, () => AdjustHud(20, 0)));
            _optionControls.Add(Button(parent, "↑", new Vector2(122, -36), 45, () => AdjustHud(0, 20)));
            _optionControls.Add(Button(parent, "↓", new Vector2(175, -36), 45, () => AdjustHud(0, -20)));
            // Scale moves in 0.1 steps inside [0.7, 1.4]. For example, 1.35 + 0.1 clamps to 1.4.
            _optionControls.Add(Button(parent, "Scale -", new Vector2(228, -36), 90, () => { Plugin.HudScale.Value = Mathf.Clamp(Plugin.HudScale.Value - 0.1f, 0.7f, 1.4f); Render(); }));
            _optionControls.Add(Button(parent, "Scale +", new Vector2(326, -36), 90, () => { Plugin.HudScale.Value = Mathf.Clamp(Plugin.HudScale.Value + 0.1f, 0.7f, 1.4f); Render(); }));
            // Opacity steps up by 0.15 and wraps to 0.35 once the value reaches 0.95. From the 0.9
            // default: 0.9 → 1.0 (clamped) → 0.35 → 0.5 → 0.65 → 0.8 → about 0.95 → 0.35.
            _optionControls.Add(Button(parent, "Opacity", new Vector2(424, -36), 90, () => { Plugin.HudOpacity.Value = Plugin.HudOpacity.Value >= .95f ? .35f : Mathf.Clamp(Plugin.HudOpacity.Value + .15f, .25f, 1f); Render(); }));
            _optionControls.Add(Button(parent, "Contrast", new Vector2(522, -36), 90, () => { Plugin.HighContrast.Value = !Plugin.HighContrast.Value; Render(); }));
            _optionControls.Add(Button(parent, "Large Text", new Vector2(620, -36), 100, () => { Plugin.LargeText.Value = !Plugin.LargeText.Value; Render(); }));
            _optionControls.Add(Button(parent, "Motion", new Vector2(728, -36), 90, () => { Plugin.ReducedMotion.Value = !Plugin.ReducedMotion.Value; Render(); }));
            _optionControls.Add(Button(parent, "Reset HUD", new Vector2(826, -36), 105, ResetHud));
            _optionControls.Add(Button(parent, "Next Theme", new Vector2(16, -78), 120, NextTheme));
            _optionControls.Add(Button(parent, "Auto Collapse", new Vector2(144, -78), 130, () => { Plugin.AutoCollapseHud.Value = !Plugin.AutoCollapseHud.Value; Render(); }));
            // Clears the flag that "Display Settings" sets, switching the view back to the journal
            // on the next Render.
            _optionControls.Add(Button(parent, "Back to Journal", new Vector2(282, -78), 145, () => { _journalSettingsOpen = false; Render(); }));
            foreach (GameObject control in _optionControls) control.SetActive(false);
        }

        [HideFromIl2Cpp]
        private void AdjustHud(float x, float y) { Plugin.HudX.Value += x; Plugin.HudY.Value += y; Render(); }

        [HideFromIl2Cpp]
        private void ResetHud()
        {
            // Only HUD position, scale and opacity are restored. The launcher position and the
            // contrast, text, motion and collapse toggles are left unchanged.
            Plugin.HudX.Value = 24f; Plugin.HudY.Value = -70f; Plugin.HudScale.Value = 1f; Plugin.HudOpacity.Value = 0.9f; Render();
        }

        [HideFromIl2Cpp]
        private void NextTheme()
        {
            PlayerUiState state = RelicStateService.State;
            // With no available themes there is nothing to cycle to, so no command is sent.
            if (state.AvailableThemes.Count == 0) return;
            // The case-insensitive match returns -1 when the selected theme is not in the list, so
            // the next pick is index 0.
            int index = state.AvailableThemes.FindIndex(x => x.Equals(state.SelectedTheme, StringComparison.OrdinalIgnoreCase));
            // Example with 3 themes and the last one selected (index 2): (2+1+3)%3 = 0, which
            // wraps to the first theme.
            string next = state.AvailableThemes[(index + 1 + state.AvailableThemes.Count) % state.AvailableThemes.Count];
            CommandService.Send($".relic theme \"{next.Replace("\"", string.Empty)}\"");
            ScheduleRefresh();
        }

        [HideFromIl2Cpp]
        private void ApplyTheme(string theme)
        {
            // The tuple's slots are used by role below. Item1 colors the main panel and the modal
            // base; Item2 the control strip and tooltip; Item3 titles and accents; Item4 the side
            // cards; Item5 the selection bar and tray; Item6 body text and button labels; Item7
            // the summary; Item11 button fills.
            var colors = ThemeColors(theme);
            if (_panel != null) _panel.GetComponent<Image>().color = colors.Item1;
            if (_selectionBar != null) _selectionBar.GetComponent<Image>().color = colors.Item5;
            if (_actionTray != null) _actionTray.GetComponent<Image>().color = colors.Item5;
            if (_leftCard != null) _leftCard.GetComponent<Image>().color = colors.Item4;
            if (_rightCard != null) _rightCard.GetComponent<Image>().color = colors.Item4;
            if (_controlStrip != null) _controlStrip.GetComponent<Image>().color = colors.Item2;
            if (_tooltipPanel != null)
            {
                // On tab 5, while a shop offer is hovered, the tooltip gets a fixed near-black
                // opaque color. Otherwise it takes Item2 with alpha forced to 1.
                bool shopOfferHovered = _open && _tab == 5 && !string.IsNullOrWhiteSpace(_hoveredShopOfferId);
                _tooltipPanel.GetComponent<Image>().color = shopOfferHovered
                    ? new Color(0.008f, 0.006f, 0.014f, 1f)
                    : new Color(colors.Item2.r, colors.Item2.g, colors.Item2.b, 1f);
            }
            // All modal panels share the single color ModalBackground derives from the panel
            // color.
            Color modal = ModalBackground(colors.Item1);
            if (_codexPanel != null) _codexPanel.GetComponent<Image>().color = modal;
            if (_titlesPanel != null) _titlesPanel.GetComponent<Image>().color = modal;
            if (_onlineTitlesPanel != null) _onlineTitlesPanel.GetComponent<Image>().color = modal;
            if (_titleAchievementsPanel != null) _titleAchievementsPanel.GetComponent<Image>().color = modal;
            if (_evolutionPanel != null) _evolutionPanel.GetComponent<Image>().color = modal;
            if (_aspectPanel != null) _aspectPanel.GetComponent<Image>().color = modal;
            if (_synergyCatalogPanel != null) _synergyCatalogPanel.GetComponent<Image>().color = modal;
            if (_legendaryCatalogPanel != null) _legendaryCatalogPanel.GetComponent<Image>().color = modal;
            if (_affixCatalogPanel != null) _affixCatalogPanel.GetComponent<Image>().color = modal;
            if (_actionTitle != null) _actionTitle.color = colors.Item3;
            if (_mainTitle != null) _mainTitle.color = colors.Item3;
            if (_summary != null) _summary.color = colors.Item7;
            if (_selectedLabel != null) _selectedLabel.color = colors.Item6;
            if (_tooltipText != null) _tooltipText.color = colors.Item6;
            if (_confirmationText != null) _confirmationText.color = colors.Item6;
            if (_codexText != null) _codexText.color = colors.Item6;
            if (_titlesListText != null) _titlesListText.color = colors.Item6;
            if (_titleDetailText != null) _titleDetailText.color = colors.Item6;
            if (_onlineTitlesText != null) _onlineTitlesText.color = colors.Item6;
            if (_synergyCatalogText != null) _synergyCatalogText.color = colors.Item6;
            if (_legendaryCatalogText != null) _legendaryCatalogText.color = colors.Item6;
            // Under the reliquary-violet theme key, themed buttons get the sprite-based action
            // styling. Buttons whose direct parent is the side rail or the control strip are
            // excluded.
            bool reliquaryTheme = ThemeKey(theme) == "reliquary-violet";
            for (int i = 0; i < _themedButtonImages.Count; i++)
            {
                Image image = _themedButtonImages[i];
                if (image == null) continue;
                // Only the immediate parent is compared, so a button nested deeper under the rail
                // does not count as a rail button.
                bool sideRail = _sideRail != null && image.transform.parent == _sideRail.transform;
                bool utilityStrip = _controlStrip != null && image.transform.parent == _controlStrip.transform;
                GrimoireSkin.ReliquaryAction(image, reliquaryTheme && !sideRail && !utilityStrip);
                // A white tint lets a reliquary sprite show its own colors. Without a sprite, or
                // under other themes, the flat Item11 button color is used.
                image.color = reliquaryTheme && !sideRail && !utilityStrip && image.sprite != null
                    ? Color.white
                    : colors.Item11;
            }
            for (int i = 0; i < _themedButtonLabels.Count; i++)
                if (_themedButtonLabels[i] != null) _themedButtonLabels[i].color = colors.Item6;
            if (_hudAccent != null) _hudAccent.GetComponent<Image>().color = colors.Item3;
            // The selected relic card is restyled last, after the shared surfaces are recolored.
            ApplyRelicCardStyle(Selected());
        }

        [HideFromIl2Cpp]
        private void UpdateLauncherStrip()
        {
            // Nothing happens until both the strip and its grip exist.
            if (_controlStrip == null || _launcherGrip == null) return;
            bool down = Input.GetMouseButton(0);
            Vector2 pointer = Input.mousePosition;
            // A drag starts only on the frame the button goes down over the grip. Sliding onto the
            // grip with the button already held does not grab it.
            if (!_draggingLauncher && Input.GetMouseButtonDown(0) && IsPointerInside(_launcherGrip))
            {
                _draggingLauncher = true;
                _lastLauncherPointer = pointer;
            }
            if (_draggingLauncher && down)
            {
                // The position moves by the per-frame pointer delta, and the last pointer is
                // updated each frame.
                Vector2 delta = pointer - _lastLauncherPointer;
                _lastLauncherPointer = pointer;
                // Screen-pixel deltas are scaled to a 1920×1080 reference. For example, on a
                // 3840-wide screen a 10-pixel move becomes 5 units. Math.Max(1, …) avoids dividing
                // by a zero screen size.
                delta = new Vector2(delta.x * 1920f / Math.Max(1, Screen.width), delta.y * 1080f / Math.Max(1, Screen.height));
                RectTransform rt = _controlStrip.GetComponent<RectTransform>();
                Vector2 next = rt.anchoredPosition + delta;
                // The strip is held within x 0…1564 and y −1052…0 in canvas units.
                next.x = Mathf.Clamp(next.x, 0f, 1420f + 144f);
                next.y = Mathf.Clamp(next.y, -(1080f - 28f), 0f);
                rt.anchoredPosition = next;
                // The clamped position is written to config on every drag frame, so it persists
                // wherever the drag ends.
                Plugin.LauncherX.Value = next.x;
                Plugin.LauncherY.Value = next.y;
            }
            // Releasing the button ends the drag; the next drag needs a fresh press on the grip.
            if (_draggingLauncher && !down) _draggingLauncher = false;
            // Appearance is refreshed on every call, whether or not a drag is happening.
            UpdateLauncherAppearance();
        }

        [HideFromIl2Cpp]
        private void UpdateLauncherAppearance()
        {
            if (_controlStrip == null || _zalsavioLauncherButton == null || _zalsavioLauncherImage == null) return;
            // The strip shows only when a local player is found and the launcher is enabled.
            // Otherwise it is hidden and the rest is skipped.
            bool inWorld = CommandService.TryGetLocal(out _, out _);
            _controlStrip.SetActive(inWorld && Plugin.LauncherVisible.Value);
            if (!inWorld || !Plugin.LauncherVisible.Value) return;
            ZalsavioUiState zalsavio = ZalsavioStateService.State;
            // The Zalsavio button shows only when its state reports Supported.
            _zalsavioLauncherButton.SetActive(zalsavio.Supported);
            var colors = ThemeColors(ActiveTheme(RelicStateService.State));
            if (zalsavio.Active)
            {
                // The blend between the button color and the accent oscillates between 0.38 and
                // 0.58. It uses unscaled time, so time scaling does not freeze it, and its period
                // is about 2.5 s. Reduced motion holds it at 0.5.
                float pulse = Plugin.ReducedMotion.Value
                    ? 0.5f
                    : 0.48f + (0.10f * Mathf.Sin(Time.unscaledTime * 2.5f));
                _zalsavioLauncherImage.color = Color.Lerp(colors.Item11, colors.Item3, pulse);
                if (_zalsavioLauncherGlow != null)
                {
                    // While active, the glow uses the accent color at 0.82 alpha with a (2, −2)
                    // offset. The inactive branch clears both values.
                    _zalsavioLauncherGlow.effectColor = new Color(colors.Item3.r, colors.Item3.g, colors.Item3.b, 0.82f);
                    _zalsavioLauncherGlow.effectDistance = new Vector2(2f, -2f);
                }
            }
            else
            {
                _zalsavioLauncherImage.color = colors.Item11;
                if (_zalsavioLauncherGlow != null)
                {
                    _zalsavioLauncherGlow.effectColor = Color.clear;
                    _zalsavioLauncherGlow.effectDistance = Vector2.zero;
                }
            }
        }

        [HideFromIl2Cpp]
        private void UpdateHudDrag()
        {
            // Disabling the HUD, or a missing panel or grip, also cancels any drag in progress.
            if (_hudPanel == null || _hudGrip == null || !Plugin.HudEnabled.Value) { _draggingHud = false; return; }
            bool down = Input.GetMouseButton(0);
            Vector2 pointer = Input.mousePosition;
            if (!_draggingHud && Input.GetMouseButtonDown(0) && IsPointerInside(_hudGrip))
            {
                _draggingHud = true;
                _lastHudPointer = pointer;
            }
            if (_draggingHud && down)
            {
                Vector2 delta = pointer - _lastHudPointer;
                _lastHudPointer = pointer;
                // Convert physical-pixel mouse deltas into canvas units to avoid cumulative drift.
                delta = new Vector2(delta.x * 1920f / Math.Max(1, Screen.width), delta.y * 1080f / Math.Max(1, Screen.height));
                RectTransform rt = _hudPanel.GetComponent<RectTransform>();
                // The scale is clamped to the same 0.7–1.4 range the buttons use, so the bounds
                // use the panel's visible size.
                float visualScale = Mathf.Clamp(Plugin.HudScale.Value, 0.7f, 1.4f);
                float panelHeight = rt.sizeDelta.y;
                Vector2 next = rt.anchoredPosition + delta;
                // The left edge stays at least 8 units in, and the right edge of the scaled panel
                // stays on the 1920-wide canvas. Math.Max keeps the upper bound from falling below
                // 8 when the scaled panel is wider than the canvas.
                next.x = Mathf.Clamp(next.x, 8f, Math.Max(8f, 1920f - (HudWidth * visualScale)));
                // The top stays 8 units below the canvas top. The bottom bound uses the panel's
                // current height times scale, so a taller panel must sit higher.
                next.y = Mathf.Clamp(next.y, -1072f + (panelHeight * visualScale), -8f);
                rt.anchoredPosition = next;
                Plugin.HudX.Value = next.x;
                Plugin.HudY.Value = next.y;
            }
            if (_draggingHud && !down) _draggingHud = false;
        }
    }
}
