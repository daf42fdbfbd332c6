/*
 * Drives the developer panel through a scripted sequence and checks each visible result. It opens
 * the Dev panel and compares its top-level entries with an expected list built from what this site
 * and build offer. It then opens the Plants, Interface and Reset pull-outs in turn to inspect
 * their contents, and opens many pull-outs at once to test their layout. Each step sets hud flags,
 * calls ForceRefresh, then yields frames or real-time seconds before reading the UI, so the checks
 * see resolved layout and styles. The debug preference ends as it was saved, and the Dev panel is
 * left open.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
  public sealed partial class PlayerSelfTest : MonoBehaviour
  {
    private IEnumerator DevGroupsTest()
    {
      var hud = bootstrap.Interface;
      Button TreeStepButton(string action) => hud.InterfaceRoot.Q<Button>(className: "plants-tree-" + action);
      var controller = bootstrap.Controller;
      var panelElement = hud.DevPanelElement;
      // Computed once and used only in the all-pull-outs step, to decide whether the Animals
      // pull-out is opened there.
      var hasGoats = PestKind.ForSite(controller.Site).Contains(PestKind.Goats);

      // Open, refresh, then wait five frames so the entries are laid out before their order is
      // read.
      hud.DevPanelOpen = true;
      hud.ForceRefresh();
      yield return Frames(5);

      var order = ReadDevPanelTopLevelOrder(hud);

      // Entries every build shows, in display order; optional lab entries are inserted by index
      // below and groups are appended, so insertion positions must follow the real panel order.
      var expected = new List<string>
      {
        "Save / Load datafiles…",
          "Grow selected · next stage",
          "Grow all · next stage",
          "Add seeds",
          "Highlight animals",
          "▶ Graphics",
          "▶ Interface",
          "▶ Gameplay"
      };
      // Test maps must not show as top-level entries.
      foreach (var name in new[] { "Graphics test map", "Backyard painting", "Pacific Flight sunset" })
        Check(!order.Contains(name), $"the Dev panel's list has no \"{name}\" (Dev › Graphics › Test maps… holds the test maps)");
      var creatorButton = hud.DevPanelScroll.Q<Button>("dev-character-creator");
      // A creator button that exists must also be displayed, and it always takes index 1, right
      // after Save / Load.
      if (creatorButton != null)
      {
        Check(Displayed(creatorButton),
              "the Dev panel shows Character creator (the 3D client hosts the creator)");
        expected.Insert(1, "Character creator");
      }
      var characterLabButton = hud.DevPanelScroll.Q<Button>("dev-character-lab");
      if (characterLabButton != null && Displayed(characterLabButton))
      {
        // Character Lab follows Character creator when that button exists, otherwise it takes
        // index 1.
        expected.Insert(creatorButton != null ? 2 : 1, "Character Lab");
      }
      var dogLabButton = hud.DevPanelScroll.Q<Button>("dev-dog-lab");
      // The index counts the lab entries before Dog Lab: with the creator present and Character
      // Lab displayed, 1 + 1 + 1 = 3.
      if (dogLabButton != null && Displayed(dogLabButton))
        expected.Insert(1 + (creatorButton != null ? 1 : 0) + (characterLabButton != null && Displayed(characterLabButton) ? 1 : 0), "Dog Lab");
      // Animals appears for any pest kind on the site, not only goats.
      if (PestKind.ForSite(controller.Site).Count > 0)
        expected.Add("▶ Animals");
      expected.Add("▶ Plants");
      expected.Add("▶ Sounds");
      if (MusicPlayer.Available) expected.Add("▶ Music");
      expected.AddRange(new[] { "▶ Player", "▶ Reset" });

      CheckDevPanelTopLevelOrder(hud, expected, "the Dev panel lists the single actions, Highlight animals, then the groups");
      Check(hud.InterfaceRoot.Q(className: "controls-switch") == null,
            "no Controls switch in the Dev panel or the Dev bar (the classic controls are gone)");

      // Group entries are recognised by the "▶ " prefix; hidden buttons are skipped so they cannot
      // fail the tooltip check.
      var top = hud.DevPanelScroll.Query<Button>()
          .Where(b => b.text.StartsWith("▶ ") && Displayed(b))
          .ToList();
      Check(top.All(b => !string.IsNullOrEmpty(b.tooltip)),
            $"every group entry has a tooltip ({string.Join(", ", top.Where(b => string.IsNullOrEmpty(b.tooltip)).Select(b => b.text))})");
      // The tooltip is read from the label's parent, the element that carries it.
      var highlight = hud.DevPanelScroll.Query<Label>()
          .Where(l => l.text == "Highlight animals")
          .First()?.parent;
      Check(!string.IsNullOrEmpty(highlight?.tooltip),
            "Highlight animals has a tooltip");
      // With no selection, the tree buttons should show their disabled state.
      controller.ClearSelection();
      yield return OpenProgressionPullOut(hud, "plants", "▶ Plants");

      hud.ForceRefresh();
      yield return Frames(4);

      // TreeStepButton maps each action to its button; a missing button is null and fails the
      // check. An opacity under 0.6 counts as dimmed.
      var byAction = new[] { "kill", "fell", "decay" }.Select(TreeStepButton).ToList();
      Check(byAction.All(b => b != null && !b.enabledSelf && b.resolvedStyle.opacity < 0.6f
                              && b.tooltip == "Select one tree: click it in the field or pick its row in the hex panel"),
            $"Plants › Trees with nothing selected: every button is off, dimmed and says what it needs ({string.Join(" | ", byAction.Select(b => $"{b?.text} {(b?.enabledSelf == true ? "on" : "off")} {b?.resolvedStyle.opacity:0.00} “{b?.tooltip}”"))})");

      // Plants is closed before the Interface pull-out is opened.
      hud.PlantsPanelOpen = false;
      yield return Frames(4);

      // The Dev bar toggle is found by its "interface-toggle" class; its text turns from ▶ to ▼
      // when the pull-out opens.
      var devBar = Find(e => e is Button && e.ClassListContains("interface-toggle")) as Button;
      yield return Activate(devBar, "▶ Interface");
      hud.ForceRefresh();
      // The wait is in real seconds, so it runs the same even if Time.timeScale is changed.
      yield return new WaitForSecondsRealtime(CloseLookDown);

      var interfacePanel = hud.PullOutForTest("interface").Item1;

      Check(hud.InterfacePanelOpen && devBar?.text == "▼ Interface",
            $"the Interface pull-out opens ({devBar?.text})");

      // The left edge may sit up to one unit inside the Dev panel's right edge. The bottom-right
      // corner is pulled in by one unit before the containment test so edge rounding does not fail
      // it.
      Check(interfacePanel.worldBound.xMin >= panelElement.worldBound.xMax - 1f
              && hud.InterfaceRoot.worldBound.Contains(interfacePanel.worldBound.max - Vector2.one),
            $"it sits beside the Dev panel, on the screen ({interfacePanel.worldBound})");
      var names = interfacePanel.Query<Label>(className: "pull-out-heading").ToList()
                     .Select(l => l.text).ToList();
      // SequenceEqual also checks the order of the headings, not only that they are present.
      Check(names.SequenceEqual(new[]
        { "Buttons", "Menus", "Debug info", "Actions", "Controls", "Typeface", "Loading screen", "Panels", "Pouch" }),
            $"it has the headings Buttons, Menus, Debug info, Actions, Controls, Typeface, Loading screen, Panels and Pouch ({string.Join(", ", names)})");
      Check(interfacePanel.Query<Button>().ToList()
               .Count(b => b.name.StartsWith("palette-")) == 0,
            "it has no palette buttons: they are in Settings › Colors");
      var spritify = interfacePanel.Q<DropdownField>("ui-typeface");
      Check(spritify != null && spritify.choices.Count == UiFonts.Typefaces.Length
              && spritify.value == UiFonts.Name(UiFonts.Typeface),
            $"Typeface offers {UiFonts.Typefaces.Length} typefaces and shows the one in use ({spritify?.value ?? "missing"})");
      // The pouch counts as full with more than five entries; a missing seed bank or pouch counts
      // as zero. The expected toggle label is derived from that flag.
      var pouchHas = ((controller.SeedBank?["pouch"] as JArray)?.Count ?? 0) > 5;
      var resetPouch = interfacePanel.Q<Button>(className: "pouch-toggle");
      Check(interfacePanel.Q<Button>(className: "reset-panel-sizes") != null
              && resetPouch?.text == Hud.PouchToggleLabel(pouchHas),
            $"it holds Reset panel sizes and the pouch toggle, labelled by what it does ({resetPouch?.text})");
      Check(interfacePanel.Q<Toggle>("action-speed-x10") == null,
            "Interface no longer holds Action speed ×10: it is in Gameplay");
      CheckInside(interfacePanel, "Interface");

      // Any of these switches that is found is named in the message.
      var engineering = new[] { "selection-counts-at-once", "selection-outline-at-once",
                                "action-previews-at-once" }
          .Where(name => interfacePanel.Q<Toggle>(name) != null)
          .ToList();
      Check(engineering.Count == 0,
            $"Interface holds no engineering switch ({string.Join(", ", engineering)})");

      var debugToggle = interfacePanel.Q<Toggle>("show-extra-debug-info");
      // The saved preference is read before clicking, so both clicks can be checked against it and
      // the preference ends as it began.
      var debugSaved = Torlavex.Presentation.DebugInfo.Preference;
      Check(debugToggle != null && debugToggle.value == debugSaved,
            $"the Debug info heading holds Show Extra Debug Info, set as saved ({debugToggle?.value}, saved {debugSaved})");
      if (debugToggle != null)
      {
        Submit(debugToggle);
        yield return Frames(3);
        Check(Torlavex.Presentation.DebugInfo.Preference == !debugSaved && debugToggle.value == !debugSaved,
              $"a click on Show Extra Debug Info switches it ({debugSaved} → {Torlavex.Presentation.DebugInfo.Preference})");
        // The second click runs even if the first check failed, restoring the preference.
        Submit(debugToggle);
        yield return Frames(3);
        Check(Torlavex.Presentation.DebugInfo.Preference == debugSaved, "a second click puts it back");
      }
      Check(interfacePanel.Q("old-flight-controls") == null,
            "Interface no longer holds Old flight controls (r1493)");

      var camCtrl = bootstrap.CameraController;
      var touchLayout = bootstrap.Controller.TouchLayout;
      // This check runs only when the launch arguments do not set -flightControls. Free flight
      // must be on exactly when the touch layout is off.
      if (LaunchArguments.Value("-flightControls") == null)
        Check(!FlightControls.Old && camCtrl.FreeFlight() == !touchLayout,
              $"the camera has the flight controls on the desktop layout only (old {FlightControls.Old}, flight controls on {camCtrl.FreeFlight()}, touch layout {touchLayout})");

      yield return Snapshot("dev-groups-interface");

      {
        // Opened through the Dev bar button, like the Interface pull-out.
        var devBarReset = Find(e => e is Button && e.ClassListContains("reset-toggle")) as Button;
        yield return Activate(devBarReset, "▶ Reset");
        hud.ForceRefresh();
        yield return new WaitForSecondsRealtime(CloseLookDown);

        var resetContent = hud.PullOutForTest("reset").Item1;
        Check(hud.ResetPanelOpen && devBarReset?.text == "▼ Reset",
              $"the Reset pull-out opens ({devBarReset?.text})");
        // A null Capabilities object or a missing key makes the nullable cast null, which counts
        // as no debug resets.
        bool debugResets = ((bool?)controller.Capabilities?["debugResets"] == true);
        // The close button is left out; the other displayed buttons' texts are kept in display
        // order.
        var resetButtons = resetContent.Query<Button>()
            .Where(b => Displayed(b) && !b.ClassListContains("close-x")).ToList()
            .Select(b => b.text).ToList();
        var expectedResets = new List<string>
        {
          "Clear all plants…", "Clear all fences…", "Reset map to default…",
        };
        // Both debug entries sit between Reset map to default… and Reset new-player state….
        if (debugResets)
          expectedResets.AddRange(new[] { "Clear stored seeds…", "Clear graph history…" });
        expectedResets.Add("Reset new-player state…");
        Check(resetButtons.SequenceEqual(expectedResets),
              $"it holds the clear and reset actions ({string.Join(" | ", resetButtons)})");
        CheckInside(resetContent, "Reset");

        // This only opens the confirmation; CloseDialogsForTest dismisses it without confirming.
        yield return Activate(resetContent.Q<Button>(className: "clear-fences"), "Clear all fences…");
        yield return Frames(5);
        Check(Find(e => e is Label l && l.text == "Clear fences?") != null,
              "Clear all fences… asks first");
        hud.CloseDialogsForTest();
        yield return Frames(3);
        yield return Snapshot("dev-groups-reset");

        hud.SoundsPanelOpen = true;
        hud.ForceRefresh();
        yield return new WaitForSecondsRealtime(0.6f);
        var soundNames = InterfaceElements(e => e.ClassListContains("sound-name")).OfType<Label>().ToList();
        // Only overflow reports whose text matches a sound row name count. With no rows, the check
        // fails rather than passing on an empty list.
        var cut = InterfaceOverflow.Find(hud.InterfaceRoot)
                            .Where(p => soundNames.Any(n => p.Text == n.text))
                            .Select(p => p.ToString()).ToList();
        Check(soundNames.Count > 0 && cut.Count == 0,
              $"every row name on the Sounds tab shows whole ({soundNames.Count} rows: {string.Join(", ", soundNames.Select(n => n.text))}; cut: {string.Join("; ", cut)})");
        yield return Snapshot("sounds-panel");
        hud.SoundsPanelOpen = false;
        hud.ForceRefresh();
        yield return Frames(3);

        // Many pull-outs are opened together, with Reset set last, to test placement under
        // crowding.
        hud.GraphicsPanelOpen = true;
        hud.InterfacePanelOpen = true;
        if (hasGoats) hud.AnimalsPanelOpen = true;
        hud.SoundsPanelOpen = true;
        if (MusicPlayer.Available) hud.MusicPanelOpen = true;
        hud.ResetPanelOpen = true;
        hud.ForceRefresh();
        yield return new WaitForSecondsRealtime(CloseLookDown);

        // Each pair is compared once (i < j); five open pull-outs give ten comparisons.
        // Rect.Overlaps uses strict comparisons, so edges that only touch do not count.
        var openBounds = hud.OpenPullOutBoundsForTest;
        var overlaps = 0;
        for (int i = 0; i < openBounds.Count; i++)
          for (int j = i + 1; j < openBounds.Count; j++)
            if (openBounds[i].Overlaps(openBounds[j])) overlaps++;
        // Bounds are compared with the screen size in pixels; any edge past the screen counts the
        // pull-out as stray.
        var stray = openBounds.Count(r => r.xMin < 0f || r.xMax > Screen.width
                                          || r.yMin < 0f || r.yMax > Screen.height);
        // ResetPanelOpen confirms that the last pull-out opened stays open.
        Check(hud.ResetPanelOpen && overlaps == 0 && stray == 0,
              $"with every pull-out opened, the last stays open, none covers another and all are on the screen ({openBounds.Count} open: {string.Join(", ", openBounds)})");
        yield return Snapshot("dev-groups-all");

        hud.DevPanelOpen = false;
        yield return Frames(3);
        // This includes Player, Gameplay and Plants, which this step did not open, so every
        // pull-out flag is covered.
        Check(!hud.GraphicsPanelOpen && !hud.InterfacePanelOpen && !hud.AnimalsPanelOpen
              && !hud.SoundsPanelOpen && !hud.ResetPanelOpen && !hud.PlayerPanelOpen
              && !hud.GameplayPanelOpen && !hud.PlantsPanelOpen && !hud.MusicPanelOpen,
              "closing the Dev panel closes every pull-out");

        // Reopened so that later steps start with the Dev panel showing.
        hud.DevPanelOpen = true;
        yield return Frames(5);
      }
    }
  }
}
