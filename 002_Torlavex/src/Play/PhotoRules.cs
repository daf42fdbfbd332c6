/*
 * Pure geometry and naming rules for photo mode. They cover how far and how fast the free camera
 * may move; how it is pushed clear of terrain triangles, solid faces, posts and rails; the
 * resolution of a saved picture; and the folder, file name and shown path it is saved under.
 * Callers pass in ground heights, existence checks and positions as values or delegates, so
 * nothing here reads the scene or the file system directly. PlainLoadingScreen, a cached developer
 * preference, shares the file.
 */
using System;
using UnityEngine;

namespace Torlavex.Play
{
    public static class PhotoRules
    {
        /// <summary>How far from the anchored eye pointing may carry it.  A
        /// picture is one person's body at one spot: flying a hundred metres
        /// away and turning round is neither what the player is looking at
        /// nor what their own planet is made of.</summary>
        public const float Reach = 25;

        /// <summary>
        /// Returns Reach whatever the height.
        /// </summary>
        public static float EyeReach(float height) { return Reach; }
        /// <summary>The soft stop's width, in metres: pointing endlessly
        /// toward the limit stops it on the same line, and one step back
        /// swings freely.</summary>
        public const float SoftMeters = 1.5f;
        /// <summary>Air the frame keeps off anything it is looking at.</summary>
        public const float Clearance = 0.1f;
        /// <summary>
        /// The same value as Clearance, under a second name.
        /// </summary>
        public const float ClearanceRadius = Clearance;
        /// <summary>Air the frame keeps off the clipping plane.</summary>
        public const float NearClip = 0.03f;

        /// <summary>How much of the horizon the free look turns.</summary>
        public const float MaxPitchDegrees = 85f;
        public const float LowestPitch = -1.4835298f;   // ±85°, exactly
        public const float HighestPitch = 1.4835298f;

        /// <summary>Shift-dragging flies this many times faster.</summary>
        public const float FastFactor = 3;
        /// <summary>However short the dolly reaches, it survives at least
        /// this much (the clamp keeps the target in front of the lens).</summary>
        public const float LeastAhead = 0.25f;

        /// <summary>The shortest side a saved picture has at least.</summary>
        public const int MinShortSide = 1080;
        public const int JpegQuality = 95;
        /// <summary>The folder pictures are saved into.</summary>
        public const string FolderName = "Torlavexation";

        /// <summary>Flying speed at a height above the ground: brisker higher
        /// up, always between 0.6 and 40.</summary>
        public static float MoveSpeed(float height)
        {
            // Height 0 gives 0.6 and height 10 gives 5.6. The 40 cap is reached at about 78.8
            // metres. Negative heights count as 0.
            return Mathf.Clamp(0.6f + 0.5f * Mathf.Max(0f, height), 0.6f, 40f);
        }

        /// <summary>Moving where the eye is: forward is toward where it
        /// faces, negative pulls it back.</summary>
        public static float Dolly(float amount, float ahead)
        {
            // The step scales with the distance ahead, floored at LeastAhead so a very near target
            // still moves. For example, amount 0.1 with ahead 10 gives -1, and with ahead 0.1
            // gives -0.025.
            return -amount * Mathf.Max(LeastAhead, ahead);
        }

        /// <summary>The same soft limit as <see cref="LimitSphere"/> on a
        /// plane.</summary>
        public static Vector2 Limit(Vector2 anchor, Vector2 from, Vector2 wanted, float reach)
        {
            // Follows LimitSphere step for step in two dimensions. The one difference is that an
            // eye exactly on the anchor with no motion gets a zero direction, so nothing is
            // pushed.
            var motion = wanted - from;
            var outward = from - anchor;
            float distance = outward.magnitude;
            if ((wanted - anchor).magnitude <= reach - SoftMeters) return wanted;
            if (distance > reach)
                return (wanted - anchor).magnitude <= distance
                    ? wanted : anchor + (wanted - anchor).normalized * distance;
            var away = distance > 0.0001f ? outward / distance : motion.normalized;
            var outBy = Vector2.Dot(motion, away);
            if (outBy > 0f)
            {
                float closeness = Mathf.Clamp01((reach - distance) / SoftMeters);
                motion -= away * outBy * (1f - closeness);
            }
            var allowed = from + motion;
            var beyond = allowed - anchor;
            return beyond.magnitude > reach ? anchor + beyond.normalized * reach : allowed;
        }

