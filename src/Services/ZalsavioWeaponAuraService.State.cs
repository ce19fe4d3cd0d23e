/*
 * Holds the shared static state and string helpers for the weapon aura service, one part of a
 * partial static class. The helpers turn transform hierarchies into slash-joined name paths and
 * sort those paths by case-insensitive substring tests: weapon or equipment, body, short-lived
 * effect, and level of detail. The static fields hold the chosen color, mask and class, the tuning
 * values for a procedural gauntlet built around hand bones, and diagnostic text. The nested
 * classes keep per-renderer binding state and per-hand anchor state, all shared by every caller of
 * the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectM;
using UnityEngine;
namespace Grimoire.Services;

internal static partial class ZalsavioWeaponAuraService
{
    /// <summary>
    /// Returns the first path segment that contains "Item_Model_Weapon", ignoring case. Otherwise
    /// it returns the last segment. For a PathOf path that last segment is the topmost ancestor
    /// reached.
    /// </summary>
    private static string PersistentRoot(string path) =>
        path.Split('/').FirstOrDefault(x => x.Contains("Item_Model_Weapon", StringComparison.OrdinalIgnoreCase)) ??
        path.Split('/').LastOrDefault() ?? "none";

    /// <summary>
    /// Compares against the five listed class names, ignoring case, so "longbow" and "LONGBOW" both
    /// match.
    /// </summary>
    private static bool IsLockedClass(string c) => new[] { "Longbow", "Greatsword", "Pistols", "Spear", "Reaper" }.Contains(c, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each of these three tests is a plain substring match that ignores case. "Hand_R/Weapon_Slot"
    /// passes because it contains "weapon", and a single path can pass more than one test.
    /// </summary>
    private static bool EquipmentPath(string path) => new[] { "weapon", "equipment", "mainhand", "offhand", "itemmodel", "helditem" }.Any(x => path.Contains(x, StringComparison.OrdinalIgnoreCase));
    private static bool BodyPath(string path) => new[] { "body", "head", "hair", "cape", "cloak", "armor", "armour", "boots", "glove" }.Any(x => path.Contains(x, StringComparison.OrdinalIgnoreCase));
    private static bool TransientEffectPath(string path) => new[] { "globalparticles", "particles", "slash edge", "slash front", "slash secondary", "slash main", "front shell", "projectile", "missile", "ability", "spell", "impact", "hitvfx", "shockwave", "trail", "vfx", "fx_" }.Any(x => path.Contains(x, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Ranks a path by its LOD marker. A path marked with lod1 or lod2 ranks 2, a path marked with
    /// lod0 ranks 0, and a path with no marker ranks 1.
    /// </summary>
    private static int LodRank(string path)
    {
        // Dropping underscores lets "LOD_01" and "lod01" match the same markers.
        var normalized = path.Replace("_", "").ToLowerInvariant();
        // This check must run before the lod0 check, because "lod01" also contains "lod0".
        // "Mesh_LOD_01" becomes "meshlod01" and ranks 2 here; with the checks swapped it would
        // rank 0.
        if (normalized.Contains("lod01") || normalized.Contains("lod1") || normalized.Contains("lod02") || normalized.Contains("lod2")) return 2;
        if (normalized.Contains("lod00") || normalized.Contains("lod0")) return 0;
        return 1;
    }

    /// <summary>
    /// Builds the path from the leaf up, so the result reads leaf first. For example, Blade under
    /// Sword under Hand gives "Blade/Sword/Hand". It stops after 32 names.
    /// </summary>
    private static string PathOf(Transform transform)
    {
        var parts = new List<string>();
        // The count cap stops the walk on very deep hierarchies, and a null parent ends it at the
        // root.
        for (var current = transform; current != null && parts.Count < 32; current = current.parent)
            parts.Add(current.gameObject.name ?? "");
        return string.Join('/', parts);
    }

    /// <summary>
    /// Gives the same walk as PathOf but root first and capped at 48 names. The cap counts from the
    /// leaf, so on deeper hierarchies the topmost ancestors are dropped.
    /// </summary>
    private static string ForwardPath(Transform transform)
    {
        var parts = new List<string>();
        for (var current = transform; current != null && parts.Count < 48; current = current.parent)
            parts.Add(current.gameObject.name ?? "");
        parts.Reverse();
        return string.Join('/', parts);
    }

    /// <summary>
    /// Keeps at most the first four segments. With PathOf input these are the leaf and its three
    /// nearest ancestors.
    /// </summary>
    private static string ShortPath(string path) => string.Join('/', path.Split('/').Take(4));
    /// <summary>
    /// Trims any leading '#' and adds one back, so "ff00ff" and "#ff00ff" parse alike. The parsed
    /// RGB always takes the fallback's alpha. Blank or unparsable text returns the fallback
    /// unchanged.
    /// </summary>
    private static Color Parse(string hex, Color fallback) => !string.IsNullOrWhiteSpace(hex) && ColorUtility.TryParseHtmlString("#" + hex.TrimStart('#'), out var color) ? new Color(color.r, color.g, color.b, fallback.a) : fallback;
    /// <summary>
    /// One entry per renderer that has been bound.
    /// </summary>
    private static readonly List<Binding> Bindings = [];
    private static readonly List<UnarmedAnchor> UnarmedAnchors = [];
    private static string _weaponClass = "";
    private static string _appearance = "";
    /// <summary>
    /// Starts on the same "VoidPurple" id as _colorId below.
    /// </summary>
    private static WeaponAuraColorProfile _colorProfile = WeaponAuraColorProfile.Get("VoidPurple");
    private static string _colorId = "VoidPurple";
    private static NativeMaterialTestMode _materialTestMode = NativeMaterialTestMode.Final;
    private static string _currentMaskChannels = "A";
    private static string _verifiedMaskChannels = "A";
    private static bool _derivedMaskActive = true;
    private static ZalsavioMaskAlphaService.Profile _rgbProfile = ZalsavioMaskAlphaService.Profile.A_ONLY;
    private static readonly string[] VisualResults = ["NO_CHANGE", "DARKER", "BRIGHTER", "PURPLE_SURFACE", "BLOOM", "FLAT_COLOR", "DETAIL_LOST", "DESIRED"];
    /// <summary>
    /// Has valid indices 0 to 7; _maskCombinationIndex starts at -1, outside that range.
    /// </summary>
    private static readonly string[] MaskCombinations = ["RG", "RB", "RA", "GB", "GA", "BA", "RGB", "RGBA"];
    private static int _maskCombinationIndex = -1;
    /// <summary>
    /// Index 4 picks the last entry of MaskStrengths, which is 1f.
    /// </summary>
    private static int _maskStrengthIndex = 4;
    private static readonly float[] MaskStrengths = [0f, .25f, .5f, .75f, 1f];
    /// <summary>
    /// Stores Unity instance ids in a set, so adding the same renderer twice keeps one entry.
    /// </summary>
    private static readonly HashSet<int> OwnedRendererIds = [];
    private static string _lastRebindReason = "none";
    private static string _lastDestroyReason = "none";
    private static string _lastConfirmedNativeClass = "";
    private static string _lastScan = "no renderer scan yet";
    private static string _lastBindFailure = "none";
    private static bool _adminSurfaceEnabled = true;
    private static bool _adminOutlineEnabled = true;
    private static string _failureStage = "NONE";
    private static string _lastClassAudit = "No newly onboarded class equipped yet.";
    private static string _lastEarlyFailure = "";
    private static string _lastUnarmedResolutionSignature = "";
    private static float _fistOffsetScale = 1f;
    private static float _gauntletLength = 0.20f;
    private static float _gauntletWidth = 0.138f;
    private static float _gauntletHeight = 0.078f;
    private static float _gauntletCoreIntensity = 0.132f;
    private static float _gauntletOutlineIntensity = 0.30f;
    private static float _gauntletOutlineExpansion = 0.0060f;
    private static float _fingerWidth = 0.040f;
    private static float _fingerThickness = 0.026f;
    private static float _fingerLengthMultiplier = 1.48f;
    private static float _distalScale = 0.78f;
    private static float _bracerFraction = 0.38f;
    private static float _fistWispIntensity = 0.24f;
    private static float _fistWispRadius = 0.08f;
    private static float _fistTrailWidth = 0.028f;
    private static float _fistTrailLifetime = 0.13f;
    private static bool _gauntletBaseVisible = true;
    private static bool _gauntletOutlineVisible = true;
    private static string _gauntletView = "ALL";
    private static string _handGeometryMode = "GROUPED";
    private static float _gauntletHandScale = 1f;
    private static string _lastTraceSignature = "";
    private static string _detectedWeaponClass = "none";
    private static string _selectedAuraClass = "NONE";
    private static string _selectedAuraId = "MISSING";
    /// <summary>
    /// Seeds every profile key from WeaponAuraProfile.All with "UNTESTED". Lookups ignore case.
    /// </summary>
    private static readonly Dictionary<string, string> ClassStages = WeaponAuraProfile.All.Keys.ToDictionary(x => x, _ => "UNTESTED", StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Holds one renderer's aura state. It keeps the renderer's original shared materials and
    /// property block next to the aura materials and mask leases. Each Previous value has a
    /// matching Has flag, because a zero vector or identity rotation cannot show that no sample was
    /// taken yet.
    /// </summary>
    private sealed class Binding
    {
        internal string Path = "";
        internal Renderer Renderer;
        internal int RendererInstanceId;
        internal ZalsavioGlowOverlay GlowOverlay;
        internal Material[] OriginalSharedMaterials = Array.Empty<Material>();
        internal MaterialPropertyBlock Original;
        internal Material[] AuraMaterials = Array.Empty<Material>();
        internal readonly List<ZalsavioMaskAlphaService.Lease> MaskLeases = [];
        internal BindingState State;
        internal bool CreationAttempted;
        internal GameObject Effects;
        internal string MeshName = "";
        internal string ShaderNames = "";
        internal string MaterialNames = "";
        internal string MaterialDiagnostics = "none";
        internal string VerifiedProperties = "none";
        internal string Lod = "NEAR";
        internal TrailRenderer Trail;
        internal Vector3 PreviousPosition;
        internal bool HasPreviousPosition;
        internal readonly List<LineRenderer> MoteLines = [];
        internal readonly List<Light> EffectLights = [];
        internal readonly Dictionary<LineRenderer, Vector3[]> BaseLinePositions = [];
        internal int Anchors;
        internal int InvalidAnchors;
        internal Bounds LocalBounds;
        internal Mesh Mesh;
        internal Transform MeshTransform;
        internal float AttackEnergy;
        internal float SmoothedSpeed;
        internal float AttackHoldUntil;
        internal Vector3 PreviousPlayerPosition;
        internal bool HasPreviousPlayerPosition;
        internal AuraAnimationState AuraState;
        internal float LinearVelocity;
        internal float AngularVelocity;
        internal Quaternion PreviousRotation;
        internal bool HasPreviousRotation;
        internal int BindingId;
        internal bool GlowVerified;
        internal bool ExternalMaterialReplacement;
        internal bool CanTintBase;
        internal bool CanRenderEmission;
        internal bool CanRenderRim;
        internal float NextMaterialCheck;
    }

    /// <summary>
    /// Holds one hand's anchor. The bone transforms are numbered 01 to 03 for each finger. The mesh
    /// renderers come in core and outline pairs for the palm, palm guard, cuff, bracer, knuckle and
    /// grouped fingers. ResolutionMode starts as "UNSUPPORTED" until it is set.
    /// </summary>
    private sealed class UnarmedAnchor
    {
        internal Transform Hand, Forearm, Index01, Middle01, Ring01, Pinky01, Thumb01, Index02, Middle02, Ring02, Pinky02, Thumb02, Index03, Middle03, Ring03, Pinky03, Thumb03;
        internal GameObject Root;
        internal MeshRenderer PalmCore, PalmOutline, PalmGuardCore, PalmGuardOutline, CuffCore, CuffOutline, BracerCore, BracerOutline, Knuckle, KnuckleOutline, GroupedFingerCore, GroupedFingerOutline;
        internal GameObject Proof;
        internal TrailRenderer Trail;
        internal Vector3 Previous, PreviousPlayer, WristLocalOffset;
        internal bool HasPrevious, HasPreviousPlayer;
        internal float HoldUntil;
        internal string Side = "";
        internal string Derivation = "";
        internal string ResolutionMode = "UNSUPPORTED";
        internal readonly List<FingerSegment> Fingers = [];
        internal readonly List<LineRenderer> FingerSeams = [], Wisps = [];
    }

    /// <summary>
    /// Holds one finger piece spanning the Start and End transforms. Each piece keeps its own
    /// width, thickness and length multiplier, so pieces can differ from the global finger
    /// settings.
    /// </summary>
    private sealed class FingerSegment
    {
        internal string Name = "";
        internal Transform Start, End;
        internal MeshRenderer Core, Outline;
        internal float Width, Thickness, LengthMultiplier;
        internal Vector3 FallbackDirection;
    }

    private readonly record struct AuraProfile(float ShellScale, float HaloScale, float OuterScale, float TrailWidth, float TrailLifetime);

    /// <summary>
    /// Any checks only the five first-segment bones and ignores the 02 and 03 segments. A Transform
    /// converts to false when it is null or destroyed, so Any is true if at least one 01 bone is
    /// live.
    /// </summary>
    private readonly record struct FingerBones(
        Transform I1, Transform M1, Transform R1, Transform P1, Transform T1,
        Transform I2, Transform M2, Transform R2, Transform P2, Transform T2,
        Transform I3, Transform M3, Transform R3, Transform P3, Transform T3)
    {
        internal bool Any => I1 || M1 || R1 || P1 || T1;
    }
}
