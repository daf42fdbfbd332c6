/*
 * Runs two coroutine checks on the desktop build, using the class's frame, sizing, click and check
 * helpers. The overflow sweep forces each desktop layout at a list of window sizes. It then
 * reports how far the shared overflow counters grew. The update test stamps a staging number and
 * feeds one made-up newer-version reply to three version checkers. It asserts that only
 * DesktopUpdate keeps the reply, that the planet screen shows it through the project list, and
 * that a reset or an Android platform moves it to the banner. Static test state is reset before
 * and after, so checks are not satisfied by leftovers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Torlavex.Globe;
using Torlavex.Net;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// The desktop arrangements, each at every common size, phone included, and a final pass with
        /// long names.
        /// </summary>
        private IEnumerator DesktopOverflowSweep()
        {
            Hud hud = bootstrap.Interface;
            string cell = LayoutCell();
            // The counters are recorded first so the log reports only this sweep: if
            // overflowChecks goes from 40 to 58, the log says 18 states.
            int checks = overflowChecks;
            int fails = overflowFailures;

            var sizes = new[]
            {
                (1600, 1000), (1280, 800), (1280, 720), (1000, 620), (900, 560),
                (860, 560), (390, 844),
            };
            foreach (var (width, height) in sizes)
            {
                // This is the layout the size would pick unaided. Only non-Campaign kinds are
                // forced, and only forced kinds are undone below.
                var kind = InterfaceLayout.ChooseFor(width, height, float.PositiveInfinity, false);
                if (kind != InterfaceLayout.Kind.Desktop) InterfaceLayout.Force(kind);
                yield return Frames(6);
                yield return AtSize(width, height, 1f, () => Frames(6));
                // Campaign was never forced, so there is no capture or force to undo.
                if (kind == InterfaceLayout.Kind.Desktop) continue;
                hud.PhoneCaptureReset();
                // The force is cleared so the next size starts from its own choice, not the last
                // forced kind.
                InterfaceLayout.Force(null);
                yield return Frames(6);
            }
            // Two larger sizes.
            foreach (var (width, height) in new[] { (1920, 1080), (1024, 768) })
            {
                // No layout is forced here, so each size is checked under whatever it picks.
                yield return Frames(6);
                yield return AtSize(width, height, 1f, () => Frames(6));
            }
            // LongNames returns its own undo. It is called right after the 900×560 check, so later
            // steps see the normal names.
            Action restore = LongNames();
            yield return AtSize(900, 560, 1f, () => Frames(6));
            restore();
            // The sweep may leave dialogs or the dev panel open, so they are closed before the
            // refresh.
            hud.CloseDialogsForTest();
            hud.DevPanelOpen = false;
            hud.ForceRefresh();
            yield return Frames(4);
            Debug.Log($"SelfTest: overflow sweep (desktop): {overflowChecks - checks} states checked, {overflowFailures - fails} with problems.");
        }

        /// <summary>
        /// The desktop copy's own version check and its notice, end to end: a newer version makes the
        /// planet's notice due and draws no banner, the notice survives the project list, and an
        /// Android copy gets the banner instead.
        /// </summary>
        private IEnumerator DesktopUpdateOnlyTest()
        {
            // These devices are added so the test has a mouse and keyboard of its own for the
            // clicks below.
            mouse = InputSystem.AddDevice<Mouse>();
            keyboard = InputSystem.AddDevice<Keyboard>();
            var director = bootstrap.Director;
            yield return WaitFor(() => bootstrap.Interface != null && bootstrap.View?.World != null
                && bootstrap.Director != null, OfflineStartSeconds);
            director = bootstrap.Director;
            Check(bootstrap.Interface != null && bootstrap.View?.World != null && director != null,
                "the site, its interface and the planetary view loaded");
            // A missing interface or director ends the test through Finish instead of failing on
            // null later.
            if (bootstrap.Interface == null || director == null) { Finish(); yield break; }
            Hud hud = bootstrap.Interface;
            hud.CloseDialogsForTest();
            hud.HideUpdateNotice();
            yield return Frames(3);
            Check(DesktopUpdate.OnDesktop, $"the self-test runs on a Mac or Windows copy ({Application.platform})");

            // The staging row is stamped in memory, and the reply offers one number above it.
            UseStagingRecord();
            // An unset stamp gives 0. The reply offers own + 1, so a stamp of 41 makes the reply
            // offer 42.
            int own = BuildInfo.Staging.GetValueOrDefault();
            SetLaunch(false);
            // A platform's entry: the offered build.
            JObject Marker() => new JObject { ["version"] = "dev-20261127-c71c418f", ["staging"] = own + 1, ["commit"] = "c71c418f0653a9dd913f6196c0fe47fa00cca294" };
            // Resetting all three checkers means the Pending checks below reflect only this reply.
            UpdateCheck.ResetForTest();
            ServerVersionNotice.ResetForTest();
            DesktopUpdate.ResetForTest();
            JObject available = new JObject
            {
                ["channel"] = "tc",
                ["label"] = "Testing Checkpoint 8",
                ["version"] = "dev-20261127-c71c418f",
                ["commit"] = "c71c418f0653a9dd913f6196c0fe47fa00cca294",
                ["staging"] = own + 1,
                ["platforms"] = new JObject { ["mac"] = Marker(), ["windows"] = Marker() },
            };
            // Windows players and the Windows editor map to "windows", and every other platform
            // maps to "mac". The download link is expected to end in this key.
            string platform = Application.platform is RuntimePlatform.WindowsPlayer or RuntimePlatform.WindowsEditor ? "windows" : "mac";
            // Both checkers get the same reply. The check below expects both to leave Pending null
            // while DesktopUpdate holds it.
            UpdateCheck.Accept(available);
            ServerVersionNotice.Accept(available);
            yield return Frames(30);

            Check(DesktopUpdate.Pending != null && UpdateCheck.Pending == null
                && ServerVersionNotice.Pending == null,
                $"a newer version makes the planet's notice due, and no banner ({DesktopUpdate.Pending?.Latest ?? "no notice"})");
            Check(!hud.UpdateNoticeVisible && !hud.DialogOpen && director.Interface.UpdateNotice == null,
                $"the site shows no banner, no dialog and no planet notice ({hud.UpdateNoticeText})");

            // A second later the site must still be playing, with no dialog.
            yield return new WaitForSecondsRealtime(1f);
            Check(bootstrap.View?.World != null && !hud.DialogOpen
                && director.Current == GameDirector.Mode.Site,
                "the site keeps playing: its world session stays, with no dialog");

            // Opening the interface still works, so nothing about the notice blocked input: one click
            // on Settings (the cog) opens the panel.
            VisualElement? settings = InterfaceElement(e => e is Button && e.ClassListContains("settings-button"));
            // If the cog is not found, no click happens, and the DialogOpen check fails instead of
            // throwing.
            if (settings != null)
            {
                yield return ClickInterface(settings);
            }
            yield return Frames(6);
            Check(hud.DialogOpen, "a click on Settings opens it: the interface takes input");
            hud.CloseDialogsForTest();
            yield return Frames(3);
            yield return Snapshot("desktop-update-00-site");

            // And the same notice belongs to a planet: return to the globe, which re-presents it.
            director.ReturnToGlobe();
            yield return WaitFor(() => director.Current == GameDirector.Mode.Globe
                && director.Interface.UpdateNotice != null, 20f);
            yield return Frames(20);
            // This text is compared exactly, so any wording change on the planet screen must be
            // matched here.
            string noticeWords = "There is a new version of the game available - download it here.  "
                + $"Your current version will continue to run, but you should upgrade it to stay up to date.\n\n"
                + $"Current version: {BuildInfo.About}\nLatest version: Testing Checkpoint 8";
            GlobeHud globe = director.Interface;
            Check(globe.UpdateNotice == noticeWords,
                $"the planet shows the operator's words with both versions (\"{globe.UpdateNotice}\")");
            DesktopUpdateCheckBox(globe, "this screen");

            // The notice at each window shape, then "download it here" and Explore projects.
            foreach (var (width, height) in DesktopUpdateShapes)
            {
                // Each shape is checked in turn under the same director, with the notice still
                // due.
                yield return DesktopUpdateAtShape(director, width, height);
            }
            yield return Snapshot("desktop-update-01-globe");
            globe.PressUpdateLinkForTest();
            Check(DesktopUpdate.LastOpened == $"https://staging.game.example/#{platform}",
                $"\"download it here\" opens the download page's box for this system ({DesktopUpdate.LastOpened})");
            // The null-forgiving operator means a missing Explore button throws here instead of
            // failing a check.
            yield return ClickInterface(globe.ExploreButton!);
            yield return WaitFor(() => globe.PickerShown, 2f);
            yield return Frames(5);
            Check(globe.PickerShown && globe.UpdateNotice == noticeWords,
                $"Explore projects opens the list, and the notice stays (list {globe.PickerShown})");
            yield return Snapshot("desktop-update-02-list");
            yield return ClickInterface(globe.ListCardForTest.Q<Button>("planet-card-back"));
            yield return Frames(10);

            // Back closes only the list and leaves the notice standing, with no timer.
            Check(!globe.PickerShown && globe.UpdateNotice == noticeWords,
                $"the list's ‹ (Back) closes it, and the notice stays (list {globe.PickerShown})");
            // Real-time seconds are used so a paused or scaled game clock cannot hide a timer.
            yield return new WaitForSecondsRealtime(3f);
            Check(globe.UpdateNotice == noticeWords, "the notice is still there 3 s later: it has no timer");

            // Without a reply there is no notice, and an Android copy gets the banner instead.
            DesktopUpdate.ResetForTest();
            yield return Frames(6);
            Check(globe.UpdateNotice == null, $"without a reply the planet shows no notice ({globe.UpdateNotice})");
            // With the platform forced to Android, the same reply must land in UpdateCheck, and
            // DesktopUpdate must stay empty.
            DesktopUpdate.PlatformForTest = RuntimePlatform.Android;
            UpdateCheck.ResetForTest();
            UpdateCheck.Accept(available);
            Check(DesktopUpdate.Pending == null && UpdateCheck.Pending != null,
                $"an Android copy gets the banner, not the planet's notice ({UpdateCheck.Pending ?? "no banner"})");

            // Statics are put back before Finish so later tests do not inherit this test's reply,
            // platform or override. MarkShown leaves the banner marked as already shown.
            DesktopUpdate.ResetForTest();
            UpdateCheck.ResetForTest();
            UpdateCheck.MarkShown();
            ServerVersionNotice.ResetForTest();
            BuildInfo.OverrideKitForTest(null, null, null, null);
            Finish();
        }
    }
}