        /// <summary>
        /// Both the spacing of the floor samples and the height kept above the floor.
        /// </summary>
        const float H = 0.1f;

        /// <summary>The floor under a frame at x, z: the highest ground of five
        /// points a tenth of a metre apart, and a solid's top only where the
        /// frame is already above it, plus the same tenth.</summary>
        public static float Floor(Func<float, float, float> ground,
            Func<float, float, float> top, float x, float z, float from)
        {
            float floor = float.NegativeInfinity;
            void At(float px, float pz)
            {
                floor = Mathf.Max(floor, ground(px, pz));
                if (top == null) return;
                float solidTop = top(px, pz);
                // A solid's top counts only when the frame is already at or above the height it
                // would rest at there. For example, with from at 2.0, a top at 1.9 counts (2.0 <=
                // 2.01), but a top at 1.95 does not (2.05 > 2.01), so a frame beside a post is not
                // lifted onto it.
                if (solidTop + H <= from + 0.01f) floor = Mathf.Max(floor, solidTop);
            }
            At(x, z);
            At(x + H, z);
            At(x - H, z);
            At(x, z + H);
            At(x, z - H);
            // All five samples are taken so that a frame just beside a slope or a step does not
            // dip into it.
            return floor + H;
        }

        /// <summary>Seconds a glide back to the person lasts: proportional to
        /// how far, so a step glides briefly and a crossing of the map takes
        /// its time, and never so long the player waits for the next
        /// picture.</summary>
        public static float ExitGlideSeconds(float distance)
        {
            // Distance 0 gives 0.4, which is raised to 0.45. Distance 10 gives 0.6, and 22.5
            // metres or more gives the 0.85 ceiling.
            return Mathf.Clamp(0.4f + 0.02f * Mathf.Max(0f, distance), 0.45f, 0.85f);
        }

        /// <summary>Keeps the eye within reach of the anchor: free well inside,
        /// slowed over the last <see cref="SoftMeters"/>, never beyond; an eye
        /// already outside may only come closer.</summary>
        public static Vector3 LimitSphere(Vector3 anchor, Vector3 from, Vector3 wanted, float reach = Reach)
        {
            var motion = wanted - from;
            var outward = from - anchor;
            float distance = outward.magnitude;
            // With reach 25 and SoftMeters 1.5, any wanted point within 23.5 of the anchor is
            // taken as is.
            if ((wanted - anchor).magnitude <= reach - SoftMeters) return wanted;
            // An eye already outside the reach keeps any move that does not go farther out.
            // Otherwise it is held at its current distance along the wanted direction.
            if (distance > reach)
                return (wanted - anchor).magnitude <= distance
                    ? wanted : anchor + (wanted - anchor).normalized * distance;
            // This is the unit direction away from the anchor. At the anchor itself it falls back
            // to the motion's direction, or to up when there is no motion.
            var away = distance > 0.0001f ? outward / distance
                : motion.sqrMagnitude > 1e-10f ? motion.normalized : Vector3.up;
            var outBy = Vector3.Dot(motion, away);
            if (outBy > 0f)
            {
                // Only the outward part of the motion is scaled down. At distance 24, closeness is
                // (25 - 24) / 1.5 ≈ 0.67, so two thirds of it survive. At 25 none survives, while
                // sideways motion always passes.
                float closeness = Mathf.Clamp01((reach - distance) / SoftMeters);
                motion -= away * outBy * (1f - closeness);
            }
            var allowed = from + motion;
            var beyond = allowed - anchor;
            // The final clamp catches what the softening leaves over. For example, at distance 24
            // a 3-metre step straight out keeps 2 metres, landing at 26, so it is pulled back to
            // 25.
            return beyond.magnitude > reach ? anchor + beyond.normalized * reach : allowed;
        }

