/*
 * Builds a bottom-bar toast line and a pointer-anchored hint under the given root, plus a page row
 * that moves into panel hosts, and drives all three from a per-frame Tick. Show and ShowInfo both
 * go through Present: a named place whose PlaceHost returns an element gets the page row, and
 * anything else goes to the bottom toast, which opens only when Surfaces.Open allows it. A refused
 * line is parked in waiting while the site scope is active and replayed by Tick once the field
 * scope is active. Tick also expires both lines by unscaled time and rebuilds the hint from the
 * controller's hovered cell, hover block and tool. The constructor subscribes to ActionBlocked, so
 * refusals reach Show without any caller.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    // The action toast: one quiet line on the bottom bar, shown after an action is refused or a notice
    // arrives, or on a panel's page when a place is named; and the pointer-anchored hint that names the
    // hovered cell's state on the bare map. A click on a toast that covers what lies below removes it.
    public sealed class ActionToast {
        /// <summary>
        /// The toast is the bottom-bar line and the hint is the pointer label. The page row spans
        /// its host and centers pageToast, and it stays outside any hierarchy until Present finds a
        /// host.
        /// </summary>
        private readonly VisualElement toast, hint, pageRow,
            pageToast;
        private readonly Label toastText, hintText, pageText;
        private readonly Play.SiteController controller;
        /// <summary>
        /// Only the hint's refusal text uses this, and only under the Plant tool, to name the
        /// selected species.
        /// </summary>
        private string SpeciesName(Play.SpeciesCatalog.Entry species) =>
            Tutorials.TutorialNames.Display(controller.Site, controller.World, species.id, species.name);

        // The panel's page toast host: given a place, the element the page line lands in, or null for
        // the bottom bar.
        public System.Func<string, VisualElement> PlaceHost;
        /// <summary>
        /// The bottom line passes this to Surfaces.Open when it shows and to Surfaces.Closed
        /// whenever HideField runs.
        /// </summary>
        public Surface Surface;
        public VisualElement Element => toast;
        // A toast needs its natural width: left AT its left offset it spills off the right edge, AT its
        // right it clips the left. Measured once per text.
        public const float MaxWidth = 460f;                             // a toast never runs wider than this
        /// <summary>
        /// These fields hold the cache key and result for NaturalWidth. measuredFont starts as NaN,
        /// and NaN never equals anything, so the first read always measures; a font size that still
        /// resolves to NaN re-measures on every read.
        /// </summary>
        string measuredText; float measuredFont = float.NaN, measuredLabelSides = float.NaN, measuredWidth = MaxWidth;
        // The toast's horizontal padding and left edge stripe (USS: padding-left/right, border-left-width).
        public const float SidePadding = 16f, EdgeWidth = 4f;
        public const float Padding = 9f;                                // vertical padding (USS: padding-top/bottom)
        /// <summary>
        /// With the label sides at 0, the frame sides are 16*2 + 4 = 36. A text that measures 200.3
        /// wide gives Ceil 201 + 36 + 1 = 238. Any result is capped at 460, and a NaN or zero
        /// measure falls back to MaxWidth.
        /// </summary>
        public float NaturalWidth {
            get {
                var text = toastText.text ?? "";
                var font = toastText.resolvedStyle.fontSize;
                // resolvedStyle's margins and padding are NaN until the label lays out.
                var labelSides = toastText.resolvedStyle.marginLeft + toastText.resolvedStyle.marginRight
                               + toastText.resolvedStyle.paddingLeft + toastText.resolvedStyle.paddingRight;
                if (float.IsNaN(labelSides)) labelSides = 0;
                // The cache is hit only when the text, the font size and the label sides all match
                // the last measure.
                if (text == measuredText && font == measuredFont && labelSides == measuredLabelSides) return measuredWidth;
                measuredText = text; measuredFont = font; measuredLabelSides = labelSides;
                var sides = SidePadding * 2 + EdgeWidth + labelSides;   // transparent padding + edge + the label's own nudge
                var width = toastText.MeasureTextSize(text, 0, VisualElement.MeasureMode.Undefined,
                                                      0, VisualElement.MeasureMode.Undefined).x;
                measuredWidth = float.IsNaN(width) || width <= 0 ? MaxWidth : Mathf.Min(MaxWidth, Mathf.Ceil(width) + sides + 1);
                return measuredWidth;
            }
        }
        /// <summary>
        /// over means the toast covers what lies below and takes clicks. overPressed records a
        /// press that began on the toast. info records whether the current bottom line came from
        /// ShowInfo.
        /// </summary>
        bool over, overPressed, info;
        (string text, float seconds, bool info)? waiting;               // a toast that arrived while its surface could not open
        /// <summary>
        /// The toast picks the pointer only while Over is true, so otherwise clicks go straight
        /// through. Clearing Over drops any pending press, so a later release cannot dismiss the
        /// toast.
        /// </summary>
        public bool Over { get => over;
            set {
                if (over == value) return;
                over = value;
                if (!value) overPressed = false;
                toast.pickingMode = value ? PickingMode.Position : PickingMode.Ignore;
                toast.EnableInClassList("covers-below", value);
            } }
        /// <summary>
        /// This reads only the inline display value that Present and HideField set.
        /// </summary>
        public bool Visible => toast.style.display == DisplayStyle.Flex;
        public string Text => Visible ? toastText.text : "";
        public string HintText => hint.style.display == DisplayStyle.Flex ? hintText.text : "";
        public bool ShowsInfo => Visible && info;

        /// <summary>
        /// Every element ignores picking, so the UI adds no click targets apart from the toast
        /// while Over is true. Only the toast and the hint join the root here.
        /// </summary>
        public ActionToast(VisualElement root, Play.SiteController controller) {
            this.controller = controller;
            toast = new VisualElement { name = "action-toast", pickingMode = PickingMode.Ignore };
            toast.style.position = Position.Absolute;
            toast.style.maxWidth = MaxWidth;                              // USS .action-toast max-width; keeps the text legible
            toast.style.paddingTop = toast.style.paddingBottom = Padding; // USS .action-toast padding
            toast.style.paddingLeft = toast.style.paddingRight = SidePadding; // USS padding-left/right
            toast.style.borderLeftWidth = EdgeWidth;                      // USS border-left-width
            toast.style.borderTopLeftRadius = toast.style.borderTopRightRadius =
                toast.style.borderBottomLeftRadius = toast.style.borderBottomRightRadius = 12;  // USS border-radius
            toast.style.display = DisplayStyle.None;
            toastText = new Label { pickingMode = PickingMode.Ignore };
            toastText.AddToClassList("action-toast-text");
            toastText.style.fontSize = 15;                                // USS .action-toast-text font-size
            toastText.style.whiteSpace = WhiteSpace.Normal;               // USS .action-toast-text white-space
            toast.Add(toastText);
            hint = new VisualElement { name = "blocked-hint", pickingMode = PickingMode.Ignore };
            hint.style.position = Position.Absolute;
            hint.style.paddingTop = hint.style.paddingBottom = 4;         // USS #blocked-hint padding
            hint.style.paddingLeft = hint.style.paddingRight = 9;         // USS padding-left/right
            hint.style.backgroundColor = BlockedHintColor;                // USS #blocked-hint background-color
            hint.style.borderTopLeftRadius = hint.style.borderTopRightRadius =
                hint.style.borderBottomLeftRadius = hint.style.borderBottomRightRadius = 8;  // USS border-radius
            hint.style.display = DisplayStyle.None;
            hintText = new Label { pickingMode = PickingMode.Ignore };
            hintText.style.color = Color.white;                           // USS #blocked-hint Label color
            hintText.style.fontSize = 13;                                 // USS #blocked-hint Label font-size
            hint.Add(hintText);
            // The handler acts only while Over is true. Stopping propagation keeps the press from
            // reaching what lies below.
            toast.RegisterCallback<PointerDownEvent>(e => {
                if (!over) return;
                overPressed = true;
                e.StopPropagation();
            }, TrickleDown.NoTrickleDown);
            // A click on a toast that covers what lies below dismisses it and goes no further.
            toast.RegisterCallback<PointerUpEvent>(e => {
                // Dismissal needs both a press and a release on the toast. A release whose press
                // started elsewhere passes through untouched.
                if (!over || !overPressed) return;
                overPressed = false;
                HideField();
                e.StopPropagation();
            }, TrickleDown.NoTrickleDown);
            toast.RegisterCallback<PointerCancelEvent>(_ => overPressed = false, TrickleDown.NoTrickleDown);
            // Only a leave that targets the toast itself clears the press, so dragging off and
            // releasing elsewhere never dismisses.
            toast.RegisterCallback<PointerLeaveEvent>(e => {
                if (e.target == toast) overPressed = false;
            }, TrickleDown.NoTrickleDown);
            // Left and right at 0 stretch the row across its host, and the Center justification
            // places pageToast in the middle.
            pageRow = new VisualElement { name = "page-toast-row", pickingMode = PickingMode.Ignore };
            pageRow.style.position = Position.Absolute;
            pageRow.style.left = pageRow.style.right = 0;                 // centered by the row's own width
            pageRow.style.bottom = 24;                                    // the bottom bar's own gap
            pageRow.style.flexDirection = FlexDirection.Row;
            pageRow.style.justifyContent = Justify.Center;
            pageRow.style.display = DisplayStyle.None;
            // The page toast copies the bottom toast's width cap, padding, edge and corners so
            // both lines look alike.
            pageToast = new VisualElement { name = "page-toast", pickingMode = PickingMode.Ignore };
            pageToast.AddToClassList("page-toast");
            pageToast.style.maxWidth = MaxWidth;
            pageToast.style.paddingTop = pageToast.style.paddingBottom = Padding;
            pageToast.style.paddingLeft = pageToast.style.paddingRight = SidePadding;
            pageToast.style.borderLeftWidth = EdgeWidth;
            pageToast.style.borderTopLeftRadius = pageToast.style.borderTopRightRadius =
                pageToast.style.borderBottomLeftRadius = pageToast.style.borderBottomRightRadius = 12;
            pageText = new Label { pickingMode = PickingMode.Ignore };
            pageText.AddToClassList("action-toast-text");
            pageText.style.fontSize = 15;
            pageText.style.whiteSpace = WhiteSpace.Normal;
            pageToast.Add(pageText);
            pageRow.Add(pageToast);

            root.Add(toast);
            root.Add(hint);
            // Show runs with no place and the 3-second default, so refusals always land on the
            // bottom bar, or in waiting.
            controller.ActionBlocked += (cell, reason) => {
                // The hover hint already NAMED the cell's state on the tool's own button- the click's
                // toast would say the same thing in a second place.
                if (!controller.NotedNow(cell, reason)) Show(Play.GameText.Problem(reason));
                // Physical feedback on every refusal, noted or not.
                Feedback.Raise(Feedback.Kind.Rejected);
            };
        }

        /// <summary>
        /// Both are deadlines in Time.unscaledTime, so they run out even while game time is paused
        /// or scaled.
        /// </summary>
        float until, pageUntil;
        public void ShowInfo(string text, float seconds = 4f, string place = null) => Present(text, seconds, true, place);
        public void Show(string text, float seconds = 3f, string place = null) => Present(text, seconds, false, place);
        public string PageText => PageVisible ? pageText.text : "";         // tests: the panel feed's own line
        // For tests: the page line's parent, to see where the line landed.
        public VisualElement PageHostForTest => PageVisible ? pageRow.parent : null;
        /// <summary>
        /// A host that has left its panel counts as hidden even when the row's display is still
        /// Flex.
        /// </summary>
        bool PageVisible => pageRow.style.display == DisplayStyle.Flex && pageRow.panel != null;

        /// <summary>
        /// Given a place with a host, the row moves into that host, re-parenting only when the host
        /// differs, and shows for the given seconds. It then returns before touching the bottom
        /// toast, info or waiting. A null PlaceHost or a null host falls through to the bottom bar.
        /// </summary>
        void Present(string text, float seconds, bool asInfo, string place) {
            if (place != null) {
                var host = PlaceHost?.Invoke(place);
                if (host != null) {
                    if (pageRow.parent != host) host.Add(pageRow);
                    pageToast.EnableInClassList("toast-info", asInfo);
                    pageText.text = text;
                    pageUntil = Time.unscaledTime + seconds;
                    pageRow.style.display = DisplayStyle.Flex;
                    pageRow.BringToFront();
                    return;
                }
            }
            // A refused open keeps the line only while the site scope is active, and it drops the
            // line otherwise. A newer refused line replaces an older waiting one.
            if (!Surfaces.Open(Surface)) { waiting = Surfaces.Active(SurfaceScope.Site) ? (text, seconds, asInfo) : null; return; }
            waiting = null;
            // Only the bottom-bar path sets info, so page lines never change ShowsInfo.
            info = asInfo;
            toast.EnableInClassList("toast-info", asInfo);
            toastText.text = text;
            until = Time.unscaledTime + seconds;
            toast.style.display = DisplayStyle.Flex;
            toast.BringToFront();                                       // above the HUD
        }
        public void Hide() { HideField(); HidePage(); }
        /// <summary>
        /// HideField also drops any waiting line and calls Surfaces.Closed even when the toast was
        /// not showing. HidePage detaches the row, so the next Present adds it to whichever host it
        /// names.
        /// </summary>
        private void HideField() { overPressed = false; waiting = null; toast.style.display = DisplayStyle.None; Surfaces.Closed(Surface); }
        public void HidePage() { pageRow.style.display = DisplayStyle.None; pageRow.RemoveFromHierarchy(); }

        // The pointer-anchored hint names what a hover over the map refuses, or how well the hovered
        // cell suits planting. ZoneHintAnchorForTest pins a panel point for a test with no pointer.
        public System.Nullable<Vector2> ZoneHintAnchorForTest { get; set; }
        // A test's injected cell; while it is set, the hover block is ignored.
        public Torlavex.World.SiteData.Cell ZoneHintCellForTest { get; set; }
        /// <summary>
        /// When set, this takes the place of controller.Tutorial for the orchard hint.
        /// </summary>
        public Torlavex.Play.Tutorial OrchardTutorialOverride { get; set; }
        // The hover hint's text while it shows, null otherwise.
        public string HoverHintTextForTest => hint.style.display == DisplayStyle.Flex ? hintText.text : null;
        /// <summary>
        /// The blocked colour backs refusals, and the good or warn colour follows the orchard
        /// hint's good flag.
        /// </summary>
        private static readonly Color BlockedHintColor = new Color(0.47f, 0.09f, 0.07f, 0.92f),
                                       ZoneHintGoodColor = new Color(0.14f, 0.34f, 0.19f, 0.92f),
                                       ZoneHintWarnColor = new Color(0.38f, 0.25f, 0.1f, 0.92f);

        /// <summary>
        /// The field is static, so every instance shares one scale.
        /// </summary>
        public static float CaptureScale = 1f;           // scales the pointer's canvas position for the hint

        /// <summary>
        /// The bottom line expires first, then a waiting line may replay, then the page line
        /// expires, and the hint is rebuilt last.
        /// </summary>
        public void Tick(bool touch, bool siteMode, float panelScale) {
            // The comparison is strict. A 3-second toast shown at time 10 hides on the first Tick
            // after time 13.
            if (toast.style.display == DisplayStyle.Flex && Time.unscaledTime > until) HideField();
            if (waiting is var (text, seconds, asInfo)) {
                // Leaving the site scope discards the waiting line. A replay goes through Present
                // with no place, so a second refusal keeps the line waiting.
                if (!Surfaces.Active(SurfaceScope.Site)) waiting = null;
                else if (Surfaces.Active(SurfaceScope.Field)) Present(text, seconds, asInfo, null);  // the field is back: show what waited
            }
            // The page line also hides as soon as its host leaves the panel.
            if (pageRow.style.display == DisplayStyle.Flex && (Time.unscaledTime > pageUntil || pageRow.panel == null))
                HidePage();

            // A test cell stands in for the hovered cell and forces blocked to null, so only the
            // orchard hint can show.
            var site = ZoneHintCellForTest ?? controller.HoveredCell;
            var blocked = ZoneHintCellForTest != null ? null : controller.HoverBlock;
            // The orchard hint is computed only when nothing blocks the hover, the tool is Plant
            // and a cell is present.
            var overlay = blocked == null && controller.Tool == Play.Tool.Plant && site != null
                ? Play.TutorialGuide.OrchardZoneHint(
                    OrchardTutorialOverride ?? controller.Tutorial, controller.Site,
                    site.index, controller.Species, controller.Catalog)
                : null;
            var pointer = Play.MouseInput.Current;
            // The hint needs a non-touch input, site mode, something to say, a cell, and either a
            // pointer or a test anchor. When both apply, a block takes precedence over the orchard
            // hint.
            var shown = !touch && siteMode && (blocked != null || overlay != null) && site != null && (pointer != null || ZoneHintAnchorForTest != null);
            if (shown) {
                if (blocked != null) {
                    // A species name is passed only under the Plant tool when the catalog has an
                    // entry, and otherwise null is passed.
                    var refused = controller.Catalog.Get(controller.Species);
                    hintText.text = Play.GameText.ShortProblem(blocked,
                        controller.Tool == Play.Tool.Plant && refused != null ? SpeciesName(refused) : null);
                    hint.style.backgroundColor = BlockedHintColor;
                }
                else {
                    hintText.text = overlay.Value.text;
                    hint.style.backgroundColor = overlay.Value.good ? ZoneHintGoodColor : ZoneHintWarnColor;
                }
                // A test anchor is used as panel coordinates with no scaling.
                if (ZoneHintAnchorForTest is Vector2 anchor) { hint.style.left = anchor.x; hint.style.top = anchor.y; }
                else {
                    // With m = (400, 300), CaptureScale 1, panelScale 2 and PointerHeight 1080,
                    // left = 400/2 + 16 = 216 and top = (1080 − 300)/2 − 34 = 356. The hint
                    // therefore sits right of and above the pointer.
                    var m = FixedCanvas.Pointer(pointer.position.ReadValue());
                    hint.style.left = m.x * CaptureScale / panelScale + SidePadding;
                    hint.style.top = (FixedCanvas.PointerHeight - m.y) * CaptureScale / panelScale - 34f;
                }
            }
            // Any failed condition hides the hint but leaves its text in place, and HintText then
            // returns an empty string.
            hint.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }
}
