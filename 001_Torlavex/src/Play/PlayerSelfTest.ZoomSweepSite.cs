/*
 * Part of the in-game self-test that sweeps the camera over clumps of a test site. A site plan is
 * read and checked by ZoomSweepReadSite. ZoomSweepSitePatches turns each planned clump into a
 * ZoomPatch with a ground outline, a slope and a table of the camera distances at which its plants
 * and flowers switch detail. Once measured samples exist, ZoomSweepSiteSummary logs each clump's
 * largest colour and detail jumps between neighbouring views. ZoomSweepWrite then puts the
 * patches, samples and summary rows into one JSON report. The fields are state shared across the
 * partial class; the zoomSweep ones set the capture size that the report records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Vegetation;
using Torlavex.World;

namespace Torlavex.Play {
    public sealed partial class PlayerSelfTest : MonoBehaviour {
        private readonly GuardedSteps.Passes stepPasses = new GuardedSteps.Passes();
        private readonly List<string> sweepFailures = new List<string>();
        private HashSet<string> sweepNoisyPaths = new HashSet<string>();
        private HashSet<string> sweepScreenKeys = new HashSet<string>();
        private readonly List<string> sweepTapEvents = new List<string>();
        private bool sweepTapDelivered = true;
        private int sweepTouchId = 10;
        private int decorFarWidth = 1280;
        private int decorFarHeight = 720;
        private readonly Dictionary<Texture, Texture> phoneMaps = new Dictionary<Texture, Texture>();
        private readonly HashSet<Texture> phoneCopies = new HashSet<Texture>();
        private readonly List<UIDocument> plinthFilmHidden = new List<UIDocument>();
        private readonly List<UIDocument> walkInHidden = new List<UIDocument>();
        private readonly HashSet<string> sheetsChecked = new HashSet<string>();
        private readonly List<string> graphLines = new List<string>();
        /// <summary>
        /// Starts at positive infinity, so any finite distance compared against it is smaller.
        /// </summary>
        private float pileClosest = float.PositiveInfinity;
        private int levelColourWidth = 2560;
        private int levelColourHeight = 1440;
        private readonly List<string> timingLines = new List<string>();
        private List<SiteData.Cell> seedCells = new List<SiteData.Cell>();
        private int inputFrame = -1;
        private readonly Dictionary<string, Dictionary<string, float>> skillsShares = new Dictionary<string, Dictionary<string, float>>();
        private readonly Dictionary<string, (float, float, float)> skillsSharesScreen = new Dictionary<string, (float, float, float)>();
        private readonly HashSet<string> stalling = new HashSet<string>();
        private readonly HashSet<string> stallBegun = new HashSet<string>();
        private readonly HashSet<string> surfaceFindings = new HashSet<string>();
        /// <summary>
        /// Negative infinity makes the time elapsed since this moment infinite until a real time is
        /// stored.
        /// </summary>
        private double lastTouchQueuedAt = double.NegativeInfinity;
        private int interfaceTouchId = 10;
        private double lastTapLifted = double.NegativeInfinity;
        private readonly List<PlantGlint> glintsLeft = new List<PlantGlint>();
        private int tutorialStartLevel = -1;
        private readonly List<string> seedCaptions = new List<string>();
        private readonly HashSet<string> goldTapSteps = new HashSet<string>();
        private readonly HashSet<string> goldShots = new HashSet<string>();
        private readonly HashSet<string> tutorialSatAt = new HashSet<string>();
        private readonly Dictionary<(int, string), (float, string)> asideShown = new Dictionary<(int, string), (float, string)>();
        private readonly Dictionary<string, Dictionary<string, (Rect, string)>> trayPlaces = new Dictionary<string, Dictionary<string, (Rect, string)>>();
        private readonly List<string> uxNotes = new List<string>();
        private readonly List<string> uxSummary = new List<string>();
        private readonly Dictionary<PlayerSelfTest.ZoomSweepOutcome, int> zoomSweepKnownCounts = new Dictionary<PlayerSelfTest.ZoomSweepOutcome, int>();
        private readonly HashSet<string> zoomSweepKnownSeen = new HashSet<string>();
        /// <summary>
        /// Written to the report as its width and height.
        /// </summary>
        private int zoomSweepWidth = 1920;
        private int zoomSweepHeight = 1080;
        private readonly List<float> zoomSweepLuma = new List<float>();
        // The sky hour the sweep records.
        private float ZoomSweepHour => bootstrap.Lighting != null ? bootstrap.Lighting.hour : 0f;

        /// <summary>
        /// Builds the whole report as one JObject and writes it in a single call, so the file holds
        /// exactly the patches, samples and rows passed in. Colours go through ZoomSweepColour, and
        /// the outlier share is kept to three decimals: 0.12345 becomes 123.45, rounds to 123, and
        /// is stored as 0.123.
        /// </summary>
        private void ZoomSweepWrite(List<PlayerSelfTest.ZoomPatch> patches, List<PlayerSelfTest.ZoomSample> samples, JArray kindRows, JArray viewRows) {
            JObject Root = new JObject() {
                ["report"] = "rp-20261116-000311",
                ["width"] = zoomSweepWidth,
                ["height"] = zoomSweepHeight,
                ["hour"] = ZoomSweepHour,
                ["quality"] = QualitySettings.names[QualitySettings.GetQualityLevel()],
                ["limit"] = 0.1f,
                ["configuration"] = zoomSweepConfiguration,
                ["site"] = bootstrap.Site?.siteId,
                ["switchScale"] = QualityTier.DetailSwitchScale,
                ["speciesSwitchScales"] = (DeliveryProfile.Current["levels"] as JObject)?["species"]?.DeepClone() ?? new JObject(),
                ["patches"] = new JArray(patches.Select((p) => {
                    JObject O = new JObject() {
                        ["name"] = p.name,
                        ["kind"] = p.kind,
                        ["centre"] = new JArray(p.centre.x, p.centre.y, p.centre.z)
                    };
                    // Only clumps built from a site plan carry a switch table. Patches without one
                    // leave out the ground, lift, slope and switches keys entirely rather than
                    // writing nulls.
                    if (p.switches != null) {
                        O["ground"] = p.ground;
                        O["lift"] = p.lift;
                        O["slope"] = p.slope;
                        O["switches"] = p.switches;
                    }
                    return O;
                })),
                ["samples"] = new JArray(samples.Select((s) => new JObject() {
                    ["sweep"] = s.sweep,
                    ["patch"] = s.patch,
                    ["view"] = s.view,
                    ["distance"] = s.cameraDistance,
                    ["patchDistance"] = s.patchDistance,
                    ["exposure"] = s.exposure,
                    ["pixels"] = s.measure.pixels,
                    ["outliers"] = Mathf.Round(s.measure.outliers * 1000f) / 1000f,
                    ["detailNoHaze"] = s.measure.detailNoHaze,
                    ["detailNoGrass"] = s.measure.detailNoGrass,
                    ["full"] = ZoomSweepColour(s.measure.full),
                    ["noHaze"] = ZoomSweepColour(s.measure.noHaze),
                    ["noGrass"] = ZoomSweepColour(s.measure.noGrass),
                    ["ground"] = ZoomSweepColour(s.measure.ground)
                })),
                ["kinds"] = kindRows,
                ["views"] = viewRows
            };
            // Written compact on one line, replacing any earlier zoomsweep.json in the capture
            // directory.
            File.WriteAllText(Path.Combine(CaptureDirectory, "zoomsweep.json"), Root.ToString(Newtonsoft.Json.Formatting.None));
        }
        /// <summary>Reads one site plan; null unless it names a site and has at least one patch.</summary>
        private static JObject ZoomSweepReadSite(string path) {
            // A read or parse failure is logged and returns null, the same result a plan that
            // fails the content test gives, so callers need only one null check.
            try {
                var Site = JObject.Parse(File.ReadAllText(path));
                // Both conditions must hold: a string "site" and a non-empty "patches" array. A
                // plan with an empty patch list counts as no plan.
                return Site.Value<string>("site") != null && Site["patches"] is JArray Patches && Patches.Count > 0 ? Site : null;
            } catch (Exception E) {
                Debug.LogWarning("SelfTest: zoom sweep: " + path + ": " + E.Message);
                return null;
            }
        }
        /// <summary>Every clump of one site: where it stands, what stands in it and at which camera distances its plants and flowers switch detail. -zoomSweepOnly keeps only the named clumps.</summary>
        private List<PlayerSelfTest.ZoomPatch> ZoomSweepSitePatches(JObject site, string only, float fov) {
            // Names are comma-separated, and empty entries are dropped, so "a,,b" keeps a and b. A
            // null filter keeps every clump.
            var Only = only == null ? null : only.Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
            // Only visible plants whose baked species is set can be counted.
            var Plants = bootstrap.View.VisiblePlantIds.Select((id) => bootstrap.View.PlantOf(id)).Where((p) => p?.BakedSpecies != null).ToList();
            // Holds 1/tan(fov/2). A 60° field of view gives about 1.732. Each switch distance is
            // radius × TanHalf / size.
            var TanHalf = 1f / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);

            // Takes the first loaded species from "flower-copies" that has switch sizes. Without
            // one, FlowerSwitches is null and no flower rows are added.
            var FlowerSwitches = Resources.FindObjectsOfTypeAll<VegetationSpecies>().FirstOrDefault(s => s.source == "flower-copies" && s.switchSizes is { Length: > 0 })?.switchSizes;

            var Patches = new List<PlayerSelfTest.ZoomPatch>();
            foreach (var P in site["patches"].OfType<JObject>()) {
                string Name = P.Value<string>("name");
                if (Only != null && !Only.Contains(Name)) continue;
                float X = P.Value<float>("x"), Z = P.Value<float>("z"), Radius = P.Value<float>("radius"), Lift = P.Value<float>("lift"), Clump = P.Value<float?>("clumpRadius") ?? Radius;
                // The patch outline and the ground it stands on.
                const int N = 16;
                // Sixteen outline points, one every 22.5° around the clump centre.
                var Outline = new Vector3[N];
                var Ground = new float[N];
                for (int I = 0; I < N; I++) {
                    float A = I * 2f * Mathf.PI / N;
                    // S keeps z negated. Each use below flips it back (-S.y), so GroundY and
                    // ToUnity both receive the plan's own x and z.
                    Vector2 S = new Vector2(X + Radius * Mathf.Cos(A), -(Z + Radius * Mathf.Sin(A)));
                    float Height = bootstrap.GroundY(S.x, -S.y);
                    Ground[I] = Height;
                    Outline[I] = SiteFrame.ToUnity(S.x, Height + Lift, -S.y);
                }
                // Plant count for every (species, growth stage) that stands in the clump:
                var Switches = new Dictionary<(string, int), (VegetationSpecies, int)>();
                foreach (var Plant in Plants) {
                    // Plants that report no extent cannot be placed and are skipped.
                    if (!Plant.Extent(out var Centre, out float XRadius, out _)) continue;
                    // A plant's Unity z is negated back into the plan frame, then tested against
                    // the clump circle with squared lengths. A clump radius of 5 compares against
                    // 25.
                    if ((new Vector2(Centre.x, -Centre.z) - new Vector2(X, Z)).sqrMagnitude > Clump * Clump) continue;
                    // Species without growth stages all collapse into stage 0. Otherwise the pose
                    // is rounded, so 1.6 counts as stage 2.
                    int Stage = Plant.BakedSpecies.growthStages ? Mathf.RoundToInt(Plant.Pose) : 0;
                    // GetValueOrDefault yields a count of 0 for a new key, so the first plant of a
                    // species and stage stores 1.
                    Switches[(Plant.Species, Stage)] = (Plant.BakedSpecies, Switches.GetValueOrDefault((Plant.Species, Stage)).Item2 + 1);
                }
                var Rows = new JArray();
                // Sorted by species, then stage, so rows appear in the same order from run to run.
                foreach (var Group in Switches.OrderBy(g => g.Key.Item1).ThenBy(g => g.Key.Item2)) {
                    var (Species, Stage) = Group.Key;
                    var (Asset, Count) = Group.Value;
                    // Sphere.w is the bounding radius. A size of 0.1 with radius 2 and a 60° view
                    // gives 2 × 1.732 / 0.1 = 34.64 m; this is multiplied by ten, rounded and
                    // divided by ten, giving 34.6 m. Sizes are clamped to 1e-6 so that a size of
                    // zero cannot divide by zero.
                    var (Sphere, Sizes) = VegetationRenderer.LevelSizes(Asset, 0, Stage);
                    Rows.Add(new JObject() {
                        ["species"] = Species,
                        ["stage"] = Stage,
                        ["plants"] = Count,
                        ["radius"] = Sphere.w,
                        ["sizes"] = new JArray(Sizes),
                        ["distances"] = new JArray(Sizes.Select((s) => Mathf.Round(Sphere.w * TanHalf / Mathf.Max(s, 1e-6f) * 10f) / 10f))
                    });
                }
                // Flower rows need two things: the plan's "plants" object must list at least one
                // item with the value "flower", and a flower switch list must have been found.
                if (P["plants"] is JObject PlantClumps && PlantClumps.Properties().Where((p) => p.Value.ToString() == "flower").Select((p) => p.Name).ToHashSet() is { Count: > 0 } FlowerKindsHere && FlowerSwitches != null) {
                    var Accrued = new SortedDictionary<string, (float RadiusSum, int Count)>();
                    // Cells are tested in the plan frame directly, with no sign flip, against the
                    // same clump radius.
                    foreach (var Cell in bootstrap.Site.CellsByIndex.Values.Where((cell) => (new Vector2(cell.x, cell.z) - new Vector2(X, Z)).sqrMagnitude <= Clump * Clump)) {
                        foreach (var Item in (WorldCells.Hex(bootstrap.Controller.World, Cell.index)?["decor"]?["items"] as JArray ?? new JArray()).OfType<JObject>()) {
                            if (Item.Value<string>("item") is not { } ItemId || !FlowerKindsHere.Contains(ItemId)) continue;
                            // Each drawn flower adds the length of its bounds' extents, half the
                            // box diagonal, to its item's sum. Extents of (0.3, 0.4, 0) add 0.5.
                            // Items with no drawn bounds are not counted.
                            if (bootstrap.View.Decor.DrawnBounds(Cell.index, Item.Value<long>("n"), bootstrap.View.Decor.LodGroupForTest(Cell.index, Item.Value<long>("n"))?.transform) is { } Bounds)
                                Accrued[ItemId] = (Accrued.GetValueOrDefault(ItemId).Item1 + Bounds.extents.magnitude, Accrued.GetValueOrDefault(ItemId).Item2 + 1);
                        }
                    }
                    // Flower rows follow the plant rows, ordered by item id through the
                    // SortedDictionary. Their radius is the mean of the accrued half-diagonals.
                    foreach (var Flower in Accrued)
                        Rows.Add(new JObject() {
                            ["species"] = Flower.Key,
                            ["stage"] = 0,
                            ["plants"] = Flower.Value.Count,
                            ["radius"] = Flower.Value.RadiusSum / Flower.Value.Count,
                            ["sizes"] = new JArray(FlowerSwitches),
                            ["flower"] = true,
                            ["distances"] = new JArray(FlowerSwitches.Select((s) => Mathf.Round(Flower.Value.RadiusSum / Flower.Value.Count * TanHalf / Mathf.Max(s, 1e-6f) * 10f) / 10f))
                        });
                }
                // Slope is the ground height range across the outline as a percentage of the
                // diameter. Heights from 10.0 to 10.6 around a radius of 3 give 100 × 0.6 / 6 = 10
                // %.
                var Clumped = new PlayerSelfTest.ZoomPatch() {
                    name = Name,
                    kind = P.Value<string>("kind"),
                    ground = P.Value<string>("ground"),
                    lift = Lift,
                    outline = Outline,
                    centre = SiteFrame.ToUnity(X, bootstrap.GroundY(X, Z) + Lift, Z),
                    slope = 100f * (Ground.Max() - Ground.Min()) / (2f * Radius),
                    switches = Rows
                };
                // Logs one line per clump listing each row's plant count, species, stage and
                // switch distances rounded to whole metres.
                Debug.Log($"SelfTest: zoom sweep site {Name} ({Clumped.kind}, {Clumped.ground}, slope {Clumped.slope:0.0} %, lift {Lift:0.0} m): " +
                    string.Join("; ", Rows.Select((s) => $"{s["plants"]} {s["species"]} stage {s["stage"]} switch at {string.Join(", ", s["distances"].Select((d) => $"{(float)d:0} m"))}")));
                Patches.Add(Clumped);
            }
            // Names in the filter that matched no clump. The Check records them, but the clumps
            // that did match are still returned.
            var NotFound = (Only == null ? null : Only.Where((n) => Patches.All((p) => p.name != n)).ToList()) ?? new List<string>();
            Check(NotFound.Count == 0, $"-zoomSweepOnly names clumps of the test site (unknown: {(NotFound.Count == 0 ? "none" : string.Join(", ", NotFound))})");
            return Patches;
        }
        /// <summary>Per clump: the largest colour step (normalised for exposure) and the largest detail step between consecutive views.</summary>
        private void ZoomSweepSiteSummary(List<PlayerSelfTest.ZoomPatch> patches, List<PlayerSelfTest.ZoomSample> samples) {
            foreach (var Patch in patches) {
                // Keeps only samples taken in the clump's own sweep and aimed at that clump, in
                // view order.
                var Views = samples.Where((s) => s.sweep == Patch.name && s.patch == Patch.name).OrderBy((s) => s.view).ToList();
                // Index 0 means no step exceeded zero, so "nowhere" is printed instead of a
                // distance pair.
                string At(int I) => I == 0 ? "nowhere" : $"at {Views[I - 1].patchDistance:0} -> {Views[I].patchDistance:0} m";
                // With fewer than two views the loop below never runs, and both largest steps are
                // reported as 0.
                Check(Views.Count >= 2, $"zoom sweep site: each clump is measured in its own sweep ({Patch.name}, {Views.Count} views)");
                var Largest = (colour: 0f, detail: 0f, colourAt: 0, detailAt: 0);
                for (int I = 1; I < Views.Count; I++)
                    if (Views[I].view == Views[I - 1].view + 1) {
                        // Haze-free colour is divided by exposure first, so a pure exposure change
                        // does not count as a colour step.
                        float Luminance = ZoomSweepChange(Scaled(Views[I - 1]), Scaled(Views[I]));
                        // Relative change in haze-free detail. Going from 0.5 to 0.6 gives |1.2 −
                        // 1| = 0.2, reported as 20 %. The earlier value is clamped to 1e-4 so that
                        // zero detail cannot divide by zero.
                        float Detail = Mathf.Abs(Views[I].measure.detailNoHaze / Mathf.Max(Views[I - 1].measure.detailNoHaze, 1e-4f) - 1f);
                        // Strict comparison, so on a tie the earlier step is kept, and zero
                        // changes never replace the "nowhere" index.
                        if (Luminance > Largest.colour) (Largest.colour, Largest.colourAt) = (Luminance, I);
                        if (Detail > Largest.detail) (Largest.detail, Largest.detailAt) = (Detail, I);
                    }
                int ColourAt = Largest.colourAt;
                // The layer breakdown receives the two measures and their inverse exposures,
                // clamped like Scaled, for the step with the largest colour change.
                string Colour = ColourAt == 0 ? "" : $" ({ZoomSweepLayersOf(Views[ColourAt - 1].measure, Views[ColourAt].measure, 1f / Mathf.Max(Views[ColourAt - 1].exposure, 1e-4f), 1f / Mathf.Max(Views[ColourAt].exposure, 1e-4f))})";
                Debug.Log($"SelfTest: zoom sweep site {Patch.name} ({Patch.kind}): {Views.Count} views; largest colour step {100f * Largest.colour:0.0} % {At(ColourAt)}{Colour}; largest detail step {100f * Largest.detail:0.0} % {At(Largest.detailAt)}.");
            }
            // Declared after the loop, but as a local function it can be called anywhere in the
            // method. It shares the same exposure clamp as the layer breakdown.
            Vector3 Scaled(PlayerSelfTest.ZoomSample s) => s.measure.noHaze / Mathf.Max(s.exposure, 1e-4f);
        }
    }
}
