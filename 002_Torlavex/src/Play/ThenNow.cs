/*
 * Takes the "then and now" photos for a site when the -thenNow launch mode is on. On arrival it
 * either shoots and saves a first photo with its pose metadata, or, once that metadata exists,
 * reshoots from the saved pose. A reshoot parks the then and now textures in one pending Pair
 * until TakePending collects them for the site. ForWin prepares a shoot from the first photo's
 * pose, and SaveWin stores its result after it has run. Each run records its outcome in LastResult
 * and LastSeconds, and file failures become text rather than exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using UnityEngine;

namespace Torlavex.Play
{

    /// <summary>
    /// "Then and now": the first arrival at a site takes a photo from the site's
    /// photo spot and saves it as first.jpg; a later arrival takes a photo from
    /// the same pose and holds the pair for the view after the landing; a win
    /// takes a photo saved under the tutorial's name.
    /// </summary>
    public static class ThenNow
    {

        /// <summary>
        /// On when the launch argument "-thenNow" is "on".
        /// </summary>
        public static bool Enabled = LaunchArguments.Value("-thenNow") == "on";

        /// <summary>
        /// A site's "photo" spot, or null with one error line, once per site.
        /// </summary>
        public static SiteSpots.Spot PhotoSpot (string siteId)
        {
            SiteSpots.Spot spot = SiteSpots.Load(siteId)?.First("photo");
            if (spot == null && reported.Add(siteId ?? ""))
            {
                string line = "Then and now: " + siteId + " has no photo spot " +
                    "(StreamingAssets/Torlavex/Spots/" + siteId + ".json, kind \"photo\"), " +
                    "so no photo is taken there.";
                // Development builds report a missing spot as an error; other builds only log it.
                if (UnityEngine.Debug.isDebugBuild)
                {
                    UnityEngine.Debug.LogError(line);
                }
                else
                {
                    UnityEngine.Debug.Log(line);
                }
            }
            return spot;
        }
        /// <summary>
        /// Gains one id for each site that lacked a spot and is never cleared, so each such site is
        /// reported once per run.
        /// </summary>
        private static readonly HashSet<string> reported = new HashSet<string>();

        /// <summary>
        /// A pair of photos for the view: the first photo and the one taken now.
        /// </summary>
        public sealed class Pair
        {
            public string SiteId;
            public Texture2D Then;
            public Texture2D Now;

            /// <summary>
            /// Both fields are nulled after destroying, so a second call does nothing.
            /// </summary>
            public void Destroy ()
            {
                if (Then != null) UnityEngine.Object.Destroy(Then);
                if (Now != null) UnityEngine.Object.Destroy(Now);
                Then = Now = null;
            }
        }
        /// <summary>
        /// At most one pair waits at a time. A new arrival destroys it, and TakePending hands it
        /// out only once.
        /// </summary>
        private static Pair pending;

        /// <summary>
        /// Hands over the pending pair when it belongs to the site; a pair of
        /// another site is destroyed. The pending pair is cleared either way.
        /// </summary>
        public static Pair TakePending (string siteId)
        {
            if (pending == null)
            {
                return null;
            }
            Pair pair = pending;
            // Cleared before the site check, so a pair from another site has its textures freed
            // here.
            pending = null;
            if (pair.SiteId == siteId)
            {
                return pair;
            }
            pair.Destroy();
            return null;
        }

        /// <summary>
        /// What the last run did and how long its photo took.
        /// </summary>
        public static string LastResult { get; private set; }
        /// <summary>
        /// Both are static and overwritten by every run, so they describe only the most recent
        /// arrival or win.
        /// </summary>
        public static float LastSeconds { get; private set; }

        /// <summary>
        /// An arrival's coroutine: with no first photo, the site's spot shoots one;
        /// with one, a photo now is taken and held for the view.
        /// </summary>
        public static IEnumerator AtArrival (ISiteHost bootstrap)
        {
            if (!Enabled || bootstrap == null || bootstrap.CameraController == null)
            {
                // A null enumerator means there is nothing to run, so the caller must check for it
                // before starting it.
                return null;
            }
            string siteId = bootstrap.siteId;
            if (!ThenNowPhotos.ValidName(siteId))
            {
                return null;
            }
            SiteSpots.Spot spot = PhotoSpot(siteId);
            if (spot == null)
            {
                LastResult = "no spot";
                return null;
            }
            // A pair still pending from an earlier arrival is superseded.
            pending?.Destroy();
            pending = null;
            // Saved metadata, not first.jpg itself, decides the branch; a first.jpg that is
            // missing or unreadable while metadata exists is handled in Later.
            ThenNowPhotos.Meta meta = ThenNowPhotos.ReadMeta(siteId);
            return meta != null
                ? Later(bootstrap, siteId, meta)
                : First(bootstrap, siteId, spot);
        }

        /// <summary>
        /// First arrival: shoot at the spot and save first.jpg with its metadata.
        /// </summary>
        private static IEnumerator First (
            ISiteHost bootstrap, string siteId, SiteSpots.Spot spot)
        {
            ISiteCamera camera = bootstrap.CameraController;
            (Vector3 position, Quaternion rotation) = SiteSpots.Pose(spot, camera.StandY ?? camera.GroundY);
            using (ThenNowShoot shoot = new ThenNowShoot(bootstrap, position, rotation, spot.fov))
            {
                IEnumerator run = shoot.Run();
                // Stepping the shoot by hand gives each of its steps one frame, whatever it yields
                // itself, and keeps it inside the using block that disposes it.
                while (run.MoveNext())
                {
                    yield return null;
                }
                LastSeconds = shoot.Seconds;
                if (shoot.Jpeg == null)
                {
                    LastResult = "no first photo: " + shoot.Error;
                    yield break;
                }
                // One round-trip UTC timestamp serves as both the time taken and the last arrival.
                string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                ThenNowPhotos.Meta meta = new ThenNowPhotos.Meta
                {
                    spotId = spot.id,
                    x = spot.position.x,
                    z = spot.position.z,
                    yaw = spot.yaw,
                    pitch = spot.pitch,
                    fov = spot.fov,
                    eyeHeight = spot.eyeHeight,
                    hour = 12f,
                    weather = bootstrap.Lighting.Weather?.name,
                    takenAt = now,
                    lastArrival = now
                };
                // Storing the computed pose lets a later arrival reuse it exactly, without
                // recomputing it from the spot and the camera heights.
                meta.SetPose(position, rotation);
                string failure = Save(siteId, "first.jpg", shoot.Jpeg, meta);
                LastResult = failure == null
                    ? "first photo saved (" + shoot.Jpeg.Length.ToString("N0") + " bytes)"
                    : "no first photo: " + failure;
                UnityEngine.Debug.Log("Then and now: " + siteId + ": " + LastResult + ", from the spot " +
                    spot.id + " in " + shoot.Seconds.ToString("0.00") + " s.");
            }
        }

        /// <summary>
        /// A later arrival: read the first photo, take one now from its pose and
        /// hold the pair for the view.
        /// </summary>
        private static IEnumerator Later (
            ISiteHost bootstrap, string siteId, ThenNowPhotos.Meta meta)
        {
            Texture2D then = Load(siteId, "first.jpg");
            if (then == null)
            {
                LastResult = "the first photo cannot be read";
                yield break;
            }
            using (ThenNowShoot shoot = new ThenNowShoot(bootstrap, meta.Position, meta.Rotation, meta.fov))
            {
                IEnumerator run = shoot.Run();
                while (run.MoveNext())
                {
                    yield return null;
                }
                LastSeconds = shoot.Seconds;
                if (shoot.Picture == null)
                {
                    // The then texture belongs to this coroutine until the pair takes it, so this
                    // failure path destroys it.
                    UnityEngine.Object.Destroy(then);
                    LastResult = "no photo now: " + shoot.Error;
                    yield break;
                }
                // The arrival is noted only when a photo now exists.
                ThenNowPhotos.NoteArrival(siteId, DateTime.UtcNow);
                // From here the pair holds both textures, and Pair.Destroy releases them.
                pending = new Pair { SiteId = siteId, Then = then, Now = shoot.TakePicture() };
                LastResult = "photo now taken for the view";
                UnityEngine.Debug.Log("Then and now: " + siteId + ": a photo now from the first photo's pose in " +
                    shoot.Seconds.ToString("0.00") + " s; the view opens after the landing.");
            }
        }

        /// <summary>
        /// At a win: the first photo and a shoot from its pose, or null when the
        /// mode is off, the site has no photo spot or no readable first photo.
        /// </summary>
        public static (Texture2D then, ThenNowShoot now)? ForWin (ISiteHost bootstrap)
        {
            if (!Enabled || bootstrap == null || bootstrap.CameraController == null
                || !ThenNowPhotos.ValidName(bootstrap.siteId))
            {
                return null;
            }
            if (PhotoSpot(bootstrap.siteId) == null)
            {
                return null;
            }
            ThenNowPhotos.Meta meta = ThenNowPhotos.ReadMeta(bootstrap.siteId);
            // Only this failure writes LastResult; the earlier early returns leave it unchanged.
            if (meta == null)
            {
                LastResult = "no first photo at the win";
                return null;
            }
            Texture2D then = Load(bootstrap.siteId, "first.jpg");
            if (then == null)
            {
                return null;
            }
            // The shoot is built but not run; the caller runs it and disposes of it, and owns the
            // returned then texture.
            return (then, new ThenNowShoot(
                bootstrap, meta.Position, meta.Rotation, meta.fov));
        }

        /// <summary>
        /// Save the win's photo under the tutorial's name.
        /// </summary>
        public static void SaveWin (string siteId, string tutorialId, ThenNowShoot shoot)
        {
            LastSeconds = shoot.Seconds;
            if (shoot.Jpeg == null || !ThenNowPhotos.ValidName(tutorialId))
            {
                // The shoot's error is preferred, and "no tutorial id" appears only when the shoot
                // reports no error.
                LastResult = "no win photo: " + (shoot.Error ?? "no tutorial id");
                return;
            }
            // Win photos are saved without metadata.
            string failure = Save(siteId, ThenNowPhotos.WinName(tutorialId), shoot.Jpeg, null);
            LastResult = failure == null
                ? "win photo saved (" + shoot.Jpeg.Length.ToString("N0") + " bytes)"
                : "no win photo: " + failure;
            UnityEngine.Debug.Log("Then and now: " + siteId + ": " + LastResult + ".");
        }

        private static string Save (string siteId, string name, byte[] jpeg, ThenNowPhotos.Meta meta)
        {
            try
            {
                // ThenNowPhotos.Save's own result passes through unchanged, which callers read as
                // null on success.
                return ThenNowPhotos.Save(siteId, name, jpeg, meta);
            }
            catch (Exception e)
            {
                // An exception becomes a failure message, so the coroutine goes on to log it
                // instead of ending.
                return "the device refused the file (" + e.Message + ")";
            }
        }

        /// <summary>
        /// A photo off the device as a texture, or null when the file is missing
        /// or not a picture; a file that is not a picture is forgotten, so the
        /// next arrival takes a new first photo.
        /// </summary>
        private static Texture2D Load (string siteId, string name)
        {
            byte[] bytes = ThenNowPhotos.Read(siteId, name);
            if (bytes == null)
            {
                return null;
            }
            // LoadImage replaces the 2 by 2 size with the picture's own size; the texture has no
            // mipmaps and is sRGB rather than linear.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false)
            {
                name = "Then and now: then"
            };
            texture.wrapMode = TextureWrapMode.Clamp;
            // Passing true marks the texture non-readable once it is uploaded, which frees its
            // CPU-side copy.
            if (ImageConversion.LoadImage(texture, bytes, true))
            {
                return texture;
            }
            UnityEngine.Object.Destroy(texture);
            UnityEngine.Debug.LogWarning("Then and now: " + siteId + "/" + name +
                " is not a picture; the next arrival takes a new first photo.");
            ThenNowPhotos.Forget(siteId);
            return null;
        }
    }
}
