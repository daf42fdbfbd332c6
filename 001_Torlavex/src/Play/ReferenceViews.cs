/*
 * Builds the lists of camera views the site is compared with, each a tuple of name, x, z,
 * distance, pitch and yaw. All starts from the Site views plus any focus views, appends eye-level,
 * named-plant and edge views, filters them by name, then appends the views parsed from
 * -captureViewsAt. The list helpers return new lists, so changing them leaves the static arrays
 * untouched.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Play
{
    // The one definition of the views the site is compared with.
    public static class ReferenceViews
    {
        // (name, x, z, distance, pitch, yaw)
        public static readonly (string, float, float, float, float, float)[] Site =
        {
            ("overview", 0f, 0f, 1080f, 0.36f, -Mathf.PI / 2),
            ("mid", -60f, 40f, 260f, 0.42f, -2.2f),
            ("ground", 20f, 60f, 60f, 0.22f, -1.2f),
            ("top", 0f, 0f, 900f, 1.32f, 0f),
            ("horizon", -60f, 40f, 40f, 0.05f, 2.4f),
        };

        /// <summary>
        /// Copies Site into a new list, then for a focus of "x,z" appends nine views framed on that
        /// point, at distances from 110 down to 3. An empty or null focus yields just the five site
        /// views.
        /// </summary>
        public static List<(string, float, float, float, float, float)> WithFocus(string focus)
        {
            var result = new List<(string, float, float, float, float, float)>(Site);
            if (string.IsNullOrEmpty(focus)) return result;

            // "x,z"
            var parts = focus.Split(',');
            // Needs at least two comma-separated numbers; any fields after the second are ignored.
            var x = float.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture);
            var z = float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
            result.Add(("live-near", x, z, 45f, 0.3f, -2.4f));
            result.Add(("live-mid", x, z, 110f, 0.45f, -1.9f));
            result.Add(("live-low", x + 8f, z - 6f, 26f, 0.28f, -0.9f));
            result.Add(("live-top", x - 10f, z + 4f, 70f, 1.3f, -2f));
            result.Add(("live-close", x + 3f, z - 2f, 12f, 0.55f, -2f));
            result.Add(("live-eye", x, z, 3f, 0.12f, -2.4f));
            result.Add(("live-hex", x, z, 20f, 1f, -2.2f));
            result.Add(("live-base", x, z, 7f, 0.22f, -2.2f));
            result.Add(("live-base-high", x, z, 9f, 0.7f, -2.2f));
            return result;
        }

        // The plants themselves, framed up close. Only those named by -benchmarkViews
        // or -captureOnly; unknown names are ignored, so a run that names plants this
        // world lacks still captures the rest.
        public static IEnumerable<(string, float, float, float, float, float)> NamedPlantViews()
        {
            // Both options are joined into one name list; an option left empty adds only empty
            // entries, which match no plant name. Names must match exactly, including case.
            var named = (LaunchArguments.Value("-benchmarkViews") + "," +
                LaunchArguments.Value("-captureOnly")).Split(',');
            foreach (var view in PlantViews)
                if (Array.IndexOf(named, view.Item1) >= 0) yield return view;
        }

        // "x,z,yaw" -> an eye-level and a mid view of the edge.
        public static List<(string, float, float, float, float, float)> Edge(string argument)
        {
            var result = new List<(string, float, float, float, float, float)>();
            if (string.IsNullOrEmpty(argument)) return result;

            // Parsed with the invariant culture, so the value means the same on any locale.
            var parts = argument.Split(',');
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            var x = float.Parse(parts[0], culture);
            var z = float.Parse(parts[1], culture);
            var yaw = float.Parse(parts[2], culture);
            result.Add(("edge-eye", x, z, 3f, 0.02f, yaw));
            // The mid view's target steps 40 units back from the point along (sin yaw, cos yaw):
            // for the point (10, 20) it sits at (10, -20) with yaw 0, and at (-30, 20) with yaw
            // π/2.
            result.Add(("edge-mid", x - Mathf.Sin(yaw) * 40f,
                z - Mathf.Cos(yaw) * 40f, 140f, 0.33f, yaw));
            return result;
        }

        public static List<(string, float, float, float, float, float)> All(string focus, string only = null)
        {
            // Filtering runs before the hand-measured views are appended, so views from
            // -captureViewsAt are kept whatever -captureOnly names.
            var views = WithFocus(focus);
            views.AddRange(EyeLevelViews);
            views.AddRange(NamedPlantViews());
            views.AddRange(Edge(LaunchArguments.Value("-captureEdge")));

            // -captureOnly=name[,name...]: keep just those views.
            if (!string.IsNullOrEmpty(only))
            {
                // A HashSet makes each name check constant-time; duplicate or unknown names are
                // harmless, and if none match, only the hand-measured views remain.
                var wanted = new HashSet<string>(only.Split(','));
                views = views.FindAll(view => wanted.Contains(view.Item1));
            }

            // -captureViewsAt=NAME=x,z,distance,pitch,yaw;... adds views at
            // hand-measured eye levels, for comparing a game's own spots where
            // no single orbit circle can reach every target.
            views.AddRange(ParseViews(LaunchArguments.Value("-captureViewsAt")));
            return views;
        }

        public static List<(string name, float x, float z, float distance, float pitch, float yaw)> ParseViews(string text)
        {
            var result = new List<(string, float, float, float, float, float)>();
            if (string.IsNullOrWhiteSpace(text)) return result;

            // Entries are separated by ';' and empty ones are skipped, so a trailing ';' is fine;
            // "a=1,2,3,0.2,-2" adds one view named a with those five numbers.
            foreach (var entry in text.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var halves = entry.Split('=');
                var values = halves.Length == 2
                    ? halves[1].Split(',') : Array.Empty<string>();
                var numbers = new float[5];
                // An entry qualifies only with exactly one '=', a non-blank name and exactly five
                // values; the loop stops at the first value that fails to parse.
                var numeric = values.Length == 5 && halves[0].Trim().Length > 0;
                for (var i = 0; numeric && i < 5; i++)
                    numeric = float.TryParse(values[i],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out numbers[i]);

                // One bad entry throws, so no view from the text is returned.
                if (!numeric)
                    throw new ArgumentException(
                        $"-captureViewsAt: '{entry}' is not NAME=x,z,distance,pitch,yaw.");
                result.Add((halves[0].Trim(), numbers[0], numbers[1],
                    numbers[2], numbers[3], numbers[4]));
            }
            return result;
        }

        // Views taken from about eye height.
        public static readonly (string, float, float, float, float, float)[] EyeLevelViews =
        {
            ("eye-forest", -34f, 0f, 3f, 0f, -Mathf.PI / 2),
            ("eye-up", -17f, 12f, 3f, -0.5f, -2.26f),
            ("eye-building", -67.8f, 82.1f, 3f, 0.02f, 2.451f),
        };

        // The named plant views, selected by NamedPlantViews.
        public static readonly (string, float, float, float, float, float)[] PlantViews =
        {
            ("ol-dense-eye", 650f, 218f, 3f, 0f, -Mathf.PI / 2),
            ("ol-dense-mid", 672f, 218f, 60f, 0.45f, -2.2f),
        };
    }

}
