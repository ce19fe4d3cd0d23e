// Stands in for the Unity engine's object model: Object (destroyed objects compare equal to null),
// Component, Behaviour, MonoBehaviour and GameObject with their component lists. One scene, no rendering,
// no player loop (the plug-in drives its MonoBehaviours from its own patches).
// Host hooks: GameObject.AllObjects (every live GameObject, creation order) and GameObject.RootObjects
// (live GameObjects without a parent), for FindObjectsOfType and the host program's dump.
// Adding a UI component (UnityEngine.UI, TMPro, Canvas) or a RectTransform swaps the object's Transform
// for a RectTransform in place, as Unity does.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }

    public class Object : Il2CppSystem.Object
    {
        private static int s_NextId;
        private int m_InstanceId = --s_NextId;
        private string m_Name = "";
        internal bool m_Destroyed;

        public Object() { }
        public Object(IntPtr pointer) { }

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceId;

        public override bool Equals(object other) => other is Object o ? this == o : other is null && !Alive(this);
        public override int GetHashCode() => m_InstanceId;

        private static bool Alive(Object o) => o is not null && !o.m_Destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) ? Alive(b) && ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        /// <summary>
        /// Destruction happens at once here, whereas Unity defers it to the end of the current
        /// frame. A Transform passed in is also removed from its GameObject here, while Unity
        /// refuses to destroy a Transform.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (Alive(obj)) obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() => m_Destroyed = true;

        internal Object MemberwiseCloneForInstantiate()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_InstanceId = --s_NextId;
            return copy;
        }

        // One scene: nothing is unloaded, so there is nothing to keep.
        public static void DontDestroyOnLoad(Object target) { }

        // The plug-in clones components: their GameObject is cloned with its children under parent, and the
        // clone's counterpart of the component comes back.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var component = (Component)(Object)original;
            GameObject source = component.gameObject;
            GameObject clone = source.CloneTree(parent);
            clone.name = source.name + "(Clone)";
            return (T)(Object)clone.m_Components[source.m_Components.IndexOf(component)];
        }

        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object =>
            new Il2CppReferenceArray<T>(GameObject.FindAll<T>(includeInactive: false).ToArray());
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public override string name { get => m_GameObject?.name ?? base.name; set { if (m_GameObject is null) base.name = value; else m_GameObject.name = value; } }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Il2CppArrayBase<T> GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            m_GameObject?.m_Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public sealed class GameObject : Object
    {
        private static readonly List<GameObject> s_Live = new();
        internal readonly List<Component> m_Components = new();
        private bool m_ActiveSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            s_Live.Add(this);
        }

        public static IEnumerable<GameObject> AllObjects => s_Live.ToArray();
        public static IEnumerable<GameObject> RootObjects => s_Live.Where(g => g.transform.parent is null).ToArray();

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => m_ActiveSelf = value;

        private void Attach(Component component)
        {
            component.m_GameObject = this;
            if (component is Transform t)
            {
                if (transform is not null)
                {
                    t.TakeOver(transform);
                    m_Components[m_Components.IndexOf(transform)] = t;
                    transform.m_Destroyed = true;
                }
                else m_Components.Add(t);
                transform = t;
            }
            else m_Components.Add(component);
        }

        private static bool NeedsRectTransform(Type type) =>
            type == typeof(RectTransform) || type == typeof(Canvas) || type.Namespace is "UnityEngine.UI" or "TMPro";

        public T AddComponent<T>() where T : Component
        {
            if (NeedsRectTransform(typeof(T)) && transform is not RectTransform) Attach(new RectTransform());
            if (transform is T rect) return rect;
            // The plug-in's own MonoBehaviours have only the IL2CPP (IntPtr) constructor.
            T component = typeof(T).GetConstructor(Type.EmptyTypes) is null ? (T)Activator.CreateInstance(typeof(T), IntPtr.Zero) : Activator.CreateInstance<T>();
            Attach(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components) if (c is T match) return match;
            return default;
        }

        public Il2CppArrayBase<T> GetComponents<T>() => new Il2CppReferenceArray<T>(m_Components.OfType<T>().ToArray());

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => Descendants(includeInactive).SelectMany(g => g.m_Components).OfType<T>().FirstOrDefault();

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) =>
            new Il2CppReferenceArray<T>(Descendants(includeInactive).SelectMany(g => g.m_Components).OfType<T>().ToArray());

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t is not null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent<T>() is T match) return match;
            return default;
        }

        // This object (always searched, as in Unity) and its descendants, depth first; inactive children
        // (and all below them) only if asked.
        private IEnumerable<GameObject> Descendants(bool includeInactive)
        {
            yield return this;
            foreach (Transform child in transform.m_Children.ToArray())
                if (includeInactive || child.gameObject.activeSelf)
                    foreach (GameObject g in child.gameObject.Descendants(includeInactive)) yield return g;
        }

        internal static IEnumerable<T> FindAll<T>(bool includeInactive)
        {
            foreach (GameObject g in s_Live.ToArray())
            {
                if (!includeInactive && !g.activeInHierarchy) continue;
                foreach (Component c in g.m_Components.ToArray()) if (c is T match) yield return match;
            }
        }

        internal GameObject CloneTree(Transform parent)
        {
            var clone = new GameObject(name) { m_ActiveSelf = m_ActiveSelf, layer = layer, hideFlags = hideFlags };
            if (transform is RectTransform) clone.Attach(new RectTransform());
            transform.CopyLocalTo(clone.transform);
            foreach (Component c in m_Components)
            {
                if (c is Transform) continue;
                // Each component is a shallow field copy, so its fields that point at objects in
                // the source hierarchy still point there. Unity redirects such references to the
                // matching clones.
                var copy = (Component)c.MemberwiseCloneForInstantiate();
                clone.Attach(copy);
            }
            if (parent is not null) clone.transform.SetParent(parent, false);
            foreach (Transform child in transform.m_Children.ToArray())
                child.gameObject.CloneTree(clone.transform);
            return clone;
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.m_Children.ToArray()) Destroy(child.gameObject);
            transform.SetParent(null, true);
            foreach (Component c in m_Components.ToArray()) c.OnDestroyed();
            base.OnDestroyed();
            s_Live.Remove(this);
        }
    }
}
