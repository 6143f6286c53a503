// Stand-in for the Unity engine (UnityEngine.UI): InputField, a text value shown in its Text (placeholder while empty), with focus for editing.
using System;
using System.Text;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    /// <summary>
    /// Keeps a text value (filtered by the content type, cut at the character limit) and shows it in
    /// textComponent. A click, a submit, or selection with shouldActivateOnSelect starts editing
    /// (isFocused); deselecting or DeactivateInputField ends it and raises onEndEdit.
    /// </summary>
    public class InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ContentType
        {
            Standard = 0,
            Alphanumeric = 4,
        }

        public enum LineType
        {
            SingleLine = 0,
            MultiLineNewline = 2,
        }

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        private string textValue = string.Empty;
        private int characterLimitValue;
        private ContentType contentTypeValue = ContentType.Standard;
        private LineType lineTypeValue = LineType.SingleLine;
        private Text textComponentValue;
        private Graphic placeholderValue;

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public bool shouldActivateOnSelect { get; set; } = true;

        public bool isFocused { get; private set; }

        /// <summary>
        /// Setting it here raises no event, unlike Unity, which raises onValueChanged when the
        /// value changes; so SetTextWithoutNotify does the same as this setter.
        /// </summary>
        public string text
        {
            get => textValue;
            set => SetText(value);
        }

        public void SetTextWithoutNotify(string input) => SetText(input);

        public int characterLimit
        {
            get => characterLimitValue;
            set
            {
                characterLimitValue = Math.Max(0, value);
                SetText(textValue);
            }
        }

        public ContentType contentType
        {
            get => contentTypeValue;
            set
            {
                contentTypeValue = value;
                SetText(textValue);
            }
        }

        public LineType lineType
        {
            get => lineTypeValue;
            set
            {
                lineTypeValue = value;
                SetText(textValue);
            }
        }

        public Text textComponent
        {
            get => textComponentValue;
            set
            {
                textComponentValue = value;
                Show();
            }
        }

        public Graphic placeholder
        {
            get => placeholderValue;
            set
            {
                placeholderValue = value;
                Show();
            }
        }

        private void SetText(string input)
        {
            textValue = Filter(input ?? string.Empty);
            Show();
        }

        /// <summary>Keeps the characters the content and line types allow, up to the limit.</summary>
        private string Filter(string input)
        {
            var result = new StringBuilder(input.Length);
            foreach (var c in input)
            {
                if (characterLimitValue > 0 && result.Length >= characterLimitValue)
                {
                    break;
                }
                if (Allows(c))
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }

        private bool Allows(char c)
        {
            if (lineTypeValue == LineType.SingleLine && (c == '\n' || c == '\r'))
            {
                return false;
            }
            return contentTypeValue != ContentType.Alphanumeric || char.IsLetterOrDigit(c);
        }

        /// <summary>The text shows the value; the placeholder shows while it is empty.</summary>
        private void Show()
        {
            if ((object)textComponentValue != null && textComponentValue)
            {
                textComponentValue.text = textValue;
            }
            if ((object)placeholderValue != null && placeholderValue)
            {
                placeholderValue.enabled = textValue.Length == 0;
            }
        }

        /// <summary>
        /// Only sets the flag here: no caret appears and no keyboard input edits the text while
        /// focused, unlike Unity, where ActivateInputField is public and starts editing with a
        /// caret and key handling.
        /// </summary>
        private void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable())
            {
                return;
            }
            isFocused = true;
        }

        public void DeactivateInputField()
        {
            if (!isFocused)
            {
                return;
            }
            isFocused = false;
            onEndEdit.Invoke(textValue);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            if (shouldActivateOnSelect)
            {
                ActivateInputField();
            }
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                ActivateInputField();
            }
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!isFocused)
            {
                ActivateInputField();
            }
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }
    }
}
