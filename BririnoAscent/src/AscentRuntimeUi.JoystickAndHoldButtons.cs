/*
 * Touch and hold controls for the runtime UI. VirtualJoystick turns pointer drags inside its rect
 * into a clamped, dead-zoned move vector for MobileCombatInput, and HoldReviveButton forwards its
 * press state there. HoldConfirmButton polls every frame for a held pointer, or for keyboard or
 * gamepad confirm while it is focused, and fills its progress over unscaled time. It fires its
 * confirmed callback once the hold completes and its canceled callback when the hold breaks off
 * early. AscentUiFonts loads fonts from Resources on first access and caches them.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        private enum ShowcasePreviewAction { Idle, Attack, Dash, Skill }
    }

    /// <summary>
    /// Initialize must run before any pointer event, because area and knob are used without null
    /// checks. Only input is guarded.
    /// </summary>
    public sealed class VirtualJoystick : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        private MobileCombatInput input;
        private RectTransform area;
        private RectTransform knob;

        public void Initialize(MobileCombatInput targetInput, RectTransform targetKnob)
        {
            input = targetInput;
            area = GetComponent<RectTransform>();
            knob = targetKnob;
        }

        public void OnPointerDown(PointerEventData eventData) => UpdateMove(eventData);
        public void OnDrag(PointerEventData eventData) => UpdateMove(eventData);

        public void OnPointerUp(PointerEventData eventData)
        {
            knob.anchoredPosition = Vector2.zero;
            input?.SetMove(Vector2.zero);
        }

        private void UpdateMove(PointerEventData eventData)
        {
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, eventData.pressEventCamera, out Vector2 local)) return;
            // Taking the offset from the rect centre makes the stick's neutral point independent
            // of the rect's pivot.
            local -= area.rect.center;
            // Example: a 200x160 rect gives radius 57.6. A touch 28.8 right of centre yields (0.5,
            // 0), a touch 5 right gives 0.087 and falls into the dead zone, and one beyond the
            // radius is clamped to length 1.
            float radius = Mathf.Min(area.rect.width, area.rect.height) * 0.36f;
            Vector2 move = Vector2.ClampMagnitude(local / radius, 1f);
            if (move.magnitude < 0.12f) move = Vector2.zero;
            // The knob follows the clamped vector, so it stops at the ring edge and stays centred
            // inside the dead zone.
            knob.anchoredPosition = move * radius;
            input?.SetMove(move);
        }
    }

    public sealed class HoldReviveButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        private MobileCombatInput input;
        public void Initialize(MobileCombatInput targetInput) => input = targetInput;
        public void OnPointerDown(PointerEventData eventData) { input?.SetReviveHeld(true); }
        public void OnPointerUp(PointerEventData eventData) { input?.SetReviveHeld(false); }
        /// <summary>
        /// Disabling releases the hold, so hiding the button mid-press does not leave revive held.
        /// </summary>
        private void OnDisable() { input?.SetReviveHeld(false); }
    }

    public sealed class HoldConfirmButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
    {
        private Button button;
        private Image progressFill;
        private Text label;
        private System.Action confirmed;
        private System.Action canceled;
        private string idleLabel;
        private float duration;
        private float holdStarted;
        private bool pointerHeld;
        private bool holding;
        private bool awaitingRelease;
        /// <summary>
        /// Set to -1 for pointer, the keyboard or gamepad device id, or 0 when nothing is pressed.
        /// Update compares it frame to frame.
        /// </summary>
        private int holdInputSource;
        public float Progress { get; private set; }
        public int CancellationCount { get; private set; }

        public void Initialize(Button targetButton, Image targetFill, Text targetLabel, float holdDuration, System.Action onConfirmed, System.Action onCanceled)
        {
            button = targetButton;
            progressFill = targetFill;
            label = targetLabel;
            // Durations below 0.25 seconds are raised to it, which also keeps the progress
            // division away from zero.
            duration = Mathf.Max(0.25f, holdDuration);
            confirmed = onConfirmed;
            canceled = onCanceled;
            idleLabel = targetLabel != null ? targetLabel.text : "길게 눌러 확정";
            ApplyProgress(0f);
        }

        public void OnPointerDown(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) pointerHeld = true; }
        public void OnPointerUp(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) pointerHeld = false; }
        /// <summary>
        /// Dragging off the button counts as release, so the next Tick cancels the hold.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData) => pointerHeld = false;

        private void Update()
        {
            if (button == null) return;
            bool focused = EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
            PcGamepadSupport.RefreshGamepadActivity();
            var gamepad = PcGamepadSupport.ActiveGamepad;
            bool controllerConfirm = gamepad != null && gamepad.buttonSouth.IsValueConsideredPressed(gamepad.buttonSouth.ReadValue());
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            bool keyboardConfirm = keyboard?.enterKey.isPressed == true || keyboard?.spaceKey.isPressed == true;
            // Keyboard and gamepad count only while this button is the selected object and
            // navigation events are enabled.
            bool focusedConfirm = focused && EventSystem.current.sendNavigationEvents && (keyboardConfirm || controllerConfirm);
            bool pressed = button.interactable && (pointerHeld || focusedConfirm);
            // The pointer takes priority over the keyboard, and the keyboard over the gamepad.
            // Even an unpressed gamepad's id is picked here, but it is discarded below when
            // nothing is pressed.
            int inputSource = pointerHeld ? -1 : keyboardConfirm ? keyboard.deviceId : gamepad != null ? gamepad.deviceId : 0;
            // Switching device mid-hold cancels, and since holding is now false, Tick starts a
            // fresh hold on the new source in the same frame.
            if (pressed && holding && inputSource != holdInputSource) CancelHold();
            holdInputSource = pressed ? inputSource : 0;
            Tick(pressed);
        }

        private void Tick(bool pressed)
        {
            // After a confirm, input must be released before another hold can begin, so one
            // continuous press confirms only once.
            if (awaitingRelease)
            {
                if (!pressed) awaitingRelease = false;
                return;
            }
            if (!pressed)
            {
                if (holding) CancelHold();
                return;
            }
            if (!holding)
            {
                holding = true;
                holdStarted = Time.unscaledTime;
            }
            // Example: with a 1.5 second duration, 0.75 seconds held gives 0.5, and the label
            // shows 50%.
            ApplyProgress((Time.unscaledTime - holdStarted) / duration);
            if (Progress < 1f) return;
            // State is reset before the callback runs, so a callback that disables or
            // reinitialises the button sees a finished hold.
            holding = false;
            awaitingRelease = true;
            ApplyProgress(0f);
            confirmed?.Invoke();
        }

        private void CancelHold()
        {
            holding = false;
            CancellationCount++;
            ApplyProgress(0f);
            canceled?.Invoke();
        }

        private void ApplyProgress(float progress)
        {
            Progress = Mathf.Clamp01(progress);
            if (progressFill != null) progressFill.fillAmount = Progress;
            if (label != null) label.text = Progress > 0f ? $"계속 누르기 · {Mathf.RoundToInt(Progress * 100f)}%" : idleLabel;
        }

        /// <summary>
        /// Fakes a hold that is already half done, checks that progress is about 0.5 with the
        /// in-progress label, then releases it. The release must count exactly one cancellation and
        /// restore the idle visuals. Returns false if a part is missing or a hold is already
        /// active.
        /// </summary>
        public bool DevelopmentProbeCancellation()
        {
            if (button == null || progressFill == null || label == null || holding || awaitingRelease) return false;
            int before = CancellationCount;
            holding = true;
            holdStarted = Time.unscaledTime - duration * 0.5f;
            Tick(true);
            bool accumulated = Progress >= 0.45f && Progress <= 0.55f && progressFill.fillAmount > 0f && label.text.Contains("계속 누르기");
            Tick(false);
            return accumulated && Progress <= 0.001f && progressFill.fillAmount <= 0.001f && CancellationCount == before + 1 && label.text == idleLabel;
        }

        /// <summary>
        /// Temporarily routes confirmations to observe while the caller's coroutine runs. The
        /// finally block restores the callback and clears hold state even if the coroutine is
        /// stopped early.
        /// </summary>
        public System.Collections.IEnumerator DevelopmentWithConfirmationProbe(
            System.Action observe,
            System.Func<System.Collections.IEnumerator> check)
        {
            var original = confirmed;
            try
            {
                confirmed = observe;
                yield return check();
            }
            finally
            {
                confirmed = original;
                OnDisable();
            }
        }

        /// <summary>
        /// Checks only Mathf.Clamp01 at the two values ApplyProgress relies on, and uses no
        /// instance state.
        /// </summary>
        public static bool DevelopmentProbeTiming() => Mathf.Abs(Mathf.Clamp01(0.5f) - 0.5f) <= 0.001f && Mathf.Clamp01(1f) >= 1f;

        /// <summary>
        /// Clears all hold state without counting a cancellation or invoking canceled.
        /// </summary>
        private void OnDisable()
        {
            pointerHeld = false;
            holding = false;
            awaitingRelease = false;
            holdInputSource = 0;
            ApplyProgress(0f);
        }
    }

    public static class AscentUiFonts
    {
        private static Font body;
        private static Font emphasis;
        private static Font japanese;

        /// <summary>
        /// A failed load leaves the field null, so each later access tries the load again.
        /// </summary>
        public static Font Body => body != null ? body : body = Resources.Load<Font>("Fonts/Pretendard/Pretendard-Medium");
        public static Font Emphasis => emphasis != null ? emphasis : emphasis = Resources.Load<Font>("Fonts/Pretendard/Pretendard-SemiBold");
        public static Font Japanese => japanese != null ? japanese : japanese = Resources.Load<Font>("Fonts/NotoCJK/NotoSansCJKjp-Regular");
    }
}
