// Stands in for UnityEngine.UI's Selectable, ColorBlock, Button and the legacy InputField.
// Host hooks: Button.onClick.Invoke() is a click (check Selectable.IsInteractable() and IsActive()
// first); InputField.ActivateInputField() focuses a field (it becomes EventSystem.current's selected
// GameObject, and isFocused is true while it stays selected and active); InputField.TypeText(s) types
// s into the field as keystrokes: characters append up to characterLimit and raise onValueChanged; a
// newline in a single-line field ends the edit instead (onEndEdit, focus dropped).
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

        public static ColorBlock defaultColorBlock => new()
        {
            normalColor = new Color(1f, 1f, 1f, 1f),
            highlightedColor = new Color(.96f, .96f, .96f, 1f),
            pressedColor = new Color(.78f, .78f, .78f, 1f),
            selectedColor = new Color(.96f, .96f, .96f, 1f),
            disabledColor = new Color(.78f, .78f, .78f, .5f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f
        };
    }

    public class Selectable : UIBehaviour
    {
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }

        // As in Unity, a CanvasGroup above with interactable off makes the control not interactable.
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group != null && !group.interactable) return false;
            }
            return true;
        }

        public virtual void Select() => EventSystem.Ensure().SetSelectedGameObject(gameObject);
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new();
    }

    public class InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        private string _text = "";

        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public LineType lineType { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new();
        public SubmitEvent onEndEdit { get; set; } = new();

        // Setting the text shows it in textComponent, hides the placeholder while there is text and
        // raises onValueChanged when it changed, as Unity's setter does.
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

        public void ActivateInputField() => Select();

        public void DeactivateInputField()
        {
            var system = EventSystem.current;
            if (system != null && system.currentSelectedGameObject == gameObject) system.SetSelectedGameObject(null);
        }

        // Host hook (not Unity API): keystrokes into the focused field.
        public void TypeText(string keys)
        {
            foreach (var key in keys ?? "")
            {
                if ((key == '\n' || key == '\r') && lineType != LineType.MultiLineNewline)
                {
                    DeactivateInputField();
                    onEndEdit.Invoke(_text);
                    return;
                }
                if (characterLimit > 0 && _text.Length >= characterLimit) continue;
                text = _text + key;
            }
        }
    }
}
