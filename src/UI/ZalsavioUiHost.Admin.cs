/*
 * Builds the admin panels of the UI host. The text methods turn a ZalsavioUiState snapshot into
 * rich-text panel bodies, and the Build methods lay out button grids whose actions send admin
 * commands or switch views. EnsureAdminControls builds the navigation row and the current view's
 * grid only when _adminControls is empty, then activates every control in it. SelectedPortal and
 * SelectedMutation clamp stored indices against the sorted keys of ZalsavioStateService.State and
 * write the clamped value back. Cycling buttons change an index and then call SwitchAdmin, so
 * labels that show the current choice are rebuilt.
 */
using System;
using System.Linq;
using System.Text;
using Grimoire.Models; using Grimoire.Services;
using UnityEngine; using UnityEngine.UI;

namespace Grimoire.UI;

internal sealed partial class ZalsavioUiHost {
    /// <summary>
    /// Shows the inspection target's details only while InspectionActive is set; otherwise it shows
    /// a single placeholder line.
    /// </summary>
    private static string CombatAdminText(ZalsavioUiState s) {
        // A blank or whitespace presentation name is shown as "(no presentation name)" rather than
        // left empty.
        var target = s.InspectionActive
            ? $"<color=#d7b3ff><b>{s.InspectionClass}: {s.InspectionCanonicalName}</b></color>\nPrefabGUID: <color=#ffca72>{s.InspectionPrefabGuid}</color>   Entity: {s.InspectionEntity}\nDisplayed as: {(string.IsNullOrWhiteSpace(s.InspectionPresentationName)?"(no presentation name)":s.InspectionPresentationName)}\nPool: {s.InspectionPool}   Tier: {s.InspectionTier}\nSite: {s.InspectionSite}\n<color=#9990aa>{s.InspectionStatus}</color>"
            : "No inspection target is active.";
        return $"\n\n<color=#ffca72><b>COMBAT TESTING</b></color>\n\n<color=#d7b3ff><b>CURRENT INSPECTION TARGET</b></color>\n{target}\n\nHolds one rewardless target until NEXT or END. Stability, waves, hazards, rewards and history remain paused.";
    }
    /// <summary>
    /// Reads live status strings from the static aura services, so the panel shows their values at
    /// the moment it is built, next to the owned and selected appearance counts.
    /// </summary>
    private string ArmoryAdminText(ZalsavioUiState s) =>
        $"\n\n<color=#ffca72><b>WEAPON AURA CERTIFICATION</b></color>   Palette test: <color=#d7b3ff>{AdminAuraClass()}</color>\n<color=#d7b3ff>{ZalsavioWeaponAuraService.CertificationStatus}</color>\n\nOwned: {s.UnlockedWeaponAppearances.Count}   Selected classes: {s.SelectedWeaponAppearances.Count}\n<color=#d7b3ff>{ZalsavioWeaponAuraService.RenderStatus}</color>\n<color=#b89cff>{ZalsavioRemoteWeaponAuraService.Status}</color>\n<color=#9990aa>{ZalsavioWeaponAuraService.AuditSummary}</color>\n\nPrivate native materials and exact owned overlays only. Palette grants use authoritative per-class ownership.";
    /// <summary>
    /// SystemHealth is split only on " | " with its spaces, while the regression and failure texts
    /// replace every '|'. Each blank field shows its own placeholder, and each non-blank field
    /// first passes through Readable.
    /// </summary>
    private string HealthOverviewText(ZalsavioUiState s)=>$"\n\n<color=#ffca72><b>SYSTEM HEALTH</b></color>\n{(string.IsNullOrWhiteSpace(s.SystemHealth)?"Waiting for authoritative health sync...":Readable(s.SystemHealth).Replace(" | ","\n"))}\n\n<color=#d7b3ff><b>LAST REGRESSION</b></color>\n{(string.IsNullOrWhiteSpace(s.LastRegression)?"Never run":Readable(s.LastRegression).Replace('|','\n'))}\n\n<color=#d7b3ff><b>RECENT FAILURE</b></color>\n{(string.IsNullOrWhiteSpace(s.LastFailure)?"No structured failures recorded.":Readable(s.LastFailure).Replace('|','\n'))}";

