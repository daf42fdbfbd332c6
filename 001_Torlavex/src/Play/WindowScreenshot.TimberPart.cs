/*
 * Runs one scripted tree-clearing test: it drops chosen entries that have no tree, aims the camera
 * at the rest (or toward the dog on bridge runs), waits, then razes or fells them once a
 * two-second settle has passed. Every frame until settle plus the requested seconds, it samples
 * frame time, fell work, fall clearance and lean, effect counters and job tones, and takes
 * screenshots at the `fps` cadence. A local `Crashed` handler, attached for the loop only, shares
 * the `drawn` readings, and `Owner.partStart`/`partFrame` give its timestamps. Afterwards it
 * writes the CSV, WAV and PNG files into the run's folder and stores a JSON result in `summary`
 * under the run's name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using UnityEngine;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class WindowScreenshot : MonoBehaviour
    {
        private sealed partial class TimberRun
        {
            public WindowScreenshot Owner;
            public SiteBootstrap bootstrap;
            public SiteController controller;
            public WorldView view;
            public SiteData site;
            public CameraControl.SiteCameraController camera;
            public DeadTreeView trees;
            public TimberEffects effects;
            public MixRecorder recorder;
            public string output;
            public List<string> log;
            public JObject summary;
            public Vector2 focus;
            public bool bridgeRun;
            public float fps;
            public int rate;
            public List<SiteData.Cell> chosen;
            public List<(string, bool, string)> roles;
            public List<string> ids;
            public HashSet<string> used;
            public int single;
            public double? flatRest;
            public DogSchedule herDay;

            /// <summary>
            /// The first tree planted for a role, grown or young as asked; -1 when none was, so the
            /// part for that role is skipped.
            /// </summary>
            internal int RoleIndex(string role, bool grown)
            {
                for (int i = 0; i < roles.Count; i++)
                    if (roles[i].Item3 == role && roles[i].Item2 == grown && ids[i] != null) return i;
                return -1;
            }

            /// <summary>Waits until the actions sent have been answered, at most the given real seconds.</summary>
            internal IEnumerator Settle(float seconds)
            {
                float until = Time.realtimeSinceStartup + seconds;
                while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until) yield return null;
            }

            /// <summary>The plants standing in a hex.</summary>
            List<JObject> PlantsIn(SiteData.Cell cell) => SiteRules.Residents(WorldCells.Hex(controller.World, cell.index)).ToList();

            /// <summary>The id of role i's species planted in its hex, or null when none stands there.</summary>
            internal string PlantIdIn(SiteData.Cell cell, int i) =>
                (string)PlantsIn(cell).FirstOrDefault(p => (string)p["species"] == roles[i].Item1)?["id"];

            /// <summary>The growth stage of tree i, or null when it has no plant.</summary>
            internal int? GrowthOf(int i) =>
                ids[i] == null ? null : (int?)PlantsIn(chosen[i]).FirstOrDefault(p => (string)p["id"] == ids[i])?["growth"];

            /// <summary>Tree i has reached growth 4.</summary>
            internal bool IsGrown(int i) => GrowthOf(i) >= 4;

            /// <summary>A tree is ready once grown, a young-role tree as soon as it stands; a hex with no plant never holds the run up.</summary>
            internal bool IsReady(int i) => ids[i] == null || !roles[i].Item2 || IsGrown(i);

            internal bool IsPlanted(int i) => ids[i] != null;
            internal bool IsSingleRole(int i) => roles[i].Item3.StartsWith("single-");
            internal bool IsMassRole(int i) => roles[i].Item3 == "mass";
            internal bool IsBesideRole(int i) => roles[i].Item3 == "beside";

            /// <summary>A cell of the site by its index; null off it.</summary>
            internal SiteData.Cell CellAt(string index)
                => site.CellsByIndex.TryGetValue(index, out var found) ? found : null;

            /// <summary>The catalog holds the species.</summary>
            internal bool HasSpecies(string id) => controller.Catalog.Get(id) != null;

            /// <summary>A chosen hex still shows no plant.</summary>
            internal bool AwaitsPlant(SiteData.Cell cell) => PlantsIn(cell).Count == 0;

            /// <summary>Adds a line to the run's log, which is written to log.txt beside the frames.</summary>
            internal void Log(string line)
            {
                log.Add(line);
                Debug.Log("Timber capture: " + line);
            }

            /// <summary>
            /// Frames the chosen trees, razes (or, with <paramref name="fell"/>, fells) them two
            /// seconds in, and writes what every frame measured, the falls, the sounds and the
            /// shots into a folder named after the run.
            /// </summary>
            internal IEnumerator RecordPart(string name, List<int> which, float distance, float pitch, float seconds, bool fell = false)
            {
                // Computed before entries without an id are dropped; true when any listed tree has
                // an id and a first role field other than "kiawe". It is passed to
                // `ConfirmRazeJob` and shows as "(raze all)" in the note.
                var canTake = which.Any(i => ids[i] != null && roles[i].Item1 != "kiawe");
                which = which.Where(i => ids[i] != null).ToList();
                // Nothing is created on disk when no listed entry has a tree id; the coroutine
                // simply ends.
                if (which.Count == 0) { Log(name + ": no tree to take"); yield break; }

                var dir = Path.Combine(output, name);
                Directory.CreateDirectory(dir);
                var cells = which.Select(i => chosen[i]).ToList();
                var mid = new Vector2(cells.Average(c => c.x), cells.Average(c => c.z));
                // Mathf.Cos takes radians, so `pitch` is in radians and `distance * cos(pitch)` is
                // the camera's horizontal reach. Only a single tree gets a computed heading; a
                // group always gets -1.2.
                float yaw = cells.Count == 1 ? Yaw(mid, distance * Mathf.Cos(pitch), which[0]) : -1.2f;
                var look = mid;
                if (bridgeRun) {   // aimed so the avatar is in the shot
                    var dogScene = SiteAnimals.Active?.Scene;
                    if (dogScene != null && dogScene.HasDog) {
                        var toDog = dogScene.Dog.position - mid;
                        float dogDistance = toDog.magnitude;
                        // Below 90 m the camera turns to face along the line from the trees to the
                        // dog.
                        if (dogDistance < 90f) {   // only if the dog is there to be seen
                            toDog = dogScene.Dog.position - mid; var to = toDog.normalized;
                            yaw = Mathf.Atan2(-to.y, to.x);
                            // The camera backs off with the dog's distance: at 30 m it is
                            // (30+18)/1.33 ≈ 36.1 m away. At 0 m it would be 13.5, raised to the
                            // 18 m floor, and near 90 m about 81 m, capped at 80.
                            distance = Mathf.Clamp((dogDistance + 18f) / 1.33f, 18f, 80f);
                            // The camera aims halfway between the trees' centre and the dog, so
                            // both stay in view.
                            look = Vector2.Lerp(mid, dogScene.Dog.position, 0.5f);
                            Log($"{name}: Bridge {dogDistance:0.0} m from the trees, camera {distance:0.0} m away");
                        }
                    }
                }
                // The "beside" run overrides any bridge aim. Without the launch argument, `Useful`
                // picks heading and distance. With it, the argument is parsed as the heading,
                // falling back to -1.2.
                if (name == "beside") {
                    var adjust = Argument("-windowTimberBesideHeading");
                    if (adjust == null) { (yaw, distance) = Useful(cells, mid, distance, pitch); }
                    else { yaw = ParseFloat(adjust, -1.2f); }
                }

                // The aim point is placed on the ground height at the look position.
                camera.Frame(SiteFrame.ToUnity(look.x, bootstrap.GroundY(look.x, look.y), look.y), distance, pitch, yaw);
                // This wait comes before `start` is taken, so it counts toward neither the settle
                // time nor the recorded seconds.
                yield return new WaitForSecondsRealtime(3f);

                // Thirteen columns; each row built below must add its fields in exactly this
                // order.
                var frames = new List<string> { "frame,seconds,ms,fellMs,felling,felled,capped,cracks,crashes,snaps,shot,lean,clearance" };
                var tracks = LaunchArguments.Has("-windowTimberTracks")
                    ? new List<string> { "t,id,hex,species,how,played,footX,footY,footZ,tipX,tipY,tipZ" }
                    : null;
                var drawn = new Dictionary<string, FallReading>();
                // Fall touch and crash times are both measured from this moment, so the two can be
                // compared in falls.csv.
                Owner.partStart = Time.realtimeSinceStartup;
                // Detached again right after the loop; while attached it writes into `drawn`.
                trees.Crashed += Crashed;
                var before = new List<float>();
                var during = new List<float>();
                var fellMs = new List<float>();
                // Called once with its result discarded, before the counters are baselined; the
                // loop calls it again every frame.
                trees.TakeFellWorkMs();
                // The counts taken here are baselines. Results report differences from them, so
                // earlier runs don't leak into this one.
                int felledAtStart = trees.FelledTotal;
                int cappedAtStart = trees.FellsCapped;
                int cracksAtStart = effects != null ? effects.Cracks : 0;
                int crashesAtStart = effects != null ? effects.Crashes : 0;
                int snapsAtStart = effects != null ? effects.Snaps : 0;
                int playedAtStart = effects != null ? effects.Played : 0;
                int tonesAtStart = Tones.JobTones;
                var sounds = new List<(string, float)>();
                int cracks = 0, crashes = 0, snaps = 0, tones = 0, frame = 0, shot = 0;
                // The buffer is sized as rate × at least two channels × (2 s settle + seconds + 4
                // s spare). With rate 48000, two channels and 10 seconds, that is 48000·2·16 =
                // 1,536,000 samples.
                recorder?.Begin(Mathf.CeilToInt(rate * Mathf.Max(2, recorder.Channels) * (2f + seconds + 4f)));
                var voice = SiteAnimals.Active?.Voice;
                // `voice.Log` and `voiceLog` share one list. The log is detached after the loop,
                // but the local reference keeps its lines for bridge.csv and the counts.
                var voiceLog = voice == null ? null : (voice.Log = new List<string>());
                float start = Time.realtimeSinceStartup;
                float nextShot = 0f;
                float settle = 2f;
                bool started = false;
                int? goneFrame = null;
                int? fallFrame = null;
                // Only the first remaining tree is watched, for lean, clearance, fall kind and the
                // gone and crashed checks.
                var watched = ids[which[0]];
                var watchedCanopy = roles[which[0]].Item3 == "mapped"
                    ? (string)WorldCells.Hex(controller.World, chosen[which[0]].index)?["canopyIds"]?[0]
                    : null;

                while (Time.realtimeSinceStartup - start < settle + seconds) {
                    float t = Time.realtimeSinceStartup - start;
                    // The raze or fell is issued exactly once, on the first frame at or past the
                    // settle time.
                    if (!started && t >= settle) {
                        if (fell) {
                            // Felling sends one dev action per tree, carrying its cell and plant
                            // id.
                            foreach (int i in which)
                                controller.DevAction(new JObject { ["type"] = "debug.tree.fell", ["cell"] = chosen[i].index, ["plantId"] = ids[i] });
                            Log($"{name}: felling {cells.Count} trees at {controller.ServerNowMs}");
                        } else {
                            controller.SetTool(Tool.Raze);
                            controller.RequestRaze(cells, mid, null, false);
                            controller.ConfirmRazeJob(canTake);
                            Log($"{name}: razing {cells.Count} hexes at {controller.ServerNowMs}{(canTake ? " (raze all)" : "")}");
                        }
                        started = true;
                    }
                    // Published so the `Crashed` handler, which fires from `trees`, can stamp the
                    // current frame number.
                    Owner.partFrame = frame;

                    foreach (int i in which) {
                        var fall = trees.DrawnFall(ids[i]);
                        if (!fall.HasValue) continue;
                        var (gap, height) = fall.Value;
                        if (!drawn.TryGetValue(ids[i], out var reading)) drawn[ids[i]] = reading = new FallReading();
                        // Touch is the first frame whose drawn gap is at most 0.03; later frames
                        // never move it.
                        if (reading.touchAt < 0f && gap <= 0.03f) {
                            reading.touchAt = Time.realtimeSinceStartup - Owner.partStart;
                            reading.touchFrame = frame;
                        }
                        // After touch, `lowest` tracks the lowest drawn height and `rise` the
                        // largest climb above it. If `lowest` has reached 0.9 and a later frame
                        // draws 1.0, `rise` becomes at least 0.1.
                        if (reading.touchAt >= 0f) {
                            reading.lowest = Mathf.Min(reading.lowest, height);
                            reading.rise = Mathf.Max(reading.rise, height - reading.lowest);
                        }
                    }

                    // Track rows are only written after the action starts, and only when the
                    // launch flag created the list.
                    if (started && tracks != null) {
                        foreach (int i in which) {
                            var drawnBase = trees.DrawnBase(ids[i]);
                            if (!drawnBase.HasValue) continue;
                            var (how, played, foot, tip) = drawnBase.Value;
                            tracks.Add(FormattableString.Invariant(
                                $"{t:0.000},{ids[i]},{chosen[i].index},{roles[i].Item1},{how},{played:0.000},{foot.x:0.000},{foot.y:0.000},{foot.z:0.000},{tip.x:0.000},{tip.y:0.000},{tip.z:0.000}"));
                        }
                    }

                    float ms = Time.unscaledDeltaTime * 1000f;
                    // Frame 0's time goes into neither list; every later frame falls into `before`
                    // or `during` depending on whether the action has started.
                    if (frame > 0) (started ? during : before).Add(ms);
                    // Read every frame and written to frames.csv, but only the frames after the
                    // start enter the `fellMs` statistics.
                    float work = (float)trees.TakeFellWorkMs();
                    if (started) fellMs.Add(work);
                    if (effects != null) {
                        // Each loop catches the local count up to the effect counter, adding one
                        // sound per new event. Several events in one frame all get that frame's
                        // time.
                        for (; cracks < effects.Cracks - cracksAtStart; cracks++) sounds.Add(("crack", t));
                        for (; crashes < effects.Crashes - crashesAtStart; crashes++) sounds.Add(("crash", t));
                        for (; snaps < effects.Snaps - snapsAtStart; snaps++) sounds.Add(("snap", t));
                    }
                    // All tones counted in one frame are labelled with the same most recent clip
                    // name, or "tone" when there is none.
                    for (; tones < Tones.JobTones - tonesAtStart; tones++) sounds.Add(("job " + (Tones.LastJobClip ?? "tone"), t));

                    if (started && !goneFrame.HasValue && WatchedGone()) goneFrame = frame;
                    // Only the first frame where the watched tree is toppling, falling or on its
                    // hinge is recorded.
                    if (started && !fallFrame.HasValue) {
                        var watchedFall = trees.FallOf(watched);
                        if (watchedFall.HasValue) {
                            var how = watchedFall.Value.Item1;
                            if (how == DeadTreeView.Fall.Wait || how == DeadTreeView.Fall.Play || how == DeadTreeView.Fall.Hinge)
                                fallFrame = frame;
                        }
                    }

                    // Shots are off when `fps` is zero or less.
                    bool takeShot = fps > 0f && t >= nextShot;
                    var drawnWatched = trees.DrawnFall(watched);
                    // The shot column holds the index of the picture this frame is about to save.
                    // Lean is -1 when there is none, and clearance is 99 when no fall is drawn.
                    frames.Add(
                        string.Format("{0},{1},{2},{3},{4},{5},", frame, t.ToString("0.000", CultureInfo.InvariantCulture), ms.ToString("0.00", CultureInfo.InvariantCulture), work.ToString("0.000", CultureInfo.InvariantCulture), trees.FellingCount, trees.FelledCount)
                        + string.Format("{0},{1},{2},{3},{4},", trees.FellsCapped - cappedAtStart, effects != null ? effects.Cracks - cracksAtStart : 0, effects != null ? effects.Crashes - crashesAtStart : 0, effects != null ? effects.Snaps - snapsAtStart : 0, takeShot ? shot.ToString() : "")
                        + (trees.LeanOf(watched) ?? -1f).ToString("0.0", CultureInfo.InvariantCulture)
                        + ","
                        + (drawnWatched.HasValue ? drawnWatched.Value.Item1 : 99f).ToString("0.00", CultureInfo.InvariantCulture));

                    if (takeShot) {
                        // Advancing by a fixed step, rather than from `t`, keeps shots on the grid
                        // 0, 1/fps, 2/fps… When frames lag, consecutive frames shoot until the
                        // schedule catches up.
                        nextShot += 1f / fps;
                        // Capturing at the end of the frame means the canvas has finished
                        // rendering.
                        yield return new WaitForEndOfFrame();
                        var picture = CanvasShot();
                        File.WriteAllBytes(Path.Combine(dir, string.Format("{0:0000}.png", shot)), picture.EncodeToPNG());
                        // The texture is destroyed once encoded, so each shot's texture is freed
                        // before the next.
                        UnityEngine.Object.Destroy(picture);
                        shot++;
                    } else {
                        yield return null;
                    }
                    frame++;
                }

                trees.Crashed -= Crashed;
                if (voice != null) voice.Log = null;
                // bridge.csv is always written, holding only its header when there is no voice.
                File.WriteAllLines(Path.Combine(dir, "bridge.csv"), new[] { "seconds,clip,source,why" }.Concat(voiceLog ?? new List<string>()));
                File.WriteAllLines(Path.Combine(dir, "frames.csv"), frames);
                if (tracks != null) File.WriteAllLines(Path.Combine(dir, "tracks.csv"), tracks);
                // The offset columns stay empty unless both touch and crash were seen. Touch at
                // 4.20 s and crash at 4.35 s give 150 ms.
                File.WriteAllLines(Path.Combine(dir, "falls.csv"), new[] { "id,touchSeconds,touchFrame,crashSeconds,crashFrame,offsetMs,offsetFrames,riseM" }.Concat(drawn.Select(e =>
                    string.Format("{0},{1},{2},{3},{4},", e.Key, OrBlank(e.Value.touchAt), e.Value.touchFrame, OrBlank(e.Value.crashAt), e.Value.crashFrame)
                    + (e.Value.touchAt >= 0f && e.Value.crashAt >= 0f ? ((e.Value.crashAt - e.Value.touchAt) * 1000f).ToString("0", CultureInfo.InvariantCulture) : "")
                    + ","
                    + (e.Value.touchFrame >= 0 && e.Value.crashFrame >= 0 ? (e.Value.crashFrame - e.Value.touchFrame).ToString(CultureInfo.InvariantCulture) : "")
                    + ","
                    + OrBlank(e.Value.rise))));

                var samples = recorder?.End();
                int channels = recorder?.Channels ?? 2;
                // A WAV is written only when the recorder returned samples; the channel count
                // defaults to 2 without a recorder.
                if (samples != null && samples.Length > 0)
                    WriteWave(Path.Combine(dir, "sound.wav"), samples, channels, rate);
                File.WriteAllLines(Path.Combine(dir, "sounds.csv"), new[] { "what,seconds" }.Concat(sounds.Select(e => e.Item1 + "," + e.Item2.ToString("0.000", CultureInfo.InvariantCulture))));
                // The settle time and the timed sound list go to the loudness measure alongside
                // the raw samples.
                var loudness = TimberLoudness(samples, channels, rate, settle, sounds);

                var result = new JObject {
                    ["hexes"] = cells.Count,
                    ["before"] = FrameStats(before),
                    ["during"] = FrameStats(during),
                    ["fellMs"] = FrameStats(fellMs),
                    ["fell"] = trees.FelledTotal - felledAtStart,
                    ["capped"] = trees.FellsCapped - cappedAtStart
                };
                // -1 marks "no effects object", unlike frames.csv, which writes 0 in that case.
                result["cracks"] = effects != null ? effects.Cracks - cracksAtStart : -1;
                result["crashes"] = effects != null ? effects.Crashes - crashesAtStart : -1;
                result["snaps"] = effects != null ? effects.Snaps - snapsAtStart : -1;
                result["how"] = trees.FallOf(watched)?.Item1.ToString();
                result["played"] = effects != null ? effects.Played - playedAtStart : -1;
                result["sound"] = loudness;
                result["watchedGoneFrame"] = goneFrame;
                result["watchedFallFrame"] = fallFrame;
                result["shots"] = shot;
                // True only when the watched tree got a crash reading from the handler.
                result["watchedCrashed"] = drawn.TryGetValue(watched, out var watchedReading) && watchedReading.crashAt >= 0f;
                // These counts match fixed text inside the voice log lines; both are -1 when there
                // is no voice.
                result["bridgeThuds"] = voiceLog?.Count(line => line.Contains(",thud,heard,")) ?? -1;
                result["bridgeBarks"] = voiceLog?.Count(line => line.EndsWith(",she hears a tree hit the ground")) ?? -1;
                // A run with the same name replaces the earlier result.
                summary[name] = result;
                Log(name + ": " + result.ToString(Formatting.None));

                // A local handler capturing `drawn` and `progress`. It creates a reading even if
                // no fall was drawn, and a later crash of the same tree overwrites the earlier
                // time and frame.
                void Crashed(string id, Vector3 strike, Vector3 middle, float size)
                {
                    if (!drawn.TryGetValue(id, out var crashReading)) drawn[id] = crashReading = new FallReading();
                    crashReading.crashAt = Time.realtimeSinceStartup - Owner.partStart;
                    crashReading.crashFrame = Owner.partFrame;
                }

                // A tree without a mapped canopy id is gone once the view has no plant for it. One
                // with a canopy is gone when the canopies are missing or no longer show its
                // footprint.
                bool WatchedGone()
                {
                    if (watchedCanopy == null) return view.PlantOf(watched) == null;
                    var canopies = trees.Canopies;
                    if (canopies == null) return true;
                    return !canopies.ShownFootprint(watchedCanopy).HasValue;
                }
            }
        }
    }
}
