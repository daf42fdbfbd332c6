/*
 * Builds and runs the Dog Lab dialog: a header with the active-breed pill and navigation,
 * screenshot and close buttons, a render pane with a floating camera bar, and a scrolling rail of
 * breed, speed, motion and world-condition buttons. Each button stores its choice in a Hud field,
 * forwards it to DogLabHost when one exists, then calls RefreshDogLab, which sets the "cl-on"
 * highlight on every button from those fields and the host snapshot. The dialog's tick,
 * TickDogLab, sizes the host render to the view's pixels, shows its texture or its problem text,
 * and updates the telemetry line. Both paths call FitDogLab, which restyles only when its layout
 * key changes, and RefreshDogLabFailures, which rebuilds the failure note only when the notice
 * version moves. Pointer events on the viewport become host press, drag, release and scroll calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Torlavex.Play;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        // --- Character Lab (per-character rig detail view) -----------------------

        /// <summary>The Character Lab dialog, with the full-rig render filling its stage.</summary>
        private void BuildDogLab(DogLabCatalog catalog)
        {
            // The stylesheet is loaded once and cached in clStyles; if the resource is missing,
            // the dialog is still built, only without those styles.
            if (clStyles == null) clStyles = Resources.Load<StyleSheet>("UI/CharacterLab");
            dogLabBox = Box(null, new[] { "cl-dialog" });
            dogLabBox.name = "dog-lab-page";
            if (clStyles != null) dogLabBox.styleSheets.Add(clStyles);

            // The Close button's lambda reads dogLabDialog when it is clicked, so this instance is
            // the one it closes; the dialog ticks TickDogLab while open and calls DogLabClosed on
            // close.
            dogLabDialog = new Dialog
            {
                Box = dogLabBox,
                Backdrop = "backdrop-help",
                Tick = TickDogLab,
                OnClose = DogLabClosed,
            };

            // — Header ——————————————————————————————————————————
            var head = Box(dogLabBox, new[] { "cl-header" });
            var left = Box(head, new[] { "cl-header-left" });
            Text(left, "DOG LAB", new[] { "cl-title" });
            // Visible signal of which dog is on display.
            dogLabActivePill = Text(left, "#1 Australian Cattle Dog · 47 cm", new[] { "cl-active-pill" });
            dogLabActivePill.name = "dl-active-pill";
            // The chained assignment gives all four corners the same 14-point radius.
            dogLabActivePill.style.borderTopLeftRadius =
            dogLabActivePill.style.borderTopRightRadius =
            dogLabActivePill.style.borderBottomLeftRadius =
            dogLabActivePill.style.borderBottomRightRadius = 14;

            var actions = Box(head, new[] { "cl-header-actions" });
            // Prev/Next step one dog through the library.
            dogLabPrev = Btn(actions, "‹ Prev", () => StepDogBreed(-1), new[] { "cl-nav-btn" });
            dogLabPrev.name = "dl-prev";
            dogLabNext = Btn(actions, "Next ›", () => StepDogBreed(+1), new[] { "cl-nav-btn" });
            dogLabNext.name = "dl-next";
            // The method group is bound directly; CaptureAndSendDogFeedback returns quietly when
            // no host exists.
            dogLabShot = Btn(actions, "Screenshot & Send", CaptureAndSendDogFeedback, new[] { "cl-shot-btn" });
            dogLabShot.name = "dl-screenshot-send";
            dogLabClose = Btn(actions, "Close", () => CloseDialog(dogLabDialog), new[] { "cl-close-btn" });
            dogLabClose.name = "dl-close";

            // — Two columns: render pane on the left, controls rail on the right ————
            dogLabBody = Box(dogLabBox, new[] { "cl-body" });

            dogLabStagePane = Box(dogLabBody, new[] { "cl-stage-pane" });
            dogLabView = Box(dogLabStagePane, new[] { "cl-view", "pickable" });
            dogLabView.name = "dl-view";
            // Both notes start empty and carry the "hidden" class; TickDogLab fills the view note
            // and RefreshDogLabFailures fills the failure note.
            dogLabViewNote = Text(dogLabView, "", new[] { "cl-view-note", "hidden" });
            dogLabFailureNote = Text(dogLabView, "", new[] { "cl-failure-note", "hidden" });
            dogLabFailureNote.name = "dl-failure-note";
            // The failure note ignores picking so presses and drags over it still reach the view's
            // pointer handlers, and rich text is off so notice text with tags shows literally.
            dogLabFailureNote.pickingMode = PickingMode.Ignore;
            dogLabFailureNote.enableRichText = false;
            WireDogViewportInput(dogLabView);

            // Camera presets, zoom and height as a segmented floating bar over
            // the render pane (see .cl-cam-bar in CharacterLab.uss).
            var camBar = Box(dogLabStagePane, new[] { "cl-cam-bar" });
            var segA = Box(camBar, new[] { "cl-seg-group" });
            Text(segA, "View", new[] { "cl-seg-label" });
            // The maps are cleared before refilling because RefreshDogLab iterates them, and a
            // rebuild would otherwise leave buttons from an earlier build in them.
            dogLabPresetButtons.Clear();
            foreach (var entry in new[] {
                ("full", "Full Body"), ("side", "Side"), ("head", "Head / Face"), ("paws", "Paws")})
            {
                // The id is copied into a loop local so each button's lambda keeps its own preset
                // id.
                string pid = entry.Item1;
                var b = Btn(segA, entry.Item2, () =>
                {
                    dogLabActivePreset = pid;
                    DogLabHost?.SetDogPreset(pid);
                    RefreshDogLab();
                }, new[] { "cl-chip" });
                b.name = "dl-preset-" + pid;
                dogLabPresetButtons[pid] = b;
            }
            // Reset both resets the host camera and puts the highlight back on "full".
            var segReset = Btn(segA, "Reset", () =>
            {
                dogLabActivePreset = "full";
                DogLabHost?.ResetDogView();
                RefreshDogLab();
            }, new[] { "cl-chip" });
            segReset.name = "dl-preset-reset";

            var segB = Box(camBar, new[] { "cl-seg-group" });
            Text(segB, "Zoom", new[] { "cl-seg-label" });
            // Every zoom or height step sets the preset to "custom", which no preset button has as
            // its key, so no view chip stays highlighted after a manual adjustment.
            var zOut = Btn(segB, "−", () => { dogLabActivePreset = "custom"; DogLabHost?.DogZoom(GestureFadeInSeconds); RefreshDogLab(); }, new[] { "cl-step-btn" });
            zOut.name = "dl-zoom-out";
            // The "+" button passes a negative amount, -0.22, to DogZoom.
            var zIn = Btn(segB, "+", () => { dogLabActivePreset = "custom"; DogLabHost?.DogZoom(-0.22f); RefreshDogLab(); }, new[] { "cl-step-btn" });
            zIn.name = "dl-zoom-in";
            Text(segB, "Height", new[] { "cl-seg-label" });
            // Height steps move by 0.08 per click in either direction.
            var hDown = Btn(segB, "↓", () => { dogLabActivePreset = "custom"; DogLabHost?.DogPanHeight(-0.08f); RefreshDogLab(); }, new[] { "cl-step-btn" });
            hDown.name = "dl-height-down";
            var hUp = Btn(segB, "↑", () => { dogLabActivePreset = "custom"; DogLabHost?.DogPanHeight(+0.08f); RefreshDogLab(); }, new[] { "cl-step-btn" });
            hUp.name = "dl-height-up";
            // The placeholder text is replaced by snapshot.SummaryLine() on the first refresh or
            // tick that has a snapshot.
            dogLabTelemetry = Text(dogLabStagePane, "Drag to orbit 360° · Use Zoom and Height buttons to inspect", new[] { "cl-telemetry" });
            dogLabTelemetry.name = "dl-telemetry";

            // The control rail is the scroll container, not a description box.
            dogLabRail = new ScrollView(ScrollViewMode.Vertical);
            dogLabRail.AddToClassList("cl-rail");
            dogLabBody.Add(dogLabRail);

            // Dog breeds: two per row

            var cast = Box(dogLabRail.contentContainer, new[] { "cl-card" });
            var castHead = Box(cast, new[] { "cl-card-head" });
            Text(castHead, "Dog Breeds", new[] { "cl-card-title" });
            // The breed count in the hint is fixed when the dialog is built.
            Text(castHead, $"{catalog.Breeds.Count} breeds in library", new[] { "cl-card-hint" });
            dogLabBreedButtons.Clear();
            for (int i = 0; i < catalog.Breeds.Count; i += 2)
            {
                var rowDl = Box(cast, new[] { "cl-cast-row" });
                // For example, with 5 breeds the rows start at i = 0, 2 and 4, and the last row
                // gets end = min(2, 1) = 1, a single cell.
                int end = Mathf.Min(2, catalog.Breeds.Count - i);
                for (int c = 0; c < end; c++)
                {
                    var breed = catalog.Breeds[i + c];
                    // The id is held in a local so the click lambda selects this breed rather than
                    // the last one in the loop.
                    string bid = breed.Id;
                    var bb = Btn(rowDl, $"{breed.Name}\n{breed.WithersCm} cm · {breed.Body}",
                        () => SelectDogBreed(bid), new[] { "cl-cast-cell" });
                    bb.name = "dl-breed-" + bid;
                    // An empty or null blurb leaves the tooltip as the breed name alone.
                    bb.tooltip = string.IsNullOrEmpty(breed.Blurb) ? breed.Name : breed.Name + ": " + breed.Blurb;
                    dogLabBreedButtons[bid] = bb;
                }
            }

            // Motions & speed — the quadruped IK engine and its procedural clips

            var mot = Box(dogLabRail.contentContainer, new[] { "cl-card" });
            var motHead = Box(mot, new[] { "cl-card-head" });
            Text(motHead, "Motions & Speed", new[] { "cl-card-title" });
            Text(motHead, "Live quadruped IK & clips", new[] { "cl-card-hint" });
            var speedRow = Box(mot, new[] { "cl-speed-row" });
            dogLabSpeedButtons.Clear();
            // Each tuple is (multiplier, visible label, element-name slug).
            foreach (var sp in new[] { (1f, "1x", "1x"), (0.5f, "1/2x", "half"), (0.25f, "1/4x", "quarter") })
            {
                float mul = sp.Item1;
                string label = sp.Item2, slug = sp.Item3;
                // The chosen multiplier is kept in dogLabSpeed because AddDogMotionGroup's buttons
                // pass it to TriggerDogMotion, so later motions start at this speed.
                var b = Btn(speedRow, label, () => { dogLabSpeed = mul; DogLabHost?.SetDogSpeed(mul); RefreshDogLab(); }, new[] { "cl-speed-btn" });
                b.name = "dl-speed-" + slug;
                dogLabSpeedButtons.Add((mul, b));
            }
            // Pause keeps no Hud field; it flips the host's DogPaused, and RefreshDogLab reads
            // that flag back for the label and highlights.
            dogLabPause = Btn(speedRow, "Pause", () =>
            {
                var dl = DogLabHost;
                if (dl == null) return;
                dl.DogPaused = !dl.DogPaused;
                RefreshDogLab();
            }, new[] { "cl-speed-btn" });
            dogLabPause.name = "dl-pause";

            dogLabMotionButtons.Clear();
            // Motions are grouped by an exact, case-sensitive Category match, so a motion whose
            // category is none of these four gets no button.
            AddDogMotionGroup(mot, "GAITS", catalog.Motions.Where(m => m.Category == "gait"), 2);
            AddDogMotionGroup(mot, "POSTURES", catalog.Motions.Where(m => m.Category == "posture"), 2);
            AddDogMotionGroup(mot, "BEHAVIORS", catalog.Motions.Where(m => m.Category == "behavior"), 3);
            AddDogMotionGroup(mot, "COMFORT ACTIONS", catalog.Motions.Where(m => m.Category == "action"), 2);

            // World conditions & face expressions.

            var tune = Box(dogLabRail.contentContainer, new[] { "cl-card" });
            var tuneHead = Box(tune, new[] { "cl-card-head" });
            Text(tuneHead, "World Conditions & Face", new[] { "cl-card-title" });
            Text(tuneHead, "Lighting, wet coat & slope", new[] { "cl-card-hint" });
            dogLabLightingButtons.Clear();
            // Enum.GetValues returns every member in order of underlying value, and the element
            // name is "dl-light-" plus the member name in lower case.
            AddDogChipRows(tune, "LIGHTING", (DogLabLighting[])Enum.GetValues(typeof(DogLabLighting)), 3,
                lv => ("dl-light-" + lv.ToString().ToLowerInvariant(), DogLabSnapshot.LightingLabel(lv)),
                lv => { dogLabLighting = lv; DogLabHost?.SetDogLighting(lv); RefreshDogLab(); }, dogLabLightingButtons);
            dogLabWeatherButtons.Clear();
            AddDogChipRows(tune, "WEATHER & COAT", (DogLabWeather[])Enum.GetValues(typeof(DogLabWeather)), 3,
                wv => ("dl-weather-" + wv.ToString().ToLowerInvariant(), DogLabSnapshot.WeatherLabel(wv)),
                wv => { dogLabWeather = wv; DogLabHost?.SetDogWeather(wv); RefreshDogLab(); }, dogLabWeatherButtons);
            dogLabGroundButtons.Clear();
            AddDogChipRows(tune, "GROUND UNDER PAWS", (DogLabGround[])Enum.GetValues(typeof(DogLabGround)), 2,
                gv => ("dl-ground-" + gv.ToString().ToLowerInvariant(), DogLabSnapshot.GroundLabel(gv)),
                gv => { dogLabGround = gv; DogLabHost?.SetDogGround(gv); RefreshDogLab(); }, dogLabGroundButtons);
            dogLabExpressionButtons.Clear();
            AddDogChipRows(tune, "FACE EXPRESSION", (DogLabExpression[])Enum.GetValues(typeof(DogLabExpression)), 4,
                ev => ("dl-expr-" + ev.ToString().ToLowerInvariant(), DogLabSnapshot.ExpressionLabel(ev)),
                ev => { dogLabExpression = ev; DogLabHost?.SetDogExpression(ev); RefreshDogLab(); }, dogLabExpressionButtons);

            // FitDogLab runs on every geometry change, and also on every tick and refresh; its
            // cache key keeps repeated calls cheap.
            dogLabBox.RegisterCallback<GeometryChangedEvent>(_ => FitDogLab());
            SetPicking(dogLabBox);
            // Fonts are applied last so they reach every child built above.
            UiFonts.Apply(dogLabBox);
        }

        private void AddDogMotionGroup(VisualElement parent, string title,
            IEnumerable<DogLabMotionInfo> items, int columns)
        {
            Text(parent, title, new[] { "cl-group-label" });
            // The filtered sequence is materialised once so Count and indexing work over the same
            // list.
            var list = items.ToList();
            for (int i = 0; i < list.Count; i += columns)
            {
                var rowDl = Box(parent, new[] { "cl-cast-row" });
                rowDl.style.marginBottom = 5;
                // Each row holds up to columns buttons; the last row may hold fewer.
                int end = Mathf.Min(columns, list.Count - i);
                for (int c = 0; c < end; c++)
                {
                    var item = list[i + c];
                    string motionId = item.Id;
                    var b = Btn(rowDl, item.Label,
                        () => { dogLabActiveMotion = motionId; DogLabHost?.TriggerDogMotion(motionId, dogLabSpeed); RefreshDogLab(); }, new[] { "cl-motion-btn" });
                    b.name = "dl-motion-" + motionId;
                    b.style.flexGrow = 1;
                    // Grow 1 with basis 0 and min width 0 splits the row width evenly, whatever
                    // the label length.
                    b.style.flexBasis = 0;
                    b.style.minWidth = 0;
                    b.style.marginBottom = 0;
                    // With 3 buttons in a row, the right margins are 6, 6 and 0, so the last
                    // button sits flush with the row's edge.
                    b.style.marginRight = c + 1 < end ? 6 : 0;
                    dogLabMotionButtons[motionId] = b;
                }
            }
        }

        /// <summary>
        /// describe returns (element name, label) for a value, and map receives one button per
        /// value, which RefreshDogLab compares against the matching field.
        /// </summary>
        private void AddDogChipRows<T>(VisualElement parent, string title, T[] values, int columns,
            Func<T, (string, string)> describe, Action<T> onClick, Dictionary<T, Button> map)
        {
            Text(parent, title, new[] { "cl-group-label" });
            for (int i = 0; i < values.Length; i += columns)
            {
                var rowDl = Box(parent, new[] { "cl-cast-row" });
                rowDl.style.marginBottom = 5;
                int end = Mathf.Min(columns, values.Length - i);
                for (int c = 0; c < end; c++)
                {
                    var v = values[i + c];
                    var (id, label) = describe(v);
                    // v is a fresh local in each pass, so each button's callback gets its own
                    // value.
                    var b = Btn(rowDl, label, () => onClick(v), new[] { "cl-chip" });
                    b.name = id;
                    b.style.flexGrow = 1;
                    b.style.flexBasis = 0;
                    b.style.minWidth = 0;
                    b.style.marginBottom = 0;
                    b.style.marginRight = c + 1 < end ? 5 : 0;
                    map[v] = b;
                }
            }
        }

        /// <summary>Select a breed: show its full rig.</summary>
        private void SelectDogBreed(string breedId)
        {
            // The id is stored even when no host exists, but the highlight follows only once a
            // host is present, because RefreshDogLab stops early without one.
            dogLabSelectedBreedId = breedId;
            DogLabHost?.ShowDogBreed(breedId);
            RefreshDogLab();
        }

        /// <summary>Cycle the selected breed by ±1 in library order, wrapping at both ends.</summary>
        private void StepDogBreed(int delta)
        {
            var breeds = DogLabHost?.DogCatalog?.Breeds;
            // A null or empty library leaves the selection unchanged.
            if (breeds == null || breeds.Count == 0) return;
            int current = DogLabHost.DogCatalog.IndexOfBreed(dogLabSelectedBreedId);
            // The double modulo keeps the index non-negative: with 5 breeds, current 0 and delta
            // -1 gives ((-1 % 5) + 5) % 5 = 4, and current 4 with delta +1 gives 0.
            int next = ((current + delta) % breeds.Count + breeds.Count) % breeds.Count;
            SelectDogBreed(breeds[next].Id);
        }

        // — Dog Lab pointer input — hand coordinates to the 3D viewport ——————————

        /// <summary>
        /// Wire pointer input to the Dog Lab's 3D viewport:
        /// drag to orbit, mouse wheel zoom, double-click to reset.
        /// </summary>
        private void WireDogViewportInput(VisualElement viewEl)
        {
            // Drag orbits (or pans the height), the wheel zooms: DogLabDragOrbit wires them.
            DogLabDragOrbit(viewEl);
        }

        /// <summary>
        /// Capture the current Dog Lab view to a file and open feedback
        /// with it attached, along with the current snapshot.
        /// </summary>
        private void CaptureAndSendDogFeedback()
        {
            var host = DogLabHost;
            if (host == null) return;
            // The snapshot may be null; the file name then uses "dog" in place of the breed id.
            var snapshot = host.DogSnapshot;
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string breedId = string.IsNullOrEmpty(snapshot?.BreedId) ? "dog" : snapshot.BreedId;
            // The name has second resolution, so two captures of the same breed within one second
            // produce the same path.
            string fileName = $"dog-lab-{breedId}-{stamp}.png";
            string path = Path.Combine(Captures.Folder, fileName);

            // On failure the host's message is shown in a toast for 5 seconds and no feedback is
            // opened.
            if (!host.CaptureDogScreenshot(path, out string failure))
            {
                Toast.Show("Screenshot failed: " + failure, 5f);
                return;
            }

            // The feedback report receives the same snapshot that named the file.
            OpenFeedbackWithAttachment(path, snapshot);
        }

        /// <summary>Keep the dialog proportions and touch insets from the laid-out Panel box.</summary>
        private void FitDogLab()
        {
            if (dogLabBox == null) return;
            float w = dogLabBox.layout.width, h = dogLabBox.layout.height;
            // Before the first layout the width can be NaN or tiny, so resolvedStyle is tried; if
            // the width is still under 100 the method returns and the previous styling stays.
            if (float.IsNaN(w) || w < 100f) w = dogLabBox.resolvedStyle.width;
            if (float.IsNaN(h) || h < 100f) h = dogLabBox.resolvedStyle.height;
            if (float.IsNaN(w) || w < 100f) return;
            // Narrow means under 760 wide or not clearly wider than tall: a 900 by 900 box is
            // narrow because 900 < 945.
            bool narrow = w < 760f || w < h * 1.05f;
            // The key holds every input that affects the styling below, so an unchanged key skips
            // the restyle that would otherwise repeat on every tick.
            string key = $"{narrow}|{touchActive}|{tabletActive}|{tabletSizes}|{phSafe.Top}|{phSafe.Bottom}|{phContent.Left}|{phContent.Right}";
            if (key == dogLabFit) return;
            dogLabFit = key;
            dogLabBox.EnableInClassList("cl-narrow", narrow);
            dogLabBox.EnableInClassList("cl-touch", touchActive);
            dogLabBox.EnableInClassList("cl-tablet", tabletSizes);
            // On a tablet, the side padding is at least 42 even when the content insets are
            // smaller.
            float tabletSide = tabletActive ? 42f : 0f;
            dogLabBox.style.paddingTop = touchActive ? phSafe.Top : 0f;
            dogLabBox.style.paddingBottom = touchActive ? phSafe.Bottom : 0f;
            // Padding is applied only while touch is active; otherwise all four sides are 0.
            dogLabBox.style.paddingLeft = touchActive ? Mathf.Max(phContent.Left, tabletSide) : 0f;
            dogLabBox.style.paddingRight = touchActive ? Mathf.Max(phContent.Right, tabletSide) : 0f;
            if (dogLabActivePill != null)
            {
                // When touch is active or the layout is narrow, the pill may shrink and clip its
                // text instead of pushing the header actions aside.
                bool wrap = touchActive || narrow;
                dogLabActivePill.style.flexShrink = wrap ? 1 : 0;
                dogLabActivePill.style.overflow = wrap ? Overflow.Hidden : Overflow.Visible;
            }
        }

        private void RefreshDogLab()
        {
            // Refreshing also refits, and it runs before the host check so layout works even with
            // no host.
            FitDogLab();
            var host = DogLabHost;
            if (host == null) return;
            var snapshot = host.DogSnapshot;
            // The pill and telemetry keep their previous text while the host has no snapshot.
            if (dogLabActivePill != null && snapshot != null)
                dogLabActivePill.text = $"#{snapshot.BreedNumber} {snapshot.BreedName} · {snapshot.WithersCm} cm";
            if (dogLabTelemetry != null && snapshot != null)
                dogLabTelemetry.text = snapshot.SummaryLine();
            // Breed, motion and preset ids are compared ignoring case; a null selected id matches
            // no button.
            foreach (var kv in dogLabBreedButtons)
                kv.Value.EnableInClassList("cl-on", string.Equals(kv.Key, dogLabSelectedBreedId, StringComparison.OrdinalIgnoreCase));
            foreach (var kv in dogLabMotionButtons)
                kv.Value.EnableInClassList("cl-on", string.Equals(kv.Key, dogLabActiveMotion, StringComparison.OrdinalIgnoreCase));
            foreach (var kv in dogLabPresetButtons)
                kv.Value.EnableInClassList("cl-on", string.Equals(kv.Key, dogLabActivePreset, StringComparison.OrdinalIgnoreCase));
            foreach (var kv in dogLabLightingButtons) kv.Value.EnableInClassList("cl-on", kv.Key == dogLabLighting);
            foreach (var kv in dogLabWeatherButtons) kv.Value.EnableInClassList("cl-on", kv.Key == dogLabWeather);
            foreach (var kv in dogLabGroundButtons) kv.Value.EnableInClassList("cl-on", kv.Key == dogLabGround);
            foreach (var kv in dogLabExpressionButtons) kv.Value.EnableInClassList("cl-on", kv.Key == dogLabExpression);
            foreach (var (mul, btn) in dogLabSpeedButtons)
                btn.EnableInClassList("cl-on", !host.DogPaused && Mathf.Abs(dogLabSpeed - mul) < 0.05f);
            if (dogLabPause != null)
            {
                dogLabPause.text = host.DogPaused ? "Resume" : "Pause";
                dogLabPause.EnableInClassList("cl-on", host.DogPaused);
            }
            RefreshDogLabFailures();
        }

        private void TickDogLab()
        {
            FitDogLab();
            var host = DogLabHost;
            if (host == null || dogLabView == null) return;
            // Align the render texture to the pixels this view actually occupies.
            float scale = dogLabView.panel?.scaledPixelsPerPoint ?? 1f;
            int px = Mathf.RoundToInt(dogLabView.resolvedStyle.width * scale);
            int py = Mathf.RoundToInt(dogLabView.resolvedStyle.height * scale);
            // Sizes under 16 pixels on either side, as before layout, leave the host's render size
            // unchanged.
            if (px >= 16 && py >= 16) host.SetDogViewSize(new Vector2Int(px, py));
            string problem = host.DogProblem;
            if (!string.IsNullOrEmpty(problem))
            {
                // A non-empty problem replaces the render with text, and the background image is
                // left as it was.
                dogLabViewNote.text = problem;
                Show(dogLabViewNote, true);
            }
            else
            {
                Show(dogLabViewNote, false);
                var tex = host.DogView;
                // The background is rebuilt only when the host hands over a different texture
                // instance, not on every tick.
                if (tex != null && tex != dogLabShown)
                {
                    dogLabShown = tex;
                    dogLabView.style.backgroundImage = Background.FromRenderTexture(tex as RenderTexture);
                }
            }

            if (dogLabTelemetry != null)
            {
                var snapshot = host.DogSnapshot;
                // Telemetry updates every tick, so live motion readouts stay current between
                // button presses.
                if (snapshot != null) dogLabTelemetry.text = snapshot.SummaryLine();
            }

            RefreshDogLabFailures();
        }

        /// <summary>
        /// Show current failure notices while the dialog is open; the note is
        /// rebuilt only when the notice version changes.
        /// </summary>
        private void RefreshDogLabFailures()
        {
            if (dogLabFailureNote == null) return;
            int version = FailureNotice.Version;
            // An unchanged notice version skips formatting; dogLabFailureVersion records the last
            // version shown.
            if (version == dogLabFailureVersion) return;
            dogLabFailureVersion = version;
            // An empty formatted text hides the note, and any other text shows it.
            string text = FailureNotice.Format(FailureNotice.Surface.Inspection, 3);
            dogLabFailureNote.text = text;
            Show(dogLabFailureNote, !string.IsNullOrEmpty(text));
        }

        /// <summary>
        /// True only when dgDialog exists and the dialogs collection contains it.
        /// </summary>
        public bool DogsDialogOpen => dgDialog != null && dialogs.Contains(dgDialog);
    }
}
