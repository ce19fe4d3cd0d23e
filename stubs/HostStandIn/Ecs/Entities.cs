// Stands in for Unity.Entities: a World holds its entities (component structs stored per entity) and its
// managed systems; EntityManager is a handle onto the world's storage; queries match entities that have all
// the asked component types, in creation order, when read. Systems update when the host calls Update().
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;

namespace Unity.Entities
{
    public struct Entity : IEquatable<Entity>
    {
        public int Index;
        public int Version;

        public static Entity Null => default;

        public bool Equals(Entity other) => Index == other.Index && Version == other.Version;
        public override bool Equals(object obj) => obj is Entity other && Equals(other);
        public override int GetHashCode() => Index * 397 ^ Version;

        public static bool operator ==(Entity a, Entity b) => a.Equals(b);
        public static bool operator !=(Entity a, Entity b) => !a.Equals(b);
    }

    public struct ComponentType
    {
        internal Type Type;

        public static ComponentType ReadOnly<T>() => new() { Type = typeof(T) };
        public static ComponentType ReadOnly(Il2CppSystem.Type type) => new() { Type = type.Managed };
    }

    // The storage behind a world's EntityManager.
    internal sealed class EntityStore
    {
        internal readonly SortedDictionary<int, (int Version, Dictionary<Type, object> Components)> Live = new();
        internal int NextIndex = 1;
    }

    public struct EntityManager
    {
        private readonly EntityStore _store;

        internal EntityManager(EntityStore store) { _store = store; }

        public Entity CreateEntity(params ComponentType[] types)
        {
            // Here indices only grow and the version is always 1, whereas Unity reuses freed
            // indices with a higher version.
            var entity = new Entity { Index = _store.NextIndex++, Version = 1 };
            _store.Live[entity.Index] = (entity.Version, types.ToDictionary(t => t.Type, t => Activator.CreateInstance(t.Type)));
            return entity;
        }

        public bool Exists(Entity entity) => _store.Live.TryGetValue(entity.Index, out var slot) && slot.Version == entity.Version;

        public bool HasComponent<T>(Entity entity) => Exists(entity) && _store.Live[entity.Index].Components.ContainsKey(typeof(T));

        public T GetComponentData<T>(Entity entity) where T : struct =>
            HasComponent<T>(entity) ? (T)_store.Live[entity.Index].Components[typeof(T)]
                : throw new ArgumentException($"A component with type:{typeof(T).Name} has not been added to the entity.");

        public void SetComponentData<T>(Entity entity, T componentData) where T : struct
        {
            if (!HasComponent<T>(entity)) throw new ArgumentException($"A component with type:{typeof(T).Name} has not been added to the entity.");
            _store.Live[entity.Index].Components[typeof(T)] = componentData;
        }

        public bool AddComponentData<T>(Entity entity, T componentData) where T : struct
        {
            if (!Exists(entity)) throw new ArgumentException("The entity does not exist.");
            var added = !HasComponent<T>(entity);
            _store.Live[entity.Index].Components[typeof(T)] = componentData;
            return added;
        }

        public void DestroyEntity(Entity entity)
        {
            if (Exists(entity)) _store.Live.Remove(entity.Index);
        }

        public EntityQuery CreateEntityQuery(params ComponentType[] types) => new(_store, types.Select(t => t.Type).ToArray());
    }

    public struct EntityQuery
    {
        private readonly EntityStore _store;
        private readonly Type[] _types;

        internal EntityQuery(EntityStore store, Type[] types)
        {
            _store = store;
            _types = types;
        }

        public NativeArray<Entity> ToEntityArray(Allocator allocator)
        {
            var types = _types;
            return new NativeArray<Entity>(_store.Live.Where(x => types.All(x.Value.Components.ContainsKey))
                .Select(x => new Entity { Index = x.Key, Version = x.Value.Version }).ToArray());
        }

        public void Dispose() { }
    }

    public class World
    {
        private readonly List<ComponentSystemBase> _systems = new();

        /// <summary>
        /// The name is ignored here; Unity keeps it as the world's Name.
        /// </summary>
        public World(string name) { EntityManager = new EntityManager(new EntityStore()); }

        public EntityManager EntityManager { get; }
        /// <summary>
        /// Always true here, while Unity's turns false once the world is disposed.
        /// </summary>
        public bool IsCreated => true;

        public T CreateSystemManaged<T>() where T : ComponentSystemBase, new()
        {
            var system = new T { World = this };
            _systems.Add(system);
            return system;
        }

        public T GetExistingSystemManaged<T>() where T : ComponentSystemBase => _systems.OfType<T>().FirstOrDefault();
    }

    public abstract class ComponentSystemBase
    {
        public World World { get; internal set; }
        public EntityManager EntityManager => World.EntityManager;

        public abstract void Update();

        protected virtual void OnDestroy() { }
    }

    public abstract class SystemBase : ComponentSystemBase
    {
        /// <summary>
        /// Always calls OnUpdate here, whereas Unity's SystemBase skips it when the system is
        /// disabled or has nothing to run on.
        /// </summary>
        public override void Update() => OnUpdate();

        protected virtual void OnUpdate() { }
    }
}
