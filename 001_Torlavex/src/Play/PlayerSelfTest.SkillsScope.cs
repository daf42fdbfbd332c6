/*
 * Holds the small state objects and predicates that the self test's coroutines capture while they
 * drive the game through key presses and HUD test hooks. Each scope keeps references such as the
 * HUD, the site controller, the director or the camera, plus values recorded before an action, so
 * later checks or waits can compare against them. Several coroutines here wait a few frames, then
 * read the HUD layout or game state and report through Check. SkillsScope is the hub for the
 * Skills page runs: the per-size helpers reach the HUD, the owning test and the shared result
 * dictionary through it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;
using Torlavex.Net;
using Torlavex.World;
using Torlavex.Globe;
using Torlavex.CameraControl;
using Torlavex.UI;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
    private sealed partial class ShortcutScope
    {
    internal string ConfirmShortcuts()
    {
        // Builds one line listing each confirm button's key label. A null lookup leaves an empty
        // pair of quotes rather than failing, so a missing label shows up as blank text in the
        // compared string.
        return ""
            + "Cancel \""
            + PlayerSelfTest.KeyMarkLabel(cancel, "verb-key-inline")?.text
            + "\", "
            + "Yes, Raze \""
            + PlayerSelfTest.KeyMarkLabel(yes, "verb-key-inline")?.text
            + "\", "
            + everything?.Q<Label>(null, "verb-inline-label")?.text
            + " "
            + "\""
            + PlayerSelfTest.KeyMarkLabel(everything, "verb-key-inline")?.text
            + "\", Deselect \""
            + PlayerSelfTest.KeyMarkLabel(deselect, "verb-key")?.text
            + "\", Raze \""
            + PlayerSelfTest.KeyMarkLabel(hud.VerbButton(Verb.Raze), "verb-key")?.text
            + "\"";
    }

    internal bool SecondHexEmpty()
    {
        // Looks at hexes[1], so at least two hexes must have been collected. True only when that
        // hex has no residents at all.
        return SiteRules.Residents(Torlavex.Net.WorldCells.Hex(test.World, hexes[1].index)).Count == 0;
    }

    internal string PouchShortcut()
    {
        // Returns null both when no pouch card exists and when the card has no seed-shortcut
        // label.
        return hud.InterfaceRoot.Q<Button>(null, "pouch-card") is {} card ? card.Q<Label>(null, "seed-shortcut")?.text : null;
    }

    internal bool FreeForPlanting(Torlavex.World.SiteData.Cell c)
    {
        // A cell qualifies only if its soil is bare and plantable and no resident occupies its
        // hex.
        return SoilValue.BarePlantable(c) && SiteRules.Residents(Torlavex.Net.WorldCells.Hex(test.World, c.index)).Count == 0;
    }
    }
    /// <summary>
    /// Shared state for the decorate-mode steps. The free cells, the spare species and the set of
    /// known job ids are filled in before the predicates below are polled.
    /// </summary>
    private sealed class DecorateScope
    {
    public Torlavex.Play.SiteController controller;

    public PlayerSelfTest test;

    public Torlavex.UI.Hud hud;

    public string spare;

    public System.Collections.Generic.List<Torlavex.World.SiteData.Cell> free;

    public System.Collections.Generic.HashSet<string> known;

    internal System.Collections.Generic.HashSet<System.String> JobIds()
    {
        // Takes a snapshot of current job ids so that later jobs can be told apart from ones that
        // already existed.
        return new System.Collections.Generic.HashSet<System.String>(controller.Jobs.Handles.Select<Torlavex.Play.JobHandle, System.String>(h => h.Id));
    }

    internal bool NothingPending()
    {
        return (controller.Session.Pending.Count == 0);
    }

    internal bool SparePouched()
    {
        // Reads pouch slot 9 only after every pending action has cleared, and needs that slot to
        // hold the spare species with at least one seed.
        return (controller.Session.Pending.Count == 0 && test.ViewModelNow().Pouch[9].Species == this.spare && test.ViewModelNow().Pouch[9].Seeds > 0);
    }

    internal bool NewPlantJob(Torlavex.Play.JobHandle j)
    {
        // Counts as a new job only if its id was absent from the snapshot and its verb is Plant,
        // so earlier jobs and other verbs are ignored.
        return (!this.known.Contains(j.Id) && j.Verb == Torlavex.Play.JobVerb.Plant);
    }

    internal bool SpareResident()
    {
        // Checks only the first free cell, so free must hold at least one cell. Matches on the
        // resident's species string.
        return SiteRules.Residents(Torlavex.Net.WorldCells.Hex(test.World, free[0].index)).Any(r => (string) r["species"] == spare);
    }

    internal bool IsSpare(Newtonsoft.Json.Linq.JObject r)
    {
        return ((string)r["species"] == spare);
    }

    internal bool SpareSettled()
    {
        return (controller.Session.Pending.Count == 0 && this.SpareResident());
    }

    /// <summary>
    /// Shows that pressing 0 while a mode is running switches to Decorate and stops that mode, and
    /// that a second 0 leaves Decorate. The two presses must come in this order, because each one
    /// toggles Decorate.
    /// </summary>
    internal IEnumerator DecorateEndsMode(string mode, System.Func<System.Boolean> runs)
    {
        // The refresh and the frame wait let the Decorate button show before its visibility is
        // checked.
        this.hud.ForceRefresh();
        yield return Frames(3);
        test.Check(runs() && hud.DecorateButtonShownForTest, mode + ": the Decorate button shows");

        yield return test.Press(Key.Digit0);
        yield return Frames(3);
        test.Check(controller.DecorMode && !runs(), $"{mode}: 0 opens Decorate and ends the mode");

        yield return test.Press(Key.Digit0);
        yield return Frames(3);
        test.Check(!controller.DecorMode, $"{mode}: 0 ends Decorate");

        // Clears the selection at the end so the next mode under test starts from nothing
        // selected.
        controller.ClearSelection();
        yield return Frames(2);
    }

    internal bool BrushSelecting()
    {
        return (controller.BrushSelect);
    }

    internal bool PathActive()
    {
        return controller.PathActive;
    }

    internal bool RazePending()
    {
        return (controller.PendingRaze != null);
    }

    internal bool MoveHeld()
    {
        return controller.MoveHeld;
    }
    }
    private sealed class NewJobs
    {
    public System.Collections.Generic.HashSet<System.String> before;

    internal bool IsNew(Torlavex.Play.JobHandle j)
    {
        return (!this.before.Contains(j.Id));
    }
    }
    private sealed class SettingsRuns
    {
    public Torlavex.UI.Hud hud;

    public System.Collections.Generic.List<string> runs;

    internal void OpenSettings()
    {
        hud.OpenSettingsForTest();
    }

    internal void CloseDialogs()
    {
        hud.CloseDialogsForTest();
    }
    }
    private sealed class ShortcutRun
    {
    public Torlavex.Play.ShortcutBinding binding;

    public SettingsRuns scope;

    public System.Action<System.Boolean> run;

    /// <summary>
    /// Adds the binding id before invoking the action, so the list already names the binding even
    /// if the action fails partway.
    /// </summary>
    internal void Run(bool shift)
    {
        scope.runs.Add(binding.Id);
        run(shift);
    }
    }
    private sealed class SkillsScope
    {
    public Torlavex.UI.Hud hud;

    public System.Collections.Generic.List<Torlavex.UI.Hud.SkillsBadge> badges;

    public System.Collections.Generic.List<float> fillWidths;

    public bool xpArrived;

    public Torlavex.UI.TechTree.LocalSkillTreeSource source;

    public long level3Xp;

    public PlayerSelfTest test;

    public System.Collections.Generic.Dictionary<string, System.ValueTuple<System.Single, System.String, System.Single>> smallestWords;

    internal void AddBadge(Torlavex.UI.Hud.SkillsBadge badge)
    {
        badges.Add(badge);
    }

    /// <summary>
    /// Called repeatedly while the skills button is held and records the fill width each time. On
    /// the fourth sample taken during a hold, XP is set one above the level-3 amount, so the hold's
    /// progress is seen both before and after a level change. xpArrived makes sure this happens
    /// only once.
    /// </summary>
    internal void SampleHold()
    {
        if (hud.SkillsHoldFillForTest != null)
            fillWidths.Add(hud.SkillsHoldFillForTest.resolvedStyle.width);
        if (!xpArrived && hud.SkillsHoldingForTest && fillWidths.Count > 3) {
            xpArrived = true;
            source.SetXp(level3Xp + 1);
        }
    }

    internal IEnumerator DetailsAt1000()
    {
        return test.SkillsDetailsAtSize("desktop-1000x640");
    }

    internal IEnumerator SkillsAt800()
    {
        return test.SkillsAtSize("desktop-800x600");
    }

    internal IEnumerator SkillsAt1760()
    {
        return test.SkillsAtSize("desktop-1760x1000");
    }
    }
    private sealed class SmallestWordsAtSize
    {
    public SkillsScope skills;

    public int w;

    public int h;

    internal IEnumerator Measure()
    {
        yield return Frames(10);
        string words;
        // Stores the result under a key such as "900x500" as a tuple of the smallest-word measure,
        // the words found and the page scale.
        skills.smallestWords[String.Format("{0}x{1}", w, h)] = (SmallestSkillsWords(skills.hud,out words), words, skills.hud.SkillsScaleForTest);
        // The 900-wide size alone also checks that the deepest Efficiency tile can be scrolled
        // into view.
        if (w == 900) {
        skills.test.SaveSized("skills-desktop-900x500-smallest-words");
        skills.hud.SelectSkillForTest("qol-start");
        yield return Frames(6);
        var scroll = skills.hud.SkillsPageForTest?.Q<ScrollView>(null, "tt-tree");
        var deep = skills.hud.SkillTileForTest("qol-brush-7");
        if (scroll != null && deep != null) {
            // Scrolls to the far bottom-right corner first, so ScrollTo has to move the view back
            // to reach the tile rather than finding it already visible.
            scroll.scrollOffset =
                new UnityEngine.Vector2(scroll.horizontalScroller.highValue, scroll.verticalScroller.highValue);
            yield return Frames(6);
            scroll.ScrollTo(deep);
            yield return Frames(6);
            var viewport = scroll.contentViewport.worldBound;
            var bound = deep.worldBound;
            // Without an info panel this is an empty default rect.
            var info = skills.hud.SkillsPageForTest?.Q(name: "skills-info")?.worldBound
                ?? default;
            // Allows one pixel of slack on each edge of the viewport. A tile with zero width never
            // counts as in view.
            bool inView = bound.width > 0 &&
                bound.xMin >= viewport.xMin - 1 && bound.xMax <= viewport.xMax + 1 &&
                bound.yMin >= viewport.yMin - 1 && bound.yMax <= viewport.yMax + 1;
            skills.test.Check(inView && !bound.Overlaps(info) && deep.enabledInHierarchy,
                "at 900 x 500 the deepest Efficiency skill scrolls into clear view "
                + $"(tile {bound}, viewport {viewport}, info {info})");
        } else {
            skills.test.Check(false,
                "at 900 x 500 the Skills tree scroll view and qol-brush-7 tile exist");
        }
        }
    }
    }
    private sealed class ScaleAtSize
    {
    public string skill;

    public SkillsScope skills;

    public int w;

    public int h;

    public float want;

    internal IEnumerator CheckScale()
    {
        // The label uses the skill id up to its first dash, so "lumber-yield-1" at 1000 x 640
        // becomes "desktop-1000x640-lumber".
        yield return skills.test.SkillsAtSize(String.Format("desktop-{0}x{1}-{2}", w, h, skill.Split('-')[0]));
        // The scale must match the expected value within 0.01.
        skills.test.Check((Mathf.Abs(skills.hud.SkillsScaleForTest - want) < 0.01f), $"the desktop Skills page uses the shared desktop page scale ({w} x {h}: {skills.hud.SkillsScaleForTest:0.###}, want {want:0.###})");
    }
    }
    private sealed class SharesAtSize
    {
    public SkillsScope skills;

    public int w;

    public int h;

    internal IEnumerator Measure()
    {
        yield return Frames(10);
        skills.test.MeasureSkillsShares(String.Format("desktop-{0}x{1}", w, h));
        skills.test.SaveSized(String.Format("skills-desktop-{0}x{1}-shares", w, h));
        skills.hud.SelectSkillForTest("lumber-yield-1");
        // lumber-yield-1 is selected before every skill's details are walked with the flag false.
        yield return skills.test.SkillsDetailsEverySkill(String.Format("desktop-{0}x{1}", w, h), false);
    }
    }
    private sealed class RetinaSharesAtSize
    {
    public SkillsScope skills;

    public int w;

    public int h;

    public float scale;

    internal IEnumerator Measure()
    {
        yield return Frames(10);
        // The scale is written with at most one decimal, so 2 gives "@2" and 1.5 gives "@1.5".
        skills.test.MeasureSkillsShares(String.Format("desktop-retina-{0}x{1}@{2:0.#}", w, h, scale));
        skills.test.SaveSized(String.Format("skills-desktop-retina-{0}x{1}-shares", w, h));
    }
    }
    private sealed class SkillsOnDevice
    {
    public string name;

    public SkillsScope skills;

    internal IEnumerator Run()
    {
        // Only the device named by SkillsSharesDevice also has its shares measured.
        if (name == SkillsSharesDevice) {
        yield return Frames(10);
        skills.test.MeasureSkillsShares(name);
        }
        // Names that start with "iphone" (ordinal, so case-sensitive) take the details run, and
        // all other names take the plain page run.
        yield return (name.StartsWith("iphone", System.StringComparison.Ordinal) ? skills.test.SkillsDetailsAtSize(name) : skills.test.SkillsAtSize(name));
        yield return skills.test.SkillsDetailsEverySkill(name, true);
    }
    }
    private sealed class RingPictures
    {
    public Torlavex.UI.LevelRing ring;

    public bool startsWithPicture;

    internal bool MatchesRing(Torlavex.UI.LevelRing r)
    {
        return (r.PictureShown == ring.PictureShown);
    }

    internal bool MatchesRingAgain(Torlavex.UI.LevelRing r)
    {
        return (r.PictureShown == ring.PictureShown);
    }

    internal bool MatchesStart(Torlavex.UI.LevelRing r)
    {
        // Compares a ring with the picture state recorded at the start, not with the live
        // reference ring.
        return (r.PictureShown == this.startsWithPicture);
    }
    }
    private sealed class TilePlaces
    {
    public Torlavex.UI.Hud hud;

    /// <summary>
    /// Each entry holds a tile id, its rect, a second rect compared as a whole by SameFrame, a
    /// height and a flag. Entry 0 is the reference for every predicate, so the list must not be
    /// empty.
    /// </summary>
    public System.Collections.Generic.List<System.ValueTuple<System.String, UnityEngine.Rect, UnityEngine.Rect, System.Single, System.Boolean>> places;

    public float pixel;

    internal string TileName(string id)
    {
        return hud.SkillTileForTest(id)?.Q<Label>(null, "tt-name")?.text;
    }

    internal string Describe()
    {
        // Gives a readable list such as "lumber-yield-1 12.5,40" for failure messages.
        return string.Join(", ", this.places.Select(x => string.Format("{0} {1:0.#},{2:0.#}", x.Item1, x.Item2.x, x.Item2.y)));
    }

    internal bool SamePlace(System.ValueTuple<System.String, UnityEngine.Rect, UnityEngine.Rect, System.Single, System.Boolean> x)
    {
        return (Mathf.Abs(x.Item2.x - this.places[0].Item2.x) <= 0.5f && Mathf.Abs(x.Item2.y - this.places[0].Item2.y) <= 0.5f);
    }

    internal bool Centered(System.ValueTuple<System.String, UnityEngine.Rect, UnityEngine.Rect, System.Single, System.Boolean> x)
    {
        // The heights must agree within half a pixel, and the space above the rect must equal the
        // space below it. Worked case: height 100, yMin 40, yMax 60 gives 40 above and 40 below, a
        // difference of 0. The allowed difference is one pixel plus SwayCalmLevel.
        return (Mathf.Abs(x.Item4 - this.places[0].Item4) <= 0.5f && Mathf.Abs(x.Item2.yMin - (x.Item4 - x.Item2.yMax)) <= this.pixel + SwayCalmLevel);
    }

    internal bool SameFrame(System.ValueTuple<System.String, UnityEngine.Rect, UnityEngine.Rect, System.Single, System.Boolean> x)
    {
        // Exact equality, with no tolerance, unlike the position checks.
        return (x.Item3 == this.places[0].Item3);
    }
    }
    private sealed class HomeScope
    {
    public Torlavex.Globe.GameDirector director;

    public PlayerSelfTest test;

    public System.Func<bool> condition;

    internal string ProjectName(string id)
    {
        // Falls back to the raw id when no project has that id.
        return this.director.Globe.Data.ProjectById(id)?.name ?? id;
    }

    internal bool AtHome()
    {
        // Home counts only when travel has stopped and the cover is no longer active, not just
        // when Current reads Home.
        return (this.director.Current == Torlavex.Globe.GameDirector.Mode.Site && !director.Traveling && !director.Cover.Active);
    }

    internal bool AtHomeAgain()
    {
        return (this.director.Current == Torlavex.Globe.GameDirector.Mode.Site && !director.Traveling && !director.Cover.Active);
    }
    }
    private sealed class LandingScope
    {
    public HomeScope home;

    public System.String id;

    internal bool LandedOrProblem()
    {
        // Also true once a problem is shown, so a wait built on this ends on failure as well as on
        // landing.
        return (home.test.Landed(home.director, id) || home.director.ProblemShown != null);
    }
    }
    private sealed class OtherLabel
    {
    public UnityEngine.UIElements.Label label;

    internal bool IsOther(UnityEngine.UIElements.Label l)
    {
        return (l != label);
    }
    }
    private sealed class OutsideView
    {
    public UnityEngine.Rect view;

    internal bool Outside(UnityEngine.UIElements.VisualElement r)
    {
        // Tests the top, bottom and right edges with half a pixel of slack. An element that spills
        // past the left edge does not count as outside.
        return (r.worldBound.yMin < this.view.yMin - 0.5f || r.worldBound.yMax > this.view.yMax + 0.5f || r.worldBound.xMax > this.view.xMax + 0.5f);
    }
    }
    private sealed class JumpProbe
    {
    public PlayerSelfTest test;

    public UnityEngine.InputSystem.Key[] held;

    public bool released;

    public float eyePeak;

    public Torlavex.CameraControl.SiteCameraController camera;

    public float start;

    public float feetStart;

    public float feetPeak;

    /// <summary>
    /// Polled every step of a jump. On the first call it queues one keyboard state holding the held
    /// keys, or an empty state that releases every key.
    /// </summary>
    internal void Sample()
    {
        if (!released) {
            InputSystem.QueueStateEvent(this.test.keyboard, held.Length != 0 ? new KeyboardState(this.held) : default(KeyboardState));
            released = true;
        }

        // The eye rise is measured from start on every sample, airborne or not.
        eyePeak = Mathf.Max(eyePeak, camera.transform.position.y - start);
        if (!this.camera.Walk.Airborne)
            return;
        // feetStart must begin as NaN. The first airborne sample then fixes the baseline, so
        // feetPeak measures height above takeoff and not above the ground under the player.
        if (float.IsNaN(feetStart))
            feetStart = this.camera.Walk.Feet;
        feetPeak = Mathf.Max(feetPeak, this.camera.Walk.Feet - feetStart);
    }
    }
    private sealed partial class OpenSpotDistance
    {
    public PlayerSelfTest test;

    public Torlavex.UI.Hud hud;

    public System.ValueTuple<UnityEngine.Vector2, System.Single> open;

    internal float DistanceToOpen(Torlavex.World.SiteData.Cell c)
    {
        // Planar distance that uses the cell's x and z against the stored open point. The float
        // half of open is not used here.
        return UnityEngine.Vector2.Distance(new UnityEngine.Vector2(c.x, c.z), this.open.Item1);
    }
    }
    }
}
