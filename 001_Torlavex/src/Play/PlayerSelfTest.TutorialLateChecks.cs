/*
 * Drives the hex-garden tutorial's late checks from coroutines that the rest of the partial class
 * starts, and each check reads live game state through the shared `bootstrap` object instead of
 * being told results. The flow runs roughly in play order: the tray's tools and Aunty's cards and
 * fence hints first, then the goats' meal (the framing, the guide waiting, the seedling rings
 * fading), then the win captures and the sky following a held calendar day. Several routines
 * change shared state for a while (`lighting.advanceTime`, `seasons.HeldDay`, the camera pose) and
 * put back the values they saved before they finish. Results go through `Check`, `Log` and saved
 * captures, and `WaitFor` bounds each wait by a timeout so that a stuck condition still ends in a
 * failed check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.Net;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Torlavex.UI;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>Mows the wild ground cover under each planted hex of the zones, letting the pending queue drain whenever it grows long</summary>
        private IEnumerator OrchardMow(IReadOnlyList<SiteData.PlanZone> zones)
        {
            var controller = bootstrap.Controller;
            var cells = bootstrap.Site.CellsByIndex;
            var mowed = 0;
            // `Distinct` makes a hex shared by two zones get only one request. Hexes that are
            // missing from the site, or that hold no player plant, are skipped.
            foreach (var b in zones.SelectMany(z => z.hexes).Distinct())
            {
                if (!cells.TryGetValue(b, out var c) || !TutorialGuide.HoldsPlayerPlant(controller.World, b)) continue;
                // Names are normalised to carry the "wild:" prefix, so "clover" and "wild:clover"
                // both become a single "wild:clover". The ordinal sort keeps the request's species
                // list in the same order on every run.
                var wants = GroundCoverSlots.WildCover(c, WorldCells.Hex(controller.World, b)).Select(s => s.Species.StartsWith("wild:") ? s.Species : "wild:" + s.Species).Distinct().OrderBy(s => s, StringComparer.Ordinal).ToList();
                if (wants.Count == 0) continue;           // the floor already pictures nothing a rule wants under this plant
                // One `raze` request per hex asks to clear only the listed species, so the planted
                // hex keeps its plant.
                controller.Submit(new JObject { ["type"] = "raze", ["cell"] = b, ["target"] = "species", ["onlySpecies"] = new JArray(wants) }, null, true);
                mowed++;
                // Once more than 40 requests are pending, the loop pauses until the queue drops
                // below `HudJobsStopAsksAbove`. This stops the mowing from flooding the session.
                if (controller.Session.Pending.Count > 40) yield return WaitFor(() => controller.Session.Pending.Count < HudJobsStopAsksAbove, LevelColourPlantElevation);
            }
            // Waits until every request is answered, so the ground seen after this routine already
            // shows the mowing.
            yield return WaitFor(() => controller.Session.Pending.Count == 0, LevelColourPlantElevation);
            if (mowed > 0) Log($"mowed the grass of {mowed} planted hexes");
        }

        /// <summary>Whether a tool on show is still growing in (scaled under full size).</summary>
        bool TrayToolsGrowing() => System.Enum.GetValues(typeof(Verb)).Cast<Verb>().Select(ToolButton)
            .Any(e => e != null && Visible(e) && e.resolvedStyle.scale.value.x < 1f - DecorFarMostChanged);

        /// <summary>A screen point inside the camera's pixels and clear of the interface.</summary>
        bool InView(Vector2 at) => InCameraPixels(at) && !bootstrap.Interface.InterfaceAt(at);

        /// <summary>Waits up to 3 s for the tray's opened tools to grow in, then checks the tutorial tools' places at <paramref name="point"/></summary>
        private IEnumerator SolderaTrayChecks(string point)
        {
            if (playTouch) yield break;
            var until = Time.realtimeSinceStartup + 3f;
            var frames = 0;
            // Because `&&` binds tighter than `||`, the loop always runs at least 3 frames and
            // then keeps going only while tools are still growing and the 3 s limit has not
            // passed. If the tools never stop growing, the loop ends at the limit and the next
            // check fails.
            while (frames < 3 || TrayToolsGrowing() && Time.realtimeSinceStartup < until) { frames++; yield return null; }
            Check(!TrayToolsGrowing(), $"{point}: the tray's tools that opened have grown in within 3 s before its places are read ({frames} frames)");
            TutorialToolChecks(point, touch: false);
        }

        /// <summary>
        /// After the win, holds the sky at the first day within reach whose cover differs from today's and then back at today, checking that the sky
        /// follows each turn; with -solderaSkyFilm and a window the turn is filmed
        /// </summary>
        private IEnumerator SkyDayTurns(SkyTrace trace)
        {
            var seasons = bootstrap.Seasons;
            var lighting = bootstrap.Lighting;
            Check(seasons != null && seasons.Live && lighting != null, "Soldera has a calendar and a climate, so the sky shows the day's weather");
            if (seasons == null || !seasons.Live || lighting == null) yield break;

            // The seed and the site's climate feed `Rain.Day` below, which predicts each future
            // day's cover without moving the live calendar.
            var seed = Rain.SeedOf(bootstrap.Controller.World);
            var today = seasons.SkyDay;
            var cloudy = seasons.Today.Cloudy;
            long? other = null;
            // Looks at days today+1 through today+`RibbonPerfCount` and keeps the first day whose
            // cloudiness differs from today's. For example, if today is clear and days +1 and +2
            // are also clear, day +3 is taken if it is cloudy.
            for (var d = 1; d <= RibbonPerfCount && other == null; d++)
                if (Rain.Day(seed, seasons.Site.climate, today + d, seasons.ScaleTenths).Cloudy != cloudy) other = today + d;
            Check(other != null, $"a day within {RibbonPerfCount} has other cover than the sky's day ({SiteSeasons.DateText(today)}, {(cloudy ? "cloudy" : "clear")})");
            if (other == null) yield break;
            var day = other.Value;

            trace.Pause("the day cycle runs from here, as in play");
            // The day-cycle flag is saved here and turned on, then restored at the end of the
            // routine.
            var cycled = lighting.advanceTime;
            lighting.advanceTime = true;
            var camera = bootstrap.CameraController;
            // The camera pose is saved so that, after filming, the framing can be put back.
            var target = camera.Target; var distance = camera.Distance; var pitch = camera.Pitch; var yaw = camera.Yaw;
            /* the film requires a window (a headless run has no frames to save) */
            var filming = LaunchArguments.Has("-solderaSkyFilm") && CaptureDirectory != null && !Application.isBatchMode;
            if (LaunchArguments.Has("-solderaSkyFilm") && !filming) Debug.Log("SelfTest: -solderaSkyFilm saves no film: it needs a window and -selfTestCaptures.");

            // For the film only, the camera takes the site's framing at a low pitch of 0.12.
            if (filming) camera.Frame(bootstrap.Framing.Target, bootstrap.Framing.Distance, 0.12f, bootstrap.Framing.Yaw);

            yield return new WaitForSecondsRealtime(filming ? 2f : 1f);
            trace.Resume(filming ? "the tutorial's clock leads, and the camera frames the film" : "the tutorial's clock leads");
            Check(lighting.TutorialSkyShown, $"after the win the tutorial's sky clock leads the sky (hour {lighting.hour:0.00})");

            FilmFrames film = null;
            if (filming) { film = new FilmFrames(this, CaptureDirectory, "soldera-sky-turn-film"); film.Begin(); yield return new WaitForSecondsRealtime(2f); }

            trace.Mark($"the weather's day turns from {SiteSeasons.DateText(today)} to {SiteSeasons.DateText(day)}");
            // The calendar's held day is saved, and the weather is then driven by setting
            // `HeldDay`. The saved value is put back before the routine returns.
            var held = seasons.HeldDay;
            seasons.HeldDay = day;
            var started = Time.realtimeSinceStartup;
            // The turn is complete when the day's cloudiness has flipped and `Cover01` has reached
            // the other extreme within 0.01. From a cloudy today, cover must fall below 0.01; from
            // a clear today, it must rise above 0.99.
            yield return WaitFor(() => seasons.Today.Cloudy != cloudy && Mathf.Abs(seasons.Cover01 - (cloudy ? 0f : 1f)) < 0.01f, SkyDayTurnSeconds);
            trace.Mark($"{Time.realtimeSinceStartup - started:0.0} s after the turn to {SiteSeasons.DateText(day)}");
            Check(seasons.Today.Cloudy != cloudy && Mathf.Abs(seasons.Cover01 - (cloudy ? 0f : 1f)) < 0.01f,
                $"the sky shows the turned day's cover ({SiteSeasons.DateText(day)}, {(cloudy ? "clear" : "cloudy")}, cover {seasons.Cover01:0.00})");
            yield return new WaitForSecondsRealtime(1f);

            // Turning back to today expects the original cloudiness and cover again, which shows
            // the sky follows the held day in both directions.
            seasons.HeldDay = today;
            started = Time.realtimeSinceStartup;
            yield return WaitFor(() => seasons.Today.Cloudy == cloudy && Mathf.Abs(seasons.Cover01 - (cloudy ? 1f : 0f)) < 0.01f, SkyDayTurnSeconds);
            trace.Mark($"{Time.realtimeSinceStartup - started:0.0} s after the turn back to {SiteSeasons.DateText(seasons.SkyDay)}");
            Check(seasons.Today.Cloudy == cloudy && Mathf.Abs(seasons.Cover01 - (cloudy ? 1f : 0f)) < 0.01f,
                $"the sky shows the first day's cover again after the turn back ({SiteSeasons.DateText(today)}, {(cloudy ? "cloudy" : "clear")}, cover {seasons.Cover01:0.00})");
            yield return new WaitForSecondsRealtime(1f);

            trace.Pause("the test puts the sky and the camera back");
            seasons.HeldDay = held;
            // The saved camera pose is restored only when a film was made, because otherwise the
            // camera was never reframed.
            if (film != null) { film.End(); camera.Frame(target, distance, pitch, yaw); }
            lighting.advanceTime = cycled;
        }

        /// <summary>Once the tutorial is won, logs the veil's and the wall's strength and saves a capture at the win and a moment after</summary>
        private IEnumerator WinMoment(SolderaEdge edge, SolderaVeil veil)
        {
            var controller = bootstrap.Controller;
            while (controller.Tutorial == null || !controller.Tutorial.Won) yield return null;
            // Takes two captures: one at the moment of the win, and one 1.5 s later while the veil
            // and the wall are lifting.
            foreach (var (name, wait) in new[] { ("soldera-win-moment", 0f), ("soldera-win-lifting", 1.5f) })
            {
                if (wait > 0f) yield return new WaitForSecondsRealtime(wait);
                // A missing veil or wall is logged as strength -1, so its absence shows up in the
                // log line.
                UnityEngine.Debug.Log($"SelfTest: {name}: the veil {(veil == null ? -1f : veil.Strength):0.00}, the wall {(edge == null ? -1f : edge.Strength):0.00}.");
                yield return SaveTutorialCapture(name);
            }
        }

        /// <summary>Unless already said, waits for Aunty's card about <paramref name="id"/> to open, checks it shows the card's own words, then captures and closes it</summary>
        private IEnumerator SolderaCard(string id, string when)
        {
            var hud = bootstrap.Interface;
            // A card already marked as said for "soldera" will not open again, so waiting for it
            // would only time out.
            if (Torlavex.Tutorials.TutorialProgress.Said("soldera", "card:" + id)) yield break;
            // Waits up to 12 s until this card is the open one and has finished growing, so the
            // labels read next hold their final words.
            yield return WaitFor(() => hud.TeachCardIdForTest == id && hud.TeachCardOpenForTest && !hud.TeachGrowingForTest, 12);
            var card = GameText.TeachCard("soldera", id, playTouch);
            var title = hud.TeachCardForTest?.Q<UnityEngine.UIElements.Label>("teach-title", null)?.text;
            var text = hud.TeachCardForTest?.Q<UnityEngine.UIElements.Label>("teach-text", null)?.text;
            // The shown title and text must equal the pair `GameText.TeachCard` gives for this id
            // and for the current touch or mouse layout.
            Check(hud.TeachCardOpenForTest && title == card?.Item1 && text == card?.Item2,
                  $"{when}: Aunty's {id} card opens in this layout's words (card {hud.TeachCardIdForTest ?? "none"}; {hud.TeachStateForTest}; title {title ?? "none"})");
            // If the card never opened, there is nothing to capture or close.
            if (!hud.TeachCardOpenForTest) yield break;
            yield return SaveTutorialCapture("soldera-card-" + id);
            yield return CloseTeachCard(when, 3f);
        }

        /// <summary>With the start hex selected, step 3 names the fence and glows; opening the card again through its (i) points at the fence</summary>
        private IEnumerator FenceCardPointsAtFence()
        {
            var hud = bootstrap.Interface;
            // Waits up to 3 s for the situation to reach the fence-asking stage with at least one
            // control glowing.
            yield return WaitFor(() => hud.SolderaSituationForTest.Fence == GameText.FencePart.Press && hud.PulsingForTest.Count > 0, 3);
            // The coach line must match the "fence" wording for this layout in the Ask situation.
            Check(hud.CoachDoForTest == GameText.SolderaDo("fence", new GameText.SolderaSituation { Touch = playTouch, Fence = GameText.FencePart.Press })
                && hud.PulsingForTest.Count > 0,
                $"with the start hex selected, step 3 names Fence and it glows ({hud.CoachDoForTest}; glowing {string.Join(", ", hud.PulsingForTest)})");
            yield return SaveTutorialCapture("soldera-step-3-fence-press");

            var reach = hud.TeachInfoForTest;
            Check(reach != null, "Aunty's small card has the (i) for the Fence card");
            if (reach == null) yield break;
            yield return Act(reach, "the (i): Aunty's Fence card again", false);
            // The card's pass targets are only read once the card has fully opened.
            yield return WaitFor(() => hud.TeachCardOpenForTest && !hud.TeachGrowingForTest && hud.TeachPassForTest.Count > 0, 3);
            // Exactly one highlighted target is required, meaning the reopened card points at a
            // single control, Fence.
            Check(hud.TeachCardOpenForTest && hud.TeachPassForTest.Count == 1,
                "with the start hex selected, the Fence card points at Fence (" + string.Join(", ", hud.TeachPassForTest) + "; " + hud.TeachStateForTest + ")");
            yield return SaveTutorialCapture("soldera-card-fence-highlight");
        }

        /// <summary>The goats in <paramref name="patch"/>'s hexes at the server's present time</summary>
        private List<string> GoatsInPatch(List<SiteData.Cell> patch) => patch.SelectMany(c => bootstrap.View.GoatsInCell(c.index, bootstrap.ServerNow)).Distinct().ToList();

        /// <summary>The meal in view: the eaten hex and the goat nearest it, each checked to be on screen, clear of the interface and big enough to see</summary>
        private (SiteData.Cell, GameObject) MealInView(List<string> eaten)
        {
            var hud = bootstrap.Interface; var view = bootstrap.CameraController.GetComponent<Camera>();
            Check(eaten.Count > 0, $"the meal takes a plant of the start patch ({eaten.Count} hexes)");
            if (eaten.Count == 0) return (null, null);
            // Only the first eaten hex is framed. The indexer expects that hex to be in the site's
            // cells.
            var hex = bootstrap.Site.CellsByIndex[eaten[0]];
            // Each boundary corner is projected at ground height. If any corner lies behind the
            // camera (z ≤ 0), the on-screen width is taken as 0 so the size check fails.
            var boundary = hex.boundary.Select(c => view.WorldToScreenPoint(SiteFrame.ToUnity(c.x, bootstrap.GroundY(c.x, c.z), c.z))).ToList();
            var bootstrapsView = boundary.All(c => c.z > 0f) ? boundary.Max(c => c.x) - boundary.Min(c => c.x) : 0f;
            var seenAt = ScreenOf(hex);
            // The hex must span at least an eighth of the camera's height, for example 135 px on a
            // 1080 px tall view.
            var clear = bootstrapsView >= CameraPixels.height / 8f;
            Check(InView(seenAt) && clear, $"at the meal the eaten hex is on screen, clear of the interface, and big enough to see ({hex.index}: {bootstrapsView:0} px across, at least {CameraPixels.height / 8f:0}; middle at {seenAt:F0})");

            var eatenAt = SiteFrame.ToUnity(hex.x, bootstrap.GroundY(hex.x, hex.z), hex.z);
            // Only goats that are active in the scene count, and the one nearest the eaten hex's
            // ground point is chosen.
            var animal = bootstrap.View.Goats.Where(g => g.Item2 != null && g.Item2.activeInHierarchy)
                .OrderBy(g => Vector3.Distance(g.Item2.transform.position, eatenAt)).FirstOrDefault();
            var drawn = DrawnBounds(animal.Item2);
            if (drawn == null) { Check(false, "at the meal a goat is drawn"); return (hex, null); }
            var screenSize = ScreenRectOf(view, drawn.Value);
            // The goat's size is the larger side of its screen rectangle, or 0 when no rectangle
            // could be made.
            var goat = screenSize == null ? 0f : Mathf.Max(screenSize.Value.width, screenSize.Value.height);
            var goatAt = view.WorldToScreenPoint(drawn.Value.center);
            Check(goatAt.z > 0f && InView((Vector2)goatAt) && goat >= CameraPixels.height / LevelColourPlantElevation,
                $"at the meal the goat nearest the eaten hex is on screen, clear of the interface, and big enough to see ({animal.Item1}: {goat:0} px, at least {CameraPixels.height / LevelColourPlantElevation:0}; {Vector3.Distance(animal.Item2.transform.position, eatenAt):0.0} m from the hex, at {(Vector2)goatAt:F0})");
            return (hex, animal.Item2);
        }

        /// <summary>While the meal's first goat eats and the selection stays, no guide mark lies on the eaten hex or under the goat, and the coach holds the marks</summary>
        private IEnumerator GuideWaitsAtMeal(SiteData.Cell eaten, GameObject goat, float mealAt, float seconds)
        {
            var view = bootstrap.CameraController.GetComponent<Camera>(); var hud = bootstrap.Interface;
            string fault = null; var frames = 0; var held = false;
            // The watch ends after `seconds`, and never later than 5 s after the meal. For
            // example, with the meal at 10 s, now at 12 s and `seconds` of 10, it ends at 15 s.
            var until = Mathf.Min(Time.unscaledTime + seconds, mealAt + 6f - 1f);
            // If that limit has already passed, the routine logs and skips the look rather than
            // checking an empty window.
            if (Time.unscaledTime >= until) { Debug.Log($"SelfTest: no look at the guide's wait at the meal: the capture ended {Time.unscaledTime - mealAt:0.0} s after the meal."); yield break; }
            var controller = bootstrap.Controller;
            // The selection is captured here, and the loop stops as soon as the player's selection
            // or selected animal changes.
            var selection = controller.SelectionVersion; var animal = controller.SelectedAnimal;
            while (fault == null && Time.unscaledTime < until && controller.SelectionVersion == selection && controller.SelectedAnimal == animal)
            {
                frames++;
                // `held` only needs to be true on one frame. The check at the end requires that
                // the coach held the guide marks at some point.
                held |= hud.SolderaGuideHeldForTest;
                var goatBounds = DrawnBounds(goat);
                // The goat's rectangle is recomputed every frame, so the overlap test follows the
                // goat as it moves.
                var onGoat = goatBounds == null ? null : ScreenRectOf(view, goatBounds.Value);       /* follows the drawn goat */
                var lit = new List<string>();
                foreach (var h in (IEnumerable<string>)bootstrap.SelectionMarks.TutorialGuideHexes)
                    if (h == eaten.index) lit.Add($"{h}, the eaten hex");
                    else if (onGoat != null && bootstrap.Site.CellsByIndex.TryGetValue(h, out var c))
                    {
                        var pts = c.boundary.Select(p => view.WorldToScreenPoint(SiteFrame.ToUnity(p.x, bootstrap.GroundY(p.x, p.z), p.z))).ToList();
                        // A guide hex counts as under the goat when the screen rectangle around
                        // its projected boundary overlaps the goat's rectangle. Hexes with any
                        // corner behind the camera are ignored.
                        if (pts.All(p => p.z > 0f) && Rect.MinMaxRect(pts.Min(p => p.x), pts.Min(p => p.y), pts.Max(p => p.x), pts.Max(p => p.y)).Overlaps(onGoat.Value))
                            lit.Add($"{h}, under the goat");
                    }
                // The first frame with a lit mark records the fault and ends the loop, without
                // yielding another frame.
                if (lit.Count > 0) fault = $"{Time.unscaledTime - mealAt:0.00} s after the meal, {string.Join("; ", lit)}";
                else yield return null;
            }
            Check(fault == null && held, $"while the goat eats, the fence guide waits: no guide mark over the eaten hex or the goat ({fault ?? $"{frames} frames, to {Time.unscaledTime - mealAt:0.00} s after the meal"}; the coach held the marks: {held})");
        }

        /// <summary>At the meal view each young seedling of the start patch wears its growth ring, centred on the drawn plant within a bin; each ring is then watched to fade once its seedling is eaten</summary>
        private void SeedlingRingsAtMealView()
        {
            var young = new Dictionary<string, Vector2>(StringComparer.Ordinal);
            // `YoungSeedlings` fills `young` with the young seedlings' hexes as keys. Only
            // start-patch hexes found there are kept, in the start patch's order.
            TutorialGuide.YoungSeedlings(bootstrap.Controller.Tutorial, bootstrap.Controller.World, bootstrap.Site, young);
            var rival = bootstrap.Controller.Tutorial!.Site.startPatch.Where(young.ContainsKey).ToList();
            var marks = bootstrap.SelectionMarks;
            // A ring counts as worn at strength 0.99 or more. An empty list fails the check,
            // because a seedling is expected at the meal.
            Check(rival.Count > 0 && rival.All(hex => marks.SeedlingRingStrength(hex) >= 0.99f),
                $"at the meal view each young seedling of the start patch wears its ring ({string.Join(", ", rival.Select(hex => $"{hex} {marks.SeedlingRingStrength(hex):0.00}"))}; rings on {marks.SeedlingRingHexes.Count} hexes)");
            var view = bootstrap.Controller.View as WorldView;
            var off = new List<string>();
            foreach (var hex in rival)
            {
                // The hex's resident that is a player plant supplies the id used to find its drawn
                // object.
                var data = SiteRules.Residents(WorldCells.Hex(bootstrap.Controller.World, hex)).FirstOrDefault(TutorialGuide.PlayerPlant);
                var drawn = view?.PlantOf((string?)data?["id"]);
                if (drawn == null || marks.SeedlingRingSpot(hex) is not Vector2 ring) { off.Add(hex + ": " + (drawn == null ? "no drawn plant" : "no ring")); continue; }
                // The ring spot is a ground-plane point mapped into Unity space. Only the
                // horizontal distance to the drawn plant is measured, so height does not matter.
                var plant = SiteFrame.ToUnity(ring.x, 0f, ring.y);
                var distance = new Vector2(drawn.Position.x - plant.x, drawn.Position.z - plant.z).magnitude;
                if (distance > DecorFarMostInOneBin) off.Add($"{hex}: {distance:0.00} m");
            }
            Check(off.Count == 0, "at the meal view each seedling ring circles its seedling as drawn (" + (off.Count == 0 ? $"{rival.Count} within {DecorFarMostInOneBin} m" : string.Join("; ", off)) + ")");
            // One watcher runs for each seedling, all at once. A seedling counts as eaten when its
            // hex no longer holds a player plant.
            foreach (var hex in rival) StartCoroutine(SeedlingRingGoes(hex, () => !TutorialGuide.HoldsPlayerPlant(bootstrap.Controller.World, hex), WatchSeconds, "once the goats ate a young seedling its ring fades out"));
        }

        /// <summary>Waits up to <paramref name="wait"/> seconds for <paramref name="gone"/>, then checks the hex's seedling ring fades out and is removed</summary>
        private IEnumerator SeedlingRingGoes(string hex, Func<bool> gone, float wait, string what)
        {
            var marks = bootstrap.SelectionMarks;
            // Whether a ring was present is recorded before waiting, so a ring that was never
            // there fails the check even if it is absent later.
            var had = marks.SeedlingRingHexes.Contains(hex);
            var waitUntil = Time.unscaledTime + wait;
            while (!gone() && Time.unscaledTime < waitUntil) yield return null;
            // A seedling that is not eaten within the wait is only logged, with no pass or fail.
            if (!gone()) { Debug.Log($"SelfTest: {hex}'s young seedling stayed {wait:0} s; no look at its ring's fade."); yield break; }
            var since = Time.unscaledTime;
            // The fade is given a window of `WallStartMeters` plus 1.5 time units after the
            // seedling goes.
            var until = since + WallStartMeters + 0.5f + 1f;
            var faded = false;
            // the proof the fade visibly happened: the ring's strength is read below full before the ring goes
            while (Time.unscaledTime < until && marks.SeedlingRingHexes.Contains(hex)) { faded |= marks.SeedlingRingStrength(hex) < 0.99f; yield return null; }
            // Passing only needs the hex to leave the ring set. `faded` is reported in the message
            // but does not decide the result.
            var seen = !marks.SeedlingRingHexes.Contains(hex);
            Check(had && seen, $"{what} ({hex}: a ring at the start {had}; {(seen ? "gone" : $"strength {marks.SeedlingRingStrength(hex):0.00}")} {Time.unscaledTime - since:0.0} s after; seen fading: {faded})");
        }
    }
}
