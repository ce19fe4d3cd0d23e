/*
 * Extension helpers for ECS entities. Has checks for a null entity, whether it exists and whether
 * it has the component; Read fetches the data without any checks.
 */
using Unity.Entities;

namespace Grimoire.Utilities;

internal static class EntityExtensions
{
    internal static bool Has<T>(this Entity e, EntityManager em)
        where T : struct => e != Entity.Null && em.Exists(e) && em.HasComponent<T>(e);
    internal static T Read<T>(this Entity e, EntityManager em)
        where T : struct => em.GetComponentData<T>(e);
}
