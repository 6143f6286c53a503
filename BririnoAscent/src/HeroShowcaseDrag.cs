/*
 * Turns pointer input on a UI element into showcase moves: horizontal drags rotate the model, and
 * the scroll wheel and two-finger pinches zoom. Nothing happens until Initialize supplies the
 * stage.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Bririno.Ascent
{
    public sealed class HeroShowcaseDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IScrollHandler
    {
        HeroPreviewStage stage;
        Vector2 lastPosition;
        float lastPinchDistance;

        public void Initialize(HeroPreviewStage target) => stage = target;
        public void OnBeginDrag(PointerEventData eventData) => lastPosition = eventData.position;

        /// <summary>
        /// Rotation is skipped while a second finger is down so a pinch does not also spin the
        /// model. At 0.32 per pixel, a 50-pixel drag passes 16.
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
            if (Touchscreen.current != null && Touchscreen.current.touches.Count >= 2 &&
                Touchscreen.current.touches[1].press.isPressed) return;
            stage?.RotateShowcase((eventData.position.x - lastPosition.x) * 0.32f);
            lastPosition = eventData.position;
        }

        public void OnScroll(PointerEventData eventData)
        {
            stage?.ZoomShowcase(eventData.scrollDelta.y * 0.08f);
        }

        /// <summary>
        /// Pinch zoom is polled each frame because the drag events report one pointer at a time. A
        /// zero lastPinchDistance means no baseline exists yet.
        /// </summary>
        void Update()
        {
            var touchscreen = Touchscreen.current;
            if (touchscreen == null || touchscreen.touches.Count < 2 ||
                !touchscreen.touches[0].press.isPressed || !touchscreen.touches[1].press.isPressed)
            {
                lastPinchDistance = 0f;
                return;
            }

            var first = touchscreen.touches[0].position.ReadValue();
            var second = touchscreen.touches[1].position.ReadValue();
            var rect = transform as RectTransform;
            if (rect == null || !RectTransformUtility.RectangleContainsScreenPoint(rect, first) || !RectTransformUtility.RectangleContainsScreenPoint(rect, second))
            {
                lastPinchDistance = 0f;
                return;
            }

            float distance = Vector2.Distance(first, second);
            // The first qualifying frame only records a baseline. After that, a spread from 300 to
            // 350 pixels zooms by 0.2, and lifting a finger or leaving the rect resets the
            // baseline.
            if (lastPinchDistance > 0f) stage?.ZoomShowcase((distance - lastPinchDistance) * 0.004f);
            lastPinchDistance = distance;
        }
    }
}
