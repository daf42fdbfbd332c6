/*
 * Runs two in-game checks as coroutines. GrassStreakTest waits for the site to load and takes over
 * the camera. It renders a fixed walk through grass under three antialiasing set-ups into an
 * offscreen texture, plus one frame with the grass hidden, restores every setting it changed, and
 * then scores the two TAA walks against the walk without TAA. GroundFlowerCost picks hexes near a
 * centre cell and seeds, plants and grows them through the controller. It then places decorative
 * flowers one at a time, times the frames after each placement, removes them again and measures
 * frame cost before, during and after.
 */
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Grass;
using Torlavex.Ground;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>Frames of the walk through the grass: half a second at 60 a second, 2 m.</summary>
        internal const int GrassStreakFrames = 30;

        private IEnumerator GrassStreakTest()
        {
            StreakScope shot = new StreakScope { test = this };
            // The wait is measured in real time, so a stalled or scaled game clock cannot stretch
            // it; after the deadline the load check below fails instead of hanging.
            float deadline = Time.realtimeSinceStartup + OfflineStartSeconds;
            while ((World == null || bootstrap.CameraController == null) && Time.realtimeSinceStartup < deadline)
                yield return null;

            bool loaded = World != null && bootstrap.CameraController != null;
            Check(loaded, "the site loaded");
            if (!loaded)
                yield break;

            Check(bootstrap.siteId == "pacific-flight", "the check walks on pacific-flight (the player opened " + bootstrap.siteId + ")");
            if (bootstrap.siteId != "pacific-flight")
                yield break;

            GrassRenderer grass = Object.FindFirstObjectByType<GrassRenderer>();
            Check(grass != null, "the site draws grass");
            if (grass == null)
                yield break;

            yield return SetAnimalsFrozen(true, "grass streaks");

            shot.width = 1920;
            shot.height = 1080;
            string size = LaunchArguments.Value("-grassStreakSize");
            if (size != null)
            {
                string[] parts = size.Split('x');
                // The single & makes both TryParse calls run, so width and height are always
                // assigned before the && tests read them. Reading the last part rather than
                // parts[1] avoids an index error when the text has no 'x'. For example, "1280x720"
                // gives 1280 and 720, while "wide" gives one part and is rejected.
                bool valid = parts.Length == 2 & int.TryParse(parts[0], out int width) & int.TryParse(parts[parts.Length - 1], out int height)
                    && width > 0 && height > 0;
                Check(valid, "-grassStreakSize is WIDTHxHEIGHT (" + size + ")");
                if (valid)
                {
                    shot.width = width;
                    shot.height = height;
                }
            }

            shot.controller = bootstrap.CameraController;
            shot.camera = shot.controller.GetComponent<Camera>();
            // Every setting changed below is recorded first, so the finally block can put it back
            // even if the walk stops early.
            bool controllerWasEnabled = shot.controller.enabled;
            TemporalAntialiasing.Mode taaBefore = TemporalAntialiasing.Current;
            float reachBefore = GrassRenderer.MotionReach;
            bool followsBefore = TemporalAntialiasing.FollowsMotion;
            shot.target = new RenderTexture(shot.width, shot.height, 0, RenderTextureFormat.ARGB32);
            shot.readback = new Texture2D(shot.width, shot.height, TextureFormat.RGB24, false);
            shot.drawnFrame = -1;
            RenderPipelineManager.endCameraRendering += shot.OnCameraRendered;
            // With the controller off, player input cannot move the camera; only shot.Pose places
            // it.
            shot.controller.enabled = false;
            shot.camera.targetTexture = HdrCapture.For(shot.target);
            // The target texture's shape can differ from the screen's, so the aspect ratio is set
            // to match it; ResetAspect in finally undoes this.
            shot.camera.aspect = (float)shot.width / shot.height;
            // Game time now advances exactly 1/60 s per frame whatever the real frame time, so
            // every pass sees the same motion; setting it back to 0 restores real time.
            Time.captureDeltaTime = 1f / 60f;
            WindField.Hold();
            shot.byHand = false;
            shot.saving = LaunchArguments.Has("-selfTestCaptures");
            // The passes are a reference walk without TAA, a TAA walk with zero motion reach and
            // motion-following off, and a TAA walk with the reach in effect before the test (or 20
            // if that was not positive) and its previous following setting.
            shot.focus = new Vector2(38.36f, 25.5f);

            (TemporalAntialiasing.Mode mode, float reach, bool follows, string name)[] passes =
            {
                (TemporalAntialiasing.Mode.Off, 0f, false, "truth"),
                (TemporalAntialiasing.Mode.Taa, 0f, false, "before"),
                (TemporalAntialiasing.Mode.Taa, reachBefore > 0f ? reachBefore : 20f, followsBefore, "after"),
            };
            // Slot 0 holds the reference frame that the other two passes are scored against.
            float[][] frames = new float[passes.Length][];
            float[] bare = null;

            try
            {
                TemporalAntialiasing.Set(TemporalAntialiasing.Mode.Taa, true);
                shot.FrameAt(0);
                // Six warm-up frames give the render callback a chance to run. If drawnFrame is
                // still negative afterwards, byHand is set and the log reports that the player
                // loop draws no camera.
                for (int i = 0; i < 6; i++)
                    yield return null;

                shot.byHand = shot.drawnFrame < 0;
                Debug.Log(string.Format("Grass streaks: {0}, {1}x{2}.",
                    shot.byHand ? "the player loop draws no camera here; the check draws it by hand" : "the player loop draws the camera",
                    shot.width, shot.height));

                for (int p = 0; p < passes.Length; p++)
                {
                    var pass = passes[p];
                    TemporalAntialiasing.Set(pass.mode, false);
                    GrassRenderer.MotionReach = pass.reach;
                    TemporalAntialiasing.FollowsMotion = pass.follows;
                    shot.FrameAt(0);
                    // Settle frames at pose 0 let TAA history fill before the walk, so each pass
                    // starts from the same state.
                    for (int f = 0; f < GrassStreakSettle; f++)
                        yield return shot.RenderByHand();
                    for (int f = 1; f <= GrassStreakFrames; f++)
                    {
                        shot.FrameAt(f);
                        yield return shot.RenderByHand();
                    }
                    frames[p] = shot.ReadLuminance(pass.name);
                    // Only the reference pass is followed by the grass-hidden capture. It is
                    // rendered from the last pose of that pass, over two frames.
                    if (p > 0)
                        continue;

                    grass.Hidden = true;
                    for (int f = 0; f < 2; f++)
                        yield return shot.RenderByHand();
                    bare = shot.ReadLuminance("bare");
                    grass.Hidden = false;
                }
            }
            finally
            {
                // The finally block also runs if the coroutine is stopped or disposed mid-walk. It
                // unhooks the callback, releases the wind and restores the camera, TAA mode and
                // motion settings, then frees both textures.
                RenderPipelineManager.endCameraRendering -= shot.OnCameraRendered;
                WindField.Release();
                grass.Hidden = false;
                GrassRenderer.MotionReach = reachBefore;
                TemporalAntialiasing.FollowsMotion = followsBefore;
                Time.captureDeltaTime = 0f;
                shot.camera.targetTexture = null;
                shot.camera.ResetAspect();
                FixedCanvas.RestoreCamera(shot.camera);
                TemporalAntialiasing.Set(taaBefore, true);
                shot.controller.enabled = controllerWasEnabled;
                Object.Destroy(shot.target);
                Object.Destroy(shot.readback);
            }

            (float beforeSmear, float beforeStep, int grassPixels) = GrassStreakScore(frames[1], frames[0], bare, shot.width, shot.height);
            (float afterSmear, float afterStep, _) = GrassStreakScore(frames[2], frames[0], bare, shot.width, shot.height);
            // InvariantCulture keeps the decimal point the same in logs from any machine locale.
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "Grass streaks against the walk without TAA, on {0} grass pixels: before the fix smear {1:0.00} (pixel step {2:0.00}), after it smear {3:0.00} (pixel step {4:0.00}), of 255.",
                grassPixels, beforeSmear, beforeStep, afterSmear, afterStep));

            // The grass-pixel count must exceed SwayCalmLevel times the pixel count of the lower
            // GrassStreakRows fraction of the view.
            float lower = shot.width * shot.height * GrassStreakRows;
            Check(grassPixels > lower * SwayCalmLevel, string.Format("grass covers the lower part of the view ({0} of {1:0} pixels)", grassPixels, lower));
            // Full ground uses its own smear limit.
            float limit = !GroundMobileLod.On ? GrassStreakMostSmearFullGround : GrassStreakMostSmear;
            Check(afterSmear <= limit, string.Format(CultureInfo.InvariantCulture,
                "walking through grass under TAA, the blades do not smear (smear {0:0.00}, limit {1:0.00})", afterSmear, limit));
            // This guards against a score too weak to tell the passes apart. For example, an
            // "after" smear of 2.00 needs a "before" smear of at least 2.80.
            Check(beforeSmear >= afterSmear * 1.4f, string.Format(CultureInfo.InvariantCulture,
                "the check sees the smear of the game before the fix (smear {0:0.00}, at least {1:0.0} times {2:0.00})", beforeSmear, 1.4f, afterSmear));
            yield return SetAnimalsFrozen(false, "grass streaks");
        }

        private IEnumerator GroundFlowerCost(int count, string[] flowers, SiteData.Cell centre, Func<IEnumerator> settled)
        {
            FlowerCostRun run = new FlowerCostRun
            {
                test = this,
                centre = centre,
                controller = bootstrap.Controller,
                site = bootstrap.Site,
                view = bootstrap.View,
            };
            run.at = SiteFrame.ToUnity(run.centre.x, bootstrap.GroundY(run.centre.x, run.centre.z), run.centre.z);
            run.spots = new (int, int)[] { (-140, 90), (140, 90), (0, -160) };

            // Each hex takes three flowers, one per spot, so count is divided by three and rounded
            // up. For example, count 10 takes the 4 nearest offered hexes within brush radius 3.
            List<SiteData.Cell> cells = HexSelection.Brush(run.centre, 3, run.site)
                .Where(run.Offered)
                .OrderBy(run.DistanceFromCentre)
                .Take(Mathf.CeilToInt((float)count / run.spots.Length))
                .ToList();

            run.controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = "ilima", ["amount"] = cells.Count });
            yield return settled();

            foreach (SiteData.Cell cell in cells.Where(run.NeedsPlanting))
            {
                run.controller.Submit(new JObject { ["type"] = "raze", ["cell"] = cell.index, ["target"] = "all" }, null, true);
                run.controller.Submit(new JObject { ["type"] = "plant", ["cell"] = cell.index, ["species"] = "ilima", ["placement"] = "random" }, null, true);
            }
            yield return settled();

            // Growth is retried for at most eight rounds, each followed by a settle and a
            // two-second real-time pause, and stops early once no hex is still growing.
            for (int round = 0; round < 8 && cells.Any(run.StillGrowing); round++)
            {
                foreach (SiteData.Cell cell in cells.Where(run.NeedsGrowth))
                    run.controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = cell.index });
                yield return settled();
                yield return new WaitForSecondsRealtime(2f);
            }

            Check(cells.All(run.HasSoilFour), string.Format("each hex of the cost run has soil 4 ({0} hexes: {1})",
                cells.Count, string.Join(", ", cells.Select(run.Soil))));
            yield return run.MeasureFrames("no flowers");

            List<(SiteData.Cell cell, long n)> placed = new List<(SiteData.Cell cell, long n)>();
            // cells.Count > 0 keeps the modulo below from dividing by zero, and count 0 places
            // nothing. Flowers must be non-empty, since its length is also used as a modulus.
            for (int i = 0; i < count && cells.Count > 0; i++)
            {
                // Placement i goes to hex i/3 and spot i%3. For example, i = 4 lands in hex 1 at
                // (140, 90). If the brush gave fewer hexes than needed, the index wraps and a hex
                // is reused with the same spots.
                SiteData.Cell cell = cells[i / run.spots.Length % cells.Count];
                (int x, int z) spot = run.spots[i % run.spots.Length];
                string flower = flowers[i % flowers.Length];
                JObject place = new JObject
                {
                    ["type"] = "decor.place",
                    ["cell"] = cell.index,
                    ["item"] = flower,
                    ["palette"] = 0,
                    ["x"] = spot.x,
                    ["z"] = spot.z,
                    ["yaw"] = 200,
                };
                // A refused placement is logged and skipped but still uses up one of the count
                // attempts, so the check below then fails.
                if (!run.controller.Submit(place, null, true).Item1)
                {
                    Debug.Log("SelfTest: ground flower cost: " + flower + " refused in " + cell.index + ": " + run.controller.LastProblem);
                    continue;
                }

                float longest = 0f;
                for (int f = 0; f < 15; f++)
                {
                    yield return null;
                    // The longest frame of the 15 after submitting is kept in milliseconds. For
                    // example, 0.0333 s becomes 33.3 ms.
                    longest = Mathf.Max(longest, Time.unscaledDeltaTime * 1000f);
                }
                yield return settled();

                // The newest item in the hex's decor list is taken as the one just placed. Its n
                // is recorded so the removal below can address it.
                JArray items = WorldCells.Hex(run.controller.World, cell.index)?["decor"]?["items"] as JArray;
                JObject item = items?.OfType<JObject>().LastOrDefault();
                if (item != null)
                    placed.Add((cell, (long)item["n"]));
                // Only the first two rounds through the flower list are logged, which keeps long
                // runs quiet.
                if (i < flowers.Length * 2)
                    Debug.Log(string.Format("SelfTest: ground flower cost: placing {0} ({1} placed): longest frame {2:0.0} ms", flower, i + 1, longest));
            }

            int blooming = placed.Count(run.SuperBlooms);
            Check(placed.Count == count && blooming == count, string.Format(
                "every flower of the cost run super-blooms ({0} wanted, {1} placed, {2} super-blooming)", count, placed.Count, blooming));
            yield return run.MeasureFrames(string.Format("{0} flowers", placed.Count));

            // Removal uses the recorded n values, so the final measurement should run on the same
            // ground without flowers.
            foreach ((SiteData.Cell cell, long n) in placed)
                run.controller.Submit(new JObject { ["type"] = "decor.remove", ["cell"] = cell.index, ["n"] = n }, null, true);
            yield return settled();

            yield return run.MeasureFrames("none again");
        }

        /// <summary>The cost run's hexes around its centre: which are offered, planted, grown and
        /// blooming, and the frame cost measured while it runs.</summary>
        private sealed class FlowerCostRun
        {
            public PlayerSelfTest test;
            public SiteData.Cell centre;
            public SiteController controller;
            public SiteData site;
            public Torlavex.Live.WorldView view;
            public Vector3 at;
            public (int, int)[] spots;

            JToken HexOf(SiteData.Cell c) => WorldCells.Hex(controller.World, c.index);

            JObject Ilima(SiteData.Cell c) => SiteRules.Residents(HexOf(c)).FirstOrDefault(p => (string)p["species"] == "ilima");

            // A hex the run may use: plantable, in no pasture and excluded from nothing.
            internal bool Offered(SiteData.Cell c) => c.plantable && c.pasture == null && !c.excluded;

            internal float DistanceFromCentre(SiteData.Cell c) => Vector2.Distance(new Vector2(c.x, c.z), new Vector2(centre.x, centre.z));

            internal bool NeedsPlanting(SiteData.Cell c) => Ilima(c) == null;

            // Growth runs from stage 1 to 5.
            internal bool NeedsGrowth(SiteData.Cell c) => ((int?)Ilima(c)?["growth"] ?? 1) < 5;

            internal bool StillGrowing(SiteData.Cell c) => Ilima(c) != null && NeedsGrowth(c);

            internal int SoilLevel(SiteData.Cell c) => SoilValue.Level(controller.World, site, controller.Catalog, c.index, controller.ServerNowMs);

            internal bool HasSoilFour(SiteData.Cell c) => SoilLevel(c) == 4;

            internal string Soil(SiteData.Cell c) => c.index + " soil " + SoilLevel(c);

            internal bool SuperBlooms((SiteData.Cell cell, long n) placed) => view.Decor.StateOf(placed.cell.index, placed.n) == "superBloom";

            internal IEnumerator MeasureFrames(string label) => GroundFlowerCost(label);
        }
    }
}
