/*
 * Walks a live interface through its menu path as one coroutine. It first closes any page and
 * works out Frame 5's resting bands for the current size, real or simulated, which gives the Back
 * corner box that later checks share. It then opens the menu card, each room behind it, Skills,
 * the Seed Bank and Dev, checks their layout (rooms through CheckRoom) and closes them again with
 * a tap, ×, Back or three fingers. Each step waits on the hud's state or on a few frames before it
 * checks, because the panel lays out and switches pages on later frames. ThreeFingerTap drives the
 * touchscreen with queued raw state events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Torlavex.UI;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// The steps depend on order: each press starts from the state the last step left. After
        /// Skills and after the Seed Bank, the Menu is pressed again before the next row is used.
        /// </summary>
        IEnumerator MenusRooms5Steps()
        {
            var hud = bootstrap.Interface;
            // Pages are closed first so that bands and positions are measured on the bare frame;
            // three frames give the panel time to lay out again.
            hud.ClosePagesForTest();
            yield return Frames(3);
            var panel = hud.InterfaceRoot.worldBound;
            var simulated = InterfaceLayout.Simulated;
            // A simulated layout's size takes the place of the panel's own bounds, so the corner
            // box matches the size being simulated rather than the device's.
            var rest = Frame5Layout.Rest(simulated.HasValue ? simulated.Value.Width : panel.width,
                simulated.HasValue ? simulated.Value.Height : panel.height,
                InterfaceLayout.SafeInsets(hud.Panel.scale),
                InterfaceLayout.CornerRadius(hud.Panel.scale), InterfaceLayout.Tablet,
                null, null, null, null,
                hud.Frame5DogsShownForTest, hud.Frame5MapShownForTest);
            // Rest returns named bands relative to the panel. Adding the panel's position puts the
            // Back band in world space, the space the worldBound checks use: with the panel at
            // (10, 20) and the band at (300, 40), the box starts at (310, 60).
            var backBand = rest["Back"];
            var cornerBox = new Rect(panel.position + backBand.position, backBand.size);
            // One path opens every page: the menu card appears, a row opens the one behind it, ×
            // closes that page back to the card, and a second × closes the card. The field is
            // still there, under everything.
            yield return MenusPress(FrameCell("frame-menu"), "Menu");
            // The card is found by its class, not by name, anywhere in the interface.
            var card = InterfaceElementAny(e => e.ClassListContains("fr5-menu-card"));
            Check(hud.PageName == "menu" && card != null, "Menu opens its card (page " + (hud.PageName ?? "none") + ")");
            // Every later step presses rows on the card, so without it the walk stops here.
            if (card == null) yield break;
            Check(!Hud.WorldCovered, "the field goes on under the Menu's card");
            var rowsTop = UQueryExtensions.Q(card, null, "fr-page-column").worldBound.yMin;
            var backOnCard = VisibleBack();
            // The disc's centre must sit at least 15 above the rows' top, with half a point of
            // slack: with rows at 100, the centre may be at most 85.5.
            Check(backOnCard != null && backOnCard.worldBound.center.y + 15f <= rowsTop + 0.5f,
                "the card's × disc stays above its rows (" + VisibleBack()?.worldBound + ", rows at " + rowsTop.ToString("0.#") + ")");
            // The row checks below need at least six rows, each within FallFrameStepLimit of 44 in
            // height.
            var rows = UQueryExtensions.Query(card, null, "fr-page-row").ToList();
            // One layout for every screen: the card's rows stand at 44 and keep their one
            // line, and a row has no subtitle at all.
            Check(rows.Count >= 6 && rows.All(r => Mathf.Abs(r.layout.height - 44f) < FallFrameStepLimit),
                "the card's rows stand at a 44 pt pitch (" + string.Join(", ", rows.Select(r => r.name + " " + r.layout.height.ToString("0.#"))) + ")");
            Check(UQueryExtensions.Query(card, null, "fr5-menu-column").ToList().Count == 2, "the card has two columns");
            Check(UQueryExtensions.Query(card, null, "fr-page-detail").ToList().All(e => e.resolvedStyle.display == DisplayStyle.None),
                "the card's rows have no subtitles");
            // A label under 26 in height is taken as one line of text.
            Check(rows.SelectMany(r => UQueryExtensions.Query<Label>(r, null, "fr-page-label").ToList())
                    .All(l => l.layout.height < 26f), "each of the card's rows keeps one line");
            // The Seed pouch lives behind Assign, the Graphics switch in Dev's Graphics panel.
            Check(InterfaceElementAny(e => e.name == "menu-pouch") == null, "the card has no Seed pouch row: Assign opens the list");
            Check(InterfaceElementAny(e => e.name == "menu-graphics") == null && InterfaceElementAny(e => e.name == "menu-mission-chip") == null, "the card has no switches: the chip's is in Settings, the Graphics panel's in Dev › Graphics");
            yield return MenusSnapshot("menus-card-" + MenusLayout);

            // A tap past the card's edge closes it.
            var backdrop = InterfaceElementAny(e => e.name == "page-menu");
            // The tap lands on the page-menu backdrop, 8 points left of the card's edge and at its
            // vertical centre, so it hits the backdrop and not the card.
            yield return TapInterface(backdrop, "beside the Menu's card", false, false,
                new Vector2(card.worldBound.xMin - 8f, card.worldBound.center.y), null);
            // The check after the wait reads the state again, so its result does not depend on how
            // the wait ended.
            yield return WaitFor(() => !hud.PageOpen, 2f);
            Check(!hud.PageOpen, "a tap beside the card closes it (page " + (hud.PageName ?? "none") + ")");

            // × closes the card, on every screen.
            yield return MenusPress(FrameCell("frame-menu"), "Menu, again");
            yield return MenusPress(VisibleBack(), "× on the Menu's card");
            yield return WaitFor(() => !hud.PageOpen, 2f);
            Check(!hud.PageOpen, "× closes the card");

            // Each page opens from its row and closes back to the card, on every
            // screen. It hides the field. Settings has no chip switch (the mission
            // box shows on every touch layout) nor Graphics (a Dev tool, r1838). Back is
            // one × at the card's corner, the same band on every screen.
            yield return MenusPress(FrameCell("frame-menu"), "Menu, for the rooms");
            // Each entry pairs a card row's element name with the PageName that row should open.
            var pages = new[] {
                (row: "menu-missions", name: "missions"),
                (row: "menu-settings", name: "settings"),
                (row: "menu-help", name: "help"),
                (row: "menu-credits", name: "credits")
            };
            foreach (var page in pages) {
                yield return MenusPress(FrameCell(page.row), page.row);
                // Four frames let the room lay out before CheckRoom measures it.
                yield return Frames(4);
                Check(hud.PageName == page.name, page.row + " opens " + page.name + " (page " + (hud.PageName ?? "none") + ")");
                CheckRoom(page.name, cornerBox);
                Check(Hud.WorldCovered, page.name + " hides the field");
                // Only the settings room gets this extra check.
                if (page.name == "settings") Check(FrameCell("menu-mission-chip") == null && FrameCell("menu-graphics") == null, "Settings has no chip switch (the mission box shows on every touch layout) and no Graphics switch (a Dev tool, r1838)");
                yield return MenusSnapshot("menus-room-" + page.name + "-" + MenusLayout);
                yield return MenusPress(VisibleBack(), "Back in " + page.name);
                // Back from a room should land on "menu", not close everything, so the next row
                // can be pressed straight away.
                yield return WaitFor(() => hud.PageName == "menu", 2f);
                Check(hud.PageName == "menu", "Back in " + page.name + " returns to the card (page " + (hud.PageName ?? "none") + ")");
            }

            // Skills opens from its own row on the card; its Back closes it back to the card.
            var skillsRow = FrameCell("menu-skills");
            // The Skills row can be absent; a Skip is recorded in its place instead of failing.
            if (skillsRow != null)
            {
                yield return MenusPress(skillsRow, "Skills on the card");
                yield return WaitFor(() => hud.SkillsOpen, 2f);
                var skillsBack = InterfaceElementAny(e => e.name == "skills-back");
                Check(hud.SkillsOpen && skillsBack != null && cornerBox.Contains(skillsBack.worldBound.center),
                    "Skills' Back stands in the upper right corner (" + skillsBack?.worldBound + ", the plan's Back " + cornerBox + ")");
                yield return MenusSnapshot("menus-room-skills-" + MenusLayout);
                // The room's own check: its title and rows fit the panel width, and
                // its detail card opens where the room stands and fits it too.
                yield return SkillsRoomFit((LaunchArguments.Value("-phoneProfile") ?? MenusLayout) + " room");
                yield return MenusPress(skillsBack, "Back in Skills");
                yield return WaitFor(() => !hud.SkillsOpen, 2f);
                Check(!hud.SkillsOpen, "Back closes Skills");
                yield return MenusPress(FrameCell("frame-menu"), "Menu, after Skills");
            }
            else Skip("Skills as a room", "this world has no economy: run on an authority with --features progression");

            // Seed Bank (r1999) opens from its own card row and closes back there too, and its
            // Back stands in the one corner every page shares.
            yield return MenusPress(FrameCell("menu-seed-bank"), "Seed Bank on the card");
            yield return WaitFor(() => hud.SeedBankShown, 2f);
            yield return Frames(4);
            var bankBack = InterfaceElementAny(e => e.name == "seed-bank-back");
            // An empty list from InterfaceOverlap.Find means no overlap; the failure message lists
            // at most the first four entries.
            var bankOverlap = InterfaceOverlap.Find(hud.InterfaceRoot);
            // Back must carry way-back, have its centre in the shared corner box, be at least 44
            // by 44 in layout and be on screen.
            Check(hud.SeedBankShown && bankBack != null && bankBack.ClassListContains("way-back")
                    && cornerBox.Contains(bankBack.worldBound.center) && bankBack.layout.width >= 44f && bankBack.layout.height >= 44f && OnScreen(bankBack),
                "the Seed Bank's Back disc stands in the upper right corner (" + bankBack?.worldBound + ", the plan's Back " + cornerBox + ")");
            Check(bankOverlap.Count == 0, "the Seed Bank has no overlap with its Back disc (" + string.Join(" | ", bankOverlap.Take(4)) + ")");
            yield return MenusSnapshot("menus-room-seed-bank-" + MenusLayout);
            yield return MenusPress(bankBack, "Back in the Seed Bank");
            yield return WaitFor(() => !hud.SeedBankShown, 2f);
            Check(!hud.SeedBankShown, "Back closes the Seed Bank");
            yield return MenusPress(FrameCell("frame-menu"), "Menu, after the Seed Bank");

            // Dev is last in the chain of rooms.
            var devRow = FrameCell("menu-dev");
            // When there is no Dev row, the block is skipped and nothing is recorded for it.
            if (devRow != null)
            {
                yield return MenusPress(devRow, "Dev on the card");
                yield return WaitFor(() => hud.PageName == "dev", 2f);
                yield return Frames(4);
                var devBack = VisibleBack();
                var devOverlap = InterfaceOverlap.Find(hud.InterfaceRoot);
                Check(hud.PageName == "dev" && devBack != null && devBack.ClassListContains("way-back")
                        && cornerBox.Contains(devBack.worldBound.center) && devBack.layout.width >= 44f && devBack.layout.height >= 44f && OnScreen(devBack),
                    "Dev's Back disc stands in the upper right corner (" + devBack?.worldBound + ", the plan's Back " + cornerBox + ")");
                Check(devOverlap.Count == 0, "the Dev page has no overlap with its Back disc (" + string.Join(" | ", devOverlap.Take(4)) + ")");
                yield return MenusSnapshot("menus-room-dev-" + MenusLayout);
                yield return MenusPress(devBack, "Back in Dev");
                yield return WaitFor(() => hud.PageName == "menu", 2f);
                Check(hud.PageName == "menu", "Back in Dev returns to the card (page " + (hud.PageName ?? "none") + ")");
            }

            // A three-finger tap closes the room behind the card, then the card.
            yield return MenusPress(FrameCell("menu-help"), "menu-help, for the three-finger tap");
            // The first tap should only close the help room and leave the card open; the second
            // should close the card.
            yield return ThreeFingerTap(() => hud.PageName == "menu");
            yield return WaitFor(() => hud.PageName == "menu", 2f);
            Check(hud.PageName == "menu", "a three-finger tap closes the room (page " + (hud.PageName ?? "none") + ")");
            yield return ThreeFingerTap(() => !hud.PageOpen);
            yield return WaitFor(() => !hud.PageOpen, 2f);
            Check(!hud.PageOpen, "a three-finger tap closes the card (page " + (hud.PageName ?? "none") + ")");

            // Three fingers on the card's own rows must close the card and open no room behind it.
            yield return MenusPress(FrameCell("frame-menu"), "Menu, for three fingers on its rows");
            // Exactly three rows are passed, so the fingers land on those rows' centres. The five
            // frames give a wrongly opened room time to show as an open page.
            yield return ThreeFingerTap(() => !hud.PageOpen,
                FrameCell("menu-help"), FrameCell("menu-credits"), FrameCell("menu-settings"));
            yield return Frames(5);
            Check(!hud.PageOpen, "three fingers on the card's rows close the card and open no room (page " + (hud.PageName ?? "none") + ")");

            // A three-finger tap closes the seed list too.
            yield return MenusPress(FrameCell("frame-assign"), "Assign, for the three-finger tap");
            // The list must be shown before the gesture, or the closing check would pass
            // trivially.
            yield return WaitFor(() => hud.PouchListShown, 2f);
            Check(hud.PouchListShown, "Assign opens the seed list");
            if (!hud.PouchListShown) yield break;
            yield return ThreeFingerTap(() => !hud.PouchListShown);
            yield return WaitFor(() => !hud.PouchListShown, 2f);
            Check(!hud.PouchListShown, "a three-finger tap closes the list");
        }

        /// <summary>
        /// Back elements may stay in the tree for several pages, so only the one attached to a
        /// panel and laid out with nonzero width counts. Gives null when none is visible.
        /// </summary>
        VisualElement VisibleBack() =>
            InterfaceElementAny(e => e.name == "page-back" && e.panel != null && e.worldBound.width > 0f);

        // A page's checks: its scroll column stands within its width limit, it stands on the
        // room fill, its scroll line has no arrows, and its Back stands in Frame 5's
        // Back band.
        void CheckRoom(string name, Rect cornerBox)
        {
            // A room's root is named "page-" plus its name, for example "page-settings".
            var page = InterfaceElementAny(e => e.name == "page-" + name);
            var back = VisibleBack();
            var column = page != null ? page.Q(null, "fr-page-column") : null;
            var scroller = page != null ? page.Q<ScrollView>() : null;
            Check(page != null && back != null && column != null && scroller != null, name + " has its parts");
            // The checks below use all four parts, so the method returns once the combined check
            // has recorded which case failed.
            if (page == null || back == null || column == null || scroller == null) return;
            CheckFrame5OnScreen("the " + name + " room", page, false);
            var panel = bootstrap.Interface.InterfaceRoot.worldBound;
            var backShot = back.worldBound;
            var screen = Frame5Screen(panel);
            // Back's bounds must lie within the panel's origin plus Frame5Screen's size, widened
            // by ClickRiseRatio on every side.
            Check(backShot.xMin >= panel.x - ClickRiseRatio && backShot.yMin >= panel.y - ClickRiseRatio && backShot.xMax <= panel.x + screen.x + ClickRiseRatio && backShot.yMax <= panel.y + screen.y + ClickRiseRatio,
                name + "'s Back stands whole on the " + screen.x.ToString("0.#") + "×" + screen.y.ToString("0.#") + " screen (" + backShot + ")");
            // The room stands on the page fill (r1330), whole.
            var pageFill = page.resolvedStyle.backgroundColor;
            var pageColor = UiPalette.Color("page");
            // The summed red, green and blue difference must be under 0.02 and the fill nearly
            // opaque: being off by 0.01 on both red and green already fails.
            Check(Mathf.Abs(pageFill.r - pageColor.r) + Mathf.Abs(pageFill.g - pageColor.g) + Mathf.Abs(pageFill.b - pageColor.b) < 0.02f && pageFill.a > 0.99f,
                name + " stands on the room fill (" + pageFill + ", not " + pageColor + ")");
            // One layout for every screen (r1352): the page's title fits its row below the
            // safe top, and its Back corner is the shared one.
            var pageTitle = UQueryExtensions.Q(page, null, "fr-page-title");
            // The title may be taller than its row's content height by at most half a point.
            Check(pageTitle != null && pageTitle.parent.contentRect.height >= pageTitle.layout.height - 0.5f,
                name + "'s title fits its row under the safe top (" + pageTitle?.layout + ", row " + pageTitle?.parent.contentRect + ")");
            Check(cornerBox.Contains(back.worldBound.center), name + "'s Back stands in the upper right corner (" + back.worldBound + ", the plan's Back " + cornerBox + ")");
            // The shared width limit (r1382): 620 on a phone, 960 on the tablet profiles.
            int textWidth = bootstrap.Interface.TabletSizes ? VegShadowWidth : 620;
            // The slack is half a point plus one pixel expressed in points. At scale 2 that is 0.5
            // + 0.5, so a 620 limit allows 621. The Max keeps a zero scale from dividing by zero.
            Check(column.layout.width <= textWidth + 0.5f + 1f / Mathf.Max(0.01f, bootstrap.Interface.Panel.scale),
                name + "'s column fits its sizes' width limit (" + column.layout.width.ToString("0.#") + " of " + textWidth + " pt)");
            // All pages keep their column left of Back's square.
            Check(column.worldBound.xMax <= back.worldBound.xMin + 0.5f,
                name + "'s column leaves Back's corner clear (" + column.worldBound + ", Back " + back.worldBound + ")");
            var line = scroller.verticalScroller;
            // The arrows must be hidden. The width is checked only while the scroll line shows,
            // and the limit of 4 leaves room for rounding above 3.
            Check(line.lowButton.resolvedStyle.display == DisplayStyle.None && line.highButton.resolvedStyle.display == DisplayStyle.None,
                name + "'s scroll line has no arrows");
            if (line.resolvedStyle.display != DisplayStyle.None)
                Check(line.resolvedStyle.width <= 4f, name + "'s scroll line is 3 pt wide (" + line.resolvedStyle.width.ToString("0.#") + ")");
        }

        // Three fingers together, held and released: on the given rows, or else a few
        // hundredths of the screen width apart near its bottom. A long frame taps again.
        IEnumerator ThreeFingerTap(Func<bool> closed, params VisualElement[] rows)
        {
            // Positions are in screen pixels, the space the touch state events use.
            var at = new Vector2[3];
            // Row centres are used only when exactly three rows are given. Otherwise the fingers
            // sit at 96% of the screen height, SwayCalmLevel of the width apart from the first,
            // 0.04 of the width apart from each other: 40 pixels on a 1000-pixel-wide screen.
            for (int i = 0; i < at.Length; i++)
                at[i] = rows.Length == at.Length ? PanelCenter(rows[i])
                    : new Vector2(Screen.width * (SwayCalmLevel + i * 0.04f), Screen.height * 0.96f);
            // At most four gestures are sent; if all run long, the method ends without reporting,
            // and the caller's own check records the result.
            for (int tries = 0; tries < 4; tries++) // a long frame taps again rather than failing the brief gesture
            {
                float began = Time.unscaledTime;
                for (int i = 0; i < at.Length; i++)
                    InputSystem.QueueStateEvent(touchscreen, new TouchState { touchId = 41 + i, phase = UnityEngine.InputSystem.TouchPhase.Began, position = at[i] });
                yield return Frames(2);
                for (int i = 0; i < at.Length; i++)
                    InputSystem.QueueStateEvent(touchscreen, new TouchState { touchId = 41 + i, phase = UnityEngine.InputSystem.TouchPhase.Ended, position = at[i] });
                // Unscaled time measures the real hold across the two frames, whatever the game's
                // time scale.
                float took = Time.unscaledTime - began;
                yield return Frames(3);
                // The retry happens only when the page is still open and the hold took over half a
                // second. A quick tap that did not close anything is not repeated; the caller's
                // check reports it.
                if (closed() || took <= 0.5f) yield break; // a long frame took the gesture: tap again
                UnityEngine.Debug.Log("SelfTest: the frames were long: the three-finger tap took " + took.ToString("0.00") + " s, so it taps again.");
            }
        }

        // One screen-point of rounding, padded: the layout left and the world bound right
        // differ on a fractional scale.
        static float RoundSheetSlack(Hud hud) =>
            1f / Mathf.Max(0.01f, hud.InterfaceRoot.panel?.scaledPixelsPerPoint ?? 1f) + 0.5f;
    }
}
