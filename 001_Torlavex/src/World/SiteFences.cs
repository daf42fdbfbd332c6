/*
 * Reads a site's fence definitions from its overrides JSON and checks their style, points, spacing
 * and gates, then turns each rendered fence into geometry. BuildOverFrames first finds, on a
 * worker, the trunks near each wired fence. It then draws one fence at a time, yielding once a
 * frame's ten milliseconds are spent, and records every rendered fence's segments in
 * ActiveSegments. Rail, board, pasture-post and gate geometry goes into the shared BuildingMesh,
 * while line-fence posts and wires get child objects whose filters are kept in a static list.
 * ApplyRemoved, SetPlantTrunks and UseDrawnMapTrunks mark those entries dirty, and Flush rebuilds
 * their meshes in place; Forget clears the list and the segments before a new pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Torlavex.Live;
using Torlavex.World.Buildings;
using Debug = UnityEngine.Debug;

namespace Torlavex.World
{
    /// <summary>
    /// The fences of a site, read from its overrides file, and the building of
    /// their posts, wires, rails, boards and gates.
    /// </summary>
    public static class SiteFences
    {
        /// <summary>
        /// A null or empty site id, or a site with no overrides file, gives an empty list rather
        /// than an error; errors from reading or validating an existing file reach the caller.
        /// </summary>
        public static List<SiteFence> Load(string siteId)
        {
            var path = Path.Combine(StreamingFiles.Root, "Torlavex", "SiteOverrides", siteId + ".json");
            if (string.IsNullOrEmpty(siteId) || !File.Exists(path))
                return new List<SiteFence>();
            return FromJson(SiteOverrides.Read(path), path);
        }

        /// <summary>
        /// TPostHeight is also the segment height used when a fence's Height is zero or less.
        /// RailSpacing sets the panel length of rail and board fences and how far a gate's second
        /// post stands from the opening.
        /// </summary>
        public const float TPostHeight    = 1.35f;
        public const float RailPostHeight = 1.1f;
        public const float RailHeight     = 0.95f;
        public const float RailSpacing    = 2.4f;

        /// <summary>
        /// Missing fields take defaults: style post-and-wire, open, rendered, 1.8 m tall, posts
        /// every 3 m. Any failed check throws InvalidDataException naming the file and the fence
        /// id, and no fences are returned.
        /// </summary>
        public static List<SiteFence> FromJson(JObject document, string path)
        {
            var fences = new List<SiteFence>();
            // A document with no "fences" array yields an empty list.
            foreach (var item in document["fences"] ?? new JArray())
            {
                var f = new SiteFence
                {
                    Id      = (string)item["id"],
                    Points  = new List<Vector2>(),
                    Style   = (string)item["style"] ?? "post-and-wire",
                    Closed  = (bool?)item["closed"] ?? false,
                    Rendered = (bool?)item["rendered"] ?? true,
                    Height  = (float?)item["heightMeters"] ?? 1.8f,
                    Spacing = (float?)item["postSpacingMeters"] ?? 3f,
                };
                // The style is checked before the points are read, so an unknown style is reported
                // even when the points are also bad.
                if (Array.IndexOf(SiteFence.Styles, f.Style) < 0)
                    throw new InvalidDataException($"{path}: fence {f.Id} has style '{f.Style}'. Use {string.Join(", ", SiteFence.Styles)}.");
                foreach (var point in item["points"] ?? new JArray())
                    f.Points.Add(new Vector2((float)point["x"], (float)point["z"]));
                if (f.Points.Count < 2) throw new InvalidDataException($"{path}: fence {f.Id} needs at least 2 points.");
                // Spacing under one metre is refused, so the panel counts worked out from it stay
                // modest.
                if (f.Spacing < 1) throw new InvalidDataException($"{path}: fence {f.Id} needs postSpacingMeters of 1 or more.");
                // A gate without widthMeters is 3.6 m wide on chain-link and 4.9 m wide on every
                // other style.
                var defaultGate = f.Style == "chain-link" ? 3.6f : 4.9f;
                foreach (var gate in item["gates"] ?? new JArray())
                {
                    // Gates and GateLeaves are filled in step, so entry i of each describes the
                    // same gate; LeavesAt relies on that pairing.
                    f.Gates.Add((new Vector2((float)gate["x"], (float)gate["z"]), (float?)gate["widthMeters"] ?? defaultGate));
                    var leaves = (int?)gate["leaves"] ?? 1;
                    var open = (float?)gate["openDegrees"] ?? 0;
                    // A gate needs one or two leaves and a swing between -180 and 180 degrees
                    // inclusive.
                    if (leaves < 1 || leaves > 2 || Mathf.Abs(open) > 180)
                        throw new InvalidDataException($"{path}: fence {f.Id} has a gate with leaves {leaves} and openDegrees {open}; use 1 or 2 leaves and -180 to 180 degrees.");
                    f.GateLeaves.Add((leaves, open));
                }
                fences.Add(f);
            }
            return fences;
        }

        /// <summary>
        /// Builds every fence at once; see BuildOverFrames.
        /// <paramref name="trunks"/> are the tree trunks on this site, which
        /// the wired styles keep their posts and wires clear of.
        /// </summary>
        public static void Build(IReadOnlyList<SiteFence> fences, BuildingMesh mesh,
            Func<float, float, float> groundY, Transform parent,
            IReadOnlyList<FenceClearance.Trunk> trunks = null, Material buildingMaterial = null)
        {
            // Running the enumerator to its end in one call turns the wait for the worker into a
            // spin on this thread. The per-frame yields are passed straight through, so every
            // fence is drawn before Build returns.
            var building = BuildOverFrames(fences, mesh, groundY, parent, trunks, buildingMaterial);
            while (building.MoveNext()) { }
        }

        /// <summary>
        /// Builds the fences over several frames: the search for the trunks
        /// near each wired fence runs on a worker, and the drawing yields
        /// once a frame's share of time is spent.
        /// </summary>
        public static IEnumerator BuildOverFrames(IReadOnlyList<SiteFence> fences, BuildingMesh mesh,
            Func<float, float, float> groundY, Transform parent,
            IReadOnlyList<FenceClearance.Trunk> trunks = null, Material buildingMaterial = null)
        {
            // Only rendered fences that carry wire are searched for nearby trunks; chain-link,
            // post-and-rail and board fences never look at trunks.
            var wired = new List<SiteFence>();
            foreach (var fence in fences)
            {
                if (!fence.Rendered || fence.Style == "chain-link") continue;
                if (fence.Style is "post-and-rail" or "board") continue;
                wired.Add(fence);
            }
            // The worker only reads the wired list and the trunks, with a clearance of 0.5. Its
            // results share the wired list's indices so they can be paired back to their fences
            // below.
            var reaching = Workers.Run(() =>
            {
                var found = new List<FenceClearance.Trunk>[wired.Count];
                for (var i = 0; i < wired.Count; i++)
                    found[i] = FenceClearance.Near(wired[i].Runs(), trunks, 0.5f);
                return found;
            });
            while (!reaching.IsCompleted) yield return null;
            // A failure on the worker is rethrown here as its innermost exception, before anything
            // is drawn.
            if (reaching.Exception != null) throw reaching.Exception.GetBaseException();
            // Lookups in this map happen only for styles that were put in the wired list, so every
            // lookup finds an entry.
            var nearOf = new Dictionary<SiteFence, List<FenceClearance.Trunk>>();
            for (var i = 0; i < wired.Count; i++)
                nearOf[wired[i]] = reaching.Result[i];

            // The time is checked only between fences, so a fence is never split across frames,
            // and one slow fence can run past the ten milliseconds.
            var share = Stopwatch.StartNew();
            foreach (var fence in fences)
            {
                if (share.ElapsedMilliseconds > 10)
                {
                    yield return null;
                    share.Restart();
                }
                // An unrendered fence adds no segments and draws nothing.
                if (!fence.Rendered) continue;
                var height = fence.Height > 0 ? fence.Height : TPostHeight;
                // Every segment of every run is recorded, including those of chain-link, rail and
                // board fences, which are otherwise drawn differently or not at all.
                foreach (var run in fence.Runs())
                    for (var i = 1; i < run.Count; i++)
                        ActiveSegments.Add((run[i - 1], run[i], height));

                // Chain-link fences only add segments; nothing is drawn for them here.
                if (fence.Style == "chain-link") continue;
                if (fence.Style is "post-and-rail" or "board") { PostAndRail(mesh, fence, groundY); continue; }
                // Barbed-wire posts go into the shared mesh and its wires into their own child,
                // but the fence is never added to the drawn list, so later trunk changes do not
                // rebuild it.
                if (fence.Style == "barbed-wire")
                {
                    var (spans, posts, ends) = Spans(fence);
                    var near = nearOf[fence];
                    // PastureWires fills this set with the ids of the trees the wire uses as
                    // posts; the log below reports them.
                    var used = new HashSet<string>(StringComparer.Ordinal);
                    PasturePosts(mesh, fence, posts, ends, groundY, near);
                    Child($"Fence {fence.Id} wires",
                        FenceBuilder.PastureWires(spans, groundY, BuildingDesigns.Hash(fence.Id), near, used),
                        FenceBuilder.WireMaterial(), parent, false);
                    if (used.Count > 0) Debug.Log($"Site fence {fence.Id}: the wire uses {used.Count} trees as posts ({string.Join(", ", used)}).");
                    // Each opening is a pair of distances along the fence, which Gate turns into
                    // points with At. The gate is built in the shared mesh.
                    var openings = fence.Openings();
                    for (var i = 0; i < openings.Count; i++)
                        Gate(mesh, fence, openings[i].from, openings[i].to, groundY, LeavesAt(fence, openings[i]));
                    continue;
                }
                // The other wired styles share the line-fence builder, which returns a post mesh
                // and a wire mesh and records in plantsUsed the trees the wire uses as posts.
                var runs = fence.Runs();
                var mapTrunks = nearOf[fence];
                var plantsUsed = new HashSet<string>(StringComparer.Ordinal);
                var (posts3d, wires3d) = FenceBuilder.LineFence(runs, fence.Spacing, groundY,
                        BuildingDesigns.Hash(fence.Id), mapTrunks, plantsUsed);
                MeshFilter postsDrawn = null, wiresDrawn = null, tpostsDrawn = null;
                // Hog-wire stands on steel T-posts instead of the line fence's timber posts.
                var hogWire = fence.Style == "hog-wire";
                // Without a material or a parent, hog-wire T-posts go into the shared mesh and
                // TPosts stays null, so Flush cannot rebuild them later.
                if (hogWire && (buildingMaterial == null || parent == null))
                    TPosts(mesh, fence, groundY, mapTrunks);
                else
                {
                    // With both a material and a parent, the T-posts get a child object of their
                    // own, so Flush can swap their mesh when trunks change.
                    if (hogWire) tpostsDrawn = Child($"Fence {fence.Id} T-posts",
                            TPostMesh(fence, groundY, mapTrunks), buildingMaterial, parent, true);
                    else postsDrawn = Child($"Fence {fence.Id} posts",
                            posts3d, FenceBuilder.PostMaterial(), parent, true);
                }
                // Hog-wire does not use the line fence's timber posts, so that mesh is destroyed
                // rather than left unused.
                if (hogWire) Discard(posts3d);
                // With a null parent, SetParent places the new child at the scene root.
                wiresDrawn = Child($"Fence {fence.Id} wires",
                    wires3d, FenceBuilder.WireMaterial(), parent, false);
                if (plantsUsed.Count > 0)
                    Debug.Log($"Site fence {fence.Id}: the wire uses {plantsUsed.Count} map trees as posts ({string.Join(", ", plantsUsed)}).");
                // Only fences built under a parent are kept for rebuilding. The runs, trunks and
                // ground function are captured so Flush can rebuild without the original
                // arguments.
                if (parent != null)
                    drawn.Add(new Drawn { Fence = fence, Runs = runs, MapTrunks = mapTrunks, GroundY = groundY,
                        Posts = postsDrawn, Wires = wiresDrawn, TPosts = tpostsDrawn });
                // Gates go into the shared mesh, are not part of the drawn entry, and are left
                // alone by Flush.
                var gaps = fence.Openings();
                for (var i = 0; i < gaps.Count; i++)
                    Gate(mesh, fence, gaps[i].from, gaps[i].to, groundY, LeavesAt(fence, gaps[i]));
            }
        }

        // Forgets the drawn fences and the active segments, for a new
        // Build pass.
        public static void Forget() { drawn.Clear(); ActiveSegments.Clear(); }

        /// <summary>
        /// Each entry is one drawn segment's two ends in site x,z and the fence height. Build
        /// passes only append, so without Forget between passes the same segments are listed again.
        /// </summary>
        public static readonly List<(Vector2 a, Vector2 b, float height)> ActiveSegments =
            new List<(Vector2, Vector2, float)>();

        /// <summary>
        /// Trees removed or restored: the drawn fences whose trunks they are
        /// take the change and rebuild.
        /// <paramref name="changed"/> is the trees whose removed state may have
        /// changed; <paramref name="removed"/> is the full removed set after the change.
        /// </summary>
        public static void ApplyRemoved(IEnumerable<string> changed, ICollection<string> removed)
        {
            // With nothing drawn, no Flush runs.
            if (drawn.Count == 0) return;
            var moved = new HashSet<string>(changed, StringComparer.Ordinal);
            foreach (var fence in drawn)
            {
                foreach (var trunk in fence.MapTrunks)
                {
                    if (!moved.Contains(trunk.Id)) continue;
                    // A trunk is toggled only when the fence's own removed set disagrees with the
                    // new full set. For example, if "t1" is in changed and in removed but not in
                    // fence.Removed, it gets added. A trunk already in agreement leaves the fence
                    // clean.
                    if (fence.Removed.Contains(trunk.Id) == removed.Contains(trunk.Id)) continue;
                    // Remove returns false when the id was absent, so this single line removes a
                    // present id and adds a missing one.
                    if (!fence.Removed.Remove(trunk.Id)) fence.Removed.Add(trunk.Id);
                    fence.Dirty = true;
                }
            }
            // Flush also rebuilds fences left dirty by earlier SetPlantTrunks calls.
            Flush();
        }

        /// <summary>
        /// Sets the trunks of one loaded plant, keyed by <paramref name="hex"/>,
        /// that stand near each drawn fence. A fence whose set changes is
        /// marked for the next Flush.
        /// </summary>
        public static void SetPlantTrunks(string hex, IReadOnlyList<FenceClearance.Trunk> trunks)
        {
            // Nothing is rebuilt here; the marked fences wait for the next Flush, which
            // ApplyRemoved and UseDrawnMapTrunks also trigger.
            foreach (var fence in drawn)
            {
                // Plant trunks use a clearance of 0.05, much tighter than the 0.5 used for map
                // trunks at build time. A null or empty list drops this plant from every fence.
                var near = trunks == null || trunks.Count == 0
                    ? null : FenceClearance.Near(fence.Runs, trunks, 0.05f);
                fence.PlantTrunks.TryGetValue(hex, out var have);
                if (near == null || near.Count == 0)
                {
                    // A plant that was not near this fence before and still is not leaves the
                    // fence clean.
                    if (have == null) continue;
                    fence.PlantTrunks.Remove(hex);
                }
                else
                {
                    // Same compares in order, so the same trunks found in a different order still
                    // count as a change.
                    if (have != null && Same(have, near)) continue;
                    fence.PlantTrunks[hex] = near.ToArray();
                }
                fence.Dirty = true;
            }
        }

        /// <summary>
        /// Compares in order, with exact equality on id, centre and radius; arrays of different
        /// length never match.
        /// </summary>
        static bool Same(FenceClearance.Trunk[] a, List<FenceClearance.Trunk> b)
        {
            if (a.Length != b.Count) return false;
            for (var i = 0; i < a.Length; i++)
                if (a[i].Id != b[i].Id || a[i].Center != b[i].Center || a[i].Radius != b[i].Radius) return false;
            return true;
        }

        /// <summary>
        /// Gives the drawn fences' trunks the radii the map reports, by id.
        /// <paramref name="drawnRadius"/> answers null where the map has no
        /// radius, and the trunk keeps its own. <paramref name="only"/>, when
        /// given, limits this to those ids. Returns how many fences rebuilt.
        /// </summary>
        public static int UseDrawnMapTrunks(Func<string, float?> drawnRadius,
            ICollection<string> only = null)
        {
            // The same id can be looked up once for each fence that lists it.
            foreach (var fence in drawn)
                for (var i = 0; i < fence.MapTrunks.Count; i++)
                {
                    var trunk = fence.MapTrunks[i];
                    if (only != null && !only.Contains(trunk.Id)) continue;
                    var radius = drawnRadius(trunk.Id);
                    if (radius == null) continue;
                    // A radius below half a centimetre leaves the trunk as it is.
                    if (radius.Value < 0.005f || radius.Value == trunk.Radius) continue;
                    // The trunk is replaced with a new value holding the same id and centre, so
                    // the list ends up holding the new radius.
                    fence.MapTrunks[i] = new FenceClearance.Trunk(trunk.Id, trunk.Center, radius.Value);
                    fence.Dirty = true;
                }
            // The returned count also includes fences that were already dirty before this call.
            return Flush();
        }

        /// <summary>
        /// Rebuild every fence whose trunks have changed since its last
        /// build, swapping the old posts and wires for the new and
        /// discarding the old meshes. Gates are not rebuilt. Returns how many
        /// fences rebuilt.
        /// </summary>
        public static int Flush()
        {
            var rebuilt = 0;
            foreach (var fence in drawn)
            {
                if (!fence.Dirty) continue;
                fence.Dirty = false;
                // A rebuild uses the map trunks not marked removed plus every loaded plant's
                // trunks.
                var trunks = new List<FenceClearance.Trunk>();
                foreach (var trunk in fence.MapTrunks)
                    if (!fence.Removed.Contains(trunk.Id)) trunks.Add(trunk);
                foreach (var plant in fence.PlantTrunks.Values) trunks.AddRange(plant);
                // The same hash seed as the first build is passed. The null set means trees used
                // as posts are not collected or logged again.
                var (posts, wires) = FenceBuilder.LineFence(fence.Runs, fence.Fence.Spacing,
                    fence.GroundY, BuildingDesigns.Hash(fence.Fence.Id), trunks, null);
                // A hog-wire fence has no Posts filter, so its new timber post mesh is destroyed
                // by Replace.
                Replace(fence.Posts, posts);
                Replace(fence.Wires, wires);
                // T-posts are rebuilt only when they were given a child of their own; those in the
                // shared mesh stay as first drawn.
                if (fence.TPosts != null)
                    Replace(fence.TPosts, TPostMesh(fence.Fence, fence.GroundY, trunks));
                fence.Rebuilds++;
                rebuilt++;
            }
            return rebuilt;
        }

        // One fence's drawn wires and how many times they have been rebuilt.
        public static (Mesh wires, int rebuilds) Drawing(string fenceId)
        {
            // The first drawn fence with this id answers; a fence that was never drawn gives no
            // mesh and zero rebuilds.
            foreach (var fence in drawn)
                if (fence.Fence.Id == fenceId)
                    return (fence.Wires != null ? fence.Wires.sharedMesh : null, fence.Rebuilds);
            return (null, 0);
        }

        /// <summary>
        /// With no filter, the new mesh is destroyed so nothing keeps it. Otherwise the filter
        /// takes the new mesh before the old one is destroyed.
        /// </summary>
        static void Replace(MeshFilter filter, Mesh mesh)
        {
            if (filter == null) { Discard(mesh); return; }
            var old = filter.sharedMesh;
            filter.sharedMesh = mesh;
            Discard(old);
        }

        static void Discard(UnityEngine.Object item)
        {
            if (item == null) return;
            // Destroy is deferred and is not allowed outside play mode, so the editor path
            // destroys at once.
            if (Application.isPlaying) UnityEngine.Object.Destroy(item);
            else UnityEngine.Object.DestroyImmediate(item);
        }

        /// <summary>
        /// Passing false to SetParent keeps the child's local transform at identity, so the mesh's
        /// vertices are placed in the parent's space.
        /// </summary>
        static MeshFilter Child(string name, Mesh mesh, Material material, Transform parent, bool castShadows)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent, false);
            var filter = child.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            Renderer renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = castShadows
                ? UnityEngine.Rendering.ShadowCastingMode.On
                : UnityEngine.Rendering.ShadowCastingMode.Off;
            return filter;
        }

        /// <summary>
        /// Takes a site point (x, z) and a height above the ground sampled there; negative heights
        /// sink below ground.
        /// </summary>
        static Vector3 World(Vector2 p, float height, Func<float, float, float> groundY)
            => SiteFrame.ToUnity(p.x, groundY(p.x, p.y) + height, p.y);

        /// <summary>
        /// Each drawn segment cut into equal panels of at most the fence's
        /// spacing, the posts at the panel joints, and the indices of the
        /// posts that start or end a run.
        /// </summary>
        public static (List<(Vector2 a, Vector2 b)> spans, List<Vector2> posts, HashSet<int> ends) Spans(SiteFence fence)
        {
            // For example, a 7 m segment with 3 m spacing gives ceil(2.33) = 3 panels of about
            // 2.33 m, with posts at 0, 2.33 and 4.67 m. The segment's end post becomes the next
            // segment's first post, and the run's last point is added after the loop.
            var spans = new List<(Vector2, Vector2)>();
            var posts = new List<Vector2>();
            var ends = new HashSet<int>();
            foreach (var run in fence.Runs())
            {
                // Records the index of the run's first post.
                ends.Add(posts.Count);
                for (var i = 0; i + 1 < run.Count; i++)
                {
                    var panels = Mathf.Max(1, Mathf.CeilToInt(
                        Vector2.Distance(run[i], run[i + 1]) / Mathf.Max(0.5f, fence.Spacing)));
                    for (var k = 0; k < panels; k++)
                    {
                        var from = Vector2.Lerp(run[i], run[i + 1], (float)k / panels);
                        posts.Add(from);
                        spans.Add((from, Vector2.Lerp(run[i], run[i + 1], (float)(k + 1) / panels)));
                    }
                }
                // Records the index of the run's last post, which is added on the next line.
                ends.Add(posts.Count);
                posts.Add(run[^1]);
            }
            return (spans, posts, ends);
        }

        // Pasture posts: round timber of varied height and thickness, leaning
        // a little; the posts at a run's ends stand taller and thicker. None
        // stands in a trunk.
        static void PasturePosts(BuildingMesh m, SiteFence fence,
            List<Vector2> places, HashSet<int> ends, Func<float, float, float> groundY,
            IReadOnlyList<FenceClearance.Trunk> trunks = null)
        {
            // The generator is seeded from the fence id, so each build of the same fence gives the
            // same posts.
            var random = new System.Random((int)BuildingDesigns.Hash(fence.Id));
            float Next() => (float)random.NextDouble();
            // The seed is the id hash modulo 997, scaled into the range 0 to 1.
            m.Seed = BuildingDesigns.Hash(fence.Id) % 997 / 997f;
            m.PatternOrigin = Vector3.zero;
            m.PatternScale = Vector2.one;
            for (var i = 0; i < places.Count; i++)
            {
                var end = ends.Contains(i);
                // End posts are 1.5 m tall with a 0.09 m radius; the others are 1.15 to 1.45 m
                // tall with a radius of 0.05 to 0.08 m.
                var height = end ? 1.5f : 1.15f + 0.3f * Next();
                var radius = end ? 0.09f : 0.05f + 0.03f * Next();
                // Each horizontal part of the lean is up to 0.035 times the post height either
                // way.
                var lean = new Vector3(Next() - 0.5f, 0, Next() - 0.5f) * (0.07f * height);
                var bottom = World(places[i], -0.35f, groundY);
                var top = World(places[i], height, groundY) + lean;
                m.GroundY = bottom.y + 0.35f;
                m.TopY = top.y;
                var gray = 0.8f + 0.35f * Next();
                // A post that would stand in a trunk is left out.
                if (FenceClearance.InTrunk(places[i], radius, trunks)) continue;
                m.Use(PastureWood * gray, Surface.Planks, 0.8f);
                m.Cylinder(bottom, top, radius, 6, capTop: true, capBottom: false);
            }
        }

        // A gate opening's leaf count and swing: those of the gate that
        // projects onto the opening's middle, else one closed leaf.
        static (int leaves, float openDegrees) LeavesAt(SiteFence fence, (float start, float end) opening)
        {
            // A gate matches when its projection lies within 1 cm of the opening's middle. Its
            // paired GateLeaves entry is used, and with no match the gate gets one closed leaf.
            var middle = (opening.start + opening.end) / 2;
            for (var i = 0; i < fence.Gates.Count; i++)
                if (Mathf.Abs(fence.Project(fence.Gates[i].point) - middle) < 0.01f)
                    return i < fence.GateLeaves.Count ? fence.GateLeaves[i] : (1, 0);
            return (1, 0);
        }

        // A fence's T-posts as a mesh of their own.
        static Mesh TPostMesh(SiteFence fence, Func<float, float, float> groundY,
            IReadOnlyList<FenceClearance.Trunk> trunks)
        {
            // A BuildingMesh of its own lets these posts be replaced without touching the shared
            // mesh.
            var m = new BuildingMesh();
            TPosts(m, fence, groundY, trunks);
            return m.ToMesh($"Fence {fence.Id} T-posts");
        }

        // The drawn T-post mesh of a fence; null where it has none.
        public static Mesh TPostDrawing(string fenceId)
        {
            foreach (var fence in drawn)
                if (fence.Fence.Id == fenceId) return fence.TPosts != null ? fence.TPosts.sharedMesh : null;
            return null;
        }

        // Green steel T-posts at the panel joints and timber posts at each
        // run's two ends; none stands in a trunk.
        static void TPosts(BuildingMesh m, SiteFence fence, Func<float, float, float> groundY,
            IReadOnlyList<FenceClearance.Trunk> trunks)
        {
            m.Seed = BuildingDesigns.Hash(fence.Id) % 997 / 997f;
            m.PatternOrigin = Vector3.zero;
            m.PatternScale = Vector2.one;
            foreach (var run in fence.Runs())
            {
                for (var i = 0; i + 1 < run.Count; i++)
                {
                    var span = Vector2.Distance(run[i], run[i + 1]);
                    var panels = Mathf.Max(1, Mathf.CeilToInt(span / Mathf.Max(0.5f, fence.Spacing)));
                    // The 0.0001 floor keeps a zero-length segment from dividing by zero.
                    var away = (run[i + 1] - run[i]) / Mathf.Max(span, 0.0001f);
                    var flat = SiteFrame.ToUnity(away.x, 0f, away.y).normalized;
                    var across = Vector3.Cross(Vector3.up, flat);
                    // k starts at 1 on a run's first segment, so no T-post stands where the timber
                    // end post is. Each joint between segments gets one post at k = 0, and the
                    // run's last point gets none because k stays below panels.
                    for (var k = i == 0 ? 1 : 0; k < panels; k++)
                    {
                        var p = Vector2.Lerp(run[i], run[i + 1], (float)k / panels);
                        // A T-post that would stand in a trunk is left out.
                        if (FenceClearance.InTrunk(p, 0.03f, trunks)) continue;
                        var ground = World(p, -0.1f, groundY);
                        m.GroundY = ground.y;
                        m.TopY = ground.y + TPostHeight + 0.1f;
                        m.Use(TPostGreen, Surface.Metal, 0.35f);
                        // Two thin boxes, one across the fence and one along it, make the T
                        // section, centred 0.725 m above a point 0.1 m below the ground.
                        m.Box(ground + Vector3.up * 0.725f, across * 0.03f, Vector3.up * 0.725f, flat * 0.006f, BoxFace.None);
                        m.Box(ground + Vector3.up * 0.725f + flat * 0.02f, across * 0.006f, Vector3.up * 0.725f, flat * 0.02f, BoxFace.None);
                    }
                }
                // Each run ends in a 1.75 m timber post starting 0.3 m below ground, left out if
                // it would stand within 0.07 m of a trunk.
                foreach (var end in new[] { run[0], run[^1] })
                {
                    if (FenceClearance.InTrunk(end, 0.07f, trunks)) continue;
                    var bottom = World(end, -0.3f, groundY);
                    m.GroundY = bottom.y;
                    m.TopY = bottom.y + 1.75f;
                    m.Use(GatePostWood, Surface.Planks, 0.5f);
                    m.Post(bottom, 1.75f, 0.14f, Vector3.forward);
                }
            }
        }

        // Posts and rails: a timber post at every panel along each segment,
        // one rail per segment at RailHeight on the post-and-rail kind, and
        // boards up the fence's full height between the posts on the board fence.
        static void PostAndRail(BuildingMesh m, SiteFence fence, Func<float, float, float> groundY)
        {
            m.Seed = BuildingDesigns.Hash(fence.Id) % 997 / 997f;
            m.PatternOrigin = Vector3.zero;
            m.PatternScale = Vector2.one;
            var board = fence.Style == "board";
            // Board posts are as tall as the fence; rail posts use RailPostHeight. Both are sunk
            // 0.3 m below ground.
            var postHeight = board ? fence.Height : RailPostHeight;
            foreach (var run in fence.Runs())
            {
                for (var i = 0; i + 1 < run.Count; i++)
                {
                    var span = Vector2.Distance(run[i], run[i + 1]);
                    // Panels here follow RailSpacing, not the fence's own spacing; for example, a
                    // 5 m segment gives ceil(2.08) = 3 panels of about 1.67 m.
                    var panels = Mathf.Max(1, Mathf.CeilToInt(span / RailSpacing));
                    var away = run[i + 1] - run[i];
                    var flat = SiteFrame.ToUnity(away.x, 0f, away.y).normalized;
                    var across = Vector3.Cross(Vector3.up, flat) * 0.03f;
                    // The first segment starts at k = 0 and later ones at 1, so a shared joint
                    // gets one post. k runs up to panels, so each segment's end post is drawn.
                    for (var k = i == 0 ? 0 : 1; k <= panels; k++)
                    {
                        var p = Vector2.Lerp(run[i], run[i + 1], (float)k / panels);
                        var ground = World(p, -0.3f, groundY);
                        m.GroundY = ground.y;
                        m.TopY = ground.y + postHeight + 0.3f;
                        m.Use(GatePostWood, Surface.Planks, 0.55f);
                        m.Post(ground, postHeight + 0.3f, 0.15f, flat);
                        // A board fills each panel from the previous post to this one, from 5 cm
                        // above ground to 5 cm below the fence height, as two faces 3 cm either
                        // side plus a top.
                        if (board && k != 0)
                        {
                            var before = Vector2.Lerp(run[i], run[i + 1], (float)(k - 1) / panels);
                            var lowA = World(before, 0.05f, groundY);
                            var lowB = World(p, 0.05f, groundY);
                            var highA = World(before, fence.Height - 0.05f, groundY);
                            var highB = World(p, fence.Height - 0.05f, groundY);
                            m.Use(BoardWood, Surface.Planks, 0.6f);
                            m.Quad(lowA + across, lowB + across, highB + across, highA + across, across, Vector3.up);
                            m.Quad(lowA - across, lowB - across, highB - across, highA - across, -across, Vector3.up);
                            m.Quad(highA + across, highB + across, highB - across, highA - across, Vector3.up, flat);
                        }
                    }
                    // The rail runs straight between the segment's ends at RailHeight; it does not
                    // follow the panels.
                    if (!board)
                    {
                        m.Use(RailWood, Surface.Planks, 0.55f);
                        m.Beam(World(run[i], RailHeight, groundY), World(run[i + 1], RailHeight, groundY), 0.1f, 0.12f, Vector3.up, BoxFace.None);
                    }
                }
            }
        }

        // A gate across an opening: on each side a timber post and a second
        // one a rail's spacing out along the fence, joined by a beam, and one
        // or two galvanized pipe leaves hinged just inside the posts, swung
        // by the gate's opening angle.
        static void Gate(BuildingMesh m, SiteFence fence, float start, float end,
            Func<float, float, float> groundY, (int leaves, float openDegrees) leaves)
        {
            // At gives the point and the direction of travel at a distance along the fence.
            var (a, tangent) = fence.At(start);
            var (b, _) = fence.At(end);
            var flat = SiteFrame.ToUnity(tangent.x, 0, tangent.y).normalized;
            // The lower of the two opening ends sets the ground level for the gate.
            m.GroundY = Mathf.Min(groundY(a.x, a.y), groundY(b.x, b.y));
            m.Seed = BuildingDesigns.Hash(fence.Id) % 997 / 997f;
            m.PatternOrigin = Vector3.zero;
            m.PatternScale = Vector2.one;
            m.Use(GatePostWood, Surface.Planks, 0.45f);
            m.TopY = m.GroundY + 1.5f;
            // Each side gets a post at the opening's edge and a second post RailSpacing further
            // out, joined by a beam at 1.25 m.
            foreach (var (point, outward) in new[] { (a, -tangent), (b, tangent) })
            {
                var outer = point + outward * RailSpacing;
                foreach (var on in new[] { point, outer })
                {
                    var ground = World(on, -0.3f, groundY);
                    m.Post(ground, 1.8f, 0.16f, flat);
                }
                m.Beam(World(point, 1.25f, groundY), World(outer, 1.25f, groundY), 0.1f, 0.1f, Vector3.up, BoxFace.None);
            }
            m.Use(Palette.Galvanized, Surface.Metal, 0.25f);
            m.TopY = m.GroundY + 1.25f;
            // The hinges sit 0.13 m inside each edge of the opening.
            var ends = new[] { a + tangent * 0.13f, b - tangent * 0.13f };
            var open = leaves.openDegrees * Mathf.Deg2Rad;
            // swept is the fence direction turned a quarter turn left, so positive degrees swing a
            // leaf toward that side; at 90 degrees a single leaf points straight along swept.
            var swept = new Vector2(-tangent.y, tangent.x);
            if (leaves.leaves == 1)
            {
                Leaf(m, ends[0], Vector2.Distance(ends[0], ends[1]),
                    tangent * Mathf.Cos(open) + swept * Mathf.Sin(open), groundY);
                return;
            }
            // Two leaves split the hinge distance and leave a 6 cm gap. For example, a 4.9 m
            // opening puts the hinges 4.64 m apart, so each leaf is 2.29 m. The second leaf starts
            // back along the fence and swings to the same side.
            var length = Vector2.Distance(ends[0], ends[1]) / 2 - 0.03f;
            Leaf(m, ends[0], length, tangent * Mathf.Cos(open) + swept * Mathf.Sin(open), groundY);
            Leaf(m, ends[1], length, -tangent * Mathf.Cos(open) + swept * Mathf.Sin(open), groundY);
        }

        // A pipe leaf: five rails, an upright at each end and a diagonal brace.
        static void Leaf(BuildingMesh m, Vector2 hinge, float length, Vector2 toward, Func<float, float, float> groundY)
        {
            // The rails sit at 0.18 to 1.25 m, the uprights span 0.12 to 1.27 m, and the brace
            // runs from the hinge bottom to the free end's top.
            var free = hinge + toward.normalized * length;
            foreach (var along in new[] { 0.18f, 0.45f, 0.72f, 0.99f, 1.25f })
                m.Cylinder(World(hinge, along, groundY), World(free, along, groundY), 0.022f, 6, capTop: true, capBottom: true);
            foreach (var end in new[] { hinge, free })
                m.Cylinder(World(end, 0.12f, groundY), World(end, 1.27f, groundY), 0.024f, 6, capTop: true, capBottom: true);
            m.Cylinder(World(hinge, 0.18f, groundY), World(free, 1.25f, groundY), 0.018f, 6, capTop: true, capBottom: true);
        }

        static readonly Color GatePostWood = new Color(0.62f, 0.6f, 0.55f);
        static readonly Color TPostGreen = new Color(0.16f, 0.27f, 0.17f);
        static readonly Color RailWood = new Color(0.47f, 0.42f, 0.35f);
        static readonly Color BoardWood = new Color(0.36f, 0.35f, 0.3f);
        static readonly Color PastureWood = new Color(0.4f, 0.37f, 0.32f);

        // Every line fence drawn this run, with its rendered meshes, for
        // Flush to swap when its trunks change.
        sealed class Drawn
        {
            public SiteFence Fence;
            /// <summary>
            /// The runs are captured at build time; Flush and SetPlantTrunks use these rather than
            /// asking the fence again.
            /// </summary>
            public List<List<Vector2>> Runs;
            public List<FenceClearance.Trunk> MapTrunks;
            public Func<float, float, float> GroundY;
            public MeshFilter Posts, Wires, TPosts;
            /// <summary>
            /// The map trunks this fence treats as removed, toggled by ApplyRemoved.
            /// </summary>
            public readonly HashSet<string> Removed = new HashSet<string>(StringComparer.Ordinal);
            // The trunks of loaded plants near this fence, by plant hex;
            // kept apart from MapTrunks.
            public readonly Dictionary<string, FenceClearance.Trunk[]> PlantTrunks =
                new Dictionary<string, FenceClearance.Trunk[]>(StringComparer.Ordinal);
            /// <summary>
            /// Set by the three update methods and cleared by Flush as it rebuilds.
            /// </summary>
            public bool Dirty;
            /// <summary>
            /// Counts Flush rebuilds; Drawing reports it.
            /// </summary>
            public int Rebuilds;
        }
        /// <summary>
        /// Static, so entries from one pass remain until Forget clears them.
        /// </summary>
        static readonly List<Drawn> drawn = new List<Drawn>();
    }
}
