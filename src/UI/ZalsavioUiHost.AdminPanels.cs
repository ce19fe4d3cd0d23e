/*
 * Builds the admin panel pages for combat inspection, armory aura tooling, diagnostics, the manual
 * check suite and spawn site authoring, and keeps the selection indexes those pages cycle through.
 * Each page builder fills parallel label and action (or command) arrays and places buttons in a
 * fixed column grid, adding every control to _adminControls. Most actions either send a text
 * command through SendAdmin or call ZalsavioWeaponAuraService and then Render. Selection helpers
 * clamp or wrap stored indexes against live collections in ZalsavioStateService.State. After
 * changing an index they call SwitchAdmin so the page is rebuilt with the new selection.
 */
using System;
using System.Linq;
using Grimoire.Models;
using Grimoire.Services;
using UnityEngine;
using UnityEngine.UI;

namespace Grimoire.UI;

internal sealed partial class ZalsavioUiHost : MonoBehaviour
{
    void NextPortal()
    {
        var count = ZalsavioStateService.State.AdminPortals.Count;
        // Wraps to the first portal after the last one. With no portals the index is left alone,
        // and the current view is still rebuilt.
        if (count > 0) _adminPortalIndex = (_adminPortalIndex + 1) % count;
        SwitchAdmin(_adminView);
    }

    void BuildCombatAdmin()
    {
        var siteId = SelectedSiteId();
        // Labels and commands are paired by position. Eight entries in the six-column grid give
        // two rows. The site id is fixed into the strings when the page is built, not when a
        // button is clicked.
        string[] labels = ["INSPECT NORMAL","INSPECT ELITE","INSPECT BOSS","NEXT TARGET","END INSPECTION","MUTATION AUDIT","HAZARD STATUS","ANCHOR STATUS"];
        string[] commands = [$"inspectspawn normal {siteId}",$"inspectspawn elite {siteId}",$"inspectspawn boss {siteId}","inspectnext","inspectend","mutationaudit","hazardstatus","anchor status"];
        BuildActionGrid(labels, commands);
    }

