/*
 * Drives the developer music pull-out through its controls inside the running game, recording each
 * expectation with Check and marking named points with Gate. It pins the lighting at 14:00, turns
 * sound and music on, opens the Dev panel and its Music pull-out, then presses rows, Next,
 * Previous, Pause, Follow and the Music switch in a fixed order. State is shared with the live
 * MusicPlayer, its MusicChoice (Follow and Held) and the SiteLighting, so each press is followed
 * by a wait for the player to reach the expected track or group before the next check reads it. A
 * touch run forces the phone or tablet layout first, and the finally block puts lighting, sound,
 * music and the Dev panel back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Torlavex.Globe;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.World;
using Torlavex;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        ///     -devMusicTest clicks the Dev panel's ▶ Music. The pull-out lists every track of
        ///     music.json, shows the playing track with its group and time, and its controls are
        ///     checked: a row plays its track and turns Follow the time of day off, Next and
        ///     Previous move through the list, Pause holds the track and Play resumes it where it
        ///     stood, Follow brings the hour's group back, and the Music switch and Settings'
        ///     Music turn the player off and on. Everything the test changes is restored.
        /// </summary>
        private IEnumerator DevMusicTest()
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            SiteLighting lighting = bootstrap.Lighting;
            VisualElement root = hud.InterfaceRoot;
            // A present -touchLayout argument means a touch run; the value "tablet" picks the
            // tablet layout and any other value picks the phone layout.
            string touchLayout = LaunchArguments.Value("-touchLayout");
            bool touch = touchLayout != null;
            if (touch)
            {
                // The Touchscreen is added only once and kept in the field, so a later test in the
                // same run reuses the same device.
                if (touchscreen == null) touchscreen = InputSystem.AddDevice<Touchscreen>();
                touchscreen.MakeCurrent();
                InterfaceLayout.Force(touchLayout == "tablet" ? InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone);
                // Dividing the window width by the point width TouchPoints gives for the layout
                // sets how many pixels one layout unit takes.
                hud.Panel.scale = Screen.width / TouchPoints(touchLayout == "tablet");
                GameDirector director = bootstrap.Director;
                // The director's overlay panels and main panel get the HUD's scale so every panel
                // lays out at the same size; without a director only the HUD is scaled.
                if (director != null)
                    foreach (PanelSettings settings in director.Interface.OverlayPanels.Append(director.Interface.Panel))
                        settings.scale = hud.Panel.scale;
            }
            // A mouse is added only when none is held yet, so desktop presses have a current
            // pointer device.
            if (mouse == null)
            {
                mouse = InputSystem.AddDevice<Mouse>();
                mouse.MakeCurrent();
            }
            // The test cannot start until the music list has loaded with at least one track.
            yield return WaitFor(() => Music != null && Music.Count > 0, LevelColourPlantElevation);

            MusicPlayer music = MusicPlayer.Current;
            MusicChoice choice = music?.Choice;
            // Stopping here, before the try, leaves nothing to restore because no setting has been
            // changed yet.
            if (!MusicPlayer.Available || choice == null || lighting == null)
            {
                Check(false, "-devMusicTest needs the music player with the game's list (Resources/Music/music.json) and the lighting");
                yield break;
            }

            MusicCatalog catalog = music.Catalog;
            Debug.Log(string.Format("SelfTest: dev music test, {0} layout, window {1}×{2}, batch {3}.",
                touch ? touchLayout : "desktop", Screen.width, Screen.height, Application.isBatchMode));

            // The test owns the wall clock, the sounds and the music switch for its duration, and
            // restores them afterwards, the Dev panel's open state too.
            bool soundWasOn = controller.SoundOn;
            // These values are read before the try so the finally block can put each one back,
            // whichever check fails or breaks out.
            bool musicWasOn = music.On;
            float hourWas = lighting.hour;
            bool advanceWas = lighting.advanceTime;
            bool devWasOpen = hud.DevPanelOpen;
            try
            {
                // At mid-afternoon, following the time of day, an afternoon track plays.
                lighting.advanceTime = false;
                // advanceTime is turned off first so the hour stays at 14; Apply is what makes the
                // new hour take effect.
                lighting.hour = 14f;
                lighting.Apply();
                controller.SoundOn = true;
                music.On = true;
                choice.Follow = true;
                // Held false clears any pause, so with Follow on the player chooses from the
                // hour's group.
                choice.Held = false;
                // The wait allows the list's fade-in plus six seconds for an afternoon track to
                // begin.
                yield return WaitForGroup("afternoon", catalog.fadeIn + 6f);
                string afternoon = music.Playing;

                Check(InGroup(afternoon, "afternoon"), "at 14:00 an afternoon track plays (" + (afternoon ?? "nothing") + ")");

                List<MusicCatalog.Track> tracks = catalog.all;
                // Taking the second-last track makes the Next steps predictable: one Next lands on
                // the last track, a second wraps round to the first. The list must hold at least
                // two tracks for these indexes.
                MusicCatalog.Track picked = tracks[tracks.Count - 2];
                MusicCatalog.Track last = tracks[tracks.Count - 1];
                MusicCatalog.Track firstTrack = tracks[0];

                // By touch the Dev panel opens in the phone window; on the desktop through its toggle.
                if (touch) hud.OpenPhoneDeveloperForTest();
                else if (!hud.DevPanelOpen)
                    yield return PlayerClick(root.Q<Button>(null, "dev-toggle"), "Dev");
                // Settle lets the layout catch up before the panel's state and bounds are read.
                yield return Settle();
                Check(hud.DevPanelOpen, "the Dev panel opens");

                // The Dev panel lists its two pull-outs on own buttons, ▶ Sounds and ▶ Music, side by
                // side in one row at one height.
                Button soundsRow = hud.DevPanelElement.Q<Button>(null, "sounds-toggle");
                Button musicRow = hud.DevPanelElement.Q<Button>(null, "music-toggle");
                // The Music button must also carry a non-empty tooltip.
                Check(soundsRow?.text == "▶ Sounds" && musicRow?.text == "▶ Music"
                      && !string.IsNullOrEmpty(musicRow.tooltip),
                    "the Dev panel has ▶ Sounds and ▶ Music (" + soundsRow?.text + ", " + musicRow?.text + ")");
                // Breaking out here still runs the finally block, so settings are restored.
                if (soundsRow == null || musicRow == null) yield break;
                Check(soundsRow.parent == musicRow.parent && musicRow.parent.ClassListContains("dev-group-row"),
                    "Sounds and Music stand in one row");
                Rect soundRect = soundsRow.worldBound, musicRect = musicRow.worldBound;
                // Widths may differ by ClickRiseRatio or by 1% of Music's width, whichever is
                // larger; for a 150-unit-wide Music button that 1% allows 1.5 units. Heights and
                // tops must agree within half a unit, and Music must start to the right of Sounds'
                // right edge.
                Check(Mathf.Abs(soundRect.width - musicRect.width) <= Mathf.Max(ClickRiseRatio, 0.01f * musicRect.width)
                      && Mathf.Abs(soundRect.height - musicRect.height) <= 0.5f
                      && Mathf.Abs(soundRect.y - musicRect.y) <= 0.5f && musicRect.xMin > soundRect.xMax,
                    string.Format("Sounds and Music split the row in half, at one height (Sounds {0:0.0}×{1:0.0} at {2:0}, Music {3:0.0}×{4:0.0} at {5:0})",
                        soundRect.width, soundRect.height, soundRect.x, musicRect.width, musicRect.height, musicRect.x));
                Button plantsRow = hud.DevPanelElement.Q<Button>(null, "plants-toggle");
                Button animalsRow = hud.DevPanelElement.Q<Button>(null, "animals-toggle");
                // The left edge to compare against comes from Animals when it is displayed,
                // otherwise from Plants, and falls back to Sounds' own edge.
                float rankLeft = animalsRow != null && Displayed(animalsRow) ? animalsRow.worldBound.xMin
                    : plantsRow != null ? plantsRow.worldBound.xMin : soundRect.xMin;
                // The Plants button must exist, and its right edge must meet Music's right edge
                // within ClickRiseRatio.
                Check(plantsRow != null
                      && Mathf.Abs(rankLeft - soundRect.xMin) <= ClickRiseRatio
                      && Mathf.Abs(plantsRow.worldBound.xMax - musicRect.xMax) <= ClickRiseRatio,
                    "the row lines up with the Animals and Plants row above it");

                yield return Gate("music-01-split-row");
                yield return Press(soundsRow, "▶ Sounds");
                // The Sounds pull-out is closed through the property rather than by a press, then
                // given time to settle, so only the Music pull-out is open for the rest of the
                // test.
                Check(hud.SoundsPanelOpen && soundsRow.text == "▼ Sounds", "▶ Sounds opens today's Sounds playing pull-out");
                hud.SoundsPanelOpen = false;
                yield return Settle();
                yield return Press(musicRow, "▶ Music");
                Check(hud.MusicPanelOpen && musicRow.text == "▼ Music",
                    "▶ Music opens its pull-out");
                (VisualElement panel, ScrollView scroll) = hud.PullOutForTest("music");
                // Without a pull-out nothing further can be checked; the finally block still
                // restores the settings.
                if (panel == null) yield break;
                Label title = Q<Label>("music-title"), note = Q<Label>("music-next-line");
                Toggle follow = panel.Q<Toggle>("music-follow");
                Button pause = panel.Q<Button>("music-play"),
                    previous = panel.Q<Button>("music-previous"), skip = panel.Q<Button>("music-next");
                // The rows are collected in the scroll view's order, which the next check compares
                // against the list.
                List<Button> rows = scroll.Query<Button>(null, "music-row").ToList();
                Button Row(string clip) => rows.FirstOrDefault(r => RowClip(r) == clip);
                // Lit: the clip's row marked playing, and no other.
                bool RowLit(string clip) => rows.All(r => IsPlayingRow(r) == (RowClip(r) == clip));
                // The comparison is by clip and in order, so a missing, extra or misplaced row
                // fails it.
                Check(rows.Select(RowClip).SequenceEqual(tracks.Select(TrackClip)),
                    "the list holds every track of music.json, morning to night, then the globe song ("
                    + string.Join(", ", rows.Select(RowTitle)) + ")");

                // The player shows the playing track, its group and its time.
                string time = panel.Q<Label>(null, "music-time")?.text ?? "";
                // The group label must match groupsText of the first catalog track with the
                // playing clip, and the time must read like "1:07 / 3:42".
                Check(title?.text == TitleOf(afternoon)
                      && panel.Q<Label>(null, "music-group")?.text
                      == catalog.all.FirstOrDefault(track => track.clip == afternoon)?.groupsText
                      && Regex.IsMatch(time, @"^\d+:\d\d / \d+:\d\d$"),
                    "the player shows the track now, its group and its time (" + title?.text + ", "
                    + panel.Q<Label>(null, "music-group")?.text + ", " + time + ")");
                Check(RowLit(afternoon), "its row is lit, and only its row");
                // While following, the next line names the hour's group rather than a particular
                // track.
                Check(follow != null && follow.value && note?.text == "Next: an afternoon track",
                    "Follow the time of day is on, and the next track comes from the hour's group (" + note?.text + ")");
                Check(pause != null && previous != null && skip != null && pause.enabledSelf,
                    "Previous, Pause and Next are there, and on");
                // The Music switch stands on top, above the track, the title under it.
                Toggle musicSwitch = panel.Q<Toggle>("music-switch");
                VisualElement musicColumn = musicSwitch?.parent;
                // The bottom of the switch's column must lie at or above the top of the title,
                // within half a unit, and the column must carry a "Music" label.
                Check(musicSwitch != null && musicSwitch.value
                      && musicColumn.Q<Label>(null, "dev-label")?.text == "Music"
                      && title != null && musicColumn.worldBound.yMax <= title.worldBound.yMin + 0.5f,
                    "the Music switch stands on top, above the track, and shows the music on ("
                    + (musicSwitch == null ? "none" : musicSwitch.value ? "on" : "off") + ")");

                yield return Gate("music-02-player");

                // A row plays its track, and Follow the time of day goes off.
                yield return Press(Row(picked.clip), "the " + picked.title + " row");
                // Follow is read straight after the press, before the cross-fade finishes, so the
                // switch-off must happen at once.
                Check(!choice.Follow && !follow.value, "picking a track turns Follow the time of day off");
                Check(music.On, "the Dev player leaves Settings' Music switch as it was");
                // The cross-fade gets its full length plus four seconds before the playing track
                // is read.
                yield return WaitForTrack(picked.clip, catalog.crossFade + 4f);
                Check(music.Playing == picked.clip && title.text == picked.title && RowLit(picked.clip),
                    "the picked track cross-fades in, and the player shows it (" + (music.Playing ?? "nothing") + ", " + title.text + ")");
                // The picked track is second-last in the list, so while not following the next
                // line must name the last track.
                Check(note.text == "Next: " + last.title,
                    "not following, the next track is the next in the list (" + note.text + ")");

                // Next goes at once; a second quick press keeps up, round to the first track.
                yield return Press(skip, "Next");
                // music.Track changes at the press even though the audio still cross-fades, so
                // Next is checked without waiting.
                Check(music.Track == last && title.text == last.title,
                    "Next goes to the next track at once (" + title.text + ")");
                yield return Press(skip, "Next again");
                // From the last track a second Next wraps round to index 0.
                Check(music.Track == firstTrack,
                    "a second quick Next keeps up, round to the first track (" + music.Track?.clip + ")");
                yield return WaitForTrack(firstTrack.clip, catalog.crossFade + 4f);
                Check(music.Playing == firstTrack.clip && RowLit(firstTrack.clip),
                    "the last track pressed plays (" + (music.Playing ?? "nothing") + ")");

                // Previous: a few seconds in, it starts the track again; near its start, it goes
                // back a track, round to the last.
                yield return WaitFor(() => music.Elapsed > 2.5f, 5f);
                // Previous is pressed only after 2.5 s of play (waiting up to 5 s), so it counts
                // as late in the track.
                float midwayElapsed = music.Elapsed;
                yield return Press(previous, "Previous, later in the track");
                Check(music.Track == firstTrack, "Previous " + Num(midwayElapsed, "0.0") + " s into a track starts it again (" + music.Track?.clip + ")");
                // The restart is confirmed once IsAt reports the first track, and then elapsed
                // time must be under three seconds.
                yield return WaitFor(() => IsAt(firstTrack), catalog.crossFade + 2f);
                Check(music.Elapsed < 3f, "the track starts again from its start (" + Num(music.Elapsed, "0.0") + " s)");
                // Pressed again while elapsed is still under three seconds, Previous steps back,
                // and from the first track that wraps round to the last.
                yield return Press(previous, "Previous, early in the track");
                Check(music.Track == last, "Previous early in a track goes back a track, round to the last (" + music.Track?.clip + ")");
                yield return WaitForTrack(last.clip, catalog.crossFade + 4f);

                // Pause holds the track where it stood, and Play resumes it there.
                yield return Press(pause, "Pause");
                // Real-time seconds give the fade-out 0.6 s, independent of the game's time scale.
                yield return new WaitForSecondsRealtime(0.6f);
                float pausedAt = music.Elapsed;
                // A paused player is Held, has no playing clip and its first volume is at zero;
                // the play icon then carries the hidden class.
                Check(choice.Held && music.Playing == null && music.Volumes.Item1 <= 0f
                      && pause.Q(null, "music-icon").ClassListContains("hidden"),
                    "Pause fades the music out, and the button shows Play (" + (music.Playing ?? "silent") + ")");
                Check(music.On, "Pause leaves Settings' Music switch on");
                yield return Gate("music-04-paused");
                yield return Press(pause, "Play");
                yield return WaitFor(Resumed, 3f);
                // Resuming is allowed to land up to 0.1 s before the paused position.
                Check(!choice.Held && music.Playing == last.clip && music.Elapsed >= pausedAt - 0.1f,
                    "Play resumes the same track where it paused (" + (music.Playing ?? "nothing") + " at "
                    + Num(music.Elapsed, "0.0") + " s, paused at " + Num(pausedAt, "0.0") + " s)");

                // Follow on again: the next track comes from the hour's group, the playing one goes on.
                yield return Press(follow, "Follow the time of day");
                // Turning Follow back on shows the hour's group as the next source.
                Check(choice.Follow && follow.value && note.text == "Next: an afternoon track",
                    "Follow on: the next track comes from the hour's group (" + note.text + ")");
                // Follow going back on does not cut off the last track, even though it is not an
                // afternoon track.
                Check(music.Playing == last.clip, "the track playing goes on (r1045)");
                yield return Press(pause, "Pause, following the time of day");
                yield return new WaitForSecondsRealtime(0.6f);
                float pausedFollowing = music.Elapsed;
                yield return Press(pause, "Play, following the time of day");
                yield return WaitFor(ResumedFollowing, 3f);
                // With Follow on, resuming at 14:00 must return to the same last track within
                // three seconds of the pause point; the hour's group must not replace it.
                Check(music.Playing == last.clip && music.Elapsed >= pausedFollowing - 0.1f
                      && music.Elapsed < pausedFollowing + 3f,
                    "with Follow on, Play resumes the " + last.group.id + " track where it paused at 14:00 ("
                    + (music.Playing ?? "nothing") + " at " + Num(music.Elapsed, "0.0") + " s, paused at "
                    + Num(pausedFollowing, "0.0") + " s)");
                // At the track's end the hour's next track follows; the test seeks near the end.
                Check(music.SeekNearEndForTest(ClickRiseRatio), "the track moves near its end (the test's shortcut)");
                // After the seek, the track's end and the hour's next afternoon track get eight
                // seconds.
                yield return WaitForGroup("afternoon", 8f);
                Check(InGroup(music.Playing, "afternoon") && RowLit(music.Playing),
                    "at its end the hour's track follows (" + (music.Playing ?? "nothing") + ")");

                // The Music switch is Settings' Music: off, the player silences; on, it plays again.
                if (musicSwitch == null) yield break;
                Label musicNote = panel.Q<Label>("music-note");
                // The Music switch is the same setting as Settings' Music, so turning it off
                // clears music.On as well.
                yield return Press(musicSwitch, "the Music switch, off");
                Check(!music.On && !musicSwitch.value,
                    "a press on the Music switch turns the Settings music off");
                // With the music off the controls and the rows are disabled, and the music-note
                // label must stay hidden rather than repeat what the switch shows.
                Check(!pause.enabledSelf && !Row(picked.clip).enabledSelf
                      && musicNote != null && !Displayed(musicNote),
                    "with the music off the controls are off, and no line repeats what the switch shows ("
                    + (musicNote == null || !Displayed(musicNote) ? "no line" : musicNote.text) + ")");
                // The fade-out gets the list's fadeOut plus ClickRiseRatio seconds.
                yield return WaitFor(() => music.Playing == null,
                    catalog.fadeOut + ClickRiseRatio);
                Check(music.Playing == null && music.Volumes.Item1 <= 0f,
                    "the music fades out within the list's fadeOut (" + (music.Playing ?? "silent")
                    + ", fadeOut " + Num(catalog.fadeOut, "0.#") + " s)");
                yield return Gate("music-05-off");

                // Settings' switch is the same: on, and the pull-out shows it; off again; then the
                // Music switch turns it back on.
                yield return PressSettingsMusic(false, true);
                yield return BackToMusicPanel(true);
                Check(music.On && musicSwitch.value && pause.enabledSelf,
                    "after Settings' On the Music pull-out opens with its switch on, and the controls on");
                yield return WaitForGroup("afternoon", catalog.fadeIn + 6f);
                Check(InGroup(music.Playing, "afternoon"),
                    "after Settings' On the music plays again (" + (music.Playing ?? "nothing") + ")");
                // This second Settings press must leave the music off, with the switch and Pause
                // following it.
                yield return PressSettingsMusic(true, false);
                yield return BackToMusicPanel(true);
                Check(!music.On && !musicSwitch.value && !pause.enabledSelf,
                    "after Settings' Off the Music pull-out opens with its switch off");
                // The pull-out's own switch then brings the music back, which must enable the
                // controls again.
                yield return Press(musicSwitch, "the Music switch, on");
                Check(music.On && musicSwitch.value && pause.enabledSelf,
                    "a second press turns the music on, and the controls with it");
                yield return WaitForGroup("afternoon", catalog.fadeIn + 6f);
                Check(InGroup(music.Playing, "afternoon"),
                    "after the switch's second press the music plays again (" + (music.Playing ?? "nothing") + ")");
                // A last Settings press and a return to the pull-out before the touch checks and
                // the close; no check reads their result.
                yield return PressSettingsMusic(true, null);
                yield return BackToMusicPanel(false);

                if (touch)
                {
                    // By touch the pull-out stays inside the window, every button is tall enough to
                    // tap, and the list stands beside the player.
                    Rect pullOut = panel.worldBound;
                    // The pull-out must fit inside the root's bounds, with half a unit of
                    // tolerance on every side.
                    Check(pullOut.xMin >= -0.5f && pullOut.yMin >= -0.5f
                          && pullOut.xMax <= root.worldBound.xMax + 0.5f && pullOut.yMax <= root.worldBound.yMax + 0.5f,
                        string.Format("the Music pull-out stands inside the window on the touch layout ({0} in {1})",
                            pullOut, root.worldBound));
                    // Previous, Pause, Next and every row are tested for height; the message
                    // reports the size of each one that is too short.
                    List<Button> small = new[] { pause, previous, skip }.Concat(rows).Where(TooShortForTouch).ToList();
                    Check(small.Count == 0,
                        "every button is at least 44 pt tall by touch (" + string.Join(", ", small.Select(ButtonSize)) + ")");
                    ScrollView list = panel.Q<ScrollView>(null, "music-scroll");
                    // A missing list or now column gives an empty rectangle, which fails the
                    // height and width conditions below.
                    Rect view = list == null ? Rect.zero : list.contentViewport.worldBound;
                    VisualElement now = panel.Q(null, "music-now");
                    Rect nowRect = now == null ? Rect.zero : now.worldBound;
                    // Only rows lying wholly inside the list's viewport are counted.
                    int whole = rows.Count(row => WholeIn(row, view));
                    Button playingRow = rows.FirstOrDefault(IsPlayingRow);
                    // The list must start at or right of the now column's right edge, and must
                    // show at least four whole rows, or all of them when there are fewer; with
                    // three rows, all three must be whole. The playing row must be whole as well.
                    Check(view.height > 0f && nowRect.width > 0f && view.xMin >= nowRect.xMax - 0.5f
                          && whole >= Mathf.Min(4, rows.Count) && playingRow != null && WholeIn(playingRow, view),
                        string.Format("by touch the list stands beside the player, with the playing row and at least four rows whole ({0} of {1} whole, list {2:0} pt tall, playing row {3})",
                            whole, rows.Count, view.height,
                            playingRow == null || !WholeIn(playingRow, view) ? "cut" : "whole"));
                    Rect switchRow = musicColumn.worldBound;
                    // A 39.5 limit lets a row of 40 points pass despite rounding.
                    Check(nowRect.yMax <= pullOut.yMax + 0.5f && switchRow.height >= 39.5f,
                        string.Format("by touch the column with the Music switch ends inside the pull-out, the switch's row 40 pt tall or more (column to {0:0}, pull-out to {1:0}, row {2:0} pt)",
                            nowRect.yMax, pullOut.yMax, switchRow.height));
                    yield return Gate("music-03-touch");
                }

                // × closes the pull-out.
                yield return Press(panel.Q("dev-music-close"), "the Music pull-out's ×");
                // The close must also reset the button's arrow back to ▶.
                Check(!hud.MusicPanelOpen && musicRow.text == "▶ Music", "× closes the Music pull-out");
            }
            finally
            {
                // Follow and Held are reset to following and not paused whatever they were before,
                // while the switches and the hour get their saved values.
                choice.Follow = true;
                choice.Held = false;
                music.On = musicWasOn;
                controller.SoundOn = soundWasOn;
                lighting.hour = hourWas;
                lighting.advanceTime = advanceWas;
                // The saved hour only shows once Apply runs, after advanceTime is restored.
                lighting.Apply();
                // The Music pull-out is always closed, but the Dev panel is closed only when the
                // test found it closed.
                hud.MusicPanelOpen = false;
                if (!devWasOpen) hud.DevPanelOpen = false;
            }

            IEnumerator Gate(string name)
            {
                hud.ForceRefresh();
                yield return Frames(3);
                yield return Snapshot(name + "-" + (touch ? touchLayout : "desktop"));
            }
            bool InGroup(string clip, string group) =>
                clip != null && catalog.groups.FirstOrDefault(g => g.id == group)?.tracks.Any(t => t.clip == clip) == true;
            IEnumerator WaitForGroup(string group, float seconds) => WaitFor(() => InGroup(music.Playing, group), seconds);
            IEnumerator WaitForTrack(string clip, float seconds) => WaitFor(() => music.Playing == clip, seconds);
            string TitleOf(string clip) => catalog.all.FirstOrDefault(t => t.clip == clip)?.title;
            string RowClip(Button row) => row.name.StartsWith("music-row-") ? row.name.Substring("music-row-".Length) : null;
            string TrackClip(MusicCatalog.Track track) => track.clip;
            string RowTitle(Button row) => row.Q<Label>(null, "music-row-title")?.text;
            bool IsPlayingRow(Button row) => row.ClassListContains("music-playing");
            // Playing the track again from its start, not where Previous found it.
            bool IsAt(MusicCatalog.Track track) => music.Playing == track.clip && music.Elapsed < 3f;
            bool Resumed() => !choice.Held && music.Playing != null;
            bool ResumedFollowing() => music.Playing != null;
            bool TooShortForTouch(Button button) => button.worldBound.height < 44f;
            string ButtonSize(Button button) => $"{button.text} {button.worldBound.width:0}×{button.worldBound.height:0}";
            // Wholly within the view's height, half a unit of slack each way.
            bool WholeIn(VisualElement e, Rect view) => e.worldBound.yMin >= view.yMin - 0.5f && e.worldBound.yMax <= view.yMax + 0.5f;
            // Settings' Music: checks it shows the switch's state and, if asked, sets it there.
            IEnumerator PressSettingsMusic(bool shows, bool? set)
            {
                if (touch) hud.OpenSettingsPageForTest(); else hud.OpenSettingsForTest();
                yield return Frames(3);
                string what = touch ? "the Settings page" : "the Settings dialog", word = shows ? "On" : "Off";
                VisualElement pressed = null;
                if (touch)
                {
                    VisualElement page = Q("settings-music");
                    if (page != null) yield return ScrollIntoView(page);
                    Check(page != null && page.ClassListContains("on") == shows, $"{what}'s Music switch shows {word}, as the Dev switch does");
                    if (page != null && set.HasValue && set.Value != shows) pressed = page;
                }
                else
                {
                    VisualElement off = Q("settings-music-off"), on = Q("settings-music-on");
                    if (off != null) yield return ScrollIntoView(off);
                    Check(off != null && on != null && on.ClassListContains("active") == shows && off.ClassListContains("active") != shows,
                        $"{what}'s Music choice shows {word}, as the Dev switch does");
                    if (off != null && on != null && set.HasValue) pressed = set.Value ? on : off;
                }
                if (pressed != null)
                {
                    InterfaceClick.Click(pressed, EventModifiers.None, 1);
                    yield return Frames(2);
                }
                if (set.HasValue)
                    Check(music.On == set.Value, $"{what}'s {(set.Value ? "On" : "Off")} turns the music {(set.Value ? "on" : "off")}");
                hud.CloseDialogsForTest();
                yield return Frames(2);
            }
            // The Dev panel and its Music pull-out opened again after Settings.
            IEnumerator BackToMusicPanel(bool check)
            {
                if (touch) hud.OpenPhoneDeveloperForTest();
                else if (!hud.DevPanelOpen) yield return PlayerClick(root.Q<Button>(null, "dev-toggle"), "Dev");
                yield return Settle();
                if (!hud.MusicPanelOpen) yield return Press(hud.DevPanelElement.Q<Button>(null, "music-toggle"), "▶ Music");
                if (check) Check(hud.MusicPanelOpen, "the Music pull-out opens again after Settings");
            }
        }

        /// <summary>The tracks of the game's music list, once the player has it.</summary>
        static List<MusicCatalog.Track> Music => MusicPlayer.Current?.Catalog?.all;
    }
}
