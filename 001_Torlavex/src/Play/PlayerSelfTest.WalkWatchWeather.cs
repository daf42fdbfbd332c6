/*
 * Drives the viewer through scripted checks as coroutines. WalkUp walks toward a seat and holds
 * the forward key until the rest claims it. WalkUpSteps frames the camera below a lanai's steps
 * and climbs them from the seat's side. Two watchers follow the coaching card and the goal card
 * frame by frame until a flag clears or the tutorial moves on, and store what they find in shared
 * fields. WeatherCells presses each weather and month choice, checks the sky, the sun and the top
 * bar, and then restores the world's own choices.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        int goalTicksWatched;

        Torlavex.CameraControl.Seat seat;
        string fault;
        bool asideWatching;
        int goalTicksEarly;

        /// <summary>Walks to the seat, holds the forward key until the rest takes the seat or
        /// the camera window closes, and hands back the closest the walk came to the keep.</summary>
        private IEnumerator WalkUp(Seat seat, float heading, float back,
            Action<float, CameraWindow> closest)
        {
            this.seat = seat;
            camera = bootstrap.CameraController;
            // The cast throws if the hud's Rest is not a RestSit.
            var rest = (RestSit)bootstrap.Interface.Rest;
            yield return WalkTo(this.seat, heading, back, 3);
            // The start distance is measured after the approach and only shrinks, so it ends as
            // the closest point the walk reached.
            var start = DistanceToKeep();
            // A queued state event replaces the whole keyboard state, so W stays down until the
            // default state is queued below.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W));
            var close = new CameraWindow(6);
            // The loop ends when the rest claims this seat, or earlier when close.Next() returns
            // false, so the walk has a bound.
            while (rest.Near != this.seat)
            {
                yield return null;
                start = Mathf.Min(start, DistanceToKeep());
                if (!close.Next()) break;
            }
            // Queuing an empty keyboard state releases every key; without it W would stay held
            // into the checks that follow.
            InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
            yield return Frames(3);
            // Three settled frames are folded into the minimum before the caller gets it, together
            // with the window so it can see how the wait ended.
            closest(Mathf.Min(start, DistanceToKeep()), close);

            // How far the feet stand from the seat's keep, across the ground.
            float DistanceToKeep() => this.seat.GroundGap(camera.Target);
        }

        /// <summary>Frames the camera below a lanai's steps and climbs them from the side the
        /// seat stands on.</summary>
        private IEnumerator WalkUpSteps(Seat seat)
        {
            this.seat = seat;
            camera = bootstrap.CameraController;
            var rest = (RestSit)bootstrap.Interface.Rest;
            // The first walk-in whose Id ends in "#steps" is taken; with none the result is null
            // and the check below fails.
            var placed = SiteProps.WalkIns(bootstrap.Site, bootstrap.GroundY)
                .Find(w => w.Id.EndsWith("#steps"));
            Check(placed != null, "the site has a lanai's steps");
            if (placed == null) yield break;
            // Top is the midpoint of floor corners 0 and 1 and runEnd the midpoint of corners 2
            // and 3, so along points up the run: top (0,4) and runEnd (0,0) give along (0,1) and
            // climbTo (0,-4).
            var top = (Corner(placed.Floor[0]) + Corner(placed.Floor[1])) / 2;
            var runEnd = (Corner(placed.Floor[2]) + Corner(placed.Floor[3])) / 2;
            var along = (top - runEnd).normalized;
            // When the camera has no StandY function, the ground height is used.
            var stand = camera.StandY ?? bootstrap.GroundY;
            var climbTo = runEnd - along * 4;
            // With along (0,1) the heading is Atan2(0, -1) = π.
            camera.Frame(SiteFrame.ToUnity(climbTo.x,
                stand(climbTo.x, climbTo.y), climbTo.y), 3, 0.05f,
                Mathf.Atan2(-along.x, -along.y));
            yield return Frames(3);
            yield return Until(() => camera.Settled, 8);
            // If the rest already sits at this seat, there is nothing left to climb.
            if (rest.Near == this.seat) yield break;
            var (fromX, fromZ) = SiteFrame.FromUnity(this.seat.Eye);
            // startSide is along turned a quarter: (0,1) gives (1,0). It is flipped when the
            // seat's eye lies on the other side of the climb start.
            var startSide = new Vector2(along.y, -along.x);
            if (Vector2.Dot(new Vector2(fromX, fromZ) - ClimbStart(), startSide) < 0) startSide = -startSide;
            ClimbFrom(startSide);
            yield return Frames(2);
            // The climb counts as done when the rest comes within 0.4 of the top, measured in the
            // site's ground plane.
            yield return Until(() =>
            {
                var (restX, restZ) = SiteFrame.FromUnity(rest.transform.position);
                return Vector2.Distance(new Vector2(restX, restZ), top) < 0.4f;
            }, 6);

            // The steps' own helpers: a floor corner on the ground plane, where the climb starts,
            // and a walk up the run from a metre and a half to that side of it.
            static Vector2 Corner(Vector3 corner) => new Vector2(corner.x, corner.z);
            Vector2 ClimbStart() => climbTo;
            void ClimbFrom(Vector2 side)
            {
                var from = climbTo + side * 1.5f;
                camera.Frame(SiteFrame.ToUnity(from.x, stand(from.x, from.y), from.y), 3, 0.05f, Mathf.Atan2(-along.x, -along.y));
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W));
            }
            IEnumerator Until(Func<bool> done, float seconds) => WaitFor(done, seconds);
        }

        /// <summary>Watches each step's coaching card every frame while the aside watch runs,
        /// recording the asides shown and faulting one that stands over its instruction within
        /// three seconds of the small card showing, or with no instruction at all.</summary>
        private IEnumerator WatchAsidesAtStart()
        {
            var hud = bootstrap.Interface;
            var controller = bootstrap.Controller;
            // Step -1 makes the first tracked step trigger the reset. A cardFrom of -1 means the
            // small card has not shown in this step.
            var step = -1;
            var stepAt = 0f;
            var cardFrom = -1f;
            var runAt = 0f;
            var frame = 0;
            var runFrom = 0;
            string run = null;
            fault = null;
            while (asideWatching)
            {
                var now = Time.unscaledTime;
                var lesson = controller.Tutorial;
                if (lesson != null && lesson.Won) { EndRun(now); EndShowing("the tutorial was won"); break; }
                // A frame is skipped unless CoachLeavesForTest holds a value for the current step
                // whose third item is false.
                if (lesson == null || !(hud.CoachLeavesForTest is { } leaves
                    && leaves.Item2 == lesson.Step && !leaves.Item3))
                {
                    yield return null;
                    continue;
                }
                // On a new step, the open run and showing record of the old one are closed with
                // how long the small card had been up, and the per-step timing restarts. On the
                // very first step this closes with the "before the small card showed" reason.
                if (lesson.Step != step)
                {
                    EndRun(now);
                    EndShowing(cardFrom < 0
                        ? "the step ended before the small card showed"
                        : $"the step ended {now - cardFrom:0.0} s after the small card showed");
                    step = lesson.Step;
                    stepAt = now;
                    cardFrom = -1;
                    frame = 0;
                    fault = null;
                }
                // While the big card is open or shrinking, the small card does not count and its
                // clock resets, so the three-second window restarts when the small card returns.
                var succeeding = hud.TeachCardOpenForTest
                    || hud.TeachShrinkingForTest;
                var showing = !succeeding && hud.CoachCardForTest != null;
                if (succeeding) cardFrom = -1;
                else if (showing && cardFrom < 0) cardFrom = now;
                var aside = hud.CoachAsideForTest;
                // An aside counts as shown only when the coach line's text equals it.
                var shown = showing && aside != null && hud.CoachLine == aside;
                var instruction = hud.CoachDoForTest;
                if (shown)
                {
                    // TryAdd keeps only the first sighting of each aside in each step, with its
                    // delay and the instruction under it.
                    asideShown.TryAdd((step, aside), (now - cardFrom, instruction));
                    // Only the first fault is kept. A small card at 10.0 s and an aside seen at
                    // 11.2 s records a fault at 1.20 s. After three seconds, an aside faults only
                    // when there is no instruction.
                    if (now - cardFrom < 3)
                    {
                        if (fault == null) fault = $"{now - cardFrom:0.00} s after the small card showed, her aside \"{aside}\" stood in the line over the instruction \"{instruction}\"";
                    }
                    else if (string.IsNullOrEmpty(instruction) && fault == null)
                    {
                        fault = $"{now - cardFrom:0.00} s after the small card showed, her aside \"{aside}\" stood in the line with no instruction";
                    }
                }
                // Only the first ten seconds of a step are logged as runs. A run is a stretch of
                // frames with the same description, stored with its first frame and its offset
                // into the step, and closed by EndRun when the description changes.
                if (now - stepAt <= 10)
                {
                    var shows = $"{(succeeding ? (hud.TeachShrinkingForTest ? "the big card shrinks" : "the big card") : showing ? "the small card" : "no card")}; line \"{hud.CoachLine}\"{(shown ? " (her aside)" : "")}; instruction \"{instruction}\"";
                    if (shows != run)
                    {
                        EndRun(now);
                        run = shows;
                        runFrom = frame;
                        runAt = now - stepAt;
                    }
                }
                else
                {
                    EndRun(now);
                }
                frame++;
                yield return null;
            }
            // The flag is also cleared when the loop leaves through the win.
            asideWatching = false;

            void EndRun(float at) => this.EndRun(at, step, runFrom, frame, runAt, stepAt, ref run);
            void EndShowing(string ending) => CheckStepLine(ending, step);
        }

        /// <summary>Counts the frames from step eight on that the goal card ticks every yard
        /// goal before the win, warning on the first.</summary>
        private IEnumerator WatchGoalTicks()
        {
            var hud = bootstrap.Interface;
            var controller = bootstrap.Controller;
            goalTicksWatched = goalTicksEarly = 0;
            // The watch is capped at 600 × 60 = 36000 frames.
            for (var frame = 0; frame < 600 * 60; frame++)
            {
                // The lesson is read again each frame from the confirmed world when there is one,
                // and from the live world otherwise.
                var lesson = Tutorial.Of(bootstrap.Site, controller.ConfirmedWorld ?? controller.World);
                // The watch ends at the win, or once the step is below eight, so it stops at once
                // if it starts before step eight.
                if (lesson == null || lesson.Won || lesson.Step < 8) yield break;
                goalTicksWatched++;
                // Every frame with all yard goals ticked is counted, but the warning is logged
                // only once.
                if (TutorialGuide.YardGoals.All(hud.GoalTickedForTest))
                {
                    goalTicksEarly++;
                    if (goalTicksEarly == 1) Debug.LogWarning(
                        $"SelfTest: the goal card ticks all three rows at step {lesson.Step}, before the win.");
                }
                yield return null;
            }
        }

        /// <summary>Presses the weather and month choices in turn and checks the sky, the sun
        /// and the top bar against each, then goes back to the world's own.</summary>
        private IEnumerator WeatherCells(string prefix)
        {
            var hud = bootstrap.Interface;
            var seasons = bootstrap.Seasons;
            var lighting = bootstrap.Lighting;
            // MonthWords is indexed from zero, so a civil month of 1 to 12 reads entries 0 to 11.
            var month = Calendar.MonthWords[Calendar.CivilDate(seasons.Moment.Day).Month - 1];
            // These world values are kept so the end of the routine can check that the choices
            // left them as they were.
            var weather = seasons.WeatherLine;
            var hour = lighting.hour;
            var wet = seasons.Wet;
            var day = seasons.Moment.Day;
            yield return Choose("weather-cloudy");
            Check(seasons.WeatherChoice == SiteSeasons.SkyChoice.Cloudy && seasons.Cover01 == 1,
                $"Cloudy covers the sky (cover {seasons.Cover01:0.00})");
            Check(WeatherWord() == "cloudy", $"the top bar reads cloudy (\"{WeatherWord()}\")");
            yield return SunProbe("cloudy");
            // The cloudy brightness is saved because each later SunProbe overwrites sunCore.
            var cloudySun = sunCore;
            yield return Choose("weather-sunny");
            Check(seasons.Cover01 == 0 && seasons.CloudKeep01 == 1,
                $"Sunny holds the site's own clouds (cover {seasons.Cover01:0.00}, keep {seasons.CloudKeep01:0.00})");
            Check(WeatherWord() == "sunny", $"the top bar reads sunny by day (\"{WeatherWord()}\")");
            yield return SunProbe("sunny");
            yield return Choose("weather-clear");
            Check(seasons.Cover01 == 0 && seasons.CloudKeep01 == 0,
                $"Clear takes the clouds away (cover {seasons.Cover01:0.00}, keep {seasons.CloudKeep01:0.00})");
            Check(!lighting.CloudsDrawnForTest, "under Clear the cloud pass is off");
            Check(WeatherWord() == "clear", $"the top bar reads clear (\"{WeatherWord()}\")");
            yield return SunProbe("clear");
            // The sun brightness checks are skipped when playTouch is set.
            if (!playTouch)
            {
                Check(sunCore > cloudySun + 0.1f,
                    $"the sun shows under Clear, and shows less under Cloudy (brightness at the sun {sunCore:0.00} against {cloudySun:0.00})");
                Check(sunCore > 0.85f,
                    $"the sun's disc is bright under Clear ({sunCore:0.00}; around it {sunRing:0.00})");
            }
            yield return Choose("weather-sunny");
            // Setting hour 22 under Sunny tests the night case. ForceRefresh and three frames let
            // the top bar catch up before it is read.
            lighting.SetHour(22);
            hud.ForceRefresh();
            yield return Frames(3);
            Check(seasons.SunDown && WeatherWord() == "clear",
                $"a sunny night reads clear (\"{WeatherWord()}\", sun {(seasons.SunDown ? "down" : "up")})");
            yield return Snapshot(prefix + "-night-clear");
            yield return Choose("weather-cloudy");
            Check(WeatherWord() == "cloudy", $"a cloudy night reads cloudy (\"{WeatherWord()}\")");
            // The saved hour is put back before the rain checks.
            lighting.SetHour(hour);
            yield return Choose("weather-rain");
            Check(seasons.Shower01 > 0.9f, $"Rain starts a shower now (shower {seasons.Shower01:0.00})");
            Check(lighting.RainDropsForTest > 0, $"the shower has drops in the air ({lighting.RainDropsForTest})");
            Check(WeatherWord() == "rain today", $"the top bar reads rain today (\"{WeatherWord()}\")");
            yield return Snapshot(prefix + "-rain");
            yield return Choose("weather-clear");
            Check(seasons.Shower01 == 0 && seasons.Wet01 == 0,
                $"Clear ends the shower and dries the ground (shower {seasons.Shower01:0.00}, wet {seasons.Wet01:0.00})");
            yield return Snapshot(prefix + "-clear");
            var waited = 0f;
            // Drops get up to 2.6 s of scaled game time to clear. The wait ends sooner once none
            // are left.
            while (lighting.RainDropsForTest > 0 && waited < 2.6f)
            {
                yield return null;
                waited += Time.deltaTime;
            }
            Check(lighting.RainDropsForTest == 0,
                $"the last drops are gone after Clear ({lighting.RainDropsForTest} left, {waited:0.0} s of game time after the hold)");
            yield return Snapshot(prefix + "-clear-later");
            yield return Choose("month-jan");
            Check(hud.MonthWordForTest?.EndsWith("January") ?? false,
                $"the top bar reads January (\"{hud.MonthWordForTest}\")");
            Check(SiteLighting.DeclinationDegrees < -15,
                $"the sun's date moves to January (declination {SiteLighting.DeclinationDegrees:0.0}°)");
            // January's sun direction is kept so July's can be compared with it; they must differ
            // by more than five degrees.
            var januarySun = lighting.State.toSun;
            yield return Snapshot(prefix + "-january");
            yield return Choose("month-jul");
            Check(hud.MonthWordForTest?.EndsWith("July") ?? false,
                $"the top bar reads July (\"{hud.MonthWordForTest}\")");
            Check(SiteLighting.DeclinationDegrees > 15,
                $"the sun's date moves to July (declination {SiteLighting.DeclinationDegrees:0.0}°)");
            Check(Vector3.Angle(januarySun, lighting.State.toSun) > 5,
                $"the sun moves in the frozen sky ({Vector3.Angle(januarySun, lighting.State.toSun):0.0}° between the months)");
            yield return Choose("month-world");
            // The month choice is cleared by World, and the bar must end with the month read at
            // the start.
            Check(!seasons.MonthChoice.HasValue && (hud.MonthWordForTest?.EndsWith(month) ?? false),
                $"World goes back to the world's month (\"{hud.MonthWordForTest}\", world {month})");
            yield return Choose("weather-world");
            Check(seasons.WeatherChoice == SiteSeasons.SkyChoice.World && seasons.CloudKeep01 == 1,
                $"World goes back to the world's weather (keep {seasons.CloudKeep01:0.00})");
            // Weather and wetness are compared only if the world's day has not moved on during the
            // test, since both were read on that day.
            if (seasons.Moment.Day == day)
                Check(seasons.WeatherLine == weather,
                    $"the top bar reads the world's weather again (\"{seasons.WeatherLine}\", was \"{weather}\")");
            if (seasons.Moment.Day == day)
                Check(seasons.Wet == wet, "the sprouting flush is the rule's, unchanged by the choices");
            Check(Calendar.MonthWords[Calendar.CivilDate(seasons.Moment.Day).Month - 1] == month,
                "the world's own date did not change");

            // Clicks the choice cell of this prefix's weather rows (prefix-weather-cloudy and the
            // like) as the player would, then lets the HUD and the sky take it.
            IEnumerator Choose(string name)
            {
                var cell = UnityEngine.UIElements.UQueryExtensions.Q<UnityEngine.UIElements.Button>(hud.InterfaceRoot, prefix + "-" + name);
                Check(cell != null, $"{prefix}: the {name} cell is there");
                if (cell != null) yield return PlayerClick(cell, name);
                hud.ForceRefresh();
                yield return Frames(3);
            }
        }

        /// <summary>The first word of the top bar's painted weather line (cloudy, sunny, clear, rain), or null while it is hidden.</summary>
        private string WeatherWord() => bootstrap.Interface.WeatherLineForTest?.Split(' ')[0];
    }
}
