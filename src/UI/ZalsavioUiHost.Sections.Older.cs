/*
 * Builds the breach, teleport, Abyss and leaderboard sections of the window from the shared
 * ZalsavioStateService.State. Static helpers turn that state into rich-text strings. Each Ensure
 * method rebuilds its buttons only when a signature string built from the relevant state changes,
 * and records the GameObjects it creates in a control list. The matching Remove method destroys
 * those objects and clears the signature, which forces the next Ensure call to rebuild. Click
 * handlers send a chat command through CommandService, open a sub-window, or change a view field,
 * clear the controls and call Render.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Grimoire.Services;

namespace Grimoire.UI;

internal sealed partial class ZalsavioUiHost : MonoBehaviour
{
	/// <summary>
	/// Sorting by a bool descending puts Cataclysmic breaches first, then orders by Source. Each
	/// breach becomes a five-line block, and the blocks are separated by blank lines.
	/// </summary>
	private static string ActiveBreachesText(Grimoire.Models.ZalsavioUiState s)
	{
		var rows = s.ActiveBreaches.Values
			.OrderByDescending(x => x.Tier.Equals("Cataclysmic", StringComparison.OrdinalIgnoreCase))
			.ThenBy(x => x.Source)
			.Select(x =>
			{
				// "VoidKey" and "Automatic" get fixed labels, and any other source is uppercased,
				// e.g. "Ritual" becomes "RITUAL BREACH".
				string originName = x.Source.Equals("VoidKey",StringComparison.OrdinalIgnoreCase)?"KEY BREACH":
					x.Source.Equals("Automatic",StringComparison.OrdinalIgnoreCase)?"WORLD BREACH":x.Source.ToUpperInvariant()+" BREACH";
				// Any phase not listed, including null-free unknown names, is shown as ACTIVE
				// WAVES.
				string phase = x.Phase switch
				{
					"PortalScheduled" or "VoidBreachSpawned" => "FORMING",
					"WaitingForPlayers" => "AWAITING PLAYERS",
					"VoidManifestation" => "BOSS ACTIVE",
					"EliteAssault" => "ELITE ASSAULT",
					"Completed" or "Failed" or "Cleanup" => "CLOSING",
					_ => "ACTIVE WAVES"
				};
				// Uses the same tier mapping as PortalLevel: names or digits 1–4,
				// case-insensitive. An unrecognised tier shows LEVEL 0.
				int level = x.Tier.ToLowerInvariant() switch
				{
					"unstable" or "1" => s.UnstablePortalLevel,
					"empowered" or "fractured" or "2" => s.FracturedPortalLevel,
					"ruptured" or "ascendant" or "3" => s.RupturedPortalLevel,
					"cataclysmic" or "4" => s.CataclysmicPortalLevel,
					_ => 0
				};
				// A positive Gate adds a pause notice, e.g. Gate 50 gives "PAUSED: CLEAR 50%
				// WAVE". Zero or less adds nothing.
				string packInfo = x.Gate > 0 ? $"   <color=#ffca72>PAUSED: CLEAR {x.Gate}% WAVE</color>" : "";
				// Math.Min keeps Substring in range, so ids shorter than 8 characters are shown
				// whole.
				return $"<color=#d7b3ff><b>{originName} — {x.Tier.ToUpperInvariant()} — LEVEL {level}</b></color>  <color=#ffca72><b>{phase}</b></color>\n{x.Location} • {x.Region}\nPhase: {x.Phase}\nStability: <color=#c475ff>{x.Stability}%</color>{packInfo}\nID: {x.Id.Substring(0,Math.Min(8,x.Id.Length))}";
			});
		// The checks run in order, so an unknown combat state, being in combat and a cooldown each
		// hide the destination messages. For example, a cooldown of 5 shows "Teleport available in
		// 5s" even when there are no destinations.
		string teleport = !s.TeleportCombatKnown ? "Combat state unavailable." :
			s.TeleportInCombat ? "Unavailable while in combat." :
			s.TeleportCooldown > 0 ? $"Teleport available in {s.TeleportCooldown}s" :
			s.TeleportDestinations.Count==0 ? "No active Void Breach." :
			s.TeleportDestinations.Values.Any(x=>x.Ready) ? "Choose an active breach below." : "Arrival point not configured.";
		// With no active breaches the list area between the header and the teleport section is
		// empty.
		return $"<color=#ffca72><b>ACTIVE VOID BREACHES — {s.ActiveBreaches.Count} / {s.MaximumActiveBreaches}</b></color>\n\n{string.Join("\n\n",rows)}\n\n<color=#ffca72><b>BREACH TELEPORT</b></color>\n{teleport}";
	}
	/// <summary>
	/// Maps a tier name or digit to its configured level. "Empowered" and "Fractured" share one
	/// level, as do "Ruptured" and "Ascendant". Anything else yields 0.
	/// </summary>
	private static int PortalLevel(Grimoire.Models.ZalsavioUiState s,string tier) => tier.ToLowerInvariant() switch
	{
		"unstable" or "1" => s.UnstablePortalLevel,
		"empowered" or "fractured" or "2" => s.FracturedPortalLevel,
		"ruptured" or "ascendant" or "3" => s.RupturedPortalLevel,
		"cataclysmic" or "4" => s.CataclysmicPortalLevel,
		_ => 0
	};
	/// <summary>
	/// Shows one teleport button per destination, ordered by Source, or a single disabled
	/// placeholder when there is none.
	/// </summary>
	private void EnsureTeleportButtons()
	{
		var destinations=ZalsavioStateService.State.TeleportDestinations.Values.OrderBy(x=>x.Source).ToArray();
		// The signature covers id, source, readiness and status, so a change in any of them
		// triggers a rebuild.
		string signature=string.Join("|",destinations.Select(x=>$"{x.PortalId}:{x.Source}:{x.Ready}:{x.Status}"));
		// At least one control is expected because the empty case still creates the placeholder.
		int expected = Math.Max(1,destinations.Length);
		// The count check also catches buttons that were destroyed or cleared elsewhere while the
		// signature stayed the same.
		if (signature == _teleportButtonSignature && _teleportControls.Count == expected) return;
		RemoveTeleportButtons();
		int i = 0;
		foreach (var destination in destinations)
		{
			string origin = destination.Source.Equals("VoidKey",StringComparison.OrdinalIgnoreCase)?"KEY":"WORLD";
			string label = destination.Ready ? "TELEPORT TO " + origin + " BREACH" : origin + " — " + (string.IsNullOrWhiteSpace(destination.Status) ? "UNAVAILABLE" : destination.Status.ToUpperInvariant());
			// Buttons are laid out 310 px apart from x 48, so the third one sits at 668. Each
			// click sends the portal id of its own destination.
			var button = Button(_window.transform,label,new Vector2(48+i*310,-646),new Vector2(292,40),()=>CommandService.Send(".zalsavio teleport "+destination.PortalId));
			// A destination that is not ready keeps a disabled button whose label shows its
			// status, or UNAVAILABLE when the status is blank.
			button.GetComponent<Button>().interactable = destination.Ready;
			_teleportControls.Add(button);
			i++;
		}
		if(destinations.Length==0)
		{
			var button = Button(_window.transform,"NO BREACH TO TELEPORT",new Vector2(48,-646),new Vector2(292,40),()=>{});
			button.GetComponent<Button>().interactable=false;
			_teleportControls.Add(button);
		}
		// The signature is stored only after the buttons exist.
		_teleportButtonSignature=signature;
	}
	private void RemoveTeleportButtons()
	{
		// The null check skips entries whose GameObject Unity has already destroyed.
		foreach(var button in _teleportControls) if(button!=null) Destroy(button);
		_teleportControls.Clear();
		_teleportButtonSignature="";
	}
	private void EnsureAbyssButtons()
	{
		var s=ZalsavioStateService.State;
		// The depth ceiling is Item2 of the viewed bracket's progress, never below 1. A bracket
		// with no progress entry allows only depth 1.
		int available=s.AbyssProgress.TryGetValue(_abyssViewBracket,out var bracketProgress)?Math.Max(1,bracketProgress.Item2):1;
		// Keeps the chosen depth valid when progress shrinks or the bracket changes, e.g. 7 with 5
		// available becomes 5.
		_abyssDepth=Math.Clamp(_abyssDepth,1,available);
		// Only a non-leader with a pending ready depth gets the READY action.
		bool memberReady=s.AbyssReadyDepth>0 && !s.AbyssIsLeader;
		string signature=$"{_abyssViewBracket}|{_abyssDepth}|{s.AbyssRunActive}|{memberReady}|{s.AbyssReadyDepth}|{s.CanEnterAbyss}|{s.AbyssIsLeader}|{s.AbyssPartyMaximum}|{s.CanCraftAbyssalKey}";
		// The signature is compared only when controls exist, so an empty list always rebuilds.
		if(_abyssControls.Count>0 && signature==_abyssButtonSignature) return;
		RemoveAbyssButtons();
		_abyssButtonSignature=signature;
		var brackets=new[]{"Solo","Duo","Trio","Quad"};
		for(int i=0;i<4;i++)
		{
			string bracket=brackets[i];
			// Switching bracket resets the depth to 1 and rebuilds through Render. Tabs are spaced
			// 78 px apart from x 714.
			var button=Button(_window.transform,bracket.ToUpperInvariant(),new Vector2(714+i*78,-566),new Vector2(72,32),()=>{_abyssViewBracket=bracket;_abyssDepth=1;RemoveAbyssButtons();Render();});
			if(bracket==_abyssViewBracket) StyleButton(button,ButtonStyle.Selected);
			_abyssControls.Add(button);
		}
		_depthButton=Button(_window.transform,$"DEPTH {_abyssDepth}  ▾",new Vector2(48,-644),new Vector2(144,42),()=>ToggleDepthDropdown());
		_abyssControls.Add(_depthButton);
		_abyssControls.Add(Button(_window.transform,"PARTY",new Vector2(202,-644),new Vector2(106,42),()=>OpenSubWindow("Party")));
		var key=Button(_window.transform,"CRAFT KEY",new Vector2(318,-644),new Vector2(130,42),()=>CommandService.Send(".zalsavio abyssalkey"));
		key.GetComponent<Button>().interactable=s.CanCraftAbyssalKey;
		_abyssControls.Add(key);
		_abyssControls.Add(Button(_window.transform,"REWARDS",new Vector2(458,-644),new Vector2(118,42),()=>OpenSubWindow("AbyssRewards")));
		// Label priority is: active run, then member ready, then enter.
		string enterLabel=s.AbyssRunActive?"LEAVE RUN":memberReady?$"READY: DEPTH {s.AbyssReadyDepth}":"ENTER ABYSS";
		// memberReady is captured as a bool at build time, while the run state is read from the
		// shared state object when clicked.
		var enter=Button(_window.transform,enterLabel,new Vector2(586,-644),new Vector2(442,42),()=>{
			if(s.AbyssRunActive)OpenSubWindow("AbyssLeave");
			else if(memberReady)CommandService.Send(".abyss ready");
			else OpenSubWindow("AbyssReady");});
		// Leaving and readying are always enabled. Entering needs a leader who can enter, viewing
		// the party's own bracket, at a depth no higher than AbyssPartyMaximum. For example,
		// viewing Duo while the party is Trio disables the button.
		enter.GetComponent<Button>().interactable=s.AbyssRunActive || memberReady || (s.CanEnterAbyss && s.AbyssIsLeader &&
			_abyssViewBracket.Equals(s.AbyssBracket,StringComparison.OrdinalIgnoreCase) && _abyssDepth<=s.AbyssPartyMaximum);
		_abyssControls.Add(enter);
	}
	private void RemoveAbyssButtons()
	{
		// The dropdown is closed first because its depth buttons belong to the controls being torn
		// down.
		CloseDepthDropdown();
		foreach(var button in _abyssControls) if(button!=null) Destroy(button);
		_abyssControls.Clear();
		_depthButton=null;
		_abyssButtonSignature="";
	}
	/// <summary>
	/// Opens a scrollable list of depth buttons, or closes it if it is already open.
	/// </summary>
	private void ToggleDepthDropdown()
	{
		if(_depthDropdown!=null){CloseDepthDropdown();return;}
		// Nothing opens without a content root or outside the Abyss tab.
		if(_contentRoot==null || _tab!="Abyss") return;
		int available=ZalsavioStateService.State.AbyssProgress.TryGetValue(_abyssViewBracket,out var bracketProgress)?Math.Max(1,bracketProgress.Item2):1;
		_depthDropdown=Box(_contentRoot.transform,"Abyss.DepthDropdown",new Vector2(48,-207),new Vector2(272,425),Panel,new Vector2(0f,1f));
		GrimoireSkin.ZalsavioPanel(_depthDropdown);
		TxtAt(_depthDropdown.transform,$"SELECT DEPTH  <size=12>{available} AVAILABLE</size>",new Vector2(16,-13),new Vector2(236,30),16).raycastTarget=false;
		var viewport=Box(_depthDropdown.transform,"Viewport",new Vector2(14,-50),new Vector2(244,354),new Color(.105f,.108f,.120f,1),new Vector2(0f,1f));
		GrimoireSkin.ZalsavioInset(viewport);
		// The mask clips depth rows that scroll outside the 354 px viewport.
		viewport.AddComponent<Mask>().showMaskGraphic=false;
		var content=new GameObject("DepthList");content.transform.SetParent(viewport.transform,false);
		// The content is 41 px per depth, so 20 depths make an 820 px list.
		var rect=content.AddComponent<RectTransform>();rect.anchorMin=rect.anchorMax=rect.pivot=new Vector2(0f,1f);rect.anchoredPosition=Vector2.zero;rect.sizeDelta=new Vector2(244,available*41);
		var scroll=_depthDropdown.AddComponent<ScrollRect>();scroll.viewport=viewport.GetComponent<RectTransform>();scroll.content=rect;scroll.horizontal=false;scroll.vertical=true;scroll.movementType=ScrollRect.MovementType.Clamped;scroll.scrollSensitivity=32;
		for(int depth=1;depth<=available;depth++)
		{
			int value=depth;
			var button=Button(content.transform,$"DEPTH {value}",new Vector2(0,-(depth-1)*41),new Vector2(244,38),()=>{
				// Picking a depth closes the list and rebuilds the Abyss buttons so the DEPTH
				// label updates.
				_abyssDepth=value;CloseDepthDropdown();RemoveAbyssButtons();Render();});
			if(value==_abyssDepth)StyleButton(button,ButtonStyle.Selected);
		}
		// Scrolls so the selected depth sits with three rows above it, clamped to the list's
		// range. With 20 depths, depth 10 gives 6*41=246, which is under the 466 maximum. Depth 2
		// gives 0.
		float offset=Mathf.Clamp((_abyssDepth-4)*41,0,Mathf.Max(0,available*41-354));
		rect.anchoredPosition=new Vector2(0,offset);
		TxtAt(_depthDropdown.transform,"SCROLL TO BROWSE  •  CLICK TO SELECT",new Vector2(16,-407),new Vector2(238,16),11,color:new Color(.79f,.80f,.84f)).raycastTarget=false;
		// Moving to last sibling draws the dropdown above the other content.
		_depthDropdown.transform.SetAsLastSibling();
	}
	private void CloseDepthDropdown()
	{
		if(_depthDropdown!=null)Destroy(_depthDropdown);
		_depthDropdown=null;
	}
	private void EnsureLeaderboardButtons()
	{
		// Takes up to ten entries for the viewed bracket, lowest Rank first.
		var rows=ZalsavioStateService.State.AbyssLeaderboard.Where(x=>x.Bracket.Equals(_leaderboardBracket,StringComparison.OrdinalIgnoreCase)).OrderBy(x=>x.Rank).Take(10).ToArray();
		string signature=_leaderboardBracket+"|"+string.Join("|",rows.Select(x=>$"{x.Entry}:{x.Rank}:{x.Depth}:{x.Time}:{x.Names}:{x.Classes}"));
		if(_leaderboardControls.Count>0 && signature==_leaderboardSignature) return;
		RemoveLeaderboardButtons();
		_leaderboardSignature=signature;
		// The selection survives a rebuild only if its entry is still listed. Otherwise it falls
		// to the first row, or null when the list is empty.
		if(_selectedLeaderboardRow==null || !rows.Any(x=>x.Entry==_selectedLeaderboardRow.Entry)) _selectedLeaderboardRow=rows.FirstOrDefault();
		var header=Box(_contentRoot.transform,"Leaderboard.Columns",new Vector2(48f,-202f),new Vector2(702f,27f),new Color(.16f,.16f,.18f,.99f),new Vector2(0f,1f));
		GrimoireSkin.ZalsavioInset(header);_leaderboardControls.Add(header);
		TxtAt(header.transform,"RANK",new Vector2(16,-2),new Vector2(58,23),12).raycastTarget=false;
		TxtAt(header.transform,"DEPTH",new Vector2(82,-2),new Vector2(112,23),12).raycastTarget=false;
		TxtAt(header.transform,"TIME",new Vector2(208,-2),new Vector2(74,23),12).raycastTarget=false;
		TxtAt(header.transform,"PLAYER  /  CLASS",new Vector2(300,-2),new Vector2(380,23),12).raycastTarget=false;
		for(int i=0;i<rows.Length;i++)
		{
			// Rows start at y -235, just under the header, and are 41 px apart.
			var row=rows[i];float y=-235-i*41;
			var card=Box(_contentRoot.transform,"Leaderboard.Entry",new Vector2(48f,y),new Vector2(702f,38f),_selectedLeaderboardRow?.Entry==row.Entry?new Color(.23f,.19f,.27f,.99f):new Color(.112f,.116f,.130f,.99f),new Vector2(0f,1f));
			GrimoireSkin.ZalsavioInset(card);
			// The whole card is the click target. Selecting a row triggers a full rebuild to move
			// the highlight.
			var select=card.AddComponent<Button>();select.targetGraphic=card.GetComponent<Image>();select.onClick.AddListener(()=>SelectLeaderboardRow(row));_leaderboardControls.Add(card);
			// Gold, silver and bronze follow list position, not the Rank value.
			var rank=i==0?new Color(.94f,.76f,.43f):i==1?new Color(.78f,.83f,.87f):i==2?new Color(.85f,.60f,.42f):Color.white;
			TxtAt(card.transform,$"<b>#{row.Rank}</b>",new Vector2(16,-2),new Vector2(58,34),15,color:rank).raycastTarget=false;
			TxtAt(card.transform,$"<b>{row.Depth}</b>",new Vector2(82,-2),new Vector2(112,34),15).raycastTarget=false;
			// The "mm" format shows only the minutes component, so 3725 seconds displays as
			// "02:05".
			TxtAt(card.transform,TimeSpan.FromSeconds(row.Time).ToString("mm\\:ss"),new Vector2(208,-2),new Vector2(74,34),14).raycastTarget=false;
			var party=TxtAt(card.transform,LeaderboardParty(row),new Vector2(300,-2),new Vector2(384,34),14);
			party.resizeTextForBestFit=true;party.resizeTextMinSize=11;party.resizeTextMaxSize=14;party.raycastTarget=false;
		}
		var preview=Box(_contentRoot.transform,"Leaderboard.Preview",new Vector2(764f,-202f),new Vector2(264f,440f),Panel,new Vector2(0f,1f));
		GrimoireSkin.ZalsavioPanel(preview);_leaderboardControls.Add(preview);
		_leaderboardPreview=TxtAt(preview.transform,"",new Vector2(18,-22),new Vector2(228,328),15,TextAnchor.UpperLeft);
		var selected=_selectedLeaderboardRow;
		if(selected!=null)_leaderboardPreview.text=$"<color=#e0c298><b>CLEAR DOSSIER</b></color>\n\nRank #{selected.Rank}  •  Depth {selected.Depth}\nTime {TimeSpan.FromSeconds(selected.Time):mm\\:ss}\n\n{LeaderboardParty(selected)}";
		else _leaderboardPreview.text="<color=#e0c298><b>CLEAR DOSSIER</b></color>\n\nNo clear recorded for this bracket.";
		// The click reads the selection at click time and does nothing if it is null.
		var details=Button(preview.transform,"FULL DETAILS",new Vector2(18,-382),new Vector2(228,40),()=>{if(_selectedLeaderboardRow!=null)OpenLeaderboardDetail(_selectedLeaderboardRow);});
		details.GetComponent<Button>().interactable=_selectedLeaderboardRow!=null;_leaderboardControls.Add(details);
		var brackets=new[]{"Solo","Duo","Trio","Quad"};
		for(int i=0;i<4;i++)
		{
			string bracket=brackets[i];
			// Changing bracket drops the selection, so the rebuild picks that bracket's first row.
			var button=Button(_window.transform,bracket.ToUpperInvariant(),new Vector2(48+i*166,-664),new Vector2(154,38),()=>{_leaderboardBracket=bracket;_selectedLeaderboardRow=null;RemoveLeaderboardButtons();Render();});
			if(bracket==_leaderboardBracket) StyleButton(button,ButtonStyle.Selected);
			_leaderboardControls.Add(button);
		}
	}
	private void SelectLeaderboardRow(Grimoire.Models.AbyssLeaderboardUiState row)
	{
		_selectedLeaderboardRow=row;
		RemoveLeaderboardButtons();
		Render();
	}
	/// <summary>
	/// Pairs each name, split on " + ", with the class at the same index of the '|'-split list. A
	/// missing class becomes "", which renders as "Class not recorded" in grey. Angle brackets in
	/// names are replaced so they are not written as raw tag characters.
	/// </summary>
	private static string LeaderboardParty(Grimoire.Models.AbyssLeaderboardUiState row)
	{
		string[] names=row.Names.Split(new[]{" + "},StringSplitOptions.None);
		string[] classes=row.Classes.Split('|');
		return string.Join(" + ",names.Select((name,i)=>$"{name.Replace("<","&lt;").Replace(">","&gt;")} <color={ClassColor(i<classes.Length?classes[i]:"")}>{ClassName(i<classes.Length?classes[i]:"")}</color>"));
	}
	/// <summary>
	/// Any value not listed, including "", becomes "Class not recorded".
	/// </summary>
	private static string ClassName(string value)=>value switch
	{
		"DemonHunter"=>"Demon Hunter","ArcaneSorcerer"=>"Arcane Sorcerer",
		"DeathMage"=>"Death Mage","BloodKnight"=>"Blood Knight",
		"ShadowBlade"=>"Shadow Blade","VampireLord"=>"Vampire Lord",
		"NoClass"=>"No Class","Unavailable"=>"Class unavailable",_=>"Class not recorded"
	};
	/// <summary>
	/// Unlisted classes, including NoClass and Unavailable, get the grey fallback.
	/// </summary>
	private static string ClassColor(string value)=>value switch
	{
		"DemonHunter"=>"#FFD84D","ArcaneSorcerer"=>"#49D5CC","DeathMage"=>"#65D989",
		"BloodKnight"=>"#FF6B6B","ShadowBlade"=>"#B878F4","VampireLord"=>"#6AA9FF",_=>"#9990AA"
	};
	/// <summary>
	/// Clears the stored detail before opening the sub-window and sending the request, so the
	/// previous row's detail is not left in state while the new one is requested.
	/// </summary>
	private void OpenLeaderboardDetail(Grimoire.Models.AbyssLeaderboardUiState row)
	{
		_selectedLeaderboardRow=row;
		ZalsavioStateService.State.AbyssLeaderboardDetail=null;
		OpenSubWindow("LeaderboardDetail");
		CommandService.Send(".abyss leaderboarddetail "+row.Bracket+" "+row.Entry);
	}
	private void RemoveLeaderboardButtons()
	{
		foreach(var button in _leaderboardControls) if(button!=null) Destroy(button);
		_leaderboardControls.Clear();
		// The preview text object is destroyed with its panel, so its reference is dropped as
		// well.
		_leaderboardPreview=null;
		_leaderboardSignature="";
	}
}
