/*
 * Sweeps the planetary globe view through each phone or tablet screen profile and checks that no
 * interface element leaves the safe area after each of a fixed series of clicks. For each profile
 * it points every panel at a render texture of the profile's pixel size and scale, then runs the
 * clicks in order without resetting between them, waiting after each one before checking. After
 * the row-menu click it checks that the intro control is a switch; after the load-note click it
 * checks the landing card's scroll view, the note box and its three buttons. Each profile ends by
 * restoring the saved panel settings, and the sweep ends by resetting the simulated layout and
 * logging how many states were checked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Globe;
using Torlavex.UI;

namespace Torlavex.Play
{
    /// <summary>
    /// Self-tests that run against the real player.
    /// </summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private IEnumerator GlobeSafeAreaSweep(GameDirector director, bool tablet)
        {
            SweepScope cx;
            Hud hud;
            List<PanelSettings> panels;
            List<(PanelSettings root, float scale, RenderTexture targetTexture, bool clearColor)> panelState;
            int states;
            string[] profiles;
            int profileIndex;
            string? profileName;
            InterfaceLayout.Profile profile;
            RenderTexture? texture;
            (string Name, Action Click)[] clicks;
            int clickIndex;
            string? clickName;
            float releaseTime;
            // cx carries the director and globe interface that the click helpers act on.
            cx = new SweepScope();
            cx.director = director;
            hud = bootstrap.Interface;
            cx.globe = cx.director.Interface;
            panels = new List<PanelSettings>() { hud.Panel, cx.globe.Panel };
            panels.AddRange(cx.globe.OverlayPanels);
            // Snapshots each panel's scale, target texture and clear colour before anything
            // changes, so every profile can hand back the original values.
            panelState = panels.Select(
                (PanelSettings p) => (p, p.scale, p.targetTexture, p.clearColor))
                .ToList();
            // The ternary binds before Append, so only the phone list gains the landscape profile;
            // the tablet list is used as it stands.
            profiles = tablet ? TabletProfiles : PhoneProfiles.Append("iphone14-landscape")
                .ToArray();
            states = 0;
            for (profileIndex = 0; profileIndex < profiles.Length; profileIndex++)
            {
                profileName = profiles[profileIndex];
                // Value on an empty result throws, so every listed profile name must be known to
                // InterfaceLayout.
                profile = InterfaceLayout.Find(profileName!).Value;
                Torlavex.UI.InterfaceLayout.Simulate(profile);
                Torlavex.UI.InterfaceLayout.Force(profile.Layout);
                // A new texture per profile, released and destroyed once that profile's panels
                // have been restored.
                texture = new RenderTexture(
                    profile.PixelWidth,
                    profile.PixelHeight,
                    24,
                    RenderTextureFormat.ARGB32);
                foreach (PanelSettings panel in panels)
                {
                    panel.targetTexture = texture;
                    panel.scale = profile.Scale;
                }
                // Gives the panels eight frames at the new size before the first click.
                yield return Frames(8);

                // The clicks run in this order with no reset between them, so each one acts on
                // whatever screen the previous one left.
                clicks = new (string Name, Action Click)[]
                {
                    ("start", cx.ClickStart),
                    ("Hawaii", cx.ClickHawaii),
                    ("project list", cx.ClickProjectList),
                    ("row menu", cx.ClickRowMenu),
                    ("tutorials", cx.ClickTutorials),
                    ("load note", cx.ClickLoadNote)};
                for (clickIndex = 0; clickIndex < clicks.Length; clickIndex++)
                {
                    clickName = clicks[clickIndex].Name;
                    clicks[clickIndex].Click();
                    // Waits on real time rather than scaled game time, so a changed Time.timeScale
                    // does not stretch or stop the wait.
                    releaseTime = Time.realtimeSinceStartup + ClickRiseRatio;
                    while (Time.realtimeSinceStartup < releaseTime)
                    {
                        yield return null;
                    }
                    yield return Frames(4);

                    // Gathers the overflowing elements of every root for this one state, so a
                    // single check reports them all.
                    List<string> outside = new List<string>();
                    foreach (VisualElement root in cx.globe.RootsForTest
                        .Append(hud.InterfaceRoot))
                    {
                        // Roots not attached to a panel have no usable layout and are skipped.
                        if (root?.panel == null)
                        {
                            continue;
                        }
                        Rect rootWorld = root.worldBound;
                        InterfaceLayout.Insets insets = InterfaceLayout.SafeInsets(profile.Scale);
                        // Shrinks the root's bounds by the insets at the profile's scale; a 390 by
                        // 844 root with top 47 and bottom 34 insets gives a safe rectangle from y
                        // 47 to y 810.
                        Rect safe = Rect.MinMaxRect(
                            rootWorld.xMin + insets.Left,
                            rootWorld.yMin + insets.Top,
                            rootWorld.xMax - insets.Right,
                            rootWorld.yMax - insets.Bottom);
                        // Elements the filter accepts, whether ignored for the safe area or
                        // standing in a corner of the HUD, are never reported.
                        outside.AddRange(InterfaceOverflow.OutsideSafeArea(
                            root,
                            safe,
                            (VisualElement e) => IgnoredBySafeArea(e) || Hud.StandsInCorner(e)));
                    }
                    // Counted once per click per profile, so a phone sweep checks six states for
                    // each phone profile plus the added landscape one.
                    states++;
                    // The failure message lists at most the first eight outside elements.
                    Check(
                        outside.Count == 0,
                        "safe area at " + profileName + ", planetary view, " + clickName + ": "
                            + (outside.Count == 0
                                ? "everything inside"
                                : outside.Count + " outside — " + string.Join(
                                    " | ",
                                    outside.Take(8))));

                    if (clickName == "row menu")
                    {
                        // If the picker has no intro toggle for that row, no switch check runs for
                        // this profile.
                        Toggle? introToggle = cx.globe.PickerIntro("ohia-lani");
                        if (introToggle != null)
                        {
                            // Passes only when the toggle carries the switch class and its knob
                            // child resolves to flex display.
                            Check(
                                introToggle.ClassListContains("ph-switch")
                                    && introToggle.Q(null, "ph-switch-knob")?.resolvedStyle.display
                                        == DisplayStyle.Flex,
                                profileName + ": the row menu's Intro is a switch, not a check box");
                        }
                    }
                    if (clickName == "load note")
                    {
                        // The scroll view is looked up again for the message, so a missing view
                        // prints an empty mode instead of throwing.
                        Check(
                            cx.globe.LandingCardForTest.Q<ScrollView>(
                                null,
                                "intro-scroll") is ScrollView card
                                && card.contentViewport.pickingMode
                                    == UnityEngine.UIElements.PickingMode.Position,
                            string.Format(
                                "{0}: landing card ScrollView viewport takes touch/wheel after returning from list faces ({1})",
                                profileName,
                                cx.globe.LandingCardForTest.Q<ScrollView>(
                                    null,
                                    "intro-scroll")?.contentViewport.pickingMode));
                        Rect cardRect = cx.globe.LandingCardForTest.worldBound;
                        VisualElement? note = cx.globe.LandingCardForTest.Q(
                            "load-note",
                            null);
                        ScreenScope screen;
                        // The first root's bounds stand for the whole screen; First throws if the
                        // globe reports no roots.
                        screen.screen = cx.globe.RootsForTest.First().worldBound;
                        Check(
                            note is not null && InterfaceOverflow.IsVisible(note)
                                && IsInside(note.worldBound, cardRect)
                                && IsWholeOnScreen(note, ref screen),
                            string.Format(
                                "{0}: the load-note box sits whole inside the landing card (note {1}, card {2})",
                                profileName,
                                note?.worldBound,
                                cardRect));
                        // Order matters: each button is compared with the one before it, so this
                        // list runs left to right.
                        var pcx = new (string Name, string Text)[]
                        {
                            ("load-note-retry", "Try again"),
                            ("load-note-lighter", "Lighter load"),
                            ("load-note-start-over", "Reset…")};
                        Rect? prev = null;
                        float? rowY = null;
                        foreach ((string Name, string Text) btn in pcx)
                        {
                            Button? b = cx.globe.LoadNoteButtonForTest(btn.Name);
                            // A missing button gives a zero rect, so the messages below still
                            // format.
                            Rect r = b?.worldBound ?? Rect.zero;
                            // The 43.5 floor leaves half a point below the 44 pt in the message
                            // for layout rounding.
                            bool ok = b != null
                                && b.text == btn.Text
                                && InterfaceOverflow.IsVisible(b)
                                && note != null
                                && IsInside(r, note.worldBound)
                                && IsInside(r, cardRect)
                                && IsWholeOnScreen(b, ref screen)
                                && r.height >= 43.5f
                                && InterfaceClick.PointOn(b) != null;
                            Check(
                                ok,
                                string.Format(
                                    "{0}: load-note button {1} is whole, inside the card, >= 44 pt tall and tappable ({2}, {3})",
                                    profileName,
                                    btn.Text,
                                    r,
                                    b == null
                                        ? "none"
                                        : InterfaceClick.PointOn(b) is null
                                            ? InterfaceClick.WhyNot(b)
                                            : "tappable"));
                            // The first button fixes the row's y; each later one must sit within 2
                            // points of it.
                            if (rowY is null)
                            {
                                rowY = r.y;
                            }
                            else
                            {
                                Check(
                                    Mathf.Abs(r.y - rowY.Value) <= 2f,
                                    string.Format(
                                        "{0}: load-note button {1} stays on the same row ({2:0.#} vs {3:0.#})",
                                        profileName,
                                        btn.Text,
                                        r.y,
                                        rowY.Value));
                            }
                            if (prev != null)
                            {
                                Rect pr = prev.Value;
                                // Allows half a point of overlap: a previous right edge of 120.3
                                // against a left edge of 120 passes, since 120.3 is no more than
                                // 120.5.
                                Check(
                                    pr.xMax <= r.xMin + 0.5f,
                                    string.Format(
                                        "{0}: load-note button {1} does not overlap its neighbour ({2:0.#} vs {3:0.#})",
                                        profileName,
                                        btn.Text,
                                        pr.xMax,
                                        r.xMin));
                            }
                            prev = r;
                        }
                        // Clears the note once its buttons have been checked.
                        cx.globe.SetLoadNoteForTest(null);
                    }
                }
                // Clears any note and closes the picker before the next profile.
                cx.globe.SetLoadNoteForTest(null);
                cx.globe.ClosePickerForCapture();
                // Restored inside the profile loop, so the next profile starts from the original
                // settings before retargeting the panels.
                foreach ((PanelSettings root, float scale, RenderTexture? targetTexture, bool clearColor)
                    in panelState)
                {
                    root.targetTexture = targetTexture;
                    root.scale = scale;
                    root.clearColor = clearColor;
                }
                texture!.Release();
                Destroy(texture);
            }
            // Ends the simulation and forces the layout kind that matches this sweep, then gives
            // the view eight frames to settle before logging.
            InterfaceLayout.Simulate(null);
            Torlavex.UI.InterfaceLayout.Force(
                tablet ? InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone);
            cx.director.CaptureView(null);
            yield return Frames(8);

            Debug.Log("SelfTest: safe area of the planetary view: " + states
                + " states checked.");
        }

        /// <summary>The planet view's states the safe-area sweep visits, each opened as its
        /// control opens it.</summary>
        private sealed class SweepScope
        {
            public GameDirector director;
            public GlobeHud globe;

            GlobeData.Project First => director.Globe.Data.projects.FirstOrDefault();

            internal void ClickStart() => globe.ClosePickerForCapture();

            internal void ClickHawaii() =>
                director.FrameProjects(director.Globe.Data.projects.Where(p => p.region == "hawaii-island").ToList());

            internal void ClickProjectList() => globe.OpenPickerForCapture();

            internal void ClickRowMenu()
            {
                globe.OpenPickerForCapture();
                if (First is { } project) globe.OpenRowMenuForCapture(project.id);
            }

            internal void ClickTutorials() => globe.OpenTutorialsCardForCapture();

            // The landing card with its load note.
            internal void ClickLoadNote()
            {
                globe.ClosePickerForCapture();
                if (First is { } project) globe.SetLoadNoteForTest(project.id);
            }
        }

        /// <summary>The screen a box must stand whole inside.</summary>
        private struct ScreenScope
        {
            public Rect screen;
        }

        // Inside with half a point of slack for layout rounding.
        static bool IsInside(Rect inner, Rect outer) =>
            inner.xMin >= outer.xMin - 0.5f && inner.yMin >= outer.yMin - 0.5f
            && inner.xMax <= outer.xMax + 0.5f && inner.yMax <= outer.yMax + 0.5f;

        static bool IsWholeOnScreen(VisualElement element, ref ScreenScope scope) => IsInside(element.worldBound, scope.screen);

        // The project markers ride the globe, not the screen: they may pass the safe area.
        static bool IgnoredBySafeArea(VisualElement element)
        {
            for (var at = element; at != null; at = at.parent)
                if (at.ClassListContains("project-navigation")) return true;
            return false;
        }
    }
}
