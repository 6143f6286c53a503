/*
 * Runs a development-only check of two-gamepad ownership as a coroutine. It snapshots the
 * controller-notice UI, the selected object and the UI actions asset's device list, then yields
 * the routed scenario from AscentInputRouter.DevelopmentWithTwoRoutedGamepads, which runs the
 * probe's removal, reconnect and resume lifecycle. Afterwards the snapshot is written back and the
 * callback gets the result. If any precondition fails, the callback gets false and nothing is
 * snapshotted. Dispose also restores the snapshot if the sequence is abandoned or throws while the
 * scenario is pending.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        /// <summary>
        /// Each call builds a fresh sequence in state 0; completed is invoked exactly once on a
        /// normal run, with false when the probe is skipped.
        /// </summary>
        public IEnumerator DevelopmentProbeTwoGamepadOwnership(System.Action<bool> completed)
        {
            return new TwoGamepadOwnershipSequence(0) { ui = this, completed = completed };
        }

        private sealed partial class TwoGamepadOwnershipSequence : IEnumerator<object>, IEnumerator, System.IDisposable
        {
            /// <summary>
            /// States are 0 (not started), -3 (inside the region whose exit must restore the
            /// snapshot), 1 (suspended on the routed scenario) and -1 (finished, nothing to
            /// restore).
            /// </summary>
            private int state;

            /// <summary>
            /// Holds the routed-scenario enumerator yielded by the single step that returns true.
            /// </summary>
            private object current;

            public AscentRuntimeUi ui;

            public System.Action<bool> completed;

            /// <summary>
            /// Carries the UI, input module and gamepad support into the scenario callback, and
            /// collects its passed flag and case count.
            /// </summary>
            private TwoGamepadOwnershipProbe probe;

            private GameObject savedSelection;

            /// <summary>
            /// Nullable because the actions asset's device list can be unset; it is written back
            /// as-is, null included.
            /// </summary>
            private ReadOnlyArray<InputDevice>? savedDevices;

            private bool savedNoticeActive;

            private string savedNoticeTitle;

            private string savedNoticeBody;

            private float savedNoticeVisibleUntil;

            private bool savedFallbackAcknowledged;

            private bool savedNoticeConnected;

            private int savedDisconnectPresentations;

            private int savedReconnectPresentations;

            private bool savedDisconnectPausedGame;

            [System.Diagnostics.DebuggerHiddenAttribute]
            public TwoGamepadOwnershipSequence(int initialState)
            {
                this.state = initialState;
            }

            [System.Diagnostics.DebuggerHiddenAttribute]
            void System.IDisposable.Dispose()
            {
                int currentState = this.state;
                // Restore runs in state -3 and in state 1, where the routed scenario is suspended
                // inside the protected region.
                if (currentState == -3 || currentState == 1)
                {
                    try
                    {
                    }
                    finally
                    {
                        this.RestoreSavedState();
                    }
                }
            }

            object IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHiddenAttribute]
                get => this.current;
            }

            [System.Diagnostics.DebuggerHiddenAttribute]
            void IEnumerator.Reset()
            {
                // Rewinding is refused, so a rerun needs a new call to
                // DevelopmentProbeTwoGamepadOwnership.
                throw new System.NotSupportedException();
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHiddenAttribute]
                get => this.current;
            }

            bool IEnumerator.MoveNext()
            {
                // Stays false if any case throws, which sends the finally block into Dispose.
                bool completedWithoutException = false;
                bool hasNext = false;
                try
                {
                    switch (this.state)
                    {
                        case 0:
                            // Setting -1 before the checks means a skip or an exception here
                            // leaves Dispose with nothing to restore, since no snapshot exists
                            // yet.
                            this.state = -1;
                            this.probe = new TwoGamepadOwnershipProbe();
                            this.probe.ui = this.ui;
                            this.probe.module = EventSystem.current?.GetComponent<InputSystemUIInputModule>();
                            this.probe.support = Object.FindFirstObjectByType<PcGamepadSupport>();
                            // The probe runs only when loop validation is on, settings are hidden,
                            // a game exists and is unpaused, the module has an actions asset,
                            // gamepad support exists and no network session is active.
                            bool skip = true;
                            if (DevelopmentStorageScope.RunLoopValidation && !this.ui.settingsVisible && this.ui.game != null && !this.ui.game.IsPaused)
                            {
                                InputActionAsset actionsAsset = this.probe.module?.actionsAsset;
                                if (actionsAsset != null && this.probe.support != null)
                                {
                                    skip = this.ui.HasActiveNetworkSession();
                                }
                            }
                            if (skip)
                            {
                                this.completed(false);
                                break;
                            }
                            // Every field captured here is written back by RestoreSavedState, so
                            // anything the scenario changes must be listed in both places.
                            this.savedSelection = EventSystem.current.currentSelectedGameObject;
                            this.savedDevices = this.probe.module.actionsAsset.devices;
                            this.savedNoticeActive = this.ui.controllerConnectionPanel.gameObject.activeSelf;
                            this.savedNoticeTitle = this.ui.controllerConnectionTitleText.text;
                            this.savedNoticeBody = this.ui.controllerConnectionBodyText.text;
                            this.savedNoticeVisibleUntil = this.ui.controllerConnectionVisibleUntil;
                            this.savedFallbackAcknowledged = this.ui.controllerFallbackAcknowledged;
                            this.savedNoticeConnected = this.ui.controllerNoticeConnected;
                            this.savedDisconnectPresentations = this.ui.ControllerDisconnectPresentations;
                            this.savedReconnectPresentations = this.ui.ControllerReconnectPresentations;
                            this.savedDisconnectPausedGame = this.ui.ControllerDisconnectPausedGame;
                            this.probe.passed = true;
                            // The counters start fresh; the scenario sets passed false on a
                            // failure and adds to cases.
                            this.probe.cases = 0;
                            // Entering -3 before calling the router means an exception from
                            // DevelopmentWithTwoRoutedGamepads still restores the snapshot through
                            // Dispose.
                            this.state = -3;
                            this.current = AscentInputRouter.DevelopmentWithTwoRoutedGamepads(this.probe.ExerciseRemovalReconnectResumeLifecycle);
                            // While suspended in state 1, disposing the enumerator restores the
                            // snapshot.
                            this.state = 1;
                            hasNext = true;
                            break;
                        case 1:
                            // Resumption means the routed scenario finished, so the snapshot is
                            // restored before the result is judged.
                            this.state = -3;
                            this.RestoreSavedState();
                            // Both conditions must hold: for example, passed true with 21 cases
                            // still reports false.
                            bool passed = this.probe.passed && this.probe.cases == 22;
                            Debug.Log(string.Format("[TwoGamepadOwnershipSummary] passed={0} cases={1} syntheticDevices=True realOwnerPolling=True holdConfirmationIntercepted=True", passed, this.probe.cases));
                            this.completed(passed);
                            break;
                    }
                    completedWithoutException = true;
                }
                finally
                {
                    // Any exception leaves completedWithoutException false, so Dispose runs and,
                    // in state -3, restores the saved state before the exception propagates.
                    if (!completedWithoutException)
                    {
                        ((System.IDisposable)this).Dispose();
                    }
                }
                // True only on the step that yields the scenario; the skip and result steps end
                // the coroutine.
                return hasNext;
            }

            private void RestoreSavedState()
            {
                // Moving to -1 first stops a later Dispose, or one reached from an exception
                // inside this method, from restoring a second time.
                this.state = -1;
                // Reconnect navigation and resume-waiting state are cleared, and settings and
                // pause are closed, because the scenario may leave them active.
                this.ui.RestoreReconnectNavigation();
                this.ui.reconnectResumeNeedsNeutral = false;
                this.ui.reconnectResumeDevice = null;
                if (this.ui.settingsVisible)
                    this.ui.ToggleSettings();
                if (this.ui.game.IsPaused)
                    this.ui.game.TogglePause();
                // The device list goes back before transient input is cleared, so input from the
                // scenario's devices does not carry over.
                this.probe.module.actionsAsset.devices = this.savedDevices;
                this.ui.game.Player.ClearTransientInput();
                // The notice panel, its texts, timer, flags and presentation counters go back to
                // their captured values.
                this.ui.controllerConnectionPanel.gameObject.SetActive(this.savedNoticeActive);
                this.ui.controllerConnectionTitleText.text = this.savedNoticeTitle;
                this.ui.controllerConnectionBodyText.text = this.savedNoticeBody;
                this.ui.controllerConnectionVisibleUntil = this.savedNoticeVisibleUntil;
                this.ui.controllerFallbackAcknowledged = this.savedFallbackAcknowledged;
                this.ui.controllerNoticeConnected = this.savedNoticeConnected;
                this.ui.ControllerDisconnectPresentations = this.savedDisconnectPresentations;
                this.ui.ControllerReconnectPresentations = this.savedReconnectPresentations;
                this.ui.ControllerDisconnectPausedGame = this.savedDisconnectPausedGame;
                // The selection is restored last, after the panels it may belong to have their
                // saved visibility.
                EventSystem.current.SetSelectedGameObject(this.savedSelection);
            }
        }
    }
}
