/*
 * Holds the place and tutorial state that decide which catalog group plays. MusicPlayer calls See
 * every frame, Group and Pick to choose, Began when a track begins, Ended when one finishes or its
 * clip is missing, and StartWin on a tutorial win. An opening plays its tracks in order once per
 * arrival at step 1, and a win plays its first track. Any other group draws from a shuffled order
 * kept per group, skipping missing tracks, tracks that don't fit the site or unlock, and what just
 * played.
 */
namespace Torlavex.Live
{
    using System;
    using System.Collections.Generic;
    using Torlavex.Live;
    using Torlavex.World;

    /// <summary>
    /// Where this client's music stands: the site it is in, the tutorial whose
    /// route it walks, whether that tutorial is won, and the songs that
    /// began along it.
    /// </summary>
    public sealed class MusicRoute
    {
        readonly MusicCatalog catalog;
        readonly Random random;
        /// <summary>
        /// orders is handed to MusicCatalog.NextTrack, and lastPlayed holds each group's last
        /// returned index so the next draw follows it.
        /// </summary>
        readonly Dictionary<MusicCatalog.Group, List<int>> orders = new Dictionary<MusicCatalog.Group, List<int>>();
        readonly Dictionary<MusicCatalog.Group, int> lastPlayed = new Dictionary<MusicCatalog.Group, int>();

        string tutorial;
        bool won;
        bool atStart;                 // our own step-1 edge, the way the opening rule reads it
        int openingNext;              // how far into the opening we are
        MusicCatalog.Track lastBegun; // the song that began last
        MusicCatalog.TutorialMusic openingDone; // the opening that just played out, until the next song begins

        /// <summary>Tracks a clip load reported missing: never picked again.</summary>
        public readonly HashSet<MusicCatalog.Track> missing = new HashSet<MusicCatalog.Track>();

        /// <summary>The site the music was last in.</summary>
        public string Site { get; private set; }

        /// <summary>The tutorial whose opening is playing or still to play.</summary>
        public MusicCatalog.TutorialMusic Opening { get; private set; }

        /// <summary>The tutorial whose win music is playing or still to play.</summary>
        public MusicCatalog.TutorialMusic Win { get; private set; }

        /// <summary>The tutorial whose win song has played to its end, until it is no longer won
        /// or the music leaves its site.</summary>
        public string WinOver { get; private set; }

        public MusicRoute(MusicCatalog catalog, Random random = null)
        {
            this.catalog = catalog;
            // Tests can pass a seeded Random for repeatable shuffles.
            this.random = random ?? new Random();
        }

        /// <summary>The place the music is in, read once a frame.</summary>
        public struct Place
        {
            public bool globe;
            public string site;
            public string tutorial;              // tutorial id, or null off one
            public int step;                      // its step number, in its own order
            public bool won;                       // its win, met
        }

        /// <summary>
        /// Read the place the music should be in and step the route along it,
        /// at the start of a frame. Returns whether a tutorial's own opening
        /// just came in.
        /// </summary>
        public bool See(Place place)
        {
            // The globe counts as leaving any site.
            if (place.globe) { Leave(null); return false; }
            // With no site, as while traveling, nothing changes.
            if (place.site == null) return false;
            if (place.site != Site) Leave(place.site);
            if (place.tutorial == null) { atStart = false; return false; }
            if (place.tutorial != tutorial) atStart = false;
            tutorial = place.tutorial;
            won = place.won;
            // A tutorial that is no longer won drops its pending win and its over mark.
            if (Win != null && Win.id == tutorial && !won) Win = null;
            if (WinOver == tutorial && !won) WinOver = null;
            var opening = catalog.TutorialOf(tutorial);
            bool arrived = opening?.opening != null && place.step == 1 && !won;
            // An edge, not a level: step 1 held over many frames starts the opening only on the
            // first. Moving to step 2 and back to 1 starts it again.
            bool firstStep = arrived && !atStart;
            atStart = arrived;
            if (!firstStep) return false;   // only arriving at step 1 starts the opening
            Opening = opening;
            openingNext = 0;
            openingDone = null;
            Win = null;
            return true;
        }

        /// <summary>The globe or another site: the tutorial's opening and win music go with the old place.</summary>
        void Leave(string site)
        {
            // Clears everything tied to the old place, including a win in progress.
            Site = site;
            tutorial = null;
            won = atStart = false;
            Opening = openingDone = null;
            Win = null;
            WinOver = null;
        }

        /// <summary>A tutorial's own win picks its own song, over everything before it. Null if it has none.</summary>
        public MusicCatalog.TutorialMusic StartWin(string tutorialId)
        {
            var music = catalog.TutorialOf(tutorialId);
            if (music?.win == null) return null;
            Win = music;
            // A new win replaces the opening and any earlier win-over mark.
            WinOver = null;
            Opening = openingDone = null;
            return music;
        }

