// Stands in for the game's ProjectM.Hybrid: the system that keeps each entity's GameObject (its model).
using Unity.Entities;
using UnityEngine;

namespace ProjectM.Hybrid
{
    public struct HybridModelUser { public Entity HybridEntity; }

    public class HybridModelSystem : SystemBase
    {
        public Il2CppSystem.Collections.Generic.Dictionary<Entity, GameObject> _EntityToGameObject = new();
    }
}
