/*
 * Runs two self-test coroutines. ResumeFromFile loads a cache file into a separate store on a
 * worker task, at the file's revision or up to 2048 below it. A sibling of the session's client
 * then syncs that store, the reply counters are checked, and full snapshots are polled until the
 * store matches one, which its materialized world is compared against. RibbonReloadCheck reads the
 * ribbon the reloaded world carries, finds its tree, optionally films, and checks drawing, the
 * panel row and the strip's name field. Async work is awaited by polling IsTerminated inside
 * WaitUntil, and each failed precondition reports through Check and then ends the coroutine.
 */
using System;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.UI;
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>
    /// The resume tests over the real wire, off to the side of the running world: a second store is
    /// loaded from a cache file, synchronized by a <see cref="AuthorityClient"/> sibling of the session's
    /// client, and compared with a full snapshot from the authority.
    /// The ribbon's reloaded boot: the ribbon saved by the first run comes back from the file, draws on
    /// its tree, heads the panel's list and shows its name in the strip.
    /// </summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// A resume from a cache file: the file's store, at its own revision or at one before the change
        /// log, is brought up to the authority's revision by a sibling client, the replies it took are
        /// counted, and the resumed world is compared with a full snapshot at the same revision.
        /// </summary>
        /// <param name="session">The running session: its client and cancellation.</param>
        /// <param name="key">The cache file to load.</param>
        /// <param name="beforeLog">
        /// True to resume from a revision before the change log, which asks for a bucket resume; false to
        /// resume at the file's own revision.
        /// </param>
        /// <returns>The IEnumerator for the test.</returns>
        private IEnumerator ResumeFromFile(WorldSession session, WorldCache.Key key, bool beforeLog)
        {
            var what = beforeLog ? "a bucket resume" : "a resume within the change log";

            string diagnostic = null;
            // Open fills diagnostic through the ref when it has something to report; while
            // diagnostic stays null the message shows "ok".
            var opened = WorldCache.Open(key, out diagnostic);
            Check(opened != null, $"{what}: the cache file opens ({diagnostic ?? "ok"})");
            if (opened == null)
            {
                yield break;
            }

            var stamp = opened.Stamp;
            // With a stamp at 5000 a bucket resume starts from 2952; with a stamp at 1000 the
            // subtraction goes below zero and Math.Max clamps it to 0.
            var revision = beforeLog ? Math.Max(0, stamp.Revision - 2048) : stamp.Revision;
            var loaded = new WorldSyncStore();
            // The load runs on the thread pool so frames keep running; a false result means the
            // file's leaves did not give its root.
            var load = Task.Run(() => loaded.TakeLeaves(new WorldSyncStore.SavedState(revision, stamp.Generation, stamp.Root, stamp.StepAt, stamp.SimulatedAt), opened.Leaves(), null));
            yield return new WaitUntil(() => load.IsCompleted);
            Check(!load.IsFaulted && load.Result, $"{what}: the file's leaves give its root ({(load.IsFaulted ? load.Exception?.GetBaseException().Message : "")})");
            if (load.IsFaulted || !load.Result)
            {
                // The store is disposed by hand here because the try/finally that otherwise owns
                // it only begins once the sibling exists.
                loaded.Dispose();
                yield break;
            }

            // The sibling is bound to the loaded store, and the finally block releases it from
            // that store before disposing it on every exit below, including each yield break.
            var gate = session.Client.Sibling(loaded);
            try
            {
                var first = gate.GetSnapshotAsync(session.Stopping);
                yield return new WaitUntil(() => first.IsCompleted);
                if (first.IsFaulted)
                {
                    Check(false, $"{what}: the first request: {first.Exception?.GetBaseException().Message}");
                    yield break;
                }

                // Counters are read once the first reply is in and before any bucket POST, so the
                // within-log check looks at what the first request produced.
                var counters = loaded.Counters;
                if (loaded.NeedsBucketResume) // the log cannot reach its stamp: the next request is the POST
                {
                    var bucket = gate.PostBucketResumeAsync(session.Stopping);
                    yield return new WaitUntil(() => bucket.IsCompleted);
                    if (bucket.IsFaulted)
                    {
                        Check(false, $"{what}: POST /world-sync/resume: {bucket.Exception?.GetBaseException().Message}");
                        yield break;
                    }
                }

                var totals = loaded.Counters;
                Debug.Log($"SelfTest: {what} from revision {revision}: {totals.ToJson().ToString(Formatting.None)}");
                // A full reply means the sync fell back to a whole download, which fails both
                // kinds of resume.
                Check(totals.FullReplies == 0, $"{what}: no full reply ({totals.FullReplies})");
                if (!beforeLog)
                {
                    // Within the log, the first reply must have produced at least one delta and no
                    // resume reply may appear at all.
                    Check(counters.Deltas >= 1 && totals.Resumes == 0, $"{what}: the first reply is a delta ({counters.Deltas} deltas, {totals.Resumes} resume replies)");
                }
                else if (stamp.Revision > 1100)
                {
                    // Only when the stamp's revision exceeds 1100 is exactly one resume reply
                    // followed by one bucket resume required; lower stamps are only logged.
                    Check(totals.Resumes == 1 && totals.BucketResumes == 1, $"{what}: a resume reply, then one bucket resume ({totals.Resumes} resume replies, {totals.BucketResumes} bucket resumes)");
                }
                else
                {
                    Debug.Log($"SelfTest: the world's revision ({stamp.Revision}) is too low for a revision before the change log; the authority answered from its log.");
                }

                // Plain GETs until the resumed store stands at the full snapshot's revision, then the
                // world is materialized at that revision and compared.
                string difference = null;
                var caught = false;
                // Each attempt takes a fresh full snapshot because the authority's revision can
                // move while the store catches up; attempts and inner requests are both capped at
                // HudJobsStopAsksAbove.
                for (var attempt = 0; attempt < HudJobsStopAsksAbove && !caught; attempt++)
                {
                    var snapshot = session.Client.RequestAsync("GET", "snapshot", null, session.Stopping);
                    yield return new WaitUntil(() => snapshot.IsCompleted);
                    if (snapshot.IsFaulted)
                    {
                        Check(false, $"{what}: a full snapshot: {snapshot.Exception?.GetBaseException().Message}");
                        yield break;
                    }

                    var full = snapshot.Result["world"] as JObject;
                    var target = (long?)full?["revision"];
                    if (target == null)
                    {
                        // A reply without a world revision still uses up an attempt.
                        continue;
                    }

                    // Sibling GETs advance the store until it reaches the snapshot's revision; a
                    // faulted poll ends only this inner loop, and the outer loop takes another
                    // snapshot.
                    for (var request = 0; request < HudJobsStopAsksAbove && loaded.Revision < target; request++)
                    {
                        var poll = gate.GetSnapshotAsync(session.Stopping);
                        yield return new WaitUntil(() => poll.IsCompleted);
                        if (poll.IsFaulted)
                        {
                            break;
                        }
                    }

                    if (loaded.Revision != target)
                    {
                        // If the store is short of the target or past it, wait 0.2 s of real time,
                        // unaffected by time scale, and try a newer snapshot.
                        yield return new WaitForSecondsRealtime(0.2f);
                        continue;
                    }

                    // The materialized world counts only if its own revision equals the target;
                    // otherwise the attempt is spent and the loop continues.
                    var materialized = loaded.MaterializeAt((long)full["nextEcologyAt"] - 1000, (long?)full["simulatedAt"]);
                    if ((long?)materialized?["revision"] == target)
                    {
                        caught = true;
                        // A null difference means the two worlds matched, which is what the final
                        // check requires.
                        difference = WorldDifference(materialized, full);
                    }
                }

                Check(caught, $"{what}: a full snapshot at the resumed store's revision");
                if (caught)
                {
                    Check(difference == null, $"{what}: the resumed world equals a full snapshot at revision {loaded.Revision}{(difference != null ? $": {difference}" : "")}");
                }
            }
            finally
            {
                // Release comes before Dispose so the sibling is detached from the store while the
                // store is still alive.
                loaded.Release(gate);
                loaded.Dispose();
            }
        }

        /// <summary>
        /// The reloaded boot's ribbon check: the ribbon comes back from the file, draws on its tree, heads
        /// the panel's list and shows its name in the strip. The check is filmed when the frame writer is
        /// up, and <paramref name="shot"/> takes <c>"1-back"</c> at the end.
        /// </summary>
        /// <param name="ribbons">The renderer's ribbon view.</param>
        /// <param name="shot">Takes the final frame.</param>
        /// <returns>The IEnumerator for the check.</returns>
        private IEnumerator RibbonReloadCheck(RibbonView ribbons, Func<string, IEnumerator> shot)
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;

            // The first run left exactly one ribbon; more than one fails the check but the test
            // goes on with the first, and none ends it.
            var carried = Ribbons.All(controller.World).ToList();
            Check(carried.Count == 1, $"the world holds the ribbon of the first run ({carried.Count})");
            if (carried.Count == 0)
            {
                yield break;
            }

            (string plantId, Ribbons.Ribbon read) = carried[0];
            // Colour, style and name are compared exactly, and the name must equal RibbonTestName.
            Check(read.Color == "yellow" && read.Style == "ribbon" && read.Name == RibbonTestName, $"its colour, style and name came back ({read.Color}/{read.Style}/{read.Name})");

            var reconnected = bootstrap.View.PlantCell(plantId);
            // A cell that is not in the site's index fails the check, but only a null cell ends
            // the test.
            Check(reconnected != null && bootstrap.Site.CellsByIndex.ContainsKey(reconnected), $"its tree is still there ({reconnected})");
            if (reconnected == null)
            {
                yield break;
            }

            // The film rides the reloaded boot when the frame writer is up; batch mode never films.
            var film = !Application.isBatchMode && CaptureDirectory != null ? new FilmFrames(this, CaptureDirectory, $"ribbon-{(LaunchArguments.Value("-touchLayout") ?? "desktop")}-reload-film") : null;
            // The film is null in batch mode or without a capture directory, so Begin and End are
            // skipped through the null-conditional calls. The film's name carries the -touchLayout
            // launch argument, or "desktop" when it is absent.
            film?.Begin();
            yield return FrameRibbonTree(plantId);

            yield return WaitFor(() => ribbons.DrawnBounds(plantId, out _), 5f);
            // DrawnBounds is asked again after the wait, so a wait that ends without a drawn
            // ribbon is reported as a failure.
            Check(ribbons.DrawnBounds(plantId, out _), "the ribbon draws after the restart");

            // Selecting the reconnected tree puts its row first in the panel.
            controller.ApplySelection(new[] { reconnected }, SiteController.SelectOp.Replace, true);
            // The panel gets HudJobsStopAsksAbove frames to rebuild before its first row and row
            // text are read.
            yield return Frames(HudJobsStopAsksAbove);
            Check(RibbonFirstRow() == plantId && RibbonRowText(plantId)?.Contains(RibbonTestName) == true, $"its line is first and named ({RibbonRowText(plantId)})");

            yield return PickTreeLine(plantId);
            yield return Frames(5);
            // After the tree's line is picked, the strip must be shown and its name field must
            // hold the test name.
            Check(hud.RibbonStripShown && hud.RibbonNameField?.value == RibbonTestName, $"its strip shows the name ({hud.RibbonNameField?.value})");

            // Twenty more frames let the film record the settled state before it ends and the
            // "1-back" frame is taken.
            yield return Frames(20);
            film?.End();
            yield return shot("1-back");
        }
    }
}
