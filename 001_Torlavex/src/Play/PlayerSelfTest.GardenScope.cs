/*
 * Drives a running game client from inside a Unity behaviour and checks the results, with each
 * step written as a coroutine that yields clicks, timed waits and frame delays. GardenScope plants
 * a pouch seed through the same hex click and card press a player would make, then times how long
 * the plant takes to appear or be refused, and logs the job state at each stage. It also takes
 * viewport shots with every UI document hidden, and restores the camera and UI afterwards. The
 * small classes hold the state that wait conditions and LINQ queries poll, such as a baseline
 * count and the cell or scope to read it from.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.CameraControl;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private sealed partial class GardenScope
        {
            public PlayerSelfTest owner;
            public SiteController controller;
            public CameraControl.SiteCameraController sightCamera;
            public string plantedId;
            public ScalePost ownPost;

            // The plants and trees the shown world has on a hex.
            List<(string Kind, JObject Plant)> PlantsOn(SiteData.Cell cell) => SiteRules.Entries(Torlavex.Net.WorldCells.Hex(controller.World, cell.index));
            // The hex's plant records, which carry its seeds.
            internal IEnumerable<JObject> SeedRecords(SiteData.Cell cell) => PlantsOn(cell).Select(e => e.Plant);
            // The pouch's species, slot by slot.
            List<string> PouchSpecies() => (controller.SeedBank?["pouch"] as JArray)?.Select(s => (string)(s as JObject)?["species"]).ToList() ?? new List<string>();
            string DescribeHex(JObject world, SiteData.Cell cell) => string.Join(", ", CellContents(world, cell));
            // A ground point of the site, lifted, in Unity space.
            Vector3 GroundAt(float x, float z, float lift) => SiteFrame.ToUnity(x, owner.bootstrap.GroundY(x, z) + lift, z);

            /// <summary>Plants one seed of <paramref name="species"/> from the pouch on
            /// <paramref name="cell"/> through the player's own gestures, and reports when
            /// the plant shows and whether anything refused it.</summary>
            internal IEnumerator PlantThrough(SiteData.Cell cell, string species, string what)
            {
                HashSet<string> before = null;
                int problems = 0;

                // Counts a plant as the one just placed only if it has this species, has player
                // origin and has an id missing from the before snapshot. This reads before, which
                // is null until the snapshot below is taken, so Shown must not be called any
                // earlier.
                bool Mine(JObject plant) => plant != null && (string)plant["species"] == species
                    && (string)(plant["establishment"] as JObject)?["origin"] == "player"
                    && !before.Contains((string)plant["id"]);
                bool Shown() => PlantsOn(cell).Any(e => Mine(e.Item2));

                plantedId = null;
                // slot is the species' index in the pouch list, or -1 when the pouch does not
                // carry it.
                int slot = PouchSpecies().IndexOf(species);
                // Check records a result but does not stop the coroutine. Only a missing species
                // ends the attempt here; a slot with zero seeds still goes on to press the card.
                owner.Check(slot >= 0 && owner.SeedsOn(slot) > 0,
                    $"{what}: the pouch holds a {species} seed ({(slot >= 0 ? owner.SeedsOn(slot) : 0)})");
                if (slot < 0)
                {
                    yield break;
                }

                // The hex is clicked only when the selection is not exactly this one cell, so the
                // card press always acts on this hex alone.
                if (controller.Selection.Count != 1 || !controller.Selection.Contains(cell.index))
                {
                    yield return owner.ClickHex(cell, "hex " + cell.index);
                }

                // The ids present before the card press form the baseline. Taking it after any hex
                // click keeps the click itself from affecting it.
                before = PlantsOn(cell).Select(e => (string)e.Item2["id"]).ToHashSet();
                // ProblemSequence works as a counter, so any later change means a refusal or error
                // was raised after this point.
                problems = controller.ProblemSequence;
                int softNoBefore = controller.SoftNoCount;
                int seedsBefore = owner.SeedsOn(slot);
                yield return owner.Act(owner.Pouch(slot), "the " + species + " card", false);

                float clickedAt = Time.realtimeSinceStartup;
                long clockAt = controller.ServerNowMs;
                // Waits up to 20 s for either outcome, the plant showing or a new problem. The log
                // below records real time and the game clock side by side.
                yield return WaitFor(() => Shown() || controller.ProblemSequence != problems, 20f);
                Debug.Log($"SelfTest: hex-fit: {what}: {species} {(Shown() ? "shows" : "does not show")} {Time.realtimeSinceStartup - clickedAt:0.00} s after the click "
                    + $"(game clock {controller.ServerNowMs - clockAt} ms); soft no {controller.SoftNoCount - softNoBefore}; seeds {seedsBefore} → {owner.SeedsOn(slot)}; "
                    + $"pending {controller.Session.Pending.Count}; jobs: {owner.PlantJobsText()}.");

                // Neither outcome happened in time, so the selection, the last job problem and
                // both world views of the hex are logged before a longer wait for the plant alone.
                if (!Shown() && controller.ProblemSequence == problems)
                {
                    Debug.Log("SelfTest: hex-fit: " + what + ": selection " + string.Join(",", controller.Selection)
                        + "; last job problem “" + controller.Jobs.LastProblem + "”; shown world: " + DescribeHex(controller.World, cell)
                        + "; authority's world: " + DescribeHex(controller.ConfirmedWorld, cell) + ".");
                    yield return WaitFor(() => Shown(), OfflineStartSeconds);
                    Debug.Log("SelfTest: hex-fit: " + what + ": "
                        + (Shown() ? $"the {species} showed {Time.realtimeSinceStartup - clickedAt:0.0} s after the click" : "nothing 80 s after the click")
                        + "; jobs: " + owner.PlantJobsText() + "; shown world: " + DescribeHex(controller.World, cell)
                        + "; authority's world: " + DescribeHex(controller.ConfirmedWorld, cell) + ".");
                }

                // Lets pending session requests drain, for up to 10 s, then waits a few frames so
                // the shown world can catch up before the plant is looked for again.
                yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);
                yield return Frames(5);

                // Reached when the plant is not shown and no problem was raised, for example when
                // it appeared and then dropped out of the shown world once the pending requests
                // settled.
                if (!Shown() && controller.ProblemSequence == problems)
                {
                    float goneAfter = Time.realtimeSinceStartup - clickedAt;
                    // Estimates when the slowest job walk lands its next item: seconds until
                    // NextAt plus one ItemMs, taking the largest over all handles that have
                    // entries, or 1 s if none do. For example, NextAt 1500 ms ahead with ItemMs
                    // 500 gives 2.0 s, so the wait below lasts 5.0 s.
                    float walkSeconds = controller.Jobs.Handles
                        .Select(h => h.WalkNow)
                        .Where(w => w != null && w.Entries.Count > 0)
                        .Select(w => (w.NextAt - controller.ServerNowMs + w.ItemMs) / 1000f)
                        .DefaultIfEmpty(1f)
                        .Max();
                    yield return WaitFor(() => Shown() || controller.ProblemSequence != problems, Mathf.Max(walkSeconds, 0f) + 3f);
                    Debug.Log($"SelfTest: hex-fit: {what}: the {species} was gone from the shown world by {goneAfter:0.00} s after the click, "
                        + (Shown() ? $"and came back {Time.realtimeSinceStartup - clickedAt:0.00} s after it" : $"and did not come back within {Mathf.Max(walkSeconds, 0f) + 3f:0.0} s")
                        + " (tf-0zuoh); "
                        + $"seeds {seedsBefore} → {owner.SeedsOn(slot)}; jobs: {owner.PlantJobsText()}.");
                    yield return Frames(5);
                }

                // FirstOrDefault on the tuple sequence returns a default tuple whose Item2 is null
                // when nothing matches, which is why the next line uses ?. before reading the id.
                var planted = PlantsOn(cell).FirstOrDefault(e => Mine(e.Item2));
                plantedId = (string)planted.Item2?["id"];
                // A refusal message is taken only when the problem counter moved, so an older
                // LastProblem is not blamed on this attempt.
                string refusal = controller.ProblemSequence != problems ? controller.LastProblem : null;
                owner.Check(plantedId != null && refusal == null,
                    what + ": the " + species + " goes into hex " + cell.index + " ("
                    + (plantedId != null ? planted.Item1 + " " + plantedId : "nothing planted") + "; "
                    + (refusal == null ? "no refusal" : "refused: “" + refusal + "”") + ")");
                // This is a separate check from the one above. It fails only when a refusal was
                // raised and its text contains "full", compared case-insensitively.
                owner.Check(refusal == null || !refusal.ToLowerInvariant().Contains("full"), what + ": no message says the hex is full");
            }

            /// <summary>A viewport shot from a standing eye at <paramref name="stand"/>
            /// looking at <paramref name="aim"/>, with every interface document hidden;
            /// the camera is restored afterwards.</summary>
            internal IEnumerator HexFitShot(string name, (float x, float z) aim, (float x, float z) stand, float aimHeight, (float x, float z)? post = null)
            {
                // Returns at once, with the camera untouched, when no capture directory is set or
                // the player runs in batch mode.
                if (CaptureDirectory == null || Application.isBatchMode)
                {
                    yield break;
                }

                // dx, dz and reach are the flat ground-plane offset and distance from the standing
                // point to the aim point. They feed the pitch and yaw below and the log line.
                float dx = aim.x - stand.x;
                float dz = aim.z - stand.z;
                float reach = Mathf.Sqrt(dx * dx + dz * dz);
                // Saves the full camera framing so it can be put back exactly after the shot.
                var kept = (sightCamera.Target, sightCamera.Distance, sightCamera.Pitch, sightCamera.Yaw);
                // Moves the pointer to 20 pixels from a corner of the screen, away from the framed
                // view.
                yield return owner.MoveMouse(new Vector2(20f, Screen.height - 20f));

                // Targets the ground under the standing point at distance 3. Pitch is the Atan2 of
                // a height difference over reach, and yaw is the Atan2 of the reversed aim
                // direction, both in radians. For example, aiming 4 m straight along +z gives dx
                // 0, dz 4 and a yaw of π.
                sightCamera.Frame(GroundAt(stand.x, stand.z, 0f), 3f, Mathf.Atan2(ClickRiseRatio - aimHeight, reach), Mathf.Atan2(-dx, -dz));
                // The optional scale post is created once and then reused across shots. It stands
                // on the ground at post and is given the vector from its foot to the standing
                // point.
                if (post.HasValue)
                {
                    var at = post.GetValueOrDefault();
                    if (ownPost == null)
                    {
                        ownPost = ScalePost.Create(owner.bootstrap.transform);
                    }
                    Vector3 foot = GroundAt(at.x, at.z, 0f);
                    ownPost?.At(foot, GroundAt(stand.x, stand.z, 0f) - foot);
                }

                // Only the documents that are displayed now are collected, so the restore below
                // does not show any UI that was already hidden.
                var shown = UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None)
                    .Where(d => d.rootVisualElement != null && d.rootVisualElement.style.display.value != DisplayStyle.None)
                    .ToList();
                foreach (var document in shown)
                {
                    document.rootVisualElement.style.display = DisplayStyle.None;
                }
                SiteController.HideHover = true;
                yield return new WaitForSecondsRealtime(ClickRiseRatio);
                yield return Frames(SwayMaskLayer);
                yield return owner.WindowShot(name);

                var eyeCamera = sightCamera.GetComponent<Camera>();
                Vector3 eye = eyeCamera is not null ? eyeCamera.transform.position : Vector3.zero;
                Debug.Log($"SelfTest: hex-fit: {name}: the camera stands at ({stand.x:0.00}, {stand.z:0.00}), {reach:0.0} m from ({aim.x:0.00}, {aim.z:0.00}); "
                    + $"eye {eye.y - owner.bootstrap.GroundY(stand.x, stand.z):0.00} m over the ground, distance {sightCamera.Distance:0.0}.");

                SiteController.HideHover = false;
                foreach (var document in shown)
                {
                    // Setting the keyword Null removes the inline display value, so the stylesheet
                    // decides again instead of the code forcing a display mode.
                    document.rootVisualElement.style.display = StyleKeyword.Null;
                }
                ownPost?.Hide();
                // Puts back the framing saved before the shot. Any change the shot made to the
                // camera is therefore undone even when later steps frame it differently.
                sightCamera.Frame(kept.Target, kept.Distance, kept.Pitch, kept.Yaw);
                yield return Frames(HudJobsStopAsksAbove);
            }
        }

        /// <summary>
        /// Holds the camera so a wait can poll whether guiding has finished.
        /// </summary>
        private sealed class GuideWait
        {
            public SiteCameraController camera;

            internal bool NotGuiding() => !camera.Guiding;
        }

        private sealed partial class HexScope
        {
            public SiteData.Cell cell;
            public GardenScope scope;
        }

        /// <summary>
        /// Keeps a baseline seed total for one hex. Changed sums the hex's seed records on every
        /// poll and reports any difference from that baseline, whether up or down.
        /// </summary>
        private sealed class SeedCountWatch
        {
            public int before;
            public HexScope hex;

            internal bool Changed() => hex.scope.SeedRecords(hex.cell).Sum(SeedCount) != before;
            // The seeds a plant record holds; none when the field is missing.
            static int SeedCount(JObject plant) => (int)((long?)plant["seeds"] ?? 0);
        }

        private sealed class StemPairs
        {
            public List<(float, float)> stems;

            /// <summary>
            /// Yields the indices after a, so each unordered pair is visited once. For example,
            /// with 4 stems and a = 1 it yields 2 and 3, and the last index yields nothing.
            /// </summary>
            internal IEnumerable<int> Later(int a) => Enumerable.Range(a + 1, stems.Count - a - 1);

            /// <summary>
            /// Returns the squared planar distance between two stems, which avoids a square root
            /// when only distances are compared.
            /// </summary>
            internal float SquaredGap((int a, int b) pair)
            {
                return (stems[pair.a].Item1 - stems[pair.b].Item1) * (stems[pair.a].Item1 - stems[pair.b].Item1)
                    + (stems[pair.a].Item2 - stems[pair.b].Item2) * (stems[pair.a].Item2 - stems[pair.b].Item2);
            }
        }

        private sealed class StemSide
        {
            public (float, float) middle;
            public float nx;
            public float nz;

            /// <summary>
            /// Dot product of the stem's offset from middle with the vector (nx, nz). The sign
            /// tells which side of the line the stem lies on, and the value is a distance only when
            /// (nx, nz) has unit length.
            /// </summary>
            internal float Offset((float, float) s) => (s.Item1 - middle.Item1) * nx + (s.Item2 - middle.Item2) * nz;
        }

        /// <summary>
        /// Shared state for the close-look shots: the camera, the layout name used in file names,
        /// the mark variants to try and the checks and cover species used by the callers.
        /// </summary>
        private sealed class LookScope
        {
            public PlayerSelfTest owner;
            public string layout;
            public SiteCameraController camera;
            public List<(string, List<(string, float)>)> variants;
            public Vector2 center;
            public SiteController controller;
            public List<SpeciesCatalog.Entry> covers;
            public Func<bool> firstCheck;
            public Func<bool> secondCheck;

            /// <summary>Frames the camera, shoots, then shoots once more per mark
            /// variant and puts every mark back as it was.</summary>
            internal IEnumerator Look(string name, Vector3 target, float distance, float pitch, float yaw)
            {
                camera.Frame(target, distance, pitch, yaw);
                yield return Frames(20);
                yield return new WaitForSecondsRealtime(CloseLookDown);
                yield return Capture(name);
                SelectionOverlay marks = owner.bootstrap.SelectionMarks;
                foreach (var (suffix, values) in variants)
                {
                    // The current values are read before any are overwritten, so the restore below
                    // returns every mark this variant touched to its state before the variant.
                    var kept = values.Select(v => (v.Item1, marks.MarkFloat(v.Item1))).ToList();
                    foreach (var (mark, value) in values)
                    {
                        marks.SetMarkFloat(mark, value);
                    }
                    yield return Frames(20);
                    yield return new WaitForSecondsRealtime(CloseLookDown);
                    yield return Capture(name + "-" + suffix);
                    foreach (var (mark, value) in kept)
                    {
                        marks.SetMarkFloat(mark, value);
                    }
                }
            }

            internal Vector3 CellPoint(SiteData.Cell cell, float up = 0f)
            {
                return SiteFrame.ToUnity(cell.x, owner.bootstrap.GroundY(cell.x, cell.z) + up, cell.z);
            }

            /// <summary>
            /// Gives the spread of ground height across the cell's boundary points, highest minus
            /// lowest. An empty boundary leaves both starting values in place, and their difference
            /// overflows to negative infinity.
            /// </summary>
            internal float Relief(SiteData.Cell c)
            {
                float lowest = float.MaxValue;
                float highest = float.MinValue;
                foreach (SiteData.Point point in c.boundary)
                {
                    float y = owner.bootstrap.GroundY(point.x, point.z);
                    lowest = Mathf.Min(lowest, y);
                    highest = Mathf.Max(highest, y);
                }
                return highest - lowest;
            }

            /// <summary>
            /// Compares squared distances, so 62500 is 250 squared; only ground hexes within that
            /// distance of center pass.
            /// </summary>
            internal bool NearCenter(SiteData.Cell c)
            {
                if (IsFreeGround(c))
                {
                    return (new Vector2(c.x, c.z) - center).sqrMagnitude < 62500f;
                }
                return false;
            }

            internal float GroundAt(SiteData.Point p) => owner.bootstrap.GroundY(p.x, p.z);

            internal bool Selected(SiteData.Cell c) => controller.Selection.Contains(c.index);

            internal SpeciesCatalog.Entry SpeciesEntry(string id) => controller.Catalog.Get(id);

            /// <summary>
            /// A cell qualifies only if it is a bare, plantable ground hex, has no exclusions (null
            /// and empty both count as none), is empty and holds no animals. Last, the planting
            /// rules must report no blocker for this species.
            /// </summary>
            internal bool Plantable(SiteData.Cell c, SpeciesCatalog.Entry species)
            {
                if (IsFreeGround(c) && SoilValue.BarePlantable(c))
                {
                    var exclusions = c.exclusions;
                    if (exclusions == null || exclusions.Count <= 0)
                    {
                        if (owner.Empty(c) && controller.AnimalsIn(c).Count == 0)
                        {
                            return SiteRules.PlantingBlocker(c, WorldCells.Hex(owner.World, c.index), false, species) == null;
                        }
                    }
                }
                return false;
            }

            internal bool PlantableForFirstCover(SiteData.Cell c) => Plantable(c, covers[0]);

            internal bool Idle() => controller.Session.Pending.Count == 0;

            /// <summary>
            /// Saves a capture only outside batch mode and when the launch arguments include
            /// -selfTestCaptures. Files are named glow-, then the layout, then the shot name.
            /// </summary>
            internal IEnumerator Capture(string name)
            {
                if (Application.isBatchMode || !Torlavex.LaunchArguments.Has("-selfTestCaptures"))
                {
                    yield break;
                }
                yield return owner.SaveWindow("glow-" + layout + "-" + name);
            }
        }

        private sealed class OtherCell
        {
            public SiteData.Cell c;

            /// <summary>
            /// Compares by reference, not by cell index, so only the very same cell object is
            /// excluded.
            /// </summary>
            internal bool IsOther((SiteData.Cell, SpeciesCatalog.Entry) h) => !ReferenceEquals(h.Item1, c);
        }

        private sealed class PlantedCheck
        {
            public SiteData.Cell cell;
            public SpeciesCatalog.Entry species;
            public LookScope scope;

            internal bool Confirmed() => scope.owner.PlantedConfirmed(cell, species.id);
        }

        private sealed class AccessionScope
        {
            public SiteController controller;
            public int before;
            public PlayerSelfTest owner;

            /// <summary>
            /// Counts the seed bank's accessions, giving 0 when there is no seed bank or the
            /// accessions entry is not an array.
            /// </summary>
            internal int Accessions() => (controller.SeedBank?["accessions"] as JArray)?.Count ?? 0;

            /// <summary>
            /// Becomes true once the count reaches at least 20 more than the baseline in before.
            /// </summary>
            internal bool Grew() => Accessions() >= before + 20;

            internal VisualElement AccessionList()
            {
                // The accession list counts only while it lacks the hidden class, so a list that
                // is present but hidden returns whatever InterfaceElement gives when nothing
                // matches.
                return owner.InterfaceElement(e => e.name == "seed-bank-accessions" && !e.ClassListContains("hidden"));
            }

            internal VisualElement Dialog()
            {
                return owner.InterfaceElement(e => e.ClassListContains("sb-dialog"));
            }

            internal IEnumerator ShotDesktop() => owner.AccessionsPlace("desktop 1280 × 720", "accessions-modal");

            internal IEnumerator ShotScrolled() => owner.AccessionsPlace("desktop, scrolled", "accessions-modal-scrolled");

            internal IEnumerator ShotNarrow() => owner.AccessionsPlace("narrow 560 × 900", "accessions-modal-narrow");

            internal IEnumerator ShotClosed() => owner.CaptureAccessions("accessions-closed");
        }

        private sealed class PouchSlotWatch
        {
            public string slotId;
            public AccessionScope scope;

            /// <summary>
            /// Finds the pouch slot whose id equals slotId and reads its dry value. A missing seed
            /// bank, pouch, slot or value all give 0.
            /// </summary>
            internal int Dry()
            {
                return (scope.controller.SeedBank?["pouch"] as JArray)?
                    .OfType<JObject>()
                    .FirstOrDefault(s => (string)s["id"] == slotId)?
                    .Value<int?>("dry") ?? 0;
            }

            internal bool Dried() => Dry() >= SwayMaskLayer;
        }

        private sealed partial class OutlineScope
        {
            public PlayerSelfTest owner;
            public SiteData site;
            public float size;
            /// <summary>
            /// Maps a cell to a sequence of points for the outline, and is given by whoever builds
            /// the scope.
            /// </summary>
            public Func<SiteData.Cell, IEnumerable<Vector3>> footprint;
        }
    }
}
