/*
 * Holds photo mode's shared state: whether the shutter is open, a clock recording how long the
 * game stood still, where pictures are saved, and whether the player may use the mode at all.
 * Enter and Exit are the only paths that change Active. Each one stamps Clock with Unity's
 * real-time clock, tells the installed Host to freeze or unfreeze, and raises Changed. PhotoShot
 * and PhotoSaveResult are plain carriers for a finished JPEG and for a save's outcome.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>A finished picture, ready to save: the JPEG and how it was
    /// taken.  Never wraps a failure — an error string says why, so the
    /// player sees one reason instead of a silence.</summary>
    public sealed class PhotoShot
    {
        public byte[] Jpeg;
        public int Width, Height;
        public DateTime TakenAt;
        public string Error;
    }

    /// <summary>How a saved picture ended.  Saved names its own place; the
    /// others never claim success.</summary>
    public sealed class PhotoSaveResult
    {
        public PhotoSaveOutcome Outcome;
        public string Where;
        public string Reason;
        public bool FellBack;
    }

    /// <summary>Where the game's clock stands and how long it has stood
    /// still.</summary>
    public sealed class PictureClock
    {
        /// <summary>
        /// NaN marks "not held", so no separate flag is needed.
        /// </summary>
        double heldAt = double.NaN;

        public bool Held => !double.IsNaN(heldAt);
        public double LastStaySeconds { get; private set; }

        public void Hold(double now)
        {
            // Holding again while already held keeps the first time, so repeated calls never
            // shorten the measured stay.
            if (!Held) heldAt = now;
        }

        public void Release(double now)
        {
            if (!Held) return;
            // Clamped at zero in case the release time is earlier than the hold time. The value is
            // kept until the next release.
            LastStaySeconds = Math.Max(0, now - heldAt);
            heldAt = double.NaN;
        }

        public double StaySeconds(double now)
        {
            // Returns 0 while the clock runs.
            return Held ? Math.Max(0, now - heldAt) : 0;
        }

        /// <summary>It blends briskly back only after a quick look.</summary>
        public bool QuickBlend => LastStaySeconds < QuickBlendSeconds;

        /// <summary>A look shorter than this blends back briskly; a longer
        /// one is let go slowly, so a viewing is not snapped off.</summary>
        public const float QuickBlendSeconds = 10;
    }

    /// <summary>Saving a picture, and what stops the game while it is taken.
    ///
    /// Photos (capability ‘photos-take’) are saved to the device.  While the
    /// shutter is open the game's presentation clock is frozen through the
    /// installed <see cref="Host"/>.</summary>
    public static class PhotoMode
    {
        /// <summary>The capability id, exactly as the server writes it.</summary>
        public const string SkillId = "photos-take";
        /// <summary>Preference key for where a picture is saved.</summary>
        public const string PlaceKey = "photo.place";

        /// <summary>One run's picture place.  When set, it is used instead of
        /// the saved preference.</summary>
        public static string RunPlace;
        public const string DevFlag = "-photoMode";

        /// <summary>Where the next picture goes: a folder preset, or a chosen
        /// folder's path.  Stored in DevicePrefs; an absent choice means
        /// Downloads.</summary>
        public static string Place
        {
            // RunPlace overrides only the read. A value assigned here is saved to DevicePrefs but
            // is not read back while RunPlace is non-null.
            get { return RunPlace ?? DevicePrefs.GetString(PlaceKey, "Downloads"); }
            set { DevicePrefs.SetString(PlaceKey, value); DevicePrefs.Save(); }
        }

        /// <summary>Reachable from the menu only after the skill was learned,
        /// or when <see cref="DevFlag"/> is on the command line.</summary>
        public static bool Learned =>
            LaunchArguments.Has(DevFlag) || Owns(ProgressionState.Current?.Owned);

        /// <summary>True when the owned capabilities include
        /// <see cref="SkillId"/>.</summary>
        public static bool Owns(IReadOnlyList<string> owned)
        {
            // A null list means nothing is owned. Ids are compared exactly, including case.
            if (owned == null) return false;
            foreach (var id in owned) if (id == SkillId) return true;
            return false;
        }

        /// <summary>True while the shutter is open.  The mode is never entered
        /// without a host to answer.</summary>
        public static bool Active { get; private set; }

        /// <summary>The consumers' one question: is the terrain's clock
        /// standing still?</summary>
        public static bool Frozen { get { return Active; } }

        /// <summary>Broadcast when the mode starts or ends, so both rails can
        /// put their panel back in step with the host's panel.</summary>
        public static event Action Changed;

        public static readonly PictureClock Clock = new PictureClock();

        public static bool Enter()
        {
            // Refuses when already active or when no host is installed, and returns false so the
            // caller knows nothing changed.
            if (Active || Host == null) return false;
            // Active is set before Freeze and Changed run, so their handlers already see the mode
            // as on.
            Active = true;
            Clock.Hold(Time.realtimeSinceStartup);
            Host.Freeze(true);
            Changed?.Invoke();
            return true;
        }

        public static void Exit()
        {
            // Host is null-checked because it may have been removed while the mode was active.
            if (!Active) return;
            Active = false;
            Clock.Release(Time.realtimeSinceStartup);
            Host?.Freeze(false);
            Changed?.Invoke();
        }

        public static void ResetForTest()
        {
            Active = false;
            // Release(0) clears any hold. Changed is not raised and the host is not unfrozen.
            Clock.Release(0);
            Host = null;
        }

        /// <summary>The app's view onto this concept, installed by whichever
        /// assembly owns the game's camera.  Null where there is no game to
        /// photograph, so <see cref="Enter"/> refuses.</summary>
        public static IPhotoHost Host;
    }
}
