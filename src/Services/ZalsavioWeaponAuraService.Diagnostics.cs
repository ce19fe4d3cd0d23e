/*
 * Exposes admin diagnostics and drives the per-frame weapon aura lifecycle for the local
 * character. Tick detects the weapon class, validates the selected appearance and color, and calls
 * Begin only when one of them changes. It then rescans on a throttled schedule and refreshes the
 * bindings. The diagnostic entry points change the shared material-test, HDR and mask fields and
 * then either re-apply masks to the existing bindings or force a Rebuild. Certification results
 * are kept in a single semicolon-separated config string with one "Class=expansion" entry per
 * weapon class.
 */
using Grimoire.Models;
using Il2CppInterop.Runtime;
using ProjectM;
using Stunlock.Core;
using System;
using System.IO;
using System.Linq;
using Unity.Entities;
using UnityEngine;

namespace Grimoire.Services;

internal static partial class ZalsavioWeaponAuraService
{
    /// <summary>
    /// Logs three joint positions of one finger and the two joint-to-joint distances to three
    /// decimals. A missing joint prints "NONE", and any distance involving it prints -1.000.
    /// </summary>
    private static void LogFingerDistance(string side, string finger, Transform a, Transform b, Transform c) => Plugin.LogSource.LogInfo($"[Unarmed Hand Audit] {side} {finger}01={(a == null ? "NONE" : a.position.ToString())} {finger}02={(b == null ? "NONE" : b.position.ToString())} Distance01to02={(a == null || b == null ? -1f : Vector3.Distance(a.position, b.position)):0.000} {finger}03={(c == null ? "NONE" : c.position.ToString())} Distance02to03={(b == null || c == null ? -1f : Vector3.Distance(b.position, c.position)):0.000}");
    internal static void CertifyCurrent()
    {
        // Certification needs a current weapon class and at least one binding that carries a glow
        // overlay.
        if (_weaponClass.Length == 0 || Bindings.All(b => b.GlowOverlay == null)) { Plugin.LogSource.LogWarning("[WeaponAura Certification] No active exact-mesh overlay to certify."); return; }
        // The expansion comes from the first binding that has an overlay. Any existing entry for
        // this class is dropped by a case-insensitive prefix match before the new one is appended.
        // For example, "Greatsword=1.020;Axe=0.980" certified at 1.05 becomes
        // "Axe=0.980;Greatsword=1.050".
        float expansion = Bindings.First(b => b.GlowOverlay != null).GlowOverlay!.Expansion; var certs = Plugin.WeaponAuraCertifications.Value.Split(';', StringSplitOptions.RemoveEmptyEntries).Where(x => !x.StartsWith(_weaponClass + "=", StringComparison.OrdinalIgnoreCase)).ToList(); certs.Add($"{_weaponClass}={expansion:0.000}"); Plugin.WeaponAuraCertifications.Value = string.Join(';', certs);
        Plugin.LogSource.LogInfo($"[WeaponAura Certification] Class={_weaponClass} Expansion={expansion:0.000} VisualResult=PLAYER_ADMIN_CONFIRMED; geometry/readback alone did not certify.");
    }
    /// <summary>
    /// Rewrites the config string without the current class's "Class=" entry and leaves every other
    /// class's entry untouched.
    /// </summary>
    internal static void ClearCurrentCertification() { Plugin.WeaponAuraCertifications.Value = string.Join(';', Plugin.WeaponAuraCertifications.Value.Split(';', StringSplitOptions.RemoveEmptyEntries).Where(x => !x.StartsWith(_weaponClass + "=", StringComparison.OrdinalIgnoreCase))); Plugin.LogSource.LogInfo($"[WeaponAura Certification] Cleared class={_weaponClass}"); }
    /// <summary>
    /// The branches are checked in priority order: no appearance, then Unarmed with hand anchors,
    /// then no renderer bindings, then geometry-bound with the current revision.
    /// </summary>
    internal static string RenderStatus => string.IsNullOrEmpty(_appearance)
        ? "Native weapon (no glamour selected)"
        : _weaponClass.Equals("Unarmed", StringComparison.OrdinalIgnoreCase) && UnarmedAnchors.Count > 0
            ? $"{_appearance}: hand-bound glow and attack trails on {UnarmedAnchors.Count} hand anchors"
            : Bindings.Count == 0
                ? $"{_appearance}: native fallback; weapon renderer unresolved"
                : $"{_appearance}: geometry-bound on {Bindings.Count} renderer(s), rev {_revision}";
    /// <summary>
    /// With no bindings, only counters, the last failure reasons and the last scan are shown.
    /// Otherwise the overlay and tuning status lines are followed by one " | "-separated record per
    /// binding. MaskGenerationMode reads GPU_CACHED only when that binding holds mask leases.
    /// </summary>
    internal static string AuditSummary => Bindings.Count == 0
        ? $"Binding: UNRESOLVED • rev={_revision} rendererAdds={_rendererAdds} rendererRemoves={_rendererRemoves} last={_lastDestroyReason} bindFailure={_lastBindFailure}\nScan: {_lastScan}"
        : ZalsavioGlowOverlay.Status + "\n" + ZalsavioAuraSurfaceTuning.Status + "\n" +
        $"Bound=YES rev={_revision} renderers={Bindings.Count} mesh={Bindings.Count(x => x.Renderer is MeshRenderer)} skinned={Bindings.Count(x => x.Renderer is SkinnedMeshRenderer)} rendererAdds={_rendererAdds} rendererRemoves={_rendererRemoves} bindingRecreates={_rebinds} reason={_lastRebindReason} | " +
        string.Join(" | ", Bindings.Select(x => $"bindingId={x.BindingId} rendererId={x.Renderer.GetInstanceID()} auraApplied={(x.GlowVerified ? "YES" : "NO")} mode=NativeMaterialInstance test={_materialTestMode} externalMaterialReplacement={(x.ExternalMaterialReplacement ? "YES" : "NO")} auraMaterialIds={string.Join(',', x.AuraMaterials.Where(m => m != null).Select(m => m.GetInstanceID()))} NativePropertyBlockMode=UNSUPPORTED_FOR_PERSISTENT_AURA reason=ExternalOverwriteDetected baseTintSupported={x.CanTintBase} emissionSupported={x.CanRenderEmission} rimSupported={x.CanRenderRim} {x.Path} [{x.Renderer.GetType().Name}] mesh={x.MeshName} shader={x.ShaderNames} materials={x.MaterialNames} props={x.VerifiedProperties} materialAudit={x.MaterialDiagnostics} OriginalMask={MaskName(x.OriginalSharedMaterials)} ZalsavioMask={MaskName(x.AuraMaterials)} VerifiedEmissionMaskChannel={_verifiedMaskChannels} MaskOverrideStrength={MaskStrengths[_maskStrengthIndex]:0.00} MaskGenerationMode={(x.MaskLeases.Count > 0 ? "GPU_CACHED" : "DIAGNOSTIC_ONLY")} MaskProfiles={string.Join(',', x.MaskLeases.Select(l => l.Mode).Distinct())} MaskPatchStatus={ZalsavioMaskAlphaService.Status} nativeMaterial=PRIVATE_CLONES glowShell=FALSE haloShell=FALSE flameShell=FALSE palette=CANONICAL_DEEP_VIOLET staticIntensity=ON rings=0 ringMode=REMOVED trail={(x.Trail != null ? "COLORED_ATTACK" : "NONE")}"));
    /// <summary>
    /// true maps to the OpaqueSolid test mode and false maps back to Final.
    /// </summary>
    internal static void ForceOpaqueDebug(bool enabled) => SetMaterialTestMode(enabled ? NativeMaterialTestMode.OpaqueSolid : NativeMaterialTestMode.Final);
    internal static void SetMaterialTestMode(NativeMaterialTestMode mode)
    {
        _materialTestMode = mode;
        // Final restores production state in place, with no Rebuild: the HDR test is cleared,
        // diagnostic channels are dropped, derived masks are re-enabled, strength index 4 is used,
        // and derived masks are reapplied to Active bindings only.
        if (mode == NativeMaterialTestMode.Final)
        {
            _hdrTestNumber = 0;
            _activeDiagnosticMaskChannels = null;
            _derivedMaskActive = true;
            _maskStrengthIndex = 4;
            foreach (var binding in Bindings.Where(b => b.State == BindingState.Active)) { ApplyDerivedMasks(binding); LogLiveAuraAudit(binding); }
            return;
        }
        // Emission keeps the current HDR and mask diagnostic fields, while every other non-final
        // mode clears them. Either way the bindings are rebuilt so the new mode takes effect.
        if (mode != NativeMaterialTestMode.Emission) { _hdrTestNumber = 0; _activeDiagnosticMaskChannels = null; _derivedMaskActive = false; }
        Rebuild("native material test mode=" + mode);
    }
    internal static void LogCurrentShaderAudit()
    {
        foreach (var binding in Bindings)
        {
            LogShaderAudit(binding, binding.OriginalSharedMaterials, binding.AuraMaterials);
            LogLiveAuraAudit(binding);
        }
    }

