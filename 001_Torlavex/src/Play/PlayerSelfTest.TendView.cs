/*
 * Drives the game the way a player would and records each result through Check. It frames and
 * selects a hex, opens its Tend view by a tapped tab or a clicked button, toggles the view with
 * the T key, and weeds the first tuft by click or by press and pull. It then polls the authority's
 * confirmed world until that tuft is gone, and checks button tooltips and that no lifting,
 * replanting or crate control is shown. A travel pass goes to a site twice and through a tutorial
 * win, checking that no photo is taken and that the stored photos stay exactly as they were. Other
 * routines drag the then-and-now handle and shoot candidate photo poses to files, and every
 * routine reads the bootstrap's hud, controller and camera fresh while it runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Globe;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>Whether two JSON values are the same: numbers by value, with
        /// seedProgress allowed a difference of 1e-9, and a property missing on one
        /// side matching a null on the other.</summary>
        static bool SameJson(JToken a, JToken b, string key = null)
        {
            // Nulls come first: a missing property (ob[p.Name] gives a C# null) and a JSON null
            // count as equal, and either is unequal to any real value, so {a:null} matches {} but
            // {a:1} does not match {}.
            if (a == null || b == null || a.Type == JTokenType.Null || b.Type == JTokenType.Null) return (a == null || a.Type == JTokenType.Null) == (b == null || b.Type == JTokenType.Null);
            // Integer and float tokens compare as doubles, so 2 matches 2.0; only under the key
            // seedProgress is a gap of up to 1e-9 allowed, so 0.3 against 0.30000000000000004
            // passes there but fails under any other key.
            if ((a.Type == JTokenType.Float || a.Type == JTokenType.Integer) && (b.Type == JTokenType.Float || b.Type == JTokenType.Integer)) return key == "seedProgress" ? Math.Abs((double)a - (double)b) <= 1e-9 : (double)a == (double)b;
            // Each property of a is compared under its own name, which is how the key reaches the
            // number rule; the second pass lets b have extra properties only when their values are
            // null.
            if (a is JObject oa && b is JObject ob) return oa.Properties().All(p => SameJson(p.Value, ob[p.Name], p.Name)) && ob.Properties().All(p => oa[p.Name] != null || p.Value.Type == JTokenType.Null);
            // Arrays must match in length and element by element in order; elements inherit the
            // enclosing key, so an array under seedProgress keeps the tolerance.
            if (a is JArray fa && b is JArray fb) return fa.Count == fb.Count && fa.Zip(fb, (x, y) => SameJson(x, y, key)).All(same => same);
            // Strings, booleans and mismatched token types fall back to exact deep equality.
            return JToken.DeepEquals(a, b);
        }

        /// <summary>Open a hex's Tend view the way a player does: from the frame's
        /// tab on the touch screen, from the Tend button on the desktop.</summary>
        IEnumerator OpenTend(Torlavex.World.SiteData.Cell cell, bool touch, System.Func<IEnumerator> cameraRests)
        {
            Hud hud = bootstrap.Interface;
            SiteController controller = bootstrap.Controller;
            SiteCameraController camera = bootstrap.CameraController;
            // The camera keeps its current yaw; the starting distance is read only after
            // cameraRests, so the descent check compares against where this framing settled.
            camera.Frame(Torlavex.World.SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z), cell.z), 40f, 0.9f, camera.Yaw);
            // Selecting the single cell and forcing a refresh lets the hud build its detail frame
            // and Tend control before either is looked for.
            controller.ApplySelection(new[] { cell.index }, SiteController.SelectOp.Replace, true);
            hud.ForceRefresh();
            yield return cameraRests();
            float before = camera.Distance;
            // Selection alone must not surface lift or crate controls; checking here, before the
            // view opens, keeps this apart from the later check inside the view.
            CheckNoLiftNoCrate("with " + cell.index + " selected");
            if (touch)
            {
                // On touch the frame's tab word doubles as the state: it must read Tend while the
                // view is closed and Back once it is open.
                VisualElement frame = InterfaceElement(e => e.name == "frame-hex-detail");
                Check(frame?.Q<Label>(null, "fr5-hex-tab-word")?.text == "Tend", "tend: the frame's tab reads Tend");
                yield return TapInterface(frame, "the Tend tab");
            }
            else
            {
                Button tend = hud.TendButtonForTest;
                Check(tend != null && tend.resolvedStyle.display != DisplayStyle.None, "tend: the action box offers Tend for the hex");
                yield return ClickInterface(hud.TendButtonForTest);
            }
            // WaitFor gives up after 3 seconds either way, so the following Check is what records
            // whether the view opened and on which hex.
            yield return WaitFor(() => hud.TendOpen, seconds: 3f);
            Check(hud.TendOpen && hud.TendHex == cell.index, "tend: the view opens on " + cell.index);
            yield return cameraRests();
            // Each boundary point, lifted to ground height, is projected to viewport coordinates
            // (0 to 1 across the screen), so the logged span is a share of the screen; xs from
            // 0.30 to 0.70 log as 0.40.
            var boundary = cell.boundary?.Select(p => camera.GetComponent<Camera>().WorldToViewportPoint(Torlavex.World.SiteFrame.ToUnity(p.x, bootstrap.GroundY(p.x, p.z), p.z))).ToList();
            string span = boundary != null && boundary.Count > 0
                ? $"{boundary.Max(c => c.x) - boundary.Min(c => c.x):0.00} x {boundary.Max(c => c.y) - boundary.Min(c => c.y):0.00}"
                : "unknown";
            Debug.Log($"SelfTest: tend: the camera came down from {before:0.0} m to {camera.Distance:0.0} m at pitch {camera.Pitch:0.00} ({camera.GuideEnd}); the hex spans {span} of the screen.");
            // Opening Tend must bring the camera closer than the resting distance read before the
            // press.
            Check(camera.Distance < before, $"tend: the camera comes down to the hex ({before:0.0} m to {camera.Distance:0.0} m)");
            if (!touch) Check(hud.TendToolsShown, "tend: the tools row stands under the hex");
            if (touch)
            {
                VisualElement frame = InterfaceElement(e => e.name == "frame-hex-detail");
                Check(frame?.Q<Label>(null, "fr5-hex-tab-word")?.text == "Back", "tend: the tab reads Back while the view is open");
            }
        }

        /// <summary>Pull a marker up the screen: a press, a drag past the
        /// threshold, and a release, for as long as the marker stays on its
        /// panel.</summary>
        IEnumerator PullMarker(VisualElement marker)
        {
            // The marker's world-space centre is the fixed origin; every synthetic pointer event
            // converts it to the marker's local space.
            Vector2 start = marker.worldBound.center;
            InterfaceClick.Pointer(marker, EventType.MouseDown, marker.WorldToLocal(start));
            yield return Frames(2);
            // Seven drag events go up 9 units each, one per frame, 63 in all; the loop stops early
            // once the marker is detached from its panel.
            for (int step = 1; step <= 7 && marker.panel != null; step++)
            {
                InterfaceClick.Pointer(marker, EventType.MouseDrag, marker.WorldToLocal(start - new Vector2(0f, 9f * step)));
                yield return null;
            }
            // The release lands at the end of the full 63-unit pull and is skipped if the marker
            // is already detached.
            if (marker.panel != null) InterfaceClick.Pointer(marker, EventType.MouseUp, marker.WorldToLocal(start - new Vector2(0f, 63f)));
            yield return Frames(2);
        }

        /// <summary>T with the view open closes it, as Back does; T again opens it
        /// on the same hex. Before each press the button's tooltip is read.</summary>
        IEnumerator TendByKey(Torlavex.World.SiteData.Cell cell, System.Func<IEnumerator> cameraRests)
        {
            Hud hud = bootstrap.Interface;
            // While the view is open the controller's T key must be in its Back state.
            Check(bootstrap.Controller.TKeyNow == SiteController.TKey.Tend, $"tend: with the view open, T is Tend ({bootstrap.Controller.TKeyNow})");
            yield return TendTooltip("back", "Back (T): close Tend and return to the earlier view");
            yield return PressKey(Key.T);
            yield return WaitFor(() => !hud.TendOpen, seconds: 3f);
            Check(!hud.TendOpen, "tend: T closes the Tend view, as Back does");
            yield return cameraRests();
            // A forced refresh and two frames let the button switch from Back to Tend before its
            // tooltip is read.
            hud.ForceRefresh();
            yield return Frames(2);
            yield return TendTooltip("tend", "Tend (T): weed this hex");
            yield return PressKey(Key.T);
            yield return WaitFor(() => hud.TendOpen, seconds: 3f);
            // Reopening must land on the same hex; the message names the hex actually open, or
            // none.
            Check(hud.TendOpen && hud.TendHex == cell.index, "tend: T opens the Tend view on " + cell.index + " again (open on " + (hud.TendHex ?? "none") + ")");
            yield return cameraRests();
        }

        /// <summary>The desktop's Tend button in the given state: it shows with the
        /// expected tooltip, and the tooltip reads the same under the pointer.</summary>
        IEnumerator TendTooltip(string state, string tip)
        {
            Hud hud = bootstrap.Interface;
            Button button = hud.TendButtonForTest;
            // The tooltip attribute is checked in every mode; the pointer hover below runs only
            // outside batch mode and when the button exists.
            Check(button != null && button.resolvedStyle.display != DisplayStyle.None && button.tooltip == tip, "tend: the " + state + " button shows with the tooltip \"" + tip + "\" (\"" + button?.tooltip + "\")");
            if (button == null || Application.isBatchMode) yield break;
            string shown = null;
            // HoverTooltip gets a finder that returns any shown element with the tooltip class and
            // records its text when it is a Label; shown stays null if none appears, and the final
            // check reports none.
            yield return HoverTooltip(button, "tend-" + state, "the desktop's " + state + " button", "the Tend view", "tend-desktop-tooltip-" + state, () =>
            {
                VisualElement found = InterfaceElementAny(e => e.ClassListContains("tooltip") && SurfaceShown(e));
                if (found is Label label) shown = label.text;
                return found;
            }, hud.InterfaceRoot.worldBound);
            Check(shown == tip, "tend: the " + state + " button's tooltip reads \"" + tip + "\" (\"" + (shown ?? "none") + "\")");
        }

        /// <summary>Open a hex's Tend view and weed a tuft in it, by touch or by
        /// click, the way a player does it: the marker, the Weed disc on the frame,
        /// the job sent, and the tuft's going on the authority's world.</summary>
        IEnumerator TendWeed(Torlavex.World.SiteData.Cell cell, bool touch, System.Func<string, IEnumerator> shot, System.Func<IEnumerator> cameraRests)
        {
            Hud hud = bootstrap.Interface;
            SiteController controller = bootstrap.Controller;
            yield return OpenTend(cell, touch, cameraRests);
            // Each stage stops if the view is not open, because every later step reads the view's
            // targets and markers.
            if (!hud.TendOpen) yield break;
            // Only the desktop pass also exercises the T key, and that pass ends with the view
            // reopened on the same hex.
            if (!touch) yield return TendByKey(cell, cameraRests);
            if (!hud.TendOpen) yield break;
            CheckNoLiftNoCrate("in the open view");
            // The first weed target is used; its Key is the slot that ties together the hud
            // marker, the sent job's record and the world's targets.
            var targets = hud.TendTargetsForTest.Where(t => t.Verb == JobVerb.Weed).ToList();
            Check(targets.Count > 0, "tend: " + cell.index + " has a tuft to weed in the view");
            if (targets.Count == 0) yield break;
            string slot = targets[0].Key;
            VisualElement marker = hud.TendMarkerForTest(JobVerb.Weed, slot);
            Check(marker != null, "tend: a marker stands on the tuft " + slot);
            if (touch) Check(hud.WeedDiscShown, "tend: the frame's Weed disc shows in the view");
            yield return shot("weed-open");
            if (marker == null) yield break;
            // The running weed job count taken before the gesture, so a tap that sent a job would
            // show as an increase.
            int sent = controller.Jobs.RunningCount(JobVerb.Weed);
            if (touch)
            {
                // The touch screen's gesture, not the desktop's: a tap only shows
                // the hint, and the pull sends.
                InterfaceClick.Click(marker);
                yield return Frames(3);
                Check(hud.TendHintText == "Hold a tuft, then pull it up" && controller.Jobs.RunningCount(JobVerb.Weed) == sent, "tend: a tap on the tuft shows the hint and sends nothing (hint \"" + hud.TendHintText + "\")");
                yield return PullMarker(marker);
            }
            else
            {
                yield return ClickInterface(marker);
            }
            // A weed job alone is not enough: its record must carry this exact slot string.
            Check(controller.Jobs.Running.Any(j => j.Verb == JobVerb.Weed && j.Record?["slot"] != null && (string)j.Record["slot"] == slot), "tend: the " + (touch ? "pull" : "click") + " sends the weeding of " + slot);
            yield return Frames(3);
            yield return shot("weed-sent");
            float started = Time.realtimeSinceStartup;
            // Polls the authority's confirmed world rather than the hud, for up to 90 seconds;
            // TargetsNow rebuilds the targets on every poll.
            yield return WaitFor(() => !TargetsNow(cell).Any(t => t.Verb == JobVerb.Weed && t.Key == slot), seconds: 90f);
            bool done = !TargetsNow(cell).Any(t => t.Verb == JobVerb.Weed && t.Key == slot);
            Check(done, $"tend: the authority's world no longer has the tuft {slot} ({Time.realtimeSinceStartup - started:0.0} s)");
            // Once the world has dropped the tuft, the hud gets up to 5 more seconds to remove its
            // marker.
            yield return WaitFor(() => hud.TendMarkerForTest(JobVerb.Weed, slot) == null, seconds: 5f);
            Check(hud.TendMarkerForTest(JobVerb.Weed, slot) == null, "tend: its marker goes with it");
            yield return shot("weeded");
        }

        /// <summary>No job verb is Lift or Replant, and no shown element names
        /// lifting, replanting or a crate.</summary>
        void CheckNoLiftNoCrate(string when)
        {
            // Reads the JobVerb names, so an enum value named Lift or Replant fails the check even
            // if no control shows it.
            var forbidden = Enum.GetNames(typeof(JobVerb)).Where(v => v == "Lift" || v == "Replant").ToList();
            // Scans the whole document tree for shown elements that match, labels each by its name
            // or else by its quoted text or tooltip, and keeps at most six distinct labels for the
            // message.
            var leaks = bootstrap.Interface.GetComponent<UIDocument>().rootVisualElement
                .Query<VisualElement>().Where(e => RetiredCrateControl(e) && SurfaceShown(e)).ToList()
                .Select(e => !string.IsNullOrEmpty(e.name) ? e.name : "\"" + ((e as TextElement)?.text ?? e.tooltip) + "\"")
                .Distinct().Take(6).ToList();
            Check(forbidden.Count == 0 && leaks.Count == 0, "tend: " + when + ", no Lift control and no crate entry point (verbs " + (forbidden.Count == 0 ? "none" : string.Join(", ", forbidden)) + "; shown " + (leaks.Count == 0 ? "none" : string.Join(", ", leaks)) + ")");
        }

        /// <summary>An element named for lifting, replanting or a crate, or whose
        /// text or tooltip speaks of them.</summary>
        static bool RetiredCrateControl(VisualElement e)
        {
            // A null name or tooltip is matched as an empty string; text is tested only on a
            // TextElement whose text is not empty.
            if (RetiredCrateName.IsMatch(e.name ?? "")) return true;
            return (e is TextElement t && t.text is { Length: > 0 } s && RetiredCrateWords.IsMatch(s)) || RetiredCrateWords.IsMatch(e.tooltip ?? "");
        }

        /// <summary>The work at a hex on the authority's confirmed world, by the
        /// rule the view uses (TendTargets).</summary>
        List<TendTargets.Target> TargetsNow(Torlavex.World.SiteData.Cell cell)
        {
            SiteController controller = bootstrap.Controller;
            JObject world = controller.ConfirmedWorld;
            // The confirmed world is read again on every call, so a wait that polls this method
            // sees the world's updates.
            return TendTargets.For(controller.Site, world, cell, controller.Catalog, WorldAnchors.StepTime(world));
        }

        /// <summary>Travel with then and now off.</summary>
        IEnumerator ThenNowOff(string site, Func<string, IEnumerator> shot, Action deviceScale)
        {
            GameDirector director = bootstrap.Director;
            Check(director != null, "the game director runs (travel)");
            if (director == null) yield break;
            // A missing photo spot fails this check, but the travel still runs.
            Check(ThenNow.PhotoSpot(site) != null, site + " has a photo spot (StreamingAssets/Torlavex/Spots/" + site + ".json)");
            Hud hud = bootstrap.Interface;
            // With no photo metadata on the device for the site, a small 16 by 9 JPEG and its
            // metadata are saved so there is something to compare; saved also marks that photo to
            // be forgotten at the end.
            bool saved = ThenNowPhotos.ReadMeta(site) == null;
            if (saved)
            {
                var seed = new Texture2D(16, 9, TextureFormat.RGB24, false);
                string seeded = ThenNowPhotos.Save(site, "first.jpg", seed.EncodeToJPG(), new ThenNowPhotos.Meta { spotId = "self-test", fov = 50f, takenAt = "2026-11-03T00:00:00Z", lastArrival = "2026-11-03T00:00:00Z" });
                UnityEngine.Object.Destroy(seed);
                // Save returns null on success and otherwise a message, which the check reports.
                Check(seeded == null, "a first photo waits on the device (" + (seeded ?? "saved") + ")");
            }
            // Each photo's name, size and write time, plus the raw metadata text, are taken before
            // any travel for the exact comparison at the end.
            var before = ThenNowPhotos.Photos(site).Select(f => (f.Name, f.Length, f.LastWriteTimeUtc)).ToList();
            string meta = File.ReadAllText(Path.Combine(ThenNowPhotos.SiteFolder(site), "photo.json"));
            for (int arrival = 1; arrival <= 2; arrival++)
            {
                string what = $"arrival {arrival}";
                director.ReturnToGlobe();
                // The globe counts as reached only when the cover is down and travel has stopped.
                yield return WaitFor(() => director.Current == GameDirector.Mode.Globe && !director.Cover.Active && !director.Traveling, seconds: 30f);
                Check(director.Current == GameDirector.Mode.Globe, what + ": back on the planetary view");
                director.Enter(site);
                bool sawPhoto = false;
                BeginLoad();
                // Polls every frame until the site is loaded and travel is over, or the load gives
                // up; TakingPhoto is ORed in each frame, so a photo at any moment of the travel
                // counts.
                while ((director.Current != GameDirector.Mode.Site || director.Traveling || bootstrap.siteId != site) && !LoadGaveUp())
                {
                    sawPhoto |= director.TakingPhoto;
                    yield return null;
                }
                Check(director.Current == GameDirector.Mode.Site && !director.Traveling, what + ": the travel landed (" + director.TravelPhase + ")");
                Check(!sawPhoto, what + ": the travel took no photo");
                deviceScale();
                // The hud is fetched again after the landing instead of reusing the one from
                // before the travel.
                hud = bootstrap.Interface;
                // A view gets up to 120 frames to open; the loop breaks as soon as one does, and
                // the check then fails.
                for (int i = 0; i < 120; i++)
                {
                    if (hud.ThenNowOpen) break;
                    yield return null;
                }
                Check(!hud.ThenNowOpen, what + ": no view opens after the landing");
                yield return shot($"off-arrival-{arrival}");
            }
            Tutorial tutorial = bootstrap.Controller.Tutorial;
            if (tutorial != null && !tutorial.Won)
            {
                bool sawPhoto = false;
                // A debug action steps the tutorial to its StepCount; the loop then waits up to 30
                // real seconds for the win dialog, noting any frame in which the view was open.
                bootstrap.Controller.DevAction(new JObject { ["type"] = "debug.tutorial.step", ["step"] = tutorial.StepCount });
                float until = Time.realtimeSinceStartup + 30f;
                while (Time.realtimeSinceStartup < until && hud.TopDialogForTest?.ClassListContains("tutorial-win-dialog") != true)
                {
                    sawPhoto |= hud.ThenNowOpen;
                    yield return null;
                }
                Check(!sawPhoto, "no view opens at the win");
                Check(hud.TopDialogForTest?.ClassListContains("tutorial-win-dialog") ?? false, "the win dialog opens directly");
                yield return shot("off-win-dialog");
            }
            else Debug.Log("SelfTest: then and now, the win is not checked: this site has no tutorial, or this world has won it. Use a fresh authority.");
            var after = ThenNowPhotos.Photos(site).Select(f => (f.Name, f.Length, f.LastWriteTimeUtc)).ToList();
            // Photos must match in name, size and write time, in the same order, and the metadata
            // file must read the same text as before.
            Check(before.SequenceEqual(after) && meta == File.ReadAllText(Path.Combine(ThenNowPhotos.SiteFolder(site), "photo.json")), $"the device's photos did not change ({before.Count} before, {after.Count} after)");
            // Only a photo seeded by this routine is forgotten; a photo already on the device
            // stays.
            if (saved) ThenNowPhotos.Forget(site);
        }

        /// <summary>A mouse drag of the view's handle to a share of the frame: the
        /// line follows to where the drag is released.</summary>
        IEnumerator ThenNowDrag(Hud hud, float share, string what)
        {
            VisualElement handle = hud.ThenNowHandleForTest;
            VisualElement frame = hud.ThenNowFrameForTest;
            // A missing handle or frame is recorded as a failure and the drag is skipped.
            if (handle == null || frame == null) { Check(false, "the view has its handle and frame (" + what + ")"); yield break; }
            Vector2 from = PanelCenter(handle);
            Rect rect = frame.worldBound;
            float scale = bootstrap.Interface.Panel.scale;
            // The target is share of the way across the frame at its vertical centre; share 0.25
            // on a frame from x 100 to 500 gives x 200, converted from panel to window coordinates
            // for the input system.
            Vector2 to = PanelToWindow(frame.panel, new Vector2(rect.x + share * rect.width, rect.center.y));
            yield return MoveMouse(from);
            Mouse m = mouse;
            // The left button goes down at the handle, then eight queued states, one frame apart,
            // move it in a straight line to the target while it stays held.
            InputSystem.QueueStateEvent(m, new MouseState { position = from }.WithButton(UnityEngine.InputSystem.LowLevel.MouseButton.Left));
            yield return Frames(2);
            for (int step = 1; step <= 8; step++)
            {
                Mouse d = mouse;
                InputSystem.QueueStateEvent(d, new MouseState { position = Vector2.Lerp(from, to, step / 8f) }.WithButton(UnityEngine.InputSystem.LowLevel.MouseButton.Left));
                yield return Frames(1);
            }
            Mouse u = mouse;
            // A state without the button is the release at the target.
            InputSystem.QueueStateEvent(u, new MouseState { position = to });
            yield return Frames(4);
            // The split must land within 0.05 of the requested share; the panel scale is logged
            // alongside it.
            Check(hud.ThenNowOpen && Mathf.Abs(hud.ThenNowSplitForTest - share) < 0.05f, $"a drag of the handle to the {what} moves the line to {share:0.00} of the frame ({hud.ThenNowSplitForTest:0.00}; panel scale {scale:0.00})");
        }

        /// <summary>Shoot a photo from each candidate pose in the list (x,z,eye,
        /// yaw,pitch,fov, separated by semicolons) and write it to the shots
        /// folder.</summary>
        IEnumerator ThenNowCandidates(string list, string shots)
        {
            SiteCameraController camera = bootstrap.CameraController;
            int index = 0;
            // Blank entries, as from a trailing semicolon, are dropped before counting, so the
            // index follows only real entries.
            foreach (string entry in list.Split(';').Select(e => e.Trim()).Where(e => e.Length > 0))
            {
                index++;
                // Numbers are parsed with the invariant culture, so a decimal point is always a
                // dot.
                float[] p = entry.Split(',').Select(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                // Any count other than six fails that candidate, and the loop moves on to the
                // next.
                if (p.Length != 6) { Check(false, $"candidate {index} has x,z,eye,yaw,pitch,fov ({entry})"); continue; }
                var spot = new Torlavex.CameraControl.SiteSpots.Spot { id = $"candidate-{index}", kind = "photo", position = new Torlavex.CameraControl.SiteSpots.Position { x = p[0], z = p[1] }, eyeHeight = p[2], yaw = p[3], pitch = p[4], fov = p[5] };
                (Vector3 position, Quaternion rotation) = Torlavex.CameraControl.SiteSpots.Pose(spot, camera.StandY ?? camera.GroundY);
                // The shoot is disposed at the end of each iteration; its coroutine is stepped by
                // hand, one frame per step, so the shot is finished before Jpeg is read.
                using var shoot = new ThenNowShoot(bootstrap, position, rotation, spot.fov);
                IEnumerator run = shoot.Run();
                while (run.MoveNext()) yield return null;
                Check(shoot.Jpeg != null, $"candidate {index} ({entry}): a photo ({shoot.Error})");
                // Files are written only when a shots folder is given, each named by the
                // candidate's index.
                if (shoot.Jpeg != null && shots != null)
                {
                    Directory.CreateDirectory(shots);
                    File.WriteAllBytes(Path.Combine(shots, $"thennow-candidate-{index}.jpg"), shoot.Jpeg);
                    Debug.Log($"SelfTest: then and now, candidate {index} ({entry}): {shoot.Jpeg.Length:N0} bytes in {shoot.Seconds:0.00} s.");
                }
                // Ten frames pass between candidates.
                yield return Frames(10);
            }
        }
    }
}
