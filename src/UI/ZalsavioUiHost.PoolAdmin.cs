/*
 * Builds the admin pages for faction unit pools and bosses, draws admin-only world overlays, and
 * provides shared widget and button-style helpers. Both admin pages read
 * ZalsavioStateService.State and put every button they create into _adminControls. Each button
 * either changes a view-local field (scope, page, selection) and rebuilds through SwitchAdmin, or
 * sends a ".zalsavio" command through SendAdmin. SwitchAdmin destroys the current controls before
 * Render, so each build starts from an empty list. UpdateRadius keeps LineRenderer rings and a
 * rectangle in step with state, and destroys them when hidden or when the player is not an admin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectM;
using UnityEngine;
using UnityEngine.UI;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Grimoire.Services;
using Grimoire.Models;
using Object = UnityEngine.Object;
using String = System.String;

namespace Grimoire.UI;

internal sealed partial class ZalsavioUiHost : MonoBehaviour
{
    /// <summary>
    /// Values such as scope, pool and enabled flags are captured at build time, so every callback
    /// acts on the state as it was drawn, not as it is when clicked.
    /// </summary>
    private void BuildPoolAdmin()
    {
        var s = ZalsavioStateService.State; var pools = FactionPools(s);
        // With no faction pools, only a REFRESH button is offered, which asks the server for the
        // pool list again.
        if (pools.Length == 0) { _adminControls.Add(Button(_window!.transform, "REFRESH", new(48,-520),new(128,34), () => SendAdmin("pools"))); return; }
        // Clamped because the number of pools can shrink between refreshes.
        _poolSelectionIndex = Math.Clamp(_poolSelectionIndex, 0, pools.Length - 1);
        var pool = pools[_poolSelectionIndex];
        // Non-elite units sort first (key 0), then Elite ones (key 1), each group by name.
        var units = pool.UnitEntries.OrderBy(x => x.Role == "Elite" ? 1 : 0).ThenBy(x => x.Name).ToArray();
        // Six units fit on a page, so 13 units give ceil(2.17) = 3 pages. An empty pool still
        // counts as one page, which keeps the clamp's upper bound from becoming -1.
        var pages = Math.Max(1, (int)Math.Ceiling(units.Length / 6.0)); _poolUnitPage = Math.Clamp(_poolUnitPage, 0, pages - 1);
        var scope = _poolScope; var abyss = scope == "abyss";
        // Changing scope clears the pending unit selection, because ON/OFF labels and the enable
        // command depend on the scope.
        foreach (var option in new[] { "portal", "abyss" }) { var btn = Button(_window!.transform, option.ToUpperInvariant() + " POOLS", new(option == "portal" ? 48 : 230, -326), new(174,32), () => { _poolScope = option; _pendingPoolRemoval = ""; SwitchAdmin("Pools"); }); if (scope == option) StyleButton(btn, ButtonStyle.Selected); _adminControls.Add(btn); }
        var poolEnabled = abyss ? pool.AbyssEnabled : pool.PortalEnabled;
        _adminControls.Add(Button(_window!.transform, (poolEnabled ? "DISABLE" : "ENABLE") + " THIS POOL", new(454,-326), new(196,32), () => SendAdmin($"poolcontext {scope} {(poolEnabled ? "disable" : "enable")} {pool.Id}")));
        var visible = units.Skip(_poolUnitPage * 6).Take(6).ToArray();
        // Selection is keyed as pool id plus ":" plus prefab GUID, and clicking the same unit
        // again clears it. Buttons form a two-column grid: i%2 picks the column and i/2 the row,
        // so i = 3 lands at x = 462, y = -432. Labels are cut to 45 characters.
        for (var i = 0; i < visible.Length; i++) { var u = visible[i]; var key = pool.Id + ":" + u.PrefabGuid; var unitEnabled = abyss ? u.AbyssEnabled : u.PortalEnabled; var label = $"{(unitEnabled ? "ON" : "OFF")} • {u.Name} • {u.PrefabGuid}"; if (label.Length > 45) label = label.Substring(0, 45); var btn = Button(_window!.transform, label, new(48 + (i % 2) * 414, -394 - (i / 2) * 38), new(404,32), () => { _pendingPoolRemoval = _pendingPoolRemoval == key ? "" : key; SwitchAdmin("Pools"); }); if (_pendingPoolRemoval == key) StyleButton(btn, ButtonStyle.Selected); _adminControls.Add(btn); }
        // The selection is looked up in the whole unit list, not just the visible page. A key from
        // another pool never matches because the prefix includes this pool's id.
        var pendingPrefix = pool.Id + ":"; var selected = units.FirstOrDefault(x => _pendingPoolRemoval == pendingPrefix + x.PrefabGuid); var selectedEnabled = selected != null && (abyss ? selected.AbyssEnabled : selected.PortalEnabled);
        var selectedLabel = selected == null ? "SELECT A UNIT ABOVE" : (selectedEnabled ? "DISABLE" : "ENABLE") + " SELECTED UNIT";
        // Moving to the next pool wraps to the first, and resets the page and selection because
        // both belong to the previous pool.
        _adminControls.Add(Button(_window.transform, $"POOL {_poolSelectionIndex+1}/{pools.Length} • NEXT", new(48,-516),new(210,34), () => { _poolSelectionIndex = (_poolSelectionIndex + 1) % pools.Length; _poolUnitPage = 0; _pendingPoolRemoval = ""; SwitchAdmin("Pools"); }));
        // Adding pages before the modulo wraps page 0 back to the last page instead of giving -1.
        _adminControls.Add(Button(_window!.transform, "PREV PAGE", new(268,-516),new(112,34), () => { _poolUnitPage = (_poolUnitPage - 1 + pages) % pages; _pendingPoolRemoval = ""; SwitchAdmin("Pools"); }));
        _adminControls.Add(Button(_window!.transform, "NEXT PAGE", new(390,-516),new(112,34), () => { _poolUnitPage = (_poolUnitPage + 1) % pages; _pendingPoolRemoval = ""; SwitchAdmin("Pools"); }));
        _adminControls.Add(Button(_window.transform, "REFRESH", new(512,-516),new(104,34), () => SendAdmin("pools"))); 
        // Does nothing while no unit is selected. The command carries the current scope and the
        // opposite of the unit's enabled flag.
        _adminControls.Add(Button(_window!.transform, selectedLabel, new(626,-516),new(220,34), () => { if (selected != null) { SendAdmin($"unitcontext {scope} {(selectedEnabled ? "disable" : "enable")} {pool.Id} {selected.PrefabGuid}"); } }));
        // Sends a removal without a scope. The selection is cleared, but the view is not rebuilt
        // here, so the highlight stays until the next render.
        _adminControls.Add(Button(_window!.transform, "REMOVE SELECTED FROM BOTH", new(626,-556),new(220,30), () => { if (selected != null) { SendAdmin($"poolremove {pool.Id} {selected.PrefabGuid}"); _pendingPoolRemoval = ""; } }));
    }
    /// <summary>
    /// With an empty catalog, the page index is left unchanged and a prompt to refresh is shown.
    /// The eligible count uses the Selectable flags, which are separate from the Enabled flags
    /// shown on the buttons.
    /// </summary>
    private string BossAdminText(ZalsavioUiState s)
    {
        var bosses = s.AdminBosses.OrderBy(x => x.Name).ToArray();
        if (bosses.Length == 0) return "<color=#ffca72><b>BOSS SELECTION POOL</b></color>\n\nNo catalog received. Press REFRESH.";
        var abyss = _bossScope == "abyss";
        // Eight bosses per page, so the highest page index is (n-1)/8. For 17 bosses that is 2,
        // and the displayed count (n+7)/8 is 3.
        _bossPage = Math.Clamp(_bossPage, 0, Math.Max(0, (bosses.Length - 1) / 8));
        return $"<color=#ffca72><b>{(abyss ? "ABYSS" : "PORTAL")} BOSS POOL</b></color>\nPage {_bossPage + 1}/{Math.Max(1,(bosses.Length+7)/8)} • {bosses.Count(x => abyss ? x.AbyssSelectable : x.Selectable)} currently eligible / {bosses.Length} cataloged\n\nEnable or disable a boss for this mode only.\n<color=#9990aa>Safety and arena checks still apply. Existing encounters are unaffected.</color>";
    }
    private void BuildBossAdmin()
    {
        var bosses = ZalsavioStateService.State.AdminBosses.OrderBy(x => x.Name).ToArray(); var pages=Math.Max(1,(bosses.Length+7)/8);_bossPage=Math.Clamp(_bossPage,0,pages-1);
        var scope = _bossScope; var abyss = scope == "abyss";
        foreach (var option in new[] { "portal", "abyss" }) { var btn = Button(_window!.transform, option.ToUpperInvariant() + " BOSSES", new(option == "portal" ? 48 : 230, -326), new(174,32), () => { _bossScope = option; _bossPage = 0; SwitchAdmin("Bosses"); }); if (scope == option) StyleButton(btn, ButtonStyle.Selected); _adminControls.Add(btn); }
        var visible = bosses.Skip(_bossPage * 8).Take(8).ToArray();
        // Same two-column grid as the pool units, starting lower at y = -426. Each button sends
        // the opposite of the boss's current enabled flag for the captured scope.
        for (var i=0;i<visible.Length;i++){ var boss=visible[i]; var enabled = abyss ? boss.AbyssEnabled : boss.PortalEnabled; _adminControls.Add(Button(_window!.transform,(enabled?"DISABLE • ":"ENABLE • ")+boss.Name,new(48+(i%2)*414,-426-(i/2)*38),new(404,32),()=>SendAdmin($"bosscontext {scope} {(enabled ? "disable" : "enable")} {boss.Guid}")));}
        _adminControls.Add(Button(_window!.transform,"PREVIOUS",new(48,-592),new(120,34),()=>{_bossPage=(_bossPage-1+pages)%pages;SwitchAdmin("Bosses");}));
        _adminControls.Add(Button(_window!.transform,"NEXT",new(176,-592),new(120,34),()=>{_bossPage=(_bossPage+1)%pages;SwitchAdmin("Bosses");}));
        _adminControls.Add(Button(_window!.transform,"REFRESH",new(304,-592),new(120,34),()=>SendAdmin("bosses")));
    }
    /// <summary>
    /// Returns the known faction pools that exist, in the fixed order listed. If none of them
    /// exist, it falls back to every pool whose id starts with "auto_" (case-insensitive), ordered
    /// by name. The result may be empty.
    /// </summary>
    private static ZalsavioPoolUiState[] FactionPools(ZalsavioUiState s) => new[] {"auto_bandit","auto_militia","auto_gloomrot","auto_cursed","auto_undead","auto_churchoflight","auto_legion","auto_blackfang"}.Select(id => s.Pools.TryGetValue(id, out var p) ? p : null).Where(p => p != null).Cast<ZalsavioPoolUiState>().ToArray() is { Length: > 0 } x ? x : [.. s.Pools.Values.Where(x => x.Id.StartsWith("auto_", StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.Name)];
    /// <summary>
    /// Also clamps the shared pool index as a side effect, and returns null when there are no
    /// pools.
    /// </summary>
    private ZalsavioPoolUiState? SelectedPool(ZalsavioUiState s) { var p=FactionPools(s); if(p.Length==0) return null; _poolSelectionIndex=Math.Clamp(_poolSelectionIndex,0,p.Length-1); return p[_poolSelectionIndex]; }
    /// <summary>
    /// Clears the admin input and site fields as well as the controls, so the new view starts
    /// without leftover input.
    /// </summary>
    private void SwitchAdmin(string view){foreach(var c in _adminControls) if(c!=null) Destroy(c);_adminControls.Clear();_adminInput=_siteId=_siteArgs=null;_adminView=view;Render();}
    /// <summary>
    /// Only deactivates the controls: the list keeps them, so a later SwitchAdmin or window open
    /// can still destroy them.
    /// </summary>
    private void HideAdminControls(){foreach(var c in _adminControls) if(c!=null) c.SetActive(false);}
    /// <summary>
    /// Non-admin clients never send anything. A leading ".zalsavio" is stripped (9 characters) so
    /// callers may pass the arguments either with or without the prefix, and the prefix is never
    /// doubled.
    /// </summary>
    private static void SendAdmin(string args){ if (!ZalsavioStateService.State.IsAdmin||string.IsNullOrWhiteSpace(args)) return; args = args.Trim(); if (args.StartsWith(".zalsavio", StringComparison.OrdinalIgnoreCase)) args = args[9..].Trim(); CommandService.Send(".zalsavio " + args); }

    /// <summary>
    /// Does nothing before the window exists. Opening clears every dynamic button set, announces
    /// the client to the server when commands are ready, and renders. Closing is left to
    /// CloseWindow.
    /// </summary>
    internal void ToggleWindow()
    {
        if (_window == null) return;
        var open = !_window.activeSelf;
        if (open) { _window.SetActive(true); RemoveRewardButtons(); RemoveTeleportButtons(); RemoveAbyssButtons(); RemoveLeaderboardButtons(); foreach (var c in _adminControls) if (c!=null) Destroy(c);_adminControls.Clear();if(CommandService.Ready) CommandService.Send(".zalsavio clienthello 4"); Render(); }
        else CloseWindow();
        Plugin.LogSource.LogInfo($"Zalsavio window {(open ? "opened" : "closed")}.");
    }


    private void UpdateRadius()
    {
        var s = ZalsavioStateService.State;
        // The ring is created lazily, and then only repositioned on each call.
        if (!s.RadiusVisible || !s.IsAdmin) { if (_radiusRing != null) { Destroy(_radiusRing); _radiusRing = null; } }
        else { if (_radiusRing == null) _radiusRing = CreateWorldRing("Zalsavio.Admin.SiteRadius", 0.18f, new Color(0.72f, 0.18f, 1f, 0.9f)); SetWorldRing(_radiusRing, s.RadiusCenter, s.RadiusMeters, 0.2f); }
        if (!s.AbyssArenaOverlayVisible || !s.IsAdmin) { if (_abyssBounds != null) { Destroy(_abyssBounds); _abyssBounds = null; } }
        else { if (_abyssBounds == null) _abyssBounds = CreateWorldRectangle("Zalsavio.Admin.AbyssBounds", 0.22f, new Color(0.15f, 0.82f, 1f, 0.96f)); SetWorldRectangle(_abyssBounds, s.AbyssArenaCenter, s.AbyssHalfX, s.AbyssHalfZ, s.AbyssRotationY, 0.25f); }
        // Rings whose ids are gone from state are destroyed. ToArray copies the keys first so the
        // dictionary can be edited inside the loop. This removal runs before the admin check.
        foreach (var id in _spawnExclusionRings.Keys.Where(id => !s.SpawnExclusions.ContainsKey(id)).ToArray()) { if (_spawnExclusionRings[id] != null) Destroy(_spawnExclusionRings[id]); _spawnExclusionRings.Remove(id); }
        if (!s.IsAdmin) return;
        foreach (var item in s.SpawnExclusions) {
            // Recreated when missing or when the stored object was destroyed, since a destroyed
            // Unity object compares equal to null.
            if (!_spawnExclusionRings.TryGetValue(item.Key, out var go) || go == null) { go = CreateWorldRing("Zalsavio.Admin.SpawnExclusion." + item.Key, 0.24f, new Color(1f, 0.18f, 0.12f, 0.95f)); _spawnExclusionRings[item.Key] = go; }
            // Item1 of the value is used as the centre and Item2 as the radius.
            SetWorldRing(go, item.Value.Item1, item.Value.Item2, 0.24f);
        }
    }
    /// <summary>
    /// A single material is created on first use and shared by every overlay.
    /// </summary>
    private Material AdminOverlayMaterial() => _adminOverlayMaterial ??= new Material(Shader.Find("Sprites/Default")!);
    private GameObject CreateWorldRing(string name, float width, Color color) {
        // DontDestroyOnLoad keeps the overlay across scene loads. The 64 points form a closed loop
        // because loop is set.
        var go = new GameObject(name); DontDestroyOnLoad(go); var r = go.AddComponent<LineRenderer>(); r.loop = true; r.useWorldSpace = true; r.positionCount = 64; r.widthMultiplier = width; r.startColor = r.endColor = color; r.sharedMaterial = AdminOverlayMaterial(); return go;
    }
    private static void SetWorldRing(GameObject go, Vector3 center, float radius, float height) {
        // Points are spaced 2π/64 apart in the XZ plane and raised by height. For example, i = 16
        // gives a = π/2 and an offset of (0, height, radius).
        var r = go.GetComponent<LineRenderer>(); for (var i=0;i<64;i++){var a=i*Mathf.PI*2f/64f; r.SetPosition(i, center+new Vector3(Mathf.Cos(a)*radius,height,Mathf.Sin(a)*radius));}
    }
    private GameObject CreateWorldRectangle(string name,float width,Color color){var go=new GameObject(name);DontDestroyOnLoad(go);var r=go.AddComponent<LineRenderer>();r.loop=true;r.useWorldSpace=true;r.positionCount=4;r.widthMultiplier=width;r.startColor=r.endColor=color;r.sharedMaterial=AdminOverlayMaterial();return go;}
    /// <summary>
    /// Corners are built around the origin, rotated by rotationY degrees about the Y axis, then
    /// moved to the centre and lifted. The looping renderer closes the fourth side.
    /// </summary>
    private static void SetWorldRectangle(GameObject go,Vector3 center,float halfX,float halfZ,float rotationY,float height){var r=go.GetComponent<LineRenderer>();var rotation=Quaternion.Euler(0,rotationY,0);var corners=new[]{new Vector3(-halfX,0,-halfZ),new Vector3(halfX,0,-halfZ),new Vector3(halfX,0,halfZ),new Vector3(-halfX,0,halfZ)};for(var i=0;i<4;++i)r.SetPosition(i,center+rotation*corners[i]+Vector3.up*height);}

    private static string MutationsText(ZalsavioUiState s)
    {
        // Lists only mutations of the given category whose status is Enabled (both compared
        // case-insensitively), separated by blank lines.
        string Section(string category,string title) => "<color=#ffca72><b>"+title+"</b></color>\n\n"+string.Join("\n\n", s.Mutations.Where(x=>x.Category.Equals(category,StringComparison.OrdinalIgnoreCase)&&x.Status.Equals("Enabled",StringComparison.OrdinalIgnoreCase)).Select(x=>"<b>"+x.Name.ToUpperInvariant()+"</b>  <color=#9effb0>ENABLED</color> — "+x.Description));
        return "<color=#9990aa>Elites can have up to two mutations. Bosses can have up to two, or three in Tier 4 portals and Abyss Depth 25+. Stat-only mutations apply at spawn.</color>\n\n" + Section("Active", "ACTIVE MUTATIONS");
    }
    /// <summary>
    /// Pivot follows the anchor, so both sit at the centre unless an anchor is passed.
    /// </summary>
    private static GameObject Box(Transform parent,string name,Vector2 pos,Vector2 size,Color color, Vector2? anchor = null){var go=new GameObject(name);go.transform.SetParent(parent,false);var rt=go.AddComponent<RectTransform>();rt.anchorMin=rt.anchorMax=anchor ?? new Vector2(.5f,.5f);rt.pivot=anchor ?? new Vector2(.5f,.5f);rt.anchoredPosition=pos;rt.sizeDelta=size;go.AddComponent<Image>().color=color;return go;}
    /// <summary>
    /// Stretches the text to fill its parent exactly, using zero offsets on full anchors.
    /// </summary>
    private static Text Txt(Transform parent,string value,int size,TextAnchor align){var go=new GameObject("Text");go.transform.SetParent(parent,false);var rt=go.AddComponent<RectTransform>();var t=go.AddComponent<Text>();t.font=Resources.GetBuiltinResource<Font>("Arial.ttf");t.text=value;t.fontSize=size;t.alignment=align;t.color=Color.white;t.supportRichText=true;rt.anchorMin=Vector2.zero;rt.anchorMax=Vector2.one;rt.offsetMin=rt.offsetMax=Vector2.zero;return t;}
    /// <summary>
    /// Re-anchors the stretched text to the parent's top-left corner, so pos is measured from
    /// there.
    /// </summary>
    private static Text TxtAt(Transform p,string value,Vector2 pos,Vector2 size,int fs,TextAnchor a=TextAnchor.MiddleLeft, Color? color=null){var t=Txt(p,value,fs,a);t.text=value;t.color=color??Color.white;var rt=t.rectTransform;rt.anchorMax=rt.anchorMin=new Vector2(0,1);rt.pivot=new Vector2(0,1);rt.anchoredPosition=pos;rt.sizeDelta=size;return t;}

    /// <summary>
    /// Checks run in order, so Danger wins over later matches. "PREV PAGE" becomes Quiet, while
    /// "REFRESH" and "REMOVE SELECTED FROM BOTH" fall through to Secondary.
    /// </summary>
    private static ButtonStyle ButtonKind(string label)
    {
        var value = label.ToUpperInvariant();
        if (value.Contains("LEAVE") || value.Contains("DELETE") || value.Contains("STOP SELECTED") || value.Contains("CLEAN SELECTED")) return ButtonStyle.Danger;
        if (value.Contains("ENTER") || value.Contains("TELEPORT TO") || value.Contains("CONFIRM") || value.Contains("CLAIM") || value.StartsWith("READY:") || value == "USE KEY" || value == "UNLOCK AURA") return ButtonStyle.Primary;
        if (value.Contains("PREV") || value.Contains("NEXT") || value.Contains("BACK") || value == "CANCEL" || value == "STAY" || value == "×" || value.Contains('◀') || value.Contains('▶')) return ButtonStyle.Quiet;
        return ButtonStyle.Secondary;
    }
}