        /// <summary>The point of triangle abc nearest to p.</summary>
        public static Vector3 ClosestPointOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            var ab = b - a;
            var ac = c - a;
            var ap = p - a;
            float d1 = Vector3.Dot(ab, ap);
            float d2 = Vector3.Dot(ac, ap);
            // p lies in the corner region beyond vertex a.
            if (d1 <= 0 && d2 <= 0) return a;
            var bp = p - b;
            float d3 = Vector3.Dot(ab, bp);
            float d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            // p projects onto edge ab.
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            var cp = p - c;
            float d5 = Vector3.Dot(ab, cp);
            float d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            // p projects onto edge ac.
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            // p projects onto edge bc.
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
                return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            // Otherwise p is over the face, and va, vb and vc act as barycentric weights,
            // normalised here.
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        public static Vector3 PushFromTriangle(Vector3 eye, Vector3 a, Vector3 b, Vector3 c, float clearance = Clearance)
        {
            var raw = Vector3.Cross(b - a, c - a);
            float sq = raw.sqrMagnitude;
            // A degenerate, zero-area triangle pushes nothing.
            if (sq < 1e-12f) return eye;
            // The normal is turned upward, so ground faces push the eye up whatever their winding.
            if (raw.y < 0f) raw = -raw;
            var normal = raw / Mathf.Sqrt(sq);
            // This is the barycentric determinant in the xz plane. It is near zero for a vertical
            // triangle, which skips the lift below.
            float den = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
            if (Mathf.Abs(den) > 1e-9f)
            {
                float u = ((b.z - c.z) * (eye.x - c.x) + (c.x - b.x) * (eye.z - c.z)) / den;
                float v = ((c.z - a.z) * (eye.x - c.x) + (a.x - c.x) * (eye.z - c.z)) / den;
                float w = 1 - u - v;
                const float eps = 1e-5f;
                // When the eye lies over the triangle, within a small tolerance, and below its
                // surface, the eye is first raised onto the surface.
                if (u >= -eps && v >= -eps && w >= -eps)
                {
                    float surface = u * a.y + v * b.y + w * c.y;
                    if (eye.y < surface) eye.y = surface;
                }
            }
            var near = ClosestPointOnTriangle(eye, a, b, c);
            var away = eye - near;
            float along = away.sqrMagnitude;
            // Already at least clearance away, so the eye is left alone.
            if (along >= clearance * clearance) return eye;
            // The eye is on the face, on its underside, or below the nearest point, so it is set
            // clearance along the upward normal.
            if (along < 1e-10f || Vector3.Dot(away, normal) <= 0f || away.y < 0f)
                return near + normal * clearance;
            // Otherwise the eye keeps its direction from the nearest point, stretched to exactly
            // clearance. For example, 0.04 above a flat face becomes 0.1 above it.
            return near + away * (clearance / Mathf.Sqrt(along));
        }

        /// <summary>A solid (fence post) has a defined outside: the same
        /// closest point, pushed along the face's normal pointing away from
        /// the solid's interior.</summary>
        public static Vector3 PushFromSolidTriangle(Vector3 eye, Vector3 a, Vector3 b, Vector3 c,
            Vector3 interior, float clearance = Clearance)
        {
            var raw = Vector3.Cross(b - a, c - a);
            float sq = raw.sqrMagnitude;
            if (sq < 1e-12f) return eye;
            var center = (a + b + c) / 3f;
            // The normal is oriented away from the interior point, using the face centre. There is
            // no lift or downward check, because solid faces may be vertical.
            if (Vector3.Dot(raw, center - interior) < 0f) raw = -raw;
            var normal = raw / Mathf.Sqrt(sq);
            var near = ClosestPointOnTriangle(eye, a, b, c);
            var away = eye - near;
            float along = away.sqrMagnitude;
            if (along >= clearance * clearance) return eye;
            if (along < 1e-10f || Vector3.Dot(away, normal) <= 0f) return near + normal * clearance;
            return near + away * (clearance / Mathf.Sqrt(along));
        }

