// Stands in for the Unity engine's UI-side engine types: Canvas (render mode, sorting; its scale factor stays 1
// as nothing scales here), CanvasGroup, CanvasRenderer, Font and the text layout enums that UnityEngine.UI.Text
// uses.
// A root Canvas that is not WorldSpace makes its RectTransform span the screen (see Transform.cs).
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, WorldSpace = 2 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public float scaleFactor => 1f;
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component
    {
        public bool cull => false;
    }

    public sealed class Font : Object
    {
    }

    public enum TextAnchor { UpperLeft, MiddleLeft = 3, MiddleCenter }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
}
