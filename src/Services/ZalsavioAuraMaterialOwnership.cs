/*
 * Tracks the aura copies of native materials, keyed by renderer and slot and each tagged with an
 * owner object. Create clones a native material, registers its instance ID and gives it a
 * recognisable name. Release destroys every copy an owner holds. RestoreOwnedSlots puts native
 * materials back wherever a renderer still shows one of the given aura copies. Trustworthy rejects
 * any material array that already contains an aura copy, so a copy is never taken as a native
 * source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Grimoire.Services;

internal static class ZalsavioAuraMaterialOwnership
{
    private sealed class Slot { internal object Owner; internal Material Aura; }
    private static readonly Dictionary<(int Renderer,int Slot),Slot>Slots=new();
    private static readonly HashSet<int>AuraIds=new();
    private static readonly HashSet<(int,int)>Reported=new();
    /// <summary>
    /// Compares by instance ID. Two nulls are equal, and one null against a material is not.
    /// </summary>
    internal static bool Same(Material a,Material b)=>a==null?b==null:b!=null&&a.GetInstanceID()==b.GetInstanceID();
    /// <summary>
    /// Matches a registered ID or the name prefix, so a prefixed copy still counts after its ID has
    /// been removed.
    /// </summary>
    internal static bool IsAura(Material candidate)=>candidate!=null&&(AuraIds.Contains(candidate.GetInstanceID())||candidate.name.StartsWith("ZalsavioAura_",StringComparison.Ordinal));
    /// <summary>
    /// Stops at the first aura material found. Reported makes the warning appear only once per
    /// renderer and material pair.
    /// </summary>
    internal static bool Trustworthy(Material[] source,int renderer)
    {foreach(var item in source)if(IsAura(item)){if(Reported.Add((renderer,item.GetInstanceID())))Plugin.LogSource.LogWarning($"[WeaponAura] SkippedAuraMaterialAsNative rendererId={renderer} materialId={item.GetInstanceID()}; wait for fresh native equipment.");return false;}return true;}
    internal static Material Create(object owner,int renderer,int index,Material native)
    {
        if(IsAura(native))throw new InvalidOperationException("Aura material cannot be a native source.");
        var key=(renderer,index);
        // A second creation for the same key throws before any material is cloned, so the existing
        // slot is left untouched.
        if(Slots.ContainsKey(key))throw new InvalidOperationException($"DuplicateAuraMaterialCreation rendererId={renderer} slot={index}; existing material retained.");
        // The slot is registered before cloning so the catch can clean it up. Release(owner)
        // removes every slot of that owner, not only this one.
        var slot=new Slot{Owner=owner};Slots.Add(key,slot);
        try{
            var aura=new Material(native);slot.Aura=aura;AuraIds.Add(aura.GetInstanceID());aura.name=$"ZalsavioAura_{native.name}_{renderer}_{index}";
            if(Plugin.WeaponAuraDiagnostics.Value)Plugin.LogSource.LogInfo($"[WeaponAura] AuraMaterialCreated rendererId={renderer} slot={index} materialId={aura.GetInstanceID()} AuraMaterialsCreatedForBinding=1");
            return aura;
        }catch{Release(owner);throw;}
    }
    internal static void Release(object owner)
    {
        foreach(var item in Slots.Where(x=>x.Value.Owner==owner).ToArray())
        {var aura=item.Value.Aura;if(aura!=null){AuraIds.Remove(aura.GetInstanceID());UnityEngine.Object.Destroy(aura);}Slots.Remove(item.Key);}
    }
    internal static void RestoreOwnedSlots(Renderer renderer,Material[] native,Material[] aura)
    {
        if(renderer==null)return;Material[] materials=renderer.sharedMaterials;bool changed=false;
        // Only indices present in all three arrays are visited.
        for(int i=0;i<materials.Length&&i<native.Length&&i<aura.Length;i++)
            if(aura[i]!=null&&Same(materials[i],aura[i])&&!IsAura(native[i])){materials[i]=native[i];changed=true;}
        // Writes the array back only when something changed.
        if(changed)renderer.sharedMaterials=materials;
    }
}