        public static Vector3 PushFromCylinder(Vector3 eye, float cx, float cz, float radius,
            float baseY, float topY, float clearance = Clearance)
        {
            // Outside the post's height span, widened by clearance at both ends, the eye is
            // unchanged.
            if (eye.y < baseY - clearance || eye.y > topY + clearance) return eye;
            float dx = eye.x - cx, dz = eye.z - cz;
            float need = radius + clearance, distSq = dx * dx + dz * dz;
            if (distSq >= need * need) return eye;
            // Above the top and over the disc, the eye is lifted clear of the top instead of being
            // pushed sideways.
            if (eye.y >= topY && distSq <= radius * radius) return new Vector3(eye.x, topY + clearance, eye.z);
            // On the axis itself no radial direction exists, so the eye is pushed along +x.
            if (distSq < 1e-10f) return new Vector3(cx + need, eye.y, cz);
            float scale = need / Mathf.Sqrt(distSq);
            // The eye is pushed out radially to radius plus clearance at the same height. With
            // radius 0.2 and clearance 0.1, an eye 0.15 from the axis is scaled by 2 to 0.3.
            return new Vector3(cx + dx * scale, eye.y, cz + dz * scale);
        }

        public static Vector3 PushFromSegment(Vector3 eye, Vector2 a, Vector2 b, float radius,
            float baseY, float topY, float clearance = Clearance)
        {
            if (eye.y < baseY - clearance || eye.y > topY + clearance) return eye;
            var p = new Vector2(eye.x, eye.z);
            var ab = b - a;
            float length = ab.sqrMagnitude;
            // t is the position of the nearest point along the rail, clamped to the segment. For a
            // zero-length rail it is 0, so the rail acts like a post at a.
            float t = length > 1e-10f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / length) : 0f;
            var near = a + ab * t;
            var away = p - near;
            float need = radius + clearance, distSq = away.sqrMagnitude;
            if (distSq >= need * need) return eye;
            if (eye.y >= topY && distSq <= radius * radius) return new Vector3(eye.x, topY + clearance, eye.z);
            if (distSq < 1e-10f)
            {
                // Exactly on the line, the push goes perpendicular to the rail, to the left of
                // a→b, or along +x when a and b coincide.
                var normal = length > 1e-10f ? new Vector2(-ab.y, ab.x).normalized : Vector2.right;
                var fallback = near + normal * need;
                return new Vector3(fallback.x, eye.y, fallback.y);
            }
            var push = near + away * (need / Mathf.Sqrt(distSq));
            return new Vector3(push.x, eye.y, push.y);
        }

        public static (int width, int height) PhotoSize(int screenWidth, int screenHeight)
        {
            // Zero or negative sizes are raised to 1 so the division below stays finite.
            screenWidth = Math.Max(1, screenWidth);
            screenHeight = Math.Max(1, screenHeight);
            // The image is scaled up until its short side reaches 1080 and is never scaled down.
            // For example, 1280×720 becomes 1920×1080, while 2560×1440 stays as it is.
            float scale = Math.Max(1f, 1080f / Math.Min(screenWidth, screenHeight));
            return (Mathf.RoundToInt(screenWidth * scale), Mathf.RoundToInt(screenHeight * scale));
        }

        /// <summary>The title both platforms show and file.  Local time, so
        /// a photo reads the way the rest of the game talks about a day.</summary>
        public static string FileName(DateTime local)
        {
            // The time fields are separated by dots, because some file systems reject colons in
            // names.
            return $"Torlavexation {local:yyyy-MM-dd} at {local:HH.mm.ss}.jpg";
        }