    void BuildArmoryAdmin()
    {
        // When a window exists, the release layout is built instead and nothing below runs.
        if (_window != null) { BuildReleaseArmoryAdmin(); return; }
        string[] grantLabels = ["GRANT ALL AURAS","GREATsWORD AURA","REAPER AURA","PISTOLS AURA","LONGBOW AURA","SPEAR AURA"];
        string[] grantCommands = ["auragrant all true","auragrant VoidforgedGreatsword true","auragrant VoidforgedReaper true","auragrant VoidforgedPistols true","auragrant VoidforgedLongbow true","auragrant VoidforgedSpear true"];
        for (var i = 0; i < grantLabels.Length; i++)
        {
            // Copying into a per-iteration local makes each lambda capture its own command rather
            // than the shared loop variable i.
            var command = grantCommands[i];
            // All six grant buttons sit in one row, 138 apart. The last one starts at x = 48 +
            // 5*138 = 738.
            _adminControls.Add(Button(_window.transform, grantLabels[i], new Vector2(48 + i*138,-520), new(128,34), () => SendAdmin(command)));
        }
        // Unarmed Void Glow is the class appearance exception, so it keeps its dedicated
        // anatomy workbench instead of sharing weapon-audit controls meant for swords.
        if (ZalsavioWeaponAuraService.IsUnarmedActive)
        {
            // These 33 labels must stay in the same order and count as the 33 entries of
            // glovesActions, because the loop pairs them by index.
            string[] glovesLabels = ["SHOW ANCHORS","SKELETON AUDIT","REBIND GAUNTLETS","BASE ON/OFF","OUTLINE ON/OFF","SHOW ALL",
                "BRACER .25","BRACER .30","BRACER .35","BRACER .40","BRACER .45","BRACER .50",
                "OUTLINE .003","OUTLINE .005","OUTLINE .007","OUTLINE .010",
                "HAND SCALE -","HAND SCALE +","PALM ONLY","FINGERS ONLY","THUMB ONLY","KNUCKLE ONLY","CUFF ONLY","BRACER ONLY",
                "FINGER WIDTH +","FINGER WIDTH -","FINGER LENGTH +","FINGER LENGTH -",
                "SHOW ARMOR ONLY","SHOW OUTLINE ONLY","SHOW BOTH","CERTIFY GAUNTLET","RESET GAUNTLET"];
            Action[] glovesActions =
            [
                () => { ZalsavioWeaponAuraService.ToggleUnarmedFistCenters(); Render(); },
                () => { ZalsavioWeaponAuraService.AuditUnarmedHands(); Render(); },
                () => { ZalsavioWeaponAuraService.RebindGauntlets(); Render(); },
                () => { ZalsavioWeaponAuraService.ToggleGauntletBase(); Render(); },
                () => { ZalsavioWeaponAuraService.ToggleGauntletOutline(); Render(); },
                () => { ZalsavioWeaponAuraService.SetGauntletView("ALL"); Render(); },
                () => { ZalsavioWeaponAuraService.SetBracerFraction(.25f); Render(); },
                () => { ZalsavioWeaponAuraService.SetBracerFraction(.30f); Render(); },
                () => { ZalsavioWeaponAuraService.SetBracerFraction(.35f); Render(); },
                () => { ZalsavioWeaponAuraService.SetBracerFraction(.40f); Render(); },
                () => { ZalsavioWeaponAuraService.SetBracerFraction(.45f); Render(); },
                () => { ZalsavioWeaponAuraService.SetBracerFraction(.50f); Render(); },
                () => { ZalsavioWeaponAuraService.SetGauntletExpansion(.003f); Render(); },
                () => { ZalsavioWeaponAuraService.SetGauntletExpansion(.005f); Render(); },
                () => { ZalsavioWeaponAuraService.SetGauntletExpansion(.007f); Render(); },
                () => { ZalsavioWeaponAuraService.SetGauntletExpansion(.010f); Render(); },
                () => { ZalsavioWeaponAuraService.AdjustGauntletHandScale(-.05f); Render(); },
                () => { ZalsavioWeaponAuraService.AdjustGauntletHandScale(.05f); Render(); },
                () => { ZalsavioWeaponAuraService.SetGauntletView("PALM"); Render(); },
                () => { ZalsavioWeaponAuraService.SetGauntletView("FINGERS"); Render(); },
                () => { ZalsavioWeaponAuraService.SetGauntletView("THUMB"); Render(); },
                () => { ZalsavioWeaponAuraService.SetGauntletView("KNUCKLE"); Render(); },
                () => { ZalsavioWeaponAuraService.SetGauntletView("CUFF"); Render(); },
                () => { ZalsavioWeaponAuraService.SetGauntletView("BRACER"); Render(); },
                () => { ZalsavioWeaponAuraService.AdjustFingerWidth(.005f); Render(); },
                () => { ZalsavioWeaponAuraService.AdjustFingerWidth(-.005f); Render(); },
                () => { ZalsavioWeaponAuraService.AdjustFingerLength(.05f); Render(); },
                () => { ZalsavioWeaponAuraService.AdjustFingerLength(-.05f); Render(); },
                () => { ZalsavioWeaponAuraService.SetGauntletLayers(true,false); Render(); },
                () => { ZalsavioWeaponAuraService.SetGauntletLayers(false,true); Render(); },
                () => { ZalsavioWeaponAuraService.SetGauntletLayers(true,true); Render(); },
                () => { ZalsavioWeaponAuraService.CertifyGauntlets(); Render(); },
                () => { ZalsavioWeaponAuraService.ResetUnarmedDefaults(); Render(); }
            ];
            // Six columns with 31-unit row steps and 28-unit-high buttons. Index 32 lands in
            // column 2, row 5, at (324, -675).
            for (var i = 0; i < glovesLabels.Length; i++)
            {
                int column = i % 6, row = i / 6; var action = glovesActions[i];
                _adminControls.Add(Button(_window.transform, glovesLabels[i], new(48 + column * 138, -520 - row*31), new(128,28), action));
            }
            // Returning here keeps the weapon optic controls below from being added while unarmed
            // is active.
            return;
        }
        // Fifteen labels paired by index with fifteen opticActions. Both presets (.005 to .030)
        // are passed as strings to RenderTest.
        string[] opticLabels = ["SURFACE ON/OFF","OUTLINE ON/OFF","PROOF OVERLAY","EXPANSION .005","EXPANSION .010","EXPANSION .015","EXPANSION .020","EXPANSION .025","EXPANSION .030","CERTIFY PROFILE","CLEAR CERT","GEOMETRY AUDIT","LONGBOW DEEP AUDIT","CLASS SUPPORT",
            "UNARMED HAND AUDIT"];
        Action[] opticActions =
        [
            () => { ZalsavioWeaponAuraService.ToggleAdminSurface(); Render(); },
            () => { ZalsavioWeaponAuraService.ToggleAdminOutline(); Render(); },
            () => { ZalsavioGlowOverlay.RenderTest("PROOF"); Render(); },
            () => { ZalsavioGlowOverlay.RenderTest(".005"); Render(); },
            () => { ZalsavioGlowOverlay.RenderTest(".010"); Render(); },
            () => { ZalsavioGlowOverlay.RenderTest(".015"); Render(); },
            () => { ZalsavioGlowOverlay.RenderTest(".020"); Render(); },
            () => { ZalsavioGlowOverlay.RenderTest(".025"); Render(); },
            () => { ZalsavioGlowOverlay.RenderTest(".030"); Render(); },
            () => { ZalsavioWeaponAuraService.CertifyCurrent(); Render(); },
            () => { ZalsavioWeaponAuraService.ClearCurrentCertification(); Render(); },
            () => { ZalsavioWeaponAuraService.AuditCurrentGeometry(); Render(); },
            () => { ZalsavioWeaponAuraService.AuditCurrentGeometry(true); Render(); },
            () => { ZalsavioWeaponAuraService.LogClassSupportSummary(); Render(); },
            () => { ZalsavioWeaponAuraService.AuditUnarmedHands(); Render(); }
        ];
        for (var i = 0; i < opticLabels.Length; i++)
        {
            // Five columns starting at y = -558, which places them under the single grant row at
            // -520. Index 14 is column 4, row 2, at (600, -634).
            int column = i % 5, row = i / 5; var action = opticActions[i];
            _adminControls.Add(Button(_window.transform, opticLabels[i], new(48 + column * 138, -558 - row*38), new(128,34), action));
        }
    }

