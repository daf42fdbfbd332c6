/*
 * Works out the play screen's layout in points from the screen size, safe-area insets, corner
 * radius, tablet flag and an optional display shape. The result is a dictionary of Rects keyed by
 * control name. Rest builds the base layout: menu pill, stock strip, mission box, top strip, Back,
 * turn discs, brush, compass, five slots, pouch strip and tabs. Verbs, TenSlots, SwapPlace,
 * StockExtras, StockFolded, the pouch-list helpers and the toast helpers then read named entries
 * from Rest's dictionary, so Rest must run first and its keys must exist. The verb pile is a grid
 * of discs anchored on the Turn right disc, shared through the Pile struct; PileFaults checks that
 * grid and PileReading turns it into reading-order text. Rounded corners and side housings are
 * avoided with circle geometry and a sampled clearance search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Play;
using UnityEngine;

namespace Torlavex.UI
{
    /// <summary>
    /// Every member is static and returns plain Rect values; y grows downward, so the strip sits at
    /// the safe top and the slots sit just above the foot.
    /// </summary>
    public static class Frame5Layout
    {
        /// <summary>
        /// The order matters: index i matches PileGrid[i] and Pile.Centres[i], and SwapPlace and
        /// PileFaults index all three together.
        /// </summary>
        public static readonly string[] VerbNames = { "Collect", "Fertilize", "Fence", "Raze", "Delete" };
        public const float QuestionInset = 14f;
        public const float BlockUnderBars = 4f;
        /// <summary>
        /// Added to the right edge of a control that shares rows with the Raze disc, in
        /// RazeNoteLeft.
        /// </summary>
        public const float RazeNoteGap = 6f;
        /// <summary>
        /// Verbs and SwapPlace place the gear at distance (disc radius + GearOut) in direction (sin
        /// a, -cos a). With -45 degrees that is (-0.707, -0.707), up and to the left of the disc
        /// centre. With a 77 pt disc the offset is about (-28.6, -28.6).
        /// </summary>
        public const float GearAngle = -45f;
        public const float GearOut = 2f;
        /// <summary>
        /// The gear glyph is this share of Button, so it is 32 pt for a 48 pt button; GearTouch
        /// adds GearTouchPad to it.
        /// </summary>
        public const float GearShare = 32f / 48f;
        public const float GearTouchPad = 6f;
        /// <summary>
        /// Key of the Fence disc's rim part, used bare and with " touch" appended.
        /// </summary>
        public const string LineMark = "Mark Fence";
        /// <summary>
        /// CloseTab makes the tab this share of the tab line wide and at most CloseTabReach of the
        /// list tall.
        /// </summary>
        public const float CloseTabShare = 0.7f;
        public const float CloseTabReach = 0.75f;
        /// <summary>
        /// Number of coarse samples Furthest takes before it bisects.
        /// </summary>
        const int PileSteps = 180;
        /// <summary>
        /// Room kept for the fertilizer text when the compost arrow is pushed to the strip's right
        /// end.
        /// </summary>
        public const float FertilizerAtCap = 52f;
        public const float TabletPost = 42f;
        /// <summary>
        /// After the last item, a pill extends by this share of its own height to leave room for
        /// its rounded cap; at a height of 48 that is 9.6 pt.
        /// </summary>
        public const float PillCap = 0.2f;
        /// <summary>
        /// PlaceTabs overlaps Decorations onto Assign by this share of the tab height.
        /// </summary>
        public const float StockSwitchGlyph = 0.55f;
        /// <summary>
        /// Preferred width of the mission box as a share of the screen width.
        /// </summary>
        public const float BoxShare = 0.4f;
        /// <summary>
        /// The mission arrow square is BarArrow plus a margin on each side.
        /// </summary>
        public const float BarArrow = 16f;
        public const float TurnGap = 2f;
        public const float PileGap = TurnGap / 2f;
        /// <summary>
        /// Upper bound that PlantRowsBelow clamps to.
        /// </summary>
        public const int PlantRowsMost = 8;
        public const float ToastBesideLeast = 150f;
        public const float LongestName = 133f;
        public const float StripPad = 3f;
        public const int ListUnsortedMost = 4;
        /// <summary>
        /// Tolerance in distance tests, so circles that only just touch still count as meeting or
        /// clear.
        /// </summary>
        public const float Slack = .001f;
        public const float ListBarGutter = 9f;
        /// <summary>
        /// Smallest thumb length ListThumb returns, unless the track itself is shorter.
        /// </summary>
        public const float ListThumbLeast = 20f;
        public const float ListRowShort = 2f;
        public static readonly float Touch = SizeRules.Ios.Control;
        public const float EdgeSliderGap = 4f;
        /// <summary>
        /// Rest only narrows the mission box into the room beside the stock strip if its body,
        /// which ends at the right slider, keeps at least this width.
        /// </summary>
        public const float MissionBodyLeast = 196f;

        /// <summary>
        /// A null android falls back to SizeRules.AndroidNow; the scale passed on is always 1.
        /// </summary>
        public static SizeRules.Tiers TiersOf(bool tablet, bool? android = default) { return SizeRules.For(tablet, android ?? SizeRules.AndroidNow, 1f); }
        public static float LeastButton(bool tablet) { return TiersOf(tablet).Primary; }
        /// <summary>
        /// A 28 pt allowance plus the Secondary tier.
        /// </summary>
        public static float RazeNoteLeast(bool tablet, bool? android = default) { return 28f + TiersOf(tablet, android).Secondary; }

        /// <summary>
        /// Starts at the safe left edge and moves right past each of Assign, Decorations and the
        /// pouch strip that lies wholly left of the Raze disc and overlaps the band of height least
        /// ending at the disc's bottom. A null dictionary or a missing key leaves safeLeft
        /// unchanged. For example, Assign ending at x 180 inside that band gives 186.
        /// </summary>
        public static float RazeNoteLeft(Rect razeDisc, IReadOnlyDictionary<string, Rect> rest, float safeLeft, float least)
        {
            var left = safeLeft;
            foreach (var key in new[] { "Assign", "Decorations", "pouch strip" })
            {
                if (rest != null && rest.TryGetValue(key, out var place) && place.xMax < razeDisc.xMin &&
                    place.yMin < razeDisc.yMax && place.yMax > razeDisc.yMax - least)
                    left = Mathf.Max(left, place.xMax + RazeNoteGap);
            }
            return left;
        }

        /// <summary>
        /// Takes the larger of the Badge tier and the gear glyph plus its pad. Phone and Tablet
        /// always use non-Android button sizes, while the tier here follows android.
        /// </summary>
        public static float GearTouch(bool tablet, bool? android = default)
        {
            var s = tablet ? Tablet : Phone;
            return Mathf.Max(TiersOf(tablet, android).Badge, s.Button * GearShare + GearTouchPad);
        }

        /// <summary>
        /// True only for a Collect or Fence gear against the Raze disc, and only when the gear
        /// centre lies on or outside the disc's circle (within Slack).
        /// </summary>
        public static bool GearMayMeet(string verb, string other, Vector2 gearCentre, Rect disc)
        {
            return (verb == "Collect" || verb == "Fence") && other == "Raze" &&
                   Vector2.Distance(gearCentre, disc.center) >= disc.width / 2f - Slack;
        }

        /// <summary>
        /// First moves the Raze rect one grid step further along the vector from the Fence centre
        /// to the Raze centre. If a Raze gear is given, both rects are treated as circles whose
        /// diameters are their widths. When they would come closer than the sum of their radii, the
        /// place slides sideways until its centre is sqrt(reach² - dy²) to the left of the gear
        /// centre.
        /// </summary>
        public static Rect MulchPlace(Rect raze, Rect fence, Rect? razeGear)
        {
            var place = new Rect(raze.position + (raze.center - fence.center), raze.size);
            if (!razeGear.HasValue) return place;
            var gear = razeGear.Value;
            var reach = (place.width + gear.width) / 2f + Slack;
            var dy = place.center.y - gear.center.y;
            var dx = gear.center.x - place.center.x;
            // The test is skipped when the vertical distance alone already clears reach, because
            // the square root would then be taken of a negative number.
            if (Mathf.Abs(dy) < reach && dx < Mathf.Sqrt(reach * reach - dy * dy))
                place.position += new Vector2(dx - Mathf.Sqrt(reach * reach - dy * dy), 0f);
            return place;
        }

        /// <summary>
        /// Gives the dictionary key of a verb's small rim control, or null when the verb has none.
        /// Verbs places the rect under this key and under the key with " touch", and PlantBottom
        /// reads those touch keys.
        /// </summary>
        public static string RimPart(string verb)
        {
            switch (verb)
            {
                case "Collect":
                case "Raze":
                    return "Gear " + verb;
                case "Fence":
                    return LineMark;
                default:
                    return null;
            }
        }

        public static float AssignWidth(bool tablet) { return tablet ? 81 : 70; }
        public static float DecorationsWidth(bool tablet) { return tablet ? 131 : 115; }

        /// <summary>
        /// Checks every requested verb before building anything, so an unknown verb throws
        /// ArgumentException and nothing is returned. Duplicates collapse in the HashSet. The
        /// result always follows TutorialPath order, whatever order the input has.
        /// </summary>
        public static List<string> TutorialOrder(IEnumerable<string> open)
        {
            var wanted = new HashSet<string>(open);
            foreach (var verb in wanted)
            {
                if (Array.IndexOf(TutorialPath, verb) < 0)
                    throw new ArgumentException(verb + " is not a verb of the pile's path", nameof(open));
            }
            var order = new List<string>();
            foreach (var verb in TutorialPath)
            {
                if (wanted.Contains(verb)) order.Add(verb);
            }
            return order;
        }

        /// <summary>
        /// The i-th verb of order takes the rect of the i-th verb of TutorialPath, so open verbs
        /// fill the earliest path places. For example, order {Collect, Delete} puts Collect on
        /// Fertilize's rect and Delete on Collect's rect. Entries beyond the path length are
        /// dropped.
        /// </summary>
        public static Dictionary<string, Rect> TutorialPile(IReadOnlyDictionary<string, Rect> verbs, IReadOnlyList<string> order)
        {
            var pile = new Dictionary<string, Rect>();
            for (var index = 0; index < order.Count && index < TutorialPath.Length; index++)
                pile[order[index]] = verbs[TutorialPath[index]];
            return pile;
        }

        public static float PersonWords(bool tablet) { return tablet ? 56 : 48; }
        public static float StockItem(bool tablet) { return tablet ? 44 : 36; }
        public static float StockIcon(bool tablet) { return tablet ? 30 : 26; }
        public static float StockAmount(bool tablet) { return tablet ? 17 : 16; }
        public static Vector2 StockSwitch(bool tablet) { return tablet ? new Vector2(40f, 26f) : new Vector2(34f, 22f); }
        public static Vector2 StockHandle(bool tablet) { return tablet ? new Vector2(22f, 38f) : new Vector2(18f, 32f); }
        public static float StockHandleMark(bool tablet) { return tablet ? 18 : 16; }
        /// <summary>
        /// The body is centred vertically in a pill of height ph. The touch strip is full height
        /// and touch wide, centred on the body, but never starts left of least, so it cannot
        /// overlap the touch column before it.
        /// </summary>
        static (Rect, Rect) Handle(float x, float least, float ph, Vector2 size, float touch)
        {
            var body = new Rect(x, (ph - size.y) / 2f, size.x, size.y);
            return (body, new Rect(Mathf.Max(x + size.x / 2f - touch / 2f, least), 0f, touch, ph));
        }

        /// <summary>
        /// Rebuilds the tail of an already built strip: the extras present are found by their
        /// "stock dogs" and "stock map" keys. With no extras, the handle follows the pill directly.
        /// Otherwise the extras restart 4 pt after the pill, using the first extra's existing touch
        /// width. Only the changed entries are returned, and the caller merges them.
        /// </summary>
        public static Dictionary<string, Rect> StockFolded(Dictionary<string, Rect> places)
        {
            var pill = places["pill"];
            var handle = places["stock handle"];
            var touch = places["stock handle touch"];
            var open = Array.FindAll(ExtraKinds, kind => places.ContainsKey("stock " + kind));
            if (open.Length == 0)
            {
                var (body, t) = Handle(pill.xMax, pill.xMax, pill.height, handle.size, touch.width);
                return new Dictionary<string, Rect> { ["stock handle"] = body, ["stock handle touch"] = t };
            }
            var first = places["stock " + open[0]];
            var extra = ExtraItems(open, pill.xMax + 4f, pill.xMax, first,
                                   places["stock " + open[0] + " touch"].width, pill.height, out var xf, out var ef);
            var rectStock = places["stock"];
            var (body2, t2) = Handle(xf, ef, pill.height, handle.size, touch.width);
            extra["stock"] = new Rect(rectStock.x, rectStock.y, xf - rectStock.x, rectStock.height);
            extra["stock handle"] = body2;
            extra["stock handle touch"] = t2;
            return extra;
        }

        /// <summary>
        /// Adds the dogs and map items after the fertilizer item, behind a 1 pt divider 4 pt past
        /// it. The divider is 8 pt shorter than the fertilizer item and centred in the strip. The
        /// strip's width is stretched to the new end, and the handle follows. When neither flag is
        /// set, an empty dictionary is returned.
        /// </summary>
        public static Dictionary<string, Rect> StockExtras(Dictionary<string, Rect> rest, bool tablet, bool dogs, bool map, bool? android = default)
        {
            var open = Array.FindAll(ExtraKinds, kind => kind == "dogs" ? dogs : map);
            if (open.Length == 0) return new Dictionary<string, Rect>();
            var f = rest["stock fertilizer"];
            var rectStock = rest["stock"];
            var touch = TiersOf(tablet, android).Touch;
            // The divider sits 2 + 2 pt past the fertilizer item; the items begin 5 pt after the
            // divider, and their touch strips begin just after it.
            var first = f.xMax + 2f + 2f;
            var ph = f.height - 8f;
            var extra = ExtraItems(open, first + 1f + 4f, first + 1f, f, touch, rectStock.height,
                                   out var xf, out var ef);
            var (body, t) = Handle(xf, ef, rectStock.height, StockHandle(tablet), touch);
            extra["stock"] = new Rect(rectStock.x, rectStock.y, xf - rectStock.x, rectStock.height);
            extra["stock divider"] = new Rect(first, (rectStock.height - ph) / 2f, 1f, ph);
            extra["stock handle"] = body;
            extra["stock handle touch"] = t;
            return extra;
        }

        /// <summary>
        /// Lays the items out left to right with 4 pt between them, each the size of like. Each
        /// touch strip starts no further left than the previous strip's end, which chains them
        /// without overlap. end takes back the last 4 pt step and adds the pill cap, giving the
        /// last item's xMax + PillCap * ph; reach is the last touch strip's right edge.
        /// </summary>
        static Dictionary<string, Rect> ExtraItems(string[] kinds, float x, float least, Rect like, float touch, float ph,
                                                    out float end, out float reach)
        {
            var rects = new Dictionary<string, Rect>();
            foreach (var kind in kinds)
            {
                var body = new Rect(x, like.y, like.width, like.height);
                var t = new Rect(Mathf.Max(body.center.x - touch / 2f, least), 0f, touch, ph);
                rects["stock " + kind] = body; rects["stock " + kind + " touch"] = t;
                x = body.xMax + 4f;
                least = t.xMax;
            }
            end = x - 4f + PillCap * ph;
            reach = least;
            return rects;
        }
        public static float TurnDisc(bool tablet) { return tablet ? 98 : 77; }
        public static float CornerDisc(bool tablet) { return TurnDisc(tablet); }
        public static float AccordionLeast(bool tablet) { return ListPanelWidth(155.16667f, tablet); }
        public static float BoxLine(bool tablet, bool? android = default) { return TiersOf(tablet, android).Row; }
        public static float TabLine(bool tablet, bool? android = default) { return TiersOf(tablet, android).Secondary; }
        public static float PlantRowHeight(bool tablet, bool? android = default) { return BoxLine(tablet, android); }
        public static float MissionOpenHeight(bool tablet, bool? android = default) { var s = tablet ? Tablet : Phone; return BoxLine(tablet, android) + s.ChipHeight; }
        public static float RestartWidth(bool tablet) { return tablet ? 96 : 84; }
        public static float ListRowParts(bool tablet) { return tablet ? 90 : 82; }

        /// <summary>
        /// Returns a strip one eighth of the diameter tall, lying just above y.
        /// </summary>
        static Rect Tips(float x, float y, float width, float diameter)
        {
            var mark = diameter * 0.125f;
            return new Rect(x, y - mark, width, mark);
        }

        /// <summary>
        /// Centres a disc of radius r in a bottom corner of a screen whose corners have this
        /// radius. Moving (radius - pad)/sqrt 2 along the diagonal keeps the disc plus gap inside
        /// the arc, and each axis is held at least pad from its edge. For a square corner (radius
        /// 0), radius - d is pad/sqrt 2, so the disc sits r + gap from both edges. The y value also
        /// stays r above the bottom inset.
        /// </summary>
        static Vector2 CornerCircle(float width, float height, float bottom, float radius, bool right, float r, float gap)
        {
            var pad = r + gap;
            var d = (radius - pad) / Mathf.Sqrt(2f);
            var fingerX = Mathf.Max(radius - d, pad);
            var fingerY = Mathf.Max(radius - d, r + gap);
            return new Vector2(right ? width - fingerX : fingerX, Mathf.Min(height - fingerY, height - bottom - r));
        }

        /// <summary>
        /// Keeps the given centre when it lies past the arc on either axis, or when the disc
        /// already fits inside the arc (distance to the arc centre plus r at most radius).
        /// Otherwise both coordinates are raised to the diagonal position the arc allows.
        /// </summary>
        static Vector2 UpperLeftCircle(float cx, float cy, float radius, float r, float gap)
        {
            if (cx >= radius || cy >= radius ||
                Mathf.Sqrt((radius - cx) * (radius - cx) + (radius - cy) * (radius - cy)) + r <= radius)
                return new Vector2(cx, cy);
            var hand = Mathf.Max(radius - (radius - gap - r) / Mathf.Sqrt(2f), r + gap);
            return new Vector2(Mathf.Max(cx, hand), Mathf.Max(cy, hand));
        }

        /// <summary>
        /// Puts the centre at the arc's diagonal inset from the right edge, and at least r below
        /// the safe top.
        /// </summary>
        static Vector2 UpperRightCircle(float width, float top, float radius, float r, float gap)
        {
            var hand = Mathf.Max(radius - (radius - gap - r) / Mathf.Sqrt(2f), r + gap);
            return new Vector2(width - hand, Mathf.Max(hand, top + r));
        }

        /// <summary>
        /// Builds the base dictionary; every other layout method reads its keys. The mini parameter
        /// does not change the result here.
        /// </summary>
        public static Dictionary<string, Rect> Rest(float width, float height, InterfaceLayout.Insets safe, float corner,
                                                    bool tablet, bool? android = default, bool? mini = default,
                                                    DisplayShape display = null, bool? housingLeft = default,
                                                    bool dogs = false, bool map = false)
        {
            var s = tablet ? Tablet : Phone;
            var tiers = TiersOf(tablet, android);
            var button = s.Button;
            var line = BoxLine(tablet, android);
            var top = safe.Top;
            var left = safe.Left;
            var right = safe.Right;
            // The bottom inset is ignored in landscape.
            var bottom = width > height ? 0f : safe.Bottom;
            var foot = height - bottom;
            // Content top under the top strip, used only for the inset rect. When the bar is
            // hidden, it is just a margin under the safe top.
            var then = TouchHidden.TopBar ? top + s.Margin : Mathf.Max(top + s.Strip + 2f, top + s.Strip - 4f + button * 0.125f);
            var leftEdge = left + s.Margin;
            var slotY = foot - s.SlotHeight - 2f;
            var cornerDisc = CornerDisc(tablet) / 2f;
            // The left end of the inset follows a corner-sized disc pushed right by the upper-left
            // screen arc.
            var cornerDiagonal = UpperLeftCircle(leftEdge + cornerDisc, then + cornerDisc, corner, cornerDisc, s.Margin).x;
            if (display == null) display = DisplayShapes.ForScreen(width, height);
            // A housing only counts in landscape; leftHousing is set only when that housing sits
            // on the left edge.
            var housing = display != null && display.HasHousing && width > height ? display : null;
            var leftHousing = housing != null && HousingLeft(width, height, housing, housingLeft) ? housing : null;
            var ph = button;
            var half = ph / 2f;
            var glyph = tiers.Glyph;
            var half_ = half;
            // The menu is a square of side ph; the Person section follows it. With a 48 pt button
            // and a 6 pt margin, title is 36 and pace is 6 + 36 + 4 + 48 + 9.6 = 103.6, so the
            // pill ends at 151.6.
            var pivot = half_ + half;
            var title = s.Button - 2f * s.Margin;
            var pace = s.Margin + title + 4f + PersonWords(tablet) + PillCap * ph;
            var self = pivot + pace;
            var rests = new Dictionary<string, Rect>
            {
                ["pill"] = new Rect(0, 0, self, ph),
                ["Menu"] = new Rect(0, 0, pivot, ph),
                ["Menu icon"] = new Rect(half_ - glyph / 2f, half - glyph / 2f, glyph, glyph),
                ["Person"] = new Rect(pivot, 0, pace, ph),
                ["Person ring"] = new Rect(pivot + s.Margin, s.Margin, title, title),
                ["Person words"] = new Rect(pivot + s.Margin + title + 4f, s.Margin, PersonWords(tablet), title),
            };
            var slot = StockItem(tablet);
            // The terms reduce to ph / 2, so each switch is centred vertically in the pill.
            var quantity = (ph - title) / 2f + (title - StockIcon(tablet) - StockAmount(tablet)) / 2f + (StockIcon(tablet) + StockAmount(tablet)) / 2f;
            var active = StockSwitch(tablet);
            var pad = Mathf.Max(tiers.Touch, active.x);
            var x = self + 4f;
            // Every stock item is followed by a 2 pt gap, and only the first two items also get a
            // switch column pad wide.
            for (var item = 0; item < StockKinds.Length; item++)
            {
                rests["stock " + StockKinds[item]] = new Rect(x, (ph - title) / 2f, slot, title);
                x += slot + 2f;
                if (item < 2)
                {
                    var switch_ = item == 0 ? "wood switch" : "compost switch";
                    rests[switch_] = new Rect(x + (pad - active.x) / 2f, quantity - active.y / 2f, active.x, active.y);
                    rests[switch_ + " touch"] = new Rect(x, 0f, pad, ph);
                    x += pad + 2f;
                }
            }
            var last = x - 2f + PillCap * ph;
            // The stock rect starts half a pill height left of the pill's end, so it tucks under
            // the pill's rounded cap.
            rests["stock"] = new Rect(self - half, 0f, last - (self - half), ph);
            var (tab, touch_) = Handle(last, x, ph, StockHandle(tablet), tiers.Touch);
            rests["stock handle"] = tab;
            rests["stock handle touch"] = touch_;
            // With dogs or map set, StockExtras is called only to learn where the handle touch
            // would end; its rects are not stored in this dictionary.
            var handleEnd = (dogs | map ? StockExtras(rests, tablet, dogs, map, android) : rests)["stock handle touch"].xMax;
            var share = BoxShare * width;
            var missionTop = 0f;
            var room = width - handleEnd - s.Gap;
            // When the room beside the stock strip is less than the preferred share, the box
            // narrows to that room only if the room is at least AccordionLeast and the body stays
            // MissionBodyLeast wide. Otherwise the box keeps its share and drops below the pill.
            if (room < share)
            {
                if (room >= AccordionLeast(tablet) && RightSliderLeft(width, safe.Right, tablet) - 4f - (width - room) >= MissionBodyLeast)
                    share = room;
                else
                    missionTop = ph + s.Margin;
            }
            var missionX = width - share;
            var arrow = BarArrow + 2f * s.Margin;
            var arrowCentre = missionTop + line / 2f;
            var arrowReach = arrow / 2f;
            // When the arrow's centre lies inside the top-right arc, the reach grows so that the
            // centre keeps arrowReach clear of the arc. The inner circle of radius corner -
            // arrowReach is crossed at the arrow's height to get that inset.
            if (corner > 0f && arrowCentre < corner && corner - arrowReach > corner - arrowCentre)
                arrowReach = Mathf.Max(arrowReach, corner - Mathf.Sqrt((corner - arrowReach) * (corner - arrowReach) - (corner - arrowCentre) * (corner - arrowCentre)));
            // A right-side housing uses its deepest point, a left-side housing counts as 0, and
            // with no housing the safe right inset applies; any positive value is padded by a
            // margin.
            var housingRight = housing == null ? right : !HousingLeft(width, height, housing, housingLeft) ? HousingReach(housing, height) : 0f;
            var arrowInset = Mathf.Max(arrowReach - arrow / 2f, housingRight > 0f ? housingRight + s.Margin : 0f);
            var arrowX = width - arrowInset - arrow;
            var stripTop = top + 4f;
            // Horizontal inset of the corner arc at the strip's text top, plus 1; it is used only
            // when the text top is still within the corner radius.
            var below = corner - Mathf.Sqrt(corner * corner - (corner - stripTop) * (corner - stripTop)) + 1f;
            var left_ = stripTop >= corner ? leftEdge : Mathf.Max(leftEdge, below);
            var right_ = stripTop >= corner ? width - right - s.Margin : Mathf.Min(width - right - s.Margin, width - below);
            var right__ = right_;
            if (!TouchHidden.TopBar && !TouchHidden.Compost)
            {
                var small = tiers.Small;
                var compostX = missionX - 2f - small;
                // If the compost arrow would come within Gap of the stock handle, it moves to the
                // strip's right end, with room left for the fertilizer text, and the mission box
                // drops below it.
                if (compostX - handleEnd < s.Gap)
                {
                    compostX = right_ - 2f - FertilizerAtCap - small;
                    missionTop = Mathf.Max(missionTop, top + small + 2f);
                }
                rests["compost arrow"] = new Rect(compostX, top, small, small);
                rests["fertilizer"] = new Rect(compostX + small + 2f, stripTop, right_ - compostX - small - 2f, s.Strip - 8f);
                // The strip text then ends 2 pt before the compost arrow.
                right__ = compostX - 2f;
            }
            if (!TouchHidden.TopBar)
            {
                rests["strip"] = new Rect(0f, top, width, s.Strip);
                rests["strip words"] = new Rect(left_, stripTop, right__ - left_, s.Strip - 8f);
            }
            // The box holds a title line and a chip row. The body ends 4 pt before the right
            // slider, and Restart sits under the title, right-aligned to the same inset as the
            // arrow.
            rests["mission box"] = new Rect(missionX, missionTop, share, line + s.ChipHeight);
            rests["mission title"] = new Rect(missionX, missionTop, share, line);
            rests["mission body"] = new Rect(missionX, missionTop + line, RightSliderLeft(width, safe.Right, tablet) - 4f - missionX, s.ChipHeight);
            rests["mission arrow"] = new Rect(arrowX, missionTop + (line - arrow) / 2f, arrow, arrow);
            rests["Restart"] = new Rect(width - arrowInset - RestartWidth(tablet), missionTop + s.ChipHeight, RestartWidth(tablet), line);
            // A zero-height rect that only marks the horizontal content band at the content top.
            // PouchListBox, ToastUnderMission and Verbs use its right edge.
            rests["inset"] = new Rect(cornerDiagonal - cornerDisc, then, width - right - s.Margin - (cornerDiagonal - cornerDisc), 0f);
            var back = UpperRightCircle(width, top, corner, button / 2f, s.Margin);
            rests["Back"] = new Rect(back.x - button / 2f, back.y - button / 2f, button, button);
            var turn = CornerCircle(width, height, bottom, corner, false, cornerDisc, s.Margin);
            var turnLeft = new Rect(turn.x - cornerDisc, turn.y - cornerDisc, 2f * cornerDisc, 2f * cornerDisc);
            rests["Turn left"] = turnLeft;
            // Turn right is flush with the right edge and the foot, with no corner adjustment.
            // PileFaults expects exactly this.
            rests["Turn right"] = new Rect(width - 2f * cornerDisc, foot - 2f * cornerDisc, 2f * cornerDisc, 2f * cornerDisc);
            var brush = BrushPlace(turn.x, turnLeft.y - 2f - button, button, leftEdge, housing != null, leftHousing, height, s.Margin);
            rests["Brush"] = brush;
            // Brush raised clears the second slot row that TenSlots adds; TenSlots switches to it
            // when the normal Brush overlaps the taller strip.
            rests["Brush raised"] = BrushPlace(turn.x, slotY - BackUp(tablet) - 3f - 2f - button, button, leftEdge, housing != null, leftHousing, height, s.Margin);
            if (!TouchHidden.Compass)
            {
                var compass = tiers.Indicator;
                // Centred over Turn left's centre, but clamped so it starts no further left than
                // leftEdge and ends no further right than Turn left.
                rests["compass"] = new Rect(Mathf.Min(Mathf.Max(turn.x - compass / 2f, leftEdge), turnLeft.xMax - compass),
                                            brush.y - 2f - compass, compass, compass);
            }
            // The slots start at least 2 pt right of Turn left.
            var slotX = Mathf.Max(leftEdge, turnLeft.xMax + 2f);
            for (var index = 0; index < 5; index++)
                rests[string.Format("slot {0}", index + 1)] = new Rect(slotX + s.SlotPitch * index, slotY, s.SlotWidth, s.SlotHeight);
            var strip = PouchStrip(slotX, slotY, slotY, foot, turnLeft, s);
            rests["pouch strip"] = strip;
            PlaceTabs(rests, strip, brush, s, tablet, TabLine(tablet, android));
            rests["safe area"] = new Rect(left, top, width - left - right, foot - top);
            return rests;
        }

        /// <summary>
        /// Samples the housing depth every 0.25 pt from the edge start to half the side. For each
        /// sample with a positive depth, it measures the distance from the centre to the housing
        /// point (depth, along), minus r. A centre inside the depth counts as 0 horizontally.
        /// Returns positive infinity when no sample has depth, so callers treat that as clear.
        /// </summary>
        public static float HousingClearance(DisplayShape housing, float cx, float cy, float r, float side)
        {
            var clearance = float.PositiveInfinity;
            for (var step = 0; step <= (int)(side / 2f / 0.25f); step++)
            {
                var along = step * 0.25f;
                var depth = housing.HousingDepth(along);
                if (depth > 0f)
                    clearance = Mathf.Min(clearance, Mathf.Sqrt(Mathf.Max(0f, cx - depth) * Mathf.Max(0f, cx - depth) + (cy - along) * (cy - along)) - r);
            }
            return clearance;
        }

        /// <summary>
        /// The deepest housing depth over the whole side at 0.25 pt steps, or 0 when there is none.
        /// </summary>
        static float HousingReach(DisplayShape housing, float side)
        {
            var reach = 0f;
            for (var step = 0; step <= (int)(side / 0.25f); step++)
                reach = Mathf.Max(reach, housing.HousingDepth(step * 0.25f));
            return reach;
        }

        public static float BackRight(bool tablet) { return tablet ? 8 : 6; }
        public static float BackUp(bool tablet) { return tablet ? 8 : 6; }
        public static float SwapDisc(bool tablet) { return tablet ? 36 : 30; }

        /// <summary>
        /// Pads the slot band by StripPad on every side. The left edge never starts before Turn
        /// left ends, and the bottom is clamped to the foot. Five pitches minus the trailing 2 pt
        /// gap cover the slots themselves.
        /// </summary>
        static Rect PouchStrip(float x0, float topRowY, float rowY, float bottom, Rect turnLeft, Sizes s)
        {
            var xMin = Mathf.Max(x0 - StripPad, turnLeft.xMax);
            var yMin = topRowY - StripPad;
            return Rect.MinMaxRect(xMin, yMin, x0 + s.SlotPitch * 5f - 2f + StripPad, Mathf.Min(rowY + s.SlotHeight + StripPad, bottom));
        }

        /// <summary>
        /// Without a landscape housing (bare false), the disc is centred on cx but held right of
        /// lx. When the housing is not on the left, or the disc already clears it by margin, the
        /// disc is centred on cx. Otherwise Furthest scans x from cx out to the housing's full
        /// reach and returns the nearest x that clears by margin. If none does, the disc goes to
        /// the reach.
        /// </summary>
        static Rect BrushPlace(float cx, float y, float size, float lx, bool bare, DisplayShape leftHousing, float side, float margin)
        {
            var radius = size / 2f;
            if (!bare)
                return new Rect(Mathf.Max(cx, lx + radius) - radius, y, size, size);
            if (leftHousing == null || SideClearance(leftHousing, cx, y + radius, radius, side) >= margin)
                return new Rect(cx - radius, y, size, size);
            var reach = HousingReach(leftHousing, side) + radius + margin;
            var free = Furthest(u => new Vector2(-u, y + radius), -reach, -cx,
                                centre => SideClearance(leftHousing, centre.x, centre.y, radius, side) >= margin);
            return new Rect((free.HasValue ? -free.Value : reach) - radius, y, size, size);
        }

        /// <summary>
        /// Folds cy into the near half of the side, because HousingClearance only samples up to
        /// half the side.
        /// </summary>
        static float SideClearance(DisplayShape housing, float cx, float cy, float r, float side)
        {
            return HousingClearance(housing, cx, Mathf.Min(cy, side - cy), r, side);
        }

        /// <summary>
        /// Places two tabs of height Button/2 resting on the strip's top edge, starting right of
        /// the brush by Gap. Decorations overlaps Assign, and their touch areas split within the
        /// overlap, rounded down to 0.1 pt. For a 48 pt button, the overlap is 13.2 and the split
        /// falls 6.6 left of Assign's end. The touch areas are line tall, ending at the tab bottom.
        /// </summary>
        static void PlaceTabs(Dictionary<string, Rect> places, Rect strip, Rect brush, Sizes s, bool tablet, float line)
        {
            var height = s.Button / 2f;
            var overlap = height * StockSwitchGlyph;
            var x = Mathf.Max(strip.x, brush.xMax + s.Gap);
            var assign = new Rect(x, strip.y - height, AssignWidth(tablet), height);
            var decorations = new Rect(assign.xMax - overlap, assign.y, DecorationsWidth(tablet), height);
            var split = assign.xMax - Mathf.Floor(overlap / 2f * 10f) / 10f;
            places["Assign"] = assign;
            places["Assign touch"] = Rect.MinMaxRect(x, assign.yMax - line, split, assign.yMax);
            places["Decorations"] = decorations;
            places["Decorations touch"] = Rect.MinMaxRect(split, assign.yMax - line, decorations.xMax, assign.yMax);
        }

        /// <summary>
        /// Adds slots 6 to 10 as a second row, BackRight to the right and BackUp above the first
        /// row. The strip grows up and right to hold them, Swap is placed, the brush is raised if
        /// the new strip overlaps it, and the tabs are placed again on the new strip. Only the
        /// entries to add or overwrite are returned.
        /// </summary>
        public static Dictionary<string, Rect> TenSlots(Dictionary<string, Rect> rest, bool tablet, bool? android = default)
        {
            var s = tablet ? Tablet : Phone;
            var first = rest["slot 1"];
            var shift = BackRight(tablet);
            var y = first.y - BackUp(tablet);
            var places = new Dictionary<string, Rect>();
            for (var index = 0; index < 5; index++)
                places[string.Format("slot {0}", index + 6)] = new Rect(first.x + s.SlotPitch * index + shift, y, s.SlotWidth, s.SlotHeight);
            var strip = rest["pouch strip"];
            strip = Rect.MinMaxRect(strip.xMin, y - StripPad, strip.xMax + shift, strip.yMax);
            places["pouch strip"] = strip;
            var (swap, swapTouch) = SwapPlace(rest, tablet, android);
            places["Swap"] = swap;
            places["Swap touch"] = swapTouch;
            var brush = rest["Brush"];
            if (brush.Overlaps(strip)) brush = rest["Brush raised"];
            places["Brush"] = brush;
            PlaceTabs(places, strip, brush, s, tablet, TabLine(tablet, android));
            return places;
        }

        /// <summary>
        /// Tries to place Swap's touch circle just right of slot 5. Room is the smallest clearance
        /// from every verb disc and from the Collect and Raze gear touch circles, using the pile
        /// anchored on Turn right. If that is under Gap (within Slack), Swap drops to the bottom of
        /// the safe area at the same x.
        /// </summary>
        public static (Rect, Rect) SwapPlace(Dictionary<string, Rect> rest, bool tablet, bool? android = default)
        {
            var s = tablet ? Tablet : Phone;
            var radius = SwapDisc(tablet) / 2f;
            var touch = TiersOf(tablet, android).Touch / 2f;
            var pile = new Pile(rest);
            var verb = pile.Diameter / 2f;
            var gearAt = (verb + GearOut) * new Vector2(Mathf.Sin(GearAngle * Mathf.Deg2Rad), -Mathf.Cos(GearAngle * Mathf.Deg2Rad));
            var gear = GearTouch(tablet, android) / 2f;
            float Room(Vector2 at)
            {
                var room = float.MaxValue;
                for (var index = 0; index < pile.Centres.Length; index++)
                {
                    room = Mathf.Min(room, Vector2.Distance(at, pile.Centres[index]) - touch - verb);
                    var name = VerbNames[index];
                    if (name == "Collect" || name == "Raze")
                        room = Mathf.Min(room, Vector2.Distance(at, pile.Centres[index] + gearAt) - touch - gear);
                }
                return room;
            }
            var slot = rest["slot 5"];
            var centre = new Vector2(slot.xMax + touch, slot.center.y);
            if (Room(centre) < s.Gap - Slack)
                centre.y = rest["safe area"].yMax - touch;
            return (new Rect(centre.x - radius, centre.y - radius, 2f * radius, 2f * radius),
                    new Rect(centre.x - touch, centre.y - touch, 2f * touch, 2f * touch));
        }

        public static bool MiniOf(bool? mini) { return mini ?? FieldHooks.FlatMap(); }
        public static float ListHeader(bool tablet = false, bool? android = default) { return TiersOf(tablet, android).Secondary; }
        /// <summary>
        /// At least 44 pt on phones and 52 pt on tablets, or the Secondary tier if that is larger.
        /// </summary>
        public static float ListRow(bool tablet, bool? android = default) { return Mathf.Max(tablet ? 52f : 44f, TiersOf(tablet, android).Secondary); }
        // A list's rows top down, each ListRow tall across the list's width: "pouch row 1" and on.
        public static List<(string name, Rect rect)> RowRegions(Rect list, int rows, bool tablet) =>
            Enumerable.Range(0, rows).Select(i => ($"pouch row {i + 1}", new Rect(list.xMin, list.yMin + i * ListRow(tablet), list.width, ListRow(tablet)))).ToList();

        /// <summary>
        /// Scans u from hi down to lo in PileSteps steps and stops at the first sample where free
        /// holds, returning hi itself if it is already free. Between that sample and the previous
        /// one, 24 halvings find the boundary, and the result stays on the free side. Returns null
        /// if no sample is free.
        /// </summary>
        static float? Furthest(Func<float, Vector2> at, float lo, float hi, Func<Vector2, bool> free)
        {
            var step = (hi - lo) / PileSteps;
            for (var index = 0; index <= PileSteps; index++)
            {
                var u = hi - index * step;
                if (!free(at(u))) continue;
                if (index == 0) return u;
                var good = u;
                var bad = u + step;
                for (var halving = 0; halving < 24; halving++)
                {
                    var mid = (good + bad) / 2f;
                    if (free(at(mid))) good = mid;
                    else bad = mid;
                }
                return good;
            }
            return null;
        }

        /// <summary>
        /// An explicit housingLeft wins; otherwise the display shape's edge decides, and a missing
        /// shape means false.
        /// </summary>
        static bool HousingLeft(float width, float height, DisplayShape display, bool? housingLeft)
        {
            if (housingLeft.HasValue) return housingLeft.Value;
            var shape = display ?? DisplayShapes.ForScreen(width, height);
            if (shape == null) return false;
            return FrameBand.HousingEdge(width, height, shape) == FrameOutline.Edge.Left;
        }

        /// <summary>
        /// Only a landscape profile whose model has a housing can answer true. Then the name
        /// decides: anything not ending in "-landscape-right" counts as left.
        /// </summary>
        public static bool HousingLeftOf(InterfaceLayout.Profile profile)
        {
            if (profile.Landscape)
            {
                var shape = DisplayShapes.ForModel(profile.Model);
                if (shape != null && shape.HasHousing)
                    return !profile.Name.EndsWith("-landscape-right");
            }
            return false;
        }

        /// <summary>
        /// Collects a message for each broken rule, and an empty list means the grid holds. Every
        /// verb must be Turn right's size. Each centre must be at Turn right's centre minus
        /// (column, row) times a pitch of size + 1. Turn right and Delete must both end at edge
        /// within slack. With size 77, Raze at (2, 1) must sit 156 left of and 78 above Turn
        /// right's centre. A missing verb key throws.
        /// </summary>
        public static List<string> PileFaults(IReadOnlyDictionary<string, Rect> verbs, Rect turnRight, float edge, float slack)
        {
            var faults = new List<string>();
            void Expect(bool holds, string what)
            {
                if (!holds) faults.Add(what);
            }
            var size = turnRight.width;
            var pitch = size + 1f;
            Expect(Mathf.Abs(turnRight.xMax - edge) <= slack,
                   string.Format("Turn right does not touch the screen's right edge ({0:0.##} pt from it)", edge - turnRight.xMax));
            for (var index = 0; index < VerbNames.Length; index++)
            {
                var name = VerbNames[index];
                var place = verbs[name];
                var (column, row) = PileGrid[index];
                Expect(Mathf.Abs(place.width - size) <= slack && Mathf.Abs(place.height - size) <= slack,
                       string.Format("{0} is {1:0.##} by {2:0.##} pt, not Turn right's {3:0.##}", name, place.width, place.height, size));
                var expected = turnRight.center - new Vector2(column * pitch, row * pitch);
                // Column 0 is the right column, because columns count leftward from Turn right;
                // row 1 is the top row, because rows count upward.
                var columnName = column == 1 ? "middle" : column == 0 ? "right" : "left";
                Expect(Vector2.Distance(place.center, expected) <= slack,
                       string.Format("{0} stands at {1}, not at {2}, its place in the grid ({3} row, {4} column)",
                                     name, place.center, expected, row == 1 ? "top" : "bottom", columnName));
            }
            Expect(Mathf.Abs(verbs["Delete"].xMax - edge) <= slack,
                   string.Format("Delete does not touch the screen's right edge ({0:0.##} pt from it)", edge - verbs["Delete"].xMax));
            return faults;
        }

        /// <summary>
        /// Sorts by centre y. A disc joins the current row while its centre is within 1 pt of that
        /// row's first disc. Each row is then read left to right, and rows are joined top first.
        /// The standard pile reads "Raze, Fence, Delete over Collect, Fertilize". Empty input gives
        /// an empty string.
        /// </summary>
        public static string PileReading(IEnumerable<(string, Rect)> discs)
        {
            var sorted = new List<(string, Rect)>(discs);
            sorted.Sort((a, b) => a.Item2.center.y.CompareTo(b.Item2.center.y));
            var rows = new List<List<(string, Rect)>>();
            foreach (var disc in sorted)
            {
                if (rows.Count == 0 || disc.Item2.center.y - rows[rows.Count - 1][0].Item2.center.y > 1f)
                    rows.Add(new List<(string, Rect)>());
                rows[rows.Count - 1].Add(disc);
            }
            var lines = new List<string>();
            foreach (var row in rows)
            {
                row.Sort((a, b) => a.Item2.center.x.CompareTo(b.Item2.center.x));
                lines.Add(string.Join(", ", row.ConvertAll(disc => disc.Item1)));
            }
            return string.Join(" over ", lines);
        }

        /// <summary>
        /// Subtracts the same 4 + 2 + 9 pt that ListPanelWidth adds around the row.
        /// </summary>
        public static float ListRowWidth(float panel) { return panel - 4f - 2f - 9f; }

        /// <summary>
        /// Adds the row parts and 16 pt to the name width. The phone's default of 155.16667 gives
        /// 253.16667, which is also AccordionLeast. A NaN or non-positive name gives NaN.
        /// </summary>
        public static float ListPanelWidth(float name, bool tablet)
        {
            if (!float.IsNaN(name) && name > 0f)
                return name + ListRowParts(tablet) + 1f + 4f + 2f + 9f;
            return float.NaN;
        }

        /// <summary>
        /// Narrows the box only for a positive width smaller than the box; NaN or a wider width
        /// keeps the box whole.
        /// </summary>
        public static Rect FitPouchList(Rect box, float width)
        {
            if (!float.IsNaN(width) && width > 0f && !(width >= box.width))
                return new Rect(box.x, box.y, width, box.height);
            return box;
        }

        /// <summary>
        /// Gives a thumb in proportion to the visible share, never shorter than ListThumbLeast and
        /// never longer than the track. Track 100, view 200 and whole 800 give 25. When the content
        /// fits, the thumb fills the track.
        /// </summary>
        public static float ListThumb(float track, float view, float whole)
        {
            if (!(whole <= view))
                return Mathf.Clamp(track * view / whole, Mathf.Min(ListThumbLeast, track), track);
            return track;
        }

        /// <summary>
        /// The header plus whole rows only, so no row is cut. The extra 2 pt lets a window 2 pt
        /// short of a full row still count that row. Box 200, header 40 and row 44 give 40 + 3 × 44
        /// = 172.
        /// </summary>
        public static float ListWindow(float box, float header, float row)
        {
            return Mathf.Min(box, header + Mathf.Floor((box - header + 2f) / row) * row);
        }

        /// <summary>
        /// The bottom sits StripPad above the slot row, or above the raised row when there are ten
        /// slots. The top starts under Menu, with up to 5 pt extra when a header and four rows
        /// still fit. The left edge leaves a tab line of room past the safe margin for the close
        /// tab. The right edge stops at the strip's end and 4 pt short of the mission box width
        /// inside the inset.
        /// </summary>
        public static Rect PouchListBox(Dictionary<string, Rect> rest, bool tablet, bool tenSlots, bool? android = default, bool? mini = default)
        {
            var s = tablet ? Tablet : Phone;
            var slot = rest["slot 1"];
            var strip = rest["pouch strip"];
            var bottom = (tenSlots ? slot.y - BackUp(tablet) : slot.y) - StripPad;
            var menu = rest["Menu"];
            var top = menu.yMax + Mathf.Clamp(bottom - menu.yMax - ListHeader(tablet, android) - 4f * ListRow(tablet, android), 0f, 5f);
            var left = Mathf.Max(strip.x, rest["safe area"].x + s.Margin + TabLine(tablet, android));
            var right = Mathf.Min(strip.xMax, rest["inset"].xMax - rest["mission box"].width - 4f);
            return new Rect(left, top, right - left, bottom - top);
        }

        public static Rect PouchList(Dictionary<string, Rect> rest, bool tablet, bool tenSlots, bool? android = default, bool? mini = default, float name = float.NaN)
        {
            // Without a measured name width, the default 155.16667 sizes the panel.
            return FitPouchList(PouchListBox(rest, tablet, tenSlots, android, mini), ListPanelWidth(float.IsNaN(name) ? 155.16667f : name, tablet));
        }

        public static Rect CloseTab(Dictionary<string, Rect> rest, Rect pouchList, bool tablet, bool? android = default)
        {
            var width = CloseTabShare * TabLine(tablet, android);
            // The tab is 75% of the list's height, but stops 2 pt above Turn left.
            var height = Mathf.Min(CloseTabReach * pouchList.height, rest["Turn left"].y - 2f - pouchList.y);
            return new Rect(pouchList.x - width, pouchList.y, width, height);
        }

        public static Rect CloseTabTouch(Rect tab, bool tablet, bool? android = default)
        {
            var line = TabLine(tablet, android);
            // The touch area is a full tab line wide and ends at the tab's right edge, so it
            // reaches further left than the visible tab.
            return new Rect(tab.xMax - line, tab.y, line, tab.height);
        }

        /// <summary>
        /// The plant list must end a margin above the highest verb disc or rim touch area; absent
        /// rim keys are skipped.
        /// </summary>
        public static float PlantBottom(Dictionary<string, Rect> verbs, bool tablet)
        {
            var top = float.PositiveInfinity;
            foreach (var name in VerbNames)
                top = Mathf.Min(top, verbs[name].yMin);
            foreach (var key in new[] { "Gear Collect touch", "Gear Raze touch", "Mark Fence touch" })
            {
                if (verbs.TryGetValue(key, out var place))
                    top = Mathf.Min(top, place.yMin);
            }
            var s = tablet ? Tablet : Phone;
            return top - s.Margin;
        }

        public static Rect ChipColumn(Dictionary<string, Rect> rest, bool tablet) { return rest["mission box"]; }

        /// <summary>
        /// Centres a toast at most ToastWidth wide between left and 4 pt short of right, 4 pt under
        /// the pill; it narrows when the gap is smaller.
        /// </summary>
        static Rect ToastLeftOf(Dictionary<string, Rect> rest, float left, float right, bool tablet)
        {
            var s = tablet ? Tablet : Phone;
            right -= 4f;
            var width = Mathf.Min(s.ToastWidth, right - left);
            return new Rect(left + (right - left - width) / 2f, rest["pill"].yMax + 4f, width, s.ToastHeight);
        }

        public static Rect Toast(Dictionary<string, Rect> rest, bool tablet)
        {
            return ToastLeftOf(rest, rest["slot 1"].x, rest["mission box"].x, tablet);
        }

        public static Rect ToastUnderMission(Dictionary<string, Rect> rest, bool tablet)
        {
            var s = tablet ? Tablet : Phone;
            var mission = rest["mission box"];
            var width = Mathf.Min(s.ToastWidth, mission.width);
            // Centred under the mission box, but pulled left so it never passes the inset's right
            // end.
            return new Rect(Mathf.Min(mission.x + (mission.width - width) / 2f, rest["inset"].xMax - width), mission.yMax + 4f, width, s.ToastHeight);
        }

        public static PlantHeader PlantHead(Dictionary<string, Rect> rest, float top, bool tablet, bool? android = default)
        {
            var line = BoxLine(tablet, android);
            // The rows begin one box line below top; the header is never beside the menu and has
            // no inset here.
            return new PlantHeader(rest["mission box"].width, line, TiersOf(tablet, android).Touch, top + line, false, 0f);
        }

        public static int PlantRowsBelow(float rowsTop, float bottom, float extra, bool tablet, bool? android = default)
        {
            // Whole rows only, clamped to 0 when no room is left and to PlantRowsMost at most.
            return Mathf.Clamp(Mathf.FloorToInt((bottom - rowsTop - extra) / PlantRowHeight(tablet, android)), 0, PlantRowsMost);
        }

        public static Rect ToastBeside(Dictionary<string, Rect> rest, Rect plantList, bool tablet, bool pouchColumnTaken)
        {
            // When the pouch list takes the left column, the toast starts 4 pt past that list's
            // box instead of at slot 1.
            var left = pouchColumnTaken ? PouchListBox(rest, tablet, false).xMax + 4f : rest["slot 1"].x;
            return ToastLeftOf(rest, left, plantList.x, tablet);
        }

        public static Dictionary<string, Rect> Verbs(float width, float height, InterfaceLayout.Insets safe, float corner, bool tablet,
                                                     bool? android = default, bool? mini = default, DisplayShape display = null, bool? housingLeft = default)
        {
            var s = tablet ? Tablet : Phone;
            var toolLine = TiersOf(tablet, android).Secondary;
            var line = BoxLine(tablet, android);
            var flat = MiniOf(mini);
            // Rest is built again without dogs or map, so only the base layout feeds the pile.
            var rest = Rest(width, height, safe, corner, tablet, android, flat, display, housingLeft, false, false);
            var gearSize = s.Button * GearShare;
            var gearTouch = GearTouch(tablet, android);
            var pile = new Pile(rest);
            var gearAt = (pile.Diameter / 2f + GearOut) * new Vector2(Mathf.Sin(GearAngle * Mathf.Deg2Rad), -Mathf.Cos(GearAngle * Mathf.Deg2Rad));
            // The pile's top is the upper disc row's top, or higher when a gear touch area over
            // Collect, Fence or Raze reaches above it, since gearAt.y is negative.
            var pileTop = Mathf.Min(pile.Top, Mathf.Min(pile.Centres[0].y, Mathf.Min(pile.Centres[2].y, pile.Centres[3].y)) + gearAt.y - gearTouch / 2f);
            var listEnd = PouchListBox(rest, tablet, false, android).xMax;
            var mission = rest["mission box"];
            var insetEnd = rest["inset"].xMax;
            // The selection block narrows to fit between the pouch list and the inset's right end,
            // less a margin.
            var blockWidth = Mathf.Min(s.BlockWidth, insetEnd - listEnd - s.Margin);
            // Room runs from two lines and 4 pt below the mission box's top down to the pile. The
            // gap under the block is kept between 4 and 12 pt, and the block shrinks if room is
            // short. With room 150 and BlockHeight 116, the gap is 12 and the block keeps 116.
            var room = pileTop - (mission.y + 2f * line + 4f);
            var under = Mathf.Clamp(room - s.BlockHeight, 4f, 12f);
            var blockBottom = pileTop - under;
            var blockHeight = Mathf.Min(s.BlockHeight, room - under);
            var listTop = mission.y + line;
            var header = PlantHead(rest, listTop, tablet, android);
            // The list height is the header band plus as many whole rows as fit a margin above the
            // pile.
            var listHeight = header.RowsTop - listTop + PlantRowsBelow(header.RowsTop, pileTop - s.Margin, 0f, tablet, android) * PlantRowHeight(tablet, android);
            var arrow = rest["mission arrow"];
            // The header controls sit directly above the first row.
            var controlY = header.RowsTop - header.Control;
            var places = new Dictionary<string, Rect>
            {
                ["plant list"] = new Rect(mission.x, listTop, header.Width, listHeight),
                ["plant header"] = new Rect(mission.x, controlY, arrow.x - 2f * header.ControlWidth - mission.x, header.Control),
                ["list ◂"] = new Rect(arrow.x - 2f * header.ControlWidth, controlY, header.ControlWidth, header.Control),
                ["list ▸"] = new Rect(arrow.x - header.ControlWidth, controlY, header.ControlWidth, header.Control),
                ["list ◂ touch"] = new Rect(arrow.x - 2f * header.ControlWidth, controlY - header.ControlReach, header.ControlWidth, header.Control + header.ControlReach),
                ["list ▸ touch"] = new Rect(arrow.x - header.ControlWidth, controlY - header.ControlReach, header.ControlWidth, header.Control + header.ControlReach),
                ["list arrow"] = new Rect(arrow.x, controlY + (header.Control - arrow.height) / 2f, arrow.width, arrow.height),
                ["selection"] = new Rect(insetEnd - blockWidth, blockBottom - blockHeight, blockWidth, blockHeight),
                ["tool line"] = new Rect(insetEnd - blockWidth, blockBottom - toolLine, blockWidth, toolLine),
            };
            var diameter = pile.Diameter;
            var radius = diameter / 2f;
            var foot = height - (width > height ? 0f : safe.Bottom);
            // A word label is kept only when it stays inside the safe left and top, the screen's
            // right edge and the foot, and meets no other verb's disc square or Turn right.
            bool ClearOfPile(int own, Rect box)
            {
                if (box.xMin < safe.Left || box.xMax > width || box.yMin < safe.Top || box.yMax > foot)
                    return false;
                for (var index = 0; index < pile.Centres.Length; index++)
                {
                    if (index != own && box.Overlaps(new Rect(pile.Centres[index].x - radius, pile.Centres[index].y - radius, diameter, diameter)))
                        return false;
                }
                return !box.Overlaps(rest["Turn right"]);
            }
            for (var index = 0; index < VerbNames.Length; index++)
            {
                var name = VerbNames[index];
                var x = pile.Centres[index].x - radius;
                var y = pile.Centres[index].y - radius;
                places[name] = new Rect(x, y, diameter, diameter);
                // The label is Pitch - 2 wide and centred under its disc, so it may be wider than
                // the disc.
                var word = new Rect(x + (diameter - s.Pitch + 2f) / 2f, y + diameter, s.Pitch - 2f, s.WordHeight);
                if (ClearOfPile(index, word))
                    places[name + " word"] = word;
                var rim = RimPart(name);
                if (rim != null)
                {
                    var centre = pile.Centres[index] + gearAt;
                    places[rim] = new Rect(centre.x - gearSize / 2f, centre.y - gearSize / 2f, gearSize, gearSize);
                    places[rim + " touch"] = new Rect(centre.x - gearTouch / 2f, centre.y - gearTouch / 2f, gearTouch, gearTouch);
                }
            }
            return places;
        }

        public static float EdgeSliderWidth(bool tablet) { return tablet ? 56f : 48f; }
        /// <summary>
        /// The slider band is the safe right inset plus the slider width, but never more than a
        /// quarter of the screen.
        /// </summary>
        public static float RightSliderLeft(float width, float safeRight, bool tablet) { return width - Mathf.Min(safeRight + EdgeSliderWidth(tablet), width * 0.25f); }

        /// <summary>
        /// Reproduces Rest's arithmetic without building the dictionary and returns the left and
        /// right edge bands, which share one top and bottom. The top is below the pill and mission
        /// box; the bottom is above Brush and Turn left on the left and above Turn right on the
        /// right. An empty screen or an empty band gives two zero rects.
        /// </summary>
        public static (Rect, Rect) EdgeSliderBands(float width, float height, InterfaceLayout.Insets safe, float corner, bool tablet, bool? android = default)
        {
            if (width <= 0f || height <= 0f) return (Rect.zero, Rect.zero);
            var s = tablet ? Tablet : Phone;
            var tiers = TiersOf(tablet, android);
            var button = s.Button;
            var row = BoxLine(tablet, android);
            var disc = CornerDisc(tablet) / 2f;
            var floor = width > height ? 0f : safe.Bottom;
            var foot = height - floor;
            var slotY = foot - s.SlotHeight - 2f;
            var turnTop = CornerCircle(width, height, floor, corner, false, disc, s.Margin).y - disc;
            var brushTop = Mathf.Min(turnTop - 2f - button, slotY - BackUp(tablet) - 3f - 2f - button);
            var top = Mathf.Max(safe.Top, button) + 4f;
            var leftEnd = Mathf.Min(brushTop, turnTop) - 4f;
            var ring = button - 2f * s.Margin;
            var pill = button + s.Margin + ring + 4f + PersonWords(tablet) + PillCap * button;
            var item = StockItem(tablet);
            var pad = Mathf.Max(tiers.Touch, StockSwitch(tablet).x);
            // The stock strip is sized for its three items and two switch columns only, without
            // dogs, map or compost.
            var stockEnd = pill + 4f + StockKinds.Length * (item + 2f) + 2f * (pad + 2f);
            var handle = Handle(stockEnd - 2f + PillCap * button, stockEnd, button, StockHandle(tablet), tiers.Touch).Item2;
            // The mission box is taken to sit below the pill whenever the room after the handle is
            // under AccordionLeast.
            var missionTop = width - handle.xMax - s.Gap < AccordionLeast(tablet) ? button + s.Margin : 0f;
            var missionFoot = Mathf.Max(safe.Top, missionTop + row) + 4f;
            var rightEnd = foot - 2f * disc - 4f;
            var leftWidth = Mathf.Min(safe.Left + EdgeSliderWidth(tablet), width * 0.25f);
            var rightWidth = width - RightSliderLeft(width, safe.Right, tablet);
            var bandTop = Mathf.Max(top, missionFoot);
            var bandBottom = Mathf.Min(leftEnd, rightEnd);
            if (bandBottom <= bandTop) return (Rect.zero, Rect.zero);
            return (Rect.MinMaxRect(0f, bandTop, leftWidth, bandBottom),
                    Rect.MinMaxRect(width - rightWidth, bandTop, width, bandBottom));
        }

        public static readonly string[] TutorialPath = { "Fertilize", "Collect", "Raze", "Fence", "Delete" };
        /// <summary>
        /// Dogs is always placed before map.
        /// </summary>
        public static readonly string[] ExtraKinds = { "dogs", "map" };
        /// <summary>
        /// Only the first two kinds get a switch column in Rest.
        /// </summary>
        public static readonly string[] StockKinds = { "wood", "clippings", "fertilizer" };
        /// <summary>
        /// After the tiers and flag, the arguments are gap, strip, margin, word height, block
        /// width, block height, chip height, toast width and toast height. Both tables use
        /// non-Android tiers, so Button does not follow SizeRules.AndroidNow.
        /// </summary>
        public static readonly Sizes Phone = new Sizes(TiersOf(false, false), false, 6f, 26f, 6f, 28f, 246f, 116f, 92f, 320f, 36f);
        public static readonly Sizes Tablet = new Sizes(TiersOf(true, false), true, 8f, 30f, 8f, 34f, 320f, 150f, 100f, 360f, 40f);
        /// <summary>
        /// Each entry is (column, row), counted leftward and upward from Turn right, in VerbNames
        /// order: Delete sits directly above Turn right.
        /// </summary>
        static readonly (int, int)[] PileGrid = { (2, 0), (1, 0), (1, 1), (2, 1), (0, 1) };

        /// <summary>
        /// Holds one table of sizes; button-based fields are derived in the constructor.
        /// </summary>
        public readonly struct Sizes
        {
            public readonly float Button;
            public readonly float Gap;
            public readonly float Pitch;
            public readonly float SlotWidth;
            public readonly float SlotHeight;
            public readonly float SlotPitch;
            public readonly float Strip;
            public readonly float Margin;
            public readonly float WordHeight;
            public readonly float BlockWidth;
            public readonly float BlockHeight;
            public readonly float ChipHeight;
            public readonly float ToastWidth;
            public readonly float ToastHeight;
            readonly bool tablet;

            /// <summary>
            /// Reads the row height with the default android choice.
            /// </summary>
            public float PlantRow { get { return PlantRowHeight(tablet); } }

            public Sizes(SizeRules.Tiers tiers, bool tablet, float gap, float strip, float margin, float wordHeight,
                         float blockWidth, float blockHeight, float chipHeight, float toastWidth, float toastHeight)
            {
                Button = tiers.Primary;
                Gap = gap;
                // Pitch and SlotPitch add spacing to Button, and a slot is 8 pt taller than a
                // button.
                Pitch = Button + gap;
                SlotWidth = Button;
                SlotHeight = Button + 8f;
                SlotPitch = Button + 2f;
                Strip = strip;
                Margin = margin;
                WordHeight = wordHeight;
                BlockWidth = blockWidth;
                BlockHeight = blockHeight;
                ChipHeight = chipHeight;
                ToastWidth = toastWidth;
                ToastHeight = toastHeight;
                this.tablet = tablet;
            }
        }

        /// <summary>
        /// Works out the verb disc centres from Rest's Turn right rect, each one grid step of size
        /// + 1 away, and gives every disc Turn right's diameter. Top is the upper row's top edge.
        /// </summary>
        readonly struct Pile
        {
            public readonly Vector2[] Centres;
            public readonly float Diameter;
            public readonly float Top;

            public Pile(Dictionary<string, Rect> rest)
            {
                var turnRight = rest["Turn right"];
                var size = turnRight.width;
                var pitch = size + 1f;
                var centres = new Vector2[VerbNames.Length];
                for (var index = 0; index < centres.Length; index++)
                    centres[index] = turnRight.center - new Vector2(PileGrid[index].Item1 * pitch, PileGrid[index].Item2 * pitch);
                Centres = centres;
                Diameter = size;
                Top = turnRight.center.y - pitch - size / 2f;
            }
        }

        /// <summary>
        /// Holds the plant list header's measures; Control is the control's height and ControlWidth
        /// its width.
        /// </summary>
        public readonly struct PlantHeader
        {
            public readonly float Width;
            public readonly float Control;
            public readonly float ControlWidth;
            public readonly float RowsTop;
            public readonly bool BesideMenu;
            public readonly float Inset;

            /// <summary>
            /// The extra height that makes a touch area as tall as the control is wide, or 0 when
            /// the control is already taller.
            /// </summary>
            public float ControlReach { get { return Mathf.Max(0f, ControlWidth - Control); } }

            public PlantHeader(float width, float control, float controlWidth, float rowsTop, bool besideMenu, float inset)
            {
                Width = width;
                Control = control;
                ControlWidth = controlWidth;
                RowsTop = rowsTop;
                BesideMenu = besideMenu;
                Inset = inset;
            }

            /// <summary>
            /// Height left between top and the top of the header controls.
            /// </summary>
            public float Band(float top) { return RowsTop - Control - top; }
        }
    }
}