        /// <summary>The first name in a folder that is not already taken,
        /// numbering from 2.</summary>
        public static string FreePath(string folder, string name, Func<string, bool> exists)
        {
            string path = System.IO.Path.Combine(folder, name);
            string stem = System.IO.Path.GetFileNameWithoutExtension(name);
            string extension = System.IO.Path.GetExtension(name);
            // If "X.jpg" is taken, "X 2.jpg" is tried, then "X 3.jpg", until exists reports a free
            // path.
            for (int n = 2; exists(path); n++) path = System.IO.Path.Combine(folder, $"{stem} {n}{extension}");
            return path;
        }

        /// <summary>Where a picture goes, whatever the player chose.  An
        /// absent or forgotten folder falls back to the device's default and
        /// admits it rather than failing the save.  Returns the target folder
        /// and whether the fallback was used.</summary>
        public static (string folder, bool fellBack) Folder(string chosen, string fallback,
            Func<string, bool> placeExists, bool ownFolder = false)
        {
            // A chosen folder that exists is used directly when ownFolder is set; otherwise the
            // FolderName subfolder inside it is used.
            if (!string.IsNullOrEmpty(chosen) && placeExists(chosen))
                return (ownFolder ? chosen : System.IO.Path.Combine(chosen, FolderName), false);
            // fellBack is true only when a non-empty choice, different from the fallback, was
            // missing. An empty choice falls back silently.
            return (System.IO.Path.Combine(fallback, FolderName), !string.IsNullOrEmpty(chosen) && chosen != fallback);
        }

        /// <summary>True when the player chose their own folder rather than a
        /// preset, so pictures go straight into it.</summary>
        public static bool IsOwnFolder(string place)
        {
            // Null, empty and the two preset names are not the player's own folder.
            return place is not null && place != "" && place != "Downloads" && place != "Desktop";
        }

        static readonly char[] Separators = { '/', '\\' };

        /// <summary>What is shown after a save: the folder the picture went
        /// into, its parts joined by " › ".  <c>home</c> is the device's own
        /// path for the media root, which is left off the front.</summary>
        public static string SavedFolder(string where, string home)
        {
            // An empty or null path is returned unchanged.
            if (string.IsNullOrEmpty(where)) return where;
            if (!System.IO.Path.IsPathRooted(where))
                return string.Join(" › ", where.Split(Separators, StringSplitOptions.RemoveEmptyEntries));       // already phone-relative
            // For a rooted path, the folder that holds the file is shown, not the file itself.
            string folder = System.IO.Path.GetDirectoryName(where) ?? where;
            string root = home?.TrimEnd(Separators);
            // A separator must follow the root, and the folder must be longer than it, so a
            // sibling such as "/mediaX" is not trimmed against home "/media", and home itself is
            // not trimmed to nothing.
            if (!string.IsNullOrEmpty(root) && folder.Length > root.Length + 1
                && (folder[root.Length] == '/' || folder[root.Length] == '\\')
                && folder.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                return string.Join(" › ", folder.Substring(root.Length + 1)
                    .Split(Separators, StringSplitOptions.RemoveEmptyEntries));
            // A folder outside home is shown as its full path.
            return folder;
        }
    }

    /// <summary>Loading views can be plain when an invocation explicitly
    /// asks for the old debug presentation. Development Settings stores the
    /// explicit choice independently of its visual control state.</summary>
    public static class PlainLoadingScreen
    {
        const string PreferenceKey = "Torlavex.Dev.plainLoadingScreen";
        /// <summary>
        /// Null until first read. After that the cached value answers without touching DevicePrefs.
        /// </summary>
        static bool? preference;

        public static bool Forced
        {
            get
            {
                if (preference != null) return preference.Value;
                // A failed read counts as off and is cached, so it is not retried.
                try { preference = DevicePrefs.GetInt(PreferenceKey, 0) != 0; }
                catch (Exception) { preference = false; }
                return preference.Value;
            }
            set
            {
                // The cache is updated before saving, so the choice holds for this run even if
                // saving throws.
                preference = value;
                try { DevicePrefs.SetInt(PreferenceKey, value ? 1 : 0); DevicePrefs.Save(); }
                catch (Exception) { }
            }
        }
    }
}
