using System.Linq;
using Grimoire.Services;
using ProjectM.Network;
using Unity.Collections;
using Unity.Entities;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Grimoire.Tests;

/// <summary>
/// A bare client world with CommandService bound to it, for the services' tests that need no
/// loaded plug-in. Sent takes the commands sent since the last call.
/// </summary>
internal sealed class CommandWorld
{
    private readonly World _world = new("Client_0");

    internal CommandWorld()
    {
        var em = _world.EntityManager;
        var user = em.CreateEntity();
        em.AddComponentData(user, new NetworkId());
        CommandService.Bind(_world, user, em.CreateEntity());
    }

    internal string[] Sent()
    {
        var em = _world.EntityManager;
        var events = em.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageEvent>()).ToEntityArray(Allocator.Temp).ToArray();
        var texts = events.Select(e => em.GetComponentData<ChatMessageEvent>(e).MessageText.ToString()).ToArray();
        foreach (var entity in events) em.DestroyEntity(entity);
        return texts;
    }
}
