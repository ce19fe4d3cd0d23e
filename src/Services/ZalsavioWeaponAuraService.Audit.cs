/*
 * Writes diagnostic logs about the renderers and hand bones that the weapon aura works on.
 * AuditCurrentGeometry takes the weapon class and runs ZalsavioGlowGeometry.Resolve in diagnostic
 * mode, either on renderers already held in Bindings or, when Bindings is empty, on renderers
 * found near the local player. AuditUnarmedHands finds the local skeleton root and calls
 * ResolveUnarmed. It then logs each entry of UnarmedAnchors with its bone paths, child transforms,
 * finger shapes and finger distances.
 */
using System;
using System.Linq;
using UnityEngine;
using Unity.Entities;
using Unity.Transforms;
using Renderer = UnityEngine.Renderer;

namespace Grimoire.Services;

internal static partial class ZalsavioWeaponAuraService
{
    /// <summary>
    /// The extra Longbow-only resolve mode is enabled only when deepLongbow is set and the detected
    /// class equals "Longbow", ignoring case.
    /// </summary>
    internal static void AuditCurrentGeometry(bool deepLongbow=false)
    {
        // The freshly computed weapon class is preferred, and the cached _detectedWeaponClass is
        // used only when the equipped weapon can't be read.
        string detected=CommandService.TryGetEquippedWeapon(out var computed,out var rawWeapon)?computed:_detectedWeaponClass;
        // A scene-wide scan runs only when nothing is bound and the local entity has a world
        // transform. Otherwise control falls through to the Bindings loop, which logs a count of
        // zero when Bindings is empty.
        if(Bindings.Count==0&&CommandService.TryGetLocal(out var em,out var c)&&em.Exists(c)&&em.HasComponent<LocalToWorld>(c)){
            // Candidates must be visible, not owned by this service, not particle, trail or line
            // renderers, and within 4.5 units of the player. Legacy known-good classes keep only
            // paths that contain one of the class tokens. Other classes need a
            // persistent-equipment path that isn't an unsafe part for the class.
            var pos=em.GetComponentData<LocalToWorld>(c).Position;var player=new Vector3(pos.x,pos.y,pos.z);var legacy=WeaponAuraProfile.IsLegacyKnownGood(detected);var tokens=Tokens(detected);var cands=UnityEngine.Object.FindObjectsOfType<Renderer>().Where(r=>r!=null&&r.gameObject.activeInHierarchy&&r.enabled&&!r.forceRenderingOff&&!IsOwnedRenderer(r)&&!(r is ParticleSystemRenderer)&&!(r is TrailRenderer)&&!(r is LineRenderer)).Select(r=>(r,path:PathOf(r.transform))).Where(x=>Vector3.Distance(x.r.bounds.center,player)<4.5f&&!TransientEffectPath(x.path)&&!BodyPath(x.path)&&(legacy?tokens.Any(t=>x.path.Contains(t,StringComparison.OrdinalIgnoreCase)):PersistentEquipmentPath(x.path)&&!UnsafeClassPart(detected,x.path))).ToArray();
            foreach(var x in cands)ZalsavioGlowGeometry.Resolve(x.r,detected,true,deepLongbow&&detected.Equals("Longbow",StringComparison.OrdinalIgnoreCase));
            // The early return keeps the Bindings summary below from also being logged.
            Plugin.LogSource.LogInfo($"[WeaponAura Diagnostic Geometry] DetectedWeaponClass={detected} SelectionRequired=False RendererCandidates={cands.Length} Paths={string.Join(';',cands.Select(x=>x.path))}");return;
        }
        foreach(var b in Bindings.Where(b=>b.Renderer!=null))
            ZalsavioGlowGeometry.Resolve(b.Renderer,detected,true,deepLongbow&&detected.Equals("Longbow",StringComparison.OrdinalIgnoreCase));
        // SurfaceSupported is true if any binding is Active, and OutlineSupported is true if any
        // has a glow overlay.
        Plugin.LogSource.LogInfo($"[WeaponAura Class Discovery] DetectedWeaponClass={detected} NativeRendererCount={Bindings.Count} RendererPaths={string.Join(';',Bindings.Select(b=>b.Path))} RuntimeTypes={string.Join(',',Bindings.Select(b=>b.Renderer.GetIl2CppType().FullName).Distinct())} MeshSources={string.Join(',',Bindings.Select(b=>b.GlowOverlay?.MeshName??"none"))} MaterialCounts={string.Join(',',Bindings.Select(b=>b.OriginalSharedMaterials.Length))} SurfaceSupported={Bindings.Any(b=>b.State==BindingState.Active)} OutlineSupported={Bindings.Any(b=>b.GlowOverlay!=null)} GeometryModes={string.Join(',',Bindings.Select(b=>b.GlowOverlay?.GeometryMode))}");
    }
    internal static void AuditUnarmedHands()
    {
        if(!CommandService.TryGetLocal(out var em,out var c)||!em.Exists(c)||!em.HasComponent<LocalToWorld>(c)){Plugin.LogSource.LogWarning("[Unarmed Hand Audit] Local player is unavailable.");return;}
        // Both the player position and the skeleton root are required, and each missing one logs
        // its own warning and stops.
        var p=em.GetComponentData<LocalToWorld>(c).Position;var player=new Vector3(p.x,p.y,p.z);var root=FindLocalSkeletonRoot(player);if(root==null){Plugin.LogSource.LogWarning("[Unarmed Hand Audit] Active local presentation/skeleton root not found.");return;}
        // Runs before the loop below, which reads UnarmedAnchors.
        ResolveUnarmed(player,true);
        // Counts named transforms, including inactive ones, that aren't owned by this service.
        var candidateCount=root.GetComponentsInChildren<Transform>(true).Count(t=>new[]{"Hand","Wrist","Index","Middle","Ring","Pinky","Thumb"}.Any(x=>t.name.Contains(x,StringComparison.OrdinalIgnoreCase))&&!OwnedPath(ForwardPath(t)));
        // The rejected count assumes six matched bones per anchor, and it is clamped at zero. For
        // example, 20 candidates and 2 anchors give 20 − 12 = 8.
        Plugin.LogSource.LogInfo($"[Unarmed Hand Audit] CharacterRigRoot={ForwardPath(root)} HybridModelsRoot={ForwardPath(root)} CandidateCount={candidateCount} RejectedCandidateCount={Math.Max(0,candidateCount-UnarmedAnchors.Count*6)}");
        foreach(var h in UnarmedAnchors)
        {
            // Confidence is STRONG only when the hand has five or more finger shapes.
            Plugin.LogSource.LogInfo($"[Unarmed Hand Audit] Side={h.Side} HandAnchor={ForwardPath(h.Hand)} WristAnchor={ForwardPath(h.Hand)} ForearmAnchor={BonePath(h.Forearm)} ForearmDistance={Vector3.Distance(h.Hand.position,h.Forearm.position):0.000} Index01={BonePath(h.Index01)} Index02={BonePath(h.Index02)} Index03={BonePath(h.Index03)} Middle01={BonePath(h.Middle01)} Middle02={BonePath(h.Middle02)} Middle03={BonePath(h.Middle03)} Ring01={BonePath(h.Ring01)} Ring02={BonePath(h.Ring02)} Ring03={BonePath(h.Ring03)} Pinky01={BonePath(h.Pinky01)} Pinky02={BonePath(h.Pinky02)} Pinky03={BonePath(h.Pinky03)} Thumb01={BonePath(h.Thumb01)} Thumb02={BonePath(h.Thumb02)} Thumb03={BonePath(h.Thumb03)} ResolutionMode={h.ResolutionMode} Confidence={(h.Fingers.Count>=5?"STRONG":"PARTIAL")}");
            foreach(var (x,depth)in Descendants(h.Forearm,8))if(!OwnedPath(ForwardPath(x)))Plugin.LogSource.LogInfo($"[Unarmed Skeleton Audit] Side={h.Side} Elbow={ForwardPath(h.Forearm)} Name={x.name} Path={ForwardPath(x)} LocalPosition={x.localPosition} LocalRotation={x.localRotation.eulerAngles} LocalScale={x.localScale} Children={x.childCount} Classification={UnarmedSemantic(x.name)}");
            // Length is 0 when a shape has no end bone, and otherwise it is the bone distance
            // scaled by LengthMultiplier. For example, 0.04 × 1.5 logs 0.060.
            foreach(var s in h.Fingers)Plugin.LogSource.LogInfo($"[Unarmed Shape] {(h.Side=="Left"?"L":"R")}.{s.Name} width={s.Width:0.000} thickness={s.Thickness:0.000} length={(s.End==null?0:Vector3.Distance(s.Start.position,s.End.position)*s.LengthMultiplier):0.000} worldStart={s.Start.position} worldEnd={(s.End==null?"DERIVED":s.End.position.ToString())}");
            LogFingerDistance(h.Side,"Index",h.Index01,h.Index02,h.Index03);LogFingerDistance(h.Side,"Middle",h.Middle01,h.Middle02,h.Middle03);LogFingerDistance(h.Side,"Ring",h.Ring01,h.Ring02,h.Ring03);LogFingerDistance(h.Side,"Pinky",h.Pinky01,h.Pinky02,h.Pinky03);LogFingerDistance(h.Side,"Thumb",h.Thumb01,h.Thumb02,h.Thumb03);
        }
    }
    /// <summary>
    /// Missing optional bones are logged as "NONE" instead of passing null to ForwardPath.
    /// </summary>
    private static string BonePath(Transform t)=>t==null?"NONE":ForwardPath(t);
    /// <summary>
    /// Checks run in order, ignoring case, and the first match wins. So "Hand_Index01" becomes
    /// HAND_ROOT, because Hand is checked before Index, and Forearm or Elbow takes precedence over
    /// everything.
    /// </summary>
    private static string UnarmedSemantic(string n)=>n.Contains("Forearm",StringComparison.OrdinalIgnoreCase)||n.Contains("Elbow",StringComparison.OrdinalIgnoreCase)?"FOREARM":n.Contains("Wrist",StringComparison.OrdinalIgnoreCase)?"WRIST":n.Contains("Palm",StringComparison.OrdinalIgnoreCase)?"PALM":n.Contains("Hand",StringComparison.OrdinalIgnoreCase)?"HAND_ROOT":n.Contains("Thumb",StringComparison.OrdinalIgnoreCase)?"THUMB_ROOT":n.Contains("Index",StringComparison.OrdinalIgnoreCase)?"INDEX_ROOT":n.Contains("Middle",StringComparison.OrdinalIgnoreCase)?"MIDDLE_ROOT":n.Contains("Pinky",StringComparison.OrdinalIgnoreCase)?"PINKY_ROOT":n.Contains("Ring",StringComparison.OrdinalIgnoreCase)?"RING_ROOT":"UNKNOWN";
}
