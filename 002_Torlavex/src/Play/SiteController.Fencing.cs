/*
 * The fence verb's choices and the plan helpers the verbs share: which fence verb a press means
 * (around the selection once the skill opens it, else a line), the broken lines among the
 * selected posts that Fence mends first, the post a line starts from, starting a line or taking
 * posts down, sending a plan's intents, the tutorial's locks over a plan and the words for what a
 * plan skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    public sealed partial class SiteController
    {
        /// <summary>Whether Fence may go all the way around the selection: God mode, or the skill learned.</summary>
        public bool FenceAroundOpen => World != null && (GameplayConfig.God(World) || GameplayConfig.Learned(World, FenceEntry.SkillNode));

        /// <summary>What a fence press means now: around the selection when that is open, nothing holds it back and hexes are selected; else a line.</summary>
        public Verb FenceVerbFor(bool keepOn) => FenceEntry.TapVerb(keepOn, selection.Count, FenceLine || PathActive, FenceAroundOpen);

        /// <summary>The concrete verb the generic Fence button stands for.</summary>
        public Verb FenceVerb => FenceVerbFor(false);

        /// <summary>Whether a verb press takes up a brush (a verb brush is already in hand, or nothing is selected) rather than acting on the selection.</summary>
        public bool BrushVerbIsTool => ActiveBrush.HasValue || selection.Count == 0 && SelectedAnimal == null;

        /// <summary>
        /// The broken lines Fence would mend first, as flat (post, peer) pairs: every line a selected
        /// post shares with another post that is broken, not old and not already being mended. Null
        /// when there are none.
        /// </summary>
        public List<string> FenceMendTargets()
        {
            if (World == null || selection.Count == 0) return null;
            var pairs = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string post in selection.Where(IsPost).OrderBy(id => id, StringComparer.Ordinal))
            {
                var lines = MendTargetsAt(World, post, IsPost, jobs?.Handles ?? Enumerable.Empty<JobHandle>(), ServerNowMs);
                if (lines == null) continue;
                for (int i = 0; i + 1 < lines.Count; i += 2)
                    if (seen.Add(SiteRules.SegmentKey(lines[i], lines[i + 1]))) { pairs.Add(lines[i]); pairs.Add(lines[i + 1]); }
            }
            return pairs.Count > 0 ? pairs : null;
        }

        /// <summary>How many broken lines among the selected posts Fence would mend.</summary>
        public int FenceMendCount => (FenceMendTargets()?.Count ?? 0) / 2;

        /// <summary>The plan of Fence when it mends: the lines and the hexes at their ends.</summary>
        VerbPlan MendPlan(int lines)
        {
            var plan = new VerbPlan { Verb = Verb.Fence, IntentCount = lines };
            var ends = FenceMendTargets() ?? new List<string>();
            foreach (string id in ends.Distinct())
                if (Site.CellsByIndex.TryGetValue(id, out var cell)) plan.Targets.Add(cell);
            plan.Text = "Mend: " + Plural(lines, "broken fence line", "broken fence lines") + ".";
            return plan;
        }

        /// <summary>The post a fence line starts from: the one selected hex, when it holds a post.</summary>
        SiteData.Cell PathStartPost() =>
            selection.Count == 1 && SelectedCell != null && IsPost(SelectedCell.index) ? SelectedCell : null;

        /// <summary>Starts a fence line from the selected post or hex, or from nothing when neither can start one.</summary>
        void StartFencing()
        {
            var plan = PlanVerb(Verb.FenceLine, -1, dryRun: true);
            if (plan.Problem != null) { ReportProblem(plan.Problem); return; }
            StartPath(PathStartPost() ?? plan.Targets.FirstOrDefault());
        }

        /// <summary>Takes down the selected fence posts and their lines, as one Delete job nearest the pointer first.</summary>
        void DeleteFences()
        {
            var plan = PlanVerb(Verb.Delete, -1, dryRun: true);
            if (plan.Problem != null) { ReportProblem(plan.Problem); return; }
            Vector2 from = HoverPoint ?? SelectionCenter() ?? Vector2.zero;
            if (StartJob(JobVerb.Delete, ActionJobs.OrderByDistance(plan.Targets, from.x, from.y).Select(c => c.index).ToList()) != null) Answered();
        }

        /// <summary>Sends a plan's intents; the first refusal is reported and the rest still go.</summary>
        void Execute(VerbPlan plan)
        {
            string refused = null;
            int sent = 0;
            foreach (JObject intent in plan.Intents)
            {
                var (ok, _, reason) = Submit(intent);
                if (ok) sent++;
                else refused ??= reason;
            }
            if (refused != null) ReportProblem(GameText.Problem(refused));
            else if (sent > 0) Answered();
            Changed?.Invoke();
        }

        /// <summary>What the shared fence accountant makes of the pending fence and mend items now.</summary>
        FenceWoodWalk FenceWoodNow() => FenceWood(World, jobs?.Handles ?? Enumerable.Empty<JobHandle>(), ServerNowMs);

        /// <summary>
        /// Why the line between two cells cannot be built now, or null: unknown ends, the
        /// neighbour's pasture, the tutorial's lock, or a line that stands already (in @standing,
        /// else the world's). @at and @removed are for the route a caller checks beside it.
        /// </summary>
        string FenceBuildRefusal(JObject world, string from, string to, long at, ICollection<string> standing, ICollection<string> removed)
        {
            if (!Site.CellsByIndex.TryGetValue(from, out var a) || !Site.CellsByIndex.TryGetValue(to, out var b)) return "outside-play-area";
            if (a.pasture != null || b.pasture != null) return "neighbor-pasture";
            if (TutorialLocks(a, "fence") || TutorialLocks(b, "fence")) return "area-locked";
            return (standing ?? SiteRules.FenceLines(world)).Contains(SiteRules.SegmentKey(from, to)) ? "fence-exists" : null;
        }

        /// <summary>Why a hex may not take a new post, or null for a post already there.</summary>
        string FenceSkip(string id)
        {
            if (IsPost(id)) return null;
            if (!Site.CellsByIndex.TryGetValue(id, out var cell)) return "outside-play-area";
            var removed = (World?["removedCanopyIds"] as JArray)?.Select(c => (string)c).ToHashSet();
            return SiteRules.PostPlacementProblem(cell, WorldCells.Hex(World, id), removed);
        }

        /// <summary>Whether the hex lies in an area the tutorial has not opened yet.</summary>
        bool TutorialCloses(SiteData.Cell cell) =>
            cell != null && cell.pasture == null && Tutorial is { } tutorial && tutorial.Locked(cell.index, null);

        /// <summary>
        /// The order a painted or boxed selection grows in: by ring around the @first hex (in hex
        /// spacings), then by angle around it, then by id.
        /// </summary>
        (int, double, string) SpiralKey(SiteData.Cell first, string id)
        {
            if (!Site.CellsByIndex.TryGetValue(id, out var cell)) return (int.MaxValue, 0d, id);
            double spacing = first.neighbors?.Select(n => Site.CellsByIndex.TryGetValue(n, out var c) ? (double?)Vector2.Distance(new Vector2(c.x, c.z), new Vector2(first.x, first.z)) : null)
                .FirstOrDefault(d => d > 0) ?? 1d;
            double dx = cell.x - first.x, dz = cell.z - first.z;
            int ring = (int)Math.Round(Math.Sqrt(dx * dx + dz * dz) / spacing);
            double angle = Math.Atan2(dz, dx);
            if (angle < 0) angle += 2 * Math.PI;
            return (ring, angle, id);
        }

        /// <summary>Whether the tutorial keeps this verb off the hex (the neighbour's pasture is never the tutorial's).</summary>
        bool TutorialLocks(SiteData.Cell cell, string verb) =>
            cell != null && cell.pasture == null && Tutorial is { } tutorial && tutorial.Locked(cell.index, verb);

        static int LockedCount(VerbPlan plan) => plan.Blocked.Values.Count(reason => reason == "area-locked");

        /// <summary>The plan's problem when the tutorial's locks are all that stopped it, else null.</summary>
        static string LockedProblem(VerbPlan plan) =>
            plan.Blocked.Count > 0 && LockedCount(plan) == plan.Blocked.Count ? GameText.Problem("area-locked") : null;

        /// <summary>A note on the hexes the tutorial keeps closed, or "" when none are.</summary>
        static string LockedText(VerbPlan plan) =>
            LockedCount(plan) is int locked && locked > 0 ? " " + Plural(locked, "hex is", "hexes are") + " not open yet." : "";

        /// <summary>A note on the hexes the plan skips for other reasons than the tutorial, or "" when none.</summary>
        static string SkipText(VerbPlan plan) =>
            plan.Blocked.Count - LockedCount(plan) is int skipped && skipped > 0 ? " " + Plural(skipped, "hex", "hexes") + " skipped." : "";

        /// <summary>The short words a stroke's summary counts a refusal under.</summary>
        static string SkipLabel(string reason) => reason switch
        {
            "area-locked" => "not open yet",
            "no-seeds" => "without seeds",
            "neighbor-pasture" => "in the neighbor's pasture",
            "outside-play-area" => "outside the site",
            null => "refused",
            _ => reason.Replace('-', ' '),
        };
    }
}
