// CommandService.cs - sends chat commands from the client world the same way typed chat does.
//
// An event entity is created in the client world with:
//     FromCharacter { User entity, Character entity }
//     NetworkEventType { EventId = chat message event, IsAdminEvent = false, IsDebugEvent = false }
//     SendNetworkEventTag
//     ChatMessageEvent { MessageText, MessageType=Local, ReceiverEntity }
// Only a fixed set of command prefixes is allowed through.
using System;
using System.Collections.Generic;
using System.Linq;
using Grimoire.Models;
using Grimoire.Utilities;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Grimoire.Services
{
    /// <summary>
    /// Holds the bound client world, local user and local character, and uses them to read
    /// equipment, shapeshift state and positions, and to send filtered chat commands. Every query
    /// first checks Ready, which needs a created world and both bound entities still present; Bind
    /// sets the binding and Reset clears it. Send validates text against a fixed prefix set before
    /// building the event entity. Refresh, RefreshManual and SnapshotReceived share a timestamp and
    /// an unanswered-request counter that throttle one status command. RemotePlayers merges
    /// entities in the world with per-player records from the cosmetic state to list nearby remote
    /// players whose aura class is active.
    /// </summary>
    static class CommandService
    {
        static World _world;
        static Entity _localUser = Entity.Null;
        static Entity _localCharacter = Entity.Null;
        /// <summary>
        /// Starting at -100 lets the first Refresh or RefreshManual pass the interval check at
        /// once, because unscaledTime minus -100 is at least 100 seconds.
        /// </summary>
        static float _lastRefreshTime = -100f;
        /// <summary>
        /// Counts status requests sent since the last snapshot; Refresh stops at 3, RefreshManual
        /// sets it to 1 and SnapshotReceived sets it to 0.
        /// </summary>
        static int _unansweredRefreshes;

        /// <summary>
        /// Every TryGetEquippedWeapon call writes this and LastWeaponItemName, including calls for
        /// remote characters from RemotePlayers, so they reflect the last character checked rather
        /// than always the local one.
        /// </summary>
        internal static int LastWeaponPrefabGuid { get; private set; }
        internal static string LastWeaponItemName { get; private set; } = "none";
        /// <summary>
        /// Written only at the end of a RemotePlayers scan that passes the Ready and local-position
        /// checks.
        /// </summary>
        internal static string RemoteScanStatus { get; private set; } = "not scanned";

        static readonly NetworkEventType NetType = new NetworkEventType
        {
            IsAdminEvent = false,
            EventId = NetworkEvents.EventId_ChatMessageEvent,
            IsDebugEvent = false
        };

        /// <summary>
        /// The Exists checks turn this false once a bound entity is destroyed, even if Bind is
        /// never called again.
        /// </summary>
        internal static bool Ready => _world is { IsCreated: true } &&
                               _localUser != Entity.Null &&
                               _localCharacter != Entity.Null &&
                               _world.EntityManager.Exists(_localUser) &&
                               _world.EntityManager.Exists(_localCharacter);

        internal static bool TryGetLocal(out EntityManager entityManager, out Entity character)
        {
            // The outputs are cleared first so callers get default values whenever false is
            // returned.
            entityManager = default;
            character = Entity.Null;
            if (!Ready)
            {
                return false;
            }

            entityManager = _world.EntityManager;
            character = _localCharacter;
            return true;
        }

        internal static bool TryGetWorld(out World world)
        {
            // The world is handed out even when false is returned, and this check does not need
            // the bound user or character, unlike Ready.
            world = _world;
            return _world is { IsCreated: true };
        }

        internal static bool IsInAlternateForm(Entity character)
        {
            if (!Ready || character == Entity.Null)
            {
                return false;
            }

            var entityManager = _world.EntityManager;
            // Returns false for characters without a Shapeshift component rather than throwing.
            return entityManager.Exists(character) &&
                   entityManager.HasComponent<Shapeshift>(character) &&
                   entityManager.GetComponentData<Shapeshift>(character).IsShapeshifted._Value;
        }

        internal static void Bind(World world, Entity user, Entity character)
        {
            // Nothing is validated here; Ready checks the binding each time it is used.
            _world = world;
            _localUser = user;
            _localCharacter = character;
        }

        internal static bool TryGetEquippedWeapon(out string weaponClass, out Entity weapon)
        {
            weaponClass = "";
            weapon = Entity.Null;
            if (!Ready)
            {
                return false;
            }

            return TryGetEquippedWeapon(_localCharacter, out weaponClass, out weapon);
        }

        internal static bool TryGetEquippedWeapon(Entity character, out string weaponClass, out Entity weapon)
        {
            weaponClass = "";
            weapon = Entity.Null;
            if (!Ready)
            {
                return false;
            }

            var entityManager = _world.EntityManager;
            if (character == Entity.Null || !entityManager.Exists(character) ||
                !entityManager.HasComponent<Equipment>(character))
            {
                return false;
            }

            // An empty weapon slot, a destroyed slot entity or one without a PrefabGUID all fall
            // through to the unarmed branch below.
            weapon = entityManager.GetComponentData<Equipment>(character).WeaponSlot.SlotEntity._Entity;
            if (weapon == Entity.Null || !entityManager.Exists(weapon) ||
                !entityManager.HasComponent<PrefabGUID>(weapon))
            {
                // No weapon equipped: the character itself stands in for the weapon.
                weapon = character;
                weaponClass = "Unarmed";
                LastWeaponItemName = "Unarmed";
                LastWeaponPrefabGuid = 0;
                return true;
            }

            try
            {
                // The hash is recorded before the name lookup, so it stays updated even if the
                // lookup throws and false is returned.
                var guid = entityManager.GetComponentData<PrefabGUID>(weapon);
                LastWeaponPrefabGuid = guid.GuidHash;
                var lookup = _world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;
                var item = lookup.GetName(guid).ToString();
                LastWeaponItemName = item;
                if (item.Contains("Unarmed", StringComparison.OrdinalIgnoreCase))
                {
                    weaponClass = "Unarmed";
                    return true;
                }

                // FirstOrDefault keeps array order, so longer names must come before the shorter
                // names they contain: "GreatSword" precedes "Sword" and "Daggers" precedes
                // "Dagger", which stops a name containing "GreatSword" from being classed as
                // "Sword".
                string[] known =
                {
                    "FishingPole", "GreatSword", "TwinBlades", "Longbow", "Crossbow", "Pistols",
                    "Slashers", "Daggers", "Dagger", "Claws", "Claw", "Reaper", "Spear", "Whip",
                    "Axes", "Axe", "Mace", "Sword"
                };
                var match = known.FirstOrDefault(x => item.Contains(x, StringComparison.OrdinalIgnoreCase));
                if (match is null)
                {
                    // Here LastWeaponItemName already holds the unknown name while no class is
                    // reported.
                    return false;
                }

                // Normalises the matched fragment to one spelling per class, for example "Dagger"
                // and "Daggers" both give "Daggers" and "GreatSword" gives "Greatsword"; other
                // matches pass through unchanged.
                weaponClass = match switch
                {
                    "GreatSword" => "Greatsword",
                    "TwinBlades" => "Twinblade",
                    "Slashers" => "Slashers",
                    "Daggers" or "Dagger" => "Daggers",
                    "Claws" or "Claw" => "Claws",
                    "Axes" or "Axe" => "Axes",
                    _ => match
                };
                return true;
            }
            catch
            {
                // Any failure in the lookup or name conversion is reported as no class, with no
                // exception raised to the caller.
                return false;
            }
        }

        /// <summary>
        /// Uses two passes: first over player character entities in the world, then over cosmetic
        /// records that no entity matched, using each record's own stored position.
        /// </summary>
        internal static IReadOnlyList<(ulong SteamId, Entity Character, Entity Weapon, string WeaponClass, Vector3 PlayerPoint, Vector3 WeaponPoint)> RemotePlayers()
        {
            var result = new List<(ulong, Entity, Entity, string, Vector3, Vector3)>();
            if (!Ready)
            {
                return result;
            }

            var entityManager = _world.EntityManager;
            var cosmetics = ZalsavioStateService.State;
            var mapped = new HashSet<ulong>();
            // Maps each nonzero CharacterNetwork value to a platform id; GroupBy keeps
            // ToDictionary from throwing on duplicate keys, and the first record in each group
            // wins.
            var characterSteam = cosmetics.RemoteWeaponCosmetics.Values
                .Where(x => x.CharacterNetwork != 0)
                .GroupBy(x => x.CharacterNetwork)
                .ToDictionary(x => x.Key, x => x.First().SteamId);
            // Without a local position no distance check is possible, so an empty list is
            // returned.
            if (!TryGetEntityPosition(_localCharacter, out var localPosition))
            {
                return result;
            }

            var query = entityManager.CreateEntityQuery(ComponentType.ReadOnly<PlayerCharacter>());
            // The Temp array and the query are both released in the finally block, even if a
            // component read throws.
            var characters = query.ToEntityArray(Allocator.Temp);
            int clientCharacters = 0;
            int networkMatches = 0;
            try
            {
                foreach (var character in characters)
                {
                    // Skips the local character and any entity without a world transform, because
                    // distance and position need LocalToWorld.
                    if (character == _localCharacter ||
                        !entityManager.Exists(character) ||
                        !entityManager.HasComponent<Unity.Transforms.LocalToWorld>(character))
                    {
                        continue;
                    }

                    clientCharacters++;
                    ulong steamId = 0;
                    // The NetworkId hash, cast to uint, is the key matched against
                    // CharacterNetwork; 0 means there is no NetworkId and skips the lookup.
                    var characterNetwork = entityManager.HasComponent<NetworkId>(character)
                        ? (uint)entityManager.GetComponentData<NetworkId>(character).GetHashCode()
                        : 0u;
                    if (characterNetwork != 0)
                    {
                        characterSteam.TryGetValue(characterNetwork, out steamId);
                    }

                    if (steamId != 0)
                    {
                        networkMatches++;
                    }

                    // Falls back to the owning User's PlatformId when the network-hash lookup gave
                    // no id.
                    if (steamId == 0)
                    {
                        var user = entityManager.GetComponentData<PlayerCharacter>(character).UserEntity;
                        if (user != Entity.Null && entityManager.Exists(user) && entityManager.HasComponent<ProjectM.Network.User>(user))
                        {
                            steamId = entityManager.GetComponentData<ProjectM.Network.User>(user).PlatformId;
                        }
                    }

                    // Only players with a cosmetic record that has at least one selection are
                    // kept, and the local player's own id is excluded.
                    if (steamId == 0 || steamId == cosmetics.LocalSteamId ||
                        !cosmetics.RemoteWeaponCosmetics.TryGetValue(steamId, out var remote) ||
                        remote.Selected.Count == 0)
                    {
                        continue;
                    }

                    var position = entityManager.GetComponentData<Unity.Transforms.LocalToWorld>(character).Position;
                    var characterPosition = new Vector3(position.x, position.y, position.z);
                    // 4225 is 65 squared, so characters more than 65 units away are skipped
                    // without taking a square root.
                    if ((characterPosition - localPosition).sqrMagnitude > 4225f)
                    {
                        continue;
                    }

                    // The time since the record's position was last updated is passed in, and an
                    // empty result means no aura should show, so the player is skipped.
                    var activeClass = RemoteAuraClassResolver.ActiveClass(
                        remote.AuraInactive,
                        remote.EquippedClass,
                        Time.unscaledTime - remote.PositionUpdatedAt);
                    if (activeClass.Length == 0)
                    {
                        continue;
                    }

                    Entity weapon = Entity.Null;
                    var hasWeapon = TryGetEquippedWeapon(character, out var currentClass, out var currentWeapon);
                    // The weapon entity is used only when the character's current class matches
                    // the active class, ignoring case; otherwise Weapon stays Entity.Null.
                    if (hasWeapon && currentClass.Equals(activeClass, StringComparison.OrdinalIgnoreCase))
                    {
                        weapon = currentWeapon;
                    }

                    var weaponPosition = characterPosition;
                    if (weapon != Entity.Null && entityManager.HasComponent<Unity.Transforms.LocalToWorld>(weapon))
                    {
                        var p = entityManager.GetComponentData<Unity.Transforms.LocalToWorld>(weapon).Position;
                        var candidate = new Vector3(p.x, p.y, p.z);
                        // A weapon transform 5 or more units from the character is ignored and the
                        // character position is used instead.
                        if (Vector3.Distance(candidate, characterPosition) < 5f)
                        {
                            weaponPosition = candidate;
                        }
                    }

                    result.Add((steamId, character, weapon, activeClass, characterPosition, weaponPosition));
                    // Marks this id as resolved so the second pass does not add the same player
                    // again.
                    mapped.Add(steamId);
                }
            }
            finally
            {
                characters.Dispose();
                query.Dispose();
            }

            int positionMatches = 0;
            // Adds players that are within range by stored position but not found as entities,
            // with Entity.Null for both character and weapon.
            foreach (var remote in cosmetics.RemoteWeaponCosmetics.Values)
            {
                var activeClass = RemoteAuraClassResolver.ActiveClass(
                    remote.AuraInactive,
                    remote.EquippedClass,
                    Time.unscaledTime - remote.PositionUpdatedAt);
                if (remote.SteamId == cosmetics.LocalSteamId ||
                    mapped.Contains(remote.SteamId) ||
                    remote.Selected.Count == 0 ||
                    activeClass.Length == 0 ||
                    (remote.Position - localPosition).sqrMagnitude > 4225f)
                {
                    continue;
                }

                result.Add((remote.SteamId, Entity.Null, Entity.Null, activeClass, remote.Position, remote.Position));
                positionMatches++;
            }

            RemoteScanStatus = $"clientCharacters={clientCharacters} networkMatches={networkMatches} positionMatches={positionMatches}";
            return result;
        }

        /// <summary>
        /// Converts the entity's LocalToWorld position into a Vector3 and returns false when not
        /// Ready or when the entity is null, missing or has no transform.
        /// </summary>
        internal static bool TryGetEntityPosition(Entity entity, out Vector3 position)
        {
            position = default;
            if (!Ready)
            {
                return false;
            }

            var entityManager = _world.EntityManager;
            if (entity == Entity.Null || !entityManager.Exists(entity) ||
                !entityManager.HasComponent<Unity.Transforms.LocalToWorld>(entity))
            {
                return false;
            }

            var value = entityManager.GetComponentData<Unity.Transforms.LocalToWorld>(entity).Position;
            position = new Vector3(value.x, value.y, value.z);
            return true;
        }

        /// <summary>
        /// Restores the startup values, including the -100 timestamp, so a later Bind and Refresh
        /// start fresh.
        /// </summary>
        internal static void Reset()
        {
            _world = null;
            _localUser = Entity.Null;
            _localCharacter = Entity.Null;
            _lastRefreshTime = -100f;
            _unansweredRefreshes = 0;
        }

        internal static void Send(string text)
        {
            if (!Ready || string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            // Trimming comes before the prefix and length checks, so leading or trailing
            // whitespace neither blocks nor counts toward them.
            text = text.Trim();
            var allowed = text.StartsWith(".relic", StringComparison.OrdinalIgnoreCase) ||
                          text.StartsWith(".perk ", StringComparison.OrdinalIgnoreCase) ||
                          text.StartsWith(".perkaura ", StringComparison.OrdinalIgnoreCase) ||
                          text.StartsWith(".zalsavio clienthello", StringComparison.OrdinalIgnoreCase) ||
                          text.StartsWith(".zalsavio ", StringComparison.OrdinalIgnoreCase) ||
                          text.StartsWith(".abyss ", StringComparison.OrdinalIgnoreCase) ||
                          text.StartsWith(".artifact ", StringComparison.OrdinalIgnoreCase);
            // Text must fit on one line and in 240 characters after trimming; a 241-character
            // command is dropped with no error.
            if (!allowed || text.Contains('\n') || text.Contains('\r') || text.Length > 240)
            {
                return;
            }

            var em = _world.EntityManager;
            // The four component types match those filled below; SendNetworkEventTag gets no data
            // and acts only as a marker on the entity.
            var types = new ComponentType[4]
            {
                ComponentType.ReadOnly(Il2CppInterop.Runtime.Il2CppType.Of<FromCharacter>()),
                ComponentType.ReadOnly(Il2CppInterop.Runtime.Il2CppType.Of<NetworkEventType>()),
                ComponentType.ReadOnly(Il2CppInterop.Runtime.Il2CppType.Of<SendNetworkEventTag>()),
                ComponentType.ReadOnly(Il2CppInterop.Runtime.Il2CppType.Of<ChatMessageEvent>()),
            };
            var message = new ChatMessageEvent
            {
                MessageText = text,
                MessageType = ChatMessageType.Local,
                ReceiverEntity = _localUser.Read<NetworkId>(em)
            };
            // The entity is created only after every check has passed, so rejected text leaves no
            // event entity behind.
            var eventEntity = em.CreateEntity(types);
            em.SetComponentData(eventEntity, new FromCharacter { Character = _localCharacter, User = _localUser });
            em.SetComponentData(eventEntity, NetType);
            em.SetComponentData(eventEntity, message);
        }

        // Periodic state request, at most once every 10 seconds. After three
        // unanswered requests it stops until a snapshot resets the counter.
        internal static void Refresh()
        {
            if (!Ready || _unansweredRefreshes >= 3 || Time.unscaledTime - _lastRefreshTime < 10f)
            {
                return;
            }

            _lastRefreshTime = Time.unscaledTime;
            // The counter rises before sending, so three Refresh calls with no SnapshotReceived in
            // between block any further periodic requests.
            _unansweredRefreshes++;
            Send(".relic ui 36");
        }

        internal static void RefreshManual()
        {
            // The manual path ignores the unanswered counter and needs only 1.25 seconds since the
            // last request of either kind.
            if (!Ready || Time.unscaledTime - _lastRefreshTime < 1.25f)
            {
                return;
            }

            _lastRefreshTime = Time.unscaledTime;
            // Setting 1 instead of 0 leaves room for two more periodic requests: a manual request
            // puts the counter at 1, and two timed Refresh calls bring it to 3, after which
            // Refresh stops.
            _unansweredRefreshes = 1;
            Send(".relic ui 36");
        }

        internal static void SnapshotReceived()
        {
            // Zeroing the counter re-enables Refresh; the 10-second interval from _lastRefreshTime
            // still applies.
            _unansweredRefreshes = 0;
        }
    }
}
