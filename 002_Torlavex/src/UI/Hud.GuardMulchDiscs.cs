/*
 * Builds, places and refreshes two round buttons for the open field detail. The guard disc works
 * by press, drag and release; the mulch disc arms mulch on tap and shows a hint that hides itself
 * after three seconds. Each build method creates its disc once, adds it hidden to phoneRoot and
 * registers it as a surface whose wanted flag the refresh methods set, and Surfaces.Shows then
 * decides what is visible. A guard drag keeps one pointer id in fr5GuardPointer (-1 when idle)
 * from down through move to up, cancel or capture loss, turning panel points into screen pixels
 * for the hex detail hooks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
using Torlavex.Play;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        public RoundButton MulchDiscForTest { get { return fr5MulchDisc; } }
        /// <summary>
        /// True only when the disc exists and its registered surface currently shows.
        /// </summary>
        public bool MulchDiscShown { get { return fr5MulchDisc != null && Surfaces.Shows(fr5MulchSurface); } }
        /// <summary>
        /// Visibility is read from the "hidden" class, the same test HideFrame5MulchHint uses.
        /// </summary>
        public bool MulchHintShown { get { return fr5MulchHint != null && !fr5MulchHint.ClassListContains("hidden"); } }

        void BuildFrame5GuardDisc()
        {
            // Returns when the detail hook is absent or the disc already exists, so repeated calls
            // build at most one disc.
            if (FieldHooks.ShowHexDetail == null || fr5GuardDisc != null) return;
            Frame5Layout.Sizes s = InterfaceLayout.Tablet ? Frame5Layout.Tablet : Frame5Layout.Phone;
            // The click action is empty: the disc acts only through the pointer callbacks
            // registered below.
            fr5GuardDisc = new RoundButton("frame-guard", s.Button, () => { });
            fr5GuardDisc.AddToClassList("round-verb-ringed");
            fr5GuardDisc.AddToClassList("round-guard");
            fr5GuardDisc.AddToClassList(GlassDiscClass);
            fr5GuardDisc.PickByCircle = true;
            fr5GuardDisc.style.position = Position.Absolute;
            fr5GuardDisc.SetIcon(new GuardIcon(), CloseXTouchDesktop);
            fr5GuardDisc.RegisterCallback<PointerDownEvent>(GuardPointerDown, TrickleDown.TrickleDown);
            // Moves from any pointer other than the captured one are ignored, so only the pointer
            // that began the drag drives it.
            fr5GuardDisc.RegisterCallback<PointerMoveEvent>(e => { if (e.pointerId == fr5GuardPointer) HexDetailMoveGuardDrag?.Invoke(GuardScreen(e.position), GuardPixelsPerPoint); }, TrickleDown.TrickleDown);
            fr5GuardDisc.RegisterCallback<PointerUpEvent>(e => { if (e.pointerId == fr5GuardPointer) EndGuardPointer(); }, TrickleDown.TrickleDown);
            fr5GuardDisc.RegisterCallback<PointerCancelEvent>(e => { if (e.pointerId == fr5GuardPointer) EndGuardPointer(); }, TrickleDown.TrickleDown);
            // Capture loss ends the drag for any pointer; EndGuardPointer returns at once when no
            // drag is running.
            fr5GuardDisc.RegisterCallback<PointerCaptureOutEvent>(_ => EndGuardPointer());
            phoneRoot.Add(fr5GuardDisc);
            // The surface reads fr5GuardWanted, which RefreshFrame5GuardDisc sets; the disc starts
            // hidden until that refresh.
            fr5GuardSurface = RegisterFrame5Bar("frame5-guard", fr5GuardDisc, () => fr5GuardWanted, SurfaceScope.Field);
            Show(fr5GuardDisc, false);
        }

        void GuardPointerDown(PointerDownEvent e)
        {
            // Ignores a second pointer while one drag runs, and any button other than the primary
            // one (button 0).
            if (fr5GuardPointer >= 0 || e.button > 0) return;
            // When the guard cannot be afforded, the press gives only selection feedback and
            // starts nothing.
            if (HexDetailGuardAffordable?.Invoke() != true)
            { Feedback.Raise(Feedback.Kind.Selection); return; }
            // The hook may refuse to start; the pointer is recorded and captured only after it
            // accepts, so the move and up filters match nothing otherwise.
            if (HexDetailBeginGuardDrag?.Invoke(GuardScreen(e.position), GuardPixelsPerPoint) != true) return;
            fr5GuardPointer = e.pointerId;
            fr5GuardDisc.CapturePointer(e.pointerId);
        }

        void EndGuardPointer()
        {
            if (fr5GuardPointer < 0) return;
            int pointer = fr5GuardPointer;
            // Cleared before the release, because releasing capture sends PointerCaptureOutEvent
            // back into this method, and the -1 makes that nested call return.
            fr5GuardPointer = -1;
            if (fr5GuardDisc.HasPointerCapture(pointer)) fr5GuardDisc.ReleasePointer(pointer);
            HexDetailEndGuardDrag?.Invoke();
        }

        float GuardPixelsPerPoint
        {
            get
            {
                VisualElement panel = phoneRoot.panel?.visualTree;
                // Screen pixels per panel point, e.g. a 2160 px screen over a 1080 pt panel gives
                // 2; before the panel has a width it falls back to InterfaceScale().
                return panel != null && panel.layout.width > 0f
                    ? Screen.width / panel.layout.width
                    : InterfaceScale();
            }
        }

        // A glass point to the screen: y rises the other way.
        Vector2 GuardScreen(Vector2 panel)
        {
            float scale = GuardPixelsPerPoint;
            // Example: panel point (100, 50) at scale 2 on a 1920 px high screen gives (200,
            // 1820).
            return new Vector2(panel.x * scale, Screen.height - panel.y * scale);
        }

        /// The Guards disc and its drag. Only while a detail is open, the hex is not being moved,
        /// and Fence is not under a chip.
        void RefreshFrame5GuardDisc()
        {
            if (fr5GuardDisc == null) return;
            Rect? pill2 = Frame5VerbPlace(Verb.Fence, "Fence");
            // A running drag keeps the disc wanted even when the guard work hook says no, so the
            // disc cannot vanish under the finger.
            fr5GuardWanted = pill2.HasValue && FieldHooks.HexDetailOpen?.Invoke() == true
                && (HexDetailGuardWork?.Invoke() == true || fr5GuardPointer >= 0)
                && !fr5VerbsUnderChip.Contains(Verb.Fence)
                && !controller.DecorMode && !controller.MoveHeld;
            bool on = Surfaces.Shows(fr5GuardSurface);
            Show(fr5GuardDisc, on);
            // Hiding ends any drag, so every begin reaching the hooks is followed by an end.
            if (!on) { if (fr5GuardPointer >= 0) EndGuardPointer(); return; }
            Rect pill = phoneRoot.WorldToLocal(pill2.Value);
            Vector2 c = pill.center;
            if (WeedDiscShown)
            {
                // Beside Fertilize while the weed verb is up, so two rings never read as one.
                Rect? w = Frame5VerbPlace(Verb.Fertilize, "Fertilize");
                float gap = w.HasValue ? (c.y - phoneRoot.WorldToLocal(w.Value).center.y) : 0f;
                // With Fence at y 400 and Fertilize at 460, gap is -60 and the disc moves up 60 to
                // 340; when Fertilize is not more than 1 point lower, it moves up by the disc size
                // plus 22.
                c.y += gap < -1f ? gap : -(Mathf.Max(fr5GuardDisc.Diameter, fr5GuardDisc.Touch) + 22f);
            }
            // Uses the larger of drawn diameter and touch size so the whole touch area is centred
            // on c.
            float d = Mathf.Max(fr5GuardDisc.Diameter, fr5GuardDisc.Touch);
            fr5GuardDisc.style.left = c.x - d / 2f;
            fr5GuardDisc.style.top = c.y - d / 2f;
            string word = HexDetailGuardCost?.Invoke() ?? "";
            // The cost word is empty when the hook is missing, and it is assigned only when it
            // changes.
            if (fr5GuardDisc.Word != word) fr5GuardDisc.Word = word;
            // Dimmed only when the hook returns false; with no hook the disc stays fully opaque.
            fr5GuardDisc.style.opacity = HexDetailGuardAffordable?.Invoke() == false ? 0.45f : 1f;
        }

        void BuildFrame5MulchDisc()
        {
            if (FieldHooks.ShowHexDetail == null || fr5MulchDisc != null) return;
            Frame5Layout.Sizes s = InterfaceLayout.Tablet ? Frame5Layout.Tablet : Frame5Layout.Phone;
            // A tap gives feedback, asks the hook to arm mulch, shows the returned text as a hint
            // and then mirrors the armed state on the disc.
            fr5MulchDisc = new RoundButton("frame-mulch", s.Button, () => { Feedback.Raise(Feedback.Kind.Selection); ShowFrame5MulchHint(HexDetailArmMulch?.Invoke()); fr5MulchDisc.SetOn(HexDetailMulchArmed?.Invoke() == true); });
            fr5MulchDisc.AddToClassList("round-verb-ringed");
            fr5MulchDisc.AddToClassList("round-mulch");
            fr5MulchDisc.AddToClassList(GlassDiscClass);
            fr5MulchDisc.PickByCircle = true;
            fr5MulchDisc.style.position = Position.Absolute;
            fr5MulchDisc.SetIcon(VectorIcon.Clippings(CloseXTouchDesktop), CloseXTouchDesktop);
            phoneRoot.Add(fr5MulchDisc);
            fr5MulchHint = NewFrame5DiscHint("frame-mulch-hint", "fr5-mulch-hint", "");
            fr5MulchSurface = RegisterFrame5Bar("frame5-mulch", fr5MulchDisc, () => fr5MulchWanted, SurfaceScope.Field);
            Show(fr5MulchDisc, false);
        }

        Rect? Frame5MulchPlace()
        {
            Rect? r = Frame5VerbPlace(Verb.Raze, "Raze"), f = Frame5VerbPlace(Verb.Fence, "Fence");
            // Both Raze and Fence must have a place; otherwise null, which leaves the disc
            // unwanted.
            return r.HasValue && f.HasValue ? Frame5Layout.MulchPlace(r.Value, f.Value, Frame5GearPlace(Verb.Raze, "Raze")) : (Rect?)null;
        }

        void RefreshFrame5MulchDisc()
        {
            if (fr5MulchDisc == null) return;
            Rect? place = Frame5MulchPlace();
            bool coach = CoachHeldOpen;
            // The coach rectangle stays zero unless the coach is held open, exists and is
            // expanded, and a zero width never counts as overlapping.
            Rect coachRect = coach && touchCoach != null && !touchCoach.Collapsed ? touchCoach.Placed : Rect.zero;
            bool pinched = place.HasValue && coachRect.width > 0f && OverlayStack.Meet(coachRect, place.Value, 1.5f);
            fr5MulchWanted = place.HasValue && FieldHooks.HexDetailOpen?.Invoke() == true
                && HexDetailMulchable?.Invoke() == true && !pinched && !controller.DecorMode && !controller.MoveHeld;
            bool on = Surfaces.Shows(fr5MulchSurface);
            Show(fr5MulchDisc, on);
            // The hint goes away together with the disc.
            if (!on) { HideFrame5MulchHint(); return; }
            fr5MulchDisc.SetOn(HexDetailMulchArmed?.Invoke() == true);
            PlaceFrame5ToolDisc(fr5MulchDisc, fr5MulchHint, phoneRoot.WorldToLocal(place.Value));
        }

        void ShowFrame5MulchHint(string text)
        {
            if (fr5MulchHint == null) return;
            // Only one disc hint shows at a time, so the weed hint is hidden first.
            HideFrame5WeedHint();
            // Null or empty text hides the hint instead of showing a blank one.
            if (string.IsNullOrEmpty(text)) { HideFrame5MulchHint(); return; }
            fr5MulchHint.text = text;
            Show(fr5MulchHint, true);
            fr5MulchHint.BringToFront();
            // The earlier timer is paused so it cannot hide this newer text early; the new one
            // hides it after 3000 ms.
            fr5MulchHintHide?.Pause();
            fr5MulchHintHide = fr5MulchHint.schedule.Execute(HideFrame5MulchHint).StartingIn(3000);
        }

        void HideFrame5MulchHint()
        {
            // Returns when the hint is missing or already hidden, so the timer and Show run only
            // on a real change.
            if (fr5MulchHint == null || fr5MulchHint.ClassListContains("hidden")) return;
            fr5MulchHintHide?.Pause();
            Show(fr5MulchHint, false);
        }

        public VisualElement Frame5PillForTest { get { return fr5Pill; } }
        public VisualElement Frame5StockForTest { get { return fr5Stock; } }
        public Button Frame5CompostSwitchForTest { get { return fr5CompostSwitch; } }
        public Button Frame5WoodSwitchForTest { get { return fr5WoodSwitch; } }
        public VisualElement Frame5CompostPillForTest { get { return fr5CompostPill; } }
        public VisualElement Frame5WoodPillForTest { get { return fr5WoodPill; } }
        /// <summary>The wood row's number on the stock strip (its first row), null without one.</summary>
        public string Frame5WoodStripForTest => fr5StockItems.Count > 0 ? fr5StockItems[0].Item2.text : null;
        /// <summary>The pouch's tier: 1 once it holds more than five slots, else 0.</summary>
        public int Frame5PouchTierForTest => (current ?? ViewModel()).Pouch.Count > 5 ? 1 : 0;
        /// <summary>
        /// Null when the marks object is absent.
        /// </summary>
        public string Frame5CompostGlyphForTest { get { return fr5CompostMarks?.Look; } }
        public string Frame5WoodGlyphForTest { get { return fr5WoodMarks?.Look; } }

        public Button Frame5StockHandleForTest { get { return fr5StockHandle; } }
        public VisualElement Frame5StockHandleTabForTest { get { return fr5StockHandleTab; } }
        public bool Frame5StockFoldedForTest { get { return StockFolded; } }
        public IReadOnlyList<(VisualElement box, Label count)> Frame5StockItemsForTest { get { return fr5StockItems; } }
        /// <summary>
        /// Level and count joined with a space and trimmed, so an empty part leaves no stray space;
        /// null before the level label exists.
        /// </summary>
        public string Frame5PersonWordsForTest { get { return fr5PersonLevel == null ? null : (fr5PersonLevel.text + " " + fr5PersonCount.text).Trim(); } }
        /// <summary>
        /// True only when the first "tt-leaf" element resolves a background texture and its
        /// container is visible.
        /// </summary>
        public bool Frame5PersonLeafForTest { get { VisualElement first = fr5PersonPoints?.Q(null, "tt-leaf"); return first != null && first.resolvedStyle.backgroundImage.texture != null && fr5PersonPoints.resolvedStyle.visibility == Visibility.Visible; } }
        /// The lit handle mark as a look string.
        public static string StockHandleLookForTest(bool folded, bool running) { return (folded ? "right" : "left") + " " + (running ? "solid" : "outline"); }

        public string Frame5StockHandleLookForTest
        {
            get
            {
                if (fr5StockHandle == null) return null;
                string shown = null;
                int marks = 0;
                foreach ((VectorIcon mark, string name) in new[] { (fr5HandleLeft, "left solid"), (fr5HandleLeftOutline, "left outline"),
                    (fr5HandleRight, "right solid"), (fr5HandleRightOutline, "right outline") })
                    if (mark.resolvedStyle.display != DisplayStyle.None) { shown = name; marks++; }
                // Exactly one visible mark returns its name in the StockHandleLookForTest form;
                // otherwise the count, such as "0 marks" or "2 marks", so tests see none or
                // several lit.
                return marks == 1 ? shown : (marks + " marks");
            }
        }

        public bool Frame5DogsShownForTest { get { return fr5DogsShown; } }
        public bool Frame5MapShownForTest { get { return fr5MapShown; } }
        public Button Frame5MapButtonForTest { get { return fr5Map; } }
    }
}
