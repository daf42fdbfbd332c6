/*
 * Runs a coroutine that proves flowers planted on bare soil wilt, fade and vanish. It razes a
 * low-soil hex and plants the flowers in a centred row, recording each one's idx. It then checks
 * that each is wilting and aims the camera across the row. While the fade runs, it logs their
 * states on a fixed real-time cadence. Afterwards it checks their rule standing and drawn state
 * against fresh rule times, before and after a second Raze All.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex;
using Torlavex.Net;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>The ground flowers (-groundFlowers, else every one in the catalog): their frame cost
        /// with -groundFlowerCost N, else their look under the level colour, in the sun, and their wilt on bare soil.</summary>
        IEnumerator GroundFlowerTest()
        {
            yield return WaitFor(() => bootstrap.View?.World != null && bootstrap.Interface != null && bootstrap.Controller != null, OfflineStartSeconds);
            Check(bootstrap.Controller != null && bootstrap.View?.World != null, "the site and its interface loaded");
            if (bootstrap.Controller == null || bootstrap.View?.World == null) yield break;
            var flowers = LaunchArguments.Value("-groundFlowers")?.Split(',') ?? GroundFlowerIds().ToArray();
            var cells = bootstrap.Site.CellsByIndex.Values.Where(c => c.plantable).ToList();
            var soil4 = cells.FirstOrDefault(c => c.soil >= 4);
            var soil3 = cells.FirstOrDefault(c => c.soil == 3);
            var host = cells.FirstOrDefault(c => c.soil >= 4 && c != soil4);
            var bare = cells.FirstOrDefault(c => c.soil >= 0 && c.soil < 3);
            Check(flowers.Length > 0 && soil4 != null && soil3 != null && host != null && bare != null,
                $"ground flowers: {flowers.Length} flowers, and the site has soil-4, soil-3 and bare hexes");
            if (flowers.Length == 0 || soil4 == null || soil3 == null || host == null || bare == null) yield break;
            yield return SetAnimalsFrozen(true, "ground flowers");
            yield return StockFlowers(bootstrap.Controller);
            // The sun step plants a koa to mount its orchid on; the seeded pouch holds only the site's starters.
            bootstrap.Controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = "acacia-koa", ["amount"] = 1 });
            Func<IEnumerator> settled = () => Settle(15f);
            if (int.TryParse(LaunchArguments.Value("-groundFlowerCost"), out var count))
                yield return GroundFlowerCost(count, flowers, soil4, settled);
            else
            {
                yield return GroundFlowerLevelColour(flowers, soil4, settled);
                yield return GroundFlowerSun(flowers, soil4, soil3, host, settled);
                yield return GroundFlowerWilt(flowers, bare, settled, DecorOn, c => c.soil);
            }
            yield return SetAnimalsFrozen(false, "ground flowers");
        }

        /// <summary>Razes a bare hex and plants the given flowers in a row across it. Each one must
        /// wilt on bare soil. The camera frames the row and holds while the flowers fade. Afterwards
        /// every flower must be gone and no longer stand for the rules. Raze All then runs again,
        /// and nothing may stand or be drawn in the hex.</summary>
        private IEnumerator GroundFlowerWilt(string[] flowers, Torlavex.World.SiteData.Cell bare,
                                             Func<IEnumerator> settled,
                                             Func<Torlavex.World.SiteData.Cell, JObject[]> items,
                                             Func<Torlavex.World.SiteData.Cell, int> soil)
        {
            var controller = bootstrap.Controller;
            var view = bootstrap.View;
            // Euler yaw 380° is the same turn as 20°, so the row's facing direction is 20° off
            // world forward.
            var across = Quaternion.Euler(0f, 380f, 0f) * Vector3.forward;
            // Bare soil is below 3.
            Check(soil(bare) < 3, $"the bare hex is under soil {3} ({soil(bare)})");
            // Razing first empties the hex, so the only decor the later idx lookups can find is
            // what this test plants.
            controller.Submit(new JObject { ["type"] = "raze", ["cell"] = bare.index, ["target"] = "all" }, null);
            yield return settled();
            yield return ClearSight(bare, across, 12f, settled);

            var indices = new List<long>();
            var placed = false;
            for (var n = 0; n < flowers.Length; n++)   // the columns centre on zero
            {
                // Offsets are centred on zero: with 3 flowers n=0,1,2 gives x=-110,0,110; with 4
                // it gives -165,-55,55,165.
                var x = (int)Mathf.Round((n - (flowers.Length - 1) * 0.5f) * 110f);
                placed = controller.Submit(new JObject { ["type"] = "decor.place", ["cell"] = bare.index, ["item"] = flowers[n],
                                                          ["palette"] = 0, ["x"] = x, ["z"] = 0, ["yaw"] = 200 }).sent;
                Check(placed, $"{flowers[n]} goes in the bare hex ({controller.LastProblem})");
                yield return settled();
                // Takes the largest idx in the hex as the flower just placed; failed placements
                // record nothing.
                if (placed && items(bare).Length > 0)
                    indices.Add(items(bare).Max(j => (long)j["n"]));
            }
            // If no flower was recorded, the coroutine ends with no camera move or later checks.
            if (indices.Count == 0) yield break;
            foreach (var n in indices)
                Check(view.Decor.StateOf(bare.index, n) == "wilting",
                      $"flower {n} wilts on bare soil ({view.Decor.StateOf(bare.index, n)})");

            // Frame the whole streak, then hold while the flowers wilt and fade.
            var framed = new Bounds();
            var first = true;
            // Unions the drawn boxes of all flowers, skipping any not drawn; if none are drawn,
            // the bounds stay an empty box at the origin.
            foreach (var n in indices) { var box = view.Decor.DrawnBounds(bare.index, n); if (box == null) continue; if (first) framed = box.Value; else framed.Encapsulate(box.Value); first = false; }
            var camera = Camera.main;
            var along = Vector3.Cross(Vector3.up, across).normalized;
            // Projects the box size onto the row direction to get the width the camera must fit.
            var spread = Mathf.Abs(along.x) * framed.size.x + Mathf.Abs(along.z) * framed.size.z;
            // Turns the vertical field of view into the horizontal half-angle: at 60° and aspect
            // 16/9, tan 30°×1.778≈1.026, so about 45.7°.
            var halfFov = Mathf.Atan(Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) * camera.aspect);
            // Distance grows with spread over the tangent of that half-angle, never below 4.
            AimAt(framed.center, Mathf.Max(4f, spread * GrassStreakRows / Mathf.Tan(halfFov)),
                  Mathf.PI - Mathf.Atan2(across.x, across.z));

            var aimed = Time.realtimeSinceStartup;
            var frames = 216f;
            int frame;
            for (frame = 0; Time.realtimeSinceStartup - aimed < frames; frame++)
            {
                // Each pass starts no sooner than frame×6 s after aiming, so a slow frame only
                // shortens the next wait, which is never negative.
                yield return new WaitForSecondsRealtime(Mathf.Max(0f, frame * 6f - (Time.realtimeSinceStartup - aimed)));
                yield return Frames(5);
                Debug.Log($"SelfTest: flower wilt frame {frame} at {(Time.realtimeSinceStartup - aimed):0} s: {string.Join(", ", indices.Select(n => view.Decor.StateOf(bare.index, n)))}");
                if (LaunchArguments.Has("-selfTestCaptures")) yield return SaveWindow($"flower-wilt-{frame:000}");
            }

            // Rule time is read only after the fade, so the standing check sees the end state.
            var ruleTime = FallenTrees.RuleTime(bootstrap.Controller.World);
            foreach (var n in indices)
            {
                var state = view.Decor.StateOf(bare.index, n);
                // A flower with no state left counts the same as one reported gone.
                Check(state == null || state == "gone", $"flower {n} is gone after its wilt and fade ({view.Decor.StateOf(bare.index, n)})");
                var item = items(bare).FirstOrDefault(j => (long)j["n"] == n);
                Check(item == null || !Decor.Stands(WorldCells.Hex(bootstrap.Controller.World, bare.index), item, ruleTime, bootstrap.Site?.siteId, Decor.Lives(bootstrap.Controller.World, bare.index)),
                      $"flower {n} no longer stands for the rules");
            }

            controller.Submit(new JObject { ["type"] = "raze", ["cell"] = bare.index, ["target"] = "all" }, null);
            yield return settled();
            // Waits extra frames after settling so the view has caught up before the capture and
            // the drawn checks.
            yield return Frames(HudJobsStopAsksAbove);
            if (LaunchArguments.Has("-selfTestCaptures")) yield return SaveWindow("flower-wilt-razed");
            var afterRaze = FallenTrees.RuleTime(bootstrap.Controller.World);
            // Every flower Raze All left behind must no longer stand, nor be drawn.
            foreach (var n in indices)
            {
                var item = items(bare).FirstOrDefault(j => (long)j["n"] == n);
                Check(item == null || !Decor.Stands(WorldCells.Hex(bootstrap.Controller.World, bare.index), item, afterRaze, bootstrap.Site?.siteId, Decor.Lives(bootstrap.Controller.World, bare.index)),
                      $"no flower {n} stands after Raze All");
                Check(view.Decor.DrawnAt(bare.index, n) == null, $"no flower {n} is drawn after Raze All");
            }
        }
    }
}
