/*
 * Drives the planting pouch end to end with simulated input in a single coroutine. It waits for
 * the world snapshot, seeds one tree slot through dev actions, and then runs its phases in a fixed
 * order: five quick plantings, a pair in which one is refused, repeated clicks on an occupied hex,
 * a stroke, and the switch between ten and five slots. Each phase relies on the state the one
 * before it leaves behind; the seven hexes chosen at the start are planted in turn, and the first
 * of them later serves as the occupied hex. A nested sampler shares local counters with the main
 * body and reads the card label every frame until the stroke phase ends. Every early exit and the
 * normal end go through Finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.World;
using Torlavex.Presentation;
using Torlavex.UI;
using Cell = Torlavex.World.SiteData.Cell;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        // The pouch through the interface: five quick plantings from a pouch slot,
        // two plantings of which the authority refuses one, a click on a hex that
        // already holds a seedling, a drawn stroke, and the dev panel's switch
        // between ten pouch slots and five. Seeds come from the dev seed panel.
        private IEnumerator PouchTest()
        {
            mouse = InputSystem.AddDevice<Mouse>();
            keyboard = InputSystem.AddDevice<Keyboard>();
            // batchmode is one desktop pixel per point, whatever the monitor behind it
            if (Application.isBatchMode)
                bootstrap.Interface.Panel.scale = Screen.width / BatchDesktopPoints;
            Debug.Log($"SelfTest: pouch test, screen {Screen.width}×{Screen.height}, simulated latency {AuthorityClient.SimulatedLatencyMs} ms per request.");
            // The deadline is measured in real time, so it holds whatever the game's time scale
            // is; LevelColourPlantElevation serves as the number of seconds allowed.
            float geologyDeadline = Time.realtimeSinceStartup + LevelColourPlantElevation;
            while (bootstrap.View?.World == null && Time.realtimeSinceStartup < geologyDeadline) yield return null;
            Check(bootstrap.View?.World != null, "world snapshot received");
            // Nothing below can run without a world, so the test ends here, with the failed check
            // already recorded.
            if (bootstrap.View?.World == null) { Finish(); yield break; }
            // Freezing the animals keeps the goat positions read below valid while the chosen
            // hexes are being planted.
            yield return SetAnimalsFrozen(true, "pouch");
            yield return Frames(30);

            SiteController controller = bootstrap.Controller;
            // Every later label read and RunVerb call uses this slot's Index, so all counts refer
            // to the same card.
            PouchSlotView slot = ViewModelNow().Pouch.FirstOrDefault(p => p.Species != null && controller.Catalog.Get(p.Species) is { } kind && (kind.form == "tree" || kind.form == "palm"));
            // An open hex: plantable, not cut out, and holding no plant yet.
            bool PlantableEmpty(Cell c) => c.plantable && !c.excluded && SiteRules.Residents(Torlavex.Net.WorldCells.Hex(controller.World, c.index)).Count == 0;
            Check(slot != null, "a tree species in the pouch");
            if (slot == null) { Finish(); yield break; }
            // seeds from the dev seed panel, because then the test watches the same count the panel shows
            controller.DevAction(new JObject{["type"] = "debug.seed", ["species"] = slot.Species, ["amount"] = 20});
            // At least ten seeds covers the seven plantings that follow, since refused clicks on
            // the occupied hex take none.
            yield return WaitFor(() => { PouchSlotView p = ViewModelNow().Pouch.FirstOrDefault(x => x.Species == slot.Species); return p?.Seeds >= 10; }, 10f);

            // an empty plantable hex closest to the middle of the site, and its six neighbours
            HashSet<string> goats = new HashSet<string>(bootstrap.View.Goats.Select(g => (string)g.Item3?["currentIndex"]));
            // The landmark is the cell nearest the site origin by squared distance; for example, a
            // cell at (1, 2) scores 5 and beats one at (3, 0), which scores 9.
            Cell landmark = bootstrap.Site.cells.Where(c => PlantableEmpty(c) && !goats.Contains(c.index))
                .OrderBy(c => c.x * c.x + c.z * c.z).FirstOrDefault();
            List<Cell> targets = landmark == null ? new List<Cell>()
                : landmark.neighbors.Select(id => (bootstrap.Site.CellsByIndex.TryGetValue(id, out var near) ? near : null)).Prepend(landmark).ToList();
            // Seven means the landmark plus six neighbours, and a landmark on the site's edge has
            // fewer.
            Check(targets.Count == 7, $"seven empty plantable hexes next to each other ({(landmark == null ? "none on this site" : landmark.index)})");
            if (targets.Count < 7) { Finish(); yield break; }
            // Framing two units above the ground at the landmark keeps all seven hexes on screen
            // for ScreenOf.
            bootstrap.CameraController.Frame(SiteFrame.ToUnity(landmark.x, bootstrap.GroundY(landmark.x, landmark.z) + 2f, landmark.z),
                bootstrap.CameraController.Distance, bootstrap.CameraController.Pitch, bootstrap.CameraController.Yaw);

            yield return Frames(5);
            // Deselecting first means RunVerb turns the slot on as a brush from an empty
            // selection.
            controller.Deselect();
            controller.RunVerb(Verb.Plant, slot.Index, false, false);
            yield return Frames(10);
            Check(controller.ActiveBrush == Verb.Plant, $"the pouch slot is on as a tool (brush {controller.ActiveBrush})");

            // The sampler reads and writes these locals directly, and sampling stays true until
            // the stroke phase is over.
            bool sampling = true;
            int frames = 0, disconnectedFrames = 0, rises = 0, jumps = 0, lastShown = -1;
            List<string> notes = new List<string>(), labels = new List<string>();
            // watches the card's label every frame while the plantings run
            IEnumerator SampleCard()
            {
                while (sampling)
                {
                    frames++;
                    if (!controller.Session.Connected) disconnectedFrames++;
                    string label = PouchLabel(slot.Index);
                    if (labels.Count == 0 || labels[labels.Count - 1] != label) labels.Add(label);
                    // Labels that are not numbers are only recorded in labels; they skip the rise
                    // and jump tracking, and lastShown keeps the last number seen.
                    if (int.TryParse(label, out int shown))
                    {
                        // The first numeric sample only sets lastShown. After that, a move from 18
                        // to 19 counts as a rise, and a drop from 18 to 16 counts as a jump,
                        // because each planting should take exactly one seed.
                        if (lastShown >= 0 && shown > lastShown)
                        {
                            rises++;
                            // Up to eight notes are kept, and the click failures below add to the
                            // same list.
                            if (notes.Count < 8) notes.Add($"card rose {lastShown} → {shown}");
                        }
                        else if (lastShown >= 0 && lastShown - shown > 1) jumps++;
                        lastShown = shown;
                    }
                    yield return null;
                }
            }
            StartCoroutine(SampleCard());
            // The baseline is read from the confirmed world, not from the card, so it is the count
            // the authority holds.
            int before = SiteRules.SeedCount(controller.ConfirmedWorld?["seedBank"] as JObject, slot.Species, controller.ServerNowMs, SiteRules.FreshHalfLife(controller.ConfirmedWorld));

            yield return SaveDock("pouch-0-before");
            int clicked = 0;
            for (int i = 0; i < 5; i++)
            {
                // A snapshot of plant job ids taken before each click lets HasNewJob find only the
                // job that click created.
                HashSet<string> confirmed = VerbJobIds(JobVerb.Plant);
                yield return ClickAt(ScreenOf(targets[i]));
                // Checking at the end of the same frame requires the job to start without waiting
                // for the authority.
                yield return new WaitForEndOfFrame();
                if (HasNewJob(JobVerb.Plant, confirmed)) clicked++; else if (notes.Count < 8) notes.Add($"click {i + 1}: no planting job (card {PouchLabel(slot.Index)})");
                if (i == 0) yield return SaveDock("pouch-1-first-click");
                if (i == 4) yield return SaveDock("pouch-2-fifth-click");
            }
            int stillPending = controller.Session.Pending.Count;
            Check(clicked == 5, $"each of five quick plantings starts its job in the frame of its click ({clicked} of 5; {stillPending} still waited for the authority after the last click)");
            // Only commands of type site.action are waited for; commands of other types may still
            // be pending.
            yield return WaitFor(() => !controller.Session.Pending.Any(o => (string)o["type"] == "site.action"), 15f);

            int after = SiteRules.SeedCount(controller.ConfirmedWorld?["seedBank"] as JObject, slot.Species, controller.ServerNowMs, SiteRules.FreshHalfLife(controller.ConfirmedWorld));
            // Five confirmed plantings must take exactly five seeds, for example 20 → 15, with the
            // card showing "15".
            Check(after == before - 5 && PouchLabel(slot.Index) == after.ToString(), $"the authority confirms five plantings, and the card shows its count ({before} → {after}, card {PouchLabel(slot.Index)})");
            yield return SaveDock("pouch-3-confirmed");
            Check(rises == 0, $"the seed count never goes back up while commands wait ({rises} rises{(notes.Count > 0 ? "; " + string.Join("; ", notes) : "")})");
            Check(jumps == 0 && labels.All(label => int.TryParse(label, out _)),
                $"the card counts down one seed with each planted item and shows only the count ({string.Join(" → ", labels.Take(16))})");
            int before2 = after;
            // A new problem is detected by the sequence number rising, which works even if the
            // text repeats an earlier one.
            int problemBefore = controller.ProblemSequence;
            // two plantings, each in a frame of its own: the authority is made to refuse the second
            for (int i = 0; i < 2; i++)
            {
                // The filter is set only for the second click and cleared four frames later, so
                // only that planting's send is changed.
                controller.SendFilterForTest = i == 1 ? RefusePlanting : null;
                yield return ClickAt(ScreenOf(targets[5 + i]));
                yield return Frames(4);
                controller.SendFilterForTest = null;
            }
            yield return WaitFor(() => !controller.Session.Pending.Any(o => (string)o["type"] == "site.action"), 15f);
            int afterRefusal = SiteRules.SeedCount(controller.ConfirmedWorld?["seedBank"] as JObject, slot.Species, controller.ServerNowMs, SiteRules.FreshHalfLife(controller.ConfirmedWorld));
            // The accepted planting takes one seed and the refused one gets its seed back, so 15
            // should become 14.
            Check(afterRefusal == before2 - 1 && PouchLabel(slot.Index) == afterRefusal.ToString(), $"a refused planting returns its seed and the other keeps its own ({before2} → {afterRefusal}, card {PouchLabel(slot.Index)})");
            // rises has been counting since the first phase, so this allows one rise over the
            // whole run so far.
            Check(rises <= 1, $"the count goes up at most once, for the refused planting ({rises} rises)");
            Check(controller.ProblemSequence > problemBefore && controller.LastProblem?.StartsWith("Change undone.") == true, $"the refusal shows its reason (\"{controller.LastProblem}\")");
            yield return SaveDock("pouch-4-after-refusal");

            // clicks on a hex that already holds a seedling are refused at the click
            Cell full = targets[0]; string blockedReason = null;
            // The handler is kept in a variable so that the same delegate can be removed
            // afterwards.
            Action<Cell, string> noteBlocked = (_, reason) => blockedReason = reason;
            controller.ActionBlocked += noteBlocked;
            int problemDuringOptions = controller.ProblemSequence;
            // targets[0] has held a seedling since the first planting.
            for (int i = 0; i < 3; i++) yield return ClickAt(ScreenOf(full));
            yield return Frames(4);
            controller.ActionBlocked -= noteBlocked;
            // Comparing the text against that of an unknown reason makes sure blockedReason maps
            // to its own message, and the toast must show that same text.
            Check(blockedReason != null && GameText.Problem(blockedReason) != GameText.Problem("no-such-reason") && bootstrap.Interface.Toast?.Text == GameText.Problem(blockedReason),
                $"a planting the earlier ones make impossible is refused at the click, and the toast says why ({blockedReason ?? "not refused"}: \"{bootstrap.Interface.Toast?.Text}\")");
            yield return WaitFor(() => !controller.Session.Pending.Any(cmd => (string)cmd["type"] == "site.action"), 10f);
            // An unchanged sequence means the authority refused nothing, so the blocked clicks
            // never produced a refused command.
            Check(controller.ProblemSequence == problemDuringOptions, $"the authority refused none of them ({controller.LastProblem})");
            // a free hex near the full one for the stroke, away from the seedlings
            Cell strokeEnd = full.neighbors.Select(id => (bootstrap.Site.CellsByIndex.TryGetValue(id, out var near) ? near : null)).SelectMany(c => c?.neighbors ?? new List<string>()).Select(id => (bootstrap.Site.CellsByIndex.TryGetValue(id, out var near) ? near : null))
                .FirstOrDefault(c => c != null && c.index != full.index && PlantableEmpty(c) && !full.neighbors.Contains(c.index));
            if (strokeEnd != null)
            {
                yield return Drag(ScreenOf(full), ScreenOf(strokeEnd));
                yield return Frames(3);
                List<string> placed = bootstrap.Interface.HexNotesShown.Select(n => n.Item1).ToList();
                // A note counts as being at the hex when it lies within 20 screen pixels of the
                // full hex's projected position.
                Func<SiteController.HexNote, bool> atTheFullHex = n => Vector2.Distance(ScreenOf(SiteFrame.ToUnity((float)n.X, bootstrap.GroundY((float)n.X, (float)n.Z), (float)n.Z)), ScreenOf(full)) <= 20f;
                Check(placed.Count > 0 && controller.HexNotes.Any(atTheFullHex), $"the stroke shows why it left the full hex, at the hex ({string.Join("; ", placed)})");
                yield return SaveDock("pouch-5-hex-note");
                // Waiting for the notes to clear keeps them out of the phases and screenshots that
                // follow.
                yield return WaitFor(() => !controller.HexNotes.Any(), 15f);
            }
            else Check(false, "a free hex near the full one for the stroke");
            // Setting sampling to false ends the sampler loop, and the yielded frame lets it see
            // the change before the counters are read.
            sampling = false;
            yield return null;
            Check(disconnectedFrames == 0, $"the connection never reads as lost ({disconnectedFrames} of {frames} frames)");
            controller.StopBrush();
            yield return Frames(5);
            // The god mode state is remembered so that it can be restored at the end.
            bool godModeOn = GameplayConfig.God(controller.ConfirmedWorld);
            yield return GodModeForPouch(true);

            // the pouch upgrade: ten slots, two of them given new species and seeds
            controller.DevAction(new JObject{["type"] = "debug.pouch.upgrade"});
            yield return WaitFor(() => ViewModelNow().Pouch.Count == 10, 10f);
            // The two species taken are ones not already in the pouch, leaving out "treesmall". If
            // fewer than two are found, the check on the new slot fails.
            List<string> extraSpecies = controller.Catalog.Species.Select(entry => entry.id).Where(id => id != "treesmall" && ViewModelNow().Pouch.All(s => s.Species != id)).Take(2).ToList();
            for (int i = 0; i < extraSpecies.Count; i++)
            {
                controller.DevAction(new JObject{["type"] = "debug.seed", ["species"] = extraSpecies[i], ["amount"] = 3});
                // The seed grant must be confirmed before its species is assigned, so the test
                // waits for all pending commands, not only site actions.
                yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);
                // The names slot-6 and slot-7 are expected to appear at pouch positions 5 and 6,
                // counted from zero.
                controller.AssignPouch($"slot-{6 + i}", extraSpecies[i]);
                yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);
            }
            yield return Frames(5);
            List<Button> smallCards = bootstrap.Interface.InterfaceRoot.Query<Button>(null, "pouch-card").ToList();
            Check(smallCards.Count == 10 && smallCards.All(card => card.ClassListContains("pouch-card-small")), $"the upgraded pouch shows ten small cards in the dock ({smallCards.Count})");
            // The expected "3" is the amount granted to the first extra species.
            Check(extraSpecies.Count == 2 && ViewModelNow().Pouch[5].Species == extraSpecies[0] && PouchLabel(5) == "3", $"a new slot holds a species and its seeds ({ViewModelNow().Pouch[5].Species}, card {PouchLabel(5)})");
            controller.SelectPouchSlot(5);
            yield return Frames(3);
            yield return SaveDock("pouch-6-upgraded");

            // the dev panel's switch back to five slots
            Hud hud = bootstrap.Interface;
            // Both panels are opened and a refresh is forced so that the dev buttons exist before
            // the query.
            hud.DevPanelOpen = true;
            hud.InterfacePanelOpen = true;
            hud.ForceRefresh();
            yield return Frames(10);
            // Seed counts are taken before the switch, so the check afterwards can show that
            // shrinking the pouch keeps them.
            Dictionary<string, int> seedsBefore = extraSpecies.ToDictionary(id => id, id => SiteRules.SeedCount(controller.ConfirmedWorld?["seedBank"] as JObject, id, controller.ServerNowMs, SiteRules.FreshHalfLife(controller.ConfirmedWorld)));
            // The button is found by the label PouchToggleLabel(true) gives, which is the text
            // shown while the pouch has ten slots.
            Button toggle = hud.InterfaceRoot.Query<Button>(null, "dev-button").Where(b => b.text == Hud.PouchToggleLabel(true)).First();
            Check(toggle != null, "the Dev panel offers \"Pouch back to 5 species\"");
            // The button is scrolled into view so that the simulated click lands on it.
            toggle?.GetFirstAncestorOfType<ScrollView>()?.ScrollTo(toggle);
            yield return Frames(10);
            yield return SaveDock("pouch-7-dev-panel-10-slots");
            if (toggle != null) yield return ClickInterface(toggle);
            yield return WaitFor(() => ViewModelNow().Pouch.Count == 5, 10f);
            yield return Frames(10);
            List<Button> fullCards = bootstrap.Interface.InterfaceRoot.Query<Button>(null, "pouch-card").ToList();
            Check(ViewModelNow().Pouch.Count == 5 && fullCards.Count == 5 && fullCards.All(card => !card.ClassListContains("pouch-card-small")), $"the toggle returns the pouch to 5 full-size cards ({fullCards.Count})");
            Check(extraSpecies.All(id => SiteRules.SeedCount(controller.ConfirmedWorld?["seedBank"] as JObject, id, controller.ServerNowMs, SiteRules.FreshHalfLife(controller.ConfirmedWorld)) == seedsBefore[id]),
                $"the seeds of slots 6 and 7 stay with the player ({string.Join(", ", extraSpecies.Select(id => id + ": " + SiteRules.SeedCount(controller.ConfirmedWorld?["seedBank"] as JObject, id, controller.ServerNowMs, SiteRules.FreshHalfLife(controller.ConfirmedWorld))))})");
            string status = hud.PouchStatusForTest;
            Check(status != null && status.Contains("Other seeds") && extraSpecies.All(id => status.Contains(id)), $"the status line names the species that moved (\"{status}\")");
            // The same button instance must now carry the label for five slots.
            Check(toggle?.text == Hud.PouchToggleLabel(false), $"the button offers the upgrade again (\"{toggle?.text}\")");
            yield return SaveDock("pouch-8-dev-panel-5-slots");
            // God mode is switched off again only if it was off when this phase began.
            if (!godModeOn) yield return GodModeForPouch(false);
            Finish();
        }
    }
}
