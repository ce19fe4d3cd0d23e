/*
 * Each Tick scans the world's scrolling combat text entities and skips any it has already seen,
 * tracked by an index/version key. It counts damage numbers on non-player targets whose source is
 * the local character or an entity in its owner chain, adding each value to the current Fight
 * under a source name. That name comes from the hit's source object, a shared minion bucket, the
 * source entity's prefab, or the newest remembered cast; the cast fallback marks the damage as
 * estimated. A fight moves to Last 30 seconds after its final hit. While an abyss run id is set,
 * rounded damage is summed and reported every two seconds, and Revision rises on every visible
 * change.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Text; using System.Text.RegularExpressions;
using Unity.Collections; using Unity.Entities; using ProjectM; using Stunlock.Core;
using Grimoire.Core;

namespace Grimoire.Services;

// Observes ScrollingCombatText damage events dealt by the local character and
// its minions and keeps a current and a last fight meter. No abilities are
// cast and no combat components are mutated.
static class DamageMeterService
{
    internal sealed class Fight
    {
        internal double Started, LastHit;
        internal double Damage;
        internal int Hits, Crits;
        /// <summary>
        /// Uses LastHit once set, else now, and never returns less than one second, so Dps cannot
        /// divide by zero; Started 10 and LastHit 10.4 give 1, not 0.4.
        /// </summary>
        internal double Duration(double now) => Math.Max(1, (LastHit > 0 ? LastHit : now) - Started);
        internal double Dps(double now) => Damage / Duration(now);
        /// <summary>
        /// Keyed by resolved display name, so different GUIDs that resolve to the same name share
        /// one line.
        /// </summary>
        internal readonly Dictionary<string, SourceLine> Sources = new(StringComparer.Ordinal);
    }
    internal sealed class SourceLine
    {
        /// <summary>
        /// EstimatedDamage is the part of Damage that was attributed by guessing from a recent
        /// cast, not from the hit's own source object.
        /// </summary>
        internal double Damage, EstimatedDamage;
        internal int Hits;
    }
    internal sealed record PartyMember(string Name, double Damage, double Dps);
    private sealed class RecentCast
    {
        internal int Guid;
        internal double LastSeen;
    }

    internal static Fight Current { get; private set; }
    internal static Fight Last { get; private set; }
    internal static IReadOnlyList<PartyMember> Party => _party;
    internal static double PartyDps { get; private set; }
    internal static string RunId { get; private set; } = "";
    /// <summary>
    /// Increments on every change to any exposed value; readers compare it to detect updates.
    /// </summary>
    internal static int Revision { get; private set; }

    private static EntityQuery _query, _castQuery;
    private static World _queryWorld;
    private static readonly List<PartyMember> _party = new();
    /// <summary>
    /// Both map a packed index/version key to the time it was first seen; Tick prunes entries older
    /// than 20 seconds.
    /// </summary>
    private static readonly Dictionary<long, double> _seen = new(), _seenCasts = new();
    /// <summary>
    /// Ordered oldest to newest and capped at 12 by RememberCast.
    /// </summary>
    private static readonly List<RecentCast> _casts = new();
    private static bool _castEventsAvailable;
    private static double _nextPrune, _nextReport;
    private static long _runDamage;
    private const int CritType = 71612833;
    private const double FightTimeoutSeconds = 30;
    /// <summary>
    /// Count ignores any message whose type hash is not in this set.
    /// </summary>
    private static readonly HashSet<int> DamageTypes = new() { 1185773513, 781573820, -403787477, CritType };

    /// <summary>
    /// Also drops the cached queries and world, so the next Tick rebuilds the queries and starts
    /// with empty dedup state.
    /// </summary>
    internal static void Reset()
    {
        Last = Current = null;
        _party.Clear(); PartyDps = 0;
        RunId = ""; _runDamage = 0;
        _seen.Clear(); _seenCasts.Clear(); _casts.Clear();
        _queryWorld = null;
        _query = _castQuery = default;
        _nextPrune = _nextReport = 0;
        Revision++;
    }

    /// <summary>
    /// Keeps the run, the party and the dedup keys, so messages already counted are not counted
    /// again after clearing.
    /// </summary>
    internal static void ClearFight()
    {
        Last = Current = null;
        _casts.Clear();
        Revision++;
    }

    /// <summary>
    /// An inactive state or blank id ends the run; with no run active this does nothing and leaves
    /// Revision alone. The same id again is ignored so run damage keeps accumulating, while a new
    /// id zeroes the total and sets _nextReport to 0 to force an immediate report.
    /// </summary>
    internal static void OnAbyssState(string id, bool active)
    {
        if (!active || string.IsNullOrWhiteSpace(id))
        {
            if (RunId.Length == 0) return;
            RunId = ""; _runDamage = 0; _party.Clear(); PartyDps = 0; Revision++;
            return;
        }
        if (RunId == id) return;
        RunId = id; _runDamage = 0; _party.Clear(); PartyDps = 0; _nextReport = 0; Revision++;
    }

    /// <summary>
    /// Applies only to the active run id. The payload is Base64 of UTF-8 rows "name|damage|dps"; a
    /// row "X|1200.5|-3" becomes member X with 1200.5 damage and 0 dps. Rows without exactly three
    /// fields or with unparsable numbers are skipped, and invalid Base64 leaves the party empty.
    /// </summary>
    internal static void ReceiveParty(string id, double partyDps, string encoded)
    {
        if (RunId.Length == 0 || RunId != id) return;
        _party.Clear();
        try
        {
            var raw = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            foreach (var row in raw.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var c = row.Split('|');
                if (c.Length == 3 && double.TryParse(c[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var dmg)
                    && double.TryParse(c[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var dps))
                    _party.Add(new PartyMember(c[0], Math.Max(0, dmg), Math.Max(0, dps)));
            }
        }
        catch { _party.Clear(); }
        // Set even when decoding failed.
        PartyDps = Math.Max(0, partyDps);
        Revision++;
    }

    /// <summary>
    /// Records the character's active cast group at call time; every exception is swallowed.
    /// </summary>
    internal static void ObserveLocalCast()
    {
        try
        {
            if (!CommandService.TryGetLocal(out var em, out var character)
                || !em.HasComponent<EntityAbilityInput>(character)) return;
            var group = em.GetComponentData<EntityAbilityInput>(character).ActiveCastGroup;
            RememberCast(em, group, Entity.Null, UnityEngine.Time.realtimeSinceStartupAsDouble);
        }
        catch { }
    }

    internal static void Tick()
    {
        var now = UnityEngine.Time.realtimeSinceStartupAsDouble;
        // Checked before looking up the local character, so a fight still closes when none is
        // available.
        if (Current != null && now - Current.LastHit > FightTimeoutSeconds) { Last = Current; Current = null; Revision++; }
        if (!CommandService.TryGetLocal(out var em, out var character) || !CommandService.TryGetWorld(out var world)) return;
        // Entity keys and queries belong to one world, so a world change rebuilds the queries and
        // clears dedup and cast state. If the cast-started query cannot be created, only the
        // active cast group is used.
        if (!ReferenceEquals(_queryWorld, world))
        {
            _query = em.CreateEntityQuery(ComponentType.ReadOnly<ScrollingCombatTextMessage>());
            try
            {
                _castQuery = em.CreateEntityQuery(ComponentType.ReadOnly<AbilityCastStartedEvent>());
                _castEventsAvailable = true;
            }
            catch { _castEventsAvailable = false; }
            _queryWorld = world; _seen.Clear(); _seenCasts.Clear(); _casts.Clear();
        }
        // Casts are captured before damage so a hit in the same frame can be attributed to a cast
        // that started in it.
        CaptureCasts(em, character, now);
        var entities = _query.ToEntityArray(Allocator.Temp);
        try
        {
            foreach (var e in entities)
            {
                // Index fills the high 32 bits and Version the low 32; the uint cast stops sign
                // extension from overwriting the index bits, and a reused index with a new version
                // counts as a new message.
                long key = ((long)e.Index << 32) | (uint)e.Version;
                // Marked seen before counting, so a message whose Count throws is not retried.
                if (_seen.ContainsKey(key)) continue; _seen[key] = now;
                try { Count(em.GetComponentData<ScrollingCombatTextMessage>(e), em, character, world, now); } catch { }
            }
        }
        finally { entities.Dispose(); }
        // Runs every 5 seconds; casts unseen for 4 seconds go, which is beyond the 2-second window
        // ResolveAbility uses.
        if (now >= _nextPrune)
        {
            _nextPrune = now + 5;
            foreach (var k in _seen.Where(x => now - x.Value > 20).Select(x => x.Key).ToArray()) _seen.Remove(k);
            foreach (var k in _seenCasts.Where(x => now - x.Value > 20).Select(x => x.Key).ToArray()) _seenCasts.Remove(k);
            _casts.RemoveAll(x => now - x.LastSeen > 4);
        }
        if (RunId.Length > 0 && now >= _nextReport)
        {
            _nextReport = now + 2;
            CommandService.Send($".abyss dpsreport {RunId} {_runDamage}");
        }
    }

    /// <summary>
    /// Counts only positive finite values of listed types on combat targets. Hits from the
    /// character itself are named by ResolveAbility. Owned sources use the minion bucket, else the
    /// hit's source object, else the source's prefab, else ResolveAbility. Anything else is
    /// dropped.
    /// </summary>
    private static void Count(ScrollingCombatTextMessage number, EntityManager em, Entity character, World world, double now)
    {
        if (number.Value <= 0 || !float.IsFinite(number.Value) || !DamageTypes.Contains(number.Type.GuidHash)) return;
        var target = number.Target.GetSyncedEntityOrNull();
        if (!IsCombatTarget(em, target, world)) return;
        var source = number.Source.GetSyncedEntityOrNull();
        string name;
        bool estimated = false;
        if (source == character)
            name = ResolveAbility(world, number.SourceObjectType, now, out estimated);
        else if (OwnedBy(em, source, character))
        {
            if (IsMinionSource(em, source, character)) name = "Familiars / minions";
            else if (number.SourceObjectType.GuidHash != 0) name = AbilityName(world, number.SourceObjectType);
            else name = source != Entity.Null && em.Exists(source) && em.HasComponent<PrefabGUID>(source)
                && em.GetComponentData<PrefabGUID>(source).GuidHash != 0
                ? AbilityName(world, em.GetComponentData<PrefabGUID>(source))
                : ResolveAbility(world, number.SourceObjectType, now, out estimated);
        }
        else return;
        // The first counted hit after a timeout or clear starts a new fight.
        Current ??= new Fight { Started = now };
        Current.LastHit = now;
        Current.Damage += number.Value; Current.Hits++;
        if (number.Type.GuidHash == CritType) Current.Crits++;
        if (!Current.Sources.TryGetValue(name, out var line)) Current.Sources[name] = line = new SourceLine();
        line.Damage += number.Value; line.Hits++;
        if (estimated) line.EstimatedDamage += number.Value;
        // Each hit is rounded before adding, and the total is capped at 10^18 so the long cannot
        // overflow.
        if (RunId.Length > 0) _runDamage = Math.Min(1_000_000_000_000_000, _runDamage + (long)Math.Round(number.Value));
        Revision++;
    }

    /// <summary>
    /// Follows at most 8 owner links; the HashSet stops on a cycle. The loop's step reads
    /// EntityOwner only after the body has confirmed the link has it, and a link without it ends
    /// the walk as false.
    /// </summary>
    private static bool OwnedBy(EntityManager em, Entity source, Entity character)
    {
        var seen = new HashSet<Entity>();
        for (int i = 0; i < 8 && source != Entity.Null && em.Exists(source) && seen.Add(source); i++, source = em.GetComponentData<EntityOwner>(source).Owner)
        {
            if (source == character) return true;
            if (em.HasComponent<Follower>(source) && em.GetComponentData<Follower>(source).Followed._Value == character) return true;
            if (!em.HasComponent<EntityOwner>(source)) return false;
        }
        return false;
    }

    // Walk the owner chain (bounded, cycle-safe). True only when a link is a
    // known minion/pet entity (a Minion component or a Follower whose followed
    // entity is the local character). Called after OwnedBy confirms the source
    // is our own, so "Follower → character" here means a minion, not an
    // unrelated follower chain.
    private static bool IsMinionSource(EntityManager em, Entity source, Entity character)
    {
        var seen = new HashSet<Entity>();
        for (int i = 0; i < 8 && source != Entity.Null && em.Exists(source) && seen.Add(source); i++, source = em.GetComponentData<EntityOwner>(source).Owner)
        {
            if (em.HasComponent<Minion>(source)) return true;
            if (em.HasComponent<Follower>(source) && em.GetComponentData<Follower>(source).Followed._Value == character) return true;
            if (!em.HasComponent<EntityOwner>(source)) return false;
        }
        return false;
    }

    // Remembers the local character's active cast group and, when the event
    // type is available, the ability groups of its cast-started events.
    private static void CaptureCasts(EntityManager em, Entity character, double now)
    {
        if (em.HasComponent<EntityAbilityInput>(character))
            RememberCast(em, em.GetComponentData<EntityAbilityInput>(character).ActiveCastGroup, Entity.Null, now);
        if (!_castEventsAvailable) return;
        try
        {
            var events = _castQuery.ToEntityArray(Allocator.Temp);
            try
            {
                foreach (var e in events)
                {
                    long key = ((long)e.Index << 32) | (uint)e.Version;
                    if (!_seenCasts.TryAdd(key, now)) continue;
                    var castEvent = em.GetComponentData<AbilityCastStartedEvent>(e);
                    if (castEvent.Character == character) RememberCast(em, castEvent.AbilityGroup, castEvent.Ability, now);
                }
            }
            finally { events.Dispose(); }
        }
        catch { _castEventsAvailable = false; }
    }

    /// <summary>
    /// When the group is missing, falls back to the group in the ability's AbilityState. The GUID
    /// comes from AbilityGroupState, else PrefabGUID, and is skipped when zero. The same GUID as
    /// the newest entry within 0.4 seconds only refreshes that entry, so per-frame polling of one
    /// group keeps a single entry; past 12 entries the oldest is dropped.
    /// </summary>
    private static void RememberCast(EntityManager em, Entity group, Entity ability, double now)
    {
        if ((group == Entity.Null || !em.Exists(group)) && ability != Entity.Null && em.Exists(ability)
            && em.HasComponent<AbilityState>(ability))
            group = em.GetComponentData<AbilityState>(ability).GroupEntity.GetSyncedEntityOrNull();
        if (group == Entity.Null || !em.Exists(group)) return;
        int guid = em.HasComponent<AbilityGroupState>(group)
            ? em.GetComponentData<AbilityGroupState>(group).GroupId.GuidHash
            : em.HasComponent<PrefabGUID>(group) ? em.GetComponentData<PrefabGUID>(group).GuidHash : 0;
        if (guid == 0) return;
        var last = _casts.LastOrDefault();
        if (last != null && last.Guid == guid && now - last.LastSeen < 0.4) { last.LastSeen = now; return; }
        _casts.Add(new RecentCast { Guid = guid, LastSeen = now });
        if (_casts.Count > 12) _casts.RemoveAt(0);
    }

    /// <summary>
    /// A hit that carries its own source object is named directly and not estimated; otherwise the
    /// newest cast seen within 2 seconds is used and marked estimated.
    /// </summary>
    private static string ResolveAbility(World world, PrefabGUID sourceObject, double now, out bool estimated)
    {
        estimated = false;
        if (sourceObject.GuidHash != 0) return AbilityName(world, sourceObject);
        var cast = _casts.LastOrDefault(x => now - x.LastSeen <= 2);
        if (cast == null) return "Unattributed damage";
        estimated = true;
        return AbilityName(world, new PrefabGUID(cast.Guid));
    }

    /// <summary>
    /// Players and entities without PrefabGUID are never targets. When the prefab name resolves,
    /// only names starting "CHAR_" or containing "Dummy" qualify; if the lookup throws or yields an
    /// empty name or "None", having Health decides.
    /// </summary>
    private static bool IsCombatTarget(EntityManager em, Entity target, World world)
    {
        if (target == Entity.Null || !em.Exists(target) || em.HasComponent<PlayerCharacter>(target)
            || !em.HasComponent<PrefabGUID>(target)) return false;
        try
        {
            var prefabName = world.GetExistingSystemManaged<PrefabCollectionSystem>()
                ._PrefabLookupMap.GetName(em.GetComponentData<PrefabGUID>(target)).ToString();
            if (prefabName.Length > 0 && prefabName != "None")
                return prefabName.StartsWith("CHAR_", StringComparison.OrdinalIgnoreCase)
                    || prefabName.Contains("Dummy", StringComparison.OrdinalIgnoreCase);
        }
        catch { }
        return em.HasComponent<Health>(target);
    }
    /// <summary>
    /// The catalog name wins unless it starts with "Source #". Otherwise the prefab name is split
    /// on underscores and its last three parts are joined with spaces, so "A_B_C_D" becomes "B C
    /// D". If that also fails, the raw hash is shown.
    /// </summary>
    private static string AbilityName(World world, PrefabGUID guid)
    {
        var pretty = DamageAbilityCatalog.Pretty(guid);
        if (!pretty.StartsWith("Source #", StringComparison.Ordinal)) return pretty;
        try
        {
            var n = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap.GetName(guid).ToString();
            if (n.Length > 0 && n != "None")
            {
                var parts = n.Split('_', StringSplitOptions.RemoveEmptyEntries);
                return string.Join(' ', parts.TakeLast(Math.Min(3, parts.Length)));
            }
        }
        catch { }
        return $"Ability {guid.GuidHash}";
    }
}
