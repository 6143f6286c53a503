/*
 * Keeps the timed camera effects of combat in one scene component: shake, zoom kicks, boss phase,
 * arrival and defeat focus, hit-stop and a recovery fade. Static entry points find the component
 * lazily and store start and end times on Time.realtimeSinceStartup, so Time.timeScale doesn't
 * stretch them. The camera side reads the results through ZoomKick, GetPositionOffset, the TryGet
 * focus methods and RecoveryFadeAlpha, which recompute from the clock on every read. Most curves
 * are a sine bump sin(t·π) that rises from zero to its peak halfway through and falls back.
 * Initialize must supply the game before impulses or phase focus can play, and static counters
 * record what was played or skipped.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed class CombatCameraFeedback : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only by the same object; static calls look for a
        /// replacement with FindFirstObjectByType while it is null.
        /// </summary>
        private static CombatCameraFeedback instance;
        private AscentGame game;
        private float shakeMagnitude;
        private float shakeDuration;
        private float shakeEndTime;
        private float zoomKick;
        private float bossPhaseFocusStartTime;
        private float bossPhaseFocusEndTime;
        private float bossPhaseFocusZoom;
        private float bossArrivalFocusStartTime;
        private float bossArrivalFocusEndTime;
        private float bossArrivalFocusZoom;
        /// <summary>
        /// Peak focus weight of the current arrival, 0.52 for a boss and 0.34 for a specialist,
        /// which is how SpecialistArrivalFocusActive tells them apart.
        /// </summary>
        private float bossArrivalFocusWeight;
        private Vector3 bossArrivalFocusPosition;
        private float bossDefeatFocusStartTime;
        private float bossDefeatFocusEndTime;
        private Vector3 bossDefeatFocusPosition;
        private float hitStopEndTime;
        /// <summary>
        /// True only while this component has paused character and enemy presentation, so Update
        /// and ClearEffects unpause only what it paused.
        /// </summary>
        private bool ownsHitStop;
        private float recoveryFadeStartTime;
        private float recoveryFadeEndTime;
        private float recoveryFadePeak;

        public float ZoomKick
        {
            get
            {
                float phaseKick = 0f;
                if (Time.realtimeSinceStartup < bossPhaseFocusEndTime)
                {
                    // The 0.01 floor keeps the division finite if start and end coincide; the
                    // clamped t then runs from 0 to 1 across the window.
                    float duration = Mathf.Max(0.01f, bossPhaseFocusEndTime - bossPhaseFocusStartTime);
                    float t = Mathf.Clamp01((Time.realtimeSinceStartup - bossPhaseFocusStartTime) / duration);
                    phaseKick = bossPhaseFocusZoom * Mathf.Sin(t * Mathf.PI);
                }
                float arrivalKick = 0f;
                if (Time.realtimeSinceStartup < bossArrivalFocusEndTime)
                {
                    float duration = Mathf.Max(0.01f, bossArrivalFocusEndTime - bossArrivalFocusStartTime);
                    float t = Mathf.Clamp01((Time.realtimeSinceStartup - bossArrivalFocusStartTime) / duration);
                    // Arrival zoom is scaled by MotionScale here at read time, while phase zoom
                    // has it folded in when it is set.
                    arrivalKick = bossArrivalFocusZoom * AccessibilitySettings.MotionScale * Mathf.Sin(t * Mathf.PI);
                }
                float defeatKick = 0f;
                if (Time.realtimeSinceStartup < bossDefeatFocusEndTime)
                {
                    float duration = Mathf.Max(0.01f, bossDefeatFocusEndTime - bossDefeatFocusStartTime);
                    float t = Mathf.Clamp01((Time.realtimeSinceStartup - bossDefeatFocusStartTime) / duration);
                    // Defeat zoom peaks at 5.2 times MotionScale halfway through its 1.65 second
                    // window, about 0.825 seconds in.
                    defeatKick = 5.2f * AccessibilitySettings.MotionScale * Mathf.Sin(t * Mathf.PI);
                }
                // Overlapping effects don't add up: the strongest single kick wins.
                return Mathf.Max(zoomKick, Mathf.Max(phaseKick, Mathf.Max(arrivalKick, defeatKick)));
            }
        }

        public static int BossPhaseFocusSequence { get; private set; }
        public static int BossArrivalFocusSequence { get; private set; }
        public static int SpecialistArrivalFocusSequence { get; private set; }
        public static bool BossPhaseFocusActive => instance != null && Time.realtimeSinceStartup < instance.bossPhaseFocusEndTime;
        public static bool BossArrivalFocusActive => instance != null && Time.realtimeSinceStartup < instance.bossArrivalFocusEndTime;
        /// <summary>
        /// Both arrival kinds share one window; boss arrival stores weight 0.52 and specialist
        /// 0.34, so only a weight below 0.52 counts as specialist.
        /// </summary>
        public static bool SpecialistArrivalFocusActive => instance != null
            && Time.realtimeSinceStartup < instance.bossArrivalFocusEndTime
            && instance.bossArrivalFocusWeight < 0.52f;
        public static bool BossDefeatFocusActive => instance != null && Time.realtimeSinceStartup < instance.bossDefeatFocusEndTime;
        public static int RecoveryTransitionSequence { get; private set; }
        public static int RecoveryTransitionStageMask { get; private set; }
        public static int BossRuneHitImpulses { get; private set; }
        public static int BossRuneDodgeImpulses { get; private set; }
        public static int BossRuneInterceptImpulses { get; private set; }
        public static float LastBossRuneResultPresentationAge { get; private set; }
        public static int BossRuneResultLateImpulsesSkipped { get; private set; }
        public static float LastSurvivalResultPresentationAge { get; private set; }
        public static int SurvivalResultImpulsesPlayed { get; private set; }
        public static int SurvivalResultLateImpulsesSkipped { get; private set; }
        /// <summary>
        /// Zero when no instance exists.
        /// </summary>
        public static float RecoveryFadeAlpha => instance?.GetRecoveryFadeAlpha() ?? 0f;
        private void Awake() => instance = this;

        public void Initialize(AscentGame targetGame)
        {
            game = targetGame;
        }

        public static void Impulse(float shake, float duration, float zoom = 0f, float hitStop = 0f)
        {
            // The lazy lookup covers calls made before Awake has run or after the previous
            // instance was destroyed.
            if (instance == null) instance = FindFirstObjectByType<CombatCameraFeedback>();
            instance?.ApplyImpulse(shake, duration, zoom, hitStop);
        }

        public static void ResetEffects()
        {
            instance?.ClearEffects(restoreTime: true);
        }

        public static bool PlayBossRuneResult(bool hit, bool dodged, bool intercepted, float presentationAge = 0f)
        {
            // Negative ages count as zero. Results 0.5 seconds old or older are counted as skipped
            // instead of played, and the call returns false.
            presentationAge = Mathf.Max(0f, presentationAge);
            if (presentationAge >= 0.5f)
            {
                BossRuneResultLateImpulsesSkipped++;
                return false;
            }
            LastBossRuneResultPresentationAge = presentationAge;
            // At most one impulse plays per result: intercept takes precedence over dodge, and
            // dodge over hit. Only a hit carries a hit-stop.
            if (intercepted)
            {
                BossRuneInterceptImpulses++;
                ApplyBossRuneImpulse(0.1f, 0.46f, 0.9f, 0f, presentationAge);
            }
            else if (dodged)
            {
                BossRuneDodgeImpulses++;
                ApplyBossRuneImpulse(0.045f, 0.42f, 0.45f, 0f, presentationAge);
            }
            else if (hit)
            {
                BossRuneHitImpulses++;
                ApplyBossRuneImpulse(0.15f, 0.5f, 1.3f, 0.018f, presentationAge);
            }
            // True whenever any flag is set, even if no instance exists or ApplyImpulse ignores
            // the impulse.
            return hit || dodged || intercepted;
        }

        public static bool PlaySurvivalResult(
            float shake,
            float duration,
            float zoom,
            float presentationAge = 0f)
        {
            presentationAge = Mathf.Max(0f, presentationAge);
            LastSurvivalResultPresentationAge = presentationAge;
            // Unlike boss rune results, the cutoff is the impulse's own duration; for example,
            // duration 0.4 with age 0.4 is skipped.
            if (presentationAge >= duration)
            {
                SurvivalResultLateImpulsesSkipped++;
                return false;
            }
            // Counted as played before the instance lookup, so the count includes calls that find
            // no component.
            SurvivalResultImpulsesPlayed++;
            if (instance == null) instance = FindFirstObjectByType<CombatCameraFeedback>();
            instance?.ApplyImpulse(shake, duration, zoom, 0f, presentationAge);
            return true;
        }

        private static void ApplyBossRuneImpulse(
            float shake,
            float duration,
            float zoom,
            float hitStop,
            float presentationAge)
        {
            if (instance == null) instance = FindFirstObjectByType<CombatCameraFeedback>();
            instance?.ApplyImpulse(shake, duration, zoom, hitStop, presentationAge);
        }

        public static void PlayBossPhaseFocus(int phase)
        {
            if (instance == null) instance = FindFirstObjectByType<CombatCameraFeedback>();
            instance?.ApplyBossPhaseFocus(phase);
        }

        public static void PlayBossArrivalFocus(Vector3 position, float duration)
        {
            if (instance == null) instance = FindFirstObjectByType<CombatCameraFeedback>();
            // The sequence counter below advances only when the focus is actually applied.
            if (instance == null || AccessibilitySettings.MotionScale <= 0f) return;
            instance.ApplyArrivalFocus(
                position,
                duration,
                4.4f * (Application.isMobilePlatform ? 0.78f : 1f),
                0.52f);
            BossArrivalFocusSequence++;
        }

        public static void PlaySpecialistArrivalFocus(Vector3 position, float duration)
        {
            if (instance == null) instance = FindFirstObjectByType<CombatCameraFeedback>();
            if (instance == null || AccessibilitySettings.MotionScale <= 0f) return;
            instance.ApplyArrivalFocus(
                position,
                duration,
                2.25f * (Application.isMobilePlatform ? 0.82f : 1f),
                0.34f);
            SpecialistArrivalFocusSequence++;
        }

        private void ApplyArrivalFocus(Vector3 position, float duration, float zoom, float weight)
        {
            bossArrivalFocusStartTime = Time.realtimeSinceStartup;
            // Windows shorter than half a second are lengthened to 0.5. A new arrival replaces any
            // running one rather than merging with it.
            bossArrivalFocusEndTime = bossArrivalFocusStartTime + Mathf.Max(0.5f, duration);
            bossArrivalFocusPosition = position;
            bossArrivalFocusZoom = zoom;
            bossArrivalFocusWeight = weight;
        }

        private void ApplyBossPhaseFocus(int phase)
        {
            // Phase focus is suppressed while paused, during the hero intro, after the run ends,
            // or with motion turned off. Unlike arrival and defeat focus, it also needs Initialize
            // to have supplied the game.
            if (game == null || game.IsPaused || game.IsHeroIntroPlaying || game.IsRunOver || game.IsRunComplete
                || AccessibilitySettings.MotionScale <= 0f)
                return;
            bossPhaseFocusStartTime = Time.realtimeSinceStartup;
            bossPhaseFocusEndTime = bossPhaseFocusStartTime + (phase >= 3 ? 0.88f : 0.72f);
            // On desktop with scale 1, phase 3 gives zoom 4.6 over 0.88 s and phase 2 gives 3.6
            // over 0.72 s.
            bossPhaseFocusZoom = (phase >= 3 ? 4.6f : 3.6f) * (Application.isMobilePlatform ? 0.78f : 1f)
                * AccessibilitySettings.MotionScale;
            BossPhaseFocusSequence++;
        }

        public static void PlayBossDefeatFocus(Vector3 position)
        {
            if (instance == null) instance = FindFirstObjectByType<CombatCameraFeedback>();
            if (instance == null || AccessibilitySettings.MotionScale <= 0f) return;
            // Defeat focus has a fixed 1.65 second window, and a repeat call restarts it.
            instance.bossDefeatFocusStartTime = Time.realtimeSinceStartup;
            instance.bossDefeatFocusEndTime = instance.bossDefeatFocusStartTime + 1.65f;
            instance.bossDefeatFocusPosition = position;
        }

        public static void PlayHostRecoveryTransition(HostRecoveryTransitionStage stage)
        {
            // None plays nothing and leaves the counters untouched.
            if (stage == HostRecoveryTransitionStage.None) return;
            if (instance == null) instance = FindFirstObjectByType<CombatCameraFeedback>();
            if (instance == null) return;
            instance.recoveryFadeStartTime = Time.realtimeSinceStartup;
            // Complete and Failed fade over 0.72 seconds, and every other stage over 0.48.
            instance.recoveryFadeEndTime = instance.recoveryFadeStartTime + (stage == HostRecoveryTransitionStage.Complete
                || stage == HostRecoveryTransitionStage.Failed ? 0.72f : 0.48f);
            instance.recoveryFadePeak = stage switch
            {
                HostRecoveryTransitionStage.Synchronizing => 0.72f,
                HostRecoveryTransitionStage.WaitingForHost
                    or HostRecoveryTransitionStage.BecomingHost => 0.50f,
                HostRecoveryTransitionStage.Reconnecting => 0.38f,
                HostRecoveryTransitionStage.Restoring => 0.30f,
                HostRecoveryTransitionStage.Complete => 0.44f,
                _ => 0.82f,
            };
            RecoveryTransitionSequence++;
            // Records every stage seen as one bit at position (byte)stage.
            RecoveryTransitionStageMask |= 1 << (byte)stage;
        }

        /// <summary>
        /// Each new transition restarts the curve from zero; for example, with peak 0.72 over 0.48
        /// s the alpha is 0.72 at 0.24 s.
        /// </summary>
        private float GetRecoveryFadeAlpha()
        {
            if (Time.realtimeSinceStartup >= recoveryFadeEndTime) return 0f;
            float duration = Mathf.Max(0.01f, recoveryFadeEndTime - recoveryFadeStartTime);
            float t = Mathf.Clamp01((Time.realtimeSinceStartup - recoveryFadeStartTime) / duration);
            return Mathf.Sin(t * Mathf.PI) * recoveryFadePeak;
        }

        /// <summary>
        /// position is written even when false is returned. weight peaks at 0.62 times MotionScale
        /// in the middle of the window.
        /// </summary>
        public bool TryGetBossDefeatFocus(out Vector3 position, out float weight)
        {
            position = bossDefeatFocusPosition;
            weight = 0f;
            if (Time.realtimeSinceStartup >= bossDefeatFocusEndTime) return false;
            float duration = Mathf.Max(0.01f, bossDefeatFocusEndTime - bossDefeatFocusStartTime);
            float t = Mathf.Clamp01((Time.realtimeSinceStartup - bossDefeatFocusStartTime) / duration);
            weight = Mathf.Sin(t * Mathf.PI) * 0.62f * AccessibilitySettings.MotionScale;
            return true;
        }

        public bool TryGetBossArrivalFocus(out Vector3 position, out float weight)
        {
            position = bossArrivalFocusPosition;
            weight = 0f;
            if (Time.realtimeSinceStartup >= bossArrivalFocusEndTime) return false;
            float duration = Mathf.Max(0.01f, bossArrivalFocusEndTime - bossArrivalFocusStartTime);
            float t = Mathf.Clamp01((Time.realtimeSinceStartup - bossArrivalFocusStartTime) / duration);
            // For example, a boss arrival at t = 0.5 with MotionScale 1 gives weight 0.52.
            weight = Mathf.Sin(t * Mathf.PI) * bossArrivalFocusWeight * AccessibilitySettings.MotionScale;
            return true;
        }

        private void ApplyImpulse(
            float shake,
            float duration,
            float zoom,
            float hitStop,
            float presentationAge = 0f)
        {
            // Impulses are dropped, not queued, while the game is missing, paused, in the hero
            // intro or finished.
            if (game == null || game.IsPaused || game.IsHeroIntroPlaying || game.IsRunOver || game.IsRunComplete) return;
            float accessibilityScale = AccessibilitySettings.MotionScale;
            if (accessibilityScale <= 0f) return;
            // An expired shake is reset so its old magnitude can't win the Max below; a live one
            // keeps the larger of old and new.
            if (Time.realtimeSinceStartup >= shakeEndTime)
            {
                shakeMagnitude = 0f;
                shakeDuration = 0f;
            }
            // Shake and zoom are cut to 0.68 on mobile, while hit-stop below uses only the
            // accessibility scale.
            float strength = (Application.isMobilePlatform ? 0.68f : 1f) * accessibilityScale;
            // presentationAge is how late the impulse arrives, and that lateness is taken off
            // duration, zoom and hit-stop. On desktop with scale 1, a boss rune hit (0.5 s, zoom
            // 1.3, hit-stop 0.018) at age 0.2 shakes for 0.3 s, its zoom 1.3 − 2.2 clamps to 0,
            // and the hit-stop is skipped.
            float remainingDuration = Mathf.Max(0f, duration - presentationAge);
            if (remainingDuration <= 0f) return;
            shakeMagnitude = Mathf.Max(shakeMagnitude, shake * strength);
            // The full duration is kept, so a late impulse's fade in GetPositionOffset starts
            // below full strength, for example 0.3 / 0.5 = 0.6.
            shakeDuration = Mathf.Max(0.01f, duration);
            shakeEndTime = Mathf.Max(shakeEndTime, Time.realtimeSinceStartup + remainingDuration);
            // The penalty of 11 per second of age matches the decay rate in Update, so a late zoom
            // starts where it would have decayed to.
            zoomKick = Mathf.Max(zoomKick, Mathf.Max(0f, zoom * strength - presentationAge * 11f));
            float remainingHitStop = hitStop * accessibilityScale - presentationAge;
            if (remainingHitStop <= 0f) return;
            // Overlapping hit-stops extend to the latest end time.
            hitStopEndTime = Mathf.Max(hitStopEndTime, Time.realtimeSinceStartup + remainingHitStop);
            CharacterVisual.SetCombatPresentationPaused(true);
            EnemyVisual.SetCombatPresentationPaused(true);
            ownsHitStop = true;
        }

        private void Update()
        {
            // Unscaled delta time keeps the decay on the same real-time clock as the stored
            // timestamps.
            zoomKick = Mathf.MoveTowards(zoomKick, 0f, Time.unscaledDeltaTime * 11f);
            // Presentation is unpaused once, on the first frame after the hit-stop ends.
            if (!ownsHitStop || Time.realtimeSinceStartup < hitStopEndTime) return;
            ownsHitStop = false;
            CharacterVisual.SetCombatPresentationPaused(false);
            EnemyVisual.SetCombatPresentationPaused(false);
        }

        /// <summary>
        /// Returns an offset along the camera's right and up axes for the caller to add, or zero
        /// once the shake has ended.
        /// </summary>
        public Vector3 GetPositionOffset(Transform cameraTransform)
        {
            float remaining = shakeEndTime - Time.realtimeSinceStartup;
            if (remaining <= 0f) return Vector3.zero;
            float strength = Mathf.Clamp01(remaining / shakeDuration);
            // The two axes use different frequencies so the motion doesn't trace a straight line,
            // and the vertical swing is 0.72 of the horizontal.
            float phase = Time.realtimeSinceStartup * 73f;
            float horizontal = Mathf.Sin(phase * 1.13f) * shakeMagnitude * strength;
            float vertical = Mathf.Cos(phase * 1.71f) * shakeMagnitude * strength * 0.72f;
            return cameraTransform.right * horizontal + cameraTransform.up * vertical;
        }

        /// <summary>
        /// Zeroes every timed effect so all getters report nothing; the sequence and result
        /// counters keep their values.
        /// </summary>
        private void ClearEffects(bool restoreTime)
        {
            shakeMagnitude = 0f;
            shakeEndTime = 0f;
            zoomKick = 0f;
            bossPhaseFocusStartTime = 0f;
            bossPhaseFocusEndTime = 0f;
            bossPhaseFocusZoom = 0f;
            bossArrivalFocusStartTime = 0f;
            bossArrivalFocusEndTime = 0f;
            bossArrivalFocusZoom = 0f;
            bossArrivalFocusWeight = 0f;
            bossDefeatFocusStartTime = 0f;
            bossDefeatFocusEndTime = 0f;
            recoveryFadeStartTime = 0f;
            recoveryFadeEndTime = 0f;
            recoveryFadePeak = 0f;
            hitStopEndTime = 0f;
            if (restoreTime && ownsHitStop)
            {
                CharacterVisual.SetCombatPresentationPaused(false);
                EnemyVisual.SetCombatPresentationPaused(false);
            }
            ownsHitStop = false;
        }

        /// <summary>
        /// Disabling clears effects so a pause started by a hit-stop isn't left in place.
        /// </summary>
        private void OnDisable()
        {
            ClearEffects(restoreTime: true);
        }

        private void OnDestroy()
        {
            // Another instance may already have replaced this one, so only a matching reference is
            // cleared.
            if (instance == this) instance = null;
        }
    }
}
