/*
 * Draws one colony snapshot and keeps the shared hooks that plant and decor code call back into.
 * Initialize must run first: it wires the dead-tree, decor, guard, cell, ecology, fence and wind
 * helpers to the same ground samplers and server clock, and registers a snapshot preparation step.
 * ShowWorld then records which plants the player made and applies the snapshot, while HoldWorlds
 * can hold incoming snapshots back and apply the latest one on release. Cover layout can be handed
 * to a work queue through static slots that only the bound view may clear. Review and pasture
 * goats are built from JSON motion states, and PreviewMove redraws a dragged plant from its last
 * remembered record.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Torlavex.Ground;
using Torlavex.Net;
using Torlavex.World;
using Torlavex.Vegetation;
using UnityEngine;
using UnityEngine.Rendering;
using Torlavex.Play;


namespace Torlavex.Live
{
    /// <summary>
    /// Draws the colony: each plant as one sim-driven visual, the fences for
    /// their current phase, and the few game-side things — goat, cursors,
    /// rings, markers — above that.
    /// </summary>
    public sealed partial class WorldView : MonoBehaviour, IAnimalObstacleSource, IAnimalCoverSource, IWorldView
    {
        public void Initialize(
            SiteData site,
            ModelLibrary models,
            MappedCanopies canopies,
            GroundBuilder ground,
            System.Func<float, float, float> groundY,
            System.Func<double> serverNow,
            Material litTemplate,
            Material ghostTemplate = null,
            Vegetation.VegetationRenderer vegetation = null,
            RestorationField restoration = null,
            RestorationField forestFloor = null)
        {
            // The field must be set before the dead-tree view below, which is only built when
            // vegetation is present.
            this.vegetation = vegetation;
            if (vegetation != null)
            {
                // Keyed on the same clock the plants read, so two canopies of
                // one species cannot be frames apart within a frame.
                vegetation.Clock = serverNow;
            }
            highlightTemplate = ghostTemplate;
            this.site = site;
            this.models = models;
            this.canopies = canopies;
            this.groundY = groundY;
            this.serverNow = serverNow;
            // Kept as a field, while the raw groundY is still passed on to the dead-tree view and
            // used as the fallback in the samplers below.
            standY = DrawnGround.Standing(groundY);
            if (vegetation != null)
            {
                // Dead trees exist only alongside a vegetation renderer; the raw ground field is
                // read lazily through the lambda, so a null ground gives null rather than failing
                // here.
                deadTrees = new DeadTreeView(site, models, transform, vegetation, groundY, serverNow, () => ground?.RawField)
                {
                    Canopies = canopies,
                    Crowns = CrownShyness.Off ? null : crowns,
                    ShadeLifetimeOf = key => ShadeLifetime(key),
                };
            }
            if (deadTrees != null)
            {
                // Subscribed only when the dead-tree view exists, so OnTreeCrashed never fires on
                // a view built without vegetation.
                deadTrees.Crashed += OnTreeCrashed;
            }
            // Height sampler for walkable things: a built surface near the point wins, and the
            // terrain is used only where that sample is null or there is no surface.
            Func<float, float, float> onWorld = DrawnGround.OnWalkSurfaces((x, z) =>
            {
                float? built = DrawnGround.Surface?.SampleNear(x, z);
                return built.HasValue ? built.Value : groundY(x, z);
            });
            decor = new DecorView(
                transform,
                site,
                onWorld,
                serverNow,
                litTemplate,
                ghostTemplate,
                (id, canopyIds) =>
                {
                    Vector3 foot;
                    float height;
                    float radius;
                    // Turns the out-parameter lookup into a tuple for the decor view; a miss comes
                    // back as false with a zero foot, height and radius.
                    return PlantExtent(id, canopyIds, out foot, out height, out radius)
                        ? ValueTuple.Create(true, foot, height, radius)
                        : ValueTuple.Create(false, Vector3.zero, 0f, 0f);
                },
                id =>
                {
                    Vector3 foot;
                    Vector3 rail;
                    float radius;
                    float yFraction;
                    return RibbonMount(id, out foot, out rail, out radius, out yFraction)
                        ? ValueTuple.Create(true, foot, rail, radius)
                        : ValueTuple.Create(false, Vector3.zero, Vector3.zero, 0f);
                });
            decor.TreeSurface = id =>
            {
                Vegetation.BarkSurface surface;
                return BarkSurfaceOf(id, out surface)
                    ? ValueTuple.Create(true, surface)
                    : ValueTuple.Create(false, default(Vegetation.BarkSurface));
            };
            decor.TreeFoot = id =>
            {
                PlantVisual visual;
                Vegetation.BarkSurface surface;
                float radius;
                float yFraction;
                // Short-circuits: a null id or a plant with no host visual gives false without
                // asking the visual for its bark foot.
                return id != null
                    && (visual = HostVisual(id)) != null
                    && visual.BarkFootNow(out surface, out radius, out yFraction)
                    ? ValueTuple.Create(true, surface, radius, yFraction)
                    : ValueTuple.Create(false, default(Vegetation.BarkSurface), 0f, 0f);
            };
            decor.TreeWind = id =>
            {
                // A missing host wind becomes a null nullable, not a zeroed wind struct.
                return HostWindOf(id, out Vegetation.CopyWindData wind)
                    ? wind
                    : default(Vegetation.CopyWindData?);
            };
            decor.Models = models;
            decor.PlantCopies = vegetation;
            // Flower copies need both a renderer and the flower switch; otherwise decor.Copies
            // stays unset and OnDestroy's release of it is skipped.
            if (vegetation != null && FlowerCopies.On)
            {
                decor.Copies = new FlowerCopies(vegetation);
            }
            // A static slot shared by every view; OnDestroy clears it only while it still points
            // at this decor's report.
            Vegetation.VegetationHealth.Flowers = decor.FlowerReport;
            // Like onWorld but sampling the far surface, so distant decor and guards rest on the
            // same heights as the far ground.
            decor.FarGroundY = DrawnGround.OnWalkSurfaces((x, z) =>
            {
                float? far = DrawnGround.Surface?.SampleFar(x, z);
                return far.HasValue ? far.Value : groundY(x, z);
            });
            guards = new GuardModels(site, onWorld, models?.foliageTemplate)
            {
                FarGroundY = decor.FarGroundY,
            };
            using (PerfMarkers.Load("ViewCells").Auto())
            {
                // Cell looks are built from the site, ground, both restoration fields and the
                // site's ground health under the current profile; the marker times just this
                // build.
                Cells = new CellAppearance(site, ground, restoration, GroundHealth.For(site, GroundProfile.Current), forestFloor);
            }
            using (PerfMarkers.Load("ViewEcology").Auto())
            {
                ecology = new PlantEcology(site);
            }

            fenceWood = FenceBuilder.PostMaterial();
            fenceWire = FenceBuilder.WireMaterial();
            fencePosts = MeshChild("Fence posts", fenceWood);
            // MeshChild leaves shadows off; posts turn them on here, while wires stay without
            // shadows.
            fencePosts.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.On;
            fenceWires = MeshChild("Fence wires", fenceWire);
            FenceView.Register();
            using (PerfMarkers.Load("ViewFenceIndex").Auto())
            {
                fenceMovement = new FenceMovementIndex(site.CellsByIndex);
            }

            // A wind pool is made when there is no vegetation renderer, when -eucalyptusRig is
            // "on", or when the eucalyptus species is missing or its source does not start with
            // "tree-generator:"; otherwise wind stays unset.
            if (vegetation == null || LaunchArguments.Value("-eucalyptusRig") == "on"
                || !(VegetationSpecies.Load(VegetationSpecies.PlantKey("eucalyptus-deglupta"))?.source?
                    .StartsWith("tree-generator:") ?? false))
            {
                using (PerfMarkers.Load("ViewWind").Auto())
                {
                    wind = PlantWindPool.Create(models, transform);
                }
            }

            using (PerfMarkers.Load("ViewCatalog").Auto())
            {
                // These lookups run here inside the ViewCatalog marker, so their time is counted
                // under it during setup.
                MatureHeight("");
                MatureSpread("");
                deadTrees?.Soft("");
                ShadeLifetime("");
            }

            // The step only prepares decor for a world whose digest is full; a partial digest
            // skips it.
            prepareStep = world =>
            {
                if (DigestFor(world).Full)
                {
                    decor?.Prepare(world);
                }
            };
            // The same delegate instance is kept in prepareStep so OnDestroy can remove exactly
            // this registration.
            SnapshotPreparation.Add("plants", prepareStep);
        }

        void HoldShown()
        {
            // Holding the world already held would release and re-take it for nothing, so a repeat
            // call returns early.
            if (ReferenceEquals(World, showHeld))
            {
                return;
            }
            // Any earlier hold is released before a new one is taken, so at most one world is held
            // at a time.
            LetGoShown();
            showHeld = World;
            // With no world, or no Hold handler, nothing is held and the release stays null.
            showRelease = World != null ? Hold?.Invoke(World) : null;
        }

        void LetGoShown()
        {
            // Invoke the release before clearing, then forget the held world so HoldShown will
            // take a fresh hold next time.
            showRelease?.Invoke();
            showRelease = null;
            showHeld = null;
        }

        void Awake()
        {
            LeakCensus.Track(this);
            // Only a view that wakes while no live view holds the static slots binds them; it owns
            // them until its own OnDestroy unbinds them.
            if (!(PlantVisual.CoverSlots?.Target is WorldView bound && bound != null))
            {
                BindCoverSlots(this);
            }
        }

        /// <summary>
        /// The cover-sprite seams every plant view reads through, kept to whichever
        /// view stands — a second in-scene WorldView (a test rig) must not redirect
        /// the colony's covers onto itself.
        /// </summary>
        public static void BindCoverSlots(WorldView view)
        {
            PlantVisual.CoverSlots = view.CoverSlotsOf;
            PlantVisual.DeferCoverLayout = view.DeferCoverLayout;
            CoversWaiting = view.CountCoversDue;
        }

        int CountCoversDue()
        {
            // Bound as a method group so UnbindCoverSlots can recognise this view as the
            // delegate's target.
            return CoversDue;
        }

        /// <summary>The HUD's reading of the cover spool.</summary>
        public static Func<int> CoversWaiting { get; private set; }

        /// <summary>
        /// True queues the plant's cover layout for the workers; false leaves the
        /// synchronous path in charge. A still-provisional plant, or one drawn from
        /// the player's prediction, is never queued.
        /// </summary>
        bool DeferCoverLayout(string id)
        {
            // Spooling off, no workers, or a player-made or predicted plant all leave layout
            // synchronous.
            if (!SpoolCovers || !Workers.Available || provisional.Contains(id) || drawnPredicted.Contains(id))
            {
                return false;
            }
            // Already waiting: report queued without adding a second queue entry.
            if (coversDue.Contains(id)) return true;
            // A plant deferred once and no longer waiting is not queued again; for example "p1"
            // queues on its first call, answers true while still due, and answers false after it
            // leaves coversDue.
            if (!coversDeferred.Add(id)) return false;
            coversDue.Add(id);
            coverQueue.Add(id);
            return true;
        }

        public static void UnbindCoverSlots(WorldView view)
        {
            // Each slot is cleared only when its delegate targets this view, so destroying a
            // second view leaves the bound view's slots alone.
            if (PlantVisual.CoverSlots?.Target is WorldView slots && slots == view)
            {
                PlantVisual.CoverSlots = null;
            }
            if (PlantVisual.DeferCoverLayout?.Target is WorldView due && due == view)
            {
                PlantVisual.DeferCoverLayout = null;
            }
            if (CoversWaiting?.Target is WorldView waiting && waiting == view)
            {
                // Reset to a zero counter instead of null, so a reader can keep calling it.
                CoversWaiting = () => 0;
            }
        }

        void OnDestroy()
        {
            UnbindCoverSlots(this);
            // The shown-world hold and the later release are both let go before the helpers are
            // torn down.
            LetGoShown();
            laterRelease?.Invoke();
            laterRelease = null;
            decor?.Copies?.Release();
            // Only cleared while the static still points at this decor's report; another view's
            // report is left in place.
            if (decor != null && VegetationHealth.Flowers == decor.FlowerReport)
            {
                VegetationHealth.Flowers = null;
            }
            AmbientSpace.Clear();
            if (prepareStep != null)
            {
                // prepareStep is null when Initialize never ran, so there is nothing to remove.
                SnapshotPreparation.Remove(prepareStep);
            }
            Cells?.Dispose();
            herd?.Destroy();
            dogs?.Destroy();
            planFlags?.Destroy();
            deadTrees?.Clear();
            guards?.Clear();
            decor?.Clear();
            if (decor != null)
            {
                Torlavex.World.SceneScan.Unregister(decor);
            }
        }

        /// <summary>
        /// Milliseconds the goat update took.
        /// </summary>
        public static double GoatUpdateMs { get; private set; }

        public void AddReviewGoats(IEnumerable<string> cells)
        {
            // Without a goat model no review goats are made at all.
            if (models.goat == null)
            {
                return;
            }
            int number = 0;
            foreach (string cell in cells)
            {
                // Ids count from zero on every call; each goat stands still on its cell with no
                // next cell and no motion.
                string id = "review-goat-" + (number++);
                GoatVisual review = new GoatVisual(id, NewGoat(), highlightTemplate, models) { Review = true };
                review.State = new JObject { ["id"] = id, ["currentIndex"] = cell, ["nextIndex"] = null };
                reviewGoats.Add(review);
            }
        }

        /// <summary>
        /// A review animal walking from one point to another, optionally by way of a leap.
        /// </summary>
        public GameObject AddWalkingReviewGoat(
            string cell,
            Vector2 from,
            Vector2 to,
            double departAt,
            float speed,
            string gait = "walk",
            Vector2? leapAt = null)
        {
            if (models.goat == null)
            {
                return null;
            }
            // The id uses the current list count, which includes goats added by AddReviewGoats.
            string id = "review-walker-" + reviewGoats.Count;
            // Path length in world units: from (0,0) to (3,4) is 5; with a leap at (3,0) it is 3 +
            // 4 = 7.
            float length = leapAt == null
                ? Vector2.Distance(from, to)
                : Vector2.Distance(from, leapAt.Value) + Vector2.Distance(leapAt.Value, to);
            GoatVisual review = new GoatVisual(id, NewGoat(), highlightTemplate, models) { Review = true };
            JArray points = leapAt == null
                ? new JArray(new JArray(from.x, from.y), new JArray(to.x, to.y))
                : new JArray(
                    new JArray(from.x, from.y),
                    new JArray(leapAt.Value.x, leapAt.Value.y),
                    new JArray(to.x, to.y));
            // Both path ends are the same cell; the arrival is departAt plus length over speed in
            // milliseconds, so length 5 at speed 1 arrives 5000 after departure.
            JObject motion = new JObject
            {
                ["id"] = id + "-walk",
                ["gait"] = gait,
                ["path"] = new JArray(cell, cell),
                ["departedAt"] = departAt,
                ["arrivalTimes"] = new JArray(departAt + length / speed * 1000f),
                ["distances"] = new JArray(length),
                ["points"] = points,
            };
            if (leapAt != null)
            {
                // The flag is what tells the climbing sample apart from a wall the
                // leap clears; without it a barrier animal stops dead on the edge.
                motion["jump"] = "review";
            }
            review.State = new JObject
            {
                ["id"] = id,
                ["currentIndex"] = cell,
                ["nextIndex"] = null,
                ["motion"] = motion,
            };
            reviewGoats.Add(review);
            return review.Root;
        }

        /// <summary>Lays a review animal down, or stands it back up.</summary>
        public void SetReviewGoatLying(GameObject root, bool lie)
        {
            foreach (GoatVisual goat in reviewGoats)
            {
                // Every review goat with this root is set; a root not in the list changes nothing.
                if (goat.Root == root) goat.ReviewLies = lie;
            }
        }

        public GoatLeap ReviewGoatLeap(GameObject root, double now)
        {
            foreach (GoatVisual goat in reviewGoats)
            {
                // Only a goat with a motion whose sample at now has a distance yields a leap;
                // otherwise the default GoatLeap comes back.
                if (goat.Root == root && goat.State?["motion"] is JObject motion
                    && GoatMotion.SampleAt(goat.State, now).Distance is double along)
                {
                    return GoatLeap.At(motion, along, 1f);
                }
            }
            return default(GoatLeap);
        }

        /// <summary>True once the goat model is loaded.</summary>
        public bool ReviewGoatsReady { get { return models?.goat != null; } }

        /// <summary>
        /// A standing review animal at a world point, facing somewhere else, so a
        /// capture can put the chase it is recording in frame.
        /// </summary>
        public GameObject AddStandingReviewGoat(Vector2 at, Vector2 facing)
        {
            // A point outside every cell gives no goat and a null result.
            string cell = CellLocator.For(site).Find(at.x, at.y)?.index;
            if (cell == null)
            {
                return null;
            }
            // Set off a minute ago on a short walk in, so it already stands at the point.
            GameObject root = AddWalkingReviewGoat(cell, at - facing.normalized * 0.05f, at, serverNow() - 60000.0, 1f);
            if (root != null)
            {
                reviewGoats[reviewGoats.Count - 1].Face(facing);
            }
            return root;
        }

        public void RemoveReviewGoats(ICollection<GameObject> roots)
        {
            // Walking backwards keeps RemoveAt from shifting entries still to be checked.
            for (int index = reviewGoats.Count - 1; index >= 0; index--)
            {
                if (roots.Contains(reviewGoats[index].Root))
                {
                    // Each matching goat is destroyed before leaving the list; roots not found
                    // here are ignored.
                    reviewGoats[index].Destroy();
                    reviewGoats.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// What the plant is doing with its crown just now — whether it is in
        /// the hands of a growing or shrinking motion, the weight left at the anchor,
        /// and the point the motion puts under it — or null when nothing is being drawn
        /// there. Reads what is on the ground this frame; nothing is advanced.
        /// </summary>
        public ValueTuple<bool, float, Vector3>? PlantPerchState(string plantId)
        {
            // Null when the id is null or the plant has no own visual, such as a plant drawn only
            // as a canopy copy.
            return plantId != null && plants.TryGetValue(plantId, out PlantVisual visual)
                ? visual.PerchState
                : default(ValueTuple<bool, float, Vector3>?);
        }

        /// <summary>
        /// Where on an established plant's crown a bird may settle now: the
        /// branch points and the blooms.
        /// </summary>
        public ValueTuple<int, int> PlantPerches(string plantId, Vector3[] perches, Vector3[] blooms)
        {
            // A plant without its own visual reports zero perches and zero blooms.
            return plants.TryGetValue(plantId, out PlantVisual visual) ? visual.WorldPerches(perches, blooms) : ValueTuple.Create(0, 0);
        }

        /// <summary>
        /// The ground foot of a plant drawn only as a canopy copy — not as its own
        /// visual. False when the id is null, the plant has its own visual, or it
        /// has no canopy.
        /// </summary>
        public bool MapTreeFoot(string plantId, out Vector3 foot)
        {
            foot = default(Vector3);
            // Only a plant without its own visual is looked up among canopy copies, using the
            // tallest one's foot.
            return plantId != null
                && !plants.ContainsKey(plantId)
                && TallestCanopyOf(plantId, out int copy)
                && vegetation.CopyExtent(copy, out foot, out float _, out float _);
        }

        /// <summary>
        /// The perch point of a plant's crown — from its own visual or from its
        /// tallest canopy copy — for the barn owl to land on. False when there is none.
        /// </summary>
        public bool TreeOwlPerch(string plantId, out Vector3 perch)
        {
            perch = default(Vector3);
            if (plantId == null)
            {
                return false;
            }
            // A plant's own visual is asked first; only a canopy-only plant falls back to its
            // tallest copy.
            if (plants.TryGetValue(plantId, out PlantVisual visual))
            {
                return visual.WorldOwlPerch(out perch);
            }
            return TallestCanopyOf(plantId, out int copy)
                && vegetation.CopyOwlPerch(copy, out perch);
        }

        void LoadPastureGoats()
        {
            if (models?.goat == null || site == null)
            {
                return;
            }
            // Set before the load, so the flag is already on when the load throws or finds no
            // pasture.
            pastureLoaded = true;
            try
            {
                pasture = PastureGoats.Load(site.siteId);
            }
            catch (Exception exception)
            {
                // A duplicate name or a bad placement must not stand up the colony
                // without any goat at all. Say so and show none.
                Debug.LogError("Pasture goats for " + site.siteId + " are broken, so none show: " + exception.Message);
                return;
            }
            if (pasture == null)
            {
                return;
            }
            // One visual per pasture entry, with no highlight material, flagged as pasture.
            for (int index = 0; index < pasture.Count; index++)
            {
                // An empty state, so the motion reader stands it up on its cell
                // until the worker's pass has laid the animal out.
                pastureGoats.Add(new GoatVisual(pasture.Id(index), NewGoat(), null, models)
                {
                    State = new JObject(),
                    Pasture = true,
                });
            }
        }

        /// <summary>
        /// The review animal standing on a cell, so a capture can aim at what the
        /// player is seeing. Null when nothing is drawn on it.
        /// </summary>
        public GameObject ReviewGoat(string cell)
        {
            foreach (GoatVisual goat in reviewGoats)
            {
                // The first review goat whose current cell matches wins; walking review goats
                // carry their cell here too.
                if ((string)goat.State?["currentIndex"] == cell)
                {
                    return goat.Root;
                }
            }
            return null;
        }


        /// <summary>
        /// Hands the animals and the fences a specific render layer each.
        /// Idempotent: the children carry no layer status of their own, so this just assigns.
        /// </summary>
        public void SetCreatureLayers(int goatLayer, int fenceLayer)
        {
            // GetComponentsInChildren with true includes the root itself and inactive children, so
            // hidden parts get the layer as well.
            void Assign(Transform root, int layer)
            {
                foreach (Transform node in root.GetComponentsInChildren<Transform>(true))
                {
                    node.gameObject.layer = layer;
                }
            }

            // Live, fading, review and pasture goats all take the goat layer; only the two fence
            // meshes take the fence layer.
            foreach (GoatVisual live in goats.Values)
            {
                Assign(live.Root.transform, goatLayer);
            }
            foreach (GoatVisual fading in vanishing)
            {
                Assign(fading.Root.transform, goatLayer);
            }
            foreach (GoatVisual review in reviewGoats)
            {
                Assign(review.Root.transform, goatLayer);
            }
            foreach (GoatVisual pastured in pastureGoats)
            {
                Assign(pastured.Root.transform, goatLayer);
            }
            Assign(fencePosts.transform, fenceLayer);
            Assign(fenceWires.transform, fenceLayer);
        }

        MeshFilter MeshChild(string name, Material material)
        {
            GameObject child = new GameObject(name);
            // Parented without keeping world position, so the child sits at this view's origin.
            child.transform.SetParent(transform, false);
            MeshRenderer renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            return child.AddComponent<MeshFilter>();
        }

        /// <summary>
        /// Draws the colony for <paramref name="world"/>. A plant whose id is in
        /// <paramref name="provisional"/> is one the player made; the set is kept
        /// in <see cref="ProvisionalPlants"/>.
        /// </summary>
        public void ShowWorld(JObject world, IReadOnlyCollection<string> provisional)
        {
            // The player-made set is replaced, not merged: ids missing from this call stop being
            // provisional.
            this.provisional.Clear();
            if (provisional != null)
            {
                this.provisional.UnionWith(provisional);
            }
            ApplySnapshot(world);
            // Cell appearance is flushed after the snapshot is applied, so cell changes from this
            // world are drawn together.
            Cells.Flush();
        }

        public IReadOnlyCollection<string> ProvisionalPlants { get { return provisional; } }

        /// <summary>Whether a plant's drawn shape is one the player made — so not the wire's to decide.</summary>
        public bool IsProvisional(string id)
        {
            return id != null && provisional.Contains(id);
        }

        bool PredictionAnswered(string id)
        {
            // True for a plant drawn from prediction that is no longer player-made, meaning the
            // wire now decides it.
            return drawnPredicted.Contains(id) && !provisional.Contains(id);
        }

        /// <summary>
        /// Records a plant that is now one the player made or one the wire has
        /// decided, so the next world leaves it as it stands — or hands it over.
        /// </summary>
        void NotePredicted(string id)
        {
            // A player-made plant is remembered as predicted; one remembered before but no longer
            // player-made moves to answeredNow, and one never predicted changes nothing.
            if (provisional.Contains(id))
            {
                drawnPredicted.Add(id);
            }
            else if (drawnPredicted.Remove(id))
            {
                answeredNow.Add(id);
            }
        }

        /// <summary>
        /// Test rig only: hold worlds out of the drawing, so a recording is paced
        /// by what it records rather than by what arrived.
        /// </summary>
        public void HoldWorlds(bool on)
        {
            holdWorldsForTest = on;
            if (on)
            {
                // Turning holding on takes a hold on the shown world and does nothing else.
                HoldShown();
                return;
            }
            // While a show or a cover refresh is under way, releasing only clears the flag; the
            // withheld world is not applied yet.
            if (showing != null || coverRefresh != null)
            {
                return;
            }
            // Let go: a world the rig withheld is applied now rather than swallowed.
            if (newerWhileShowing is JObject newer)
            {
                newerWhileShowing = null;
                // HeldApplies counts each world applied on release.
                HeldApplies++;
                ApplySnapshot(newer);
                Cells?.Flush();
            }
            // The shown world is let go only when nothing is being shown and no remaining world is
            // pending.
            if (showing == null && restOfWorld == null)
            {
                LetGoShown();
            }
        }

        /// <summary>
        /// Draws <paramref name="plantId"/> at <paramref name="offset"/> — or, with a
        /// null id, hands the plant back to what the world says. A preview, not a move:
        /// asking nothing of anyone, so the tile UI can show where a plant is headed.
        /// Only the drafted plant and the one drafted before it are redrawn.
        /// </summary>
        public void PreviewMove(string plantId, SiteData.Cell cell, Vector2 offset)
        {
            // The earlier draft's id is read before moveDraft is replaced, so that plant can be
            // redrawn back at its world position.
            string previous = moveDraft?.Item1;
            moveDraft = plantId != null
                ? new ValueTuple<string, SiteData.Cell, Vector2>(plantId, cell, offset)
                : default(ValueTuple<string, SiteData.Cell, Vector2>?);
            // Both the old and the new draft plant are redrawn; the same id given twice is simply
            // redrawn twice.
            foreach (string id in new[] { previous, plantId })
            {
                // Only plants with their own visual and a remembered record can be redrawn; others
                // wait for the next world.
                if (id != null && plants.TryGetValue(id, out PlantVisual visual) && lastRecords.TryGetValue(id, out ValueTuple<PlantVisual.Record, SiteData.Cell> remembered))
                {
                    visual.Apply(Drafted(remembered.Item1), remembered.Item2, groundY);
                    // The crown is tracked again after the redraw, so it follows the drafted
                    // position.
                    TrackCrown(id, visual);
                }
            }
        }

        /// <summary>
        /// <paramref name="record"/>, but with where the player is putting its plant
        /// rather than where the world has it — only the drafted plant is touched.
        /// </summary>
        PlantVisual.Record Drafted(PlantVisual.Record record)
        {
            ValueTuple<string, SiteData.Cell, Vector2>? draft = moveDraft;
            // Records of any plant other than the draft, or with no draft at all, come back
            // unchanged.
            if (draft is null || draft.Value.Item1 != record.Id)
            {
                return record;
            }
            // The offset's x becomes the record's X and its y becomes Z; the draft's cell is not
            // applied here.
            record.X = draft.Value.Item3.x;
            record.Z = draft.Value.Item3.y;
            return record;
        }
    }
}
