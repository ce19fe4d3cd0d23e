/*
 * Turns message field dictionaries into changes on the visuals held in the shared Visuals map, and
 * builds the Unity objects that draw portals, their stability bar and void-touched units. Mutation
 * messages edit a visual's ActiveStates expiry table. Portal state messages copy stability, tier,
 * theme and phase onto every matching portal visual. Portal events set burst and manifestation
 * timers or start closure. The Create methods build root objects that survive scene loads, fill
 * them with local-space LineRenderers sharing one material, and return the material and label
 * handles through out parameters. UpdateStabilityHud then places and fills the bar each time it is
 * called with a camera.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Grimoire.Services;

internal static partial class ZalsavioVisualService
{
    private static void HandleMutationState(Dictionary<string,string> fields)
    {
        // Nothing happens when the NetworkId field reads as 0 or no visual is registered under it,
        // so messages for unknown units are dropped rather than creating entries.
        var networkId = U(fields,"NetworkId"); if(networkId==0 || !Visuals.TryGetValue(networkId,out var visual)) return;
        var mutation = Get(fields,"Mutation",""); var state=Get(fields,"State","");
        // A "Clear" state (any case) or a mutation of "*" empties every state. "Active" stores an
        // expiry in unscaled seconds: Duration 5 at unscaledTime 100 gives 105. A zero or negative
        // Duration clamps to 0 and stores PositiveInfinity, so the state never lapses. Any other
        // State value removes only the named mutation.
        if(state.Equals("Clear",StringComparison.OrdinalIgnoreCase)||mutation=="*") visual.ActiveStates.Clear(); else if(state.Equals("Active",StringComparison.OrdinalIgnoreCase)){var duration=Math.Max(0,F(fields,"Duration"));visual.ActiveStates[mutation]=duration>0?Time.unscaledTime+duration:float.PositiveInfinity;} else visual.ActiveStates.Remove(mutation);
        // Labels are refreshed after every branch, including removals of a mutation that was not
        // present.
        RefreshLabels(visual);
    }

    private static void HandlePortalState(Dictionary<string,string> fields)
    {
        // Id is read first, with Portal as fallback. A missing Active field defaults to "1", so
        // only an explicit "0" or a blank portal name stops the update.
        var portal=Get(fields,"Id",Get(fields,"Portal","")); if(string.IsNullOrWhiteSpace(portal)||Get(fields,"Active","1")=="0") return;
        // Every portal visual whose PortalId matches ignoring case is updated. Stability is
        // clamped to 0..100, so 130 becomes 100. Tier, Theme and Phase pass their current values
        // as fallback. ArenaRadius changes only when positive. Band runs last because it needs the
        // new stability and phase.
        foreach(var visual in Visuals.Values.Where(v=>v.Kind.Equals("Portal",StringComparison.OrdinalIgnoreCase)&&v.PortalId.Equals(portal,StringComparison.OrdinalIgnoreCase))){visual.Stability=Mathf.Clamp(I(fields,"Stability"),0,100);visual.StabilityGate=I(fields,"Gate");visual.Tier=Get(fields,"Tier",visual.Tier);visual.Theme=Get(fields,"Theme",visual.Theme);visual.Phase=Get(fields,"Phase",visual.Phase);if(F(fields,"ArenaRadius")>0)visual.ArenaRadius=F(fields,"ArenaRadius");visual.StabilityBand=Band(visual.Stability,visual.Phase);}
    }

    private static void HandlePortalEvent(Dictionary<string,string> fields)
    {
        // Unlike HandlePortalState, Portal is preferred here and Id is the fallback.
        var portal=Get(fields,"Portal",Get(fields,"Id","")); var eventKind=Get(fields,"Event",""); var revision=I(fields,"Revision");
        foreach(var visual in Visuals.Values.Where(v=>v.Kind.Equals("Portal",StringComparison.OrdinalIgnoreCase)&&v.PortalId.Equals(portal,StringComparison.OrdinalIgnoreCase)))
        {
            // A revision at or below the stored one returns from the whole method, so later
            // matching visuals are not visited either. With stored revision 4, an incoming 4 is
            // dropped and 5 is accepted. A revision of 0 or absent skips the check and is never
            // stored.
            if(revision>0 && revision<=visual.VisualRevision) return;
            if(revision>0) visual.VisualRevision=revision;
            // Threshold only extends the burst window by 1.35 seconds of unscaled time; continue
            // skips the closure and preview branches.
            if(eventKind.Equals("Threshold",StringComparison.OrdinalIgnoreCase)) { visual.BurstUntil=Time.unscaledTime+1.35f; continue; }
            // Manifestation forces stability to 0 and the band to "Manifestation", stamps the
            // start time and runs a 2.2 second burst.
            if(eventKind.Equals("Manifestation",StringComparison.OrdinalIgnoreCase)) { visual.Stability=0;visual.StabilityBand="Manifestation";visual.ManifestationStarted=Time.unscaledTime;visual.BurstUntil=Time.unscaledTime+2.2f; continue; }
            // Complete and Failure differ only in the flag passed to BeginClosure. Unrecognised
            // event kinds change nothing, although their revision has already been recorded.
            if(eventKind.Equals("Complete",StringComparison.OrdinalIgnoreCase)) BeginClosure(visual,false);
            else if(eventKind.Equals("Failure",StringComparison.OrdinalIgnoreCase)) BeginClosure(visual,true);
            else if(eventKind.Equals("Preview",StringComparison.OrdinalIgnoreCase)) { visual.Stability=Mathf.Clamp(I(fields,"Stability"),0,100);visual.Tier=Get(fields,"Tier",visual.Tier);visual.Theme=Get(fields,"Theme",visual.Theme);visual.StabilityBand=Band(visual.Stability,visual.Stability==0?"VoidManifestation":"");visual.BurstUntil=Time.unscaledTime+1.2f;}
        }
    }
    /// <summary>
    /// The root is kept across scene loads and placed at the world position. veilTexture and veil
    /// are always returned null. If neither shader is found, the empty root comes back with a null
    /// material, so callers must accept a null material.
    /// </summary>
    private static GameObject CreatePortalEffect(Vector3 position, bool nativeVisual, out Material material, out Texture2D veilTexture, out Transform veil)
    {
        var root = new GameObject("Grimoire.ZalsavioPortal"); UnityEngine.Object.DontDestroyOnLoad(root); root.transform.position=position; veilTexture=null; veil=null;
        var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color"); material=null; if(shader==null)return root;
        material=new Material(shader){name="Grimoire.ZalsavioPortalGlow"}; if(material.HasProperty("_Color")) material.SetColor("_Color",Color.white);
        CreatePortalGround(root.transform,material);
        // Native visuals get two tendrils at phases 0 and π. Others get three at 0, 2π/3 and 4π/3,
        // evenly spaced around the base.
        for(int i=0;i<(nativeVisual?2:3);i++) CreatePortalTendril(root.transform,material,i*Mathf.PI*2f/(nativeVisual?2f:3f));
        // Only non-native visuals add the rift shell and two energy arcs at opposite phases 0 and
        // π.
        if(!nativeVisual){CreateRiftShell(root.transform,material); for(int i=0;i<2;i++) CreatePortalArc(root.transform,material,i*Mathf.PI);}
        return root;
    }

    /// <summary>
    /// Draws a vertical rift as four stacked strokes, then three oval shells with dark outlines and
    /// two inner contours, all in the parent's local space and sharing the one material.
    /// </summary>
    private static void CreateRiftShell(Transform parent, Material material)
    {
        // The center stroke has 25 points. a runs 0..1, x wobbles by 0.12·sin(13a) and y climbs
        // from 0.25 to 5.65. The width curve tapers to 0.02 at both ends and peaks at 0.48, scaled
        // by 3.65.
        var blackObject = new GameObject("PortalRiftCenter");blackObject.transform.SetParent(parent,false);var black=blackObject.AddComponent<LineRenderer>();black.useWorldSpace=false;black.positionCount=25;black.material=material;black.widthMultiplier=3.65f;
        black.widthCurve=new AnimationCurve(new Keyframe(0,.02f),new Keyframe(.18f,.68f),new Keyframe(.48f,1f),new Keyframe(.78f,.62f),new Keyframe(1,.02f));
        black.startColor=new Color(0.11f,.003f,.19f,.98f);black.endColor=new Color(.16f,.006f,.26f,.98f);
        for(int i=0;i<25;i++){float a=i/24f;black.SetPosition(i,new Vector3(.12f*Mathf.Sin(a*13f),.25f+a*5.4f,-0.08f));}

        // The core follows the same path at z 0.12 and reuses the center's width curve.
        var innerObject=new GameObject("PortalRiftCore");innerObject.transform.SetParent(parent,false);var inner=innerObject.AddComponent<LineRenderer>();inner.useWorldSpace=false;inner.positionCount=25;inner.material=material;inner.widthMultiplier=3.05f;
        inner.widthCurve=black.widthCurve;inner.startColor=new Color(.18f,.005f,.31f,.96f);inner.endColor=new Color(.23f,.009f,.38f,.96f);
        for(int i=0;i<25;i++){float a=i/24f;inner.SetPosition(i,new Vector3(.12f*Mathf.Sin(a*13f),.25f+a*5.4f,.12f));}

        var glowObject=new GameObject("PortalRiftGlow");glowObject.transform.SetParent(parent,false);var glow=glowObject.AddComponent<LineRenderer>();glow.useWorldSpace=false;glow.positionCount=25;glow.material=material;glow.widthMultiplier=3.95f;
        glow.widthCurve=inner.widthCurve;glow.startColor=new Color(.38f,.045f,1.05f,.66f);glow.endColor=new Color(.50f,.07f,1.35f,.66f);
        // The glow copies the core's points shifted to z 0.09, so it must be built after the core
        // positions are set.
        for(int i=0;i<25;i++)glow.SetPosition(i,inner.GetPosition(i)+new Vector3(0,0,-0.03f));
        var innerGlowObject=new GameObject("PortalRiftInnerGlow");innerGlowObject.transform.SetParent(parent,false);var innerGlow=innerGlowObject.AddComponent<LineRenderer>();innerGlow.useWorldSpace=false;innerGlow.positionCount=25;innerGlow.material=material;innerGlow.widthMultiplier=2.50f;
        innerGlow.widthCurve=inner.widthCurve;innerGlow.startColor=new Color(.58f,.08f,1.75f,.78f);innerGlow.endColor=new Color(.74f,.12f,1.95f,.78f);
        // The inner glow sits at z 0.24 and is narrower (2.5) than the core (3.05).
        for(int i=0;i<25;i++)innerGlow.SetPosition(i,inner.GetPosition(i)+new Vector3(0,0,.12f));

        // Each layer adds a near-black outline at sorting order -2 behind a shell whose sorting
        // order equals the layer index, so inner layers draw over outer ones.
        for(int layer=0;layer<3;layer++)
        {
            var outlineObject=new GameObject("PortalRiftShellOutline");outlineObject.transform.SetParent(parent,false);var outline=outlineObject.AddComponent<LineRenderer>();outline.useWorldSpace=false;outline.loop=true;outline.positionCount=49;outline.material=material;outline.sortingOrder=-2;outline.startColor=outline.endColor=new Color(.008f,.001f,.018f,.98f);
            var shellObject=new GameObject("PortalRiftShell");shellObject.transform.SetParent(parent,false);var shell=shellObject.AddComponent<LineRenderer>();shell.useWorldSpace=false;shell.loop=true;shell.positionCount=49;shell.material=material;shell.sortingOrder=layer;
            // Shell widths are 0.23, 0.16 and 0.09, and each outline is 0.12 wider than its shell
            // so it shows as a border.
            float width=layer switch{0=>.23f,1=>.16f,_=>.09f};outline.startWidth=outline.endWidth=width+.12f;shell.startWidth=shell.endWidth=width;
            Color c=layer switch{0=>new Color(.16f,.006f,.42f,.96f),1=>new Color(.24f,.012f,.58f,.98f),_=>new Color(.48f,.025f,.72f,1f)};
            shell.startColor=shell.endColor=c;
            // 49 points over 48 steps make point 48 land on angle 2π, the same place as point 0,
            // which closes the looped line cleanly.
            for(int i=0;i<49;i++)
            {
                float angle=i*Mathf.PI*2f/48f;
                float sin=Mathf.Sin(angle);
                // The width factor depends on |cos|. At the top or bottom (cos ±1) it is 0.62^0.72
                // ≈ 0.71, and at the sides (cos 0) it is 1, so the oval pinches toward its ends.
                float bottomWeight=Mathf.Pow(Mathf.Max(0f,1f-Mathf.Abs(Mathf.Cos(angle))*.38f),.72f);
                float wave=1f+.035f*Mathf.Sin(angle*5f+.3f)+.018f*Mathf.Sin(angle*9f-.4f);
                // Layer 0 spans 1.75 at most and layer 2 spans 1.37, before the pinch and the
                // small 5- and 9-lobe ripple are applied.
                float scaleX=(1.75f-layer*.19f)*bottomWeight*wave;
                // Angle 0 is the top: layer 0 reaches y 5.77 there and 0.33 at angle π. Each layer
                // moves 0.025 toward +z, and its outline sits 0.025 behind it.
                Vector3 point=new(sin*scaleX,3.05f+Mathf.Cos(angle)*(2.72f-layer*.18f),layer*0.025f);
                outline.SetPosition(i,point+new Vector3(0,0,-0.025f));shell.SetPosition(i,point);
            }
        }

        // Two contours at sorting order 4 and z 0.29 draw over the shells. Side 0 measures 1.13 by
        // 2.23 and side 1 measures 0.88 by 1.88.
        for(int side=0;side<2;side++)
        {
            var contourObject=new GameObject("PortalRiftInnerContour");contourObject.transform.SetParent(parent,false);var contour=contourObject.AddComponent<LineRenderer>();contour.useWorldSpace=false;contour.loop=true;contour.positionCount=49;contour.material=material;contour.sortingOrder=4;contour.startWidth=contour.endWidth=.065f;contour.startColor=contour.endColor=new Color(.008f,.001f,.025f,.82f);
            for(int i=0;i<49;i++)
            {
                float angle=i*Mathf.PI*2f/48f;
                float scaleX=(1.13f-side*.25f)*(1f+.025f*Mathf.Sin(angle*5f+.3f));
                contour.SetPosition(i,new Vector3(Mathf.Sin(angle)*scaleX,3.05f+Mathf.Cos(angle)*(2.23f-side*.35f),.29f));
            }
        }
    }

    /// <summary>
    /// Builds a screen-space bar whose canvas order 120 sits above the enemy label canvas (110).
    /// The 176×24 panel's position is set in pixels later by UpdateStabilityHud.
    /// </summary>
    private static void CreateStabilityHud(Visual visual)
    {
        var root=new GameObject("Grimoire.ZalsavioStability");UnityEngine.Object.DontDestroyOnLoad(root);root.AddComponent<RectTransform>();var canvas=root.AddComponent<Canvas>();canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.overrideSorting=true;canvas.sortingOrder=120;
        var panel=new GameObject("StabilityPanel");panel.AddComponent<RectTransform>();panel.transform.SetParent(root.transform,false);var panelRect=panel.GetComponent<RectTransform>();panelRect.anchorMin=panelRect.anchorMax=new Vector2(.5f,.5f);panelRect.pivot=new Vector2(.5f,.5f);panelRect.sizeDelta=new Vector2(176,24);
        var background=new GameObject("Background");background.AddComponent<RectTransform>();background.AddComponent<CanvasRenderer>();var backgroundImage=background.AddComponent<Image>();background.transform.SetParent(panel.transform,false);var backgroundRect=background.GetComponent<RectTransform>();backgroundRect.anchorMin=Vector2.zero;backgroundRect.anchorMax=Vector2.one;backgroundRect.offsetMin=Vector2.zero;backgroundRect.offsetMax=Vector2.zero;backgroundImage.color=new Color(.025f,.005f,.045f,.88f);backgroundImage.raycastTarget=false;
        // The fill is inset 4 pixels and pivots at its left edge, so shrinking anchorMax.x narrows
        // it from the right.
        var fill=new GameObject("StabilityFill");fill.AddComponent<RectTransform>();fill.AddComponent<CanvasRenderer>();var fillImage=fill.AddComponent<Image>();fill.transform.SetParent(background.transform,false);var fillRect=fill.GetComponent<RectTransform>();fillRect.anchorMin=Vector2.zero;fillRect.anchorMax=Vector2.one;fillRect.pivot=new Vector2(0,.5f);fillRect.offsetMin=new Vector2(4,4);fillRect.offsetMax=new Vector2(-4,-4);fillImage.color=new Color(.68f,.04f,1f,.94f);fillImage.raycastTarget=false;
        var text=new GameObject("StabilityText");text.AddComponent<RectTransform>();text.AddComponent<CanvasRenderer>();var label=text.AddComponent<TMPro.TextMeshProUGUI>();text.transform.SetParent(panel.transform,false);var textRect=text.GetComponent<RectTransform>();textRect.anchorMin=Vector2.zero;textRect.anchorMax=Vector2.one;textRect.offsetMin=Vector2.zero;textRect.offsetMax=Vector2.zero;label.alignment=TMPro.TextAlignmentOptions.Center;label.fontSize=13;label.fontStyle=TMPro.FontStyles.Bold;label.color=Color.white;label.outlineColor=Color.black;label.outlineWidth=.10f;label.raycastTarget=false;
        // The handles are stored on the visual so the update pass can reach the bar without
        // searching the hierarchy.
        visual.StabilityHud=root;visual.StabilityPanel=panelRect;visual.StabilityFill=fillImage;visual.StabilityText=label;
    }

    private static void UpdateStabilityHud(Visual visual, Camera camera)
    {
        if(visual.StabilityHud==null)return;
        bool show=false;Vector3 screen=Vector3.zero;
        // The bar stays hidden without a camera, while closing, or when the portal root is missing
        // or inactive.
        if(camera!=null&&!visual.Closing&&visual.Root!=null&&visual.Root.activeInHierarchy)
        {
            // The anchor point is 5.85 units above the portal, just over the shell's top at about
            // 5.77.
            screen=camera.WorldToScreenPoint(visual.Position+Vector3.up*5.85f);
            // The bar is shown only in front of the camera (z > 0) and within 88 pixels, half the
            // panel width, past either screen edge.
            show=screen.z>0&&screen.x>-88&&screen.x<Screen.width+88;
        }
        visual.StabilityHud.SetActive(show);
        if(!show)return;
        // Clamping by the 88-pixel half-width and a 14-pixel half-height margin keeps the whole
        // panel on screen. On a 1920-wide screen, x 1900 becomes 1832, then rounds to a whole
        // pixel.
        if(visual.StabilityPanel!=null)visual.StabilityPanel.position=new Vector3(Mathf.Round(Mathf.Clamp(screen.x,88,Screen.width-88)),Mathf.Round(Mathf.Clamp(screen.y,14,Screen.height-14)),0);
        if(visual.StabilityFill!=null)
        {
            // Stability 50 sets anchorMax.x to 0.5, so the fill covers the left half of the inset
            // area.
            visual.StabilityFill.rectTransform.anchorMax=new Vector2(Mathf.Clamp01(visual.Stability/100f),1f);
            visual.StabilityFill.color=Color.Lerp(new Color(.34f,.025f,1f,.96f),new Color(.48f,.06f,1f,.96f),visual.Stability/100f);
        }
        // A positive StabilityGate appends the "CLEAR WAVE" marker after the tier and percentage.
        if(visual.StabilityText!=null)visual.StabilityText.text=visual.StabilityGate>0?$"{DisplayTier(visual.Tier).ToUpperInvariant()}  •  {visual.Stability}%  •  CLEAR WAVE":$"{DisplayTier(visual.Tier).ToUpperInvariant()}  •  {visual.Stability}%";
    }
    /// <summary>
    /// Draws a ring in the local XY plane centered 2.15 up, turned around the Y axis by xRotation
    /// degrees, plus a wider glow behind it.
    /// </summary>
    private static void CreateRing(Transform parent, Material material, float radius, float xRotation, float width)
    {
        var ringObject=new GameObject("VoidRing");
        ringObject.transform.SetParent(parent,false);
        ringObject.transform.localRotation=Quaternion.Euler(0,xRotation,0);
        var ring=ringObject.AddComponent<LineRenderer>();
        ring.useWorldSpace=false;ring.loop=true;ring.positionCount=49;ring.startWidth=width;ring.endWidth=width;
        ring.material=material;ring.startColor=new Color(.18f,.01f,.46f,.72f);ring.endColor=new Color(.42f,.025f,.62f,.72f);
        for(int i=0;i<49;i++)
        {
            float a=Mathf.PI*2f*i/48f;
            float wave=1f+.035f*Mathf.Sin(a*5f);
            // Only x carries the 5-lobe ripple of ±3.5%, so the ring is slightly irregular
            // sideways but exact vertically.
            ring.SetPosition(i,new Vector3(Mathf.Cos(a)*radius*wave,Mathf.Sin(a)*radius+2.15f,0));
        }
        var glowObject=new GameObject("VoidRingGlow");
        glowObject.transform.SetParent(ringObject.transform,false);
        var glow=glowObject.AddComponent<LineRenderer>();
        glow.useWorldSpace=false;glow.loop=true;glow.positionCount=49;
        glow.startWidth=width*2.8f;glow.endWidth=width*2.8f;glow.material=material;
        glow.startColor=new Color(.26f,.012f,1.15f,.22f);glow.endColor=new Color(.62f,.025f,.88f,.16f);
        // The glow is a child of the ring, so it inherits the rotation. It is 2.8 times wider and
        // sorted one step lower so it draws behind the ring.
        glow.sortingOrder=ring.sortingOrder-1;
        for(int i=0;i<49;i++)glow.SetPosition(i,ring.GetPosition(i));
    }

    private static void CreatePortalGround(Transform parent, Material material)
    {
        var baseObject=new GameObject("PortalGroundCorruption");
        baseObject.transform.SetParent(parent,false);
        var ring=baseObject.AddComponent<LineRenderer>();
        ring.useWorldSpace=false;ring.loop=true;ring.positionCount=65;ring.material=material;
        ring.startWidth=.055f;ring.endWidth=.055f;
        ring.startColor=ring.endColor=new Color(.24f,.01f,.55f,.28f);
        // This is a flat ring in the XZ plane at y 0.06, just above the ground. Its radius is 1.72
        // ± 0.09 with 7 lobes over 65 looped points.
        for(int i=0;i<65;i++){float a=Mathf.PI*2f*i/64f;float r=1.72f+.09f*Mathf.Sin(a*7f);ring.SetPosition(i,new Vector3(Mathf.Cos(a)*r,.06f,Mathf.Sin(a)*r));}
    }

    private static void CreatePortalTendril(Transform parent, Material material, float phase)
    {
        var tendrilObject=new GameObject("PortalVoidTendril");
        tendrilObject.transform.SetParent(parent,false);
        var tendril=tendrilObject.AddComponent<LineRenderer>();
        tendril.useWorldSpace=false;tendril.positionCount=18;tendril.material=material;
        tendril.startWidth=.035f;tendril.endWidth=.008f;
        tendril.startColor=new Color(.38f,.015f,.76f,.28f);tendril.endColor=new Color(.48f,.02f,.86f,.08f);
        for(int i=0;i<18;i++)
        {
            // Over 18 points the tendril sweeps 2.8 radians from phase, widening from radius 0.72
            // to 2.37 and rising from 0.18 to 2.68 as it spirals. Its width tapers and its alpha
            // fades from 0.28 to 0.08.
            float t=i/17f;float a=phase+t*2.8f;float r=.72f+t*1.65f;
            tendril.SetPosition(i,new Vector3(Mathf.Cos(a)*r,.18f+t*2.5f,Mathf.Sin(a)*r));
        }
    }

    private static void CreatePortalArc(Transform parent, Material material, float phase)
    {
        var arcObject=new GameObject("PortalEnergyArc");
        arcObject.transform.SetParent(parent,false);
        var arc=arcObject.AddComponent<LineRenderer>();
        arc.useWorldSpace=false;arc.positionCount=8;arc.material=material;
        arc.startWidth=.035f;arc.endWidth=.008f;
        arc.startColor=new Color(.42f,.02f,.85f,.36f);arc.endColor=new Color(.55f,.03f,.9f,.1f);
        // Each arc covers 0.9 radians in 8 points. sin(19t) jags the radius between 1.17 and 1.53
        // while height climbs from 1.2 to 3.4.
        for(int i=0;i<8;i++){float t=i/7f;float a=phase+t*.9f;float r=1.35f+.18f*Mathf.Sin(t*19f);arc.SetPosition(i,new Vector3(Mathf.Cos(a)*r,1.2f+t*2.2f,Mathf.Sin(a)*r));}
    }

    /// <summary>
    /// The root follows the same pattern as the portal effect: it survives scene loads, and all out
    /// values stay null if no shader is found. The unit ring and two corruption tendrils at
    /// opposite phases share one purple-tinted material.
    /// </summary>
    private static GameObject CreateUnitEffect(Vector3 position, bool createLabel, out Material material, out Texture2D veilTexture, out Transform veil, out Transform worldLabelRoot, out TMPro.TextMeshProUGUI worldLabel)
    {
        var root=new GameObject("Grimoire.VoidTouchedUnit");
        UnityEngine.Object.DontDestroyOnLoad(root);
        root.transform.position=position;
        material=null;veilTexture=null;veil=null;worldLabelRoot=null;worldLabel=null;

        var shader=Shader.Find("Sprites/Default")??Shader.Find("Unlit/Color");
        if(shader==null)return root;
        material=new Material(shader){name="Grimoire.VoidTouchedAura"};
        if(material.HasProperty("_Color")) material.SetColor("_Color",new Color(.76f,.03f,1f,.82f));

        CreateGroundRing(root.transform,material);
        CreateCorruptionTendril(root.transform,material,0f);
        CreateCorruptionTendril(root.transform,material,Mathf.PI);

        // Without a label, worldLabelRoot and worldLabel stay null.
        if(!createLabel)return root;
        // The label canvas is a separate scene-persistent object, not a child of root. Destroying
        // root therefore leaves it behind, and it must be removed through worldLabelRoot.
        var canvasObject=new GameObject("ZalsavioEnemyLabel");canvasObject.AddComponent<RectTransform>();canvasObject.AddComponent<Canvas>();UnityEngine.Object.DontDestroyOnLoad(canvasObject);
        var canvas=canvasObject.GetComponent<Canvas>();canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.overrideSorting=true;canvas.sortingOrder=110;
        var textObject=new GameObject("ZalsavioEnemyText");textObject.AddComponent<RectTransform>();textObject.AddComponent<CanvasRenderer>();textObject.AddComponent<TMPro.TextMeshProUGUI>();textObject.transform.SetParent(canvasObject.transform,false);
        var rect=textObject.GetComponent<RectTransform>();rect.anchorMax=rect.anchorMin=new Vector2(.5f,.5f);rect.pivot=new Vector2(.5f,.5f);rect.sizeDelta=new Vector2(620,150);
        // Wrapping is off and extra padding is on, so long rich-text lines stay on one line inside
        // the 620×150 box. The outline keeps the white text readable against the scene.
        worldLabel=textObject.GetComponent<TMPro.TextMeshProUGUI>();worldLabel.alignment=TMPro.TextAlignmentOptions.Center;worldLabel.fontSize=18;worldLabel.fontStyle=TMPro.FontStyles.Bold;worldLabel.richText=true;worldLabel.raycastTarget=false;worldLabel.enableWordWrapping=false;worldLabel.extraPadding=true;worldLabel.color=Color.white;worldLabel.alpha=1f;worldLabel.outlineColor=new Color32(0,0,0,255);worldLabel.outlineWidth=.16f;worldLabelRoot=canvasObject.transform;return root;
    }
}
