/*
 * Keeps a client-side copy of a server's perk shop state. It sends ".perk" chat commands through
 * CommandService and parses the chat replies that come back. Each request stores the awaited reply
 * kind in _pending with an eight-second window, and HandleLine accepts only lines whose header
 * matches that kind. Accepted lines fill the public lists and texts. Paged pack, buff and status
 * listings are walked by HandleLine itself, which requests each next page until the last one
 * arrives. Listeners learn of every accepted update through Changed, and Reset returns everything
 * to the initial prompts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Grimoire.Services;

internal static class PerkShopStateService
{
	internal static readonly List<(string Key, string Label)> Stats = new();
	internal static readonly List<(string Key, string Label)> Packs = new();
	internal static readonly List<(string Key, string Label)> Buffs = new();
	internal static readonly List<string> ActivePacks = new();
	internal static readonly List<string> PurchasedStats = new();
	internal static readonly List<string> PackStats = new();
	internal static readonly List<string> AdminStats = new();
	internal static readonly List<string> CombinedStats = new();
	/// <summary>
	/// Holds the full tag-stripped text of each status page, keyed by the page number read from its
	/// header.
	/// </summary>
	internal static readonly Dictionary<int, string> StatusReplies = new();
	internal static string BuffSlots = "";
	internal static string StatSlots = "";
	internal static string Status = "Open Loadout or Status to request your server state.";
	internal static string Detail = "Select a stat or pack to see its live details.";
	internal static string Feedback = "";
	internal static int StatPage = 1, StatPages = 1;
	internal static int PackPage = 1, PackPages = 1;
	internal static int RelicPage = 1;
	internal static int StatusPage = 1, StatusPages = 1;
	internal static bool StatusComplete;
	internal static bool PacksComplete;
	internal static bool BuffsComplete;
	internal static bool SeenServer;

	/// <summary>
	/// Names the reply kind currently awaited; an empty string means HandleLine ignores every line.
	/// </summary>
	static string _pending = "";
	static float _pendingUntil;
	/// <summary>
	/// A zero page counter means no paged walk of that kind is running; otherwise it holds the page
	/// number expected next.
	/// </summary>
	static int _nextPackPage;
	static int _nextBuffPage;
	static int _nextStatusPage;
	/// <summary>
	/// Holds the section heading last seen while parsing status lines. It is kept across pages, so
	/// a section continued on the next page keeps filling the same list.
	/// </summary>
	static string _statusSection = "";

	internal static event Action Changed;

	internal static void Reset()
	{
		Stats.Clear(); Packs.Clear(); Buffs.Clear(); ActivePacks.Clear();
		PurchasedStats.Clear(); PackStats.Clear(); AdminStats.Clear(); CombinedStats.Clear();
		StatusReplies.Clear(); BuffSlots = StatSlots = "";
		StatusComplete = PacksComplete = BuffsComplete = false;
		Status = "Open Loadout or Status to request your server state.";
		Detail = "Select a stat or pack to see its live details.";
		Feedback = "";
		StatusPage = RelicPage = PackPage = StatPage = 1;
		StatusPages = PackPages = StatPages = 1;
		SeenServer = false;
		_pending = "";
		_pendingUntil = 0f;
		_nextStatusPage = _nextBuffPage = _nextPackPage = 0;
		_statusSection = "";
	}

	/// <summary>
	/// Always restarts from page 1 and discards packs already collected.
	/// </summary>
	internal static void RequestPackCatalog()
	{
		Packs.Clear();
		PacksComplete = false;
		_nextPackPage = 1;
		Request("packlist 1", "packs");
	}

	internal static void RequestBuffCatalog(bool force = false)
	{
		// A finished buff catalog is served from memory, but Changed is still raised so listeners
		// redraw.
		if (BuffsComplete && !force)
		{
			Changed?.Invoke();
			return;
		}
		// A walk that is still running and unexpired is left alone, so repeated calls do not
		// restart it from page 1.
		if (!force && _nextBuffPage > 0 && _pending == "buffs"
			&& Time.unscaledTime <= _pendingUntil)
			return;
		Buffs.Clear();
		BuffsComplete = false;
		_nextBuffPage = 1;
		Request("bufflist 1", "buffs");
	}

	internal static void RequestStatusSnapshot()
	{
		ActivePacks.Clear(); PurchasedStats.Clear(); PackStats.Clear();
		AdminStats.Clear(); CombinedStats.Clear(); StatusReplies.Clear();
		BuffSlots = StatSlots = "";
		StatusComplete = false;
		_statusSection = "";
		_nextStatusPage = 1;
		Request("status 1", "status");
	}

	internal static void Request(string command, string kind)
	{
		// When CommandService is not ready, nothing is sent and _pending keeps its old value.
		if (!CommandService.Ready)
			return;
		// Action replies are not parsed. Clearing _pending here stops a previous request from
		// claiming later lines.
		if (kind == "action")
		{
			_pending = "";
			Feedback = "Action sent. Check the server reply in chat, then refresh this window.";
			Changed?.Invoke();
			CommandService.Send(".perk " + command);
			return;
		}
		_pending = kind;
		// Every call, including each next-page request, opens a fresh eight-second window for
		// replies.
		_pendingUntil = Time.unscaledTime + 8f;
		CommandService.Send(".perk " + command);
	}

	internal static bool HandleLine(string raw)
	{
		// Returns false for any line that is not claimed, including all lines that arrive after
		// the window closes.
		if (string.IsNullOrWhiteSpace(_pending) || Time.unscaledTime > _pendingUntil)
			return false;
		// Removes anything in angle brackets, so "<color=red>No buffs configured.</color>" becomes
		// "No buffs configured.".
		string text = Regex.Replace(raw ?? "", "<[^>]*>", "").Trim();
		if (text.Length == 0)
			return false;
		// These known empty or error replies end whatever walk is pending. The walk is marked
		// complete so the window stops waiting, and the text is shown in Feedback.
		if (text.StartsWith("No packs configured.", StringComparison.OrdinalIgnoreCase)
			|| text.StartsWith("No buffs configured.", StringComparison.OrdinalIgnoreCase)
			|| text.StartsWith("No permanent stats configured.", StringComparison.OrdinalIgnoreCase)
			|| text.StartsWith("Permanent stat shop is disabled.", StringComparison.OrdinalIgnoreCase)
			|| text.StartsWith("Could not read PerkShop status.", StringComparison.OrdinalIgnoreCase)
			|| text.StartsWith("Unknown stat '", StringComparison.OrdinalIgnoreCase)
			|| text.StartsWith("Unknown buff '", StringComparison.OrdinalIgnoreCase)
			|| text.StartsWith("Unknown pack '", StringComparison.OrdinalIgnoreCase))
		{
			Feedback = text;
			if (_pending == "packs") { PacksComplete = true; _nextPackPage = 0; }
			if (_pending == "buffs") { BuffsComplete = true; _nextBuffPage = 0; }
			if (_pending == "status") { StatusComplete = true; _nextStatusPage = 0; }
			_pending = "";
			Changed?.Invoke();
			return true;
		}
		// Paged kinds need their exact header. Detail kinds accept any "=== " header or a "Pack: "
		// line.
		bool isExpectedReply = _pending switch
		{
			"stats" => text.StartsWith("=== Stat Keys Page ", StringComparison.OrdinalIgnoreCase),
			"packs" => text.StartsWith("=== Pack Keys (", StringComparison.OrdinalIgnoreCase),
			"buffs" => text.StartsWith("=== Buff Keys Page ", StringComparison.OrdinalIgnoreCase),
			"status" => text.StartsWith("=== PerkShop Status Page ", StringComparison.OrdinalIgnoreCase),
			"statdetail" or "packdetail" or "buffdetail" => text.StartsWith("=== ", StringComparison.Ordinal) || text.StartsWith("Pack: ", StringComparison.OrdinalIgnoreCase),
			_ => false
		};
		if (!isExpectedReply)
			return false;
		SeenServer = true;
		switch (_pending)
		{
			case "stats":
				Stats.Clear();
				// Skip(1) drops the header. A line such as "Strength [Physical Power]" yields the
				// key Strength and the label Physical Power.
				foreach (string line in text.Split('\n').Skip(1))
				{
					Match m = Regex.Match(line.Trim(), @"^([A-Za-z][A-Za-z0-9]*) \[([^\]]+)\]");
					if (m.Success) Stats.Add((m.Groups[1].Value, m.Groups[2].Value));
				}
				// Stat pages are not walked automatically; only the page number the server
				// reported is recorded.
				ReadPage(text, @"Stat Keys Page (\d+)/(\d+)", out StatPage, out StatPages);
				break;
			case "packs":
				foreach (string line in text.Split('\n').Skip(1))
				{
					var match = Regex.Match(line.Trim(), @"^([A-Za-z0-9_]+) - (.+)$");
					// Keys already present, compared case-insensitively, are skipped, so a page
					// delivered twice adds nothing.
					if (match.Success && !Packs.Any(p => p.Key.Equals(match.Groups[1].Value, StringComparison.OrdinalIgnoreCase)))
						Packs.Add((match.Groups[1].Value, match.Groups[2].Value));
				}
				ReadPage(text, @"Pack Keys \((\d+)/(\d+)\)", out int packPage, out int packPages);
				// For example, the header "Pack Keys (1/3)" with _nextPackPage at 1 sends
				// "packlist 2". A reply for any other page ends the walk. Clearing _pending first
				// leaves nothing awaited if Request sends nothing.
				if (packPage < packPages && packPage == _nextPackPage)
				{
					_nextPackPage++;
					_pending = "";
					Request("packlist " + _nextPackPage, "packs");
				}
				else
				{
					PacksComplete = true;
					_nextPackPage = 0;
				}
				// This is not the server's page count. It is 3 when any pack key starts with
				// neither "p2_" nor "p10_", and 2 otherwise.
				PackPages = Packs.Any(p => !p.Key.StartsWith("p2_", StringComparison.OrdinalIgnoreCase)
					&& !p.Key.StartsWith("p10_", StringComparison.OrdinalIgnoreCase)) ? 3 : 2;
				break;
			case "buffs":
				foreach (string line in text.Split('\n').Skip(1))
				{
					var match = Regex.Match(line.Trim(), @"^([A-Za-z0-9_]+) \[([^\]]+)\]$");
					if (match.Success && !Buffs.Any(b => b.Key.Equals(match.Groups[1].Value, StringComparison.OrdinalIgnoreCase)))
						Buffs.Add((match.Groups[1].Value, match.Groups[2].Value));
				}
				ReadPage(text, @"Buff Keys Page (\d+)/(\d+)", out int buffPage, out int buffPages);
				if (buffPage < buffPages && buffPage == _nextBuffPage)
				{
					_nextBuffPage++;
					_pending = "";
					Request("bufflist " + _nextBuffPage, "buffs");
					break;
				}
				BuffsComplete = true;
				_nextBuffPage = 0;
				break;
			case "status":
				Status = text;
				ParseStatusPage(text);
				int statusPage;
				ReadPage(text, @"PerkShop Status Page (\d+)/(\d+)", out statusPage, out StatusPages);
				// A repeated page number overwrites the earlier reply for that page.
				StatusReplies[statusPage] = text;
				if (statusPage < StatusPages && statusPage == _nextStatusPage)
				{
					_nextStatusPage++;
					_pending = "";
					Request("status " + _nextStatusPage, "status");
					break;
				}
				StatusComplete = true;
				_nextStatusPage = 0;
				break;
			case "statdetail": Detail = text; break;
			case "packdetail": Detail = text; break;
			case "buffdetail": Detail = text; break;
		}
		// _pending is cleared once a walk has finished, or after any single-reply kind. While a
		// next page is outstanding, it keeps the kind that Request set.
		if ((_pending == "packs" && _nextPackPage == 0) || (_pending == "buffs" && _nextBuffPage == 0)
			|| (_pending == "status" && _nextStatusPage == 0)
			|| (_pending != "packs" && _pending != "buffs" && _pending != "status"))
			_pending = "";
		Changed?.Invoke();
		return true;
	}

	static void ParseStatusPage(string text)
	{
		foreach (string raw in text.Split('\n').Skip(1))
		{
			string line = raw.Trim();
			if (line.Length == 0 || line.StartsWith("Next page:", StringComparison.OrdinalIgnoreCase)
				|| line.StartsWith("Player: ", StringComparison.OrdinalIgnoreCase))
				continue;
			if (line.StartsWith("Buff Slots:", StringComparison.OrdinalIgnoreCase))
			{
				// Skips the 11 characters of "Buff Slots:" and closes the current section.
				BuffSlots = line[11..].Trim();
				_statusSection = "";
				continue;
			}
			// "Owned Buffs:" and "Admin Given Buffs:" open sections that have no case below, so
			// their lines are dropped.
			if (line is "Active Packs:" or "Owned Buffs:" or "Admin Given Buffs:"
				or "Stat Slots:" or "Purchased Stats:" or "Admin Flat Stats:"
				or "Active Pack Flat Stats:" or "Current Combined Stat Totals:")
			{
				_statusSection = line;
				continue;
			}
			if (line == "none")
				continue;
			switch (_statusSection)
			{
				case "Active Packs:":
					// Only active packs are de-duplicated. The other lists append every line,
					// which relies on RequestStatusSnapshot clearing them first.
					if (!ActivePacks.Contains(line)) ActivePacks.Add(line);
					break;
				// Only the last line under this heading is kept.
				case "Stat Slots:": StatSlots = line; break;
				case "Purchased Stats:": PurchasedStats.Add(line); break;
				case "Admin Flat Stats:": AdminStats.Add(line); break;
				case "Active Pack Flat Stats:": PackStats.Add(line); break;
				case "Current Combined Stat Totals:": CombinedStats.Add(line); break;
			}
		}
	}

	/// <summary>
	/// A missing header or an unparsable number gives 1, so a reply without a header reads as page
	/// 1 of 1 and ends any walk.
	/// </summary>
	static void ReadPage(string text, string pattern, out int page, out int pages)
	{
		Match m = Regex.Match(text, pattern, RegexOptions.IgnoreCase);
		page = m.Success && int.TryParse(m.Groups[1].Value, out int p) ? p : 1;
		pages = m.Success && int.TryParse(m.Groups[2].Value, out int t) ? t : 1;
	}
}
