/*
 * Runs a two-process co-op check over the private relay, driven by command-line arguments. It is
 * installed only when DevelopmentStorageScope.PrivateCoopValidation is set, and its object
 * survives scene loads. The Start coroutine waits for the game, picks a hero, and hosts or joins.
 * Once two players are connected, it takes a screenshot, streams a synthetic voice frame and
 * checks the received count. The host also writes the room code to a file. Success logs PASS and
 * quits with code 0; each failed stage logs FAIL with the stage name and quits with code 82.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed class PrivateCoopProbe : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (!DevelopmentStorageScope.PrivateCoopValidation) return;
            GameObject gameObject = new GameObject("PrivateCoopProbe");
            DontDestroyOnLoad(gameObject);
            gameObject.AddComponent<PrivateCoopProbe>();
        }

        private string Argument(string prefix)
        {
            // Returns the text after the first argument that starts with the prefix, or an empty
            // string when no argument matches.
            foreach (string argument in Environment.GetCommandLineArgs())
                if (argument.StartsWith(prefix, StringComparison.Ordinal))
                    return argument.Substring(prefix.Length);
            return "";
        }

        private IEnumerator Start()
        {
            // Only the exact value "host" selects hosting; any other value, or no argument, makes
            // this process the guest.
            bool hosting = Argument("-ascentInternetSmoke=") == "host";
            // One 90-second deadline covers all three waits below, so time spent in one stage
            // shortens the later ones.
            float deadline = Time.realtimeSinceStartup + 90;
            while ((NetworkSessionLauncher.Active == null || UnityEngine.Object.FindFirstObjectByType<AscentGame>()?.Player == null) &&
                   Time.realtimeSinceStartup < deadline)
                yield return null;
            NetworkSessionLauncher session = NetworkSessionLauncher.Active;
            AscentGame game = UnityEngine.Object.FindFirstObjectByType<AscentGame>();
            // Setup fails if no session or game appeared before the deadline, or if the private
            // relay cannot be enabled.
            if (session == null || game == null || !session.UsePrivateRelay(true))
            {
                Fail("setup");
                yield break;
            }
            game.SelectHero(hosting ? HeroRoleId.Bram : HeroRoleId.Lumi, 0, .5f);
            game.DevelopmentSetSpawnProtection(999);
            // The guest's room comes only from its -ascentInternetRoom= argument; if that argument
            // is missing, an empty address is passed.
            if (hosting) session.StartHost(); else
            {
                session.SetClientAddress(Argument("-ascentInternetRoom="));
                session.StartClient();
            }
            while (session.PrivateRelay?.Ready != true && Time.realtimeSinceStartup < deadline)
                yield return null;
            if (session.PrivateRelay?.Ready != true)
            {
                Fail("relay-connect");
                yield break;
            }
            if (hosting)
            {
                string directory = Path.Combine(Application.persistentDataPath,
                    "DevelopmentProfiles", "private-coop-smoke");
                Directory.CreateDirectory(directory);
                // The room code goes to
                // persistentDataPath/DevelopmentProfiles/private-coop-smoke/room.txt, next to the
                // screenshots written later.
                File.WriteAllText(Path.Combine(directory, "room.txt"),
                    session.PrivateRelay.RoomCode);
                Debug.Log("[PrivateCoopSmoke] HOST_READY");
            }
            // Both conditions must hold together: at least two active co-op players, and this
            // process connected as a client.
            while ((CoopNetworkPlayer.ActivePlayers.Count < 2 ||
                    !Unity.Netcode.NetworkManager.Singleton.IsConnectedClient) &&
                   Time.realtimeSinceStartup < deadline)
                yield return null;
            if (CoopNetworkPlayer.ActivePlayers.Count < 2 ||
                !Unity.Netcode.NetworkManager.Singleton.IsConnectedClient)
            {
                Fail("two-player-spawn");
                yield break;
            }
            Debug.Log("[PrivateCoopSmoke] TWO_PLAYERS role=" + (hosting ? "host" : "guest"));
            yield return new WaitForSecondsRealtime(1.5f);
            string captureDirectory = Path.Combine(Application.persistentDataPath,
                "DevelopmentProfiles", "private-coop-smoke");
            Directory.CreateDirectory(captureDirectory);
            ScreenCapture.CaptureScreenshot(Path.Combine(captureDirectory,
                hosting ? "host.png" : "guest.png"));
            // Builds one 320-sample frame: a sine of 440 cycles per 16000 samples with amplitude
            // 3000, stored as 16-bit values low byte first, which gives 640 bytes.
            byte[] pcm = new byte[640];
            for (int sample = 0; sample < 320; sample++)
            {
                short value = (short)(Mathf.Sin(sample * Mathf.PI * 2 * 440 / 16000f) * 3000);
                pcm[sample * 2] = (byte)value;
                pcm[sample * 2 + 1] = (byte)(value >> 8);
            }
            float until = Time.realtimeSinceStartup + 8;
            int frames = 0;
            // Sends the frame every 0.05 s of real time for 8 s, which is about 160 frames; this
            // loop is not bounded by the earlier deadline.
            while (Time.realtimeSinceStartup < until)
            {
                session.PrivateRelay.SendVoice(pcm);
                frames++;
                yield return new WaitForSecondsRealtime(.05f);
            }
            // The check passes once at least 20 frames have been received from the other side, far
            // fewer than the number sent.
            if (session.PrivateRelay.VoiceFramesReceived < 20)
            {
                Fail("voice-receive");
                yield break;
            }
            Debug.Log("[PrivateCoopSmoke] PASS twoPlayers=True syntheticVoiceSent="
                      + frames + " received=" +
                      session.PrivateRelay.VoiceFramesReceived + " role=" +
                      (hosting ? "host" : "guest"));
            // The host stays 3 s longer than the guest before leaving the session.
            if (hosting) yield return new WaitForSecondsRealtime(3);
            session.LeaveSession();
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit(0);
        }

        /// <summary>
        /// Callers follow each Fail with yield break, so no later stage runs even though Quit does
        /// not stop the process at once.
        /// </summary>
        private void Fail(string reason)
        {
            Debug.LogError("[PrivateCoopSmoke] FAIL " + reason);
            Application.Quit(82);
        }
    }
}
