/*
 * Extends the site controller with fence line marking and removal, decor wall edit finishing, job
 * starting with refusal reporting, and short-lived notes on hexes. Fence marking is tied to the
 * selection: the mode holds only while SelectionVersion equals the version recorded when the lines
 * were set, and the marked lines are cached per selection version and world object. The Jobs
 * property builds ActionJobs once and wires its events back into hex notes, job summaries, outline
 * flashes and the log. StartJob goes through Jobs.Start, and a refused start is sorted into
 * expected or unexpected by IsExpectedQueueFull and IsUnexpectedJobRefusal. Jobs reach the session
 * through IJobHost.SubmitJob, which test delegates can answer in place of the server or rewrite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Torlavex.Presentation;
using Torlavex.Tutorials;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace Torlavex.Play
{
    public sealed partial class SiteController : MonoBehaviour, ISiteSource, IHexPicker, IJobHost, IJobSource, ISelectionSource
    {
        // The test seams for the decor wall tool: a tap, a stroke, and moving, inserting, and picking the traced wall.
        public void TapDecorWallForTest(Vector2 at) => AddDecorWallPoint(at);

        public void StrokeDecorWallForTest(List<Vector2> stroke) => DrawDecorWallStroke(stroke);

        public void PickDecorWallPointForTest(int index)
        {
            // When a placed wall is open for edit, the editing flag is raised first so the pick
            // acts on that edit.
            if (decorWallEdit.HasValue) decorWallEditing = true;
            PickDecorWallPoint(index);
        }

        public void DragDecorWallPointForTest(int index, Vector2 to)
        {
            if (decorWallEdit.HasValue) decorWallEditing = true;
            // BeginMove and EndMove bracket the single MovePoint. Afterwards the moved point is
            // selected with no stretch, which is -1.
            decorWall.BeginMove();
            decorWall.MovePoint(index, to);
            decorWall.EndMove();
            SelectDecorWall(index, -1);
        }

        public void InsertDecorWallPointForTest(int segment, Vector2 at)
        {
            if (decorWallEdit.HasValue) decorWallEditing = true;
            // InsertPoint gives the new point's index, or a negative value when no point was
            // placed. Only a placed point ends the move and becomes the selection.
            int placed = decorWall.InsertPoint(segment, at);
            if (placed >= 0) { decorWall.EndMove(); SelectDecorWall(placed, -1); }
        }

        public void PickDecorWallStretchForTest(int segment)
        {
            // A stretch is picked by segment with no point selected, the reverse of the point
            // seams above.
            if (decorWallEdit.HasValue) decorWallEditing = true;
            SelectDecorWall(-1, segment);
        }

        public Vector2? DecorWallScreenForTest(Vector2 at) => DecorWallScreen(at);

        // Each split half of the traced wall that makes an action is submitted on its own.
        private void SubmitDecorWallSplits()
        {
            // DecorWallActionOf gives null for a half that makes no action, and such a half is
            // skipped. The test counter therefore counts only halves that were submitted. Submit's
            // result is not checked here.
            foreach (IReadOnlyList<WallDraft.Point> half in decorWall.Splits)
            {
                (SiteData.Cell cell, JObject action)? made = DecorWallActionOf(half, DecorWallPalette);
                if (made == null) continue;
                DecorWallActionsForTest++;
                Submit(made.Value.action);
            }
        }

        // Finishes editing a placed wall: an unedited wall is reset, a refused one is reported, and an accepted move is
        // submitted ahead of its split halves, after which the moved wall is selected.
        private void DoneDecorWallEdit((string reference, long decorN) placed)
        {
            // A wall that was opened but never changed sends nothing. It is only reset.
            if (!decorWall.Edited)
            {
                ResetDecorWallEdit();
                return;
            }
            string refusal = DecorWallRefusal;
            if (refusal != null)
            {
                ReportProblem(refusal);
                return;
            }
            // The confirmed world is read once, so the move and its rule time come from the same
            // snapshot. A fresh ordinal dictionary is passed on each call.
            JObject confirmed = World;
            (DecorMoveStep step, string problem)? moved =
                DecorWallMove(placed, confirmed, FallenTrees.RuleTime(confirmed), new Dictionary<string, JObject>(StringComparer.Ordinal));
            // A failed move returns without a report. The edit state stays as it was, so the wall
            // remains open for edit.
            if (moved == null || moved.Value.problem != null) return;
            // The moved action and every split must fit under 200 pending actions together. With
            // 197 pending and 2 splits the total is 200, which is allowed. With 198 pending it is
            // 201, which is refused. No limit applies while there is no session.
            if (Session != null && Session.Pending.Count + 1 + decorWall.Splits.Count > 200)
            {
                ReportProblem("Too many actions are waiting. Try again in a moment.");
                return;
            }
            DecorWallActionsForTest++;
            // When the move itself is not accepted, the splits are not sent and the edit stays
            // open.
            if (!Submit(moved.Value.step.Place).Item1) return;
            SubmitDecorWallSplits();
            // The edit state is cleared only after both the move and the splits were submitted.
            // The new cell and number are then selected.
            decorWallEditing = false;
            decorWallEdit = null;
            decorWallEdited.Clear();
            decorWallPoint = -1;
            decorWallStretch = -1;
            HideDecorWall();
            SetDecorSelection(new[] { (moved.Value.step.ToCell, moved.Value.step.NewN) });
        }

        // Whether a refusal is reported as unexpected: no reason, an unsaid code that was not expected, no problem text,
        // an internal code, or a code GameText has no wording of its own for.
        internal static bool IsUnexpectedJobRefusal(string reason, string problem, bool expectedUnsaid = false)
        {
            // A blank reason is always unexpected, whatever the problem text says.
            if (string.IsNullOrWhiteSpace(reason)) return true;
            string code = reason.Trim();
            // Unsaid codes are decided by the caller's expectation alone, before the problem text
            // is checked.
            if (GameText.Unsaid(code)) return !expectedUnsaid;
            if (string.IsNullOrWhiteSpace(problem)) return true;
            if (InternalJobRefusalCodes.Contains(code)) return true;
            // A code whose Problem wording equals the wording for an empty code has no text of its
            // own, so it counts as unexpected. "too-many-entries" is exempt from this test.
            if (code != "too-many-entries" && string.Equals(GameText.Problem(code), GameText.Problem(""), StringComparison.Ordinal))
            {
                return true;
            }
            return false;
        }

        // Notes on hexes where work was refused or skipped, each kept for four seconds.
        // A plant that could not grow on that ground is not recorded.
        public IReadOnlyList<HexNote> HexNotes { get { hexNotes.RemoveAll(note => Time.unscaledTime - note.At > HexNoteSeconds); return hexNotes; } }

        public void NoteAt(double x, double z, JobHandle handle, string reason)
        {
            // A plant handle passes its species, with null turned into an empty string so it stays
            // non-null. Any other handle, or no handle at all, passes null.
            NoteAt(x, z, handle == null || handle.Verb != JobVerb.Plant ? null : handle.Species ?? string.Empty, reason);
        }

        public void NoteAt(double x, double z, string plantSpecies, string reason)
        {
            // Any non-null species returns here, so plant notes are never recorded. An empty
            // reason or a NothingToDo reason is not recorded either.
            if (plantSpecies != null || string.IsNullOrEmpty(reason) || JobSchedule.NothingToDo.Contains(reason)) return;
            SpeciesCatalog.Entry entry = plantSpecies == null ? null : Catalog.Get(plantSpecies);
            string name = entry == null ? null : TutorialNames.Display(Site, World, entry.id, entry.name);
            AddHexNote(x, z, GameText.ShortProblem(reason, name), reason);
        }

        private void AddHexNote(double x, double z, string text, string reason)
        {
            // A new note replaces any note within 0.01 on both axes, so each hex keeps one note.
            hexNotes.RemoveAll(note => Math.Abs(note.X - x) < 0.01 && Math.Abs(note.Z - z) < 0.01);
            // The reason code is kept beside the text.
            hexNotes.Add(new HexNote
            {
                X = x,
                Z = z,
                Text = text.TrimEnd('.'),
                Reason = reason,
                At = Time.unscaledTime,
            });
            // Notes are appended, so trimming from the front drops the oldest ones and keeps the
            // newest 40.
            if (hexNotes.Count > 40) hexNotes.RemoveRange(0, hexNotes.Count - 40);
            Changed?.Invoke();
        }

        /// <summary>Whether a fence line stands between the two hexes in the shown world.</summary>
        public bool HasFence(string a, string b) => SiteRules.FenceLines(World).Contains(SiteRules.SegmentKey(a, b));

        // The fence lines whose both end posts are selected, while fence line marking is on for the current selection.
        public IReadOnlyList<string> MarkedFenceLines
        {
            get
            {
                if (!FenceLinesMode) return Array.Empty<string>();
                // The key pairs the selection version with the World object's identity hash. A new
                // selection or a replaced world object therefore recomputes the list.
                string key = $"{SelectionVersion}|{RuntimeHelpers.GetHashCode(World)}";
                if (key == markedKey) return marked;
                markedKey = key;
                // Lines are "a|b" post id pairs, and a line is kept only when both ids are
                // selected. The ordinal sort gives a stable order.
                marked = SiteRules.FenceLines(World)
                    .Where(line => line.Split('|').All(selection.Contains))
                    .OrderBy(line => line, StringComparer.Ordinal)
                    .ToList();
                return marked;
            }
        }
        /// <summary>
        /// The flag alone is not enough: any selection change after SetFenceLines moves
        /// SelectionVersion on, which ends the mode without clearing the flag.
        /// </summary>
        public bool FenceLinesMode { get { return fenceLinesOn && fenceLinesVersion == SelectionVersion; } }

        // Whether there is anything to mark: a selected post with at least one fence line.
        public bool SelectionHasFenceLines
        {
            get
            {
                // Cheap checks come first, so a FenceWalk is built only when a post is selected.
                if (World == null || selection.Count == 0 || !selection.Any(IsPost)) return false;
                FenceWalk walk = new FenceWalk(SiteRules.FenceLines(World));
                return selection.Any(id => IsPost(id) && walk.Degree(id) > 0);
            }
        }

        public void MarkFenceLines()
        {
            FenceWalk walk = new FenceWalk(SiteRules.FenceLines(World));
            if (FenceLinesMode)
            {
                int before = MarkedFenceLines.Count;
                // Grow extends the marked lines with a limit of 20. An equal count afterwards
                // means nothing was added.
                HashSet<string> grown = walk.Grow(MarkedFenceLines, 20);
                // No new lines means there was nowhere to grow: say so.
                if (grown.Count == before)
                {
                    ShowInActionBox("Can't grow: junctions or fence ends");
                    Answered();
                    return;
                }
                // The posts of the grown lines join the posts already selected. SetFenceLines then
                // removes duplicates.
                SetFenceLines(FenceWalk.Posts(grown).Concat(selection.Where(IsPost)));
                Answered();
                return;
            }
            // Starts are ordinal sorted, so the walks run in the same order for the same
            // selection.
            List<string> starts = selection.Where(id => IsPost(id) && walk.Degree(id) > 0).OrderBy(id => id, StringComparer.Ordinal).ToList();
            if (starts.Count == 0)
            {
                ReportProblem(FieldHooks.TouchOnly ? "Select a fence post with lines first. Holding “Delete” then marks the fence lines from it, up to 20." : "Select a fence post with lines first. Shift + Del then marks the fence lines from it, up to 20.");
                return;
            }
            HashSet<string> all = new HashSet<string>(StringComparer.Ordinal);
            // Lines reached from more than one start are kept once by the ordinal set.
            foreach (string start in starts) all.UnionWith(walk.Walk(start, 20));
            SetFenceLines(FenceWalk.Posts(all));
            Answered();
        }

        private void SetFenceLines(IEnumerable<string> posts)
        {
            ClearFocus();
            // The version is recorded after ApplySelection, so the mode matches the selection that
            // call produced.
            ApplySelection(posts.Distinct(), SelectOp.Replace, false);
            fenceLinesOn = true;
            fenceLinesVersion = SelectionVersion;
            Changed?.Invoke();
        }

        private bool FenceLinesClick(SiteData.Cell cell)
        {
            // False hands the click back to the caller when marking is off or no cell was hit.
            if (!FenceLinesMode || cell == null) return false;
            // Clicking an unselected post adds it and the lines walked from it, up to 20. Any
            // other click toggles the cell and keeps the mode alive by recording the new version.
            if (!selection.Contains(cell.index) && IsPost(cell.index))
            {
                FenceWalk walk = new FenceWalk(SiteRules.FenceLines(World));
                SetFenceLines(selection.Concat(FenceWalk.Posts(walk.Walk(cell.index, 20))).Append(cell.index).ToList());
            }
            else
            {
                ApplySelection(new[] { cell.index }, SelectOp.Toggle, true);
                fenceLinesVersion = SelectionVersion;
            }
            Answered();
            return true;
        }

        public void EndFenceLines()
        {
            // Only the mode ends here. The selected posts stay selected.
            fenceLinesOn = false;
            Answered();
            Changed?.Invoke();
        }

        private void DeleteFenceLines()
        {
            // The marked lines are copied first, because turning the mode off below would make
            // MarkedFenceLines empty.
            List<string> marked = MarkedFenceLines.ToList();
            if (marked.Count == 0)
            {
                ReportProblem(FieldHooks.TouchOnly ? "No fence line is marked. Hold “Delete” to mark the lines of the selected posts." : "No fence line is marked. Shift + Del marks the lines of the selected posts.");
                return;
            }
            // The marked lines are sent nearest first: to the pointer, or else to the selection's centre, then by id.
            Vector2 origin = HoverPoint ?? SelectionCenter() ?? Vector2.zero;
            List<string> ordered = marked.OrderBy(line =>
            {
                List<SiteData.Cell> ends = line.Split('|').Select(id => Site.CellsByIndex[id]).ToList();
                // The key is the squared distance from the origin to the line's midpoint. For ends
                // at (0,0) and (2,0) with origin (1,3), dx is 0, dz is -3, and the key is 9.
                float dx = (ends[0].x + ends[1].x) / 2f - origin.x, dz = (ends[0].z + ends[1].z) / 2f - origin.y;
                return dx * dx + dz * dz;
            }).ThenBy(line => line, StringComparer.Ordinal).ToList();
            // The mode ends before any job starts, whether or not the jobs are accepted.
            fenceLinesOn = false;
            // The lines are sent in chunks of whole lines, each chunk's lines and end posts kept under the job item limit.
            int excluded = 0;
            for (int start = 0; start < ordered.Count;)
            {
                var chunk = new List<string>();
                var chunkPosts = new HashSet<string>(StringComparer.Ordinal);
                while (start < ordered.Count)
                {
                    string[] ends = ordered[start].Split('|');
                    int newPosts = chunkPosts.Count + ends.Count(end => !chunkPosts.Contains(end));
                    // The budget is the chunk's line count plus its distinct post count after this
                    // line is added. With 2998 lines and 2000 posts, a line bringing one new post
                    // gives 2999 + 2001 = 5000, which fits. The next such line gives 5002 and
                    // starts a new chunk. The first line of a chunk always goes in.
                    if (chunk.Count > 0 && chunk.Count + 1 + newPosts > 5000) break;
                    chunk.Add(ordered[start++]);
                    chunkPosts.UnionWith(ends);
                }
                // The targets are the end posts of the lines, flattened. A post shared by two
                // lines appears twice.
                JobHandle job = StartJob(JobVerb.Unfence, chunk.SelectMany(line => line.Split('|')).ToList());
                // Items holding '|' are fence lines in the started job. A chunk that fails to
                // start adds nothing, and the loop goes on with the next chunk.
                if (job != null) excluded += job.Items.Count(item => item.Contains('|'));
            }
            // A started job with fence lines in it clears the older result.
            if (excluded > 0) { LastResult = null; LastResultTime = Time.unscaledTime; }
            Changed?.Invoke();
        }

        public ActionJobs Jobs
        {
            get
            {
                // ActionJobs is built on first use and reused after that, so its handlers are
                // wired only once.
                if (jobs != null) return jobs;
                jobs = new ActionJobs(this) { StallOf = StallOf, ProblemText = ProblemText };
                jobs.Changed += () => Changed?.Invoke();
                // An ended job shows its summary, except a planting.
                jobs.JobEnded += handle => { if (handle.Verb != JobVerb.Plant) ShowJobSummary(JobSummary.Of(handle)); };
                // Dropped items get a note at their hex.
                jobs.ItemsDropped += (handle, dropped) =>
                {
                    foreach ((string cell, string reason) in dropped)
                    {
                        // A dropped entry whose cell is null or not on the site gets no note.
                        if (cell == null || !Site.CellsByIndex.TryGetValue(cell, out var xz)) continue;
                        NoteAt(xz.x, xz.z, handle, reason);
                    }
                };
                // The server's own count of a job's items, logged for the play log.
                jobs.Answered += (handle, sent, dropped) => Debug.Log(dropped.Count == 0
                    ? $"Jobs: the authority started {ActionJobs.VerbName(handle.Verb)} job {handle.Id} with all {sent} items sent."
                    : $"Jobs: the authority started {ActionJobs.VerbName(handle.Verb)} job {handle.Id} of {sent} items sent; " +
                      $"it left out {dropped.Count} targets: {string.Join(", ", dropped.Take(32).Select(d => d.Target + " (" + d.Reason + ")"))}{(dropped.Count > 32 ? ", …" : "")}.");
                jobs.ItemsSkipped += (handle, skipped) =>
                {
                    Debug.Log($"Jobs: {ActionJobs.VerbName(handle.Verb)} job {handle.Id} skipped {skipped.Count} item(s): " +
                              string.Join(", ", skipped.Take(16).Select(entry => entry.ToString(Newtonsoft.Json.Formatting.None))) + (skipped.Count > 16 ? ", …" : "") + ".");
                    // Every skip is logged, but notes go only to jobs started here that are not
                    // plantings.
                    if (!handle.StartedHere || handle.Verb == JobVerb.Plant) return;
                    foreach (JObject entry in skipped)
                    {
                        // An entry needs an integer item that ItemPoint can place. Otherwise it is
                        // passed over.
                        if ((int?)entry["item"] is not int item || jobs.ItemPoint(handle, item) is not { } point) continue;
                        NoteAt(point.Item1, point.Item2, handle, (string)entry["reason"]);
                    }
                };
                jobs.WalkSkipped += (handle, hex) =>
                {
                    // An unknown hex flashes nothing.
                    if (Site.CellsByIndex.TryGetValue(hex, out var cell)) OutlineFlash?.Invoke(new[] { cell });
                };
                return jobs;
            }
        }

        public event Action<IReadOnlyList<SiteData.Cell>> OutlineFlash;

        (string, string) IJobHost.SubmitJob(JObject intent)
        {
            // A test override that answers null falls through to the real submit.
            if (SubmitJobOverrideForTest != null)
            {
                var answered = SubmitJobOverrideForTest(intent);
                if (answered != null) return answered.Value;
            }
            // Without a session nothing is queued, and the loading text is returned as the
            // rejection.
            if (Session == null) return (null, "The project is still loading. Try again in a moment.");
            var (action, reject) = Session.Submit(intent);
            string id = action;
            KeepPlace(id);
            DebugMessage(id != null ? $"Queued {(string)intent["type"]}: {id}. Awaiting server confirmation." : $"Rejected {(string)intent["type"]}: {reject}");
            // A test filter may rewrite the pending copy of the action; an answer of null or the same object leaves it as it was.
            if (id != null && SendFilterForTest != null)
            {
                JObject sent = Session.Pending.LastOrDefault(a => (string)a["id"] == id);
                if (sent != null)
                {
                    JObject answeredAt = SendFilterForTest(sent);
                    // The comparison is by reference. Properties of the answer are deep cloned
                    // onto the pending action, and properties it lacks are kept.
                    if (answeredAt != null && answeredAt != sent)
                        foreach (JProperty property in answeredAt.Properties().ToList()) sent[property.Name] = property.Value.DeepClone();
                }
            }
            // Only an accepted action is noted as queued.
            if (id != null) NoteQueued(intent);
            return (id, reject);
        }

        public string LastJobSummary { get; private set; }
        public int JobSummarySequence { get; private set; }
        public bool LastResultIsSummary { get; private set; }

        private void ShowJobSummary(string summary)
        {
            if (string.IsNullOrEmpty(summary)) return;
            LastJobSummary = summary;
            // The sequence rises on every summary, so the same text shown twice still counts as a
            // new one.
            JobSummarySequence++;
            LastResult = summary;
            LastResultTime = Time.unscaledTime;
            LastResultIsSummary = true;
            DebugMessage("Job summary: " + summary);
            Changed?.Invoke();
        }

        // A job's display name, from its verb.
        public static string JobLabel(JobVerb verb)
        {
            // The default arm covers Fence and any verb not listed.
            return verb switch
            {
                JobVerb.Plant => "Planting",
                JobVerb.Raze => "Razing",
                JobVerb.Fertilize => "Fertilizing",
                JobVerb.Collect => "Collecting",
                JobVerb.Delete => "Removing posts",
                JobVerb.Unfence => "Removing fence",
                JobVerb.Mend => "Mending",
                JobVerb.Weed => "Weeding",
                JobVerb.PickSeed => "Picking seed",
                JobVerb.Guard => "Putting on a tree guard",
                JobVerb.Unguard => "Lifting a tree guard",
                JobVerb.Mulch => "Mulching",
                _ => "Building fence",
            };
        }

        // Starts a job and announces it, or reports why it did not start.
        public JobHandle StartJob(JobVerb verb, IReadOnlyList<string> targets, JobOptions options = null, bool quiet = false)
        {
            _ = ServerNowMs;
            // The speed is set before Start, so the new job uses it.
            Jobs.NewJobSpeed = ActionSpeed.Speed(DeveloperToolsEnabled);
            JobHandle handle = Jobs.Start(verb, targets, options);
            if (handle == null)
            {
                // Null targets are reported as zero hexes.
                ReportJobStartRefusal(verb, targets?.Count ?? 0, quiet);
                return null;
            }
            // A fresh announce replaces the older result.
            LastResult = null;
            LastResultIsSummary = false;
            LastResultTime = Time.unscaledTime;
            NotifyJobStarted(verb, targets?.Count ?? 0);
            if (verb == JobVerb.Mend) ToolUsed?.Invoke("mend");
            RefreshJobPredictions();
            return handle;
        }

        private void ReportJobStartRefusal(JobVerb verb, int targetCount, bool quiet)
        {
            string name = ActionJobs.VerbName(verb);
            string reason = string.IsNullOrWhiteSpace(Jobs.LastReason) ? null : Jobs.LastReason.Trim();
            string code = reason ?? "no reason";
            string problem = string.IsNullOrWhiteSpace(Jobs.LastProblem) ? null : Jobs.LastProblem;
            // The walk diagnostic is added for unexpected refusals and for "queue-full". A quiet
            // call or an expected unsaid refusal is only logged, with nothing shown to the player.
            bool expectedUnsaid = IsExpectedQueueFull(verb, targetCount, reason);
            bool unexpected = IsUnexpectedJobRefusal(reason, problem, expectedUnsaid);
            string message = unexpected || reason == "queue-full"
                ? $"SiteController: the game did not send the {name} job on {targetCount} hex(es): {code}. {WalkJobDiagnostic()}"
                : $"SiteController: the game did not send the {name} job on {targetCount} hex(es): {code}.";
            if (quiet || expectedUnsaid) { Debug.Log(message); return; }
            // The player sees the server's problem text when there is one, otherwise the generic
            // line. For Mend that is "Mending didn't start. Try again."
            string text = problem ?? JobLabel(verb) + " didn't start. Try again.";
            if (unexpected)
            {
                string headline = JobLabel(verb) + " did not start (" + code + ").";
                // The detail key combines the verb name and the reason. Each new pair is logged
                // once as a first of its kind.
                EscalateJobRefusal(StartRefusalNoticeKey, "job-refusal:start:" + name + ":" + (reason ?? "no-reason"), headline, message);
            }
            else Debug.Log(message);
            ReportProblem(text);
        }

        // Records a refused mass action's job and returns the text to show, or null when the refusal was expected.
        internal string RecordMassActionJobRefusal(JobVerb verb, int targetCount)
        {
            string name = ActionJobs.VerbName(verb);
            string reason = string.IsNullOrWhiteSpace(Jobs.LastReason) ? null : Jobs.LastReason.Trim();
            string code = reason ?? "no reason";
            string problem = string.IsNullOrWhiteSpace(Jobs.LastProblem) ? null : Jobs.LastProblem;
            bool expectedUnsaid = IsExpectedQueueFull(verb, targetCount, reason);
            bool unexpected = IsUnexpectedJobRefusal(reason, problem, expectedUnsaid);
            string message = unexpected || reason == "queue-full"
                ? $"SiteController: the game did not send the {name} job on {targetCount} hex(es): {code}. {WalkJobDiagnostic()}"
                : $"SiteController: the game did not send the {name} job on {targetCount} hex(es): {code}.";
            if (!unexpected) { Debug.Log(message); return null; }
            string headline = JobLabel(verb) + " did not start (" + code + ").";
            EscalateJobRefusal(StartRefusalNoticeKey, "job-refusal:start:" + name + ":" + (reason ?? "no-reason"), headline, message);
            return problem ?? JobLabel(verb) + " didn't start. Try again.";
        }

        private string WalkJobDiagnostic()
        {
            long now = ServerNowMs;
            // For each live walk it lists the release state, the entry count, the cursor, the
            // milliseconds until the next step and the op count.
            IEnumerable<string> walks = Jobs.LiveWalks().Select(h =>
            {
                WalkState state = h.WalkNow;
                return state == null
                    ? h.Id + " no state"
                    : $"{h.Id} released {state.Released} entries {state.Entries.Count} at entry {state.Cursor} of {state.List.Count} next in {state.NextAt - now} ms ops {h.Walk?.Ops.Count ?? 0}";
            });
            string diagnostic = $"Walk jobs: {string.Join("; ", walks)}; other running jobs {Jobs.Running.Count(h => !h.IsWalk)}; ";
            // A missing simulatedAt falls back to now, which gives 0.
            return diagnostic + $"the confirmed world's simulatedAt minus now: {((long?)ConfirmedWorld?["simulatedAt"] ?? now) - now} ms (above 0: ahead of the clock).";
        }

        // An unexpected refusal opens a failure notice; a new kind of refusal under a notice that was already logged is
        // also logged as an error.
        private void EscalateJobRefusal(string noticeKey, string detailKey, string inspectionDetail, string diagnostic)
        {
            // WasLogged is read before Report, so the first report of a category does not count as
            // repeated.
            bool repeatedCategory = FailureNotice.WasLogged(noticeKey);
            openJobRefusalNotices.Add(noticeKey);
            bool firstOfKind = loggedJobRefusalDetails.Add(detailKey);
            FailureNotice.Report(noticeKey, inspectionDetail, diagnostic);
            if (repeatedCategory && firstOfKind) Debug.LogError("FailureNotice [" + noticeKey + "]: " + inspectionDetail + " (" + diagnostic + ")");
        }

        private bool IsExpectedQueueFull(JobVerb verb, int targetCount, string reason)
        {
            // An unsaid refusal is expected when a queued job asks past the queue limit or other queued work is running.
            if (reason == null || !GameText.Unsaid(reason)) return false;
            long? limit = JobSchedule.QueueLimit(World);
            // Fence, Mend and queue-free verbs never count as expected. Neither does any verb when
            // the world sets no queue limit.
            if (limit == null || JobSchedule.QueueFree(verb) || verb == JobVerb.Fence || verb == JobVerb.Mend) return false;
            // With a limit of 50, a job on 60 hexes is expected. A job on 10 hexes is expected
            // only while other queued work runs.
            return targetCount > limit.Value || HasActiveQueueWork();
        }

        private bool HasActiveQueueWork()
        {
            // Any live walk counts. Running jobs count only when they are queued work and not
            // walks.
            if (Jobs.LiveWalks().Count > 0) return true;
            foreach (JobHandle handle in Jobs.Running)
            {
                if (handle.IsWalk || JobSchedule.QueueFree(handle.Verb) || handle.Verb == JobVerb.Fence || handle.Verb == JobVerb.Mend) continue;
                return true;
            }
            return false;
        }

        public Torlavex.World.CellLocator Locator => locator;
        /// <summary>
        /// Both clocks are floored to whole milliseconds.
        /// </summary>
        public long ServerNowMs => (long)Math.Floor(bootstrap.ServerNow);
        public long ActionNowMs => (long)Math.Floor(bootstrap.ActionNow);
        internal static SiteController ForJobsTest(GameObject on, ISiteHost host, SpeciesCatalog catalog, MessageLog messages)
        {
            // The component is added and its fields are set directly. A locator is made only when
            // the host has a site.
            SiteController controller = on.AddComponent<SiteController>();
            controller.bootstrap = host;
            controller.Catalog = catalog;
            controller.Messages = messages;
            if (host?.Site != null) controller.locator = new CellLocator(host.Site);
            return controller;
        }
    }
}
