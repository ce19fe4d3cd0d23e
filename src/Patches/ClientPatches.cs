/*
 * Harmony patches on client systems that keep Grimoire's services in step with the game loop. The
 * ability prefix skips AbilityInputSystem and clears the local entity's cast input while the
 * pointer is over a UI panel or a text field has focus, then for a short grace period afterwards.
 * The bootstrap and data postfixes tick the UI, and the data postfix binds CommandService to the
 * local user and character. The chat prefix sends system chat lines to the state services and
 * destroys the events they handle. Teardown resets every service when the bootstrap system is
 * destroyed.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Grimoire.Services;
using HarmonyLib;
using ProjectM;
using ProjectM.Network;
using ProjectM.UI;
using Unity.Entities;
using UnityEngine;

namespace Grimoire.Patches;

[HarmonyPatch]
internal static class ClientPatches
{
    /// <summary>
    /// Whether the previous update blocked abilities; a change from true to false starts the grace
    /// window.
    /// </summary>
    private static bool _abilityWasBlocked;
    /// <summary>
    /// Realtime at which blocking ended, or 0 when no grace window is running.
    /// </summary>
    private static double _abilityUnblockAt;

    [HarmonyPatch(typeof(AbilityInputSystem), "OnUpdate")]
    [HarmonyPrefix]
    private static bool AbilityInputPrefix()
    {
        var blockAbilities = Plugin.IsPointerOverUiPanel || Plugin.IsZalsavioTextInputFocused;
        var suppressInput = blockAbilities;
        var now = Time.realtimeSinceStartupAsDouble;
        if (blockAbilities)
        {
            // While blocked, the window is cleared so that it starts again from the moment
            // blocking ends.
            _abilityUnblockAt = 0;
        }
        else
        {
            if (_abilityWasBlocked)
            {
                _abilityUnblockAt = now;
            }

            if (_abilityUnblockAt > 0)
            {
                var elapsed = now - _abilityUnblockAt;
                // Input is suppressed for 0.15 seconds after unblocking, and for up to 0.75
                // seconds while the left mouse button stays held. For example, at 0.2 seconds with
                // the button released the window ends. At 0.5 seconds with it held, suppression
                // continues. At 0.8 seconds the window ends even if the button is held.
                if (elapsed < 0.15 || (Input.GetMouseButton(0) && elapsed < 0.75))
                {
                    suppressInput = true;
                }
                else
                {
                    _abilityUnblockAt = 0;
                }
            }
        }

        _abilityWasBlocked = blockAbilities;
        if (!suppressInput)
        {
            return true;
        }

        try
        {
            // Besides skipping the system, the component is rewritten to request an interrupt and
            // clear the pending cast input and any queued or preparing cast group.
            if (CommandService.TryGetLocal(out var entityManager, out var entity) &&
                entityManager.Exists(entity) &&
                entityManager.HasComponent<EntityAbilityInput>(entity))
            {
                var input = entityManager.GetComponentData<EntityAbilityInput>(entity);
                input.Interrupt = true;
                input.CastInput = ButtonInputAction.None;
                input.QueuedCastGroup = Entity.Null;
                input.PrepareCastGroup = Entity.Null;
                entityManager.SetComponentData(entity, input);
            }
        }
        catch
        {
        }

        // The original system is skipped even when clearing the component threw.
        return false;
    }

    [HarmonyPatch(typeof(ClientBootstrapSystem), "OnUpdate")]
    [HarmonyPostfix]
    private static void BootstrapPostfix()
    {
        // DataPostfix also calls TickUi, so the UI is ticked from both systems' updates.
        Plugin.TickUi();
    }

    [HarmonyPatch(typeof(CommonClientDataSystem), "OnUpdate")]
    [HarmonyPostfix]
    private static void DataPostfix(CommonClientDataSystem __instance)
    {
        Plugin.TickUi();
        try
        {
            // Once CommandService reports Ready, this returns before any query is built.
            if (__instance.World == null || !__instance.World.IsCreated ||
                CommandService.Ready)
            {
                return;
            }

            Entity userEntity = Entity.Null;
            Entity characterEntity = Entity.Null;
            var userQuery = __instance.EntityManager.CreateEntityQuery(
                ComponentType.ReadOnly<LocalUser>());
            // The Temp array and the query are disposed in finally even if indexing throws, and
            // only the first local user is kept.
            var users = userQuery.ToEntityArray(Unity.Collections.Allocator.Temp);
            try
            {
                if (users.Length > 0)
                {
                    userEntity = users[0];
                }
            }
            finally
            {
                users.Dispose();
                userQuery.Dispose();
            }

            var characterQuery = __instance.EntityManager.CreateEntityQuery(
                ComponentType.ReadOnly<LocalCharacter>());
            var characters = characterQuery.ToEntityArray(
                Unity.Collections.Allocator.Temp);
            try
            {
                if (characters.Length > 0)
                {
                    characterEntity = characters[0];
                }
            }
            finally
            {
                characters.Dispose();
                characterQuery.Dispose();
            }

            // Bind runs only when both entities were found, so it is tried again on later updates
            // until both exist.
            if (userEntity != Entity.Null && characterEntity != Entity.Null)
            {
                CommandService.Bind(
                    __instance.World,
                    userEntity,
                    characterEntity);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Key of the last logged dispatch failure; a repeating exception is logged once until a
    /// different one occurs.
    /// </summary>
    private static string _lastChatDispatchError = "";

    [HarmonyPatch(typeof(ClientChatSystem), "OnUpdate")]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.HigherThanNormal)]
    private static void ChatPrefix(ClientChatSystem __instance)
    {
        if (__instance.World == null || !__instance.World.IsCreated)
        {
            return;
        }

        Unity.Collections.NativeArray<Entity> events;
        try
        {
            var query = __instance.EntityManager.CreateEntityQuery(
                ComponentType.ReadOnly<ChatMessageServerEvent>());
            try
            {
                // If the query fails, the method returns before the try whose finally disposes
                // events, so an unassigned array is never disposed.
                events = query.ToEntityArray(Unity.Collections.Allocator.Temp);
            }
            finally
            {
                query.Dispose();
            }
        }
        catch
        {
            return;
        }

        try
        {
            foreach (var entity in events)
            {
            try
            {
                // An entity can be gone or lack the component by the time it is visited, so each
                // one is checked again.
                if (!__instance.EntityManager.Exists(entity) ||
                    !__instance.EntityManager.HasComponent<ChatMessageServerEvent>(entity))
                {
                    continue;
                }

                var chatEvent = __instance.EntityManager.GetComponentData<ChatMessageServerEvent>(entity);
                // Only system messages are read; player chat passes through untouched.
                if (chatEvent.MessageType != ServerChatMessageType.System)
                {
                    continue;
                }

                var text = chatEvent.MessageText.Value;
                // The services short-circuit in order: once one returns true, the later ones never
                // see the line.
                var handled = RelicStateService.HandleLine(text);
                handled = handled || PerkShopStateService.HandleLine(text);
                handled = handled || AuraShopStateService.HandleLine(text);
                // Both Zalsavio services read the same line, and it counts as handled regardless
                // of what they do.
                if (!handled && text.StartsWith("[ZALSAVIO:", StringComparison.OrdinalIgnoreCase))
                {
                    ZalsavioStateService.HandleLine(text);
                    ZalsavioVisualService.HandleLine(text);
                    handled = true;
                }

                // Unhandled lines are left for ClientChatSystem to process.
                if (handled && __instance.EntityManager.Exists(entity))
                {
                    __instance.EntityManager.DestroyEntity(entity);
                }
            }
            catch (Exception ex)
            {
                // Failures are caught per entity, so one bad message does not stop the rest of the
                // batch.
                var key = ex.GetType().Name + ":" + ex.Message;
                if (key != _lastChatDispatchError)
                {
                    _lastChatDispatchError = key;
                    Plugin.LogSource.LogWarning(
                        $"Grimoire chat message skipped: {ex}");
                }
            }
            }
        }
        finally
        {
            // The array is released even if the loop itself throws.
            events.Dispose();
        }
    }

    [HarmonyPatch(typeof(ClientBootstrapSystem), "OnDestroy")]
    [HarmonyPrefix]
    private static void Teardown()
    {
        // Clears the state held by each service so it does not carry over once the bootstrap
        // system is destroyed.
        ZalsavioRemoteWeaponAuraService.Clear();
        ZalsavioWeaponAuraService.Shutdown();
        ZalsavioMaskAlphaService.Shutdown();
        ZalsavioVisualService.Reset();
        ZalsavioMapIconService.Shutdown();
        ZalsavioStateService.Reset();
        PerkShopStateService.Reset();
        AuraShopStateService.Reset();
        CommandService.Reset();
        RelicStateService.Reset();
        NameplateTitleService.Reset();
    }
}
