/*
 * Measures and exercises the Skills page from inside the running game. SkillsAtStart opens the
 * page on a local skill source, logs the window and panel scale, and hands a "desktop-" window key
 * to MeasureSkillsShares. CheckSkillsShares later turns the shares recorded in skillsShares and
 * skillsSharesScreen into logical points and tests them against fixed bands. CheckSkillsProfile
 * reads the labels and world rectangles of the open page to judge its text and placement.
 * SkillsServerTest moves the page onto the authority's record, resets it, earns XP, learns a skill
 * with HoldSkillUnlock, then turns the Dev tree on and off. The static helpers read cost and error
 * text, row text, whether names fit, and whether sizes agree.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.UI;
using Torlavex.UI.TechTree;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using InputSystemKeyboard = UnityEngine.InputSystem.Keyboard;
using InputSystemMouse = UnityEngine.InputSystem.Mouse;
using Key = UnityEngine.InputSystem.Key;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Fails outright unless the reference device has a non-empty entry; otherwise it runs one
        /// scale check and one spec check for every measured desktop window.
        /// </summary>
        private void CheckSkillsShares()
        {
            // A missing key and an empty dictionary count the same: there is nothing to compare
            // against, so the method stops after one failed check.
            if (!skillsShares.TryGetValue(SkillsSharesDevice, out Dictionary<string, float> reference) || reference.Count == 0)
            {
                Check(false, "the Skills page's parts were measured on the " + SkillsSharesDevice);
                return;
            }
            float want = Hud.DesktopPageScale;
            // Ordinal prefix match, so only keys such as "desktop-start-1920x1080" from
            // SkillsAtStart are judged here, and phone or tablet keys are skipped.
            List<KeyValuePair<string, Dictionary<string, float>>> cases = skillsShares.Where(kv => kv.Key.StartsWith("desktop-", System.StringComparison.Ordinal)).ToList();
            Check(cases.Count > 0, "desktop Skills sizes were measured");
            foreach ((string window, Dictionary<string, float> shares) in cases)
            {
                (float width, float height, float scale) = skillsSharesScreen[window];
                // A page scale that differs from Hud.DesktopPageScale by 0.01 or more fails, and
                // the difference is reported to three decimals.
                Check(Mathf.Abs(scale - want) < 0.01f,
                    "the desktop Skills page uses Hud.DesktopPageScale (" + window + ": " + scale.ToString("0.###") + ", want " + want.ToString("0.###") + ")");
                List<string> off = new List<string>();
                // Logical pixels of one part: its share of the window over the scale the page scales its design sizes with.
                float LogicalWide(string part) => shares.TryGetValue(part, out float share) ? share * width / Mathf.Max(0.01f, scale) : -1f;
                // Example: a share of 0.02 of a 1080 px tall window at scale 1.5 gives 21.6 / 1.5
                // = 14.4 pt. A part with no recorded share gives -1, which is below every band, so
                // it is reported as out of range. The 0.01 floor keeps a zero scale from dividing
                // by zero.
                float LogicalTall(string part) => shares.TryGetValue(part, out float share) ? share * height / Mathf.Max(0.01f, scale) : -1f;
                // Collects each miss as text and does not fail at once, so a single Check per
                // window can list every part that is off.
                void Range(string part, float got, float min, float max)
                {
                    if (got < min || got > max)
                    {
                        off.Add(part + " " + got.ToString("0.#") + " pt (want " + min.ToString("0.#") + "-" + max.ToString("0.#") + ")");
                    }
                }
                // The shared Skills spec: card 148 wide, card name 14, card text 12, details text 14, the Hold to learn height 40, the Back strip
                // 50, the details box 352 by 224, the active branch icon 76. The share arithmetic adds the header's weight and the Learn strip's
                // fixed height, so each band carries half a point of slack.
                Range("card width", LogicalWide("card width"), 138f, 158f);
                Range("card name", LogicalTall("card name"), 14.5f, 15.5f);
                Range("card text", LogicalTall("card text"), 11.5f, 12.5f);
                Range("details text", LogicalTall("details text"), 13.5f, 14.5f);
                Range("Hold to learn height", LogicalTall("Hold to learn height"), 38.5f, 41.5f);
                Range("Back", LogicalTall("Back"), 46.5f, 49.5f);
                // The details box gets ±2 pt, the card width ±10 pt and the portrait ±10 pt around
                // 76.
                Range("details box width", LogicalWide("details box width"), 350f, 354f);
                Range("details box height", LogicalTall("details box height"), 222f, 226f);
                Range("portrait", LogicalTall("portrait"), 66f, 86f);
                // Passing reads "all 9 parts in range", which matches the nine Range calls above.
                // A failure lists the misses, e.g. "card text 13.1 pt (want 11.5-12.5)".
                Check(off.Count == 0, "desktop Skills matches the shared page sizing spec (" + window + ": "
                    + (off.Count == 0 ? "all 9 parts in range" : string.Join(", ", off)) + ")");
            }
        }

        /// <summary>
        /// Runs on the desktop layout only. On a phone or tablet layout it returns before making
        /// any check.
        /// </summary>
        private IEnumerator SkillsAtStart()
        {
            Hud hud = bootstrap.Interface;
            if (hud.PhoneLayout || hud.TabletLayout)
            {
                yield break;
            }
            // Closes all dialogs first, so nothing covers the page when K is pressed.
            hud.CloseDialogsForTest();
            // The test's own local source backs the page, so it reads the same whatever the saved profile holds.
            hud.SkillSource = Hud.LocalSkillSource();
            // Gives the HUD a few frames to take up the new source before the key press.
            yield return Frames(4);
            yield return Press(Key.K);
            yield return Frames(8);
            Check(hud.SkillsOpen, "K opens the Skills page at the start's window");
            // Without an open page there is nothing to measure or save.
            if (!hud.SkillsOpen)
            {
                yield break;
            }
            // A skill is selected so the details box shows a price to read.
            hud.SelectSkillForTest("fence-mend-1");
            yield return Frames(10);
            // Falls back to an empty Rect when the page has no panel, so the log reads 0 x 0 and
            // the coroutine still continues.
            Rect design = hud.SkillsPageForTest?.panel?.visualTree.layout ?? default;
            // Example: a 1920 x 1080 window gives "desktop-start-1920x1080", which passes
            // CheckSkillsShares' "desktop-" filter.
            string window = "desktop-start-" + Screen.width + "x" + Screen.height;
            Debug.Log($"SelfTest: the Skills page at the start: window {Screen.width} x {Screen.height} px, fixed canvas {(FixedCanvas.Active ? "on" : "off")}, " +
                $"panel {design.width:0} x {design.height:0} units at {hud.Panel.scale:0.###} px a unit, page scale {hud.SkillsScaleForTest:0.###}");
            MeasureSkillsShares(window);
            yield return SaveWindow("skills-start-interface");
            // Leaves the page closed, so later steps that press K start from the same state.
            hud.CloseDialogsForTest();
            yield return Frames(6);
        }

        // The coin cost on the learn button's cost block, or null when it has none.
        private static string UnlockCost(VisualElement button)
        {
            // Returns null when there is no button, no "skills-unlock-cost" child, or no Label
            // inside that child.
            if (button == null)
            {
                return null;
            }
            VisualElement cost = button.Q("skills-unlock-cost");
            return cost is null ? null : cost.Q<Label>()?.text;
        }

        // The first error line the details box shows, if any.
        private static string skillsMessage(Hud hud)
        {
            // Returns null when the page or its "skills-info" box is missing. Only the first
            // "tt-error" label in tree order is read.
            VisualElement page = hud.SkillsPageForTest;
            VisualElement info = page?.Q("skills-info");
            return info?.Query<Label>(className: "tt-error").ToList().FirstOrDefault()?.text;
        }

        /// <summary>
        /// The where string labels every message. level and points are the values the page must
        /// show, e.g. level 3 needs "Level 3" and "to level 4".
        /// </summary>
        private void CheckSkillsProfile(string where, int level, int points)
        {
            VisualElement page = bootstrap.Interface.SkillsPageForTest;
            LevelRing portrait = page?.Q<LevelRing>("skills-portrait");
            // Both the ring and the "player-portrait" inside it must be displayed.
            Check(portrait is not null && Displayed(portrait) && Displayed(portrait.Q("player-portrait")),
                "the player's portrait shows in its level ring (" + where + ")");
            Label level_ = page?.Q<Label>("skills-level");
            // The level stands in words, with the test layout's "Level" heading.
            Check(level_ is not null && Displayed(level_) && level_.text == $"Level {level}", "the level shows (" + where + ": " + level_?.text + ")");
            // It sits at the portrait's bottom edge, centred under it.
            if (portrait is not null && level_ is not null)
            {
                // The level label's centre must lie within 12 pt of the ring's bottom edge and
                // within 1 pt of its centre line. For a ring ending at y 200, the label's centre
                // must fall between y 188 and 212.
                Check(level_.worldBound.center.y >= portrait.worldBound.yMax - 12f && level_.worldBound.center.y <= portrait.worldBound.yMax + 12f
                    && Mathf.Abs(level_.worldBound.center.x - portrait.worldBound.center.x) < 1f,
                    "the level stands on the portrait's bottom edge (" + where + ")");
            }
            // The page shows no "Your profile" heading and no running total.
            List<string> texts = page?.Query<Label>().ToList().Where(l => Displayed(l)).Select(l => l.text).ToList() ?? new List<string>();
            // "in all" is matched as a substring of every displayed label's text, not as a whole
            // label.
            Check(!texts.Contains("Your profile") && !texts.Any(w => w.Contains("in all")),
                "no \"Your profile\" and no \"in all\" (" + where + ")");
            string xp = page?.Q<Label>("skills-xp")?.text ?? "";
            // The XP text must contain " XP · " and end with the next level or "top level". A
            // missing label reads as "" and fails.
            Check(xp.Contains(" XP · ") && (xp.EndsWith($"to level {level + 1}") || xp.EndsWith("top level")),
                "the XP and what remains to the next level (" + where + ": " + xp + ")");
            VisualElement strip = page?.Q("skills-points");
            string badge = page?.Q<Label>("skills-points-text")?.text;
            VisualElement leaf = strip?.Q(className: "tt-leaf");
            // The leaf must have a resolved background texture; a leaf element with no image
            // fails.
            Check(strip != null && Displayed(strip) && badge == $"{points} to spend" && leaf != null && leaf.resolvedStyle.backgroundImage.texture != null,
                $"the points to spend show by the green leaf ({where}: want \"{points} to spend\", got \"{badge}\")");
            // The skill list sits under the player, and the tree is its right column: the list's top is at-or-under the player's bottom, the tree's left at-or-beside the list's right.
            VisualElement across = page?.Q("skills-side");
            VisualElement list = page?.Q(className: "tt-branches");
            VisualElement treeArea = page?.Q(className: "tt-tree");
            // The list's top is measured against the points strip's bottom, with 0.5 pt of slack.
            // A missing strip falls back to 0, and the check then rests on the null tests.
            Check(across != null && list != null && portrait is not null
                && list.worldBound.yMin >= (strip?.worldBound.yMax ?? 0f) - 0.5f, "the branch list stands under the player (" + where + ")");
            Check(across != null && treeArea != null
                && treeArea.worldBound.xMin >= across.worldBound.xMax - 0.5f, "the tree stands at the right of the left column (" + where + ")");
            // The ring carries no level number of its own.
            Label badgeLabel = portrait?.Q<Label>("player-level-badge");
            Check(badgeLabel is null || !Displayed(badgeLabel), "the portrait's ring shows no second level number (" + where + ")");
            float height = page?.Q("skills-profile")?.layout.height ?? 0f;
            float screen = page?.layout.height ?? 1f;
            // Example: on a 900 pt tall page, the "skills-profile" block may be at most 360 pt
            // tall.
            Check(height <= screen * 0.4f, $"the player takes no more than 40 percent of the column ({where}: {height:0} of {screen:0} pt)");
            // The details box stands at the top of the tree area, right of the first skill of the selected branch, its right edge
            // inside the tree area.
            VisualElement box = page?.Q("skills-info");
            VisualElement area = page?.Q("skills-tree-area");
            Hud hud = bootstrap.Interface;
            // Finds the selected branch's first skill with SkillLayout.FirstOf. With no tree or no
            // selected branch it is null, and the box check below fails.
            SkillNode first = hud.SkillSource.Tree is { } tree && hud.SkillsBranchForTest is { } selected
                ? SkillLayout.FirstOf(tree.InBranch(selected).ToList()) : null;
            VisualElement firstTile = first is null ? null : hud.SkillTileForTest(first.Id);
            // The edges may miss by one of the page's pixels: the page's scale over the panel's pixels per point, at least one point.
            float pxMeasure = 0.01f;
            float perPoint = Mathf.Max(pxMeasure, box?.panel?.scaledPixelsPerPoint ?? 1f);
            // Example: page scale 1.5 at 2 px a point gives 0.75, which is raised to 1 pt; page
            // scale 3 at 1 px a point gives 3 pt.
            float pagePx = Mathf.Max(1f, hud.SkillsScaleForTest / perPoint);
            // The box's top stands twelve scaled points below the area's top.
            Check(box is not null && firstTile is not null && area is not null && Displayed(box)
                    && box.worldBound.xMin >= firstTile.worldBound.xMax - pagePx
                    && Mathf.Abs(box.worldBound.yMin - area.worldBound.yMin - 12f * hud.SkillsScaleForTest) <= pagePx
                    && box.worldBound.xMax <= area.worldBound.xMax + pagePx,
                $"the details box stands at the tree area's top, right of the first skill ({where}: box {box?.worldBound}, first {firstTile?.worldBound}, area {area?.worldBound}, scale {hud.SkillsScaleForTest:0.###}, {perPoint:0.##} px a point, edges within {pagePx:0.##} pt)");
            // It keeps clear of the Back button.
            VisualElement back = page?.Query<VisualElement>().ToList().FirstOrDefault(e => e.name == "skills-back" && Displayed(e));
            // Only a displayed element named "skills-back" counts. If none is found, the check
            // fails and reports "none".
            Check(box != null && back != null && !box.worldBound.Overlaps(back.worldBound), "the details box keeps clear of the way out (" + where + ": " + (back?.name ?? "none") + ")");
        }

        /// <summary>
        /// The order matters: switch the source, wait for the record, reset, earn, learn, then the
        /// Dev tree. Each stage relies on the record the stage before it left behind.
        /// </summary>
        private IEnumerator SkillsServerTest()
        {
            Hud hud = bootstrap.Interface;
            hud.CloseDialogsForTest();
            // Clearing the source puts the page back on the authority's record.
            hud.SkillSource = null;
            // This one source object is read again after each wait below, so its Tree and Progress
            // show the record as it stands by then.
            ISkillTreeSource remote = hud.SkillSource;
            Check(remote is ProgressionSkillSource, "the page reads the authority's record by default");
            yield return WaitFor(() => ProgressionState.Current is not null, 15f);
            // Reported separately because the wait above may end on its 15 second limit with no
            // record.
            Check(ProgressionState.Current is not null, "the authority sends a progression record");
            if (ProgressionState.Current is null)
            {
                yield break;
            }
            Check(ProgressionState.Current.On, "progression is on for this player");
            if (!ProgressionState.Current.On)
            {
                yield break;
            }
            // Start from nothing: an earlier pass's skills and XP would otherwise carry into this one. The reset clears both.
            if (ProgressionState.Current.Owned.Count > 0 || ProgressionState.Current.Xp > 0)
            {
                // Captured before the reset, so the message can show the record before and after.
                int owned = ProgressionState.Current.Owned.Count;
                long earlierXp = ProgressionState.Current.Xp;
                (bool accepted, string _, string reason) = ProgressionState.Reset();
                if (accepted)
                {
                    // Waits only when the reset was accepted. A refused reset is reported and ends
                    // the test just below.
                    yield return WaitFor(() => ProgressionState.Current.Owned.Count == 0 && ProgressionState.Current.Xp == 0, 15f);
                }
                Check(accepted && ProgressionState.Current.Owned.Count == 0 && ProgressionState.Current.Xp == 0,
                    $"progression.reset clears an earlier run's record (accepted {accepted}, reason {reason ?? "none"}; {owned} skills and {earlierXp} XP before, {ProgressionState.Current.Owned.Count} and {ProgressionState.Current.Xp} after)");
                if (!accepted)
                {
                    yield break;
                }
            }
            // The page reads the config the server serves; whatever its ground, it must read as a tree.
            Check(remote.Tree is not null && remote.Error is null, "the config in force reads as a tree (" + remote.Error + ")");
            // One real earn, sized from the tree's level table, so the authority pays out skill points.
            long xp = ProgressionState.Current.Xp;
            // Grants the third entry of the level table when there are more than two entries,
            // otherwise 1 XP. For a table {0, 100, 250} it adds 250.
            long addXp = remote.Tree is { } added && added.LevelXp.Length > 2 ? added.LevelXp[2] : 1;
            ProgressionState.AddXp(addXp);
            // The goal is the XP from before plus the grant; after a reset the starting XP is 0.
            yield return WaitFor(() => ProgressionState.Current.Xp >= xp + addXp, 15f);
            Check(remote.Progress.PointsFree >= 1, $"Add XP on the server gives skill points (level {remote.Progress.Level}, {remote.Progress.PointsFree} points)");
            yield return Press(Key.K);
            yield return Frames(8);
            Check(hud.SkillsOpen, "K opens the page on the server's record");
            // A click on the skill opens its details, and holding the Learn button learns it on the server.
            yield return ClickInterface(hud.SkillTileForTest("fence-sturdy-1"));
            yield return Frames(4);
            // Holds the button for HighlightPeriod with no per-frame action and no capture.
            yield return HoldSkillUnlock(hud.SkillsPageForTest?.Q<Button>("skills-unlock"), HighlightPeriod);
            yield return WaitFor(() => ProgressionState.Current.Owned.Contains("fence-sturdy-1"), 15f);
            Check(ProgressionState.Current.Owned.Contains("fence-sturdy-1"),
                "Holding the learn button reaches the authority: its record owns Sturdy Rails");
            yield return Frames(6);
            // The "tt-owned" class on the tile is how the page marks a learned skill.
            Check(hud.SkillTileForTest("fence-sturdy-1")?.ClassListContains("tt-owned") == true, "the page draws the server's unlock as learned");
            yield return SaveWindow("skills-9-server-unlock");
            hud.CloseDialogsForTest();
            yield return Frames(4);
            hud.OpenSkills(true);
            yield return Frames(8);
            // The click goes to the tile's box, the element the page listens on.
            yield return ClickInterface(hud.SkillTileForTest("fence-woodpile-2")?.Q(className: "tt-box"));
            // The Dev tree's change reaches the authority, cascades included.
            yield return WaitFor(() => ProgressionState.Current.DevNodes?.Contains("fence-woodpile-2") == true, 15f);
            // Besides the clicked node, the record must also hold woodpile-1 and the Sturdy Rails
            // bought earlier.
            Check(ProgressionState.Current.DevNodes?.Contains("fence-woodpile-1") == true
                && ProgressionState.Current.DevNodes.Contains("fence-sturdy-1"),
                "the Dev tree's change reaches the authority with its cascade and the bought skills");
            yield return Frames(4);
            yield return SaveWindow("skills-10-server-dev");
            // The button is found by its exact text. Nothing else identifies it.
            Button back = hud.SkillsPageForTest?.Query<Button>().ToList().FirstOrDefault(b => b.text == "Back to my own skills");
            yield return ClickInterface(back);
            // A null DevNodes list is what marks the Dev tree as off in the record.
            yield return WaitFor(() => ProgressionState.Current.DevNodes == null, 15f);
            Check(ProgressionState.Current.DevNodes == null, "“Back to my own skills” turns the authority's Dev tree off");
            hud.CloseDialogsForTest();
        }

        /// <summary>
        /// Holds the page's Hold to learn button down for a stretch of time or a number of frames, calling each every frame and,
        /// when asked, saving one capture of the window while it is held, then releases.
        /// </summary>
        private IEnumerator HoldSkillUnlock(VisualElement button, float seconds, System.Action each = null, string capture = null, int maxFrames = int.MaxValue)
        {
            // A missing button is recorded as a failed check rather than skipped quietly.
            if (button == null)
            {
                Check(false, "the learn button to hold exists");
                yield break;
            }
            // Scrolled into view first, so the point picked on it is inside the visible page.
            yield return ScrollIntoView(button);
            Vector2? at = InterfaceClick.PointOn(button);
            // When no point can be found, WhyNot's text explains why in the failure message.
            Check(at.HasValue, "the pointer reaches the learn button (" + InterfaceClick.WhyNot(button) + ")");
            if (!at.HasValue)
            {
                yield break;
            }
            // The synthetic down and up events both use this same local point, so the release
            // lands where the press did.
            Vector2 local = button.WorldToLocal(at.Value);
            InterfaceClick.Pointer(button, EventType.MouseDown, local);
            // Real time, not scaled game time, so a paused or slowed game does not stretch the
            // hold.
            float start = Time.realtimeSinceStartup;
            // The capture is taken once, a little into the hold, while the button still shows it held.
            bool saved = capture == null;
            int frames = 0;
            // Ends on whichever comes first, the time or the frame count. The default maxFrames
            // leaves only the time limit.
            while (Time.realtimeSinceStartup - start < seconds && frames < maxFrames)
            {
                each?.Invoke();
                // The capture is taken once, after 0.28 s, and time spent saving counts toward the
                // hold.
                if (!saved && Time.realtimeSinceStartup - start > 0.28f)
                {
                    saved = true;
                    yield return SaveWindow(capture);
                }
                yield return null;
                frames++;
            }
            // The release is sent only while the button is still attached to a panel; a button
            // removed during the hold gets no MouseUp.
            if (button.panel != null)
            {
                InterfaceClick.Pointer(button, EventType.MouseUp, local);
            }
            // A few frames after the release let the page react before the caller reads it.
            yield return Frames(3);
        }

        /// <summary>
        /// Joins label texts, and "→" for each "tt-row-arrow" element, in tree order. A row reading
        /// "Oak", arrow, "Plank" gives "Oak → Plank".
        /// </summary>
        private static string RowText(VisualElement row)
            => string.Join(" ", row.Query().ToList().Where(e => e is Label || e.ClassListContains("tt-row-arrow")).Select(e => e is Label l ? l.text : "→"));

        /// <summary>
        /// NoWrap and Pre keep a name on one line; every other white-space value lets it wrap.
        /// </summary>
        private static bool NameWraps(Label name)
        {
            var space = name.resolvedStyle.whiteSpace;
            return space != WhiteSpace.NoWrap && space != WhiteSpace.Pre;
        }

        /// <summary>
        /// A one-line name must fit its full width in the content box, with 0.5 pt of slack. A
        /// wrapping name fails when any single word is wider than the box, e.g. a 104 pt word in a
        /// 100 pt box. Otherwise its wrapped height at the box width must fit the box height.
        /// </summary>
        private static bool NameFits(Label name)
        {
            Rect box = name.contentRect;
            if (!NameWraps(name))
            {
                return name.MeasureTextSize(name.text, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).x <= box.width + 0.5f;
            }
            if (name.text.Split(' ').Any(w => name.MeasureTextSize(w, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).x > box.width + 0.5f))
            {
                return false;
            }
            return name.MeasureTextSize(name.text, box.width, VisualElement.MeasureMode.Exactly, 0, VisualElement.MeasureMode.Undefined).y <= box.height + 0.5f;
        }

        /// <summary>True when every size falls within what one physical pixel holds at the element's panel scale, and there is at least one.</summary>
        private static bool OneSize(IEnumerable<(float width, float height)> sizes, VisualElement on)
        {
            List<(float width, float height)> have = sizes.ToList();
            if (have.Count == 0)
            {
                return false;
            }
            // The tolerance is one physical pixel in points plus 0.1. At 2 px a point, 0.5 + 0.1 =
            // 0.6 pt, so widths from 30 to 30.6 all count as one size.
            float pixel = 1f / Mathf.Max(0.01f, on?.panel?.scaledPixelsPerPoint ?? 1f) + 0.1f;
            return have.Max(s => s.width) - have.Min(s => s.width) <= pixel && have.Max(s => s.height) - have.Min(s => s.height) <= pixel;
        }

    }
}