    void BuildReleaseArmoryAdmin()
    {
        // Eighteen labels matched by index to eighteen actions. The last label is computed at
        // build time: it reads CONFIRM CLEAR only while a clear is pending for the currently
        // selected class.
        string[] labels = ["NEXT TEST CLASS","GRANT ALL TEST AURAS","REMOVE ALL TEST AURAS","VOID PURPLE","RED","BLUE","YELLOW","PINK","GREEN","WHITE","RESTORE COLOR","SURFACE","OUTLINE","GEOMETRY AUDIT","GAUNTLET AUDIT","CERTIFY","CLEAR CERT",_pendingLegacyAuraClass == AdminAuraClass() ? $"CONFIRM CLEAR {AdminAuraClass().ToUpperInvariant()}" : "CLEAR OLD TEST CLASS"];
        Action[] actions =
        [
            () => { var count = WeaponAuraProfile.All.Count; if (count > 0) _armoryClassIndex = (_armoryClassIndex + 1) % count; _pendingLegacyAuraClass = ""; SwitchAdmin("Armory"); },
            () => SendAdmin("auratestgrantall"),
            () => SendAdmin("auratestremoveall"),
            () => { ZalsavioWeaponAuraService.EndColorPreview(); SendAdmin($"auratestcolor {AdminAuraClass()} VoidPurple"); },
            () => { ZalsavioWeaponAuraService.EndColorPreview(); SendAdmin($"auratestcolor {AdminAuraClass()} Red"); },
            () => { ZalsavioWeaponAuraService.EndColorPreview(); SendAdmin($"auratestcolor {AdminAuraClass()} Blue"); },
            () => { ZalsavioWeaponAuraService.EndColorPreview(); SendAdmin($"auratestcolor {AdminAuraClass()} Yellow"); },
            () => { ZalsavioWeaponAuraService.EndColorPreview(); SendAdmin($"auratestcolor {AdminAuraClass()} Pink"); },
            () => { ZalsavioWeaponAuraService.EndColorPreview(); SendAdmin($"auratestcolor {AdminAuraClass()} Green"); },
            () => { ZalsavioWeaponAuraService.EndColorPreview(); SendAdmin($"auratestcolor {AdminAuraClass()} White"); },
            () => { ZalsavioWeaponAuraService.EndColorPreview(); SendAdmin($"auratestrestore {AdminAuraClass()}"); },
            () => { ZalsavioWeaponAuraService.ToggleAdminSurface(); Render(); },
            () => { ZalsavioWeaponAuraService.ToggleAdminOutline(); Render(); },
            () => { ZalsavioWeaponAuraService.AuditCurrentGeometry(); Render(); },
            () => { ZalsavioWeaponAuraService.AuditUnarmedHands(); Render(); },
            // Overlay certification and normal per-class profile certification are deliberately
            // different targets. Gauntlets certify overlay; every weapon class certifies its
            // selected weapon type through this single Armory control.
            () => { if (ZalsavioWeaponAuraService.IsUnarmedActive) ZalsavioWeaponAuraService.CertifyGauntlets(); else ZalsavioWeaponAuraService.CertifyCurrent(); Render(); },
            () => { ZalsavioWeaponAuraService.ClearCurrentCertification(); Render(); },
            () => { var target=AdminAuraClass(); if(_pendingLegacyAuraClass==target){_pendingLegacyAuraClass="";SendAdmin($"auratestremoveold {target}");}else{_pendingLegacyAuraClass=target;SwitchAdmin("Armory");} }
        ];
        // Four wider columns, 207 apart. Index 17 is column 1, row 4, at (255, -634).
        for (var i = 0; i < labels.Length; i++) { _adminControls.Add(Button(_window.transform, labels[i], new(48 + (i % 4) * 207, -482 - (i / 4) * 38), new(197, 32), actions[i])); }
    }

