/*
 * While focused, each Tick disables every enabled input action that IsAllowed rejects and records
 * it in Suspended. Release re-enables everything recorded and clears the set. Tick also re-enables
 * any suspended action that IsAllowed now accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;

namespace Grimoire.Services;

// The menu is a native screen, so native keyboard controls are suspended.
// Movement remains untouched; every other keyboard input belongs to Grimoire.
internal static class ZalsavioKeyboardCaptureService
{
    /// <summary>
    /// Only actions this class disabled are stored, so Release restores exactly those.
    /// </summary>
    private static readonly HashSet<InputAction> Suspended = new();

    internal static bool Active { get; private set; }

    internal static void Tick(bool focused)
    {
        // Losing focus restores all suspended actions at once.
        if (!focused)
        {
            Release();
            return;
        }
        Active = true;
        try
        {
            // ToArray snapshots the matches because Suspended is changed inside the loop.
            foreach (var action in Suspended.Where(IsAllowed).ToArray())
            {
                action.Enable();
                Suspended.Remove(action);
            }
            foreach (var action in InputSystem.ListEnabledActions())
            {
                if (IsAllowed(action) || Suspended.Contains(action)) continue;
                action.Disable();
                Suspended.Add(action);
            }
        }
        catch (Exception ex)
        {
            // An exception ends the rest of this pass; the next focused Tick scans again from the
            // start.
            Plugin.LogSource.LogDebug($"Zalsavio keyboard capture skipped an input action: {ex.Message}");
        }
    }

    internal static void Release()
    {
        // Nothing to undo, so repeated calls while unfocused cost nothing.
        if (!Active && Suspended.Count == 0) return;
        foreach (var action in Suspended.ToArray())
        {
            try { action.Enable(); } catch { }
        }
        Suspended.Clear();
        Active = false;
    }

    /// <summary>
    /// An action is allowed if it looks movement-related by name or map, or has no keyboard
    /// binding. For example, "Attack" bound to &lt;Keyboard&gt;/space is suspended, while "MoveUp"
    /// passes by name even with keyboard bindings.
    /// </summary>
    private static bool IsAllowed(InputAction action)
    {
        var name = action.name ?? "";
        var mapName = action.actionMap?.name ?? "";
        if (name.Equals("Move", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("Move", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Movement", StringComparison.OrdinalIgnoreCase) ||
            mapName.Contains("Movement", StringComparison.OrdinalIgnoreCase))
            return true;

        foreach (var binding in action.bindings)
        {
            var path = binding.effectivePath ?? binding.path ?? "";
            if (path.Contains("<Keyboard>", StringComparison.OrdinalIgnoreCase)) return false;
        }
        return true;
    }
}
