/*
 * Handles the site screen's fence routes, hints, animal selection and camera follow, and settings
 * requests. A fence route starts with a first click that places a corner. Each later click passes
 * through PathLeg for the hex route and its refusal, and through PathWood for the wood check. It
 * is then either taken as fence already standing or queued through MassActions, which grows
 * PathCorners and pathLegs until the route closes a loop or is cancelled. Hover and touch aiming
 * share PathPending and pathPendingBlocked, which PathPreview and PathTapCell read back.
 * UpdateSelectState runs the per-call upkeep: it binds the camera callbacks once, drops dead
 * animals from the selection, and rotates hints, while selection and follow state meet in
 * SelectedAnimal and followedId.
 */
using System;
using Torlavex.Presentation;
using Torlavex.World;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using Torlavex.UI;
using Torlavex.Net;
using Newtonsoft.Json.Linq;

namespace Torlavex.Play
{
    public sealed partial class SiteController : MonoBehaviour, ISiteSource, IHexPicker, IJobHost, IJobSource, ISelectionSource
    {
        /// <summary>A click while a fence route is open. The first click places a corner. Each later click adds a leg
        /// from the last corner to the clicked cell. On touch layouts, a first tap aims the leg and a second tap confirms it.</summary>
        private void PathClick(Vector2 canvas)
        {
            // On touch layouts this may return the aimed cell rather than the cell under the
            // finger; a tap that lands on no cell at all ends the route.
            var cell = PathTapCell(canvas);
            if (cell == null) { CancelPath(); return; }
            if (PathCorners.Count == 0)
            {
                // A cell that is already a post can start a route freely; only a new post is
                // checked against placement rules, with the removed canopy ids as a set or null
                // when the world has none.
                if (!IsPost(cell.index))
                {
                    var blocked = SiteRules.PostPlacementProblem(cell,
                        Torlavex.Net.WorldCells.Hex(World, cell.index),
                        World?["removedCanopyIds"] is JArray removedCanopyIds
                            ? removedCanopyIds.Select(id => (string)id).ToHashSet() : null);
                    if (blocked != null)
                    {
                        ReportProblem(GameText.Problem(blocked));
                        ActionBlocked?.Invoke(cell, blocked);
                        return;
                    }
                }
                PathCorners.Add(cell);
                Changed?.Invoke();
                return;
            }
            // Every leg runs from the most recent corner, so PathCorners always holds at least one
            // cell past this point.
            var from = PathCorners[PathCorners.Count - 1];
            if (TouchLayout)
            {
                // A second tap confirms only when it hits the aimed cell and that aim was not
                // blocked; any result other than Clear or Aim falls through and builds the leg.
                var tap = FenceEntry.TouchTap(cell == from, cell == PathPending && !pathPendingBlocked);
                if (tap == FenceTouchTap.Clear) { PathPending = null; pathPendingBlocked = false; Changed?.Invoke(); return; }
                if (tap == FenceTouchTap.Aim) { AimPath(cell); return; }
            }
            else if (cell == from) return;
            // The route is computed again here rather than reused from the aim, so it reflects the
            // world at the moment of confirming.
            var (route, refusal) = PathLeg(from, cell);
            if (refusal != null || PathWoodShort(route))
            {
                // On touch, a refused or wood-short leg becomes the aimed one with its blocked
                // flag set, so the next tap on it cannot confirm it.
                if (TouchLayout) { AimPath(cell); return; }
                // A refused route points at its blocking cell when one is found, else the clicked
                // cell; a route refused only for wood points at the clicked cell with the
                // "not-enough-wood" reason.
                ActionBlocked?.Invoke(refusal != null ? RouteBlocker(route) ?? cell : cell, refusal ?? "not-enough-wood"); Changed?.Invoke(); return;
            }
            PathPending = null;
            pathPendingBlocked = false;
            // When every cell is already a post and every line already stands, the leg is recorded
            // with no job and no new posts, so the corner advances without queuing work.
            if (route.All(IsPost) && SiteRules.LinesStand(route, SiteRules.FenceLines(World)))
            {
                pathLegs.Add(new FenceLeg { Job = null, Route = route, NewPosts = new HashSet<string>() });
                PathCorners.Add(cell);
                ShowInActionBox("Fence already here");
                Answered();
                Changed?.Invoke();
                return;
            }
            // The first cell of the route is the previous corner; once a leg exists, that cell
            // belongs to the earlier leg, so it is skipped to avoid counting its post twice.
            var newPosts = new HashSet<string>(route.Skip(pathLegs.Count > 0 ? 1 : 0).Where(id => !IsPost(id)));
            var linesBefore = SiteRules.FenceLines(World);
            // Segments of legs already queued in this route count as standing, so a leg that
            // retraces them is not seen as adding lines.
            foreach (var leg in pathLegs) linesBefore.UnionWith(leg.Route.Zip(leg.Route.Skip(1), SiteRules.SegmentKey));
            // The number of this leg's distinct segments that are not yet standing is passed with
            // the two end cells and the known lines, and the result decides whether the leg shuts
            // a loop.
            var closes = FenceEntry.ClosesLoop(route.Zip(route.Skip(1), SiteRules.SegmentKey).Distinct().Count(key => !linesBefore.Contains(key)), from.index, cell.index, linesBefore);
            var clicks = new List<SiteData.Cell> { from, cell };
            var queued = MassActions.FenceLegs(this, clicks);
            // When nothing was queued the corner does not advance and the route stays open at the
            // same cell; the reason is reported only when it has text to say.
            if (queued.Queued == 0) { if (!GameText.Unsaid(queued.RefusedReason)) ReportProblem("This line did not start. " + GameText.Problem(queued.RefusedReason)); return; }
            pathLegs.Add(new FenceLeg { Job = queued.Job, Route = route, NewPosts = newPosts });
            PathCorners.Add(cell);
            Answered();
            if (closes)
            {
                // The loop is shut, so the route ends here.
                CancelPath();
            }
            Changed?.Invoke();
        }

