// Stands in for UnityEngine.UI's Selectable, ColorBlock, Button and the legacy InputField.
// Host hooks: Button.onClick.Invoke() is a click (check Selectable.IsInteractable() and IsActive()
// first); InputField.ActivateInputField() focuses a field (it becomes EventSystem.current's selected
// GameObject, and isFocused is true while it stays selected and active); InputField.TypeText(s) types
// s into the field as keystrokes: characters append up to characterLimit; a newline ends the edit
// instead (focus dropped). A change of the text raises onValueChanged with the new text.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public ColorBlock colors { get; set; }
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }

        // As in Unity, a CanvasGroup above with interactable off makes the control not interactable.
        public bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group != null && !group.interactable) return false;
            }
            return true;
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; } = new();
    }

    public class InputField : Selectable
    {
        public enum LineType { SingleLine }
        public class OnChangeEvent : UnityEvent<string> { }

        private string _text = "";

        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public LineType lineType { get; set; }
        public OnChangeEvent onValueChanged { get; } = new();

        // Setting the text shows it in textComponent, hides the placeholder while there is text and,
        // when the text changed, raises onValueChanged, as Unity's setter does.
        public string text
        {
            get => _text;
            set
            {
                value ??= "";
                if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
                if (value == _text) return;
                _text = value;
                if (textComponent != null) textComponent.text = value;
                if (placeholder != null) placeholder.enabled = value.Length == 0;
                onValueChanged.Invoke(value);
            }
        }

        public bool isFocused
        {
            get
            {
                var system = EventSystem.current;
                return system != null && system.currentSelectedGameObject == gameObject && IsActive() && IsInteractable();
            }
        }

        public void ActivateInputField() => EventSystem.Ensure().currentSelectedGameObject = gameObject;

        // Host hook (not Unity API): keystrokes into the focused field.
        public void TypeText(string keys)
        {
            foreach (var key in keys)
            {
                if (key == '\n' || key == '\r')
                {
                    if (EventSystem.current?.currentSelectedGameObject == gameObject) EventSystem.current.currentSelectedGameObject = null;
                    return;
                }
                text = _text + key;
            }
        }
    }
}
