/*
 * Supplies the touch overlay's help sheet, its screenshot-capture support and its framed-panel
 * layout. A capture state is a name paired with an action that sets up one screen.
 * PhoneCaptureReset returns the interface to a neutral state between captures, and
 * CaptureStateEmptinessProblem checks each result against what its state promises. PlaceEdgeFills,
 * Fill and HideEdgeFills share the edgeFills dictionary, which maps each framed element to its
 * strip. They read the edge-left and edge-right classes that SetEdges sets, so the classes must be
 * set first. FilterAnchor fills in one shared filterAnchor object, which both OpenSheetsForTest
 * and PlaceEdgeSheet use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.Presentation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>The capture states that promise no interface at all.</summary>
        public static IReadOnlyCollection<string> NoInterfaceCaptureStates => noInterfaceCaptureStates;

        /// <summary>
        /// A null name returns false here and is never passed to the set's Contains.
        /// </summary>
        public static bool IsNoInterfaceCaptureState(string name)
        {
            return name != null && noInterfaceCaptureStates.Contains(name);
        }

        /// <summary>
        /// The reason a state left emptier than promised, or how a state that promises an empty UI cannot be
        /// judged (it showed the player nothing to judge), else null.
        /// </summary>
        public static string CaptureStateEmptinessProblem(string state, int targets, int texts)
        {
            // The two kinds of state have opposite rules. A no-interface state fails when anything
            // is left visible; for example, 0 targets and 2 texts gives "no-interface state left 0
            // targets and 2 texts visible". Any other state fails only when nothing at all is
            // visible.
            if (IsNoInterfaceCaptureState(state))
            {
                return targets > 0 || texts > 0
                    ? "no-interface state left " + targets + " targets and " + texts + " texts visible"
                    : null;
            }
            // One target or one text is enough for an ordinary state to pass. For example, 3
            // targets and 0 texts returns null, while 0 and 0 returns the nothing-judged message.
            return targets == 0 && texts == 0 ? "the state shows no target and no text, so nothing was judged" : null;
        }

        // -- Phone helpsheet ------------------------------------------------------------------

        void PhoneHelp(VisualElement scroll)
        {
            (string, string)[] pinch = FieldHooks.FlatMap()
                ? new[] { ("Twist, or the Turn buttons", "Turn the map a third of a turn.") }
                : new[]
                {
                    ("Twist", "Turn the view."),
                    ("Left edge", "Slide up or down to rise or sink."),
                    ("Right edge", "Slide up or down to tilt up or down."),
                    ("Two-finger drag", "Move the view: up and down go forward and back, as across goes sideways."),
                    ("Hold two fingers", "Look closer at what's between them, until you lift them. Spread them to zoom more. Pinching out at eye level does this too.")
                };
            // Six base rows that hold for both map kinds. The Tap and Double-tap wording still
            // changes with Frame5 and FlatMap.
            var view = new List<(string, string)>
            {
                ("Tap", "Select a hex or an animal. In a selected hex, tap a plant to pick it, or elsewhere to deselect." + (Frame5 ? " With several hexes selected, tap another to deselect all." : "")),
                ("Drag", "Pan across the landscape."),
                ("Pinch", "Zoom in or out."),
                ("Double-tap", FieldHooks.FlatMap() ? "Zoom in a step toward that point." : "Zoom in a step toward that point. Once the hex is big, the view comes down beside it at eye level."),
                ("Two-finger tap", "Zoom out."),
                ("Hold", "Hold a plant, or its line in the plant list, for Select similar and Move tree. Hold the land to select hexes like it.")
            };
            // Index 3 puts the twist and camera rows after Tap, Drag and Pinch and before
            // Double-tap. A flat map gets 1 extra row, making 7; the other view gets 5, making 11.
            view.InsertRange(3, pinch);
            // HelpSection takes an array, so the finished list is copied into one.
            HelpSection(scroll, "Touch controls", view.ToArray());
            // The row texts change with Frame5, FenceLineMark.On and FieldHooks.TouchOnly. Under
            // Frame5 the last row is the Cancel band, labelled RazeCancelLabel, in place of "Stop
            // ×".
            HelpSection(scroll, "Actions", new[]
            {
                ("Collect, Fertilize, Raze", Frame5 ? "Act on the selected hexes." : "Act on the selected hexes. With nothing selected, the action stays on, and each tap on the land uses it. Tap it again to stop."),
                ("Fence", "A tap fences around the selected hexes. A hold starts a fence line at the selected hex, or from the selected post" + (Frame5 && FenceLineMark.On ? "; so does the small line mark on its rim" : "") + ". Then tap each corner; tap a far corner twice. “Done” ends the line; “Undo” takes one back."),
                ("Delete", FieldHooks.TouchOnly ? "Removes the fence posts in the selected hexes. Hold it to select a post's whole fence, or to mark lines: then a tap on a post adds or takes out its lines, and Delete removes only those." : "Removes the fence posts in the selected hexes. Hold it to select the whole fence of a selected post."),
                ("Pouch slots", "Plant that species on the selection. With nothing selected, the slot stays on: each tap on the land plants one seed. To stop, tap the slot again, × on the line over the field, or tap off the map."),
                ("Add hexes", "A tap turns it on or off. While it is on, tap or drag to add hexes to the selection; start on a selected hex to take hexes out. Hold it to choose 1, 7 or 19 hexes a tap, also for a slot or an action that is on."),
                Frame5
                    ? (RazeCancelLabel, "A running action or pouch slot shows a red Cancel band. Tap the band to cancel; tap above it to do it again.")
                    : ("Stop ×", "Stops an action that is running.")
            });
            // The pest paragraph is added only when the site has at least one pest kind; a null
            // result and an empty one both skip it.
            var kinds = PestKind.ForSite(controller.Site);
            if (kinds != null && kinds.Count > 0) Text(scroll, PestKind.Help(kinds), "help-paragraph");
        }

        // -------------------------------------------------- log / capture

        /// <summary>Cancels capture mode's runtime UI changes.</summary>
        public void PhoneCaptureReset()
        {
            // Sheets, dialogs, menus and modes are closed first. The controller is reset next, and
            // the capture fields are cleared last.
            HideRoundSheet();
            // Dialogs are closed from the top of the stack down. The loop ends only because each
            // CloseDialog call shrinks the dialogs list.
            while (dialogs.Count > 0) { var stack = dialogs; CloseDialog(stack[stack.Count - 1]); }
            // SetDecorMode is called only when decor mode is on, so an idle session sees no mode
            // change.
            if (controller.DecorMode) controller.SetDecorMode(false);
            ResetPhotoForCapture();
            // The hold menu is closed only when it exists. The filter menu below is closed without
            // that check.
            if (frHoldMenu != null) CloseHoldMenu();
            CloseFilterMenu();
            // Puts the controller back to a neutral state: no follow, no selection, the Inspect
            // tool and no pending path.
            controller.StopFollow();
            controller.Deselect();
            controller.SetTool(Tool.Inspect);
            controller.CancelPath();
            CloseTouchPanels();
            // Passing true to ClosePouchList closes the pouch list along with the touch panels.
            ClosePouchList(true);
            // The list-test fixture's row limit and hide list.
            fr5ListTestMost = -1;
            fr5ListTestHide = null;
            // Pages are closed after the list-test fields are cleared, so no page is left open
            // with them still set.
            CloseAllPages();
            // sbStation goes back to "prepare", the value the seedbank capture states pass into
            // their log-section calls.
            sbStation = "prepare";
            // Clears the dgCapture flag and name, so no capture's fake state or name leaks into
            // the next one.
            dgCaptureFake = false;
            dgCaptureName = null;
            ClearOrchardCapturePreview();
            // Toast may be null, so the null-conditional call only hides it when it exists.
            Toast?.Hide();
            // Marks the HUD dirty so the next refresh redraws from the reset state.
            dirty = true;
        }

        /// <summary>
        /// Opens the Developer page where developer tools are available.
        /// </summary>
        /// <returns>Whether the Developer page was available.</returns>
        bool OpenDevForCapture()
        {
            // Opens nothing when DevToolsAvailable is false, and the caller gets false to act on.
            if (!DevToolsAvailable) return false;
            OpenDevPage();
            return true;
        }

        /// <summary>A cell's first tree, planted ones ahead of standing ones, or null.</summary>
        string CaptureTree(Torlavex.World.SiteData.Cell cell, bool planted = false)
        {
            // Walks the hex's entries and keeps only trees. With planted set, entries flagged
            // preExisting are dropped. Otherwise, ordering on the flag puts false first, and
            // OrderBy keeps the original order among equals. An entry with no preExisting key
            // casts to null, so it counts as planted. For example, [A preExisting, B with no flag]
            // returns B.
            return cell == null ? null : SiteRules.Entries(WorldCells.Hex(controller.World, cell.index))
                .Where(e => e.Item1 == "tree" && (!planted || (bool?)e.Item2["preExisting"] != true))
                .OrderBy(e => (bool?)e.Item2["preExisting"] == true).Select(e => (string)e.Item2["id"]).FirstOrDefault();
        }

        /// <summary>Runs one capture state's setup on the site, then marks the HUD for a redraw.</summary>
        void OpenCaptured(string name, Action<SiteData> setup)
        {
            setup(bootstrap.Site);
            dirty = true;
        }

        public List<(string name, Action state)> PhoneCaptureStates(string selectCell = null)
        {
            // cell stays null when selectCell is null or no cell has that index. The lambdas below
            // capture it and read it only when a state runs.
            SiteData.Cell cell = null;
            if (selectCell != null) bootstrap.Site.CellsByIndex.TryGetValue(selectCell, out cell);
            // The index of the first seed slot in the pouch, or 0 when the pouch holds no seeds.
            var firstSlot = ViewModel().Pouch.FirstOrDefault(s => s.Species != null)?.Index ?? 0;
            // With the -roundButtonSheet launch argument, the list holds only the round-sheet
            // state.
            if (LaunchArguments.Has("-roundButtonSheet"))
                return new List<(string, Action)> { ("round-sheet", () => { ShowRoundSheet(); dirty = true; }) };
            // Each entry pairs a capture name with the action that sets up its screen.
            // OpenCaptured takes a capture name and a setup callback that receives g. Entries with
            // an empty callback do no setup here beyond opening the capture by name. Page states
            // open their page directly.
            var list = new List<(string, Action)>
            {
                ("overview", () => OpenCaptured("overview", g => { })),
                ("selected", () => OpenCaptured("selected", g => controller.ApplySelection(new[] { selectCell }, SiteController.SelectOp.Replace))),
                ("brush", () => OpenCaptured("brush", g => VerbClicked(Torlavex.Play.Verb.Brush, -1))),
                ("plant", () => OpenCaptured("plant", g => PouchCardClicked(firstSlot))),
                ("raze", () => OpenCaptured("raze", g => VerbClicked(Torlavex.Play.Verb.Raze, -1))),
                ("picked", () => OpenCaptured("picked", g => { controller.ApplySelection(new[] { selectCell }, SiteController.SelectOp.Replace); controller.SelectResident(CaptureTree(cell)); })),
                ("brush-menu", () => OpenCaptured("brush-menu", g => OpenBrushMenu())),
                ("raze-filter", () => OpenCaptured("raze-filter", g => OpenTouchFilter(Torlavex.Play.Verb.Raze))),
                ("hold-hex", () => OpenCaptured("hold-hex", g => OpenHexMenuAt(MiddleAnchor(), cell))),
                ("hold-row", () => OpenCaptured("hold-row", g => { controller.ApplySelection(new[] { selectCell }, SiteController.SelectOp.Replace); RefreshNowForTest(); HoldForTest(PlantRowElement(0)); })),
                ("hold-plant", () => OpenCaptured("hold-plant", g => { var t = CaptureTree(cell); if (t != null) OpenFieldPlantMenuAt(cell, t, MiddleAnchor()); })),
                ("fence-ghost", () => OpenCaptured("fence-ghost", g => controller.AimFenceLegForCapture(cell))),
                ("move", () => OpenCaptured("move", g => controller.StartTouchMove(cell, CaptureTree(cell, true)))),
                ("animal", () => OpenCaptured("animal", g => controller.SelectAnimal(controller.AnimalsIn(cell).FirstOrDefault().id))),
                ("problem-toast", () => OpenCaptured("problem-toast", g => { Toast.Show("Setup check failed"); dirty = true; })),
                ("species-picker", () => OpenCaptured("species-picker", g => OpenSeedInventory(null))),
                ("missions", () => OpenMissionsPage()),
                ("skills", () => OpenSkillsForCapture()),
                ("menu", () => OpenMenuPage()),
                ("settings", () => OpenSettingsPage()),
                ("developer", () => OpenDevForCapture()),
                ("help", () => OpenHelpPage()),
                ("feedback", () => OpenFeedback()),
                ("credits", () => OpenCreditsPage()),
                ("tutorials", () => OpenTutorialsPage()),
                ("welcome", () => { if (dialogs.Count == 0) OpenWelcome(); }),
                ("seedbank", () => OpenSeedBank()),
                ("seedbank-storage", () => { OpenSeedBank(); sbStation = "storage"; RefreshSeedBank(); }),
                ("seedbank-graphs", () => { OpenSeedBank(); sbStation = "data"; RefreshSeedBank(); }),
                ("datafiles", () => OpenCaptured("datafiles", g => OpenDatafiles())),
                ("decor-place", () => OpenCaptured("decor-place", g => EnterDecorForCapture())),
                ("decor-catalogue", () => OpenCaptured("decor-catalogue", g => OpenDecorCatalogueForTest())),
                ("decor-edit", () => OpenCaptured("decor-edit", g => { EnterDecorForCapture(); controller.SetDecorTool(DecorTool.Edit); })),
                ("mission-chip", () => OpenCaptured("mission-chip", g => { })),
                ("mission-new", () => OpenCaptured("mission-new", g => { })),
                ("graphics", () => OpenCaptured("graphics", g => { })),
                ("capture-panel", () => OpenCaptured("capture-panel", g => SetCapturePanel(true))),
                ("hidden-ui", () => OpenCaptured("hidden-ui", g => SetInterfaceHiddenForTest(true))),
                ("world-only", () => OpenCaptured("world-only", g => SetWorldOnlyForCapture())),
                ("collect-filter", () => OpenCaptured("collect-filter", g => OpenTouchFilter(Torlavex.Play.Verb.Collect))),
                ("collect-all-card", () => OpenCaptured("collect-all-card", g => { })),
                ("orchard-counter", () => OpenCaptured("orchard-counter", g => { })),
                ("orchard-card", () => OpenCaptured("orchard-card", g => { })),
                ("orchard-card-map", () => OpenCaptured("orchard-card-map", g => { })),
                ("orchard-card-grass", () => OpenCaptured("orchard-card-grass", g => { })),
                ("orchard-win", () => OpenCaptured("orchard-win", g => { })),
                ("dev-graphics", () => OpenCaptured("dev-graphics", g => { })),
                ("dev-interface", () => OpenCaptured("dev-interface", g => { })),
                ("dev-animals", () => OpenCaptured("dev-animals", g => { })),
                ("dev-sounds", () => OpenCaptured("dev-sounds", g => { })),
                ("dev-reset", () => OpenCaptured("dev-reset", g => { })),
                ("dev-player", () => OpenCaptured("dev-player", g => { })),
                ("dev-gameplay", () => OpenCaptured("dev-gameplay", g => { })),
                ("dev-add-seeds", () => OpenCaptured("dev-add-seeds", g => { })),
                ("pouch-list", () => OpenCaptured("pouch-list", g => { })),
                ("pouch-list-few", () => OpenCaptured("pouch-list-few", g => { })),
                ("pouch-list-empty", () => OpenCaptured("pouch-list-empty", g => { })),
                ("pouch-list-slot5", () => OpenCaptured("pouch-list-slot5", g => { })),
                ("pouch-list-many", () => OpenCaptured("pouch-list-many", g => { })),
                ("dogs-adopt", () => OpenCaptured("dogs-adopt", g => DogsCaptureAdopt())),
                ("dogs-entry-skill", () => OpenCaptured("dogs-entry-skill", g => DogsCaptureSkill(true))),
                ("dogs-entry-button", () => OpenCaptured("dogs-entry-button", g => DogsCaptureButton())),
                ("dogs-list", () => OpenCaptured("dogs-list", g => DogsCaptureList())),
                ("dogs-adopt-long", () => OpenCaptured("dogs-adopt-long", g => DogsCaptureAdopt(true))),
                ("dogs-list-long", () => OpenCaptured("dogs-list-long", g => DogsCaptureList(true))),
                ("dogs-home-long", () => OpenCaptured("dogs-home-long", g => DogsCaptureHome())),
                ("character-lab", () => OpenCaptured("character-lab", g => OpenCharacterLab())),
                ("dog-lab", () => OpenCaptured("dog-lab", g => OpenDogLab()))
            };
            // The tool-card states are appended after the fixed ones, so the fixed names come
            // first in the list.
            list.AddRange(ToolCardCaptureStates(selectCell));
            return list;
        }

        // The inset a side keeps clear of the rounded screen corners, never less than its own.
        float CornerInset(float own, float other, float margin = 0f)
        {
            // Two numbers are compared. If ScreenCorners.Inset gives 24 at other + margin and
            // margin is 4, that side needs 20; with own at 10 the result is 20, and with own at 30
            // it stays 30.
            return Mathf.Max(own, ScreenCorners.Inset(phCorner, other + margin) - margin);
        }

        // The safe insets, with the left and right ones widened past the corners' reach at the top and
        // bottom.
        InterfaceLayout.Insets ContentInsets(InterfaceLayout.Insets safe)
        {
            // Left and right each take the larger of their own inset and the corner inset at both
            // the top and bottom depths. Top and bottom pass through unchanged.
            float Side(float own)
            {
                return Mathf.Max(own, Mathf.Max(
                    ScreenCorners.Inset(phCorner, safe.Top),
                    ScreenCorners.Inset(phCorner, safe.Bottom)));
            }
            // The constructor takes top, right, bottom, left, so the left side goes last.
            return new InterfaceLayout.Insets(safe.Top, Side(safe.Right), safe.Bottom, Side(safe.Left));
        }

        // Set by class rather than style.
        static void SetEdges(VisualElement element, bool left = false, bool top = false, bool right = false, bool bottom = false)
        {
            // A null element is skipped, so frame parts that do not exist can be passed. Each call
            // sets all four classes, so any side not named is switched off.
            if (element == null) return;
            element.EnableInClassList("edge-left", left);
            element.EnableInClassList("edge-top", top);
            element.EnableInClassList("edge-right", right);
            element.EnableInClassList("edge-bottom", bottom);
        }

        /// <summary>The strip made for an element running past its screen's edge, or null.</summary>
        public VisualElement EdgeFillOf(VisualElement element)
        {
            VisualElement fill;
            // Returns the strip only when one exists and is not hidden. Hidden strips stay in
            // edgeFills so they can be reused.
            return element != null && edgeFills.TryGetValue(element, out fill) && !fill.ClassListContains("hidden") ? fill : null;
        }

        // Makes a strip per framed element that stops short of its screen's edge, filling the gap between
        // the element and the edge. Stale strips are hidden only.
        void PlaceEdgeFills()
        {
            // Under Frame5 no strip is used and any shown strip is hidden. A root with no width
            // yet places nothing and changes nothing.
            if (root == null || phoneRoot == null) return;
            if (Frame5) { HideEdgeFills(); return; }
            Rect screen = root.worldBound;
            if (screen.width <= 0f) return;
            // The coach and mission panels reach the left edge, and also the right edge unless the
            // frame is a column.
            SetEdges(frCoach, left: true, right: !FrameColumn);
            SetEdges(frMission, left: true, right: !FrameColumn);
            SetEdges(frMissionNew, left: true, right: !FrameColumn);
            // The raze sheet rides above
            if (frRaze != null)
            {
                // The raze sheet always gets sheet-above, and it reaches the left edge only
                // outside the column frame.
                frRaze.EnableInClassList("sheet-above", true);
                SetEdges(frRaze, left: !FrameColumn);
            }
            // Each Fill reads the edge classes just set above, so it must run after SetEdges.
            Fill(frGlobe, screen);
            Fill(frMenu, screen);
            Fill(frCoach, screen);
            Fill(frMission, screen);
            Fill(frMissionNew, screen);
            Fill(frHoldMenu, screen);
            Fill(filterMenu, screen);
        }

        void HideEdgeFills()
        {
            // For every strip still shown, hides it and clears its element's inline side borders.
            // This undoes what Fill wrote, so the stylesheet applies again.
            foreach (var kv in edgeFills)
            {
                var fill = kv.Value;
                if (!fill.ClassListContains("hidden"))
                {
                    Show(fill, false);
                    kv.Key.style.borderLeftWidth = kv.Key.style.borderRightWidth = StyleKeyword.Null;
                }
            }
        }

        /// <summary>
        /// Works out the gap from the element's world bounds to the screen edge named by its class.
        /// It then shows, positions and styles the element's strip, or hides a stale one.
        /// </summary>
        void Fill(VisualElement element, Rect screen)
        {
            if (element == null) return;
            VisualElement fill;
            edgeFills.TryGetValue(element, out fill);
            // Only a visible element with a real box: a hidden or collapsed one's stale strip is hidden below
            var current = element.panel != null && element.parent != null && !element.ClassListContains("hidden")
                && element.resolvedStyle.display != DisplayStyle.None && element.resolvedStyle.visibility == Visibility.Visible;
            // The gap is measured in world coordinates, the same space as the screen rect.
            var bounds = element.worldBound;
            float width = 0f;
            bool onLeft = true;
            if (current && bounds.width > 0f)
            {
                // edge-left wins when both classes are set. A gap must be over half a pixel to
                // count. For example, with screen xMin 0 and bounds xMin 12 the strip is 12 wide
                // on the left. With screen xMax 400 and bounds xMax 380 it is 20 wide on the
                // right.
                if (element.ClassListContains("edge-left") && bounds.xMin - screen.xMin > 0.5f) width = bounds.xMin - screen.xMin;
                else if (element.ClassListContains("edge-right") && screen.xMax - bounds.xMax > 0.5f) { width = screen.xMax - bounds.xMax; onLeft = false; }
            }
            // Width stays 0 for a hidden or boxless element, for one with no edge class, and for a
            // gap of half a pixel or less.
            if (width <= 0f)
            {
                // A stale strip is hidden, and the element's side borders go back to its stylesheet's
                if (fill == null || fill.ClassListContains("hidden")) return;
                Show(fill, false);
                element.style.borderLeftWidth = element.style.borderRightWidth = StyleKeyword.Null;
                return;
            }
            // One strip is made per element and kept in edgeFills. Later frames reuse it rather
            // than building a new one.
            if (fill == null)
            {
                fill = new VisualElement { name = element.name + "-fill" };
                fill.AddToClassList(EdgeFillClass);
                // The pickable class opts this element, and its subtree, into picking again
                fill.AddToClassList("pickable");
                // The strip receives pointer events at its own position, so touches on it do not
                // fall through to whatever lies beneath.
                fill.pickingMode = PickingMode.Position;
                fill.style.position = Position.Absolute;
                edgeFills[element] = fill;
            }
            // Kept just behind its element, not left wherever it was built
            var parent = element.parent;
            // Siblings draw in order, so keeping the strip directly before its element draws it
            // just underneath. The strip is moved only when its parent or position is wrong.
            if (fill.parent != parent || parent.IndexOf(fill) != parent.IndexOf(element) - 1)
            {
                fill.RemoveFromHierarchy();
                parent.Insert(parent.IndexOf(element), fill);
            }
            // A strip hidden on an earlier frame is shown again before it is positioned.
            if (fill.ClassListContains("hidden")) Show(fill, true);
            // Absolute positions are relative to the parent, so every world value has the parent's
            // origin subtracted.
            var pb = parent.worldBound;
            var style = fill.style;
            // A left strip starts at the screen's left edge; a right strip starts at the element's
            // right side. For example, with screen xMin 0 and parent xMin 8, a left strip's left
            // is -8.
            float left = (onLeft ? screen.xMin : bounds.xMax) - pb.xMin;
            // Differs guards each write, so unchanged layout values are not set again each frame.
            if (Differs(style.left, left)) style.left = left;
            if (Differs(style.top, bounds.yMin - pb.yMin)) style.top = bounds.yMin - pb.yMin;
            if (Differs(style.width, width)) style.width = width;
            if (Differs(style.height, bounds.height)) style.height = bounds.height;
            // Mirrored from the element. Compare first, so unchanged values are not written again each frame.
            var look = element.resolvedStyle;
            // Background, opacity and the top and bottom borders are copied, so the strip looks
            // like part of the panel.
            if (style.backgroundColor != look.backgroundColor) style.backgroundColor = look.backgroundColor;
            if (!Mathf.Approximately(style.opacity.value, look.opacity)) style.opacity = look.opacity;
            if (!Mathf.Approximately(style.borderTopWidth.value, look.borderTopWidth)) style.borderTopWidth = look.borderTopWidth;
            if (style.borderTopColor != look.borderTopColor) style.borderTopColor = look.borderTopColor;
            if (!Mathf.Approximately(style.borderBottomWidth.value, look.borderBottomWidth)) style.borderBottomWidth = look.borderBottomWidth;
            if (style.borderBottomColor != look.borderBottomColor) style.borderBottomColor = look.borderBottomColor;
            // No border on the side the strip joins; the other side keeps its stylesheet's
            if ((onLeft ? element.style.borderLeftWidth : element.style.borderRightWidth).keyword != StyleKeyword.Undefined
                || (onLeft ? element.style.borderLeftWidth : element.style.borderRightWidth).value != 0f)
            {
                // The joined side's inline width is set to 0 unless it already holds an inline 0.
                // A keyword other than Undefined also triggers the write.
                if (onLeft) element.style.borderLeftWidth = 0f; else element.style.borderRightWidth = 0f;
            }
            // Clears the far side's inline width back to Null, so the stylesheet border applies
            // there. This matters when a strip switches from one side to the other.
            var rim = onLeft ? element.style.borderRightWidth : element.style.borderLeftWidth;
            if (rim.keyword != StyleKeyword.Null)
            {
                if (onLeft) element.style.borderRightWidth = StyleKeyword.Null; else element.style.borderLeftWidth = StyleKeyword.Null;
            }
        }

        // The filter menu's anchor: the open verb's cell in whichever frame is active; null with no cell.
        SheetAnchor FilterAnchor()
        {
            // Returns the same filterAnchor instance each time, overwritten in place, so every
            // caller sees the latest values.
            var verb = FilterMenuVerb;
            FrameCell cell;
            // Null when no filter verb is open or the verb has no cell in frCells.
            if (!verb.HasValue || !frCells.TryGetValue(verb.Value, out cell)) return null;
            // The frame decides the group and side: Frame5 uses fr5MenuBox with Left, the column
            // frame uses frRail with Above, and the other frame uses frBottom with Below.
            filterAnchor.Group = Frame5 ? fr5MenuBox : FrameColumn ? frRail : frBottom;
            filterAnchor.Control = cell.Root; // the verb's own pouch cell in the bar
            filterAnchor.Side = Frame5 ? SheetSide.LeftOf : FrameColumn ? SheetSide.Above : SheetSide.Below;
            return filterAnchor;
        }

        /// <summary>
        /// Each element an open sheet is anchored by, with its placement, for the capture's check.
        /// Empty without touch.
        /// </summary>
        public List<(VisualElement, VisualElement, SheetSide)> OpenSheetsForTest()
        {
            // Each tuple holds the sheet, its anchor element and its side.
            var sheets = new List<(VisualElement, VisualElement, SheetSide)>();
            // A sheet is listed against its anchor's group at the side it was placed.
            static void AddAnchoredSheet(VisualElement sheet, SheetAnchor anchor, ref List<(VisualElement, VisualElement, SheetSide)> into)
            {
                if (anchor.Group != null) into.Add((sheet, anchor.Group, anchor.Placed));
            }
            // Without touch the list stays empty, whatever menus are open.
            if (!touchActive) return sheets;
            if (FilterMenuOpen)
            {
                var anchor = FilterAnchor();
                // Only an open filter menu with a resolvable anchor is listed; sheets are passed
                // by ref so the helper adds to this list.
                if (anchor != null) AddAnchoredSheet(filterMenu, anchor, ref sheets);
            }
            // The hold menu is listed only while it is shown and holdAnchor is set.
            if (HoldMenuShown && holdAnchor != null) AddAnchoredSheet(frHoldMenu, holdAnchor, ref sheets);
            // The raze question rides over the frame's bottom column
            if (RazeQuestionShown && !Frame5 && OverlayStack.BoxOf(frBottom).HasValue)
                sheets.Add((frRaze, frBottom, SheetSide.Above));
            // The list can hold anywhere from none to all three sheets.
            return sheets;
        }

        /// <summary>
        /// Only the filter and hold-menu surfaces are placed here. Other surfaces, no touch, or no
        /// element return false so the caller can place them another way.
        /// </summary>
        bool PlaceEdgeSheet(Surface surface)
        {
            if (!touchActive || surface?.Element == null) return false;
            SheetAnchor sheetAnchor = null;
            if (surface == filterSurface)
            {
                sheetAnchor = FilterAnchor();
                // Under Frame5, a filter menu with the fr5-filter class is sized by FitFilterMenu5
                // before it is placed.
                if (sheetAnchor != null && Frame5 && filterMenu.ClassListContains("fr5-filter")) FitFilterMenu5();
            }
            else if (surface == holdMenuSurface) sheetAnchor = holdAnchor;
            else return false;
            // A missing anchor returns false, and PlaceSheet is not called.
            if (sheetAnchor == null) return false;
            PlaceSheet(surface.Element, sheetAnchor);
            // True means the sheet was placed against its anchor here.
            return true;
        }
    }
}
