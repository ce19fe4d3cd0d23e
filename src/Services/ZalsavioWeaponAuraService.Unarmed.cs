/*
 * Builds and styles unarmed "gauntlet" geometry around a character's hands. Finger and knuckle
 * bone positions are averaged into centers and directions, and from them paired core and outline
 * mesh pieces are parented under each anchor's root. The pieces are coloured through per-renderer
 * property blocks and shown or hidden by matching substrings of their GameObject names. The pieces
 * share one static mesh and two static materials prepared by EnsureGauntletAssets, which is
 * expected to run before any piece is created. Skeleton lookup near the player and de-duplicated
 * failure logging support the anchor resolution.
 */
using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.Network;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Grimoire.Services;

internal static partial class ZalsavioWeaponAuraService
{
    /// <summary>
    /// Places one box over the four fingers. Its origin is the mean knuckle position, and it points
    /// toward the mean fingertip, using joint 03 and falling back to joint 02. The center sits 52%
    /// of the scaled length along that direction. Example: mean knuckle at the origin, mean tip at
    /// (0.08,0,0) and a multiplier of 1.2 give length 0.096 and a center at x≈0.0499.
    /// </summary>
    private static void CreateGroupedFingerGuard(ZalsavioWeaponAuraService.UnarmedAnchor a)
    {
        // OfType<Transform> drops null bones, so the lengths below count only the joints that
        // exist.
        Transform[] knuckles=new[]{a.Index01,a.Middle01,a.Ring01,a.Pinky01}.OfType<Transform>().ToArray();
        Transform[] tips=new[]{a.Index03??a.Index02,a.Middle03??a.Middle02,a.Ring03??a.Ring02,a.Pinky03??a.Pinky02}.OfType<Transform>().ToArray();
        // With fewer than three knuckles or three tips, nothing is created and the GroupedFinger
        // fields keep their previous values.
        if(knuckles.Length<3||tips.Length<3)return;
        Vector3 root=knuckles.Aggregate(Vector3.zero,(s,t)=>s+t.position)/knuckles.Length;
        Vector3 tip=tips.Aggregate(Vector3.zero,(s,t)=>s+t.position)/tips.Length-root;
        // Stops before normalizing a near-zero direction, where the rotation below would be
        // undefined.
        if(tip.sqrMagnitude<0.0001f)return;
        // Width is the spread from the first to the last existing knuckle plus 72% of the finger
        // width, never below 0.075.
        float width=Mathf.Max(0.075f,Vector3.Distance(knuckles.First().position,knuckles.Last().position)+_fingerWidth*0.72f);
        float length=tip.magnitude*_fingerLengthMultiplier;
        var center=root+tip.normalized*length*0.52f;
        var scale=new Vector3(length,width,_fingerThickness);
        a.GroupedFingerCore=CreateGauntletPiece(a.Root.transform,a.Root.name+".FourFingerGuardCore",_gauntletCoreMaterial,a.Root.transform.InverseTransformPoint(center),scale);
        // Outline growth is capped at 0.7% here, whatever _gauntletOutlineExpansion is set to.
        a.GroupedFingerOutline=CreateGauntletPiece(a.Root.transform,a.Root.name+".FourFingerGuardOutline",_gauntletOutlineMaterial,a.Root.transform.InverseTransformPoint(center),scale*(1f+Mathf.Min(_gauntletOutlineExpansion,0.007f)));
        // The mesh's long axis is local X, so Vector3.right is turned onto the finger direction.
        // The direction is expressed in root space because the pieces are children of the root.
        var alignment=Quaternion.FromToRotation(Vector3.right,a.Root.transform.InverseTransformDirection(tip.normalized));
        a.GroupedFingerCore.transform.localRotation=alignment;a.GroupedFingerOutline.transform.localRotation=alignment;
    }
    /// <summary>
    /// Builds up to two segments per finger: proximal (joint1 to joint2) and distal (joint2 to
    /// joint3, scaled by _distalScale, multiplier 1.1). Without joint2, only a finger named exactly
    /// "Thumb" gets a single derived segment along the fallback direction.
    /// </summary>
    private static void AddFinger(ZalsavioWeaponAuraService.UnarmedAnchor a, string name, Transform joint1, Transform joint2, Transform joint3, float widthFactor)
    {
        if (joint1 == null) return;
        // A normalized vector has length 1 or 0, so this check catches only joint1 sitting exactly
        // on the hand. Hand.right is then used instead.
        var fallback = (joint1.position - a.Hand.position).normalized; if (fallback.sqrMagnitude < 0.01f) fallback = a.Hand.right;
        if (joint2 != null) { AddFingerSegment(a, name + "Proximal", joint1, joint2, _fingerWidth * widthFactor, _fingerThickness, _fingerLengthMultiplier, fallback); if(joint3!=null)AddFingerSegment(a,name+"Distal",joint2,joint3,_fingerWidth*widthFactor*_distalScale,_fingerThickness*_distalScale,1.1f,fallback); }
        else if (name == "Thumb") AddFingerSegment(a, "ThumbDerived", joint1, null, _fingerWidth * widthFactor, _fingerThickness * 0.92f, 0.82f, fallback);
    }

