/*
 * Receives server lines tagged "[ZALSAVIO:...]" and turns them into client-side effects for
 * portals and marked units, then drives those effects every frame. HandleLine parses a line and
 * dispatches it by kind. VISUAL Apply and Remove frames are queued, and Tick drains those queues
 * in bounded batches. Tick also throttles entity lookup, presentation-root resolution, animation,
 * sweeps, nameplates, portal tint and the travel prompt on separate unscaled-time deadlines.
 * Visuals only gain Unity objects near the local player and under per-kind caps, and lose them
 * after staying out of range. VISUAL_POSITIONS frames stream authoritative positions by token into
 * the shared Visual objects held in Visuals.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using ProjectM;
using ProjectM.UI;
using Stunlock.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UI = UnityEngine.UI;
using TMPro;
using UnityEngine.Rendering;
using System;

namespace Grimoire.Services;

internal static partial class ZalsavioVisualService
{
    private static float _nextNearbyRefresh;
    /// <summary>
    /// Gates MaterializeOneNearbyVisual, which returns at once while this is false and clears it
    /// after a pass where no candidate could be materialized.
    /// </summary>
    private static bool _pendingNearbyMaterialization;
    private static Vector3 _nearbyOrigin;
    private const int MaxPresentationResolveAttempts = 8;

    /// <summary>
    /// Re-queries Camera.main at most once per second, or immediately when the cached camera is
    /// null or destroyed, since Unity's == treats a destroyed object as null.
    /// </summary>
    private static Camera CurrentCamera(float now)
    {
        if (_cachedCamera == null || now >= _nextCameraRefresh)
        {
            _cachedCamera = Camera.main;
            _nextCameraRefresh = now + 1f;
        }
        return _cachedCamera;
    }

    private static bool _helloSent;
    private static bool _positionStreamLogged;
    private static int _positionEntriesReceived;
    /// <summary>
    /// Each holds a Time.unscaledTime deadline. The default of zero makes every timed step due on
    /// the first Tick.
    /// </summary>
    private static float _nextHello,_nextResolve,_nextEntityLookup,_nextPresentationIndex,_nextAnimate,_nextStaleSweep,_nextPrompt,_nextPromptDiscovery,_nextNameplates,_nextPortalTint,_nextProximitySweep,_nextMaterializationAttempt;
    private static int _promptDiscoveryAttempts;
    private static bool _wasNearPortal;
    private static bool _localPositionValid;
    private static Vector3 _localPosition;
    private static Camera _cachedCamera;
    private static float _nextCameraRefresh;
    private static object _nameplateCacheSource;

    /// <summary>
    /// Returns false only for lines without the prefix. Any prefixed line counts as consumed, even
    /// one with no ']', an unknown kind, or a handler that throws, which is logged as a warning
    /// instead.
    /// </summary>
    internal static bool HandleLine(string line)
    {
        if(!line.StartsWith("[ZALSAVIO:",StringComparison.Ordinal))return false;
        try
        {
            int close=line.IndexOf(']');if(close<0)return true;
            // The kind is the text between the fixed-length prefix and the first ']'. For
            // "[ZALSAVIO:STATE]|a=b" that gives kind "STATE" and payload "a=b", since leading
            // pipes are trimmed off the payload.
            string kind=line.Substring(10,close-10),payload=close+1<line.Length?line[(close+1)..].TrimStart('|'):string.Empty;
            var f=Parse(payload);
            // Setting _helloSent stops Tick from resending the clienthello request.
            if(kind.Equals("HELLO",StringComparison.OrdinalIgnoreCase)){_helloSent=true;Plugin.LogSource.LogInfo("Zalsavio presentation handshake accepted by server.");}
            else if(kind.Equals("VISUAL",StringComparison.OrdinalIgnoreCase))HandleVisual(f);
            else if(kind.Equals("VISUAL_POSITIONS",StringComparison.OrdinalIgnoreCase))HandleVisualPositions(f);
            else if(kind.Equals("MUTATION_STATE",StringComparison.OrdinalIgnoreCase))HandleMutationState(f);
            else if(kind.Equals("STATE",StringComparison.OrdinalIgnoreCase))HandlePortalState(f);
            else if(kind.Equals("PORTAL_VISUAL",StringComparison.OrdinalIgnoreCase))HandlePortalEvent(f);
            else if(kind.Equals("REMOVE",StringComparison.OrdinalIgnoreCase))RemovePortal(Get(f,"Id",Get(f,"Portal","")));
        }
        catch(Exception ex){Plugin.LogSource.LogWarning($"Zalsavio presentation frame rejected: {ex.Message}");}
        return true;
    }

    /// <summary>
    /// The call order matters here. Queued removals and applies run first, so the nearby cache
    /// refresh, distance sweep and single materialization see the current set. With no visuals it
    /// reports an idle sample and skips the rest. Failures in the lookup block are caught so that
    /// animation, sweeps and tint still run this tick.
    /// </summary>
    internal static void Tick()
    {
        if(!Plugin.EnableZalsavioVisuals.Value)return;
        // Unscaled time keeps every deadline moving even when the game's time scale is changed.
        float now=Time.unscaledTime;
        bool capable=RelicStateService.State.Capabilities.Contains("zalsavio",StringComparer.OrdinalIgnoreCase);
        // The handshake request is resent every 5 s until HELLO arrives, and only when the server
        // advertises the zalsavio capability.
        if(!_helloSent&&capable&&CommandService.Ready&&now>=_nextHello){_nextHello=now+5f;CommandService.Send(".zalsavio clienthello 4");Plugin.LogSource.LogInfo("Requesting Zalsavio presentation handshake.");}
        ProcessPendingRemovals();
        ProcessPendingVisuals();
        RefreshNearbyCache(now);
        SweepDistantVisuals(now);
        MaterializeOneNearbyVisual();
        if(Visuals.Count==0){ZalsavioVisualPerformanceService.ReportIfDue(false,0,0,0);return;}
        try
        {
            if(now>=_nextResolve)
            {
                // The resolve pass runs at most every 0.5 s, and only when a materialized nearby
                // visual still needs presentation work.
                _nextResolve=now+0.5f;
                if(NearbyMaterialized.Any(NeedsPresentationWork))
                {
                    // Lookup targets non-portal visuals that have a hash, no entity, are due, and
                    // are within 95 units. The next global lookup comes 1.5 s later while any
                    // entity-less visual got its token under 10 s ago, otherwise 8 s later. For
                    // example, a token received 3 s ago gives 1.5 s.
                    if(now>=_nextEntityLookup&&NearbyMaterialized.Any(v=>!v.Kind.Equals("Portal",StringComparison.OrdinalIgnoreCase)&&v.NetworkHash!=0&&v.Entity==Entity.Null&&now>=v.NextEntityLookup&&PresentationRetryDue(v)&&IsNearLocalPlayer(v,95f)))
                    {_nextEntityLookup=now+(NearbyMaterialized.Any(v=>v.Entity==Entity.Null&&now-v.TokenReceivedTime<10f)?1.5f:8f);ZalsavioVisualPerformanceService.Measure("entity lookup",ResolveEntities);}
                    if(now>=_nextPresentationIndex)
                    {
                        // This is the same pattern for the presentation index: a resolved entity
                        // still hidden without a root triggers it. The interval is 2 s while any
                        // resolved visual is under 10 s old, otherwise 10 s.
                        if(NearbyMaterialized.Any(v=>!v.Kind.Equals("Portal",StringComparison.OrdinalIgnoreCase)&&IsNearLocalPlayer(v,95f)&&v.Entity!=Entity.Null&&v.PresentationRoot==null&&v.Mode==BindingMode.UnresolvedHidden&&PresentationRetryDue(v)))
                        {_nextPresentationIndex=now+(NearbyMaterialized.Any(v=>v.Entity!=Entity.Null&&now-v.TokenReceivedTime<10f)?2f:10f);ZalsavioVisualPerformanceService.Measure("presentation index",RefreshPresentationIndex);}
                    }
                    // Root resolution runs on every resolve pass, even when both throttled lookups
                    // above were skipped.
                    ResolvePresentationRoots(now);
                }
            }
        }
        catch(Exception ex){Plugin.LogSource.LogWarning($"Zalsavio presentation lookup deferred; portal animation remains active: {ex.Message}");}
        // Animation runs at about 20 Hz, independent of the resolve throttling.
        if(now>=_nextAnimate){_nextAnimate=now+0.05f;Animate(now);}
        if(now>=_nextStaleSweep){_nextStaleSweep=now+1f;SweepStaleVisuals(now);}
        if(now>=_nextNameplates){_nextNameplates=now+1f;ZalsavioVisualPerformanceService.Measure("nameplates",UpdateNameplates);}
        if(now>=_nextPortalTint)
        {
            _nextPortalTint=now+1f;
            // The configured radius is clamped into 30 to 150, so 200 gives 150 and 10 gives 30.
            // Only portals with a non-zero prefab get native tinting.
            foreach(var portal in NearbyMaterialized.Where(x=>x.Kind.Equals("Portal",StringComparison.OrdinalIgnoreCase)&&x.Prefab!=0&&IsNearLocalPlayer(x,Mathf.Clamp(Plugin.ZalsavioEffectRadius.Value,30f,150f))))
            {
                RefreshNativePortalTint(portal);
                // Binding is retried once per second while NativeTintAttempts is below 4.
                // ReleasePresentation resets the count to zero.
                if(portal.NativeTintAttempts<4&&now>=portal.NextNativeTintDiscovery)
                {
                    portal.NextNativeTintDiscovery=now+1f;
                    BindNativePortalTint(portal);
                }
            }
        }
        // The prompt is checked every 0.25 s, and only while the hide option is enabled.
        if(Plugin.HideZalsavioTravelPrompt.Value&&now>=_nextPrompt){_nextPrompt=now+0.25f;UpdateTravelPrompt(now);}
        ZalsavioVisualPerformanceService.ReportIfDue(true,Visuals.Count,NearbyMaterialized.Count,NearbyVisuals.Count);
    }

    /// <summary>
    /// BossHealth frames are ignored. A Remove acts only when its Entity key matches the pending or
    /// live entry, so a late Remove for an older server entity cannot cancel a newer one reusing
    /// the token. Portals close through BeginClosure; other kinds are queued for removal.
    /// </summary>
    private static void HandleVisual(Dictionary<string,string> fields)
    {
        string action=Get(fields,"Action","");
        uint id=U(fields,"NetworkId");
        if(action.Equals("BossHealth",StringComparison.OrdinalIgnoreCase))return;
        if(action.Equals("Remove",StringComparison.OrdinalIgnoreCase))
        {
            string entity=Get(fields,"Entity","");
            if(PendingVisuals.TryGetValue(id,out var pendingApply)&&Get(pendingApply,"Entity","").Equals(entity,StringComparison.Ordinal))PendingVisuals.Remove(id);
            if(id!=0&&Visuals.TryGetValue(id,out var existing)&&existing.ServerEntityKey.Equals(entity,StringComparison.Ordinal))
            {if(existing.Kind.Equals("Portal",StringComparison.OrdinalIgnoreCase)) BeginClosure(existing,existing.FailureClose);else QueueRemoval(id);}
            return;
        }
        // Only Apply with a non-zero token continues. Other actions and token 0 are dropped.
        if(!action.Equals("Apply",StringComparison.OrdinalIgnoreCase)||id==0)return;
        // An Apply cancels any queued removal of the same token. The id left in
        // PendingRemovalOrder is later dequeued and skipped because it is no longer in
        // PendingRemovals.
        PendingRemovals.Remove(id);
        // A repeated Apply keeps the token's original queue slot but replaces its fields, so only
        // the newest fields are applied. An entry dropped by a Remove can leave its id in the
        // order queue; a later Apply then enqueues it again, and the extra dequeue finds nothing.
        if(!PendingVisuals.ContainsKey(id))PendingVisualOrder.Enqueue(id);
        PendingVisuals[id]=fields;
    }

    /// <summary>
    /// Drains at most 64 applies per call. Ids whose fields were already taken are dequeued without
    /// counting toward the batch.
    /// </summary>
    private static void ProcessPendingVisuals()
    {
        int applied=0;
        // Bootstrap or a reconnect can replay many in-range portal/unit lifecycle
        // lines at once. Apply a small fixed batch per idle frame instead of
        // replacing the entire nearby presentation on the first snapshot frame.
        while(PendingVisualOrder.Count>0&&applied<64)
        {uint id=PendingVisualOrder.Dequeue();if(PendingVisuals.Remove(id,out var fields)){ApplyVisual(fields,id);applied++;}}
    }
    /// <summary>
    /// Token 0 is ignored. Add fails for a token that is already pending, so each token sits in the
    /// order queue at most once per pending removal.
    /// </summary>
    private static void QueueRemoval(uint id){if(id!=0&&PendingRemovals.Add(id))PendingRemovalOrder.Enqueue(id);}
    /// <summary>
    /// Only two removals run per tick, which spreads the destruction of Unity objects over several
    /// frames.
    /// </summary>
    private static void ProcessPendingRemovals()
    {
        int removed=0;
        while(PendingRemovalOrder.Count>0&&removed<2)
        {uint id=PendingRemovalOrder.Dequeue();if(PendingRemovals.Remove(id)){Remove(id);removed++;}}
    }

    /// <summary>
    /// The entry is updated in place when entity key, kind, prefab and portal all match. Any other
    /// combination tears the token down through Remove and rebuilds it from these fields.
    /// </summary>
    private static void ApplyVisual(Dictionary<string,string> fields,uint id)
    {
        string kind=Get(fields,"Kind","Unit"),portal=Get(fields,"Portal","");int prefab=I(fields,"Prefab");
        if(Visuals.TryGetValue(id,out var existing)&&existing.ServerEntityKey.Equals(Get(fields,"Entity",""),StringComparison.Ordinal)&&
           existing.Kind.Equals(kind,StringComparison.OrdinalIgnoreCase)&&existing.Prefab==prefab&&existing.PortalId.Equals(portal,StringComparison.OrdinalIgnoreCase))
        {
            existing.DisplayName=Decode(Get(fields,"Name64",""));existing.NativeName=Decode(Get(fields,"Native64",""));
            existing.Affixes=Get(fields,"Affixes","").Split(',',StringSplitOptions.RemoveEmptyEntries);
            existing.IntensityTier=Get(fields,"IntensityTier",kind);existing.Accent=Get(fields,"Accent","Void");
            // The snapshot coordinate is taken only while there is no root and no streamed
            // position, so it cannot override VISUAL_POSITIONS authority.
            if(existing.Root==null&&!existing.AuthoritativePosition){existing.Position=new Vector3(F(fields,"X"),F(fields,"Y"),F(fields,"Z"));_nearbyDirty=true;}
            // Zeroing NextNameplateMatch makes the next nameplate pass re-match this visual with
            // its new names.
            existing.NextNameplateMatch=0f;RefreshLabels(existing);
            return;
        }
        Remove(id);
        Vector3 pos=new(F(fields,"X"),F(fields,"Y"),F(fields,"Z"));
        var visual=new Visual
        {NetworkId=id,ServerEntityKey=Get(fields,"Entity",""),PortalId=portal,Kind=kind,Prefab=prefab,Position=pos,TargetPosition=pos,TokenReceivedTime=Time.unscaledTime,LastNearTime=Time.unscaledTime,DisplayName=Decode(Get(fields,"Name64","")),NativeName=Decode(Get(fields,"Native64","")),Affixes=Get(fields,"Affixes","").Split(',',StringSplitOptions.RemoveEmptyEntries),IntensityTier=Get(fields,"IntensityTier",kind),Accent=Get(fields,"Accent","Void")};
        // Boss gives 1.28, Commander 1.18, Elite 1.10, and a Unit with at least one affix 1.04.
        // Everything else, including plain units and portals, gets 0.88.
        visual.PresentationMultiplier=kind.Equals("Boss",StringComparison.OrdinalIgnoreCase)?1.28f:kind.Equals("Commander",StringComparison.OrdinalIgnoreCase)?1.18f:kind.Equals("Elite",StringComparison.OrdinalIgnoreCase)?1.10f:kind.Equals("Unit",StringComparison.OrdinalIgnoreCase)&&visual.Affixes.Length>0?1.04f:0.88f;
        Visuals[id]=visual;_nearbyDirty=true;
        // Immediate materialization happens only if nothing was built this frame and the visual is
        // within the clamped radius. Otherwise the visual waits for MaterializeOneNearbyVisual.
        if(_lastMaterializedFrame!=Time.frameCount&&IsNearLocalPlayer(visual,Mathf.Clamp(Plugin.ZalsavioEffectRadius.Value,30f,150f)))MaterializeVisual(visual);
    }

    /// <summary>
    /// Builds at most one presentation per call, at most every 0.1 s, and never in a frame that
    /// already built one. It scans three passes in priority order: portals and bosses, then other
    /// non-unit kinds, then units.
    /// </summary>
    private static void MaterializeOneNearbyVisual()
    {
        if(!_pendingNearbyMaterialization||_lastMaterializedFrame==Time.frameCount||Time.unscaledTime<_nextMaterializationAttempt)return;
        _nextMaterializationAttempt=Time.unscaledTime+0.10f;
        float radius=Mathf.Clamp(Plugin.ZalsavioEffectRadius.Value,30f,150f);
        // A boss is the fight anchor even when it arrives after its support units.
        // Units still obey a hard per-frame cap but cannot select one over a missing
        // boss or portal from a fixed global scan order.
        foreach(var v in NearbyVisuals)if(v.Root==null&&!v.Closing&&StreamFresh(v)&&(v.Kind.Equals("Portal",StringComparison.OrdinalIgnoreCase)||v.Kind.Equals("Boss",StringComparison.OrdinalIgnoreCase))&&IsNearLocalPlayer(v,radius)&&MaterializeVisual(v))return;
        foreach(var v in NearbyVisuals)if(v.Root==null&&!v.Closing&&StreamFresh(v)&&!v.Kind.Equals("Unit",StringComparison.OrdinalIgnoreCase)&&!v.Kind.Equals("Portal",StringComparison.OrdinalIgnoreCase)&&!v.Kind.Equals("Boss",StringComparison.OrdinalIgnoreCase)&&IsNearLocalPlayer(v,radius)&&MaterializeVisual(v))return;
        foreach(var v in NearbyVisuals)if(v.Root==null&&!v.Closing&&StreamFresh(v)&&v.Kind.Equals("Unit",StringComparison.OrdinalIgnoreCase)&&IsNearLocalPlayer(v,radius)&&MaterializeVisual(v))return;
        // The flag is cleared only after all three passes find nothing buildable. That includes
        // the case where the per-kind caps refused every candidate.
        _pendingNearbyMaterialization=false;
    }

    /// <summary>
    /// Portals and visuals without a streamed position always count as fresh. A streamed visual
    /// stays fresh for 10 s after its last position update.
    /// </summary>
    private static bool StreamFresh(Visual visual)=>visual.Kind.Equals("Portal",StringComparison.OrdinalIgnoreCase)||!visual.AuthoritativePosition||Time.unscaledTime-visual.LastAuthoritativeTime<=10f;

    /// <summary>
    /// Returns true only when Unity objects were actually created. The caps are 3 portals, 16
    /// units, 3 bosses, and 8 for all other kinds combined, each counted over visuals that already
    /// have a root.
    /// </summary>
    private static bool MaterializeVisual(Visual visual)
    {
        if(visual.Root!=null)return false;
        // Full presentations create real Unity materials, renderer transforms and,
        // for portals, high-vertex veils. Cap the count of complete bindings rather
        // than merely the construction frequency. Extra authoritative visuals keep
        // their model token and lightweight lifecycle, then obtain a presentation
        // root after another visibly ends. 16 preserves boss + pack even on a
        // poor-initialization retry, while still bounding pathological GameObject
        // counts. This happens only when the visual first enters the live radius.
        if(visual.Kind.Equals("Portal",StringComparison.OrdinalIgnoreCase)&&Visuals.Values.Count(v=>v.Kind.Equals("Portal",StringComparison.OrdinalIgnoreCase)&&v.Root!=null)>=3)return false;
        if(visual.Kind.Equals("Unit",StringComparison.OrdinalIgnoreCase)&&Visuals.Values.Count(v=>v.Kind.Equals("Unit",StringComparison.OrdinalIgnoreCase)&&v.Root!=null)>=16)return false;
        if(visual.Kind.Equals("Boss",StringComparison.OrdinalIgnoreCase)&&Visuals.Values.Count(v=>v.Kind.Equals("Boss",StringComparison.OrdinalIgnoreCase)&&v.Root!=null)>=3)return false;
        if(!visual.Kind.Equals("Portal",StringComparison.OrdinalIgnoreCase)&&!visual.Kind.Equals("Boss",StringComparison.OrdinalIgnoreCase)&&!visual.Kind.Equals("Unit",StringComparison.OrdinalIgnoreCase)&&
           Visuals.Values.Count(v=>!v.Kind.Equals("Portal",StringComparison.OrdinalIgnoreCase)&&!v.Kind.Equals("Boss",StringComparison.OrdinalIgnoreCase)&&!v.Kind.Equals("Unit",StringComparison.OrdinalIgnoreCase)&&v.Root!=null)>=8)return false;
        // Recording the frame limits both materialization paths to one build per frame.
        _lastMaterializedFrame=Time.frameCount;
        visual.LastNearTime=Time.unscaledTime;
        _nearbyDirty=true;
        if (visual.Kind.Equals("Portal",StringComparison.OrdinalIgnoreCase))
        {
            visual.Root=CreatePortalEffect(visual.Position,visual.Prefab!=0,out visual.Material,out visual.VeilTexture,out visual.Veil);
            // Passing true also collects renderers on inactive children.
            visual.Lines=visual.Root.GetComponentsInChildren<LineRenderer>(true);
            CreateStabilityHud(visual);
        }
        else
        {
            bool rare=!visual.Kind.Equals("Unit",StringComparison.OrdinalIgnoreCase)||visual.Affixes.Length>0;
            var ground=CreateUnitEffect(visual.Position,rare,out visual.Material,out visual.VeilTexture,out visual.Veil,out visual.WorldLabelRoot,out visual.WorldLabel);
            // The managed visual begins at the initialization coordinate and then
            // follows the server VISUAL_POSITIONS selected entry by exact token.
            // Deliberately no Entity position/rotation reads: stale hashes and
            // initialization transforms must not win over streamed authority.
            var anchor=new GameObject($"ZalsavioTranslationAnchor_{visual.NetworkId}");
            // The anchor survives scene loads and is destroyed explicitly by ReleasePresentation.
            UnityEngine.Object.DontDestroyOnLoad(anchor);
            anchor.transform.position=visual.Position;anchor.transform.rotation=Quaternion.identity;anchor.transform.localScale=Vector3.one;
            // The ground aura becomes a child with identity local transform, so it sits exactly at
            // the anchor's origin.
            ground.name="GroundAuraOrientationRoot";ground.transform.SetParent(anchor.transform,false);
            ground.transform.localPosition=Vector3.zero;ground.transform.localRotation=Quaternion.identity;
            visual.Root=anchor;visual.GroundAuraRoot=ground.transform;
            // Only Unit kinds with a created material get the normal marker.
            if (visual.Kind.Equals("Unit",StringComparison.OrdinalIgnoreCase) && visual.Material != null)
                visual.NormalMarker = CreateNormalMarker(anchor.transform, visual.Material);
            visual.Lines=anchor.GetComponentsInChildren<LineRenderer>(true);
            ApplyVisualHierarchy(visual);
            SetWorldLabel(visual);
            Plugin.LogSource.LogInfo(
                $"[ZalsavioVisualBinding] Token={visual.NetworkId} Stage=VISUAL_ATTACHED Entity=PENDING " +
                $"NetworkHash=PENDING VisualRoot={anchor.name} VisualParent=WORLD Result=SUCCESS");
        }
        Plugin.LogSource.LogInfo($"Applied Zalsavio {visual.Kind} presentation to entity token {visual.NetworkId} (prefab {visual.Prefab}).");
        return true;
    }
    /// <summary>
    /// Runs every 2 s. It keeps visuals within the clamped radius plus 20 and releases those out of
    /// range for more than 15 s. With a radius of 100, a visual at 130 units is released once 15 s
    /// pass since it was last within 120. The Visual entry stays, so it can materialize again.
    /// </summary>
    private static void SweepDistantVisuals(float now)
    {
        if(now<_nextProximitySweep)return;
        _nextProximitySweep=now+2f;
        float materializeRadius=Mathf.Clamp(Plugin.ZalsavioEffectRadius.Value,30f,150f)+20f;
        foreach(var visual in Visuals.Values)
        {
            if(visual.Root==null)continue;
            if(IsNearLocalPlayer(visual,materializeRadius))visual.LastNearTime=now;
            else if(now-visual.LastNearTime>15f)ReleasePresentation(visual);
        }
    }

    /// <summary>
    /// Destroys every Unity object owned by the visual and resets binding state but keeps the entry
    /// in Visuals, so a later MaterializeVisual starts from a clean slate.
    /// </summary>
    private static void ReleasePresentation(Visual visual)
    {
        ReleaseRootClaim(visual);
        RestoreNativePortalTint(visual);UnbindNameplate(visual);
        if(visual.WorldLabelRoot!=null)UnityEngine.Object.Destroy(visual.WorldLabelRoot.gameObject);
        if(visual.StabilityHud!=null)UnityEngine.Object.Destroy(visual.StabilityHud);
        if(visual.Root!=null)UnityEngine.Object.Destroy(visual.Root);
        if(visual.Material!=null)UnityEngine.Object.Destroy(visual.Material);
        if(visual.VeilTexture!=null)UnityEngine.Object.Destroy(visual.VeilTexture);
        visual.WorldLabelRoot=null;visual.WorldLabel=null;visual.StabilityHud=null;visual.StabilityPanel=null;visual.StabilityFill=null;visual.StabilityText=null;visual.Root=null;visual.GroundAuraRoot=null;
        visual.Material=null;visual.VeilTexture=null;visual.Veil=null;visual.NormalMarker=null;visual.Lines=Array.Empty<LineRenderer>();_nearbyDirty=true;
        visual.NativeTintAttempts=0;visual.NextNativeTintDiscovery=0f;
        // Clearing the entity and resolve state forces lookup and root resolution to start over
        // after re-materialization.
        visual.Entity=Entity.Null;visual.EntityResolved=false;visual.ScaleResolved=false;visual.Mode=BindingMode.UnresolvedHidden;
        visual.ResolveAttempts=0;visual.NextPresentationRetry=0f;
        // Snapping to the last streamed target makes a rebuilt root appear where the server last
        // placed the unit.
        if(visual.AuthoritativePosition)visual.Position=visual.TargetPosition;
    }
    /// <summary>
    /// Items64 decodes to comma-separated entries of the form token:hash:x:y:z, parsed with
    /// invariant culture. A malformed entry or an unknown token is skipped on its own without
    /// rejecting the rest.
    /// </summary>
    private static void HandleVisualPositions(Dictionary<string,string> fields)
    {
        string items=Decode(Get(fields,"Items64",""));
        if(string.IsNullOrWhiteSpace(items))return;
        int accepted=0;
        foreach(string pair in items.Split(',',StringSplitOptions.RemoveEmptyEntries))
        {
            string[] f=pair.Split(':');
            if(f.Length!=5||!uint.TryParse(f[0],System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out uint id)||
               !Visuals.TryGetValue(id,out Visual v)||!uint.TryParse(f[1],System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out uint hash)||
               !float.TryParse(f[2],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out float x)||
               !float.TryParse(f[3],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out float y)||
               !float.TryParse(f[4],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out float z))continue;
            // A changed non-zero hash means the server entity behind the token changed, so the
            // per-visual retries and the global lookup timers are reset to resolve it right away.
            // A zero hash does not trigger this, yet it still replaces the stored hash below.
            if(v.NetworkHash!=hash&&hash!=0){v.NextEntityLookup=0f;v.ResolveAttempts=0;v.NextPresentationRetry=0f;_nextEntityLookup=_nextPresentationIndex=0f;}
            Vector3 target=new(x,y,z);
            // The nearby cache is marked dirty only for moves over 4 units, since 16 is the
            // squared distance.
            if((v.TargetPosition-target).sqrMagnitude>16f)_nearbyDirty=true;
            v.NetworkHash=hash;
            v.TargetPosition=target;
            // Position is snapped only when there is no active root. For an active root only
            // TargetPosition changes here.
            if(v.Root==null||!v.Root.activeSelf)v.Position=v.TargetPosition;
            v.LastAuthoritativeTime=Time.unscaledTime;
            v.AuthoritativePosition=true;
            v.PositionUpdatesApplied++;
            accepted++;
        }
        _positionEntriesReceived+=accepted;
        // Only the first batch with at least one accepted entry is logged. Later counts accumulate
        // silently in _positionEntriesReceived.
        if(accepted>0&&!_positionStreamLogged)
        {
            _positionStreamLogged=true;
            Plugin.LogSource.LogInfo($"Zalsavio authoritative position stream accepted for {accepted} visual(s).");
        }
    }
}
