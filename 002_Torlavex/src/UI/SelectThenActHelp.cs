/*
 * Holds the help sheet's rows as (control, meaning) string pairs. The camera rows come in three
 * forms built from one base table. The flight form swaps three rows. The trackpad form walks a
 * table and rewrites or drops rows by their control text. CameraNow picks among them by control
 * scheme and flight state. ActingFor rewrites Acting's first row for larger pouches, working on a
 * copy. Rows are matched by their exact control strings, so renaming a control in Camera changes
 * which rows get reworded.
 */
using System;
using System.Collections.Generic;
using Torlavex.Play;

namespace Torlavex.UI
{
    /// <summary>The help sheet: what the keys and drags do.</summary>
    public static class SelectThenActHelp
    {
        /// <summary>The camera's keys and drags: the control, then what it does.</summary>
        public static readonly (string, string)[] Camera =
        {
            ("Right or middle drag", "Turn and tilt the view. A right click alone steps back, or opens the hex's menu."),
            ("Scroll", "Zoom toward the pointer, down to eye level. Use a wheel, a Magic Mouse or two fingers on a trackpad."),
            ("W A S D", "Move at a run. Hold Shift to sprint."),
            ("Q · E", "Turn left or right. Q + D or A + E circles a point ahead."),
            ("Z · X", "Tilt toward the horizon, or toward a view from above."),
            ("Hold V", "Look closer at what's under the pointer. The camera stays put. Scroll to zoom more or less."),
            ("Space · N", "Go to the selection. Space twice lands beside it at eye level. With nothing selected on the ground, Space jumps. N turns north up."),
            ("Shift + scroll", "Move the map sideways. A sideways two-finger scroll does the same."),
            ("Option (⌥) + scroll", "Tilt and turn."),
        };

        /// <summary>The camera sheet for the current scheme: the trackpad's words on a trackpad,
        /// the flight words while flying.</summary>
        public static (string, string)[] CameraNow => ControlScheme.Trackpad ? CameraTrackpad(FlightControls.On) : FlightControls.On ? CameraFlight : Camera;

        /// <summary>The camera sheet in a trackpad's words: slides instead of scrolls, and the zoom
        /// on its own key.</summary>
        public static (string, string)[] CameraTrackpad(bool flight)
        {
            var lines = new List<(string, string)>();
            // Walks the flight or base table in order, so the output keeps the source's row order,
            // with changes made in place.
            foreach (var line in flight ? CameraFlight : Camera)
            {
                // Matches on the exact control text; a row that matches no case is kept as it is.
                switch (line.Item1)
                {
                    case "Shift + scroll":
                        // Dropped with no replacement; the two-finger slide row added for Scroll
                        // covers moving the map.
                        continue;
                    case "Scroll":
                        // Scroll becomes two rows and Shift + scroll is dropped, so a nine-row
                        // source still gives nine rows.
                        lines.Add(("Two-finger slide", "Move the map. At eye level, and in flight looking out over the land, look around."));
                        // The zoom row's control names the key from ControlScheme.ZoomKeyName. Its
                        // text carries the climb-and-descend note only in flight.
                        lines.Add((ControlScheme.ZoomKeyName + " + slide", flight
                            ? "Zoom toward the pointer, down to eye level. With the view tilted up, a slide forward climbs and back comes down."
                            : "Zoom toward the pointer, down to eye level."));
                        continue;
                    case "Hold V":
                        lines.Add((line.Item1, "Look closer at what's under the pointer. The camera stays put. Slide to zoom more or less."));
                        continue;
                    case "Option (⌥) + scroll":
                        // Keeps the source row's meaning and only swaps scroll for slide in the
                        // control.
                        lines.Add(("Option (⌥) + slide", line.Item2));
                        continue;
                    default:
                        lines.Add(line);
                        continue;
                }
            }
            return lines.ToArray();
        }

        /// <summary>In flight: the same lines, with Scroll, W A S D and Space telling what they do
        /// in the air.</summary>
        public static readonly (string, string)[] CameraFlight = Array.ConvertAll(Camera, line => line.Item1 == "Scroll"
            ? (line.Item1, "Zoom toward the pointer, down to eye level. With the view tilted up, scroll forward climbs and scroll back comes down. Use a wheel, a Magic Mouse or two fingers on a trackpad.")
            : line.Item1 == "W A S D"
            ? (line.Item1, "Move at a run. Hold Shift to sprint. In the air they fly level, wherever the view looks.")
            : line.Item1 == "Space · N"
            ? (line.Item1, "Go to the selection. Space twice lands beside it at eye level. With nothing selected on the ground, Space jumps, and Space again in the air takes off and flies. N turns north up.")
            : line);

