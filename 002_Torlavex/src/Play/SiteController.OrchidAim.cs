/*
 * Turns touch and hover input into aimed previews for placing a climbing plant on a holder, stump,
 * tree or wall. A touch frame starts a press by finding the host under the ray, aims it again on
 * every drag and on lift, and then ends or cancels it. Hover runs the same aiming with no press.
 * All aiming goes through AimOrchidOn, which picks a spot for each host kind, runs the refusal
 * rules, and writes the shared DecorGhost, the decorAim fields and the view's ghost. The press
 * object keeps the last on-host pointer and ray, the last tree limb and the swing start between
 * frames, and Changed is raised when what is shown moves.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play {
    public sealed partial class SiteController : MonoBehaviour, ISiteSource, IHexPicker, IJobHost, IJobSource, ISelectionSource {
        // Every timestamp is one tap, the same source as a drag's travel, which is what
        // separates a tap from a drag at the threshold.
        void OrchidTouchFrame() {
            // When cameraController is not an ITouchPress, press is null and every press?. check
            // fails, so the frame only clears leftover state or does nothing.
            ITouchPress press = cameraController as ITouchPress;
            Ray RayAt(Vector2 window) => viewCamera.ScreenPointToRay(FixedCanvas.Pointer(window));
            // A press starts only when none is held, so a repeated TouchPressAt during a press
            // does not restart it.
            if (press?.TouchPressAt is { } pressed) {
                if (!OrchidPressHeld) {
                    StartOrchidPress(RayAt(pressed), pressed);
                }
            }
            // With no press held, a leftover hold and ghost are cleared; the early return skips
            // the clearing when nothing is showing.
            if (!OrchidPressHeld) {
                if (OrchidHoldNow == null && !(View?.Decor is { GhostShown: true })) {
                    return;
                }
                OrchidHoldNow = null;
                DecorGhost = null;
                View?.Decor?.HideGhost();
                return;
            }
            if (press?.TouchDragAt is { } drag) {
                AimOrchidPress(RayAt(drag), drag);
            }
            // Without a lift the press stays open for the next frame.
            if (press?.TouchLift is not { } lift) {
                return;
            }
            // A lift whose second item is false cancels instead of placing; only a true lift aims
            // once more and ends the press.
            if (!lift.Item2) {
                CancelOrchidPress();
                return;
            }
            orchidTopsSoon = false;
            // The lift point is aimed before EndOrchidPress, so the end acts on where the finger
            // left rather than on the last drag.
            AimOrchidPress(RayAt(lift.Item1), lift.Item1);
            EndOrchidPress();
        }

        /// <summary>
        /// Hosts are tried in a fixed order: a decor form (a holder when it has a host plant,
        /// otherwise a stump), then a tree, then a wall. The first match wins, even where a tree or
        /// wall is also under the ray. Returns null when nothing matches.
        /// </summary>
        OrchidPress OrchidHostUnder(Ray ray) {
            if (DecorFormUnder(DecorItem, ray, null, DecorYaw, 0) is { } form) {
                return form.Host is { } plant
                    ? new OrchidPress {
                        Kind = OrchidHostKind.Holder,
                        Cell = form.Cell,
                        Holder = (form.Cell.index, plant)
                    }
                    : new OrchidPress {
                        Kind = OrchidHostKind.Stump,
                        Cell = form.Cell,
                        Stump = form.Stump
                    };
            }
            // Reach is worked out once, at press start, and used as the tree's allowed distance
            // for every later aim.
            if (TreeUnder(ray) is var (cell, tree, foot, height)) {
                return new OrchidPress {
                    Kind = OrchidHostKind.Tree,
                    Cell = cell,
                    Tree = tree,
                    Foot = foot,
                    Height = height,
                    Reach = TreeReach(cell, tree)
                };
            }
            // Only the cell and limb are kept for a wall; direction, along and up are found again
            // at each aim.
            if (WallSpotUnder(ray) is var (wCell, wDir, wAlong, wUp, wLimb)) {
                return new OrchidPress {
                    Kind = OrchidHostKind.Wall,
                    Cell = wCell,
                    Wall = wLimb
                };
            }
            return null;
        }

        // The tree's extent as the view measures it, with its canopies; at least 0.4 m.
        float TreeReach(SiteData.Cell cell, string tree) {
            // If the hex, the tree's row or its canopyIds is absent, canopy stays null and the
            // view measures the tree with no canopy list.
            JArray parts = (WorldCells.Hex(World, cell.index)?["plants"]?["trees"]) as JArray;
            JObject row = parts?.OfType<JObject>().FirstOrDefault(r => (string)r["id"] == tree);
            JArray canopies = row?["canopyIds"] as JArray;
            List<string> canopy = canopies?.Select(v => (string)v).ToList();
            // With no view, or when the measure fails, the 0.4 floor is returned directly.
            if (View != null
                && View.PlantExtent(tree, canopy, out Vector3 _, out _, out float height)) {
                return Mathf.Max(height, 0.4f);
            }
            return 0.4f;
        }

        void StartOrchidPress(Ray ray, Vector2 pointer) {
            OrchidNote = null;
            orchidPress = OrchidHostUnder(ray);
            // Nothing under the press: remember where it landed and show no ghost.
            if (orchidPress == null) {
                orchidPressMissed = true;
                // When the ray meets ground, the miss point sits at the bootstrap's ground height
                // for that spot; otherwise it is ListFollowDistance along the ray.
                Vector3 point = GroundHit(ray) is var (g, d)
                    ? SiteFrame.ToUnity(g.x, bootstrap.GroundY(g.x, g.y), g.y)
                    : ray.GetPoint(ListFollowDistance);
                orchidMissedAt = point;
                DecorGhost = null;
                OrchidHoldNow = null;
                View?.Decor?.HideGhost();
                Changed?.Invoke();
                return;
            }
            // LastOn and LastRay are seeded before the first aim, so the slack test in
            // AimOrchidPress has a baseline even when that aim is off the host.
            orchidPress.LastOn = pointer;
            orchidPress.LastRay = ray;
            AimOrchidPress(ray, pointer);
            Changed?.Invoke();
        }

        // The pointer, where it stops being on the host: the press is marked off and the
        // ghost is hidden.
        void AimOrchidPress(Ray ray, Vector2 pointer) {
            OrchidPress press = orchidPress;
            if (press == null) {
                return;
            }
            if (AimOrchidOn(press, ray, held: true)) {
                press.LastOn = pointer;
                press.LastRay = ray;
                MarkOrchidOff(press, false);
                return;
            }
            // Just past the host, still close to the last aim: keep the last aim.
            float slack = (TouchLayout ? OrchidTouchSlackPoints : OrchidSlackPoints) * OrchidPixelsPerPoint;
            // The last ray is aimed again, so the ghost is drawn at the last good spot rather than
            // under the pointer.
            if (
                (pointer - press.LastOn).magnitude <= slack
                && press.LastRay is { } last
                && AimOrchidOn(press, last, held: true)
            ) {
                MarkOrchidOff(press, false);
                return;
            }
            MarkOrchidOff(press, true);
        }

        void MarkOrchidOff(OrchidPress press, bool off) {
            if (off) {
                DecorGhost = null;
                View?.Decor?.HideGhost();
            }
            // Changed fires only when the off flag flips, but OrchidHoldNow is rebuilt on every
            // call so it carries the latest Ok, tree and ghost pose. Holder is passed only for
            // holder presses.
            if (press.Off != off) {
                press.Off = off;
                Changed?.Invoke();
            }
            OrchidHoldNow = new OrchidHold(press.Kind, true, off, press.Ok, press.Tree, press.Stump,
                press.Kind == OrchidHostKind.Holder ? press.Holder : null, press.Ghost);
        }

        // The pointer alone: the yolk shows while it is over a host, and nothing more.
        void OrchidHover(Ray? ray) {
            // Hover passes held: false, so no slack widens the tree reach and neither the swing
            // nor the last-limb memory is used.
            if (ray is { } r && OrchidHostUnder(r) is var found && found != null
                && AimOrchidOn(found, r, held: false)) {
                OrchidHoldNow = new OrchidHold(found.Kind, false, false, found.Ok, found.Tree,
                    found.Stump, found.Kind == OrchidHostKind.Holder ? found.Holder : null,
                    found.Ghost);
                return;
            }
            // Changed is raised only when something was showing, so moving over empty space raises
            // nothing.
            bool changed = DecorGhost != null || OrchidHoldNow != null;
            DecorGhost = null;
            OrchidHoldNow = null;
            View?.Decor?.HideGhost();
            if (changed) {
                Changed?.Invoke();
            }
        }

        // Where the pointer is, for this host: the bound's ghost drawn there, and whether the
        // form would stand. False when the pointer's spot is off the host.
        bool AimOrchidOn(OrchidPress press, Ray ray, bool held) {
            JObject world = World;
            // The rule time is read once, so every refusal check in one aim uses the same moment.
            long t = FallenTrees.RuleTime(world);
            switch (press.Kind) {
                case OrchidHostKind.Tree: return AimOrchidTree(press, ray, held, world, t);
                case OrchidHostKind.Stump: {
                    (float along, int up, int outMm, bool offBark)? at =
                        View?.Decor?.StumpHit(press.Stump, ray);
                    // A stump with no hit under the ray counts as off.
                    if (at is not { } s) {
                        return false;
                    }
                    // Off the bark, and where the stump's middle is offered, the plant goes in the
                    // middle with the current DecorYaw. Otherwise it takes a yaw worked out from
                    // the hit's out and up values.
                    if (s.offBark && StumpMiddleOffered(press.Cell, press.Stump, null)) {
                        return AimOrchidForm(press, new DecorForm(press.Cell, press.Stump,
                            null, null, DecorYaw, null, true), world, t);
                    }
                    return AimOrchidForm(press, new DecorForm(press.Cell, press.Stump,
                            null, null,
                            DecorTreeYawAt(press.Cell, null, default, null, s.outMm, s.up,
                                press.Stump),
                            s.outMm, false),
                        world, t);
                }
                case OrchidHostKind.Holder: {
                    IDecorView viewFind = View?.Decor;
                    if (viewFind == null) {
                        return false;
                    }
                    // The floor sets where the cut under the pointer is looked for, past the bark.
                    float rayLimit = (GroundHit(ray) is { } ground ? ground.Item2 : DecorRayMeters)
                        + 0.15f;
                    // The cut and up found under the ray must match the holder recorded at press
                    // start; a different holder counts as off, not as a switch.
                    if (viewFind.PlaceUnder(ray, rayLimit, false, null, 0) is not var (cut, upMm, outMm)
                        || cut != press.Holder.Item1
                        || upMm != press.Holder.Item2) {
                        return false;
                    }
                    return AimOrchidForm(press, new DecorForm(press.Cell, null, upMm, outMm,
                        DecorYaw, null, false),
                        world, t);
                }
                default: {
                    // A wall spot on a different limb from the one pressed counts as off.
                    if (WallSpotUnder(ray) is not var (hit, wallDir, along, upMm, Limb)
                        || Limb != press.Wall) {
                        return false;
                    }
                    // Tree-only aim values are reset so a wall ghost carries no up, out or fine
                    // yaw from an earlier tree aim.
                    decorAimUp = null;
                    decorAimOut = 0;
                    decorAimYawFine = 0;
                    string refusedWall = DecorRefusal(hit, DecorAction(hit, wallDir, along,
                            null, DecorYaw, upMm, null, null, null, null),
                        world, t, WorldCells.Hex(world, hit.index) as JObject, null, false, false);
                    DecorGhost = (
                        hit, wallDir, along, null, DecorYaw, refusedWall,
                        upMm, null, null, null, null);
                    // The cell follows the hit, so a press that starts in one cell of a limb can
                    // end in another.
                    press.Cell = hit;
                    press.Ok = refusedWall == null;
                    // The wall offsets are divided by 100 and added to the cell's x and z for the
                    // pose. Roots are cleared because no roots are drawn for a wall.
                    if (View?.Decor is { } viewWall) {
                        (Vector3 pose, Quaternion rot) = viewWall.StandPose(
                            DecorItem, hit.index, hit.x + (wallDir / 100f),
                            hit.z + (along / 100f), DecorYaw, upMm, null, 0);
                        viewWall.SetGhost(DecorItem, DecorPalette, pose, rot, press.Ok,
                            DecorGhostLightColors(), DecorLightTesting, true, DecorVariant,
                            DecorSpecies);
                        viewWall.ClearGhostRoots();
                        press.Ghost = pose;
                    }
                    return true;
                }
            }
        }

        // One form's ghost and pose, for whichever host the pointer is over.
        bool AimOrchidForm(OrchidPress press, DecorForm form, JObject world, long t) {
            // AimDecorForm sets DecorGhost. Ok is true only when DecorGhost is set and its sixth
            // item, the refusal, is null. A form always counts as on the host.
            AimDecorForm(form, world, t);
            press.Ok = DecorGhost is { } refusedForm && refusedForm.Item6 == null;
            press.Ghost = FormPose(DecorItem, form, DecorVariant)?.Item1;
            return true;
        }

        bool AimOrchidTree(OrchidPress press, Ray ray, bool held, JObject world, long t) {
            // Without a view or a camera there is no tree aim, and the press counts as off.
            if (View == null || viewCamera == null) {
                return false;
            }
            long aimMs = OrchidDragCost.Start();
            (float dist, float units, float up) = StemApproach(ray, press.Foot, press.Height);
            // Units is the ray distance to the closest stem point; zero or less puts that point at
            // or behind the ray's origin.
            if (units <= 0f) {
                return false;
            }
            // The yolk against the tree, in metres at that spot.
            float mpp = OrchidMetersPerPixel(units);
            float slackPixels = (TouchLayout ? OrchidTouchSlackPoints : OrchidSlackPoints) * OrchidPixelsPerPoint;
            // A held press gets the pixel slack added in metres at that depth. Example: a reach of
            // 0.4 m, 80 pixels of slack and 0.002 m per pixel allow 0.56 m.
            if (dist > press.Reach + (held ? slackPixels * mpp : 0f)) {
                return false;
            }
            // farSide is the camera's bearing seen from the tree's foot, in degrees from atan2 of
            // x over z. It serves as the bearing when there is no bark surface and as the
            // reference for the swing.
            Vector3 alongStem = viewCamera.Position - press.Foot;
            float farSide = Mathf.Atan2(alongStem.x, alongStem.z) * Mathf.Rad2Deg;
            float side = 0f;
            // What the pointer is aimed at, before any slack.
            float rawBearing, rawHeight;
            bool refVine = View.BarkSurfaceOf(press.Tree, out BarkSurface barkSurface);
            if (refVine) {
                long hitAt = OrchidDragCost.Start();
                bool bark = barkSurface.Hit(ray, DecorRayMeters, out rawBearing, out rawHeight,
                    out side);
                OrchidDragCost.Stop("hit", hitAt);
                // Off the bark while held: stay at the last placed spot.
                if (!bark && held && press.Limb is { } last && barkSurface.Fine) {
                    // Limb holds yaw, fine yaw, up in centimetres and out in millimetres, which
                    // are turned back to metres. If OrchidAlongKept succeeds at the stem height
                    // under the pointer, its bearing and side replace them, and the height follows
                    // the pointer.
                    rawBearing = OrchidBearing.Bearing(last.Item1, last.Item2);
                    rawHeight = last.Item3 / 100f;
                    side = last.Item4 / 1000f;
                    if (OrchidAlongKept(barkSurface, rawBearing, last.Item3 / 100f,
                        last.Item4 / 1000f, up, out float keptBearing, out float keptSide)) {
                        rawBearing = keptBearing;
                        rawHeight = up;
                        side = keptSide;
                    }
                } else if (!bark) {
                    // Nothing under it: swing the bearing round as the pointer moves away.
                    float towardBark = barkSurface.Spot(rawBearing, rawHeight, out Vector3 cut,
                        out _)
                        ? new Vector2(cut.x - press.Foot.x, cut.z - press.Foot.z).magnitude
                        : 0.2f;
                    float remaining = Mathf.Max(0f, dist - towardBark);
                    if (held) {
                        // PastStart is fixed on the first swinging frame, so the swing grows with
                        // the distance moved past that point. Example: with a reach of 0.3 m,
                        // moving 0.15 m further gives a share of 0.5, which turns the bearing 45°
                        // further from farSide. The turn is capped at 90°.
                        press.PastStart ??= remaining;
                        float reach = Mathf.Max(towardBark * 1.5f,
                            OrchidAroundPoints * OrchidPixelsPerPoint * mpp);
                        float share = Mathf.Clamp01((remaining - press.PastStart.Value) / reach);
                        float towards = Mathf.DeltaAngle(farSide, rawBearing);
                        // The sign pushes the bearing away from farSide; a bearing exactly on
                        // farSide swings the positive way.
                        rawBearing += Mathf.Sign(towards == 0 ? 1 : towards) * 90f * share;
                    }
                } else if (held) {
                    // A bark hit while held, before any swing, pins PastStart at zero, so a later
                    // swing is measured from the bark.
                    press.PastStart ??= 0f;
                }
            } else {
                // With no bark surface, the spot faces the camera at the stem height nearest the
                // ray.
                rawBearing = farSide;
                rawHeight = up;
            }
            (int yaw, int yawFine, int outAt) = RingPlace(rawBearing,
                refVine && barkSurface.Fine ? side : 0f);
            int upCm = Mathf.RoundToInt(rawHeight * 100f);
            // The band at the aimed up, in centimetres, gives the size to take and the reason it
            // stops. An outward spot is then moved along the bark for that size.
            OrchidBand band = OrchidBandAt(press.Tree, press.Foot, yaw, DecorItem, DecorVariant,
                null, upCm, outAt, yawFine);
            (int size, string need) = band.Take(upCm);
            if (outAt > 0) {
                (yaw, yawFine, outAt) = OrchidAlong(barkSurface, yaw, yawFine, upCm, outAt, size);
            }
            // Slid to where the orchid still rests.
            (int fitYaw, int fitYawFine, int fitOut) = OrchidPlaceFree(
                press.Cell, press.Tree, press.Foot, null, size, yaw, yawFine, outAt);
            bool stopCrowded = false;
            // OrchidPlaceFree slides the spot to where the orchid still rests. If it moved, the
            // band is read again at the new spot, the size settles, the along pass is redone from
            // the old size to the new one, and the stop reason becomes OrchidStopTaken.
            if (fitYaw != yaw || fitYawFine != yawFine || fitOut != outAt) {
                band = OrchidBandAt(press.Tree, press.Foot, fitYaw, DecorItem, DecorVariant,
                    null, size, fitOut, fitYawFine);
                int was = size;
                (size, stopCrowded) = OrchidSettle(press.Cell, press.Tree, press.Foot, null,
                    fitYaw, size, band, fitOut, fitYawFine);
                if (fitOut > 0) {
                    (fitYaw, fitYawFine, fitOut) = OrchidAlong(
                        barkSurface, fitYaw, fitYawFine, was, fitOut, size);
                }
                need = OrchidStopTaken;
            }
            // Limb is kept only for outward spots, so the off-bark hold above only resumes from
            // those.
            press.Limb = fitOut <= 0
                ? null
                : (fitYaw, fitYawFine, size, fitOut);
            decorAimUp = size;
            decorAimOut = fitOut;
            decorAimYawFine = fitOut > 0 ? fitYawFine : 0;
            OrchidStop = need;
            // Refusals are checked in order (site rules, then an empty band, then crowding), and
            // the first one found is the one shown.
            string refused = DecorRefusal(press.Cell,
                DecorAction(press.Cell, 0, 0, press.Tree, fitYaw, null, null, null, null, null),
                world, t, WorldCells.Hex(world, press.Cell.index) as JObject, null, false, false);
            if (refused == null && band.Empty) {
                refused = OrchidNoRoomFor(band);
            }
            if (refused == null && stopCrowded) {
                refused = OrchidCrowded;
            }
            // The tree ghost carries zero offsets and no up; up, out and fine yaw travel in the
            // decorAim fields instead.
            DecorGhost = (
                press.Cell, 0L, 0L, press.Tree, fitYaw, refused,
                null, null, null, null, null);
            press.Ok = refused == null;
            if (View.Decor is { } viewAim) {
                // Each view step is timed under its own label in OrchidDragCost, inside the timing
                // for the whole aim.
                long findAt = OrchidDragCost.Start();
                (Vector3 pose, Quaternion rot) = viewAim.EpiphytePose(
                    DecorItem, press.Tree, press.Foot, press.Height, fitYaw,
                    size, DecorVariant, true, fitOut, decorAimYawFine);
                OrchidDragCost.Stop("find", findAt);
                viewAim.SetGhost(DecorItem, DecorPalette, pose, rot, press.Ok,
                    DecorGhostLightColors(), DecorLightTesting, false, DecorVariant,
                    DecorSpecies);
                long rootAt = OrchidDragCost.Start();
                viewAim.SetGhostRoots(DecorItem, press.Tree, press.Foot, press.Height, fitYaw, size,
                    fitOut, decorAimYawFine);
                OrchidDragCost.Stop("roots", rootAt);
                press.Ghost = pose;
            }
            OrchidDragCost.Stop("aim", aimMs);
            // Within reach this always returns true, even when refused; Ok tells whether the plant
            // would stand.
            return true;
        }

        // Where the pointer's ray meets the tree's upright.
        static (float Dist, float Units, float Up) StemApproach(Ray ray, Vector3 foot, float height) {
            // Finds the closest points between the ray and the stem segment from the foot up to
            // height; f is the stem point's height from the two-line formula, clamped. An e near
            // zero means a near-vertical ray, so the origin's height is used. Example: with the
            // foot at the origin, height 5 and a ray from (0,2,-10) along +z, b is 0, c is -10, d
            // is 2, e is 1, f is 2, g is 10 and the distance is 0.
            Vector3 a = ray.origin - foot;
            float b = ray.direction.y;
            float c = Vector3.Dot(ray.direction, a);
            float d = a.y;
            float e = 1f - (b * b);
            float f = e > 1e-05f
                ? Mathf.Clamp((d - (b * c)) / e, 0f, height)
                : Mathf.Clamp(d, 0f, height);
            // g projects the stem point onto the ray. Unity keeps ray directions at unit length,
            // so g is a distance and is returned as Units.
            float g = Vector3.Dot(foot + (Vector3.up * f) - ray.origin, ray.direction);
            return (Vector3.Distance(ray.GetPoint(g), foot + (Vector3.up * f)), g, f);
        }

        public OrchidBand OrchidBandOn(string tree, Vector3 foot, int yaw, bool background = false) {
            // This is the band for the current item and variant, with no up, out or fine yaw.
            return OrchidBandAt(tree, foot, yaw, DecorItem, DecorVariant, background, null, 0, 0);
        }

        public OrchidBand OrchidBandForTest(string tree, int yaw, string item, int variant = 0,
            int? up = null, int outMm = 0, int yawFine = 0) {
            // This is the same lookup with no foot and a chosen item, variant and spot.
            return OrchidBandAt(tree, null, yaw, item, variant, false, up, outMm, yawFine);
        }

        // One pixel's width in metres, at the given distance from the camera.
        float OrchidMetersPerPixel(float distance) {
            // Divides the view's height at that distance by the pixel rows. Example: 60° at 10 m
            // gives 11.55 m over 1080 rows, about 0.0107 m per pixel. The distance is floored at
            // 0.1 m and the rows at 1. Without a camera, 60° and Screen.height are used.
            Camera cam = OrchidCamera;
            float fov = cam != null ? cam.fieldOfView : 60f;
            return 2f * Mathf.Max(distance, 0.1f) * Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad)
                / Mathf.Max(1, cam != null ? cam.pixelHeight : Screen.height);
        }
    }
}