    /// <summary>
    /// Runs only on a Greatsword and applies the HDR test directly to every binding, without a
    /// rebuild.
    /// </summary>
    internal static void ApplyHdrDiagnostic(int test)
    {
        if (!_weaponClass.Equals("Greatsword", StringComparison.OrdinalIgnoreCase)) { Plugin.LogSource.LogWarning("[WeaponAura HDR Test] Greatsword is required for this diagnostic."); return; }
        _materialTestMode = NativeMaterialTestMode.Emission;
        // Out-of-range tests are clamped, so 0 runs test 1 and 9 runs test 6.
        _hdrTestNumber = Math.Clamp(test, 1, 6);
        _activeDiagnosticMaskChannels = null;
        _derivedMaskActive = false;
        // Test 4 resets the recorded channel combination to "NONE", and null channels are passed
        // to each binding.
        if (test == 4) _currentMaskChannels = "NONE";
        foreach (var binding in Bindings) ApplyHdrTest(binding, _hdrTestNumber, null);
    }

    internal static void ApplyMaskChannelDiagnostic(char channel)
    {
        if (!_weaponClass.Equals("Greatsword", StringComparison.OrdinalIgnoreCase)) { Plugin.LogSource.LogWarning("[WeaponAura Mask Test] Greatsword is required for this diagnostic."); return; }
        // The channel is upper-cased into a one-letter combination, so 'a' becomes "A".
        ApplyMaskCombinationDiagnostic(char.ToUpperInvariant(channel).ToString());
    }