        /// <summary>
        /// Aiming only previews a leg: it stores the target in PathPending and flags it blocked
        /// when the route is refused or the wood is short, but queues nothing.
        /// </summary>
        private void AimPath(SiteData.Cell cell)
        {
            var from = PathCorners[PathCorners.Count - 1];
            var (route, refusal) = PathLeg(from, cell);
            PathPending = cell;
            pathPendingBlocked = refusal != null || PathWoodShort(route);
            if (refusal != null)
            {
                var blocker = RouteBlocker(route);
                // The blocker is noted only when a specific cell on the route blocks it; the
                // report then falls back to the aimed cell.
                if (blocker != null) NoteBlocker(blocker, refusal);
                ActionBlocked?.Invoke(blocker ?? cell, refusal);
            }
            Changed?.Invoke();
        }

        private SiteData.Cell PathTapCell(Vector2 canvas)
        {
            var covered = CellAt(canvas);
            // A tap within fingertip reach of the aimed cell's screen point counts as a tap on
            // that cell, even when another cell lies under the finger, so a slightly missed
            // confirm still lands.
            if (TouchLayout && PathPending != null && covered != PathPending && PathPendingScreen() is Vector2 target
                && FenceEntry.WithinFingertip((target - canvas).magnitude, OrchidPixelsPerPoint)) return PathPending;
            return covered;
        }

