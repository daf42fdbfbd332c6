/*
 * Two coroutine checks for the self-test, each reporting its findings through Check. TitleRowStays
 * compares title-row button rectangles captured earlier with their places after a forced refresh,
 * checks that the portrait lies below the row, then samples the portrait texture 25 times to
 * measure how far the figure sits from its vertical middle. TouchBoxSelect clears the selection,
 * frames an open cell and plays a hold followed by a drag over a box around it. It then checks the
 * selection, the camera target, the hold's menu and the selection box.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.World;
using UiButton = UnityEngine.UIElements.Button;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// following leaves the title row's buttons where they were, the portrait
        /// sits under the title row, and the figure is centred in the portrait
        /// </summary>
        private IEnumerator TitleRowStays(List<(string, Rect)> before)
        {
            Hud hud = bootstrap.Interface;
            hud.ForceRefresh();
            yield return Frames(3);

            var after = TitleRowPlaces();
            // A button counts as moved only if it still exists afterwards and its squared shift
            // exceeds 2, about 1.4 px; buttons that vanished are not listed.
            List<string> moved = before.Where(b => after.FirstOrDefault(a => a.name == b.Item1) is var now && now.name != null
                                                   && Vector2.SqrMagnitude(now.rect.position - b.Item2.position) > 2f)
                .Select(b => b.Item1).ToList();
            // Requiring "the (i)" and "▶" in the earlier list keeps an empty capture from passing
            // simply because nothing moved.
            Check(before.Any(b => b.Item1 == "the (i)") && before.Any(b => b.Item1 == "▶")
                  && moved.Count == 0,
                "following leaves the title row as it was: "
                + string.Join(", ", before.Select(b => b.Item1)) + " keep their places"
                + (moved.Count > 0 ? " (moved: " + string.Join(", ", moved) + ")" : ""));

            VisualElement root = hud.InterfaceRoot;
            VisualElement row = root.Q<VisualElement>(null, "action-title-row");
            VisualElement portrait = hud.FollowPortraitElement;
            // The half-pixel allowance lets rounding put the portrait's top fractionally above the
            // row's bottom.
            Check(hud.FollowPortraitShown && row != null
                  && portrait.worldBound.yMin >= row.worldBound.yMax - 0.5f,
                string.Format("the portrait sits under the title row (portrait top {0:0.0}, row bottom {1:0.0})",
                    portrait?.worldBound.yMin, row?.worldBound.yMax));

            var below = new List<float>();
            int panelHeight = 0, sampled = 0;
            while (sampled < 25)
            {
                yield return new WaitForSecondsRealtime(DecorFarMostInOneBin);
                Color32[] pixels = ReadPortrait();
                RenderTexture tex = FollowPortrait.Texture;
                if (pixels != null && tex != null)
                {
                    int w = tex.width, h = tex.height;
                    int top = h, bottom = -1;
                    Color back = FollowPortrait.Background;
                    // A pixel counts as figure when the summed channel differences from the
                    // background, on a 0 to 255 scale, exceed 24. For a background of 0.2 grey (51
                    // each), the pixel (60,55,51) gives 9+4+0=13 and is treated as background.
                    for (int y = 0; y < h; y++)
                        for (int x = 0; x < w; x++)
                        {
                            Color32 p = pixels[y * w + x];
                            float difference = Mathf.Abs(p.r - back.r * 255f)
                                             + Mathf.Abs(p.g - back.g * 255f) + Mathf.Abs(p.b - back.b * 255f);
                            if (difference <= 24f) continue;
                            if (y < top) top = y;
                            if (y > bottom) bottom = y;
                        }
                    // Frames with no figure pixel add no sample, so fewer than 25 may be kept.
                    if (bottom >= 0)
                    {
                        panelHeight = h;
                        // This is the difference between the margin at the high-index end and the
                        // margin at the low-index end, and it is zero when the figure is centred.
                        // With h=100, top=20 and bottom=75, the result is 24-20=4.
                        below.Add((h - 1 - bottom) - top);
                    }
                }
                sampled++;
            }
            below.Sort();
            // The median is the upper middle value for an even count. NaN when empty makes the Abs
            // comparison false, so the check fails.
            float middle = below.Count > 0 ? below[below.Count / 2] : float.NaN;
            Debug.Log("SelfTest: portrait centring samples (margin above minus below, px): "
                      + string.Join(", ", below.Select(d => d.ToString("0"))) + ".");
            // The limit is 8% of the texture height but never under 3 px, so a 100 px portrait
            // allows 8.
            float tolerance = Mathf.Max(3f, panelHeight * 0.08f);
            // At least 15 of the 25 samples must have found the figure.
            Check(below.Count >= 15 && Mathf.Abs(middle) <= tolerance,
                string.Format("she sits in the middle of the portrait: the margin above minus the margin below is {0:0} px (median of {1}; limit {2:0} of {3} px)",
                    middle, below.Count, tolerance, panelHeight));
        }

        /// <summary>a hold, then a drag, selects the hexes in the box without
        /// panning, closes the hold's menu and leaves no box behind</summary>
        private IEnumerator TouchBoxSelect()
        {
            SiteController controller = bootstrap.Controller;
            // Starting empty means the later checks see only what the drag selected.
            controller.Deselect();
            SiteData.Cell opening = OpenArea();
            Check(opening != null, "box select: found an open area");
            if (opening == null) yield break;

            FrameOver(opening, WatchSeconds);
            yield return Frames(20);

            yield return new WaitForSecondsRealtime(0.6f);
            (Vector2 startScreen, Vector2 endScreen) = BoxAround(opening);
            // The camera target is recorded before the gesture so any pan caused by it shows as a
            // difference.
            Vector3 cameraBefore = bootstrap.CameraController.Target;
            yield return HoldDrag(NextInterfaceTouch(), startScreen, endScreen,
                WallStartMeters, 12, "mass-touch-box");
            yield return Frames(5);

            // The selection must include the opening cell, hold more than one cell, and contain
            // only cells from this brush set.
            var expected = new HashSet<string>(
                HexSelection.Brush(opening, 2, bootstrap.Site).Select(c => c.index));
            Check(controller.Selection.Count > 1
                  && controller.Selection.Contains(opening.index)
                  && controller.Selection.All(expected.Contains),
                string.Format("a hold, then a drag, selects the hexes in the box ({0} selected around {1}: {2})",
                    controller.Selection.Count, opening.index, string.Join(",", controller.Selection)));
            Check(Vector3.Distance(cameraBefore,
                bootstrap.CameraController.Target) < 0.01f,
                "the drag after a hold does not pan");
            Check(Element(e => e is UiButton && e.name == "select-similar-hexes") == null,
                "the hold's menu closed when the drag began");
            Check(!controller.SelectionBox.HasValue,
                "the box goes when the finger lifts");

            // The selection is cleared so no selection is left behind for later steps.
            controller.Deselect();
        }
    }
}
