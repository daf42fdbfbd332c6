/*
 * Runs play-mode checks on where orchids seat on tree bark and how their band-top searches behave
 * and perform, and supports framing and capturing wind-sway clips and picking screen-size profiles
 * from launch arguments. CheckBandTops asks the controller for each version's band top at the
 * clicked side and at fixed sides, re-seats the plant there through BandSeat, and logs a diagnosis
 * through LogBandTopMiss before any failing assertion. It then times twenty pressed searches
 * against the background ones, and requires the background answers, once settled, to match.
 * CheckMount measures a drawn orchid against the seat the bark answers, reading depth through
 * OrchidRearWoodDepth. The answers DecorSeats keeps are shared between searches, so Forget clears
 * them before each search whose count or time must be its own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Yields across frames, so it runs as a coroutine. Band heights are whole centimetres, and
        /// every message names the host, side and version so that a failing run points at the case
        /// that missed.
        /// </summary>
        IEnumerator CheckBandTops(WorldView view, BarkSurface bark, string treeId, string orchidId, int yaw,
            string host)
        {
            SiteController controller = bootstrap.Controller;
            // Searches still running from an earlier glow are settled before there's a count to read.
            float quiet = Time.realtimeSinceStartup + 10f;
            while (DecorSeats.TopSearches > 0 && Time.realtimeSinceStartup < quiet) yield return null;
            // The clicked yaw goes first, and Distinct drops a repeat, so a yaw that is also among
            // BandTopSides is asked once and treated as the click's side; e.g. yaw 90 with fixed
            // sides 0 and 90 gives 90, then 0.
            foreach (int side in BandTopSides.Prepend(yaw).Distinct())
            {
                // Every version of the orchid is checked, since each has its own mount card and so
                // its own seat.
                for (int version = 0; version < view.Decor.FlowerVersions(orchidId); version++)
                {
                    MountCard card = view.Decor.MountOf(orchidId, version);
                    // These three strings only word the logs and assertions; at the click's side
                    // the angle appears once, as "at {yaw}°", rather than in the place name.
                    string where = side == yaw ? "the click's side" : "a fixed side";
                    string askedAt = side == yaw ? "the click's side" : $"{side}°";
                    string clicked = side == yaw ? $", at {yaw}°" : "";
                    // Forget the last compute's answers first, so this search's count is its own —
                    // checked against the quote time it printed.
                    if (side == yaw) DecorSeats.Forget();
                    // The lap covers only the controller's band search, not the seat check that
                    // follows it.
                    Stopwatch bandLap = Stopwatch.StartNew();
                    SiteController.OrchidBand band = controller.OrchidBandForTest(treeId, side, orchidId, version);
                    TimeSpan bandTook = bandLap.Elapsed;
                    double milliseconds = bandTook.TotalMilliseconds;
                    // The reported top must be a seat the plant takes: a little in the wood at most, the pad
                    // against it where the wood answers a pad.
                    if (card is null || !BandSeat(bark, side, band.High, card, out float deepest, out float seatPad))
                    {
                        // A null card, or a top where no seat is found, fails once and moves on to
                        // the next version, skipping the depth and pad checks that need a seat.
                        Check(false, $"{orchidId} v{version} has a seat at the top of the {host}'s band " +
                            $"at {askedAt} ({band.High} cm{clicked})");
                        continue;
                    }
                    // Only the click's side is timed from cleared answers; the fixed sides may
                    // reuse what earlier searches kept, so their time is not reported.
                    string tookWhy = side == yaw
                        ? $"; the band took {milliseconds:0.0} ms with no answers kept" : "";
                    Debug.Log($"SelfTest: band top of {orchidId} v{version} on the {host} at {side}°, {where}: "
                        + $"{band.High} cm ({band.HighWhy}), from {band.Low} cm; its seat there lies "
                        + $"{deepest * ShotPanSpeed:0.0} cm in the wood at most, pad {seatPad * 1000:0.0} mm off{tookWhy}");
                    // The seat's pad must lie against the bark too where the wood answers one.
                    bool padAgainstBark = bark.Fine && card.Foot.Length > 0;
                    // A top passes when its rear points lie less than 0.04 in the bark, as
                    // BandSeat measures, and, where padAgainstBark holds, its pad is within 5 mm
                    // either way as logged; LogBandTopMiss applies the same two limits when it
                    // looks lower.
                    if (deepest >= 0.04f
                        // A miss is explained before the assertion reports it.
                        || (padAgainstBark && Mathf.Abs(seatPad) > 0.005f))
                        LogBandTopMiss(bark, side, band, card, $"{orchidId} v{version} on the {host} at {side}°");
                    Check(deepest < 0.04f,
                        $"no part of {orchidId} v{version} at the top of the {host}'s band at {askedAt} lies deep " +
                        $"inside the bark ({deepest * ShotPanSpeed:0.0} cm{clicked})");
                    // On coarse bark, or for a card without foot points, only the depth is
                    // asserted.
                    if (padAgainstBark) Check(Mathf.Abs(seatPad) <= 0.005f,
                        $"the pad of {orchidId} v{version} at the top of the {host}'s band at {askedAt} touches " +
                        $"the drawn bark ({seatPad * 1000:0.0} mm off{clicked})");
                }
            }
            // The press's own bands, walked at twenty sides around the stem, each timed.
            if (!view.PlantExtent(treeId, null, out Vector3 foot, out _, out _))
            {
                // Without the tree's extent there is no foot point to press from, so the timed
                // half is abandoned.
                Check(false, $"the {host} is drawn for its glow");
                yield break;
            }
            // Twenty sides 18° apart: 0, 18, 36 and on to 342.
            int[] sides = Enumerable.Range(0, 20).Select(side => side * 18).ToArray();
            // Cleared so that the first press cannot reuse answers kept by the checks above.
            DecorSeats.Forget();
            // What a press each side does: the search from its own place.
            double[] each = new double[sides.Length];
            SiteController.OrchidBand[] pressed = new SiteController.OrchidBand[sides.Length];
            // One stopwatch is restarted for each side, so each[i] holds that side's own time.
            Stopwatch lap = Stopwatch.StartNew();
            for (int i = 0; i < sides.Length; i++)
            {
                lap.Restart();
                // These pressed tops are the reference that the settled background answers are
                // compared against.
                pressed[i] = controller.OrchidBandOn(treeId, foot, sides[i], background: false);
                each[i] = lap.Elapsed.TotalMilliseconds;
            }
            // Cleared again so that the glow's searches cannot reuse what the presses just found.
            DecorSeats.Forget();
            // The glow's bands of the same sides, started together: the searches run in the background,
            // and the same sides are asked again once they're done.
            lap.Restart();
            // These first answers are kept as unstopped; the log uses them to show how far a top
            // dropped where the press reports that the plant does not fit higher.
            SiteController.OrchidBand[] unstopped =
                sides.Select(side => controller.OrchidBandOn(treeId, foot, side, background: true)).ToArray();
            // This time covers only starting all twenty searches on the main thread, not their
            // background work.
            TimeSpan took = lap.Elapsed;
            double glow = took.TotalMilliseconds;
            float start = Time.realtimeSinceStartup;
            // Waits frame by frame for the background searches and gives up after ten seconds; the
            // assertion further down reports any still out.
            while (DecorSeats.TopSearches > 0 && Time.realtimeSinceStartup - start < 10f)
                yield return null;
            float seconds = Time.realtimeSinceStartup - start;
            // Asked again once settled, the same sides should now return the finished tops.
            SiteController.OrchidBand[] glowed =
                sides.Select(side => controller.OrchidBandOn(treeId, foot, side, background: true)).ToArray();
            // Each side's top once the searches are back must be the one a press there takes.
            List<string> counts = Enumerable.Range(0, sides.Length)
                .Where(i => glowed[i].High != pressed[i].High)
                .Select(i => $"{sides[i]}°: {glowed[i].High} against {pressed[i].High}")
                .ToList();
            // Logs each side's pressed top and time, adding the drop from the unstopped answer
            // only where HighWhy is that exact does-not-fit text; e.g. unstopped 210 and pressed
            // 185 prints "(down 25)".
            Debug.Log($"SelfTest: band tops of {orchidId} v{controller.DecorVariant} on the {host} at 20 sides: "
                + string.Join(", ",
                    Enumerable.Range(0, sides.Length).Select(i => $"{sides[i]}° {pressed[i].High}"
                        + (pressed[i].HighWhy == "No higher: the plant does not fit on the stem above here"
                            ? $" (down {unstopped[i].High - pressed[i].High})" : "")
                        + $" {each[i]:0.0} ms"))
                + $"; a press's side took at most {each.Max():0.0} ms, all 20 {each.Sum():0.0} ms; the glow's 20 "
                + $"took {glow:0.0} ms on the main thread, and its steps came back in {seconds:0.00} s");
            // Asserted after the log, so the timings are recorded even when searches are still
            // out.
            Check(DecorSeats.TopSearches == 0,
                $"the glow's searches on the {host} come back ({DecorSeats.TopSearches} still out after "
                + $"{seconds:0.0} s)");
            // Each mismatch is listed as side, glowed top and pressed top, e.g. "54°: 172 against
            // 180".
            Check(counts.Count == 0,
                $"the glow's top on the {host} at each side is the one a press there takes ("
                + string.Join("; ", counts) + ")");
        }

        /// <summary>
        /// Whether the mount's seat at height <paramref name="cm"/> on the wood at <paramref name="side"/> is found:
        /// <paramref name="worst"/> is the deepest any of the mount's rear points lies inside the bark there,
        /// <paramref name="pad"/> how far the seat's pad lies off the bark.
        /// </summary>
        static bool BandSeat(BarkSurface bark, int side, int cm, MountCard card, out float worst, out float pad)
        {
            // Both outs are zeroed first, so a false return leaves them at zero.
            worst = 0f;
            pad = 0f;
            DecorSeat seat = default;
            // The height arrives in centimetres and is scaled by 0.01 for the search, so 180 cm is
            // asked at 1.8.
            if (!DecorSeats.Find(bark, side, cm * 0.01f, card, ref seat))
                return false;
            // Each clear point is moved into place by the seat's rotation and position; because
            // the running maximum starts from zero, points outside the bark never bring the result
            // below zero.
            foreach (Vector3 corner in card.Clear) worst = Mathf.Max(worst, bark.Inside(seat.Position + seat.Rotation * corner));
            pad = DecorSeats.PadOff(bark, seat, card);
            return true;
        }

        /// <summary>
        /// Why a seat the band takes at its top misses: the first try the searcher made at the band's own level,
        /// and the highest level below it that passes (none within sixty cm, or above the band's floor).
        /// </summary>
        void LogBandTopMiss(BarkSurface bark, int side, SiteController.OrchidBand band, MountCard card, string what)
        {
            DecorSeat plan = default;
            // The first try at the top height is logged with how far left it lay and its pad, or
            // as "no place" where Asked finds none.
            string firstTry = DecorSeats.Asked(bark, side, band.High * 0.01f, card, ref plan)
                ? $"left {plan.Left * ShotPanSpeed:0.0} cm, pad {DecorSeats.PadOff(bark, plan, card) * 1000f:0.0} mm off"
                : "no place";
            // -1 marks that no lower height passed.
            int lower = -1;
            // Steps down one centimetre at a time, from just under the top to the higher of the
            // band's floor and RibbonPerfCount below the top; e.g. High 180 and Low 150 scan 179
            // down to 150, unless RibbonPerfCount stops the scan sooner.
            for (int cm = band.High - 1; cm >= Mathf.Max(band.Low, band.High - RibbonPerfCount); cm--)
            {
                // The pad limit is waived on coarse bark or for a card with no foot points; the
                // first height that passes is the highest, and it ends the scan.
                if (BandSeat(bark, side, cm, card, out float d, out float p) && d < 0.04f
                    && (!bark.Fine || card.Foot.Length == 0 || Mathf.Abs(p) <= 0.005f))
                    {
                        lower = cm;
                        break;
                    }
            }
            Debug.Log($"SelfTest: band top miss of {what}: the top's first try ({band.High} cm): {firstTry}; "
                + $"the highest seat under it that passes: {(lower < 0 ? "none within 60 cm" : $"{lower} cm")}");
        }

        /// <summary>
        /// The deepest any of a mount's rear points lies in the bark at a placement: measured in the wood
        /// itself when the mount stands out from the bark, against the bark otherwise.
        /// </summary>
        public static float OrchidRearWoodDepth(BarkSurface surface, Vector3 position, Quaternion rotation,
            MountCard card, int outMm)
        {
            float worst = 0f;
            // A null card yields zero rather than failing.
            if (card is null) return worst;
            foreach (Vector3 corner in card.Clear)
            {
                Vector3 outcome = position + rotation * corner;
                // With outMm above zero the plant stands off the bark, so depth is read in the
                // wood with InsideWood; at zero it is read against the bark with Inside. The
                // running maximum from zero keeps the result at zero or above.
                worst = Mathf.Max(worst, outMm > 0
                    ? surface.InsideWood(outcome)
                    : surface.Inside(outcome));
            }
            return worst;
        }

        /// <summary>
        /// Compares a drawn orchid with the seat the bark answers for the same bearing, height and
        /// distance out, logs the measurements, and asserts depth, orientation, pad contact and
        /// roots.
        /// </summary>
        void CheckMount(WorldView view, BarkSurface surface, string orchidId, string host, string cell, long n,
            int yaw, float up, int outMm = 0, int yawFine = 0)
        {
            (Vector3 point, int roots)? spot = view.Decor.DrawnAt(cell, n);
            (Quaternion Rotation, int RootTriangles, int PlayTriangles, Bounds Bounds)? drawn =
                view.Decor.MountForTest(cell, n);
            Check(spot.HasValue && drawn.HasValue,
                $"{orchidId} on the {host} at {yaw}° is drawn");
            // The failure is reported once, then the method returns, since everything after it
            // reads both values.
            if (!spot.HasValue || !drawn.HasValue) return;
            // The card is taken for the version actually drawn at this cell and index, so it
            // matches the drawn plant.
            MountCard card = DecorLooks.LookOf(orchidId).MountOf(view.Decor.DrawnVersionOf(cell, n));
            DecorSeat seat = default;
            // The distance out is scaled by DecorFarMostChanged before the search; an outMm of
            // zero asks at the bark itself.
            if (!DecorSeats.Find(surface, OrchidBearing.Bearing(yaw, yawFine), up, card, ref seat,
                outMm * DecorFarMostChanged))
            {
                Check(false, $"the {host}'s bark answers at {yaw}°, {up} m, {outMm} mm out");
                return;
            }
            (Vector3 asked, Vector3 normal) = (seat.Point, seat.Normal);
            Vector3 point = spot.Value.point;
            float inside = OrchidRearWoodDepth(surface, point, drawn.Value.Rotation, card, outMm);
            // Where the drawn plant sits against the seat the bark answers.
            Vector3 toBody = point - asked;
            // Measures the angle between the normal and its horizontal part: 0 for a normal
            // pointing straight out sideways, growing as the bark leans. It is logged as bark tilt
            // and gates the facing check below.
            float leanHanging = Vector3.Angle(normal, new Vector3(normal.x, 0f, normal.z));
            float leanActual = Vector3.Angle(drawn.Value.Rotation * Vector3.up, Vector3.up);
            // The roots rebuilt standalone and timed.
            Stopwatch rebuild = Stopwatch.StartNew();
            // The probe mesh exists only to time a rebuild and is destroyed straight after; a null
            // card skips the build.
            var probe = new Mesh();
            if (card is not null) DecorRoots.Build(probe, surface, seat, card,
                DecorRoots.Seed($"{cell}-{n}"), Matrix4x4.identity,
                6, 1f, 1);
            double rootMilliseconds = rebuild.Elapsed.TotalMilliseconds;
            UnityEngine.Object.Destroy(probe);
            // The drawn point height is the seat's y above the surface matrix's origin; toBody is
            // split into its part along the normal and the rest across it, e.g. 3 out and 4
            // sideways gives 3 along and 4 across.
            Debug.Log($"SelfTest: orchid mount {orchidId} on {host} yaw {yaw} up {up:0.00}: asked height, "
                + $"drawn point height {asked.y - surface.Matrix.GetColumn(3).y:0.00} m, off the point "
                + $"{Vector3.Dot(toBody, normal) * ShotPanSpeed:0.0} cm along the normal, "
                + $"{((toBody - normal * Vector3.Dot(toBody, normal)).magnitude * ShotPanSpeed):0.0} cm across; "
                + $"bark tilt {leanHanging:0} deg; rear points inside {inside * ShotPanSpeed:0.0} cm "
                + $"(of {card?.Clear.Length ?? 0}); plant {leanActual:0} deg from upright; roots {drawn.Value.RootTriangles} close "
                + $"tris, {drawn.Value.PlayTriangles} play tris, a rebuild {rootMilliseconds:0.00} ms; "
                + $"model's middle {Vector3.Dot(drawn.Value.Bounds.center - asked, normal) * ShotPanSpeed:0} cm out "
                + $"of the bark, size {drawn.Value.Bounds.size * ShotPanSpeed} cm");
            // Without a card there are no rear or foot points, so only the log is kept.
            if (card is null) return;
            // The farthest a back may turn from the bark's normal: fifteen degrees about one axis and thirty
            // about the other.
            float reach = Mathf.Acos(Mathf.Cos(15f * Mathf.Deg2Rad) * Mathf.Cos(30f * Mathf.Deg2Rad))
                * Mathf.Rad2Deg;
            // Uses the same 0.04 depth limit as the band-top checks, measured with
            // OrchidRearWoodDepth so that plants set out from the bark are judged in the wood.
            Check(inside < 0.04f,
                $"no part of {orchidId} on the {host} at {yaw}° lies deep inside the bark "
                + $"({inside * ShotPanSpeed:0.0} cm)");
            Vector3 towardBark = drawn.Value.Rotation * Vector3.forward;
            // Fine bark gets the contact checks; on other bark the plant is judged as hanging.
            if (surface.Fine)
            {
                // A lean only to fit the wood, not a back to it.
                float tilt = Vector3.Angle(towardBark, normal);
                // reach is acos(cos 15° · cos 30°) ≈ acos(0.966 · 0.866) ≈ acos(0.837) ≈ 33°, so
                // with the one degree of slack the back may lie up to about 34° from the normal.
                Check(tilt < reach + 1f,
                    $"{orchidId} on the {host} at {yaw}° lies with its back to the bark, leaning only to fit it "
                    + $"({tilt:0} deg from the bark's normal, at most {reach + 1f:0})");
                // Against the stem's own seat at the same height, no distance out: logged only.
                DecorSeat stem = default;
                // Only for a plant set out from the bark: its back is compared with the seat at
                // the same yaw and height with no distance out, using yaw alone without yawFine,
                // and nothing is asserted.
                if (outMm > 0 && DecorSeats.Find(surface, yaw, up, card, ref stem))
                {
                    Debug.Log($"SelfTest: orchid mount {orchidId} on {host} yaw {yaw} up {up:0.00}, {outMm} mm out: "
                        + $"against the followed stem's seat there (no distance out) its back is "
                        + $"{Vector3.Angle(drawn.Value.Rotation * Vector3.forward, stem.Normal):0} deg from the normal, "
                        + $"{((point - stem.Point).magnitude * ShotPanSpeed):0} cm from its point");
                }
                // Starts at infinity so that any answering foot corner lowers it; if Foot has
                // points but none gets a Clearance answer, pad stays infinite and the check below
                // fails.
                float pad = float.PositiveInfinity;
                foreach (Vector3 rig in card.Foot)
                {
                    Vector3 corner = point + drawn.Value.Rotation * rig;
                    if (!surface.Clearance(corner, out float softwood)) continue;
                    // Each corner's pad, not that of whichever lies nearest the point.
                    if (softwood < pad) pad = softwood;
                }
                Debug.Log($"SelfTest: orchid mount {orchidId} on {host} yaw {yaw} up {up:0.00}: pad {pad * 1000f:0.0} mm off the drawn bark, "
                    + $"back {tilt:0.0} deg from its normal, bark {leanHanging:0} deg from upright");
                // An empty Foot passes outright; otherwise the nearest answering corner must lie
                // within 5 mm either side.
                Check(card.Foot.Length == 0 || Mathf.Abs(pad) <= 0.005f,
                    $"the pad of {orchidId} on the {host} at {yaw}° touches the drawn bark "
                    + $"({pad * 1000f:0.0} mm off)");
            }
            else
            {
                // Hang with gravity, facing out from the bark; a lean only to clear the wood.
                Vector3 facing = drawn.Value.Rotation * Vector3.forward;
                Vector3 flat = new Vector3(normal.x, 0f, normal.z);
                // plain is the cosine between the facing and the horizontal normal, so a value
                // above 0.5 means facing within 60° of straight out.
                float plain = Vector3.Dot(facing, flat.normalized);
                // Bark tilted more than 75° waives the facing test, since the normal's horizontal
                // part is then small to face along.
                Check(leanHanging > 75f || plain > 0.5f,
                    $"{orchidId} on the {host} at {yaw}° faces out from the bark, not into it ({plain:0.00})");
                // A plant within 16° of upright counts as hanging with gravity.
                Check(leanActual < 16f, $"{orchidId} on the {host} at {yaw}° hangs with gravity, leaning only to "
                    + $"clear the wood ({leanActual:0} deg)");
            }
            // Asserted on both branches from the drawn mesh's close root triangles, not from the
            // probe rebuild.
            Check(drawn.Value.RootTriangles > 0, $"{orchidId} on the {host} at {yaw}° has roots on the bark");
        }

        /// <summary>
        /// Frame the camera on a plant from one side of its bark's normal, at the given distance.
        /// </summary>
        void SwayFrame(Vector3 middle, Vector3 normal, float distance, float side)
        {
            // Turning the normal by side degrees about the vertical picks the viewing direction.
            Vector3 direction = Quaternion.Euler(0f, side, 0f) * normal;
            // Azimuth is π minus the direction's heading; e.g. a direction of +z gives atan2(0, 1)
            // = 0, and so π.
            float azimuth = Mathf.PI - Mathf.Atan2(direction.x, direction.z);
            // From further off, the camera orbits the plant's middle at that distance.
            if (distance > 3f)
                bootstrap.CameraController.Frame(middle, distance, 0.15f, azimuth);
            else
            {
                // Close in, the camera stands out along the normal, its pitch taken from a standing
                // height above the ground under the plant.
                (float lat, float lon) = SiteFrame.FromUnity(middle);
                float ground = bootstrap.GroundY(lat, lon);
                // The pitch looks from ClickRiseRatio above the ground under the plant toward the
                // middle, over the horizontal distance; it is positive when that eye height lies
                // above the middle.
                float pitch = Mathf.Atan2(ground + ClickRiseRatio - middle.y, distance);
                bootstrap.CameraController.Frame(middle + direction * distance, 3f, pitch, azimuth);
            }
        }

        IEnumerator SwayClip(string label, float windLevel, float seconds, string cell, long n, Action frame,
            Vector3 middle)
        {
            SiteWind.Pinned = windLevel;
            frame();
            // Let the framing and the pinned wind settle before the first frame.
            yield return new WaitForSecondsRealtime(7f);
            string folder = Path.Combine(CaptureDirectory, "clips", label);
            // CreateDirectory also makes the clips parent and succeeds when the folder already
            // exists.
            Directory.CreateDirectory(folder);
            var camera = bootstrap.CameraController.GetComponent<Camera>();
            // Where the plant stands on screen — the post-run analysis locates its sway in the frames.
            Vector3 shot = camera.WorldToScreenPoint(middle);
            // The frame count is the length in seconds times LevelColourPlantElevation, rounded to
            // a whole frame.
            int frames = Mathf.RoundToInt(seconds * LevelColourPlantElevation);
            // A fixed cadence is the analysis's timeline: the lockstep capture makes a frame what its
            // number says, thirty to the second.
            Time.captureFramerate = SwayMaskLayer;
            for (int f = 0; f < frames; f++)
            {
                // Waiting for the end of the frame lets the screen finish drawing before it is
                // read.
                yield return new WaitForEndOfFrame();
                Texture2D grab = ScreenCapture.CaptureScreenshotAsTexture();
                // Names are zero-padded to four digits (f0000, f0001, …) so they sort in frame
                // order; 92 is the JPEG quality.
                File.WriteAllBytes(Path.Combine(folder, $"f{f:0000}.jpg"), grab.EncodeToJPG(92));
                // Each grabbed texture is destroyed once written, so a long clip doesn't pile up
                // textures.
                UnityEngine.Object.Destroy(grab);
            }
            // Zero returns time to real-time stepping after the clip.
            Time.captureFramerate = 0;
            Debug.Log($"SelfTest: orchid sway clip {label}: {frames} frames, tier {SwayTierOf(cell, n)}, wind "
                + $"strength {Shader.GetGlobalFloat("_WindStrength"):0.00}, plant at ({shot.x:0}, {shot.y:0}) of "
                + $"{Screen.width}x{Screen.height}, {shot.z:0.0} m away");
        }

        int SwayTierOf(string cell, long n) => bootstrap.View.Decor.DrawnTierOf(cell, n);

        /// <summary>
        /// One clip grab's plant reading: the screen centroid over the in-box pixels whose summed colour
        /// difference from the empty frame reaches thirty, their count, and the width the coverage spans.
        /// </summary>
        static (Vector2 Around, float Wide, int Covered) SwayMark(Texture2D shot, Texture2D empty, RectInt box)
        {
            // Both textures are read whole and indexed row by row as y times the shot's width plus
            // x, so the empty frame must share the shot's size.
            Color32[] frame = shot.GetPixels32();
            Color32[] calm = empty.GetPixels32();
            Vector2 centroid = Vector2.zero;
            int covered = 0, left = shot.width, right = 0;
            for (int y = box.yMin; y < box.yMax; y++)
            {
                for (int x = box.xMin; x < box.xMax; x++)
                {
                    Color32 born = frame[y * shot.width + x];
                    Color32 quiet = calm[y * shot.width + x];
                    // The r, g and b differences are summed and set against SwayMaskLayer; e.g.
                    // differences of 10, 12 and 9 sum to 31.
                    if (Mathf.Abs(born.r - quiet.r) + Mathf.Abs(born.g - quiet.g)
                        + Mathf.Abs(born.b - quiet.b) < SwayMaskLayer) continue;
                    centroid += new Vector2(x, y);
                    covered++;
                    // left and right track how far the coverage spreads along x only.
                    left = Mathf.Min(left, x);
                    right = Mathf.Max(right, x);
                }
            }
            // The width counts both end columns, e.g. pixels from x 40 to 49 give 10; with nothing
            // covered, the centroid and width are zero.
            return (covered > 0 ? centroid / covered : Vector2.zero, covered > 0 ? right - left + 1 : 0, covered);
        }

        /// <summary>
        /// The plant's framing box: the union over its renderers' bounds, corners run through the camera,
        /// clamped to the screen with eight pixels' slack either way.
        /// </summary>
        static RectInt SwayScreenBox(Camera camera, Renderer[] renderers)
        {
            var whole = new Vector2(Screen.width, Screen.height);
            // low starts at the screen's far corner and high at zero, so the first corner sets
            // both.
            Vector2 low = whole, high = Vector2.zero;
            foreach (Renderer renderer in renderers)
            {
                Bounds mount = renderer.bounds;
                // The eight corners come from the index bits: bit 1 picks ±x, bit 2 ±y and bit 4
                // ±z; e.g. corner 5 gives (1, -1, 1).
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector2 screen = camera.WorldToScreenPoint(mount.center + Vector3.Scale(mount.extents,
                        new Vector3((corner & 1) * 2 - 1, (corner & 2) - 1, (corner & 4) / 2 - 1)));
                    (low, high) = (Vector2.Min(low, screen), Vector2.Max(high, screen));
                }
            }
            // The near edges are moved 8 pixels out and kept on screen.
            int x0 = Mathf.Clamp((int)low.x - 8, 0, Screen.width - 1);
            int y0 = Mathf.Clamp((int)low.y - 8, 0, Screen.height - 1);
            // The far edges are kept at least one pixel past the near edges, so the box is never
            // empty; with no renderers it comes out 1 by 1, eight pixels in from the top-right.
            int x1 = Mathf.Clamp((int)high.x + 8, x0 + 1, Screen.width);
            int y1 = Mathf.Clamp((int)high.y + 8, y0 + 1, Screen.height);
            return new RectInt(x0, y0, x1 - x0, y1 - y0);
        }

        /// <summary>
        /// The site's tallest tree of a kind with a crown and a bark shell at least three metres tall,
        /// by its wind height. Null where none stands.
        /// </summary>
        static (SiteData.Cell Cell, string Id, float Height)? TallestMapTree(SiteController controller,
            SiteData site, WorldView view)
        {
            (SiteData.Cell, string, float)? best = null;
            // Walks every cell of the site and reads the entries of its hex in the controller's
            // world.
            foreach (SiteData.Cell cell in site.CellsByIndex.Values)
            {
                foreach ((string kind, JObject record) in SiteRules.Entries(WorldCells.Hex(controller.World, cell.index)))
                {
                    // Only trees with a canopyIds entry count.
                    if (kind != "tree" || record["canopyIds"] is null) continue;
                    var id = (string)record["id"];
                    // A tree also needs a bark surface whose shell reaches at least 3 and wind
                    // data, and the wind's Height is what ranks it.
                    if (!view.BarkSurfaceOf(id, out BarkSurface bark) || bark.Shell is null
                        || bark.Shell.Top < 3f || !view.HostWindOf(id, out CopyWindData wind)) continue;
                    // Only a strictly greater height replaces the best, so among equal heights the
                    // first one met stays.
                    if (best is null || wind.Height > best.Value.Item3)
                        best = (cell, id, wind.Height);
                }
            }
            return best;
        }

        /// <summary>
        /// The -overlapProfiles pass's selection: the shipped flight where the argument names none, else
        /// each named profile the interface layout knows, carrying its name as its size and zero width and
        /// height. Unknown names are left out here and reported by CheckOverlapProfiles.
        /// </summary>
        static IEnumerable<(string Key, string Size, int Width, int Height)> OverlapSizesChosen
        {
            get
            {
                List<string> profiles = OverlapProfilesNamed();
                // An absent or empty argument falls back to OverlapSizes; each known name becomes
                // (name, name, 0, 0).
                return profiles is null || profiles.Count == 0 ? OverlapSizes
                    : profiles.Where(n => InterfaceLayout.Find(n) is not null).Select(n => (n, n, 0, 0));
            }
        }

        /// <summary>
        /// The -overlapProfiles launch argument's value split into its profile names — empty entries
        /// dropped, null where the argument is absent.
        /// </summary>
        static List<string> OverlapProfilesNamed()
        {
            string value = LaunchArguments.Value("-overlapProfiles");
            if (value is null) return null;
            // e.g. "a, ,b " gives [a, b]; a present but empty value gives an empty list rather
            // than null.
            return value.Split(',').Select(n => n.Trim()).Where(n => n.Length > 0).ToList();
        }

        /// <summary>
        /// A run of -overlapProfiles fails loud where it names no profile, a profile the interface layout
        /// doesn't know (it would otherwise be skipped), or a phone in portrait the new frame's sweep leaves
        /// out. Skipped under -surfacesTest, which keeps its own sizes.
        /// </summary>
        void CheckOverlapProfiles()
        {
            List<string> named = OverlapProfilesNamed();
            if (named is null) return;
            // Checked before the -surfacesTest skip, so an empty list fails even under that pass.
            if (named.Count == 0)
            {
                Check(false, "-overlapProfiles names at least one profile (known: "
                    + InterfaceLayout.KnownProfiles + ")");
                return;
            }
            if (SurfacesRun)
            {
                Debug.Log("SelfTest: -surfacesTest keeps its own sizes; -overlapProfiles is ignored.");
                return;
            }
            List<string> unknown = named.Where(n => InterfaceLayout.Find(n) is null).ToList();
            // Unknown names are kept out of the portrait list, so each bad name is reported under
            // one heading only.
            List<string> portraitFromFrame5 = named.Where(n => InterfaceLayout.Find(n) is not null)
                .Where(n => !SizeForFrame(n)).ToList();
            // A single assertion carries both lists, and the known profiles are listed only when
            // some name is unknown.
            Check(unknown.Count == 0 && portraitFromFrame5.Count == 0,
                $"-overlapProfiles names known landscape profiles ({string.Join(", ", named)}"
                + (unknown.Count > 0 ? "; unknown: " + string.Join(", ", unknown)
                    + "; known: " + InterfaceLayout.KnownProfiles : "")
                + (portraitFromFrame5.Count > 0 ? "; a phone in portrait, which the new frame's sweep "
                    + "leaves out: " + string.Join(", ", portraitFromFrame5) : "") + ")");
        }

        /// <summary>
        /// Whether a profile is among the sizes the new frame's sweep covers: all of them without the new
        /// frame, else all but the iPhone portrait profiles.
        /// </summary>
        static bool SizeForFrame(string name)
        {
            // Without Hud.Frame5 every name passes; with it, a name that starts with the prefix
            // tested here and ends in -portrait fails, and all others pass.
            return !Hud.Frame5 || !(name.StartsWith("iphone") && name.EndsWith("-portrait"));
        }

        /// <summary>The -surfacesTest launch argument.</summary>
        static bool SurfacesRun => LaunchArguments.Has("-surfacesTest");

        /// <summary>
        /// Whether the gate's -overlapPoints argument (comma-separated ids without the tutorial- prefix)
        /// keeps the pass's point: absent or empty keeps them all, anything else keeps the named ids alone.
        /// </summary>
        static bool OverlapPointChosen(string point)
        {
            var chosen = LaunchArguments.Value("-overlapPoints");
            // A null or empty argument keeps every point.
            if (string.IsNullOrEmpty(chosen)) return true;
            string name = point.Replace("tutorial-", "");
            // Every "tutorial-" is removed from the point before it is compared exactly with each
            // trimmed entry; e.g. the point tutorial-dig with -overlapPoints "dig, plant" is kept.
            return chosen.Split(',').Any(p => p.Trim() == name);
        }
    }
}
