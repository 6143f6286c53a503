/*
 * Captures a development recording: at a fixed frame interval it saves a JPEG of the rendered
 * screen and appends a row to frames.csv, and when a capture frame rate is given it also locks
 * game time to that rate and streams the rendered audio mix into audio.wav. Begin builds one
 * persistent recorder from command-line arguments before the first scene, the Record coroutine
 * drives capture every frame, and Flush rewrites the CSV and patches the WAV header so both files
 * stay readable during the run.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Bririno.Ascent
{
    /// Opt-in still-frame sequence with final-mix WAV.
    public sealed class DevelopmentFrameSequenceRecorder : MonoBehaviour
    {
        string directory; int interval = 3; int maximum = 400; int saved;
        StringBuilder rows;
        int captureFps;
        FileStream audio; long audioSamples; int audioChannels;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Begin()
        {
            string directory = null; int interval = 3; int maximum = 400;
            int captureFps = 0;
            foreach (var argument in Environment.GetCommandLineArgs())
            {
                // A value that fails to parse sets the variable to 0 instead of keeping the
                // default, so a bad interval argument ends up clamped to 1.
                if (argument.StartsWith("-ascentFrameSequenceDirectory=")) directory = argument.Substring("-ascentFrameSequenceDirectory=".Length);
                else if (argument.StartsWith("-ascentFrameSequenceInterval=")) int.TryParse(argument.Substring("-ascentFrameSequenceInterval=".Length), out interval);
                else if (argument.StartsWith("-ascentFrameSequenceMax=")) int.TryParse(argument.Substring("-ascentFrameSequenceMax=".Length), out maximum);
                else if (argument.StartsWith("-ascentFrameSequenceCaptureFps=")) int.TryParse(argument.Substring("-ascentFrameSequenceCaptureFps=".Length), out captureFps);
            }
            // Without a directory argument no recorder object is created at all.
            if (string.IsNullOrEmpty(directory)) return;
            Directory.CreateDirectory(directory);
            var recorder = new GameObject("DevelopmentFrameSequenceRecorder").AddComponent<DevelopmentFrameSequenceRecorder>();
            DontDestroyOnLoad(recorder.gameObject);
            recorder.directory = directory;
            recorder.interval = Mathf.Clamp(interval, 1, 60);
            recorder.maximum = Mathf.Clamp(maximum, 1, 20000);
            recorder.captureFps = Mathf.Clamp(captureFps, 0, 120);
            recorder.rows = new StringBuilder("frame,time,file,fallbackToggles,fallbackHiddenEnemies,foregroundApplications,foregroundActive\n");
            if (recorder.captureFps > 0) recorder.BeginVideoCapture();
            recorder.StartCoroutine(recorder.Record());
            Debug.Log($"[FrameSequenceRecorder] directory={directory} interval={recorder.interval} max={recorder.maximum} captureFps={recorder.captureFps}");
        }

        void BeginVideoCapture() {
            // Game time then advances by 1/captureFps per frame regardless of real time, e.g. 30
            // gives steps of about 0.033 s.
            Time.captureFramerate = captureFps;
            Application.runInBackground = true;
            AudioListener.pause = false;
            audioChannels = AudioSettings.speakerMode == AudioSpeakerMode.Mono ? 1 : 2;
            audio = new FileStream(Path.Combine(directory, "audio.wav"), FileMode.Create);
            // Reserves the 44-byte WAV header; Flush overwrites it once the data length is known.
            audio.Write(new byte[44], 0, 44);
            AudioRenderer.Start();
        }

        IEnumerator Record() {
            var wait = new WaitForEndOfFrame();
            while (saved < maximum) {
                // Waiting for the end of the frame lets the screenshot include the finished
                // render.
                yield return wait;
                // Audio is taken every frame, before the interval check, so the WAV stays
                // continuous even for frames without a screenshot.
                CaptureAudio();
                // With interval 3, frames 3, 6, 9 and so on are saved until maximum images exist.
                if (Time.frameCount % interval != 0) continue;
                var shot = ScreenCapture.CaptureScreenshotAsTexture();
                if (shot == null) continue;
                var file = $"frame-{Time.frameCount:D6}.jpg";
                File.WriteAllBytes(Path.Combine(directory, file), shot.EncodeToJPG(90)); Destroy(shot); saved++;
                rows.Append(string.Format(CultureInfo.InvariantCulture, "{0},{1:0.000},{2},{3},{4},{5},{6}\n",
                        Time.frameCount, Time.time, file, EnemyVisual.DevelopmentForegroundFallbackToggles,
                        EnemyVisual.DevelopmentForegroundFallbackHiddenNow, EnemyVisual.ForegroundPriorityApplications,
                        EnemyVisual.ForegroundPriorityActiveCount));
                // Flushing every 20 images keeps the CSV and WAV header current if the process
                // ends without OnApplicationQuit.
                if (saved % 20 == 0) Flush();
            }
            Flush();
        }
        void CaptureAudio() {
            if (audio == null) return;
            int frames = AudioRenderer.GetSampleCountForCaptureFrame();
            if (frames <= 0) return;
            // Length is frames times channels because the samples are interleaved.
            using var samples = new NativeArray<float>(frames * audioChannels, Allocator.Temp);
            AudioRenderer.Render(samples);
            var bytes = new byte[samples.Length * 4];
            Buffer.BlockCopy(samples.ToArray(), 0, bytes, 0, bytes.Length);
            audio.Write(bytes, 0, bytes.Length);
            // audioSamples counts single floats across all channels, so the data size in bytes is
            // audioSamples * 4.
            audioSamples += samples.Length;
        }
        void OnApplicationQuit() => Flush();
        void Flush() {
            if (rows != null) File.WriteAllText(Path.Combine(directory, "frames.csv"), rows.ToString());
            if (audio == null) return;
            long data = audioSamples * 4; int rate = AudioSettings.outputSampleRate;
            var header = new MemoryStream(); var writer = new BinaryWriter(header);
            writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write((int)(36 + data)); writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // Format 3 is IEEE float; at 48000 Hz stereo the byte rate is 48000*2*4 = 384000 and
            // the block align is 8.
            writer.Write(16); writer.Write((short)3); writer.Write((short)audioChannels); writer.Write(rate); writer.Write(rate * audioChannels * 4);
            writer.Write((short)(audioChannels * 4)); writer.Write((short)32); writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write((int)data);
            // The write position is saved and restored so later audio keeps appending after the
            // header is patched.
            long position = audio.Position; audio.Seek(0, SeekOrigin.Begin); audio.Write(header.ToArray(), 0, 44); audio.Seek(position, SeekOrigin.Begin); audio.Flush();
        }
    }
}
