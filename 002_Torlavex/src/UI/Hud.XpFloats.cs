/*
 * Drives the on-screen overlay each frame and builds and refreshes the land panel. The XP float
 * pass drops floats older than 1.4 s, projects each remaining float's world point into panel
 * space, and keeps it below whatever chrome covers its column. It places the floats with a pool of
 * labels that only grows and hides the labels it doesn't use. Job picks feed this pass through
 * ShowJobXp and set a distance-scaled sound through PlayJobSound. FitKeyboard pads the dialog
 * layer, caps tall boxes and lifts other layers, remembering what it last applied so styles are
 * written only on change. BuildLand must run before RefreshLand, which writes into the elements it
 * creates.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Presentation;
using Torlavex.Play;
using Torlavex.UI.TechTree;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;
using View = Torlavex.Presentation.SiteViewModel;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Read-only views of the room and lift last applied by FitKeyboard and LiftForKeyboard,
        /// for tests to check.
        /// </summary>
        public float KeyboardRoomForTest => keyboardRoom;
        public float KeyboardLiftForTest => keyboardLift;
        // The mobile screen-layer bottom: above the keyboard whenever one is
        // showing, else the safe area's bottom inset.
        private float DialogLayerBottom =>
            Mathf.Max(phSafe.Bottom, keyboardRoom > 0f ? keyboardRoom + 8f : 0f);

        private void UpdateXpFloats(IFieldCamera camera, IPanel panel)
        {
            // These two lists are cleared every frame and refilled in step, so at the same index
            // they describe the same float shown this frame.
            XpPrediction.Expire();
            XpFloatsShown.Clear();
            XpFloatsGoldShown.Clear();
            WatchGrowthXp();
            var now = Time.unscaledTime;
            // Lifetime runs on unscaled time, so a float still ages and expires while the game's
            // time scale is zero.
            xpFloats.RemoveAll(f => now - f.At > 1.4f);

            // The panel's own visible extent, not the overlay canvas (whose
            // rect is wider on a wide screen): the float shows in the LIVE area.
            // Before the first layout the rect is empty - fall back to the
            // screen in panel space.
            var w = root.layout.width > 0
                ? root.layout.width : Screen.width / Mathf.Max(0.01f, InterfaceLayout.Scale());
            var h = root.layout.height > 0
                ? root.layout.height : Screen.height / Mathf.Max(0.01f, InterfaceLayout.Scale());
            // Tests name the width and height the browser would render, while
            // Unity reports the desktop runner - free to be wider.
            if (Application.isBatchMode && InterfaceLayout.Simulated is
                    { Width: > 0, Height: > 0 } p)
            {
                // Clamps only when batch mode has a simulated size with both sides positive;
                // otherwise the live or fallback size stands.
                w = Mathf.Min(w, p.Width);
                h = Mathf.Min(h, p.Height);
            }
            // Counts placed floats and also indexes the label pool, so the pool is filled from the
            // front each frame.
            var shown = 0;
            // No camera, no panel, or not in site mode: every label is hidden.
            if (camera != null && panel != null && SiteMode)
                foreach (var f in xpFloats)
            {
                var windowPoint = WindowPoint(f.X, f.Z, JobBarLift);
                if (!windowPoint.HasValue) continue;
                // The window point is measured from the bottom, so y is flipped to top-down before
                // scaling and conversion into panel space.
                var pos = UnityEngine.UIElements.RuntimePanelUtils.ScreenToPanel(panel,
                    new Vector2(windowPoint.Value.x,
                                Screen.height - windowPoint.Value.y) * ActionToast.CaptureScale);
                // Width and height don't change inside the loop, so once they are not positive no
                // later float could be placed either.
                if (w <= 0 || h <= 0) break; // board not laid out yet this frame
                // Off-screen: no label that frame.
                if (pos.x < 0 || pos.x > w || pos.y < 0 || pos.y > h)
                    continue;

                // The pool grows only when more floats are placed than ever before; labels are
                // never removed, only hidden, and ignore picking so they never take clicks.
                if (shown >= xpFloatLabels.Count)
                {
                    var item = new Label { pickingMode = PickingMode.Ignore };
                    item.AddToClassList("xp-float");
                    jobBarLayer.Add(item);
                    UiFonts.Apply(item);
                    xpFloatLabels.Add(item);
                }
                var label = xpFloatLabels[shown];
                // The resolved size comes from the last layout, so if the text or gold class
                // changed, or the label was hidden or never measured, that size belongs to old
                // content and an estimate is used instead.
                var geometryStale = label.text != f.Text ||
                    label.ClassListContains("xp-float-gold") != f.Gold ||
                    label.resolvedStyle.display == DisplayStyle.None ||
                    float.IsNaN(label.resolvedStyle.width) ||
                    label.resolvedStyle.width <= 0f ||
                    float.IsNaN(label.resolvedStyle.height) ||
                    label.resolvedStyle.height <= 0f;
                var labelWidth = geometryStale ?
                    EstimateXpFloatWidth(f.Text, f.Gold) :
                    label.resolvedStyle.width;
                var labelHeight = geometryStale ?
                    EstimateXpFloatHeight(f.Gold) :
                    label.resolvedStyle.height;
                var progress = Mathf.Clamp01((now - f.At) / 1.4f);
                // Ease-out rise: at progress 0.5 the float has covered 1 - 0.25 = 75% of
                // XpFloatRise, then slows toward the top.
                var travel = XpFloatRise * (1f - (1f - progress) * (1f - progress));
                // Keeps the whole label inside the width; a label wider than the panel is pinned
                // to the left edge by the Max with zero.
                var boxLeft = Mathf.Clamp(pos.x - labelWidth / 2f,
                    0f, Mathf.Max(0f, w - labelWidth));
                var ceiling = XpFloatCeiling(boxLeft, boxLeft + labelWidth);
                // When no position fits, shown is not advanced, so this pool label is offered to
                // the next float.
                if (!TryPlaceXpFloat(pos, labelWidth, labelHeight, travel, ceiling, w, h,
                        out var floatBox))
                    continue;
                shown++;

                // Text is written only when it differs, so an unchanged label keeps its measured
                // size for next frame's geometryStale check.
                if (label.text != f.Text) label.text = f.Text;
                label.style.display = DisplayStyle.Flex;
                if (label.ClassListContains("xp-float-gold") != f.Gold)
                {
                    label.EnableInClassList("xp-float-gold", f.Gold);
                    // Gold floats set an inline color every frame, so leaving gold clears that
                    // color and lets the class color apply again.
                    if (!f.Gold) label.style.color = StyleKeyword.Null;
                }
                // A sine at 14 rad/s swings the color between the two golds about every 0.45 s.
                if (f.Gold)
                    label.style.color = Color.Lerp(GoldDeep, GoldBright,
                        0.5f + 0.5f * Mathf.Sin((now - f.At) * 14f));
                label.style.left = floatBox.x;
                label.style.top = floatBox.y;
                // Fades in over the first 10% (0.14 s), is fully opaque up to progress 0.6, then
                // fades out; at progress 0.8 opacity is 0.2 / 0.4 = 0.5.
                label.style.opacity = progress < 0.1f ? progress / 0.1f :
                    Mathf.Clamp01((1f - progress) / 0.4f);
                // Records the text, projected anchor and final box of each float actually placed.
                XpFloatsShown.Add((f.Text, pos, floatBox));
                XpFloatsGoldShown.Add(f.Gold);
            }
            // Hide the rest.
            for (var i = shown; i < xpFloatLabels.Count; i++)
                xpFloatLabels[i].style.display = DisplayStyle.None;
        }

        /// <summary>The lowest safe TOP for a floating XP label's horizontal
        /// stripe - below the chrome whose box lies within that stripe: on
        /// touch the Frame 5 row boxes and every downward overlay stack entry
        /// but the toast, else the desktop top bar.</summary>
        /// <returns>Screen-y ceiling, or negative infinity when nothing interferes.</returns>
        private float XpFloatCeiling(float x0, float x1)
        {
            // Starting at negative infinity means that when nothing overlaps the stripe, the
            // ceiling puts no limit on placement.
            var ceiling = float.NegativeInfinity;
            void Under(Rect box)
            {
                // Counts only boxes with a real width that overlap the open span x0..x1; e.g. a
                // box from 100 to 200 ending at y 40 against a stripe 150..230 raises the ceiling
                // to 42.
                if (!float.IsNaN(box.width) && box.width > 0f && box.xMax > x0 && box.xMin < x1)
                    ceiling = Mathf.Max(ceiling, box.yMax + 2f);
            }
            if (touchActive)
            {
                // The recorded places are in the menu box parent's local space, so nothing from
                // them counts when that parent is missing.
                if (fr5Places != null)
                {
                    var parent = fr5MenuBox?.parent;
                    if (parent != null)
                    {
                        // The play pill, as recorded this frame, in root space.
                        if (fr5Places.TryGetValue("pill", out var pill))
                            Under(parent.LocalToWorld(pill));
                        // The stock capsule, in root space.
                        if (fr5Places.TryGetValue("stock", out var cap))
                            Under(parent.LocalToWorld(cap));
                        // The mission box at the height in effect now: the OPEN
                        // height when `Frame5MissionShowsOpen`, else the closed
                        // line height.
                        if (fr5Places.TryGetValue("mission box", out var box))
                            Under(parent.LocalToWorld(new Rect(box.x, box.y, box.width,
                                Frame5MissionShowsOpen
                                    ? Frame5Layout.MissionOpenHeight(tabletActive)
                                    : Frame5Layout.BoxLine(tabletActive))));
                    }
                }
                // Only stack entries that grow downward count, and the toast is left out, so a
                // float may pass over it.
                if (touchStack != null)
                    foreach (var entry in touchStack.Entries)
                        if (entry.Grow == OverlayStack.Grow.Down && entry.Element != Toast?.Element)
                            Under(entry.Placed);
            }
            else
            {
                // The top bar is looked up once by its class and cached; while the lookup finds
                // nothing it is retried on each call.
                var bar = desktopTopBar ??=
                    hud?.Q(null, "topbar");
                // A hidden top bar adds no ceiling.
                if (bar != null && bar.resolvedStyle.display != DisplayStyle.None)
                    Under(bar.worldBound);
            }
            return ceiling;
        }

        /// <summary>
        /// Forwards to Tones, giving the frequency and volume used for a verb's job sound.
        /// </summary>
        public static (float Hz, float Volume) JobTone(JobVerb verb) => Tones.JobTone(verb);
        /// <summary>The verb, volume and distance of the last job pick's
        /// sound.</summary>
        public (JobVerb Verb, float Volume, float Distance)? LastJobSound { get; private set; }
        /// <summary>One XP float per picked item, counting the actions its
        /// pick earns.</summary>
        private void ShowJobXp(JobHandle handle, int index)
        {
            // With no field camera or no point for the item, no float is shown.
            if (controller.FieldCamera == null) return;
            var point = controller.Jobs.ItemPoint(handle, index);
            if (point == null) return;
            int actions;
            switch (handle.Verb)
            {
                case JobVerb.Raze:
                    actions = controller.RazeXpActions(handle, index);
                    break;
                case JobVerb.Plant:
                    actions = controller.PlantXpActions(handle, index);
                    break;
                // For example pickSets [[a,b,c],[d]] gives 3 actions at index 0 and 1 at index 1;
                // a missing record, a non-array value or an index past the end gives 1.
                default:
                    // one action per pick, unless the record carries pick
                    // sets - then the size of this item's set
                    actions = (handle.Record?["pickSets"] as JArray) is JArray sets
                              && index < sets.Count && sets[index] is JArray set
                        ? set.Count : 1;
                    break;
            }
            // Hands the item's ground x and z and its action count to ShowItemXp, which creates
            // the float.
            ShowItemXp(handle.Verb, point.Value.X, point.Value.Z, actions);
        }
        private void PlayJobSound(JobHandle handle, int index)
        {
            var cam = controller.FieldCamera;
            if (cam == null) return;
            var point = controller.Jobs.ItemPoint(handle, index);
            if (point == null) return;
            var x = (float)point.Value.X;
            var z = (float)point.Value.Z;
            // Measures from the camera to the item at ground height, so terrain height changes the
            // distance.
            var distance = Vector3.Distance(cam.Position,
                SiteFrame.ToUnity(x, bootstrap.GroundY(x, z), z));
            var volume = JobSoundVolume(distance);
            // Recorded even when the sound is too quiet to play, so the last computed volume and
            // distance can still be read.
            LastJobSound = (handle.Verb, volume, distance);
            // Volumes at or below 0.01 play nothing.
            if (volume > 0.01f) Tones.Job(handle.Verb, volume);
        }

        /// <summary>Inverse-distance falloff: a job within 25 m keeps full
        /// volume; silence from 600 m on.</summary>
        public static float JobSoundVolume(float distanceMeters)
        {
            // Falloff is 25 / d past 25 m, and between 400 and 600 m a linear taper also applies:
            // 100 m gives 0.25, 500 m gives 0.05 × 0.5 = 0.025, and 560 m gives about 0.0089,
            // below the playing threshold.
            if (distanceMeters >= 600f) return 0f;
            var falloff = distanceMeters <= 25f ? 1f : 25f / distanceMeters;
            return falloff *
                Mathf.Clamp01((600f - distanceMeters) / 200f);
        }

        private void FitKeyboard()
        {
            // Reads the focused element and the keyboard's room, given the panel scale.
            var (focused, room) = keyboardWatch.Read(
                root.panel?.focusController?.focusedElement, Panel.scale);
            // Room counts for the dialog layer only when the focus sits inside it; any other
            // focused field is handled by LiftForKeyboard below.
            var inDialog = focused != null && dialogLayer.Contains(focused);
            var dialogRoom = inDialog ? room : 0f;
            // Layout work runs only when the room moves by more than half a unit, so small jitter
            // doesn't rewrite styles every frame.
            if (Mathf.Abs(dialogRoom - keyboardRoom) > 0.5f)
            {
                keyboardRoom = dialogRoom;
                root.EnableInClassList("keyboard-up", dialogRoom > 0f);
                // Short when under 240 is left above the keyboard: e.g. height 800, top inset 40
                // and room 520 leave 800 - 40 - 520 - 8 = 232.
                root.EnableInClassList("keyboard-short", dialogRoom > 0f &&
                    root.layout.height - phSafe.Top - dialogRoom - 8f < KeyboardShortBelow);
                // DialogLayerBottom reads keyboardRoom, so it must be assigned first, as above.
                dialogLayer.style.paddingBottom = DialogLayerBottom;
                PadDialogHolders();
                PlaceMobileReport();
                if (sbBox != null) FitPhoneSeedBank();
            }
            HoldDialogKeyboard(inDialog ? focused : null);
            FitTallBox(dialogRoom > 0f ? focused : null);
            // Scrolls the focused field into view only while the keyboard is still settling.
            if (dialogRoom > 0f && keyboardWatch.Settling)
                KeyboardCover.ScrollIntoView(focused);
            // Fields outside the dialog layer lift their own layer instead.
            LiftForKeyboard(inDialog ? null : focused, room);
        }

        private void HoldDialogKeyboard(VisualElement box)
        {
            // The held keyboard is remembered, so the log line appears once per new keyboard
            // object and not every frame.
            var keyboard = KeyboardCover.TextEdition(box)?.touchScreenKeyboard;
            if (keyboard == null || keyboard == dialogKeyboard) return;
            dialogKeyboard = keyboard;
            Debug.Log($"On-screen keyboard: held for {box.GetType().Name} {box.name}.");
        }

        // Translates the top-level layer holding `box` up so the box clears a
        // keyboard `height` tall, never past the safe-area top; a layer no
        // longer holding the focus is handed its translate back.
        private void LiftForKeyboard(VisualElement box, float height)
        {
            // When the focus leaves a lifted layer, or moves to another one, the old layer's
            // translate is cleared and the lift resets to zero.
            var layer = box != null ? LayerOf(box) : null;
            if (keyboardLayer != null && keyboardLayer != layer)
            {
                keyboardLayer.style.translate = StyleKeyword.Null;
                keyboardLayer = null;
                keyboardLift = 0f;
            }
            if (layer == null) return;
            // Subtracting the translate already applied gives untranslated positions, so the lift
            // is computed from scratch each frame instead of piling up.
            var held = layer.resolvedStyle.translate.y;
            var bounds = box.worldBound;
            var screen = root.worldBound;
            // Untranslated box bottom plus an 8 px margin, minus the keyboard's top: with a screen
            // from 0 to 800 and a 300 px keyboard, a box ending at 620 wants 628 - 500 = 128.
            var wanted = height > 0f ? bounds.yMax - held + 8f - (screen.yMax - height) : 0f;
            // How far the box top may rise before reaching the safe-area top plus 8; a top at 100
            // with a 40 inset gives 52, so the 128 above is clamped to 52.
            var room = Mathf.Max(0f, bounds.yMin - held - screen.yMin - phSafe.Top - 8f);
            var lift = Mathf.Round(Mathf.Clamp(wanted, 0f, room));
            // Changes under half a unit are ignored, so the translate isn't rewritten every frame.
            if (Mathf.Abs(lift - keyboardLift) < 0.5f) return;
            keyboardLayer = layer;
            keyboardLift = lift;
            layer.style.translate = lift > 0f
                ? new StyleTranslate(new Translate(0f, -lift))
                : new StyleTranslate(StyleKeyword.Null);
        }

        // A box taller than its scroller's viewport while the keyboard shows
        // gets an explicit max-height, so its content scrolls within it.
        private void FitTallBox(VisualElement box)
        {
            // While the same box stays focused, its cap is kept matched to the viewport as the
            // viewport resizes, and no other cap is touched.
            if (keyboardShrunk != null && keyboardShrunk == box)
            {
                var scroller = box.GetFirstAncestorOfType<ScrollView>();
                if (scroller != null)
                {
                    var viewport = scroller.contentViewport.layout.height;
                    if (viewport > 0f &&
                        Mathf.Abs(box.resolvedStyle.maxHeight.value - viewport) > 0.5f)
                        HoldHeight(box, viewport);
                    return;
                }
            }
            // Focus moved to another box or to none, so the earlier cap is released.
            if (keyboardShrunk != null && keyboardShrunk != box)
            {
                HoldHeight(keyboardShrunk, null);
                keyboardShrunk = null;
            }
            var list = box?.GetFirstAncestorOfType<ScrollView>();
            if (list == null) return;
            var height = list.contentViewport.layout.height;
            // Capped only when the box is taller than the viewport by more than half a unit, and
            // only once the viewport has a height.
            if (height <= 0f || box.layout.height <= height + 0.5f) return;
            HoldHeight(box, height);
            keyboardShrunk = box;
        }

        /// <summary>
        /// Null clears the cap; a value sets it on the box and on its inner base-field input, so a
        /// text field's input area shrinks too.
        /// </summary>
        private static void HoldHeight(VisualElement box, float? height)
        {
            var max = height is { } held
                ? new StyleLength(held)
                : new StyleLength(StyleKeyword.Null);
            box.style.maxHeight = max;
            var input = box.Q(null, "unity-base-field__input");
            if (input != null) input.style.maxHeight = max;
        }

        // The child of `root` that holds `element`, or null.
        private VisualElement LayerOf(VisualElement element)
        {
            // Walks up until the parent is root; an element outside root walks off the top and
            // null is returned.
            while (element != null && element.parent != root)
                element = element.parent;
            return element;
        }

        private void BuildLand(UnityEngine.UIElements.VisualElement panel)
        {
            // The player card at the TOP of the land panel - level ring with
            // its XP readout beside it.
            landPlayer = Box(panel, "land-player");
            landPlayer.name = "land-player";
            landRing = new LevelRing(58f, false);
            // The chime plays only when touch isn't active.
            landRing.GlowStarted += () => { if (!touchActive) Tones.Ding(); };
            // Writes the level label as the ring reaches each level, which is why
            // RefreshLandPlayer skips that write during a level-up.
            landRing.LevelShown += () => landLevel.text = $"Level {landRing.Level}";
            landPlayer.Add(landRing);
            var words = Box(landPlayer, "land-player-words");
            // Shows Level 1 until the first RefreshLandPlayer.
            landLevel = Text(words, $"Level {1}", "land-level", "w7");
            landXp = Text(words, "", "land-xp", "tabular");
            // The Skills button: a leaf, its label, and the available skill
            // points in a small pill hung off its corner.
            landSkills = Btn(landPlayer, "", () => ToggleSkills(false), "land-skills");
            landSkills.name = "land-skills";
            landSkills.Add(LeafIcon(18f));
            Text(landSkills, "Skills", "land-skills-label", "w6");
            landSkillsPoints = Box(landSkills, "land-skills-points");
            landSkillsPoints.pickingMode = PickingMode.Ignore;
            landSkillsPoints.Add(LeafIcon(11f));
            landSkillsCount = Text(landSkillsPoints, "", "land-skills-count", "w7", "tabular");
            landSkillsCount.pickingMode = PickingMode.Ignore;
            landSkillsPoints.style.visibility = Visibility.Hidden;   // no points yet
            // Returns the tally value slots, and gives the container through the out parameter so
            // it can be shown or hidden.
            landTallyValues = BuildTallies(panel, "land-tallies", "land-tallies",
                out landTallies);
            landTitle = Text(panel, "Land Stewardship", "land-heading", "w7");
            landSeparator = Box(panel, "land-separator");
            var totals = Box(panel, "land-totals");
            totals.name = "land-totals";
            totals.tooltip  = "This project: its hexes, and the plants growing in them";
            var hexIcon = Box(totals, "land-total-icon");
            var hexMark = VectorIcon.Hex(14); hexMark.StrokeToken = "text"; hexIcon.Add(hexMark);
            hexTotal = Text(totals, "", "land-total-value", "w7", "tabular");
            Text(totals, "hexes", "land-total-label");
            Text(totals, "·", "land-total-dot");
            Box(totals, "land-total-icon").Add(VectorIcon.Sprout(14));
            plantTotal = Text(totals, "", "land-total-value", "w7", "tabular");
            Text(totals, "plants", "land-total-label");
            var resourcesPanel = Box(panel, "land-resources");
            resourcesPanel.name = "land-resources";
            landResources = BuildResourceRow(resourcesPanel, "land", "land-resource",
                "land-resource-icon", "land-resource-value", true);
            BuildLandDogs(resourcesPanel);
            BuildLandMap(resourcesPanel);
            // Toggling only flips the flag and marks the overlay dirty; RefreshLand then applies
            // it.
            moreStatsButton = Btn(panel, "", () =>
            {
                moreStatsOpen = !moreStatsOpen;
                dirty = true;
            }, "disclosure-summary");
            moreStatsButton.name = "more-stats";
            moreStatsTriangle = Text(moreStatsButton, "▶", "disclosure-triangle");
            Text(moreStatsButton, "More stats");
            // Stats and trends start hidden; RefreshLand shows them once more stats is open.
            landStats = Box(panel, "land-stats", "hidden");
            landTrends = Box(panel, "land-trends", "hidden");
            desktopTrends = BuildTrends(landTrends);
        }

        private void RefreshLand(View view)
        {
            RefreshLandDogs();
            RefreshLandMap();
            var summary = view.Stewardship;
            hexTotal.text  = SiteRules.Count(summary.Hexes);
            plantTotal.text = SiteRules.Count(summary.Plants);
            var materials = summary.Materials;
            RefreshResourceRow(landResources, materials);
            // Resource items, ResourceKinds and ResourceFullNotes are read at the same index, so
            // they must stay in the same order.
            for (var i = 0; i < landResources.Items.Count; i++)
            {
                var item = landResources.Items[i].Item1;
                var (_, kindKey, empty) = ResourceKinds[i];
                var (carried, store) = ResourceOf(materials, i);
                // Carried text exists only in economy mode, so outside it the missing class is
                // always set.
                var carriedText = materials.Economy ? ResourceText(carried) : null;
                var full = MaterialsView.Full(carried, store, materials.Economy);
                // A carried amount outside economy mode gets the god-mode tip instead of the
                // amounts.
                item.tooltip = carried != null && !materials.Economy
                    ? Tips.ResourceInGodMode(kindKey)
                    : Tips.Resource(kindKey, carriedText, ResourceText(store),
                        full, full ? ResourceFullNotes[i] : empty);
                item.EnableInClassList("land-resource-missing", carriedText == null);
            }
            moreStatsTriangle.text = moreStatsOpen ? "▼" : "▶";
            // landHasStats is the value from the last rebuild; a rebuild below shows the stats
            // again with the new value.
            Show(landStats, moreStatsOpen && landHasStats);
            Show(landTrends, moreStatsOpen);
            // Trends and stat tiles are only recomputed while the section is open.
            if (!moreStatsOpen) return;
            RefreshTrends(desktopTrends);
            var stats = summary.Pests.SelectMany(pest => pest.Labeled())
                .Select(stat => (Count: SiteRules.Count(stat.number), Label: stat.label)).ToList();
            // Tiles are rebuilt only when some count or label changes; an unchanged key leaves the
            // existing tiles in place.
            var key = string.Join("|", stats.Select(s => s.Count + ":" + s.Label));
            if (key == landStatsKey) return;
            landStatsKey = key;
            landStats.Clear();
            landHasStats = stats.Count > 0;
            Show(landStats, landHasStats);
            foreach (var (count, label) in stats)
            {
                // A stacked tile - value over small-caps label.
                var tile = Box(landStats, "land-stat");
                Text(tile, count, "land-stat-value", "w7");
                Text(tile, label.ToUpperInvariant(), "land-stat-label");
            }
            UiFonts.Apply(landStats);
        }

        /// <summary>Level ring + XP readout, the tallies, and the Skills
        /// button's point count.</summary>
        private void RefreshLandPlayer(bool shown, bool live,
            TechTree.SkillTreeDefinition tree, TechTree.SkillProgress p, float fraction)
        {
            if (landPlayer == null) return;
            Show(landPlayer, shown);
            Show(landTallies, shown);
            Show(landSeparator, shown);  // separates rich panel from the grid
            // The title stands in for the player card until that card shows.
            Show(landTitle, !shown);
            // Hiding resets landRingShown, so the next Set after showing again gets false, as on
            // the first show.
            if (!shown) { landRingShown = false; return; }
            // Not yet live but in a tutorial: the Skills button keeps its slot.
            var preview = !live && TutorialNow != null;
            // In a tutorial preview the button takes its layout slot but stays invisible through
            // visibility.
            Show(landSkills, live || preview);
            // Hide inside the reserved slot - display untouched.
            landSkills.style.visibility = preview ? Visibility.Hidden : StyleKeyword.Null;
            // The ring rolls its arc to the new level and fraction.
            landRing.Set(p.Level, fraction, landRingShown);
            landRingShown = true;
            SetTallies(landTallyValues, ProgressionState.Current);
            // While the ring is mid-level-up, LevelShown writes the level.
            if (!landRing.LevelingUp)
                landLevel.text = $"Level {p.Level}";
            // XP toward the next level; at the max level only the total.
            long? csv = tree != null && p.Level < tree.LevelXp.Length
                ? tree.LevelXp[p.Level] : null;
            landXp.text = csv is { } nextLevel
                ? $"{p.Xp.ToString("#,##0", LandCulture)} / {nextLevel.ToString("#,##0", LandCulture)} XP"
                : $"{p.Xp.ToString("#,##0", LandCulture)} XP";
            landPlayer.tooltip = Tips.PlayerLevel(p.Level, p.Xp, csv);
            landSkillsCount.text = $"{p.PointsFree}";
            // Visibility, not display, hides the pill at zero points, so the button's layout
            // doesn't shift.
            landSkillsPoints.style.visibility = p.PointsFree > 0 ? StyleKeyword.Null : Visibility.Hidden;
            landSkills.tooltip = $"Skills: level {p.Level}, {TechTree.SkillRules.Points(p.PointsFree)} (K)";
        }

        private void LandLevelUp(int level, float fraction)
        {
            // Does nothing until BuildLand has created the ring.
            if (landRing == null) return;
            landRing.LevelUp(level, fraction);
        }
    }
}