    /// <summary>
    /// Every mask diagnostic runs as HDR test 4 in Emission mode. Storing the channels in both
    /// fields records which combination is under test and disables derived masks until Final or
    /// ApplyDerivedMask turns them back on.
    /// </summary>
    internal static void ApplyMaskCombinationDiagnostic(string channels)
    {
        if (!_weaponClass.Equals("Greatsword", StringComparison.OrdinalIgnoreCase)) { Plugin.LogSource.LogWarning("[WeaponAura Mask Test] Greatsword is required for this diagnostic."); return; }
        _materialTestMode = NativeMaterialTestMode.Emission;
        _hdrTestNumber = 4;
        _currentMaskChannels = channels.ToUpperInvariant();
        _activeDiagnosticMaskChannels = _currentMaskChannels;
        _derivedMaskActive = false;
        foreach (var binding in Bindings) ApplyHdrTest(binding, 4, _currentMaskChannels);
    }

    internal static void NextMaskCombinationDiagnostic()
    {
        // The index wraps around, so with five combinations, index 4 advances to 0.
        _maskCombinationIndex = (_maskCombinationIndex + 1) % MaskCombinations.Length;
        ApplyMaskCombinationDiagnostic(MaskCombinations[_maskCombinationIndex]);
    }

    /// <summary>
    /// Cycles the override strength and re-applies test 4 to every binding with the current
    /// channels.
    /// </summary>
    internal static void NextMaskStrengthDiagnostic()
    {
        _maskStrengthIndex = (_maskStrengthIndex + 1) % MaskStrengths.Length;
        // A strength test needs channels to act on, so the "NONE" left by HDR test 4 is replaced
        // with all four channels.
        if (_currentMaskChannels == "NONE")
            _currentMaskChannels = "RGBA";
        _activeDiagnosticMaskChannels = _currentMaskChannels;
        _derivedMaskActive = false;
        foreach (var binding in Bindings) ApplyHdrTest(binding, 4, _currentMaskChannels);
    }

    internal static void ConfirmCurrentMaskChannel()
    {
        // Only the alpha channel may be promoted. The comparison is exact, which works because
        // combinations are stored upper-cased.
        if (_currentMaskChannels != "A")
        {
            Plugin.LogSource.LogWarning("[WeaponAura Mask Test] MasterLit production profile is locked to runtime-confirmed ALPHA; other channels remain diagnostics only.");
            return;
        }
        // AuditSummary reports this verified channel, and it unlocks ApplyDerivedMask.
        _verifiedMaskChannels = _currentMaskChannels;
        Plugin.LogSource.LogInfo($"[WeaponAura Mask Test] VerifiedVoidEmissionMaskChannel={_verifiedMaskChannels} manualAdminConfirmation=YES");
    }

