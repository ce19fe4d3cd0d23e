// Stands in for UnityEngine.Events as Il2CppInterop shapes it: UnityAction is a class (not a delegate)
// made from a System.Action by an implicit conversion; UnityEvent keeps its listeners and calls them
// in order on Invoke.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public sealed class UnityAction
    {
        private readonly Action _action;

        private UnityAction(Action action) { _action = action; }

        internal void Invoke() => _action();

        public static implicit operator UnityAction(Action action) => action == null ? null : new UnityAction(action);
    }

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new();

        public void AddListener(UnityAction call) { if (call != null) _listeners.Add(call); }

        // A listener added during the call takes effect from the next Invoke.
        public void Invoke()
        {
            foreach (var listener in _listeners.ToArray()) listener.Invoke();
        }
    }
}
