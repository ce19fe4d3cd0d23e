/*
 * Checks that weapon auras follow the server's cosmetic lines onto weapon models. The constructor
 * resets ZalsavioStateService and replays a HELLO and two weapon appearances, so every test starts
 * with the greatsword and spear styles known. Model builds a character object through
 * HostActions.WeaponModel and records it, so Dispose can destroy it and then run a frame. The
 * tests place entities and models, send cosmetic lines through Client.Server, run frames, and look
 * for aura children and material names on the weapon transforms.
 */
using System;
using System.Collections.Generic;
using Grimoire;
using Grimoire.Services;
using ProjectM;
using ProjectM.Hybrid;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Xunit;

namespace Grimoire.Tests;

public sealed class WeaponAuraTests : IClassFixture<Client>, IDisposable
{
    /// <summary>
    /// Every model built here is kept so Dispose can remove it; otherwise auras and models from one
    /// test would still be found by the next.
    /// </summary>
    private readonly List<GameObject> _models = new();

    public WeaponAuraTests()
    {
        ZalsavioStateService.Reset();
        Client.Server("[ZALSAVIO:HELLO]|Protocol=4;Admin=0;Steam=76561198000000001;Compatible=1",
            "[ZALSAVIO:WEAPON_APPEARANCE]|Id64=Vm9pZGZvcmdlZEdyZWF0c3dvcmQ=;Class=Greatsword;Operational=1;SupportsVfx=1;AuraIntensity=1",
            "[ZALSAVIO:WEAPON_APPEARANCE]|Id64=Vm9pZGZvcmdlZFNwZWFy;Class=Spear;Operational=1;SupportsVfx=1;AuraIntensity=1");
    }

    public void Dispose()
    {
        foreach (var model in _models) UnityEngine.Object.Destroy(model);
        // One frame after Destroy lets Unity finish removing the objects before the next test
        // starts.
        Client.Frames(1);
    }

    // A character model holding a weapon as the game's hybrid model does.
    private GameObject Model(string name, Vector3 at, string weapon)
    {
        var model = new GameObject(name);
        model.transform.position = at;
        _models.Add(model);
        // The weapon object is returned rather than the character, because the tests look for aura
        // children and materials on the weapon.
        return HostActions.WeaponModel(model, weapon);
    }

    [Fact]
    public void SelectedAuraBindsToTheHeldWeaponAndGoesWhenCleared()
    {
        CommandService.TryGetLocal(out var em, out var character);
        CommandService.TryGetWorld(out var world);
        // The prefab collection system is created when it is missing, and this GUID is given a
        // greatsword prefab name so the held item resolves to that name.
        var greatsword = new PrefabGUID(-774462329);
        (world.GetExistingSystemManaged<PrefabCollectionSystem>() ?? world.CreateSystemManaged<PrefabCollectionSystem>())
            ._PrefabLookupMap.Names[greatsword] = "Item_Weapon_GreatSword_T08_Sanguine";
        var held = em.CreateEntity();
        em.AddComponentData(held, greatsword);
        // The weapon slot points at the held entity, which links the local character to the GUID
        // above.
        em.AddComponentData(character, new Equipment { WeaponSlot = new EquipmentSlot { SlotEntity = new NetworkedEntity { _Entity = held } } });
        var weapon = Model("HYB_VampireMale", Vector3.zero, "Item_Model_Weapon_GreatSword_T08");

        Client.Server("[ZALSAVIO:WEAPON_COSMETICS]|Unlocked64=Vm9pZGZvcmdlZEdyZWF0c3dvcmQ=;Selected64=R3JlYXRzd29yZDpWb2lkZm9yZ2VkR3JlYXRzd29yZA==");
        // Thirty frames give the per-frame update time to notice the selection before the aura
        // child and material are checked.
        Client.Frames(30);
        Assert.NotNull(weapon.transform.Find("Grimoire.Zalsavio.GeometryAura"));
        Assert.StartsWith("ZalsavioAura_", weapon.GetComponent<Renderer>().sharedMaterial.name);

        // Empty unlocked and selected lists must remove the aura child and put back the weapon's
        // own material.
        Client.Server("[ZALSAVIO:WEAPON_COSMETICS]|Unlocked64=;Selected64=");
        Client.Frames(30);
        Assert.Equal(0, weapon.transform.childCount);
        Assert.Equal("Item_Model_Weapon_GreatSword_T08_Mat", weapon.GetComponent<Renderer>().sharedMaterial.name);
    }

    [Fact]
    public void RemoteLoadoutShowsAnAuraWithin65UnitsOnlyUntilCleared()
    {
        CommandService.TryGetLocal(out var em, out _);
        CommandService.TryGetWorld(out var world);
        // The hybrid model system is created when missing; its _EntityToGameObject map links each
        // remote character entity to its model root.
        var models = world.GetExistingSystemManaged<HybridModelSystem>() ?? world.CreateSystemManaged<HybridModelSystem>();
        // Remote makes a user with the given Steam id, a player character linked to that user at
        // x, and a model at the same spot, registers the model, and then sends that player's
        // selection and position.
        GameObject Remote(ulong steam, float x)
        {
            var user = em.CreateEntity();
            em.AddComponentData(user, new User { PlatformId = steam });
            var other = em.CreateEntity();
            em.AddComponentData(other, new PlayerCharacter { UserEntity = user });
            em.AddComponentData(other, new LocalToWorld { Position = new float3(x, 0f, 0f) });
            var weapon = Model("HYB_VampireFemale", new Vector3(x, 0f, 0f), "Item_Model_Weapon_Spear_T08");
            models._EntityToGameObject[other] = weapon.transform.root.gameObject;
            Client.Server($"[ZALSAVIO:WEAPON_COSMETIC_REMOTE]|Steam={steam};Selected64=U3BlYXI6Vm9pZGZvcmdlZFNwZWFy",
                $"[ZALSAVIO:WEAPON_COSMETIC_REMOTE_POSITION]|Steam={steam};Class=Spear;X={x};Y=0;Z=0");
            return weapon;
        }
        // 20 units lies inside the 65-unit range and 100 lies outside it, so only the near model
        // should get an aura.
        var near = Remote(76561198000000003, 20f);
        var far = Remote(76561198000000004, 100f);

        Client.Frames(130);
        Assert.NotNull(near.transform.Find("Grimoire.Zalsavio.RemoteWeaponAura"));
        Assert.Equal(0, far.transform.childCount);

        // Clearing by Steam id must remove only this player's aura, after another 130 frames.
        Client.Server("[ZALSAVIO:WEAPON_COSMETIC_REMOTE_CLEAR]|Steam=76561198000000003");
        Client.Frames(130);
        Assert.Equal(0, near.transform.childCount);
    }

    [Fact]
    public void ACertificationEntryAppliesToItsOwnClassWithinRangeOnly()
    {
        // Swordfish must not be taken for Sword, and Sword's own 0.05 lies outside the accepted
        // range, so Sword stays UNTESTED. Mace's 0.02 is accepted and fully confirmed.
        Plugin.WeaponAuraCertifications.Value = "Swordfish=0.02;Sword=0.05;Mace=0.02";
        Assert.Equal(AuraCertificationState.UNTESTED, WeaponAuraProfile.For("Sword").Certification);
        var mace = WeaponAuraProfile.For("Mace");
        Assert.Equal((0.02f, AuraCertificationState.FULLY_CONFIRMED), (mace.Expansion, mace.Certification));
    }
}
