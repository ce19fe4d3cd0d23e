/*
 * Drives the per-frame look of portal visuals and what surrounds them. AnimatePortal eases
 * intensity, scale, swirl and pulse toward targets taken from the stability band, tier and config,
 * then applies them to the root transform, its named line renderers and the veil before updating
 * the stability HUD. It returns false once a closing fade started by BeginClosure has run out.
 * Native portal renderers and particle systems found up the presentation hierarchy are tinted dark
 * violet, and their original property blocks and start colors are kept in per-visual dictionaries
 * so RestoreNativePortalTint can put them back. Travel prompts are hidden through CanvasGroups
 * while the player is near a portal, and boss and elite visuals are matched to native HUD
 * nameplates.
 */
using System.Linq;
using BepInEx.Logging;
using ProjectM.UI;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Color = UnityEngine.Color;
using TMP_Text = TMPro.TMP_Text;

namespace Grimoire.Services;

internal static partial class ZalsavioVisualService
{
    static bool AnimatePortal(Visual visual, float now, Camera camera)
    {
        // A visual with no root has nothing to animate, but true keeps it alive.
        if (visual.Root == null)
        {
            return true;
        }

        // Returning false tells the caller the visual is finished; until CloseEnds is reached the
        // fade below keeps running.
        if (visual.Closing && now >= visual.CloseEnds)
        {
            return false;
        }

        var tier = TierMultiplier(visual.Tier);
        var profile = Profile(visual.StabilityBand);
        var targetIntensity = profile.intensity;
        var targetScale = profile.scale;
        var targetSwirl = profile.swirl;
        var targetPulse = profile.pulse;
        // Spread sizes the ground corruption: ArenaRadius/25 clamped to 0.72..1.55, then capped by
        // the band radius. For example, ArenaRadius 30 gives 1.2, which stays 1.2 in Critical (cap
        // 1.28) but drops to 0.92 in the default band.
        var spread = Mathf.Min(profile.radius, Mathf.Clamp(visual.ArenaRadius / 25f, 0.72f, 1.55f));
        var cameraDistance = camera == null ? 1f : Vector3.Distance(camera.transform.position, visual.Position);
        // Dimming steps: beyond 70 units 0.42, beyond 38 units 0.68, otherwise 1. Without a camera
        // there is no dimming.
        var distanceDim = camera == null ? 1f : cameraDistance > 70f ? 0.42f : cameraDistance > 38f ? 0.68f : 1f;

        // The config glow value is normalized so that 2.2 maps to 1, then clamped to 0.35..1.6.
        var intensityMultiplier = Mathf.Clamp(Plugin.ZalsavioGlowIntensity.Value / 2.2f, 0.35f, 1.6f);
        // Example: Collapsing 1.36 × cataclysmic 1.48 × 1 gives 2.01, which is capped at 1.65.
        targetIntensity = Mathf.Min(1.65f, targetIntensity * tier * intensityMultiplier);
        // Scale gains 0.18 per unit of tier above 1. Tier 1.2 gives a factor of 0.976 and tier
        // 0.78 about 0.90; the result is capped at 1.22.
        targetScale = Mathf.Min(1.22f, targetScale * (0.94f + (tier - 1f) * 0.18f));

        // Burst is a half sine arch over the last 1.35 s before BurstUntil, peaking at 0.42. With
        // 0.9 s left the ratio is 0.667, sin(0.667π) ≈ 0.87, so the burst is about 0.36 and falls
        // to 0 at BurstUntil. With reduced motion it is always 0.
        var burst = !Plugin.ReducedMotion.Value && now < visual.BurstUntil ? Mathf.Sin(Mathf.Clamp01((visual.BurstUntil - now) / 1.35f) * Mathf.PI) * 0.42f : 0f;

        if (Plugin.ReducedMotion.Value)
        {
            targetSwirl *= 0.35f;
            targetPulse *= 0.45f;
        }

        // Easing uses unscaled delta time, so it keeps running while game time is paused. At 60
        // fps a factor of 3.8 closes about 6% of the remaining gap per frame, and Mathf.Lerp
        // clamps t to 1 on long frames.
        visual.CurrentIntensity = Mathf.Lerp(visual.CurrentIntensity, targetIntensity + burst, Time.unscaledDeltaTime * 3.8f);
        visual.CurrentScale = Mathf.Lerp(visual.CurrentScale, targetScale + burst * 0.1f, Time.unscaledDeltaTime * 3.2f);
        visual.CurrentSwirl = Mathf.Lerp(visual.CurrentSwirl, targetSwirl, Time.unscaledDeltaTime * 2.8f);
        visual.CurrentPulse = Mathf.Lerp(visual.CurrentPulse, targetPulse, Time.unscaledDeltaTime * 3f);

        var transitionScale = 1f;
        // A ManifestationStarted of 0 means no manifestation. Otherwise scale dips to 0.48 over
        // 0.65 s, rises to 1.14 by 1.35 s, then returns to 1.
        if (visual.ManifestationStarted > 0f)
        {
            var elapsed = now - visual.ManifestationStarted;
            transitionScale = elapsed < 0.65f
                ? Mathf.Lerp(1f, 0.48f, elapsed / 0.65f)
                : elapsed < 1.35f
                    ? Mathf.Lerp(0.48f, 1.14f, (elapsed - 0.65f) / 0.7f)
                    : 1f;
        }

        var fadeScale = 1f;
        if (visual.Closing)
        {
            // These durations equal BeginClosure's offsets, so the fade runs from 1 to 0 across
            // the whole close. A failure close flickers between 82% and 100% of a linear fade; a
            // normal close eases with SmoothStep.
            var duration = visual.FailureClose ? 0.85f : 1.45f;
            var fade = Mathf.Clamp01((visual.CloseEnds - now) / duration);
            fadeScale = fade;
            transitionScale *= visual.FailureClose ? fade * (0.82f + 0.18f * Mathf.Abs(Mathf.Sin(now * 19f))) : Mathf.SmoothStep(0f, 1f, fade);
        }

        // Heartbeat at CurrentPulse cycles per second. The amplitude is 1.5% plus 1.8% per unit of
        // intensity, so intensity 1 gives ±3.3%.
        var beatPulse = 1f + Mathf.Sin(now * visual.CurrentPulse * Mathf.PI * 2f) * (0.015f + 0.018f * visual.CurrentIntensity);
        visual.Root.transform.localScale = Vector3.one * (visual.CurrentScale * transitionScale * beatPulse);
        if (camera != null)
        {
            var toCamera = camera.transform.position - visual.Position;
            // Zeroing y turns the portal only about the vertical axis. The magnitude check skips
            // LookRotation when the camera is almost straight above.
            toCamera.y = 0f;
            if (toCamera.sqrMagnitude > 0.01f)
            {
                visual.Root.transform.rotation = Quaternion.LookRotation(toCamera.normalized);
            }
        }
        // VoidRing children alternate direction, and every second ring runs at 72% speed. The
        // angle is now × swirl, so swirl is in degrees per second.
        var ringIndex = 0;
        foreach (Transform child in visual.Root.transform)
        {
            if (child.name == "VoidRing")
            {
                child.localRotation = Quaternion.Euler(0f, 0f, now * (ringIndex++ % 2 == 0 ? visual.CurrentSwirl : -visual.CurrentSwirl * 0.72f));
            }
        }

        var themeColor = ThemeColor(visual.Theme);
        // The accent stays mostly base violet. The theme weight is 0.05 at stability 100 and rises
        // to 0.15 at stability 0.
        var accent = Color.Lerp(new Color(0.32f, 0.012f, 0.58f, 1f), themeColor, Mathf.Clamp01(0.05f + (1f - visual.Stability / 100f) * 0.1f));
        // Example: intensity 1 with no fade gives alpha 0.68.
        accent.a = Mathf.Clamp01((0.38f + 0.3f * visual.CurrentIntensity) * fadeScale);
        foreach (var line in visual.Lines)
        {
            var name = line.gameObject.name;
            var isRim = name == "VoidRing" || name == "VoidRingGlow";
            // Core rift parts are gated only by distance and keep their existing colors. Only the
            // inner glow is recolored here, with a breathing alpha and a blue channel above 1.
            if (name == "PortalRiftCore" || name == "PortalRiftShell" || name == "PortalRiftGlow" || name == "PortalRiftCenter" || name == "PortalRiftInnerGlow" || name == "PortalRiftShellOutline" || name == "PortalRiftInnerContour")
            {
                line.enabled = distanceDim > 0.35f;
                if (name == "PortalRiftInnerGlow")
                {
                    var innerAlpha = (Plugin.ReducedMotion.Value ? 0.78f : 0.72f + 0.1f * Mathf.Sin(now * 2.5f)) * fadeScale;
                    line.startColor = new Color(0.58f, 0.08f, 1.75f, innerAlpha);
                    line.endColor = new Color(0.74f, 0.12f, 1.95f, innerAlpha);
                }
                continue;
            }

            // Tendrils need distanceDim ≥ 0.48 (within 70 units) and intensity ≥ 0.72. Arcs need ≥
            // 0.65 (within 38 units) and intensity ≥ 0.92. Other lines need ≥ 0.15, which every
            // dimming step passes.
            var minDistance = name == "PortalVoidTendril" ? 0.48f : name == "PortalEnergyArc" ? 0.65f : 0.15f;
            line.enabled = distanceDim >= minDistance;
            var lowIntensityDetail = name == "PortalVoidTendril" ? visual.CurrentIntensity >= 0.72f : name == "PortalEnergyArc" ? visual.CurrentIntensity >= 0.92f : true;
            line.enabled = line.enabled && lowIntensityDetail;
            if (!line.enabled)
            {
                continue;
            }

            // Accent alpha is weighted per line type, then multiplied by distance dimming. A
            // tendril at accent 0.68 and dimming 0.68 gets 0.68 × 0.62 × 0.68 ≈ 0.29.
            var alpha = accent.a * (name == "PortalVoidTendril" ? 0.62f : name == "PortalEnergyArc" ? 0.72f : name == "PortalGroundCorruption" ? 0.54f : name == "VoidRingGlow" ? 0.18f : 1f) * distanceDim;
            if (isRim)
            {
                // Rim lines ignore the theme and use a fixed violet scaled by intensity. Their end
                // alpha tapers to 48% for the glow and 72% for the ring.
                var rimBrightness = 0.7f + 0.18f * visual.CurrentIntensity;
                line.startColor = new Color(0.2f * rimBrightness, 0.008f, 0.48f * rimBrightness, alpha);
                line.endColor = new Color(0.48f * rimBrightness, 0.018f, 0.68f * rimBrightness, alpha * (name == "VoidRingGlow" ? 0.48f : 0.72f));
            }
            else
            {
                line.startColor = new Color(accent.r, accent.g, accent.b, alpha);
                // Other lines fade to 44% alpha toward their end with a slightly brighter tint,
                // each channel capped at 1.
                line.endColor = new Color(Mathf.Min(1f, accent.r + 0.14f), Mathf.Min(1f, accent.g + 0.035f), Mathf.Min(1f, accent.b + 0.18f), alpha * 0.44f);
            }
            var width = name == "PortalVoidTendril" ? 0.028f + visual.CurrentIntensity * 0.028f
                : name == "PortalEnergyArc" ? 0.022f + visual.CurrentIntensity * 0.018f
                : name == "PortalGroundCorruption" ? 0.045f + visual.CurrentIntensity * 0.035f
                : name == "VoidRingGlow" ? 0.13f + visual.CurrentIntensity * 0.055f
                : isRim ? 0.055f + visual.CurrentIntensity * 0.026f
                : 0.045f + visual.CurrentIntensity * 0.025f;
            line.startWidth = width;
            // Tendrils and arcs taper to 22% width at their end.
            line.endWidth = name == "PortalVoidTendril" || name == "PortalEnergyArc" ? width * 0.22f : width;
            if (name == "PortalGroundCorruption")
            {
                // Ground corruption follows spread times the eased scale, capped at 1.55.
                line.transform.localScale = Vector3.one * Mathf.Min(1.55f, spread * visual.CurrentScale);
            }
        }

        if (visual.Veil != null)
        {
            if (camera != null)
            {
                visual.Veil.rotation = camera.transform.rotation;
                // The veil copies the camera rotation, sits 2.15 units up and is pulled 0.08
                // toward the camera.
                visual.Veil.position = visual.Position + Vector3.up * 2.15f - camera.transform.forward * 0.08f;
            }
            // The 0.01 base scale breathes ±1.8% at the same pulse frequency as the root.
            visual.Veil.localScale = Vector3.one * (0.01f * (1f + 0.018f * Mathf.Sin(now * visual.CurrentPulse * Mathf.PI * 2f)));
            var veilImage = visual.Veil.GetComponentInChildren<RawImage>();
            if (veilImage != null)
            {
                var darkTintA = Color.Lerp(new Color(0.08f, 0.004f, 0.16f), accent, 0.58f);
                // Example: intensity 1, no fade and full distance give veil alpha 0.68.
                veilImage.color = new Color(darkTintA.r, darkTintA.g, darkTintA.b, Mathf.Clamp01((0.62f + 0.06f * visual.CurrentIntensity) * fadeScale * distanceDim));
            }
        }

        // The HUD updates on every live frame, including during closing.
        UpdateStabilityHud(visual, camera);
        return true;
    }

