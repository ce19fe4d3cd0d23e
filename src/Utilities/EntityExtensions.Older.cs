/*
 * Adds Entity helpers: Has checks that the entity is non-null, exists and has component T, while
 * Read fetches T without any checks.
 */
using Unity.Entities;
namespace Grimoire.Utilities;
internal static class EntityExtensions
{
    internal static bool Has<T>(this Entity e, EntityManager em) where T : struct
    {
        return e != Entity.Null && em.Exists(e) && em.HasComponent<T>(e);
    }
    internal static T Read<T>(this Entity e, EntityManager em) where T : struct
    {
        return em.GetComponentData<T>(e);
    }
}
