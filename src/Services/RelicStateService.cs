using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Grimoire.Models;

namespace Grimoire.Services;

/// <summary>
/// The plug-in's side of the Reliquary server. The server answers `.relic ui 36` with a state
/// frame and `.relic codex &lt;id&gt; &lt;page&gt;` with a codex page, and sends notices, action
/// replies and errors, all as system chat lines of the form "[RELIC:KIND]|Key=Value;Key=Value".
/// Values under keys ending in "64" are Base64 UTF-8 text, lists are comma-separated, flags are
/// 0/1 and numbers use the invariant culture. A chat line holds at most 509 bytes, so a frame
/// spreads its values over several lines.
///
/// Frame kinds, in order:
/// - BEGIN: starts a frame and drops any unfinished one. Protocol, Sequence, the player values
///   (PlayerName64, ServerVersion, IsAdmin, Capabilities, Essence, RequiemShards,
///   OverchargeThreshold, Slots, SelectedTitle64, SelectedTheme64, LoadoutSwitchCost,
///   LoadoutSwitchCooldown, HuntStatus64, TrialStatus64, PathShardCost, PathEssenceCost,
///   RespecShardCost, RespecEssenceCost, EvolutionMasteryRequired, AspectRespecShardCost,
///   HuntEssenceRewards, TierTwoShardChance, TierThreeShardReward, TierFourEssenceReward,
///   HuntCooldownHours, TrialCompletionCooldownHours, TrialRetryCooldownMinutes,
///   TrialBaseEssenceReward, TrialSwiftEssenceBonus, TrialFlawlessEssenceBonus,
///   TrialTrueDevotionEssenceBonus, MasteryVbloodXpBreakpoint, MasteryVbloodXpBelowBreakpoint,
///   MasteryVbloodXpAtBreakpoint, MasteryMatchingVbloodXpBelowBreakpoint,
///   MasteryMatchingVbloodXpAtBreakpoint, CombinedBuildStats64) and the expected counts Relics,
///   ActiveSets, ActiveSynergies, SynergyCatalog, Archetypes, LegendaryResonances, Titles, Themes,
///   ShopOffers, OnlineTitles and Loadouts.
/// - PLAYER: more player values of the open frame.
/// - RELIC: Id plus the relic's values, named as the RelicUiState members they fill (RelicName64,
///   BossName64, Description64, Tier 0-3, Copies, Equipped, Mastery, Energy, Evolution64, Tags,
///   Affix, AffixRarity, AffixDescription64, AffixValue, the path names and descriptions as
///   ...64, AspectStat, ExcludedImprintStatIds, cooldowns in seconds, SecondaryCooldownLabel64,
///   ProcProgress, ProcRequired, ProcProgressLabel64...). Lines with the same Id add to one relic.
/// - SET Name64; SYNERGY Name64, Resonance, EvolvedRelics, Description64, RelicA, RelicB;
///   CATALOG Name64, ResonanceName64, Description64, RelicA, RelicB, Enabled; ARCHETYPE Name64,
///   Count, Active; LEGENDARY DiscoveryState, Active, RelicA, RelicB, RelicAEvolved, RelicBEvolved,
///   RelicAEquipped, RelicBEquipped, Name64, Hint64, Effect64; TITLE Title64, Category, Rarity;
///   THEME Name64; OFFER Id, Name64, Category, Cost, Description64, RequiresRelic, DailyLimit,
///   WeeklyLimit, DailyUsed, WeeklyUsed, Eligible, Reason64; ONLINE_TITLE Player64, Title64,
///   Category, Rarity; LOADOUT Name64, RelicIds. One line per entry.
/// - END: when every count matches, sets State to a new PlayerUiState built from the frame, with
///   the counts in its Expected* members; otherwise drops the frame and State stays as it was.
///
/// Other kinds: CODEX Id, Page 0-3, Part, Text64 (part 1 replaces the page, later parts add to
/// it); NOTICE Major, RelicName64, Message64; ACTION Severity, Message64; ERROR Message64.
/// </summary>
internal static class RelicStateService
{
    internal static event Action? Changed;
    internal static event Action<RelicNoticeUiState>? NoticeReceived;
    /// <summary>
    /// Message and severity ("SUCCESS", ...) of the server's reply to an action.
    /// </summary>
    internal static event Action<string, string>? ActionMessageReceived;
    /// <summary>
    /// Replaced by each complete frame and by Reset, so readers fetch it anew rather than keep it.
    /// </summary>
    internal static PlayerUiState State { get; private set; } = new();
    internal static string? LastError { get; private set; }

