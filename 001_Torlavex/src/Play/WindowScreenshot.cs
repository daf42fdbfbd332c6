/*
 * Runs capture sessions on the live site as coroutines and turns each into a WAV, a folder of JPEG
 * frame grabs, a per-frame CSV and a JSON or log summary. AmbienceCapture reads its settings from
 * launch flags and loops over hours or camera heights; Record does the same for one dog-pant
 * segment, driven by a caller-supplied step function. Both start a MixRecorder on the audio
 * listener with a fixed sample count, then poll every frame until it is full or five spare seconds
 * pass, grabbing frames on a timer. Both end with End(), and the samples then go through
 * WriteWave. DuskHour and FlatStretch are helpers that choose a time of day and a place to film.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.UIElements;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Torlavex.Play
{
    /// <summary>
    /// Command-line capture runs on the live site: the ambience and the dog's panting
    /// are recorded to WAV files, with frame grabs and CSV/JSON reports beside them.
    /// </summary>
    public sealed partial class WindowScreenshot : MonoBehaviour
    {
        private const float CelGoatModelYaw = 180f;
        private const float CelWalkSpeed = 0.6f;
        private const float CelGoatStride = 0.6f;
        private const int StepsALeap = 200;
        private const int StepsLead = 300;
        private const int StepsBefore = 20;
        private const int StepsAfter = 80;
        private const float PadClearance = 12f;
        private const float FlatEnough = 0.04f;
        private const float SearchRadius = 100f;
        private const float OwlLean = 0.8f;
        private const float NaturalFrame = 22f;
        private const float CarryProbeSeconds = 2.7f;
        private const float CarryToleranceDb = 1.5f;
        private const float BesideGap = 9f;
        private float partStart;
        private int partFrame;
        /// <summary>
        /// Relative tolerance used when steering the camera to a requested height: a fix is
        /// accepted within this fraction of the height plus 0.2 m, so 10 m allows 0.7 m of error.
        /// </summary>
        public const float LoudnessWindow = 0.05f;

        /// <summary>Records the site's ambience at each requested hour or camera height
        /// and writes a WAV, frame grabs and metrics for each.</summary>
        private IEnumerator AmbienceCapture(string folder)
        {
            string output = System.IO.Path.Combine(folder, "ambience");
            Directory.CreateDirectory(output);
            SiteBootstrap bootstrap = GetComponent<SiteBootstrap>();
            SiteLighting lighting;
            // The lighting field is assigned inside the condition, so it is only read after this
            // check has passed.
            if (bootstrap == null || bootstrap.CameraController == null
                                  || (lighting = bootstrap.Lighting) == null || bootstrap.Controller == null)
            {
                Debug.LogError("Window ambience: no site, camera controller, lighting or controller.");
                Application.Quit(2);
                yield break;
            }
            // -windowHideInterface hides every UI Toolkit document, so the frames show
            // the site alone.
            if (Array.IndexOf(LaunchArguments.All, "-windowHideInterface") >= 0)
            {
                var documents = FindObjectsByType<UIDocument>(FindObjectsSortMode.None);
                for (int d = 0; d < documents.Length; d++)
                {
                    if (documents[d].rootVisualElement != null)
                        documents[d].rootVisualElement.style.display = DisplayStyle.None;
                }
            }
            AudioListener listener = FindAnyObjectByType<AudioListener>();
            if (listener == null)
            {
                Debug.LogError("Window ambience: no audio listener.");
                Application.Quit(2);
                yield break;
            }
            MixRecorder recorder = listener.gameObject.AddComponent<MixRecorder>();
            // Sound is on unless -windowAmbienceSoundOff is among the launch arguments.
            bootstrap.Controller.SoundOn = Array.IndexOf(LaunchArguments.All, "-windowAmbienceSoundOff") < 0;
            Ambience.Prepare();
            // -windowSoundsPanel opens the Dev panel's Sounds column before anything is
            // measured; the panel stays shut when developer tools are off.
            if (Array.IndexOf(LaunchArguments.All, "-windowSoundsPanel") >= 0)
            {
                var panel = FindAnyObjectByType<Hud>();
                if (panel != null)
                {
                    panel.DevPanelOpen = true;
                    panel.SoundsPanelOpen = true;
                }
                if (panel == null || !panel.DevPanelOpen)
                    Debug.LogWarning("Window ambience: the Dev panel did not open (developer tools are off for this identity).");
            }
            Ambience ambience = Ambience.Current;
            if (ambience == null)
            {
                Debug.LogError("Window ambience: no ambience on the site.");
                Application.Quit(2);
                yield break;
            }
            // Each numeric flag falls back to its default when absent or unparsable; the shot
            // interval also rejects zero and negative values, which would otherwise grab a frame
            // on every pass.
            float seconds = float.TryParse(Argument("-windowAmbienceSeconds"), NumberStyles.Float, CultureInfo.InvariantCulture, out float asked) ? asked : 40f;
            float distance = float.TryParse(Argument("-windowAmbienceDistance"), NumberStyles.Float, CultureInfo.InvariantCulture, out float distasked) ? distasked : 45f;
            float shotSeconds = float.TryParse(Argument("-windowAmbienceShotSeconds"), NumberStyles.Float, CultureInfo.InvariantCulture, out float shotasked) && shotasked > 0f
                        ? shotasked : 0.125f;
            // The default focus is a site position (x, z); -captureFocus "x,z" replaces it only
            // when both parts parse, and anything else keeps the default.
            Vector2 focus = new Vector2(-13.28f, 3.39f);
            string area = Argument("-captureFocus");
            if (area != null)
            {
                string[] parts = area.Split(',');
                if (parts != null && parts.Length == 2 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float fx)
                    && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float fz))
                    focus = new Vector2(fx, fz);
            }
            // The camera aims 2 m above the ground at the focus, converted through SiteFrame into
            // Unity space.
            Vector3 target = SiteFrame.ToUnity(focus.x, bootstrap.GroundY(focus.x, focus.y) + 2f, focus.y);
            Vector2? walkFrom = null, walkTo = null;
            string walk = Argument("-windowAmbienceWalk");
            if (walk != null)
            {
                string[] parts = walk.Split(',');
                if (parts != null && parts.Length == 4)
                {
                    // -windowAmbienceWalk takes "fromX,fromZ,toX,toZ". Each part goes through
                    // float.Parse, so a non-numeric part throws here rather than being passed over
                    // as -captureFocus does. The walk start also becomes the focus.
                    float[] flat = Array.ConvertAll(parts, part => float.Parse(part, NumberStyles.Float, CultureInfo.InvariantCulture));
                    walkFrom = new Vector2(flat[0], flat[1]);
                    walkTo = new Vector2(flat[2], flat[3]);
                    focus = walkFrom.Value;
                    target = SiteFrame.ToUnity(focus.x, bootstrap.GroundY(focus.x, focus.y) + 2f, focus.y);
                }
            }
            // Time of day is frozen so each segment is heard and seen at the hour it was set to.
            lighting.advanceTime = false;
            string[] hourList = (Argument("-windowHours") ?? "6.5").Split(',');
            string[] heightList = Argument("-windowAmbienceHeights")?.Split(',');
            // With heights given, every segment uses the first listed hour, and the height list
            // decides how many segments there are.
            string[] hours = heightList != null ? Array.ConvertAll(heightList, _ => hourList[0]) : hourList;
            StringBuilder report = new StringBuilder("{\n \"segments\": [\n");
            int rate = AudioSettings.outputSampleRate;
            for (int i = 0; i < hours.Length; i++)
            {
                // A segment whose hour does not parse is skipped entirely: no WAV, frames or
                // report entry.
                if (!float.TryParse(hours[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float hour))
                    continue;
                lighting.hour = hour;
                lighting.Apply();
                float yaw0 = -2.2f;
                // A height pins the camera at that altitude above the ground at the focus;
                // the distance is corrected until the ambience reports that altitude.
                float height = heightList != null && float.TryParse(heightList[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float wanted) ? wanted : float.NaN;
                // Low heights use a shallow pitch and high ones a steeper pitch. The start
                // distance puts the camera at roughly that height above a point 0.5 m over the
                // ground. For example, 10 m gives pitch 0.12, sin about 0.1197, and distance 9.5 /
                // 0.1197, about 79 m, never under 3 m.
                float pitch = float.IsNaN(height) ? 0.42f : (height < 20f ? 0.12f : 0.6f);
                Vector3 frameTarget = float.IsNaN(height) ? target
                                    : SiteFrame.ToUnity(focus.x, bootstrap.GroundY(focus.x, focus.y) + 0.5f, focus.y);
                float frameDistance = float.IsNaN(height) ? distance
                                    : Mathf.Max(3f, (height - 0.5f) / Mathf.Sin(pitch));
                string label = float.IsNaN(height) ? string.Format("{0:00.0}", hour) : string.Format("height-{0:000}m", height);
                bootstrap.CameraController.Frame(frameTarget, frameDistance, pitch, yaw0);
                // Up to eight corrections, two frames each so the ambience can update its
                // altitude. Each correction adds the height error divided by sin(pitch) to the
                // distance, since a distance change moves the camera up by that times sin(pitch).
                for (int fix = 0; !float.IsNaN(height) && fix < 8; fix++)
                {
                    yield return null;
                    yield return null;
                    float error = height - ambience.Altitude;
                    if (Mathf.Abs(error) < LoudnessWindow * height + 0.2f)
                        break;
                    frameDistance = Mathf.Max(3f, frameDistance + error / Mathf.Sin(pitch));
                    bootstrap.CameraController.Frame(frameTarget, frameDistance, pitch, yaw0);
                }
                // Eight real seconds pass before recording, so the soundscape settles at the new
                // hour and camera position.
                yield return new WaitForSecondsRealtime(8f);
                // Counts, the call log and the Update timings are cleared or reset here, so
                // everything read after End() belongs to this segment alone.
                ambience.CallCounts.Clear();
                List<string> calls = new List<string>();
                ambience.CallLog = calls;
                int shownBefore = ambience.ShownCalls;
                ambience.TakeUpdateTimes();
                string frames = System.IO.Path.Combine(output, "frames-" + label);
                Directory.CreateDirectory(frames);
                StringBuilder times = new StringBuilder("frame,seconds,windLevel,windSway,windBedVolume,windSpell,altitude,groundFade,otherBedVolume,focusX,focusZ,landShare,landSampled,landCover,landHexes,landSpecies,landBedVolume\n");
                double altitudeSum = 0, windSum = 0, otherSum = 0, landSum = 0, landBedSum = 0;
                int samples = 0, landSamplesBefore = ambience.Land.Samples;
                List<SoundState> states = new List<SoundState>();
                // The buffer holds seconds × rate × channels samples; recorder.Full ends the loop
                // once it is filled.
                recorder.Begin(Mathf.CeilToInt(seconds * rate) * recorder.Channels);
                double began = Time.realtimeSinceStartupAsDouble;
                Debug.Log(FormattableString.Invariant($"Window ambience: recording {label} from t {Time.realtimeSinceStartup:0.0} s."));
                int frame = 0;
                double nextShot = 0;
                string filterCheck = "";
                // Self-stopping, so the scene is not rendered a dozen frames past the last WAV.
                while (!recorder.Full && Time.realtimeSinceStartupAsDouble - began < seconds + 5)
                {
                    float at = (float)(Time.realtimeSinceStartupAsDouble - began);
                    Vector2 site = focus;
                    if (walkFrom.HasValue && walkTo.HasValue)
                    {
                        // On a walk the focus moves linearly from start to end over the recording
                        // and stays at the end once the time is up.
                        site = Vector2.Lerp(walkFrom.Value, walkTo.Value, Mathf.Clamp01(at / seconds));
                        frameTarget = SiteFrame.ToUnity(site.x, bootstrap.GroundY(site.x, site.y) + 2f, site.y);
                    }
                    // The yaw sweeps 0.4 radians over the take, so the frames pan slowly.
                    bootstrap.CameraController.Frame(frameTarget, frameDistance, pitch, yaw0 + 0.4f * at / seconds);
                    if (at >= nextShot)
                    {
                        // The next shot time advances by a fixed step rather than from now, so
                        // after a slow frame the grabs catch up on the following frames.
                        nextShot += shotSeconds;
                        // Waiting for the end of the frame means the grab is taken after the frame
                        // has been rendered.
                        yield return new WaitForEndOfFrame();
                        Texture2D viewOfTheSite = CanvasShot();
                        File.WriteAllBytes(System.IO.Path.Combine(frames, string.Format("frame-{0:0000}.jpg", frame)), viewOfTheSite.EncodeToJPG(85));
                        Destroy(viewOfTheSite);
                        float windBed = 0, otherBed = 0, cover = 0;
                        // Bed volumes are summed by clip name: "bed-wind…" clips go to the wind
                        // total and other beds to the other total. The forest and "bed-wind-trees"
                        // beds also go to the cover total, so "bed-wind-trees" is counted in both.
                        if (ambience.SoundStates(states))
                            foreach (SoundState state in states)
                            {
                                if (state.bed && state.clip.StartsWith("bed-wind"))
                                    windBed += state.volume;
                                else if (state.bed)
                                    otherBed += state.volume;
                                if (state.bed)
                                    if (state.clip == "bed-native-forest" || state.clip == "bed-wind-trees") cover += state.volume;
                            }
                        LandSound land = ambience.Land;
                        times.Append(FormattableString.Invariant($"{frame},{Time.realtimeSinceStartupAsDouble - began:0.000},{SiteWind.Level:0.0000},{SiteWind.Sway:0.0000},{windBed:0.0000},{SiteWind.Current},{ambience.Altitude:0.0},{Ambience.AltitudeFade(ambience.Altitude):0.000},{otherBed:0.0000},{site.x:0.00},{site.y:0.00},{land.Share:0.0000},{land.Sampled:0.0000},{land.Cover:0.0000},{land.Hexes},{land.NativeSpecies},{cover:0.0000}\n"));
                        altitudeSum += ambience.Altitude; windSum += windBed; otherSum += otherBed; landSum += land.Share; landBedSum += cover;
                        samples++;
                        frame++;
                    }
                    // Only the first filter check that reports something other than "no call
                    // playing" is kept for the report.
                    if (filterCheck.Length == 0)
                    {
                        string checked_ = ambience.FilterCheck();
                        if (checked_ != "no call playing")
                            filterCheck = checked_;
                    }
                    yield return null;
                }
                // End() returns the interleaved samples taken so far; a take cut off by the time
                // cap returns fewer than were asked for.
                float[] took = recorder.End();
                // The mean, 99th-percentile and worst Update times, read after End() so
                // they belong to this hour alone.
                var (taken, worst99, widest, taken99) = ambience.TakeUpdateTimes();
                ambience.CallLog = null;
                // Hour segments are named by hour, such as "hour-06.5.wav", and height segments by
                // their label, such as "height-010m.wav".
                WriteWave(System.IO.Path.Combine(output, height is float.NaN ? string.Format("hour-{0:00.0}.wav", hour) : label + ".wav"), took, recorder.Channels, rate);
                File.WriteAllText(System.IO.Path.Combine(frames, "frames.csv"), times.ToString());
                File.WriteAllText(System.IO.Path.Combine(output, "calls-" + label + ".csv"), "seconds,species,clip,source,meters\n" + string.Join("\n", calls) + "\n");
                double squares = 0.0;
                float louder = 0;
                // One pass gives the sum of squares for the RMS and the largest absolute sample
                // for the peak.
                foreach (float value in took)
                {
                    squares += value * value;
                    louder = Mathf.Max(louder, Mathf.Abs(value));
                }
                // The 1e-9 added below keeps the decibel values finite for silence, which reads as
                // -180 dB; an RMS of 0.1 reads as -20 dB.
                double rms = took.Length != 0 ? Math.Sqrt(squares / took.Length) : 0d;
                StringBuilder counts = new StringBuilder();
                foreach (var (clip, count) in ambience.CallCounts)
                    counts.Append(string.Format("{0}\"{1}\": {2}", counts.Length > 0 ? ", " : "", clip, count));
                // Per-frame sums are averaged over max(1, samples), so a segment with no grabbed
                // frames reports zeros rather than dividing by zero. Every entry but the last is
                // followed by a comma.
                report.Append(FormattableString.Invariant($"  {{\"hour\": {hour}, \"height\": {(float.IsNaN(height) ? "null" : height.ToString(CultureInfo.InvariantCulture))}, \"altitude\": {altitudeSum / Math.Max(1, samples):0.0}, \"groundFade\": {Ambience.AltitudeFade((float)(altitudeSum / Math.Max(1, samples))):0.000}, \"windBedVolume\": {windSum / Math.Max(1, samples):0.0000}, \"otherBedVolume\": {otherSum / Math.Max(1, samples):0.0000}, \"landShare\": {landSum / Math.Max(1, samples):0.0000}, \"nativeBedVolume\": {landBedSum / Math.Max(1, samples):0.0000}, \"landSamples\": {ambience.Land.Samples - landSamplesBefore}, \"landSampleMsMax\": {ambience.Land.SampleMsMax:0.000}, \"seconds\": {(float)took.Length / recorder.Channels / rate:0.0}, \"frames\": {frame}, \"calls\": {{{counts}}}, \"shownCalls\": {ambience.ShownCalls - shownBefore}, \"updateMs\": {{\"mean\": {taken:0.0000}, \"p99\": {worst99:0.0000}, \"max\": {widest:0.000}, \"frames\": {taken99}}}, \"rmsDb\": {20 * Math.Log10(rms + 1e-9):0.0}, \"peakDb\": {20 * Math.Log10(louder + 1e-9):0.0}, \"filterCheck\": \"{filterCheck}\"}}{(i < hours.Length - 1 ? "," : "")}\n"));
                Debug.Log(string.Format("Window ambience: hour {0}{3}: {1} calls, {2} from shown birds, mix RMS {4:0.0} dBFS.", hour, calls.Count, ambience.ShownCalls - shownBefore, float.IsNaN(height) ? "" : FormattableString.Invariant($", camera {altitudeSum / Math.Max(1, samples):0.0} m up"), 20 * Math.Log10(rms + 1e-9)));
            }
            // The memory held by the loaded clips, leaving out interface sounds and tones.
            int clipsLoaded = 0;
            long clipBytes = 0;
            // FindObjectsOfTypeAll also returns clips that no scene object refers to, so the total
            // covers everything currently loaded.
            foreach (AudioClip clip in Resources.FindObjectsOfTypeAll<AudioClip>())
                if (!clip.name.StartsWith("Interface") && !clip.name.StartsWith("tone"))
                {
                    clipBytes += Profiler.GetRuntimeMemorySizeLong(clip);
                    clipsLoaded++;
                }
            // This closes the segments array and adds run-wide figures: the ambience's maxima and
            // the audio configuration.
            report.Append(FormattableString.Invariant($" ],\n \"updateMsMax\": {ambience.UpdateMsMax:0.000},\n \"maxVoices\": {ambience.MaxVoices},\n \"maxGoatVoices\": {ambience.MaxGoatVoices},\n \"goatCallsLeftOut\": {ambience.GoatCallsLeftOut},\n \"loadedClips\": {clipsLoaded},\n \"profilerClipBytes\": {clipBytes},\n \"outputSampleRate\": {rate},\n \"dspBuffer\": {AudioSettings.GetConfiguration().dspBufferSize}\n}}\n"));
            File.WriteAllText(System.IO.Path.Combine(output, "ambience.json"), report.ToString());
            Debug.Log(string.Format("Window ambience: done. {0} clips loaded, {1} KB; Update max {2:0.000} ms; {3}", clipsLoaded, clipBytes / 1024, ambience.UpdateMsMax, RenderState()));
            Application.Quit(0);
        }

        /// <summary>
        /// Writes 16-bit PCM. The RIFF size is 36 header bytes plus two bytes per sample, so one
        /// second of stereo at 48000 Hz gives 96000 samples, 192000 data bytes and a RIFF size of
        /// 192036.
        /// </summary>
        internal static void WriteWave(string path, float[] samples, int channels, int rate)
        {
            using (var stream = new FileStream(path, FileMode.Create))
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(36 + samples.Length * 2);
                writer.Write(Encoding.ASCII.GetBytes("WAVE"));
                writer.Write(Encoding.ASCII.GetBytes("fmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)channels);
                writer.Write(rate);
                // The byte rate is rate × channels × 2, and the block align is channels × 2.
                writer.Write(rate * channels * 2);
                writer.Write((short)(channels * 2));
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(samples.Length * 2);
                // Samples are scaled by 32767 and clamped, so 1.0 becomes 32767, -1.0 becomes
                // -32767, and anything louder is held at the limits.
                foreach (float sample in samples)
                    writer.Write((short)Mathf.Clamp(Mathf.RoundToInt(sample * short.MaxValue), short.MinValue, short.MaxValue));
            }
        }

        /// <summary>
        /// Yields one readable line per creature: its id, its species and whether the arrivals
        /// object reports it as met.
        /// </summary>
        private static IEnumerable<string> ListOf(FirstArrivals arrivals) { foreach (var creature in arrivals.Creatures) yield return $"{creature.Id} (species {creature.Species}, met {arrivals.HasMet(creature.Id)})"; }

        /// <summary>Plays the pant stack along <paramref name="step"/> and records it.</summary>
        private IEnumerator Record(Segment segment, string output, MixRecorder recorder, Ambience ambience,
                                    int rate, Func<float, (Vector3 head, float panting)> step)
        {
            string frames = System.IO.Path.Combine(output, "frames-" + segment.Label);
            Directory.CreateDirectory(frames);
            List<SoundState> states = new List<SoundState>();
            // Holds tenth-of-second buckets, numbered floor(seconds × 10), in which the pant was
            // audible, so the samples can be split into pant and quiet windows afterwards.
            HashSet<int> aloud = new HashSet<int>();
            recorder.Begin(Mathf.CeilToInt(segment.Seconds * rate) * recorder.Channels);
            double began = Time.realtimeSinceStartupAsDouble;
            Debug.Log(FormattableString.Invariant($"Window dog pant: recording {segment.Label} for {segment.Seconds:0.0} s."));
            int frame = 0;
            double nextShot = 0;
            while (!recorder.Full && Time.realtimeSinceStartupAsDouble - began < segment.Seconds + 5)
            {
                float at = (float)(Time.realtimeSinceStartupAsDouble - began);
                var (head, panting) = step(at);
                if (at >= nextShot)
                {
                    nextShot += 0.1;      // ten frames a second
                    yield return new WaitForEndOfFrame();
                    Texture2D shot = CanvasShot();
                    File.WriteAllBytes(System.IO.Path.Combine(frames, string.Format("frame-{0:0000}.jpg", frame)), shot.EncodeToJPG(85));
                    Destroy(shot);
                    // The bridge segment reads the bridge panting volume, and every other label
                    // reads the adopted dog's volume.
                    float heard = segment.Label == "bridge" ? ambience.BridgePantingVolume : ambience.AdoptedPantingVolume;
                    float otherBed = 0;
                    List<string> pantClips = new List<string>();
                    int callsPlaying = 0;
                    if (ambience.SoundStates(states))
                        foreach (SoundState state in states)
                        {
                            // Pant clips are listed only while playing and are kept out of both
                            // the bed total and the count of calls playing.
                            if (state.clip.StartsWith("bridge-pant")) { if (state.playing) pantClips.Add(state.clip); continue; }
                            if (state.bed) otherBed += state.volume;
                            else if (state.playing) callsPlaying++;
                        }
                    // The distance reads -1 when there is no main camera.
                    float metres = Camera.main != null ? Vector3.Distance(Camera.main.transform.position, head) : -1f;
                    float target = DogVisual.PantVolume(panting);
                    segment.Add(at, metres, target, heard);
                    // A pant volume above 0.001 marks this tenth of a second as audible.
                    if (heard > 1e-3f) aloud.Add(Mathf.FloorToInt(at * 10f));
                    segment.Csv.Append(FormattableString.Invariant($"{frame},{at:0.000},{metres:0.00},{panting:0.000},{target:0.000},{heard:0.0000},{string.Join(" ", pantClips)},{otherBed:0.0000},{callsPlaying:0.0000}\n"));
                    frame++;
                }
                yield return null;
            }
            float[] took = recorder.End();
            WriteWave(System.IO.Path.Combine(output, segment.Label + ".wav"), took, recorder.Channels, rate);
            File.WriteAllText(System.IO.Path.Combine(frames, "frames.csv"), segment.Csv.ToString());
            // The RMS over the windows in which the pant was being heard, and over the
            // rest of the same take: the WAV is interleaved, so the sample index maps
            // back to seconds through rate * channels.
            double pant = 0, quiet = 0;
            long inPant = 0, inQuiet = 0;
            int perSecond = Math.Max(1, recorder.Channels);
            // Sample index i falls in bucket i × 10 / (channels × rate). At stereo 48000 Hz, index
            // 96000 lands in bucket 10, the tenth starting at 1.0 s. The long arithmetic keeps
            // long takes from overflowing.
            for (int index = 0; index < took.Length; index++)
                if (aloud.Contains((int)(index * 10L / ((long)perSecond * rate))))
                { pant += took[index] * took[index]; inPant++; }
                else { quiet += took[index] * took[index]; inQuiet++; }
            // Either RMS is 0 when no sample fell on its side.
            segment.PantRms = inPant > 0 ? Math.Sqrt(pant / inPant) : 0;
            segment.QuietRms = inQuiet > 0 ? Math.Sqrt(quiet / inQuiet) : 0;
            Debug.Log("Window dog pant: " + segment.Summary());
        }

        /// <summary>
        /// Scans from 15.00 to 21.00 in 0.02-hour steps and returns the midpoint between the first
        /// and last hour in the dusk phase. If the first is 17.5 and the last 18.3, it returns
        /// 17.9. It returns 18 if no step is dusk.
        /// </summary>
        private static float DuskHour()
        {
            float first = -1f, last = -1f;
            for (int i = 0; i <= StepsLead; i++)
            {
                float hour = 15f + i * 0.02f;
                if (FirstArrivals.Phase(new SiteLighting.SkyState(hour).daylight, hour) != "dusk")
                    continue;
                if (first < 0f) first = hour;
                last = hour;
            }
            return first >= 0f ? (first + last) / 2f : 18f;
        }

        /// <summary>The spot within the search radius of <paramref name="near"/> whose
        /// length along <paramref name="facing"/> lies on the site, above the sea and clear
        /// of the pads: of the flat ones the one with the fewest footsteps in grass,
        /// otherwise the flattest.</summary>
        private static Vector2? FlatStretch(SiteBootstrap bootstrap, Vector2 near, Vector2 facing, Vector2 towardSun, float half)
        {
            CellLocator locator = CellLocator.For(bootstrap.Site);
            List<SitePad> pads = SitePad.Load(bootstrap.Site.siteId, bootstrap.Site);
            // The lowest ground along the stretch must be at least 0.3 m above sea level.
            float water = bootstrap.Site.seaY + 0.3f;
            Footsteps footsteps = bootstrap.Footsteps;
            Vector2? best = null;
            float bestSpread = float.MaxValue;
            int bestGrass = int.MaxValue;
            // A stretch counts as flat when its ground rises less than 8 per cent of its
            // half-length.
            float reading = 0.08f * half;
            int along = 0;
            for (float tried = -SearchRadius; tried <= SearchRadius; tried += 5f)
                for (float across = -SearchRadius; across <= SearchRadius; across += 5f)
                {
                    if (tried * tried + across * across > SearchRadius * SearchRadius)
                        continue;
                    Vector2 centre = near + new Vector2(tried, across);
                    // Both ends of the stretch must fall in a site cell, or the candidate is
                    // dropped before any ground is sampled.
                    if (locator.Find(centre.x - facing.x * half, centre.y - facing.y * half) == null
                        || locator.Find(centre.x + facing.x * half, centre.y + facing.y * half) == null)
                        continue;
                    // Despite their names, spread collects the lowest ground and lowest the
                    // highest, so lowest minus spread below is the rise.
                    float spread = float.MaxValue, lowest = float.MinValue;
                    bool blocked = false;
                    int grass = 0;
                    along = 0;
                    // Points are sampled every metre along the facing line, and again 4 m toward
                    // the sun. Both lines count for pad clearance and height, but only the main
                    // line is tested for grass.
                    for (float side = -half; side <= half + 0.01f; side++)
                        foreach (float offset in new float[] { 0f, 4f })
                        {
                            Vector2 p = centre + facing * side + towardSun * offset;
                            // Any sampled point within 12 m of a pad blocks the whole candidate.
                            blocked |= pads.Any(pad => pad.Distance(p) < PadClearance);
                            float ground = bootstrap.GroundY(p.x, p.y);
                            spread = Mathf.Min(spread, ground);
                            lowest = Mathf.Max(lowest, ground);
                            if (offset != 0f)
                                continue;
                            along++;
                            if (footsteps != null && footsteps.Grass(p))
                                grass++;
                        }
                    if (blocked || spread < water)
                        continue;
                    float rise = lowest - spread;
                    // bestSpread holds the best rise so far. It starts at MaxValue, so the first
                    // surviving candidate always counts as not flat for the comparison.
                    bool flat = rise < reading, bestFlat = bestSpread < reading;
                    // A flat stretch always beats a non-flat one. Between flat ones, fewer grass
                    // points wins, then the smaller rise. Between non-flat ones, only the smaller
                    // rise counts.
                    if (flat != bestFlat ? flat : (flat ? grass < bestGrass || grass == bestGrass && rise < bestSpread : rise < bestSpread))
                    {
                        bestSpread = rise;
                        bestGrass = grass;
                        best = centre;
                    }
                }
            // The log's point count comes from the last candidate tried; every candidate samples
            // the same number of points along its line.
            if (best.HasValue)
                Debug.Log(FormattableString.Invariant($"Goat run capture: barest flat stretch at {best.Value.x:0.#},{best.Value.y:0.#}, the ground within {bestSpread:0.00} m over {2f * half:0} m, {(footsteps == null ? "?" : bestGrass.ToString(CultureInfo.InvariantCulture))} of the route's {along} points in grass{(footsteps == null ? " (no footsteps to test the grass)" : "")} (-windowGoatRun X,Z picks a place)"));
            return best;
        }
    }
}