    string AdminAuraClass()
    {
        // Follows the enumeration order of WeaponAuraProfile.All.Keys. An empty set gives "".
        var classes = WeaponAuraProfile.All.Keys.ToArray();
        // The stored index is clamped only for this read and is not written back. For example,
        // index 7 with five classes reads classes[4].
        return classes.Length == 0 ? "" : classes[Math.Clamp(_armoryClassIndex, 0, classes.Length - 1)];
    }

    string AdminAuraId()
    {
        var cls = AdminAuraClass();
        // Picks the first appearance whose WeaponClass matches the selected class, ignoring case.
        // It returns "" when no class is selected or no appearance matches.
        return ZalsavioStateService.State.WeaponAppearances.Values.FirstOrDefault(x => x.WeaponClass.Equals(cls, StringComparison.OrdinalIgnoreCase))?.Id ?? "";
    }

    void BuildDiagnosticsAdmin()
    {
        string[] labels = ["HEALTH REFRESH","NEXT FAILURE","PORTAL SUMMARY","OWNERSHIP","CLEANUP AUDIT","GLOBAL CAPS","NEXT SNAPSHOT","REPRODUCE"];
        // Eight actions share the six-column grid, giving two rows. Portal ids are read through
        // SelectedPortal at click time.
        Action[] actions =
        [
            () => SendAdmin("health"),
            NextFailure,
            () => SendAdmin($"diagnostics {SelectedPortal()}"),
            () => SendAdmin($"entities {SelectedPortal()}"),
            () => SendAdmin($"cleanupaudit {SelectedPortal()}"),
            () => SendAdmin("caps"),
            NextSnapshot,
            ReproduceSnapshot
        ];
        BuildActionGrid(labels, actions);
    }

    void InspectFailure()
    {
        var portalId = ZalsavioStateService.State.DiagnosticPortalId;
        if (!string.IsNullOrWhiteSpace(portalId))
        {
            // Maps the portal id onto the position of that key in the sorted portal keys. A blank
            // or unknown id leaves _adminPortalIndex as it was, but Diagnostics is still shown.
            var portals = ZalsavioStateService.State.AdminPortals.Keys.OrderBy(x => x).ToArray();
            var index = Array.FindIndex(portals, x => x.Equals(portalId, StringComparison.OrdinalIgnoreCase));
            if (index >= 0) _adminPortalIndex = index;
        }
        SwitchAdmin("Diagnostics");
    }

    void NextFailure()
    {
        var count = ZalsavioStateService.State.DiagnosticFailures.Count;
        // Wraps through the failure list. With no failures the index stays as it was and the page
        // is only refreshed.
        if (count > 0) _failureIndex = (_failureIndex + 1) % count;
        SwitchAdmin("Diagnostics");
    }

    void SelectFailurePortal()
    {
        // Failure entries are '|'-separated, and the fourth field is taken as the portal id. A
        // shorter entry yields "". With no failures the method returns without switching views,
        // unlike InspectFailure.
        var failures = ZalsavioStateService.State.DiagnosticFailures; if (failures.Count==0) return; var parts=failures[Math.Clamp(_failureIndex,0,failures.Count-1)].Split('|'); var id=parts.ElementAtOrDefault(3)??"";
        // Uses the same sorted-key lookup as InspectFailure to turn the failure's portal id into
        // _adminPortalIndex.
        var portals=ZalsavioStateService.State.AdminPortals.Keys.OrderBy(x=>x).ToArray(); var index=Array.FindIndex(portals,x=>x.Equals(id,StringComparison.OrdinalIgnoreCase)); if(index>=0)_adminPortalIndex=index; SwitchAdmin("Diagnostics");
    }