    internal static void ApplyDerivedMask()
    {
        // "UNVERIFIED" means ConfirmCurrentMaskChannel has not yet accepted a channel.
        if (_verifiedMaskChannels == "UNVERIFIED")
        {
            Plugin.LogSource.LogWarning("[WeaponAura Mask Derivation] No manually verified mask channel; production derivation refused.");
            return;
        }
        _derivedMaskActive = true;
        _activeDiagnosticMaskChannels = null;
        // Unlike Final mode, this applies derived masks to every binding regardless of its state.
        foreach (var binding in Bindings) ApplyDerivedMasks(binding);
    }

    /// <summary>
    /// Flipping the visibility override needs a rebuild, so that bindings are re-resolved under the
    /// new rule.
    /// </summary>
    internal static void ToggleVisibilityDebug() { _debugIgnoreVisibility = !_debugIgnoreVisibility; Rebuild("visibility debug changed"); }
    internal static void Rebuild(string reason = "admin rebuild")
    {
        // Class and appearance are saved before Clear and written back afterwards, so Tick's
        // selection comparison does not see a change in those two fields. Zeroing _nextScan makes
        // the next full tick call Resolve immediately.
        _lastRebindReason = reason; _rebinds++; var cls = _weaponClass; var apr = _appearance; Clear("rebuild: " + reason); _weaponClass = cls; _appearance = apr; _nextScan = 0;
    }
    internal static void Tick()
    {
        float now = Time.unscaledTime;
        // In an alternate form all aura state is cleared and detection memory is reset, so the
        // return to normal form starts detection from scratch.
        if (CommandService.TryGetLocal(out _, out var character) && CommandService.IsInAlternateForm(character))
        {
            if (Bindings.Count > 0 || UnarmedAnchors.Count > 0 || _weaponClass.Length > 0) Clear("alternate form");
            _localSkeletonRoot = null;
            _lastConfirmedNativeClass = "";
            _detectedWeaponClass = "none";
            return;
        }
        // Full evaluation runs at most every 0.12 s. Ticks in between only refresh the existing
        // bindings.
        if (now < _nextTick) { UpdateBindings(); return; }
        _nextTick = now + .12f;
        // With no support or no equipped weapon, the aura is removed and "none"/"MISSING" markers
        // are recorded.
        if (!ZalsavioStateService.State.Supported || !CommandService.TryGetEquippedWeapon(out var wpn, out _))
        { _detectedWeaponClass = "none"; _selectedAuraClass = "NONE"; _selectedAuraId = "MISSING"; _failureStage = "ITEM_NOT_DETECTED"; Clear("unbind"); return; }
        var st = ZalsavioStateService.State;
        if (st.SelectedWeaponAppearances.Count == 0)
        { _detectedWeaponClass = wpn; _selectedAuraClass = "NONE"; _selectedAuraId = "MISSING"; Clear("unbind"); return; }
        // When the item reports Unarmed, the fallbacks are tried in order. A still-active bound
        // renderer keeps the last native class. Two live hand anchors confirm Unarmed. Then a
        // visible inferred class is used, and finally visible geometry keeps the last native
        // class. If none of these match, the class stays Unarmed.
        if (!wpn.Equals("Unarmed", StringComparison.OrdinalIgnoreCase)) _lastConfirmedNativeClass = wpn;
        else if (!string.IsNullOrWhiteSpace(_lastConfirmedNativeClass) && Bindings.Any(b => b.Renderer != null && b.Renderer.gameObject.activeInHierarchy)) wpn = _lastConfirmedNativeClass;
        else if (UnarmedAnchors.Count == 2 && UnarmedAnchors.All(a => a.Hand != null && a.Root != null && a.Hand.gameObject.activeInHierarchy)) wpn = "Unarmed";
        else if (TryInferVisibleLocalWeaponClass(out var visibleClass)) wpn = visibleClass;
        else if (!string.IsNullOrWhiteSpace(_lastConfirmedNativeClass) && HasVisibleLocalWeaponGeometry()) wpn = _lastConfirmedNativeClass;
        _detectedWeaponClass = wpn; _selectedAuraClass = "NONE"; _selectedAuraId = "MISSING";
        // Legacy known-good classes skip the unlock check, and if the catalog lacks the entry they
        // use a built-in legacy presentation.
        bool knownGood = WeaponAuraProfile.IsLegacyKnownGood(wpn);
        if (!TrySelectedAppearance(st, wpn, out var aprId)) { ReportEarlyFailure(wpn, "SELECTION_MISSING"); Clear("unbind"); return; }
        if (!st.UnlockedWeaponAppearances.Contains(aprId) && !knownGood) { ReportEarlyFailure(wpn, "PRESENTATION_PROFILE_MISSING"); Clear("unbind"); return; }
        if (!st.WeaponAppearances.TryGetValue(aprId, out var apr)) { if (!knownGood) { ReportEarlyFailure(wpn, "CATALOG_ENTRY_MISSING"); Clear("unbind"); return; } apr = LegacyPresentation(wpn, aprId); }
        if (!apr.Operational || !apr.SupportsVfx) { ReportEarlyFailure(wpn, "PRESENTATION_PROFILE_MISSING"); Clear("unbind"); return; }
        // A class set to FullSkin mode gets no aura and is reported the same way as a missing
        // presentation profile.
        if (st.WeaponAppearanceModes.TryGetValue(wpn, out var selectedMode) && selectedMode.Equals("FullSkin", StringComparison.OrdinalIgnoreCase))
        { ReportEarlyFailure(wpn, "PRESENTATION_PROFILE_MISSING"); Clear("unbind"); return; }
        _selectedAuraClass = apr.WeaponClass; _selectedAuraId = aprId;
        // A preview color always wins. Otherwise the selected color is used only if "class:color"
        // is owned, so Greatsword with Ember selected needs "Greatsword:Ember"; in every other
        // case VoidPurple is used.
        string requestedColor = _previewColorId ?? (st.SelectedWeaponAuraColors.TryGetValue(wpn, out var owned) && st.OwnedWeaponAuraColors.Contains(wpn + ":" + owned) ? owned : "VoidPurple");
        // Any case-insensitive change of class, appearance or color restarts the binding through
        // Begin. An unchanged selection keeps the existing bindings.
        if (!_weaponClass.Equals(wpn, StringComparison.OrdinalIgnoreCase) || !_appearance.Equals(aprId, StringComparison.OrdinalIgnoreCase) || !_colorId.Equals(requestedColor, StringComparison.OrdinalIgnoreCase)) Begin(wpn, apr, requestedColor);
        RemoveInvalid();
        // A complete binding (two anchored hands for Unarmed, or all renderers Active) is
        // rescanned every 4 s. An incomplete one is retried every 0.35 s.
        if (now >= _nextScan) { bool complete = _weaponClass.Equals("Unarmed", StringComparison.OrdinalIgnoreCase) ? UnarmedAnchors.Count == 2 && UnarmedAnchors.All(a => a.Hand != null && a.Root != null) : Bindings.Count > 0 && Bindings.All(b => b.Renderer != null && b.State == BindingState.Active); _nextScan = now + (complete ? 4f : .35f); Resolve(); }
        UpdateBindings();
    }
    internal static void LateTick() { }
    /// <summary>
    /// Clears the old binding and records the new class, appearance and color profile, with
    /// intensity clamped to 0.65–1.5 (2.0 becomes 1.5). It then bumps the revision counters and
    /// resolves immediately, scheduling the next scan in 4 s if that produced bindings and in 0.35
    /// s if it did not.
    /// </summary>
    private static void Begin(string weaponClass, VoidWeaponAppearanceUiState appearance, string colorId)
    {
        Clear("weapon or appearance changed"); _weaponClass = weaponClass; _appearance = appearance.Id; _colorProfile = WeaponAuraColorProfile.Get(colorId); _colorId = _colorProfile.Id; _primary = _colorProfile.Surface; _secondary = _colorProfile.Emission; _intensity = Mathf.Clamp(appearance.AuraIntensity, .65f, 1.5f); _boundAt = Time.unscaledTime; _revision++; _failureStage = "NONE"; _rebinds++; _lastRebindReason = "selection/equipment change"; Resolve(); _nextScan = Time.unscaledTime + (Bindings.Count > 0 ? 4 : .35f);
    }
}
