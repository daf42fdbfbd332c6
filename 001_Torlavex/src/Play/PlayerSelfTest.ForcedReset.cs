/*
 * A coroutine self-test drives the developer panel's map reset through virtual input and records
 * each expectation with Check. It opens the reset panel and clicks the reset button. It then
 * verifies that a confirmation appears without queuing any "reset" action, cancels it, and
 * compares the seed pouch with a snapshot taken before the click. Next it reopens the question,
 * fills the session queue to its limit with presence actions, and confirms. It expects the queue
 * to give way to the reset and the authority to report completion. Frame waits and timed WaitFor
 * calls let the interface and session catch up before each check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;
using Torlavex.World;
using Newtonsoft.Json.Linq;

namespace Torlavex.Play {
  public sealed partial class PlayerSelfTest : MonoBehaviour {
    IEnumerator ForcedResetTest() {
      var hud = bootstrap.Interface;
      var controller = bootstrap.Controller;
      hud.CloseDialogsForTest();
      // Devices are added only when absent, so repeated runs reuse the same virtual mouse and
      // keyboard.
      if (mouse == null) mouse = InputSystem.AddDevice<Mouse>();
      if (keyboard == null) keyboard = InputSystem.AddDevice<Keyboard>();
      hud.DevPanelOpen = true;
      hud.ResetPanelOpen = true;
      yield return Frames(5);
      var reset = Find(e => e is Button && e.ClassListContains("reset-map"));
      Check(reset != null, "Reset map to default… is present");
      // Each lookup stops the test on null, because later steps use the found element.
      if (reset == null) yield break;
      Check(reset.enabledInHierarchy,
        $"Reset map to default… is enabled (site {hud.SiteMode}, traveling {bootstrap.Director?.Traveling}, connected {controller.Session?.Connected})");
      yield return WaitFor(() => controller.Session?.Connected == true, 5);
      // DeepClone detaches the pouch, so the later DeepEquals compares against the state before
      // the click and not a live token.
      var pouchBefore = controller.SeedBank?["pouch"]?.DeepClone();
      yield return ClickInterface(reset);
      yield return Frames(5);
      var confirm = Find(e => e is Button && e.ClassListContains("reset-map-confirm"));
      Check(confirm != null, "Reset map asks for confirmation");
      if (confirm == null) yield break;
      Check(controller.Session.Pending.All(a => (string)a["type"] != "reset"),
        "the question alone sends nothing");
      yield return Snapshot("reset-map-question");
      var panel = confirm.parent;
      // Cancel is searched only inside the confirm button's parent, so another Cancel elsewhere in
      // the interface can't be picked.
      var cancel = panel.Query<Button>().Where(b => b.text == "Cancel").First();
      Check(cancel != null, "the question has Cancel");
      if (cancel == null) yield break;
      yield return ClickInterface(cancel);             // "changed my mind"
      yield return Frames(5);
      Check(Find(e => e is Button && e.ClassListContains("reset-map-confirm")) == null,
        "Cancel closes the question");
      // The one-second real-time wait gives a stray reset submission time to show up before
      // asserting nothing was sent.
      yield return new WaitForSecondsRealtime(1);
      Check(controller.Session.Pending.All(a => (string)a["type"] != "reset")
            && !(hud.DevResultText?.StartsWith("Resetting the map") ?? false),
        $"after Cancel no reset is sent ({controller.Session.Pending.Count} waiting; {hud.DevResultText})");
      Check(JToken.DeepEquals(pouchBefore, controller.SeedBank?["pouch"])
            && hud.DevResultText != "Map reset to default.",
        $"Cancel keeps the world (the pouch is unchanged: {(controller.SeedBank?["pouch"] as JArray)?.Count} slots; {hud.DevResultText})");
      yield return Activate(Find(e => e is Button && e.ClassListContains("reset-map")), "Reset map to default…");
      yield return Frames(5);
      var confirmAgain = Find(e => e is Button && e.ClassListContains("reset-map-confirm"));
      Check(confirmAgain != null, "Reset map asks again");
      if (confirmAgain == null) yield break;
      // Every filler action targets the first cell whose pasture is null.
      var patch = bootstrap.Site.cells.First(c => c.pasture == null).index;
      // Submitting stops at 200 waiting actions, or earlier when Submit returns a null first item.
      while (controller.Session.Pending.Count < 200) {
        if (controller.Session.Submit(new JObject { ["type"] = "presence", ["cell"] = patch }).Item1 == null) break;
      }
      var pendingBefore = controller.Session.Pending.Count;
      // One more submit must be refused with a "Too many pending actions" message in Item2,
      // showing that 200 is the cap.
      var refusedAsk = controller.Session.Submit(new JObject { ["type"] = "presence", ["cell"] = patch });
      Check(pendingBefore == 200 && (refusedAsk.Item2?.StartsWith("Too many pending actions") ?? false),
        $"the queue is full ({pendingBefore}; {refusedAsk.Item2})");
      // This is the test's own Submit on the confirm element, not the session's Submit used above.
      Submit(confirmAgain);
      yield return WaitFor(() => hud.DevResultText?.StartsWith("Resetting the map") == true
            && hud.DevResultText.Contains("cancelled"), 2);
      var waiting = controller.Session.Pending;
      // For example, 200 waiting presence actions must become either none or a single "reset".
      Check(waiting.Count <= 1 && waiting.All(a => (string)a["type"] == "reset"),
        $"the reset cancels the waiting commands and waits alone ({waiting.Count} waiting: {string.Join(", ", waiting.Select(a => (string)a["type"]).Distinct())})");
      Check(hud.DevResultText?.StartsWith("Resetting the map.") == true
            && hud.DevResultText.Contains("cancelled"),
        $"the Dev panel says what it cancelled ({hud.DevResultText})");
      yield return WaitFor(() => hud.DevResultText == "Map reset to default.", 15);
      Check(hud.DevResultText == "Map reset to default.",
        $"the authority confirms the reset ({hud.DevResultText})");
      // The goat check runs only when the site's pest kinds include goats, and it allows 15
      // seconds for the herd to reach 4.
      if (PestKind.ForSite(controller.Site).Contains(PestKind.Goats)) {
        yield return WaitFor(() => (controller.Session.World["goats"] as JArray)?.Count == 4, 15);
        Check((controller.Session.World["goats"] as JArray)?.Count == 4,
          $"the herd starts again with 4 goats ({(controller.Session.World["goats"] as JArray)?.Count})");
      }
      yield return Snapshot("reset-map-forced");
    }
  }
}
