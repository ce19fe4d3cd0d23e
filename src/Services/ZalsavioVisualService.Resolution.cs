/*
 * Builds the line-drawn and textured pieces of a marker visual and binds materialized visuals to
 * game entities and their on-screen presentation objects. The shape builders attach LineRenderers
 * under a given parent, and ApplyVisualHierarchy recolours and rescales a visual's lines and label
 * by its Kind. ResolveEntities matches nearby non-portal visuals to unclaimed entities by prefab
 * and network hash. RefreshPresentationIndex rebuilds three lookup maps from the hybrid model
 * system. ResolvePresentationRoots reads those maps and the resolved entities, vets each candidate
 * root, and reparents a visual only after the same root has been seen on two due attempts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using ProjectM;
using ProjectM.Hybrid;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using OBJ = UnityEngine.Object;
using Transform = UnityEngine.Transform;

namespace Grimoire.Services;

internal static partial class ZalsavioVisualService
{
    /// <summary>
    /// Puts a diamond 2.25 units above the parent from two LineRenderers that share one outline: a
    /// wide, mostly transparent halo on the marker and a thin, nearly opaque core on a child
    /// object.
    /// </summary>
    private static Transform CreateNormalMarker(Transform parent, Material material)
    {
        GameObject marker = new("ZalsavioNormalDiamond");
        marker.transform.SetParent(parent, false);
        marker.transform.localPosition = new Vector3(0f, 2.25f, 0f);
        // Five points with the last repeating the first close the outline while loop stays off.
        // This gives a diamond 0.44 wide and 0.64 tall.
        Vector3[] diamond = [
            new(0f, .32f, 0f), new(.22f, 0f, 0f), new(0f, -.32f, 0f), new(-.22f, 0f, 0f), new(0f, .32f, 0f)
        ];
        LineRenderer halo = marker.AddComponent<LineRenderer>();
        halo.useWorldSpace = false; halo.loop = false; halo.positionCount = diamond.Length;
        halo.SetPositions(diamond); halo.material = material;
        halo.startWidth = .12f; halo.endWidth = .12f;
        halo.startColor = new Color(.68f, .05f, 1f, .25f);
        halo.endColor = new Color(1f, .12f, .9f, .25f);
        GameObject core = new("ZalsavioNormalDiamondCore");
        core.transform.SetParent(marker.transform, false);
        LineRenderer line = core.AddComponent<LineRenderer>();
        line.useWorldSpace = false; line.loop = false; line.positionCount = diamond.Length;
        line.SetPositions(diamond); line.material = material;
        line.startWidth = .045f; line.endWidth = .045f;
        line.startColor = new Color(.66f, .08f, 1f, .96f);
        line.endColor = new Color(1f, .18f, .92f, .96f);
        // One sorting step above the halo, so the core draws on top of it.
        line.sortingOrder = halo.sortingOrder + 1;
        return marker.transform;
    }

    /// <summary>
    /// Picks a base colour from Kind without regard to case, and any unknown kind gets the last
    /// colour. Returns at once if the visual has no root.
    /// </summary>
    private static void ApplyVisualHierarchy(Visual visual)
    {
        if (visual.Root == null) return;

        Color baseColor = visual.Kind.ToLowerInvariant() switch
        {
            "boss" => new Color(.96f, .05f, 1f, .98f),
            "commander" => new Color(.88f, .04f, 1f, .96f),
            "elite" => new Color(.78f, .05f, 1f, .94f),
            _ => new Color(.72f, .10f, 1f, .90f)
        };

        if (visual.Material != null && visual.Material.HasProperty("_Color"))
            visual.Material.SetColor("_Color", baseColor);

        foreach (var line in visual.Lines)
        {
            line.startColor = baseColor;
            // The end colour adds .16 to red and .1 to green, each capped at 1, forces blue to 1
            // and keeps 72% of the alpha. For "boss", start (.96,.05,1,.98) gives end
            // (1,.15,1,.7056).
            line.endColor = new Color(
                Mathf.Min(1f, baseColor.r + .16f),
                Mathf.Min(1f, baseColor.g + .1f),
                1f,
                baseColor.a * .72f);
            // Widths are multiplied rather than set, so each call scales the current width again.
            // A multiplier of 1.5 applied twice yields 2.25 times the width.
            line.startWidth *= visual.PresentationMultiplier;
            line.endWidth *= visual.PresentationMultiplier;
        }

        if (visual.WorldLabel != null)
        {
            // Label size steps down by rank, from 22 for Boss to 18 for any other kind.
            visual.WorldLabel.fontSize =
                visual.Kind.Equals("Boss", StringComparison.OrdinalIgnoreCase) ? 22f :
                visual.Kind.Equals("Commander", StringComparison.OrdinalIgnoreCase) ? 21f :
                visual.Kind.Equals("Elite", StringComparison.OrdinalIgnoreCase) ? 20f : 18f;
            visual.WorldLabel.alpha = 1f;
            visual.WorldLabel.color = Color.white;
        }
    }

    /// <summary>
    /// Draws a flat circle of radius .9 lying .08 above the parent.
    /// </summary>
    private static void CreateGroundRing(Transform parent, Material material)
    {
        GameObject ring = new("VoidTouchedRing");
        ring.transform.SetParent(parent, false);
        LineRenderer ringLine = ring.AddComponent<LineRenderer>();
        ringLine.useWorldSpace = false;
        ringLine.loop = true;
        // 33 points over 32 angle steps: i=32 gives 2π, which lands on the same spot as i=0.
        ringLine.positionCount = 33;
        ringLine.startWidth = .055f;
        ringLine.endWidth = .055f;
        ringLine.material = material;
        ringLine.startColor = new Color(.55f, .02f, 1f, .82f);
        ringLine.endColor = new Color(.95f, .1f, 1f, .82f);
        for (var i = 0; i < 33; i++)
        {
            var angle = Mathf.PI * 2f * i / 32f;
            ringLine.SetPosition(i, new Vector3(Mathf.Cos(angle) * .9f, .08f, Mathf.Sin(angle) * .9f));
        }
    }

    /// <summary>
    /// Draws a spiral that rises from the parent and narrows from a .045 to a .012 width. phase
    /// sets its starting angle, so tendrils with different phases sit apart.
    /// </summary>
    private static void CreateCorruptionTendril(Transform parent, Material material, float phase)
    {
        GameObject tendril = new("VoidCorruptionTendril");
        tendril.transform.SetParent(parent, false);
        LineRenderer line = tendril.AddComponent<LineRenderer>();
        line.useWorldSpace = false;
        line.positionCount = 15;
        line.startWidth = .045f;
        line.endWidth = .012f;
        line.material = material;
        line.startColor = new Color(.48f, .01f, 1f, .80f);
        line.endColor = new Color(1f, .12f, .92f, .28f);
        for (var i = 0; i < 15; i++)
        {
            // t runs from 0 to 1 over 15 points. The angle sweeps 3.2π, or 1.6 turns, from phase,
            // and the radius shrinks from .42 to .273. Height climbs from .18 to 2.43.
            var t = i / 14f;
            var angle = phase + t * Mathf.PI * 3.2f;
            var radius = .42f * (1f - t * .35f);
            line.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, .18f + t * 2.25f, Mathf.Sin(angle) * radius));
        }
    }

    private static Texture2D CreateVeilTexture()
    {
        // A 64×64 texture with no mipmaps. Clamp keeps the transparent edge from wrapping onto the
        // opposite side.
        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "Grimoire.ZalsavioVeil" };
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        var size = 64; var pixels = new Color[size * size];
        for (var y = 0; y < size; y++)
        for (var x = 0; x < size; x++)
        {
            // Maps each pixel to u and v in −1..1, so distance is 0 at the centre and 1 at the
            // middle of each edge.
            var u = x / (float)(size - 1) * 2f - 1f;
            var v = y / (float)(size - 1) * 2f - 1f;
            var distance = Mathf.Sqrt(u * u + v * v);
            // The distance is mapped to 0..1 between 0.78 and 1.02, so the value is 1 inside 0.78
            // and falls to 0 at 1.02: a soft-edged disc.
            var circle = Mathf.SmoothStep(1f, 0f, Mathf.InverseLerp(.78f, 1.02f, distance));
            // A band peaking at distance .82 that falls to 0 at .66 and at .98. It adds a brighter
            // rim just inside the soft edge.
            var swallow = Mathf.Clamp01(1f - Mathf.Abs(distance - .82f) / .16f);
            // A diagonal ripple that scales alpha between .84 and 1.
            var wind = .92f + .08f * Mathf.Sin(u * 19f + v * 13f);
            // At the centre, circle is 1 and swallow is 0 because |0−.82|/.16 > 1. Alpha there is
            // therefore .78 times the ripple.
            var alpha = Mathf.Clamp01((circle * .78f + swallow * .22f) * wind);
            var core = new Color(.008f, 0f, .018f, alpha);
            var engulf = new Color(.34f, .015f, .62f, alpha);
            // Blends from a near-black core to purple by distance raised to 2.2. At distance .5
            // the weight is about .22, so most of the inner disc stays dark.
            pixels[y * size + x] = Color.Lerp(core, engulf, Mathf.Pow(Mathf.Clamp01(distance), 2.2f));
        }
        // Apply(false, true) uploads the pixels and then makes the texture unreadable from script,
        // so SetPixels cannot be called on it again.
        texture.SetPixels(pixels); texture.Apply(false, true); return texture;
    }

    private static void ResolveEntities()
    {
        var now = Time.unscaledTime;
        // Candidates are non-portal visuals within 95 units that have a nonzero hash and prefab,
        // no entity yet, and a lookup time that has come due. Nothing is queried when there are no
        // candidates or no local entity manager.
        var candidates = NearbyMaterialized.Where(v => !v.Kind.Equals("Portal", StringComparison.OrdinalIgnoreCase) &&
            v.NetworkHash != 0 && v.Entity == Entity.Null && v.Prefab != 0 && now >= v.NextEntityLookup && IsNearLocalPlayer(v, 95f)).ToArray();
        if (candidates.Length == 0 || !CommandService.TryGetLocal(out var em, out _)) return;
        var query = em.CreateEntityQuery(ComponentType.ReadOnly<PrefabGUID>(), ComponentType.ReadOnly<LocalToWorld>(), ComponentType.ReadOnly<NetworkId>());
        var entities = query.ToEntityArray(Allocator.Temp);
        // Entities that still exist and are already held by any visual are excluded from matching.
        var claimed = Visuals.Values.Where(v => v.Entity != Entity.Null && em.Exists(v.Entity)).Select(v => v.Entity).ToHashSet();
        try
        {
            var wantedPrefabs = candidates.Select(v => v.Prefab).ToHashSet();
            // Keyed by prefab plus network hash. TryAdd keeps the first entity seen for a
            // duplicate key.
            var entityPool = new Dictionary<(int PrefabGuid, uint NetworkHash), Entity>();
            foreach (var entity in entities)
            {
                if (claimed.Contains(entity)) continue;
                var prefab = em.GetComponentData<PrefabGUID>(entity).GuidHash;
                if (!wantedPrefabs.Contains(prefab)) continue;
                // The hash comes from NetworkId.GetHashCode. Zero hashes are dropped, matching the
                // candidate filter, which also requires a nonzero hash.
                var network = (uint)em.GetComponentData<NetworkId>(entity).GetHashCode();
                if (network != 0)
                    entityPool.TryAdd((prefab, network), entity);
            }

            foreach (var visual in candidates)
            {
                // The next lookup is set before matching. Within 10 seconds of the token it comes
                // 1.5 seconds later, otherwise 12 seconds later. With the token at 100 and now at
                // 105 the next lookup is 106.5; at 115 it is 127.
                var retryInterval = now - visual.TokenReceivedTime < 10f ? 1.5f : 12f;
                visual.NextEntityLookup = now + retryInterval;
                var match = Entity.Null;
                if (visual.NetworkHash != 0 && entityPool.TryGetValue((visual.Prefab, visual.NetworkHash), out var exactEntity) &&
                    !claimed.Contains(exactEntity))
                {
                    match = exactEntity;
                }

                if (match != Entity.Null)
                {
                    visual.Entity = match;
                    visual.EntityResolved = true;
                    visual.EntityResolvedTime = Time.unscaledTime;
                    // Adding the match to claimed stops a later candidate with the same key from
                    // taking the same entity.
                    claimed.Add(match);
                    ResolveEffectScale(em, visual);
                    if (visual.NetworkHash != 0 && !visual.Kind.Equals("Portal", StringComparison.OrdinalIgnoreCase))
                        Plugin.LogSource.LogInfo($"[ZalsavioVisualBinding] Token={visual.NetworkId} Stage=ENTITY_RESOLVED Entity={match.Index}:{match.Version} NetworkHash={visual.NetworkHash} Result=SUCCESS");
                }
            }
        }
        finally { entities.Dispose(); query.Dispose(); }
    }

    private static void RefreshPresentationIndex()
    {
        // The maps are cleared first, so any early return leaves an empty index rather than stale
        // entries.
        PresentationByEntity.Clear();
        PresentationByNetworkHash.Clear();
        EntityByRootInstanceId.Clear();
        if (!CommandService.TryGetWorld(out var world) || !CommandService.TryGetLocal(out var em, out var localPlayer)) return;

        HybridModelSystem hybridSystem;
        // A failing or missing hybrid system is treated as "no index this pass".
        try { hybridSystem = world.GetExistingSystemManaged<HybridModelSystem>(); }
        catch { return; }
        if (hybridSystem == null) return;

        var query = em.CreateEntityQuery(ComponentType.ReadOnly<HybridModelUser>(), ComponentType.ReadOnly<PrefabGUID>());
        var entities = query.ToEntityArray(Allocator.Temp);
        try
        {
            foreach (var entity in entities)
            {
                if (!em.Exists(entity)) continue;
                var hybridUser = em.GetComponentData<HybridModelUser>(entity);
                GameObject gameObject;
                try
                {
                    // Looks for the GameObject under the HybridEntity first, then under the entity
                    // itself. A lookup that throws skips only that entity.
                    if (!hybridSystem._EntityToGameObject.TryGetValue(hybridUser.HybridEntity, out gameObject) &&
                        !hybridSystem._EntityToGameObject.TryGetValue(entity, out gameObject)) continue;
                }
                catch { continue; }
                if (gameObject == null) continue;

                // Entities without a NetworkId get hash 0 and are then only reachable by entity or
                // by root id.
                var networkHash = em.HasComponent<NetworkId>(entity) ? (uint)em.GetComponentData<NetworkId>(entity).GetHashCode() : 0U;
                var prefab = em.GetComponentData<PrefabGUID>(entity).GuidHash;
                var root = gameObject.transform;
                var rootInstanceId = root.GetInstanceID();
                var isPlayer = em.HasComponent<PlayerCharacter>(entity);
                var entry = new PresentationEntry
                {
                    Entity = entity,
                    NetworkHash = networkHash,
                    PrefabGuid = prefab,
                    Root = root,
                    RootInstanceId = rootInstanceId,
                    IsPlayer = isPlayer,
                    IsLocalPlayer = entity == localPlayer,
                    LastValidatedFrame = Time.frameCount
                };
                // A later entity with the same key overwrites an earlier one in each map.
                PresentationByEntity[entity] = entry;
                if (networkHash != 0) PresentationByNetworkHash[networkHash] = entry;
                EntityByRootInstanceId[rootInstanceId] = entity;
            }
        }
        finally { entities.Dispose(); query.Dispose(); }

        // Counts index rebuilds per non-portal visual. ResolvePresentationRoots reports this count
        // when a visual binds.
        foreach (var visual in Visuals.Values.Where(v => !v.Kind.Equals("Portal", StringComparison.OrdinalIgnoreCase)))
            visual.IndexRefreshCount++;
    }

    private static void ResolvePresentationRoots(float now)
    {
        if (!CommandService.TryGetLocal(out var em, out var localPlayer)) return;
        // Is 0 when the local player has no indexed presentation.
        var localRootId = PresentationByEntity.TryGetValue(localPlayer, out var localEntry) ? localEntry.RootInstanceId : 0;

        foreach (var visual in NearbyMaterialized)
        {
            if (!IsNearLocalPlayer(visual, 95f)) continue;
            var nativePortal = visual.Kind.Equals("Portal", StringComparison.OrdinalIgnoreCase);
            // A non-portal with a resolved entity but no root is skipped unless it is still
            // UnresolvedHidden, so a visual in another binding mode is not re-resolved here.
            if (!nativePortal && visual.Entity != Entity.Null && visual.PresentationRoot == null && visual.Mode != BindingMode.UnresolvedHidden) continue;
            if (!PresentationRetryDue(visual)) continue;
            visual.ResolveAttempts++;
            // The retry delay is 12 seconds once MaxPresentationResolveAttempts is reached. Before
            // that it is .5 seconds within 10 seconds of the token and 2 seconds after. For
            // example, the first attempt 3 seconds after the token schedules the next one .5
            // seconds later.
            visual.NextPresentationRetry = now + (visual.ResolveAttempts >= MaxPresentationResolveAttempts ? 12f : now - visual.TokenReceivedTime < 10f ? .5f : 2f);

            PresentationEntry entry = null;
            // A portal's native root is wrapped in an entry that copies the visual's own entity,
            // hash and prefab, so the identity and prefab checks below pass for it.
            if (nativePortal && TryResolveNativePortalPresentation(visual, now, out var nativeRoot))
                entry = new PresentationEntry
                {
                    Entity = visual.Entity,
                    NetworkHash = visual.NetworkHash,
                    PrefabGuid = visual.Prefab,
                    Root = nativeRoot,
                    RootInstanceId = nativeRoot.GetInstanceID()
                };
            else if (visual.Entity == Entity.Null || !em.Exists(visual.Entity))
            {
                RejectCandidate(visual, null, "ENTITY_UNRESOLVED", localRootId);
                continue;
            }

            if (!nativePortal && em.HasComponent<PlayerCharacter>(visual.Entity))
            {
                RejectCandidate(visual, null, "PLAYER_ENTITY", localRootId);
                continue;
            }

            // Looks up by entity first, then by network hash. A hash hit may belong to another
            // entity, which the identity check below rejects.
            if (entry == null && !PresentationByEntity.TryGetValue(visual.Entity, out entry) &&
                visual.NetworkHash != 0)
                PresentationByNetworkHash.TryGetValue(visual.NetworkHash, out entry);
            if (entry == null)
            {
                RejectCandidate(visual, null, "EXACT_MAP_ENTRY_UNAVAILABLE", localRootId);
                ReportUnresolved(visual, now, em);
                continue;
            }
            if (entry.Entity != visual.Entity || (visual.NetworkHash != 0 && entry.NetworkHash != visual.NetworkHash))
            {
                RejectCandidate(visual, entry.Root, "IDENTITY_MISMATCH", localRootId);
                continue;
            }

            var root = entry.Root;
            var rootId = entry.RootInstanceId;
            // Records only the first time any presentation entry was found, for the timing log.
            if (visual.FirstPresentationAvailableTime <= 0f) visual.FirstPresentationAvailableTime = now;
            if (!root.gameObject.activeInHierarchy) { RejectCandidate(visual, root, "PRESENTATION_INACTIVE", localRootId); continue; }
            // Non-portals are never bound to a player's root or to the local player's root.
            if (!nativePortal && (entry.IsPlayer || entry.IsLocalPlayer || rootId == localRootId))
            {
                RejectCandidate(visual, root, entry.IsLocalPlayer || rootId == localRootId ? "LOCAL_PLAYER_PRESENTATION" : "PLAYER_PRESENTATION", localRootId);
                continue;
            }
            // A root owned by another visual that is still in Visuals is refused. An owner no
            // longer in Visuals does not block the claim.
            if (!nativePortal && RootOwners.TryGetValue(rootId, out var owner) && owner != visual.NetworkId && Visuals.ContainsKey(owner))
            {
                RejectCandidate(visual, root, "ROOT_ALREADY_CLAIMED", localRootId);
                continue;
            }
            if (entry.PrefabGuid != visual.Prefab)
            {
                RejectCandidate(visual, root, "PREFAB_MISMATCH", localRootId);
                continue;
            }

            // Already bound to this same active root: only the ownership entry is refreshed.
            if (visual.PresentationRootInstanceId == rootId && visual.PresentationRoot != null &&
                visual.PresentationRoot.gameObject.activeInHierarchy)
            {
                if (!nativePortal) RootOwners[rootId] = visual.NetworkId;
                continue;
            }

            var oldRootId = visual.PresentationRootInstanceId;
            // First sighting of a new root just records it with one confirmation. A different root
            // on a later pass restarts the count.
            if (visual.PendingPresentationRootId != rootId)
            {
                visual.PendingPresentationRootId = rootId;
                visual.PendingPresentationConfirmations = 1;
                continue;
            }

            // The second due attempt that sees the same root reaches 2 and binds, so a root must
            // survive at least one retry interval.
            if (++visual.PendingPresentationConfirmations < 2) continue;
            // The old claim is released before the new root is taken.
            ReleaseRootClaim(visual);
            visual.PresentationRoot = root;
            visual.PresentationRootInstanceId = rootId;
            visual.PresentationParentedTime = now;
            if (!nativePortal) RootOwners[rootId] = visual.NetworkId;
            visual.Position = root.position;
            visual.PendingPresentationRootId = 0;
            visual.PendingPresentationConfirmations = 0;
            visual.LastCandidateRejection = "";

            // The visual is reparented with an identity local transform so it follows the root
            // exactly. Portal visuals are not moved here.
            if (!nativePortal && visual.Root != null)
            {
                visual.Root.transform.SetParent(root, false);
                visual.Root.transform.localPosition = Vector3.zero;
                visual.Root.transform.localRotation = Quaternion.identity;
                visual.Root.transform.localScale = Vector3.one;
                visual.Root.SetActive(true);
                UpdateUnitOrientation(visual, Camera.main);
            }
            visual.Mode = BindingMode.PresentationParented;
            // REBIND marks a visual that already had a root; 0 means it had none.
            var stage = oldRootId == 0 ? "PRESENTATION_ROOT_RESOLVED" : "REBIND";
            var reason = oldRootId == 0 ? "EXACT_ENTITY_MAP_CONFIRMED" : "PRESENTATION_ROOT_CHANGED";
            Plugin.LogSource.LogInfo(
                $"[ZalsavioVisualBinding] Token={visual.NetworkId} Stage={stage} " +
                $"Entity={visual.Entity.Index}:{visual.Entity.Version} NetworkHash={visual.NetworkHash} ExpectedPrefab={visual.Prefab} RootPath={PathOf(root)} " +
                $"RootInstanceId={rootId} OldRootInstanceId={oldRootId} IdentityMatch=True CandidateIsPlayer=False " +
                $"CandidateIsLocalPlayer=False PositionDistance={Vector3.Distance(root.position, visual.TargetPosition):0.00} Reason={reason} Result=SUCCESS");
            // All timings are milliseconds since the token arrived. For example, an entity
            // resolved 0.75 seconds after the token logs EntityResolveMs=750.
            Plugin.LogSource.LogInfo(
                $"[ZalsavioVisualBinding] Token={visual.NetworkId} Stage=TIME_TO_BIND EntityResolveMs={(visual.EntityResolvedTime - visual.TokenReceivedTime) * 1000f:0} " +
                $"PresentationAvailableMs={(visual.FirstPresentationAvailableTime - visual.TokenReceivedTime) * 1000f:0} " +
                $"ParentedMs={(visual.PresentationParentedTime - visual.TokenReceivedTime) * 1000f:0} " +
                $"ResolveAttempts={visual.ResolveAttempts} IndexRefreshCount={visual.IndexRefreshCount} " +
                $"FallbackPositionUpdatesApplied={visual.PositionUpdatesApplied} Result=SUCCESS");
        }

        // Runs after every visual has been processed. The early return at the top, taken when
        // there is no local entity manager, skips this summary.
        LogBindingSummary(now);
    }
}
