/*
 * Yields, lazily, each view the benchmark visits as (name, x, z, distance, pitch, yaw): the site
 * views, two tree views and the eye-level views, then the named plants, edge and hand-measured
 * views from the command line, and the buildings on request. Unlike ReferenceViews.All, it adds no
 * focus views and keeps every view whatever -captureOnly names.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Play
{
    public sealed partial class PlayerBenchmark : MonoBehaviour
    {
        // The views the benchmark traverses, in order.
        public static IEnumerable<(string name, float x, float z, float distance, float pitch, float yaw)> Views()
        {
            foreach (var view in ReferenceViews.Site) yield return view;

            // Plus two views framed on the trees.
            yield return ("tree-close", -40f, 25f, 30f, 0.18f, -2f);
            yield return ("tree-low", 30f, 50f, 26f, 0.28f, -1f);

            // Plus the eye-level views and the plants named on the command line.
            foreach (var view in ReferenceViews.EyeLevelViews) yield return view;
            foreach (var view in ReferenceViews.NamedPlantViews()) yield return view;
            // Yields nothing unless -captureEdge gives x,z,yaw; otherwise it yields an eye-level
            // and a mid view of that edge.
            foreach (var view in ReferenceViews.Edge(LaunchArguments.Value("-captureEdge")))
                yield return view;

            // -captureViewsAt=NAME=x,z,distance,pitch,yaw;... adds views at
            // hand-measured eye levels, for comparing a game's own spots where
            // no single orbit circle can reach every target.
            foreach (var view in ReferenceViews.ParseViews(LaunchArguments.Value("-captureViewsAt")))
                yield return view;

            // -benchmarkBuildings: two views of the buildings as well. Off by default.
            if (Array.IndexOf(LaunchArguments.All, "-benchmarkBuildings") >= 0)
            {
                // The flag must appear as an exact, whole argument, and these views come last,
                // after any hand-measured ones.
                yield return ("buildings-west", -45f, 55f, 90f, 0.5f, -2.2f);
                yield return ("buildings-house", -77f, 93f, 30f, 0.3f, -2f);
            }
        }
    }
}
