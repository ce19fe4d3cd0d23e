/*
 * Builds the admin pages of a Unity UI window for faction unit pools and boss pools, keeps
 * admin-only world overlays in step with shared state, and supplies small UI widget factories. The
 * Build methods read ZalsavioStateService.State and create buttons whose handlers either change
 * selection fields and redraw through SwitchAdmin, or send a ".zalsavio" chat command through
 * SendAdmin. Every created control goes into _adminControls so SwitchAdmin and ToggleWindow can
 * destroy it before the next draw. Selection fields such as _poolSelectionIndex, _poolUnitPage and
 * _bossPage outlive each rebuild and are clamped on every build because the state's lists can
 * shrink between refreshes.
 */
using System;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using Grimoire.Models;
using UnityEngine.Events;
using Grimoire.Services;
using harmony = HarmonyLib;
using BepInEx.Configuration;
using System.Linq;

namespace Grimoire.UI
{
    internal sealed partial class ZalsavioUiHost : MonoBehaviour
    {
        /// <summary>
        /// Lays out the pool page: scope tabs, a pool toggle, a two-column grid of up to six units
        /// and a row of navigation and action buttons. Clicking a unit row only marks it in
        /// _pendingPoolRemoval; commands are sent by the action buttons.
        /// </summary>
        private void BuildPoolAdmin()
        {
            var state = ZalsavioStateService.State;
            var pools = FactionPools(state);
            if (pools.Length == 0)
            {
                // With no faction pools the page offers only REFRESH, which asks for the pool list
                // again.
                _adminControls.Add(Button(_window.transform, "REFRESH", new Vector2(48, -520), new Vector2(128, 34), () => SendAdmin("pools")));
                return;
            }
            // Pulls a stale index back into range, e.g. index 5 with 3 pools becomes 2;
            // pools.Length is at least 1 here, so the upper bound is never negative.
            _poolSelectionIndex = Math.Clamp(_poolSelectionIndex, 0, pools.Length - 1);
            var pool = pools[_poolSelectionIndex];
            // Units with Role "Elite" get key 1 and sort after all others, then by name inside
            // each group.
            var units = pool.UnitEntries.OrderBy(x => x.Role == "Elite" ? 1 : 0).ThenBy(x => x.Name).ToArray();
            const int pageSize = 6;
            // For example, 13 units give ceil(13/6) = 3 pages; 0 units still give 1 page, so the
            // clamp range stays valid.
            int pages = Math.Max(1, (int)Math.Ceiling(units.Length / (double)pageSize));
            _poolUnitPage = Math.Clamp(_poolUnitPage, 0, pages - 1);
            bool abyss = _poolScope == "abyss";
            // The handlers capture this local, so they send the scope that was on screen when the
            // page was built.
            string scope = _poolScope;
            foreach (var option in new[] { "portal", "abyss" })
            {
                // Changing scope clears any selected unit before rebuilding.
                var tab = Button(_window.transform, option.ToUpperInvariant() + " POOLS", new Vector2(option == "portal" ? 48 : 230, -326), new Vector2(174, 32), () => { _poolScope = option; _pendingPoolRemoval = string.Empty; SwitchAdmin("Pools"); });
                // Only the current scope's tab is styled, but both tabs are added to the tracked
                // controls.
                if (scope == option) StyleButton(tab, ButtonStyle.Selected); _adminControls.Add(tab);
            }
            bool poolEnabled = abyss ? pool.AbyssEnabled : pool.PortalEnabled;
            // Label and command both follow poolEnabled, so the button sends the opposite of the
            // shown state, e.g. an enabled portal pool sends "poolcontext portal disable <id>".
            _adminControls.Add(Button(_window.transform, (poolEnabled ? "DISABLE" : "ENABLE") + " THIS POOL", new Vector2(454, -326), new Vector2(196, 32), () => SendAdmin($"poolcontext {scope} {(poolEnabled ? "disable" : "enable")} {pool.Id}")));
            var visible = units.Skip(_poolUnitPage * pageSize).Take(pageSize).ToArray();
            for (int i = 0; i < visible.Length; i++)
            {
                // The key joins pool id and prefab guid, so a selection made in another pool never
                // matches a row here.
                var unit = visible[i]; string key = pool.Id + ":" + unit.PrefabGuid; bool en = abyss ? unit.AbyssEnabled : unit.PortalEnabled;
                // Labels longer than 45 characters are cut to fit the 404-wide button.
                string label = (en ? "ON" : "OFF") + " • " + unit.Name + " • " + unit.PrefabGuid; if (label.Length > 45) label = label.Substring(0, 45);
                // i % 2 picks the column (x 48 or 462) and i / 2 the row, 38 apart; e.g. i = 3
                // sits at (462, -432). Clicking the selected row again clears the selection.
                var row = Button(_window.transform, label, new Vector2(48 + (i % 2) * 414, -394 - (i / 2) * 38), new Vector2(404, 32), () => { _pendingPoolRemoval = _pendingPoolRemoval == key ? string.Empty : key; SwitchAdmin("Pools"); });
                if (_pendingPoolRemoval == key) StyleButton(row, ButtonStyle.Selected); _adminControls.Add(row);
            }
            string pendingPrefix = pool.Id + ":";
            // Searches every unit of the pool, not only the visible page, and yields null when
            // nothing is selected.
            var selected = units.FirstOrDefault(x => _pendingPoolRemoval == pendingPrefix + x.PrefabGuid);
            bool selectedEnabled = selected != null && (abyss ? selected.AbyssEnabled : selected.PortalEnabled);
            string selectedLabel = selected == null ? "SELECT A UNIT ABOVE" : (selectedEnabled ? "DISABLE" : "ENABLE") + " SELECTED UNIT";
            // Wraps to the first pool after the last and resets both page and selection, since
            // they belong to the old pool.
            _adminControls.Add(Button(_window.transform, $"POOL {_poolSelectionIndex + 1}/{pools.Length} • NEXT", new Vector2(48, -516), new Vector2(210, 34), () => { _poolSelectionIndex = (_poolSelectionIndex + 1) % pools.Length; _poolUnitPage = 0; _pendingPoolRemoval = string.Empty; SwitchAdmin("Pools"); }));
            // Adding pages before the modulo makes page 0 wrap to the last page instead of going
            // negative.
            _adminControls.Add(Button(_window.transform, "PREV PAGE", new Vector2(268, -516), new Vector2(112, 34), () => { _poolUnitPage = (_poolUnitPage - 1 + pages) % pages; _pendingPoolRemoval = string.Empty; SwitchAdmin("Pools"); }));
            _adminControls.Add(Button(_window.transform, "NEXT PAGE", new Vector2(390, -516), new Vector2(112, 34), () => { _poolUnitPage = (_poolUnitPage + 1) % pages; _pendingPoolRemoval = string.Empty; SwitchAdmin("Pools"); }));
            _adminControls.Add(Button(_window.transform, "REFRESH", new Vector2(512, -516), new Vector2(104, 34), () => SendAdmin("pools")));
            // Does nothing without a selection; the enable or disable choice is fixed when the
            // page is built.
            _adminControls.Add(Button(_window.transform, selectedLabel, new Vector2(626, -516), new Vector2(220, 34), () => { if (selected != null) SendAdmin($"unitcontext {scope} {(selectedEnabled ? "disable" : "enable")} {pool.Id} {selected.PrefabGuid}"); }));
            // The remove command carries no scope, matching the label's "FROM BOTH"; the local
            // selection is cleared after sending.
            _adminControls.Add(Button(_window.transform, "REMOVE SELECTED FROM BOTH", new Vector2(626, -556), new Vector2(220, 30), () => { if (selected != null) { SendAdmin($"poolremove {pool.Id} {selected.PrefabGuid}"); _pendingPoolRemoval = string.Empty; } }));
        }
        /// <summary>
        /// Builds the header text for the boss page. With 17 bosses the last page index is (17 - 1)
        /// / 8 = 2 and the page count (17 + 7) / 8 = 3, the same paging BuildBossAdmin uses. The
        /// eligible count reads Selectable or AbyssSelectable, not the enabled flags the buttons
        /// show.
        /// </summary>
        private string BossAdminText(ZalsavioUiState s)
        {
            var ordered = s.AdminBosses.OrderBy(x => x.Name).ToArray();
            if (ordered.Length == 0) return "<color=#ffca72><b>BOSS SELECTION POOL</b></color>\n\nNo catalog received. Press REFRESH.";
            bool abyss = _bossScope == "abyss";
            // Writes the clamped page back to _bossPage as a side effect of producing text.
            _bossPage = Math.Clamp(_bossPage, 0, Math.Max(0, (ordered.Length - 1) / 8));
            return $"<color=#ffca72><b>{(abyss ? "ABYSS" : "PORTAL")} BOSS POOL</b></color>\nPage {_bossPage + 1}/{Math.Max(1, (ordered.Length + 7) / 8)} • {ordered.Count(x => abyss ? x.AbyssSelectable : x.Selectable)} currently eligible / {ordered.Length} cataloged\n\nEnable or disable a boss for this mode only.\n<color=#9990aa>Safety and arena checks still apply. Existing encounters are unaffected.</color>";
        }
        /// <summary>
        /// Draws boss pages of eight sorted by name, with scope tabs and wrap-around navigation.
        /// </summary>
        private void BuildBossAdmin()
        {
            var ordered = ZalsavioStateService.State.AdminBosses.OrderBy(x => x.Name).ToArray();
            // With no bosses there is still one page, so the clamp range stays valid.
            int pages = Math.Max(1, (ordered.Length + 7) / 8); _bossPage = Math.Clamp(_bossPage, 0, pages - 1);
            string scope = _bossScope; bool abyss = scope == "abyss";
            foreach (var option in new[] { "portal", "abyss" })
            {
                // Switching scope returns to the first page.
                var tab = Button(_window.transform, option.ToUpperInvariant() + " BOSSES", new Vector2(option == "portal" ? 48 : 230, -326), new Vector2(174, 32), () => { _bossScope = option; _bossPage = 0; SwitchAdmin("Bosses"); });
                if (scope == option) StyleButton(tab, ButtonStyle.Selected); _adminControls.Add(tab);
            }
            var visible = ordered.Skip(_bossPage * 8).Take(8).ToArray();
            for (int i = 0; i < visible.Length; i++)
            {
                var boss = visible[i];
                bool enabled = abyss ? boss.AbyssEnabled : boss.PortalEnabled;
                // Each button names the action it will send, the opposite of the boss's current
                // state in this scope.
                _adminControls.Add(Button(_window.transform, (enabled ? "DISABLE • " : "ENABLE • ") + boss.Name, new Vector2(48 + (i % 2) * 414, -426 - (i / 2) * 38), new Vector2(404, 32), () => SendAdmin($"bosscontext {scope} {(enabled ? "disable" : "enable")} {boss.Guid}")));
            }
            // The same wrap-around as the pool pages: PREVIOUS on the first page goes to the last.
            _adminControls.Add(Button(_window.transform, "PREVIOUS", new Vector2(48, -592), new Vector2(120, 34), () => { _bossPage = (_bossPage - 1 + pages) % pages; SwitchAdmin("Bosses"); }));
            _adminControls.Add(Button(_window.transform, "NEXT", new Vector2(176, -592), new Vector2(120, 34), () => { _bossPage = (_bossPage + 1) % pages; SwitchAdmin("Bosses"); }));
            _adminControls.Add(Button(_window.transform, "REFRESH", new Vector2(304, -592), new Vector2(120, 34), () => SendAdmin("bosses")));
        }

