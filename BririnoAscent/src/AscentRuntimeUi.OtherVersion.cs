/*
 * Starts a Lumi face capture when -ascentLumiFaceCapture is on the command line: the coroutine
 * puts the showcase into a known pose, hands a directory to
 * HeroPreviewStage.DevelopmentCaptureFace, logs the result and quits with an exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.UI;
using UnityEngine.ParticleSystemJobs;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Bririno.Ascent
{
    // Another version of the game: the Lumi face capture (-ascentLumiFaceCapture) runs
    // HeroPreviewStage.DevelopmentCaptureFace, which stays out (HeroPreviewStage.OtherVersion.cs).
    // Left out of the build.
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        // The branch of the capture-mode dispatch in Build (AscentRuntimeUi.ResultProbesAndBuild.cs) that started it.
        private void StartOtherVersionFaceCapture(string[] args)
        {
            if (System.Array.IndexOf(args, "-ascentLumiFaceCapture") >= 0)
            {
                StartCoroutine(RunFaceCapture(HeroRoleId.Lumi));
            }
        }

        private System.Collections.IEnumerator RunFaceCapture(HeroRoleId role)
        {
            yield return null;
            OpenShowcase();
            SelectShowcaseRole(role);
            SetShowcaseLineup(false);
            heroPreviewStage.ResetShowcaseView();
            heroPreviewStage.PlayShowcaseIdle();
            // 0.75 s of real time lets the idle pose play before the capture begins.
            yield return new WaitForSecondsRealtime(0.75f);
            // The folder is named after the role's enum name: HeroRoleId.Lumi gives
            // LumiFaceCaptures under the persistent data path.
            string directory = System.IO.Path.Combine(Application.persistentDataPath, $"{role}FaceCaptures");
            // passed stays false unless the capture calls back with true.
            bool passed = false;
            yield return heroPreviewStage.DevelopmentCaptureFace(directory, role, result => passed = result);
            Debug.Log($"[{role}FaceCapture] passed={passed} directory={directory}");
            // The process exits with 0 on a pass and 74 otherwise.
            Application.Quit(passed ? 0 : 74);
        }
    }
}
