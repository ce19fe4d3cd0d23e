/*
 * Builds and caches GPU-rendered copies of mask textures in which each channel is either taken
 * from the source or replaced, driven by a profile bitmask. Initialize loads an embedded asset
 * bundle and creates the patch material. Acquire, which calls Initialize itself, blits a source
 * texture through that material into a new render texture. Results live in a shared cache keyed by
 * source instance id, quantized alpha and profile, and are reference-counted. Each Acquire hands
 * out a Lease whose Dispose drops one reference, while Shutdown destroys every cached texture
 * regardless of outstanding leases.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Grimoire.Services;

/// Owns lifetime-managed selected-channel authoritative alpha variants. Public profiles name output channels;
/// PRESERVE uses source, ZERO uses zero, A_1 uses one. MIXED_A is never representable.
internal static class ZalsavioMaskAlphaService {
    internal const string ProfileShader = "Shader Graphs/Shader_MasterLit";
    private const string PatchShader = "Hidden/Zalsavio/MaskAlphaPatch";
    private const string AssetPath = "assets/maskalphapatch.shader";
    private static AssetBundle _bundle;
    private static Material _patch;
    private static Texture2D _emptySource;
    private static bool _initialized;
    /// <summary>
    /// Values are bitmasks: bit 0 selects R, bit 1 G, bit 2 B and bit 3 A, so PRESERVE_RGB_A1 = 7
    /// sets R, G and B but not A.
    /// </summary>
    internal enum Profile { A_ONLY=0, PRESERVE_RGBA=15, PRESERVE_RGB_A1=7, PRESERVE_RG_ZERO_B_A1=3, PRESERVE_R_ZERO_GB_A1=1, PRESERVE_R_ZERO_G_PRESERVE_B_A1=5, ZERO_RG_PRESERVE_B_A1=4, ZERO_R_PRESERVE_G_ZERO_B_A1=2, ZERO_R_PRESERVE_GB_A1=6 }
    /// <summary>
    /// Turns each mask bit into a 1 or 0 selector, e.g. ZERO_R_PRESERVE_G_ZERO_B_A1 = 2 gives
    /// (0,1,0,0).
    /// </summary>
    internal static Vector4 Selectors(Profile profile) { int m=(int)profile; return new Vector4((m&1)!=0?1:0,(m&2)!=0?1:0,(m&4)!=0?1:0,(m&8)!=0?1:0); }
    /// <summary>
    /// For PRESERVE_RGB_A1 this yields "R=source G=source B=source A=1".
    /// </summary>
    internal static string Channels(Profile profile) { var s=Selectors(profile); return $"R={(s.x>0?"source":"0")} G={(s.y>0?"source":"0")} B={(s.z>0?"source":"0")} A={(s.w>0?"source":"1")}"; }
    internal static string Status { get; private set; } = "NOT_INITIALIZED";
    internal static int CachedCount => Cache.Count;
    internal static Shader LoadGlowShader(){ Initialize(); return _bundle?.LoadAsset<Shader>("assets/weaponglow.shader"); }
    internal static void Initialize() {
        // A load that failed earlier leaves _initialized true with no material, so every later
        // call falls into the rebuild branch below and retries the load.
        if (_initialized && _patch != null) return;
        if (_initialized) {
            Status = "PATCH_MATERIAL_LOST";
            Plugin.LogSource.LogWarning("[WeaponAura Mask] Patch material was released after initialization; rebuilding it.");
            // Unload(false) drops the bundle but keeps assets already loaded from it.
            _bundle?.Unload(false);
            _bundle = null;
            _initialized = false;
        }
        _initialized = true;
        try {
            using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Grimoire.Zalsavio.MaskAlphaBundle");
            if (stream == null) { Status = "BUNDLE_MISSING"; Plugin.LogSource.LogWarning("[WeaponAura] MaskPatchShaderLoaded=False reason=BUNDLE_MISSING; build the Unity asset bundle before distributing this DLL."); return; }
            using var memory = new System.IO.MemoryStream();
            stream.CopyTo(memory);
            _bundle = AssetBundle.LoadFromMemory(memory.ToArray());
            var shader = _bundle?.LoadAsset<Shader>(AssetPath);
            // The shader must carry the expected name and run on the current GPU, otherwise no
            // material is created and Acquire returns null.
            if (shader == null || shader.name != PatchShader || !shader.isSupported) { Status = "SHADER_UNSUPPORTED"; return; }
            _patch = new Material(shader) { name = "Zalsavio.MaskAlphaPatch.Instance", hideFlags=HideFlags.HideAndDontSave };
            // A bundle whose shader lacks the _UseSource selector property cannot honour profiles,
            // so the material is discarded.
            if (!_patch.HasProperty("_UseSource")) { UnityEngine.Object.Destroy(_patch); _patch=null; Status="CHANNEL_PATCH_BUNDLE_REQUIRED"; Plugin.LogSource.LogWarning("[WeaponAura Mask] Outdated bundle: channel selectors missing; refusing incorrect profile output."); return; }
            Status = "READY";
            Plugin.LogSource.LogInfo($"[WeaponAura] MaskPatchShaderLoaded=True Shader={shader.name}");
        } catch (Exception e) { Status = "LOAD_FAILED"; Plugin.LogSource.LogWarning($"[WeaponAura] MaskPatchShaderLoaded=False reason={e.Message}"); }
    }
    internal static bool Matches(Material source) => source != null && source.shader != null && source.shader.name == ProfileShader && source.HasProperty("_MaskMap") && source.HasProperty("_EmissiveColor");
    internal static Lease Acquire(Texture source, float alpha, Profile mode = Profile.A_ONLY) {
        Initialize(); if (_patch==null){Status="PATCH_MATERIAL_UNAVAILABLE";return null;}
        // Generation is refused while the configured game version differs from the running one.
        if (Plugin.MaskProfileGameVersion.Value!=Application.version){Status="NEEDS_REVALIDATION";return null;}
        if (source==null)
        {
            // A shared 1x1 black placeholder with alpha 1 stands in for a null source and is
            // rewritten on each such call.
            if (ReferenceEquals(_emptySource,null))
            {
                _emptySource=new Texture2D(1,1,TextureFormat.ARGB32,false){name="Zalsavio.EmptyWeaponMask"};
                _emptySource.filterMode=FilterMode.Point; _emptySource.wrapMode=TextureWrapMode.Clamp; _emptySource.hideFlags=HideFlags.HideAndDontSave;
            }
            _emptySource.SetPixel(0,0,new Color(0,0,0,1));
            _emptySource.Apply(false,false);
            source=_emptySource;
        }
        // Alpha is clamped and kept to thousandths, e.g. 0.4567 becomes 457 and 1.5 becomes 1000,
        // so nearby values share one cache entry.
        var quantized = Mathf.RoundToInt(Mathf.Clamp01(alpha) * 1000f);
        var key = (source.GetInstanceID(), quantized, mode);
        // A hit adds a reference, so each returned Lease must be disposed exactly once.
        if (Cache.TryGetValue(key, out var hit)) {
            hit.References++; Log(source,hit.Output,quantized,true,mode)
            ; return new Lease(key,hit.Output);
        }
        // The active render target and sRGB write state are saved here and restored in finally.
        RenderTexture output = null; var previous = RenderTexture.active; var oldSrgbWrite = GL.sRGBWrite;
        try {
            // Output matches the source size, filter and wrap mode, without mipmaps, and is read
            // and written linearly.
            output = new RenderTexture(source.width,source.height,0,RenderTextureFormat.ARGB32,RenderTextureReadWrite.Linear) {
                name = $"ZalsavioMask.{source.GetInstanceID()}.{mode}.A.{quantized}",
                filterMode=source.filterMode,wrapMode=source.wrapMode,useMipMap=false,autoGenerateMips=false};
            if (!output.Create()) throw new InvalidOperationException("RenderTexture.Create failed");
            _patch.SetTexture("_SourceMask",source);
            _patch.SetFloat("_VoidAlpha",quantized/1000f);
            _patch.SetVector("_UseSource",Selectors(mode));
            // Turning sRGB write off stores the blitted values without colour conversion.
            GL.sRGBWrite=false;
            Graphics.Blit(source,output,_patch,0);
            // A new entry starts with one reference, owned by the lease returned here.
            Cache.Add(key,new Entry{Source=source,Output=output,References=1});
            Status="READY"; Log(source,output,quantized,false,mode); return new Lease(key,output);
        } catch (Exception ex) {
            // Any failure releases the partially created output, and the caller receives null.
            if (output!=null) { output.Release(); UnityEngine.Object.Destroy(output); }
            Status="GPU_GENERATION_FAILED";
            Plugin.LogSource.LogWarning($"[WeaponAura Mask] {ex.Message}");
            return null;
        } finally { RenderTexture.active=previous; GL.sRGBWrite=oldSrgbWrite; _patch.SetTexture("_SourceMask",null); }
    }
    /// <summary>
    /// Logs only when diagnostics are enabled, printing alpha back in the 0..1 range.
    /// </summary>
    private static void Log(Texture source, RenderTexture output, int alpha, bool hit, Profile mode) { if (Plugin.WeaponAuraDiagnostics.Value) Plugin.LogSource.LogInfo($"[WeaponAura Mask] Generated=True SourceMaskId={source.GetInstanceID()} SourceMaskName={source.name} GeneratedMaskId={output.GetInstanceID()} Format=ARGB32 Mode={mode} {Channels(mode)} Alpha={alpha/1000f:0.000} CacheHit={hit}"); }
    internal static void Shutdown() {
        // Cached textures are destroyed even if leases still exist; disposing those leases later
        // finds no entry and does nothing.
        foreach(var entry in Cache.Values){entry.Output.Release();UnityEngine.Object.Destroy(entry.Output);} Cache.Clear();
        if(_patch!=null)UnityEngine.Object.Destroy(_patch);_patch=null;
        // Unload(true) also destroys assets loaded from the bundle, including a shader returned by
        // LoadGlowShader.
        if(_bundle!=null)_bundle.Unload(true);_bundle=null;_initialized=false;Status="NOT_INITIALIZED";
        if(_emptySource!=null)UnityEngine.Object.Destroy(_emptySource);_emptySource=null;
    }
    private static readonly Dictionary<(int, int, Profile), Entry> Cache = new();
    private sealed class Entry { internal Texture Source; internal RenderTexture Output; internal int References; }
    internal sealed class Lease : System.IDisposable {
        private readonly (int,int,Profile) _key; private bool _disposed; internal RenderTexture Texture { get; } internal Profile Mode=>_key.Item3; internal Lease((int,int,Profile) key,RenderTexture texture){_key=key;Texture=texture;}
        /// <summary>
        /// The _disposed flag makes repeated Dispose calls harmless; the last reference removes the
        /// entry and frees its render texture.
        /// </summary>
        public void Dispose() { if(_disposed)return;_disposed=true; if(Cache.TryGetValue(_key,out var e) && --e.References<=0){Cache.Remove(_key);e.Output.Release();UnityEngine.Object.Destroy(e.Output);} }
    }
}
