/*
 * Builds and refreshes three parts of a developer panel on the Hud class. Config files are read
 * from folders off the main thread by ReadGameplayFiles, then ShowGameplayFiles parses, hashes and
 * lists them as cards. A double press on a card uploads the file, and the file becomes the active
 * config only when the server's reply names the same SHA-256 and the same dialog and session are
 * still current. The music pull-out is built once and kept in step with the current MusicPlayer by
 * RefreshMusicPanel, which rebuilds track rows only when the catalog object changes and rewrites
 * each label only when its value changes. The plants pull-out builds a trees section and four
 * sliders for one plant's look.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Live;
using Torlavex.Play;

namespace Torlavex.UI
{
public sealed partial class Hud : MonoBehaviour, IFieldProjector
{
    /// <summary>Fill the open file list. Called with the folders read off the world thread and
    /// the contents already read, so this only builds rows.</summary>
    private void ShowGameplayFiles(List<(string? Path, DateTime Time, byte[]? Bytes, string? Note)> found)
    {
        var files = new List<GameplayFile>();
        var notes = new List<string>();
        foreach (var (path, time, bytes, note) in found)
        {
            // Only a folder error arrives with a null path, and ReadGameplayFiles always gives
            // that case a note, which is why note! holds here.
            if (path == null) { notes.Add(note!); continue; }   // a folder that couldn't be read
            // Name starts as the bare file name and Problem as the read error; both change below
            // only when the bytes were read.
            var file = new GameplayFile { Path = path, Modified = time, Bytes = bytes, Name = System.IO.Path.GetFileName(path), Problem = note };
            if (bytes != null)
            {
                var (config, reason) = GameplayConfig.Read(bytes);
                // When Read accepts the bytes, the card shows the config's own name; otherwise the
                // parse reason replaces Problem and the card is unusable.
                if (config != null) file.Name = config.Name; else file.Problem = $"This config can't be used: {reason}.";
                using var hasher = System.Security.Cryptography.SHA256.Create();
                // Lowercase hex, 64 characters for SHA-256, computed even for a config that failed
                // to parse; the upload compares the server's reply against this exact string.
                file.Sha256 = string.Concat(hasher.ComputeHash(bytes).Select(b => b.ToString("x2")));
            }
            files.Add(file);
        }
        // Newest first across all folders together, not folder by folder.
        gameplayFiles = files.OrderByDescending(f => f.Modified).ToList();
        // A selection survives a refresh only while its path is still listed; otherwise the newest
        // usable file is selected, or null when no file is usable.
        if (gameplayFiles.All(f => f.Path != selectedGameplayFile))
            selectedGameplayFile = gameplayFiles.FirstOrDefault(f => f.Problem == null)?.Path;
        gameplayFileList.Clear();
        // Folder errors go above the cards, so they stay visible even when no file was found.
        foreach (var note in notes) Text(gameplayFileList, note, "dialog-text", "gameplay-problem");
        if (gameplayFiles.Count == 0) Text(gameplayFileList, "No gameplay config files here. Export one from the admin page, or copy a .json config into one of these folders.", "dialog-text");
        foreach (var file in gameplayFiles)
        {
            var chosen = file;
            // A press goes through PressGameplayFile, which handles both selection and the double
            // press.
            var card = Btn(gameplayFileList, "", () => PressGameplayFile(chosen), "datafile-card", "gameplay-file");
            // The path on the card lets PressGameplayFile move the selected mark between existing
            // cards without rebuilding the list.
            card.userData = file.Path;
            card.EnableInClassList("selected", file.Path == selectedGameplayFile);
            card.EnableInClassList("datafile-unreadable", file.Problem != null);
            Text(card, file.Name, "datafile-name", "w7");
            // The time is shown in local time, and the hash is cut to its first 8 hex characters,
            // which is safe because the full string is always 64.
            var detail = Path.GetFileName(file.Path) + " · " + file.Modified.ToLocalTime().ToString("MMM d, h:mm tt", SiteRules.Numbers)
                + (file.Sha256 != null ? " · " + file.Sha256[..8] : "");
            Text(card, file.Problem == null ? detail : detail + "\n" + file.Problem, "datafile-detail");
        }
        // The dialog was built before the list had anything in it; hang it off the refreshed box.
        if (gameplayLoadDialog != null)
        {
            SetPicking(gameplayLoadDialog.Box);
            gameplayLoadDialog.Box.pickingMode = PickingMode.Position;   // the frame keeps clicks away from the window behind
            UiFonts.Apply(gameplayLoadDialog.Box);
            // Refresh, when the dialog has one, runs after the rows are rebuilt so it sees the new
            // selection.
            gameplayLoadDialog.Refresh?.Invoke();
        }
        dirty = true;
    }

    /// <summary>The folders on a worker thread: GetFiles and a read of every candidate would stall the frame on a
    /// network drive. Nothing here touches the world or the UI.</summary>
    private static List<(string? Path, DateTime Time, byte[]? Bytes, string? Note)> ReadGameplayFiles(IReadOnlyList<string> folders)
    {
        // keep caps each folder at its 40 most recently written .json files; fileCeiling skips any
        // file over 262,144 bytes without reading it.
        const int keep = 40, fileCeiling = 256 * 1024;
        var found = new List<(string?, DateTime, byte[]?, string?)>();
        foreach (var folder in folders)
        {
            // A missing folder is skipped with no note, unlike one whose listing throws.
            if (!System.IO.Directory.Exists(folder)) continue;
            FileInfo[] files;
            try { files = new DirectoryInfo(folder).GetFiles("*.json"); }
            catch (Exception e) { found.Add((null, default, null, folder + " can't be read: " + e.Message)); continue; }
            // The cap is applied before the size and marker checks, so 40 newer unrelated .json
            // files in a folder hide any older configs there.
            foreach (var file in files.OrderByDescending(f => f.LastWriteTimeUtc).Take(keep))
            {
                if (file.Length > fileCeiling) continue;
                try
                {
                    var bytes = File.ReadAllBytes(file.FullName);
                    // The whole file is decoded as UTF-8 and searched for the marker text; a file
                    // without it is dropped with no note, while a read failure still yields a row
                    // with null bytes and a note.
                    if (!System.Text.Encoding.UTF8.GetString(bytes).Contains("torlavexation-gameplay-config")) continue;   // someone's unrelated .json
                    found.Add((file.FullName, file.LastWriteTimeUtc, bytes, null));
                }
                catch (Exception e) { found.Add((file.FullName, file.LastWriteTimeUtc, null, "This file can't be read: " + e.Message)); }
            }
        }
        return found;
    }
    /// <summary>
    /// Null when nothing is selected or when the selected path has left the list.
    /// </summary>
    private GameplayFile? SelectedGameplayFile() => gameplayFiles.FirstOrDefault(f => f.Path == selectedGameplayFile);

    /// <summary>Select the config, and upload it when that selects it (the second press of the double-press).</summary>
    private void PressGameplayFile(GameplayFile file)
    {
        // A double press is the same path within 0.4 s of unscaled time, so it still works while
        // game time is paused.
        bool doublePress = lastGameplayFilePress.Path == file.Path && Time.unscaledTime - lastGameplayFilePress.When < 0.4f;
        // After a double press the memory is cleared, so a third quick press starts a new pair
        // instead of uploading again.
        lastGameplayFilePress = doublePress ? (null, 0) : (file.Path, Time.unscaledTime);
        selectedGameplayFile = file.Path;
        // Only the selected class moves among the existing cards; the null check allows a press
        // before the list is built.
        gameplayFileList?.Query<Button>(null, "gameplay-file").ForEach(card => card.EnableInClassList("selected", card.userData as string == file.Path));
        gameplayLoadDialog?.Refresh?.Invoke();
        // Uploads only a usable file and never during another upload; the task is discarded
        // because UploadGameplayConfig reports its own failures.
        if (doublePress && file.Problem == null && !gameplayUploading) _ = UploadGameplayConfig(file);
    }

    /// <summary>
    /// Runs one upload at a time: gameplayUploading is set before the request and cleared in
    /// finally on every exit from the try, including the early returns inside it; the not-connected
    /// return comes before the flag is set.
    /// </summary>
    private async Task UploadGameplayConfig(GameplayFile file)
    {
        // The session and dialog are captured before the await so the code can tell afterwards
        // whether either was replaced while the request was out.
        var session = controller.Session;
        if (session?.Client == null) { ShowGameplayLoadStatus("Not connected to a world server.", true); return; }
        var dialog = gameplayLoadDialog;
        gameplayUploading = true;
        dialog?.Refresh?.Invoke();
        ShowGameplayLoadStatus("Uploading " + file.Name + "…", false);
        try
        {
            // file.Bytes is not null here because only a file with no Problem is uploaded, and
            // Problem is null only when the bytes were read; cancelling Stopping ends in the
            // OperationCanceledException handler.
            var reply = await session.Client.PutBytesAsync("gameplay-configs", file.Bytes!, "application/json", session.Stopping);
            // Unity's equality makes a destroyed component compare equal to null, so this stops
            // before touching a torn-down UI.
            if (this == null) return;                      // the scene closed mid-upload
            var id = (string?)reply?["sha256"];
            // A missing id or any id other than the locally computed hash is thrown and reported
            // by the general handler below, so a mismatched file is never chosen.
            if (id != file.Sha256) throw new InvalidOperationException("the server named " + (id ?? "no id") + " for a file whose SHA-256 is " + file.Sha256);
            gameplayConfigsVersion++;                      // the list re-reads the next time the dialog is opened
            LoadGameplayConfigList();
            // The double-press chooses it. If the dialog has gone (another open or a close while the connection was busy),
            // or the connection it was built for is not the one on screen any more, the file is on the server either way:
            // say so and leave the choice to the dialog, instead of choosing against a close that never came.
            if (gameplayLoadDialog != dialog || controller.Session != session)
            { ShowGameplayStatus("Uploaded " + file.Name + " (" + id![..8] + ") but did not choose it: the dialog closed first. Choose it in the list.", false); return; }
            // Reached only when the same dialog and session are still current.
            var (ok, version, reason) = ProgressionState.ChooseConfig(id);   // adopt it: the player is inside its windows
            if (!ok)
            {
                ShowGameplayLoadStatus($"Uploaded {file.Name}, but it can't be chosen: {GameplayReason(reason)} ({reason})", true);
                GameplayProblem("Choose " + file.Name, reason!);               // and into the tab's book, all the same
                return;
            }
            GameplaySent(version!, "Choose " + file.Name,
                "Uploaded " + file.Name + " (" + id![..8] + "). Choosing it…",
                "Config in force: " + file.Name + " · " + id![..8] + ".");   // the record repeats on Player when the server confirms
            // The dialog closes only on success; on every failure it stays open with its status
            // line showing the problem.
            CloseDialog(dialog);
        }
        catch (OperationCanceledException) { ShowGameplayLoadStatus("The world closed before the upload finished.", true); }
        catch (Exception e)
        {
            // The same destroyed-component check as after the await, since the exception may come
            // after the scene closed.
            if (this == null) return;
            // A failure is reported in the dialog, on the tab's status line and in a toast, and
            // the full exception goes to the log as a warning.
            var message = file.Name + " wasn't loaded: " + e.Message;
            ShowGameplayLoadStatus(message, true);
            ShowGameplayStatus(message, true);
            Toast?.Show(message, 6);
            Debug.LogWarning($"Dev › Player › Load file…: upload of {file.Path} failed: {e}");
        }
        finally
        {
            // Cleared on every exit so PressGameplayFile accepts the next double press.
            gameplayUploading = false;
            if (this != null) { gameplayLoadDialog?.Refresh?.Invoke(); dirty = true; }
        }
    }

    /// <summary>
    /// Does nothing before the dialog's status label exists; problem toggles the same class the
    /// file list uses for unusable entries.
    /// </summary>
    private void ShowGameplayLoadStatus(string? text, bool problem)
    {
        if (gameplayLoadStatus == null) return;
        gameplayLoadStatus.text = text;
        gameplayLoadStatus.EnableInClassList("gameplay-problem", problem);
    }

    /// <summary>Everything the Player tab's wording is built from, as one read: the progression line's text and
    /// problem bit, and the two other lines.</summary>
    public (string? Status, bool StatusProblem, string? Level, string? ConfigLine) GameplayLinesForTest =>
        (gameplayStatus?.text, gameplayStatus?.ClassListContains("gameplay-problem") == true, gameplayLevel?.text, gameplayConfigLine?.text);
    /// <summary>The wording block's own read: what the Player tab says over itself, for a test.</summary>
    public string? PlayerStatusForTest => playerStatus?.text;
    /// <summary>The open picker's root, for a test to read the rows off.</summary>
    public VisualElement? GameplayLoadDialogForTest => gameplayLoadDialog?.Box;
    /// <summary>Choose a config by its id and name, for a test.</summary>
    public void ChooseGameplayConfigForTest(string? sha256, string name) => ChooseGameplayConfig(sha256, name);
    public bool GameplayUploadingForTest => gameplayUploading;
    // ---- Sound & Music -------------------------------------------------------------------
    private void BuildMusicPanel()
    {
        // The panel starts hidden; it opens and closes through MusicPanelOpen.
        musicPanel = Box(overlayLayer, "sounds-panel", "pull-out", "music-panel", "hidden");
        InheritSizing(musicPanel, "dev", Vector2.zero);
        musicPanel.pickingMode = PickingMode.Position;

        var head = Box(musicPanel, "sounds-heading");
        Text(head, "Music", "sounds-title", "mono");
        Box(head, "pull-out-spacer");
        CloseX(head, "dev-music-close", () => MusicPanelOpen = false, "close-x");

        var body = Box(musicPanel, "music-body");
        // Now, pinned above the list: the title, the time, the bar.
        var now = Box(body, "music-now");
        // The Settings music switch, the same one.
        musicSwitch = Check(now, "Music", MusicPlayer.Current?.On == true,
            value => { if (MusicPlayer.Current is MusicPlayer p) p.On = value; RefreshMusicPanel(); }, "dev-toggle-row", "dev-label");
        musicSwitch.name = "music-switch";
        musicSwitch.parent.tooltip = "Music: the same switch as in Settings · saved on this device";
        musicTitle = Text(now, "", "music-title"); musicTitle.name = "music-title";
        var line = Box(now, "music-line");
        musicGroup = Text(line, "", "music-group");
        musicTime = Text(line, "", "music-time", "mono");
        var bar = Box(now, "music-bar");
        musicFill = Box(bar, "music-bar-fill");
        var transport = Box(now, "music-transport");
        musicPrevious = TransportButton(transport, "music-previous", "Previous track · after 3 s, this track from its start", MusicPrevious, DrawPrevious);
        musicPlay = TransportButton(transport, "music-play", "Play or pause the music · the Music switch stays as it is", MusicPlayPause, DrawPause);
        // The pause icon is the first child TransportButton added; the play icon is added second
        // and starts hidden, and RefreshMusicPanel swaps the two by Held.
        musicPauseIcon = musicPlay.ElementAt(0);
        musicPlayIcon = TransportIcon(musicPlay, DrawPlay);
        musicPlayIcon.AddToClassList("hidden");
        musicNext = TransportButton(transport, "music-next", "Next track in the list", MusicNext, DrawNext);
        // Following the time of day, as a check (a pick turns it off), under the transport.
        musicFollow = Check(now, "Follow the time of day", true,
            value => { if (MusicPlayer.Current?.Choice is MusicChoice c) c.Follow = value; RefreshMusicPanel(); }, "dev-toggle-row", "dev-label");
        musicFollow.name = "music-follow";
        musicFollow.parent.tooltip = "On: the music follows the time of day, as in the game · picking a track turns it off";
        musicNextLine = Text(now, "", "music-next-line");
        musicNextLine.name = "music-next-line";
        musicNote = Text(now, "", "music-note", "hidden");
        musicNote.name = "music-note";
        // The rows, in the scroll area under the time: the controls above do not scroll away.
        musicScroll = new ScrollView(ScrollViewMode.Vertical);
        musicScroll.AddToClassList("pull-out-scroll");
        musicScroll.AddToClassList("music-scroll");
        body.Add(musicScroll);
        musicRows = Box(musicScroll, "pull-out-rows", "music-rows");
    }

    /// <summary>A transport button with its icon drawn inside it.</summary>
    private Button TransportButton(VisualElement parent, string name, string tip, Action click, Action<Painter2D, float> draw)
    {
        // The label is empty: the vector icon is the button's only content.
        var button = Btn(parent, "", click, "dev-button", "music-transport-button");
        button.name = name; button.tooltip = tip;
        TransportIcon(button, draw);
        return button;
    }
    private static VisualElement TransportIcon(VisualElement button, Action<Painter2D, float> draw)
    {
        // Each icon is 16 units and drawn in MusicIconColor.
        var icon = new VectorIcon(16, draw) { Stroke = MusicIconColor };
        icon.AddToClassList("music-icon");
        button.Add(icon);
        return icon;
    }
    /// <summary>
    /// Scales a point on the icon grid by s, the factor the draw callback receives.
    /// </summary>
    private static Vector2 MusicPoint(float x, float y, float s) => new Vector2(x * s, y * s);
    /// <summary>One filled shape of x y pairs.</summary>
    private static void FillShape(Painter2D p, float s, params float[] xy)
    {
        // The fill takes the stroke colour, so every icon is filled in MusicIconColor.
        p.fillColor = p.strokeColor;
        // Expects at least one pair; each further pair adds a line and ClosePath joins the last
        // point to the first, so DrawPlay's three pairs close into a triangle pointing right.
        p.BeginPath(); p.MoveTo(MusicPoint(xy[0], xy[1], s));
        for (int i = 2; i < xy.Length; i += 2) p.LineTo(MusicPoint(xy[i], xy[i + 1], s));
        p.ClosePath(); p.Fill();
    }
    private static void DrawPlay(Painter2D p, float s) => FillShape(p, s, 7, 4, 20, 12, 7, 20);
    private static void DrawPause(Painter2D p, float s)
    {
        // Two four-corner rectangles side by side.
        FillShape(p, s, 6, 4, 10, 4, 10, 20, 6, 20);
        FillShape(p, s, 14, 4, 18, 4, 18, 20, 14, 20);
    }
    private static void DrawPrevious(Painter2D p, float s)
    {
        // A bar with a triangle pointing left; DrawNext mirrors it, with the triangle first and
        // the bar on the right.
        FillShape(p, s, 4, 5, 7, 5, 7, 19, 4, 19);
        FillShape(p, s, 20, 5, 8, 12, 20, 19);
    }
    private static void DrawNext(Painter2D p, float s)
    {
        FillShape(p, s, 4, 5, 16, 12, 4, 19);
        FillShape(p, s, 17, 5, 20, 5, 20, 19, 17, 19);
    }

    /// <summary>The Music item's place in the quiet column: Sounds over it, the music panel under it. Shown
    /// only when music is available.</summary>
    private void ShowMusicEntry()
    {
        // Nothing to show before the music toggle is built.
        if (musicToggle == null) return;
        bool available = MusicPlayer.Available;
        // Only when a value changes: checks every second, and the tab's list scrolls to the top over every
        // SetVisible, which would then reset the player's place in it.
        if (!musicToggle.ClassListContains("hidden") == available && soundsToggle.ClassListContains("dev-group-gap") == available) return;
        Show(musicToggle, available);
        soundsToggle.EnableInClassList("dev-group-gap", available);
        // Closes the panel when music stops being available, so it never stays open over a hidden
        // toggle.
        if (!available && MusicPanelOpen) MusicPanelOpen = false;
    }
    /// <summary>
    /// The setter passes RefreshMusicPanel, so the panel is brought up to date whenever it opens.
    /// </summary>
    public bool MusicPanelOpen { get => PullOutOpen(musicPanel); set => ShowListPullOut(musicPanel, musicToggle, "Music", value, RefreshMusicPanel); }
    /// <summary>The row of a track, by its clip, for a test.</summary>
    public Button? MusicRow(string clip) { foreach (var (track, row) in musicRowButtons) if (track.clip == clip) return row; return null; }

    /// <summary>Pick a track: play it now, and into the rotation (in a plain season that rotation is just this
    /// track).</summary>
    private void MusicPick(MusicCatalog.Track track)
    {
        // With no player or choice nothing is picked, but the panel still refreshes.
        MusicPlayer.Current?.Choice?.Pick(track);
        RefreshMusicPanel();
    }
    /// <summary>The player's hand on the player: back over the untouched stretch, forward a track, in the order
    /// the switch reads from (the season's own, or that switch off, the whole rotation).</summary>
    private void MusicPrevious()
    {
        // Previous gets the elapsed time as well as the track, so the choice can weigh how far
        // into the track the player is.
        if (MusicPlayer.Current is { } player && player.Choice is { } choice) choice.Previous(player.Track, player.Elapsed);
        RefreshMusicPanel();
    }
    private void MusicNext()
    {
        if (MusicPlayer.Current is { } player && player.Choice is { } choice) choice.Next(player.Track);
        RefreshMusicPanel();
    }
    /// <summary>Play or pause the music; the Music switch stays as it is.</summary>
    private void MusicPlayPause()
    {
        // Only Held flips; the player's On flag and the Music switch are left as they are.
        if (MusicPlayer.Current?.Choice is { } choice) choice.Held = !choice.Held;
        RefreshMusicPanel();
    }
    /// <summary>The rows the catalog is: a selectable column, so more tracks than the pull-out is tall scroll
    /// rather than being cut off; the playing one scrolled into view once (see RefreshMusicPanel).</summary>
    private void BuildMusicRows(MusicCatalog catalog)
    {
        // The catalog is stored so RefreshMusicPanel can compare by reference and rebuild only
        // when a different catalog appears.
        musicRowsOf = catalog;
        musicRows.Clear();
        musicRowButtons.Clear();
        foreach (var track in catalog.all)
        {
            var picked = track;
            var row = Btn(musicRows, "", () => MusicPick(picked), "dev-button", "music-row");
            row.name = "music-row-" + track.clip;
            row.tooltip = "Play this track now";
            var title = Text(row, track.title, "music-row-title");
            var group = Text(row, track.groupsText ?? "", "music-row-group");
            // The labels ignore the pointer so every click on a row lands on its button.
            title.pickingMode = group.pickingMode = PickingMode.Ignore;
            musicRowButtons.Add((track, row));
        }
        // The current line and counter belong to the rows shown: a fresh list of rows is empty, so the next
        // refresh writes them again rather than comparing against the old panel's.
        musicTrackShown = null;
    }
    /// <summary>
    /// Brings the panel in line with the current player; it is called after every control and
    /// repeatedly while open, so each write is kept to values that changed.
    /// </summary>
    private void RefreshMusicPanel()
    {
        if (musicPanel == null) return;
        var player = MusicPlayer.Current;
        var catalog = player?.Catalog;
        // Rows rebuild only for a different catalog object; with no catalog the old rows stay.
        if (catalog != null && musicRowsOf != catalog) BuildMusicRows(catalog);
        var choice = player?.Choice;
        var track = player?.Track;
        // on needs a choice, the player's On flag and the controller's sound; it gates the
        // transport and the rows, while the switch further down ignores sound.
        bool sounded = controller != null && controller.SoundOn, on = choice != null && player!.On && sounded;
        // The now block, edited rather than rewritten: a whole-panel rewrite every refresh (this panel checks
        // every second) ate the scroll wheel before it turned over the rows. Each line writes only on change.
        if (track != musicTrackShown || musicTitle.text.Length == 0)
        {
            musicTrackShown = track;
            musicTitle.text = track?.title ?? "No track";
            musicGroup.text = track?.groupsText ?? "";
            foreach (var (t, row) in musicRowButtons)
            {
                bool sitting = t == track;
                row.EnableInClassList("music-playing", sitting);
                if (sitting) musicScrollTo = row;   // scrolled into view once the column has laid out (below)
            }
            // Setting both to -1 forces the time line to be rewritten for the new track.
            musicSecondsShown = musicLengthShown = -1;
        }
        // Scrolling waits until the viewport has a height, that is until layout has run; the
        // parent check drops a row left over from a replaced catalog.
        if (musicScrollTo != null && musicScroll.contentViewport.layout.height > 0f)
        {
            if (musicScrollTo.parent == musicRows) musicScroll.ScrollTo(musicScrollTo);
            musicScrollTo = null;
        }
        double elapsedD = player?.Elapsed ?? 0, lengthD = player?.Length ?? 0;   // whole seconds only: the digit run is the width claim
        // For example, 125.7 s of 200.4 s gives seconds 125 and length 200, shown as "2:05 /
        // 3:20".
        int seconds = Mathf.FloorToInt((float)elapsedD), length = Mathf.RoundToInt((float)lengthD);
        if (seconds != musicSecondsShown || length != musicLengthShown)
        {
            musicSecondsShown = seconds; musicLengthShown = length;
            // With no known length, a placeholder stands in for the total.
            musicTime.text = track == null ? "" : Clock(seconds) + " / " + (length > 0 ? Clock(length) : "–:––");
        }
        // The bar updates on every refresh as a percentage clamped to 0–100, and sits at zero
        // while the length is unknown.
        musicFill.style.width = Length.Percent(lengthD > 0 ? Mathf.Clamp01((float)(elapsedD / lengthD)) * 100f : 0f);
        bool held = choice?.Held == true;
        Show(musicPauseIcon, !held); Show(musicPlayIcon, held);
        Enable(musicPrevious, on); Enable(musicPlay, on); Enable(musicNext, on);
        foreach (var (_, row) in musicRowButtons) Enable(row, on);
        bool switchOn = choice != null && player!.On;
        // SetValueWithoutNotify keeps this sync from running the callback, which would write the
        // value back to the player.
        if (musicSwitch.value != switchOn) musicSwitch.SetValueWithoutNotify(switchOn);
        Enable(musicSwitch.parent, choice != null);
        Enable(musicFollow.parent, choice != null);
        bool followOn = choice?.Follow ?? true;
        if (musicFollow.value != followOn) musicFollow.SetValueWithoutNotify(followOn);
        var nextGroup = player?.NextGroup;
        // With Follow on, the next track comes from the player's own order; with it off, from the
        // catalog's track after the current one.
        var nextTrack = followOn ? player?.NextInOrder : catalog?.After(track);
        if (nextGroup != musicNextShown || nextTrack != musicNextTrackShown || followOn != musicFollowShown)
        {
            musicNextShown = nextGroup; musicNextTrackShown = nextTrack; musicFollowShown = followOn;
            // Empty when there is no next group; otherwise the track title when one is known, a
            // fixed line for "globe", or the group id with its article, so "ocean" gives "Next: an
            // ocean track".
            musicNextLine.text = nextGroup == null ? "" : nextTrack != null
                ? "Next: " + nextTrack.title
                : nextGroup.id == "globe" ? "Next: the globe song" : "Next: " + Article(nextGroup.id) + " " + nextGroup.id + " track";
        }
        // A missing choice outranks sound being off, so only one note shows at a time.
        string note = choice == null ? "This app has no music."
            : !sounded ? "Sound is off." : "";
        if (musicNote.text != note) musicNote.text = note;
        Show(musicNote, note.Length > 0);
        PlacePullOut(musicPanel, true);
    }
    /// <summary>
    /// SetEnabled runs only when the state actually differs.
    /// </summary>
    private static void Enable(VisualElement element, bool enabled) { if (element.enabledSelf != enabled) element.SetEnabled(enabled); }
    /// <summary>
    /// Minutes are not wrapped into hours: 65 gives "1:05" and 3,725 gives "62:05".
    /// </summary>
    private static string Clock(int seconds) => $"{seconds / 60}:{seconds % 60:00}";
    /// <summary>
    /// Only the first letter is checked, so the article follows spelling, not sound.
    /// </summary>
    private static string Article(string word) => word.Length > 0 && "aeiou".IndexOf(char.ToLowerInvariant(word[0])) >= 0 ? "an" : "a";

    // The plants pull-out: the trees section and one plant's look.
    private void BuildPlantsPanel()
    {
        // ListPullOut returns the rows container and hands back the panel and its scroll view
        // through the out parameters.
        plantsRows = ListPullOut("Plants", "plants-panel", () => PlantsPanelOpen = false, out plantsPanel, out plantsScroll);
        BuildTreesSection(plantsRows);
        PullOutHeading(plantsRows, "Look");
        // One plant's look: the four sliders.
        lookTargetLine = Text(plantsRows, "", "gameplay-line", "look-target");
        // Each slider runs from 0 to 1 and starts at 0.
        lookDroop = new Slider(0, 1f, SliderDirection.Horizontal, 0);
        lookPale = new Slider(0, 1f, SliderDirection.Horizontal, 0);
        lookSaturation = new Slider(0, 1f, SliderDirection.Horizontal, 0);
        lookGloss = new Slider(0, 1f, SliderDirection.Horizontal, 0);
        Slider[] looks = { lookDroop, lookPale, lookSaturation, lookGloss };
        // lookRows is filled in slider order (droop, pale, saturation, gloss), and LookControl
        // receives the index along with the slider.
        for (int i = 0; i < looks.Length; i++) lookRows[i] = LookControl(plantsRows, i, looks[i]);
        lookStateLine = Text(plantsRows, "", "gameplay-line", "look-state");
        // One row: Reset and Keep.
        var reset = Box(plantsRows, "look-actions");
        lookReset = Btn(reset, "Reset", ResetLookOverride, "dev-button", "look-reset");
        lookReset.tooltip = "Back to the look the rules give this plant";
        // Keep is built with no change callback.
        lookKeep = Check(reset, "Keep", false, null, "dev-toggle-row", "dev-label");
        lookKeep.name = "look-keep";
        lookKeep.parent.tooltip = "Keep the override on the plant after it is deselected · until Reset";
        // The status line hangs off the panel rather than the scrolling rows, and it starts
        // hidden.
        plantsStatus = Text(plantsPanel, "", "pull-out-result", "gameplay-status", "hidden");
    }
}
}
