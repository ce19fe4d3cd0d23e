/*
 * Keeps each entity's visual effect placed and sized on screen every late frame. LateTick
 * refreshes a nearby cache and hides visuals outside the clamped effect radius. It spaces out each
 * visual's work by distance, and for non-portal visuals picks a position source in order: an
 * attached presentation parent, the client ECS transform, a recent server position, or else hides
 * the visual. SweepStaleVisuals expires closed portals, releases presentations whose server
 * position has gone quiet, and drops timed states. Label placement projects world points to the
 * screen, while the orientation and scale helpers cancel the parent's rotation and scale so
 * markers keep a fixed world pose and size.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Grimoire.Services
{
    internal static partial class ZalsavioVisualService
    {
        private static void SweepStaleVisuals(float now)
        {
            foreach (Visual visual in Visuals.Values)
            {
                // A portal is removed once its close window has expired.
                if (visual.Kind.Equals("Portal", StringComparison.OrdinalIgnoreCase) && visual.Closing && now >= visual.CloseEnds)
                {
                    // A closed portal is queued and skipped, so it gets neither the presentation
                    // release nor the state expiry below in this pass.
                    QueueRemoval(visual.NetworkId);
                    continue;
                }
                // Non-portal visuals with a live root release their presentation once no server
                // position has arrived for more than 20 seconds; LateTick stops using the server
                // fallback much earlier, after 6 seconds.
                if (!visual.Kind.Equals("Portal", StringComparison.OrdinalIgnoreCase) && visual.AuthoritativePosition && (now - visual.LastAuthoritativeTime) > 20f && visual.Root != null)
                    ReleasePresentation(visual);
                // ActiveStates maps a state to its expiry time, and positive infinity means it
                // never expires. ToArray snapshots the expired keys so removing them does not
                // change the dictionary while it is being enumerated; labels are refreshed once
                // per removed state.
                foreach (string state in visual.ActiveStates.Where(x => !float.IsPositiveInfinity(x.Value) && now >= x.Value).Select(x => x.Key).ToArray())
                {
                    visual.ActiveStates.Remove(state);
                    RefreshLabels(visual);
                }
            }
        }
        /// <summary>
        /// Reads the entity's client-side world position, trying LocalToWorld first and then
        /// Translation. It returns false with transformType "NONE" when there is no local
        /// EntityManager, the entity is null or gone, or neither component passes Valid.
        /// </summary>
        private static bool TryClientEcsPosition(Visual visual, out Vector3 position, out string transformType)
        {
            bool Valid(Vector3 value)
            {
                // 144 is 12 squared, so a sample more than 12 units from the server target is
                // rejected; for example, a sample 13 units off fails. The distance test is skipped
                // for abyss guardians and for visuals without an authoritative position.
                return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z) &&
                    (IsAbyssGuardian(visual) || !visual.AuthoritativePosition || (value - visual.TargetPosition).sqrMagnitude < 144f);
            }
            position = default;
            transformType = "NONE";
            if (!CommandService.TryGetLocal(out EntityManager manager, out _) || visual.Entity == Entity.Null || !manager.Exists(visual.Entity))
                return false;
            if (manager.HasComponent<Unity.Transforms.LocalToWorld>(visual.Entity))
            {
                float3 world = manager.GetComponentData<Unity.Transforms.LocalToWorld>(visual.Entity).Position;
                Vector3 value = new(world.x, world.y, world.z);
                if (Valid(value)) { position = value; transformType = "LocalToWorld"; return true; }
            }
            if (manager.HasComponent<Unity.Transforms.Translation>(visual.Entity))
            {
                // Translation is used only when LocalToWorld is missing or its value was rejected.
                float3 local = manager.GetComponentData<Unity.Transforms.Translation>(visual.Entity).Value;
                Vector3 value = new(local.x, local.y, local.z);
                if (Valid(value)) { position = value; transformType = "Translation"; return true; }
            }
            return false;
        }
        internal static void LateTick()
        {
            if (Visuals.Count == 0 || !Plugin.EnableZalsavioVisuals.Value)
                return;
            float now = Time.unscaledTime;
            // The rest of the tick works only on NearbyMaterialized, which is read after this
            // refresh.
            RefreshNearbyCache(now);
            if (NearbyMaterialized.Count == 0)
                return;
            Camera camera = CurrentCamera(now);
            if (camera == null)
                return;
            foreach (Visual visual in NearbyMaterialized)
            {
                if (visual.Root == null)
                    continue;
                // The configured radius is clamped to 30–150, so a setting of 200 acts as 150.
                // Out-of-range visuals have their root, HUD and label hidden and are skipped.
                if (!IsNearLocalPlayer(visual, Mathf.Clamp(Plugin.ZalsavioEffectRadius.Value, 30f, 150f)))
                {
                    if (visual.Root != null)
                        visual.Root.SetActive(false);
                    if (visual.StabilityHud != null)
                        visual.StabilityHud.SetActive(false);
                    if (visual.WorldLabel != null)
                        visual.WorldLabel.gameObject.SetActive(false);
                    continue;
                }
                // Between effect ticks only the portal HUD and the label follow the camera; the
                // position source is not resolved again.
                if (now < visual.NextEffectTick)
                {
                    if (visual.Kind.Equals("Portal", StringComparison.OrdinalIgnoreCase))
                        UpdateStabilityHud(visual, camera);
                    PositionVisualLabel(visual, camera);
                    continue;
                }
                float distance = (_localPosition - visual.Position).sqrMagnitude;
                // Squared distance is compared with squared thresholds: within 40 units the next
                // tick comes after 0.05 s, within 85 after 0.1 s, else after 0.2 s. At 50 units,
                // 2500 is at least 1600 but below 7225, giving 0.1 s.
                visual.NextEffectTick = now + (distance < 40f * 40f ? 0.05f : distance < 85f * 85f ? 0.1f : 0.2f);
                if (visual.Root != null && !visual.Root.activeSelf)
                    visual.Root.SetActive(true);
                if (!visual.Kind.Equals("Portal", StringComparison.OrdinalIgnoreCase) && visual.Root != null)
                {
                    // Keep a live presentation parent; otherwise fall back to the client ECS transform,
                    // then the recent server position, and hide when neither is available.
                    if (visual.PresentationRoot != null && visual.PresentationRoot.gameObject.activeInHierarchy &&
                        visual.Root.transform.parent == visual.PresentationRoot)
                    {
                        visual.Mode = BindingMode.PresentationParented;
                        visual.Position = visual.Root.transform.position;
                        visual.Root.SetActive(true);
                    }
                    else
                    {
                        // A nonzero instance id here means a presentation root is still claimed
                        // even though it is no longer a live parent. The root is detached with its
                        // world pose kept and the claim is released before another source is
                        // tried.
                        if (visual.PresentationRootInstanceId != 0)
                        {
                            Vector3 carrierWorld = visual.Root.transform.position;
                            if (visual.Root.transform.parent != null)
                                visual.Root.transform.SetParent(null, true);
                            visual.Root.transform.position = carrierWorld;
                            ReleaseRootClaim(visual);
                        }
                        if (TryClientEcsPosition(visual, out Vector3 clientPosition, out string transformType))
                        {
                            visual.Mode = BindingMode.ClientEntityTransform;
                            visual.ClientTransformType = transformType;
                            visual.Position = clientPosition;
                            visual.Root.transform.position = clientPosition;
                            // The root now sits in world space, so rotation and scale are reset to
                            // avoid carrying over leftovers from the former parent.
                            visual.Root.transform.rotation = Quaternion.identity;
                            visual.Root.transform.localScale = Vector3.one;
                            visual.Root.SetActive(true);
                        }
                        else if (visual.AuthoritativePosition && now - visual.LastAuthoritativeTime <= 6f)
                        {
                            visual.Mode = BindingMode.ServerPositionFallback;
                            visual.ClientTransformType = "NONE";
                            visual.Position = visual.TargetPosition;
                            visual.Root.transform.position = visual.TargetPosition;
                            visual.Root.transform.rotation = Quaternion.identity;
                            visual.Root.transform.localScale = Vector3.one;
                            visual.Root.SetActive(true);
                        }
                        else { visual.Mode = BindingMode.UnresolvedHidden; visual.ClientTransformType = "NONE"; visual.Root.SetActive(false); }
                    }
                    if (visual.Mode != BindingMode.UnresolvedHidden)
                        UpdateUnitOrientation(visual, camera);
                    LogMotionSource(visual, now);
                    // FollowLogged limits the FOLLOW_VERIFIED line to one per visual, the first
                    // time it is seen presentation-parented.
                    if (!visual.FollowLogged && visual.Mode == BindingMode.PresentationParented)
                    {
                        visual.FollowLogged = true;
                        Transform parent = visual.PresentationRoot;
                        Transform probeA = visual.GroundAuraRoot;
                        Vector3 presentationPosition = probeA is not null ? probeA.position : visual.Root.transform.position;
                        Transform probeB = visual.NormalMarker;
                        if (probeB is not null) _ = probeB.position;
                        Plugin.LogSource.LogInfo($"[ZalsavioVisualBinding] Token={visual.NetworkId} Stage=FOLLOW_VERIFIED " +
                            $"Mode=PRESENTATION_PARENTED PresentationRoot={PathOf(parent)} " +
                            $"VisualParentPath={(visual.Root.transform.parent != null ? PathOf(visual.Root.transform.parent) : "WORLD")} " +
                            $"CarrierLocalPosition={visual.Root.transform.localPosition} " +
                            $"LateUpdateDelta={Vector3.Distance(visual.Root.transform.position, parent.position).ToString("0.000")} " +
                            $"SmoothingEnabled=False PositionStreamIgnored=True Result=SUCCESS");
                    }
                }
                // On full ticks portals also refresh their HUD, matching the between-ticks path.
                if (visual.Kind.Equals("Portal", StringComparison.OrdinalIgnoreCase))
                    UpdateStabilityHud(visual, camera);
                PositionVisualLabel(visual, camera);
            }
        }
        /// <summary>
        /// Chooses between the label bound to a nameplate (VoidLabel) and the floating WorldLabel,
        /// then projects WorldLabel to pixel space when it is the one shown.
        /// </summary>
        private static void PositionVisualLabel(Visual visual, Camera camera)
        {
            if (visual.WorldLabel == null)
                return;
            if (!IsNearLocalPlayer(visual, Mathf.Clamp(Plugin.ZalsavioEffectRadius.Value, 30f, 150f)))
            {
                visual.WorldLabel.gameObject.SetActive(false);
                return;
            }
            // A boss with a live nameplate never shows the floating label; its bound label is
            // positioned instead when present.
            if (visual.Kind.Equals("Boss", StringComparison.OrdinalIgnoreCase) && visual.Nameplate != null && IsBoundNameplateAlive(visual.Nameplate))
            { visual.WorldLabel.gameObject.SetActive(false); if (visual.VoidLabel != null) PositionBoundLabel(visual); return; }
            // Bosses other than the abyss guardian never get a floating label.
            if (visual.Kind.Equals("Boss", StringComparison.OrdinalIgnoreCase) && !IsAbyssGuardian(visual))
            {
                visual.WorldLabel.gameObject.SetActive(false);
                return;
            }
            if (visual.Kind.Equals("Elite", StringComparison.OrdinalIgnoreCase) && visual.Nameplate != null && IsBoundNameplateAlive(visual.Nameplate) &&
                visual.VoidLabel != null && visual.VoidLabel.gameObject.activeInHierarchy)
            {
                PositionBoundLabel(visual);
                visual.WorldLabel.gameObject.SetActive(false);
                return;
            }
            Vector3 labelPosition = visual.Position;
            // Unless the visual is presentation-parented, elites and the abyss guardian read the
            // fresher ECS position for the label when one is valid.
            if (visual.Mode != BindingMode.PresentationParented && (visual.Kind.Equals("Elite", StringComparison.OrdinalIgnoreCase) || IsAbyssGuardian(visual)) &&
                TryClientEcsPosition(visual, out Vector3 ecsPosition, out _))
                labelPosition = ecsPosition;
            // Height is 2.65 × EffectScale clamped to 2.6–4, plus 0.35. At scale 1.2 that is 3.18
            // + 0.35 = 3.53 units above the anchor.
            float labelHeight = Mathf.Clamp(2.65f * visual.EffectScale, 2.6f, 4f);
            Vector3 world = labelPosition + Vector3.up * (labelHeight + 0.35f);
            Vector3 screen = camera.WorldToScreenPoint(world);
            // The label is shifted 44 pixels up after projection, not in world space.
            screen.y += 44f;
            Vector3 viewport = camera.WorldToViewportPoint(world);
            // The label is shown only if its text is not blank, the point is in front of the
            // camera, it lies within an 8% margin around the viewport, and the camera is within 70
            // units of the anchor.
            bool visible = !string.IsNullOrWhiteSpace(visual.WorldLabel.text) && screen.z > 0 &&
                viewport.x > -0.08f && viewport.x < 1.08f && viewport.y > -0.08f && viewport.y < 1.08f &&
                Vector3.Distance(camera.transform.position, labelPosition) < 70f;
            visual.WorldLabel.gameObject.SetActive(visible);
            if (visible)
                visual.WorldLabel.rectTransform.position = new Vector3(Mathf.Round(screen.x), Mathf.Round(screen.y), 0f);
        }
        /// <summary>
        /// Logs only when the Mode:ClientTransformType pair changes, using LastModeDiagnostic as
        /// the last value logged. When the ECS probe fails, clientPosition stays visual.Position,
        /// so ClientDelta then compares against the stored position.
        /// </summary>
        private static void LogMotionSource(Visual visual, float now)
        {
            string diagnostic = $"{visual.Mode}:{visual.ClientTransformType}";
            if (diagnostic == visual.LastModeDiagnostic)
                return;
            visual.LastModeDiagnostic = diagnostic;
            Vector3 clientPosition = visual.Position;
            bool clientAvailable = visual.Mode == BindingMode.ClientEntityTransform || TryClientEcsPosition(visual, out clientPosition, out _);
            Vector3 visualPosition = visual.Root?.transform.position ?? visual.Position;
            Plugin.LogSource.LogInfo($"[ZalsavioVisualBinding] Token={visual.NetworkId} Mode={visual.Mode.ToString().ToUpperInvariant()} " +
                $"PresentationAvailable={visual.PresentationRoot != null} ClientTransformAvailable={clientAvailable} " +
                $"ClientTransformType={visual.ClientTransformType} ClientTransformPosition={clientPosition} ServerStreamPosition={visual.TargetPosition} VisualPosition={visualPosition} " +
                $"ClientDelta={Vector3.Distance(visualPosition, clientPosition).ToString("0.000")} " +
                $"ServerDelta={Vector3.Distance(visualPosition, visual.TargetPosition).ToString("0.000")} " +
                $"ServerPositionAge={(now - visual.LastAuthoritativeTime).ToString("0.000")} ClientSampleAge=0 " +
                $"PredictionEnabled=False PredictionDistance=0");
        }
        private static void UpdateUnitOrientation(Visual visual, Camera camera)
        {
            if (visual.Root == null)
                return;
            Transform root = visual.Root.transform;
            if (visual.GroundAuraRoot != null)
            { visual.GroundAuraRoot.localPosition = Vector3.zero; visual.GroundAuraRoot.localRotation = Quaternion.Inverse(root.rotation); }
            if (visual.NormalMarker != null)
            {
                // Height is 3 + log2(max(0.8, EffectScale)) × 0.55, clamped to 2.8–4.2. Scale 2
                // gives 3.55; scale 0.5 is raised to 0.8, giving about 2.82.
                float height = Mathf.Clamp(3.0f + Mathf.Log(Mathf.Max(0.8f, visual.EffectScale), 2f) * 0.55f, 2.8f, 4.2f);
                visual.NormalMarker.localPosition = Vector3.up * height;
                Quaternion worldFacing = Quaternion.identity;
                if (camera != null)
                {
                    // Only yaw toward the camera is kept. When the camera is almost straight above
                    // (squared horizontal distance up to 0.0001), the marker keeps identity
                    // facing.
                    Vector3 direction = camera.transform.position - visual.NormalMarker.position;
                    direction.y = 0f;
                    if (direction.sqrMagnitude > 0.0001f) worldFacing = Quaternion.LookRotation(direction.normalized, Vector3.up);
                }
                // Multiplying by the inverse root rotation turns the wanted world facing into a
                // local rotation under the root.
                visual.NormalMarker.localRotation = Quaternion.Inverse(root.rotation) * worldFacing;
                SetWorldScale(visual.NormalMarker, 1f);
            }
        }
        /// <summary>
        /// Divides by the parent's lossy scale on each axis so the world scale comes out near
        /// uniformScale; a parent scaled by 2 gives a local scale of 0.5. The absolute value and
        /// the 0.001 floor avoid dividing by zero.
        /// </summary>
        private static void SetWorldScale(Transform target, float uniformScale)
        {
            Vector3 parentScale = target.parent == null ? Vector3.one : target.parent.lossyScale;
            target.localScale = new Vector3(
                uniformScale / Mathf.Max(0.001f, Mathf.Abs(parentScale.x)),
                uniformScale / Mathf.Max(0.001f, Mathf.Abs(parentScale.y)),
                uniformScale / Mathf.Max(0.001f, Mathf.Abs(parentScale.z)));
        }
        private static void ApplyUnitAuraScale(Visual visual)
        {
            if (visual.GroundAuraRoot == null)
                return;
            // The compact profile maps 1.02 + (EffectScale − 1.3) × 0.10 into 1.02–1.24, so scale
            // 2.3 gives 1.12. Otherwise scale is EffectScale × PresentationMultiplier.
            float scale = visual.CompactAuraProfile
                ? Mathf.Clamp(1.02f + (visual.EffectScale - 1.3f) * 0.10f, 1.02f, 1.24f)
                : visual.EffectScale * visual.PresentationMultiplier;
            SetWorldScale(visual.GroundAuraRoot, scale);
            int tendrils = 0;
            foreach (LineRenderer line in visual.Lines)
            {
                if (!line.gameObject.name.Equals("VoidCorruptionTendril", StringComparison.Ordinal))
                    continue;
                // In the compact profile only the first tendril stays active, since the
                // post-increment compares before counting. Without it the || short-circuits and
                // every tendril is enabled.
                line.gameObject.SetActive(!visual.CompactAuraProfile || tendrils++ == 0);
                if (visual.CompactAuraProfile)
                {
                    line.startWidth = 0.028f; line.endWidth = 0.006f;
                    line.startColor = new Color(0.48f, 0.01f, 1f, 0.52f);
                    line.endColor = new Color(1f, 0.12f, 0.92f, 0.12f);
                }
            }
        }
        internal static bool IsEnemyPresentationRenderer(Renderer renderer)
        {
            if (renderer == null)
                return false;
            Transform actual = renderer.transform;
            // IsChildOf is also true when the renderer's transform is the presentation root
            // itself. Portal visuals are ignored.
            return Visuals.Values.Any(visual => !visual.Kind.Equals("Portal", StringComparison.OrdinalIgnoreCase) && visual.PresentationRoot != null && actual.IsChildOf(visual.PresentationRoot));
        }
    }
}
