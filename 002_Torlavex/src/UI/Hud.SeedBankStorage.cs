/*
 * Drives the seed bank's bench and storage sections. BenchTick watches processing jobs, plays each
 * finished job's count-up and collapse one at a time, and keeps the storage total in step with
 * that animation. RefreshStorage rebuilds the storage rows from the bank rows and the pouch; the
 * cached rows then collect withdrawal amounts that StorageItems turns into request items. Discards
 * go through AskDiscard, which remembers the don't-ask choice in PlayerPrefs. BuildStorage needs
 * sbScroll to exist already, because it hooks the scroll view's scroller, content and viewport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Play;
using Torlavex.Tutorials;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;
using SceneFade = Torlavex.Play.ScreenFade;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>Storage total as the bench now shows it: seeds from jobs still
        /// waiting or counting up are held back until their count-up lands.</summary>
        int ShownStorageCount() =>
            Math.Max(0, (int)SeedBench.StoredTotal(controller.SeedBank, BenchNow())
                        - sbEffectQueue.Sum(v => v.Stored)
                        - (sbEffect == null ? 0
                           : sbEffect.Stored - Mathf.RoundToInt(sbEffect.Stored * Mathf.Clamp01(
                                 (Time.unscaledTime - sbEffectStart - SbDingLead) / SeedBankCountUpSeconds(sbEffect.Stored)))));

        /// <summary>Overrides the shown storage total in tests.</summary>
        public int? SeedBankStorageCountForTest { get; set; }

        /// <summary>The bank's stored seeds of a species, at the server's time.</summary>
        public int SeedBankCountForTest(string species) => (int)SeedBench.Stored(controller.SeedBank, species, controller.ServerNowMs);

        /// <summary>
        /// Does nothing until the storage label exists. The test override wins over the computed
        /// total.
        /// </summary>
        void ShowStorageCount()
        {
            if (sbStorageCount == null) return;
            // A total of 1 reads "seed" and every other value, 0 included, reads "seeds".
            int total = SeedBankStorageCountForTest ?? ShownStorageCount();
            SbSet(sbStorageCount,
               "Storage – " + SbCount(total) + " total " + (total == 1 ? "seed" : "seeds"));
            TextFit.Refit(sbStorageCount);
        }
        /// <summary>
        /// Runs the bench's time-based work: job completion, progress bars, the pulse and count-up
        /// of finished jobs, and the storage total.
        /// </summary>
        void BenchTick()
        {
            if (sbBench == null) return;
            // Jobs finish by the clock, so a job that has come ready and has not
            // been ended yet triggers a refresh.
            var bank = controller.SeedBank;
            // A job counts as ended once its id is in sbJobsEnded, so each finished job triggers
            // only one refresh.
            if (bank?["processing"] is JArray jobs
                && jobs.OfType<JObject>().Any(job => JobDone(job, BenchNow()) && !sbJobsEnded.Contains(JobId(job))))
                RefreshSeedBank();
            UpdateBenchBars();
            // Away from the "prepare" station nothing is animated; pending completions are
            // finished at once, and this path returns before the storage total is redrawn.
            if (sbStation != "prepare")
                { if (sbEffect != null || sbEffectQueue.Count > 0) FinishCompletions(); return; }
            float now = Time.unscaledTime;
            // One job pulses at a time: first in, first out.
            if (sbEffect == null && sbEffectQueue.Count > 0)
            {
                // The job is taken off the queue only when its pulse starts, so ShownStorageCount
                // keeps holding back queued seeds until then.
                sbEffect = sbEffectQueue[0];
                sbEffectQueue.RemoveAt(0);
                sbEffectStart = now;
                // The first flip sound cannot come before the 0.35 s lead-in that the count-up
                // also waits for.
                sbNextShuffle = now + SbDingLead;
                // Consecutive pulses pitch upward; a break starts a new run.
                sbDingRun = sbRunContinues ? sbDingRun + 1 : 1;
                // sbRunContinues is read but not changed here, so whether a run continues is
                // decided elsewhere.
                SeedBankSounds.Ding(sbDingRun);
            }
            var v = sbEffect;
            if (v != null)
            {
                float countUp = SeedBankCountUpSeconds(v.Stored);
                float timeIn = now - sbEffectStart;
                // Computed on every tick so the flip check below sees each change in the displayed
                // total.
                int show = ShownStorageCount();
                // Flip sounds fire only when the displayed number has changed, and at most 24
                // times a second. For example, a count from 0 to 40 over one second makes about 24
                // flips, not 40.
                if (timeIn >= SbDingLead && show != sbFlipShown && now >= sbNextShuffle)
                {
                    sbNextShuffle = now + 1f / 24f;
                    // While sbFlipShown is negative, the first change is only recorded and plays
                    // no flip sound.
                    if (sbFlipShown >= 0) SeedBankSounds.Flip(sbFlips++);
                }
                sbFlipShown = show;
                // t becomes non-negative once the lead-in and the whole count-up have passed, and
                // that starts the 0.3 s collapse.
                float t = (timeIn - SbDingLead) - countUp;
                if (t >= 0f)
                {
                    // Height is measured once, on the first collapse tick, while the box still has
                    // its full layout. The negative value works as "not measured yet".
                    if (v.Height < 0f) v.Height = v.Box.layout.height + v.Box.resolvedStyle.marginBottom;
                    float u = Mathf.Clamp01(t / SbLeave);
                    // Smoothstep easing. At u = 0.5, eased = 0.25 × 2 = 0.5, so the box is at half
                    // height while its opacity (1 − 2u) has already reached 0.
                    float eased = u * u * (3f - 2f * u);
                    v.Box.style.opacity = 1f - Mathf.Clamp01(u * 2f);
                    v.Box.style.height = v.Height * (1f - eased);
                    // The bottom margin is cleared at once because it was folded into Height,
                    // which now shrinks on its own.
                    v.Box.style.marginBottom = 0f;
                    // The job box is removed only after the collapse has fully run, which also
                    // clears sbEffect for the next queued job.
                    if (u >= 1f) RemoveBenchJob(v);
                }
            }
            ShowStorageCount();
        }
        /// <summary>
        /// A single control that cancels a running bench and otherwise sends one process request
        /// for every filled row.
        /// </summary>
        void ProcessOrCancel()
        {
            // While seed controls are disabled, neither a cancel nor a process request is sent.
            if (!SeedControlsEnabled) return;
            if (sbBenchRunning)
            {
                SendSeed(new JObject { ["type"] = SbCancelType });
                return;
            }
            // Only visible rows that are not busy and have a positive amount count. They keep the
            // bench list's on-screen order, and each quantity is capped at the row's Max. Rows
            // capped to 0 are dropped, so if nothing is left no request is sent.
            var items = sbBenchRows.Values
                .Where(row => ShownWithAncestors(row.Row) && !row.Row.ClassListContains("sb-busy") && row.Amount.Field.value > 0)
                .OrderBy(row => sbBenchList.IndexOf(row.Row))
                .Select(row => new JObject { ["species"] = row.Species, ["quantity"] = Math.Min(row.Amount.Field.value, row.Amount.Max) })
                .Where(item => (int)item["quantity"] > 0).ToList();
            if (items.Count > 0)
                SendSeed(new JObject { ["type"] = "seed.process", ["items"] = new JArray(items) });
        }
        /// <summary>
        /// Discards every fresh seed of one species, after confirmation.
        /// </summary>
        void DiscardFresh(string species)
        {
            var bank = controller.SeedBank;
            if (!SeedControlsEnabled || bank == null) return;
            // The fresh count is read from the "alphabetical" view because only the row for this
            // species is needed, and any sort order would give the same row. A species with no row
            // counts as 0.
            int fresh = SbBankRows(controller.World, bank, "alphabetical")
                .FirstOrDefault(r => r.Species.id == species)?.Fresh ?? 0;
            if (fresh <= 0) return;
            // The quantity is fixed when the question is asked. If the fresh count changes while
            // the dialog is open, the confirmed request still carries the old number.
            var intent = new JObject
            {
                ["type"] = "seed.discard", ["source"] = "fresh", ["species"] = species,
                ["quantity"] = fresh
            };
            string name = Torlavex.Tutorials.TutorialNames.Display(bootstrap.Site, controller.World, species, controller.Catalog.Name(species));
            AskDiscard("Discarding " + SbCount(fresh) + " " + name + " "
                + (fresh == 1 ? "seed" : "seeds") + " – are you sure?",
                () => SendSeed(intent));
        }
        /// <summary>
        /// Shows a modal yes/cancel question and runs confirmed only after "Yes", or straight away
        /// if the player turned the question off.
        /// </summary>
        void AskDiscard(string question, Action confirmed)
        {
            // The key holds 1 only after a confirmed "Yes" with the box ticked. A missing key
            // reads as 0 and asks.
            if (PlayerPrefs.GetInt(SbNoAskKey, 0) == 1)
            {
                confirmed();
                return;
            }
            var box = Box(null, "sb-ask");
            box.name = "seed-bank-discard-question";
            if (sbStyles != null) box.styleSheets.Add(sbStyles);
            var dialog = new Dialog { Box = box, Backdrop = "backdrop-help", Parent = SbParent };
            Text(box, question, "sb-ask-title", "w6");
            var check = new Toggle { text = "Don't ask me again", value = false, name = "seed-bank-no-ask" };
            check.AddToClassList("sb-ask-check");
            box.Add(check);
            var choices = Box(box, "sb-ask-choices");
            var cancel = Btn(choices, RazeCancelLabel, () => CloseDialog(dialog), "sb-ask-button");
            cancel.name = "seed-bank-discard-cancel";
            var yes = Btn(choices, "Yes", () =>
            {
                // Ticking the box alone and then cancelling stores nothing, so the preference is
                // saved only on a confirmed discard.
                if (check.value) PlayerPrefs.SetInt(SbNoAskKey, 1);
                // The dialog closes before the action runs, so confirmed works without the modal
                // still open.
                CloseDialog(dialog);
                Feedback.Raise(Feedback.Kind.Destructive);
                confirmed();
            }, "sb-ask-button", "sb-ask-yes", "w6");
            yes.name = "seed-bank-discard-yes";
            // Cancel gets the initial focus, so a stray confirm key press does not discard seeds.
            dialog.Focus = cancel;
            UiFonts.Apply(box);
            OpenDialog(dialog, SurfaceScope.Site);
        }

        /// <summary>
        /// Test snapshot: visible bench species in bench-list order, each job as "species: words"
        /// in job-list order, and the process and storage label texts (null before they are built).
        /// </summary>
        public (IReadOnlyList<string> Species, IReadOnlyList<string> Jobs, string Label, string Storage) SeedBankBenchForTest =>
            (sbBenchRows.Values.Where(r => !r.Row.ClassListContains("hidden")).OrderBy(r => sbBenchList.IndexOf(r.Row))
                .Select(r => r.Species).ToList(),
             sbBenchJobs.Values.OrderBy(v => sbBenchJobList.IndexOf(v.Box))
                .Select(v => v.Species + ": " + v.Words.text).ToList(),
             sbProcessLabel?.text, sbStorageCount?.text);

        /// <summary>
        /// Removing the key makes AskDiscard read 0 again, so the next discard asks.
        /// </summary>
        public static void ResetSeedBankAskForTest() => PlayerPrefs.DeleteKey(SbNoAskKey);

        /// <summary>
        /// Builds the storage section, which starts hidden, with its rows container, empty message
        /// and the tools strip for sort, withdraw and pouch management.
        /// </summary>
        void BuildStorage(VisualElement parent)
        {
            sbStorage = Box(parent, "sb-section", "sb-storage", "hidden");
            sbStorageToolsPlace = Box(sbStorage, "sb-store-tools-place");
            sbStorageList = Box(sbStorage, "sb-store-rows");
            sbStorageEmpty = Text(sbStorage, "No seeds in storage. Process fresh seeds first.", "sb-store-empty", "hidden");
            sbStorageTools = Box(sbStorage, "sb-store-tools", "covers-below");
            // The dropdown shows each sort's label from SbSorts, with "Sort: " added in front. Any
            // change rebuilds the seed bank view.
            sbSort = new DropdownField {
                choices = SbSorts.Select(s => s.Item2).ToList(),
                formatSelectedValueCallback = label => "Sort: " + label,
            };
            sbSort.name = "seed-bank-sort";
            // Set without notify, so building the section does not trigger a refresh.
            sbSort.SetValueWithoutNotify(SbSorts[0].Item2);
            sbSort.AddToClassList("sb-select");
            sbSort.RegisterValueChangedCallback(_ => RefreshSeedBank());
            sbStorageTools.Add(sbSort);
            Box(sbStorageTools, "sb-store-tools-space");
            Btn(sbStorageTools, "See all accessions", OpenAccessionHistory, "sb-manage-button").name = "seed-bank-see-accessions";
            // The button gets empty text; its visible label is a separate text child, so the label
            // can carry its own classes.
            sbWithdrawSelected = Btn(sbStorageTools, "", WithdrawSelected, "sb-process-all",
                                     "sb-withdraw-selected");
            sbWithdrawSelected.name = "seed-bank-withdraw-selected";
            Text(sbWithdrawSelected, "Withdraw selected", "sb-process-label", "w7");
            sbManagePouch = Btn(sbStorageTools, "", () => OpenManagePouch(null),
                                "sb-manage-button");
            sbManagePouch.name = "seed-bank-manage-pouch";
            Text(sbManagePouch, "Manage pouch", "sb-manage-label");
            var shineWindow = Box(sbManagePouch, "sb-shine-clip");
            sbShine = Box(shineWindow, "sb-shine");
            sbShine.style.backgroundImage = new StyleBackground(ShineTexture());
            sbManageDelta = Text(sbManagePouch, "", "sb-delta", "sb-manage-delta", "w6", "tabular", "hidden");
            // Decorations let clicks through to the button.
            sbShine.pickingMode = sbManageDelta.pickingMode = shineWindow.pickingMode = PickingMode.Ignore;
            // The placeholder reserves the tools' height once layout has run.
            sbStorageTools.RegisterCallback<GeometryChangedEvent>(_ =>
                sbStorageToolsPlace.style.height = sbStorageTools.layout.height);
            // Re-place the tools whenever the storage, its scroll or the viewport changes.
            sbStorageToolsPlace.RegisterCallback<GeometryChangedEvent>(_ => StickStorageTools());
            sbScroll.verticalScroller.valueChanged += _ => StickStorageTools();
            sbScroll.contentContainer.RegisterCallback<GeometryChangedEvent>(_ => StickStorageTools());
            sbScroll.contentViewport.RegisterCallback<GeometryChangedEvent>(_ => StickStorageTools());
        }
        /// <summary>
        /// Returns the cached row for a species, or builds it once and caches it. Rows are never
        /// rebuilt, so per-row state such as Stored, Amount and PictureSet survives refreshes.
        /// </summary>
        SbStorageRow StorageRow(string species)
        {
            if (sbStorageRows.TryGetValue(species, out var row)) return row;
            string name = TutorialNames.Display(bootstrap.Site, controller.World, species, controller.Catalog.Name(species));
            row = new SbStorageRow { Species = species };
            // New rows are added at the end of the list; RefreshStorage moves them into sorted
            // order.
            row.Row = Box(sbStorageList, "sb-bench-row", "sb-store-row");
            row.Row.name = "sb-store-" + species;
            row.Pic = Btn(row.Row, "", () =>
            {
                Feedback.Raise(Feedback.Kind.Selection);
                OpenPlantInfo(species);
            }, "sb-pic");
            row.Pic.name = "sb-store-pic-" + species;
            row.Pic.tooltip = Tips.PlantInfo(name);
            row.Picture = Box(row.Pic, "sb-pic-art");
            row.Slot = Text(row.Pic, "", "sb-slot-number", "w6", "tabular", "hidden");
            var name1 = Box(row.Row, "sb-stack");
            string status = StatusOf(species);
            var tag = Box(name1, "sb-tag");
            tag.Add(new PlantStatusDot(status));
            Text(tag, PlantStatusColors.Word(status), "sb-tag-word");
            TextFit.Shrink(Text(row.Row, name, "sb-bench-name"), FrameRadius);
            var count = Box(row.Row, "sb-store-count");
            row.Delta = Text(count, "", "sb-delta", "sb-store-delta", "w6", "tabular", "hidden");
            row.Count = Text(count, "", "sb-store-number", "w6", "tabular");
            row.Word = Text(count, "stored", "sb-store-word");
            row.Word.name = "sb-store-word-" + species;
            var controls = Box(row.Row, "sb-stepper");
            // The step buttons are built with no click action; their stepping comes from the
            // HoldSteps handlers registered below.
            row.Minus = Btn(controls, "−10", null, "sb-step", "sb-store-step", "w6", "tabular");
            row.Minus.name = "sb-store-minus-" + species;
            row.Amount = Quantity(controls);
            row.Amount.Field.name = "sb-store-amount-" + species;
            // Typed amounts commit on Return, not on every keystroke.
            row.Amount.Field.isDelayed = true;
            row.Amount.Field.RegisterValueChangedCallback(evt => SetStorageAmount(row, evt.newValue));
            row.Plus = Btn(controls, "+10", null, "sb-step", "sb-store-step", "w6", "tabular");
            row.Plus.name = "sb-store-plus-" + species;
            row.Max = Btn(controls, "MAX", () => SetStorageAmount(row, row.Amount.Max), "sb-step", "sb-store-max", "w7");
            row.Max.name = "sb-store-max-" + species;
            // The amount drops by 10 per step, or by FollowedMessages once the press has lasted a
            // second. SetStorageAmount clamps the result at 0.
            HoldSteps(row.Minus, 1, faster => SetStorageAmount(row, row.Amount.Field.value - (faster ? FollowedMessages : 10)));
            HoldSteps(row.Plus, 1, faster => SetStorageAmount(row, row.Amount.Field.value + (faster ? FollowedMessages : 10)));
            // An icon bin, not a text button.
            row.Bin = Btn(row.Row, "", () => DiscardStored(row), "sb-bin");
            row.Bin.name = "sb-store-bin-" + species;
            row.Bin.tooltip = "Discard";
            row.Bin.Add(SbBinIcon());
            UiFonts.Apply(row.Row);
            sbStorageRows[species] = row;
            return row;
        }
        /// <summary>
        /// Syncs the storage rows with rows, which arrive already in the chosen sort order. It also
        /// adds the rising deltas, cap labels, default amounts and pouch slot numbers.
        /// </summary>
        void RefreshStorage(JObject bank, List<JObject> pouch, List<Hud.SbBankRow> rows, bool available)
        {
            // bag maps each species to its first pouch slot, since TryAdd keeps the earliest
            // index. emptied holds species whose pouch slot total is 0.
            var bag = new Dictionary<string, int>(); var emptied = new HashSet<string>();
            for (int i = 0; i < pouch.Count; i++)
                if ((string)pouch[i]["species"] is { } bagged)
                {
                    bag.TryAdd(bagged, i);
                    if (SbTotal(pouch[i]) == 0) emptied.Add(bagged);
                }
            int shown = 0; long? cap = SeedBench.SpeciesCap(bank, GameplayConfig.WorldValues(controller.World));
            foreach (var row in rows)
            {
                string species = row.Species.id;
                if (row.Stored <= 0)
                {
                    // The row is hidden rather than destroyed. Stored = -1 stops a rise from
                    // showing when it comes back, and clearing Edited restores the default amount.
                    if (sbStorageRows.TryGetValue(species, out var hidden)) { Show(hidden.Row, false); hidden.Stored = -1; hidden.Amount.Edited = false; }
                    continue;
                }
                var r = StorageRow(species);
                Show(r.Row, true);
                // Each visible row is moved to its position among the visible rows only when it is
                // out of place, so the list follows the order of rows without re-adding every
                // element.
                if (sbStorageList.IndexOf(r.Row) != shown) sbStorageList.Insert(shown, r.Row);
                shown++;
                // A rise shows only for an increase over a known count. For example, going from 12
                // to 20 shows 8, while a fresh row (Stored -1) shows none.
                if (r.Stored >= 0 && row.Stored > r.Stored) Rise(r.Delta, row.Stored - r.Stored);
                r.Stored = row.Stored;
                SbSet(r.Count, SbCount(row.Stored));
                // At the configured cap the row says so.
                bool atCap = cap is { } c && row.Stored >= c;
                // With a cap of 500 and 500 stored, the word reads "of 500 · full". Below the cap
                // it reads "of 500 stored", and with no cap just "stored".
                SbSet(r.Word, cap is { } limit ? "of " + SbLong(limit) + " " + (atCap ? "· full" : "stored") : "stored");
                r.Word.EnableInClassList("sb-full", atCap);
                r.Amount.Max = row.Stored;
                // A player-edited amount is kept but clamped to the new stock. Otherwise, species
                // whose pouch slot is empty are offered SbStorageDefault, capped at the stock
                // (stock 3 gives 3), and every other species starts at 0.
                int wanted = r.Amount.Edited ? Math.Min(r.Amount.Field.value, row.Stored) : Math.Min(row.Stored, emptied.Contains(species) ? SbStorageDefault : 0);
                if (r.Amount.Field.value != wanted) r.Amount.Field.SetValueWithoutNotify(wanted);
                // When unavailable the amounts are kept but cannot be edited.
                r.Amount.Field.SetEnabled(available);
                // Slot numbers are one-based and culture-invariant, so the first pouch slot shows
                // "1". Species not in the pouch show no number.
                string slot = bag.TryGetValue(species, out var at) ? (at + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
                SbSet(r.Slot, slot);
                Show(r.Slot, slot != "");
                if (!r.PictureSet) { r.PictureSet = true; r.Picture.style.backgroundImage = PouchPicture(species); }
                UpdateStorageButtons(r);
            }
            Show(sbStorageEmpty, shown == 0);
            // Sorting presents what is here; with nothing here there is nothing to
            // present, so the widget reads as inert.
            sbSort.SetEnabled(shown > 0); sbManagePouch.SetEnabled(available);
            UpdateWithdrawSelected();
        }
        /// <summary>
        /// Step and bin buttons are enabled only while controls are available and the amount leaves
        /// room to move: minus and bin need more than 0, while plus and MAX need less than Max.
        /// </summary>
        void UpdateStorageButtons(SbStorageRow row)
        {
            bool available = SeedControlsEnabled;
            int amount = row.Amount.Field.value;
            row.Minus.SetEnabled(available && amount > 0);
            row.Plus.SetEnabled(available && amount < row.Amount.Max);
            row.Max.SetEnabled(available && amount < row.Amount.Max);
            row.Bin.SetEnabled(available && amount > 0);
        }
        void UpdateWithdrawSelected()
        {
            // Uses the same selection as the withdraw request, so the button is enabled exactly
            // when withdrawing would send at least one item.
            sbWithdrawSelected.SetEnabled(SeedControlsEnabled && StorageItems().Count > 0);
        }
        /// <summary>
        /// Any change through here marks the amount as edited, so later refreshes keep it instead
        /// of resetting it to the default.
        /// </summary>
        void SetStorageAmount(SbStorageRow row, int value)
        {
            row.Amount.Edited = true;
            // The amount is clamped to 0..Max, and a negative Max counts as 0. With Max 25, 30
            // becomes 25 and -10 becomes 0.
            int clamped = Mathf.Clamp(value, 0, Math.Max(0, row.Amount.Max));
            if (row.Amount.Field.value != clamped) row.Amount.Field.SetValueWithoutNotify(clamped);
            UpdateStorageButtons(row);
            UpdateWithdrawSelected();
        }
        /// <summary>
        /// Adds press-and-hold stepping to a button. After 300 ms of a captured press, a step is
        /// scheduled. Each step passes true once the press has lasted at least one second. faster
        /// divides the 0.055 s delay between steps that applies once a step has run.
        /// </summary>
        static void HoldSteps(Button button, float faster, Action<bool> step)
        {
            Action repeat = null;
            float started = 0f;
            bool repeated = false;
            button.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Presses during a scene fade are ignored, and the pointer is not captured.
                if (SceneFade.Active)
                {
                    return;
                }
                int pointerId = evt.pointerId;
                // Capturing the pointer is what counts as "held". Each scheduled callback checks
                // that this button still owns the capture before it acts.
                button.CapturePointer(pointerId);
                started = Time.unscaledTime;
                repeated = false;
                button.schedule.Execute(() =>
                {
                    bool held = button.panel?.GetCapturingElement(pointerId) == button;
                    if (!held)
                    {
                        button.CancelSteppedPointer(pointerId);
                        return;
                    }
                    float now = Time.unscaledTime;
                    float delay = repeated ? 0.055f / faster : 0.3f - (now - started);
                    float due = repeated ? repeat != null ? now + delay : now + 0.3f - (now - started) : now + delay;
                    // The delay is in milliseconds and never negative, because due can fall before
                    // now.
                    button.schedule.Execute(() => repeat()).StartingIn((long)Mathf.Max(0f, (due - now) * 1000f));
                }).StartingIn(300);
                // repeat is assigned after the first timer is set, but that timer fires 300 ms
                // later, so repeat is set before it is used.
                Action self = null;
                repeat = self = () =>
                {
                    // A newer press owns repeat, so this chain ends and only one steps.
                    if (repeat != self || button.panel?.GetCapturingElement(pointerId) != button) return;
                    repeated = true;
                    Feedback.Raise(Feedback.Kind.SeedBankStep);
                    step(Time.unscaledTime - started >= 1f);
                    button.schedule.Execute(self).StartingIn((long)Mathf.Max(0f, 0.055f / faster * 1000f));
                };
            }, TrickleDown.TrickleDown);
            // All of these are registered in the trickle-down phase, so the button sees press,
            // release and cancel before its children do.
            button.RegisterCallback<PointerUpEvent>(evt => button.ReleaseStepped(evt.pointerId), TrickleDown.TrickleDown);
            button.RegisterCallback<PointerCancelEvent>(evt => button.CancelSteppedPointer(evt.pointerId), TrickleDown.TrickleDown);
            button.RegisterCallback<PointerLeaveEvent>(evt =>
            {
                // Leaving while captured cancels the hold. Leaving without capture only clears the
                // button's press guards.
                if (button.HasPointerCapture(evt.pointerId))
                {
                    button.CancelSteppedPointer(evt.pointerId);
                    return;
                }
                button.CancelSteppedPressGuards();
            });
            button.clicked += () =>
            {
                // The tap sound is skipped during a fade, in the same way that presses are.
                if (!SceneFade.Active) Feedback.Raise(Feedback.Kind.ButtonTap);
            };
        }
        /// <summary>
        /// Builds withdrawal items from visible storage rows with a positive amount (capped at
        /// Max), in on-screen order. UpdateWithdrawSelected uses it to enable the withdraw button.
        /// </summary>
        List<JObject> StorageItems()
        {
            return sbStorageRows.Values
                .Where(row => !row.Row.ClassListContains("hidden")
                    && Math.Min(row.Amount.Field.value, row.Amount.Max) > 0)
                .OrderBy(row => sbStorageList.IndexOf(row.Row))
                .Select(row => new JObject { ["species"] = row.Species, ["quantity"] = Math.Min(row.Amount.Field.value, row.Amount.Max) })
                .ToList();
        }
    }
}
