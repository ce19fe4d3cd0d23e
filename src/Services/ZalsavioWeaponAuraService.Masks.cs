/*
 * Audits, tests and applies surface-aura settings on a binding's aura materials, index-paired with
 * its original shared materials. LogShaderAudit logs each MasterLit original's shader properties
 * and emission candidates. ApplyHdrTest resets each aura slot from its original, then writes fixed
 * HDR colours or a generated one-pixel channel mask and reads them back. ApplyDerivedMasks takes a
 * mask lease per matching slot, applies surface tuning and checks the result by readback. New
 * leases replace binding.MaskLeases only when every slot succeeds; on failure the slots are
 * restored and the new leases disposed before rethrowing.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Grimoire.Core.Access;
using ProjectM;
using ProjectM.Network;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Grimoire.Services;

internal static partial class ZalsavioWeaponAuraService
{
    /// <summary>
    /// Originals and clones are paired by index, and a clone slot past the end of clones is logged
    /// as "none". Only materials whose shader name contains Shader_MasterLit, in any letter case,
    /// are audited; null originals and null shaders are skipped.
    /// </summary>
    private static void LogShaderAudit(Binding binding, Material[] originals, Material[] clones)
    {
        for (int i = 0; i < originals.Length; i++)
        {
            Material original = originals[i];
            if (original == null)
                continue;
            Material? clone = i < clones.Length ? clones[i] : null;
            Shader shader = original.shader;
            if (shader == null || !shader.name.Contains("Shader_MasterLit", StringComparison.OrdinalIgnoreCase))
                continue;
            Plugin.LogSource.LogInfo($"[WeaponAura Native Material Audit] rendererId={binding.Renderer.GetInstanceID()} slot={i} Shader={shader.name} OriginalMaterial={original.name} OriginalKeywords={string.Join(',', original.shaderKeywords)} AuraKeywords={(clone == null ? "none" : string.Join(',', clone.shaderKeywords))}");
            // A failure while listing properties only logs a warning, so the summary line below
            // and the remaining slots are still audited.
            try
            {
                for (int property = 0; property < shader.GetPropertyCount(); property++)
                {
                    string name = shader.GetPropertyName(property);
                    UnityEngine.Rendering.ShaderPropertyType type = shader.GetPropertyType(property);
                    // Only Color, Float/Range and Texture values are read; other types log "n/a".
                    // Floats print with up to three decimals, so 0.5 prints as "0.5".
                    string value = type switch
                    {
                        UnityEngine.Rendering.ShaderPropertyType.Color => original.GetColor(name).ToString(),
                        UnityEngine.Rendering.ShaderPropertyType.Float or UnityEngine.Rendering.ShaderPropertyType.Range => original.GetFloat(name).ToString("0.###"),
                        UnityEngine.Rendering.ShaderPropertyType.Texture => original.GetTexture(name)?.name ?? "none",
                        _ => "n/a"
                    };
                    Plugin.LogSource.LogInfo($"[WeaponAura Shader Property] index={property} name={name} type={type} original={value}");
                }
            }
            catch (Exception exception)
            {
                Plugin.LogSource.LogWarning($"[WeaponAura Shader Audit] enumeration failed: {exception.Message}");
            }
            // Each list holds the original's properties of the given types that the predicate
            // accepts. The summary reports just the first colour and strength match, but every
            // toggle with its value and every mask with its texture name.
            var emissionColors = ShaderProperties(original, IsEmissionColor, UnityEngine.Rendering.ShaderPropertyType.Color);
            var emissionStrengths = ShaderProperties(original, IsEmissionStrength, UnityEngine.Rendering.ShaderPropertyType.Float, UnityEngine.Rendering.ShaderPropertyType.Range);
            var emissionToggle = ShaderProperties(original, IsEmissionToggle, UnityEngine.Rendering.ShaderPropertyType.Float, UnityEngine.Rendering.ShaderPropertyType.Range);
            var emissionMask = ShaderProperties(original, IsEmissionMask, UnityEngine.Rendering.ShaderPropertyType.Texture);
            // BaseTint is always reported as SUPPORTED. The verified base property is the first
            // WeaponTinting.BaseColorNames entry the material has. The keyword match looks for
            // EMISS or GLOW in any case, and the visibility fields stay MANUAL because they need a
            // visual check.
            Plugin.LogSource.LogInfo($"[WeaponAura Shader Audit] Shader={shader.name} BaseTint=SUPPORTED VerifiedBaseProperty={WeaponTinting.BaseColorNames.FirstOrDefault(original.HasProperty) ?? "none"} Emission={(emissionColors.Count > 0 ? "CANDIDATE_FOUND" : "UNSUPPORTED")} VerifiedEmissionColorProperty={(emissionColors.Count == 0 ? "none" : emissionColors[0])} VerifiedEmissionStrengthProperty={(emissionStrengths.Count == 0 ? "none" : emissionStrengths[0])} EmissionToggle={(emissionToggle.Count == 0 ? "none" : string.Join(',', emissionToggle.Select(x => $"{x}={original.GetFloat(x):0.###}")))} EmissionKeyword={original.shaderKeywords.FirstOrDefault(x => x.Contains("EMISS", StringComparison.OrdinalIgnoreCase) || x.Contains("GLOW", StringComparison.OrdinalIgnoreCase)) ?? "none"} EmissionMask={(emissionMask.Count == 0 ? "none" : string.Join(',', emissionMask.Select(x => $"{x}/{original.GetTexture(x)?.name ?? "none"}")))} EmissiveSurfaceVisible=MANUAL BloomVisible=MANUAL");
        }
    }

    /// <summary>
    /// test picks which emission property gets which colour. A non-empty maskChannels only changes
    /// case 4 and the logged label. ReleaseMasks runs first, and each slot is then reset from its
    /// original so one test's values don't stack on the last.
    /// </summary>
    private static void ApplyHdrTest(Binding binding, int test, string maskChannels)
    {
        ReleaseMasks(binding);
        // Three rising HDR intensities, all far above 1 in every RGB channel. Test 1 uses the
        // first, test 3 the last, and tests 2, 4, 5 and 6 the middle one.
        var emission = new Color(100f, 15f, 475f, 1f);
        var emissiveColor = new Color(150f, 25f, 700f, 1f);
        var blatantColor = new Color(220f, 40f, 1000f, 1f);
        // Stops at the shorter of the two arrays, so slots with no pair are left alone.
        for (int i = 0; i < binding.AuraMaterials.Length && i < binding.OriginalSharedMaterials.Length; i++)
        {
            Material target = binding.AuraMaterials[i];
            Material source = binding.OriginalSharedMaterials[i];
            if (target == null || source == null)
                continue;
            int materialId = target.GetInstanceID();
            target.CopyPropertiesFromMaterial(source);
            const string UberPrimaryEmissiveColorProperty = "_EmissiveColor";
            const string UberPrimaryEmissionColorProperty = "_EmissionColor";
            const string MaskMapProperty = "_MaskMap";
            // A test value outside 1–6 leaves the copied original values in place, and only the
            // readback is logged.
            switch (test)
            {
                case 1:
                    if (target.HasProperty(UberPrimaryEmissiveColorProperty))
                        target.SetColor(UberPrimaryEmissiveColorProperty, emission);
                    break;
                case 2:
                    if (target.HasProperty(UberPrimaryEmissiveColorProperty))
                        target.SetColor(UberPrimaryEmissiveColorProperty, emissiveColor);
                    break;
                case 3:
                    if (target.HasProperty(UberPrimaryEmissiveColorProperty))
                        target.SetColor(UberPrimaryEmissiveColorProperty, blatantColor);
                    break;
                case 4:
                    if (target.HasProperty(UberPrimaryEmissiveColorProperty))
                        target.SetColor(UberPrimaryEmissiveColorProperty, emissiveColor);
                    // An empty channel string uses the white texture. Otherwise a 1×1 mask is
                    // built at the current strength; for example "RB" at 0.5 gives pixel (0.5, 0,
                    // 0.5, 0).
                    if (target.HasProperty(MaskMapProperty))
                        target.SetTexture(MaskMapProperty, string.IsNullOrEmpty(maskChannels) ? Texture2D.whiteTexture : CreateChannelMask(maskChannels, MaskStrengths[_maskStrengthIndex]));
                    break;
                case 5:
                    if (target.HasProperty(UberPrimaryEmissionColorProperty))
                        target.SetColor(UberPrimaryEmissionColorProperty, emissiveColor);
                    break;
                case 6:
                    if (target.HasProperty(UberPrimaryEmissiveColorProperty))
                        target.SetColor(UberPrimaryEmissiveColorProperty, emissiveColor);
                    if (target.HasProperty(UberPrimaryEmissionColorProperty))
                        target.SetColor(UberPrimaryEmissionColorProperty, emissiveColor);
                    break;
            }
            string baseColor = ReadColor(target, "_BaseColor");
            string emissiveReadback = ReadColor(target, UberPrimaryEmissiveColorProperty);
            string emissionReadback = ReadColor(target, UberPrimaryEmissionColorProperty);
            string emissionMaskReadback = target.HasProperty(MaskMapProperty) ? target.GetTexture(MaskMapProperty)?.name ?? "none" : "unsupported";
            Plugin.LogSource.LogInfo($"[WeaponAura HDR Test] RendererId={binding.Renderer.GetInstanceID()} MaterialId={materialId} Shader={target.shader?.name ?? "none"} test={(string.IsNullOrEmpty(maskChannels) ? $"TEST_{test}" : $"MASK_{maskChannels}_{MaskStrengths[_maskStrengthIndex]:0.00}")} _BaseColor={baseColor} {UberPrimaryEmissiveColorProperty}={emissiveReadback} {UberPrimaryEmissionColorProperty}={emissionReadback} {MaskMapProperty}={emissionMaskReadback} Keywords={string.Join(',', target.shaderKeywords)} MaterialInstanceSameAsPrevious={materialId == target.GetInstanceID()} EmissiveSurfaceVisible=MANUAL BloomVisible=MANUAL");
        }
    }

    /// <summary>
    /// Reports "unsupported" instead of reading a property the material lacks.
    /// </summary>
    private static string ReadColor(Material material, string key)
    {
        return material.HasProperty(key) ? material.GetColor(key).ToString() : "unsupported";
    }

    /// <summary>
    /// Only one static mask texture exists at a time: each call destroys the previous one, so only
    /// the latest generated mask stays valid. Channel letters are matched case-sensitively, so "r"
    /// sets nothing.
    /// </summary>
    private static Texture2D CreateChannelMask(string channels, float strength)
    {
        if (_channelMaskTexture != null)
            UnityEngine.Object.Destroy(_channelMaskTexture);
        _channelMaskTexture = new Texture2D(1, 1)
        {
            name = $"Zalsavio.MaskChannel.{channels}.{strength:0.00}"
        };
        var pixel = new Color(
            channels.Contains('R') ? strength : 0f,
            channels.Contains('G') ? strength : 0f,
            channels.Contains('B') ? strength : 0f,
            channels.Contains('A') ? strength : 0f);
        _channelMaskTexture.SetPixel(0, 0, pixel);
        // Uploads the single pixel with no mipmaps and keeps the texture CPU-readable.
        _channelMaskTexture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        return _channelMaskTexture;
    }

    /// <summary>
    /// Reapplies the current surface tuning to every matching aura material on active bindings that
    /// hold at least one mask lease. Bindings in other states are skipped.
    /// </summary>
    internal static void RefreshSurfaceTuning()
    {
        foreach (var binding in Bindings.Where(b => b.State == BindingState.Active && b.MaskLeases.Count > 0))
        {
            foreach (var material in binding.AuraMaterials)
                if (material != null && ZalsavioMaskAlphaService.Matches(material))
                    ZalsavioAuraSurfaceTuning.Apply(material);
        }
    }

    private static void ApplyDerivedMasks(Binding binding)
    {
        var targetEmission = ZalsavioAuraSurfaceTuning.Emission;
        var newLeases = new List<ZalsavioMaskAlphaService.Lease>();
        try
        {
            for (int i = 0; i < binding.AuraMaterials.Length && i < binding.OriginalSharedMaterials.Length; i++)
            {
                var target = binding.AuraMaterials[i];
                var source = binding.OriginalSharedMaterials[i];
                // Slots with a null aura material, or a source that Matches rejects, are skipped
                // without being reset.
                if (target == null || !ZalsavioMaskAlphaService.Matches(source)) continue;
                // Every slot uses the A_ONLY profile at strength 1f.
                var mode = ZalsavioMaskAlphaService.Profile.A_ONLY;
                var lease = ZalsavioMaskAlphaService.Acquire(source.GetTexture("_MaskMap"), 1f, mode);
                // The reset comes before the lease check, so a slot whose acquisition fails still
                // ends up with its original properties.
                target.CopyPropertiesFromMaterial(source);
                // A null lease is not an error: it logs the service Status, and the other slots
                // continue.
                if (lease == null)
                {
                    Plugin.LogSource.LogWarning($"[WeaponAura Mask Derivation] SurfaceAura=INACTIVE reason={ZalsavioMaskAlphaService.Status}");
                    continue;
                }
                newLeases.Add(lease);
                target.SetTexture("_MaskMap", lease.Texture);
                ZalsavioAuraSurfaceTuning.Apply(target);
                // Confirms by readback that the assignments took effect. The mask is compared by
                // instance ID. The emission is compared exactly with Color.Equals, so the tuning
                // must write _EmissiveColor as exactly ZalsavioAuraSurfaceTuning.Emission.
                var assignedMask = target.GetTexture("_MaskMap")?.GetInstanceID();
                var expectedMask = lease.Texture.GetInstanceID();
                bool maskMatch = assignedMask == expectedMask;
                var observedEmission = target.GetColor("_EmissiveColor");
                bool emissionMatch = observedEmission.Equals(targetEmission);
                if (Plugin.WeaponAuraDiagnostics.Value)
                    Plugin.LogSource.LogInfo($"[WeaponAura Assignment Readback] RendererId={binding.Renderer.GetInstanceID()} Slot={i} AuraMaterialId={target.GetInstanceID()} ExpectedMaskId={lease.Texture.GetInstanceID()} ObservedMaskId={target.GetTexture("_MaskMap")?.GetInstanceID()} Match={maskMatch} ExpectedEmission={targetEmission} ObservedEmission={target.GetColor("_EmissiveColor")} EmissionMatch={emissionMatch}");
                if (!maskMatch || !emissionMatch)
                    throw new InvalidOperationException("Aura mask/emission assignment readback failed.");
                // Set after the first verified slot and never cleared here, even if a later slot
                // fails.
                binding.CanRenderEmission = true;
            }
        }
        catch
        {
            // Restores every slot that has both materials, including slots this call never
            // touched, so no aura material keeps a partial mask or emission.
            for (int i = 0; i < binding.AuraMaterials.Length; i++)
                if (binding.AuraMaterials[i] != null && binding.OriginalSharedMaterials[i] != null)
                    binding.AuraMaterials[i].CopyPropertiesFromMaterial(binding.OriginalSharedMaterials[i]);
            // Only the new leases are disposed; the existing binding.MaskLeases stay intact. The
            // rethrow then passes the failure to the caller.
            foreach (var replacement in newLeases)
                replacement.Dispose();
            throw;
        }
        // Old leases are disposed only after every slot has its new texture, and then replaced. If
        // no slot gained a lease, the binding ends with an empty list.
        foreach (var lease in binding.MaskLeases)
            lease.Dispose();
        binding.MaskLeases.Clear();
        binding.MaskLeases.AddRange(newLeases);
    }
}