    /// <summary>
    /// Columns are target intensity, scale, swirl in degrees per second, pulse frequency and the
    /// spread cap. Any other band, "Stable" included, uses the default row.
    /// </summary>
    static (float intensity, float scale, float swirl, float pulse, float radius) Profile(string band) => band switch
    {
        "Unstable" => (0.88f, 1f, 14f, 0.95f, 1.1f),
        "Critical" => (1.12f, 1.07f, 18f, 1.25f, 1.28f),
        "Collapsing" => (1.36f, 1.13f, 23f, 1.58f, 1.45f),
        "Manifestation" => (1.45f, 1.08f, 20f, 1.35f, 1.48f),
        _ => (0.65f, 0.94f, 10f, 0.65f, 0.92f)
    };

    static string Band(int stability, string phase)
    {
        // A phase containing "Manifestation" anywhere, in any case, or stability at or below 0
        // takes priority over the numeric steps.
        if (phase.IndexOf("Manifestation", System.StringComparison.OrdinalIgnoreCase) >= 0 || stability <= 0)
        {
            return "Manifestation";
        }

        // Steps of 25 points: 40 maps to Critical, 75 to Unstable, 76 to Stable.
        return stability switch
        {
            <= 25 => "Collapsing",
            <= 50 => "Critical",
            <= 75 => "Unstable",
            _ => "Stable"
        };
    }

