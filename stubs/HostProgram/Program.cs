// Stands in for the game client and BepInEx's loader: loads Grimoire.dll from beside this program as the
// loader does (its config goes to ./run/config, its log to the console), builds the client world with the
// local player, runs frames (the systems update, so the plug-in's patches run; the chat events it sends are
// printed as "> text" and removed, as the network layer would) and follows a script, one action a line,
// from the file named as the first argument or from stdin:
//   frames N | key <KeyCode> | click <label> | focus <text> | type <text> | mouse X Y | mousedown | mouseup
//   cast | server <line> | dump | unload        (blank lines and lines starting with # are skipped)
using System;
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
using Unity.Collections;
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
world.CreateSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap.Names[greatSword] = "Item_Weapon_GreatSword_T08_Sanguine";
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

var uiTickFrame = pluginType.GetField("_lastUiTickFrame", BindingFlags.NonPublic | BindingFlags.Static);
var commandsBound = assembly.GetType("Grimoire.Services.CommandService").GetProperty("Ready", BindingFlags.NonPublic | BindingFlags.Static);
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
                Time.Advance(1f / 60f);
                foreach (var system in frameSystems) system.Update();
                if ((int)uiTickFrame.GetValue(null) == Time.frameCount) ticked++;
                var sent = em.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageEvent>(), ComponentType.ReadOnly<SendNetworkEventTag>());
                foreach (var entity in sent.ToEntityArray(Allocator.Temp))
                {
                    Console.WriteLine("> " + em.GetComponentData<ChatMessageEvent>(entity).MessageText);
                    em.DestroyEntity(entity);
                }
                Input.EndFrame();
            }
            Console.WriteLine($"[Host] frame {Time.frameCount}: Plugin.TickUi ran in {ticked} of {count} frames; CommandService bound: {commandsBound.GetValue(null)}");
            break;
        case "key":
            Input.PressKey(Enum.Parse<KeyCode>(rest, true));
            break;
        case "click":
            var buttons = GameObject.AllObjects.Select(g => g.GetComponent<Button>())
                .Where(b => b != null && b.IsActive() && b.IsInteractable())
                .Select(b => (Button: b, Label: string.Join(" ", b.GetComponentsInChildren<Text>(false).Select(t => t.text)
                    .Concat(b.GetComponentsInChildren<TMPro.TMP_Text>(false).Select(t => t.text)))))
                .Where(b => b.Label.Contains(rest, StringComparison.OrdinalIgnoreCase)).ToArray();
            var button = buttons.FirstOrDefault(b => b.Label.Trim().Equals(rest, StringComparison.OrdinalIgnoreCase));
            if (button.Button == null) button = buttons.FirstOrDefault();
            if (button.Button == null) Console.WriteLine($"[Host] no active, interactable button labelled \"{rest}\"");
            else button.Button.onClick.Invoke();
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
    Console.WriteLine(new string(' ', depth * 2) + gameObject.name + (text.Length > 0 ? ": " + text.Replace("\n", "\\n") : ""));
    for (var i = 0; i < gameObject.transform.childCount; i++) Dump(gameObject.transform.GetChild(i).gameObject, depth + 1);
}
