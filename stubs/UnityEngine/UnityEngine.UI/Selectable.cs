// Stand-in for the Unity engine (UnityEngine.UI): Selectable, the base of the controls: interactable state, selection and navigation between controls.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4,
        }

        public Mode mode { get; set; }

        public Selectable selectOnUp { get; set; }

        public Selectable selectOnDown { get; set; }

        public Selectable selectOnLeft { get; set; }

        public Selectable selectOnRight { get; set; }

    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }

        public Color highlightedColor { get; set; }

        public Color pressedColor { get; set; }

        public Color selectedColor { get; set; }

        public Color disabledColor { get; set; }

        /// <summary>
        /// The colors match Unity's defaults, but Unity's default block also carries a
        /// colorMultiplier of 1 and a fadeDuration of 0.1, which this struct lacks.
        /// </summary>
        internal static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255),
            highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128),
        };
    }

    /// <summary>
    /// A control that can be selected through the EventSystem and moved from with navigation: explicit
    /// links, or automatic (the nearest control in the direction of the move). The tint of the state
    /// (normal, selected, disabled) goes to the target graphic's CanvasRenderer.
    /// </summary>
    public class Selectable : UIBehaviour, IMoveHandler, ISelectHandler, IDeselectHandler
    {
        private static readonly List<Selectable> selectables = new List<Selectable>();

        private Navigation navigationValue = new Navigation { mode = Navigation.Mode.Automatic };
        private ColorBlock colorsValue = ColorBlock.defaultColorBlock;
        private bool interactableValue = true;
        private bool hasSelection;

        public Navigation navigation
        {
            get => navigationValue;
            set => navigationValue = value;
        }

        public ColorBlock colors
        {
            get => colorsValue;
            set
            {
                colorsValue = value;
                ApplyState();
            }
        }

        /// <summary>
        /// A plain property here: setting it applies no tint until the state next changes, unlike
        /// Unity, whose setter applies the current state's transition to the new graphic at once.
        /// </summary>
        public Graphic targetGraphic { get; set; }

        /// <summary>Switching it off deselects the control when it is the current selection.</summary>
        public bool interactable
        {
            get => interactableValue;
            set
            {
                if (interactableValue == value)
                {
                    return;
                }
                interactableValue = value;
                var events = EventSystem.current;
                if (!value && (object)events != null && events.currentSelectedGameObject == gameObject)
                {
                    events.SetSelectedGameObject(null);
                }
                ApplyState();
            }
        }

        /// <summary>Interactable, and no CanvasGroup on it or above it says otherwise.</summary>
        public virtual bool IsInteractable() => interactableValue && CanvasGroup.AllowsInteraction(gameObject);

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!selectables.Contains(this))
            {
                selectables.Add(this);
            }
            var events = EventSystem.current;
            hasSelection = (object)events != null && events.currentSelectedGameObject == gameObject;
            ApplyState();
        }

        protected override void OnDisable()
        {
            selectables.Remove(this);
            hasSelection = false;
            ApplyState();
            base.OnDisable();
        }

        // ---- navigation ----

        public virtual Selectable FindSelectableOnLeft() =>
            Find(navigationValue.selectOnLeft, Navigation.Mode.Horizontal, Vector3.left);

        public virtual Selectable FindSelectableOnRight() =>
            Find(navigationValue.selectOnRight, Navigation.Mode.Horizontal, Vector3.right);

        public virtual Selectable FindSelectableOnUp() =>
            Find(navigationValue.selectOnUp, Navigation.Mode.Vertical, Vector3.up);

        public virtual Selectable FindSelectableOnDown() =>
            Find(navigationValue.selectOnDown, Navigation.Mode.Vertical, Vector3.down);

        private Selectable Find(Selectable explicitTarget, Navigation.Mode axisMode, Vector3 localDirection)
        {
            var mode = navigationValue.mode;
            if (mode == Navigation.Mode.Explicit)
            {
                return explicitTarget;
            }
            if (mode == axisMode || mode == Navigation.Mode.Automatic)
            {
                return FindSelectable(transform.rotation * localDirection);
            }
            return null;
        }

        /// <summary>
        /// The nearest other selectable (active, interactable, navigable) ahead of the edge of this one's
        /// rect in the world direction dir: the largest dot(dir, offset) / |offset|^2.
        /// </summary>
        private Selectable FindSelectable(Vector3 dir)
        {
            dir = dir.normalized;
            var origin = transform.position;
            if (transform is RectTransform own)
            {
                var local = Quaternion.Inverse(transform.rotation) * dir;
                var r = own.rect;
                own.RefreshChain();
                origin = transform.TransformPoint(new Vector3(r.center.x + local.x * r.width * 0.5f, r.center.y + local.y * r.height * 0.5f, 0f));
            }
            Selectable best = null;
            var bestScore = float.NegativeInfinity;
            foreach (var candidate in selectables.ToArray())
            {
                if (candidate == this || !candidate || !candidate.IsActive() || !candidate.IsInteractable() ||
                    candidate.navigationValue.mode == Navigation.Mode.None)
                {
                    continue;
                }
                var target = candidate.transform.position;
                if (candidate.transform is RectTransform rt)
                {
                    rt.RefreshChain();
                    target = rt.TransformPoint(rt.rect.center);
                }
                var offset = target - origin;
                var dot = Vector3.Dot(dir, offset);
                if (dot <= 0f)
                {
                    continue;
                }
                var score = dot / offset.sqrMagnitude;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }
            return best;
        }

        /// <summary>Moves the selection to the control found in the move's direction.</summary>
        public virtual void OnMove(AxisEventData eventData)
        {
            switch (eventData.moveDir)
            {
                case MoveDirection.Left:
                    Navigate(eventData, FindSelectableOnLeft());
                    break;
                case MoveDirection.Right:
                    Navigate(eventData, FindSelectableOnRight());
                    break;
                case MoveDirection.Up:
                    Navigate(eventData, FindSelectableOnUp());
                    break;
                case MoveDirection.Down:
                    Navigate(eventData, FindSelectableOnDown());
                    break;
            }
        }

        private static void Navigate(AxisEventData eventData, Selectable target)
        {
            if ((object)target != null && target && target.IsActive())
            {
                eventData.selectedObject = target.gameObject;
            }
        }

        // ---- selection ----

        public virtual void OnSelect(BaseEventData eventData)
        {
            hasSelection = true;
            ApplyState();
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
            hasSelection = false;
            ApplyState();
        }

        /// <summary>Tints the target graphic for the current state.</summary>
        private void ApplyState()
        {
            if ((object)targetGraphic == null || !targetGraphic)
            {
                return;
            }
            // Only normal, selected and disabled are reached, since this stub handles no pointer
            // enter, down or up, while Unity also shows highlightedColor and pressedColor. The
            // tint is set at once, without Unity's cross-fade over fadeDuration scaled by
            // colorMultiplier, and it is always a color tint, where Unity lets the transition be
            // sprite swap, animation or none.
            var tint = !IsInteractable() ? colorsValue.disabledColor
                : hasSelection ? colorsValue.selectedColor
                : colorsValue.normalColor;
            targetGraphic.canvasRenderer.SetColor(tint);
        }
    }
}
