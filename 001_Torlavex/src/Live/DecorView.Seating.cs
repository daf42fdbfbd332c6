/*
 * Keeps the scene's decorations where their records put them. SeatStanding walks the standing list
 * a slice per frame and moves each piece to the height the drawn ground asks for, taking its
 * copies, carried pieces and bulbs along. Flowers are seated on stumps through StumpPose and
 * StumpPoseOn, or on other decorations through MountSeat, falling back to SpotPose and OnSurface;
 * HeldAt records each new foot and shows an item the first time it lands. Bulbs go through one
 * shared DecorLights instance that AddLights and SyncHungLights create on first need, and the hung
 * string lights are rebuilt whenever HungLights.Version changes. StumpHit works the other way,
 * turning a pointer ray into a bearing and height on a stump.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Play;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Torlavex.Live
{
    public sealed partial class DecorView : Play.IDecorView, World.SceneScan.IBulk
    {
        /// <summary>Every standing decoration sits as deep in the ground it stands on as the climb
        /// lets it, the fraction of its circle that is at its own height seeing to that (see
        /// <see cref="World.DrawnGround.NearShare"/>), so each follows the drawn ground where the
        /// climb shapes it. A slice of the standing list is re-seated each frame.</summary>
        void SeatStanding()
        {
            // The list is visited round-robin: seatCursor survives between frames, so with
            // SeatPerFrame 4 and ten standing items the frames visit 0–3, 4–7, then 8, 9, 0, 1,
            // and every item is revisited within three frames.
            if (standing.Count == 0) return;
            var circle = World.DrawnGround.Circle;
            // A skipped item (in move preview, or already within a centimetre) still spends one of
            // this frame's turns, so the budget counts visits, not moves.
            var n = Mathf.Min(SeatPerFrame, standing.Count);
            while (n-- > 0)
            {
                // Wrapping is checked before each read because StopStanding can shrink the list
                // between frames and leave the cursor past its end.
                if (seatCursor >= standing.Count) seatCursor = 0;
                var item = standing[seatCursor++];
                if (item.MovePreview) continue;
                var tr = item.Root.transform;
                var p = tr.position;
                // NearY is the height with the whole circle at the item's own level; each missing
                // share adds FarShift. For example, a share of 0.25 gives NearY + 0.75 × FarShift,
                // and a full share gives NearY exactly.
                var want = item.NearY + item.FarShift * (1 - World.DrawnGround.NearShare(circle, item.FadeX, item.FadeZ));
                // A one-centimetre dead band keeps small changes in the share from rewriting the
                // transform and its copies on every pass.
                if (Mathf.Abs(p.y - want) < 0.01f) continue;
                // The rise is taken before the position is overwritten; the bulbs are lifted by
                // this difference rather than placed again.
                var up = want - p.y;
                p.y = want;
                tr.position = p;
                // An item with its own model moves its copy directly; a parked one is synced
                // instead, and an item that is neither only carries its dependants.
                if (item.Model != null) Copies?.Move(item.Model);
                else if (item.Parked) SyncCopies(item);
                MoveCarried(item);
                // every carrier — a bulb, a secondary flower — stands with the
                // one it is in
                foreach (var slot in item.LightSlots) lights?.Lift(slot, up);
            }
        }

        /// <summary>
        /// Removes an item from the standing list in constant time by moving the last entry into
        /// its slot and updating that entry's StandingAt, so the list order is not kept. When the
        /// item is itself the last entry, it overwrites itself and is then dropped. StandingAt of
        /// -1 means not standing, and calling this again is harmless.
        /// </summary>
        void StopStanding(Item item)
        {
            if (item.StandingAt < 0) return;
            var last = standing[standing.Count - 1];
            standing[item.StandingAt] = last;
            last.StandingAt = item.StandingAt;
            standing.RemoveAt(standing.Count - 1);
            item.StandingAt = -1;
        }

        #region Soil


        /// <summary>Starts the record's colours on a decoration's light bulb.
        /// The colours are remembered on the item, so a later re-place brings
        /// them back the way the house chose them.</summary>
        void AddLights(Item item, DecorLooks.Look look, JObject record)
        {
            // The shared bulb set is made lazily and given the current hidden state before any
            // bulb is added to it.
            lights ??= new DecorLights(serverNow);
            lights.SetHidden(hidden);
            // Both the working colours and the record's colours start from the same value;
            // PlaceLights reads only the working copy.
            item.LightColors = item.RecordLightColors = DecorLooks.LightColorsOf(look, record["lightColors"]);
            // PlaceLights uses the bulb set without a null check, so it depends on the set having
            // been created here or in SyncHungLights.
            PlaceLights(item, look);
        }

        /// <summary>Puts every bulb one decoration carries where the decoration is —
        /// what a decoration that carries them does after it is moved.</summary>
        void MoveLights(Item item)
        {
            // An item that never had bulbs placed has no slots and is left alone, so no bulb set
            // is needed on this path.
            if (item.LightSlots.Length == 0) return;
            // the spout/rate/spread/colour keys are content-addressed, so a
            // rebuilt light bulb would find its bulbs already live at `now`
            // and ship start==end at those same keys; drop the ended bulbs
            // first so every key re-ships. Colour here is the one the bulbs
            // already wear, so the repaint changes nothing not moved.
            foreach (var slot in item.LightSlots) lights?.Remove(slot);
            // The look is fetched again by the item's Id, and the colours come from
            // item.LightColors, so a move keeps whatever colours the item last wore.
            PlaceLights(item, DecorLooks.LookOf(item.Id));
        }

        /// <summary>Where a light's emitter is and how it points, for the tilt an
        /// orchid leans a light at. A light that is not a spot is a point bulb
        /// at its source, facing the decoration's forward.</summary>
        static (Vector3 at, Vector3 dir) LightPose(Transform root, DecorLooks.LightLook light, int source, int tilt)
        {
            // Only spots tilt: a point bulb takes its source offset in the decoration's local
            // frame and uses the root's forward unchanged.
            if (!light.IsSpot) return (root.TransformPoint(light.Sources[source]), root.forward);
            // the flower's own tilt, about its own sideways axis (flowerTilt,
            // with the Unity sign — a forward lean the viewer sees to the far
            // side reads back from the side: about −x)
            var axis = root.rotation * Quaternion.Euler(-tilt, 0, 0);
            // The source offset is turned by the tilted rotation around the head axle, so every
            // emitter swings with the head; the beam points along the tilted forward.
            return (root.TransformPoint(light.HeadAxle) + axis * light.Sources[source], axis * Vector3.forward);
        }

        /// <summary>
        /// Builds one bulb per light source and stores the slot numbers on the item, replacing any
        /// earlier array; the caller must already have removed bulbs that were live in the old
        /// slots.
        /// </summary>
        void PlaceLights(Item item, DecorLooks.Look look)
        {
            var light = look.Light;
            var colors = item.LightColors;
            var tree = item.Root.transform;
            // The base seed comes from the item's cell and number, so the same decoration gets the
            // same bulb seeds every time it is placed.
            var id = Play.Decor.Draw(item.Cell, item.N);
            item.LightSlots = new int[light.Sources.Length];
            for (int i = 0; i < light.Sources.Length; i++)
            {
                var (at, dir) = LightPose(tree, light, i, item.Tilt);
                // Each source after the first is offset from the base seed by its index times a
                // fixed constant, with unchecked wraparound; source 0 keeps the base seed. The
                // last flag is taken from whether the item's key is in testedLights.
                item.LightSlots[i] = lights.Add(look, at, dir, colors, id + (uint)(i * unchecked((int)0x9E3779B1)),
                    false, testedLights.Contains(Key(item.Cell, item.N)));
            }
        }
        #endregion

        #region Wreath / how-many-lights
        /// <summary>
        /// Tears down every hung string: holders, their bulbs, and the version marker, so the next
        /// SyncHungLights sees no match and rebuilds.
        /// </summary>
        void DropHungLights()
        {
            foreach (var root in hungRoots)
                if (root != null)
                {
                    // Outside play mode, deferred Destroy is not available for scene objects, so
                    // the immediate form is used there.
                    if (Application.isPlaying) Object.Destroy(root); else Object.DestroyImmediate(root);
                }
            hungRoots.Clear();
            foreach (var slot in hungSlots) lights?.Remove(slot);
            hungSlots.Clear();
            hungVersion = -1;
        }

        /// <summary>
        /// Puts a string of lights up wherever the houses hang one. The model stands at the strand's
        /// origin, faces along it, and switches its detail levels by distance; its bulbs are the string's
        /// own light bulb (unity/decor-lights.mjs), coloured and dimmed as any light's.
        /// </summary>
        void SyncHungLights()
        {
            // Rebuilds only when the hung-light data has changed version; otherwise it costs one
            // comparison per call.
            if (hungVersion == HungLights.Version) return;
            DropHungLights();
            // The version is recorded before the empty and missing-asset checks, so a failed build
            // logs its error once per version instead of every frame.
            hungVersion = HungLights.Version;
            var kept = HungLights.Current;
            if (kept.Count == 0) return;
            // a look missing from the registry or a model missing from the
            // library is a build mistake, not a runtime condition to accept:
            // say it and leave the house unlit, instead of
            // unwinding the scene load out from under the bootstrap.
            var look = DecorLooks.LookOf("string-lights");
            if (look?.Light == null || Decoration("string-lights-strand") is not World.ModelLibrary.DecorationModel model)
            {
                Debug.LogError("Decor: the look \"string-lights\" or the model \"string-lights-strand\" is missing, " +
                               "so the house's string lights do not draw. Run unity/tools/gb.sh setup and build again.");
                return;
            }
            lights ??= new DecorLights(serverNow);
            lights.SetHidden(hidden);
            // The index e feeds each strand's bulb seeds, so strands keep their seeds only as long
            // as HungLights.Current keeps its order.
            for (int e = 0; e < kept.Count; e++)
            {
                var holder = new GameObject("hung string lights");
                // Parenting with worldPositionStays false and then setting the world pose places
                // the holder exactly at the strand origin, whatever the container's transform.
                holder.transform.SetParent(container, false);
                holder.transform.SetPositionAndRotation(kept[e].Origin, kept[e].Rotation);
                var lods = new LOD[model.levels.Length];
                for (int i = 0; i < model.levels.Length; i++)
                {
                    var lod = new GameObject($"LOD{i}");
                    lod.transform.SetParent(holder.transform, false);
                    lod.AddComponent<MeshFilter>().sharedMesh = model.levels[i];
                    var r = lod.AddComponent<MeshRenderer>();
                    r.sharedMaterial = model.material;
                    r.shadowCastingMode = ShadowCastingMode.On;
                    // Levels are matched to the last entries of DecorationSwitches. With 4
                    // switches and 2 levels, the offset is 2 and the levels use switches 2 and 3.
                    // With 2 switches and 3 levels, the offset is 0 and the index is capped, so
                    // the levels use 0, 1, 1.
                    lods[i] = new LOD(DecorationSwitches[Mathf.Min(i + Mathf.Max(0, DecorationSwitches.Length - model.levels.Length),
                        DecorationSwitches.Length - 1)], new[] { r });
                }
                // a string of lights is wires, bulbs and a socket: silhouette that lets the view
                // pass, and all of it in view or none of it
                var group = holder.AddComponent<LODGroup>();
                // With animated cross-fading, Unity blends between levels over time rather than by
                // the distance inside each band.
                group.fadeMode = LODFadeMode.CrossFade;
                group.animateCrossFading = true;
                group.SetLODs(lods);
                // The bounds are recalculated after SetLODs so that culling and switching use the
                // renderers actually assigned.
                group.RecalculateBounds();
                // Holders honour the current hidden state as they are built; later changes to
                // hidden reach them elsewhere.
                holder.SetActive(!hidden);
                hungRoots.Add(holder);
                // Hung bulbs take the look's own colours, not a record's. Their seed is (e·31 + i
                // + 1) times the constant, so the +1 keeps strand 0, bulb 0 off a zero seed.
                for (int i = 0; i < look.Light.Sources.Length; i++)
                    hungSlots.Add(lights.Add(look, holder.transform.TransformPoint(look.Light.Sources[i]),
                        holder.transform.forward, look.Light.Colors,
                        (uint)((e * 31 + i + 1) * unchecked((int)0x9E3779B1)), false, false));
            }
        }
        #endregion

        #region Mount
        /// <summary>A seat with the mount's footprint in it: the decoration is turned by
        /// <see cref="DecorSeats.Hang"/> for the surface normal and the yaw the caller asked, then moved out
        /// along the normal until the lowest point of its footprint touches the surface. One without a
        /// footprint seats by the angle alone — a decoration planted in the ground has none.</summary>
        public static (Vector3 at, Quaternion rotation) OnSurface(Vector3 point, Vector3 normal,
                                                                  int yaw, MountCard mount)
        {
            // The rotation is computed first because the footprint has to be measured in its
            // turned orientation.
            var rotation = DecorSeats.Hang(normal, yaw, mount);
            // With no mount card, or a card with no footprint, the point is returned unchanged and
            // only the angle applies.
            if (mount == null || mount.Foot.Length == 0) return (point, rotation);
            var low = float.PositiveInfinity;
            // Each footprint point is turned and projected on the normal; the minimum is how far
            // the lowest foot reaches along the normal.
            foreach (var local in mount.Foot) low = Mathf.Min(low, Vector3.Dot(rotation * local, normal));
            // Moving back by that minimum brings the lowest foot onto the surface. A foot 0.03
            // below gives low = −0.03 and pushes the piece 0.03 outward; if every foot lies above,
            // low is positive and the piece is drawn in.
            return (point - normal * low, rotation);
        }

#endregion

        #region Pot / Carried

        /// <summary>
        /// The soil a decoration aims for on <paramref name="place"/>: the spot's own point, or the full
        /// point past the rim where the spot drapes and the decoration trails.
        /// </summary>
        static Vector3 PlantSoil(DecorLooks.SpotPlace place, string id) =>
            place.Drapes && DecorLooks.LookOf(id).Trails ? place.FullAt.Value : place.At;

        /// <summary>
        /// The way a soil decoration's foot turns about its own axis: a trailing decoration on a draping
        /// spot follows the host's up, everything else keeps the plain <paramref name="yaw"/> turn.
        /// </summary>
        static Quaternion SoilTurn(Transform host, DecorLooks.SpotPlace place, string id, int yaw) =>
            !place.Drapes || !DecorLooks.LookOf(id).Trails
                ? Quaternion.Euler(0, yaw, 0)
                : Quaternion.FromToRotation(Vector3.up, host.up) * Quaternion.Euler(0, yaw, 0);

        /// <summary>
        /// Gives a pose in world space from a host-local spot; it is the fallback when MountSeat
        /// finds no mount shell.
        /// </summary>
        static (Vector3 at, Quaternion rotation) SpotPose(Transform host, DecorLooks.SpotPlace place, string id, int yaw, int variant)
        {
            // For a draping spot with a trailing kind, this reads FullAt.Value, so such spots must
            // carry a FullAt.
            var soil = PlantSoil(place, id);
            var at = host.TransformPoint(soil);
            // A spot without soil is a surface: the world-space Out direction becomes the normal
            // for OnSurface, with the kind's mount card for decorations and variant.
            if (!place.Soil)
                return OnSurface(at, host.TransformDirection(place.Out).normalized, yaw,
                                 MountFor(id, variant)?.OnDecoration);
            // A soil spot keeps the soil point as it is and turns only about the vertical, or
            // about the host's up for a trailing decoration on a draping spot.
            return (at, SoilTurn(host, place, id, yaw));
        }

        /// <summary>
        /// Where a flower on a decoration of its own goes: on the host's mount surface where it has one
        /// (<see cref="MountSeat"/>), otherwise at the spot the host reports.
        /// </summary>
        public (Vector3 at, Quaternion rotation)? CarriedPose(string id, string cell, long host, int spot, int yaw, int variant = 0)
        {
            // Only reports a pose and moves nothing; an unknown or not-yet-placed host, or a spot
            // index outside the host's spots, gives null.
            if (!items.TryGetValue(Key(cell, host), out var host1) || !host1.Placed) return null;
            var order = DecorLooks.LookOf(host1.Id).Spots;
            if (spot < 0 || spot >= order.Count) return null;
            // Tries the same two steps as SeatCarried (mount surface first, then the spot), so a
            // preview and the actual seating agree.
            return MountSeat(host1, order[spot], id, yaw, variant, out _, out var seat)
                ? (seat.Position, seat.Rotation) : SpotPose(host1.Root.transform, order[spot], id, yaw, variant);
        }

        /// <summary>
        /// Seats a flower on the surface it stands on, when it has one and that surface bears it — where a
        /// mount shell is near the spot and the card fits on it (<see cref="DecorSeats.OnMount"/>).
        /// Everything else reports nothing, so the caller puts the flower where the spot left it.
        /// </summary>
        bool MountSeat(Item host, DecorLooks.SpotPlace place, string id, int yaw, int variant,
                       out Torlavex.Vegetation.BarkSurface surface, out DecorSeat seat)
        {
            // Both outputs are cleared first, so every false return leaves them at default and
            // callers may read them regardless.
            surface = default;
            seat = default;
            // Soil spots never use a mount shell; a host without a root has nothing to measure
            // against.
            if (place.Soil || host.Root == null) return false;
            var mount = MountFor(id, variant);
            if (mount == null) return false;
            var look = DecorLooks.LookOf(host.Id).Decoration;
            if (look == null) return false;
            // The shell is looked up in the host model's local frame by the spot's point and
            // outward direction; no shell near the spot falls back to the spot pose.
            if (Decoration(look)?.MountAt(place.At, place.Out) is Vegetation.MountShell shell)
            {
                var tree = host.Root.transform;
                // The shell's surface is moved into world space with the host's current matrix, so
                // the host must already be posed.
                surface = shell.On(tree.localToWorldMatrix);
                var at = tree.TransformPoint(place.At);
                var outward = tree.TransformDirection(place.Out);
                // The flag passed by reference is not read afterwards; only the returned result
                // and the seat are used.
                var flag = false;
                // The plain OnSurface pose for the same point is given to OnMount along with the
                // surface and the shell's bearing and height.
                return DecorSeats.OnMount(surface, shell.bearing, shell.y, at, outward.normalized,
                                          OnSurface(at, outward.normalized, yaw, mount.OnDecoration),
                                          mount.OnDecoration, ref seat, ref flag);
            }
            return false;
        }

        /// <summary>
        /// Grows the kind's roots on <paramref name="surface"/> from the seat it is in, once close up and
        /// once for the sway range, in the model's own frame.
        /// </summary>
        void RootsOnFace(Item item, Vegetation.BarkSurface surface, DecorSeat seat)
        {
            // Both root meshes and the model must exist; the mount is taken for the item's
            // version, not the variant.
            if (item.RootsClose == null || item.Model == null) return;
            var mount = DecorLooks.LookOf(item.Id).MountOf(item.Version);
            if (mount == null) return;
            // The world-to-local matrix of the model is passed so the roots are built in the
            // model's own frame and move with it.
            var local = item.Model.transform.worldToLocalMatrix;
            // One seed is derived from the item's key and used for both builds, so the two root
            // sets grow from the same salt and look the same each time.
            var salt = DecorRoots.Seed(item.Key);
            DecorRoots.Build(item.RootsClose, surface, seat, mount.OnDecoration, salt, local,
                6, 1f, 1, null);
            // The sway-range set is built with its own counts and with SwayReach in place of 1f.
            DecorRoots.Build(item.RootsPlay, surface, seat, mount.OnDecoration, salt, local,
                3, SwayReach, 2, null);
        }
        #endregion

        /// <summary>Where a decoration rests on a stump: <paramref name="yaw"/> picks the way round its
        /// side, and <paramref name="up"/> how high up the bark it sits. A kind that goes on a tree is
        /// seated on the bark with its mount card; in the middle, or for any other kind, it stands on the
        /// stump's top, lifted by its model's feet where it is a tree kind.</summary>
        /// <param name="up">The height up the stump in hundredths, or null where none was reported.</param>
        public (Vector3 at, Quaternion rotation)? StumpPose(string id, string trunk, int yaw, int? up,
                                                            bool middle = false, int variant = 0)
        {
            // An unknown trunk gives null; PlaceOnStump turns that into waiting among the
            // unplaced.
            if (!StumpSeats.Find(trunk, out var seat)) return null;
            // A stump's held flower is aimed where there is bark below it; a kind that does not go on a
            // tree keeps the seat's top.
            var onBark = Play.Decor.Catalog.TryGetValue(id ?? "", out var kind) && kind.OnTree;
            // Only a tree kind that is not asked into the middle goes onto the bark; everything
            // else stands on the top.
            var top = onBark && !middle;
            var mount = top ? MountFor(id, variant) : null;
            // a stump's big flower in the middle is sat up off the top by how far its model's feet
            // reach below it
            var lift = onBark && middle
                       && FlowerVersion(Library(), DecorLooks.LookOf(id).Model, variant, out _) is World.ModelLibrary.FlowerModel stand
                ? StandLift(stand.prefab) : 0f;
            // remember is always true here, so live placement goes through DecorSeats.Find.
            return StumpPoseOn(seat, yaw, up, top ? mount : null, top, lift, true);
        }

        /// <summary>
        /// What a button is sat above of a prefab lifted so the button meets the ground: how far down the
        /// lowest foot of its own geometry reaches, read from the mesh the design sits the button on
        /// (<see cref="PotPrefix"/> names where there are any; "free-roots" are skipped). <c>0</c> where
        /// the prefab carries none, so a model without feet stands on the surface as before. The answer
        /// is kept per prefab.
        /// </summary>
        public static float StandLift(GameObject prefab)
        {
            // A null prefab gives 0 and is not cached.
            if (prefab == null) return 0f;
            // Keyed by instance ID, so each loaded prefab is measured once; a result of 0 is
            // cached as well.
            if (StandLifts.TryGetValue(prefab.GetInstanceID(), out var known)) return known;
            var meshes = prefab.GetComponentsInChildren<MeshFilter>(true);
            // If any mesh is named with PotPrefix, only those meshes count as feet; otherwise
            // every mesh does.
            var spawn = meshes.Any(f => f.name.StartsWith(PotPrefix, System.StringComparison.Ordinal));
            // the prefab frame's asset import correction (see MountFrame), so a light lift is a light lift
            var frame = Matrix4x4.TRS(Vector3.zero, MountFrame, prefab.transform.localScale)
                      * prefab.transform.worldToLocalMatrix;
            // the lowest of the feet the design sits the button on, taken along the model's own down —
            // free-roots left where they are; a model whose
            // feet are all "pot-"-named or all not has its whole mesh pool for the test
            var low = 0f;
            // Measures only the bounding-box corners of each counted mesh, not its vertices, so
            // the lift follows the box's lowest corner.
            foreach (var mesh in meshes)
            {
                if (mesh.sharedMesh == null) continue;
                // This keeps the pool to the prefixed meshes when there are any and to all meshes
                // when there are none.
                if (mesh.name.StartsWith(PotPrefix, System.StringComparison.Ordinal) != spawn) continue;
                // The prefix is cut off before the free-roots test, so a prefixed free-roots mesh
                // is skipped too.
                var name = spawn
                    ? mesh.name.Substring(PotPrefix.Length)
                    : mesh.name;
                if (name.StartsWith("free-roots", System.StringComparison.Ordinal)) continue;
                var box = mesh.sharedMesh.bounds;
                // Takes each mesh to prefab space and then through the mount-frame correction, so
                // the y read below runs along the model's own up.
                var to = frame * mesh.transform.localToWorldMatrix;
                // The three bits of i choose the min or max side on x, y and z, giving all eight
                // box corners.
                for (int i = 0; i < 8; i++)
                {
                    var p = box.center + Vector3.Scale(box.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // low starts at 0, so geometry that stays above the origin leaves the lift at
                    // 0 instead of lowering the piece.
                    low = Mathf.Min(low, to.MultiplyPoint3x4(p).y);
                }
            }
            // The sign is flipped so the lift is a positive height: a lowest corner at y = −0.12
            // is stored and returned as 0.12.
            return StandLifts[prefab.GetInstanceID()] = -low;
        }

        /// <summary>
        /// Where a decoration rests on a seat. Off the bark it stands on the stump's top, raised by
        /// <paramref name="lift"/>. On the bark its height is <paramref name="up"/> over the stump's height,
        /// kept between 4 % and 98 % of it; where the bark is known and a mount card is carried, the card
        /// is fitted to the bark there (<see cref="DecorSeats.Find"/> when <paramref name="remember"/> is
        /// set, otherwise <see cref="DecorSeats.Solve"/>), and failing that the seat's side at that height
        /// is taken.
        /// </summary>
        public static (Vector3 at, Quaternion rotation) StumpPoseOn(StumpSeats.Seat seat, int yaw, int? up,
                                                                     MountCard mount, bool onBark,
                                                                     float lift = 0f, bool remember = false)
        {
            DecorSeat held = default;
            // Off the bark, the yaw is a plain world turn and the only vertical change is the
            // lift.
            if (!onBark) return (seat.Top + Vector3.up * lift, Quaternion.Euler(0, yaw, 0));
            // up is in hundredths of a unit and becomes a fraction of the stump's height, with the
            // height floored at 0.05 to avoid dividing by tiny stumps. Example: up 30 on a
            // 1.5-high stump gives 0.3 / 1.5 = 0.2. With no up, StumpOrchidNoUp is used.
            var high = up.HasValue ? up.Value * 0.01f / Mathf.Max(seat.Height, 0.05f) : StumpOrchidNoUp;
            // The fraction is kept at 0.04–0.98, so a piece never sits at the very foot or above
            // the top edge.
            high = Mathf.Clamp(high, 0.04f, 0.98f);
            // The card is fitted only where the seat's bark is known and a card is given;
            // otherwise the pose comes from the seat's side.
            if (seat.Bark.Ok && mount != null)
            {
                // where the card meets the bark, not at the stump's centre: the mount has a lower
                // corner, and a centre seat floats its back at any slope
                var ok = remember
                    ? DecorSeats.Find(seat.Bark, yaw, high * seat.Height, mount, ref held, 0f)
                    : DecorSeats.Solve(seat.Bark, yaw, high * seat.Height, mount, ref held, 0f);
                // The fitted height is passed in absolute units (the fraction times the height),
                // and a successful fit returns the seat's own pose.
                if (ok) return (held.Position, held.Rotation);
            }
            // The fallback reads the point and outward direction on the side at this bearing and
            // fraction, then seats the card's footprint on it; a null mount keeps the side point
            // as it is.
            seat.Side(yaw, high, out var at, out var direction);
            return OnSurface(at, direction, yaw, mount);
        }

        /// <summary>
        /// Where a ray meets a stump's column — on its side or across its top — so the pick's height
        /// marker can stand where an orchid would go on it.
        /// </summary>
        /// <returns>The distance along the ray, the bearing around the trunk in whole degrees, the height
        /// above the stump's foot in hundredths, and whether the hit lands on the inner part of the top
        /// face; null where the ray misses the stump.</returns>
        public (float point, int top, int height, bool held)? StumpHit(string trunk, Ray ray)
        {
            // The stump is treated as an upright cylinder around the axis through Top, with a side
            // and a top lid but no bottom lid.
            if (!StumpSeats.Find(trunk, out var seat)) return null;
            // the wide face's round edge, or what a held orchid's reach is taken from instead
            var size = Mathf.Max(seat.Most + seat.MiddleMost, StumpLeastReach);
            var bottom = seat.Top.y - seat.Height;
            // where the column meets the ray: on its side, across its lids, and lost over either lid
            var o = new Vector2(ray.origin.x - seat.Top.x, ray.origin.z - seat.Top.z);
            var d = new Vector2(ray.direction.x, ray.direction.z);
            var qa = d.sqrMagnitude;
            var qb = 2 * Vector2.Dot(o, d);
            var qc = o.sqrMagnitude - size * size;
            float point;
            // bark is the far root, where the ray leaves the side; it stays infinite on the
            // straight-along-the-axis path so the lid check below never rejects that path.
            float bark = float.PositiveInfinity;
            var lid = false;
            // A nearly vertical ray has no usable quadratic; it can only hit the top lid, and only
            // from inside the circle going down.
            if (qa < 1e-6f)
            {
                // straight down or up the axis: the side changes nothing, and one lid is the way on
                if (qc > 0 || ray.direction.y >= 0) return null;
                // The distance to the plane at Top's height along the ray.
                point = (seat.Top.y - ray.origin.y) / ray.direction.y;
                lid = true;
            }
            else
            {
                var root = qb * qb - 4 * qa * qc;
                // A negative discriminant means the ray's horizontal line misses the circle.
                if (root < 0) return null;
                root = Mathf.Sqrt(root);
                bark = (-qb + root) / (2 * qa);
                if (bark <= 0) return null; // the ray was past this side already
                // The near root is where the ray enters the side; clamping to 0 means an origin
                // already inside the column starts its hit at the origin.
                point = Mathf.Max(0, (-qb - root) / (2 * qa));
            }
            var y = ray.origin.y + ray.direction.y * point;
            // Entering the side above the top means the ray is over the column there; it hits only
            // if it comes down through the top plane before it leaves the side.
            if (y > seat.Top.y)
            {
                if (ray.direction.y >= 0) return null;
                point = (seat.Top.y - ray.origin.y) / ray.direction.y;
                // Reaching the top plane beyond the far side means the ray passes over the whole
                // stump.
                if (point > bark) return null;
                lid = true;
            }
            else if (y < bottom)
                return null;
            // the ordinal around the trunk, 0..360, and the height as the nearest hundredth
            // wheels say it — the rounding matters: truncating an orchid's height led it to a
            // number just under that wheel's, and on to a spot its own side did not fit.
            var hit = ray.GetPoint(point);
            // Atan2 of (x, z) gives 0° toward +z and 90° toward +x, in −180..180; the return folds
            // it into 0..359, so −90 becomes 270.
            var around = Mathf.RoundToInt(Mathf.Atan2(hit.x - seat.Top.x, hit.z - seat.Top.z) * Mathf.Rad2Deg);
            // The height is in hundredths above the foot and kept between StumpOrchidLowest of the
            // height and half the height. Example: on a 1.2-high stump a hit 0.9 up gives 90,
            // which is capped to 60.
            var height = Mathf.Clamp(Mathf.RoundToInt((hit.y - bottom) * 100),
                                     Mathf.RoundToInt(seat.Height * 100 * StumpOrchidLowest),
                                     Mathf.RoundToInt(seat.Height * 100 / 2));
            // a hit on the lid near the centre is marked as held
            var held = lid && new Vector2(hit.x - seat.Top.x, hit.z - seat.Top.z).sqrMagnitude
                < StumpOrchidLowest * seat.Radius * seat.Radius;
            // Max(1, …) keeps the reported height at least one hundredth even if the clamp range
            // collapses to zero.
            return (point, ((around % 360) + 360) % 360, Mathf.Max(1, height), held);
        }

        #region HeldDecoration
        /// <summary>Records where a decoration now stands, refreshes its seats, and the first time it
        /// is placed shows it and syncs its copies.</summary>
        void HeldAt(Item item, Vector3 position)
        {
            item.Foot = position;
            // NearY is the base height SeatStanding measures from, so each new placement resets
            // the standing offset.
            item.NearY = position.y;
            (item.SiteX, item.SiteZ) = World.SiteFrame.FromUnity(position);
            (item.FadeX, item.FadeZ) = (item.SiteX, item.SiteZ);
            var info = DecorLooks.LookOf(item.Id);
            // Seats are recomputed on every call, not only the first, because a moved decoration
            // moves the seats it offers.
            if (info.Seats.Count > 0) seats[item.Key] = SeatsOf(item, info);
            // Everything below runs once: later placements return here, leaving visibility and
            // unplaced membership as they are.
            if (item.Placed) return;
            item.Placed = true;
            unplaced.Remove(item);
            // An item is shown only if its state is visible and the view is not hidden.
            item.Root.SetActive(Visible(item.State) && !hidden);
            SyncCopies(item);
        }

        /// <summary>Puts a flower on the stump its record names (<see cref="StumpPose"/>); one whose
        /// stump cannot be found waits among the unplaced.</summary>
        void PlaceOnStump(Item item)
        {
            // A flower's own stump takes its reported up; one riding on a host stump uses FelledUp
            // instead.
            var trunk = item.Stump ?? item.HostStump;
            // TurnYaw, when set, takes priority over the record's Yaw.
            if (StumpPose(item.Id, trunk, item.TurnYaw ?? item.Yaw, item.Stump != null ? item.Up : item.FelledUp, item.Middle,
                    item.Variant) is not (var at, var rotation))
            {
                // An item that was placed before keeps its last pose when its stump vanishes; only
                // one never placed is queued to wait.
                if (!item.Placed) unplaced.Add(item);
                return;
            }
            var tr = item.Root.transform;
            // Moves under a centimetre (0.0001 is 0.01 squared) and turns under 0.01° count as no
            // change, and the refresh below is skipped entirely.
            if (item.Placed && (at - tr.position).sqrMagnitude < 0.0001f && Quaternion.Angle(rotation, tr.rotation) < 0.01f)
                return;
            tr.SetPositionAndRotation(at, rotation);
            // The item's own foundation is hidden while it stands on a stump.
            if (item.Foundation != null) item.Foundation.gameObject.SetActive(false);
            HeldAt(item, at);
            // Roots from an earlier mount seat are cleared, since a stump seat grows none here.
            ClearRoots(item);
            // An orchid's ring reads on the very spot the flower is seated on — measured from
            // the realised stump, not the trimmed trunk it stood on, so its ring is centered there too.
            if (item.Ring != null && IsOrchid(item) && StumpSeats.Find(trunk, out var seat))
                RingOnHost(item, seat.Top + Vector3.down * seat.Height,
                           Mathf.Max(seat.Most, StumpLeastReach) + 0.05f);
            // a light record still waiting is set now that the flower stands on a stump;
            // otherwise the bulbs it already has move with it.
            if (item.LightRecord is { } record)
            {
                /// <summary>
                /// The record is cleared before it is used, so it is applied only once even if
                /// placement runs again.
                /// </summary>
                item.LightRecord = null;
                AddLights(item, DecorLooks.LookOf(item.Id), record);
            }
            else MoveLights(item);
            // Carried pieces and sway follow after HeldAt, so they read the item's new pose.
            MoveCarried(item);
            ApplySway(item);
        }

        /// <summary>Whether the item's kind is one that goes on a tree.</summary>
        static bool IsOrchid(Item item) =>
            Play.Decor.Catalog.TryGetValue(item.Id ?? "", out var kind) && kind.OnTree;

        /// <summary>
        /// Empties both root meshes without destroying them, so RootsOnFace can build into them
        /// again.
        /// </summary>
        static void ClearRoots(Item item)
        {
            if (item.RootsClose != null) item.RootsClose.Clear();
            if (item.RootsPlay != null) item.RootsPlay.Clear();
        }

        void RingOnHost(Item item, Vector3 ground, float radius)
        {
            // The old ring's active state is read first so the new ring matches it. Destroy is
            // deferred to the end of the frame, and the new ring is made right away under the
            // item's root.
            var on = item.Ring.activeSelf;
            Object.Destroy(item.Ring);
            item.Ring = DecorParts.Ring(item.Root.transform, radius, ghostMaterial);
            // The ring is set with a world pose and identity rotation, so it lies flat at the
            // ground point however the item is turned.
            item.Ring.transform.SetPositionAndRotation(ground, Quaternion.identity);
            item.Ring.SetActive(on);
            PaintRing(item);
        }

        /// <summary>
        /// Seats a flower on the decoration it stands/hangs on — on its mount surface where the
        /// decoration has one (<see cref="MountSeat"/>), otherwise at the spot it reported —
        /// parented to that decoration's root, since its spot is in that root's own frame either way.
        /// </summary>
        void SeatCarried(Item item, bool again)
        {
            // Previews and items without a host are left alone.
            if (item.MovePreview || item.Host is not { } hostN) return;
            if (!items.TryGetValue(Key(item.Cell, hostN), out var host) || !host.Placed || host.Root == null)
            {
                // A host that is missing, not yet placed, or without a root leaves the item
                // waiting in the unplaced set.
                unplaced.Add(item);
                return;
            }
            var order = DecorLooks.LookOf(host.Id).Spots;
            // A spot index past the host's current spots takes the item off the unplaced list
            // without seating it.
            if (item.Spot >= order.Count)
            {
                // a place beyond the ones the host has right now just waits
                unplaced.Remove(item);
                return;
            }
            var tr = host.Root.transform;
            // already seated under this host: nothing to do unless asked again
            if (item.Placed && !again && item.Root.transform.parent == tr) return;
            // the mount surface first; where there is none, the spot the host reports (SpotPose)
            var seated = MountSeat(host, order[item.Spot], item.Id, item.TurnYaw ?? item.Yaw, item.Variant, out var surface, out var seat);
            (Vector3 at, Quaternion rotation) = seated
                ? (seat.Position, seat.Rotation)
                : SpotPose(tr, order[item.Spot], item.Id, item.TurnYaw ?? item.Yaw, item.Variant);
            // Reparenting keeps the world pose, and the pose is then set directly, so the item
            // keeps the host-relative placement when the host moves.
            item.Root.transform.SetParent(tr, true);
            item.Root.transform.SetPositionAndRotation(at, rotation);
            // The host's carried list is created on first need and never gets the same item twice.
            if (!(host.Carried ??= new List<Item>()).Contains(item)) host.Carried.Add(item);
            HeldAt(item, at);
            // Roots are grown only when the flower sits on a mount surface; a spot seat clears any
            // left from before.
            if (seated) RootsOnFace(item, surface, seat);
            else ClearRoots(item);
            if (item.Ring != null && IsOrchid(item))
                RingOnHost(item, host.Foot, host.Radius);
            // a decoration that stands in a clay base: a clay disc under the base
            if (order[item.Spot].Disc > 0 && item.SoilDisc == null)
            {
                // A spot whose decoration is drawn leaning (Drapes) and trails takes its full disc,
                // so the clay reaches where the model's foot does; every other spot takes the
                // spot's own disc.
                var wide = order[item.Spot].Drapes && DecorLooks.LookOf(item.Id).Trails;
                // The cylinder's scale is twice the disc radius: a disc of 0.15 gives a slab 0.3
                // wide and 0.01 thick, set a centimetre under the item's root.
                var over = 2 * (wide ? order[item.Spot].FullDisc : order[item.Spot].Disc);
                // The disc is made once per item (while SoilDisc is null), so seating again does
                // not stack discs.
                var disc = DecorParts.Instantiate(item.Root.transform, new[]
                {
                    new DecorParts.Part
                    {
                        Shape = DecorParts.Shape.Cylinder,
                        Position = Vector3.down * 0.01f,
                        Scale = new Vector3(over, 0.01f, over),
                        Fixed = PotSoil,
                    },
                }, lit)[0];
                Paint(disc, PotSoil);
                // The disc is built in the item's frame, then moved under the host keeping its
                // world place, and its rotation is reset so it lies flat in the host's frame.
                disc.transform.SetParent(tr, true);
                disc.transform.localRotation = Quaternion.identity;
                item.SoilDisc = disc.gameObject;
            }
            // a flower that stands in a plant's dirt: the host's perches are added to the space again
            if (order[item.Spot].Soil && DecorLooks.LookOf(host.Id).Perches.Count > 0)
                AddToSpace(host, DecorLooks.LookOf(host.Id), host.SiteX, host.SiteZ);
            // Sway is applied after the pose is final; an item tied to a species then also follows
            // its plant.
            ApplySway(item);
            if (item.Species != null) FollowPlant(item);
        }

        /// <summary>Lets the decorations that stood on a decoration about to leave go: they are
        /// hidden, taken back under the container and wait to be placed again.</summary>
        void LetGoOfCarried(Item host)
        {
            // Skipped while the whole view is clearing, and for hosts that have no spots.
            if (clearing || DecorLooks.LookOf(host.Id).Spots.Count == 0) return;
            // Every item is scanned, not host.Carried, so pieces that match the host's cell and
            // number but were never seated are released as well.
            foreach (var other in items.Values)
                if (other.Cell == host.Cell && other.Host == host.N && other.Root != null)
                {
                    // Each piece goes back under the container with its world pose kept, is marked
                    // unplaced, hidden, and has its copies synced to that state.
                    other.Root.transform.SetParent(container, true);
                    other.Placed = false;
                    other.Root.SetActive(false);
                    SyncCopies(other);
                    // The clay disc was parented to the host, so it is destroyed here rather than
                    // left behind.
                    if (other.SoilDisc != null) { Object.Destroy(other.SoilDisc); other.SoilDisc = null; }
                    unplaced.Add(other);
                }
            // The list is dropped because every entry in it has just been let go.
            host.Carried = null;
        }

        /// <summary>Puts an item back where its spot says — on a stump, seated on a decoration, or on its tree.</summary>
        void PlaceAgain(Item item)
        {
            // A stump, whether the item's own or its host's, takes priority over a host
            // decoration; the tree is the last resort.
            if (item.Stump != null || item.HostStump != null)
            {
                PlaceOnStump(item);
                return;
            }
            if (item.Host != null)
            {
                // again is false, so an item already under its host is not seated a second time.
                SeatCarried(item, false);
                return;
            }
            PlaceOnTree(item, true);
        }
        #endregion
    }
}