        /// <summary>
        /// Returns the listed faction ids in this fixed order, skipping ids the state lacks. Only
        /// when none of them exist does it fall back to every pool whose id starts with "auto_"
        /// (ignoring case), sorted by name.
        /// </summary>
        private static ZalsavioPoolUiState[] FactionPools(ZalsavioUiState s)
        {
            var ordered = new[] { "auto_bandit", "auto_militia", "auto_gloomrot", "auto_cursed", "auto_undead", "auto_churchoflight", "auto_legion", "auto_blackfang" }
                .Select(id => s.Pools.TryGetValue(id, out var p) ? p : null).Where(p => p != null).ToArray();
            return ordered.Length > 0 ? ordered : s.Pools.Values.Where(x => x.Id.StartsWith("auto_", System.StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.Name).ToArray();
        }
        /// <summary>
        /// Clamps and stores the pool index in the same way as BuildPoolAdmin; returns null when
        /// there are no faction pools.
        /// </summary>
        private ZalsavioPoolUiState SelectedPool(ZalsavioUiState s)
        {
            var pools = FactionPools(s); if (pools.Length == 0) return null;
            _poolSelectionIndex = Math.Clamp(_poolSelectionIndex, 0, pools.Length - 1);
            return pools[_poolSelectionIndex];
        }
        /// <summary>
        /// Destroys and forgets every tracked control, clears the admin input and site fields,
        /// stores the new view and re-renders; selection-changing handlers all go through here.
        /// </summary>
        private void SwitchAdmin(string view) { foreach (var c in _adminControls) if (c != null) Destroy(c); _adminControls.Clear(); _adminInput = _siteId = _siteArgs = null; _adminView = view; Render(); }
        /// <summary>
        /// Only hides the controls; they stay in the list so a later SwitchAdmin can still destroy
        /// them.
        /// </summary>
        private void HideAdminControls() { foreach (var c in _adminControls) if (c != null) c.SetActive(false); }

        private static void SendAdmin(string args)
        {
            // Commands from non-admins and blank commands are dropped silently. A leading
            // ".zalsavio" (9 characters) is stripped, so callers may pass the command with or
            // without the prefix.
            if (!ZalsavioStateService.State.IsAdmin || string.IsNullOrWhiteSpace(args)) return;
            args = args.Trim(); if (args.StartsWith(".zalsavio", System.StringComparison.OrdinalIgnoreCase)) args = args.Substring(9).Trim();
            // After trimming, the prefix is added back with exactly one space before the
            // arguments.
            CommandService.Send(".zalsavio " + args);
        }

        /// <summary>
        /// Opening clears the other transient button sets and the admin controls, sends the hello
        /// command only when CommandService is ready, then renders; closing goes to CloseWindow.
        /// Both paths are logged.
        /// </summary>
        internal void ToggleWindow()
        {
            if (_window == null) return;
            bool opening = !_window.activeSelf;
            if (opening)
            {
                _window.SetActive(true);
                RemoveRewardButtons();
                RemoveTeleportButtons(); RemoveAbyssButtons(); RemoveLeaderboardButtons();
                foreach (var control in _adminControls) if (control != null) Destroy(control); _adminControls.Clear();
                if (CommandService.Ready) CommandService.Send(".zalsavio clienthello 4");
                Render();
            }
            else CloseWindow();
            Plugin.LogSource.LogInfo($"Zalsavio window {(opening ? "opened" : "closed")}.");
        }

        /// <summary>
        /// Each overlay is created on first need, destroyed when hidden or when the user is not an
        /// admin, and repositioned on every call from current state.
        /// </summary>
        private void UpdateRadius()
        {
            var state = ZalsavioStateService.State;
            if (!state.RadiusVisible || !state.IsAdmin)
            { if (_radiusRing != null) { Destroy(_radiusRing); _radiusRing = null; } }
            else
            {
                if (_radiusRing == null) _radiusRing = CreateWorldRing("Zalsavio.Admin.SiteRadius", 0.18f, new Color(0.72f, 0.18f, 1f, 0.9f));
                SetWorldRing(_radiusRing, state.RadiusCenter, state.RadiusMeters, 0.2f);
            }
            if (!state.AbyssArenaOverlayVisible || !state.IsAdmin)
            { if (_abyssBounds != null) { Destroy(_abyssBounds); _abyssBounds = null; } }
            else
            {
                if (_abyssBounds == null) _abyssBounds = CreateWorldRectangle("Zalsavio.Admin.AbyssBounds", 0.22f, new Color(0.15f, 0.82f, 1f, 0.96f));
                SetWorldRectangle(_abyssBounds, state.AbyssArenaCenter, state.AbyssHalfX, state.AbyssHalfZ, state.AbyssRotationY, 0.25f);
            }

            // Keys are copied with ToArray first, because removing from the dictionary while
            // enumerating it would throw.
            foreach (int stale in _spawnExclusionRings.Keys.Where(k => !state.SpawnExclusions.ContainsKey(k)).ToArray())
            { if (_spawnExclusionRings[stale] != null) Destroy(_spawnExclusionRings[stale]); _spawnExclusionRings.Remove(stale); }
            if (!state.IsAdmin) return;
            foreach (var entry in state.SpawnExclusions)
            {
                // A ring is recreated when its key is missing or the stored object has been
                // destroyed, which Unity reports as null.
                if (!_spawnExclusionRings.TryGetValue(entry.Key, out var ring) || ring == null)
                    _spawnExclusionRings[entry.Key] = ring = CreateWorldRing("Zalsavio.Admin.SpawnExclusion." + entry.Key, 0.24f, new Color(1f, 0.18f, 0.12f, 0.95f));
                SetWorldRing(ring, entry.Value.Center, entry.Value.RadiusMeters, 0.24f);
            }
        }
        /// <summary>
        /// One material is created on first use and shared by every overlay renderer.
        /// </summary>
        private Material AdminOverlayMaterial() => _adminOverlayMaterial ?? (_adminOverlayMaterial = new Material(Shader.Find("Sprites/Default")));
        private GameObject CreateWorldRing(string name, float width, Color color)
        {
            // DontDestroyOnLoad keeps the ring across scene loads; 64 points with loop on close
            // the circle.
            var g = new GameObject(name); DontDestroyOnLoad(g); var lr = g.AddComponent<LineRenderer>(); lr.loop = true; lr.useWorldSpace = true; lr.positionCount = 64; lr.widthMultiplier = width; lr.startColor = lr.endColor = color; lr.sharedMaterial = AdminOverlayMaterial(); return g;
        }
        /// <summary>
        /// Point i sits at angle i * 2π / 64 around the center, raised by height; e.g. i = 16 gives
        /// π/2, an offset of radius along +z.
        /// </summary>
        private static void SetWorldRing(GameObject go, UnityEngine.Vector3 center, float radius, float height)
        { var lr = go.GetComponent<LineRenderer>(); for (int i = 0; i < 64; i++) { float a = i * UnityEngine.Mathf.PI * 2f / 64f; lr.SetPosition(i, center + new UnityEngine.Vector3(UnityEngine.Mathf.Cos(a) * radius, height, UnityEngine.Mathf.Sin(a) * radius)); } }
        private GameObject CreateWorldRectangle(string name, float width, Color color)
        {
            var g = new GameObject(name); DontDestroyOnLoad(g); var lr = g.AddComponent<LineRenderer>(); lr.loop = true; lr.useWorldSpace = true; lr.positionCount = 4; lr.widthMultiplier = width; lr.startColor = lr.endColor = color; lr.sharedMaterial = AdminOverlayMaterial(); return g;
        }
        /// <summary>
        /// Corners are built around the origin, rotated about Y by rotationY degrees, then moved to
        /// center and raised; they run around the perimeter, so the looped line draws a closed
        /// rectangle.
        /// </summary>
        private static void SetWorldRectangle(GameObject go, UnityEngine.Vector3 center, float halfX, float halfZ, float rotationY, float height)
        {
            var lr = go.GetComponent<LineRenderer>(); var rot = UnityEngine.Quaternion.Euler(0f, rotationY, 0f);
            UnityEngine.Vector3[] local = { new UnityEngine.Vector3(-halfX, 0f, -halfZ), new UnityEngine.Vector3(halfX, 0f, -halfZ), new UnityEngine.Vector3(halfX, 0f, halfZ), new UnityEngine.Vector3(-halfX, 0f, halfZ) };
            for (int i = 0; i < 4; i++) lr.SetPosition(i, center + rot * local[i] + UnityEngine.Vector3.up * height);
        }
        /// <summary>
        /// Lists only mutations whose category is "Active" and whose status is "Enabled" (ignoring
        /// case), separated by blank lines; with none, only the heading follows the note.
        /// </summary>
        private static string MutationsText(ZalsavioUiState s)
        { string Section(string category,string title)=>"<color=#ffca72><b>"+title+"</b></color>\n\n"+string.Join("\n\n",s.Mutations.Where(x=>x.Category.Equals(category,StringComparison.OrdinalIgnoreCase)&&x.Status.Equals("Enabled",StringComparison.OrdinalIgnoreCase)).Select(x=>"<b>"+x.Name.ToUpperInvariant()+"</b>  <color=#9effb0>ENABLED</color> — "+x.Description)); return "<color=#9990aa>Elites can have up to two mutations. Bosses can have up to two, or three in Tier 4 portals and Abyss Depth 25+. Stat-only mutations apply at spawn.</color>\n\n"+Section("Active","ACTIVE MUTATIONS"); }
        /// <summary>
        /// The optional anchor sets both anchor and pivot, defaulting to the parent's center.
        /// </summary>
        private static GameObject Box(Transform parent, string name, Vector2 pos, Vector2 size, Color color, Vector2? anchor = null)
        { var o = new GameObject(name); o.transform.SetParent(parent, false); var r = o.AddComponent<RectTransform>(); Vector2 a = anchor ?? new Vector2(0.5f, 0.5f); r.anchorMin = r.anchorMax = a; r.pivot = anchor ?? new Vector2(0.5f, 0.5f); r.anchoredPosition = pos; r.sizeDelta = size; o.AddComponent<Image>().color = color; return o; }
        /// <summary>
        /// The text stretches over its whole parent with zero offsets.
        /// </summary>
        private static Text Txt(Transform parent,string value,int size,TextAnchor align)
        { var o=new GameObject("Text");o.transform.SetParent(parent,false);var r=o.AddComponent<RectTransform>();var t=o.AddComponent<Text>();t.font=Resources.GetBuiltinResource<Font>("Arial.ttf");t.text=value;t.fontSize=size;t.alignment=align;t.color=Color.white;t.supportRichText=true;r.anchorMin=Vector2.zero;r.anchorMax=Vector2.one;r.offsetMin=r.offsetMax=Vector2.zero;return t; }
        /// <summary>
        /// Re-anchors the stretched text to the parent's top-left corner, so pos and size describe
        /// a fixed box measured from that corner.
        /// </summary>
        private static Text TxtAt(Transform p,string value,Vector2 pos,Vector2 size,int fs,TextAnchor a,Color c)
        { var t=Txt(p,value,fs,a);t.text=value;t.color=c;var r=t.rectTransform;r.anchorMin=r.anchorMax=new Vector2(0,1);r.pivot=new Vector2(0,1);r.anchoredPosition=pos;r.sizeDelta=size;return t; }
        /// <summary>
        /// Checks run in order, so Danger words win over later ones: "NEXT PAGE" is Quiet, "DELETE
        /// NEXT" is Danger, and "REFRESH" falls through to Secondary.
        /// </summary>
        private static ButtonStyle ButtonKind(string label)
        {
            string v = label.ToUpperInvariant();
            if (v.Contains("LEAVE") || v.Contains("DELETE") || v.Contains("STOP SELECTED") || v.Contains("CLEAN SELECTED")) return ButtonStyle.Danger;
            if (v.Contains("ENTER") || v.Contains("TELEPORT TO") || v.Contains("CONFIRM") || v.Contains("CLAIM") || v.StartsWith("READY:") || v == "USE KEY" || v == "UNLOCK AURA") return ButtonStyle.Primary;
            if (v.Contains("PREV") || v.Contains("NEXT") || v.Contains("BACK") || v == "CANCEL" || v == "STAY" || v == "×" || v.Contains('◀') || v.Contains('▶')) return ButtonStyle.Quiet;
            return ButtonStyle.Secondary;
        }
    }
}
