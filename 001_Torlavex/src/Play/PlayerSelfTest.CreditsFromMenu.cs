/*
 * Drives an in-game self-test through the real interface, as coroutines that press, tap and drag
 * and then record results through Check. One path opens the credits from the menu, checks the
 * expected imagery entry's wording and links, takes a picture and confirms no credit text is left
 * once the credits close. Other helpers measure drop-down rows against their box and width on
 * touch and desktop, and open the decoration colour strip. The rest renders a camera off screen at
 * a fixed frame size and compares frames pixel by pixel, near projected pieces or across the whole
 * frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Torlavex;
using Torlavex.Globe;
using Torlavex.Live;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;
using Kind = Torlavex.UI.InterfaceLayout.Kind;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Whether an element is the build's identity line or sits inside it.
        /// </summary>
        static bool InBuildIdentity(VisualElement element)
        {
            // Walks from the element up through its parents, so a match on any ancestor counts; a
            // null element returns false.
            for (VisualElement e = element; e != null; e = e.parent)
            {
                if (e.ClassListContains("build-identity"))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Every branch, checked for a credit standing where only the subject was.
        /// </summary>
        private void CheckNoCreditText(string when, HashSet<string> seen = null)
        {
            List<string> found = CreditTextOnScreen();
            // With a set given, nothing is checked: every text found is only added to the set, so
            // a caller can gather credit text across many screens.
            if (seen != null)
            {
                foreach (string t in found)
                    seen.Add(t);
                return;
            }
            Check(found.Count == 0, when + ": no credit or attribution text on screen ("
                + (found.Count == 0 ? "none" : string.Join("; ", found)) + ")");
        }

        /// <summary>
        /// The whole window, saved under the given name; skipped in batch mode.
        /// </summary>
        IEnumerator ScreenPicture(string name)
        {
            // Yielding the nested routine makes the caller wait until the save has finished.
            if (!Application.isBatchMode)
                yield return SaveWindow(name);
        }

        // A touchscreen for the credits run, and the touch layout the launch asks for,
        // with every panel scaled to it where the platform is not a mobile one.
        void CreditsTouchSetup()
        {
            // The touchscreen is added and made current even when no layout is asked for, so later
            // taps have a device to go through.
            touchscreen = InputSystem.AddDevice<Touchscreen>();
            touchscreen.MakeCurrent();
            string layout = LaunchArguments.Value("-touchLayout");
            if (layout == null)
                return;
            // Any layout value other than "tablet" forces the phone layout.
            bool tablet = layout == "tablet";
            InterfaceLayout.Force(tablet ? Kind.Tablet : Kind.Phone);
            if (Application.isMobilePlatform)
                return;
            Hud hud = bootstrap.Interface;
            // The scale is the screen width over TouchPoints' value, e.g. 1080 pixels over 360
            // gives 3.
            hud.Panel.scale = Screen.width / TouchPoints(tablet);
            GameDirector director = bootstrap.Director;
            if (director != null)
            {
                // The director's overlay panels and its main panel all take the hud's scale, so
                // every panel matches; without a director only the hud is scaled.
                foreach (PanelSettings panel in director.Interface.OverlayPanels.Append(director.Interface.Panel))
                    panel.scale = hud.Panel.scale;
            }
        }

        // Credits: on touch through the Menu, on the desktop through Settings.
        IEnumerator PressCreditsInMenu(string where)
        {
            if (playTouch)
            {
                yield return SurfacePress(VisibleNamed("frame-menu"), "Menu on " + where);
                // The credits entry may lie below the menu's fold, so it is scrolled into view
                // before being pressed.
                yield return ScrollIntoView(InterfaceElementAny(e => e.name == "menu-credits" && SurfaceShown(e)));
                yield return SurfacePress(VisibleNamed("menu-credits"), "Credits in the Menu on " + where);
            }
            else
            {
                // Only a settings button that is shown and has a point that can be clicked is
                // pressed.
                yield return SurfacePress(InterfaceElementAny(e => e.ClassListContains("settings-button") && SurfaceShown(e)
                                                                   && InterfaceClick.PointOn(e).HasValue),
                                          "Settings on " + where);
                yield return ScrollIntoView(InterfaceElementAny(e => e.name == "settings-open-credits" && SurfaceShown(e)));
                yield return SurfacePress(VisibleNamed("settings-open-credits"), "Credits and thanks in Settings on " + where);
            }
        }

        // The credits open from the menu, list the imagery with its attribution and
        // links, and leave no credit text behind once closed.
        IEnumerator CreditsFromMenu(string where, string picture)
        {
            // The director's site interface is used when there is one; otherwise the bootstrap's
            // own interface.
            Hud hud = bootstrap.Director?.SiteInterface ?? bootstrap.Interface;
            // Open dialogs are closed first so the menu press reaches the menu and not a dialog
            // over it.
            hud.CloseDialogsForTest();
            yield return Frames(6);
            yield return PressCreditsInMenu(where);
            yield return WaitFor(() => hud.CreditsList != null, 3f);
            ScrollView list = hud.CreditsList;
            Check(list != null && list.Query<VisualElement>(className: "credits-entry").ToList().Count > 0,
                  "Credits opens from the menu on " + where);
            // Without a list there is nothing more to check, so the dialogs are closed and the
            // routine ends without a picture.
            if (list == null)
            {
                hud.CloseDialogsForTest();
                yield break;
            }
            yield return Frames(8);
            // The entry is found by the exact text of its title label, not by its position in the
            // list.
            VisualElement entry = list.Query<VisualElement>(className: "credits-entry").ToList()
                .FirstOrDefault(e => e.Q<Label>(className: "credits-title")?.text == "Sentinel-2 cloudless 2016");
            Check(entry != null, "Credits on " + where + " lists Sentinel-2 cloudless 2016");
            if (entry != null)
            {
                // Every text element counts, buttons included, and the wording check needs both
                // phrases inside one single text.
                List<string> words = entry.Query<TextElement>().ToList().Select(t => t.text).ToList();
                List<Button> links = entry.Query<Button>(className: "credits-link").ToList();
                Check(words.Any(w => w.Contains("EOX IT Services GmbH") && w.Contains("contains modified Copernicus Sentinel data 2016")),
                      "its entry names EOX IT Services GmbH and the modified Copernicus Sentinel data 2016 ("
                      + string.Join(" | ", words) + ")");
                // CreditsLink runs twice per link, once for the check and once to show the found
                // address in the message.
                Check(CreditsLink("CC BY 4.0", links) == "https://creativecommons.org/licenses/by/4.0/",
                      "its entry links the CC BY 4.0 licence (" + CreditsLink("CC BY 4.0", links) + ")");
                Check(CreditsLink("Source", links) == "https://s2maps.eu",
                      "its entry links the imagery's source (" + CreditsLink("Source", links) + ")");
                Check(CreditsLink("Author", links) == "https://cloudless.eox.at",
                      "its entry links EOX's EOxCloudless page (" + CreditsLink("Author", links) + ")");
                // Scrolling to the entry and waiting a few frames puts it in the picture taken
                // next.
                list.ScrollTo(entry);
                yield return Frames(8);
            }
            yield return ScreenPicture(picture);
            hud.CloseDialogsForTest();
            yield return Frames(6);
            // No set is passed, so this is a real check that nothing of the credits stays on
            // screen.
            CheckNoCreditText("after Credits closes on " + where);
        }

        // The rows of a drop-down list: on the desktop at the Seed Bank's scale, on
        // touch as tall as the box and in its type size.
        void CheckRows(List<VisualElement> rows, VisualElement input, string list)
        {
            // Rows must hold at least one element: Min and rows[0] both need one.
            if (!playTouch)
            {
                float scale = bootstrap.Interface.SeedBankScaleForTest;
                // Panel points per screen pixel, e.g. a 960-point-wide tree on a 1920-pixel screen
                // gives 0.5; with no panel or no width it is 1.
                float pixel = input.panel != null && Screen.width > 0
                    ? input.panel.visualTree.layout.width / Screen.width : 1f;
                // The slack is never under one point: 0.5 plus 0.1 gives 0.6, so 1 is used.
                float slack = Mathf.Max(1f, pixel + 0.1f);
                float shortest = rows.Min(r => r.layout.height);
                float size = rows[0].Q(className: "unity-base-dropdown__label")?.resolvedStyle.fontSize ?? 0f;
                // The desktop scale must match the shared page scale within 0.001, the shortest
                // row must reach 40 points times that scale less the slack, and the row's type
                // must be 14 points times the scale within half a point; a missing label reads as
                // size 0 and fails.
                Check(Mathf.Abs(scale - Hud.DesktopPageScale) <= 0.001f && shortest >= 40f * scale - slack
                      && Mathf.Abs(size - 14f * scale) <= 0.5f,
                      string.Format("the {0} menu takes the Seed Bank's shared desktop scale over Unity's desktop menu (scale {1:0.###}, want {2:0.###}, rows from {3:0.#} pt, words {4:0.#} pt)",
                                    list, scale, Hud.DesktopPageScale, shortest, size));
                return;
            }
            float box = input.layout.height;
            // 43.5 lets a 44-point box pass when it lays out half a point short.
            Check(box >= 43.5f, string.Format("the {0} list's box is at least 44 pt tall on touch ({1:0.#})", list, box));
            float low = rows.Min(r => r.layout.height);
            float high = rows.Max(r => r.layout.height);
            float onePixel = input.panel != null && Screen.width > 0
                ? input.panel.visualTree.layout.width / Screen.width : 1f;
            float tolerance = Mathf.Max(1f, onePixel + 0.1f);
            // Both the shortest and tallest rows must lie within one pixel, or at least one point,
            // of the box's height.
            Check(Mathf.Abs(low - box) <= tolerance && Mathf.Abs(high - box) <= tolerance,
                  string.Format("each row of the {0} menu is as tall as its box, to a pixel ({1:0.#} to {2:0.#}, box {3:0.#})",
                                list, low, high, box));
            // A missing text element on either side reads as size 0, which fails unless both are
            // missing.
            float boxWords = input.Q(className: "unity-base-popup-field__text")?.resolvedStyle.fontSize ?? 0f;
            float rowWords = rows[0].Q(className: "unity-base-dropdown__label")?.resolvedStyle.fontSize ?? 0f;
            Check(Mathf.Abs(boxWords - rowWords) <= 0.5f,
                  string.Format("the {0} menu's words are as large as its box's ({1:0.#}, box {2:0.#})", list, rowWords, boxWords));
        }

        // The rows of a drop-down list fit its width, and so do their words.
        void CheckWidth(ScrollView scroll, string list)
        {
            float widest = scroll.contentContainer.layout.width;
            float inside = scroll.contentViewport.layout.width;
            Debug.Log(string.Format("SelfTest: the {0} menu is {1:0.#} pt wide inside; its widest row takes {2:0.#} pt.",
                                    list, inside, widest));
            float pixel = scroll.panel != null && Screen.width > 0
                ? scroll.panel.visualTree.layout.width / Screen.width : 1f;
            // The content may run past the viewport by at most half a point or one pixel plus
            // 0.01, whichever is larger.
            Check(widest <= inside + Mathf.Max(0.5f, pixel + 0.01f),
                  string.Format("each row of the {0} menu fits its width, to a pixel ({1:0.#} of {2:0.#} pt)", list, widest, inside));
            float edge = scroll.contentViewport.worldBound.xMax;
            // For each label: its left edge plus left border and padding plus its unconstrained
            // text width, less the viewport's right edge; e.g. 100 + 8 + 180 − 290 gives −2, which
            // passes. Without labels the result is 0.
            float past = scroll.contentContainer.Query<Label>(className: "unity-base-dropdown__label").ToList()
                .Select(label => label.worldBound.xMin + label.resolvedStyle.borderLeftWidth + label.resolvedStyle.paddingLeft
                                 + label.MeasureTextSize(label.text, 0f, VisualElement.MeasureMode.Undefined,
                                                         0f, VisualElement.MeasureMode.Undefined).x
                                 - edge)
                .DefaultIfEmpty(0f)
                .Max();
            Check(past <= 0.5f,
                  string.Format("the words of each row of the {0} menu end inside it ({1:0.#} pt from its edge)", list, past));
        }

        // A finger put down, moved in even steps and lifted.
        IEnumerator FingerDrag(Vector2 from, Vector2 to, int steps)
        {
            // One id for the whole drag, so every phase belongs to the same finger.
            int id = NextInterfaceTouch();
            yield return TouchEvent(id, from, UnityEngine.InputSystem.TouchPhase.Began);
            // The moves land at i/steps of the way, e.g. 4 steps give 25%, 50%, 75% and 100%, so
            // the last move is already at the end; with 0 steps only Began and Ended are sent.
            for (int i = 1; i <= steps; i++)
                yield return TouchEvent(id, Vector2.Lerp(from, to, (float)i / steps), UnityEngine.InputSystem.TouchPhase.Moved);
            yield return TouchEvent(id, to, UnityEngine.InputSystem.TouchPhase.Ended);
        }

        /// <summary>
        /// The glide the drag left, or NaN where this build no longer keeps one.
        /// </summary>
        static float ListGlide(ScrollView view)
        {
            // The field's value must be a boxed Vector2; a null view, no field or another value
            // gives NaN.
            if (view != null && ListGlideField?.GetValue(view) is Vector2 glide)
                return glide.magnitude;
            return float.NaN;
        }

        /// <summary>
        /// The type, name and classes of an element, for messages that say what a press found.
        /// </summary>
        static string Owner(VisualElement element)
        {
            // A null element reads as "nothing", so messages can always be built.
            return element == null
                ? "nothing"
                : element.GetType().Name + " '" + element.name + "' [" + string.Join(" ", element.GetClasses()) + "]";
        }

        /// <summary>
        /// Chooses which of the two decoration interfaces the steps below work with: names, tap or
        /// click, and the extra hud flag.
        /// </summary>
        bool DecorOptionD => bootstrap.Interface.DecorOptionDForTest;

        // With a light chosen and its colour strip hidden, Colors… opens the strip.
        IEnumerator OpenDecorLights()
        {
            Hud hud = bootstrap.Interface;
            // The hud is refreshed and given two frames so the strip's shown state read next is
            // current.
            hud.ForceRefresh();
            yield return Frames(2);
            // No light chosen, or the strip already shown, ends the routine without any check.
            if (!bootstrap.Controller.DecorLightChoice().HasValue ||
                InterfaceElement(e => e.name == "decor-colour-strip") is { } shown && Displayed(shown))
                yield break;
            var swatch = InterfaceElement(e => e.name == "decor-swatch-open" && Displayed(e));
            if (swatch == null)
                yield break;
            // Option D is tapped by touch; the other interface takes a mouse click.
            if (DecorOptionD)
                yield return TapInterface(swatch, "Colors…");
            else
                yield return ClickInterface(swatch);
            hud.ForceRefresh();
            yield return Frames(3);
            var strip = InterfaceElement(e => e.name == "decor-colour-strip");
            var bar = InterfaceElement(e => e.name == (DecorOptionD ? "frame-decor" : "decor-bar"));
            // Panel y grows downward, so the strip's bottom must sit at or above the bar's top,
            // within half a point; light box 0 must also show, and under option D the hud must
            // report its lights open.
            Check(strip != null && Displayed(strip) && bar != null &&
                      strip.worldBound.yMax <= bar.worldBound.yMin + 0.5f &&
                      InterfaceElement(e => e.name == (DecorOptionD ? "frame-decor-light-box-0" : "decor-light-box-0") &&
                                            Displayed(e)) != null &&
                      (!DecorOptionD || hud.Frame5DecorLightsOpenForTest),
                "Colors… opens the colour strip with the light's boxes just above the bar (" +
                strip?.worldBound + " over " + bar?.worldBound + ")");
        }

        /// <summary>
        /// The two names that DecorOptionDTap handles with extra steps rather than a single tap.
        /// </summary>
        private static bool DecorOptionDStep(string name)
        {
            return name == "frame-decor-done" || name == "frame-decor-tool-place";
        }

        private IEnumerator DecorOptionDTap(string name, string what, Func<string, string, IEnumerator> tap)
        {
            SiteController controller = bootstrap.Controller;
            Hud hud = bootstrap.Interface;
            // Done closes one layer per call: an open sheet alone, or the colour strip followed by
            // the page.
            if (name == "frame-decor-done")
            {
                // An open sheet or colour strip is closed before the page itself.
                if (hud.Frame5DecorSheetOpen)
                {
                    yield return tap("frame-decor-sheet-seeds", "Seeds, for " + what);
                    yield break;
                }
                if (InterfaceElement(e => e.name == "decor-colour-strip") is { } strip &&
                    Displayed(strip))
                {
                    yield return tap("decor-colour-close", "the colours' X, for " + what);
                }
                yield return tap("frame-decor-seeds", "Seeds, for " + what);
                yield break;
            }

            yield return tap(name, what);
            // Only the place tool with an empty hand needs more; every other name is a single tap.
            if (name != "frame-decor-tool-place" || !controller.DecorHoldsNothing)
                yield break;

            // Nothing is left in hand, so the item is picked again from the catalogue.
            string item = controller.DecorItem;
            // The catalogue is opened only when closed, since tapping its button while open may do
            // otherwise.
            if (!hud.DecorCatalogueOpen)
                yield return tap("frame-decor-catalogue", "Catalog, for " + what);
            yield return tap("decor-tab-" + DecorLooks.LookOf(item).Group,
                             "the item's tab, for " + what);
            yield return tap("decor-tile-" + item, "the item's tile, for " + what);
        }

        /// <summary>Sets flowers in the open area and renders them from ever farther off, with their
        /// dots and without: the dots must change only a few pixels, and must draw somewhere.</summary>
        IEnumerator DecorFarDots()
        {
            yield return WaitFor(() => bootstrap.View?.World != null && bootstrap.Interface != null && bootstrap.Controller != null, OfflineStartSeconds);
            Check(bootstrap.Controller != null && bootstrap.View?.World != null, "the site and its interface loaded");
            if (bootstrap.Controller == null || bootstrap.View?.World == null) yield break;
            var controller = bootstrap.Controller;
            var open = OpenArea();
            Check(open != null, "far dots: found an open area");
            if (open == null) yield break;
            yield return SetAnimalsFrozen(true, "far dots");
            yield return StockFlowers(controller);
            bootstrap.Interface.SetInterfaceHiddenForTest(true);
            controller.Submit(new Newtonsoft.Json.Linq.JObject { ["type"] = "raze", ["cell"] = open.index, ["target"] = "all" }, null);
            yield return Settle(15f);
            var flowers = (LaunchArguments.Value("-groundFlowers")?.Split(',') ?? GroundFlowerIds().ToArray()).Take(3).ToArray();
            for (int i = 0; i < flowers.Length; i++)
            {
                controller.Submit(new Newtonsoft.Json.Linq.JObject { ["type"] = "decor.place", ["cell"] = open.index, ["item"] = flowers[i],
                    ["palette"] = 0, ["x"] = (i - 1) * 110, ["z"] = 0, ["yaw"] = 0 });
                yield return Settle(15f);
            }
            var dots = DecorOn(open).Where(j => j["n"] != null)
                .SelectMany(j => bootstrap.View.Decor.DotsOf(open.index, (long)j["n"])).Where(d => d != null).ToList();
            Check(dots.Count > 0, $"far dots: the flowers set in hex {open.index} have dots ({dots.Count})");
            if (dots.Count > 0)
            {
                var pass = new DecorFarPass { owner = this, camera = bootstrap.CameraController.GetComponent<Camera>(), dots = dots, saving = CaptureDirectory != null };
                var at = Torlavex.World.SiteFrame.ToUnity(open.x, bootstrap.GroundY(open.x, open.z), open.z);
                foreach (var metres in new[] { 30f, 60f, 120f })
                {
                    AimAt(at, metres, 0.35f, 0f);
                    yield return pass.DecorFar($"{metres:0} m");
                }
                Check(pass.dotsDrew, "far dots: the dots draw at some distance");
            }
            bootstrap.Interface.SetInterfaceHiddenForTest(false);
            yield return SetAnimalsFrozen(false, "far dots");
        }

        // The camera rendered off screen at the frame's size and read back, saved as a
        // PNG under the given name where a capture directory is set.
        UnityEngine.Color32[] DecorFarFrame(Camera camera, string save)
        {
            // The camera's own target is kept and restored after the render, so its normal output
            // is left as it was.
            RenderTexture target = camera.targetTexture;
            RenderTexture frame = RenderTexture.GetTemporary(decorFarWidth, decorFarHeight, 24, RenderTextureFormat.ARGB32);
            camera.targetTexture = frame;
            // The aspect is set to the frame's before rendering and reset after, so projection
            // matches the frame's shape.
            camera.aspect = (float)decorFarWidth / decorFarHeight;
            camera.Render();
            camera.ResetAspect();
            camera.targetTexture = target;
            Texture2D texture = new Texture2D(decorFarWidth, decorFarHeight, TextureFormat.RGB24, false);
            // ReadPixels reads from the active render texture, so the active one is swapped to the
            // frame and then put back.
            RenderTexture active = RenderTexture.active;
            RenderTexture.active = frame;
            texture.ReadPixels(new Rect(0f, 0f, decorFarWidth, decorFarHeight), 0, 0);
            texture.Apply();
            RenderTexture.active = active;
            // The temporary texture is released only after its pixels have been read.
            RenderTexture.ReleaseTemporary(frame);
            if (save != null)
            {
                string directory = CaptureDirectory;
                if (directory != null)
                {
                    System.IO.Directory.CreateDirectory(directory);
                    System.IO.File.WriteAllBytes(System.IO.Path.Combine(directory, save + ".png"), texture.EncodeToPNG());
                }
            }
            // Pixels run left to right from the bottom row up, the same order DecorFarChangedNear
            // indexes.
            UnityEngine.Color32[] pixels = texture.GetPixels32();
            // The texture is destroyed once its pixels are copied, so each call leaves no texture
            // behind.
            Destroy(texture);
            return pixels;
        }

        /// <summary>
        /// Where each piece just set projects onto a frame of the given width and
        /// height.
        /// </summary>
        List<(int x, int y)> DecorFarSpots(Camera camera, List<Renderer> shown) {
            // The same aspect as DecorFarFrame, so these spots land where that render draws the
            // pieces.
            camera.aspect = (float)decorFarWidth / decorFarHeight;
            // Viewport coordinates run 0 to 1 from the bottom left, e.g. (0.5, 0.25) on a 200 by
            // 100 frame gives (100, 25); pieces off frame give spots outside that range.
            var spots = shown
                .Select(d => camera.WorldToViewportPoint(d.transform.position))
                .Select(v => (Mathf.RoundToInt(v.x * decorFarWidth),
                              Mathf.RoundToInt(v.y * decorFarHeight)))
                .ToList();
            camera.ResetAspect();
            return spots;
        }

        // How many pixels changed within four pixels of any of the spots.
        int DecorFarChangedNear(UnityEngine.Color32[] before, UnityEngine.Color32[] after, List<(int x, int y)> spots)
        {
            // A set, so a pixel inside two overlapping windows counts once.
            var changed = new HashSet<int>();
            foreach (var (x, y) in spots)
            {
                // Each spot covers a 9 by 9 window clamped to the frame; a spot far off frame
                // gives an empty range and adds nothing.
                for (int row = Mathf.Max(0, y - 4); row <= Mathf.Min(decorFarHeight - 1, y + 4); row++)
                {
                    for (int column = Mathf.Max(0, x - 4); column <= Mathf.Min(decorFarWidth - 1, x + 4); column++)
                    {
                        // Both arrays must hold decorFarWidth times decorFarHeight pixels for this
                        // index to be valid.
                        int index = row * decorFarWidth + column;
                        if (DecorFarDiffers(before[index], after[index]))
                            changed.Add(index);
                    }
                }
            }
            return changed.Count;
        }

        /// <summary>
        /// Whether two of a frame's pixels are different pixels: a channel more than
        /// 24 off counts.
        /// </summary>
        static bool DecorFarDiffers(Color32 a, Color32 b)
            => Mathf.Abs(a.r - b.r) > 24 || Mathf.Abs(a.g - b.g) > 24
            || Mathf.Abs(a.b - b.b) > 24;

        // How many pixels of a frame moved between the two renders at all.
        static int DecorFarChanged(UnityEngine.Color32[] before, UnityEngine.Color32[] after)
        {
            int count = 0;
            // Both arrays are taken to be the same length; the loop follows the first.
            for (int i = 0; i < before.Length; i++)
            {
                if (DecorFarDiffers(before[i], after[i]))
                    count++;
            }
            return count;
        }

        // What most of a frame is: 5 bits of each channel, with the share of the frame
        // in that bin and the first pixel that landed in it.
        static (float share, UnityEngine.Color32 colour) DecorFarLargestBin(UnityEngine.Color32[] pixels)
        {
            // 32768 bins: 5 bits for each of three channels.
            int[] bins = new int[32768];
            int largest = 0;
            for (int i = 0; i < pixels.Length; i++)
            {
                // Shifts bind tighter than OR, so each channel is cut to 5 bits and packed as red,
                // green, blue; e.g. red 255, green 0, blue 8 gives 31 << 10 | 1 = 31745.
                int bin = pixels[i].r >> 3 << 10 | pixels[i].g >> 3 << 5 | pixels[i].b >> 3;
                int count = ++bins[bin];
                // Only a strictly larger count takes the lead, so on a tie the bin that reached it
                // first stays.
                if (count > bins[largest])
                    largest = bin;
            }
            // The colour reported is the first pixel in the winning bin, not the bin's average; an
            // empty array makes First throw.
            UnityEngine.Color32 colour = pixels.First(p => (p.r >> 3 << 10 | p.g >> 3 << 5 | p.b >> 3) == largest);
            return ((float)bins[largest] / pixels.Length, colour);
        }

        /// <summary>The address of the credits link showing the text (underlined), or null.</summary>
        static string CreditsLink(string text, List<Button> links) =>
            links.FirstOrDefault(b => b.text == "<u>" + text + "</u>")?.userData as string;
    }
}
