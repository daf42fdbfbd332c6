/*
 * Runs a scripted in-game check: the nested LightsWalk class moves the main camera, places
 * decorations through the controller, reads back where they are drawn and which light colours the
 * world data stores, presses interface elements and saves window screenshots. The small helper
 * classes hold the values that box, screen-size, name and beam-foot tests compare against. Its
 * coroutines change the scene first and then wait a set number of frames before they log, measure
 * or shoot. LookFrom turns the camera controller off and only ReleaseCamera turns it back on, so
 * the camera keeps the last pose set here until then.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play {
    public sealed partial class PlayerSelfTest : MonoBehaviour {
        private sealed partial class LightsWalk {
            public UnityEngine.Texture2D first;
            public UnityEngine.Texture2D again;
            public UnityEngine.Texture2D second;

            public PlayerSelfTest test;
            public SiteController controller;
            public Torlavex.Live.WorldView view;
            public bool touch;
            // The sky, the area the lights stand in, the gallery placed (id, hex, number), the lights, the beam at rest and where the boulder stands.
            public SiteLighting lighting;
            public SiteData.Cell area;
            public List<(string, string, long)> galleryItems;
            public DecorLights lights;
            public (Vector3, Vector3) restBeam;
            public Vector3 standing;

            // The middle of the samples, the upper one of an even count; 0 with none.
            static float Median(List<float> values) => values.Count == 0 ? 0f : values.OrderBy(v => v).ElementAt(values.Count / 2);
            // Frames the camera on the ground at a site point.
            void FrameAt(float x, float z, float distance, float pitch, float yaw) =>
                test.bootstrap.CameraController.Frame(SiteFrame.ToUnity(x, test.bootstrap.GroundY(x, z), z), distance, pitch, yaw);

            /// <summary>
            /// Disables the camera controller, pulls the near clip plane in to 0.05 so close
            /// viewpoints keep nearby decor, then faces from eye toward look with world up; if eye
            /// equals look, Unity's LookRotation gets a zero vector and gives the identity
            /// rotation.
            /// </summary>
            internal void LookFrom(Vector3 eye, Vector3 look) {
                test.bootstrap.CameraController.enabled = false;
                Camera.main.nearClipPlane = 0.05f;
                Camera.main.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(look - eye, Vector3.up));
            }

            internal void ReleaseCamera() {
                test.bootstrap.CameraController.enabled = true;
            }

            /// <summary>
            /// Applies the new hour and waits RibbonPerfCount frames before reading the lamp, night
            /// and exposure shader globals, so the log shows values from after the change.
            /// </summary>
            internal IEnumerator AtHour(float hour) {
                lighting.hour = hour;
                lighting.Apply();
                yield return Frames(RibbonPerfCount);
                Debug.Log(string.Format("SelfTest: decor lights at hour {0:0.00}: lamps {1:0.00}, night {2:0.00}, exposure {3:0.000}.",
                    hour, Shader.GetGlobalFloat("_TorlavexLampsOn"), Shader.GetGlobalFloat("_TorlavexNight"), Shader.GetGlobalFloat("_TorlavexExposure")));
            }

            /// <summary>
            /// Squared distance in the x-z plane, with no square root and no height; a cell at (3,
            /// 4) with area at (0, 0) gives 25.
            /// </summary>
            internal float DistanceSquared(SiteData.Cell c) {
                return (c.x - area.x) * (c.x - area.x) + (c.z - area.z) * (c.z - area.z);
            }

            /// <summary>
            /// The colours, yaw and aim are all set before the ghost is read, so the ghost reflects
            /// them. Placement is refused when there is no ghost or its Item6 is non-null, and then
            /// at stays null. Success needs the placed counter to rise by exactly one.
            /// </summary>
            internal bool TryPlace(string id, int yaw, float x, float z, int[] colors, out string at) {
                at = null;
                controller.ChooseDecor(id, 0);
                controller.SetDecorLightColors(colors);
                controller.SetDecorYawForTest(yaw);
                controller.AimDecorForTest(new Vector2(x, z));
                var ghost = controller.DecorGhost;
                if (!ghost.HasValue || ghost.Value.Item6 != null) return false;
                at = ghost.Value.Item1.index;
                var placed = controller.DecorPlacedForTest;
                controller.PlaceDecor();
                return controller.DecorPlacedForTest == placed + 1;
            }

            /// <summary>
            /// Uses the first gallery entry with this id; null when the id is not in the gallery or
            /// the decor layer reports no drawn position for it.
            /// </summary>
            internal Vector3? PlacedAt(string id) {
                var index = galleryItems.FindIndex(g => g.Item1 == id);
                if (index < 0) return null;
                var drawn = view.Decor.DrawnAt(galleryItems[index].Item2, galleryItems[index].Item3);
                if (!drawn.HasValue) return null;
                return drawn.Value.Item1;
            }

            /// <summary>
            /// True when any current spot lies within 0.05 of the first point of restBeam.
            /// </summary>
            internal bool BeamAtRest() {
                return lights.SpotsForTest().Any(s => Vector3.Distance(s.Item1, restBeam.Item1) < 0.05f);
            }

            /// <summary>
            /// An empty string when there is no light choice, otherwise the colour indices joined
            /// by commas.
            /// </summary>
            internal string ChosenColours() {
                var colours = controller.DecorLightChoice()?.Item2 ?? new int[0];
                return string.Join(",", colours);
            }

            internal string ChosenStrip() {
                var colours = controller.DecorLightChoice()?.Item2 ?? new int[0];
                return string.Join(",", DecorLooks.StripOf(colours));
            }

            /// <summary>
            /// The element is the first one with this exact name and may be null; the name is
            /// returned with it for messages.
            /// </summary>
            internal (string, VisualElement) Element(string name) {
                return (name, test.InterfaceElement(e => e.name == name));
            }

            internal (string, VisualElement) ElementLater(string name) {
                return (name, test.InterfaceElement(e => e.name == name));
            }

            /// <summary>
            /// Walks the cell's decor.items array and takes the item whose "n" equals at.Item2,
            /// returning its lightColors as compact JSON. It returns null if the cell, decor, items
            /// array, matching item or lightColors is absent.
            /// </summary>
            internal string StoredColours((string, long) at) {
                if (!(WorldCells.Hex(controller.World, at.Item1)?["decor"]?["items"] is JArray items)) return null;
                return items.OfType<JObject>().FirstOrDefault(i => (long)i["n"] == at.Item2)?["lightColors"]?.ToString(Formatting.None);
            }

            /// <summary>
            /// The fallback is built as "[a,b]" with no spaces so it reads like the compact stored
            /// JSON; look colours {1, 4} give "[1,4]".
            /// </summary>
            internal string ColoursOf((string, long) at, string id) {
                var stored = StoredColours(at);
                if (string.IsNullOrEmpty(stored))
                    return "[" + string.Join(",", DecorLooks.LookOf(id).Light.Colors) + "]";
                return stored;
            }

            /// <summary>
            /// True when the cell has no decor entry, and also when the cell itself is missing.
            /// </summary>
            internal bool Bare(SiteData.Cell cell) {
                return WorldCells.Hex(controller.World, cell.index)?["decor"] == null;
            }

            /// <summary>
            /// Same lookup as PlacedAt but from the last spotlight in the gallery, so it follows
            /// the most recently added one.
            /// </summary>
            internal Vector3? LastSpotlightAt() {
                var index = galleryItems.FindLastIndex(g => g.Item1 == "solar-spotlight");
                if (index < 0) return null;
                var drawn = view.Decor.DrawnAt(galleryItems[index].Item2, galleryItems[index].Item3);
                if (!drawn.HasValue) return null;
                return drawn.Value.Item1;
            }

            /// <summary>
            /// Finds the first spot whose position is within 0.6 of the last spotlight's drawn
            /// foot. It returns null when there is no spotlight, it is not drawn, lights is null or
            /// no spot is close enough.
            /// </summary>
            internal Vector3? LitBeam() {
                var foot = LastSpotlightAt();
                if (!foot.HasValue) return null;
                var beamFoot = foot.Value;
                var spots = lights;
                if (spots == null) return null;
                return spots.SpotsForTest()
                    .Where(s => Vector3.Distance(s.Item1, beamFoot) < 0.6f)
                    .Select(s => (Vector3?)s.Item1)
                    .FirstOrDefault();
            }

            internal IEnumerable<(string, long)> ItemsOf(string id) {
                return view.Decor.ItemsOf(id);
            }

            /// <summary>
            /// Joins each held cell's compact decor JSON with "|", giving one string that can be
            /// compared before and after an action; string.Join turns a missing cell into an empty
            /// segment.
            /// </summary>
            internal string DecorOf(IEnumerable<(string, long)> held) {
                return string.Join("|", held.Select(at =>
                    WorldCells.Hex(controller.World, at.Item1)?["decor"]?.ToString(Formatting.None)));
            }

            internal IEnumerable<(string, long)> ItemsOfLater(string id) {
                return view.Decor.ItemsOf(id);
            }

            internal string ChosenStripLater() {
                var colours = controller.DecorLightChoice()?.Item2 ?? new int[0];
                return string.Join(",", DecorLooks.StripOf(colours));
            }

            internal void KeepFirst(Texture2D t) {
                first = t;
            }

            internal void KeepAgain(Texture2D t) {
                again = t;
            }

            internal void KeepSecond(Texture2D t) {
                second = t;
            }

            internal IEnumerable<(string, long)> ItemsOfLast(string id) {
                return view.Decor.ItemsOf(id);
            }

            /// <summary>
            /// Compares a square of 2 × half pixels on each side centred on the bollard's screen
            /// point, or on the projection of the world origin if no bollard is drawn. The square
            /// is clamped inside the first texture, and both screen points and GetPixels count y
            /// from the bottom. The result is the mean absolute RGB difference on a 0 to 255 scale:
            /// if every channel differs by 0.1, each pixel adds 0.3, and 0.3 / 3 × 255 gives 25.5.
            /// </summary>
            internal float ShadowDifference(Texture2D one, Texture2D other) {
                var camera = Camera.main;
                var bollard = PlacedAt("solar-bollard");
                var screen = camera.WorldToScreenPoint(bollard ?? Vector3.zero);
                var half = one.width / VegShadowPixelStep;
                // With half of 60, a screen x of 30 clamps to 0, so the square shifts inward
                // rather than leaving the image.
                var x = Mathf.Clamp((int)screen.x - half, 0, one.width - 2 * half);
                var y = Mathf.Clamp((int)screen.y - half, 0, one.height - 2 * half);
                var these = one.GetPixels(x, y, 2 * half, 2 * half);
                var those = other.GetPixels(x, y, 2 * half, 2 * half);
                var sum = 0f;
                for (var i = 0; i < these.Length; i++)
                    sum += Mathf.Abs(these[i].r - those[i].r) + Mathf.Abs(these[i].g - those[i].g) + Mathf.Abs(these[i].b - those[i].b);
                return sum / these.Length / 3f * 255f;
            }

            internal void KeepFirstLater(Texture2D t) {
                first = t;
            }

            internal void KeepSecondLater(Texture2D t) {
                second = t;
            }

            internal void KeepAgainLater(Texture2D t) {
                again = t;
            }

            /// <summary>
            /// True when the LOD group sits within 0.05 of standing.
            /// </summary>
            internal bool StandingAt(LODGroup g) {
                return Vector3.Distance(g.transform.position, standing) < 0.05f;
            }

            /// <summary>
            /// Gives no shots unless both a boulder and a spotlight are drawn. The first view is
            /// 4.5 units to the side of the midpoint between them, aimed just past the midpoint
            /// toward the rock. The second view is from behind the spotlight, aimed at the rock.
            /// Each shot waits SwayMaskLayer frames after the camera moves, and the camera
            /// controller stays disabled afterwards.
            /// </summary>
            internal IEnumerator BoulderShots(string prefix) {
                if (!(PlacedAt("boulder") is Vector3 rock) || !(PlacedAt("solar-spotlight") is Vector3 spot)) yield break;
                var along = rock - spot;
                var across = Vector3.Cross(along.normalized, Vector3.up);
                LookFrom((rock + spot) / 2f + across * 4.5f + Vector3.up * FallFrameStepLimit,
                    (rock + spot) / 2f + along.normalized * 0.5f + Vector3.up * SwayCalmLevel);
                yield return Frames(SwayMaskLayer);
                yield return Shoot(prefix + "-boulder");
                LookFrom(spot - along.normalized * HighlightPeriod + across * 1.4f + Vector3.up * 1.3f,
                    rock + Vector3.up * SwayCalmLevel);
                yield return Frames(SwayMaskLayer);
                yield return Shoot(prefix + "-behind");
            }

            /// <summary>
            /// Compares against the first drawn spotlight only; false when none is drawn.
            /// </summary>
            internal bool NearSpotlight((Vector3, Vector3) beam) {
                var spot = PlacedAt("solar-spotlight");
                if (spot.HasValue) return Vector3.Distance(beam.Item1, spot.Value) < 0.6f;
                return false;
            }

            internal float DistanceSquaredLater(SiteData.Cell c) {
                return (c.x - area.x) * (c.x - area.x) + (c.z - area.z) * (c.z - area.z);
            }

            /// <summary>
            /// Frames the camera, waits RibbonPerfCount frames, then samples GPU and main-thread
            /// CPU frame times with decor lights off and on. The reported cost is Median(on) minus
            /// Median(off).
            /// </summary>
            internal IEnumerator MeasureLights(string name, float x, float z, float distance, float pitch) {
                FrameAt(x, z, distance, pitch, CloseLookDown);
                yield return Frames(RibbonPerfCount);
                var off = new List<float>();
                var on = new List<float>();
                var cpuOff = new List<float>();
                var cpuOn = new List<float>();
                var timings = new FrameTiming[1];
                // Running off, on, off, on spreads slow drift over both sets; each state gets 20
                // settling frames and then 90 sampled frames.
                foreach (var state in new[] { false, true, false, true }) {
                    DecorLights.Enabled = state;
                    yield return Frames(20);
                    for (var f = 0; f < 90; f++) {
                        yield return null;
                        FrameTimingManager.CaptureFrameTimings();
                        // CaptureFrameTimings must run before GetLatestTimings. A sample is kept
                        // only when a timing came back with a positive GPU time, so without GPU
                        // timing the lists stay empty.
                        if (FrameTimingManager.GetLatestTimings(1, timings) > 0 && timings[0].gpuFrameTime > 0d) {
                            (state ? on : off).Add((float)timings[0].gpuFrameTime);
                            (state ? cpuOn : cpuOff).Add((float)timings[0].cpuMainThreadFrameTime);
                        }
                    }
                }
                // Lights are left on whatever state they had before the measurement.
                DecorLights.Enabled = true;
                Debug.Log(string.Format("SelfTest: decor lights GPU {0}: on {1:0.00} ms, off {2:0.00} ms, cost {3:0.00} ms; CPU main thread on {4:0.00} ms, off {5:0.00} ms; {6} lights, radius {7:0.0} m, budget {8}.",
                    name, Median(on), Median(off), Median(on) - Median(off), Median(cpuOn), Median(cpuOff), lights?.Count, lights?.Radius, DecorLights.Budget));
            }

            /// <summary>
            /// Names containing "-light-" first open the decor lights panel. The interface is
            /// refreshed and given three frames so the element exists, and a missing element is
            /// reported through Check and ends the press. Touch mode taps and otherwise clicks,
            /// then the method waits three frames plus 0.35 s of real time, which timeScale does
            /// not slow.
            /// </summary>
            internal IEnumerator PressNamed(string name, string what) {
                var match = new NamedElement { name = name };
                if (match.name.Contains("-light-"))
                    yield return test.OpenDecorLights();
                test.bootstrap.Interface.ForceRefresh();
                yield return Frames(3);
                var element = test.InterfaceElement(match.Matches);
                test.Check(element != null, what + " is there");
                if (element == null) yield break;
                if (touch)
                    yield return test.TapInterface(element, what, false, false, null, null);
                else
                    yield return test.ClickInterface(element, null, 1);
                yield return Frames(3);
                yield return new WaitForSecondsRealtime(0.35000002f);
            }

            internal IEnumerator Shoot(string name) {
                yield return Frames(3);
                yield return test.SaveWindow(name);
            }
        }

        /// <summary>
        /// Holds a window rectangle and named boxes so each box can be tested for staying inside
        /// the window with 0.5 tolerance, reaching full size within slack, and starting within 1 of
        /// boxTop.
        /// </summary>
        private sealed class WindowBoxes {
            public Rect window;
            public List<(string, Rect)> boxes;
            public Vector2 inset;
            public float tall;
            public float slack;
            public float wide;
            public float boxTop;

            internal bool Outside((string, Rect) b) {
                return b.Item2.xMin < window.xMin - 0.5f || b.Item2.xMax > window.xMax + 0.5f
                    || b.Item2.yMin < window.yMin - 0.5f || b.Item2.yMax > window.yMax + 0.5f;
            }

            /// <summary>
            /// Only boxes after index i are compared, so each pair is reported once. Both boxes
            /// shrink by inset on every side first, so shared edges do not count: with inset (1,
            /// 1), spans 0–10 and 9–20 become 1–9 and 10–19, which do not overlap.
            /// </summary>
            internal IEnumerable<string> Overlapping((string, Rect) b, int i) {
                return boxes.Skip(i + 1)
                    .Where(o => new Rect(b.Item2.position + inset, b.Item2.size - inset * 2f)
                        .Overlaps(new Rect(o.Item2.position + inset, o.Item2.size - inset * 2f)))
                    .Select(o => b.Item1 + " on " + o.Item1);
            }

            internal bool FullSize((string, Rect) b) {
                return b.Item2.height >= tall - slack && b.Item2.width >= wide - slack;
            }

            internal bool AtTop((string, Rect) b) {
                return Mathf.Abs(b.Item2.yMin - boxTop) < 1f;
            }
        }

        /// <summary>
        /// Records a screen size; Unchanged stays true only while both width and height match it.
        /// </summary>
        private sealed class ScreenWas {
            public int widthWas;
            public int heightWas;

            internal bool Unchanged() {
                return Screen.width == widthWas && Screen.height == heightWas;
            }
        }

        private sealed class NamedElement {
            public string name;

            internal bool Matches(VisualElement e) {
                return e.name == name;
            }
        }

        /// <summary>
        /// Same 0.5-tolerance and shrunken-overlap tests as WindowBoxes, with pairs labelled "a/b".
        /// </summary>
        private sealed class BarBoxes {
            public Rect bounds;
            public List<(string, Rect)> barBoxes;
            public Vector2 shrink;

            internal bool Outside((string, Rect) b) {
                return b.Item2.xMin < bounds.xMin - 0.5f || b.Item2.xMax > bounds.xMax + 0.5f
                    || b.Item2.yMin < bounds.yMin - 0.5f || b.Item2.yMax > bounds.yMax + 0.5f;
            }

            internal IEnumerable<string> Overlapping((string, Rect) b, int i) {
                return barBoxes.Skip(i + 1)
                    .Where(o => new Rect(b.Item2.position + shrink, b.Item2.size - shrink * 2f)
                        .Overlaps(new Rect(o.Item2.position + shrink, o.Item2.size - shrink * 2f)))
                    .Select(o => b.Item1 + "/" + o.Item1);
            }
        }

        /// <summary>
        /// Uses the same 0.6 radius as LitBeam to tell whether a spot sits under the beam foot.
        /// </summary>
        private sealed class SpotNearFoot {
            public Vector3 beamFoot;

            internal bool Under((Vector3, Vector3) s) {
                return Vector3.Distance(s.Item1, beamFoot) < 0.6f;
            }
        }

        private sealed partial class ColourBoxSteps {
            public int clipFrame;
            public string clipPrefix;
            /// <summary>
            /// Supplies the controller, test and touch flag that the coroutines below use.
            /// </summary>
            public LightsWalk walk;

            /// <summary>
            /// Presses the box button (colour − current + HudJobsStopAsksAbove) %
            /// HudJobsStopAsksAbove times; adding the modulus keeps the count non-negative. With a
            /// modulus of 8, going from 6 to 2 takes (2 − 6 + 8) % 8 = 4 presses, and an equal
            /// colour takes none.
            /// </summary>
            internal IEnumerator StepColour(int box, int colour) {
                var colours = walk.controller.DecorLightChoice()?.Item2 ?? new int[0];
                var current = DecorLooks.StripOf(colours)[box];
                for (var left = (colour - current + HudJobsStopAsksAbove) % HudJobsStopAsksAbove; left > 0; left--) {
                    yield return walk.PressNamed(string.Format("light-box-{0}", box), string.Format("the colour box {0}", box));
                    yield return new WaitForSecondsRealtime(CloseLookDown);
                }
            }

            /// <summary>
            /// Touch mode fills the strip through the controller and sends no pointer events.
            /// Otherwise the mouse moves to the element centre, then a click with count 1 and one
            /// with count 2 are sent in that order, as a double click would arrive.
            /// </summary>
            internal IEnumerator FillStrip(int box) {
                var match = new NamedElement { name = string.Format("light-box-{0}", box) };
                var element = walk.test.InterfaceElement(match.Matches);
                if (walk.touch) {
                    walk.controller.FillDecorLightStrip(box);
                    yield break;
                }
                yield return walk.test.MoveMouse(walk.test.PanelCenter(element));
                InterfaceClick.Click(element, walk.test.HeldModifiers(), 1);
                InterfaceClick.Click(element, walk.test.HeldModifiers(), 2);
            }
        }
    }
}
