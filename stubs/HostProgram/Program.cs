// Stands in for the game client and BepInEx's loader: loads Grimoire.dll from beside this program as the
// loader does (its config goes to ./run/config, its log to the console), builds the client world with the
// local player, runs frames (the systems update, so the plug-in's patches run; the chat events it sends are
// printed as "> text" and removed, as the network layer would) and follows a script, one action a line,
// from the file named as the first argument or from stdin:
//   frames N | key <KeyCode> | click <label> | focus <text> | type <text> | mouse X Y | mousedown | mouseup
//   cast | hit <damage> [crit] | unequip | server <line> | dump | unload
//   (blank lines and lines starting with # are skipped)
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ProjectM;
using ProjectM.Hybrid;
using ProjectM.Network;
using ProjectM.UI;
using Stunlock.Core;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// The loader: find the [BepInPlugin] class deriving from BasePlugin, create it, call Load().
Paths.ConfigPath = Path.GetFullPath(Path.Combine("run", "config"));
var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Grimoire.dll"));
var pluginType = assembly.GetTypes().Single(t => typeof(BasePlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null);
var metadata = pluginType.GetCustomAttribute<BepInPlugin>();
Console.WriteLine($"[Info   :BepInEx] Loading [{metadata.Name} {metadata.Version}]");
var plugin = (BasePlugin)Activator.CreateInstance(pluginType);
try { plugin.Load(); }
catch (Exception ex) { Console.WriteLine($"[Error  :BepInEx] Error loading [{metadata.Name} {metadata.Version}]: {ex}"); }

// The client world and the local player as the game holds them.
var world = new World("Client_0");
ComponentSystemBase[] frameSystems =
{
    world.CreateSystemManaged<ClientBootstrapSystem>(), world.CreateSystemManaged<CommonClientDataSystem>(),
    world.CreateSystemManaged<ClientChatSystem>(), world.CreateSystemManaged<AbilityInputSystem>(),
};
var em = world.EntityManager;
var greatSword = new PrefabGUID(-774462329);
var prefabNames = world.CreateSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap.Names;
prefabNames[greatSword] = "Item_Weapon_GreatSword_T08_Sanguine";
var position = new float3(-1200f, 10f, -600f);
var user = em.CreateEntity();
em.AddComponentData(user, new LocalUser());
em.AddComponentData(user, new User { PlatformId = 76561190000000001UL });
em.AddComponentData(user, new NetworkId());
var weapon = em.CreateEntity();
em.AddComponentData(weapon, greatSword);
em.AddComponentData(weapon, new LocalToWorld { Position = position });
var character = em.CreateEntity();
em.AddComponentData(character, new LocalCharacter());
em.AddComponentData(character, new PlayerCharacter { UserEntity = user });
em.AddComponentData(character, new NetworkId());
em.AddComponentData(character, new LocalToWorld { Position = position });
em.AddComponentData(character, new Equipment { WeaponSlot = new EquipmentSlot { SlotEntity = new NetworkedEntity { _Entity = weapon } } });
em.AddComponentData(character, new EntityAbilityInput());
var model = new GameObject("HYB_VampireMale");
model.transform.position = new Vector3(position.x, position.y, position.z);
world.CreateSystemManaged<HybridModelSystem>()._EntityToGameObject[character] = model;
var weaponModel = HostActions.WeaponModel(model, "Item_Model_Weapon_GreatSword_T08");
// A training dummy beside the player, which "hit" strikes with the greatsword's primary attack.
var dummyPrefab = new PrefabGUID(-1749304196);
var slash = new PrefabGUID(-328302080);
prefabNames[dummyPrefab] = "CHAR_TargetDummy_Footman";
prefabNames[slash] = "AB_Vampire_GreatSword_Primary_Moving_Hit";
var dummy = em.CreateEntity();
em.AddComponentData(dummy, dummyPrefab);
em.AddComponentData(dummy, new Health());
em.AddComponentData(dummy, new LocalToWorld { Position = new float3(position.x, position.y, position.z + 2f) });
// Two other players holding spears, one within the plug-in's 65-unit aura range and one beyond it.
var spear = new PrefabGUID(1065194820);
prefabNames[spear] = "Item_Weapon_Spear_T08_Sanguine";
foreach (var (steam, offset) in new[] { (76561198000000003UL, 20f), (76561198000000004UL, 100f) })
{
    var otherUser = em.CreateEntity();
    em.AddComponentData(otherUser, new User { PlatformId = steam });
    var at = new float3(position.x + offset, position.y, position.z);
    var otherWeapon = em.CreateEntity();
    em.AddComponentData(otherWeapon, spear);
    em.AddComponentData(otherWeapon, new LocalToWorld { Position = at });
    var other = em.CreateEntity();
    em.AddComponentData(other, new PlayerCharacter { UserEntity = otherUser });
    em.AddComponentData(other, new NetworkId());
    em.AddComponentData(other, new LocalToWorld { Position = at });
    em.AddComponentData(other, new Equipment { WeaponSlot = new EquipmentSlot { SlotEntity = new NetworkedEntity { _Entity = otherWeapon } } });
    var otherModel = new GameObject("HYB_VampireFemale");
    otherModel.transform.position = new Vector3(at.x, at.y, at.z);
    HostActions.WeaponModel(otherModel, "Item_Model_Weapon_Spear_T08");
    world.GetExistingSystemManaged<HybridModelSystem>()._EntityToGameObject[other] = otherModel;
}

// The camera behind the player, the game's portal to the Shadow Realm near it, the HUD's name plates and target
// panel for the nearer other player (their name text with a TextMeshPro font material, as the game's), and the
// minimap with the game's fallback icon marking the portal.
var mainCamera = new GameObject("Main Camera").AddComponent<Camera>();
mainCamera.transform.position = model.transform.position + new Vector3(0f, 12f, -10f);
mainCamera.transform.rotation = Quaternion.LookRotation(model.transform.position - mainCamera.transform.position);
var portalModel = new GameObject("TravelPortal_ShadowRealm");
portalModel.transform.position = model.transform.position + new Vector3(10f, 0f, 10f);
portalModel.AddComponent<Collider>();
portalModel.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "TravelPortal_Mat" };
var hud = new GameObject("HUDCanvas");
hud.AddComponent<Canvas>();
foreach (var holder in new[] { "CharacterHUDEntry", "TargetInfoPanel" })
{
    var plate = new GameObject(holder);
    plate.transform.SetParent(hud.transform, false);
    var nameComponent = plate.AddComponent<CharacterHUD_NameComponent>();
    var nameText = new GameObject("Name");
    nameText.transform.SetParent(plate.transform, false);
    nameComponent.Text = nameText.AddComponent<TMPro.TextMeshProUGUI>();
    nameComponent.Text.fontSharedMaterial = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "Nameplate SDF Material" };
    nameComponent.Text.text = nameComponent._CachedName = "Mina";
}
var miniMap = new GameObject("MiniMap").AddComponent<MiniMapParent>();
var fallbackMarker = new GameObject("MinimapMarker");
fallbackMarker.transform.SetParent(miniMap.transform, false);
var markerInstance = fallbackMarker.AddComponent<MinimapMarkerInstance>();
markerInstance.RectTransform = fallbackMarker.AddComponent<RectTransform>();
markerInstance.Key = new MapIconKey { MapIconDataPrefabGuid = new PrefabGUID(-1443504104) };
miniMap.MinimapMarkerInstances.Add(markerInstance.Key, markerInstance);
world.CreateSystemManaged<MiniMapHUDSystem>()._MiniMapParent = miniMap;

