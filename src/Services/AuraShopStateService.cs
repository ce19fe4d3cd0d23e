/*
 * Keeps per-aura shop state from one chat reply. Refresh sends the status command and opens an
 * eight-second window. HandleLine fills Auras from the first reply that starts with the shop
 * header, then sets Available and notifies listeners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
namespace Grimoire.Services
{
/// <summary>
/// Status of the perk aura shop, read from the .perkaura status reply.
/// </summary>
internal static class AuraShopStateService
{
    internal static readonly Dictionary<string,(bool Owned,bool Active,int Level)> Auras=
        new(StringComparer.OrdinalIgnoreCase);
    internal static bool Available;
    internal static event Action? Changed;
    static bool _pending;
    static float _deadline;

    internal static void Reset(){Auras.Clear();Available=false;_pending=false;_deadline=0f;}

    internal static void Refresh()
    {
        Auras.Clear();Available=false;
        // Auras is already cleared here, so when commands cannot be sent the state stays empty and
        // no Changed event is raised.
        if(!CommandService.Ready)return;
        _pending=true;_deadline=Time.unscaledTime+8f;
        CommandService.Send(".perkaura status");
        Changed?.Invoke();
    }

    internal static bool HandleLine(string raw)
    {
        if(!_pending||Time.unscaledTime>_deadline){_pending=false;return false;}
        string clean=Regex.Replace(raw??"","<[^>]*>","").Trim();
        if(!clean.StartsWith("=== Perk Aura Shop ===",StringComparison.OrdinalIgnoreCase))return false;

        foreach(string line in clean.Split('\n').Skip(1))
        {
            string[] f=line.Trim().Split('|',StringSplitOptions.TrimEntries);
            if(f.Length<5||(f[0]!="level"&&f[0]!="ink"))continue;
            // For a row "level | x | Owned | On | Lv 3", the digit 3 becomes Level; a field with
            // no digits leaves Level at 0.
            int.TryParse(Regex.Match(f[4],@"\d+").Value,out int level);
            Auras[f[0]]=(f[2].Equals("Owned",StringComparison.OrdinalIgnoreCase),
                         f[3].Equals("On",StringComparison.OrdinalIgnoreCase),level);
        }
        Available=true;_pending=false;Changed?.Invoke();
        return true;
    }
}
}
