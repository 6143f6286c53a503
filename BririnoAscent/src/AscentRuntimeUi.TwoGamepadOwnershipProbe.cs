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
        public IEnumerator DevelopmentProbeTwoGamepadOwnership(System.Action<bool> completed)
        {
            return new hc(0) { fgn = this, completed = completed };
        }

        private sealed partial class hc : IEnumerator<object>, IEnumerator, System.IDisposable
        {
            private int fgl;

            private object fgm;

            public AscentRuntimeUi fgn;

            public System.Action<bool> completed;

            private TwoGamepadOwnershipProbe fgo;

            private GameObject fgp;

            private ReadOnlyArray<InputDevice>? fgq;

            private bool fgr;

            private string fgs;

            private string fgt;

            private float fgu;

            private bool fgv;

            private bool fgw;

            private int fgx;

            private int fgy;

            private bool fgz;

            [System.Diagnostics.DebuggerHiddenAttribute]
            public hc(int A_1)
            {
                this.fgl = A_1;
            }

            [System.Diagnostics.DebuggerHiddenAttribute]
            void System.IDisposable.Dispose()
            {
                int num = this.fgl;
                // Restore runs in state -3 and in state 1, where the routed scenario is suspended
                // inside the protected region.
                if (num == -3 || num == 1)
                {
                    try
                    {
                    }
                    finally
                    {
                        this.fha();
                    }
                }
            }

            object IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHiddenAttribute]
                get => this.fgm;
            }

            [System.Diagnostics.DebuggerHiddenAttribute]
            void IEnumerator.Reset()
            {
                throw new System.NotSupportedException();
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHiddenAttribute]
                get => this.fgm;
            }

            bool IEnumerator.MoveNext()
            {
                bool result = false;
                bool result2 = false;
                try
                {
                    switch (this.fgl)
                    {
                        // First step: build the shared scenario state, then decide whether the
                        // check can run at all.
                        case 0:
                            this.fgl = -1;
                            this.fgo = new TwoGamepadOwnershipProbe();
                            this.fgo.ui = this.fgn;
                            this.fgo.module = EventSystem.current?.GetComponent<InputSystemUIInputModule>();
                            this.fgo.support = Object.FindFirstObjectByType<PcGamepadSupport>();
                            bool skip = true;
                            // The scenario runs only when loop validation is enabled, settings are
                            // closed, a game exists and is not paused; otherwise it completes as
                            // failed without touching any state.
                            if (DevelopmentStorageScope.RunLoopValidation && !this.fgn.settingsVisible && this.fgn.game != null && !this.fgn.game.IsPaused)
                            {
                                InputActionAsset actionsAsset = this.fgo.module?.actionsAsset;
                                if (actionsAsset != null && this.fgo.support != null)
                                {
                                    // An active network session also skips the check, since
                                    // rerouting devices would affect a live session.
                                    skip = this.fgn.HasActiveNetworkSession();
                                }
                            }
                            if (skip)
                            {
                                this.completed(false);
                                break;
                            }
                            // Snapshot everything the scenario mutates (selection, device list,
                            // notice panel text and timing, acknowledgement and counters) so the
                            // restore step can put it back exactly.
                            this.fgp = EventSystem.current.currentSelectedGameObject;
                            this.fgq = this.fgo.module.actionsAsset.devices;
                            this.fgr = this.fgn.controllerConnectionPanel.gameObject.activeSelf;
                            this.fgs = this.fgn.controllerConnectionTitleText.text;
                            this.fgt = this.fgn.controllerConnectionBodyText.text;
                            this.fgu = this.fgn.controllerConnectionVisibleUntil;
                            this.fgv = this.fgn.controllerFallbackAcknowledged;
                            this.fgw = this.fgn.controllerNoticeConnected;
                            this.fgx = this.fgn.ControllerDisconnectPresentations;
                            this.fgy = this.fgn.ControllerReconnectPresentations;
                            this.fgz = this.fgn.ControllerDisconnectPausedGame;
                            this.fgo.passed = true;
                            this.fgo.cases = 0;
                            // State -3 marks the window in which Dispose must run the restore
                            // step; it is set before the routed scenario is handed out as the
                            // current item.
                            this.fgl = -3;
                            // The router drives the scenario with a synthetic keyboard and two
                            // gamepads; the nested enumerator is yielded so the caller runs it to
                            // completion before resuming here.
                            this.fgm = AscentInputRouter.DevelopmentWithTwoRoutedGamepads(delegate(Keyboard sched, Gamepad player, Gamepad worker)
                            {
                                return this.fgo.ExerciseRemovalReconnectResumeLifecycle(sched, player, worker);
                            });
                            this.fgl = 1;
                            result2 = true;
                            break;
                        case 1:
                            this.fgl = -3;
                            this.fha();
                            // Passing requires both no failed case and exactly 22 cases; a
                            // scenario that stops early or runs extra cases fails even if every
                            // case it ran passed.
                            bool passed = this.fgo.passed && this.fgo.cases == 22;
                            Debug.Log(string.Format("[TwoGamepadOwnershipSummary] passed={0} cases={1} syntheticDevices=True realOwnerPolling=True holdConfirmationIntercepted=True", passed, this.fgo.cases));
                            this.completed(passed);
                            break;
                    }
                    result = true;
                }
                finally
                {
                    // Any exception leaves result false, so Dispose runs and, in state -3,
                    // restores the saved state before the exception propagates.
                    if (!result)
                    {
                        ((System.IDisposable)this).Dispose();
                    }
                }
                return result2;
            }

            /// <summary>
            /// Restores the state captured before the scenario. Setting the state to -1 first keeps
            /// a later Dispose from running the restore a second time.
            /// </summary>
            private void fha()
            {
                this.fgl = -1;
                this.fgn.RestoreReconnectNavigation();
                // Clears any pending reconnect-resume requirement so the restored session does not
                // wait on a synthetic device.
                this.fgn.reconnectResumeNeedsNeutral = false;
                this.fgn.reconnectResumeDevice = null;
                // Settings and pause are closed only if still open, because the check started only
                // when both were closed.
                if (this.fgn.settingsVisible)
                    this.fgn.ToggleSettings();
                if (this.fgn.game.IsPaused)
                    this.fgn.game.TogglePause();
                // The saved device list goes back before input is cleared so transient input from
                // synthetic devices does not carry into play.
                this.fgo.module.actionsAsset.devices = this.fgq;
                this.fgn.game.Player.ClearTransientInput();
                this.fgn.controllerConnectionPanel.gameObject.SetActive(this.fgr);
                this.fgn.controllerConnectionTitleText.text = this.fgs;
                this.fgn.controllerConnectionBodyText.text = this.fgt;
                this.fgn.controllerConnectionVisibleUntil = this.fgu;
                this.fgn.controllerFallbackAcknowledged = this.fgv;
                this.fgn.controllerNoticeConnected = this.fgw;
                this.fgn.ControllerDisconnectPresentations = this.fgx;
                this.fgn.ControllerReconnectPresentations = this.fgy;
                this.fgn.ControllerDisconnectPausedGame = this.fgz;
                // Selection is restored last, after settings and pause toggles that may change the
                // selected object.
                EventSystem.current.SetSelectedGameObject(this.fgp);
            }
        }
    }
}
