/*
 * Resolves which visible renderers on the local player's presentation hierarchy should carry the
 * weapon aura, then reconciles the stored Bindings with that choice and records diagnostics. The
 * player position, and a weapon position when one is near enough, anchor a distance score.
 * Candidates are filtered, ranked by that score, reduced to persistent equipment parts and capped
 * per class. Stale bindings are restored and removed before new ones are bound. The outcome goes
 * into _failureStage, _lastScan, _lastClassAudit and ClassStages, and a detailed trace is logged
 * only when its signature changes and diagnostics are on.
 */
using System;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ProjectM;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace Grimoire.Services;

internal static partial class ZalsavioWeaponAuraService
{
    private static void Resolve()
    {
        // Without a live local entity that has a world transform there is nothing to anchor
        // distances to, so the pass does nothing and leaves _failureStage untouched.
        if (!CommandService.TryGetLocal(out EntityManager entityManager, out Entity local) ||
            !entityManager.Exists(local) || !entityManager.HasComponent<LocalToWorld>(local))
            return;

        float3 p = entityManager.GetComponentData<LocalToWorld>(local).Position;
        Vector3 player = new(p.x, p.y, p.z);

        // Unarmed skips renderer ranking entirely and is handled by ResolveUnarmed.
        if (_weaponClass.Equals("Unarmed", StringComparison.OrdinalIgnoreCase))
        {
            ResolveUnarmed(player, false);
            return;
        }

        Vector3? weaponPoint = null;
        if (CommandService.TryGetEquippedWeapon(out _, out Entity weapon) &&
            entityManager.Exists(weapon) && entityManager.HasComponent<LocalToWorld>(weapon))
        {
            float3 wp = entityManager.GetComponentData<LocalToWorld>(weapon).Position;
            Vector3 candidate = new(wp.x, wp.y, wp.z);
            // A weapon position farther than 4.5 units from the player is ignored, so weaponPoint
            // stays null and the code below falls back to the player position.
            if (Vector3.Distance(candidate, player) < 4.5f) weaponPoint = candidate;
        }

        // Every renderer considered below comes from under this transform, so without it the pass
        // stops with a presentation failure.
        Transform local3D = FindLocalPresentationOwner(player);
        if (local3D == null)
        {
            _failureStage = "LOCAL_PRESENTATION_UNAVAILABLE";
            return;
        }

        // Because local3D is non-null at this point, a missing weapon position is replaced by the
        // player position.
        if (!weaponPoint.HasValue)
        {
            // A queried prefab can expose the authored allocation anchor at the player.
            // Runtime glamour identifies the concrete rendered item independently; native owned
            // renderers remain a trusted allocation anchor for an already-created bound allocation.
            if (local3D != null || Bindings.Any(b => b.Renderer != null)) weaponPoint = player;
        }

        if (!weaponPoint.HasValue)
        {
            _failureStage = "WEAPON_ENTITY_POSITION_UNAVAILABLE";
            return;
        }

        string[] tokens = Tokens(_weaponClass);
        // Pistols keep at most two renderers and every other class keeps twelve.
        int limit = _weaponClass.Equals("Pistols", StringComparison.OrdinalIgnoreCase) ? 2 : 12;

        // The search includes inactive children but then keeps only active, enabled, mesh-style
        // renderers with at least one material. Particle, trail and line renderers are dropped, as
        // are renderers this service owns.
        var all = local3D.GetComponentsInChildren<Renderer>(true)
            .Where(r => r != null && r.gameObject.activeInHierarchy && r.enabled && !r.forceRenderingOff &&
                        r is not ParticleSystemRenderer && r is not TrailRenderer && r is not LineRenderer &&
                        r.sharedMaterials.Any(m => m != null) &&
                        !IsOwnedRenderer(r))
            .Select(r =>
            {
                string path = PathOf(r.transform);
                float playerDistance = Vector3.Distance(r.bounds.center, player);
                // Distance is measured to the nearest point of the bounds, so a large mesh that
                // contains the weapon point scores 0.
                float weaponDistance = weaponPoint is null
                    ? 999.0f
                    : Vector3.Distance(r.bounds.ClosestPoint(weaponPoint.Value), weaponPoint.Value);

                bool named = tokens.Any(t => path.Contains(t, StringComparison.OrdinalIgnoreCase));
                bool equipment = EquipmentPath(path) && !BodyPath(path);
                // A lower score ranks higher. For example, a named equipment part 0.3 from the
                // weapon point and 1.0 from the player scores 0.3 + 0.15 - 100 - 20 = -119.55. An
                // unnamed part at 0.1 and 0.5 scores 0.175, so the name match dominates.
                float score = weaponDistance + playerDistance * .15f - (named ? 100f : 0f) - (equipment ? 20f : 0f);
                return new { Renderer = r, Path = path, Player = playerDistance, Weapon = weaponDistance, Named = named, Equip = equipment, Score = score };
            })
            .Where(x => x.Player < 4.5f && !OwnedPath(x.Path))
            .OrderBy(x => x.Score)
            .ToArray();

        // The summary lists only the top three ranked candidates, and a weapon distance of 900 or
        // more prints as -1.
        _lastScan = $"class={_weaponClass} weaponPoint={(weaponPoint.HasValue ? weaponPoint.Value.ToString() : "UNAVAILABLE")} nearby={all.Length}; " +
            string.Join(" || ", all.Take(3).Select(x => $"{ShortPath(x.Path)} dP={x.Player:0.00} dW={(x.Weapon>=900?-1:x.Weapon):0.00} named={x.Named} equip={x.Equip}"));

        // Legacy-known classes accept only renderers whose path matches a class token. Other
        // classes accept persistent equipment paths that are not unsafe for that class.
        // FishingPole additionally always requires a token match.
        bool legacyKnown = WeaponAuraProfile.IsLegacyKnownGood(_weaponClass);
        // Prefab queries describe item equipment only. The presentation root can abort when a
        // runtime-only transform is missing; do not validate ordinary skinned clothing/body parents.
        var persistent = all.Where(x => !TransientEffectPath(x.Path) &&
                                        !BodyPath(x.Path) &&
                                        (legacyKnown ? x.Named : PersistentEquipmentPath(x.Path) && !UnsafeClassPart(_weaponClass, x.Path)) &&
                                        !(_weaponClass.Equals("FishingPole", StringComparison.OrdinalIgnoreCase) && !x.Named)).ToArray();
        // The score order survives the filter, so the cap keeps the best-ranked persistent parts.
        var renderers = persistent.Take(limit).ToArray();
        // This set decides which existing bindings survive the cleanup below.
        var candidateSet = renderers.Select(x => x.Renderer).ToHashSet();

        // Native renderer membership can change when native equipment changes body parts.
        // Rejected/stale records must disappear so AppliedNow cannot report obsolete targets.
        foreach (var item in Bindings.Where(x => IsOwnedRenderer(x.Renderer) || !candidateSet.Contains(x.Renderer)).ToArray())
        {
            // Finding one of the service's own renderers inside Bindings is logged as an error,
            // but it is restored and removed like any other stale entry.
            if (IsOwnedRenderer(item.Renderer))
            {
                Plugin.LogSource.LogError($"[WeaponAura] AURA_SELF_DISCOVERY rendererId={item.Renderer.GetInstanceID()} path={item.Path}");
            }
            Restore(item, "native renderer set changed");
            Bindings.Remove(item);
        }

        // The count taken before binding lets the info log fire only when this pass added new
        // bindings.
        int before = Bindings.Count;
        for (int i = 0; i < renderers.Length; i++)
        {
            var candidate = renderers[i];
            // For Pistols the top two ranked renderers get spatial effects, matching the limit of
            // 2. Every other class gives them only to the best-ranked one.
            bool spatialEffects = _weaponClass.Equals("Pistols", StringComparison.OrdinalIgnoreCase) ? i < 2 : i == 0;
            // A renderer that is already bound is skipped. Its earlier spatial-effects choice is
            // kept even if its rank has since changed.
            if (!Bindings.Any(x => x.Renderer == candidate.Renderer)) Bind(candidate.Renderer, candidate.Path, spatialEffects);
        }

        if (Bindings.Count > before) Plugin.LogSource.LogInfo($"Zalsavio glamour {_appearance} bound to {Bindings.Count} native {_weaponClass} renderer(s); detached fallback disabled.");
        var profile = WeaponAuraProfile.For(_weaponClass);
        int rejectedTransients = all.Count(x => x.Named && TransientEffectPath(x.Path));
        // With no bindings, the stage says whether any token-matched candidates existed but were
        // rejected. With bindings, it is NONE only when at least one has a glow overlay.
        _failureStage = Bindings.Count == 0 ? all.Any(x => x.Named) ? "RENDERERS_REJECTED" : "NO_RENDERERS" : Bindings.Any(x => x.GlowOverlay != null) ? "NONE" : "NO_GEOMETRY";
        _lastClassAudit =
            $"Class={_weaponClass} Item={CommandService.LastWeaponItemName} Prefab={CommandService.LastWeaponPrefabGuid} " +
            $"PresentationRoot={persistent.Select(x => PersistentRoot(x.Path)).FirstOrDefault() ?? "none"} RootValid={persistent.Length > 0} " +
            $"RendererCandidates={all.Count(x => x.Named)} PersistentRenderers={persistent.Length} RejectedTemporaryRenderers={rejectedTransients} " +
            $"GeometryResolved={Bindings.Any(x => x.GlowOverlay != null)} OverlayCreated={Bindings.Count(x => x.GlowOverlay != null)} Rings=REMOVED AttackTrailCreated={Bindings.Any(x => x.Trail != null)} FailureStage={_failureStage} ExpectedRenderers={profile.MinRenderers}-{profile.MaxRenderers}";
        // A successful class is recorded as VISUALLY_CONFIRMED only if its profile is fully
        // confirmed, and as OVERLAY_CREATED otherwise.
        ClassStages[_weaponClass] = _failureStage == "NONE"
            ? profile.Certification == AuraCertificationState.FULLY_CONFIRMED ? "VISUALLY_CONFIRMED" : "OVERLAY_CREATED"
            : _failureStage;

        // The signature dedupes logging across repeated passes. It is stored before the
        // diagnostics check, so turning diagnostics on logs nothing until the signature next
        // changes.
        string trace = $"{_revision}:{_weaponClass}:{all.Length}:{persistent.Length}:{Bindings.Count}:{_failureStage}";
        if (trace != _lastTraceSignature)
        {
            _lastTraceSignature = trace;
            var state = ZalsavioStateService.State;
            if (!Plugin.WeaponAuraDiagnostics.Value) return;
            // The class audit line is logged only for classes that are not locked.
            if (!IsLockedClass(_weaponClass)) Plugin.LogSource.LogInfo($"[WeaponAura NewClass Audit] {_lastClassAudit}");
            bool hasAura = state.WeaponAppearances.TryGetValue(_appearance, out var appearance);
            bool owned = state.UnlockedWeaponAppearances.Contains(_appearance);
            bool selected = TrySelectedAppearance(state, _weaponClass, out var selectedAura) &&
                            selectedAura.Equals(_appearance, StringComparison.OrdinalIgnoreCase);
            Plugin.LogSource.LogInfo($"[WeaponAuraTrace] EquippedPrefab={CommandService.LastWeaponItemName} PrefabGuid={CommandService.LastWeaponPrefabGuid} DetectedWeaponType={_weaponClass} ResolvedWeaponClass={_weaponClass} AuraId={_appearance} AuraCatalogId={(hasAura ? appearance.Id : "MISSING")} Owned={owned} Selected={selected} ServerAuraClass={(hasAura ? appearance.WeaponClass : "MISSING")} ClientWeaponClass={_weaponClass} RendererCandidates={all.Length} AcceptedRenderers={persistent.Length} Profile={profile.WeaponClass}/{profile.Expansion:0.000} BindResult={(Bindings.Any(x => x.GlowOverlay != null) ? "SUCCESS" : "FAILED")} FailureReason={_failureStage}");
            // The per-candidate trace is produced only for classes that are not legacy-known, and
            // for at most 24 ranked candidates.
            if (!legacyKnown)
            {
                // First bounded decision trace for newly certified classes. This mathematically ranked
                // ownership diagnostic shows whether top scores are equipment or body/clothing parts.
                foreach (var item in all.Take(24))
                {
                    bool accepted = persistent.Any(x => x.Renderer == item.Renderer);
                    // The reason is the first failing check, in the same order as the persistent
                    // filter. NOT_SELECTED covers everything else, such as an unnamed FishingPole
                    // part.
                    string reason = accepted ? "NONE" : TransientEffectPath(item.Path) ? "TEMPORARY_EFFECT" : BodyPath(item.Path) ? "BODY_OR_CLOTHING" : !PersistentEquipmentPath(item.Path) ? "NOT_PERSISTENT_EQUIPMENT" : UnsafeClassPart(_weaponClass, item.Path) ? "CLASS_UNSAFE_PART" : "NOT_SELECTED";
                    Plugin.LogSource.LogInfo($"[WeaponAuraCandidate] Class={_weaponClass} Renderer={item.Renderer.name} Type={item.Renderer.GetIl2CppType().FullName} GameObject={item.Renderer.gameObject.name} ParentHierarchy={item.Path} Shaders={string.Join(',', item.Renderer.sharedMaterials.Where(x => x != null).Select(x => x.shader?.name ?? "none"))} MaterialCount={item.Renderer.sharedMaterials.Length} MeshAvailable={(item.Renderer is SkinnedMeshRenderer sk && sk.sharedMesh != null || item.Renderer.GetComponent<MeshFilter>()?.sharedMesh != null)} Accepted={accepted} Reason={reason}");
                }
            }
        }
    }
}
