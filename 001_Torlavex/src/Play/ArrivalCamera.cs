/*
 * Flies the camera from wherever it stands into a site's opening view, and keeps a record on the
 * device of which server, player and journey have already seen that flight. For decides whether to
 * play, builds the path through the constructor, marks the intro seen and sets noon. The caller
 * then calls Step each frame until it returns false, or calls HandOver if the player takes the
 * view. The constructor fixes four key points and heights, a smoothed ground profile and the end
 * framing. Pose turns a time into position, height and look for the approach, drop, drive and rise
 * in turn, and Place applies that pose to the camera. The static intro methods all share one JSON
 * object stored under IntroKey.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    /// The arrival: the camera pulls back from where it is, drops to eye height, drives
    /// along the site's drive past the turn and the gate, and rises into the opening view.
    /// The world is unchanged - only the camera moves, and the player can take the view
    /// at any moment (HandOver).
    ///
    /// It plays as the introduction: the first time a player opens a journey, the day is
    /// moved to noon and the landing plays. After that the record says it was seen, and
    /// the arrival is not made again unless the player asks for it (SetIntroWanted,
    /// ForgetIntros).
    ///
    /// The record is one JSON value on the device holding every seen intro, keyed by
    /// server address, player id and journey, so each player is introduced to each
    /// journey once.
    ///
    /// The path comes from the site's authored arrival (SiteArrival) and its roads (SiteRoad).
    public sealed class ArrivalCamera
    {
        readonly SiteBootstrap bootstrap;
        readonly SiteArrival.Drive drive;
        /// <summary>
        /// Ground heights under each drive point, each averaged over up to 25 neighbouring points,
        /// so the eye line does not follow every bump.
        /// </summary>
        readonly float[] driveGround;
        readonly float approach;
        readonly float drop;
        readonly float rise;
        /// <summary>
        /// Key points on the ground plane: p0 where the camera starts, p1 where the drop starts, p2
        /// the drive's first point, and p3 where the opening view stands.
        /// </summary>
        readonly Vector2 p0;
        readonly Vector2 p1;
        readonly Vector2 p2;
        readonly Vector2 p3;
        readonly float ground0;
        /// <summary>
        /// Heights above the ground at p0 to p3; the approach, drop and rise interpolate between
        /// them in log space.
        /// </summary>
        readonly float h0;
        readonly float h1;
        readonly float h2;
        readonly float h3;
        readonly float heading0;
        readonly float pitch0;
        readonly float heading1;
        readonly float pitch1;
        readonly float heading2;
        readonly Vector2 forward;
        readonly float topSpeed;
        readonly float startSpeed;
        /// <summary>
        /// Rate of log height per second at the seam between approach and drop; both segments use
        /// it, so the vertical speed has no jump there.
        /// </summary>
        readonly float logRate1;
        /// <summary>
        /// The opening view, read back from the controller's Frame; the rise turns toward
        /// endRotation and Finish re-applies the framing.
        /// </summary>
        readonly Quaternion endRotation;
        readonly Vector3 endTarget;
        readonly float endDistance;
        readonly float endPitch;
        readonly float endYaw;
        /// <summary>
        /// Total length in seconds; Step finishes once time reaches it.
        /// </summary>
        public float Seconds => approach + drop + drive.Seconds + rise;

        /// <summary>
        /// For example, with approach 3, drop 4, a 20 s drive and rise 5, time 8 falls in the
        /// drive, and time 32 or later is done.
        /// </summary>
        public string Part => time < approach
            ? "approach"
            : time < approach + drop
                ? "drop"
                : time < approach + drop + drive.Seconds
                    ? "drive"
                    : time < Seconds ? "rise" : "done";

        /// The drive the arrival follows.
        public SiteArrival.Drive Path => drive;

        public static ArrivalCamera For(SiteBootstrap bootstrap, Vector3 target, float distance, float pitch)
        {
            // Every null return leaves the caller to run its normal landing instead of the
            // arrival.
            if (LaunchArguments.Value("-arrival") == "off")
            {
                Debug.Log("Arrival: off (-arrival off); the landing runs.");
                return null;
            }

            SiteArrival authored;
            try
            {
                authored = SiteArrival.Load(bootstrap.MapId);
            }
            catch (Exception e)
            {
                Debug.LogError("Arrival for " + bootstrap.siteId + " is broken, so the landing runs: " + e.Message);
                return null;
            }
            if (authored == null) return null;
            // -arrivalIntro once|always|never: once plays it only if this player has not
            // seen this journey's intro, always plays it anyway, never does not play it.
            var introId = IntroId(bootstrap);
            var arrivalIntro = LaunchArguments.Value("-arrivalIntro") ?? "once";
            // Any value other than never or once, such as always, skips the check and plays.
            if (arrivalIntro == "never"
                || (arrivalIntro == "once" && IntroSeen(introId)))
            {
                Debug.Log("Arrival: the intro was seen (" + introId + "; -arrivalIntro "
                    + arrivalIntro + "); the landing runs.");
                return null;
            }
            ArrivalCamera landing;
            try
            {
                // Anything the constructor throws, including a failed path export, lands here and
                // the landing runs.
                landing = new ArrivalCamera(bootstrap, authored, target, distance, pitch);
            }
            catch (Exception e)
            {
                Debug.LogError("Arrival for " + bootstrap.siteId + " is broken, so the landing runs: " + e.Message);
                return null;
            }
            // Marked only after construction succeeds, so a broken arrival does not use up the
            // player's intro; with always it is still recorded.
            MarkIntroSeen(introId);
            var lighting = bootstrap.Lighting;
            if (lighting != null)
            {
                lighting.hour = IntroHour;
                lighting.Apply();
            }
            return landing;
        }

        /// Noon, for the opening look.
        public const float IntroHour = 12f;
        /// <summary>
        /// The device setting that holds the whole intro record as one JSON object.
        /// </summary>
        public const string IntroKey = "torlavex-arrival-intro-v1";

        /// The share of the view's half-extent the house's footprint is fitted to.
        public const float FitMargin = 0.8f;

        /// How long the eye takes to ease to its new height when the player takes the view low down.
        public const float EyeEaseSeconds = 1f;

        /// This journey's intro id: `<server address>|<player id>|<journey>`.
        static string IntroId(SiteBootstrap bootstrap)
        {
            return IntroId(bootstrap, bootstrap.siteId);
        }

        /// The intro's record id for one journey: the server address (or "local"), the
        /// player id and the journey.
        public static string IntroId(SiteBootstrap bootstrap, string siteId)
        {
            string where;
            // Prefers the live session's address, then the configured authority's; if reading
            // these throws, the authority's own address is used, or local when there is none. The
            // same player on another server therefore sees each intro again.
            try { where = bootstrap.Session?.Client?.BaseUrl ?? bootstrap.AuthorityConfigForChecks().BaseUrl ?? "local"; }
            catch (Exception e)
            { where = bootstrap.authority?.BaseUrl ?? "local"; Debug.LogWarning("Arrival: no server address for the intro (" + e.Message + "); using " + where + "."); }
            string player;
            // If looking up the player id throws, the record goes under unknown, which every such
            // player on that server shares.
            try { player = bootstrap.authority?.PlayerId ?? Net.ServerSetting.PlayerIdFor(where); }
            catch (Exception e)
            { player = "unknown"; Debug.LogWarning("Arrival: no player id for " + where + " (" + e.Message + "); the intro is recorded for an unknown player."); }
            // The journey comes last, so an empty siteId yields the server-and-player prefix that
            // ForgetIntros matches on.
            return where + "|" + player + "|" + siteId;
        }

        /// Wanting the intro removes its record, so it plays again; not wanting it marks it seen.
        public static void SetIntroWanted(string id, bool wanted)
        {
            // Removing an id that has no record changes nothing, but the list is saved either way.
            if (wanted) { var r = IntroRecords(); r.Remove(id); Save(r); }
            else MarkIntroSeen(id);
        }

        /// Forgets every intro this player has seen on this server, so each journey's intro
        /// plays again; returns how many were forgotten.
        public static int ForgetIntros(SiteBootstrap bootstrap)
        {
            var prefix = IntroId(bootstrap, "");
            var records = IntroRecords();
            var forgotten = new System.Collections.Generic.List<string>();
            // Names are gathered first and removed afterwards, so the object is not changed while
            // its properties are being walked. The prefix ends in a bar, so player p1's prefix
            // does not match records of a player p10.
            foreach (var property in records.Properties()) if (property.Name.StartsWith(prefix, StringComparison.Ordinal)) forgotten.Add(property.Name);
            foreach (var name in forgotten) records.Remove(name);
            if (forgotten.Count > 0) Save(records);
            return forgotten.Count;
        }

        static void Save(JObject records)
        {
            // A failed write is only logged; the stored value stays as it was and play goes on.
            try { DevicePrefs.SetString(IntroKey, records.ToString(Newtonsoft.Json.Formatting.None)); DevicePrefs.Save(); }
            catch (Exception e) { Debug.LogWarning("Arrival: could not save the intro setting (" + e.Message + ")."); }
        }

        static JObject IntroRecords()
        {
            // A missing key reads as an empty object; unreadable text gives an empty list, which
            // the next save then replaces.
            try { return JObject.Parse(DevicePrefs.GetString(IntroKey, "{}")); }
            catch (Exception e) { Debug.LogWarning("Arrival: the saved intros (torlavex-arrival-intro-v1) are unreadable (" + e.Message + "); starting a new list."); return new JObject(); }
        }

        public static bool IntroSeen(string id)
        {
            // The indexer yields null for an absent name, so any stored value, whatever it holds,
            // counts as seen.
            return IntroRecords()[id] != null;
        }

        static void MarkIntroSeen(string id)
        {
            var records = IntroRecords();
            // Stores the UTC day as text; only the key's presence is ever checked.
            records[id] = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            Save(records);
        }

        ArrivalCamera(SiteBootstrap bootstrap, SiteArrival data, Vector3 target, float distance, float pitch)
        {
            this.bootstrap = bootstrap;
            approach = data.ApproachSeconds;
            drop = data.DropSeconds;
            rise = data.RiseSeconds;
            var roads = SiteRoad.Load(bootstrap.MapId);
            // The speed entering the drive: 1.2 times the drop's mean speed, capped by the
            // authored Cruise, with DropBackMeters below 1 taken as 1. For example, 30 m over a 4
            // s drop gives 1.2 × 7.5 = 9 m/s unless Cruise is lower.
            startSpeed = Mathf.Min(data.Cruise, 1.2f * Mathf.Max(data.DropBackMeters, 1f) / drop);
            drive = data.BuildDrive(roads, startSpeed);
            driveGround = new float[drive.Points.Count];
            var centreGround = new float[drive.Points.Count];
            for (var i = 0; i < centreGround.Length; i++) centreGround[i] = Ground(drive.Points[i]);
            for (var i = 0; i < centreGround.Length; i++)
            {
                float sum = 0f;
                var n = 0;
                // Twelve points on each side, cut short at the ends: point 0 averages points 0 to
                // 12, thirteen values.
                for (var k = Mathf.Max(0, i - 12); k <= Mathf.Min(centreGround.Length - 1, i + 12); k++)
                {
                    sum += centreGround[k]; n++;
                }
                driveGround[i] = sum / n;
            }
            var direction = drive.PointAt(1f) - drive.Points[0];
            forward = direction.normalized;
            // Chosen so the drop's entry speed and startSpeed average to its mean speed, which
            // makes the Hermite's speed change linearly between them. With 30 m over 4 s and
            // startSpeed 9, this gives 15 - 9 = 6 m/s; it is zero when startSpeed reaches twice
            // the mean.
            topSpeed = Mathf.Max(0f, 2f * data.DropBackMeters / drop - startSpeed);

            var view = bootstrap.CameraController;
            var cameraTransform = view.transform;
            (p0.x, p0.y) = SiteFrame.FromUnity(cameraTransform.position);
            ground0 = Ground(p0);
            // The approach starts where the camera is, at least as high as the drop starts.
            h0 = Mathf.Max(cameraTransform.position.y - ground0, data.DropFromMeters);
            heading0 = Heading(cameraTransform);
            pitch0 = Mathf.Asin(Mathf.Clamp(cameraTransform.forward.y, -1f, 1f)) * Mathf.Rad2Deg;
            p2 = drive.Points[0];
            p1 = p2 - forward * data.DropBackMeters;
            h1 = data.DropFromMeters;
            h2 = data.EyeMeters;
            heading2 = drive.HeadingAt(0f);
            heading1 = heading2;
            pitch1 = DropPitch;
            // The height's rate, in log space, where the approach hands over to the drop.
            logRate1 = 1.6f * (Mathf.Log(h2) - Mathf.Log(h1)) / drop;
            // The view on landing: the site's own end target if it names one, otherwise the given framing.
            endYaw = 0f;
            if (data.EndTarget is Vector2 end)
            {
                endTarget = SiteFrame.ToUnity(end.x, Ground(end), end.y);
                // The pitch is in radians, as the Sin below takes it.
                endPitch = 0.61086524f;
                // The distance is sized so the camera stands EndHeightMeters above the ground
                // under it, corrected over three passes.
                float sinP = Mathf.Sin(endPitch);
                endDistance = data.EndHeightMeters / sinP;
                // Each pass frames the camera, measures its height over the ground beneath it, and
                // adds the shortfall divided by sinP, the code treating height as growing by sinP
                // per metre of distance. Uneven ground is why one pass is not enough; the distance
                // stays at least 1 m.
                for (var pass = 0; pass < 3; pass++)
                {
                    view.Frame(endTarget, endDistance, endPitch, endYaw);
                    (float x, float y) = SiteFrame.FromUnity(cameraTransform.position);
                    var height = cameraTransform.position.y - bootstrap.GroundY(x, y);
                    endDistance = Mathf.Max(1f, endDistance + (data.EndHeightMeters - height) / sinP);
                }
                // A footprint wider than that framing shows: the distance opens to fit it.
                if (data.EndFitHalfWidthMeters > 0f)
                {
                    var camera = cameraTransform.GetComponent<Camera>();
                    // Without a Camera, or with zero values, the aspect falls back to 16:9 and the
                    // field of view to 42 degrees.
                    float aspect = camera != null && camera.aspect > 0f ? camera.aspect : 16f / 9f;
                    float fieldOfView = camera != null && camera.fieldOfView > 0f ? camera.fieldOfView : 42f;
                    var fit = FitDistance(data.EndFitHalfWidthMeters, aspect, fieldOfView);
                    // This only ever widens the framing; a small footprint keeps the height-based
                    // distance.
                    if (fit > endDistance)
                    {
                        endDistance = fit;
                        view.Frame(endTarget, endDistance, endPitch, endYaw);
                    }
                }
                // Under a cloud ceiling the rise ends below it (SiteLighting.ArrivalCeiling).
                if (bootstrap.Lighting?.ArrivalCeiling is float cloudCeiling)
                {
                    var underDeck = SiteCameraFraming.DistanceUnder(endTarget.y, endDistance, endPitch, cloudCeiling);
                    if (underDeck < endDistance) Debug.Log($"Arrival: under the cloud (ceiling {cloudCeiling:0} m): the rise ends at {underDeck:0} m, not {endDistance:0} m.");
                    // Takes DistanceUnder's result whatever it is; the log line reports only when
                    // it shortens the distance.
                    endDistance = underDeck;
                }
            }
            else
            {
                endTarget = target;
                endDistance = distance;
                endPitch = pitch;
            }
            // Frames the opening view so its ground point, height and rotation can be read back;
            // Place(0) below moves the camera back to the start.
            view.Frame(endTarget, endDistance, endPitch, endYaw);
            (p3.x, p3.y) = SiteFrame.FromUnity(cameraTransform.position);
            h3 = cameraTransform.position.y - Ground(p3);
            endRotation = cameraTransform.rotation;

            // The controller is off while the arrival holds the camera.
            view.enabled = false;
            var pathFile = LaunchArguments.Value("-arrivalPathOut");
            // The export samples the whole path before the first Place; if writing throws, For
            // catches it and the landing runs.
            if (pathFile != null) WritePath(pathFile, cameraTransform);
            Debug.Log($"Arrival: {Seconds:0.0} s (approach {approach:0.0}, drop {drop:0.0}, drive {drive.Seconds:0.0} over {drive.Length:0} m, rise {rise:0.0}); " + $"the drive starts at ({p2.x:0.0}, {p2.y:0.0}), turns at {drive.TurnAt:0} m and passes the gate at {drive.GateAt:0} m; " + $"the rise ends at ({p3.x:0.0}, {p3.y:0.0}), {h3:0} m above the ground.");
            // At time zero the approach yields p0 and h0 over ground0, so the camera starts where
            // it stood, lifted if it was below DropFromMeters.
            Place(0f);
        }

        float Ground(Vector2 p)
        {
            return bootstrap.GroundY(p.x, p.y);
        }

        /// The distance at which a footprint of the given half-width fills FitMargin of the
        /// view's horizontal half-extent. Zero when the field of view or aspect gives no
        /// extent, when the caller keeps its own distance.
        public static float FitDistance(float halfWidthMeters, float aspect, float fieldOfView)
        {
            var halfExtent = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * aspect * FitMargin;
            // Tan of half the vertical field times the aspect is the tan of half the horizontal
            // field. For example, 20 m, 16:9 and 42 degrees give 0.384 × 1.78 × 0.8 ≈ 0.546, so
            // about 36.6 m.
            return halfExtent > 0f ? halfWidthMeters / halfExtent : 0f;
        }

        void WritePath(string file, Transform view)
        {
            var cameraComponent = view.GetComponent<Camera>();
            float aspect = cameraComponent != null && cameraComponent.aspect > 0f ? cameraComponent.aspect : 16f / 9f;
            // Unity's camera field of view is vertical; the path reports the horizontal one.
            var hfov = 2f * Mathf.Atan(Mathf.Tan((cameraComponent != null ? cameraComponent.fieldOfView : 60f) * .5f * Mathf.Deg2Rad) * aspect) * Mathf.Rad2Deg;
            var sb = new StringBuilder("t,x,z,h,heading,pitch,hfov\n");
            for (float t = 0f; t <= Seconds; t += .1f)
            {
                (Vector2 p, float hh, float gg, float hd, float pt) = Pose(t);
                // In the rise Pose gives NaN angles, so heading and pitch come from RiseRotation's
                // forward vector instead.
                if (float.IsNaN(hd)) { var forward = RiseRotation(t) * Vector3.forward; hd = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg; pt = Mathf.Asin(Mathf.Clamp(forward.y, -1f, 1f)) * Mathf.Rad2Deg; }
                // Height is reported over the true ground at the point, not over the smoothed or
                // blended ground that Pose uses.
                var h = hh + gg - Ground(p);
                // Invariant formatting keeps a dot as the decimal point in any locale; headings
                // wrap into 0 to 360.
                sb.Append(FormattableString.Invariant($"{t:0.00},{p.x:0.00},{p.y:0.00},{h:0.00},{Mathf.Repeat(hd, 360f):0.00},{pt:0.00},{hfov:0.0}\n"));
            }

            File.WriteAllText(file, sb.ToString());
            Debug.Log("Arrival: wrote its camera path to " + file + " (-arrivalPathOut).");
        }

        /// The rise's orientation at a time within it: from the drive's last heading to the
        /// opening view's.
        Quaternion RiseRotation(float t)
        {
            var u = (t - approach - drop - drive.Seconds) / rise;
            // Euler x of 2 matches the drive's look, since Place builds Euler(-pitch, ...) and
            // DrivePitch is -2.
            return Quaternion.Slerp(Quaternion.Euler(2f, drive.HeadingAt(drive.Length), 0f), endRotation, Smoother(u));
        }

        static float Heading(Transform view)
        {
            // When the view points almost straight up or down, forward has no usable horizontal
            // part, so the up vector gives the heading; Atan2(x, z) measures from +z toward +x.
            var look = Mathf.Abs(view.forward.y) < .99f ? view.forward : view.up;
            return Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg;
        }

        /// Advances the arrival; false once it has ended in the opening view.
        public bool Step(float delta)
        {
            time += delta;
            if (time >= Seconds)
            {
                // The last partial step is not placed; Finish goes straight to the exact opening
                // view.
                Finish();
                return false;
            }
            Place(time);
            return true;
        }

        /// Ends the arrival in the opening view.
        public void Finish()
        {
            bootstrap.CameraController.Frame(endTarget, endDistance, endPitch, endYaw);
            Debug.Log("Arrival: ended in the opening view.");
        }

        // The look along the drive, a little below the horizon.
        const float DrivePitch = -2f;

        // The look at the start of the drop.
        const float DropPitch = -50f;

        // The share of the rise spent before it turns across to the opening view.
        const float RiseAcross = 0.3f;

        /// <summary>
        /// Seconds since the arrival started, advanced only by Step.
        /// </summary>
        float time;

        /// The pose at a time: the point on the ground plane, the height above the ground,
        /// the ground height, and the heading and pitch in degrees (NaN in the rise, where
        /// RiseRotation turns the camera).
        (Vector2 point, float height, float ground, float heading, float pitch) Pose(float t)
        {
            if (t < approach)
            {
                // The approach: from where the camera is back along the drive's line to the
                // drop's start, turning to the drive's heading and to the drop's pitch.
                var u = t / approach;
                // Starts at rest at p0 (zero tangent) and reaches p1 moving along forward at
                // topSpeed; tangents are per unit u, so speeds are multiplied by the segment's
                // seconds.
                var point = Hermite(p0, p1, Vector2.zero, forward * topSpeed * approach, u);
                // Log space makes the height change by equal ratios rather than equal metres.
                var height = Mathf.Exp(Hermite(Mathf.Log(h0), Mathf.Log(h1), 0f, logRate1 * approach, u));
                var e = Smoother(u);
                // The ground blends from the start's ground to the drive's first smoothed ground,
                // the heading turns the shorter way round and the pitch eases to DropPitch.
                return (point, height, Mathf.Lerp(ground0, driveGround[0], e), Mathf.LerpAngle(heading0, heading1, e), Mathf.Lerp(pitch0, pitch1, e));
            }
            t -= approach;
            if (t < drop)
            {
                // The drop: down to eye height at the drive's start, the pitch easing to the drive's.
                var u = t / drop;
                // Enters at topSpeed and leaves at startSpeed along forward, landing on the
                // drive's first point.
                var point = Hermite(p1, p2, forward * topSpeed * drop, forward * startSpeed * drop, u);
                // Ends with zero log rate, so the camera settles onto eye height rather than
                // arriving still descending.
                var height = Mathf.Exp(Hermite(Mathf.Log(h1), Mathf.Log(h2), logRate1 * drop, 0f, u));
                // The pitch holds at DropPitch until u is 0.12 and reaches DrivePitch at u 0.92,
                // where 1.25u - 0.15 runs from 0 to 1.
                var pitch = Mathf.Lerp(pitch1, DrivePitch, Smoother(Mathf.Clamp01(u * 1.25f - .15f)));
                return (point, height, driveGround[0], heading2, pitch);
            }
            t -= drop;
            if (t < drive.Seconds)
            {
                // The drive: at eye height along the drive, over the ground smoothed along it,
                // looking along it.
                var (at, _, _, heading) = drive.At(t);
                return (at, h2, drive.Sample(driveGround, heading), drive.HeadingAt(heading), DrivePitch);
            }
            t -= drive.Seconds;
            {
                // The rise: carried on a little past the drive's end, then across and up to
                // the opening view.
                var u = Mathf.Clamp01(t / rise);
                var (place, direction, groundHere, _) = drive.At(drive.Seconds);
                // Carries the drive's end along direction, scaled by groundHere, easing toward 0.8
                // of that with a 0.8 s time constant; after 0.8 s about 63 percent is covered.
                var head = place + direction * groundHere * 0.8f * (1 - Mathf.Exp(-t / 0.8f));
                // Holds that carried point for the first 30 percent of the rise, then moves across
                // to p3, arriving exactly at the rise's end, since (1 - 0.3) / 0.7 = 1.
                var point = Vector2.Lerp(head, p3, Smoother((u - RiseAcross) / 0.7f));
                // Reaches h3 at three quarters of the rise. In log space the midpoint is the
                // geometric mean: from 1.7 m to 100 m it is about 13 m, so the climb starts
                // slowly.
                var height = Mathf.Exp(Mathf.Lerp(Mathf.Log(h2), Mathf.Log(h3), Smoother(u / 0.75f)));
                // The ground blends from the last smoothed drive ground to the true ground under
                // p3 over the whole rise.
                var ground = Mathf.Lerp(driveGround[^1], Ground(p3), Smoother(u));
                return (point, height, ground, float.NaN, float.NaN);
            }
        }

        /// Places the camera at the pose, sets its near clipping plane by its height, and
        /// points the controller's target at the ground it looks at.
        void Place(float t)
        {
            var view = bootstrap.CameraController;
            var transform = view.transform;
            var (p, h, g, hd, pt) = Pose(t);
            var at = SiteFrame.ToUnity(p.x, g + h, p.y);
            // The pitch is negated because a positive Euler x tilts the view down.
            var rotation = float.IsNaN(hd) ? RiseRotation(t) : Quaternion.Euler(-pt, hd, 0f);
            transform.SetPositionAndRotation(at, rotation);
            // Five percent of the height, held between 0.07 m and 2 m: 1.7 m gives 0.085 m, and
            // 100 m gives the 2 m cap.
            var near = Mathf.Clamp(h * 0.05f, 0.07f, 2f);
            if (transform.TryGetComponent(out Camera camera))
            {
                camera.nearClipPlane = near;
            }

            var look = rotation * Vector3.forward;
            const float minLook = 3f * Mathf.Deg2Rad;
            // The look counts as at least 3 degrees down, so a level or upward look still finds a
            // ground point ahead.
            var sin = Mathf.Max(Mathf.Sin(minLook), -look.y);
            // The distance along the look down to the camera's own ground level, capped at 600 m;
            // at 1.7 m and 3 degrees it is about 32.5 m.
            var d = Mathf.Clamp(h / sin, 0f, 600f);
            var horizontal = new Vector2(look.x, -look.z).normalized;
            var aim = p + horizontal * d * Mathf.Sqrt(Mathf.Max(0f, 1f - sin * sin));
            // The target takes the real ground height at the aim point.
            view.Target = SiteFrame.ToUnity(aim.x, bootstrap.GroundY(aim.x, aim.y), aim.y);
        }

        /// Hands the view to the player: the camera's heading and pitch are kept, and the
        /// controller is framed on the ground it looks at.
        public void HandOver()
        {
            var view = bootstrap.CameraController;
            var transform = view.transform;
            (float x, float y) = SiteFrame.FromUnity(transform.position);
            var height = transform.position.y - bootstrap.GroundY(x, y);
            // The camera's heading and pitch, in radians, for the framing.
            var heading = -Heading(transform) * Mathf.Deg2Rad;
            // Positive when looking down.
            var pitch = -Mathf.Asin(Mathf.Clamp(transform.forward.y, -1f, 1f));
            Debug.Log($"Arrival: the player took the view in the {Part} at ({x:0.0}, {y:0.0}), {height:0.0} m up.");
            if (height < 4f)
            {
                // Close to the ground: frame the ground below at a short distance and ease the
                // eye from where it was.
                var eye = transform.position.y;
                // The eye height was read before this Frame moves the camera; the next call gets
                // the old eye height minus the new one, to ease out over EyeEaseSeconds.
                view.Frame(SiteFrame.ToUnity(x, bootstrap.GroundY(x, y), y), 3f, pitch, heading);
                view.EaseEyeFrom(eye - transform.position.y, EyeEaseSeconds);
                return;
            }

            // Higher up: frame the ground ahead along the look.
            var look = Mathf.Max(0.05f, -transform.forward.y);
            // At least 26 m. For example, 50 m up with forward.y at -0.5 gives 100 m, and a
            // near-level look counts as 0.05 down, giving twenty times the height.
            var distance = Mathf.Max(26f, height / look);
            (x, y) = SiteFrame.FromUnity(transform.position + transform.forward * distance);
            // The pitch is held between 0.28 and 1.32 radians for the controller's framing.
            view.Frame(SiteFrame.ToUnity(x, bootstrap.GroundY(x, y), y), distance, Mathf.Clamp(pitch, 0.28f, 1.32f), heading);
        }

        /// Cubic Hermite interpolation between a and b with the tangents ma and mb.
        static float Hermite(float a, float b, float ma, float mb, float u)
        {
            var u2 = u * u;
            var u3 = u2 * u;
            // At u 0 only a counts and at u 1 only b, while ma and mb set the slopes there, per
            // unit of u.
            return (2 * u3 - 3 * u2 + 1) * a + (u3 - 2 * u2 + u) * ma + (-2 * u3 + 3 * u2) * b + (u3 - u2) * mb;
        }

        static Vector2 Hermite(Vector2 a, Vector2 b, Vector2 ma, Vector2 mb, float u) =>
            new Vector2(Hermite(a.x, b.x, ma.x, mb.x, u), Hermite(a.y, b.y, ma.y, mb.y, u));

        static float Smoother(float u)
        {
            u = Mathf.Clamp01(u);
            // 6u⁵ - 15u⁴ + 10u³ starts and ends with zero slope and zero curvature and maps 0.5 to
            // 0.5; the clamp holds inputs outside 0 to 1 at the ends.
            return u * u * u * (u * (u * 6 - 15) + 10);
        }
    }
}
