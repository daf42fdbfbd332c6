/*
 * Rebuilds the seed pouch page only when a composite key of the selected slot, pouch contents,
 * sort mode, bank availability and carried seeds changes, then redraws slot buttons and sorted
 * carried rows with assign or unassign actions. Slot and assign buttons capture their ids in
 * locals, and slot clicks clear the cached key so the next Redraw always rebuilds. The small
 * sealed classes hold the state their callbacks need: stepping quantity fields, returning seeds,
 * matching series, fitting the win dialog, gathering coach targets, one-shot style resets after
 * first layout, collecting covered screen rectangles, and walking a ring of cells.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex;
using Torlavex.World;
using Torlavex.Presentation;
using Torlavex.Play;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>Sends a dropped seed back to the bank it came from.</summary>
        sealed class SeedBankReturn
        {
            public Vector2 Place;
            public Hud Owner;

            /// <summary>
            /// Holds the drop point so the return can be handed out as a method instead of a
            /// closure.
            /// </summary>
            internal void Return() => Owner.ReturnToSeedBank(Place);
        }

        /// <summary>Steps a quantity field by a signed amount, kept within the quantity's maximum.</summary>
        sealed class QuantityStepper
        {
            public SbQuantity Quantity;
            public IntegerField Field;

            /// <summary>
            /// Flags the quantity as edited and clamps to 0 through Max, where a negative Max
            /// counts as 0. Example: value 8, Max 12, Step(10) gives 12. The write skips change
            /// notifications.
            /// </summary>
            internal void Step(int by)
            {
                Quantity.Edited = true;
                Field.SetValueWithoutNotify(Mathf.Clamp(Field.value + by, 0, Mathf.Max(0, Quantity.Max)));
            }
        }

        /// <summary>One press of a stepper arm on a quantity's field.</summary>
        private static void StepQuantity(SbQuantity quantity, IntegerField field, int sign, bool faster) =>
            new QuantityStep { Sign = sign, Stepper = new QuantityStepper { Quantity = quantity, Field = field } }.Press(faster);

        /// <summary>One stepper button: a single step, or ten when held faster.</summary>
        sealed class QuantityStep
        {
            public int Sign;
            public QuantityStepper Stepper;

            /// <summary>
            /// Sign is multiplied by the step size, so Sign -1 with faster gives -10.
            /// </summary>
            internal void Press(bool faster) => Stepper.Step(Sign * (faster ? 10 : 1));
        }

        /// <summary>
        /// Serves as a predicate that matches a series by its Id.
        /// </summary>
        sealed class SeriesMatch
        {
            public string Id;

            internal bool Matches(HistoryCache.Series s) => s.Id == Id;
        }

        /// <summary>Layout state of the win dialog: side or stacked arrangement, and where the hint and paragraph sit.</summary>
        sealed class WinLayout
        {
            public VisualElement Box;
            /// <summary>
            /// DecidedAt and DecidedTouch record the panel size and touch mode at the last layout
            /// decision.
            /// </summary>
            public Vector2 DecidedAt;
            public Hud Owner;
            public bool DecidedTouch;
            public ScrollView Body;
            public VisualElement Words;
            public Label Bank;
            public Label Paragraph;
            public ScoreTally Tally;
            public Dialog Shown;
            public bool Leaving;

            internal void Fit()
            {
                // A box not yet attached to a panel reports a zero size.
                Vector2 size = Box.panel?.visualTree.layout.size ?? Vector2.zero;
                // Only a new size or touch mode resets the arrangement: side and hidden scrollbars
                // for touch, stacked with automatic scrolling otherwise.
                if (size != DecidedAt || Owner.touchActive != DecidedTouch)
                {
                    DecidedAt = size;
                    DecidedTouch = Owner.touchActive;
                    Box.EnableInClassList("win-side", Owner.touchActive);
                    Body.verticalScrollerVisibility = Owner.touchActive ? ScrollerVisibility.Hidden : ScrollerVisibility.Auto;
                }
                // Stacked content that overflows the viewport by more than one unit switches to
                // side, and it stays there until the size or touch mode changes.
                if (!Box.ClassListContains("win-side"))
                {
                    if (Body.contentContainer.layout.height > Body.contentViewport.layout.height + 1f)
                        Box.AddToClassList("win-side");
                }

                bool side = Box.ClassListContains("win-side");
                VisualElement home = side ? Words : Body.contentContainer;
                // Moves the bank label into the words column for side and into the scroll content
                // for stacked, touching the hierarchy only when it is misplaced.
                if (Bank.parent != home) home.Add(Bank);
                if (Paragraph == null) return;
                if (side)
                {
                    // Side spacing before the bank is half a line when the root has ph-short and a
                    // full line otherwise.
                    LineBefore(Paragraph, Bank, Owner.root.ClassListContains("ph-short") ? 0.5f : 1f);
                    return;
                }
                if (Tally != null)
                {
                    LineBefore(Paragraph, Tally.Root, 1f);
                    return;
                }
                // With neither side nor a tally, any bottom margin left from an earlier layout is
                // cleared, writing the style only when one is set.
                if (Paragraph.style.marginBottom.keyword != StyleKeyword.Null)
                    Paragraph.style.marginBottom = StyleKeyword.Null;
            }

            /// <summary>
            /// A change in the box's own geometry refits and then repositions the window; a body
            /// change only refits.
            /// </summary>
            internal void OnGeometry(GeometryChangedEvent e)
            {
                Fit();
                Owner.PlaceWinWindow(Box);
            }

            internal void OnBodyGeometry(GeometryChangedEvent e) => Fit();

            /// <summary>
            /// Advances the tally when present and repositions the window on every tick.
            /// </summary>
            internal void Tick()
            {
                Tally?.Tick();
                Owner.PlaceWinWindow(Box);
            }

            internal void Close() => Owner.CloseDialog(Shown);

            internal void Leave()
            {
                // Leaving is set before CloseDialog, so OnClosed returns early for this path.
                Leaving = true;
                Owner.CloseDialog(Shown);
                Owner.BrandClicked?.Invoke();
            }

            internal void OnClosed()
            {
                if (Leaving) return;
                // In the tutorial the field opens immediately; otherwise it is only flagged to
                // open on entry.
                if (Surfaces.Active(SurfaceScope.Tutorial))
                {
                    Owner.OpenField("the win dialog closed in the yard");
                    return;
                }
                Owner.fieldOpenOnEntry = true;
            }
        }

        /// <summary>Gathers the controls a coach card points at.</summary>
        sealed class CoachTargets
        {
            public Hud Owner;
            public List<VisualElement> Targets;

            internal void AddVerb(Verb verb)
            {
                VisualElement target = Owner.VerbTarget(verb);
                if (target != null) Targets.Add(target);
            }

            internal void AddRaze()
            {
                // Without a pending raze, tree-first counts as false.
                bool treeFirst = Owner.controller.PendingRaze?.TreeFirst ?? false;
                VisualElement target;
                // Touch picks the verb target under Frame5, else the raze-all or OK control;
                // non-touch picks razeEverything or razeOk by tree-first.
                if (Owner.touchActive)
                {
                    if (Frame5) target = Owner.VerbTarget(Verb.Raze);
                    else if (treeFirst) target = Owner.frRazeAll;
                    else target = Owner.frRazeOk;
                }
                else if (treeFirst) target = Owner.razeEverything;
                else target = Owner.razeOk;
                if (target != null) Targets.Add(target);
            }

            internal void Flash() => Owner.coachCard.AddToClassList("coach-flash");
        }

        /// <summary>Clears an element's transition duration once, after its first layout.</summary>
        sealed class TransitionReset
        {
            public bool Back;
            public VisualElement Element;

            internal void Reset()
            {
                // The Back flag keeps repeated geometry events from resetting more than once.
                if (Back) return;
                Back = true;
                // StyleKeyword.Null drops the inline duration, so the stylesheet value applies
                // again.
                Element.style.transitionDuration = new StyleList<TimeValue>(StyleKeyword.Null);
            }

            /// <summary>
            /// The reset is scheduled instead of run inside the geometry event, so the element lays
            /// out once with its transition.
            /// </summary>
            internal void OnGeometry(GeometryChangedEvent e) => Element.schedule.Execute(Reset);
        }

        /// <summary>Drops a tool's bloom classes: the start class after first layout, the bloom class when done.</summary>
        sealed class ToolBloom
        {
            public bool Grown;
            public VisualElement Element;

            internal void Grow()
            {
                // Grown limits the start-class removal to the first geometry event.
                if (Grown) return;
                Grown = true;
                Element.RemoveFromClassList(ToolBloomStartClass);
            }

            internal void OnGeometry(GeometryChangedEvent e) => Element.schedule.Execute(Grow);

            internal void Settle() => Element.RemoveFromClassList(ToolBloomClass);
        }

        /// <summary>Collects the visible area of elements as fractions of the screen, bottom-up.</summary>
        sealed class CoverCollector
        {
            public List<Rect> Covered;
            public Vector2 Size;

            internal void Add(VisualElement element)
            {
                // Skips elements hidden themselves or through an ancestor, and those with opacity
                // below 0.05.
                if (!ShownWithAncestors(element) || element.resolvedStyle.opacity < 0.05f) return;
                Rect bounds = element.worldBound;
                // The negated form also rejects NaN widths or heights.
                if (!(bounds.width > 1f) || !(bounds.height > 1f)) return;
                // Divides by the screen size and flips y, since UI Toolkit y grows downward.
                // Example: Size 1000x500, bounds x 100 to 300, y 50 to 150 give (0.1, 0.7) to
                // (0.3, 0.9).
                Covered.Add(Rect.MinMaxRect(bounds.xMin / Size.x, 1f - bounds.yMax / Size.y, bounds.xMax / Size.x, 1f - bounds.yMin / Size.y));
            }
        }

        /// <summary>Walks a ring of cells and finds where its standing segments end.</summary>
        sealed class RingWalk
        {
            public HashSet<string> Standing;
            public List<string> Ring;
            public int Count;
            public List<SiteData.Cell> Corners;
            public string Pulse;

            internal bool HasSegment(string a, string b) => Standing.Contains(SiteRules.SegmentKey(a, b));

            internal string OpenNeighbour(string hex)
            {
                // Count must equal the ring's length for the wrap-around indices to be right.
                int at = Ring.IndexOf(hex);
                if (at < 0) return null;
                // Adding Count before the modulo makes index 0 wrap to the last cell.
                string before = Ring[(at - 1 + Count) % Count];
                string after = Ring[(at + 1) % Count];
                bool fromBefore = HasSegment(before, hex);
                bool toAfter = HasSegment(hex, after);
                // Exactly one standing side marks the cell as the end of a standing run, and the
                // neighbour across that standing segment is returned; both or neither gives null.
                if (fromBefore != toAfter)
                {
                    if (!fromBefore) return after;
                    return before;
                }
                return null;
            }

            internal bool HasOpenNeighbour(string hex) => OpenNeighbour(hex) != null;

            internal bool IsNotPulse(string hex) => hex != Pulse;
        }

        sealed class RingStart
        {
            public string First;
            public string End;
            public RingWalk Walk;

            /// <summary>
            /// &amp;&amp; binds tighter than ||: a cell qualifies if it is First and not End, or if
            /// it is not End, ends a standing run and is not a corner cell.
            /// </summary>
            internal bool Qualifies(string hex) =>
                hex == First && hex != End
                || hex != End && Walk.OpenNeighbour(hex) != null && !Walk.Corners.Any(c => c.index == hex);
        }
    }
}
