using System;
using System.Collections.Generic;
using System.Linq;
using ProjectM.Hybrid;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace Grimoire.Services;

internal static partial class ZalsavioVisualService
{
    /// <summary>
    /// Finds the transform that presents a portal in two stages. The first stage looks up the
    /// visual's entity in the hybrid model system's entity-to-GameObject map. If that gives
    /// nothing, the second stage searches for colliders within 8 m of the visual. The spatial
    /// search runs at most once every 0.75 s per visual. A root found through the map is returned
    /// even when inactive, and the method then returns false.
    /// </summary>
    private static bool TryResolveNativePortalPresentation(
        Visual visual,
        float now,
        out Transform? root)
    {
        // Assigned first so the out value is null on every early return.
        root = null;

        if (!CommandService.TryGetWorld(out World world)) return false;

        // Any failure in the map lookup is swallowed, and control falls through to the spatial
        // search.
        try
        {
            HybridModelSystem hybridModels = world.GetExistingSystemManaged<HybridModelSystem>();
            if (hybridModels is not null
                && hybridModels._EntityToGameObject.TryGetValue(visual.Entity, out GameObject backing)
                && backing != null)
            {
                // Prefers a portal root found under the backing object and falls back to the
                // backing object's own transform.
                root = FindNativePortalRoot(backing.transform) ?? backing.transform;
                return root.gameObject.activeInHierarchy;
            }
        }
        catch
        {
        }

        // Throttles the spatial search. For example, a miss at now = 10 blocks another search
        // until 10.75.
        if (now < visual.NextPortalRootSearch) return false;
        visual.NextPortalRootSearch = now + 0.75f;

        try
        {
            Transform? best = null;
            // 64 is 8 squared, so only candidates strictly inside the 8 m sphere can win. Distance
            // is taken from the collider, not from the candidate root.
            float bestSqr = 64f;
            foreach (Collider collider in Physics.OverlapSphere(
                visual.Position, 8f, ~0, QueryTriggerInteraction.Collide))
            {
                if (collider == null) continue;
                Transform? candidate = FindNativePortalRoot(collider.transform);
                // Colliders with no portal root above them, or with an inactive one, are skipped.
                if (candidate == null || !candidate.gameObject.activeInHierarchy) continue;

                float sqr = (collider.transform.position - visual.Position).sqrMagnitude;
                if (sqr >= bestSqr) continue;
                bestSqr = sqr;
                best = candidate;
            }

            if (best != null)
            {
                root = best;
                Plugin.LogSource.LogInfo(
                    $"Zalsavio portal presentation resolved by bounded spatial lookup at " +
                    $"{MathF.Sqrt(bestSqr):0.00}m.");
                return true;
            }
        }
        catch (Exception e)
        {
            // A failed lookup returns false and is tried again once the throttle expires.
            Plugin.LogSource.LogDebug($"Zalsavio bounded portal lookup deferred: {e.Message}");
        }

        return false;
    }
    /// <summary>
    /// Logs one diagnostic warning per visual once it has gone at least 2 s since its token
    /// arrived. Later calls return at once because UnresolvedReported stays set.
    /// </summary>
    private static void ReportUnresolved(
        Visual visual,
        float now,
        EntityManager em)
    {
        if (visual.UnresolvedReported || now - visual.TokenReceivedTime < 2f)
        {
            return;
        }

        visual.UnresolvedReported = true;
        // Entity.Null is checked before Exists, so a visual with no entity reports false without a
        // query.
        bool clientEntityExists = visual.Entity != Entity.Null && em.Exists(visual.Entity);
        bool clientTransformAvailable = clientEntityExists && (
            em.HasComponent<LocalToWorld>(visual.Entity)
            || em.HasComponent<Translation>(visual.Entity));
        // A zero NetworkHash is reported as absent from the hash index without a lookup.
        Plugin.LogSource.LogWarning(
            $"[ZalsavioVisualBinding] Token={visual.NetworkId} Stage=UNRESOLVED_2S " +
            $"Entity={visual.Entity.Index}:{visual.Entity.Version} NetworkHash={visual.NetworkHash} " +
            $"ExpectedPrefab={visual.Prefab} " +
            $"IndexContainsEntity={PresentationByEntity.ContainsKey(visual.Entity)} " +
            $"IndexContainsNetworkHash={visual.NetworkHash != 0 && PresentationByNetworkHash.ContainsKey(visual.NetworkHash)} " +
            $"ClientEntityExists={clientEntityExists} " +
            $"ClientTransformAvailable={clientTransformAvailable} " +
            $"PositionUpdatesApplied={visual.PositionUpdatesApplied} " +
            $"LastPositionAge={now - visual.LastAuthoritativeTime:0.00} " +
            "FailureReason=EXACT_MAP_ENTRY_UNAVAILABLE");
    }
    /// <summary>
    /// Caches the local character's position once per rendered frame, so many calls in a frame
    /// query the entity manager only once. LocalToWorld is preferred over Translation. When neither
    /// exists, or there is no local character, the cache stays invalid for the rest of that frame.
    /// </summary>
    private static bool RefreshLocalPosition()
    {
        if (_localPositionFrame != Time.frameCount)
        {
            _localPositionFrame = Time.frameCount;
            _localPositionValid = false;
            if (CommandService.TryGetLocal(out EntityManager em, out Entity character)
                && em.Exists(character))
            {
                float3 value;
                if (em.HasComponent<LocalToWorld>(character))
                    value = em.GetComponentData<LocalToWorld>(character).Position;
                else if (em.HasComponent<Translation>(character))
                    value = em.GetComponentData<Translation>(character).Value;
                else
                    return false;
                _localPosition = new Vector3(value.x, value.y, value.z);
                _localPositionValid = true;
            }
        }
        return _localPositionValid;
    }
    /// <summary>
    /// Rebuilds the set of visuals near the local player and the subset that already has a root. It
    /// also handles visuals that enter or leave that set since the last rebuild.
    /// </summary>
    private static void RefreshNearbyCache(float now)
    {
        // Without a local position, every nearby set is emptied and no materialization is pending.
        if (!RefreshLocalPosition())
        {
            NearbyVisuals.Clear();
            NearbyMaterialized.Clear();
            PreviousNearby.Clear();
            _pendingNearbyMaterialization = false;
            return;
        }

        // A rebuild is skipped unless the cache is marked dirty, 0.5 s have passed, or the player
        // has moved at least 4 m (16 = 4 squared) since the last rebuild.
        if (!_nearbyDirty
            && now < _nextNearbyRefresh
            && (_localPosition - _nearbyOrigin).sqrMagnitude < 16f)
        {
            return;
        }

        _nearbyDirty = false;
        _nextNearbyRefresh = now + 0.5f;
        _nearbyOrigin = _localPosition;
        // The configured radius is clamped to 30–150 and a 20 m margin is added. For example, a
        // setting of 200 gives 170, compared as 28900 squared.
        float nearby = Mathf.Clamp(Plugin.ZalsavioEffectRadius.Value,
            30f, 150f) + 20f;
        // The snapshot is taken before the previous set is cleared, so entries and exits can be
        // detected.
        HashSet<Visual> previous = [.. PreviousNearby];
        PreviousNearby.Clear();
        NearbyVisuals.Clear();
        NearbyMaterialized.Clear();
        foreach (Visual visual in Visuals.Values)
        {
            // Uses the latest authoritative target when the visual has no active root and an
            // update arrived within 6 s. Otherwise it uses the current Position. IsNearLocalPlayer
            // applies the same rule.
            Vector3 sample = visual.AuthoritativePosition && (visual.Root == null
                || !visual.Root.activeSelf) && now - visual.LastAuthoritativeTime <= 6f
                ? visual.TargetPosition : visual.Position;
            if ((_localPosition - sample).sqrMagnitude > nearby * nearby)
            {
                continue;
            }
            NearbyVisuals.Add(visual);
            if (visual.Root != null)
            {
                NearbyMaterialized.Add(visual);
            }
            // A newly entered visual has its own and the global lookup timers zeroed, so entity
            // lookup and presentation indexing retry at once.
            if (!previous.Contains(visual))
            {
                visual.NextEntityLookup = 0f;
                visual.NextPresentationRetry = 0f;
                visual.ResolveAttempts = 0;
                _nextEntityLookup = _nextPresentationIndex = 0f;
            }
            PreviousNearby.Add(visual);
        }
        // Visuals that left the set lose their nameplate and have their root, HUD and label
        // deactivated. They are not destroyed.
        foreach (Visual visual in previous)
        {
            if (PreviousNearby.Contains(visual)) continue;
            if (visual.Nameplate != null) UnbindNameplate(visual);
            if (visual.Root != null && visual.Root.activeSelf) visual.Root.SetActive(false);
            if (visual.StabilityHud != null && visual.StabilityHud.activeSelf) visual.StabilityHud.SetActive(false);
            if (visual.WorldLabel != null && visual.WorldLabel.gameObject.activeSelf)
                visual.WorldLabel.gameObject.SetActive(false);
        }
        // Flags nearby visuals that still need a root, are not closing and have a fresh stream.
        _pendingNearbyMaterialization = NearbyVisuals.Any(
            v => v.Root == null && !v.Closing && StreamFresh(v));
    }
    /// <summary>
    /// The distance test is inclusive. It uses Time.unscaledTime for the 6 s freshness check rather
    /// than a passed-in time.
    /// </summary>
    private static bool IsNearLocalPlayer(Visual visual, float distance)
    {
        if (!RefreshLocalPosition()) return false;
        Vector3 sample = visual.AuthoritativePosition && (visual.Root == null
            || !visual.Root.activeSelf) && Time.unscaledTime - visual.LastAuthoritativeTime <= 6f
            ? visual.TargetPosition : visual.Position;
        return (_localPosition - sample).sqrMagnitude <= distance * distance;
    }
    /// <summary>
    /// Only materialized visuals within 95 m qualify. A portal needs work when its retry is due,
    /// its prefab is non-zero and its presentation root is missing or inactive. Other visuals need
    /// work when they have no entity and a retry is due, or when they are in server-position
    /// fallback with a retry due. An active presentation root ends the check early.
    /// </summary>
    private static bool NeedsPresentationWork(Visual visual)
    {
        if (visual.Root == null) return false;
        if (!IsNearLocalPlayer(visual, 95f)) return false;
        if (visual.Kind.Equals("Portal", StringComparison.OrdinalIgnoreCase))
        {
            return PresentationRetryDue(visual)
                && visual.Prefab != 0
                && (visual.PresentationRoot == null
                    || !visual.PresentationRoot.gameObject.activeInHierarchy);
        }
        if (visual.Entity == Entity.Null) return PresentationRetryDue(visual);
        if (visual.PresentationRoot != null && visual.PresentationRoot.gameObject.activeInHierarchy)
        {
            return false;
        }
        return visual.Mode == BindingMode.ServerPositionFallback
            && PresentationRetryDue(visual);
    }
    private static bool PresentationRetryDue(Visual visual)
    {
        return Time.unscaledTime >= visual.NextPresentationRetry;
    }
    /// <summary>
    /// Counts non-portal visuals by binding state. The summary is logged only when the count
    /// signature changes, for example from "5:3:2:1:1:1" to "5:4:3:1:0:1".
    /// </summary>
    private static void LogBindingSummary(float now)
    {
        Visual[] visuals = [.. Visuals.Values.Where(v => !v.Kind.Equals("Portal", StringComparison.OrdinalIgnoreCase))];
        int resolved = visuals.Count(v => v.EntityResolved);
        int parented = visuals.Count(v => v.Mode == BindingMode.PresentationParented);
        int clientEntity = visuals.Count(v => v.Mode == BindingMode.ClientEntityTransform);
        int fallback = visuals.Count(v => v.Mode == BindingMode.ServerPositionFallback);
        int unresolved = visuals.Count(v => v.Mode == BindingMode.UnresolvedHidden);
        string signature = $"{visuals.Length}:{resolved}:{parented}:{clientEntity}:{fallback}:{unresolved}";
        if (signature == _lastBindingSummary)
        {
            return;
        }

        _lastBindingSummary = signature;
        Plugin.LogSource.LogInfo(
            $"[ZalsavioVisualBinding] VisualTokensReceived={visuals.Length} " +
            $"PositionEntriesReceived={_positionEntriesReceived} " +
            $"BindingsRegistered={visuals.Length} " +
            $"BindingsResolved={resolved} " +
            $"BindingsParented={parented} " +
            $"BindingsClientEntity={clientEntity} " +
            $"BindingsServerFallback={fallback} " +
            $"BindingsUnresolved={unresolved}");
    }
    /// <summary>
    /// Discards a presentation candidate and resets pending confirmations. If the visual holds a
    /// claim whose root is gone or inactive, the claim is released and the root is unparented. The
    /// log is suppressed when the same reason and candidate repeat.
    /// </summary>
    private static void RejectCandidate(
        Visual visual,
        Transform? candidate,
        string reason,
        int localRootId)
    {
        if (visual.PresentationRootInstanceId != 0
            && (visual.PresentationRoot == null || !visual.PresentationRoot.gameObject.activeInHierarchy))
        {
            ReleaseRootClaim(visual);
            if (visual.Root != null && visual.Root.transform.parent != null)
            {
                // Passing true keeps the root at its current world position after it is detached.
                visual.Root.transform.SetParent(null, true);
            }
        }
        visual.PendingPresentationRootId = 0;
        visual.PendingPresentationConfirmations = 0;
        string signature = $"{reason}:{candidate?.GetInstanceID() ?? 0}";
        if (signature == visual.LastCandidateRejection)
        {
            return;
        }

        visual.LastCandidateRejection = signature;
        Plugin.LogSource.LogInfo(
            $"[ZalsavioVisualBinding] Token={visual.NetworkId} " +
            $"Stage=CANDIDATE_REJECTED TargetEntity={visual.Entity.Index}:{visual.Entity.Version} " +
            $"TargetNetworkHash={visual.NetworkHash} ExpectedPrefab={visual.Prefab} " +
            $"CandidateRoot={(candidate == null ? "NONE" : PathOf(candidate))} " +
            $"CandidateRootInstanceId={candidate?.GetInstanceID() ?? 0} " +
            $"CandidateOwnerEntity={(candidate == null ? "UNKNOWN" : $"{visual.Entity.Index}:{visual.Entity.Version}")} " +
            $"CandidateNetworkHash={(candidate == null ? 0 : visual.NetworkHash)} " +
            $"CandidatePrefab={(candidate == null ? 0 : visual.Prefab)} " +
            $"CandidateIsPlayer={reason == "PLAYER_ENTITY"} " +
            $"CandidateIsLocalPlayer={(candidate?.GetInstanceID() ?? 0) == localRootId} " +
            $"CandidateAlreadyClaimed={reason == "ROOT_ALREADY_CLAIMED"} " +
            $"PositionDistance={(candidate == null ? -1f : Vector3.Distance(candidate.position, visual.TargetPosition)):0.00} " +
            $"IdentityMatch=False Decision=REJECTED " +
            $"RejectionReason={reason}");
    }
    /// <summary>
    /// Removes the ownership entry only when it belongs to this visual's NetworkId, so another
    /// visual's claim on the same root survives. The visual's own root fields are cleared in every
    /// case.
    /// </summary>
    private static void ReleaseRootClaim(Visual visual)
    {
        int rootId = visual.PresentationRootInstanceId;
        if (rootId != 0
            && RootOwners.TryGetValue(rootId, out uint owner)
            && owner == visual.NetworkId)
        {
            RootOwners.Remove(rootId);
        }
        visual.PresentationRoot = null;
        visual.PresentationRootInstanceId = 0;
        visual.FollowLogged = false;
    }
    /// <summary>
    /// Builds a slash-separated hierarchy path such as "Scene/Portal/Mesh" by walking up the
    /// parents. At most 48 levels are kept, so the topmost ancestors drop out of very deep paths.
    /// </summary>
    private static string PathOf(Transform transform)
    {
        List<string> parts = [];
        for (Transform? current = transform;
             current != null && parts.Count < 48;
             current = current.parent)
        {
            parts.Add(current.gameObject.name ?? "");
        }

        parts.Reverse();
        return string.Join('/', parts);
    }
    /// <summary>
    /// Sizes effects once per visual from render bounds, preferring world bounds. Extents are
    /// half-sizes, so height doubles the y extent.
    /// </summary>
    private static void ResolveEffectScale(EntityManager em, Visual visual)
    {
        if (visual.ScaleResolved || visual.Entity == Entity.Null)
        {
            return;
        }

        // These defaults give a scale of exactly 1 when no bounds are available.
        float radius = 0.9f;
        float height = 2.6f;
        if (em.HasComponent<WorldRenderBounds>(visual.Entity))
        {
            AABB bounds = em.GetComponentData<WorldRenderBounds>(visual.Entity).Value;
            radius = Mathf.Max(bounds.Extents.x, bounds.Extents.z);
            height = bounds.Extents.y * 2f;
        }
        else if (em.HasComponent<RenderBounds>(visual.Entity))
        {
            AABB bounds = em.GetComponentData<RenderBounds>(visual.Entity).Value;
            radius = Mathf.Max(bounds.Extents.x, bounds.Extents.z);
            height = bounds.Extents.y * 2f;
        }

        // For example, extents x 1.8, y 1.3 and z 1.2 give radius 1.8 and height 2.6, so scale is
        // max(2, 1) = 2. That is above 1.3, so the compact profile is used.
        float scale = Mathf.Clamp(
            Mathf.Max(radius / 0.9f,
                height / 2.6f),
            0.8f, 3.5f);
        visual.EffectScale = scale;
        visual.CompactAuraProfile = scale > 1.3f;
        visual.ScaleResolved = true;
        ApplyUnitAuraScale(visual);
        Plugin.LogSource.LogInfo(
            $"Zalsavio effect scale {scale:0.00} resolved for prefab {visual.Prefab} " +
            $"(radius {radius:0.00}, height {height:0.00}, profile=" +
            $"{(visual.CompactAuraProfile ? "COMPACT_LARGE_OR_FLYING" : "STANDARD")}).");
    }
    /// <summary>
    /// Shows or hides each materialized nearby visual and animates only portals. Visibility uses
    /// the clamped radius without the 20 m cache margin. A visual between the two distances stays
    /// cached but hidden.
    /// </summary>
    private static void Animate(float now)
    {
        Camera? camera = CurrentCamera(now);
        foreach (Visual visual in NearbyMaterialized)
        {
            if (visual.Root == null) continue;
            if (!IsNearLocalPlayer(visual,
                Mathf.Clamp(Plugin.ZalsavioEffectRadius.Value,
                    30f, 150f)))
            {
                if (visual.Root.activeSelf) visual.Root.SetActive(false);
                if (visual.StabilityHud != null && visual.StabilityHud.activeSelf)
                    visual.StabilityHud.SetActive(false);
                continue;
            }
            if (!visual.Root.activeSelf) visual.Root.SetActive(true);
            if (!visual.Kind.Equals("Portal", StringComparison.OrdinalIgnoreCase) || now < visual.NextAnimationTick) continue;
            // _localPosition is current here because IsNearLocalPlayer refreshed it this frame.
            float sqr = (_localPosition - visual.Position).sqrMagnitude;
            // 1600 and 7225 are 40 m and 85 m squared. Closer portals animate every 0.05 s, middle
            // ones every 0.1 s and farther ones every 0.2 s.
            visual.NextAnimationTick = now + (sqr < 1600f ? .05f : sqr < 7225f ? .1f : .2f);
            AnimatePortal(visual, now, camera);
        }
    }
}
