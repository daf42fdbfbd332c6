/*
 * Runs developer checks from inside the running game as coroutines that report through Check and
 * write diagnostics to the Unity log. The music checks read the shared MusicPlayer.Current and the
 * bootstrap's director. They record what the player does, either frame by frame or over one
 * real-time second, and then compare it with fixed tolerances. The offline check points CommandLog
 * at a temporary folder for this process. It then builds a disconnected WorldSession on a copy of
 * the live world, submits a planting, lets the live session take the resulting log and waits for
 * that log to disappear. Its finally block always restores the previous folder and deletes the
 * temporary one.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Globe;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        ///     Enters a site from the globe and samples the music through the
        ///     landing fade: the hour's track takes the lead within half a
        ///     second, the globe song fades out over the landing fade, both are
        ///     heard half-way through, and the hour's track then plays alone at
        ///     its level.
        /// </summary>
        private IEnumerator LandAndCrossFade(GameDirector director, string site, string label)
        {
            // The globe song and its full level are captured before Enter, because once the
            // landing starts the lead source changes and the globe song becomes the fading "other"
            // source.
            var music = MusicPlayer.Current;
            var catalog = music.Catalog;
            var globeTrack = music.Playing;
            var globeFull = MusicLevel(globeTrack);
            director.Enter(site);
            yield return WaitForLoad(
                () => director.Current == GameDirector.Mode.Site && !director.Traveling
            );
            // Every sample time below is measured from this moment in unscaled time, so a changed
            // time scale does not stretch the measured fade.
            var landedAt = Time.unscaledTime;
            Check(
                director.Current == GameDirector.Mode.Site
                    && !director.Traveling
                    && bootstrap.siteId == site,
                string.Format(
                    "{0} lands on {1} ({2}, {3}){4}",
                    label,
                    site,
                    director.Current,
                    director.TravelPhase,
                    LoadEnd
                )
            );
            // If the landing failed, there is no landing fade to measure, so only the failed
            // landing check is reported.
            if (director.Current != GameDirector.Mode.Site)
                yield break;
            // The lighting hour chooses the expected group, and any clip in that group counts as
            // the hour's track.
            var hourGroup = catalog.GroupAt(bootstrap.Lighting.hour);
            var samples = new System.Collections.Generic.List<(
                float at,
                string track,
                float volume,
                float other
            )>();
            // Samples are taken once per frame for the landing fade plus WeatherHoldSeconds, so
            // the end of the fade-out falls inside the recorded window.
            var fade = catalog.landingFade;
            while (Time.unscaledTime - landedAt < fade + WeatherHoldSeconds)
            {
                // Volumes returns the lead source's volume first and the other source's volume
                // second; Track may be null, in which case the sample's track is null.
                var (leadVolume, otherVolume) = music.Volumes;
                samples.Add((Time.unscaledTime - landedAt, music.Track?.clip, leadVolume, otherVolume));
                yield return null;
            }
            // The switch is the first frame whose lead clip is not the globe song and belongs to
            // the hour's group; it stays -1 if that never happens, and every check below then
            // fails.
            var switchIndex = samples.FindIndex(s =>
                s.track != globeTrack && System.Linq.Enumerable.Any(hourGroup.tracks, t => t.clip == s.track)
            );
            var switchAt = switchIndex >= 0 ? samples[switchIndex].at : float.NaN;
            var newClip = switchIndex >= 0 ? samples[switchIndex].track : null;
            // The search for silence starts at the switch, so a quiet other source before the
            // switch is not taken as the end of the globe song's fade.
            var goneIndex =
                switchIndex >= 0
                    ? samples.FindIndex(switchIndex, s => s.other <= 0f)
                    : -1;
            var goneAt = goneIndex >= 0 ? samples[goneIndex].at : float.NaN;
            // The middle sample is the one whose time lies nearest switchAt + fade / 2; for a
            // switch at 0.2 s and a 4 s fade, that is the sample closest to 2.2 s. With no switch
            // it is a default tuple, which the checks never rely on because they test switchIndex
            // first.
            var middle = switchIndex < 0
                ? default
                : System.Linq.Enumerable.First(
                    System.Linq.Enumerable.OrderBy(samples, s => Mathf.Abs(s.at - switchAt - fade / 2f))
                );
            var newFull = newClip != null ? MusicLevel(newClip) : 0f;
            Check(
                switchIndex >= 0 && switchAt <= 0.5f,
                "at " + label + " the hour's track (" + hourGroup.id
                    + ") takes the lead within half a second: " + (newClip ?? "none")
                    + " at " + Num(switchAt, "0.00") + " s"
            );
            // A NaN goneAt (the other source never reached zero) makes the difference NaN, and NaN
            // <= 1 is false, so the check fails. For example, a switch at 0.2 s, a 4 s fade and
            // silence at 4.5 s give 4.3 - 4 = 0.3, which passes.
            Check(
                switchIndex >= 0 && Mathf.Abs(goneAt - switchAt - fade) <= 1f,
                "the globe song fades out over " + Num(fade, "0") + " s at " + label
                    + ": silent " + Num(goneAt - switchAt, "0.0") + " s after the switch"
            );
            // Both volumes are compared as fractions of their full levels; the message divides by
            // at least 1e-6 so that a zero level cannot produce a division by zero.
            Check(
                switchIndex >= 0
                    && middle.other > SwayCalmLevel * globeFull
                    && middle.other < 0.7f * globeFull
                    && middle.volume > 0.2f * newFull
                    && middle.volume < WallStartMeters * newFull,
                "half-way through the cross-fade both are heard: the globe song at "
                    + Num(middle.other / Mathf.Max(globeFull, 1e-6f), "0.00")
                    + " of its level, the hour's track at "
                    + Num(middle.volume / Mathf.Max(newFull, 1e-6f), "0.00")
                    + " (" + Num(middle.at, "0.0") + " s)"
            );
            // These volumes are read after the sampling window has ended, so the fade should be
            // over; the lead only has to reach 99% of its full level.
            var (volume, other) = music.Volumes;
            Check(
                music.Playing == newClip && !music.GlobeSongDue && other <= 0f
                    && volume >= newFull * 0.99f,
                "after the cross-fade the hour's track plays alone at its level: "
                    + (music.Playing ?? "nothing") + " at " + Num(volume, "0.000")
                    + " (full " + Num(newFull, "0.000") + "), the other source at "
                    + Num(other, "0.000")
            );
        }

        /// <summary>
        ///     -launchMusicTest: with the speaker and the Music switch on as on a
        ///     fresh install, the globe song is heard within six seconds of launch,
        ///     before the site build starts and before any site binds; it plays on
        ///     without starting again, no frame had the music on but unheard, and
        ///     its time moves.
        /// </summary>
        private IEnumerator LaunchMusicTest()
        {
            var music = MusicPlayer.Current;
            var director = bootstrap.Director;
            // Without the fresh-install sound state, the timings would not describe a first
            // launch, so the test fails at once instead of reporting them.
            if (!SoundSetting.SwitchesOnAtStart)
            {
                Check(false, "-launchMusicTest needs -soundSwitchesOn, so the speaker and the Music switch start as on a fresh install");
                yield break;
            }
            if (!MusicPlayer.Available || music?.Catalog?.globe == null || director == null)
            {
                Check(false, "-launchMusicTest needs the music player with the game's list and its globe song (Resources/Music/music.json) and the planetary view");
                yield break;
            }
            // The globe group's clip names, against which the first clip heard is matched.
            var globeTracks = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Select(music.Catalog.globe.tracks, t => t.clip)
            );
            Check(
                director.Current == GameDirector.Mode.Globe,
                string.Format("the app starts on the globe ({0})", director.Current)
            );
            Check(
                music.On && bootstrap.Controller?.SoundOn == true,
                "the Music switch and the speaker start on, as on a fresh install (music "
                    + (music.On ? "on" : "off") + ", speaker "
                    + (bootstrap.Controller?.SoundOn == true ? "on" : "off") + ")"
            );
            // A negative FirstHeardAt means the music was never heard; every later check that uses
            // it requires heardAt >= 0, so those checks all fail in that case.
            var heardAt = music.FirstHeardAt;
            Check(
                heardAt >= 0f && heardAt <= 6f,
                string.Format(
                    "music is heard within {0:0} s of launch ({1}: {2})",
                    6f,
                    heardAt >= 0f ? string.Format("{0:0.0} s", heardAt) : "never",
                    music.FirstClip ?? "nothing"
                )
            );
            // A negative BuildStartedAt fails this check as well, because the comparison only
            // counts once the build start has been recorded.
            var buildStarted = SiteBootstrap.BuildStartedAt;
            Check(
                heardAt >= 0f && buildStarted >= 0f && heardAt <= buildStarted,
                string.Format(
                    "it is heard before the site build starts (first heard {0:0.00} s, the build started at {1:0.00} s)",
                    heardAt,
                    buildStarted
                )
            );
            // A negative SiteBoundAt means no site has bound the player yet, and that case passes.
            Check(
                heardAt >= 0f && (music.SiteBoundAt < 0f || heardAt < music.SiteBoundAt),
                string.Format(
                    "it is heard before any site binds the player (first heard {0:0.0} s, the site bound at {1:0.0} s, the startup done at {2:0.0} s)",
                    heardAt,
                    music.SiteBoundAt,
                    Time.realtimeSinceStartup
                )
            );
            Check(
                music.FirstClip != null && globeTracks.Contains(music.FirstClip),
                "the first screen plays the globe song (" + (music.FirstClip ?? "nothing") + ")"
            );
            // elapsed is the number of real seconds since the song was first heard; a song that
            // has played on from its start should have a source time close to this value.
            var source = music.LeadSource;
            var elapsed = Time.realtimeSinceStartup - heardAt;
            var firstClipLength = source != null && source.clip != null ? source.clip.length : 0f;
            Check(
                music.Playing == music.FirstClip,
                "the first screen's song plays on at the globe (" + (music.Playing ?? "nothing")
                    + ", first " + (music.FirstClip ?? "nothing") + ")"
            );
            // The restart check runs only when the clip is at least 2 s longer than elapsed, so it
            // cannot have ended or looped in the meantime. For example, a 180 s clip first heard 9
            // s ago must be between 9 - ClickRiseRatio and 9.5 s in.
            if (firstClipLength > elapsed + 2f)
                Check(
                    source.time >= elapsed - ClickRiseRatio && source.time <= elapsed + 0.5f,
                    string.Format(
                        "it did not start again: its source is {0:0.0} s in, {1:0.0} s after it was first heard",
                        source.time,
                        elapsed
                    )
                );
            else
                UnityEngine.Debug.Log(
                    string.Format(
                        "SelfTest: the song ({0:0} s) ended since it was first heard {1:0} s ago: the restart check is skipped",
                        firstClipLength,
                        elapsed
                    )
                );
            Check(
                music.UnheardFrames == 0,
                string.Format(
                    "no frame since the first song had the music on but unheard ({0} frames)",
                    music.UnheardFrames
                )
            );
            // A paused or stalled source advances its time by less than half a second over one
            // real second and fails this check; a null source counts as zero.
            var at = source != null ? source.time : 0f;
            yield return new WaitForSecondsRealtime(1f);
            var advanced = source != null ? source.time - at : 0f;
            Check(
                source != null && source.isPlaying && advanced >= 0.5f,
                string.Format(
                    "its time moves: {0:0.00} s in 1 s of real time",
                    advanced
                )
            );
            // The summary includes the listener volume and any host mute reason, so a silent run
            // can be explained from the log alone.
            UnityEngine.Debug.Log(
                string.Format(
                    "SelfTest: launch music: {0} first heard {1:0.0} s after launch, the site bound at {2:0.0} s; now {3} at {4:0.0} s, volume {5:0.000}; ",
                    music.FirstClip,
                    heardAt,
                    music.SiteBoundAt,
                    music.Playing ?? "nothing",
                    source != null ? source.time : 0f,
                    music.Volumes.Item1
                )
                    + string.Format(
                        "the listener at volume {0:0.##}{1}",
                        AudioListener.volume,
                        HostAudio.Muted ? " (host muted: " + HostAudio.Reason + ")" : ""
                    )
            );
        }

        /// <summary>
        ///     Waits for a song on <paramref name="where"/> and checks that it
        ///     plays: its time moves at least half a second in one second.
        /// </summary>
        private IEnumerator MusicHeardOn(string where)
        {
            var music = MusicPlayer.Current;
            // Without a player there is nothing to wait for, so the test reports one failure and
            // stops.
            if (music == null)
            {
                Check(false, "music plays on " + where + ": there is no music player");
                yield break;
            }
            // The wait for any playing clip is bounded by the catalog's fade-in plus six seconds.
            yield return WaitFor(() => music.Playing != null, music.Catalog.fadeIn + 6f);
            var source = music.LeadSource;
            // The same one-second movement test as at launch: the lead source's time has to
            // advance by at least 0.5 s.
            var at = source != null ? source.time : 0f;
            yield return new WaitForSecondsRealtime(1f);
            var moved = source != null ? source.time - at : 0f;
            Check(
                music.Playing != null && source != null && source.isPlaying && moved >= 0.5f,
                string.Format(
                    "music plays on {0}: {1}, its time moved {2:0.00} s in 1 s, volume {3:0.000}",
                    where,
                    music.Playing ?? "nothing",
                    moved,
                    music.Volumes.Item1
                )
            );
        }

        /// <summary>
        ///     No Overlays control, shown or hidden, is in the interface.
        /// </summary>
        private void CheckNoOverlaysControl(string where)
        {
            var hud = bootstrap.Interface;
            var root = hud != null ? hud.InterfaceRoot : null;
            // Without a root, nothing can be searched, so the missing root is reported as the
            // failure.
            if (root == null)
            {
                Check(false, where + ": the interface root exists, to look for an Overlays control");
                return;
            }
            // The query walks every element under the root whether or not it is drawn, so hidden
            // controls are reported too; each one is described with its name and whether it is
            // shown, and the message lists at most four of them.
            var found = root.Query<VisualElement>()
                .ToList()
                .Where(IsOverlaysControl)
                .Select(e =>
                    Describe(e)
                        + (string.IsNullOrEmpty(e.name) ? "" : " #" + e.name)
                        + (Drawn(e) ? " shown" : " hidden")
                )
                .ToList();
            Check(
                found.Count == 0,
                where + ": no Overlays control, shown or hidden, until Technology mode (r1612) ("
                    + (found.Count == 0 ? "none" : string.Join("; ", found.Take(4))) + ")"
            );
        }

        /// <summary>
        /// An element counts as an Overlays control if its name or tooltip matches, if it is a text
        /// element whose label reads Overlays, or if it carries any class in
        /// OverlaysControlClasses.
        /// </summary>
        private static bool IsOverlaysControl(VisualElement e)
        {
            if (e.name == "frame-overlays" || e.tooltip == "Overlays")
                return true;
            if (e is TextElement text && text.text == "Overlays")
                return true;
            return OverlaysControlClasses.Any(e.ClassListContains);
        }

        /// <summary>
        ///     A planting made without a connection goes into the device's
        ///     command log with its offline time, the next session replays it to
        ///     the authority, and the log is deleted once the authority has it.
        /// </summary>
        private IEnumerator OfflineLogCheck()
        {
            var controller = bootstrap.Controller;
            var session = controller?.Session;
            var key = bootstrap.KeyFor(session);
            // A session, its world and a key are all required: the key names the command log, and
            // the world is cloned into the offline session.
            if (session == null || key == null || session.World == null)
            {
                Check(false, "offline: a session with a world and a key");
                yield break;
            }
            _ = CommandLog.Folder;
            // The previous override is kept so that the finally block can put it back whatever way
            // the test ends.
            var previous = CommandLog.FolderOverride;
            // The folder name carries the process id, so separate player processes running this
            // test do not share a log folder.
            var folder = Path.Combine(
                Application.temporaryCachePath,
                string.Format("selftest-command-log-{0}", Process.GetCurrentProcess().Id)
            );
            CommandLog.FolderOverride = folder;
            try
            {
                // An unknown species counts as ground cover through the `?? true`, so only species
                // that the catalog knows to be trees are chosen.
                var cell = EmptyPlantableCells(1, LevelColourPlantElevation).FirstOrDefault();
                var tree = ViewModelNow().Pouch.FirstOrDefault(p =>
                    p.Species != null && !(controller.Catalog.Get(p.Species)?.isGroundCover ?? true)
                );
                // Missing material is logged as a skip rather than a failure; the finally block
                // still restores the folder.
                if (cell == null || tree == null)
                {
                    UnityEngine.Debug.Log("SelfTest: offline: no empty hex or tree species; skipped.");
                    yield break;
                }
                // One seed of the chosen species is granted first, and the test waits until no
                // command is pending so the authority has applied the grant before the world is
                // copied.
                controller.DevAction(new JObject
                {
                    ["type"] = "debug.seed",
                    ["species"] = tree.Species,
                    ["amount"] = 1,
                });
                yield return WaitFor(() => session.Pending.Count == 0, 10f);
                yield return new WaitForSecondsRealtime(HighlightPeriod);
                // The sync store is copied so the offline client starts from the live state; if
                // TakeLeaves refuses the leaves, the copy is dropped, and every check that depends
                // on offline time is skipped.
                WorldSyncStore copy = null;
                var sync = session.Client.Sync;
                if (sync != null)
                {
                    var snapshot = sync.Snapshot();
                    copy = new WorldSyncStore();
                    var leaves = snapshot.Hexes.Concat(snapshot.Globals).Select(leaf => (leaf.Item1, leaf.Item2));
                    if (!copy.TakeLeaves(snapshot.State, leaves, null))
                    {
                        copy.Dispose();
                        copy = null;
                    }
                }
                // The client's base URL is not expected to answer, so the offline session stays
                // disconnected, as the check below asserts.
                var client = new AuthorityClient(
                    new AuthorityConfig
                    {
                        BaseUrl = "http://127.0.0.1:9",
                        WorldNamespace = session.Client.WorldNamespace,
                    },
                    copy
                );
                using (var offline = new WorldSession(client, bootstrap.siteId, null, "pac-flight-272"))
                {
                    // The log is attached under the same key that the live session uses later,
                    // which is how the live session finds this planting.
                    offline.UseCommandLog(key);
                    // The world is passed as a deep clone, so anything the offline session does to
                    // it leaves the live session's world unchanged.
                    offline.Receive(new JObject
                    {
                        ["siteId"] = bootstrap.siteId,
                        ["rulesetVersion"] = "pac-flight-272",
                        ["generation"] = session.Generation,
                        ["editRevision"] = session.EditRevision,
                        ["world"] = session.World.DeepClone(),
                    });
                    Check(!offline.Connected && !offline.Reconnecting, "offline: the session has no connection");
                    // The offline clock is advanced 20 times before the planting and 20 times
                    // after it. The checks then expect 10000 ms played in total and an offset of
                    // 5000 ms for the one command, which is half-way through.
                    for (var step = 0; step < 20; step++)
                        offline.AdvanceOfflineClock(DecorFarMostInOneBin);
                    var (commandId, reason) = offline.Submit(new JObject
                    {
                        ["type"] = "plant",
                        ["cell"] = cell.index,
                        ["species"] = tree.Species,
                        ["placement"] = "centered",
                    });
                    Check(commandId != null, "offline: a planting is taken without a connection (" + (reason ?? "taken") + ")");
                    if (commandId == null)
                    {
                        offline.Dispose();
                        copy?.Dispose();
                        yield break;
                    }
                    for (var step = 0; step < 20; step++)
                        offline.AdvanceOfflineClock(DecorFarMostInOneBin);
                    if (copy != null)
                        Check(
                            offline.OfflinePlayedMs == 10000L && offline.OfflineCommands == 1,
                            string.Format(
                                "offline: the world's time runs offline ({0} ms, {1} command(s) at their offline time)",
                                offline.OfflinePlayedMs,
                                offline.OfflineCommands
                            )
                        );
                    // The log is saved explicitly, and the test waits for it to go idle before the
                    // using block disposes the offline session.
                    offline.SaveCommandLogNow();
                    yield return WaitFor(() => offline.CommandLogIdle, 20f);
                }
                // The copy is disposed only after the offline session that used it through its
                // client has been disposed.
                copy?.Dispose();
                // Open returns null and sets error when no readable log exists under the key.
                var log = CommandLog.Open(key, out var error);
                Check(
                    log != null && log.Commands.Count == 1,
                    string.Format(
                        "offline: the planting is in the device's command log ({0} command(s); {1})",
                        log != null ? log.Commands.Count : 0,
                        error ?? "ok"
                    )
                );
                if (log == null)
                    yield break;
                if (copy != null)
                    Check(
                        log.PlayedMs == 10000L && log.Offsets.Values.SingleOrDefault() == 5000L,
                        string.Format(
                            "offline: the log keeps the offline time ({0} ms played; offsets {1})",
                            log.PlayedMs,
                            string.Join(", ", log.Offsets.Values)
                        )
                    );
                // The number of plants on the cell is taken now; the replay counts as applied once
                // that number rises.
                var before = PlantIds(cell).Count;
                var replays = session.OfflineReplays;
                // The replay counter is checked only when the authority advertises offlineReplay
                // and the offline time was recorded.
                var replaySupported = session.Capabilities?["offlineReplay"] != null;
                // UseCommandLog returns how many logged commands the live session takes, and
                // exactly one planting was logged.
                Check(session.UseCommandLog(key) == 1, "offline: the next session takes the logged planting");
                yield return WaitFor(
                    () => session.Pending.Count == 0 && PlantIds(cell).Count > before,
                    LevelColourPlantElevation
                );
                Check(
                    PlantIds(cell).Count > before,
                    "offline: the authority's world has the planting made offline (" + cell.index + ")"
                );
                if (copy != null && replaySupported)
                    Check(
                        session.OfflineReplays == replays + 1,
                        "offline: the planting went in the authority's replay of offline play"
                    );
                // The log has to vanish within five seconds of the authority accepting the replay.
                yield return WaitFor(() => CommandLog.Open(key, out _) == null, 5f);
                Check(
                    CommandLog.Open(key, out var openError) == null,
                    "offline: the log is deleted once the server has its commands (" + openError + ")"
                );
            }
            finally
            {
                // Restoring the override here also covers each early yield break inside the try.
                CommandLog.FolderOverride = previous;
                // A failure to delete the temporary folder is swallowed, so cleanup alone never
                // raises an error from the test.
                try
                {
                    if (Directory.Exists(folder))
                        Directory.Delete(folder, true);
                }
                catch (IOException) { }
            }
        }
    }
}
