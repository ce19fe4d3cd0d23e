/*
 * Turns configuration into the colours and emission strength of the aura surface and paints them
 * onto materials. Unusable config values fall back to built-in defaults. Adjust, Preset and
 * NextBodyColor change the config and then refresh the materials of both aura services.
 */
using UnityEngine;

namespace Grimoire.Services;

internal static class ZalsavioAuraSurfaceTuning
{
    internal static bool SurfaceOnly=>true;
    /// <summary>
    /// A non-finite value gives 8, and anything else is clamped to 4–12, so 20 becomes 12.
    /// </summary>
    internal static float Intensity=>!float.IsFinite(Plugin.WeaponAuraEmissionIntensity.Value)?8f:Mathf.Clamp(Plugin.WeaponAuraEmissionIntensity.Value,4f,12f);
    internal static Color VoidColor=>ParseColor(Plugin.WeaponAuraVoidColor.Value,new Color(.175f,.0225f,.5625f,1));
    internal static Color BodyColor=>ParseColor(Plugin.WeaponAuraBodyColor.Value,new Color(.12f,.02f,.38f,1));
    private static Color ParseColor(string value,Color fallback)
    {
        // The value must be exactly three comma-separated parts, "r,g,b"; any other count returns
        // the fallback.
        var c=value.Split(',');if(c.Length!=3)return fallback;
        if(!(float.TryParse(c[0],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out float r)&&
             float.TryParse(c[1],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out float g)&&
             float.TryParse(c[2],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out float b)))return fallback;
        if(!(float.IsFinite(r)&&float.IsFinite(g)&&float.IsFinite(b)))return fallback;
        // Each channel is clamped to 0–1 and alpha is forced to 1, so "1.5,0.2,-1" gives (1, 0.2,
        // 0, 1).
        return new Color(Mathf.Clamp01(r),Mathf.Clamp01(g),Mathf.Clamp01(b),1f);
    }
    /// <summary>
    /// The HDR colour is the void colour scaled by intensity, with alpha reset afterwards. The
    /// default colour at intensity 8 gives (1.4, 0.18, 4.5, 1).
    /// </summary>
    internal static Color Emission{get{var c=VoidColor*Intensity;c.a=1;return c;}}
    internal static string Status=>$"A_ONLY • Body={BodyColor} • EmissionColor={VoidColor} • Intensity={Intensity:0} • HDR={Emission}";
    internal static void Apply(Material material)
    {
        // Emission is always set, while the base colour is set only if the shader has that
        // property.
        material.SetColor("_EmissiveColor",Emission);
        if(material.HasProperty("_BaseColor"))material.SetColor("_BaseColor",BodyColor);
    }
    internal static void Adjust(float delta)
    {Plugin.WeaponAuraEmissionIntensity.Value=Mathf.Clamp(Intensity+delta,4,12);Refresh();}
    internal static void Preset(string preset)
    {
        string color;float intensity;
        // Unknown preset names get the default colour. Every preset uses intensity 8.
        switch(preset){case "DEEP":(color,intensity)=("0.14,0.02,0.55",8f);break;case "BRIGHT":(color,intensity)=("0.22,0.03,0.65",8f);break;default:(color,intensity)=("0.175,0.0225,0.5625",8f);break;}
        Plugin.WeaponAuraVoidColor.Value=color;Plugin.WeaponAuraEmissionIntensity.Value=intensity;Refresh();
    }
    private static void Refresh()
    {ZalsavioWeaponAuraService.RefreshSurfaceTuning();ZalsavioRemoteWeaponAuraService.RefreshSurfaceTuning();Plugin.LogSource.LogInfo($"[WeaponAura Surface Tuning] {Status}; existing material instances updated; masks unchanged.");}
    /// <summary>
    /// Starts at 0, so the first call selects index 1 and the cycle runs 1, 2, 0.
    /// </summary>
    private static int _bodyPreset;
    internal static void NextBodyColor()
    {var colors=new[]{"0.12,0.02,0.38","0.16,0.025,0.45","0.12,0.02,0.35"};_bodyPreset=(_bodyPreset+1)%colors.Length;Plugin.WeaponAuraBodyColor.Value=colors[_bodyPreset];Refresh();}
}
