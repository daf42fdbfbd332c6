/*
 * Runs play-time self-checks as coroutines against the shared bootstrap, reporting each result
 * through Check or Inconclusive. The vegetation-shadow check poses the camera and holds shadow
 * history, wind and cloud drift. It then renders captures with the pass on, with it off, on again,
 * and with vegetation shadow draws skipped, and compares the pixel-difference percentages. The
 * world-cache check saves a snapshot of the synced store on a worker task into a temporary folder
 * override, advances the world, resumes from the file twice, and always restores the folder. The
 * calendar logger writes a line only when its key tuple changes, and the zoom-sweep helpers format
 * configurations, judge draw-count changes against a table of known rows, and build the patches
 * and screen polygons a sweep measures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Torlavex.Grass;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Packs;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        (long, long, Torlavex.Live.SiteSeasons.SkyChoice, int?, double?, bool)? worldDayKey;

        IEnumerator VegetationShadowsTest()
        {
            // Uses real time, so the time scale does not affect it; the loop ends after 90 s
            // whatever the state, and the check below reports what it found.
            float giveUp = Time.realtimeSinceStartup + 90f;
            while ((bootstrap.View?.World == null || bootstrap.CameraController == null) && Time.realtimeSinceStartup < giveUp)
            {
                yield return null;
            }
            Check(bootstrap.View?.World != null && bootstrap.CameraController != null,
                "vegetation shadows: the site and its camera loaded");
            if (bootstrap.View?.World == null || bootstrap.CameraController == null)
            {
                yield break;
            }
            // The fixed pose below belongs to this one site; at any other site the check fails and
            // the coroutine ends.
            Check(bootstrap.Site?.siteId == "pacific-flight",
                $"vegetation shadows: the run is at Pacific Flight, the view's site (site {bootstrap.Site?.siteId ?? "none"})");
            if (bootstrap.Site?.siteId != "pacific-flight")
            {
                yield break;
            }

            // The run's own site, and the base its trees are shown from (up to
            // four minutes when the detail list is not here yet).
            string siteId = bootstrap.Site.siteId;
            giveUp = Time.realtimeSinceStartup + 240f;
            // A timeout does not stop the test: the check after the loop records it, and the
            // captures still go ahead.
            while ((PackTravel.DetailPending(siteId) || bootstrap.View.ShowingWorld) && Time.realtimeSinceStartup < giveUp)
            {
                yield return null;
            }
            bool waiting = PackTravel.DetailPending(siteId);
            Check(!waiting && !bootstrap.View.ShowingWorld, "vegetation shadows: the site's trees and plants are shown within 240 s " +
                $"(download pending {waiting}, world still showing {bootstrap.View.ShowingWorld})");

            // Moor the camera on a stretch of the hillside, in the afternoon
            // light.
            bootstrap.CameraController.Frame(new Vector3(-186.2f, bootstrap.GroundY(-186.2f, 33.39f), -33.39f), 122f, 0.3600614f, -0.38240165f);
            // Without lighting, the captures keep whatever hour is current.
            if (bootstrap.Lighting != null)
            {
                bootstrap.Lighting.hour = 14.32f;
                bootstrap.Lighting.Apply();
            }
            yield return new WaitForSecondsRealtime(FootstepsWalkSeconds);
            yield return Frames(8);
            Camera camera = bootstrap.CameraController.GetComponent<Camera>();
            // This first capture has no file name and its pixels are discarded; only the captures
            // taken after the holds are compared.
            VegetationShadowFrame(camera, null);
            yield return Frames(2);

            // When the launch option turns the pass off, the result is inconclusive rather than
            // failed.
            if (!VegetationShadowPass.LaunchEnabled)
            {
                Inconclusive("vegetation shadows: the own pass matches URP",
                    "the own pass is off (-vegetationShadowPass off)");
                yield break;
            }
            // Enabled can be false even when LaunchEnabled is true; the message lists the two
            // prerequisites and their values.
            Check(VegetationShadowPass.Enabled, $"vegetation shadows: the own pass is on (cull feature " +
                $"{VegetationCullFeature.Present}, separate cull passes {VegetationRenderer.SeparateCullPasses}; " +
                "both true: URP lacks the members the pass reads)");
            if (!VegetationShadowPass.Enabled)
            {
                yield break;
            }

            // The shadow history, the wind and the cloud drift are held so
            // the compared frames differ only by their shadows.
            bool history = ShadowHistory.Enabled;
            // Each held setting's prior value is kept so the same value can be put back after the
            // captures.
            ShadowHistory.Enabled = false;
            bool windHeld = WindField.Held;
            WindField.Hold();
            SiteWeather weather = bootstrap.Lighting?.Weather;
            float cloudSpeed = weather?.cloudSpeed ?? 0f;
            if (weather != null)
            {
                // A cloud speed of zero stops the drift, and Apply pushes the change to the
                // lighting.
                weather.cloudSpeed = 0f;
                bootstrap.Lighting.Apply();
            }
            yield return Frames(4);

            UnityEngine.Color32[] own = VegetationShadowFrame(camera, "vegetation-shadows-own");

            // The same pose with URP's own cast shadows (the pass off).
            VegetationShadowPass.LaunchEnabled = false;
            yield return Frames(4);
            UnityEngine.Color32[] urp = VegetationShadowFrame(camera, "vegetation-shadows-urp");
            VegetationShadowPass.LaunchEnabled = true;
            yield return Frames(4);

            // A second the same way, and one without vegetation shadows at
            // all.
            UnityEngine.Color32[] own2 = VegetationShadowFrame(camera, "vegetation-shadows-own2");
            // Skipping vegetation shadow draws for one capture measures how much the trees'
            // shadows change the view at all.
            VegetationRenderer.SkipShadowDraws = true;
            yield return Frames(4);
            UnityEngine.Color32[] none = VegetationShadowFrame(camera, "vegetation-shadows-none");
            VegetationRenderer.SkipShadowDraws = false;

            // Wind is released only if this test took the hold, so a hold that was already in
            // place survives.
            if (!windHeld)
            {
                WindField.Release();
            }
            if (weather != null)
            {
                weather.cloudSpeed = cloudSpeed;
                bootstrap.Lighting.Apply();
            }
            // Everything changed for the captures is restored here; the early exits above all come
            // before any hold was taken.
            ShadowHistory.Enabled = history;
            yield return Frames(4);

            float control = DifferingPercent(own, own2);
            float effect = DifferingPercent(own, none);
            float cast = DifferingPercent(own, urp);
            Debug.Log("SelfTest: vegetation shadows on " + bootstrap.Site?.siteId +
                $", {SystemInfo.graphicsDeviceType}: pixels differing by more than " +
                $"{VegShadowPixelStep}: own pass and URP {cast:0.###} %, own pass twice {control:0.###} %, with and " +
                $"without vegetation shadows {effect:0.###} %.");
            // The view must show the effect; the own pass is held to URP's
            // output: at most a fifth of the effect, and no more than twice
            // the control plus 0.2.
            Check(effect >= 0.5f, $"vegetation shadows: the trees' shadows change the view " +
                $"({effect:0.###} % of pixels, at least 0.5 %)");
            // Worked example: with an effect of 5 % and a control of 0.1 %, cast must be at most 1
            // % (a fifth) and at most 0.4 % (twice 0.1 plus 0.2), so the bound is 0.4 %.
            Check(cast <= 0.2f * effect && cast <= 2f * control + 0.2f, $"vegetation shadows: the own pass " +
                $"matches URP ({cast:0.###} % of pixels differ; at most a fifth of the shadows' {effect:0.###} % " +
                $"and twice the control's {control:0.###} % + 0.2)");
        }

        /// <summary>
        /// Renders one frame into a temporary render texture at the capture size and returns its
        /// pixels, writing a PNG when a name is given and a capture folder is set. The camera's
        /// target and aspect and the active render texture are all restored, so the live view keeps
        /// its own settings.
        /// </summary>
        UnityEngine.Color32[] VegetationShadowFrame(Camera camera, string save)
        {
            RenderTexture previousTarget = camera.targetTexture;
            RenderTexture target = RenderTexture.GetTemporary(VegShadowWidth, VegShadowHeight, 24, RenderTextureFormat.ARGB32);
            camera.targetTexture = target;
            // The capture draws at its own proportions.
            camera.aspect = (float)VegShadowWidth / VegShadowHeight;
            VegetationRenderer.QueueAll(camera);
            camera.Render();
            camera.ResetAspect();
            camera.targetTexture = previousTarget;
            Texture2D read = new Texture2D(VegShadowWidth, VegShadowHeight, TextureFormat.RGB24, false);
            // ReadPixels copies from RenderTexture.active, so the target is made active only for
            // the read, and the previous texture is put back afterwards.
            RenderTexture previousActive = RenderTexture.active;
            RenderTexture.active = target;
            read.ReadPixels(new Rect(0, 0, VegShadowWidth, VegShadowHeight), 0, 0);
            read.Apply();
            RenderTexture.active = previousActive;
            // The temporary texture goes back to the pool only after the read, because the pixels
            // are taken from it.
            RenderTexture.ReleaseTemporary(target);
            if (save != null && CaptureDirectory != null)
            {
                Directory.CreateDirectory(CaptureDirectory);
                File.WriteAllBytes(Path.Combine(CaptureDirectory, save + ".png"), read.EncodeToPNG());
            }
            // The pixels are copied out before the Texture2D is destroyed; Unity orders them row
            // by row from the bottom row, VegShadowWidth times VegShadowHeight entries in all.
            UnityEngine.Color32[] result = read.GetPixels32();
            Object.Destroy(read);
            return result;
        }

        /// <summary>
        /// Counts the pixels where red, green or blue differs by more than VegShadowPixelStep and
        /// returns the count as a percentage of a's length; alpha is ignored, and b must be at
        /// least as long as a. For example, 3 differing pixels out of 1000 give 0.3. Max(1, ...)
        /// makes an empty array give 0 instead of dividing by zero.
        /// </summary>
        static float DifferingPercent(UnityEngine.Color32[] a, UnityEngine.Color32[] b)
        {
            int differing = 0;
            for (int i = 0; i < a.Length; i++)
            {
                if (Mathf.Abs(a[i].r - b[i].r) > VegShadowPixelStep
                    || Mathf.Abs(a[i].g - b[i].g) > VegShadowPixelStep
                    || Mathf.Abs(a[i].b - b[i].b) > VegShadowPixelStep)
                {
                    differing++;
                }
            }
            return 100f * differing / Mathf.Max(1, a.Length);
        }

        IEnumerator WorldCacheTest()
        {
            yield return WorldCacheCheck();
        }

        // The offline start: the synced world is saved to a temporary cache,
        // the world moves on after the save, and the run resumes from the
        // saved file.
        IEnumerator WorldCacheCheck()
        {
            // With no controller, session or sync store, the check logs a line and ends without a
            // failed Check.
            WorldSession session = bootstrap.Controller?.Session;
            WorldSyncStore sync = session?.Client.Sync;
            if (sync == null)
            {
                Debug.Log("SelfTest: world sync is off (-worldSync off); the world cache check needs it.");
                yield break;
            }
            // The live connection loads the world's state.
            yield return WaitFor(() => sync.Revision != null, 10f);
            WorldCache.Key key = bootstrap.KeyFor(session);
            Check(key != null, "the session has a world cache key (server, world, site, identity)");
            if (key == null)
            {
                yield break;
            }

            // The temporary cache the check saves to: the play's cache folder,
            // pointed elsewhere, removed afterwards.
            _ = WorldCache.Folder;
            string previousFolder = WorldCache.FolderOverride;
            // The process id in the name keeps concurrent runs on one machine from sharing a
            // folder.
            string folder = Path.Combine(Application.temporaryCachePath, "selftest-world-cache-" + System.Diagnostics.Process.GetCurrentProcess().Id);
            WorldCache.FolderOverride = folder;
            // Only a freeze the check takes itself is undone afterwards.
            bool thaw = !AnimalsFrozen;
            try
            {
                // The saved snapshot: the synced state, stamped with how far
                // the world goes.
                WorldSyncStore.StoreSnapshot state = sync.Snapshot();
                WorldSyncStore.SavedState savedState = state.State;
                Task<long> save = Task.Run(() =>
                {
                    // The globals as a tree (the file's shape).
                    JObject globals = new JObject();
                    // Deep clones keep the file's tree from sharing tokens with the snapshot's
                    // entries.
                    foreach ((string path, JToken value, string _) in state.Globals)
                    {
                        globals[path] = value.DeepClone();
                    }
                    WorldCache.Stamp stamp = new WorldCache.Stamp
                    {
                        Revision = savedState.Revision,
                        Generation = savedState.Generation,
                        Root = savedState.Root,
                        StepAt = savedState.StepAt,
                        SimulatedAt = savedState.SimulatedAt,
                        SavedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                    };
                    // Hexes are handed over as a factory, so Save enumerates them itself. The
                    // task's long result is shown in KB below with integer division, so 524288
                    // reads as 512 KB.
                    return WorldCache.Save(key, stamp, globals, () => state.Hexes.Select(h => new KeyValuePair<string, JToken>(h.Item1, h.Item2)));
                });
                // WaitUntil polls once a frame on the main thread until the task ends, whether it
                // succeeded or faulted.
                yield return new WaitUntil(() => save.IsCompleted);
                Check(!save.IsFaulted, "the world saves to a cache file (" + (save.IsFaulted
                    ? save.Exception?.GetBaseException().Message
                    : $"{save.Result / 1024} KB, revision {savedState.Revision}, {state.HexCount} hexes") + ")");
                if (save.IsFaulted)
                {
                    yield break;
                }
                // The session moves on: a tree planted after the save, so the
                // resumed start has to catch up rather than reuse the file's
                // step.
                PlantOneTree();
                // Waiting for a revision past the saved one confirms the planting reached the
                // store before the resumes.
                yield return WaitFor(() => sync.Revision > savedState.Revision, 15f);
                Check(sync.Revision > savedState.Revision, $"the world changed after the save (revision {savedState.Revision} to {sync.Revision})");

                if (thaw)
                {
                    // Freezing before the resumes happens only when this check is the one taking
                    // the freeze.
                    yield return SetAnimalsFrozen(true, "the world cache check");
                }
                // ResumeFromFile runs twice on the same key and file, first with false and then
                // with true as its last argument.
                yield return ResumeFromFile(session, key, false);
                yield return ResumeFromFile(session, key, true);
            }
            finally
            {
                // A finally block in an iterator also runs on yield break, so the override is
                // restored and the folder removed even when the save fails.
                WorldCache.FolderOverride = previousFolder;
                // An IOException while deleting is swallowed, and the folder is left in place.
                try
                {
                    if (Directory.Exists(folder))
                    {
                        Directory.Delete(folder, true);
                    }
                }
                catch (IOException)
                {
                }
            }
            // C# does not allow yield return inside a finally block, so the unfreeze follows the
            // block. Every early exit comes before the freeze, so it cannot be skipped once taken.
            if (thaw)
            {
                yield return SetAnimalsFrozen(false, "the world cache check");
            }
        }

        /// <summary>
        /// Meant to be called repeatedly. It logs a world-day line only when seasons are live and
        /// the tuple of day, field day, weather hold, month hold, capture day and tutorial flag
        /// differs from the last one logged. While nothing changes, it stays quiet.
        /// </summary>
        void WatchWorldDay()
        {
            // The property pattern checks Seasons for null, requires Live, and binds the value as
            // seasons in one test.
            if (bootstrap == null || bootstrap.Seasons is not { Live: true } seasons)
            {
                return;
            }
            double? captureDay = SiteLighting.CaptureDay;
            ValueTuple<long, long, SiteSeasons.SkyChoice, int?, double?, bool> key =
                (seasons.Moment.Day, seasons.Field.Day, seasons.WeatherChoice, seasons.MonthChoice, captureDay, seasons.TutorialClearDay);
            if (worldDayKey == key)
            {
                return;
            }
            worldDayKey = key;
            // The rain seed comes from the view's world, or from null when there is no view.
            Debug.Log(WorldDayLine(seasons, Rain.SeedOf(bootstrap.View != null ? bootstrap.View.World : null), captureDay));
        }

        /// <summary>
        /// A key with no value means WatchWorldDay never logged a day, and this single line says
        /// so.
        /// </summary>
        void WorldDayAtEnd()
        {
            if (!worldDayKey.HasValue)
            {
                Debug.Log("SelfTest WORLD: no calendar day (no world loaded, or the world has no calendar, or its site no climate)");
            }
        }

        /// <summary>
        /// For 1920 by 1080 with 3 of 5 views, this reads "&lt;tier&gt; &lt;level&gt; 1920x1080
        /// 3/5"; ZoomSweepBound looks up this exact string in ZoomSweepMeasured.
        /// </summary>
        public static string ZoomSweepConfiguration(QualityTier.Tier tier, string level, int width, int height, int reportViews, int patchViews)
        {
            return $"{tier} {level} {width}x{height} {reportViews}/{patchViews}";
        }

        /// <summary>
        /// item and bound are set before the judging, so callers get them whatever the outcome; an
        /// unknown key gives a null item and a bound of 0.1. Above a change of 0.1, an unknown key
        /// is New, and a known one is Known within its bound and Grew beyond it. For example, 0.3
        /// against a bound of 0.25 is Grew.
        /// </summary>
        public static ZoomSweepOutcome ZoomSweepJudge(string key, float change, string configuration, out string item, out float bound)
        {
            int row = Array.FindIndex(ZoomSweepKnown, k => k.key == key);
            item = row >= 0 ? ZoomSweepKnown[row].item : null;
            bound = row >= 0 ? ZoomSweepBound(ZoomSweepKnown[row], configuration) : 0.1f;
            // A change of a tenth or less passes, with or without a known row.
            if (change <= 0.1f)
            {
                return ZoomSweepOutcome.Pass;
            }
            if (row < 0)
            {
                return ZoomSweepOutcome.New;
            }
            return change <= bound ? ZoomSweepOutcome.Known : ZoomSweepOutcome.Grew;
        }

        /// <summary>
        /// A configuration that was never measured gets an infinite bound, so any change on a known
        /// row is Known. A negative most gives the floor of 0.1.
        /// </summary>
        public static float ZoomSweepBound(ZoomSweepRow row, string configuration)
        {
            int column = Array.IndexOf(ZoomSweepMeasured, configuration);
            if (column < 0)
            {
                return float.PositiveInfinity;
            }
            float least = row.Least(column);
            float most = row.Most(column);
            if (most < 0f)
            {
                return 0.1f;
            }
            // The margin is the largest of 3, a tenth of most, and the spread most minus least.
            // With least 20 and most 40, the margin is 20, giving (40+20)/100 = 0.6. With least 38
            // and most 40, the margin is 4, giving 0.44. With 5 and 5, it gives 0.08, which is
            // lifted to 0.1.
            return Mathf.Max(0.1f, (most + Mathf.Max(Mathf.Max(3f, 0.1f * most), most - least)) / 100f);
        }

        List<ZoomPatch> ZoomSweepPatches(Vector2 reportGround, Vector2 outward)
        {
            // A cell of wild ground cover without rocks or structures.
            bool zoomSweepGrassTile(SiteData.Cell c) => c.wild != null && c.wild.Count > 0 && (c.infrastructure == null || c.infrastructure.Count == 0) && c.boundary != null && c.boundary.Count >= 3;
            // The ground's rise across the inner half of a cell.
            float zoomSweepInnerSlope(SiteData s, SiteData.Cell c)
            {
                var heights = c.boundary.Select(p => bootstrap.GroundY((c.x + p.x) / 2f, (c.z + p.z) / 2f)).ToList();
                return heights.Max() - heights.Min();
            }
            ZoomPatch ZoomSweepPatch(string name, string kind, SiteData.Cell c) => c == null ? null
                : new ZoomPatch { name = name, kind = kind, outline = c.boundary.Select(p => GroundPoint(p.x, p.z)).ToArray(), centre = GroundPoint(c.x, c.z) };
            SiteData site = bootstrap.Site;
            // Each patch is one cell, chosen by a filter and a ranking. Distance to reportGround
            // is the last tiebreak in most rankings, and FirstOrDefault yields null when no cell
            // qualifies.
            List<SiteData.Cell> cells = site.CellsByIndex.Values.ToList();
            List<ZoomPatch> all = new List<ZoomPatch>
            {
                ZoomSweepPatch("target", "grass",
                    cells.Where(c => zoomSweepGrassTile(c)).OrderBy(c => {
                        Vector2 d = new Vector2(c.x, c.z) - reportGround;
                        return d.sqrMagnitude;
                    }).FirstOrDefault()),
                ZoomSweepPatch("lawn", "lawn",
                    cells.Where(c => zoomSweepGrassTile(c) && c.wild != null && c.wild.Contains("cenchrus-clandestinus")).OrderBy(c =>
                        c.wild.Count(species => species != "cenchrus-clandestinus")).ThenBy(c => {
                        Vector2 d = new Vector2(c.x, c.z) - reportGround;
                        return d.sqrMagnitude;
                    }).FirstOrDefault()),
                ZoomSweepPatch("slope", "grass",
                    cells.Where(c => zoomSweepGrassTile(c) && (c.canopies == null || c.canopies.Count == 0) && c.roadside == false).OrderByDescending(c => {
                        float change = zoomSweepInnerSlope(site, c);
                        return change / (c.wild.Contains("cenchrus-clandestinus") ? 0.8f : 1f);
                    }).FirstOrDefault()),
                ZoomSweepPatch("kiawe", "kiawe",
                    cells.Where(c => c.canopies != null && c.canopies.Count > 0).OrderByDescending(c => c.canopies.Count).ThenBy(c => {
                        Vector2 d = new Vector2(c.x, c.z) - reportGround;
                        return d.sqrMagnitude;
                    }).FirstOrDefault()),
                ZoomSweepPatch("rock", "grass",
                    cells.Where(c => c.infrastructure != null && c.infrastructure.Count > 0 && (c.wild == null || c.wild.Count == 0)).OrderBy(c => {
                        Vector2 d = new Vector2(c.x, c.z) - reportGround;
                        return d.sqrMagnitude;
                    }).FirstOrDefault()),
                ZoomSweepPatch("road", "road",
                    cells.Where(c => c.roadside).OrderBy(c => {
                        Vector2 d = new Vector2(c.x, c.z) - reportGround;
                        return d.sqrMagnitude;
                    }).FirstOrDefault())
            };
            // A far patch 600 m outward: the far band's hillside.
            Vector2 hillside = reportGround - outward * 600f;
            List<Vector3> outline = new List<Vector3>();
            // Traces the sides of a 10 m square around the far point, with four points per side
            // starting at each side's corner. Side 0 covers x from -5 to 2.5 at z = -5, so no
            // corner repeats and the outline has 16 ground-height points.
            for (int side = 0; side < 4; side++)
            {
                for (int i = 0; i < 4; i++)
                {
                    float t = i / 4f;
                    (float dx, float dz) = side switch { 0 => (-5f + 10f * t, -5f), 1 => (5f, -5f + 10f * t), 2 => (5f - 10f * t, 5f), _ => (-5f, 5f - 10f * t) };
                    outline.Add(SiteFrame.ToUnity(hillside.x + dx, bootstrap.GroundY(hillside.x + dx, hillside.y + dz), hillside.y + dz));
                }
            }
            // The far patch is always added, unlike the cell patches.
            all.Add(new ZoomPatch { name = "hillside", kind = "far", outline = outline.ToArray(), centre = SiteFrame.ToUnity(hillside.x, bootstrap.GroundY(hillside.x, hillside.y), hillside.y) });
            // Null patches are dropped here, so a site that lacks a kind yields fewer patches.
            return all.Where(p => p != null).ToList();
        }

        // Every cell with a patch kind and an outline, and the uncovered
        // ground near the report point.
        List<System.ValueTuple<string, Vector3, Vector3[]>> ZoomSweepKinds(Vector2 reportGround)
        {
            // Collects each cell's kind, centre and boundary on the ground, followed by squares
            // for uncovered ground; the caller receives them all in one list.
            List<System.ValueTuple<string, Vector3, Vector3[]>> out_ = new List<System.ValueTuple<string, Vector3, Vector3[]>>();
            foreach (SiteData.Cell c in bootstrap.Site.CellsByIndex.Values)
            {
                List<string> wild = c.wild ?? new List<string>();
                // Precedence: the lawn species first, then canopies, then roadside, then
                // infrastructure (no kind), then any wild species (grass). A roadside cell with
                // the lawn species is therefore "lawn".
                string kind = wild.Contains("cenchrus-clandestinus") ? "lawn" : c.canopies != null && c.canopies.Count > 0 ? "kiawe"
                    : c.roadside ? "road" : c.infrastructure != null && c.infrastructure.Count > 0 ? null : wild.Count > 0 ? "grass" : null;
                // A cell needs a boundary of at least three points to form a polygon.
                if (kind != null && c.boundary != null && c.boundary.Count >= 3)
                {
                    out_.Add((kind, GroundPoint(c.x, c.z), c.boundary.Select(p => GroundPoint(p.x, p.z)).ToArray()));
                }
            }
            // Ground within a kilometre of the report point that no cell
            // covers.
            List<Vector2> cellPoints = bootstrap.Site.CellsByIndex.Values.Select(c => new Vector2(c.x, c.z)).ToList();
            // A grid at 60 m steps from -1500 to 1500 on each axis, 51 by 51 = 2601 points. A
            // point within 20 m of any cell centre (squared distance under 400) counts as covered.
            for (float x = -1500f; x <= 1500f; x += 60f)
            {
                for (float z = -1500f; z <= 1500f; z += 60f)
                {
                    Vector2 at = reportGround + new Vector2(x, z);
                    if ((at - reportGround).magnitude > 1000f || cellPoints.Any(p => (p - at).sqrMagnitude < 400f))
                    {
                        continue;
                    }
                    // Each uncovered point gets a 10 m square outline centred on it.
                    out_.Add(("outside", GroundPoint(at.x, at.y), new[] { GroundPoint(at.x - 5f, at.y - 5f), GroundPoint(at.x + 5f, at.y - 5f), GroundPoint(at.x + 5f, at.y + 5f), GroundPoint(at.x - 5f, at.y + 5f) }));
                }
            }
            return out_;
        }

        /// <summary>
        /// Projects the outline to viewport space and fails the whole outline if any point is at or
        /// behind the near plane or within 0.2 % of a screen edge. The polygon is in pixels of
        /// zoomSweepWidth by zoomSweepHeight, and on failure it is left only partly filled.
        /// </summary>
        bool ZoomSweepScreen(Camera camera, Vector3[] outline, out Vector2[] polygon)
        {
            polygon = new Vector2[outline.Length];
            for (int i = 0; i < outline.Length; i++)
            {
                Vector3 v = camera.WorldToViewportPoint(outline[i]);
                if (v.z <= camera.nearClipPlane || v.x < 0.002f || v.x > 0.998f || v.y < 0.002f || v.y > 0.998f)
                {
                    return false;
                }
                polygon[i] = new Vector2(v.x * zoomSweepWidth, v.y * zoomSweepHeight);
            }
            return true;
        }

        static string WorldDayLine(SiteSeasons seasons, uint seed, double? captureDay)
        {
            Calendar.Moment now = seasons.Moment;
            // The seed's own draw for the day, beside what the day shows.
            Rain.Weather draw = Rain.Day(seed, seasons.Site.climate, now.Day, seasons.ScaleTenths);
            List<string> flags = new List<string>();
            foreach (string flag in new[] { "-sunnyDay", "-cloudyDay", "-rainNow" })
            {
                if (LaunchArguments.Has(flag))
                {
                    flags.Add(flag);
                }
            }
            if (seasons.TutorialClearDay)
            {
                flags.Add("tutorial clear day");
            }
            // Minutes split into hours and minutes, so 845 reads 14:05.
            return $"SelfTest WORLD: day {DateText(now.Day)} (day number {now.Day}) at {now.Minute / 60:00}:{now.Minute % 60:00}, " +
                $"calendar from {DateText(seasons.Field.Day)}; draw {WeatherText(draw)} (seed {seed}, rain scale {seasons.ScaleTenths}); " +
                $"holds: weather {seasons.WeatherChoice}, month {(seasons.MonthChoice is int pinned ? Calendar.MonthWords[pinned - 1] : "the world's")}, " +
                $"sky date {(captureDay is double captured ? DateText((long)Math.Floor(captured)) : "the calendar's")}, " +
                $"flags {(flags.Count == 0 ? "none" : string.Join(" ", flags))}; " +
                "shows " + WeatherText(seasons.Today);
        }

        /// <summary>
        /// Converts a day number to a zero-padded year-month-day text.
        /// </summary>
        static string DateText(long day)
        {
            Calendar.Date d = Calendar.CivilDate(day);
            return $"{d.Year:0000}-{d.Month:00}-{d.Day:00}";
        }

        /// <summary>
        /// Rain takes precedence over cloud; a start of 390 minutes reads "rain from 06:30".
        /// </summary>
        static string WeatherText(Rain.Weather weather)
        {
            return !weather.Rain ? (weather.Cloudy ? "cloudy" : "sunny")
                : $"rain from {weather.Start / 60:00}:{weather.Start % 60:00}";
        }
    }
}
