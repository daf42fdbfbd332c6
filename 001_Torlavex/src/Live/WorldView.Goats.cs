/*
 * Keeps the goat herd, the fences and the plant and tree heights in the live view matched to the
 * server's snapshots. Goat and fence lists arrive as JSON arrays; ApplyGoats and ApplyFences
 * compare them against the dictionaries and id lists kept on the class and build, retire or
 * rebuild only what changed. Two collectors then read the same shared state (hexPlants,
 * lastRecords, canopies, fencePostIds, fenceSegmentKeys) to report obstacles: one for animals
 * inside chosen hexes, one as camera solids near an eye point. Height lookups combine drawn
 * plants, baked tables, one-off probes and the site's species catalog, each cached after its first
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Ground;
using Torlavex.Play;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using JsonObject = Newtonsoft.Json.Linq.JObject;
using Object = UnityEngine.Object;

namespace Torlavex.Live
{
    /// <summary>The goat herd and the working dogs, plus their dismissal and the "shoo" that scatters
    /// the goat nearest the pointer.</summary>
    public sealed partial class WorldView : IAnimalObstacleSource, IAnimalCoverSource, Torlavex.Play.IWorldView
    {
        /// <summary>Publishes what the animals must avoid inside the given hexes: plant stems the yard
        /// chickens walk around, mapped canopy trunks, decor, and the fence posts and fence runs that
        /// touch those hexes.</summary>
        public void CollectAnimalObstacles(IReadOnlyCollection<string> hexes, LiveObstacles.Builder into)
        {
            // A caller's HashSet is used as it is, with its own comparer; any other collection is
            // copied into an ordinal set so the Contains checks below stay cheap.
            var cells = hexes as HashSet<string> ?? new HashSet<string>(hexes, StringComparer.Ordinal);
            foreach (var index in cells)
            {
                if (hexPlants.TryGetValue(index, out var ids))
                {
                    foreach (var id in ids)
                    {
                        // A plant is only published when its last record, its owning cell and its
                        // drawn visual all exist, because the stem's position and radius need all
                        // three.
                        if (!lastRecords.TryGetValue(id, out var recordCell)) continue;
                        var record = recordCell.Item1;
                        if (!YardChickensWalkAround(record)) continue;
                        var cell = recordCell.Item2;
                        if (cell != null && plants.TryGetValue(id, out var visual))
                            into.Stem(cell.x + record.X, cell.z + record.Z, visual.WireStemRadius());
                    }
                }
                // Canopy ids hang off the cell, so a trunk is published in every requested hex
                // that lists the canopy, and only while it has a shown footprint.
                if (canopies != null && site.CellsByIndex.TryGetValue(index, out var atCell) && atCell.canopies != null)
                {
                    foreach (var id in atCell.canopies)
                    {
                        var shown = canopies.ShownFootprint(id);
                        if (shown is { } ground) into.Trunk(ground.X, ground.Z, ground.Radius);
                    }
                }
            }
            // Decor adds its own obstacles for the same set of hexes.
            DecorSpace.Active.Collect(cells, into);
            if (fencePostIds != null)
                foreach (var id in fencePostIds)
                    if (cells.Contains(id) && site.CellsByIndex.TryGetValue(id, out var postCell))
                        into.Post(postCell.x, postCell.z);
            // Segment keys join two cell ids with '|'. A run is kept when either end lies in the
            // requested hexes, so a fence that crosses the set's border still blocks animals on
            // the inside.
            if (fenceSegmentKeys != null)
                foreach (var key in fenceSegmentKeys)
                {
                    var ends = key.Split('|');
                    // Because && binds tighter than ||, this skips malformed keys and runs where
                    // neither end is requested.
                    if (ends.Length != 2 || !cells.Contains(ends[0]) && !cells.Contains(ends[1])) continue;
                    if (!site.CellsByIndex.TryGetValue(ends[0], out var a) || !site.CellsByIndex.TryGetValue(ends[1], out var b)) continue;
                    into.Fence(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
                }
        }

        /// <summary>
        /// Adds upright cylinders and flat segments near the eye for everything the camera must not
        /// pass through: plant stems, canopy trunks, fence posts, fence runs and decor.
        /// </summary>
        public void CollectPhotoSolids(Vector3 unityEye, float radius, Func<float, float, float> groundY, List<PhotoSolidCylinder> cylinders, List<PhotoSolidSegment> segments)
        {
            if (site?.cells == null) return;
            var (eyeX, eyeZ) = SiteFrame.FromUnity(unityEye);
            const float margin = 12f;
            // Cells are pre-filtered by centre distance with a 12-unit margin, so plants offset
            // from their cell still get tested; for radius 3 only cells within 15 units, squared
            // 225, are looked at.
            float nearSq = (radius + margin) * (radius + margin);
            foreach (var cell in site.cells)
            {
                float dx = cell.x - eyeX, dz = cell.z - eyeZ;
                if (dx * dx + dz * dz > nearSq) continue;
                string index = cell.index;
                if (hexPlants.TryGetValue(index, out var ids))
                    foreach (var id in ids)
                    {
                        if (!lastRecords.TryGetValue(id, out var recordCell)) continue;
                        var record = recordCell.Item1;
                        var owning = recordCell.Item2;
                        if (owning == null || !plants.TryGetValue(id, out var plant)) continue;
                        float stem = plant.WireStemRadius();
                        // Stems thinner than 0.05 and plants no taller than 0.15 add no solid.
                        if (stem < 0.05f) continue;
                        float x = owning.x + record.X, z = owning.z + record.Z;
                        float px = x - eyeX, pz = z - eyeZ;
                        float reach = radius + stem;
                        if (px * px + pz * pz > reach * reach) continue;
                        float ground = groundY(x, z);
                        float height = Mathf.Max(plant.DrawnHeight, plant.EasedHeight);
                        if (height <= 0.15f) continue;
                        var base3 = SiteFrame.ToUnity(x, ground, z);
                        // The cylinder starts half a unit below ground and stops at 70% of the
                        // larger of drawn and eased height; a 2-unit plant gives a solid up to
                        // ground + 1.4.
                        cylinders.Add(new PhotoSolidCylinder(base3.x, base3.z, stem, ground - 0.5f, ground + height * 0.7f));
                    }
                if (canopies != null && cell.canopies != null)
                    foreach (var id in cell.canopies)
                    {
                        var shown = canopies.ShownFootprint(id);
                        if (shown is not { } crown || crown.Radius < 0.05f) continue;
                        var trunk = LiveObstacles.TrunkRadius(crown.Radius);
                        float px = crown.X - eyeX, pz = crown.Z - eyeZ;
                        float reach = radius + trunk;
                        if (px * px + pz * pz > reach * reach) continue;
                        float ground = groundY(crown.X, crown.Z);
                        // Trunk height prefers the canopy's mapped height over the footprint's own
                        // and is never under 2; the solid stops at 65% of it.
                        float top = Mathf.Max(2f, canopies.Height(id) ?? crown.Height);
                        var axis = SiteFrame.ToUnity(crown.X, ground, crown.Z);
                        cylinders.Add(new PhotoSolidCylinder(axis.x, axis.z, trunk, ground - 0.5f, ground + top * 0.65f));
                    }
            }
            if (fencePostIds != null)
                foreach (var key in fencePostIds)
                {
                    if (!site.CellsByIndex.TryGetValue(key, out var post)) continue;
                    float px = post.x - eyeX, pz = post.z - eyeZ;
                    float reach = radius + EaseSeconds;
                    if (px * px + pz * pz > reach * reach) continue;
                    float ground = groundY(post.x, post.z);
                    var axis = SiteFrame.ToUnity(post.x, ground, post.z);
                    cylinders.Add(new PhotoSolidCylinder(axis.x, axis.z, 0.1f, ground - 0.5f, ground + 1.7f));
                }
            if (fenceSegmentKeys != null)
                foreach (var key in fenceSegmentKeys)
                {
                    var ends = key.Split('|');
                    if (ends.Length != 2 || !site.CellsByIndex.TryGetValue(ends[0], out var a) || !site.CellsByIndex.TryGetValue(ends[1], out var b)) continue;
                    // A run is tested with its end-to-end box widened on every side; an eye
                    // outside that box skips the run.
                    float minX = Mathf.Min(a.x, b.x) - radius - EaseSeconds, maxX = Mathf.Max(a.x, b.x) + radius + EaseSeconds;
                    float minZ = Mathf.Min(a.z, b.z) - radius - EaseSeconds, maxZ = Mathf.Max(a.z, b.z) + radius + EaseSeconds;
                    if (eyeX < minX || eyeX > maxX || eyeZ < minZ || eyeZ > maxZ) continue;
                    // The solid spans from the lower end's ground minus 0.5 up to the higher end's
                    // ground plus 1.7, so it covers sloped runs.
                    float low = Mathf.Min(groundY(a.x, a.z), groundY(b.x, b.z));
                    float high = Mathf.Max(groundY(a.x, a.z), groundY(b.x, b.z));
                    var u = SiteFrame.ToUnity(a.x, 0f, a.z);
                    var v = SiteFrame.ToUnity(b.x, 0f, b.z);
                    segments.Add(new PhotoSolidSegment(new Vector2(u.x, u.z), new Vector2(v.x, v.z), 0.08f, low - 0.5f, high + 1.7f));
                }
            // Decor reports each solid as two end points, a radius and a height. Ends closer than
            // 0.001 apart (squared 1e-6) count as a single cylinder, anything longer as a segment.
            DecorSpace.Active.CollectNear(new Vector2(eyeX, eyeZ), radius + 2f, (a, b, r, h) =>
            {
                float low = Mathf.Min(groundY(a.x, a.y), groundY(b.x, b.y));
                float high = Mathf.Max(groundY(a.x, a.y), groundY(b.x, b.y));
                var u = SiteFrame.ToUnity(a.x, 0f, a.y);
                var v = SiteFrame.ToUnity(b.x, 0f, b.y);
                if ((a - b).sqrMagnitude < 1e-6f)
                    cylinders.Add(new PhotoSolidCylinder(u.x, u.z, r, low - 0.5f, low + h));
                else
                    segments.Add(new PhotoSolidSegment(new Vector2(u.x, u.z), new Vector2(v.x, v.z), r, low - 0.5f, high + h));
            });
        }
        /// <summary>
        /// Tells the rock field to keep 0.35-unit clear zones around every post and run, all stored
        /// under the "fences" key; without an active rock field nothing is set.
        /// </summary>
        private void FenceKeepOuts(List<string> posts, List<string> segments)
        {
            var rocks = RockField.Active;
            if (rocks == null) return;
            var zones = new List<RockField.KeepOut>();
            foreach (var id in posts)
                if (site.CellsByIndex.TryGetValue(id, out var post))
                    zones.Add(RockField.KeepOut.Circle(post.x, post.z, 0.35f));
            foreach (var key in segments)
            {
                var ends = key.Split('|');
                if (ends.Length != 2 || !site.CellsByIndex.TryGetValue(ends[0], out var a) || !site.CellsByIndex.TryGetValue(ends[1], out var b)) continue;
                zones.Add(new RockField.KeepOut(new Vector2(a.x, a.z), new Vector2(b.x, b.z), 0.35f));
            }
            rocks.SetKeepOuts("fences", zones);
        }

        /// <summary>Builds the goats on <paramref name="list"/> and retires the ones no longer on it: a
        /// goat that can vanish and was shooed a moment ago runs off startled, one that can vanish
        /// walks out of the orchard when <paramref name="orchardWalkOut"/> is set, and everything else
        /// is destroyed.</summary>
        private void ApplyGoats(JArray list, bool orchardWalkOut = false)
        {
            using var perf = PerfMarkers.ApplyGoats.Auto();
            // The shared seenGoats set is cleared and reused, so its contents only hold for the
            // current snapshot.
            var liveIds = seenGoats;
            liveIds.Clear();
            if (list != null)
                foreach (var token in list)
                {
                    if (token is not JsonObject g) continue;
                    var id = (string)g["id"];
                    // The id counts as live even when no goat model exists and no visual is built,
                    // so the retirement pass below never touches it.
                    liveIds.Add(id);
                    if (!goats.TryGetValue(id, out var visual))
                    {
                        if (models.goat == null) continue;
                        goats[id] = visual = new GoatVisual(id, NewGoat(), highlightTemplate, models);
                    }
                    // Every snapshot overwrites the state of both new and existing goats.
                    visual.State = g;
                }
            // Gone ids are gathered into their own list first, because goats cannot be changed
            // while its keys are being enumerated.
            goneGoats.Clear();
            foreach (var id in goats.Keys)
                if (!liveIds.Contains(id)) goneGoats.Add(id);
            foreach (var id in goneGoats)
            {
                // A shoo only counts for 30 seconds; a goat that leaves 40 seconds after being
                // shooed takes one of the other branches.
                var shoo = shooed.TryGetValue(id, out var asked) && Time.realtimeSinceStartup - asked < 30f;
                if (goats[id].CanVanish && shoo)
                {
                    shooed.Remove(id);
                    vanishing.Add(goats[id]);
                    if (Ambience.Current is { } ambience)
                    {
                        var caller = goats[id].Caller(serverNow());
                        ambience.GoatStartled(in caller);
                    }
                }
                else if (orchardWalkOut && goats[id].CanVanish)
                {
                    goats[id].StartWalkOut(OrchardWalkOutDirection(goats[id]));
                    vanishing.Add(goats[id]);
                }
                else goats[id].Destroy();
                // In every branch the goat leaves goats. In the first two it lives on in
                // vanishing; in the third it has already been destroyed.
                goats.Remove(id);
            }
        }

        /// <summary>
        /// Points the walk-out from the goat toward the mean centre of the tutorial gap's hexes. A
        /// goat at (0,0) with the centre at (3,4) walks along (0.6,0.8). When no gap is known, no
        /// hex maps to a cell, or the goat is within 0.5 units of the centre (squared 0.25), it
        /// goes left.
        /// </summary>
        private Vector2 OrchardWalkOutDirection(GoatVisual goat)
        {
            var hexes = site?.tutorial?.gap?.hexes;
            if (hexes != null && hexes.Count > 0 && site.CellsByIndex != null)
            {
                var from = SiteFrame.FromUnity(goat.Root.transform.position);
                double sumX = 0, sumZ = 0;
                int count = 0;
                foreach (var index in hexes)
                    if (site.CellsByIndex.TryGetValue(index, out var cell))
                    {
                        sumX += cell.ExactX;
                        sumZ += cell.ExactZ;
                        count++;
                    }
                if (count > 0)
                {
                    var outward = new Vector2((float)(sumX / count - from.Item1), (float)(sumZ / count - from.Item2));
                    if (outward.sqrMagnitude > 0.25f) return outward.normalized;
                }
            }
            return Vector2.left;
        }

        public void ExpectDismiss(string dogId) { dogs?.ExpectDismiss(dogId); }

        /// <summary>Records that these goats were just shooed, so their departure plays as a startle.</summary>
        public void ExpectShoo(IEnumerable<string> ids)
        {
            herd?.ExpectShoo(ids);
            // Every id gets a fresh timestamp, and repeated shoos just refresh it.
            foreach (var id in ids) shooed[id] = Time.realtimeSinceStartup;
            // Pruning waits until more than 64 entries exist, then drops only those older than 30
            // seconds, so recent ones always survive.
            if (shooed.Count > 64)
                foreach (var id in shooed.Where(pair => Time.realtimeSinceStartup - pair.Value > 30f).Select(pair => pair.Key).ToList()) shooed.Remove(id);
        }

        /// <summary>True when the player shooed this goat within the last <paramref name="seconds"/>.</summary>
        public bool ShooAsked(string id, float seconds) { return shooed.TryGetValue(id, out var at) && Time.realtimeSinceStartup - at <= seconds; }

        /// <summary>
        /// Which instantiation path runs depends only on whether models.goatMaterial is set.
        /// </summary>
        private GameObject NewGoat() { return models.goatMaterial != null ? Object.Instantiate(models.goat, transform) : models.Instantiate(models.goat, transform); }
        /// <summary>
        /// An order-sensitive, ordinal comparison. A null id list never matches, so the first
        /// snapshot always runs the full fence update; a null array matches an empty list.
        /// </summary>
        private static bool SameIds(JArray items, List<string> ids)
        {
            if (ids == null) return false;
            int count = items?.Count ?? 0;
            if (count != ids.Count) return false;
            for (int i = 0; i < count; i++) if (!string.Equals((string)items[i], ids[i], StringComparison.Ordinal)) return false;
            return true;
        }
        private void ApplyFences(JArray posts, JArray segments)
        {
            using var fencesPerf = PerfMarkers.ApplyFences.Auto();
            // A real put-up or take-down is rare; the common snapshot is unchanged and needs no diff.
            if (SameIds(posts, fencePostIds) && SameIds(segments, fenceSegmentKeys)) return;
            var ids = posts?.Select(p => (string)p).ToList() ?? new List<string>();
            var ends = segments?.Select(s => (string)s).ToList() ?? new List<string>();
            var previous = new HashSet<string>((fencePostIds ?? new List<string>()).Concat(fenceSegmentKeys ?? new List<string>()), StringComparer.Ordinal);
            var next = new HashSet<string>(ids.Concat(ends), StringComparer.Ordinal);
            // What is left is every post id and segment key that was added or removed. Splitting
            // on '|' yields a post's own id or a run's two end cells, and each of those cells has
            // its ground marked dirty.
            previous.SymmetricExceptWith(next);
            foreach (var key in previous) foreach (var id in key.Split('|')) groundDirty.Add(id);
            fencePostSet.Clear(); fencePostSet.UnionWith(ids);
            // Only runs whose two ends both map to site cells are passed on as player lines.
            FenceClearance.SetPlayerLines(ends.Select(key => key.Split('|')).Where(ends => ends.Length == 2 && site.CellsByIndex.ContainsKey(ends[0]) && site.CellsByIndex.ContainsKey(ends[1]))
                .Select(ends => (new Vector2(site.CellsByIndex[ends[0]].x, site.CellsByIndex[ends[0]].z), new Vector2(site.CellsByIndex[ends[1]].x, site.CellsByIndex[ends[1]].z))));
            // The same keys in a new order fail SameIds but leave the difference empty, so the
            // meshes are rebuilt without flushing the ground.
            if (previous.Count > 0) FlushGround();
            fencePostIds = ids;
            fenceSegmentKeys = ends;
            // The counter goes up on every fence change that gets past the SameIds check.
            animalObstacles++;
            fenceMovement.Update(ids, ends);
            FenceKeepOuts(ids, ends);
            var meshes = FenceBuilder.Build(site, ids, ends, DrawnGround.OnWalkSurfaces(groundY));
            // The old meshes are destroyed before being replaced, so each rebuild does not leave a
            // pair of unused meshes behind.
            if (fencePosts.sharedMesh != null) Destroy(fencePosts.sharedMesh);
            if (fenceWires.sharedMesh != null) Destroy(fenceWires.sharedMesh);
            fencePosts.sharedMesh = meshes.Item1;
            fenceWires.sharedMesh = meshes.Item2;
            meshes.Item1.bounds = Grow(meshes.Item1.bounds);
            meshes.Item2.bounds = Grow(meshes.Item2.bounds);
        }
        /// <summary>
        /// Bounds.Expand adds to the full size, so each side grows by 1, 2 and 1 units.
        /// </summary>
        private static Bounds Grow(Bounds bounds)
        {
            bounds.Expand(new Vector3(2f, 4f, 2f));
            return bounds;
        }
        /// <summary>A species' suppressed lifetime in shade, read off the site's own catalog once the
        /// site carries stage times; a fixed fallback otherwise.</summary>
        private long ShadeLifetime(string species)
        {
            if (site?.catalogStageTimes != true) return 720000L;
            // The catalog is built once, on first use, and then kept in shadeCatalog.
            return ForestShade.SuppressedLifetimeMsOf((shadeCatalog ??= new SpeciesCatalog(site)).Get(species), true);
        }

        public float MatureHeight(string species)
        {
            // The first call reads and parses species-catalog.json into a dictionary cached in
            // matureHeight; later calls only look it up. Species missing from the file, or entries
            // without the field, give 4. If the read or parse throws, nothing is cached and the
            // next call tries again.
            return (matureHeight ?? (matureHeight = JsonObject.Parse(File.ReadAllText(Path.Combine(site.Directory, "species-catalog.json")))
                .GetValue("species", StringComparison.Ordinal)
                .OfType<JsonObject>()
                .ToDictionary(
                    e => (string)e["id"],
                    e => (float?)e["matureHeightMeters"] ?? 4f
                )))
                .GetValueOrDefault(species, 4f);
        }

        public float MatureSpread(string species)
        {
            // Same caching as MatureHeight, but its own dictionary and a default spread of 2.
            return (matureSpread ?? (matureSpread = JsonObject.Parse(File.ReadAllText(Path.Combine(site.Directory, "species-catalog.json")))
                .GetValue("species", StringComparison.Ordinal)
                .OfType<JsonObject>()
                .ToDictionary(
                    e => (string)e["id"],
                    e => (float?)e["matureSpreadMeters"] ?? 2f
                )))
                .GetValueOrDefault(species, 2f);
        }

        public float[] AuthoredHeights(string species)
        {
            if (species == null) return null;
            // Null results are cached too, so a species that cannot be measured is never probed
            // again.
            if (authoredHeights.TryGetValue(species, out var measured)) return measured;
            var model = models.SpeciesPrefab(species);
            var heights = vegetation != null ? PlantVisual.BakedHeights(species) : null;
            if (heights == null && PlantVisual.CanDraw(species, model, vegetation))
            {
                // When no baked table exists, a temporary plant is built, measured at stages 0 to
                // 4 and destroyed. Its heights are kept only if all five are positive.
                var probe = new PlantVisual("height probe", species, model, models, transform, model == null ? vegetation : null);
                var shown = new float[5];
                for (int stage = 0; stage < shown.Length; stage++) shown[stage] = probe.MeasureHeight(stage);
                probe.Destroy();
                if (Array.TrueForAll(shown, h => h > 0)) heights = shown;
            }
            authoredHeights[species] = heights;
            // Both lookup maps are replaced by copies that include the species rather than changed
            // in place, so a reference taken earlier keeps its old contents.
            knownCrowns = new Dictionary<string, float[]>(knownCrowns) { [species] = vegetation != null ? PlantVisual.BakedCrownRadii(species) : null };
            knownHeights = new Dictionary<string, float[]>(knownHeights) { [species] = heights };
            return heights;
        }

        public float[] KnownCrownRadii(string species)
        {
            return species != null && knownCrowns.TryGetValue(species, out var rungs) ? rungs : null;
        }

        public float[] PlantHeights(JObject plant)
        {
            var species = (string)plant?["species"];
            var id = (string)plant?["id"];
            // Heights measured on the drawn plant win, but only while its species matches the
            // record. After that come the baked heights for this id, and last the species-wide
            // authored heights.
            if (id != null && plants.TryGetValue(id, out var drawn) && drawn.Species == species)
            {
                var measured = drawn.StageHeights();
                if (measured != null) return measured;
            }
            var heights = vegetation != null ? PlantVisual.BakedHeights(species, id) : null;
            return heights ?? AuthoredHeights(species);
        }

        /// <summary>The tallest mapped canopy height of a pre-existing plant; null for anything else.</summary>
        public float? MappedHeight(PlantIndex.Plant plant)
        {
            if (plant is not { PreExisting: true } || canopies == null) return null;
            // Without a canopy id list, the plant's single canopy id gives the height.
            if (plant.CanopyIds == null) return canopies.Height(plant.CanopyId);
            float? tallest = null;
            foreach (var id in plant.CanopyIds)
            {
                var height = canopies.Height(id);
                // Canopies without a height are skipped; if none has one, the result stays null.
                if (height is { } height1 && (tallest == null || height1 > tallest)) tallest = height;
            }
            return tallest;
        }

        public float? MappedHeight(JsonObject plant)
        {
            // The JSON form needs a canopyIds array and has no single-id fallback.
            if ((bool?)plant?["preExisting"] != true || canopies == null || plant["canopyIds"] is not JArray ids) return null;
            float? tallest = null;
            foreach (var token in ids)
            {
                var height = canopies.Height((string)token);
                if (height is { } height1 && (tallest == null || height1 > tallest)) tallest = height;
            }
            return tallest;
        }

        public bool TryKnownHeights(string species, out float[] heights)
        {
            heights = null;
            return species != null && knownHeights.TryGetValue(species, out heights);
        }

        /// <summary>
        /// Goats are yielded lazily from three collections, so the live goats must not change while
        /// a caller is still enumerating.
        /// </summary>
        public IEnumerable<(string id, GameObject root, float lying)> GoatsDrawn()
        {
            foreach (var goat in goats.Values) yield return (goat.Id, goat.Root, goat.Lying);
            foreach (var goat in reviewGoats) yield return (goat.Id, goat.Root, goat.Lying);
            foreach (var goat in pastureGoats) yield return (goat.Id, goat.Root, goat.Lying);
        }

        /// <summary>
        /// Returns the nearest active goat whose combined renderer bounds the ray enters within
        /// maxDistance, or null. Because the test is &lt;=, an equal depth goes to the goat
        /// enumerated later.
        /// </summary>
        public string PickGoat(Ray ray, float maxDistance)
        {
            (string id, float depth) best = (null, maxDistance);
            foreach (var (id, goat) in goats)
            {
                if (!goat.Root.activeInHierarchy) continue;
                var beam = goat.Highlight != null ? goat.Highlight.transform : null;
                // Renderers under the highlight are left out, so the highlight does not enlarge
                // the pick box.
                var renderers = goat.Root.GetComponentsInChildren<Renderer>().Where(r => beam == null || !r.transform.IsChildOf(beam)).ToList();
                if (renderers.Count == 0) continue;
                var bounds = renderers[0].bounds;
                foreach (var r in renderers) bounds.Encapsulate(r.bounds);
                if (bounds.IntersectRay(ray, out float depth) && depth <= best.depth) best = (id, depth);
            }
            return best.id;
        }

        public List<string> GoatsInCell(string index, double now)
        {
            var inside = new List<string>();
            foreach (var (id, goat) in goats)
                if (goat.State != null && GoatMotion.CurrentHex(goat.State, now) == index) inside.Add(id);
            return inside;
        }
    }
}
