/*
 * Poses decor that rides on tree bark, builds its root meshes and exposes test hooks that read
 * per-item state. Items live in the items dictionary under Key(cell, n). EpiphytePose and LowPose
 * ask DecorSeats for a seat on the bark, and fall back to simpler poses when no bark shape or seat
 * is had. LowPose keeps ride state on the Item between calls (RideShell, RideBearing, RideShare,
 * RideLast), so riding only progresses over repeated calls for the same item. Root fitting can
 * defer: it queues level making on cutsChain, parks the item in rootsCutting, and RootsWhenCut
 * later resumes it on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Torlavex.Play;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Live
{
    public sealed partial class DecorView : IDecorView, SceneScan.IBulk
    {
        /// <summary>Brings a parked item back: its model is built again and shown in
        /// its palette, swaying as before.</summary>
        private void Unpark(Item item)
        {
            // Unparked always runs; the model is rebuilt and shown only when the item has a
            // FlowerModel.
            Unparked(item);
            if (item.FlowerModel is not { } model) return;
            BuildModel(item, model);
            DecorLooks.Look look = DecorLooks.LookOf(item.Id);
            // With no palettes the model is plain gray. Otherwise the stored index is clamped into
            // range, so index 7 with 3 palettes picks entry 2. The colours are that entry's Item2.
            Color[] palette = look.Palettes.Count == 0
                ? new[] { Color.gray }
                : look.Palettes[Mathf.Clamp(item.Palette, 0, look.Palettes.Count - 1)].Item2;
            ShowModel(item, look, palette, Visible(item.State));
            ApplySway(item);
        }

        /// <summary>How high (metres) an epiphyte's foot rides: the given centimetres,
        /// else the tree's bark read along its axis, else a share of the tree's height.</summary>
        private float UpOf(string tree, Vector3 foot, float height, int? up, BarkSurface surface = default)
        {
            // An explicit centimetre height wins, so 150 becomes 1.5 m.
            if (up is { } cm) return cm * 0.01f;
            // From the tree's bark reading, the height is the bark point's offset from the foot
            // projected on its axis, never below 0.05 m.
            if (treeBark?.Invoke(tree) is { Item1: true } bark)
                return Mathf.Max(0.05f, Vector3.Dot(bark.Item2 - foot, bark.Item3));
            // Last resort: a StandStep share of the height, kept within 0.8–3.2 m. Callers that
            // pass height 0 (SeatForTest, RootsOnBark) therefore land on 0.8 m here.
            return Mathf.Clamp(height * StandStep, 0.8f, 3.2f);
        }

        /// <summary>An epiphyte or a carried planter, standing on the bark or
        /// waiting inside until the canopy parts. Without a trunk shape it stands
        /// where it always did; on an epiphyte @up is how high its foot rides.
        /// DecorSeat's foot rule with no cavity at all: a coarse tree's foot is
        /// barely above its floor and may dip a few centimetres into its own
        /// ridges, which are rough anyway.</summary>
        public (Vector3 Position, Quaternion Rotation) EpiphytePose(string id, string tree, Vector3 foot,
            float height, int yaw, int? up, int variant = 0, bool soon = false, int outMm = 0, int yawFine = 0)
        {
            // Bark is used only when the surface lookup exists and reports Ok.
            var bark = TreeSurface?.Invoke(tree);
            if (bark is { Ok: true } b)
            {
                float upM = UpOf(tree, foot, height, up, b.Surface);
                MountCard card = MountFor(id, variant);
                var found = new DecorSeat();
                bool free = true;
                // outMm is a shelf in millimetres, so 20 becomes 0.02 m.
                float shelfM = outMm * 0.001f;
                float yawWorld = OrchidBearing.Bearing(yaw, yawFine);
                // A soon (held) placement asks FindSoon, which also reports whether the seat is
                // free. A final placement asks Find alone.
                if (soon ? DecorSeats.FindSoon(b.Surface, yawWorld, upM, card, ref found, ref free, shelfM)
                         : DecorSeats.Find(b.Surface, yawWorld, upM, card, ref found, shelfM))
                {
                    // A final pose is the seat itself. A soon pose records the seat for tests and
                    // hands GhostGlided a key of tree, yaw, fine yaw, height and shelf along with
                    // the target.
                    if (!soon) return (found.Position, found.Rotation);
                    GhostSeatForTest = (found, free);
                    return GhostGlided((tree, yaw, yawFine, upM, outMm), found.Position, found.Rotation, free);
                }
                // No seat was found. With a shelf, and only then is Spot asked, the item stands
                // upright on the bark spot at that bearing and height. Otherwise, or when Spot
                // fails, it takes PoseOnTree's pose.
                Vector3 p = default, n = default;
                (Vector3, Quaternion) overSpot =
                    outMm > 0 && b.Surface.Spot(yawWorld, upM, shelfM, ref p, ref n)
                        ? DecorLooks.OnBark(p, Vector3.up, 0f, yaw)
                        : PoseOnTree(tree, foot, height, yaw);
                if (!soon) return overSpot;
                // No seat was aimed at, so the test record is cleared and the ghost glides as
                // free.
                GhostSeatForTest = null;
                return GhostGlided((tree, yaw, yawFine, upM, outMm), overSpot.Item1, overSpot.Item2, true);
            }
            // Without a bark shape, PoseOnTree gives the pose.
            return PoseOnTree(tree, foot, height, yaw);
        }

        /// <summary>The seat a gliding held orchid aimed at (and whether it was free),
        /// the last time it soon placed one.</summary>
        public (DecorSeat Seat, bool As)? GhostSeatForTest { get; private set; }

        /// <summary>Forget the seat, where a held orchid may move away from the tree.</summary>
        public void ClearGhostSeatForTest() { GhostSeatForTest = null; }

        /// <summary>Test double for seat asking: whether the asked seat is free (with
        /// room left), and whether a seat is found at all.</summary>
        public (bool Free, bool Asked) SeatForTest(string id, string tree, Vector3 foot,
            int yaw, int? up, int variant)
        {
            // Without bark, neither answer is true.
            if (TreeSurface?.Invoke(tree) is not { Ok: true } bark)
                return (false, false);
            // Height 0 is passed, so with no explicit up and no treeBark reading the foot rides at
            // 0.8 m.
            float upM = UpOf(tree, foot, 0f, up, bark.Surface);
            MountCard card = MountFor(id, variant);
            var asked = new DecorSeat();
            var found = new DecorSeat();
            // The first value needs the exact asked seat to exist and keep room (Left > 0). The
            // second only needs Find to settle on some seat. Both ask with no shelf.
            return (DecorSeats.Asked(bark.Surface, yaw, upM, card, ref asked, 0f) && asked.Left > 0f,
                DecorSeats.Find(bark.Surface, yaw, upM, card, ref found, 0f));
        }

        /// <summary>Test double: the current pose of a placed item.</summary>
        public (Vector3 Position, Quaternion Rotation)? PoseForTest(string cell, long n)
        {
            // Null for an unknown key or an item without a root object.
            if (!items.TryGetValue(Key(cell, n), out Item it) || it.Root == null) return null;
            return (it.Root.transform.position, it.Root.transform.rotation);
        }

        /// <summary>Which spray the mount cards point at. No card, no rule: every
        /// orchid keeps standing the way it always did until it gets one.</summary>
        static Quaternion ModelFrame(string id)
            => Decor.Catalog.TryGetValue(id ?? "", out var e) && e.OnTree ? MountFrame : Quaternion.identity;

        /// <summary>The clearance last measured for the item's spot; null while it is
        /// unknown. A draw test's double.</summary>
        public float? SpotClearanceForTest(string cell, long n)
            => items.TryGetValue(Key(cell, n), out Item it) ? it.SpotClearance : null;

        /// <summary>How much of a full seat this orchid takes on the tree that carries
        /// it. A draw test's double.</summary>
        public float? RideShareForTest(string cell, long n)
            => items.TryGetValue(Key(cell, n), out Item it) ? it.RideShare : null;

        /// <summary>The shell the orchid settled inside on its last tree, null while it
        /// waits outside one. A draw test's double.</summary>
        public object RideShellForTest(string cell, long n)
            => items.TryGetValue(Key(cell, n), out Item it) ? it.RideShell : null;

        /// <summary>Bearing (degrees) and height of where the orchid's seat sits
        /// on the tree it rides, null while unplaced or not on a tree. A draw test's double.</summary>
        public Vector2? RideSeatForTest(string cell, long n)
        {
            // Only a ride that settled onto a bark (Item3 set) has a seat to report. Its bearing
            // is stored in radians and reported in degrees, so π/2 reads as 90.
            if (!items.TryGetValue(Key(cell, n), out Item it)
                || it.RideLast is not { Item3: not null } ride)
                return null;
            return new Vector2(ride.Item4.Bearing * Mathf.Rad2Deg, ride.Item4.Y);
        }

        /// <summary>Test double for StumpSpot: the clearance that seat measures against
        /// the tree that grew above the trunk; null when that seat is not to be had
        /// (not a stump seat, or the tree is not loaded).</summary>
        public float? StumpSpotClearanceForTest(string trunk, string tree, int yaw, int up)
            => StumpSeats.Find(trunk, out StumpSeats.Seat seat) && TreeFoot?.Invoke(tree) is { Ok: true } t
                ? StumpSpot(seat, t, yaw, up).Item4
                : null;

        /// <summary>Test hook: the rotation the model carries, the triangles in
        /// its two root shells, and the bounds of its close meshes.</summary>
        public (Quaternion Rotation, int Close, int Play, Bounds Leaves)? MountForTest(string cell, long n)
        {
            // Null for an unknown key or an item without a root object.
            if (!items.TryGetValue(Key(cell, n), out Item it) || it.Root == null) return null;
            // Sums index counts over all submeshes and counts three indices as one triangle. A
            // missing mesh counts 0.
            int Tris(Mesh mesh)
            {
                if (mesh == null) return 0;
                int n = 0;
                for (int k = 0; k < mesh.subMeshCount; k++) n += (int)mesh.GetIndexCount(k) / 3;
                return n;
            }
            // The bounds start as a zero-size box at the root, so the root's position is always
            // inside the result, even when no close mesh matches.
            var leaves = new Bounds(it.Root.transform.position, Vector3.zero);
            foreach (Renderer r in it.Root.GetComponentsInChildren<Renderer>(true))
            {
                // Only renderers named plant-close or spray-close-0 count, inactive ones included.
                if (r.name != "plant-close" && r.name != "spray-close-0") continue;
                if (r.GetComponent<MeshFilter>()?.sharedMesh is not { } m) continue;
                var b = m.bounds;
                Matrix4x4 local = r.transform.localToWorldMatrix;
                // Each of the 8 corners of the mesh's local box is carried into world space. The
                // bits of k pick the sign on x, y and z, so k = 5 gives (+1, -1, +1).
                for (int k = 0; k < 8; k++)
                    leaves.Encapsulate(local.MultiplyPoint3x4(
                        b.center + Vector3.Scale(b.extents, new Vector3((k & 1) * 2 - 1, (k & 2) - 1, (k & 4) / 2 - 1))));
            }
            return (it.Root.transform.rotation, Tris(it.RootsClose), Tris(it.RootsPlay), leaves);
        }

        /// <summary>The root shells, refit at the item's own bearing, height and
        /// shelf as last shown.</summary>
        private void RootsOnBark(Item item)
        {
            // Uses the turn yaw when one is set, else the stored yaw, with the height, shelf and
            // fine yaw last shown. This call may defer.
            RootsOnBark(item, item.Tree, item.Foot, item.TurnYaw ?? item.Yaw, item.UpShown, item.OutShown, item.YawFineShown);
        }

        /// <summary>Every finished ring's main-thread applying, at most two a call,
        /// resuming the root fit that waited on it.</summary>
        void RootsWhenCut()
        {
            // Completed cuts are gathered first, at most two per call, because resume calls
            // RootsOnBark, which removes from rootsCutting. That dictionary cannot change while it
            // is being enumerated. The list is only allocated once a completed cut is seen.
            List<Item> finished = null;
            foreach (KeyValuePair<Item, (Task Cut, Action Resume)> waiting in rootsCutting)
                if (waiting.Value.Cut.IsCompleted
                    && (finished ??= new List<Item>()).Count < 2)
                    finished.Add(waiting.Key);
            if (finished == null) return;
            foreach (Item item in finished)
            {
                (Task cut, Action resume) = rootsCutting[item];
                rootsCutting.Remove(item);
                // A faulted cut is logged, yet the fit still resumes.
                if (cut.IsFaulted) Debug.LogException(cut.Exception);
                resume();
            }
        }

        /// <summary>
        /// Fits both root shells at the seat found for this bearing, height and shelf, or empties
        /// them when there is no bark or no seat.
        /// </summary>
        private void RootsOnBark(Item item, string tree, Vector3 foot, int yaw, int? upCm, int outMm = 0, int yawFine = 0, bool mayWait = true)
        {
            // Dropping any pending wait first means an older deferred fit never resumes over this
            // newer request.
            rootsCutting.Remove(item);
            // Items without root shells, or whose look has no mount card for this version, are
            // left untouched.
            if (item.RootsClose == null || DecorLooks.LookOf(item.Id).MountOf(item.Version) is not { } card) return;
            (bool ok, BarkSurface surface) = TreeSurface?.Invoke(tree) ?? (false, default);
            // Without bark, both shells are emptied rather than left at a stale spot.
            if (!ok) { item.RootsClose.Clear(); item.RootsPlay.Clear(); return; }
            // The model's matrix is read at call time, so callers move the item first, as
            // PreviewOnTree does.
            Matrix4x4 toLocal = item.Model.transform.worldToLocalMatrix;
            // The seed comes from the item's key, so every fit of the same item hands Build the
            // same seed.
            int seed = DecorRoots.Seed(item.Key);
            float up = UpOf(tree, foot, 0f, upCm, surface);
            var seat = new DecorSeat();
            if (!DecorSeats.Find(surface, OrchidBearing.Bearing(yaw, yawFine), up, card, ref seat, outMm * 0.001f))
            { item.RootsClose.Clear(); item.RootsPlay.Clear(); return; }

            // When the bark's levels around the seat are not made yet, queue their
            // making on the cut chain and fit the roots again once it is done.
            if (mayWait && DecorRoots.RingLevels(surface, seat, card, out float lowM, out float highM) && !surface.Mesh.LevelsMade(lowM, highM))
            {
                item.RootsClose.Clear(); item.RootsPlay.Clear();
                BarkMesh mesh = surface.Mesh;
                // Each level making is chained after the last one on the thread pool, so they run
                // one at a time in queue order. The mesh captured is the one this fit saw.
                cutsChain = cutsChain.ContinueWith(_ => mesh.MakeLevels(lowM, highM), TaskScheduler.Default);
                // The resume refits with mayWait false, so it builds even if the levels are still
                // missing and can never queue again.
                rootsCutting[item] = (cutsChain, () => RootsOnBark(item, tree, foot, yaw, upCm, outMm, yawFine, mayWait: false));
                return;
            }
            // Both shells share the seed, seat and matrix. They differ only in the three build
            // settings.
            DecorRoots.Build(item.RootsClose, surface, seat, card, seed, toLocal,
                6, 1f, 1);
            DecorRoots.Build(item.RootsPlay, surface, seat, card, seed, toLocal,
                3, SwayReach, 2);
        }

        /// <summary>The root shells, fit on the given bark at a seat already found.</summary>
        private void RootsOn(Item item, BarkSurface bark, DecorSeat seat)
        {
            // This variant also needs a model, whose matrix it reads. It never defers, because the
            // caller already holds the seat.
            if (item.RootsClose == null || item.Model == null
                || DecorLooks.LookOf(item.Id).MountOf(item.Version) is not { } card) return;
            Matrix4x4 toLocal = item.Model.transform.worldToLocalMatrix;
            int seed = DecorRoots.Seed(item.Key);
            DecorRoots.Build(item.RootsClose, bark, seat, card, seed, toLocal, 6, 1f, 1);
            DecorRoots.Build(item.RootsPlay, bark, seat, card, seed, toLocal, 3, SwayReach, 2);
        }

        /// <summary>The tree's bark with its reach and stage height, when to be had.
        /// Null while not loaded; a caller keeps what it has.</summary>
        public Func<string, (bool Ok, BarkSurface Surface, float Reach, float StageHeight)> TreeFoot { get; set; }

        /// <summary>Where an orchid low on a tree stands, or null for "keep what it
        /// has". Off a stump it takes a seat on the tree's foot; on a stump it stands
        /// on the stump's side, and where the tree above holds it off, it rides onto
        /// that tree's bark by the share it has taken so far.</summary>
        private (Vector3, Quaternion, BarkSurface?, DecorSeat)? LowPose(Item item, int yaw, int up)
        {
            MountCard card = DecorLooks.LookOf(item.Id).MountOf(item.Version);
            bool stump = StumpSeats.Find(item.Below, out StumpSeats.Seat stepped);
            (bool ok, BarkSurface core, float reach, float stageHeight) = TreeFoot?.Invoke(item.Tree) ?? default;
            // With neither a stump nor a loaded tree it returns null, and the caller keeps its
            // pose.
            if (!stump && !ok) return null;

            if (!stump)
            {
                var seat = new DecorSeat();
                // The foot height is the bark origin's y plus up in centimetres. FootBark only
                // answers for drawn heights from -reach to 0, so only up ≤ 0 can give a seat here.
                // Yaw is passed to Find as the bearing.
                if (FootAt((ok, core, reach, stageHeight), yaw, core.Matrix.GetColumn(3).y + up * 0.01f)
                        is not { } column || !DecorSeats.Find(column.Item1, yaw, column.Item2, card, ref seat, 0f))
                    return null;
                return (seat.Position, seat.Rotation, column.Item1, seat);
            }

            (Vector3 point, Vector3 normal, (BarkSurface, float)? grownAt, float? clear) =
                StumpSpot(stepped, (ok, core, reach, stageHeight), yaw, up);
            // Recorded for SpotClearanceForTest, null included.
            item.SpotClearance = clear;
            // With no clearance known, an item already riding keeps its last ride. One not riding
            // falls through: a null clearance fails the < 0 test below, so it stands on the stump.
            if (!clear.HasValue && item.RideLast is { } last)
                return last;
            // Where the tree above holds the orchid off, it rides onto that tree's bark.
            if (clear < 0f && grownAt.HasValue)
            {
                (BarkSurface, float) grown = grownAt.Value;
                // The stump point in the grown bark's stage space, where MiddleAt, Has and At read
                // heights.
                Vector3 stage = grown.Item1.ToStage(point);
                // The first time one meets a shell, the bearings around it are tried:
                // 48 at 7.5 degrees, then twice 17 around the best so far, each pass at
                // an eighth of the last step.
                if (item.RideShell != grown.Item1.Shell)
                {
                    // Recording the shell makes the bearing search run once per shell. Later calls
                    // on the same shell reuse RideBearing.
                    item.RideShell = grown.Item1.Shell;
                    // The search aims at the seat nearest the last ride point, or at the stump
                    // point on a first ride.
                    Vector3 from = item.RideLast?.Item4.Point ?? point;
                    Vector2 middle = grown.Item1.MiddleAt(stage.y);
                    // The starting guess is the bearing from the bark's middle to the point at
                    // this height. It is kept if no tried bearing yields a seat.
                    item.RideBearing = Mathf.Atan2(stage.z - middle.y, stage.x - middle.x);
                    float nearest = float.PositiveInfinity;
                    // Skips bearings where the bark is absent at this height or no seat fits, and
                    // keeps only a strictly nearer landing.
                    void Try(float b)
                    {
                        var land = new DecorSeat();
                        if (!grown.Item1.Has(b, stage.y)
                            || !DecorSeats.At(grown.Item1, b, stage.y, grown.Item1.YawOf(b), card, ref land))
                            return;
                        float away = Vector3.Distance(land.Point, from);
                        if (away >= nearest) return;
                        nearest = away;
                        item.RideBearing = b;
                    }
                    // 0.1308997 rad is 7.5°, so 48 steps cover the full circle.
                    float step = 0.1308997f;
                    for (int i = 0; i < 48; i++)
                        Try(i * step);
                    // Each pass centres on the best bearing so far and tries 17 bearings at an
                    // eighth of the previous step: ±7.5° in 0.9375° steps, then ±0.94° in about
                    // 0.117° steps.
                    for (int pass = 0; pass < 2; pass++)
                    {
                        float around = item.RideBearing;
                        step /= 8f;
                        for (int i = -8; i <= 8; i++)
                            Try(around + i * step);
                    }
                }
                float bearing = item.RideBearing;
                // Still on the same shell, if the chosen bearing has no bark at this height, the
                // held ride pose stays as it was.
                if (item.RideLast is { } held && held.Item3 is { } heldOn
                    && ReferenceEquals(heldOn.Shell, grown.Item1.Shell)
                    && !grown.Item1.Has(bearing, stage.y))
                    return held;
                var atSeat = new DecorSeat();
                if (DecorSeats.At(grown.Item1, bearing, stage.y, grown.Item1.YawOf(bearing), card, ref atSeat))
                {
                    // How much of a full seat the orchid takes now; it never gives any back
                    // while it rides.
                    item.RideShare = Mathf.Max(item.RideShare, Mathf.Clamp01(-clear.Value / 0.05f));
                    DecorSeat at = atSeat;
                    // Below a full share, position and rotation are blended from the stump-side
                    // pose toward the bark seat, while the seat's other fields are kept. At 0.4
                    // the item sits 40% of the way there.
                    if (item.RideShare < 1f)
                    {
                        (Vector3 spot, Quaternion frame) = OnSurface(point, normal, yaw, card);
                        at = new DecorSeat(Vector3.Lerp(spot, atSeat.Position, item.RideShare),
                            Quaternion.Slerp(frame, atSeat.Rotation, item.RideShare),
                            atSeat.Point, atSeat.Normal, atSeat.Bearing, atSeat.Y, atSeat.Left);
                    }
                    // Stored so later calls can hold it, or start the next search from its point.
                    item.RideLast = (at.Position, at.Rotation, grown.Item1, at);
                    return item.RideLast;
                }
            }
            // Not held off, or no seat on the grown bark: the ride resets, so a later ride
            // searches afresh, and the item stands on the stump side with no bark.
            item.RideShell = null;
            item.RideLast = null;
            item.RideShare = 0f;
            (Vector3 p, Quaternion q) = OnSurface(point, normal, yaw, card);
            return (p, q, null, default);
        }

        /// <summary>Where an orchid stands on a stump's side at this bearing and height,
        /// the tree's bark that grew above it there (null when not to be had), and the
        /// clearance that bark measures at the spot (null when it cannot).</summary>
        private static (Vector3, Vector3, (BarkSurface, float)?, float?)
            StumpSpot(StumpSeats.Seat seat, (bool Ok, BarkSurface Surface, float Reach, float StageHeight) tree,
                int yaw, int up)
        {
            // The height is measured from the stump's top, so up = -20 puts it 0.2 m below.
            float y = seat.Top.y + up * 0.01f;
            (BarkSurface, float)? done = FootAt(tree, yaw, y);
            // This is the fraction up the side from the stump's bottom. For a 1 m stump, up = -20
            // gives 0.8. Height is floored at 0.05 m and the side reading is clamped to 0.04–0.98.
            float height = (y - (seat.Top.y - seat.Height)) / Mathf.Max(seat.Height, 0.05f);
            seat.Side(yaw, Mathf.Clamp(height, 0.04f, 0.98f), out Vector3 at, out Vector3 outward);
            // A clearance is given only when the grown bark is had and answers at that exact
            // point.
            return done is { } column && column.Item1.Clearance(at, out float c)
                ? (at, outward, done, (float?)c)
                : (at, outward, done, null);
        }

        /// <summary>The tree's bark at this height, read as the summary FootBark makes;
        /// null while the tree is not loaded or the height is out of its reach.</summary>
        private static (BarkSurface, float)?
            FootAt((bool Ok, BarkSurface Surface, float Reach, float StageHeight) tree, int yaw, float y)
            => !tree.Ok ? null : FootBark(tree.Surface, tree.Reach, tree.StageHeight, yaw,
                (y - tree.Surface.Matrix.GetColumn(3).y) / tree.Surface.PerMeter);

        /// <summary>The bark's summary: squeezed upward by its reach and widened by how
        /// far the wood stands out at this bearing, with the height the foot takes on it.
        /// Null while the spot says nothing there.</summary>
        private static (BarkSurface, float)?
            FootBark(BarkSurface surface, float reach, float stageHeight, float yaw, float drawnY)
        {
            // Compression is FreeRootHz or SwayReach times the stage height, whichever is less.
            // Null when reach or compression is near zero, or when drawnY lies outside -reach..0.
            float compress = Mathf.Min(FreeRootHz, SwayReach * stageHeight);
            if (reach < 0.001f || compress < 0.001f || drawnY > 0f || drawnY < -reach)
                return null;
            // The summary stands taller by 1 + reach/compress, and floorY is drawnY's place in the
            // unstretched bark. With reach 0.5 and compress 1, scaleY is 1.5 and drawnY -0.2 gives
            // floorY 0.2.
            float scaleY = 1f + reach / compress, floorY = (drawnY + reach) / scaleY;

            float b = surface.BearingOf(yaw);
            // Null when the bark has no reach at this bearing and height, or one below 1e-4.
            if (!surface.Reach(b, floorY, out float vTop) || vTop < 1e-4f)
                return null;
            // yTop runs from 0 to 1 and weakens the narrowing below, growing with reach over
            // armVTop and with washVTop against 0.3·reach.
            float armVTop = 0.04f * stageHeight + 0.05f, washVTop = 0.035f * stageHeight + 0.004f;
            float yTop = Mathf.Clamp01(reach / armVTop)
                         * Mathf.Clamp01((washVTop - 0.3f * reach) / (0.3f * reach + 1e-4f));
            // flow narrows the foot only where vTop exceeds washVTop, most at the floor. With vTop
            // 1, washVTop 0.5, floorY 0 and yTop 0, it gives 1 + (0.6 − 1) = 0.6. Otherwise it
            // stays 1.
            float flow = vTop > washVTop
                ? 1f + ((washVTop + 0.2f * (vTop - washVTop)) / vTop - 1f)
                       * Mathf.Clamp01(1f - floorY / armVTop) * (1f - yTop) : 1f;
            float vGrew = vTop * flow;
            // armX rises with reach, runs from 0.3 at the foot's top to 0.45 at its bottom, and
            // swells with cos(5b), five lobes around the trunk.
            float armX = Mathf.Clamp01(reach / (0.5f * compress))
                         * (0.3f + 0.15f * Mathf.Clamp01(-drawnY / reach))
                         * (1f + SwayReach * Mathf.Cos(5f * b));
            // On top of flow, the width grows by armX times vGrew capped at 2·washVTop, relative
            // to vGrew.
            float scaleXZ = flow * (1f + Mathf.Min(vGrew, 2f * washVTop) * armX / vGrew);
            // The summary is the bark shifted down by reach and scaled in its own frame. The
            // returned height is floorY in the summary's units.
            BarkSurface summary = surface.On(surface.Matrix
                                             * Matrix4x4.Translate(new Vector3(0f, -reach, 0f))
                                             * Matrix4x4.Scale(new Vector3(scaleXZ, scaleY, scaleXZ)));
            return (summary, floorY * summary.PerMeter);
        }

        /// <summary>The orchids a placed pot carries put themselves where the pot
        /// says it stands this frame, each by its own plant stage.</summary>
        void MoveCarried(Item item)
        {
            // A pot carrying nothing moves nothing.
            if (item.Carried == null) return;
            foreach (Item orchid in item.Carried)
            {
                // A potted orchid takes the pose of its own plant stage, and copies of its model
                // follow when Copies exists.
                if (orchid.Potted != null) orchid.Potted.ShowPose(PlantPose(orchid.PlantStage));
                if (Copies != null && orchid.Model != null) Copies.Move(orchid.Model);
            }
        }

        /// <summary>A child object holding a fresh dynamic mesh drawn with the given
        /// materials.</summary>
        private static (Mesh, Renderer) RootPart(Transform parent, string name, Material[] materials)
        {
            // Parented without keeping world pose, so the part sits at the parent's origin.
            var part = new GameObject(name);
            part.transform.SetParent(parent, false);
            var mesh = new Mesh { name = name };
            // The mesh is marked dynamic and handed to the filter as its shared mesh, and returned
            // for the caller to fill.
            mesh.MarkDynamic();
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = materials;
            return (mesh, renderer);
        }

        /// <summary>While one is being placed, the item stands where it would on the
        /// bark, its roots refit there, and its ring at the foot shows whether the
        /// spot is a fit.</summary>
        public void PreviewOnTree(string cell, long n, string tree, Vector3 foot, float height, int yaw,
            bool ok, int? up = null, int outMm = 0, int yawFine = 0)
        {
            // Unknown items are ignored.
            if (!items.TryGetValue(Key(cell, n), out Item item)) return;

            (Vector3 at, Quaternion to) = EpiphytePose(
                item.Id, tree, foot, height, yaw, up ?? item.Up, item.Variant, outMm: outMm, yawFine: yawFine);
            item.Root.transform.SetPositionAndRotation(at, to);
            item.MovePreview = true;
            // Copies are synced after the root has moved.
            SyncCopies(item);
            // The roots refit after the move because RootsOnBark reads the model's current matrix.
            RootsOnBark(item, tree, foot, yaw, up ?? item.Up, outMm, yawFine);

            // The ring sits at the foot itself, unrotated, and is painted in the fit or no-fit
            // colour from ok.
            item.Ring.transform.SetPositionAndRotation(foot, Quaternion.identity);
            Paint(item.Ring.GetComponent<Renderer>(), PreviewRing(ok));
        }
    }
}
