// Stand-in for the Unity engine (UnityEngine.UI): Button and Toggle, whose click or submit invokes their events when interactable.
using System;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        private void Press()
        {
            if (!IsActive() || !IsInteractable())
            {
                return;
            }
            onClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                Press();
            }
        }

        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    /// <summary>An on/off switch: click or submit flips isOn; its graphic (the check mark) shows only while on.</summary>
    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        private bool isOnValue = true;
        private Graphic graphicValue;

        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public Graphic graphic
        {
            get => graphicValue;
            set
            {
                graphicValue = value;
                ShowGraphic();
            }
        }

        public bool isOn
        {
            get => isOnValue;
            set => Set(value, true);
        }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        private void Set(bool value, bool notify)
        {
            if (isOnValue == value)
            {
                return;
            }
            isOnValue = value;
            ShowGraphic();
            if (notify)
            {
                // Unity's Toggle also reports to its ToggleGroup; this one has no group.
                onValueChanged.Invoke(value);
            }
        }

        private void ShowGraphic()
        {
            if ((object)graphicValue != null && graphicValue)
            {
                // The alpha is set at once here. Unity's Toggle cross-fades it over a short time
                // unless toggleTransition is None.
                graphicValue.canvasRenderer.SetAlpha(isOnValue ? 1f : 0f);
            }
        }

        private void Flip()
        {
            if (IsActive() && IsInteractable())
            {
                isOn = !isOn;
            }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                Flip();
            }
        }

        public virtual void OnSubmit(BaseEventData eventData) => Flip();
    }
}
