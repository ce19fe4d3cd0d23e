/*
 * Tracks perk aura ownership from the server's reply to ".perkaura status". Refresh clears the
 * table and sends the command. HandleLine then parses the first matching reply that arrives within
 * eight seconds and raises Changed.
 */
using System.Text.RegularExpressions;
namespace Grimoire.Services;internal static class AuraShopStateService{internal static event Action? Changed;internal static bool Available;internal static readonly Dictionary<string,(bool Owned,bool Active,int Level)> Auras=new(StringComparer.OrdinalIgnoreCase);static bool _pending;static float _deadline;internal static void Reset(){Auras.Clear();Available=_pending=false;_deadline=0;}internal static void Refresh(){Auras.Clear();Available=false;if(!CommandService.Ready)return;_pending=true;_deadline=UnityEngine.Time.unscaledTime+8;CommandService.Send(".perkaura status");Changed?.Invoke();}
/// <summary>
/// Only the "level" and "ink" rows are stored, and a level with no digits parses as 0. A line that
/// arrives after the deadline ends the wait without being parsed.
/// </summary>
internal static bool HandleLine(string raw){if(!_pending||UnityEngine.Time.unscaledTime>_deadline){_pending=false;return false;}var text=Regex.Replace(raw??"","<[^>]*>","").Trim();if(!text.StartsWith("=== Perk Aura Shop ===",StringComparison.OrdinalIgnoreCase))return false;foreach(var line in text.Split('\n').Skip(1)){var p=line.Trim().Split('|',StringSplitOptions.TrimEntries);if(p.Length<5||(p[0]!="level"&&p[0]!="ink"))continue;int.TryParse(Regex.Match(p[4],@"\d+").Value,out int level);Auras[p[0]]=(p[2].Equals("Owned",StringComparison.OrdinalIgnoreCase),p[3].Equals("On",StringComparison.OrdinalIgnoreCase),level);}Available=true;_pending=false;Changed?.Invoke();return true;}
}