        /// <summary>The group the music is on now: the win's group while its song is
        /// not missing; the globe's own song while it is due; the opening while it has
        /// a song left or its last song is playing; else the hour's group.</summary>
        public MusicCatalog.Group Group(float hour, bool globeDue, MusicCatalog.Track playing = null)
        {
            // Win.win.tracks[0] is the only win song, as Pick and Ended also assume.
            if (Win != null && !missing.Contains(Win.win.tracks[0])) return Win.win;
            if (globeDue && catalog.globe != null) return catalog.globe;
            // The opening holds while a song is left, or while its last song plays, so that song
            // is not cut off by the hour's group.
            if (Opening != null && (Pick(Opening.opening) != null || LastSongIs(playing))) return Opening.opening;
            return catalog.GroupAt(hour);
        }

        /// <summary>Whether the track is the opening's song that began last and is not missing.</summary>
        bool LastSongIs(MusicCatalog.Track track) =>
            track != null && track == lastBegun && Opening != null && Opening.opening.tracks.Contains(track) && !missing.Contains(track);

        /// <summary>Whether a track just played: it began last, or belongs to the opening that just played out.</summary>
        bool JustPlayed(MusicCatalog.Track track) => track == lastBegun || (openingDone != null && openingDone.opening.tracks.Contains(track));

        /// <summary>The track fits the place the music is at now: it plays here and
        /// its own tutorial meets its own unlock.</summary>
        public bool Fits(MusicCatalog.Track track) =>
            track != null && track.PlaysAt(Site) && (track.unlockedBy == null || (track.unlockedBy == tutorial && won));

        /// <summary>The track a group should start next. The opening plays its songs
        /// in order, skipping missing ones; the win plays its one song. Any other group
        /// picks from its shuffled order among the tracks that fit here, avoiding what
        /// just played while something else fits.</summary>
        public MusicCatalog.Track Pick(MusicCatalog.Group group)
        {
            if (group == null || group.tracks.Count == 0) return null;
            if (Opening != null && group == Opening.opening)
            {
                // Resumes after the last opening song begun, skipping missing ones.
                for (int i = openingNext; i < group.tracks.Count; i++)
                    if (!missing.Contains(group.tracks[i])) return group.tracks[i];
                return null;
            }
            if (Win != null && group == Win.win) return missing.Contains(group.tracks[0]) ? null : group.tracks[0];

            // fitting counts usable tracks, and fresh counts those not just played. When fresh is
            // 0, a repeat is allowed.
            int fitting = 0, fresh = 0;
            foreach (var t in group.tracks)
                if (!missing.Contains(t) && Fits(t)) { fitting++; if (!JustPlayed(t)) fresh++; }
            if (fitting == 0) return null;                                       // nothing would play here
            if (!orders.TryGetValue(group, out var order)) orders[group] = order = new List<int>();
            int played = lastPlayed.TryGetValue(group, out var p) ? p : -1;
            // Draws up to twice the track count; for example, 4 tracks allow 8 draws, then null.
            for (int tries = 0; tries < group.tracks.Count * 2; tries++)
            {
                var i = MusicCatalog.NextTrack(group.tracks.Count, order, played, random);
                var track = group.tracks[i];
                // Rejected draws still advance, so the next draw follows them.
                played = i;
                if (missing.Contains(track) || !Fits(track)) continue;
                if (fresh > 0 && JustPlayed(track)) continue;                    // something else fits: not what just played
                lastPlayed[group] = i;
                return track;
            }
            return null;
        }

        /// <summary>The song the opening or the win would play next; null for any other group.</summary>
        public MusicCatalog.Track PeekInOrder(MusicCatalog.Group group) =>
            group != null && (group == Opening?.opening || group == Win?.win) ? Pick(group) : null;

        /// <summary>A song began: it moves the opening along, or ends an opening
        /// that has nothing left to play.</summary>
        public void Began(MusicCatalog.Track track, MusicCatalog.Group group)
        {
            lastBegun = track;
            // A new song ends the openingDone window that JustPlayed reads.
            openingDone = null;
            if (Opening == null) return;
            if (group != Opening.opening)
            {
                // A non-opening song starting while the opening has nothing left ends the opening.
                if (Pick(Opening.opening) == null) Opening = null;   // nothing left of the opening: it is gone
                return;
            }
            // Searching from openingNext keeps the position from moving back when a track appears
            // twice.
            int at = group.tracks.IndexOf(track, openingNext);
            if (at >= 0) openingNext = at + 1;
        }

        /// <summary>A song played through to its end: the win's song marks the win over,
        /// and an opening with nothing left to play is done.</summary>
        public void Ended()
        {
            // The win's song playing out marks the win over and frees the music for the hour's
            // group.
            if (Win != null && lastBegun == Win.win.tracks[0])
            {
                WinOver = Win.id;
                Win = null;
            }
            // An opening with songs left stays. A finished one is kept in openingDone, so its
            // songs count as just played for the next pick.
            if (Opening == null || Pick(Opening.opening) != null) return;
            openingDone = Opening;
            Opening = null;   // the site's own music returns after the opening's last song
        }
    }
}
