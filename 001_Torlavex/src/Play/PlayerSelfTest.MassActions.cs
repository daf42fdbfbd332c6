/*
 * Part of a partial self-test class that measures rendered levels and drives simulated input. The
 * measuring side projects a bounds box into capture pixels, marks the pixels in it where any
 * capture differs from bare ground, and reduces the marked pixels to a mean linear colour, a
 * luminance spread and an edge strength; brightness and tint then compare two such colours. The
 * input side runs coroutines that box-select hexes with a mouse drag or a held finger, mass plant
 * from the pouch while seeds are discarded mid-job, and click or tap through menus and dialogs.
 * These coroutines share the bootstrap's controller and interface and the class's mouse, keyboard
 * and touchscreen devices. The mass-action runs turn the action speed preference off and put it
 * back at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest
    {
        /// <summary>The part of the level colour capture a bounds box covers,
        /// in capture pixels, padded by a tenth of its size on every side.</summary>
        RectInt LevelColourBox(Camera camera, Bounds bounds)
        {
            // The camera takes the capture's aspect so viewport coordinates map onto capture
            // pixels; the reset after the loop gives it back the screen's aspect.
            camera.aspect = (float)levelColourWidth / levelColourHeight;
            // Minimums start at positive infinity and maximums at negative infinity, so the first
            // corner always replaces them; a box lying wholly off one side ends with zero width
            // after the clamps below.
            float minX = float.PositiveInfinity;
            float minY = float.PositiveInfinity;
            float maxX = float.NegativeInfinity;
            float maxY = float.NegativeInfinity;
            // Each bit of the corner number picks the sign on one axis: corner 5 (binary 101) is
            // centre + extents × (+1, −1, +1), so the loop visits all eight corners of the box.
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 point = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                    (corner & 1) == 0 ? -1 : 1,
                    (corner & 2) == 0 ? -1 : 1,
                    (corner & 4) == 0 ? -1 : 1));
                Vector3 viewport = camera.WorldToViewportPoint(point);
                minX = Mathf.Min(minX, viewport.x);
                minY = Mathf.Min(minY, viewport.y);
                maxX = Mathf.Max(maxX, viewport.x);
                maxY = Mathf.Max(maxY, viewport.y);
            }
            camera.ResetAspect();

            // Example with a capture 200 wide: minX 0.4 and maxX 0.6 give pad 0.02, left
            // floor(0.38 × 200) = 76 and right ceil(0.62 × 200) = 124. Floor and ceil only ever
            // widen the box, and the clamps keep it inside the capture. Rows count up from the
            // bottom, as viewport y does.
            float padX = (maxX - minX) * 0.1f;
            float padY = (maxY - minY) * 0.1f;
            int left = Mathf.Clamp(Mathf.FloorToInt((minX - padX) * levelColourWidth), 0, levelColourWidth);
            int bottom = Mathf.Clamp(Mathf.FloorToInt((minY - padY) * levelColourHeight), 0, levelColourHeight);
            int right = Mathf.Clamp(Mathf.CeilToInt((maxX + padX) * levelColourWidth), 0, levelColourWidth);
            int top = Mathf.Clamp(Mathf.CeilToInt((maxY + padY) * levelColourHeight), 0, levelColourHeight);
            return new RectInt(left, bottom, right - left, top - bottom);
        }

        /// <summary>The pixels inside the box where any of the given captures
        /// differs from the bare ground.</summary>
        bool[] LevelColourMask(Color32[] ground, RectInt box, params Color32[][] frames)
        {
            // The mask covers the whole capture, but only pixels inside the box can be set. A
            // pixel counts when any frame differs from the ground there, and null frames are
            // skipped. The ground and every frame are read as rows of levelColourWidth pixels.
            bool[] mask = new bool[ground.Length];
            foreach (Color32[] frame in frames)
            {
                if (frame == null)
                    continue;
                for (int y = box.yMin; y < box.yMax; y++)
                {
                    for (int x = box.xMin; x < box.xMax; x++)
                    {
                        int index = y * levelColourWidth + x;
                        mask[index] |= LevelColourDiffers(frame[index], ground[index]);
                    }
                }
            }
            return mask;
        }

        /// <summary>The mean linear colour of the masked pixels, and how many
        /// of them differ from the bare ground.</summary>
        static (Color, int) LevelColourMean(Color32[] frame, bool[] mask, Color32[] ground)
        {
            // Sums are kept in doubles and in linear colour. The mean covers every masked pixel,
            // including those equal to the ground, while differing counts only the changed ones;
            // an empty mask yields black and 0.
            double r = 0d;
            double g = 0d;
            double b = 0d;
            int count = 0;
            int differing = 0;
            for (int i = 0; i < frame.Length; i++)
            {
                if (!mask[i])
                    continue;
                Color colour = ((Color)frame[i]).linear;
                r += colour.r;
                g += colour.g;
                b += colour.b;
                count++;
                if (LevelColourDiffers(frame[i], ground[i]))
                    differing++;
            }
            if (count == 0)
                return (Color.black, 0);
            return (new Color((float)(r / count), (float)(g / count), (float)(b / count)), differing);
        }

        /// <summary>The texture of the masked pixels that differ from the
        /// ground: the spread of their luminance (90th less 50th percentile)
        /// and the mean of its Laplacian away from the capture's edges.</summary>
        (float, float) LevelColourTexture(Color32[] frame, bool[] mask, Color32[] ground)
        {
            // Only masked pixels that differ from the ground feed the statistics. Luminance uses
            // the Rec. 709 weights on linear colour.
            var values = new List<float>();

            float Luminance(int i)
            {
                Color colour = ((Color)frame[i]).linear;
                return 0.2126f * colour.r + 0.7152f * colour.g + 0.0722f * colour.b;
            }

            // Nearest-rank quantile on the sorted values: with 11 values, 0.9 picks index round(9)
            // = 9 and 0.5 picks index 5. It is called only after the sort and once the list is
            // known to be non-empty.
            float At(float quantile) =>
                values[Mathf.Clamp(Mathf.RoundToInt(quantile * (values.Count - 1)), 0, values.Count - 1)];

            double edges = 0d;
            int edgeCount = 0;
            for (int i = 0; i < frame.Length; i++)
            {
                if (!mask[i] || !LevelColourDiffers(frame[i], ground[i]))
                    continue;
                float luminance = Luminance(i);
                values.Add(luminance);
                int x = i % levelColourWidth;
                int y = i / levelColourWidth;
                // Border pixels are left out of the Laplacian because their left or right
                // neighbour would wrap onto another row and their upper or lower neighbour would
                // fall outside the array. The neighbours are read whether or not they are masked.
                if (x != 0 && y != 0 && x != levelColourWidth - 1 && y != levelColourHeight - 1)
                {
                    // Four times the centre minus its four neighbours: a centre of 0.5 with
                    // neighbours 0.4, 0.4, 0.6 and 0.6 gives |2.0 − 2.0| = 0, so flat or evenly
                    // sloping areas add nothing.
                    edges += Mathf.Abs(4f * luminance - Luminance(i - 1) - Luminance(i + 1)
                        - Luminance(i - levelColourWidth) - Luminance(i + levelColourWidth));
                    edgeCount++;
                }
            }
            if (values.Count == 0)
                return (0f, 0f);
            values.Sort();
            return (At(0.9f) - At(0.5f), edgeCount == 0 ? 0f : (float)(edges / edgeCount));
        }

        /// <summary>
        /// A zero or negative reference gives NaN rather than an infinite or sign-flipped ratio.
        /// </summary>
        static float Ratio(float value, float reference) => reference > 0f ? value / reference : float.NaN;

        /// <summary>How much brighter the first colour reads than the second,
        /// as a fraction of the second's luminance.</summary>
        static float LevelColourBrighter(Color colour, Color reference) =>
            (0.2126f * colour.r + 0.7152f * colour.g + 0.0722f * colour.b)
            / Mathf.Max(0.2126f * reference.r + 0.7152f * reference.g + 0.0722f * reference.b, 1e-05f) - 1f;

        /// <summary>The largest difference between the two colours' shares of
        /// red, green and blue.</summary>
        static float LevelColourTint(Color colour, Color reference)
        {
            // The sums are floored at 1e-05 so black cannot divide by zero. Shares ignore overall
            // brightness: (0.2, 0.4, 0.2) has shares 0.25, 0.5 and 0.25, and grey (0.1, 0.1, 0.1)
            // has a third each, so the tint is 0.5 − 0.333 ≈ 0.167.
            float sum = Mathf.Max(colour.r + colour.g + colour.b, 1e-05f);
            float referenceSum = Mathf.Max(reference.r + reference.g + reference.b, 1e-05f);
            return Mathf.Max(Mathf.Abs(colour.r / sum - reference.r / referenceSum),
                Mathf.Max(Mathf.Abs(colour.g / sum - reference.g / referenceSum),
                    Mathf.Abs(colour.b / sum - reference.b / referenceSum)));
        }

        /// <summary>The frame rate asked for, else the given rate, else -1.</summary>
        public static int LevelColourPlantsTarget(string targetFps, int rate)
        {
            // "30" gives 30. "0", a negative number, text or null fall through to the rate, and a
            // rate of zero or below gives −1.
            if (int.TryParse(targetFps, NumberStyles.Integer, CultureInfo.InvariantCulture, out int fps) && fps > 0)
                return fps;
            return rate <= 0 ? -1 : rate;
        }

        /// <summary>Mass plant and mass delete with the mouse, with the
        /// animals held still.</summary>
        IEnumerator MassActionsTest()
        {
            // The devices are added only when missing, so later tests reuse them. Action speed is
            // turned off, leftover jobs are cleared and the animals are frozen before the box is
            // drawn; planting runs before deleting, and afterwards the animals and the preference
            // are restored.
            var controller = bootstrap.Controller;
            yield return Frames(5);
            mouse ??= InputSystem.AddDevice<Mouse>();
            keyboard ??= InputSystem.AddDevice<Keyboard>();

            bool speedAtStart = ActionSpeed.Preference;
            ActionSpeed.Preference = false;
            // The wait is needed only when jobs were cancelled: up to 10 seconds for the session's
            // pending requests to drain.
            if (controller.CancelAllJobs() > 0)
                yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);
            yield return SetAnimalsFrozen(true, "mass actions");

            yield return MassPlantSummary(false);
            yield return FenceRunDelete(false);

            yield return SetAnimalsFrozen(false, "mass actions");
            ActionSpeed.Preference = speedAtStart;
        }

        /// <summary>The desktop pass's actions: the action box of planted hexes, then mass plant
        /// and mass delete.</summary>
        IEnumerator ActionsTest()
        {
            yield return ActionBoxTest();
            yield return MassActionsTest();
        }

        /// <summary>Mass plant and mass delete on a touchscreen, the box drawn
        /// with a finger after a hold.</summary>
        IEnumerator TouchMassActions()
        {
            // Unlike the mouse run, this one adds no mouse or keyboard and does not freeze the
            // animals. The touch box selection runs before planting.
            bool speedAtStart = ActionSpeed.Preference;
            ActionSpeed.Preference = false;

            yield return TouchBoxSelect();
            yield return MassPlantSummary(true);
            yield return FenceRunDelete(true);

            ActionSpeed.Preference = speedAtStart;
        }

        /// <summary>A fence run across four open hexes, then the run boxed with a drag (a held finger
        /// on touch) and deleted at once: one delete job takes every post of the run.</summary>
        IEnumerator FenceRunDelete(bool touch)
        {
            var controller = bootstrap.Controller;
            var cells = bootstrap.Site.CellsByIndex;
            controller.Deselect();
            var area = OpenArea();
            var run = area == null ? null : OpenPath(area, 4, new HashSet<string>());
            Check(run != null, "mass delete: four open hexes in a row for a fence run");
            if (run == null) yield break;
            if (touch) yield return OrchardFence(run, "the mass delete's fence run");
            else
            {
                // With the keys: F starts the fence line at the run's first hex, a click on each next hex builds the line
                // to it, F again ends it.
                yield return FramePatch(run.Select(id => cells[id]).ToList());
                controller.ApplySelection(new List<string> { run[0] }, SiteController.SelectOp.Replace, true);
                yield return Press(Key.F);
                foreach (var id in run.Skip(1)) yield return FenceLegPress(cells[id], "the mass delete's fence run at " + id);
                yield return Press(Key.F);
                yield return WaitFor(() => run.All(controller.IsPost), 15f);
            }
            var posts = run.Where(controller.IsPost).ToList();
            Check(posts.Count >= 2, $"mass delete: the fence run stands ({posts.Count} posts on {run.Count} hexes)");
            if (posts.Count < 2) yield break;

            // The box takes in the run's hexes on screen, with a margin.
            FrameOver(cells[run[1]], 60f);
            yield return Frames(20);
            yield return new WaitForSecondsRealtime(0.6f);
            List<Vector2> points = run.Select(id => ScreenOf(cells[id])).ToList();
            Vector2 from = points.Aggregate(Vector2.Min) - new Vector2(24f, 24f);
            Vector2 to = points.Aggregate(Vector2.Max) + new Vector2(24f, 24f);
            if (touch)
                yield return HoldDrag(NextInterfaceTouch(), from, to, 0.8f, 12);
            else
                yield return Drag(from, to, UnityEngine.InputSystem.LowLevel.MouseButton.Left, true, null);
            yield return Frames(5);

            var before = new HashSet<JobHandle>(controller.Jobs.Handles);
            if (touch) yield return Act(ToolButton(Verb.Delete), "Delete, on the boxed run", true);
            else yield return Press(Key.Delete);
            yield return Frames(3);
            JobHandle job = controller.Jobs.Handles.FirstOrDefault(h => !before.Contains(h) && h.Verb == JobVerb.Delete);
            Check(job != null && job.Total >= posts.Count,
                $"mass delete: one delete job takes the run's {posts.Count} posts ({job?.Total ?? 0} items; selected {controller.Selection.Count}; problem \"{controller.LastProblem}\")");
            yield return WaitFor(() => posts.All(id => !controller.IsPost(id)), posts.Count * 2f + 10f);
            Check(posts.All(id => !controller.IsPost(id)),
                $"mass delete: the run's posts are gone ({string.Join(",", posts.Where(controller.IsPost))} left)");
            yield return Snapshot(touch ? "mass-touch-delete" : "mass-delete");
            controller.Deselect();
        }

        /// <summary>A fence run across four open hexes loses its second post to Delete, and fencing
        /// the run's first three hexes again mends the gap.</summary>
        IEnumerator FenceMendTest()
        {
            var controller = bootstrap.Controller;
            controller.Deselect();
            var area = OpenArea();
            var run = area == null ? null : OpenPath(area, 4, new HashSet<string>());
            Check(run != null, "fence mend: four open hexes in a row for a fence run");
            if (run == null) yield break;
            yield return OrchardFence(run, "the fence to mend");
            Check(run.All(controller.IsPost), $"fence mend: the run stands ({run.Count(controller.IsPost)} posts on {run.Count} hexes)");
            if (!controller.IsPost(run[1])) yield break;
            FrameOver(bootstrap.Site.CellsByIndex[run[1]], 60f);
            yield return Frames(20);
            controller.ApplySelection(new List<string> { run[1] }, SiteController.SelectOp.Replace, true);
            yield return Frames(5);
            yield return Act(ToolButton(Verb.Delete), "Delete, on the run's second post", true);
            yield return WaitFor(() => !controller.IsPost(run[1]), 20f);
            Check(!controller.IsPost(run[1]) && controller.IsPost(run[0]) && controller.IsPost(run[2]),
                $"fence mend: Delete takes the second post alone ({string.Join(",", run.Where(controller.IsPost))} stand)");
            controller.Deselect();
            yield return OrchardFence(run.Take(3).ToList(), "the mend across the gap");
            yield return WaitFor(() => run.All(controller.IsPost), 20f);
            Check(run.All(controller.IsPost), $"fence mend: fencing across the gap mends the run ({string.Join(",", run.Where(controller.IsPost))} of {string.Join(",", run)}; problem \"{controller.LastProblem}\")");
            controller.Deselect();
        }

        void FrameOver(SiteData.Cell cell, float distance)
        {
            // The camera aims at a point 4 units above the ground height at the cell's x and z.
            bootstrap.CameraController.Frame(
                SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z) + 4f, cell.z),
                distance, HighlightPeriod, 0f);
        }

        /// <summary>A finger held still for a while, then dragged; when a
        /// snapshot is named, the box is checked and shot before the finger
        /// lifts.</summary>
        IEnumerator HoldDrag(int id, Vector2 from, Vector2 to, float holdSeconds, int steps, string snapshot = null)
        {
            // The hold is timed in real seconds, so it lasts the same under any game time scale.
            // The moves then step evenly, ending exactly at `to`: with 12 steps the finger passes
            // 1/12, 2/12, … 12/12 of the way.
            yield return TouchEvent(id, from, UnityEngine.InputSystem.TouchPhase.Began);
            float until = Time.realtimeSinceStartup + holdSeconds;
            while (Time.realtimeSinceStartup < until)
                yield return null;
            for (int i = 1; i <= steps; i++)
                yield return TouchEvent(id, Vector2.Lerp(from, to, (float)i / steps), UnityEngine.InputSystem.TouchPhase.Moved);
            yield return Frames(2);
            // The snapshot is taken before Ended, while the finger is still down and the drag box
            // is expected to show.
            if (snapshot != null)
            {
                Check(bootstrap.Controller.SelectionBox.HasValue, "the box shows while the finger drags after a hold");
                bootstrap.Interface.ForceRefresh();
                yield return Snapshot(snapshot);
            }
            yield return TouchEvent(id, to, UnityEngine.InputSystem.TouchPhase.Ended);
            yield return Frames(3);
        }

        /// <summary>The bank's entry of a species under pouch or carried, or null.</summary>
        static JObject SeedSlot(JObject bank, string species, string where) =>
            (bank?[where] as JArray)?.OfType<JObject>().FirstOrDefault(s => (string)s["species"] == species);

        /// <summary>Whether the controller's seed bank is no longer the one read before.</summary>
        static bool SeedBankChanged(SiteController controller, JObject before) => !ReferenceEquals(controller.SeedBank, before);

        /// <summary>Throws away up to the given number of seeds of a species,
        /// dry ones first, from the pouch or else from what is carried.</summary>
        IEnumerator DiscardSeeds(string species, int amount)
        {
            var controller = bootstrap.Controller;
            var bank = controller.SeedBank;
            // A pouch slot takes priority; the carried stock and the bank's legacyFresh count are
            // read only when the pouch has no slot for the species.
            JObject pouch = SeedSlot(bank, species, "pouch");
            JObject carried = pouch == null ? SeedSlot(bank, species, "carried") : null;
            long legacy = 0;
            if (pouch == null && bank?["legacyFresh"]?[species] is JValue fresh && (long)fresh > 0)
                legacy = (long)fresh;
            // Nothing is sent when no source holds the species or when the amount is zero or less.
            if (pouch == null && carried == null && legacy == 0 || amount <= 0)
                yield break;

            // Dry seeds are taken first and the rest comes from fresh plus legacy. Asking for 2
            // with 1 dry and 5 fresh discards 1 dry and 1 fresh. With only legacy seeds the source
            // is null, so dry is 0 and the request is marked as carried.
            JObject source = pouch ?? carried;
            int dry = (int)Math.Min(amount, (long?)source?["dry"] ?? 0);
            int freshSeeds = (int)Math.Min(amount - dry, ((long?)source?["fresh"] ?? 0) + legacy);
            var discard = new JObject
            {
                ["type"] = "seed.discard",
                ["source"] = pouch == null ? "carried" : "pouch",
            };
            if (pouch != null)
                discard["slotId"] = pouch["id"];
            discard["species"] = species;
            discard["fresh"] = freshSeeds;
            discard["dry"] = dry;
            controller.Submit(discard, null, true);
            // The bank captured before the submit is the reference; the coroutine waits up to 10
            // seconds for the controller's bank to change from it.
            yield return WaitFor(() => SeedBankChanged(controller, bank), 10f);
        }

        /// <summary>A box over an open area and a tree species from the pouch
        /// with fewer seeds than hexes: one plant job of as many items as
        /// seeds, which ends on its own once two seeds leave mid-job, plants
        /// a hex for each seed left, and leaves no summary and no problem.</summary>
        IEnumerator MassPlantSummary(bool touch)
        {
            var controller = bootstrap.Controller;
            Hud hud = bootstrap.Interface;
            controller.Deselect();
            yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);

            // The first pouch slot whose species the catalog knows and is not ground cover is
            // used.
            PouchSlotView slot = ViewModelNow().Pouch.FirstOrDefault(p =>
            {
                if (p.Species == null)
                    return false;
                var entry = controller.Catalog.Get(p.Species);
                return entry != null && !entry.isGroundCover;
            });
            Check(slot != null, "mass plant: a pouch slot holds a tree species");
            if (slot == null)
                yield break;

            SiteData.Cell area = OpenArea();
            Check(area != null, "mass plant: found an open area");
            if (area == null)
                yield break;

            FrameOver(area, 140f);
            // Twenty frames plus 0.6 real seconds let the camera finish framing before screen
            // positions are read.
            yield return Frames(20);
            yield return new WaitForSecondsRealtime(0.6f);

            // The box spans 12 % to 88 % of the screen rectangle around a radius-3 brush. With low
            // (100, 100) and high (300, 260) it runs from (124, 119.2) to (276, 240.8), keeping
            // its corners inside the brush.
            List<Vector2> points = HexSelection.Brush(area, 3, bootstrap.Site).Select(cell => ScreenOf(cell)).ToList();
            Vector2 low = points.Aggregate(Vector2.Min);
            Vector2 high = points.Aggregate(Vector2.Max);
            Vector2 from = Vector2.Lerp(low, high, 0.12f);
            Vector2 to = Vector2.Lerp(low, high, 0.88f);
            if (touch)
                yield return HoldDrag(NextInterfaceTouch(), from, to, 0.8f, 12);
            else
                yield return Drag(from, to, UnityEngine.InputSystem.LowLevel.MouseButton.Left, true, null);
            yield return Frames(5);

            bool enough = false;
            // The pouch is first filled to the selection size plus 4, so the plan is not limited
            // by seeds and counts every hex a tree can grow in; hexes it leaves out are grouped by
            // reason in the message.
            yield return SetPouchSeeds(slot.Species, controller.Selection.Count + 4, ok => enough = ok);
            Check(enough, string.Format("mass plant: the pouch holds a seed for every selected hex ({0} for {1})",
                JobSchedule.PlantableSeeds(controller.SeedBank, slot.Species, 0, 0), controller.Selection.Count));

            VerbPlan plan = controller.PlanVerb(Verb.Plant, slot.Index, true);
            int targets = plan.Targets.Count;
            Check(targets >= 8,
                string.Format("mass plant: the box selects at least eight hexes a tree can grow in ({0}; selected {1}; ", targets, controller.Selection.Count)
                + "left out: "
                + string.Join(", ", plan.Blocked.GroupBy(b => b.Value).Select(g => string.Format("{0} {1}", g.Count(), g.Key)))
                + ")");
            if (targets < 8)
            {
                controller.Deselect();
                yield break;
            }

            // The seeds are then cut to four fewer than the targets, so the job is sized by seeds:
            // 12 targets give 8 seeds and an 8-item job, and after 2 are discarded 6 hexes should
            // be planted.
            int seeds = targets - 4;
            bool reached = false;
            yield return SetPouchSeeds(slot.Species, seeds, ok => reached = ok);
            Check(reached, string.Format("mass plant: the pouch holds {0} {1} seeds ({2})",
                seeds, slot.Species, JobSchedule.PlantableSeeds(controller.SeedBank, slot.Species, 0, 0)));
            if (!reached)
            {
                controller.Deselect();
                yield break;
            }

            // Counters and job handles are recorded before the click, so a new job, problem or
            // summary shows up by comparison. Hexes that already had the species are set aside so
            // they do not count as planted.
            int problems = controller.ProblemSequence;
            int summaries = controller.JobSummarySequence;
            var before = new HashSet<JobHandle>(controller.Jobs.Handles);
            List<string> boxHexes = controller.Selection.ToList();
            var hadSpecies = new HashSet<string>(boxHexes.Where(id => Planted(bootstrap.Site.CellsByIndex[id], slot.Species)));

            if (touch)
            {
                // Touch taps the pouch slot's frame. The mouse clicks the pouch card, then moves
                // the pointer off it to 85 % of the screen height.
                yield return TapInterface(FrameCell(string.Format("frame-slot-{0}", slot.Index)), "the pouch slot", false, false, null, null);
            }
            else
            {
                yield return ClickInterface(hud.PouchCardForTest(slot.Index), null, 1);
                yield return MoveMouse(new Vector2(Screen.width * 0.5f, Screen.height * 0.85f));
            }
            yield return Frames(3);

            // The new job is the first plant handle that did not exist before the click.
            JobHandle job = controller.Jobs.Handles.FirstOrDefault(h => !before.Contains(h) && h.Verb == JobVerb.Plant);
            Check(job != null && job.Total == seeds,
                string.Format("mass plant: one plant job of {0} items, as many as the seeds ({1} items; problem \"{2}\")",
                    seeds, job?.Total ?? 0, controller.LastProblem));
            if (job == null)
            {
                controller.Deselect();
                yield break;
            }

            // The discard waits until the server has confirmed the job and at least one item is
            // done, so the seeds leave mid-job. The end wait allows one second per seed plus 15
            // seconds.
            yield return WaitFor(() => job.Confirmed && job.DoneAt(controller.ServerNowMs) >= 1, 10f);
            yield return DiscardSeeds(slot.Species, 2);
            Check(controller.ProblemSequence == problems,
                "mass plant: two seeds left the pouch mid-job (\"" + controller.LastProblem + "\")");

            yield return WaitFor(() => !job.RunningAt(controller.ServerNowMs), seeds + 15f);
            Check(!job.RunningAt(controller.ServerNowMs), string.Format("mass plant: the job ends once the pouch is empty ({0} seeds left)",
                JobSchedule.PlantableSeeds(controller.SeedBank, slot.Species, 0, 0)));

            int planted = boxHexes.Count(id => !hadSpecies.Contains(id) && Planted(bootstrap.Site.CellsByIndex[id], slot.Species));
            Check(planted == seeds - 2, string.Format("mass plant: the job plants one hex for each seed left in the pouch ({0} of {1} hexes, expected {2})",
                planted, boxHexes.Count, seeds - 2));
            Check(controller.JobSummarySequence == summaries,
                "mass plant: the job ends with no summary (\"" + controller.LastJobSummary + "\")");
            Check(controller.ProblemSequence == problems,
                "mass plant: no problem while the job ran or at its end (last problem \"" + controller.LastProblem + "\")");

            hud.ForceRefresh();
            yield return Frames(3);
            // The touch layout has no action box, so there only a toast starting with "Planted"
            // fails; with the mouse the status line must not be a summary and no toast may show at
            // all.
            if (touch)
            {
                Check(!hud.Toast.Visible || !hud.Toast.Text.StartsWith("Planted"),
                    "mass plant: no summary toast (\"" + hud.Toast.Text + "\")");
            }
            else
            {
                SelectView select = ViewModelNow().SelectThenAct;
                Check(select.LineKind != "summary",
                    "mass plant: the action box's status line shows no summary (\"" + select.Line + "\", " + select.LineKind + ")");
                Check(!hud.Toast.Visible, "mass plant: no toast (\"" + hud.Toast.Text + "\")");
            }
            yield return Snapshot(touch ? "mass-touch-summary" : "mass-summary");
            controller.Deselect();
        }

        /// <summary>A hex a path may take: empty, not one to avoid, with no animal on it.</summary>
        bool OpenCell(SiteData.Cell cell, ICollection<string> avoid, ICollection<string> animals) =>
            cell != null && Empty(cell) && !avoid.Contains(cell.index) && !animals.Contains(cell.index);

        /// <summary>A path of open hexes from the start, each step to the
        /// first open neighbour by id not yet on the path, or null when the
        /// start is not open or the path runs out of such neighbours.</summary>
        List<string> OpenPath(SiteData.Cell start, int count, ICollection<string> avoid)
        {
            var site = bootstrap.Site;
            // Animal positions are read once and used for every step of the path.
            var animals = AnimalCells();

            bool Open(SiteData.Cell cell) => OpenCell(cell, avoid, animals);

            if (!Open(start))
                return null;
            var path = new List<string> { start.index };
            while (path.Count < count)
            {
                // Neighbours are tried in ordinal id order, so the same start always gives the
                // same path.
                SiteData.Cell next = site.CellsByIndex[path[path.Count - 1]].neighbors
                    .OrderBy(id => id, StringComparer.Ordinal)
                    .Select(id => site.CellsByIndex[id])
                    .FirstOrDefault(cell => Open(cell) && !path.Contains(cell.index));
                if (next == null)
                    return null;
                path.Add(next.index);
            }
            return path;
        }

        /// <summary>The Settings gear and the dialog's × clicked with the
        /// mouse, a world tap, clicks through a dialog, their sounds and the
        /// globe; on the touch layout the same is tapped instead.</summary>
        IEnumerator MenuClicksTest()
        {
            Hud hud = bootstrap.Interface;
            var controller = bootstrap.Controller;
            if (hud == null || controller == null)
            {
                Check(false, "menu clicks: the test needs the site's interface and controller");
                yield break;
            }

            // Any -touchLayout launch argument switches to the touch run instead.
            string layout = LaunchArguments.Value("-touchLayout");
            if (layout != null)
            {
                yield return MenuClicksTouch(layout);
                yield break;
            }

            // Dialogs and pages are closed first so the gear is the first thing clicked. The log
            // records window size, batch mode and the sound and click counters, so a failed run
            // can be read from the log alone.
            hud.CloseDialogsForTest();
            hud.ClosePagesForTest();
            yield return Frames(10);
            Debug.Log(string.Format("SelfTest: menu clicks test, window {0}×{1}, batch {2}, sound {3}/{4}, clicks {5}, soft {6}.",
                Screen.width, Screen.height, Application.isBatchMode, controller.SoundOn, Tones.SoundOn, Tones.Clicks, Tones.SoftClicks));

            Button gear = SettingsGear();
            yield return MenuClickPress(gear, "the Settings gear", 1, 0);
            yield return Frames(5);
            Button close = SettingsClose();
            Check(close != null, "menu clicks: the Settings gear opens a dialog with a ×");
            yield return MenuClickPress(close, "the Settings dialog's ×", 0, 1);
            yield return Frames(5);
            Check(SettingsClose() == null, "menu clicks: the × closes the Settings dialog");

            yield return MenuClickWorldTap(false);
            // The selection and any dialog left from the world tap are cleared before the dialog
            // clicks.
            controller.ClearSelection();
            hud.CloseDialogsForTest();
            yield return Frames(5);
            yield return MenuClicksThroughDialog(false);
            yield return MenuClicksHeard();
            yield return MenuClicksGlobe();
        }

        /// <summary>The menu clicks on a simulated phone or tablet: the Menu
        /// disc, a card of the menu, Back to the field, a world tap and
        /// taps through a dialog.</summary>
        IEnumerator MenuClicksTouch(string layout)
        {
            Hud hud = bootstrap.Interface;
            // A new touchscreen is added on each call and made current. "tablet" forces the tablet
            // layout; any other value forces the phone.
            touchscreen = InputSystem.AddDevice<Touchscreen>();
            touchscreen.MakeCurrent();
            InterfaceLayout.Force(layout == "tablet" ? InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone);
            if (InterfaceLayout.Simulated is InterfaceLayout.Profile profile)
                yield return WindowOfDevice(profile);

            // The panel scale makes the screen width hold TouchPoints panel units: a 1080-pixel
            // window over 360 points gives scale 3. The director's overlay panels and main panel
            // get the same scale.
            hud.Panel.scale = Screen.width / TouchPoints(layout == "tablet");
            if (bootstrap.Director is { } director)
            {
                foreach (PanelSettings panel in director.Interface.OverlayPanels.Append(director.Interface.Panel))
                    panel.scale = hud.Panel.scale;
            }

            // The coroutine waits up to 30 seconds for the world to load and the session to
            // connect, since the device window may have changed.
            yield return WaitFor(() => bootstrap.View?.World != null && (bootstrap.Controller.Session?.Connected ?? false), 30f);
            hud.ClosePagesForTest();
            yield return Frames(10);
            Debug.Log(string.Format("SelfTest: menu clicks test on touch ({0}), new frame {1}, window {2}×{3}, clicks {4}, soft {5}.",
                layout, Hud.Frame5, Screen.width, Screen.height, Tones.Clicks, Tones.SoftClicks));
            Check(Hud.Frame5, "menu clicks: the touch layout builds the new frame");

            yield return MenuClickPress(Named("frame-menu"), "the Menu disc", 1, 0);
            yield return Frames(10);
            // When there is no settings card, the first on-screen button named "menu-…" is pressed
            // instead.
            Button card = Named("menu-settings")
                ?? hud.InterfaceRoot.Query<Button>().Where(b => b.name.StartsWith("menu-") && OnScreen(b)).First();
            yield return MenuClickPress(card, "the Menu card's " + (card?.name ?? "room"), 1, 0);
            yield return Frames(10);
            Debug.Log("SelfTest: menu clicks: the page open is " + hud.PageName + ".");

            yield return MenuClickPress(Named("page-back"), "the Back disc of " + hud.PageName, 0, 1);
            yield return Frames(10);
            // Back is pressed a second time when a page is still open after the first press.
            if (hud.PageOpen)
                yield return MenuClickPress(Named("page-back"), "the Back disc of " + hud.PageName, 0, 1);
            yield return Frames(10);
            Check(!hud.PageOpen, "menu clicks: Back returns to the field (" + hud.PageName + ")");

            yield return MenuClickWorldTap(true);
            bootstrap.Controller.ClearSelection();
            yield return Frames(5);
            yield return MenuClicksThroughDialog(true);
        }

        /// <summary>
        /// When the overlap is empty, the result is Rect.zero. The negated comparisons also send
        /// NaN edges there: (0, 0, 10, 10) and (5, 5, 10, 10) give (5, 5, 5, 5).
        /// </summary>
        static Rect Intersect(Rect a, Rect b)
        {
            float xMin = Mathf.Max(a.xMin, b.xMin);
            float yMin = Mathf.Max(a.yMin, b.yMin);
            float xMax = Mathf.Min(a.xMax, b.xMax);
            float yMax = Mathf.Min(a.yMax, b.yMax);
            if (!(xMax > xMin) || !(yMax > yMin))
                return Rect.zero;
            return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        }

        /// <summary>A tap at a panel point through the touchscreen device.</summary>
        IEnumerator DeviceTap(IPanel panel, Vector2 point)
        {
            // The touchscreen is created on first use. Each tap gets a new touch id and is held
            // for two frames between Began and Ended.
            if (touchscreen == null)
            {
                touchscreen = InputSystem.AddDevice<Touchscreen>();
                touchscreen.MakeCurrent();
            }
            Vector2 window = PanelToWindow(panel, point);
            int id = NextInterfaceTouch();
            yield return TouchEvent(id, window, UnityEngine.InputSystem.TouchPhase.Began);
            yield return Frames(2);
            yield return TouchEvent(id, window, UnityEngine.InputSystem.TouchPhase.Ended);
            yield return Frames(3);
        }

        /// <summary>
        /// These lookups return the first matching button that is on screen, so hidden copies with
        /// the same name or class are passed over.
        /// </summary>
        Button Named(string name) =>
            bootstrap.Interface.InterfaceRoot.Query<Button>(name).Where(b => OnScreen(b)).First();

        Button SettingsGear() =>
            bootstrap.Interface.InterfaceRoot.Query<Button>(null, "settings-button").Where(b => OnScreen(b)).First();

        Button SettingsClose() =>
            bootstrap.Interface.InterfaceRoot.Query<Button>(null, "dialog-x").Where(b => OnScreen(b)).First();
    }
}
