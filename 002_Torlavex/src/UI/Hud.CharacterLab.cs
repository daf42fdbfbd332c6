/*
 * Builds and drives a full-screen character inspection page on the Hud partial class.
 * BuildCharacterLab creates the element tree once from a CastCatalog and keeps the buttons in
 * dictionaries keyed by cast number, motion id, preset id or condition id. Every button sends a
 * command to CharacterLabHost and then calls RefreshCharacterLab, which reads local selection
 * fields and the host's LabSnapshot to toggle the "cl-on" class. The dialog's Tick runs
 * TickCharacterLab every frame to reflow the layout, update the failure banner, send the view's
 * pixel size to the host and show the host's rendered texture. Pointer and wheel handlers orbit,
 * pan and zoom the host camera, and the screenshot button saves a PNG and opens feedback with it
 * attached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// <summary>
    /// Dev lab for inspecting individual characters in isolation, away from the world.
    /// Supports cast member selection, motion testing, speed/effect controls, camera presets,
    /// world condition toggles (lighting, weather, effects, ground), and screenshot feedback.
    /// </summary>
    public sealed partial class Hud
    {
        // ─── Character Lab ───────────────────────────────────────────────────────────

        /// <summary>
        /// Builds the full-screen dev lab for inspecting one character in isolation. Left
        /// column: interactive 3D view (drag to orbit 360°) with camera and preset buttons.
        /// Right: cast list — one character alone, away from the game.
        /// </summary>
        private void BuildCharacterLab(CastCatalog catalog)
        {
            // The style sheet is loaded once and cached in clStyles, so later builds reuse it. If
            // the resource is missing, the page is still built, without styling.
            if (clStyles == null)
            {
                clStyles = Resources.Load<StyleSheet>("UI/CharacterLab");
            }

            // The root is created without a parent; the Dialog below takes it as its Box and
            // supplies the backdrop, per-frame tick and close handling.
            clBox = Box(null, new[] { "cl-dialog" });
            clBox.name = "character-lab-page";
            if (clStyles != null)
            {
                clBox.styleSheets.Add(clStyles);
            }

            // The Close button's lambda reads clDialog when it is clicked, not when it is built,
            // so assigning the dialog here before any click is enough.
            clDialog = new Dialog
            {
                Box = clBox,
                Backdrop = "backdrop-help",
                Tick = () => TickCharacterLab(),
                OnClose = () => CharacterLabClosed(),
            };

            var header = Box(clBox, new[] { "cl-header" });
            var headerLeft = Box(header, new[] { "cl-header-left" });
            Text(headerLeft, "CHARACTER LAB", new[] { "cl-title" });
            // Placeholder text only; RefreshCharacterLab replaces it with the selected character's
            // number, name, sex and head source once a snapshot exists.
            clActivePill = Text(headerLeft, "#1 · Cast of 16", new[] { "cl-active-pill" });
            clActivePill.name = "cl-active-pill";

            var headerActions = Box(header, new[] { "cl-header-actions" });
            // Prev and Next step through the host's cast list and wrap around at both ends (see
            // StepCast).
            clPrev = Btn(headerActions, "‹ Prev", () => StepCast(-1), new[] { "cl-nav-btn" });
            clPrev.name = "cl-prev";
            clNext = Btn(headerActions, "Next ›", () => StepCast(+1), new[] { "cl-nav-btn" });
            clNext.name = "cl-next";
            clShot = Btn(headerActions, "Screenshot & Send", () => CaptureAndSendLabFeedback(), new[] { "cl-shot-btn" });
            clShot.name = "cl-screenshot-send";
            clClose = Btn(headerActions, "Close", () => CloseDialog(clDialog), new[] { "cl-close-btn" });
            clClose.name = "cl-close";

            clBody = Box(clBox, new[] { "cl-body" });
            clStagePane = Box(clBody, new[] { "cl-stage-pane" });

            clView = Box(clStagePane, new[] { "cl-view", "pickable" });
            clView.name = "cl-view";
            // Stays hidden until TickCharacterLab finds a non-empty LabViewNote on the host. The
            // note then replaces the rendered image.
            clViewNote = Text(clView, "", new[] { "cl-view-note", "hidden" });

            clFailureNote = Text(clView, "", new[] { "cl-failure-note", "hidden" });
            clFailureNote.name = "cl-failure-note";
            clFailureNote.pickingMode = PickingMode.Ignore;
            clFailureNote.enableRichText = false;
            // A starting value of -1 makes the first RefreshCharacterLabFailures call see a
            // changed version and write the note, instead of returning early.
            clFailureVersion = -1;

            WireLabViewportInput(clView);

            var camBar = Box(clStagePane, new[] { "cl-cam-bar" });

            // View presets centre the camera on a character part
            var presetGroup = Box(camBar, new[] { "cl-seg-group" });
            Text(presetGroup, "View", new[] { "cl-seg-label" });
            // Every lookup dictionary is cleared before it is filled, so a rebuild drops stale
            // buttons. Indexer assignment means a repeated id keeps only the last button.
            clPresetButtons.Clear();
            foreach (var (id, label) in new[]
            {
                ("full", "Full Body"),
                ("torso", "Torso"),
                ("head", "Head / Face"),
                ("hand_l", "Left Hand"),
                ("hand_r", "Right Hand"),
                ("feet", "Feet"),
                ("side", "Side"),
            })
            {
                var pid = id;
                var btn = Btn(presetGroup, label, () =>
                {
                    // The active preset is a local field, not read back from the host. Setting it
                    // before the refresh makes the clicked chip the one that lights up.
                    clActivePreset = pid;
                    CharacterLabHost?.SetLabPreset(pid);
                    RefreshCharacterLab();
                }, new[] { "cl-chip" });
                btn.name = "cl-preset-" + pid;
                clPresetButtons[pid] = btn;
            }
            // Reset lights the "full" chip again and asks the host to restore its default view.
            Btn(presetGroup, "Reset", () =>
            {
                clActivePreset = "full";
                CharacterLabHost?.ResetLabView();
                RefreshCharacterLab();
            }, new[] { "cl-chip" }).name = "cl-preset-reset";

            // Zoom and height steps
            var stepGroup = Box(camBar, new[] { "cl-seg-group" });
            Text(stepGroup, "Zoom", new[] { "cl-seg-label" });
            Btn(stepGroup, "−", () =>
            {
                // A positive zoom step is the "−" (zoom out) button and a negative step is "+".
                // Any manual step sets the preset to "custom", and since no chip has that key, no
                // preset chip stays lit.
                clActivePreset = "custom";
                CharacterLabHost?.LabZoom(+0.28f);
                RefreshCharacterLab();
            }, new[] { "cl-step-btn" }).name = "cl-zoom-out";
            Btn(stepGroup, "+", () =>
            {
                clActivePreset = "custom";
                CharacterLabHost?.LabZoom(-0.28f);
                RefreshCharacterLab();
            }, new[] { "cl-step-btn" }).name = "cl-zoom-in";
            Text(stepGroup, "Height", new[] { "cl-seg-label" });
            // Height steps move the camera by ±0.14 per click and also mark the view as custom.
            Btn(stepGroup, "↓", () =>
            {
                clActivePreset = "custom";
                CharacterLabHost?.LabPanHeight(-0.14f);
                RefreshCharacterLab();
            }, new[] { "cl-step-btn" }).name = "cl-height-down";
            Btn(stepGroup, "↑", () =>
            {
                clActivePreset = "custom";
                CharacterLabHost?.LabPanHeight(+0.14f);
                RefreshCharacterLab();
            }, new[] { "cl-step-btn" }).name = "cl-height-up";

            // Telemetry overlay, refreshed from the lab snapshot.
            clTelemetry = Text(clStagePane, "Drag to orbit 360° · Zoom and Height buttons to inspect", new[] { "cl-telemetry" });
            clTelemetry.name = "cl-telemetry";

            // ─── Right rail ──────────────────────────────────────────────────────

            clRail = new ScrollView(ScrollViewMode.Vertical);
            clRail.AddToClassList("cl-rail");
            clBody.Add(clRail);

            // Cast list — cards for playable sprites and lab candidates
            var castCard = Box(clRail.contentContainer, new[] { "cl-card" });
            var castHead = Box(castCard, new[] { "cl-card-head" });
            Text(castHead, "Cast of 16", new[] { "cl-card-title" });
            Text(castHead, "Matches BB #487 order", new[] { "cl-card-hint" });

            clCastButtons.Clear();

            // WOMEN (#1–#8) and MEN (#9–#16)
            var womenList = catalog.Members.Where(m => m.Number <= 8).ToList();
            var menList = catalog.Members.Where(m => m.Number >= 9 && m.Number <= 16).ToList();
            var candList = catalog.Members.Where(m => m.Number > 16).ToList();

            BuildCastGroup(castCard, "WOMEN (#1 – #8)", womenList);
            BuildCastGroup(castCard, "MEN (#9 – #16)", menList);

            // The candidates heading is built only when at least one member is numbered above 16.
            if (candList.Count > 0)
            {
                BuildCastGroup(castCard, "LAB CANDIDATES", candList);
            }

            // Motion buttons and speed group card
            var motionCard = Box(clRail.contentContainer, new[] { "cl-card" });
            var motionHead = Box(motionCard, new[] { "cl-card-head" });
            Text(motionHead, "Motions & Speed", new[] { "cl-card-title" });
            Text(motionHead, "Head & eyes follow focus", new[] { "cl-card-hint" });

            var speedRow = Box(motionCard, new[] { "cl-speed-row" });
            clSpeedButtons.Clear();
            // Each tuple holds the playback rate, the visible label and the suffix used in the
            // element name, for example 0.25 becomes "cl-speed-quarter".
            foreach (var (s, label, key) in new[]
            {
                (1.0f, "1x", "1x"),
                (0.5f, "1/2x", "half"),
                (0.25f, "1/4x", "quarter"),
            })
            {
                var sv = s;
                var btn = Btn(speedRow, label, () =>
                {
                    clSpeed = sv;
                    CharacterLabHost?.SetLabSpeed(sv);
                    RefreshCharacterLab();
                }, new[] { "cl-speed-btn" });
                btn.name = "cl-speed-" + key;
                // The speed buttons are kept as a list of pairs, not a dictionary, because
                // RefreshCharacterLab matches float rates with a tolerance.
                clSpeedButtons.Add((sv, btn));
            }
            // Pause flips host.LabPaused directly and leaves clSpeed unchanged, so Resume
            // continues at the chosen rate. With no host, the click does nothing.
            clPause = Btn(speedRow, "Pause", () =>
            {
                var host = CharacterLabHost;
                if (host != null)
                {
                    host.LabPaused = !host.LabPaused;
                    RefreshCharacterLab();
                }
            }, new[] { "cl-speed-btn" });
            clPause.name = "cl-pause";

            clMotionButtons.Clear();
            // Motions are split by a case-insensitive match of Category against "work". Every
            // other category, including null, goes into the base moves.
            var motions = catalog.Motions.Where(m => !string.Equals(m.Category, "work", StringComparison.OrdinalIgnoreCase)).ToList();
            var workingMotions = catalog.Motions.Where(m => string.Equals(m.Category, "work", StringComparison.OrdinalIgnoreCase)).ToList();

            Text(motionCard, "BASE MOVES", new[] { "cl-group-label" });
            var motionGrid = Box(motionCard, new[] { "cl-motion-grid" });
            foreach (var m in motions)
            {
                AddMotionButton(motionGrid, m);
            }

            Text(motionCard, "WORKING MOTIONS", new[] { "cl-group-label" });
            if (workingMotions.Count > 0)
            {
                var workingGrid = Box(motionCard, new[] { "cl-motion-grid" });
                foreach (var m in workingMotions)
                {
                    AddMotionButton(workingGrid, m);
                }
            }
            else
            {
                // Without any "work" motion, a note is shown in place of an empty grid.
                Text(motionCard, "Working clips load automatically from motions.json as they land.", new[] { "cl-empty-note" });
            }

            var worldCard = Box(clRail.contentContainer, new[] { "cl-card" });
            worldCard.name = "cl-world-card";
            var worldHead = Box(worldCard, new[] { "cl-card-head" });
            Text(worldHead, "World Conditions", new[] { "cl-card-title" });
            // World reset only tells the host. The condition chips then light up according to
            // whatever the next snapshot reports.
            clWorldResetBtn = Btn(worldHead, "Reset World", () =>
            {
                CharacterLabHost?.ResetLabWorld();
                RefreshCharacterLab();
            }, new[] { "cl-card-reset-btn" });
            clWorldResetBtn.name = "cl-world-reset";

            // Lighting
            Text(worldCard, "LIGHTING", new[] { "cl-group-label" });
            var lightRow = Box(worldCard, new[] { "cl-cond-row" });
            lightRow.name = "cl-light-row";
            clLightingButtons.Clear();
            // Shade uses the ShadeLineKey constant as its id, and the other lighting ids are
            // literals. The dictionary key and the element name both use that id.
            foreach (var (id, label) in new[] { ("day", "Daylight"), ("overcast", "Overcast"), ("dusk", "Dusk"), (ShadeLineKey, "Shade"), ("night", "Moonlight") })
            {
                var lid = id;
                var btn = Btn(lightRow, label, () =>
                {
                    CharacterLabHost?.SetLabLighting(lid);
                    RefreshCharacterLab();
                }, new[] { "cl-cond-chip" });
                btn.name = "cl-light-" + lid;
                clLightingButtons[lid] = btn;
            }

            // Weather
            Text(worldCard, "WEATHER & WET LOOK", new[] { "cl-group-label" });
            var weatherRow = Box(worldCard, new[] { "cl-cond-row" });
            weatherRow.name = "cl-weather-row";
            clWeatherButtons.Clear();
            foreach (var (id, label) in new[] { ("dry", "Dry"), ("damp", "Damp"), ("rain", "Rain"), ("storm", "Storm") })
            {
                var wid = id;
                var btn = Btn(weatherRow, label, () =>
                {
                    CharacterLabHost?.SetLabWeather(wid);
                    RefreshCharacterLab();
                }, new[] { "cl-cond-chip" });
                btn.name = "cl-weather-" + wid;
                clWeatherButtons[wid] = btn;
            }

            // Effects & Wind
            Text(worldCard, "EFFECTS & WIND", new[] { "cl-group-label" });
            var fxRow = Box(worldCard, new[] { "cl-cond-row" });
            fxRow.name = "cl-fx-row";

            // Rain effect toggle
            clRainFxBtn = Btn(fxRow, "Rain FX", () =>
            {
                // The current state comes from the snapshot, not from a local field. A null host
                // or snapshot counts as off, so the click then asks for true.
                bool? inspection = CharacterLabHost?.LabSnapshot?.RainFx;
                bool wanted = !inspection.GetValueOrDefault();
                CharacterLabHost?.SetLabRainFx(wanted);
                RefreshCharacterLab();
            }, new[] { "cl-cond-chip" });
            clRainFxBtn.name = "cl-rain-fx";

            // Wind rows
            clWindButtons.Clear();
            // Wind chips sit in the same row as Rain FX, and only one of them is highlighted, the
            // one matching the snapshot's WindId.
            foreach (var (id, label) in new[] { ("calm", "Calm"), ("breeze", "Breeze"), ("gust", "Gust") })
            {
                var wn = id;
                var btn = Btn(fxRow, label, () =>
                {
                    CharacterLabHost?.SetLabWind(wn);
                    RefreshCharacterLab();
                }, new[] { "cl-cond-chip" });
                btn.name = "cl-wind-" + wn;
                clWindButtons[wn] = btn;
            }

            // Ground underneath characters
            Text(worldCard, "GROUND UNDER FEET", new[] { "cl-group-label" });
            var groundRow = Box(worldCard, new[] { "cl-cond-row" });
            groundRow.name = "cl-ground-row";
            clGroundButtons.Clear();
            foreach (var (id, label) in new[] { ("flat", "Flat"), ("slope_side", "Side Slope"), ("slope_up", "Uphill"), ("step", "Steps Up"), ("step_down", "Steps Down"), ("uneven", "Uneven") })
            {
                var gid = id;
                var btn = Btn(groundRow, label, () =>
                {
                    CharacterLabHost?.SetLabGround(gid);
                    RefreshCharacterLab();
                }, new[] { "cl-cond-chip" });
                btn.name = "cl-ground-" + gid;
                clGroundButtons[gid] = btn;
            }

            // Responsive reflow: stack columns when narrow (phone aspect)
            clBox.RegisterCallback<GeometryChangedEvent>(_ => FitCharacterLab());

            SetPicking(clBox);
            UiFonts.Apply(clBox);
        }

        /// <summary>
        /// Lays members out in rows of four. Eight members give two full rows, and three members
        /// give one row of three because the inner loop stops at the end of the list.
        /// </summary>
        private void BuildCastGroup(VisualElement parent, string label, List<CastMemberInfo> group)
        {
            Text(parent, label, new[] { "cl-group-label" });

            for (int i = 0; i < group.Count; i += 4)
            {
                var row = Box(parent, new[] { "cl-cast-row" });

                for (int j = 0; j < 4; j++)
                {
                    int idx = i + j;
                    if (idx >= group.Count)
                    {
                        break;
                    }

                    var member = group[idx];
                    // The number is copied into a local so the click lambda captures only an int.
                    // The "00" format gives names such as "cl-cast-07".
                    int memberNum = member.Number;

                    var cell = Btn(row, $"#{memberNum}\n{member.Name}", () =>
                    {
                        SelectCastMember(memberNum);
                    }, new[] { "cl-cast-cell" });
                    cell.name = $"cl-cast-{memberNum:00}";
                    cell.tooltip = $"#{memberNum} {member.Name} ({member.HeadSource} on {member.BodySource})";
                    // Keyed by member number, so two members with the same number leave only the
                    // later button reachable for highlighting.
                    clCastButtons[memberNum] = cell;
                }
            }
        }

        /// <summary>
        /// A motion starts at the clSpeed in effect when it is clicked. Changing speed later goes
        /// through SetLabSpeed, not a new trigger.
        /// </summary>
        private void AddMotionButton(VisualElement parent, CastMotionInfo m)
        {
            var id = m.Id;
            var btn = Btn(parent, m.Label, () =>
            {
                // Recorded before the refresh so the highlight moves to this button. Motion ids
                // are compared without regard to case.
                clActiveMotion = id;
                CharacterLabHost?.TriggerLabMotion(id, clSpeed);
                RefreshCharacterLab();
            }, new[] { "cl-motion-btn" });
            btn.name = "cl-motion-" + id;
            clMotionButtons[id] = btn;
        }

        /// <summary>
        /// The cast highlight follows clSelectedNumber, not the snapshot, so it moves at once even
        /// before the host reports the new character.
        /// </summary>
        private void SelectCastMember(int number)
        {
            clSelectedNumber = number;
            CharacterLabHost?.ShowCastMember(number);
            RefreshCharacterLab();
        }

        private void StepCast(int delta)
        {
            // Steps through the host's LabCatalog, not the catalog passed to BuildCharacterLab. An
            // empty or missing list makes Prev and Next do nothing.
            var cast = CharacterLabHost?.LabCatalog?.Members;
            if (cast == null || cast.Count == 0)
            {
                return;
            }

            int idx = cast.FindIndex(m => m.Number == clSelectedNumber);
            // If the current number is not in the list, stepping counts from index 0, so Next
            // selects the second member and Prev selects the last.
            if (idx < 0)
            {
                idx = 0;
            }

            int n = cast.Count;
            // The modulo is applied twice so negative steps wrap. With n = 16, idx = 0 and delta =
            // -1: -1 % 16 = -1, plus 16 gives 15, and 15 % 16 = 15 (the last member). idx = 15
            // with +1 gives 16 % 16 = 0.
            int step = ((idx + delta) % n + n) % n;
            SelectCastMember(cast[step].Number);
        }

        private void WireLabViewportInput(VisualElement viewEl)
        {
            // Drag orbits (or, with Shift or another button, pans the height), the wheel zooms;
            // the handlers share clDragPointer, so only the pointer that pressed moves the view.
            viewEl.RegisterCallback<PointerDownEvent>(evt => OnLabPointerDown(viewEl, evt));
            viewEl.RegisterCallback<PointerMoveEvent>(evt =>
            {
                OnLabPointerMove(viewEl, evt);
                // The telemetry line is hidden as soon as the camera is dragged.
                if (evt.pointerId == clDragPointer) Show(clTelemetry, false);
            });
            viewEl.RegisterCallback<PointerUpEvent>(evt => OnLabPointerUp(viewEl, evt));
            viewEl.RegisterCallback<PointerCancelEvent>(evt => OnLabPointerCancel(viewEl, evt));
            viewEl.RegisterCallback<PointerCaptureOutEvent>(OnLabCaptureOut);
            viewEl.RegisterCallback<WheelEvent>(evt => { OnLabWheel(evt); RefreshCharacterLab(); });
        }

        // ─── Character Lab feedback system ───────────────────────────────────────────

        private void CaptureAndSendLabFeedback()
        {
            // With no host, the click does nothing, and no toast or feedback window appears.
            var host = CharacterLabHost;
            if (host == null)
            {
                return;
            }

            // The snapshot may be null; the file name then uses character 0.
            var snap = host.LabSnapshot;
            // The local time stamp has one-second resolution. Character 7 gives a name beginning
            // "character-lab-c07-", followed by the stamp and ".png", in Captures.Folder.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");

            string fileName = $"character-lab-c{snap?.CharacterNumber ?? 0:00}-{stamp}.png";
            string filePath = Path.Combine(Captures.Folder, fileName);

            // If the capture fails, its reason is shown in a five-second toast and no feedback
            // window opens. If it succeeds, feedback opens with the saved file and the same
            // snapshot.
            if (!host.CaptureLabScreenshot(filePath, out var failure))
            {
                Toast.Show("Screenshot failed: " + failure, 5f);
                return;
            }

            OpenFeedbackWithAttachment(filePath, snap);
        }

        // ─── Character Lab layout and refresh ────────────────────────────────────────

        private void FitCharacterLab()
        {
            if (clBox == null)
            {
                return;
            }

            // Before the first layout pass, layout sizes can be NaN or tiny, so resolvedStyle is
            // used as a fallback. If the width is still below 100, the method returns and tries
            // again on the next tick.
            float width = clBox.layout.width;
            float height = clBox.layout.height;
            if (float.IsNaN(width) || width < 100f)
            {
                width = clBox.resolvedStyle.width;
            }
            if (float.IsNaN(height) || height < 100f)
            {
                height = clBox.resolvedStyle.height;
            }
            if (float.IsNaN(width) || width < 100f)
            {
                return;
            }

            // A view is narrow when it is under 760 wide or not clearly wider than tall. 1000×1000
            // is narrow (1000 < 1050), and 1200×800 is not. A NaN height makes the second test
            // false, so only the width decides.
            bool narrow = width < 760f || width < height * 1.05f;
            // The key joins every input that affects classes and padding. An unchanged key returns
            // early, so the per-frame call from Tick touches styles only when something changed.
            string fit = $"{narrow}|{touchActive}|{tabletActive}|{tabletSizes}|{phSafe.Top}|{phSafe.Bottom}|{phContent.Left}|{phContent.Right}";
            if (fit == clFit)
            {
                return;
            }

            clFit = fit;
            clBox.EnableInClassList("cl-narrow", narrow);
            clBox.EnableInClassList("cl-touch", touchActive);
            clBox.EnableInClassList("cl-tablet", tabletSizes);

            // Padding is applied only on touch. On tablets, 42 is the minimum side padding: a
            // phContent.Left of 12 gives 42, and a phContent.Left of 60 stays 60. Without touch,
            // all padding is zero.
            float sideInset = tabletActive ? 42f : 0f;
            clBox.style.paddingTop = touchActive ? phSafe.Top : 0f;
            clBox.style.paddingBottom = touchActive ? phSafe.Bottom : 0f;
            clBox.style.paddingLeft = touchActive ? Mathf.Max(phContent.Left, sideInset) : 0f;
            clBox.style.paddingRight = touchActive ? Mathf.Max(phContent.Right, sideInset) : 0f;
        }

        private void RefreshCharacterLab()
        {
            var host = CharacterLabHost;
            if (host == null)
            {
                return;
            }

            var snap = host.LabSnapshot;
            if (clActivePill != null && snap != null)
            {
                // Only the exact, case-sensitive value "female" shows "Woman". Any other value,
                // including null, shows "Man".
                string sexText = snap.Sex == "female" ? "Woman" : "Man";
                // PackLine is added on a second line only when it is non-empty.
                clActivePill.text = $"#{snap.CharacterNumber} {snap.CharacterName} · {sexText} · {snap.HeadSource}"
                    + (string.IsNullOrEmpty(snap.PackLine) ? "" : "\n" + snap.PackLine);
            }

            // True when the snapshot carries a PackLine or the host reports a view note. It is
            // recomputed on every refresh.
            clChangesBySelf = (snap != null && !string.IsNullOrEmpty(snap.PackLine)) || !string.IsNullOrEmpty(host.LabViewNote);

            if (clTelemetry != null && snap != null)
            {
                clTelemetry.text = snap.SummaryLine();
            }

            foreach (var pair in clCastButtons)
            {
                pair.Value.EnableInClassList("cl-on", pair.Key == clSelectedNumber);
            }
            foreach (var pair in clMotionButtons)
            {
                pair.Value.EnableInClassList("cl-on", string.Equals(pair.Key, clActiveMotion, StringComparison.OrdinalIgnoreCase));
            }
            foreach (var pair in clPresetButtons)
            {
                pair.Value.EnableInClassList("cl-on", string.Equals(pair.Key, clActivePreset, StringComparison.OrdinalIgnoreCase));
            }
            // A speed button lights only while playback runs and its rate is within 0.05 of
            // clSpeed. With clSpeed 0.5, only "1/2x" matches. While paused, no speed button lights
            // and Pause lights instead.
            foreach (var (speed, button) in clSpeedButtons)
            {
                button.EnableInClassList("cl-on", !host.LabPaused && Mathf.Abs(clSpeed - speed) < 0.05f);
            }

            if (clPause != null)
            {
                clPause.text = host.LabPaused ? "Resume" : "Pause";
                clPause.EnableInClassList("cl-on", host.LabPaused);
            }

            // A missing snapshot falls back to day, dry, calm and flat, so those chips light up by
            // default. Ids are compared without regard to case.
            string lighting = snap?.LightingId ?? "day";
            string weather = snap?.WeatherId ?? "dry";
            string wind = snap?.WindId ?? "calm";
            string ground = snap?.GroundId ?? "flat";
            bool rainFx = snap != null && snap.RainFx;

            foreach (var pair in clLightingButtons)
            {
                pair.Value.EnableInClassList("cl-on", string.Equals(pair.Key, lighting, StringComparison.OrdinalIgnoreCase));
            }
            foreach (var pair in clWeatherButtons)
            {
                pair.Value.EnableInClassList("cl-on", string.Equals(pair.Key, weather, StringComparison.OrdinalIgnoreCase));
            }
            foreach (var pair in clWindButtons)
            {
                pair.Value.EnableInClassList("cl-on", string.Equals(pair.Key, wind, StringComparison.OrdinalIgnoreCase));
            }
            foreach (var pair in clGroundButtons)
            {
                pair.Value.EnableInClassList("cl-on", string.Equals(pair.Key, ground, StringComparison.OrdinalIgnoreCase));
            }

            if (clRainFxBtn != null)
            {
                clRainFxBtn.EnableInClassList("cl-on", rainFx);
            }
        }

        private void TickCharacterLab()
        {
            // The layout and the failure banner are updated even when there is no host or view.
            FitCharacterLab();
            RefreshCharacterLabFailures();

            var host = CharacterLabHost;
            if (host == null || clView == null)
            {
                return;
            }

            // Resolved sizes are in points and are converted with the panel scale. A 400×300 view
            // at scale 2 gives 800×600. Sizes under 16 pixels, as before layout, are not sent.
            float scale = clView.panel?.scaledPixelsPerPoint ?? 1f;
            int pixelWidth = Mathf.RoundToInt(clView.resolvedStyle.width * scale);
            int pixelHeight = Mathf.RoundToInt(clView.resolvedStyle.height * scale);
            if (pixelWidth >= 16 && pixelHeight >= 16)
            {
                host.SetLabViewSize(new Vector2Int(pixelWidth, pixelHeight));
            }

            string note = host.LabViewNote;
            // A note replaces the image. Clearing clShown together with the background makes the
            // texture be assigned again once the note goes away.
            if (!string.IsNullOrEmpty(note))
            {
                clViewNote.text = note;
                Show(clViewNote, true);
                if (clShown != null)
                {
                    clShown = null;
                    clView.style.backgroundImage = new StyleBackground(StyleKeyword.None);
                }
            }
            else
            {
                Show(clViewNote, false);
                Texture view = host.LabView;
                // The background is rebuilt only when the host hands over a different texture
                // object, not on every frame.
                if (view != null && view != clShown)
                {
                    clShown = view;
                    clView.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(view as RenderTexture));
                }
            }

            if (clTelemetry != null)
            {
                // Telemetry text is refreshed every frame here as well as in RefreshCharacterLab,
                // so it follows the camera as it moves.
                var snap = host.LabSnapshot;
                if (snap != null)
                {
                    clTelemetry.text = snap.SummaryLine();
                }
            }
        }

        private void RefreshCharacterLabFailures()
        {
            if (clFailureNote == null)
            {
                return;
            }

            // The banner text is rebuilt only when FailureNotice.Version changes. When the text is
            // empty, the banner is hidden.
            int version = FailureNotice.Version;
            if (version == clFailureVersion)
            {
                return;
            }

            clFailureVersion = version;
            string failureText = FailureNotice.Format(FailureNotice.Surface.Inspection, 3);
            clFailureNote.text = failureText;
            Show(clFailureNote, !string.IsNullOrEmpty(failureText));
        }

        // ─── Coach test hooks ────────────────────────────────────────────────────────

        public VisualElement CoachCardForTest
        {
            get
            {
                // Returns null while the card is absent or coachSoft.Wanted is false, so a caller
                // can test whether the card is meant to be showing with one null check.
                if (coachCard == null || !coachSoft.Wanted)
                {
                    return null;
                }

                return coachCard;
            }
        }

        /// <summary>
        /// Both text accessors return null, not an empty string, when their label has not been
        /// created.
        /// </summary>
        public string CoachLine => coachLine?.text;

        public string CoachStepForTest => coachStep?.text;
    }
}
