// Stands in for UnityEngine.Events as Il2CppInterop shapes it: UnityAction and UnityAction<T0> are
// classes (not delegates) made from a System.Action or Action<T0> by an implicit conversion; UnityEvent
// and UnityEvent<T0> keep their listeners and call them in order on Invoke.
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

    public sealed class UnityAction<T0>
    {
        private readonly Action<T0> _action;

        private UnityAction(Action<T0> action) { _action = action; }

        internal void Invoke(T0 arg0) => _action(arg0);

        public static implicit operator UnityAction<T0>(Action<T0> action) => action == null ? null : new UnityAction<T0>(action);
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

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new();

        public void AddListener(UnityAction<T0> call) { if (call != null) _listeners.Add(call); }

        public void Invoke(T0 arg0)
        {
            foreach (var listener in _listeners.ToArray()) listener.Invoke(arg0);
        }
    }
}
