// Stand-in for the Unity engine (UnityEngine.UI): ScrollRect, which moves its content rect inside its viewport (normalized position, clamping); nothing drags it.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Unrestricted = 0,
            Elastic = 1,
            Clamped = 2,
        }

        private RectTransform viewportValue;

        public RectTransform content { get; set; }

        /// <summary>The viewport, or this object's rect when none is set.</summary>
        public RectTransform viewport
        {
            get => (object)viewportValue != null && viewportValue ? viewportValue : transform as RectTransform;
            set => viewportValue = value;
        }

        public bool horizontal { get; set; } = true;

        public bool vertical { get; set; } = true;

        public MovementType movementType { get; set; } = MovementType.Elastic;

        public bool inertia { get; set; } = true;

        public float scrollSensitivity { get; set; } = 1f;

        /// <summary>Stops the content's coasting; nothing drags it here, so it never coasts.</summary>
        public void StopMovement()
        {
        }

        /// <summary>0 shows the bottom of the content, 1 its top.</summary>
        public float verticalNormalizedPosition
        {
            get => GetNormalized(1);
            set => SetNormalized(value, 1);
        }

        /// <summary>The content's rect and the viewport's rect, both in the viewport's space.</summary>
        private bool Bounds(out Rect contentRect, out Rect viewRect)
        {
            contentRect = viewRect = default;
            var view = viewport;
            if ((object)content == null || !content || (object)view == null)
            {
                return false;
            }
            var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(view, content);
            contentRect = Rect.MinMaxRect(bounds.min.x, bounds.min.y, bounds.max.x, bounds.max.y);
            viewRect = view.rect;
            return true;
        }

        private float GetNormalized(int axis)
        {
            if (!Bounds(out var contentRect, out var viewRect))
            {
                return 0f;
            }
            var slack = contentRect.size[axis] - viewRect.size[axis];
            if (slack <= 0f)
            {
                return viewRect.min[axis] > contentRect.min[axis] ? 1f : 0f;
            }
            return (viewRect.min[axis] - contentRect.min[axis]) / slack;
        }

        private void SetNormalized(float value, int axis)
        {
            if (!Bounds(out var contentRect, out var viewRect))
            {
                return;
            }
            var slack = contentRect.size[axis] - viewRect.size[axis];
            var wantedMin = viewRect.min[axis] - value * slack;
            MoveContent(axis, wantedMin - contentRect.min[axis]);
        }

        /// <summary>Moves the content along an axis by a distance in the viewport's space.</summary>
        private void MoveContent(int axis, float distance)
        {
            if (Mathf.Abs(distance) < 0.0001f)
            {
                return;
            }
            var position = content.anchoredPosition;
            var scale = content.localScale[axis];
            position[axis] += scale != 0f ? distance / scale : distance;
            content.anchoredPosition = position;
        }

        protected virtual void LateUpdate() => Clamp();

        /// <summary>On the scrolling axes, keeps the viewport inside a content larger than it.</summary>
        private void Clamp()
        {
            if (movementType == MovementType.Unrestricted)
            {
                return;
            }
            for (var axis = 0; axis < 2; axis++)
            {
                if ((axis == 0 ? horizontal : vertical) && Bounds(out var contentRect, out var viewRect) &&
                    contentRect.size[axis] > viewRect.size[axis])
                {
                    var normalized = GetNormalized(axis);
                    if (normalized < 0f || normalized > 1f)
                    {
                        SetNormalized(Mathf.Clamp01(normalized), axis);
                    }
                }
            }
        }
    }
}
