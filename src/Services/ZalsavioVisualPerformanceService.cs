/*
 * Times named actions with Stopwatch ticks and the current thread's allocation delta, and adds the
 * results to per-name counters in one shared dictionary. ReportIfDue logs averages and maxima at
 * most once per 60 unscaled seconds, then empties the counters. Reset also makes the next report
 * due at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Grimoire.Services
{
    /// <summary>Tracks which required Zalsavio visual responsibility consumes frame or allocation budget.</summary>
    internal static class ZalsavioVisualPerformanceService
    {
        private sealed class Counter { internal long Calls,Samples,Ticks,MaxTicks,Bytes; }
        private static readonly Dictionary<string,Counter> Counters=new();
        private static float _nextReport; private static bool _hadVisuals;
        private static long Allocated(){ try{ return GC.GetAllocatedBytesForCurrentThread(); }catch{ return 0; } }
        internal static void Measure(string name,Action action,int sampleEvery=1)
        {
            if(!Counters.TryGetValue(name,out var counter)) Counters[name]=counter=new Counter(); counter.Calls++;
            // With sampleEvery 4, only calls 4, 8, 12 and so on are timed; the rest run unmeasured
            // but still count in Calls.
            if(sampleEvery>1&&counter.Calls%sampleEvery!=0) {action();return;}
            var ticks=Stopwatch.GetTimestamp(); var bytes=Allocated();
            // The finally block records the sample even if the action throws, and Math.Max keeps
            // the byte delta from going negative.
            try{action();}finally{var elapsed=Stopwatch.GetTimestamp()-ticks; counter.Samples++;counter.Ticks+=elapsed;counter.MaxTicks=Math.Max(counter.MaxTicks,elapsed);counter.Bytes+=Math.Max(0L,Allocated()-bytes);}
        }
        internal static void ReportIfDue(bool active,int tracked,int nearbyMaterialized,int nearby)
        {
            var now=UnityEngine.Time.unscaledTime; _hadVisuals|=active; if(now<_nextReport) return; _nextReport=now+60f;
            // Logs only if visuals were active at any point in this window or one of these stages
            // was measured.
            if(_hadVisuals||Counters.ContainsKey("titles")||Counters.ContainsKey("weapon aura local")||Counters.ContainsKey("weapon aura remote"))
            foreach(var pair in Counters){var count=pair.Value; if(count.Samples==0) continue; var ms=1000d/Stopwatch.Frequency; Plugin.LogSource.LogInfo($"GRIMOIRE_VISUAL_PERF Stage={pair.Key} Calls={count.Calls} Samples={count.Samples} AvgMs={count.Ticks*ms/count.Samples:F3} MaxMs={count.MaxTicks*ms:F3} AvgAllocBytes={count.Bytes/count.Samples} Tracked={tracked} NearbyMaterialized={nearbyMaterialized} Nearby={nearby}");}
            // Counters are cleared even when nothing was logged, so each report covers only its
            // own window.
            Counters.Clear(); _hadVisuals=false;
        }
        internal static void Reset(){Counters.Clear();_nextReport=0f;_hadVisuals=false;}
    }
}
