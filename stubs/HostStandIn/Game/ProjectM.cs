// Stands in for the game's client assembly ProjectM: the components the plug-in reads (plain structs) and
// the client systems whose OnUpdate the plug-in patches. Each patched system overrides OnUpdate itself, so a
// Harmony patch on it touches that system only. PrefabCollectionSystem names prefabs from a table the
// host fills; AbilityInputSystem fires the local character's cast input, as the game does, by saying so.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace ProjectM
{
    public enum ButtonInputAction { None, Primary }

    public struct EntityAbilityInput
    {
        public Entity ActiveCastGroup;
        public ButtonInputAction CastInput;
        public bool Interrupt;
        public Entity PrepareCastGroup;
        public Entity QueuedCastGroup;
    }

    public struct AbilityCastStartedEvent { public Entity Ability; public Entity AbilityGroup; public Entity Character; }
    public struct AbilityGroupState { public PrefabGUID GroupId; }
    public struct AbilityState { public NetworkedEntity GroupEntity; }
    public struct EntityOwner { public Entity Owner; }
    public struct Equipment { public EquipmentSlot WeaponSlot; }
    public struct EquipmentSlot { public NetworkedEntity SlotEntity; }
    public struct Follower { public ModifiableEntity Followed; }
    public struct Health { }
    public struct Minion { }
    public struct ModifiableBool { public bool _Value; }
    public struct ModifiableEntity { public Entity _Value; }
    public struct PlayerCharacter { public Entity UserEntity; }
    public struct Shapeshift { public ModifiableBool IsShapeshifted; }

    public struct NetworkedEntity
    {
        public Entity _Entity;

        public Entity GetSyncedEntityOrNull() => _Entity;
    }

    public struct ScrollingCombatTextMessage
    {
        public NetworkedEntity Source;
        public PrefabGUID SourceObjectType;
        public NetworkedEntity Target;
        public PrefabGUID Type;
        public float Value;
    }

    public struct PrefabLookupMap
    {
        // Prefab names by GUID, filled by the host as the game fills them from its prefab data.
        public Dictionary<PrefabGUID, string> Names;

        public FixedString128Bytes GetName(PrefabGUID prefabGuid) => Names != null && Names.TryGetValue(prefabGuid, out var name) ? name : "";
    }

    public class PrefabCollectionSystem : SystemBase
    {
        public PrefabLookupMap _PrefabLookupMap = new() { Names = new() };
    }

    public class ClientBootstrapSystem : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUpdate() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnDestroy() { }
    }

    public class CommonClientDataSystem : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUpdate() { }
    }

    public class AbilityInputSystem : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUpdate()
        {
            var query = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<LocalCharacter>(), ComponentType.ReadOnly<EntityAbilityInput>());
            foreach (var character in query.ToEntityArray(Allocator.Temp))
            {
                var input = EntityManager.GetComponentData<EntityAbilityInput>(character);
                if (input.CastInput == ButtonInputAction.None) continue;
                Console.WriteLine($"[Game] The local character casts ({input.CastInput}).");
                input.CastInput = ButtonInputAction.None;
                EntityManager.SetComponentData(character, input);
            }
        }
    }
}
