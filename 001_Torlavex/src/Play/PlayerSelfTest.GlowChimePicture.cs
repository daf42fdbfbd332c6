/*
 * Runs three in-game self-test coroutines on the partial PlayerSelfTest: a frame-cost comparison
 * of the selection guide's glow, a check that a glint's chime is heard at the audio listener, and
 * a framed screenshot with every UI document hidden. Each one changes shared scene state (the glow
 * flag, the controller's sound switch, document display styles, a camera-render hook) and puts it
 * back in a finally block. Results go to the log and to Check, Skip or Inconclusive, and the chime
 * mix and screenshot go to disk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Torlavex.Live;
using AudioMix = Torlavex.Play.WindowScreenshot.MixRecorder;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>What it costs to draw the step's guide: the main thread and GPU frame times, the
        /// draw calls and the triangles, averaged over two seconds with the glow drawn and two seconds
        /// without it, four times each.</summary>
        private IEnumerator GuideGlowCost(SelectionOverlay marks)
        {
            // Both recorders are disposed by the using declarations when the coroutine ends;
            // LastValue is read once per frame, so each sample is the previous frame's render
            // count.
            using var drawCallsRecorder = Unity.Profiling.ProfilerRecorder.StartNew(Unity.Profiling.ProfilerCategory.Render, "Draw Calls Count");
            using var trianglesRecorder = Unity.Profiling.ProfilerRecorder.StartNew(Unity.Profiling.ProfilerCategory.Render, "Triangles Count");
            var timings = new FrameTiming[1];
            // Totals are keyed by whether the glow is drawn, so the four passes of each state add
            // into one average.
            var totals = new Dictionary<bool, (int n, int timed, double cpu, double gpu, long drawCalls, long triangles)>
            {
                [true] = default,
                [false] = default,
            };
            try
            {
                // Alternating the states four times spreads slow drift in frame time over both
                // sides instead of loading it onto one.
                var states = new[] { true, false, true, false, true, false, true, false };
                for (var i = 0; i < states.Length; i++)
                {
                    marks.GuideGlowDrawnForTest = states[i];
                    // Twenty frames after each switch are not counted, so the first frames after
                    // the switch stay out of the averages.
                    yield return Frames(20);
                    var totalsFor = totals[states[i]];
                    var until = Time.realtimeSinceStartup + 2f;
                    while (Time.realtimeSinceStartup < until)
                    {
                        yield return null;
                        FrameTimingManager.CaptureFrameTimings();
                        totalsFor.n++;
                        totalsFor.drawCalls += drawCallsRecorder.LastValue;
                        totalsFor.triangles += trianglesRecorder.LastValue;
                        // Frames with no timing or a zero main-thread time add to n but not to
                        // timed, so the times are averaged over timed and the counts over n.
                        if (FrameTimingManager.GetLatestTimings(1, timings) > 0 && timings[0].cpuMainThreadFrameTime > 0)
                        {
                            totalsFor.timed++;
                            totalsFor.cpu += timings[0].cpuMainThreadFrameTime;
                            totalsFor.gpu += timings[0].gpuFrameTime;
                        }
                    }
                    totals[states[i]] = totalsFor;
                }
            }
            finally
            {
                // This leaves the glow drawn after the loop completes or the iterator is disposed,
                // whatever it was before.
                marks.GuideGlowDrawnForTest = true;
            }
            // Math.Max(1, …) keeps an empty state from dividing by zero; the draw-call and
            // triangle averages are integer divisions, so 36000 draw calls over 120 frames logs
            // 300.
            foreach (var (glow, (n, timed, cpu, gpu, drawCalls, triangles)) in totals)
                Debug.Log(
                    $"GuideFlameCost {(glow ? "with the glow" : "without it")}: "
                    + $"{Screen.width}×{Screen.height}, quality {QualitySettings.names[QualitySettings.GetQualityLevel()]}, "
                    + $"{n} frames, main thread {cpu / Math.Max(1, timed):0.00} ms, "
                    + $"GPU {gpu / Math.Max(1, timed):0.00} ms ({timed} timed), "
                    + $"{drawCalls / Math.Max(1, n)} draw calls, {triangles / Math.Max(1, n)} triangles");
        }

        /// <summary>Listens at the view's audio listener for the chime a glint plays, with the sound
        /// switched on for as long as it listens.</summary>
        private IEnumerator HeardChime(SiteController controller, PlantGlint glint, Vector3 at)
        {
            var listener = FindAnyObjectByType<AudioListener>();
            Check(listener != null, "the view has an audio listener");
            if (listener == null)
                yield break;
            var rate = AudioSettings.outputSampleRate;
            // The recorder is added to the listener's object and destroyed in the finally block
            // below.
            var recorder = listener.gameObject.AddComponent<AudioMix>();
            // The controller's sound setting is saved here and restored afterwards, so the test
            // turns sound on only while it listens.
            var sounded = controller.SoundOn;
            controller.SoundOn = true;
            int before;
            float[] heard;
            int channels;
            try
            {
                // The room's sound beds start once the sound is on.
                yield return WaitFor(() => Ambience.Current?.Playing == true, 10f);
                yield return new WaitForSecondsRealtime(4f);
                // The buffer holds rate × 2 × 4 samples, for example 384000 at 48000 Hz, which is
                // longer than the 0.6 s plus 2.2 s recorded.
                recorder.Begin(rate * 2 * 4);   // two channels, four seconds
                yield return new WaitForSecondsRealtime(0.6f);
                // Samples written so far mark where the chime starts, splitting the mix into a
                // before part and an after part.
                before = recorder.Written;
                var chimes = glint.Sounded;
                glint.Play(at, null);
                // The Sounded counter must rise by exactly one, which shows that Play gave the
                // chime a voice.
                Check(glint.Sounded == chimes + 1,
                    $"with the sound on, the chime reaches a voice (sounded {glint.Sounded - chimes})");
                yield return new WaitForSecondsRealtime(2.2f);
                heard = recorder.End();
                channels = recorder.Channels;
            }
            finally
            {
                controller.SoundOn = sounded;
                Destroy(recorder);
            }
            // The chime's report is what it clears over the rest of the room's noise rather than an
            // absolute level: the loudest high sound after it against the loudest before it.
            yield return WaitFor(() => Ambience.Current?.Playing != true, 5f);
            if (heard.Length == 0)
            {
                // Unity's batchmode runs no audio thread, so nothing writes through a mix tap
                // there: the check would be a certainty, the same every time, which makes it a
                // skip rather than a pass. A window run measures it for real.
                if (Application.isBatchMode)
                    Skip("the chime reaches the listener", "a batch run has no audio thread");
                else
                    Check(false, "the chime reaches the listener (the mix at the listener is empty)");
                yield break;
            }
            // For each frame step and each channel, this combines a sample with its difference
            // from the next sample and keeps the largest result.
            float LoudestHigh(int from, int to)
            {
                var loudest = 0f;
                for (var i = from; i + channels < to; i += channels)
                for (var c = 0; c < channels; c++)
                {
                    var diff = heard[i + c] - heard[i + c + 1];
                    loudest = Mathf.Max(loudest, Mathf.Sqrt((diff * diff + heard[i + c] * heard[i + c]) / 2));
                }
                // The floor of 1E-6 keeps Log10 away from zero, so silence gives −120 dB; a peak
                // of 0.1 gives −20 dB.
                var db = 20f * Mathf.Log10(Mathf.Max(loudest, 1E-6f));
                return db;
            }
            // Min keeps the split inside the buffer if End returns fewer samples than were counted
            // as written.
            var before50 = LoudestHigh(0, Mathf.Min(before, heard.Length));
            var after50 = LoudestHigh(Mathf.Min(before, heard.Length), heard.Length);
            Debug.Log($"SelfTest: heard chime: loudest high 50 ms {after50:0.0} dB after {before50:0.0} dB"
                      + $" before, {heard.Length / channels} frames of {channels} channels at {rate} Hz.");
            if (CaptureDirectory != null)
            {
                Directory.CreateDirectory(CaptureDirectory);
                WindowScreenshot.WriteWave(
                    Path.Combine(CaptureDirectory, "chime-heard.wav"), heard, channels, rate);
            }
            // If the before part is already above −50 dB, the result is inconclusive; otherwise
            // the chime must exceed −55 dB and beat the before part by 10 dB, so −40 against −70
            // passes.
            if (before50 > -50f)
                Inconclusive("the chime reaches the listener",
                    $"another high sound was playing before it, {before50:0.0} dB");
            else
                Check(after50 > -55f && after50 > before50 + 10f,
                    $"{"the chime reaches the listener"} (loudest high 50 ms {after50:0.0} dB, {before50:0.0} dB before it)");
        }

        /// <summary>Hides every UI document, lets the frame action run over several frames, says where
        /// the camera stands and where the subject lands inside its frame, then takes a picture of the
        /// window. Every document it hides is put back the way it was.</summary>
        /// <param name="frame">Run once every frame before the picture is taken.</param>
        /// <param name="stand">Where the view is said to stand while the picture is held.</param>
        private IEnumerator HeldPicture(string file, System.Action frame, Vector3 subject, Vector3? stand = null)
        {
            // The controller carries the stand position and camera transform to HoldEye, which
            // runs at the start of every camera render until it is removed in the finally block.
            var me = new HeldPictureController();
            me.stand = stand;
            me.eye = bootstrap.CameraController.transform;
            RenderPipelineManager.beginCameraRendering += me.HoldEye;
            var documents = FindObjectsByType<UIDocument>(FindObjectsSortMode.None)
                .Where(d => d && d.rootVisualElement != null).ToList();
            // Each document's display style is saved by index before it is hidden, so the finally
            // loop restores it exactly.
            var styles = documents.Select(d => d.rootVisualElement.style.display).ToList();
            try
            {
                foreach (var document in documents)
                    document.rootVisualElement.style.display = DisplayStyle.None;
                // The frame action runs once before each of RibbonPerfCount yielded frames, so it
                // applies over several rendered frames before the shot.
                for (var i = 0; i < RibbonPerfCount; i++)
                {
                    frame.Invoke();
                    yield return null;
                }
                // One more call right before measuring makes the logged pose match the state the
                // picture is taken in.
                frame.Invoke();
                var seen = me.eye.GetComponent<Camera>().WorldToViewportPoint(subject);
                // The down angle is asin(−forward.y) in degrees; a forward of (0, −0.5, 0.866)
                // logs 30°; seen.z is the viewport depth of the subject.
                Debug.Log($"SelfTest: {file}: the camera stands at ({me.eye.position.x:0.00}, {me.eye.position.y:0.00}, {me.eye.position.z:0.00}) and looks {Mathf.Asin(Mathf.Clamp(-me.eye.forward.y, -1f, 1f)) * Mathf.Rad2Deg:0.0}° down; " +
                          $"its subject is {seen.x * ShotPanSpeed:0}% across and {(1 - seen.y) * ShotPanSpeed:0}% down the frame, {seen.z:0.00} m away.");
                yield return SaveWindow(file);
            }
            finally
            {
                // Removing the handler before restoring the documents means no later camera render
                // is held after the coroutine ends or is stopped.
                RenderPipelineManager.beginCameraRendering -= me.HoldEye;
                for (var i = 0; i < documents.Count; i++)
                    documents[i].rootVisualElement.style.display = styles[i];
            }
        }

        /// <summary>Holds the view's eye at the given stand for every render of it.</summary>
        private sealed class HeldPictureController
        {
            public Vector3? stand;
            public Transform eye;

            internal void HoldEye(ScriptableRenderContext context, Camera rendered)
            {
                if (stand is { } at && rendered.transform == eye) eye.position = at;
            }
        }
    }
}
