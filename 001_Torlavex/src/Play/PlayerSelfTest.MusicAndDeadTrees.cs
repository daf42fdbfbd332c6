/*
 * Nested helpers of PlayerSelfTest that hold the state and small steps for UI self-checks.
 * ShowsMusic opens settings, reads the music setting and can change it. The small classes wrap one
 * value each so it can be used as a predicate for the music track list or the view band. KoaProbe
 * and DeadTreeScope hold the world view, controller, HUD panel and chosen cells for the plant
 * inspector and dead-tree checks. Coroutines yield frames or realtime waits after each UI action so
 * the HUD can redraw before a Check reads it. Predicates read current state without waiting, so
 * callers can poll them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Torlavex.Play {
  public sealed partial class PlayerSelfTest : MonoBehaviour {
    sealed partial class MusicSettingsScope {
        public PlayerSelfTest test;

        public Torlavex.UI.Hud hud;
        public bool touch;
        // The music playing, and an interface element by name.
        internal Torlavex.Live.MusicPlayer music => Torlavex.Live.MusicPlayer.Current;
        VisualElement Named(string name) => test.InterfaceElement(e => e.name == name);
        // A track's row in the music list.
        internal VisualElement RowOf(string clip) => Named("music-row-" + clip);
        // Whether a clip is one of a music group's tracks.
        internal bool InGroup(string clip, string group) => PlayerSelfTest.ClipInMusicGroup(clip, group, music.Catalog);

      // Opens the settings as a page on a touch device and as a dialog on a mouse one, and reads the music
      // setting there: the switch on the page, the On/Off choice in the dialog.
      internal IEnumerator ShowsMusic(bool shows, bool? @set) {
        if (touch) {
          hud.OpenSettingsPageForTest();
        } else {
          hud.OpenSettingsForTest();
        }
        // Three frames give the newly opened page or dialog time to be built and laid out before
        // its elements are queried.
        yield return PlayerSelfTest.Frames(3);
        var what = touch ? "the Settings page" : "the Settings dialog";
        var word = shows ? "On" : "Off";

        if (touch) {
          var musicSwitch = Named("settings-music");
          if (musicSwitch != null) {
            yield return test.ScrollIntoView(musicSwitch);
          }
          // Passes only when the switch exists and carries the "on" class exactly when shows is
          // true. A missing switch fails the check and skips the click below.
          test.Check(musicSwitch != null && musicSwitch.ClassListContains("on") == shows,
            $"{what}'s Music switch shows {word}, as the Dev switch does");
          // The switch toggles, so it is clicked only when the wanted value differs from what it
          // shows. For example, shows true and set false gives one click, which should turn it
          // off.
          if (musicSwitch != null && @set.HasValue && @set.GetValueOrDefault() != shows) {
            InterfaceClick.Click(musicSwitch, EventModifiers.None, 1);
            yield return PlayerSelfTest.Frames(2);
          }
        } else {
          var off = Named("settings-music-off");
          var on = Named("settings-music-on");
          if (off != null) {
            yield return test.ScrollIntoView(off);
          }
          // Both choices must exist, and "active" must sit on exactly one of them. With shows
          // true, on must be active and off must not be.
          test.Check(
            off != null && on != null && on.ClassListContains("active") == shows
            && !(off.ClassListContains("active") == shows),
            $"{what}'s Music choice shows {word}, as the Dev switch does");
          // Each choice sets a value directly, so the wanted one is clicked even when it already
          // shows as active.
          if (off != null && on != null && @set.HasValue) {
            InterfaceClick.Click(@set.GetValueOrDefault() ? on : off, EventModifiers.None, 1);
            yield return PlayerSelfTest.Frames(2);
          }
        }
        // Reads the music object itself rather than the UI, so a click that restyles the control
        // without changing playback still fails.
        if (@set.HasValue) {
          test.Check(music.On == @set.GetValueOrDefault(),
            $"{what}'s {(@set.GetValueOrDefault() ? "On" : "Off")} turns the music {(@set.GetValueOrDefault() ? "on" : "off")}");
        }
        // Closes everything so the next step starts with no dialog covering the screen.
        hud.CloseDialogsForTest();
        yield return PlayerSelfTest.Frames(2);
      }
    }

    sealed class GroupMatch {
      internal string group;
      internal MusicSettingsScope owner;

      /// <summary>
      /// Holds the group so Plays can be passed where a one-argument predicate is expected. The
      /// answer comes from the owner's zwb.
      /// </summary>
      internal bool Plays(string playing) {
        return this.owner.InGroup(playing, this.group);
      }
    }

    sealed class NamedButtons {
      internal string name;

      internal IEnumerable<Button> In(VisualElement r) {
        // ToList takes a snapshot of the matching buttons at call time, so later changes to the
        // tree do not change what the caller iterates.
        return r.Query<Button>(this.name, null).ToList();
      }
    }

    sealed class TrackRows {
      internal UnityEngine.UIElements.VisualElement panel;
      internal System.Collections.Generic.List<UnityEngine.UIElements.Button> rows;
      internal string afternoon;
      internal Torlavex.Live.MusicCatalog.Track firstTrack;
      internal MusicSettingsScope owner;

      internal Label LabelOf(string name) {
        return this.panel.Q<Label>(name);
      }
      internal bool OnlyPlaying(string clip) {
        // True when every row carries "music-playing" exactly when it is the same object zwk
        // returns for clip. If zwk gives null, no row may be marked.
        return this.rows.All(r => r.ClassListContains("music-playing") == (r == this.owner.RowOf(clip)));
      }
      internal bool IsAfternoon(Torlavex.Live.MusicCatalog.Track t) {
        return t.clip == this.afternoon;
      }
      internal bool FirstTrackStarted() {
        // The elapsed bound tells a fresh start from the first track already playing for a while.
        // A clip that matches but has run 3 seconds or more fails.
        return this.owner.music.Playing == this.firstTrack.clip && this.owner.music.Elapsed < 3f;
      }
    }

    sealed class ViewBand {
      internal Rect view;
      internal bool Inside(UnityEngine.UIElements.VisualElement b) {
        // Only vertical extent is tested, with half a pixel of slack on each edge for rounding. An
        // element clipped left or right still counts as inside.
        return b.worldBound.yMin >= this.view.yMin - 0.5f && b.worldBound.yMax <= this.view.yMax + 0.5f;
      }
    }

    sealed class KoaProbe {
      internal Torlavex.Live.WorldView view;
      internal SiteController controller;
      internal Hud hud;
      internal VisualElement panel;
      internal Torlavex.World.SiteData site;
      internal Torlavex.World.SiteData.Cell area;
      internal string koaId;
      internal PlayerSelfTest test;
      internal float tall;
      internal Torlavex.Live.PlantVisual koa;
      internal float radius;
      internal bool touch;
      internal Vector4 computed;
      internal List<VisualElement> fills;
      internal Slider[] sliders;

      internal bool Connected() {
        // A missing session counts as not connected through the ?? false.
        return this.view?.World != null && (this.controller.Session?.Connected ?? false);
      }
      internal IEnumerator Refresh() {
        this.hud.ForceRefresh();
        // ForceRefresh rebuilds the HUD, and the four frames let layout and styles resolve before
        // anything is read.
        yield return Frames(4);
      }
      internal IEnumerator Drain(float seconds = 15f) {
        var until = Time.realtimeSinceStartup + seconds;
        // Stops when nothing is pending or the realtime limit passes, whichever comes first. It
        // does not report which, so a caller must check Pending itself if it matters. Realtime is
        // used so a paused timeScale does not stall the wait.
        while (this.controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until) {
          yield return null;
        }
      }
      internal string ButtonText(string c) {
        // Matches by class name, since the name argument is null. Returns null when no such button
        // exists.
        return this.panel.Q<Button>(null, c)?.text;
      }
      internal bool InCatalog(string id) {
        return this.controller.Catalog?.Get(id) != null;
      }
      internal Torlavex.World.SiteData.Cell CellOf(string n) {
        return this.site.CellsByIndex.TryGetValue(n, out var cell) ? cell : null;
      }
      internal Newtonsoft.Json.Linq.JObject KoaEntry() {
        // Takes the first koa tree entry in the area's hex, or null when there is none. Unlike
        // DeadTreeScope.TreeOf, preExisting entries are not excluded.
        return SiteRules.Entries(Torlavex.Net.WorldCells.Hex(this.controller.World, this.area.index))
          .Where(e => e.Item1 == "tree" && (string)e.Item2["species"] == "acacia-koa").Select(e => e.Item2).FirstOrDefault();
      }
      internal bool KoaRests() {
        var plant = this.view.PlantOf(this.koaId);
        // A plant that is not drawn counts as not resting.
        return plant != null && !plant.Moving;
      }
      internal IEnumerator FrameArea() {
        // Aims 3 units above the ground at the area's centre. Distance is at least 26 and grows
        // with tall. The 0.6 s realtime wait covers the 0.75 move only in part.
        this.test.bootstrap.CameraController.Frame(Torlavex.World.SiteFrame.ToUnity(this.area.x, this.test.bootstrap.GroundY(this.area.x, this.area.z) + 3f, this.area.z), Mathf.Max(26f, this.tall * PlayerSelfTest.ClickRiseRatio), 0.75f, PlayerSelfTest.CloseLookDown);
        yield return new WaitForSecondsRealtime(0.6f);
      }
      internal IEnumerator FrameKoa() {
        this.koa.Extent(out var foot, out _, out _);
        var cameraControl = this.test.bootstrap.CameraController;
        // Aims at the foot raised by half the height, at least 0.5. For tall 10, the target is
        // foot.y + 5. Distance is at least 6, otherwise tall scaled plus the radius.
        cameraControl.Frame(new Vector3(foot.x, foot.y + Mathf.Max(0.5f, this.tall * 0.5f), foot.z), Mathf.Max(6f, this.tall * PlayerSelfTest.FallFrameStepLimit + this.radius), 0.2f, 0.35f);
        yield return PlayerCapture.SettleView(cameraControl.GetComponent<Camera>());
        // The log line records the framing for diagnosis. The last Extent call is made only for
        // its returned value.
        Debug.Log($"SelfTest: dev plants: the koa view: foot {foot}, target {cameraControl.Target}, distance {cameraControl.Distance:0.0}, "
          + $"eye weight {cameraControl.EyeWeight:0.00}, camera at {cameraControl.transform.position}, drawn {this.koa.Extent(out _, out _, out _)}.");
      }
      internal string ComputedText(int i) {
        return this.computed[i].ToString("0.00");
      }
      internal bool FillMatches(int i) {
        // Expected fill width is the parent's width times the computed fraction. For example, a
        // parent of 200 and computed 0.25 gives 50, with a tolerance of ClickRiseRatio.
        return Mathf.Abs(this.fills[i].worldBound.width - this.fills[i].parent.worldBound.width * this.computed[i]) <= PlayerSelfTest.ClickRiseRatio;
      }
      internal bool SliderMatches(int i) {
        // Tighter than the two-decimal text ComputedText shows, so a slider off by 0.01 fails even
        // when the printed values agree.
        return Mathf.Abs(this.sliders[i].value - this.computed[i]) < 0.005f;
      }
      internal string KoaJson() {
        return this.KoaEntry()?.ToString(Formatting.None);
      }
      internal IEnumerator SelectKoa() {
        // On touch, the hex and plant are set straight in the controller and nothing is checked.
        // With a mouse, the camera is framed, a real click is made, and the test requires exactly
        // one selected hex, which must be the area.
        if (this.touch) {
          this.controller.ApplySelection(new[] { this.area.index }, SiteController.SelectOp.Replace, true);
          this.controller.SetPlantSelection(new[] { this.koaId });
        } else {
          yield return this.FrameArea();
          yield return this.test.Click(this.test.ScreenOf(this.area));
          yield return new WaitForSecondsRealtime(PlayerSelfTest.CloseLookDown);
          this.test.Check(this.controller.Selection.Count == 1 && this.controller.SelectedCell == this.area,
            $"a click on the koa's hex selects it ({this.controller.Selection.Count} hexes selected)");
        }
      }
    }

    sealed partial class DeadTreeScope {
      internal Torlavex.Live.WorldView view;
      internal SiteController controller;
      internal Torlavex.World.SiteData.Cell second;
      internal Torlavex.World.SiteData.Cell third;
      internal Torlavex.World.SiteData site;
      /// <summary>
      /// The state object is shared by the dead-tree steps; trees holds (cell, species, id) for
      /// each tree being watched.
      /// </summary>
      internal HashSet<string> taken;
      internal List<(Torlavex.World.SiteData.Cell, string, string)> trees;
      internal VisualElement panel;
      internal Hud hud;
      internal PlayerSelfTest test;
      internal Vector2 middle;
      internal Torlavex.World.SiteData.Cell area;
      internal Transform cam;
      /// <summary>
      /// Camera position and rotation recorded for CheckCameraStays to compare against.
      /// </summary>
      internal (Vector3, Quaternion) camAt;
      internal (Torlavex.World.SiteData.Cell, string, string) kiawe;
      /// <summary>
      /// A latch shared by the kiawe and other fall checks. Nothing here resets it, so it stays
      /// true after either tree was seen playing until a caller clears it.
      /// </summary>
      internal bool played;
      internal (Torlavex.World.SiteData.Cell, string, string) other;
      internal (Torlavex.World.SiteData.Cell, string, string) koa;
      internal bool koaTipped;
      internal Func<string, Torlavex.World.SiteData.Cell> cellOf;
      internal Func<bool> connected;
      internal bool Connected() {
        return this.view?.World != null && (this.controller.Session?.Connected ?? false);
      }
      internal IEnumerator Drain(float seconds = 15f) {
        var until = Time.realtimeSinceStartup + seconds;
        while (this.controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until) {
          yield return null;
        }
      }
      internal JObject TreeOf(Torlavex.World.SiteData.Cell cell, string species) {
        // Skips entries flagged preExisting true. A missing flag casts to null, which is not true,
        // so such entries are kept.
        return SiteRules.Entries(Torlavex.Net.WorldCells.Hex(this.controller.World, cell.index))
          .Where(e => e.Item1 == "tree" && (string)e.Item2["species"] == species && (bool?)e.Item2["preExisting"] != true).Select(e => e.Item2).FirstOrDefault();
      }
      internal JObject DeadTreeOf(Torlavex.World.SiteData.Cell cell, string id) {
        // Null once the dead tree with this id has left the hex, which KiaweGone relies on.
        return FallenTrees.DeadTrees(Torlavex.Net.WorldCells.Hex(this.controller.World, cell.index)).FirstOrDefault(p => (string)p["id"] == id);
      }
      internal bool NotPicked(Torlavex.World.SiteData.Cell c) {
        return c != this.second && c != this.third;
      }
      internal float DistanceToPicked(Torlavex.World.SiteData.Cell c) {
        // The smaller of the two distances, against the second and third picked cells.
        return Mathf.Min(PlayerSelfTest.MetresApart(c, this.second), PlayerSelfTest.MetresApart(c, this.third));
      }
      internal bool InCatalog(string id) {
        return this.controller.Catalog?.Get(id) != null;
      }
      internal Torlavex.World.SiteData.Cell CellOf(string n) {
        return this.site.CellsByIndex.TryGetValue(n, out var cell) ? cell : null;
      }
      internal (Torlavex.World.SiteData.Cell, string, string) WithId((Torlavex.World.SiteData.Cell, string) p) {
        // The id is null when the hex has no matching tree, for example after it died.
        return (p.Item1, p.Item2, (string)this.TreeOf(p.Item1, p.Item2)?["id"]);
      }
      internal bool Rests((Torlavex.World.SiteData.Cell, string, string) t) {
        var v = this.view.PlantOf(t.Item3);
        return v != null && !v.Moving;
      }
      internal bool AllRest() {
        // True for an empty trees list, since All holds vacuously.
        return this.trees.All(this.Rests);
      }
      internal string Motion((Torlavex.World.SiteData.Cell, string, string) t) {
        // The nullable switch maps a missing drawn plant to "not drawn".
        return $"{t.Item2} {this.view.PlantOf(t.Item3)?.Moving switch { true => "moving", false => "rests", null => "not drawn" }}";
      }
      internal string Describe((Torlavex.World.SiteData.Cell, string, string) t) {
        // The stage prints empty when the tree entry is gone.
        return $"{t.Item2} {t.Item3} in {t.Item1.index}, stage {(int?)this.TreeOf(t.Item1, t.Item2)?["growth"]}";
      }
      internal Button KillButton() {
        return this.panel.Q<Button>(null, "plants-tree-kill");
      }
      internal Button FellButton() {
        return this.panel.Q<Button>(null, "plants-tree-fell");
      }
      internal Button DecayButton() {
        return this.panel.Q<Button>(null, "plants-tree-decay");
      }
      internal string TargetText() {
        return this.panel.Q<Label>(null, "plants-tree-target")?.text;
      }
      internal string FirstPlantsLine() {
        return this.hud.PlantsLinesForTest.Item1 ?? "";
      }
      internal string ButtonStates() {
        // One segment per button. A missing button shows empty text, "off" and an empty tooltip
        // rather than throwing.
        return string.Join(" | ", new[] { this.KillButton(), this.FellButton(), this.DecayButton() }.Select(b => b?.text + $": {(b?.enabledSelf == true ? "on" : "off")}, tip “{b?.tooltip}”"));
      }
      internal IEnumerator Refresh() {
        this.hud.ForceRefresh();
        yield return Frames(4);
      }
      internal void CheckOff(Button button, string because, string step) {
        // Off needs three things at once: disabled, opacity below 0.6, and a non-empty tooltip.
        // The message carries the actual values so a failure shows which one broke.
        this.test.Check(!button.enabledSelf && button.resolvedStyle.opacity < 0.6f && !string.IsNullOrEmpty(button.tooltip),
          $"{step}: {button.text} is off, dimmed, and its tooltip says why ({(button.enabledSelf ? "on" : "off")}, opacity {button.resolvedStyle.opacity:0.00}, “{button.tooltip}”; {because})");
      }
      internal void CheckOn(Button button, string step) {
        this.test.Check(button.enabledSelf && button.resolvedStyle.opacity > 0.99f,
          $"{step}: {button.text} is on at full strength (opacity {button.resolvedStyle.opacity:0.00}, “{button.tooltip}”)");
      }
      internal void FrameCell(Torlavex.World.SiteData.Cell cell) {
        // The same framing as KoaProbe.FrameArea, but at a fixed distance of 26 with
        // GrassStreakRows as the third argument. It does not wait, so callers follow it with
        // Settle.
        this.test.bootstrap.CameraController.Frame(Torlavex.World.SiteFrame.ToUnity(cell.x, this.test.bootstrap.GroundY(cell.x, cell.z) + 3f, cell.z), 26f, PlayerSelfTest.GrassStreakRows, PlayerSelfTest.CloseLookDown);
      }
      internal IEnumerator Settle() {
        var cam = this.test.bootstrap.CameraController.transform;
        var last = cam.position;
        var until = Time.realtimeSinceStartup + 8f;
        // Samples every five frames until the camera moves under 1 mm between samples
        // (sqrMagnitude below 1e-6), or 8 s of realtime pass.
        while (Time.realtimeSinceStartup < until) {
          yield return Frames(5);
          if ((cam.position - last).sqrMagnitude < 1e-6f) {
            break;
          }
          last = cam.position;
        }
      }
      internal bool OnScreen(Torlavex.World.SiteData.Cell c) {
        var pos = this.test.ScreenOf(c);
        // The point must lie within the screen width, above the CloseLookDown fraction of the
        // height, and not under any HUD element.
        return pos.x > 0 && pos.x < Screen.width
          && pos.y > Screen.height * PlayerSelfTest.CloseLookDown && pos.y < Screen.height && !this.hud.InterfaceAt(pos);
      }
      internal float DistanceToMiddle(Torlavex.World.SiteData.Cell c) {
        // Squared distance is enough for ordering cells by closeness to the middle.
        return (this.test.ScreenOf(c) - this.middle).sqrMagnitude;
      }
      internal bool CanDie(JObject plant) {
        // The species' status for the site region goes into MappedCanDie together with the plant
        // entry.
        return FallenTrees.MappedCanDie(plant, SoilValue.StatusOf(this.controller.Catalog, (string)plant["species"], this.site.Region));
      }
      internal bool HasEntry(Torlavex.World.SiteData.Cell c, bool canDie) {
        // Any entry in the hex counts; with canDie, only one whose plant can die.
        return SiteRules.Entries(Torlavex.Net.WorldCells.Hex(this.controller.World, c.index)).Any(e => !canDie || CanDie(e.Item2));
      }
      internal bool HasEntry(Torlavex.World.SiteData.Cell c) {
        return this.HasEntry(c, false);
      }
      internal float DistanceToArea(Torlavex.World.SiteData.Cell c) {
        // Squared distance on x and z only. Offsets of 3 and 4 give 25.
        return (c.x - this.area.x) * (c.x - this.area.x) + (c.z - this.area.z) * (c.z - this.area.z);
      }
      internal bool TooltipShown() {
        return this.hud.TooltipTextForTest != null;
      }
      internal void CheckCameraStays(string step) {
        // Tolerances are 5 cm and half a degree against the pose saved in camAt.
        this.test.Check(((this.cam.position - this.camAt.Item1).magnitude) < 0.05f && Quaternion.Angle(this.cam.rotation, this.camAt.Item2) < 0.5f,
          $"{step}: the camera stays ({(this.cam.position - this.camAt.Item1).magnitude:0.000} m, {Quaternion.Angle(this.cam.rotation, this.camAt.Item2):0.00}°)");
      }
      internal bool KiaweDown() {
        // Down needs both the state's dead-tree entry and the view's phase to agree.
        return this.DeadTreeOf(this.kiawe.Item1, this.kiawe.Item3) != null && this.view.DeadTrees.PhaseOf(this.kiawe.Item3) == FallenTrees.Phase.Log;
      }
      internal void NoteKiawePlay() {
        // Latches played, so a play seen on any poll is remembered after the fall ends.
        if (this.view.DeadTrees.FallOf(this.kiawe.Item3)?.Item1 == DeadTreeView.Fall.Play) {
          this.played = true;
        }
      }
      internal bool KiawePlayedOrStill() {
        this.NoteKiawePlay();
        // Also passes when the fall is Still right now, so a fall that finished between polls is
        // not missed.
        return this.played || this.view.DeadTrees.FallOf(this.kiawe.Item3)?.Item1 == DeadTreeView.Fall.Still;
      }
      internal bool KiaweFallDone() {
        var fall = this.view.DeadTrees.FallOf(this.kiawe.Item3);
        // Done when the fall is not playing, including when there is no fall, or when its second
        // value exceeds 1.
        return fall?.Item1 != DeadTreeView.Fall.Play || fall.Value.Item2 > 1f;
      }
      internal bool KiaweStill() {
        return this.view.DeadTrees.FallOf(this.kiawe.Item3)?.Item1 == DeadTreeView.Fall.Still;
      }
      internal bool KiaweSwitched() {
        return this.view.DeadTrees.PhaseOf(this.kiawe.Item3) == FallenTrees.Phase.Log;
      }
      internal bool KiaweGone() {
        // Gone when no dead-tree entry with the kiawe's id is left in its hex.
        return this.DeadTreeOf(this.kiawe.Item1, this.kiawe.Item3) == null;
      }
      internal void NoteOtherPlay() {
        if (this.view.DeadTrees.FallOf(this.other.Item3)?.Item1 == DeadTreeView.Fall.Play) {
          this.played = true;
        }
      }
      internal bool OtherPlayedOrStill() {
        // Writes the same played flag as the kiawe checks, so a play latched earlier for the kiawe
        // also satisfies this.
        this.NoteOtherPlay();
        return this.played || this.view.DeadTrees.FallOf(this.other.Item3)?.Item1 == DeadTreeView.Fall.Still;
      }
      internal bool OtherFallDone() {
        var fall = this.view.DeadTrees.FallOf(this.other.Item3);
        return fall?.Item1 != DeadTreeView.Fall.Play || fall.Value.Item2 > 1f;
      }
    }
  }
}
