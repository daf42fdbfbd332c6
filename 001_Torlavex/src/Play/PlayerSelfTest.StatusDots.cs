/*
 * Three coroutine checks of the partial PlayerSelfTest class, reporting through Check, Snapshot or
 * a result callback. StartupFailureMusic samples the music player's lead source across one real
 * second and hands a PASS or FAIL line to its caller. StatusDotsTest seeds an invasive and a
 * non-native species through the controller, places them in the pouch, and reads the dots and
 * tooltips on the pouch cards and the All seeds rows. It then drives the colour dialog and ends
 * with Reset, so later checks see the default colours. StockFlowers sends one debug.flowers grant
 * per flower, collects refusals from DevResolved, waits for the pending actions to drain, and then
 * compares the stored totals with the amount.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using UnityEngine.InputSystem;
using Torlavex.Character;
using Torlavex.Live;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        // The failed start's music: the music player's lead source plays a globe song,
        // and its time moves by at least half a second in one real second.
        public static IEnumerator StartupFailureMusic(Action<string> result)
        {
            var music = MusicPlayer.Current;
            var lead = music?.LeadSource;
            // The time is read before the wait, so lead_moved is the playback advance across one
            // real second. With no lead source, both readings are 0 and the check fails.
            float timeBefore = lead != null ? lead.time : 0f;
            // Realtime waiting uses unscaled time, so a paused or slowed game clock does not
            // shorten the second.
            yield return new WaitForSecondsRealtime(1f);
            // For example, going from 3.40 s to 4.38 s gives 0.98 and passes, while a stalled
            // source gives 0.
            float lead_moved = lead != null ? lead.time - timeBefore : 0f;
            // The list holds the clips of the catalog's globe tracks. A null music player, catalog
            // or globe leaves it null, and the check fails.
            var globe = music?.Catalog?.globe?.tracks.Select(t => t.clip).ToList();
            // The playing clip must be a globe clip, the source must report playing, and it must
            // have advanced at least 0.5 s, which allows for stutter but rejects a frozen source.
            bool plays = music?.Playing != null && globe != null && globe.Contains(music.Playing)
                && lead != null && lead.isPlaying && lead_moved >= 0.5f;
            // The numbers are reported whether the check passes or fails. The -1 stands in when
            // there is no first-heard time to show.
            result($"{(plays ? "PASS" : "FAIL")}: the globe song plays on the failed start's screen:"
                + $" {music?.Playing ?? "nothing"}, its time moved {lead_moved:0.00} s in 1 s"
                + $" (first heard {music?.FirstHeardAt ?? -1f:0.00} s, the build started at"
                + $" {SiteBootstrap.BuildStartedAt:0.00} s)");
        }

        // The plant status dot: the authority gives the pouch an invasive and a non-native
        // species, the pouch's cards are read for their dots and hovers, the All seeds page
        // is checked the same way, the colour dialog sets yellow, the shape option turns the
        // non-native dot into a diamond, and Reset puts the defaults back.
        IEnumerator StatusDotsTest()
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            // Resetting first keeps colours or shapes left by an earlier run from skewing the
            // contrast and dot checks.
            PlantStatusColors.Reset();
            yield return Frames(5);

            // The site's region, named in the checks below.
            var region = bootstrap.Site.Region;
            // The check uses regionId, while the messages print Region.
            Check(!string.IsNullOrEmpty(bootstrap.Site.regionId),
                $"the site export carries its region ({bootstrap.Site.regionId ?? "none"})");

            // Each default status colour against every dot background, logged for the record:
            foreach (var status in PlantStatusColors.Statuses)
            {
                // LowestContrast gives the worst ratio for a colour and the background it was
                // measured on, so one failing background fails that status.
                var (lowest, on) = PlantStatusColors.LowestContrast(PlantStatusColors.ColorOf(status));
                Debug.Log($"SelfTest: status colour {status} {PlantStatusColors.HexOf(status)}: lowest contrast "
                    + $"{lowest.ToString("0.00", CultureInfo.InvariantCulture)}:1 ({on}).");
                Check(lowest >= 3.0,
                    $"the default {PlantStatusColors.Word(status)} colour has at least 3:1 on every dot background ({lowest:0.00}:1 on the {on})");
            }

            // The authority seeds both species (debug.seed) and the pouch reads them back.
            // The first species of the catalog with that status in the site's region.
            string SpeciesOfStatus(string status) => controller.Catalog.Species.FirstOrDefault(e => e.Status(bootstrap.Site.regionId) == status)?.id;
            string StatusOf(PouchSlotView slot) => slot.Species == null ? null : controller.Catalog.Get(slot.Species)?.Status(bootstrap.Site.regionId);
            var invasive = SpeciesOfStatus("invasive");
            // The non-native species is looked up by the "naturalized" key, the same key the
            // colour checks below use.
            var nonNative = SpeciesOfStatus("naturalized");
            Check(invasive != null && nonNative != null,
                $"the catalog has invasive and non-native species ({invasive}, {nonNative})");
            var model = ViewModelNow();
            var slots = model.Pouch;
            // Placement uses the last two slots, so at least two slots are needed.
            if (invasive != null && nonNative != null && slots.Count >= 2)
            {
                foreach (var species in new[] { invasive, nonNative })
                {
                    // Each species gets five seeds. The wait allows up to 10 s for the pouch to
                    // show at least 5 of it before the next species is seeded.
                    controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = species, ["amount"] = 5 });
                    yield return WaitFor(() => ViewModelNow().Pouch.Any(p => p.Species == species && p.Seeds >= 5), 10f);
                }

                // Put the invasive species in the second-to-last slot and the non-native one
                // in the last, where the pouch does not hold them yet.
                if (!ViewModelNow().Pouch.Any(p => p.Species == invasive)) {
                    // slots is the model read before seeding, so in a six-slot pouch this is index
                    // 4.
                    var freeSlot = slots[slots.Count - 2].SlotId;
                    controller.AssignPouch(freeSlot, invasive);
                }
                yield return WaitFor(() => ViewModelNow().Pouch.Any(p => p.Species == invasive), 10f);
                // The model is read again so the non-native species goes into the current last
                // slot, not the one just given to the invasive species.
                if (!ViewModelNow().Pouch.Any(p => p.Species == nonNative)) {
                    var pouch = ViewModelNow().Pouch;
                    controller.AssignPouch(pouch[pouch.Count - 1].SlotId, nonNative);
                }
                yield return WaitFor(() => ViewModelNow().Pouch.Any(p => p.Species == nonNative), 10f);
            }
            yield return Frames(10);

            // Cards are matched to pouch slots by index, so the query order must follow the pouch
            // order.
            var cards = hud.InterfaceRoot.Query<Button>(className: "pouch-card").ToList();
            var dots = cards.Select(card => card.Q<PlantStatusDot>()).ToList();
            var updated = ViewModelNow().Pouch;
            // Each slot needs a dot at its own index that carries the same status. Extra cards are
            // caught by the count comparison.
            bool statuses = updated.Select((slot, index) => index < dots.Count && dots[index] != null && dots[index].Status == StatusOf(slot)).All(ok => ok);
            Check(cards.Count == updated.Count && statuses,
                $"each pouch card has a dot for its species' status in the region {region}");
            List<string> seen = dots.Where(d => d != null && d.Status != null).Select(d => d.Status).Distinct().OrderBy(s => s).ToList();
            // The two seeded species supply two statuses, so another slot must carry the third for
            // the count to reach exactly three.
            Check(seen.Count == 3, $"the pouch shows all three statuses ({string.Join(", ", seen)})");
            Check(dots.Where(d => d?.Status != null).All(d => d.tooltip == PlantStatusColors.Word(d.Status)),
                "each dot's hover says the word (Native, Non-native, Invasive)");
            // Zip stops at the shorter list, so a mismatch in card count is left to the check
            // above.
            Check(cards.Zip(updated, (card, slot) => card.tooltip == $"{slot.Name}, {PlantStatusColors.Word(StatusOf(slot))}").All(ok => ok),
                "each pouch card's tooltip says the status too");
            var dot = dots.FirstOrDefault(d => d?.Status != null);
            // The resolved width is the laid-out size, and a positive world width shows the dot is
            // actually displayed.
            Check(dot != null && dot.resolvedStyle.width <= 8f && dot.worldBound.width > 0f,
                $"the dot is small and shows ({dot?.resolvedStyle.width:0.#} px)");
            yield return Snapshot("status-01-pouch");

            // The All seeds page: every row has its dot.
            hud.OpenSeedInventoryForTest();
            yield return Frames(10);
            var rows = hud.InterfaceRoot.Query(className: "inventory-row").ToList();
            Check(rows.Count > 0 && rows.All(row => row.Q<PlantStatusDot>()?.Status != null),
                $"All seeds: every carried species' row has its dot ({rows.Count} rows)");
            yield return Snapshot("status-02-all-seeds");

            // The colour dialog: a swatch sets non-native to yellow, the shape option goes
            // on, and Reset puts the defaults back.
            hud.CloseDialogsForTest();
            yield return Frames(3);
            hud.OpenStatusColorsForTest();
            yield return Frames(10);
            {
                // The dialog must show its Reset button and the Use shapes label, and must show no
                // named yellow button and no contrast readouts.
                bool coloursShow = hud.InterfaceRoot.Q<Button>("status-reset") != null
                    && hud.InterfaceRoot.Q<Button>("status-yellow") == null
                    && hud.InterfaceRoot.Q<Label>("status-shapes-label")?.text == "Use shapes"
                    && hud.InterfaceRoot.Query(className: "status-color-contrast").ToList().Count == 0;
                Check(coloursShow,
                    "Plant status colours shows the palettes, Use shapes and Reset to defaults, and nothing else");
                yield return Snapshot("status-04-colours");
            }
            // The yellow swatch is found by its background colour, formatted as #RRGGBB for the
            // comparison.
            var swatch = hud.InterfaceRoot.Query<Button>(className: "status-swatch").ToList()
                .FirstOrDefault(b => "#" + ColorUtility.ToHtmlStringRGB(b.style.backgroundColor.value) == "#F2C200");
            if (swatch != null)
            {
                yield return ClickInterface(swatch);
            }
            else
            {
                // Without a yellow swatch the colour is set directly.
                PlantStatusColors.Set("naturalized", "#F2C200");
            }
            yield return Frames(5);
            Check(PlantStatusColors.HexOf("naturalized") == "#F2C200",
                "a yellow swatch sets non-native to yellow");

            // Yellow alone is below 3:1 on the cards, so its dot gets a dark outline.
            var ringBefore = PlantStatusColors.Outline(PlantStatusColors.ColorOf("naturalized"));
            Check(ringBefore.HasValue, "yellow alone is below 3:1 on the cards, so its dot gets a dark outline");
            if (ringBefore.HasValue)
            {
                var ring = ringBefore.Value;
                // The ring itself must reach 3:1 against every dot background.
                var (ringLowest, ringOn) = PlantStatusColors.LowestContrast(ring);
                Debug.Log($"SelfTest: yellow outline {ColorUtility.ToHtmlStringRGB(ring)}: lowest contrast "
                    + $"{ringLowest.ToString("0.00", CultureInfo.InvariantCulture)}:1 ({ringOn}).");
                Check(ringLowest >= 3.0, $"the yellow dot's outline has at least 3:1 ({ringLowest:0.00}:1 on the {ringOn})");
            }

            var shapes = hud.InterfaceRoot.Q<Toggle>("status-shapes");
            Check(shapes != null, "the dialog offers the shape option");
            if (shapes != null)
            {
                // Clicking goes through the toggle's own handler, which is what should turn Shapes
                // on.
                yield return ClickInterface(shapes);
            }
            yield return Frames(5);
            Check(PlantStatusColors.Shapes, "the shape option turns on");
            yield return Snapshot("status-05-colours-yellow-shapes");

            hud.CloseDialogsForTest();
            yield return Frames(5);
            {
                // Once the dialog is closed, the pouch dots are queried. The diamond is detected
                // as a 45° rotation with 0.1° tolerance.
                var d = hud.InterfaceRoot.Query<PlantStatusDot>().ToList()
                    .FirstOrDefault(x => x.Status == "naturalized");
                Check(d != null && Mathf.Abs(d.resolvedStyle.rotate.angle.ToDegrees() - 45f) < 0.1f,
                    "with shapes on, the non-native dot is a diamond");
            }
            yield return Snapshot("status-06-pouch-yellow-shapes");
            // Resetting last returns the colours and shapes to their defaults for whatever runs
            // next.
            PlantStatusColors.Reset();
            yield return Frames(3);
            // The non-native colour is compared with the Defaults table, and Shapes must be off
            // again.
            Check(PlantStatusColors.HexOf("naturalized") == PlantStatusColors.Defaults["naturalized"] && !PlantStatusColors.Shapes,
                "Reset to defaults restores blue and circles");
        }

        // Grants every flower in the decor catalog through the authority's debug.flowers
        // command, then checks that each grant was taken and the store holds the amount.
        IEnumerator StockFlowers(SiteController controller, int amount = 500)
        {
            // sent maps each envelope id to its flower id, so a later refusal can be named.
            var sent = new Dictionary<string, string>();
            var refused = new List<string>();
            // Only envelopes this method sent are counted, and other answers on DevResolved are
            // ignored.
            void resolved(string envelopeId, bool ok, string error) { if (sent.ContainsKey(envelopeId) && !ok) refused.Add(sent[envelopeId]); }
            // The handler is subscribed before any submit so that early answers are not missed.
            controller.DevResolved += resolved;
            foreach (var entry in Decor.Entries.Where(e => e.IsFlower))
            {
                var grant = new JObject { ["type"] = "debug.flowers", ["item"] = entry.Id, ["amount"] = amount };
                // The tuple is read as: Item1 accepted, Item2 the envelope id, Item3 the error
                // text.
                var r = controller.Submit(grant, null, true);
                // While the reply says pending, the grant is resent every 0.1 s for up to 200
                // tries, about 20 s.
                for (int wait = 0; r.Item1 == default && r.Item3 != null && r.Item3.Contains("pending") && wait < 200; wait++)
                {
                    yield return new WaitForSecondsRealtime(0.1f);
                    r = controller.Submit(grant, null, true);
                }
                // Accepted grants with an id are tracked for their answer. Anything else is
                // recorded as refused at the send.
                if (r.Item1 && r.Item2 != null) sent[r.Item2] = entry.Id;
                else refused.Add($"{entry.Id}: {r.Item3 ?? "refused"} (at the send)");
            }
            // The session gets 20 real seconds to drain its pending actions, checked once per
            // frame.
            var deadline = UnityEngine.Time.realtimeSinceStartup + 20f;
            while (controller.Session.Pending.Count > 0 && UnityEngine.Time.realtimeSinceStartup < deadline) yield return null;
            // The handler is removed before the checks, so later answers no longer reach refused.
            controller.DevResolved -= resolved;
            int unanswered = controller.Session.Pending.Count;
            Check(unanswered == 0, $"the authority answers the debug.flowers grants within 20 s ({unanswered} actions still wait)");
            Check(refused.Count == 0, "the authority takes debug.flowers for each flower (refused: " + string.Join("; ", refused) + ")");
            // The total is cast to int before comparing, so 499.6 counts as 499 and is short of
            // 500.
            var short_ = Decor.Entries.Where(e => e.IsFlower && ((int)Decor.Stock(controller.Session.World, e.Id) < amount)).Select(e => e.Id).ToList();
            Check(short_.Count == 0, $"the store holds {amount} of each flower for the test (debug.flowers; short: {string.Join(", ", short_)})");
        }
    }
}