    private string DiagnosticsAdminText(ZalsavioUiState s) {
        // The guard on Count keeps Math.Clamp from receiving a negative upper bound. Example: with
        // 3 failures and _failureIndex 5, entry 2 is shown, and a negative index shows entry 0.
        var selected=s.DiagnosticFailures.Count==0?"No failure selected.":s.DiagnosticFailures[Math.Clamp(_failureIndex,0,s.DiagnosticFailures.Count-1)].Replace('|','\n');
        // Snapshots use the same clamping as failures but a separate index, so the two selections
        // move independently.
        var snap=s.DiagnosticSnapshots.Count==0?"No snapshots.":s.DiagnosticSnapshots[Math.Clamp(_snapshotIndex,0,s.DiagnosticSnapshots.Count-1)].Replace('|','\n');
        return $"\n\n<color=#ffca72><b>DIAGNOSTICS — WHY IT FAILED</b></color>\n\n<color=#d7b3ff><b>CORRELATED FAILURE</b></color>\n{selected}\n\n<color=#d7b3ff><b>SNAPSHOT</b></color>\n{snap}\n\nCategories: General • Ownership • Cleanup • Caps • Director • Quarantine • Protocol • Snapshots • Regression Failures\n<color=#9990aa>Expected and actual values, correlation ID, snapshot and PortalId remain linked after cleanup.</color>";
    }
    /// <summary>
    /// The title is supplied by the caller, so one layout serves more than one heading.
    /// </summary>
    private string AdminConsoleText(ZalsavioUiState s, string title) {
        // If SelectedPortal's key is not in AdminPortals, p stays null and the fallback text below
        // is used.
        s.AdminPortals.TryGetValue(SelectedPortal(),out var p);
        // The id is cut to at most 8 characters. Example: a 36-character id shows its first 8, and
        // a 5-character id shows all 5. The warnings segment is added only when Warnings is not
        // blank.
        var portal=p==null?"No selected/active PortalId. Refresh after creating a test breach.":$"{p.Source} — {p.Id[..Math.Min(8,p.Id.Length)]}\n{p.Tier} • {p.Site} • {p.Pool}/{p.Theme}\nStability {p.Stability}% • {p.Phase} • population {p.Population}{(string.IsNullOrWhiteSpace(p.Warnings)?"":" • "+p.Warnings)}";
        // Only the first 7 lines of the decoded report are kept, so a long report cannot push the
        // panel past its space.
        var report=string.IsNullOrWhiteSpace(s.AdminConsoleReport)?"No report available.":string.Join("\n",Readable(s.AdminConsoleReport).Split('\n').Take(7));
        // The header line puts the Zalsavio version, the protocol and the game version side by
        // side.
        return $"\n\n<color=#ffca72><b>{title}</b></color>\nZalsavio {s.ZalsavioVersion} • Protocol {s.Protocol} • Game {s.AdminGameVersion}\n\n<color=#d7b3ff><b>ACTIVE PORTAL</b></color>\n{portal}\n\n<color=#d7b3ff><b>TEST STATE: {s.AdminConsoleState}</b></color>\n{report}";
    }
    /// <summary>
    /// Returns the input unchanged unless it starts with the fixed prefix and is at least 40
    /// characters long. It then tries a Base64 and UTF-8 decode, and keeps the decoded text only if
    /// it begins with "VOID", ignoring case. A malformed string that throws during decoding falls
    /// back to the original value.
    /// </summary>
    private static string Readable(string value) { if(string.IsNullOrWhiteSpace(value)||!value.StartsWith("Vk9J",StringComparison.Ordinal)||value.Length<40)return value; try{var d=Encoding.UTF8.GetString(Convert.FromBase64String(value));return d.StartsWith("VOID",StringComparison.OrdinalIgnoreCase)?d:value;}catch{return value;} }
    private string TestSuiteText(ZalsavioUiState s) {
        // The category index is clamped to 0–3, so an index that is out of range shows the first
        // or last category rather than throwing.
        var cats=new[]{"PortalVisual","Nameplate","WeaponAura","Multiplayer"}; var cat=cats[Math.Clamp(_manualCategoryIndex,0,cats.Length-1)];
        // Checks are matched by the prefix "Category." ignoring case. Example: "PortalVisual.Glow"
        // belongs to PortalVisual, but "PortalVisualGlow" matches nothing.
        var checks=s.ManualChecks.Where(x=>x.StartsWith(cat+".",StringComparison.OrdinalIgnoreCase)).ToArray();
        // The check index is clamped within the filtered list, so switching category keeps the
        // stored index valid even when the new category has fewer checks.
        var check=checks.Length==0?"Waiting for checklist sync...":checks[Math.Clamp(_manualCheckIndex,0,checks.Length-1)].Replace('|','\n');
        // Readable runs before the blank test, which still works because Readable returns null or
        // whitespace input unchanged. As in AdminConsoleText, only 7 lines are kept.
        var report=Readable(s.AdminConsoleReport);var firstFailure=string.IsNullOrWhiteSpace(report)?"No regression run yet.":string.Join("\n",report.Split('\n').Take(7));
        return $"\n\n<color=#ffca72><b>REGRESSION TEST SUITE — WHAT FAILED</b></color>\n{firstFailure}\n\n<color=#d7b3ff><b>MANUAL RUNTIME VALIDATION — {cat.ToUpperInvariant()}</b></color>\n{check}\n\nAutomated assertions and manual observations remain separate. PASS buttons record admin-confirmed current-build evidence only.";
    }
    private string SpawnSitesText(ZalsavioUiState s) {
        // The site comes from SelectedSiteState; a null result produces the capture instructions
        // instead of the details.
        var site=SelectedSiteState();
        // LIVE reads YES only when the site is both Enabled and Safe. The radius uses the format
        // "0", so 12.6 appears as 13m.
        var current=site==null?"No site selected. Stand where the portal belongs and press CAPTURE THIS SPOT.":$"<color=#d7b3ff><b>{site.Name}</b></color> [{site.Id}]\n{site.Region} • {site.Size}/{site.Radius:0}m • {site.Status} • LIVE={(site.Enabled&&site.Safe?"YES":"NO")} • ARRIVAL={(site.Arrival?"SET":"MISSING")} • BLOCKED AREAS={site.Exclusions}\nAutomated content: global pools, themes and compatible bosses";
        // Adds nothing when there is no certification status. The red Reason line is added only
        // when CertificationReason is not blank.
        var certPhase=string.IsNullOrWhiteSpace(s.CertificationStatus)?"":$"\nCertification {s.CertificationStatus.ToUpperInvariant()} {s.CertificationStepNumber}/{s.CertificationTotal}: {s.CertificationStep}{(string.IsNullOrWhiteSpace(s.CertificationReason)?"":"\n<color=#ff8d8d>Reason: "+s.CertificationReason+"</color>")}";
        return $"\n\n<color=#ffca72><b>PORTAL SITE SETUP — {s.SiteCount} SITES</b></color>\n\n{current}{certPhase}\n\n<b>1.</b> Stand at the portal center and CAPTURE THIS SPOT.\n<b>2.</b> SHOW RADIUS and confirm the physical arena is safe.\n<b>3.</b> RUN SAFETY TEST. Zalsavio automatically chooses the pool, theme and boss.\n<b>4.</b> APPROVE + LIVE.\n<b>5.</b> SUMMON HERE or let the scheduler use it.\n\n<color=#9990aa>You do not configure a region pool or boss. Region is only display metadata; encounter content is global and automatic.</color>";
    }
    private string PoolsText(ZalsavioUiState s) {
        // A missing pool returns early with a prompt to refresh, so the code after this line
        // always has a non-null pool.
        var p=SelectedPool(s); if(p==null)return "\n\n<color=#ffca72><b>FACTION POOL CATALOG</b></color>\n\nNo synchronized encounter pools are available. Press REFRESH.";
        // Units with any role other than "Elite" sort first (key 0), Elite units sort last (key
        // 1), and names order each group.
        var units=p.UnitEntries.OrderBy(x=>x.Role=="Elite"?1:0).ThenBy(x=>x.Name).ToArray();
        // Six units per page, with at least one page. Example: 13 units gives ceil(13/6) = 3
        // pages, 0 units gives 1 page, and a stored page of 5 is clamped to 2.
        var pageCount=Math.Max(1,(int)Math.Ceiling(units.Length/6.0));var page=Math.Clamp(_poolUnitPage,0,pageCount-1);
        // Only the exact, case-sensitive value "abyss" selects Abyss mode. Any other _poolScope
        // reads the Portal flags, for both the pool and the count of enabled units.
        var abyss=_poolScope=="abyss";var enabledScope=abyss?p.AbyssEnabled:p.PortalEnabled;var enabledUnits=units.Count(x=>abyss?x.AbyssEnabled:x.PortalEnabled);
        return $"\n\n<color=#ffca72><b>{(abyss?"ABYSS":"PORTAL")} FACTION POOLS</b></color>  <color=#9990aa>{FactionPools(s).Length} cataloged</color>\n\n<color=#d7b3ff><b>{p.Name}</b></color>  <color=#9990aa>{p.Id}</color>\n{(enabledScope?"<color=#9effb0>ENABLED</color>":"<color=#9990aa>DISABLED</color>")}  •  {enabledUnits}/{units.Length} units enabled  •  Tiers {p.Min}–{p.Max}\n\nChoose a unit to enable or disable it for this mode only.\n<color=#9990aa>Page {page+1}/{pageCount} • The other mode is unaffected. Permanent catalog removal is separate.</color>";
    }
    private void EnsureAdminControls() {
        // Views are compared case-sensitively. "Overview" and any unrecognised view fall through
        // to BuildCommandAdmin. Controls are built only while the list is empty, so the navigation
        // row and a view's buttons are created once per build.
        if(_adminControls.Count==0){BuildAdminNavigation();if(_adminView=="Abyss")BuildAbyssAdmin();else if(_adminView=="SpawnSites")BuildSiteAdmin();else if(_adminView=="Pools")BuildPoolAdmin();else if(_adminView=="Bosses")BuildBossAdmin();else if(_adminView=="Combat")BuildCombatAdmin();else if(_adminView=="Armory")BuildArmoryAdmin();else if(_adminView=="Diagnostics")BuildDiagnosticsAdmin();else if(_adminView=="Mutations")BuildMutationCertificationAdmin();else if(_adminView=="Director")BuildDirectorAdmin();else if(_adminView=="Stability")BuildStabilityAdmin();else if(_adminView=="Visuals")BuildVisualAdmin();else if(_adminView=="Suite")BuildSuiteAdmin();else BuildCommandAdmin();}
        // Null entries are skipped. On later calls, when the list is not empty, this step alone
        // reactivates the controls that already exist.
        foreach(var c in _adminControls)if(c!=null)c.SetActive(true);
    }
    private void BuildAdminNavigation() {
        // Labels pair by index with the views array below: "SITES" opens SpawnSites and "DIAG"
        // opens Diagnostics. The two arrays must change together and stay in the same order.
        var advanced=new[]{"OVERVIEW","ABYSS","DIRECTOR","STABILITY","COMBAT","MUTATIONS","VISUALS","SITES","POOLS","BOSSES","DIAG","← SIMPLE"};
        var views=new[]{"Overview","Abyss","Director","Stability","Combat","Mutations","Visuals","SpawnSites","Pools","Bosses","Diagnostics","Simple"};
        // Simple mode has four buttons. "Advanced" is not a real view: its button turns advanced
        // mode on and returns to Overview.
        var labels=_advancedAdmin?advanced:new[]{"START HERE","ABYSS","PORTAL SITES","ADVANCED"};var subset=_advancedAdmin?views:new[]{"Overview","Abyss","SpawnSites","Advanced"};
        // Advanced mode fits 12 buttons 65 wide at a stride of 69, so the last starts at x
        // 48+11·69 = 807. Simple mode places 4 buttons 202 wide at 208, ending at x 672.
        var width=_advancedAdmin?65f:202f;var stride=_advancedAdmin?69f:208f;
        // Each lambda captures its own copy of view. The "Advanced" and "Simple" buttons toggle
        // _advancedAdmin before switching to Overview, and the button for the current view gets
        // the Selected style.
        for(int i=0;i<labels.Length;i++){var view=subset[i];var b=Button(_window.transform,labels[i],new(48+i*stride,-132),new(width,30),()=>{if(view=="Advanced"){_advancedAdmin=true;SwitchAdmin("Overview");}else if(view=="Simple"){_advancedAdmin=false;SwitchAdmin("Overview");}else SwitchAdmin(view);});if(view.Equals(_adminView,StringComparison.OrdinalIgnoreCase))StyleButton(b,ButtonStyle.Selected);_adminControls.Add(b);}
    }
    /// <summary>
    /// Keys are sorted so the index is stable between calls, and the clamped index is stored back.
    /// With no portals it returns "active" without changing the index.
    /// </summary>
    private string SelectedPortal() {var ids=ZalsavioStateService.State.AdminPortals.Keys.OrderBy(x=>x).ToArray();if(ids.Length==0)return "active";_adminPortalIndex=Math.Clamp(_adminPortalIndex,0,ids.Length-1);return ids[_adminPortalIndex];}
    private void BuildCommandAdmin() {
        var labels=_advancedAdmin?new[]{"REFRESH","NEXT PORTAL","SNAPSHOT","VALIDATE","ENTITIES","POPULATION","STOP SELECTED","CLEAN SELECTED"}:new[]{"REFRESH STATUS","NEXT PORTAL","STOP SELECTED","CLEAN SELECTED"};
        // The actions line up by index with labels. SelectedPortal is called when a button is
        // clicked, so these commands follow the current selection without a rebuild.
        var actions=_advancedAdmin?new Action[]{MainRefresh,NextPortal,()=>SendAdmin("snapshot "+SelectedPortal()),()=>SendAdmin("validate "+SelectedPortal()),()=>SendAdmin("entities "+SelectedPortal()),()=>SendAdmin("population "+SelectedPortal()),()=>SendAdmin("stop "+SelectedPortal()),()=>SendAdmin("cleanup "+SelectedPortal())}:new Action[]{MainRefresh,NextPortal,()=>SendAdmin("stop "+SelectedPortal()),()=>SendAdmin("cleanup "+SelectedPortal())};
        BuildActionGrid(labels,actions);
    }
    private void BuildDirectorAdmin() {
        var labels=new[]{"DRY RUN","CATALOG STATUS","SITE CANDIDATES","BOSS AUDIT","QUARANTINE","POOL DETAILS","REFRESH"};
        // POOL DETAILS changes the view locally instead of sending a command.
        var actions=new Action[]{()=>SendAdmin("dryrun"),()=>SendAdmin("catalogstatus"),()=>SendAdmin("sitecandidates"),()=>SendAdmin("manifestaudit"),()=>SendAdmin("quarantinestatus"),()=>SwitchAdmin("Pools"),MainRefresh};
        BuildActionGrid(labels,actions);
    }
    /// <summary>
    /// Each mode row reads the tuple as (cleared, available through). Modes missing from
    /// AbyssProgress show "waiting for sync". The bounds show full sizes from the half-extents, for
    /// example a half-width of 7.5 is shown as 15.0.
    /// </summary>
    private static string AbyssAdminText(ZalsavioUiState s){var rows=string.Join("\n",new[]{"Solo","Duo","Trio","Quad"}.Select(m=>s.AbyssProgress.TryGetValue(m,out var p)?$"{m}: cleared {p.Item1}, available through {p.Item2}":m+": waiting for sync"));return $"\n\n<color=#ffca72><b>ABYSS ARENA SETUP</b></color>\n\nSelected arena: {(string.IsNullOrWhiteSpace(s.AbyssArenaId)?"none — press REGISTER HERE":s.AbyssArenaId)}   Floor: {s.AbyssFloorLevel}\nBounds: {s.AbyssHalfX*2:F1} × {s.AbyssHalfZ*2:F1}   Rotation: {s.AbyssRotationY:F1}°\nOverlay: {(s.AbyssArenaOverlayVisible?"VISIBLE":"HIDDEN")}   Bounds review: {(s.AbyssBoundsNeedReview?"REQUIRED":"CERTIFIED")}\n\n1. Register here, choose the floor, then capture opposite corners A and B.\n2. Set ENTRY and BOSS while standing at those locations.\n3. Show and review the boundary, then certify.\n<color=#9990aa>Ground floor is 0. Each native castle floor is five vertical units. Stacked arenas may overlap horizontally when their floor number and captured height agree.</color>\n\n<color=#d7b3ff><b>YOUR ABYSS PROGRESSION</b></color>\n{rows}\n\n{(string.IsNullOrWhiteSpace(s.AbyssCompletion)?"":"<color=#9effb0><b>LAST CLEAR</b></color>\n"+s.AbyssCompletion)}";}
    /// <summary>
    /// These go straight through CommandService with the ".abyss" prefix, not through SendAdmin.
    /// REGISTER HERE names the arena from the current UTC time in yyyyMMdd_HHmmss form.
    /// </summary>
    private void BuildAbyssAdmin(){var labels=new[]{"REGISTER HERE","LIST ARENAS","ARENA STATUS","FLOOR DOWN","FLOOR UP","CORNER A","CORNER B","SHOW BOUNDS","HIDE BOUNDS","SET ENTRY","SET BOSS","CERTIFY","TEST DEPTH 1","MY PROGRESS"};var actions=new Action[]{()=>CommandService.Send(".abyss arenaregister AbyssArena_"+DateTime.UtcNow.ToString("yyyyMMdd_HHmmss")),()=>CommandService.Send(".abyss arenalist"),()=>CommandService.Send(".abyss arenastatus"),()=>CommandService.Send(".abyss arenafloordown"),()=>CommandService.Send(".abyss arenafloorup"),()=>CommandService.Send(".abyss arenasetcornera"),()=>CommandService.Send(".abyss arenasetcornerb"),()=>CommandService.Send(".abyss arenashow"),()=>CommandService.Send(".abyss arenahide"),()=>CommandService.Send(".abyss arenasetentry"),()=>CommandService.Send(".abyss arenasetboss"),()=>CommandService.Send(".abyss arenacertify"),()=>CommandService.Send(".abyss arenatest 1"),()=>CommandService.Send(".abyss progressshow")};BuildActionGrid(labels,actions);}
    /// <summary>
    /// p is read once when the grid is built, so these buttons target that portal until the view is
    /// rebuilt. The stability step sends positive amounts (5, 10, 25) under the minus labels, and
    /// REFRESH sends only "adminconsole".
    /// </summary>
    private void BuildStabilityAdmin() { var p=SelectedPortal();var labels=new[]{"-5 STABILITY","-10 STABILITY","-25 STABILITY","THRESHOLDS","QUEUE NEXT","POPULATION","GLOBAL CAPS","REFRESH"};var actions=new Action[]{()=>SendAdmin("stabilitystep "+p+" 5"),()=>SendAdmin("stabilitystep "+p+" 10"),()=>SendAdmin("stabilitystep "+p+" 25"),()=>SendAdmin("stabilitythresholds "+p),()=>SendAdmin("escalationflush "+p),()=>SendAdmin("population "+p),()=>SendAdmin("caps"),()=>SendAdmin("adminconsole")};BuildActionGrid(labels,actions);}
    /// <summary>
    /// Each stability preset sends the matching percentage (100, 75, 50, 25, 0) for the portal
    /// captured when the grid was built. WEAPON AURAS switches to the Armory view.
    /// </summary>
    private void BuildVisualAdmin() { var p=SelectedPortal();var labels=new[]{"STABLE 100","UNSTABLE 75","CRITICAL 50","COLLAPSING 25","MANIFEST 0","SUCCESS CLOSE","FAILURE CLOSE","RESET LIVE","WEAPON AURAS"};var actions=new Action[]{()=>SendAdmin("portalvisual "+p+" 100"),()=>SendAdmin("portalvisual "+p+" 75"),()=>SendAdmin("portalvisual "+p+" 50"),()=>SendAdmin("portalvisual "+p+" 25"),()=>SendAdmin("portalvisual "+p+" 0"),()=>SendAdmin("visualclose "+p+" success"),()=>SendAdmin("visualclose "+p+" failure"),()=>SendAdmin("visualreset "+p),()=>SwitchAdmin("Armory")};BuildActionGrid(labels,actions);}
    /// <summary>
    /// The snapshot is tagged "ui_capture". The three result buttons record PassAdminConfirmed,
    /// FailAdminObserved or Blocked through SetManual.
    /// </summary>
    private void BuildSuiteAdmin() { var p=SelectedPortal();var labels=new[]{"RUN FULL SUITE","INSPECT FAILURE","CAPTURE SNAPSHOT","START MANUAL","MANUAL CATEGORY","NEXT CHECK","CONFIRM PASS","OBSERVED FAIL","MARK BLOCKED","COMPLETE MANUAL","REFRESH"};var actions=new Action[]{()=>SendAdmin("testsuite"),InspectFailure,()=>SendAdmin("snapshot "+p+" ui_capture"),()=>SendAdmin("manual start"),NextManualCategory,NextManualCheck,()=>SetManual("PassAdminConfirmed"),()=>SetManual("FailAdminObserved"),()=>SetManual("Blocked"),()=>SendAdmin("manual complete"),()=>SendAdmin("adminconsole")};BuildActionGrid(labels,actions);}
    /// <summary>
    /// Works like SelectedPortal over the mutation keys, with "vampiric" as the fallback when none
    /// have synced.
    /// </summary>
    private string SelectedMutation(){var ids=ZalsavioStateService.State.MutationCertifications.Keys.OrderBy(x=>x).ToArray();if(ids.Length==0)return "vampiric";_mutationIndex=Math.Clamp(_mutationIndex,0,ids.Length-1);return ids[_mutationIndex];}
    /// <summary>
    /// A null certification shows a waiting message. Otherwise each evidence flag goes through
    /// Mark.
    /// </summary>
    private string MutationCertificationText(ZalsavioUiState s){var id=SelectedMutation();s.MutationCertifications.TryGetValue(id,out var c);var cur=c==null?"Waiting for authoritative catalog sync...":$"State: <b>{c.State}</b>   Enabled: {c.Enabled}   Controller: {c.Controller}   Production: {(c.Production?"YES":"NO")}\nLogic {Mark(c.Logic)}  Runtime {Mark(c.Runtime)}  Multiplayer {Mark(c.Multiplayer)}  Interaction {Mark(c.Interaction)}  Cleanup {Mark(c.Cleanup)}\nManual Visual {Mark(c.Visual)}  Manual Gameplay {Mark(c.Gameplay)}\n{c.Notes}";var active=!s.MutationRunActive?"No isolated run prepared.":$"{s.MutationRunId} • {s.MutationRunMutation}/{s.MutationRunSubject} • players {s.MutationRunPlayers} • {s.MutationRunStage}";return $"\n\n<color=#ffca72><b>MUTATION CERTIFICATION</b></color>\nSelected: <color=#d7b3ff><b>{id.ToUpperInvariant()}</b></color>\n{cur}\n\n<color=#d7b3ff><b>ACTIVE TEST</b></color>\n{active}\nLast: {s.MutationLastRun} {s.MutationLastResult}\n\n<color=#9990aa>Automated observations never substitute for actual multiplayer, visual, gameplay, interaction, or cleanup evidence. Tests require one rewardless AdminTest breach.</color>";}
    private static string Mark(bool v)=>v?"<color=#9effb0>PASS</color>":"<color=#9990aa>PENDING</color>";
    /// <summary>
    /// Subjects cycle mod 3 and player counts mod 4 through 1, 2, 4, 6. Max(1, count) keeps NEXT
    /// MUTATION from dividing by zero before sync. The id, subject, site and count are fixed when
    /// the grid is built, and the cycling buttons rebuild the grid through SwitchAdmin so labels
    /// and commands stay current. MANUAL FAIL records gameplay evidence as false.
    /// </summary>
    private void BuildMutationCertificationAdmin(){var id=SelectedMutation();var subjects=new[]{"normal","elite","boss"};var players=new[]{1,2,4,6};var subject=subjects[Math.Clamp(_mutationSubjectIndex,0,2)];var site=SelectedSiteId();var count=players[Math.Clamp(_mutationPlayersIndex,0,3)];var labels=new[]{"REFRESH","NEXT MUTATION","SUBJECT: "+subject.ToUpperInvariant(),"PLAYERS: "+count,"SPAWN SUBJECT","TRIGGER","RUN SCRIPTED","SET 71%","SET 69%","SET 41%","SET 39%","SET 16%","SET 14%","SET 10%","CLEANUP","RUNTIME PASS","MULTI PASS","INTERACT PASS","CLEANUP PASS","VISUAL PASS","GAMEPLAY PASS","MANUAL FAIL","CERTIFY","CLEAR CERT"};var actions=new Action[]{()=>SendAdmin("mutcertaudit"),()=>{var n=Math.Max(1,ZalsavioStateService.State.MutationCertifications.Count);_mutationIndex=(_mutationIndex+1)%n;SwitchAdmin("Mutations");},()=>{_mutationSubjectIndex=(_mutationSubjectIndex+1)%3;SwitchAdmin("Mutations");},()=>{_mutationPlayersIndex=(_mutationPlayersIndex+1)%4;SwitchAdmin("Mutations");},()=>SendAdmin($"mutcertprepare {id} {subject} {site} {count}"),()=>SendAdmin("mutcerttrigger"),()=>SendAdmin("mutcertrun"),()=>SendAdmin("mutcerthealth 71"),()=>SendAdmin("mutcerthealth 69"),()=>SendAdmin("mutcerthealth 41"),()=>SendAdmin("mutcerthealth 39"),()=>SendAdmin("mutcerthealth 16"),()=>SendAdmin("mutcerthealth 14"),()=>SendAdmin("mutcerthealth 10"),()=>SendAdmin("mutcertcleanup"),()=>SendAdmin($"mutcertevidence {id} runtime true ui_confirmed"),()=>SendAdmin($"mutcertevidence {id} multiplayer true actual_players_confirmed"),()=>SendAdmin($"mutcertevidence {id} interaction true curated_matrix_confirmed"),()=>SendAdmin($"mutcertevidence {id} cleanup true zero_leftovers_confirmed"),()=>SendAdmin($"mutcertevidence {id} visual true admin_visual_confirmed"),()=>SendAdmin($"mutcertevidence {id} gameplay true fair_gameplay_confirmed"),()=>SendAdmin($"mutcertevidence {id} gameplay false admin_observed_failure"),()=>SendAdmin($"mutcertify {id}"),()=>SendAdmin($"mutcertclear {id}")};BuildActionGrid(labels,actions);}
    /// <summary>
    /// Sends three requests in order: the console state, then sites, then pools.
    /// </summary>
    private void MainRefresh() { SendAdmin("adminconsole");SendAdmin("sites");SendAdmin("pools"); }
}