    /// <summary>
    /// With no end bone, the segment is the fallback direction times max(0.045, 1.35 × finger
    /// width). Length is never below 0.025. Example: bones 0.04 apart with a multiplier of 1.2 give
    /// length 0.048, centred 0.025 from the start. The record goes into a.Fingers and
    /// UpdateFingerSegment runs on it once with 0.
    /// </summary>
    private static void AddFingerSegment(UnarmedAnchor a, string name, Transform start, Transform end, float width, float thickness, float multiplier, Vector3 fallback)
    {
        var fallbackLength=Mathf.Max(0.045f,_fingerWidth*1.35f);
        var segment = end == null ? fallback * fallbackLength : end.position - start.position;
        var length = Mathf.Max(0.025f, segment.magnitude * multiplier);
        var worldCenter = start.position + segment.normalized * length * .52f;
        var size = new Vector3(length, width, thickness);
        var core = CreateGauntletPiece(a.Root.transform, a.Root.name + "." + name + "Core", _gauntletCoreMaterial, a.Root.transform.InverseTransformPoint(worldCenter), size);
        var outline = CreateGauntletPiece(a.Root.transform, a.Root.name + "." + name + "Outline", _gauntletOutlineMaterial, a.Root.transform.InverseTransformPoint(worldCenter), size * (1f + _gauntletOutlineExpansion));
        var finger = new FingerSegment { Name = name, Start = start, End = end, Core = core, Outline = outline, Width = width, Thickness = thickness, LengthMultiplier = multiplier, FallbackDirection = fallback };
        a.Fingers.Add(finger); UpdateFingerSegment(a, finger, 0);
    }

    /// <summary>
    /// Full intensity goes to the palm, guard, grouped finger, knuckle and finger pieces, 0.85 to
    /// the cuff and 0.7 to the bracer. Each region gets its core and then its outline, and null
    /// renderers are skipped inside ApplyGauntletRegion.
    /// </summary>
    private static void ApplyGauntletEnergyHierarchy(ZalsavioWeaponAuraService.UnarmedAnchor a)
    {
        ApplyGauntletRegion(a.PalmCore, 1f, false);
        ApplyGauntletRegion(a.PalmOutline, 1f, true);
        ApplyGauntletRegion(a.PalmGuardCore,1f,false);ApplyGauntletRegion(a.PalmGuardOutline,1f,true);
        ApplyGauntletRegion(a.GroupedFingerCore,1f,false);ApplyGauntletRegion(a.GroupedFingerOutline,1f,true);
        ApplyGauntletRegion(a.Knuckle, 1f, false);
        ApplyGauntletRegion(a.KnuckleOutline, 1f, true);
        ApplyGauntletRegion(a.CuffCore, 0.85f, false);
        ApplyGauntletRegion(a.CuffOutline, 0.85f, true);
        ApplyGauntletRegion(a.BracerCore, 0.7f, false);
        ApplyGauntletRegion(a.BracerOutline, 0.7f, true);
        foreach (var f in a.Fingers) { ApplyGauntletRegion(f.Core, 1f, false); ApplyGauntletRegion(f.Outline, 1f, true); }
    }