    /// <summary>
    /// Matching ignores case; unknown tiers get 1.
    /// </summary>
    static float TierMultiplier(string tier) => tier.ToLowerInvariant() switch
    {
        "unstable" => 0.78f,
        "ruptured" or "ascendant" => 1.2f,
        "cataclysmic" => 1.48f,
        _ => 1f
    };

    /// <summary>
    /// Two tier names map to other labels, ignoring case. Every other tier passes through
    /// unchanged, casing included.
    /// </summary>
    static string DisplayTier(string tier) => tier switch
    {
        _ when tier.Equals("Empowered", System.StringComparison.OrdinalIgnoreCase) => "Fractured",
        _ when tier.Equals("Ascendant", System.StringComparison.OrdinalIgnoreCase) => "Ruptured",
        _ => tier
    };

    /// <summary>
    /// Unknown themes fall back to a violet close to AnimatePortal's base accent.
    /// </summary>
    static Color ThemeColor(string theme) => theme.ToLowerInvariant() switch
    {
        "grave" => new Color(0.53f, 0.82f, 0.48f),
        "blood" => new Color(0.92f, 0.1f, 0.22f),
        "tempest" => new Color(0.18f, 0.58f, 1f),
        "frost" => new Color(0.25f, 0.86f, 1f),
        "wild" => new Color(0.35f, 0.86f, 0.34f),
        _ => new Color(0.34f, 0.018f, 0.62f)
    };

