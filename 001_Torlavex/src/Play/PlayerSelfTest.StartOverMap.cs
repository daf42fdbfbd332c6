/*
 * Checks that starting over a project's world from an idle planet view rebuilds it on the server
 * and then opens the start map dialog. The steps run in order: a server snapshot of the world, the
 * start over request and its confirmation, the result the director keeps, the project choice, the
 * load, and then a wait for the new session. Each stage records a Check and ends the coroutine
 * when its condition fails, so later steps never run against the wrong state.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Globe;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.Rendering.Universal;
using UnityEngine.Rendering;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private IEnumerator StartMapAfterStartOverSteps()
        {
            GameDirector director = bootstrap.Director;
            Check(LaunchArguments.Has("-startMapChoice"), "the run has -startMapChoice");
            Check(director.Current == GameDirector.Mode.Globe && !director.Traveling, $"the start map step begins on the planetary view ({director.Current})");
            // The Checks above only record results, so this guard is what stops the run, since
            // every later step assumes the flag and a settled planet view.
            if (!LaunchArguments.Has("-startMapChoice") || director.Current != GameDirector.Mode.Globe || director.Traveling)
                yield break;
            // Uses the id as the display name when the project is unknown or has no name.
            string name = director.Globe.Data.ProjectById("ohia-lani")?.name ?? "ohia-lani";

            // The server's world before the start over.
            JObject before = null;
            yield return StartOverSnapshot("ohia-lani", w => before = w);
            Check(before != null, $"the server has {name}'s world ({StartOverWorldLine(before)})");
            // Without a snapshot there is no world to start over, so the steps end here.
            if (before == null) yield break;

            // Start over this project's world. The dialog, not the panel behind it, is the surface.
            director.AskStartOver("ohia-lani");
            yield return Frames(HudJobsStopAsksAbove);
            bool done = false;
            yield return ConfirmStartOver(name, confirmed => done = confirmed);
            // Ends the coroutine without further checks unless the start over was confirmed.
            if (!done) yield break;

            // The result is the server's answer, carried to the client.
            Torlavex.Net.StartOverResult started = director.LastStartOver;
            Check(started.Site == "ohia-lani" && started.Generation > 0,
                $"{name}'s world started over (generation {started.Generation}, edit revision {started.EditRevision})");

            // No new map here: the offer to make one waits until the rebuilt world arrives.
            yield return ChooseProject(name);
            yield return WaitForLoad(() => Landed(director, "ohia-lani") && bootstrap.Session != null && LoadingStatus.Step == null && !director.Traveling && bootstrap.Interface != null && FindAnyObjectByType<LoadingScreen>() == null);
            Check(Landed(director, "ohia-lani"), $"{name}'s world shows ({director.Current}, {bootstrap.Interface?.ProblemTitle ?? "no problem"}){LoadEnd}");
            if (!Landed(director, "ohia-lani")) yield break;
            WorldSession session = bootstrap.Session;
            // Matching the generation from the start over result tells the rebuilt session from
            // the old one, and comparing the nullable StartMapOpen with true counts a missing
            // value as not open.
            yield return WaitFor(() => session.Generation == started.Generation && session.StartMapOpen == true && bootstrap.Interface?.StartMapDialogForTest != null, LevelColourPlantElevation);
            Check(session?.StartMapOpen == true && session.Generation == started.Generation,
                $"the session's world is the new one, and its start map is open (generation {session?.Generation}, startMapOpen {session?.StartMapOpen?.ToString() ?? "absent"})");
            yield return WaitFor(() => bootstrap.Interface?.StartMapDialogForTest != null, LevelColourPlantElevation);
            Check(bootstrap.Interface?.StartMapDialogForTest != null, $"{name} asks for its start map after the start over");
            // Gives the dialog twenty frames to draw before the screenshot.
            yield return Frames(20);
            if (!Application.isBatchMode) yield return SaveWindow("start-over-start-map");
        }
    }
}
