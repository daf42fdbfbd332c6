/*
 * Runs one scripted round as a player and counts failed checks, then ends the process with exit
 * code 0 only when none failed. Update watches every frame for a stopped world session, and Finish
 * is the single way out: it runs the end-of-round checks once, thaws animals the run froze, and
 * calls Quit. Section coroutines share the rest: ResetControls between sections, the bare-hex pick
 * for planting spots, synthetic mouse and keyboard state queued through the Input System, and
 * WaitFor, which bounds every wait in real time. The frozeAnimals flag connects SetAnimalsFrozen
 * to the thaw in Finish.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Ground;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;
using MouseButton = UnityEngine.InputSystem.LowLevel.MouseButton;

namespace Torlavex.Play {

public sealed partial class PlayerSelfTest : MonoBehaviour {
    bool ambientSpotsLogged;
    Torlavex.Play.LoadingScreen loadScreen;
    Torlavex.LoadWait loadWait;


    /// <summary>The last step's exception becomes a failed check, not an immediately closed Player.log.</summary>
    private IEnumerator StepThatThrows() {
        // Records one passing check and waits a frame, so the later exception comes from a step
        // that had already started running.
        Check(true, "the step before the exception runs");
        yield return null;
        // The nested coroutine waits one frame before it throws, so the exception surfaces on a
        // later frame than the one this step started on.
        yield return ThrowsOnPurpose();
        // Reached only if the nested step returns without throwing; it then counts as a failure.
        Check(false, "the run stopped at the exception");
    }

    private static IEnumerator ThrowsOnPurpose() {
        yield return null;
        throw new System.InvalidOperationException("thrown on purpose (-stepThrowTest)");
    }

    /// <summary>
    /// A world session that stopped ends the round at once as a failed check, unless the
    /// running case expects the session to stop.
    /// </summary>
    private void Update() {
        // The world day is watched every frame until the round is finished, whether or not the
        // session has failed.
        if (!finished) { WatchWorldDay(); }
        // Nothing happens until the bootstrap has counted at least one connection failure and
        // holds an error for it; a finished round is never ended twice.
        if (finished || bootstrap == null || bootstrap.ConnectionFailures == 0 || bootstrap.ConnectionError == null) { return; }
        // Each of these cases stops or breaks the session on purpose and checks the outcome
        // itself, so a stop must not end its round here.
        if (FailureCase != null || LaunchArguments.Has("-sessionTest") || LaunchArguments.Has("-streamTest")
            || LaunchArguments.Has("-failStartupForTest")
            || OfflineStartTestRequested || ServerAwayTestRequested
            || LaunchArguments.Has("-serverPickerTest") || StartupServerTest.Requested) { return; }
        Check(false, $"the world session stopped ({bootstrap.ConnectionProblem}): {bootstrap.ConnectionError}");
        Finish();
    }

    /// <summary>
    /// Both limits must be exceeded: with a floor of F ms, 900 ms at 3 times the data steps fails
    /// only if 900 &gt; F, and 5000 ms at 1.5 times always passes.
    /// </summary>
    public static bool HousesTooSlow(double ms, double times) =>
        times > 2 && ms > HousesFloorMs;

    private void LoadChecks() {
        // A non-null value is taken as the reason the stored bake was refused; null passes,
        // including for sites with no bake.
        string badBake = GroundBake.Refused;
        Check(badBake == null,
            badBake == null ? "the site's ground used its stored bake, or the site has none"
            : $"the site's ground used its stored bake ({badBake})");
        // The timing is compared only for this one site, and only when the data-and-ground timing
        // belongs to the same site, so the two numbers describe the same load.
        if (InfrastructureBuilder.LastSiteId == "pacific-flight"
            && InfrastructureBuilder.LastMs is double ms
            && SiteBootstrap.LastDataAndGround is (string built, double data) && built == InfrastructureBuilder.LastSiteId && data > 0) {
            // For example, 1200 ms of houses against 400 ms of data and ground gives a ratio of
            // 3.00.
            double ratio = ms / data;
            string times = $"\"Building houses and roads\" at Pacific Flight took {ms:0} ms, {ratio:0.00} times the "
                + $"site data and ground steps ({data:0} ms)";
            // Outside IL2CPP Mac players the timing is only logged and never counts as a failed
            // check.
            if (!Il2cppPlayer || Application.platform != RuntimePlatform.OSXPlayer) {
                Debug.Log($"SelfTest: {times}; checked only in IL2CPP Mac players: {InfrastructureBuilder.LastParts}.");
            } else {
                Check(!HousesTooSlow(ms, ratio),
                    $"{times}, at most {2:0.0} times or {HousesFloorMs:0} ms: {InfrastructureBuilder.LastParts}");
            }
        }
    }

    /// <summary>
    /// The mission card holds only the mission: a reported problem must not reach it, and
    /// its bar shows the missions done and the current one.
    /// </summary>
    private void CheckMissionCardOnly() {
        // Both the interface and the controller must exist; otherwise the card check is skipped
        // without a result.
        Hud hud = bootstrap.Interface;
        SiteController controller = bootstrap.Controller; if (hud is null || controller is null) { return; }
        const string probe = "Status check: this problem must not reach the mission card.";
        // A known problem text is posted and the interface is refreshed at once, so the card's
        // texts are read after the problem could have reached them.
        controller.ReportProblem(probe);
        hud.RefreshNowForTest();
        List<string> card = hud.MissionCardTextForTest();
        // Exactly two texts are expected, the first being the heading "Mission"; none may carry
        // the probe or any status-list wording.
        Check(card.Count == 2 && card[0] == "Mission"
            && !card.Any(text => text.Contains(probe) || text.Contains("Status messages") || text.Contains("No messages")),
            $"the mission card holds only the mission, no status line ({card.Count} texts: {string.Join(" | ", card.Take(8))})");
        // The bar check runs only in site mode on a non-touch layout.
        if (InterfaceLayout.Touch || !hud.SiteMode) { return; }
        // r1029's one idea: the card's bar carries the missions done and the current step.
        int step = controller.MissionStep();
        // Both the done count and the current index must equal the controller's mission step, and
        // the total must match the mission texts.
        var (done, now, count) = hud.MissionStepsShownForTest;
        Check(count == GameText.Missions.Length && done == step && now == step,
            $"the mission card's bar shows the missions done and the current one ({done} done, {now} now, of {count}; step {step}; r1029)");
    }

    private void Finish() {
        // The flag makes Finish run once, even if Update and a section both reach it.
        if (finished) { return; }
        finished = true;
        // The world day is closed before the other end checks run.
        WorldDayAtEnd();
        CheckMissionCardOnly();
        // The default run's status lines: status messages never appear.
        List<string> statusMessages = SiteController.StatusMessagesForTest;
        Check(statusMessages.Count == 0,
            $"no status message was posted ({statusMessages.Count}: {string.Join(" | ", statusMessages.Take(8))})");
        // A non-zero count of dropped batches means some surroundings draws lost their mesh during
        // the run.
        Check(Surroundings.DroppedBatches == 0,
            $"every surroundings draw kept its mesh ({Surroundings.DroppedBatches} lost theirs)");
        StallChecks();
        LoadChecks();
        int layoutLoops = LayoutLoopProbe.Count;
        // The last loop is added to the message only when at least one was counted.
        Check(layoutLoops == 0, $"no layout loop in the run ({layoutLoops}{(layoutLoops == 0 ? "" : $"; the last: {LayoutLoopProbe.Last}")})");
        CheckStrippedClasses();
        // Checked only when the host is muted: the listener volume must still equal the held value
        // at the end.
        if (HostAudio.Muted) {
            Check(AudioListener.volume == HostAudio.HeldVolume,
                $"the host stays muted ({HostAudio.Reason}): the listener's volume is "
                + $"{AudioListener.volume:0.##}{(HostAudio.PulledDown > 0 ? $"; a step raised it {HostAudio.PulledDown} time(s) and it went back to 0" : "")}");
        }
        // Captures are reported before the exit path is chosen, so they appear whether or not a
        // thaw follows.
        ReportCaptures();
        // Thawing the animals needs the session: without a connection the round ends at once.
        if (frozeAnimals && AnimalsFrozen && bootstrap.Controller?.Session?.Connected == true) { StartCoroutine(ThawThenQuit()); return; }
        // Without a live session the thaw could not be sent, so the round quits at once.
        Quit();
    }

    private IEnumerator ThawThenQuit() {
        // Checked again because the world may have thawed between Finish and this frame.
        if (frozeAnimals && AnimalsFrozen) {
            bootstrap.Controller.DevAction(new JObject { ["type"] = "debug.animals.freeze", ["frozen"] = false });
            // Waits up to 10 s for the world to drop the flag and for the session to have no
            // pending requests.
            yield return WaitFor(() => !AnimalsFrozen && bootstrap.Controller.Session.Pending.Count == 0, 10f);
            // A world still frozen after the wait only logs a warning; it adds no failure, and the
            // round still quits.
            if (AnimalsFrozen) { Debug.LogWarning("SelfTest: the animals of this world are still frozen. Send {\"type\":\"debug.animals.freeze\",\"frozen\":false}."); }
        }
        Quit();
    }

    private void Quit() {
        // A non-null report is added as a failure before the tally below is read, so that run
        // never exits with 0.
        string impostorRow = VegetationRenderer.ImpostorRowsReport();
        if (impostorRow != null) {
            Check(false, $"the far pictures drew the build's ImpostorShade.json rows (-impostorRow {impostorRow}: a row fit's trial run, never a pass; level-colour-compare.py fit)");
        }
        Debug.Log(failures == 0 ? "SelfTest: all steps passed." : $"SelfTest: {failures} step(s) failed.");
        // Exit code 0 means every check passed and 1 means at least one failed.
        Application.Quit(failures == 0 ? 0 : 1);
    }

    /// <summary>
    /// Null while there is no view, which every reader below must tolerate.
    /// </summary>
    private JObject World => bootstrap.View?.World;

    /// <summary>
    /// A hex is empty only when it has no residents and the controller does not treat it as a post.
    /// </summary>
    private bool Empty(SiteData.Cell cell) =>
        SiteRules.Residents(WorldCells.Hex(World, cell.index)).Count == 0 && !bootstrap.Controller.IsPost(cell.index);

    /// <summary>Whether the hex would accept ground cover.</summary>
    private bool GroundCoverFree(SiteData.Cell cell) {
        // Only the catalog's first ground-cover species is tested; with none in the catalog every
        // hex counts as free.
        var groundCover = bootstrap.Controller.Catalog.Species.FirstOrDefault(e => e.isGroundCover);
        return groundCover == null
            || SiteRules.PlantingBlocker(cell, WorldCells.Hex(World, cell.index), false, groundCover) == null;
    }

    /// <summary>
    /// Reads the confirmed world, not the local view; a resident with no preExisting field counts
    /// as planted in this run.
    /// </summary>
    private bool PlantedConfirmed(SiteData.Cell cell, string species) =>
        SiteRules.Residents(WorldCells.Hex(bootstrap.Controller.ConfirmedWorld, cell.index))
            .Any(p => (string)p["species"] == species && (bool?)p["preExisting"] != true);

    /// <summary>
    /// Same test as PlantedConfirmed, but on the view's world, which can show a planting before it
    /// is confirmed.
    /// </summary>
    private bool Planted(SiteData.Cell cell, string species) =>
        SiteRules.Residents(WorldCells.Hex(World, cell.index))
            .Any(p => (string)p["species"] == species && (bool?)p["preExisting"] != true);

    /// <summary>
    /// Yields an empty set when there is no world or no fence segment array.
    /// </summary>
    private HashSet<string> Segments() =>
        new((World?["fenceSegments"] as JArray)?.Select(s => (string)s) ?? Enumerable.Empty<string>());

    /// <summary>The cells that hold a goat or a cow, whatever their species.</summary>
    private HashSet<string> AnimalCells() => new(
        new[] { "goats", "cows" }
            .SelectMany(field => World?[field] as JArray is { } list
                ? list.OfType<JObject>() : Enumerable.Empty<JObject>())
            .Select(record => (string)record["currentIndex"])
            .Where(id => id != null));

    /// <summary>
    /// Whether the world's animals are currently frozen (the dev action debug.animals.freeze).
    /// </summary>
    private bool AnimalsFrozen => World?["animalsFrozen"] is JObject;

    /// <summary>Put every selection, picked cell and tool back to their defaults between sections.</summary>
    private IEnumerator ResetControls() {
        // The steps run in this order, leaving move, path and follow modes before the selection
        // and tool are reset.
        SiteController controller = bootstrap.Controller;
        controller.CancelMove();
        controller.CancelPath();
        controller.StopFollow();
        if (controller.DecorMode) { controller.SetDecorMode(false); }
        controller.Deselect();
        controller.SelectCell(null);
        controller.SetTool(Tool.Inspect);
        controller.SetShift(false);
        // The jobs the last section left running are stopped, so none of them reaches the next section.
        int stopped = controller.CancelAllJobs();
        if (stopped > 0) { Debug.Log($"SelfTest: the reset stopped {stopped} job(s) that the last section left running."); }
        // Waits up to 10 s for pending requests to drain, then three more frames for the interface
        // to settle.
        yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);
        yield return Frames(3);
    }

    /// <summary>Freeze or thaw the animals and wait until the world states the flag (debug.animals.freeze).</summary>
    private IEnumerator SetAnimalsFrozen(bool frozen, string step) {
        // Nothing is sent when the world already has the wanted state, and frozeAnimals stays
        // unset, so a freeze that was already there is not thawed by Finish.
        if (AnimalsFrozen == frozen) { yield break; }
        // Set before the request so Finish thaws the animals even if the round ends before the
        // thaw below.
        if (frozen) { frozeAnimals = true; }
        bootstrap.Controller.DevAction(new JObject { ["type"] = "debug.animals.freeze", ["frozen"] = frozen });
        yield return WaitFor(() => AnimalsFrozen == frozen && bootstrap.Controller.Session.Pending.Count == 0, 10f);
        // A world that has not changed after the 10 s wait counts as a failed check.
        Check(AnimalsFrozen == frozen, $"{step}: the animals {(frozen ? "are frozen" : "move again")} (debug.animals.freeze)");
    }

    /// <summary>Freeze the herds for the body's span and put them back afterwards.</summary>
    private IEnumerator WithAnimalsFrozen(string step, IEnumerator body) {
        // If the body never returns, the thaw below does not run; the frozeAnimals flag then
        // leaves it to Finish.
        yield return SetAnimalsFrozen(true, step);
        yield return body;
        yield return SetAnimalsFrozen(false, step);
    }

    /// <summary>
    /// Hexes away from every goat and every clickable ambient animal, nearest the site's
    /// centre first and, when apart is set, that far from each other.
    /// </summary>
    private List<SiteData.Cell> EmptyPlantableCells(int count, float apart = 30f) {
        // Goat cells come from the view's goats; a goat without a record adds a null entry that
        // matches no hex.
        var goats = new HashSet<string>(bootstrap.View.Goats.Select(g => (string)g.Item3?["currentIndex"]));
        var ambient = AmbientAnimalSpots();
        // The ambient animals are logged only on the first pick of the run.
        if (!ambientSpotsLogged) {
            ambientSpotsLogged = true;
            Debug.Log($"SelfTest: the bare-hex pick sees {ambient.Count} clickable ambient animal(s) "
                + $"({string.Join(", ", ambient.Select(a => a.Id))}).");
        }
        List<string> besideAnimals = new();
        var picked = new List<SiteData.Cell>();
        // Lazy filter: hexes within 2 units of the centre, under a goat or within
        // AmbientAnimalClear of an ambient animal are rejected, and only hexes the loop below
        // reaches are tested.
        IEnumerable<SiteData.Cell> candidates = bootstrap.Site.cells.Where(c => {
            if (Mathf.Sqrt(c.x * c.x + c.z * c.z) <= 2f || goats.Contains(c.index)) { return false; }
            if (ambient.Any(a => Vector2.Distance(a.Position, new Vector2(c.x, c.z)) < AmbientAnimalClear)) {
                besideAnimals.Add($"{c.index} at ({c.x:0.0}, {c.z:0.0})");
                return false;
            }
            return true;
        });
        // Nearest first by squared distance, which keeps the order of the true distance.
        foreach (SiteData.Cell cell in candidates.OrderBy(c => c.x * c.x + c.z * c.z)) {
            // With apart at 0 or less, hexes may be picked side by side.
            if (apart > 0f && picked.Any(p => Vector2.Distance(new Vector2(p.x, p.z), new Vector2(cell.x, cell.z)) <= apart)) {
                continue;
            }
            // Hexes next to a goat are skipped as well.
            if (cell.neighbors.Any(goats.Contains)) {
                continue;
            }
            picked.Add(cell);
            // Fewer than count hexes come back when the site runs out of candidates.
            if (picked.Count == count) { break; }
        }
        // Because the filter is lazy and the loop can stop early, only hexes the loop reached
        // appear in this list.
        if (besideAnimals.Count > 0) {
            Debug.Log($"SelfTest: the bare-hex pick left out {besideAnimals.Count} hex(es) beside an ambient animal: {string.Join(", ", besideAnimals.Take(8))}.");
        }
        return picked;
    }

    /// <summary>
    /// How far an ambient animal must stand from a hex's centre so the hex's pick resolves
    /// the cell and not the animal: the hex radius plus the click rise.
    /// </summary>
    private float AmbientAnimalClear => GroundBuilder.HexRadius(bootstrap.Site) + ClickRiseRatio;

    /// <summary>Whether an ambient animal is close enough to a hex's centre to steal its pick.</summary>
    private bool NearAmbientAnimal(SiteData.Cell cell) =>
        AmbientAnimalSpots().Any(a => Vector2.Distance(a.Position, new Vector2(cell.x, cell.z)) < AmbientAnimalClear);

    /// <summary>
    /// What the player's own pick finds under a screen point, through the same ray the
    /// controller's hover uses: an ambient animal's id, the animals' ids, or null.
    /// </summary>
    private string AnimalUnderTap(Vector2 screen) {
        // The ray is cast from the same screen point the click would use.
        var controller = bootstrap.Controller;
        FocusTarget hit = controller.HoverRayForTest(bootstrap.CameraController.GetComponent<Camera>().ScreenPointToRay(screen));
        // The test ray is cleared at once so the player's hover ray drives the pick again.
        controller.HoverRayForTest(null);   // back to the player's own pick
        // Several animals in one hit are joined with spaces; any other kind of hit gives null.
        return hit switch { { Kind: "ambient" } => hit.AmbientId, { Kind: "animals" } => string.Join(" ", hit.Animals), _ => null };
    }

    /// <summary>Ground positions (site X/Z) of the ambient animals' transforms that a player could click.</summary>
    private List<(string Id, Vector2 Position)> AmbientAnimalSpots() {
        var spots = new List<(string, Vector2)>();
        SiteAnimals animals = SiteAnimals.Active;
        if (animals == null) { return spots; }
        // The bridge animal and one id per chicken are the ones considered.
        var ids = new List<string> { "bridge" };
        for (int i = 0; i < animals.Chickens.Count; i++) { ids.Add($"chicken:{i}"); }
        foreach (string id in ids) {
            if (!animals.Clickable(id)) { continue; }
            GameObject root = animals.RootOf(id);
            // Animals without a root or with an inactive root are left out, as they cannot take a
            // click.
            if (root == null || !root.activeInHierarchy) { continue; }
            var (x, z) = SiteFrame.FromUnity(root.transform.position);
            spots.Add((id, new Vector2(x, z)));
        }
        return spots;
    }

    private Vector2 ScreenOf(SiteData.Cell cell) {
        // The cell is projected at its ground height, so the point lands on the terrain surface
        // under the camera.
        Vector3 screen = bootstrap.CameraController.GetComponent<Camera>().WorldToScreenPoint(SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z), cell.z));
        return new Vector2(screen.x, screen.y);
    }

    /// <summary>The first visible element of the rendered interface that satisfies the predicate.</summary>
    private VisualElement InterfaceElement(System.Func<VisualElement, bool> match) {
        // Only elements that are displayed and enabled along their whole hierarchy can match.
        VisualElement root = bootstrap.Interface.GetComponent<UIDocument>().rootVisualElement;
        return root.Query<VisualElement>().Where(e => match(e) && e.resolvedStyle.display != DisplayStyle.None && e.enabledInHierarchy).First();
    }

    /// <summary>The element's centre in Unity's screen space (y up), taken through its own panel scale.</summary>
    private Vector2 PanelCenter(VisualElement element) {
        Vector2 local = element.worldBound.center;
        // An element on a panel is converted through that panel's own scale; the fallback uses the
        // interface panel's scale and flips y into Unity's upward screen axis.
        if (element.panel != null) { return PanelToWindow(element.panel, local); }
        float scale = bootstrap.Interface.Panel.scale;
        return new Vector2(local.x * scale, Screen.height - local.y * scale);
    }

    private IEnumerator MoveMouse(Vector2 position) {
        // Two frames let the Input System and the interface register the new position before
        // anything else happens.
        InputSystem.QueueStateEvent(mouse, new MouseState { position = position }); yield return Frames(2);
    }

    private IEnumerator Click(Vector2 position) {
        yield return MoveMouse(position);
        if (heldModifier is { } held) {
            // The modifier goes down a frame ahead of the button.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(held));
            yield return null;
        }
        // The button is held for two frames, then released with three frames of settling, so both
        // press and release are seen.
        InputSystem.QueueStateEvent(mouse, new MouseState { position = position }.WithButton(MouseButton.Left, true)); yield return Frames(2);
        InputSystem.QueueStateEvent(mouse, new MouseState { position = position }); yield return Frames(3);
    }

    /// <summary>
    /// Scroll the element's scrolling ancestors, nearest first, until a click can land on it:
    /// a few steps per list, each moving the element into the part of the list the screen shows.
    /// </summary>
    private IEnumerator ScrollIntoView(VisualElement element) {
        // Lists are walked outward from the element and the walk stops as soon as a click point
        // exists on it.
        for (ScrollView list = element?.GetFirstAncestorOfType<ScrollView>();
             list != null && !InterfaceClick.PointOn(element).HasValue;
             list = list.parent?.GetFirstAncestorOfType<ScrollView>()) {
            // Each list gets at most five attempts, two frames apart.
            for (int i = 0; i < 5 && !InterfaceClick.PointOn(element).HasValue; i++) {
                if (list.panel == null) { yield break; }
                Rect screen = InterfaceClick.ScreenOf(list.panel);
                Rect viewport = list.contentViewport.worldBound;
                // The visible part is the viewport clipped vertically to the screen; a list
                // reaching past the screen's edge counts only up to that edge.
                Rect shown = Rect.MinMaxRect(viewport.xMin, Mathf.Max(viewport.yMin, screen.yMin), viewport.xMax, Mathf.Min(viewport.yMax, screen.yMax));
                // Written as a negation so that a zero, negative or NaN height all stop this list.
                if (!(shown.height > 0f)) { break; }
                Rect bounds = element.worldBound;
                float below = bounds.yMax - shown.yMax;
                float above = bounds.yMin - shown.yMin;
                if (below > 0f) {
                    // The move is capped by the gap above the element: with the element at 150 to
                    // 700 and the visible part at 100 to 520, below is 180, but the list scrolls
                    // 50, which aligns its top.
                    list.scrollOffset += new Vector2(0f, Mathf.Min(below, bounds.yMin - shown.yMin));
                } else if (above < 0f) {
                    list.scrollOffset += new Vector2(0f, above);
                } else {
                    // The element already lies inside the visible part, so the list's own scroll
                    // is used.
                    list.ScrollTo(element);
                }
                yield return Frames(2);
            }
        }
    }

    /// <summary>
    /// Scroll the list until the child lies fully inside its viewport; the move is taken
    /// from screen space back into the list's own pixels.
    /// </summary>
    private static void ScrollFullyTo(ScrollView list, VisualElement child) {
        list.ScrollTo(child);
        VisualElement viewport = list.contentViewport;
        // Density is screen pixels per layout pixel: 600 screen pixels over a 300 pixel layout
        // height gives 2, and a layout height of 0 falls back to 1.
        float density = viewport.layout.height > 0 ? viewport.worldBound.height / viewport.layout.height : 1f;
        if (density <= 0) { return; }
        Rect area = viewport.worldBound;
        Rect bounds = child.worldBound;
        // A child hanging off the bottom moves by the lesser of both overhangs so its top stays in
        // view; one above the area moves up by its overhang.
        float move = bounds.yMax > area.yMax
            ? Mathf.Min(bounds.yMax - area.yMax, bounds.yMin - area.yMin)
            : bounds.yMin < area.yMin ? bounds.yMin - area.yMin : 0f;
        // Dividing by density turns the screen move into scroll offset: a move of 40 at density 2
        // scrolls 20.
        if (move != 0f) { list.scrollOffset += new Vector2(0f, move / density); }
    }

    /// <summary>The modifier the next click's chord holds (none for a click on its own).</summary>
    private EventModifiers HeldModifiers() => heldModifier switch {
        Key.LeftShift or Key.RightShift => EventModifiers.Shift,
        Key.LeftCtrl or Key.RightCtrl => EventModifiers.Control,
        Key.LeftAlt or Key.RightAlt => EventModifiers.Alt,
        Key.LeftMeta or Key.RightMeta => EventModifiers.Command,
        _ => EventModifiers.None
    };

    /// <summary>Check one named close control's X against the sheet's constant.</summary>
    private void CheckCloseXSize(VisualElement element, string what) {
        bool touch = InterfaceLayout.Touch;
        // Sizes come from the current touch layout and the observed touch rule.
        var (xSize, xBox) = Hud.CloseXSize(touch, SizeRules.Now.Touch);
        // Only a RoundButton with the way-x class passes; the disc must match within 0.01, and its
        // box within 0.5 each way.
        bool disc = element is RoundButton round && round.ClassListContains("way-x") && Mathf.Abs(round.Diameter - xSize) <= 0.01f
                    && Mathf.Abs(round.layout.width - xBox) <= 0.5f && Mathf.Abs(round.layout.height - xBox) <= 0.5f;
        Check(disc, $"{what}'s X is {xSize:0.#} across and takes {(touch ? "touches" : "clicks")} across {xBox:0.#} "
            + $"(disc {(element as RoundButton)?.Diameter:0.#}, box {(element as RoundButton)?.layout.width:0.#} by {(element as RoundButton)?.layout.height:0.#})");
    }

    private static IEnumerator Frames(int count = 1) {
        for (int i = 0; i < count; i++) { yield return null; }
    }

    /// <summary>Wait for a condition, or the longest the case allows.</summary>
    private static IEnumerator WaitFor(System.Func<bool> condition, float seconds = 10f) {
        // Real time keeps the limit independent of the game's time scale.
        float until = Time.realtimeSinceStartup + seconds;
        while (!condition() && Time.realtimeSinceStartup < until) { yield return null; }
        // Up to two extra frames are allowed whenever the condition is still false; a condition
        // that is already met returns at once, and a timeout never fails on its own, so callers
        // check the state afterwards.
        for (int i = 0; i < 2 && !condition(); i++) { yield return null; }
    }

    private void BeginLoad() {
        loadScreen = FindFirstObjectByType<LoadingScreen>();
        // The load limit is the longer of the offline start time and the launch watchdog's stuck
        // time.
        loadWait = new LoadWait(Mathf.Max(OfflineStartSeconds, LoadWatchdog.LaunchStuckSeconds()), 300f);
    }
}
}
