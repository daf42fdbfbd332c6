/*
 * Drives the HUD as a player would, in one coroutine: it opens the Dev panel's Graphics pull-out
 * from its entry, then checks the pull-out's layout, contents and switches, and the Test maps
 * window it opens. Each step changes shared HUD state, such as open flags, the panel scale, scroll
 * offsets, the pinned wind and the weather choice. It then waits frames or real time before
 * measuring world bounds, so the order of the steps matters. Later steps restore the scale, the
 * scroll offsets, the other pull-outs and the weather choice, so the closing checks on the Dev
 * panel run on a settled layout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;
using Button = UnityEngine.UIElements.Button;

namespace Torlavex.Play
{
    /// <summary>
    /// A self-test of the Dev panel's Graphics pull-out, opened from a
    /// "▶ Graphics" entry in the Dev panel. It checks the pull-out's place
    /// beside the Dev panel, its headings, switches and tooltips, its wind
    /// switch, the Test maps window it opens, its fit in a 360 pt window, its
    /// place among the other pull-outs, its weather cells and how it follows
    /// the Dev panel opening and closing.
    /// </summary>
    public sealed partial class PlayerSelfTest
    {
        /// <summary>The Dev › Graphics pull-out under test: its entry, its panel
        /// element and where the panel stands against the Dev panel.</summary>
        private IEnumerator GraphicsPanelTest()
        {
            Hud hud = bootstrap.Interface;
            // The Dev panel's bounds are the reference for where the pull-out must stand, both
            // here and after the Dev panel is reopened.
            VisualElement devPanel = hud.DevPanelElement;

            // The graphics switches live in the pull-out, not in the Dev panel's
            // list, and so does the time-of-day slider.
            string[] graphicsToggleTexts = { "Freeze day/night cycle", "Temporal anti-aliasing", "Wind follows the weather" };
            // For each expected switch label, this searches every "dev-toggle" in the Dev panel's
            // scroll list, and collects any match so the message names the switches still listed
            // there.
            var listedGraphics = graphicsToggleTexts.Where(t =>
                hud.DevPanelScroll.Query<Toggle>(className: "dev-toggle").ToList().Exists(toggle => toggle.text == t)).ToList();
            Check(listedGraphics.Count == 0, "the Dev panel's list holds no graphics switch (" + string.Join(", ", listedGraphics) + ")");
            // First() returns null when the query finds nothing, so null means the list holds no
            // "dev-slider" slider.
            Check(hud.DevPanelScroll.Query<Slider>(className: "dev-slider").First() == null, "the Dev panel's list holds no time-of-day slider");

            // The entry sits in the Dev panel.
            Button entry = Find(e => e is Button && e.ClassListContains("graphics-toggle")) as Button;
            // The null test comes first, so the text and tooltip are read only when the entry
            // exists; the message uses entry?.text for the same reason.
            Check(entry != null && entry.text == "▶ Graphics" && !string.IsNullOrEmpty(entry.tooltip),
                "the Dev panel has a \"▶ Graphics\" entry with a tooltip (" + entry?.text + ")");
            // The click is yielded so it completes before the refresh and the wait below.
            yield return Activate(entry, "▶ Graphics");

            // …and from that click, the panel opens beside it.
            hud.ForceRefresh();
            // The wait uses real time, which keeps counting even when the game's time scale is
            // zero.
            yield return new WaitForSecondsRealtime(CloseLookDown);
            VisualElement panel = hud.GraphicsPanelElement;
            // The entry's arrow turns from ▶ to ▼ when the pull-out opens, so its text is a second
            // check of the open state.
            Check(hud.GraphicsPanelOpen && entry?.text == "▼ Graphics", "the Graphics pull-out opens (" + entry?.text + ")");
            // The 1 pt slack allows the pull-out's left edge to touch the Dev panel's right edge
            // after rounding. The corner is tested at max minus one because Rect.Contains excludes
            // xMax and yMax, so a panel ending exactly at the screen edge would otherwise fail.
            Check(panel.worldBound.xMin >= devPanel.worldBound.xMax - 1f &&
                  hud.InterfaceRoot.worldBound.Contains(panel.worldBound.min) &&
                  hud.InterfaceRoot.worldBound.Contains(panel.worldBound.max - Vector2.one),
                $"the pull-out sits beside the Dev panel, on the screen ({panel.worldBound}, Dev panel {devPanel.worldBound})");
            var headings = panel.Query<Label>(className: "pull-out-heading").ToList()
                .Select(l => l.text).ToList();
            string[] expectedHeadings = { "Time of day", "Weather", "Anti-aliasing", "Wind" };
            // SequenceEqual tests order as well as content, so an extra, missing or reordered
            // heading fails.
            Check(headings.SequenceEqual(expectedHeadings), "it has this platform's Graphics headings (expected " +
                string.Join(", ", expectedHeadings) + "; shown " + string.Join(", ", headings) + ")");
            foreach (string text in graphicsToggleTexts)
            {
                // StartsWith matches a label that carries more text after the switch name; First
                // gives null when no label matches.
                Label label = panel.Query<Label>().Where(l => l.text.StartsWith(text)).First();
                VisualElement toggleRow = label?.parent;
                // A switch's row is normally the label's parent, but when that row sits inside a
                // "graphics-restart-row" the tooltip is read from the outer restart row.
                VisualElement row = toggleRow?.parent is { } restartRow && restartRow.ClassListContains("graphics-restart-row") ? restartRow : toggleRow;
                // When toggleRow is null the first test is false, so row.tooltip is never read.
                Check(toggleRow?.Q<Toggle>() != null && !string.IsNullOrEmpty(row.tooltip), $"it holds \"{text}\" with a tooltip");
                // A missing label has already failed the check above, so the width check is
                // skipped rather than repeated.
                if (label != null) Check(
                    label.worldBound.xMax <= panel.worldBound.xMax + 1f,
                    $"\"{text}\" fits inside the pull-out ({label.worldBound.xMax:0} ≤ {panel.worldBound.xMax:0})");
            }
            // The time-of-day slider sits in the pull-out.
            Check(panel.Q<Slider>() != null && !string.IsNullOrEmpty(panel.Q<Slider>().parent.tooltip),
                "it holds the time-of-day slider with a tooltip");

            // None of the engineering switches stays in the panel, and none are
            // listed among the restart rows' reasons.
            string[] movedOut = { "Ground bounce light", "Ambient occlusion", "Quality tier", "Sun shadows", "Separate cull passes", "Follow portrait", "Vertical sync", "Far land and sea" };
            // A switch counts as stayed if a pull-out label starts with its name, or if a restart
            // row's tooltip lists the name plus a full stop among its reasons.
            var stayed = movedOut.Where(text =>
                panel.Query<Label>().Where(l => l.text == text || l.text.StartsWith(text)).First() != null ||
                panel.Query<VisualElement>(className: "graphics-restart-row").ToList()
                    .Any(row => row.tooltip?.Contains(text + ".") == true)).ToList();
            Check(stayed.Count == 0, "it holds none of the engineering switches, which are launch arguments now (" + string.Join(", ", stayed) + ")");

            // The wind switch turns off from the pull-out, pinning the wind, and
            // back on from the same spot.
            Label windLabel = panel.Query<Label>().Where(l => l.text == "Wind follows the weather").First();
            // When the label or its toggle is missing, the whole wind step is skipped and no check
            // is recorded.
            Toggle wind = windLabel?.parent?.Q<Toggle>();
            if (wind != null)
            {
                Submit(wind);
                yield return Frames(3);
                // Three frames after the first submit, the wind must be pinned and the switch off;
                // the second submit must undo both.
                Check(SiteWind.Pinned.HasValue && !wind.value, $"Wind follows the weather switches off from the pull-out (pinned at {SiteWind.Pinned})");
                Submit(wind);
                yield return Frames(3);
                Check(!SiteWind.Pinned.HasValue && wind.value, "and back on");
            }
            yield return Snapshot("graphics-panel");

            // The pull-out's last row opens the Test maps window, which stands on
            // the screen and closes with its ×.
            Button maps = hud.TestMapsEntryForTest;
            // Only displayed children of the entry's container are counted, so a hidden sibling
            // placed after the entry does not stop it from being last.
            var menuRows = maps?.parent?.Children().Where(Displayed).ToList();
            Check(maps != null && Displayed(maps) && menuRows?.LastOrDefault() == maps && maps.text == "Test maps…" && !string.IsNullOrEmpty(maps.tooltip),
                "the pull-out's last row is \"Test maps…\" with a tooltip (" + menuRows?.LastOrDefault()?.name + ", " + maps?.text + ")");
            if (maps != null)
            {
                yield return Activate(maps, "Test maps…");
                yield return Frames(3);
                VisualElement testMapsWindow = hud.TestMapsWindowForTest;
                // A missing window gives an empty list, so the message below can still be built.
                var items = testMapsWindow?.Query<Button>(className: "test-map-button").ToList().Select(b => b.text).ToList() ?? new List<string>();
                Check(testMapsWindow != null && items.SequenceEqual(new[] { "Graphics test map" }) && !string.IsNullOrEmpty(hud.GraphicsMapEntryForTest?.tooltip),
                    "Test maps… opens the Test maps window, which lists Graphics test map with a tooltip (" + string.Join(", ", items) + ")");
                Rect screen = hud.InterfaceRoot.worldBound;
                Check(testMapsWindow != null && screen.Contains(testMapsWindow.worldBound.min) && screen.Contains(testMapsWindow.worldBound.max - Vector2.one),
                    $"the window stands on the screen ({testMapsWindow?.worldBound}, screen {screen})");
                yield return Snapshot("graphics-test-maps");
                yield return Activate(testMapsWindow?.Q<Button>("dialog-close"), "the Test maps window's ×");
                Check(hud.TestMapsWindowForTest == null && hud.GraphicsPanelOpen, "its × closes the window and leaves Dev › Graphics open");
                // The list goes back to its top before the scale changes below.
                hud.GraphicsPanelScroll.scrollOffset = Vector2.zero;
                yield return Frames(3);
            }

            // In a 360 pt window the pull-out ends inside the window and its last
            // row scrolls into view.
            float previousScale = hud.Panel.scale;
            // Dividing the screen's pixel height by 360 makes the interface 360 pt tall; for
            // example, on a 1080 px screen the scale is 3.
            hud.Panel.scale = Screen.height / 360f;
            hud.ForceRefresh();
            yield return Frames(12);
            // The second refresh runs after the new scale has had frames to lay out, and the
            // following frames let that pass settle before anything is measured.
            hud.ForceRefresh();
            yield return Frames(4);
            ScrollView list = hud.GraphicsPanelScroll;
            // If the Test maps entry is missing or hidden, the restore button is taken as the last
            // row.
            Button lastRow = maps != null && Displayed(maps) ? maps : hud.GraphicsRestoreButton;
            ScrollFullyTo(list, lastRow);
            yield return Frames(3);
            Check(panel.worldBound.yMax <= hud.InterfaceRoot.worldBound.yMax + 1f,
                $"360 pt: the pull-out ends inside the window ({panel.worldBound.yMax:0} ≤ {hud.InterfaceRoot.worldBound.yMax:0})");
            // The row must lie within the list's visible bounds, with 1 pt slack at each end.
            Check(lastRow.worldBound.yMax <= list.worldBound.yMax + 1f && lastRow.worldBound.yMin >= list.worldBound.yMin - 1f,
                $"360 pt: the last row ({lastRow.text}) scrolls into view ({lastRow.worldBound.yMin:0}–{lastRow.worldBound.yMax:0}, list {list.worldBound.yMin:0}–{list.worldBound.yMax:0})");
            yield return Snapshot("graphics-panel-360pt");
            list.scrollOffset = Vector2.zero;
            // The scroll offset and the previous scale are restored, and ten frames pass so the
            // next step measures the normal layout.
            hud.Panel.scale = previousScale;
            yield return Frames(10);

            // With the other pull-outs up, the Graphics pull-out stays open and
            // none covers another. The Animals pull-out opens only where the site
            // has goats.
            hud.SoundsPanelOpen = true;
            // At a site without goats the Animals pull-out stays closed, so fewer bounds are
            // compared.
            if (PestKind.ForSite(bootstrap.Controller.Site).Contains(PestKind.Goats)) hud.AnimalsPanelOpen = true;
            hud.GraphicsPanelOpen = true;
            hud.ForceRefresh();
            yield return new WaitForSecondsRealtime(CloseLookDown);
            var openPullOuts = hud.OpenPullOutBoundsForTest;
            int overlaps = 0;
            // Each unordered pair is tested once; with three pull-outs that is 0–1, 0–2 and 1–2.
            // Rect.Overlaps uses strict comparisons, so pull-outs that only share an edge do not
            // count.
            for (int i = 0; i < openPullOuts.Count; i++)
                for (int j = i + 1; j < openPullOuts.Count; j++)
                    if (openPullOuts[i].Overlaps(openPullOuts[j])) overlaps++;
            Check(hud.GraphicsPanelOpen && overlaps == 0,
                $"with the other pull-outs, the Graphics pull-out stays open and none covers another ({openPullOuts.Count} open: {string.Join(", ", openPullOuts)})");
            yield return Snapshot("graphics-and-other-pull-outs");
            hud.SoundsPanelOpen = false;
            // The other pull-outs are closed again, so the later steps see only the Dev panel and
            // Graphics.
            hud.AnimalsPanelOpen = false;

            // Touch platforms skip the Dev panel's × and the weather cells.
            if (!InterfaceLayout.Touch)
            {
                // The Dev panel's × leaves the Graphics pull-out open.
                yield return PlayerClick(hud.DevPanelElement.Q<Button>(className: "close-x"), "the Dev panel's ×");
                yield return Frames(3);
                // The check comes three frames after the click, so it sees the settled open flags.
                Check(!hud.DevPanelOpen && hud.GraphicsPanelOpen, "the Dev panel's × leaves the Graphics pull-out open");

                // The pull-out's weather cells drive the sky: Clear stops the
                // cloud pass and its shadows, World goes back to the world's
                // weather.
                SiteSeasons seasons = bootstrap.Seasons;
                // Without live seasons, the weather cells are not clicked and no weather check is
                // recorded.
                if (seasons != null && seasons.Live)
                {
                    yield return PlayerClick(hud.WeatherCellForTest("graphics-weather-clear"), "the Clear cell");
                    Check(seasons.WeatherChoice == SiteSeasons.SkyChoice.Clear, "the Clear cell chooses Clear with the Dev panel closed");
                    SiteLighting lighting = bootstrap.Lighting;
                    // This polls once a frame for up to ten real seconds and stops as soon as the
                    // cloud pass ends.
                    float clearDeadline = Time.realtimeSinceStartup + 10f;
                    while (lighting.CloudsDrawnForTest && Time.realtimeSinceStartup < clearDeadline)
                        yield return null;
                    Check(!lighting.CloudsDrawnForTest, "Clear stops the cloud pass");
                    yield return Frames(2);
                    // Two frames and then the end of a frame pass, so the global shader keyword is
                    // read after a finished render.
                    yield return new WaitForEndOfFrame();
                    Check(!Shader.IsKeywordEnabled("_LIGHT_COOKIES"), "under Clear no cloud shadow stays on the land");
                    yield return PlayerClick(hud.WeatherCellForTest("graphics-weather-world"), "the World cell");
                    // Choosing World restores the Follow choice, so later steps run under the
                    // world's own weather.
                    Check(seasons.WeatherChoice == SiteSeasons.SkyChoice.World, "the World cell goes back to the world's weather");
                }

                // Opened again, the Dev panel stands left of the pull-out.
                hud.DevPanelOpen = true;
                yield return Frames(5);
                // Unlike the first placement check, this one allows no 1 pt slack.
                Check(hud.GraphicsPanelOpen && hud.GraphicsPanelElement.worldBound.xMin >= hud.DevPanelElement.worldBound.xMax, "opened again, the Dev panel stands left of the pull-out");
            }

            // Closing the Dev panel closes the pull-out, and reopening it leaves
            // the pull-out closed.
            hud.DevPanelOpen = false;
            yield return Frames(3);
            // This step runs on every platform, including touch.
            Check(!hud.GraphicsPanelOpen, "closing the Dev panel closes the Graphics pull-out");
            hud.DevPanelOpen = true;
            yield return Frames(5);
            // When the Dev panel reopens, the entry must be back to ▶, which shows the pull-out
            // did not reopen with it.
            Check(!hud.GraphicsPanelOpen && entry?.text == "▶ Graphics", "the Dev panel opens with the Graphics pull-out closed");
        }
    }
}
