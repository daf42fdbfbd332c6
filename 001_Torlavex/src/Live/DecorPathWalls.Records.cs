/*
 * Turns saved low-stone-wall records into plain data for the wall drawer. Of reads a record that
 * has a path into a Record holding points in metres, one corner flag per point and a rock look.
 * OldPieceOf reads a free-standing one-piece wall into an OldPiece with two end points. Both place
 * the saved offsets, which are in hundredths of a metre, around the given hexX, hexZ origin, and
 * both pick the rock look from PaletteRocks. Chain pairs a joined Record with the keys of the old
 * pieces it replaces.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>
    /// Draws the stone walls laid out along saved paths, and joins the old
    /// one-piece walls into such paths.
    /// </summary>
    public sealed partial class DecorPathWalls
    {
        public sealed class Record
        {
            public string Key;
            public Vector2[] Points;
            /// <summary>
            /// One flag per point; the first point is never a corner.
            /// </summary>
            public bool[] Corners;
            /// <summary>
            /// In metres, so a saved height of 80 becomes 0.8.
            /// </summary>
            public float Height;
            public string Rocks;
        }

        /// <summary>
        /// A free-standing piece reduced to its two end points in metres.
        /// </summary>
        public sealed class OldPiece
        {
            public string Key;
            public Vector2 A;
            public Vector2 B;
            public string Rocks;
        }

        public sealed class Chain
        {
            public Record Record;
            /// <summary>
            /// Keys of the old pieces drawn by this chain, in ordinal order.
            /// </summary>
            public string[] Members;
        }

        /// <summary>
        /// Indexed by the saved palette number; any number outside 0 to 6 draws as the first entry.
        /// </summary>
        public static readonly string[] PaletteRocks =
        {
            "red-brown", "mossy-grey", "dark-basalt", "light-granite",
            "sandstone", "limestone", "coral-block",
        };

        public static bool JoinOldWalls = LaunchArguments.Value("-joinOldWalls") != "off";

        /// <summary>
        /// Returns null unless the record is a low-stone-wall whose path passes ValidPathForm and
        /// whose x and z are integers.
        /// </summary>
        public static Record Of(string key, JObject record, float hexX, float hexZ)
        {
            if ((string)record?["item"] != "low-stone-wall"
                || !Play.DecorWall.ValidPathForm(record["path"]))
                return null;

            if (!Play.Decor.IsInt(record["x"], out long cx) || !Play.Decor.IsInt(record["z"], out long cz))
                return null;

            // Saved hundredths of a metre; the sim frame is metres.
            var points = Play.DecorWall.Points(cx, cz, record["path"]);
            var path = (JArray)record["path"];
            var built = new Record
            {
                Key = key,
                Points = new Vector2[points.Length],
                Corners = new bool[points.Length],
                Height = Play.DecorWall.Height(record) / 100f,
            };

            for (var i = 0; i < points.Length; ++i)
            {
                // A saved point of (250, -40) on a hex origin of (10, 20) lands at (12.5, 19.6).
                built.Points[i] = new Vector2(hexX + points[i][0] / 100f, hexZ + points[i][1] / 100f);
                // A corner is written on the leg that opens at a point, so
                // its mark is the third value of the leg before it.
                built.Corners[i] = i > 0 && path[i - 1] is JArray leg && leg.Count > 2 && (long)leg[2] == 1;
            }

            Play.Decor.IsInt(record["palette"], out long variant);
            built.Rocks = PaletteRocks[variant >= 0 && variant < PaletteRocks.Length ? variant : 0];
            return built;
        }

        private static bool Present(JToken token) => token != null
            && token.Type != JTokenType.Null && token.Type != JTokenType.Undefined;

        public static OldPiece OldPieceOf(string key, JObject record, float hexX, float hexZ)
        {
            if ((string)record?["item"] != "low-stone-wall")
                return null;
            // A piece with a path, or one that stands on something else, is
            // not an old free-standing piece.
            if (Present(record["path"])
                || Present(record["tree"]) || Present(record["stump"])
                || Present(record["host"]) || Present(record["floor"])
                || Present(record["on"])
                || (Play.Decor.IsInt(record["lift"], out long onLift) && onLift != 0))
                return null;
            if (!Play.Decor.IsInt(record["x"], out long cx) || !Play.Decor.IsInt(record["z"], out long cz))
                return null;
            Play.Decor.IsInt(record["yaw"], out long yawDegrees);
            Play.Decor.IsInt(record["palette"], out long variant);

            var spot = new Vector2(hexX + cx / 100f, hexZ + cz / 100f);
            var yaw = (float)(yawDegrees * Math.PI / 180.0);
            // Yaw 0 puts A and B 0.96 either side of the spot along x, and yaw 90 puts them along
            // z, so every old piece is 1.92 long.
            var half = new Vector2(Mathf.Cos(yaw), Mathf.Sin(yaw)) * OldPieceHalfLength;
            return new OldPiece
            {
                Key = key,
                A = spot - half,
                B = spot + half,
                Rocks = PaletteRocks[variant >= 0 && variant < PaletteRocks.Length ? variant : 0],
            };
        }
    }
}
