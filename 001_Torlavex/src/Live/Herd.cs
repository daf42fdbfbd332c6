/*
 * Keeps the drawn herd and its broken fence rails in step with server reports. Apply matches each
 * report's cow entries and rail keys against dictionaries of live bodies, creating, updating or
 * removing them, and Update then advances every body each frame from the stored state. Each cow's
 * place comes from the same predictive sampling as the goat's, eased into walking, grazing, lying
 * and pushing poses and crossfaded between a near and a far body by camera distance. A cow that a
 * report drops is destroyed at once unless ExpectShoo stamped it within the last 30 seconds; then
 * it moves to a vanishing list and bolts away from the eye while fading. Destroy releases every
 * body, material and the shared far meshes.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Torlavex.Vegetation;
using Torlavex.World;

namespace Torlavex.Live
{
    /// <summary>
    /// <para>
    /// The cows, one body per entry of the report. Each cow is placed by
    /// the same predictive motion as the goat, read from its own state, and
    /// carries both a near body and a simpler far body that it crossfades
    /// between with distance.
    /// </para>
    /// <para>
    /// The herd also draws the broken fence rails: each rail named in the
    /// report falls over away from the cow that went through it, and is
    /// removed once the report stops naming it.
    /// </para>
    /// </summary>
    public sealed class Herd
    {
        public const float FarStart = 55f;   // the near body starts handing itself to the far one
        public const float FarEnd = 70f;     // the near body is gone entirely
        public const float FallSeconds = 0.9f;   // how long a broken rail takes to fall

        /// <summary>The cow being reviewed, if any: it walks the pose's path
        /// instead of its reported motion.</summary>
        public static CowReviewPose Review;

        /// <summary>
        /// Live cows keyed by the report's id. Only Apply adds or removes entries, and every body
        /// here is drawn by Update.
        /// </summary>
        readonly Dictionary<string, CowVisual> cows = new();
        /// <summary>
        /// Falling rails keyed by the report's rail key. Apply also splits that key on '|' into the
        /// two cells of the span.
        /// </summary>
        readonly Dictionary<string, BrokenRail> broken = new();
        /// <summary>
        /// The values are Time.realtimeSinceStartup stamps, and an entry counts only while it is
        /// under 30 seconds old.
        /// </summary>
        readonly Dictionary<string, float> shooed = new();   // who is walking off the land, and when we asked
        /// <summary>
        /// Reused buffer for ExpectShoo, because entries cannot be removed from the dictionary
        /// while it is being enumerated.
        /// </summary>
        readonly List<string> staleShoos = new();
        /// <summary>
        /// Cows already taken out of the dictionary but still owned here until their fade reaches
        /// zero, so Destroy must reach them too.
        /// </summary>
        readonly List<CowVisual> vanishing = new();   // walking off the edge of the place
        readonly Transform parent;
        readonly SiteData site;
        /// <summary>
        /// Ground height at a site-frame x and z. It is passed down to every cow and rail so they
        /// all stand on the same surface.
        /// </summary>
        readonly Func<float, float, float> groundY;
        readonly Material template;
        readonly bool ownsTemplate;
        readonly Mesh farStanding;
        readonly Mesh farLying;
        readonly CowModel model;

        /// <summary>
        /// Builds no cows: bodies appear only when Apply first sees them.
        /// </summary>
        public Herd(Transform parent, SiteData site, Func<float, float, float> groundY,
            Material creatureTemplate, CowModel model = null)
        {
            this.parent = parent;
            this.site = site;
            this.groundY = groundY;
            this.model = model;
            // Without a given material, the creature shader is looked up by name.
            template = creatureTemplate != null ? creatureTemplate : new Material(Shader.Find("Torlavex/Creature"));
            ownsTemplate = creatureTemplate == null;
            // The two far meshes are built once and shared by every cow, so the herd owns them and
            // releases them in Destroy.
            farStanding = CowMeshes.Far(false);
            farLying = CowMeshes.Far(true);
        }

        public int Count => cows.Count;

        /// <summary>Every cow's id, body and last reported state.</summary>
        public IEnumerable<(string id, GameObject go, JObject state)> Cows
        {
            // Yields straight from the dictionary. If Apply adds or removes a cow while a caller
            // is still enumerating, the enumeration throws.
            get { foreach (var (id, cow) in cows) yield return (id, cow.Root, cow.State); }
        }

        /// <summary>The live rails and how fallen each one is: the same
        /// measure the rail is drawn fallen by.</summary>
        public IEnumerable<(string key, float fallen)> BrokenRails
        {
            // Yields straight from the dictionary, so an Apply that adds or removes a rail must
            // not run during enumeration.
            get { foreach (var (key, rail) in broken) yield return (key, rail.Fallen); }
        }

        /// <summary>
        /// Runs three passes over one report. Cow entries are matched to bodies, cows no longer
        /// named are set walking off or destroyed, and then rail keys are matched to falling rails.
        /// A null list is read as empty, which removes everything of that kind. The value now is in
        /// milliseconds, the same clock as each rail's brokenAt.
        /// </summary>
        public void Apply(JArray list, JArray brokenList, double now)
        {
            var seen = new HashSet<string>();
            foreach (var token in list ?? new JArray())
            {
                // Entries that are not objects or have no string id are skipped. A repeated id
                // simply overwrites the earlier entry's state.
                if (token is not JObject state || (string)state["id"] is not string id) continue;
                seen.Add(id);
                if (!cows.TryGetValue(id, out var cow))
                {
                    cows[id] = cow = new CowVisual(id, parent, template, farStanding, farLying, model, groundY);
                    // The first report's bodies are standing where the report
                    // put them. Only beasts met after that have arrived, and
                    // only they may fade in.
                    if (applied) cow.FadeIn();
                }

                // A report naming no motion keeps the last motion the cow had,
                // so its trampling is still known.
                if (cow.State?["motion"] is JObject held && state["motion"] is not JObject)
                    cow.LastMotion = held;

                cow.State = state;
            }

            // The keys are copied first because removing from a dictionary while enumerating it
            // throws.
            foreach (string id in new List<string>(cows.Keys))
            {
                if (seen.Contains(id)) continue;
                // It was shooed out recently: let it walk off the edge of the
                // place instead of vanishing. The clock keeps an old shoo from
                // applying to a cow the report drops much later.
                if (shooed.TryGetValue(id, out float asked)
                    && Time.realtimeSinceStartup - asked < 30f
                    && cows[id].State != null)
                {
                    // The shoo is used up here, so it cannot apply again. The body moves to
                    // vanishing, where Update owns it from now on.
                    shooed.Remove(id);
                    vanishing.Add(cows[id]);
                }
                else cows[id].Destroy();
                // Either way the id leaves the dictionary, and a later report naming it again gets
                // a new body.
                cows.Remove(id);
            }

            // An empty first report leaves the flag unset, so the cows of the next non-empty
            // report still appear without fading.
            if (cows.Count > 0) applied = true;

            var seenBroken = new HashSet<string>();
            foreach (var token in brokenList ?? new JArray())
            {
                if (token is not JObject rail || (string)rail["key"] is not string key) continue;
                seenBroken.Add(key);
                // A rail already falling keeps its first side and break time; later entries for
                // the same key change nothing.
                if (broken.ContainsKey(key)) continue;

                // A key must be exactly two cell indexes joined by '|', both known to the site.
                // Anything else draws no rail.
                var parts = key.Split('|');
                if (parts.Length != 2
                    || !site.CellsByIndex.TryGetValue(parts[0], out var a)
                    || !site.CellsByIndex.TryGetValue(parts[1], out var b))
                    continue;

                // By default the rail leans to the side its key's hash picks.
                float side = (GoatLook.Hash(key) >> 16 & 1) == 0 ? 1f : -1f;

                // Fall away from whoever went through, so the break reads as
                // the cow's doing. If that cow is not on the place the rail
                // keeps the side its hash picked.
                if ((string)rail["cowId"] is string who
                    && cows.TryGetValue(who, out var through)
                    && through.Root != null)
                {
                    // The pair read here is the cow's position in the site frame, not a direction.
                    var (forwardX, forwardZ) = SiteFrame.FromUnity(through.Root.transform.position);
                    // This is the 2D cross product of the span a→b with the cow's offset from a,
                    // and its sign tells which side of the span the cow stands on. For a=(0,0),
                    // b=(1,0) and a cow at (0.5,2), cross is 2 and side becomes -1. A cow at
                    // (0.5,-2) gives -2 and side 1, and a cow exactly on the line gives side 1.
                    float cross = (b.x - a.x) * (forwardZ - a.z) - (b.z - a.z) * (forwardX - a.x);
                    side = cross > 0 ? -1f : 1f;
                }

                // A missing brokenAt starts the fall now, while a brokenAt already in the past
                // starts the rail partway down.
                broken[key] = new BrokenRail(key, a, b, side,
                    (double?)rail["brokenAt"] ?? now, now, parent, groundY);
            }

            // Keys are copied so that rails can be removed while looping.
            foreach (var key in new List<string>(broken.Keys))
            {
                if (seenBroken.Contains(key)) continue;
                broken[key].Destroy();
                broken.Remove(key);
            }
        }

        /// <summary>
        /// Advances cows and rails every frame from the stored state, however often reports arrive.
        /// The eye is the camera position in Unity space; without it every cow shows its near body.
        /// </summary>
        public void Update(double now, float deltaTime, Vector3? eye)
        {
            foreach (var cow in cows.Values) cow.Update(now, deltaTime, site, groundY, eye);
            foreach (var rail in broken.Values) rail.Update(now);

            // The loop walks backwards so that RemoveAt does not shift an entry that is still to
            // be visited.
            for (int b = vanishing.Count - 1; b >= 0; b--)
                if (!vanishing[b].Vanish(deltaTime, groundY, eye))
                {
                    vanishing[b].Destroy();
                    vanishing.RemoveAt(b);
                }
        }

        /// <summary>Ids the player has just shooed off the land; the clock is
        /// stamped here so that when a later report drops them they walk off
        /// rather than vanish.</summary>
        public void ExpectShoo(IEnumerable<string> ids)
        {
            float at = Time.realtimeSinceStartup;
            // Stamps 30 seconds old or more are pruned first, the same age that Apply ignores, so
            // the dictionary does not grow without end.
            staleShoos.Clear();
            foreach (var (id, asked) in shooed)
                if (at - asked >= 30f) staleShoos.Add(id);
            foreach (var id in staleShoos) shooed.Remove(id);
            // Only ids with the cow prefix are kept, and shooing a cow again restamps it.
            foreach (var id in ids)
                if (id.StartsWith("cow-")) shooed[id] = at;
        }

        /// <summary>Who is still walking off the edge of the place, and how
        /// visible each still is.</summary>
        public IEnumerable<(string id, float opacity)> Vanishing
        {
            get { foreach (var c in vanishing) yield return (c.Id, c.VanishOpacity); }
        }

        /// <summary>Which way the cow that tramples this hex is heading, so
        /// the gesture can be turned away before the apply reaches it.</summary>
        public Vector2? TrampleDirection(string index, double now)
        {
            // Returns null when no cow tramples the hex near now.
            var hit = Trampler(index, now);
            return hit?.direction;
        }

        /// <summary>
        /// Searches every cow's current motion and kept motion for a 'tramples' pair of hex index
        /// and time, whose time is within 2000 of now, which is two seconds either way in
        /// milliseconds. The first cow found wins, so with two tramplers the choice follows
        /// dictionary order.
        /// </summary>
        public (Vector2 direction, Transform beast)? Trampler(string index, double now)
        {
            foreach (var cow in cows.Values)
            {
                // Both the current motion and the last one kept are checked,
                // since a report may name no motion while the trample still
                // stands.
                var motions = new[] { cow.State?["motion"] as JObject, cow.LastMotion };
                foreach (var motion in motions)
                {
                    if (motion?["tramples"] is not JArray tramples) continue;
                    foreach (var token in tramples)
                    {
                        if (token is not JArray pair || pair.Count != 2) continue;
                        if ((string)pair[0] != index) continue;
                        // A trample stamped at 10000 counts for a now from 8000 to 12000.
                        if (Math.Abs((double)pair[1] - now) > 2000d) continue;
                        // A cow without a body still gives its direction.
                        Transform beast = cow.Root != null ? cow.Root.transform : null;
                        return (cow.Direction, beast);
                    }
                }
            }
            return null;
        }

        /// <summary>The feet this cow stands on and the ground height under
        /// each of them. Null for an unknown cow or one without a body.</summary>
        public (Vector3 position, float ground)[] Hooves(string id)
        {
            // Returns null for an unknown cow or one whose root has been destroyed.
            if (!cows.TryGetValue(id, out var cow) || cow.Root == null) return null;
            // Always four hooves, in the rig's own hoof order, each paired with the ground height
            // found directly under it.
            var hooves = new (Vector3, float)[4];
            for (int i = 0; i < 4; i++)
            {
                var hoof = cow.Rig.Hoof(i);
                var (hx, hz) = SiteFrame.FromUnity(hoof);   // the ground in this hoof's own place
                hooves[i] = (hoof, groundY(hx, hz));
            }
            return hooves;
        }

        /// <summary>
        /// Returns the id of the nearest active cow whose body bounds the ray meets within
        /// maxDistance, or null. Because the test is &lt;=, a later cow at exactly the same
        /// distance replaces an earlier one.
        /// </summary>
        public string Pick(Ray ray, float maxDistance)
        {
            string best = null;
            float bestDistance = maxDistance;
            foreach (var (id, cow) in cows)
            {
                // Hidden cows cannot be picked.
                if (cow.Root == null || !cow.Root.activeInHierarchy) continue;
                if (cow.Bounds().IntersectRay(ray, out float distance) && distance <= bestDistance)
                { best = id; bestDistance = distance; }
            }
            return best;
        }

        /// <summary>How many of the herd are in any of the hexes.</summary>
        public int CountIn(HashSet<string> hexes, double now)
        {
            int n = 0;
            foreach (var (_, cow) in cows)
            {
                // Cows with no state yet are not counted, and a cow whose current hex comes back
                // null counts in no hex.
                if (cow.State == null) continue;
                string h = GoatMotion.CurrentHex(cow.State, now);   // each cow's own state
                if (h != null && hexes.Contains(h)) n++;
            }
            return n;
        }

        /// <summary>Which cows are in <paramref name="index"/>, each asked
        /// where it is by its own state, as in <see cref="CountIn"/>.</summary>
        public List<string> InCell(string index, double now)
        {
            var ids = new List<string>();
            foreach (var (id, cow) in cows)
            {
                if (cow.State == null) continue;
                if (GoatMotion.CurrentHex(cow.State, now) == index) ids.Add(id);
            }
            return ids;
        }

        /// <summary>
        /// Tears down everything the herd made. The shared far meshes are gone afterwards, so no
        /// cow may be built or updated after this.
        /// </summary>
        public void Destroy()
        {
            foreach (var cow in cows.Values) cow.Destroy();
            foreach (var cow in vanishing) cow.Destroy();
            foreach (var rail in broken.Values) rail.Destroy();
            cows.Clear();
            broken.Clear();
            vanishing.Clear();
            // Meshes are not owned by any renderer; released here or they
            // outlive the place that made them.
            Kill(farStanding);
            Kill(farLying);
            if (ownsTemplate) Kill(template);
            model?.DestroyMirrors();
        }

        /// <summary>
        /// A rail that was broken and therefore falls: one span's posts and
        /// wire, rebuilt whenever the drawn fall changes. The old meshes are
        /// destroyed each time they are replaced.
        /// </summary>
        sealed class BrokenRail
        {
            /// <summary>
            /// The fall without the end shake, from 0 to 1. BrokenRails reports this value.
            /// </summary>
            public float Fallen { get; private set; }

            readonly GameObject root;
            readonly MeshFilter posts;
            readonly MeshFilter wires;
            readonly SiteData.Cell a, b;
            readonly string key;
            readonly float side;
            readonly double brokenAt;
            readonly Func<float, float, float> groundY;
            /// <summary>
            /// NaN compares unequal to everything, so the first Update always builds meshes.
            /// </summary>
            float drawn = float.NaN;

            public BrokenRail(string key, SiteData.Cell a, SiteData.Cell b, float side,
                double brokenAt, double now, Transform parent, Func<float, float, float> groundY)
            {
                this.key = key;
                this.a = a;
                this.b = b;
                this.side = side;
                this.brokenAt = brokenAt;
                this.groundY = groundY;

                root = new GameObject("Broken rail " + key);
                root.transform.SetParent(parent, false);
                posts = Child("Posts", FenceBuilder.PostMaterial());
                wires = Child("Wire", FenceBuilder.WireMaterial());
                // Built at once so that the rail has meshes before the first frame's Update.
                Update(now);
            }

            /// <summary>
            /// Makes one shadow-casting child with the given shared material and returns the filter
            /// whose mesh Update replaces.
            /// </summary>
            MeshFilter Child(string name, Material material)
            {
                var go = new GameObject(name);
                go.transform.SetParent(root.transform, false);
                var renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.On;
                return go.AddComponent<MeshFilter>();
            }

            public void Update(double now)
            {
                // How far the fall is along: nothing at the moment of the
                // break, and the whole span down after FallSeconds.
                float progress = Mathf.Clamp01((float)((now - brokenAt) / 1000d) / FallSeconds);
                // Squaring starts the fall slowly and speeds it up: at progress 0.5 the rail is
                // only 0.25 down.
                float fall = progress < 1f ? progress * progress : 1f;   // a rope cut under its own weight
                // The last part of the fall ends in a small shake, at rest
                // once the fall is complete.
                float shake = progress >= 1f ? 0f : Mathf.Sin(Mathf.Clamp01((progress - 0.8f) / 0.2f) * Mathf.PI) * 0.04f;

                Fallen = fall;
                float drawnFall = fall - shake;
                // Before the break and after the fall the drawn value stays fixed at 0 or 1, so no
                // new meshes are built on those frames.
                if (drawnFall == drawn) return;
                drawn = drawnFall;

                var (postMesh, wireMesh) = FenceBuilder.BrokenSegment(a, b, key, groundY, side, drawnFall);

                // The mesh's own bounds, grown, so the falling rail is not
                // culled while it moves.
                foreach (var m in new[] { postMesh, wireMesh })
                {
                    // Expand grows the size, so the box reaches 1 m further on each horizontal
                    // side and 2 m further up and down.
                    var box = m.bounds;
                    box.Expand(new Vector3(2f, 4f, 2f));
                    m.bounds = box;
                }

                // The replaced meshes are destroyed before the new ones are assigned. On the first
                // call sharedMesh is null and Kill does nothing.
                Kill(posts.sharedMesh);
                Kill(wires.sharedMesh);
                posts.sharedMesh = postMesh;
                wires.sharedMesh = wireMesh;
            }

            public void Destroy()
            {
                Kill(posts.sharedMesh);
                Kill(wires.sharedMesh);
                Kill(root);
            }
        }

        /// <summary>
        /// One cow's body: a posed near rig and a far body. Update drives it each frame from its
        /// report state, or Vanish does once it has been dropped after a shoo.
        /// </summary>
        sealed class CowVisual
        {
            public const float StartleSeconds = 0.5f;   // the pause before a shooed cow bolts
            public const float BoltSeconds = 2.4f;      // by then a shooed cow has faded out
            public const float FadeInSeconds = 1.5f;    // how long an arriving cow takes to fade in

            public readonly GameObject Root;
            public JObject State;
            /// <summary>
            /// Set by Herd.Apply when a report drops the motion, and read by Trampler.
            /// </summary>
            public JObject LastMotion;

            public string Id => id;
            public CowRig Rig => rig;

            readonly CowRig rig;
            readonly Renderer far;                  // the simpler body drawn at range
            readonly MeshFilter farFilter;
            readonly Material nearMaterial, farMaterial;
            readonly Mesh farStanding, farLying;    // shared; destroying them with this cow would leave the rest striding on the shape of that one
            /// <summary>
            /// Hash of the id, so the same cow always gets the same coat, size, phase and starting
            /// heading.
            /// </summary>
            readonly uint seed;
            GoatMotion.Correction correction;
            DecorLeash decorLeash;
            /// <summary>
            /// Yaw in radians, measured from +z towards +x to match Atan2(vx, vz). It stays null
            /// until the first placed frame.
            /// </summary>
            double? heading;
            float lie, graze, push;                 // 0..1 eases
            float time;
            readonly float size;
            Vector3? lastCenter;                   // last frame's body, for the speed the pose is driven with
            Vector3 lastForward;
            Vector3 velocity;                      // m/s, smoothed -- the speed eases rather than snapping
            float turnRate;                        // rad/s, smoothed
            float appear = -1f;                     // for FadeInSeconds after the cow first arrives, then off
            float vanish = -1f;                     // seconds since it started walking off; < 0 while it has not
            /// <summary>
            /// Where the reviewed cow has walked to. It resets to null whenever this cow is not
            /// under review, so a new review starts again from the pose's start.
            /// </summary>
            Vector2? reviewPosition;
            readonly string id;

            public CowVisual(string id, Transform parent, Material template, Mesh farStanding, Mesh farLying,
                CowModel model, Func<float, float, float> groundY)
            {
                this.id = id;
                seed = GoatLook.Hash(id);
                this.farStanding = farStanding;
                this.farLying = farLying;
                Root = new GameObject("Cow " + id);
                Root.transform.SetParent(parent, false);
                MotionWatch.Add(Root, 2f, "cow");
                // Each cow gets its own copy of the material so that its coat can differ.
                nearMaterial = new Material(template) { name = "Cow " + id };
                CowLook.ApplyTo(nearMaterial, seed, model?.Coat);
                rig = CowRig.Build(Root.transform, nearMaterial, seed, model);
                rig.Walk(groundY);
                size = CowLook.Scale(CowLook.Breed(seed));
                Root.transform.localScale = Vector3.one * size;

                // Copied from the coated near material so both bodies start with the same look;
                // afterwards only its _Coverage changes here.
                farMaterial = new Material(nearMaterial) { name = "Cow " + id + " far" };
                if (model != null)
                {
                    far = rig.BuildFar(farMaterial);
                }
                else
                {
                    // Without an imported model: a plain far body that swaps
                    // between the standing and the lying mesh.
                    var plane = new GameObject("Far");
                    plane.transform.SetParent(Root.transform, false);
                    farFilter = plane.AddComponent<MeshFilter>();
                    farFilter.sharedMesh = farStanding;
                    var mr = plane.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = farMaterial;
                    mr.shadowCastingMode = ShadowCastingMode.On;
                    mr.motionVectorGenerationMode = Wildlife.MotionVectors
                        ? MotionVectorGenerationMode.Object : MotionVectorGenerationMode.Camera;
                    far = mr;
                }
                // Off phase from the other cows.
                time = (seed % 1000) * 0.37f;
            }

            /// <summary>
            /// Starts the fade. Update counts it up and switches it off after FadeInSeconds.
            /// </summary>
            public void FadeIn() => appear = 0f;

            /// <summary>The whole body as it stands now, legs and all, for
            /// picking.</summary>
            public Bounds Bounds()
            {
                // Starts from a fixed box around the root, so a cow with every renderer disabled
                // can still be picked, then grows to each enabled renderer's world bounds.
                var bounds = new Bounds(Root.transform.position + Vector3.up * 0.8f, new Vector3(1.2f, 1.6f, 1.2f));
                foreach (var render in rig.Renderers) if (render.enabled) bounds.Encapsulate(render.bounds);
                return bounds;
            }

            /// <summary>
            /// The last non-zero walking direction as a unit vector in the site's x and z. It keeps
            /// its value while the cow stands, and starts pointing along +z.
            /// </summary>
            public Vector2 Direction { get; private set; } = new Vector2(0, 1);

            public void Update(double now, float deltaTime, SiteData site, Func<float, float, float> groundY, Vector3? eye)
            {
                if (State == null) return;
                // dt is clamped to 0.1 s, so a long hitch moves every ease by at most a tenth of a
                // second.
                float dt = Mathf.Clamp(deltaTime, 0f, 0.1f);
                time += dt;

                var review = Herd.Review;
                bool reviewed = review != null && review.id == id;

                float cx, cz;
                double vx, vz;
                string clockActivity;
                double clockUntil;
                if (reviewed)
                {
                    // A review cow walks from the pose's start at the pose's
                    // own speed, with the pose's activity.
                    var start = reviewPosition ?? review.start;
                    // The first reviewed frame already takes one step from the start.
                    reviewPosition = start + review.velocity * dt;
                    cx = reviewPosition.Value.x;
                    cz = reviewPosition.Value.y;
                    vx = review.velocity.x;
                    vz = review.velocity.y;
                    clockActivity = review.activity;
                    clockUntil = review.activityUntil;
                }
                else
                {
                    reviewPosition = null;
                    // The same sample as the goat's, read from this cow's own
                    // state.
                    var sample = GoatMotion.SampleAt(State, now);
                    var pos = GoatMotion.Position(State, sample, site.CellsByIndex, false);
                    // With no position, the cow keeps last frame's pose and opacity.
                    if (pos == null) return;
                    var (cowX, cowZ, cowVx, cowVz) = pos.Value;
                    var (ax, az) = correction.Apply(cowX, cowZ, dt);
                    cx = (float)ax; cz = (float)az;
                    vx = cowVx; vz = cowVz;
                    clockActivity = (string)State["activity"];
                    // A lie with no end time never triggers the early stand-up below.
                    clockUntil = (double?)State["activityUntil"] ?? double.MaxValue;
                }

                // A squared speed above 1e-8 is a speed above 1e-4.
                bool moving = vx * vx + vz * vz > 1e-8;
                if (moving)
                {
                    var velocityXZ = new Vector2((float)vx, (float)vz);
                    Direction = velocityXZ.normalized;
                }

                // Face where it is walking. A push has no velocity worth
                // facing: it faces the rail it leans on.
                double? aim = moving ? Math.Atan2(vx, vz) : (double?)null;
                if (!moving && clockActivity == "push"
                    && (string)State["pushSegment"] is string segment
                    && RailMidpoint(site, segment) is (var mx, var mz))
                    aim = Math.Atan2(mx - cx, mz - cz);
                if (!moving && reviewed && review.aim is double direction) aim = direction;

                // The first frame snaps straight to the aim. With no aim, seed % 628 over 100
                // gives a start between 0 and 6.27 radians, nearly a full turn.
                if (heading == null) heading = aim ?? (seed % 628) / 100.0;
                else if (aim is double target) heading = GoatMotion.SmoothHeading(heading.Value, target, dt * 0.6);

                // now and clockUntil are in milliseconds, so 3500 stands the cow up 3.5 seconds
                // before its lie ends.
                bool lying = clockActivity == "lie" && !moving
                    && now < clockUntil - 3500;   // stands up ahead of the end of the lie
                // The MoveTowards eases are linear. Lying down goes at 0.2 a second, five seconds
                // in all. Getting up takes about 1.2 s while walking (3/3.5 a second) and 3.5 s
                // while standing still.
                Ease(ref lie, lying ? 1f : 0f, dt, lying ? 0.2f : (moving ? 3f : 1f) / 3.5f);
                // Grazing waits until the cow is almost up, with lie under 0.05.
                Ease(ref graze, clockActivity == "graze" && !moving && lie < 0.05f ? 1f : 0f, dt);
                Ease(ref push, clockActivity == "push" && !moving ? 1f : 0f, dt);

                // A beast is kept off the decor it would walk into.
                var pen = DecorSpace.Active.Step(ref decorLeash,
                    new Vector2(cx, cz), Mathf.Min(1f, 0.63f * size + 0.1f), dt, 0f);
                // pen is the offset that keeps the body clear of decor. At size 1 the leash radius
                // is 0.73, and it is capped at 1 for large cows.
                cx += pen.x;
                cz += pen.y;

                // — walk
                Place(cx, cz, (float)heading.Value, dt);
                // Reported every frame, keyed by this visual; Destroy forgets the same key.
                AmbientSpace.Report(this, new AmbientBody
                {
                    position = new Vector2(cx, cz),
                    forward = new Vector2(Mathf.Sin((float)heading.Value), Mathf.Cos((float)heading.Value)),
                    halfLength = 0.86f * size,
                    radius = 0.63f * size,
                    cow = true,
                });
                VegetationOcclusion.NoteMover(Root.transform.position + Vector3.up * (0.75f * size), 1.69f * size);
                // The pose is driven by the three eases plus the cow's own time and seed, so cows
                // in the same state still move out of step.
                rig.Pose(graze, lie, push, time, seed);

                // Which body the camera sees: the near body inside 55 m, the
                // far body beyond 70 m, and a crossfade between them in the
                // band between.
                float range = eye is Vector3 e ? Vector3.Distance(e, Root.transform.position) : 0f;
                // At 62.5 m the far weight is (62.5 - 55) / 15 = 0.5. A cow that
                // FollowPortrait.Holds keeps its near body at any range.
                float farWeight = FollowPortrait.Holds(Root) ? 0f : Mathf.Clamp01((range - FarStart) / (FarEnd - FarStart));
                float shown = 1f;   // an arrived cow fades in rather than appearing
                if (appear >= 0f)
                {
                    appear += dt;
                    // Halfway through, at 0.75 s, SmoothStep gives 0.5.
                    shown = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(appear / FadeInSeconds));
                    if (appear >= FadeInSeconds) appear = -1f;
                }
                SetOpacity(farWeight, shown);
                // farFilter exists only without a model, so with a model no mesh is swapped here.
                if (farFilter != null) farFilter.sharedMesh = lie > 0.5f ? farLying : farStanding;
            }

            /// <summary>
            /// Moves the rig to x and z in the site frame. It derives the smoothed speed and turn
            /// rate the rig is driven with from the change since last frame; the first frame only
            /// records the start.
            /// </summary>
            private void Place(float x, float z, float yaw, float dt)
            {
                var position = SiteFrame.ToUnity(x, 0f, z);
                var forward = SiteFrame.YawToUnity(yaw) * Vector3.forward;
                if (lastCenter is Vector3 previous && dt > 1e-5f)
                {
                    // Smoothed, so a snap between two samples eases over a
                    // moment instead of reading as a flinch.
                    float a = 1f - Mathf.Exp(-dt / 0.1f);
                    var delta = position - previous;
                    delta.y = 0f;
                    // A frame with an ill-timed clock can move a cow by tens
                    // of metres in one go; that reading is left out rather
                    // than drawn as a gallop.
                    if (delta.magnitude < 3f) velocity += (delta / dt - velocity) * a;
                    // SignedAngle gives degrees about up, which this converts to radians per
                    // second.
                    turnRate += (Vector3.SignedAngle(lastForward, forward, Vector3.up) * Mathf.Deg2Rad / dt - turnRate) * a;
                }
                lastCenter = position;
                lastForward = forward;
                rig.Drive(position, forward, velocity, turnRate, size, dt);
            }

            // One weight for both bodies, so the near body's coverage and the
            // far body's coverage always add up to what is shown.
            private void SetOpacity(float farWeight, float shown)
            {
                // With a far weight of 0.5 and shown at 1, each body gets coverage 0.5.
                rig.SetCoverage((1f - farWeight) * shown);
                farMaterial.SetFloat("_Coverage", farWeight * shown);
                // The far renderer is switched off when its share is below 0.001, so close cows
                // skip drawing it.
                far.enabled = farWeight * shown > 0.001f;
            }

            // — the departure: run by Herd.Update once Herd.Apply has set a
            // shooed cow aside. A walk off the edge of the place: away from
            // the player, fading out as it goes, and removed once gone.
            public float VanishOpacity =>
                vanish < 0f ? 1f : Mathf.Clamp01(1 - (vanish - StartleSeconds) / (BoltSeconds - StartleSeconds));
            /// <summary>
            /// Chosen once, on the first Vanish call, and then kept fixed.
            /// </summary>
            Vector2 boltDirection;

            /// <summary>
            /// Opacity stays at 1 for the StartleSeconds pause, then falls linearly to 0 at
            /// BoltSeconds; at 1.45 s it is 0.5. The method returns false once opacity reaches 0,
            /// and Herd.Update then destroys the cow.
            /// </summary>
            public bool Vanish(float deltaTime, Func<float, float, float> groundY, Vector3? eye)
            {
                float dt = Mathf.Clamp(deltaTime, 0f, 0.1f);
                time += dt;
                // The position is read back from the root each frame rather than kept in a field.
                var (x, z) = SiteFrame.FromUnity(Root.transform.position);

                if (vanish < 0f)
                {
                    vanish = 0f;
                    // Startled away from the player, and failing that the way
                    // the cow is already facing.
                    float yaw = (float)(heading ?? 0);
                    boltDirection = new Vector2(Mathf.Sin(yaw), Mathf.Cos(yaw));
                    if (eye is Vector3 target)
                    {
                        var (ex, ez) = SiteFrame.FromUnity(target);
                        var away = new Vector2(x - ex, z - ez);
                        // An eye within 0.1 m horizontally gives no usable away direction, so the
                        // facing direction is kept.
                        if (away.sqrMagnitude > 0.01f) boltDirection = away.normalized;
                    }
                }

                vanish += dt;
                float opacity = VanishOpacity;
                if (opacity <= 0f) return false;

                // It sets off without snapping: grazing stops quickly, the lie
                // stands up over a moment, and the run waits until the startle
                // is over.
                Ease(ref graze, 0f, dt, 1f / 0.25f);
                Ease(ref lie, 0f, dt, 3f / 3.5f);
                Ease(ref push, 0f, dt, 1f / 0.25f);

                if (vanish > StartleSeconds)
                {
                    heading = GoatMotion.SmoothHeading(heading ?? 0,
                        Math.Atan2(boltDirection.x, boltDirection.y), dt * 2.5f);
                    // Speed rises from 0.8 to 2.5 per second over the first 0.6 s of the run; 0.3
                    // s into it, the speed is 1.65.
                    float speed = Mathf.Lerp(0.8f, 2.5f, Mathf.Clamp01((vanish - StartleSeconds) / 0.6f));
                    x += boltDirection.x * speed * dt;
                    z += boltDirection.y * speed * dt;
                }

                Place(x, z, (float)(heading ?? 0), dt);
                rig.Pose(graze, lie, push, time, seed);

                float range = eye is Vector3 e ? Vector3.Distance(e, Root.transform.position) : 0f;
                // The same 55 to 70 m crossfade, with both bodies scaled by the fading opacity.
                SetOpacity(Mathf.Clamp01((range - FarStart) / (FarEnd - FarStart)), opacity);
                return true;
            }

            // A push leans on the rail it has been refused: the midpoint of
            // the segment, in the site's frame.
            static (float x, float z)? RailMidpoint(SiteData site, string key)
            {
                var parts = key.Split('|');
                if (parts.Length != 2
                    || !site.CellsByIndex.TryGetValue(parts[0], out var a)
                    || !site.CellsByIndex.TryGetValue(parts[1], out var b))
                    return null;
                return ((a.x + b.x) / 2f, (a.z + b.z) / 2f);
            }

            /// <summary>
            /// A linear step toward the target at rate per second, which never overshoots.
            /// </summary>
            static void Ease(ref float value, float target, float dt, float rate = 1f) =>
                value = Mathf.MoveTowards(value, target, dt * rate);

            /// <summary>
            /// Leaves the shared far meshes alone, because the herd destroys those.
            /// </summary>
            public void Destroy()
            {
                AmbientSpace.Forget(this);
                Kill(Root);
                Kill(nearMaterial);
                Kill(farMaterial);
                rig.DestroyMeshes();
            }
        }

        // Set once a report has placed any cow; cows met after that fade in
        // rather than popping.
        bool applied;

        /// <summary>
        /// In play mode Destroy is deferred to the end of the frame, and it cannot be used in edit
        /// mode, hence DestroyImmediate there. Unity's null check also treats already destroyed
        /// objects as null, so killing twice does nothing.
        /// </summary>
        internal static void Kill(UnityEngine.Object target)
        {
            if (target == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(target);
            else UnityEngine.Object.DestroyImmediate(target);
        }
    }
}
