/*
 * Provides admin controls and status text for the weapon aura. A Greatsword-only RGB test cycles
 * mask channel profiles, reapplies derived masks to active bindings and logs the chosen visual
 * result. Unarmed gauntlet tuning setters clamp one shared static field and then call
 * RefreshUnarmedPresentation, which tears down the hand-owned roots so the scan path builds them
 * again. Visibility, hand-scale and surface toggles act on what already exists without a rebuild.
 * Certification writes an Unarmed entry into a semicolon-separated config string, which
 * CertificationStatus reads back.
 */
using Grimoire.Models;
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;
using Unity.Mathematics;
namespace Grimoire.Services;

internal static partial class ZalsavioWeaponAuraService
{
    private static Material _effectMaterial;
    private static Material _gauntletCoreMaterial;
    private static Material _gauntletOutlineMaterial;
    private static Mesh _gauntletMesh;
    /// <summary>
    /// Default primary and secondary aura colors, given as RGBA in the 0 to 1 range.
    /// </summary>
    private static Color _primary = new(1f,.36f,.08f,1), _secondary = new(.25f,.06f,.015f,1);
    private static string _previewColorId;
    private static float _intensity, _nextTick, _nextScan, _nextBindingUpdate, _lastBindingUpdate, _boundAt;
    private static Transform _localSkeletonRoot;
    private static int _revision, _rendererAdds, _rendererRemoves, _rebinds;
    private static bool _debugIgnoreVisibility;
    private static int _hdrTestNumber;
    private static Texture2D _channelMaskTexture;
    private static string _activeDiagnosticMaskChannels;
    /// <summary>
    /// Index into VisualResults. NextVisualResult advances it, and RecordVisualResult and
    /// RgbTestStatus read it.
    /// </summary>
    private static int _visualResultIndex;
    private static int _unarmedSkeletonInstanceId;
    /// <summary>
    /// Flipped by ToggleUnarmedFistCenters and shown as Proof in UnarmedTuningStatus.
    /// </summary>
    private static bool _showUnarmedFistCenters;
    internal static string RgbTestStatus => $"Greatsword RGB test: {_rgbProfile} • {ZalsavioMaskAlphaService.Channels(_rgbProfile)} • selected result: {VisualResults[_visualResultIndex]}";
    /// <summary>
    /// Wraps with modulo. With three results, index 2 goes to 0.
    /// </summary>
    internal static void NextVisualResult() { _visualResultIndex=(_visualResultIndex+1)%VisualResults.Length; }
    internal static void RecordVisualResult()
    {
        // Logs only when the class is Greatsword and at least one Active binding holds a mask
        // lease whose Mode equals the current profile. Otherwise it returns without a log line.
        if(!_weaponClass.Equals("Greatsword",StringComparison.OrdinalIgnoreCase)||!Bindings.Any(b=>b.State==BindingState.Active&&b.MaskLeases.Any(l=>l.Mode==_rgbProfile)))return;
        Plugin.LogSource.LogInfo($"[WeaponAura Manual RGB Result] Profile={_rgbProfile} {ZalsavioMaskAlphaService.Channels(_rgbProfile)} VisualResult={VisualResults[_visualResultIndex]} Game={Application.version} RendererIds={string.Join(',',Bindings.Select(b=>b.RendererInstanceId))}");
    }
    internal static void SetRgbProfile(ZalsavioMaskAlphaService.Profile profile)
    {
        // Any other class gets a warning, and _rgbProfile and the test state stay as they were.
        if(!_weaponClass.Equals("Greatsword",StringComparison.OrdinalIgnoreCase))
        {
            Plugin.LogSource.LogWarning("[WeaponAura RGB] Equip Greatsword for channel isolation.");
            return;
        }
        _rgbProfile=profile;
        // Resets the test to a fixed baseline: strength index 4, Final material mode, derived mask
        // on, HDR test 0 and no diagnostic channels. Each profile is then judged from the same
        // starting state.
        _maskStrengthIndex=4;
        _materialTestMode=NativeMaterialTestMode.Final;
        _derivedMaskActive=true;
        _hdrTestNumber=0;
        _activeDiagnosticMaskChannels=null;
        // Only Active bindings get the masks reapplied and the audit logged.
        foreach (var binding in Bindings.Where(b=>b.State==BindingState.Active))
        {
            ApplyDerivedMasks(binding);
            LogLiveAuraAudit(binding);
        }
    }
    internal static void NextRgbProfile()
    {
        // Fixed order of nine profiles. If the current profile is not in the list, IndexOf gives
        // -1 and the next index is 0 (A_ONLY). After PRESERVE_RGBA, index 8, it wraps back to 0.
        // Off Greatsword, SetRgbProfile refuses, so nothing changes.
        var profiles=new[]{ZalsavioMaskAlphaService.Profile.A_ONLY,ZalsavioMaskAlphaService.Profile.PRESERVE_R_ZERO_GB_A1,ZalsavioMaskAlphaService.Profile.ZERO_R_PRESERVE_G_ZERO_B_A1,ZalsavioMaskAlphaService.Profile.ZERO_RG_PRESERVE_B_A1,ZalsavioMaskAlphaService.Profile.PRESERVE_RG_ZERO_B_A1,ZalsavioMaskAlphaService.Profile.PRESERVE_R_ZERO_G_PRESERVE_B_A1,ZalsavioMaskAlphaService.Profile.ZERO_R_PRESERVE_GB_A1,ZalsavioMaskAlphaService.Profile.PRESERVE_RGB_A1,ZalsavioMaskAlphaService.Profile.PRESERVE_RGBA};
        SetRgbProfile(profiles[(Array.IndexOf(profiles,_rgbProfile)+1)%profiles.Length]);
    }
    /// <summary>
    /// Reads _detectedWeaponClass, while the RGB test methods check _weaponClass.
    /// </summary>
    internal static bool IsUnarmedActive => _detectedWeaponClass.Equals("Unarmed",StringComparison.OrdinalIgnoreCase);
    internal static string UnarmedTuningStatus => $"Geometry=GENERATED_GAUNTLET Mode={_handGeometryMode} FingerCoverage=GROUPED_ENERGY Bracer={_bracerFraction:0.00} Palm={_gauntletLength:0.000}×{_gauntletWidth:0.000}×{_gauntletHeight:0.000} Fingers={_fingerWidth:0.000}×{_fingerThickness:0.000}@{_fingerLengthMultiplier:0.00} Expansion={_gauntletOutlineExpansion:0.000} Base={(_gauntletBaseVisible?"ON":"OFF")} Outline={(_gauntletOutlineVisible?"ON":"OFF")} View={_gauntletView} Proof={(_showUnarmedFistCenters?"ON":"OFF")}";

