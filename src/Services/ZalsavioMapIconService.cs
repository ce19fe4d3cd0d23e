/*
 * Each Tick finds native minimap and world map markers whose icon prefab hash equals
 * NativeFallbackGuid. It parents a generated tier sigil onto each one, choosing the tier from the
 * closest Grimoire marker state. Overlays maps each parent's instance ID to its overlay, Apply
 * adds IDs to a per-tick keep set, and Tick then destroys overlays that were not kept. A change in
 * MapMarkerRevision opens an eight-second discovery window with faster polling. Sprites are built
 * once per tier and cached until Shutdown, which also destroys overlays and resets the timers.
 */
using System.Collections.Generic;
using System.Linq;
using Grimoire.Models;
using UnityEngine;
using UnityEngine.UI;

namespace Grimoire.Services;

// Decorates native map markers that use the fallback icon with a tier overlay
// taken from the nearest Grimoire map marker.
internal static class ZalsavioMapIconService
{
    private const int NativeFallbackGuid = -1443504104;
    private const string OverlayName = "Grimoire.ZalsavioTierIcon";
    /// <summary>
    /// Keyed by the parent RectTransform's instance ID, so a marker carries at most one overlay
    /// across ticks.
    /// </summary>
    private static readonly Dictionary<int, GameObject> Overlays = new();
    private static readonly Dictionary<string, Sprite> Sprites = new(System.StringComparer.OrdinalIgnoreCase);
    private static float _nextTick;
    private static float _nextWorldMapRefresh;
    private static float _discoveryUntil;
    /// <summary>
    /// Shutdown sets this back to -1, so any revision other than -1 counts as a change on the next
    /// Tick.
    /// </summary>
    private static int _markerRevision = -1;

    internal static void Tick()
    {
        var now = Time.unscaledTime;
        var revision = ZalsavioStateService.State.MapMarkerRevision;
        if (revision != _markerRevision)
        {
            _markerRevision = revision;
            // Zeroing both timers makes this same call redecorate the minimap and the world map
            // immediately.
            _discoveryUntil = now + 8f;
            _nextTick = 0f;
            _nextWorldMapRefresh = 0f;
        }
        if (now < _nextTick) return;
        var discovering = now < _discoveryUntil;
        // A revision change at t=100 gives ticks at 100, 100.2, 100.4 and so on until 108, then
        // one per second.
        _nextTick = now + (discovering ? 0.20f : 1.00f);

        var states = ZalsavioStateService.State.MapMarkers.Values.ToArray();
        var keep = new HashSet<int>();
        // With no marker states nothing is kept, so the cleanup loop removes every overlay.
        if (states.Length > 0)
        {
            DecorateMinimap(states, keep);
            // WorldMap construction is expensive. Discovery runs after a marker
            // change; otherwise already-live overlays are simply kept.
            if (now >= _nextWorldMapRefresh)
            {
                _nextWorldMapRefresh = now + (discovering ? 1.00f : 10.00f);
                DecorateWorldMap(states, keep);
            }
            else
            {
                // Between world map scans, every live overlay is kept, including world map ones
                // that this pass did not revisit.
                foreach (var item in Overlays)
                    if (item.Value != null) keep.Add(item.Key);
            }
        }
        // ToArray allows removal while iterating. Overlays destroyed elsewhere compare equal to
        // null and are dropped from the dictionary.
        foreach (var item in Overlays.ToArray())
        {
            if (item.Value != null && keep.Contains(item.Key)) continue;
            if (item.Value != null) Object.Destroy(item.Value);
            Overlays.Remove(item.Key);
        }
    }

    private static void DecorateWorldMap(ZalsavioMapMarkerUiState[] states, HashSet<int> keep)
    {
        // Without a projection, Closest falls back to the first state.
        var projection = Matrix4x4.identity;
        var hasProjection = false;
        if (CommandService.TryGetWorld(out var world))
        {
            try
            {
                var mapper = world.GetExistingSystemManaged<ProjectM.UI.MapMenuMapper>();
                if (mapper != null)
                {
                    // This matrix carries state world positions into the space of
                    // PositionRect.anchoredPosition so the two can be compared.
                    projection = mapper._WorldToAnchoredSpace;
                    hasProjection = true;
                }
            }
            catch { }
        }

        // FindObjectsOfType scans the whole scene, which is why Tick spaces these calls out.
        foreach (var marker in Object.FindObjectsOfType<ProjectM.UI.MapMarker>())
        {
            if (marker == null || !marker.gameObject.activeInHierarchy || marker.PositionRect == null ||
                marker._IconData == null || marker._IconData.PrefabGUID.GuidHash != NativeFallbackGuid)
                continue;
            var state = Closest(states, marker.PositionRect.anchoredPosition, projection, hasProjection);
            // The overlay goes on the icon when there is one, otherwise on the position rect.
            Apply(marker.Icon != null ? marker.Icon.rectTransform : marker.PositionRect, state, 1.18f, keep);
        }
    }

