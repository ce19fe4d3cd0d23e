/*
 * Binds a weapon renderer to per-slot aura material copies, an optional glow overlay and optional
 * spatial effects. Bind refuses renderers the service owns, renderers already bound, and material
 * sets that fail the ownership check. It then records a Binding holding the renderer's original
 * state and discovered shader properties. InstallAuraMaterials copies each slot, tints the copies
 * through ConfigureAuraMaterial or ApplySelectedColor, assigns them, and checks the assignment by
 * reading it back. If any step throws, Bind restores the original slots and destroys the copies.
 * The name predicates at the end classify shader property names for ShaderProperties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Unity.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Grimoire.Services;

internal static partial class ZalsavioWeaponAuraService
{
    /// <summary>
    /// Needs _weaponClass and _colorId to be set, because both are dereferenced with !. The binding
    /// joins Bindings before installation, so a renderer whose bind fails stays listed as Failed.
    /// The duplicate check below then blocks any retry for it.
    /// </summary>
    static void Bind(Renderer renderer, string path, bool spatialEffects = true)
    {
        var rendererId = renderer.GetInstanceID();
        // Renderers the service owns are logged as an error and skipped before any native material
        // is read or replaced.
        if (IsOwnedRenderer(renderer))
        {
            Plugin.LogSource.LogError($"[WeaponAura] AURA_SELF_DISCOVERY rendererId={rendererId}; excluded before native binding.");
            return;
        }
        // Instance IDs are compared rather than references. A live binding, or a failed one left
        // in the list, makes this a silent no-op.
        if (Bindings.Any(x => x.Renderer != null && x.Renderer.GetInstanceID() == rendererId)) return;
        Material[] original = renderer.sharedMaterials;
        if (!ZalsavioAuraMaterialOwnership.Trustworthy(original, rendererId)) return;
        // The renderer's current property block is captured and stored as Original alongside a
        // copy of the shared material array.
        var properties = new MaterialPropertyBlock(); renderer.GetPropertyBlock(properties);
        var binding = new Binding
        {
            Renderer = renderer,
            RendererInstanceId = rendererId,
            Path = path,
            Original = properties,
            OriginalSharedMaterials = original.ToArray(),
            ShaderNames = string.Join(',', renderer.sharedMaterials.Where(x => x != null).Select(x => x.shader?.name ?? "no-shader").Distinct()),
            MaterialNames = string.Join(',', renderer.sharedMaterials.Where(x => x != null).Select(x => x.name).Distinct()),
            VerifiedProperties = DiscoverProperties(renderer),
            BindingId = HashCode.Combine(renderer.GetInstanceID(), _weaponClass, _appearance)
        };
        Bindings.Add(binding);
        _rendererAdds++;
        try
        {
            // A false return, meaning no non-null slot or a failed ownership check, marks the
            // binding Failed without throwing. The overlay is then skipped, but geometry lookup
            // still runs.
            if (!InstallAuraMaterials(binding, original, "initial bind")) binding.State = BindingState.Failed;
            if (binding.State != BindingState.Failed && WeaponAuraProfile.For(_weaponClass!).Enabled)
            {
                binding.GlowOverlay=ZalsavioGlowOverlay.Create(renderer,_weaponClass!,binding.BindingId);
                binding.GlowOverlay?.SetProductionColor(_colorProfile.Outline,_colorProfile.OutlineIntensity);
                // Only the White colour id widens the overlay, to 1.12; every other colour keeps
                // 1.
                binding.GlowOverlay?.SetProductionExpansion(_colorId!.Equals("White",StringComparison.OrdinalIgnoreCase)?1.12f:1f);
            }
            // Missing geometry is not fatal. The installed material copies stay on the renderer
            // and the binding still becomes Active unless already Failed; only spatial effects are
            // left out.
            if (!TryLocalGeometry(renderer, out var mesh, out var meshTransform, out var bounds, out var geometryFailure))
            {
                binding.MeshName = "UNAVAILABLE"; _lastBindFailure = $"{renderer.GetType().Name} {path}: {geometryFailure}; native material instance remains active, spatial effects unavailable";
                Plugin.LogSource.LogWarning($"[WeaponAura] {_lastBindFailure}");
                if (binding.State != BindingState.Failed) binding.State = BindingState.Active;
                return;
            }
            binding.LocalBounds = bounds;
            binding.MeshName = mesh!.name; binding.Mesh = mesh; binding.MeshTransform = meshTransform;
            // With spatialEffects false the binding keeps its materials and overlay and skips
            // AddEffects.
            if (spatialEffects) AddEffects(binding);
            if (binding.State != BindingState.Failed) binding.State = BindingState.Active;
        }
        catch (Exception exception)
        {
            // Slots are pointed back at the originals before the copies are destroyed, so the
            // renderer is not left referencing destroyed materials. The failed binding stays in
            // Bindings.
            ZalsavioAuraMaterialOwnership.RestoreOwnedSlots(renderer, binding.OriginalSharedMaterials, binding.AuraMaterials);
            DestroyAuraMaterials(binding);
            binding.State = BindingState.Failed;
            binding.GlowOverlay?.Dispose();
            binding.GlowOverlay = null;
            Plugin.LogSource.LogWarning($"[WeaponAura] BindingFailed rendererId={rendererId}; rolled back; no automatic creation retry: {exception.Message}");
        }
    }

    /// <summary>
    /// Puts a root at the world bounds centre, converted into renderer-local space, with two
    /// shadowless point lights on its local X axis. The first light uses _primary and the second
    /// _secondary.
    /// </summary>
    static void AddHybridGlow(Binding binding)
    {
        var bounds = binding.Renderer.bounds;
        var root = new GameObject("Grimoire.Zalsavio.HybridGlow");
        root.transform.SetParent(binding.Renderer.transform, false);
        root.transform.localPosition = binding.Renderer.transform.InverseTransformPoint(bounds.center);
        binding.Effects=root;
        // Example: an extents magnitude of 1 gives 0.75, which is inside [0.45, 1.35]. The lights
        // then sit at ±0.135 with range 0.885 and intensity 1.15 × _intensity.
        var radius = Mathf.Clamp(bounds.extents.magnitude * 0.75f, 0.45f, 1.35f);
        for (var i = 0; i < 2; i++)
        {
            var side = new GameObject("WeaponGlow_" + i);
            side.transform.SetParent(root.transform, false);
            side.transform.localPosition = new(i == 0 ? -0.18f * radius : 0.18f * radius, 0, 0);
            var light = side.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = i == 0 ? _primary : _secondary;
            light.range = radius * 1.18f;
            light.intensity = 1.15f * _intensity;
            light.shadows = LightShadows.None;
        }
    }

    static void AddBoundsEffects(Binding binding)
    {
        // If neither shader exists, no effect objects are made and Effects stays unset.
        var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
        if (shader == null) return;
        // One effect material is created lazily and then shared by every binding's trail.
        _effectMaterial ??= new Material(shader) { name = "Grimoire.ZalsavioWeaponEffects.Instance" };
        var bounds = binding.Renderer.bounds;
        var size = bounds.size;
        // Picks the longest bounds dimension, with ties favouring x and then y. For example, a
        // size of (0.2, 1.4, 0.3) gives up.
        var axis = size.x >= size.y && size.x >= size.z ? Vector3.right : size.y >= size.z ? Vector3.up : Vector3.forward;
        // Half the extent along the chosen axis, floored at 0.18; the example size gives 0.7.
        var length = Mathf.Max(0.18f, Vector3.Dot(bounds.extents, Abs(axis)));
        // Pistols get two anchors and every other class gets three.
        var anchorCount = _weaponClass!.Equals("Pistols", StringComparison.OrdinalIgnoreCase) ? 2 : 3;
        var root = new GameObject("Grimoire.Zalsavio.HybridWeaponAura");
        root.transform.SetParent(binding.Renderer.transform, false); binding.Effects = root;
        for (var anchor = 0; anchor < anchorCount; anchor++)
        {
            // Spreads anchors evenly from -0.68 to 0.68 of length. Three anchors sit at -0.68, 0
            // and 0.68; two sit at the ends.
            var along = anchorCount == 1 ? 0 : Mathf.Lerp(-0.68f, 0.68f, anchor / (float)(anchorCount - 1));
            var world = bounds.center + axis * length * along;
            // Anchors that fail validation are counted in InvalidAnchors and create nothing.
            // Anchors counts only those actually built.
            if (!AnchorValid(binding.Renderer, world, length))
            { binding.InvalidAnchors++; continue; }
            var node = new GameObject("ValidatedBoundsVoidAnchor");
            node.transform.SetParent(root.transform, false);
            node.transform.localPosition = binding.Renderer.transform.InverseTransformPoint(world);
            // For the example size, min(max(0.2, 0.3), 1.4) × 0.18 + 0.7 × 0.045 = 0.0855, which
            // stays inside [0.08, 0.28]. The light range 0.0855 × 4.5 = 0.385 is then raised to
            // 0.55.
            var radius = Mathf.Clamp(Mathf.Min(Mathf.Max(size.x, size.z), size.y) * 0.18f + length * 0.045f, 0.08f, 0.28f);
            // The third argument differs for each anchor (0, 71, 142), and colours alternate
            // between primary and secondary by parity.
            Wisp(node.transform, radius, anchor * 71f, anchor % 2 == 0 ? _primary : _secondary);
            var light = node.AddComponent<Light>(); light.type = LightType.Point;
            light.color = anchor % 2 == 0 ? _primary : _secondary;
            light.range = Mathf.Clamp(radius * 4.5f, 0.55f, 1.45f); light.intensity = 1.05f * _intensity; light.shadows = LightShadows.None;
            binding.Anchors++;
        }
        // The trail sits at 0.78 of length, just beyond the outermost anchor at 0.68.
        var trailAlong = 0.78f;
        var trailWorld = bounds.center + axis * length * trailAlong;
        // An invalid trail position returns early, which also skips CacheAnimatedLayers and the
        // summary log.
        if (!AnchorValid(binding.Renderer, trailWorld, length))
        { binding.InvalidAnchors++; return; }
        var trailObject = new GameObject("Grimoire.Zalsavio.ValidatedMotionTrail");
        trailObject.transform.SetParent(root.transform, false);
        trailObject.transform.localPosition = binding.Renderer.transform.InverseTransformPoint(trailWorld);
        var profile = ClassProfile();
        // The trail is registered as owned, so Bind refuses it. Example width: 0.7 × 0.1 × a
        // TrailWidth of 1 = 0.07, inside [0.04, 0.18]. The trail fades from 0.82 alpha to 0 and is
        // created with emitting off.
        var trail = trailObject.AddComponent<TrailRenderer>(); RegisterOwnedRenderer(trail); trail.material = _effectMaterial; trail.time = profile.TrailLifetime; trail.startWidth = Mathf.Clamp(length * 0.1f * profile.TrailWidth, 0.04f, 0.18f); trail.endWidth = 0; trail.startColor = new Color(_primary.r,_primary.g,_primary.b,.82f); trail.endColor = new Color(_secondary.r,_secondary.g,_secondary.b,0); trail.minVertexDistance=.035f; trail.emitting = false; binding.Trail = trail;
        CacheAnimatedLayers(binding);
        Plugin.LogSource.LogInfo($"[WeaponAura] Hybrid bounds effects created: class={_weaponClass}, anchors={binding.Anchors}, invalid={binding.InvalidAnchors}, trail={binding.Trail!=null}.");
    }

    /// <summary>
    /// Collects the union of property names across every non-null material's shader. If enumeration
    /// throws, only a fixed list of colour keys is checked, using HasProperty. The result is "none"
    /// when nothing is found.
    /// </summary>
    static string DiscoverProperties(Renderer renderer)
    {
        var values = new HashSet<string>(StringComparer.Ordinal);
        foreach (var material in renderer.sharedMaterials.Where(x => x != null))
        {
            var shader = material.shader;
            if (shader == null) continue;
            try { for (var i = 0; i < shader.GetPropertyCount(); i++) values.Add(shader.GetPropertyName(i)); }
            catch { foreach (var key in new[] { "_BaseColor", "_Color", "_TintColor", "_RimColor", "_EmissionColor", "_EmissiveColor" }) if (material.HasProperty(key)) values.Add(key); }
        }
        return values.Count == 0 ? "none" : string.Join(',', values);
    }

    static bool InstallAuraMaterials(Binding binding, Material[] originals, string reason)
    {
        // An empty array, or one with only null slots, has nothing to copy and reports failure.
        if (originals.Length == 0 || originals.All(x => x == null)) return false;
        // A second install on the same Binding throws. Inside Bind this lands in the catch and
        // becomes a rollback.
        if (binding.CreationAttempted)
            throw new InvalidOperationException("DuplicateAuraMaterialCreation: one creation attempt per binding generation.");
        if (!ZalsavioAuraMaterialOwnership.Trustworthy(originals, binding.Renderer.GetInstanceID())) return false;
        // The flag is set before any copy exists, so a partial failure still uses up the one
        // attempt.
        binding.CreationAttempted = true;
        // The copy array matches the original length and null slots stay null, so slot indices
        // keep their original layout.
        binding.AuraMaterials = new Material[originals.Length];
        if (Plugin.WeaponAuraDiagnostics.Value) Plugin.LogSource.LogInfo($"[WeaponAura Material Layout] RendererId={binding.RendererInstanceId} OriginalNativeMaterialCount={originals.Length}; preserving genuine slot layout, no glow slot appended.");
        var created = false;
        var baseColor = false;
        var emissive = false;
        var rim = false;
        for (var i = 0; i < originals.Length; i++)
        {
            var original = originals[i];
            if (original == null) continue;
            var aura = ZalsavioAuraMaterialOwnership.Create(binding, binding.Renderer.GetInstanceID(), i, original);
            binding.AuraMaterials[i] = aura;
            created = true;
            ConfigureAuraMaterial(aura, _materialTestMode, ref baseColor, ref emissive, ref rim);
        }
        binding.CanTintBase = baseColor;
        binding.CanRenderEmission = emissive;
        binding.CanRenderRim = rim;
        binding.MaterialDiagnostics = string.Join(";", binding.AuraMaterials.Where(m => m != null).Select(m => $"id={m.GetInstanceID()},name={m.name},shader={m.shader?.name ?? "none"},keywords={string.Join('+', m.shaderKeywords)},base={HasAny(m,"_BaseColor","_Color","_TintColor")},emission={HasAny(m,"_EmissionColor","_EmissiveColor","_EmissionTint","_EmissionStrength","_EmissiveIntensity","_EmissionIntensity")},rim={HasAny(m,"_RimColor","_FresnelColor","_BlinkColor")}"));
        // In Final mode, or with a derived mask active, masks are applied before the colour.
        // Otherwise only a Greatsword with a positive HDR test number gets the HDR test. Any other
        // case keeps only the ConfigureAuraMaterial changes.
        if (created && (_materialTestMode == NativeMaterialTestMode.Final || _derivedMaskActive))
        {
            ApplyDerivedMasks(binding); ApplySelectedColor(binding);
        }
        else if (created && _weaponClass!.Equals("Greatsword", StringComparison.OrdinalIgnoreCase) && _hdrTestNumber>0)
            ApplyHdrTest(binding,_hdrTestNumber,_activeDiagnosticMaskChannels);
        if (created)
        {
            // The assignment is read back and compared slot by slot. A mismatch logs an audit and
            // throws, which Bind turns into a rollback.
            binding.Renderer.sharedMaterials = binding.AuraMaterials!;
            binding.GlowVerified = MaterialsMatch(binding.Renderer.sharedMaterials, binding.AuraMaterials!);
            if (!binding.GlowVerified) { LogLiveAuraAudit(binding); throw new InvalidOperationException("Aura renderer material assignment readback failed."); }
        }
        return created;
    }

    /// <summary>
    /// Only the first base-colour property present is tinted, and its alpha is kept. Masked
    /// materials move 18% from near-black toward Surface; others move 34% from their own colour
    /// toward Surface. Then the first emission-colour property gets Emission × EmissionIntensity
    /// with alpha 1, and the first emission-strength property gets EmissionIntensity.
    /// </summary>
    static void ApplySelectedColor(Binding binding)
    {
        foreach (var material in binding.AuraMaterials!.Where(x => x != null))
        {
            // Masking needs at least one mask lease and a material accepted by the mask alpha
            // service.
            var masked = binding.MaskLeases.Count > 0 && ZalsavioMaskAlphaService.Matches(material);
            foreach (var property in new[] { "_BaseColor", "_Color", "_TintColor" })
            {
                if (!material.HasProperty(property)) continue;
                var original = material.GetColor(property);
                var surface = masked
                    ? Color.Lerp(new Color(.018f,.014f,.028f,1), _colorProfile.Surface, .18f)
                    : Color.Lerp(original, _colorProfile.Surface, .34f);
                surface.a = original.a;
                material.SetColor(property, surface);
                break;
            }
            var colorNames = ShaderProperties(material, IsEmissionColor, UnityEngine.Rendering.ShaderPropertyType.Color);
            if (colorNames.Count > 0)
            {
                var emission = _colorProfile.Emission * _colorProfile.EmissionIntensity;
                emission.a = 1; material.SetColor(colorNames[0], emission);
            }
            var strengthNames = ShaderProperties(material, IsEmissionStrength,
                UnityEngine.Rendering.ShaderPropertyType.Float, UnityEngine.Rendering.ShaderPropertyType.Range);
            if (strengthNames.Count > 0) material.SetFloat(strengthNames[0], _colorProfile.EmissionIntensity);
        }
    }
    /// <summary>
    /// The flags are passed by ref, so across all slots they end up true if any material was
    /// changed. In Final mode nothing is changed here, because colour comes from
    /// ApplySelectedColor.
    /// </summary>
    static void ConfigureAuraMaterial(Material material, NativeMaterialTestMode mode, ref bool baseColor, ref bool emissive, ref bool rim)
    {
        if(mode==NativeMaterialTestMode.Final)return;
        var green=new Color(.0f,1f,.08f,1f);
        var purple=new Color(.28f,.07f,.78f,1f);var violet=new Color(.52f,.2f,1f,1f);
        if(mode==NativeMaterialTestMode.FlatColor||(mode==NativeMaterialTestMode.Final&&!_weaponClass!.Equals("Greatsword",StringComparison.OrdinalIgnoreCase)))
        foreach(var key in new[]{"_BaseColor","_Color","_TintColor"}) if(material.HasProperty(key)){var original=material.GetColor(key);var color=mode==NativeMaterialTestMode.FlatColor?green:Color.Lerp(original,purple,.22f);color.a=original.a;material.SetColor(key,color);baseColor=true;break;}
        if(mode==NativeMaterialTestMode.Final&&!_weaponClass!.Equals("Greatsword",StringComparison.OrdinalIgnoreCase))
        {
        var emissionColors=ShaderProperties(material,IsEmissionColor,UnityEngine.Rendering.ShaderPropertyType.Color);
        if(emissionColors.Count>0){var color=violet*(2.4f*_intensity);color.a=1;material.SetColor(emissionColors[0],color);emissive=true;}
        var emissionStrengths=ShaderProperties(material,IsEmissionStrength,UnityEngine.Rendering.ShaderPropertyType.Float,UnityEngine.Rendering.ShaderPropertyType.Range);
        if(emissionStrengths.Count>0){material.SetFloat(emissionStrengths[0],2.2f*_intensity);emissive=true;}
        }
        // Rim mode sets every rim property present, not just the first, to violet × 5.
        if(mode==NativeMaterialTestMode.Rim)foreach(var key in new[]{"_RimColor","_FresnelColor","_BlinkColor"})if(material.HasProperty(key)){material.SetColor(key,violet*(mode==NativeMaterialTestMode.Rim?5f:1.8f));rim=true;}
    }
    /// <summary>
    /// Compares slot by slot with the ownership service's Same. Different lengths give false, and
    /// two empty arrays give true.
    /// </summary>
    static bool MaterialsMatch(Material[] current,Material[] expected)
    {
        if(current.Length!=expected.Length)return false;
        return current.Select((m,i)=>ZalsavioAuraMaterialOwnership.Same(m,expected[i])).All(x=>x);
    }
    static bool HasAny(Material material,params string[] keys) => keys.Any(material.HasProperty);
    static List<string> ShaderProperties(Material material,Func<string,bool> predicate,
        params UnityEngine.Rendering.ShaderPropertyType[] types)
    {
        // A null shader gives an empty list. Enumeration errors are swallowed, and names collected
        // before the error are still returned.
        var names=new List<string>();var shader=material.shader;if(shader==null)return names;
        try{for(var i=0;i<shader.GetPropertyCount();i++){var name=shader.GetPropertyName(i);if(predicate(name)&&types.Contains(shader.GetPropertyType(i)))names.Add(name);}}
        catch{}
        return names;
    }
    /// <summary>
    /// "_EmissionColor" and "_GlowColor" match here. "_EmissionIntensity" does not match here, but
    /// it matches IsEmissionStrength through "intensity".
    /// </summary>
    static bool IsEmissionColor(string name){var n=name.ToLowerInvariant();return(n.Contains("emission")||n.Contains("emissive")||n.Contains("glow"))&&n.Contains("color");}
    static bool IsEmissionStrength(string name){var n=name.ToLowerInvariant();return(n.Contains("emission")||n.Contains("emissive")||n.Contains("glow"))&&(n.Contains("intensity")||n.Contains("strength")||n.Contains("power")||n.Contains("hdr"));}
    /// <summary>
    /// Needs a glow-family word plus enable, use or toggle, all compared in lowercase.
    /// </summary>
    static bool IsEmissionToggle(string name){var n=name.ToLowerInvariant();return(n.Contains("emission")||n.Contains("emissive")||n.Contains("glow"))&&(n.Contains("enable")||n.Contains("use")||n.Contains("toggle"));}
    /// <summary>
    /// Needs a glow-family word plus "mask"; for example, "_EmissionMask" matches.
    /// </summary>
    static bool IsEmissionMask(string name){var n=name.ToLowerInvariant();return(n.Contains("emission")||n.Contains("emissive")||n.Contains("glow"))&&n.Contains("mask");}
}
