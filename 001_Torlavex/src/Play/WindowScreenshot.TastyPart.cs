/*
 * Drives one timed part of the headless run: it frames the camera over the given cells and then,
 * frame by frame, selects each cell, issues the verb and waits for that item to complete before
 * moving on. While it runs it records sound tones, "+N XP" floats, toasts, the Skills page and
 * world-clock lead, and saves JPEG frames and a still. At the end it writes sound.wav, frames.csv
 * and items.csv, adds a report to the summary and raises faults for every check that fails.
 * Subscriptions to controller.Jobs.ItemCompleted are added before the loop and removed after it,
 * and every exit from the loop reaches that removal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.UI;
using Torlavex.World;

namespace Torlavex.Play;

public sealed partial class WindowScreenshot : MonoBehaviour
{
    sealed partial class TastyRun
    {
        internal IEnumerator PlayPart(string name, Verb verb, JobVerb jobVerb, List<SiteData.Cell> cells, bool personTap)
        {
            string dir = Path.Combine(output, name);
            Directory.CreateDirectory(dir);
            string kind = Hud.XpKind(jobVerb);
            long xpEach = Xp(jobVerb);
            // Too few cells is only a fault, and the part still runs on what it has; an empty list
            // must stop here, because Average and Max below throw on an empty sequence.
            if (cells.Count < count)
            {
                Fail($"{name}: {cells.Count} hexes to act on, {count} wanted");
                if (cells.Count == 0)
                    yield break;
            }
            // The camera aims at the centroid of the cells, and reach is the farthest cell's
            // distance from it. A reach of 3 adds 4.8 to PadClearance, and the sum is clamped to
            // 14 to 24.
            Vector2 middle = new Vector2(cells.Average(c => c.x), cells.Average(c => c.z));
            float reach = cells.Max(c => Vector2.Distance(new Vector2(c.x, c.z), middle));
            float distance = Mathf.Clamp(PadClearance + reach * 1.6f, 14f, 24f);
            string headingArgument = Argument("-windowTastyHeading");
            float heading;
            if (headingArgument == null)
            {
                Vector2 toFocus = focus - middle;
                // When the focus point is more than 6 units from the centroid, the heading is the
                // Atan2 of the offset, taken as x over z, so the camera faces along the line
                // between them. Otherwise it keeps landingYaw.
                heading = toFocus.magnitude > 6f ? Mathf.Atan2(focus.x - middle.x, focus.y - middle.y) : landingYaw;
            }
            else
                heading = ParseFloat(headingArgument, landingYaw);
            camera.Frame(SiteFrame.ToUnity(middle.x, bootstrap.GroundY(middle.x, middle.y), middle.y), distance, 0.62f, heading);
            yield return new WaitForSecondsRealtime(2.5f);

            // Baselines are taken before any action; -1 stands for having no progression state, so
            // the later tally checks compare against that value.
            long tallyBefore = ProgressionState.Current?.Tally(kind) ?? -1L;
            long xpBefore = ProgressionState.Current?.Xp ?? -1L;
            bool landTalliesShown = hud.LandTalliesShownForTest;
            int tonesBefore = Tones.JobTones;
            // The time budget is 1.2 s before the first selection, plus 6 s per cell, plus a 3 s
            // tail: 5 cells give 34.2 s, and the hard stop comes at 44.2 s. The recorder buffer is
            // sized for budget + 2 s of samples at no fewer than two channels. When recorder is
            // null, the null-conditional call skips evaluating its argument entirely.
            float budget = 1.2f + cells.Count * 6f + 3f;
            recorder?.Begin(Mathf.CeilToInt(rate * Mathf.Max(2, recorder.Channels) * (budget + 2f)));
            var frames = new List<string> { "frame,seconds" };
            float start = Time.realtimeSinceStartup;
            // Each nullable time is a timer, with null meaning off. A lifted comparison such as
            // now >= null is false, so a timer that is off never fires.
            float? nextSelect = 1.2f;
            float? nextRun = null;
            float? nextConfirm = null;
            float? stillAt = null;
            float? allEndedAt = null;
            float? tapPersonAt = null;
            float? waitTallyFrom = null;
            // Starts at long.MinValue so the first sample always wins Math.Max; it stays at that
            // value if no simulatedAt was ever read.
            long aheadMs = long.MinValue;
            int aheadFrames = 0;

            void OnPlantItem(JobHandle job, int index) =>
                Log($"{name}: item {index} of job {job} ended at {Time.realtimeSinceStartup - start:0.00} s");

            if (verb == Verb.Plant)
                controller.Jobs.ItemCompleted += OnPlantItem;
            int completions = 0;

            // Counts every completed item from any job, and the loop pairs the n-th completion
            // with the n-th cell purely by order.
            void OnItem(JobHandle job, int index) => completions++;

            controller.Jobs.ItemCompleted += OnItem;
            var heard = new List<(float, JObject)>();
            var sentAt = new List<float>();
            var endedAt = new List<float>();
            var items = new List<JObject>();
            int[] xpShown = new int[cells.Count];
            string[] xpText = new string[cells.Count];
            int tones = tonesBefore;
            string personToast = null;
            string toastBeforeTap = null;
            bool tapped = false;
            float tappedAt = 0f;
            int personFeedback = 0;
            List<string> skillsTallies = null;
            string toastText = null;
            float toastSince = 0f;
            bool toastChecked = false;
            int underInterface = 0;
            int afterPlacement = 0;
            VisualElement lastLate = null;
            int shots = 0;
            float nextShotAt = 0f;

            // One pass per frame: a selection, then tapGap later the verb, then (for Raze) a
            // confirm 0.35 s later, then the completion, and 0.25 s after it the next selection.
            while (true)
            {
                float now = Time.realtimeSinceStartup - start;
                // sentAt.Count is the index of the next cell to act on, so the guard stops
                // selection once every cell has been sent.
                if (now >= nextSelect && sentAt.Count < cells.Count)
                {
                    SiteData.Cell cell = cells[sentAt.Count];
                    int selectionBefore = controller.SelectionVersion;
                    string jobBefore = controller.PlantClickTarget()?.Id;
                    if (!controller.ApplySelection(new[] { cell.index }, SiteController.SelectOp.Replace, true))
                        Fail($"{name}: hex {sentAt.Count + 1} {cell.index} could not be selected");
                    if (verb == Verb.Plant)
                        Log($"{name}: hex {sentAt.Count + 1} selected at {now:0.00} s (selection {selectionBefore} to {controller.SelectionVersion}; the last click's job before: {jobBefore ?? "none"})");
                    nextRun = now + tapGap;
                    nextSelect = null;
                }
                if (now >= nextRun)
                {
                    // nextRun is set only by a selection, so this is the same cell that was just
                    // selected.
                    SiteData.Cell cell = cells[sentAt.Count];
                    int slot = verb == Verb.Plant ? FirstSeedSlot() : -1;
                    string fedJob = verb == Verb.Plant ? controller.PlantClickTarget()?.Id : null;
                    int softNos = controller.SoftNoCount;
                    controller.RunVerb(verb, slot, false, false);
                    // Raze asks a question first; a second Raze run 0.35 s later answers it.
                    if (verb == Verb.Raze)
                        nextConfirm = now + 0.35f;
                    Log($"{name}: hex {sentAt.Count + 1} {cell.index} at {now:0.00} s{(slot >= 0 ? $", pouch slot {slot + 1}" : "")}"
                        + (verb == Verb.Plant
                            ? ", " + (fedJob != null ? "fed job " + fedJob : "a new job") + (controller.SoftNoCount > softNos ? ", a soft no" : "") + "; " + WalkJobs()
                            : ""));
                    sentAt.Add(now);
                    nextRun = null;
                }
                if (now >= nextConfirm)
                {
                    if (controller.PendingRaze == null)
                        Log($"{name}: no raze question to confirm at {now:0.00} s ({controller.LastResult})");
                    // Runs even when no question is pending; the note above only records that
                    // case.
                    controller.RunVerb(Verb.Raze, -1, false, false);
                    nextConfirm = null;
                }
                // JobTones is a running count. Each rise adds one heard entry with the HUD's last
                // job sound, so several tones within one frame become a single entry.
                if (Tones.JobTones > tones)
                {
                    tones = Tones.JobTones;
                    var sound = hud.LastJobSound;
                    heard.Add((now, new JObject
                    {
                        ["verb"] = sound?.Item1.ToString(),
                        ["clip"] = Tones.LastJobClip,
                        ["volume"] = Math.Round(sound?.Item2 ?? 0f, 3),
                        ["distance"] = Math.Round(sound?.Item3 ?? 0f, 1),
                    }));
                }
                // At most one completion is booked per frame. If two arrive together, the second
                // is booked on the next frame with that frame's time.
                if (completions > endedAt.Count)
                {
                    endedAt.Add(now);
                    int item = endedAt.Count - 1;
                    // Item k is paired by index with cells[k], sentAt[k] and heard[k]. A missing
                    // sound leaves soundAt at -1 and the null/0 placeholders in place, and the
                    // checks after the loop catch that.
                    var record = new JObject
                    {
                        ["hex"] = item < cells.Count ? cells[item].index : null,
                        ["sentAt"] = item < sentAt.Count ? Math.Round(sentAt[item], 3) : -1d,
                        ["soundAt"] = item < heard.Count ? Math.Round(heard[item].Item1, 3) : -1d,
                        ["endAt"] = Math.Round(now, 3),
                        ["verb"] = null,
                        ["clip"] = null,
                        ["volume"] = 0,
                        ["distance"] = 0,
                    };
                    if (item < heard.Count)
                        record.Merge(heard[item].Item2);
                    items.Add(record);
                    // The still is taken half a second after the third completion.
                    if (endedAt.Count == 3)
                        stillAt = now + 0.5f;
                    // After the last completion a person tap first waits for the authority's tally
                    // to catch up.
                    if (personTap && endedAt.Count == cells.Count)
                        waitTallyFrom = now;
                    if (endedAt.Count < cells.Count)
                        nextSelect = now + 0.25f;
                    else
                        allEndedAt = now;
                }
                // For 0.4 s after the latest completion, any new "+N XP" float is credited to that
                // item, keeping the highest float count seen and the newest text.
                if (endedAt.Count > 0 && endedAt.Count <= cells.Count && now - endedAt[endedAt.Count - 1] <= 0.4f)
                {
                    int item = endedAt.Count - 1;
                    var floats = hud.XpFloatsShown;
                    if (floats.Count > xpShown[item])
                    {
                        xpShown[item] = floats.Count;
                        xpText[item] = floats[floats.Count - 1].Item1;
                    }
                }
                // The tap fires 0.15 s after the tally has risen by the number of cells, or after
                // 3 s, whichever comes first.
                if (waitTallyFrom.HasValue
                    && ((ProgressionState.Current?.Tally(kind) ?? -1L) >= tallyBefore + cells.Count || now > waitTallyFrom.Value + 3f))
                {
                    waitTallyFrom = null;
                    tapPersonAt = now + 0.15f;
                }
                if (now >= tapPersonAt)
                {
                    tapPersonAt = null;
                    // The toast visible before the tap is remembered, so only a different toast
                    // within 1 s after it counts as the person's toast.
                    toastBeforeTap = hud.Toast != null && hud.Toast.Visible ? hud.Toast.Text : null;
                    int feedbackBefore = Feedback.Count;
                    // Invokes the capture state named "skills". If none exists, FirstOrDefault
                    // yields a default tuple whose null Item2 skips the call. The change in
                    // Feedback.Count measures any feedback that followed.
                    hud.PhoneCaptureStates(null).FirstOrDefault(s => s.Item1 == "skills").Item2?.Invoke();
                    personFeedback = Feedback.Count - feedbackBefore;
                    tapped = true;
                    tappedAt = now;
                    // This replaces any still that was still pending, so the still shows the
                    // moment after the tap.
                    stillAt = now + 0.35f;
                }
                if (tapped && now <= tappedAt + 1f && hud.Toast != null && hud.Toast.Visible && hud.Toast.Text != toastBeforeTap)
                    personToast = hud.Toast.Text;
                // While the Skills page is open, the latest tallies it shows overwrite the earlier
                // snapshot.
                if (personTap && hud.SkillsOpen)
                {
                    var shownTallies = hud.SkillsTalliesForTest;
                    if (shownTallies != null)
                        skillsTallies = shownTallies.ToList();
                }
                // A toast is checked for fit once per distinct text, after that text has stayed
                // unchanged for 0.3 s.
                ActionToast toast = hud.Toast;
                if (toast != null && toast.Visible)
                {
                    if (toast.Text != toastText)
                    {
                        toastText = toast.Text;
                        toastSince = now;
                        toastChecked = false;
                    }
                    else if (!toastChecked && now - toastSince >= 0.3f)
                    {
                        toastChecked = true;
                        var (broken, how) = ToastFit(toast);
                        Log($"{name}: toast \"{toastText}\" at {now:0.00} s: {how}");
                        if (broken)
                            Fail(name + ": the toast \"" + toastText + "\" broke its words (" + how + ")");
                    }
                }
                if (verb == Verb.Plant)
                {
                    // For planting, each frame compares the confirmed world's simulatedAt with the
                    // server clock; a positive gap means the world ran ahead, and that frame is
                    // counted.
                    long? simulatedAt = (long?)controller.ConfirmedWorld?["simulatedAt"];
                    if (simulatedAt.HasValue)
                    {
                        long ahead = simulatedAt.Value - controller.ServerNowMs;
                        aheadMs = Math.Max(aheadMs, ahead);
                        if (ahead > 0L)
                            aheadFrames++;
                    }
                }
                // A sent item with no completion after 10 s ends the part early.
                if (sentAt.Count > endedAt.Count && now - sentAt[sentAt.Count - 1] > 10f)
                {
                    Fail($"{name}: no item ended within 10 s of hex {sentAt.Count} ({controller.LastResult})");
                    if (verb == Verb.Plant)
                        Log(name + ": at the fault: " + WalkJobs());
                    break;
                }
                // The normal exit comes 2.5 s after the last completion, once no tally wait, tap
                // or still is pending. While allEndedAt is null the sum is null and the comparison
                // is false.
                if (now > allEndedAt + 2.5f && !waitTallyFrom.HasValue && !tapPersonAt.HasValue && !stillAt.HasValue)
                    break;
                if (now > budget + 10f)
                {
                    Fail($"{name}: the part ran past {budget + 10f:0} s");
                    break;
                }
                bool still = now >= stillAt;
                // A capture happens for a due still or a due recording frame. At fps 30 the timer
                // advances by about 0.033 s each capture, and with fps 0 it moves out of reach.
                if (still || fps > 0f && now >= nextShotAt)
                {
                    nextShotAt += fps > 0f ? 1f / fps : 1e9f;
                    // Waiting for the end of the frame lets CanvasShot read a fully rendered
                    // frame.
                    yield return new WaitForEndOfFrame();

                    VisualElement late = null;
                    // Each float is probed 1 px inside its top edge at the left, the centre and
                    // the right, and the first interface element found is taken as covering it.
                    foreach (var (text, _, box) in hud.XpFloatsShown)
                    {
                        VisualElement over = hud.InterfaceElementAtPanel(new Vector2(box.xMin + 1f, box.yMin + 1f))
                            ?? hud.InterfaceElementAtPanel(new Vector2(box.center.x, box.yMin + 1f))
                            ?? hud.InterfaceElementAtPanel(new Vector2(box.xMax - 1f, box.yMin + 1f));
                        if (over == null)
                            continue;
                        OverlayStack.Entry entry = StackEntryOf(hud, over);
                        // A covering stack entry that has no placed width yet was shown after the
                        // stack's placement. It is excused for one captured frame only; lastLate
                        // makes the same element count as covering on the next captured frame.
                        if (entry != null && entry.Placed.width <= 0f && entry.Element != lastLate)
                        {
                            late = entry.Element;
                            if (afterPlacement++ < 3)
                                Log($"{name}: \"{text}\" under {entry.Name}, shown after the stack's placement, at {now:0.00} s (frame {Time.frameCount}), "
                                    + $"box {box.xMin:0},{box.yMin:0} {box.width:0}x{box.height:0}; not counted once");
                            continue;
                        }
                        // Every covering case is counted, while only the first three get a note.
                        if (underInterface++ < 3)
                            Log($"{name}: \"{text}\" under the interface at {now:0.00} s (frame {Time.frameCount}), box {box.xMin:0},{box.yMin:0} {box.width:0}x{box.height:0}, "
                                + $"under {ElementPath(over)} at {over.worldBound.xMin:0},{over.worldBound.yMin:0} {over.worldBound.width:0}x{over.worldBound.height:0}; "
                                + "stack " + hud.StackForTest?.Describe());
                    }
                    lastLate = late;
                    Texture2D shot = CanvasShot();
                    if (fps > 0f)
                    {
                        // Frames are numbered JPEGs at quality 92, and frames.csv maps each number
                        // to its seconds since start.
                        File.WriteAllBytes(Path.Combine(dir, $"{shots:0000}.jpg"), shot.EncodeToJPG(92));
                        frames.Add(FormattableString.Invariant($"{shots},{now:0.000}"));
                        shots++;
                    }
                    if (still)
                    {
                        File.WriteAllBytes(Path.Combine(dir, "still.png"), shot.EncodeToPNG());
                        string line = $"{name}: still at {now:0.00} s, \"+N XP\" shown: {string.Join("; ", hud.XpFloatsShown.Select(f => $"{f.Item1} at {f.Item2.x:0},{f.Item2.y:0}"))}";
                        Log(line + (hud.Toast != null && hud.Toast.Visible ? ", toast \"" + hud.Toast.Text + "\"" : ""));
                        stillAt = null;
                    }
                    // The texture is destroyed once both encodings are written.
                    UnityEngine.Object.Destroy(shot);
                }
                else
                    yield return null;
            }

            if (verb == Verb.Plant)
            {
                controller.Jobs.ItemCompleted -= OnPlantItem;
                Log($"{name}: the confirmed world ran ahead of the client's clock by up to {aheadMs} ms, in {aheadFrames} frames; {WalkJobs()}");
            }
            // The handlers are removed here so that later parts do not keep counting into this
            // part's closures.
            controller.Jobs.ItemCompleted -= OnItem;
            float[] recorded = recorder?.End();
            // Without a recorder the channel count falls back to 2 for the loudness pass.
            int channels = recorder?.Channels ?? 2;
            if (recorded != null && recorded.Length > 0)
                WriteWave(Path.Combine(dir, "sound.wav"), recorded, channels, rate);
            File.WriteAllLines(Path.Combine(dir, "frames.csv"), frames);
            // The XP findings collected during the loop are attached to the matching item records
            // before the CSV is written.
            for (int k = 0; k < items.Count && k < cells.Count; k++)
            {
                items[k]["xpShown"] = xpShown[k];
                items[k]["xpText"] = xpText[k];
            }
            // Invariant formatting keeps decimal points in the CSV regardless of culture; a
            // missing sound shows as -1.000.
            File.WriteAllLines(Path.Combine(dir, "items.csv"),
                new[] { "item,hex,sentAt,soundAt,endAt,verb,clip,volume,distance,xpShown,xpText" }
                    .Concat(items.Select((it, k) => FormattableString.Invariant(
                        $"{k + 1},{it["hex"]},{(double)it["sentAt"]:0.000},{(double)it["soundAt"]:0.000},{(double)it["endAt"]:0.000},{it["verb"]},{it["clip"]},{(double)it["volume"]:0.000},{(double)it["distance"]:0.0},{it["xpShown"]},{it["xpText"]}"))));

            // Waits up to 8 s for the authority tally to reach the baseline plus the number of
            // completed items, then one more frame before reading it.
            float deadline = Time.realtimeSinceStartup + 8f;
            while ((ProgressionState.Current?.Tally(kind) ?? -1L) < tallyBefore + endedAt.Count && Time.realtimeSinceStartup < deadline)
                yield return null;
            yield return null;

            long tallyAfter = ProgressionState.Current?.Tally(kind) ?? -1L;
            // Loudness is measured from the first press, or from 1.2 s when nothing was sent,
            // against the times at which the sounds were heard.
            JObject loudness = TastyLoudness(recorded, channels, rate, sentAt.Count > 0 ? sentAt[0] : 1.2f, heard.Select(h => h.Item1).ToList());
            var report = new JObject
            {
                ["hexes"] = cells.Count,
                ["sent"] = sentAt.Count,
                ["ended"] = endedAt.Count,
                ["xpEach"] = xpEach,
                ["items"] = new JArray(items),
                ["tally"] = kind,
                ["tallyBefore"] = tallyBefore,
                ["tallyAfter"] = tallyAfter,
                ["xpBefore"] = xpBefore,
                ["xpAfter"] = ProgressionState.Current?.Xp ?? -1L,
                ["landTalliesShown"] = landTalliesShown,
                ["landTallies"] = Caption(hud.LandTalliesForTest),
                ["shots"] = shots,
                ["sound"] = loudness,
                ["seconds"] = Math.Round(Time.realtimeSinceStartup - start, 2),
            };
            if (personTap)
            {
                report["personToast"] = personToast;
                report["personFeedback"] = personFeedback;
            }
            summary[name] = report;
            Log(name + ": " + report.ToString(Formatting.None));
            if (heard.Count != cells.Count)
                Fail($"{name}: {heard.Count} of {cells.Count} items played their sound");
            if (endedAt.Count != cells.Count)
                Fail($"{name}: {endedAt.Count} of {cells.Count} items ended");
            for (int i = 0; i < items.Count && i < cells.Count; i++)
            {
                JObject it = items[i];
                // A press at 3.400 s with a sound at 3.650 s gives a lag of 0.25 s, which passes.
                // A missing sound (-1) fails through the first test, because its lag is negative.
                double lag = (double)it["soundAt"] - (double)it["sentAt"];
                if ((double)it["soundAt"] < 0d || lag > 0.6)
                    Fail($"{name}: item {i + 1} sounded {lag:0.00} s after its press, and its bar ended {((double)it["endAt"] - (double)it["sentAt"]):0.00} s after it: the sound belongs at the command");
                if ((string)it["verb"] != jobVerb.ToString())
                    Fail($"{name}: item {i + 1} played the sound of {it["verb"] ?? "no job"}, {jobVerb} wanted");
                string stem = Tones.JobClipStem(jobVerb);
                if (stem != null)
                {
                    JToken clip = it["clip"];
                    // The clip must start with the stem followed by a dash; a missing or
                    // non-string clip fails the check.
                    if (clip == null || clip.Type != JTokenType.String || !((string)it["clip"]).StartsWith(stem + "-"))
                        Fail($"{name}: item {i + 1} asked for the clip {((string)it["clip"] ?? "none")}, one of {stem}-1 to {stem}-3 wanted");
                }
                // With xpEach of 5, the item needs at least one float whose last text is exactly
                // "+5 XP".
                if (xpEach > 0L && (xpShown[i] < 1 || xpText[i] != $"+{xpEach} XP"))
                    Fail($"{name}: item {i + 1} showed {xpShown[i]} \"+N XP\" ({xpText[i] ?? "none"}), \"+{xpEach} XP\" wanted");
                if ((double)it["volume"] < 0.5)
                    Log($"{name}: item {i + 1} played at volume {it["volume"]} ({it["distance"]} m)");
            }
            if (xpEach <= 0L)
                Fail(name + ": this world's profile gives " + kind + " no XP, so no \"+N XP\" shows");
            if (tallyAfter < tallyBefore + endedAt.Count)
                Fail($"{name}: the authority's {kind} tally went from {tallyBefore} to {tallyAfter}, {endedAt.Count} more wanted");
            // On touch runs the Land Stewardship panel check is skipped; otherwise the panel must
            // have been shown with a line that contains this kind.
            if (!touch && !(landTalliesShown && hud.LandTalliesForTest?.Any(t => t.Contains(kind)) == true))
                Fail($"{name}: the Land Stewardship panel did not show the tallies (shown {landTalliesShown})");
            // Each expected line is the tally formatted with group separators in the current
            // culture, so 1234 becomes "1,234" followed by the kind's label.
            List<string> skillsWanted = Hud.TallyKinds
                .Select(k => $"{(ProgressionState.Current?.Tally(k.Item1) ?? 0L):#,##0} {k.Item2}")
                .ToList();
            if (skillsTallies != null)
                Log(name + ": Person opened the Skills page: " + string.Join(", ", skillsTallies));
            // A person tap may open the Skills page or stay silent; raising a toast, or raising
            // feedback without opening anything, is a fault.
            if (personTap && personToast != null)
                Fail(name + ": the pill's Person showed the toast \"" + personToast + "\"; it says nothing in a tutorial world (r939)");
            if (personTap && skillsTallies == null && personFeedback > 0)
                Fail($"{name}: the pill's Person raised its feedback {personFeedback} times and opened nothing; below level 2 in a tutorial world it makes no sound (r939)");
            if (personTap && skillsTallies != null && !skillsTallies.SequenceEqual(skillsWanted))
                Fail(name + ": the Skills page showed the tallies " + string.Join(", ", skillsTallies) + ", not " + string.Join(", ", skillsWanted));
            if (personTap && skillsTallies == null)
                Log(name + ": Person opened nothing, as below level 2 in a tutorial world (r939)");
            if (underInterface > 0)
                Fail($"{name}: \"+N XP\" stood under the interface in {underInterface} captured frames");
            // Remembers which cells this part acted on.
            lastCells = cells;
        }
    }
}