    private static void ApplyGauntletRegion(Renderer renderer, float intensity, bool outline)
    {
        if (renderer == null) return;
        // A core is a near-black base blended 28% toward the profile surface colour and is fully
        // opaque. An outline takes the profile outline RGB, with alpha equal to outline intensity
        // times region intensity.
        var color=outline? new Color(_colorProfile.Outline.r,_colorProfile.Outline.g,_colorProfile.Outline.b,_gauntletOutlineIntensity*intensity) : Color.Lerp(new Color(.018f,.014f,.028f,1),_colorProfile.Surface,.28f);
        // Reading the existing block first keeps any other properties already set on this
        // renderer.
        var emission = outline ? _colorProfile.Outline * (intensity * _gauntletOutlineIntensity * _colorProfile.OutlineIntensity) : _colorProfile.Emission * (intensity * _gauntletCoreIntensity * _colorProfile.EmissionIntensity); var block = new MaterialPropertyBlock(); renderer.GetPropertyBlock(block);
        // Each colour is written under both names, so shaders using either convention receive it.
        block.SetColor("_Color", color); block.SetColor("_BaseColor", color); block.SetColor("_EmissionColor", emission); block.SetColor("_EmissiveColor", emission);
        block.SetColor("_GlowColor", outline ? _colorProfile.Outline : emission);
        block.SetFloat("_GlowIntensity", outline ? _colorProfile.OutlineIntensity * intensity : _colorProfile.EmissionIntensity * intensity);
        // For an outline at 0.85 intensity, _Intensity becomes 2.04 and _Opacity becomes 0.612,
        // while cores keep opacity 1.
        block.SetFloat("_Intensity", outline ? 2.4f * intensity : intensity);
        block.SetFloat("_Opacity", outline ? .72f * intensity : 1f);
        renderer.SetPropertyBlock(block);
    }

