// Stand-in for the Unity engine (UnityEngine.UI): Slider, a value between min and max shown by the fill and handle rects; moves along its axis change the value.
using System;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Slider : Selectable
    {
        public enum Direction
        {
            LeftToRight = 0,
            RightToLeft = 1,
            BottomToTop = 2,
            TopToBottom = 3,
        }

        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float minValueField;
        private float maxValueField = 1f;
        private float valueField;
        private Direction directionField = Direction.LeftToRight;
        private RectTransform fillRectField;
        private RectTransform handleRectField;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float minValue
        {
            get => minValueField;
            set
            {
                minValueField = value;
                Set(valueField, true);
            }
        }

        public float maxValue
        {
            get => maxValueField;
            set
            {
                maxValueField = value;
                Set(valueField, true);
            }
        }

        public Direction direction
        {
            get => directionField;
            set
            {
                directionField = value;
                UpdateVisuals();
            }
        }

        public RectTransform fillRect
        {
            get => fillRectField;
            set
            {
                fillRectField = value;
                UpdateVisuals();
            }
        }

        public RectTransform handleRect
        {
            get => handleRectField;
            set
            {
                handleRectField = value;
                UpdateVisuals();
            }
        }

        public virtual float value
        {
            get => valueField;
            set => Set(value, true);
        }

        private float normalizedValue =>
            Mathf.Approximately(minValueField, maxValueField) ? 0f : Mathf.InverseLerp(minValueField, maxValueField, valueField);

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool notify)
        {
            // The value is clamped between the smaller and the larger bound and is never rounded.
            // Unity clamps with minValue and maxValue as given, and it rounds when wholeNumbers is
            // set.
            var clamped = Mathf.Clamp(input, Mathf.Min(minValueField, maxValueField), Mathf.Max(minValueField, maxValueField));
            // An unchanged value still refreshes the visuals here, while Unity's Slider returns
            // before UpdateVisuals in that case.
            if (valueField == clamped)
            {
                UpdateVisuals();
                return;
            }
            valueField = clamped;
            UpdateVisuals();
            if (notify)
            {
                onValueChanged.Invoke(clamped);
            }
        }

        private bool Horizontal => directionField == Direction.LeftToRight || directionField == Direction.RightToLeft;

        private bool Reversed => directionField == Direction.RightToLeft || directionField == Direction.TopToBottom;

        /// <summary>The fill spans from the start to the value; the handle sits at the value.</summary>
        private void UpdateVisuals()
        {
            var axis = Horizontal ? 0 : 1;
            var t = normalizedValue;
            // Only the fill's anchors move. When the fill holds an Image of type Filled, Unity
            // sets its fillAmount instead.
            if ((object)fillRectField != null && fillRectField)
            {
                var min = Vector2.zero;
                var max = Vector2.one;
                if (Reversed)
                {
                    min[axis] = 1f - t;
                }
                else
                {
                    max[axis] = t;
                }
                fillRectField.anchorMin = min;
                fillRectField.anchorMax = max;
            }
            if ((object)handleRectField != null && handleRectField)
            {
                var min = Vector2.zero;
                var max = Vector2.one;
                min[axis] = max[axis] = Reversed ? 1f - t : t;
                handleRectField.anchorMin = min;
                handleRectField.anchorMax = max;
            }
        }

        /// <summary>A move along the slider's axis changes the value by a tenth of the range unless navigation leads that way.</summary>
        public override void OnMove(AxisEventData eventData)
        {
            if (!IsActive() || !IsInteractable())
            {
                base.OnMove(eventData);
                return;
            }
            var step = (maxValueField - minValueField) * 0.1f;
            var sign = 0f;
            switch (eventData.moveDir)
            {
                case MoveDirection.Left:
                    sign = Horizontal && FindSelectableOnLeft() == null ? -1f : 0f;
                    break;
                case MoveDirection.Right:
                    sign = Horizontal && FindSelectableOnRight() == null ? 1f : 0f;
                    break;
                case MoveDirection.Up:
                    sign = !Horizontal && FindSelectableOnUp() == null ? 1f : 0f;
                    break;
                case MoveDirection.Down:
                    sign = !Horizontal && FindSelectableOnDown() == null ? -1f : 0f;
                    break;
            }
            if (sign == 0f)
            {
                base.OnMove(eventData);
                return;
            }
            Set(valueField + (Reversed ? -sign : sign) * step, true);
        }
    }
}
