/*
 * Runs self-test coroutines that each check one piece of play or of the report pipeline. The
 * blocked-overlay check compares the overlay's red hexes with the tutorial's area locks. The arrow
 * check taps each page arrow at two points and checks the strips lying over it. The plant-list
 * check taps the list's words twice and checks that its rows stay clear of the tool buttons. The
 * report check reads the server's report index, then opens the stored summary and file from disk
 * and compares their checksum. Each step records a pass or fail through Check, with the measured
 * values in the message, and stops early once data that later steps need is missing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// The red fill near the view centre: once it has read the hexes there, it leaves out the ones
        /// the tutorial keeps closed.
        /// </summary>
        private IEnumerator CheckNoClosedRed(string when)
        {
            var controller = bootstrap.Controller;
            // A hex the tutorial keeps closed.
            bool Closed(string hex) => controller.Tutorial?.Locked(hex) == true;
            var feedback = FindAnyObjectByType<BlockedFeedback>();
            Check(feedback != null, when + ": the red fill (BlockedFeedback) is in the scene");
            if (feedback == null) yield break;
            // The Check below reads NearbySettled again, so a wait that ends before the overlay
            // settles is recorded as a failure and the rest still runs.
            yield return WaitFor(() => feedback.NearbySettled, 5f);
            var nearby = feedback.NearbyChecked;
            Check(feedback.NearbySettled, string.Format("{0}: the red fill has read the {1} hexes near the view centre", when, nearby.Count));
            // This count guards the last check: with no locked hexes nearby, a red fill containing
            // zero locked hexes would pass without proving anything, so the check before it fails
            // in that case.
            var closed = nearby.Count(cell => Closed(cell.index));
            // The red set is copied once, so its count, the logged reasons and the locked count
            // all describe the same snapshot.
            var red = feedback.NearbyBlocked.ToList();
            var redClosed = red.Count(hex => Closed(hex));
            Debug.Log(string.Format("SelfTest: closed red: {0}: {1} of the {2} hexes near the view centre are closed; the red fill ", when, closed, nearby.Count)
                      + string.Format("shows {0} ({1}).", red.Count, red.Count == 0 ? "none" : RedReasons(red)));
            Check(closed > 0, string.Format("{0}: hexes the tutorial keeps closed lie near the view centre ({1} of {2}), so the fill has some to leave out", when, closed, nearby.Count));
            Check(redClosed == 0, string.Format("{0}: the red fill leaves out the hexes the tutorial keeps closed ({1} of its {2} hexes are area-locked)", when, redClosed, red.Count));
        }

        /// <summary>The plant display's two page arrows, each tapped at the top of its touch square and in its middle.</summary>
        private IEnumerator CheckPageArrowTaps(string where)
        {
            var root = bootstrap.Interface.InterfaceRoot;
            // A local function rather than a stored list, so that the arrows can be found again
            // after their hidden class is removed and the layout has restyled.
            List<InterfaceOverlap.Item> Arrows() => InterfaceOverlap.Items(root)
                .Where(item => item.Element.name == "frame-info-previous" || item.Element.name == "frame-info-next").ToList();
            static bool Overlaps(Rect a, Rect b) => a.Overlaps(b);

            var arrows = Arrows();
            var shown = new List<VisualElement>();
            if (arrows.Count == 0)
            {
                // On a single page the arrows are hidden; show them by hand for the check and hide them again after.
                var row = root.Q("frame-plant-display");
                // The arrows are only unhidden when their row is itself visible, laid out and
                // taller than zero; otherwise they would get no rect to tap.
                if (row != null && !row.ClassListContains("hidden") && row.resolvedStyle.display == DisplayStyle.Flex
                    && row.worldBound.height > 0f)
                {
                    foreach (var name in new[] { "frame-info-previous", "frame-info-next" })
                    {
                        var b = row.Q<Button>(name);
                        // Only arrows that were hidden go into shown, so the cleanup at the end
                        // hides exactly these and leaves an arrow that was already visible as it
                        // was.
                        if (b != null && b.ClassListContains("hidden")) { b.RemoveFromClassList("hidden"); shown.Add(b); }
                    }
                    if (shown.Count > 0)
                    {
                        yield return Frames(2);   // let the restyle land before the sweep
                        arrows = Arrows();
                    }
                }
                // A log rather than a failed Check: if the arrows cannot be made visible, the tap
                // check is skipped for this place.
                if (shown.Count > 0 && arrows.Count == 0)
                    Debug.Log("SelfTest: the page arrows, shown for the tap check at " + where + ", did not stay shown or take taps; not checked there.");
            }
            if (arrows.Count > 0)
            {
                // The coach chip, tracker and box bar are the strips that may lie over an arrow;
                // each one that does is judged below.
                var notArrows = InterfaceOverlap.Items(root).Where(item =>
                    item.Element.ClassListContains("fr-coach") || item.Element.ClassListContains("fr5-tracker") || item.Element.ClassListContains("fr5-box-bar")).ToList();
                // Every page arrow takes a tap at the top of its square, where a finger lands; and a tap
                // between two arrows' reached squares is refused when it rose less than the chip's click.
                var lines = new List<string>(); var dead = 0;
                foreach (var arrow in arrows)
                {
                    // The top tap sits one pixel inside the upper edge rather than on it. For an
                    // arrow whose rect starts at y 400, the tap lands at y 401, at the rect's
                    // horizontal centre.
                    var taps = new[] { ("top", new Vector2(arrow.Rect.center.x, arrow.Rect.yMin + 1f)), ("middle", arrow.Rect.center) };
                    foreach (var (where_, point) in taps)
                    {
                        var under = arrow.Element.panel?.Pick(point);
                        // A pick counts as reaching the arrow when it returns the arrow or any
                        // element inside it. A null pick or another element adds to dead.
                        var reached = under != null && (under == arrow.Element || arrow.Element.Contains(under));
                        if (!reached) dead++;
                        lines.Add(arrow.Element.name + " " + where_ + " " + point + ": " + (reached ? "itself" : under == null ? "nothing" : InterfaceOverlap.Describe(under)));
                    }
                    foreach (var strip in notArrows.Where(bar => Overlaps(bar.Rect, arrow.Rect)))
                    {
                        // ReachRefusal returns null when the overlap is excused under
                        // ClickRiseRatio, or a reason otherwise; any reason counts as a dead spot.
                        var refusal = InterfaceOverlap.ReachRefusal(arrow.Element, arrow.Rect, strip.Element, strip.Rect, ClickRiseRatio);
                        if (refusal != null) dead++;
                        lines.Add(arrow.Element.name + " over " + strip.Element.name + " " + strip.Rect + ": " + (refusal ?? "reach excused"));
                    }
                }
                // All taps and overlaps are folded into one Check, and its message keeps every
                // pick result, so a single failure shows which arrow and which point went wrong.
                Check(dead == 0, "a tap on each page arrow, at the top of its touch square and in its middle, reaches it at " + where
                                 + (shown.Count > 0 ? " (one page: shown for the check)" : "") + " (" + string.Join("; ", lines) + ")");
            }
            // The arrows are hidden again whatever the result, followed by two frames so that
            // later checks see the single-page layout.
            foreach (var v in shown)
                v.AddToClassList("hidden");
            if (shown.Count > 0) yield return Frames(2);
        }

        /// <summary>
        /// Opening the plant list is a tap on her words, checked at the ends of her tutorial windows.
        /// Whatever the tap gives back, another tap gives the list back as it was, and the list stands
        /// clear of the verbs.
        /// </summary>
        private IEnumerator CheckPlantListOpens(string name, bool pouch)
        {
            var hud = bootstrap.Interface;
            if (!playTouch || !Hud.Frame5 || !hud.PlantDisplayShown) yield break;
            var ui = hud.InterfaceRoot;
            ui.Q("frame-coach");
            var coin = ui.Q("frame-launch-coin");
            // Missing or hidden tool buttons are dropped, so only verbs visible on screen count as
            // targets.
            var verbs = new[] { Verb.Plant, Verb.Raze, Verb.Collect }.Select(ToolButton)
                .Where(v => v != null && !v.ClassListContains("hidden")).ToList();

            string RowOverVerb()
            {
                var list = ui.Q("frame-plant-display");
                if (list == null) return null;
                var targets = coin != null ? verbs.Append(coin) : verbs;
                // The first visible row that overlaps a verb or the launch coin is described; null
                // means every row is clear.
                foreach (var row in list.Children().Where(r => !r.ClassListContains("hidden")))
                    foreach (var target in targets)
                        if (row.worldBound.Overlaps(target.worldBound))
                            return row.name + " " + row.worldBound + " over " + target.name + " " + target.worldBound;
                return null;
            }

            // With a pouch, the pouch's list is opened first and the window saved, so the checks
            // below run against that layout.
            if (pouch)
            {
                yield return Act(AllSeeds(), "Assign, the pouch's list", false);
                yield return Frames(10);
                yield return SaveTutorialWindow(name);
            }
            Check(RowOverVerb() == null, name + ": no row of the plant list stands over a verb (" + RowOverVerb() + ")");
            // The state before the tap decides what the tap must do: open a folded list, or fold
            // an open one.
            var foldedBefore = hud.PlantListFoldedForTest;
            yield return TapInterface(hud.PlantListWordsForTest, "the plant list's words", false, false, null,
                () => hud.PlantListFoldedForTest != foldedBefore);
            yield return Frames(10);
            // The state must flip, and rows must exist exactly when the list was folded before.
            // For example, foldedBefore true requires folded false and at least one row.
            Check(hud.PlantListFoldedForTest != foldedBefore && hud.PlantDisplayRows.Any() == foldedBefore,
                string.Format("{0}: a tap on the plant list's words {1} it ({2} rows; {3}; her words {4})",
                    name, foldedBefore ? "opens" : "folds", hud.PlantDisplayRows.Count(), hud.PlantListRoomForTest,
                    hud.CoachOneLineForTest ? "on one line" : "whole"));
            yield return SaveTutorialWindow(name + "-list-tapped");
            // The second tap waits on the opposite condition, a return to foldedBefore, which
            // makes the two taps a round trip.
            yield return TapInterface(hud.PlantListWordsForTest, "the plant list's words (again)", false, false, null,
                () => hud.PlantListFoldedForTest == foldedBefore);
            yield return Frames(10);
            Check(hud.PlantListFoldedForTest == foldedBefore, name + ": another tap gives the list back as it was");
            // The coach chip's line mode must follow the list: whole words while the list is
            // folded, one line while it is open.
            if (hud.PlantListFoldedForTest)
                Check(!hud.CoachOneLineForTest, name + ": with the list folded, Aunty's chip shows her words whole");
            if (!hud.PlantListFoldedForTest)
                Check(hud.CoachOneLineForTest, name + ": with the list open, Aunty's chip shows her one line");
            yield return CheckFrame5HexBarTaps(name);
            Check(RowOverVerb() == null, name + ": the list stands clear of the verbs (" + RowOverVerb() + ")");
            // Without a pouch there is no pouch list to close.
            if (!pouch) yield break;
            if (Hud.Frame5)
                yield return Frame5ClosePouchList("the pouch's list");
            else
                yield return Act(AllSeeds(), "Assign, to close the pouch's list", false);
            yield return Frames(10);
        }

        /// <summary>
        /// Polls the account route for the report index, finds the entry with this id, then reads
        /// the summary and file straight from the named folder with file APIs, so that folder must
        /// be reachable from this process. more receives the file bytes and summary for checks
        /// specific to the caller.
        /// </summary>
        private IEnumerator CheckServerReport(AuthorityClient client, string id, string kind, string note, string layout,
                                              Action<byte[], JObject> more)
        {
            var listed = client.GetAccountRouteAsync("dev/reports", System.Threading.CancellationToken.None);
            while (!listed.IsCompleted) yield return null;
            Check(!listed.IsFaulted, "GET /dev/reports answers (" + (listed.Exception?.GetBaseException().Message ?? "yes") + ")");
            if (listed.IsFaulted) yield break;
            var folder = (string)listed.Result["folder"];
            var found = listed.Result["reports"] as JArray;
            // A missing or non-array "reports" makes found null, and so entry null, which the
            // Check below records as a failure.
            var entry = found?.OfType<JObject>().FirstOrDefault(report => (string)report["id"] == id);
            Check(folder != null && entry != null, "GET /dev/reports lists the report and names the folder (" + id + ", " + folder + ")");
            if (folder == null || entry == null) yield break;
            Check((string)entry["kind"] == kind && (string)entry["note"] == note, "the index line has the kind and the note (" + entry["kind"] + ", " + entry["note"] + ")");
            // A missing files array gives an empty list, so no summary name is found.
            var names = (entry["files"] as JArray)?.Select(f => (string)f).ToList() ?? new List<string>();
            // The summary is taken to be the first listed file ending in .json.
            var summaryName = names.FirstOrDefault(f => f.EndsWith(".json"));
            Check(summaryName != null && System.IO.File.Exists(System.IO.Path.Combine(folder, summaryName)),
                "the summary is in the server's folder (" + summaryName + ")");
            if (summaryName == null || !System.IO.File.Exists(System.IO.Path.Combine(folder, summaryName))) yield break;
            var summary = JObject.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(folder, summaryName)));
            var metadata = summary["metadata"] as JObject ?? new JObject();
            // Any key absent from the metadata, including errors and logLines, fails the check
            // below.
            var missing = new[] { "build", "platform", "device", "tier", "quality", "site", "camera", "worldTime", "timeOfDay", "errors", "logLines" }
                .Where(key => metadata[key] == null).ToList();
            Check(missing.Count == 0, "the report names the build, platform, device, tier, site, camera and world time (missing: " + string.Join(", ", missing) + ")");
            Check((string)metadata["report"]?["layout"] == layout, "the report names the layout (" + metadata["report"]?["layout"] + ", expected " + layout + ")");
            // Both the account id and the email must be absent from the metadata.
            Check(metadata["userId"] == null && (string)summary["metadata"]?["email"] == null, "the report carries no account id and no email");
            // A missing logLines value becomes -1 and fails the range of 1 to 2000.
            var lineCount = (int?)metadata["logLines"] ?? -1;
            Check(lineCount > 0 && lineCount <= 2000, "the report carries the end of the log, at most 2000 lines (" + lineCount + ")");
            // A missing path combines to the folder itself, and File.Exists returns false for a
            // directory, so the check fails.
            var pathName = System.IO.Path.Combine(folder, (string)summary["file"]?["path"] ?? "");
            Check(System.IO.File.Exists(pathName), "the picture or clip is in the server's folder (" + summary["file"]?["path"] + ")");
            if (!System.IO.File.Exists(pathName)) yield break;
            var bytes = System.IO.File.ReadAllBytes(pathName);
            using var shaDisposable = System.Security.Cryptography.SHA256.Create();
            // The hash is written as lowercase hex, two characters per byte, and compared
            // case-sensitively with the sha256 value in the summary.
            var sha = string.Concat(shaDisposable.ComputeHash(bytes).Select(b => b.ToString("x2")));
            Check(sha == (string)summary["file"]?["sha256"], "the server's file matches the checksum the game sent");
            // more runs even when the checksum check has failed, so caller-specific checks still
            // report.
            more(bytes, summary);
            Debug.Log("SelfTest: report " + id + " on the server: " + summary["file"]?["path"] + ", " + bytes.Length + " bytes, " + lineCount + " log lines.");
        }

    }
}
