/*
 * Checks that two nearby project points on the planet view can be told apart. The coroutine closes
 * the picker, waits for the markers to settle, and then clicks a marker up to five times until the
 * two points' markers separate. After each click it waits again for the view to come to rest. It
 * then checks each pin's visibility, name and bounds against the other pin and its dot, and
 * reports every result through Check.
 */
using System.Collections;
using Newtonsoft.Json;
using Torlavex.Globe;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UIElements;
using UnityEngine;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>The markers have stopped moving, and each of the two projects the globe data
        /// holds has its dot.</summary>
        private static bool PinsAtTheirPoints(GameDirector director, GlobeData.Project a, GlobeData.Project b, out string why)
        {
            var missing = new[] { a, b }.Where(p => director.Globe.Data.ProjectById(p.id) != null
                && director.Interface.DotForTest(p.id) == null).Select(p => p.name).ToList();
            why = !director.Interface.MarkersSettledForTest ? "the markers still move"
                : missing.Count > 0 ? "no dot for " + string.Join(", ", missing) : null;
            return why == null;
        }

        /// <summary>Both pins show apart from each other; a project the globe data lacks needs no pin.</summary>
        private static bool MarkersSeparate(GameDirector director, GlobeData.Project a, GlobeData.Project b, out string why)
        {
            var pinA = director.Interface.PinForTest(a.id);
            var pinB = director.Interface.PinForTest(b.id);
            bool apart = pinA != null && Visible(pinA) && (director.Globe.Data.ProjectById(b.id) == null
                || pinB != null && Visible(pinB) && !pinA.worldBound.Overlaps(pinB.worldBound));
            why = apart ? null : $"{a.name} at {pinA?.worldBound}, {b.name} at {pinB?.worldBound}";
            return apart;
        }

        /// <summary>
        /// The how text is added to every check message, so that runs with different project lists
        /// can be told apart.
        /// </summary>
        private IEnumerator FramePins(GameDirector director, GlobeData.Project pacific, GlobeData.Project soldera,
            string how)
        {
            // This walk needs only the planet view.
            if (director.Interface.PickerShown) director.Interface.ClosePickerForCapture();
            yield return WaitFor(() => PinsAtTheirPoints(director, pacific, soldera, out _), 10f);
            Check(PinsAtTheirPoints(director, pacific, soldera, out _),
                "the planet view's markers settle after the project list changes (" + how + ")");
            // This is recorded before any clicking. If Soldera is not in the globe data, the walk
            // ends after checking that no Soldera pin exists.
            var started = director.Globe.Data.ProjectById(soldera.id) != null;

            // Click the cluster marker until the two points' markers separate, up to five times.
            for (var pass = 0; pass < 5 && !MarkersSeparate(director, pacific, soldera, out _); pass++)
            {
                // The markers are described again on every pass, because each click zooms the view
                // and can regroup them.
                var shown = string.Join(", ", new[] { pacific, soldera }.Select(p =>
                    p.name + " under " + (director.Interface.GroupButtonForTest(p.id)?.text ?? "no cluster")));
                // The marker to press is the cluster button standing for Pacific Flight's group.
                var clicked = director.Interface.GroupButtonForTest(pacific.id);
                if (clicked == null)
                {
                    Check(false, how + ": a marker for " + shown + " shows on the planet view to click");
                    yield break;
                }

                yield return Press(clicked, "the marker " + clicked.text + " with " + shown);
                // After the press, the waits cover settling, separation, one real-time second and
                // two frames, and then settling again, so the pins are measured once motion has
                // stopped.
                yield return WaitFor(() => PinsAtTheirPoints(director, pacific, soldera, out _), 20f);
                yield return WaitFor(() => MarkersSeparate(director, pacific, soldera, out _), 10f);
                yield return new WaitForSecondsRealtime(1f);
                yield return Frames(2);
                yield return WaitFor(() => PinsAtTheirPoints(director, pacific, soldera, out _), 10f);
            }

            var pinA = director.Interface.PinForTest(pacific.id);
            var pinB = director.Interface.PinForTest(soldera.id);
            Check(pinA != null && Visible(pinA), how + ": Pacific Flight's pin shows");
            if (!started)
            {
                Check(pinB == null, how + ": no Soldera pin");
                yield break;
            }

            Check(pinB != null && Visible(pinB) && pinB.text == "Soldera", how + ": Soldera's pin shows (" +
                (pinB != null ? pinB.text : null) + ")");
            if (pinA != null && pinB != null)
                Check(!pinA.worldBound.Overlaps(pinB.worldBound),
                    $"{how}: the two pins do not overlap ({pinA.worldBound}, {pinB.worldBound})");
            // Each pin's caption reads as belonging to its own pin, with nothing over it.
            CheckLandsOn(pinA, "Pacific Flight's pin (" + how + ")");
            CheckLandsOn(pinB, "Soldera's pin (" + how + ")");
            var dotA = director.Interface.DotForTest(pacific.id);
            var dotB = director.Interface.DotForTest(soldera.id);
            if (dotA != null && dotB != null)
            {
                // The distance is taken between dot centres. For example, centres at (100,200) and
                // (220,200) are 120 px apart, which passes the 114 px threshold.
                var apart = Vector2.Distance(dotA.worldBound.center, dotB.worldBound.center);
                Check(apart >= 114f, $"{how}: a click on the cluster frames the two pins' points about " +
                                     114 + " px apart or more (" + apart.ToString("0") + " px)");
                // Each pin's box must not contain the centre of the other pin's dot.
                Check(pinA != null && pinB != null && !pinA.worldBound.Contains(dotB.worldBound.center) &&
                    !pinB.worldBound.Contains(dotA.worldBound.center),
                    how + ": neither pin's name tag covers the other pin's point");
            }
        }
    }
}