    static void BeginClosure(Visual visual, bool failure)
    {
        // Once closing, further calls return, so the timers are not restarted. These durations
        // must stay equal to the ones AnimatePortal divides by.
        if (visual.Closing)
        {
            return;
        }
        visual.Closing = true;
        visual.FailureClose = failure;
        visual.CloseEnds = Time.unscaledTime + (failure ? 0.85f : 1.45f);
        visual.BurstUntil = Time.unscaledTime + (failure ? 0.35f : 0.9f);
    }

    static void BindNativePortalTint(Visual visual)
    {
        // Calls made while the presentation is inactive do not count as attempts.
        if (visual.PresentationRoot == null || !visual.PresentationRoot.gameObject.activeInHierarchy)
        {
            return;
        }

        // The count only decides whether the summary log prints. It prints solely when the first
        // active attempt bound something.
        visual.NativeTintAttempts++;

        // The outermost portal-named ancestor is used. If there is none, or a Grimoire-named
        // object lies on the path, the presentation root itself is used.
        var nativeRoot = FindNativePortalRoot(visual.PresentationRoot) ?? visual.PresentationRoot;
        var renderers = nativeRoot.GetComponentsInChildren<Renderer>(true);
        for (var index = 0; index < renderers.Length; index++)
        {
            var renderer = renderers[index];
            // This skips Root's own children and renderers already bound. Repeat calls then add
            // only new renderers and never overwrite stored originals with tinted blocks.
            if (renderer == null || visual.Root != null && renderer.transform.IsChildOf(visual.Root.transform) || visual.NativeRendererBlocks.ContainsKey(renderer))
            {
                continue;
            }

            // The untinted block is captured first so RestoreNativePortalTint can reapply it. The
            // entry is removed again if no material has a known color property.
            var original = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(original);

            visual.NativeRendererBlocks[renderer] = original;
            if (!ApplyNativePortalRendererTint(renderer))
            {
                visual.NativeRendererBlocks.Remove(renderer);
            }
        }

        var particleSystems = nativeRoot.GetComponentsInChildren<ParticleSystem>(true);
        for (var index = 0; index < particleSystems.Length; index++)
        {
            var particles = particleSystems[index];
            if (particles == null || visual.Root != null && particles.transform.IsChildOf(visual.Root.transform) || visual.NativeParticleColors.ContainsKey(particles))
            {
                continue;
            }

            // `main` is a module struct that writes through to the system, so the stored value is
            // the start color from before tinting.
            visual.NativeParticleColors[particles] = particles.main.startColor;
            ApplyNativePortalParticleTint(particles);
        }

        if ((visual.NativeRendererBlocks.Count > 0 || visual.NativeParticleColors.Count > 0) && visual.NativeTintAttempts == 1)
        {
            Plugin.LogSource.LogInfo($"Zalsavio portal native tint bound renderers={visual.NativeRendererBlocks.Count} particles={visual.NativeParticleColors.Count}; persistent refresh active.");
        }
    }