    void NextSnapshot()
    {
        var snapshots = ZalsavioStateService.State.DiagnosticSnapshots;
        if (snapshots.Count > 0) _snapshotIndex = (_snapshotIndex + 1) % snapshots.Count;
        SwitchAdmin("Diagnostics");
    }

    string CurrentSnapshotId()
    {
        var snapshots = ZalsavioStateService.State.DiagnosticSnapshots;
        if (snapshots.Count == 0) return "";
        // The id is the first '|'-separated field of the clamped current snapshot.
        return snapshots[Math.Clamp(_snapshotIndex, 0, snapshots.Count - 1)].Split('|')[0];
    }

    void InspectSnapshot()
    {
        var id = CurrentSnapshotId();
        // An empty id, meaning there are no snapshots, sends nothing. ReproduceSnapshot follows
        // the same rule.
        if (id.Length > 0) SendAdmin($"snapshot inspect {id}");
    }

    void ReproduceSnapshot()
    {
        var id = CurrentSnapshotId();
        if (id.Length > 0) SendAdmin($"reproduce {id}");
    }

    /// <summary>
    /// The modulus 4 must match the four entries of the cats arrays below. The check index resets
    /// because each category holds a different number of checks.
    /// </summary>
    void NextManualCategory() { _manualCategoryIndex = (_manualCategoryIndex + 1) % 4; _manualCheckIndex = 0; SwitchAdmin("Suite"); }
    void NextManualCheck()
    {
        string[] cats = ["PortalVisual", "Nameplate", "WeaponAura", "Multiplayer"];
        var cat = cats[_manualCategoryIndex];
        // Only checks whose text starts with the category name followed by a dot, ignoring case,
        // count toward that category.
        var count = ZalsavioStateService.State.ManualChecks.Count(x => x.StartsWith(cat + ".", StringComparison.OrdinalIgnoreCase));
        if (count > 0) _manualCheckIndex = (_manualCheckIndex + 1) % count;
        SwitchAdmin("Suite");
    }

    string CurrentManualId()
    {
        string[] cats = ["PortalVisual", "Nameplate", "WeaponAura", "Multiplayer"];
        var checks = ZalsavioStateService.State.ManualChecks.Where(x => x.StartsWith(cats[_manualCategoryIndex] + ".", StringComparison.OrdinalIgnoreCase)).ToArray();
        // Same category filter as NextManualCheck. The clamped entry's first '|' field is the
        // check id, and "" is returned when the category is empty.
        return checks.Length == 0 ? "" : checks[Math.Clamp(_manualCheckIndex, 0, checks.Length - 1)].Split('|')[0];
    }

    void SetManual(string status)
    {
        var id = CurrentManualId();
        // With no current check, no command is sent.
        if (id.Length > 0) SendAdmin($"manual set {id} {status} ui_confirmed");
    }

    // Action buttons share one admin panel grid, keeping diagnostics and
    // portal authoring controls consistent without duplicating layout code.
    void BuildActionGrid(string[] labels, string[] commands)
    {
        for (var i = 0; i < labels.Length; i++)
        {
            // Copied to a local so that each button's lambda sends its own command. Rows step by
            // 42 with 34-unit-high buttons.
            var command = commands[i];
            _adminControls.Add(Button(_window.transform, labels[i], new Vector2(48 + (i % 6) * 138, -520 - (i / 6) * 42), new(128, 34), () => SendAdmin(command)));
        }
    }

    void BuildActionGrid(string[] labels, Action[] actions)
    {
        for (var i = 0; i < labels.Length; i++)
        {
            // Each action is taken by its index at build time. Actions must be at least
            // as many as labels.
            _adminControls.Add(Button(_window.transform, labels[i], new Vector2(48 + (i % 6) * 138, -520 - (i / 6) * 42), new(128, 34), actions[i]));
        }
    }

