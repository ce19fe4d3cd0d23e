/*
 * Handles the per-binding effects of the weapon aura: an audit log comparing each aura material
 * with its original, restoring original mask textures and disposing mask leases, tearing down aura
 * materials, and building a motion trail under the weapon mesh. DestroyAuraMaterials runs
 * ReleaseMasks before releasing material ownership and then empties the binding's aura material
 * array. AddEffects reads the binding's local bounds and mesh transform and stores the created
 * host object and trail back on the binding.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Grimoire.Services
{
    internal static partial class ZalsavioWeaponAuraService
    {
        /// <summary>
        /// Logs one line per slot where both the aura and original materials exist. A slot counts
        /// as assigned only when the renderer's current shared material at that index matches the
        /// aura material under the ownership comparison.
        /// </summary>
        private static void LogLiveAuraAudit(Binding binding)
        {
            var materials = binding.Renderer.sharedMaterials;
            for (var slot = 0; slot < binding.AuraMaterials.Length; slot++)
            {
                var auraMaterial = binding.AuraMaterials[slot];
                var original = binding.OriginalSharedMaterials[slot];
                if (auraMaterial == null || original == null) continue;
                var observedMask = auraMaterial.HasProperty("_MaskMap") ? auraMaterial.GetTexture("_MaskMap") : null;
                var originalMask = original.HasProperty("_MaskMap") ? original.GetTexture("_MaskMap") : null;
                // A lease texture is reported only when its instance id equals the mask currently
                // on the aura material. Otherwise generated stays null and DerivedMaskAssigned
                // logs NO.
                var generated = binding.MaskLeases.FirstOrDefault(l =>
                    l.Texture != null && observedMask != null && l.Texture.GetInstanceID() == observedMask.GetInstanceID())?.Texture;
                var assigned = slot < materials.Length && ZalsavioAuraMaterialOwnership.Same(materials[slot], auraMaterial);
                var generatedAlive = "False";
                if (generated != null)
                {
                    // If IsCreated throws, the exception type name is logged and the audit
                    // continues.
                    try { generatedAlive = generated.IsCreated().ToString(); }
                    catch (Exception e) { generatedAlive = "UNKNOWN:" + e.GetType().Name; }
                }
                Plugin.LogSource.LogInfo($"[WeaponAura Live Aura Audit] RendererId={binding.Renderer.GetInstanceID()} Slot={slot} OriginalMaterialId={original.GetInstanceID()} AuraMaterialId={auraMaterial.GetInstanceID()} OriginalMaskId={originalMask?.GetInstanceID()} GeneratedMaskId={generated?.GetInstanceID()} AuraMaterialCurrentMaskId={observedMask?.GetInstanceID()} OriginalMaskName={originalMask?.name ?? "none"} AuraMaterialCurrentMaskName={observedMask?.name ?? "none"} BaseColor={ReadColor(auraMaterial, "_BaseColor")} EmissiveColor={ReadColor(auraMaterial, "_EmissiveColor")} EmissionColor={ReadColor(auraMaterial, "_EmissionColor")} MaterialAssignedToRenderer={(assigned ? "YES" : "NO")} RendererMaterialMatch={assigned} DerivedMaskAssigned={(generated != null ? "YES" : "NO")} GeneratedMaskAlive={generated != null} GeneratedMaskIsCreated={generatedAlive} MaskAlpha={MaskStrengths[_maskStrengthIndex]:0.000} SurfaceMode={_materialTestMode}");
            }
        }

        private static void ReleaseMasks(Binding binding)
        {
            // The loop is bounded by both arrays, so it stops at the shorter one. Each aura
            // material gets the original mask back before the leased textures are disposed below.
            for (var slot = 0; slot < binding.AuraMaterials.Length && slot < binding.OriginalSharedMaterials.Length; slot++)
            {
                if (binding.AuraMaterials[slot] != null && binding.OriginalSharedMaterials[slot] != null && binding.OriginalSharedMaterials[slot].HasProperty("_MaskMap"))
                    binding.AuraMaterials[slot].SetTexture("_MaskMap", binding.OriginalSharedMaterials[slot].GetTexture("_MaskMap"));
            }
            foreach (var lease in binding.MaskLeases)
            {
                lease.Dispose();
            }
            // Clearing the list keeps a later call from disposing the same leases again.
            binding.MaskLeases.Clear();
        }

        /// <summary>
        /// Skips materials without the property and prints a null texture as none. For example, two
        /// materials using mask A and one with no texture give "A,none".
        /// </summary>
        private static string MaskName(Material[] materials) =>
            string.Join(',', materials.Where(m => m != null && m.HasProperty("_MaskMap")).Select(m => m.GetTexture("_MaskMap")?.name ?? "none").Distinct());

        private static void DestroyAuraMaterials(Binding binding)
        {
            // Masks are restored and leases disposed while the aura materials are still on the
            // binding.
            ReleaseMasks(binding);
            ZalsavioAuraMaterialOwnership.Release(binding);
            binding.AuraMaterials = Array.Empty<Material>();
        }

        private static void AddEffects(Binding binding)
        {
            if (!TrailSupported(_weaponClass)) return;
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (shader == null) return;
            // The effect material is created once and reused by every binding's trail.
            if (_effectMaterial is null)
            {
                _effectMaterial = new Material(shader) { name = "Grimoire.ZalsavioWeaponGlamour.Instance" };
            }
            var bounds = binding.LocalBounds;
            var axis = DominantAxis(bounds.size);
            // The length is the bounds extents projected onto the dominant axis, with a floor of
            // 0.25. For example, extents (0.1, 0.8, 0.05) with a Y axis give 0.8.
            var length = Mathf.Max(0.25f, Vector3.Scale(bounds.extents, Abs(axis)).magnitude);
            var visualHost = new GameObject("Grimoire.Zalsavio.GeometryAura");
            visualHost.transform.SetParent(binding.MeshTransform, false);
            visualHost.transform.localPosition = bounds.center;
            binding.Effects = visualHost;
            var profile = ClassProfile();
            var go = new GameObject("Grimoire.Zalsavio.MotionTrail");
            go.transform.SetParent(binding.MeshTransform, false);
            go.transform.localPosition = bounds.center + axis * length;
            // On an invalid anchor the geometry host stays on the binding, but the trail object is
            // destroyed and Trail is left unset.
            if (!AnchorValid(binding.Renderer, go.transform.position, length)) { binding.InvalidAnchors++; UnityEngine.Object.Destroy(go); return; }
            var trail = go.AddComponent<TrailRenderer>();
            RegisterOwnedRenderer(trail);
            trail.material = _effectMaterial;
            trail.time = profile.TrailLifetime;
            // For example, length 0.8 with width factor 1 gives 0.084, which is within range.
            // Length 3 gives 0.315, which is clamped to 0.19.
            trail.startWidth = Mathf.Clamp(length * 0.105f * profile.TrailWidth, 0.045f, 0.19f);
            trail.endWidth = 0;
            ApplyTrailPalette(trail, 0.86f);
            trail.minVertexDistance = 0.045f;
            trail.emitting = false;
            binding.Trail = trail;
            CacheAnimatedLayers(binding);
        }

        /// <summary>
        /// Matching ignores case, and any class outside these four, including an unrecognised one,
        /// gets a trail.
        /// </summary>
        private static bool TrailSupported(string weaponClass) => weaponClass.ToLowerInvariant() is not ("longbow" or "crossbow" or "pistols" or "whip");
    }
}