        /// <summary>The Earth turns on drags over it, rolls on a middle drag and zooms on scrolls.</summary>
        public static readonly (string, string)[] PlanetaryView =
        {
            ("Left or right drag", "Turn the Earth under the pointer."),
            ("Middle drag", "Roll the Earth. Option (⌥) + right drag does the same."),
            ("Click", "Choose the project under the pointer. A drag never chooses one."),
            ("Scroll · N", "Zoom. Turn north up."),
        };

        /// <summary>
        /// Rows for choosing what the actions work on: hexes, plant rows, animals and the brush
        /// mode.
        /// </summary>
        public static readonly (string, string)[] Selecting =
        {
            ("Click an animal", "Select it for “Shoo” and “Follow”."),
            ("Click land", "Select that hex. A click on a post or a building names it in the action box."),
            ("Click a plant row", "Pick that plant in the action box's list (a species, with several hexes). Shift + click adds or removes one. Double-click picks the whole species. “Collect” and “Raze” act on the picked plants. A click on a plant in the selected hex picks its row too."),
            ("[ · ]", "Page through the action box's list."),
            ("Left drag", "Select every hex whose center is in the box."),
            ("B", "Turn “Add hexes” on or off. While it is on, a click or drag adds hexes to the selection, or takes them out when it starts on a selected hex. Shift + B changes its size (1, 7, 19), or the size of an action kept on. Esc ends it too."),
            ("Double-click", "Select connected similar hexes, also from a selected hex, within a closed fence around it. On a plant, select every plant of its species nearby."),
            ("Shift + click", "Add or remove one hex. Shift + drag adds more."),
            ("Option (⌥) + click or drag", "Take hexes out of the selection."),
            ("Esc · right click", "Step back: leave a mode, then clear the selection (“Done”, “Stop”, “Deselect”). With no mode, a right click on the land opens the hex's menu."),
            ("?", "Show or hide this sheet."),
        };

        /// <summary>The actions' keys.</summary>
        public static readonly (string, string)[] Acting =
        {
            ("1–5", "Plant that pouch species on the selection. Shift + its key keeps it on as a tool."),
            ("F", "With one hex or a post selected, start fencing there. Click each corner: each line builds when you click its end. Delete (⌫) takes the last leg away. F, Done or Esc stops; so does a leg that closes a loop. F follows a selected animal, or a goat or cow in the one selected hex (with no post there). F again follows the next one."),
            ("Shift + F", "In God Mode: fence around the selection, even one hex."),
            ("Shift + Del", "Mark fence lines in green, up to 20 from each selected post. Press again to grow each open end by 20. Del then deletes the marked lines, one each second, and any post left without a line. Shift-click a post to mark or unmark its lines. Esc keeps the selection."),
            ("G · C", "Fertilize. Collect ripe seeds."),
            ("R", "Raze. The action box shows what goes and what stays. R again or Enter means “Yes, Raze”. V (“Everything”) clears everything. Esc cancels and keeps the selection. Shift + R razes at once, without asking, and so does R with “Skip confirmation” checked in Raze's filter menu (the gear)."),
            ("Gear · right click", "On “Collect” or “Raze”: choose which seeds “Collect” takes, or which plants “Raze” removes."),
            ("H · M", "Shoo goats and cows. Move the selected tree."),
            ("Shift + a key", "Keep that action on as a tool until Esc. Shift + R razes a selection at once, by the filter."),
            ("Point at an action", "Preview it on the map. It skips the red hexes."),
        };

        /// <summary>The actions' keys for a pouch of that many slots: past five, the number keys
        /// run to nine and on to the last slot's key.</summary>
        public static (string, string)[] ActingFor(int pouchSlots)
        {
            // Clone copies the tuples themselves, since they are value types, so writing lines[0]
            // leaves Acting untouched for the next call.
            var lines = ((string, string)[])Acting.Clone();
            // Row 0 must stay the pouch-key row. With 5 or fewer slots the copy comes back
            // unchanged; with more, its control becomes "1–9 · " followed by Hud.PouchKeyLabel(9).
            if (pouchSlots > 5) lines[0].Item1 = "1–9 · " + Hud.PouchKeyLabel(9);
            return lines;
        }
    }
}
