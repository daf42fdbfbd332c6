/*
 * Keeps one music component alive for the whole session. Each frame it reads the site host, the
 * travel director, the tutorial and the switches, asks MusicRoute which group should play, and
 * drives two AudioSource decks. The decks load clips asynchronously from Resources and move their
 * volumes toward fade targets. Launch creates the player and loads the catalog, Bind attaches the
 * host and controller later, and Update does the rest. A track change goes through StartTrack,
 * which begins on the front deck or flips the front index so the old deck fades out while the new
 * one fades in; a pending switch waits until the back deck is silent. Missing clips go into the
 * route's missing set so they are never picked again, and each is reported once through
 * FailureNotice.
 */
namespace Torlavex.Live
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Torlavex.Play;
    using Torlavex.UI;
    using Torlavex.World;
    using UnityEngine;

    /// <summary>
    /// Background music. One per client, alive for the whole session: it spans the
    /// site loads of a travel, which would tear a per-site music player down mid-fade.
    /// It answers to the music switch (<see cref="MusicSetting"/>) and to the sound switch,
    /// and plays on two decks so tracks can cross-fade.
    /// </summary>
    public sealed class MusicPlayer : MonoBehaviour
    {
        /// <summary>The catalog's resource path.</summary>
        public const string CatalogResource = "Music/music";
        /// <summary>
        /// Prefixed to a track's clip name, both for Resources.LoadAsync and for the path given in
        /// a missing-clip report.
        /// </summary>
        const string ClipFolder = "Music/";

        /// <summary>
        /// Keys for FailureNotice; a successful Load clears both.
        /// </summary>
        public const string CatalogFailureKey = "music-catalog";
        public const string ClipFailureKey = "music-clip";
        /// <summary>
        /// Caps how many missing clip names the notice lists; the rest are summed up as "(+n
        /// more)".
        /// </summary>
        const int MaxListedMissingClips = 3;
        /// <summary>
        /// Seconds for fades when the sound switch is off or the choice is held. StartChosen also
        /// uses it to clear the back deck quickly.
        /// </summary>
        const float SoundOffFade = 0.25f;

        /// <summary>
        /// Runs at every subsystem registration, so a test loader set in an earlier run does not
        /// carry over into the next one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetOnLoad() => CatalogTextLoaderForTest = null;

        /// <summary>Tests: stand in for the catalog text that would come from the build.</summary>
        internal static Func<string> CatalogTextLoaderForTest;

        /// <summary>
        /// Set by Launch and cleared by OnDestroy only when it still points at the destroyed
        /// component.
        /// </summary>
        static MusicPlayer instance;
        MusicCatalog catalog;
        MusicChoice choice;
        ISiteHost host;
        SiteController controller;
        /// <summary>
        /// Starts at noon and keeps its last value whenever no live lighting is bound.
        /// </summary>
        float hour = 12f;
        bool on;
        bool soundOn;
        /// <summary>
        /// decks[front] is the lead deck and decks[1 - front] is the back one; a cross-fade flips
        /// front so the old lead becomes the back deck.
        /// </summary>
        readonly Deck[] decks = new Deck[2];
        int front;
        /// <summary>
        /// Names already reported, so each missing clip is reported once; Load empties it.
        /// </summary>
        readonly List<string> missingClips = new List<string>();

        // Where the currently chosen music should be coming from, which is
        // decided here, from what everyone else already said: the site and
        // tutorial (MusicRoute), the game's own hour (the host's lighting), and
        // the switches and travel this reads off the client's own objects.
        MusicCatalog.Group group;
        /// <summary>
        /// Set while the choice is held and a track is heard. It stops the group from being
        /// recomputed, so the same track resumes on the first playing frame, which then clears it.
        /// </summary>
        bool keepPlace;
        /// <summary>
        /// The globe's own song should play next. It is set at launch when the catalog has a globe
        /// group, set again whenever a track ends on the globe, and cleared on landing.
        /// </summary>
        bool globeDue;
        bool onGlobe;
        /// <summary>
        /// Together with wasLanded it yields the one-frame justLanded edge.
        /// </summary>
        bool landed;
        bool wasLanded;
        /// <summary>
        /// True while the site's tutorial has catalogued music but its world is not dealt yet; no
        /// new track is started meanwhile.
        /// </summary>
        bool waiting;
        MusicRoute route;

        /// <summary>Whether a thing is alive, honouring Unity's destroyed objects.</summary>
        static bool Alive(object thing)
        {
            // Unity objects overload ==, so a destroyed object compares equal to null only when
            // compared as UnityEngine.Object. Interface-typed references such as ISiteHost would
            // skip that check.
            if (thing is UnityEngine.Object unity) return unity != null;
            return thing != null;
        }

        /// <summary>Raised whenever <see cref="On"/> changes: what the settings window's own switch
        /// follows (<see cref="MusicSetting.Link"/>).</summary>
        public static event Action Changed;

        /// <summary>The one running player, or null.</summary>
        public static MusicPlayer Current => instance;

        /// <summary>The build has a catalog with tracks in it.</summary>
        public static bool Available => instance != null && instance.catalog != null && instance.catalog.TrackCount > 0;

        /// <summary>The clip first heard this session, or null before any.</summary>
        public string FirstClip { get; private set; }

        /// <summary>Raised once, when the first clip is heard.</summary>
        public event Action<string> FirstHeard;

        /// <summary>Frames after the first song where the music should play but nothing was heard.</summary>
        public int UnheardFrames { get; private set; }

        /// <summary>Seconds after launch the first clip was heard, -1 before any.</summary>
        public float FirstHeardAt { get; private set; } = -1f;

        /// <summary>Seconds after launch a site was first bound, -1 before any.</summary>
        public float SiteBoundAt { get; private set; } = -1f;

        /// <summary>Whether the first song is still on its way: the music should play and some track can.</summary>
        public bool FirstSongLoading =>
            catalog != null && FirstHeardAt < 0f && on && soundOn && !choice.Held && route.missing.Count < catalog.TrackCount;

        /// <summary>
        /// Start the session's music: called once, at launch, whether or not a
        /// site is bound yet. The switch's first value comes from
        /// <see cref="MusicSetting.StartsOn"/>.
        /// </summary>
        public static MusicPlayer Launch(bool onAtFirst)
        {
            // A second call returns the running player and ignores onAtFirst.
            if (instance != null) return instance;
            var go = new GameObject("Music");
            // Keeps the player through scene loads.
            UnityEngine.Object.DontDestroyOnLoad(go);
            instance = go.AddComponent<MusicPlayer>();
            // Load runs before the switches are read. If the catalog fails, the component is
            // disabled, Update never runs, and choice and route stay null.
            instance.Load();
            instance.on = MusicSetting.StartsOn(onAtFirst);
            instance.soundOn = SoundSetting.StartsOn;
            // Passes the starting sound switch on to Tones.
            Tones.SoundOn = instance.soundOn;
            // True only when the catalog has a globe group, which makes the globe song the first
            // one.
            instance.globeDue = instance.catalog?.globe != null;

            Debug.Log($"Music: made at launch ({Time.realtimeSinceStartup:0.0} s), music " +
                (instance.on ? "on" : "off") +
                $", sound {(instance.soundOn ? "on" : "off")}" +
                $"{(instance.globeDue ? ", the globe song first" : "")}");
            return instance;
        }

        /// <summary>Bind (or rebind) the site host and its controller, after a launch whose own moment could not have them.</summary>
        public static MusicPlayer Bind(ISiteHost host, SiteController controller, bool onAtFirst)
        {
            // Makes sure a player exists first; onAtFirst only matters when none did.
            Launch(onAtFirst);
            instance.host = host;
            instance.controller = controller;
            // Recorded only for the first non-null host, so later rebinds leave the first-heard
            // log's reference point alone.
            if (instance.SiteBoundAt < 0f && host != null) instance.SiteBoundAt = Time.realtimeSinceStartup;
            return instance;
        }

        /// <summary>Whether your music is on (<see cref="MusicSetting"/>): off, it fades to silence.</summary>
        public bool On
        {
            get => on;
            set
            {
                // Returning early means Remember and Changed fire only on a real change.
                if (on == value) return;
                on = value;
                MusicSetting.Remember(value);
                Changed?.Invoke();
            }
        }

        /// <summary>Everything the build has, for the settings window's credits.</summary>
        public MusicCatalog Catalog => catalog;

        /// <summary>The group the hour (or the tutorial) put the music on.</summary>
        public string GroupId => group?.id;

        /// <summary>What is audibly playing right now: its clip file name while
        /// a track is heard, null while silence stands. The audio source alone
        /// cannot tell, since it keeps its current track after a fade-out
        /// settled at silence.</summary>
        public string Playing
        {
            get
            {
                var deck = decks[front];
                // The fade check covers a deck paused or settled at silence whose source still
                // holds its clip.
                if (deck == null || !deck.started || deck.paused || !deck.source.isPlaying || deck.fade <= 0f) return null;
                return deck.track?.clip;
            }
        }

        /// <summary>What the settings window's music entry chose: the hour or a track.</summary>
        public MusicChoice Choice => choice;

        /// <summary>The chosen track, else the front deck's track. Null only before any.</summary>
        public MusicCatalog.Track Track => (choice?.Chosen) ?? decks[front]?.track;

        /// <summary>Seconds into that track. 0 before any.</summary>
        public float Elapsed =>
            (choice?.Chosen == null && decks[front] is { started: true, source: var source } && source.clip != null) ? source.time : 0f;

        /// <summary>Seconds that track runs. 0 before any.</summary>
        public float Length =>
            (choice?.Chosen == null && decks[front] is { started: true, source: var source } && source.clip != null) ? source.clip.length : 0f;

        /// <summary>The group that would play after the current song: the choice's next
        /// group while not following the hour, else the route's group for the hour.</summary>
        public MusicCatalog.Group NextGroup => choice == null ? null
            : !choice.Follow ? choice.NextGroup(Track, hour, false)
            : route.Group(hour, onGlobe || globeDue, null);

        /// <summary>The song the next group's own order would play next, while following
        /// the hour. Null otherwise.</summary>
        public MusicCatalog.Track NextInOrder => choice is { Follow: true }
            ? route.PeekInOrder(NextGroup) : null;

        /// <summary>Whether the globe's own song is still to come.</summary>
        public bool GlobeSongDue => globeDue;

        /// <summary>Whether a track would play at the place the music is in now.</summary>
        public bool FitsHere(MusicCatalog.Track track) => route != null && route.Fits(track);

        /// <summary>Tests: the route's own place, in the site's name.</summary>
        public string SiteForTest => route?.Site;

        /// <summary>
        /// Win state: winFading while both decks fade out before the win song, winReady once that
        /// song's clip loaded or proved missing, winFor the tutorial it is for, and winAt the
        /// unscaled start time.
        /// </summary>
        bool winFading;
        bool winReady;
        string winFor;
        float winAt;
        float winFadeOut;
        /// <summary>
        /// Extra seconds WinMusicReady waits beyond the win's fade-out before giving up on the
        /// song.
        /// </summary>
        const float WinWaitMore = 4f;

        /// <summary>Tests: whether the music is fading out for a tutorial's win.</summary>
        public bool WinFadingForTest => winFading;

        /// <summary>
        /// A tutorial was won: start its win music, fading out what is heard first.
        /// Returns whether the win's song is ready, or the wait for it has run out.
        /// </summary>
        public bool WinMusicReady(string tutorialId)
        {
            // With no catalog or route there is nothing to wait for.
            if (catalog == null || route == null) return true;
            // The win restarts only for a new tutorial, or when the route holds no pending win and
            // this tutorial's win is not marked over, as after a Leave. Repeated calls for the
            // same pending win just poll.
            if (winFor != tutorialId || (route.Win == null && route.WinOver != tutorialId))
            {
                var music = route.StartWin(tutorialId);
                if (music == null) return true;
                winFor = tutorialId;
                winAt = Time.unscaledTime;
                winFadeOut = music.winFadeOut;
                winReady = false;
                // A fade-out is needed only when music plays and something is heard. Otherwise
                // Update's normal group change starts the win song.
                winFading = lastPlays && (IsHeard(decks[0]) || IsHeard(decks[1]));
                foreach (var deck in decks)
                {
                    // A deck still loading is cancelled so its clip cannot start in the middle of
                    // the fade.
                    if (deck.track != null && !deck.started) Cancel(deck);
                    else if (winFading && deck.fade > 0f) FadeTo(deck, 0f, winFadeOut);
                }
                // Drops a pending cross-fade so it cannot pre-empt the win.
                switchFade = -1f;
                Debug.Log(winFading
                    ? $"Music: the {tutorialId} tutorial's win fades out {decks[front].track?.clip} over {winFadeOut:0.#} s"
                    : $"Music: the {tutorialId} tutorial's win: nothing heard, so its song comes next");
            }
            // Also true when music is not playing, since nothing will be heard, or once the wait
            // runs out. For example, winFadeOut 2 gives up after 6 s.
            return winReady || !lastPlays || Time.unscaledTime - winAt > winFadeOut + WinWaitMore;
        }

        /// <summary>Tests: move the playing clip close to its end (seconds, what is left of it).</summary>
        public bool SeekNearEndForTest(float secondsLeft)
        {
            var deck = decks[front];
            if (deck == null || !deck.started || deck.source.clip == null) return false;
            deck.source.time = Mathf.Max(0f, deck.source.clip.length - secondsLeft);
            return true;
        }

        // A test's own view of the players: the load, decks and tend below them
        // are this class's own internals, the way route and choice already are.
        public AudioSource LeadSource => decks[front]?.source;
        /// <summary>
        /// Volumes of the lead deck and the back deck, 0 for a deck not made yet.
        /// </summary>
        public (float front, float retiring) Volumes =>
            (decks[front]?.source.volume ?? 0f, decks[1 - front]?.source.volume ?? 0f);

        /// <summary>Once a frame, on unscaled time.</summary>
        void Update()
        {
            if (catalog == null) return;
            // Capped so a long hitch moves a fade by at most a tenth of a second's worth.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);

            // A bound controller's sound switch replaces the value read at launch, every frame.
            if (controller != null) soundOn = controller.SoundOn;

            ISiteLighting lighting;
            // Only a live lighting updates the hour; otherwise the last hour stands.
            if (Alive(host) && (lighting = host.Lighting) != null && Alive(lighting)) hour = lighting.hour; // at site or globe: the game's own daylight
            var traveler = Alive(host) ? host.Director : null;
            bool traveling = Alive(traveler);
            // Globe and landed are both false while the director is mid-travel or absent.
            onGlobe = traveling && traveler.Current == TravelMode.Globe && !traveler.Traveling;
            landed = traveling && traveler.Current == TravelMode.Site && !traveler.Traveling;
            bool justLanded = landed && !wasLanded;
            wasLanded = landed;
            var site = Alive(host) ? host.Site : null;
            var tutorial = Alive(controller) ? controller.Tutorial : null;
            // The site is passed only when there is no director or the player has landed. During
            // travel it is null, so See leaves the route where it was.
            bool promoted = route.See(new MusicRoute.Place
            {
                globe = onGlobe,
                site = !traveling || landed ? site?.siteId : null,
                tutorial = tutorial?.Id,
                step = tutorial?.Step ?? 0,
                won = tutorial?.Won ?? false,
            });

            var deck = decks[front];
            bool plays = on && soundOn && !choice.Held;
            // Kept for WinMusicReady, which is called outside Update.
            lastPlays = plays;
            // While held, a heard track keeps its place. Once unheld but silenced by a switch, the
            // group may be recomputed.
            if (choice.Held) { if (IsHeard(deck)) keepPlace = true; }
            else if (!plays) keepPlace = false;
            bool fromGlobe = catalog.globe != null && IsHeard(deck) && deck.group == catalog.globe;

            // On landing: cross-fade out of the globe song, or out of a track
            // that does not play at this site.
            if (landed && globeDue)
            {
                // Cleared on the first landed frame. The cross-fade happens only if the globe song
                // is actually heard; otherwise FollowedGroup simply stops returning the globe.
                globeDue = false;
                if (fromGlobe) Switch(catalog.landingFade, "the landing cross-fades the globe song");
            }
            else if (justLanded && IsHeard(deck) && !deck.track.PlaysAt(route.Site))
                Switch(catalog.landingFade, $"{deck.track.clip} plays only at other sites; the landing cross-fades it");

            // A tutorial's opening just arrived. A heard track is cross-faded out, over the
            // landing fade when it is the globe song; in silence the group change starts the
            // opening directly.
            if (promoted)
            {
                Debug.Log($"Music: the {route.Opening.id} tutorial opens with " +
                    string.Join(", then ", route.Opening.opening.tracks.ConvertAll(t => t.clip)));
                if (IsHeard(deck))
                    Switch(fromGlobe ? catalog.landingFade : catalog.crossFade, "the tutorial's opening cross-fades in");
            }

            // A pending switch is dropped when nothing is heard, since the plain start path takes
            // over, when a track was chosen, or while the win fades.
            if (!IsHeard(deck) || !choice.Follow || winFading) switchFade = -1f;

            waiting = !globeDue && !onGlobe &&
                site?.tutorial is { } t && catalog.TutorialOf(t.id) != null &&
                (!Alive(controller) || controller.World == null);   // its world not dealt yet

            // The group is followed only when nothing is kept in place and the front deck is
            // silent or not playing. A heard track therefore finishes before the hour's group
            // changes.
            if (group == null || (choice.Follow && !keepPlace && (!IsHeard(deck) || !plays))) group = FollowedGroup(); // following the hour, or a tutorial's own order

            if (plays)
            {
                // Priority order: the win's fade, then a chosen track, then a pending switch, a
                // new group, a track that ended, and a deck to fade back in.
                if (winFading) WinFade();
                else if (choice.Chosen != null) StartChosen();
                else if (!waiting)
                {
                    if (switchFade >= 0f) SwitchNow();
                    else if (deck.track == null || (choice.Follow && deck.group != group)) StartTrack(PickTrack(group));
                    else if (Ended(deck)) NextTrack(deck);
                    else if (deck.paused || deck.target < 1f)
                    {
                        // Resumes a deck paused at silence from where it stopped.
                        if (deck.paused) { deck.source.UnPause(); deck.paused = false; }
                        FadeTo(deck, 1f, catalog.fadeIn);
                    }
                }
                keepPlace = false;
            }
            else
            {
                // Turning music off uses the catalog's fade-out. Sound off or a held choice fades
                // over SoundOffFade.
                float rate = soundOn && !choice.Held ? catalog.fadeOut : SoundOffFade;
                foreach (var d in decks)
                    if (d.target > 0f || d.fade > 0f) FadeTo(d, 0f, rate);
            }
            // Both decks are tended every frame, even when silent, so loads complete and fades
            // reach zero.
            foreach (var d in decks) Tend(d, dt);

            // Recorded once, when the lead deck is heard and its source really plays; FirstHeard
            // is raised only here.
            if (FirstHeardAt < 0f && IsHeard(decks[front]) && decks[front].source.isPlaying)
            {
                FirstHeardAt = Time.realtimeSinceStartup;
                FirstClip = decks[front].track.clip;
                Debug.Log($"Music: first heard {FirstClip} {FirstHeardAt:0.00} s after launch, " +
                    (SiteBoundAt < 0f ? "before any site"
                        : $"{FirstHeardAt - SiteBoundAt:0.0} s after a site bound"));
                FirstHeard?.Invoke(FirstClip);
            }
            else if (FirstHeardAt >= 0f && plays && !winFading && !IsHeard(decks[0]) && !IsHeard(decks[1])) UnheardFrames++;
        }

        /// <summary>A track counts as heard while it is started, not paused, and above silence.</summary>
        static bool IsHeard(Deck deck) => deck.track != null && deck.started && !deck.paused && deck.fade > 0f;

        bool lastPlays;

        /// <summary>The group following the hour plays now (MusicRoute.Group): a tutorial's win
        /// or opening, the globe's own song while it is due, else the hour's.</summary>
        MusicCatalog.Group FollowedGroup() =>
            route.Group(hour, globeDue, decks[front]?.track);

        /// <summary>A pending cross-fade's seconds, -1 for none: it starts once the back deck has faded out.</summary>
        float switchFade = -1f;
        /// <summary>
        /// Reason text for the log once the pending switch happens.
        /// </summary>
        string switchWhy;

        /// <summary>
        /// Only records the switch; SwitchNow performs it on a later playing frame.
        /// </summary>
        void Switch(float seconds, string why)
        {
            switchFade = seconds;
            switchWhy = why;
        }

        void SwitchNow()
        {
            var deck = decks[1 - front];
            // Waits until the back deck has faded out fully.
            if (deck.track != null && deck.fade > 0f) return;       // the back deck is still fading out
            // The group is recomputed at switch time, since the place may have changed since
            // Switch was called.
            group = FollowedGroup();
            float seconds = switchFade;
            // False means the back deck is busy again; switchFade stays set and the switch is
            // retried next frame.
            if (!StartTrack(PickTrack(group), seconds)) return;     // both decks busy once more: retry next frame
            switchFade = -1f;
            Debug.Log($"Music: {switchWhy}: into the {group?.id} track over {seconds:0.#} s");
        }

        /// <summary>The win's fade-out: once both decks are silent, the win's own song starts.</summary>
        void WinFade()
        {
            foreach (var deck in decks)
            {
                if (deck.track != null && !deck.started) Cancel(deck);
                else if (deck.target > 0f) FadeTo(deck, 0f, winFadeOut);
            }
            // Nothing starts until both decks are at zero fade.
            if (decks[0].fade > 0f || decks[1].fade > 0f) return;
            winFading = false;
            var retiring = decks[1 - front];
            // Marked so Tend stops and clears the back deck instead of leaving it paused.
            if (retiring.track != null) retiring.retiring = true;
            group = FollowedGroup();
            var track = PickTrack(group);
            // With nothing to play, winReady lets the caller go on at once.
            if (track == null) { winReady = true; return; }         // nothing to play: the notice passes at once
            var lead = decks[front];
            // The win song starts at full volume on the silenced lead deck, with no fade-in.
            Begin(lead, track, 1f);
            lead.target = 1f;
            Debug.Log($"Music: the win's fade is over after {Time.unscaledTime - winAt:0.0} s; {track.clip} starts");
        }

        /// <summary>Begin a track over <c>fade</c> seconds, else over the catalog's cross-fade.</summary>
        bool StartTrack(MusicCatalog.Track track, float? fade = null)
        {
            var deck = decks[front];
            float seconds = fade ?? catalog.crossFade;

            // With no track, the lead fades out and is retired. Returning true lets a pending
            // switch count as done.
            if (track == null)
            {
                FadeTo(deck, 0f, seconds);
                deck.retiring = true;
                return true;
            }

            // Only a heard lead cross-fades. A silent lead deck is reused directly and fades in
            // over fadeIn.
            bool cross = IsHeard(deck);
            // The back deck still holds a clip: a cross-fade started while its own
            // is still fading out would be three tracks at once.
            if (cross && decks[1 - front].track != null && decks[1 - front].fade > 0f) return false;
            var dest = deck;
            if (cross)
            {
                FadeTo(deck, 0f, seconds);
                deck.retiring = true;
                // The new track goes on the other deck, which becomes the lead.
                front = 1 - front;
                dest = decks[front];
            }

            // Starts at 0 and rises: a crossFade of 3 gives a rate of 1/3 per second, reaching
            // full after 3 s of unscaled time.
            Begin(dest, track, 0f);
            FadeTo(dest, 1f, cross ? seconds : catalog.fadeIn);
            return true;
        }

        /// <summary>
        /// Uses the group field, so callers set group before calling; route.Began runs first so the
        /// opening advances. It does not set target, so callers must. The clip load is only
        /// requested here; Tend finishes it.
        /// </summary>
        void Begin(Deck deck, MusicCatalog.Track track, float fade)
        {
            route.Began(track, group);
            deck.source.Stop();
            deck.group = group;
            deck.track = track;
            deck.fade = fade;
            deck.started = deck.paused = deck.retiring = false;
            deck.source.volume = Volume(deck);
            deck.loading = Resources.LoadAsync<AudioClip>(ClipFolder + track.clip);
        }

        /// <summary>A chosen track's turn: once the back deck is silent, it starts
        /// on a cross-fade and the choice is marked started.</summary>
        void StartChosen()
        {
            var track = choice.Chosen;
            // A chosen track the build lost is marked started without playing, so the choice does
            // not wait on it.
            if (route.missing.Contains(track)) { choice.Started(); return; }   // a track the build lost is not waited for
            var other = decks[1 - front];
            // While both decks are audible, the back one is faded out quickly and the choice waits
            // for a later frame.
            if (IsHeard(decks[front]) && other.track != null && other.fade > 0f)
            { FadeTo(other, 0f, SoundOffFade); return; }
            group = track.group;
            // Marked started only once StartTrack accepted the track.
            if (StartTrack(track)) choice.Started();
        }

        void NextTrack(Deck deck)
        {
            // Tells the route first, so the win or opening state is updated before the next pick.
            route.Ended();
            MusicCatalog.Track next;
            if (choice.Follow)
            {
                // On the globe, the globe song comes round again after every track.
                if (onGlobe && catalog.globe != null) globeDue = true;
                group = FollowedGroup();
                next = PickTrack(group);
            }
            else
            {
                // Without following the hour, play goes on in catalog order. Missing tracks are
                // skipped at most TrackCount times, and the last check catches an order made only
                // of missing tracks.
                next = catalog.After(deck.track);
                for (int tries = 0; next != null && route.missing.Contains(next) && tries < catalog.TrackCount; tries++)
                    next = catalog.After(next);
                if (next != null && route.missing.Contains(next)) next = null;
                if (next != null) group = next.group;
            }
            // A cleared track makes the next frame's Update start whatever the group picks.
            if (next == null) { deck.track = null; return; }

            // The next track plays on the same deck at full volume, with no fade.
            Begin(deck, next, 1f);
            deck.target = 1f;
        }

        /// <summary>The group's next unplayed track in its shuffled order, left out
        /// while this tutorial won't sing it yet (MusicRoute.Pick).</summary>
        MusicCatalog.Track PickTrack(MusicCatalog.Group from) => route.Pick(from);

        /// <summary>
        /// Dropping the request stops Tend from starting the clip once it loads.
        /// </summary>
        static void Cancel(Deck deck)
        {
            deck.loading = null;
            deck.source.Stop();
            deck.source.clip = null;
            deck.track = null;
            deck.group = null;
            deck.fade = deck.target = 0f;
            deck.started = deck.paused = deck.retiring = false;
        }

        /// <summary>
        /// Zero seconds gives an infinite rate, so MoveTowards reaches the target within one Tend.
        /// </summary>
        void FadeTo(Deck deck, float target, float seconds)
        {
            deck.target = target;
            deck.rate = seconds > 0f ? 1f / seconds : float.PositiveInfinity;
        }

        /// <summary>
        /// For example, level 0.8, gain 0.5 and fade 0.5 give a volume of 0.2.
        /// </summary>
        float Volume(Deck deck) => catalog.level * (deck.track?.gain ?? 1f) * deck.fade;

        /// <summary>A deck's track ran out on its own: started, not paused or loading,
        /// no longer playing, and past its first second.</summary>
        bool Ended(Deck deck) => deck.started && !deck.paused && deck.loading == null &&
            !deck.source.isPlaying && !AudioListener.pause && Time.unscaledTime - deck.startedAt > 1f;

        /// <summary>
        /// Finishes a pending load, steps the fade, and once a started deck sits at zero with a
        /// zero target, frees it if retiring or pauses it otherwise.
        /// </summary>
        void Tend(Deck deck, float dt)
        {
            if (deck.loading != null)
            {
                if (!deck.loading.isDone) return;
                var clip = deck.loading.asset as AudioClip;
                deck.loading = null;
                // A failed load has already cleared the deck through HandleMissingClip.
                if (!FinishClipLoad(deck, clip)) return;
            }
            if (deck.track == null) return;

            deck.fade = Mathf.MoveTowards(deck.fade, deck.target, deck.rate * dt);
            deck.source.volume = Volume(deck);
            // Only a started deck resting at silence and aiming for silence goes further.
            if (deck.fade > 0f || deck.target > 0f || !deck.started) return;
            if (deck.retiring)
            {
                deck.source.Stop();
                deck.source.clip = null;
                deck.track = null;
                deck.group = null;
                deck.started = deck.retiring = false;
            }
            else if (!deck.paused && deck.source.isPlaying)
            {
                // Paused rather than stopped, so the track can resume where it was.
                deck.source.Pause();
                deck.paused = true;
            }
        }

        /// <summary>
        /// Returns false for a missing clip. Otherwise it plays the clip and stamps startedAt,
        /// which the one-second guard in Ended uses.
        /// </summary>
        bool FinishClipLoad(Deck deck, AudioClip clip)
        {
            if (clip == null)
            {
                HandleMissingClip(deck);
                return false;
            }

            deck.source.clip = clip;
            deck.source.Play();
            deck.started = true;
            deck.startedAt = Time.unscaledTime;
            // The win song's clip is in, so WinMusicReady can answer true.
            if (route.Win != null && deck.group == route.Win.win) winReady = true;
            Debug.Log($"Music: {deck.group?.id} plays {deck.track.clip} at {hour:0.0} h");
            return true;
        }

        /// <summary>
        /// Treats a missing clip as a track that played out. The track never comes back because it
        /// joins route.missing, and the cleared deck lets Update pick again next frame.
        /// </summary>
        void HandleMissingClip(Deck deck)
        {
            var track = deck.track;
            if (track != null)
            {
                route.missing.Add(track);
                ReportMissingClip(track.clip);
            }
            if (route.Win != null && deck.group == route.Win.win) winReady = true; // the win's track is missing from the build: its fade-out must not wait for it
            // A clip the build lost ends its own track the way one played out (MusicRoute.Ended).
            route.Ended();
            deck.track = null;
            deck.fade = deck.target = 0f;
        }

        void ReportMissingClip(string clipName)
        {
            // Blank names are reported as "(unnamed)", and duplicates return early.
            var name = string.IsNullOrWhiteSpace(clipName) ? "(unnamed)" : clipName.Trim();
            if (missingClips.Contains(name)) return;

            missingClips.Add(name);
            // Read before this Report. When it was already true, the new name is also written with
            // Debug.LogError.
            bool logged = FailureNotice.WasLogged(ClipFailureKey);

            var sourcePath = "Resources/" + ClipFolder + name;
            // The notice always carries the whole list so far, capped by FormatMissingClips.
            FailureNotice.Report(ClipFailureKey,
                FormatMissingClips(missingClips), sourcePath);

            if (logged)
                Debug.LogError($"FailureNotice [{ClipFailureKey}]: Music clip missing from build " +
                    $"(skipped): {name}. ({sourcePath})");
        }

        /// <summary>Tends a fresh load's clip in a frame, rather than standing under a temporary
        /// load request.</summary>
        internal bool LoadClipAndTendForTest(MusicCatalog.Track track)
        {
            if (decks[front] == null || track == null) return false;
            group = track.group;
            Begin(decks[front], track, 1f);
            var request = decks[front].loading;
            decks[front].loading = null;
            // Production waits for the normal resource request. Tests need a synchronous response.
            var clip = request != null && request.isDone
                ? request.asset as AudioClip
                : Resources.Load<AudioClip>(ClipFolder + track.clip);
            FinishClipLoad(decks[front], clip);
            Tend(decks[front], 0.016f);
            return decks[front].started;
        }
        /// <summary>
        /// One name gets the singular form. Five names a to e give "Music clips missing from build
        /// (skipped): a, b, c (+2 more)."
        /// </summary>
        static string FormatMissingClips(List<string> clips)
        {
            if (clips.Count == 1)
                return $"Music clip missing from build (skipped): {clips[0]}.";

            var sb = new StringBuilder("Music clips missing from build (skipped): ");
            int shown = Math.Min(clips.Count, MaxListedMissingClips);
            for (int i = 0; i < shown; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(clips[i]);
            }
            int more = clips.Count - shown;
            if (more > 0)
                sb.Append(" (+").Append(more).Append(" more)");
            sb.Append('.');
            return sb.ToString();
        }

        /// <summary>Load the catalog: every track comes from here, nothing is embedded.</summary>
        internal void Load()
        {
            string json;
            // The test hook replaces the Resources lookup.
            if (CatalogTextLoaderForTest != null) json = CatalogTextLoaderForTest();
            else
            {
                var text = Resources.Load<TextAsset>(CatalogResource);
                json = text != null ? text.text : null;
            }
            // Without catalog text the player is disabled; decks, choice and route stay as they
            // were.
            if (json == null)
            {
                missingClips.Clear();
                catalog = null;
                enabled = false;
                return;
            }
            try
            {
                catalog = MusicCatalog.Parse(json);
            }
            catch (Exception e)
            {
                string reason = FailureReason(e);
                string detail = e.Message?.Trim();
                // The full message is added to the source only when it says more than the
                // first-line reason.
                string source = !string.IsNullOrEmpty(detail) && !string.Equals(detail, reason, StringComparison.Ordinal)
                    ? $"Resources/{CatalogResource}.json: {detail}"
                    : $"Resources/{CatalogResource}.json";
                FailureNotice.Report(CatalogFailureKey,
                    $"Music catalog could not load (music is silent): {reason}", source);
                missingClips.Clear();
                catalog = null;
                enabled = false;
                return;
            }

            // Success clears both notices and forgets earlier missing names, so a reload can
            // report them afresh.
            missingClips.Clear();
            FailureNotice.Clear(CatalogFailureKey);
            FailureNotice.Clear(ClipFailureKey);
            enabled = true;
            for (int i = 0; i < decks.Length; i++)
                decks[i] = new Deck { source = decks[i]?.source != null ? decks[i].source : MakeSource() };
            // A fresh route forgets missing tracks, shuffled orders and tutorial state.
            choice = new MusicChoice(catalog);
            route = new MusicRoute(catalog);
        }

        /// <summary>
        /// The first line of the message, or the exception's type name when the message is blank.
        /// </summary>
        static string FailureReason(Exception error)
        {
            string message = !string.IsNullOrWhiteSpace(error?.Message)
                ? error.Message.Trim()
                : error?.GetType().Name ?? "unknown error";
            int lineBreak = message.IndexOfAny(new[] { '\r', '\n' });
            return lineBreak >= 0 ? message.Substring(0, lineBreak).Trim() : message;
        }

        AudioSource MakeSource()
        {
            var source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // Not looping, so a finished clip stops and Ended can see it.
            source.loop = false;
            source.spatialBlend = 0f;                   // flat, not placed in the world
            source.dopplerLevel = 0f;
            source.bypassReverbZones = true;
            // 0 is the highest priority Unity gives a source.
            source.priority = 0;
            // Silent until Tend sets the volume from the fade.
            source.volume = 0f;
            return source;
        }

        void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        /// <summary>One of the two decks the music cross-fades between.</summary>
        sealed class Deck
        {
            public AudioSource source;
            public MusicCatalog.Group group;
            public MusicCatalog.Track track;
            /// <summary>
            /// Null once finished or cancelled.
            /// </summary>
            public ResourceRequest loading;    // the track's clip, loading in the background
            /// <summary>
            /// fade is the current 0 to 1 multiplier, moving toward target at rate per second.
            /// </summary>
            public float fade, target, rate;
            /// <summary>
            /// started is set once the clip is loaded and playing; retiring decks are cleared, not
            /// paused, at silence.
            /// </summary>
            public bool started, paused, retiring;
            public float startedAt;
        }
    }
}
