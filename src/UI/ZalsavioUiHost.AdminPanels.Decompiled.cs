/*
 * Builds the button grids for the combat, armory, diagnostics, manual-check and spawn-site admin
 * views, and holds the cursor indices those views step through. Each builder pairs a label array
 * with an array of commands or actions of matching index, creates one button per label under
 * _window, and adds it to _adminControls. A button either sends a text command through SendAdmin
 * or calls ZalsavioWeaponAuraService or ZalsavioGlowOverlay directly and then calls Render. The
 * Next methods advance an index modulo the current list count and call SwitchAdmin to rebuild the
 * view, and the readers clamp that index, so a list that shrank still yields a valid entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grimoire.Models;
using Grimoire.Services;
using UnityEngine;

namespace Grimoire.UI;

internal sealed partial class ZalsavioUiHost : MonoBehaviour
{
	/// <summary>
	/// Moves the portal cursor forward with wraparound: index 2 of 3 portals becomes 0. With no
	/// portals the index is left alone, which avoids a modulo by zero, and the current view is
	/// still rebuilt.
	/// </summary>
	private void NextPortal()
	{
		int portalCount = ZalsavioStateService.State.AdminPortals.Count;
		if (portalCount > 0)
		{
			_adminPortalIndex = (_adminPortalIndex + 1) % portalCount;
		}
		SwitchAdmin(_adminView);
	}

	private void BuildCombatAdmin()
	{
		// The site id is read once while the grid is built, so the three inspect commands carry
		// the site that was selected at build time, not at click time.
		string siteId = SelectedSiteId();
		// Labels and commands are matched by position, so both arrays must keep the same length
		// and order.
		string[] labels = new string[8] { "INSPECT NORMAL", "INSPECT ELITE", "INSPECT BOSS", "NEXT TARGET", "END INSPECTION", "MUTATION AUDIT", "HAZARD STATUS", "ANCHOR STATUS" };
		string[] commands = new string[8]
		{
			"inspectspawn normal " + siteId,
			"inspectspawn elite " + siteId,
			"inspectspawn boss " + siteId,
			"inspectnext",
			"inspectend",
			"mutationaudit",
			"hazardstatus",
			"anchor status"
		};
		BuildActionGrid(labels, commands);
	}

	private void BuildArmoryAdmin()
	{
		// When a window exists, the release armory layout is built and the method returns before
		// the grids below.
		if (_window != null)
		{
			BuildReleaseArmoryAdmin();
			return;
		}
		string[] grantLabels = new string[6] { "GRANT ALL AURAS", "GREATsWORD AURA", "REAPER AURA", "PISTOLS AURA", "LONGBOW AURA", "SPEAR AURA" };
		string[] grantCommands = new string[6] { "auragrant all true", "auragrant VoidforgedGreatsword true", "auragrant VoidforgedReaper true", "auragrant VoidforgedPistols true", "auragrant VoidforgedLongbow true", "auragrant VoidforgedSpear true" };
		for (int i = 0; i < grantLabels.Length; i++)
		{
			// A local is copied on each pass because the for variable i is shared by all closures
			// and would hold its final value by the time a button is clicked.
			string command = grantCommands[i];
			// Buttons are 128 px wide on a 138 px pitch, which leaves a 10 px gap: the sixth
			// button (i = 5) starts at x 738.
			_adminControls.Add(Button(_window.transform, grantLabels[i], new Vector2(48 + i * 138, -520f), new Vector2(128f, 34f), delegate
			{
				SendAdmin(command);
			}));
		}
		// While the unarmed mode is active, the gauntlet tuning grid takes the place of the weapon
		// aura grid, and the method returns before building the latter.
		if (ZalsavioWeaponAuraService.IsUnarmedActive)
		{
			// The 33 labels map by index to the 33 actions below. Inserting or removing an entry
			// in only one array moves every later button onto the wrong action.
			string[] gauntletLabels = new string[33]
			{
				"SHOW ANCHORS", "SKELETON AUDIT", "REBIND GAUNTLETS", "BASE ON/OFF", "OUTLINE ON/OFF", "SHOW ALL", "BRACER .25", "BRACER .30", "BRACER .35", "BRACER .40",
				"BRACER .45", "BRACER .50", "OUTLINE .003", "OUTLINE .005", "OUTLINE .007", "OUTLINE .010", "HAND SCALE -", "HAND SCALE +", "PALM ONLY", "FINGERS ONLY",
				"THUMB ONLY", "KNUCKLE ONLY", "CUFF ONLY", "BRACER ONLY", "FINGER WIDTH +", "FINGER WIDTH -", "FINGER LENGTH +", "FINGER LENGTH -", "SHOW ARMOR ONLY", "SHOW OUTLINE ONLY",
				"SHOW BOTH", "CERTIFY GAUNTLET", "RESET GAUNTLET"
			};
			// Each action calls Render after the service call so the panel shows the new gauntlet
			// state.
			Action[] gauntletActions = new Action[33]
			{
				delegate
				{
					ZalsavioWeaponAuraService.ToggleUnarmedFistCenters();
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.AuditUnarmedHands();
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.RebindGauntlets();
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.ToggleGauntletBase();
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.ToggleGauntletOutline();
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.SetGauntletView("ALL");
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.SetBracerFraction(0.25f);
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.SetBracerFraction(0.3f);
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.SetBracerFraction(0.35f);
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.SetBracerFraction(0.4f);
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.SetBracerFraction(0.45f);
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.SetBracerFraction(0.5f);
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.SetGauntletExpansion(0.003f);
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.SetGauntletExpansion(0.005f);
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.SetGauntletExpansion(0.007f);
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.SetGauntletExpansion(0.01f);
					Render();
				},
				delegate
				{
					// Hand scale moves by 0.05 per click in either direction. Any limit on the
					// result is left to the service.
					ZalsavioWeaponAuraService.AdjustGauntletHandScale(-0.05f);
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.AdjustGauntletHandScale(0.05f);
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.SetGauntletView("PALM");
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.SetGauntletView("FINGERS");
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.SetGauntletView("THUMB");
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.SetGauntletView("KNUCKLE");
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.SetGauntletView("CUFF");
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.SetGauntletView("BRACER");
					Render();
				},
				delegate
				{
					// Finger width steps by 0.005 and finger length by 0.05 per click, a tenfold
					// difference between the two adjustments.
					ZalsavioWeaponAuraService.AdjustFingerWidth(0.005f);
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.AdjustFingerWidth(-0.005f);
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.AdjustFingerLength(0.05f);
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.AdjustFingerLength(-0.05f);
					Render();
				},
				delegate
				{
					// The flags pair with the SHOW ARMOR ONLY, SHOW OUTLINE ONLY and SHOW BOTH
					// labels, so the first argument is the armor layer and the second the outline
					// layer.
					ZalsavioWeaponAuraService.SetGauntletLayers(true, false);
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.SetGauntletLayers(false, true);
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.SetGauntletLayers(true, true);
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.CertifyGauntlets();
					Render();
				},
				delegate
				{
					ZalsavioWeaponAuraService.ResetUnarmedDefaults();
					Render();
				}
			};
			for (int k = 0; k < gauntletLabels.Length; k++)
			{
				// Six columns on a 138 px pitch with rows 31 px apart: button 13 lands at column
				// 1, row 2, that is x 186, y -582. The 28 px height leaves a 3 px gap between
				// rows.
				int column = k % 6;
				int row = k / 6;
				Action onClick = gauntletActions[k];
				_adminControls.Add(Button(_window.transform, gauntletLabels[k], new Vector2(48 + column * 138, -520 - row * 31), new Vector2(128f, 28f), onClick));
			}
			return;
		}
		// Weapon aura grid: these 15 labels map by index to the 15 actions that follow.
		string[] labels = new string[15]
		{
			"SURFACE ON/OFF", "OUTLINE ON/OFF", "PROOF OVERLAY", "EXPANSION .005", "EXPANSION .010", "EXPANSION .015", "EXPANSION .020", "EXPANSION .025", "EXPANSION .030", "CERTIFY PROFILE",
			"CLEAR CERT", "GEOMETRY AUDIT", "LONGBOW DEEP AUDIT", "CLASS SUPPORT", "UNARMED HAND AUDIT"
		};
		Action[] actions = new Action[15]
		{
			delegate
			{
				ZalsavioWeaponAuraService.ToggleAdminSurface();
				Render();
			},
			delegate
			{
				ZalsavioWeaponAuraService.ToggleAdminOutline();
				Render();
			},
			delegate
			{
				// The argument passed to RenderTest is the same text the matching label shows
				// after its first word.
				ZalsavioGlowOverlay.RenderTest("PROOF");
				Render();
			},
			delegate
			{
				ZalsavioGlowOverlay.RenderTest(".005");
				Render();
			},
			delegate
			{
				ZalsavioGlowOverlay.RenderTest(".010");
				Render();
			},
			delegate
			{
				ZalsavioGlowOverlay.RenderTest(".015");
				Render();
			},
			delegate
			{
				ZalsavioGlowOverlay.RenderTest(".020");
				Render();
			},
			delegate
			{
				ZalsavioGlowOverlay.RenderTest(".025");
				Render();
			},
			delegate
			{
				ZalsavioGlowOverlay.RenderTest(".030");
				Render();
			},
			delegate
			{
				ZalsavioWeaponAuraService.CertifyCurrent();
				Render();
			},
			delegate
			{
				ZalsavioWeaponAuraService.ClearCurrentCertification();
				Render();
			},
			delegate
			{
				// false gives the plain GEOMETRY AUDIT and true the LONGBOW DEEP AUDIT, matching
				// the labels at those positions.
				ZalsavioWeaponAuraService.AuditCurrentGeometry(false);
				Render();
			},
			delegate
			{
				ZalsavioWeaponAuraService.AuditCurrentGeometry(true);
				Render();
			},
			delegate
			{
				ZalsavioWeaponAuraService.LogClassSupportSummary();
				Render();
			},
			delegate
			{
				ZalsavioWeaponAuraService.AuditUnarmedHands();
				Render();
			}
		};
		for (int l = 0; l < labels.Length; l++)
		{
			// Five columns with rows 38 px apart, starting at -558, so the 15 buttons fill exactly
			// three rows. Entry 14 sits at x 600, y -634.
			int column = l % 5;
			int row = l / 5;
			Action onClick = actions[l];
			_adminControls.Add(Button(_window.transform, labels[l], new Vector2(48 + column * 138, -558 - row * 38), new Vector2(128f, 34f), onClick));
		}
	}

	private void BuildReleaseArmoryAdmin()
	{
		// The last label is worked out at build time. When a clear is pending for the current
		// class it asks for confirmation and names that class in upper case; otherwise it offers
		// the first step.
		string[] labels = new string[18]
		{
			"NEXT TEST CLASS", "GRANT ALL TEST AURAS", "REMOVE ALL TEST AURAS", "VOID PURPLE", "RED", "BLUE", "YELLOW", "PINK", "GREEN", "WHITE",
			"RESTORE COLOR", "SURFACE", "OUTLINE", "GEOMETRY AUDIT", "GAUNTLET AUDIT", "CERTIFY", "CLEAR CERT",
			((_pendingLegacyAuraClass == AdminAuraClass()) ? ("CONFIRM CLEAR " + AdminAuraClass().ToUpperInvariant()) : "CLEAR OLD TEST CLASS")
		};
		Action[] actions = new Action[18]
		{
			delegate
			{
				// Steps to the next aura profile class with wraparound and skips the step when
				// there are no profiles.
				int classCount = WeaponAuraProfile.All.Count;
				if (classCount > 0)
				{
					_armoryClassIndex = (_armoryClassIndex + 1) % classCount;
				}
				// Switching class cancels any half-finished clear, so a confirmation can't carry
				// over to a different class.
				_pendingLegacyAuraClass = "";
				SwitchAdmin("Armory");
			},
			delegate
			{
				SendAdmin("auratestgrantall");
			},
			delegate
			{
				SendAdmin("auratestremoveall");
			},
			delegate
			{
				// Each color button ends any running color preview before it sends its command.
				ZalsavioWeaponAuraService.EndColorPreview();
				SendAdmin("auratestcolor " + AdminAuraClass() + " VoidPurple");
			},
			delegate
			{
				ZalsavioWeaponAuraService.EndColorPreview();
				SendAdmin("auratestcolor " + AdminAuraClass() + " Red");
			},
			delegate
			{
				ZalsavioWeaponAuraService.EndColorPreview();
				SendAdmin("auratestcolor " + AdminAuraClass() + " Blue");
			},
			delegate
			{
				ZalsavioWeaponAuraService.EndColorPreview();
				SendAdmin("auratestcolor " + AdminAuraClass() + " Yellow");
			},
			delegate
			{
				ZalsavioWeaponAuraService.EndColorPreview();
				SendAdmin("auratestcolor " + AdminAuraClass() + " Pink");
			},
			delegate
			{
				ZalsavioWeaponAuraService.EndColorPreview();
				SendAdmin("auratestcolor " + AdminAuraClass() + " Green");
			},
			delegate
			{
				ZalsavioWeaponAuraService.EndColorPreview();
				SendAdmin("auratestcolor " + AdminAuraClass() + " White");
			},
			delegate
			{
				ZalsavioWeaponAuraService.EndColorPreview();
				SendAdmin("auratestrestore " + AdminAuraClass());
			},
			delegate
			{
				ZalsavioWeaponAuraService.ToggleAdminSurface();
				Render();
			},
			delegate
			{
				ZalsavioWeaponAuraService.ToggleAdminOutline();
				Render();
			},
			delegate
			{
				ZalsavioWeaponAuraService.AuditCurrentGeometry(false);
				Render();
			},
			delegate
			{
				ZalsavioWeaponAuraService.AuditUnarmedHands();
				Render();
			},
			delegate
			{
				// A single CERTIFY button serves both modes: gauntlets are certified while unarmed
				// is active, and the current weapon profile otherwise.
				if (ZalsavioWeaponAuraService.IsUnarmedActive)
				{
					ZalsavioWeaponAuraService.CertifyGauntlets();
				}
				else
				{
					ZalsavioWeaponAuraService.CertifyCurrent();
				}
				Render();
			},
			delegate
			{
				ZalsavioWeaponAuraService.ClearCurrentCertification();
				Render();
			},
			delegate
			{
				// Clearing takes two clicks. The first click stores the class and rebuilds the
				// view so the label reads CONFIRM CLEAR. A second click on the same class resets
				// the pending value and sends the removal.
				string auraClass = AdminAuraClass();
				if (_pendingLegacyAuraClass == auraClass)
				{
					_pendingLegacyAuraClass = "";
					SendAdmin("auratestremoveold " + auraClass);
				}
				else
				{
					_pendingLegacyAuraClass = auraClass;
					SwitchAdmin("Armory");
				}
			}
		};
		for (int i = 0; i < labels.Length; i++)
		{
			int actionIndex = i;
			// Four wider columns on a 207 px pitch with 197 px buttons. The 18 entries fill four
			// rows and put two in a fifth; entry 17 sits at x 255, y -634.
			_adminControls.Add(Button(_window.transform, labels[i], new Vector2(48 + i % 4 * 207, -482 - i / 4 * 38), new Vector2(197f, 32f), actions[actionIndex]));
		}
	}

	/// <summary>
	/// Returns the profile key at the clamped armory index, in the order All.Keys enumerates, or an
	/// empty string when there are no profiles.
	/// </summary>
	private string AdminAuraClass()
	{
		string[] classes = WeaponAuraProfile.All.Keys.ToArray();
		if (classes.Length == 0)
		{
			return "";
		}
		return classes[Math.Clamp(_armoryClassIndex, 0, classes.Length - 1)];
	}

	private string AdminAuraId()
	{
		string cls = AdminAuraClass();
		// Takes the first appearance whose WeaponClass equals the current class, ignoring case,
		// and returns its Id; with no match the result is an empty string.
		return ZalsavioStateService.State.WeaponAppearances.Values.FirstOrDefault((VoidWeaponAppearanceUiState x) => x.WeaponClass.Equals(cls, StringComparison.OrdinalIgnoreCase))?.Id ?? "";
	}

	private void BuildDiagnosticsAdmin()
	{
		string[] labels = new string[8] { "HEALTH REFRESH", "NEXT FAILURE", "PORTAL SUMMARY", "OWNERSHIP", "CLEANUP AUDIT", "GLOBAL CAPS", "NEXT SNAPSHOT", "REPRODUCE" };
		// The portal-scoped commands call SelectedPortal when clicked, not when built, so they
		// follow the portal cursor as it changes.
		Action[] actions = new Action[8]
		{
			delegate
			{
				SendAdmin("health");
			},
			NextFailure,
			delegate
			{
				SendAdmin("diagnostics " + SelectedPortal());
			},
			delegate
			{
				SendAdmin("entities " + SelectedPortal());
			},
			delegate
			{
				SendAdmin("cleanupaudit " + SelectedPortal());
			},
			delegate
			{
				SendAdmin("caps");
			},
			NextSnapshot,
			ReproduceSnapshot
		};
		BuildActionGrid(labels, actions);
	}

	/// <summary>
	/// Points the portal cursor at the portal named by DiagnosticPortalId, as a position in the
	/// sorted list of portal keys. A blank or unknown id leaves the cursor as it was, but
	/// Diagnostics still opens.
	/// </summary>
	private void InspectFailure()
	{
		string portalId = ZalsavioStateService.State.DiagnosticPortalId;
		if (!string.IsNullOrWhiteSpace(portalId))
		{
			int index = Array.FindIndex(ZalsavioStateService.State.AdminPortals.Keys.OrderBy((string x) => x).ToArray(), (string x) => x.Equals(portalId, StringComparison.OrdinalIgnoreCase));
			if (index >= 0)
			{
				_adminPortalIndex = index;
			}
		}
		SwitchAdmin("Diagnostics");
	}

	private void NextFailure()
	{
		int failureCount = ZalsavioStateService.State.DiagnosticFailures.Count;
		if (failureCount > 0)
		{
			_failureIndex = (_failureIndex + 1) % failureCount;
		}
		SwitchAdmin("Diagnostics");
	}

	private void SelectFailurePortal()
	{
		List<string> diagnosticFailures = ZalsavioStateService.State.DiagnosticFailures;
		if (diagnosticFailures.Count == 0)
		{
			return;
		}
		// Failure entries are pipe-delimited and the fourth field (index 3) is the portal id. An
		// entry with fewer fields gives null from ElementAtOrDefault, which becomes an empty
		// string before the lookup.
		string portalId = diagnosticFailures[Math.Clamp(_failureIndex, 0, diagnosticFailures.Count - 1)].Split('|').ElementAtOrDefault(3) ?? "";
		int index = Array.FindIndex(ZalsavioStateService.State.AdminPortals.Keys.OrderBy((string x) => x).ToArray(), (string x) => x.Equals(portalId, StringComparison.OrdinalIgnoreCase));
		if (index >= 0)
		{
			_adminPortalIndex = index;
		}
		SwitchAdmin("Diagnostics");
	}

	private void NextSnapshot()
	{
		int snapshotCount = ZalsavioStateService.State.DiagnosticSnapshots.Count;
		if (snapshotCount > 0)
		{
			_snapshotIndex = (_snapshotIndex + 1) % snapshotCount;
		}
		SwitchAdmin("Diagnostics");
	}

	/// <summary>
	/// The snapshot id is the first pipe-separated field of the clamped entry; an entry with no
	/// pipe is returned whole.
	/// </summary>
	private string CurrentSnapshotId()
	{
		List<string> diagnosticSnapshots = ZalsavioStateService.State.DiagnosticSnapshots;
		if (diagnosticSnapshots.Count == 0)
		{
			return "";
		}
		return diagnosticSnapshots[Math.Clamp(_snapshotIndex, 0, diagnosticSnapshots.Count - 1)].Split('|')[0];
	}

	private void InspectSnapshot()
	{
		string snapshotId = CurrentSnapshotId();
		// No command is sent while there are no snapshots, since the id is then empty.
		if (snapshotId.Length > 0)
		{
			SendAdmin("snapshot inspect " + snapshotId);
		}
	}

	private void ReproduceSnapshot()
	{
		string snapshotId = CurrentSnapshotId();
		if (snapshotId.Length > 0)
		{
			SendAdmin("reproduce " + snapshotId);
		}
	}

	private void NextManualCategory()
	{
		// The 4 equals the number of categories listed in NextManualCheck and CurrentManualId. The
		// check cursor resets so it starts at the first check of the new category.
		_manualCategoryIndex = (_manualCategoryIndex + 1) % 4;
		_manualCheckIndex = 0;
		SwitchAdmin("Suite");
	}

	private void NextManualCheck()
	{
		string[] categories = new string[4] { "PortalVisual", "Nameplate", "WeaponAura", "Multiplayer" };
		string cat = categories[_manualCategoryIndex];
		// Only entries that start with the category name and a dot count, ignoring case. For
		// example, an entry starting "nameplate." belongs to category 1.
		int checkCount = ZalsavioStateService.State.ManualChecks.Count((string x) => x.StartsWith(cat + ".", StringComparison.OrdinalIgnoreCase));
		if (checkCount > 0)
		{
			_manualCheckIndex = (_manualCheckIndex + 1) % checkCount;
		}
		SwitchAdmin("Suite");
	}

	private string CurrentManualId()
	{
		string[] cats = new string[4] { "PortalVisual", "Nameplate", "WeaponAura", "Multiplayer" };
		// Filters with the same prefix rule as NextManualCheck, so the cursor indexes the same
		// subset in the same order.
		string[] checks = ZalsavioStateService.State.ManualChecks.Where((string x) => x.StartsWith(cats[_manualCategoryIndex] + ".", StringComparison.OrdinalIgnoreCase)).ToArray();
		if (checks.Length == 0)
		{
			return "";
		}
		return checks[Math.Clamp(_manualCheckIndex, 0, checks.Length - 1)].Split('|')[0];
	}

	private void SetManual(string status)
	{
		string manualId = CurrentManualId();
		if (manualId.Length > 0)
		{
			// The id and status go into one space-separated command ending in the fixed
			// ui_confirmed tag; no command is sent when there is no current check.
			SendAdmin($"manual set {manualId} {status} ui_confirmed");
		}
	}

	/// <summary>
	/// Six-column grid on a 138 px horizontal and 42 px vertical pitch, one button per label, each
	/// sending its command on click. commands must have at least as many entries as labels.
	/// </summary>
	private void BuildActionGrid(string[] labels, string[] commands)
	{
		for (int i = 0; i < labels.Length; i++)
		{
			string command = commands[i];
			_adminControls.Add(Button(_window.transform, labels[i], new Vector2(48 + i % 6 * 138, -520 - i / 6 * 42), new Vector2(128f, 34f), delegate
			{
				SendAdmin(command);
			}));
		}
	}

	/// <summary>
	/// Same layout as the command overload, but each button runs the action at its own index.
	/// </summary>
	private void BuildActionGrid(string[] labels, Action[] actions)
	{
		for (int i = 0; i < labels.Length; i++)
		{
			int actionIndex = i;
			_adminControls.Add(Button(_window.transform, labels[i], new Vector2(48 + i % 6 * 138, -520 - i / 6 * 42), new Vector2(128f, 34f), actions[actionIndex]));
		}
	}

	private void BuildSiteAdmin()
	{
		ZalsavioUiState state = ZalsavioStateService.State;
		// The toggle labels are worked out from the state at build time, so they only flip when
		// the view is built again.
		string[] labels = new string[17]
		{
			"CAPTURE SPOT", "NEXT SITE", state.RadiusVisible ? "HIDE RADIUS" : "SHOW RADIUS", "RADIUS -5M", "RADIUS +5M", "BLOCK HERE 2M", "BLOCK HERE 5M", state.SpawnExclusionsVisible ? "HIDE BLOCKS" : "SHOW BLOCKS", "SET ARRIVAL", "CLEAR ARRIVAL",
			"TEST ARRIVAL", "RUN SAFETY TEST", "CONFIRM ARENA", "APPROVE + LIVE", "OPEN BREACH", "STOP TEST", "CLEAR BLOCKS"
		};
		Action[] actions = new Action[17]
		{
			CaptureSite,
			NextSite,
			delegate
			{
				SendAdmin("siteradius");
			},
			delegate
			{
				AdjustSelectedRadius(-5f);
			},
			delegate
			{
				AdjustSelectedRadius(5f);
			},
			delegate
			{
				SendAdmin("siteblockhere 2");
			},
			delegate
			{
				SendAdmin("siteblockhere 5");
			},
			delegate
			{
				SendAdmin("siteblocks");
			},
			delegate
			{
				SendAdmin("sitearrivalhere");
			},
			delegate
			{
				SendAdmin("sitesetarrival");
			},
			delegate
			{
				SendAdmin("sitetestarrival");
			},
			delegate
			{
				SendAdmin("sitetest");
			},
			delegate
			{
				SendAdmin("sitearenaconfirm");
			},
			delegate
			{
				SendAdmin("siteapprove");
			},
			delegate
			{
				SendAdmin("sitebreach");
			},
			delegate
			{
				SendAdmin("sitecertabort");
			},
			delegate
			{
				SendAdmin("siteblockclear");
			}
		};
		for (int i = 0; i < labels.Length; i++)
		{
			int actionIndex = i;
			_adminControls.Add(Button(_window.transform, labels[i], new Vector2(48 + i % 6 * 138, -520 - i / 6 * 42), new Vector2(128f, 34f), actions[actionIndex]));
		}
	}

	/// <summary>
	/// A focused site wins when focus following is on and the id is known. Otherwise Draft and
	/// Testing sites sort first, then by Id: A(Live), B(Draft), C(Testing) become B, C, A. The
	/// clamped index is written back so later NextSite steps start from a valid position.
	/// </summary>
	private string SelectedSiteId()
	{
		ZalsavioUiState state = ZalsavioStateService.State;
		if (_followSiteFocus && !string.IsNullOrWhiteSpace(state.FocusedSiteId) && state.Sites.ContainsKey(state.FocusedSiteId))
		{
			return state.FocusedSiteId;
		}
		ZalsavioSiteUiState[] sites = state.Sites.Values.OrderBy((ZalsavioSiteUiState x) => (x.Status == "Draft" || x.Status == "Testing") ? 0 : 1).ThenBy((ZalsavioSiteUiState x) => x.Id).ToArray();
		if (sites.Length == 0)
		{
			return "";
		}
		_siteSelectionIndex = Math.Clamp(_siteSelectionIndex, 0, sites.Length - 1);
		return sites[_siteSelectionIndex].Id;
	}

	private ZalsavioSiteUiState SelectedSiteState()
	{
		string siteId = SelectedSiteId();
		ZalsavioSiteUiState site;
		if (siteId.Length <= 0 || !ZalsavioStateService.State.Sites.TryGetValue(siteId, out site))
		{
			return null;
		}
		return site;
	}

	private void NextSite()
	{
		// Manual stepping turns off focus following; otherwise SelectedSiteId would keep returning
		// the focused site.
		_followSiteFocus = false;
		int siteCount = ZalsavioStateService.State.Sites.Count;
		if (siteCount > 0)
		{
			_siteSelectionIndex = (_siteSelectionIndex + 1) % siteCount;
		}
		SwitchAdmin("SpawnSites");
	}

	private void AdjustSelectedRadius(float delta)
	{
		ZalsavioSiteUiState site = SelectedSiteState();
		if (site != null)
		{
			// Radius stays within 10 to 80 m. At 78, +5 gives 80; at 80, +5 clamps back to 80, the
			// change is under 0.01, and nothing is sent.
			float radius = Mathf.Clamp(site.Radius + delta, 10f, 80f);
			if (!(Mathf.Abs(radius - site.Radius) < 0.01f))
			{
				// The local copy is updated before the commands go out. The radius is formatted
				// with no decimals, so 42.6 would be sent as 43.
				site.Radius = radius;
				SendAdmin($"sitesetradius {site.Id} {radius:0}");
				SendAdmin("sites");
			}
		}
	}

	private void AdjustRadius(float delta)
	{
		// Reads the site id from the _siteId text field, trimmed; a missing field gives an empty
		// id, and nothing is sent unless the id names a known site. The new radius uses the same
		// 10 to 80 clamp.
		string siteId = _siteId?.text.Trim() ?? "";
		ZalsavioSiteUiState site;
		if (!string.IsNullOrWhiteSpace(siteId) && ZalsavioStateService.State.Sites.TryGetValue(siteId, out site))
		{
			SendAdmin($"sitesetradius {siteId} {Mathf.Clamp(site.Radius + delta, 10f, 80f):0}");
		}
	}
}