        public Vector2? PathPendingScreen()
        {
            var cell = PathPending;
            // No aim, camera or bootstrap means there is no point to project, and callers treat
            // null as no target.
            if (cell == null || viewCamera == null || bootstrap == null) return null;
            var surface = SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z), cell.z);
            var point = viewCamera.WorldToScreenPoint(surface);
            // A negative or zero z means the cell is behind the camera, where the screen point
            // would be meaningless.
            return point.z > 0 ? (Vector2?)point : null;
        }

        /// <summary>Wood left to spend on fence: the wood on hand now, less what queued fence work has already spent.
        /// </summary>
        public long FenceWoodFree()
        {
            // Without world values wood cannot be priced, so nothing is free; the Max keeps the
            // result from going negative, for example 30 wood on hand with 40 already spent gives
            // 0.
            if (World == null || !(GameplayConfig.WorldValues(World) is var rates && rates != null)) return 0;
            return Math.Max(0, Materials.WoodNow(World, ServerNowMs, rates) - FenceWoodNow().Spent);
        }

        /// <summary>What the new lines of a painted route cost in wood, and how much wood is free. <c>null</c> in God
        /// Mode, when fence costs no wood, or when every line already stands.</summary>
        private (long Need, long Free)? PathWood(IEnumerable<string> segments)
        {
            if (World == null || GameplayConfig.God(World)) return null;
            if (!(GameplayConfig.WorldValues(World) is var rates && rates != null)) return null;
            // The rate is the wood cost of one new line between two adjacent posts.
            var woodPerLine = rates["fence.buildWood"];
            if (woodPerLine <= 0) return null;
            var standing = SiteRules.FenceLines(World);
            // Only segments not standing already are charged. For a route A–B–C where A–B already
            // stands and the rate is 2, lines is 1 and Need is 2.
            var lines = segments.Distinct().Count(key => !standing.Contains(key));
            return lines == 0 ? null : (lines * woodPerLine, FenceWoodFree());
        }

        /// <summary>Whether the route's new lines cost more wood than is free.
        /// </summary>
        private bool PathWoodShort(List<string> route) =>
            PathWood(route.Zip(route.Skip(1), SiteRules.SegmentKey)) is var (need, free) && free < need;

        public (List<string> Route, string Refusal) PathLeg(SiteData.Cell from, SiteData.Cell to)
        {
            // The removed canopy ids are passed as a set, or as null when the world holds no such
            // array.
            var (route, refusal) = SiteRules.FenceRoute(from, to, Site, locator, Torlavex.Net.WorldCells.Of(World),
                World?["removedCanopyIds"] is JArray removedCanopyIds ? removedCanopyIds.Select(id => (string)id).ToHashSet() : null);
            // The length limit is checked only when the route itself was not refused; a route of
            // 501 cells is refused as "fence-route-too-long".
            return (route, refusal ?? (route.Count > 500 ? "fence-route-too-long" : null));
        }

        /// <summary>The route the next click would add: the corners and segment keys from the last corner to the aimed
        /// cell, and the refusal when the route cannot stand. Holds only the last corner when nothing is aimed, and is
        /// empty outside a route.</summary>
        public (List<string> Corners, List<string> NewBuilds, string Reason) PathPreview()
        {
            List<string> corners = new(), builds = new();
            var placed = PathCorners;
            // A null or empty corner list means no route is open, so the preview is empty.
            if (placed == null || placed.Count <= 0) return (corners, builds, null);
            var from = placed[placed.Count - 1];
            corners.Add(from.index);
            // Touch layouts preview the aimed cell, while pointer layouts preview whatever cell is
            // hovered.
            var aim = TouchLayout ? PathPending : HoveredCell;
            if (aim == null || aim == from) return (corners, builds, null);
            var (route, refusal) = PathLeg(from, aim);
            for (var i = 1; i < route.Count; i++)
            {
                builds.Add(SiteRules.SegmentKey(route[i - 1], route[i]));
                corners.Add(route[i]);
            }
            // Corners start with the last corner and add each later route cell; Distinct drops
            // cells or segments that the route passes more than once.
            return (corners.Distinct().ToList(), builds.Distinct().ToList(), refusal);
        }

        /// <summary>Close the current fence route: the next click opens a fresh one.</summary>
        public void CommitPath()
        {
            // Closing a route is the same as cancelling it here; legs already queued are left to
            // their jobs.
            CancelPath();
        }

        /// <summary>Plain counts: "1 fence post", "3 fence posts".</summary>
        private static string Plural(int count, string one, string many) => SiteRules.Count(count) + " " + (count == 1 ? one : many);

        // ---- Hints ---------------------------------------------------------------

        /// <summary>The hint on show, or null when none is up.</summary>
        public string Hint { get; private set; }

        /// <summary>The text a hint id stands for. The camera hint uses trackpad wording when a trackpad is the control.</summary>
        public static string HintText(string id) =>
            (id == "camera" && ControlScheme.Trackpad)
                ? Tips.HintCameraTrackpad(ControlScheme.ZoomKeyName, ControlScheme.OrbitKeyName)
                : HintTexts[id];

        /// <summary>Shows the named hint and records on this device that it has been seen. A hint that was already seen
        /// does not show again, and no hint shows under automation, unless hints are set to always show.</summary>
        public void ShowHint(string id)
        {
            // The seen flag is stored per hint id under a shared prefix, so each hint is
            // remembered on its own.
            var preference = HintKeyPrefix + id;
            // If the device prefs fail, the hint still shows.
            try
            {
                // The hint shows when hints always show, or when no automation is running and the
                // stored flag is still 0; the flag is then set to 1 before the hint appears.
                if (!(HintsAlways || (!Unattended && DevicePrefs.GetInt(preference, 0) == 0))) return;
                DevicePrefs.SetInt(preference, 1);
            }
            catch (Exception) { }
            // HintTime starts the clock that UpdateSelectState uses to let a newer noted hint
            // replace this one after 7 seconds.
            Hint = HintText(id);
            HintTime = Time.unscaledTime;
            Changed?.Invoke();
        }

        /// <summary>Hide the current hint.</summary>
        public void DismissHint()
        {
            Hint = null;
            Changed?.Invoke();
        }

        // ---- Select / follow -----------------------------------------------------------

        /// <summary>The id of the selected animal, or null when no animal is selected.</summary>
        public string SelectedAnimal { get; private set; }

        /// <summary>How text refers to the selected animal.</summary>
        public string SelectedAnimalName => AnimalName(SelectedAnimal);

        /// <summary>The name of the live camera follow, or <c>null</c> when the camera is not following anyone.</summary>
        public string FollowingName => cameraController != null && cameraController.Following ? cameraController.FollowName : null;

        /// <summary>True when the camera is following the animal that is currently selected.</summary>
        private bool FollowingSelected => FollowingName != null && followedId == SelectedAnimal;

        /// <summary>The animal the camera is following, or null when it is following no animal.</summary>
        public string FollowedAnimal => FollowingName == null ? null : followedId;

        /// <summary>What to call an animal in text. An adopted dog is called by its name. An ambient animal is called
        /// by its own name. Any other animal is called by its <see cref="PestKind"/>, such as "a goat".</summary>
        private string AnimalName(string id) => AnimalName(World, id);

        public static string AnimalName(JObject world, string id)
        {
            if (id == null) return null;
            // An adopted dog goes by its recorded name only when that name is non-empty; otherwise
            // it falls through to the other rules.
            if (FieldHooks.IsAdoptedDog(id) && (string)AdoptedDog(world, id)?["name"] is string named && named.Length > 0) return named;
            // For example, a pest whose kind reads "goat" is called "a goat", and Capital turns
            // that into "A goat" at the start of a sentence.
            return FieldHooks.IsAmbientAnimal(id) ? FieldHooks.AmbientAnimalName(id) : "a " + PestKind.OfEntity(id).One;
        }

        /// <summary>The adoption record (<c>dogs[]</c>) for an adopted dog, or null when there is none.</summary>
        private JObject AdoptedDog(string id) => AdoptedDog(World, id);

        private static JObject AdoptedDog(JObject world, string id)
        {
            // A world with no dogs array, or no world at all, has no adoption records.
            if (!(world?["dogs"] is JArray dogs)) return null;
            return dogs.OfType<JObject>().FirstOrDefault(dog => (string)dog["id"] == id);
        }

        /// <summary>The title of an adopted dog: its name, then " · " and its breed's name when the breed is known.</summary>
        private string AdoptedDogTitle(string id)
        {
            var breed = (string)AdoptedDog(id)?["breed"];
            // The breed's display name comes from the loaded adoption data; an unknown breed id
            // leaves the title as the name alone.
            var kind = breed == null ? null : DogAdoption.Load().Breeds.FirstOrDefault(b => b.Id == breed)?.Name;
            return Capital(AnimalName(id)) + (kind == null ? "" : " · " + kind);
        }

        /// <summary>The animal's object when it is active, or null.</summary>
        private GameObject AnimalRoot(string id)
        {
            // Ambient animals are looked up through the ambient animal set, and all others through
            // the view's pest objects.
            var root = FieldHooks.IsAmbientAnimal(id) ? FieldHooks.AmbientAnimals()?.RootOf(id) : View?.PestRoot(id);
            // An object that exists but is inactive counts as absent, so a hidden animal cannot be
            // followed or framed.
            return root != null && root.activeInHierarchy ? root : null;
        }

        /// <summary>The animal's object position, or null when it has no active object.</summary>
        private Vector3? AnimalPosition(string id)
        {
            var root = AnimalRoot(id);
            // This is the object's root position on the ground; AnimalBody adds the body height
            // for the camera.
            return root == null ? (Vector3?)null : root.transform.position;
        }

        /// <summary>True when the animal has an active object on the ground.</summary>
        public bool AnimalShown(string id) => id != null && AnimalPosition(id) != null;

        /// <summary>How long, in real seconds, a release waits for the camera to frame the animal.</summary>
        public const float AnimalFramingMaxWaitSeconds = 5f;

        /// <summary>True when the animal sits near the middle of the view and close to the camera's target and the
        /// camera. Also true when there is nothing to check.</summary>
        public bool AnimalFramed(string id)
        {
            // When the body position is unknown the check passes, so callers waiting for framing
            // are never stuck.
            if (id == null || !(AnimalBody(id) is Vector3 target) || cameraController == null) return true;
            var camera = cameraController.ViewCamera;
            if (camera == null) return true;
            var anchor = cameraController.Target;
            // The offset is measured on the ground plane only, from the camera's target to the
            // animal.
            var offset = Vector2.Distance(new Vector2(anchor.x, anchor.z), new Vector2(target.x, target.z));
            var lineDistance = Vector3.Distance(camera.transform.position, target);
            var viewport = camera.WorldToViewportPoint(target);
            // The animal must project in front of the camera inside a window of the view, within 1
            // unit of the target on the ground and 15 units of the camera, while the controller's
            // zoom distance is at most about 13.8.
            return viewport.z > 0 && viewport.x > DecorTiltScreenShare && viewport.x < 0.65f
                && viewport.y > 0.25f && viewport.y < 0.7f && offset <= 1f && lineDistance <= 15f
                && cameraController.Distance <= 13.799999f;
        }

        /// <summary>Ends the follow of the given animal. If the camera's pitch is higher than the angle the camera is
        /// looking at, the pitch is first lowered to that angle.</summary>
        public void HoldDismissView(string id)
        {
            // Only the animal actually being followed can be dismissed this way.
            if (id == null || cameraController == null || FollowedAnimal != id) return;
            var camera = cameraController.ViewCamera;
            // The asin of the downward part of the forward vector is the angle the camera looks
            // down, clamped to -0.61..1.32 and compared directly with Pitch; the pitch is only
            // ever lowered. For example, forward.y of -0.5 gives about 0.52, which replaces a
            // pitch of 0.9.
            if (camera != null) { var finish = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(-camera.transform.forward.y, -1f, 1f)), -0.61f, 1.32f); if (finish < cameraController.Pitch) cameraController.Pitch = finish; }
            StopFollow();
        }

        /// <summary>Outlines the building under review, or otherwise the followed animal, which the portrait also follows.</summary>
        private void UpdateFollowOutline()
        {
            // A building under review outranks the followed animal.
            if (FieldHooks.Outline.ReviewTarget is GameObject building) { FieldHooks.Outline.Show(building, BodyHeight("bridge") * 0.5f); return; }
            // The outline follows the animal only while a follow is live; with none, a null root
            // and a zero height are passed, which the outline and portrait receive as no target.
            var target = FollowingName != null ? followedId : null;
            var root = target == null ? null : AnimalRoot(target);
            FieldHooks.Outline.Show(root, target == null ? 0 : BodyHeight(target) * 0.5f);
            FieldHooks.Portrait.Follow(root, target);
        }

        /// <summary>
        /// The height lifts the follow point to mid-body and, halved, sets the outline height: 0.35
        /// for the bridge and dogs, 0.18 for chickens, 0.75 for cows, and 0.45 for everything else.
        /// </summary>
        private static float BodyHeight(string id)
        {
            if (id == "bridge" || FieldHooks.IsAdoptedDog(id)) return 0.35f;
            if (id.StartsWith("chicken:")) return 0.18f;
            if (id.StartsWith("cow-")) return 0.75f;
            return 0.45f;
        }

        /// <summary>The live mid-body position the camera follows each frame. This is the dog-body centre when the
        /// ambient animals provide one, otherwise the object position raised by the body height. Null when the animal
        /// has no object.</summary>
        private Vector3? AnimalBody(string id) =>
            AnimalRoot(id) is GameObject ? FieldHooks.AmbientAnimals()?.DogBodyCentre(id) is Vector3 centre ? centre : (Vector3?)AnimalPosition(id) + Vector3.up * BodyHeight(id) : null;

        /// <summary>The animal the camera button would follow from the one selected hex. This is the animal standing
        /// there that comes after the one already followed, ordered nearest first with ids settling ties. Null when an
        /// animal is selected or the hex has none.
        /// </summary>
        public string HexAnimalToFollow()
        {
            // Only a single selected hex that is not a fence post, with no animal selected and the
            // view ready, can offer an animal.
            if (SelectedAnimal != null || !(selection.Count == 1 && SelectedCell is SiteData.Cell cell && selection.Contains(cell.index) && !IsPost(cell.index) && View != null)) return null;
            var center = SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z), cell.z);
            // Goat and cow records whose current index is this hex are ranked by squared distance
            // to the hex centre; animals with no active object get float.MaxValue and sort last.
            var standing = new[] { "goats", "cows" }.SelectMany(field => (World?[field] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                .Where(record => (string)record["currentIndex"] == cell.index).Select(record => (string)record["id"]).Where(id => id != null)
                .Select(id => (id, AnimalPosition(id) is Vector3 position ? (position - center).sqrMagnitude : float.MaxValue))
                .OrderBy(a => a.Item2).ThenBy(a => a.Item1, StringComparer.Ordinal).Select(a => a.Item1).ToList();
            if (standing.Count == 0) return null;
            // Repeated presses cycle through the animals. With [a, b, c] while following b,
            // IndexOf gives 1 and c comes next; after c, (2 + 1) % 3 gives a. When nothing is
            // followed, or the followed animal is not here, -1 leads to the first animal.
            var after = FollowingName != null ? standing.IndexOf(followedId) : -1;
            return standing[(after + 1) % standing.Count];
        }

        /// <summary>Hand the camera to the given animal, or release it when that animal is already being followed.
        /// Reports when the animal is not on the map.</summary>
        public void FollowFromHex(string id)
        {
            if (id == null) return;
            // Asking for the animal already being followed releases the camera instead.
            if (FollowingName != null && followedId == id) { StopFollow(); return; }
            if (AnimalPosition(id) == null) { ReportProblem(Capital(AnimalName(id)) + " is not on the map now."); return; }
            followedId = id;
            cameraController.PlayBand = () => PlayBand();
            // The camera reads the body position through this delegate on every frame, so it
            // tracks a moving animal; the delegate returns null once the animal's object is gone.
            cameraController.StartFollow(AnimalName(id), () => AnimalBody(id));
            Changed?.Invoke();
        }

        /// <summary>Toggle following the selected animal, or the animal on the selected hex when no animal is selected.
        /// Reports when there is no animal to follow.</summary>
        public void ToggleFollow()
        {
            // With no animal selected, an animal standing on the selected hex is followed instead.
            if (SelectedAnimal == null && HexAnimalToFollow() is string entering) { FollowFromHex(entering); return; }
            if (SelectedAnimal == null) { ReportProblem((FieldHooks.TouchOnly ? "Tap" : "Click") + " an animal first: a goat, a cow, a dog or a chicken. Then choose “Follow”."); return; }
            // A second toggle on the animal already being followed stops the follow.
            if (FollowingSelected) { StopFollow(); return; }
            var id = SelectedAnimal;
            if (AnimalPosition(id) == null) { ReportProblem(Capital(AnimalName(id)) + " is not on the map now."); return; }
            followedId = id;
            cameraController.PlayBand = () => PlayBand();
            cameraController.StartFollow(AnimalName(id), () => AnimalBody(id));
            Changed?.Invoke();
        }

        /// <summary>Select and follow the given animal, then zoom in to the list follow distance. No-op for null.</summary>
        public void FollowAnimal(string id)
        {
            if (id == null) return;
            // A different animal is selected first, then followed through the Follow verb; an
            // animal already being followed is only reselected when needed.
            if (FollowedAnimal != id) { SelectAnimal(id); RunVerb(Verb.Follow, -1, false, false); }
            else if (SelectedAnimal != id) SelectAnimal(id);
            // The zoom happens only if the follow actually took, since the verb may not start it.
            if (FollowedAnimal == id) cameraController.ZoomInTo(ListFollowDistance);
        }

        /// <summary>End the follow.</summary>
        public void StopFollow()
        {
            // Without a live follow there is nothing to end, and Answered is not called.
            if (!cameraController.Following) return;
            var was = cameraController.FollowName;
            cameraController.StopFollow(null);
            followedId = null;
            Answered();
        }

        /// <summary>The camera follow ended by itself: forget the followed animal.</summary>
        private void FollowEndedBy(string name, string reason)
        {
            // This handler is bound once in UpdateSelectState; it clears only the id, because the
            // controller has already ended the follow itself.
            followedId = null;
            Changed?.Invoke();
        }

        /// <summary>Sentence-case the first letter.</summary>
        private static string Capital(string text) => string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);

        /// <summary>Turns off the selection, and the follow, of an animal the world no longer holds or whose death time
        /// has passed.</summary>
        private void ClearDeadAnimal()
        {
            // Ambient animals that are not adopted dogs have no world record to check, so they are
            // never cleared here.
            if (SelectedAnimal is not string id || World == null || (FieldHooks.IsAmbientAnimal(id) && !FieldHooks.IsAdoptedDog(id))) return;
            // Adopted dogs are looked up among the adoption records; ids starting with "cow-" are
            // looked up among cows, and all other ids among goats.
            JObject record = FieldHooks.IsAdoptedDog(id) ? AdoptedDog(id) :
                (World[id.StartsWith("cow-") ? "cows" : "goats"] as JArray)?.OfType<JObject>().FirstOrDefault(r => (string)r["id"] == id);
            // The selection is kept when its record exists and has no integer deathAt at or before
            // server time. For example, with deathAt 1000 and a server time of 1200 it is cleared,
            // and a missing record always clears it.
            if (record != null && !(record["deathAt"] is JValue d && d.Type == JTokenType.Integer && (long)d <= ServerNowMs)) return;
            _ = SelectedAnimalName;
            // The controller's follow is stopped directly, and only when it was on this animal, so
            // a follow of some other animal survives the cleared selection.
            if (FollowingSelected) { cameraController.StopFollow(null); followedId = null; }
            ClearSelection();
            Changed?.Invoke();
        }

        // ---- The selection panel ---------------------------------------------------------

        private void UpdateSelectState()
        {
            // The flag makes the handler and paint callback attach only once, however often this
            // runs.
            if (!followEndedBound && cameraController != null)
            {
                cameraController.FollowEnded += FollowEndedBy;
                // The callback is read live, so one-finger painting follows the current brush,
                // route and move state.
                cameraController.OneFingerPaints = () => TouchLayout && BrushSelect && ActiveBrush == null && !PathActive && !MoveHeld;
                followEndedBound = true;
            }
            ClearDeadAnimal();
            // A hint noted by the control scheme shows only when no hint is up, or when the
            // current one has been up for 7 seconds or more.
            if (Hint == null || Time.unscaledTime - HintTime >= HintShowSeconds)
                if (ControlScheme.TakeNote() is string noted) ShowHint(noted);
            EndPlantToolWhenOut();
            EndAddHexesWhenClosed();
            // The flag makes the camera hint an offer made once per controller; ShowHint still
            // skips it if this device has seen it.
            if (cameraHintOffered) return;
            cameraHintOffered = true;
            // Offer the camera hint once.
            ShowHint("camera");
        }

        /// <summary>Clicks the world as a click at the given screen point would. For tests.</summary>
        public void ClickWorldForTest(Vector2 window) =>
            ClickWorld(viewCamera.ScreenPointToRay((Vector3)FixedCanvas.Pointer(window)), window);

        /// <summary>Clicks the world along the given ray. For tests.</summary>
        public void ClickRayForTest(Ray ray) => ClickWorld(ray, Vector2.zero);

        /// <summary>What the hover picks along the given ray, or null without a ray. For tests.</summary>
        public FocusTarget HoverRayForTest(Ray? ray) => captureHoverThing = ray.HasValue ? PickThing(ray.Value, Vector2.zero).Item1 : null;

        /// <summary>True on touch-only devices, or when the account setting turns it on.</summary>
        public bool ClickShoo { get { return FieldHooks.TouchOnly || AccountClickShoo; } }

        /// <summary>Raised when the account's settings change.</summary>
        public event Action SettingsChanged;

        /// <summary>Whether the account's settings have loaded.</summary>
        public bool SettingsLoaded { get; private set; }

        /// <summary>Whether loading the account's settings failed.</summary>
        public bool SettingsFailed { get; private set; }

        /// <summary>Whether the account has recorded the tool card with this id.</summary>
        public bool ToolCardRecorded(string id) => !string.IsNullOrEmpty(id) && accountToolCards.Contains(id);

        /// <summary>Sends a settings request through the ordered settings queue. When a test override is set, the
        /// request goes to the override instead.</summary>
        private Task<JObject> SettingsRequest(WorldSession session, string method, JObject body = null) =>
            settingsRequests.Run(() => SettingsRequestOverrideForTest != null
                ? SettingsRequestOverrideForTest(method, body)
                : session.Client.RequestAsync(method, "settings", body, session.Stopping));
    }
}
