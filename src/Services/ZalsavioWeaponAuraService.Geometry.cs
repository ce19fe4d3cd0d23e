/*
 * Works out what the local player is holding and animates the unarmed gauntlet visuals from scene
 * geometry. Weapon-class inference and the equipment check both start from the local entity's
 * LocalToWorld position and filter renderers by hierarchy path. UpdateUnarmed runs once per frame
 * over the shared UnarmedAnchors list; it calls the bracer, grouped-finger and per-finger updaters
 * before the knuckle, trail and wisps, and stores this frame's positions last so the next frame
 * can measure speed. TryLocalGeometry, Finite, TransformBounds and AnchorValid resolve and
 * sanity-check mesh bounds; CacheAnimatedLayers snapshots effect line positions for later
 * animation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Unity.Transforms;
using UnityEngine;

namespace Grimoire.Services;

internal static partial class ZalsavioWeaponAuraService
{
    /// <summary>
    /// Scores each non-Unarmed profile name by the length of its longest token found in any visible
    /// renderer path, so a matched five-letter token gives 5. With equal scores, the name that
    /// comes first in WeaponAuraProfile.All wins because OrderByDescending keeps the original
    /// order.
    /// </summary>
    private static bool TryInferVisibleLocalWeaponClass(out string weaponClass)
    {
        // The out parameter must be assigned before any early return.
        weaponClass = "";
        if (!CommandService.TryGetLocal(out var em, out var entity) || !em.Exists(entity) ||
            !em.HasComponent<LocalToWorld>(entity))
            return false;
        var pos = em.GetComponentData<LocalToWorld>(entity).Position;
        var presentationOwner =
            FindLocalPresentationOwner(new Vector3(pos.x, pos.y, pos.z));
        if (presentationOwner == null) return false;
        // Inactive children are fetched and then dropped by activeInHierarchy. The aura's own
        // renderers and transient-effect paths are excluded so they cannot match a weapon token.
        var visibleRenderers = presentationOwner.GetComponentsInChildren<Renderer>(true)
            .Where(r => r != null && r.gameObject.activeInHierarchy && !IsOwnedRenderer(r))
            .Select(r => ForwardPath(r.transform)).Where(path => !TransientEffectPath(path) && !OwnedPath(path)).ToArray();
        var best = WeaponAuraProfile.All.Keys
            .Where(x => !x.Equals("Unarmed", StringComparison.OrdinalIgnoreCase))
            .Select(candidate => (Name: candidate,
                Score: Tokens(candidate)
                    .Where(token => visibleRenderers.Any(path =>
                        path.Contains(token, StringComparison.OrdinalIgnoreCase)))
                    .Select(token => token.Length).DefaultIfEmpty(0).Max()))
            .Where(x => x.Score > 0).OrderByDescending(x => x.Score).FirstOrDefault();
        // When nothing scores above zero, FirstOrDefault returns a default tuple whose Name is
        // null, which this check treats as no match.
        if (string.IsNullOrWhiteSpace(best.Name)) return false;
        weaponClass = best.Name;
        return true;
    }

    /// <summary>
    /// Scans every active, enabled renderer in the scene. Only equipment paths within 1.6 units of
    /// the player's position are kept, and body and transient-effect paths are rejected.
    /// </summary>
    private static bool HasVisibleLocalWeaponGeometry()
    {
        if (!CommandService.TryGetLocal(out var em, out var entity) || !em.Exists(entity) ||
            !em.HasComponent<LocalToWorld>(entity))
            return false;
        var lp = em.GetComponentData<LocalToWorld>(entity).Position;
        var local = new Vector3(lp.x, lp.y, lp.z);
        var presentationOwner = FindLocalPresentationOwner(local);
        foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>())
        {
            if (r == null || !r.gameObject.activeInHierarchy || !r.enabled || IsOwnedRenderer(r)) continue;
            float d = Vector3.Distance(r.bounds.center, local);
            if (d >= 1.6f) continue;
            var p = PathOf(r.transform);
            if (TransientEffectPath(p) || BodyPath(p) || !EquipmentPath(p)) continue;
            // Renderers outside the presentation owner's hierarchy must be nearer, under 1.05. At
            // d = 1.2, a renderer outside the owner is skipped, while one under the owner is
            // accepted.
            if (presentationOwner != null && r.transform != presentationOwner && !r.transform.IsChildOf(presentationOwner) && d >= 1.05f)
                continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Breadth-first and lazy; direct children are depth 1. A row deeper than maxDepth is skipped
    /// before its children are enqueued, so the walk stops at that depth. A maxDepth of 0 yields
    /// nothing.
    /// </summary>
    private static IEnumerable<(Transform t, int depth)> Descendants(Transform root, int maxDepth)
    {
        var q = new Queue<(Transform t, int d)>();
        for (int i=0;i<root.childCount;i++) q.Enqueue((root.GetChild(i),1));
        while (q.Count>0)
        {
            var row = q.Dequeue(); if (row.d>maxDepth) continue; yield return row;
            for (int i=0;i<row.t.childCount;i++) q.Enqueue((row.t.GetChild(i),row.d+1));
        }
    }

    /// <summary>
    /// The first matching keyword decides the rank, so "HandFinger" ranks 100 and "WristThumb"
    /// ranks 90. Names with no keyword rank 0.
    /// </summary>
    private static int HandSemanticRank(string name) =>
        name.Contains("Hand", StringComparison.OrdinalIgnoreCase) ? 100 :
        name.Contains("Wrist", StringComparison.OrdinalIgnoreCase) ? 90 :
        name.Contains("Palm", StringComparison.OrdinalIgnoreCase) ? 80 :
        name.Contains("Fist", StringComparison.OrdinalIgnoreCase) ? 75 :
        name.Contains("Knuckle", StringComparison.OrdinalIgnoreCase) ? 70 :
        name.Contains("Finger", StringComparison.OrdinalIgnoreCase) || name.Contains("Thumb", StringComparison.OrdinalIgnoreCase) ? 55 : 0;

    /// <summary>
    /// The candidate's path must start with the skeleton's path and contain the side text. It must
    /// not be an owned, effect, equipment, body or GEO-named node. skeleton and elbow are
    /// dereferenced without a null check, so callers must pass both.
    /// </summary>
    private static bool ValidHandCandidate(Transform t, string side, Transform skeleton, Transform elbow)
    {
        if (t == null || !t.gameObject.activeInHierarchy) return false;
        string p = ForwardPath(t);
        if (!p.StartsWith(ForwardPath(skeleton), StringComparison.Ordinal) ||
            !p.Contains(side, StringComparison.OrdinalIgnoreCase) || OwnedPath(p) ||
            TransientEffectPath(p) || EquipmentPath(p) || BodyPath(p) || t.name.Contains("GEO", StringComparison.OrdinalIgnoreCase)) return false;
        float distance = Vector3.Distance(t.position, elbow.position);
        // Both bounds are exclusive. This rejects a transform sitting on the elbow and one farther
        // than 1.6 units from it.
        return distance > .03f && distance < 1.6f;
    }

    private static void UpdateUnarmed(Vector3 player, bool hasPlayer, float dt)
    {
        var now = Time.unscaledTime;
        // Iterates over a copy, so stale anchors can be removed from UnarmedAnchors inside the
        // loop.
        foreach (var a in UnarmedAnchors.ToArray())
        {
            if (a.Hand == null || a.Root == null || !a.Hand.gameObject.activeInHierarchy)
            {
                // Anchors whose hand is gone or inactive have their spawned root destroyed before
                // being dropped.
                if (a.Root != null) DestroyOwnedRoot(a.Root);
                UnarmedAnchors.Remove(a);
                continue;
            }
            var center = CachedFistCenter(a);
            var local = a.Hand.InverseTransformPoint(center) * _fistOffsetScale;
            a.WristLocalOffset = local;
            // The factor 1 - exp(-dt*k) gives frame-rate-independent smoothing. At dt = 1/60 and k
            // = 18 it moves about 26% of the way per frame.
            a.Trail.transform.localPosition = Vector3.Lerp(a.Trail.transform.localPosition, local, 1f - Mathf.Exp(-dt * 18f));
            a.PalmCore.transform.localPosition = Vector3.Lerp(a.PalmCore.transform.localPosition,
                local * 0.72f + new Vector3(0, 0, _gauntletHeight * 0.16f), 1f - Mathf.Exp(-dt * 14f));
            a.PalmOutline.transform.localPosition = a.PalmCore.transform.localPosition;
            if (a.PalmGuardCore != null && a.PalmGuardOutline != null)
            {
                a.PalmGuardCore.transform.localPosition = Vector3.Lerp(a.PalmGuardCore.transform.localPosition,
                    local * 0.72f - new Vector3(0, 0, _gauntletHeight * 0.32f), 1f - Mathf.Exp(-dt * 14f));
                a.PalmGuardOutline.transform.localPosition = a.PalmGuardCore.transform.localPosition;
            }
            UpdateBracer(a, dt);
            UpdateGroupedFingerGuard(a, dt);
            foreach (var finger in a.Fingers) UpdateFingerSegment(a, finger, dt);
            if (a.Knuckle != null)
            {
                // OfType drops null finger bones, so the knuckle sits at the average of whichever
                // proximal bones exist.
                var contacts = new[] { a.Index01, a.Middle01, a.Ring01, a.Pinky01 }.OfType<Transform>().ToArray();
                if (contacts.Length > 0)
                {
                    var contact = contacts.Aggregate(Vector3.zero, (sum, t) => sum + t.position) / contacts.Length;
                    a.Knuckle.transform.localPosition = Vector3.Lerp(a.Knuckle.transform.localPosition,
                        a.Root.transform.InverseTransformPoint(contact), 1f - Mathf.Exp(-dt * 16f));
                    if (a.KnuckleOutline != null)
                        a.KnuckleOutline.transform.localPosition = a.Knuckle.transform.localPosition;
                }
            }
            Vector3 raw = center;
            // Subtracting the player's own displacement means walking or running alone does not
            // count as a punch.
            var playerMotion = hasPlayer && a.HasPreviousPlayer ? player - a.PreviousPlayer : Vector3.zero;
            float computedSpeed = a.HasPrevious ? (raw - a.Previous - playerMotion).magnitude / dt : 0f;
            // Example: a fist moving 0.04 units relative to the player over dt = 0.02 gives 2
            // units/s. That exceeds 1.55, so the trail stays allowed for 0.16 s, and it only emits
            // while speed also stays above 1.
            if (computedSpeed > 1.55f) a.HoldUntil = now + .16f;
            a.Trail.emitting = now < a.HoldUntil && computedSpeed > 1f;
            bool measuredMotion = a.Trail.emitting;
            a.Trail.startWidth = _fistTrailWidth;
            // Reduced motion caps the trail lifetime at 0.09 s, or shorter if the configured
            // lifetime is already smaller.
            a.Trail.time = Plugin.ReducedMotion.Value
                ? Mathf.Min(.09f, _fistTrailLifetime) : _fistTrailLifetime;
            ApplyTrailPalette(a.Trail, measuredMotion ? .88f :0f);
            for (int i=0;i<a.Wisps.Count;i++)
            {
                var wisp=a.Wisps[i]; if (wisp == null) continue;
                // Each wisp cycles phase from 0 to 1 at its own rate, 0.38 + 0.07 per index per
                // second. fade falls as phase rises, so the start alpha drains over each cycle.
                float phase=Mathf.Repeat(now*(.38f+i*.07f)+i*.29f,1f), fade=1f-phase; float r=_fistWispRadius;
                Vector3 start=new(( i-1)*r*.28f,(phase-.5f)*r*.18f,(i%2==0? -1:1)*r*.16f);
                Vector3 drift=new((i%2==0?1:-1)*r*.16f,r*(.22f+.2f*phase),r*.1f);
                for (int p=0;p<4;p++)
                {
                    // Writes positions 0 to 3, so each wisp line needs at least four positions.
                    float t=p/3f; wisp.SetPosition(p,start+drift*t+new Vector3(Mathf.Sin((t+i)*2.7f)*r*.1f,0,Mathf.Sin((t*1.7f+i)*2.1f)*r*.08f));
                }
                // Wisp index 1 takes the secondary color and all others the primary; the end color
                // is always fully transparent.
                Color tint=i==1?_secondary:_primary; wisp.startColor=new Color(tint.r,tint.g,tint.b,_fistWispIntensity*fade); wisp.endColor=new Color(tint.r,tint.g,tint.b,0); wisp.startWidth=r*.1f;
            }
            // Stored after the speed calculation so the next frame measures displacement over
            // exactly one frame.
            a.Previous=raw; a.HasPrevious=true;
            if (hasPlayer) { a.PreviousPlayer = player; a.HasPreviousPlayer = true; }
        }
    }

    /// <summary>
    /// Fits a box between a finger's start and end bones with its local X axis along the finger. X
    /// scale is the length; Y and Z come from the segment's width and thickness.
    /// </summary>
    private static void UpdateFingerSegment(UnarmedAnchor a,
        FingerSegment segment, float dt)
    {
        if (segment.Start == null || segment.Core == null) return;
        // Without an end bone, the fallback direction is scaled to at least 0.045 units.
        var direction = segment.End == null
            ? segment.FallbackDirection * Mathf.Max(.045f, _fingerWidth*1.35f)
            : segment.End.position - segment.Start.position;
        // A near-zero direction is skipped because normalizing it would give no usable
        // orientation.
        if (direction.sqrMagnitude < .00001f) return;
        float length = Mathf.Max(.025f, direction.magnitude*segment.LengthMultiplier);
        // With dt of zero or less, blend is 1 and the box snaps straight to its target.
        float blend = dt <= 0 ? 1 : 1 - Mathf.Exp(-dt * 24);
        // Centers the box at 52% of its length from the start bone, slightly past the midpoint.
        var worldCenter = segment.Start.position + direction.normalized * length*.52f;
        var localCenter = a.Root.transform.InverseTransformPoint(worldCenter);
        var localDirection = a.Root.transform.InverseTransformDirection(direction.normalized);
        var rotation = Quaternion.FromToRotation(Vector3.right, localDirection);
        segment.Core.transform.localPosition =
            Vector3.Lerp(segment.Core.transform.localPosition, localCenter, blend);
        segment.Core.transform.localRotation =
            Quaternion.Slerp(segment.Core.transform.localRotation, rotation, blend);
        segment.Core.transform.localScale = new Vector3(length, segment.Width, segment.Thickness);
        segment.Outline.transform.localPosition = segment.Core.transform.localPosition;
        segment.Outline.transform.localRotation = segment.Core.transform.localRotation;
        segment.Outline.transform.localScale =
            segment.Core.transform.localScale * (1f + _gauntletOutlineExpansion);
    }

    private static void UpdateBracer(UnarmedAnchor a, float dt)
    {
        // The bracer needs both meshes and a forearm bone; otherwise it is left untouched.
        if (a.BracerCore == null || a.BracerOutline == null || a.Forearm == null) return;
        var direction = a.Forearm.position - a.Hand.position;
        if (direction.sqrMagnitude < .001f) return;
        // The bracer covers _bracerFraction of the hand-to-forearm distance and is centered 52% of
        // that length out from the hand.
        float length = direction.magnitude * _bracerFraction;
        float blend = 1 - Mathf.Exp(-dt * 18);
        var worldCenter = a.Hand.position + direction.normalized * length * .52f;
        var localCenter = a.Root.transform.InverseTransformPoint(worldCenter);
        var localDirection = a.Root.transform.InverseTransformDirection(direction.normalized);
        var rotation = Quaternion.FromToRotation(Vector3.right, localDirection);
        a.BracerCore.transform.localPosition = Vector3.Lerp(
            a.BracerCore.transform.localPosition, localCenter, blend);
        a.BracerCore.transform.localRotation = Quaternion.Slerp(
            a.BracerCore.transform.localRotation, rotation, blend);
        a.BracerCore.transform.localScale = new Vector3(length, _gauntletWidth*.88f, _gauntletHeight*1.08f);
        a.BracerOutline.transform.localPosition = a.BracerCore.transform.localPosition;
        a.BracerOutline.transform.localRotation = a.BracerCore.transform.localRotation;
        a.BracerOutline.transform.localScale =
            a.BracerCore.transform.localScale * (1f + _gauntletOutlineExpansion);
    }

    private static void UpdateGroupedFingerGuard(UnarmedAnchor a, float dt)
    {
        if (a.GroupedFingerCore == null || a.GroupedFingerOutline == null) return;
        // Uses bone 03 of each finger where present and falls back to 02. At least three fingers
        // must supply both ends, or the guard keeps last frame's placement.
        var proximal = new[] { a.Index01, a.Middle01, a.Ring01, a.Pinky01 }.OfType<Transform>().ToArray();
        var terminal = new[] { a.Index03 ?? a.Index02, a.Middle03 ?? a.Middle02, a.Ring03 ?? a.Ring02, a.Pinky03 ?? a.Pinky02 }.OfType<Transform>().ToArray();
        if (proximal.Length < 3 || terminal.Length < 3) return;
        var proximalCenter = proximal.Aggregate(Vector3.zero, (sum,t)=>sum+t.position)/proximal.Length;
        var distalCenter = terminal.Aggregate(Vector3.zero, (sum,t)=>sum+t.position)/terminal.Length;
        var direction = distalCenter - proximalCenter;
        if (direction.sqrMagnitude < .0001f) return;
        float length = direction.magnitude * _fingerLengthMultiplier;
        // Width spans the first to the last available proximal bone plus 0.72 of a finger width,
        // with a floor of 0.075.
        float width=Mathf.Max(.075f, Vector3.Distance(proximal.First().position,proximal.Last().position)+_fingerWidth*.72f);
        float blend=1-Mathf.Exp(-dt*22f);
        var center=proximalCenter+direction.normalized*length*.52f;
        var localCenter=a.Root.transform.InverseTransformPoint(center);
        var rotation=Quaternion.FromToRotation(Vector3.right,a.Root.transform.InverseTransformDirection(direction.normalized));
        a.GroupedFingerCore.transform.localPosition=Vector3.Lerp(a.GroupedFingerCore.transform.localPosition,localCenter,blend);
        a.GroupedFingerCore.transform.localRotation=Quaternion.Slerp(a.GroupedFingerCore.transform.localRotation,rotation,blend);
        a.GroupedFingerCore.transform.localScale=new Vector3(length,width,_fingerThickness);
        a.GroupedFingerOutline.transform.localPosition=a.GroupedFingerCore.transform.localPosition;
        a.GroupedFingerOutline.transform.localRotation=a.GroupedFingerCore.transform.localRotation;
        // The outline expansion is capped at 0.007 here, so an expansion of 0.02 still scales this
        // outline by 1.007.
        a.GroupedFingerOutline.transform.localScale=a.GroupedFingerCore.transform.localScale*(1f+Mathf.Min(_gauntletOutlineExpansion,.007f));
    }

    private static void ApplyTrailPalette(TrailRenderer trail, float alpha)
    {
        // Passing alpha 0 makes the trail head fully transparent. Otherwise alpha is capped at the
        // profile's TrailAlpha, and the tail always fades to zero.
        var c = _colorProfile.Trail * (_colorProfile.TrailIntensity * .55f);
        trail.startColor = new Color(c.r, c.g, c.b, Mathf.Min(alpha, _colorProfile.TrailAlpha));
        trail.endColor = new Color(c.r, c.g, c.b, 0f);
    }

    private static void CacheAnimatedLayers(Binding b)
    {
        // Clears all three caches first so repeated calls do not accumulate entries. With no
        // Effects they stay empty.
        b.MoteLines.Clear(); b.EffectLights.Clear(); b.BaseLinePositions.Clear();
        if (b.Effects == null) return;
        b.EffectLights.AddRange(b.Effects.GetComponentsInChildren<Light>(true));
        foreach (var line in b.Effects.GetComponentsInChildren<LineRenderer>(true))
        {
            RegisterOwnedRenderer(line);
            if (line.gameObject.name.StartsWith("VoidMote", StringComparison.Ordinal))
                b.MoteLines.Add(line);
            // GetPositions fills a preallocated array, so the buffer is sized to positionCount. It
            // is then copied into a managed array keyed by its line.
            var buffer = new Il2CppStructArray<Vector3>(line.positionCount);
            line.GetPositions(buffer);
            b.BaseLinePositions[line] = buffer.ToArray();
        }
    }

    private static bool TryLocalGeometry(Renderer renderer, out Mesh mesh,
        out Transform meshTransform, out Bounds bounds, out string failure)
    {
        // Skinned meshes are preferred and use the renderer's localBounds rather than the mesh's
        // own bounds.
        if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh != null)
        {
            mesh = skinned.sharedMesh; meshTransform = skinned.transform;
            bounds = skinned.localBounds;
            failure = Finite(bounds) ? "none" : $"invalid skinned localBounds {bounds}";
            return Finite(bounds);
        }
        var filter = renderer.GetComponent<MeshFilter>();
        if (filter == null)
        {
            var tokens=Tokens(_weaponClass);
            // Without a MeshFilter on the renderer, the whole root hierarchy is searched for a
            // filter whose path contains a weapon-class token and whose bounds center lies within
            // 2 units. Since every survivor is named, overlap decides most ties: an overlapping
            // filter at 1.5 scores -123.5 and beats a non-overlapping one at 0.3, which scores
            // -99.7.
            filter = renderer.transform.root.GetComponentsInChildren<MeshFilter>(true)
                .Where(x=>x!=null && x.sharedMesh!=null && Finite(x.sharedMesh.bounds))
                .Select(x=>{
                    var world=TransformBounds(x.transform,x.sharedMesh.bounds);
                    string path=PathOf(x.transform);
                    float distance=Vector3.Distance(world.center,renderer.bounds.center);
                    bool named=tokens.Any(t=>path.Contains(t,StringComparison.OrdinalIgnoreCase));
                    bool overlap=world.Intersects(renderer.bounds);
                    return (Filter:x,named,overlap,Distance:distance,
                        Score:distance-(named?100:0)-(overlap?25:0));
                })
                .Where(x=>x.named && x.Distance<2)
                .OrderBy(x=>x.Score).Select(x=>x.Filter).FirstOrDefault();
        }
        if (filter != null && filter.sharedMesh != null)
        {
            mesh = filter.sharedMesh; meshTransform = filter.transform;
            bounds = filter.sharedMesh.bounds;
            failure = Finite(bounds) ? "none" : $"invalid mesh bounds {bounds}";
            return Finite(bounds);
        }
        mesh = null; meshTransform = null; bounds = default!;
        // The failure text lists the object's component type names to show why no mesh was found.
        failure = "no SkinnedMeshRenderer.sharedMesh or MeshFilter.sharedMesh; components=" +
            string.Join(',', renderer.gameObject.GetComponents<Component>().Select(x =>
                (object)x == null ? "null" : x.GetType().Name));
        return false;
    }

    /// <summary>
    /// Accepts bounds whose squared size lies between 0.0001 and 10000, meaning a diagonal between
    /// 0.01 and 100 units, and whose center is finite. A 0.005 cube, with squared size 0.000075, is
    /// rejected.
    /// </summary>
    private static bool Finite(Bounds b) =>
        b.size.sqrMagnitude > .0001f && b.size.sqrMagnitude < 10000f &&
        float.IsFinite(b.center.x) && float.IsFinite(b.center.y) && float.IsFinite(b.center.z);

    /// <summary>
    /// Transforms all eight corners and encapsulates them, giving an axis-aligned world box that
    /// contains the rotated local box.
    /// </summary>
    private static Bounds TransformBounds(Transform transform, Bounds local)
    {
        var c = local.center; var e = local.extents;
        var corners = new[]
        {
            c + new Vector3(-e.x,-e.y,-e.z), c + new Vector3(e.x,-e.y,-e.z), c + new Vector3(-e.x,e.y,-e.z), c + new Vector3(e.x,e.y,-e.z),
            c + new Vector3(-e.x,-e.y,e.z), c + new Vector3(e.x,-e.y,e.z), c + new Vector3(-e.x,e.y,e.z), c + new Vector3(e.x,e.y,e.z)
        };
        var first = transform.TransformPoint(corners[0]); var result = new Bounds(first, Vector3.zero);
        for (int i=1;i<corners.Length;i++) result.Encapsulate(transform.TransformPoint(corners[i]));
        return result;
    }

    /// <summary>
    /// The point must be finite and lie within max(0.15, extent/2) of the renderer's world bounds;
    /// points inside the bounds have distance 0. An extent of 0.2 allows 0.15, and an extent of 1
    /// allows 0.5.
    /// </summary>
    private static bool AnchorValid(Renderer renderer, Vector3 world, float extent) =>
        float.IsFinite(world.x) && float.IsFinite(world.y) && float.IsFinite(world.z) &&
        Vector3.Distance(renderer.bounds.ClosestPoint(world), world) <= Mathf.Max(.15f, extent * .5f);
}
