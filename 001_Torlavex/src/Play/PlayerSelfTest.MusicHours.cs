/*
 * Runs the music self-test as coroutines. MusicTest holds the game clock and sets four hours in
 * turn. At each hour it waits for that hour's group to take over at full level, records the
 * listener's mix, and hands the started track to MusicGroupWalk, which moves each track near its
 * end until the whole group has been heard. Morning comes last, so the final recording and the
 * remembered morning track are what the later switch checks compare against. Every wait is bounded
 * by the catalog's fade times in unscaled real time, and a finally block restores the sound, music
 * and clock settings however the test ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torlavex.Live;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>Plays one group's tracks one after another, moving each heard track near its end, until every
        /// track of the group has been heard at its level or the walk stalls.</summary>
        private IEnumerator MusicGroupWalk(MusicPlayer music, string group, string first)
        {
            var catalog = music.Catalog;
            // Only tracks that pass FitsHere count, so an empty list skips the loop and the final
            // check passes with nothing unheard.
            var clips = catalog.groups.First(g => g.id == group).tracks
                .Where(music.FitsHere).Select(t => t.clip).ToList();
            // The track already playing when the walk begins counts as heard.
            var played = new List<string> { first };
            var problem = "";
            // Allows at most twice as many turns as tracks, so a repeated pick still leaves room
            // to reach the rest. For example, three tracks give up to six turns, after which the
            // unheard ones are reported.
            for (var turn = 0; turn < 2 * clips.Count && clips.Except(played).Any(); turn++)
            {
                // Taken before the seek, so NextStarted accepts only a change away from this
                // track.
                var was = music.Playing;

                // the next track of the group has taken over at its full level
                bool NextStarted() =>
                    music.Playing != null && music.Playing != was && clips.Contains(music.Playing) &&
                    music.Volumes.Item2 <= 0f && music.Volumes.Item1 >= MusicLevel(music.Playing) * 0.99f;

                if (!music.SeekNearEndForTest(ClickRiseRatio))
                {
                    problem = ", nothing to move near its end after " + (was ?? "nothing");
                    break;
                }

                // The deadline allows a full cross-fade plus fade-in, with 8 s to spare.
                var waiting = Time.unscaledTime + catalog.crossFade + catalog.fadeIn + 8f;
                while (Time.unscaledTime < waiting && !NextStarted())
                    yield return null;
                // Asked again because the wait may have ended by timeout rather than by success.
                if (!NextStarted())
                {
                    problem = ", stalled after " + (was ?? "nothing") + " (" + (music.Playing ?? "nothing") + " at volume " + Num(music.Volumes.Item1, "0.000") + ")";
                    break;
                }
                // A repeat adds a duplicate entry, which is harmless because only Except is used
                // on this list.
                played.Add(music.Playing);
            }
            var unplayed = clips.Except(played).ToList();
            // An empty problem means the loop ended because every track had been heard or because
            // the turns ran out.
            Check(unplayed.Count == 0 && problem == "", "every " + group + " track plays at its level, one after another: " + string.Join(", ", played) + (unplayed.Count > 0 ? "; not heard: " + string.Join(", ", unplayed) : "") + problem);
        }

        /// <summary>-musicTutorialTest: arriving at a tutorial's step 1 starts its opening, which plays its songs in
        /// order once and then gives way to the hour's group; its win plays its own song until it ends.</summary>
        private IEnumerator MusicTutorialTest()
        {
            var music = MusicPlayer.Current;
            if (!MusicPlayer.Available || music == null)
            {
                Check(false, "-musicTutorialTest needs the music player with the game's list (Resources/Music/music.json)");
                yield break;
            }
            var catalog = music.Catalog;
            Check(catalog.tutorials.Count > 0, $"the music list has tutorial music ({catalog.tutorials.Count})");
            foreach (var tutorial in catalog.tutorials)
            {
                var route = new MusicRoute(catalog);
                var place = new MusicRoute.Place { site = "self-test", tutorial = tutorial.id, step = 1 };
                var started = route.See(place);
                if (tutorial.opening != null)
                {
                    Check(started && route.Opening == tutorial && !route.See(place),
                        $"{tutorial.id}: arriving at step 1 starts its opening once");
                    var heard = new List<string>();
                    MusicCatalog.Track playing = null;
                    // One turn more than the opening has songs, so a repeat would show.
                    for (var turn = 0; turn <= tutorial.opening.tracks.Count && route.Group(9f, false, playing) == tutorial.opening; turn++)
                    {
                        playing = route.Pick(tutorial.opening);
                        if (playing == null) break;
                        route.Began(playing, tutorial.opening);
                        heard.Add(playing.clip);
                        route.Ended();
                    }
                    var wanted = tutorial.opening.tracks.Select(t => t.clip).ToList();
                    Check(heard.SequenceEqual(wanted), $"{tutorial.id}: its opening plays its songs in order ({string.Join(", ", heard)}; wanted {string.Join(", ", wanted)})");
                    Check(route.Group(9f, false) == catalog.GroupAt(9f),
                        $"{tutorial.id}: after the opening the hour's group plays ({route.Group(9f, false)?.id})");
                }
                if (tutorial.win != null && tutorial.win.tracks.Count > 0)
                {
                    var win = route.StartWin(tutorial.id);
                    Check(win == tutorial && route.Group(9f, false) == tutorial.win && route.Pick(tutorial.win) == tutorial.win.tracks[0],
                        $"{tutorial.id}: its win plays its own song ({route.Group(9f, false)?.id})");
                    route.Began(tutorial.win.tracks[0], tutorial.win);
                    route.Ended();
                    Check(route.WinOver == tutorial.id && route.Group(9f, false) == catalog.GroupAt(9f),
                        $"{tutorial.id}: once the win's song ends, the hour's group plays again");
                }
                yield return null;
            }
        }

        /// <summary>-musicTest: at four hours of the game day the hour's group plays, the track heard plays on when
        /// the hour changes, and every group's tracks play in turn at their level; the mix is recorded at each hour
        /// (written as music/&lt;hh&gt;.wav in a -captureScreenshots run) and measured with and without the music;
        /// the Music switch fades the music out and resumes the morning track, Sound off silences it, and after
        /// silence the hour's own track starts.</summary>
        private IEnumerator MusicTest()
        {
            // Controls are reset before any setting is read and saved below.
            yield return ResetControls();

            var music = MusicPlayer.Current;
            var controller = bootstrap.Controller;
            var lighting = bootstrap.Lighting;
            var listener = FindAnyObjectByType<AudioListener>();
            // Without any one of these objects, the checks below would dereference null, so the
            // test fails here once and stops.
            if (!MusicPlayer.Available || music == null || controller == null || lighting == null || listener == null)
            {
                Check(false, "-musicTest needs the music player with the game's list (Resources/Music/music.json), the controller, the lighting and an audio listener");
                yield break;
            }

            var catalog = music.Catalog;
            // These four values are restored in the finally block.
            var wasOn = controller.SoundOn;
            var wasPlaying = music.On;
            var wasHour = lighting.hour;
            var wasAdvancing = lighting.advanceTime;
            if (!LaunchArguments.Has("-selfTestAudio"))   // the audio test puts it on first
                Check(!wasPlaying, "an automation run starts with the music off (MusicSetting)");
            Recorded recorded = null;
            try
            {
                lighting.advanceTime = false;   // the clock held at the hour tested
                controller.SoundOn = true;
                music.On = true;
                // Morning is last, so the recording kept after the loop and the morning track both
                // come from 09:00.
                var hours = new[] { (14f, "afternoon"), (18f, "evening"), (22f, "night"), (9f, "morning") };
                var first = true;
                string morning = null;
                foreach (var (hour, group) in hours)
                {
                    lighting.hour = hour;
                    lighting.Apply();
                    // The first hour has no earlier track to carry over.
                    if (!first)
                    {
                        // the track heard isn't cut when the hour changes; the next group waits for it to end
                        var heard = music.Playing;
                        // Waits 3 s in real time, long enough for a cut to show if the hour change
                        // caused one.
                        yield return new WaitForSecondsRealtime(3f);
                        Check(heard != null && !InGroup(heard, group) && music.Playing == heard && music.Volumes.Item2 <= 0f,
                              string.Format("at {0:00}:00 game time the track heard plays on: {1} (it was {2}), not cut for the {3} track (r1045)", hour, music.Playing ?? "nothing", heard ?? "nothing", group));
                        Check(music.NextGroup?.id == group, "the Dev player's next group is " + group + " (" + (music.NextGroup?.id ?? "none") + ")");
                        // Moving near the end lets the new group start without waiting out the
                        // whole track.
                        Check(music.SeekNearEndForTest(ClickRiseRatio), "the track heard moves near its end (the test's shortcut)");
                    }

                    first = false;
                    var waiting = Time.unscaledTime + catalog.crossFade + catalog.fadeIn + 8f;
                    // Waits until a track of this group is playing alone at 99% or more of its
                    // level, or until the deadline passes.
                    while (Time.unscaledTime < waiting &&
                           (!InGroup(music.Playing, group) || music.Volumes.Item2 > 0f || music.Volumes.Item1 < MusicLevel(music.Playing) * 0.99f))
                        yield return null;
                    var startedTrack = music.Playing;
                    if (group == "morning")
                        morning = startedTrack;
                    var (sourceVolume, otherVolume) = music.Volumes;
                    yield return Mix(listener, out var mixed, out var channels);

                    // Overwritten every hour, so after the loop this holds the 09:00 mix.
                    recorded = mixed;
                    // A file is written only in a capture run, and only when samples were
                    // recorded.
                    if (CaptureDirectory != null && mixed.Data.Length != 0)
                    {
                        var path = Path.Combine(CaptureDirectory, "music", string.Format("{0:00}.wav", hour));
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        WindowScreenshot.WriteWave(path, mixed.Data, channels.Value, AudioSettings.outputSampleRate);
                    }
                    Check(music.GroupId == group && InGroup(startedTrack, group) && otherVolume <= 0f,
                          string.Format("at {0:00}:00 game time the {1} track plays: {2} (expected one of {3}), its source at volume {4}, the other at {5}, the mix's level {6} dBFS",
                                        hour, group, startedTrack ?? "nothing",
                                        string.Join(", ", catalog.groups.First(g => g.id == group).tracks.Select(t => t.clip)),
                                        Num(sourceVolume, "0.000"), Num(otherVolume, "0.000"), Num(Db(Rms(mixed.Data)), "0.0")));
                    yield return MusicGroupWalk(music, group, startedTrack);
                    // After the walk the morning track is whichever one is playing, and that is
                    // the track the Music switch must later resume.
                    if (group == "morning")
                        morning = music.Playing;
                }

                // the mix at 09:00 with the music, then without it
                var withMusic = Rms(recorded?.Data ?? Array.Empty<float>());
                // Turns the music off while the clock still holds 09:00, so the silent recording
                // is comparable with the one kept.
                music.On = false;
                yield return new WaitForSecondsRealtime(catalog.fadeOut + 0.5f);
                Check(music.Playing == null && music.Volumes.Item1 <= 0f && music.Volumes.Item2 <= 0f, "the Music switch fades the music out within " + Num(catalog.fadeOut, "0.0") + " s");
                yield return Mix(listener, out var silent, out _);
                var without = Rms(silent.Data);
                // Treats the music and the rest of the mix as adding in power. For example, 0.05
                // with music and 0.03 without gives sqrt(0.0025 − 0.0009) = 0.04. Max keeps the
                // root at zero when the silent mix measures louder.
                var musicAlone = Mathf.Sqrt(Mathf.Max(withMusic * withMusic - without * without, 0f));
                Debug.Log("SelfTest INFO: the mix at 09:00 is " + Num(Db(withMusic), "0.0") + " dBFS with music and " + Num(Db(without), "0.0") + " dBFS without; the music alone is about " + Num(Db(musicAlone), "0.0") + " dBFS, " + Num(Db(musicAlone) - Db(without), "0.0") + " dB against the nature sounds");
                Check(withMusic > 0f && musicAlone > 0f, "the music adds to the real mix");

                music.On = true;
                // Allows the fade-in plus half a second before checking that the music has
                // resumed.
                yield return new WaitForSecondsRealtime(catalog.fadeIn + 0.5f);
                Check(music.Playing != null && music.Playing == morning && music.Volumes.Item1 > 0f, "the Music switch on again resumes the morning track (" + (music.Playing ?? "nothing") + ", it was " + (morning ?? "nothing") + ")");

                // Sound off is expected to silence the music within half a second, without a full
                // fade-out.
                controller.SoundOn = false;
                yield return new WaitForSecondsRealtime(0.5f);
                Check(music.Playing == null && music.Volumes.Item1 <= 0f, "Sound off silences the music");

                // The hour changes while everything is silent. The three frames let the change
                // take effect before sound returns, so the next track must come from the new hour.
                lighting.hour = 14f;
                lighting.Apply();
                yield return Frames(3);
                controller.SoundOn = true;
                // Allows the fade-in plus 4 s for an afternoon track to appear.
                var deadline = Time.unscaledTime + catalog.fadeIn + 4f;
                while (Time.unscaledTime < deadline && !InGroup(music.Playing, "afternoon"))
                    yield return null;
                Check(InGroup(music.Playing, "afternoon") && music.GroupId == "afternoon", "after silence the hour's own track starts: " + (music.Playing ?? "nothing") + " at 14:00 (an afternoon track)");

                yield return MusicSettingsClicks(music);
            }
            finally
            {
                // Runs when the coroutine finishes or is stopped early, restoring every setting
                // saved above.
                music.On = wasPlaying;
                controller.SoundOn = wasOn;
                lighting.hour = wasHour;
                lighting.advanceTime = wasAdvancing;
                lighting.Apply();
                // Closes any dialog left open by the settings clicks; this does nothing when there
                // is no interface.
                bootstrap.Interface?.CloseDialogsForTest();
            }

            // whether the clip is one of the group's tracks
            bool InGroup(string clip, string group) =>
                clip != null && catalog.groups.Any(g => g.id == group && g.tracks.Any(t => t.clip == clip));
        }
    }
}