    // Explicit diagnostic colours independent of the production emission values above.
    private static void ApplyGauntletProofColors(ZalsavioWeaponAuraService.UnarmedAnchor a)
    {
        // PalmCore and PalmOutline are not null-checked, unlike the rest, so both must exist
        // before this runs.
        SetProof(a.PalmCore, Color.red); SetProof(a.PalmOutline, Color.red);
        if(a.PalmGuardCore!=null)SetProof(a.PalmGuardCore,new Color(.8f,.1f,.1f,1f));
        if(a.PalmGuardOutline!=null)SetProof(a.PalmGuardOutline,new Color(1f,.25f,.25f,1f));
        if(a.GroupedFingerCore!=null)SetProof(a.GroupedFingerCore,Color.cyan);
        if(a.GroupedFingerOutline!=null)SetProof(a.GroupedFingerOutline,Color.cyan);
        if(a.CuffCore!=null)SetProof(a.CuffCore,Color.yellow); if(a.CuffOutline!=null)SetProof(a.CuffOutline,Color.yellow);
        if(a.BracerCore!=null)SetProof(a.BracerCore,Color.blue); if(a.BracerOutline!=null)SetProof(a.BracerOutline,Color.blue);
        if(a.Knuckle!=null)SetProof(a.Knuckle,Color.green); if(a.KnuckleOutline!=null)SetProof(a.KnuckleOutline,Color.green);
        foreach(var f in a.Fingers)
        {
            // Colour is chosen by name prefix: Index green, Middle cyan, Ring blue, and any other
            // name (for example Pinky or Thumb segments) magenta.
            Color b=f.Name.StartsWith("Index",StringComparison.Ordinal)?Color.green:f.Name.StartsWith("Middle",StringComparison.Ordinal)?Color.cyan:f.Name.StartsWith("Ring",StringComparison.Ordinal)?Color.blue:Color.magenta;
            // Outline channels are raised by 25% and capped at 1, with alpha forced to 1. A
            // channel of 0.6 becomes 0.75, and a channel already at 0 or 1 stays the same.
            SetProof(f.Core,b); SetProof(f.Outline,new Color(Mathf.Min(1,b.r*1.25f),Mathf.Min(1,b.g*1.25f),Mathf.Min(1,b.b*1.25f),1));
        }
    }
    /// <summary>
    /// Emission is the proof colour times 2.5. Other values already in the renderer's block are
    /// kept.
    /// </summary>
    private static void SetProof(Renderer r,Color c){var b=new MaterialPropertyBlock();r.GetPropertyBlock(b);b.SetColor("_Color",c);b.SetColor("_BaseColor",c);b.SetColor("_EmissionColor",c*2.5f);r.SetPropertyBlock(b);}
    /// <summary>
    /// Visits every renderer under each anchor root, inactive ones included. Any other renderer
    /// there, such as a wisp line, also passes through these filters.
    /// </summary>
    private static void ApplyGauntletVisibility()
    {
        foreach (var a in UnarmedAnchors)
            foreach (var r in a.Root.GetComponentsInChildren<Renderer>(true))
            {
                // Names containing "Outline" need outlines enabled, and names containing "Core"
                // need the base enabled; names with neither always pass. "FINGERS" matches only
                // the grouped FourFinger guard, not individual segments. An unknown view shows
                // everything. Piece names start with the root name, so a word in the root name
                // matches every piece.
                var n = r.gameObject.name; var outline=n.Contains("Outline",StringComparison.OrdinalIgnoreCase); var core=n.Contains("Core",StringComparison.OrdinalIgnoreCase); var stateMatch=(!outline||_gauntletOutlineVisible)&&(!core||_gauntletBaseVisible); var viewMatch=_gauntletView switch{"PALM"=>n.Contains("Palm",StringComparison.OrdinalIgnoreCase),"FINGERS"=>n.Contains("FourFinger",StringComparison.OrdinalIgnoreCase),"THUMB"=>n.Contains("Thumb",StringComparison.OrdinalIgnoreCase),"KNUCKLE"=>n.Contains("Knuckle",StringComparison.OrdinalIgnoreCase),"CUFF"=>n.Contains("Cuff",StringComparison.OrdinalIgnoreCase),"BRACER"=>n.Contains("Bracer",StringComparison.OrdinalIgnoreCase),"OUTLINE"=>outline,"CORE"=>core,_=>true};
                r.enabled = stateMatch && viewMatch;   // Recursive child visibility includes guard, fingers, thumb, knuckles, cuffs, bracers, outlines, and cores
            }
    }

    /// <summary>
    /// Returns a fist center and a label naming what it was built from. The first pass is a
    /// weighted mean of the side's four 01 knuckles with weights 0.2/0.35/0.25/0.2, normalized by
    /// the weights found. Example: only Middle and Ring found gives (0.35·M + 0.25·R) / 0.6.
    /// </summary>
    private static (Vector3 center, string source) DeriveFistCenter(Transform wrist, string side)
    {
        var all=wrist.GetComponentsInChildren<Transform>(true); var names=new[]{"Index01","Middle01","Ring01","Pinky01"}; var weights=new[]{.2f,.35f,.25f,.2f};
        Vector3 center=Vector3.zero; float total=0; var named=new List<string>();
        for(int i=0;i<names.Length;i++){ var t=all.FirstOrDefault(x=>x.name.Contains(side,StringComparison.OrdinalIgnoreCase)&&x.name.Contains(names[i],StringComparison.OrdinalIgnoreCase)); if(t==null)continue; center+=t.position*weights[i]; total+=weights[i]; named.Add(names[i]); }
        if(total>.01f)return(center/total,string.Join('/',named));
        // This pass does not filter by side. It averages the first five transforms whose names
        // contain any finger word.
        var knuckles=all.Where(t=>new[]{"Index","Middle","Ring","Pinky","Thumb"}.Any(k=>t.name.Contains(k,StringComparison.OrdinalIgnoreCase))).Take(5).ToArray();
        if(knuckles.Length>0)return(knuckles.Aggregate(Vector3.zero,(sum,t)=>sum+t.position)/knuckles.Length,string.Join('/',knuckles.Select(t=>t.name)));
        // With no finger bones at all, the center is 0.1 along the wrist's local Y.
        return(wrist.TransformPoint(new Vector3(0,.1f,0)),"CalibratedWristOffset");
    }

