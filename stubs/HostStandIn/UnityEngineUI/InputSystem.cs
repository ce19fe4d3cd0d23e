// Stands in for UnityEngine.InputSystem: input actions in maps, their bindings, Enable/Disable and
// InputSystem.ListEnabledActions. Host hook: the game's actions are built with
// new InputActionMap(name).AddAction(name, bindingPath) and enabled (the tests do so); every action made
// is known to ListEnabledActions. UnityEngine.InputSystem.UI is named by the plug-in's using lines only.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public struct InputBinding
    {
        public string path { get; internal set; }
        // Nothing here overrides a binding.
        public string effectivePath => path;
    }

    public sealed class InputActionMap
    {
        public InputActionMap(string name) { this.name = name; }

        public string name { get; }

        public InputAction AddAction(string name, string binding) => new(name, binding, this);
    }

    public sealed class InputAction
    {
        internal static readonly List<InputAction> All = new();

        internal InputAction(string name, string binding, InputActionMap actionMap)
        {
            this.name = name;
            this.actionMap = actionMap;
            bindings = new[] { new InputBinding { path = binding } };
            All.Add(this);
        }

        public string name { get; }
        public InputActionMap actionMap { get; }
        public IReadOnlyList<InputBinding> bindings { get; }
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
