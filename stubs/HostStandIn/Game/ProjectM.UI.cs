// Stands in for the game's ProjectM.UI: the chat system (shows the server's chat lines that nobody
// consumed, then removes them), the name plates, and the world map and minimap with their markers.
using System;
using System.Runtime.CompilerServices;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectM.UI
{
    /// <summary>
    /// Only ClientChatSystem acts: each update writes every ChatMessageServerEvent entity's text to
    /// the console after "[Chat] " and destroys that entity, so each line prints once; the other
    /// types only hold fields.
    /// </summary>
    public class ClientChatSystem : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUpdate()
        {
            var query = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageServerEvent>());
            foreach (var entity in query.ToEntityArray(Allocator.Temp))
            {
                Console.WriteLine($"[Chat] {EntityManager.GetComponentData<ChatMessageServerEvent>(entity).MessageText}");
                EntityManager.DestroyEntity(entity);
            }
        }
    }

    public class CharacterHUD_NameComponent : MonoBehaviour
    {
        public TMPro.TextMeshProUGUI Text;
        public string _CachedName;
    }

    public class MapIconData
    {
        public PrefabGUID PrefabGUID;
    }

    public class MapMarker : MonoBehaviour
    {
        public Image Icon;
        public RectTransform PositionRect;
        public MapIconData _IconData;
    }

    public struct MapIconKey { public PrefabGUID MapIconDataPrefabGuid; }

    public struct MapIconRenderData { public Entity Entity; }

    public class MinimapMarkerInstance : MonoBehaviour
    {
        public MapIconKey Key;
        public RectTransform RectTransform;
    }

    public class MiniMapParent : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.SortedList<MapIconKey, MinimapMarkerInstance> MinimapMarkerInstances = new();
    }

    public class MiniMapHUDSystem : SystemBase
    {
        public MiniMapParent _MiniMapParent;
        public NativeList<MapIconRenderData> _MapIconRenderData;
    }

    public class MapMenuMapper : SystemBase
    {
        public Matrix4x4 _WorldToAnchoredSpace = Matrix4x4.identity;
    }
}
