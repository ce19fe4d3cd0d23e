/*
 * Keeps one additive glow overlay per native weapon renderer, registered in a static map keyed by
 * that renderer's instance ID. Create resolves weapon-local geometry, parents a new GameObject
 * under the geometry provider with a skinned or static renderer that shares the mesh, and gives it
 * its own glow material. Intensity, opacity, expansion, colour index, depth test, cull mode and
 * proof flag are static, so they are shared by every live overlay. RenderTest, Tune and
 * NextGlowColor change that shared state and then call Apply on every registered overlay. Dispose
 * removes the overlay from the map and destroys its root and material.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Rendering;

namespace Grimoire.Services;

internal sealed class ZalsavioGlowOverlay : IDisposable
{
    /// <summary>
    /// Keyed by the native renderer's instance ID. Create returns the existing entry for a repeated
    /// ID, and Dispose removes it using the cached _nativeId.
    /// </summary>
    private static readonly Dictionary<int, ZalsavioGlowOverlay> Live = new();
    /// <summary>
    /// Tune steps through these arrays, taking the first entry above the current value and wrapping
    /// to the first entry. Intensity, for example, goes 10 → 12 → 16 → 20 → 12.
    /// </summary>
    private static readonly float[] Intensities = { 12f, 16f, 20f };
    private static readonly float[] Opacities = { .30f, .35f, .40f, .50f };
    private static readonly float[] Expansions = { 0.004f, 0.006f, 0.008f, 0.010f };
    /// <summary>
    /// The starting values 10, 1 and 0.030 are not in the tuning arrays. The first Tune step
    /// therefore lands on 12 for intensity, and wraps to .30 for opacity and 0.004 for expansion
    /// because no entry is larger.
    /// </summary>
    private static float _intensity = 10f;
    private static float _opacity = 1f;
    private static float _expansion = 0.030f;
    /// <summary>
    /// Indexes GlowColors. NextGlowColor advances it, and the FINAL render test resets it to 0.
    /// </summary>
    private static int _colorIndex;
    private static readonly Color[] GlowColors =
    {
        new(0.30f, 0.06f, 1.00f, 1f), new(0.26f, 0.04f, 0.85f, 1f), new(0.36f, 0.07f, 1.00f, 1f)
    };
    /// <summary>
    /// While set, Apply ignores production colour and intensity and forces intensity and opacity to
    /// 1.
    /// </summary>
    private static bool _renderProof;
    private static CompareFunction _zTest = CompareFunction.LessEqual;
    private static CullMode _cull = CullMode.Front;
    private readonly string _weaponClass;
    private readonly int _bindingId;
    private readonly ZalsavioGlowGeometry _geometry;
    private readonly int _nativeId;
    private readonly Renderer _native;
    private readonly GameObject _root;
    private readonly Renderer _overlay;
    private readonly Material _material;
    /// <summary>
    /// Static, so it holds the most recent failure from any Create call. Status shows it only while
    /// no overlay is live.
    /// </summary>
    private static string _reason = "Awaiting supported exact weapon geometry";
    /// <summary>
    /// Set by SetProductionColor. When it has a value and proof mode is off, it overrides the
    /// shared colour, and _productionIntensity overrides the shared intensity.
    /// </summary>
    private Color? _productionColor;
    private float _productionIntensity;
    private bool _disposed;

    /// <summary>
    /// Unknown test names change no state but still reapply and audit every overlay. The weapon
    /// class of the first live overlay is used only by FINAL, so FINAL gives all overlays that one
    /// profile's expansion.
    /// </summary>
    internal static void RenderTest(string test)
    {
        if (Live.Count == 0) { Plugin.LogSource.LogWarning(Status); return; }
        string weaponClass = Live.Values.First()._weaponClass;
        switch (test)
        {
            // Proof mode also forces depth test Always and culling Off, so the overlay draws
            // whatever the depth and facing.
            case "PROOF": _renderProof = true; _expansion = .03f; _zTest = CompareFunction.Always; _cull = CullMode.Off; break;
            case "0": _expansion = 0f; break;
            case ".005": _expansion = .005f; break;
            case ".010": _expansion = .010f; break;
            case ".015": _expansion = .015f; break;
            case ".020": _expansion = .02f; break;
            case ".025": _expansion = .025f; break;
            case ".030": _expansion = .03f; break;
            case "ALWAYS": _zTest = CompareFunction.Always; break;
            case "LEQUAL": _zTest = CompareFunction.LessEqual; break;
            case "OFF": _cull = CullMode.Off; break;
            case "BACK": _cull = CullMode.Back; break;
            case "FRONT": _cull = CullMode.Front; break;
            // Restores the same defaults Create sets, plus the starting intensity, opacity and
            // colour.
            case "FINAL": _renderProof = false; _expansion = WeaponAuraProfile.For(weaponClass).Expansion; _zTest = CompareFunction.LessEqual; _cull = CullMode.Front; _intensity = 10f; _opacity = 1f; _colorIndex = 0; break;
        }
        foreach (var glow in Live.Values) { glow.Apply(); glow.Audit(); }
        Plugin.LogSource.LogInfo($"[WeaponAura Render Test] Test={test} Proof={_renderProof} ZTest={_zTest} Cull={_cull} Expansion={_expansion}; visual result=MANUAL");
    }

    /// <summary>
    /// Read back from the material, so it reflects SetProductionExpansion until the next Apply
    /// overwrites it with the shared _expansion.
    /// </summary>
    internal float Expansion => _material.GetFloat("_Expansion");
    internal AuraGeometryMode GeometryMode => _geometry.Mode;
    internal string MeshName => _geometry.Mesh.name;
    /// <summary>
    /// Toggles the whole overlay root, including its renderer.
    /// </summary>
    internal void SetAdminVisible(bool visible) => _root.SetActive(visible);
    internal void SetProductionColor(Color color, float intensity)
    {
        _productionColor = color;
        _productionIntensity = intensity;
        Apply();
    }
    /// <summary>
    /// Writes only this material and leaves the static _expansion unchanged. A later Apply, for
    /// example from Tune or SetProductionColor, replaces the value.
    /// </summary>
    internal void SetProductionExpansion(float multiplier)
    {
        // The multiplier is clamped to 1–1.2. With a profile expansion of 0.010 and a multiplier
        // of 1.5, the clamp gives 1.2 and the result is 0.012. A multiplier of 0.5 gives 0.010.
        float value = WeaponAuraProfile.For(_weaponClass).Expansion * Mathf.Clamp(multiplier, 1f, 1.2f);
        _material.SetFloat("_Expansion", value);
    }
    internal void AdminAudit() => Audit();

    private ZalsavioGlowOverlay(Renderer native, GameObject root, Renderer overlay, Material material,
        ZalsavioGlowGeometry geometry, string weaponClass, int bindingId)
    {
        _weaponClass = weaponClass;
        _bindingId = bindingId;
        _geometry = geometry;
        _native = native;
        // Cached at construction so Dispose can still remove the map entry after the native
        // renderer is gone.
        _nativeId = native.GetInstanceID();
        _root = root;
        _overlay = overlay;
        _material = material;
    }

    internal static void NextGlowColor()
    {
        if (Live.Count == 0) { Plugin.LogSource.LogWarning(Status); return; }
        // Wraps around the three colours: index 2 goes back to 0.
        _colorIndex = (_colorIndex + 1) % GlowColors.Length;
        foreach (var glow in Live.Values) glow.Apply();
        Plugin.LogSource.LogInfo($"[WeaponAura Glow Tuning] {Status}");
    }

    internal static string Status =>
        Live.Count == 0
            ? $"GLOW OVERLAY: NOT CREATED • Reason: {_reason} • tuning unavailable"
            : $"Weapon overlays: {Live.Count} • color {GlowColors[_colorIndex]} • intensity {_intensity} • opacity {_opacity:0.00} • expansion {_expansion:0.0000} • bloom/flicker: MANUAL";

    /// <summary>
    /// Parameter 0 cycles intensity and 1 cycles opacity. Any other value cycles expansion.
    /// </summary>
    internal static void Tune(int parameter)
    {
        float Next(float value, float[] values)
        {
            // The small tolerance keeps a value equal to an array entry from matching itself, so
            // the step always moves forward.
            int i = Array.FindIndex(values, x => x > value + .00001f);
            return values[i < 0 ? 0 : i];
        }

        if (Live.Count == 0) { Plugin.LogSource.LogWarning(Status); return; }
        if (parameter == 0) _intensity = Next(_intensity, Intensities);
        else if (parameter == 1) _opacity = Next(_opacity, Opacities);
        else _expansion = Next(_expansion, Expansions);
        foreach (var glow in Live.Values) glow.Apply();
        Plugin.LogSource.LogInfo($"[WeaponAura Glow Tuning] {Status}; existing materials only.");
    }

    /// <summary>
    /// Returns null when geometry is missing, when a Longbow candidate is not a strong match, or
    /// when any setup step throws. Anything built before a failure is destroyed.
    /// </summary>
    internal static ZalsavioGlowOverlay? Create(Renderer native, string weaponClass, int bindingId)
    {
        int id = native.GetInstanceID();
        if (Live.TryGetValue(id, out var existing)) return existing;
        GameObject? root = null;
        Material? material = null;
        try
        {
            var profile = WeaponAuraProfile.For(weaponClass);
            bool confirmed = profile.Certification == AuraCertificationState.FULLY_CONFIRMED;
            bool longbow = weaponClass.Equals("Longbow", StringComparison.OrdinalIgnoreCase);
            // The extra diagnostic argument is true only when diagnostics are enabled and the
            // profile is not fully confirmed.
            var geometry = ZalsavioGlowGeometry.Resolve(native, weaponClass, Plugin.WeaponAuraDiagnostics.Value && !confirmed, longbow);
            if (geometry == null) { _reason = "No verified weapon-local mesh; see Geometry Audit"; return null; }
            // Longbow overlays are refused unless the geometry is classified STRONG_MATCH.
            if (longbow && geometry.Classification != "STRONG_MATCH")
            {
                _reason = $"Longbow candidate {geometry.Classification} ({geometry.Score:0.0}); exact outline refused";
                Plugin.LogSource.LogWarning($"[WeaponAura] Longbow surface=active outline=UNSUPPORTED_CUSTOM_GEOMETRY reason={_reason}");
                return null;
            }
            Mesh mesh = geometry.Mesh;
            // This resets the shared state, so every already-live overlay picks up these values
            // the next time it is applied.
            _expansion = profile.Expansion;
            _renderProof = false;
            _zTest = CompareFunction.LessEqual;
            _cull = CullMode.Front;
            Shader? shader = ZalsavioMaskAlphaService.LoadGlowShader();
            // Throwing here sends control to the catch block, which records the reason and cleans
            // up.
            if (shader == null || !shader.isSupported) throw new InvalidOperationException("WeaponGlow shader unavailable");
            material = new Material(shader) { name = $"ZalsavioAura_Glow_{id}", renderQueue = 3010 };
            // The material must expose _RenderProof, because Apply writes it on every call.
            if (!material.HasProperty("_RenderProof")) throw new InvalidOperationException("Updated render-proof shader bundle required");
            root = new GameObject($"Grimoire.Zalsavio.ZalsavioAuraOwned.Glow_{id}");
            // Copying the native layer puts the overlay under the same camera culling mask as the
            // weapon.
            root.layer = native.gameObject.layer;
            // An identity local transform under the geometry provider makes the shared mesh's
            // vertices line up with the provider's space.
            root.transform.SetParent(geometry.Provider.transform, false);
            root.transform.localPosition = Vector3.zero;
            root.transform.localRotation = Quaternion.identity;
            root.transform.localScale = Vector3.one;
            Renderer overlay;
            var skin = geometry.Skin;
            // Skinned geometry gets a SkinnedMeshRenderer that reuses the native bones and root
            // bone, so the overlay deforms with the weapon.
            if (skin is not null)
            {
                var clone = root.AddComponent<SkinnedMeshRenderer>();
                overlay = clone;
                clone.sharedMesh = mesh;
                clone.bones = skin.bones;
                clone.rootBone = skin.rootBone;
                clone.quality = skin.quality;
                clone.updateWhenOffscreen = skin.updateWhenOffscreen;
                var bounds = skin.localBounds;
                // The bounds are enlarged by 0.08 so vertices pushed outward by the expansion are
                // not culled at the edges.
                bounds.Expand(0.08f);
                clone.localBounds = bounds;
            }
            else
            {
                root.AddComponent<MeshFilter>().sharedMesh = mesh;
                overlay = root.AddComponent<MeshRenderer>();
                var bounds = mesh.bounds;
                bounds.Expand(0.08f);
                overlay.localBounds = bounds;
            }
            // Registered with the aura service before materials and visibility are set.
            ZalsavioWeaponAuraService.RegisterOwnedRenderer(overlay);
            overlay.sharedMaterials = new[] { material };
            overlay.shadowCastingMode = ShadowCastingMode.Off;
            overlay.receiveShadows = false;
            overlay.enabled = true;
            overlay.forceRenderingOff = false;
            // Copying the rendering layer mask keeps the overlay on the same rendering layers as
            // the weapon.
            overlay.renderingLayerMask = native.renderingLayerMask;
            var glow = new ZalsavioGlowOverlay(native, root, overlay, material, geometry, weaponClass, bindingId);
            // Apply and Sync run before the overlay joins Live, so a throw in either leaves no
            // registry entry behind.
            glow.Apply();
            glow.Sync();
            Live.Add(id, glow);
            if (!confirmed && Plugin.WeaponAuraDiagnostics.Value) glow.Audit();
            if (Plugin.WeaponAuraDiagnostics.Value)
                Plugin.LogSource.LogInfo(confirmed
                    ? $"[WeaponAura] Class={weaponClass} surface=confirmed outline=confirmed mesh={mesh.name} expansion={profile.Expansion:0.000} cull=Front glow=VoidPurple noZFighting=player-confirmed noFlicker=player-confirmed"
                    : $"[WeaponAura Glow] Created=True NativeRendererId={id} OverlayRendererId={overlay.GetInstanceID()} MeshSourceType={geometry.Provider.GetIl2CppType().FullName} MeshId={mesh.GetInstanceID()} MeshName={mesh.name} SubMeshCount={mesh.subMeshCount} NativeMaterialCount={native.sharedMaterials.Length} GlowOverlayMaterialCount={overlay.sharedMaterials.Length} WeaponClass={weaponClass} BindingId={bindingId} GlowColor={GlowColors[_colorIndex]} Shader=Hidden/Zalsavio/WeaponGlow Intensity={_intensity} Opacity={_opacity} Expansion={_expansion} ZWrite=Off ZTest={_zTest} Cull={_cull} Blend=One/One Queue=3010 VisualCertification=PENDING");
            return glow;
        }
        catch (Exception exception)
        {
            // Saved for Status, so a tuning command issued with no overlays can explain why.
            _reason = exception.GetType().Name + ": " + exception.Message;
            if (root != null) ZalsavioWeaponAuraService.DestroyOwnedRoot(root);
            if (material != null) UnityEngine.Object.Destroy(material);
            Plugin.LogSource.LogWarning($"[WeaponAura Glow] rendererId={id} layer failed; native surface retained: {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// Priority runs from proof mode, to the production colour, to the shared palette. The
    /// production intensity is used only when a production colour is set.
    /// </summary>
    private void Apply()
    {
        _material.SetColor("_GlowColor", _renderProof ? GlowColors[_colorIndex] : _productionColor ?? GlowColors[_colorIndex]);
        _material.SetFloat("_GlowIntensity", _renderProof ? 1f : _productionColor.HasValue ? _productionIntensity : _intensity);
        _material.SetFloat("_GlowOpacity", _renderProof ? 1f : _opacity);
        _material.SetFloat("_Expansion", _expansion);
        _material.SetFloat("_RenderProof", _renderProof ? 1f : 0f);
        // In proof mode the destination blend factor is Zero (0) rather than One (1), so the
        // overlay replaces the pixels behind it instead of adding to them.
        _material.SetFloat("_DstBlend", _renderProof ? 0f : 1f);
        // The enums are written as floats so the shader's depth and cull state can read them.
        _material.SetFloat("_ZTest", (float)_zTest);
        _material.SetFloat("_Cull", (float)_cull);
    }

    /// <summary>
    /// All reads sit inside try/catch, so a failed audit only logs a warning and never interrupts
    /// RenderTest or Create.
    /// </summary>
    private void Audit()
    {
        try
        {
            var material = _overlay.sharedMaterial;
            var camera = Camera.main;
            // Tests the overlay layer's bit in the camera mask. A root on layer 5, for example,
            // needs bit 32 set.
            string cameraCull = camera == null
                ? "UNKNOWN(no main camera)"
                : ((camera.cullingMask & (1 << _root.layer)) != 0).ToString();
            var mesh = _geometry.Mesh;
            var transform = _root.transform;
            var nativeTransform = _native.transform;
            Plugin.LogSource.LogInfo(
                $"[WeaponAura Glow Render State] OverlayGameObjectName={_root.name} OverlayGameObjectInstanceId={_root.GetInstanceID()} OverlayGameObjectActiveSelf={_root.activeSelf} OverlayGameObjectActiveInHierarchy={_root.activeInHierarchy} OverlayRendererId={_overlay.GetInstanceID()} RendererEnabled={_overlay.enabled} RendererForceRenderingOff={_overlay.forceRenderingOff} RendererIsVisible={_overlay.isVisible} OverlayLayer={_root.layer} NativeWeaponLayer={_native.gameObject.layer} LayerMatch={_root.layer == _native.gameObject.layer} PresentationRootLayer={transform.parent?.gameObject.layer} RenderingLayerMask={_overlay.renderingLayerMask} ShadowCastingMode={_overlay.shadowCastingMode} ReceiveShadows={_overlay.receiveShadows} MaterialCount={_overlay.sharedMaterials.Length} ExpectedGlowMaterialId={_material.GetInstanceID()} ObservedGlowMaterialId={material?.GetInstanceID()} MaterialMatch={ZalsavioAuraMaterialOwnership.Same(material, _material)} ExpectedShader=Hidden/Zalsavio/WeaponGlow ObservedShader={material?.shader?.name} ShaderMatch={material?.shader?.name == "Hidden/Zalsavio/WeaponGlow"} ShaderSupported={material?.shader?.isSupported} PassCount={material?.passCount} MeshFilterPresent={_root.GetComponent<MeshFilter>() != null} MeshId={mesh.GetInstanceID()} MeshName={mesh.name} VertexCount={mesh.vertexCount} SubMeshCount={mesh.subMeshCount} NativeTransformPosition={nativeTransform.position} OverlayTransformPosition={transform.position} NativeTransformRotation={nativeTransform.rotation} OverlayTransformRotation={transform.rotation} NativeTransformLocalScale={nativeTransform.localScale} OverlayTransformLocalScale={transform.localScale} OverlayLocalPosition={transform.localPosition} OverlayLocalRotation={transform.localRotation} OverlayParent={transform.parent?.name} NativeRendererParent={nativeTransform.parent?.name} BoundsCenter={_overlay.bounds.center} BoundsSize={_overlay.bounds.size} Camera={camera?.name} CameraCullingEligible={cameraCull} RenderPipeline={UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline?.GetType().FullName ?? "built-in"} ExpansionReadback={_material.GetFloat("_Expansion")} VertexDisplacement=normalOS*_Expansion Proof={_renderProof} FragmentRGB={(_renderProof ? new Color(0f, 1f, 1f, 1f) : GlowColors[_colorIndex] * _intensity * _opacity)} ZTestReadback={_material.GetFloat("_ZTest")} CullReadback={_material.GetFloat("_Cull")} DstBlendReadback={_material.GetFloat("_DstBlend")} PixelsVisible=MANUAL");
        }
        catch (Exception exception)
        {
            Plugin.LogSource.LogWarning($"[WeaponAura Glow Render State] Audit unavailable: {exception.GetType().Name}: {exception.Message}");
        }
    }

    /// <summary>
    /// Copies blend-shape weights from the native skinned renderer onto the skinned overlay so the
    /// two shapes stay matched. It does nothing after Dispose or for static meshes.
    /// </summary>
    internal void Sync()
    {
        if (_disposed || _native == null || _overlay == null) return;
        var nativeSkin = _geometry.Skin;
        if (nativeSkin is not null && _overlay is SkinnedMeshRenderer glowSkin && nativeSkin.sharedMesh != null)
            for (int index = 0; index < nativeSkin.sharedMesh.blendShapeCount; index++)
                glowSkin.SetBlendShapeWeight(index, nativeSkin.GetBlendShapeWeight(index));
    }

    /// <summary>
    /// Idempotent: the _disposed flag makes repeat calls return early and also stops Sync.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Live.Remove(_nativeId);
        if (_root != null) ZalsavioWeaponAuraService.DestroyOwnedRoot(_root);
        if (_material != null) UnityEngine.Object.Destroy(_material);
    }
}
