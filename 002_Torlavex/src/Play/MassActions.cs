/*
 * Turns player selections of many cells into server work. Soil care, razing and fencing pass a
 * list of cell indexes to the controller's job runner, while other batches go through Send one
 * JObject at a time. Send and Tick share a static queue and an owning controller: Send fills the
 * queue once the session's pending count reaches SoftLimit, and Tick, called repeatedly, drains it
 * as that count falls. Switching controllers empties the queue, and Cancel empties it on demand.
 * FenceLegs joins routes between consecutive corners into one path before handing it to Fence.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.World;

namespace Torlavex.Play
{
    /// <summary>Site-wide changes over many cells: soil care, canopy razing
    /// and fencing run as jobs; other batches of actions are sent directly,
    /// held back while the session has SoftLimit or more pending, and sent
    /// on from Tick as room frees up.</summary>
    public static class MassActions
    {
        /// <summary>
        /// Outcome of one mass action. Queued counts actions started or left waiting, or for a job
        /// the handle's Total. Refused counts those that did not start, and in Send RefusedReason
        /// keeps only the first reason given.
        /// </summary>
        public sealed class Result
        {
            public string Verb;
            public int Queued;
            public int Refused;
            public string RefusedReason;
            /// Set when the change runs as a job.
            public JobHandle Job;
        }

        /// <summary>Pending actions in the session above which further
        /// sends wait in the queue.</summary>
        public const int SoftLimit = 160;
        /// <summary>
        /// Held actions in arrival order, each with the verb it was sent under so Tick can name it
        /// in a report. The queue is static, so it outlives each Send call and belongs to owner.
        /// </summary>
        static readonly Queue<(string verb, JObject action)> waiting =
            new Queue<(string, JObject)>();
        /// <summary>
        /// The controller the waiting queue belongs to; Send replaces it, and Tick does nothing for
        /// any other controller.
        /// </summary>
        static SiteController owner;

        public static int Waiting => waiting.Count;
        /// Starts a job for the target cells; on refusal reports the reason
        /// the host gives, else the one the job runner left behind.
        static Result Job(SiteController controller, string verb, JobVerb jobVerb,
            IReadOnlyList<string> targets, JobOptions options)
        {
            Result result = new Result {Verb = verb};
            JobHandle handle = controller.Jobs.Start(jobVerb, targets, options);
            if (handle != null)
            {
                controller.NotifyJobStarted(jobVerb,
                    targets?.Count ?? 0);
                // Queued takes the handle's Total, not the number of targets passed in.
                result.Queued = handle.Total;
                result.Job = handle;
            }
            else
            {
                // On refusal every target counts as refused.
                result.Refused = targets.Count;
                string said = controller.RecordMassActionJobRefusal(jobVerb,
                    targets?.Count ?? 0);
                result.RefusedReason = said ??
                    (GameText.Unsaid(controller.Jobs.LastReason)
                        ? controller.Jobs.LastReason
                        : controller.Jobs.LastProblem);
            }
            return result;
        }
        /// Soil care for the given cells, as a job.
        public static Result Fertilize(SiteController controller,
            IReadOnlyList<SiteData.Cell> cells)
        {
            return Job(controller, "fertilize", JobVerb.Fertilize,
                cells.Select(c => c.index).ToList(), new JobOptions());
        }
        /// Canopy razing for the given cells, as a job under the
        /// controller's raze filter.
        public static Result Raze(SiteController controller,
            IReadOnlyList<SiteData.Cell> cells, bool clear)
        {
            return Job(controller, "raze", JobVerb.Raze,
                cells.Select(c => c.index).ToList(),
                new JobOptions {RazeFilter = controller.RazeFilter,
                    Clear = clear});
        }
        /// Fences the given path of cells, as a job.
        public static Result Fence(SiteController controller,
            IReadOnlyList<string> path)
        {
            return Job(controller, "fence", JobVerb.Fence, path,
                new JobOptions());
        }
        /// Fences a set of corners leg by leg: each leg's route comes from
        /// SiteRules.FenceRoute, and a cell shared by two legs is fenced
        /// once. A leg that cannot be routed refuses the whole line with
        /// the reason given.
        public static Result FenceLegs(SiteController controller,
            IReadOnlyList<SiteData.Cell> corners)
        {
            List<string> cells = new List<string>();
            // Canopy ids already removed from the world, read from its "removedCanopyIds" array; a
            // missing world or array gives an empty set, which is handed to every leg's route.
            IEnumerable<string> removed = ((controller.World?["removedCanopyIds"]
                as JArray)?.Select(id => (string)id))
                ?? Enumerable.Empty<string>();
            HashSet<string> forest = new HashSet<string>(removed);
            // Legs run between neighbouring corners, so n corners give n-1 legs. With fewer than
            // two corners no leg runs and Fence gets an empty path.
            for (int i = 1; i < corners.Count; i++)
            {
                var (route, cross) = SiteRules.FenceRoute(
                    corners[i - 1], corners[i], controller.Site, controller.Locator,
                    WorldCells.Of(controller.World), forest);
                if (cross != null)
                    return new Result {Verb = "fence-line", Refused = 1,
                        RefusedReason = cross};
                // Only a cell equal to the last one added is skipped, which joins legs that meet
                // at a corner: routes A,B,C and C,D,E become A,B,C,D,E. A cell revisited later in
                // the path is kept.
                foreach (string index in route)
                    if (cells.Count == 0 || cells[cells.Count - 1] != index)
                        cells.Add(index);
            }
            return Fence(controller, cells);
        }
        /// Sends the given actions while fewer than SoftLimit are pending;
        /// the rest wait and Tick sends them on. Waiting actions count as
        /// queued. A new controller drops what an earlier one left waiting.
        public static Result Send(SiteController controller, string verb,
            IReadOnlyList<JObject> items)
        {
            // Any other controller, including the first call when owner is still null, clears what
            // was waiting.
            if (owner != controller)
            {
                waiting.Clear();
                owner = controller;
            }
            Result result = new Result { Verb = verb };
            foreach (var item in items)
            {
                // Once anything is waiting, later items wait too even if room has opened, so
                // nothing overtakes the queue; Pending is read again for each item.
                if (waiting.Count > 0 || Pending(controller) >= SoftLimit)
                {
                    waiting.Enqueue((verb, item));
                    result.Queued++;
                }
                else
                {
                    var (started, _, why) = controller.Submit(item, null, true);
                    if (started) result.Queued++;
                    else
                    {
                        result.Refused++;
                        // The ??= keeps the first refusal's reason and drops later ones.
                        result.RefusedReason ??= why;
                    }
                }
            }
            return result;
        }

        /// Sends waiting actions while the session has room; an action that
        /// does not start drops the rest and reports how many were left.
        public static void Tick(SiteController controller)
        {
            if (owner != controller || waiting.Count == 0) return;
            while (waiting.Count > 0 && Pending(controller) < SoftLimit)
            {
                var (verb, item) = waiting.Dequeue();
                var (started, _, why) = controller.Submit(item, null, true);
                if (!started)
                {
                    // Counts the failed action plus everything still queued: one failure with
                    // three behind it reports "4 waiting changes". The message uses the failed
                    // item's verb, with dashes shown as spaces.
                    int left = waiting.Count + 1;
                    waiting.Clear();
                    controller.ReportProblem(
                        $"{left} waiting {(left == 1 ? "change" : "changes")} of the last " +
                        $"{verb.Replace('-', ' ')} did not start. " +
                        $"{GameText.Problem(why)}");
                    return;
                }
            }
        }

        /// <summary>
        /// Drops waiting actions without any report; owner stays set.
        /// </summary>
        public static void Cancel() => waiting.Clear();

        /// <summary>
        /// With no session the count is zero, so Send submits every item directly.
        /// </summary>
        static int Pending(SiteController controller) =>
            controller.Session?.Pending.Count ?? 0;
    }
}