// The game's keyboard actions, walking and interacting; a frame prints each whose enabled state changed.
var gameActions = new[] { new UnityEngine.InputSystem.InputActionMap("Movement").AddAction("Move", "<Keyboard>/w"), new UnityEngine.InputSystem.InputActionMap("Gameplay").AddAction("Interact", "<Keyboard>/f") };
foreach (var gameAction in gameActions) gameAction.Enable();
var actionsEnabled = gameActions.Select(a => a.enabled).ToArray();

var uiTickFrame = pluginType.GetField("_lastUiTickFrame", BindingFlags.NonPublic | BindingFlags.Static);
var commandsBound = assembly.GetType("Grimoire.Services.CommandService").GetProperty("Ready", BindingFlags.NonPublic | BindingFlags.Static);
var combatTexts = new List<Entity>();
var script = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
for (var line = script.ReadLine(); line != null; line = script.ReadLine())
{
    line = line.Trim();
    if (line.Length == 0 || line.StartsWith('#')) continue;
    Console.WriteLine("$ " + line);
    var space = line.IndexOf(' ');
    var action = space < 0 ? line : line[..space];
    var rest = space < 0 ? "" : line[(space + 1)..].Trim();
    switch (action)
    {
        case "frames":
            var ticked = 0;
            var count = int.Parse(rest);
            for (var i = 0; i < count; i++)
            {
                HostActions.Frame(frameSystems, em, text => Console.WriteLine("> " + text));
                // The game removes combat text after the frame that showed it.
                foreach (var shown in combatTexts) em.DestroyEntity(shown);
                combatTexts.Clear();
                for (var a = 0; a < gameActions.Length; a++)
                    if (gameActions[a].enabled != actionsEnabled[a])
                        Console.WriteLine($"[Game] Input action {gameActions[a].actionMap.name}/{gameActions[a].name} {((actionsEnabled[a] = gameActions[a].enabled) ? "enabled" : "disabled")}.");
                if ((int)uiTickFrame.GetValue(null) == Time.frameCount) ticked++;
            }
            Console.WriteLine($"[Host] frame {Time.frameCount}: Plugin.TickUi ran in {ticked} of {count} frames; CommandService bound: {commandsBound.GetValue(null)}");
            break;
        case "key":
            Input.PressKey(Enum.Parse<KeyCode>(rest, true));
            break;
        case "click":
            var button = HostActions.FindButton(rest);
            if (button == null) Console.WriteLine($"[Host] no active, interactable button labelled \"{rest}\"");
            else button.onClick.Invoke();
            break;
        case "focus":
            var field = GameObject.AllObjects.Select(g => g.GetComponent<InputField>())
                .FirstOrDefault(f => f != null && f.IsActive() && (f.text.Contains(rest, StringComparison.OrdinalIgnoreCase) ||
                    TextOf(f.placeholder?.gameObject).Contains(rest, StringComparison.OrdinalIgnoreCase)));
            if (field == null) Console.WriteLine($"[Host] no active input field showing \"{rest}\"");
            else field.ActivateInputField();
            break;
        case "type":
            var focused = EventSystem.current?.currentSelectedGameObject?.GetComponent<InputField>();
            if (focused == null) Console.WriteLine("[Host] no input field has focus");
            else focused.TypeText(rest);
            break;
        case "mouse":
            var xy = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            Input.SetMouse(xy[0], xy[1]);
            break;
        case "mousedown":
        case "mouseup":
            Input.SetMouseButton(0, action == "mousedown");
            break;
        case "cast":
            var input = em.GetComponentData<EntityAbilityInput>(character);
            input.CastInput = ButtonInputAction.Primary;
            em.SetComponentData(character, input);
            break;
        case "hit":
            // The combat text the game creates for a hit of the local character on the dummy: hit <damage> [crit].
            var hit = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            combatTexts.Add(em.CreateEntity());
            em.AddComponentData(combatTexts[^1], new ScrollingCombatTextMessage
            {
                Source = new NetworkedEntity { _Entity = character }, Target = new NetworkedEntity { _Entity = dummy }, SourceObjectType = slash,
                Type = new PrefabGUID(hit.Contains("crit") ? 71612833 : 1185773513), Value = float.Parse(hit[0], CultureInfo.InvariantCulture),
            });
            break;
        case "unequip":
            // The game empties the weapon slot and hides the weapon's model.
            em.SetComponentData(character, new Equipment());
            weaponModel.SetActive(false);
            break;
        case "server":
            var reply = em.CreateEntity();
            em.AddComponentData(reply, new ChatMessageServerEvent { MessageText = rest.Replace("\\n", "\n"), MessageType = ServerChatMessageType.System });
            break;
        case "dump":
            foreach (var root in GameObject.RootObjects) Dump(root, 0);
            break;
        case "unload":
            Console.WriteLine($"[Host] Unload returned {plugin.Unload()}");
            break;
        default:
            Console.WriteLine($"[Host] unknown action \"{action}\"");
            break;
    }
}

// The text a GameObject shows: its InputField text, or its enabled Text or TextMeshPro text, or "".
static string TextOf(GameObject gameObject) =>
    gameObject == null ? "" : gameObject.GetComponent<InputField>()?.text ??
    (gameObject.GetComponent<Text>() is { enabled: true } text ? text.text : gameObject.GetComponent<TMPro.TMP_Text>() is { enabled: true } tmp ? tmp.text : "");

static void Dump(GameObject gameObject, int depth)
{
    if (!gameObject.activeInHierarchy) return;
    var text = TextOf(gameObject);
    var materials = gameObject.GetComponent<Renderer>() is { } renderer
        ? " [" + string.Join(", ", renderer.sharedMaterials.Select(m => m == null ? "none" : $"{m.name} ({m.shader?.name})")) + "]" : "";
    Console.WriteLine(new string(' ', depth * 2) + gameObject.name + materials + (text.Length > 0 ? ": " + text.Replace("\n", "\\n") : ""));
    for (var i = 0; i < gameObject.transform.childCount; i++) Dump(gameObject.transform.GetChild(i).gameObject, depth + 1);
}
