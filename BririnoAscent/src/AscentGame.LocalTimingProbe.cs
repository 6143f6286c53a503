/*
 * Runs a scripted development timing probe as a coroutine, stepping through four fixed phases that
 * each hold a chosen set of probe enemies for a set span of run time. While the probe runs, every
 * other active enemy is disabled, and the player is kept disabled except for brief periodic
 * releases. A log handler is attached for the probe's duration. A finally block always detaches
 * the handler, tears down both probe enemies, and restores the saved player, frame-rate, vSync and
 * enemy state, even if the coroutine is stopped early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Bririno.Ascent.Native;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using static UnityEngine.InputSystem.InputSystem;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        private IEnumerator RunLocalTimingProbe()
        {
            // The delays add up to 8.48 seconds of run time (1.4 + 2.02 + 2.02 + 3.04). Both this
            // list and the finally block index _localProbeEnemies[0] and [1], so that array needs
            // at least two entries.
            var holds = new List<(EnemyAgent[] Enemies, AscentGame.DevelopmentTimingPhase Phase, float Delay)>
            {
                (new[] { _localProbeEnemies[0] }, AscentGame.DevelopmentTimingPhase.Idle, 1.4f),
                (new[] { _localProbeEnemies[1] }, AscentGame.DevelopmentTimingPhase.Locomotion, 2.02f),
                (new[] { _localProbeEnemies[0], _localProbeEnemies[1] }, AscentGame.DevelopmentTimingPhase.Combat, 2.02f),
                (new[] { _localProbeEnemies[0], _localProbeEnemies[1] }, AscentGame.DevelopmentTimingPhase.Boss, 3.04f)
            };

            var savedEnable = Player.enabled;
            var savedTargetFrameRate = Application.targetFrameRate;
            var savedVSync = QualitySettings.vSyncCount;
            // Only enemies that are active at this moment are collected, and only these are
            // re-enabled at the end.
            var disabledEnemies = new List<EnemyAgent>(UnityEngine.Object.FindObjectsByType<EnemyAgent>(FindObjectsInactive.Exclude, FindObjectsSortMode.None));
            foreach (var enemy in disabledEnemies)
            {
                if (enemy != null)
                {
                    enemy.enabled = false;
                }
            }

            _logCallbackRegistrations++;
            Application.LogCallback logCallback = HandleLocalProbeLog;
            Application.logMessageReceived += logCallback;
            try
            {
                foreach (var hold in holds)
                {
                    _developmentTimingPhase = hold.Phase;
                    var phaseStart = _runElapsedSeconds;
                    // The last release is backdated by one full interval, so the release check
                    // passes on the first frame of each phase. For example, a cooldown of 0.2
                    // gives an interval of 0.3 s, and the player is released immediately and then
                    // again about every 0.3 s. The 0.05 s floor keeps the interval from being zero
                    // or negative.
                    var lastRelease = phaseStart - Mathf.Max(0.05f, _developmentTimingReleaseCooldown + 0.1f);
                    while (_runElapsedSeconds < phaseStart + hold.Delay)
                    {
                        // Each frame begins with the player disabled and re-enables it only when
                        // the release interval has elapsed, so the player is enabled on only a few
                        // frames.
                        Player.enabled = false;
                        foreach (var enemy in hold.Enemies)
                        {
                            if (enemy != null)
                            {
                                enemy.enabled = true;
                                enemy.DevelopmentHoldTimingProbe();
                            }
                        }

                        if (_runElapsedSeconds >= lastRelease + Mathf.Max(0.05f, _developmentTimingReleaseCooldown + 0.1f))
                        {
                            Player.enabled = true;
                            lastRelease = _runElapsedSeconds;
                        }

                        yield return null;
                    }
                }
            }
            finally
            {
                Application.logMessageReceived -= logCallback;
                // The probe enemies get one last probe call. They are then dropped from Enemies,
                // deactivated, and destroyed, so none of them survive the probe.
                var probeCandidates = new EnemyAgent[] { _localProbeEnemies[0], _localProbeEnemies[1] };
                foreach (var enemy in probeCandidates)
                {
                    if (enemy != null)
                    {
                        enemy.DevelopmentHoldTimingProbe();
                        Enemies.Remove(enemy);
                        enemy.gameObject.SetActive(false);
                        Destroy(enemy.gameObject);
                    }
                }

                Player.enabled = savedEnable;
                Application.targetFrameRate = savedTargetFrameRate;
                QualitySettings.vSyncCount = savedVSync;
                foreach (var enemy in disabledEnemies)
                {
                    if (enemy != null)
                    {
                        enemy.enabled = true;
                    }
                }
            }
        }
    }
}
