/*
 * Works out which height control a selected decoration offers, what its current value is, how far
 * it may go, and turns a pointer drag into a change of that value. DecorHeightKindOf picks tilt,
 * up or lift from the catalogue entry and the record. DecorHeightOf and DecorHeightRange then give
 * the value and its bounds; for orchids, OrchidBandAt joins ground clearance, the 244 cm cap, the
 * limb top, thinning bark and seat fit, and records why each end stops. Limb tops and bark walks
 * are kept in dictionaries that are emptied whole when full, and background limb searches report
 * back through a queue that the next call drains. StartDecorHeight fills decorHeightFrom,
 * decorHeightNow and decorHeightBase before it sets DecorHeightOn, and FollowDecorHeight turns
 * screen movement into a pixel total, taking account of zoom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.Vegetation;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class SiteController : MonoBehaviour, ISiteSource, IHexPicker, IJobHost, IJobSource, ISelectionSource
    {
        /// Which height control an item offers: tilt for a spotlight, "up" for an item on a living tree, a lift for a free-standing item that lifts.
        DecorHeightKind? DecorHeightKindOf(string cell, JObject record)
        {
            var item = (string)record["item"];
            Decor.Entry entry = null;
            // A missing item name or an unknown item leaves entry null, so only the lift test
            // below can still apply.
            if (item != null) Decor.Catalog.TryGetValue(item, out entry);
            // Spotlights are tested first, so a spotlight gets tilt even when its record names a
            // tree.
            if (entry?.Light == "spot") return DecorHeightKind.Tilt;
            // An on-tree item whose host has become a stump gets no control at all and does not
            // fall through to the lift test.
            if (entry != null && entry.OnTree && (string)record["tree"] is string tree)
                return HostIsStump(cell, tree) ? (DecorHeightKind?)null : DecorHeightKind.Up;
            // Lift needs a lifting item that rests on nothing: a record with any of "floor", "on"
            // or "stump" gets no control.
            if (DecorLifts(item) && record["floor"] == null && record["on"] == null && record["stump"] == null) return DecorHeightKind.Lift;
            return null;
        }

        /// Whether the tree an item hangs on has fallen to a stump in this hex.
        bool HostIsStump(string cell, string treeId)
        {
            // Without a world or site, the host counts as standing.
            if (World == null || Site == null) return false;
            var hex = WorldCells.Hex(World, cell);
            if (hex == null) return false;
            var ruleTime = FallenTrees.RuleTime(World);
            // The later of rule time and server time is used once server time is known (above
            // zero), so the stump test never uses a time earlier than the rule time.
            var now = ServerNowMs > 0 ? Math.Max(ruleTime, ServerNowMs) : ruleTime;
            return FallenTrees.DeadTrees(hex).Any(dead => (string)dead["id"] == treeId && FallenTrees.IsStump(dead, Site.siteId, now));
        }

        /// The item's current value for this kind of height, in centimetres or degrees.
        int DecorHeightOf((string cell, long id) item, JObject record, DecorHeightKind kind)
        {
            if (kind == DecorHeightKind.Lift)
                return Decor.IsInt(record["lift"], out var lift) ? Decor.StandingLiftCm((string)record["item"], (int)lift) : 0;
            if (kind == DecorHeightKind.Up)
                return Decor.IsInt(record["up"], out var up) ? (int)up : View?.Decor?.UpOnTree(item.cell, item.id) ?? EpiphyteAimlessCm;
            // Without a stored tilt, the look's head tilt is used, then 45 degrees.
            return Decor.IsInt(record["tilt"], out var tilt) ? (int)tilt : DecorLooks.LookOf((string)record["item"])?.Light?.HeadTilt ?? 45;
        }

        /// The lowest and highest value the item may take for this kind of height.
        (int low, int high) DecorHeightRange(JObject record, DecorHeightKind kind, int start)
        {
            if (kind == DecorHeightKind.Tilt) return (-30, 90);
            if (kind != DecorHeightKind.Up)
                return Decor.Catalog.TryGetValue((string)record["item"], out var entry) && entry.Lifts ? (-entry.DeepestCm, entry.HighestCm) : (0, 60);
            var band = OrchidBandOf(record);
            // The top never drops below the start value (capped at 244), so an orchid already
            // above its band can stay where it is: band 40–150 with start 200 gives 40–200, and
            // start 300 gives 40–244.
            return (band.Low, Mathf.Max(band.High, Mathf.Min(start, 244)));
        }

        /// The band an orchid may sit in on its tree, read from its record.
        OrchidBand OrchidBandOf(JObject record)
        {
            var tree = (string)record["tree"];
            // The foot is null when the tree or view is missing, and OrchidBandAt then looks it up
            // itself or falls back to its default band.
            Vector3? foot = tree != null && View != null && View.PlantExtent(tree, null, out var plantFoot, out _, out _) ? plantFoot : (Vector3?)null;
            // Background is passed as false, so any limb top is computed on the calling thread; a
            // missing or non-positive "out" becomes 0, which skips the limb path.
            return OrchidBandAt(tree, foot,
                Decor.IsInt(record["yaw"], out var yaw) ? (int)yaw : 0,
                (string)record["item"],
                Decor.IsInt(record["variant"], out var variant) ? (int)variant : 0,
                false,
                Decor.IsInt(record["up"], out var up) ? (int)up : (int?)null,
                Decor.IsInt(record["out"], out var outMm) && outMm > 0 ? (int)outMm : 0,
                OrchidBearing.YawFineOf(record));
        }

        /// The range shown for an orchid's height, and why it stops at each end.
        public (int low, int high, string lowWhy, string highWhy)? DecorHeightLimits
        {
            get
            {
                if (!(DecorHeightShown is { } shown) || shown.kind != DecorHeightKind.Up) return null;
                var record = DecorRecord(decorSelection[0]);
                if (record == null) return null;
                // While a drag is live, the range is built from the value at drag start, so it
                // does not shift as the live value moves.
                var start = DecorHeightOn && decorHeightFrom.TryGetValue(decorSelection[0], out var from) ? from : DecorHeightOf(decorSelection[0], record, DecorHeightKind.Up);
                var (low, high) = DecorHeightRange(record, DecorHeightKind.Up, start);
                // The band is worked out again here only to read its two reasons.
                var band = OrchidBandOf(record);
                return (low, high, band.LowWhy, band.HighWhy);
            }
        }

        /// How high an orchid may sit on a tree: no lower than the ground lets it hang, no higher than 8 feet, the top of the stem, where it grows too thin, or where the plant no longer fits.
        OrchidBand OrchidBandAt(string tree, Vector3? foot, int yaw, string item, int variant, bool? background = null, int? up = null, int outMm = 0, int yawFine = 0)
        {
            var mount = item != null ? View?.Decor?.MountOf(item, variant) : null;
            // Without a mount, a hang depth of 0.6 m is assumed.
            var hang = mount != null ? mount.HangDepth : OrchidHangUnknown;
            var bark = default(BarkSurface);
            // Bark counts only when BarkSurfaceOf succeeds and the surface reports Ok.
            var hasBark = tree != null && View != null && View.BarkSurfaceOf(tree, out bark) && bark.Ok;
            var plantHeight = 0f;
            if (tree != null && View != null && View.PlantExtent(tree, null, out var plantFoot, out var height, out _))
            {
                // A foot passed in by the caller wins; the plant extent supplies one only when
                // none was given, but its height is always taken.
                if (!foot.HasValue) foot = plantFoot;
                plantHeight = height;
            }
            // With no foot at all, the default band is 60–244.
            if (!(foot is Vector3 at)) return new OrchidBand(EpiphyteLowestCm, 244, OrchidStopGround, OrchidStopTop);

            var low = OrchidLowAt(at, yaw, hang, hasBark, bark);
            var high = 244;
            var why = OrchidStopTop;
            // The limb search needs a standoff from the bark, fine bark and a mount; otherwise the
            // plain trunk top is used.
            if (hasBark && outMm > 0 && bark.Fine && mount != null)
            {
                var tallTree = bark.Top >= 3.56f;
                // The pad radius is the pad width divided by 2π. The limb is measured from the
                // given up, or from the low when no up is given, and background defaults to
                // orchidTopsSoon.
                var limbTop = OrchidLimbTop(tree, bark, OrchidBearing.Bearing(yaw, yawFine), up ?? low, outMm, mount.PadWidth / (2f * Mathf.PI), background ?? orchidTopsSoon);
                if (limbTop is float top)
                {
                    if (Mathf.FloorToInt(top * 100f) < high)
                    {
                        high = Mathf.FloorToInt(top * 100f);
                        // A limb top within 2 cm of the ring top counts as the end of the stem,
                        // reported as too small on tall trees; lower than that, the limb has grown
                        // too thin.
                        why = top >= bark.RingTopMeters - 0.02f ? (tallTree ? OrchidStopSmall : OrchidStopEnd) : OrchidStopThin;
                    }
                }
                else
                {
                    // No limb top at all leaves high one below low, an empty band, which also
                    // skips the seat check below.
                    high = low - 1;
                    why = OrchidStopThin;
                }
                if (high > low)
                {
                    // The seat check can only lower high, never raise it.
                    var seat = DecorSeats.HighestSeatCm(bark, yaw, high, low, mount, background ?? orchidTopsSoon, outMm, yawFine);
                    if (seat < high)
                    {
                        high = seat;
                        why = OrchidStopSeat;
                    }
                }
            }
            else if (hasBark)
            {
                var topCm = Mathf.FloorToInt(bark.TopMeters * 100f);
                var tallTree = bark.Fine && bark.Top >= 3.56f;
                if (topCm < high)
                {
                    high = topCm;
                    why = tallTree ? OrchidStopSmall : OrchidStopEnd;
                }
                // High stops one centimetre below where the bark first grows too thin for the pad
                // between low and high: thin at 1.805 m floors to 180, giving 179.
                if (mount != null && bark.ThinFrom(mount.PadWidth / (2f * Mathf.PI), low / 100f, high / 100f) is float thin
                    && Mathf.FloorToInt(thin * 100f) - 1 < high)
                {
                    high = Mathf.FloorToInt(thin * 100f) - 1;
                    why = OrchidStopThin;
                }
                if (mount != null && high > low)
                {
                    // Here the seat is tested flush on the bark, with no standoff or fine bearing.
                    var seat = DecorSeats.HighestSeatCm(bark, yaw, high, low, mount, background ?? orchidTopsSoon, 0, 0);
                    if (seat < high)
                    {
                        high = seat;
                        why = OrchidStopSeat;
                    }
                }
            }
            else if (plantHeight > 0f && Mathf.FloorToInt(plantHeight * OrchidStandInTop * 100f) < high)
            {
                high = Mathf.FloorToInt(plantHeight * OrchidStandInTop * 100f);
                why = OrchidStopSmall;
            }
            // The low always stops at the ground; high may end below low, which the caller reads
            // as no room.
            return new OrchidBand(low, high, OrchidStopGround, why);
        }

        /// The lowest height at which the hanging plant clears the ground beside the trunk, in centimetres.
        int OrchidLowAt(Vector3 at, int yaw, float hang, bool hasBark, BarkSurface bark)
        {
            float GroundAt(Vector3 point)
            {
                // Ground height comes from converting the point to site coordinates and asking
                // bootstrap.GroundY.
                var (x, z) = SiteFrame.FromUnity(point);
                return bootstrap.GroundY(x, z);
            }

            var outward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // Without bark, the rim is a point OrchidRoundRadius out from the foot in the yaw
            // direction.
            var rim = at + outward * OrchidRoundRadius;
            // With bark, the rim is the bark spot for this yaw, and outward follows the bark's
            // flattened normal unless that normal is almost vertical.
            if (hasBark && bark.Spot(yaw, 0.3f, out var spot, out var normal))
            {
                rim = spot;
                var flat = new Vector3(normal.x, 0f, normal.z);
                if (flat.sqrMagnitude > 1e-6f) outward = flat.normalized;
            }
            // Takes the higher ground of the rim and 0.25 m beyond it, adds the hang and subtracts
            // the foot height, then rounds up in centimetres and clamps to 1–244; ground 0.1 and
            // 0.15, hang 0.6 and foot 0 give 75.
            return Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(GroundAt(rim), GroundAt(rim + outward * OrchidGroundProbeOut)) + hang - at.y) * 100f), 1, 244);
        }

        /// The lowest height for an orchid's record when it faces this way.
        int OrchidLowOf(JObject record, int yaw)
        {
            var tree = (string)record["tree"];
            var item = (string)record["item"];
            var mount = item != null ? View?.Decor?.MountOf(item, Decor.IsInt(record["variant"], out var variant) ? (int)variant : 0) : null;
            var bark = default(BarkSurface);
            var hasBark = tree != null && View != null && View.BarkSurfaceOf(tree, out bark) && bark.Ok;
            // With no foot, this returns the same 60 cm default as OrchidBandAt.
            if (tree == null || View == null || !View.PlantExtent(tree, null, out var foot, out _, out _)) return EpiphyteLowestCm;
            return OrchidLowAt(foot, yaw, mount != null ? mount.HangDepth : OrchidHangUnknown, hasBark, bark);
        }

        /// One step of an orchid up or down its stem: where it lands, pushed up off the ground when it would touch it, and settled as low as it may go.
        (int value, (int yaw, int yawFine, int outMm) place) OrchidStep(JObject record, BarkSurface bark, (int yaw, int yawFine, int fromCm, int outMm) from, int value, int high)
        {
            var asked = value;
            // The walk always starts from the drag's starting place, not from the last step.
            var place = OrchidAlong(bark, from.yaw, from.yawFine, from.fromCm, from.outMm, value);
            // The low depends on the yaw, and the yaw on the height walked to, so raising to the
            // low and walking again is repeated up to three times.
            for (var tries = 0; tries < 3; tries++)
            {
                var low = OrchidLowOf(record, place.yaw);
                if (value >= low) break;
                // When going down would need a low at or above the start, or the low is above the
                // top, the orchid stays at its starting height and place.
                if ((value < from.fromCm && low >= from.fromCm) || low > high)
                {
                    value = from.fromCm;
                    place = (from.yaw, from.yawFine, from.outMm);
                    break;
                }
                value = low;
                place = OrchidAlong(bark, from.yaw, from.yawFine, from.fromCm, from.outMm, value);
            }
            // Then it settles back down one centimetre at a time, never below the asked value or
            // 1, stopping at the first step that would go under that yaw's low.
            for (var tries = 0; tries < OrchidFloorTries && value - 1 >= asked && value - 1 >= 1; tries++)
            {
                var lower = OrchidAlong(bark, from.yaw, from.yawFine, from.fromCm, from.outMm, value - 1);
                if (value - 1 < OrchidLowOf(record, lower.yaw)) break;
                value--;
                place = lower;
            }
            return (value, place);
        }

        /// How high the limb goes at this spot. In the background the answer is searched for off the main thread, and the last one found stands in meanwhile.
        float? OrchidLimbTop(string tree, BarkSurface bark, float yaw, int upCm, int outMm, float padRadius, bool background)
        {
            // Finished worker results are stored here, so the worker itself only ever enqueues and
            // the cache dictionaries are written only by this method's caller.
            while (orchidLimbTopsFound.TryDequeue(out var found))
            {
                var (foundKey, foundTop) = found;
                orchidLimbTopsSearching.Remove(foundKey);
                KeepLimbTop(foundKey, foundTop);
            }

            // Inputs are bucketed so nearby spots share a result: yaw in 2° steps, up in 4 cm and
            // out in 5 mm, so yaw 37.2 and up 151 give keys 19 and 38.
            var key = (tree, Mathf.RoundToInt(yaw / 2f), Mathf.RoundToInt(upCm / 4f), Mathf.RoundToInt(outMm / 5f), padRadius, bark.RingTopMeters);
            // A kept null is returned as well, so a spot with no limb top is not searched again.
            if (orchidLimbTops.TryGetValue(key, out var kept)) return kept;
            var cap = 2.44f;
            if (background)
            {
                // At most two searches run at once, and a key already being searched is not
                // started twice.
                if (orchidLimbTopsSearching.Count < OrchidLimbTopSearches && orchidLimbTopsSearching.Add(key))
                {
                    Task.Run(() =>
                    {
                        float? top = cap;
                        try
                        {
                            // A search that throws is logged and reports the 2.44 m cap.
                            top = bark.LimbTop(yaw, upCm / 100f, outMm / 1000f, padRadius, cap);
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }
                        orchidLimbTopsFound.Enqueue((key, top));
                    });
                }
                // Meanwhile the last top kept for the same tree and pad size is shown, or the cap
                // when there is none.
                return orchidLimbTopLast.TryGetValue((tree, padRadius), out var last) ? last : cap;
            }

            // The foreground search is timed under "limb" by OrchidDragCost.
            var started = OrchidDragCost.Start();
            var limbTop = bark.LimbTop(yaw, upCm / 100f, outMm / 1000f, padRadius, cap);
            OrchidDragCost.Stop("limb", started);
            KeepLimbTop(key, limbTop);
            return limbTop;
        }

        void KeepLimbTop((string tree, int yaw, int up, int outMm, float padRadius, float ringTop) key, float? top)
        {
            // When full, both caches are emptied together rather than trimmed.
            if (orchidLimbTops.Count >= OrchidLimbTopsKept)
            {
                orchidLimbTops.Clear();
                orchidLimbTopLast.Clear();
            }
            orchidLimbTops[key] = top;
            // The latest result per tree and pad size is what background calls show while their
            // own search runs.
            orchidLimbTopLast[(key.tree, key.padRadius)] = top;
        }

        /// Where on the ring a spot ends up when it is walked along the bark from one height to another; the walks are kept.
        (int yaw, int yawFine, int outMm) OrchidAlong(BarkSurface bark, int yaw, int yawFine, int fromCm, int outMm, int upCm)
        {
            // Unchanged height or coarse bark leaves the place as it is.
            if (upCm == fromCm || !bark.Fine) return (yaw, yawFine, outMm);
            // The bark's mesh and matrix are part of the key, so a different surface gets its own
            // walks.
            var key = (bark.Mesh, bark.Matrix, yaw, yawFine, fromCm, outMm, upCm);
            if (orchidWalks.TryGetValue(key, out var kept)) return kept;
            // A walk that fails keeps the starting place.
            var place = bark.Along(OrchidBearing.Bearing(yaw, yawFine), fromCm / 100f, outMm / 1000f, upCm / 100f, out var bearing, out var outMeters)
                ? RingPlace(bearing, outMeters)
                : (yaw, yawFine, outMm);
            if (orchidWalks.Count >= OrchidWalksKept) orchidWalks.Clear();
            orchidWalks[key] = place;
            return place;
        }

        /// <summary>
        /// Same caching as OrchidAlong, but for raw float inputs, and a failed walk is kept too so
        /// it is not tried again.
        /// </summary>
        bool OrchidAlongKept(BarkSurface bark, float bearing, float up, float outMeters, float newUp, out float newBearing, out float newOut)
        {
            var key = (bark.Mesh, bark.Matrix, bearing, up, outMeters, newUp);
            if (!orchidFreeWalks.TryGetValue(key, out var walk))
            {
                walk = (bark.Along(bearing, up, outMeters, newUp, out var alongBearing, out var alongOut), alongBearing, alongOut);
                if (orchidFreeWalks.Count >= OrchidWalksKept) orchidFreeWalks.Clear();
                orchidFreeWalks[key] = walk;
            }
            var (walked, walkedBearing, walkedOut) = walk;
            newBearing = walkedBearing;
            newOut = walkedOut;
            return walked;
        }

        static (int yaw, int yawFine, int outMm) RingPlace(float yawDegrees, float outMeters)
        {
            // Standoffs under half a millimetre round to zero and give a whole-degree yaw with no
            // fine part.
            var outMm = Mathf.Max(0, Mathf.RoundToInt(outMeters * 1000f));
            if (outMm == 0) return (Degrees(Mathf.RoundToInt(yawDegrees)), 0, 0);
            var (yaw, yawFine) = OrchidBearing.SplitBearing(yawDegrees);
            return (yaw, yawFine, outMm);
        }

        /// <summary>
        /// A band cut short by thin bark gets the no-room message; every other reason gets the
        /// too-small one.
        /// </summary>
        public static string OrchidNoRoomFor(OrchidBand band) => band.HighWhy == OrchidStopThin ? OrchidNoRoom : OrchidTooSmall;

        /// The kind and value shown for the first selected item: the live one while the height is being set, otherwise what is offered.
        public (DecorHeightKind kind, int value)? DecorHeightShown
        {
            get
            {
                if (DecorHeightOn)
                {
                    // While a drag is live, an item left out at drag start has no live value, so
                    // nothing is shown.
                    if (decorSelection.Count <= 0 || !decorHeightNow.TryGetValue(decorSelection[0], out var now)) return null;
                    return (decorHeightKind, now);
                }
                if (!(DecorHeightOffered is DecorHeightKind kind) || decorSelection.Count == 0) return null;
                var record = DecorRecord(decorSelection[0]);
                if (record == null) return null;
                // A pending value for this kind takes precedence over the one stored in the
                // record.
                return (kind, DecorHeightPending(kind).TryGetValue(decorSelection[0], out var pending) ? pending : DecorHeightOf(decorSelection[0], record, kind));
            }
        }

        /// Whether every selected item is lifted as high as it goes.
        public bool DecorLiftAtHighest =>
            DecorHeightOn && decorHeightKind == DecorHeightKind.Lift && decorSelection.Count > 0 && decorSelection.All(item =>
            {
                // Any item without a live value, without a record or that is not a lifting
                // catalogue item makes the answer false.
                if (!decorHeightNow.TryGetValue(item, out var now)) return false;
                var record = DecorRecord(item);
                return record != null && Decor.Catalog.TryGetValue((string)record["item"], out var entry) && entry.Lifts && now >= entry.HighestCm;
            });

        public void StartDecorHeight()
        {
            if (DecorWallInHand) // a wall is being set up: the key sets its own height, not a stand's
            {
                DecorWallHeightToggle?.Invoke();
                return;
            }
            if (Time.frameCount - decorHeightEndFrame <= 1) return; // the key lifts the finger from the one that ended it
            if (DecorHeightOn)
            {
                CommitDecorHeight(); // the key lifts the finger from the one that began it; this guard then rejects it
                return;
            }

            DecorHeightKind kind;
            if (DecorHeightOffered is DecorHeightKind offered) kind = offered;
            else
            {
                // With nothing offered, the reason is reported and no drag starts.
                ReportProblem(DecorHeightRefusal());
                return;
            }

            // The pending turn is flushed before the height state is reset.
            FlushDecorTurn();
            decorHeightKind = kind;
            decorHeightStartFrame = Time.frameCount;
            decorHeightFrom.Clear();
            decorHeightNow.Clear();
            decorHeightBase.Clear();
            foreach (var item in decorSelection)
            {
                var record = DecorRecord(item);
                if (record == null) continue;
                // All three maps start at the same value; items whose record is gone are left out
                // of them.
                decorHeightNow[item] = decorHeightBase[item] = decorHeightFrom[item] = DecorHeightOf(item, record, kind);
            }
            decorHeightPixels = decorHeightBefore = decorHeightRescaledCm = 0;
            // A drag frame of -10 makes the first finger move count as a fresh touch.
            decorHeightPointerMoved = false; decorHeightPressed = false; decorHeightDragFrame = -10;
            // On a touch layout the anchor starts at 0 and the first finger move sets it.
            decorHeightAnchorY = decorHeightLastY = MouseInput.Current is {} mouse && !TouchLayout
                ? UI.FixedCanvas.Pointer(mouse.position.ReadValue()).y : 0;
            // The starting scale is what FollowDecorHeight compares against to notice zoom.
            decorHeightMetresPerPixel = DecorMetresPerPixel(decorSelection[0]);
            decorTouchPoint = null; decorTouchRay = null;
            // The drag is switched on only after all its state is ready.
            DecorHeightOn = true;
            View?.Decor?.Hover();
            Changed?.Invoke();
        }

        /// Why there is no height for it - what is asked, or that the pick is mixed.
        // The message says what is asked - the key is written in each layout's words.
        string DecorHeightRefusal()
        {
            if (!DecorEditing) return TouchLayout ? "Height works in “Edit”. Tap “Edit” to switch." : "Height works in “Edit”. Press F to switch.";
            if (DecorMoving) return "Put the items down first.";
            if (decorSelection.Count == 0) return TouchLayout ? "Tap a decoration first." : "Click a decoration first.";
            // If every item has some control, the refusal can only be because the kinds are mixed.
            return decorSelection.TrueForAll(item =>
            {
                var record = DecorRecord(item);
                return record != null && DecorHeightKindOf(item.cell, record) != null;
            }) ? "Select spotlights, orchids or other items, not a mix."
                : decorSelection.Count != 1 ? "Some of these items can't rise or tilt." : "This item can't rise or tilt.";
        }

        float DecorMetresPerPixel((string cell, long id) item)
        {
            Vector3 foot;
            // With no live camera or no foot, 0.005 m per pixel is used.
            if (viewCamera is { Alive: true }) { if (View?.Decor?.FootOf(item.cell, item.id) is Vector3 at) foot = at; else return 0.005f; }
            else return 0.005f;
            var ground = viewCamera.WorldToScreenPoint(foot);
            // A foot behind the camera also gets the fallback.
            if (ground.z <= 0) return 0.005f;
            var upward = viewCamera.WorldToScreenPoint(foot + Vector3.up).y - ground.y;
            var sideways = ((Vector2)viewCamera.WorldToScreenPoint(foot + viewCamera.Right) - (Vector2)ground).magnitude;
            // Uses whichever is larger, a metre up on screen or a third of a metre sideways, and
            // at least one pixel: 80 px up and 300 px sideways give 100, so 0.01 m per pixel.
            return 1f / Mathf.Max(1f, upward, sideways / 3f);
        }

        /// How far the screen point is from the point at which height last took hold (the finger measures from the drag's start - where it last was once it is reanchored - it never stops).
        // A fresh drag measures from the touch that began it, never from wherever another drag left `decorHeightAnchorY`.
        void FollowDecorHeight(float screenY, bool finger)
        {
            if (!DecorHeightOn) return;
            // Tilt is in degrees, so it is never rescaled for distance.
            if (decorHeightKind != DecorHeightKind.Tilt && decorSelection.Count > 0)
            {
                var perPixel = DecorMetresPerPixel(decorSelection[0]);
                // The camera moved closer or further while the height was being set: what has been raised so far is put by in centimetres, and the anchor taken anew, so the height does not jump at the moment of the move.
                if (Mathf.Abs(perPixel - decorHeightMetresPerPixel) > DecorHeightRescale * decorHeightMetresPerPixel)
                {
                    // The centimetres done so far are put by in centimetres - not re-read in the new scale, or zooming out would lose them and then add more.
                    decorHeightRescaledCm += decorHeightPixels * decorHeightMetresPerPixel * 100f;
                    decorHeightAnchorY = decorHeightLastY;
                    decorHeightBefore = decorHeightPixels = 0;
                    decorHeightMetresPerPixel = perPixel;
                }
            }

            // A gap of more than one frame since the last finger move starts a new touch: the
            // pixels done so far go into decorHeightBefore and the anchor moves here.
            if (finger && Time.frameCount - decorHeightDragFrame > 1)
            {
                decorHeightBefore = decorHeightPixels;
                decorHeightAnchorY = screenY;
            }
            if (finger) decorHeightDragFrame = Time.frameCount;
            decorHeightLastY = screenY;
            // Pixels so far are the banked amount plus the offset from the anchor: 40 banked,
            // anchor 500 and pointer 530 give 70.
            decorHeightPixels = decorHeightBefore + screenY - decorHeightAnchorY;
            // Once the total passes 6 px either way, the pointer counts as moved, and this flag is
            // never cleared here.
            if (Mathf.Abs(decorHeightPixels) > 6f) decorHeightPointerMoved = true;
            ShowDecorHeight();
        }
    }
}