    /// <summary>
    /// Uses the same weights as DeriveFistCenter, applied to the anchor's cached bones. Without
    /// them, the stored wrist offset is divided by _fistOffsetScale, floored at 0.001 so a zero
    /// scale cannot divide by zero.
    /// </summary>
    private static Vector3 CachedFistCenter(UnarmedAnchor anchor)
    {
        Vector3 center=Vector3.zero;float total=0;
        if(anchor.Index01!=null){center+=anchor.Index01.position*.2f;total+=.2f;}
        if(anchor.Middle01!=null){center+=anchor.Middle01.position*.35f;total+=.35f;}
        if(anchor.Ring01!=null){center+=anchor.Ring01.position*.25f;total+=.25f;}
        if(anchor.Pinky01!=null){center+=anchor.Pinky01.position*.2f;total+=.2f;}
        return total>.01f?center/total:anchor.Hand.TransformPoint(anchor.WristLocalOffset/Mathf.Max(_fistOffsetScale,.001f));
    }

    /// <summary>
    /// The mesh and both materials are created once, but their colours and values are rewritten on
    /// every call, so later colour profile changes reach the shared materials. Each property is set
    /// only if the shader declares it.
    /// </summary>
    private static void EnsureGauntletAssets(Shader shader)
    {
        if (_gauntletMesh is null) _gauntletMesh = BuildGauntletMesh();
        // Falls back from the named shader graph to Standard, then to the shader passed in.
        var master=Shader.Find("Shader Graphs/Shader_MasterLit")??Shader.Find("Standard")??shader;
        var glow = ZalsavioMaskAlphaService.LoadGlowShader() ?? shader;
        // Queue 2450 is Unity's AlphaTest slot. The outline's 3010 draws after the Transparent
        // queue at 3000.
        if (_gauntletCoreMaterial is null) _gauntletCoreMaterial = new Material(master) { name = "ZalsavioAuraOwned.GauntletBaseMetal", renderQueue=2450 };
        if (_gauntletOutlineMaterial is null) _gauntletOutlineMaterial = new Material(glow) { name = "ZalsavioAuraOwned.GauntletWeaponStyleOutline", renderQueue=3010 };
        var metal=Color.Lerp(new Color(.018f,.014f,.028f,1f),_colorProfile.Surface,.28f);
        var outline=new Color(_colorProfile.Outline.r,_colorProfile.Outline.g,_colorProfile.Outline.b,_gauntletOutlineIntensity);
        foreach(var(m,c) in new[]{(_gauntletCoreMaterial,metal),(_gauntletOutlineMaterial,outline)}){
            if(m.HasProperty("_Color"))m.SetColor("_Color",c);
            if(m.HasProperty("_BaseColor"))m.SetColor("_BaseColor",c);
            // Emission is the base colour with RGB tripled and alpha unchanged.
            if(m.HasProperty("_EmissionColor"))m.SetColor("_EmissionColor",new Color(c.r*3,c.g*3,c.b*3,c.a));
        }
        if(_gauntletCoreMaterial.HasProperty("_EmissiveColor"))_gauntletCoreMaterial.SetColor("_EmissiveColor",_colorProfile.Emission*_colorProfile.EmissionIntensity);
        if(_gauntletOutlineMaterial.HasProperty("_GlowColor"))_gauntletOutlineMaterial.SetColor("_GlowColor",_colorProfile.Outline);
        if(_gauntletOutlineMaterial.HasProperty("_GlowIntensity"))_gauntletOutlineMaterial.SetFloat("_GlowIntensity",_colorProfile.OutlineIntensity);
        if (_gauntletCoreMaterial.HasProperty("_Metallic")) _gauntletCoreMaterial.SetFloat("_Metallic", 0.72f);
        if (_gauntletCoreMaterial.HasProperty("_Smoothness")) _gauntletCoreMaterial.SetFloat("_Smoothness", 0.62f);
        if (_gauntletCoreMaterial.HasProperty("_Glossiness")) _gauntletCoreMaterial.SetFloat("_Glossiness", 0.62f);
        if (_gauntletOutlineMaterial.HasProperty("_Expansion")) _gauntletOutlineMaterial.SetFloat("_Expansion", _gauntletOutlineExpansion);
        if (_gauntletOutlineMaterial.HasProperty("_Intensity")) _gauntletOutlineMaterial.SetFloat("_Intensity",2.4f);
        if (_gauntletOutlineMaterial.HasProperty("_Opacity")) _gauntletOutlineMaterial.SetFloat("_Opacity",0.72f);
        // 1 is CullMode.Front, so only the inner faces of the slightly larger outline shell draw,
        // leaving the core visible inside it.
        if (_gauntletOutlineMaterial.HasProperty("_Cull")) _gauntletOutlineMaterial.SetFloat("_Cull", 1f);
        // With depth writes off, the outline does not hide later geometry behind it.
        if (_gauntletOutlineMaterial.HasProperty("_ZWrite")) _gauntletOutlineMaterial.SetFloat("_ZWrite", 0f);
        // 4 = LessEqual.
        if (_gauntletOutlineMaterial.HasProperty("_ZTest")) _gauntletOutlineMaterial.SetFloat("_ZTest", 4f);
    }

