// Stands in for the Unity engine's Transform hierarchy (parent/children, sibling order, local and world
// position/rotation/scale) and RectTransform layout geometry (anchors, pivot, sizeDelta, offsets, rect),
// plus RectTransformUtility's pointer hit-tests.
// Screen-space canvases: a root RectTransform that carries a Canvas not in WorldSpace spans the screen
// (Screen.width x Screen.height), sits at the screen centre and has scale one, so world space equals screen
// pixels there and the camera argument is ignored.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> m_Children = new();
        private Transform m_Parent;
        private Vector3 m_LocalPosition;

        public Quaternion localRotation { get; set; } = Quaternion.identity;
        private Vector3 m_LocalScale = Vector3.one;
        public virtual Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
        public virtual Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }

        public Transform parent => m_Parent;

        public Transform root => m_Parent is null ? this : m_Parent.root;
        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];
        /// <summary>
        /// Enumerates a copy of the children taken at the call, so reparenting during the loop
        /// leaves it unchanged, whereas Unity's enumerator reads the live child list.
        /// </summary>
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        public Vector3 position
        {
            get => m_Parent is null ? localPosition : m_Parent.TransformPoint(localPosition);
            set => localPosition = m_Parent is null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_Parent is null ? localRotation : m_Parent.rotation * localRotation;
            set => localRotation = m_Parent is null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 lossyScale => m_Parent is null ? localScale : Vector3.Scale(m_Parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, point);
            return m_Parent is null ? p : m_Parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = m_Parent is null ? point : m_Parent.InverseTransformPoint(point);
            return Vector3.Scale(Inverse(localScale), Quaternion.Inverse(localRotation) * (p - localPosition));
        }

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        private static Vector3 Inverse(Vector3 s) => new(s.x == 0 ? 0 : 1 / s.x, s.y == 0 ? 0 : 1 / s.y, s.z == 0 ? 0 : 1 / s.z);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent is not null && (parent.m_Destroyed || parent.IsChildOf(this))) return;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            m_Parent?.m_Children.Remove(this);
            m_Parent = parent;
            parent?.m_Children.Add(this);
            if (!worldPositionStays) return;
            rotation = worldRotation;
            localScale = parent is null ? worldScale : Vector3.Scale(worldScale, Inverse(parent.lossyScale));
            position = worldPosition;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is not null; t = t.m_Parent) if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.m_Children) if (child.name == part) { next = child; break; }
                if (next is null) return null;
                current = next;
            }
            return current;
        }

        public int GetSiblingIndex() => m_Parent is null ? 0 : m_Parent.m_Children.IndexOf(this);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetSiblingIndex(int index)
        {
            if (m_Parent is null) return;
            List<Transform> siblings = m_Parent.m_Children;
            siblings.Remove(this);
            siblings.Insert(Math.Clamp(index, 0, siblings.Count), this);
        }

        // Unity keeps the place in the hierarchy when it swaps a Transform for a RectTransform.
        internal void TakeOver(Transform old)
        {
            localRotation = old.localRotation;
            m_LocalScale = old.m_LocalScale;
            m_LocalPosition = old.m_LocalPosition;
            m_Parent = old.m_Parent;
            if (m_Parent is not null) m_Parent.m_Children[m_Parent.m_Children.IndexOf(old)] = this;
            foreach (Transform child in old.m_Children) { child.m_Parent = this; m_Children.Add(child); }
            old.m_Children.Clear();
            old.m_Parent = null;
        }

        internal virtual void CopyLocalTo(Transform target)
        {
            target.localRotation = localRotation;
            target.m_LocalScale = m_LocalScale;
            target.m_LocalPosition = m_LocalPosition;
        }
    }

    public sealed class RectTransform : Transform
    {
        private float m_Z;

        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new(100, 100);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        // The root canvas of a screen-space UI, or null.
        private Canvas ScreenCanvas
        {
            get
            {
                if (parent is RectTransform) return null;
                Canvas canvas = GetComponent<Canvas>();
                return canvas != null && canvas.renderMode != RenderMode.WorldSpace ? canvas : null;
            }
        }

        private Rect ParentRect => parent is RectTransform p ? p.rect : default;

        public Rect rect
        {
            get
            {
                Vector2 size;
                if (ScreenCanvas is not null) size = new Vector2(Screen.width, Screen.height);
                else
                {
                    Rect p = ParentRect;
                    size = Vector2.Scale(new Vector2(p.width, p.height), anchorMax - anchorMin) + sizeDelta;
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // Where the anchors put the pivot in the parent's space before anchoredPosition.
        private Vector2 AnchorReference
        {
            get
            {
                Rect p = ParentRect;
                Vector2 anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return new Vector2(p.x + p.width * anchor.x, p.y + p.height * anchor.y);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (ScreenCanvas is not null) return new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
                Vector2 p = AnchorReference + anchoredPosition;
                return new Vector3(p.x, p.y, m_Z);
            }
            set
            {
                anchoredPosition = new Vector2(value.x, value.y) - AnchorReference;
                m_Z = value.z;
            }
        }

        public override Vector3 localScale
        {
            get => ScreenCanvas is not null ? Vector3.one : base.localScale;
            set => base.localScale = value;
        }

        internal override void CopyLocalTo(Transform target)
        {
            base.CopyLocalTo(target);
            var rt = (RectTransform)target;
            rt.anchorMin = anchorMin; rt.anchorMax = anchorMax; rt.pivot = pivot;
            rt.sizeDelta = sizeDelta; rt.anchoredPosition = anchoredPosition; rt.m_Z = m_Z;
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// Always returns true here, whereas Unity returns false when the screen point's ray misses
        /// the rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Vector3 p = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            localPoint = new Vector2(p.x, p.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, null, out Vector2 local) && rect.rect.Contains(local);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            RectangleContainsScreenPoint(rect, screenPoint);
    }
}
