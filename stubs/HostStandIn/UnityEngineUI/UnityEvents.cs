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

        public UnityAction(Action action) { _action = action; }

        public void Invoke() => _action?.Invoke();

        public static implicit operator UnityAction(Action action) => action == null ? null : new UnityAction(action);

        // Two wrappers of one Action are the same listener, so RemoveListener finds it.
        public override bool Equals(object obj) => obj is UnityAction other && Equals(_action, other._action);
        public override int GetHashCode() => _action?.GetHashCode() ?? 0;
    }

    public sealed class UnityAction<T0>
    {
        private readonly Action<T0> _action;

        public UnityAction(Action<T0> action) { _action = action; }

        public void Invoke(T0 arg0) => _action?.Invoke(arg0);

        public static implicit operator UnityAction<T0>(Action<T0> action) => action == null ? null : new UnityAction<T0>(action);

        public override bool Equals(object obj) => obj is UnityAction<T0> other && Equals(_action, other._action);
        public override int GetHashCode() => _action?.GetHashCode() ?? 0;
    }

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new();

        public void AddListener(UnityAction call) { if (call != null) _listeners.Add(call); }
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();

        // A listener added or removed during the call takes effect from the next Invoke.
        public void Invoke()
        {
            foreach (var listener in _listeners.ToArray()) listener.Invoke();
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new();

        public void AddListener(UnityAction<T0> call) { if (call != null) _listeners.Add(call); }
        public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();

        public void Invoke(T0 arg0)
        {
            foreach (var listener in _listeners.ToArray()) listener.Invoke(arg0);
        }
    }
}