    static void RefreshNativePortalTint(Visual visual)
    {
        // Iterating a snapshot lets destroyed entries, which compare equal to null under Unity's
        // rules, be removed during the loop. Live entries are retinted on every call.
        foreach (var pair in visual.NativeRendererBlocks.ToArray())
        {
            if (pair.Key == null)
            {
                visual.NativeRendererBlocks.Remove(pair.Key);
                continue;
            }
            ApplyNativePortalRendererTint(pair.Key);
        }

        foreach (var pair in visual.NativeParticleColors.ToArray())
        {
            if (pair.Key == null)
            {
                visual.NativeParticleColors.Remove(pair.Key);
                continue;
            }
            ApplyNativePortalParticleTint(pair.Key);
        }
    }

    static bool ApplyNativePortalRendererTint(Renderer renderer)
    {
        var darkTint = new Color(0.22f, 0.008f, 0.44f, 1f);
        var darkGlow = new Color(0.62f, 0.018f, 1.1f, 1f);
        var block = new MaterialPropertyBlock();
        // Reading the current block first keeps any other properties already set on it. One block
        // covers all materials, and it is written if any material exposes one of these properties.
        renderer.GetPropertyBlock(block);
        var applied = false;
        var materials = renderer.sharedMaterials;
        for (var materialIndex = 0; materialIndex < materials.Length; materialIndex++)
        {
            var material = materials[materialIndex];
            if (material == null) continue;

            if (material.HasProperty("_Color")) { block.SetColor("_Color", darkTint); applied = true; }
            if (material.HasProperty("_BaseColor")) { block.SetColor("_BaseColor", darkTint); applied = true; }
            if (material.HasProperty("_TintColor")) { block.SetColor("_TintColor", darkTint); applied = true; }
            if (material.HasProperty("_EmissionColor")) { block.SetColor("_EmissionColor", darkGlow); applied = true; }
            if (material.HasProperty("_EmissiveColor")) { block.SetColor("_EmissiveColor", darkGlow); applied = true; }
            if (material.HasProperty("_GlowColor")) { block.SetColor("_GlowColor", darkGlow); applied = true; }
        }
        if (applied)
        {
            renderer.SetPropertyBlock(block);
        }

        return applied;
    }