    internal static void ToggleUnarmedFistCenters()
    {
        _showUnarmedFistCenters=!_showUnarmedFistCenters;
        RefreshUnarmedPresentation("proof toggled");
    }
    internal static void AdjustFistOffset(float delta)
    {
        // Each Adjust method clamps the sum into its own range before rebuilding. For example, 1.3
        // + 0.1 gives 1.4, which is held at 1.35.
        _fistOffsetScale=Mathf.Clamp(_fistOffsetScale+delta,.65f,1.35f);
        RefreshUnarmedPresentation("fist offset tuning");
    }
    internal static void AdjustGauntletLength(float delta)
    {
        _gauntletLength=Mathf.Clamp(_gauntletLength+delta,.2f,.32f);
        RefreshUnarmedPresentation("gauntlet length tuning");
    }
    internal static void AdjustGauntletWidth(float delta)
    {
        _gauntletWidth=Mathf.Clamp(_gauntletWidth+delta,.1f,.2f);
        RefreshUnarmedPresentation("gauntlet width tuning");
    }
    internal static void AdjustGauntletHeight(float delta)
    {
        _gauntletHeight=Mathf.Clamp(_gauntletHeight+delta,.08f,.18f);
        RefreshUnarmedPresentation("gauntlet height tuning");
    }
    internal static void AdjustGauntletCore(float delta)
    {
        _gauntletCoreIntensity=Mathf.Clamp(_gauntletCoreIntensity+delta,.25f,.9f);
        RefreshUnarmedPresentation("core intensity tuning");
    }
    internal static void AdjustGauntletOutline(float delta)
    {
        _gauntletOutlineIntensity=Mathf.Clamp(_gauntletOutlineIntensity+delta,.1f,.7f);
        RefreshUnarmedPresentation("outline intensity tuning");
    }
    internal static void AdjustGauntletExpansion(float delta)
    {
        // This allows up to 0.012, but SetGauntletExpansion caps at 0.01. A value above 0.01 set
        // here is pulled down the next time the setter runs.
        _gauntletOutlineExpansion=Mathf.Clamp(_gauntletOutlineExpansion+delta,.003f,.012f);
        RefreshUnarmedPresentation("outline expansion tuning");
    }
    internal static void AdjustFistWispIntensity(float delta)
    {
        _fistWispIntensity=Mathf.Clamp(_fistWispIntensity+delta,.1f,.7f);
        RefreshUnarmedPresentation("wisp intensity tuning");
    }
    internal static void AdjustFistWisp(float delta)
    {
        _fistWispRadius=Mathf.Clamp(_fistWispRadius+delta,.06f,.14f);
        RefreshUnarmedPresentation("wisp radius tuning");
    }
    internal static void AdjustFistTrailWidth(float delta)
    {
        _fistTrailWidth=Mathf.Clamp(_fistTrailWidth+delta,.018f,.07f);
        RefreshUnarmedPresentation("trail width tuning");
    }
    internal static void AdjustFistTrailLifetime(float delta)
    {
        _fistTrailLifetime=Mathf.Clamp(_fistTrailLifetime+delta,.08f,.22f);
        RefreshUnarmedPresentation("trail lifetime tuning");
    }
    internal static void AdjustFingerWidth(float delta)
    {
        _fingerWidth=Mathf.Clamp(_fingerWidth+delta,.025f,.055f);
        RefreshUnarmedPresentation("finger width tuning");
    }
    internal static void AdjustFingerThickness(float delta)
    {
        _fingerThickness=Mathf.Clamp(_fingerThickness+delta,.022f,.05f);
        RefreshUnarmedPresentation("finger thickness tuning");
    }
    internal static void AdjustFingerLength(float delta)
    {
        _fingerLengthMultiplier=Mathf.Clamp(_fingerLengthMultiplier+delta,.9f,1.5f);
        RefreshUnarmedPresentation("finger length tuning");
    }
    internal static void SetGauntletView(string view)
    {
        // Stores the view string unchecked and only reapplies visibility. No geometry is rebuilt.
        _gauntletView=view;
        ApplyGauntletVisibility();
    }
    internal static void SetBracerFraction(float value)
    {
        _bracerFraction=Mathf.Clamp(value,.25f,.55f);
        RefreshUnarmedPresentation("bracer fraction tuning");
    }
    internal static void SetGauntletExpansion(float value)
    {
        _gauntletOutlineExpansion=Mathf.Clamp(value,.003f,.01f);
        RefreshUnarmedPresentation("gauntlet outline tuning");
    }
    internal static void ToggleGauntletBase()
    {
        _gauntletBaseVisible=!_gauntletBaseVisible;
        ApplyGauntletVisibility();
    }
    internal static void ToggleGauntletOutline()
    {
        _gauntletOutlineVisible=!_gauntletOutlineVisible;
        ApplyGauntletVisibility();
    }
    internal static void SetGauntletLayers(bool showBase,bool showOutline)
    {
        _gauntletBaseVisible=showBase;
        _gauntletOutlineVisible=showOutline;
        // Sets both layer flags and also resets the view to "ALL".
        _gauntletView="ALL";
        ApplyGauntletVisibility();
    }
    internal static void RebindGauntlets()=>RefreshUnarmedPresentation("manual gauntlet rebind");
    /// <summary>
    /// Stores the Id returned by WeaponAuraColorProfile.Get rather than the raw argument, then runs
    /// a full Rebuild.
    /// </summary>
    internal static void PreviewColor(string colorId){_previewColorId=WeaponAuraColorProfile.Get(colorId).Id;Rebuild("admin color preview");}
    internal static void EndColorPreview(){_previewColorId=null;Rebuild("admin color preview ended");}
    internal static void AdjustGauntletHandScale(float delta)
    {
        _gauntletHandScale=Mathf.Clamp(_gauntletHandScale+delta,.85f,1.2f);
        // Rescales existing anchor roots in place with no rebuild. Anchors whose Root compares
        // equal to null, including destroyed Unity objects, are skipped.
        foreach(var anchor in UnarmedAnchors)if(anchor.Root!=null)anchor.Root.transform.localScale=Vector3.one*_gauntletHandScale;
    }
    internal static void CertifyGauntlets()
    {
        // Requires exactly two anchors, each with a grouped finger core and a bracer core. With
        // only one hand resolved, nothing is written.
        if(UnarmedAnchors.Count!=2||UnarmedAnchors.Any(x=>x.GroupedFingerCore==null||x.BracerCore==null))
        {
            Plugin.LogSource.LogWarning("[WeaponAura Certification] Voidforged Gauntlets cannot be certified: required geometry is unresolved.");return;
        }
        // Drops every existing Unarmed= entry, case-insensitively, and removes empty entries, then
        // appends one new entry. For example, "Greatsword=0.010;Unarmed=0.005" at expansion 0.006
        // becomes "Greatsword=0.010;Unarmed=0.006".
        var certifications=Plugin.WeaponAuraCertifications.Value.Split(';',StringSplitOptions.RemoveEmptyEntries).Where(x=>!x.StartsWith("Unarmed=",StringComparison.OrdinalIgnoreCase)).ToList();
        certifications.Add($"Unarmed={_gauntletOutlineExpansion:0.000}");Plugin.WeaponAuraCertifications.Value=string.Join(';',certifications);
        Plugin.LogSource.LogInfo("[WeaponAura Certification] Class=Unarmed AuraId=VoidforgedGauntlets VisualResult=PLAYER_ADMIN_CONFIRMED FullyConfirmed=True");
    }
    internal static void ResetUnarmedDefaults()
    {
        // Several defaults sit outside their Adjust ranges. A height of 0.078 is below the 0.08
        // floor, and a core intensity of 0.132 is below 0.25, so the first adjustment jumps each
        // one to at least its floor. _distalScale has no adjuster among these methods.
        _fistOffsetScale=1f;_gauntletLength=.2f;_gauntletWidth=.138f;_gauntletHeight=.078f;
        _gauntletCoreIntensity=.132f;_gauntletOutlineIntensity=.3f;_gauntletOutlineExpansion=.006f;
        _fingerWidth=.04f;_fingerThickness=.026f;_fingerLengthMultiplier=1.48f;_distalScale=.78f;
        _bracerFraction=.38f;_gauntletHandScale=1f;_fistWispIntensity=.24f;_fistWispRadius=.08f;
        _fistTrailWidth=.028f;_fistTrailLifetime=.13f;_showUnarmedFistCenters=false;
        _gauntletView="ALL";_gauntletBaseVisible=_gauntletOutlineVisible=true;
        // If Unarmed is not active, RefreshUnarmedPresentation returns at once. The defaults are
        // stored, but nothing is rebuilt or made visible yet.
        RefreshUnarmedPresentation("gauntlet production defaults restored");
    }
    private static void RefreshUnarmedPresentation(string reason)
    {
        // Guards every tuning call. The caller's field change still stands, but live geometry is
        // left alone.
        if(!IsUnarmedActive)return;
        // Iterates an array copy, so the list can change while roots are destroyed without
        // breaking the enumeration.
        foreach(var anchor in UnarmedAnchors.ToArray())if(anchor.Root!=null)DestroyOwnedRoot(anchor.Root);
        // Emptying the anchors and resolution signature and zeroing _nextScan resets the state the
        // scan path compares against, so the gauntlets are resolved again.
        UnarmedAnchors.Clear();_lastUnarmedResolutionSignature="";_nextScan=0f;
        Plugin.LogSource.LogInfo($"[WeaponAura Unarmed] Rebuilding hand-owned presentation: {reason}; {UnarmedTuningStatus}");
    }
    /// <summary>
    /// Prints one line per profile key, left-aligned to 12 characters, followed by its stage or
    /// UNTESTED.
    /// </summary>
    internal static string ClassSupportSummary => "Weapon Aura Class Support\n"+string.Join("\n",WeaponAuraProfile.All.Keys.Select(x=>$"{x,-12} {(ClassStages.TryGetValue(x,out var s)?s:"UNTESTED")}"));
    internal static void LogClassSupportSummary()=>Plugin.LogSource.LogInfo("[WeaponAura Class Support]\n"+ClassSupportSummary);
    internal static string CertificationStatus
    {
        get
        {
            if(_detectedWeaponClass.Equals("Unarmed",StringComparison.OrdinalIgnoreCase))
            {
                // Uses the stored appearance name when _selectedAuraId is found. Otherwise it
                // falls back to a fixed label.
                var name=ZalsavioStateService.State.WeaponAppearances.TryGetValue(_selectedAuraId,out var candidate)?candidate.Name:"Voidforged Gauntlets";
                var fingerCoreCount=UnarmedAnchors.Count(x=>x.GroupedFingerCore!=null);
                // Counts fingers whose name starts with "Thumb" across both anchors. Two gauntlets
                // with one thumb each give 2.
                var thumbCount=UnarmedAnchors.Sum(x=>x.Fingers.Count(f=>f.Name.StartsWith("Thumb",StringComparison.Ordinal)));
                // Checks only whether an Unarmed entry exists. The stored expansion is not
                // compared with the current one.
                bool confirmed=Plugin.WeaponAuraCertifications.Value.Split(';',StringSplitOptions.RemoveEmptyEntries).Any(x=>x.StartsWith("Unarmed=",StringComparison.OrdinalIgnoreCase));
                // Binding reads RESOLVED only with exactly two anchors. The certification is
                // FULLY_CONFIRMED when a config entry exists. Otherwise it is
                // ARMOR_GEOMETRY_RESOLVED / VISUAL_PENDING when there are two anchors, two finger
                // cores and at least two thumbs. In every other case, even with zero anchors, it
                // is ANCHORS_RESOLVED.
                return $"Weapon Class: Unarmed • Aura: {name} • AuraId: VoidforgedGauntlets • Binding: {(UnarmedAnchors.Count==2?"RESOLVED":"UNRESOLVED")} • Failure: {_failureStage}\n"+
                $"Skeleton: Left Hand {(UnarmedAnchors.Any(x=>x.Side=="Left")?"RESOLVED":"MISSING")} • Right Hand {(UnarmedAnchors.Any(x=>x.Side=="Right")?"RESOLVED":"MISSING")} • Left Forearm {(UnarmedAnchors.Any(x=>x.Side=="Left"&&x.Forearm!=null)?"RESOLVED":"MISSING")} • Right Forearm {(UnarmedAnchors.Any(x=>x.Side=="Right"&&x.Forearm!=null)?"RESOLVED":"MISSING")}\n"+
                $"Geometry: MODULAR_GAUNTLET / GROUPED • Left Gauntlet {(UnarmedAnchors.Any(x=>x.Side=="Left")?"BOUND":"MISSING")} • Right Gauntlet {(UnarmedAnchors.Any(x=>x.Side=="Right")?"BOUND":"MISSING")} • Finger Coverage GROUPED_RIGID ({fingerCoreCount}/2) • Thumbs {thumbCount}/2 • Bracer Fraction {_bracerFraction:0.00} • Base Material PRIVATE_DARK_METAL • Outline WEAPON_STYLE • Expansion {_gauntletOutlineExpansion:0.000}\n"+
                $"Certification: {(confirmed?"FULLY_CONFIRMED":UnarmedAnchors.Count==2&&fingerCoreCount==2&&thumbCount>=2?"ARMOR_GEOMETRY_RESOLVED / VISUAL_PENDING":"ANCHORS_RESOLVED")}\n{UnarmedTuningStatus}";
            }
            var p=WeaponAuraProfile.For(_detectedWeaponClass);
            var shaders=Bindings.Select(b=>b.ShaderNames).Distinct();
            // Inclusive range check. With Min 1, Max 2 and three bindings, the result is CHECK.
            var rendererMatch=Bindings.Count >= p.MinRenderers && Bindings.Count <= p.MaxRenderers;
            // Expansion shows the first overlay's value and falls back to the profile default when
            // no binding has an overlay.
            return $"Detected Weapon Class: {_detectedWeaponClass} • Selected Aura Class: {_selectedAuraClass} • Aura Id: {_selectedAuraId} • Binding: {(Bindings.Count>0?"BOUND":"UNRESOLVED")} • Failure: {_failureStage}\nSurface: {(_adminSurfaceEnabled?"ON":"OFF")} • Geometry: {string.Join(',',shaders)} • Outline: {(_adminOutlineEnabled?"ON":"OFF")} • Expansion: {Bindings.Select(b=>b.GlowOverlay?.Expansion.ToString("0.000")).FirstOrDefault(x=>x!=null)??p.Expansion.ToString("0.000")} • Native Renderers: {Bindings.Count}/{p.MinRenderers}-{p.MaxRenderers} ({(rendererMatch?"MATCH":"CHECK")}) • Overlays: {Bindings.Count(b=>b.GlowOverlay!=null)} • Certification: {p.Certification}";
        }
    }
    internal static void ToggleAdminSurface()
    {
        _adminSurfaceEnabled=!_adminSurfaceEnabled;
        // Swaps whole material arrays between the aura set and the saved originals. Bindings
        // without a renderer are skipped.
        foreach(var b in Bindings.Where(b=>b.Renderer!=null))b.Renderer.sharedMaterials=_adminSurfaceEnabled?b.AuraMaterials:b.OriginalSharedMaterials;
    }
    internal static void ToggleAdminOutline()
    {
        _adminOutlineEnabled=!_adminOutlineEnabled;
        // Bindings without an overlay are skipped through the null-conditional call.
        foreach(var b in Bindings)b.GlowOverlay?.SetAdminVisible(_adminOutlineEnabled);
    }
}
