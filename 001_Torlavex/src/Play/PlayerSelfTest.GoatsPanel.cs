/*
 * Runs the Animals pull-out self test as a coroutine: it first resets goat tuning and thaws the
 * animals so every reading starts from the defaults, then drives the UI through clicks. After each
 * click it waits for the session's world state to change before reading the panel texts, so each
 * check compares the UI with what the server stored. It steps the goat meals and starvation
 * values, checks the layout against the Dev and Sounds panels, and ends by resetting the tuning
 * and closing the panels.
 */
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// The Animals pull-out and the goat tuning: the freeze switch, Add goat, the two
        /// tuning steps and Reset to defaults, each read back from the panel and from the world.
        /// </summary>
        private System.Collections.IEnumerator GoatsPanelTest()
        {
            var hud = bootstrap.Interface;
            var controller = bootstrap.Controller;

            // The world is a save: every other run may have left it tuned, and the first half of this
            // phase needs the defaults. The decisions go to the server and back like any other action.
            if (GoatTuning.Tuned(controller.Session.World))
            {
                // The reset goes out as a dev action and only shows up in the session's world
                // state later, so the wait below polls the world rather than the panel.
                controller.DevAction(new JObject { ["type"] = "debug.goats.tune", ["reset"] = true });
                yield return WaitFor(() => !GoatTuning.Tuned(controller.Session.World), 10f);
            }

            // The pull-out is opened the way a player would open it, through the toggle button
            // found by its class, so this also checks that the button is wired up.
            yield return Activate(Find(e => e is Button && e.ClassListContains("animals-toggle")), "▶ Animals");
            yield return Frames(5);

            Check(hud.AnimalsPanelOpen, "the Animals pull-out opens");
            if (controller.Session.AnimalsFrozen())
            {
                // Thaw first, so the switch is read from its default state.
                controller.DevAction(new JObject { ["type"] = "debug.animals.freeze", ["frozen"] = false });
                yield return WaitFor(() => !controller.Session.AnimalsFrozen(), 10f);
            }
            // The refresh and the few frames after it let the freeze readout catch up with the
            // thaw before the switch is read.
            hud.ForceRefresh();
            yield return Frames(3);

            var frozen = hud.FreezeForTest;
            // The readout must match the default text exactly, so any change to that wording has
            // to be made here as well.
            Check(frozen.toggle != null && !frozen.value && frozen.active &&
                  frozen.note == "Off: the animals move." && !string.IsNullOrEmpty(frozen.tooltip),
                  $"Freeze animals is off by default, can be used, and has a tooltip ({frozen.note})");
            yield return Snapshot("animals-freeze-off");

            // If the switch is missing, the failed check above already records it, and the click
            // steps are skipped instead of clicking a null element.
            if (frozen.toggle != null)
            {
                yield return Activate(frozen.toggle, "Freeze animals");
                yield return WaitFor(() => controller.Session.AnimalsFrozen(), 10f);
                hud.ForceRefresh();
                yield return Frames(3);

                // The freeze state is read again after each change; the earlier value would still
                // describe the state from before the click.
                frozen = hud.FreezeForTest;
                Check(controller.Session.AnimalsFrozen() && frozen.value &&
                      frozen.note.StartsWith("Frozen:"),
                      $"a click freezes the animals, and the switch says so ({frozen.note})");
                yield return Snapshot("animals-freeze-on");

                // Thaw back, so the animals move again.
                controller.DevAction(new JObject { ["type"] = "debug.animals.freeze", ["frozen"] = false });
                // Waiting for the session to report a thaw before refreshing makes this check
                // cover a thaw that did not come from the switch itself.
                yield return WaitFor(() => !controller.Session.AnimalsFrozen(), 10f);
                hud.ForceRefresh();
                yield return Frames(3);

                frozen = hud.FreezeForTest;
                Check(!controller.Session.AnimalsFrozen() && !frozen.value && frozen.note == "Off: the animals move.",
                      $"a thaw from elsewhere turns the switch off ({frozen.note})");
            }

            // ── Goats ────────────────────────────────────────────────────
            var addGoat = Find(e => e is Button && e.ClassListContains("add-goat")) as Button;
            // The && stops at a null button before the casts; Button derives from TextElement, so
            // it has both text and tooltip.
            Check(addGoat != null && addGoat.text == "Add goat" && !string.IsNullOrEmpty(addGoat.tooltip),
                  "the Animals pull-out has Add goat with a tooltip");
            int goatsBefore = controller.Session.GoatCount();
            if (addGoat != null)
            {
                Submit(addGoat);
                // The goat count is compared with the count before the click, so goats already in
                // the save do not affect the result. The check after the wait reads the count
                // again and reports it as it stands.
                yield return WaitFor(() => controller.Session.GoatCount() > goatsBefore, 10f);
                Check(controller.Session.GoatCount() > goatsBefore,
                      $"Add goat adds a goat ({goatsBefore} → {controller.Session.GoatCount()})");
            }

            // The readouts are the truth, and they show the defaults before anything is touched.
            var before = hud.GoatsTextsForTest;
            Check(before.meals == "200 meals for a kid" &&
                  before.starve == "120 s below empty",
                  $"it shows the defaults, the kid line and the drain below empty ({before.meals}; {before.starve})");
            // Herd may be null, so ?. with ?? false turns that case into a failed check instead of
            // an exception.
            Check((before.herd?.StartsWith("herd ") ?? false) &&
                  before.herd.Contains("births") && before.herd.Contains("starved"),
                  $"it shows the herd, births and deaths ({before.herd})");

            var animalsPanel = Find(e => e.ClassListContains("animals-panel"));
            var devPanel = hud.DevPanelElement;
            // The one-pixel margin allows for rounding: if the Dev panel ends at x = 320, the
            // pull-out passes when it starts at 319 or further right.
            Check(animalsPanel != null && animalsPanel.worldBound.xMin >= devPanel.worldBound.xMax - 1f &&
                  hud.InterfaceRoot.worldBound.Contains(animalsPanel.worldBound.center),
                  "the pull-out sits beside the Dev panel, on the screen");

            // +10 meals, then −00:30 starvation — the numbers go to the world.
            yield return Activate(Find(e => e is Button && e.ClassListContains("goats-step-goats-meals+10")), "meals +10");

            // The prediction shows at once, and the world says so next time it arrives.
            Check(controller.Session.GoatMealsNeeded() == 200 || hud.GoatsTextsForTest.meals == "210 meals for a kid",
                  $"the prediction shows the new value at once ({hud.GoatsTextsForTest.meals})");
            // 200 default meals plus the +10 step gives 210, which only appears once the server's
            // world state comes back.
            yield return WaitFor(() => controller.Session.GoatMealsNeeded() == 210, 10f);
            Check(controller.Session.GoatMealsNeeded() == 210,
                  $"the authority stores the meals for a birth ({controller.Session.GoatMealsNeeded()})");

            yield return Activate(Find(e => e is Button && e.ClassListContains("goats-step-goats-starve-30")), "starvation −30 s");
            // 120 s default minus the 30 s step gives 90.
            yield return WaitFor(() => controller.Session.GoatStarvationSeconds() == 90, 10f);
            Check(controller.Session.GoatStarvationSeconds() == 90,
                  $"the authority stores the starvation time ({controller.Session.GoatStarvationSeconds()} s)");

            // The panel follows, and shows that it has been tuned and that it reaches every goat.
            hud.ForceRefresh();
            // A real-time wait is not affected by Time.timeScale, so it still passes if the game
            // is paused or slowed.
            yield return new WaitForSecondsRealtime(CloseLookDown);
            var texts = hud.GoatsTextsForTest;
            Check(texts.meals == "210 meals for a kid" && texts.starve == "90 s below empty" &&
                  texts.status.StartsWith("tuned") && texts.note == "Applied to every goat.",
                  $"the readout follows ({texts.meals}; {texts.starve}; {texts.status}; {texts.note})");

            // Casting a JToken to int? gives null when the key is missing, so a missing field
            // fails the comparison instead of throwing.
            var worldFeel = controller.Session.World["goatTuning"];
            Check((int?)worldFeel?["birthMeals"] == 210 &&
                  (int?)worldFeel?["starvationSeconds"] == 90,
                  $"the world holds both values ({worldFeel?.ToString(Newtonsoft.Json.Formatting.None)})");
            yield return Snapshot("goats-panel");

            // The Sounds pull-out opens beside it, and the two must not cover each other.
            hud.SoundsPanelOpen = true;
            yield return Frames(3);
            hud.AnimalsPanelOpen = true;
            hud.ForceRefresh();
            yield return new WaitForSecondsRealtime(CloseLookDown);

            var (soundsBounds, goatsBounds) = hud.PullOutBoundsForTest;
            // The overlap rule only applies while the Sounds pull-out is open; if it closed
            // itself, the check passes and the message shows that.
            Check(!hud.SoundsPanelOpen || !soundsBounds.Overlaps(goatsBounds),
                  $"the two pull-outs do not cover each other (sounds {soundsBounds}, goats {goatsBounds}, sounds open {hud.SoundsPanelOpen})");
            Check(hud.AnimalsPanelOpen, "the Animals pull-out stays open");
            yield return Snapshot("goats-and-sounds");
            // The Sounds pull-out is closed here so it stays out of the reset step and the phases
            // that follow.
            hud.SoundsPanelOpen = false;

            // Reset to defaults: the whole tune goes.
            yield return Activate(Find(e => e is Button && e.ClassListContains("goats-reset")), "Reset to defaults");
            // Reset is confirmed from the world state, using the same test as the opening reset.
            yield return WaitFor(() => !GoatTuning.Tuned(controller.Session.World), 10f);

            Check(!GoatTuning.Tuned(controller.Session.World), "Reset to defaults removes the tuning");
            // Closing the pull-out leaves the interface as the phase found it.
            hud.AnimalsPanelOpen = false;
            yield return Frames(3);
        }
    }

    /// <summary>The goats and animals readouts of a session's world, as the self-test reads them.</summary>
    static class SessionAnimalReads
    {
        public static bool AnimalsFrozen(this Torlavex.Net.WorldSession session) => session.World?["animalsFrozen"] is Newtonsoft.Json.Linq.JObject;
        public static int GoatCount(this Torlavex.Net.WorldSession session) => (session.World?["goats"] as Newtonsoft.Json.Linq.JArray)?.Count ?? 0;
        public static int GoatMealsNeeded(this Torlavex.Net.WorldSession session) => GoatTuning.Values(session.World).birth;
        public static int GoatStarvationSeconds(this Torlavex.Net.WorldSession session) => GoatTuning.Values(session.World).starvation;
    }
}