    void BuildSiteAdmin()
    {
        var state = ZalsavioStateService.State;
        // The radius and block labels reflect the state flags when the page is built, so they only
        // change when the page is rebuilt.
        string[] labels = ["CAPTURE SPOT","NEXT SITE",state.RadiusVisible?"HIDE RADIUS":"SHOW RADIUS","RADIUS -5M","RADIUS +5M","BLOCK HERE 2M","BLOCK HERE 5M",state.SpawnExclusionsVisible?"HIDE BLOCKS":"SHOW BLOCKS","SET ARRIVAL","CLEAR ARRIVAL","TEST ARRIVAL","RUN SAFETY TEST","CONFIRM ARENA","APPROVE + LIVE","OPEN BREACH","STOP TEST","CLEAR BLOCKS"];
        Action[] actions =
        [
            CaptureSiteFocus,NextSite,ToggleCurrentRadius,() => AdjustSelectedRadius(-5),() => AdjustSelectedRadius(5),
            () => PrepareExclusion(2),() => PrepareExclusion(5),ToggleSpawnExclusions,
            () => SendAdmin($"sitesetarrival {SelectedSiteId()}"),() => SendAdmin($"sitesetarrival {SelectedSiteId()} clear"),() => SendAdmin($"sitearrivaltest {SelectedSiteId()}"),() => SendAdmin($"sitecertify {SelectedSiteId()}"),() => SendAdmin($"siteconfirmarena {SelectedSiteId()}"),() => SendAdmin($"siteapprove {SelectedSiteId()}"),() => SendAdmin($"siteopenbreach {SelectedSiteId()}"),() => SendAdmin("sitecertabort"),
            () => SendAdmin("excludeclear")
        ];
        // Seventeen labels and seventeen actions, paired by index in six columns, giving three
        // rows.
        for (var i = 0; i < labels.Length; i++) { _adminControls.Add(Button(_window.transform, labels[i], new Vector2(48 + (i % 6) * 138, -520 - (i / 6) * 42), new(128, 34), actions[i])); }
    }

    string SelectedSiteId()
    {
        var state = ZalsavioStateService.State;
        // While focus following is on, a focused id that exists in Sites overrides the cycled
        // selection.
        if (_followSiteFocus && !string.IsNullOrWhiteSpace(state.FocusedSiteId) && state.Sites.ContainsKey(state.FocusedSiteId)) return state.FocusedSiteId;
        // Sites in Draft or Testing sort first, then everything is ordered by Id, so sites still
        // being authored come up before others.
        var sites = state.Sites.Values.OrderBy(x => x.Status is "Draft" or "Testing" ? 0 : 1).ThenBy(x => x.Id).ToArray();
        if (sites.Length == 0) return "";
        // The clamped index is written back. For example, index 5 with three sites becomes 2 and
        // stays there.
        _siteSelectionIndex = Math.Clamp(_siteSelectionIndex, 0, sites.Length - 1);
        return sites[_siteSelectionIndex].Id;
    }

    ZalsavioSiteUiState SelectedSiteState()
    {
        var id = SelectedSiteId();
        return id.Length > 0 && ZalsavioStateService.State.Sites.TryGetValue(id, out var site) ? site : null;
    }

    void NextSite()
    {
        // Turns off focus following; otherwise SelectedSiteId would keep returning the focused
        // site and cycling would have no visible effect.
        _followSiteFocus = false;
        var count = ZalsavioStateService.State.Sites.Count;
        // Wraps against Sites.Count, which is the same length as the sorted array in
        // SelectedSiteId.
        if (count > 0) _siteSelectionIndex = (_siteSelectionIndex + 1) % count;
        SwitchAdmin("SpawnSites");
    }

    // These authoring controls must act on the selected placement, not the
    // physical player.
    void AdjustSelectedRadius(float delta)
    {
        var site = SelectedSiteState(); if (site is null) return;
        // The radius is kept between 10 and 80 metres. For example, 78 + 5 gives 80. At 80, a
        // further +5 still gives 80, and the change check below stops without sending anything.
        var radius = Mathf.Clamp(site.Radius + delta, 10f, 80f);
        if (Mathf.Abs(radius - site.Radius) < .01f) return;
        // Updates the local radius first, then sends it rounded to whole metres, then requests the
        // site list again.
        site.Radius = radius; SendAdmin($"sitesetradius {site.Id} {radius:0}"); SendAdmin("sites");
    }

    void AdjustRadius(float delta)
    {
        // Reads the site id from the text field rather than the selection. An empty or unknown id
        // does nothing.
        var id = _siteId?.text.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(id) || !ZalsavioStateService.State.Sites.TryGetValue(id, out var site)) return;
        // The local radius is not updated here and no unchanged-value check is made, so clicking
        // at a clamp bound sends the same value again.
        SendAdmin($"sitesetradius {id} {Mathf.Clamp(site.Radius + delta, 10f, 80f):0}");
    }
}