    private static void DecorateMinimap(ZalsavioMapMarkerUiState[] states, HashSet<int> keep)
    {
        if (!CommandService.TryGetWorld(out var world)) return;
        ProjectM.UI.MiniMapHUDSystem minimap;
        try { minimap = world.GetExistingSystemManaged<ProjectM.UI.MiniMapHUDSystem>(); }
        catch { return; }
        if (minimap == null || minimap._MiniMapParent == null) return;

        var instances = minimap._MiniMapParent.MinimapMarkerInstances;
        var renderData = minimap._MapIconRenderData;
        if (instances == null) return;
        for (var i = 0; i < instances.Count; i++)
        {
            var instance = instances.Values[i];
            if (instance == null || instance.RectTransform == null) continue;
            var key = instance.Key;
            if (key.MapIconDataPrefabGuid.GuidHash != NativeFallbackGuid) continue;
            // The first state is used when there is only one, or when no entity position can be
            // read.
            var state = states[0];
            // renderData is read at the same index i as the instance, and only when i is within
            // its length.
            if (states.Length > 1 && renderData.IsCreated && i < renderData.Length &&
                CommandService.TryGetEntityPosition(renderData[i].Entity, out var worldPosition))
            {
                // Picks the nearest state by squared world distance, so no projection is needed
                // here.
                state = states.OrderBy(x => (x.Position - worldPosition).sqrMagnitude).First();
            }
            Apply(instance.RectTransform, state, 1.12f, keep);
        }
    }

    private static ZalsavioMapMarkerUiState Closest(ZalsavioMapMarkerUiState[] states, Vector2 anchored,
        Matrix4x4 projection, bool hasProjection)
    {
        if (states.Length == 1 || !hasProjection) return states[0];
        return states.OrderBy(x =>
        {
            // Only x and y of the projected point are compared with the anchored position.
            var p = projection.MultiplyPoint3x4(x.Position);
            return (new Vector2(p.x, p.y) - anchored).sqrMagnitude;
        }).First();
    }

    private static void Apply(RectTransform parent, ZalsavioMapMarkerUiState state, float scale, HashSet<int> keep)
    {
        var id = parent.GetInstanceID();
        keep.Add(id);
        // Recreates the overlay if the stored GameObject has been destroyed.
        if (!Overlays.TryGetValue(id, out var overlay) || overlay == null)
        {
            overlay = new GameObject(OverlayName);
            overlay.AddComponent<RectTransform>();
            overlay.AddComponent<CanvasRenderer>();
            overlay.AddComponent<Image>();
            overlay.transform.SetParent(parent, false);
            Overlays[id] = overlay;
            var rect = (RectTransform)overlay.transform;
            // Stretch anchors with zero offsets fill the parent, and the scale then enlarges it.
            // At 1.12, a 20-pixel marker gets an overlay of about 22.4 pixels.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.localScale = new Vector3(scale, scale, 1f);
            var image = overlay.GetComponent<Image>();
            // Not a raycast target, so clicks still reach the native marker.
            image.raycastTarget = false;
            image.preserveAspect = true;
        }
        overlay.SetActive(true);
        // Runs every tick so the overlay stays drawn above the native icon, even if siblings are
        // added later.
        overlay.transform.SetAsLastSibling();
        var img = overlay.GetComponent<Image>();
        img.sprite = SpriteFor(state.Tier);
        img.color = Color.white;
    }

