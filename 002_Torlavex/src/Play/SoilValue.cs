/*
 * Turns a hex's JSON state into a soil level, and the level into growth speeds and display text. A
 * hex shows the highest of three levels: its starting ground, an integer kept under the "soil"
 * field, and the level its native residents hold. A resident's stage comes from an anchor
 * evaluated at a time, or else from its stored growth value. Keep only ever raises the kept field,
 * so a level once reached stays readable from the state even when no resident holds it. HexSoil
 * gathers the natives once so they can be evaluated at many times.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Torlavex.Ground;
using Torlavex.Net;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{

    /// <summary>
    /// Soil quality, level -2 (rock) to 4 (restored). Each level has a growth
    /// speed factor; native plants that have grown past their first stage raise
    /// the level of the ground they stand on.
    /// </summary>
    public static class SoilValue
    {
        /// <summary>
        /// The levels run from Rock to Restored in steps of one, seven in all, one for each entry
        /// of Speeds.
        /// </summary>
        public const int Rock = -2;
        public const int Compacted = -1;
        public const int Bare = 0;
        public const int Restored = 4;

        /// <summary>
        /// The integer field in a hex's state that keeps the highest soil level written by Keep.
        /// </summary>
        private const string KEY = "soil";

        /// <summary>Speed factors, rock first.</summary>
        public static readonly double[] Speeds =
        {
            0.500, 0.625, 0.750, 0.8125, 0.875, 0.9375, 1.0
        };

        /// <summary>
        /// The speed factor at a level; outside the scale, clamped to its ends.
        /// </summary>
        public static double SpeedAt (int level)
        {
            // Subtracting Rock turns the clamped level into an index from 0. Level 1 gives index 3
            // and speed 0.8125, level 9 clamps to 4 and gives 1.0, and level -5 clamps to -2 and
            // gives 0.5.
            return Speeds[Math.Max(Rock, Math.Min(Restored, level)) - Rock];
        }

        /// <summary>
        /// The level a plant's stage holds the ground at: one below the stage
        /// (the stage floored at 1), never above restored.
        /// </summary>
        public static int LevelOfStage (int stage)
        {
            // Worked through: stage 0 or 1 gives 0, stage 3 gives 2, and stage 8 gives 4 after the
            // cap. The result always lies from bare to restored.
            return Math.Max(0, Math.Min(Restored, Math.Max(1, stage) - 1));
        }

        /// <summary>
        /// The level a native plant's stage holds; nothing below stage 2 counts.
        /// </summary>
        public static int? NativeLevelOfStage (int stage)
        {
            // A native at stage 2 holds level 1, and one at stage 1 holds no level at all rather
            // than bare.
            return stage < 2 ? (int?) null : SoilValue.LevelOfStage(stage);
        }

        /// <summary>
        /// What the state keeps for a hex: the soil field, or null where no
        /// integer is kept.
        /// </summary>
        public static int? Stored (JToken state)
        {
            JValue v = state?[KEY] as JValue;
            // Only a JSON integer counts. A float such as 2.0, a string, a missing field or a null
            // state all read as null.
            return v != null && v.Type == JTokenType.Integer ? (int?) v : null;
        }

        /// <summary>
        /// The highest level the native residents of a hex hold, or null where
        /// none holds one.
        /// </summary>
        public static int? NativeLevel (JToken state, SpeciesCatalog catalog, string region, long time)
        {
            int? highest = null;
            foreach (JObject plant in SiteRules.Residents(state))
            {
                if (StatusOf(catalog, (string) plant["species"], region) != "native")
                {
                    continue;
                }
                int? native = SoilValue.NativeLevelOfStage(StageAt(plant, time));
                if (native != null && (highest == null || (int) native > highest))
                {
                    highest = native;
                }
            }
            return highest;
        }

        /// <summary>
        /// What the land shows: the highest of the start level, the kept soil
        /// field and the level the native plants hold.
        /// </summary>
        public static int Level (
            JToken state, SpeciesCatalog catalog, string region, long time, int start = Bare)
        {
            // Each candidate falls back to start, so with no kept field and no grown natives the
            // result is start itself. With start -1, no field and a native at stage 3, the result
            // is 2.
            int wild = start;
            int kept = Stored(state) ?? start;
            int native = NativeLevel(state, catalog, region, time) ?? start;
            return Math.Max(wild, Math.Max(kept, native));
        }

        /// <summary>
        /// What the land shows for the hex, over the ground it started at.
        /// </summary>
        public static int Level (JObject world, SiteData site, SpeciesCatalog catalog, string hex, long time)
        {
            // With no site the region is taken as "hawaii", and Start gives bare.
            return SoilValue.Level(WorldCells.Hex(world, hex), catalog, site?.Region ?? "hawaii",
                time, Start(site, world, hex));
        }

        /// <summary>
        /// What the hex started at: the site cell's soil, else bare.
        /// </summary>
        public static int Start (SiteData site, JObject world, string hex)
        {
            // The hex id keys the site's cells; a missing site, a missing cell table or an unknown
            // hex all give bare.
            return site?.CellsByIndex != null && site.CellsByIndex.TryGetValue(hex, out SiteData.Cell label)
                ? label.soil
                : Bare;
        }

        /// <summary>
        /// A plantable hex with bare soil.
        /// </summary>
        public static bool BarePlantable (SiteData.Cell cell)
        {
            return cell.plantable && cell.soil == Bare;
        }

        /// <summary>
        /// Poor ground for restoring: not plantable, a pasture, or soil below bare
        /// that has not healed.
        /// </summary>
        public static bool PoorGround (SiteData.Cell cell, bool healed)
        {
            // A pasture is poor whatever its soil, while rock or compacted ground stops being poor
            // once the state keeps a level of bare or better.
            return !cell.plantable || cell.pasture != null || (cell.soil < Bare && !healed);
        }

        /// <summary>
        /// The same, the state consulted for the healed flag.
        /// </summary>
        public static bool PoorGround (SiteData.Cell cell, JToken state)
        {
            return PoorGround(cell, Healed(state));
        }

        /// <summary>
        /// Whether the state keeps a soil level of bare or better.
        /// </summary>
        public static bool Healed (JToken state)
        {
            int? kept = Stored(state);
            return kept != null && kept >= Bare;
        }

        /// <summary>
        /// Writes the level a native plant holds into the state's soil field where
        /// it is above both the kept level and the start; true where it did.
        /// </summary>
        public static bool Keep (
            JObject state, JObject plant, SpeciesCatalog catalog, string region, long time, int start)
        {
            if (state == null || StatusOf(catalog, (string) plant["species"], region) != "native")
            {
                return false;
            }
            int? now = NativeLevelOfStage(StageAt(plant, time));
            int kept = Stored(state) ?? start;
            // The write happens only on a strict rise over both the kept level and start, so the
            // field never goes down. With start 0, kept 1 and a native at stage 4 (level 3), it
            // writes 3; a second call with the same input returns false.
            if (now == null || now <= Math.Max(kept, start))
            {
                return false;
            }
            state[KEY] = (int) now;
            return true;
        }

        /// <summary>
        /// The level a plant teaches the ground it is made on: one level higher
        /// when it stands on a fallen tree, never above the top of the scale.
        /// </summary>
        public static int PlantLevel (JObject plant, int level)
        {
            // A plant with a host tree raises the level by one: level 2 becomes 3, while level 4
            // stays 4.
            return FallenTrees.HostOf(plant) != null ? Math.Min(Restored, level + 1) : level;
        }

        /// <summary>
        /// The growth speed a status has at a level: an invasive always grows at
        /// full speed, every other status at the level's factor.
        /// </summary>
        public static double Speed (string status, int level)
        {
            // Poor ground slows every status except invasive, down to half speed on rock.
            return status == "invasive" ? 1.0 : SpeedAt(level);
        }

        /// <summary>
        /// The level clamped to the quality range, bare to restored.
        /// </summary>
        public static int Quality (int level)
        {
            return Math.Max(Bare, Math.Min(Restored, level));
        }

        /// <summary>
        /// The level's name.
        /// </summary>
        public static string Name (int level)
        {
            // The checks run in order, so the third branch is reached only by level 0. Anything
            // above bare gets a numbered name such as "soil quality 3 of 4".
            if (level <= Rock)
            {
                return "rock";
            }
            if (level == Compacted)
            {
                return "compacted soil";
            }
            if (level <= Bare)
            {
                return "bare soil";
            }
            return "soil quality " + Quality(level) + " of " + Restored;
        }

        /// <summary>
        /// The level as a line of text.
        /// </summary>
        public static string Line (int level)
        {
            // Level 2 reads "Soil quality: 2 of 4"; level -1 reads "Soil: compacted soil (below
            // quality 1)".
            return level > Bare
                ? "Soil quality: " + Quality(level) + " of " + Restored
                : "Soil: " + Name(level) + " (below quality 1)";
        }

        /// <summary>
        /// A hex's kept soil and its native plants, read once so the level can be
        /// taken at many times.
        /// </summary>
        public sealed class HexSoil
        {
            /// <summary>
            /// Read once at construction, so later writes to the state's soil field are not seen by
            /// this object.
            /// </summary>
            private readonly int? stored;
            /// <summary>
            /// These three arrays run in parallel, with one entry for each native resident found at
            /// construction.
            /// </summary>
            private readonly bool[] anchored;
            private readonly Torlavex.Net.WorldAnchors.PlantAnchor[] anchors;
            private readonly double[] growth;

            public HexSoil (JToken state, SpeciesCatalog catalog, string region)
            {
                stored = SoilValue.Stored(state);
                List<JObject> natives = new List<JObject>();
                foreach (JObject plant in SiteRules.Residents(state))
                {
                    if (StatusOf(catalog, (string) plant["species"], region)
                        == "native")
                    {
                        natives.Add(plant);
                    }
                }
                anchored = new bool[natives.Count];
                anchors = new Torlavex.Net.WorldAnchors.PlantAnchor[natives.Count];
                growth = new double[natives.Count];
                for (int i = 0; i < natives.Count; i++)
                {
                    JObject plant = natives[i];
                    // An anchor is used only when it reads and the plant carries none of the
                    // fields HoldsFields checks; otherwise the stored growth sets the stage.
                    anchored[i] = Torlavex.Net.WorldAnchors.PlantAnchor.TryRead(
                        plant, out anchors[i]) && !HoldsFields(plant);
                    // A missing growth value counts as 1, which is stage 1 and holds no level.
                    growth[i] = (double?) plant["growth"] ?? 1;
                }
            }

            /// <summary>SoilValue.Level's rule, the plants read where they stand.</summary>
            public int Level (long time, int start)
            {
                int? wild = null;
                for (int i = 0; i < anchored.Length; i++)
                {
                    int? native = SoilValue.NativeLevelOfStage(StageAt(
                        anchored[i], anchors[i], growth[i], time));
                    if (native != null && (wild == null || (int) native > wild))
                    {
                        wild = native;
                    }
                }
                // Gives the same result as SoilValue.Level, but each plant's status is fixed at
                // construction, so only the anchored stages change with time.
                return Math.Max(start, Math.Max(stored ?? start, wild ?? start));
            }
        }

        /// <summary>
        /// A species' status in a region, native where the catalog knows none.
        /// </summary>
        internal static string StatusOf (SpeciesCatalog catalog, string species, string region)
        {
            // A null catalog, an unknown species or a null status all come out as native.
            return catalog?.Get(species)?.Status(region) ?? "native";
        }

        internal static int StageAt (JObject plant, long time)
        {
            return StageAt(
                Torlavex.Net.WorldAnchors.PlantAnchor.TryRead(plant, out var anchor)
                    && !HoldsFields(plant),
                anchor, (double?) plant["growth"] ?? 1, time);
        }

        internal static int StageAt (
            bool anchored, in Torlavex.Net.WorldAnchors.PlantAnchor anchor, double growth, long time)
        {
            // An anchored plant takes its evaluated growth, or its stored growth where the
            // evaluation gives none. The cast truncates, so growth 2.9 is stage 2.
            return (int) (anchored
                ? Torlavex.Net.WorldAnchors.Evaluate(anchor, time).Growth ?? growth
                : growth);
        }

        /// <summary>
        /// If any of these four fields is present, the plant's stored growth is used instead of its
        /// anchor.
        /// </summary>
        internal static bool HoldsFields (JObject plant)
        {
            return plant["growthAge"] != null || plant["seeds"] != null
                || plant["seedProgress"] != null || plant["seedDropAt"] != null;
        }
    }
}
