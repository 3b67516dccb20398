// Stand-in for UnityEngine.UI.Selectable, Button, Slider and InputField (Unity UI), written from the game's calls.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;

        public Image image
        {
            get { return targetGraphic as Image; }
            set { targetGraphic = value; }
        }
    }

    /// <summary>No pointer reaches it here: a tap is <c>onClick.Invoke()</c>.</summary>
    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        float current;

        public float minValue { get; set; } = 0f;
        public float maxValue { get; set; } = 1f;

        public float value
        {
            get { return current; }
            set { current = Mathf.Clamp(value, minValue, maxValue); }
        }

        public void SetValueWithoutNotify(float input) { value = input; }
    }

    /// <summary>Holds the typed text; there is no keyboard, so text comes only from the <c>text</c> setter.</summary>
    public class InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        string value = "";
        int limit;

        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public int characterLimit
        {
            get { return limit; }
            set
            {
                limit = Mathf.Max(0, value);
                text = this.value;
            }
        }

        /// <summary>Cut to characterLimit (0 = none); a change shows in textComponent and raises onValueChanged.</summary>
        public string text
        {
            get { return value; }
            set
            {
                string next = value ?? "";
                if (limit > 0 && next.Length > limit) next = next.Substring(0, limit);
                if (next == this.value) return;
                this.value = next;
                if (textComponent != null) textComponent.text = next;
                onValueChanged.Invoke(next);
            }
        }

        public void ActivateInputField() { }
    }
}