    private static Sprite SpriteFor(string tier)
    {
        // Aliases two tier names before caching. For example, "Ascendant" becomes "Ruptured",
        // which is rank 3; unknown tiers pass through unchanged.
        var cached = tier.ToLowerInvariant() switch { "empowered" => "Fractured", "ascendant" => "Ruptured", _ => tier };
        if (Sprites.TryGetValue(cached, out var value) && value != null) return value;
        // Any tier not listed here, including "Empowered" once aliased to "Fractured", maps as
        // shown; everything else is rank 1.
        var rank = cached.ToLowerInvariant() switch {
            "fractured" => 2, "ruptured" => 3, "cataclysmic" => 4, _ => 1 };

        // A fixed Grimoire sigil, independent of any icon from the game. One to
        // three vertical bars mark the lower tiers; the top tier shows a bar and a V.
        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = $"Grimoire.Zalsavio.{rank}" };
        texture.filterMode = FilterMode.Point;
        texture.wrapMode = TextureWrapMode.Clamp;
        var pixels = new Color32[4096];
        var outer = new Color32(32, 3, 54, 235);
        // Colours brighten with rank. At rank 3, rim is (209, 69, 255) and core is (85, 8, 149).
        var rim = new Color32((byte)(155 + rank * 18), (byte)(54 + rank * 5), 255, 255);
        var core = new Color32((byte)(55 + rank * 10), 8, (byte)(95 + rank * 18), 245);
        var glyph = new Color32(242, 218, 255, 255);
        // Rect fills the half-open box [x0,x1)×[y0,y1), clipped to the 64×64 texture.
        void Rect(int x0,int y0,int x1,int y1){for(int y=Mathf.Max(0,y0);y<Mathf.Min(64,y1);y++)for(int x=Mathf.Max(0,x0);x<Mathf.Min(64,x1);x++)pixels[y*64+x]=glyph;}
        // Slash steps one row per y from y0 to y1 inclusive, drawing a 5-pixel-wide run centred on
        // the interpolated x.
        void Slash(int x0,int y0,int x1,int y1){for(int y=y0;y<=y1;y++){float t=(float)(y-y0)/Mathf.Max(1,y1-y0);int x=Mathf.RoundToInt(Mathf.Lerp(x0,x1,t));Rect(x-2,y,x+3,y+1);}}
        // Builds a diamond from the Manhattan distance to the centre (31.5, 31.5). Pixels under 21
        // are core, under 25 rim, under 29 outer, and 29 or more are transparent.
        for(int y=0;y<64;y++)for(int x=0;x<64;x++){float manhattan=Mathf.Abs(x-31.5f)+Mathf.Abs(y-31.5f);var px=manhattan<29?outer:default;if(manhattan<25)px=rim;if(manhattan<21)px=core;if(manhattan>29)px=new Color32(0,0,0,0);pixels[y*64+x]=px;}
        // Bars span rows 20–44. At rank 4, the two slashes meet at (37, 44) to form the V beside a
        // single bar.
        if(rank==1)Rect(29,20,35,45);
        else if(rank==2){Rect(23,20,29,45);Rect(35,20,41,45);}
        else if(rank==3){Rect(17,20,23,45);Rect(29,20,35,45);Rect(41,20,47,45);}
        else {Rect(19,20,25,45);Slash(29,20,37,44);Slash(45,20,37,44);}
        // The texture is uploaded without mipmaps and made non-readable, which frees its CPU copy.
        texture.SetPixels32(pixels); texture.Apply(false, true);
        // Survives scene loads; Shutdown destroys it explicitly.
        Object.DontDestroyOnLoad(texture);
        // Centre pivot with 64 pixels per unit, so the sprite is one unit square.
        var sprite = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64f);
        sprite.name = $"Zalsavio Tier {rank}";
        Object.DontDestroyOnLoad(sprite);
        Sprites[cached] = sprite;
        return sprite;
    }

    internal static void Shutdown()
    {
        foreach (var overlay in Overlays.Values) if (overlay != null) Object.Destroy(overlay);
        Overlays.Clear();
        foreach (var sprite in Sprites.Values)
        {
            if (sprite == null) continue;
            if (sprite.texture != null) Object.Destroy(sprite.texture);
            Object.Destroy(sprite);
        }
        Sprites.Clear();
        // Resetting the timers and revision makes the next Tick rediscover markers from scratch.
        _nextTick = 0f; _nextWorldMapRefresh = 0f; _discoveryUntil = 0f; _markerRevision = -1;
    }
}