    /// <summary>
    /// Player values of the open frame; null while no frame is open, so rows outside a frame are
    /// dropped.
    /// </summary>
    private static Dictionary<string, string>? _frame;
    private static readonly Dictionary<string, Dictionary<string, string>> FrameRelics =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly List<(string Kind, Dictionary<string, string> Values)> FrameRows = new();
    /// <summary>
    /// The one-line row kinds of a frame and the BEGIN key that announces how many come.
    /// </summary>
    private static readonly (string Kind, string Count)[] RowCounts =
    {
        ("SET", "ActiveSets"), ("SYNERGY", "ActiveSynergies"), ("CATALOG", "SynergyCatalog"),
        ("ARCHETYPE", "Archetypes"), ("LEGENDARY", "LegendaryResonances"), ("TITLE", "Titles"),
        ("THEME", "Themes"), ("OFFER", "ShopOffers"), ("ONLINE_TITLE", "OnlineTitles"),
        ("LOADOUT", "Loadouts")
    };

    /// <summary>
    /// Returns false only for lines without the "[RELIC:" prefix or without a closing ']', so they
    /// pass on to the next service. Every other line is consumed, unknown kinds included.
    /// </summary>
    internal static bool HandleLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line) ||
            !line.StartsWith("[RELIC:", StringComparison.OrdinalIgnoreCase))
            return false;
        var close = line.IndexOf(']');
        if (close < 0)
            return false;
        // 7 is the length of "[RELIC:".
        var kind = line.Substring(7, close - 7).ToUpperInvariant();
        var values = Parse(line[(close + 1)..].TrimStart('|'));
        switch (kind)
        {
            case "BEGIN":
                _frame = values;
                FrameRelics.Clear();
                FrameRows.Clear();
                break;
            case "PLAYER":
                if (_frame != null)
                    Merge(_frame, values);
                break;
            case "RELIC":
            {
                var id = Get(values, "Id");
                if (_frame == null || string.IsNullOrWhiteSpace(id))
                    break;
                if (FrameRelics.TryGetValue(id, out var relic))
                    Merge(relic, values);
                else
                    FrameRelics[id] = values;
                break;
            }
            case "END":
            {
                if (_frame == null)
                    break;
                var frame = _frame;
                _frame = null;
                var complete = GetInt(frame, "Relics") == FrameRelics.Count &&
                    RowCounts.All(x => Rows(x.Kind).Count() == GetInt(frame, x.Count));
                if (complete)
                {
                    Apply(frame);
                }
                else
                {
                    // Lost or extra lines leave a count short or over: the frame is dropped whole
                    // and State stays as it was until a later frame arrives complete.
                    Plugin.LogSource.LogWarning(
                        $"[Relic Protocol RX] Snapshot rejected as incomplete. Sequence={Get(frame, "Sequence")} Relics={FrameRelics.Count}/{GetInt(frame, "Relics")} " +
                        string.Join(" ", RowCounts.Select(x => $"{x.Count}={Rows(x.Kind).Count()}/{GetInt(frame, x.Count)}")));
                }
                FrameRelics.Clear();
                FrameRows.Clear();
                if (!complete)
                    break;
                // The counter is cleared before listeners run, so a failing listener cannot stop
                // the automatic refresh.
                CommandService.SnapshotReceived();
                Changed?.Invoke();
                break;
            }
            case "CODEX":
            {
                var page = GetInt(values, "Page", -1);
                if (!State.Relics.TryGetValue(Get(values, "Id"), out var relic) ||
                    page < 0 || page >= relic.CodexPages.Length)
                    break;
                var text = Get(values, "Text64");
                relic.CodexPages[page] = GetInt(values, "Part", 1) > 1
                    ? relic.CodexPages[page] + text
                    : text;
                Changed?.Invoke();
                break;
            }
            case "NOTICE":
                NoticeReceived?.Invoke(new RelicNoticeUiState(
                    Id: 0,
                    Major: GetBool(values, "Major"),
                    Kind: "",
                    RelicName: Get(values, "RelicName64"),
                    Message: Get(values, "Message64"),
                    RelicId: null,
                    CooldownSeconds: 0,
                    ReceivedUtc: DateTime.UtcNow));
                break;
            case "ACTION":
                ActionMessageReceived?.Invoke(
                    Get(values, "Message64"), Get(values, "Severity"));
                break;
            case "ERROR":
                LastError = Get(values, "Message64");
                Changed?.Invoke();
                break;
            default:
                if (_frame != null && RowCounts.Any(x => x.Kind == kind))
                    FrameRows.Add((kind, values));
                break;
        }
        return true;
    }

    /// <summary>
    /// Sets State to a new state built from a complete frame. A value the frame leaves out is the
    /// model's default; the codex pages already received carry over from the old state.
    /// </summary>
    private static void Apply(Dictionary<string, string> p)
    {
        var s = new PlayerUiState
        {
            ExpectedRelics = GetInt(p, "Relics"),
            ExpectedSynergyCatalog = GetInt(p, "SynergyCatalog"),
            ExpectedTitles = GetInt(p, "Titles"),
            ExpectedThemes = GetInt(p, "Themes"),
            ExpectedShopOffers = GetInt(p, "ShopOffers"),
            ExpectedActiveSynergies = GetInt(p, "ActiveSynergies"),
            ExpectedActiveSets = GetInt(p, "ActiveSets"),
            ExpectedArchetypes = GetInt(p, "Archetypes"),
            ExpectedLegendaryResonances = GetInt(p, "LegendaryResonances"),
            ExpectedOnlineTitles = GetInt(p, "OnlineTitles"),
            ExpectedLoadouts = GetInt(p, "Loadouts")
        };
        var now = DateTime.UtcNow;
        s.ProtocolVersion = GetInt(p, "Protocol", s.ProtocolVersion);
        s.Sequence = GetLong(p, "Sequence", s.Sequence);
        s.ReceivedUtc = now;
        s.PlayerName = Get(p, "PlayerName64", s.PlayerName);
        s.ServerVersion = Get(p, "ServerVersion", s.ServerVersion);
        s.IsAdmin = GetBool(p, "IsAdmin", s.IsAdmin);
        s.Capabilities = GetList(p, "Capabilities") ?? s.Capabilities;
        s.Essence = GetInt(p, "Essence", s.Essence);
        s.RequiemShards = GetInt(p, "RequiemShards", s.RequiemShards);
        s.OverchargeThreshold = GetInt(p, "OverchargeThreshold", s.OverchargeThreshold);
        s.Slots = GetInt(p, "Slots", s.Slots);
        s.SelectedTitle = Get(p, "SelectedTitle64", s.SelectedTitle);
        s.SelectedTheme = Get(p, "SelectedTheme64", s.SelectedTheme);
        s.LoadoutSwitchCost = GetInt(p, "LoadoutSwitchCost", s.LoadoutSwitchCost);
        s.LoadoutSwitchCooldown = GetInt(p, "LoadoutSwitchCooldown", s.LoadoutSwitchCooldown);
        s.HuntStatus = Get(p, "HuntStatus64", s.HuntStatus);
        s.TrialStatus = Get(p, "TrialStatus64", s.TrialStatus);
        s.PathShardCost = GetInt(p, "PathShardCost", s.PathShardCost);
        s.PathEssenceCost = GetInt(p, "PathEssenceCost", s.PathEssenceCost);
        s.RespecShardCost = GetInt(p, "RespecShardCost", s.RespecShardCost);
        s.RespecEssenceCost = GetInt(p, "RespecEssenceCost", s.RespecEssenceCost);
        s.EvolutionMasteryRequired = GetInt(p, "EvolutionMasteryRequired", s.EvolutionMasteryRequired);
        s.AspectRespecShardCost = GetInt(p, "AspectRespecShardCost", s.AspectRespecShardCost);
        s.HuntEssenceRewards = GetList(p, "HuntEssenceRewards")?
            .Select(x => int.TryParse(x, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0)
            .ToArray() ?? s.HuntEssenceRewards;
        s.TierTwoShardChance = GetFloat(p, "TierTwoShardChance", s.TierTwoShardChance);
        s.TierThreeShardReward = GetInt(p, "TierThreeShardReward", s.TierThreeShardReward);
        s.TierFourEssenceReward = GetInt(p, "TierFourEssenceReward", s.TierFourEssenceReward);
        s.HuntCooldownHours = GetFloat(p, "HuntCooldownHours", s.HuntCooldownHours);
        s.TrialCompletionCooldownHours = GetFloat(p, "TrialCompletionCooldownHours", s.TrialCompletionCooldownHours);
        s.TrialRetryCooldownMinutes = GetInt(p, "TrialRetryCooldownMinutes", s.TrialRetryCooldownMinutes);
        s.TrialBaseEssenceReward = GetInt(p, "TrialBaseEssenceReward", s.TrialBaseEssenceReward);
        s.TrialSwiftEssenceBonus = GetInt(p, "TrialSwiftEssenceBonus", s.TrialSwiftEssenceBonus);
        s.TrialFlawlessEssenceBonus = GetInt(p, "TrialFlawlessEssenceBonus", s.TrialFlawlessEssenceBonus);
        s.TrialTrueDevotionEssenceBonus = GetInt(p, "TrialTrueDevotionEssenceBonus", s.TrialTrueDevotionEssenceBonus);
        s.MasteryVbloodXpBreakpoint = GetInt(p, "MasteryVbloodXpBreakpoint", s.MasteryVbloodXpBreakpoint);
        s.MasteryVbloodXpBelowBreakpoint = GetInt(p, "MasteryVbloodXpBelowBreakpoint", s.MasteryVbloodXpBelowBreakpoint);
        s.MasteryVbloodXpAtBreakpoint = GetInt(p, "MasteryVbloodXpAtBreakpoint", s.MasteryVbloodXpAtBreakpoint);
        s.MasteryMatchingVbloodXpBelowBreakpoint = GetInt(p, "MasteryMatchingVbloodXpBelowBreakpoint", s.MasteryMatchingVbloodXpBelowBreakpoint);
        s.MasteryMatchingVbloodXpAtBreakpoint = GetInt(p, "MasteryMatchingVbloodXpAtBreakpoint", s.MasteryMatchingVbloodXpAtBreakpoint);
        s.CombinedBuildStats = Get(p, "CombinedBuildStats64", s.CombinedBuildStats);

        var relics = FrameRelics.Values.Select(x => ReadRelic(x, now)).ToArray();
        foreach (var relic in relics)
        {
            // Codex pages come on their own lines, so a relic keeps the pages already received.
            if (State.Relics.TryGetValue(relic.Id, out var old))
                relic.CodexPages = old.CodexPages;
        }
        foreach (var relic in relics)
            s.Relics[relic.Id] = relic;

        s.ActiveSets.AddRange(Rows("SET").Select(v => Get(v, "Name64")));
        s.ActiveSynergies.AddRange(Rows("SYNERGY").Select(v => new SynergyUiState(
            Get(v, "Name64"), GetBool(v, "Resonance"), GetInt(v, "EvolvedRelics"),
            Get(v, "Description64"), Get(v, "RelicA"), Get(v, "RelicB"))));
        s.SynergyCatalog.AddRange(Rows("CATALOG").Select(v => new SynergyCatalogUiState(
            Get(v, "Name64"), Get(v, "ResonanceName64"), Get(v, "Description64"),
            Get(v, "RelicA"), Get(v, "RelicB"), GetBool(v, "Enabled"))));
        s.Archetypes.AddRange(Rows("ARCHETYPE").Select(v => new ArchetypeUiState(
            Get(v, "Name64"), GetInt(v, "Count"), GetBool(v, "Active"))));
        // The known relics are "" rather than null when hidden: the screens call Equals on them.
        s.LegendaryResonances.AddRange(Rows("LEGENDARY").Select(v => new LegendaryResonanceUiState(
            Id: "",
            DiscoveryState: Get(v, "DiscoveryState"),
            Active: GetBool(v, "Active"),
            KnownRelicA: Get(v, "RelicA"),
            KnownRelicB: Get(v, "RelicB"),
            RelicAEvolved: GetBool(v, "RelicAEvolved"),
            RelicBEvolved: GetBool(v, "RelicBEvolved"),
            RelicAEquipped: GetBool(v, "RelicAEquipped"),
            RelicBEquipped: GetBool(v, "RelicBEquipped"),
            Name: Get(v, "Name64"),
            HintText: Get(v, "Hint64"),
            EffectText: Get(v, "Effect64"))));
        var titles = Rows("TITLE").ToArray();
        s.AvailableTitles.AddRange(titles.Select(v => Get(v, "Title64")));
        foreach (var v in titles)
        {
            s.TitleCategories[Get(v, "Title64")] = Get(v, "Category");
            s.TitleRarities[Get(v, "Title64")] = Get(v, "Rarity");
        }
        s.AvailableThemes.AddRange(Rows("THEME").Select(v => Get(v, "Name64")));
        s.ShopOffers.AddRange(Rows("OFFER").Select(v => new ShopOfferUiState(
            Id: Get(v, "Id"),
            Name: Get(v, "Name64"),
            Category: Get(v, "Category"),
            Cost: GetInt(v, "Cost"),
            Description: Get(v, "Description64"),
            RequiresRelic: GetBool(v, "RequiresRelic"),
            DailyLimit: GetInt(v, "DailyLimit"),
            WeeklyLimit: GetInt(v, "WeeklyLimit"),
            Rotating: false,
            DailyUsed: GetInt(v, "DailyUsed"),
            WeeklyUsed: GetInt(v, "WeeklyUsed"),
            Eligible: GetBool(v, "Eligible"),
            EligibilityReason: Get(v, "Reason64"))));
        s.OnlineTitles.AddRange(Rows("ONLINE_TITLE").Select(v => new OnlineTitleUiState(
            Get(v, "Player64"), Get(v, "Title64"), Get(v, "Category"), Get(v, "Rarity"))));
        s.Loadouts.AddRange(Rows("LOADOUT").Select(v => new LoadoutUiState(
            Get(v, "Name64"), GetList(v, "RelicIds") ?? Array.Empty<string>())));
        State = s;
    }

    /// <summary>
    /// A fresh relic, so every value the lines leave out is the model's default. Cooldowns count
    /// from the moment the frame is applied.
    /// </summary>
    private static RelicUiState ReadRelic(Dictionary<string, string> v, DateTime now)
    {
        var r = new RelicUiState { Id = Get(v, "Id"), CooldownReceivedUtc = now };
        r.RelicName = Get(v, "RelicName64", r.RelicName);
        r.BossName = Get(v, "BossName64", r.BossName);
        r.Description = Get(v, "Description64", r.Description);
        r.Tier = GetInt(v, "Tier", r.Tier);
        r.Copies = GetInt(v, "Copies", r.Copies);
        r.EmpoweredCopiesRequired = GetInt(v, "EmpoweredCopiesRequired", r.EmpoweredCopiesRequired);
        r.AscendedCopiesRequired = GetInt(v, "AscendedCopiesRequired", r.AscendedCopiesRequired);
        r.Equipped = GetBool(v, "Equipped", r.Equipped);
        r.Awakened = GetBool(v, "Awakened", r.Awakened);
        r.Corrupted = GetBool(v, "Corrupted", r.Corrupted);
        r.Mastery = GetInt(v, "Mastery", r.Mastery);
        r.MasteryXpIntoLevel = GetInt(v, "MasteryXpIntoLevel", r.MasteryXpIntoLevel);
        r.MasteryXpForNextLevel = GetInt(v, "MasteryXpForNextLevel", r.MasteryXpForNextLevel);
        r.AwakeningMasteryRequired = GetInt(v, "AwakeningMasteryRequired", r.AwakeningMasteryRequired);
        r.ChallengeUnlockMastery = GetInt(v, "ChallengeUnlockMastery", r.ChallengeUnlockMastery);
        r.AwakeningEssenceCost = GetInt(v, "AwakeningEssenceCost", r.AwakeningEssenceCost);
        r.NativeProcMasteryXp = GetInt(v, "NativeProcMasteryXp", r.NativeProcMasteryXp);
        r.TrialMasteryXpReward = GetInt(v, "TrialMasteryXpReward", r.TrialMasteryXpReward);
        r.Challenge = GetInt(v, "Challenge", r.Challenge);
        r.ChallengeRequired = GetInt(v, "ChallengeRequired", r.ChallengeRequired);
        r.MatchingBossKills = GetInt(v, "MatchingBossKills", r.MatchingBossKills);
        r.MatchingBossKillsRequired = GetInt(v, "MatchingBossKillsRequired", r.MatchingBossKillsRequired);
        r.PityEnabled = GetBool(v, "PityEnabled", r.PityEnabled);
        r.PityMisses = GetInt(v, "PityMisses", r.PityMisses);
        r.EffectiveDropChance = GetFloat(v, "EffectiveDropChance", r.EffectiveDropChance);
        r.TrialCooldownSeconds = GetInt(v, "TrialCooldownSeconds", r.TrialCooldownSeconds);
        r.TrialActive = GetBool(v, "TrialActive", r.TrialActive);
        r.MatchingTrialActive = GetBool(v, "MatchingTrialActive", r.MatchingTrialActive);
        r.PaidRespecCredit = GetBool(v, "PaidRespecCredit", r.PaidRespecCredit);
        r.Evolution = Get(v, "Evolution64", r.Evolution);
        r.Tags = GetList(v, "Tags") ?? r.Tags;
        r.Energy = GetInt(v, "Energy", r.Energy);
        r.MajorCooldownSeconds = GetInt(v, "MajorCooldownSeconds", r.MajorCooldownSeconds);
        r.ActiveEffectSeconds = GetInt(v, "ActiveEffectSeconds", r.ActiveEffectSeconds);
        r.ActiveEffectName = Get(v, "ActiveEffectName64", r.ActiveEffectName);
        r.SecondaryCooldownSeconds = GetInt(v, "SecondaryCooldownSeconds", r.SecondaryCooldownSeconds);
        r.SecondaryCooldownLabel = Get(v, "SecondaryCooldownLabel64", r.SecondaryCooldownLabel);
        r.ProcProgress = GetInt(v, "ProcProgress", r.ProcProgress);
        r.ProcRequired = GetInt(v, "ProcRequired", r.ProcRequired);
        r.ProcProgressLabel = Get(v, "ProcProgressLabel64", r.ProcProgressLabel);
        r.Affix = Get(v, "Affix", r.Affix);
        r.AffixRarity = Get(v, "AffixRarity", r.AffixRarity);
        r.AffixDescription = Get(v, "AffixDescription64", r.AffixDescription);
        r.AffixValue = GetFloat(v, "AffixValue", r.AffixValue);
        r.PowerPathName = Get(v, "PowerPathName64", r.PowerPathName);
        r.PowerPathDescription = Get(v, "PowerPathDescription64", r.PowerPathDescription);
        r.DominionPathName = Get(v, "DominionPathName64", r.DominionPathName);
        r.DominionPathDescription = Get(v, "DominionPathDescription64", r.DominionPathDescription);
        r.CorruptionPathDescription = Get(v, "CorruptionPathDescription64", r.CorruptionPathDescription);
        r.HuntCompletions = GetInt(v, "HuntCompletions", r.HuntCompletions);
        r.HighestHuntDifficulty = GetInt(v, "HighestHuntDifficulty", r.HighestHuntDifficulty);
        r.AspectUnlocked = GetBool(v, "AspectUnlocked", r.AspectUnlocked);
        r.AspectStat = Get(v, "AspectStat", r.AspectStat);
        r.ExcludedImprintStatIds = GetList(v, "ExcludedImprintStatIds") ?? r.ExcludedImprintStatIds;
        return r;
    }

    private static IEnumerable<Dictionary<string, string>> Rows(string kind) =>
        FrameRows.Where(x => x.Kind == kind).Select(x => x.Values);

    private static void Merge(Dictionary<string, string> target, Dictionary<string, string> values)
    {
        foreach (var pair in values)
            target[pair.Key] = pair.Value;
    }

    /// <summary>
    /// Only the first '=' splits a part, so Base64 padding stays in the value. The Base64 alphabet
    /// has no ';', so encoded text survives the split. Keys match case-insensitively.
    /// </summary>
    private static Dictionary<string, string> Parse(string payload)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in payload.Split(';'))
        {
            var split = part.IndexOf('=');
            if (split > 0)
                result[part[..split]] = part[(split + 1)..];
        }
        return result;
    }

    /// <summary>
    /// A key ending in "64" is decoded from Base64 UTF-8; text that does not decode comes back as
    /// sent. A missing key gives the fallback.
    /// </summary>
    private static string Get(Dictionary<string, string> d, string k, string fallback = "")
    {
        if (!d.TryGetValue(k, out var value))
            return fallback;
        if (!k.EndsWith("64", StringComparison.Ordinal))
            return value;
        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }
        catch (FormatException)
        {
            return value;
        }
    }

    /// <summary>
    /// A missing key gives null, so the caller keeps what it had; an empty value gives an empty
    /// list.
    /// </summary>
    private static string[]? GetList(Dictionary<string, string> d, string k) =>
        d.TryGetValue(k, out var value)
            ? value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : null;

    /// <summary>
    /// Missing or non-numeric values give the fallback.
    /// </summary>
    private static int GetInt(Dictionary<string, string> d, string k, int fallback = 0) =>
        int.TryParse(Get(d, k), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    private static long GetLong(Dictionary<string, string> d, string k, long fallback = 0) =>
        long.TryParse(Get(d, k), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    private static float GetFloat(Dictionary<string, string> d, string k, float fallback = 0f) =>
        float.TryParse(Get(d, k), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    private static bool GetBool(Dictionary<string, string> d, string k, bool fallback = false) =>
        GetInt(d, k, fallback ? 1 : 0) != 0;

    /// <summary>
    /// Back to the model's defaults, with no frame open and no error; raises Changed once so the
    /// screens stop showing the old server's state.
    /// </summary>
    internal static void Reset()
    {
        State = new PlayerUiState();
        LastError = null;
        _frame = null;
        FrameRelics.Clear();
        FrameRows.Clear();
        Changed?.Invoke();
    }
}