    static void ApplyNativePortalParticleTint(ParticleSystem particles)
    {
        var main = particles.main;
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.2f, 0.006f, 0.42f, 0.9f), new Color(0.46f, 0.016f, 0.78f, 0.94f));
    }

    static bool LooksLikeNativePortal(Transform transform)
    {
        // Walks up through the parents. A Grimoire-prefixed object reached first gives false;
        // otherwise the first portal-like name gives true.
        for (var current = transform; current != null; current = current.parent)
        {
            var name = current.gameObject.name ?? "";
            if (name.StartsWith("Grimoire", System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (name.Contains("portal", System.StringComparison.OrdinalIgnoreCase)
                || name.Contains("shadowrealm", System.StringComparison.OrdinalIgnoreCase)
                || name.Contains("shadow_realm", System.StringComparison.OrdinalIgnoreCase)
                || name.Contains("travel", System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    static Transform FindNativePortalRoot(Transform transform)
    {
        Transform match = null;
        // Unlike LooksLikeNativePortal, this keeps walking so it returns the outermost match. A
        // Grimoire-prefixed object anywhere on the path gives null.
        for (var current = transform; current != null; current = current.parent)
        {
            var name = current.gameObject.name ?? "";
            if (name.StartsWith("Grimoire", System.StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            if (name.Contains("portal", System.StringComparison.OrdinalIgnoreCase)
                || name.Contains("shadowrealm", System.StringComparison.OrdinalIgnoreCase)
                || name.Contains("shadow_realm", System.StringComparison.OrdinalIgnoreCase)
                || name.Contains("travel", System.StringComparison.OrdinalIgnoreCase))
            {
                match = current;
            }
        }

        return match;
    }

    static void RestoreNativePortalTint(Visual visual)
    {
        // Stored originals are written back and both maps cleared, so a later BindNativePortalTint
        // captures fresh originals.
        foreach (var pair in visual.NativeRendererBlocks)
        {
            if (pair.Key != null)
            {
                pair.Key.SetPropertyBlock(pair.Value);
            }
        }
        visual.NativeRendererBlocks.Clear();

        foreach (var pair in visual.NativeParticleColors)
        {
            if (pair.Key != null)
            {
                var main = pair.Key.main;
                main.startColor = pair.Value;
            }
        }
        visual.NativeParticleColors.Clear();
    }

    static void UpdateTravelPrompt(float now)
    {
        var nearPortal = false;
        if (CommandService.TryGetLocal(out var em, out var player)
            && em.Exists(player)
            && em.HasComponent<LocalToWorld>(player))
        {
            var position = em.GetComponentData<LocalToWorld>(player).Position;
            var point = new Vector3(position.x, position.y, position.z);
            // "Near" means within 10 units of any Portal-kind visual.
            nearPortal = Visuals.Values.Any(v => v.Kind.Equals("Portal", System.StringComparison.OrdinalIgnoreCase) && Vector3.Distance(point, v.Position) < 10f);
        }

        if (!nearPortal)
        {
            // Prompts are restored only on the frame the player leaves. Resetting the attempt
            // count lets discovery start over on the next approach.
            if (_wasNearPortal)
            {
                RestorePrompts();
            }
            _wasNearPortal = false;
            _promptDiscoveryAttempts = 0;
            return;
        }

        if (!_wasNearPortal)
        {
            _wasNearPortal = true;
            _promptDiscoveryAttempts = 0;
            _nextPromptDiscovery = 0f;
        }

        // Hiding is applied again on every call while the player is near.
        foreach (var prompt in HiddenPrompts.Values)
        {
            if (prompt.Group != null)
            {
                prompt.Group.alpha = 0f;
                prompt.Group.interactable = false;
                prompt.Group.blocksRaycasts = false;
            }
        }

        // Discovery runs at most 6 times, once per second, and stops as soon as any prompt is
        // hidden.
        if (HiddenPrompts.Count > 0 || _promptDiscoveryAttempts >= 6 || now < _nextPromptDiscovery)
        {
            return;
        }

        _promptDiscoveryAttempts++;
        _nextPromptDiscovery = now + 1f;
        foreach (var text in UnityEngine.Object.FindObjectsOfType<TMP_Text>())
        {
            if (text == null || !text.enabled || string.IsNullOrEmpty(text.text) || text.text.IndexOf("Travel to the Shadow Realm", System.StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }
            var root = text.transform;
            // Climbs up to 5 parents, stopping just below the first ancestor that has a Canvas, so
            // a whole prompt panel is hidden rather than its text alone.
            for (var i = 0; i < 5 && root.parent != null && root.parent.GetComponent<Canvas>() == null; i++)
            {
                root = root.parent;
            }

            var prompt = root.gameObject;
            var id = prompt.GetInstanceID();
            if (HiddenPrompts.ContainsKey(id))
            {
                continue;
            }
            var group = prompt.GetComponent<CanvasGroup>();
            // Created marks a CanvasGroup added here. The group's original values are stored
            // before it is hidden.
            var created = group == null;
            if (created)
            {
                group = prompt.AddComponent<CanvasGroup>();
            }
            HiddenPrompts[id] = new PromptState
            {
                Group = group,
                Alpha = group.alpha,
                Interactable = group.interactable,
                BlocksRaycasts = group.blocksRaycasts,
                Created = created
            };
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;
        }
    }

    static void UpdateNameplates()
    {
        if (NearbyMaterialized.Count == 0) return;
        var now = Time.unscaledTime;
        var camera = CurrentCamera(now);
        if (camera == null) return;

        var nativeTitles = NameplateTitleService.CachedComponents;
        // When the cached list is a new instance, all retry timers reset so matching happens at
        // once.
        if (!ReferenceEquals(nativeTitles, _nameplateCacheSource))
        {
            _nameplateCacheSource = nativeTitles;
            foreach (var visual in NearbyMaterialized) visual.NextNameplateMatch = 0f;
        }
        var candidates = nativeTitles
            .Where(component => component != null && IsBoundNameplateAlive(component) && !NameplateTitleService.IsTargetPanel(component.transform) && !IsGenerated(component))
            .ToArray();
        // Plates already owned by a visual are excluded, so no two visuals share a plate.
        var boundOwners = Visuals.Values.Where(v => v.Nameplate != null).Select(v => v.Nameplate).ToHashSet();

        foreach (var visual in NearbyMaterialized)
        {
            // Portals are skipped, and so are visuals beyond 95 units.
            if (visual.Kind.Equals("Portal", System.StringComparison.OrdinalIgnoreCase) || visual.Root == null || !IsNearLocalPlayer(visual, 95f)) continue;
            var isBoss = visual.Kind.Equals("Boss", System.StringComparison.OrdinalIgnoreCase);
            var isElite = visual.Kind.Equals("Elite", System.StringComparison.OrdinalIgnoreCase);
            // A bound plate that has died or no longer matches the name is released for others and
            // matching is retried immediately.
            if ((isBoss || isElite) && (visual.Nameplate != null && (!IsBoundNameplateAlive(visual.Nameplate) || !NativeBossNameMatches(visual.Nameplate, visual))))
            {
                boundOwners.Remove(visual.Nameplate);
                UnbindNameplate(visual);
                visual.NativePlateStatus = "";
                visual.NextNameplateMatch = 0f;
            }
            if ((isBoss || isElite) && visual.Nameplate == null && now >= visual.NextNameplateMatch)
            {
                // Retries come every 2 s for the first 10 s after the token arrives, then every 5
                // s.
                visual.NextNameplateMatch = now + (now - visual.TokenReceivedTime < 10f ? 2f : 5f);
                CharacterHUD_NameComponent nativePlate = null;
                // The starting best distance works as a cutoff: 130 for elites, 220 for bosses.
                // The nearest matching unowned candidate wins.
                var bestDistance = isElite ? 130f : 220f;
                foreach (var candidate in candidates)
                {
                    if (boundOwners.Contains(candidate) || !NativeBossNameMatches(candidate, visual)) continue;
                    var distance = NameplateDistance(candidate, visual, camera);
                    if (distance >= bestDistance) continue;
                    bestDistance = distance;
                    nativePlate = candidate;
                }

                if (nativePlate != null)
                {
                    visual.Nameplate = nativePlate;
                    boundOwners.Add(nativePlate);
                    if (visual.NativePlateStatus != "BOUND")
                    {
                        visual.NativePlateStatus = "BOUND";
                        Plugin.LogSource.LogInfo($"[ZalsavioNameplate] Kind={visual.Kind} Name={visual.DisplayName} Anchor=NATIVE_HUD Result=BOUND");
                    }
                }
                else if (isElite && visual.NativePlateStatus != "FALLBACK")
                {
                    visual.NativePlateStatus = "FALLBACK";
                    Plugin.LogSource.LogInfo($"[ZalsavioNameplate] Kind=Elite Name={visual.DisplayName} Anchor=CLIENT_ENTITY_SCREEN Result=NATIVE_HUD_UNAVAILABLE");
                }
            }
            if ((isBoss || isElite) && visual.Nameplate != null) RenderNameplate(visual);
        }
    }
}
