/*
 * Holds the small predicate and helper objects that the player self-test polls while the yard
 * tutorial plays. Each nested class keeps its inputs in public fields, and those fields must be
 * set before its methods are called. Several checks reach their state through another check:
 * PathLegCheck goes through FenceCoachCheck, WoodCheck through RazeCheck, and the line, pulse and
 * weed checks through FenceLessonCheck. Most predicates re-read the live world JSON on every call,
 * so they follow edits as they land, and a few prefer the confirmed world when one exists. Two
 * coroutines, WatchGuides and CountPouch, record camera guides and pouch counts each frame until
 * their flag is cleared.
 */
namespace Torlavex.Play {
public sealed partial class PlayerSelfTest : UnityEngine.MonoBehaviour {
private sealed partial class FenceCoachCheck {
    public Torlavex.UI.Hud hud;
    public Torlavex.Play.SiteController controller;
    public global::System.Func<bool> done;

/// <summary>
/// Parsed as done OR (pulse AND fence part None), because &amp;&amp; binds tighter than ||. A
/// finished step passes whatever the HUD shows.
/// </summary>
internal bool FencePulseShown() {
return this.done.Invoke() || this.hud.SolderaFencePulseForTest != null && this.hud.SolderaSituationForTest.Fence == Torlavex.Play.GameText.FencePart.Select;
}
internal bool OnFenceLine() {
return this.hud.SolderaSituationForTest.Fence == Torlavex.Play.GameText.FencePart.Running;
}
/// <summary>
/// Looser than FencePulseShown: any one of done, a pulse existing, or the fence part being Walk is
/// enough.
/// </summary>
internal bool FencePulseOrWalk() {
return this.done.Invoke() || this.hud.SolderaFencePulseForTest != null || this.hud.SolderaSituationForTest.Fence == Torlavex.Play.GameText.FencePart.Leg1;
}
}
/// <summary>
/// legs is the leg count to beat, and the controller is reached through fence.xoo.
/// </summary>
private sealed class PathLegCheck {
public int legs;
public PlayerSelfTest.FenceCoachCheck fence;
public PathLegCheck() {
}
internal bool LegBuiltOrStopped() {
// With legs at 2, a third leg gives PathLegsBuilt 3 > 2 and passes. A path that stops being active
// also passes, so a stopped path does not leave the wait hanging.
return this.fence.controller.PathLegsBuilt > this.legs || !this.fence.controller.PathActive;
}
}
private sealed class RazeCheck {
public Torlavex.Play.SiteController controller;
public Torlavex.World.SiteData site;
public UnityEngine.Vector2 origin;
public System.Func<bool> waitFor;
public RazeCheck() {
}
/// <summary>
/// Reads wood from the live world on each call, so repeated calls see spending and gains.
/// </summary>
internal long Wood() {
return Torlavex.Play.Materials.Amount(this.controller.World, "wood");
}
/// <summary>
/// Matches a cell whose live hex has at least one resident that carries a string startMap inside
/// establishment and whose species the catalog rates as invasive for the site's region.
/// </summary>
internal bool HoldsStartMapInvasive(Torlavex.World.SiteData.Cell cell) {
return global::System.Linq.Enumerable.Any(SiteRules.Residents(Torlavex.Net.WorldCells.Hex(this.controller.World, cell.index)), (global::Newtonsoft.Json.Linq.JObject plant) => {
var startedAs = plant["establishment"];
// The ?. keeps a missing startMap key from throwing. The catalog lookup runs only after both
// establishment tests pass.
return startedAs != null && startedAs["startMap"]?.Type == global::Newtonsoft.Json.Linq.JTokenType.String && SoilValue.StatusOf(this.controller.Catalog, (string)plant["species"], this.site.Region) == "invasive";
});
}
internal Torlavex.World.SiteData.Cell TreeCell(Torlavex.World.SiteData.BoardTree k) {
return this.site.CellsByIndex[k.cell];
}
/// <summary>
/// Squared distance on the x,z plane, good for ordering by nearness but not as a length. A cell at
/// (3,4) with origin (0,0) gives 25.
/// </summary>
internal float DistanceFromOrigin(Torlavex.World.SiteData.Cell c) {
return (new UnityEngine.Vector2(c.x, c.z) - this.origin).sqrMagnitude;
}
internal bool RazePending() {
return this.controller.PendingRaze != null;
}
}
/// <summary>
/// before is a wood amount taken earlier. WoodGrew passes only on a strict increase, so an
/// unchanged stock keeps waiting.
/// </summary>
private sealed class WoodCheck {
public long before;
public PlayerSelfTest.RazeCheck raze;
public WoodCheck() {
}
internal bool WoodGrew() {
return this.raze.Wood() > this.before;
}
}
/// <summary>
/// watchFrom is the unscaled time the fence closed, watching keeps WatchGuides looping, and
/// coachMoves collects its text notes.
/// </summary>
private sealed class FenceCloseCheck {
public Torlavex.CameraControl.SiteCameraController camera;
public System.Collections.Generic.List<string> coachMoves;
public Torlavex.Play.SiteController controller;
public float watchFrom;
public bool watching;
public PlayerSelfTest.FilmFrames film;
public Torlavex.World.SiteData site;
public Torlavex.World.SiteData.TutorialData board;
public System.Collections.Generic.List<string> goats;
public PlayerSelfTest test;
public System.Collections.Generic.List<string> hexes;
public FenceCloseCheck() {
}
/// <summary>
/// Logs each rising edge of camera guiding, with was holding the previous frame's state, so a guide
/// that stays on gives one note rather than one per frame. A guide already running at the first
/// call gets its own note, since no rising edge would catch it.
/// </summary>
internal System.Collections.IEnumerator WatchGuides() {
var was = this.camera.Guiding;
if (was) {
this.coachMoves.Add("one ran as the last line went up (step " + this.controller.Tutorial?.Step + ")");
}
while (this.watching) {
if (this.camera.Guiding && !was) {
this.coachMoves.Add("one began " + (UnityEngine.Time.unscaledTime - this.watchFrom).ToString("0.0") + " s after the fence closed (step " + this.controller.Tutorial?.Step + ")");
}
was = this.camera.Guiding;
// Yields one frame per pass, and the loop ends on the first frame after StopWatching clears
// watching.
yield return null;
}
}
/// <summary>
/// Clears watching so WatchGuides exits, then ends the film if one is set and drops the reference,
/// so a second call skips End.
/// </summary>
internal void StopWatching() {
this.watching = false;
this.film?.End();
this.film = null;
}
/// <summary>
/// Needs no queued job handles and at least one fenced planting hex, read from the confirmed world
/// when present and the live world otherwise.
/// </summary>
internal bool PlantingFencedAndIdle() {
return !global::System.Linq.Enumerable.Any(this.controller.Jobs.Handles) && TutorialGuide.PlantingFenced(this.controller.ConfirmedWorld ?? this.controller.World, this.site, this.board).Count > 0;
}
internal bool IsListedGoat(Newtonsoft.Json.Linq.JObject g) {
return this.goats.Contains((string)g["id"]);
}
/// <summary>
/// Requires the pulsing count to equal the number of listed hexes exactly, not merely reach it.
/// </summary>
internal bool AllHexesPulsing() {
return this.test.bootstrap.SelectionMarks.TutorialPulsingHexes == this.hexes.Count;
}
internal bool PastStepFour() {
// Null-lifted comparison: with no tutorial, Step is null and the result is false.
return this.controller.Tutorial?.Step >= 5;
}
}
private sealed class GoatIdCheck {
public System.Collections.Generic.List<string> ids;
public GoatIdCheck() {
}
internal bool Listed(Newtonsoft.Json.Linq.JObject g) {
return this.ids.Contains((string)g["id"]);
}
}
private sealed class ScreenCheck {
public PlayerSelfTest test;
public Torlavex.UI.Hud hud;
public UnityEngine.Camera view;
public UnityEngine.Vector3 hexAt;
public ScreenCheck() {
}
/// <summary>
/// A point counts only if it is inside the camera's pixels and no interface element sits over it.
/// </summary>
internal bool FreeOnScreen(UnityEngine.Vector2 p) {
return this.test.InCameraPixels(p) && !this.hud.InterfaceAt(p);
}
/// <summary>
/// Takes the height from the ground at x,z rather than from the point, so the projected position
/// sits on the terrain. The result's z is depth from the camera.
/// </summary>
internal UnityEngine.Vector3 ScreenPointOf(Torlavex.World.SiteData.Point c) {
return this.view.WorldToScreenPoint(Torlavex.World.SiteFrame.ToUnity(c.x, this.test.bootstrap.GroundY(c.x, c.z), c.z));
}
/// <summary>
/// Squared distance from the goat's object to hexAt, suitable for ranking goats by nearness.
/// </summary>
internal float DistanceToHex(System.ValueTuple<string, UnityEngine.GameObject, Newtonsoft.Json.Linq.JObject> g) {
return (g.Item2.transform.position - this.hexAt).sqrMagnitude;
}
}
private sealed class RingCheck {
public Torlavex.Play.SelectionOverlay marks;
public PlayerSelfTest test;
public RingCheck() {
}
internal bool RingFull(string hex) {
// Treats strength from 0.99 up as full, so a value such as 0.995 already counts.
return this.marks.SeedlingRingStrength(hex) >= 0.99f;
}
internal string RingLabel(string hex) {
// Two decimals: hex "h1" with strength 0.456 gives "h1 0.46".
return hex + " " + this.marks.SeedlingRingStrength(hex).ToString("0.00");
}
}
private sealed class HexCheck {
public string hex;
public PlayerSelfTest.RingCheck rings;
public HexCheck() {
}
/// <summary>
/// Reads the live world through the test's bootstrap controller rather than a stored one, and
/// passes once the hex no longer holds the player's plant.
/// </summary>
internal bool PlantGone() {
return !TutorialGuide.HoldsPlayerPlant(this.rings.test.bootstrap.Controller.World, this.hex);
}
}
private sealed class GoatCheck {
public Torlavex.Play.SiteController controller;
public string id;
public Torlavex.Play.Tutorial tutorial;
public PlayerSelfTest test;
public GoatCheck() {
}
/// <summary>
/// Returns currentIndex of the goat whose id equals id, as a string. A null world, a goats value
/// that is not an array, or no matching goat each give null.
/// </summary>
internal string GoatHex() {
var goats = this.controller.World?["goats"] as Newtonsoft.Json.Linq.JArray;
return (string)(goats == null ? null : global::System.Linq.Enumerable.FirstOrDefault(global::System.Linq.Enumerable.OfType<Newtonsoft.Json.Linq.JObject>(goats), (Newtonsoft.Json.Linq.JObject g) => (string)g["id"] == this.id)?["currentIndex"]);
}
internal bool GoatInTruck() {
// A goat that cannot be found yields null, which matches only if the truck value is null too.
return this.GoatHex() == this.tutorial.Site.truck;
}
internal bool CoachCallsBack() {
// Exact comparison, so any change to the line's wording or punctuation stops this from passing.
return this.test.bootstrap.Interface.CoachLine == "Kolohe, back in the car!";
}
internal bool IsThisGoat(System.ValueTuple<string, UnityEngine.GameObject, Newtonsoft.Json.Linq.JObject> g) {
return g.Item1 == this.id;
}
}
private sealed class PostCheck {
public Torlavex.Play.SiteController controller;
public System.Collections.Generic.HashSet<string> safe;
public Torlavex.World.SiteData site;
public System.Collections.Generic.List<string> posts;
public PostCheck() {
}
/// <summary>
/// Keeps posts in fencePosts that were not in preExistingFencePosts, are in safe, and name a site
/// cell. A missing array on either side counts as empty.
/// </summary>
internal System.Collections.Generic.List<string> NewSafePosts() {
var oldPosts = this.controller.World["preExistingFencePosts"] as Newtonsoft.Json.Linq.JArray;
var old = new System.Collections.Generic.HashSet<string>(oldPosts == null ? global::System.Linq.Enumerable.Empty<string>() : global::System.Linq.Enumerable.Select(oldPosts, (Newtonsoft.Json.Linq.JToken p) => (string)p));
var allPosts = this.controller.World["fencePosts"] as Newtonsoft.Json.Linq.JArray;
return global::System.Linq.Enumerable.ToList(global::System.Linq.Enumerable.Where(allPosts == null ? global::System.Linq.Enumerable.Empty<string>() : global::System.Linq.Enumerable.Select(allPosts, (Newtonsoft.Json.Linq.JToken p) => (string)p), (string p) => !old.Contains(p) && this.safe.Contains(p) && this.site.CellsByIndex.ContainsKey(p)));
}
/// <summary>
/// Passes once no such new posts remain and no job handles are queued. Both are re-read on every
/// call.
/// </summary>
internal bool PostsClearedAndIdle() {
return this.NewSafePosts().Count == 0 && !global::System.Linq.Enumerable.Any(this.controller.Jobs.Handles);
}
}
/// <summary>
/// The *Cache fields hold delegates built on first use and reused after that: OpenCells fills
/// openCellCache and cellCache, and WeedCheck.AllWeeded fills clearCache.
/// </summary>
private sealed class FenceLessonCheck {
public bool lessonDone;
public global::System.Func<global::System.Collections.IEnumerator> afterFences;
public global::System.Collections.Generic.HashSet<string> kiawe;
public global::System.Collections.Generic.HashSet<string> posts;
public Torlavex.World.SiteData site;
public Torlavex.Play.SiteController controller;
public long build;
public Torlavex.UI.Hud hud;
public PlayerSelfTest test;
public global::System.Func<string, bool> openCellCache;
public global::System.Func<string, Torlavex.World.SiteData.Cell> cellCache;
public global::System.Func<bool> readyCache;
public global::System.Func<bool> doneCache;
public global::System.Func<string, bool> idCache;
public global::System.Func<Torlavex.World.SiteData.Cell, bool> emptyCache;
public global::System.Func<Torlavex.World.SiteData.Cell, bool> coverCache;
public global::System.Func<Torlavex.World.SiteData.Cell, bool> clearCache;
public FenceLessonCheck() {
}
/// <summary>
/// Runs afterFences at most once. lessonDone is set before yielding, so a second call, even one
/// made while the first is still running, ends at once.
/// </summary>
internal global::System.Collections.IEnumerator RunAfterFences() {
if (this.lessonDone) {
yield break;
}
this.lessonDone = true;
yield return this.afterFences();
}
/// <summary>
/// Drops kiawe and post ids and ids not on the site, then maps the rest to cells in their given
/// order. For ids {a,b,c} with b a post, it gives the cells of a and c.
/// </summary>
internal global::System.Collections.Generic.List<Torlavex.World.SiteData.Cell> OpenCells(string[] ids) {
return global::System.Linq.Enumerable.ToList(global::System.Linq.Enumerable.Select(global::System.Linq.Enumerable.Where(ids, this.openCellCache ?? (this.openCellCache = this.IsOpenCell)), this.cellCache ?? (this.cellCache = this.CellOf)));
}
internal bool IsOpenCell(string id) {
return !this.kiawe.Contains(id) && !this.posts.Contains(id) && this.site.CellsByIndex.ContainsKey(id);
}
internal Torlavex.World.SiteData.Cell CellOf(string id) {
return this.site.CellsByIndex[id];
}
internal long Wood() {
return Torlavex.Play.Materials.Amount(this.controller.World, "wood");
}
internal bool OutOfWood() {
// A build cost of zero or less never reports out of wood. With build 3 and 2 wood it returns true.
return this.build > 0L && this.Wood() < this.build;
}
internal bool HasOldLines() {
return SiteRules.OldLines(this.controller.ConfirmedWorld ?? this.controller.World).Count > 0;
}
internal string RestoreLine() {
// Rebuilds the expected line on every call, so OldRails follows whether old lines exist right now.
// CoachSaysRestore compares the HUD against it exactly.
return Torlavex.Play.GameText.SolderaDo("restore", new Torlavex.Play.GameText.SolderaSituation() {Economy = true, NeedWood = true, OldRails = this.HasOldLines(), SafeStage = 3});
}
internal bool Idle() {
return !global::System.Linq.Enumerable.Any(this.controller.Jobs.Handles);
}
internal bool CoachSaysRestore() {
return this.hud.CoachDoForTest == this.RestoreLine();
}
internal bool Marked(string id) {
// A null CoachMarks set counts as not marked.
return this.controller.CoachMarks?.Contains(id) ?? false;
}
internal bool PlantGone(Torlavex.World.SiteData.Cell c) {
return !TutorialGuide.HoldsPlayerPlant(this.controller.World, c.index);
}
internal bool HasWildCover(Torlavex.World.SiteData.Cell c) {
return global::Torlavex.Play.GroundCoverSlots.WildCover(c, Torlavex.Net.WorldCells.Hex(this.controller.World, c.index)).Count > 0;
}
}
private sealed class FenceLineCheck {
public System.Collections.Generic.List<string> ids;
public System.Collections.Generic.List<System.ValueTuple<string, string>> lines;
public global::System.Func<bool> fenced;
public PlayerSelfTest.FenceLessonCheck lesson;
public FenceLineCheck() {
}
internal bool AllFenced() {
// Passes only when every id is fenced in the live world, compared by count.
return TutorialGuide.Fenced(this.lesson.controller.World, this.lesson.site, this.ids).Count == this.ids.Count;
}
internal int LinesLeft() {
// Counts lines whose segment key is absent from fenceSegments, matched ordinally. A missing array
// leaves every line counted.
var segments = this.lesson.controller.World["fenceSegments"] as Newtonsoft.Json.Linq.JArray;
var standing = new global::System.Collections.Generic.HashSet<string>(segments == null ? global::System.Linq.Enumerable.Empty<string>() : global::System.Linq.Enumerable.Select(segments, (Newtonsoft.Json.Linq.JToken s) => (string)s), global::System.StringComparer.Ordinal);
return global::System.Linq.Enumerable.Count(this.lines, (global::System.ValueTuple<string, string> line) => !standing.Contains(SiteRules.SegmentKey(line.Item1, line.Item2)));
}
internal bool FencedOrOutOfWood() {
// fenced runs first, so the wood check is reached only while fencing is unfinished.
return this.fenced.Invoke() || this.lesson.OutOfWood();
}
internal bool EnoughWood() {
// Wood must cover every open line. With 2 lines left and build 3 it needs at least 6. With none
// left, any non-negative amount passes.
return this.lesson.Wood() >= this.LinesLeft() * this.lesson.build;
}
}
private sealed class PulseCheck {
public System.Collections.Generic.HashSet<string> marked;
public PlayerSelfTest.FenceLineCheck fenceLine;
public PulseCheck() {
}
internal bool AllPulsing() {
// Reaches the overlay through fenceLine, lesson and test, and passes only on an exact match with
// marked's count.
return this.fenceLine.lesson.test.bootstrap.SelectionMarks.TutorialPulsingHexes == this.marked.Count;
}
}
private sealed class WeedCheck {
public System.Collections.Generic.List<Torlavex.World.SiteData.Cell> weedy;
public PlayerSelfTest.FenceLessonCheck lesson;
public WeedCheck() {
}
internal bool AllWeeded() {
// True for an empty weedy list. The predicate is stored in lesson.clearCache on first use and
// shared with any later WeedCheck on that lesson.
return global::System.Linq.Enumerable.All(this.weedy, this.lesson.clearCache ?? (this.lesson.clearCache = (global::Torlavex.World.SiteData.Cell c) => {
return global::Torlavex.Play.GroundCoverSlots.WildCover(c, Torlavex.Net.WorldCells.Hex(this.lesson.controller.World, c.index)).Count == 0;
}));
}
}
private sealed partial class YardCheck {
public Torlavex.Play.SiteController controller;
public PlayerSelfTest test;
public Torlavex.UI.Hud hud;
public UnityEngine.UIElements.VisualElement openStrip;
public System.Collections.Generic.List<string> counts;
public bool counting;
/// <summary>
/// Nullable times: BloomStarted reads only whether bloomFrom has been set.
/// </summary>
public float? step4At;
public float? bloomFrom;
public float? bloomTo;
public Torlavex.World.SiteData.TutorialData site;
public Torlavex.World.SiteData.Cell outside;
public float turnedUntil;
public Torlavex.World.SiteData.Cell one;
public string seedsLine;
public System.Collections.Generic.HashSet<string> stepHexes;
public YardCheck() {
}
internal bool FreshStart() {
// The pattern match rules out a null tutorial, then requires step 1, not won, a fresh yard, no
// pending restart id, and the coach no longer showing the restart message.
return this.controller.Tutorial is Torlavex.Play.Tutorial tutorial && tutorial.Step == 1 && !tutorial.Won && this.test.FreshYard() && this.controller.RestartPendingId == null && this.hud.CoachLine != "Starting the yard over…";
}
internal bool SettingsLoaded() {
return this.controller.SettingsLoaded;
}
internal bool PastStepFour() {
// Unlike FenceCloseCheck's version, a missing tutorial counts as past step four here.
return this.controller.Tutorial == null || !(this.controller.Tutorial.Step < 5);
}
internal bool StripShows() {
return Torlavex.Play.PlayerSelfTest.Frame5Shows(this.openStrip);
}
internal bool PouchHoldsSeeds(int i) {
// A pouch with no picture yields null and counts as not holding seeds.
return this.test.PouchPicture(i)?.StartsWith("portraits/seeds/") ?? false;
}
internal bool IsPouchPicture(UnityEngine.UIElements.VisualElement e) {
// Picks the match by layout. Under Frame5 the picture must also sit two levels below an element
// named pouch-tile-…; otherwise the class depends on playTouch.
return Torlavex.UI.Hud.Frame5 ? e.ClassListContains("fr5-row-picture") && e.parent.parent.name.StartsWith("pouch-tile-") : e.ClassListContains(this.test.playTouch ? "fr-pouch-row-portrait" : "inventory-portrait");
}
internal bool IsPageBack(UnityEngine.UIElements.VisualElement e) {
return e.ClassListContains(this.test.playTouch ? "fr-page-back" : "inventory-close");
}
internal bool BloomStarted() {
return this.bloomFrom != null;
}
internal global::System.Collections.Generic.List<double?> StartHexRates() {
// The anchor rates of the start hex's residents that were not there before the run.
var pick = new PlayerSelfTest.Selectors();
return global::System.Linq.Enumerable.ToList(global::System.Linq.Enumerable.Select(global::System.Linq.Enumerable.Where(SiteRules.Residents(Torlavex.Net.WorldCells.Hex(this.controller.World, this.site.startHex)), pick.IsPlanted3), pick.AnchorRate));
}
internal bool StartHexStill() {
var rates = this.StartHexRates();
// Needs at least one rate, all exactly 0.0. A null rate fails because a lifted comparison with
// null is false, and an empty hex returns false instead of passing vacuously.
return rates != null && rates.Count >= 1 && global::System.Linq.Enumerable.All(rates, (double? rate) => rate == 0.0);
}
internal bool AtStepSix() {
return this.controller.Tutorial.Step >= 6;
}
internal bool LockedOutside(string id) {
// A hex qualifies when planting is locked there and it is neither in area2 nor the start hex.
return this.controller.Tutorial.Locked(id, "plant") && !this.site.area2.Contains(id) && id != this.site.startHex;
}
internal bool OutsideFertilized() {
// Reads only the confirmed world. A missing hex, a hex that is not an object, or an absent key
// gives null, which is not true.
return (bool?)((Torlavex.Net.WorldCells.Hex(this.controller.ConfirmedWorld, this.outside.index) as Newtonsoft.Json.Linq.JObject)?["fertilized"]) == true;
}
internal bool AtStepSixAgain() {
return this.controller.Tutorial.Step >= 6;
}
internal void TurnUntil(float at) {
this.turnedUntil = at;
}
internal Torlavex.World.SiteData.Cell CellOf(string id) {
return this.test.bootstrap.Site.CellsByIndex[id];
}
internal bool OnePlanted() {
// Passes once the player has at least one plant in the cell held in one.
return this.test.PlayerPlantsIn(this.one.index) > 0;
}
internal bool PlantedTipShows() {
return this.test.CoachTipShows("Planted 1 of ");
}
internal int PlantsIn(Torlavex.World.SiteData.Cell c) {
return this.test.PlayerPlantsIn(c.index);
}
internal bool HoldsKoaia(Torlavex.World.SiteData.Cell c) {
// Compares species with "koaia" exactly, a different spelling from the display name
// ThirdPouchKoaia checks.
return global::System.Linq.Enumerable.Any(SiteRules.Residents(Torlavex.Net.WorldCells.Hex(this.controller.World, c.index)), (global::Newtonsoft.Json.Linq.JObject p) => (string)p["species"] == "koaia");
}
internal bool SeedsLineShown() {
return this.hud.CoachLine == this.seedsLine;
}
internal bool SeedsLineShownAgain() {
// Same comparison as SeedsLineShown, so both pass on the same frames.
return this.hud.CoachLine == this.seedsLine;
}
internal bool ThirdPouchKoaia() {
// Index 2 is the third pouch, compared with the exact display spelling.
return this.test.PouchName(2) == "Koaiʻa";
}
internal bool NameHidden() {
return this.hud.RevealedNameForTest == null;
}
internal bool NativeFound() {
return this.test.NaturalNativeInYard(this.site) != null;
}
internal bool StartHexSeeds() {
// True when the plant with seeds that TutorialGuide picks sits on the start hex.
return TutorialGuide.PlayerPlantWithSeeds(this.controller.World, this.controller.Tutorial) == this.site.startHex;
}
internal bool PlantDisplayShown() {
return this.hud.PlantDisplayShown;
}
internal bool PastStepSeven() {
return this.controller.Tutorial?.Step >= 8;
}
internal string PlantLabel(Newtonsoft.Json.Linq.JObject p) {
var species = p["species"];
var growth = p["growth"];
var anchor = Torlavex.Net.WorldAnchors.PlantAnchor.FromJson((Newtonsoft.Json.Linq.JObject)p["anchor"]);
// The seed count comes from evaluating the anchor, parsed from JSON and passed by ref, at the
// server's current time.
return species + " stage " + growth + " seeds " + global::Torlavex.Net.WorldAnchors.Evaluate(ref anchor, (long)this.test.bootstrap.ServerNow).Seeds;
}
internal bool StartHexSeedsAgain() {
return TutorialGuide.PlayerPlantWithSeeds(this.controller.World, this.controller.Tutorial) == this.site.startHex;
}
internal bool OutsideStep(string id) {
return !this.stepHexes.Contains(id);
}
internal global::System.Collections.Generic.IEnumerable<System.ValueTuple<string, Newtonsoft.Json.Linq.JObject>> PlayerPlants(string id) {
// Pairs each resident not flagged preExisting with the hex id, and a missing flag counts as the
// player's. The query is lazy, so the world is read when it is enumerated.
return global::System.Linq.Enumerable.Select(global::System.Linq.Enumerable.Where(SiteRules.Residents(Torlavex.Net.WorldCells.Hex(this.controller.World, id)), (global::Newtonsoft.Json.Linq.JObject p) => (bool?)p["preExisting"] != true), (global::Newtonsoft.Json.Linq.JObject p) => new System.ValueTuple<string, Newtonsoft.Json.Linq.JObject>(id, p));
}
internal bool RazeAll() {
return this.controller.AccountRazeFilter == "all";
}
internal bool ToastShown() {
// A toast counts as shown only once its laid-out width is positive.
return this.hud.Toast.Element.worldBound.width > 0f;
}
internal bool WeedyOutsideStep(string id) {
// Outside the step hexes, no player plants, and wild cover in the live world. The tests
// short-circuit in that order.
return !this.stepHexes.Contains(id) && this.test.PlayerPlantsIn(id) == 0 && Torlavex.Play.GroundCoverSlots.WildCover(this.test.bootstrap.Site.CellsByIndex[id], Torlavex.Net.WorldCells.Hex(this.controller.World, id)).Count > 0;
}
internal bool AllGoalsTicked() {
// True when YardGoals is empty. Otherwise each goal is handed to the HUD's ticked test.
return global::System.Linq.Enumerable.All(TutorialGuide.YardGoals, this.hud.GoalTickedForTest);
}
internal bool WinSweepOrDialog() {
// Accepts any sign of the win, whether the sweep is running, has run, or the dialog is present, so
// a wait that starts late still passes.
return this.hud.WinSweepRunningForTest || this.hud.WinSweepRanForTest || this.test.InterfaceElement((UnityEngine.UIElements.VisualElement e) => e.ClassListContains("tutorial-win-dialog")) != null;
}
internal bool SweepFaded() {
// Passes when the fade reaches 1 or the sweep stops running, so a sweep that ends early does not
// stall a wait.
return this.hud.SweepFadeForTest >= 1f || !this.hud.WinSweepRunningForTest;
}
internal bool WinDialogShows() {
return this.test.InterfaceElement((UnityEngine.UIElements.VisualElement e) => e.ClassListContains("tutorial-win-dialog")) != null;
}
internal bool CoachAside() {
// Any positive value passes, and it is not compared with the current time.
return this.hud.CoachAsideUntilForTest > 0f;
}
internal bool RazeGearShows() {
var gear = this.test.RazeGear();
// A missing gear is false before Visible is asked.
return gear != null && Torlavex.Play.PlayerSelfTest.Visible(gear);
}
internal bool RazeInvasive() {
return this.controller.AccountRazeFilter == "invasive";
}
internal bool RestartDialogShows() {
return this.test.InterfaceElement((UnityEngine.UIElements.VisualElement e) => e.ClassListContains("restart-dialog")) != null;
}
/// <summary>
/// Appends pouch 0's count whenever it differs from the last entry, so counts must hold at least
/// one entry beforehand. Starting from [5] with readings 5,5,4,4,3 it ends as [5,4,3]. The loop
/// stops on the frame after counting is cleared.
/// </summary>
internal global::System.Collections.IEnumerator CountPouch() {
while (this.counting) {
if (this.test.PouchCount(0) is string count && count != this.counts[this.counts.Count - 1]) {
this.counts.Add(count);
}
yield return null;
}
}
}
}
}