    /// <summary>
    /// Builds an open tube along X from -0.5 to 0.5 with four rings of eight vertices. The ring
    /// radii are 0.5 times 0.62, 1, 0.92 and 0.58, which gives a rounded taper. That makes 32
    /// vertices and 48 triangles, with no end caps. Because the length is one unit, a piece's
    /// localScale.x equals its world length.
    /// </summary>
    private static Mesh BuildGauntletMesh()
    {
        var xs=new[]{-.5f,-.34f,.3f,.5f};var ys=new[]{.62f,1f,.92f,.58f};
        var v=new List<Vector3>();
        for(int ring=0;ring<xs.Length;ring++)for(int s=0;s<8;s++){float a=s/8f*Mathf.PI*2f;v.Add(new Vector3(xs[ring],Mathf.Cos(a)*.5f*ys[ring],Mathf.Sin(a)*.5f*ys[ring]));}
        var t=new List<int>();
        for(int ring=0;ring<xs.Length-1;ring++)for(int s=0;s<8;s++){int ns=(s+1)%8;int a=ring*8+s,b=ring*8+ns,c=(ring+1)*8+s,d=(ring+1)*8+ns;t.Add(a);t.Add(c);t.Add(b);t.Add(b);t.Add(c);t.Add(d);}
        var mesh=new Mesh{name="ZalsavioAuraOwned.RoundedTaperedGauntlet",vertices=v.ToArray(),triangles=t.ToArray()};
        mesh.RecalculateNormals();mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Builds the mesh on first access and reuses the same instance afterwards.
    /// </summary>
    internal static Mesh SharedGauntletMesh => _gauntletMesh ?? (_gauntletMesh = BuildGauntletMesh());

    private static MeshRenderer CreateGauntletPiece(Transform parent,string name,Material material,Vector3 localPosition,Vector3 scale)
    {
        // SetParent with false keeps the given values as local position and scale relative to the
        // root.
        var go=new GameObject(name);go.transform.SetParent(parent,false);go.transform.localPosition=localPosition;go.transform.localScale=scale;
        // Shadows are turned off both ways, and the renderer is registered before use.
        go.AddComponent<MeshFilter>().sharedMesh=_gauntletMesh;var r=go.AddComponent<MeshRenderer>();RegisterOwnedRenderer(r);r.sharedMaterial=material;r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;r.receiveShadows=false;return r;
    }

    /// <summary>
    /// Creates three local-space line renderers with four points each, but sets no positions here.
    /// Nothing is created if the effect material is missing. Width tapers from 10% of the wisp
    /// radius down to 0.001.
    /// </summary>
    private static void CreateFistWisps(UnarmedAnchor anchor)
    {
        if (_effectMaterial == null) return;
        for (int i = 0; i < 3; i++)
        {
            var go = new GameObject($"ZalsavioAuraOwned.FistWisp.{anchor.Side}.{i}"); go.transform.SetParent(anchor.Root.transform, false);
            var lr = go.AddComponent<LineRenderer>(); RegisterOwnedRenderer(lr); lr.useWorldSpace = false; lr.loop = false; lr.positionCount = 4; lr.material = _effectMaterial;
            lr.startWidth = _fistWispRadius * .1f; lr.endWidth = 1f / 1000f;
            anchor.Wisps.Add(lr);
        }
    }

    /// <summary>
    /// Draws three crossing axis lines, each 0.07 long, at the parent's origin: cyan for "Left",
    /// yellow for any other side. Without the effect material, the empty root is still returned.
    /// </summary>
    private static GameObject CreateFistProof(Transform parent, string side)
    {
        var root = new GameObject("ZalsavioAuraOwned.FistCenterProof." + side); root.transform.SetParent(parent, false);
        if (_effectMaterial == null) return root;
        for (int i = 0; i < 3; i++)
        {
            var axis = new GameObject($"ProofAxis.{i}"); axis.transform.SetParent(root.transform, false);
            var lr = axis.AddComponent<LineRenderer>(); RegisterOwnedRenderer(lr); lr.useWorldSpace = false; lr.positionCount = 2; lr.material = _effectMaterial;
            lr.startWidth = lr.endWidth = .008f;
            var d = i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;
            lr.SetPosition(0, -d * .035f); lr.SetPosition(1, d * .035f);
            var c = side == "Left" ? Color.cyan : Color.yellow; lr.startColor = lr.endColor = c;
        }
        return root;
    }

    /// <summary>
    /// Skeleton id, failure stage and audit text are updated on every call. The two warnings are
    /// logged only when force is set or the "skeletonId:result" pair differs from the last one
    /// logged.
    /// </summary>
    private static void ReportUnarmedResolution(string result, int skeletonId, bool force)
    {
        _unarmedSkeletonInstanceId = skeletonId;
        _failureStage = "HAND_ANCHOR_RESOLUTION_FAILED";
        ClassStages["Unarmed"] = _failureStage;
        string signature = $"{skeletonId}:{result}";
        _lastClassAudit = "Class=Unarmed HandAnchors=0/2 GeometryMode=UNSUPPORTED Surface=NONE Outline=NONE Rings=REMOVED FailureStage=" + _failureStage;
        if (!force && signature == _lastUnarmedResolutionSignature) return;
        _lastUnarmedResolutionSignature = signature;
        Plugin.LogSource.LogWarning("[WeaponAura] Voidforged Gauntlets waiting for valid hand anchors.");
        Plugin.LogSource.LogWarning($"[WeaponAura NewClass Audit] {_lastClassAudit}");
    }

    /// <summary>
    /// Reuses the cached root while it is active and within 3 units of the player. Otherwise it
    /// scans every loaded Transform for vampire rig names within 3 units. It prefers the one with
    /// the most descendants, then the nearest. With no match, it caches and returns null.
    /// </summary>
    private static Transform FindLocalSkeletonRoot(Vector3 player)
    {
        if (_localSkeletonRoot != null && _localSkeletonRoot.gameObject.activeInHierarchy && Vector3.Distance(_localSkeletonRoot.position, player) < 3f)
        {
            return _localSkeletonRoot;
        }

        var localRoots = Object.FindObjectsOfType<Transform>()
            .Where(t => t != null && t.gameObject.activeInHierarchy && Vector3.Distance(t.position, player) < 3f
                && (t.name.Contains("HYB_Vampire", StringComparison.OrdinalIgnoreCase) ||
                    t.name.Contains("VampireMale_Standard", StringComparison.OrdinalIgnoreCase) ||
                    t.name.Contains("VampireFemale_Standard", StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(t => t.GetComponentsInChildren<Transform>(true).Length)
            .ThenBy(t => Vector3.Distance(t.position, player))
            .ToArray();
        _localSkeletonRoot = localRoots.FirstOrDefault();

        return _localSkeletonRoot;
    }

    /// <summary>
    /// Uses the skeleton root itself as the presentation owner.
    /// </summary>
    private static Transform FindLocalPresentationOwner(Vector3 player) => FindLocalSkeletonRoot(player);
}
