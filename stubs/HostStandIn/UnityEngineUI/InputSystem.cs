// Stands in for UnityEngine.InputSystem: input actions in maps, their bindings, Enable/Disable and
// InputSystem.ListEnabledActions. Host hook: the host builds the game's actions with
// new InputActionMap(name).AddAction(name, bindingPath) and enables them; every action made is known
// to ListEnabledActions. UnityEngine.InputSystem.UI is named by the plug-in's using lines only.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public struct InputBinding
    {
        public string path { get; set; }
        public string overridePath { get; set; }
        public string effectivePath => overridePath ?? path;
    }

    public sealed class InputActionMap
    {
        public InputActionMap(string name = null) { this.name = name; }

        public string name { get; }

        public InputAction AddAction(string name, string binding = null) => new InputAction(name, binding) { actionMap = this };
    }

    public sealed class InputAction
    {
        internal static readonly List<InputAction> All = new();
        private readonly List<InputBinding> _bindings = new();

        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            if (binding != null) _bindings.Add(new InputBinding { path = binding });
            All.Add(this);
        }

        public string name { get; }
        public InputActionMap actionMap { get; internal set; }
        public IReadOnlyList<InputBinding> bindings => _bindings;
        public bool enabled { get; private set; }

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
    }

    public static class InputSystem
    {
        public static List<InputAction> ListEnabledActions() => InputAction.All.FindAll(action => action.enabled);
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : UnityEngine.EventSystems.UIBehaviour
    {
    }
}
