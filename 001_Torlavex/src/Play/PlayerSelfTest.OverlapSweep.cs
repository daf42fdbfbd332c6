/*
 * Sweeps the interface through a list of screen sizes and, at each one, lays it out once without
 * and once with a loading line, then checks overlaps, edges, toast placement, the top row and
 * goal-row wrapping. OverlapSweep and OverlapFreePlayTest set the game state, with a selection on
 * and then off, and call OverlapAtSizes. OverlapAtSizes forces each size and layout kind and runs
 * OverlapStates through AtSize. OverlapStates waits for the layout to settle, runs the checks, and
 * stores the steady elements' boxes from the plain pass so the loading-line pass can be compared
 * with them. The counters and the held toast are shared fields that OverlapAtSizes resets or
 * clears around each sweep.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play {
public sealed partial class PlayerSelfTest : MonoBehaviour {
    int steadyCompared;

    (string, bool)? heldToast;

    /// <summary>The overlap checks' tally: states checked and states with overlaps.</summary>
    int overlapChecks, overlapFailures;
    int steadySkipped;

  /// <summary>
  ///   Runs the overlap check at a chosen point when -overlapTest asks for
  ///   it, then once more with the selection in the opposite state.
  /// </summary>
  IEnumerator OverlapSweep(string point) {
    // Does nothing unless the launch flag is present, the point is in OverlapPoints and
    // OverlapPointChosen accepts it.
    if (!LaunchArguments.Has("-overlapTest") || !OverlapPoints.Contains(point) ||
        !OverlapPointChosen(point))
      yield break;
    SiteController controller = bootstrap.Controller;
    yield return OverlapAtSizes(point, "");
    // A dialog or page still open after the first sweep would change what the second pass sees, so
    // that pass is dropped.
    if (bootstrap.Interface.DialogOpen || bootstrap.Interface.PageOpen) yield break;
    // While PendingRaze is set, the selection is not toggled and only the first pass runs.
    if (controller.PendingRaze != null) {
      Debug.Log("SelfTest: overlap check at " + point +
                ": Raze's question stands; the opposite selection is skipped.");
      yield break;
    }
    // The selection is copied before deselecting so that ApplySelection can restore it after the
    // deselected pass.
    List<string> selected = controller.Selection.ToList();
    if (selected.Count > 0) {
      // Touch layouts deselect through TouchDeselect. On desktop no click happens when the
      // verb-deselect element is missing, and the count check below then logs the skip.
      VisualElement deselect = playTouch
          ? InterfaceElementAny(e => e.name == "frame-deselect")
          : InterfaceElement(e => e.ClassListContains("verb-deselect"));
      if (playTouch)
        yield return TouchDeselect("Deselect (overlap check)");
      else if (deselect != null)
        yield return PlayerClick(deselect, "Deselect (overlap check)");
      // The count is read again after the wait of up to 2 s, so a timeout leads to the logged skip
      // rather than a sweep of the wrong state.
      yield return WaitFor(() => controller.Selection.Count == 0, 2f);
      if (controller.Selection.Count == 0)
        yield return OverlapAtSizes(point, "-off");
      else
        Debug.Log($"SelfTest: overlap check at {point}: Deselect left {controller.Selection.Count} hexes selected; the opposite state is skipped.");
      // Restores the saved hexes with Replace so the next point starts from the same selection,
      // and gives the interface four frames to catch up.
      controller.ApplySelection(selected, SiteController.SelectOp.Replace, true);
      yield return Frames(4);
    } else {
      // With nothing selected, the opposite state comes from clicking a hex the tutorial offers.
      // Without a tutorial there is no such hex.
      Tutorial tutorial = controller.Tutorial;
      if (tutorial == null) yield break;
      HashSet<string> selectable =
          TutorialGuide.Selectable(tutorial, controller.World, bootstrap.Site, controller.Catalog);
      // When TutorialGuide returns a set, candidates come from it. When it returns null,
      // LooksLocked chooses instead, and the logged label changes to match.
      string kind = selectable != null ? "gold hex" : "closed yard hex";
      // IsSoldera tutorials take their candidates from the site's ring and the others from its yard.
      IEnumerable<string> ids = tutorial.IsSoldera
          ? tutorial.Site.ring
          : tutorial.Site.yard;
      SiteData.Cell target = ids
          .Where(id => selectable?.Contains(id) ?? tutorial.LooksLocked(id))
          .Select(id => bootstrap.Site.CellsByIndex[id])
          .FirstOrDefault(c => {
            // Only hexes well inside the screen qualify. On 1920×1080, x must fall between 80 and
            // 1840 and y between 200 and 860.
            Vector2 screen = ScreenOf(c);
            return screen.x > 80f && screen.y > 200f &&
                   screen.x < Screen.width - 80 && screen.y < Screen.height - 220;
          });
      if (target == null) {
        Debug.Log("SelfTest: overlap check at " + point + ": no " + kind +
                  " on screen; the opposite state is skipped.");
        yield break;
      }
      // After the selected pass, ClearSelection returns to the empty state this branch started
      // from.
      yield return ClickHex(target, "a " + kind + " (overlap check)");
      yield return OverlapAtSizes(point, "-off");
      controller.ClearSelection();
      yield return Frames(4);
    }
  }

  IEnumerator OverlapAtSizes(string point, string state) {
    Hud hud = bootstrap.Interface;
    // Keeps the toast that is showing, or a pending-actions problem text when none is, so
    // HoldToast can show the same toast at every size and CheckToastClear always has one to
    // measure.
    heldToast = hud.Toast.Visible
        ? (hud.Toast.Text, hud.Toast.ShowsInfo)
        : (GameText.Problem("pending actions"), false);
    if (SurfacesRun) SurfaceSweepStart();
    // On touch, the current kind (Tablet or Phone) is remembered and forced back after each
    // profile and at the end. On desktop the remembered value is null.
    InterfaceLayout.Kind? forced = InterfaceLayout.Touch
        ? (InterfaceLayout.Tablet ? InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone)
        : default(InterfaceLayout.Kind?);
    // The loading-line comparison counters cover one sweep and are read after the loop.
    steadyCompared = steadySkipped = 0;
    CheckOverlapProfiles();
    StallBegin("overlap");
    IEnumerable<(string, string, int, int)> sizes =
        SurfacesRun ? SurfaceSizes : OverlapSizesChosen;
    // Each entry is (name, profile name, width, height), and SizeForFrame filters the entries by
    // name.
    foreach ((string name, string profileName, int width, int height) in
             sizes.Where(s => SizeForFrame(s.Item1))) {
      // The loop count is sampled before each size so the check after it counts only loops raised
      // at that size.
      int loops = LayoutLoopProbe.Count;
      if (profileName != null) {
        // A named profile supplies its own size and scale. The first callback simulates and forces
        // the profile, and the second clears the simulation and forces the remembered kind back.
        InterfaceLayout.Profile profile = InterfaceLayout.Find(profileName).Value;
        yield return AtSize(Mathf.RoundToInt(profile.Width), Mathf.RoundToInt(profile.Height),
                            profile.Scale,
                            () => OverlapStates(point, state, name),
                            () => {
                              InterfaceLayout.Simulate(profile);
                              InterfaceLayout.Force(profile.Layout);
                            },
                            () => {
                              InterfaceLayout.Simulate(null);
                              InterfaceLayout.Force(forced);
                            });
      } else {
        // Sizes without a profile run at scale 1. A surfaces run lets ChooseFor pick the kind from
        // the width and height, and otherwise Desktop is forced.
        InterfaceLayout.Simulate(null);
        InterfaceLayout.Force(SurfacesRun
            ? InterfaceLayout.ChooseFor(width, height, float.PositiveInfinity, false, null)
            : InterfaceLayout.Kind.Desktop);
        yield return Frames(6);
        yield return AtSize(width, height, 1f, () => OverlapStates(point, state, name));
      }
      // The message adds the number of new loops and the last one only when the count grew.
      Check(LayoutLoopProbe.Count == loops,
            "no layout loop at " + point + state + ", " + name +
            (LayoutLoopProbe.Count == loops
                 ? ""
                 : $": {LayoutLoopProbe.Count - loops}, {LayoutLoopProbe.Last}"));
    }
    // When some sizes were skipped because the coach text changed, at least one size must still
    // have been compared. With no skips, this check is not made.
    if (steadySkipped > 0)
      Check(steadyCompared > 0,
            $"the loading line's steadiness is compared at {point}{state} ({steadyCompared} sizes compared, {steadySkipped} skipped)");
    StallEnd("overlap");
    // Undoes every override made during the sweep and drops the held toast, then refreshes and
    // waits eight frames so later steps see the normal interface.
    InterfaceLayout.Simulate(null);
    InterfaceLayout.Force(forced);
    Hud.PackDetailForTest = null;
    hud.Toast.Hide();
    heldToast = null;
    hud.ForceRefresh();
    yield return Frames(8);
  }

  /// <summary>
  /// Shows the held toast again before each state so it is visible when boxes are read: info toasts
  /// for 4 s, others for 3 s.
  /// </summary>
  void HoldToast() {
    if (!heldToast.HasValue) return;
    (string text, bool info) = heldToast.Value;
    if (info) {
      bootstrap.Interface.Toast.ShowInfo(text, 4f, null);
      return;
    }
    bootstrap.Interface.Toast.Show(text, 3f, null);
  }

  /// <summary>
  /// Maps each steady element that is found, visible and wider than 1 px to its world box. Missing
  /// or collapsed elements stay out of the map, and CheckSteady reports that as went or came.
  /// </summary>
  Dictionary<string, Rect> SteadyBoxes() {
    Dictionary<string, Rect> boxes = new Dictionary<string, Rect>();
    foreach (string name in SteadyElements) {
      VisualElement element = InterfaceElementAny(e => e.name == name);
      if (element != null && Visible(element) && element.worldBound.width > 1f)
        boxes[name] = element.worldBound;
    }
    return boxes;
  }

  /// <summary>
  /// Lists the steady elements whose resolved scale differs from 1 on either axis by more than
  /// DecorFarMostChanged, as name and y scale, or returns null when none do.
  /// </summary>
  string SteadyScaled() {
    List<string> scaled = new List<string>();
    foreach (string name in SteadyElements) {
      VisualElement element = InterfaceElementAny(e => e.name == name);
      if (element == null || !Visible(element) || element.worldBound.width <= 1f) continue;
      Vector3 scale = element.resolvedStyle.scale.value;
      if (Mathf.Abs(scale.x - 1f) > DecorFarMostChanged ||
          Mathf.Abs(scale.y - 1f) > DecorFarMostChanged)
        scaled.Add($"{name} {scale.y:0.###}");
    }
    return scaled.Count != 0 ? string.Join(", ", scaled) : null;
  }

  /// <summary>
  /// Returns at once when nothing is scaled. Otherwise it waits until everything is unscaled, or
  /// until both 1 s of real time and three frames have passed, then fails if anything is still
  /// scaled.
  /// </summary>
  IEnumerator SteadyUnfolded(string where) {
    string scaled = SteadyScaled();
    if (scaled == null) yield break;
    float until = Time.realtimeSinceStartup + 1f;
    int frames = 0;
    while (SteadyScaled() != null &&
           (Time.realtimeSinceStartup < until || frames < 3)) {
      frames++;
      yield return null;
    }
    string still = SteadyScaled();
    Check(still == null,
          $"the steady elements unfold within 1 s before their boxes are read ({where}: {frames} frames from {scaled}{(still == null ? "" : ", still " + still)})");
  }

  /// <summary>
  /// Polls each frame for up to 2 s until three frames in a row show the same tool boxes with no
  /// tool moving.
  /// </summary>
  IEnumerator ToolsStill(string where) {
    // The verbs' tool buttons on show, their boxes, and whether one is still scaling.
    List<VisualElement> ToolElements() => System.Enum.GetValues(typeof(Verb)).Cast<Verb>().Select(ToolButton)
      .Where(e => e != null && Visible(e)).Distinct().ToList();
    string ToolBox(VisualElement e) => e.name + " " + e.worldBound;
    bool ToolMoving(VisualElement e) => Mathf.Abs(e.resolvedStyle.scale.value.x - 1f) > DecorFarMostChanged
      || Mathf.Abs(e.resolvedStyle.scale.value.y - 1f) > DecorFarMostChanged;
    float until = Time.realtimeSinceStartup + 2f;
    List<string> last = ToolElements().Select(ToolBox).ToList();
    int still = 0;
    while (still < 3 && Time.realtimeSinceStartup < until) {
      yield return null;
      List<VisualElement> tools = ToolElements();
      List<string> boxes = tools.Select(ToolBox).ToList();
      // Any change resets the run: boxes that match on two frames and then differ give counts of
      // 1, 2, 0.
      still = boxes.SequenceEqual(last) && !tools.Any(ToolMoving) ? still + 1 : 0;
      last = boxes;
    }
    Check(still >= 3, "the tools stand still within 2 s before their boxes are read (" + where + ")");
  }

  /// <summary>
  /// Runs every check twice at the current size, first with no loading line and then with
  /// OverlapLoadingLine as the pack detail.
  /// </summary>
  IEnumerator OverlapStates(string point, string state, string size) {
    Hud hud = bootstrap.Interface;
    if (SurfacesRun) yield return SurfaceSizeStart(point + state, size);
    Dictionary<string, Rect> before = null;
    string coachBefore = null;
    // The order matters, because the plain pass stores the steady boxes and coach text that the
    // loading pass compares against.
    foreach (bool loading in new[] { false, true }) {
      Hud.PackDetailForTest = loading ? OverlapLoadingLine : null;
      HoldToast();
      // Two refreshes with frames between them let the layout settle after the detail and toast
      // change.
      hud.ForceRefresh();
      yield return Frames(6);
      hud.ForceRefresh();
      yield return Frames(4);
      string where = point + state + ", " + size + (loading ? ", loading line" : "");
      yield return SteadyUnfolded(where);
      yield return ToolsStill(where);
      // Each state counts once in overlapChecks, and once in overlapFailures when any problem is
      // found.
      List<InterfaceOverlap.Problem> problems = InterfaceOverlap.Find(hud.InterfaceRoot);
      overlapChecks++;
      if (problems.Count > 0) overlapFailures++;
      OverlayStack stack = hud.StackForTest;
      if (stack != null)
        Debug.Log("SelfTest: overlay stack at " + where + ": " + stack.Describe());
      // Surfaces runs report overlaps per pair, leaving out pairs where either element is inside a
      // light-dismiss surface. Other runs use one Check that lists at most 12 problems.
      if (SurfacesRun) {
        foreach (InterfaceOverlap.Problem problem in problems.Where(
                     p => !InsideLightDismiss(p.A.Element) && !InsideLightDismiss(p.B.Element)))
          SurfaceViolation("words|" + SurfaceName(problem.A.Element) + "|" +
                               SurfaceName(problem.B.Element) + "|" + point + state + "|" + size,
                           problem.ToString());
        yield return SurfaceChecks(point + state, size, loading);
      } else {
        Check(problems.Count == 0,
              "overlap at " + where + ": " +
              (problems.Count == 0
                   ? $"none ({InterfaceOverlap.Items(hud.InterfaceRoot).Count} elements)"
                   : $"{problems.Count} — " + string.Join(" | ", problems.Take(12))));
        CheckEdges(where);
        yield return CheckPageArrowTaps(where);
      }
      CheckToastClear(where);
      // The tutorial step and coach line together decide whether the two passes can be compared.
      string coach = $"{hud.TutorialNow?.Step} {hud.CoachLine}";
      if (!loading) {
        before = SteadyBoxes();
        coachBefore = coach;
      } else if (coach != coachBefore) {
        steadySkipped++;
        Debug.Log("SelfTest: Aunty's card changed its words between the two states at " + where +
                  " (step and line \"" + coachBefore + "\" → \"" + coach +
                  "\"); the loading line's steadiness is not compared there.");
      } else {
        steadyCompared++;
        CheckSteady(before, SteadyBoxes(), where);
      }
      CheckTopRow(where, loading);
      CheckGoalRows(where);
      // The saved name drops the "tutorial-" prefix and marks the plain pass with "-noline".
      SaveSized("overlap-" + point.Replace("tutorial-", "") + state + "-" + size +
                (loading ? "" : "-noline"));
    }
    Hud.PackDetailForTest = null;
  }

  /// <summary>
  /// Runs only on desktop. It intersects the toast's box with each side column's box and skips
  /// columns that are missing or have no box.
  /// </summary>
  void CheckToastClear(string where) {
    if (InterfaceLayout.Touch) return;
    Rect? toastBox = OverlayStack.BoxOf(bootstrap.Interface.Toast.Element);
    if (!toastBox.HasValue) return;
    Rect toast = toastBox.Value;
    List<string> covered = new List<string>();
    foreach (string name in new[] { "context-column", "inspector-column" }) {
      VisualElement column = InterfaceElementAny(e => e.ClassListContains(name));
      if (column == null || !(OverlayStack.BoxOf(column) is Rect box)) continue;
      // Boxes that do not overlap give a negative width: a toast at x 600–900 against a column at
      // 0–320 gives a width of −280, which never counts.
      Rect shared = Rect.MinMaxRect(Mathf.Max(box.xMin, toast.xMin), Mathf.Max(box.yMin, toast.yMin),
                                    Mathf.Min(box.xMax, toast.xMax), Mathf.Min(box.yMax, toast.yMax));
      if (shared.width > ClickRiseRatio && shared.height > ClickRiseRatio)
        covered.Add($"{name} {box}");
    }
    Check(covered.Count == 0,
          $"the toast stands clear of the side columns at {where}: toast {toast}{(covered.Count == 0 ? "" : " covers " + string.Join(", ", covered))}");
  }

  /// <summary>
  /// Compares the boxes by name with a 1 px tolerance on left, top, width and height. A top moving
  /// from 40 to 41.5 fails, while 40 to 40.8 passes.
  /// </summary>
  void CheckSteady(Dictionary<string, Rect> before, Dictionary<string, Rect> after, string where) {
    List<string> moved = new List<string>();
    foreach ((string name, Rect was) in before) {
      if (!after.TryGetValue(name, out Rect now))
        moved.Add(name + " went");
      else if (Mathf.Abs(now.xMin - was.xMin) > 1f || Mathf.Abs(now.yMin - was.yMin) > 1f ||
               Mathf.Abs(now.width - was.width) > 1f || Mathf.Abs(now.height - was.height) > 1f)
        moved.Add($"{name} {was} to {now}");
    }
    foreach (string name in after.Keys)
      if (!before.ContainsKey(name)) moved.Add(name + " came");
    Check(moved.Count == 0,
          "the loading line moves nothing at " + where +
          (moved.Count == 0 ? $" ({before.Count} elements)" : ": " + string.Join(" | ", moved)));
  }

  void CheckTopRow(string where, bool loading) {
    // Only touch layouts are checked, anchored on the pill under Frame5 and on the globe
    // otherwise, and only when the anchor is visible.
    string anchor = Hud.Frame5 ? "frame-pill" : "frame-globe";
    if (!InterfaceLayout.Touch) return;
    VisualElement globe = InterfaceElementAny(e => e.name == anchor);
    if (globe == null || !Visible(globe)) return;
    Rect globeBox = globe.worldBound;
    // Where the line must sit depends on the frame: hidden with the top bar, matching the strip's
    // top and height, or matching the anchor's top and height and starting at its right edge, each
    // within 1 px.
    if (loading) {
      VisualElement detail = InterfaceElementAny(e => e.name == "pack-detail");
      if (detail != null && Visible(detail)) {
        Rect line = detail.worldBound;
        if (Hud.Frame5 && TouchHidden.TopBar) {
          Check(detail.resolvedStyle.visibility == Visibility.Hidden,
                $"the loading line is hidden with the top bar at {where} ({line})");
        } else if (Hud.Frame5) {
          Rect strip = bootstrap.Interface.Frame5StripForTest.worldBound;
          Check(Mathf.Abs(line.yMin - strip.yMin) <= 1f && Mathf.Abs(line.height - strip.height) <= 1f,
                $"the loading line stands in the strip at {where} (line {line}, strip {strip})");
        } else {
          Check(Mathf.Abs(line.yMin - globeBox.yMin) <= 1f &&
                    Mathf.Abs(line.height - globeBox.height) <= 1f &&
                    line.xMin >= globeBox.xMax - 1f,
                $"the loading line stands in the top row beside Globe at {where} (line {line}, Globe {globeBox})");
        }
        // Every visible status-line label must fall within the line's vertical band, to within 1
        // px.
        List<Rect> words = detail.Query<Label>(null, "status-line").ToList()
                                 .Where(Visible).Select(w => w.worldBound).ToList();
        Check(words.All(w => w.yMin >= line.yMin - 1f && w.yMax <= line.yMax + 1f),
              $"the loading line's words stay inside its band at {where} (band {line}; words {string.Join(", ", words)})");
      }
    }
    // In a tutorial, the coach chip must show in both passes. The Restart check runs only in the
    // plain pass.
    if (bootstrap.Interface.TutorialNow == null) return;
    VisualElement chip = InterfaceElementAny(e => e.name == "frame-coach");
    Check(chip != null && Visible(chip) && chip.resolvedStyle.visibility == Visibility.Visible,
          "Aunty's chip shows at " + where + (chip == null ? "" : $" ({chip.worldBound})"));
    if (loading) return;
    VisualElement restart = InterfaceElementAny(e => e.name == "frame-coach-restart");
    Check(restart == null || !Visible(restart),
          "Restart stays off the frame in a tutorial world, at " + where + ": it is a row of the Menu");
  }

  void CheckGoalRows(string where) {
    // Picks the rows that match the layout: rows with fr-goal-row on touch, and rows without it on
    // desktop.
    List<VisualElement> rows = InterfaceElements(e => e.ClassListContains("goal-row") &&
        e.ClassListContains("fr-goal-row") == InterfaceLayout.Touch);
    if (rows.Count == 0) return;
    // Counts with empty text are dropped, so a row without a count leaves fewer rights than rows
    // and fails the alignment check.
    List<Label> counts = rows.Select(r => r.Q<Label>(null, "goal-row-count"))
                             .Where(c => c != null && !string.IsNullOrEmpty(c.text)).ToList();
    List<float> rights = counts.Select(c => c.worldBound.xMax).ToList();
    // Right edges must agree to within 1 px: 812, 812.6 and 811.9 pass, while 812 and 814 fail.
    Check(rights.Count == rows.Count && rights.Max() - rights.Min() <= 1f,
          "the goal rows' counts are right-aligned in one column at " + where + " (" +
          string.Join(", ", rights.Select(x => x.ToString("0"))) + ")");
    List<string> wrapped = new List<string>();
    foreach (Label count in counts) {
      float fontSize = count.resolvedStyle.fontSize;
      // A label taller than 1.8 times its font size is treated as wrapped. At 16 pt, any height
      // above 28.8 counts.
      if (count.worldBound.height > fontSize * 1.8f)
        wrapped.Add($"count '{count.text}' wraps ({count.worldBound.height:0} pt)");
    }
    VisualElement card = InterfaceElementAny(
        e => e.name == (InterfaceLayout.Touch ? "frame-coach" : "coach-card"));
    float cardWidth = card != null && Visible(card) ? card.worldBound.width : 0f;
    // Row text is checked only when the coach card is visible and at least 400 wide.
    if (cardWidth >= 400f) {
      foreach (VisualElement row in rows) {
        Label text = row.Q<Label>(null, "goal-row-text");
        if (text != null && text.worldBound.height > text.resolvedStyle.fontSize * 1.8f)
          wrapped.Add($"'{text.text}' takes {text.worldBound.height:0} pt in a {cardWidth:0} pt box");
      }
    }
    Check(wrapped.Count == 0,
          "the goal rows take one line each at " + where +
          (wrapped.Count == 0 ? "" : ": " + string.Join(" | ", wrapped)));
  }

  /// <summary>
  /// Sweeps a non-tutorial site with nothing selected, then with the LayoutCell hex selected, and
  /// skips the second sweep when the click did not select it.
  /// </summary>
  IEnumerator OverlapFreePlayTest() {
    SiteController controller = bootstrap.Controller;
    Check(controller.Tutorial == null,
          "the free-play overlap check runs on a site that is not a tutorial (" + bootstrap.siteId + ")");
    if (controller.Tutorial != null) yield break;
    controller.ClearSelection();
    yield return Frames(6);
    yield return OverlapAtSizes("freeplay", "");
    SiteData.Cell cell = bootstrap.Site.CellsByIndex[LayoutCell()];
    yield return ClickHex(cell, "a hex with plants (free-play overlap check)");
    if (controller.Selection.Contains(cell.index))
      yield return OverlapAtSizes("freeplay", "-selected");
    controller.ClearSelection();
    Check(overlapChecks > 0, $"the free-play overlap check ran ({overlapChecks} states)");
    // Unlike the per-size check, this counts layout loops from the start of the run.
    Check(LayoutLoopProbe.Count == 0,
          $"no layout loop in the free-play overlap check ({LayoutLoopProbe.Count}{(LayoutLoopProbe.Count == 0 ? "" : "; the last: " + LayoutLoopProbe.Last)})");
    Debug.Log($"SelfTest: free-play overlap check: {overlapChecks} states checked, {overlapFailures} with overlaps.");
  }

  /// <summary>
  /// Gives the final tally when the launch flag is set and fails if no state was checked.
  /// </summary>
  void OverlapSummary() {
    if (!LaunchArguments.Has("-overlapTest")) return;
    Check(overlapChecks > 0, $"the overlap check ran ({overlapChecks} states)");
    Debug.Log($"SelfTest: overlap check: {overlapChecks} states checked, {overlapFailures} with overlaps.");
  }

  /// <summary>
  /// True only when the element and every ancestor are displayed, not hidden and at least 0.02
  /// opaque, and the element's box is over half a pixel each way, on a panel and overlapping the
  /// panel's root.
  /// </summary>
  static bool Drawn(VisualElement element) {
    for (VisualElement e = element; e != null; e = e.parent) {
      if (e.resolvedStyle.display == DisplayStyle.None ||
          e.resolvedStyle.visibility == Visibility.Hidden ||
          e.resolvedStyle.opacity < 0.02f)
        return false;
    }
    Rect box = element.worldBound;
    return box.width > 0.5f && box.height > 0.5f && element.panel != null &&
           element.panel.visualTree.worldBound.Overlaps(box);
  }
}
}
