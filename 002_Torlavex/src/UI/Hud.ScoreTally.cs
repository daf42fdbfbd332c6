/*
 * Nested pieces of the Hud behaviour: icons drawn with Painter2D in generateVisualContent
 * callbacks, a score tally animated purely from elapsed unscaled time, a state mark that shows one
 * of three child elements, a progress ring, and holders that keep built UI elements beside their
 * data. The palette-aware icons add MarkDirtyRepaint to UiPalette.Changed while attached to a
 * panel and remove it on detach, so a palette change redraws them in the new colours. ScoreTally
 * has no timer of its own: something outside must call Tick repeatedly, and every row, the total,
 * the rating and the skill block are recomputed on each call from the time since construction.
 * Uneven or missed calls therefore change only how smooth the tally looks, never where it ends.
 * Finish reuses the same path by moving the start time back.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Torlavex.Play;
using Torlavex.World;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        sealed partial class GuardIcon : VisualElement
        {
            /// <summary>
            /// Each attach adds one handler and the matching detach removes it, so only icons that
            /// are on a panel repaint on palette changes, and re-attaching does not stack handlers.
            /// </summary>
            void OnAttachToPanel(AttachToPanelEvent evt) { UiPalette.Changed += MarkDirtyRepaint; }
            void OnDetachFromPanel(DetachFromPanelEvent evt) { UiPalette.Changed -= MarkDirtyRepaint; }
        }

        /// <summary>
        /// A weed tuft with an upward arrow beside it, drawn in the palette's "disc-ink" colour:
        /// five curved stems over a base line, then a shaft with a chevron head to their right.
        /// Picking is ignored so taps reach whatever holds it, and flexShrink 0 keeps a flex row
        /// from squeezing it.
        /// </summary>
        sealed class WeedIcon : VisualElement
        {
            public WeedIcon()
            {
                pickingMode = PickingMode.Ignore;
                style.flexShrink = 0f;
                generateVisualContent += Draw;
                RegisterCallback<AttachToPanelEvent>(OnAttach);
                RegisterCallback<DetachFromPanelEvent>(OnDetach);
            }

            void Draw(MeshGenerationContext context)
            {
                Painter2D painter = context.painter2D;
                Rect rect = contentRect;
                // Coordinates below are design units; unit scales them by dividing the content
                // box's shorter side by CloseXTouchDesktop. origin is set so Point(14, 14) lands
                // exactly on the content centre, and the stroke widths are multiplied by unit so
                // line weight stays in proportion at any size.
                float unit = Mathf.Min(rect.width, rect.height) / CloseXTouchDesktop;
                Vector2 origin = new Vector2(rect.center.x - 14f * unit, rect.center.y - 14f * unit);
                // Maps a design coordinate to pixels; with unit 2, Point(9, 24) is origin plus
                // (18, 48).
                Vector2 Point(float x, float y) => origin + new Vector2(x, y) * unit;
                painter.strokeColor = UiPalette.Color("disc-ink");
                painter.lineWidth = 2.3f * unit;
                painter.lineCap = LineCap.Round;
                painter.lineJoin = LineJoin.Round;
                // Each stem is a quadratic curve from a root on the base, pulled toward the middle
                // value as its control point, to an end higher up; the outer stems lean outward
                // and the middle one stands almost upright, fanning the tuft.
                foreach (var stem in new (Vector2 root, Vector2 tip, Vector2 end)[]
                    {
                        (Point(9f, 24f), Point(5f, 19f), Point(2.5f, 12f)),
                        (Point(10.5f, 24f), Point(8f, 15f), Point(6.5f, 7f)),
                        (Point(12f, 24f), Point(12f, 13f), Point(11.5f, 3.5f)),
                        (Point(13.5f, 24f), Point(15.5f, 15f), Point(16.5f, 7.5f)),
                        (Point(15f, 24f), Point(18.5f, 19f), Point(20f, 13f))
                    })
                {
                    painter.BeginPath();
                    painter.MoveTo(stem.root);
                    painter.QuadraticCurveTo(stem.tip, stem.end);
                    painter.Stroke();
                }

                // The base line is stroked at the stems' width, before the width changes for the
                // arrow.
                painter.BeginPath();
                painter.MoveTo(Point(5f, 25f));
                painter.LineTo(Point(19f, 25f));
                painter.Stroke();
                // The arrow is a little thinner than the tuft: a shaft from y 22 up to y 8, then a
                // two-segment head whose point is the shaft's top.
                painter.lineWidth = 2.1f * unit;
                painter.BeginPath();
                painter.MoveTo(Point(24.5f, 22f));
                painter.LineTo(Point(24.5f, 8f));
                painter.Stroke();
                painter.BeginPath();
                painter.MoveTo(Point(21.5f, 11f));
                painter.LineTo(Point(24.5f, 8f));
                painter.LineTo(Point(27.5f, 11f));
                painter.Stroke();
            }

            void OnAttach(AttachToPanelEvent evt) { UiPalette.Changed += MarkDirtyRepaint; }
            void OnDetach(DetachFromPanelEvent evt) { UiPalette.Changed -= MarkDirtyRepaint; }
        }

        /// <summary>
        /// A tab icon with two looks: a left-pointing chevron when Back is set, otherwise a hexagon
        /// outline with three small filled dots inside; its size is fixed to SolderaApproachMeters on
        /// both axes.
        /// </summary>
        sealed class HexTabIcon : VisualElement
        {
            bool back;
            public bool Back
            {
                get => back;
                // Repaints only on an actual change, so assigning the same value every frame costs
                // nothing.
                set { if (back == value) return; back = value; MarkDirtyRepaint(); }
            }
            public HexTabIcon()
            {
                pickingMode = PickingMode.Ignore;
                style.width = SolderaApproachMeters; style.height = SolderaApproachMeters; style.flexShrink = 0f;
                generateVisualContent += Draw;
                RegisterCallback<AttachToPanelEvent>(OnAttach);
                RegisterCallback<DetachFromPanelEvent>(OnDetach);
            }
            void Draw(MeshGenerationContext context)
            {
                Painter2D painter = context.painter2D;
                Rect rect = contentRect;
                Vector2 center = rect.center;
                Color white = UiPalette.Color("disc-fill");
                // The back look is a fixed-size chevron, its ends 7 pixels above and below the
                // centre and its point 4 pixels left of it; it returns before the hexagon so the
                // two looks never overlap.
                if (back)
                {
                    painter.strokeColor = white;
                    painter.lineWidth = 2.6f; painter.lineCap = LineCap.Round; painter.lineJoin = LineJoin.Round;
                    painter.BeginPath();
                    painter.MoveTo(new Vector2(center.x + 3f, center.y - 7f));
                    painter.LineTo(new Vector2(center.x - 4f, center.y));
                    painter.LineTo(new Vector2(center.x + 3f, center.y + 7f));
                    painter.Stroke();
                    return;
                }
                // The corners sit one pixel inside half the shorter side, keeping the 1.8-wide
                // stroke from being clipped at the content edge.
                float radius = Mathf.Min(rect.width, rect.height) * 0.5f - 1f;
                painter.strokeColor = white; painter.lineWidth = 1.8f; painter.lineJoin = LineJoin.Round;
                painter.BeginPath();
                for (int i = 0; i < 6; i++)
                {
                    // Starting at -90 degrees puts corner 0 straight above the centre, because UI
                    // Toolkit's y axis grows downward; each next corner is 60 degrees further
                    // clockwise, giving a point-up hexagon that ClosePath joins back to the top.
                    float angle = Mathf.Deg2Rad * (60f * i - 90f);
                    Vector2 corner = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                    if (i == 0) painter.MoveTo(corner); else painter.LineTo(corner);
                }
                painter.ClosePath();
                painter.Stroke();
                // Three dots of radius 2.1 at fixed pixel offsets from the centre; the middle one
                // takes the palette's fill colour, the other two use fixed colours that do not
                // follow the palette.
                foreach ((Vector2 position, Color color) in new (Vector2, Color)[] {
                    (new Vector2(-2.6f, -2f), new Color(0.96f, TendPitch, 0.32f)),
                    (new Vector2(FieldBirdsLatestSeconds, -1.2f), white),
                    (new Vector2(0.2f, 3f), new Color(0.93f, 0.52f, 0.60f))
                })
                {
                    painter.fillColor = color;
                    painter.BeginPath();
                    painter.Arc(center + position, 2.1f, Angle.Degrees(0f), Angle.Degrees(360f));
                    painter.Fill();
                }
            }
            void OnAttach(AttachToPanelEvent evt) { UiPalette.Changed += MarkDirtyRepaint; }
            void OnDetach(DetachFromPanelEvent evt) { UiPalette.Changed -= MarkDirtyRepaint; }
        }

        sealed class GraphicsRow
        {
            public GraphicsOption Option;
            public VisualElement Row;
            public Toggle Toggle;
            public Slider Slider;
            public Label Value;
            public Label Note;
        }

        sealed class GraphPanel
        {
            public string Title, Subtitle;
            // Series ids to stack within this panel; null shows every graph the
            // open screen has.
            public Func<string, bool> Include;
            public bool Percent;
            // Series id whose total makes 100% when stacking this panel as
            // percentages ("" makes each snapshot's own stack).
            public string PercentOf;
        }

        /// <summary>
        /// Scope starts as "project" and both lists start empty rather than null, so callers can
        /// add metrics and panels without a null check.
        /// </summary>
        sealed class GraphView
        {
            public string Id, Label;
            public string Scope = "project";
            public bool Tiles, Toggles;
            public List<string> Metrics = new List<string>();
            public List<GraphPanel> Panels = new List<GraphPanel>();
            public string Missing;
        }

        /// <summary>
        /// Groups views under one id and label; Views is never null on a new tab.
        /// </summary>
        sealed class GraphTab
        {
            public string Id, Label;
            public List<GraphView> Views = new List<GraphView>();
        }

        /// <summary>
        /// The built elements of one resource row; Items pairs each item's value element with its
        /// number label, and only the list's contents change, since the list itself is readonly.
        /// </summary>
        sealed class ResourceRowParts
        {
            public VisualElement Row;
            public Button Bin; public CompostArrow Arrow; public Button Chipper;
            public SwitchMarks ChipperMarks; public SwitchMarks CompostMarks;
            public VisualElement FillTrack, Fill;
            public VisualElement ClippingsTrack, ClippingsFill;
            public readonly List<(VisualElement Resource, Label Value)> Items = new List<(VisualElement Resource, Label Value)>();
        }

        // The Shed's on/off buttons say two things at once: the butcher's
        // graphics carry the state (the outline puppy is off, the stripes on),
        // the word always names what the button DOES now ("Turn compost off",
        // "Turn compost on", "Chippings needed"). No runtime vector graphics —
        // the state mark is a stack that shows exactly one variant per state,
        // which reads the same; so does the lock behind the word, even on a
        // tablet.
        sealed class SwitchMarks
        {
            /// <summary>
            /// Button is the button the marks belong to; play, stop and padlock are the three mark
            /// variants that Set shows and hides.
            /// </summary>
            public readonly Button Button;
            readonly VisualElement play, stop, padlock;
            /// <summary>
            /// The last state Set applied, kept so a repeat request for the same state can be
            /// skipped.
            /// </summary>
            bool? shownOn;
            bool shownLocked;
            public const string LockedLook = "lock";
            public SwitchMarks(Button button, VisualElement play, VisualElement stop, VisualElement padlock)
            {
                Button = button; this.play = play; this.stop = stop; this.padlock = padlock;
                // Only play and padlock are turned off here and stop is left as built, so the
                // button reads as off before the first Set even though ShownOn is still null.
                Show(play, false); Show(padlock, false);
            }
            // Null until the first Set — nothing yet on screen to flip.
            public bool? ShownOn => shownOn;
            public void Set(bool on, bool locked = false)
            {
                // A locked button is never drawn as on: Set(true) shows play, Set(false) shows
                // stop, and Set(true, true) or Set(false, true) shows the padlock alone.
                on = on && !locked;
                // Same state as last time returns here, so calling Set every frame does not touch
                // any style.
                if (shownOn == on && shownLocked == locked) return;
                shownOn = on; shownLocked = locked;
                Show(play, on); Show(stop, !on && !locked); Show(padlock, locked);
            }
            // What is drawn right now — the smoke test compares these rather
            // than trusting the classes: a swap that doesn't paint is the bug.
            public string Look
            {
                get
                {
                    // With no Set yet there is no state to report, so the look is null rather than
                    // a guess from the initial styles.
                    if (shownOn == null) return null;
                    // Reads resolvedStyle rather than what Set asked for, so a mark counts only if
                    // layout has actually resolved it as displayed.
                    bool played = play.resolvedStyle.display != DisplayStyle.None;
                    bool stopped = stop.resolvedStyle.display != DisplayStyle.None;
                    if (padlock.resolvedStyle.display != DisplayStyle.None)
                        return !played && !stopped ? LockedLook : "lock and a mark";
                    // Without the padlock exactly one mark is expected; played != stopped picks
                    // that case, and the other two results name both or neither being visible.
                    if (played != stopped) return played ? "play" : "outline";
                    return played ? "both marks" : "no mark";
                }
            }
            // The description's stateless picture — what each look means,
            // spelled out for the test (and for anyone weaving).
            public static string LookOf(bool on) => on ? "play" : "outline";
        }

        // The Shed's Now-and-Then contact sheet: each card is a filmstrip
        // (butcher/ui.html .tl-strip) — the still recorded when the garden
        // was begun on the left, the plot now on the right, each with a
        // left-slanted clip and its label caught by a paper tape (.tl-shot /
        // .tl-num, whose figure sits on a tab above the photo inside its clip
        // — .tl-label). The play mark, the date, the clock, the age and —
        // for a garden on the far side of the bench — its name and zone are
        // all on the card.
        public sealed class TimelapseListEntry
        {
            // Standing reads are species — already rolled up by the server.
            // The rest describe one sowing, whose stills stamp their surroundings
            // in cells of whatever size that zone's cells are at the time.
            public bool Standing;
            public string Cell;
            public long DecorN;
            public int DisplayNumber;
            public string DisplayName;
            public int Hour;
            public string FilmId, FilmPath, FilmFileName;
            public int FrameCount, EncodedFrames;
            public string LatestFramePath;
            public List<TimelapseStore.FrameRecord> Frames;
            // The garden the entry belongs to. The Now-and-Then screen only names the
            // garden when it isn't the playground you are standing in, where that name would
            // be noise: every other garden keeps its own little history of stills.
            public string WorldKey;
            public string SiteId;
        }

        sealed class ChildMenu
        {
            public VisualElement Menu;
            public string Parent;
            public Vector2 Origin;
            /// <summary>
            /// Starts at -1 rather than at a real value.
            /// </summary>
            public float Applied = -1f;
        }

        sealed class Resizable
        {
            public string Name;
            public VisualElement Target, Frame;
            public Vector2 Origin;
            // Grip position follows this target's rect while its name is shown.
            public string Follows;
            public bool FollowsShown;
            public bool Vertical;
            public float Scale = 1f;
            /// <summary>
            /// Scale starts at 1 and Applied at -1; Grips is created with the object and only its
            /// contents change.
            /// </summary>
            public float Applied = -1f;
            public float Cap = 2.5f;
            public bool Own = true;
            public readonly List<VisualElement> Grips = new List<VisualElement>();
        }

        // A posy ribbon's editing strip (butcher/ui.html:682): nothing is kept by
        // selecting it, only by tapping off it with something typed — the server
        // ties the named posies and cuts the leftover row, then the strip is back.
        // Ribbons are one of the things a garden is made of, so the strip is too: it
        // opens for every one of the player's own gardens — the catalogue, the playground,
        // every garden it has been sent to — and one already standing answers as a
        // window to wander (MayRibbon). Each garden keeps its own strip (RibbonStrip),
        // so leaving one garden for another never closes a strip tied in the first; going
        // home does — the windows are closed whenever the screen changes, the strip
        // among them — and so does pressing Escape while one is open.
        sealed class RibbonStrip
        {
            public VisualElement Root, Controls;
            public Button Tie, Untie, Cloth, Lei;
            public TextField Name;
            public SiteData.Cell Cell;
            public string Plant;
            public string NameShown;       // what the field was last set to
            /// <summary>
            /// Pairs each plant with its swatch button, in the order they were added.
            /// </summary>
            public readonly List<(string plant, Button button)> Swatches = new List<(string plant, Button button)>();
        }

        // Points the server scored one measure with, counting up over the moment's own
        // tones — a small rise as it climbs, one higher for a row taken to full — so the
        // score reads as a pay-out. Each row is hidden until its turn, the total ticks up,
        // then the RATING lands, then the skill-point count, then the best.
        // The end-of-run screen and the archive entry share this.
        sealed class ScoreTally
        {
            /// <summary>
            /// Timeline in seconds: the first row starts after Lead, each later row RowGap after
            /// the one before and counts for RowCount; the total takes the slot after the last row
            /// and counts for TotalCount. With two measures, rows start at 0.45 and 1.25, the total
            /// at 2.05 and ends at 2.85, the rating at 3.2, skill at 3.8, done at 4.1.
            /// </summary>
            const float Lead = 0.45f, RowGap = 0.80f, RowCount = 0.6f, TotalCount = 0.8f;
            const float RatingPause = 0.35f;
            const float StampTime = 0.28f;
            const float SkillPause = 0.6f;
            /// <summary>
            /// Shortest spacing between counting ticks; lastTick is shared by every counter, so
            /// counters running at the same moment still play at most one tick per 0.055 s between
            /// them.
            /// </summary>
            const float TickGap = 0.055f;

            /// <summary>
            /// At is the second on the tally clock when this number appears and starts counting,
            /// Length how long the count runs; Shown and Landed make the reveal and the landing
            /// note happen once each.
            /// </summary>
            sealed class Counter
            {
                public VisualElement Row;
                public Label Points;
                public long Target;
                /// <summary>
                /// Set when the row reached its measure's maximum; it picks the higher landing
                /// note.
                /// </summary>
                public bool Full;
                public float At, Length;
                public bool Shown, Landed;
            }

            public readonly Button Root;
            readonly List<Counter> rows = new List<Counter>();
            readonly Counter total;
            readonly VisualElement result;
            readonly VisualElement skill;
            readonly Label letter;
            readonly string rating;
            /// <summary>
            /// Fixed in the constructor from the number of measures and never moved; only start
            /// moves, in Finish.
            /// </summary>
            readonly float ratingAt, skillAt, doneAt;
            public bool Done => done;
            /// <summary>
            /// start is the unscaled time the tally clock counts from; lastTick at -1 lets the very
            /// first tick play at once.
            /// </summary>
            float start, lastTick = -1f;
            /// <summary>
            /// silent mutes every later tone once Finish has run; done stops all further Tick work.
            /// </summary>
            bool silent, ratingShown, skillShown, done;
            /// <summary>
            /// Index of the next skill note still to play, so each of the three sounds once across
            /// any number of Ticks.
            /// </summary>
            int chime;

            public ScoreTally(VisualElement parent, TutorialScore score, (long level, long total)? skillPoints, string best)
            {
                rating = score.Rating;
                // The whole tally is a button whose action is Finish, so a tap anywhere on it
                // skips to the end.
                Root = Btn(parent, "", Finish, "tutorial-score");
                Text(Root, "Your score", "score-heading", "eyebrow-muted");
                // Running start time: each measure's row is scheduled at it, and the total takes
                // the slot after the last row.
                float at = Lead;
                foreach (TutorialScore.Measure measure in score.Measures)
                {
                    VisualElement line = Box(Root, "score-row");
                    Text(line, GameText.ScoreLabel(measure.Id), "score-label");
                    Text(line, GameText.ScoreValue(measure.Id, measure.Unit, measure.Value), "score-value");
                    Label points = Text(line, GameText.ScorePoints(0), "score-points");
                    line.name = "score-" + measure.Id;
                    rows.Add(Hidden(new Counter { Row = line, Points = points,
                        Target = measure.Points, Full = measure.Points >= measure.Max && measure.Max > 0, At = at, Length = RowCount }));
                    at += RowGap;
                }
                VisualElement sum = Box(Root, "score-row", "score-total-row");
                Text(sum, "Total", "score-label");
                Text(sum, "of " + GameText.ScorePoints(score.Max), "score-value");
                total = Hidden(new Counter { Row = sum, Points = Text(sum, GameText.ScorePoints(0), "score-points", "score-total"),
                    Target = score.Total, At = at, Length = TotalCount });
                // The rating waits for the total's count to end plus RatingPause; with no measures
                // the total starts at Lead, so the rating comes at 0.45 + 0.8 + 0.35 = 1.6 s.
                ratingAt = at + TotalCount + RatingPause;
                skillAt = ratingAt + SkillPause;
                doneAt = skillAt + 0.3f;

                // Below the totals: the rating - and, when it came with one,
                // the honest save's points and best grade from the headquarters.
                result = Box(Root, "score-result");
                // The rating's class is built from its lower-cased text, so score.Rating must not
                // be null; "S" gives "score-rating-s".
                VisualElement marker = Box(result, "score-rating", "score-rating-" + rating.ToLowerInvariant());
                letter = Text(marker, rating, "score-rating-letter");
                Text(marker, "Rating", "score-rating-caption");
                skill = Box(result, "score-skill");
                if (skillPoints != null)
                {
                    (long level, long earned) = skillPoints.Value;
                    VisualElement counted = Box(skill, "score-skill-line");
                    Text(counted, "Skill points", "score-skill-label");
                    Text(counted, GameText.ScoreSkillOf(level, earned), "score-skill-value");
                }
                if (best != null) Text(skill, GameText.ScoreBestRating(best), "score-skill-note");
                // The rating marker and the skill block start invisible; the rows were already
                // hidden by Hidden, and Tick fades each in at its time.
                marker.style.opacity = 0f;
                skill.style.opacity = 0f;
                // Unscaled time keeps the tally moving while the game's time scale is paused or
                // slowed.
                start = Time.unscaledTime;
            }

            /// <summary>
            /// Hides the row before its turn and returns the same counter so it can be used inline.
            /// </summary>
            static Counter Hidden(Counter counter) { counter.Row.style.opacity = 0f; return counter; }

            // A tap on the score window lands on it at once: the timer is wound
            // forward past every count (the rating last), and that same Tick
            // plays the finished piece and swaps Continue in. Silent, so the
            // jump is not a fanfare. Finishing is already true at the end of a
            // run's curtain, where the tap actually does something.
            public void Finish()
            {
                // A second Finish, or one after the tally ended by itself, does nothing.
                if (done) return;
                silent = true;
                // Moving start back by doneAt plus one second puts elapsed past every scheduled
                // moment, so the single Tick below shows every final number, the rating at full
                // scale and the done class; silent is set first so none of it sounds.
                start = Time.unscaledTime - doneAt - 1f;
                Tick();
            }

            // Counts each number to its value, then lands the rating, then the
            // skill points.
            public void Tick()
            {
                // Off a panel the tally neither advances nor sounds, but its clock keeps running
                // from start, so the next Tick after attaching jumps to wherever that time now
                // falls.
                if (done || Root.panel == null) return;
                float now = Time.unscaledTime, elapsed = now - start;
                // Every counter is recomputed from elapsed on each call; rows not yet due return
                // early in Count.
                foreach (Counter counter in rows) Count(counter, elapsed, now, false);
                Count(total, elapsed, now, true);
                if (elapsed >= ratingAt)
                {
                    VisualElement shown = letter.parent;
                    // p runs from 0 to 1 over StampTime seconds after ratingAt.
                    float p = Mathf.Clamp01((elapsed - ratingAt) / StampTime);
                    // An overshoot lands past full size rather than easing flat
                    // into it; the opacity clamp keeps the scale's brief lift
                    // from brightening anything past solid.
                    const float back = 1.70158f;
                    // A back ease-out: eased is 0 at p = 0 and 1 at p = 1 and rises above 1 in
                    // between. At p = 0.8 eased is about 1.047, so the scale below is about 0.3 +
                    // 0.7 × 1.047 ≈ 1.03, just past full before settling.
                    float eased = 1f + (back + 1f) * Mathf.Pow(p - 1f, 3f) + back * Mathf.Pow(p - 1f, 2f);
                    // Grows from 0.3 and is pinned to exactly 1 once p reaches 1, so the finished
                    // stamp is not left off by rounding.
                    float scale = p >= 1f ? 1f : Mathf.LerpUnclamped(0.3f, 1f, eased);
                    shown.style.scale = new Scale(new Vector3(scale, scale, 1f));
                    // Opacity reaches full a third of the way through the stamp.
                    shown.style.opacity = Mathf.Clamp01(p * 3f);
                    if (!ratingShown)
                    {
                        ratingShown = true;
                        // The stamp sounds once, while its scale keeps updating on every Tick
                        // until p reaches 1.
                        if (!silent) Bam(rating);
                    }
                }
                if (elapsed >= skillAt)
                {
                    // The skill block fades in over a quarter second.
                    skill.style.opacity = Mathf.Clamp01((elapsed - skillAt) / 0.25f);
                    skillShown = true;
                    // The skill tally's own three notes, after the BAM has had
                    // its second to land.
                    float[] skillTone = { 784f, 988f, 1175f };
                    // Notes are due at skillAt, then 0.08 and 0.16 s later; the loop plays every
                    // note already due in one Tick, so a slow frame still plays all three in
                    // order. When silent, none play.
                    while (!silent && chime < skillTone.Length && elapsed >= skillAt + chime * 0.08f)
                        Tones.Play(skillTone[chime++], 0.14f, TendPulseSeconds);
                }
                // doneAt is always after skillAt, so skillShown is set by then; the check keeps
                // done from being set before the skill block has begun.
                if (elapsed >= doneAt && skillShown)
                {
                    done = true;
                    Root.AddToClassList("score-done");
                }
            }

            // One number, ticking up with an ease-out, its points part
            // ticking alongside while it travels.
            void Count(Counter counter, float elapsed, float now, bool isTotal)
            {
                // Before its scheduled moment a counter stays hidden and at zero.
                if (elapsed < counter.At) return;
                if (!counter.Shown) { counter.Shown = true; counter.Row.style.opacity = 1f; }
                float p = Mathf.Clamp01((elapsed - counter.At) / counter.Length);
                // Cubic ease-out, fast first and slow at the end: for a target of 200 at p = 0.5
                // the label reads round(200 × 0.875) = 175. At p = 1 the exact target is used,
                // since the float product can round away from large values.
                long shown = p >= 1f ? counter.Target : (long)Mathf.Round(counter.Target * (1f - Mathf.Pow(1f - p, 3f)));
                counter.Points.text = GameText.ScorePoints(shown);
                // Once landed, or when silent, only the text updates; in the silent case Landed is
                // still set at p = 1 so no landing note can sound later.
                if (counter.Landed || silent) { if (p >= 1f) counter.Landed = true; return; }
                if (p < 1f)
                {
                    if (now - lastTick >= TickGap)
                    {
                        lastTick = now;
                        // Tick pitch rises with progress: a row's goes from 660 to near 1100, the
                        // total's from ProjectNoticeWidth up by as much as 300.
                        Tones.Play((isTotal ? ProjectNoticeWidth : 660f) + (isTotal ? 300f : 440f) * p, FocusSeenMargin, 0.35f);
                    }
                    return;
                }
                // The count has reached its number: the row answers it with one
                // note, the total with a chord of its own.
                counter.Landed = true;
                if (isTotal) Tones.Chord(new[] { 523.25f, 783.99f }, 0.25f, 0.8f, 1f);
                else Tones.Play(counter.Full ? 1318.5f : 987.8f, 0.12f, 0.6f);
            }

            // The rating's stamp: BAM! — a low knock, then a strike the grade
            // is played on. An S rings like a bell; a failed planting falls
            // rather than strikes.
            static void Bam(string rating)
            {
                // Every rating gets the same low two-note knock first; only the second chord
                // depends on the rating.
                Tones.Chord(new[] { 98f, 147f }, 0.4f, 1f, TeachPaperFade);
                // S gets four notes up to 1046.5, A and B a three-note chord, and any other rating
                // a lower three-note chord starting at 440.
                Tones.Chord(rating == "S" ? new[] { 523.25f, 659.25f, 783.99f, 1046.5f }
                    : rating == "A" || rating == "B" ? new[] { 523.25f, 659.25f, 783.99f }
                    : new[] { 440f, 523.25f, 659.25f }, TendPulseSeconds, 0.9f, 1f);
            }
        }

        // Switching direct begins from the bench (src/butcher/ui.html:855-873):
        // one cell's children, seeded from its library and carried on its
        // settings, those asked for only waiting in the job files until its
        // cell is next ticked. Each provenance folder — every script, in turn,
        // that has a children list: the garden's own, then the plant library,
        // then its environment's home (its height band's home for a
        // chipper-grown one), whether it is the project's or the defaults' —
        // emits the plants it names, the folder's own order or a random one,
        // extras promised at a named odds; the rest of the cell's count fills
        // by weight in favour of the most fertile plant earlier in the list,
        // a zero-weight plant staying out — and within that count names above
        // show_at form before any fill species. No plant list, a count of one
        // or less, or an empty preference begins nothing.
        sealed class SbQuantity
        {
            public IntegerField Field;
            public bool Edited;
            public int Max;
        }

        sealed class SbBankRow
        {
            public SpeciesCatalog.Entry Species;
            public int Fresh, Stored, LegacyFresh;   // LegacyFresh: firesettlings entries.
        }

        sealed class SbBenchRow
        {
            public string Species;
            public VisualElement Row, Picture;
            public Button Pic, Bin;
            public SbMark Mark;
            public Label Count, Room;       // room below Count; an ask in its place
            public SbQuantity Amount;
            public bool PictureSet, Full;   // Full: no room for another
        }

        // A regrowth grow set (src/butcher/library-view.js:2075): one newly
        // grown piece per species, in their own box within the growing rows —
        // the name on top and the words above an odometer that fills under a
        // candle until the piece is laid (g2 → g3) or the job ends.
        sealed class SbBenchJob
        {
            public string Species;
            public string Id;
            public JObject Job;
            public int Stored;
            public bool Done;
            public VisualElement Box, Bar, Fill;
            public Label Name, Words, Light;
            public float Height = -1f;
            public string Phase = "";
        }

        // A blank watch-mark: an empty circle while the species' piece grows,
        // its quarters turning green as it does — drawn rather than typed, so
        // no typeface's O stands in where there is nothing.
        sealed class SbMark : VisualElement
        {
            /// <summary>
            /// Fixed colours, not taken from UiPalette, and the mark registers no palette callback,
            /// so a palette change leaves it as it is.
            /// </summary>
            static readonly Color Paper = new Color32(251, 246, 232, 255);
            static readonly Color Track = new Color32(201, 191, 166, 255);
            static readonly Color Ring = new Color32(46, 125, 50, 255);
            static readonly Color Ink = new Color32(64, 52, 38, 255);

            /// <summary>
            /// Starts at -2, below Draw's -1.5 cutoff, so nothing is drawn until the first Set;
            /// values from -1.5 up to just under 0 draw the start line instead of the ring.
            /// </summary>
            float progress = -2f;   // negative: the start line

            public SbMark()
            {
                pickingMode = PickingMode.Ignore;
                AddToClassList("sb-mark");
                generateVisualContent += Draw;
            }

            public void Set(float value)
            {
                // Changes under 0.004 are ignored, so a value fed in every frame repaints only
                // when the arc would visibly move; the first Set from -2 always passes.
                if (Mathf.Abs(value - progress) < 0.004f) return;
                progress = value;
                MarkDirtyRepaint();
            }

            void Draw(MeshGenerationContext context)
            {
                Rect rect = contentRect;
                // Nothing is drawn before layout gives a width, or while progress still holds its
                // initial value.
                if (rect.width <= 0f || progress < -1.5f) return;
                Painter2D painter = context.painter2D;
                Vector2 center = rect.center;
                // The disc is inset half a pixel so its 1-pixel outline stays inside the content
                // box.
                float radius = Mathf.Min(rect.width, rect.height) / 2f;
                painter.fillColor = Paper;
                painter.BeginPath();
                painter.Arc(center, radius - 0.5f, Angle.Degrees(0f), Angle.Degrees(360f));
                painter.Fill();
                painter.strokeColor = Ink;
                painter.lineWidth = 1f;
                painter.Stroke();
                if (progress < 0f)
                {
                    // The blank key's start line: two ticks across.
                    float length = radius * 0.42f, row = radius * TeachPaperFade;
                    painter.lineWidth = Mathf.Max(ThenNowSweepSeconds, radius * 0.12f);
                    painter.BeginPath();
                    painter.MoveTo(center + new Vector2(-length, -row));
                    painter.LineTo(center + new Vector2(length, -row));
                    painter.MoveTo(center + new Vector2(-length, row));
                    painter.LineTo(center + new Vector2(length, row));
                    painter.Stroke();
                    return;
                }
                // The ring sits inside the disc at TendPitch of the radius, with a stroke of 30%
                // of the radius but never thinner than 2 pixels.
                float ringRadius = radius * TendPitch;
                painter.lineWidth = Mathf.Max(2f, radius * 0.3f);
                painter.strokeColor = Track;
                painter.BeginPath();
                painter.Arc(center, ringRadius, Angle.Degrees(0f), Angle.Degrees(360f));
                painter.Stroke();
                // At exactly 0 only the track ring shows.
                if (progress <= 0f) return;
                painter.strokeColor = Ring;
                painter.BeginPath();
                // The green arc starts at the top and runs clockwise on screen; progress 0.25 ends
                // at 0 degrees, the right side, and values above 1 are clamped to a full ring.
                painter.Arc(center, ringRadius, Angle.Degrees(-90f), Angle.Degrees(-90f + 360f * Mathf.Clamp01(progress)));
                painter.Stroke();
            }
        }

        // Switching's storage row: ± steps (target and max shift apart),
        // butcher/library-view.js:1717-1741.
        sealed class SbStorageRow
        {
            public string Species;
            public VisualElement Row, Picture;
            public Button Pic, Minus, Plus, Max, Bin;
            public Label Count, Slot, Delta, Word;
            public SbQuantity Amount;
            public bool PictureSet;
            public int Stored = -1;
        }

        // An intervention effect's readout, octave-shifted when the underlying
        // chooser rewrote an animal way word into a garden one.
        sealed class EffectLine
        {
            public VisualElement Root;
            public Label Plain;
            public string Words;
            /// <summary>
            /// Each part pairs an animal key with its icon and label; the list exists from
            /// construction, so it is never null.
            /// </summary>
            public readonly List<(string animal, VisualElement icon, Label text)> Parts = new List<(string animal, VisualElement icon, Label text)>();
        }
    }
}
