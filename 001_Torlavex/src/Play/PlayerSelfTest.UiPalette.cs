/*
 * Drives the settings interface the way a player would and checks that each colour palette reaches
 * every styled interface root, the text, the desktop top bar, the palette tiles and the Seed Bank
 * page. UiPaletteTest waits for a world, opens Settings by tap or click depending on the layout,
 * measures the rows and tiles, then clicks through every palette and ends on the one it started
 * with. Afterwards it switches palettes directly on the Seed Bank and writes the saved preference
 * back. The Ux helpers share per-task counters: UxBegin zeroes them, each UxClick, UxKey, UxDrag
 * or UxNotch adds one before acting, and UxEnd logs and records the totals. The UxCall and UxGet
 * helpers reach the interface through reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;
using MouseButton = UnityEngine.InputSystem.LowLevel.MouseButton;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// The palettes, through the interface. Colors is offered in Settings
        /// (the gear on the desktop, the Menu's Settings page on a touch
        /// layout). Each tile is clicked in turn and switches the palette.
        /// The test then checks three things for each palette. Every interface
        /// root carries that palette's class only. The text and, on the
        /// desktop, the top bar's glass draw in the palette's colours. The
        /// tiles have one width and share their edges. Finally, the Seed
        /// Bank's page follows each palette. The player's saved preference is
        /// restored afterwards.
        /// </summary>
        IEnumerator UiPaletteTest()
        {
            var hud = bootstrap.Interface;
            yield return TouchLayoutForTutorials();
            // The deadline uses real time, which the game's time scale does not slow, so the wait
            // for the first world snapshot cannot stretch out.
            var deadline = Time.realtimeSinceStartup + LevelColourPlantElevation;
            while (bootstrap.View?.World == null && Time.realtimeSinceStartup < deadline) yield return null;
            Check(bootstrap.View?.World != null, "world snapshot received");
            // Without a world nothing below has an interface to test, so the coroutine ends here
            // after the failed check.
            if (bootstrap.View?.World == null) yield break;
            yield return Frames(20);
            hud.CloseDialogsForTest();
            hud.ClosePagesForTest();
            hud.ForceRefresh();
            yield return Frames(5);
            // The palette in use before any click, kept so the loop below can end on it.
            var started = Torlavex.UI.UiPalette.Current;
            string saved = null;
            // Null here means the device had no preference; if reading throws, it also stays null,
            // and the restore at the end then deletes the key.
            try { saved = Torlavex.DevicePrefs.HasKey("ui-palette") ? Torlavex.DevicePrefs.GetString("ui-palette", "") : null; }
            catch (Exception) { }
            var touch = Torlavex.UI.InterfaceLayout.Touch;
            var layout = touch ? "the Settings page" : "the Settings dialog";
            Debug.Log($"SelfTest: palettes test, palette {Torlavex.UI.UiPalette.Name(started)} at the start, {(touch ? "taps" : Application.isBatchMode ? "pointer events (batch mode)" : "mouse clicks (window)")}, {Screen.width}×{Screen.height}.");

            var root = hud.InterfaceRoot;
            VisualElement settings;
            if (touch)
            {
                // On a touch layout Settings is a page reached through the Menu, scrolled into
                // view before the tap; on the desktop it is a dialog opened by the gear.
                var menu = root.Q<Button>("frame-menu");
                yield return WaitForSize(menu, "Menu");
                yield return TapInterface(menu, "Menu");
                yield return Frames(6);
                var settingsRow = root.Q<Button>("menu-settings");
                yield return ScrollIntoView(settingsRow);
                yield return TapInterface(settingsRow, "Menu › Settings");
                yield return Frames(6);
                settings = root.Q("page-settings");
                Check(hud.PageName == "settings" && settings != null, $"Menu › Settings opens the Settings page ({hud.PageName})");
            }
            else
            {
                // The gear is found by its class, not its name.
                var gear = root.Q<Button>(null, "settings-button");
                yield return WaitForSize(gear, "the gear button");
                yield return PlayerClick(gear, "the gear button");
                yield return Frames(6);
                // The dialog is looked up in the dialog layer by the class held in
                // MenusClearKnownDialog.
                settings = hud.DialogLayerForTest.Q(null, MenusClearKnownDialog);
                Check(hud.DialogOpen && settings != null, "the gear button opens the Settings dialog");
            }
            if (settings == null) yield break;

            // The page's own rows: every one of them one width and one left
            // edge, under one parent. A row wider than the others is a bar
            // standing out of the page. The tolerance is a pixel of this
            // panel, measured rather than assumed, and half a point more.
            var pixel = 1f / Mathf.Max(0.01f, settings.panel?.scaledPixelsPerPoint ?? 1f);
            // Example: at a scale of 2 pixels per point a pixel is 0.5 pt, so rows may differ by
            // up to 1.0 pt in width and left edge.
            var slack = pixel + 0.5f;
            // The row class differs between layouts, and rows with no width yet are dropped so
            // unlaid-out elements do not skew the comparison.
            var rows = settings.Query<VisualElement>(null, touch ? "fr-page-row" : "settings-item").ToList()
                .Where(r => r.layout.width > 0f).ToList();
            var widths = rows.Select(r => r.layout.width).ToList();
            // At least three rows must exist, all under the first row's parent, before width and
            // edge agreement counts as a pass.
            Check(rows.Count >= 3 && rows.All(r => r.parent == rows[0].parent) && widths.Max() - widths.Min() <= slack
                      && rows.All(r => Mathf.Abs(r.layout.xMin - rows[0].layout.xMin) <= slack),
                $"{layout}: every row has the same width and left edge ({string.Join(", ", rows.Select(r => $"{r.name} {r.layout.xMin:0.#}+{r.layout.width:0.#}"))})");

            // The choice itself: one tile per palette, one width, and
            // adjacent. The gap between two neighbouring tile boxes is at most
            // half a point, and they overlap by at most a point and a pixel.
            var hl = settings.Q("settings-palette");
            // If the palette row is missing, the tile list is empty and the count check below
            // fails rather than throwing.
            var tiles = hl == null ? new List<Button>() : hl.Query<Button>(null, "palette-tile").ToList();
            Check(tiles.Count == Torlavex.UI.UiPalette.Palettes.Length,
                $"{layout}: Colors offers {Torlavex.UI.UiPalette.Palettes.Length} palettes ({tiles.Count})");
            yield return Frames(2);
            var tileWidths = tiles.Select(t => t.layout.width).ToList();
            // Zip with Skip(1) pairs each tile with its right neighbour, so n tiles give n−1 gaps;
            // a negative gap is an overlap. At 2 pixels per point the allowed range is −1.5 to 0.5
            // pt.
            var gaps = tiles.Zip(tiles.Skip(1), (a, b) => b.layout.xMin - a.layout.xMax).ToList();
            Check(tiles.Count > 1 && tileWidths.Max() - tileWidths.Min() <= slack
                      && gaps.All(g => g <= 0.5f && g >= -1f - pixel),
                $"{layout}: the tiles have one width, to a pixel ({pixel:0.##} pt), and share their edges ({string.Join(", ", tileWidths.Select(w => w.ToString("0.#")))}; gaps {string.Join(", ", gaps.Select(g => g.ToString("0.#")))})");
            CheckOverflow($"{layout}, palette {Torlavex.UI.UiPalette.Name(started)}");
            yield return Snapshot("settings");

            // Every swatch in turn, and the choice back where it started.
            var others = Torlavex.UI.UiPalette.Palettes.Select(p => p.Item1).Where(id => id != started).ToList();
            others.Add(started);
            var topBar = root.Q(null, "topbar");
            Button tile;
            string name;
            foreach (var id in others)
            {
                name = Torlavex.UI.UiPalette.Name(id);
                // Tiles are matched by the name palette-{id}; when none matches, tile is null and
                // the wait, click and fill checks report it.
                tile = tiles.FirstOrDefault(t => t.name == $"palette-{id}");
                yield return WaitForSize(tile, $"Colors › {name}");
                if (touch) { yield return ScrollIntoView(tile); yield return TapInterface(tile, $"Colors › {name}"); }
                else yield return PlayerClick(tile, $"Colors › {name}");
                yield return Frames(4);
                Check(Torlavex.UI.UiPalette.Current == id, $"{name}: the click switches the palette ({Torlavex.UI.UiPalette.Name(Torlavex.UI.UiPalette.Current)} in use)");

                // Every interface root that is active and styled: the one the HUD and
                // menus build under, and whatever a page or panel builds its own root
                // with. The class is on each root; no other palette's class is.
                var roots = FindObjectsByType<UIDocument>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                    .Select(document => document.rootVisualElement).Where(r => r != null && r.styleSheets.count > 0).ToList();
                // A root fails when it lacks this palette's class or still carries the class of
                // any other palette.
                var missing = roots.Where(r => !r.ClassListContains(Torlavex.UI.UiPalette.ClassOf(id)) || Torlavex.UI.UiPalette.Palettes.Any(p => p.Item1 != id && r.ClassListContains(Torlavex.UI.UiPalette.ClassOf(p.Item1)))).ToList();
                Check(roots.Count > 0 && missing.Count == 0,
                    $"{name}: every one of {roots.Count} interface roots carries its class only ({string.Join(", ", missing.Select(r => r.panel?.contextType.ToString() ?? "detached"))})");

                // The Top Bar's glass, against the palette's own swatch, and the
                // inherited text. The glass check is the desktop's only.
                if (!touch)
                {
                    // When the top bar is absent, drawn is null and CheckColour reports it as not
                    // shown.
                    var drawn = topBar?.resolvedStyle.backgroundColor;
                    var wanted = Torlavex.UI.UiPalette.ColorIn(id, "panel");
                    CheckColour($"{name}: the top bar's glass", drawn, wanted);
                }
                // The root's resolved colour is the text colour its children inherit.
                CheckColour($"{name}: the interface's text", root.resolvedStyle.color, Torlavex.UI.UiPalette.ColorIn(id, "text"));

                // The choice, shown: one tile filled, the rest not, and its fill
                // unlike any of theirs.
                var picked = tiles.Where(t => t.ClassListContains("active")).ToList();
                // Exactly one tile may be active, and it must be the one just clicked.
                Check(picked.Count == 1 && picked[0] == tile, $"{name}: only its tile is filled ({string.Join(", ", picked.Select(t => t.name))})");
                var fills = tiles.Where(t => t != tile).Select(t => t.resolvedStyle.backgroundColor).ToList();
                Check(tile != null && fills.All(c => c != tile.resolvedStyle.backgroundColor), $"{name}: its fill differs from the other tiles' ({tile?.resolvedStyle.backgroundColor})");
                string saved_ = null;
                // A null default here, unlike the empty string used at the start, keeps an absent
                // key distinct from any saved id.
                try { saved_ = Torlavex.DevicePrefs.GetString("ui-palette", null); } catch (Exception) { }
                Check(saved_ == id, $"{name}: the choice is saved on this device ({saved_ ?? "nothing saved"})");
                CheckOverflow($"{layout}, palette {name}");
                yield return Snapshot($"ui-palette-{id}");
            }

            // The Seed Bank, the game's primary surface, follows every palette
            // too. Here the palette is switched directly; the tiles were proven
            // above.
            hud.CloseDialogsForTest();
            hud.ClosePagesForTest();
            yield return Frames(3);
            hud.OpenSeedBankForTest();
            yield return Frames(8);
            // The Seed Bank box is read once after opening and reused for every palette below.
            var page = hud.SeedBankBoxForTest;
            foreach (var id in others)
            {
                Torlavex.UI.UiPalette.Set(id);
                // Yielding once and then reading unscaledDeltaTime times the frame in which the
                // switch is applied.
                yield return null;  // the frame of the switch, timed below
                Debug.Log($"SelfTest: palette {Torlavex.UI.UiPalette.Name(id)}: the frame after the switch took {Time.unscaledDeltaTime * 1000f:0} ms.");
                yield return Frames(3);
                CheckColour($"{Torlavex.UI.UiPalette.Name(id)}: the Seed Bank's page", page?.resolvedStyle.backgroundColor, Torlavex.UI.UiPalette.ColorIn(id, "page"));
                // The starting palette gets no Seed Bank snapshot of its own.
                if (id != started) yield return Snapshot($"ui-palette-{id}-seed-bank");
            }
            hud.CloseDialogsForTest();
            yield return Frames(3);

            // Restore the agent's own choice: if no palette preference was set
            // before the test ran, none is left behind.
            try { if (saved == null) Torlavex.DevicePrefs.DeleteKey("ui-palette"); else Torlavex.DevicePrefs.SetString("ui-palette", saved); Torlavex.DevicePrefs.Save(); }
            catch (Exception) { }
            // The extra frames let the interface settle after the preference is written back.
            yield return Frames(3);
        }

        // A step and a half of 255 either way, per channel, is the tolerance.
        void CheckColour(string what, Color? drawn, Color wanted)
        {
            // Each channel may differ by up to 1.5/255, about 0.0059: a wanted 0.500 accepts 0.504
            // but not 0.507. Alpha is held to the same bound.
            bool Exact(Color c) => Mathf.Abs(c.r - wanted.r) <= 1.5f / 255f && Mathf.Abs(c.g - wanted.g) <= 1.5f / 255f &&
                                   Mathf.Abs(c.b - wanted.b) <= 1.5f / 255f && Mathf.Abs(c.a - wanted.a) <= 1.5f / 255f;
            // A colour that could not be read (null) always fails, and the message shows "not
            // shown" in place of a hex value.
            Check(drawn.HasValue && Exact(drawn.Value), $"{what} draws in #{ColorUtility.ToHtmlStringRGBA(wanted)} ({(drawn.HasValue ? "#" + ColorUtility.ToHtmlStringRGBA(drawn.Value) : "not shown")})");
        }

        /* ---------- Walkthroughs (Tutorial 8) —————————————————— */

        /// <summary>Starts a walkthrough task: its counts and notes begin at
        /// nothing.</summary>
        void UxBegin(string id, string title)
        {
            uxTask = id; uxTitle = title;
            // uxShot is reset too, so screenshot numbering restarts at 01 for each task.
            uxClicks = uxDrags = uxKeys = uxNotches = uxShot = 0;
            uxNotes.Clear();
        }
        void UxNote(string note) { uxNotes.Add(note); Debug.Log($"UX NOTE {uxTask}: {note}"); }
        void UxEnd(bool done)
        {
            // One pipe-separated line per task, with the notes joined by slashes, is logged and
            // kept in uxSummary.
            var line = $"UX TASK {uxTask} | {uxTitle} | clicks {uxClicks} · drags {uxDrags} · keys {uxKeys} · notches {uxNotches} | {(done ? "done" : "NOT DONE")} | {string.Join(" / ", uxNotes)}";
            Debug.Log(line);
            uxSummary.Add(line);
            // A task that did not finish also fails the self-test, not only the walkthrough log.
            Check(done, $"walkthrough task {uxTask} ({uxTitle}) finishes");
        }
        /// <summary>Every screenshot names its step and carries the title the
        /// player could be reading: the UX log says what the action title, the
        /// action line and the pointer show at that moment.</summary>
        IEnumerator UxShot(string what)
        {
            // The counter goes up first, so a task's first shot is numbered 1.
            uxShot++;
            Debug.Log($"UX STEP {uxTask}.{uxShot} {what} | title: \"{bootstrap.Interface.ActionTitleText}\" | line: \"{bootstrap.Interface.ActionLineText}\" | pointer: \"{bootstrap.Interface.PointerLabelWanted}\" ({bootstrap.Interface.PointerCursorWanted})");
            // The name joins tag, task, a two-digit step and the description; task t1's third shot
            // becomes ux-{tag}-t1-03-{what}.
            yield return Snapshot($"ux-{uxTag}-{uxTask}-{uxShot:00}-{what}");
        }
        IEnumerator UxClick(Vector2 position)
        {
            // Each helper counts its action before performing it, so the count includes actions
            // whose coroutine is cut short.
            uxClicks++; yield return Single(position);
        }
        IEnumerator UxRightClick(Vector2 position)
        {
            uxClicks++; yield return Single(position, MouseButton.Right);
        }
        IEnumerator UxButton(VisualElement element)
        {
            // A missing element is recorded as a note and not counted as a click, leaving the
            // task's outcome to UxEnd.
            if (element == null) { UxNote("a needed button is not on screen"); yield break; }
            uxClicks++; yield return ClickInterface(element);
        }
        IEnumerator UxKey(Key key)
        {
            uxKeys++; yield return Press(key);
        }
        IEnumerator UxDrag(Vector2 from, Vector2 to, MouseButton button = MouseButton.Left)
        {
            // Drag gets true as its last argument only for the left button.
            uxDrags++; yield return Drag(from, to, button, button == MouseButton.Left);
        }
        /// <summary>One notch of the wheel and back: one scroll event is what a
        /// notch arrives as, and it changes nothing afterwards.</summary>
        IEnumerator UxNotch(Vector2 position, float notch)
        {
            uxNotches++;
            // The first state carries the scroll delta; the next frame queues a state without it,
            // so the scroll falls back to zero and only one notch arrives.
            InputSystem.QueueStateEvent(mouse, new MouseState { position = position, scroll = new Vector2(0, notch) });
            yield return null;
            InputSystem.QueueStateEvent(mouse, new MouseState { position = position });
            yield return Frames(4);
        }
        // The Hud's own buttons, as its panel lays them out and shows them.
        Button UxFind(Func<Button, bool> match)
        {
            var canvas = bootstrap.Interface.GetComponent<UIDocument>().rootVisualElement;
            // Hidden buttons and buttons with no width are skipped; if nothing matches, First
            // throws rather than returning null.
            return canvas.Query<Button>(null, null).Where(b => match(b) && Displayed(b) && b.worldBound.width > 0).First();
        }
        /// <summary>A pouch's seed control, by its slot among those shown.</summary>
        Button UxPouchCard(int slot)
        {
            var canvas = bootstrap.Interface.GetComponent<UIDocument>().rootVisualElement;
            // Slots count only the pouch cards shown with a width, in query order.
            var wells = canvas.Query<Button>(null, "pouch-card")
                .Where(b => Displayed(b) && b.worldBound.width > 0).ToList();
            // A slot outside the shown cards gives null rather than throwing.
            return wells.ElementAtOrDefault(slot);
        }
        // The Hud's public surface, reached by name rather than by signature:
        // missing members fail the caller's check instead of failing to compile.
        bool UxCall(string method, params object[] args)
        {
            // The overload is chosen by the runtime types of the arguments, so each argument must
            // match a parameter type exactly.
            var m = bootstrap.Interface.GetType().GetMethod(method, args.Select(a => a.GetType()).ToArray());
            // False tells the caller that no such public method exists, so the caller's check can
            // fail instead of the build.
            if (m == null) return false;
            m.Invoke(bootstrap.Interface, args);
            return true;
        }
        T UxCall<T>(string method, params object[] args)
        {
            var m = bootstrap.Interface.GetType().GetMethod(method, args.Select(a => a.GetType()).ToArray());
            // A missing method yields default(T), which callers cannot tell apart from a real
            // default result.
            return m == null ? default : (T)m.Invoke(bootstrap.Interface, args);
        }
        T UxGet<T>(string property)
        {
            var p = bootstrap.Interface.GetType().GetProperty(property);
            // A missing property likewise yields default(T).
            return p == null ? default : (T)p.GetValue(bootstrap.Interface);
        }
        /// <summary>Look at a place from a distance: the camera frames a point
        /// just above the cell's ground.</summary>
        void UxFrame(SiteData.Cell cell, float distance)
        {
            // The point framed lies 4 units above the ground height at the cell, and
            // HighlightPeriod is passed as the third argument of Frame.
            bootstrap.CameraController.Frame(SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z) + 4f, cell.z),
                distance, HighlightPeriod, 0f);
        }
    }
}
