/*
 * Verifies that an automated site run really shows the site and world it asked for, and quits with
 * exit code 4 when it does not. Mode decides whether a check applies at all. Read snapshots the
 * bootstrap and launch arguments into a State, Problem turns that State into a reason, and Require
 * or Poll pass any reason to Fail. The shared quitting flag lets Fail act once per process,
 * whichever caller reaches it first.
 */
using System;
using UnityEngine;

namespace Torlavex
{
    /// <summary>Stops a site run that is not running at the site it asked for, so a run on the
    /// wrong scene cannot finish with numbers that look valid.</summary>
    public static class AutomationSiteCheck
    {
        /// <summary>The exit code of a run that is not on its site.</summary>
        public const int ExitCode = 4;

        /// <summary>
        /// The first mode with a value, in this order, is the one named in the fail message.
        /// </summary>
        static readonly string[] Modes = { "-benchmark", "-windowCapture", "-captureViews", "-flythrough", "-loadBenchmark" };
        static bool quitting;

        /// <summary>The site the run asked for: -site, else the last stop of -windowTravel,
        /// else -loadBenchmarkTravel, else the bootstrap's own site.</summary>
        public static string ExpectedSite(SiteBootstrap bootstrap)
        {
            // When -site is absent the last comma-separated stop is the destination: -windowTravel
            // a,b,c expects c.
            var travel = LaunchArguments.Value("-windowTravel");
            var stops = travel != null ? travel.Split(',') : null;
            return LaunchArguments.Value("-site")
                ?? (stops != null ? stops[stops.Length - 1] : null)
                ?? LaunchArguments.Value("-loadBenchmarkTravel") ?? bootstrap.siteId;
        }

        /// <summary>
        /// Null in the editor, for -captureProblem runs, or when no mode has a value; Require and
        /// Poll then skip every check.
        /// </summary>
        public static string Mode
        {
            get
            {
                if (Application.isEditor || LaunchArguments.Has("-captureProblem")) return null;
                foreach (var mode in Modes)
                    if (LaunchArguments.Value(mode) != null) return mode;
                return null;
            }
        }

        /// <summary>
        /// Problem reads only these fields, so a State can be built by hand to test the rule
        /// without a scene.
        /// </summary>
        public struct State
        {
            public bool onSite, traveling;
            public bool siteNamed;
            public string expectedSite, loadedSite;
            public bool expectsWorld, hasWorld;
            public string connectionError;
            public string authority, world;
        }

        /// <summary>Reads where the player is and what the run asked for.</summary>
        public static State Read(SiteBootstrap bootstrap)
        {
            var director = bootstrap.Director;
            // With no director the player counts as on site and not travelling, leaving the site
            // id comparison to decide.
            return new State
            {
                onSite = director == null || director.Current == Globe.GameDirector.Mode.Site,
                traveling = director != null && director.Traveling,
                expectedSite = ExpectedSite(bootstrap),
                loadedSite = bootstrap.Site?.ProjectId,
                siteNamed = LaunchArguments.Value("-site") != null
                    || LaunchArguments.Value("-windowTravel") != null
                    || LaunchArguments.Value("-loadBenchmarkTravel") != null,
                expectsWorld = LaunchArguments.Value("-authority") != null
                    || LaunchArguments.Value("-connect") != null,
                hasWorld = bootstrap.View?.World != null,
                connectionError = bootstrap.ConnectionError,
                authority = bootstrap.authority.BaseUrl,
                world = bootstrap.authority.WorldNamespace,
            };
        }

        /// <summary>Why this state is not where the run must be, or null when it is.</summary>
        public static string Problem(State state)
        {
            // Checks run in a fixed order and the first failing one is the reported reason: a
            // stopped session, the planetary view, travel, no site, the wrong site, then no world.
            if (state.expectsWorld && state.connectionError != null)
                return "the world session stopped: " + state.connectionError;
            // When no flag named the site, expectedSite is the bootstrap's own, so the message
            // suggests the flags that would start there.
            if (!state.onSite)
                return state.siteNamed
                    ? $"the player shows the planetary view, not {state.expectedSite}."
                    : $"the player shows the planetary view. Start it with -site {state.expectedSite}"
                        + $" (or -windowTravel {state.expectedSite}).";
            if (state.traveling) return $"the player is still travelling to {state.expectedSite}.";
            if (state.loadedSite == null)
                return $"no site is loaded; expected {state.expectedSite}.";
            // String inequality here is ordinal and case-sensitive.
            if (state.loadedSite != state.expectedSite)
                return $"the loaded site is {state.loadedSite}, not {state.expectedSite}.";
            if (state.expectsWorld && !state.hasWorld)
                return $"no world arrived from {state.authority} for the world {state.world}.";
            return null;
        }

        /// <summary>True once the run is at its site; otherwise fails and says so.
        /// Call once a site run has had time to arrive.</summary>
        public static bool Require(SiteBootstrap bootstrap, string what)
        {
            var mode = Mode;
            // Outside a check mode, or without a bootstrap, the run passes.
            if (mode == null || bootstrap == null) return true;
            var problem = Problem(Read(bootstrap));
            if (problem == null) return true;
            Fail(mode, what, problem);
            return false;
        }

        /// <summary>Polled while a run waits: a run connected to a world whose session has
        /// stopped ends at once instead of waiting out its caps.</summary>
        public static void Poll(SiteBootstrap bootstrap)
        {
            // Does nothing after a quit, while there is no connection error, or outside a check
            // mode; the pattern also binds the mode name.
            if (quitting || bootstrap.ConnectionError == null || Mode is not { } mode) return;
            // A travelling run keeps trying to connect, so it is left to finish or hit its caps.
            if (LaunchArguments.Value("-windowTravel") != null) return;
            // Only a run that asked for a world depends on its session.
            if (LaunchArguments.Value("-authority") == null && LaunchArguments.Value("-connect") == null)
                return;
            Fail(mode, "the run", "the world session stopped: " + bootstrap.ConnectionError);
        }

        /// <summary>
        /// Logs one error and quits with ExitCode; a second call from Require or Poll does nothing.
        /// </summary>
        static void Fail(string mode, string what, string problem)
        {
            if (quitting) return;
            quitting = true;
            Debug.LogError($"Automation fail-fast ({mode}): {what} is not on the expected site and world: {problem} Quitting with exit code {ExitCode}.");
            Application.Quit(ExitCode);
        }
    }
}
